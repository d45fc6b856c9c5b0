/*
 * VST_Item is one row of the plugin rack. Each row reads and changes state held on
 * WindowMain.self, always turning its 1-based id into a 0-based plugin index by subtracting one.
 * Drag-enter and drag-leave play XAML storyboards that show or hide the upper and lower drop
 * markers used for reordering. Copy puts "VST:name:id" on the clipboard, and paste reads it back
 * to rebuild this slot from the source slot's chunk or parameters. Monitor rows, meaning any type
 * other than BH_VSTITEM_MAIN, show the Prcs and Pre checkboxes, which set flags on the main
 * window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Media;
using System.Collections.ObjectModel;


namespace ElveZo.UserControls
{
    /// <summary>
    /// Interaction logic for VST_Item.xaml
    /// </summary>
    public partial class VST_Item : UserControl
    {
        /// <summary>
        /// Stays -1 until the owner assigns it; every WindowMain plugin call and every VSTPlugins
        /// lookup uses id - 1, so id 1 is plugin index 0.
        /// </summary>
        public int id;                  //plugin index
        /// <summary>
        /// Set once in the constructor; only BH_VSTITEM_MAIN gets the main-slot layout, and every
        /// other value gets the monitor layout.
        /// </summary>
        BH_VSTITEM_TYPE vstitem_type;   //0: effect plugin, 1: monitor plugin

        /// <summary>
        /// Changed only by the chkPrcs handlers, and chkPrcs_Checked turns the box back off when
        /// the slot has no plugin name.
        /// </summary>
        public bool bPrcs;      // this flag indicates if this monitor plugin is for encoding monitoring, 
                                // so that it is only for monitor plugin
        public VST_Item(BH_VSTITEM_TYPE pvstitem_type)
        {
            id = -1;
            bPrcs = false;
            InitializeComponent();
            // Both drop markers start hidden, so none shows until a drag passes over this row.
            HideRctLower();
            HideRctUpper();
            // Paste stays off until a right-click finds clipboard text that starts with the "VST"
            // token.
            mnuitemCopyVstSlot.IsEnabled = true;
            mnuitemPasteVstSlot.IsEnabled = false;

            vstitem_type = pvstitem_type;
            // Main slots can be deleted; monitor slots show the Pre and Prcs checkboxes in place
            // of the delete button.
            if(vstitem_type == BH_VSTITEM_TYPE.BH_VSTITEM_MAIN)
            {
                btnDelVST.Visibility = Visibility.Visible;
                chkPrcs.Visibility = Visibility.Collapsed;
                chkPre.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnDelVST.Visibility = Visibility.Collapsed;
                chkPrcs.Visibility = Visibility.Visible;
                chkPre.Visibility = Visibility.Visible;
                // The right margins of chkPre, chkBypassVST and btnShowVST each grow by chkPre's
                // rendered width plus 3.
                chkPre.Margin = new Thickness(chkPre.Margin.Left, chkPre.Margin.Top, chkPre.Margin.Right + chkPre.RenderSize.Width + 3, chkPre.Margin.Bottom);
                chkBypassVST.Margin = new Thickness(chkBypassVST.Margin.Left, chkBypassVST.Margin.Top, chkBypassVST.Margin.Right + chkPre.RenderSize.Width + 3, chkBypassVST.Margin.Bottom);
                btnShowVST.Margin = new Thickness(btnShowVST.Margin.Left, btnShowVST.Margin.Top, btnShowVST.Margin.Right + chkPre.RenderSize.Width + 3, btnShowVST.Margin.Bottom);
            }
        }


        // callback for the drag enters
        void VSTItem_DragEnter(object sender, DragEventArgs e)
        {
            // Reacts only while another VST row is being dragged; dragging a row over itself shows
            // no marker.
            if (WindowMain.self.m_clsRealDragSource_VST != null && !WindowMain.self.m_clsRealDragSource_VST.Equals(this))
            {
                // IsMoveUpper_VST decides which edge marker to show for this target row.
                if (WindowMain.self.IsMoveUpper_VST(this))
                    ShowRctUpper();
                else
                    ShowRctLower();
            }
        }

        // callback for the drag leaves
        void VSTItem_DragLeave(object sender, DragEventArgs e)
        {
            // Both markers are hidden because this handler does not track which one was shown.
            HideRctLower();
            HideRctUpper();
        }

        // This is to show the lower drop indicator for drag and reorder
        public void ShowRctLower()
        {
            Storyboard myStoryboard = (Storyboard)FindResource("ShowRctLower");
            BeginStoryboard(myStoryboard);
        }

        // This is to hide the lower drop indicator for drag and reorder
        public void HideRctLower()
        {
            Storyboard myStoryboard = (Storyboard)FindResource("HideRctLower");
            BeginStoryboard(myStoryboard);
        }

        // This is to show the upper drop indicator for drag and reorder
        public void ShowRctUpper()
        {
            Storyboard myStoryboard = (Storyboard)FindResource("ShowRctUpper");
            BeginStoryboard(myStoryboard);
        }

        // This is to hide the upper drop indicator for drag and reorder
        public void HideRctUpper()
        {
            Storyboard myStoryboard = (Storyboard)FindResource("HideRctUpper");
            BeginStoryboard(myStoryboard);
        }

        /// <summary>
        /// Opens the path setup when the picker tree is empty; otherwise a second click hides a
        /// picker that is already visible.
        /// </summary>
        private void btnVST_Click(object sender, RoutedEventArgs e)
        {
            WindowMain.self.SnapFocus();
            if (WindowMain.self.treeVSTPicker.HasItems == false)
            {
                WindowMain.self.btnVSTPaths_Click(null, null);
            }
            else
            {
                System.Windows.Controls.Button btn = (System.Windows.Controls.Button)sender;
                if (WindowMain.self.grdVSTPicker.Visibility == Visibility.Visible)
                {
                    WindowMain.self.grdVSTPicker.Visibility = Visibility.Hidden;
                    return;
                }

                WindowMain.self.txtBoxVSTFilter.Text = "";
                // The window keeps this slot's 1-based id while the picker is open, and paste sets
                // the same field.
                WindowMain.self.vstButtonNumber = id;
                WindowMain.self.grdVSTPicker.Visibility = Visibility.Visible;
                // Places the picker under the button, offset by the rack's margin. For example, a
                // button with top margin 10 and height 20 in a rack with top margin 100 gives a
                // picker top of 130.
                WindowMain.self.grdVSTPicker.Margin = new Thickness(btn.Margin.Left + WindowMain.self.grdVSTRack.Margin.Left,
                                                        btn.Margin.Top + btn.Height + WindowMain.self.grdVSTRack.Margin.Top,
                                                        btn.Margin.Right,
                                                        btn.Margin.Bottom);
                WindowMain.self.txtBoxVSTFilter.Focus();

                TreeItemVST processingItem = WindowMain.self.treeVSTPicker.SelectedItem as TreeItemVST;
                if (processingItem != null)
                {
                    // The picker opens with no tree item selected.
                    processingItem.IsSelected = false;
                }
            }
        }

        private void chkBypassVST_Checked(object sender, RoutedEventArgs e)
        {
            // The bypass, show and delete handlers all pass the 0-based plugin index id - 1.
            WindowMain.self.bypassVSTPlugin(id - 1, true);
        }

        private void chkBypassVST_UnChecked(object sender, RoutedEventArgs e)
        {
            WindowMain.self.bypassVSTPlugin(id - 1, false);
        }

        private void btnShowVST_Click(object sender, RoutedEventArgs e)
        {
            WindowMain.self.showVSTPlugin(id - 1);
        }

        private void btnDelVST_Click(object sender, RoutedEventArgs e)
        {
            WindowMain.self.DelVSTItem(id - 1);
        }

        /// <summary>
        /// Sets up the context menu before it opens: Copy needs a plugin name on the button, and
        /// Paste needs clipboard text whose first colon-separated token is "VST", the prefix Copy
        /// writes.
        /// </summary>
        private void VSTItem_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            String strVSTInfo = System.Windows.Clipboard.GetText();
            // decide if the Copy is enabled or not
            if( btnVST.Content.Equals("") )
            {
                mnuitemCopyVstSlot.IsEnabled = false;
            }
            else
            {
                mnuitemCopyVstSlot.IsEnabled = true;
            }

            // decide if the Paste is enabled or not
            if( String.IsNullOrEmpty(strVSTInfo) )
            {
                mnuitemPasteVstSlot.IsEnabled = false;
            }
            else
            {
                // Split always returns at least one token, so strTokens[0] exists even when the
                // text has no colon.
                String [] strTokens = strVSTInfo.Split(':');

                if( strTokens[0].Equals("VST") )
                {         // in case of VST plugin
                    mnuitemPasteVstSlot.IsEnabled = true;
                }
                else
                {
                    mnuitemPasteVstSlot.IsEnabled = false;
                }
            }
        }

        private void mnuitemCopyVstSlot_Click(object sender, RoutedEventArgs e)
        {
            // With Reverb on slot id 3, the clipboard gets "VST:Reverb:3". An empty slot puts an
            // empty string on the clipboard, which turns Paste off at the next right-click, yet
            // the beep and the label still appear.
            String strVSTName = btnVST.Content.ToString();
            System.Media.SystemSounds.Beep.Play();
            WindowMain.self.lblInfo.Content = "Parameters Copied!";
            WindowMain.self.lblInfo.Visibility = Visibility.Visible;

            if (String.IsNullOrEmpty(strVSTName) == false)
            {
                strVSTName = "VST:" + strVSTName + ":" + id.ToString();
            }
            Clipboard.SetText(strVSTName);
        }
        
        /// <summary>
        /// Rebuilds this slot as a copy of the slot named on the clipboard, taking the plugin name
        /// from token 1 and the source id from token 2.
        /// </summary>
        private void mnuitemPasteVstSlot_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                String strVSTInfo = Clipboard.GetText();

                String[] strTokens = strVSTInfo.Split(':');

                String strVSTName = btnVST.Content.ToString();
                // Pasting a slot onto itself, with the same name and id, does nothing.
                if (strVSTInfo != null && strTokens[0].Equals("VST") && !String.IsNullOrEmpty(strVSTName))
                {
                    strVSTName = "VST:" + strVSTName + ":" + id.ToString();
                    if (strVSTName == strVSTInfo)
                    {
                        return;
                    }
                }
                if (strVSTInfo != null && strTokens[0].Equals("VST"))
                {         // in case of VST plugin
                    // A missing third token or a non-numeric id throws here, and the catch below
                    // reports the failure.
                    int iSrcIndex = Convert.ToInt32(strTokens[2]);
                    WindowMain.self.vstButtonNumber = id;
                    WindowMain.self.vstSlots[WindowMain.self.vstButtonNumber - 1].Content = strTokens[1];
                    WindowMain.self.txtBoxVSTFilter.Text = "";
                    WindowMain.self.grdVSTPicker.Visibility = Visibility.Hidden;

                    // A new VSTPlugin replaces the target before setup, and isVSTPasting is true
                    // only for the setupVSTPlugin call.
                    WindowMain.self._SoundPlayer.VSTPlugins[id - 1] = new VSTPlugin();
                    WindowMain.self.isVSTPasting = true;
                    WindowMain.self.setupVSTPlugin(WindowMain.self.vstButtonNumber - 1);
                    WindowMain.self.isVSTPasting = false;

                    byte[] chunk;
                    // The source's chunk is used when it has one. When LoadChunk returns null,
                    // LoadParams supplies a parameter list and may fill chunk through ref. For
                    // example, pasting from id 2 to id 4 reads index 1 and writes index 3.
                    chunk = WindowMain.self._SoundPlayer.VSTPlugins[iSrcIndex - 1].LoadChunk();
                    ObservableCollection<float> lstParams = null;
                    if (chunk == null)
                    {
                        lstParams = WindowMain.self._SoundPlayer.VSTPlugins[iSrcIndex - 1].LoadParams(ref chunk);
                    }

                    // The result of SetParams decides whether the editor opens with a success
                    // message or only the failure message appears.
                    bool isSetParam = WindowMain.self._SoundPlayer.VSTPlugins[id - 1].SetParams(lstParams, chunk);
                    WindowMain.self._SoundPlayer.VSTPlugins[id - 1].Scope = id - 1;

                    WindowMain.self.SetProcessTabStatusLight();
                    if (isSetParam == true)
                    {
                        WindowMain.self._SoundPlayer.VSTPlugins[id - 1].ShowEditor();
                        System.Media.SystemSounds.Beep.Play();
                        WindowMain.self.lblInfo.Content = "Parameters Pasted!";
                    }
                    else
                    {
                        WindowMain.self.lblInfo.Content = "Failed to Paste Parameters!";
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "mnuitemPasteVstSlot_Click() - " + ex.ToString());
                WindowMain.self.lblInfo.Content = "Failed to Paste Parameters!";
            }
        }
        
        private void mnuitemRemoveVstSlot_Click(object sender, RoutedEventArgs e)
        {
            // Clears the slot name and runs the slot setup again for this index.
            btnVST.Content = "";
            WindowMain.self.setupVSTPlugin(id - 1);
            WindowMain.self.SetProcessTabStatusLight();
            WindowMain.self.SnapFocus();

            WindowMain.self.vstButtonNumber = id;
            // Only the two slots just past the m_nVstCnt main slots count here. With m_nVstCnt 4,
            // id 5 passes 0 and id 6 passes 1 to ChangeMonCheckCtrlsOpacity.
            if (WindowMain.self.vstButtonNumber - 1 == WindowMain.self.m_nVstCnt
                || WindowMain.self.vstButtonNumber - 1 == WindowMain.self.m_nVstCnt + 1)
            {
                WindowMain.self.ChangeMonCheckCtrlsOpacity(true, WindowMain.self.vstButtonNumber - 1 - WindowMain.self.m_nVstCnt);
            }
        }

        private void chkPrcs_Checked(object sender, RoutedEventArgs e)
        {
            String strVSTName = btnVST.Content.ToString();
            // An empty monitor slot cannot be marked for processing; the box is turned back off
            // and the user is asked to pick a plugin.
            if (String.IsNullOrEmpty(strVSTName))
            {
                e.Handled = true;
                chkPrcs.IsChecked = false;
                WindowMain.self.lblInfo.Content = "Select the Monitor Plugin!";
                return;
            }

            bPrcs = true;
            // White text marks the box as active, and unchecking restores the grey.
            chkPrcs.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
        }

        private void chkPrcs_Unchecked(object sender, RoutedEventArgs e)
        {
            bPrcs = false;
            chkPrcs.Foreground = new SolidColorBrush(Color.FromArgb(255, 157, 166, 177));
        }

        private void chkPre_Checked(object sender, RoutedEventArgs e)
        {
            String strVSTName = btnVST.Content.ToString();
            if (String.IsNullOrEmpty(strVSTName))
            {
                e.Handled = true;
                WindowMain.self.lblInfo.Content = "Select the Monitor Plugin!";
                chkPre.IsChecked = false;
                return;
            }
            // The slot just past the main slots (id m_nVstCnt + 1) is the first monitor; any other
            // id sets the second-monitor flag. With m_nVstCnt 4, id 5 is the first monitor.
            if (id == WindowMain.self.m_nVstCnt + 1)
            {
                WindowMain.self.isPreFirstMon = true;
            }
            else
            {
                WindowMain.self.isPreSecondMon = true;
            }
            // makePreMonVSTs runs after the flag changes, so it reads the new Pre state.
            WindowMain.self.makePreMonVSTs();
            chkPre.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
        }

        private void chkPre_Unchecked(object sender, RoutedEventArgs e)
        {
            // The flag is cleared, and the monitor chain rebuilt, only when that flag was set.
            if (id == WindowMain.self.m_nVstCnt + 1)
            {
                if(WindowMain.self.isPreFirstMon)
                {
                    WindowMain.self.isPreFirstMon = false;
                    WindowMain.self.makePreMonVSTs();
                }
            }
            else
            {
                if(WindowMain.self.isPreSecondMon)
                {
                    WindowMain.self.isPreSecondMon = false;
                    WindowMain.self.makePreMonVSTs();
                }
            }
            String strVSTName = btnVST.Content.ToString();
            // When the slot is empty, every plugin window in VSTPlugins is hidden by index.
            if(String.IsNullOrEmpty(strVSTName))
            {
                for (int i = 0; i < WindowMain.self._SoundPlayer.VSTPlugins.Count; i++)
                {
                    WindowMain.self._SoundPlayer.VSTHide(i);
                }
            }
            chkPre.Foreground = new SolidColorBrush(Color.FromArgb(255, 157, 166, 177));
        }
    }
}
