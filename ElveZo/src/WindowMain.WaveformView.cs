/*
 * Handles the mouse on the main window's waveform and draws that waveform. A press in
 * grdWaveform_MouseLeftButtonDown records where it happened and which marker was hit, in shared
 * flags and pixel fields. grdWaveform_MouseMove reads those flags to drag markers or the yellow
 * range, draw a new selection, or start a drag-out through DoDND. Zoom levels are stacked as
 * start/end frame pairs in zoomList, and each redraw passes a slice of MyWaveForm.Instance peaks
 * to WaveformEngine. LoadWaveform fills MyWaveForm.Instance from a cache file or by decoding with
 * ReadPeaks, then BuildWaveformTemp builds the detailed peaks on a worker, and the guard timer
 * waits for them before drawing a zoomed view.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Un4seen.Bass;

namespace ElveZo
{
    public partial class WindowMain : Window
    {
        /// <summary>
        /// Runs on every move over the waveform. The branches are tried in order: marker-window
        /// drag, range marker, loop marker, cue marker, sync marker and yellow range. Each of those
        /// returns once it has acted. When none applies, the hover cursor is chosen. Then, with the
        /// left button held, the yellow range is shifted or a new selection is drawn, or a
        /// right-button or Ctrl drag starts a drag-out.
        /// </summary>
        private void grdWaveform_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            System.Windows.Point mousePos = e.GetPosition(grdWaveform);
            // Pixel x is clamped to the last column of the timeline. With a width of 800, maxpoint
            // is 799, so x = -5 becomes 0 and x = 900 becomes 799.
            int mouseXpos = Convert.ToInt32(mousePos.X);
            int maxpoint = Convert.ToInt32(waveformTimeline.ActualWidth - 1);
            int startFramePos = 0;
            int endFramePos = 0;
            double markerStart = 0;
            double markerEnd = 0;
            
            if (mouseXpos < 0)
            {
                mouseXpos = 0;
            }

            if (mouseXpos > maxpoint)
            {
                mouseXpos = maxpoint;
            }
            // A drag in the marker window has priority over every waveform marker. It only applies
            // while the marker tab is visible and TabState is not 1, and it returns so no other
            // branch handles the same move.
            if (IsMouseDownForDrag() == true && TabState != 1 && self.tabMarker.Visibility == System.Windows.Visibility.Visible)
            {
                DragMarkers(mouseXpos);
                windowMarkers.ResizingMarkersContent();
                return;
            }

            // Hit testing gets the raw position, not the clamped x, so points outside the grid
            // still reach it.
            windowMarkers.SetHitTestObject(Convert.ToDouble(mousePos.X), Convert.ToDouble(mousePos.Y));
            // mrkOut is 15 pixels wide and its Margin.Left is its left edge, so the range ends at
            // Margin.Left + 15. Dragging mrkOut to x = 300 gives markerEnd 285, and the end frame
            // is then taken at 285 + 15 = 300.
            if (mrkInMouseDown == true || mrkOutMouseDown == true)
            {
                if (mrkInMouseDown == true)
                {
                    markerStart = mouseXpos;
                    markerEnd = mrkOut.Margin.Left;
                    // A move that would put mrkIn past mrkOut's left edge is dropped, not clamped,
                    // so the range never turns inside out.
                    if(mouseXpos > markerEnd)
                    {
                        return;
                    }
                }
                else
                {
                    markerStart = mrkIn.Margin.Left;
                    markerEnd = mouseXpos - 15;
                    if (mouseXpos < markerStart)
                    {
                        return;
                    }
                }
                // Both ends are turned into frames over 0..maxpoint using the current zoom bounds,
                // and MyWFUpdateMoveLength shows them as In/Out/Len in the marker label.
                startFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)markerStart, maxpoint, _zoomStart, _zoomEnd);
                endFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)(markerEnd) + 15, maxpoint, _zoomStart, _zoomEnd);
                MyWFUpdateMoveLength(startFramePos, endFramePos);
                grdWaveform.Cursor = System.Windows.Input.Cursors.Hand;
                return;
            }

            // Same scheme as the range markers, except that loop markers are 27 pixels wide.
            // Dragging mrkLoopOut to x = 400 stores its margin at 373, and the end frame is taken
            // at 373 + 27 = 400.
            if (mrkLoopInMouseDown == true || mrkLoopOutMouseDown == true)
            {
                if (mrkLoopInMouseDown == true)
                {
                    markerStart = mouseXpos;
                    markerEnd = mrkLoopOut.Margin.Left;
                    if (mouseXpos > markerEnd)
                    {
                        return;
                    }
                }
                else
                {
                    markerStart = mrkLoopIn.Margin.Left;
                    markerEnd = mouseXpos - 27;
                    if (mouseXpos < markerStart)
                    {
                        return;
                    }
                }
                // Unlike the range branch above, this branch also moves the loop marker images to
                // the new positions.
                mrkLoopIn.Margin = new System.Windows.Thickness(markerStart, 0, 0, 0);
                mrkLoopOut.Margin = new System.Windows.Thickness(markerEnd, 0, 0, 0);

                startFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)markerStart, maxpoint, _zoomStart, _zoomEnd);
                endFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)(markerEnd) + 27, maxpoint, _zoomStart, _zoomEnd);
                    
                MyWFUpdateMoveLength(startFramePos, endFramePos);
                grdWaveform.Cursor = System.Windows.Input.Cursors.Hand;
                return;
            }


            // A cue marker drag only applies while the marker tab is shown and TabState is not 1.
            if (IsMouseLButtonDownOnCueMarker() == true && self.tabMarker.Visibility == System.Windows.Visibility.Visible && TabState != 1)
            {
                // Moves of under 2 pixels from the press point count as a click. bMrkCueMoved is
                // cleared and the marker stays put, so a plain click does not shift it.
                if (Math.Abs(mrkCueClkDownPos - mouseXpos) < 2)
                {
                    bMrkCueMoved = false;
                    return;
                }
                MoveCueMarker(mouseXpos);
                windowMarkers.ResizingMarkersContent();
                return;
            }

            if (mrkSync.Visibility == System.Windows.Visibility.Visible && mrkSyncMouseDown == true)
            {
                if (Math.Abs(syncClkDownPos - mouseXpos) < 2)
                {
                    return;
                }
                // The sync marker is drawn 12 pixels left of the cursor so that it is centred on
                // it. Its bar and delete button follow at fixed offsets of 13 and 30 pixels from
                // the marker's left edge.
                mrkSync.Margin = new System.Windows.Thickness(mouseXpos - 12, 0, 0, 0);
                syncBar.Margin = new System.Windows.Thickness(mrkSync.Margin.Left + 13, 6, 0, 0);
                delBtn.Margin = new System.Windows.Thickness(mrkSync.Margin.Left + 30, 5.5, 0, 0);

                // Pixel x is scaled to seconds over the whole file, rounded to milliseconds. With
                // a width of 801, x = 400 and a 60 s channel: 400 × 60 / 800 = 30.000 s.
                double sb = ((double)mouseXpos * (double)MyWaveForm.Instance.ChannelLength / ((double)self.waveformTimeline.ActualWidth - 1.0));
                sb = Math.Round(sb, 3);
                windowMarkers.SetStartTime(-1, sb);

                return;
            }

            // Three cases move the yellow range: dragging its in marker, dragging its out marker,
            // or a press between them, which slides both markers together.
            if (mrkInYellowMouseDown == true || mrkOutYellowMouseDown == true || mrkInOutBetweenDown == true)
            {
                if (mrkInYellowMouseDown == true)
                {
                    markerStart = mouseXpos;
                    markerEnd = mrkOutYellow.Margin.Left;
                    if(mouseXpos > markerEnd)
                    {
                        return;
                    }
                }
                else if(mrkOutYellowMouseDown == true)
                {
                    markerStart = mrkInYellow.Margin.Left;
                    markerEnd = mouseXpos - 15;
                    if (mouseXpos < markerStart)
                    {
                        return;
                    }
                }
                else
                {
                    // moveValue is the previous x minus the current x, and both markers shift by
                    // minus that. Storing the current x afterwards makes each move apply only its
                    // own delta. Going from x = 200 to 210 gives moveValue -10, so both markers
                    // move 10 pixels right.
                    double moveValue = mrkInOutBetweenDownPos.X - mousePos.X;

                    markerStart = mrkInYellow.Margin.Left - moveValue;
                    markerEnd = mrkOutYellow.Margin.Left - moveValue;

                    mrkInOutBetweenDownPos.X = mousePos.X;
                }

                mrkInYellow.Margin = new System.Windows.Thickness(markerStart, 0, 0, 0);
                mrkOutYellow.Margin = new System.Windows.Thickness(markerEnd, 0, 0, 0);

                // The selection rectangles span from the in marker's left edge to the out marker's
                // right edge, hence the +15 on the width.
                Canvas.SetLeft(selectionBox, markerStart);
                selectionBox.Width = markerEnd - markerStart + 15;
                Canvas.SetLeft(selectionHighlight, markerStart);
                selectionHighlight.Width = markerEnd - markerStart + 15;
                Canvas.SetLeft(selectionRange, markerStart);
                selectionRange.Width = markerEnd - markerStart + 15;

                // While zoomed, the zoom bounds are re-read from the current zoomList pair before
                // conversion. Unzoomed, -1/-1 is passed in their place.
                if (_zoomed == true)
                {
                    _zoomStart = zoomList[zoomLevel];
                    _zoomEnd = zoomList[zoomLevel + 1];

                    startFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)markerStart, maxpoint, _zoomStart, _zoomEnd);
                    endFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)(markerEnd) + 15, maxpoint, _zoomStart, _zoomEnd);
                }
                else
                {
                    startFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)markerStart, maxpoint, -1, -1);
                    endFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)(markerEnd) + 15, maxpoint, -1, -1);
                }

                MyWFUpdateMoveLength(startFramePos, endFramePos);
                grdWaveform.Cursor = System.Windows.Input.Cursors.Hand;
                return;
            }

            // This block does not return, so the hover tests below can still change the cursor
            // again.
            if(mrkTriggerMouseDown == true || mrkSyncMouseDown == true)
            {
                grdWaveform.Cursor = System.Windows.Input.Cursors.Hand;
            }

            // Hover cursor while the yellow range is shown. The areas are tested in this order:
            // the top third over the loop gives Arrow; the top 25-pixel strip between the yellow
            // markers gives ScrollWE; the upper 40 % over the yellow range gives Hand; the top
            // third over the range markers gives Arrow; anywhere else gives Cross. The press
            // handler reads ScrollWE to start moving the whole range.
            if (mrkInYellow.Visibility == System.Windows.Visibility.Visible)
            {
                if (mousePos.Y > 0 && mousePos.Y < grdWaveform.ActualHeight / 3 &&
                    mousePos.X > mrkLoopIn.Margin.Left && mousePos.X < mrkLoopOut.Margin.Left + 27)
                {
                    grdWaveform.Cursor = System.Windows.Input.Cursors.Arrow;
                }
                else if (mousePos.Y > 0 && mousePos.Y < 25 &&
                    mousePos.X > mrkInYellow.Margin.Left + 15 && mousePos.X < mrkOutYellow.Margin.Left)
                {
                    grdWaveform.Cursor = System.Windows.Input.Cursors.ScrollWE;
                }
                else if (mousePos.Y > 0 && mousePos.Y < (grdWaveform.ActualHeight / 10) * 4 &&
                    mousePos.X > mrkInYellow.Margin.Left && mousePos.X < mrkOutYellow.Margin.Left + 15)
                {
                    grdWaveform.Cursor = System.Windows.Input.Cursors.Hand;
                }
                else if (mousePos.Y > 0 && mousePos.Y < grdWaveform.ActualHeight / 3 &&
                    mousePos.X > mrkIn.Margin.Left && mousePos.X < mrkOut.Margin.Left + 15)
                {
                    grdWaveform.Cursor = System.Windows.Input.Cursors.Arrow;
                }
                else
                {
                    grdWaveform.Cursor = System.Windows.Input.Cursors.Cross;
                }

                System.Windows.Input.Cursor curTemp = grdWaveform.Cursor;

                // Holding Alt over the yellow range shows Hand whatever area the tests above
                // picked.
                if ((System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightAlt)) &&
                    mousePos.X > mrkInYellow.Margin.Left && mousePos.X < mrkOutYellow.Margin.Left + 15)
                {
                    grdWaveform.Cursor = System.Windows.Input.Cursors.Hand;
                }
                else
                {
                    grdWaveform.Cursor = curTemp;
                }
            }

            // This block runs after the yellow one, so when both loop and yellow markers are
            // visible, its cursor choice is the one that stays.
            if (mrkLoopIn.Visibility == System.Windows.Visibility.Visible)
            {
                if (mousePos.Y > 0 && mousePos.Y < grdWaveform.ActualHeight / 3 &&
                    mousePos.X > mrkLoopIn.Margin.Left && mousePos.X < mrkLoopOut.Margin.Left + 27)
                {
                    grdWaveform.Cursor = System.Windows.Input.Cursors.Arrow;
                }
                else if (mousePos.Y > 0 && mousePos.Y < (grdWaveform.ActualHeight / 8) &&
                    mousePos.X > mrkInYellow.Margin.Left && mousePos.X < mrkOutYellow.Margin.Left + 15)
                {
                    grdWaveform.Cursor = System.Windows.Input.Cursors.Hand;
                }
                else if (mousePos.Y > 0 && mousePos.Y < grdWaveform.ActualHeight / 3 &&
                    mousePos.X > mrkIn.Margin.Left && mousePos.X < mrkOut.Margin.Left + 15)
                {
                    grdWaveform.Cursor = System.Windows.Input.Cursors.Arrow;
                }
                else
                {
                    grdWaveform.Cursor = System.Windows.Input.Cursors.Cross;
                }

                System.Windows.Input.Cursor curTemp = grdWaveform.Cursor;

                // Alt over the range markers (mrkIn to mrkOut's right edge) shows Hand.
                if ((System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightAlt)) &&
                    mousePos.X > mrkIn.Margin.Left && mousePos.X < mrkOut.Margin.Left + 15)
                {
                    grdWaveform.Cursor = System.Windows.Input.Cursors.Hand;
                }
                else
                {
                    grdWaveform.Cursor = curTemp;
                }
            }

            if (mrkSyncMouseDown == true && mrkSync.Visibility == System.Windows.Visibility.Visible)
            {
                grdWaveform.Cursor = System.Windows.Input.Cursors.Hand;
            }
            // A zero startWaveDragPoint means no drag-out is readied. The press handler sets it
            // only with Ctrl held, and the right-button handler sets it always.
            if (startWaveDragPoint.X == 0 && startWaveDragPoint.Y == 0)
            {
                if (mouseDown == true)
                {
                    // ScrollWE was the cursor at the press, so the whole yellow range moves by the
                    // pixels gone since the last move (mouseXpos - clkDownTemp).
                    if (grdWaveform.Cursor == System.Windows.Input.Cursors.ScrollWE)
                    {
                        markerStart = mrkInYellow.Margin.Left + mouseXpos - clkDownTemp;
                        markerEnd = mrkOutYellow.Margin.Left + mouseXpos - clkDownTemp;

                        // Clamping keeps the range width. With the in marker at 10, the out marker
                        // at 110 and a move of -20, start would be -10, so it becomes 0 and end
                        // becomes 100.
                        if (markerStart < 0)
                        {
                            markerStart = 0;
                            markerEnd = mrkOutYellow.Margin.Left - mrkInYellow.Margin.Left;
                        }

                        // At the right edge, the out marker's right side (end + 15) is held at
                        // maxpoint and the start is put one width before it.
                        if (markerEnd > maxpoint - 15)
                        {
                            markerEnd = maxpoint - 15;
                            markerStart = maxpoint - 15 - (mrkOutYellow.Margin.Left - mrkInYellow.Margin.Left);
                        }

                        mrkInYellow.Margin = new System.Windows.Thickness(markerStart, 0, 0, 0);
                        mrkOutYellow.Margin = new System.Windows.Thickness(markerEnd, 0, 0, 0);

                        Canvas.SetLeft(selectionBox, markerStart);
                        Canvas.SetLeft(selectionHighlight, markerStart);
                        Canvas.SetLeft(selectionRange, markerStart);

                        if (_zoomed == true)
                        {
                            _zoomStart = zoomList[zoomLevel];
                            _zoomEnd = zoomList[zoomLevel + 1];

                            startFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)markerStart, maxpoint, _zoomStart, _zoomEnd);
                            endFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)(markerEnd) + 15, maxpoint, _zoomStart, _zoomEnd);
                        }
                        else
                        {
                            startFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)markerStart, maxpoint, -1, -1);
                            endFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)(markerEnd) + 15, maxpoint, -1, -1);
                        }

                        MyWFUpdateMoveLength(startFramePos, endFramePos);

                        // A visible loop moves by the same delta, clamped the same way against its
                        // 27-pixel marker width.
                        if (mrkLoopIn.Visibility == System.Windows.Visibility.Visible)
                        {
                            markerStart = mrkLoopIn.Margin.Left + mouseXpos - clkDownTemp;
                            markerEnd = mrkLoopOut.Margin.Left + mouseXpos - clkDownTemp;

                            if (markerStart < 0)
                            {
                                markerStart = 0;
                                markerEnd = mrkLoopOut.Margin.Left - mrkLoopIn.Margin.Left;
                            }

                            if (markerEnd > maxpoint - 27)
                            {
                                markerEnd = maxpoint - 27;
                                markerStart = maxpoint - 27 - (mrkLoopOut.Margin.Left - mrkLoopIn.Margin.Left);
                            }

                            mrkLoopIn.Margin = new System.Windows.Thickness(markerStart, 0, 0, 0);
                            mrkLoopOut.Margin = new System.Windows.Thickness(markerEnd, 0, 0, 0);

                            startFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)markerStart, maxpoint, _zoomStart, _zoomEnd);
                            endFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)(markerEnd) + 27, maxpoint, _zoomStart, _zoomEnd);

                            MyWFUpdateMoveLength(startFramePos, endFramePos);
                        }

                        // The trigger marker moves by the same delta, without clamping.
                        if (mrkTrigger.Visibility == System.Windows.Visibility.Visible)
                        {
                            double moveValue = mouseXpos - clkDownTemp;
                            mrkTrigger.Margin = new System.Windows.Thickness(mrkTrigger.Margin.Left + moveValue, 0, 0, 0);
                        }

                        if (mrkSync.Visibility == System.Windows.Visibility.Visible && mrkSyncMouseDown == true)
                        {
                            double moveValue = mouseXpos - clkDownTemp;
                            mrkSync.Margin = new System.Windows.Thickness(mrkSync.Margin.Left + moveValue, 0, 0, 0);
                            syncBar.Margin = new System.Windows.Thickness(mrkSync.Margin.Left + 13, 6, 0, 0);
                            delBtn.Margin = new System.Windows.Thickness(mrkSync.Margin.Left + 30, 5.5, 0, 0);

                            double sb = ((double)mouseXpos * (double)MyWaveForm.Instance.ChannelLength / ((double)self.waveformTimeline.ActualWidth - 1.0));
                            sb = Math.Round(sb, 3);
                            windowMarkers.SetStartTime(-1, sb);
                        }

                        // The new x becomes the reference for the next move. It is set after every
                        // use above, so each move shifts the markers only by its own delta.
                        clkDownTemp = mouseXpos;
                    }
                    else
                    {
                        // A new selection from the press x (clkDown) to the cursor. When dragging
                        // leftward, the frames are swapped so start ≤ end.
                        if (_zoomed == true)
                        {
                            _zoomStart = zoomList[zoomLevel];
                            _zoomEnd = zoomList[zoomLevel + 1];
                        }

                        startFramePos = MyWaveForm.Instance.GetFramePositionFromX(clkDown, maxpoint, _zoomStart, _zoomEnd);
                        endFramePos = MyWaveForm.Instance.GetFramePositionFromX(mouseXpos, maxpoint, _zoomStart, _zoomEnd);

                        if (startFramePos > endFramePos)
                        {
                            int temp = startFramePos;

                            startFramePos = endFramePos;
                            endFramePos = temp;
                        }

                        // The range times show only after more than 15 pixels of drag, so a click
                        // with a small jitter does not put a range in the label.
                        if ((Math.Abs(clkDown - mouseXpos)) > 15)
                        {
                            MyWFUpdateMoveLength(startFramePos, endFramePos);
                        }

                        // mousePos is clamped here, apart from mouseXpos, because the rectangles
                        // are drawn from its double coordinates.
                        if (mousePos.X < 0)
                        {
                            mousePos.X = 0;
                        }

                        if (mousePos.X > waveformTimeline.ActualWidth - 1)
                        {
                            mousePos.X = waveformTimeline.ActualWidth - 1;
                        }

                        if (mousePos.Y < 0)
                        {
                            mousePos.Y = 0;
                        }

                        if (mousePos.Y > grdWaveform.ActualHeight)
                        {
                            mousePos.Y = grdWaveform.ActualHeight;
                        }

                        // The rectangles start at the smaller x so their width stays positive
                        // whichever way the drag goes.
                        if (mouseDownPos.X < mousePos.X)
                        {
                            Canvas.SetLeft(selectionBox, mouseDownPos.X);
                            selectionBox.Width = mousePos.X - mouseDownPos.X;
                            Canvas.SetLeft(selectionHighlight, mouseDownPos.X);
                            selectionHighlight.Width = mousePos.X - mouseDownPos.X;
                            Canvas.SetLeft(selectionRange, mouseDownPos.X);
                            selectionRange.Width = mousePos.X - mouseDownPos.X;
                        }
                        else
                        {
                            Canvas.SetLeft(selectionBox, mousePos.X);
                            selectionBox.Width = mouseDownPos.X - mousePos.X;
                            Canvas.SetLeft(selectionHighlight, mousePos.X);
                            selectionHighlight.Width = mouseDownPos.X - mousePos.X;
                            Canvas.SetLeft(selectionRange, mousePos.X);
                            selectionRange.Width = mouseDownPos.X - mousePos.X;
                        }

                        // The rectangles start at the top, or 20 pixels down when the press was at
                        // y 500 or lower. In both cases they are 30 pixels shorter than the grid.
                        if (mouseDownPos.Y < 500)
                        {
                            Canvas.SetTop(selectionBox, 0);
                            selectionBox.Height = grdWaveform.ActualHeight - 10 - 20;
                            Canvas.SetTop(selectionHighlight, 0);
                            selectionHighlight.Height = grdWaveform.ActualHeight - 10 - 20;
                            Canvas.SetTop(selectionRange, 0);
                            selectionRange.Height = grdWaveform.ActualHeight - 10 - 20;
                        }
                        else
                        {
                            Canvas.SetTop(selectionBox, 20);
                            selectionBox.Height = grdWaveform.ActualHeight - 10 - 20;
                            Canvas.SetTop(selectionHighlight, 20);
                            selectionHighlight.Height = grdWaveform.ActualHeight - 10 - 20;
                            Canvas.SetTop(selectionRange, 20);
                            selectionRange.Height = grdWaveform.ActualHeight - 10 - 20;
                        }
                        e.Handled = true;
                    }
                }
            }
            else
            {
                // Both points are taken relative to the window (GetPosition(null)), as
                // startWaveDragPoint was, so their difference is a real distance.
                System.Windows.Point mpos = e.GetPosition(null);
                System.Windows.Vector diff = startWaveDragPoint - mpos;
                if (e.RightButton == System.Windows.Input.MouseButtonState.Pressed || (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))))
                {

                    // Both axes must pass the system's minimum drag distance before the drag-out
                    // starts. mouseDown is cleared first so later moves do not also draw a
                    // selection.
                    if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance &&
                       Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        mouseDown = false;
                        bPreventOperation = false;
                        DoDND(false);
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// _frameStart and _frameEnd count 16-bit samples over all channels, so ×2 gives bytes for
        /// BASS. At 44.1 kHz stereo, sample 88200 is byte 176400, which is 1 s. The detailed or
        /// whole-file peaks of the zoom window are then drawn and pushed as a new zoom level.
        /// </summary>
        private void makeWaveformTempWheel()
        {
            double startTime = Bass.BASS_ChannelBytes2Seconds(_SoundPlayer.Streams[0], _frameStart * 2);
            double endTime = Bass.BASS_ChannelBytes2Seconds(_SoundPlayer.Streams[0], _frameEnd * 2);
            if (bShowWaveTemp == false)
            {
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArray(_zoomStart, _zoomEnd), _frameStart, _frameEnd, startTime, endTime);
            }
            else
            {
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArrayTemp(_zoomStart, _zoomEnd), _frameStart, _frameEnd, startTime, endTime);
            }
            AddToZoomList();
            lblStartBytes.Content = _zoomStartBytes;
            lblEndBytes.Content = _zoomEndBytes;
            lblStartRange.Content = "-1";
            lblEndRange.Content = "-1";
        }

        /// <summary>
        /// Same as makeWaveformTempWheel, and also hides mrkStart and mrkEnd and redraws the
        /// markers. The guard timer calls this once the detailed peaks are ready.
        /// </summary>
        private void makeWaveformTempUp()
        {
            double startTime = Bass.BASS_ChannelBytes2Seconds(_SoundPlayer.Streams[0], _frameStart * 2);
            double endTime = Bass.BASS_ChannelBytes2Seconds(_SoundPlayer.Streams[0], _frameEnd * 2);

            if (bShowWaveTemp == false)
            {
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArray(_zoomStart, _zoomEnd), _frameStart, _frameEnd, startTime, endTime);
            }
            else
            {
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArrayTemp(_zoomStart, _zoomEnd), _frameStart, _frameEnd, startTime, endTime);
            }
            AddToZoomList();
            lblStartBytes.Content = _zoomStartBytes;
            lblEndBytes.Content = _zoomEndBytes;
            lblStartRange.Content = "-1";
            lblEndRange.Content = "-1";
            mrkStart.Visibility = System.Windows.Visibility.Hidden;
            mrkEnd.Visibility = System.Windows.Visibility.Hidden;
            DrawMarkers(false);
        }

        #region Waveform click and zoom state

        /// <summary>
        /// True while the waveform shows a zoom window (zoomList[zoomLevel] to
        /// zoomList[zoomLevel + 1], in frames of MyWaveForm.Wave) instead of the whole file.
        /// </summary>
        public bool _zoomed = false;

        /// <summary>
        /// Index in zoomList of the start of the zoom window shown. zoomList holds one start/end
        /// pair per zoom level, so the levels start at 0, 2, 4 ...
        /// </summary>
        public int zoomLevel = 0;

        /// <summary>
        /// Pixel x of the last press and release on the waveform, and the copies the mouse-up
        /// handler keeps of them. clkDownTemp is the x of the previous move while a selection is
        /// dragged as a whole.
        /// </summary>
        private int clkDown = 0;
        private int clkUp = 0;
        private int clkDownOld = 0;
        private int clkUpOld = 0;
        private int clkDownRemember = 0;
        private int clkUpRemember = 0;
        private int clkDownTemp = 0;

        /// <summary>
        /// Byte length and length in seconds of the sound shown.
        /// </summary>
        private long streamLength = 0;
        /// <summary>
        /// Passed with streamLength to SecToBytes when zoom frames are turned into byte labels.
        /// </summary>
        private double channelLen = 0.0;

        /// <summary>
        /// Sample range (all channels counted) of the zoom window, and whether it is drawn from the
        /// detailed peaks (MyWaveForm.WaveTemp).
        /// </summary>
        private long _frameStart = 0;
        private long _frameEnd = 0;
        private bool bShowWaveTemp = false;

        /// <summary>
        /// Byte position and byte length the paused play head is drawn from.
        /// </summary>
        private long pos = 0;
        /// <summary>
        /// Reset to streamLength when the whole file is shown again.
        /// </summary>
        private long len = 0;

        /// <summary>
        /// Press state of the waveform and of its range, loop, trigger and sync markers.
        /// </summary>
        private bool mouseDown = false;
        private System.Windows.Point mouseDownPos;
        private System.Windows.Point startWaveDragPoint;
        private bool mrkInMouseDown = false;
        private bool mrkOutMouseDown = false;
        private bool mrkLoopInMouseDown = false;
        private bool mrkLoopOutMouseDown = false;
        /// <summary>
        /// Set when Alt on a loop marker removed the loop; that press starts no drag.
        /// </summary>
        private bool mrkLoopInOutAltDown = false;
        private bool mrkInYellowMouseDown = false;
        private bool mrkOutYellowMouseDown = false;
        private bool mrkInOutBetweenDown = false;
        /// <summary>
        /// The window-relative x of the last move in a between-markers drag, updated on every move.
        /// </summary>
        private System.Windows.Point mrkInOutBetweenDownPos;
        private bool mrkTriggerMouseDown = false;
        private bool mrkSyncMouseDown = false;
        /// <summary>
        /// Sync moves of under 2 pixels from this x are ignored by the move handler.
        /// </summary>
        private int syncClkDownPos = 0;

        /// <summary>
        /// Half the width of the trigger marker image: the marker is drawn this far left of the
        /// clicked x so that it is centred on it.
        /// </summary>
        private int maxListLength = 12;

        /// <summary>
        /// A range was marked with a Shift-drag (or a drag with zoom disabled).
        /// </summary>
        private bool _isRegionPresent = false;
        private bool bRegionPresent = false;
        private bool isRegionSelected = false;

        /// <summary>
        /// A web (cloud) file is still downloading, and how much of it has arrived (percent).
        /// </summary>
        public bool isDownloading = false;
        public double DownloadProgress = 0;

        /// <summary>
        /// The waveform cache file of the sound shown (&lt;cache folder&gt;\&lt;file name&gt;.wf).
        /// </summary>
        public string sCachePath;

        /// <summary>
        /// Peaks per channel of the whole-file waveform, and of the detailed one zooming draws.
        /// </summary>
        private const int WaveformPoints = 2500;
        /// <summary>
        /// Eight times the whole-file resolution (20000 against 2500 peaks), so zoomed views keep
        /// detail.
        /// </summary>
        private const int WaveformTempPoints = 20000;

        /// <summary>
        /// Created once on first use and reused. Each tick is 200 ms, so the 150-tick limit is 30
        /// s.
        /// </summary>
        private DispatcherTimer guardMakeWaveUpTimer;
        private int guardMakeWaveUpTicks = 0;

        #endregion

        #region Waveform press

        /// <summary>
        /// A press on the waveform: notes where (clkDown) and on what, for grdWaveform_MouseMove
        /// and grdWaveform_MouseLeftButtonUp. A press on a range, loop or trigger marker starts
        /// dragging it, one in the strip between the yellow markers moves the whole range, Alt on
        /// a loop marker removes the loop, and Ctrl readies a drag-out of the sound.
        /// </summary>
        private void grdWaveform_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // With no waveform loaded the press is ignored and left unhandled.
            if (MyWaveForm.Instance.Wave == null)
                return;
            // The press is the waveform's: it doesn't reach the frame, whose handler moves the window.
            e.Handled = true;
            System.Windows.Point p = e.GetPosition(grdWaveform);
            int maxpoint = Convert.ToInt32(waveformTimeline.ActualWidth - 1);
            int x = Math.Max(0, Math.Min(Convert.ToInt32(p.X), maxpoint));
            bool alt = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightAlt);
            bool ctrl = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl);
            object source = e.OriginalSource;

            // mouseDown is set only for a whole-range move or a new selection. Marker presses use
            // their own flags, so the move handler drives the right branch.
            mouseDown = false;
            clkDown = x;
            clkDownTemp = x;
            mouseDownPos = p;
            // Only a Ctrl press readies a drag-out. The point is window-relative to match the
            // check in the move handler.
            startWaveDragPoint = ctrl ? e.GetPosition(null) : new System.Windows.Point(0, 0);

            // OriginalSource is the element actually hit, so a press on a marker image is told
            // apart from one on the waveform behind it.
            if (source == mrkIn)
                mrkInMouseDown = true;
            else if (source == mrkOut)
                mrkOutMouseDown = true;
            else if (source == mrkLoopIn || source == mrkLoopOut)
            {
                // Alt on either loop marker hides both and returns before CaptureMouse, so nothing
                // is dragged.
                if (alt)
                {
                    mrkLoopInOutAltDown = true;
                    mrkLoopIn.Visibility = Visibility.Hidden;
                    mrkLoopOut.Visibility = Visibility.Hidden;
                    SetMark("Loop Removed!");
                    return;
                }
                if (source == mrkLoopIn)
                    mrkLoopInMouseDown = true;
                else
                    mrkLoopOutMouseDown = true;
            }
            else if (source == mrkInYellow)
                mrkInYellowMouseDown = true;
            else if (source == mrkOutYellow)
                mrkOutYellowMouseDown = true;
            else if (source == mrkTrigger)
                mrkTriggerMouseDown = true;
            else if (grdWaveform.Cursor == System.Windows.Input.Cursors.ScrollWE)
            {
                // The move handler shifts the whole yellow range by the moves from clkDownTemp.
                mouseDown = true;
            }
            else
            {
                // A new selection starts as zero-width rectangles at x, made visible and then
                // widened by the move handler.
                mouseDown = true;
                Canvas.SetLeft(selectionBox, x);
                selectionBox.Width = 0;
                selectionBox.Visibility = Visibility.Visible;
                Canvas.SetLeft(selectionHighlight, x);
                selectionHighlight.Width = 0;
                selectionHighlight.Visibility = Visibility.Visible;
                Canvas.SetLeft(selectionRange, x);
                selectionRange.Width = 0;
                selectionRange.Visibility = Visibility.Visible;
            }
            // Capturing keeps move events coming while the cursor leaves the grid. The move
            // handler clamps the positions it gets.
            grdWaveform.CaptureMouse();
        }

        /// <summary>
        /// The right button readies a drag-out of the sound (see grdWaveform_MouseMove).
        /// </summary>
        private void grdWaveform_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            startWaveDragPoint = e.GetPosition(null);
        }

        #endregion

        #region Waveform zoom, labels and drag-out

        /// <summary>
        /// Pushes the zoom window just drawn (_zoomStart to _zoomEnd) as the newest zoom level.
        /// </summary>
        private void AddToZoomList()
        {
            // Each level takes two entries and zoomLevel points at the newest start. From an empty
            // list the first push gives Count 2 and level 0, and the next gives Count 4 and level
            // 2.
            zoomList.Add(_zoomStart);
            zoomList.Add(_zoomEnd);
            zoomLevel = zoomList.Count - 2;
            _zoomed = true;
        }

        /// <summary>
        /// Shows the whole file again (key A): the zoom levels are dropped, the whole-file peaks
        /// are drawn and the markers placed on the full width.
        /// </summary>
        public void UnZoomWaveformFull()
        {
            // Every zoom and range value goes back to -1 or to whole-file bounds before the
            // whole-file peaks are drawn.
            zoomList.Clear();
            zoomLevel = 0;
            _zoomed = false;
            _zoomStart = -1;
            _zoomEnd = -1;
            _zoomStartTemp = -1;
            _zoomEndTemp = -1;
            _zoomStartSec = -1;
            _zoomEndSec = -1;
            _frameStart = 0;
            _frameEnd = MyWaveForm.Instance.TotalSampleCount;
            len = streamLength;
            bShowWaveTemp = false;
            selectionBox.Visibility = Visibility.Collapsed;
            selectionHighlight.Visibility = Visibility.Collapsed;
            selectionRange.Visibility = Visibility.Collapsed;
            mrkInYellow.Visibility = Visibility.Hidden;
            mrkOutYellow.Visibility = Visibility.Hidden;
            lblStartBytes.Content = "-1";
            lblEndBytes.Content = "-1";
            // The engine is only given data when the whole-file peaks exist and are not empty.
            if (MyWaveForm.Instance.Wave != null && MyWaveForm.Instance.Wave.Length > 0)
            {
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.Wave, 0L, MyWaveForm.Instance.TotalSampleCount, 0d, MyWaveForm.Instance.ChannelLength);
            }
            DrawMarkers(false);
            // bClear empties the range times and the marker label.
            MyWFUpdateStartEndLength(true);
        }

        /// <summary>
        /// Goes back to the previous zoom level (key Z), or to the whole file from the first one.
        /// </summary>
        public void UnZoomWaveOneLevel()
        {
            // When not zoomed, or at the first level, going back one level means showing the whole
            // file.
            if (!_zoomed || zoomList.Count <= 2)
            {
                UnZoomWaveformFull();
                return;
            }
            // The newest pair is dropped and the one before becomes current. With Count 6 it
            // becomes 4, and zoomLevel becomes 2.
            zoomList.RemoveRange(zoomList.Count - 2, 2);
            zoomLevel = zoomList.Count - 2;
            _zoomStart = zoomList[zoomLevel];
            _zoomEnd = zoomList[zoomLevel + 1];

            // streamLength / 2 is the sample count, since samples are 16-bit. In a file of
            // 4,000,000 samples, a window under 1,000,000 samples uses the detailed peaks.
            long length = streamLength / 2;
            _frameStart = MyWaveForm.Instance.GetSamplePosition(_zoomStart, length, true);
            _frameEnd = MyWaveForm.Instance.GetSamplePosition(_zoomEnd, length, false);
            _zoomStartBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomStart, true), streamLength, channelLen);
            _zoomEndBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomEnd, false), streamLength, channelLen);
            // The detailed peaks are used as in makeWaveformTempUp: for a window under a quarter
            // of the file, once they are built.
            bShowWaveTemp = (_frameEnd - _frameStart) < length / 4 && WaveformEngine.Instance.bFinishedCompWaveformTemp && !mnuDisableZoom.IsChecked;

            double startTime = MyWaveForm.Instance.FrameToSec(_zoomStart, true);
            double endTime = MyWaveForm.Instance.FrameToSec(_zoomEnd, false);
            // Nothing is drawn when the sub-array comes back null, but the labels and markers are
            // still updated.
            short[][] data = bShowWaveTemp ? MyWaveForm.Instance.GetSubWaveArrayTemp(_zoomStart, _zoomEnd) : MyWaveForm.Instance.GetSubWaveArray(_zoomStart, _zoomEnd);
            if (data != null)
            {
                WaveformEngine.Instance.SetWaveformData(data, _frameStart, _frameEnd, startTime, endTime);
            }
            lblStartBytes.Content = _zoomStartBytes;
            lblEndBytes.Content = _zoomEndBytes;
            MyWFUpdateStartEndLength();
            DrawMarkers(false);
        }

        /// <summary>
        /// Shows start, end and length of the frames start to end (the range being dragged) in the
        /// marker label, and keeps them as the range times (_zoomStartSec, _zoomEndSec).
        /// </summary>
        private void MyWFUpdateMoveLength(int start, int end)
        {
            // The ends are swapped so the label never shows a negative length.
            if (end < start)
            {
                int t = start;
                start = end;
                end = t;
            }
            _zoomStartSec = MyWaveForm.Instance.FrameToSec(start, true);
            _zoomEndSec = MyWaveForm.Instance.FrameToSec(end, false);
            ShowRangeTimes(_zoomStartSec, _zoomEndSec);
        }

        /// <summary>
        /// Takes the range times from the frames _zoomStart to _zoomEnd and shows them. With
        /// bClear the range is dropped instead (a click seeks and clears any range).
        /// </summary>
        private void MyWFUpdateStartEndLength(bool bClear = false)
        {
            if (bClear)
            {
                _zoomStartSec = -1;
                _zoomEndSec = -1;
                if (lblMarker != null)
                    lblMarker.Content = "";
                return;
            }
            int start = _zoomStart;
            int end = _zoomEnd;
            // The ends are swapped only when end is set; -1 marks an unset end.
            if (start > end && end != -1)
            {
                int t = start;
                start = end;
                end = t;
            }
            _zoomStartSec = MyWaveForm.Instance.FrameToSec(start, true);
            _zoomEndSec = MyWaveForm.Instance.FrameToSec(end, false);
            ShowRangeTimes(_zoomStartSec, _zoomEndSec);
        }

        /// <summary>
        /// "In 0:01.250  Out 0:03.000  Len 0:01.750" in the marker label (no log entry: this runs
        /// on every mouse move of a drag).
        /// </summary>
        private void ShowRangeTimes(double startSec, double endSec)
        {
            if (lblMarker == null)
                return;
            lblMarker.Content = string.Format("In {0}  Out {1}  Len {2}", FormatRangeTime(startSec), FormatRangeTime(endSec), FormatRangeTime(endSec - startSec));
            lblMarker.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Negative times show as zero, and minutes do not wrap at an hour. 75.25 s gives
        /// "1:15.250" and 3725 s gives "62:05.000".
        /// </summary>
        private static string FormatRangeTime(double sec)
        {
            if (sec < 0)
                sec = 0;
            TimeSpan t = TimeSpan.FromSeconds(sec);
            return string.Format("{0}:{1:00}.{2:000}", (int)t.TotalMinutes, t.Seconds, t.Milliseconds);
        }

        /// <summary>
        /// Drags the sound out of the waveform to another program: the marked range as its own WAV
        /// file when a range is shown (and bWholeFile is false), else the file itself.
        /// </summary>
        private void DoDND(bool bWholeFile)
        {
            // The drag point is cleared first, so even an early return leaves later moves from
            // starting another drag-out.
            startWaveDragPoint = new System.Windows.Point(0, 0);
            SelectedRow row = GetFileInfo();
            if (row == null || string.IsNullOrEmpty(row.sSourceFilename))
                return;
            string path = row.sFullPath;
            // Streamed (http) and local cloud files cannot be dragged out.
            if (path.StartsWith("http") || isLocalCloud)
            {
                System.Media.SystemSounds.Beep.Play();
                SetMark("Not Allowed for HTTP Files!");
                return;
            }
            // A reversed preview drags its temp file, not the file on disk.
            if (IsReversed && strTempReversedFile != "")
                path = System.IO.Path.Combine(appDataTemp, strTempReversedFile);
            if (!System.IO.File.Exists(path))
            {
                System.Media.SystemSounds.Beep.Play();
                SetMark("File Missing!");
                return;
            }
            // DoDragDrop does not return until the drag ends, so playback is paused for that time.
            _SoundPlayer.Pause();

            string dragPath = path;
            // A range is written only when the yellow markers are shown and _rangeStart/_rangeEnd
            // form a non-empty range.
            if (!bWholeFile && mrkInYellow.Visibility == Visibility.Visible && _rangeStart >= 0 && _rangeEnd > _rangeStart)
            {
                SelectedRow source = new SelectedRow();
                source.sFolder = System.IO.Path.GetDirectoryName(path);
                source.sSourceFilename = System.IO.Path.GetFileName(path);
                string regionFile = CreateFileFromRegion(source, _rangeStart, _rangeEnd);
                // An empty name from CreateFileFromRegion means the range could not be written.
                if (regionFile == "")
                {
                    System.Media.SystemSounds.Beep.Play();
                    SetMark("Can't Write the Range!");
                    return;
                }
                // The range gets a readable name next to the other temp files, so the drop target
                // does not receive a .tmp name.
                dragPath = System.IO.Path.Combine(appDataTemp, System.IO.Path.GetFileNameWithoutExtension(path) + "_Rgn.wav");
                // The temp file is copied under the readable name and then deleted. If that fails,
                // the error is logged and the temp file itself is dragged.
                try
                {
                    if (!System.IO.Directory.Exists(appDataTemp))
                        System.IO.Directory.CreateDirectory(appDataTemp);
                    System.IO.File.Copy(regionFile, dragPath, true);
                    System.IO.File.Delete(regionFile);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "DoDND: " + ex.Message);
                    dragPath = regionFile;
                }
            }
            // One path in FileDrop format, offered as a copy.
            DataObject data = new DataObject(DataFormats.FileDrop, new string[] { dragPath });
            DragDrop.DoDragDrop(grdWaveform, data, DragDropEffects.Copy);
        }

        /// <summary>
        /// Retries the zoomed drawing (makeWaveformTempUp) every 200 ms until the detailed peaks
        /// are built, or the download they wait for has reached 75 %; after 30 s the whole-file
        /// peaks are used.
        /// </summary>
        private void startGuardMakeWaveUpTimer()
        {
            if (guardMakeWaveUpTimer == null)
            {
                guardMakeWaveUpTimer = new DispatcherTimer(DispatcherPriority.Background);
                guardMakeWaveUpTimer.Interval = TimeSpan.FromMilliseconds(200);
                guardMakeWaveUpTimer.Tick += (s, args) =>
                {
                    guardMakeWaveUpTicks++;
                    // While a download runs, readiness is 75 % downloaded; otherwise it is the
                    // detailed peaks being built.
                    bool ready = isDownloading ? DownloadProgress >= 75 : WaveformEngine.Instance.bFinishedCompWaveformTemp;
                    if (!ready && guardMakeWaveUpTicks < 150)
                        return;
                    guardMakeWaveUpTimer.Stop();
                    // When the view is not zoomed but zoomList still holds entries, the timer
                    // stops without drawing.
                    if (!_zoomed && zoomList.Count > 0)
                        return;
                    // The detailed peaks are only kept if they were built. After the 30 s timeout
                    // without them, the whole-file peaks are drawn.
                    bShowWaveTemp = WaveformEngine.Instance.bFinishedCompWaveformTemp && bShowWaveTemp;
                    lblWaveForm.Visibility = Visibility.Hidden;
                    makeWaveformTempUp();
                };
            }
            // Every call restarts the timer with the counter at zero, giving a fresh 30 s.
            guardMakeWaveUpTicks = 0;
            guardMakeWaveUpTimer.Stop();
            guardMakeWaveUpTimer.Start();
        }

        #endregion

        #region Waveform drawing

        /// <summary>
        /// The folder the waveform cache files are kept in.
        /// </summary>
        private string WaveformCacheFolder()
        {
            // The cache folder sits under the user's roaming application data folder.
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElveZo Inc", "ElveZo", "WFCache");
        }

        /// <summary>
        /// Draws the waveform of the file GetFileInfo names now (after a reverse or its undo): the
        /// peaks are read again from the file played, the zoom is dropped and the markers are drawn
        /// again (a reversed file has none). An extracted channel stays shown alone.
        /// </summary>
        public void WaveformRedraw()
        {
            SelectedRow row = GetFileInfo();
            string path = row.sFullPath;
            waveformTimeline.ClearWaveForm();
            zoomList.Clear();
            zoomLevel = 0;
            _zoomed = false;
            _zoomStart = -1;
            _zoomEnd = -1;
            // A reversed preview is a temp file: it is never cached.
            sCachePath = null;
            if (!LoadWaveform(path, IsReversed ? null : CacheFileFor(path)))
            {
                lblWaveForm.Content = "Can't Read File!";
                lblWaveForm.Visibility = Visibility.Visible;
                return;
            }
            lblWaveForm.Visibility = Visibility.Hidden;
            // The whole file is drawn: samples 0 to TotalSampleCount, seconds 0 to ChannelLength.
            WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.Wave, 0L, MyWaveForm.Instance.TotalSampleCount, 0d, MyWaveForm.Instance.ChannelLength);
            if (IsReversed)
            {
                // The markers of the original file do not fit the reversed audio.
                HideMarkers();
            }
            else
            {
                DrawMarkers(true);
            }
            // The detailed peaks are built after the whole-file view is shown, for the same path.
            BuildWaveformTemp(path);
            if (IsExtracted)
                ShowExtractedChannel();
        }

        private string CacheFileFor(string path)
        {
            // Web files have no cache file. The name is the file name only, so files with the same
            // name in different folders share a cache name.
            if (path.StartsWith("http"))
                return null;
            return System.IO.Path.Combine(WaveformCacheFolder(), System.IO.Path.GetFileNameWithoutExtension(path) + ".wf");
        }

        /// <summary>
        /// Makes MyWaveForm.Instance the waveform of path: from the cache file when caching is on
        /// and the cache belongs to this file, else by decoding the file (which then refreshes the
        /// cache). Also loads the file's cue points. False when the file can't be decoded.
        /// </summary>
        private bool LoadWaveform(string path, string cacheFile)
        {
            // Cancelling first stops a detailed build still running for the previous file, and
            // marks the detailed peaks as not built before MyWaveForm.Instance is replaced.
            sCachePath = cacheFile;
            WaveformEngine.Instance.CancelAsync = true;
            WaveformEngine.Instance.bFinishedCompWaveformTemp = false;

            bool caching = mnuWaveformCaching.IsChecked && cacheFile != null;
            // The cache is only tried with caching checked in the menu and a cache file given.
            if (caching && WaveformEngine.Instance.checkCacheDrawing(cacheFile, true))
            {
                // The cache load only counts when it has put a different object in
                // MyWaveForm.Instance, with a FileName equal to path (case ignored) and peaks
                // present. Otherwise the file is decoded below.
                MyWaveForm probe = new MyWaveForm();
                MyWaveForm.Instance = probe;
                // A cache file is named after the file's name only, so one of a file with the same
                // name elsewhere is decoded anew.
                if (probe.WaveFormLoadFromJSONFile(cacheFile) && MyWaveForm.Instance != probe &&
                    string.Equals(MyWaveForm.Instance.FileName, path, StringComparison.OrdinalIgnoreCase) &&
                    MyWaveForm.Instance.Wave != null)
                {
                    return true;
                }
            }

            // The whole-file peaks are read without a cancel check.
            MyWaveForm wf = ReadPeaks(path, WaveformPoints, null);
            if (wf == null)
                return false;
            MyWaveForm.Instance = wf;
            try
            {
                // The axml region is added to the cues (CueChunkWF.ParseWave).
                global::ElveZo.Chunks.ChunkParser.ReadAxmlRegion(path, out axmlStart, out axmlTime, out axmlDescription);
                // A file without cues gets an empty list, and a cue error is only logged, so the
                // waveform still loads.
                wf.ListCue = CueChunkWF.LoadCues(path) ?? new List<CueChunkWF.CueStruct>();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Warning, "LoadWaveform cues: " + ex.Message);
                wf.ListCue = new List<CueChunkWF.CueStruct>();
            }
            if (caching)
            {
                // Only freshly decoded peaks are saved to the cache.
                wf.WaveFormSaveToJSONFile();
            }
            return true;
        }

        /// <summary>
        /// Decodes path and returns its peaks: per channel, points pairs (maximum, minimum) of the
        /// 16-bit samples. Returns null when the file can't be opened or cancel is set while it
        /// runs.
        /// </summary>
        private MyWaveForm ReadPeaks(string path, int points, Func<bool> cancel)
        {
            // A decode-only stream is read with BASS_ChannelGetData and does not play.
            int stream = path.StartsWith("http")
                ? Bass.BASS_StreamCreateURL(path, 0, BASSFlag.BASS_STREAM_DECODE, null, IntPtr.Zero)
                : Bass.BASS_StreamCreateFile(path, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
            if (stream == 0)
            {
                Utils.LogWrite(LogEventType.Error, "ReadPeaks: can't open " + path + " (" + Bass.BASS_ErrorGetCode() + ")");
                return null;
            }
            try
            {
                BASS_CHANNELINFO info = new BASS_CHANNELINFO();
                // Returning here still frees the stream in the finally block.
                if (!Bass.BASS_ChannelGetInfo(stream, info) || info.chans <= 0)
                    return null;
                int chans = info.chans;
                long bytes = Bass.BASS_ChannelGetLength(stream);
                // The stream has no float flag, so BASS gives 16-bit samples and two bytes make
                // one sample. Ten seconds of 44.1 kHz stereo is 1,764,000 bytes, 882,000 samples
                // and 441,000 frames.
                long totalSamples = bytes / 2;
                long frames = totalSamples / chans;
                if (frames <= 0)
                    frames = 1;
                // There are never more points than frames. 441,000 frames at 2500 points gives
                // 176.4 frames per point, while a 1000-frame file gives 1000 points of one frame
                // each.
                int count = (int)Math.Max(1, Math.Min(points, frames));
                double framesPerPoint = (double)frames / count;

                // Each point takes two shorts per channel: maximum, then minimum.
                short[][] wave = new short[chans][];
                for (int c = 0; c < chans; c++)
                    wave[c] = new short[count * 2];
                short[] max = new short[chans];
                short[] min = new short[chans];
                for (int c = 0; c < chans; c++)
                {
                    // The sentinels mark a point that saw no frame. Such a point is stored as 0,
                    // not as an extreme.
                    max[c] = short.MinValue;
                    min[c] = short.MaxValue;
                }

                // The buffer size is a whole number of frames, so no frame is split between reads.
                // Stereo frames are 4 bytes, giving 65536. Six channels give 12-byte frames and a
                // 65532-byte buffer.
                byte[] buffer = new byte[65536 - (65536 % (chans * 2))];
                long frame = 0;
                int point = 0;
                // pointEnd is the frame count at which the current point closes. With 176.4 frames
                // per point, the first closes at 176 and the second at round(352.8) = 353.
                long pointEnd = (long)Math.Round(framesPerPoint);
                int read;
                while (point < count && (read = Bass.BASS_ChannelGetData(stream, buffer, buffer.Length)) > 0)
                {
                    // Cancel is checked once per buffer read.
                    if (cancel != null && cancel())
                        return null;
                    int frameBytes = chans * 2;
                    for (int off = 0; off + frameBytes <= read; off += frameBytes)
                    {
                        for (int c = 0; c < chans; c++)
                        {
                            // Samples are interleaved: channel c sits at byte c × 2 of each frame.
                            short v = BitConverter.ToInt16(buffer, off + (c * 2));
                            if (v > max[c]) max[c] = v;
                            if (v < min[c]) min[c] = v;
                        }
                        frame++;
                        if (frame >= pointEnd && point < count)
                        {
                            for (int c = 0; c < chans; c++)
                            {
                                wave[c][point * 2] = max[c] == short.MinValue ? (short)0 : max[c];
                                wave[c][(point * 2) + 1] = min[c] == short.MaxValue ? (short)0 : min[c];
                                max[c] = short.MinValue;
                                min[c] = short.MaxValue;
                            }
                            point++;
                            // Each boundary is computed from the point index, not added up step by
                            // step, so rounding errors do not build up across points.
                            pointEnd = (long)Math.Round(framesPerPoint * (point + 1));
                        }
                    }
                }
                // The last point takes what is left over when the frame count does not divide.
                if (point < count)
                {
                    for (int c = 0; c < chans; c++)
                    {
                        wave[c][point * 2] = max[c] == short.MinValue ? (short)0 : max[c];
                        wave[c][(point * 2) + 1] = min[c] == short.MaxValue ? (short)0 : min[c];
                    }
                }

                MyWaveForm wf = new MyWaveForm();
                wf.FileName = path;
                wf.ChannelNumber = chans;
                wf.Wave = wave;
                wf.FramesToRender = count;
                wf.CompressedPointCount = count;
                wf.TotalSampleCount = totalSamples;
                // ChannelLength is the whole stream in seconds.
                wf.ChannelLength = Bass.BASS_ChannelBytes2Seconds(stream, bytes);
                // A waveform is marked high-resolution when more points than the whole-file count
                // were asked for.
                wf.bHighRes = points > WaveformPoints;
                return wf;
            }
            finally
            {
                Bass.BASS_StreamFree(stream);
            }
        }

        /// <summary>
        /// Builds the detailed peaks zooming draws (MyWaveForm.WaveTemp) on a worker thread, and
        /// sets WaveformEngine.bFinishedCompWaveformTemp once they belong to the waveform shown.
        /// Setting WaveformEngine.CancelAsync stops it.
        /// </summary>
        private void BuildWaveformTemp(string path)
        {
            // The waveform shown at the start is kept, so detailed peaks are never attached to a
            // file loaded later.
            MyWaveForm target = MyWaveForm.Instance;
            // LoadWaveform sets CancelAsync, so the next load stops this worker through the cancel
            // delegate.
            WaveformEngine.Instance.CancelAsync = false;
            WaveformEngine.Instance.bFinishedCompWaveformTemp = false;
            System.Threading.Tasks.Task.Run(() =>
            {
                MyWaveForm detailed = null;
                try
                {
                    detailed = ReadPeaks(path, WaveformTempPoints, () => WaveformEngine.Instance.CancelAsync);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Warning, "BuildWaveformTemp: " + ex.Message);
                }
                // After a failure or a cancel, bFinishedCompWaveformTemp stays false, and the
                // guard timer falls back to the whole-file peaks.
                if (detailed == null)
                    return;
                // The result goes back to the UI thread. Before it is stored, the code checks
                // again that the same waveform is still shown and that no cancel came in
                // meanwhile.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (MyWaveForm.Instance != target || WaveformEngine.Instance.CancelAsync)
                        return;
                    target.WaveTemp = detailed.Wave;
                    WaveformEngine.Instance.bFinishedCompWaveformTemp = true;
                }));
            });
        }

        #endregion
    }
}
