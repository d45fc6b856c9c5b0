/*
 * Shows one module slot: a slot label, the file assigned to it, and an active marker, inside a
 * border coloured by its parent index. When Tag holds a ModuleManager, a file dropped on the slot
 * is written into ModuleDatas[_idxp].Paths[_idxc], and the module file is saved. Clicking the slot
 * decrypts the stored path and works out the folder, either on disk or from a URL. It then passes
 * the result to the main window as a SelectedRow. Hovering and dragging over the slot only change
 * the border brush.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for TreeItemModule.xaml
    /// </summary>
    public partial class TreeItemModule : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Background colours picked by the parent index, so idxp must be 0 or 1 or the constructor
        /// throws.
        /// </summary>
        Color[] colors = new Color[] { Color.FromArgb(255, 92, 106, 102), Color.FromArgb(255, 103, 91, 90)};

        /// <summary>
        /// Set only by the constructor; the indicator visibility is chosen once from it.
        /// </summary>
        bool _isActive;
        public bool IsActive { get { return _isActive; } }


        public TreeItemModule(string slot, string path, int idxp, int idxc, bool isActive = false)
        {
            InitializeComponent();

            labelSlot.Text = slot;

            _filePath = path;

            // An empty path shows "(empty)" instead of a file name.
            if (_filePath.Length > 0)
            {
                labelFileName.Text = System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetFileName(path));
            }
            else
            {
                labelFileName.Text = "(empty)";
            }

            _isActive = isActive;

            if(_isActive)
            {
                activeIndicator.Visibility = Visibility.Visible;
            }
            else
            {
                activeIndicator.Visibility = Visibility.Hidden;
            }

            border.Background = new SolidColorBrush(colors[idxp]);

            _idxp = idxp;
            _idxc = idxc;

            // Drop is subscribed here in code, while the other handlers are named in the markup.
            this.Drop += new System.Windows.DragEventHandler(TreeItemModule_Drop);
        }

        private void TreeItemModule_DragLeave(object sender, System.Windows.DragEventArgs e)
        {
            border.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 69, 67, 67));
        }

        /// <summary>
        /// Parent and child indexes locating this slot's path inside the ModuleManager data.
        /// </summary>
        int _idxp;

        int _idxc;

        private void TreeItemModule_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            if ((e.Data is DataObject) &&
                (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)))
            {
                // source can be an array of files
                string[] source = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                if ((source != null))
                {
                    foreach (string path in source)
                    {
                        // A single local path ending in ".db" rejects the whole drag. The
                        // extension match is case-sensitive, and the border highlight is skipped.
                        if (!path.StartsWith("http") && (new System.IO.FileInfo(path).Extension.Equals(".db")))
                        {
                            // Nothing in this class sets AllowDrop back to true, so after a
                            // rejected ".db" drag the slot keeps refusing drops.
                            AllowDrop = false;
                            e.Effects = System.Windows.DragDropEffects.None;
                            return;
                        }
                    }
                }
            }

            border.BorderBrush = new SolidColorBrush(Colors.LightGray);
        }

        public void UpdateItemAndModule(string filePath)
        {
            // The label and the field change even without a Tag; the path is only saved when a
            // ModuleManager is attached.
            _filePath = filePath;

            string sFilename = System.IO.Path.GetFileName(filePath);

            labelFileName.Text = System.IO.Path.GetFileNameWithoutExtension(sFilename);

            if (Tag != null)
            {
                var mm = (ModuleManager)Tag;
                mm.ModuleDatas[_idxp].Paths[_idxc] = _filePath;
                mm.saveModuleFile();
            }
        }

        private void TreeItemModule_Drop(object sender, System.Windows.DragEventArgs e)
        {
            var target = (TreeItemModule)sender;

            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                e.Effects = System.Windows.DragDropEffects.None;
                return;
            }

            // Marked handled so the drop does not bubble on to parent elements.
            e.Handled = true;
            // Reads the dropped file list as a string array.
            string[] paths = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];

            // Only the first dropped file is used; the rest of a multi-file drop is ignored.
            if (paths != null && paths.Length != 0)
                UpdateItemAndModule(paths[0]);

            border.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 69, 67, 67));
        }

        string _filePath = "";

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var selectedRow = new SelectedRow();

            // The file name is taken from the stored path as it is, before decryption.
            selectedRow.sSourceFilename = System.IO.Path.GetFileName(_filePath);

            var path = _filePath;
            var path2 = Encryption.Decrypt(path);

            if (!path2.StartsWith("http"))
            {
                // A local path is passed through substPath before its directory is read as the
                // folder.
                var dirName = new System.IO.FileInfo(WindowMain.self.substPath(path2)).DirectoryName;
                selectedRow.sFolder = dirName;
            }
            else
            {
                path = Encryption.Decrypt(_filePath);
                path = path.Replace("\\", "/");
                // Backslashes become slashes so one LastIndexOf finds the split, e.g. "a\b/c.wav"
                // becomes "a/b/c.wav" and gives folder "a/b".
                var idx = path.LastIndexOf("/");

                // A URL with no slash has no folder, so the click ends without stopping playback
                // or notifying the main window.
                if (idx < 0)
                    return;

                var sSplit = path.Substring(0, idx);

                selectedRow.sFolder = sSplit;
            }

            WindowMain.self._SoundPlayer.Stop();
            // The flag is cleared only while dgdGlobalRowChanged runs and is set back to true
            // right after it.
            WindowMain.self._isPeekTreeHidable = false;
            WindowMain.self.dgdGlobalRowChanged(selectedRow);
            WindowMain.self._isPeekTreeHidable = true;
        }

        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            border.BorderBrush = new SolidColorBrush(Colors.LightGray);
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            border.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 69, 67, 67));
        }
    }
}
