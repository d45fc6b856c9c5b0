using System;
using System.Windows;
using System.Windows.Controls;
using Un4seen.Bass;

namespace ElveZo
{
    public partial class WindowMain : Window
    {
        /// <summary>
        /// Runs on every pointer move over the waveform. The branches are checked in a fixed order:
        /// marker drag, in/out, loop, cue, sync, yellow selection, then pointer shape and range
        /// drawing. The first drag state that applies does its work and usually returns, so
        /// reordering the branches changes which marker wins when several flags are set.
        /// </summary>
        private void grdWaveform_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            System.Windows.Point mousePos = e.GetPosition(grdWaveform);
            // The pointer X is rounded to whole pixels and clamped to the range 0 to
            // ActualWidth-1. Every frame conversion below relies on this, since
            // GetFramePositionFromX receives maxpoint as the right edge.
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
            // Dragging a marker from the marker tab takes precedence over everything else. It is
            // skipped when TabState is 1 or the marker tab is hidden.
            if (IsMouseDownForDrag() == true && TabState != 1 && self.tabMarker.Visibility == System.Windows.Visibility.Visible)
            {
                DragMarkers(mouseXpos);
                windowMarkers.ResizingMarkersContent();
                return;
            }

            // The hit-test point uses the raw, unclamped pointer position, not mouseXpos.
            windowMarkers.SetHitTestObject(Convert.ToDouble(mousePos.X), Convert.ToDouble(mousePos.Y));
            if (mrkInMouseDown == true || mrkOutMouseDown == true)
            {
                // The in/out markers are 15 px wide and positioned by Margin.Left. The end of the
                // range is therefore the out marker's left edge plus 15.
                if (mrkInMouseDown == true)
                {
                    markerStart = mouseXpos;
                    markerEnd = mrkOut.Margin.Left;
                    // A move that would carry the in marker past the out marker is ignored, so
                    // start never exceeds end.
                    if(mouseXpos > markerEnd)
                    {
                        return;
                    }
                }
                else
                {
                    markerStart = mrkIn.Margin.Left;
                    // The pointer is treated as the right edge of the out marker. With the pointer
                    // at 300, the marker's left edge is 285, and the frame is taken at 285+15 =
                    // 300.
                    markerEnd = mouseXpos - 15;
                    if (mouseXpos < markerStart)
                    {
                        return;
                    }
                }
                // The frame range is recomputed against the current zoom window. Only the frame
                // length is updated here; this branch does not move the marker margins.
                startFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)markerStart, maxpoint, _zoomStart, _zoomEnd);
                endFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)(markerEnd) + 15, maxpoint, _zoomStart, _zoomEnd);
                MyWFUpdateMoveLength(startFramePos, endFramePos);
                grdWaveform.Cursor = System.Windows.Input.Cursors.Hand;
                return;
            }

            if (mrkLoopInMouseDown == true || mrkLoopOutMouseDown == true)
            {
                // The loop markers follow the same rules as the in/out markers, but their width is
                // 27 px instead of 15.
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
                // The loop markers are repositioned before the frame range is computed, so the
                // frame range matches what is drawn.
                mrkLoopIn.Margin = new System.Windows.Thickness(markerStart, 0, 0, 0);
                mrkLoopOut.Margin = new System.Windows.Thickness(markerEnd, 0, 0, 0);

                startFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)markerStart, maxpoint, _zoomStart, _zoomEnd);
                endFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)(markerEnd) + 27, maxpoint, _zoomStart, _zoomEnd);
                    
                MyWFUpdateMoveLength(startFramePos, endFramePos);
                grdWaveform.Cursor = System.Windows.Input.Cursors.Hand;
                return;
            }


            if (IsMouseLButtonDownOnCueMarker() == true && self.tabMarker.Visibility == System.Windows.Visibility.Visible && TabState != 1)
            {
                // Moves of less than 2 px from the click-down position count as a click, not a
                // drag. bMrkCueMoved is cleared so the release is not handled as a move.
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
                // The same 2 px threshold separates a click from a drag on the sync marker.
                if (Math.Abs(syncClkDownPos - mouseXpos) < 2)
                {
                    return;
                }
                // The sync marker's left edge is placed 12 px left of the pointer. The bar is
                // placed at +13 and the delete button at +30 from that edge, so all three move
                // together.
                mrkSync.Margin = new System.Windows.Thickness(mouseXpos - 12, 0, 0, 0);
                syncBar.Margin = new System.Windows.Thickness(mrkSync.Margin.Left + 13, 6, 0, 0);
                delBtn.Margin = new System.Windows.Thickness(mrkSync.Margin.Left + 30, 5.5, 0, 0);

                // The start time scales the pointer X across the whole channel length, ignoring
                // zoom. For example, with a width of 1001, a ChannelLength of 20 and X at 500, the
                // time is 500*20/1000 = 10.0. It is then rounded to 3 decimals.
                double sb = ((double)mouseXpos * (double)MyWaveForm.Instance.ChannelLength / ((double)self.waveformTimeline.ActualWidth - 1.0));
                sb = Math.Round(sb, 3);
                windowMarkers.SetStartTime(-1, sb);

                return;
            }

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
                    // When the area between the markers is dragged, both markers shift by the
                    // pointer movement since the previous event. The reference X is then reset to
                    // the current pointer, so each event applies only the new increment and the
                    // selection width stays constant.
                    double moveValue = mrkInOutBetweenDownPos.X - mousePos.X;

                    markerStart = mrkInYellow.Margin.Left - moveValue;
                    markerEnd = mrkOutYellow.Margin.Left - moveValue;

                    mrkInOutBetweenDownPos.X = mousePos.X;
                }

                mrkInYellow.Margin = new System.Windows.Thickness(markerStart, 0, 0, 0);
                mrkOutYellow.Margin = new System.Windows.Thickness(markerEnd, 0, 0, 0);

                Canvas.SetLeft(selectionBox, markerStart);
                // The +15 extends the highlight over the body of the out marker, so the box covers
                // the full marked range.
                selectionBox.Width = markerEnd - markerStart + 15;
                Canvas.SetLeft(selectionHighlight, markerStart);
                selectionHighlight.Width = markerEnd - markerStart + 15;
                Canvas.SetLeft(selectionRange, markerStart);
                selectionRange.Width = markerEnd - markerStart + 15;

                if (_zoomed == true)
                {
                    // zoomList holds consecutive boundaries for each level, so zoomLevel+1 must be
                    // a valid index whenever _zoomed is set.
                    _zoomStart = zoomList[zoomLevel];
                    _zoomEnd = zoomList[zoomLevel + 1];

                    startFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)markerStart, maxpoint, _zoomStart, _zoomEnd);
                    endFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)(markerEnd) + 15, maxpoint, _zoomStart, _zoomEnd);
                }
                else
                {
                    // Passing -1 for both zoom bounds converts against the unzoomed waveform.
                    startFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)markerStart, maxpoint, -1, -1);
                    endFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)(markerEnd) + 15, maxpoint, -1, -1);
                }

                MyWFUpdateMoveLength(startFramePos, endFramePos);
                grdWaveform.Cursor = System.Windows.Input.Cursors.Hand;
                return;
            }

            // This only sets the pointer shape and does not return, so the checks below can still
            // override it.
            if(mrkTriggerMouseDown == true || mrkSyncMouseDown == true)
            {
                grdWaveform.Cursor = System.Windows.Input.Cursors.Hand;
            }

            if (mrkInYellow.Visibility == System.Windows.Visibility.Visible)
            {
                // Pointer shape priority: the loop area in the top third gives Arrow, the strip 25
                // px high between the yellow markers gives ScrollWE (move the whole selection),
                // the yellow range gives Hand, the in/out range gives Arrow, and anything else
                // gives Cross. The order matters because these regions overlap.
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

                // The chosen shape is saved so that holding Alt can temporarily show Hand over the
                // yellow range and restore the saved shape otherwise.
                System.Windows.Input.Cursor curTemp = grdWaveform.Cursor;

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

            // Runs after the yellow block, so when loop markers are visible this block decides the
            // final pointer shape.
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

                // In this block, Alt switches to Hand over the in/out range rather than the yellow
                // range.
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
            // A drag point of (0,0) means no drag-and-drop is pending. In that case a pressed
            // button either moves the selection or draws a new range.
            if (startWaveDragPoint.X == 0 && startWaveDragPoint.Y == 0)
            {
                if (mouseDown == true)
                {
                    // The ScrollWE shape chosen above signals that the whole yellow selection is
                    // being moved, not a new range drawn.
                    if (grdWaveform.Cursor == System.Windows.Input.Cursors.ScrollWE)
                    {
                        // clkDownTemp is the pointer X at the previous event; it is updated at the
                        // end of this branch. Each event therefore shifts the markers only by the
                        // new movement.
                        markerStart = mrkInYellow.Margin.Left + mouseXpos - clkDownTemp;
                        markerEnd = mrkOutYellow.Margin.Left + mouseXpos - clkDownTemp;

                        // Hitting an edge pins the selection against it while keeping its width.
                        // For example, markers at 100 and 300 shifted by -150 become 0 and 200.
                        if (markerStart < 0)
                        {
                            markerStart = 0;
                            markerEnd = mrkOutYellow.Margin.Left - mrkInYellow.Margin.Left;
                        }

                        // The right limit is maxpoint-15 because the out marker's body extends 15
                        // px past its Margin.Left.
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

                        // Visible loop markers move by the same delta, clamped the same way but
                        // with their 27 px width.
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

                            // This uses _zoomStart and _zoomEnd as currently set. They were
                            // refreshed above only when zoomed.
                            startFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)markerStart, maxpoint, _zoomStart, _zoomEnd);
                            endFramePos = MyWaveForm.Instance.GetFramePositionFromX((int)(markerEnd) + 27, maxpoint, _zoomStart, _zoomEnd);

                            MyWFUpdateMoveLength(startFramePos, endFramePos);
                        }

                        // The trigger marker follows the selection without any clamping.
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

                            // The sync time is taken from the pointer X, not from the shifted
                            // marker position.
                            double sb = ((double)mouseXpos * (double)MyWaveForm.Instance.ChannelLength / ((double)self.waveformTimeline.ActualWidth - 1.0));
                            sb = Math.Round(sb, 3);
                            windowMarkers.SetStartTime(-1, sb);
                        }

                        clkDownTemp = mouseXpos;
                    }
                    else
                    {
                        if (_zoomed == true)
                        {
                            _zoomStart = zoomList[zoomLevel];
                            _zoomEnd = zoomList[zoomLevel + 1];
                        }

                        startFramePos = MyWaveForm.Instance.GetFramePositionFromX(clkDown, maxpoint, _zoomStart, _zoomEnd);
                        endFramePos = MyWaveForm.Instance.GetFramePositionFromX(mouseXpos, maxpoint, _zoomStart, _zoomEnd);

                        // Dragging leftwards yields start > end, so the two are swapped to keep
                        // the frame range ascending.
                        if (startFramePos > endFramePos)
                        {
                            int temp = startFramePos;

                            startFramePos = endFramePos;
                            endFramePos = temp;
                        }

                        // Ranges 15 px wide or narrower are not committed, so a plain click does
                        // not replace the current length.
                        if ((Math.Abs(clkDown - mouseXpos)) > 15)
                        {
                            MyWFUpdateMoveLength(startFramePos, endFramePos);
                        }

                        // The selection rectangle is drawn from clamped coordinates so it stays
                        // inside the waveform.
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

                        // The box always starts at the smaller X, so its width is never negative
                        // for either drag direction.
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

                        if (mouseDownPos.Y < 500)
                        {
                            Canvas.SetTop(grdWaveform, 0);
                            selectionBox.Height = grdWaveform.ActualHeight - 10 - 20;
                            Canvas.SetTop(grdWaveform, 0);
                            selectionHighlight.Height = grdWaveform.ActualHeight - 10 - 20;
                            Canvas.SetTop(grdWaveform, 0);
                            selectionRange.Height = grdWaveform.ActualHeight - 10 - 20;
                        }
                        else
                        {
                            Canvas.SetTop(selectionBox, 20);
                            selectionBox.Height = grdWaveform.ActualHeight - 10 - 20;
                            Canvas.SetTop(selectionBox, 20);
                            selectionHighlight.Height = grdWaveform.ActualHeight - 10 - 20;
                            Canvas.SetTop(selectionBox, 20);
                            selectionRange.Height = grdWaveform.ActualHeight - 10 - 20;
                        }
                        // Marking the event handled keeps other handlers from acting on a
                        // range-drawing move.
                        e.Handled = true;
                    }
                }
            }
            else
            {
                // The drag-and-drop threshold is measured against startWaveDragPoint, using
                // coordinates relative to the window rather than the waveform grid.
                System.Windows.Point mpos = e.GetPosition(null);
                System.Windows.Vector diff = startWaveDragPoint - mpos;
                // Drag-and-drop starts only with the right button, or with the left button while
                // Ctrl is held.
                if (e.RightButton == System.Windows.Input.MouseButtonState.Pressed || (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))))
                {

                    // Both axes must exceed the system drag distance, so a purely horizontal or
                    // purely vertical move never starts a drop.
                    if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance &&
                       Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        // The press state is cleared before DoDND so that later moves are not also
                        // treated as range drawing.
                        mouseDown = false;
                        bPreventOperation = false;
                        DoDND(false);
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the zoomed waveform for the current zoom window after a wheel zoom and records
        /// the window in the zoom list.
        /// </summary>
        private void makeWaveformTempWheel()
        {
            // The frame positions are doubled to give a byte offset for BASS. For example, frame
            // 44100 becomes byte 88200, and BASS converts that to seconds on the first stream.
            double startTime = Bass.BASS_ChannelBytes2Seconds(_SoundPlayer.Streams[0], _frameStart * 2);
            double endTime = Bass.BASS_ChannelBytes2Seconds(_SoundPlayer.Streams[0], _frameEnd * 2);
            // bShowWaveTemp chooses whether the display comes from the main wave array or the
            // temporary one; both are sliced by the same zoom bounds.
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
            // "-1" is shown when no range is selected for the new view.
            lblStartRange.Content = "-1";
            lblEndRange.Content = "-1";
        }

        /// <summary>
        /// Same rebuild as the wheel path, but it also hides the start and end markers and redraws
        /// the markers without the option DrawMarkers(false) disables.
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
    }
}
