/*
 * Edits the program's drive remapping settings in a modal dialog that reads and writes the shared
 * WindowMain.settings object directly, with no separate save step. Window_Loaded fills four
 * from/to path pairs, the find and replace text and two combo boxes; the ID combo is built from
 * database IDs and the drive combo from WindowMain.volumes. Select stores the chosen ID and drive
 * pair and refreshes the main window's results. Commit rewrites the folder column in the database
 * after a confirmation prompt. The main window is blacked out on load and restored on closing, so
 * those two calls always come in pairs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowDriveReMapping.xaml
    /// </summary>
    public partial class WindowDriveReMapping : Window
    {
        /// <summary>
        /// Source text for the paste handlers, which copy it into the find box or the first empty
        /// "from" box; nothing in this class assigns it.
        /// </summary>
        public string path;


        public WindowDriveReMapping()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Undone by Window_Closing, so every way of closing the dialog lifts the blackout.
            WindowMain.self.BlackOut(true);

            txtBoxDriveMapFrom1.Text = WindowMain.settings.sSubstPathsFrom[0];
            txtBoxDriveMapFrom2.Text = WindowMain.settings.sSubstPathsFrom[1];
            txtBoxDriveMapFrom3.Text = WindowMain.settings.sSubstPathsFrom[2];
            txtBoxDriveMapFrom4.Text = WindowMain.settings.sSubstPathsFrom[3];

            txtBoxDriveMapTo1.Text = WindowMain.settings.sSubstPathsTo[0];
            txtBoxDriveMapTo2.Text = WindowMain.settings.sSubstPathsTo[1];
            txtBoxDriveMapTo3.Text = WindowMain.settings.sSubstPathsTo[2];
            txtBoxDriveMapTo4.Text = WindowMain.settings.sSubstPathsTo[3];


            txtBoxDriveMapFind.Text = WindowMain.settings.DriveMapFindText;
            txtBoxDriveMapReplace.Text = WindowMain.settings.DriveMapRelpaceText;


            // The three help texts start hidden and are shown only while the mouse is over their
            // info controls.
            txtInfoTop.Visibility = Visibility.Hidden;
            txtInfoMiddle.Visibility = Visibility.Hidden;
            txtInfoBottom.Visibility = Visibility.Hidden;

            List<string> existsInDb = WindowMain.self.dbc.GetHDIds();

            // The blank entry at index 0 means no ID is chosen. The saved substSerial, when set,
            // always sits at index 1, ahead of the database IDs.
            List<string> Ids = new List<string>();
            Ids.Add("");

            if (WindowMain.settings.substSerial.Length > 0)
            {
                Ids.Add(WindowMain.settings.substSerial);
            }

            // Set only when the saved serial is found among the database IDs; it picks index 1
            // instead of the blank entry.
            bool bIdMapped = false;

            // Used as a set: the keys drop duplicate IDs, and the empty values are never read.
            Dictionary<string, string> idsInList = new Dictionary<string, string>();

            if (existsInDb.Count > 0)
            {
                foreach (string sId in existsInDb)
                {
                    // Only IDs longer than 11 characters are considered. For example
                    // "xx1234>abcde" has 12 characters, so it splits into "xx1234" and "abcde",
                    // drops the first two characters and yields "1234".
                    if (sId.Length > 11)
                    {
                        char[] delim = { '>' };
                        string[] sBits = sId.Split(delim);

                        if (sBits.Length > 0 && sBits[0].Length > 2)
                        {
                            bool bAlsoMapped = false;
                            string sCurrentChange = sBits[0].Substring(2);

                            // A match with the saved serial is left out here because it was
                            // already added at index 1.
                            if (WindowMain.settings.substSerial.Length > 0 && sCurrentChange.CompareTo(WindowMain.settings.substSerial) == 0)
                            {
                                bAlsoMapped = bIdMapped = true;
                            }

                            if (!bAlsoMapped)
                            {
                                int iId = -1;
                                // Only numeric IDs go into the list; "12ab" fails TryParse and is
                                // skipped.
                                bool bSuccess = int.TryParse(sCurrentChange, out iId);
                                if (bSuccess && idsInList.ContainsKey(sCurrentChange) == false)
                                {
                                    idsInList.Add(sCurrentChange, "");
                                }
                            }
                        }

                    }
                }
            }

            Ids.AddRange(idsInList.Keys);

            cmbReMapingIDFrom.Items.Clear();

            foreach (string s in Ids)
                cmbReMapingIDFrom.Items.Add(s);

            // If substSerial is set but missing from the database, it still shows at index 1, but
            // the blank entry is selected.
            if (bIdMapped)
            {
                cmbReMapingIDFrom.SelectedIndex = 1;
            }
            else
            {
                cmbReMapingIDFrom.SelectedIndex = 0;
            }

			// drive mapping to;
			bool bDriveMapped = false;
            cmbReMapingIDTo.Items.Clear();
            cmbReMapingIDTo.Items.Add("");
            if (WindowMain.settings.substDrive.Length > 0)
            {
				cmbReMapingIDTo.Items.Add(WindowMain.settings.substDrive);
			}

			foreach (MountedVolume v in WindowMain.volumes)
            {
                bool bAlsoMapped = false;
                if (WindowMain.settings.substDrive.Length > 0 && v.Drive.CompareTo(WindowMain.settings.substDrive) == 0)
                {
                    bAlsoMapped = bDriveMapped = true;
                }

                if (!bAlsoMapped)
                {
                    cmbReMapingIDTo.Items.Add(v.Drive);
                }
            }

            if (bDriveMapped)
            {
                cmbReMapingIDTo.SelectedIndex = 1;
            }
            else
            {
                cmbReMapingIDTo.SelectedIndex = 0;
            }

            // Setting IsChecked here can raise the Checked or Unchecked handler, which writes the
            // same state back to the menu item.
            if (WindowMain.self.mnuDriveReMapping.IsChecked)
            {
                chkEnable.IsChecked = true;
				grdTop.Opacity = 1.0;
			}
            else
            {
				chkEnable.IsChecked = false;
				grdTop.Opacity = 0.40;
			}

        }

        public void ShowDialog(Window owner)
        {
            this.Owner = owner;
            base.ShowDialog();
        }

        /// <summary>
        /// Also opens the window modally through base.ShowDialog, so it blocks the caller just as
        /// ShowDialog does.
        /// </summary>
        public void Show(Window owner)
        {
            this.Owner = owner;
            base.ShowDialog();
        }



        private void anyControl_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        /// <summary>
        /// Copies all four pairs back into settings on every key release, whichever box changed, so
        /// the settings always match the boxes.
        /// </summary>
        private void txtBoxDriveMap_KeyUp(object sender, KeyEventArgs e)
        {
                WindowMain.settings.sSubstPathsFrom[0] = txtBoxDriveMapFrom1.Text;
                WindowMain.settings.sSubstPathsTo[0] = txtBoxDriveMapTo1.Text;

                WindowMain.settings.sSubstPathsFrom[1] = txtBoxDriveMapFrom2.Text;
                WindowMain.settings.sSubstPathsTo[1] = txtBoxDriveMapTo2.Text;

                WindowMain.settings.sSubstPathsFrom[2] = txtBoxDriveMapFrom3.Text;
                WindowMain.settings.sSubstPathsTo[2] = txtBoxDriveMapTo3.Text;

                WindowMain.settings.sSubstPathsFrom[3] = txtBoxDriveMapFrom4.Text;
                WindowMain.settings.sSubstPathsTo[3] = txtBoxDriveMapTo4.Text;
        }

        private void anyControl_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        private void btnReMappingSelect_Click(object sender, RoutedEventArgs e)
        {
            // Both combos need a selected item. The blank entry still passes this check and is
            // handled by the length tests below.
            if(cmbReMapingIDFrom.SelectedValue == null || cmbReMapingIDTo.SelectedValue == null)
            {
                return;
            }

            string sFrom = cmbReMapingIDFrom.SelectedValue.ToString();
            string sTo = cmbReMapingIDTo.SelectedValue.ToString();

            // With remapping on and both values chosen, the matching volume's Serial is changed in
            // place under a lock on the shared volume list. Otherwise, including when either value
            // is blank, only the settings are stored and the volume list is rebuilt.
            if (WindowMain.settings.bDriveMapping && sFrom.Length > 0 && sTo.Length > 0)
            {
                lock (WindowMain.volumes)
                {
                    int iMounted = -1;
                    int cnt = 0;
                    foreach (MountedVolume v in WindowMain.volumes)
                    {
                        if (v.Drive == sTo)
                        {
                            iMounted = cnt;                            
                            v.Serial = sFrom;
                            break;
                        }
                        cnt++;
                    }
                }

                WindowMain.settings.substSerial = sFrom;
                WindowMain.settings.substDrive = sTo;
            }
            else
            {
                WindowMain.settings.substSerial = sFrom;
                WindowMain.settings.substDrive = sTo;
                WindowMain.self.FillVolumes();
            }
            // Runs on both paths so the results reflect the new mapping.
            WindowMain.self.FillResults(false);
        }

        private void cmbName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
        }



        private void lblRemapInfo_MouseEnter(object sender, MouseEventArgs e)
        {
            txtInfoTop.Visibility = Visibility.Visible;
        }

        private void lblRemapInfo_MouseLeave(object sender, MouseEventArgs e)
        {
            txtInfoTop.Visibility = Visibility.Hidden;
        }

        private void btnDriveReMappingClose_Clicked(object sender, RoutedEventArgs e)
        {
            // Find and replace text is saved only here and in Commit; closing with Escape leaves
            // the settings unchanged.
            WindowMain.settings.DriveMapFindText    = txtBoxDriveMapFind.Text;
            WindowMain.settings.DriveMapRelpaceText = txtBoxDriveMapReplace.Text;
            Close();
        }

        private void btnReMappingCommit_Click(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.DriveMapFindText = txtBoxDriveMapFind.Text;
            WindowMain.settings.DriveMapRelpaceText = txtBoxDriveMapReplace.Text;

            // Any answer other than No continues with the replace.
            Sid.Windows.Controls.TaskDialogResult res = WindowMain.ShowQuestion("Are you sure you want to physically change the Database??",
                "Pressing 'YES' will physically Find and Replace the [folder] field in the current selected Database with these values.  This can NOT be undone unless you reverse the values and press 'Commit' again.");

            if(res == Sid.Windows.Controls.TaskDialogResult.No)
                return;

           this.Cursor = Cursors.Wait;
            bool bCommited = false;
			// Reads .Value directly, so this assumes the checkbox is never in the null
			// (indeterminate) state.
			bool bCommit = chkChangePathAlso.IsChecked.Value;

            if (!string.IsNullOrEmpty(txtBoxDriveMapFind.Text) && !string.IsNullOrEmpty(txtBoxDriveMapReplace.Text))
            {
               // The first call passes false and always runs. The call with true runs only when
               // the "change path also" box is ticked, and its result then replaces the first one
               // in bCommited.
               bCommited = WindowMain.self.dbc.ReplaceInFolderColumn(txtBoxDriveMapFind.Text.Trim(), txtBoxDriveMapReplace.Text.Trim(), false);
               if (bCommit)
               {
                   bCommited = WindowMain.self.dbc.ReplaceInFolderColumn(txtBoxDriveMapFind.Text.Trim(), txtBoxDriveMapReplace.Text.Trim(), true);
               }
            }

            // Results are refreshed and the success message is shown only when the last replace
            // call reported success.
            if (bCommited)
            {
                WindowMain.self.FillResults(false);
                WindowMain.self.ShowInfoStripMessage("Changes Committed!!");
                System.Media.SystemSounds.Beep.Play();
            }
            // Reached on every path after the prompt, so the wait cursor set above is always
            // reset.
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Keeps the menu item and the full opacity in step with the checkbox; unchecking dims the
        /// top grid to 40%.
        /// </summary>
        private void chkEnabled_Checked(object sender, RoutedEventArgs e)
        {
            grdTop.Opacity = 1.0;
            WindowMain.self.mnuDriveReMapping.IsChecked = true;
        }

        private void chkEnabled_Unchecked(object sender, RoutedEventArgs e)
        {
            grdTop.Opacity = 0.40;
            WindowMain.self.mnuDriveReMapping.IsChecked = false;
        } 

        private void btnnfoMiddle_MouseEnter(object sender, MouseEventArgs e)
        {
            txtInfoMiddle.Visibility = Visibility.Visible;
        }

        private void btnnfoMiddle_MouseLeave(object sender, MouseEventArgs e)
        {
            txtInfoMiddle.Visibility = Visibility.Hidden;
        }

        private void btnnfoBottom_MouseEnter(object sender, MouseEventArgs e)
        {
            txtInfoBottom.Visibility = Visibility.Visible;
        }

        private void btnnfoBottom_MouseLeave(object sender, MouseEventArgs e)
        {
            txtInfoBottom.Visibility = Visibility.Hidden;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Escape closes through Close(), skipping the close button's save of the find and
                // replace text.
                case Key.Escape:
                    {
                        this.Close();
                        e.Handled = true;
                        break;
                    }
            }
        }

        private void BtnPaste_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            txtBoxDriveMapFind.Text = path;
        }

        /// <summary>
        /// Fills the first empty "from" box among boxes 1 to 3 and stores it in the matching
        /// settings slot. When all three are filled, box 4 is overwritten even if it already has
        /// text.
        /// </summary>
        private void BtnPasteTop_Click(object sender, RoutedEventArgs e)
        {
            if(txtBoxDriveMapFrom1.Text == "")
            {
                txtBoxDriveMapFrom1.Text = path;
                WindowMain.settings.sSubstPathsFrom[0] = txtBoxDriveMapFrom1.Text;
                return;
            }
            if (txtBoxDriveMapFrom2.Text == "")
            {
                txtBoxDriveMapFrom2.Text = path;
                WindowMain.settings.sSubstPathsFrom[1] = txtBoxDriveMapFrom2.Text;
                return;
            }
            if (txtBoxDriveMapFrom3.Text == "")
            {
                txtBoxDriveMapFrom3.Text = path;
                WindowMain.settings.sSubstPathsFrom[2] = txtBoxDriveMapFrom3.Text;
                return;
            }
            txtBoxDriveMapFrom4.Text = path;
            WindowMain.settings.sSubstPathsFrom[3] = txtBoxDriveMapFrom4.Text;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WindowMain.self.BlackOut(false);
        }
    }
}
