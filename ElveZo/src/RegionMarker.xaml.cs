/*
 * Draws one end of a named waveform region and keeps it linked to its opposite end. Each marker is
 * built as a left (sub-type 0) or right (sub-type 1) trigger. GetPair finds the partner by
 * scanning the waveform grid for the opposite sub-type with the same identifier, and most methods
 * go through it. Only the left marker's bar is shown, and SetPos keeps its width equal to the
 * pixel gap between the two ends. Mouse handlers show WindowMain's shared selection overlay while
 * the button is held, and change bar opacity and the delete button on hover. On release or click
 * they pass the region's identifier to the marker list for selection, saving or removal.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ElveZo
{
    public partial class RegionMarker : UserControl
    {
        /// <summary>
        /// Requested horizontal position in pixels, kept unrounded. Margin.Left holds the truncated
        /// copy used for drawing and bar widths, while mrkRgn_MouseUp converts this value to time.
        /// </summary>
        public double rgnMarkerPos;
        /// <summary>
        /// True between a left button press and release on the marker. MouseLeave reads it so the
        /// bar keeps its dimmed state while the button is held.
        /// </summary>
        public bool bMouseLeftDown = false;
        /// <summary>
        /// X of the press relative to the waveform grid, rounded to a whole pixel by
        /// Convert.ToInt32 with banker's rounding, so 12.5 becomes 12.
        /// </summary>
        public double clkdownPos;

        public int markerType;
        public int markerSubType;  // 0 : Left Trigger,  1 : Right Trigger
        /// <summary>
        /// Shared by both ends of one region. GetPair matches on it, and the marker list selects
        /// and removes by it.
        /// </summary>
        public int identifier;     // id
        public int act;            // 1 : LEFT, 2 : RIGHT

        /// <summary>
        /// Set by a press on the bar; dragPos is that press's X relative to the waveform grid.
        /// </summary>
        public bool bMouseDownForDrag = false;
        public double dragPos;

        /// <summary>
        /// Any sub-type other than 0 builds a right trigger. The bar starts at zero width in both
        /// cases, and SetPos widens it once a pair exists.
        /// </summary>
        public RegionMarker(int subType)
        {
            InitializeComponent();

            this.markerSubType = subType;

            if (this.markerSubType == 0)
            {
                BitmapImage bimage = new BitmapImage(new Uri("/Images/Markers/GALBENO-MarkerPurpleLeft.png", UriKind.Relative));
                this.regionImg.Source = bimage;

                this.regionImg.Margin = new Thickness(0, 6, 0, 0);
                this.regionBar.Visibility = Visibility.Visible;
                this.regionBar.Width = 0;
            }
            else
            {
                BitmapImage bimageRight = new BitmapImage(new Uri("/Images/Markers/GALBENO-MarkerPurpleRight.png", UriKind.Relative));
                this.regionImg.Source = bimageRight;

                // The right image is shifted 10 pixels left so it sits before its anchor point.
                // Its bar stays hidden because the left marker draws the span.
                this.regionImg.Margin = new Thickness(-10, 6, 0, 0);
                this.regionBar.Visibility = Visibility.Hidden;
                this.regionBar.Width = 0;

                this.DotLine.Margin = new Thickness(-1, 22.8, 0, 10.2);
                this.DotLine1.Margin = new Thickness(-2, 22.8, 0, 10.2);
            }
        }

        public void SetHeight(double height)
        {
            this.Height = height;
        }

        /// <summary>
        /// WPF label content treats an underscore as an access-key prefix, so doubling it shows a
        /// literal underscore. Only the first one is doubled, so "Intro_1" becomes "Intro__1".
        /// </summary>
        public void SetLableName(string strName)
        {
            int nIdx = strName.IndexOf("_");
            if (nIdx >= 0)
            {
                strName = strName.Insert(nIdx, "_");
            }
            this.mrkRgnTrigger.Content = strName;
        }

        public void SetToolTip(string strTooltip)
        {
            this.regionImg.ToolTip = strTooltip;
        }

        /// <summary>
        /// The bar always belongs to the left marker, so both branches write the same width: the
        /// gap between the two truncated margins. For example, left at 40.9 (margin 40) and right
        /// at 100 give a bar 60 wide. Without a pair, only this marker moves.
        /// </summary>
        public void SetPos(double pos, bool bMouseMove = false)
        {
            this.rgnMarkerPos = pos;
            this.Margin = new Thickness((int)pos, 0, 0, 0);  // With integer snap it appears marker is on the top of waveform image

            if (this.markerSubType == 1)
            {
                RegionMarker region = GetPair();
                if (region != null)
                {
                    region.regionBar.Width = Math.Abs(this.Margin.Left - region.Margin.Left);
                }
            }
            else
            {
                RegionMarker region = GetPair();
                if (region != null)
                {
                    this.regionBar.Width = Math.Abs(region.Margin.Left - this.Margin.Left);
                }
            }
        }

        /// <summary>
        /// Spans WindowMain's shared selection rectangles from the left end to the right end,
        /// whichever end this is. Nothing changes when no pair is found.
        /// </summary>
        public void ShowRegion()
        {
            // Show waveform region
            RegionMarker region = GetPair();

            if (region != null)
            {
                WindowMain.self.selectionHighlight.Visibility = Visibility.Visible;
                WindowMain.self.selectionRange.Visibility = Visibility.Visible;

                WindowMain.self.selectionRange.Opacity = 0.2;

                double leftPos = 0, rightPos = 0;
                if (this.markerSubType == 0)
                {
                    leftPos = this.Margin.Left;
                    rightPos = region.Margin.Left;
                }
                else
                {
                    leftPos = region.Margin.Left;
                    rightPos = this.Margin.Left;
                }

                Canvas.SetLeft(WindowMain.self.selectionRange, leftPos);
                Canvas.SetTop(WindowMain.self.selectionRange, 25);

                Canvas.SetLeft(WindowMain.self.selectionHighlight, leftPos);
                Canvas.SetTop(WindowMain.self.selectionHighlight, 25);
                
                // Clamped at zero because the ends can cross while dragging. Left at 120 and right
                // at 100 give width 0 instead of a negative size, which WPF rejects.
                WindowMain.self.selectionRange.Width = Math.Max(0, rightPos - leftPos);
                // With the top at 25, this puts the bottom edge 5 pixels above the grid's bottom.
                WindowMain.self.selectionRange.Height = WindowMain.self.grdWaveform.ActualHeight - 30;

                WindowMain.self.selectionHighlight.Width = Math.Max(0, rightPos - leftPos);
                WindowMain.self.selectionHighlight.Height = WindowMain.self.grdWaveform.ActualHeight - 30;
            }
        }

        /// <summary>
        /// Collapses the shared overlay regardless of which marker showed it.
        /// </summary>
        public void HideRegion()
        {
            // Hide waveform region
            WindowMain.self.selectionRange.Visibility = Visibility.Collapsed;
            WindowMain.self.selectionHighlight.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Highlights the region's bar at 0.5 opacity or dims it at 0.2, and shows or hides its
        /// delete button. Both belong to the left marker, so a right marker acts on its pair. Does
        /// nothing without a pair.
        /// </summary>
        public void SetOpecity(bool bStress)
        {
            RegionMarker region = GetPair();
            if (region != null)
            {
                if (bStress)
                {
                    if (this.markerSubType == 1)
                        region.regionBar.Opacity = 0.5;
                    else
                        this.regionBar.Opacity = 0.5;

                    if (this.markerSubType == 0)
                    {
                        this.delBtn.Visibility = Visibility.Visible;
                        // Places the button two image widths in from the bar's right end: a
                        // 100-wide bar with a 10-wide image puts it at 80. ActualWidth reflects
                        // the last layout pass.
                        this.delBtn.Margin = new Thickness(regionBar.ActualWidth - regionImg.ActualWidth * 2, 5.5, 0, 0);
                    }
                    else
                    {
                        region.delBtn.Visibility = Visibility.Visible;
                        region.delBtn.Margin = new Thickness(region.regionBar.ActualWidth - region.regionImg.ActualWidth * 2, 5.5, 0, 0);
                    }
                }
                else
                {
                    if (this.markerSubType == 1)
                        region.regionBar.Opacity = 0.2;
                    else
                        this.regionBar.Opacity = 0.2;

                    if (this.markerSubType == 0)
                        this.delBtn.Visibility = Visibility.Hidden;
                    else
                        region.delBtn.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Repeats the button placement from SetOpecity without touching visibility. For a right
        /// marker, it relies on GetPair finding the left end.
        /// </summary>
        public void SetDelImgMargin()
        {
            RegionMarker region = GetPair();

            if (this.markerSubType == 0)
            {
                this.delBtn.Margin = new Thickness(regionBar.ActualWidth - regionImg.ActualWidth * 2, 5.5, 0, 0);
            }
            else
            {
                region.delBtn.Margin = new Thickness(region.regionBar.ActualWidth - region.regionImg.ActualWidth * 2, 5.5, 0, 0);
            }
        }

        /// <summary>
        /// A press shows the selection overlay and dims the bar. bMouseLeftDown keeps MouseLeave
        /// from changing opacity until release.
        /// </summary>
        private void mrkRgn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            bMouseLeftDown = true;

            System.Windows.Point pt = e.GetPosition(WindowMain.self.grdWaveform);
            clkdownPos = Convert.ToInt32(pt.X);

            ShowRegion();
            SetOpecity(false);
        }

        private void mrkRgn_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            bMouseLeftDown = false;

            HideRegion();
        }

        /// <summary>
        /// Called from outside this control when a drag ends. Each position converts to time as pos
        /// / (timeline width - 1) * ChannelLength, rounded to 3 decimals; with width 1001, pos 500
        /// and ChannelLength 10, that is 5.0. Both branches leave startTime as the left end's time
        /// and length as right minus left.
        /// </summary>
        public void mrkRgn_MouseUp()             // mouse drag up
        {
            try 
            {
                double length = 0;
                double startTime = 0;
                if (this.markerSubType == 0)
                {
                    startTime = rgnMarkerPos / (WindowMain.self.waveformTimeline.ActualWidth - 1) * MyWaveForm.Instance.ChannelLength;
                    startTime = Math.Round(startTime, 3);

                    // If no pair exists, pairMarker is null and the next line throws. The empty
                    // catch then ends the method before any save or selection.
                    RegionMarker pairMarker = GetPair();
                    double endTime = pairMarker.rgnMarkerPos / (WindowMain.self.waveformTimeline.ActualWidth - 1) * MyWaveForm.Instance.ChannelLength;
                    endTime = Math.Round(endTime, 3);

                    length = (endTime - startTime);
                }
                else
                {
                    startTime = rgnMarkerPos / (WindowMain.self.waveformTimeline.ActualWidth - 1) * MyWaveForm.Instance.ChannelLength;
                    startTime = Math.Round(startTime, 3);

                    RegionMarker pairMarker = GetPair();
                    double endTime = pairMarker.rgnMarkerPos / (WindowMain.self.waveformTimeline.ActualWidth - 1) * MyWaveForm.Instance.ChannelLength;
                    endTime = Math.Round(endTime, 3);

                    length = (startTime - endTime);
                    startTime = endTime;
                }

                if (WindowMain.self.chkAutoWriteMarkers.IsChecked.Value)
                {
                    WindowMain.self.windowMarkers.SaveMarkerData(null);
                }

                WindowMain.self.dgdMarker.UnselectAll();
                // Selection is queued on the dispatcher, so it runs after this handler returns and
                // after the UnselectAll above.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    WindowMain.self.windowMarkers.SelectMarker(this.identifier);
                }));

                WindowMain.self.SnapFocus();
            }
            catch {}
        }

        /// <summary>
        /// Shows the dotted guide lines on both ends and highlights the bar. Any exception is
        /// swallowed.
        /// </summary>
        private void mrkRgn_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                this.DotLine1.Visibility = Visibility.Visible;
                RegionMarker region = GetPair();
                if (region != null)
                {
                    region.DotLine1.Visibility = Visibility.Visible;
                }

                SetOpecity(true);
            }
            catch {}
        }

        private void mrkRgn_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                this.DotLine1.Visibility = Visibility.Collapsed;
                RegionMarker region = GetPair();
                // Without a pair, this line throws and the catch skips the opacity reset below.
                region.DotLine1.Visibility = Visibility.Collapsed;

                if (!bMouseLeftDown)
                    SetOpecity(false);
            }
            catch {}
        }

        private void mrkRgnBar_MouseEnter(object sender, MouseEventArgs e)
        {
            SetOpecity(true);
        }

        private void mrkRgnBar_MouseLeave(object sender, MouseEventArgs e)
        {
            SetOpecity(false);
        }

        /// <summary>
        /// Scans children from index nBaseObjCnt onward. Returns the first RegionMarker with the
        /// opposite sub-type (0 with 1) and the same identifier, or null. A marker of any other
        /// sub-type matches nothing.
        /// </summary>
        public RegionMarker GetPair()
        {
            RegionMarker region = null;
            for (int i = WindowMain.self.windowMarkers.nBaseObjCnt; i < WindowMain.self.grdWaveform.Children.Count; i++)
            {
                object unkObj = (object)WindowMain.self.grdWaveform.Children[i];

                RegionMarker rgnObj = unkObj as RegionMarker;
                if (rgnObj != null)
                {
                    if ((this.markerSubType == 0 && rgnObj.markerSubType == 1) ||
                        (this.markerSubType == 1 && rgnObj.markerSubType == 0))
                    {
                        if (this.identifier == rgnObj.identifier)
                        {
                            region = rgnObj;
                            break;
                        }
                    }
                }
            }

            return region;
        }

        /// <summary>
        /// Records where a drag of the whole bar starts.
        /// </summary>
        private void mrkRgnBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            bMouseDownForDrag = true;
            System.Windows.Point pt = e.GetPosition(WindowMain.self.grdWaveform);
            dragPos = pt.X;

            e.Handled = true;    // If this mouse down event is piped upwards to WindowMain.cs, another region will be created.
        }

        /// <summary>
        /// Releasing on the bar selects this region in the marker list after clearing the grid's
        /// previous selection. Unlike mrkRgn_MouseUp, it neither saves nor defers the selection.
        /// </summary>
        private void mrkRgnBar_MouseUp(object sender, MouseButtonEventArgs e)
        {
            WindowMain.self.dgdMarker.UnselectAll();
            WindowMain.self.windowMarkers.SelectMarker(this.identifier);
            WindowMain.self.SnapFocus();
        }

        /// <summary>
        /// Removes the region's markers from the window, then its entry from the marker list, both
        /// by identifier.
        /// </summary>
        private void mrkRgnDel_Click(object sender, RoutedEventArgs e)
        {
            WindowMain.self.RemoveMarkers(this.identifier);
            WindowMain.self.windowMarkers.RemoveSel(this.identifier, true);
        }
    }
}
