/*
 * Routes the ten channel levels Chan1 to Chan10 of the sound shown into the output-by-input matrix
 * of the mixer source _SoundPlayer.MixerVST. It also holds the side-tree, library-file, category
 * and cloud-pack handlers of the main window. A solo or mute click reaches a per-channel method
 * through an array indexed by the number in the control's name. Those methods write Chan1 to
 * Chan10 and iSoloed and then rebuild the matrix through UpdateMatrix, which reads them with the
 * extraction and mono flags to pick one of four routings and shifts every output through MM. The
 * library methods move the Libraries tree to and from libraryDefault.lib in the documents folder,
 * and the peek tree methods hand their work to ptH.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Mix;

namespace ElveZo
{
	public partial class WindowMain
	{
		/// <summary>
		/// A click on a channel strip's solo button: the number in the button's name is the channel.
		/// </summary>
		private void radioSolo_Click(object sender, RoutedEventArgs e)
		{
			// The array is indexed by the channel number less one, so the button's name must end
			// in 1 to 10: radioSolo3 gives 3 - 1 = 2 and calls SoloChan3. A name with no number
			// after the prefix makes int.Parse throw, and a number of 11 or more is out of range.
			Action[] solo = { SoloChan1, SoloChan2, SoloChan3, SoloChan4, SoloChan5, SoloChan6, SoloChan7, SoloChan8, SoloChan9, SoloChan10 };
			solo[int.Parse(((FrameworkElement)sender).Name.Substring("radioSolo".Length)) - 1]();
		}

		/// <summary>
		/// Checking a channel strip's mute box mutes that channel, unchecking it unmutes it, by a
		/// click or in code (solo, SoloClear, MutesClear).
		/// </summary>
		private void chkMute_Changed(object sender, RoutedEventArgs e)
		{
			Action[] mute = { MuteChan1, MuteChan2, MuteChan3, MuteChan4, MuteChan5, MuteChan6, MuteChan7, MuteChan8, MuteChan9, MuteChan10 };
			Action[] unmute = { UnMuteChan1, UnMuteChan2, UnMuteChan3, UnMuteChan4, UnMuteChan5, UnMuteChan6, UnMuteChan7, UnMuteChan8, UnMuteChan9, UnMuteChan10 };
			CheckBox box = (CheckBox)sender;
			// The number after the prefix picks the channel the same way as for solo: chkMute10
			// gives index 9.
			int i = int.Parse(box.Name.Substring("chkMute".Length)) - 1;
			// A null IsChecked counts as unchecked and unmutes. Setting IsChecked from code
			// reaches here only when the value really changes, so a solo that checks nine boxes
			// runs up to nine MuteChan methods, each rebuilding the matrix.
			if (box.IsChecked == true)
				mute[i]();
			else
				unmute[i]();
		}

		/// <summary>
		/// Solos channel 5, and a second call while 5 is soloed clears the solo instead. Unless a
		/// channel is extracted, the other nine mute boxes are checked first, which goes through
		/// chkMute_Changed and MuteChanN. SoloMatrix then rewrites all ten levels anyway, so
		/// channel 5 sounds even if its own mute box was checked. iSoloed must be set before
		/// UpdateMatrix, because UpdateMatrix reads it to choose the single-pair routing.
		/// </summary>
		private void SoloChan5()
		{
			if (iSoloed == 5)
			{
				SoloClear();
				return;
			}
			// While a channel is extracted, the mute boxes and status text are left as they are
			// and only the levels change.
			if (!IsExtracted)
			{
				chkMute1.IsChecked = true;
				chkMute2.IsChecked = true;
				chkMute3.IsChecked = true;
				chkMute4.IsChecked = true;
				chkMute6.IsChecked = true;
				chkMute7.IsChecked = true;
				chkMute8.IsChecked = true;
				chkMute9.IsChecked = true;
				chkMute10.IsChecked = true;
				SetMark("Channel 5 Soloed!");
				QAPLabelColor(1);
			}
			// SoloMatrix only sets the levels; the mixer hears the change at the UpdateMatrix call
			// two steps later.
			SoloMatrix(5);
			iSoloed = 5;
			UpdateMatrix("");
		}

		/// <summary>
		/// Same steps as SoloChan5, for channel 6.
		/// </summary>
		private void SoloChan6()
		{
			if (iSoloed == 6)
			{
				SoloClear();
				return;
			}
			if (!IsExtracted)
			{
				chkMute1.IsChecked = true;
				chkMute2.IsChecked = true;
				chkMute3.IsChecked = true;
				chkMute4.IsChecked = true;
				chkMute5.IsChecked = true;
				chkMute7.IsChecked = true;
				chkMute8.IsChecked = true;
				chkMute9.IsChecked = true;
				chkMute10.IsChecked = true;
				SetMark("Channel 6 Soloed!");
				QAPLabelColor(1);
			}
			SoloMatrix(6);
			iSoloed = 6;
			UpdateMatrix("");
		}

		/// <summary>
		/// Same steps as SoloChan5 for channel 7, except that the toggle-off test sits inside the
		/// IsExtracted check. It therefore clears the solo only when nothing is extracted; while
		/// extracted, a repeat call solos 7 again.
		/// </summary>
		private void SoloChan7()
		{
			if (!IsExtracted)
			{
				if (iSoloed == 7)
				{
					SoloClear();
					return;
				}
				chkMute1.IsChecked = true;
				chkMute2.IsChecked = true;
				chkMute3.IsChecked = true;
				chkMute4.IsChecked = true;
				chkMute5.IsChecked = true;
				chkMute6.IsChecked = true;
				chkMute8.IsChecked = true;
				chkMute9.IsChecked = true;
				chkMute10.IsChecked = true;
				SetMark("Channel 7 Soloed!");
				QAPLabelColor(1);
			}
			SoloMatrix(7);
			iSoloed = 7;
			UpdateMatrix("");
		}

		/// <summary>
		/// Same steps as SoloChan7, for channel 8, with the toggle-off test likewise inside the
		/// IsExtracted check.
		/// </summary>
		private void SoloChan8()
		{
			if (!IsExtracted)
			{
				if (iSoloed == 8)
				{
					SoloClear();
					return;
				}
				chkMute1.IsChecked = true;
				chkMute2.IsChecked = true;
				chkMute3.IsChecked = true;
				chkMute4.IsChecked = true;
				chkMute5.IsChecked = true;
				chkMute6.IsChecked = true;
				chkMute7.IsChecked = true;
				chkMute9.IsChecked = true;
				chkMute10.IsChecked = true;
				SetMark("Channel 8 Soloed!");
				QAPLabelColor(1);
			}
			SoloMatrix(8);
			iSoloed = 8;
			UpdateMatrix("");
		}

		/// <summary>
		/// Same steps as SoloChan5, for channel 9.
		/// </summary>
		private void SoloChan9()
		{
			if (iSoloed == 9)
			{
				SoloClear();
				return;
			}
			if (!IsExtracted)
			{
				chkMute1.IsChecked = true;
				chkMute2.IsChecked = true;
				chkMute3.IsChecked = true;
				chkMute4.IsChecked = true;
				chkMute5.IsChecked = true;
				chkMute6.IsChecked = true;
				chkMute7.IsChecked = true;
				chkMute8.IsChecked = true;
				chkMute10.IsChecked = true;
				SetMark("Channel 9 Soloed!");
				QAPLabelColor(1);
			}
			SoloMatrix(9);
			iSoloed = 9;
			UpdateMatrix("");
		}

		/// <summary>
		/// Same steps as SoloChan5, for channel 10.
		/// </summary>
		private void SoloChan10()
		{
			if (iSoloed == 10)
			{
				SoloClear();
				return;
			}
			if (!IsExtracted)
			{
				chkMute1.IsChecked = true;
				chkMute2.IsChecked = true;
				chkMute3.IsChecked = true;
				chkMute4.IsChecked = true;
				chkMute5.IsChecked = true;
				chkMute6.IsChecked = true;
				chkMute7.IsChecked = true;
				chkMute8.IsChecked = true;
				chkMute9.IsChecked = true;
				SetMark("Channel 10 Soloed!");
				QAPLabelColor(1);
			}
			SoloMatrix(10);
			iSoloed = 10;
			UpdateMatrix("");
		}

		/// <summary>
		/// Mutes channel 1 by setting its level to 0 and rebuilding the matrix at once. The status
		/// text is skipped while IsWwiseRecall is set, but the label colour is set to 3 in both
		/// cases. MuteChan2 to MuteChan10 do the same for their own channel.
		/// </summary>
		private void MuteChan1()
		{
			Chan1 = 0;
			UpdateMatrix("");
			if (!IsWwiseRecall)
				SetMark("Channel 1 Muted!");
			QAPLabelColor(3);
		}

		private void MuteChan2()
		{
			Chan2 = 0;
			UpdateMatrix("");
			if (!IsWwiseRecall)
				SetMark("Channel 2 Muted!");
			QAPLabelColor(3);
		}

		private void MuteChan3()
		{
			Chan3 = 0;
			UpdateMatrix("");
			if (!IsWwiseRecall)
				SetMark("Channel 3 Muted!");
			QAPLabelColor(3);
		}

		private void MuteChan4()
		{
			Chan4 = 0;
			UpdateMatrix("");
			if (!IsWwiseRecall)
				SetMark("Channel 4 Muted!");
			QAPLabelColor(3);
		}

		private void MuteChan5()
		{
			Chan5 = 0;
			UpdateMatrix("");
			if (!IsWwiseRecall)
				SetMark("Channel 5 Muted!");
			QAPLabelColor(3);
		}

		private void MuteChan6()
		{
			Chan6 = 0;
			UpdateMatrix("");
			if (!IsWwiseRecall)
				SetMark("Channel 6 Muted!");
			QAPLabelColor(3);
		}

		private void MuteChan7()
		{
			Chan7 = 0;
			UpdateMatrix("");
			if (!IsWwiseRecall)
				SetMark("Channel 7 Muted!");
			QAPLabelColor(3);
		}

		private void MuteChan8()
		{
			Chan8 = 0;
			UpdateMatrix("");
			if (!IsWwiseRecall)
				SetMark("Channel 8 Muted!");
			QAPLabelColor(3);
		}

		private void MuteChan9()
		{
			Chan9 = 0;
			UpdateMatrix("");
			if (!IsWwiseRecall)
				SetMark("Channel 9 Muted!");
			QAPLabelColor(3);
		}

		private void MuteChan10()
		{
			Chan10 = 0;
			UpdateMatrix("");
			if (!IsWwiseRecall)
				SetMark("Channel 10 Muted!");
			QAPLabelColor(3);
		}

		/// <summary>
		/// Restores channel 1 to level 1 and then calls AnyChannel_UnChecked rather than
		/// UpdateMatrix directly. The label colour follows the remaining mutes: 3 while
		/// bIsAnyChannelMuted reports one, otherwise 2. UnMuteChan2 to UnMuteChan10 follow the same
		/// steps for their channel.
		/// </summary>
		private void UnMuteChan1()
		{
			Chan1 = 1;
			AnyChannel_UnChecked();
			if (!IsWwiseRecall)
				SetMark("Channel 1 Un-Muted!");
			if (bIsAnyChannelMuted())
			{
				QAPLabelColor(3);
				return;
			}
			QAPLabelColor(2);
		}

		private void UnMuteChan2()
		{
			Chan2 = 1;
			AnyChannel_UnChecked();
			if (!IsWwiseRecall)
				SetMark("Channel 2 Un-Muted!");
			if (bIsAnyChannelMuted())
			{
				QAPLabelColor(3);
				return;
			}
			QAPLabelColor(2);
		}

		private void UnMuteChan3()
		{
			Chan3 = 1;
			AnyChannel_UnChecked();
			if (!IsWwiseRecall)
				SetMark("Channel 3 Un-Muted!");
			if (bIsAnyChannelMuted())
			{
				QAPLabelColor(3);
				return;
			}
			QAPLabelColor(2);
		}

		private void UnMuteChan4()
		{
			Chan4 = 1;
			AnyChannel_UnChecked();
			if (!IsWwiseRecall)
				SetMark("Channel 4 Un-Muted!");
			if (bIsAnyChannelMuted())
			{
				QAPLabelColor(3);
				return;
			}
			QAPLabelColor(2);
		}

		private void UnMuteChan5()
		{
			Chan5 = 1;
			AnyChannel_UnChecked();
			if (!IsWwiseRecall)
				SetMark("Channel 5 Un-Muted!");
			if (bIsAnyChannelMuted())
			{
				QAPLabelColor(3);
				return;
			}
			QAPLabelColor(2);
		}

		private void UnMuteChan6()
		{
			Chan6 = 1;
			AnyChannel_UnChecked();
			if (!IsWwiseRecall)
				SetMark("Channel 6 Un-Muted!");
			if (bIsAnyChannelMuted())
			{
				QAPLabelColor(3);
				return;
			}
			QAPLabelColor(2);
		}

		private void UnMuteChan7()
		{
			Chan7 = 1;
			AnyChannel_UnChecked();
			if (!IsWwiseRecall)
				SetMark("Channel 7 Un-Muted!");
			if (bIsAnyChannelMuted())
			{
				QAPLabelColor(3);
				return;
			}
			QAPLabelColor(2);
		}

		private void UnMuteChan8()
		{
			Chan8 = 1;
			AnyChannel_UnChecked();
			if (!IsWwiseRecall)
				SetMark("Channel 8 Un-Muted!");
			if (bIsAnyChannelMuted())
			{
				QAPLabelColor(3);
				return;
			}
			QAPLabelColor(2);
		}

		private void UnMuteChan9()
		{
			Chan9 = 1;
			AnyChannel_UnChecked();
			if (!IsWwiseRecall)
				SetMark("Channel 9 Un-Muted!");
			if (bIsAnyChannelMuted())
			{
				QAPLabelColor(3);
				return;
			}
			QAPLabelColor(2);
		}

		private void UnMuteChan10()
		{
			Chan10 = 1;
			AnyChannel_UnChecked();
			if (!IsWwiseRecall)
				SetMark("Channel 10 Un-Muted!");
			if (bIsAnyChannelMuted())
			{
				QAPLabelColor(3);
				return;
			}
			QAPLabelColor(2);
		}

		/// <summary>
		/// Channel state of the sound shown: the soloed channel (0: none), the extracted channel
		/// (keys 1 to 0) with the channel count before extracting, and the mono/stereo sums.
		/// IsReversed and IsExtracted mark a temp preview file played in place of the sound.
		/// </summary>
		public int iSoloed = 0;
		public int iExtractedChan = 0;
		private int iPreExtractChanCount = 0;
		public bool IsExtracted = false;
		public bool IsReversed = false;
		public bool IsSummed2Mono = false;
		public bool IsDmixMono = false;
		public bool IsDmixStereo = false;

		/// <summary>
		/// A transfer is processing files; the matrix then keeps every channel on its own output.
		/// </summary>
		public bool IsProcessing = false;

		/// <summary>
		/// The next GetFileInfo takes the cloud copy of a web file that was just extracted.
		/// </summary>
		private bool bExtractedHttp = false;

		/// <summary>
		/// Puts every level back to 1 and drops the solo, but only when a channel is extracted or
		/// the sound is summed to mono. Otherwise it returns with the levels and iSoloed unchanged.
		/// The mute boxes are not touched here.
		/// </summary>
		private void ResetMatrix()
		{
			if (!IsExtracted && !IsSummed2Mono)
				return;

			iSoloed = 0;
			Chan1 = 1;
			Chan2 = 1;
			Chan3 = 1;
			Chan4 = 1;
			Chan5 = 1;
			Chan6 = 1;
			Chan7 = 1;
			Chan8 = 1;
			Chan9 = 1;
			Chan10 = 1;
			UpdateMatrix("");
		}

		/// <summary>
		/// Zeroes all ten levels and then sets the given one to 1, so SoloMatrix(3) leaves only
		/// Chan3 at 1. A number outside 1 to 10 leaves every level at 0. The caller must call
		/// UpdateMatrix for the change to reach the mixer.
		/// </summary>
		private void SoloMatrix(int channel)
		{
			Chan1 = 0;
			Chan2 = 0;
			Chan3 = 0;
			Chan4 = 0;
			Chan5 = 0;
			Chan6 = 0;
			Chan7 = 0;
			Chan8 = 0;
			Chan9 = 0;
			Chan10 = 0;
			switch (channel)
			{
				case 1: Chan1 = 1; break;
				case 2: Chan2 = 1; break;
				case 3: Chan3 = 1; break;
				case 4: Chan4 = 1; break;
				case 5: Chan5 = 1; break;
				case 6: Chan6 = 1; break;
				case 7: Chan7 = 1; break;
				case 8: Chan8 = 1; break;
				case 9: Chan9 = 1; break;
				case 10: Chan10 = 1; break;
			}
		}

		/// <summary>
		/// Builds the mixer matrix for the sound shown and applies it to _SoundPlayer.MixerVST;
		/// nothing happens until a search has run. An empty path means the selected row's path,
		/// used only to count channels. The flat array holds one row of ten inputs per output, so
		/// output o and input i sit at o * 10 + i.
		/// </summary>
		public void UpdateMatrix(string path)
		{
			if (!bSearched)
				return;

			SelectedRow row = GetFileInfo();
			if (path == "")
				path = row.sFullPath;
			// A row path of a single backslash ends the call, unless a transfer is processing.
			if (row.sFullPath == "\\" && !IsProcessing)
				return;

			// With split stereo, the split count from the player is used instead of the row's
			// count, and the stream probe below is skipped.
			int channels = _SoundPlayer._IsSplitStereo ? _SoundPlayer.SplitCount : row.channels;

			// When the channel count is not known yet, it is read from a decoding stream
			if ((IsProcessing || channels == 0) && !_SoundPlayer._IsSplitStereo)
			{
				// If the stream cannot be created, info keeps its default chans of 0 and channels
				// becomes 0; the single-pair branch still routes one input in that case. The
				// decoding stream is freed in finally, even when a call throws.
				int stream = 0;
				BASS_CHANNELINFO info = new BASS_CHANNELINFO();
				try
				{
					if (!path.StartsWith("http"))
						stream = Bass.BASS_StreamCreateFile(path, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
					else
						stream = Bass.BASS_StreamCreateURL(path, 0, BASSFlag.BASS_STREAM_DECODE, null, IntPtr.Zero);
					if (stream != 0)
						Bass.BASS_ChannelGetInfo(stream, info);
					channels = info.chans;
				}
				finally
				{
					if (stream != 0)
						Bass.BASS_StreamFree(stream);
				}
			}

			// With Rewire enabled, the matrix is always six outputs tall, and MM leaves every
			// index unshifted.
			int speakers = _SoundPlayer.speakers;
			int channelOrder = cmbChannelOrder.SelectedIndex;
			if (_SoundPlayer._IsRewireEnabled)
				speakers = 6;

			int sourceChannels = channels;
			int inputs = 10;
			float[] levels = { Chan1, Chan2, Chan3, Chan4, Chan5, Chan6, Chan7, Chan8, Chan9, Chan10 };
			float[] matrix = new float[speakers * inputs];
			int left = 0;
			int right = 1;
			// right starts as output 1 and becomes output 2 for channel order 0 on more than two
			// speakers. Both the single-pair and the downmix routings use it.
			if (channelOrder == 0 && speakers != 2)
				right = 2;

			// A single pair of outputs is used for a mono downmix, a mono sum, an extracted or
			// soloed channel, or a mono source. Every used input feeds both left and right, so a
			// muted channel simply adds 0.
			if (IsDmixMono || IsSummed2Mono || IsExtracted || iSoloed != 0 || sourceChannels == 1)
			{
				// Every source channel goes to the same pair of outputs (or to the center)
				if (mnuMonoToCenter.IsChecked && speakers > 4 && !IsProcessing)
				{
					// With mnuMonoToCenter checked, more than four speakers and no transfer
					// running, left and right both become one output picked by channel order: 1
					// for order 0, 2 for order 1, and 4 otherwise.
					if (channelOrder == 0)
					{
						left = 1;
						right = 1;
					}
					else if (channelOrder == 1)
					{
						left = 2;
						right = 2;
					}
					else
					{
						left = 4;
						right = 4;
					}
				}

				float gain = 1f;
				// Only a two-channel source that is summed or mono-downmixed is scaled: two full
				// inputs then give 0.7 + 0.7 = 1.4 on each output rather than 2. Every other case
				// keeps gain 1.
				if ((IsDmixMono || IsSummed2Mono) && sourceChannels == 2)
					gain = 0.7f;

				// The inputs used are the source count clamped to 1 through 10, so 0 gives 1 and
				// 12 gives 10. For stereo summed to mono on two speakers, Chan1 * 0.7 and Chan2 *
				// 0.7 land in cells 0, 1, 10 and 11. When left equals right, the second write just
				// rewrites the same cell.
				int used = Math.Max(1, Math.Min(sourceChannels, inputs));
				for (int input = 0; input < used; input++)
				{
					matrix[MM(left) * inputs + input] = levels[input] * gain;
					matrix[MM(right) * inputs + input] = levels[input] * gain;
				}
			}
			else if (!IsProcessing && (speakers == 2 || _SoundPlayer._IsFieldRecorder) || chkDMixStereo.IsChecked.Value || IsFreeEdition)
			{
				// Stereo downmix
				int leftOut = MM(0) * inputs;
				// This branch is taken when no transfer runs and there are two speakers or a field
				// recorder. By operator precedence it is also taken whenever chkDMixStereo is
				// checked or IsFreeEdition is set, even during a transfer. leftOut and rightOut
				// are the first cells of the two output rows after MM, so adding an input number
				// picks its column.
				int rightOut = MM(right) * inputs;

				// Counting inputs from 1: for six channels, left gets inputs 1, 3, 4 and 5 and
				// right gets 2, 3, 4 and 6. Four channels give left 1 and 3 and right 2 and 4.
				// Three channels put input 3 on both sides. Inputs 7 and 9 go left, and 8 and 10
				// go right.
				matrix[leftOut] = Chan1;
				if (sourceChannels == 1)
					matrix[rightOut] = 1f;
				else
					matrix[rightOut + 1] = Chan2;

				if (sourceChannels == 3)
				{
					matrix[rightOut + 1] = Chan2;
					matrix[leftOut + 2] = Chan3;
					matrix[rightOut + 2] = Chan3;
				}
				if (sourceChannels == 4)
				{
					matrix[leftOut + 2] = Chan3;
					matrix[rightOut + 3] = Chan4;
				}
				if (sourceChannels >= 5)
				{
					matrix[leftOut + 2] = Chan3;
					matrix[rightOut + 2] = Chan3;
					matrix[leftOut + 3] = Chan4;
					matrix[rightOut + 3] = Chan4;
					matrix[leftOut + 4] = Chan5;
					matrix[rightOut + 5] = Chan6;
				}
				if (sourceChannels >= 7)
					matrix[leftOut + 6] = Chan7;
				if (sourceChannels >= 8)
					matrix[rightOut + 7] = Chan8;
				if (sourceChannels >= 9)
					matrix[leftOut + 8] = Chan9;
				if (sourceChannels >= 10)
					matrix[rightOut + 9] = Chan10;
			}
			else if (!IsProcessing)
			{
				// Surround routing, depending on the selected channel order
				matrix[MM(0) * inputs] = Chan1;
				// Input 1 always feeds output MM(0). Input 2 feeds output 2 under order 0 on more
				// than two speakers, else output 1. Traced for six speakers, order 0, six channels
				// and no offset: inputs 1 to 6 (from 1) go to outputs 0, 2, 1, 5, 3 and 4. For
				// five channels, input 4 skips output 5 and goes to output 3 in the six-speaker
				// block below, with input 5 on output 4.
				if (channelOrder == 0 && speakers != 2)
					matrix[MM(2) * inputs + 1] = Chan2;
				else
					matrix[MM(1) * inputs + 1] = Chan2;

				if (speakers >= 4)
				{
					// A four-channel source puts its third and fourth inputs on outputs 2 and 3,
					// whatever the channel order.
					if (sourceChannels == 4)
					{
						matrix[MM(2) * inputs + 2] = Chan3;
						matrix[MM(3) * inputs + 3] = Chan4;
					}
					else if (channelOrder == 0)
					{
						if (sourceChannels > 2)
							matrix[MM(1) * inputs + 2] = Chan3;
						// The MM(5) < speakers test skips the write when output 5 is past the last
						// output, as on four or five speakers with no offset. With an offset, MM
						// already clamps the index to the last output.
						if (sourceChannels != 5 && sourceChannels > 3 && MM(5) < speakers)
							matrix[MM(5) * inputs + 3] = Chan4;
					}
					else if (channelOrder == 1)
					{
						if (sourceChannels > 2)
							matrix[MM(2) * inputs + 2] = Chan3;
						if (sourceChannels != 5 && sourceChannels > 3)
							matrix[MM(3) * inputs + 3] = Chan4;
					}
					else
					{
						if (sourceChannels > 2 && MM(4) < speakers)
							matrix[MM(4) * inputs + 2] = Chan3;
						if (sourceChannels != 5 && sourceChannels > 3 && MM(5) < speakers)
							matrix[MM(5) * inputs + 3] = Chan4;
					}
				}

				if (speakers >= 6)
				{
					if (channelOrder == 0)
					{
						if (sourceChannels == 5)
						{
							matrix[MM(3) * inputs + 3] = Chan4;
							matrix[MM(4) * inputs + 4] = Chan5;
						}
						else
						{
							if (sourceChannels > 4 || iSoloed == 5)
								matrix[MM(3) * inputs + 4] = Chan5;
							if (sourceChannels > 5 || iSoloed == 6)
								matrix[MM(4) * inputs + 5] = Chan6;
						}
					}
					else if (channelOrder == 1)
					{
						if (sourceChannels == 5)
						{
							matrix[MM(4) * inputs + 3] = Chan4;
							matrix[MM(5) * inputs + 4] = Chan5;
						}
						else
						{
							if (sourceChannels > 4)
								matrix[MM(4) * inputs + 4] = Chan5;
							if (sourceChannels > 5)
								matrix[MM(5) * inputs + 5] = Chan6;
						}
					}
					else if (sourceChannels == 5)
					{
						matrix[MM(2) * inputs + 3] = Chan4;
						matrix[MM(3) * inputs + 4] = Chan5;
					}
					else
					{
						if (sourceChannels > 4)
							matrix[MM(2) * inputs + 4] = Chan5;
						if (sourceChannels > 5)
							matrix[MM(3) * inputs + 5] = Chan6;
					}
				}

				// Inputs 7 and 8 get outputs 6 and 7 only on eight or more speakers. Inputs 9 and
				// 10 get no cell in this branch.
				if (speakers >= 8)
				{
					if (sourceChannels > 6)
						matrix[MM(6) * inputs + 6] = Chan7;
					if (sourceChannels > 7)
						matrix[MM(7) * inputs + 7] = Chan8;
				}
			}
			else
			{
				// While processing, each channel keeps its own output
				if (sourceChannels == 1 && !_SoundPlayer._IsSplitStereo)
					return;

				try
				{
					// The 384-cell array is larger than the 10 x 10 = 100 cells in use; speakers
					// becomes 10, so the copy below reads only the first 100. Each input i keeps
					// output i on the diagonal at cell i * 11, so input 3 (from 0) lands at 33.
					matrix = new float[384];
					speakers = inputs;
					matrix[0] = Chan1;
					// While a solo is active, only input 0's cell is written and the other nine
					// outputs stay silent.
					if (iSoloed == 0)
					{
						int used = Math.Min(sourceChannels, inputs);
						for (int input = 1; input < used; input++)
							matrix[input * inputs + input] = levels[input];
					}
				}
				catch
				{
					SystemSounds.Beep.Play();
					SetMark("Matrix Error:");
				}
			}

			// BASS_Mixer_ChannelSetMatrix takes rows of outputs and columns of inputs, the same
			// layout the flat array was filled in.
			float[,] mixMatrix = new float[speakers, inputs];
			for (int output = 0; output < speakers; output++)
			{
				for (int input = 0; input < inputs; input++)
					mixMatrix[output, input] = matrix[output * inputs + input];
			}
			BassMix.BASS_Mixer_ChannelSetMatrix(_SoundPlayer.MixerVST, mixMatrix);
		}

		/// <summary>
		/// Shifts an output index by twice the cmbChannelOffset index, so outputs move in pairs.
		/// The shift is skipped with Rewire, an offset of 0, a disabled combo or a running
		/// transfer. A result past the last output is clamped to it: eight speakers with index 2
		/// give offset 4, so MM(1) is 5, while MM(4), which would be 8, becomes 7.
		/// </summary>
		private int MM(int value)
		{
			if (_SoundPlayer._IsRewireEnabled)
				return value;

			int speakers = _SoundPlayer.speakers;
			int offset = cmbChannelOffset.SelectedIndex * 2;
			if (offset == 0 || !cmbChannelOffset.IsEnabled || IsProcessing)
				return value;

			value += offset;
			if (value + 1 > speakers)
				return speakers - 1;
			return value;
		}

		/// <summary>
		/// Maximize and restore swap the two buttons' visibility, so only the button for the other
		/// window state is shown.
		/// </summary>
		private void btnTitleBarMaximize_Click(object sender, RoutedEventArgs e)
		{
			WindowState = WindowState.Maximized;
			btnTitleBarMaximize.Visibility = Visibility.Collapsed;
			btnToolBarRestore.Visibility = Visibility.Visible;
		}

		private void btnTitlelBarMinimize_Click(object sender, RoutedEventArgs e)
		{
			WindowState = WindowState.Minimized;
		}

		private void btnToolBarRestore_Click(object sender, RoutedEventArgs e)
		{
			WindowState = WindowState.Normal;
			btnTitleBarMaximize.Visibility = Visibility.Visible;
			btnToolBarRestore.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Toggles the results between the master CPM table and the saved ordinary results. The
		/// checks run in order: login, service status, then the two database files. A new file
		/// present without the main one means a restart is needed before searching. An empty master
		/// table ends the call with the mode switched off.
		/// </summary>
		private void btnSearchCPM_Click(object sender, RoutedEventArgs e)
		{
			if (!IsLoggedinToWP)
			{
				SetMark("Please Log in First!");
				SystemSounds.Beep.Play();
				return;
			}
			if (GeoLocationService.MasterDBOk == "NO")
			{
				ShowMessage(LogEventType.Information, "\r\nThe CPM Database Service Offline:", GeoLocationService.MasterDBMsg, "");
				return;
			}
			if (!File.Exists(_masterDBPath) && !File.Exists(_masterNewDBPath))
			{
				ShowMessage(LogEventType.Information, "\r\nThe CPM Database is still Downloading...", "The Master CPM Database is not fully Downloaded yet.\r\nThis is being done in the background.\r\n\r\nTry again in a few minutes!", "");
				return;
			}
			if (!File.Exists(_masterDBPath) && File.Exists(_masterNewDBPath))
			{
				ShowMessage(LogEventType.Information, "\r\nThe CPM Database is now Ready!", "The Master CPM Database was Downloaded and is now ready to use.  Restart ElveZo to be able to start searching the CPM also directly from the Results List!   8)", "");
				return;
			}
			if (_MasterSoundDataTable.Rows.Count == 0)
			{
				IsCPMasterDBFiles = false;
				return;
			}

			if (!IsCPMasterDBFiles)
			{
				// While the background CPM search thread is set, switching on is refused with no
				// message.
				if (_backgroundCPMSearchThread != null)
					return;

				// ImportRow copies each row into _SoundDataTable, so the master table keeps its
				// own rows.
				_SoundDataTable.Rows.Clear();
				foreach (DataRow masterRow in _MasterSoundDataTable.Rows)
					_SoundDataTable.ImportRow(masterRow);

				IsUnPurchasedCP = true;
				IsCPMasterDBFiles = true;
				// The current foreground brush is kept so that switching off can restore it; both
				// foreground and background get that brush back.
				_preview_CPMButton_color = btnSearchCPM.Foreground;
				btnSearchCPM.Foreground = new SolidColorBrush(Color.FromArgb(255, 220, 250, 250));
				btnSearchCPM.Background = new SolidColorBrush(Color.FromArgb(255, 220, 250, 250));
				return;
			}

			// Switching off refills the results from _backSoundDataTable in the same row-by-row
			// way.
			_SoundDataTable.Rows.Clear();
			foreach (DataRow backRow in _backSoundDataTable.Rows)
				_SoundDataTable.ImportRow(backRow);

			IsUnPurchasedCP = false;
			IsCPMasterDBFiles = false;
			btnSearchCPM.Foreground = _preview_CPMButton_color;
			btnSearchCPM.Background = _preview_CPMButton_color;
		}

		private void mnuDisableCPMSearch_Unchecked(object sender, RoutedEventArgs e)
		{
			settings.IsEnableMasterDBSearch = true;
			btnSearchCPM.Visibility = Visibility.Visible;
		}

		private void mnuDisableCPMSearch_Checked(object sender, RoutedEventArgs e)
		{
			settings.IsEnableMasterDBSearch = false;
			// Hidden, unlike Collapsed, keeps the button's space in the layout.
			btnSearchCPM.Visibility = Visibility.Hidden;
		}

		private void btnCPMBuyNow_Click(object sender, RoutedEventArgs e)
		{
			// The engine file is checked only for existence before its folder is opened.
			string cpmPath = GetCPMPath();
			if (!File.Exists(cpmPath))
			{
				ShowMessage(LogEventType.Information, "The CloudPacks Engine doesn't look to be Installed!", "Please Re-Run the ElveZo Full Installer OR you grab the update it from the Main Downloads Page..\r\n\r\n", "Expected path: " + cpmPath);
				return;
			}
			OpenContainingFolder();
		}

		private void treeCloud_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// A click on the cloud root toggles it and recounts it. Unlike the other roots, its
			// expanded state is not written to settings.
			treeCloud.IsExpanded = !treeCloud.IsExpanded;
			set_treeCloudPack_Count();
			isRootClicked = true;
		}

		private void treeGroups_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Each root click toggles the branch, stores the new state in settings, refreshes the
			// count label where the branch has one, and sets isRootClicked.
			treeGroups.IsExpanded = !treeGroups.IsExpanded;
			settings.treeGroupExpanded = treeGroups.IsExpanded;
			set_treeGroups_Count();
			isRootClicked = true;
		}

		public void set_treeGroups_Count()
		{
			// The count label lives in the item's template, so FindName gives null before the
			// template is applied and the update is skipped. An empty branch shows no number
			// instead of 0. The other set_tree*_Count methods work the same way on their own
			// branch.
			Label countLabel = (Label)treeGroups.Template.FindName("lblCount", treeGroups);
			if (countLabel != null)
				countLabel.Content = treeGroups.Items.Count == 0 ? "" : treeGroups.Items.Count.ToString();
		}

		public void set_treeImports_Count()
		{
			Label countLabel = (Label)treeImports.Template.FindName("lblCount", treeImports);
			if (countLabel != null)
				countLabel.Content = treeImports.Items.Count == 0 ? "" : treeImports.Items.Count.ToString();
		}

		public void set_treeCloudPack_Count()
		{
			Label countLabel = (Label)treeCloud.Template.FindName("lblCount", treeCloud);
			if (countLabel != null)
				countLabel.Content = treeCloud.Items.Count == 0 ? "" : treeCloud.Items.Count.ToString();
		}

		public void set_treeCollection_Count()
		{
			Label countLabel = (Label)treeCollections.Template.FindName("lblCount", treeCollections);
			if (countLabel != null)
				countLabel.Content = treeCollections.Items.Count == 0 ? "" : treeCollections.Items.Count.ToString();
		}

		public void set_treeFavorite_Count()
		{
			Label countLabel = (Label)treeFavoriteSearches.Template.FindName("lblCount", treeFavoriteSearches);
			if (countLabel != null)
				countLabel.Content = treeFavoriteSearches.Items.Count == 0 ? "" : treeFavoriteSearches.Items.Count.ToString();
		}

		private void treeImports_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			treeImports.IsExpanded = !treeImports.IsExpanded;
			settings.treeImportsExpanded = treeImports.IsExpanded;
			set_treeImports_Count();
			isRootClicked = true;
		}

		private void treeCollections_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			treeCollections.IsExpanded = !treeCollections.IsExpanded;
			settings.treeLibraryExpanded = treeCollections.IsExpanded;
			set_treeCollection_Count();
			isRootClicked = true;
		}

		private void treeXfers_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			treeXfers.IsExpanded = !treeXfers.IsExpanded;
			settings.treeXfersExpanded = treeXfers.IsExpanded;
			isRootClicked = true;
		}

		private void treePaths_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			treePaths.IsExpanded = !treePaths.IsExpanded;
			settings.treePathsExpanded = treePaths.IsExpanded;
			isRootClicked = true;
		}

		private void treeRecentSearches_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			treeRecentSearches.IsExpanded = !treeRecentSearches.IsExpanded;
			settings.treeRecentSearchesExpanded = treeRecentSearches.IsExpanded;
			isRootClicked = true;
		}

		private void treeHistory_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			treeHistory.IsExpanded = !treeHistory.IsExpanded;
			settings.treeHistoryExpanded = treeHistory.IsExpanded;
			isRootClicked = true;
		}

		private void treeWwise_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			treeWwise.IsExpanded = !treeWwise.IsExpanded;
			settings.treeWwiseExpanded = treeWwise.IsExpanded;
			isRootClicked = true;
		}

		private void treeFavoriteSearches_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			treeFavoriteSearches.IsExpanded = !treeFavoriteSearches.IsExpanded;
			settings.treeFavoriteSearchesExpanded = treeFavoriteSearches.IsExpanded;
			set_treeFavorite_Count();
			isRootClicked = true;
		}

		#region Side trees: imports, groups, cloud packs, libraries, categories

		/// <summary>
		/// Rows of a query on the current database ("" table when it fails).
		/// </summary>
		private DataTable SelectFromCurrentDB(string sql)
		{
			// The table stays empty when there is no connection or the query throws. The error is
			// logged, not shown, so callers can loop over Rows without a null test.
			DataTable table = new DataTable();
			try
			{
				System.Data.Common.DbConnection connection = dbc.dbConnection;
				if (connection == null)
					return table;
				using (System.Data.Common.DbCommand cmd = clsGetConnection.GetCommand(connection))
				{
					cmd.CommandText = sql;
					cmd.Connection = connection;
					// The server command has a reader of its own, whose GetSchemaTable gives the rows.
					if (cmd is CubeSqlCommand cube)
						using (CubeSqlDataReader reader = cube.ExecuteReader())
							return reader == null ? table : reader.GetSchemaTable();
					using (System.Data.Common.DbDataReader reader = cmd.ExecuteReader())
						table.Load(reader);
				}
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, "SelectFromCurrentDB: " + ex.Message);
			}
			return table;
		}

		/// <summary>
		/// Imports and cloud packs share this query. ReadImports and ReadCloudPacks split its rows
		/// by the CloudPack- name prefix, so each row lands in exactly one of the two trees.
		/// </summary>
		private const string ImportsQuery = "SELECT idImport, FolderPath, DateAdded, idGroup, ImportName, isDimmed, useDriveId FROM imports ORDER BY ImportName";

		/// <summary>
		/// Fills treeImports with the imports of the database (cloud packs go to treeCloud).
		/// </summary>
		public void ReadImports()
		{
			// The tree is cleared first, so a failed query leaves it empty rather than stale.
			treeImports.Items.Clear();
			foreach (System.Data.DataRow row in SelectFromCurrentDB(ImportsQuery).Rows)
			{
				string name = Convert.ToString(row["ImportName"]);
				if (name.StartsWith("CloudPack-"))
					continue;
				// A null useDriveId becomes 0. The other columns go through Convert.ToString,
				// which gives an empty string for DBNull.
				treeImports.Items.Add(new TreeItemCheck(Convert.ToString(row["idImport"]), Convert.ToString(row["FolderPath"]), Convert.ToString(row["DateAdded"]),
					Convert.ToString(row["idGroup"]), name, Convert.ToString(row["isDimmed"]), row["useDriveId"] == DBNull.Value ? 0 : Convert.ToInt32(row["useDriveId"])));
			}
			set_treeImports_Count();
		}

		/// <summary>
		/// Fills treeGroups with the groups of the database.
		/// </summary>
		public void ReadGroups()
		{
			treeGroups.Items.Clear();
			// Groups arrive sorted by name from the query itself and are added in that order.
			foreach (System.Data.DataRow row in SelectFromCurrentDB("SELECT idGroup, GroupName, Color, isDimmed FROM groups ORDER BY GroupName").Rows)
			{
				treeGroups.Items.Add(new TreeItemCheck(Convert.ToString(row["idGroup"]), Convert.ToString(row["GroupName"]), Convert.ToString(row["Color"]), Convert.ToString(row["isDimmed"])));
			}
			set_treeGroups_Count();
		}

		/// <summary>
		/// Fills treeCloud with the cloud packs of the database (imports named "CloudPack-SKU");
		/// refresh also asks the Cloud Pack Manager which packs it holds.
		/// </summary>
		public void ReadCloudPacks(bool refresh)
		{
			treeCloud.Items.Clear();
			foreach (System.Data.DataRow row in SelectFromCurrentDB(ImportsQuery).Rows)
			{
				string name = Convert.ToString(row["ImportName"]);
				if (!name.StartsWith("CloudPack-"))
					continue;
				treeCloud.Items.Add(new TreeItemCloud(Convert.ToString(row["idImport"]), Convert.ToString(row["FolderPath"]), Convert.ToString(row["DateAdded"]),
					Convert.ToString(row["idGroup"]), name, Convert.ToString(row["isDimmed"]), row["useDriveId"] == DBNull.Value ? 0 : Convert.ToInt32(row["useDriveId"])));
			}
			set_treeCloudPack_Count();
			// refresh sends the request over ServerPipe only when the pipe exists; the tree is
			// filled from the database either way.
			if (refresh && ServerPipe != null)
				ServerPipe.PushMessage(BH_LM_COMMAND.REQUEST_EXISTCPINBHDB.ToString());
		}

		/// <summary>
		/// Fills treeCollections from the library file (libraryDefault.lib in the documents
		/// folder: a "Libs" element with one child per library).
		/// </summary>
		public void ReadLibs()
		{
			// Each child of the Libs element is a library whose element name is its encoded name.
			// Roots are built in full at once and marked loaded, so LoadLib is not needed for
			// them. A missing or unreadable file leaves the tree empty, and the count is refreshed
			// in every case.
			treeCollections.Items.Clear();
			string libPath = GetMyDocPath() + "libraryDefault.lib";
			if (File.Exists(libPath))
			{
				try
				{
					System.Xml.XmlDocument document = new System.Xml.XmlDocument();
					document.Load(libPath);
					System.Xml.XmlNode libs = document.SelectSingleNode("Libs");
					if (libs != null)
					{
						foreach (System.Xml.XmlNode node in libs.ChildNodes)
						{
							LibraryTreeItem item = new LibraryTreeItem();
							item.label.Content = decodeForXML(node.Name);
							item.imgFolder.Visibility = Visibility.Collapsed;
							item.innerXML = node.InnerXml;
							item.isContentLoaded = true;
							treeCollections.Items.Add(item);
							BuildNodes(item, node);
						}
					}
				}
				catch (Exception ex)
				{
					Utils.LogWrite(LogEventType.Error, "ReadLibs: " + ex.Message);
				}
			}
			set_treeCollection_Count();
		}

		/// <summary>
		/// Set by every change of the Libraries tree; WindowClosing then saves the tree with
		/// SaveLibFile.
		/// </summary>
		public static bool isLibUpdated = false;

		/// <summary>
		/// The row a mouse press started on in the Libraries tree and where it was pressed; the
		/// drop handler of LibraryTreeItem treats a set item as an internal move.
		/// </summary>
		public LibraryTreeItem currentDraggingItem;
		public Point startPeekTreePoint;

		/// <summary>
		/// The parent deleteNode looks in; set by the drop handler around its call only.
		/// </summary>
		public LibraryTreeItem globalParent;

		/// <summary>
		/// Adds the children of a library element of the .lib XML to treeNode: &lt;sfile&gt;
		/// elements become sound items (the text is the path), any other element a folder named
		/// after it. A folder saved expanded is built at once; a collapsed one keeps its content
		/// in innerXML behind the "Loading..." placeholder until it is expanded.
		/// </summary>
		public void BuildNodes(LibraryTreeItem treeNode, System.Xml.XmlNode node)
		{
			foreach (System.Xml.XmlNode child in node.ChildNodes)
			{
				// Text, comment and other non-element nodes are skipped.
				if (child.NodeType != System.Xml.XmlNodeType.Element)
					continue;
				// Exported counts only when the attribute text is exactly True.
				bool exported = child.Attributes["Exported"] != null && child.Attributes["Exported"].Value == "True";
				LibraryTreeItem item = new LibraryTreeItem();
				item.imgCollection.Visibility = Visibility.Collapsed;
				item.AllowDrop = true;
				item.Exported = exported;
				if (child.Name == "sfile")
				{
					// The stored path keeps the form written in the file; only the label and the
					// http test use the decrypted text.
					item.path = child.InnerText;
					string path = Encryption.Decrypt(item.path);
					item.label.Content = Utils.getFileNameFromHttpPath(path);
					item.imgFolder.Visibility = Visibility.Collapsed;
					item.btnTreeAdd.Visibility = Visibility.Collapsed;
					item.isSoundFile = true;
					item.isHTTP = path.StartsWith("http");
					item.Opacity = exported ? 0.5 : 1.0;
					treeNode.Items.Add(item);
				}
				else
				{
					item.label.Content = decodeForXML(child.Name);
					item.innerXML = child.InnerXml;
					treeNode.Items.Add(item);
					// A folder element with no children is dimmed and gets no placeholder.
					if (!child.HasChildNodes)
						item.Opacity = 0.5;
					else if (child.Attributes["IsExpanded"] != null && child.Attributes["IsExpanded"].Value == "True")
					{
						BuildNodes(item, child);
						// The children are built before the folder is expanded, so it opens with
						// its full content.
						item.IsExpanded = true;
					}
					else
						item.CreateChildNode(item, null);
				}
			}
		}

		/// <summary>
		/// Loads the content of a library root that was left unloaded from libraryDefault.lib.
		/// </summary>
		public void LoadLib(LibraryTreeItem item)
		{
			string libPath = GetMyDocPath() + "libraryDefault.lib";
			try
			{
				if (!File.Exists(libPath))
					return;
				System.Xml.XmlDocument document = new System.Xml.XmlDocument();
				document.Load(libPath);
				// The label is encoded again to rebuild the element name. A library whose label no
				// longer matches an element in the file is left unchanged.
				System.Xml.XmlNode node = document.SelectSingleNode("Libs/" + encodeForXML(item.label.Content.ToString()));
				if (node == null)
					return;
				// Existing children, such as a placeholder, are removed before the rebuild so
				// nothing is listed twice.
				item.Items.Clear();
				item.innerXML = node.InnerXml;
				BuildNodes(item, node);
				item.isContentLoaded = true;
				item.labelClickToLoad.Visibility = Visibility.Collapsed;
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, "LoadLib: " + ex.Message);
			}
		}

		/// <summary>
		/// Writes the whole Libraries tree to libraryDefault.lib. close is set when the window is
		/// closing, and then no status message is shown.
		/// </summary>
		public void SaveLibFile(bool close)
		{
			// isLibSaveComplete is false for the whole write and is set back in finally, even when
			// the write throws.
			isLibSaveComplete = false;
			try
			{
				string xml = new LibraryTreeItem().CreateXMLForNode(treeCollections);
				// An empty result writes nothing and leaves isLibUpdated set, so the changes stay
				// flagged as unsaved.
				if (xml.Length > 0)
				{
					File.WriteAllText(GetMyDocPath() + "libraryDefault.lib", xml);
					isLibUpdated = false;
					if (!close)
						SetMark("Libraries Saved!");
				}
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, "SaveLibFile: " + ex.Message);
			}
			finally
			{
				isLibSaveComplete = true;
			}
		}

		/// <summary>
		/// After an export: exported sound items are dimmed, the others shown in full; folders are
		/// dimmed while empty.
		/// </summary>
		public void applyConstraintsToLibs(LibraryTreeItem treeNode)
		{
			try
			{
				foreach (LibraryTreeItem item in treeNode.Items)
				{
					if (item.isSoundFile)
						item.Opacity = item.Exported ? 0.5 : 1.0;
					else
					{
						// A folder takes its opacity from its own child count before its children
						// are visited, so a folder holding only exported sounds stays at full
						// opacity.
						item.Opacity = item.Items.Count == 0 ? 0.5 : 1.0;
						applyConstraintsToLibs(item);
					}
				}
			}
			catch (Exception e)
			{
				ShowError("applyConstraintsToLibs", e.Message);
			}
		}

		/// <summary>
		/// Removes the sound item with this path (case ignored) from globalParent, so a sound
		/// dragged within the tree leaves its old place; without globalParent nothing is removed.
		/// </summary>
		public void deleteNode(string path)
		{
			if (globalParent == null)
				return;
			// item.path holds the stored form, so path must be given in that form too. Only the
			// first match is removed.
			LibraryTreeItem found = globalParent.Items.OfType<LibraryTreeItem>().FirstOrDefault(x => x.isSoundFile && string.Compare(x.path, path, StringComparison.OrdinalIgnoreCase) == 0);
			if (found == null)
				return;
			globalParent.Items.Remove(found);
			// An emptied parent is dimmed, the same as an empty folder in BuildNodes.
			if (globalParent.Items.Count == 0)
				globalParent.Opacity = 0.5;
		}

		/// <summary>
		/// Sorts the children of a folder or collection by name, folders before sound items.
		/// </summary>
		public void SortTreeViewItem(LibraryTreeItem treeNode)
		{
			// false sorts before true, so folders come before sound items, and names compare
			// ordinally with case ignored. Only LibraryTreeItem children are collected, so only
			// they are added back after Clear.
			List<LibraryTreeItem> items = treeNode.Items.OfType<LibraryTreeItem>()
				.OrderBy(x => x.isSoundFile)
				.ThenBy(x => Convert.ToString(x.label.Content), StringComparer.OrdinalIgnoreCase)
				.ToList();
			treeNode.Items.Clear();
			foreach (LibraryTreeItem item in items)
				treeNode.Items.Add(item);
		}

		/// <summary>
		/// "Create Database from Collection": a copy of the current database named after the
		/// library, beside it, keeps only the records of the library's sound files
		/// (settings.fileNamesToShow_LIB / foldersToShow_LIB, quoted SQL lists) and is then opened.
		/// </summary>
		public void createDbFromLib(string libName)
		{
			string source = settings.strDatabase;
			if (clsGetConnection.whichCon != "sqlite" || !File.Exists(source))
			{
				ShowError("Create Database from Collection", "Only a local SQLite database can be copied.");
				return;
			}
			HashSet<string> files = new HashSet<string>(ParseSqlList(settings.fileNamesToShow_LIB));
			HashSet<string> folders = new HashSet<string>(ParseSqlList(settings.foldersToShow_LIB));
			// Both lists must hold at least one value, or no database is created.
			if (files.Count == 0 || folders.Count == 0)
			{
				ShowMessage(LogEventType.Information, "", "The Collection holds no sound files.", null);
				return;
			}
			string target;
			DatabaseController dbcNew = new DatabaseController();
			try
			{
				// The target goes beside the source and is named after the library, with
				// CreateUniqueFilename choosing the final name.
				target = CreateUniqueFilename(Path.Combine(Path.GetDirectoryName(source), libName + ".db"));
				File.Copy(source, target);
				if (!dbcNew.Create(target))
				{
					ShowError("Create Database from Collection", "Couldn't open " + target);
					return;
				}
				List<int> others = new List<int>();
				foreach (System.Data.DataRow row in dbcNew.SelectData("id, folder, filename").Rows)
				{
					// A record stays only if its file name is in one list and its folder in the
					// other, each tested on its own. With files {a.wav} and folders {X}, record
					// (X, a.wav) stays, while (Y, a.wav) and (X, b.wav) are deleted.
					if (!files.Contains(Convert.ToString(row["filename"])) || !folders.Contains(Convert.ToString(row["folder"])))
						others.Add(Convert.ToInt32(row["id"]));
				}
				dbcNew.Delete(others.ToArray());
			}
			catch (Exception ex)
			{
				ShowError("Create Database from Collection", ex.Message);
				return;
			}
			finally
			{
				// The new database is closed on every path, including failures. OpenDatabase runs
				// only after the copy and the deletes got through.
				dbcNew.Close(2);
			}
			OpenDatabase(target);
		}

		/// <summary>
		/// The values of a list such as "'kick.wav','it''s.wav'" (quotes doubled inside).
		/// </summary>
		private static List<string> ParseSqlList(string list)
		{
			// Only text between quotes is taken; commas and anything else outside are passed over
			// by IndexOf. Traced on 'kick.wav','it''s.wav': the first value ends at the quote
			// before the comma, i steps past it, and IndexOf finds the next opening quote. The
			// doubled quote inside is read as one, giving kick.wav and it's.wav. An empty string
			// gives an empty list, and a value with no closing quote runs to the end.
			List<string> values = new List<string>();
			int i = 0;
			while ((i = list.IndexOf('\'', i)) >= 0)
			{
				System.Text.StringBuilder value = new System.Text.StringBuilder();
				i++;
				while (i < list.Length)
				{
					if (list[i] == '\'')
					{
						// A quote followed by another quote is one escaped quote and the value
						// goes on; a lone quote ends the value.
						if (i + 1 < list.Length && list[i + 1] == '\'')
						{
							value.Append('\'');
							i += 2;
							continue;
						}
						break;
					}
					value.Append(list[i++]);
				}
				values.Add(value.ToString());
				i++;
			}
			return values;
		}

		/// <summary>
		/// The UCS category lists (UCS\*.csv beside the program) offered in cmbUCS; the file name
		/// without extension is the language identifier.
		/// </summary>
		private void AddUCSFiles()
		{
			cmbUCS.Items.Clear();
			// Index 0 switches UCS off (WindowChunks and the UCS refresh test for it).
			cmbUCS.Items.Add("(disabled)");
			string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UCS");
			if (!Directory.Exists(dir))
				return;
			// Directory.GetFiles promises no order, so the list follows the order the file system
			// returns.
			foreach (string file in Directory.GetFiles(dir, "*.csv"))
				cmbUCS.Items.Add(Path.GetFileNameWithoutExtension(file));
		}

		/// <summary>
		/// Fills treeUCS from the UCS list chosen in cmbUCS (one item per category with its
		/// subcategories below) and loads it into the UCS manager the metadata refresh uses.
		/// </summary>
		public void ReadCategories()
		{
			treeUCS.Items.Clear();
			// The CatID list is replaced before the early return, so a disabled or missing list
			// leaves it empty.
			_CatID_List = new List<string>();
			// With nothing selected yet, the saved choice in settings.strCmbUCS is used.
			string identifier = Convert.ToString(cmbUCS.SelectedValue ?? settings.strCmbUCS);
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UCS", identifier + ".csv");
			if (identifier == "" || identifier == "(disabled)" || !File.Exists(path))
				return;
			// Both the manager and CategoryManager get the identifier in lower case.
			ucsManager.LoadUCSFile(path, identifier.ToLower());
			List<CategoryModel> models = new List<CategoryModel>();
			// The grouping below reads models right after Subscribe, so it sees only the models
			// delivered during that call.
			CategoryManager.CreateData(path, identifier.ToLower()).Subscribe(m => models.Add(m));
			// GroupBy keeps the order in which each category first appears among the models, and
			// the subcategories keep theirs.
			foreach (IGrouping<string, CategoryModel> group in models.GroupBy(m => m.Category))
			{
				TreeItemCategory parent = new TreeItemCategory();
				parent.label.Content = group.Key;
				foreach (CategoryModel model in group)
				{
					TreeItemCategory child = new TreeItemCategory();
					child.label.Content = model.SubCategory;
					child.Tag = model;
					child.ToolTip = model.Explanations;
					parent.Items.Add(child);
					if (!string.IsNullOrEmpty(model.CatID))
						_CatID_List.Add(model.CatID);
				}
				treeUCS.Items.Add(parent);
			}
		}

		/// <summary>
		/// Ctrl+click on a category: it becomes a favourite search (category, subcategory).
		/// </summary>
		public void AddCategoryFocusItem(string category, string subCategory)
		{
			storedSearchTermItem item = new storedSearchTermItem();
			// Header uses UTC time, while Date and Time use local time.
			item.Header = DateTime.UtcNow.ToString();
			item.Date = DateTime.Now.ToShortDateString();
			item.Time = DateTime.Now.ToShortTimeString();
			// Fields and Values are parallel tab-separated lists of four slots, with the last two
			// empty.
			item.Fields = "Category\tSubcategory\t\t";
			item.Values = category + "\t" + subCategory + "\t\t";
			ptH.AddFaveSearchTerms(item);
			SetMark("Added to Favorites: " + category + (subCategory != "" ? " / " + subCategory : ""));
		}

		/// <summary>
		/// Files dropped on a category get its category, subcategory and CatID in the database.
		/// </summary>
		public void applyCategory(string[] files, string mainCat, string subCat, string catID, string catShort)
		{
			if (!ChkPrevileges("UPDATE", dbc))
				return;
			int changed = 0;
			foreach (string file in files)
			{
				// Records are matched by file name alone, so the folder of a dropped file plays no
				// part.
				System.Data.DataRow record = dbc.getResultRecordByFileName(Path.GetFileName(file));
				if (record == null)
					continue;
				string id = Convert.ToString(record["id"]);
				dbc.UpdateSoundField(id, "category", mainCat);
				dbc.UpdateSoundField(id, "subcategory", subCat);
				// short_id is left unchanged when no CatID is given; category and subcategory are
				// always written.
				if (!string.IsNullOrEmpty(catID))
					dbc.UpdateSoundField(id, "short_id", catID);
				changed++;
			}
			SetMark(changed + " file(s) categorized: " + mainCat + (subCat != "" ? " / " + subCat : ""));
			// The results are refilled only when at least one record changed.
			if (changed > 0)
				FillResults(false);
		}

		#endregion Side trees

		#region Peek tree

		/// <summary>
		/// Rebuilds the peek tree branches (recent and favourite searches, history, transfers,
		/// paths, Wwise objects); full also hands the tree and the settings to the handler first.
		/// </summary>
		public void RefreshPeekTree(bool full)
		{
			if (full)
			{
				ptH.SetPeekTree(treePeekTree);
				ptH.SetSettings(settings);
			}
			ptH.BuildPeekTreeRecentItems();
			ptH.BuildPeekTreeFaveItems();
			ptH.BuildPeekTreeHistoryItems();
			ptH.BuildPeekTreeXfers();
			ptH.BuildPeekTreeTransferPaths();
			// Wwise items are built only outside the free edition; the other branches are built in
			// every edition.
			if (!IsFreeEdition)
				ptH.BuildPeekTreeWwiseItems();
		}

		/// <summary>
		/// Reloads side-tree sections from the database: 0 all, 1 groups, 2 imports, 3 cloud packs.
		/// </summary>
		public void PeekTreeFill(int mode = 0)
		{
			// Mode 0 also rebuilds the peek tree without handing it over again. Mode 3 reloads the
			// cloud packs without sending the pipe request. Any other value does nothing.
			if (mode == 0 || mode == 1) ReadGroups();
			if (mode == 0 || mode == 2) ReadImports();
			if (mode == 0 || mode == 3) ReadCloudPacks(false);
			if (mode == 0) RefreshPeekTree(false);
		}

		/// <summary>
		/// The label width of a peek tree item: the tree's width less the indent and icons.
		/// </summary>
		public double PeekTreeItemWidthValue()
		{
			// Before layout, ActualWidth is 0 and the saved column width is used. The result never
			// drops below 60: a width of 300 gives 210, and 120 gives 60.
			double width = treePeekTree.ActualWidth > 0 ? treePeekTree.ActualWidth : settings.layoutColumn2Width;
			return Math.Max(60.0, width - 90.0);
		}

		#endregion Peek tree


		#region Peek tree and cloud buttons

		/// <summary>
		/// Shows (true) or hides the cloud-pack controls: the CloudPacks search button (when
		/// enabled in the options) and the buy button of an unpurchased pack.
		/// </summary>
		public void ShowCloudControls(bool bToggle)
		{
			// Hidden keeps the buttons' space in the layout; the buy button also needs
			// IsUnPurchasedCP.
			btnSearchCPM.Visibility = (bToggle && settings.IsEnableMasterDBSearch) ? Visibility.Visible : Visibility.Hidden;
			btnCPMBuyNow.Visibility = (bToggle && IsUnPurchasedCP) ? Visibility.Visible : Visibility.Hidden;
		}

		/// <summary>
		/// The right sidebar folds away: its column shrinks to the expander header.
		/// </summary>
		private void expRight_Collapsed(object sender, RoutedEventArgs e)
		{
			settings.expRightExpanded = false;
			// Only column 1 is resized, and only when the grid has that column.
			if (grdLayoutRoot.ColumnDefinitions.Count > 1)
				grdLayoutRoot.ColumnDefinitions[1].Width = GridLength.Auto;
		}

		/// <summary>
		/// F12 and the CPM button: the login window, or the Cloud Pack Manager when logged in.
		/// </summary>
		private void btnCPM_Click(object sender, RoutedEventArgs e)
		{
			if (!IsLoggedinToWP)
			{
				// The launch flags are reset before the login dialog opens; ShowDialog blocks
				// until that dialog closes.
				IsCPMAutoLaunch = false;
				IsStoreView = false;
				SKUForLaunchCPM = "";
				_loginWindow = new WindowLogin(this, false);
				_loginWindow.ShowDialog();
			}
			else
				LaunchCPM(false, false, "");
			// e is null when the method is called from code rather than by a click.
			if (e != null)
				e.Handled = true;
		}

		/// <summary>
		/// Ctrl+L: a new, empty library under Libraries.
		/// </summary>
		private void btnPeekTreeLibraryAdd_Click(object sender, RoutedEventArgs e)
		{
			LibraryTreeItem item = new LibraryTreeItem();
			string name = "NewLibrary";
			// The name is replaced with the next candidate from createNewName until no root
			// library has it.
			while (treeCollections.Items.OfType<LibraryTreeItem>().Any(x => Convert.ToString(x.label.Content) == name))
				name = item.createNewName(name);
			item.label.Content = name;
			item.imgFolder.Visibility = Visibility.Collapsed;
			item.imgCollection.Visibility = Visibility.Visible;
			// A new library has no content to load, so it is marked loaded right away.
			item.isContentLoaded = true;
			treeCollections.Items.Add(item);
			treeCollections.IsExpanded = true;
			item.IsSelected = true;
			isLibUpdated = true;
			set_treeCollection_Count();
			if (e != null)
				e.Handled = true;
		}

		/// <summary>
		/// Loads libraries from a .lib file into Libraries.
		/// </summary>
		private void btnLibraryLoad_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// A fresh LibraryTreeItem is created only to run its import handler, which fills
			// Libraries.
			new LibraryTreeItem().mnuImportLibFile_Click(sender, e);
			set_treeCollection_Count();
			e.Handled = true;
		}

		/// <summary>
		/// Creates a group (name and colour) in the group window.
		/// </summary>
		private void btnPeekTreeCreateGroup_Click(object sender, RoutedEventArgs e)
		{
			// Lite editions and users without INSERT rights get no window.
			if (IsLite)
			{
				SystemSounds.Beep.Play();
				SetMark("Groups are NOT available in this Edition!");
				return;
			}
			if (!ChkPrevileges("INSERT", dbc))
				return;
			WindowGroupColors window = new WindowGroupColors();
			window.Owner = this;
			window.ShowDialog();
			e.Handled = true;
		}

		/// <summary>
		/// Shows or hides the peek tree settings panel.
		/// </summary>
		private void btnSettingsPeekTreeWise_Click(object sender, RoutedEventArgs e)
		{
			grdPeeKTreeSettings.Visibility = grdPeeKTreeSettings.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
			e.Handled = true;
		}

		/// <summary>
		/// The delete mark of the selected peek tree item.
		/// </summary>
		private void imgTreeDelete_MouseUp(object sender, MouseButtonEventArgs e)
		{
			TreeItemDelete item = treePeekTree.SelectedItem as TreeItemDelete;
			if (item == null)
			{
				SystemSounds.Beep.Play();
				return;
			}
			// A new MouseUp event is raised on the item's own delete image, so that item's handler
			// does the deleting.
			item.imgTreeDelete.RaiseEvent(new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, e.ChangedButton) { RoutedEvent = UIElement.MouseUpEvent });
			e.Handled = true;
		}

		/// <summary>
		/// Copies the file of the selected peek tree item into the transfer folder and lists it
		/// under Transfers.
		/// </summary>
		private void imgTreeTransfer_MouseUp(object sender, MouseButtonEventArgs e)
		{
			// The event is marked handled first, so the early returns below are covered too.
			e.Handled = true;
			TreeItemDelete item = treePeekTree.SelectedItem as TreeItemDelete;
			if (item == null || string.IsNullOrEmpty(item.sKey) || !File.Exists(item.sKey))
			{
				SystemSounds.Beep.Play();
				return;
			}
			if (string.IsNullOrEmpty(settings.strTransferPath) || !Directory.Exists(settings.strTransferPath))
			{
				SystemSounds.Beep.Play();
				SetMark("Set a Transfer Path first!");
				return;
			}
			string target = Path.Combine(settings.strTransferPath, Path.GetFileName(item.sKey));
			try
			{
				// Passing false means an existing file of that name is not overwritten. The copy
				// then throws, which is logged and reported as Transfer Failed.
				File.Copy(item.sKey, target, false);
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, "imgTreeTransfer_MouseUp: " + ex.Message);
				SetMark("Transfer Failed!");
				return;
			}
			// Only a successful copy is listed under Transfers, with both the source and the new
			// path.
			ptH.AddXferItem(item.sKey, target, Path.GetFileName(item.sKey), "");
			SetMark("Transferred: " + Path.GetFileName(target));
		}

		#endregion Peek tree and cloud buttons

	}
}
