/*
 * Routes the main window's keyboard shortcuts and holds the reverse, rename, metadata-copy and
 * option-window helpers that those keys and the menus call. Window_KeyDown drops keys whose focus
 * lies inside the details grid and uses one early key to load a database. It then splits on
 * modifiers: Ctrl combinations, Shift combinations, and plain keys, which only act while bFocus is
 * false. Reversing decodes a file with BASS and runs it through a BASS_FX reverse stream, writing
 * PCM into the temp folder. It then sets strTempReversedFile and IsReversed so that playback uses
 * the reversed copy. Region reversal runs in two calls around the transfer window, linked by
 * bReverseAfterCopy.
 */
using System;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Enc;
using Un4seen.Bass.AddOn.Fx;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridRow = System.Windows.Controls.DataGridRow;
using File = System.IO.File;
using Path = System.IO.Path;

namespace ElveZo
{
  public partial class WindowMain : Window, IWin32Window, IComponentConnector, IStyleConnector
  {
    /// <summary>
    /// Set the first time the start-screen key loads a database, and never cleared in this file, so
    /// that shortcut fires at most once while the window lives.
    /// </summary>
    private bool bStartKeyUsed = false;

    /// <summary>
    /// Each branch that acts sets e.Handled so the key stops routing further. Branches that leave
    /// it unset let the key reach other handlers. With Alt held, nothing below runs.
    /// </summary>
    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
      bool flag = false;
      // Walks up the visual tree from the focused element. If dgdDetails is an ancestor, the key
      // belongs to editing in the details grid and the window ignores it. A focused element that
      // is not a DependencyObject gives null, so the loop does not run and the key is processed.
      for (DependencyObject parent = Keyboard.FocusedElement as DependencyObject; parent != null; parent = VisualTreeHelper.GetParent(parent))
      {
        if (parent == dgdDetails)
        {
          flag = true;
          break;
        }
      }
      if (flag)
        return;
      // The first key before any search loads the last used database, as the start screen says.
      if (!bSearched && !bStartKeyUsed && settings.strDatabase != "")
      {
        bStartKeyUsed = true;
        // The handler is called directly with null sender and args, the same way the other menu
        // actions are reused below.
        mnuItemStartLoadDB_Click((object) null, (RoutedEventArgs) null);
        e.Handled = true;
        return;
      }
      // Either Ctrl key counts. Shift inside Ctrl combinations is read from the WinForms modifier
      // state, not from the WPF event.
      if (Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))
      {
        switch (e.Key)
        {
          // Ctrl+B is swallowed with no action.
          case System.Windows.Input.Key.B:
            e.Handled = true;
            break;
          case System.Windows.Input.Key.C:
            // Ctrl+Shift+C clears all four search boxes. Plain Ctrl+C only marks the key handled,
            // so it goes no further.
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift)
              ClearAllSearchBoxes();
            e.Handled = true;
            break;
          case System.Windows.Input.Key.D:
            // Ctrl+D, F, G and H put focus in search boxes 1 to 4 and select their text, the same
            // as the plain D, F, G and H keys further down.
            Keyboard.Focus((IInputElement) txtBoxSearch1);
            SelectTextOnFocus();
            e.Handled = true;
            break;
          case System.Windows.Input.Key.E:
            menuItemWwiseTransfer_Click((object) null, (RoutedEventArgs) null);
            e.Handled = true;
            break;
          case System.Windows.Input.Key.F:
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift)
            {
              mnuForceShowAllRecords_Click((object) null, (RoutedEventArgs) null);
            }
            else
            {
              Keyboard.Focus((IInputElement) txtBoxSearch2);
              SelectTextOnFocus();
            }
            e.Handled = true;
            break;
          case System.Windows.Input.Key.G:
            Keyboard.Focus((IInputElement) txtBoxSearch3);
            SelectTextOnFocus();
            e.Handled = true;
            break;
          case System.Windows.Input.Key.H:
            Keyboard.Focus((IInputElement) txtBoxSearch4);
            SelectTextOnFocus();
            e.Handled = true;
            break;
          case System.Windows.Input.Key.I:
            // Playback is paused before the import call, and focus is sent to the first search box
            // after the import call returns.
            _SoundPlayer.Pause();
            mnuImportFiles_Click((object) this, (RoutedEventArgs) null);
            e.Handled = true;
            Keyboard.Focus((IInputElement) txtBoxSearch1);
            break;
          case System.Windows.Input.Key.L:
            btnPeekTreeLibraryAdd_Click((object) null, (RoutedEventArgs) null);
            e.Handled = true;
            break;
          case System.Windows.Input.Key.M:
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift)
            {
              // Ctrl+Shift+M is the two-press metadata copy in MashAndReplace. Ctrl+M without
              // Shift adds a loop point.
              MashAndReplace();
            }
            else
            {
              AddLoopPoint();
            }
            e.Handled = true;
            break;
          case System.Windows.Input.Key.N:
            _SoundPlayer.Pause();
            // Ctrl+N creates a database and Ctrl+O opens one. Each pauses playback first, then
            // reports the change with true for a new database and false for an opened one.
            CreateDatabase();
            NotifyDBChangeStatus(true);
            e.Handled = true;
            txtBoxSearch1.Focus();
            break;
          case System.Windows.Input.Key.O:
            _SoundPlayer.Pause();
            OpenDatabase();
            NotifyDBChangeStatus(false);
            e.Handled = true;
            Keyboard.Focus((IInputElement) txtBoxSearch1);
            break;
          case System.Windows.Input.Key.Q:
            quit((object) null, (RoutedEventArgs) null);
            e.Handled = true;
            break;
          case System.Windows.Input.Key.R:
            // Ctrl+R reverses with bRefresh true, so the waveform is redrawn and the reversed copy
            // is loaded paused.
            ReverseFile(true);
            e.Handled = true;
            break;
          case System.Windows.Input.Key.S:
          case System.Windows.Input.Key.U:
          case System.Windows.Input.Key.V:
          case System.Windows.Input.Key.Y:
          // Ctrl+S, U, V, Y and any key not listed go to Window.OnKeyDown and are then marked
          // handled. Listing them next to default gives the same result as default alone.
          default:
            base.OnKeyDown(e);
            e.Handled = true;
            break;
          case System.Windows.Input.Key.T:
            // Ctrl+Shift+T trims destructively when the yellow in-marker is visible, and otherwise
            // sets the transfer path. Ctrl+T without Shift pauses playback and calls
            // AddToTaglist(true).
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift)
            {
              if (mrkInYellow.Visibility == Visibility.Visible)
                TrimDestructively();
              else
                SetTransferPath();
            }
            else
            {
              _SoundPlayer.Pause();
              AddToTaglist(true);
            }
            e.Handled = true;
            break;
          case System.Windows.Input.Key.W:
            _SoundPlayer.Pause();
            // Ctrl+Shift+W calls SetWaveEditor(1), and Ctrl+W calls OpenInWaveEditor(2). Plain W,
            // further down, opens with 1.
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift)
              SetWaveEditor(1);
            else
              OpenInWaveEditor(2);
            e.Handled = true;
            break;
          case System.Windows.Input.Key.X:
            // Ctrl+X only sends the file when treeModules is visible, but the key is marked
            // handled either way.
            if (treeModules.Visibility == Visibility.Visible)
              SendFileToActiveSlot();
            e.Handled = true;
            break;
          case System.Windows.Input.Key.Z:
            // The && short-circuits, so ConvertToFlac runs only with Shift held, and the mark is
            // shown only when it returns true. This case leaves e.Handled unset.
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift && ConvertToFlac())
              SetMark("Converted to FLAC!");
            break;
          case System.Windows.Input.Key.Subtract:
            // Only Ctrl+Shift+Subtract steps the version down. Ctrl+Subtract alone stays unhandled
            // and keeps routing.
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift)
            {
              SetVersionDown();
              e.Handled = true;
            }
            break;
          case System.Windows.Input.Key.F1:
            // Ctrl+F1 switches between two layouts, using the working area of the screen that
            // holds the window's centre point. When the window Width equals the primary screen's
            // full width, the window is sized to its content and centred. Otherwise it takes the
            // working area's full width and half its height, with integer division, so 1040
            // becomes 520, and is moved toward the bottom.
            System.Drawing.Rectangle workingArea = Screen.GetWorkingArea(new System.Drawing.Point((int) Left + (int) (ActualWidth / 2.0), (int) Top + (int) (ActualHeight / 2.0)));
            int height = workingArea.Height;
            int width = workingArea.Width;
            workingArea = Screen.GetWorkingArea(new System.Drawing.Point((int) Left + (int) (ActualWidth / 2.0), (int) Top + (int) (ActualHeight / 2.0)));
            int x = workingArea.Location.X;
            workingArea = Screen.GetWorkingArea(new System.Drawing.Point((int) Left + (int) (ActualWidth / 2.0), (int) Top + (int) (ActualHeight / 2.0)));
            int y = workingArea.Location.Y;
            if (Width == Screen.PrimaryScreen.Bounds.Width)
            {
              SizeToContent = SizeToContent.WidthAndHeight;
              Width = 0.0;
              Left = (double) y + ((double) width - ActualWidth) / 2.0;
              Top = ((double) height - ActualHeight) / 2.0;
              Height = 0.0;
            }
            else
            {
              SizeToContent = SizeToContent.Manual;
              Left = (double) y;
              Height = (double) (height / 2);
              Top = (double) height - ActualHeight;
              Width = (double) width;
            }
            e.Handled = true;
            break;
        }
      }
      else if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Alt) != System.Windows.Forms.Keys.Alt)
      {
        if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift)
        {
          // While bFocus is true, Shift combinations do nothing and the key is left unhandled.
          if (bFocus)
            return;
          switch (e.Key)
          {
            case System.Windows.Input.Key.C:
              SetFocusToCategories();
              e.Handled = true;
              break;
            case System.Windows.Input.Key.H:
              // Shift+H toggles handles by calling the Checked or Unchecked handler directly
              // instead of setting IsChecked. The test "GetValueOrDefault() == false & HasValue"
              // is true only for an explicit false, so a null state takes the Unchecked path. Lite
              // editions only swallow the key.
              if (!IsLite)
              {
                bool? isChecked = chkHandles.IsChecked;
                bool flag1 = false;
                if (isChecked.GetValueOrDefault() == flag1 & isChecked.HasValue)
                  chkHandles_Checked((object) null, (RoutedEventArgs) null);
                else
                  chkHandles_Unchecked((object) null, (RoutedEventArgs) null);
              }
              e.Handled = true;
              break;
            case System.Windows.Input.Key.I:
              if (!IsLite)
              {
                bool? isChecked = chkInLine.IsChecked;
                bool flag2 = false;
                if (isChecked.GetValueOrDefault() == flag2 & isChecked.HasValue)
                  chkInLine_Checked((object) null, (RoutedEventArgs) null);
                else
                  chkInLine_Unchecked((object) null, (RoutedEventArgs) null);
              }
              e.Handled = true;
              break;
            case System.Windows.Input.Key.R:
              // Shift+R uses the same explicit-false test for the reference option. Unlike H and
              // I, it has no edition check.
              bool? isChecked1 = chkReference.IsChecked;
              bool flag3 = false;
              if (isChecked1.GetValueOrDefault() == flag3 & isChecked1.HasValue)
                mnuRFWP_Checked((object) null, (RoutedEventArgs) null);
              else
                mnuRFWP_Unchecked((object) null, (RoutedEventArgs) null);
              e.Handled = true;
              break;
            case System.Windows.Input.Key.S:
              // XfertoPTBinOnly is cleared before the checked taglist items are spotted, as it is
              // for plain S below.
              XfertoPTBinOnly = false;
              mnuTaglistSpotCheckedToTrack_Click((object) null, (RoutedEventArgs) null);
              e.Handled = true;
              break;
            case System.Windows.Input.Key.T:
              // Shift+T exists only in Ultra. An explicit true turns the thesaurus off, and false
              // or null turns it on.
              if (IsUltra)
              {
                bool? isChecked = chkThesaurus.IsChecked;
                bool flag4 = true;
                if (isChecked.GetValueOrDefault() == flag4 & isChecked.HasValue)
                  ThesaurusDisabled();
                else
                  ThesaurusEnabled();
              }
              e.Handled = true;
              break;
            case System.Windows.Input.Key.X:
              mnuTaglistXferCheckedToPool_Click((object) null, (RoutedEventArgs) null);
              e.Handled = true;
              break;
            // Oem2 is the '/' and '?' key on a US layout. Shift+Oem2 plays a random file.
            case System.Windows.Input.Key.Oem2:
              btnPlayRandom_Clk((object) this, (RoutedEventArgs) null);
              e.Handled = true;
              break;
          }
        }
        else if (!bFocus)
        {
          // On the browser tab (TabState 3) with "ignore key commands" ticked, a key jumps to the
          // first row whose first-column text starts with the key's name. Key.ToString gives "A"
          // for A but "D1" for the digit 1, so digit keys don't match names starting with "1".
          // StartsWith is case-sensitive, so "A" finds "Audio" but not "audio".
          if (TabState == 3 && chkIgnoreKeyCommands.IsChecked.Value)
          {
            for (int index = 0; index < ((ItemsControl) dgdBrowser).Items.Count; ++index)
            {
              // ContainerFromIndex returns null for rows that virtualisation has not generated, so
              // only realised rows can be matched.
              DataGridRow itemContainer = (DataGridRow) ((ItemsControl) dgdBrowser).ItemContainerGenerator.ContainerFromIndex(index);
              if (itemContainer != null)
              {
                TextBlock textBlock = ((DataGrid) dgdBrowser).Columns[0].GetCellContent(itemContainer) as TextBlock;
                if (textBlock != null)
                {
                  string text = textBlock.Text;
                  System.Windows.Input.Key key = e.Key;
                  string str = key.ToString();
                  if (text.StartsWith(str))
                  {
                    object obj = ((ItemsControl) dgdBrowser).Items[index];
                    ((Selector) dgdBrowser).SelectedItem = obj;
                    ((DataGrid) dgdBrowser).ScrollIntoView(obj);
                    ((UIElement) itemContainer).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    e.Handled = true;
                    break;
                  }
                }
              }
            }
          }
          else
          {
            // The selected file's info is read on every plain key before the switch.
            SelectedRow fileInfo = GetFileInfo();
            long samplerate = (long) fileInfo.samplerate;
            switch (e.Key)
            {
              case System.Windows.Input.Key.A:
                UnZoomWaveformFull();
                e.Handled = true;
                break;
              case System.Windows.Input.Key.C:
                if (TabState == 3 && chkIgnoreKeyCommands.IsChecked.Value)
                  break;
                // Plain C copies the selected file, passing null to CopyFile.
                CopyFile(null);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.D:
                Keyboard.Focus((IInputElement) txtBoxSearch1);
                SelectTextOnFocus();
                e.Handled = true;
                break;
              case System.Windows.Input.Key.E:
                // E toggles the left expander and P toggles the right one.
                if (expLeft.IsExpanded)
                  expLeft.IsExpanded = false;
                else
                  expLeft.IsExpanded = true;
                e.Handled = true;
                break;
              case System.Windows.Input.Key.F:
                Keyboard.Focus((IInputElement) txtBoxSearch2);
                SelectTextOnFocus();
                e.Handled = true;
                break;
              case System.Windows.Input.Key.G:
                Keyboard.Focus((IInputElement) txtBoxSearch3);
                SelectTextOnFocus();
                e.Handled = true;
                break;
              case System.Windows.Input.Key.H:
                Keyboard.Focus((IInputElement) txtBoxSearch4);
                SelectTextOnFocus();
                e.Handled = true;
                break;
              case System.Windows.Input.Key.L:
                LoopPlayback();
                e.Handled = true;
                break;
              case System.Windows.Input.Key.M:
                // M is swallowed in Lite and on the browser tab. When a region is shown by the
                // yellow marker, M adds a playback region. Otherwise it adds a cue marker and, if
                // auto-write is ticked, saves the marker data straight away.
                if (IsLite || TabState == 3)
                {
                  e.Handled = true;
                  break;
                }
                if (mrkInYellow.Visibility == Visibility.Visible)
                {
                  AddPlaybackRegion();
                }
                else
                {
                  AddCueMarker();
                  bool? isChecked = chkAutoWriteMarkers.IsChecked;
                  if (isChecked.Value)
                    windowMarkers.SaveMarkerData(null);
                }
                e.Handled = true;
                break;
              case System.Windows.Input.Key.O:
                OpenContainingFolder();
                e.Handled = true;
                break;
              case System.Windows.Input.Key.P:
                if (expRight.IsExpanded)
                  expRight.IsExpanded = false;
                else
                  expRight.IsExpanded = true;
                e.Handled = true;
                break;
              case System.Windows.Input.Key.Q:
                // Q flips the direction checkbox. Only an explicit false becomes true, so both
                // true and null become false.
                bool? isChecked1 = chkDirection.IsChecked;
                bool flag1 = false;
                if (isChecked1.GetValueOrDefault() == flag1 & isChecked1.HasValue)
                  chkDirection.IsChecked = new bool?(true);
                else
                  chkDirection.IsChecked = new bool?(false);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.R:
                RenameDescription();
                e.Handled = true;
                break;
              case System.Windows.Input.Key.S:
                XfertoPTBinOnly = false;
                SpotToTrack();
                e.Handled = true;
                break;
              case System.Windows.Input.Key.T:
                AddToTaglist(false);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.V:
                // The lifted ! on bool? keeps null as null, so an indeterminate VST box stays
                // indeterminate.
                chkVSTEnable.IsChecked = !chkVSTEnable.IsChecked;
                e.Handled = true;
                break;
              case System.Windows.Input.Key.W:
                OpenInWaveEditor(1);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.X:
                XferToPool();
                e.Handled = true;
                break;
              case System.Windows.Input.Key.Z:
                // While a download is running, Z also shows the cloud progress bar before
                // unzooming one level.
                if (isDownloading)
                  rectCloudProgress.Visibility = Visibility.Visible;
                UnZoomWaveOneLevel();
                e.Handled = true;
                break;
              case System.Windows.Input.Key.NumPad0:
                // NumPad0 to NumPad9 pass their digit straight to SetPitch. The sign comes from
                // bPitch, set by Add and Subtract below.
                SetPitch(0);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.NumPad1:
                SetPitch(1);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.NumPad2:
                SetPitch(2);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.NumPad3:
                SetPitch(3);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.NumPad4:
                SetPitch(4);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.NumPad5:
                SetPitch(5);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.NumPad6:
                SetPitch(6);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.NumPad7:
                SetPitch(7);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.NumPad8:
                SetPitch(8);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.NumPad9:
                SetPitch(9);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.F1:
                mnuOnlineManual_Click((object) null, (RoutedEventArgs) null);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.F3:
                ShowMetadataViewer();
                e.Handled = true;
                break;
              case System.Windows.Input.Key.F4:
                ShowChunkWindow();
                e.Handled = true;
                break;
              case System.Windows.Input.Key.F6:
                mnuBurnInMetadata_Click((object) null, (RoutedEventArgs) null);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.F7:
                mnuImportExportDatabase_Click((object) null, (RoutedEventArgs) null);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.F8:
                menuItemShowMarkerPanel_Click((object) null, (RoutedEventArgs) null);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.F11:
                e.Handled = true;
                break;
              case System.Windows.Input.Key.F12:
                // When not logged in, F12 resets the launch flags and SKU and opens the login
                // window modally. Otherwise it calls LaunchCPM with no SKU.
                if (!IsLoggedinToWP)
                {
                  IsCPMAutoLaunch = false;
                  IsStoreView = false;
                  SKUForLaunchCPM = "";
                  new WindowLogin((WindowMain) this, false).ShowDialog();
                }
                else
                  LaunchCPM(false, false, "");
                e.Handled = true;
                break;
              case System.Windows.Input.Key.Add:
                ShowInfoStripMessage("Pitch Set Positive!!");
                // Add sets bPitch to false, shown as positive. Subtract sets it to true, shown as
                // negative.
                bPitch = false;
                e.Handled = true;
                break;
              case System.Windows.Input.Key.Subtract:
                ShowInfoStripMessage("Pitch Set Negative!!");
                bPitch = true;
                e.Handled = true;
                break;
              case System.Windows.Input.Key.D1:
                // The top-row digits D1 to D9 pass 1 to 9 to ExtractWaveform, and D0 passes 10.
                ExtractWaveform(1);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.D2:
                ExtractWaveform(2);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.D3:
                ExtractWaveform(3);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.D4:
                ExtractWaveform(4);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.D5:
                ExtractWaveform(5);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.D6:
                ExtractWaveform(6);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.D7:
                ExtractWaveform(7);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.D8:
                ExtractWaveform(8);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.D9:
                ExtractWaveform(9);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.D0:
                ExtractWaveform(10);
                e.Handled = true;
                break;
              case System.Windows.Input.Key.Left:
                SkipReverse();
                e.Handled = true;
                break;
              case System.Windows.Input.Key.Right:
                SkipForward();
                e.Handled = true;
                break;
              case System.Windows.Input.Key.Delete:
                // Delete trims only when a region is shown. Without one the key is not handled.
                if (mrkInYellow.Visibility == Visibility.Visible)
                {
                  TrimDestructively(true);
                  e.Handled = true;
                }
                break;
              case System.Windows.Input.Key.Space:
                // Space is swallowed here. Key.System, which WPF reports for F10 and Alt
                // combinations, is swallowed too.
                e.Handled = true;
                break;
              case System.Windows.Input.Key.System:
                e.Handled = true;
                break;
            }
          }
        }
        else if (e.Key == System.Windows.Input.Key.Escape && grdVSTPicker.Visibility == Visibility.Visible)
          grdVSTPicker.Visibility = Visibility.Hidden;
      }
    }
    
    /// <summary>
    /// Switches the sidebar from tab 0 to tab 1, leaving any other selected tab as it is. It then
    /// empties the category filter and focuses it, ready to type.
    /// </summary>
    private void SetFocusToCategories()
    {
      if (tabsLeftSidebar.SelectedIndex == 0)
        tabsLeftSidebar.SelectedIndex = 1;
      txtBoxCATFilter.Text = "";
      Keyboard.Focus((IInputElement) txtBoxCATFilter);
    }

    /// <summary>
    /// Does nothing in the free edition. Lite drops to free. An Ultra edition calls SetVersion with
    /// "510" and any other with "500". The peek tree is then rebuilt so it reflects the new
    /// version.
    /// </summary>
    private void SetVersionDown()
    {
      if (IsFreeEdition)
        return;
      if (IsLite)
        IsFreeEdition = true;
      if (IsUltra)
        SetVersion("510");
      else
        SetVersion("500");
      ShowInfoStripMessage("SetVersion() Down-1!");
      SystemSounds.Beep.Play();
      RefreshPeekTree(false);
    }
    
    private void btnReverseFile_Click(object sender, RoutedEventArgs e) => ReverseFile(true);
    
    /// <summary>
    /// Works only in Ultra. A selected region is handed to ReverseRegion. Otherwise the whole file
    /// is reversed into the temp folder and set as the playback source.
    /// </summary>
    private void ReverseFile(bool bRefresh)
    {
      if (!IsUltra)
        return;
      // During a download, the command is not run. "R" is stored in postDLCmd, playback pauses,
      // and the method returns.
      if (isDownloading)
      {
        SetMark("Waiting to Reverse ...");
        SystemSounds.Beep.Play();
        postDLCmd = "R";
        _SoundPlayer.Pause();
      }
      else
      {
        SetMark("");
        _SoundPlayer.Stop();
        // Split-stereo playback and taglist selections (TabState 1) are refused with a beep and a
        // message.
        if (_SoundPlayer._IsSplitStereo)
        {
          SystemSounds.Beep.Play();
          SetMark("Can't Reverse Split Files!");
        }
        else
        {
          SelectedRow fileInfo = GetFileInfo();
          if (TabState == 1)
          {
            SystemSounds.Beep.Play();
            SetMark("Not Allowed from Taglist!");
          }
          else
          {
            bool flag = false;
            strTempReversedFile = "";
            // When the file is already reversed and a zoom range is set, the zoom is reset and
            // flag forces a whole-file reversal instead of a region one.
            if (IsReversed && _zoomStartBytes != -1L && _zoomEndBytes != -1L)
            {
              flag = true;
              _zoomStartBytes = -1L;
              _zoomEndBytes = -1L;
            }
            if (isRegion() && !flag)
            {
              ReverseRegion("", bRefresh);
            }
            else
            {
              HideMarkers();
              string sFullPath = fileInfo.sFullPath;
              // With isLocalCloud set, a row whose name has no "_Rvrs" is pointed at the local
              // cloud folder before its path is read again.
              if (isLocalCloud && !fileInfo.sFilenameOnly.Contains("_Rvrs"))
              {
                fileInfo.sFolder = appDataCloud;
                sFullPath = fileInfo.sFullPath;
              }
              string str;
              // A first reversal writes "<name>_Rvrs.wav" into the temp folder, so "Door" gives
              // "Door_Rvrs.wav". A name that already contains "_Rvrs" reuses the source file name.
              // CreateUniqueFilename keeps either choice from clashing with an existing file.
              if (!fileInfo.sFilenameOnly.Contains("_Rvrs"))
              {
                str = CreateUniqueFilename($"{appDataTemp}{fileInfo.sFilenameOnly}_Rvrs.wav");
              }
              else
              {
                str = CreateUniqueFilename(appDataTemp + fileInfo.sSourceFilename);
              }
              
              byte[] buffer = new byte[20000];
              try
              {
                if (!Directory.Exists(appDataTemp))
                  Directory.CreateDirectory(appDataTemp);
                if (!File.Exists(fileInfo.sFullPath))
                {
                  SystemSounds.Beep.Play();
                  SetMark("Reverse Error:  File Missing!!");
                  return;
                }
                // The file is opened as a decode-only stream and wrapped in a BASS_FX reverse
                // stream. BASS_FX_FREESOURCE makes freeing the reverse stream free the source as
                // well.
                int stream = Bass.BASS_StreamCreateFile(sFullPath, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
                int source = BassFx.BASS_FX_ReverseCreate(stream, 1f, BASSFlag.BASS_FX_FREESOURCE | BASSFlag.BASS_STREAM_DECODE);
                if (source != 0)
                {
                  int num;
                  // The PCM encoder is attached to the reverse stream, so every block pulled
                  // through the 20000-byte buffer is written to the file. The loop ends when
                  // BASS_ChannelGetData returns -1. ENCODE_AUTOFREE ends the encoder together with
                  // the channel.
                  BassEnc.BASS_Encode_Start(source, str, BASSEncode.BASS_ENCODE_PCM | BASSEncode.BASS_ENCODE_AUTOFREE, null, IntPtr.Zero);
                  do
                  {
                    num = Bass.BASS_ChannelGetData(source, buffer, 20000);
                  }
                  while (num != -1);
                  Bass.BASS_StreamFree(source);
                }
                else
                {
                  // When the reverse stream could not be created, nothing owns the decode stream,
                  // so it is freed here.
                  Bass.BASS_StreamFree(stream);
                  SystemSounds.Beep.Play();
                  SetMark("File Reversing Error:");
                  return;
                }
              }
              catch (Exception ex)
              {
                Utils.LogWrite(LogEventType.Error, $"File Reversing Error: {ex.Message}");
                SystemSounds.Beep.Play();
                SetMark("File Reversing Error:");
                return;
              }
              // The row describes the temp file. Only its file name leaves this method, through
              // strTempReversedFile, together with IsReversed = true.
              SelectedRow selectedRow = new SelectedRow();
              selectedRow.sSourceFilename = Path.GetFileName(str);
              selectedRow.sFolder = appDataTemp;
              selectedRow.samplerate = fileInfo.samplerate;
              selectedRow.syncpoint = 0L;
              strTempReversedFile = selectedRow.sSourceFilename;
              IsReversed = true;
              // With bRefresh false the display is left to the caller. Otherwise the reversed file
              // is loaded with Play and then Pause, so it sits ready at the start with the play
              // head hidden.
              if (bRefresh)
              {
                WaveformRedraw();
                ExtractChannelsShow(fileInfo.channels);
                SetMark("File Reversed!   (ESC) to Cancel");
                mrkPlayHead.Visibility = Visibility.Hidden;
                _SoundPlayer.Play($"{appDataTemp}\\{strTempReversedFile}");
                _SoundPlayer.Pause();
                mrkPlayHead.Visibility = Visibility.Hidden;
              }
              // Cleared so the next region reversal starts again with the copy step.
              bReverseAfterCopy = false;
            }
          }
        }
      }
    }
    
    /// <summary>
    /// Runs in two phases. The first call queues the selected row for transfer, opens the transfer
    /// window and sets bReverseAfterCopy. A later call, made while that flag is set, reverses the
    /// file named by filePath into the temp folder.
    /// </summary>
    private void ReverseRegion(string filePath, bool bRefresh)
    {
      SelectedRow selectedRow1 = GetFileInfo();
      if (!bReverseAfterCopy)
      {
        bReverseAfterCopy = true;
        // The region is cut into a copy even with reference files on.
        filesToTransfer.Enqueue(selectedRow1);
        CreateTransferWindow();
      }
      else
      {
        HideMarkers();
        mrkPlayHead.Visibility = Visibility.Hidden;
        // The output keeps the transferred file's name inside the temp folder, made unique by
        // CreateUniqueFilename.
        string path = appDataTemp + Path.GetFileName(filePath);
        string str = CreateUniqueFilename(path);
        byte[] buffer = new byte[20000];
        try
        {
          if (!Directory.Exists(appDataTemp))
            Directory.CreateDirectory(appDataTemp);
          if (!File.Exists(selectedRow1.sFullPath))
          {
            SystemSounds.Beep.Play();
            SetMark("Reverse Error:  File Missing!!");
            return;
          }
          int stream = Bass.BASS_StreamCreateFile(filePath, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
          int source = BassFx.BASS_FX_ReverseCreate(stream, 1f, BASSFlag.BASS_FX_FREESOURCE | BASSFlag.BASS_STREAM_DECODE);
          if (source != 0)
          {
            int num;
            BassEnc.BASS_Encode_Start(source, str, BASSEncode.BASS_ENCODE_PCM | BASSEncode.BASS_ENCODE_AUTOFREE, null, IntPtr.Zero);
            do
            {
              num = Bass.BASS_ChannelGetData(source, buffer, 20000);
            }
            while (num != -1);
            Bass.BASS_StreamFree(source);
          }
          else
          {
            Bass.BASS_StreamFree(stream);
            SystemSounds.Beep.Play();
            SetMark("File Reversing Error:");
            return;
          }
        }
        catch (Exception ex)
        {
          Utils.LogWrite(LogEventType.Error, $"File Reversing Error: {ex.Message}");
          SystemSounds.Beep.Play();
          SetMark("File Reversing Error:");
          return;
        }
        SelectedRow selectedRow2 = new SelectedRow();
        selectedRow2.sSourceFilename = Path.GetFileName(str);
        selectedRow2.sFolder = appDataTemp;
        // The reversed region takes the transfer sample rate, not the source file's rate. The
        // pitch slider is set to that same rate below.
        selectedRow2.samplerate = GetTransferSampleRate();
        strTempReversedFile = selectedRow2.sSourceFilename;
        IsReversed = true;
        // The zoom range is cleared because the reversed file now holds only the region.
        _zoomStartBytes = -1L;
        _zoomEndBytes = -1L;
        if (bRefresh)
        {
          WaveformRedraw();
          ExtractChannelsShow(selectedRow1.channels);
          SetMark("Region Reversed!   (ESC) to Cancel");
          mrkPlayHead.Visibility = Visibility.Hidden;
          sliderPitch.Value = GetTransferSampleRate();
          // Playback starts at position 0. IsProcessing is forced to false around the Play call
          // and then put back to its earlier value.
          _SoundPlayer._PausePos = 0L;
          bool isProcessing = IsProcessing;
          if (IsProcessing)
            IsProcessing = false;
          _SoundPlayer.Play(selectedRow2.sFullPath);
          _SoundPlayer.Pause();
          IsProcessing = isProcessing;
          mrkPlayHead.Visibility = Visibility.Hidden;
        }
      }
    }
    
    /// <summary>
    /// Reverses a transferred file into the transfer path as "&lt;name&gt;_Rvrs.wav", so
    /// ".../Hit.wav" becomes ".../Hit_Rvrs.wav", deletes the input and returns the new path. Any
    /// failure before the encode returns the input path unchanged. m_newFileName is set to the new
    /// name before any check runs.
    /// </summary>
    private string ReversePostTransfer(string filePath)
    {
      string uniqueFilename = CreateUniqueFilename($"{settings.strTransferPath}\\{Path.GetFileNameWithoutExtension(filePath)}_Rvrs.wav");
      m_newFileName = uniqueFilename;
      byte[] buffer = new byte[20000];
      try
      {
        if (!File.Exists(filePath))
        {
          SystemSounds.Beep.Play();
          SetMark("Reverse Error:  File Missing!!");
          return filePath;
        }
        int stream = Bass.BASS_StreamCreateFile(filePath, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
        int source = BassFx.BASS_FX_ReverseCreate(stream, 1f, BASSFlag.BASS_FX_FREESOURCE | BASSFlag.BASS_STREAM_DECODE);
        if (source != 0)
        {
          int num;
          BassEnc.BASS_Encode_Start(source, uniqueFilename, BASSEncode.BASS_ENCODE_PCM | BASSEncode.BASS_ENCODE_AUTOFREE, null, IntPtr.Zero);
          do
          {
            num = Bass.BASS_ChannelGetData(source, buffer, 20000);
          }
          while (num != -1);
          Bass.BASS_StreamFree(source);
        }
        else
        {
          Bass.BASS_StreamFree(stream);
          SystemSounds.Beep.Play();
          SetMark("Reversing Processing Error:");
          return filePath;
        }
      }
      catch (Exception ex)
      {
        Utils.LogWrite(LogEventType.Error, $"Reversing Processing Error: {ex.Message}");
        SystemSounds.Beep.Play();
        SetMark("Reversing Processing Error:");
        return filePath;
      }
      try
      {
        // If deleting the input fails, the new path is still returned and both files remain on
        // disk.
        if (File.Exists(filePath))
          File.Delete(filePath);
        return uniqueFilename;
      }
      catch
      {
        SetMark("Reversing Cleanup Error:");
        return uniqueFilename;
      }
    }

    #region Metadata tool windows

    /// <summary>
    /// F3: shows the chunks of the selected file in the metadata viewer, or hides it again (F3 in
    /// the viewer hides it too). The viewer is kept and only hidden, so it is shown again here.
    /// </summary>
    private void ShowMetadataViewer()
    {
      // F3 toggles the viewer: a visible viewer is hidden, and a hidden one is shown with this
      // window as its owner.
      if (windowMetadataViewer.IsVisible)
      {
        windowMetadataViewer.Hide();
        return;
      }
      windowMetadataViewer.Owner = this;
      windowMetadataViewer.Show();
      // After the viewer's Loaded, which clears the "not found" label the chunks set.
      Dispatcher.BeginInvoke(new Action(windowMetadataViewer.DisplayMetaChunks), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// F4: the chunk import options (which metadata chunks are read).
    /// </summary>
    private void ShowChunkWindow()
    {
      WindowChunks window = new WindowChunks();
      // The options window is shown modally, owned by this window.
      window.ShowDialog(this);
    }

    /// <summary>
    /// F6: burns the database metadata into the selected files.
    /// </summary>
    private void mnuBurnInMetadata_Click(object sender, RoutedEventArgs e)
    {
      // Lite editions are refused with a beep and a message.
      if (IsLite)
      {
        SystemSounds.Beep.Play();
        SetMark("NOT Available in this Edition!");
        return;
      }
      WindowBurnInMetadata window = new WindowBurnInMetadata();
      window.Owner = this;
      window.ShowDialog();
    }

    /// <summary>
    /// True when exactly one item is selected in the list the results come from.
    /// </summary>
    public bool isSingleSelected()
    {
      // TabState 1 counts the taglist selection and 3 the browser selection. Every other tab
      // counts the results grid.
      switch (TabState)
      {
        case 1:
          return lstTaglist.SelectedItems.Count == 1;
        case 3:
          return dgdBrowser.SelectedItems.Count == 1;
        default:
          return dataGridResults.SelectedItems.Count == 1;
      }
    }

    /// <summary>
    /// R: renames the selected file after its description (with the rename panel's clean-up
    /// rules and prefix/suffix) and stores the new name in the database.
    /// </summary>
    private void RenameDescription()
    {
      // Refused when more than one item is selected, or while a reversed or extracted temp file
      // stands in for the selection.
      if (!isSingleSelected() || IsReversed || IsExtracted)
      {
        SystemSounds.Beep.Play();
        return;
      }
      SelectedRow row = GetFileInfo();
      // Rows whose path starts with "http", and files missing on disk, are refused.
      if (row == null || row.sFullPath.StartsWith("http") || !File.Exists(row.sFullPath))
      {
        SystemSounds.Beep.Play();
        SetMark("File NOT Found!");
        return;
      }
      // The UPDATE privilege is checked only for database records (id > 0). Files without a record
      // are renamed without any check.
      if (row.id > 0 && !ChkPrevileges("UPDATE", dbc))
        return;
      // An empty cleaned description leaves just the extension, for example ".wav" == ".wav", and
      // the method returns silently. It also returns silently when the name would not change.
      string newName = row.RenameDescription(row.sDescription) + row.sExtension;
      if (newName == row.sExtension || newName == row.sSourceFilename)
        return;
      string newPath = Path.Combine(row.sFolder, newName);
      if (File.Exists(newPath))
      {
        SystemSounds.Beep.Play();
        SetMark("A File with that Name Exists!");
        return;
      }
      // Playback is paused and BASS torn down before the move, and a failed move is logged and
      // reported.
      _SoundPlayer.Pause();
      _SoundPlayer.KillBASS();
      try
      {
        File.Move(row.sFullPath, newPath);
      }
      catch (Exception ex)
      {
        Utils.LogWrite(LogEventType.Error, "RenameDescription: " + ex.Message);
        SetMark("Renaming Failed!");
        return;
      }
      if (row.id > 0)
      {
        // The database and the selected results row take the new name. When the selection is not a
        // DataRowView, as in the taglist or browser, only the database is updated.
        dbc.UpdateSoundField(row.id.ToString(), "filename", newName);
        if (dataGridResults.SelectedItem is System.Data.DataRowView view)
          view.Row["filename"] = newName;
        loadDetailsGrid(null);
      }
      SetMark("Renamed to " + newName);
    }

    /// <summary>
    /// Ctrl+Shift+M, twice: the first press takes the selected record as the source, the second
    /// copies the source's editable metadata onto the selected record (database and iXML).
    /// </summary>
    private void MashAndReplace()
    {
      SelectedRow row = GetFileInfo();
      if (row == null || row.id <= 0 || !isSingleSelected())
      {
        SystemSounds.Beep.Play();
        return;
      }
      // A second press on the source itself takes it again as the source.
      if (MashAndReplaceSourceFile == "" || MashAndReplaceSourceFile.Split('\t')[0] == row.id.ToString())
      {
        // The source is stored as "id<TAB>path". The id part, index 0 after splitting on the tab,
        // is the only part read back.
        MashAndReplaceSourceFile = row.id + "\t" + row.sFullPath;
        SetMark("Mash Source: " + row.sSourceFilename);
        return;
      }
      if (!ChkPrevileges("UPDATE", dbc))
        return;
      // The source's values are read fresh from the database. "filename" and any field missing
      // from the source are skipped, so the target keeps its own name. For example, editable
      // fields {filename, description, category} with both of the others present give changed = 2.
      int sourceId = Convert.ToInt32(MashAndReplaceSourceFile.Split('\t')[0]);
      System.Collections.Generic.Dictionary<string, string> source = dbc.getRecordFromDB(sourceId);
      int changed = 0;
      // The results row takes the new values too: the iXML below is written from it.
      System.Data.DataRowView view = dataGridResults.SelectedItem as System.Data.DataRowView;
      foreach (string field in settings.editableFields)
      {
        string value;
        if (field == "filename" || !source.TryGetValue(field, out value))
          continue;
        dbc.UpdateSoundField(row.id.ToString(), field, value);
        // The grid row is updated only when it is the same record and its table has that column.
        if (view != null && Convert.ToString(view["id"]) == row.id.ToString() && view.Row.Table.Columns.Contains(field))
          view.Row[field] = value;
        changed++;
      }
      // When iXML editing is on and the target is a wave file, the iXML is written from that row.
      if (settings.IsEditiXMLEnable && Utils.isWaveFile(row.sFullPath))
        WriteiXMLTailForSelectedItem(row);
      // Cleared so the next press picks a new source.
      MashAndReplaceSourceFile = "";
      loadDetailsGrid(null);
      SetMark(changed + " Fields Replaced on " + row.sSourceFilename);
    }

    #endregion Metadata tool windows

    #region Option windows

    /// <summary>
    /// Actions menu "Project Mode": the window's tick switches mnuActivateProjectMode, so the
    /// menu item only opens it.
    /// </summary>
    private void mnuActivateProjectMode_Click(object sender, RoutedEventArgs e)
    {
      HideAllMenus();
      WindowProjectMode window = new WindowProjectMode();
      window.Owner = this;
      window.ShowDialog();
    }

    /// <summary>
    /// Options menu "Drive Re-Mapping": the window's tick switches mnuDriveReMapping, whose
    /// Checked/Unchecked keep settings.bDriveMapping.
    /// </summary>
    private void mnuDriveReMapping_Click(object sender, RoutedEventArgs e)
    {
      HideAllMenus();
      WindowDriveReMapping window = new WindowDriveReMapping();
      window.ShowDialog(this);
    }

    private void mnuDriveReMapping_Checked(object sender, RoutedEventArgs e)
    {
      // Only stores the flag. The re-mapping itself is not done here.
      settings.bDriveMapping = true;
    }

    private void mnuDriveReMapping_Unchecked(object sender, RoutedEventArgs e)
    {
      settings.bDriveMapping = false;
    }

    /// <summary>
    /// "Edit" beside the details panel (enabled for the user display): the fields the user
    /// display shows. The window saves the choice and reloads the details itself.
    /// </summary>
    private void btnDetailsDisplayEdit_Click(object sender, RoutedEventArgs e)
    {
      WindowColumnSelection window = new WindowColumnSelection();
      window.ShowDialog(this);
    }

    /// <summary>
    /// "User Display" (the fields chosen with Edit: "defined") or "Dynamic Display" (all
    /// fields: "all"): saves the choice and reloads the details.
    /// </summary>
    private void mnuDetailsDisplay_Click(object sender, RoutedEventArgs e)
    {
      // The sender is compared by reference, so any other sender selects "all" and unticks both
      // menu items.
      settings.detailsFieldsViewType = sender == mnuDetailsUserDisplay ? "defined" : "all";
      mnuDetailsUserDisplay.IsChecked = sender == mnuDetailsUserDisplay;
      mnuDetailsDynamicDisplay.IsChecked = sender == mnuDetailsDynamicDisplay;
      // Edit is enabled only for the user display in Ultra. When disabled, it is dimmed to 0.4
      // opacity.
      btnDetailsDisplayEdit.IsEnabled = mnuDetailsUserDisplay.IsChecked && IsUltra;
      btnDetailsDisplayEdit.Opacity = btnDetailsDisplayEdit.IsEnabled ? 1 : 0.4;
      // The choice is saved before the details are reloaded.
      settings.SaveDetailsPanelCheckedList();
      loadDetailsGrid(null);
    }

    #endregion Option windows

  }
}
