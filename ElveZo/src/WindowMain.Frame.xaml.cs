using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Sid.Windows.Controls;

namespace ElveZo
{
    /// <summary>
    /// Handlers that WindowMain.xaml names on the window frame, the rename panel and the list-item
    /// context menu, and the window handle of IWin32Window.
    /// </summary>
    public partial class WindowMain : Window, System.Windows.Forms.IWin32Window
    {
        // Size of the square in the bottom-right corner of the frame that resizes the window.
        private const int BorderResizeGrip = 12;

        private bool bBorderResizing;

        /// <summary>
        /// The Win32 handle of this window (zero until the window has been shown), so WinForms
        /// dialogs can take the window as their owner.
        /// </summary>
        public IntPtr Handle
        {
            get { return new WindowInteropHelper(this).Handle; }
        }

        /// <summary>
        /// Runs once, after the first render: the templates of the Peek-tree root items exist only
        /// from then on, so the tree layout and the count labels are refreshed here.
        /// </summary>
        private void ContentRenderedHandler(object sender, EventArgs e)
        {
            try
            {
                gridSplitterLeftSide_DragCompleted();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "ContentRenderedHandler: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the settings and the grid layouts, and the Libraries tree when it changed, when the
        /// window closes.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            try
            {
                if (isLibUpdated)
                    SaveLibFile(true);
                SaveSettings();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "WindowClosing: " + ex.Message);
            }
        }

        #region Window frame
        private bool IsOnBorderResizeGrip(MouseEventArgs e)
        {
            Point p = e.GetPosition(this);
            return WindowState == WindowState.Normal
                && p.X >= ActualWidth - BorderResizeGrip
                && p.Y >= ActualHeight - BorderResizeGrip;
        }

        /// <summary>
        /// The window has no title bar (WindowStyle None): a left press on the frame moves the
        /// window, a double click maximizes or restores it, and a press on the bottom-right corner
        /// starts a resize. The outer and the inner border share this handler, so the first one
        /// to see the press handles it.
        /// </summary>
        private void AppBorderMouseDownHandler(object sender, MouseButtonEventArgs e)
        {
            if (e.Handled || e.ChangedButton != MouseButton.Left || e.ButtonState != MouseButtonState.Pressed)
                return;

            if (IsOnBorderResizeGrip(e))
            {
                bBorderResizing = true;
                SizeToContent = SizeToContent.Manual;
                ((UIElement)sender).CaptureMouse();
            }
            else if (e.ClickCount == 2)
            {
                if (WindowState == WindowState.Maximized)
                    btnToolBarRestore_Click(sender, e);
                else
                    btnTitleBarMaximize_Click(sender, e);
            }
            else
            {
                DragMove();
            }
            e.Handled = true;
        }

        private void AppBorderMouseMoveHandler(object sender, MouseEventArgs e)
        {
            if (bBorderResizing)
            {
                Point p = e.GetPosition(this);
                Width = Math.Max(MinWidth, p.X);
                Height = Math.Max(MinHeight, p.Y);
                return;
            }
            ((FrameworkElement)sender).Cursor = IsOnBorderResizeGrip(e) ? Cursors.SizeNWSE : null;
        }

        private void AppBorderMouseUpHandler(object sender, MouseButtonEventArgs e)
        {
            if (!bBorderResizing)
                return;
            bBorderResizing = false;
            ((UIElement)sender).ReleaseMouseCapture();
        }
        #endregion

        /// <summary>
        /// Scrolls the rename rules list by the wheel, also while the pointer is over a rule.
        /// </summary>
        private void rule_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            s1Box.ScrollToVerticalOffset(s1Box.VerticalOffset - e.Delta / 3.0);
            e.Handled = true;
        }

        #region List item context menu
        // The list-item context menu acts on the sound(s) selected in the results.

        private void menuCopyFile_Click(object sender, RoutedEventArgs e)
        {
            List<SelectedRow> rows = GetFilesInfo();
            if (rows == null || rows.Count == 0)
                return;
            StringBuilder sb = new StringBuilder();
            foreach (SelectedRow row in rows)
                sb.AppendLine(row.sFullPath + "\t" + row.sDescription);
            Clipboard.SetText(sb.ToString());
            SetMark("Details Copied!");
        }

        private void menuCopyFileNameOnly_Click(object sender, RoutedEventArgs e)
        {
            List<SelectedRow> rows = GetFilesInfo();
            if (rows == null || rows.Count == 0)
                return;
            Clipboard.SetText(string.Join(Environment.NewLine, rows.Select(row => row.sSourceFilename)));
            SetMark("Name Copied!");
        }

        private void menuExtEdit_Click(object sender, RoutedEventArgs e)
        {
            EditDetailsField("composer", "designer", "keywords", "comments");
        }

        private void menuKeyRename_Click(object sender, RoutedEventArgs e)
        {
            EditDetailsField("keywords");
        }

        private void menuExtEditDate_Click(object sender, RoutedEventArgs e)
        {
            EditDetailsField("original_date");
        }

        private void menuExtEditID3_Click(object sender, RoutedEventArgs e)
        {
            EditDetailsField("track_title", "artist", "CD_title");
        }

        private void menuCloneMe_Click(object sender, RoutedEventArgs e)
        {
            CopyFile();
        }

        private void menuMoveKept_Click(object sender, RoutedEventArgs e)
        {
            AddToTaglist(false);
        }

        private void menuRemove_Click(object sender, RoutedEventArgs e)
        {
            DeleteSelectedRecords(false);
        }

        private void menuDelDupe_Click(object sender, RoutedEventArgs e)
        {
            DeleteSelectedRecords(true);
        }

        /// <summary>
        /// Removes the selected records of the results from the library, and deletes their files
        /// too when deleteFiles is set, through WindowDeleteProgress. Afterwards the first row
        /// below the selection that stays is selected.
        /// </summary>
        private void DeleteSelectedRecords(bool deleteFiles)
        {
            if (TabState != 0 || IsUnPurchasedCP || IsReversed || IsExtracted)
            {
                System.Media.SystemSounds.Beep.Play();
                return;
            }
            List<SelectedRow> rows = GetFilesInfo().Where(row => row.id > 0).ToList();
            if (rows.Count == 0)
                return;
            string question = deleteFiles ? "Are you sure you want to Delete the selected File(s)?" : "Are you sure you want to Remove the selected Record(s) from the Library?";
            if (ShowQuestion(question, rows.Count == 1 ? rows[0].sFullPath : rows.Count + " Records") != TaskDialogResult.Yes)
                return;
            if (!ChkPrevileges("DELETE", dbc, true))
                return;
            _SoundPlayer.Stop();

            DeleteParams parms = new DeleteParams();
            parms.deletedRows = rows;
            parms.bDeleteFiles = deleteFiles;
            parms.selectedIndex = dataGridResults.SelectedIndex;
            HashSet<string> deletedIds = new HashSet<string>(rows.Select(row => row.id.ToString()));
            for (int i = Math.Max(parms.selectedIndex, 0); i < dataGridResults.Items.Count; i++)
            {
                DataRowView view = dataGridResults.Items[i] as DataRowView;
                if (view != null && !deletedIds.Contains(Convert.ToString(view["id"])))
                {
                    parms.id = Convert.ToInt32(view["id"]);
                    parms.bFound2 = true;
                    break;
                }
            }

            // The window finds the rows to take out of the results by id, which needs the id
            // column as the table's key while it runs.
            DataColumn idColumn = _SoundDataTable.Columns["id"];
            bool keySet = false;
            bool allowDBNull = idColumn != null && idColumn.AllowDBNull;
            if (idColumn != null && _SoundDataTable.PrimaryKey.Length == 0)
            {
                try
                {
                    _SoundDataTable.PrimaryKey = new[] { idColumn };
                    keySet = true;
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Warning, "DeleteSelectedRecords: " + ex.Message);
                }
            }

            WindowDeleteProgress window = new WindowDeleteProgress(ref parms);
            window.Owner = this;
            window.ShowDialog();

            if (keySet)
            {
                _SoundDataTable.PrimaryKey = new DataColumn[0];
                idColumn.AllowDBNull = allowDBNull;
            }
            if (window.Results == ElveZoResults.OK)
                SetMark(deleteFiles ? "File(s) Deleted!" : "Record(s) Removed!");
        }

        /// <summary>
        /// Shows the Details tab and starts editing the value of the first of the given fields
        /// that the Details grid holds.
        /// </summary>
        private void EditDetailsField(params string[] fields)
        {
            tabsMain.SelectedIndex = 4;
            DataGridColumn valueColumn = dgdDetails.Columns.FirstOrDefault(c => Convert.ToString(c.Header) == "Value");
            if (valueColumn == null)
                return;
            foreach (string field in fields)
            {
                foreach (object item in dgdDetails.Items)
                {
                    DataRowView row = item as DataRowView;
                    if (row == null || string.Compare(Convert.ToString(row["Field"]), field.Replace("_", " "), StringComparison.OrdinalIgnoreCase) != 0)
                        continue;
                    dgdDetails.SelectedItem = item;
                    dgdDetails.ScrollIntoView(item);
                    dgdDetails.CurrentCell = new DataGridCellInfo(item, valueColumn);
                    dgdDetails.Focus();
                    dgdDetails.BeginEdit();
                    return;
                }
            }
            SetMark("No " + fields[0] + " field!");
        }
        #endregion
    }
}
