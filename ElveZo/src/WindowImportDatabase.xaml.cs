using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Data.SqlClient;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowImportDatabase.xaml
    /// </summary>
    public partial class WindowImportDatabase : Window
    {
        public WindowImportDatabase()
        {
            InitializeComponent();
        }

        public string completeDBPath
        { get; set; }



        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            // Create Import from database
            int rtn = WindowMain.self.dbc.CreateImportFromDB(completeDBPath, txtboxName.Text.Trim(),false,"","","","" );

            // check rtn value for records added
            if (rtn > 0)
            {
                // fill imports list
                WindowMain.self.FillResults(false, rtn);

                WindowMain.self.ReadImports();

                // beep
                System.Media.SystemSounds.Beep.Play();

                // status bar
                WindowMain.self.SetMark("Import Created...");
            }
            else
                WindowMain.ShowMessage(LogEventType.Information, "", "Create Import from database", "Records not found to create import.");

            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowMain.self.BlackOut(true);
            Window.Top = Window.Top - 100;
        }

        public new void ShowDialog(Window owner)
        {

            this.Owner = owner;

            base.ShowDialog();
        }

        public new void Show(Window owner)
        {

            this.Owner = owner;

            base.ShowDialog();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WindowMain.self.BlackOut(false);
        }
    }
}
