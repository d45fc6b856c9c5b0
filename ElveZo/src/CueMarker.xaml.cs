/*
 * A cue marker on the waveform grid that can be pressed, hovered and deleted. SetPos records a
 * pixel position and places the control by its left margin. A left press stores the press x, in
 * grdWaveform coordinates, both here and in WindowMain.self.mrkCueClkDownPos, which is reset to 0
 * on release. mrkCue_MouseUp turns the position into time, saves the marker data if auto-write is
 * on and the cue was moved, and reselects the marker in the list by identifier. Hover handlers
 * show the dotted line and call SetOpecity to show or hide the bar and delete button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace ElveZo
{
	public partial class CueMarker : UserControl
	{
		/// <summary>
		/// Unshifted pixel x from SetPos; mrkCue_MouseUp turns it into time.
		/// </summary>
		public double cueMarkerPos = 0;
		public bool bMouseLeftDown = false;
		public double clkdownPos = 0;
		public int markerType = 0;
		public int markerSubType = 0;
		/// <summary>
		/// Key by which the main window and the marker list select and remove this marker.
		/// </summary>
		public int identifier = 0;
		public int act = 0;
		/// <summary>
		/// Keeps the name as given; the label may show a changed copy.
		/// </summary>
		private string markerName = "";

		public CueMarker()
		{
			InitializeComponent();
		}

		public void SetHeight(double height)
		{
			this.Height = height;

		}

		//set lalbe name
		public void SetLableName(string strName)
		{
			markerName = strName;
			// Only the first underscore is doubled, e.g. "A_B" becomes "A__B" and "A_B_C" becomes
			// "A__B_C"; in WPF access text "__" shows as one literal underscore.
			int n = strName.IndexOf("_");
			if (n >= 0)
			{
				strName = strName.Insert(n, "_");
			}
			mrkCueTrigger.Content = strName;           
		}

		public void SetToolTip(string strTooltip)
		{
			cueImg.ToolTip = strTooltip;
				 
        }

		public void setColor()
		{
		}

		public void SetPos(double pos)
		{
			cueMarkerPos = pos;
			// The left edge sits 6 pixels left of pos, e.g. pos 100 gives a margin of 94.
			Margin = new Thickness(pos - 6, 0, 0, 0);
		}

		private void mrkCue_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			bMouseLeftDown = true;
			Point pp = e.GetPosition(WindowMain.self.grdWaveform);
			// Convert.ToInt32 rounds to the nearest whole pixel, with halves going to even, so
			// 120.5 becomes 120.
			clkdownPos = Convert.ToInt32(pp.X);
			WindowMain.self.mrkCueClkDownPos = clkdownPos;
			// Pressing hides the bar and delete button; MouseLeave leaves them as they are while
			// the button is down.
			SetOpecity(false);
		}

		private void mrkCue_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			bMouseLeftDown = false;
			WindowMain.self.mrkCueClkDownPos = 0;
		}

		public void mrkCue_MouseUp()
		{
			double msec = 0;
			//if there's no zooming....
			if (!WindowMain.self._zoomed)
			{
				// Fraction of the timeline width minus one, times the channel length, e.g. pos 500
				// on width 1001 with length 120 gives 60.
				msec = (cueMarkerPos / (WindowMain.self.waveformTimeline.ActualWidth - 1)) * MyWaveForm.Instance.ChannelLength;
			}
			else //zoomed in
			{
				// The same fraction is mapped into the zoom window, e.g. fraction 0.5 with zoom 10
				// to 20 gives 15.
				msec = (((cueMarkerPos / (WindowMain.self.waveformTimeline.ActualWidth - 1)) *
					(WindowMain.self._zoomEndSec - WindowMain.self._zoomStartSec)) + WindowMain.self._zoomStartSec);
			}
			msec = Math.Round(msec, 3);

			if ((bool)WindowMain.self.chkAutoWriteMarkers.IsChecked && WindowMain.self.bMrkCueMoved == true)
			{
				WindowMain.self.windowMarkers.SaveMarkerData(null);
			}

			WindowMain.self.dgdMarker.UnselectAll();

			// Selection is queued on the dispatcher so it runs after this call returns and after
			// UnselectAll.
			Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				WindowMain.self.windowMarkers.SelectMarker(identifier);
			}));
			
			WindowMain.self.SnapFocus();

		}

		private void mrkCue_MouseMove(object sender, MouseEventArgs e)
		{
		}

		private void mrkCue_MouseEnter(object sender, MouseEventArgs e)
		{
			DotLine1.Visibility = Visibility.Visible;
			SetOpecity(true);
		}

		private void mrkCue_MouseLeave(object sender, MouseEventArgs e)
		{
			DotLine1.Visibility = Visibility.Collapsed;
			if (bMouseLeftDown == false)
			{
				SetOpecity(false);
			}
		}

		private void mrkCueBar_MouseEnter(object sender, MouseEventArgs e)
		{
			SetOpecity(true);
		}

		private void mrkCueBar_MouseLeave(object sender, MouseEventArgs e)
		{
			SetOpecity(false);
		}

		/// <summary>
		/// True shows the bar at 0.5 opacity with the delete button and lets the bar take mouse
		/// input. False hides both and turns hit testing off, but leaves the opacity unchanged.
		/// Hidden keeps their layout space.
		/// </summary>
		public void SetOpecity(bool bStress)
		{
			if (bStress)
			{
				cueBar.Visibility = Visibility.Visible;
				delBtn.Visibility = Visibility.Visible;
				cueBar.Opacity = 0.5;
				cueBar.IsHitTestVisible = true;
			}
			else
			{
				cueBar.Visibility = Visibility.Hidden;
				delBtn.Visibility = Visibility.Hidden;
				cueBar.IsHitTestVisible = false;
			}
		}

		private void mrkCueDel_Click(object sender, RoutedEventArgs e)
		{
			// Removes the marker by identifier from the waveform and from the marker list.
			WindowMain.self.RemoveMarkers(identifier);
			WindowMain.self.windowMarkers.RemoveSel(identifier, true);
		}
	}
}
