/*
 * Handles the main window's menus, context menus and toggles, and the playback state they drive. A
 * details-row context menu is rebuilt per opening and points at commands for copy, search, remove
 * and group creation. Those actions open a DatabaseController, act on one field/value pair and,
 * when something changed, refresh the results through FillResults. Peek menu items show or hide
 * the side trees, and the MS, BC and TC check boxes add or remove VST DSPs on the player's mixer
 * or switch the time display. The solo and mute helpers keep the mute boxes, iSoloed and the label
 * colours in step before each UpdateMatrix call, and StoreQAPValues writes layout values back into
 * settings.
 */
using Newtonsoft.Json;
using Sid.Windows.Controls;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Vst;
using System.Diagnostics;


namespace ElveZo
{
    public partial class WindowMain : Window
    {
        /// <summary>
        /// Fills the first search slot whose field matches (box 2 in simple mode), then runs the
        /// search. If no slot matches, nothing is searched and no message is shown. Any playback
        /// is paused first.
        /// </summary>
        public void SearchEntitiesWith(string field, string value)
        {
            ClearAllSearchBoxes();
            // The field takes the combos' own spelling of its name, matched ignoring case ("cd
            // title" gives "CD Title"), so the comparisons below match the combo text.
            field = cboSearch3.Items.OfType<string>().FirstOrDefault(item => string.Equals(item, field, StringComparison.OrdinalIgnoreCase)) ?? Utils.CapitalizeWords(field);
            _SoundPlayer.Pause();

            dbc = new();
            try
            {
                // A failed open shows an error and returns before any search box is filled, so the
                // boxes stay cleared by the call above.
                if (!dbc.Open())
                {
                    ShowError("ShowEntitiesWith", "Couldn't open current database");
                    return;
                }
                // An empty field or value ends the call here with no search and no message.
                if (!String.IsNullOrEmpty(field) && !String.IsNullOrEmpty(value))
                {
                    Boolean success = false;
                    // Simple mode searches box 2 only, over the text fields. Otherwise slots are
                    // tried in order 1 to 4, and the first match wins. The matched slot's box is
                    // overwritten, and the other boxes stay cleared from the call above.
                    if (!isAdvancedSearchMode)
                    {
                        txtBoxSearch2.Text = value;
                        success = true;
                    }
                    else if (Utils.CapitalizeWords(cboSearch1.Text) == field)
                    {
                        txtBoxSearch1.Text = value;
                        success = true;
                    }
                    else if (Utils.CapitalizeWords(cboSearch2.Text) == field)
                    {
                        txtBoxSearch2.Text = value;
                        success = true;
                    }
                    else if (Utils.CapitalizeWords(cboSearch3.Text) == field)
                    {
                        txtBoxSearch3.Text = value;
                        success = true;
                    }
                    else if (Utils.CapitalizeWords(cboSearch4.Text) == field)
                    {
                        txtBoxSearch4.Text = value;
                        success = true;
                    }
                    else if (cboSearch3.Items.Contains(field))
                    {
                        // This branch is reached only when no combo shows the field yet but the
                        // field is one of the known search fields. Slot 4's combo is then switched
                        // to it, so a field such as "Genre" shown in none of the four combos still
                        // gets searched through box 4.
                        success = true;
                        txtBoxSearch4.Text = value;
                        cboSearch4.SelectedValue = field;
                    }
                    // FillResults(true) runs the query over whatever the boxes now hold.
                    if (success) FillResults(true);
                }
            }
            catch (Exception ex)
            {
                ShowError("SearchEntitiesWith", ex.Message);
            }
        }

        public void RemoveEntitiesWith(string field, string value)
        {
            // In this edition the call ends at once, with no question, no pause and no message.
            if (IsUnPurchasedCP) return;
            _SoundPlayer.Pause();
            // Only an explicit Yes goes on. Any other answer returns before the database is
            // touched.
            if (ShowQuestion("\r\nAre you sure you want to Delete Records?", "") != TaskDialogResult.Yes) return;

            DatabaseController dbc = new();

            try
            {
                if (!dbc.Open())
                {
                    ShowError("RemoveEntitiesWith", "Couldn't open current database");
                    return;
                }

                // dbc.RemoveEntitiesWith returns a count. Only a count above zero refreshes the
                // results and moves focus back to the grid, so a value that matched nothing leaves
                // the screen as it was and shows no message.
                if (dbc.RemoveEntitiesWith(field, value) > 0)
                {
                    FillResults(true);
                    Keyboard.Focus(dataGridResults);
                }

            }
            catch (Exception ex)
            {
                ShowError("RemoveEntitiesWith", ex.Message);
            }
        }

        public void CreateGroupWith(string field, string value)
        {
            _SoundPlayer.Pause();
            // The question shows the value and field as passed in, before the trim and space
            // replacement below. Any answer except No continues, unlike RemoveEntitiesWith, which
            // goes on only on Yes.
            if (ShowQuestion("Create a 'Group' named '" + value + "' and assign all with this same value in the [" + field + "] field to it?", "") == TaskDialogResult.No) return;

            value = value.Trim();
            // The database calls below get the field with underscores for spaces, e.g. "CD Title"
            // becomes "CD_Title".
            field = field.Replace(" ", "_");
            Boolean bOverwrite = false;

            DatabaseController dbc = new();

            try
            {
                if (!dbc.Open())
                {
                    ShowError("CreateGroupWith", "Couldn't open current Database");
                    return;
                }
                // Both INSERT and UPDATE rights are needed, and INSERT is checked first. A failing
                // check returns with no further message from this method.
                if (!self.ChkPrevileges("INSERT", dbc, true)) return;
                if (!self.ChkPrevileges("UPDATE", dbc, true)) return;
                // A name already used by a group or an import stops the creation, so group names
                // don't collide with either.
                if (dbc.CheckGroupOrImportExist(value, true))
                {
                    ShowMessage(LogEventType.Information, "", "A 'Group' named '" + value + "' already Exists!!");
                    return;
                }

                if (dbc.IsGroupAssigned(field, value))
                {
                    // The answer only sets the flag passed to dbc.CreateGroupWith: Yes gives true,
                    // and No or any other answer leaves it false.
                    if (ShowQuestion("Some records already have a 'Group' assignement.\r\nDo you want to skip these records ?", "Choosing 'NO' will reassign these with the new value.") == TaskDialogResult.Yes)
                    {
                        bOverwrite = true;
                    }
                }

                // The group tree is re-read only when at least one record was assigned. The mark,
                // beep and focus change confirm the change.
                if (dbc.CreateGroupWith(field, value, bOverwrite) > 0)
                {
                    self.ReadGroups();
                    SetMark("New 'Group' Created!!");
                    System.Media.SystemSounds.Beep.Play();
                    Keyboard.Focus(dataGridResults);
                }

            }
            catch (Exception ex)
            {
                ShowError("CreateGroupWith:", ex.Message);
            }

        }

        private void dgdDetails_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                // With nothing selected, the cast gives null and Handled cancels the menu.
                System.Data.DataRowView row = (System.Data.DataRowView)dgdDetails.SelectedItem;
                if (row == null)
                {
                    e.Handled = true;
                    return;
                }
                DataRow drv = row.Row;
                string strField = drv["Field"].ToString();
                // The "start" and "length" rows get no menu at all; the comparison is
                // case-sensitive.
                if (strField.CompareTo("start") == 0 || strField.CompareTo("length") == 0)
                {
                    e.Handled = true;
                    return;
                }
                string strValue = drv["Value"].ToString();

                // The grid's own ContextMenu is reused on each opening. Headers and commands are
                // rewritten by item index: 0 copy, 1 remove, 3 search, 4 group. Any other index is
                // left as it is.
                ContextMenu cm = dgdDetails.ContextMenu;
                for (int x = 0; x < cm.Items.Count; x++)
                {
                    MenuItem mnu = cm.Items[x] as MenuItem;
                    switch (x)
                    {
                        case 0:
                            mnu.Command = DetailsGridContextMenuCommands.CopyValue;
                            // The copy header shows the field as stored, while the others run it
                            // through Utils.CapitalizeWords, e.g. "cd title" shows as "Cd Title".
                            mnu.Header = "  Copy Value of  [" + strField + "]: \"" + strValue + "\"";
                            break;

                        case 1:
                            mnu.Command = DetailsGridContextMenuCommands.RemoveEntitiesWith;
                            mnu.Header = "  Remove Entries with [" + Utils.CapitalizeWords(strField) + "]  \"" + strValue + "\" from Database";
                            break;

                        case 3:
                            mnu.Command = DetailsGridContextMenuCommands.SearchEntitiesWith;
                            mnu.Header = "  Search for - [" + Utils.CapitalizeWords(strField) + "] \"" + strValue + "\"";
                            break;
                        case 4:
                            if (!IsLite)
                            {
                                mnu.Command = DetailsGridContextMenuCommands.CreateGroupWith;
                                mnu.Header = "  Create 'Group' from - [" + Utils.CapitalizeWords(strField) + "] \"" + strValue + "\"";
                            }
                            else
                            {
                                // RemoveAt changes the grid's shared ContextMenu itself, so in the
                                // Lite edition the removal carries over to later openings.
                                cm.Items.RemoveAt(x);
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and the menu is suppressed instead of opening half built.
                Utils.LogWrite(LogEventType.Error, "dgdDetails_ContextMenuOpening: " + ex.Message);
                e.Handled = true;
            }
        }

        private void mnuPeekLibraries_Checked(object sender, RoutedEventArgs e)
        {
            // In the free edition the check mark changes but the collections tree stays as it was.
            if (!IsFreeEdition)
            {
                treeCollections.Visibility = Visibility.Visible;
            }
        }

        private void mnuPeekLibraries_UnChecked(object sender, RoutedEventArgs e)
        {
            // Unchecking collapses the tree in every edition, so a panel hidden here takes no
            // layout space.
            treeCollections.Visibility = Visibility.Collapsed;
        }

        private void mnuPeekGroups_Checked(object sender, RoutedEventArgs e)
        {
            treeGroups.Visibility = Visibility.Visible;
        }

        private void mnuPeekGroups_UnChecked(object sender, RoutedEventArgs e)
        {
            treeGroups.Visibility = Visibility.Collapsed;
        }

        private void mnuPeekImports_Checked(object sender, RoutedEventArgs e)
        {
            treeImports.Visibility = Visibility.Visible;
        }

        private void mnuPeekImports_UnChecked(object sender, RoutedEventArgs e)
        {
            treeImports.Visibility = Visibility.Collapsed;
        }

        private void mnuPeekCloud_Checked(object sender, RoutedEventArgs e)
        {
            treeCloud.Visibility = Visibility.Visible;
        }

        private void mnuPeekCloud_Unchecked(object sender, RoutedEventArgs e)
        {
            treeCloud.Visibility = Visibility.Collapsed;
        }

        private void mnuPeekFavorites_Checked(object sender, RoutedEventArgs e)
        {
            treeFavoriteSearches.Visibility = Visibility.Visible;
        }

        private void mnuPeekFavorites_UnChecked(object sender, RoutedEventArgs e)
        {
            treeFavoriteSearches.Visibility = Visibility.Collapsed;
        }

        private void mnuPeekRecent_Checked(object sender, RoutedEventArgs e)
        {
            treeRecentSearches.Visibility = Visibility.Visible;
        }

        private void mnuPeekRecent_UnChecked(object sender, RoutedEventArgs e)
        {
            treeRecentSearches.Visibility = Visibility.Collapsed;
        }

        private void mnuPeekPaths_Checked(object sender, RoutedEventArgs e)
        {
            treePaths.Visibility = Visibility.Visible;
        }

        private void mnuPeekPaths_UnChecked(object sender, RoutedEventArgs e)
        {
            treePaths.Visibility = Visibility.Collapsed;
        }

        private void mnuPeekHistory_Checked(object sender, RoutedEventArgs e)
        {
            treeHistory.Visibility = Visibility.Visible;
        }

        private void mnuPeekHistory_UnChecked(object sender, RoutedEventArgs e)
        {
            treeHistory.Visibility = Visibility.Collapsed;
        }

        private void mnuPeekXfers_Checked(object sender, RoutedEventArgs e)
        {
            treeXfers.Visibility = Visibility.Visible;
        }

        private void mnuPeekXfers_UnChecked(object sender, RoutedEventArgs e)
        {
            treeXfers.Visibility = Visibility.Collapsed;
        }

        private void mnuPeekLibrary_Checked(object sender, RoutedEventArgs e)
        {
            // Same rule as mnuPeekLibraries_Checked: both menu items drive treeCollections, and
            // neither shows it in the free edition.
            if (!IsFreeEdition)
            {
                treeCollections.Visibility = Visibility.Visible;
            }
        }

        private void mnuPeekLibrary_UnChecked(object sender, RoutedEventArgs e)
        {
            treeCollections.Visibility = Visibility.Collapsed;
        }

        private void mnuPeekWwise_Checked(object sender, RoutedEventArgs e)
        {
            treeWwise.Visibility = Visibility.Visible;
        }

        private void mnuPeekWwise_UnChecked(object sender, RoutedEventArgs e)
        {
            treeWwise.Visibility = Visibility.Collapsed;
        }

        private void chkMS_Checked(object sender, RoutedEventArgs e)
        {
            // In the free edition a message is shown and the box is set back to unchecked. That
            // raises chkMS_UnChecked, which finds MStereoVST at 0 and only resets the label
            // colour.
            if (IsFreeEdition)
            {
                IsFreeEditionMessage("'The M/S Decoder'");
                chkMS.IsChecked = false;
                return;
            }
            // The DSP DLLs are loaded from the Engine folder next to the entry assembly, not from
            // the current directory.
            string startupPath = System.Reflection.Assembly.GetEntryAssembly().Location;
            startupPath = Path.GetDirectoryName(startupPath);
            // With no mixer channel (MixerVST 0), no DSP is attached, yet the mark and the white
            // colour below still show the decoder as enabled.
            if (_SoundPlayer.MixerVST != 0)
            {
                // The returned handle is kept in MStereoVST, because chkMS_UnChecked needs it to
                // remove the DSP from the same mixer channel.
                MStereoVST = BassVst.BASS_VST_ChannelSetDSP(_SoundPlayer.MixerVST, startupPath + "\\Engine\\msDecoder.dll", BASSVSTDsp.BASSVSTDSP_NODSP, 0);
            }
            if (bSearched && !IsWwiseRecall) SetMark("M/S Decoder Enabled");
            // White marks the switch as on. The grey set when unchecked (157, 166, 177) marks it
            // as off.
            chkMS.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
        }

        private void chkMS_UnChecked(object sender, RoutedEventArgs e)
        {
            if (MStereoVST != 0)
            {
                BassVst.BASS_VST_ChannelRemoveDSP(_SoundPlayer.MixerVST, MStereoVST);
            }
            // The handle is zeroed after removal, so a second uncheck doesn't try to remove the
            // DSP again.
            MStereoVST = 0;
            if (bSearched && !IsWwiseRecall) SetMark("M/S Decoder Disabled");
            chkMS.Foreground = new SolidColorBrush(Color.FromArgb(255, 157, 166, 177));
        }

        private void chkBC_Checked(object sender, RoutedEventArgs e)
        {
            string startupPath = System.Reflection.Assembly.GetEntryAssembly().Location;
            startupPath = Path.GetDirectoryName(startupPath);
            if (_SoundPlayer.MixerVST != 0)
            {
                // The transmitter DSP handle goes to BCVST for later removal. Local playback
                // volume is set to 0 while it is attached.
                BCVST = BassVst.BASS_VST_ChannelSetDSP(_SoundPlayer.MixerVST, startupPath + "\\Engine\\ElveZo Transmitter.dll", BASSVSTDsp.BASSVSTDSP_NODSP, 0);
                _SoundPlayer.Volume = 0.0f;
                if (bSearched && !IsWwiseRecall) SetMark("BC Enabled");
            }
            chkBC.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
        }

        private void chkBC_UnChecked(object sender, RoutedEventArgs e)
        {
            if (BCVST != 0)
            {
                BassVst.BASS_VST_ChannelRemoveDSP(_SoundPlayer.MixerVST, BCVST);
                // The volume comes back from settings.VolumeSlider, the value StoreQAPValues last
                // saved, not from the slider position before BC was turned on. The player volume
                // then follows the slider's QuadraticValue.
                sliderVolume.Value = settings.VolumeSlider;
                _SoundPlayer.Volume = (float)sliderVolume.QuadraticValue;
                if (bSearched && !IsWwiseRecall) SetMark("BC Disabled");
            }
            BCVST = 0;
            chkBC.Foreground = new SolidColorBrush(Color.FromArgb(255, 157, 166, 177));
        }

        private void chkTC_Checked(object sender, RoutedEventArgs e)
        {
            if (bSearched && !IsWwiseRecall) SetMark("Timecode Active!");
            // The display update is queued on the dispatcher, so it runs after the current
            // check-change handling has finished.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                chkTC.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));

                // With no time code offset (dTimeCode 0), only the colour changes and the display
                // keeps its current format.
                if (dTimeCode != 0.0)
                {
                    double dTime = 0.0;
                    if (_SoundPlayer.Streams[0] != 0)
                    {
                        // The current position of the first stream is converted from bytes to
                        // seconds. With no stream (handle 0), the position counts as 0.
                        long lTime = Bass.BASS_ChannelGetPosition(_SoundPlayer.Streams[0]);
                        dTime = Bass.BASS_ChannelBytes2Seconds(_SoundPlayer.Streams[0], lTime);
                    }
                    // The displayed time is the offset plus the position, e.g. dTimeCode 3600 and
                    // position 12.5 give 3612.5 seconds in HHMMSSFF form. The waveform engine gets
                    // the same offset, and the timeline is redrawn.
                    txtTimeDisplay.Text = string.Format("{0:0:#0.00}", Un4seen.Bass.Utils.FixTimespan(dTimeCode + dTime, "HHMMSSFF"));
                    WaveformEngine.Instance.TimeCode = dTimeCode;
                    waveformTimeline.UpdateTimeline();
                }
            }));

        }

        private void chkTC_UnChecked(object sender, RoutedEventArgs e)
        {
            if (bSearched && !IsWwiseRecall) SetMark("Timecode Disabled!");
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {

                chkTC.Foreground = new SolidColorBrush(Color.FromArgb(255, 157, 166, 177));

                if (dTimeCode != 0.0)
                {
                    double dTime = 0.0;
                    if (_SoundPlayer.Streams[0] != 0)
                    {
                        long lTime = Bass.BASS_ChannelGetPosition(_SoundPlayer.Streams[0]);
                        dTime = Bass.BASS_ChannelBytes2Seconds(_SoundPlayer.Streams[0], lTime);
                    }
                    // Without the offset, the display shows the bare position in MMSSFF form. The
                    // waveform engine's time code goes back to 0 before the redraw.
                    txtTimeDisplay.Text = string.Format("{0:#0.00}", Un4seen.Bass.Utils.FixTimespan(dTime, "MMSSFF"));
                    WaveformEngine.Instance.TimeCode = 0;
                    waveformTimeline.UpdateTimeline();
                }
            }));
        }

        private void menuItemClearAllSearchBoxes_Clicked(object sender, RoutedEventArgs e)
        {
            HideAllMenus();
            ClearAllSearchBoxes();
        }

        /// <summary>
        /// Each of the five main-menu buttons makes its own sub menu visible, collapses the other
        /// four, sizes grdMainMenu for it and starts the show animation.
        /// </summary>
        private void btnMainMenuActions_Click(object sender, RoutedEventArgs e)
        {
            mnuDatabase.Visibility = Visibility.Collapsed;
            mnuView.Visibility = Visibility.Collapsed;
            mnuOptions.Visibility = Visibility.Collapsed;
            mnuActions.Visibility = Visibility.Visible;
            mnuExtensions.Visibility = Visibility.Collapsed;
            // The menu title appears only when the width left of the divider is over 850, e.g.
            // ActualWidth 1200 with a 300-wide divider leaves 900 and shows "Actions". It is set
            // Hidden, not Collapsed, so the title keeps its space.
            if ((ActualWidth - mainDivider.ActualWidth) > 850)
            {
                lblMenu.Content = "Actions";
                lblMenu.Visibility = Visibility.Visible;
            }
            else lblMenu.Visibility = Visibility.Hidden;
            grdMainMenu.Visibility = Visibility.Visible;
            // The panel heights match the number of items each edition shows: 380 for Lite and 460
            // otherwise.
            if (IsLite)
            {
                grdMainMenu.Height = 380;

            }
            else
            {
                grdMainMenu.Height = 460;
            }
            ShowMainMenu_BeginStoryboard.Storyboard.Begin();
        }

        private void btnMainMenuShowOptions_Click(object sender, RoutedEventArgs e)
        {
            mnuDatabase.Visibility = Visibility.Collapsed;
            mnuView.Visibility = Visibility.Collapsed;
            mnuOptions.Visibility = Visibility.Visible;
            mnuActions.Visibility = Visibility.Collapsed;
            mnuExtensions.Visibility = Visibility.Collapsed;
            if ((ActualWidth - mainDivider.ActualWidth) > 850)
            {
                lblMenu.Content = "Options";
                lblMenu.Visibility = Visibility.Visible;
            }
            else lblMenu.Visibility = Visibility.Hidden;
            grdMainMenu.Visibility = Visibility.Visible;

            grdMainMenu.Height = 250;

            ShowMainMenu_BeginStoryboard.Storyboard.Begin();

        }

        private void btnMainMenuDatabase_Click(object sender, RoutedEventArgs e)
        {
            // While an import runs, the Database menu doesn't open and a warning is shown instead,
            // so no database change can start during the import.
            if (!_SoundPlayer.ImportingStarted())
            {
                mnuDatabase.Visibility = Visibility.Visible;
                mnuView.Visibility = Visibility.Collapsed;
                mnuOptions.Visibility = Visibility.Collapsed;
                mnuActions.Visibility = Visibility.Collapsed;
                mnuExtensions.Visibility = Visibility.Collapsed;
                if ((ActualWidth - mainDivider.ActualWidth) > 850)
                {
                    lblMenu.Content = "Database";
                    lblMenu.Visibility = Visibility.Visible;
                }
                else lblMenu.Visibility = Visibility.Hidden;
                grdMainMenu.Visibility = Visibility.Visible;
                if (IsLite)
                {
                    grdMainMenu.Height = 330;
                }
                else
                {
                    grdMainMenu.Height = 370;
                }
                ShowMainMenu_BeginStoryboard.Storyboard.Begin();
                return;
            }

            ShowMessage(LogEventType.Warning, "No Database changes are allowed while Importing!", "Try again when Importing is Complete.");
        }

        private void btnMainMenuView_Click(object sender, RoutedEventArgs e)
        {
            mnuDatabase.Visibility = Visibility.Collapsed;
            mnuView.Visibility = Visibility.Visible;
            mnuOptions.Visibility = Visibility.Collapsed;
            mnuOptions.Visibility = Visibility.Collapsed;
            mnuActions.Visibility = Visibility.Collapsed;
            mnuExtensions.Visibility = Visibility.Collapsed;
            if ((ActualWidth - mainDivider.ActualWidth) > 850)
            {
                lblMenu.Content = "View / Panel";
                lblMenu.Visibility = Visibility.Visible;
            }
            else lblMenu.Visibility = Visibility.Hidden;
            grdMainMenu.Visibility = Visibility.Visible;
            // Ultra is tested before Lite, so if both are set, the View panel is 485 high.
            if (IsUltra)
            {
                grdMainMenu.Height = 485;

            }
            else if (IsLite)
            {
                grdMainMenu.Height = 340;
            }
            else grdMainMenu.Height = 400;
            ShowMainMenu_BeginStoryboard.Storyboard.Begin();

        }

        private void btnMainMenuExtensions_Click(object sender, RoutedEventArgs e)
        {
            mnuDatabase.Visibility = Visibility.Collapsed;
            mnuView.Visibility = Visibility.Collapsed;
            mnuOptions.Visibility = Visibility.Collapsed;
            mnuActions.Visibility = Visibility.Collapsed;
            mnuExtensions.Visibility = Visibility.Visible;
            if ((ActualWidth - mainDivider.ActualWidth) > 850)
            {
                lblMenu.Content = "Extensions";
                lblMenu.Visibility = Visibility.Visible;
            }
            else lblMenu.Visibility = Visibility.Hidden;
            grdMainMenu.Visibility = Visibility.Visible;
            grdMainMenu.Height = 200;
            ShowMainMenu_BeginStoryboard.Storyboard.Begin();
        }

        private void grdMainMenuRight_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Handled keeps the click from reaching the controls below the menu area, and the
            // click only closes the menus.
            e.Handled = true;
            HideAllMenus();
            lblMenu.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Right-clicks on the column header row get cxMenuResults, those on data cells the
        /// ResultsRowContextMenu that removes or deletes the selected records.
        /// </summary>
        private void dataGridResults_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // bPreventOperation is set and playback paused before the target of the click is
            // worked out.
            bPreventOperation = true;
            _SoundPlayer.Pause();
            DependencyObject dep = (DependencyObject)e.OriginalSource;
            // The walk goes up the visual tree from the clicked element until it reaches a data
            // cell or the header row. If it finds neither, dep ends as null and no menu is
            // assigned.
            while ((dep != null) && !(dep is Xceed.Wpf.DataGrid.DataCell) && !(dep is Xceed.Wpf.DataGrid.ColumnManagerRow))
                dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);

            if (dep != null && dep is Xceed.Wpf.DataGrid.ColumnManagerRow)
            {
                Xceed.Wpf.DataGrid.ColumnManagerRow colMgrRow = dep as Xceed.Wpf.DataGrid.ColumnManagerRow;
                // The header row gets cxMenuResults, and its ContextMenuOpening event is hooked to
                // ColumnManagerRow_ContextMenuOpening at this point.
                colMgrRow.ContextMenu = cxMenuResults;
                colMgrRow.ContextMenuOpening += ColumnManagerRow_ContextMenuOpening;
            }
            else if (dep != null)
                ((Xceed.Wpf.DataGrid.DataCell)dep).ContextMenu = (System.Windows.Controls.ContextMenu)FindResource("ResultsRowContextMenu");


        }
        /// <summary>
        /// A region counts only when one item is selected. It then needs zoom, or the yellow or the
        /// plain in-marker on screen.
        /// </summary>
        public Boolean isRegion()
        {
            Boolean isRegionSelected = false;
            if (!isSingleSelected()) return false;
            if (_zoomed || mrkInYellow.Visibility == Visibility.Visible || mrkIn.Visibility == Visibility.Visible)
            {
                isRegionSelected = true;
            }
            return isRegionSelected;
        }
        /// <summary>
        /// Same as isRegion, except that the isRegionSelected field takes the place of the plain
        /// in-marker's visibility. The local of the same name shadows it, hence "this.".
        /// </summary>
        public Boolean isRegion1()
        {
            Boolean isRegionSelected = false;
            if (!isSingleSelected()) return false;

            if (_zoomed || mrkInYellow.Visibility == Visibility.Visible || this.isRegionSelected)
            {
                isRegionSelected = true;
            }
            return isRegionSelected;
        }
        private Boolean bIsAnyChannelMuted()
        {
            // Only mute boxes 1 to 8 are looked at here. MutesClear also checks 9 and 10.
            if (chkMute1.IsChecked.Value || chkMute2.IsChecked.Value || chkMute3.IsChecked.Value || chkMute4.IsChecked.Value ||
                chkMute5.IsChecked.Value || chkMute6.IsChecked.Value || chkMute7.IsChecked.Value || chkMute8.IsChecked.Value) return true;
            return false;
        }
        private void AnyChannel_UnChecked()
        {
            // Shift is read from the WinForms keyboard state at call time. Shift held with any of
            // mutes 1 to 8 on clears solo and mutes through SoloClear, and the matrix is updated
            // in every case.
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift)
                if (bIsAnyChannelMuted()) SoloClear();

            UpdateMatrix(String.Empty);
        }
        /// <summary>
        /// Codes: 0 dims the solo label; 1 lights solo and dims mute; 2 dims mute; 3 lights mute; 4
        /// dims extract; 5 lights extract. Any other number changes nothing.
        /// </summary>
        private void QAPLabelColor(int color)
        {
            // While a channel is soloed, the mute label codes 2 and 3 are ignored, so the mute
            // label stays as solo left it.
            if (iSoloed != 0)
            {
                if (color == 2 || color == 3) return;
            }

            switch (color)
            {
                case 0:
                    lblSolo.Foreground = new SolidColorBrush(Color.FromArgb(255, 93, 100, 120));
                    break;
                case 1:
                    lblSolo.Foreground = new SolidColorBrush(Color.FromArgb(255, 203, 203, 162));
                    lblMute.Foreground = new SolidColorBrush(Color.FromArgb(255, 93, 100, 120));
                    break;
                case 2:
                    lblMute.Foreground = new SolidColorBrush(Color.FromArgb(255, 93, 100, 120));
                    break;
                case 3:
                    lblMute.Foreground = new SolidColorBrush(Color.FromArgb(255, 207, 169, 146));
                    break;
                case 4:
                    lblExtract.Foreground = new SolidColorBrush(Color.FromArgb(255, 93, 100, 120));
                    break;
                case 5:
                    lblExtract.Foreground = new SolidColorBrush(Color.FromArgb(255, 158, 151, 161));
                    break;
            }
        }
        private void SoloClear()
        {
            Boolean bChange;
            // bChange remembers whether a solo was active, so the mark appears only when something
            // was actually cleared.
            if (iSoloed != 0) bChange = true; else bChange = false;
            // iSoloed is zeroed before MutesClear runs, so MutesClear's QAPLabelColor(2) is no
            // longer blocked by the solo check and the mute label is dimmed.
            iSoloed = 0;
            radioSolo1.IsChecked = false; radioSolo2.IsChecked = false; radioSolo3.IsChecked = false; radioSolo4.IsChecked = false;
            radioSolo5.IsChecked = false; radioSolo6.IsChecked = false; radioSolo7.IsChecked = false; radioSolo8.IsChecked = false;
            radioSolo9.IsChecked = false; radioSolo10.IsChecked = false;
            MutesClear();
            QAPLabelColor(0);
            if (bSearched && !IsWwiseRecall && bChange) SetMark("Solo Cleared!");
        }

        private void MutesClear()
        {
            Boolean bChange;
            // bChange is true if any of the ten mute boxes was on. Unlike SoloClear's mark, this
            // mark doesn't depend on bSearched.
            if (chkMute1.IsChecked.Value || chkMute2.IsChecked.Value || chkMute3.IsChecked.Value || chkMute4.IsChecked.Value ||
                chkMute5.IsChecked.Value || chkMute6.IsChecked.Value || chkMute7.IsChecked.Value || chkMute8.IsChecked.Value ||
                chkMute9.IsChecked.Value || chkMute10.IsChecked.Value)
            {
                bChange = true;
            }
            else bChange = false;
            chkMute1.IsChecked = false;
            chkMute2.IsChecked = false;
            chkMute3.IsChecked = false;
            chkMute4.IsChecked = false;
            chkMute5.IsChecked = false;
            chkMute6.IsChecked = false;
            chkMute7.IsChecked = false;
            chkMute8.IsChecked = false;
            chkMute9.IsChecked = false;
            chkMute10.IsChecked = false;
            QAPLabelColor(2);
            if (!IsWwiseRecall && bChange) SetMark("All Mutes Cleared!");
        }

        /// <summary>
        /// SoloChan1 to SoloChan4 follow one pattern for their own channel n. If the channel is not
        /// extracted and already soloed, the call acts as a toggle and clears the solo. Otherwise
        /// the other nine mute boxes are checked, e.g. soloing 3 mutes 1, 2 and 4 to 10.
        /// </summary>
        private void SoloChan1()
        {
            // When extracted, no mute box changes and the toggle back is skipped. Only SoloMatrix,
            // iSoloed and UpdateMatrix run.
            if (!IsExtracted)
            {
                if (iSoloed == 1)
                {
                    SoloClear();
                    return;
                }
                chkMute2.IsChecked = true;
                chkMute3.IsChecked = true;
                chkMute4.IsChecked = true;
                chkMute5.IsChecked = true;
                chkMute6.IsChecked = true;
                chkMute7.IsChecked = true;
                chkMute8.IsChecked = true;
                chkMute9.IsChecked = true;
                chkMute10.IsChecked = true;
                SetMark("Channel 1 Soloed!");
                QAPLabelColor(1);
            }
            // SoloMatrix and the new iSoloed are set before UpdateMatrix, which sees the finished
            // state.
            SoloMatrix(1);
            iSoloed = 1;
            UpdateMatrix("");
        }

        private void SoloChan2()
        {
            if (!IsExtracted)
            {
                if (iSoloed == 2)
                {
                    SoloClear();
                    return;
                }
                chkMute1.IsChecked = true;
                chkMute3.IsChecked = true;
                chkMute4.IsChecked = true;
                chkMute5.IsChecked = true;
                chkMute6.IsChecked = true;
                chkMute7.IsChecked = true;
                chkMute8.IsChecked = true;
                chkMute9.IsChecked = true;
                chkMute10.IsChecked = true;
                SetMark("Channel 2 Soloed!");
                QAPLabelColor(1);
            }
            SoloMatrix(2);
            iSoloed = 2;
            UpdateMatrix("");
        }

        private void SoloChan3()
        {
            if (!IsExtracted)
            {
                if (iSoloed == 3)
                {
                    SoloClear();
                    return;
                }
                chkMute1.IsChecked = true;
                chkMute2.IsChecked = true;
                chkMute4.IsChecked = true;
                chkMute5.IsChecked = true;
                chkMute6.IsChecked = true;
                chkMute7.IsChecked = true;
                chkMute8.IsChecked = true;
                chkMute9.IsChecked = true;
                chkMute10.IsChecked = true;
                SetMark("Channel 3 Soloed!");
                QAPLabelColor(1);
            }
            SoloMatrix(3);
            iSoloed = 3;
            UpdateMatrix("");
        }

        private void SoloChan4()
        {
            if (!IsExtracted)
            {
                if (iSoloed == 4)
                {
                    SoloClear();
                    return;
                }
                chkMute1.IsChecked = true;
                chkMute2.IsChecked = true;
                chkMute3.IsChecked = true;
                chkMute5.IsChecked = true;
                chkMute6.IsChecked = true;
                chkMute7.IsChecked = true;
                chkMute8.IsChecked = true;
                chkMute9.IsChecked = true;
                chkMute10.IsChecked = true;
                SetMark("Channel 4 Soloed!");
                QAPLabelColor(1);
            }
            SoloMatrix(4);
            iSoloed = 4;
            UpdateMatrix("");
        }

        #region Frame, menus, keyboard

        /// <summary>
        /// The WinForms wrapper of this window (for WinForms dialogs and SendKeys).
        /// </summary>
        private System.Windows.Forms.Control winForm;

        /// <summary>
        /// Closes the main-menu panel and its sub menus.
        /// </summary>
        public void HideAllMenus()
        {
            mnuActions.Visibility = Visibility.Collapsed;
            mnuDatabase.Visibility = Visibility.Collapsed;
            mnuView.Visibility = Visibility.Collapsed;
            mnuOptions.Visibility = Visibility.Collapsed;
            mnuExtensions.Visibility = Visibility.Collapsed;
            grdMainMenu.Visibility = Visibility.Collapsed;
            lblMenu.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Keeps the layout and quick-access values that the start reads back (rows, columns,
        /// side bars, volume, search mode).
        /// </summary>
        private void StoreQAPValues()
        {
            // The Value of each row height is kept as it stands, so a star row saves its star
            // weight, not pixels. The count checks skip the layout values if the grid has fewer
            // rows or columns than read here.
            if (grdLayoutRoot.RowDefinitions.Count >= 3)
            {
                settings.layoutRow1Height = grdLayoutRoot.RowDefinitions[0].Height.Value;
                settings.layoutRow2Height = grdLayoutRoot.RowDefinitions[1].Height.Value;
                settings.layoutRow3Height = grdLayoutRoot.RowDefinitions[2].Height.Value;
            }
            if (grdLayoutRoot.ColumnDefinitions.Count >= 2)
            {
                settings.layoutColumn1Width = grdLayoutRoot.ColumnDefinitions[0].Width.Value;
                // A folded sidebar's Auto width is not kept; the start reads a star width.
                if (grdLayoutRoot.ColumnDefinitions[1].Width.IsStar)
                    settings.layoutColumn2Width = grdLayoutRoot.ColumnDefinitions[1].Width.Value;
            }
            if (grdExplorer.ColumnDefinitions.Count >= 2)
                settings.spliterWidth = grdExplorer.ColumnDefinitions[1].Width.Value;
            settings.expLeftExpanded = expLeft.IsExpanded;
            settings.expRightExpanded = expRight.IsExpanded;
            // This is the volume that chkBC_UnChecked later restores to the slider.
            settings.VolumeSlider = sliderVolume.Value;
            settings.isAdvancedSearchMode = isAdvancedSearchMode;
        }

        /// <summary>
        /// These are the Windows device-change message and its arrival and removal-complete event
        /// codes, as carried in wParam.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        /// <summary>
        /// Window messages of the main window: a drive that comes or goes refreshes the volume
        /// list used for drive remapping.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                int evt = wParam.ToInt32();
                // Other device-change events are ignored. handled is never set and Zero is
                // returned, so every message still goes on to default processing.
                if (evt == DBT_DEVICEARRIVAL || evt == DBT_DEVICEREMOVECOMPLETE)
                    FillVolumes();
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// While a text box has the keyboard, the letter shortcuts of Window_KeyDown stay off.
        /// </summary>
        private void anyControl_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // bFocus is true while a subscribed control holds keyboard focus and false after it
            // loses it.
            bFocus = true;
        }

        private void anyControl_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            bFocus = false;
        }

        /// <summary>
        /// F1: the online manual (address from the "manual" entry of the base URLs).
        /// </summary>
        private void mnuOnlineManual_Click(object sender, RoutedEventArgs e)
        {
            HideAllMenus();
            string url;
            // A missing or empty "manual" entry opens nothing and only shows a mark. Otherwise the
            // address is handed to Process.Start as it is.
            if (settings.baseURLs.TryGetValue("manual", out url) && !string.IsNullOrEmpty(url))
                Process.Start(url);
            else
                SetMark("Manual Address NOT Set!");
        }

        #endregion

    }
}
