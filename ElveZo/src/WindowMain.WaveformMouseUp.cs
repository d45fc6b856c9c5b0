/*
 * Handles a left-button release on the waveform grid and works out, in a fixed order, what the
 * press-drag-release gesture meant. A marker drag, or a press on a cue, region or loop marker, is
 * finished first, and Alt deletes the pressed marker. Then the press flags of the scrub, loop,
 * yellow, trigger and sync markers are captured and cleared. The remaining paths turn pixel
 * positions into frames with MyWaveForm.Instance.GetFramePositionFromX, then into seconds and
 * stream bytes, using a stream length read through BASS. A drag wider than 15 pixels either sets a
 * yellow range (Shift held or zoom disabled) or zooms in; a short click seeks, and with Ctrl,
 * Ctrl+Shift, Alt or Shift it also pauses, adds a cue marker, places a sync point or sets a
 * trigger point.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Un4seen.Bass;

namespace ElveZo
{
public partial class WindowMain
{
    #region Waveform_Mouse_Events

    /// <summary>
    /// Runs on every left-button release over grdWaveform. Each branch returns once it has handled
    /// the gesture, so the order of the checks decides which meaning wins when several press states
    /// are set at once.
    /// </summary>
    private void grdWaveform_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A marker drag takes priority. Its drag state is cleared first so that a later release
        // does not run this branch again.
        if (IsMouseDownForDrag())
        {
            ClearMouseDownForDrag();
            // A draggingMarkerId of -1 means no marker was dragged. Otherwise the markers grid row
            // with that identifier is selected, so the list follows the dropped marker, and the id
            // is reset to -1.
            if (draggingMarkerId != -1)
            {
                int iInd = self.windowMarkers.getRowIndexWithIdentifier(draggingMarkerId);
                dgdMarker.SelectedIndex = iInd;
                draggingMarkerId = -1;
                // Saving happens only when auto-write is ticked. IsChecked.Value throws if the
                // check box is in its null (indeterminate) state.
                if (self.chkAutoWriteMarkers.IsChecked.Value)
                {
                    windowMarkers.SaveMarkerData();
                }
            }
            return;
        }

        // A press that began on a cue, region or loop marker is finished here and never reaches
        // the range, zoom or seek logic below.
        if (this.IsMouseLButtonDownOnCueMarker())
        {
            // With Alt held, the pressed marker is deleted both from the waveform and from the
            // markers window, using its identifier.
            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {
                // Children before nBaseObjCnt are skipped. The scan stops at the first marker
                // whose bMouseLeftDown is set, so at most one marker is handled per release.
                for (int i = self.windowMarkers.nBaseObjCnt; i < self.grdWaveform.Children.Count; i++)
                {
                    object obj = self.grdWaveform.Children[i];
                    // The as-casts yield null for other element types, so a child matches at most
                    // one of the three branches; children of any other type are passed over.
                    CueMarker cueMark = obj as CueMarker;
                    RegionMarker regnMark = obj as RegionMarker;
                    LoopMarker loopMark = obj as LoopMarker;
                    if (cueMark != null)
                    {
                        if (!cueMark.bMouseLeftDown)
                            continue;
                        // The press flag is cleared before removal so the marker no longer counts
                        // as pressed.
                        cueMark.bMouseLeftDown = false;
                        RemoveMarkers(cueMark.identifier);
                        self.windowMarkers.RemoveMarkers(cueMark.identifier);
                        break;
                    }
                    else if (regnMark != null)
                    {
                        if (!regnMark.bMouseLeftDown)
                            continue;
                        regnMark.bMouseLeftDown = false;
                        RemoveMarkers(regnMark.identifier);
                        self.windowMarkers.RemoveMarkers(regnMark.identifier);
                        break;
                    }
                    else if (loopMark != null && loopMark.bMouseLeftDown)
                    {
                        loopMark.bMouseLeftDown = false;
                        RemoveMarkers(loopMark.identifier);
                        self.windowMarkers.RemoveMarkers(loopMark.identifier);
                        break;
                    }
                }
            }
            else
            {
                // Without Alt, the pressed marker gets its own mouse-up handler instead of being
                // removed.
                for (int i = self.windowMarkers.nBaseObjCnt; i < self.grdWaveform.Children.Count; i++)
                {
                    object obj = self.grdWaveform.Children[i];
                    CueMarker cueMark = obj as CueMarker;
                    RegionMarker regnMark = obj as RegionMarker;
                    LoopMarker loopMark = obj as LoopMarker;
                    if (cueMark != null)
                    {
                        if (!cueMark.bMouseLeftDown)
                            continue;
                        cueMark.mrkCue_MouseUp();
                        break;
                    }
                    else if (regnMark != null)
                    {
                        if (!regnMark.bMouseLeftDown)
                            continue;
                        regnMark.mrkRgn_MouseUp();
                        break;
                    }
                    else if (loopMark != null && loopMark.bMouseLeftDown)
                    {
                        loopMark.mrkLoop_MouseUp();
                        break;
                    }
                }
            }
            // After either branch the window-level press state is cleared and mouse capture is
            // released, even when no pressed marker was found.
            mouseDown = false;
            ClearCueMarkerMouseLDown();
            grdWaveform.ReleaseMouseCapture();
            return;
        }

        // A release that follows an Alt press on the loop in/out markers only clears its flags and
        // returns.
        if (mrkLoopInOutAltDown)
        {
            mrkLoopInOutAltDown = false;
            mouseDown = false;
            return;
        }

        // The sync marker's left margin is read before mrkSyncMouseDown is cleared below, because
        // the trigger/sync branch later uses it as the knob position. It stays 0 when the sync
        // marker is hidden or was not pressed.
        double posMargin = 0;

        if (mrkSync.Visibility == Visibility.Visible && mrkSyncMouseDown)
            posMargin = mrkSync.Margin.Left;

        mouseDown = false;

        // The individual press flags are folded into five local groups and then all reset. Later
        // code tests these copies, and the fields are already clear for the next press even when
        // this method returns early.
        bool bTempForScrub = mrkInMouseDown || mrkOutMouseDown;
        bool bTempForLoop = mrkLoopInMouseDown || mrkLoopOutMouseDown;
        bool bTempForYellow = mrkInYellowMouseDown || mrkOutYellowMouseDown || mrkInOutBetweenDown;
        bool bTempForTrigger = mrkTriggerMouseDown;
        bool bTempForSync = mrkSyncMouseDown;

        mrkInMouseDown = false;
        mrkOutMouseDown = false;
        mrkLoopInMouseDown = false;
        mrkLoopOutMouseDown = false;
        mrkInYellowMouseDown = false;
        mrkOutYellowMouseDown = false;
        mrkTriggerMouseDown = false;
        mrkSyncMouseDown = false;
        mrkInOutBetweenDown = false;
        // With the arrow cursor showing and either the yellow or the plain in-marker visible, the
        // release ends here once the flags are cleared.
        if (grdWaveform.Cursor == Cursors.Arrow)
        {
            if (mrkInYellow.Visibility == Visibility.Visible || mrkIn.Visibility == Visibility.Visible)
            {
                return;
            }
        }
        // Unless the hand cursor is shown over a visible in-marker, the selection box is hidden.
        // The highlight survives only when Shift is held and zoom is enabled.
        if (grdWaveform.Cursor != Cursors.Hand || (mrkInYellow.Visibility != Visibility.Visible && mrkIn.Visibility != Visibility.Visible))
        {
            this.selectionBox.Visibility = Visibility.Collapsed;
            if ((!(Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))) || mnuDisableZoom.IsChecked)
            {
                this.selectionHighlight.Visibility = Visibility.Collapsed;
            }
        }
        // In range-selection mode (Shift held or zoom disabled) and not zoomed, the zoom window is
        // reset to -1/-1 before the frame conversion below uses it.
        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) || mnuDisableZoom.IsChecked)
        {
            if (!_zoomed)
            {
                _zoomStart = -1;
                _zoomEnd = -1;
            }
        }
        // Without a waveform instance no pixel-to-frame conversion can be made, so nothing further
        // is done.
        if (MyWaveForm.Instance == null)
        {
            return;
        }
        // When sFileWithoutRegionName has text, a fresh SelectedRow gets its folder and file name
        // split from it; otherwise GetFileInfo supplies the row.
        SelectedRow selRow = sFileWithoutRegionName == "" ? GetFileInfo() : new SelectedRow();
        if (sFileWithoutRegionName.Length != 0)
        {
            selRow.sFolder = Path.GetDirectoryName(sFileWithoutRegionName);
            selRow.sSourceFilename = Path.GetFileName(sFileWithoutRegionName);
        }
        // bActive is true only while the first stream is in the BASS playing state; paused or
        // stopped counts as inactive. It is taken before the Play call just below.
        bool bActive = Bass.BASS_ChannelIsActive(_SoundPlayer.Streams[0]) == BASSActive.BASS_ACTIVE_PLAYING;

        // A plain release (no Shift, no Alt, not on the yellow markers) starts playback of the
        // file when it is not already playing. Ctrl is not excluded here.
        if (!bActive && !bTempForYellow && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift) && (!Keyboard.IsKeyDown(Key.LeftAlt) && !Keyboard.IsKeyDown(Key.RightAlt)))
        {
            _SoundPlayer.Play(selRow.sFullPath);
            _SoundPlayer._IsPaused = false;
        }

        // The release X is rounded to a whole pixel and clamped to the timeline. wavWidth is
        // ActualWidth minus 1, so a 1001-pixel timeline gives 1000, and a release at 1200 becomes
        // 999.
        clkUp = Convert.ToInt32(e.GetPosition(this.grdWaveform).X);
        int wavWidth = Convert.ToInt32(this.waveformTimeline.ActualWidth - 1);
        if (clkUp > wavWidth)
            clkUp = wavWidth - 1;
        if (clkUp < 0)
            clkUp = 0;

        // dispX and dispY are the frames under the press X (clkDown) and the release X, taken
        // against the current zoom window. They are not ordered yet.
        int dispX = MyWaveForm.Instance.GetFramePositionFromX(clkDown, wavWidth, _zoomStart, _zoomEnd);
        int dispY = MyWaveForm.Instance.GetFramePositionFromX(clkUp, wavWidth, _zoomStart, _zoomEnd);

        grdWaveform.ReleaseMouseCapture();

        long bytePosStart = -1;
        long bytePosEnd = -1;

        // channelLen (seconds) and streamLength (bytes) are recomputed on every release and feed
        // every SecToBytes call below.
        channelLen = 0.0;

        // While playing, or when IsExtracted is set, the length comes from the existing first
        // stream. Otherwise a decode-only stream is opened on the file just to measure it.
        if (_SoundPlayer.IsPlaying || IsExtracted)
        {
            streamLength = Bass.BASS_ChannelGetLength(_SoundPlayer.Streams[0]);
            channelLen = Bass.BASS_ChannelBytes2Seconds(_SoundPlayer.Streams[0], streamLength);
        }
        else
        {
            try
            {
                var stream = Bass.BASS_StreamCreateFile(selRow.sFullPath, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                streamLength = Bass.BASS_ChannelGetLength(stream);
                channelLen = Bass.BASS_ChannelBytes2Seconds(stream, streamLength);
                // A zero handle means the create call failed, so only a real handle is freed.
                if (stream != 0)
                    Bass.BASS_StreamFree(stream);
            }
            catch
            {
                // An exception from the BASS calls shows an error and ends the release without
                // moving the position.
                ShowError("MouseUp", "Can't create a stream.");
                return;
            }
        }

        // bYellowOrTriggerPt is true when any marker group was pressed. bRegionPt is true when the
        // hand cursor shows while the yellow, plain or loop in-marker is visible. Either one sends
        // the release to the marker-adjust branch.
        bool bYellowOrTriggerPt = bTempForScrub || bTempForLoop || bTempForYellow || bTempForTrigger || bTempForSync;
        bool bRegionPt = this.grdWaveform.Cursor == Cursors.Hand && (this.mrkInYellow.Visibility == Visibility.Visible || this.mrkIn.Visibility == Visibility.Visible || mrkLoopIn.Visibility == Visibility.Visible);

        if (bYellowOrTriggerPt || bRegionPt)
        {
            int tempXStart = 0;
            int tempXEnd = 0;
            long yBytePosStart;
            long yBytePosEnd;
            double yResult = 0.0;
            double result = 0.0;

            // The cursor is switched to the cross for every marker-adjust path, including the
            // early returns below.
            grdWaveform.Cursor = Cursors.Cross;
            // Trigger and sync releases share this path: the marker's pixel position is mapped to
            // a byte position and the player seeks there.
            if ((bTempForTrigger && mrkTrigger.Visibility == Visibility.Visible) ||
                (bTempForSync && mrkSync.Visibility == Visibility.Visible))
            {
                // A drag of 15 pixels or less counts as a click. On a visible trigger marker it
                // hides the marker; for sync it returns with nothing changed.
                if (Math.Abs(clkDown - clkUp) <= 15)
                {
                    if (bTempForTrigger && mrkTrigger.Visibility == Visibility.Visible)
                    {
                        mrkTrigger.Visibility = Visibility.Hidden;
                        SetMark("Trigger Point Removed!");
                    }
                    return;
                }
                // When zoomed, the zoom window is reloaded from zoomList. The entries at zoomLevel
                // and zoomLevel + 1 act as start and end, so the list must hold at least zoomLevel
                // + 2 items.
                if (_zoomed)
                {
                    _zoomStart = zoomList[zoomLevel];
                    _zoomEnd = zoomList[zoomLevel + 1];
                }

                // tempKnob is a left margin in pixels: the trigger margin read now, or the sync
                // margin saved before the flags were cleared.
                double tempKnob;
                if (bTempForTrigger && mrkTrigger.Visibility == Visibility.Visible)
                {
                    tempKnob = mrkTrigger.Margin.Left;
                    SetMark("Trigger Point Set");
                }
                else
                {
                    tempKnob = posMargin;
                }

                int temp = MyWaveForm.Instance.GetFramePositionFromX((int)tempKnob + 12, wavWidth, _zoomStart, _zoomEnd);
                double secValue = MyWaveForm.Instance.FrameToSec(temp, true);
                double ytempStartBytesTemp = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(temp, true), streamLength, channelLen);

                // diff maps the knob pixel plus 12 linearly onto the whole stream length, not the
                // zoom window. For example, a knob at 488 on a 1001-pixel timeline with a
                // 2,000,000-byte stream gives (500/1000)*2,000,000 = 1,000,000 bytes.
                long diff = (long)(((tempKnob + 12) / (double)(this.waveformTimeline.ActualWidth - 1)) * streamLength);

                // The seek and the pause position are set before the HTTP check, so a refused HTTP
                // or cloud file has already been repositioned.
                _SoundPlayer.SetPosition(diff);
                _SoundPlayer._PausePos = diff;

                // Files whose path starts with http, and local cloud files, stop here with a beep
                // and a message.
                if (selRow.sFullPath.StartsWith("http") || this.isLocalCloud == true)
                {
                    System.Media.SystemSounds.Beep.Play();
                    SetMark("Not Allowed for HTTP Files!");
                    return;
                }
                if (!_SoundPlayer.IsPlaying)
                {
                    mrkPlayHead.Visibility = Visibility.Hidden;
                }
                if (bTempForSync && mrkSync.Visibility == Visibility.Visible)
                {
                    // diff is divided by channels * 2 before UpdateSyncPoint, so 1,000,000 bytes
                    // in stereo gives 250,000. Negative results clamp to 0, and nothing is updated
                    // when channels is not positive.
                    if (selRow.channels > 0)
                    {
                        long val = diff / (selRow.channels * 2);
                        if (val < 0)
                            val = 0;

                        UpdateSyncPoint(val);
                        mrkPlayHead.Visibility = Visibility.Hidden;
                        mrkSync.Margin = new Thickness(tempKnob, 0, 0, 0);
                    }
                }
                return;
            }
            else if (mrkInYellow.Visibility == Visibility.Visible)
            {
                // For the yellow range, both yellow margins are converted, the end with a 15-pixel
                // offset, using the zoom window when zoomed. The byte results are kept in the
                // yellow-marker byte fields.
                result = mrkInYellow.Margin.Left;
                yResult = mrkOutYellow.Margin.Left;
                if (_zoomed)
                {
                    _zoomStart = zoomList[zoomLevel];
                    _zoomEnd = zoomList[zoomLevel + 1];
                    tempXStart = MyWaveForm.Instance.GetFramePositionFromX((int)result, wavWidth, _zoomStart, _zoomEnd);
                    tempXEnd = MyWaveForm.Instance.GetFramePositionFromX((int)yResult + 15, wavWidth, _zoomStart, _zoomEnd);
                }
                else
                {
                    tempXStart = MyWaveForm.Instance.GetFramePositionFromX((int)result, wavWidth, -1, -1);
                    tempXEnd = MyWaveForm.Instance.GetFramePositionFromX((int)yResult + 15, wavWidth, -1, -1);
                }
                _zoomStartBytesForYellowMarker = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(tempXStart, true), streamLength, channelLen);
                _zoomEndBytesForYellowMarker = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(tempXEnd, false), streamLength, channelLen);
            }
            // Plain in/out and loop in/out are always converted against an unzoomed timeline
            // (-1/-1). When several kinds are visible, each later block overwrites
            // tempXStart/tempXEnd, so loop beats plain, which beats yellow.
            if (mrkIn.Visibility == Visibility.Visible)
            {
                _zoomStart = -1;
                _zoomEnd = -1;
                result = mrkIn.Margin.Left;
                yResult = mrkOut.Margin.Left;
                tempXStart = MyWaveForm.Instance.GetFramePositionFromX((int)result, wavWidth, _zoomStart, _zoomEnd);
                tempXEnd = MyWaveForm.Instance.GetFramePositionFromX((int)yResult + 15, wavWidth, _zoomStart, _zoomEnd);
            }
            if (mrkLoopIn.Visibility == Visibility.Visible)
            {
                _zoomStart = -1;
                _zoomEnd = -1;
                result = mrkLoopIn.Margin.Left;
                yResult = mrkLoopOut.Margin.Left;
                tempXStart = MyWaveForm.Instance.GetFramePositionFromX((int)result, wavWidth, _zoomStart, _zoomEnd);
                // The loop out-marker uses a 27-pixel offset rather than 15.
                tempXEnd = MyWaveForm.Instance.GetFramePositionFromX((int)yResult + 27, wavWidth, _zoomStart, _zoomEnd);
            }
            // The final frame pair updates the shown length and becomes the new range in bytes.
            // FrameToSec takes true for the start frame and false for the end frame.
            MyWFUpdateMoveLength(tempXStart, tempXEnd);
            yBytePosStart = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(tempXStart, true), streamLength, channelLen);
            yBytePosEnd = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(tempXEnd, false), streamLength, channelLen);
            // _rangeStart/_rangeEnd and m_posDown/m_posUp receive the same bytes, and the player
            // moves to the range start.
            _rangeStart = yBytePosStart;
            _rangeEnd = yBytePosEnd;
            m_posDown = yBytePosStart;
            m_posUp = yBytePosEnd;
            _SoundPlayer.SetPosition(yBytePosStart);
            // mrkEndTime is refreshed only when the yellow range is showing.
            if (mrkInYellow.Visibility == Visibility.Visible)
            {
                mrkEndTime = _rangeEnd;
            }
            _SoundPlayer._PausePos = yBytePosStart;
            lblStartRange.Content = _rangeStart;
            lblEndRange.Content = _rangeEnd;
            // When not zoomed, the zoom byte window follows the new range; when zoomed it is left
            // as it is and only displayed.
            if (!_zoomed)
            {
                _zoomStartBytes = yBytePosStart;
                _zoomEndBytes = yBytePosEnd;
            }
            lblStartBytes.Content = _zoomStartBytes;
            lblEndBytes.Content = _zoomEndBytes;
            return;
        }
        else
        {
            // No marker is involved: the press and release frames become a byte span, used for a
            // drag or a seek.
            bytePosStart = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(dispX, true), streamLength, channelLen);
            bytePosEnd = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(dispY, false), streamLength, channelLen);
        }
        // The unordered click pair is remembered before any swap.
        clkUpOld = clkUp;
        clkDownOld = clkDown;

        lblPosUp.Content = bytePosEnd.ToString();
        lblPosDown.Content = bytePosStart.ToString();

        _zoomStart = dispX;
        _zoomEnd = dispY;

        // A right-to-left drag is normalized by swapping frames, bytes and pixels together, so
        // start is never after end from here on. A press at 700 with a release at 200 becomes
        // clkDown 200 and clkUp 700.
        if (_zoomStart > _zoomEnd)
        {
            int t = _zoomStart;
            _zoomStart = _zoomEnd;
            _zoomEnd = t;
            long temp = bytePosEnd;
            bytePosEnd = bytePosStart;
            bytePosStart = temp;

            int temp2 = clkUp;
            clkUp = clkDown;
            clkDown = temp2;
        }

        clkUpRemember = clkUp;
        clkDownRemember = clkDown;

        // More than 15 pixels between press and release counts as a drag; anything shorter falls
        // through to the click handling at the end.
        if (Math.Abs(clkDown - clkUp) > 15)
        {
            // Shift, or disabled zoom, turns the drag into a yellow range selection instead of a
            // zoom.
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) || this.mnuDisableZoom.IsChecked)
            {
                // On TabState 1 range selection is refused: all zoom state is reset, the markers
                // and selection are hidden, and a message is shown.
                if (TabState == 1)
                {
                    mrkInYellow.Visibility = Visibility.Hidden;
                    mrkOutYellow.Visibility = Visibility.Hidden;
                    zoomList.Clear();
                    zoomLevel = 0;
                    _zoomStart = -1;
                    _zoomEnd = -1;
                    _zoomStartSec = -1;
                    _zoomEndSec = -1;
                    _zoomed = false;
                    this.selectionHighlight.Visibility = Visibility.Collapsed;
                    this.selectionRange.Visibility = Visibility.Collapsed;
                    System.Media.SystemSounds.Beep.Play();
                    this.ShowInfoStripMessage("Range Selection Disabled!");
                    return;
                }
                _isRegionPresent = true;

                // While zoomed, the bytes from the zoomed conversion become the range. The yellow
                // markers go to the pixel positions, the out marker 16 pixels left of the release,
                // and the zoom byte window stays unchanged.
                if (_zoomed)
                {
                    _rangeStart = bytePosStart;
                    _rangeEnd = bytePosEnd;
                    mrkIn.Visibility = Visibility.Hidden;
                    mrkOut.Visibility = Visibility.Hidden;
                    mrkInYellow.Visibility = Visibility.Visible;
                    mrkOutYellow.Visibility = Visibility.Visible;
                    mrkInYellow.Margin = new Thickness(clkDown, 0, 0, 0);
                    mrkOutYellow.Margin = new Thickness(clkUp - 16, 0, 0, 0);
                    selectionRange.Opacity = 0.2;
                    _SoundPlayer.SetPosition(bytePosStart);
                    mrkEndTime = _rangeEnd;
                    _SoundPlayer._PausePos = bytePosStart;
                    m_posDown = bytePosStart;
                    m_posUp = bytePosEnd;
                    lblStartRange.Content = _rangeStart;
                    lblEndRange.Content = _rangeEnd;
                    lblStartBytes.Content = _zoomStartBytes;
                    lblEndBytes.Content = _zoomEndBytes;
                    MyWFUpdateStartEndLength();
                    bRegionPresent = true;
                }
                else
                {
                    // When unzoomed, the range is recomputed from the ordered frames and other
                    // point markers are hidden. The zoom byte window, also copied to the
                    // yellow-marker fields, is set to the range.
                    _SoundPlayer.SetPosition(bytePosStart);
                    mrkIn.Visibility = Visibility.Hidden;
                    mrkOut.Visibility = Visibility.Hidden;
                    _rangeStart = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomStart, true), streamLength, channelLen);
                    _rangeEnd = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomEnd, false), streamLength, channelLen);
                    lblStartRange.Content = _rangeStart;
                    lblEndRange.Content = _rangeEnd;
                    mrkEndTime = bytePosEnd;
                    _SoundPlayer._PausePos = bytePosStart;
                    m_posDown = bytePosStart;
                    m_posUp = bytePosEnd;
                    mrkInYellow.Margin = new Thickness(clkDown, 0, 0, 0);
                    mrkOutYellow.Margin = new Thickness(clkUp - 16, 0, 0, 0);
                    selectionRange.Opacity = 0.2;
                    mrkInYellow.Visibility = Visibility.Visible;
                    mrkOutYellow.Visibility = Visibility.Visible;
                    mrkSync.Visibility = Visibility.Hidden;
                    syncBar.Visibility = Visibility.Hidden;
                    delBtn.Visibility = Visibility.Hidden;
                    mrkTrigger.Visibility = Visibility.Hidden;
                    _zoomStartBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomStart, true), streamLength, channelLen);
                    _zoomEndBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomEnd, false), streamLength, channelLen);
                    _zoomStartBytesForYellowMarker = _zoomStartBytes;
                    _zoomEndBytesForYellowMarker = _zoomEndBytes;
                    MyWFUpdateStartEndLength();
                    bRegionPresent = true;
                }
                return;
            }
            if (clkUp < 0)
                clkUp = 0;

            dispX = MyWaveForm.Instance.GetFramePositionFromX(clkDown, wavWidth, _zoomStart, _zoomEnd);
            dispY = MyWaveForm.Instance.GetFramePositionFromX(clkUp, wavWidth, _zoomStart, _zoomEnd);

            // Zooming is refused on TabState 1 in the same way, with a different message.
            if (TabState == 1)
            {
                mrkInYellow.Visibility = Visibility.Hidden;
                mrkOutYellow.Visibility = Visibility.Hidden;
                zoomList.Clear();
                zoomLevel = 0;
                _zoomStart = -1;
                _zoomEnd = -1;
                _zoomed = false;
                this.selectionHighlight.Visibility = Visibility.Collapsed;
                this.selectionRange.Visibility = Visibility.Collapsed;
                System.Media.SystemSounds.Beep.Play();
                this.ShowInfoStripMessage("Zooming Disabled!");
                return;
            }
            // Press and release pixels are converted against the current zoom level when one
            // exists, otherwise against the whole file, so a nested zoom is relative to the view
            // on screen.
            if (_zoomed && zoomList.Count > 0)
            {
                _zoomStart = zoomList[zoomLevel];
                _zoomEnd = zoomList[zoomLevel + 1];
            }
            else
            {
                _zoomStart = -1;
                _zoomEnd = -1;
                _zoomStartTemp = -1;
                _zoomEndTemp = -1;
            }
            dispX = MyWaveForm.Instance.GetFramePositionFromX(clkDown, wavWidth, _zoomStart, _zoomEnd);
            dispY = MyWaveForm.Instance.GetFramePositionFromX(clkUp, wavWidth, _zoomStart, _zoomEnd);
            // Equal frames would give an empty zoom window, so the release is ignored.
            if (dispX == dispY)
                return;

            bytePosStart = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(dispX, true), streamLength, channelLen);
            bytePosEnd = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(dispY, false), streamLength, channelLen);

            // The zoom window is stored both in frames and in bytes, and _zoomed is set before the
            // view is redrawn.
            _zoomStart = dispX;
            _zoomEnd = dispY;

            _zoomStartBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomStart, true), streamLength, channelLen);
            _zoomEndBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomEnd, false), streamLength, channelLen);

            m_posDown = _zoomStartBytes;
            m_posUp = _zoomEndBytes;

            MyWFUpdateStartEndLength();
            _zoomed = true;

            _SoundPlayer.SetPosition(bytePosStart);

            // length is half of streamLength and is passed to GetSamplePosition. bShowWaveTemp is
            // true when the zoomed span is under a quarter of it; with length 1,000,000, a span of
            // 200,000 gives true.
            long length = streamLength / 2;

            _frameStart = MyWaveForm.Instance.GetSamplePosition(_zoomStart, length, true);
            _frameEnd = MyWaveForm.Instance.GetSamplePosition(_zoomEnd, length, false);
            bShowWaveTemp = (float)(_frameEnd - _frameStart) < (float)length / 4;

            // While downloading, progress of 75 or more allows the temporary waveform. Below that,
            // the cloud progress bar is hidden and makeWaveformTempUp runs at once; with zoom
            // enabled, the guard timer starts and the method returns.
            if (this.isDownloading)
            {
                if (this.DownloadProgress >= 75)
                {
                    bShowWaveTemp = true;
                }
                else
                {
                    bShowWaveTemp = false;
                    this.rectCloudProgress.Visibility = Visibility.Hidden;
                    makeWaveformTempUp();
                    if (!this.mnuDisableZoom.IsChecked)
                    {
                        bShowWaveTemp = true;
                        this.startGuardMakeWaveUpTimer();
                        return;
                    }
                }
            }
            // Unpurchased cloud-pack files and disabled zoom never get the temporary waveform.
            string sPacksUrlExtracted = this.GetCloudPacksUrlWithoutCode();
            if (this.IsUnPurchasedCP && selRow.sFullPath.StartsWith(sPacksUrlExtracted))
            {
                bShowWaveTemp = false;
            }
            if (this.mnuDisableZoom.IsChecked)
            {
                bShowWaveTemp = false;
            }
            // If the temporary waveform is wanted but its computation has not finished, a reading
            // message is shown, the waveform and cue markers are cleared, and the guard timer is
            // started. Otherwise the zoomed view is drawn right away.
            if (!WaveformEngine.Instance.bFinishedCompWaveformTemp && bShowWaveTemp)
            {
                // BeginInvoke queues these UI changes on the dispatcher at Send priority instead
                // of running them inline.
                Application.Current.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Send,
                        new Action(() =>
                        {
                            this.lblWaveForm.Content = "Reading File...";
                            this.lblWaveForm.Visibility = Visibility.Visible;
                            this.waveformTimeline.ClearWaveForm();
                            ClearCueMarker();
                        })            //these lines are executed on the UI thread
                        );
                this.startGuardMakeWaveUpTimer();
                return;
            }
            makeWaveformTempUp();
            return;
        }
        // For a short click the range is cleared to -1, and the press X is converted with the
        // current zoom window into a seek position.
        lblStartRange.Content = "-1";
        lblEndRange.Content = "-1";
        mrkEndTime = -1;
        MyWFUpdateStartEndLength(true);
        _zoomStart = -1;
        _zoomEnd = -1;
        if (_zoomed)
        {
            _zoomStart = zoomList[zoomLevel];
            _zoomEnd = zoomList[zoomLevel + 1];
        }

        dispX = MyWaveForm.Instance.GetFramePositionFromX(clkDown, wavWidth, _zoomStart, _zoomEnd);
        bytePosStart = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(dispX, true), streamLength, channelLen);

        // For a remote download, a seek beyond the bytes downloaded so far, as reported by
        // BASS_FILEPOS_DOWNLOAD, is dropped.
        if (isDownloading && !isLocalCloud)
        {
            long prePos = Bass.BASS_StreamGetFilePosition(_SoundPlayer.Streams[0], BASSStreamFilePosition.BASS_FILEPOS_DOWNLOAD);
            if (bytePosStart > prePos)
                return;
        }

        _SoundPlayer.SetPosition(bytePosStart);
        bRegionPresent = false;

        // Unzoomed on TabState 0 with markers enabled, a seek outside the zoom byte window resets
        // that window from _zoomStart/_zoomEnd.
        if (!_zoomed && TabState == 0 && !this.mnuDisableMarkers.IsChecked)
        {
            if (bytePosStart < _zoomStartBytes || bytePosStart > _zoomEndBytes)
            {
                _zoomStartBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomStart, true), streamLength, channelLen);
                _zoomEndBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomEnd, false), streamLength, channelLen);
            }
        }

        this.selectionBox.Visibility = System.Windows.Visibility.Collapsed;
        this.selectionHighlight.Visibility = System.Windows.Visibility.Collapsed;
        if (!this.mnuDisableZoom.IsChecked)
        {
            this.selectionRange.Visibility = System.Windows.Visibility.Collapsed;
        }

        // Ctrl pauses at the click and draws the stopped play head. The key checks below are not
        // exclusive, so Ctrl+Shift runs this block first, then adds a cue marker, saves the
        // markers and returns.
        if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
        {
            _SoundPlayer.Pause();
            _SoundPlayer._PausePos = bytePosStart;
            DrawStopPlayHead();
            mrkPlayHead.Visibility = Visibility.Visible;
        }

        if ((Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift)) ||
            (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.RightShift)) ||
            (Keyboard.IsKeyDown(Key.RightCtrl) && Keyboard.IsKeyDown(Key.LeftShift)) ||
            (Keyboard.IsKeyDown(Key.RightCtrl) && Keyboard.IsKeyDown(Key.RightShift)))
        {
            _SoundPlayer.Pause();
            _SoundPlayer._PausePos = bytePosStart;
            DrawStopPlayHead();
            AddCueMarker();
            windowMarkers.SaveMarkerData();
            mrkPlayHead.Visibility = Visibility.Visible;
            return;
        }

        // Alt places a sync point, but only with IsUltra, not while bDisableMarkers is set, and
        // not for HTTP or local cloud files.
        if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
        {
            if (IsUltra)
            {
                if (bDisableMarkers)
                {
                    this.SetMark("Not Allowed When Hide Markers is ON");
                    return;
                }

                if (selRow.sFullPath.StartsWith("http") || this.isLocalCloud == true)
                {
                    System.Media.SystemSounds.Beep.Play();
                    SetMark("Not Allowed for HTTP Files!");
                    return;
                }

                if (!_zoomed)
                {
                    // Unzoomed, the byte position is the click's fraction of TotalSampleCount
                    // times two. A click at 250 on a 1001-pixel timeline with 4,000,000 samples
                    // gives 0.25*4,000,000*2 = 2,000,000 bytes, so in stereo newPos1 is 500,000.
                    long newPos = (long)((((double)clkDown / (double)(this.waveformTimeline.ActualWidth - 1)) * MyWaveForm.Instance.TotalSampleCount) * 2);
                    long newPos1 = 0;
                    if (selRow.channels > 0)
                    {
                        newPos1 = newPos / (selRow.channels * 2);
                    }
                    if (newPos1 < 0)
                        newPos1 = 0;

                    this.windowMarkers.AddSyncPoint(clkDown);
                    UpdateSyncPoint(newPos1);

                    _SoundPlayer.SetPosition(newPos);
                    _SoundPlayer._PausePos = newPos;

                    mrkSync.Margin = new Thickness(clkDown - 12, 0, 0, 0);
                    mrkPlayHead.Visibility = Visibility.Hidden;
                    mrkTrigger.Visibility = Visibility.Hidden;
                    mrkStart.Visibility = Visibility.Hidden;
                    mrkEnd.Visibility = Visibility.Hidden;
                    if (TabState == 0)
                    {
                        mrkSync.Visibility = Visibility.Visible;
                    }
                    // If nothing was playing before this release, the playback started earlier in
                    // the method is paused again after the seek.
                    if (!bActive)
                    {
                        _SoundPlayer.Pause();
                    }
                }
                else
                {
                    // Zoomed, the click fraction is applied to the zoom byte window and the view
                    // is unzoomed. clkDown is then recomputed as the matching pixel on the full
                    // timeline, so the sync point lands at the same place in the file.
                    long newPosZ = (long)((((double)clkDown / (double)(this.waveformTimeline.ActualWidth - 1)) * (_zoomEndBytes - _zoomStartBytes)) + _zoomStartBytes);
                    long newPosZ1 = 0;
                    if (selRow.channels > 0)
                    {
                        newPosZ1 = newPosZ / (selRow.channels * 2);
                    }
                    if (newPosZ1 < 0)
                        newPosZ1 = 0;

                    UnZoomWaveformFull();
                    clkDown = (int)(((double)newPosZ / ((double)MyWaveForm.Instance.TotalSampleCount * 2)) * (this.waveformTimeline.ActualWidth - 1));
                    this.windowMarkers.AddSyncPoint(clkDown);
                    UpdateSyncPoint(newPosZ1);

                    _SoundPlayer.SetPosition(newPosZ);
                    _SoundPlayer._PausePos = newPosZ;

                    mrkSync.Margin = new Thickness(clkDown - 12, 0, 0, 0);
                    mrkPlayHead.Visibility = Visibility.Hidden;
                    mrkSync.Visibility = Visibility.Visible;
                    mrkTrigger.Visibility = Visibility.Hidden;
                    mrkStart.Visibility = Visibility.Hidden;
                    mrkEnd.Visibility = Visibility.Hidden;
                    if (TabState == 0)
                    {
                        mrkSync.Visibility = Visibility.Visible;
                    }
                    if (!bActive)
                    {
                        _SoundPlayer.Pause();
                    }
                }
            }
        }
        // Shift with IsUltra puts the trigger marker at the click, offset left by maxListLength,
        // and hides the start, end and sync markers. It also runs after the Alt block when both
        // keys are held and that block did not return.
        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
        {

            if (IsUltra)
            {
                mrkTrigger.Visibility = Visibility.Visible;
                mrkTrigger.Margin = new Thickness(clkDown - maxListLength, 0, 0, 0);
                SetMark("Trigger Point Set!");
                _SoundPlayer._PausePos = bytePosStart;
                mrkStart.Visibility = Visibility.Hidden;
                mrkEnd.Visibility = Visibility.Hidden;
                mrkSync.Visibility = Visibility.Hidden;
                syncBar.Visibility = Visibility.Hidden;
                delBtn.Visibility = Visibility.Hidden;
                if (!_SoundPlayer.IsPlaying)
                {
                    mrkPlayHead.Visibility = Visibility.Hidden;
                }
            }
        }
    }
    #endregion
}
}
