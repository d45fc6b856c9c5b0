using System;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ElveZo
{
    /// <summary>
    /// Renames a preset: a batch-rename preset (Presets\Batch Renaming\&lt;name&gt;.xml) or a VST
    /// preset (every file "&lt;name&gt;.*" and folder "&lt;name&gt;" in Presets\VST). The caller
    /// puts the current name into txtFileName before ShowDialog.
    /// </summary>
    public partial class WindowSaveOfflineRename : Window
    {
        private readonly BH_WINDOW_OPT option;
        private string oldName = "";

        public WindowSaveOfflineRename(BH_WINDOW_OPT opt)
        {
            InitializeComponent();
            option = opt;
        }

        /// <summary>
        /// True when the preset was renamed.
        /// </summary>
        public bool? ShowDialog(Window owner)
        {
            Owner = owner;
            oldName = txtFileName.Text;
            return ShowDialog();
        }

        private string PresetFolder()
        {
            string docPath = WindowMain.self.GetMyDocPath();
            if (option == BH_WINDOW_OPT.RENAME_BATCHRENAMEPRESET)
                return docPath + @"Presets\Batch Renaming";
            return docPath + @"Presets\VST";
        }

        private void btnValidate_Click(object sender, RoutedEventArgs e)
        {
            string newName = txtFileName.Text.Trim();
            if (newName.Length == 0 || newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                SystemSounds.Beep.Play();
                return;
            }
            if (newName == oldName)
            {
                DialogResult = false;
                return;
            }

            try
            {
                string folder = PresetFolder();
                if (option == BH_WINDOW_OPT.RENAME_BATCHRENAMEPRESET)
                {
                    string newFile = Path.Combine(folder, newName + ".xml");
                    if (File.Exists(newFile))
                    {
                        WindowMain.ShowError("A preset with this name already exists.", newName);
                        return;
                    }
                    File.Move(Path.Combine(folder, oldName + ".xml"), newFile);

                    // The list shows the file names without extension.
                    foreach (object obj in WindowMain.self.lstUserPreset.Items)
                    {
                        ListBoxItem item = obj as ListBoxItem;
                        if (item != null && oldName.Equals(item.Content))
                        {
                            item.Content = newName;
                            break;
                        }
                    }
                }
                else
                {
                    if (File.Exists(Path.Combine(folder, newName)) || Directory.Exists(Path.Combine(folder, newName)) ||
                        Directory.GetFiles(folder, newName + ".*").Length > 0)
                    {
                        WindowMain.ShowError("A preset with this name already exists.", newName);
                        return;
                    }
                    foreach (string file in Directory.GetFiles(folder, oldName + ".*"))
                    {
                        if (Path.GetFileNameWithoutExtension(file) == oldName)
                            File.Move(file, Path.Combine(folder, newName + Path.GetExtension(file)));
                    }
                    if (Directory.Exists(Path.Combine(folder, oldName)))
                        Directory.Move(Path.Combine(folder, oldName), Path.Combine(folder, newName));
                    WindowMain.self.FillVSTPresetsList("");
                    WindowMain.self.FillVSTMonPresetsList("");
                }
                DialogResult = true;
            }
            catch (Exception ex)
            {
                WindowMain.ShowError("Rename Preset", ex.Message);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtFileName.Focus();
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
            {
                btnValidate_Click(sender, e);
                e.Handled = true;
            }
        }
    }
}
