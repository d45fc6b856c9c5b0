using System.Collections.Generic;
using System.IO;
using System.Windows;
using Ookii.Dialogs.Wpf;
using Un4seen.Bass.AddOn.Vst;

namespace ElveZo
{
    /// <summary>
    /// Edits the folders scanned for VST plug-ins (settings.VSTPaths) and the blacklist of
    /// plug-ins that crashed a scan (settings.VSTBlackList). On closing after a change the
    /// folders are scanned into settings.VSTPlugins, the settings are saved and the plug-in
    /// picker is filled again. The player is the one whose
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
            ScanPlugins();
            WindowMain.self.SaveSettings();
            WindowMain.self.fillTreeVSTPicker(WindowMain.settings.VSTPaths, WindowMain.settings.VSTPlugins);
        }

        /// <summary>
        /// Lists the plug-in DLLs of the folders that load (not blacklisted) into
        /// settings.VSTPlugins as "name\t\tDLL path", the descriptor the picker reads. While a DLL
        /// is probed, VSTScan\scanVst.txt names it, so one that crashes the program is blacklisted
        /// at the next start.
        /// </summary>
        private void ScanPlugins()
        {
            string scanDirPath = WindowMain.self.GetMyDocPath() + "\\VSTScan";
            Directory.CreateDirectory(scanDirPath);
            string scanFilePath = scanDirPath + "\\scanVst.txt";
            List<string> plugins = new List<string>();
            foreach (string folder in WindowMain.settings.VSTPaths)
            {
                if (!Directory.Exists(folder))
                    continue;
                foreach (string dll in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories))
                {
                    if (WindowMain.settings.VSTBlackList.Contains(dll))
                        continue;
                    File.WriteAllText(scanFilePath, dll);
                    // Channel 0: the plug-in is loaded without being put on a channel.
                    int probe = BassVst.BASS_VST_ChannelSetDSP(0, dll, BASSVSTDsp.BASSVSTDSP_NODSP, 0);
                    if (probe != 0)
                    {
                        BassVst.BASS_VST_ChannelRemoveDSP(0, probe);
                        plugins.Add(Path.GetFileNameWithoutExtension(dll) + "\t\t" + dll);
                    }
                    File.Delete(scanFilePath);
                }
            }
            WindowMain.settings.VSTPlugins = plugins;
        }
    }
}
