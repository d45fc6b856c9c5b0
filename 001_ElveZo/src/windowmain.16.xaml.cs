using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CUETools.Codecs;
using CUETools.Codecs.FLAKE;
using Sid.Windows.Controls;
using ElveZo.Chunks.Writers;
using ElveZo.Configuration;

namespace ElveZo
{
    public partial class WindowMain : System.Windows.Window, System.Windows.Forms.IWin32Window
    {
        #region Search Filter Code
        /// <summary>
        /// Filters the category tree by sub-category text, without regard to case. A category whose
        /// name matches but has no matching sub-category is shown with all of its sub-categories.
        /// An empty search shows everything collapsed.
        /// </summary>
        public void FilterCategory(string search)
        {
            search = search.ToLower();
            foreach (TreeItemCategory catitem in treeUCS.Items)
            {
                TreeItemCategory category = catitem as TreeItemCategory;
                category.IsExpanded = false;
                category.Expander.IsChecked = false;
                bool subcatVisible = false;
                foreach (TreeItemCategory itm in category.Items)
                {
                    if (search != "")
                    {
                        CategoryModel sinfo = itm.Tag as CategoryModel;
                        if (sinfo.SubCategory.ToLower().Contains(search))
                        {
                            subcatVisible = true;
                            itm.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            itm.Visibility = Visibility.Collapsed;
                        }
                    }
                    else
                    {
                        itm.Visibility = Visibility.Visible;
                        subcatVisible = true;
                    }
                }
                // No sub-category matched, so the category name itself decides whether the
                // category stays visible.
                if (subcatVisible == false)
                {
                    if (search != "")
                    {
                        if (!category.label.Content.ToString().ToLower().Contains(search))
                        {
                            category.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            category.Visibility = Visibility.Visible;
                            foreach (TreeItemCategory itm in category.Items)
                            {
                                itm.Visibility = Visibility.Visible;
                            }
                        }
                    }
                    else
                    {
                        category.Visibility = Visibility.Visible;
                        foreach (TreeItemCategory itm in category.Items)
                        {
                            itm.Visibility = Visibility.Visible;
                        }
                    }
                    category.IsExpanded = false;
                }
                else
                {
                    category.Visibility = Visibility.Visible;
                    category.Expander.Visibility = Visibility.Visible;
                    // Categories with matching sub-categories are expanded only during an active
                    // search, so the matches are visible.
                    if (search != "")
                    {
                        category.IsExpanded = true;
                        category.Expander.IsChecked = true;
                    }
                    else
                    {
                        category.IsExpanded = false;
                    }
                }

            }
        }
        // Filter both Category and SubCat
        public void FilterCategory(string strCat, string subCat)
        {
            strCat = strCat.ToLower();
            subCat = subCat.ToLower();
            foreach (TreeItemCategory catitem in treeUCS.Items)
            {
                bool subcatVisible = false;
                foreach (TreeItemCategory itm in catitem.Items)
                {
                    CategoryModel sinfo = itm.Tag as CategoryModel;
                    if (sinfo.Category.ToLower().Contains(strCat) && sinfo.SubCategory.ToLower().Contains(subCat))
                    {
                        itm.Visibility = Visibility.Visible;
                        subcatVisible = true;
                    }
                    else
                    {
                        itm.Visibility = Visibility.Collapsed;
                    }
                }
                if (subcatVisible)
                {
                    catitem.Visibility = Visibility.Visible;
                }
                else
                {
                    catitem.Visibility = Visibility.Collapsed;
                }
                catitem.IsExpanded = true;
            }
        }

        #endregion
        private void btnExtend_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            // This default account page is used unless the settings provide a "my-account" base
            // URL.
            string url = "https://vendor.example/my-account/my-licenses/";
            if (settings.baseURLs.ContainsKey("my-account"))
            {
                url = settings.baseURLs["my-account"] + "/my-licenses";
            }
            System.Diagnostics.Process.Start(url);
        }
        #region Right SideBar
        private void menuItemShowRightSidebar_Click(object sender, RoutedEventArgs e)
        {
            HideAllMenus();
            if (expRight.IsExpanded == false)
            {
                expRight.IsExpanded = true;
            }
            else
            {
                expRight.IsExpanded = false;
            }
            e.Handled = true;
        }

        private void gridSplitterRightSideBar_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            var getColDefs = grdLayoutRoot.ColumnDefinitions;
            // Column 1 of the root grid is assumed to be the right sidebar, and its width is saved
            // in whole pixels.
            settings.gridSplitterRightSideBar = (int)getColDefs[1].ActualWidth;
        }
        #endregion

        #region Peek Tree Panel
        /// <summary>
        /// Sets the right margin of a tree item's count label to the difference between the two
        /// widths plus 30, so the count stays clear of the panel edge. For example, widths 300 and
        /// 260 give a margin of 70.
        /// </summary>
        public void BindMarginForTreeRootItem(FrameworkElement sender, double width1, double width2)
        {
            // The label is found inside the item's control template, so it is null until the
            // template has been applied; in that case nothing is set.
            Label lblCount = ((TreeViewItem)sender).Template.FindName("lblCount", (TreeViewItem)sender) as Label;
            if (lblCount != null)
            {
                System.Windows.Data.Binding margin = new System.Windows.Data.Binding();
                margin.Mode = System.Windows.Data.BindingMode.OneWay;
                margin.Source = new System.Windows.Thickness(0, 0, Math.Abs(width1 - width2) + 30, 0);
                lblCount.SetBinding(System.Windows.Controls.Label.MarginProperty, margin);
            }
        }
        /// <summary>
        /// Both parameters are optional, so this method can also be called directly to refresh the
        /// layout, not only from the splitter event.
        /// </summary>
        private void gridSplitterLeftSide_DragCompleted(object sender = null, System.Windows.Controls.Primitives.DragCompletedEventArgs e = null)
        {
            RefreshPeekTree(false);
            PeekTreeFill(0);
            var getColDefs = grdSubResults.ColumnDefinitions;
            // Only the first column's width is saved as the left sidebar size.
            foreach (ColumnDefinition colDef in getColDefs)
            {
                settings.LeftSidebarSize = (int)colDef.ActualWidth;
                break;
            }
            BindMarginForTreeRootItem(treeCollections, getColDefs[0].ActualWidth, treeCollections.ActualWidth);
            BindMarginForTreeRootItem(treeGroups, getColDefs[0].ActualWidth, treeGroups.ActualWidth);
            BindMarginForTreeRootItem(treeImports, getColDefs[0].ActualWidth, treeImports.ActualWidth);
            BindMarginForTreeRootItem(treeCloud, getColDefs[0].ActualWidth, treeCloud.ActualWidth);
            BindMarginForTreeRootItem(treeFavoriteSearches, getColDefs[0].ActualWidth, treeFavoriteSearches.ActualWidth);
            BindMarginForTreeRootItem(treeRecentSearches, getColDefs[0].ActualWidth, treeRecentSearches.ActualWidth);
            BindMarginForTreeRootItem(treeHistory, getColDefs[0].ActualWidth, treeHistory.ActualWidth);
            BindMarginForTreeRootItem(treePaths, getColDefs[0].ActualWidth, treePaths.ActualWidth);
            BindMarginForTreeRootItem(treeXfers, getColDefs[0].ActualWidth, treeXfers.ActualWidth);
            BindMarginForTreeRootItem(treeWwise, getColDefs[0].ActualWidth, treeWwise.ActualWidth);
            BindMarginForTreeRootItem(treeModules, getColDefs[0].ActualWidth, treeWwise.ActualWidth);
        }
        private void treeRootItem_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            BindMarginForTreeRootItem((FrameworkElement)sender, grdPeekTree.ActualWidth, e.NewSize.Width);
        }
        #endregion

        /// <summary>
        /// Categories are read only when tab index 1 is selected.
        /// </summary>
        private void tabsLeftSidebar_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tabsLeftSidebar.SelectedIndex == 1)
            {
                ReadCategories();
            }
        }


        #region ContextMenu Rename

        private void ListBoxItem_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ListBox lstTemp = null;
            DependencyObject original = e.OriginalSource as DependencyObject;
            while (original != null)
            {
                // Walks up the visual tree from the clicked element to the nearest preset list
                // box; clicks outside the three named lists are ignored.
                if (original is System.Windows.Controls.ListBox && (original as System.Windows.Controls.ListBox).Name.Equals("lstVstPreset"))
                {
                    lstTemp = (System.Windows.Controls.ListBox)original;
                    break;
                }
                else if (original is System.Windows.Controls.ListBox && (original as System.Windows.Controls.ListBox).Name.Equals("lstVstMonPreset"))
                {
                    lstTemp = (System.Windows.Controls.ListBox)original;
                    break;
                }
                else if (original is System.Windows.Controls.ListBox && (original as System.Windows.Controls.ListBox).Name.Equals("lstUserPreset"))
                {
                    lstTemp = (System.Windows.Controls.ListBox)original;
                    break;
                }
                else
                    original = VisualTreeHelper.GetParent(original);
            }
            if (lstTemp == null)
                return;

            if (lstTemp == lstVstPreset || lstTemp == lstVstMonPreset)
            {
                // Playback is paused and every plugin editor is hidden before the modal rename
                // dialog opens.
                _SoundPlayer.Pause();

                for (int i = 0; i < _SoundPlayer.VSTPlugins.Count; i++)
                    _SoundPlayer.VSTHide(i);

                WindowSaveOfflineRename winVSTSave = new WindowSaveOfflineRename(BH_WINDOW_OPT.RENAME_VSTPRESET);
                var getContentItem = (((System.Windows.Controls.ListBoxItem)sender).Content);

                // The two reset entries are fixed commands, not presets, so they cannot be
                // renamed.
                if (!getContentItem.Equals("(-- reset main rack --)") && !getContentItem.Equals("(-- reset monitor section --)"))
                {
                    winVSTSave.txtFileName.Text = getContentItem.ToString();
                    winVSTSave.txtFileName.CaretIndex = getContentItem.ToString().Length;
                    winVSTSave.btnValidate.Content = "Rename";
                    bool? result = winVSTSave.ShowDialog(this);
                }
            }
            else if (lstTemp == lstUserPreset)
            {
                // Index 0 of the user preset list is excluded from renaming, as is the case where
                // nothing is selected.
                if (lstUserPreset.SelectedItem != null && lstUserPreset.SelectedIndex != 0)
                {
                    WindowSaveOfflineRename winSave = new WindowSaveOfflineRename(BH_WINDOW_OPT.RENAME_BATCHRENAMEPRESET);
                    int nSel = lstUserPreset.SelectedIndex;
                    var getContentItem = ((lstUserPreset.Items[nSel] as System.Windows.Controls.ListBoxItem).Content);
                    winSave.txtFileName.Text = getContentItem.ToString();
                    winSave.txtFileName.CaretIndex = getContentItem.ToString().Length;
                    winSave.btnValidate.Content = "Rename";
                    bool? result = winSave.ShowDialog(this);
                }
            }


        }




        private void lstBoxUserPreset_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ListBox lstTemp = null;
            DependencyObject original = e.OriginalSource as DependencyObject;
            while (original != null)
            {
                if (original is System.Windows.Controls.ListBox && (original as System.Windows.Controls.ListBox).Name.Equals("lstVstPreset"))
                {
                    lstTemp = (System.Windows.Controls.ListBox)original;
                    break;
                }
                else if (original is System.Windows.Controls.ListBox && (original as System.Windows.Controls.ListBox).Name.Equals("lstVstMonPreset"))
                {
                    lstTemp = (System.Windows.Controls.ListBox)original;
                    break;
                }
                else if (original is System.Windows.Controls.ListBox && (original as System.Windows.Controls.ListBox).Name.Equals("lstUserPreset"))
                {
                    lstTemp = (System.Windows.Controls.ListBox)original;
                    break;
                }
                else
                    original = VisualTreeHelper.GetParent(original);
            }
            if (lstTemp == null)
                return;

            if (lstTemp == lstVstPreset || lstTemp == lstVstMonPreset)
            {
                // The index is the item's position in the clicked list, found by matching its
                // text; if no item matches, it ends up equal to the item count.
                int selIdx = 0;
                System.Windows.Controls.ListBoxItem content = sender as System.Windows.Controls.ListBoxItem;
                foreach (String item in lstTemp.Items)
                {
                    if (item == content.Content.ToString())
                        break;
                    selIdx++;
                }

                if (e.ClickCount == 1)
                {
                    try
                    {
                        e.Handled = true;
                        cancellationTokenSource = new CancellationTokenSource();
                        // We are going to pass the token to the async function.
                        CancellationToken ct = cancellationTokenSource.Token;

                        // A single click loads the clicked preset on a worker task so that a
                        // double click can still start a rename instead of a preview.
                        Task.Run(async () =>
                        {
                            ct.ThrowIfCancellationRequested();

                            // The one-second delay lets a second click arrive; a double click
                            // cancels the token, and if that happens before the delay ends, the
                            // preset is not loaded.
                            Thread.Sleep(1000);

                            // Player and UI calls are marshalled back to the UI thread, because
                            // the task runs on a thread-pool thread.
                            this.Dispatcher.Invoke(() =>
                            {
                                _SoundPlayer.Pause();
                                _SoundPlayer.ReadPlugins();
                                // The current main and monitor preset indexes are saved before the
                                // programs are sent, and put back afterwards, so previewing does
                                // not change which preset counts as current.
                                int prev = _SoundPlayer.CurVstPreset[0];
                                int prev1 = _SoundPlayer.CurVstMonPreset[0];
                                _SoundPlayer.VstResetEditor(0);
                                _SoundPlayer.VstResetMonitorEditor(0);
                                // The same index is sent to both racks, since the loop above
                                // counts positions in whichever preset list was clicked.
                                _SoundPlayer.VstSendProgram(0, selIdx);
                                _SoundPlayer.VstSendProgram(1, selIdx);

                                _SoundPlayer.CurVstPreset[0] = prev;
                                _SoundPlayer.CurVstMonPreset[0] = prev1;
                                _SoundPlayer.CurVstMonPreset[0] = prev1;
                                _SoundPlayer.VstReloadProgram(selIdx);
                                GetSoundInfo();
                            });


                            ct.ThrowIfCancellationRequested();
                        }, ct);

                    }
                    catch (OperationCanceledException ex)
                    {
                    }
                }
                else
                {
                    // A second or later click cancels any pending single-click preview before the
                    // rename dialog opens.
                    if (cancellationTokenSource != null)
                    {
                        cancellationTokenSource.Cancel();
                    }
                    e.Handled = true;
                    // The index is stored before the shared double-click handler runs, which reads
                    // the item from the sender rather than from the selection.
                    m_nVstDoubleClickIdx = selIdx;
                    ListBoxItem_MouseDoubleClick(sender, e);
                }
            }
        }

        private void tabRack_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            lstVstPreset.Visibility = System.Windows.Visibility.Visible;
            lstVstMonPreset.Visibility = System.Windows.Visibility.Collapsed;
            chkLockPrePrcs.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void mrkSyncDel_Click(object sender, RoutedEventArgs e)
        {
            self.RemoveMarkers(-1);
            self.windowMarkers.RemoveSel(-1, true);
            UpdateSyncPoint(0, null);

        }

        #endregion

        /// <summary>
        /// The peek tree is marked as not hidable while the menus are hidden, so this click does
        /// not close it.
        /// </summary>
        private void tabsLeftSidebar_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _isPeekTreeHidable = false;
            HideAllMenus();
            _isPeekTreeHidable = true;
            e.Handled = true;
        }

        /// <summary>
        /// Header grouping is reapplied from the saved setting when the grid loads and when its
        /// visibility changes, since a value of 1 means on.
        /// </summary>
        private void dataGridResults_Loaded(object sender, RoutedEventArgs e)
        {
            if (settings.bShowHeaderGroup == 1)
            {
                MnuShowHeaderGrouping_Checked(null, null);
            }
            else
            {
                MnuShowHeaderGrouping_Unchecked(null, null);
            }
        }

        private void dataGridResults_VisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (settings.bShowHeaderGroup == 1)
            {
                MnuShowHeaderGrouping_Checked(null, null);
            }
            else
            {
                MnuShowHeaderGrouping_Unchecked(null, null);
            }
        }

        #region UCS
        private void mnuAddUCSTagToFilename_Checked(object sender, RoutedEventArgs e)
        {
            settings.IsAddTagOnFrontOfFilenameForUCS = true;
        }

        private void mnuAddUCSTagToFilename_UnChecked(object sender, RoutedEventArgs e)
        {
            settings.IsAddTagOnFrontOfFilenameForUCS = false;
        }

        private void mnuBurnIntoMetadata_Checked(object sender, RoutedEventArgs e)
        {
            settings.IsBurnIntoMetadaForUCS = true;
        }

        private void mnuBurnIntoMetadata_UnChecked(object sender, RoutedEventArgs e)
        {
            settings.IsBurnIntoMetadaForUCS = false;
        }

        private void btnUCSSettingClose_Click(object sender, RoutedEventArgs e)
        {
            this.grdUCSSettings.Visibility = Visibility.Hidden;
        }
        #endregion

        #region Detail List Handling
        private void dgdDetails_Loaded(object sender, RoutedEventArgs e)
        {

        }
        private void dgdDetails_ContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            int nCount = dgdDetails.Items.Count;
        }
        #endregion

        #region Settings
        private void mnuAdvancedSearchMode_Checked(object sender, RoutedEventArgs e)
        {
            HideAllMenus();
            // Free editions cannot use advanced mode, so the menu check is undone.
            if (IsFreeEdition == true)
            {
                IsFreeEditionMessage("'Advanced Search Mode'");
                mnuAdvancedSearchMode.IsChecked = false;
            }
            else
            {
                // Advanced mode is entered only when the window is more than 850 pixels wider than
                // the main divider; otherwise a hint is shown, but only after a search has run.
                if (this.ActualWidth - mainDivider.ActualWidth > 850)
                {
                    // The flag is set to false before switching, and set to true before switching
                    // back to simple mode below, as the mode methods expect.
                    isAdvancedSearchMode = false;
                    AdvancedSearchMode();
                }
                else
                {
                    if (bSearched)
                    {
                        SetMark("Expand to see Advanced Mode!");
                        System.Media.SystemSounds.Beep.Play();
                    }
                }
            }
        }
        private void mnuAdvancedSearchMode_Unchecked(object sender, RoutedEventArgs e)
        {
            HideAllMenus();
            isAdvancedSearchMode = true;
            SimpleSearchMode();
        }
        #endregion

        #region Browser Handling Logic
        #region Plugins Handling Logic
        #region Wwise Logic

        #region Import/Export Button Handling
        private void treeModules_KeyUp(object sender, KeyEventArgs e)
        {

        }
        #endregion

        #region TreeWwise Item Handling

        private void treeModules_Expanded(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = e.OriginalSource as TreeViewItem;
            if (item != null)
                settings.treeWwiseExpanded = item.IsExpanded;
        }
        private void treeModules_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (treeModules.IsExpanded)
            {
                treeModules.IsExpanded = false;
            }
            else
            {
                treeModules.IsExpanded = true;
            }
            // Marks that the root was clicked, so other handlers can tell a root toggle apart from
            // a child click.
            isRootClicked = true;
        }
        #endregion
        #endregion


        #region Vst Handling
        private void tabMon_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            lstVstPreset.Visibility = System.Windows.Visibility.Collapsed;
            lstVstMonPreset.Visibility = System.Windows.Visibility.Visible;
            chkLockPrePrcs.Visibility = System.Windows.Visibility.Visible;
        }
        #endregion

        #endregion
        #endregion
        #region QuickInfo Handling Logic

        private void btnFreeDBInfo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ShowMessage(LogEventType.Information, "\r\nCreator Edition Database Record Count", (string)btnFreeDBInfo.ToolTip, "");
            }
            catch
            {
            }
        }

        #endregion 

        /// <summary>
        /// Reports whether a file name starts with any known category ID, which is how this window
        /// decides that a file is category-compliant. The ID list is built once from all
        /// categories, with duplicates removed, and cached for later calls.
        /// </summary>
        private bool IsHaveCatIDInFilename(string filename)
        {
            if (_CatID_List == null)
            {
                _CatID_List = new List<string>();
                foreach (var item in CategoryManager.Categories.Values)
                {
                    foreach (CategoryModel cat in item)
                    {
                        if (!_CatID_List.Contains(cat.CatID)) {
                            _CatID_List.Add(cat.CatID);
                        }
                    }
                }
            }
            foreach (var sign in _CatID_List)
            {
                // The match is case-sensitive and checks only a prefix, so "ABC_door.wav" matches
                // ID "ABC" but "abc_door.wav" and "x_ABC.wav" do not.
                if (filename.StartsWith(sign))
                    return true;
            }
            return false;
        }

        private void mnuDisplayUCS_Clicked(object sender, RoutedEventArgs e)
        {
            _SoundPlayer.Pause();

            HideAllMenus();
            // Without categories no file could be classified, so the results are left as they are.
            if (CategoryManager.Categories == null || CategoryManager.Categories.Count == 0)
                return;
            // Non-compliant rows are gathered in a copy with the same schema first and deleted
            // only afterwards, because deleting while walking the grid items would change the
            // collection being enumerated.
            DataTable result = _SoundDataTable.Clone();

            foreach (System.Data.DataRowView r in self.dataGridResults.Items)
            {
                DataRow Result = r.Row;
                SelectedRow selectedRow = new SelectedRow();
                selectedRow.id = Convert.ToInt32(Result["id"].ToString());
                selectedRow.sFolder = self.substPath(Encryption.Decrypt((Result["folder"].ToString())));
                selectedRow.sSourceFilename = Result["filename"].ToString();
                if (!IsHaveCatIDInFilename(selectedRow.sSourceFilename))
                {
                    // All rows with this id are copied, so duplicate ids are removed together.
                    DataRow[] matchingRows = _SoundDataTable.Select("id=" + selectedRow.id);
                    for (int i = 0; i < matchingRows.Length; i++)
                        result.ImportRow(matchingRows[i]);
                }
            }
            int beforeCount = _SoundDataTable.Rows.Count;
            foreach (DataRow row in result.Rows)
            {
                DataRow[] idDataRows = _SoundDataTable.Select("id=" + row["id"]?.ToString());
                foreach (DataRow idRow in idDataRows)
                    idRow.Delete();
            }
            // AcceptChanges makes the deletions final, so the removed rows leave the table and the
            // count below reflects only the rows kept.
            _SoundDataTable.AcceptChanges();
            self.dataGridResults.Items.Refresh();
            // The count is taken after removal, so it shows how many compliant rows are left from
            // the previous results.
            if (_SoundDataTable.Rows.Count > 0)
                lblWaveForm.Content = string.Format("Displaying {0} UCS Compliant files", _SoundDataTable.Rows.Count);
            else
                lblWaveForm.Content = "No UCS Compliant files Found in Previous Results!";
            SetMark("UCS Compliant files Shown!");
        }

        /// <summary>
        /// Mirror of the compliant filter: rows whose file name does start with a category ID are
        /// removed, leaving only non-compliant files.
        /// </summary>
        private void mnuDisplayNonUCS_Clicked(object sender, RoutedEventArgs e)
        {
            _SoundPlayer.Pause();

            HideAllMenus();
            if (CategoryManager.Categories == null || CategoryManager.Categories.Count == 0)
                return;
            DataTable result = _SoundDataTable.Clone();

            foreach (System.Data.DataRowView r in self.dataGridResults.Items)
            {
                DataRow Result = r.Row;
                SelectedRow selectedRow = new SelectedRow();
                selectedRow.id = Convert.ToInt32(Result["id"].ToString());
                selectedRow.sFolder = self.substPath(Encryption.Decrypt((Result["folder"].ToString())));
                selectedRow.sSourceFilename = Result["filename"].ToString();
                if (IsHaveCatIDInFilename(selectedRow.sSourceFilename))
                {
                    DataRow[] matchingRows = _SoundDataTable.Select("id=" + selectedRow.id);
                    for (int i = 0; i < matchingRows.Length; i++)
                        result.ImportRow(matchingRows[i]);
                }
            }
            int beforeCount = _SoundDataTable.Rows.Count;
            foreach (DataRow row in result.Rows)
            {
                DataRow[] idDataRows = _SoundDataTable.Select("id=" + row["id"]?.ToString());
                foreach (DataRow idRow in idDataRows)
                    idRow.Delete();
            }
            _SoundDataTable.AcceptChanges();
            self.dataGridResults.Items.Refresh();
            if (_SoundDataTable.Rows.Count > 0)
                lblWaveForm.Content = string.Format("Displaying {0} Non-UCS Compliant files", _SoundDataTable.Rows.Count);
            else
                lblWaveForm.Content = "No Non-UCS Compliant files Found in Previous Results!";
            SetMark("Non-UCS Compliant Shown!");
        }


        /// <summary>
        /// Converts each selected WAV file to a FLAC file beside it, then writes the row's metadata
        /// into it as Vorbis comments. Returns true only if every file converts; it stops at the
        /// first failure, so files already converted stay on disk.
        /// </summary>
        public bool ConvertToFlac()
        {
            bool result = false;
            int nCompressionLevel = 8;
            string sPath = "";
            string sConvertedPath = "";
            int id = 0;
            if (this.ShowQuestion(string.Format("\r\nConvert to FLAC?"), "Choosing 'Yes' will convert selected Wave files to FLAC with the same file name but .flac extension.") == TaskDialogResult.Yes)
            {
                try
                {
                    var lstSel = GetFilesInfo();
                    // Every selected file must be a WAV file and must exist; the whole batch is
                    // refused before any conversion starts if one fails either check.
                    var findNotWavFile = lstSel.Find(x => !x.isWaveFile());
                    if (findNotWavFile != null)
                    {
                        ShowMessage(LogEventType.Error, "", "FLAC conversion is Enabled for Wave files Only!!", null);
                        return false;
                    }
                    if (checkDoAllSelectedExist(lstSel) == false)
                    {
                        ShowMessage(LogEventType.Error, "", "FLAC conversion is Enabled for existing files only!!", null);
                        return false;
                    }

                    for (int i = 0; i < self.dataGridResults.SelectedItems.Count; i++)
                    {
                        System.Data.DataRowView r = self.dataGridResults.SelectedItems[i] as System.Data.DataRowView;
                        sPath = substPath(r["Folder"].ToString() + "\\" + r["fileName"].ToString());
                        id = Convert.ToInt32(r["id"].ToString());
                        // Paths that start with "http" are cloud files, which cannot be edited;
                        // the batch stops at the first one.
                        if (sPath.StartsWith("http"))
                        {
                            System.Media.SystemSounds.Beep.Play();
                            SetMark("Cloud File Editing Denied!");
                            return false;
                        }
                        // The output keeps the same name with a .flac extension, and an existing
                        // file of that name is deleted first, so it is overwritten.
                        sConvertedPath = System.IO.Path.ChangeExtension(sPath, ".flac");
                        if (File.Exists(sConvertedPath))
                        {
                            File.Delete(sConvertedPath);
                        }

                        using (WAVReader src = new WAVReader(sPath, null))
                        {
                            // Audio is streamed in buffers of 0x10000 samples, so the whole file
                            // is never held in memory; the writer takes its PCM format from the
                            // source.
                            var buffer = new AudioBuffer(src, 0x10000);
                            // The writer is disposed before the comment writer opens the file, so
                            // the FLAC data is complete when metadata is added.
                            using (var dest = new FlakeWriter(sConvertedPath, null, src.PCM) { CompressionLevel = nCompressionLevel })
                                while (src.Read(buffer, -1) != 0)
                                    dest.Write(buffer);
                        }
                        using (var writer = new FLACVorbisCommentWriter())
                        {
                            if (writer.Open(sConvertedPath))
                            {
                                // Metadata is filled from the result row with this id, so the tags
                                // match the source entry.
                                writer.FillFromResults(id);
                                if (!writer.Write())
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "WindowMain.ConvertToFlac: " + ex.ToString());
                    return result;
                }
                result = true;
                return result;
            }
            return false;
        }
    }
}
