/*
 * A tree row control for the side panel's saved lists: recent and favourite searches, history
 * files, transferred files, transfer paths and Wwise object items. Its Name selects which list it
 * belongs to, and sKey identifies its entry in that list. The delete button removes the entry from
 * the matching settings collection, detaches the row from its parent TreeViewItem and asks the
 * shared PeekTreeHandler to rebuild that branch. Other buttons move a recent search to favourites,
 * play a transferred file or re-transfer a Wwise object. The static settings, ptH and wmMain
 * fields are shared by all instances and read without null checks, so they must be set before any
 * handler runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Net.Mail;
using Newtonsoft.Json.Linq;
using System.Windows.Automation.Peers;
using System.Data;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for TreeItemDelete.xaml
    /// </summary>
    public partial class TreeItemDelete : UserControl
    {
        public static WindowMain wmMain = null;
        public string path = "";
        public static SettingsProgram settings = null;
        public static TreeView treePeekTree;
        public static PeekTreeHandler ptH;
        public bool bRemoveMe;
        public bool isSoundFile;
        public string sValue { get; set; }
        /// <summary>
        /// Key of this row's entry in the settings collection chosen by Name; every button handler
        /// looks the entry up or removes it by this key.
        /// </summary>
        public string sKey { get; set; }
        /// <summary>
        /// Set when the play-target button is clicked and cleared when the left mouse button is
        /// released over the label.
        /// </summary>
        public bool isTargetClicked;

        public TreeItemDelete()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Moves keyboard focus to the results grid; any exception, for example when the grid is
        /// not reachable, is swallowed.
        /// </summary>
        private void SnapFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                WindowMain.self.dataGridResults.Focus();
            }
            catch
            {
            }
        }


        private void TreeViewItem_FocusableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void btnTreeMouseUp_Delete(object sender, MouseButtonEventArgs e)
        {
            // Every delete is refused while the import overlay is visible; the user gets a message
            // and nothing changes.
            if (WindowMain.self.grdImport.Visibility == System.Windows.Visibility.Visible)
            {
                WindowMain.ShowMessage(LogEventType.Information, "", "Wait until Importing is Finished for this Function!", null);
                return;
            }

            if (Name.CompareTo("RecentSearchItems") == 0)
            {
                settings.RecentSearches.Remove(sKey);
                // Parent is assumed to be a TreeViewItem; the row is removed from it before the
                // branch is rebuilt from the updated settings collection. The other branches below
                // follow the same steps.
                TreeViewItem item = Parent as TreeViewItem;
                item.Items.Remove(this);
                ptH.BuildPeekTreeRecentItems();
                // Marking the event handled stops the mouse-up from bubbling on to the containing
                // tree items.
                e.Handled = true;
                return;
            }

            if (Name.CompareTo("FaveSearchItems") == 0)
            {
                settings.FaveSearches.Remove(sKey);
                TreeViewItem item = Parent as TreeViewItem;
                item.Items.Remove(this);
                ptH.BuildPeekTreeFaveItems();
                e.Handled = true;
                return;
            }

            if (Name.CompareTo("HistoryFile") == 0)
            {
                settings.HistoryItems.Remove(sKey);
                TreeViewItem item = Parent as TreeViewItem;
                item.Items.Remove(this);
                ptH.BuildPeekTreeHistoryItems(false);
                String sTempFileName = System.IO.Path.GetFileNameWithoutExtension(sKey);
                // Only history files whose names start with "PERF-" and are longer than five
                // characters are also deleted from disk. For "D:\Rec\PERF-take1.wav", this
                // deletion also removes "D:\Rec\_wfCache\PERF-take1.wf" if that file exists. File
                // errors are ignored, so the list entry is gone even when the file stays.
                if (sTempFileName.Length > 5 && sTempFileName.Substring(0, 5).Equals("PERF-"))
                {
                    try
                    {
                        if (File.Exists(sKey))
                        {
                            File.Delete(sKey);
                            String sWfPath = (System.IO.Path.GetDirectoryName(sKey) + "\\" + "_wfCache" + "\\" + sTempFileName + ".wf");
                            if (File.Exists(sWfPath))
                            {
                                File.Delete(sWfPath);
                            }
                            WindowMain.self.SetMark("Performance Deleted!");
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                e.Handled = true;
                return;
            }

            if (Name.CompareTo("RecentTransferedFile") == 0)
            {
                settings.RecentTransferedFiles.Remove(sKey);
                TreeViewItem item = Parent as TreeViewItem;
                item.Items.Remove(this);
                ptH.BuildPeekTreeXfers();
                e.Handled = true;
                return;
            }

            if (Name.CompareTo("RecentXferPath") == 0)
            {
                settings.RecentXferPaths.Remove(sKey);
                TreeViewItem item = Parent as TreeViewItem;
                item.Items.Remove(this);
                ptH.BuildPeekTreeTransferPaths();
                e.Handled = true;
                return;
            }


            if (Name.CompareTo("WwiseObjectItem") == 0)
            {
                storedWwiseObjectItem i;
                // The Wwise object is deleted through the stored item's GUID first, and only then
                // does the entry leave settings and the tree.
                settings.WwiseObjectItems.TryGetValue(this.sKey, out i);
                WindowMain.self.deleteWwiseObject(i.sGUID);
                settings.WwiseObjectItems.Remove(sKey);
                TreeViewItem item = Parent as TreeViewItem;
                item.Items.Remove(this);
                ptH.BuildPeekTreeWwiseItems();
                e.Handled = true;
                return;
            }



        }

        private void btnTreeMouseUp_Add(object sender, MouseButtonEventArgs e)
        {
            if (Name.CompareTo("RecentSearchItems") == 0)
            {
                // The recent search is added to favourites before it is removed from the recent
                // list, and both branches are rebuilt so the row shows up in its new place.
                storedSearchTermItem i = settings.RecentSearches[this.sKey];
                ptH.AddFaveSearchTerms(i);
                settings.RecentSearches.Remove(sKey);
                TreeViewItem item = Parent as TreeViewItem;
                item.Items.Remove(this);
                ptH.BuildPeekTreeRecentItems();
                ptH.BuildPeekTreeFaveItems();
                e.Handled = true;
            }

            return;
        }

        private void txtBoxName_KeyUp(object sender, KeyEventArgs e)
        {
        }

        private void btnTreeTarget_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (Name.CompareTo("RecentTransferedFile") == 0)
            {
                isTargetClicked = true;
                // Current playback is stopped, then the destination file of the transfer is
                // played, not its source.
                WindowMain.self._SoundPlayer.Stop();
                String sDstPath_ = settings.RecentTransferedFiles[this.sKey].sDstFile;
                wmMain.treePeektreePlayItem(sDstPath_);
                e.Handled = true;
            }
            return;
        }

        private void stackPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            var brushMain = stackPanel.Background;
            if (!TreeViewItem.IsSelected)
            {
                // Only unselected rows get the hover tint; the label turns white in either case.
                stackPanel.Background = new SolidColorBrush(Color.FromArgb(50, 205, 193, 255));
            }
            label.Foreground = Brushes.White;
        }

        private void stackPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            if (TreeViewItem.IsSelected)
            {
                stackPanel.Background = new SolidColorBrush(Color.FromArgb(0, 195, 183, 255));
            }
            else
            {
                stackPanel.Background = Brushes.Transparent;
                // Entries whose text contains "PERF-" get a warm label colour, all others the
                // standard grey-blue; TreeViewItem_Selected repeats the same choice.
                if (label.Text.Contains("PERF-"))
                {
                    label.Foreground = new SolidColorBrush(Color.FromArgb(255, 193, 174, 163));
                }
                else
                {
                    label.Foreground = new SolidColorBrush(Color.FromArgb(255, 165, 171, 190));
                }
            }
        }

        private void TreeViewItem_Selected(object sender, RoutedEventArgs e)
        {

            label.Foreground = Brushes.White;
            // Selecting a row resets the main window's IsExtracted and IsReversed flags.
            WindowMain.self.IsExtracted = false;
            WindowMain.self.IsReversed = false;
            stackPanel.Background = Brushes.Transparent;
            if (label.Text.Contains("PERF-"))
            {
                label.Foreground = new SolidColorBrush(Color.FromArgb(255, 193, 174, 163));
            }
            else
            {
                label.Foreground = new SolidColorBrush(Color.FromArgb(255, 165, 171, 190));
            }
        }

        private void TreeViewItem_UnSelected(object sender, RoutedEventArgs e)
        {
            label.Foreground = new SolidColorBrush(Color.FromArgb(255, 165, 171, 190));
        }

        /// <summary>
        /// Focus on the inner TreeViewItem or on the control itself sets IsSelected, and losing it
        /// clears it, so selection follows focus.
        /// </summary>
        private void TreeViewItem_GotFocus(object sender, RoutedEventArgs e)
        {
            TreeViewItem.IsSelected = true;
        }

        private void TreeViewItem_LostFocus(object sender, RoutedEventArgs e)
        {
            TreeViewItem.IsSelected = false;
        }

        private void UserControl_GotFocus(object sender, RoutedEventArgs e)
        {
            TreeViewItem.IsSelected = true;
        }

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void UserControl_LostFocus(object sender, RoutedEventArgs e)
        {
            TreeViewItem.IsSelected = false;
        }

        private void label_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            isTargetClicked = false;
        }

        private void btnTreeTransfer_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // For Wwise items, the row currently selected in the results grid is transferred again
            // into the stored object; with no grid selection, nothing happens except marking the
            // event handled.
            if (Name.CompareTo("WwiseObjectItem") == 0)
            {
                storedWwiseObjectItem i;
                settings.WwiseObjectItems.TryGetValue(this.sKey, out i);
                DataRowView row = (DataRowView)WindowMain.self.dataGridResults.SelectedItem;
                SelectedRow s = new SelectedRow();
                if (row != null)
                {
                    DataRow datarow = row.Row;
                    s.sSourceFilename = datarow["filename"].ToString();
                    // The folder column is stored encrypted; it is decrypted and then passed
                    // through substPath before being used.
                    s.sFolder = WindowMain.self.substPath(Encryption.Decrypt(datarow["folder"].ToString()));

                    // When the stored source file differs from the selected file's full path, the
                    // user must answer Yes; any other answer leaves the object untouched.
                    if (!i.sSrcFile.Equals(s.sFullPath))
                    {
                        String messageText_ = "The Object your are about to replace has a different source file then the one currently loaded in ElveZo. \r\nAre you sure you want to replace this object with a different audio file?" + "\r\n\r\nOriginal:" + i.sSrcFile + "\r\n\r\nNew:" + s.sFullPath;
                        Sid.Windows.Controls.TaskDialogResult tdr = WindowMain.ShowQuestion("\r\nWwise Transfer", messageText_);
                        if (tdr != Sid.Windows.Controls.TaskDialogResult.Yes)
                        {
                            e.Handled = true;
                            return;
                        }
                    }
                    // The old child object is deleted, and the update flag and target GUID are
                    // stored on the main window, before the regular transfer menu handler is
                    // called with null arguments.
                    WindowMain.self.deleteWwiseObject(i.sChildGUID);
                    WindowMain.self.m_bWwiseObjectUpdate = true;
                    WindowMain.self.m_updateObjectGUID = i.sGUID;
                    WindowMain.self.menuItemWwiseTransfer_Click(null, null);
                }
            }

            e.Handled = true;
        }

        private void btnTreeTransfer_MouseUp(object sender, RoutedEventArgs e)
        {

        }
    }
}
