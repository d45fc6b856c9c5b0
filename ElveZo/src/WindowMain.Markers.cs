/*
 * Draws, moves and edits the cue, region and loop markers that sit as children of the waveform
 * grid, and draws the sync point and stop play head over it. DrawCueMarker stores the grid's child
 * count in windowMarkers.nBaseObjCnt before adding markers, so every later scan starts at that
 * index and treats the children from there on as markers. Region and loop markers come as an IN
 * and an OUT control that share one identifier, with IN added first. The marker list in
 * windowMarkers holds each marker's time and duration, and the code turns these into x positions
 * by scaling them by the waveform width minus one over ChannelLength, or over a zoom window. Grid
 * additions go into addControls and removals into removeControls, which RestoreOrgMarkers
 * reverses; DrawMarkers is the usual entry that rebuilds, repositions and then draws the sync
 * point.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ElveZo.Configuration;
using Newtonsoft.Json;
using Un4seen.Bass;
using WPFSoundVisualizationLib;
using System.Windows.Forms;
using System.Management;
using System.ServiceModel;
using System.Windows.Controls.Primitives;
using Clipboard = System.Windows.Clipboard;
using File = System.IO.File;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;    
using TextBox = System.Windows.Controls.TextBox;

namespace ElveZo
{
    /// <summary>
    /// windows main class
    /// </summary>
    public partial class WindowMain : Window
    {
        #region marker add,remove, refresh, dragpos etc functions
        /// <summary>
        /// Shifts the region or loop pair whose IN marker is held for dragging by the pixel change
        /// since its last dragPos, so the pair keeps its width, and moves its start time in
        /// windowMarkers by the matching time change. Only the first held marker is handled. A held
        /// OUT marker only gets its region redrawn. A move that would push the pair past either end
        /// of the sound is refused, but dragPos still takes the new x, so the next call measures
        /// from there. windowMarkers.Refresh runs only when no early return was taken.
        /// </summary>
        public void DragMarkers(double newPos)
        {
            List<UIElement> removeControls = new List<UIElement>();
            // Stays -1 when no child is held for dragging.
            draggingMarkerId = -1;

            double startTime = 0;
            // x is turned into time on the full width. Example: width 1001 gives a divisor of
            // 1000, and with ChannelLength 60 and newPos 500 the time is 500 / 1000 * 60 = 30.
            double newTime = ((double)newPos / (self.waveformTimeline.ActualWidth - 1)) * MyWaveForm.Instance.ChannelLength;  //milisec
            // Rounds to three decimals, as MoveCueMarker does, so stored times stay at that
            // precision.
            newTime = Math.Round(newTime, 3);

            double dragMarkerPlayBackPosInMs = 0.0;
            double deltaPos = 0.0;
            double deltaTime = 0.0;

            // Children below nBaseObjCnt belong to the waveform itself and are never markers.
            for (int i = windowMarkers.nBaseObjCnt; i < self.grdWaveform.Children.Count; i++)
            {
                object item = self.grdWaveform.Children[i];
                RegionMarker rm = item as RegionMarker;
                LoopMarker lm = item as LoopMarker;

                if (rm != null)
                {
                    if (!rm.bMouseDownForDrag)
                        continue;

                    draggingMarkerId = rm.identifier;
                    RegionMarker rm2 = null;

                    // The IN marker drives the move and its OUT partner follows, so both halves
                    // move by the same deltaPos.
                    if (rm.markerSubType == Defines.MARKER_SUBTYPE_IN)
                    {
                        rm.SetOpecity(false);
                        rm2 = GetRegionMarkerPair(rm.identifier, Defines.MARKER_SUBTYPE_OUT);
                        startTime = windowMarkers.GetStartTime(rm.identifier);
                        // The time of the previous drag x, using the same scale as newTime; the
                        // difference between the two is the time step applied to the start time.
                        dragMarkerPlayBackPosInMs = (rm.dragPos / (self.waveformTimeline.ActualWidth - 1)) * MyWaveForm.Instance.ChannelLength;

                        // Strictly to the right. An unchanged x takes the left branch with a delta
                        // of 0, which moves nothing.
                        if (newPos > rm.dragPos)
                        {
                            deltaPos = (double)(newPos - rm.dragPos);
                            deltaTime = newTime - dragMarkerPlayBackPosInMs;
                            double rangeDuration = windowMarkers.GetMarkerDuration(rm.identifier);
                            double oldRangeDurationTime = rm2.rgnMarkerPos-rm.rgnMarkerPos;
                            // Refuses a step that would bring the pair's end to or past the
                            // sound's end. Example: start 50, duration 8, length 60 and a step of
                            // 2.5 give 60.5, which is 60 or more, so nothing moves.
                            if (startTime + rangeDuration+deltaTime >= MyWaveForm.Instance.ChannelLength)
                            {
                                rm.dragPos = newPos;
                                return;
                            }
                            rm.SetPos(rm.rgnMarkerPos + deltaPos, true);

                            rm2.SetPos(rm2.rgnMarkerPos + deltaPos, true);
                            windowMarkers.SetStartTime(rm.identifier, startTime + deltaTime);

                            rm.dragPos = newPos;

                            // The selection and the yellow range markers move by the same pixel
                            // delta, so they stay over the region being dragged.
                            Canvas.SetLeft(selectionRange, (double)(selectionRange.Margin.Left + deltaPos));
                            Canvas.SetLeft(selectionHighlight, (double)(selectionHighlight.Margin.Left + deltaPos));

                            mrkInYellow.Margin = new Thickness(mrkInYellow.Margin.Left + deltaPos, 0, 0, 0);
                            mrkOutYellow.Margin = new Thickness(mrkOutYellow.Margin.Left + deltaPos, 0, 0, 0);
                        }
                        else
                        {
                            deltaPos = (double)(rm.dragPos - newPos);
                            deltaTime = dragMarkerPlayBackPosInMs - newTime;

                            // Refuses a step that would put the start before 0. Example: start 1.2
                            // and a step back of 1.5 give -0.3.
                            if (startTime - deltaTime < 0)
                            {
                                rm.dragPos = newPos;
                                return;
                            }

                            rm.SetPos(rm.rgnMarkerPos - deltaPos, true);
                            rm2.SetPos(rm2.rgnMarkerPos - deltaPos, true);
                            windowMarkers.SetStartTime(rm.identifier, startTime - deltaTime);

                            rm.dragPos = newPos;

                            Canvas.SetLeft(selectionRange, (double)(selectionRange.Margin.Left - deltaPos));
                            Canvas.SetLeft(selectionHighlight, (double)(selectionHighlight.Margin.Left - deltaPos));

                            mrkInYellow.Margin = new Thickness(mrkInYellow.Margin.Left - deltaPos, 0, 0, 0);
                            mrkOutYellow.Margin = new Thickness(mrkOutYellow.Margin.Left - deltaPos, 0, 0, 0);
                        }
                    }

                    // Redraws the region and its delete image at the new place. Only one marker is
                    // dragged at a time, so the scan stops here.
                    rm.ShowRegion();
                    rm.SetDelImgMargin();
                    break;
                }
                else if (lm != null)
                {
                    if (!lm.bMouseDownForDrag)
                        continue;

                    draggingMarkerId = lm.identifier;
                    LoopMarker lm2 = null;

                    // Same steps as the region branch, using the loop marker's own position and
                    // pair lookup.
                    if (lm.markerSubType == Defines.MARKER_SUBTYPE_IN)
                    {
                        lm.SetOpecity(false);
                        lm2 = GetLoopMarkerPair(lm.identifier, Defines.MARKER_SUBTYPE_OUT);
                        startTime = windowMarkers.GetStartTime(lm.identifier);
                        dragMarkerPlayBackPosInMs = (lm.dragPos / (self.waveformTimeline.ActualWidth - 1)) * MyWaveForm.Instance.ChannelLength;

                        // Unlike the region branch this uses >=, so an unchanged x goes through
                        // the right-hand branch with a zero step.
                        if (newPos >= lm.dragPos)
                        {
                            deltaPos = (double)(newPos - lm.dragPos);
                            deltaTime = newTime - dragMarkerPlayBackPosInMs;
                            double rangeDuration = windowMarkers.GetMarkerDuration(lm.identifier);
                            double oldRangeDurationTime = lm2.loopMarkerPos - lm.loopMarkerPos;
                            // The same end-of-sound check as for regions.
                            if (startTime + rangeDuration + deltaTime >= MyWaveForm.Instance.ChannelLength)
                            {
                                lm.dragPos = newPos;
                                return;
                            }

                            lm.SetPos(lm.loopMarkerPos + deltaPos, true);
                            lm2.SetPos(lm2.loopMarkerPos + deltaPos, true);

                            windowMarkers.SetStartTime(lm.identifier, startTime + deltaTime);

                            lm.dragPos = newPos;

                            Canvas.SetLeft(selectionRange, (double)(selectionRange.Margin.Left + deltaPos));
                            Canvas.SetLeft(selectionHighlight, (double)(selectionHighlight.Margin.Left + deltaPos));

                            mrkInYellow.Margin = new Thickness(mrkInYellow.Margin.Left + deltaPos, 0, 0, 0);
                            mrkOutYellow.Margin = new Thickness(mrkOutYellow.Margin.Left + deltaPos, 0, 0, 0);
                        }
                        else
                        {
                            deltaPos = (double)(lm.dragPos - newPos);
                            deltaTime = dragMarkerPlayBackPosInMs - newTime;

                            // The same start-of-sound check as for regions.
                            if (startTime - deltaTime < 0)
                            {
                                lm.dragPos = newPos;
                                return;
                            }

                            lm.SetPos(lm.loopMarkerPos - deltaPos, true);
                            lm2.SetPos(lm2.loopMarkerPos - deltaPos, true);
                            windowMarkers.SetStartTime(lm.identifier, startTime - deltaTime);

                            lm.dragPos = newPos;

                            Canvas.SetLeft(selectionRange, (double)(selectionRange.Margin.Left - deltaPos));
                            Canvas.SetLeft(selectionHighlight, (double)(selectionHighlight.Margin.Left - deltaPos));

                            mrkInYellow.Margin = new Thickness(mrkInYellow.Margin.Left - deltaPos, 0, 0, 0);
                            mrkOutYellow.Margin = new Thickness(mrkOutYellow.Margin.Left - deltaPos, 0, 0, 0);
                        }
                    }

                    // Redraws the loop area and its delete image, then ends the scan because only
                    // one marker is dragged.
                    lm.ShowRegion();
                    lm.SetDelImgMargin();
                    break;
                }
            }

            // Pushes the changed start time into the marker list display.
            windowMarkers.Refresh();
        }
        /// <summary>
        /// True as soon as any cue, region or loop marker reports its left button held, and false
        /// when none does or when no markers exist.
        /// </summary>
        public bool IsMouseLButtonDownOnCueMarker()
        {
            bool ret = false;
            List<UIElement> removeControls = new List<UIElement>();

            for (int i = windowMarkers.nBaseObjCnt; i < self.grdWaveform.Children.Count; i++)
            {
                object item = self.grdWaveform.Children[i];
                CueMarker cm = item as CueMarker;
                RegionMarker rm = item as RegionMarker;
                LoopMarker lm = item as LoopMarker;

                if (cm != null)
                {
                    if (!cm.bMouseLeftDown)
                        continue;
                    ret = true;
                    break;
                }
                else if (rm != null)
                {
                    if (!rm.bMouseLeftDown)
                        continue;

                    ret = true;
                    break;
                }
                else if (lm != null)
                {
                    if (!lm.bMouseLeftDown)
                        continue;

                    ret = true;
                    break;
                }
            }
            return ret;
        }
        /// <summary>
        /// True when any region or loop marker is held for dragging. Cue markers are not checked
        /// because DragMarkers never moves them.
        /// </summary>
        public bool IsMouseDownForDrag()
        {
            bool ret = false;
            List<UIElement> removeControls = new List<UIElement>();

            for (int i = windowMarkers.nBaseObjCnt; i < self.grdWaveform.Children.Count; i++)
            {
                object item = self.grdWaveform.Children[i];
                RegionMarker rm = item as RegionMarker;
                LoopMarker lm = item as LoopMarker;

                if (rm != null)
                {
                    if (!rm.bMouseDownForDrag)
                        continue;

                    ret = true;
                    break;
                }
                else if (lm != null)
                {
                    if (!lm.bMouseDownForDrag)
                        continue;

                    ret = true;
                    break;
                }
            }
            return ret;
        }
        /// <summary>
        /// Resets the drag flag on every region and loop marker so that a later DragMarkers call
        /// finds none held.
        /// </summary>
        public void ClearMouseDownForDrag()
        {
            List<UIElement> removeControls = new List<UIElement>();

            for (int i = windowMarkers.nBaseObjCnt; i < self.grdWaveform.Children.Count; i++)
            {
                object item = self.grdWaveform.Children[i];
                RegionMarker rm = item as RegionMarker;
                LoopMarker lm = item as LoopMarker;

                if (rm != null)
                {
                    rm.bMouseDownForDrag = false;
                }
                else if (lm != null)
                {
                    lm.bMouseDownForDrag = false;
                }
            }
        }
        /// <summary>
        /// Clears the left-button flag on every marker. A region or loop marker that was held first
        /// hides its area and resets its opacity, which undoes the highlight shown while it was
        /// pressed.
        /// </summary>
        public void ClearCueMarkerMouseLDown()
        {
            List<UIElement> removeControls = new List<UIElement>();

            for (int i = windowMarkers.nBaseObjCnt; i < self.grdWaveform.Children.Count; i++)
            {
                object item = self.grdWaveform.Children[i];
                CueMarker cm = item as CueMarker;
                RegionMarker rm = item as RegionMarker;
                LoopMarker lm = item as LoopMarker;

                if (cm != null)
                {
                    cm.bMouseLeftDown = false;
                }
                else if (rm != null)
                {
                    if (rm.bMouseLeftDown)
                    {
                        rm.HideRegion();
                        rm.SetOpecity(false);
                    }
                    rm.bMouseLeftDown = false;
                }
                else if (lm != null)
                {
                    if (lm.bMouseLeftDown)
                    {
                        lm.HideRegion();
                        lm.SetOpecity(false);
                    }
                    lm.bMouseLeftDown = false;
                }
            }
        }
        /// <summary>
        /// Makes every cue, region and loop control on the grid visible again, the reverse of
        /// DisableMarkers, and then refreshes the marker list.
        /// </summary>
        public void ShowCueMarker()
        {
            List<UIElement> removeControls = new List<UIElement>();

            for (int i = windowMarkers.nBaseObjCnt; i < self.grdWaveform.Children.Count; i++)
            {
                object item = self.grdWaveform.Children[i];
                CueMarker cm = item as CueMarker;
                if (cm != null)
                {
                    removeControls.Add((UIElement)item);
                }
                else
                {
                    RegionMarker rm = item as RegionMarker;
                    if (rm != null)
                    {
                        removeControls.Add((UIElement)item);
                    }
                    else
                    {
                        LoopMarker lm = item as LoopMarker;
                        if (lm != null)
                        {
                            removeControls.Add((UIElement)item);
                        }
                    }
                }
            }

            foreach (var item in removeControls)
            {
                item.Visibility = Visibility.Visible;
            }

            windowMarkers.DisplayMarkers();
        }
        /// <summary>
        /// Hides every cue, region and loop control without removing it, keeps the hidden ones in
        /// hideControls, disables the marker grid and hides the sync marker.
        /// </summary>
        public void DisableMarkers()
        {
            List<UIElement> removeControls = new List<UIElement>();

            for (int i = windowMarkers.nBaseObjCnt; i < self.grdWaveform.Children.Count; i++)
            {
                object item = self.grdWaveform.Children[i];
                CueMarker cm = item as CueMarker;
                if (cm != null)
                {
                    removeControls.Add((UIElement)item);
                }
                else
                {
                    RegionMarker rm = item as RegionMarker;
                    if (rm != null)
                    {
                        removeControls.Add((UIElement)item);
                    }
                    else
                    {
                        LoopMarker lm = item as LoopMarker;
                        if (lm != null)
                        {
                            removeControls.Add((UIElement)item);
                        }
                    }
                }
            }

            foreach (var item in removeControls)
            {
                item.Visibility = Visibility.Hidden;
            }

            // hideControls now refers to this same list, so clearing hideControls later empties
            // it.
            hideControls = (List<UIElement>)removeControls;

            dgdMarker.IsEnabled = false;
            mrkSync.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Takes every cue, region and loop control off the grid, empties the add, remove and hide
        /// tracking lists and clears the marker list, so neither the grid nor the list keeps any
        /// marker afterwards.
        /// </summary>
        public void ClearCueMarker()
        {
            List<UIElement> removeControls = new List<UIElement>();

            for (int i = windowMarkers.nBaseObjCnt; i < self.grdWaveform.Children.Count; i++)
            {
                object item = self.grdWaveform.Children[i];
                CueMarker cm = item as CueMarker;
                if (cm != null)
                {
                    removeControls.Add((UIElement)item);
                }
                else
                {
                    RegionMarker rm = item as RegionMarker;
                    if (rm != null)
                    {
                        removeControls.Add((UIElement)item);
                    }
                    else
                    {
                        LoopMarker lm = item as LoopMarker;
                        if (lm != null)
                        {
                            removeControls.Add((UIElement)item);
                        }
                    }
                }
            }

            // Removal happens after the scan because removing children while indexing them would
            // shift later children down and skip some.
            foreach (var item in removeControls)
            {
                self.grdWaveform.Children.Remove(item);
            }

            self.removeControls.Clear();
            self.addControls.Clear();
            self.hideControls.Clear();

            windowMarkers.ClearMarkers();
        }
        /// <summary>
        /// Gives identifier to the marker at list position idx, counting markers in grid order,
        /// with a region or loop pair counted as one entry, and gives both halves of a pair the
        /// identifier. It relies on each IN control coming just before its OUT, as AddPlayback and
        /// AddLoopRegion add them. Example: for the children cue, region IN, region OUT, cue, idx 1
        /// sets both region halves and idx 2 sets the last cue.
        /// </summary>
        public void SetIdentifier(int idx, int identifier)
        {
            int i = 0;
            List<UIElement> removeControls = new List<UIElement>();

            for (int j = windowMarkers.nBaseObjCnt; j < self.grdWaveform.Children.Count; j++)
            {
                object item = self.grdWaveform.Children[j];
                CueMarker cm = item as CueMarker;
                RegionMarker rm = item as RegionMarker;
                LoopMarker lm = item as LoopMarker;

                if ((cm != null) || (rm != null) || (lm != null))
                {
                    if (idx == i)
                    {
                        if (cm != null)
                        {
                            cm.identifier = identifier;
                        }
                        if (rm != null)
                        {
                            rm.identifier = identifier;
                            // After an IN half is set the scan goes on, so the following OUT half,
                            // still at the same count, gets the identifier too.
                            if (rm.markerSubType == Defines.MARKER_SUBTYPE_IN)
                                continue;
                        }
                        if (lm != null)
                        {
                            lm.identifier = identifier;
                            if (lm.markerSubType == Defines.MARKER_SUBTYPE_IN)
                                continue;
                        }
                        break;
                    }
                    else
                    {
                        if (rm != null)
                        {
                            // A pair adds one to the count only at its OUT half, so a pair takes
                            // one position in the list.
                            if (rm.markerSubType == Defines.MARKER_SUBTYPE_OUT)
                                i++;
                        }
                        else if (lm != null)
                        {
                            if (lm.markerSubType == Defines.MARKER_SUBTYPE_OUT)
                                i++;
                        }
                        else
                        {
                            i++;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Takes the markers with the given identifier off the grid. An identifier of -1 stands for
        /// the sync point, which is only hidden. A cue ends the search at its first match, while a
        /// region or loop goes on past its IN half to also take its OUT half. The removed controls
        /// stay in removeControls, so RestoreOrgMarkers can put them back.
        /// </summary>
        public void RemoveMarkers(int identifier)
        {
            bool bRegion = false;
            if (identifier == -1)
            {
                mrkSync.Visibility = Visibility.Hidden;
                syncBar.Visibility = Visibility.Hidden;
                delBtn.Visibility = Visibility.Hidden;

                return;
            }
            for (int i = windowMarkers.nBaseObjCnt; i < self.grdWaveform.Children.Count; i++)
            {
                object item = self.grdWaveform.Children[i];
                CueMarker cm = item as CueMarker;
                RegionMarker rm = item as RegionMarker;
                LoopMarker lm = item as LoopMarker;
                if (cm != null)
                {
                    if (cm.identifier != identifier)
                        continue;
                    removeControls.Add((UIElement)item);
                    break;
                }
                else if (rm != null)
                {
                    if (rm.identifier != identifier)
                        continue;
                    bRegion = true;
                    removeControls.Add((UIElement)item);
                    // The IN half is taken and the scan goes on to find the OUT half; the OUT half
                    // ends the search.
                    if (rm.markerSubType != Defines.MARKER_SUBTYPE_OUT)
                        continue;
                    break;
                }
                else if (lm != null)
                {
                    if (lm.identifier != identifier)
                        continue;
                    bRegion = true;
                    removeControls.Add((UIElement)item);
                    if (lm.markerSubType == Defines.MARKER_SUBTYPE_OUT)
                        break;
                }
            }

            // Removing a region or loop sets the stored zoom byte range back to -1.
            if (bRegion)
            {
                self._zoomStartBytes = -1;
                self._zoomEndBytes = -1;
            }
            foreach (var item in self.removeControls)
            {
                self.grdWaveform.Children.Remove(item);
            }
        }
        /// <summary>
        /// Undoes the grid changes recorded since the lists were last cleared: controls that were
        /// removed are added back and controls that were added are taken off. Both lists are then
        /// emptied so the same changes are not undone twice.
        /// </summary>
        public void RestoreOrgMarkers()
        {
            foreach (var item in removeControls)
            {
                grdWaveform.Children.Add(item);
            }

            foreach (var item in addControls)
            {
                grdWaveform.Children.Remove(item);
            }

            removeControls.Clear();
            addControls.Clear();
        }
        /// <summary>
        /// Puts a new cue marker with the given identifier at pixel x and records it in
        /// addControls. Callers that keep the marker clear addControls afterwards, so
        /// RestoreOrgMarkers does not take it off.
        /// </summary>
        public void AddCue(int identifier, double x)
        {
            CueMarker cm = new CueMarker();
            cm.markerType = Defines.MARKER_TYPE_CUE;
            cm.SetLableName("Marker");
            cm.SetToolTip("Marker");
            cm.SetHeight(self.waveformTimeline.Height);
            cm.SetPos(x);
            cm.identifier = identifier;
            cm.act= Defines.ACTION_ADD_MARKER;
            grdWaveform.Children.Add(cm);

            addControls.Add(cm);
        }
        /// <summary>
        /// Puts a new region pair at pixels s and e under one identifier. Only the IN half carries
        /// the label and tooltip. The IN half is added to the grid before the OUT half, which is
        /// the order SetIdentifier and RemoveMarkers rely on.
        /// </summary>
        public void AddPlayback(int identifier, double s, double e)
        {
            RegionMarker rm_s = new RegionMarker(Defines.MARKER_SUBTYPE_IN);
            rm_s.identifier = identifier;
            rm_s.markerType= Defines.MARKER_TYPE_RGN;
            rm_s.SetLableName("Region");
            rm_s.SetToolTip("Region");

            rm_s.SetHeight(self.waveformTimeline.Height);
            rm_s.SetPos(s, false);
            rm_s.act = Defines.ACTION_ADD_MARKER;
            grdWaveform.Children.Add(rm_s);

            RegionMarker rm_e = new RegionMarker(Defines.MARKER_SUBTYPE_OUT);
            rm_e.identifier = identifier;
            rm_e.markerType = Defines.MARKER_TYPE_RGN;
            rm_e.SetLableName("");

            rm_e.SetHeight(self.waveformTimeline.Height);
            rm_e.SetPos(e, true);
            rm_e.act = Defines.ACTION_ADD_MARKER;
            grdWaveform.Children.Add(rm_e);

            addControls.Add(rm_s);
            addControls.Add(rm_e);
        }
        public void AddSyncPoint(double x)
        {

        }
        /// <summary>
        /// Same as AddPlayback, but builds a loop pair with the loop marker type.
        /// </summary>
        public void AddLoopRegion(int identifier, double s, double e)
        {
            LoopMarker lm_s = new LoopMarker(Defines.MARKER_SUBTYPE_IN);
            lm_s.identifier = identifier;
            lm_s.markerType = Defines.MARKER_TYPE_LOOP;
            lm_s.SetLableName("Loop");
            lm_s.SetToolTip("Loop");

            lm_s.SetHeight(self.waveformTimeline.Height);
            lm_s.SetPos(s, false);
            lm_s.act = Defines.ACTION_ADD_MARKER;
            grdWaveform.Children.Add(lm_s);

            LoopMarker lm_e = new LoopMarker(Defines.MARKER_SUBTYPE_OUT);
            lm_e.identifier = identifier;
            lm_e.markerType = Defines.MARKER_TYPE_LOOP;
            lm_e.SetLableName("");

            lm_e.SetHeight(self.waveformTimeline.Height);
            lm_e.SetPos(e, true);
            lm_e.act = Defines.ACTION_ADD_MARKER;
            grdWaveform.Children.Add(lm_e);

            addControls.Add(lm_s);
            addControls.Add(lm_e);
        }
        /// <summary>
        /// Places the existing markers again from the rows of windowMarkers.dtMarker on the full
        /// width and makes them visible. A cue goes at the row's Position, a region or loop IN half
        /// at Position, and its OUT half at Position plus Duration. Example: with converted values
        /// of 15 and 5, ChannelLength 60 and a divisor of 1000, IN lands at 250 and OUT at about
        /// 333.3. Nothing happens while markers are hidden or while the marker table is missing.
        /// </summary>
        public void ReDrawCueMarker()
        {
            if (self.mnuDisableMarkers.IsChecked)
            {
                return;
            }
            string type = "";
            int identifier = 0;
            string sPos = "";
            string sDur = "";
            double dMarkerPos = 0;
            double dActualWidth = self.waveformTimeline.ActualWidth - 1;
            double posX = 0;

            if (windowMarkers.dtMarker == null)
            {
                return;
            }
            // Each row is matched to grid controls by identifier. Cue matching ends at the first
            // hit, while region and loop matching goes on so that both halves of the pair are
            // placed.
            for (int j = 0; j < windowMarkers.dtMarker.Rows.Count; j++)
            {
                type = Convert.ToString(windowMarkers.dtMarker.Rows[j]["_Type"]);
                sPos = Convert.ToString(windowMarkers.dtMarker.Rows[j]["Position"]);
                sDur = Convert.ToString(windowMarkers.dtMarker.Rows[j]["Duration"]);
                identifier = Convert.ToInt32(windowMarkers.dtMarker.Rows[j]["Identifier"]);

                for (int i = windowMarkers.nBaseObjCnt; i < self.grdWaveform.Children.Count; i++)
                {
                    object item = self.grdWaveform.Children[i];
                    CueMarker cm = item as CueMarker;
                    RegionMarker rm = item as RegionMarker;
                    LoopMarker lm = item as LoopMarker;

                    if (cm != null)
                    {
                        if (identifier != cm.identifier)
                            continue;

                        dMarkerPos = windowMarkers.ConvertStringToTime(sPos);
                        posX = dMarkerPos / MyWaveForm.Instance.ChannelLength * dActualWidth;
                        cm.SetPos(posX);
                        cm.Visibility = Visibility.Visible;

                        break;
                    }
                    else if (rm != null)
                    {
                        if (identifier != rm.identifier)
                            continue;


                        if (rm.markerSubType == Defines.MARKER_SUBTYPE_IN)
                        {
                            dMarkerPos = windowMarkers.ConvertStringToTime(sPos);
                            posX = dMarkerPos / MyWaveForm.Instance.ChannelLength * dActualWidth;
                            rm.SetPos(posX, false);
                        }
                        else if (rm.markerSubType == Defines.MARKER_SUBTYPE_OUT)
                        {
                            dMarkerPos = windowMarkers.ConvertStringToTime(sPos);
                            dMarkerPos += windowMarkers.ConvertStringToTime(sDur);
                            posX = dMarkerPos / MyWaveForm.Instance.ChannelLength * dActualWidth;
                            rm.SetPos(posX, false);
                        }
                        rm.Visibility = Visibility.Visible;

                    }
                    else if (lm != null)
                    {
                        if (identifier != lm.identifier)
                            continue;

                        if (lm.markerSubType == Defines.MARKER_SUBTYPE_IN)
                        {
                            dMarkerPos = windowMarkers.ConvertStringToTime(sPos);
                            posX = dMarkerPos / MyWaveForm.Instance.ChannelLength * dActualWidth;
                            lm.SetPos(posX, false);
                        }
                        else if (lm.markerSubType == Defines.MARKER_SUBTYPE_OUT)
                        {
                            dMarkerPos = windowMarkers.ConvertStringToTime(sPos);
                            dMarkerPos += windowMarkers.ConvertStringToTime(sDur);
                            posX = dMarkerPos / MyWaveForm.Instance.ChannelLength * dActualWidth;
                            lm.SetPos(posX, false);
                        }
                        lm.Visibility = Visibility.Visible;

                    }
                }
            }
        }
        /// <summary>
        /// Builds marker controls from the file's cue list for the frames start to end and adds
        /// them to the grid. The list's SampleCount and LoopLength become pixel widths and
        /// SamplePosition becomes the x of the IN half. Each entry with no length becomes a cue, an
        /// entry with LoopType 0 a region and one with LoopType 1 a loop. Any exception ends the
        /// build quietly, keeping the markers added so far.
        /// </summary>
        public void DrawCueMarker(int pointNumber, long start, long end, int chans)
        {
            try
            {
                // Every child added from here on counts as a marker, so this has to run before the
                // markers are added. It is set even when markers are hidden.
                windowMarkers.nBaseObjCnt = grdWaveform.Children.Count;

                // Controls come from markerManager, which is cleared here before this build takes
                // new ones from it.
                markerManager.Clear();

                if (mnuDisableMarkers.IsChecked)
                {
                    return;
                }

                IWaveformPlayer soundPlayer = self.waveformTimeline.soundPlayer;

                // No channels means nothing to draw, and this also avoids dividing by zero when
                // start and end are turned into frames below.
                if (chans == 0)
                {
                    return;
                }
                // A 0 to 0 range means the whole sound.
                if (start == 0 && end == 0)
                {
                    end = soundPlayer.TotalSampleCount;
                }

                List<CueChunkWF.CueStruct> lstCue = MyWaveForm.Instance.ListCue;
                if (lstCue == null)
                {
                    return;
                }

                SolidColorBrush blackBrush = new SolidColorBrush(Color.FromArgb(255, 255, 192, 1));
                SolidColorBrush redBrush = new SolidColorBrush(Color.FromArgb(255, 0, 0, 255));

                double actualHeight = self.waveformTimeline.ActualHeight;
                // start and end arrive as sample counts over all channels; dividing by chans makes
                // them frame numbers, the unit of the cue positions.
                start = start / chans;
                end = end / chans;
                long visibleFrames = end - start;
                int pointNum = pointNumber;
                double dActualWidth = self.waveformTimeline.ActualWidth - 1;
                List<LoopMarker> lstLoopRegion = new List<LoopMarker>();

                for (int i = 0; i < lstCue.Count; i++)
                {
                    CueChunkWF.CueStruct cs = new CueChunkWF.CueStruct();
                    cs = lstCue[i];
                    double samplePos = cs.SamplePosition;
                    int loopType = cs.LoopType;

                    // A region whose SamplePosition is 0 takes its SampleOffset instead, when that
                    // is positive.
                    if (loopType == 0)
                    {
                        if (samplePos == 0)
                        {
                            if (cs.SampleOffset > 0)
                            {
                                samplePos = cs.SampleOffset;
                            }
                        }
                    }

                    double sampleCount = cs.SampleCount;
                    double playCount = cs.PlayCount;
                    double loopLength = cs.LoopLength;
                    // Region length and loop length are scaled to pixels over the visible span,
                    // visibleFrames.
                    double val2 = (sampleCount / visibleFrames) * dActualWidth;
                    // Example: 480000 visible frames on a divisor of 1000 turn a LoopLength of
                    // 48000 into 100 pixels.
                    loopLength = (loopLength / visibleFrames) * dActualWidth;

                    string label = cs.Text;

                    // An entry that starts outside the window is still drawn when its end,
                    // SamplePosition plus SampleCount, falls inside it, and for a non-loop only
                    // when SampleCount is positive. Example: window 1000 to 5000, position 500,
                    // count 2000 gives an end of 2500, so it is kept and its IN half sits left of
                    // the view.
                    if ((samplePos > end) || (samplePos < start))
                    {
                        if (loopType == 1)
                        {
                            if ((samplePos + sampleCount) > end)
                            {
                                continue;
                            }
                            else if ((samplePos + sampleCount) < start)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if ((sampleCount <= 0) || ((samplePos + sampleCount) > end) || ((samplePos + sampleCount) < start))
                            {
                                continue;
                            }
                        }
                    }

                    // x of the IN half relative to the window. Example: position 3000 in window
                    // 1000 to 5000 on a divisor of 1000 gives 2000 / 4000 * 1000 = 500.
                    double val2Pos = (((double)samplePos - start) / visibleFrames) * dActualWidth;

                    // With no length of either kind the entry is drawn as a plain cue, whatever
                    // its LoopType.
                    if ((val2 == 0) && (loopLength == 0))
                    {
                        CueMarker cm = markerManager.GetCueMarkerItem();
                        if (cm != null)
                        {
                            cm.markerType = Defines.MARKER_TYPE_CUE;
                            cm.SetLableName(label);
                            cm.SetToolTip(label);
                            cm.SetHeight(self.waveformTimeline.Height);
                            cm.SetPos(val2Pos);
                            cm.act = 0;
                            grdWaveform.Children.Add(cm);
                        }
                        continue;
                    }
                    else if (loopType == 0)
                    {
                        String DLabel = "";
                        // Text after "||" becomes the OUT half's tooltip and the text before it
                        // the IN label. Example: "Intro||Fade" gives the label "Intro" and the
                        // tooltip "Fade".
                        if (label.Contains("||"))
                        {
                            int nIdx = label.IndexOf("||") + 2;
                            DLabel = label.Substring(nIdx);
                            label = label.Substring(0, nIdx - 2);   //remove "||"
                        }
                        RegionMarker rm_s = markerManager.GetRegionMarkerItem(Defines.MARKER_SUBTYPE_IN);
                        if (rm_s != null)
                        {
                            rm_s.markerType = Defines.MARKER_TYPE_RGN;
                            rm_s.SetLableName(label);
                            rm_s.SetToolTip(label);

                            rm_s.SetHeight(self.waveformTimeline.Height);
                            rm_s.SetPos(val2Pos, false);
                            rm_s.act = 0;
                            grdWaveform.Children.Add(rm_s);
                        }

                        // The OUT half sits LoopLength pixels after the IN half when there is a
                        // loop length, and otherwise SampleCount pixels after it.
                        double val2End;
                        if (loopLength == 0)
                        {
                            val2End = val2;
                        }
                        else
                        {
                            val2End = loopLength;
                        }
                        RegionMarker rm_e = markerManager.GetRegionMarkerItem(Defines.MARKER_SUBTYPE_OUT);
                        if (rm_e != null)
                        {
                            rm_e.markerType = Defines.MARKER_TYPE_RGN;
                            rm_e.SetLableName("");
                            if (!DLabel.Equals(""))
                            {
                                rm_e.SetToolTip(DLabel);
                            }
                            rm_e.SetHeight(self.waveformTimeline.Height);
                            rm_e.SetPos(val2Pos + val2End, false);
                            rm_e.act = 0;
                            grdWaveform.Children.Add(rm_e);
                        }
                    }
                    else if (loopType == 1)
                    {
                        String DLabel = "";
                        // Same label split as for regions.
                        if (label.Contains("||"))
                        {
                            int nIdx = label.IndexOf("||") + 2;
                            DLabel = label.Substring(nIdx);
                            label = label.Substring(0, nIdx - 2);   //remove "||"
                        }
                        LoopMarker lm_s = markerManager.GetLoopMarkerItem(Defines.MARKER_SUBTYPE_IN);
                        if (lm_s != null)
                        {
                            lm_s.markerType = Defines.MARKER_TYPE_LOOP;
                            lm_s.SetLableName(label);
                            lm_s.SetToolTip(label);
                            lm_s.SetHeight(self.waveformTimeline.Height);
                            lm_s.SetPos(val2Pos, false);
                            lm_s.act = 0;
                            grdWaveform.Children.Add(lm_s);
                        }

                        // Same choice of end offset as for regions.
                        double val2End;
                        if (loopLength == 0)
                        {
                            val2End = val2;
                        }
                        else
                        {
                            val2End = loopLength;
                        }
                        LoopMarker lm_e = markerManager.GetLoopMarkerItem(Defines.MARKER_SUBTYPE_OUT);
                        if (lm_e != null)
                        {
                            lm_e.markerType = Defines.MARKER_TYPE_LOOP;
                            lm_e.SetLableName("");
                            if (!DLabel.Equals(""))
                            {
                                lm_e.SetToolTip(DLabel);
                            }
                            lm_e.SetHeight(self.waveformTimeline.Height);
                            lm_e.SetPos(val2Pos + val2End, false);
                            lm_e.act = 0;
                            grdWaveform.Children.Add(lm_e);
                        }
                    }
                }

            }
            catch { }

        }
        /// <summary>
        /// Moves the existing markers to fit the frame window start to end, without building new
        /// ones. A cue is hidden when its time falls outside the window and is otherwise placed in
        /// proportion to the window. Regions and loops are placed on the full width when not zoomed
        /// and hidden while zoomed. Afterwards windowMarkers resizes its content to match.
        /// </summary>
        public void DrawCueMarker1(int pointNumber, long start, long end, int chans)
        {
            if (mnuDisableMarkers.IsChecked)
            {
                return;
            }

            double dActualWidth = self.waveformTimeline.ActualWidth - 1;

            for (int i = windowMarkers.nBaseObjCnt; i < self.grdWaveform.Children.Count; i++)
            {
                object item = self.grdWaveform.Children[i];
                CueMarker cm = item as CueMarker;
                RegionMarker rm = item as RegionMarker;
                LoopMarker lm = item as LoopMarker;

                if (cm != null)
                {
                    double dMarkerPos = windowMarkers.GetMarkerPos(cm.identifier);
                    double val2;
                    long len = end - start;
                    // The marker time is turned into a sample count and cut to a whole number.
                    // Example: 30 with TotalSampleCount 2880000 and ChannelLength 60 gives
                    // 1440000, which in window 960000 to 1920000 lands at 480000 / 960000 * 1000 =
                    // 500.
                    val2 = (int)((dMarkerPos * MyWaveForm.Instance.TotalSampleCount) / MyWaveForm.Instance.ChannelLength);
                    if ((val2 > end) || (val2 < start))
                    {
                        cm.Visibility = Visibility.Hidden;
                        continue;
                    }
                    double posX = 0;
                    // A zero-length window places the cue at 0 instead of dividing by zero.
                    if (len * dActualWidth == 0) posX = 0;
                    else
                        posX = ((double)(val2 - start) / len) * dActualWidth;
                    cm.Visibility = Visibility.Visible;
                    cm.SetPos(posX);
                }
                else if (rm != null)
                {
                    if (!_zoomed)
                    {
                        // Full-width placement: IN goes at the marker time and OUT at time plus
                        // duration, each over ChannelLength times the width.
                        double dMarkerPos = windowMarkers.GetMarkerPos(rm.identifier);
                        double posX = dMarkerPos / MyWaveForm.Instance.ChannelLength * dActualWidth;

                        double sampleDur = windowMarkers.GetMarkerDuration(rm.identifier);
                        double endPosX = (dMarkerPos + sampleDur) / MyWaveForm.Instance.ChannelLength * dActualWidth;
                        if (rm.markerSubType == Defines.MARKER_SUBTYPE_IN)
                            rm.SetPos(posX, true);
                        else
                            rm.SetPos(endPosX, true);

                        rm.Visibility = Visibility.Visible;
                    }
                    else
                        rm.Visibility = Visibility.Hidden;
                }
                else if (lm != null)
                {
                    if (!_zoomed)
                    {
                        // Same full-width placement as for regions.
                        double dMarkerPos = windowMarkers.GetMarkerPos(lm.identifier);
                        double posX = dMarkerPos / MyWaveForm.Instance.ChannelLength * dActualWidth;

                        double sampleDur = windowMarkers.GetMarkerDuration(lm.identifier);
                        double endPosX = (dMarkerPos + sampleDur) / MyWaveForm.Instance.ChannelLength * dActualWidth;
                        if (lm.markerSubType == Defines.MARKER_SUBTYPE_IN)
                            lm.SetPos(posX, true);
                        else
                            lm.SetPos(endPosX, true);

                        lm.Visibility = Visibility.Visible;
                    }
                    else
                        lm.Visibility = Visibility.Hidden;
                }
            }
            windowMarkers.ResizingMarkersContent();
        }
        /// <summary>
        /// Draws the sync marker, with its bar and delete button, at the file's sync point, a frame
        /// number. On tab 1 in Ultra the value is read from the details table instead, and text
        /// that does not parse gives 0. It is drawn only when not zoomed, in Ultra, when the point
        /// is above 1500 and when the sound is not a reversed or extracted preview. It also moves
        /// the pause position to the sync point.
        /// </summary>
        public void DrawSyncPoint()
        {
            if (mnuDisableMarkers.IsChecked)
            {
                return;
            }
            var sel = GetFileInfo();
            if (TabState == 1 && IsUltra)
            {
                lock (detailsTable)
                {
                    foreach (DataRow detailRow in this.detailsTable.Rows)
                    {
                        var Field = detailRow["Field"].ToString();
                        string sVal = detailRow["Value"].ToString();
                        if (string.Compare(Field, "Sync Point", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // TryParse writes sel.syncpoint itself, so the result is the parsed
                            // value, or 0 when parsing fails.
                            sel.syncpoint = !long.TryParse(sVal, out sel.syncpoint) ? 0 : Convert.ToInt64(sVal);
                            break;
                        }
                    }
                }
            }
            if (!_zoomed && (sel.syncpoint > 1500 && IsUltra))
            {
                if (IsExtracted || IsReversed)
                    return;
                if (mrkIn.Visibility == Visibility.Visible)
                    mrkEndTime = -1;
                // Frames times channels times 2 give a byte offset, at two bytes per sample, which
                // is the unit _PausePos and the BASS length use.
                _SoundPlayer._PausePos = sel.syncpoint * (sel.channels * 2);
                double sByte2 = 0;
                long lenByte;
                // The open stream gives the length when there is one. Otherwise a decode-only
                // stream is opened just to read the length in bytes and is freed straight after.
                if (_SoundPlayer.Streams[0] != 0)
                    lenByte = Bass.BASS_ChannelGetLength(_SoundPlayer.Streams[0]);
                else
                {
                    int streamHandle;
                    streamHandle = Bass.BASS_StreamCreateFile(sel.sFullPath, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                    lenByte = Bass.BASS_ChannelGetLength(streamHandle);
                    if (streamHandle != 0)
                        Bass.BASS_StreamFree(streamHandle);
                }

                // Bytes per pixel. Example: 11520000 bytes over a divisor of 1000 gives 11520, and
                // 48000 stereo frames are 192000 bytes, which rounds to x 17.
                sByte2 = lenByte / (double)(self.waveformTimeline.ActualWidth - 1);
                var ss = (int)Math.Round(((sel.syncpoint * (sel.channels * 2)) / sByte2));
                // The sync marker sits 12 pixels left of the point, and the bar and delete button
                // sit 13 and 30 pixels right of the marker's left edge.
                mrkSync.Margin = new Thickness(ss - 12, 0, 0, 0);
                mrkSync.Visibility = Visibility.Visible;
                syncBar.Margin = new Thickness((ss - 12) + 13, 6, 0, 0);
                delBtn.Margin = new Thickness((ss - 12) + 30, 5.5, 0, 0);
            }
        }
        /// <summary>
        /// Puts the play head at the pause position. When not zoomed it divides the full length in
        /// len by the width; when zoomed it measures from _zoomStartBytes over the zoom span. The
        /// zoomed case writes that span and the offset into the len and pos fields, so they keep
        /// those values afterwards. Example: zoom 1000000 to 2000000, pause at 1500000 and a
        /// divisor of 1000 give 1000 bytes per pixel and x 500.
        /// </summary>
        private void DrawStopPlayHead()
        {
            double sByte1 = 0;
            int pos1 = 0;
            pos = _SoundPlayer._PausePos;
            if (!_zoomed)
            {
                sByte1 = len / (double)(self.waveformTimeline.ActualWidth - 1);
                pos1 = (int)Math.Round((pos / sByte1));
            }
            else if (_zoomed)
            {
                len = _zoomEndBytes - _zoomStartBytes;
                pos = pos - _zoomStartBytes;
                sByte1 = len / (double)(self.waveformTimeline.ActualWidth - 1);
                pos1 = (int)Math.Round((pos / sByte1));
            }
            try
            {
                mrkPlayHead.Margin = new Thickness(pos1, 0, 0, 0);
            }
            catch
            {

            }
        }
        #endregion

        #region marker state and editing

        /// <summary>
        /// "Hide Markers" is on: markers are neither drawn nor added.
        /// </summary>
        public bool bDisableMarkers = false;

        /// <summary>
        /// x where a cue marker was pressed, and whether it has been dragged since; the cue marker
        /// saves the markers on release only after a move.
        /// </summary>
        public double mrkCueClkDownPos = 0;
        public bool bMrkCueMoved = false;

        /// <summary>
        /// Cue markers of the file shown, created at load.
        /// </summary>
        public List<CueMarker> lstCueMarker = new List<CueMarker>();

        /// <summary>
        /// Start and length (seconds) of the file's AXML region; CueChunkWF adds it as a region.
        /// </summary>
        public double axmlStart = 0;
        public double axmlTime = 0;

        /// <summary>
        /// x on the waveform of the time sec: on the full width, or inside the zoom window when
        /// zoomed.
        /// </summary>
        private double MarkerXOfSeconds(double sec, bool fullWidth)
        {
            // Example: ChannelLength 60, streamLength 11520000 and zoom bytes 1920000 to 3840000
            // give a window of 10 to 20 seconds, so 15 seconds on a divisor of 1000 gives x 500.
            // Without the zoom the same time gives 250.
            double width = self.waveformTimeline.ActualWidth - 1;
            double length = MyWaveForm.Instance.ChannelLength;
            // A sound with no length gives x 0 instead of dividing by zero.
            if (length <= 0)
                return 0;
            // A zoom range that is empty or reversed, or an unknown stream length, falls back to
            // the full width.
            if (fullWidth || !_zoomed || _zoomEndBytes <= _zoomStartBytes || streamLength <= 0)
                return sec / length * width;
            double zoomStart = (double)_zoomStartBytes / streamLength * length;
            double zoomEnd = (double)_zoomEndBytes / streamLength * length;
            return (sec - zoomStart) / (zoomEnd - zoomStart) * width;
        }

        /// <summary>
        /// Time (seconds) of the x on the waveform, the inverse of MarkerXOfSeconds.
        /// </summary>
        private double SecondsOfMarkerX(double x)
        {
            double width = self.waveformTimeline.ActualWidth - 1;
            double length = MyWaveForm.Instance.ChannelLength;
            // Before the waveform has a width the result is 0, so x is never divided by zero or a
            // negative width.
            if (width <= 0)
                return 0;
            if (!_zoomed || _zoomEndBytes <= _zoomStartBytes || streamLength <= 0)
                return x / width * length;
            double zoomStart = (double)_zoomStartBytes / streamLength * length;
            double zoomEnd = (double)_zoomEndBytes / streamLength * length;
            // Example: with the 10 to 20 second window above, x 250 on a divisor of 1000 gives 10
            // + 0.25 * 10 = 12.5.
            return zoomStart + (x / width * (zoomEnd - zoomStart));
        }

        /// <summary>
        /// Markers change only in the file itself: web and cloud files, hidden markers and a
        /// missing waveform refuse it with a beep.
        /// </summary>
        private bool CanEditMarkers()
        {
            // The checks run in order and the first refusal returns; the hidden-markers case only
            // shows a message, while the others also beep.
            if (bDisableMarkers || mnuDisableMarkers.IsChecked)
            {
                SetMark("Not Allowed When Hide Markers is ON");
                return false;
            }
            SelectedRow sel = GetFileInfo();
            if (sel == null || string.IsNullOrEmpty(sel.sSourceFilename) || MyWaveForm.Instance.ChannelLength <= 0)
            {
                System.Media.SystemSounds.Beep.Play();
                return false;
            }
            // The "http" prefix catches https paths too.
            if (sel.sFullPath.StartsWith("http") || isLocalCloud)
            {
                System.Media.SystemSounds.Beep.Play();
                SetMark("Not Allowed for HTTP Files!");
                return false;
            }
            if (IsReversed || IsExtracted)
            {
                System.Media.SystemSounds.Beep.Play();
                SetMark("Not Allowed on a Preview!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds a cue marker at the play position (the paused position when not playing), to the
        /// waveform and to the marker list.
        /// </summary>
        public void AddCueMarker()
        {
            if (!CanEditMarkers())
                return;
            // When playing, the live position is read from the mixer; otherwise the paused byte
            // position is used.
            long bytePos = _SoundPlayer._PausePos;
            if (_SoundPlayer.IsPlaying)
                bytePos = Un4seen.Bass.AddOn.Mix.BassMix.BASS_Mixer_ChannelGetPosition(_SoundPlayer.Streams[0]);
            double sec;
            // With an open stream BASS converts bytes to seconds; otherwise the bytes are scaled
            // by streamLength to ChannelLength, and with no known length the time is 0.
            if (_SoundPlayer.Streams[0] != 0)
                sec = Bass.BASS_ChannelBytes2Seconds(_SoundPlayer.Streams[0], bytePos);
            else
                sec = streamLength > 0 ? (double)bytePos / streamLength * MyWaveForm.Instance.ChannelLength : 0;
            // A time outside the sound puts the marker at 0.
            if (sec < 0 || sec > MyWaveForm.Instance.ChannelLength)
                sec = 0;

            // The marker list stores the full-width x, while the grid control takes the zoom-aware
            // x, so the new marker lines up with a zoomed view.
            int identifier = windowMarkers.AddCue(MarkerXOfSeconds(sec, true));
            AddCue(identifier, MarkerXOfSeconds(sec, false));
            // Clearing keeps RestoreOrgMarkers from taking the new marker off again.
            addControls.Clear();
            windowMarkers.Refresh();
            windowMarkers.ResizingMarkersContent();
            SetMark("Marker Added!");
        }

        /// <summary>
        /// Turns the yellow range into a playback region (key M while a range is shown).
        /// </summary>
        public void AddPlaybackRegion()
        {
            if (!AddRangeMarker(false))
                return;
            SetMark("Region Added!");
        }

        /// <summary>
        /// Turns the yellow range into a loop region (Ctrl+M).
        /// </summary>
        public void AddLoopPoint()
        {
            // Loops are refused without a message in the Lite edition and on tab 3.
            if (IsLite || TabState == 3)
                return;
            if (!AddRangeMarker(true))
                return;
            SetMark("Loop Added!");
        }

        /// <summary>
        /// The range from _zoomStartSec to _zoomEndSec becomes a region or loop pair on the
        /// waveform and a row of the marker list, written to the file when auto-write is on.
        /// </summary>
        private bool AddRangeMarker(bool loop)
        {
            if (!CanEditMarkers())
                return false;
            // A range needs both yellow markers visible, a start of 0 or more and an end after the
            // start.
            if (mrkInYellow.Visibility != Visibility.Visible || _zoomStartSec < 0 || _zoomEndSec <= _zoomStartSec)
            {
                System.Media.SystemSounds.Beep.Play();
                SetMark("Mark a Range First!");
                return false;
            }
            // Regions and loops are placed on the full width; while zoomed DrawMarkers hides them.
            double s = MarkerXOfSeconds(_zoomStartSec, true);
            double e = MarkerXOfSeconds(_zoomEndSec, true);
            // The list row is created first, and its identifier ties the new grid pair to that
            // row.
            int identifier = loop ? windowMarkers.AddLoopRegion() : windowMarkers.AddPlayback();
            if (loop)
                AddLoopRegion(identifier, s, e);
            else
                AddPlayback(identifier, s, e);
            // Keeps RestoreOrgMarkers from undoing the new pair.
            addControls.Clear();

            mrkInYellow.Visibility = Visibility.Hidden;
            mrkOutYellow.Visibility = Visibility.Hidden;
            windowMarkers.Refresh();
            windowMarkers.ResizingMarkersContent();
            // While zoomed, this redraw hides the new pair, because DrawCueMarker1 shows regions
            // and loops only on the full width.
            if (_zoomed)
                DrawMarkers(false);
            if (chkAutoWriteMarkers.IsChecked == true)
                windowMarkers.SaveMarkerData(null);
            return true;
        }

        /// <summary>
        /// Hides every marker of the waveform: the file's cue, region and loop markers are taken
        /// off (with the marker list), and the range, loop, sync and trigger markers hidden.
        /// </summary>
        public void HideMarkers()
        {
            // ClearCueMarker also empties the marker list, so the markers are gone rather than
            // hidden, and only DrawMarkers(true) brings them back.
            ClearCueMarker();
            lstCueMarker.Clear();
            mrkIn.Visibility = Visibility.Hidden;
            mrkOut.Visibility = Visibility.Hidden;
            mrkInYellow.Visibility = Visibility.Hidden;
            mrkOutYellow.Visibility = Visibility.Hidden;
            mrkLoopIn.Visibility = Visibility.Hidden;
            mrkLoopOut.Visibility = Visibility.Hidden;
            mrkSync.Visibility = Visibility.Hidden;
            syncBar.Visibility = Visibility.Hidden;
            delBtn.Visibility = Visibility.Hidden;
            mrkTrigger.Visibility = Visibility.Hidden;
            mrkStart.Visibility = Visibility.Hidden;
            mrkEnd.Visibility = Visibility.Hidden;
            selectionBox.Visibility = Visibility.Collapsed;
            selectionHighlight.Visibility = Visibility.Collapsed;
            selectionRange.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Puts the markers on the waveform shown. With bRebuild they are made anew from the
        /// file's cue list (and the marker list refilled); otherwise the existing ones are moved
        /// to the zoom window.
        /// </summary>
        public void DrawMarkers(bool bRebuild)
        {
            if (bDisableMarkers || mnuDisableMarkers.IsChecked)
                return;
            // Outside a zoom the window is the whole sound, 0 to TotalSampleCount; inside it the
            // stored frame range is used.
            int chans = MyWaveForm.Instance.ChannelNumber;
            long start = _zoomed ? _frameStart : 0;
            long end = _zoomed ? _frameEnd : MyWaveForm.Instance.TotalSampleCount;
            if (bRebuild)
            {
                // Rebuilding clears the grid and the list first so no marker is drawn twice,
                // builds from the whole cue list, and then collects the cue controls it made.
                ClearCueMarker();
                lstCueMarker.Clear();
                DrawCueMarker(0, 0, 0, chans);
                for (int i = windowMarkers.nBaseObjCnt; i < grdWaveform.Children.Count; i++)
                {
                    CueMarker cm = grdWaveform.Children[i] as CueMarker;
                    if (cm != null)
                        lstCueMarker.Add(cm);
                }
                windowMarkers.DisplayMarkers();
            }
            // An unzoomed rebuild already placed everything on the full width, so the
            // repositioning pass runs only when zoomed or when not rebuilding.
            if (_zoomed || !bRebuild)
                DrawCueMarker1(0, start, end, chans);
            // The sync point is drawn on the full width only.
            if (_zoomed)
            {
                mrkSync.Visibility = Visibility.Hidden;
                syncBar.Visibility = Visibility.Hidden;
                delBtn.Visibility = Visibility.Hidden;
            }
            else
            {
                DrawSyncPoint();
            }
        }

        /// <summary>
        /// Moves the pressed cue marker to x and gives its row the new time.
        /// </summary>
        public void MoveCueMarker(int x)
        {
            // Only the first cue marker with its button held moves. A time outside the sound
            // leaves it where it is.
            for (int i = windowMarkers.nBaseObjCnt; i < grdWaveform.Children.Count; i++)
            {
                CueMarker cm = grdWaveform.Children[i] as CueMarker;
                if (cm == null || !cm.bMouseLeftDown)
                    continue;
                double sec = Math.Round(SecondsOfMarkerX(x), 3);
                if (sec < 0 || sec > MyWaveForm.Instance.ChannelLength)
                    return;
                cm.SetPos(x);
                windowMarkers.SetStartTime(cm.identifier, sec);
                // This flag lets the cue marker save the markers on release only after a real
                // move.
                bMrkCueMoved = true;
                return;
            }
        }

        /// <summary>
        /// Makes pos (a frame number) the file's sync point: in the details, the results row and
        /// its database record; 0 removes it.
        /// </summary>
        public void UpdateSyncPoint(long pos, object sender = null)
        {
            SelectedRow sel = GetFileInfo();
            if (sel == null || string.IsNullOrEmpty(sel.sSourceFilename))
                return;
            // A negative frame is treated as 0, which removes the sync point.
            if (pos < 0)
                pos = 0;
            lock (detailsTable)
            {
                foreach (DataRow detailRow in detailsTable.Rows)
                {
                    string field = detailRow["Field"].ToString();
                    // The row may be named either "Sync Point" in any case or "sync_point"; only
                    // the first match is changed.
                    if (string.Equals(field, "Sync Point", StringComparison.OrdinalIgnoreCase) || field == "sync_point")
                    {
                        detailRow["Value"] = pos.ToString();
                        break;
                    }
                }
            }
            // On tab 0 the selected results row also takes the new value, but only when its table
            // has a sync_point column.
            if (TabState == 0 && dataGridResults.SelectedItem is DataRowView rowView && rowView.Row.Table.Columns.Contains("sync_point"))
            {
                rowView.Row["sync_point"] = pos;
            }
            // The catalogue record keeps the sync point the spotting and the results read.
            if (TabState == 0 && sel.id > 0)
            {
                try
                {
                    dbc.UpdateSoundField(sel.id.ToString(), "sync_point", pos.ToString());
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "UpdateSyncPoint: " + ex.Message);
                }
            }
            if (pos == 0)
            {
                mrkSync.Visibility = Visibility.Hidden;
                syncBar.Visibility = Visibility.Hidden;
                delBtn.Visibility = Visibility.Hidden;
                SetMark("Sync Point Removed!");
            }
            else
            {
                SetMark("Sync Point Set!");
            }
        }

        /// <summary>
        /// The other half (subType) of the region pair identifier.
        /// </summary>
        public RegionMarker GetRegionMarkerPair(int identifier, int subType)
        {
            // Returns the first match after nBaseObjCnt, or null when the pair has no such half.
            for (int i = windowMarkers.nBaseObjCnt; i < grdWaveform.Children.Count; i++)
            {
                RegionMarker rm = grdWaveform.Children[i] as RegionMarker;
                if (rm != null && rm.identifier == identifier && rm.markerSubType == subType)
                    return rm;
            }
            return null;
        }

        /// <summary>
        /// The other half (subType) of the loop pair identifier.
        /// </summary>
        public LoopMarker GetLoopMarkerPair(int identifier, int subType)
        {
            // Same search for loop pairs; null when none matches.
            for (int i = windowMarkers.nBaseObjCnt; i < grdWaveform.Children.Count; i++)
            {
                LoopMarker lm = grdWaveform.Children[i] as LoopMarker;
                if (lm != null && lm.identifier == identifier && lm.markerSubType == subType)
                    return lm;
            }
            return null;
        }

        /// <summary>
        /// F8: brings the marker panel up with the markers of the sound shown.
        /// </summary>
        private void menuItemShowMarkerPanel_Click(object sender, RoutedEventArgs e)
        {
            // The marker panel is not shown in the Lite edition.
            if (IsLite)
                return;
            tabMarker.Visibility = Visibility.Visible;
            tabMarker.IsSelected = true;
            windowMarkers.DisplayMarkers();
        }

        /// <summary>
        /// A press on the sync marker starts its drag (Ultra only); Alt-click removes it.
        /// </summary>
        private void mrkSync_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsUltra)
                return;
            // Alt-click hides the sync marker, drops its selection in the marker panel and stores
            // 0 as the sync point, without starting a drag.
            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {
                RemoveMarkers(-1);
                windowMarkers.RemoveSel(-1, true);
                UpdateSyncPoint(0, null);
                e.Handled = true;
                return;
            }
            // The press point serves both as the sync drag origin and as the general click origin.
            // Capturing the mouse on the grid sends the move and release events there even when
            // the pointer leaves the marker.
            mrkSyncMouseDown = true;
            mouseDown = false;
            syncClkDownPos = Convert.ToInt32(e.GetPosition(grdWaveform).X);
            clkDown = syncClkDownPos;
            grdWaveform.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// The release ends up in grdWaveform_MouseLeftButtonUp, which moves the sync point.
        /// </summary>
        private void mrkSync_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Forwards the release to the grid handler only when this marker started the drag.
            if (!mrkSyncMouseDown)
                return;
            grdWaveform_MouseLeftButtonUp(grdWaveform, e);
            e.Handled = true;
        }

        /// <summary>
        /// Shows the bar and delete button while the pointer is over a visible sync marker.
        /// </summary>
        private void mrkSync_MouseEnter(object sender, MouseEventArgs e)
        {
            if (mrkSync.Visibility != Visibility.Visible)
                return;
            syncBar.Visibility = Visibility.Visible;
            delBtn.Visibility = Visibility.Visible;
            grdWaveform.Cursor = System.Windows.Input.Cursors.Hand;
        }

        private void mrkSync_MouseLeave(object sender, MouseEventArgs e)
        {
            // The bar and button stay visible while the marker is being dragged; either way the
            // cursor goes back to the cross.
            if (!mrkSyncMouseDown)
            {
                syncBar.Visibility = Visibility.Hidden;
                delBtn.Visibility = Visibility.Hidden;
            }
            grdWaveform.Cursor = System.Windows.Input.Cursors.Cross;
        }

        #endregion
    }
}
