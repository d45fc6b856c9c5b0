/*
 * A dialog that lets the user rename the current database. It opens with the current name already
 * filled in. For SQLite, that name is the file name with ".db" removed. Otherwise, a trailing
 * ".db" and a leading "(S)" are stripped. Confirming passes the trimmed name and this window to
 * the matching rename method on the main window. The main window is blacked out while the dialog
 * is open.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowRenameDB.xaml
    /// </summary>
    public partial class WindowRenameDB : System.Windows.Window {
        private readonly bool _isSqlite;
        private readonly WindowMain main;
        public WindowRenameDB(WindowMain mainLocal, bool isSqlite) {
            InitializeComponent();
            this.main = mainLocal;
            // For example, a settings path ending in "songs.db" gives "songs". FileInfo.Name drops
            // the directory part.
            if (isSqlite) {
                var fi = new FileInfo(WindowMain.settings.strDatabase);
                this.txtboxRename.Text = fi.Name.Replace(".db", "");
                this._isSqlite = true;
            }
            else {
                string dbName = "";
                // If the name does not end in ".db", dbName stays empty and the text box keeps its
                // initial text. For example, "(S)Music.db" becomes "(S)Music" and then "Music".
                if (WindowMain.settings.strDatabase.EndsWith(".db")) {
                    dbName = WindowMain.settings.strDatabase.Substring(0, WindowMain.settings.strDatabase.Length - 3);
                }

                if (dbName.StartsWith("(S)")) {
                    this.txtboxRename.Text = dbName.Substring(3);
                }
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private void btnRename_Click(object sender, RoutedEventArgs e) {
            // Blank or whitespace-only input does nothing. The window stays open, and closing it
            // after a rename is left to the main window's method.
            if (this.txtboxRename.Text.Trim() != "") {
                if (this._isSqlite) {
                    main.RenameDatabase(this.txtboxRename.Text.Trim(), this);
                }
                else {
                    main.RenameCSQLDatabase(this.txtboxRename.Text.Trim(), this);
                }
            }
        }


        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            WindowMain.self.BlackOut(true);

            // Shifts the dialog 100 pixels up and 20 pixels left of where it was placed.
            this.Window.Top = this.Window.Top - 100;
            this.Window.Left = this.Window.Left - 20;
            this.txtboxRename.Focus();
            // Selects the whole name so that typing replaces it.
            this.txtboxRename.SelectAll();
        }

        private void Window_KeyUp(object sender, KeyEventArgs e) {
            if (e.Key == Key.Escape) {
                this.Close();
                e.Handled = true;
            }
            else if (e.Key == Key.Return) {
                // KeyEventArgs derives from RoutedEventArgs, so the click handler can be reused
                // for Enter.
                btnRename_Click(sender, e);
                e.Handled = true;
            }
        }

        private void Window_Closing(object? sender, CancelEventArgs e) {
            // Lifting the blackout in Closing means it happens on every way of closing: Cancel,
            // Escape, or a close from the main window.
            WindowMain.self.BlackOut(false);
        }
    }
}
