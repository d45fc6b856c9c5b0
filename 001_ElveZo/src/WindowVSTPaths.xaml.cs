using System.Windows;
using Ookii.Dialogs.Wpf;

namespace ElveZo
{
    /// <summary>
    /// Edits the folders scanned for VST plug-ins (settings.VSTPaths) and the blacklist of
    /// plug-ins that crashed a scan (settings.VSTBlackList). On closing after a change the
    /// settings are saved and the plug-in picker is filled again. The player is the one whose
    /// plug-ins the picker lists; the window itself does not use it.
    /// </summary>
    public partial class WindowVSTPaths : Window
    {
        private bool changed;

        public WindowVSTPaths(SoundPlayer player)
        {
            InitializeComponent();
            lstPaths.ItemsSource = WindowMain.settings.VSTPaths;
            lstBlacklist.ItemsSource = WindowMain.settings.VSTBlackList;
        }

        public void Show(Window owner)
        {
            Owner = owner;
            Show();
        }

        private void btnAddPath_Click(object sender, RoutedEventArgs e)
        {
            VistaFolderBrowserDialog dlg = new VistaFolderBrowserDialog();
            dlg.Description = "Select a VST plug-in folder";
            if (dlg.ShowDialog() != true || string.IsNullOrEmpty(dlg.SelectedPath))
                return;
            if (WindowMain.settings.VSTPaths.Contains(dlg.SelectedPath))
                return;
            WindowMain.settings.VSTPaths.Add(dlg.SelectedPath);
            lstPaths.Items.Refresh();
            changed = true;
        }

        private void btnRemovePath_Click(object sender, RoutedEventArgs e)
        {
            if (lstPaths.SelectedItem == null)
                return;
            WindowMain.settings.VSTPaths.Remove((string)lstPaths.SelectedItem);
            lstPaths.Items.Refresh();
            changed = true;
        }

        private void btnRemoveBlacklisted_Click(object sender, RoutedEventArgs e)
        {
            if (lstBlacklist.SelectedItem == null)
                return;
            WindowMain.settings.VSTBlackList.Remove((string)lstBlacklist.SelectedItem);
            lstBlacklist.Items.Refresh();
            changed = true;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            if (!changed)
                return;
            WindowMain.self.SaveSettings();
            WindowMain.self.fillTreeVSTPicker(WindowMain.settings.VSTPaths, WindowMain.settings.VSTPlugins);
        }
    }
}
