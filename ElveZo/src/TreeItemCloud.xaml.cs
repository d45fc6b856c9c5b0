/*
 * Shows one entry in a tree of CloudPacks or, through the four-argument constructor, a group
 * heading. The item constructor splits a comma-separated folder string into download path, SKU,
 * company and purchase date, decides whether the pack is free or no longer streamable, and builds
 * a tooltip from these. Clicks, menu items and the checkbox then act on state shared through
 * WindowMain.self: the lists of shown, hidden and disabled import ids, the database connection,
 * the result grid and the message pipe to the CPM process. Both constructors detach the checkbox
 * handlers while they set the initial state and reattach them afterwards, so only later toggles
 * write hide flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Input;

namespace ElveZo
{
    public partial class TreeItemCloud : UserControl
    {
        private string _dateAdded = "";
        /// <summary>
        /// Parts of the comma-separated folder string; stays empty when that string is null or
        /// empty, which leaves SKU, DownloadPath, Company and PurchasedDate empty.
        /// </summary>
        private List<string> _folderpath = new List<string>();
        private string _group = "";

        public string _name = "";
        private int _useDriveId = 1;

        /// <summary>
        /// Set by the constructor when the pack can no longer be streamed; once true, left clicks
        /// stop with a warning and refresh or show/hide menu actions are refused.
        /// </summary>
        public bool isExpired = false;
        /// <summary>
        /// True when the SKU's second dash-separated segment is "000"; such packs get a fixed
        /// tooltip and cannot be localized.
        /// </summary>
        public bool isFreeCloudPack = false;
        /// <summary>
        /// Mirrors whether this item is in the multi-selection that filters the result grid; kept
        /// in step with importIds_Tree_Show by the Ctrl-click and focus menu paths.
        /// </summary>
        public bool isHighlighted = false;

        /// <summary>
        /// Set by outside code. LOGOUT, WRONGACCOUNT and EXPIRED each end a left click with a
        /// status message, LOCATION first tries to resolve the path, and only NONE allows Ctrl
        /// multi-selection.
        /// </summary>
        public MISSING_STATE isMissing = MISSING_STATE.NONE;

        /// <summary>
        /// Import id for a pack item, or the group id for a group heading; this is the key added to
        /// and removed from the shown, hidden and disabled id lists.
        /// </summary>
        public string Id { get; } = "";

        public string SKU { get; } = "";

        public string Company { get; } = "";

        public string PurchasedDate { get; } = "";

        public string DownloadPath { get; } = "";

        /// <summary>
        /// Builds a pack item. isDimmed "0" means the pack is enabled; any other value, including
        /// null, starts it unchecked and dimmed.
        /// </summary>
        public TreeItemCloud(string id, string folderpath, string dateAdded, string group, string name, string isDimmed, int useDriveId)
        {
            InitializeComponent();

            // Detaching before IsChecked is set keeps the initial value from running
            // CheckBox_Checked, which would update hide lists and the database.
            chkCloudPack.Checked -= CheckBox_Checked;
            chkCloudPack.Unchecked -= CheckBox_Checked;

            // Only 1, 2 or 4 parts are understood: 1 is SKU; 2 is path, SKU; 4 is path, SKU,
            // company, date. Any other count leaves all four properties empty.
            if (!string.IsNullOrEmpty(folderpath))
                _folderpath = folderpath.Split(',').ToList();

            if (_folderpath.Count() == 1) SKU = _folderpath[0];

            if (_folderpath.Count() == 2)
            {
                DownloadPath = _folderpath[0];
                SKU = _folderpath[1];
            }

            if (_folderpath.Count() == 4)
            {
                DownloadPath = _folderpath[0];
                SKU = _folderpath[1];
                Company = _folderpath[2];
                PurchasedDate = _folderpath[3];
            }

            _name = name;
            _group = group;
            _dateAdded = dateAdded;
            Id = id;

            // The dim storyboard is started directly because the handlers are detached and would
            // not run it.
            chkCloudPack.IsChecked = isDimmed == "0" ? true : false;
            if (chkCloudPack.IsChecked == false)
            {
                var resource = (Storyboard)FindResource("dimStackPanel");
                BeginStoryboard(resource);
            }

            // Reattached here so later user toggles reach CheckBox_Checked.
            chkCloudPack.Checked += CheckBox_Checked;
            chkCloudPack.Unchecked += CheckBox_Checked;

            _useDriveId = useDriveId;

            // With no company the first tooltip line reads "Library Name: " followed by the pack
            // name.
            var comp = Company + ": ";
            if (Company == string.Empty)
            {
                comp = "Library Name: ";
            }  
            // Display name is the pack name with "CloudPack-" removed, e.g. "CloudPack-ABC" gives
            // "ABC".
            var sku = _name.Replace("CloudPack-", "");
            // Contains("-") guarantees that Split('-')[1] exists. For SKU "ABC-000" the second
            // part is "000", so the pack counts as free; "ABC-123" does not.
            if (SKU != string.Empty && SKU.Contains("-"))
            {
                if (SKU.Split('-')[1] == "000")
                {
                    isFreeCloudPack = true;
                    sku = "Free CloudPack";
                }
            } 
            var locationLabel = "Location: ";
            var locationURL = DownloadPath;
            // An empty download path means the pack is not on disk, so the location reads "Cloud".
            if (DownloadPath == string.Empty)
            {
                locationURL = "Cloud";
            }

            // The thread is never started; it is only used to read its culture's short date
            // pattern for formatting the purchase and streaming dates below.
            var resources = new System.Threading.Thread(() =>
            {
            });

            var culture = resources.CurrentCulture.DateTimeFormat.ShortDatePattern;
            var pLabel = "Purchased: ";
            var p = "";
            if (PurchasedDate != string.Empty)
            {
                // Convert.ToDateTime throws on a string it cannot parse, so a non-empty
                // PurchasedDate must be a readable date.
                p += Convert.ToDateTime(PurchasedDate).ToString(culture);
            }
            var sLabel = "Streamable: ";
            var s = "Yes";
            // Streaming limits are checked only for paid packs that are not downloaded; free packs
            // and packs with a download path keep "Yes" here.
            if (!isFreeCloudPack && DownloadPath == string.Empty)
            {
                var res = WindowMain.self.CheckStreamableForCP(PurchasedDate);
                if (res == STREAMABLE_STATE.STREAMABLE_TILL)
                {
                    sLabel = "Streamable till: ";
                    // Streaming ends 14 days after purchase unless GeoLocationService supplies a
                    // non-zero length; with the default, a pack bought on day 1 shows day 15 as
                    // its last date.
                    int maxDays = 14;
                    if (GeoLocationService.StreamingLength != 0)
                    {
                        maxDays = GeoLocationService.StreamingLength;
                    }
                    var date = Convert.ToDateTime(PurchasedDate);
                    date = date.AddDays(maxDays);
                    s = date.ToString(culture);
                }
                else if (res == STREAMABLE_STATE.EXPIRED)
                {
                    sLabel = "Streamable: ";
                    s = "No";
                    isExpired = true;
                }
            }

            // Free packs replace the purchase line with a fixed notice and report streaming as
            // "Only", overriding the paid-pack result above.
            if (isFreeCloudPack)
            {
                pLabel = "Localizing Disabled for Free Packs";
                p = "";
                s = "Only";
            }

            // Free packs are checked with an empty purchase date; an EXPIRED answer marks them
            // expired even though "Only" was set above.
            if (isFreeCloudPack && WindowMain.self.CheckStreamableForCP("") == STREAMABLE_STATE.EXPIRED)
            {
                isExpired = true;
                sLabel = "Streamable: ";
                s = "No";
            }

            // Tooltip has four lines: company or library name and SKU, location, purchase line,
            // streaming line.
            stackPanel.ToolTip = string.Format("{0}{1}\r\n{2}{3}\r\n{4}{5}\r\n{6}{7}", comp, sku, locationLabel, locationURL, pLabel, p, sLabel, s);
        }

        /// <summary>
        /// Builds a group heading: only Id, group name and checkbox state are set, so SKU and the
        /// other pack properties stay empty.
        /// </summary>
        public TreeItemCloud(string idGroup, string groupname, string colocode, string isDimmed)
        {
            InitializeComponent();
            // The group heading binds to the shared settings object; the pack constructor sets no
            // DataContext.
            this.DataContext = WindowMain.settings;

            chkCloudPack.Checked -= CheckBox_Checked;
            chkCloudPack.Unchecked -= CheckBox_Checked;

            Id = idGroup;
            _group = groupname;

            label.Text = _group;

            // Same rule as for packs: "0" means enabled, anything else starts dimmed.
            chkCloudPack.IsChecked = isDimmed == "0" ? true : false;
            if (chkCloudPack.IsChecked == false)
            {
                var resource = (Storyboard)FindResource("dimStackPanel");
                BeginStoryboard(resource);
            }

            chkCloudPack.Checked += CheckBox_Checked;
            chkCloudPack.Unchecked += CheckBox_Checked;
        }

        /// <summary>
        /// Same text as GetName: the name without any "CloudPack-" occurrence.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return _name.Replace("CloudPack-", "");
            }
        }

        private void delete_Click(object sender, RoutedEventArgs e)
        {
            // Playback is stopped before the delete, and stays stopped even when the privilege
            // check fails.
            WindowMain.self._SoundPlayer.KillBASS();
            
            if (WindowMain.self.ChkPrevileges("DELETE", WindowMain.self.dbc, true))
            {
                var sku = "";
                // Group headings and items with an empty Id are skipped, so only imported packs
                // are deleted.
                if (Id != "")
                {
                    sku = _name.Replace("CloudPack-", "");

                    var mouse = this.Cursor;
                    this.Cursor = Cursors.Wait;

                    // Removing the pack whose SKU contains "bbc-000" (any case) also clears the
                    // BBC flag and hides and removes the "keywords" column from settings and the
                    // sound table.
                    if (SKU.ToLower().Contains("bbc-000") == true)
                    {
                        WindowMain.settings.isBBCAdded = false;

                        if (WindowMain.settings.resultColumns.ContainsKey("keywords"))
                        {
                            WindowMain.settings.resultColumns["keywords"].Visilibity = false;

                        }

                        if (WindowMain.self._SoundDataTable.Columns.Contains("keywords"))
                        {
                            int i = WindowMain.self._SoundDataTable.Columns.IndexOf("keywords");

                            WindowMain.self._SoundDataTable.Columns.RemoveAt(i);
                        }
                    }

                    // Deletes the import and its records, then the tree and the result grid are
                    // rebuilt so the pack disappears from both.
                    WindowMain.self.dbc.DeleteImportWithRecords(Id);

                    WindowMain.self.PeekTreeFill(3);
                    WindowMain.self.FillResults(false, 0);

                    WindowMain.self.ShowInfoStripMessage("CloudPack Removed!");
                    SystemSounds.Beep.Play();

                    this.Cursor = Cursors.Arrow;
                    // Reports the removal to the CPM side by display name, after the cursor is
                    // reset.
                    WindowMain.self.NotifyChangedDBInBH(sku, 0);
                }
            }
        }

        private void stackPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            var brush = stackPanel.Background;

            // A selected item keeps its selection background; only unselected items get the hover
            // tint.
            if (!TreeViewItem.IsSelected)
            {
                stackPanel.Background = new SolidColorBrush(Color.FromArgb(50, 205, 193, 255));
            }

            label.Foreground = Brushes.White;
        }

        private void stackPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            // Selected items get the selection color back and keep the white label; unselected
            // items lose the tint and the label returns to its normal color.
            if (TreeViewItem.IsSelected == true)
            {
                stackPanel.Background = new SolidColorBrush(Color.FromArgb(155, 185, 163, 115));
            }
            else
            {
                stackPanel.Background = Brushes.Transparent;
                label.Foreground = new SolidColorBrush(Color.FromArgb(255, 201, 214, 224));
            }
        }

        private void label_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        private void label_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        /// <summary>
        /// Plays the highlight-off animation, deselects the tree item and drops Id from the shown
        /// list; callers set isHighlighted and refresh the grid themselves.
        /// </summary>
        public void RemoveHighlighted()
        {
            var storyboard = (Storyboard)FindResource("HighlightOFF");
            BeginStoryboard(storyboard);

            TreeViewItem.IsSelected = false;

            if (WindowMain.self.importIds_Tree_Show.Contains(Id))
            {
                WindowMain.self.importIds_Tree_Show.Remove(Id);
            }
        }

        /// <summary>
        /// Returns true when the action must stop. A missing location shows its hint only if the
        /// CPM is not running and show_msg is true; the expired warning is shown in every expired
        /// case.
        /// </summary>
        bool isMissingAndExpired(bool show_msg = true)
        {
            if (isMissing == MISSING_STATE.LOCATION)
            {
                if (WindowMain.self.IsRunningCPM == false && show_msg)
                {
                    WindowMain.ShowMessage(LogEventType.Information, "\r\nCloudPack Missing?", "Launch the 'CPM' with 'F12' to resolve the missing CloudPack!");
                }
                return true;
            }

            if (isExpired)
            {
                WindowMain.ShowMessage(LogEventType.Warning, "\r\nStreaming no longer Possible:",
                    "CloudPack Streaming is No Longer Available for this Pack.  Either too many days have past since purchased OR your Maintenance Plan has Ended BUTTT you can Download this pack from inside the CPM if it's not a Free Pack   8)");

                return true;
            }

            return false;
        }

        /// <summary>
        /// Also called from the Display menu with null arguments, which this method never reads.
        /// </summary>
        private void stackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Expired packs stop here with a message that depends on whether the pack is free
            // ("000" second SKU segment) or its SKU ends in "000".
            if (isExpired)
            {
                if (isFreeCloudPack || SKU.EndsWith("000"))
                {
                    WindowMain.ShowMessage(LogEventType.Warning, "\r\nStreaming no longer Possible:",
                    "Free CloudPack Streaming is No Longer Available cuz your Maintenance Plan has Ended.  Renew it on your 'My Licenses' page to get this feature back.   8)");
                } else
                {
                    WindowMain.ShowMessage(LogEventType.Warning, "\r\nStreaming no longer Possible:",
                    "CloudPack Streaming is No Longer Available for this Pack.  Either too many days have past since purchased OR your Maintenance Plan has Ended BUTTT you can still Download this pack from inside the CPM.");
                } 
                return;
            }

            // Ctrl with a resolved pack toggles it in the multi-selection; disabled (unchecked)
            // packs cannot be added.
            if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && isMissing == MISSING_STATE.NONE)
            {
                if (TreeViewItem.IsSelected == true)
                {
                    RemoveHighlighted();
                    isHighlighted = false;

                    WindowMain.self.updateShowHideMeInGrid();
                }
                else
                {
                    if (chkCloudPack.IsChecked == false)
                        return;

                    TreeViewItem.IsSelected = true;
                    var storyboard = (Storyboard)FindResource("HighlightON");
                    BeginStoryboard(storyboard);

                    if (!WindowMain.self.importIds_Tree_Show.Contains(Id))
                    {
                        WindowMain.self.importIds_Tree_Show.Add(Id);
                    }

                    isHighlighted = true;

                    WindowMain.self.updateShowHideMeInGrid();
                }
            }
            else
            {
                // A plain click shows only this pack: both filter lists are saved,
                // importIds_Tree_Show is set to just this Id, groupname_toShow is emptied, the
                // grid is filled, and then both lists are restored so the multi-selection is kept.
                var importIds_Tree_ShowTemp = new List<string>();
                importIds_Tree_ShowTemp.AddRange(WindowMain.self.importIds_Tree_Show);

                WindowMain.self.importIds_Tree_Show.Clear();
                WindowMain.self.importIds_Tree_Show.Add(Id);

                var groupname_toShowTemp = new List<string>();
                groupname_toShowTemp.AddRange(WindowMain.self.groupname_toShow);

                WindowMain.self.groupname_toShow.Clear();

                WindowMain.self.FillResults(false, 0);

                WindowMain.self.importIds_Tree_Show.Clear();
                WindowMain.self.importIds_Tree_Show.AddRange(importIds_Tree_ShowTemp);
                WindowMain.self.groupname_toShow.AddRange(groupname_toShowTemp);
                // Records this pack's SKU as the current one after the grid refill.
                WindowMain.self.SKUForCP = SKU;
            }


            // The missing-state checks run after the grid update, so they only set the waveform
            // label; a LOCATION item that ResolveMissingLocationForCPItem fixes gets no message.
            if (isMissing == MISSING_STATE.LOGOUT)
            {
                WindowMain.self.lblWaveForm.Content = "Not Logged In!";
                return;
            }
            if (isMissing == MISSING_STATE.WRONGACCOUNT)
            {
                WindowMain.self.lblWaveForm.Content = "Wrong User Account!";
                return;
            }
            if (isMissing == MISSING_STATE.LOCATION)
            {
                if (WindowMain.self.ResolveMissingLocationForCPItem(this) != true)
                {
                    WindowMain.self.lblWaveForm.Content = "Location Missing!";
                    return;
                }
            }
            else if (isMissing == MISSING_STATE.EXPIRED)
            {
                WindowMain.self.lblWaveForm.Content = "Not Streamable!";
                return;
            }
        }

        private void stackPanel_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Handles both Checked and Unchecked, as wired in the constructors. Checked enables the
        /// pack and unchecked disables it.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (chkCloudPack.IsChecked == true)
            {
                // A database name starting with "(S)" keeps disabled ids only in memory in
                // disabledImportIdList; any other database stores the flag with updateHideMe (0
                // shown, 1 hidden) and the importIds_Tree_Hide list.
                if (WindowMain.settings.strDatabase.StartsWith("(S)") == true)
                {
                    if (WindowMain.self.disabledImportIdList != null)
                    {
                        if (Id != null)
                        {
                            if (WindowMain.self.disabledImportIdList.Contains(Id))
                            {
                                WindowMain.self.disabledImportIdList.Remove(Id);
                            }
                        }
                    }
                }
                else
                {
                    if (WindowMain.self.importIds_Tree_Hide.Contains(Id))
                    {
                        WindowMain.self.importIds_Tree_Hide.Remove(Id);
                    }
                    WindowMain.self.dbc.updateHideMe(Id, 0);
                }

                // The grid is refreshed before the undim animation starts.
                WindowMain.self.updateShowHideMeInGrid();

                var resource = (Storyboard)FindResource("undimStackPanel");
                BeginStoryboard(resource);
            }
            else
            {
                if (WindowMain.settings.strDatabase.StartsWith("(S)") == true)
                {
                    if (WindowMain.self.disabledImportIdList.Contains(Id) == false)
                    {
                        WindowMain.self.disabledImportIdList.Add(Id);
                    }
                }
                else
                {
                    if (WindowMain.self.importIds_Tree_Hide.Contains(Id) == false)
                    {
                        WindowMain.self.importIds_Tree_Hide.Add(Id);
                    }
                    WindowMain.self.dbc.updateHideMe(Id, 1);
                }

                var resource = (Storyboard)FindResource("dimStackPanel");
                BeginStoryboard(resource);
                // A disabled pack cannot stay highlighted, so it is removed from the shown list
                // before the grid refresh.
                RemoveHighlighted();

                WindowMain.self.updateShowHideMeInGrid();
            }

            // Passes true when the item is now unchecked, i.e. dimmed.
            WindowMain.self.SetDimmedForCPItem(SKU, !(chkCloudPack.IsChecked.Value));
        }

        public string GetName()
        {
            return _name.Replace("CloudPack-", "");
        }

        /// <summary>
        /// Only dims the panel; it changes no lists or database flags.
        /// </summary>
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            var resource = (Storyboard)FindResource("dimStackPanel");
            BeginStoryboard(resource);
        }

        /// <summary>
        /// Rebuilds the pack's database from its SKU, path, company and date, then re-reads the
        /// CloudPack list. Missing, expired and group items (empty Id) are skipped.
        /// </summary>
        private void btnRefreshDatabase_Click(object sender, RoutedEventArgs e)
        {
            if (isMissingAndExpired())
            {
                return;
            }
            // Pauses rather than kills playback; a refused privilege check leaves it paused.
            WindowMain.self._SoundPlayer.Pause();

            if (WindowMain.self.ChkPrevileges("DELETE", WindowMain.self.dbc, true))
            {
                var sku = "";
                if (Id != "")
                {
                    sku = _name.Replace("CloudPack-", "");
                    WindowMain.self.RefreshCPDatabase(SKU, sku, DownloadPath, Company, PurchasedDate, true);
                    WindowMain.self.ReadCloudPacks(false);
                }
            }
        }

        /// <summary>
        /// Marking the event handled stops the click from reaching the checkbox, so users without
        /// UPDATE rights cannot toggle it.
        /// </summary>
        private void chkCloudPack_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (WindowMain.self.ChkPrevileges("UPDATE", WindowMain.self.dbc, false) == false)
            {
                WindowMain.ShowMessage(LogEventType.Error, "This operation is NOT allowed with your server credentials!! Contact your system admin.");
                e.Handled = true;
            }
        }

        /// <summary>
        /// Changing IsChecked here raises Checked or Unchecked, so CheckBox_Checked runs first;
        /// SetDimmedForCPItem is then called again with the same value.
        /// </summary>
        private void mnuitemShowHide_Click(object sender, RoutedEventArgs e)
        {
            if (isMissingAndExpired())
            {
                return;
            }

            if (WindowMain.self.ChkPrevileges("UPDATE", WindowMain.self.dbc, false) == false)
            {
                WindowMain.ShowMessage(LogEventType.Error, "This operation is NOT allowed with your server credentials!! Contact your system admin.");
                return;
            }

            if (chkCloudPack.IsChecked == true)
            {
                chkCloudPack.IsChecked = false;
            }
            else
            {
                chkCloudPack.IsChecked = true;
            }

            WindowMain.self.SetDimmedForCPItem(SKU, !(chkCloudPack.IsChecked.Value));
        }

        /// <summary>
        /// Needs UPDATE rights here, and delete_Click then also checks DELETE rights.
        /// </summary>
        private void mnuitemRemove_Click(object sender, RoutedEventArgs e)
        {
            if (WindowMain.self.ChkPrevileges("UPDATE", WindowMain.self.dbc, false) == false)
            {
                WindowMain.ShowMessage(LogEventType.Error, "This operation is NOT allowed with your server credentials!! Contact your system admin.");
                return;
            }
            delete_Click(null, null);
        }

        private void mnuitemDisplay_Click(object sender, RoutedEventArgs e)
        {
            stackPanel_MouseLeftButtonDown(null, null);
        }

        /// <summary>
        /// Localizing downloads the pack through the CPM. Each check below ends the click early
        /// with a mark, message or beep.
        /// </summary>
        private void btnLocalize_Click(object sender, RoutedEventArgs e)
        {
            // Free packs ("000" second SKU segment) and SKUs ending in "000" cannot be
            // localized, so the click is ignored.
            if (isFreeCloudPack || SKU.EndsWith("000"))
            {
                return;
            }
            // When Localize is collapsed and Release has the same visibility as this control, the
            // click is handled as a release.
            if (btnLocalize.Visibility == Visibility.Collapsed && btnRelease.Visibility == Visibility)
            {
                btnRelease_Click(sender, e);
                return;
            }

            if (WindowMain.self.IsMaintenanceExpired)
            {
                WindowMain.ShowMessage(LogEventType.Warning, "\r\nLocalize/Release Issue:",
                    "The 'Localize' and 'Release' features within ElveZo requires an active Support Plan cuz that bandwidth costs us money!  ;-)\r\n\r\nBUT...You can still download it via the CloudPack Manager using 'Localize' ... 8)");
                SystemSounds.Beep.Play();
                return;
            }

            if (WindowMain.self.IsLoggedinToWP == false)
            {
                WindowMain.self.SetMark("Not Logged In!");
                SystemSounds.Beep.Play();
                return;
            }

            if (WindowMain.self.IsExistsCPM == false)
            {
                WindowMain.self.SetMark("CPM Is Not Installed!");
                SystemSounds.Beep.Play();
                return;
            }

            // A result of 1 gives the user a chance to set the CPM path, and 0 from
            // SetCPMLocalPath cancels; any other positive value cancels at once; 0 or less
            // continues.
            int result_Peek = WindowMain.self.IsCPMPathMissing();
            if (result_Peek == 1)
            {
                if (WindowMain.self.SetCPMLocalPath() == 0)
                {
                    return;
                }
            }
            else if (result_Peek > 0)
            {
                return;
            }

            // If the CPM is not running, the request is queued so it is sent once the CPM starts,
            // then the CPM is launched (or login is shown first). A running CPM gets the request
            // directly on the pipe.
            if (WindowMain.self.IsRunningCPM == false)
            {
                WindowMain.self.AddParamToLaunchQueueForCPM(new WindowMain.CPMRequestParam()
                {
                    request_msg = WindowMain.BH_LM_COMMAND.REQUEST_ISDOWNLOADING,
                    source_name = SKU
                });

                if (WindowMain.self.IsLoggedinToWP == false)
                {
                    WindowMain.self.IsCPMAutoLaunch = true;
                    WindowMain.self.IsStoreView = false;
                    WindowMain.self.SKUForLaunchCPM = "";
                    WindowLogin wl = new WindowLogin(WindowMain.self, false);
                    wl.ShowDialog();
                }
                else
                {
                    WindowMain.self.LaunchCPM(true, false);
                }

            }
            else
            {
                // Pipe messages are the command name and arguments joined by ":::".
                WindowMain.self.ServerPipe.PushMessage(WindowMain.BH_LM_COMMAND.REQUEST_ISDOWNLOADING.ToString() + ":::" + SKU);
            }
        }

        /// <summary>
        /// Asks the running CPM to delete the downloaded files and restore the streaming paths.
        /// Needs login, an installed CPM and a running CPM, and asks for confirmation first.
        /// </summary>
        private void btnRelease_Click(object sender, RoutedEventArgs e)
        {
            if (WindowMain.self.IsLoggedinToWP == false)
            {
                WindowMain.self.SetMark("Not Logged In!");
                SystemSounds.Beep.Play();
                return;
            }

            if (WindowMain.self.IsExistsCPM == false)
            {
                WindowMain.self.SetMark("CPM Is Not Installed!");
                SystemSounds.Beep.Play();
                return;
            }

            if (WindowMain.self.IsRunningCPM == false)
            {
                WindowMain.ShowMessage(LogEventType.Warning, "\r\nCPM Error:", "The CPM doesn't seem to be running!\r\n\r\nPress 'F12' to launch it first.");
                return;
            }

            var result = WindowMain.ShowQuestion("\r\nRelease '" + GetName() + "' back to the Cloud? ", "Are you sure you want to Delete the Downloaded files for '" + GetName() + "' and change the paths back to the orginal Online Streaming paths?");

            if (result == Sid.Windows.Controls.TaskDialogResult.Yes)
            {
                // Playback is stopped before the release request, and only after a Yes.
                WindowMain.self._SoundPlayer.KillBASS();
                WindowMain.self.ServerPipe.PushMessage(WindowMain.BH_LM_COMMAND.REQUEST_RELEASE.ToString() + ":::" + SKU + ":::" + DownloadPath);
            }
        }

        /// <summary>
        /// Clicking the progress bar asks the CPM to stop localizing this SKU.
        /// </summary>
        private void progressBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            WindowMain.self.ServerPipe.PushMessage(WindowMain.BH_LM_COMMAND.REQUEST_LOCALIZE_STOP.ToString() + ":::" + SKU);
        }

        /// <summary>
        /// Menu version of the Ctrl-click toggle; it also sets or clears the selection background
        /// directly, since no mouse leave follows the menu action.
        /// </summary>
        private void mnuitemFocusUnfocus_Click(object sender, RoutedEventArgs e)
        {
            if (TreeViewItem.IsSelected == true)
            {
                isHighlighted = false;

                RemoveHighlighted();

                stackPanel.Background = Brushes.Transparent;

                WindowMain.self.updateShowHideMeInGrid();
            }
            else
            {
                if (chkCloudPack.IsChecked == false)
                    return;

                isHighlighted = true;

                TreeViewItem.IsSelected = true;
                var storyboard = (Storyboard)FindResource("HighlightON");
                BeginStoryboard(storyboard);
                stackPanel.Background = new SolidColorBrush(Color.FromArgb(155, 185, 163, 115));

                if (!WindowMain.self.importIds_Tree_Show.Contains(Id))
                {
                    WindowMain.self.importIds_Tree_Show.Add(Id);
                }

                WindowMain.self.updateShowHideMeInGrid();
            }
        }
    }
}
