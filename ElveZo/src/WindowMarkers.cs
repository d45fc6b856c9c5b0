/*
 * Keeps a marker list, the DataTable dtMarker shown in dgdMarker, in step with the cue, region and
 * loop controls drawn on WindowMain.self.grdWaveform, which are matched to rows by an integer
 * Identifier (-1 marks the sync row). DisplayMarkers fills the table from
 * MyWaveForm.Instance.ListCue and Refresh re-sorts it by Position; the Add, Remove and Set methods
 * change single rows, and SaveMarkerData writes the rows back into the sound file. Cell edits are
 * read back from the grid, move the matching control and shorten labels to fit the pixel room
 * before the next marker. Positions are stored as text and mapped to pixels as seconds / length ×
 * (timeline width − 1).
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ElveZo
{
    public partial class WindowMarkers
    {
        /// <summary>
        /// Next Identifier to hand out. DisplayMarkers resets it to 0 and numbers the loaded cues
        /// 0, 1, 2… in ListCue order; AddCue, AddPlayback and AddLoopRegion take the current value
        /// and then increment it. Being static, it is shared by every instance of this class.
        /// </summary>
        public static int uniNum = 0;
        public bool bFocus;
        /// <summary>
        /// Backing table of the grid, built by CreateMarkerList. Its column order (ImageIdx, _Type,
        /// Name, Position, Duration, Identifier) is relied on by the ItemArray.GetValue(2…5) reads
        /// below. Position and Duration hold text in ConvertTimeToString form, with a Duration of
        /// "--" meaning zero. Several methods replace the whole table, so a reference to an old
        /// table goes stale.
        /// </summary>
        public DataTable dtMarker;
        /// <summary>
        /// Index of the first marker control in grdWaveform.Children; every scan over the markers
        /// starts here, so children before it are never treated as markers.
        /// </summary>
        public int nBaseObjCnt;

        public int pressedBtnType = -1;

        /// <summary>
        /// Position text captured when a Position cell starts editing, put back when the edit ends
        /// with text ConvertStringToTime can't read.
        /// </summary>
        private string strOldValue = "";
        /// <summary>
        /// Set by DisplayMarkers: false while it rebuilds the table, true once a sync row from the
        /// file's nonzero syncpoint has been added.
        /// </summary>
        public bool syncExists;

        /// <summary>
        /// One 24-byte cue point as six raw 4-byte fields with no padding between them (Pack = 1);
        /// SaveMarkerData writes records with the same six fields in the same order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct CuePointTag
        {
            public fixed byte dwIdentifier[4];
            public fixed byte dwPosition[4];
            public fixed byte fccChunk[4];
            public fixed byte dwChunkStart[4];
            public fixed byte dwBlockStart[4];
            public fixed byte dwSampleOffset[4];
        }

        #region DATAGRID EVENT

        /// <summary>
        /// Runs as a grid cell enters edit mode. Column 0 is left alone; the sync row (Identifier
        /// -1) may not be renamed in column 2, so that edit is cancelled with a message; a Position
        /// edit (column 3) remembers the current text for CellEditEnding; and the text box content
        /// is selected so typing replaces it. WindowMain.self.bFocus stays true until
        /// CellEditEnding clears it.
        /// </summary>
        public void dgdMarker_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            WindowMain.self.bFocus = true;
            var dtView = e.Row.Item as DataRowView;
            var row_index = e.Row.GetIndex();
            var col_idx = e.Column.DisplayIndex;
            var identifier = 0;

            if (col_idx == 0) return;

            // The table row is taken at the grid's row index, which matches as long as the grid
            // shows dtMarker's rows in their table order, as it does after Refresh.
            identifier = Convert.ToInt32(dtMarker.Rows[row_index]["Identifier"]);
            var cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, row_index, col_idx);

            if (identifier == -1 && col_idx == 2)
            {
                cell.IsEditing = false;
                WindowMain.self.SetMark("Not Allowed for SYNC Point");
                return;
            }

            // The cell is in edit mode here, so its content is the editing TextBox rather than the
            // display TextBlock.
            var txt = (TextBox)cell.Content;
            if (col_idx == 3) strOldValue = txt.Text;
            txt.SelectAll();
        }

        /// <summary>
        /// Applies a finished cell edit to the waveform. A Position that can't be parsed is rolled
        /// back with a beep; otherwise the row's Identifier picks the target: the sync row only
        /// moves mrkSync, a Name edit (column 2) relabels the matching control, and a Position or
        /// Duration edit (columns 3 and 4) moves it and relabels it and its neighbours. The event
        /// is raised before the grid commits the edit, which is why new values are read from the
        /// editing TextBox.
        /// </summary>
        public void dgdMarker_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            WindowMain.self.bFocus = false;
            var dtView = e.Row.Item as DataRowView;
            var row_index = e.Row.GetIndex();
            var col_idx = e.Column.DisplayIndex;
            var identifier = 0;

            // GetIndex gives -1 for a row that is no longer in the grid; nothing is applied then.
            if (row_index == -1) return;

            DataGridCell cell;
            TextBlock txt;

            //check if position is valid 
            if (col_idx == 3)
            {
                cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, row_index, 3);
                var txt1 = (TextBox)cell.Content;
                // ConvertStringToTime returns -1 when any field isn't an integer, e.g.
                // "01:2x:000"; well-formed text and "--" pass this check.
                if (ConvertStringToTime(txt1.Text) == -1)
                {
                    dtMarker.Rows[row_index].ItemArray.SetValue(strOldValue, col_idx);
                    // The editing text box gets the old text back, so that is what the edit commits.
                    txt1.Text = strOldValue;
                    dtMarker.AcceptChanges();
                    // The beep and message are queued on the dispatcher rather than shown here, so
                    // they run after this edit-ending handler has returned.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                    {
                        SystemSounds.Beep.Play();
                        WindowMain.self.SetMark("Use Numeric Chars. Only!");
                    }));
                    return;
                }
            }

            // The Identifier column (5) is never edited, so its cell still holds a TextBlock with
            // the row's number.
            cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, row_index, 5);
            txt = (TextBlock)cell.Content;
            identifier = int.Parse(txt.Text);
            // A sync row has no cue, region or loop control; only a Position edit moves it,
            // through setSyncPoint.
            if (identifier == -1)
            {
                setSyncPoint(row_index, col_idx);

                return;
            }

            var list = new List<UIElement>();
            var strNameTag = "";
            // Renaming: the name cell is still the editing TextBox, so changeMarkerName is called
            // with bedited true, which measures the room with GetBetweenDistanceInGrid from the
            // row's own cells. Only the first control whose identifier matches is relabelled, and
            // the scan stops there.
            if (col_idx == 2)
            {
                var cell1 = DataGridHelper.GetCell(WindowMain.self.dgdMarker, row_index, 2);
                var tbx1 = (TextBox)cell1.Content;
                strNameTag = tbx1.Text;
                for (var i = WindowMain.self.windowMarkers.nBaseObjCnt; i < WindowMain.self.grdWaveform.Children.Count; ++i)
                {
                    var m1 = WindowMain.self.grdWaveform.Children[i];
                    var cueMarker = m1 as CueMarker;
                    var rgnMarker = m1 as RegionMarker;
                    var loopMarker = m1 as LoopMarker;
                    if (cueMarker != null)
                    {
                        if (cueMarker.identifier == identifier)
                        {
                            changeMarkerName(cueMarker, row_index, col_idx, true);
                            break;
                        }
                    }
                    else if (rgnMarker != null)
                    {
                        if (rgnMarker.identifier == identifier)
                        {
                            changeMarkerName(rgnMarker, row_index, col_idx, true);
                            break;
                        }
                    }
                    else if (loopMarker != null)
                    {
                        if (loopMarker.identifier == identifier)
                        {
                            changeMarkerName(loopMarker, row_index, col_idx, true);
                            break;
                        }
                    }
                }
            }

            // Moving: a cue follows both Position and Duration edits, a region or loop only
            // Position edits. After the move its label is redone with bedited false, because the
            // name cell shows a TextBlock; the row above (row_index − 1) is relabelled too, since
            // its room to the right may now end at the moved marker, and so is prevIdx, the row
            // listed just before the nearest marker at or after the new position.
            if (col_idx == 3 || col_idx == 4)
            {
                for (var i = WindowMain.self.windowMarkers.nBaseObjCnt; i < WindowMain.self.grdWaveform.Children.Count; ++i)
                {
                    var m1 = WindowMain.self.grdWaveform.Children[i];
                    var cueMarker = m1 as CueMarker;
                    var rgnMarker = m1 as RegionMarker;
                    var loopMarker = m1 as LoopMarker;
                    if (cueMarker != null)
                    {
                        if (identifier == cueMarker.identifier)
                        {
                            setCueMarker(cueMarker, row_index, col_idx);
                            var prevIdx = changeMarkerName(cueMarker, row_index, col_idx, false);
                            // Row 0 has no row above it, so only rows from 1 on relabel their
                            // predecessor.
                            if (row_index > 0)
                            {
                                UIElement marker = getMarkerWithRowIndex(row_index - 1);
                                changeMarkerName(marker, row_index - 1, col_idx, false);
                            }

                            // prevIdx is -1 when no nearer neighbour was found and 0 when the
                            // neighbour is row 1; this test skips both.
                            if (prevIdx > 0)
                            {
                                UIElement marker = getMarkerWithRowIndex(prevIdx);
                                changeMarkerName(marker, prevIdx, col_idx, false);
                            }

                            break;
                        }
                    }
                    else if (rgnMarker != null)
                    {
                        if (identifier == rgnMarker.identifier)
                        {
                            // A Duration edit on a region leaves both of its controls where they
                            // are.
                            if (col_idx == 3)
                            {
                                setRgnMarker(rgnMarker, row_index, col_idx);
                                var prevIdx = changeMarkerName(rgnMarker, row_index, col_idx, false);
                                if (row_index > 0)
                                {
                                    UIElement marker = getMarkerWithRowIndex(row_index - 1);
                                    changeMarkerName(marker, row_index - 1, col_idx, false);
                                }

                                if (prevIdx > 0)
                                {
                                    UIElement marker = getMarkerWithRowIndex(prevIdx);
                                    changeMarkerName(marker, prevIdx, col_idx, false);
                                }

                                break;
                            }
                        }
                    }
                    else if (loopMarker != null)
                    {
                        if (identifier == loopMarker.identifier)
                        {
                            if (col_idx == 3)
                            {
                                setLoopMarker(loopMarker, row_index, col_idx);
                                var prevIdx = changeMarkerName(loopMarker, row_index, col_idx, false);
                                if (row_index > 0)
                                {
                                    UIElement marker = getMarkerWithRowIndex(row_index - 1);
                                    changeMarkerName(marker, row_index - 1, col_idx, false);
                                }

                                // For a loop the prevIdx row is skipped when it is -1 or is the
                                // row above, which has just been relabelled.
                                if (prevIdx < 0 || row_index - 1 == prevIdx)
                                {
                                }
                                else
                                {
                                    UIElement marker = getMarkerWithRowIndex(prevIdx);
                                    changeMarkerName(marker, prevIdx, col_idx, false);
                                }

                                break;
                            }
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Maps a grid row to its waveform control: reads the Identifier from the row's column-5
        /// cell, then returns the first cue, region or loop control at or after nBaseObjCnt with
        /// that identifier. When none matches it returns null, and changeMarkerName then changes no
        /// label.
        /// </summary>
        private UIElement getMarkerWithRowIndex(int idx)
        {
            var cueMarker = (CueMarker)null;
            var rgnMarker = (RegionMarker)null;
            var loopMarker = (LoopMarker)null;
            UIElement marker;

            var cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, idx, 5);
            var tb = (TextBlock)cell.Content;
            var id = int.Parse(tb.Text);
            for (var i = WindowMain.self.windowMarkers.nBaseObjCnt; i < WindowMain.self.grdWaveform.Children.Count; ++i)
            {
                marker = WindowMain.self.grdWaveform.Children[i];
                cueMarker = marker as CueMarker;
                rgnMarker = marker as RegionMarker;
                loopMarker = marker as LoopMarker;
                if (cueMarker != null)
                {
                    if (cueMarker.identifier == id) return cueMarker;
                }
                else if (rgnMarker != null)
                {
                    if (rgnMarker.identifier == id) return rgnMarker;
                }
                else if (loopMarker != null)
                {
                    if (loopMarker.identifier == id) return loopMarker;
                }
            }

            marker = null;
            return marker;
        }

        /// <summary>
        /// Sets a marker's tooltip to the full name from column 2 and its label to a name shortened
        /// with "..." so it fits the room up to the next marker. While editing, bedited is true and
        /// the cell holds a TextBox; otherwise it holds a TextBlock. Returns the neighbour row
        /// index found by GetBetweenDistanceToNearest, or -1 when bedited is true.
        /// </summary>
        private int changeMarkerName(UIElement marker, int idx, int col, bool bedited)
        {
            var cueMarker = marker as CueMarker;
            var rgnMarker = marker as RegionMarker;
            var loopMarker = marker as LoopMarker;
            var prevIdx = -1;

            DataGridCell cell;
            TextBox txt;
            TextBlock txt1;
            var strNameTag = "";

            // Column 2 holds the Name; whether its content is a TextBox or a TextBlock depends on
            // that cell being in edit mode, which the caller states through bedited.
            cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, idx, 2);
            if (bedited)
            {
                txt = (TextBox)cell.Content;
                strNameTag = txt.Text;
            }
            else
            {
                txt1 = (TextBlock)cell.Content;
                strNameTag = txt1.Text;
            }

            double strNameIndent;
            double betweenDistance = 0;
            var prevResult = new List<double>();
            var cnt = 0;

            // The three branches differ only in the marker type. The tooltip always gets the full
            // name before the label text is shortened.
            if (cueMarker != null)
            {
                strNameIndent = MeasureString(cueMarker, strNameTag);
                cueMarker.SetToolTip(strNameTag);
                if (bedited)
                    betweenDistance = GetBetweenDistanceInGrid(cueMarker.identifier, idx);
                else
                {
                    prevResult = GetBetweenDistanceToNearest(cueMarker.identifier, idx);
                    betweenDistance = prevResult[0];
                    prevIdx = (int)prevResult[1];
                }

                // Shortening keeps as many characters as the average character width allows, less
                // three for "...". Example: a 12-character name measuring 84 px with 50 px of room
                // gives 7 px per character and cnt 7, so "Introduction" becomes "Intr..."; with 20
                // px of room cnt is 2 and the label is just "...".
                if (strNameIndent > betweenDistance)
                {
                    var ratio = strNameIndent / strNameTag.Length;
                    cnt = (int)(betweenDistance / ratio);
                    if (cnt > 3)
                        strNameTag = strNameTag.Substring(0, cnt - 3) + "...";
                    else
                        strNameTag = "...";
                }

                cueMarker.SetLableName(strNameTag);
            }
            else if (rgnMarker != null)
            {
                strNameIndent = MeasureString(rgnMarker, strNameTag);
                rgnMarker.SetToolTip(strNameTag);
                if (bedited)
                    betweenDistance = GetBetweenDistanceInGrid(rgnMarker.identifier, idx);
                else
                {
                    prevResult = GetBetweenDistanceToNearest(rgnMarker.identifier, idx);
                    betweenDistance = prevResult[0];
                    prevIdx = (int)prevResult[1];
                }

                if (strNameIndent > betweenDistance)
                {
                    var ratio = strNameIndent / strNameTag.Length;
                    cnt = (int)(betweenDistance / ratio);
                    if (cnt > 3)
                        strNameTag = strNameTag.Substring(0, cnt - 3) + "...";
                    else
                        strNameTag = "...";
                }

                rgnMarker.SetLableName(strNameTag);
            }
            else if (loopMarker != null)
            {
                strNameIndent = MeasureString(loopMarker, strNameTag);
                loopMarker.SetToolTip(strNameTag);
                if (bedited)
                {
                    betweenDistance = GetBetweenDistanceInGrid(loopMarker.identifier, idx);
                }
                else
                {
                    prevResult = GetBetweenDistanceToNearest(loopMarker.identifier, idx);
                    betweenDistance = prevResult[0];
                    prevIdx = (int)prevResult[1];
                }

                if (strNameIndent > betweenDistance)
                {
                    var ratio = strNameIndent / strNameTag.Length;
                    cnt = (int)(betweenDistance / ratio);
                    if (cnt > 3)
                        strNameTag = strNameTag.Substring(0, cnt - 3) + "...";
                    else
                        strNameTag = "...";
                }

                loopMarker.SetLableName(strNameTag);
            }

            return prevIdx;
        }

        /// <summary>
        /// Moves the sync marker to the time typed in the Position cell, still the editing TextBox.
        /// The time maps to x = round(seconds × (timeline width − 1) / ChannelLength) over the
        /// whole file, and the left margin is that x minus 12. Example: 30 s in a 120 s file on an
        /// 801-pixel timeline gives x 200 and a margin of 188. Edits to other columns change
        /// nothing.
        /// </summary>
        private void setSyncPoint(int idx, int col)
        {
            var point = WindowMain.self.mrkSync.Width;

            if (col == 3)
            {
                var cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, idx, 3);
                var txt = (TextBox)cell.Content;
                var position = ConvertStringToTime(txt.Text);
                var width = WindowMain.self.waveformTimeline.ActualWidth - 1;
                var pos = (long)Math.Round(position * width / MyWaveForm.Instance.ChannelLength);
                WindowMain.self.mrkSync.Margin = new Thickness(pos - 12, 0, 0, 0);
            }
        }

        /// <summary>
        /// Places a cue control from the row's cells: column 2 sets its label and tooltip, column 3
        /// its x as seconds / ChannelLength × (timeline width − 1) over the whole file, e.g. 45 s
        /// of 120 s on an 801-pixel timeline is x 300. The cells are cast to TextBox, so this
        /// expects the cell to be still in edit mode.
        /// </summary>
        private void setCueMarker(CueMarker cueMarker, int idx, int col)
        {
            if (cueMarker != null)
            {
                DataGridCell cell;
                TextBox txt;
                if (col == 2)
                {
                    cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, idx, 2);
                    txt = (TextBox)cell.Content;
                    cueMarker.SetLableName(txt.Text);
                    cueMarker.SetToolTip(txt.Text);
                }
                else if (col == 3)
                {
                    cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, idx, 3);
                    txt = (TextBox)cell.Content;
                    var position = ConvertStringToTime(txt.Text);
                    var width = WindowMain.self.waveformTimeline.ActualWidth - 1;
                    var pos = position / MyWaveForm.Instance.ChannelLength * width;
                    cueMarker.SetPos(pos);
                }
            }
        }

        /// <summary>
        /// Places both halves of a region: the start control at the new Position and its pair from
        /// GetPair at Position + Duration, both scaled like setCueMarker. Duration comes from the
        /// column-4 TextBlock, which is not in edit; "--" counts as 0 and puts the end on the
        /// start. Example: 30 s + 15 s in a 120 s file on an 801-pixel timeline puts the halves at
        /// x 200 and 300.
        /// </summary>
        private void setRgnMarker(RegionMarker rgnMarker, int idx, int col)
        {
            if (rgnMarker != null)
            {
                DataGridCell cell;
                TextBox txt;
                if (col == 2)
                {
                    cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, idx, 2);
                    txt = (TextBox)cell.Content;
                    rgnMarker.SetLableName(txt.Text);
                    rgnMarker.SetToolTip(txt.Text);
                }
                else if (col == 3)
                {
                    cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, idx, 3);
                    txt = (TextBox)cell.Content;
                    var position = ConvertStringToTime(txt.Text);
                    cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, idx, 4);
                    var txt1 = (TextBlock)cell.Content;
                    var duration = ConvertStringToTime(txt1.Text);
                    var width = WindowMain.self.waveformTimeline.ActualWidth - 1;
                    var pos = position / MyWaveForm.Instance.ChannelLength * width;
                    var dur = duration / MyWaveForm.Instance.ChannelLength * width;
                    rgnMarker.SetPos(pos, false);
                    var rgnMarker2 = rgnMarker.GetPair();
                    rgnMarker2.SetPos(pos + dur, false);
                }
            }
        }

        /// <summary>
        /// Same as setRgnMarker, for a loop control and its paired end control.
        /// </summary>
        private void setLoopMarker(LoopMarker loopMarker, int idx, int col)
        {
            if (loopMarker != null)
            {
                DataGridCell cell;
                TextBox txt;
                if (col == 2)
                {
                    cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, idx, 2);
                    txt = (TextBox)cell.Content;
                    loopMarker.SetLableName(txt.Text);
                    loopMarker.SetToolTip(txt.Text);
                }
                else if (col == 3)
                {
                    cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, idx, 3);
                    txt = (TextBox)cell.Content;
                    var position = ConvertStringToTime(txt.Text);
                    cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, idx, 4);
                    var txt1 = (TextBlock)cell.Content;
                    var duration = ConvertStringToTime(txt1.Text);
                    var width = WindowMain.self.waveformTimeline.ActualWidth - 1;
                    var pos = position / MyWaveForm.Instance.ChannelLength * width;
                    var dur = duration / MyWaveForm.Instance.ChannelLength * width;
                    loopMarker.SetPos(pos, false);
                    var loopMarker2 = loopMarker.GetPair();
                    loopMarker2.SetPos(pos + dur, false);
                }
            }
        }

        /// <summary>
        /// Gives the grid a new empty table. A Binding with no path binds ItemsSource to the
        /// DataContext itself, so setting DataContext and then this binding is what attaches the
        /// new table to the grid.
        /// </summary>
        public void ClearMarkers()
        {
            dtMarker = CreateMarkerList();
            WindowMain.self.dgdMarker.DataContext = dtMarker;
            var binding = new Binding();
            WindowMain.self.dgdMarker.SetBinding(ItemsControl.ItemsSourceProperty, binding);
            dtMarker.AcceptChanges();
        }

        /// <summary>
        /// Drops every row except the sync row (Identifier -1). Rows are collected first and
        /// removed afterwards, so no row is removed from the collection while it is being read.
        /// </summary>
        public void ClearMarkersBesideSync()
        {
            var identifier = 0;
            var deleteList = new List<DataRow>();
            for (var i = dtMarker.Rows.Count - 1; i >= 0; i--)
            {
                identifier = Convert.ToInt32(dtMarker.Rows[i]["Identifier"]);
                if (identifier != -1)
                    deleteList.Add(dtMarker.Rows[i]);
            }

            foreach (var row in deleteList) dtMarker.Rows.Remove(row);

            dtMarker.AcceptChanges();
        }

        /// <summary>
        /// Rebuilds the table from the loaded sound: one row per ListCue entry plus a Sync row when
        /// the file info has a nonzero syncpoint, then sorts the rows, sizes region and loop bars
        /// and shortens labels. It does nothing on tabs other than 0, 1 and 4 or while the grid is
        /// hidden, yet uniNum is reset before those checks. Identifiers restart at 0, so numbers
        /// held from before the rebuild no longer name the same rows.
        /// </summary>
        public void DisplayMarkers()
        {
            uniNum = 0;
            if (WindowMain.self.TabState != 0
                && WindowMain.self.TabState != 1
                && WindowMain.self.TabState != 4) return;

            if (WindowMain.self.dgdMarker.Visibility != Visibility.Visible) return;

            var txtInfo = (TextBlock)WindowMain.self.tabMarker.FindName("txtInfo");
            txtInfo.Visibility = Visibility.Hidden;

            // A fresh table replaces the old one, and CanUserAddRows false keeps the grid from
            // showing a blank new-item row.
            dtMarker = CreateMarkerList();
            WindowMain.self.dgdMarker.CanUserAddRows = false;
            WindowMain.self.dgdMarker.DataContext = dtMarker;
            var binding = new Binding();
            WindowMain.self.dgdMarker.SetBinding(ItemsControl.ItemsSourceProperty, binding);
            WindowMain.self.dgdMarker.Items.Refresh();
            syncExists = false;
            var sel = WindowMain.self.GetFileInfo();
            // With no file info the grid stays empty and Refresh and ResizingMarkersContent are
            // not reached.
            if (sel == null) return;
            if (WindowMain.self.TabState != 0) sel.channels = MyWaveForm.Instance.ChannelNumber;

            // When sFolder is empty no rows are made, but the empty table is still sorted and the
            // labels resized.
            if (sel.sFolder.Length != 0)
            {
                long syncPos = 0;

                if (MyWaveForm.Instance.ListCue != null)
                {
                    var markCount = MyWaveForm.Instance.ListCue.Count;
                    for (var i = 0; i < markCount; ++i)
                    {
                        var row = dtMarker.NewRow();
                        var cue = MyWaveForm.Instance.ListCue[i];
                        // Kind of row: LoopType 1 makes a Loop, the only kind that sets ImageIdx;
                        // otherwise a cue with no SampleCount is a CUE and one with samples is a
                        // Region.
                        if (cue.LoopType == 1)
                        {
                            row["_Type"] = "Loop";
                            row["ImageIdx"] = "Loop";
                        }
                        else
                            row["_Type"] = cue.SampleCount == 0 ? "CUE" : "Region";
                        var strName = "";
                        // The name is the text before the first "||"; when "||" is missing or
                        // stands at index 0, the whole text is kept.
                        var posAnchor = cue.Text.IndexOf("||");
                        strName = cue.Text;
                        if (posAnchor > 0)
                        {
                            strName = cue.Text.Substring(0, posAnchor);
                        }

                        row["Name"] = strName;
                        if (row["_Type"] == "CUE" && cue.SamplePosition == 0 && cue.SampleOffset > 0)
                            cue.SamplePosition = cue.SampleOffset;
                        // Frames become seconds as SamplePosition / TotalSampleCount ×
                        // ChannelLength × ChannelNumber. Example: TotalSampleCount 2,646,000,
                        // ChannelLength 30 and two channels give 1/44,100 s per frame, so
                        // SamplePosition 88,200 becomes 2.0 s and the text "00:02:000".
                        var pos = cue.SamplePosition /
                                  (double)MyWaveForm.Instance.TotalSampleCount *
                                  MyWaveForm.Instance.ChannelLength *
                                  MyWaveForm.Instance.ChannelNumber;
                        row["Position"] = ConvertTimeToString(Math.Round(pos, 3), false);

                        // Duration is the end time minus the start, each rounded to milliseconds;
                        // a cue with SampleCount 0 gives 0 and so shows "--".
                        var dur = (cue.SamplePosition + cue.SampleCount) /
                            (double)MyWaveForm.Instance.TotalSampleCount *
                            MyWaveForm.Instance.ChannelLength *
                            MyWaveForm.Instance.ChannelNumber;
                        row["Duration"] = ConvertTimeToString(Math.Round(dur - pos, 3), true);
                        // Each cue gets the current uniNum both in its row and through
                        // WindowMain.SetIdentifier with its ListCue index, so numbers run 0, 1, 2…
                        // in ListCue order.
                        row["Identifier"] = uniNum;
                        dtMarker.Rows.Add(row);
                        dtMarker.AcceptChanges();
                        WindowMain.self.SetIdentifier(i, uniNum);
                        uniNum++;
                    }
                }

                syncPos = sel.syncpoint;
                // A syncpoint of 0 means no sync row. The sync row's Duration is always "--" and
                // its Identifier -1, and drawing it is queued on the dispatcher instead of done
                // here.
                if (syncPos != 0)
                {
                    var row = dtMarker.NewRow();
                    row["_Type"] = "Sync";
                    row["Name"] = "SYNC";
                    var pos = syncPos /
                              (double)MyWaveForm.Instance.TotalSampleCount *
                              MyWaveForm.Instance.ChannelLength *
                              MyWaveForm.Instance.ChannelNumber;
                    row["Position"] = ConvertTimeToString(Math.Round(pos, 3), false);
                    var dur = pos;
                    row["Duration"] = ConvertTimeToString(Math.Round(dur - pos, 3), true);
                    row["Identifier"] = -1;
                    dtMarker.Rows.Add(row);
                    dtMarker.AcceptChanges();
                    syncExists = true;
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                    {
                        WindowMain.self.DrawSyncPoint();
                    }));
                }

                // For each region or loop end control (markerSubType 1), the start control from
                // GetPair gets a bar as wide as the gap between the two left margins, never
                // negative; e.g. margins 120 and 200 give 80 px. Cue controls need no bar here.
                for (var i = WindowMain.self.windowMarkers.nBaseObjCnt;
                     i < WindowMain.self.grdWaveform.Children.Count;
                     ++i)
                {
                    var m1 = WindowMain.self.grdWaveform.Children[i];
                    var cueMarker = m1 as CueMarker;
                    var rgnMarker = m1 as RegionMarker;
                    var loopMarker = m1 as LoopMarker;
                    if (cueMarker != null)
                    {
                    }
                    else if (rgnMarker != null)
                    {
                        if (rgnMarker.markerSubType == 1)
                        {
                            var rgnMarker1 = rgnMarker.GetPair();
                            rgnMarker1.regionBar.Width = Math.Max(0, rgnMarker.Margin.Left - rgnMarker1.Margin.Left);
                        }
                    }
                    else if (loopMarker != null)
                    {
                        if (loopMarker.markerSubType == 1)
                        {
                            var loopMarker1 = loopMarker.GetPair();
                            loopMarker1.loopBar.Width = Math.Max(0, loopMarker.Margin.Left - loopMarker1.Margin.Left);
                        }
                    }
                }
            }

            // Refresh sorts rows by Position before ResizingMarkersContent, whose neighbour
            // distances use the next table row.
            Refresh();
            ResizingMarkersContent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The column order here fixes the ItemArray indices read elsewhere: 2 Name, 3 Position, 4
        /// Duration, 5 Identifier. Position and Duration are strings, so any sort on them is a text
        /// sort.
        /// </summary>
        private DataTable CreateMarkerList()
        {
            var dt = new DataTable();
            dt.Columns.Add("ImageIdx", typeof(string));
            dt.Columns.Add("_Type", typeof(string));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Position", typeof(string));
            dt.Columns.Add("Duration", typeof(string));
            dt.Columns.Add("Identifier", typeof(int));
            return dt;
        }

        #region MARKER EVENT

        /// <summary>
        /// Raised to true when the grid is double-clicked; this class never sets it back to false.
        /// </summary>
        public bool bRaiseMouseDoubleClickEvent;

        /// <summary>
        /// Marks the double-click handled so later handlers on the event route don't act on it, and
        /// records it in bRaiseMouseDoubleClickEvent.
        /// </summary>
        public void dgdMarker_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            bRaiseMouseDoubleClickEvent = true;
            e.Handled = true;
        }

        #region CUE POINT MANAGEMENT

        #region ADD

        /// <summary>
        /// Adds a CUE row named "Marker" at pixel x of the timeline, converted as x / (timeline
        /// width − 1) × ChannelLength and rounded to milliseconds; e.g. x 200 on an 801-pixel
        /// timeline of a 120 s file is 30 s, "00:30:000". The row is appended unsorted and its
        /// identifier returned; when the file has no folder nothing is added and 0 is returned.
        /// </summary>
        public int AddCue(double x)
        {
            var identifier = 0;
            var position = (x + 0) / (WindowMain.self.waveformTimeline.ActualWidth - 1) *
                           MyWaveForm.Instance.ChannelLength;

            position = Math.Round(position, 3);
            var sel = WindowMain.self.GetFileInfo();

            if (sel.sFolder.Length != 0)
            {
                var row = dtMarker.NewRow();
                row["_Type"] = "CUE";
                row["Name"] = "Marker";
                row["Position"] = ConvertTimeToString(position, false);
                row["Duration"] = ConvertTimeToString(0, true);
                identifier = uniNum;
                row["Identifier"] = identifier;
                uniNum++;
                dtMarker.Rows.Add(row);
                dtMarker.AcceptChanges();
            }

            return identifier;
        }

        /// <summary>
        /// Adds a Region row spanning the current zoom window, from _zoomStartSec to _zoomEndSec;
        /// e.g. 12.5 s to 20 s gives Position "00:12:500" and Duration "00:07:500". Returns its
        /// identifier, or 0 with no row added when the file has no folder.
        /// </summary>
        public int AddPlayback()
        {
            var identifier = 0;
            var sel = WindowMain.self.GetFileInfo();

            if (sel.sFolder.Length != 0)
            {
                var row = dtMarker.NewRow();
                row["_Type"] = "Region";
                row["Name"] = "Region";
                row["Position"] = ConvertTimeToString(WindowMain.self._zoomStartSec, false);
                row["Duration"] = ConvertTimeToString(WindowMain.self._zoomEndSec - WindowMain.self._zoomStartSec, true);
                identifier = uniNum;
                row["Identifier"] = uniNum;
                uniNum++;
                dtMarker.Rows.Add(row);
                dtMarker.AcceptChanges();
            }

            return identifier;
        }

        /// <summary>
        /// Replaces the sync row with one at pixel x, converted like AddCue, and refuses while
        /// markers are hidden. Only the first Sync row found is removed, and the break also ends
        /// the enumeration straight after removing from the same collection. Only the table changes
        /// here; no control on the waveform is moved.
        /// </summary>
        public void AddSyncPoint(double x)
        {
            if (WindowMain.self.bDisableMarkers)
            {
                WindowMain.self.SetMark("Not Allowed When Hide Markers is ON");
                return;
            }
            var position = (x + 0) / (WindowMain.self.waveformTimeline.ActualWidth - 1) *
                           MyWaveForm.Instance.ChannelLength;

            position = Math.Round(position, 3);
            var sel = WindowMain.self.GetFileInfo();
            var strType = "";
            DataRow row = null;

            if (sel.sFolder.Length != 0)
            {
                var idx = 0;
                foreach (var dr in dtMarker.Rows)
                {
                    strType = (string)((DataRow)dr)["_Type"];
                    if (strType == "Sync")
                    {
                        dtMarker.Rows.Remove((DataRow)dr);
                        break;
                    }

                    idx++;
                }

                row = dtMarker.NewRow();
                row["_Type"] = "Sync";
                row["Name"] = "SYNC";
                row["Position"] = ConvertTimeToString(position, false);
                row["Duration"] = ConvertTimeToString(0, true);
                row["Identifier"] = -1;
                dtMarker.Rows.Add(row);
                dtMarker.AcceptChanges();
            }
        }

        /// <summary>
        /// Same as AddPlayback, but the row's _Type and Name are "Loop".
        /// </summary>
        public int AddLoopRegion()
        {
            var identifier = 0;
            var sel = WindowMain.self.GetFileInfo();

            if (sel.sFolder.Length != 0)
            {
                var row = dtMarker.NewRow();
                row["_Type"] = "Loop";
                row["Name"] = "Loop";
                row["Position"] = ConvertTimeToString(WindowMain.self._zoomStartSec, false);
                row["Duration"] = ConvertTimeToString(WindowMain.self._zoomEndSec - WindowMain.self._zoomStartSec, true);
                identifier = uniNum;
                row["Identifier"] = uniNum;
                uniNum++;
                dtMarker.Rows.Add(row);
                dtMarker.AcceptChanges();
            }

            return identifier;
        }

        #endregion

        #region REMOVE & MOVE

        /// <summary>
        /// Removes one row with the given identifier, the last one in table order since the scan
        /// runs from the end; waveform controls are not touched, and no match leaves the table as
        /// it is.
        /// </summary>
        public void RemoveMarkers(int identifier)
        {
            var id = 0;
            for (var i = dtMarker.Rows.Count - 1; i >= 0; --i)
            {
                id = Convert.ToInt32(dtMarker.Rows[i]["Identifier"]);
                if (id == identifier)
                {
                    dtMarker.Rows.Remove(dtMarker.Rows[i]);
                    dtMarker.AcceptChanges();
                    break;
                }
            }
        }

        /// <summary>
        /// Deletes every selected row together with its waveform markers. Paths starting with
        /// "http", and local cloud files, are refused with a beep and false. Each pass takes
        /// SelectedIndex as a table index, asks WindowMain to remove that identifier's markers,
        /// removes the row, and repeats until the grid reports no selection. The yellow in/out
        /// markers and selection overlays are then hidden, the file is rewritten when auto-write is
        /// checked, and false is returned when nothing was removed.
        /// </summary>
        public bool RemoveSel()
        {
            var ret = true;
            var sel = WindowMain.self.GetFileInfo();

            if (sel.sFullPath.StartsWith("http") || WindowMain.self.isLocalCloud)
            {
                SystemSounds.Beep.Play();
                WindowMain.self.SetMark("Not Allowed for HTTP Files!");
                ret = false;
                return ret;
            }

            var index = 0;
            var cnt = 0;
            while (true)
            {
                index = WindowMain.self.dgdMarker.SelectedIndex;
                if (index == -1) break;
                WindowMain.self.RemoveMarkers(Convert.ToInt32(dtMarker.Rows[index]["Identifier"]));
                cnt++;
                dtMarker.Rows.Remove(dtMarker.Rows[index]);
                dtMarker.AcceptChanges();
            }

            WindowMain.self.mrkInYellow.Visibility = Visibility.Hidden;
            WindowMain.self.mrkOutYellow.Visibility = Visibility.Hidden;
            WindowMain.self.selectionHighlight.Visibility = Visibility.Hidden;
            WindowMain.self.selectionRange.Visibility = Visibility.Hidden;

            if (WindowMain.self.chkAutoWriteMarkers.IsChecked.Value) SaveMarkerData(null);

            if (cnt == 0)
                ret = false;

            return ret;
        }

        /// <summary>
        /// Removes the first row with the given identifier but, unlike the other overload, does not
        /// ask WindowMain to remove waveform markers. The same http and local cloud refusal
        /// applies. del decides whether a checked auto-write saves the file after the removal.
        /// </summary>
        public void RemoveSel(int identifier, bool del)
        {
            var sel = WindowMain.self.GetFileInfo();

            if (sel.sFullPath.StartsWith("http") || WindowMain.self.isLocalCloud)
            {
                SystemSounds.Beep.Play();
                WindowMain.self.SetMark("Not Allowed for HTTP Files!");
                return;
            }

            for (var i = 0; i < dtMarker.Rows.Count; ++i)
            {
                if (Convert.ToInt32(dtMarker.Rows[i]["Identifier"]) == identifier)
                {
                    var typeName = Convert.ToString(dtMarker.Rows[i]["_Type"]);

                    if (typeName.Equals("Region") || typeName.Equals("Loop"))
                    {
                        var index = WindowMain.self.dgdMarker.SelectedIndex;
                        if (index == identifier)
                        {
                            WindowMain.self.mrkInYellow.Visibility = Visibility.Hidden;
                            WindowMain.self.mrkOutYellow.Visibility = Visibility.Hidden;
                            WindowMain.self.selectionHighlight.Visibility = Visibility.Hidden;
                            WindowMain.self.selectionRange.Visibility = Visibility.Hidden;
                        }
                    }

                    dtMarker.Rows.Remove(dtMarker.Rows[i]);
                    dtMarker.AcceptChanges();

                    if (WindowMain.self.chkAutoWriteMarkers.IsChecked.Value && del) SaveMarkerData(null);

                    break;
                }
            }
        }

        /// <summary>
        /// Asks WindowMain to remove every row's markers, last row first, then empties the table;
        /// refused for http and local cloud files. The file is not saved here.
        /// </summary>
        public void removeAll()
        {
            var sel = WindowMain.self.GetFileInfo();

            if (sel.sFullPath.StartsWith("http") || WindowMain.self.isLocalCloud)
            {
                SystemSounds.Beep.Play();
                WindowMain.self.SetMark("Not Allowed for HTTP Files!");
                return;
            }

            for (var i = dtMarker.Rows.Count - 1; i >= 0; --i)
                WindowMain.self.RemoveMarkers(Convert.ToInt32(dtMarker.Rows[i]["Identifier"]));

            dtMarker.Rows.Clear();
            dtMarker.AcceptChanges();
        }

        /// <summary>
        /// Writes the grid's markers into the selected file through CueTransferWriter, replacing
        /// its cue, LIST and smpl chunks. Every CUE, Region and Loop row becomes a cue point with
        /// its name as "labl"; a Region adds an "ltxt" with its length, a Loop a "type=6" note and
        /// a sampler loop, which is how CueChunkWF reads them back. The sync row is not written.
        /// </summary>
        public void SaveMarkerData(object param = null)
        {
            var sel = WindowMain.self.GetFileInfo();
            // Nothing is written without file info or a table.
            if (sel == null || dtMarker == null) return;
            var path = sel.sFullPath;
            // On the Browser tab (3) dtMarker is not filled with the sound's markers.
            if (path.StartsWith("http") || WindowMain.self.isLocalCloud || WindowMain.self.TabState == 3) return;
            // Only WAV and AIFF files are written.
            if (!Utils.isWaveFile(path) && !Utils.isAiffFile(path)) return;

            // The frames-per-second division below needs a positive length and channel count, so
            // other files are skipped.
            if (MyWaveForm.Instance == null || MyWaveForm.Instance.ChannelLength <= 0 || MyWaveForm.Instance.ChannelNumber <= 0) return;

            // Seconds become sample frames the inverse way DisplayMarkers turns frames into seconds.
            var framesPerSec = MyWaveForm.Instance.TotalSampleCount /
                               (MyWaveForm.Instance.ChannelLength * MyWaveForm.Instance.ChannelNumber);

            // With TotalSampleCount 2,646,000, ChannelLength 30 and two channels, framesPerSec is
            // 44,100, so Position "00:02:000" becomes frame 88,200. cues collects one 24-byte
            // record per row, adtl the label sub-chunks, loops one 24-byte sampler loop per Loop
            // row.
            var cues = new List<byte[]>();
            var adtl = new System.IO.MemoryStream();
            var loops = new List<byte[]>();
            // Cue ids are fresh numbers 1, 2, 3… in table order, not the Identifier column; the
            // labl, ltxt, note and loop records of a row all carry the same id.
            var id = 0;
            foreach (DataRow row in dtMarker.Rows)
            {
                var type = Convert.ToString(row["_Type"]);
                // Sync rows and any other kinds are skipped and take no id.
                if (type != "CUE" && type != "Region" && type != "Loop") continue;

                id++;
                var start = (int)Math.Round(ConvertStringToTime((string)row["Position"]) * framesPerSec);
                // A "--" Duration reads as 0, so CUE rows get length 0.
                var length = (int)Math.Round(ConvertStringToTime((string)row["Duration"]) * framesPerSec);

                // One cue point: id, position, chunk id, chunk start 0, block start 0 and sample
                // offset, the six fields of CuePointTag.
                var cue = new System.IO.MemoryStream();
                var cw = new System.IO.BinaryWriter(cue);
                cw.Write(id);
                cw.Write(start);
                cw.Write(0x61746164); // "data"
                cw.Write(0);
                cw.Write(0);
                cw.Write(start);
                cues.Add(cue.ToArray());

                // The labl body is the name followed by a terminating zero byte, encoded with
                // Encoding.Default.
                WriteSubChunk(adtl, "labl", id, System.Text.Encoding.Default.GetBytes(Convert.ToString(row["Name"]) + "\0"));
                if (type == "Region")
                {
                    // ltxt body: the region length in frames at offset 0, "rgn " at offset 4,
                    // zeros after.
                    var ltxt = new byte[16];
                    BitConverter.GetBytes(length).CopyTo(ltxt, 0);
                    System.Text.Encoding.ASCII.GetBytes("rgn ").CopyTo(ltxt, 4);
                    WriteSubChunk(adtl, "ltxt", id, ltxt);
                }
                else if (type == "Loop")
                {
                    WriteSubChunk(adtl, "note", id, System.Text.Encoding.ASCII.GetBytes("type=6\0"));
                    // Sampler loop record: cue id at offset 0, start frame at 8, end frame (start
                    // + length) at 12, other fields 0. Example: start 88,200 and length 44,100
                    // give end 132,300.
                    var loop = new byte[24];
                    BitConverter.GetBytes(id).CopyTo(loop, 0);
                    BitConverter.GetBytes(start).CopyTo(loop, 8);
                    BitConverter.GetBytes(start + length).CopyTo(loop, 12);
                    loops.Add(loop);
                }
            }

            // cue chunk body: the point count, then the points in row order.
            var cueData = new System.IO.MemoryStream();
            cueData.Write(BitConverter.GetBytes(cues.Count), 0, 4);
            foreach (var c in cues) cueData.Write(c, 0, c.Length);

            // LIST body: the "adtl" list type followed by all sub-chunks.
            var listData = new System.IO.MemoryStream();
            listData.Write(System.Text.Encoding.ASCII.GetBytes("adtl"), 0, 4);
            adtl.WriteTo(listData);

            // smpl header: nine 32-bit fields, the eighth is the loop count.
            var smplData = new System.IO.MemoryStream();
            var header = new byte[36];
            BitConverter.GetBytes(loops.Count).CopyTo(header, 28);
            smplData.Write(header, 0, header.Length);
            foreach (var l in loops) smplData.Write(l, 0, l.Length);

            // The writer is disposed when the block ends, also after a failed Open, which returns
            // before the player is touched.
            using (var writer = new ElveZo.Chunks.Writers.CueTransferWriter())
            {
                if (!writer.Open(path))
                {
                    Utils.LogWrite(LogEventType.Error, "SaveMarkerData: couldn't open " + path);
                    return;
                }
                // The player lets go of the file for the write, as TrimDestructively does, and
                // comes back at its position, paused or playing.
                var player = WindowMain.self._SoundPlayer;
                // Streams[0] being nonzero marks a loaded stream; playback is restored after the
                // write only in that case.
                bool loaded = player.Streams[0] != 0, playing = player.IsPlaying;
                player.Pause();
                player.KillBASS();
                writer.Write(new ElveZo.Chunks.CueChunk(new ElveZo.Chunks.Chunk(0, "cue ", cueData.ToArray())),
                    new ElveZo.Chunks.LISTChunk(new ElveZo.Chunks.Chunk(0, "LIST", listData.ToArray())),
                    new ElveZo.Chunks.Chunk(0, "smpl", smplData.ToArray()));
                if (loaded)
                {
                    player.Play(WindowMain.self.PlayingPath());
                    if (!playing) player.Pause();
                }
            }
            // DisplayMarkers (F8) rebuilds the grid from ListCue: it gets the cues just written,
            // with this file's axml region, and so does the waveform cache.
            ElveZo.Chunks.ChunkParser.ReadAxmlRegion(path, out WindowMain.self.axmlStart, out WindowMain.self.axmlTime, out WindowMain.self.axmlDescription);
            // When LoadCues returns null the previous ListCue is kept.
            MyWaveForm.Instance.ListCue = CueChunkWF.LoadCues(path) ?? MyWaveForm.Instance.ListCue;
            if (WindowMain.self.mnuWaveformCaching.IsChecked) MyWaveForm.Instance.WaveFormSaveToJSONFile();
        }

        /// <summary>
        /// Appends an adtl sub-chunk: id, size, cue point id, body, pad byte when the size is odd.
        /// </summary>
        private static void WriteSubChunk(System.IO.MemoryStream ms, string ckId, int cueId, byte[] body)
        {
            // size covers the 4-byte cue id and the body but not the pad byte. Examples: a labl of
            // "Intro" plus a zero byte is 6 bytes, size 10, no pad; "Loop" plus a zero byte is 5
            // bytes, size 9, one pad byte; the 16-byte ltxt body gives 20.
            var size = 4 + body.Length;
            // Only the first four bytes of ckId are written, so it needs at least four ASCII
            // characters.
            ms.Write(System.Text.Encoding.ASCII.GetBytes(ckId), 0, 4);
            ms.Write(BitConverter.GetBytes(size), 0, 4);
            ms.Write(BitConverter.GetBytes(cueId), 0, 4);
            ms.Write(body, 0, body.Length);
            if (size % 2 == 1) ms.WriteByte(0);
        }

        #endregion

        #region PROPERTY

        /// <summary>
        /// Sets the Name of the first row with this identifier; an unknown identifier changes
        /// nothing, and labels on the waveform are not touched.
        /// </summary>
        public void SetName(int identifier, string name)
        {
            for (var i = 0; i < dtMarker.Rows.Count; ++i)
            {
                var dr = dtMarker.Rows[i];
                if (Convert.ToInt32(dr["Identifier"]) == identifier)
                {
                    dr["Name"] = name;
                    dtMarker.AcceptChanges();
                    break;
                }
            }
        }

        /// <summary>
        /// Position in seconds of the first row with this identifier, via ConvertStringToTime; 0
        /// when there is none, the same value a marker at the very start gives.
        /// </summary>
        public double GetStartTime(long identifier)
        {
            double startTime = 0;
            for (var i = 0; i < dtMarker.Rows.Count; ++i)
            {
                var dr = dtMarker.Rows[i];
                if (Convert.ToInt32(dr["Identifier"]) == identifier)
                {
                    startTime = ConvertStringToTime((string)dr["Position"]);
                    break;
                }
            }

            return startTime;
        }

        /// <summary>
        /// Stores pos as Position text rounded to milliseconds, e.g. 12.34567 becomes "00:12:346".
        /// Duration is left as it is, so a region's end moves with its start.
        /// </summary>
        public void SetStartTime(long identifier, double pos)
        {
            for (var i = 0; i < dtMarker.Rows.Count; ++i)
            {
                var dr = dtMarker.Rows[i];
                if (Convert.ToInt32(dr["Identifier"]) == identifier)
                {
                    dr["Position"] = ConvertTimeToString(Math.Round(pos, 3), false);
                    dtMarker.AcceptChanges();
                    break;
                }
            }
        }

        /// <summary>
        /// Shortens the stored Duration by offset seconds: Duration 5.000 with offset 1.5 gives
        /// "00:03:500", and a negative offset lengthens it. A result of exactly 0 shows as "--".
        /// </summary>
        public void SetEndTime(long identifier, double offset)
        {
            for (var i = 0; i < dtMarker.Rows.Count; ++i)
            {
                var dr = dtMarker.Rows[i];
                if (Convert.ToInt32(dr["Identifier"]) == identifier)
                {
                    var end = ConvertStringToTime((string)dr["Duration"]) - offset;
                    dr["Duration"] = ConvertTimeToString(Math.Round(end, 3), true);
                    dtMarker.AcceptChanges();
                    break;
                }
            }
        }

        /// <summary>
        /// Sets Duration so the row ends at sec: Position 10.000 and sec 12.25 give "00:02:250".
        /// </summary>
        public void SetEndTime1(long identifier, double sec)
        {
            for (var i = 0; i < dtMarker.Rows.Count; ++i)
            {
                var dr = dtMarker.Rows[i];
                if (Convert.ToInt32(dr["Identifier"]) == identifier)
                {
                    var duration = sec - ConvertStringToTime((string)dr["Position"]);
                    dr["Duration"] = ConvertTimeToString(Math.Round(duration, 3), true);
                    dtMarker.AcceptChanges();
                    break;
                }
            }
        }

        #endregion

        #region GET & SET

        /// <summary>
        /// Formats seconds as three zero-padded fields: whole minutes, whole seconds and
        /// milliseconds. Example: 75.25 gives hr 1, mn 15 and sc 75,250 − 75,000 = 250, so
        /// "01:15:250". With bDuration, exactly 0 becomes "--". Rounding tm × 1000 to three
        /// decimals before the int cast keeps a product a hair under a whole millisecond from being
        /// cut down by one. Minutes above 99 print with more digits.
        /// </summary>
        public string ConvertTimeToString(double tm, bool bDuration)
        {
            var ret = "";

            if (bDuration && tm == 0)
            {
                ret = "--";
            }
            else
            {
                var hr = 0;
                var mn = 0;
                var sc = 0;
                hr = (int)tm / 60;
                mn = (int)tm - hr * 60;
                sc = (int)Math.Round(tm * 1000, 3) - (hr * 60 + mn) * 1000;
                ret = string.Format("{0:00}:{1:00}:{2:000}", hr, mn, sc);
            }

            return ret;
        }

        /// <summary>
        /// Reads text from the last field leftward: the last is milliseconds, the one before it
        /// seconds, the one before that minutes; fields further left are ignored. "01:15:250" gives
        /// 0.25 + 15 + 60 = 75.25, "30" alone is 0.030 and "--" is 0. Any field Convert.ToInt32
        /// can't read, an empty one included, makes the result -1, which CellEditEnding treats as
        /// invalid.
        /// </summary>
        public double ConvertStringToTime(string tmStr)
        {
            double time = 0;
            var sep = new[] { ':' };
            var idx = 0;
            var array = tmStr.Split(sep);

            try
            {
                if (array.Length == 1 && array[0].Equals("--"))
                {
                }
                else
                {
                    for (var i = array.Length - 1; i >= 0; --i)
                    {
                        if (idx == 0)
                        {
                            time = Convert.ToInt32(array[i]) / (double)1000;
                        }
                        else if (idx == 1)
                        {
                            time += Convert.ToInt32(array[i]);
                        }
                        else if (idx == 2)
                        {
                            time += Convert.ToInt32(array[i]) * 60;
                        }

                        idx++;
                    }
                }
            }
            catch
            {
                time = -1;
            }

            return time;
        }

        /// <summary>
        /// Finds the marker under a point on the waveform and leaves only its bar hit-testable. A
        /// cue is hit when x lies from its left margin across its bar and image and y strictly
        /// inside its height; a cue hit sets LastLength to 0, so a region or loop met afterwards
        /// can't replace it, though a later cue hit can. Returns null when nothing is hit.
        /// </summary>
        public object SetHitTestObject(double xPos, double yPos)
        {
            object returnObj = null;
            object lastObj = null;
            double LastStartX = 0;
            double LastEndX = 0;
            // Starting value larger than any expected pixel gap, so the first region or loop that
            // contains the point is accepted.
            double LastLength = 1000000;
            var lIdentifier = 0;

            for (var i = WindowMain.self.windowMarkers.nBaseObjCnt;
                 i < WindowMain.self.grdWaveform.Children.Count;
                 ++i)
            {
                var m1 = WindowMain.self.grdWaveform.Children[i];
                var cueMarker = m1 as CueMarker;
                var rgnMarker = m1 as RegionMarker;
                var loopMarker = m1 as LoopMarker;
                if (cueMarker != null)
                {
                    if (xPos >= cueMarker.Margin.Left && xPos <= cueMarker.Margin.Left + cueMarker.cueBar.ActualWidth + cueMarker.cueImg.ActualWidth
                        && yPos > cueMarker.Margin.Top && yPos < cueMarker.Margin.Top + cueMarker.ActualHeight)
                    {
                        returnObj = cueMarker;
                        LastLength = 0;
                    }
                    else
                    {
                        cueMarker.cueBar.IsHitTestVisible = false;
                    }
                }

                // A start control (markerSubType 0) only records its left margin and itself; the
                // next end control of either kind is paired with the latest start seen, so each
                // start must come before its end in Children.
                if (rgnMarker != null)
                    if (rgnMarker.markerSubType == 0)
                    {
                        LastStartX = rgnMarker.Margin.Left;
                        lastObj = rgnMarker;
                        rgnMarker.regionBar.IsHitTestVisible = false;
                    }
                    else
                    {
                        LastEndX = rgnMarker.Margin.Left;
                        // Among regions and loops containing x, the one whose end lies nearest to
                        // the right of x wins, and its start control is returned. Example: x 150
                        // inside one region from 100 to 300 (gap 150) and another from 120 to 200
                        // (gap 50) returns the second region's start.
                        if (xPos >= LastStartX && xPos <= LastEndX)
                            if (yPos > rgnMarker.Margin.Top && yPos < rgnMarker.Margin.Top + rgnMarker.ActualHeight)
                                if (LastLength > LastEndX - xPos)
                                {
                                    LastLength = LastEndX - xPos;
                                    lIdentifier = rgnMarker.identifier;
                                    returnObj = lastObj;
                                }
                    }

                if (loopMarker != null)
                    if (loopMarker.markerSubType == 0)
                    {
                        LastStartX = loopMarker.Margin.Left;
                        lastObj = loopMarker;
                        loopMarker.loopBar.IsHitTestVisible = false;
                    }
                    else
                    {
                        LastEndX = loopMarker.Margin.Left;
                        if (xPos >= LastStartX && xPos <= LastEndX)
                            if (yPos > loopMarker.Margin.Top && yPos < loopMarker.Margin.Top + loopMarker.ActualHeight)
                                if (LastLength > LastEndX - xPos)
                                {
                                    LastLength = LastEndX - xPos;
                                    lIdentifier = loopMarker.identifier;
                                    returnObj = lastObj;
                                }
                    }
            }

            // Only the winner's bar is made hit-testable again; bars of missed cues and of every
            // start control were switched off in the loop.
            var tCueMarker = returnObj as CueMarker;
            var tRgnMarker = returnObj as RegionMarker;
            var tLoopMarker = returnObj as LoopMarker;
            if (tCueMarker != null)
                tCueMarker.cueBar.IsHitTestVisible = true;
            else if (tRgnMarker != null)
                tRgnMarker.regionBar.IsHitTestVisible = true;
            else if (tLoopMarker != null) tLoopMarker.loopBar.IsHitTestVisible = true;

            return returnObj;
        }

        /// <summary>
        /// Position in seconds of the first row whose Identifier (column 5) matches; 0 when none
        /// does.
        /// </summary>
        public double GetMarkerPos(int identifier)
        {
            double pos = 0;
            for (var i = 0; i < dtMarker.Rows.Count; ++i)
                if ((int)dtMarker.Rows[i].ItemArray.GetValue(5) == identifier)
                {
                    pos = ConvertStringToTime((string)dtMarker.Rows[i].ItemArray.GetValue(3));
                    break;
                }

            return pos;
        }

        /// <summary>
        /// Duration in seconds found the same way; "--" and a missing row both give 0.
        /// </summary>
        public double GetMarkerDuration(int identifier)
        {
            double duration = 0;
            for (var i = 0; i < dtMarker.Rows.Count; ++i)
                if ((int)dtMarker.Rows[i].ItemArray.GetValue(5) == identifier)
                {
                    duration = ConvertStringToTime((string)dtMarker.Rows[i].ItemArray.GetValue(4));
                    break;
                }

            return duration;
        }

        #endregion

        #endregion

        #endregion

        /// <summary>
        /// Puts the rows in Position order. DefaultView.ToTable(true) copies the sorted view with
        /// identical rows merged into one, then the table is emptied and refilled in that order, so
        /// row index equals sorted order, which GetBetweenDistance's next-row lookup and the grid
        /// index lookups depend on. Position is zero-padded text, so the string sort follows time
        /// for positions under 100 minutes. The view's sort stays set afterwards.
        /// </summary>
        public void Refresh()
        {
            dtMarker.DefaultView.Sort = "Position asc";
            var dt = dtMarker.DefaultView.ToTable(true);
            // Clear empties the table in place, so the grid keeps the same DataTable and binding.
            dtMarker.Clear();

            var identifier = -1;
            for (var i = 0; i < dt.Rows.Count; ++i)
            {
                var row = dtMarker.NewRow();
                row["_Type"] = dt.Rows[i]["_Type"];
                row["Name"] = dt.Rows[i]["Name"];
                row["Position"] = dt.Rows[i]["Position"];
                row["Duration"] = dt.Rows[i]["Duration"];
                row["Identifier"] = dt.Rows[i]["Identifier"];

                dtMarker.Rows.Add(row);
                dtMarker.AcceptChanges();
            }
        }

        /// <summary>
        /// Index of the last row with this identifier, since every row is checked; -1 when none
        /// matches.
        /// </summary>
        public int getRowIndexWithIdentifier(int identifier)
        {
            var index = -1;
            for (var i = 0; i < dtMarker.Rows.Count; ++i)
            {
                var id = (int)dtMarker.Rows[i]["Identifier"];
                if (identifier == id)
                    index = i;
            }

            return index;
        }

        /// <summary>
        /// Shortens every marker label to fit before the next marker, using stored names from
        /// dtMarker and room from GetBetweenDistance; a room of -1 (a CUE on the last row) leaves
        /// the name whole. Only cues and region or loop start controls get labels. Text is cut only
        /// when the name has more characters than fit, with the same average-width rule as
        /// changeMarkerName.
        /// </summary>
        public void ResizingMarkersContent()
        {
            double wid = 0;
            var text = "";
            double dist = 0;
            var ratio = (double)0;
            var cnt = 0;

            for (var i = WindowMain.self.windowMarkers.nBaseObjCnt;
                 i < WindowMain.self.grdWaveform.Children.Count;
                 ++i)
            {
                var marker = WindowMain.self.grdWaveform.Children[i];
                var cueMarker = marker as CueMarker;
                var rgnMarker = marker as RegionMarker;
                var loopMarker = marker as LoopMarker;
                if (cueMarker != null)
                {
                    text = GetMarkerContent(cueMarker.identifier);
                    wid = MeasureString(cueMarker, text);
                    dist = GetBetweenDistance(cueMarker.identifier);
                    // A zoomed region or loop gets a room of 0, so any name with visible width is
                    // shown as just "...".
                    if (dist > -1 && wid > dist)
                    {
                        ratio = wid / text.Length;
                        cnt = (int)(dist / ratio);
                        if (text.Length > cnt)
                        {
                            if (cnt > 3)
                                text = text.Substring(0, cnt - 3) + "...";
                            else
                                text = "...";
                        }
                    }

                    cueMarker.SetLableName(text);
                }
                else if (rgnMarker != null)
                {
                    if (rgnMarker.markerSubType == 0)
                    {
                        text = GetMarkerContent(rgnMarker.identifier);
                        wid = MeasureString(rgnMarker, text);
                        dist = GetBetweenDistance(rgnMarker.identifier);
                        if (dist != -1 && wid > dist)
                        {
                            ratio = wid / text.Length;
                            cnt = (int)(dist / ratio);
                            if (text.Length > cnt)
                            {
                                if (cnt > 3)
                                    text = text.Substring(0, cnt - 3) + "...";
                                else
                                    text = "...";
                            }
                        }

                        rgnMarker.SetLableName(text);
                    }
                }
                else if (loopMarker != null)
                {
                    if (loopMarker.markerSubType == 0)
                    {
                        text = GetMarkerContent(loopMarker.identifier);
                        wid = MeasureString(loopMarker, text);
                        dist = GetBetweenDistance(loopMarker.identifier);
                        if (dist != -1 && wid > dist)
                        {
                            ratio = wid / text.Length;
                            cnt = (int)(dist / ratio);
                            if (text.Length > cnt)
                            {
                                if (cnt > 3)
                                    text = text.Substring(0, cnt - 3) + "...";
                                else
                                    text = "...";
                            }
                        }

                        loopMarker.SetLableName(text);
                    }
                }
            }
        }

        /// <summary>
        /// Like ResizingMarkersContent, but names come from the grid cells, which may be in edit
        /// mode, and the room for every marker is measured with GetBetweenDistanceInGrid from row
        /// idx; col takes no part. There is no character-count check here, so any name wider than
        /// the room is cut.
        /// </summary>
        public void ResizingMarkersContent1(int idx, int col)
        {
            double wid = 0;
            var text = "";
            double dist = 0;
            var ratio = (double)0;
            var cnt = 0;

            for (var i = WindowMain.self.windowMarkers.nBaseObjCnt;
                 i < WindowMain.self.grdWaveform.Children.Count;
                 ++i)
            {
                var marker = WindowMain.self.grdWaveform.Children[i];
                var cueMarker = marker as CueMarker;
                var rgnMarker = marker as RegionMarker;
                var loopMarker = marker as LoopMarker;
                if (cueMarker != null)
                {
                    text = GetMarkerContent1(cueMarker.identifier);
                    wid = MeasureString(cueMarker, text);
                    dist = GetBetweenDistanceInGrid(cueMarker.identifier, idx);
                    if (wid > dist)
                    {
                        ratio = wid / text.Length;
                        cnt = (int)(dist / ratio);
                        if (cnt > 3)
                            text = text.Substring(0, cnt - 3) + "...";
                        else
                            text = "...";
                    }

                    cueMarker.SetLableName(text);
                }
                else if (rgnMarker != null)
                {
                    if (rgnMarker.markerSubType == 0)
                    {
                        text = GetMarkerContent1(rgnMarker.identifier);
                        wid = MeasureString(rgnMarker, text);
                        dist = GetBetweenDistanceInGrid(rgnMarker.identifier, idx);
                        if (wid > dist)
                        {
                            ratio = wid / text.Length;
                            cnt = (int)(dist / ratio);
                            if (cnt > 3)
                                text = text.Substring(0, cnt - 3) + "...";
                            else
                                text = "...";
                        }

                        rgnMarker.SetLableName(text);
                    }
                }
                else if (loopMarker != null)
                {
                    if (loopMarker.markerSubType == 0)
                    {
                        text = GetMarkerContent1(loopMarker.identifier);
                        wid = MeasureString(loopMarker, text);
                        dist = GetBetweenDistanceInGrid(loopMarker.identifier, idx);
                        if (wid > dist)
                        {
                            ratio = wid / text.Length;
                            cnt = (int)(dist / ratio);
                            if (cnt > 3)
                                text = text.Substring(0, cnt - 3) + "...";
                            else
                                text = "...";
                        }

                        loopMarker.SetLableName(text);
                    }
                }
            }
        }

        /// <summary>
        /// Pixel room after a marker, from the table rows. Times map to x = (t − offset) ×
        /// (timeline width − 1) / length, where length and offset are the zoom window when zoomed
        /// and the whole file otherwise. A CUE (Duration 0) gets the gap to the next row's
        /// Position, or -1 on the last row. A region or loop gets, unzoomed, the smaller of its
        /// span and that gap, or its span on the last row; zoomed, 0. An identifier not in the
        /// table gives 0.
        /// </summary>
        private double GetBetweenDistance(int identifier)
        {
            double distance = 0;
            double startPos = 0;
            double endPos = 0;
            double x1 = 0;
            double x2 = 0;
            double length = 0;
            double offset = 0;

            if (WindowMain.self._zoomed)
            {
                length = WindowMain.self._zoomEndSec - WindowMain.self._zoomStartSec;
                offset = WindowMain.self._zoomStartSec;
            }
            else
            {
                length = MyWaveForm.Instance.ChannelLength;
            }

            for (var i = 0; i < dtMarker.Rows.Count; ++i)
            {
                var id = (int)dtMarker.Rows[i].ItemArray.GetValue(5);
                if (identifier == id)
                {
                    startPos = ConvertStringToTime((string)dtMarker.Rows[i].ItemArray.GetValue(3));
                    endPos = ConvertStringToTime((string)dtMarker.Rows[i].ItemArray.GetValue(4));
                    if (endPos == 0)
                    {
                        if (i < dtMarker.Rows.Count - 1)
                        {
                            endPos = ConvertStringToTime((string)dtMarker.Rows[i + 1].ItemArray.GetValue(3));
                            // Example, unzoomed, a 120 s file on an 801-pixel timeline: a cue at
                            // 30 s with the next row at 45 s gives x1 200, x2 300 and a room of
                            // 100 px.
                            x1 = (startPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                            x2 = (endPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                            distance = x2 - x1;
                            break;
                        }

                        distance = -1;
                    }
                    else
                    {
                        if (!WindowMain.self._zoomed)
                        {
                            endPos = endPos + startPos;
                            x1 = (startPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                            x2 = (endPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                            var fullDistance = x2 - x1;

                            if (i < dtMarker.Rows.Count - 1)
                            {
                                endPos = ConvertStringToTime((string)dtMarker.Rows[i + 1].ItemArray.GetValue(3));
                                x1 = (startPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                                x2 = (endPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                                distance = x2 - x1;

                                // A region at 30 s lasting 5 s spans about 33 px; with the next
                                // row 100 px away the room is that 33 px span.
                                distance = Math.Min(distance, fullDistance);
                                break;
                            }

                            distance = fullDistance;
                            break;
                        }
                    }
                }
            }

            return distance;
        }

        /// <summary>
        /// Same measure as GetBetweenDistance, but taken from row idx and the row after it in the
        /// grid's cells, a TextBox while in edit and a TextBlock otherwise, so a value still being
        /// typed counts; identifier takes no part. With no following row the limit is the right
        /// edge of the timeline, width − 1, instead of -1.
        /// </summary>
        private double GetBetweenDistanceInGrid(int identifier, int idx)
        {
            double distance = 0;
            double startPos = 0;
            double endPos = 0;
            double x1 = 0;
            double x2 = 0;
            double length = 0;
            double offset = 0;

            if (WindowMain.self._zoomed)
            {
                length = WindowMain.self._zoomEndSec - WindowMain.self._zoomStartSec;
                offset = WindowMain.self._zoomStartSec;
            }
            else
            {
                length = MyWaveForm.Instance.ChannelLength;
            }

            var strNameTag = "";

            var cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, idx, 3);
            var txt = cell.Content as TextBox;
            var txt1 = cell.Content as TextBlock;
            if (txt != null)
                strNameTag = txt.Text;
            else
                strNameTag = txt1.Text;

            startPos = ConvertStringToTime(strNameTag);
            cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, idx, 4);
            txt = cell.Content as TextBox;
            txt1 = cell.Content as TextBlock;
            if (txt != null)
                strNameTag = txt.Text;
            else
                strNameTag = txt1.Text;

            endPos = ConvertStringToTime(strNameTag);
            if (endPos == 0)
            {
                if (idx < dtMarker.Rows.Count - 1)
                {
                    cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, idx + 1, 3);
                    txt = cell.Content as TextBox;
                    txt1 = cell.Content as TextBlock;
                    if (txt != null)
                        strNameTag = txt.Text;
                    else
                        strNameTag = txt1.Text;

                    endPos = ConvertStringToTime(strNameTag);
                    x1 = (startPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                    x2 = (endPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                    distance = x2 - x1;
                    return distance;
                }

                // Last row with no duration: the room runs to the right edge, e.g. a cue at x 700
                // on an 801-pixel timeline has 100 px.
                x1 = (startPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                x2 = WindowMain.self.waveformTimeline.ActualWidth - 1;
                distance = x2 - x1;
            }
            else
            {
                // With a duration the room is the smaller of the span and the gap to the next row
                // or to the right edge.
                endPos = endPos + startPos;
                x1 = (startPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                x2 = (endPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                distance = x2 - x1;

                if (idx < dtMarker.Rows.Count - 1)
                {
                    cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, idx + 1, 3);
                    txt = cell.Content as TextBox;
                    txt1 = cell.Content as TextBlock;
                    if (txt != null)
                        strNameTag = txt.Text;
                    else
                        strNameTag = txt1.Text;

                    endPos = ConvertStringToTime(strNameTag);
                    x1 = (startPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                    x2 = (endPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                    var addDist = x2 - x1;

                    distance = Math.Min(distance, addDist);
                    return distance;
                }

                x1 = (startPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                x2 = WindowMain.self.waveformTimeline.ActualWidth - 1;
                var addDist1 = x2 - x1;
                distance = Math.Min(distance, addDist1);
            }

            return distance;
        }

        /// <summary>
        /// Like GetBetweenDistanceInGrid, but the neighbour is the nearest row at or after the start
        /// from any row, not just the next one. Returns [distance, index of the row before that
        /// neighbour]; the index is -1 when nothing closer than the full width was found.
        /// </summary>
        private List<double> GetBetweenDistanceToNearest(int identifier, int idx)
        {
            double distance = 0;
            double startPos = 0;
            double endPos = 0;
            double x1 = 0;
            double x2 = 0;
            var prevIdx = (double)-1;
            double length = 0;
            double offset = 0;

            if (WindowMain.self._zoomed)
            {
                length = WindowMain.self._zoomEndSec - WindowMain.self._zoomStartSec;
                offset = WindowMain.self._zoomStartSec;
            }
            else
            {
                length = MyWaveForm.Instance.ChannelLength;
            }

            var results = new List<double>();
            var strNameTag = "";
            if (WindowMain.self._zoomed)
            {
                length = WindowMain.self._zoomEndSec - WindowMain.self._zoomStartSec;
            }
            else
            {
                length = MyWaveForm.Instance.ChannelLength;
            }

            var cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, idx, 3);
            var txt = cell.Content as TextBox;
            var txt1 = cell.Content as TextBlock;
            if (txt != null)
                strNameTag = txt.Text;
            else
                strNameTag = txt1.Text;

            startPos = ConvertStringToTime(strNameTag);
            cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, idx, 4);
            txt = cell.Content as TextBox;
            txt1 = cell.Content as TextBlock;
            if (txt != null)
                strNameTag = txt.Text;
            else
                strNameTag = txt1.Text;

            endPos = ConvertStringToTime(strNameTag);
            // width starts as the full timeline width − 1 and shrinks to the smallest gap found;
            // it is the cap when no row lies to the right.
            var width = WindowMain.self.waveformTimeline.ActualWidth - 1;
            if (endPos == 0)
            {
                distance = -1;

                // Every other row is tried; rows left of the start give a negative gap and are
                // skipped, and a row at the same time gives 0 and wins. Example, unzoomed, 120 s
                // on 801 px: rows at 10, 30 (idx 1), 45 and 60 s give gaps of −133, 100 and 200 px
                // from idx 1, so the result is [100, 1].
                for (var i = 0; i < dtMarker.Rows.Count; ++i)
                    if (i != idx)
                    {
                        cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, i, 3);
                        txt = cell.Content as TextBox;
                        txt1 = cell.Content as TextBlock;
                        if (txt != null)
                            strNameTag = txt.Text;
                        else
                            strNameTag = txt1.Text;

                        endPos = ConvertStringToTime(strNameTag);
                        x1 = (startPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                        x2 = (endPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                        distance = x2 - x1;

                        if (distance >= 0 && distance < width)
                        {
                            width = distance;
                            prevIdx = i - 1;
                        }
                    }

                distance = width;

                results.Add(distance);
                results.Add(prevIdx);
            }
            else
            {
                // A region or loop: its span in pixels is compared with the nearest gap, and the
                // smaller is returned.
                endPos = endPos + startPos;
                x1 = (startPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                x2 = (endPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                var minDist = x2 - x1;

                for (var i = 0; i < dtMarker.Rows.Count; ++i)
                    if (i != idx)
                    {
                        cell = DataGridHelper.GetCell(WindowMain.self.dgdMarker, i, 3);
                        txt = cell.Content as TextBox;
                        txt1 = cell.Content as TextBlock;
                        if (txt != null)
                            strNameTag = txt.Text;
                        else
                            strNameTag = txt1.Text;

                        endPos = ConvertStringToTime(strNameTag);
                        x1 = (startPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                        x2 = (endPos - offset) * (WindowMain.self.waveformTimeline.ActualWidth - 1) / length;
                        distance = x2 - x1;

                        if (distance >= 0 && distance < width)
                        {
                            width = distance;
                            prevIdx = i - 1;
                        }
                    }

                distance = Math.Min(width, minDist);

                results.Add(distance);
                results.Add(prevIdx);
            }

            return results;
        }

        /// <summary>
        /// Stored Name (column 2) of the first row with this identifier; empty when none matches.
        /// </summary>
        private string GetMarkerContent(int identifier)
        {
            var strName = "";
            for (var i = 0; i < dtMarker.Rows.Count; ++i)
            {
                var id = (int)dtMarker.Rows[i].ItemArray.GetValue(5);
                if (identifier == id)
                {
                    strName = (string)dtMarker.Rows[i].ItemArray.GetValue(2);
                    break;
                }
            }

            return strName;
        }

        /// <summary>
        /// Name as currently shown in the grid for this identifier, read from the cells so a name
        /// being typed counts: column 5 gives each row's identifier, and column 2 is a TextBox in
        /// edit mode and a TextBlock otherwise. Empty when no row matches.
        /// </summary>
        private string GetMarkerContent1(int identifier)
        {
            var strName = "";
            DataGridCell cell1, cell2;
            TextBlock txt1;

            for (var i = 0; i < dtMarker.Rows.Count; ++i)
            {
                cell1 = DataGridHelper.GetCell(WindowMain.self.dgdMarker, i, 5);
                txt1 = (TextBlock)cell1.Content;
                var id = int.Parse(txt1.Text);
                if (identifier == id)
                {
                    cell2 = DataGridHelper.GetCell(WindowMain.self.dgdMarker, i, 2);
                    var type = cell2.Content.GetType();
                    if (type.Name == "TextBox")
                    {
                        var txt2 = (TextBox)cell2.Content;
                        strName = txt2.Text;
                    }
                    else
                    {
                        var txt2 = (TextBlock)cell2.Content;
                        strName = txt2.Text;
                    }

                    break;
                }
            }

            return strName;
        }

        /// <summary>
        /// Pixel width the text takes in the marker's own font family, style, weight, stretch and
        /// size, measured with WPF FormattedText; 0 for an object that is not a cue, region or loop
        /// control.
        /// </summary>
        public double MeasureString(object marker, string candidate)
        {
            double width = 0;
            FormattedText formattedText = null;
            var cueMarker = marker as CueMarker;
            var rgnMarker = marker as RegionMarker;
            var loopMarker = marker as LoopMarker;
            if (cueMarker != null)
                formattedText = new FormattedText(
                    candidate, CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(cueMarker.FontFamily, cueMarker.FontStyle, cueMarker.FontWeight,
                        cueMarker.FontStretch),
                    cueMarker.FontSize, Brushes.Black, new NumberSubstitution());
            else if (rgnMarker != null)
                formattedText = new FormattedText(
                    candidate, CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(rgnMarker.FontFamily, rgnMarker.FontStyle, rgnMarker.FontWeight,
                        rgnMarker.FontStretch),
                    rgnMarker.FontSize, Brushes.Black, new NumberSubstitution());
            else if (loopMarker != null)
                formattedText = new FormattedText(
                    candidate, CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(loopMarker.FontFamily, loopMarker.FontStyle, loopMarker.FontWeight,
                        loopMarker.FontStretch),
                    loopMarker.FontSize, Brushes.Black, new NumberSubstitution());
            if (formattedText != null) width = formattedText.Width;

            return width;
        }

        /// <summary>
        /// Selects the grid row at the same index as the first table row with this identifier; no
        /// match leaves the selection unchanged.
        /// </summary>
        public void SelectMarker(int identifier)
        {
            for (var i = 0; i < dtMarker.Rows.Count; ++i)
            {
                var dr = dtMarker.Rows[i];
                if (Convert.ToInt32(dr["Identifier"]) == identifier)
                {
                    WindowMain.self.dgdMarker.SelectedIndex = i;
                    break;
                }
            }
        }
    }
}
