using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace ElveZo
{
    /// <summary>
    /// Asked when the chosen database file is missing: offers the recent databases whose file
    /// exists. indexDatabase is the chosen entry's index in settings.MRUDatabases (the items of
    /// cmbDBHotSwap) and nameDatabase its path; isCancel stays true unless one was opened.
    /// </summary>
    public partial class WindowMissingDatabase : Window
    {
        public bool isCancel = true;
        public int indexDatabase = -1;
        public string nameDatabase = "";

        public WindowMissingDatabase(WindowMain mainLocal)
        {
            InitializeComponent();

            List<cmbDBHotSwapItem> items = new List<cmbDBHotSwapItem>();
            foreach (cmbDBHotSwapItem item in WindowMain.settings.MRUDatabases)
            {
                if (item.Path != null && !item.Name.StartsWith("(S)") && File.Exists(item.Path))
                    items.Add(item);
            }
            lstDatabases.ItemsSource = items;
            if (items.Count > 0)
                lstDatabases.SelectedIndex = 0;
            else
                btnOpen.IsEnabled = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lstDatabases.Focus();
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            cmbDBHotSwapItem item = lstDatabases.SelectedItem as cmbDBHotSwapItem;
            if (item == null)
                return;
            indexDatabase = WindowMain.settings.MRUDatabases.IndexOf(item);
            nameDatabase = item.Path;
            isCancel = false;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void lstDatabases_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            btnOpen_Click(sender, e);
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
            {
                btnOpen_Click(sender, e);
                e.Handled = true;
            }
        }
    }
}
