/*
 * Runs a modal editor for a single text value (a description) tied to a file. The caller presets
 * Description and then reads newDescription and bChanged after the window closes. Loading puts
 * Description into the rich text box. Inject copies the box text into newDescription if
 * newDescription is still empty, trims it, and sets bChanged. Ctrl+Enter injects, and Ctrl+F or
 * Ctrl+G replaces the text with the file name that WindowMain reports.
 */
using System;
using System.ComponentModel;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowInject.xaml
    /// </summary>
    public partial class WindowInject : Window
    {
        /// <summary>
        /// True only after btnInject_Clk. Cancel and Load reset it to false, and Escape leaves it
        /// unchanged.
        /// </summary>
        public bool bChanged = false;
        public string Description = "";
        public string Filename = "";
        /// <summary>
        /// If the caller has already set this to a non-blank value, btnInject_Clk keeps it and
        /// ignores the box.
        /// </summary>
        public string newDescription = "";
        public WindowInject(string _filename)
        {
            InitializeComponent();

            Filename = _filename;
        }

        public void ShowDialog(Window owner)
        {
            Owner = owner;
            ShowDialog();
        }
        /// <summary>
        /// Hides Window.Show and opens the window modally, so both overloads block until it closes.
        /// </summary>
        public new void Show(Window owner)
        {
            Owner = owner;
            ShowDialog();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowMain.self.BlackOut(true);

            if (!System.IO.File.Exists(Filename))
            {
                SystemSounds.Beep.Play();
                WindowMain.self.ShowInfoStripMessage("File Doesn't Exist!");
                Close();
            }

            // Shows the enabled label when either the BEXT or the iXML editing setting is on.
            if (!(WindowMain.settings.IsEditBEXTEnable || WindowMain.settings.IsEditiXMLEnable))
            {
                lblDisabled.Visibility = Visibility.Visible;
                lblEnabled.Visibility = Visibility.Hidden;
            }
            else
            {
                lblDisabled.Visibility = Visibility.Hidden;
                lblEnabled.Visibility = Visibility.Visible;
            }

            txtboxInject.Document.Blocks.Clear();
            txtboxInject.Document.Blocks.Add(new Paragraph(new Run(Description)));
            txtboxInject.Focus();
            txtboxInject.SelectAll();

            bChanged = false;
        }

        private void btnCancel_Clk(object sender, RoutedEventArgs e)
        {
            bChanged = false;
            Close();
        }
        /// <summary>
        /// Handles Escape and Ctrl shortcuts on key release. Ctrl is read from the live keyboard
        /// state, because e.Key holds only the released key.
        /// </summary>
        private void WindowInject_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
                return;
            }

            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                switch (e.Key)
                {
                    case Key.Return:
                        btnInject_Clk(null, null);
                        e.Handled = true;
                        return;
                    case Key.F:
                    case Key.G:
                        btnFilename_Clk(null, null);
                        e.Handled = true;
                        return;
                }
            }
        }
        private void btnInject_Clk(object sender, RoutedEventArgs e)
        {
            newDescription = newDescription.Trim();

            if(newDescription.Length == 0)
            {
                TextRange textRange = new TextRange(
                txtboxInject.Document.ContentStart,
                txtboxInject.Document.ContentEnd);
                // Text taken from a FlowDocument ends with a paragraph break, which is removed
                // here before the final trim.
                newDescription = textRange.Text.TrimEnd('\r', '\n');
            }

            newDescription = newDescription.Trim();
            if (WindowMain.self.isSingleSelected())
            {
                WindowMain.self.SetMark("Value Updated!");
            }
            else
            {
                WindowMain.self.SetMark("Values Updated!");
            }

            bChanged = true;
            Close();
        }

        /// <summary>
        /// Replaces the box contents with the file name (without path) from WindowMain.GetFileInfo
        /// and selects it so that typing overwrites it.
        /// </summary>
        private void btnFilename_Clk(object sender, RoutedEventArgs e)
        {
            var result = WindowMain.self.GetFileInfo();
            txtboxInject.Document.Blocks.Clear();
            txtboxInject.AppendText(result.sFilenameOnly);
            txtboxInject.Focus();
            txtboxInject.SelectAll();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WindowMain.self.BlackOut(false);
        }
    }
}
