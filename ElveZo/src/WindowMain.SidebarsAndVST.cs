/*
 * Handles the main window's side panels: text filtering of the two-level category tree, storing
 * splitter widths, aligning the count labels of the peek-tree roots, and the plug-in rack with its
 * main and monitor preset lists. The rack is a list of slot controls built by FillVstControls that
 * mirrors the player's plug-in list, with the effect slots first and the two monitor slots last,
 * so most slot methods take one index into both lists and find the monitor pair at Count - 2. A
 * preset pick flows from a list box through lstBoxVstPreset_SelectionChanged into SettingsVST
 * files under the documents preset folder, and bFillingPresetList keeps list refills from loading
 * a preset. The rest trims the result table to files whose names do or do not start with a known
 * category ID, converts selected wave files to FLAC with tags from the database, and sends the
 * selected sound to the active module slot.
 */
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
using System.Media;

namespace ElveZo
{
    public partial class WindowMain : System.Windows.Window, System.Windows.Forms.IWin32Window
    {
        #region Search Filter Code
        /// <summary>
        /// Case-insensitive substring filter over the category tree. A subcategory stays visible
        /// when its SubCategory contains the text. A category with no matching subcategory stays
        /// visible only when its own label contains the text, and then it shows all its children.
        /// Example: the search "door" keeps a category labelled "DOORS" with every subcategory
        /// shown, even if no subcategory name matches, and hides a category whose label and
        /// subcategories all lack "door".
        /// </summary>
        public void FilterCategory(string search)
        {
            // The search is lower-cased once here, and each name is lower-cased at its comparison,
            // which makes the match case-insensitive.
            search = search.ToLower();
            foreach (TreeItemCategory catitem in treeUCS.Items)
            {
                TreeItemCategory category = catitem as TreeItemCategory;
                // Every category starts collapsed with its expander toggle cleared; only
                // categories with a matching subcategory are opened again further down.
                category.IsExpanded = false;
                category.Expander.IsChecked = false;
                // Set once any child is shown; after the loop it decides whether the category is
                // judged by its children or by its own label.
                bool subcatVisible = false;
                foreach (TreeItemCategory itm in category.Items)
                {
                    if (search != "")
                    {
                        // Precondition: the Tag of each child item holds a CategoryModel, whose
                        // SubCategory is the text matched here.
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
                        // With an empty search every child is shown and counts as a match.
                        itm.Visibility = Visibility.Visible;
                        subcatVisible = true;
                    }
                }
                // No child matched, or the category has no children: the category's own label
                // decides.
                if (subcatVisible == false)
                {
                    if (search != "")
                    {
                        // The label content is compared through ToString, so the label's text is
                        // what gets matched.
                        if (!category.label.Content.ToString().ToLower().Contains(search))
                        {
                            category.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            category.Visibility = Visibility.Visible;
                            // A category matched by its own name reveals all its subcategories,
                            // which undoes the hiding done in the loop above.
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
                    // At least one child matched. The category and its expander are shown, and
                    // opened only while a search is active, so the matches can be seen.
                    category.Visibility = Visibility.Visible;
                    category.Expander.Visibility = Visibility.Visible;
                    if (search != "")
                    {
                        category.IsExpanded = true;
                        category.Expander.IsChecked = true;
                    }
                    else
                    {
                        // An empty search with children also lands here, which leaves the whole
                        // tree collapsed.
                        category.IsExpanded = false;
                    }
                }

            }
        }
        // Filter both Category and SubCat
        public void FilterCategory(string strCat, string subCat)
        {
            // Both terms must appear as case-insensitive substrings in the child's CategoryModel.
            // An empty term matches anything, so FilterCategory("", "wind") filters by subcategory
            // alone. A category with no surviving child is collapsed.
            strCat = strCat.ToLower();
            subCat = subCat.ToLower();
            foreach (TreeItemCategory catitem in treeUCS.Items)
            {
                bool subcatVisible = false;
                foreach (TreeItemCategory itm in catitem.Items)
                {
                    CategoryModel sinfo = itm.Tag as CategoryModel;
                    // The category test reads each child's own Category field, not the parent's
                    // label.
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
                // Expansion is set on every category, hidden or not, so a hidden category is
                // already expanded when a later filter shows it again.
                catitem.IsExpanded = true;
            }
        }

        #endregion
        /// <summary>
        /// Opens the licence page. The built-in address is used unless settings.baseURLs has a
        /// "my-account" entry; in that case "/my-licenses" is appended to that entry.
        /// </summary>
        private void btnExtend_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            string url = "https://vendor.example/my-account/my-licenses/";
            if (settings.baseURLs.ContainsKey("my-account"))
            {
                url = settings.baseURLs["my-account"] + "/my-licenses";
            }
            System.Diagnostics.Process.Start(url);
        }
        #region Right SideBar
        /// <summary>
        /// Closes any open menus, then toggles the right sidebar. The event is marked handled so it
        /// stops here.
        /// </summary>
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
            // The width of the grid's second column is stored as an int, so any fractional part is
            // dropped.
            settings.gridSplitterRightSideBar = (int)getColDefs[1].ActualWidth;
        }
        #endregion

        #region Peek Tree Panel
        /// <summary>
        /// Right-aligns a tree root's count label. It looks up lblCount in the item's template and
        /// gives it a right margin of the width difference plus 30. Example: widths 250 and 220
        /// give a right margin of 60. Nothing happens when the template holds no element of that
        /// name. sender must be a TreeViewItem, or the cast throws.
        /// </summary>
        public void BindMarginForTreeRootItem(FrameworkElement sender, double width1, double width2)
        {
            Label lblCount = ((TreeViewItem)sender).Template.FindName("lblCount", (TreeViewItem)sender) as Label;
            if (lblCount != null)
            {
                // A one-way binding to a fixed Thickness sets the margin only once and does not
                // follow later size changes. For that reason the size and splitter handlers call
                // this method again.
                System.Windows.Data.Binding margin = new System.Windows.Data.Binding();
                margin.Mode = System.Windows.Data.BindingMode.OneWay;
                margin.Source = new System.Windows.Thickness(0, 0, Math.Abs(width1 - width2) + 30, 0);
                lblCount.SetBinding(System.Windows.Controls.Label.MarginProperty, margin);
            }
        }
        /// <summary>
        /// Runs after the left splitter is dragged, and can also be called with no arguments. It
        /// refreshes and refills the peek tree, stores the first column's width as LeftSidebarSize,
        /// then recomputes the count-label margins of each root tree against that width.
        /// </summary>
        private void gridSplitterLeftSide_DragCompleted(object sender = null, System.Windows.Controls.Primitives.DragCompletedEventArgs e = null)
        {
            RefreshPeekTree(false);
            PeekTreeFill(0);
            var getColDefs = grdSubResults.ColumnDefinitions;
            // Only the first column's width is stored; the loop breaks after its first pass.
            foreach (ColumnDefinition colDef in getColDefs)
            {
                settings.LeftSidebarSize = (int)colDef.ActualWidth;
                break;
            }
            // Each root's margin is the gap between the first column's width and the tree's own
            // width, plus 30.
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
            // Keeps a root's count label aligned when that root is resized. It uses the peek-tree
            // grid width and the new width from the event.
            BindMarginForTreeRootItem((FrameworkElement)sender, grdPeekTree.ActualWidth, e.NewSize.Width);
        }
        #endregion

        private void tabsLeftSidebar_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The categories are read again whenever the second tab of the left sidebar is
            // selected. SelectionChanged also bubbles up from selectors inside the tabs, so this
            // can also run while index 1 stays selected.
            if (tabsLeftSidebar.SelectedIndex == 1)
            {
                ReadCategories();
            }
        }

        private void txtBoxCATFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Filters again on every text change; an empty box restores the full tree.
            FilterCategory(txtBoxCATFilter.Text);
        }

        /// <summary>
        /// Another UCS list is kept in settings and its categories are read.
        /// </summary>
        private void cmbUCS_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Convert.ToString turns a null selection into an empty string. The setting is updated
            // before the categories are read again.
            settings.strCmbUCS = Convert.ToString(cmbUCS.SelectedValue);
            ReadCategories();
        }


        #region ContextMenu Rename

        /// <summary>
        /// Finds which of the three preset lists was double-clicked by walking up the visual tree,
        /// then opens a rename dialog for the entry. For the rack and monitor lists, playback
        /// pauses and every plug-in editor is hidden first, and the reset entries cannot be
        /// renamed. For the user-preset list, the selected entry is used and index 0 cannot be
        /// renamed.
        /// </summary>
        private void ListBoxItem_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ListBox lstTemp = null;
            DependencyObject original = e.OriginalSource as DependencyObject;
            // The loop ends at the first ancestor ListBox carrying one of the three names, or at
            // the top of the tree when there is none.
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
            // A double click outside the three lists does nothing.
            if (lstTemp == null)
                return;

            if (lstTemp == lstVstPreset || lstTemp == lstVstMonPreset)
            {
                // Playback stops and all open plug-in editors are hidden before the modal dialog
                // opens.
                _SoundPlayer.Pause();

                for (int i = 0; i < _SoundPlayer.VSTPlugins.Count; i++)
                    _SoundPlayer.VSTHide(i);

                WindowSaveOfflineRename winVSTSave = new WindowSaveOfflineRename(BH_WINDOW_OPT.RENAME_VSTPRESET);
                var getContentItem = (((System.Windows.Controls.ListBoxItem)sender).Content);

                // The clicked content is compared with the two reset entry texts, which equal
                // ResetMainRack and ResetMonitorSection.
                if (!getContentItem.Equals("(-- reset main rack --)") && !getContentItem.Equals("(-- reset monitor section --)"))
                {
                    winVSTSave.txtFileName.Text = getContentItem.ToString();
                    winVSTSave.txtFileName.CaretIndex = getContentItem.ToString().Length;
                    winVSTSave.btnValidate.Content = "Rename";
                    // The dialog result is not read here.
                    bool? result = winVSTSave.ShowDialog(this);
                }
            }
            else if (lstTemp == lstUserPreset)
            {
                // Nothing happens when nothing is selected or when the first entry is selected.
                if (lstUserPreset.SelectedItem != null && lstUserPreset.SelectedIndex != 0)
                {
                    WindowSaveOfflineRename winSave = new WindowSaveOfflineRename(BH_WINDOW_OPT.RENAME_BATCHRENAMEPRESET);
                    int nSel = lstUserPreset.SelectedIndex;
                    // Entries in the user list are ListBoxItem objects, so the name comes from
                    // their Content. The rack lists hold plain strings.
                    var getContentItem = ((lstUserPreset.Items[nSel] as System.Windows.Controls.ListBoxItem).Content);
                    winSave.txtFileName.Text = getContentItem.ToString();
                    winSave.txtFileName.CaretIndex = getContentItem.ToString().Length;
                    winSave.btnValidate.Content = "Rename";
                    bool? result = winSave.ShowDialog(this);
                }
            }


        }




        /// <summary>
        /// Tells a single click from a double click on a rack or monitor preset. A first press
        /// starts a background wait of one second. After that wait, on the UI thread, it previews
        /// the preset and selects the entry so that its file loads. A second press cancels the
        /// pending preview and opens the rename dialog. Presses on the user-preset list are found
        /// but not acted on.
        /// </summary>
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
                // selIdx is the position of the clicked text in the list, with index 0 being the
                // reset entry. Example: clicking the third entry gives 2. When no entry matches,
                // it ends equal to Items.Count.
                int selIdx = 0;
                System.Windows.Controls.ListBoxItem content = sender as System.Windows.Controls.ListBoxItem;
                // The list holds strings, so each item is compared by value with the text of the
                // clicked container.
                foreach (String item in lstTemp.Items)
                {
                    if (item == content.Content.ToString())
                        break;
                    selIdx++;
                }

                // ClickCount is 1 on the first press of a double click and 2 on the second, so
                // both presses of a double click pass through here in turn.
                if (e.ClickCount == 1)
                {
                    try
                    {
                        // Handling the press keeps the ListBox from selecting the entry at once;
                        // the selection comes only from the delayed preview.
                        e.Handled = true;
                        // Each first press makes a new token source and stores it in the field, so
                        // the second press cancels the latest pending preview.
                        cancellationTokenSource = new CancellationTokenSource();
                        // We are going to pass the token to the async function.
                        CancellationToken ct = cancellationTokenSource.Token;

                        // The wait runs off the UI thread so the second press can still arrive
                        // during the one-second window.
                        Task.Run(async () =>
                        {
                            ct.ThrowIfCancellationRequested();

                            // One second is the window for a second press; the token is checked
                            // before and after the wait.
                            Thread.Sleep(1000);
                            ct.ThrowIfCancellationRequested();

                            // Player and control calls go through the dispatcher because the task
                            // runs on a pool thread.
                            this.Dispatcher.Invoke(() =>
                            {
                                _SoundPlayer.Pause();
                                _SoundPlayer.ReadPlugins();
                                // The slot-0 preset indices of both sections are saved here and
                                // written back after the resets and program changes.
                                int prev = _SoundPlayer.CurVstPreset[0];
                                int prev1 = _SoundPlayer.CurVstMonPreset[0];
                                _SoundPlayer.VstResetEditor(0);
                                _SoundPlayer.VstResetMonitorEditor(0);
                                // Sends the clicked index as the program number to plug-ins 0 and
                                // 1.
                                _SoundPlayer.VstSendProgram(0, selIdx);
                                _SoundPlayer.VstSendProgram(1, selIdx);

                                _SoundPlayer.CurVstPreset[0] = prev;
                                _SoundPlayer.CurVstMonPreset[0] = prev1;
                                _SoundPlayer.CurVstMonPreset[0] = prev1;
                                _SoundPlayer.VstReloadProgram(selIdx);
                                GetSoundInfo();
                                // Selecting the item loads its preset file
                                // (lstBoxVstPreset_SelectionChanged), unless a double click came;
                                // a preset already selected is selected anew.
                                if (!ct.IsCancellationRequested)
                                {
                                    if (lstTemp.SelectedIndex == selIdx)
                                        lstTemp.SelectedIndex = -1;
                                    lstTemp.SelectedIndex = selIdx;
                                }
                            });


                            // A cancellation seen here ends the task as cancelled. Exceptions
                            // inside the task stay on the returned Task, which is not awaited.
                            ct.ThrowIfCancellationRequested();
                        }, ct);

                    }
                    catch (OperationCanceledException ex)
                    {
                    }
                }
                else
                {
                    // Second press: the pending preview is cancelled before it selects anything,
                    // the clicked index is kept for the rename, and the rename dialog opens.
                    if (cancellationTokenSource != null)
                    {
                        cancellationTokenSource.Cancel();
                    }
                    e.Handled = true;
                    m_nVstDoubleClickIdx = selIdx;
                    // The same event arguments are passed on, so the double-click handler walks up
                    // from the same original source.
                    ListBoxItem_MouseDoubleClick(sender, e);
                }
            }
        }

        #region VST rack and presets

        /// <summary>
        /// VST handles of the M/S decoder (chkMS) and the BC transmitter (chkBC) on the mixer, 0
        /// when off.
        /// </summary>
        public int MStereoVST = 0;
        public int BCVST = 0;

        /// <summary>
        /// Index of the preset double-clicked for renaming.
        /// </summary>
        private int m_nVstDoubleClickIdx = -1;

        /// <summary>
        /// Cancels the preview of a preset clicked once when a second click (rename) follows.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// The slot controls of the rack (m_nVstCnt effect slots, then the two monitor slots).
        /// </summary>
        private readonly List<ElveZo.UserControls.VST_Item> vstItems = new List<ElveZo.UserControls.VST_Item>();

        /// <summary>
        /// Names of the reset entries heading the preset lists.
        /// </summary>
        private const string ResetMainRack = "(-- reset main rack --)";
        private const string ResetMonitorSection = "(-- reset monitor section --)";

        /// <summary>
        /// Builds the rack: one slot control per effect slot (m_nVstCnt) plus the two monitor
        /// slots, with the player's plug-in list sized to match. bInit is the first build (at
        /// start, which also sets up the preset lists); otherwise oldCount is the effect slot
        /// count the rack had, and the plug-ins of the slots that remain are kept.
        /// </summary>
        public void FillVstControls(bool bInit, int oldCount)
        {
            // count is the number of effect slots and excludes the monitor pair, so after a
            // rebuild both the control list and the plug-in list hold count + 2 entries.
            int count = m_nVstCnt;
            // The plug-in list is resized only on a later rebuild whose count changed; the first
            // build uses the player's list as it stands.
            if (!bInit && oldCount != count && _SoundPlayer != null)
            {
                // The monitor pair stays last; effect slots are added or dropped before it.
                List<VSTPlugin> plugins = _SoundPlayer.VSTPlugins;
                // rack is the number of effect plug-ins ahead of the monitor pair. Example: with
                // 10 plug-ins and count 4, rack starts at 8, and indices 7, 6, 5 and 4 are closed
                // and removed, which leaves 6 entries.
                int rack = plugins.Count - 2;
                while (rack > count)
                {
                    // Each dropped plug-in is closed before removal, working back from the last
                    // effect slot, so the monitor pair stays at the end.
                    plugins[rack - 1].Close();
                    plugins.RemoveAt(rack - 1);
                    rack--;
                }
                while (rack < count)
                {
                    // New empty plug-ins go in just ahead of the monitor pair. Example: with 6
                    // entries and count 6, two are inserted, at indices 4 and 5.
                    plugins.Insert(rack, new VSTPlugin());
                    rack++;
                }
                // Scopes are renumbered 1-based by position after the list has shifted.
                for (int i = 0; i < plugins.Count; i++)
                    plugins[i].Scope = i + 1;
                // The preset indices and the check flags are replaced by new arrays of the new
                // size, so their earlier values are lost.
                _SoundPlayer.CurVstPreset = new int[count];
                bVSTCheckFlag = new bool[count + 2];
            }

            // The effect slots sit in the first column of the rack, below its check boxes.
            foreach (var old in vstItems)
                grdVSTRack.Children.Remove(old);
            // The old slot controls have been taken off the grid. The three lookup tables are
            // cleared here and then refilled by index below.
            vstItems.Clear();
            vstSlots.Clear();
            vstButtons.Clear();
            vstCheckBoxes.Clear();
            // Indices 0 to count - 1 are effect slots, and count and count + 1 are the monitor
            // slots; id is the 1-based position.
            for (int i = 0; i < count + 2; i++)
            {
                var item = new ElveZo.UserControls.VST_Item(i < count ? BH_VSTITEM_TYPE.BH_VSTITEM_MAIN : BH_VSTITEM_TYPE.BH_VSTITEM_MONITOR);
                item.id = i + 1;
                item.HorizontalAlignment = HorizontalAlignment.Stretch;
                item.VerticalAlignment = VerticalAlignment.Top;
                // Monitor slots are taller (their Process box is on a second line) and come after
                // a gap.
                double top = 26 + (i * 26) + (i >= count ? 10 + ((i - count) * 22) : 0);
                item.Margin = new Thickness(2, top, 2, 0);
                Grid.SetColumn(item, 0);
                grdVSTRack.Children.Add(item);
                vstItems.Add(item);
                vstSlots[i] = item.btnVST;
                vstButtons[i] = item.btnShowVST;
                vstCheckBoxes[i] = item.chkBypassVST;
                // A slot shows its plug-in's name when the plug-in is open (Stream not 0) or has a
                // connection string; otherwise the button is blank.
                if (_SoundPlayer != null && i < _SoundPlayer.VSTPlugins.Count)
                    item.btnVST.Content = _SoundPlayer.VSTPlugins[i].Stream != 0 || _SoundPlayer.VSTPlugins[i].ConnectionString != "" ? _SoundPlayer.VSTPlugins[i].Name : "";
            }
            // The first build enables the controls whatever the enable box says; later builds
            // follow the box.
            enableVSTButtons(chkVSTEnable.IsChecked == true || bInit);
            // The first build also lists the presets and starts with an empty rack.
            if (bInit)
                VSTRackInit();
        }

        /// <summary>
        /// Enables or dims the rack's slot, show and bypass controls.
        /// </summary>
        public void enableVSTButtons(bool enable)
        {
            foreach (var item in vstItems)
            {
                // Disabled slots are dimmed to half opacity. Both preset lists follow the same
                // state.
                item.IsEnabled = enable;
                item.Opacity = enable ? 1.0 : 0.5;
            }
            lstVstPreset.IsEnabled = enable;
            lstVstMonPreset.IsEnabled = enable;
        }

        /// <summary>
        /// V or a click: the rack comes on with its plug-ins opened again.
        /// </summary>
        private void chkVSTEnable_Checked(object sender, RoutedEventArgs e)
        {
            // Also raised when IsChecked is set from code, so checking the box at start-up reopens
            // the rack as well.
            settings.isVSTEnabled = true;
            enableVSTButtons(true);
            RefreshAllVST();
        }

        /// <summary>
        /// The rack goes off: its plug-ins are closed (keeping their state) and its controls dimmed.
        /// </summary>
        private void chkVSTEnable_Unchecked(object sender, RoutedEventArgs e)
        {
            settings.isVSTEnabled = false;
            enableVSTButtons(false);
            // The plug-ins are cleaned up after the controls are dimmed. The status light then
            // goes off, because SetProcessTabStatusLight needs the box checked.
            _SoundPlayer.VSTCleanup();
            SetProcessTabStatusLight();
        }

        /// <summary>
        /// Fills the plug-in picker with the scanned plug-ins (settings descriptors "name\t?\tDLL
        /// path") whose DLL lies in one of the plug-in folders and is not blacklisted, by name.
        /// </summary>
        public void fillTreeVSTPicker(List<string> paths, List<string> plugins)
        {
            // The picker is cleared first, so a null plug-in list leaves it empty.
            treeVSTPicker.Items.Clear();
            if (plugins == null)
                return;
            var entries = new List<string[]>();
            foreach (string desc in plugins)
            {
                // Descriptors are split on tabs: field 0 is the display name and field 2 the DLL
                // path, and field 1 is not read. Entries with fewer than three fields or an empty
                // name are skipped.
                string[] fields = desc.Split('\t');
                if (fields.Length < 3 || fields[0] == "")
                    continue;
                if (settings.VSTBlackList.Contains(fields[2]))
                    continue;
                // A null or empty folder list lets every plug-in through. Otherwise the DLL must
                // lie under one of the folders, compared case-insensitively with a trailing
                // backslash added. Example: folder C:\VST matches C:\VST\a.dll but not
                // C:\VSTx\a.dll.
                if (paths != null && paths.Count > 0 &&
                    !paths.Any(p => fields[2].StartsWith(p.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))
                    continue;
                entries.Add(fields);
            }
            // Entries are sorted by name, ignoring case. The DLL path goes into both Tag and
            // ToolTip.
            foreach (string[] fields in entries.OrderBy(f => f[0], StringComparer.OrdinalIgnoreCase))
            {
                TreeItemVST item = new TreeItemVST();
                item.label.Content = fields[0];
                item.Tag = fields[2];
                item.ToolTip = fields[2];
                item.FontWeight = FontWeights.Normal;
                treeVSTPicker.Items.Add(item);
            }
        }

        /// <summary>
        /// Drops from the settings the plug-ins whose DLL is gone or blacklisted (a plug-in that
        /// crashed a scan), so the rack never loads them.
        /// </summary>
        private void checkVSTPlugins()
        {
            // The old count is kept so that the log line can report how many entries were dropped.
            int before = settings.VSTPlugins.Count;
            settings.VSTPlugins = settings.VSTPlugins.Where(desc =>
            {
                string[] fields = desc.Split('\t');
                // A descriptor is kept only if it has at least three fields, its DLL at field 2
                // exists, and that path is not blacklisted.
                return fields.Length >= 3 && File.Exists(fields[2]) && !settings.VSTBlackList.Contains(fields[2]);
            }).ToList();
            // Settings are saved only when at least one entry was dropped.
            if (settings.VSTPlugins.Count != before)
            {
                Utils.LogWrite(LogEventType.Warning, string.Format("checkVSTPlugins: {0} missing or blacklisted plug-ins dropped", before - settings.VSTPlugins.Count));
                SaveSettings();
            }
        }

        /// <summary>
        /// Presets\VST in the documents folder: a rack preset is "&lt;name&gt;.cfg", a monitor
        /// preset "&lt;name&gt;.mon", and their plug-in programs are in the folder "&lt;name&gt;".
        /// </summary>
        private string VstPresetFolder()
        {
            // The documents path is joined by plain concatenation, so it must end with a
            // separator. The folder is created on first use, so callers can list it right away.
            string folder = GetMyDocPath() + @"Presets\VST";
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Lists the rack presets under the reset entry and selects select (none when empty).
        /// </summary>
        public void FillVSTPresetsList(string select)
        {
            FillPresetList(lstVstPreset, ResetMainRack, "*.cfg", select);
        }

        /// <summary>
        /// Lists the monitor presets under the reset entry and selects select (none when empty).
        /// </summary>
        public void FillVSTMonPresetsList(string select)
        {
            FillPresetList(lstVstMonPreset, ResetMonitorSection, "*.mon", select);
        }

        /// <summary>
        /// Rebuilds a preset list. The reset entry goes first, at index 0. The names of the
        /// matching files in the preset folder follow, without extension and sorted ignoring case.
        /// Then select is selected again if present. An error is logged and leaves the list as far
        /// as it got.
        /// </summary>
        private void FillPresetList(ListBox list, string resetEntry, string pattern, string select)
        {
            // Refilling and reselecting is no pick: the selection handler ignores it.
            bFillingPresetList = true;
            try
            {
                list.Items.Clear();
                list.Items.Add(resetEntry);
                foreach (string file in Directory.GetFiles(VstPresetFolder(), pattern).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    list.Items.Add(Path.GetFileNameWithoutExtension(file));
                // Contains compares the item strings case-sensitively, so select must equal the
                // file name without extension. A name that is not found leaves nothing selected,
                // because clearing the items also cleared the selection.
                if (!string.IsNullOrEmpty(select) && list.Items.Contains(select))
                    list.SelectedItem = select;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "FillPresetList: " + ex.Message);
            }
            finally
            {
                // The flag is cleared even when listing fails, so later picks by the user are not
                // ignored.
                bFillingPresetList = false;
            }
        }

        /// <summary>
        /// True only while FillPresetList runs; lstBoxVstPreset_SelectionChanged returns at once
        /// while it is set.
        /// </summary>
        private bool bFillingPresetList = false;

        /// <summary>
        /// Saves the rack and the monitor section as the preset name (files name.cfg and name.mon,
        /// their programs in the folder name) and lists it.
        /// </summary>
        public void SaveVstPreset(string name)
        {
            // Does nothing when IsLite is set, when there is no player, or when the name is empty.
            if (IsLite || _SoundPlayer == null || string.IsNullOrEmpty(name))
                return;
            try
            {
                string folder = VstPresetFolder();
                // The programs folder carries the preset's name and sits next to its .cfg and .mon
                // files; it is created before either file is written.
                string programs = Path.Combine(folder, name);
                if (!Directory.Exists(programs))
                    Directory.CreateDirectory(programs);
                // Two separate SettingsVST instances write the rack file and the monitor file, and
                // each is disposed after its write.
                using (SettingsVST vst = new SettingsVST())
                {
                    vst.sPath = Path.Combine(folder, name + ".cfg");
                    vst.sFolderPath = programs;
                    vst.SavePresetSettings();
                }
                using (SettingsVST vst = new SettingsVST())
                {
                    // The monitor section is written from sPath/sFolderPath as well.
                    vst.sPath = Path.Combine(folder, name + ".mon");
                    vst.sFolderPath = programs;
                    vst.SavePresetMonSettings();
                }
                // Both lists are refilled with the new name selected. The fill flag keeps that
                // selection from loading the preset back.
                FillVSTPresetsList(name);
                FillVSTMonPresetsList(name);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "SaveVstPreset: " + ex.Message);
                SetMark("VST Preset NOT Saved!");
            }
        }

        /// <summary>
        /// Opens every rack and monitor plug-in again (after the player's mixer changed), with its
        /// state.
        /// </summary>
        public void RefreshAllVST()
        {
            if (_SoundPlayer == null)
                return;
            // The loop is bounded by both the player's list and vstSlots, so only plug-ins that
            // have a slot control are set up again.
            for (int i = 0; i < _SoundPlayer.VSTPlugins.Count && i < vstSlots.Count; i++)
                _SoundPlayer.VSTSetupPlugin(i);
            UpdateMatrix("");
            SetProcessTabStatusLight();
        }

        /// <summary>
        /// Empties every rack slot.
        /// </summary>
        public void ClearAllVST()
        {
            if (_SoundPlayer == null)
                return;
            // Stops two short of the plug-in count, so the monitor pair is left alone. Each effect
            // slot is set up again with an empty name.
            for (int i = 0; i < _SoundPlayer.VSTPlugins.Count - 2 && i < vstSlots.Count; i++)
                _SoundPlayer.VSTSetupPluginForPreset(i, "", false, null);
            SetProcessTabStatusLight();
        }

        /// <summary>
        /// Empties the two monitor slots.
        /// </summary>
        private void ClearMonitorVST()
        {
            // The monitor pair is the last two plug-ins. This method needs _SoundPlayer set; its
            // caller here checks that first. After the reset, both monitor slots get their Pre and
            // Process boxes cleared and dimmed.
            int rack = _SoundPlayer.VSTPlugins.Count - 2;
            for (int i = rack; i < rack + 2 && i < vstSlots.Count; i++)
                _SoundPlayer.VSTSetupPluginForPreset(i, "", false, null);
            SetMonCheckCtrlsState(false, false, 0);
            SetMonCheckCtrlsState(false, false, 1);
            ChangeMonCheckCtrlsOpacity(true, 0);
            ChangeMonCheckCtrlsOpacity(true, 1);
        }

        /// <summary>
        /// A preset picked in the rack or monitor list is loaded into its section; the reset entry
        /// empties the section.
        /// </summary>
        private void lstBoxVstPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox list = sender as ListBox;
            // Returns while a list is being refilled, when the selection was cleared (SelectedItem
            // null, as in the -1 step of the click preview), or when there is no player.
            if (bFillingPresetList || list == null || list.SelectedItem == null || _SoundPlayer == null)
                return;
            string name = list.SelectedItem.ToString();
            // The list that raised the event decides the file extension and which SettingsVST
            // paths are filled.
            bool monitor = list == lstVstMonPreset;
            // Playback pauses and every editor is hidden before any slot changes.
            _SoundPlayer.Pause();
            for (int i = 0; i < _SoundPlayer.VSTPlugins.Count; i++)
                _SoundPlayer.VSTHide(i);
            // A reset entry clears its section and returns without reading any file.
            if (name == ResetMainRack)
            {
                ClearAllVST();
                SetMark("Main Rack Reset!");
                return;
            }
            if (name == ResetMonitorSection)
            {
                ClearMonitorVST();
                SetMark("Monitor Section Reset!");
                return;
            }
            string folder = VstPresetFolder();
            string file = Path.Combine(folder, name + (monitor ? ".mon" : ".cfg"));
            // For a preset file gone from disk, a beep sounds and both lists are refilled with
            // nothing selected, which drops the stale name.
            if (!File.Exists(file))
            {
                System.Media.SystemSounds.Beep.Play();
                SetMark("VST Preset Missing!");
                FillVSTPresetsList("");
                FillVSTMonPresetsList("");
                return;
            }
            using (SettingsVST vst = new SettingsVST())
            {
                // A monitor load sets the _Mon paths and blanks sPath. A rack load sets sPath and
                // sFolderPath and blanks sPath_Mon. In both cases the programs folder is the
                // preset name inside the preset folder.
                if (monitor)
                {
                    vst.sPath = "";
                    vst.sPath_Mon = file;
                    vst.sFolderPath_Mon = Path.Combine(folder, name);
                }
                else
                {
                    vst.sPath = file;
                    vst.sFolderPath = Path.Combine(folder, name);
                    vst.sPath_Mon = "";
                }
                vst.ReadPresetSettings();
            }
            UpdateMatrix("");
            SetProcessTabStatusLight();
            SetMark("VST Preset: " + name);
        }

        /// <summary>
        /// After a preset preview: shows the rate, channels and length of the sound in the info
        /// label of the rack.
        /// </summary>
        private void GetSoundInfo()
        {
            // Returns without a message when no file is selected.
            SelectedRow row = GetFileInfo();
            if (row == null || string.IsNullOrEmpty(row.sSourceFilename))
                return;
            // Rate and channels are read from the file only when the row holds zero for either.
            if (row.samplerate == 0 || row.channels == 0)
                row.getSampleRate();
            // Example label: "48000 Hz  2 ch  3.25 s". The length comes from the waveform's
            // ChannelLength and is shown with two decimals.
            lblInfo.Content = string.Format("{0} Hz  {1} ch  {2:0.00} s", row.samplerate, row.channels, MyWaveForm.Instance.ChannelLength);
            lblInfo.Visibility = Visibility.Visible;
        }

        #endregion

        #region VST rack slots

        /// <summary>
        /// 1-based slot the plug-in picker fills.
        /// </summary>
        public int vstButtonNumber = 0;

        /// <summary>
        /// The slot being dragged within the rack.
        /// </summary>
        public UIElement m_clsRealDragSource_VST;

        /// <summary>
        /// A slot is being filled by pasting another slot's plug-in.
        /// </summary>
        public bool isVSTPasting = false;

        /// <summary>
        /// The first or second monitor plug-in runs before the rack ("Pre").
        /// </summary>
        public bool isPreFirstMon = false;
        public bool isPreSecondMon = false;

        /// <summary>
        /// Opens the plug-in named on slot's button in that slot (empty button: empties it), with
        /// its editor when the plug-in is new there.
        /// </summary>
        public void setupVSTPlugin(int slot)
        {
            // slot is checked against the player's list, but vstSlots is indexed as well, so slot
            // must also exist among the rack controls.
            if (_SoundPlayer == null || slot < 0 || slot >= _SoundPlayer.VSTPlugins.Count)
                return;
            // The button text decides. An empty text closes the plug-in and clears its connection
            // string and name, which leaves the slot empty.
            string name = vstSlots[slot].Content == null ? "" : vstSlots[slot].Content.ToString();
            if (name == "")
            {
                _SoundPlayer.VSTPlugins[slot].Close();
                _SoundPlayer.VSTPlugins[slot].ConnectionString = "";
                _SoundPlayer.VSTPlugins[slot].Name = "";
                return;
            }
            // A zero Mixer handle makes InitBASS run before the plug-in is opened.
            if (_SoundPlayer.Mixer == 0)
                _SoundPlayer.InitBASS();
            // The scope is reset to the slot's 1-based position before opening; makePreMonVSTs can
            // raise it for the monitor slots later.
            _SoundPlayer.VSTPlugins[slot].Scope = slot + 1;
            _SoundPlayer.VSTSetupPlugin(slot);
            // A Stream of 0 after setup means opening failed; the mark is shown and no editor
            // opens.
            if (_SoundPlayer.VSTPlugins[slot].Stream == 0)
            {
                SetMark("VST Plugin NOT Loaded!");
                return;
            }
            // A slot filled by pasting keeps its editor closed.
            if (!isVSTPasting)
                _SoundPlayer.VSTPlugins[slot].ShowEditor();
        }

        /// <summary>
        /// Shows the editor of the plug-in in slot.
        /// </summary>
        public void showVSTPlugin(int slot)
        {
            if (_SoundPlayer == null || slot < 0 || slot >= _SoundPlayer.VSTPlugins.Count)
                return;
            // An empty slot (Stream 0) only beeps. Otherwise isVSTEditorOpen is set on the player
            // before the editor opens.
            if (_SoundPlayer.VSTPlugins[slot].Stream == 0)
            {
                System.Media.SystemSounds.Beep.Play();
                return;
            }
            _SoundPlayer.isVSTEditorOpen = true;
            _SoundPlayer.VSTPlugins[slot].ShowEditor();
        }

        /// <summary>
        /// Bypasses (or not) the plug-in in slot.
        /// </summary>
        public void bypassVSTPlugin(int slot, bool bypass)
        {
            if (_SoundPlayer == null || slot < 0 || slot >= _SoundPlayer.VSTPlugins.Count)
                return;
            _SoundPlayer.VSTPlugins[slot].SetByPass(bypass);
            // The status light is worked out again afterwards, but it reads the bypass check
            // boxes, not the plug-in.
            SetProcessTabStatusLight();
        }

        /// <summary>
        /// Empties slot.
        /// </summary>
        public void DelVSTItem(int slot)
        {
            if (slot < 0 || slot >= vstSlots.Count)
                return;
            // The button text and bypass box are cleared first; setupVSTPlugin then sees the empty
            // text and closes the plug-in.
            vstSlots[slot].Content = "";
            vstCheckBoxes[slot].IsChecked = false;
            setupVSTPlugin(slot);
            SetProcessTabStatusLight();
        }

        /// <summary>
        /// True when target lies above the slot being dragged.
        /// </summary>
        public bool IsMoveUpper_VST(ElveZo.UserControls.VST_Item target)
        {
            // Compares the 1-based ids. Returns false when no slot is being dragged or target is
            // null. Example: dragging id 4 over id 2 gives true.
            var source = m_clsRealDragSource_VST as ElveZo.UserControls.VST_Item;
            if (source == null || target == null)
                return false;
            return target.id < source.id;
        }

        /// <summary>
        /// A monitor plug-in marked "Pre" runs before the rack: it gets a DSP priority above every
        /// rack slot and is attached again.
        /// </summary>
        public void makePreMonVSTs()
        {
            if (_SoundPlayer == null)
                return;
            // rack is the index of the first monitor plug-in. Example with 4 effect slots: rack is
            // 4, a Pre first monitor gets scope 14 and a Pre second gets 13, both above the rack's
            // 1 to 4. Monitors not marked Pre keep 5 and 6.
            int rack = _SoundPlayer.VSTPlugins.Count - 2;
            bool[] pre = { isPreFirstMon, isPreSecondMon };
            for (int k = 0; k < 2; k++)
            {
                int slot = rack + k;
                // Higher priorities run first; the first monitor plug-in before the second.
                _SoundPlayer.VSTPlugins[slot].Scope = pre[k] ? rack + 10 - k : slot + 1;
                // Only open plug-ins are set up again so the new scope takes effect; an empty
                // monitor slot just keeps the value.
                if (_SoundPlayer.VSTPlugins[slot].Stream != 0)
                    _SoundPlayer.VSTSetupPlugin(slot);
            }
        }

        /// <summary>
        /// Lights the process indicator when some plug-in is in the rack and not bypassed, so a
        /// transfer runs through the rack.
        /// </summary>
        public void SetProcessTabStatusLight()
        {
            // The light needs the rack enabled and at least one effect slot, not counting the
            // monitor pair, passing isVSTforProcess. The loop stops at the first such slot.
            bool active = false;
            if (_SoundPlayer != null && chkVSTEnable.IsChecked == true)
            {
                for (int i = 0; i < _SoundPlayer.VSTPlugins.Count - 2 && i < vstSlots.Count; i++)
                {
                    if (isVSTforProcess(i))
                    {
                        active = true;
                        break;
                    }
                }
            }
            rctProcessEnabled.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// True when slot i holds a plug-in that is not bypassed.
        /// </summary>
        public bool isVSTforProcess(int i)
        {
            // The slot's button text decides. Empty text, or text starting with "!! ", counts as
            // no plug-in. After that the bypass box must not be checked; a null state counts as
            // not bypassed.
            if (_SoundPlayer == null || i < 0 || i >= _SoundPlayer.VSTPlugins.Count || i >= vstSlots.Count)
                return false;
            string name = vstSlots[i].Content == null ? "" : vstSlots[i].Content.ToString();
            if (name == "" || name.StartsWith("!! "))
                return false;
            return vstCheckBoxes[i].IsChecked != true;
        }

        /// <summary>
        /// monIndex 0 or 1 maps to the controls after the m_nVstCnt effect slots. Any index out of
        /// range gives null, which every caller here handles.
        /// </summary>
        private ElveZo.UserControls.VST_Item MonitorItem(int monIndex)
        {
            int i = m_nVstCnt + monIndex;
            return i >= 0 && i < vstItems.Count ? vstItems[i] : null;
        }

        /// <summary>
        /// Sets the Pre and Process boxes of monitor slot monIndex (0 or 1).
        /// </summary>
        public void SetMonCheckCtrlsState(bool isChecked, bool enabled, int monIndex)
        {
            var item = MonitorItem(monIndex);
            if (item == null)
                return;
            // isChecked sets the Pre box and enabled sets the Process box.
            item.chkPre.IsChecked = isChecked;
            item.chkPrcs.IsChecked = enabled;
        }

        /// <summary>
        /// "\t&lt;Pre&gt;\t&lt;Process&gt;" of monitor slot monIndex, the two fields a monitor
        /// preset entry ends with.
        /// </summary>
        public string GetMonCheckCtrlState(int monIndex)
        {
            var item = MonitorItem(monIndex);
            bool pre = item != null && item.chkPre.IsChecked == true;
            bool prcs = item != null && item.chkPrcs.IsChecked == true;
            // The values are written in lower case, e.g. "\ttrue\tfalse" for Pre on and Process
            // off. A missing slot gives "\tfalse\tfalse".
            return "\t" + pre.ToString().ToLower() + "\t" + prcs.ToString().ToLower();
        }

        /// <summary>
        /// Dims (an empty slot) or shows the Pre and Process boxes of monitor slot monIndex.
        /// </summary>
        public void ChangeMonCheckCtrlsOpacity(bool dim, int monIndex)
        {
            var item = MonitorItem(monIndex);
            if (item == null)
                return;
            // Dimmed boxes drop to 0.4 opacity and are also disabled, so they cannot be clicked.
            item.chkPre.Opacity = dim ? 0.4 : 1.0;
            item.chkPrcs.Opacity = dim ? 0.4 : 1.0;
            item.chkPre.IsEnabled = !dim;
            item.chkPrcs.IsEnabled = !dim;
        }

        /// <summary>
        /// Opens the plug-in folder settings (a rack slot clicked while no plug-in is known).
        /// </summary>
        public void btnVSTPaths_Click(object sender, RoutedEventArgs e)
        {
            // The folder dialog opens modeless, owned by this window, and gets the player.
            WindowVSTPaths winPath = new WindowVSTPaths(_SoundPlayer);
            winPath.Owner = this;
            winPath.Show(this);
        }

        #endregion

        private void tabRack_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Rack tab: shows the rack preset list and hides the monitor list and the lock box;
            // tabMon_MouseLeftButtonUp does the reverse.
            lstVstPreset.Visibility = System.Windows.Visibility.Visible;
            lstVstMonPreset.Visibility = System.Windows.Visibility.Collapsed;
            chkLockPrePrcs.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void mrkSyncDel_Click(object sender, RoutedEventArgs e)
        {
            // Markers are removed here and in the marker window, and then the sync point is reset.
            self.RemoveMarkers(-1);
            self.windowMarkers.RemoveSel(-1, true);
            UpdateSyncPoint(0, null);

        }

        #endregion

        private void tabsLeftSidebar_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Menus are closed while _isPeekTreeHidable is false, and the flag is set back to true
            // afterwards. The event is marked handled so it stops here.
            _isPeekTreeHidable = false;
            HideAllMenus();
            _isPeekTreeHidable = true;
            e.Handled = true;
        }

        private void dataGridResults_Loaded(object sender, RoutedEventArgs e)
        {
            // Applies header grouping from settings: 1 turns it on and any other value turns it
            // off. The menu handlers are called directly with null arguments. The visibility
            // handler below does the same.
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
        /// <summary>
        /// These four handlers only store the menu state in settings.
        /// </summary>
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
            // Hidden keeps the panel's layout space; the details panel below uses Collapsed
            // instead.
            this.grdUCSSettings.Visibility = Visibility.Hidden;
        }

        private void btnUCSSettings_Click(object sender, RoutedEventArgs e)
        {
            this.grdUCSSettings.Visibility = Visibility.Visible;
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

        private void btnDetailsSettings_Click(object sender, RoutedEventArgs e)
        {
            this.grdDetailsDisplaySettings.Visibility = Visibility.Visible;
        }

        private void btnDetailsSettingsClose_Click(object sender, RoutedEventArgs e)
        {
            // Collapsed gives back the panel's layout space.
            this.grdDetailsDisplaySettings.Visibility = Visibility.Collapsed;
        }
        #endregion

        #region Settings
        private void mnuAdvancedSearchMode_Checked(object sender, RoutedEventArgs e)
        {
            HideAllMenus();
            // Free edition: a message is shown and the item is unchecked, which raises Unchecked
            // and runs the simple-mode handler.
            if (IsFreeEdition == true)
            {
                IsFreeEditionMessage("'Advanced Search Mode'");
                mnuAdvancedSearchMode.IsChecked = false;
            }
            else
            {
                // The advanced layout needs more than 850 pixels beside the main divider.
                if (this.ActualWidth - mainDivider.ActualWidth > 850)
                {
                    // The flag is set to false here and to true in the Unchecked handler, each
                    // before its mode method runs.
                    isAdvancedSearchMode = false;
                    AdvancedSearchMode();
                }
                else
                {
                    // Too narrow: the item stays checked and the mode does not change. The hint is
                    // shown only after a search has run.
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
            // Expanded bubbles, so a nested item's expansion updates the setting too. Only sources
            // that are tree items are stored.
            TreeViewItem item = e.OriginalSource as TreeViewItem;
            if (item != null)
                settings.treeWwiseExpanded = item.IsExpanded;
        }
        private void treeModules_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A click on the module root toggles it and sets isRootClicked.
            if (treeModules.IsExpanded)
            {
                treeModules.IsExpanded = false;
            }
            else
            {
                treeModules.IsExpanded = true;
            }
            isRootClicked = true;
        }
        #endregion
        #endregion


        #region Vst Handling
        private void tabMon_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Monitor tab: shows the monitor preset list and the lock box, and hides the rack
            // list.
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
                // The tooltip is cast to string and shown as the message text; any exception is
                // caught and ignored.
                ShowMessage(LogEventType.Information, "\r\nCreator Edition Database Record Count", (string)btnFreeDBInfo.ToolTip, "");
            }
            catch
            {
            }
        }

        #endregion 

        /// <summary>
        /// Builds _CatID_List once, from each CategoryModel across all category lists and without
        /// duplicates; the list is kept while it is not null. Then it tests whether the filename
        /// starts with any ID, using a case-sensitive culture comparison. Example: with the ID
        /// "AB", "AB_x.wav" matches and "ab_x.wav" does not.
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
                if (filename.StartsWith(sign))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps only rows named by category ID. Each grid row whose filename does not start with a
        /// known ID is collected by id, and then every row with those ids is deleted from
        /// _SoundDataTable and the deletions committed. Without loaded categories, it returns after
        /// pausing and closing menus.
        /// </summary>
        private void mnuDisplayUCS_Clicked(object sender, RoutedEventArgs e)
        {
            _SoundPlayer.Pause();

            HideAllMenus();
            if (CategoryManager.Categories == null || CategoryManager.Categories.Count == 0)
                return;
            // Clone copies only the schema; result just collects the rows to drop.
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
                    // Selecting by id finds every row with that id, so rows sharing an id are all
                    // collected.
                    DataRow[] matchingRows = _SoundDataTable.Select("id=" + selectedRow.id);
                    for (int i = 0; i < matchingRows.Length; i++)
                        result.ImportRow(matchingRows[i]);
                }
            }
            int beforeCount = _SoundDataTable.Rows.Count;
            foreach (DataRow row in result.Rows)
            {
                // Each collected id is looked up again and every match deleted. AcceptChanges then
                // takes the deleted rows out of the table.
                DataRow[] idDataRows = _SoundDataTable.Select("id=" + row["id"]?.ToString());
                foreach (DataRow idRow in idDataRows)
                    idRow.Delete();
            }
            _SoundDataTable.AcceptChanges();
            self.dataGridResults.Items.Refresh();
            // The label shows the remaining count. Example: 120 rows with 30 not matching gives
            // "Displaying 90 UCS Compliant files".
            if (_SoundDataTable.Rows.Count > 0)
                lblWaveForm.Content = string.Format("Displaying {0} UCS Compliant files", _SoundDataTable.Rows.Count);
            else
                lblWaveForm.Content = "No UCS Compliant files Found in Previous Results!";
            SetMark("UCS Compliant files Shown!");
        }

        /// <summary>
        /// Mirrors mnuDisplayUCS_Clicked with the test inverted: rows whose filename starts with a
        /// category ID are removed, which leaves the other files.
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
        /// After a yes/no prompt, writes a .flac next to each selected wave file at compression
        /// level 8, then fills its tags from the database record with the same id. Returns true
        /// only when the loop finishes. It stops with false at the first path starting with "http"
        /// or at a failed tag write, and an exception is logged and also gives false. Files
        /// converted before a stop stay on disk.
        /// </summary>
        public bool ConvertToFlac()
        {
            bool result = false;
            int nCompressionLevel = 8;
            string sPath = "";
            string sConvertedPath = "";
            int id = 0;
            if (ShowQuestion(string.Format("\r\nConvert to FLAC?"), "Choosing 'Yes' will convert selected Wave files to FLAC with the same file name but .flac extension.") == TaskDialogResult.Yes)
            {
                try
                {
                    var lstSel = GetFilesInfo();
                    // Every selected file must be a wave file and must exist before anything is
                    // written.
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
                        // The path is rebuilt from each selected row: the decrypted folder, a
                        // backslash and the file name, passed through substPath.
                        sPath = substPath(Encryption.Decrypt(r["Folder"].ToString()) + "\\" + r["fileName"].ToString());
                        id = Convert.ToInt32(r["id"].ToString());
                        // A path starting with "http" aborts the whole run.
                        if (sPath.StartsWith("http"))
                        {
                            System.Media.SystemSounds.Beep.Play();
                            SetMark("Cloud File Editing Denied!");
                            return false;
                        }
                        // Only the extension changes, e.g. D:\sfx\hit.wav becomes D:\sfx\hit.flac.
                        // Any existing .flac at that path is deleted first.
                        sConvertedPath = System.IO.Path.ChangeExtension(sPath, ".flac");
                        if (File.Exists(sConvertedPath))
                        {
                            File.Delete(sConvertedPath);
                        }

                        using (WAVReader src = new WAVReader(sPath, null))
                        {
                            // Audio is copied in blocks of 0x10000 (65536) samples until Read
                            // returns 0. The writer is disposed before the tags are opened.
                            var buffer = new AudioBuffer(src, 0x10000);
                            using (var dest = new FlakeWriter(sConvertedPath, null, src.PCM) { CompressionLevel = nCompressionLevel })
                                while (src.Read(buffer, -1) != 0)
                                    dest.Write(buffer);
                        }
                        using (var writer = new FLACVorbisCommentWriter())
                        {
                            // Tags are written only when the new file opens; a file that fails to
                            // open is skipped and the loop goes on.
                            if (writer.Open(sConvertedPath))
                            {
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

        #region Module slots

        /// <summary>
        /// Ctrl+X: the selected sound goes into the active slot of the module tree.
        /// </summary>
        private void SendFileToActiveSlot()
        {
            // The first module root marked IsActive gets the file. With no active root, or when
            // the selected file is not on disk, a mark and a beep are given and nothing changes.
            TreeItemModule active = treeModules.Items.OfType<TreeItemModule>().FirstOrDefault(m => m.IsActive);
            if (active == null)
            {
                SetMark("No Active Slot!");
                SystemSounds.Beep.Play();
                return;
            }
            SelectedRow row = GetFileInfo();
            if (row == null || string.IsNullOrEmpty(row.sSourceFilename) || !File.Exists(row.sFullPath))
            {
                SetMark("File Missing!");
                SystemSounds.Beep.Play();
                return;
            }
            active.UpdateItemAndModule(row.sFullPath);
            ShowInfoStripMessage("Sent to Slot!");
        }

        #endregion

    }
}
