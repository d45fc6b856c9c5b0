/*
 * Drives the main window's playback controls and turns the current selection into SelectedRow
 * records. The pitch slider has three modes (sample rate, percent, semitones) held in the
 * tri-state chkSliderMode. Each mode's handler sets the slider range, saves the mode in settings
 * and resets the pitch through SetPitchSliderToDefault. Slider, pitch-pad and numpad handlers
 * write their values into _SoundPlayer. SmartLoop(true) saves bLoopPlayback and forces looping
 * while a control is dragged, and SmartLoop(false) restores it. GetFileInfo and GetFilesInfo
 * branch on TabState, map folders through substPath and, on some tabs, probe the file with a BASS
 * decode stream for channels and sample rate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Un4seen.Bass;
using Control = System.Windows.Forms.Control;
using IWin32Window = System.Windows.Forms.IWin32Window;
using Keys = System.Windows.Forms.Keys;
using Path = System.IO.Path;


namespace ElveZo
{
	public partial class WindowMain : Window, IWin32Window
	{
        /// <summary>
        /// The indeterminate (null) state is semitone mode: the slider spans -24 to +24 semitones,
        /// and the mode is saved as 2.
        /// </summary>
        private void ChkSliderMode_Indeterminate(object sender, RoutedEventArgs e)
		{
			sliderPitch.Maximum = 24.0;
			sliderPitch.Minimum = -24.0;
			SetMark("Musical Mode!");
			// This resets before the box text changes. It puts the slider at 0 and gives the
			// player the sound's base rate.
			SetPitchSliderToDefault();
			chkSliderMode.Content = "Semi";
			settings.PitchSliderMode = 2;
		}

		/// <summary>
		/// Returns the slider and player to the sound's own rate. The row comes from _item or else
		/// from GetFileInfo. On tabs other than 0 the rate comes from the details pane instead.
		/// Semitone and percent modes put the slider at 0. Hz mode puts the slider at the rate
		/// itself. In every mode _SoundPlayer.Pitch gets the base rate, and any smart loop is
		/// ended.
		/// </summary>
		private void SetPitchSliderToDefault(SelectedRow _item = null)
		{
			// Before a search there is no sound, so nothing changes.
			if (!bSearched)
			{
				return;
			}
			SelectedRow selectedRow;
			if (_item == null)
			{
				selectedRow = GetFileInfo();
			}
			else
			{
				selectedRow = _item;
			}
			float sampleRate = selectedRow.samplerate;
			float pitchValue = 0f;
			if (TabState != 0)
			{
				float detailsRate = (float)DetailsSampleRate();
				// Both variables take the details-pane rate, which is 0 when the pane shows none.
				pitchValue = (sampleRate = detailsRate);
			}
			// null means semitones, true means percent and false means Hz, matching the three
			// ChkSliderMode handlers.
			bool? isChecked = chkSliderMode.IsChecked;
			if (!isChecked.HasValue)
			{
				pitchValue = 0f;
				sliderPitch.Value = 0.0;
				txtTimeDisplay.Text = "0 semi";
			}
			else if (isChecked.Value)
			{
				pitchValue = 0f;
				sliderPitch.Value = 0.0;
				txtTimeDisplay.Text = "0 %";
			}
			else
			{
				// In Hz mode the slider shows the rate itself. Example: a 44100 row on tab 0 puts
				// the slider at 44100 and sets Pitch to 44100.
				if (pitchValue == 0f)
				{
					pitchValue = sampleRate;
				}
				sliderPitch.Value = pitchValue;
				// When no rate is known, slider and player both fall back to 48000.
				if (sampleRate == 0f)
				{
					sliderPitch.Value = (sampleRate = 48000f);
				}
			}
			// Setting sliderPitch.Value above can raise sliderPitch_ValueChanged. This line runs
			// last, so the base rate is what the player keeps.
			_SoundPlayer.Pitch = sampleRate;
			SmartLoop(false);
		}

		/// <summary>
		/// A click on the pitch pad first forces Hz mode. That raises ChkSliderMode_Unchecked,
		/// which resets the pitch slider. The click point then sets the pad's sliders. The ball's
		/// margin is placed 6 units up and left of the point. The mouse is captured so that drags
		/// leaving the pad still arrive here, and a smart loop is started so the change can be
		/// heard.
		/// </summary>
		private void rctPitchMatrix_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			chkSliderMode.IsChecked = false;
			// Coordinates and pad size are rounded to whole units before use.
			double x = Convert.ToInt32(e.GetPosition(grdPitchMatrix).X);
			double y = Convert.ToInt32(e.GetPosition(grdPitchMatrix).Y);
			double width = Convert.ToInt32(grdPitchMatrix.ActualWidth);
			double height = Convert.ToInt32(grdPitchMatrix.ActualHeight);
			changePitchMatrix(x, y, width, height);
			rctPitchBall.Margin = new Thickness((int)x - 6, (int)y - 6, 0.0, 0.0);
			bPitchBallEngaged = true;
			Mouse.Capture(rctPitchMatrix);
			SmartLoop(true);
		}

		/// <summary>
		/// Moves only while the left button is held. Once it is released, the capture is let go.
		/// </summary>
		private void rctPitchMatrix_MouseMove(object sender, MouseEventArgs e)
		{
			if (Mouse.LeftButton == MouseButtonState.Pressed)
			{
				double x = Convert.ToInt32(e.GetPosition(grdPitchMatrix).X);
				double y = Convert.ToInt32(e.GetPosition(grdPitchMatrix).Y);
				double width = Convert.ToInt32(grdPitchMatrix.ActualWidth);
				double height = Convert.ToInt32(grdPitchMatrix.ActualHeight);
				// The pad values are computed from the raw pointer position. The clamping below
				// only keeps the ball drawn inside the pad.
				changePitchMatrix(x, y, width, height);
				// Keeps the ball within the pad by half its size from each edge.
				if (x < 0.0)
				{
					x = rctPitchBall.ActualWidth / 2.0;
				}
				else if (x > width)
				{
					x = width - rctPitchBall.ActualWidth / 2.0;
				}
				if (y < 0.0)
				{
					y = rctPitchBall.ActualHeight / 2.0;
				}
				else if (y > height)
				{
					y = height - rctPitchBall.ActualHeight / 2.0;
				}
				rctPitchBall.Margin = new Thickness((int)x - 6, (int)y - 6, 0.0, 0.0);
			}
			else
			{
				Mouse.Capture(null);
			}
		}

		/// <summary>
		/// Places the ball's top-left corner at the pad's centre.
		/// </summary>
		private void ResetPitchBall()
		{
			double width = Convert.ToInt32(grdPitchMatrix.ActualWidth);
			double height = Convert.ToInt32(grdPitchMatrix.ActualHeight);
			rctPitchBall.Margin = new Thickness((int)width / 2, (int)height / 2, 0.0, 0.0);
		}

		/// <summary>
		/// The pitch ball is held on the pitch pad.
		/// </summary>
		private bool bPitchBallEngaged = false;

		/// <summary>
		/// The delay slider's value.
		/// </summary>
		private int iDelay = 0;

		/// <summary>
		/// While a pitch or speed control is dragged, SmartLoop keeps the sound looping (and
		/// starts it) so the change can be heard; bSmartLoopPrev is the loop state before.
		/// </summary>
		private bool bSmartLoopOn = false;
		private bool bSmartLoopPrev = false;

		/// <summary>
		/// Numpad 0 to 9: n semitones up (or down after NumMinus, see bPitch) from the sound's own
		/// rate; 0 resets. The slider shows it in its mode (semitones, percent or sample rate).
		/// </summary>
		private void SetPitch(int n)
		{
			// Numpad pitch has no effect before a search.
			if (!bSearched)
				return;
			// 0 is the reset key and goes through the same path as the other resets.
			if (n == 0)
			{
				SetPitchSliderToDefault();
				SetMark("Pitch Reset!");
				return;
			}
			SelectedRow row = GetFileInfo();
			// Same base-rate choice as SetPitchSliderToDefault. A missing details rate falls back
			// to the row's rate, then to 48000.
			float baseRate = TabState != 0 ? (float)DetailsSampleRate() : row.samplerate;
			if (baseRate <= 0f)
				baseRate = row.samplerate > 0 ? row.samplerate : 48000f;
			// bPitch turns the step downward.
			int steps = bPitch ? -n : n;
			// Equal-tempered ratio. Example: n = 7 on a 44100 sound gives 2^(7/12) ≈ 1.4983, so
			// the rate is about 66075 Hz. Percent mode shows 49.8 % and semitone mode shows 7.
			double ratio = Math.Pow(2.0, steps / 12.0);
			float rate = (float)(baseRate * ratio);

			bool? mode = chkSliderMode.IsChecked;
			if (!mode.HasValue)
			{
				sliderPitch.Value = steps;
				txtTimeDisplay.Text = $"{steps} semi";
			}
			else if (mode.Value)
			{
				double percent = Math.Round((ratio - 1.0) * 100.0, 1);
				sliderPitch.Value = percent;
				txtTimeDisplay.Text = $"{percent:F1} %";
			}
			else
			{
				sliderPitch.Value = rate;
				txtTimeDisplay.Text = $"{rate:F0} Hz";
			}
			// Set after the slider so the computed rate overrides whatever
			// sliderPitch_ValueChanged derived from the new slider value.
			_SoundPlayer._Pitch = rate;
			_SoundPlayer.Pitch = rate;
			SetMark($"Pitch {(steps > 0 ? "+" : "")}{steps} semi");
		}

		/// <summary>
		/// On: loop the sound while a pitch or speed control is moved, starting it when it is not
		/// playing. Off: the loop state from before comes back.
		/// </summary>
		private void SmartLoop(bool on)
		{
			// A second "on" while already on returns at once. Otherwise it would overwrite the
			// saved loop state with the forced true.
			if (on)
			{
				if (bSmartLoopOn)
					return;
				bSmartLoopOn = true;
				bSmartLoopPrev = bLoopPlayback;
				bLoopPlayback = true;
				// Starts playback only after a search, when not already playing, and when the
				// player's first stream handle is nonzero.
				if (bSearched && !_SoundPlayer.IsPlaying && _SoundPlayer.Streams[0] != 0)
					_SoundPlayer.Play(PlayingPath());
			}
			else
			{
				// "Off" without a matching "on" leaves bLoopPlayback alone.
				if (!bSmartLoopOn)
					return;
				bSmartLoopOn = false;
				bLoopPlayback = bSmartLoopPrev;
			}
		}

		/// <summary>
		/// Steps the pitch slider through its modes: sample rate, percent, semitones (the
		/// three states of chkSliderMode). Each state's handler sets the range and resets the
		/// pitch, so restored settings, the pitch pad and a click on the box do the same.
		/// </summary>
		private void BtnSliderMode_Click(object sender, RoutedEventArgs e)
		{
			bool? mode = chkSliderMode.IsChecked;
			// Cycles false → true → null → false, that is Hz → percent → semitones → Hz. Each
			// assignment raises the matching Checked, Indeterminate or Unchecked handler.
			chkSliderMode.IsChecked = mode == false ? true : mode == true ? (bool?)null : false;
		}

		private void ChkSliderMode_Checked(object sender, RoutedEventArgs e)
		{
			// Percent mode spans -50 % to +100 % and is saved as 1.
			sliderPitch.Maximum = 100.0;
			sliderPitch.Minimum = -50.0;
			chkSliderMode.Content = "%";
			settings.PitchSliderMode = 1;
			SetMark("Percent Mode!");
			SetPitchSliderToDefault();
		}

		private void ChkSliderMode_Unchecked(object sender, RoutedEventArgs e)
		{
			// Sample-rate mode spans 4000 to 192000 Hz and is saved as 0.
			sliderPitch.Maximum = 192000.0;
			sliderPitch.Minimum = 4000.0;
			chkSliderMode.Content = "Hz";
			settings.PitchSliderMode = 0;
			SetMark("Sample Rate Mode!");
			SetPitchSliderToDefault();
		}

		/// <summary>
		/// The sample rate the details pane shows for the sound (0 when it shows none).
		/// </summary>
		private double DetailsSampleRate()
		{
			// The table is locked while it is read.
			lock (detailsTable)
			{
				// A table without Field and Value columns counts as showing no rate.
				if (!detailsTable.Columns.Contains("Field") || !detailsTable.Columns.Contains("Value"))
					return 0;
				foreach (DataRow detailRow in detailsTable.Rows)
				{
					string field = detailRow["Field"].ToString();
					// The first row named either "sample_rate" exactly or "Sample Rate" in any
					// case decides the result.
					if (field == "sample_rate" || string.Equals(field, "Sample Rate", StringComparison.OrdinalIgnoreCase))
					{
						double rate;
						// Parsed with the invariant culture, so a value such as "44100.0" reads
						// the same under any locale. Unparsable text gives 0.
						return double.TryParse(detailRow["Value"].ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out rate) ? rate : 0;
					}
				}
			}
			return 0;
		}

		/// <summary>
		/// Maps a point on the pitch pad to slider values. X sets direction. Y sets either stretch
		/// or the pitch effect, depending on rbProcessStretch.
		/// </summary>
		private void changePitchMatrix(double X, double Y, double widthX, double widthY)
		{
			double ratioX = X / widthX;
			double ratioY = Y / widthY;
			double value = 192000.0 * ratioX;
			double pitch = 24.0 * ratioY;
			// X maps linearly to -192000 at the left edge, 0 in the middle and +192000 at the
			// right. Example: X = 150 on a pad 200 wide gives 144000, minus 96000, times 2, which
			// is 96000.
			value = (value - 96000.0) * 2.0;
			// Y gives -12 at the top and +12 at the bottom.
			pitch -= 12.0;
			sliderDirection.Value = (long)value;
			if (rbProcessStretch.IsChecked.Value)
			{
				// sliderDirection was set just above, and its handler sets chkDirection. So a
				// point left of centre means reversed, and stretch is then held at 0.
				if (chkDirection.IsChecked.Value)
				{
					sliderStretch.Value = 0.0;
					return;
				}
				// Stretch uses a wider span: -300 at the top to +300 at the bottom.
				pitch = 600.0 * ratioY;
				pitch -= 300.0;
				// The lower half is scaled down by 6. Top edge gives 600, centre 0, bottom edge
				// -100.
				if (Y > widthY / 2.0)
				{
					sliderStretch.Value = (long)(-(pitch * 2.0) / 6.0);
				}
				else
				{
					sliderStretch.Value = (long)(-(pitch * 2.0));
				}
			}
			else
			{
				// The effect pitch is inverted and doubled: top edge +24, centre 0, bottom edge
				// -24.
				sliderPitchFX.Value = (long)(-(pitch * 2.0));
			}
		}

		private void sliderPitchFX_ValueChanged(object sender, RoutedEventArgs e)
		{
			// Guards against the event arriving while the slider field is still null.
			if (sliderPitchFX != null)
			{
				float pitchFX = (float)sliderPitchFX.Value;
				_SoundPlayer.PitchFX = pitchFX;
				bool? isChecked = chkRecord.IsChecked;
				// The semitone readout is written only while chkRecord is unchecked.
				if (!isChecked.Value)
				{
					txtTimeDisplay.Text = $"{sliderPitchFX.Value:F2} semi";
				}
			}
		}

		private void sliderVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// The player gets the slider's QuadraticValue, not its raw Value.
			_SoundPlayer.Volume = (float)sliderVolume.QuadraticValue;
		}

		private void sliderPan_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			_SoundPlayer.Pan = (float)sliderPan.Value;
		}

		/// <summary>
		/// The player plays the sound at the rate the slider gives in its mode. Before a search
		/// there is no sound, as in SetPitchSliderToDefault.
		/// </summary>
		private void sliderPitch_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (!bSearched)
				return;
			// The slider value is turned into a playback rate by calcRealFreqFromPitchSliderValue.
			// It uses the row's own sample rate, not the details pane's.
			_SoundPlayer._Pitch = calcRealFreqFromPitchSliderValue(GetFileInfo().samplerate, (float)sliderPitch.Value);
			_SoundPlayer.Pitch = _SoundPlayer._Pitch;
		}

		private void sliderStretch_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			_SoundPlayer.Speed = (float)sliderStretch.Value;
		}

		/// <summary>
		/// Left of the middle the direction slider reverses the sound, as the Reverse box does.
		/// </summary>
		private void sliderDirection_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// The check box follows the sign of the value, so crossing the middle raises Checked
			// or Unchecked.
			chkDirection.IsChecked = sliderDirection.Value < 0;
		}

		private void chkDirection_Checked(object sender, RoutedEventArgs e)
		{
			// Reverses only after a search and only once. A second check while reversed does
			// nothing.
			if (bSearched && !IsReversed)
				ReverseFile(true);
		}

		private void chkDirection_Unchecked(object sender, RoutedEventArgs e)
		{
			// Restores the extracted file only when a reversed copy is in use.
			if (IsReversed)
				RestoreExtractedFile();
		}

		private void sliderVolume_GotMouseCapture(object sender, MouseEventArgs e)
		{
			// Ctrl while grabbing the volume slider resets it to 0.8.
			if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
			{
				sliderVolume.Value = 0.8;
			}
		}

		private void sliderPan_GotMouseCapture(object sender, MouseEventArgs e)
		{
			if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
			{
				// Ctrl resets pan to the centre.
				sliderPan.Value = 0.0;
			}
		}

		private void sliderPitch_GotMouseCapture(object sender, MouseEventArgs e)
		{
			// Unlike the other sliders, this test needs Ctrl alone, through the Windows Forms
			// modifier state. Ctrl+Shift does not reset.
			if (Control.ModifierKeys == Keys.Control)
			{
				var fileInfo = GetFileInfo();
				try
				{
					// Reset failures are logged rather than raised. This path starts no smart
					// loop, and SetPitchSliderToDefault itself ends one.
					SetPitchSliderToDefault();
				}
				catch (Exception ex)
				{
					Utils.LogWrite(LogEventType.Error, "GettingSampleRate: " + ex.Message);
				}
			}
			else
			{
				SmartLoop(true);
			}
		}

		private void sliderSpeed_GotMouseCapture(object sender, MouseEventArgs e)
		{
			if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
			{
				// The speed handle resets sliderStretch, and the return skips the smart loop.
				sliderStretch.Value = 0.0;
				return;
			}
			SmartLoop(true);
		}

		private void sliderDirection_GotMouseCapture(object sender, MouseEventArgs e)
		{
			if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
			{
				sliderDirection.Value = 0.0;
				return;
			}
			SmartLoop(true);
		}

		private void sliderPitchFX_GotMouseCapture(object sender, MouseEventArgs e)
		{
			if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
			{
				sliderPitchFX.Value = 0.0;
				return;
			}
			SmartLoop(true);
		}

		private void sliderDelay_ValueChanged(object sender, RoutedEventArgs e)
		{
			iDelay = (int)sliderDelay.Value;
			if (lblDelay != null)
			{
				// The label scales the value to 0–500 ms across the slider's range. Example: value
				// 25 of maximum 100 shows "125ms". lblDelay may still be null when the event first
				// fires.
				lblDelay.Content = Math.Round((double)iDelay / sliderDelay.Maximum * 500.0, 0).ToString() + "ms";
			}
		}

		private void sliderBuffer_LostFocus(object sender, RoutedEventArgs e)
		{
			// Leaving the buffer slider puts the label back to "latency".
			lblBuffer.Content = "latency";
		}

		/// <summary>
		/// Maps a stored folder to a local one through up to four From/To prefix pairs.
		/// </summary>
		public string substPath(string sPath)
		{
			// Mapping is skipped when it is off, on tabs 2 and 3, and before a search.
			if (!settings.bDriveMapping || TabState == 2 || TabState == 3 || !bSearched)
			{
				return sPath;
			}
			for (int i = 0; i < 4; i++)
			{
				// Empty From entries are skipped. The first prefix that matches case-insensitively
				// wins, and its To text replaces that many leading characters. Example:
				// "c:\lib\a.wav" with From "C:\Lib" and To "X:\Lib" gives "X:\Lib\a.wav".
				if (settings.sSubstPathsFrom[i].Length > 0 && sPath.ToUpper().StartsWith(settings.sSubstPathsFrom[i].ToUpper()))
				{
					return settings.sSubstPathsTo[i] + sPath.Substring(settings.sSubstPathsFrom[i].Length, sPath.Length - settings.sSubstPathsFrom[i].Length);
				}
			}
			return sPath;
		}

		/// <summary>
		/// Inverse of substPath: a To prefix is replaced by its From prefix. Unlike substPath, this
		/// does not wait for a search.
		/// </summary>
		public string substPathToOriginal(string sPath)
		{
			if (!settings.bDriveMapping || TabState == 2 || TabState == 3)
			{
				return sPath;
			}
			for (int i = 0; i < 4; i++)
			{
				if (settings.sSubstPathsTo[i].Length > 0 && sPath.ToUpper().StartsWith(settings.sSubstPathsTo[i].ToUpper()))
				{
					return settings.sSubstPathsFrom[i] + sPath.Substring(settings.sSubstPathsTo[i].Length, sPath.Length - settings.sSubstPathsTo[i].Length);
				}
			}
			return sPath;
		}

		/// <summary>
		/// Describes the single selected item of the active tab as a SelectedRow. When the tab is
		/// not handled or nothing is selected, the row comes back empty. An exception is logged and
		/// the partly filled row is returned.
		/// </summary>
		public SelectedRow GetFileInfo()
		{
			var result = new SelectedRow();
			try
			{
				switch (TabState)
				{
					case 0:
						{
							if (dataGridResults.SelectedItem is DataRowView dataRowView)
							{
								var dataRow = dataRowView.Row;
								result.id = Convert.ToInt32(dataRow["id"].ToString());
								result.sDescription = dataRow["description"].ToString();
								result.index = Convert.ToInt32(dataRow["index"].ToString());
								result.bits = Convert.ToInt32(dataRow["bit_depth"].ToString());
								// A bit depth of 0 is treated as 16.
								result.bits = result.bits == 0 ? 16 : result.bits;
								result.syncpoint = Convert.ToInt64(dataRow["sync_point"].ToString());
								result.has_region = Convert.ToInt32(dataRow["has_region"].ToString());
								result.sOriginator = Convert.ToString(dataRow["originator"]);
								result.sTrackTitle = Convert.ToString(dataRow["track_title"]);
								result.sComments = Convert.ToString(dataRow["comments"]);
								result.samplerate = Convert.ToInt32(dataRow["sample_rate"].ToString());
								result.channels = Convert.ToInt32(dataRow["channels"].ToString());

								// A reversed sound plays from the temp copy, so folder and file
								// name point there instead of at the library file.
								if (IsReversed)
								{
									result.sFolder = substPath(appDataTemp);
									result.sSourceFilename = strTempReversedFile;
								}
								else if (IsExtracted)
								{
									result.sFolder = substPath(Encryption.Decrypt(dataRow["folder"].ToString()));
									result.sSourceFilename = dataRow["filename"].ToString();
								}
								else if (bExtractedHttp)
								{
									result.sSourceFilename = dataRow["filename"].ToString();
									if (isSingleSelected())
									{
										result.sFolder = appDataCloud;
									}
									else
									{
										result.sFolder = substPath(Encryption.Decrypt(dataRow["folder"].ToString()));
									}

									// bExtractedHttp is cleared here, so it affects only the next
									// lookup.
									bExtractedHttp = false;
								}
								else
								{
									result.sSourceFilename = dataRow["filename"].ToString();
									if (isLocalCloud && isSingleSelected())
									{
										result.sFolder = appDataCloud;
									}
									else
									{
										result.sFolder = substPath(Encryption.Decrypt(dataRow["folder"].ToString()));
									}
								}

								// For web-hosted folders, the decrypted folder is normalised to
								// forward slashes with a trailing slash and kept as sHttpFolder.
								string strFolder = Convert.ToString(Encryption.Decrypt(dataRow["folder"].ToString()));
								if (strFolder.StartsWith("http"))
								{
									strFolder = strFolder.Replace("\\", "/");
									if (!strFolder.EndsWith("/"))
									{
										strFolder += "/";
									}
									result.sHttpFolder = strFolder;
								}
							}
							break;
						}
					case 1:
						{
							if (lstTaglist.SelectedItem is DataRowView taglistView)
							{
								// The taglist's Name column holds a full path, split here into
								// file name and folder.
								result.sSourceFilename = Path.GetFileName(taglistView["Name"].ToString());
								result.sFolder = substPath(Path.GetDirectoryName(taglistView["Name"].ToString()));
								result.sDescription = taglistView["Description"].ToString();
								result.channels = Convert.ToInt32(taglistView["Channels"].ToString());
							}
							break;
						}
					case 2:
						{
							if (dataGridResults.SelectedItem is DataRowView db2View)
							{
								var db2Row = db2View.Row;
								// Tab 2 fills in only the folder.
								result.sFolder = substPath(Encryption.Decrypt(db2Row["folder"].ToString()));
							}
							break;
						}
					case 3:
						{
							if (dgdBrowser.SelectedItem is DataRowView dataRowView)
							{
								var dataRow = dataRowView.Row;
								// The browser row holds the file name in column 0 and the folder
								// in column 3. That folder is not passed through substPath.
								string fileName = dataRow.ItemArray[0].ToString();
								string folder = dataRow.ItemArray[3].ToString();
								result.sDescription = Path.GetFileNameWithoutExtension(fileName);
								if (IsReversed)
								{
									result.sFolder = substPath(appDataTemp);
									result.sSourceFilename = strTempReversedFile;
								}
								else
								{
									result.sSourceFilename = fileName;
									result.sFolder = folder;
								}

								BASS_CHANNELINFO channelInfo = new BASS_CHANNELINFO();
								// Opens a decode-only stream on the resolved path just to read
								// channels and sample rate, then frees it. If the file cannot be
								// opened, both stay unset.
								int stream = Bass.BASS_StreamCreateFile(result.sFullPath, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
								if (stream != 0 && Bass.BASS_ChannelGetInfo(stream, channelInfo))
								{
									result.channels = channelInfo.chans;
									result.samplerate = channelInfo.freq;
								}
								Bass.BASS_StreamFree(stream);
							}
							break;
						}
					case 4:
						{
							if (treePeekTree.SelectedItem is LibraryTreeItem item)
							{
								var filePath = Encryption.Decrypt(item.path);
								// Web paths take their name from the URL path. Under local cloud
								// the file is read from appDataCloud.
								if (filePath.StartsWith("http"))
                                {
									result.sSourceFilename = Utils.getFileNameFromHttpPath(filePath);
									if (isLocalCloud)
									{
										result.sFolder = appDataCloud;
									}
									else
									{
										result.sFolder = Utils.getDirectoryFromHttpPath(filePath);
									}

									result.sDescription = result.sSourceFilename;
								}
								else
								{
									System.IO.FileInfo fi = new System.IO.FileInfo(item.path);
									result.sSourceFilename = fi.Name;
									result.sFolder = substPath(fi.Directory.ToString());
									result.sDescription = Path.GetFileNameWithoutExtension(result.sSourceFilename);
								}
							
								if (IsReversed)
								{
									result.sFolder = substPath(appDataTemp);
									result.sSourceFilename = strTempReversedFile;
								}

							}
							else
							{
								char[] separator = new char[1] { '\n' };
								if (treePeekTree.SelectedItem is TreeItemDelete { } item2)
								{
									string[] toolTips = item2.ToolTip.ToString().Split(separator);

									string deletedItem = Encryption.Decrypt(item2.path);
									if (deletedItem.StartsWith("http"))
                                    {
										result.sSourceFilename = Utils.getFileNameFromHttpPath(deletedItem);
										if (isLocalCloud)
										{
											result.sFolder = appDataCloud;
										}
										else
										{
											result.sFolder = Utils.getDirectoryFromHttpPath(deletedItem);
										}

										result.sDescription = result.sSourceFilename;
									}
									else
									{
										System.IO.FileInfo fi = new System.IO.FileInfo(toolTips[0]);
										result.sSourceFilename = fi.Name;
										result.sFolder = substPath(fi.Directory.ToString());
										result.sDescription = Path.GetFileNameWithoutExtension(result.sSourceFilename);
									}

									// A clicked target on a "RecentTransferedFile" item switches
									// the row to that target file.
									if (item2.Name.CompareTo("RecentTransferedFile") == 0 && item2.isTargetClicked)
									{
										System.IO.FileInfo fi = new System.IO.FileInfo(toolTips[1]);
										result.sSourceFilename = fi.Name;
										result.sFolder = substPath(fi.Directory.ToString());
									}

									// Here the reversed temp copy applies only during a Wwise
									// recall.
									if (IsReversed && IsWwiseRecall)
									{
										result.sFolder = substPath(appDataTemp);
										result.sSourceFilename = strTempReversedFile;
									}
								}
							}

							// The rate probe runs even when neither tree item type is selected, on
							// whatever path the row holds.
							BASS_CHANNELINFO channelInfo = new BASS_CHANNELINFO();
							int stream = Bass.BASS_StreamCreateFile(result.sFullPath, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
							if (stream != 0 && Bass.BASS_ChannelGetInfo(stream, channelInfo))
							{
								result.channels = channelInfo.chans;
								result.samplerate = channelInfo.freq;
							}
							Bass.BASS_StreamFree(stream);
							break;
						}
					case 7:
						{
							// Tab 7 returns the stored recall item itself, not a copy.
							result = _ritemForWwiseRecall;
							break;
						}
				}
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, "GetFileInfo: " + ex);
			}
			return result;
		}

		/// <summary>
		/// Multi-selection form of GetFileInfo. It builds one SelectedRow per selected item and
		/// returns an empty list for tabs it does not handle. Errors are logged, and the rows
		/// gathered so far are returned.
		/// </summary>
		public List<SelectedRow> GetFilesInfo()
		{
			var list = new List<SelectedRow>();
			try
			{
				switch (TabState)
				{
					case 0:
						{
							for (int i = 0; i < dataGridResults.SelectedItems.Count; i++)
							{
								if (dataGridResults.SelectedItems[i] is DataRowView dataRowView)
								{
									var resultSelectedRow = new SelectedRow();
									resultSelectedRow.id = Convert.ToInt32(dataRowView["id"].ToString());
									resultSelectedRow.sDescription = dataRowView["description"].ToString();
                                    resultSelectedRow.samplerate = Convert.ToInt32(dataRowView["sample_rate"].ToString());
									resultSelectedRow.index = Convert.ToInt32(dataRowView["index"].ToString());
									resultSelectedRow.bits = Convert.ToInt32(dataRowView["bit_depth"].ToString());
									resultSelectedRow.bits = resultSelectedRow.bits == 0 ? 16 : resultSelectedRow.bits;
									resultSelectedRow.syncpoint = Convert.ToInt64(dataRowView["sync_point"].ToString());
									resultSelectedRow.has_region = Convert.ToInt32(dataRowView["has_region"].ToString());
									resultSelectedRow.sOriginator = Convert.ToString(dataRowView["originator"]);
									// SelectedRow is a reference type, so the fields assigned
									// after Add still reach the listed row.
									list.Add(resultSelectedRow);
									resultSelectedRow.channels = Convert.ToInt32(dataRowView["channels"].ToString());
									resultSelectedRow.sTrackTitle = Convert.ToString(dataRowView["track_title"]);
									resultSelectedRow.sComments = Convert.ToString(dataRowView["comments"]);

									if (IsReversed)
									{
										resultSelectedRow.sFolder = substPath(appDataTemp);
										resultSelectedRow.sSourceFilename = strTempReversedFile;
									}
									else
									{
										resultSelectedRow.sSourceFilename = dataRowView["filename"].ToString();
										if (isLocalCloud && isSingleSelected())
										{
											resultSelectedRow.sFolder = appDataCloud;
										}
										else
										{
											resultSelectedRow.sFolder = substPath(Encryption.Decrypt(dataRowView["folder"].ToString()));
										}
									}

									var strFolder = Convert.ToString(Encryption.Decrypt(dataRowView["folder"].ToString()));
									if (strFolder.StartsWith("http"))
									{
										strFolder = strFolder.Replace("\\", "/");
										if (!strFolder.EndsWith("/"))
										{
											strFolder += "/";
										}
										resultSelectedRow.sHttpFolder = strFolder;
									}
								}
							}
							break;
						}
					case 1:
						{
							// With bIsForCheck, the rows whose "_" check box is ticked are used
							// instead of the list selection.
							if (!bIsForCheck)
							{
								foreach (var dataRowView in lstTaglist.SelectedItems)
								{
									if (dataRowView is DataRowView taglistView)
									{
										var resultSelectedRow = new SelectedRow();
										resultSelectedRow.sDescription = taglistView["Description"].ToString();
										resultSelectedRow.sSourceFilename = Path.GetFileName(taglistView["Name"].ToString());
										resultSelectedRow.sFolder = Path.GetDirectoryName(taglistView["Name"].ToString());
										resultSelectedRow.channels = Convert.ToInt32(taglistView["Channels"]); 
										list.Add(resultSelectedRow);
									}
								}
							}
							else
							{
								foreach (DataRow dataRow in taglistFiles.Rows)
								{
									if (Convert.ToBoolean(dataRow["_"]))
									{
										var resultSelectedRow = new SelectedRow();
										resultSelectedRow.sDescription = dataRow["Description"].ToString();
										resultSelectedRow.sSourceFilename = Path.GetFileName(dataRow["Name"].ToString());
										resultSelectedRow.sFolder = Path.GetDirectoryName(dataRow["Name"].ToString());
										resultSelectedRow.channels = Convert.ToInt32(dataRow["Channels"]);
										list.Add(resultSelectedRow);
									}
								}
							}
							break;
						}
					case 3:
						{
							foreach (DataRowView item in (IEnumerable)dgdBrowser.SelectedItems)
							{
								if (item is DataRowView dataRowView)
								{
									var dataRow = dataRowView.Row;
									string fileName = dataRow.ItemArray[0].ToString();
									string folder = dataRow.ItemArray[3].ToString();
									var resultSelectedRow = new SelectedRow();
									resultSelectedRow.sSourceFilename = fileName;
									resultSelectedRow.sFolder = folder;
									resultSelectedRow.sDescription = Path.GetFileNameWithoutExtension(fileName);
									list.Add(resultSelectedRow);
									BASS_CHANNELINFO channelInfo = new BASS_CHANNELINFO();
									// Same decode-only probe as GetFileInfo. Here the stream is
									// freed only when one was opened.
									int stream = Bass.BASS_StreamCreateFile(resultSelectedRow.sFullPath, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
									if (stream != 0 && Bass.BASS_ChannelGetInfo(stream, channelInfo))
									{
										resultSelectedRow.channels = channelInfo.chans;
										resultSelectedRow.samplerate = channelInfo.freq;
									}
									if (stream != 0)
									{
										Bass.BASS_StreamFree(stream);
									}
								}
							}
							break;
						}
					case 4:
						{
							if (treePeekTree.SelectedItem is LibraryTreeItem libraryTreeItem)
							{
								// Only sound files are listed. Folders in the tree give an empty
								// list.
								if (libraryTreeItem.isSoundFile)
								{
									var resultSelectedRow = new SelectedRow();
									var filePath = Encryption.Decrypt(libraryTreeItem.path);
									if (filePath.StartsWith("http"))
									{
										resultSelectedRow.sSourceFilename = Utils.getFileNameFromHttpPath(filePath);
										if (isLocalCloud)
										{
											resultSelectedRow.sFolder = appDataCloud;
										}
										else
										{
											resultSelectedRow.sFolder = Utils.getDirectoryFromHttpPath(filePath);
										}

										resultSelectedRow.sDescription = resultSelectedRow.sSourceFilename;
									}
									else
									{
										System.IO.FileInfo fi = new System.IO.FileInfo(libraryTreeItem.path);
										resultSelectedRow.sSourceFilename = fi.Name;
										resultSelectedRow.sFolder = substPath(fi.Directory.ToString());
										resultSelectedRow.sDescription = Path.GetFileNameWithoutExtension(resultSelectedRow.sSourceFilename);
									}

									list.Add(resultSelectedRow);
								}
							}
							else
							{
								if (treePeekTree.SelectedItem is TreeItemDelete { } item2 && item2.isSoundFile)
								{
									var toolTip = item2.ToolTip.ToString();
									var resultSelectedRow = new SelectedRow();

									string deletedItem = Encryption.Decrypt(item2.path);
									if (deletedItem.StartsWith("http"))
									{
										resultSelectedRow.sSourceFilename = Utils.getFileNameFromHttpPath(deletedItem);
										if (isLocalCloud)
										{
											resultSelectedRow.sFolder = appDataCloud;
										}
										else
										{
											resultSelectedRow.sFolder = Utils.getDirectoryFromHttpPath(deletedItem);
										}

										resultSelectedRow.sDescription = resultSelectedRow.sSourceFilename;
										// When the tooltip starts with the stored path and holds
										// more, the rest after one separator is the output path.
										// It is split at its last backslash. Example: tooltip
										// "P\nD:\Out\x.wav" gives output name "x.wav" and transfer
										// path "D:\Out".
										if (toolTip.Contains(item2.path) && toolTip.Length > (deletedItem.Length + 2))
										{
											var outputFilename = toolTip.Substring(item2.path.Length + 1);
											int backlashIndex = outputFilename.LastIndexOf("\\");
											resultSelectedRow.sOutputFilename = outputFilename.Substring(backlashIndex + 1);
											resultSelectedRow.sTransferpath = outputFilename.Substring(0, backlashIndex);
										}
									}
									else
									{
										System.IO.FileInfo fi = new System.IO.FileInfo(item2.path);
										resultSelectedRow.sSourceFilename = fi.Name;
										resultSelectedRow.sFolder = substPath(fi.Directory.ToString());
										resultSelectedRow.sDescription = Path.GetFileNameWithoutExtension(resultSelectedRow.sSourceFilename);
									}
									
									list.Add(resultSelectedRow);
								}
							}
							break;
						}
					case 7:
						{
							// Tab 7 adds the stored recall item itself.
							list.Add(_ritemForWwiseRecall);
							break;
						}
				}
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, "GetFilesInfo: " + ex);
			}
			return list;
		}

		/// <summary>
		/// Clears every ticked "_" check box in the taglist.
		/// </summary>
		public void uncheckCheckedFiles()
		{
			foreach (DataRow dataRow in taglistFiles.Rows)
			{
				if (Convert.ToBoolean(dataRow["_"]))
				{
					dataRow["_"] = false;
				}
			}
			// Accepting the changes leaves the cleared rows unmarked as modified.
			taglistFiles.AcceptChanges();
		}

		#region ウィンドウの初期化時処理


		/// <summary>
		/// The window handle exists from this event on. winForm wraps it as a Windows Forms
		/// control, and the hook sends the window's Win32 messages through WndProc.
		/// </summary>
		private void ElveZo_SourceInitialized(object sender, EventArgs e)
		{
			// HWND を取得中…
			var source = PresentationSource.FromVisual(self) as HwndSource;
			if (source != null)
			{
				// コントロールをWin32コントロールへ変換中…
				winForm = Control.FromHandle(source.Handle);
				// 取得したHWND を使って、HwndSource のインスタンスを作ります
				var presentationSource = HwndSource.FromHwnd(source.Handle);
				presentationSource.AddHook(new HwndSourceHook(WndProc));
			}
		}

		#endregion
	}
}
