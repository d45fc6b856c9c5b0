/*
 * Assigns sound files to groups, colours result rows by group, detects split recordings made of
 * several mono files for playback, and adds or shows cover images. Clicking a group cell swaps in
 * a combo box filled by BindGroups. Closing that combo writes the chosen group to the selected
 * rows and the database, then setGroupColor and updateColorCodeInGrid refresh the row colours that
 * GroupColorConverter turns into brushes. DetectSplit fills the _SoundPlayer path slots from
 * sibling files it finds by name pattern. Image drags are checked by HandleDragEnterForImage and
 * written by HandleImageDrop through WritePictureInFile. ReadImageFromFile shows them again,
 * trying a same-name image file, then embedded ID3 art, then ReadImageForCPM.
 */
#region Using declarations

using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Drawing;
using System.Net.Http;
using Sid.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.IO;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Utils = ElveZo.Utils;
using Microsoft.VisualBasic;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Controls.Primitives;
using ElveZo.Chunks.Writers;

#endregion

namespace ElveZo
{
    public partial class WindowMain
    {
        /// <summary>
        /// Replaces the text of a clicked group cell with a combo box of groups and opens its list.
        /// The choice is applied when the list closes, in grpCombo_DropDownClosed. An exception,
        /// such as a cell whose content is not a TextBlock, ends the handler with the cell
        /// unchanged.
        /// </summary>
        private void groupCell_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) 
        {
            try
            {
                DependencyObject dep = (DependencyObject)e.OriginalSource;

                // The click's original source is usually an element inside the cell, so the walk
                // climbs parents until it reaches a cell, a column header, or the top of the tree
                // (null).
                while ((dep != null) && !(dep is DataGridCell) && !(dep is DataGridColumnHeader))
                {
                    dep = VisualTreeHelper.GetParent(dep);
                }

                // Clicks on a header and clicks outside any cell stop here.
                if (!(dep is DataGridCell)) return;
                // While an import runs, group changes are refused unless the database setting
                // starts with "(s)" in any letter case.
                if (self.ImportWorker != null && (self.ImportWorker.IsBusy) && !settings.strDatabase.ToLower().StartsWith("(s)"))
                {
                    ShowMessage(LogEventType.Warning, "Can NOT change ‘Group’ while Importing!!", "'Unless you are using a (S)erver Database!!", null);
                    return;
                }
                DataGridCell dataGridCell = (DataGridCell)dep;
                ComboBox comboBox = new ComboBox();
                // BindGroups preselects the entry that matches the cell's current trimmed text, or
                // "(none)" when the cell is blank.
                BindGroups(ref comboBox, (dataGridCell.Content as TextBlock).Text.Trim());
                // The combo box takes the TextBlock's Width; if that Width was never set it is
                // NaN, which WPF treats as automatic sizing.
                double cellWidth = (dataGridCell.Content as TextBlock).Width;
                // Only DropDownClosed is hooked, so whatever is selected when the list closes is
                // applied; closing without a new pick writes the current group again.
                comboBox.DropDownClosed += new EventHandler(grpCombo_DropDownClosed);
                Style colorStyle = this.FindResource("BHGroupComboBox") as Style;
                comboBox.Style = colorStyle;
                comboBox.ItemContainerStyle = this.FindResource("BHComboBoxItem1") as Style;
                comboBox.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                comboBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                comboBox.Width = cellWidth;
                comboBox.Height = 21;
                comboBox.Foreground = System.Windows.Media.Brushes.White;
                // The TextBlock is replaced, not hidden, so the cell's text now lives only in the
                // combo box's selected item.
                dataGridCell.Content = comboBox;
                // Opening the list at once lets a single click start the edit, with no second
                // click on the combo box.
                comboBox.IsDropDownOpen = true;
            }
            catch { }
        }
        /// <summary>
        /// Renames a group in the rows that GetDataGridRows returns for dataGridResults, by setting
        /// the group cell content of the rows that pass the name filter; nothing is written to the
        /// database here.
        /// </summary>
        public void setGroupToRows(string oldGroupName, string newGroupName)
        {
            IEnumerable<Xceed.Wpf.DataGrid.DataRow> rows = GetDataGridRows(dataGridResults);
            rows = rows.Where(x => Convert.ToString(x.Cells["group"]) == oldGroupName);
            foreach (Xceed.Wpf.DataGrid.DataRow row in rows)
            {
                row.Cells["group"].Content = newGroupName;
            }

        }
        /// <summary>
        /// Applies the group picked in a cell combo box to every selected result row, in the grid
        /// and in the database, then refreshes the details and the row colours. It returns at once
        /// in the Lite edition, and any exception ends it silently.
        /// </summary>
        private void grpCombo_DropDownClosed(object sender, EventArgs e) 
        {
            if (IsLite) return;
            try
            {
                List<SelectedRow> calcRows = self.GetFilesInfo();
                ComboBox combo = (ComboBox)sender;
                DatabaseController myData = null;
                // While the import worker is busy, a separate DatabaseController is created
                // instead of using the shared self.dbc.
                if (self.ImportWorker != null && (self.ImportWorker.IsBusy))
                {
                    myData = new DatabaseController();
                }
                else
                {
                    myData = self.dbc;
                }
                // The connection and the UPDATE privilege check must both succeed; otherwise
                // nothing changes.
                if (myData.Open() && ChkPrevileges("UPDATE", myData, true))
                {
                    string itemtext1 = ((ComboBoxItem)combo.SelectedItem).Content.ToString();
                    List<string> fileids = new List<string>();
                    for (int i = 0; i < dataGridResults.SelectedItems.Count; i++)
                    {
                        DataRowView rowView = (DataRowView)dataGridResults.SelectedItems[i];
                        fileids.Add(Convert.ToString(rowView.Row["id"]));
                        // The "(none)" entry, compared ignoring case, clears the row's group to an
                        // empty string in the grid.
                        if (itemtext1.ToLower() == "(none)")
                        {
                            rowView.Row["group"] = "";
                        }
                        else
                        {
                            rowView.Row["group"] = itemtext1;
                        }
                    }
                    // The database gets the item text exactly as chosen, "(none)" included,
                    // together with the ids of all selected rows. The grid rows were edited first,
                    // so they are already current when the colours below are recalculated.
                    myData.updateFilesInSoundForGroup(fileids.ToArray(), itemtext1, true);
                    loadDetailsGrid(null);
                    // setGroupColor writes numeric colour codes for all rows from _SoundDataTable.
                    // updateColorCodeInGrid then writes the code read for the chosen group into
                    // the matching rows and refreshes the items, so the converter redraws the
                    // backgrounds.
                    setGroupColor();
                    updateColorCodeInGrid(itemtext1);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Copies the group's colour code from the database into every result row whose group
        /// equals groupName, ignoring case, then refreshes the grid. Rows cleared by "(none)" hold
        /// an empty group, so a call with "(none)" matches only rows that literally contain that
        /// text.
        /// </summary>
        public void updateColorCodeInGrid(string groupName)
        {
            string colorCode = dbc.getColorForGroup(groupName);
            foreach (DataRowView rowView in self.dataGridResults.Items)
            {
                // Convert.ToString turns a DBNull group into an empty string, so rows without a
                // group never match a non-empty name.
                if (Convert.ToString(rowView["group"]).ToLower().Equals(groupName.ToLower()))
                {
                    rowView["colorcode"] = colorCode;
                }
            }
            // Items.Refresh re-evaluates the item bindings, so the changed colorcode reaches the
            // row style.
            self.dataGridResults.Items.Refresh();
        }
        /// <summary>
        /// Fills the combo box with "(none)" followed by the database group names, then selects the
        /// entry that matches textSelected. Example: with groups A, B, C and textSelected "b", the
        /// loop records selIndex 1, "(none)" is inserted in front, and SelectedIndex becomes 2,
        /// which is B. A name that is not in the list leaves selIndex at 0, so the first group is
        /// selected.
        /// </summary>
        public void BindGroups(ref ComboBox combo, string textSelected) 
        {
            combo.Items.Clear();
            int selIndex = 0;
            int count = 0;
            if (dbc.Open())
            {
                DataTable dt = dbc.readGroupNamesOnly();
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    ComboBoxItem comboItemNew1 = new ComboBoxItem();
                    comboItemNew1.Content = Convert.ToString(row["GroupName"]);
                    if (textSelected.ToLower() == Convert.ToString(row["GroupName"]).ToLower()) selIndex = count;
                    combo.Items.Add(comboItemNew1);
                    count++;
                }
            }
            ComboBoxItem comboItemNew2 = new ComboBoxItem();
            comboItemNew2.Content = "(none)";
            // "(none)" is inserted after the loop, which shifts every group down by one; the +1
            // below makes up for that shift.
            combo.Items.Insert(0, comboItemNew2);
            // Blank text or "(none)" selects the first entry. The text is trimmed here, while the
            // loop above compares it untrimmed.
            if (textSelected.Trim() == "" || textSelected.Trim() == "(none)")
            {
                combo.SelectedIndex = 0;
            }
            else
            {
                combo.SelectedIndex = selIndex + 1;
            }
        }
        /// <summary>
        /// Follows the same flow as grpCombo_DropDownClosed, but runs on each selection change. It
        /// has no UPDATE privilege check and no updateColorCodeInGrid call, and it takes the combo
        /// box from e.Source rather than from sender.
        /// </summary>
        private void grpCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) 
        {
            if (IsLite) return;
            try
            {
                List<SelectedRow> calcRows = self.GetFilesInfo();
                ComboBox combo = (ComboBox)e.Source;
                DatabaseController myData = null;
                if (self.ImportWorker != null && (self.ImportWorker.IsBusy))
                {
                    myData = new DatabaseController();
                }
                else
                {
                    myData = self.dbc;
                }
                if (myData.Open())
                {
                    string itemtext1 = ((ComboBoxItem)combo.SelectedItem).Content.ToString();
                    List<string> fileids = new List<string>();
                    for (int i = 0; i < dataGridResults.SelectedItems.Count; i++)
                    {
                        DataRowView rowView = (DataRowView)dataGridResults.SelectedItems[i];
                        fileids.Add(Convert.ToString(rowView.Row["id"]));
                        if (itemtext1.ToLower() == "(none)")
                        {
                            rowView.Row["group"] = "";
                        }
                        else
                        {
                            rowView.Row["group"] = itemtext1;
                        }
                    }
                    myData.updateFilesInSoundForGroup(fileids.ToArray(), itemtext1, true);
                    loadDetailsGrid(null);
                    setGroupColor();
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Lists the sibling files of a mono file that belongs to a split set named by a channel or
        /// number suffix, using the class's splitExts0 to splitExts3 arrays as suffix patterns.
        /// Only pattern sets 0 and 1 yield items, and a set-1 sibling must also be within 1500
        /// bytes of the file's size. On tab 0 (TabState) the list goes to the database for matching
        /// records; on other tabs the bare rows are returned.
        /// </summary>
        private List<SelectedRow> GetSplitItems(string path, int channels)
        {
            List<SelectedRow> list = new List<SelectedRow>();
            // These inputs give an empty list: stream URLs (checked after decryption), paths under
            // eight characters, files with other than one channel, and the bare "\\" path. The
            // eight-character minimum also keeps the Substring below in range.
            if (Encryption.Decrypt(path).StartsWith("http") || path.Length < 8 || channels != 1 || path == "\\")
            {
                return list;
            }
            // Only the last eight characters are examined. ext is their final three; the left five
            // are searched for set-0 patterns, while sets 1 to 3 are searched in all eight.
            string tChkSubStr = path.Substring(path.Length - 8);
            string ext = tChkSubStr.Substring(tChkSubStr.Length - 3);
            string tChkSubStrExtLeft3 = tChkSubStr.Remove(tChkSubStr.Length - 3, 3);
            int indexFound = -1;
            int nVarType = -1;
            for (int i = 0; i < splitExts0.Length; i++)
            {
                if (tChkSubStrExtLeft3.ToLower().Contains(splitExts0[i]))
                {
                    indexFound = i;
                    nVarType = 0;
                    break;
                }
            }
            if (indexFound == -1)
            {
                for (int i = 0; i < splitExts1.Length; i++)
                {
                    if (tChkSubStr.ToLower().Contains(splitExts1[i]))
                    {
                        // A match at index 9 counts only if the sibling built from index 0 exists;
                        // otherwise the loop stops and the later pattern sets are tried.
                        if (i == 9)
                        {
                            string tChkMain = path.Substring(0, path.LastIndexOf("_")) + splitExts1[0] + ext;
                            if (!System.IO.File.Exists(tChkMain))
                            {
                                break;
                            }
                        }
                        indexFound = i;
                        nVarType = 1;
                        break;
                    }
                }
            }
            if (indexFound == -1)
            {
                for (int i = 0; i < splitExts2.Length; i++)
                {
                    if (tChkSubStr.Contains(splitExts2[i]))
                    {
                        indexFound = i;
                        nVarType = 2;
                        break;
                    }
                }
            }
            if (indexFound == -1)
            {
                for (int i = 0; i < splitExts3.Length; i++)
                {
                    if (tChkSubStr.ToLower().Contains(splitExts3[i]))
                    {
                        indexFound = i;
                        nVarType = 3;
                        break;
                    }
                }
            }
            // Names from sets 2 and 3, and names that match no pattern, give an empty list.
            if (indexFound == -1 || nVarType == 2 || nVarType == 3)
            {
                return list;
            }

            string basePath = "";
            // For set 0, two dot-separated parts are cut off the end: the suffix and the
            // extension. For set 1, everything from the last underscore is cut, and ext is read
            // again from the real extension, so it is not limited to three characters.
            if (nVarType == 0) basePath = path.Substring(0, path.LastIndexOf("."));
            else basePath = path.Substring(0, path.LastIndexOf("_"));

            if (nVarType == 0) basePath = basePath.Substring(0, basePath.LastIndexOf("."));
            if (nVarType == 1)
            {
                ext = Path.GetExtension(path);
                if (ext.StartsWith(".")) ext = ext.Substring(1);
            }
            for (int i = 0; i < (nVarType == 0 ? splitExts0.Length : splitExts1.Length); i++)
            {
                string tTestPath = nVarType == 0 ? basePath + splitExts0[i].ToUpper() + ext : basePath + splitExts1[i] + ext;
                // The size comparison applies only to set 1; a set-0 sibling is accepted just by
                // existing.
                long origLength = nVarType == 0 ? 0 : new FileInfo(path).Length;
                if (System.IO.File.Exists(tTestPath))
                {
                    if (nVarType == 0 || (nVarType == 1 && (IsBetween(origLength, new FileInfo(tTestPath).Length, false))))
                    {
                        SelectedRow row = new SelectedRow();
                        row.channels = 1;
                        row.sFolder = System.IO.Path.GetDirectoryName(tTestPath);
                        row.sSourceFilename = System.IO.Path.GetFileName(tTestPath);
                        row.sDescription = splitExts0[i].Replace(".", "");
                        list.Add(row);
                    }
                }
            }
            // The database controller is chosen as in the group handlers: a new one while an
            // import runs, otherwise self.dbc.
            if (TabState == 0)
            {
                DatabaseController myData = null;
                if (self.ImportWorker != null && (self.ImportWorker.IsBusy))
                {
                    myData = new DatabaseController();
                }
                else
                {
                    myData = self.dbc;
                }
                List<SelectedRow> items = myData.GetSplitItemsByPath(list);
                return items;
            }
            else
            {
                return list;
            }
        }
        /// <summary>
        /// Fills the player's ten split path slots, SplitCount, pathSplit and _IsSplitStereo for a
        /// mono file that is one channel of a split set, then copies the slots into _splitPaths.
        /// The suffix of the file name picks one of four naming patterns, and every candidate
        /// sibling of that pattern is tested on disk. Split playback is switched on only when more
        /// than one file is found and the first slot is filled.
        /// </summary>
        private void DetectSplit(string path, int channels)
        {
            // The player state is cleared first, so every early return below leaves split playback
            // off instead of keeping the previous file's paths.
            _SoundPlayer._IsSplitStereo = false;
            _SoundPlayer.path01 = _SoundPlayer.path02 = _SoundPlayer.path03
                                = _SoundPlayer.path04 = _SoundPlayer.path05
                                = _SoundPlayer.path06 = _SoundPlayer.path07
                                = _SoundPlayer.path08 = _SoundPlayer.path09 = _SoundPlayer.path10 = "";

            _SoundPlayer.SplitCount = 0;
            // The preference menu item turns split detection off completely.
            if (mnuDisableSplitPlayback.IsChecked) return; // From Preferences
            if (Encryption.Decrypt(path).StartsWith("http") || path.Length < 8 || channels != 1 || path == "\\")
            {
                return;
            }
            string[] splitExts0 = new string[] {".l.",".r.",".c.",".lfe.",".ls.",".rs."}; // version 0
            string[] splitExts1 = new string[] { "_1.", "_2.", "_3.", "_4.", "_5.", "_6.", "_7.", "_8.", "_9.", "_10." }; // version 1
            string[] splitExts2 = new string[] { "_01.", "_02.", "_03.", "_04.", "_05.", "_06.", "_07.", "_08.", "_09.", "_10." }; // version 2
            string[] splitExts3 = new string[] { ".a1.", ".a2.", ".a3.", ".a4.", ".a5.", ".a6.", ".a7.", ".a8.", ".a9.", ".a10." };  // version 3
            // Example: for "C:\a\Drums.L.wav" the last eight characters are "ms.L.wav" and ext is
            // "wav". The left part "ms.L." contains ".l." in lower case, so pattern 0 matches at
            // index 0.
            string tChkSubStr = path.Substring(path.Length - 8);
            string ext = tChkSubStr.Substring(tChkSubStr.Length - 3);
            string tChkSubStrExtLeft3 = tChkSubStr.Remove(tChkSubStr.Length - 3, 3);
            int indexFound = -1;
            int nVarType = -1;
            for (int i = 0; i < splitExts0.Length; i++)
            {
                // Pattern-0 entries are lower case and are matched against the lowered left part;
                // the longest entry, ".lfe.", fills those five characters exactly.
                if (tChkSubStrExtLeft3.ToLower().Contains(splitExts0[i]))
                {
                    indexFound = i;
                    nVarType = 0;
                    break;
                }
            }
            if (indexFound == -1)
            {
                for (int i = 0; i < splitExts1.Length; i++)
                {
                    if (tChkSubStr.ToLower().Contains(splitExts1[i]))
                    {
                        // Index 9 is "_10.". A name ending "_10" counts as pattern 1 only when the
                        // "_1" sibling exists; for example, "take_10.wav" needs "take_1.wav".
                        // Otherwise the loop stops and patterns 2 and 3 are tried.
                        if (i == 9)
                        {
                            string tChkMain = path.Substring(0, path.LastIndexOf("_")) + splitExts1[0] + ext;
                            if (!System.IO.File.Exists(tChkMain))
                            {
                                break;
                            }
                        }
                        indexFound = i;
                        nVarType = 1;
                        break;
                    }
                }
            }
            // Pattern 2 is matched without lowering the text, but its entries hold only digits,
            // underscores and dots, so letter case makes no difference.
            if (indexFound == -1)
            {
                for (int i = 0; i < splitExts2.Length; i++)
                {
                    if (tChkSubStr.Contains(splitExts2[i]))
                    {
                        indexFound = i;
                        nVarType = 2;
                        break;
                    }
                }
            }
            if (indexFound == -1)
            {
                for (int i = 0; i < splitExts3.Length; i++)
                {
                    if (tChkSubStr.ToLower().Contains(splitExts3[i]))
                    {
                        indexFound = i;
                        nVarType = 3;
                        break;
                    }
                }
            }

            // A name that matches none of the four patterns is not treated as part of a split set.
            if (indexFound == -1) return;

            int countTc = 0;
            // For numbered sets, the file's iXML chunk can give the number of files in the set.
            // countTc stays 0 when the file has no such chunk or the flag bit tested below is not
            // set in Fields.
            if (nVarType == 1 || nVarType == 2)
            {
                using (iXMLTailWriter iXML = new iXMLTailWriter())
                {
                    if (iXML.Open(path))
                    {
                        // The stored parameter is converted to the set size. Any non-zero value
                        // makes every existing numbered sibling acceptable below, with no size
                        // check.
                        if ((iXML.Fields & 4398046511104ul) == 4398046511104ul)
                        {
                            string parmString = iXML.GetiXMLParameter(iXMLParameterType.BWFFileSetTotalFiles);
                            countTc = Convert.ToInt32(parmString);
                        }
                    }
                }
            }

            string basePath = "";
            // Example base paths: "C:\a\Drums.L.wav" gives "C:\a\Drums" (two dot parts removed).
            // "C:\a\take_02.wav" gives "C:\a\take", with ext "wav" taken from the real extension.
            switch (nVarType)
            {
                case 0:
                    {
                        basePath = path.Substring(0, path.LastIndexOf("."));
                        basePath = basePath.Substring(0, basePath.LastIndexOf("."));
                        break;
                    }
                case 1:
                    {
                        basePath = path.Substring(0, path.LastIndexOf("_"));
                        ext = Path.GetExtension(path);
                        if (ext.StartsWith(".")) ext = ext.Substring(1);
                        break;
                    }
                case 2:
                    {
                        basePath = path.Substring(0, path.LastIndexOf("_"));
                        ext = Path.GetExtension(path);
                        if (ext.StartsWith(".")) ext = ext.Substring(1);
                        break;
                    }
                case 3:
                    {
                        basePath = path.Substring(0, path.LastIndexOf("."));
                        basePath = basePath.Substring(0, basePath.LastIndexOf("."));
                        break;
                    }
            }

            // Pattern 0 has six channel names; the other patterns have ten entries each, matching
            // the ten player slots.
            int theCount = 6;
            if (nVarType != 0) theCount = 10;
            for (int i = 0; i < theCount; i++)
            {
                string TestPath = "";
                switch (nVarType)
                {
                    case 0:
                        {
                            // Pattern-0 names are rebuilt in upper case, e.g. "C:\a\Drums" +
                            // ".LFE." + "wav".
                            TestPath = basePath + splitExts0[i].ToUpper() + ext;
                            break;
                        }
                    case 1:
                        {
                            TestPath = basePath + splitExts1[i] + ext;
                            break;
                        }
                    case 2:
                        {
                            TestPath = basePath + splitExts2[i] + ext;
                            break;
                        }
                    case 3:
                        {
                            TestPath = basePath + splitExts3[i] + ext;
                            break;
                        }
                }
                long origLength = new FileInfo(path).Length;
                if (System.IO.File.Exists(TestPath))
                {
                    bool bIsBetween = false;
                    switch (nVarType)
                    {
                        case 0:
                        case 3:
                            {
                                break;
                            }
                        default:
                            {
                                // Without a set size from iXML, a numbered sibling is taken only
                                // when the loose-match menu item is checked and its size is within
                                // 1500 bytes of the played file. For example, 1,000,000 against
                                // 1,001,200 bytes passes, but 1,002,000 does not.
                                if (mnuDetectSpltLooseMatch.IsChecked && countTc == 0
                                        && IsBetween(origLength, new FileInfo(TestPath).Length, false))
                                {
                                    bIsBetween = true;
                                }
                                break;
                            }
                    }
                    // Pattern 0 and pattern 3 siblings are accepted just by existing on disk.
                    if (nVarType == 0 || nVarType == 3 || countTc != 0
                            || bIsBetween)
                    {
                        // Index i goes to slot i + 1, so the slots keep the pattern order, with
                        // gaps wherever a sibling is missing.
                        switch (i)
                        {
                            case 0:
                                _SoundPlayer.path01 = TestPath;
                                _SoundPlayer.SplitCount++;
                                break;
                            case 1:
                                _SoundPlayer.path02 = TestPath;
                                _SoundPlayer.SplitCount++;
                                break;
                            case 2:
                                _SoundPlayer.path03 = TestPath;
                                _SoundPlayer.SplitCount++;
                                break;
                            case 3:
                                _SoundPlayer.path04 = TestPath;
                                _SoundPlayer.SplitCount++;
                                break;
                            case 4:
                                _SoundPlayer.path05 = TestPath;
                                _SoundPlayer.SplitCount++;
                                break;
                            case 5:
                                _SoundPlayer.path06 = TestPath;
                                _SoundPlayer.SplitCount++;
                                break;
                            case 6:
                                _SoundPlayer.path07 = TestPath;
                                _SoundPlayer.SplitCount++;
                                break;
                            case 7:
                                _SoundPlayer.path08 = TestPath;
                                _SoundPlayer.SplitCount++;
                                break;
                            case 8:
                                _SoundPlayer.path09 = TestPath;
                                _SoundPlayer.SplitCount++;
                                break;
                            case 9:
                                _SoundPlayer.path10 = TestPath;
                                _SoundPlayer.SplitCount++;
                                break;
                        }
                    }
                }
            }
            // Split playback needs at least two files with the first pattern entry among them. For
            // example, "take_2.wav" and "take_3.wav" without "take_1.wav" leave it off.
            if (_SoundPlayer.SplitCount > 1 && _SoundPlayer.path01 != "")
            {
                _SoundPlayer._IsSplitStereo = true;
                switch (nVarType)
                {
                    case 0:
                        // Every pattern builds the combined path the same way: "C:\a\Drums" +
                        // "_Split." + "wav" gives "C:\a\Drums_Split.wav".
                        _SoundPlayer.pathSplit = basePath + "_Split." + ext;
                        break;
                    case 3:
                        _SoundPlayer.pathSplit = basePath + "_Split." + ext;
                        break;
                    default:
                        _SoundPlayer.pathSplit = basePath + "_Split." + ext;
                        break;
                }
            }
            else
            {
                _SoundPlayer._IsSplitStereo = false;
                return;
            }
            if (nVarType == 0)
            {
                // Closes gaps in a six-channel set. With four files, slots 5 and 6 move to slots 3
                // and 4; for example, L, R, LS, RS found in slots 1, 2, 5, 6 end up in slots 1 to
                // 4.
                if (_SoundPlayer.SplitCount == 4)
                {
                    _SoundPlayer.path03 = _SoundPlayer.path05;
                    _SoundPlayer.path04 = _SoundPlayer.path06;
                    _SoundPlayer.path05 = "";
                    _SoundPlayer.path06 = "";
                }
                // With five files, slots 5 and 6 move down one. For example, L, R, C, LS, RS found
                // in slots 1, 2, 3, 5, 6 end up in slots 1 to 5.
                if (_SoundPlayer.SplitCount == 5)
                {
                    _SoundPlayer.path04 = _SoundPlayer.path05;
                    _SoundPlayer.path05 = _SoundPlayer.path06;
                    _SoundPlayer.path06 = "";
                }
            }
            // _splitPaths gets a fresh ten-element copy of the slots, empty strings included,
            // taken after the compaction above.
            _splitPaths = new string[10];
            _splitPaths[0] = self._SoundPlayer.path01;
            _splitPaths[1] = self._SoundPlayer.path02;
            _splitPaths[2] = self._SoundPlayer.path03;
            _splitPaths[3] = self._SoundPlayer.path04;
            _splitPaths[4] = self._SoundPlayer.path05;
            _splitPaths[5] = self._SoundPlayer.path06;
            _splitPaths[6] = self._SoundPlayer.path07;
            _splitPaths[7] = self._SoundPlayer.path08;
            _splitPaths[8] = self._SoundPlayer.path09;
            _splitPaths[9] = self._SoundPlayer.path10;
        }

        /// <summary>
        /// Returns true when value lies within OFFSET of value2, both ends included: 1500 bytes
        /// normally, or 15000 when bLoose is set. Example: 10,000 against 11,500 is true, and
        /// against 11,501 it is false.
        /// </summary>
        private bool IsBetween(long value, long value2, bool bLoose)
        {
            long OFFSET = 1500;
            if (bLoose) OFFSET = 15000;
            if (value >= value2 - OFFSET && value <= value2 + OFFSET) return true;
            return false;
        }
        /// <summary>
        /// Handles the drop of one project file by offering its audio folder as the new transfer
        /// path. Returns true when the file has one of the four known project extensions, whether
        /// or not the user accepts the change; errors are logged.
        /// </summary>
        protected bool setPathFromDrop(DragEventArgs e)
        {
            bool bAudioFound = false;
            try
            {
                string[] dropppedFiles = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                // Only a single existing file is considered. e.Handled is set so that later
                // handlers along the event route skip this drop.
                if (dropppedFiles != null && File.Exists(dropppedFiles[0]) && dropppedFiles.Length == 1)
                {
                    e.Handled = true;
                    FileInfo fi = new FileInfo(dropppedFiles[0]);
                    string sSuggestedPathAudio = "";
                    // Two extensions map to an "Audio Files" subfolder and the other two to
                    // "Audio", both in the dropped file's folder.
                    if (fi.Extension.ToLower() == ".ptf" || fi.Extension.ToLower() == ".ptx")
                    {
                        sSuggestedPathAudio = fi.DirectoryName + "\\Audio Files";
                        bAudioFound = true;
                    }
                    else if (fi.Extension.ToLower() == ".npr" || fi.Extension.ToLower() == ".cpr")
                    {
                        sSuggestedPathAudio = fi.DirectoryName + "\\Audio";
                        bAudioFound = true;
                    }
                    if (bAudioFound &&
                        ShowQuestion("Do you wish to change the Transfer path?", sSuggestedPathAudio)
                        == TaskDialogResult.Yes)
                    {
                        settings.strTransferPath = sSuggestedPathAudio;
                        // FinalizeTransferPath runs only on a Yes answer, after the setting has
                        // been changed.
                        FinalizeTransferPath(true);
                    }
                }
            }
            catch (Exception Ex)
            {
                Utils.LogWrite(LogEventType.Error, "SetPatherFromDrop: " + Ex);
            }
            return bAudioFound;
        }

        private void imgID3_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            HandleDragEnterForImage(e);
        }
        /// <summary>
        /// Sets the drag effect while a file is dragged over the cover image: Copy for a single
        /// .png, .jpg or .jpeg file, None otherwise. A valid drag shows a bundled image from the
        /// Images folder under the application base directory as a preview. An invalid one restores
        /// the current cover through ReadImageFromFile.
        /// </summary>
        public void HandleDragEnterForImage(DragEventArgs e)
        {
            ElveZo.Focus();
            // The Lite edition accepts no image drops.
            if (IsLite) {
                e.Effects = System.Windows.DragDropEffects.None;
                return;
            } 

            List<SelectedRow> selection = GetFilesInfo();
            // With exactly one row selected, that row's file must exist on disk; a missing file
            // refuses the drag.
            if (selection.Count == 1)
            {
                string sFullPath = selection[0].sFolder + "\\" + selection[0].sSourceFilename;
                if (!System.IO.File.Exists(sFullPath))
                {
                    e.Effects = System.Windows.DragDropEffects.None;
                    return;
                }
            }
            bool validFile = true;
            string imgExt = ".png,.jpg,.jpeg";

            // A drag without file-drop data yields a null list below, so the effect is left as the
            // caller set it.
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                validFile = false;
            }
            string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            if (files != null)
            {
                if (files.Length > 1)
                {
                    validFile = false;
                }
                else
                {
                    FileInfo fi = new FileInfo(files[0]);
                    // The extension is lowered and looked up in the comma-separated list; an empty
                    // extension is rejected separately.
                    if (imgExt.Contains(fi.Extension.ToLower()) && !string.IsNullOrEmpty(fi.Extension))
                    {
                        validFile = true;
                        // The preview path is built from the application base directory, so it
                        // does not depend on the working directory.
                        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                        string relativePath = @"Images\monaLisa.jpg";
                        string absolutePath = System.IO.Path.Combine(baseDirectory, relativePath);
                        BitmapImage logo = new BitmapImage();
                        logo.BeginInit();
                        logo.UriSource = new Uri(absolutePath, UriKind.Absolute);
                        logo.EndInit();
                        imgID3.Source = logo;
                    }
                    else
                    {
                        validFile = false;
                    }
                }
                if (!validFile)
                {
                    ReadImageFromFile();
                    e.Effects = System.Windows.DragDropEffects.None;
                    return;
                }
                else
                {
                    e.Effects = System.Windows.DragDropEffects.Copy;
                }
            }
        }

        /// <summary>
        /// Any file drag over the details grid starts as Copy and is then narrowed by the image
        /// checks.
        /// </summary>
        private void dgdDetails_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                e.Effects = System.Windows.DragDropEffects.Copy;
                HandleDragEnterForImage(e);
            }
        }
        /// <summary>
        /// GDI+ needs the source stream to stay open for the whole life of an image made by
        /// FromStream, so the MemoryStream is left undisposed and lives as long as the image.
        /// </summary>
        public System.Drawing.Image byteArrayToImage(byte[] byteArrayIn)
        {
            MemoryStream ms = new MemoryStream(byteArrayIn);
            System.Drawing.Image returnImage = System.Drawing.Image.FromStream(ms);
            return returnImage;
        }
        /// <summary>
        /// Shows the cover art for a catalogue item, taken from a local cache under the roaming
        /// application-data folder or else from the cloud packs URL. The cache file name is the
        /// hash of the SKU plus ".png". An empty SKU clears the image.
        /// </summary>
        public void ReadImageForCPM(string sku)
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string sCPM = System.IO.Path.Combine(appData, "ElveZo Inc", "CPM", "Images");

            if (sku != String.Empty)
            {
                string img_path = System.IO.Path.Combine(sCPM, Encryption.getHashData(sku) + ".png");
                bool skipCacheChecking = mnuWaveformCaching.IsChecked;
                // With the waveform caching menu item checked, a cache drawing at sCachePath with
                // no local image clears the image instead of going online.
                if (skipCacheChecking)
                {
                    bool hasCacheGeneratedFile = WaveformEngine.Instance.checkCacheDrawing(sCachePath, true);
                    if (hasCacheGeneratedFile && !File.Exists(img_path))
                    {
                        imgID3.Source = null;
                        return;
                    }
                }

                if (!File.Exists(img_path))
                {
                    Utils.LogWrite(LogEventType.Error, "ReadImageForCPM: img_url not exist");
                    // Example: SKU "AB-123" gives <cloud packs URL>/AB/AB-123/AB-123.png, where
                    // the folder name is the part before the first dash. Each use of the URL is
                    // logged.
                    string img_url1 = GetCloudPacksUrl() + "/" + sku.Split('-')[0];
                    img_path = img_url1 + "/" + sku + "/" + sku + ".png";
                }

                BitmapImage imgSource = new BitmapImage(new Uri(img_path));

                // A local file is shown at once. A downloading image is assigned in its
                // DownloadCompleted handler, through the application dispatcher.
                if (!imgSource.IsDownloading)
                {
                    imgID3.Source = imgSource;
                }
                else
                {
                    imgSource.DownloadCompleted += (oo, ee) =>
                    {
                        Application.Current.Dispatcher.Invoke(
                        new System.Action(() =>
                        {
                            imgID3.Source = imgSource;
                        }));
                    };
                }
            }
            else
            {
                imgID3.Source = null;
            }
        }
        /// <summary>
        /// Shows the cover for the current row, trying these in order. First an image file with the
        /// same name and a .png, .jpg or .jpeg extension. Next, art embedded in the audio file
        /// (filePath, else the selected row's file). Last, ReadImageForCPM with SKUForCP. When no
        /// usable file is found, the displayed image stays as it was.
        /// </summary>
        public void ReadImageFromFile(string filePath = "")
        {
            bool foundFilePath = false;
            SelectedRow row = GetFileInfo();
            // GetFileInfo gives null when it holds no row (no Wwise recall item yet); the
            // same-name image lookup is then skipped.
            string tmp_path = row != null ? Path.ChangeExtension(row.sFullPath, null) : null;
            // Example: "C:\a\take.wav" looks for "C:\a\take.png", then "take.jpg", then
            // "take.jpeg"; the first one found is used.
            if (tmp_path != null && System.IO.File.Exists(tmp_path + ".png"))
            {
                var tmp_img = new BitmapImage(new Uri((tmp_path + ".png")));
                imgID3.Source = tmp_img;
                foundFilePath = true;
            }
            else if (tmp_path != null && System.IO.File.Exists(tmp_path + ".jpg") && !foundFilePath)
            {
                var tmp_img2 = new BitmapImage(new Uri((tmp_path + ".jpg")));
                imgID3.Source = tmp_img2;
                foundFilePath = true;
            }
            else if (tmp_path != null && System.IO.File.Exists(tmp_path + ".jpeg") && !foundFilePath)
            {
                var tmp_img3 = new BitmapImage(new Uri((tmp_path + ".jpeg")));
                imgID3.Source = tmp_img3;
                foundFilePath = true;
            }
            if (!foundFilePath)
            {
                if (String.IsNullOrEmpty(filePath))
                {
                    SelectedRow tmp_row = GetFileInfo();
                    if (tmp_row != null)
                    {
                        filePath = tmp_row.sFolder + "\\" + tmp_row.sSourceFilename;
                    }
                }
                if (String.IsNullOrEmpty(filePath)) return;
                if (!System.IO.File.Exists(filePath)) return;
                try
                {
                    // An exception while reading or decoding the embedded art leaves the previous
                    // image in place.
                    byte[] ba = Utils.ID3GetCoverImage(filePath);
                    if (ba != null) imgID3.Source = BitmapSourceFromImage(byteArrayToImage(ba.ToArray()));
                    else
                        ReadImageForCPM(SKUForCP);
                } catch (Exception)
                {
                }
            }
        }


        private void imgID3_drop(object sender, System.Windows.DragEventArgs e)
        {
            HandleImageDrop(e);
        }
        /// <summary>
        /// Writes a dropped image as cover art into every selected file and reports the result.
        /// Before anything is written, it checks for a selected path in a cloud sync folder whose
        /// sync process is running. If one is found, playback stops, an error is shown and the drop
        /// is aborted.
        /// </summary>
        public void HandleImageDrop(DragEventArgs e)
        {
            ElveZo.Focus();
            if (IsLite) {
                e.Effects = System.Windows.DragDropEffects.None;
                return;
            } 
            List<SelectedRow> selection = GetFilesInfo();
            if (selection.Count > 0)
            {
                foreach (SelectedRow row in selection)
                {
                    // The path is lowered before the folder test, and a sync folder blocks the
                    // drop only while its matching process runs.
                    if ((row.sFullPath.ToLower().Contains("dropbox") && IsProcessRunnning("Dropbox"))
                        || row.sFullPath.ToLower().Contains("google drive") && IsProcessRunnning("googledrivesync"))
                    {
                        _SoundPlayer.Pause();
                        ShowError($"Adding Images is NOT allowed for files in Dropbox OR Google Drive currently to avoid sync issues!!\r\n\r\nVery Very Bad results may happen including files being deleted....8(",
                            "TIP: If you Disable the Process you will be able to add them once again.  8)");
                        return;
                    }
                }
            }

            bool writeFile = true;
            int countAdded = 0;
            string imgExt = ".png,.jpg,.jpeg";

            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                writeFile = false;
            }
            string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            if (files != null)
            {
                if (files.Length > 1)
                {
                    writeFile = false;
                }
                else
                {
                    FileInfo fi = new FileInfo(files[0]);
                    if (imgExt.Contains(fi.Extension.ToLower()))
                    {
                        List<SelectedRow> rows = GetFilesInfo();

                        if (rows != null)
                        {
                            int rowsCount = rows.Count;
                            // Fewer than five selected rows are written directly on the UI thread;
                            // larger selections run under a progress dialog.
                            if (rowsCount < 5)
                            {
                                foreach (SelectedRow row in rows)
                                {
                                    if (WritePictureInFile(files[0], row))
                                    {
                                        countAdded += 1;
                                    }
                                }
                            }
                            else
                            {
                                int currentRow = 0;
                                global::ElveZo.Windows.ProgressDialogResult res = global::ElveZo.Windows.ProgressDialog.Execute(this,
                                    "Adding Image...", () =>
                                  {
                                      foreach (SelectedRow row in rows)
                                      {
                                          // Progress is reported before the row is counted, so
                                          // five rows report 0, 20, 40, 60 and 80.
                                          int progress = (int)(100D * currentRow / (double)rowsCount + 0.05);
                                          ++currentRow;
                                          global::ElveZo.Windows.ProgressDialog.Current.ReportWithCancellationCheck(progress, "{0}",
                                              System.IO.Path.GetFileName(row.sFullPath));
                                          // Each write is queued to the UI dispatcher with
                                          // BeginInvoke, so the file write and the countAdded
                                          // update run on the UI thread, after this loop step has
                                          // been queued.
                                          Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                                          {
                                              if (WritePictureInFile(files[0], row))
                                              {
                                                  countAdded += 1;
                                              }
                                          }));
                                          writeFile = (countAdded == rows.Count);
                                      }
                                  }, new global::ElveZo.Windows.ProgressDialogSettings(true, true, false));
                            }
                        }
                        else writeFile = false;
                    }
                    else
                    {
                        writeFile = false;
                    }
                }
                // A refused drop restores the current cover display and sets the effect to None;
                // an accepted drop beeps and shows a short status message.
                if (!writeFile)
                {
                    ReadImageFromFile();
                    e.Effects = System.Windows.DragDropEffects.None;
                    return;
                }
                else
                {
                    System.Media.SystemSounds.Beep.Play();
                    ShowInfoStripMessage("      Image Added!!");
                    return;
                }
            }
        }

        private void dgdDetails_Drop(object sender, DragEventArgs e)
        {
            HandleImageDrop(e);
        }
        /// <summary>
        /// Embeds the image as the cover of the row's file and returns true on success. Returns
        /// false when either file is missing or the cover write fails; exceptions are rethrown to
        /// the caller.
        /// </summary>
        public bool WritePictureInFile(string imagePath, SelectedRow row)
        {
            string fileToMod = row.sFolder + "\\" + row.sSourceFilename;
            if (!System.IO.File.Exists(fileToMod) || !System.IO.File.Exists(imagePath))
                return false;

            try
            {
                // Playback is stopped before the audio file is modified.
                _SoundPlayer.Stop();
                if (Utils.ID3SetCoverImage(fileToMod, imagePath))
                {
                    // When iXML editing is enabled, the row's iXML tail is rewritten after the
                    // cover has changed.
                    if (settings.IsEditiXMLEnable)
                    {
                        WriteiXMLTailForSelectedItem(row);
                    }
                    // The display is reloaded, which still checks the current row's same-name
                    // image files before the newly embedded art.
                    ReadImageFromFile(fileToMod);
                }
                else
                    return false;
                return true;
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        #region Group colours and cover art

        /// <summary>
        /// Gives every result row the colour index of its group (0: no group).
        /// </summary>
        public void setGroupColor()
        {
            // Colours are cached per group name, ignoring case, so the database is asked only once
            // for each distinct group in the table.
            Dictionary<string, int> colors = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in _SoundDataTable.Rows)
            {
                string group = Convert.ToString(row["group"]);
                int color = 0;
                // An empty group keeps colour 0. A stored colour that does not parse becomes 0,
                // because TryParse sets its output to 0 on failure, and that 0 is cached too.
                if (group != "" && !colors.TryGetValue(group, out color))
                {
                    int.TryParse(dbc.getColorForGroup(group), out color);
                    colors[group] = color;
                }
                // Equals compares the boxed values, so a column that already holds the same int
                // skips the assignment and raises no change event.
                if (!Equals(row["colorcode"], color))
                    row["colorcode"] = color;
            }
        }

        /// <summary>
        /// The "#AARRGGBB" colour of a group colour number (1 to 16); other numbers are
        /// transparent.
        /// </summary>
        public static string getColorCodeFromNumber(string colorNumber)
        {
            int n;
            if (!int.TryParse(colorNumber, out n) || n < 1 || n > 16)
                return "#00000000";
            // The array is rebuilt from the settings on every call, so edited colours take effect
            // on the next conversion. Example: "3" returns settings.groupColor3.
            string[] colors = { settings.groupColor1, settings.groupColor2, settings.groupColor3, settings.groupColor4,
                settings.groupColor5, settings.groupColor6, settings.groupColor7, settings.groupColor8,
                settings.groupColor9, settings.groupColor10, settings.groupColor11, settings.groupColor12,
                settings.groupColor13, settings.groupColor14, settings.groupColor15, settings.groupColor16 };
            return colors[n - 1];
        }

        /// <summary>
        /// A WPF image of a GDI+ image (cover art).
        /// </summary>
        public BitmapSource BitmapSourceFromImage(System.Drawing.Image img)
        {
            if (img == null)
                return null;
            using (MemoryStream ms = new MemoryStream())
            {
                // The image is encoded to PNG in memory, which keeps any alpha channel.
                img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad makes EndInit read the whole stream, so the bitmap stays valid after the
                // using block disposes the stream. Freeze then lets other threads use the bitmap.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
        }

        /// <summary>
        /// Writes the row's metadata into the iXML chunk at the end of its file: the database
        /// record, or the details shown for a file outside the database.
        /// </summary>
        public void WriteiXMLTailForSelectedItem(SelectedRow row)
        {
            if (row == null || !File.Exists(row.sFullPath))
                return;
            using (iXMLTailWriter writer = new iXMLTailWriter())
            {
                if (!writer.Open(row.sFullPath))
                {
                    SetMark("iXML: can NOT open " + row.sSourceFilename);
                    return;
                }
                // A row with a positive id is filled from the results; any other row is filled
                // from detailsTable. Write runs only when filling succeeded, and either failure
                // produces the same message.
                bool filled = row.id > 0 ? writer.FillFromResults(row.id) : writer.FillFromDetails(detailsTable);
                if (!filled || !writer.Write())
                    SetMark("iXML: writing failed for " + row.sSourceFilename);
            }
        }

        /// <summary>
        /// True when a process of that name runs (e.g. a cloud sync client holding files).
        /// </summary>
        public bool IsProcessRunnning(string name)
        {
            // The name is the process name without ".exe", as GetProcessesByName expects; any
            // number of running instances gives true.
            return Process.GetProcessesByName(name).Length > 0;
        }

        /// <summary>
        /// Files dropped on a group join it: their records (found among the results by folder and
        /// name, else by name in the database) get the group.
        /// </summary>
        public void addFilesToGroup(string group, string[] files)
        {
            if (files == null || files.Length == 0)
                return;
            if (IsLite)
            {
                SetMark("Groups are NOT available in this Edition!");
                return;
            }
            if (!ChkPrevileges("UPDATE", dbc))
                return;
            // Dropped paths are kept in a case-insensitive set, so duplicate entries in files
            // count once.
            HashSet<string> paths = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
            HashSet<string> found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> ids = new List<string>();
            foreach (DataRow row in _SoundDataTable.Rows)
            {
                string folder = Convert.ToString(row["folder"]);
                // Stored folders may be encrypted. They are decrypted and passed through substPath
                // before being joined with the file name, so they can be compared with the dropped
                // full paths.
                if (Encryption.IsEncrypt(folder))
                    folder = Encryption.Decrypt(folder);
                string path = Path.Combine(substPath(folder), Convert.ToString(row["filename"]));
                if (!paths.Contains(path))
                    continue;
                ids.Add(Convert.ToString(row["id"]));
                found.Add(path);
                row["group"] = group;
            }
            // Files not matched among the results are looked up by file name alone, without a
            // folder. Their records are updated in the database only, since they are not rows of
            // the loaded table.
            foreach (string file in paths.Where(p => !found.Contains(p)))
            {
                DataRow record = dbc.getResultRecordByFileName(Path.GetFileName(file));
                if (record != null)
                    ids.Add(Convert.ToString(record["id"]));
            }
            if (ids.Count == 0)
            {
                SetMark("No Database Records for the Dropped Files!");
                return;
            }
            // setGroupColor then recolours from the table, where only the matched result rows
            // carry the new group. Example message: "3 file(s) added to Group 'Drums'".
            dbc.updateFilesInSoundForGroup(ids.ToArray(), group, true);
            setGroupColor();
            SetMark(ids.Count + " file(s) added to Group '" + group + "'");
        }

        #endregion Group colours and cover art

    }

    /// <summary>
    /// The background of a results row: the colour of its colorcode (the group's colour number).
    /// </summary>
    public class GroupColorConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// The colorcode value goes through Convert.ToString, so null or DBNull becomes an empty
        /// string and therefore the transparent colour. A value such as 2 gives a brush of
        /// settings.groupColor2.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(WindowMain.getColorCodeFromNumber(System.Convert.ToString(value))));
        }

        /// <summary>
        /// The binding only works one way; converting back throws NotSupportedException.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
