/*
 * A pair of loop markers, subtype 0 for start and any other subtype for end, linked by a shared
 * identifier. GetPair finds the partner by scanning the waveform grid's children. Only the start
 * marker shows loopBar, and that bar is resized to span the gap to the end marker whenever either
 * one moves. Pressing either marker draws the main window's selection region between the two.
 * Hovering shows both dotted lines and stresses the start's bar and delete button. mrkLoop_MouseUp
 * converts both positions into a start time and a length, saves if auto-write is on, and reselects
 * the marker in the list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ElveZo
{
	/// <summary>
	/// SFX Looping시작, 끝 포인트  UserControl
	/// 2020.11.06
	/// </summary>
	public partial class LoopMarker : UserControl
	{
		public double loopMarkerPos = 0;
		/// <summary>
		/// True from left press to release; it keeps the bar stressed when the pointer leaves.
		/// </summary>
		public bool bMouseLeftDown = false;
		public double clkdownPos = 0;
		public int markerType = 0;
		public int markerSubType = 0;
		public int identifier = 0;
		public int act = 0;
		int type;
		/// <summary>
		/// Set with dragPos when the bar itself is pressed, giving the x in grdWaveform
		/// coordinates.
		/// </summary>
		public bool bMouseDownForDrag = false;
		public double dragPos = 0;
		private Point mouseDownPos;

		/// <summary>
		/// Subtype 0 gets the left image and a visible zero-width bar. Any other value gets the
		/// right image, a hidden bar and shifted dotted lines.
		/// </summary>
		public LoopMarker(int subType)
		{
			InitializeComponent();

			markerSubType = subType;

			if (markerSubType == 0)
			{
				BitmapImage bimgInit = new BitmapImage(new Uri("/Images/Markers/BH-MarkerBlueLeft.png", UriKind.Relative));
				loopImg.Source = bimgInit;
				loopImg.Margin = new Thickness(0, 6, 0, 0);

				loopBar.Visibility = Visibility.Visible;
				loopBar.Width = 0;
			}
			else
			{
				BitmapImage bimgInit = new BitmapImage(new Uri("/Images/Markers/BH-MarkerBlueRight.png", UriKind.Relative));
				loopImg.Source = bimgInit;
				loopImg.Margin = new Thickness(-10, 6, 0, 0);

				loopBar.Visibility = Visibility.Hidden;
				loopBar.Width = 0;
				DotLine.Margin = new Thickness(-1, 22.8, 0, 10.2);
				DotLine1.Margin = new Thickness(-2, 22.8, 0, 10.2);

			}
		}

		public void SetHeight(double height)
		{
			this.Height = height;
		}
		//set lalbe name
		public void SetLableName(string strName)
		{
			int n = strName.IndexOf("_");
			if (n >= 0)
			{
				strName = strName.Insert(n, "_");
			}
			mrkLoopTrigger.Content = strName;
		}

		public void SetToolTip(string strTooltip)
		{
			loopImg.ToolTip = strTooltip; 
		}

		public void setColor()
		{
		}
		public void SetPos(double pos, bool bMouseMove = false)
		{
			loopMarkerPos = pos;
			// The cast truncates, e.g. pos 100.7 gives a margin of 100, while loopMarkerPos keeps
			// 100.7.
			Margin = new Thickness((int)pos, 0, 0, 0);
			LoopMarker lms = GetPair();
			if (lms != null)
			{
				// The bar always belongs to the start marker, so whichever marker moves resizes
				// the start's bar, e.g. start 100 and end 250 give 150. Math.Abs keeps the width
				// positive if the order is reversed.
				if (markerSubType == 1)
				{
					lms.loopBar.Width = Math.Abs(Margin.Left - lms.Margin.Left);
				}
				else
				{
					loopBar.Width = Math.Abs(lms.Margin.Left - Margin.Left);
				}
			}
		}

		/// <summary>
		/// Does nothing without a pair. The start's margin is the left edge, and the width is
		/// clamped to 0 when the end lies before the start. The region sits 25 down and is the grid
		/// height minus 30 tall.
		/// </summary>
		public void ShowRegion()
		{
			LoopMarker lms = GetPair();
			if (lms != null)
			{
				WindowMain.self.selectionHighlight.Visibility = Visibility.Visible;
				WindowMain.self.selectionRange.Visibility = Visibility.Visible;
				WindowMain.self.selectionRange.Opacity = 0.2;
				double nEnd = 0;
				double nStart = 0;
				if (markerSubType == 0)
				{
					nStart = Margin.Left;
					nEnd = lms.Margin.Left;
				}
				else
				{
					nStart = lms.Margin.Left;
					nEnd = Margin.Left;
				}
				Canvas.SetLeft(WindowMain.self.selectionRange, nStart);
				Canvas.SetTop(WindowMain.self.selectionRange, 25.0);
				Canvas.SetLeft(WindowMain.self.selectionHighlight, nStart);
				Canvas.SetTop(WindowMain.self.selectionHighlight, 25.0);
				WindowMain.self.selectionRange.Width = Math.Max(0, nEnd - nStart);
				WindowMain.self.selectionRange.Height = WindowMain.self.grdWaveform.ActualHeight - 30;
				WindowMain.self.selectionHighlight.Width = Math.Max(0, nEnd - nStart);
				WindowMain.self.selectionHighlight.Height = WindowMain.self.grdWaveform.ActualHeight - 30;
			}

		}
		public void HideRegion()
		{
			WindowMain.self.selectionRange.Visibility = Visibility.Collapsed;
			WindowMain.self.selectionHighlight.Visibility = Visibility.Collapsed;
		}
		/// <summary>
		/// Always acts on the start marker's bar and button, whichever marker is hovered. Stressed
		/// gives 0.5 opacity and a button at bar width minus twice the image width, e.g. 200 − 2×12
		/// = 176. Unstressed gives 0.2 opacity and a hidden button. Does nothing without a pair.
		/// </summary>
		public void SetOpecity(bool bStress)
		{
			LoopMarker lms = GetPair();
			if (lms != null )	
			{
				if (bStress == true)
				{
					if (markerSubType == 1)
					{
						lms.loopBar.Opacity = 0.5;
					}
					else
					{
						loopBar.Opacity = 0.5;
					}
					if (markerSubType == 0)
					{
						delBtn.Visibility = Visibility.Visible;
						delBtn.Margin = new Thickness(loopBar.ActualWidth - (loopImg.ActualWidth * 2), 5.5, 0, 0);
					}
					else
					{
						lms.delBtn.Visibility = Visibility.Visible;
						lms.delBtn.Margin = new Thickness(lms.loopBar.ActualWidth - (lms.loopImg.ActualWidth * 2), 5.5, 0, 0);
					}
				}
				else
				{
					if (markerSubType == 1)
					{
						lms.loopBar.Opacity = 0.2;
					}
					else
					{
						loopBar.Opacity = 0.2;
					}
					if (markerSubType == 0)
					{
						delBtn.Visibility = Visibility.Hidden;
					}
					else
					{
						lms.delBtn.Visibility = Visibility.Hidden;
					}
				}
			}
		}

		/// <summary>
		/// Repositions the start marker's delete button in the same way as SetOpecity, without
		/// changing its visibility.
		/// </summary>
		public void SetDelImgMargin()
		{
			LoopMarker lms = GetPair();
			if (markerSubType == 0)
			{
				delBtn.Margin = new Thickness(loopBar.ActualWidth - (loopImg.ActualWidth * 2), 5.5, 0, 0);
			}
			else
			{
				lms.delBtn.Margin = new Thickness(lms.loopBar.ActualWidth - (lms.loopImg.ActualWidth * 2), 5.5, 0, 0);
			}
		}


		private void mrkLoop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			bMouseLeftDown = true;
			Point pp = e.GetPosition(WindowMain.self.grdWaveform);
			clkdownPos = Convert.ToInt32(pp.X);
			// The region is shown while pressed and hidden again on left button up.
			ShowRegion();
			SetOpecity(false);

		}

		private void mrkLoop_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			bMouseLeftDown = false;
			HideRegion();
		}

		/// <summary>
		/// Both branches end with msec as the start time and msecMrkCueEnd as end minus start. For
		/// example, with width 1001 and channel length 100, start pos 200 gives 20 and end pos 500
		/// gives 50, so the length is 30. The end branch swaps msec to the start time.
		/// </summary>
		public void mrkLoop_MouseUp()
		{
			double msec = 0;
			double msecMrkCueEnd = 0;
			if (markerSubType == 0)
			{
				//get start pos
				msec = (loopMarkerPos / (WindowMain.self.waveformTimeline.ActualWidth - 1)) * MyWaveForm.Instance.ChannelLength;
				msec = Math.Round(msec, 3);

				//get end pos
				LoopMarker lms = GetPair();
				msecMrkCueEnd = (lms.loopMarkerPos / (WindowMain.self.waveformTimeline.ActualWidth - 1)) * MyWaveForm.Instance.ChannelLength;
				msecMrkCueEnd = Math.Round(msecMrkCueEnd, 3);

				//get PreFade
				msecMrkCueEnd -= msec;  // end x - start x
			}
			else
			{
				//get start pos
				msec = (loopMarkerPos / (WindowMain.self.waveformTimeline.ActualWidth - 1)) * MyWaveForm.Instance.ChannelLength;
				msec = Math.Round(msec, 3);

				//get end pos
				LoopMarker lms = GetPair();
				double msecEnd = (lms.loopMarkerPos / (WindowMain.self.waveformTimeline.ActualWidth - 1)) * MyWaveForm.Instance.ChannelLength;
				msecEnd = Math.Round(msecEnd, 3);

				//get PreFade
				msecMrkCueEnd = (msec - msecEnd);  //x2 - x1
				msec = msecEnd;
			}

			// Saving here depends only on the auto-write checkbox.
			if ((bool)WindowMain.self.chkAutoWriteMarkers.IsChecked)
			{
				WindowMain.self.windowMarkers.SaveMarkerData(null);
			}

			WindowMain.self.dgdMarker.UnselectAll();

			// Queued so it runs after this call and after UnselectAll.
			Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				WindowMain.self.windowMarkers.SelectMarker(identifier);
			}));

			WindowMain.self.SnapFocus();
		}

		private void mrkLoop_MouseEnter(object sender, MouseEventArgs e)
		{
			// The dotted lines of both markers are shown and hidden together.
			DotLine1.Visibility = Visibility.Visible;
			LoopMarker lms = GetPair();
			if (lms != null)
			{
				lms.DotLine1.Visibility = Visibility.Visible;
			}
			
			SetOpecity(true);
		}

		private void mrkLoop_MouseLeave(object sender, MouseEventArgs e)
		{
			DotLine1.Visibility = Visibility.Collapsed;
			LoopMarker lms = GetPair();
			if (lms != null)
			{
				lms.DotLine1.Visibility = Visibility.Collapsed;
			}
			
			if (bMouseLeftDown == false)
			{
				SetOpecity(false);
			}
		}

		private void mrkLoopBar_MouseEnter(object sender, MouseEventArgs e)
		{
			SetOpecity(true);
		}

		private void mrkLoopBar_MouseLeave(object sender, MouseEventArgs e)
		{
			SetOpecity(false);
		}

		/// <summary>
		/// Scans the grid children from index nBaseObjCnt onward and returns the first LoopMarker
		/// with the same identifier and the opposite subtype, or null. Subtypes other than 0 and 1
		/// never pair.
		/// </summary>
		public LoopMarker GetPair()
		{
			LoopMarker lms = null;

			List<UIElement> markers = new List<UIElement>();

			for (int i = WindowMain.self.windowMarkers.nBaseObjCnt; i < WindowMain.self.grdWaveform.Children.Count; i++)
			{
				object child = WindowMain.self.grdWaveform.Children[i];
				LoopMarker lmk = child as LoopMarker;
				if (lmk != null)
				{
					if ((markerSubType == 0 && lmk.markerSubType == 1) ||
					   (markerSubType == 1 && lmk.markerSubType == 0))
					{
						if (identifier == lmk.identifier)
						{
							lms = lmk;
							break;
						}
					}
				}
			}
			return lms;
		}

		private void mrkLoopBar_MouseDown(object sender, MouseButtonEventArgs e)
		{
			bMouseDownForDrag = true;
			mouseDownPos = e.GetPosition(WindowMain.self.grdWaveform);
			dragPos = mouseDownPos.X;
			// Marking the event handled stops MouseDown from bubbling up to parent elements.
			e.Handled = true;
		}

		private void mrkLoopBar_MouseUp(object sender, MouseButtonEventArgs e)
		{
			WindowMain.self.dgdMarker.UnselectAll();
			// Unlike mrkLoop_MouseUp, the selection is made at once, not queued on the dispatcher.
			WindowMain.self.windowMarkers.SelectMarker(identifier);
			WindowMain.self.SnapFocus();
		}

		private void mrkLoopDel_Click(object sender, RoutedEventArgs e)
		{
			// Removes the marker by identifier from the waveform and from the marker list.
			WindowMain.self.RemoveMarkers(identifier);
			WindowMain.self.windowMarkers.RemoveSel(identifier, true);
		}

	}
}
