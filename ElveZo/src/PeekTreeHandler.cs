/*
 * Keeps six branches of a WPF tree view in step with the collections stored on a SettingsProgram
 * object: favourite searches, recent searches, history, transfer paths, transferred files and
 * Wwise objects. SetPeekTree and SetSettings must be called first. FindBranches then locates each
 * branch by its header text and caches it, and most methods call it lazily when their branch field
 * is still null. Each Build method resizes a branch's rows to the collection's count, removing
 * surplus rows from the top and appending fresh TreeItemDelete rows at the bottom, then rewrites
 * the rows in enumeration order. The Add and Wipe methods change the settings collection first,
 * rebuild the branch, and then queue a save through the main window's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using System.IO;
using System.Windows.Input;
using System.Security.Cryptography;
using System.Data.SQLite;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace ElveZo
{
    /// <summary>
    /// Holds only references: the tree and settings are injected through the setters, and the
    /// branch fields are filled in by FindBranches.
    /// </summary>
    public class PeekTreeHandler
    {
        /// <summary>
        /// Top-level tree items cached by FindBranches; each stays null until a top-level item with
        /// the matching header is found.
        /// </summary>
        System.Windows.Controls.TreeViewItem branchFaveSearches;
        System.Windows.Controls.TreeViewItem branchRecentSearches;
        System.Windows.Controls.TreeViewItem branchHistory;
        /// <summary>
        /// First child of the tree's first top-level item, captured in FindBranches.
        /// </summary>
        System.Windows.Controls.TreeViewItem formattedSubItem;
        System.Windows.Controls.TreeViewItem branchRecentTransferedFiles;
        System.Windows.Controls.TreeViewItem branchRecentXferPaths;
        System.Windows.Controls.TreeViewItem branchRecentWwiseObjects;
        System.Windows.Controls.TreeView treePeekTree;
        /// <summary>
        /// Holds the collections the branch rows mirror, the per-branch size limits and expanded
        /// flags, and SaveTreeNodes, which persists them.
        /// </summary>
        SettingsProgram settings;

        public void SetPeekTree(TreeView t)
        {
            treePeekTree = t;
        }

        public void SetSettings(SettingsProgram s)
        {
            settings = s;
        }

        /// <summary>
        /// Clears the rows of four branches but leaves the settings collections untouched, so a
        /// later Build call refills them from settings; the paths and transfers branches are not
        /// cleared here.
        /// </summary>
        public void EmptyPeekTrees()
        {
            // Only the favourites field is tested, on the assumption that FindBranches sets all
            // the branch fields together.
            if (branchFaveSearches == null)
                FindBranches();
            branchRecentSearches.Items.Clear();
            branchFaveSearches.Items.Clear();
            branchHistory.Items.Clear();
            branchRecentWwiseObjects.Items.Clear();
            // Times only the ReadLibs call and logs the elapsed milliseconds at information level.
            DateTime st = DateTime.Now;
            WindowMain.self.ReadLibs();
            TimeSpan sub = DateTime.Now.Subtract(st);
            Utils.LogWrite(LogEventType.Information, string.Format("EmptyPeekTrees----------------{0}", sub.TotalMilliseconds));
        }

        /// <summary>
        /// Each Wipe method clears both the branch rows and the matching settings collection, then
        /// queues a save so the empty state is persisted.
        /// </summary>
        public void WipeAllRecentSearches()
        {
            if (branchRecentSearches == null)
                FindBranches();
            branchRecentSearches.Items.Clear();
            settings.RecentSearches.Clear();
            SaveTreeChanges();
        }

        public void WipeAllFaveSearches()
        {
            if (branchFaveSearches == null)
                FindBranches();
            branchFaveSearches.Items.Clear();
            settings.FaveSearches.Clear();
            SaveTreeChanges();
        }

        public void WipeAllHistory()
        {
            if (branchHistory == null)
                FindBranches();
            branchHistory.Items.Clear();
            settings.HistoryItems.Clear();
            SaveTreeChanges();
        }

        public void WipeAllWwiseObjects()
        {
            if (branchRecentWwiseObjects == null)
                FindBranches();
            // Every stored GUID is passed to deleteWwiseObject before the collection is cleared;
            // clearing first would lose the GUIDs needed for those calls.
            using (Dictionary<string, storedWwiseObjectItem>.Enumerator enumerator = settings.WwiseObjectItems.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    KeyValuePair<string, storedWwiseObjectItem> item = enumerator.Current;
                    WindowMain.self.deleteWwiseObject(item.Value.sGUID);
                }
            }
            branchRecentWwiseObjects.Items.Clear();
            settings.WwiseObjectItems.Clear();
            SaveTreeChanges();
        }

        public void WipeAllPaths()
        {
            if (branchRecentXferPaths == null)
                FindBranches();
            branchRecentXferPaths.Items.Clear();
            settings.RecentXferPaths.Clear();
            SaveTreeChanges();
        }

        public void WipeAllXfers()
        {
            if (branchRecentTransferedFiles == null)
                FindBranches();
            branchRecentTransferedFiles.Items.Clear();
            settings.RecentTransferedFiles.Clear();
            SaveTreeChanges();
        }

        /// <summary>
        /// Returns quietly when no settings have been injected yet.
        /// </summary>
        public void BuildPeekTreeRecentItems()
        {
            if (settings == null)
                return;
            if (branchRecentSearches == null)
                FindBranches();
            // Recent rows show the add icon and hide delete; favourite rows do the reverse, and
            // the prefix makes row names "RecentSearchItems" or "FaveSearchItems".
            BuildPeekTreeGenericItems(branchRecentSearches, settings.RecentSearches, "Recent", Visibility.Visible, Visibility.Collapsed);
        }

        public void BuildPeekTreeFaveItems()
        {
            if (branchFaveSearches == null)
                FindBranches();
            BuildPeekTreeGenericItems(branchFaveSearches, settings.FaveSearches, "Fave", Visibility.Collapsed, Visibility.Visible);
            // Refreshes the favourites counter on the main window after the rows change.
            WindowMain.self.set_treeFavorite_Count();
        }

        /// <summary>
        /// Matches the row count to the collection count, then rewrites rows by position. For
        /// example, 5 rows and 3 searches: the top two rows are removed and rows 0 to 2 are
        /// rewritten. Entries with an empty Header still use up an index, so their row keeps
        /// whatever it showed before.
        /// </summary>
        private void BuildPeekTreeGenericItems(TreeViewItem thisBranch, MruDictionary<string, storedSearchTermItem> lstSearches, string sPrefix, Visibility addVisibility, Visibility removeVisibility)
        {
            while (thisBranch.Items.Count > lstSearches.Count)
                thisBranch.Items.RemoveAt(0);
            while (lstSearches.Count > thisBranch.Items.Count)
            {
                TreeItemDelete tiRow = new TreeItemDelete();
                tiRow.imgTreeAdd.Visibility = addVisibility;
                tiRow.imgTreeTarget.Visibility = Visibility.Collapsed;
                tiRow.btnTreeTransfer.Visibility = Visibility.Collapsed;
                tiRow.imgTreeDelete.Visibility = removeVisibility;
                thisBranch.Items.Add(tiRow);
            }
            int iBranch = 0;
            // The enumerator is disposed by the using block, and the index advances with each
            // entry so that row i mirrors entry i.
            using (Dictionary<string, storedSearchTermItem>.Enumerator enumerator = lstSearches.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    KeyValuePair<string, storedSearchTermItem> item = enumerator.Current;
                    if (item.Value.Header.Length > 0)
                        UpdateSearchTreeItem(thisBranch, lstSearches, item.Key, sPrefix.ToString(), iBranch);
                    ++iBranch;
                }
            }
        }

        /// <summary>
        /// When chkMissing is true, entries whose local file no longer exists are dropped from the
        /// tree and removed from settings. Rows are removed at the current index without advancing
        /// it, so the next entry is written into the row that moves up.
        /// </summary>
        public void BuildPeekTreeHistoryItems(bool chkMissing = false)
        {
            if (settings == null)
                return;
            if (branchHistory == null)
                FindBranches();
            while (branchHistory.Items.Count > settings.HistoryItems.Count)
                branchHistory.Items.RemoveAt(0);
            while (settings.HistoryItems.Count > branchHistory.Items.Count)
            {
                TreeItemDelete tiRow = new TreeItemDelete();
                tiRow.imgTreeAdd.Visibility = Visibility.Collapsed;
                tiRow.imgTreeTarget.Visibility = Visibility.Collapsed;
                tiRow.btnTreeTransfer.Visibility = Visibility.Collapsed;
                branchHistory.Items.Add(tiRow);
            }
            int iBranch = 0;
            List<KeyValuePair<string, storedHistoryItem>> stored = new List<KeyValuePair<string, storedHistoryItem>>();
            using (Dictionary<string, storedHistoryItem>.Enumerator enumerator = settings.HistoryItems.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    KeyValuePair<string, storedHistoryItem> item = enumerator.Current;
                    TreeItemDelete tiRow = branchHistory.Items.GetItemAt(iBranch) as TreeItemDelete;
                    if (chkMissing)
                    {
                        // Folders beginning with "http" are never checked on disk. Local entries
                        // are tested with File.Exists on folder plus backslash plus file name.
                        bool isHttp = item.Value.sFolder.StartsWith("http");
                        bool missingFile = false;
                        if (isHttp)
                            missingFile = false;
                        else
                            missingFile = (!File.Exists(item.Value.sFolder + "\\" + item.Value.sFilename));
                        if (missingFile)
                        {
                            branchHistory.Items.RemoveAt(iBranch);
                            // Missing entries are collected and removed from settings after
                            // enumeration ends, because removing them inside the loop would change
                            // the collection being enumerated.
                            stored.Add(item);
                            continue;
                        }
                    }
                    // Until a search has run, entries whose folder contains "AppData" are hidden
                    // from the tree but stay in settings.
                    if (!WindowMain.self.bSearched && item.Value.sFolder.Contains("AppData"))
                    {
                        branchHistory.Items.RemoveAt(iBranch);
                        continue;
                    }
                    tiRow.label.Text = item.Value.sFilename;
                    tiRow.Name = "HistoryFile";
                    tiRow.sValue = item.Value.sFolder + @"\" + item.Value.sFilename;
                    // URLs are joined without a separator, and local paths with a backslash.
                    // sValue is then set to the same path.
                    if (item.Value.sFolder.StartsWith("http"))
                        tiRow.path = item.Value.sFolder + item.Value.sFilename;
                    else
                        tiRow.path = item.Value.sFolder + @"\" + item.Value.sFilename;
                    tiRow.sValue = tiRow.path;
                    tiRow.ToolTip = tiRow.path;
                    tiRow.label.Width = WindowMain.self.PeekTreeItemWidthValue();
                    tiRow.sKey = item.Key;
                    tiRow.isSoundFile = true;
                    // File names containing "PERF-" get a warm grey label (193,174,163); all
                    // others get a bluish grey (165,171,190).
                    if (item.Value.sFilename.Contains("PERF-"))
                        tiRow.label.Foreground = (Brush)new SolidColorBrush(Color.FromArgb(byte.MaxValue, (byte)193, (byte)174, (byte)163));
                    else
                        tiRow.label.Foreground = (Brush)new SolidColorBrush(Color.FromArgb(byte.MaxValue, (byte)165, (byte)171, (byte)190));
                    ++iBranch;
                }
            }
            foreach (KeyValuePair<string, storedHistoryItem> delete in stored)
            {
                settings.HistoryItems.Remove(delete);
            }

        }



        /// <summary>
        /// Strips history entries whose key contains the app's temp folder or the roaming AppData
        /// path. Only settings change; the History branch keeps its rows until
        /// BuildPeekTreeHistoryItems runs again.
        /// </summary>
        public void RefreshPeekTreeHistoryItemsForTemp()
        {
            string sApp = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).ToString();

            // The keys are copied into an array sized to MaximumCapacity so that entries can be
            // removed without touching a live enumeration. Unused slots remain null and are
            // skipped below.
            string[] keys = new string[settings.HistoryItems.MaximumCapacity];
            settings.HistoryItems.Keys.CopyTo(keys, 0);
            foreach (string key in keys)
            {
                if (key != null)
                {
                    if (key.Contains(WindowMain.self.appDataTemp))
                        settings.HistoryItems.Remove(key);
                    if (key.Contains(sApp))
                        settings.HistoryItems.Remove(key);
                }

            }

        }
        /// <summary>
        /// Same resize-then-fill pattern as the other branches; Wwise rows hide all four action
        /// icons.
        /// </summary>
        public void BuildPeekTreeWwiseItems()
        {
            if (settings == null)
                return;
            if (branchRecentWwiseObjects == null)
                FindBranches();
            while (branchRecentWwiseObjects.Items.Count > settings.WwiseObjectItems.Count)
                branchRecentWwiseObjects.Items.RemoveAt(0);
            while (settings.WwiseObjectItems.Count > branchRecentWwiseObjects.Items.Count)
            {
                TreeItemDelete tiRow = new TreeItemDelete();
                tiRow.imgTreeAdd.Visibility = Visibility.Collapsed;
                tiRow.imgTreeTarget.Visibility = Visibility.Collapsed;
                tiRow.imgTreeDelete.Visibility = Visibility.Collapsed;
                tiRow.btnTreeTransfer.Visibility = Visibility.Collapsed;
                branchRecentWwiseObjects.Items.Add(tiRow);
            }
            int iBranch = 0;
            using (Dictionary<string, storedWwiseObjectItem>.Enumerator enumerator = settings.WwiseObjectItems.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    KeyValuePair<string, storedWwiseObjectItem> item = enumerator.Current;
                    TreeItemDelete tiRow = branchRecentWwiseObjects.Items.GetItemAt(iBranch) as TreeItemDelete;

                    // Rows are removed without advancing iBranch, so the remaining entries fill
                    // the rows that shift up.
                    if (!WindowMain.self.bSearched && item.Value.sFolder.Contains("AppData"))
                    {
                        branchRecentWwiseObjects.Items.RemoveAt(iBranch);
                        continue;
                    }
                    tiRow.label.Text = item.Value.sDisplayName;
                    tiRow.Name = "WwiseObjectItem";
                    tiRow.sValue = item.Value.sFolder + @"\" + item.Value.sFilename;
                    tiRow.path = item.Value.sFolder + @"\" + item.Value.sFilename;
                    // The tooltip has three lines: the source file, the stored folder and file,
                    // and the project name.
                    tiRow.ToolTip = (object)( item.Value.sSrcFile + "\n" + item.Value.sFolder + @"\" + item.Value.sFilename + "\nWwise Project: " + item.Value.sProjectName);
                    tiRow.label.Width = WindowMain.self.PeekTreeItemWidthValue();
                    tiRow.sKey = item.Key;
                    tiRow.isSoundFile = true;
                    if (item.Value.sFilename.Contains("PERF-"))
                        tiRow.label.Foreground = (Brush)new SolidColorBrush(Color.FromArgb(byte.MaxValue, (byte)193, (byte)174, (byte)163));
                    else
                        tiRow.label.Foreground = (Brush)new SolidColorBrush(Color.FromArgb(byte.MaxValue, (byte)165, (byte)171, (byte)190));
                    ++iBranch;
                }

                // In master-recall mode the first row is focused and selected. ContainerFromItem
                // returns null when no container exists for the row yet, and then nothing is
                // selected.
                if (WindowMain.self.m_isMasterRecall && branchRecentWwiseObjects.Items.Count > 0)
                {
                    TreeItemDelete tiRow = branchRecentWwiseObjects.Items.GetItemAt(0) as TreeItemDelete;
                    TreeViewItem tvConfig = branchRecentWwiseObjects.ItemContainerGenerator.ContainerFromItem(tiRow) as TreeViewItem;
                    if (tvConfig != null)
                    {
                        tvConfig.Focus();
                        tvConfig.IsSelected = true;
                    }
                }
            }
        }

        /// <summary>
        /// Transferred-file rows advance the index even for entries with an empty source, so those
        /// rows are left unchanged. AppData sources are hidden until a search has run.
        /// </summary>
        public void BuildPeekTreeXfers()
        {
            if (settings == null)
                return;
            if (branchRecentTransferedFiles == null)
                FindBranches();
            while (branchRecentTransferedFiles.Items.Count > settings.RecentTransferedFiles.Count)
                branchRecentTransferedFiles.Items.RemoveAt(0);
            while (settings.RecentTransferedFiles.Count > branchRecentTransferedFiles.Items.Count)
            {
                TreeItemDelete tiRow = new TreeItemDelete();
                tiRow.imgTreeAdd.Visibility = Visibility.Collapsed;
                tiRow.imgTreeTarget.Visibility = Visibility.Collapsed;
                tiRow.imgTreeDelete.Visibility = Visibility.Collapsed;
                tiRow.btnTreeTransfer.Visibility = Visibility.Collapsed;
                branchRecentTransferedFiles.Items.Add(tiRow);
            }
            int iBranch = 0;
            using (Dictionary<string, storedTransferedFile>.Enumerator enumerator = settings.RecentTransferedFiles.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    KeyValuePair<string, storedTransferedFile> item = enumerator.Current;
                    if (item.Value.sSrcFile.Length > 0)
                    {
                        if (!WindowMain.self.bSearched && item.Value.sSrcFile.Contains("AppData"))
                        {
                            branchRecentTransferedFiles.Items.RemoveAt(iBranch);
                            continue;
                        }
                        TreeItemDelete tiRow = branchRecentTransferedFiles.Items.GetItemAt(iBranch) as TreeItemDelete;
                        tiRow.label.Text = item.Value.sName;
                        tiRow.Name = "RecentTransferedFile";
                        tiRow.sValue = item.Value.sSrcFile;
                        tiRow.ToolTip = (object)item.Value.sSrcFile;
                        tiRow.label.Width = WindowMain.self.PeekTreeItemWidthValue();
                        tiRow.isSoundFile = true;
                        tiRow.path = item.Value.sSrcFile;
                        // The target icon and the two-line tooltip appear only when a destination
                        // is recorded; otherwise the icon is explicitly collapsed, because reused
                        // rows may still show it from an earlier fill.
                        if (item.Value.sDstFile.Length > 0)
                        {
                            tiRow.ToolTip = (object)(item.Value.sSrcFile + "\n" + item.Value.sDstFile);
                            tiRow.imgTreeTarget.Visibility = Visibility.Visible;
                        }
                        else
                            tiRow.imgTreeTarget.Visibility = Visibility.Collapsed;
                        tiRow.sKey = item.Key;
                    }
                    ++iBranch;
                }
            }
        }

        /// <summary>
        /// Path rows hold only a folder; the label is cut by Utils.TruncatePath to 31, while the
        /// tooltip and sValue keep the full folder.
        /// </summary>
        public void BuildPeekTreeTransferPaths()
        {
            if (settings == null)
                return;
            if (branchRecentXferPaths == null)
                FindBranches();
            while (branchRecentXferPaths.Items.Count > settings.RecentXferPaths.Count)
                branchRecentXferPaths.Items.RemoveAt(0);
            while (settings.RecentXferPaths.Count > branchRecentXferPaths.Items.Count)
            {
                TreeItemDelete tiRow = new TreeItemDelete();
                tiRow.imgTreeAdd.Visibility = Visibility.Collapsed;
                tiRow.imgTreeTarget.Visibility = Visibility.Collapsed;
                tiRow.btnTreeTransfer.Visibility = Visibility.Collapsed;
                branchRecentXferPaths.Items.Add(tiRow);
            }
            int iBranch = 0;
            using (Dictionary<string, storedHistoryItem>.Enumerator enumerator = settings.RecentXferPaths.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    KeyValuePair<string, storedHistoryItem> item = enumerator.Current;
                    if (item.Value.sFolder.Length > 0)
                    {
                        TreeItemDelete tiRow = branchRecentXferPaths.Items.GetItemAt(iBranch) as TreeItemDelete;
                        tiRow.label.Text = Utils.TruncatePath(item.Value.sFolder, 31);
                        tiRow.Name = "RecentXferPath";
                        tiRow.sValue = item.Value.sFolder;
                        tiRow.ToolTip = (object)item.Value.sFolder;
                        tiRow.path = item.Value.sFolder + "\\" + item.Value.sFilename;
                        tiRow.label.Width = WindowMain.self.PeekTreeItemWidthValue();
                        tiRow.isSoundFile = true;
                        tiRow.sKey = item.Key;
                    }
                    ++iBranch;
                }
            }
        }

        /// <summary>
        /// Builds a search entry from exactly four field and value slots, so both arrays need at
        /// least four elements. Header is the UTC timestamp, while Date and Time use local time.
        /// </summary>
        public void AddRecentSearchTerms(string[] fields, string[] values, string resultedIds = "")
        {
            if (settings.iPeekTreeMaxRecentSearches == 0)
                return;
            storedSearchTermItem searches = new storedSearchTermItem();
            searches.Header = DateTime.UtcNow.ToString();
            searches.Date = DateTime.Now.ToShortDateString();
            searches.Time = DateTime.Now.ToShortTimeString();
            searches.Fields = fields[0] + '\t' + fields[1] + '\t' + fields[2] + '\t' + fields[3];
            searches.Values = values[0] + '\t' + values[1] + '\t' + values[2] + '\t' + values[3];
            // The values are joined with tabs, so exactly three tabs means all four values were
            // empty, and nothing is stored.
            if (searches.Values.ToLower().CompareTo("\t\t\t") == 0)
                return;
            searches.resultedIds = resultedIds;
            storedSearchTermItem x;
            // An entry with the same key is removed before the add, so the new timestamp and
            // result IDs replace the old ones.
            if (settings.RecentSearches.TryGetValue(searches.Key, out x) && x != null)
                settings.RecentSearches.Remove(searches.Key);
            settings.RecentSearches.Add(searches.Key, searches);

            int id = 0;
            // Only the first ten entries in enumeration order keep their resultedIds; every later
            // entry has them blanked.
            foreach (KeyValuePair<string, storedSearchTermItem> search in settings.RecentSearches)
            {
                if (id >= 10)
                    search.Value.resultedIds = "";
                id++;
            }



            // Resets RecentSearchIndex to 0 before the branch is rebuilt.
            settings.RecentSearchIndex = 0;
            BuildPeekTreeRecentItems();
            SaveTreeChanges();
        }

        /// <summary>
        /// Unlike the array overload, an existing entry with the same key is kept as it is rather
        /// than replaced.
        /// </summary>
        public void AddRecentSearchTerms(storedSearchTermItem itemToAdd)
        {
            if (itemToAdd.Values.ToLower().CompareTo("\t\t\t") == 0 || settings.iPeekTreeMaxRecentSearches == 0)
                return;
            storedSearchTermItem x;
            if (!settings.RecentSearches.TryGetValue(itemToAdd.Key, out x))
                settings.RecentSearches.Add(itemToAdd.Key, itemToAdd);
            BuildPeekTreeRecentItems();
            SaveTreeChanges();
        }

        /// <summary>
        /// Adds a favourite only if its key is new, and skips it when all values are empty or the
        /// favourites limit is zero.
        /// </summary>
        public void AddFaveSearchTerms(storedSearchTermItem itemToAdd)
        {
            if (itemToAdd.Values.ToLower().CompareTo("\t\t\t") == 0 || settings.iPeekTreeMaxFaves == 0)
                return;
            storedSearchTermItem x;
            if (!settings.FaveSearches.TryGetValue(itemToAdd.Key, out x))
                settings.FaveSearches.Add(itemToAdd.Key, itemToAdd);
            BuildPeekTreeFaveItems();
            SaveTreeChanges();
        }

        /// <summary>
        /// Re-adding a known file removes the old entry first so it is stored again, and the
        /// rebuild runs without the missing-file check.
        /// </summary>
        public void AddHistoryItem(string sFN, string sFolder)
        {
            if (sFN.ToString() == "" || settings.iPeekTreeMaxHistory == 0)
                   return;
            storedHistoryItem history = new storedHistoryItem();
            history.sFolder = sFolder.ToString();
            history.sFilename = sFN.ToString();
            storedHistoryItem x;
            if (settings.HistoryItems.TryGetValue(history.Key, out x))
                settings.HistoryItems.Remove(history.Key);
            settings.HistoryItems.Add(history.Key, history);
            BuildPeekTreeHistoryItems();
            SaveTreeChanges();
        }

        /// <summary>
        /// Derives a display name from the file name with dots turned into underscores, then adds
        /// _1, _2 and so on until no key matches. For example, "kick.wav" becomes "kick_wav", or
        /// "kick_wav_1" if that is already taken.
        /// </summary>
        public string GetUnifiedDisplayNameForWwise(string sFN)
        {
            if (sFN == "")
                return "";
            string title = Path.GetFileName(sFN).Replace(".", "_");
            storedWwiseObjectItem tmp;
            int num = 1;
            while (settings.WwiseObjectItems.TryGetValue(title, out tmp))
            {
                title = Path.GetFileName(sFN).Replace(".", "_") + "_" + num.ToString();
                num++;
            }
            return title;
        }


        /// <summary>
        /// True only when WwiseObjectItems already has a key equal to the given name.
        /// </summary>
        public bool IsExistDisplayNameForWwise(string sDisplayName)
        {
            storedWwiseObjectItem tmp;
            if (settings.WwiseObjectItems.TryGetValue(sDisplayName, out tmp))
                return true;
            return false;
        }
        /// <summary>
        /// The display name comes from sSrcFile, not sFN, using the same suffix probing as
        /// GetUnifiedDisplayNameForWwise. An empty sFN aborts before anything is stored.
        /// </summary>
        public void AddWwiseObjectItem(string sSrcFile, string sFN, string sFolder, string sGUID, string sProjectName, string sChildGUID = "")
        {
            if (sFN == "")
                return;

            storedWwiseObjectItem wwisetObjectItem = new storedWwiseObjectItem();
            wwisetObjectItem.sSrcFile = sSrcFile;
            wwisetObjectItem.sFilename = sFN;
            wwisetObjectItem.sFolder = sFolder;
            wwisetObjectItem.sGUID = sGUID;
            wwisetObjectItem.sChildGUID = sChildGUID;
            wwisetObjectItem.sDisplayName = Path.GetFileName(sSrcFile).Replace(".", "_");
            wwisetObjectItem.sProjectName = sProjectName;

            storedWwiseObjectItem tmp;
            int num = 1;
            while (settings.WwiseObjectItems.TryGetValue(wwisetObjectItem.sDisplayName, out tmp))
            {
                wwisetObjectItem.sDisplayName = Path.GetFileName(sSrcFile).Replace(".", "_") + "_" + num.ToString();
                num++;
            }

            // Inserted under the item's Key property, while the uniqueness probe above tests
            // display names against the collection's keys.
            settings.WwiseObjectItems.Add(wwisetObjectItem.Key, wwisetObjectItem);

            BuildPeekTreeWwiseItems();
            SaveTreeChanges();
        }

        public void UpdateWwiseObjectItemPlace(string sDisplayName)
        {
            storedWwiseObjectItem tmp;

            // The value returned in tmp is not used; the method goes on to rebuild and save the
            // branch.
            settings.WwiseObjectItems.TryGetValue2(sDisplayName, out tmp);

            BuildPeekTreeWwiseItems();
            SaveTreeChanges();
        }

        /// <summary>
        /// Updates every entry whose GUID and project name both match. Display name and GUID stay
        /// unchanged. This method does not call FindBranches, so branchRecentWwiseObjects must
        /// already be set.
        /// </summary>
        public void UpdateWwiseObjectItem(string sSrcFile, string sFN, string sFolder,  string sGUID, string sProjectName, string sChildGUID = "")
        {
            if (sFN == "")
                return;
            int iBranch = 0;
            using (Dictionary<string, storedWwiseObjectItem>.Enumerator enumerator = settings.WwiseObjectItems.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    KeyValuePair<string, storedWwiseObjectItem> item = enumerator.Current;
                    if (item.Value.sGUID.Equals(sGUID) && item.Value.sProjectName.Equals(sProjectName))
                    {

                        if (!WindowMain.self.bSearched && item.Value.sFolder.Contains("AppData"))
                        {
                            // This path removes the row and does not advance iBranch.
                            branchRecentWwiseObjects.Items.RemoveAt(iBranch);

                        }
                        else
                        {

                            TreeItemDelete tiRow = branchRecentWwiseObjects.Items.GetItemAt(iBranch) as TreeItemDelete;
                            item.Value.sSrcFile = sSrcFile;
                            item.Value.sFilename = sFN;
                            item.Value.sFolder = sFolder;
                            item.Value.sChildGUID = sChildGUID;
                            item.Value.sProjectName = sProjectName;

                            tiRow.label.Text = item.Value.sDisplayName;
                            tiRow.Name = "WwiseObjectItem";
                            tiRow.sValue = item.Value.sFolder + @"\" + item.Value.sFilename;
                            tiRow.path = item.Value.sFolder + @"\" + item.Value.sFilename;
                            tiRow.ToolTip = (object)(item.Value.sSrcFile + "\n" + item.Value.sFolder + @"\" + item.Value.sFilename + "\nWwise Project: " + item.Value.sProjectName);
                            tiRow.label.Width = WindowMain.self.PeekTreeItemWidthValue();
                            tiRow.sKey = item.Key;
                            tiRow.isSoundFile = true;
                            ++iBranch;
                        }
                    }
                }
            }
            // The full rebuild re-syncs every row with the collection after the in-place edits.
            BuildPeekTreeWwiseItems();
            SaveTreeChanges();
        }

        public void AddXferItem(string sSrcFn, string sDstFn, string sName, string sRgn)
        {
            // A source under AppData is replaced by the destination, and the destination is
            // blanked, so the entry records only the output file.
            if (sSrcFn.Contains("AppData"))
            {
                sSrcFn = sDstFn;
                sDstFn = "";
            }
            if ((sSrcFn == "") || (settings.iPeekTreeMaxRecentTransferedFiles == 0))
                return;
            storedTransferedFile xfer = new storedTransferedFile();
           if(!WindowMain.self.IsExtracted && !WindowMain.self.IsReversed)
            {
                xfer.sSrcFile = sSrcFn.ToString();
                // A source that is neither encrypted nor has an extension is treated as a folder.
                // For example, "C:\Lib\Hits" with name "boom" and destination "D:\out\boom.wav"
                // becomes "C:\Lib\Hits\boom.wav".
                if (!Encryption.IsEncrypt(sSrcFn) && !Path.HasExtension(xfer.sSrcFile))
                    xfer.sSrcFile = Path.Combine(xfer.sSrcFile, sName) + Path.GetExtension(sDstFn);
            }
            else
                xfer.sSrcFile = sDstFn.ToString();

            xfer.sDstFile = sDstFn.ToString();
            xfer.sName = sName.ToString();
            xfer.sRgn = sRgn.ToString();
            storedTransferedFile itemTmp;
            // An existing key is not replaced, but the branch is still rebuilt and saved.
            if (!settings.RecentTransferedFiles.TryGetValue(xfer.Key, out itemTmp))
                settings.RecentTransferedFiles.Add(xfer.Key, xfer);
                   BuildPeekTreeXfers();
            SaveTreeChanges();
        }

        /// <summary>
        /// Stores only a folder, keyed by storedHistoryItem.Key, and keeps any existing entry with
        /// that key.
        /// </summary>
        public void AddXferPathItem(string sFolder)
        {
            if ((sFolder.ToString() == "") || (settings.iPeekTreeMaxRecentXferPaths == 0))
                return;
            storedHistoryItem tmp = new storedHistoryItem();
            tmp.sFolder = sFolder.ToString();
            storedHistoryItem itemTmp;
            if (!settings.RecentXferPaths.TryGetValue(tmp.Key, out itemTmp))
                settings.RecentXferPaths.Add(tmp.Key, tmp);
            BuildPeekTreeTransferPaths();
            SaveTreeChanges();
        }
        /// <summary>
        /// Returns without effect if no tree has been set. Otherwise it expects the first top-level
        /// item to be a TreeViewItem with at least one child.
        /// </summary>
        public void FindBranches()
        {
            if (treePeekTree == null)
                return;
            TreeViewItem tvItem = treePeekTree.Items.GetItemAt(0) as TreeViewItem;
            formattedSubItem = tvItem.Items.GetItemAt(0) as TreeViewItem;

            for (int iBranch = 0; iBranch < treePeekTree.Items.Count; iBranch++)
            {
                TreeViewItem treeBranch = treePeekTree.Items.GetItemAt(iBranch) as TreeViewItem;
                if (treeBranch == null)
                    continue;
                // Headers must match these strings exactly. A branch whose header differs leaves
                // its field null, and methods using it will fail on that null.
                switch (treeBranch.Header.ToString())
                {
                    case "Favorite Searches":
                        branchFaveSearches = treePeekTree.Items.GetItemAt(iBranch) as TreeViewItem;
                        treeBranch.IsExpanded = settings.treeFavoriteSearchesExpanded;
                        break;
                    case "Recent Searches":
                        branchRecentSearches = treePeekTree.Items.GetItemAt(iBranch) as TreeViewItem;
                        treeBranch.IsExpanded = settings.treeRecentSearchesExpanded;
                        break;
                    case "Paths":
                        branchRecentXferPaths = treePeekTree.Items.GetItemAt(iBranch) as TreeViewItem;
                        treeBranch.IsExpanded = settings.treePathsExpanded;
                        break;
                    case "History":
                        branchHistory = treePeekTree.Items.GetItemAt(iBranch) as TreeViewItem;
                        treeBranch.IsExpanded = settings.treeHistoryExpanded;
                        break;
                    case "X-fers":
                        branchRecentTransferedFiles = treePeekTree.Items.GetItemAt(iBranch) as TreeViewItem;
                        treeBranch.IsExpanded = settings.treeXfersExpanded;
                        break;
                    case "Wwise":
                        branchRecentWwiseObjects = treePeekTree.Items.GetItemAt(iBranch) as TreeViewItem;
                        treeBranch.IsExpanded = settings.treeWwiseExpanded;
                        break;
                }
            }
            // The main window's treeHistory expansion is set to the same saved flag as the History
            // branch.
            if (settings.treeHistoryExpanded)
                WindowMain.self.treeHistory.IsExpanded = true;
            else
                WindowMain.self.treeHistory.IsExpanded = false;
        }

        /// <summary>
        /// Queues SaveTreeNodes on the main window's dispatcher, so it runs after the current UI
        /// work; several changes in a row queue several saves.
        /// </summary>
        private void SaveTreeChanges()
        {
            WindowMain.self.Dispatcher.BeginInvoke(
               (Action)(() => settings.SaveTreeNodes()));
        }
        /// <summary>
        /// The tooltip lists "field:value" pairs for non-empty values, joined by spaces. For
        /// example, fields "Name\tTag\tA\tB" with values "kick\t\t\tdrum" give "Name:kick B:drum".
        /// Both strings need four tab-separated parts.
        /// </summary>
        private void UpdateSearchTreeItem(TreeViewItem tvItem, MruDictionary<string, storedSearchTermItem> lstItems, string key, string sNamePrefix, int iIndex)
        {
            string txtTooltip = "";
            if (lstItems[key].Header.Length > 0)
            {
                string[] fields = lstItems[key].Fields.Split('\t');
                string[] values = lstItems[key].Values.Split('\t');
                for (int iField = 0; iField < 4; iField++)
                {
                    if (values[iField].Length > 0)
                        txtTooltip = txtTooltip.ToString() + ' ' + fields[iField].ToString() + ':' + values[iField].ToString();
                    txtTooltip = txtTooltip.Trim();
                }
            }
            TreeItemDelete tiRow = tvItem.Items.GetItemAt(iIndex) as TreeItemDelete;
            tiRow.Name = sNamePrefix.ToString() + "SearchItems";
            // The label shows the values with tabs turned into spaces and only the outer
            // whitespace trimmed, so empty middle slots leave runs of spaces.
            tiRow.label.Text = lstItems[key].Values.Replace('\t', ' ').ToString().Trim();
            tiRow.label.Width = WindowMain.self.PeekTreeItemWidthValue();
            tiRow.ToolTip = (object)txtTooltip.ToString();
            tiRow.sKey = key;
        }
    }
}
