using System.Windows;
using System.Windows.Input;

namespace ElveZo
{
    /// <summary>
    /// Settings of the search boxes' autocomplete: on or off (the same setting as the
    /// AutoComplete menu item) and clearing the stored search texts it suggests from.
    /// </summary>
    public partial class WindowAutoComplete : Window
    {
        private readonly WindowMain main;

        public WindowAutoComplete(WindowMain mainLocal)
        {
            InitializeComponent();
            main = mainLocal;
            chkAutoComplete.IsChecked = WindowMain.settings.autocomplete;
            ShowCount();
        }

        public void ShowDialog(Window owner)
        {
            Owner = owner;
            ShowDialog();
        }

        private void ShowCount()
        {
            SettingsProgram settings = WindowMain.settings;
            int count = settings.Search1Values.Count + settings.Search2Values.Count + settings.Search3Values.Count + settings.Search4Values.Count;
            lblCount.Content = count + " stored";
        }

        private void chkAutoComplete_Changed(object sender, RoutedEventArgs e)
        {
            bool on = chkAutoComplete.IsChecked == true;
            WindowMain.settings.autocomplete = on;
            // The menu item's handlers keep the setting in step with it.
            main.mnuAutoComplete.IsChecked = on;
        }

        private void btnClearHistory_Click(object sender, RoutedEventArgs e)
        {
            SettingsProgram settings = WindowMain.settings;
            settings.Search1Values.Clear();
            settings.Search2Values.Clear();
            settings.Search3Values.Clear();
            settings.Search4Values.Clear();
            main.SaveSettings();
            ShowCount();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }
    }
}
