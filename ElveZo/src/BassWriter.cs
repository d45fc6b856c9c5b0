/*
 * Writes one item per call on a background worker, in one of three ways: it only signals the item
 * as finished, it copies the source file unchanged, or it renders audio. To render, it builds a
 * BASS decode mixer around the prepared mix stream and pulls sample blocks from it. An encoder
 * writes those blocks to a temp file, which is then copied to the output path. Progress goes
 * through ReportProgress into PercentComplete, and IsRunning brackets each run; both raise
 * PropertyChanged for binding. Window updates and the FileExists and MissingEncoder events are
 * posted to the WPF dispatcher, not raised on the worker thread.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Mix;
using Un4seen.Bass.Misc;
using Application = System.Windows.Application;
using Path = System.IO.Path;

namespace ElveZo
{
	public class BassWriter : INotifyPropertyChanged
    {
		/// <summary>
		/// ReportProgress would throw without WorkerReportsProgress, and CancelAsync would throw
		/// without WorkerSupportsCancellation, so both flags are set here.
		/// </summary>
		public BassWriter()
		{
			this.writerWorker.WorkerReportsProgress = true;
			this.writerWorker.WorkerSupportsCancellation = true;
			this.writerWorker.DoWork += this.writerWorker_DoWork;
			this.writerWorker.RunWorkerCompleted += this.writerWorker_RunWorkerCompleted;
			this.writerWorker.ProgressChanged += this.writerWorker_ProgressChanged;
		}

        public event EventHandler MissingEncoder;
		public event EventHandler FileExists;

		/// <summary>
		/// This only requests a stop. The render loop checks the request once per block, then stops
		/// the encoder and deletes its temp file.
		/// </summary>
		public void CancelWrite()
		{
			this.writerWorker.CancelAsync();
		}

		/// <summary>
		/// BackgroundWorker throws InvalidOperationException if it is already busy, so a second
		/// call must wait until IsRunning is false again.
		/// </summary>
		public void StartOutput(WriterData writerData)
		{
			this.PercentComplete = 0;
			this.IsRunning = true;
			this.writerWorker.RunWorkerAsync(writerData);
		}

		private void writerWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			this.PercentComplete = e.ProgressPercentage;
		}

		private void writerWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			this.IsRunning = false;
		}

		/// <summary>
		/// If the argument is not a WriterData, the method returns at once; RunWorkerCompleted
		/// still fires and clears IsRunning.
		/// </summary>
		private void writerWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			WriterData writerData = e.Argument as WriterData;
			if (writerData == null)
				return;

			// Nothing is written here. Progress jumps to 100 and back to 0, and the window is told
			// the item finished with the flag true. Any exception is swallowed.
			if (writerData.BypassCopy)
            {
                try
                {
					this.writerWorker.ReportProgress(100);
					Application.Current.Dispatcher.BeginInvoke((Action)(() =>
					{
						WindowMain.self.ProcessingPerFileFinished(writerData, true);
					}), Array.Empty<object>());
					this.writerWorker.ReportProgress(0);
				}
				catch { }
				return;
			}
			else if (writerData.BypassSRC)
			{
				try
				{
					this.writerWorker.ReportProgress(100);
					// The source is copied byte for byte, replacing any existing output. A failure
					// only posts a mark, and ProcessingPerFileFinished is not called.
					File.Copy(writerData.currentProcessedItem.sFullPath, writerData.OutputPath, true);
					Application.Current.Dispatcher.BeginInvoke((Action)(() =>
					{
						WindowMain.self.ProcessingPerFileFinished(writerData, false);
					}), Array.Empty<object>());
					this.writerWorker.ReportProgress(0);
				}
				catch (Exception ex)
				{
					WindowMain.self.SetMark("Can NOT copy: " + Path.GetFileName(writerData.OutputPath) + " (" + ex.Message + ")");
				}
				return;
			}
			else
			{
				// An existing output without Overwrite raises FileExists and ends the item, with
				// no finish notification.
				if (System.IO.File.Exists(writerData.OutputPath) && !writerData.Overwrite)
				{
					Application.Current.Dispatcher.BeginInvoke((Action)(() =>
					{
						if (this.FileExists != null)
						{
							this.FileExists(this, EventArgs.Empty);
						}
					}), Array.Empty<object>());
					return;
				}
				// Null channel info means the mix stream handle is unusable, so BASS is
				// reinitialized on the UI thread and this item is dropped.
				BASS_CHANNELINFO bass_CHANNELINFO = Bass.BASS_ChannelGetInfo(writerData.MixStream);
				if (bass_CHANNELINFO == null)
				{
					Application.Current.Dispatcher.BeginInvoke((Action)(() =>
					{
						WindowMain.self._SoundPlayer.InitBASS();
					}), Array.Empty<object>());
					return;
				}
				long sourceLength = Bass.BASS_ChannelGetLength(writerData.Stream0);
				// The SRC quality is a global BASS setting. It is set before the mixer and its
				// source channel are created so that it applies to their resampling.
				Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_SRC, writerData.Quality);
				int channelCount = writerData.ChannelCount;
				// The mixer is decode-only and is never played; the loop below drives it by
				// pulling data.
				int mixerHandle = BassMix.BASS_Mixer_StreamCreate(writerData.SampleRate, channelCount, BASSFlag.BASS_STREAM_DECODE);
				BASSFlag bassflag = BASSFlag.BASS_MIXER_MATRIX | BASSFlag.BASS_MIXER_NORAMPIN;
				BassMix.BASS_Mixer_StreamAddChannel(mixerHandle, writerData.MixStream, bassflag);
				Application.Current.Dispatcher.BeginInvoke((Action)(() =>
				{
					WindowMain.self.UpdateMatrix(writerData.SourcePath);
				}), Array.Empty<object>());
				// This gives the posted UpdateMatrix call a short window to run before reading
				// starts, but nothing waits for it to finish.
				Thread.Sleep(20);
				IBaseEncoder encoder = null;
				// Mp3 uses LAME at 256 kbps and Aac uses FAAC defaults. Any other format falls to
				// WAV with the requested bit depth.
				switch (writerData.SaveFormat)
				{
					case SaveFormat.Mp3:
						{
							EncoderLAME encoderLAME = new EncoderLAME(mixerHandle);
							encoderLAME.LAME_Bitrate = 256;
							encoderLAME.LAME_Mode = EncoderLAME.LAMEMode.Default;
							encoderLAME.LAME_Quality = EncoderLAME.LAMEQuality.Quality;
							encoder = encoderLAME;
							break;
						}
					case SaveFormat.Aac:
						{
							EncoderFAAC encoderFAAC = new EncoderFAAC(mixerHandle);
							encoder = encoderFAAC;
							break;
						}
					default:
						{
							EncoderWAV encoderWAV = new EncoderWAV(mixerHandle);
							encoderWAV.WAV_BitsPerSample = writerData.BitDepth;
							encoder = encoderWAV;
							break;
						}
				}
				// With no input file, the encoder takes its data from the mixer channel and writes
				// to a temp file rather than the final path.
				encoder.InputFile = null;
				encoder.OutputFile = Utils.GetTempFileName();
				encoder.Start(null, IntPtr.Zero, false);
				// This is 1024 times the mix stream's channel count, for example 2048 for stereo.
				// The same value sizes the buffer and serves as the first read length.
				int readSize = 1024 * bass_CHANNELINFO.chans;
				float[] buffer = new float[readSize];
				// A value of -1 for either bound means the whole source: start at 0 or end at the
				// length of Stream0.
				long startByte = (writerData.StartByte != -1L) ? writerData.StartByte : 0L;
				long endByte = (writerData.EndByte != -1L) ? writerData.EndByte : sourceLength;
				// Every source channel is moved to the same start so they stay aligned. Stream1
				// through Stream9 are positioned only when Stream1 is set.
				BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream0, startByte);
				if (writerData.Stream1 != 0)
				{
					BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream1, startByte);
					BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream2, startByte);
					BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream3, startByte);
					BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream4, startByte);
					BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream5, startByte);
					BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream6, startByte);
					BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream7, startByte);
					BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream8, startByte);
					BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream9, startByte);
				}
				Bass.BASS_ChannelSetAttribute(writerData.MixStream, BASSAttribute.BASS_ATTRIB_VOL, 1f);
				// The loop runs only when the encoder reports that it exists; otherwise
				// MissingEncoder is raised and the item still goes through cleanup.
				if (encoder.EncoderExists)
				{
					while (Bass.BASS_ChannelIsActive(mixerHandle) == BASSActive.BASS_ACTIVE_PLAYING)
					{
						if (this.writerWorker.CancellationPending)
						{
							encoder.Stop();
							if (File.Exists(encoder.OutputFile))
							{
								File.Delete(encoder.OutputFile);
							}
							e.Cancel = true;
							break;
						}
						long position = Bass.BASS_ChannelGetPosition(writerData.Stream0, BASSMode.BASS_POS_BYTES);
						// The last read is shortened so it does not pass endByte. For example,
						// with endByte 10000, position 9000 and readSize 2048, the read becomes
						// 1000.
						if (endByte - position < (long)readSize)
						{
							readSize = (int)(endByte - position);
						}
						// With startByte 0, endByte 10000 and a mixer position of 2500, this
						// reports 25.
						double percent = (double)(BassMix.BASS_Mixer_ChannelGetPosition(writerData.Stream0) - startByte) / (double)(endByte - startByte) * 100.0;
						int bytesRead = Bass.BASS_ChannelGetData(mixerHandle, buffer, readSize);
						this.writerWorker.ReportProgress((int)percent);
						// A position of -1 means BASS could not report a position. The temp file
						// is discarded, so nothing is copied to the output afterwards.
						if (position == -1L)
						{
							WindowMain.self.IsProcessing = false;
							Bass.BASS_StreamFree(mixerHandle);
							encoder.Stop();
							if (File.Exists(encoder.OutputFile))
							{
								File.Delete(encoder.OutputFile);
							}
							break;
                        }
						// The loop stops once this block reaches endByte, after reporting 100.
						if (position + (long)bytesRead >= endByte)
						{
							this.writerWorker.ReportProgress(100);
							break;
						}
                        if (bytesRead <= 0)
		                {
			                break;
                        }

	                    // Sources whose path starts with http get a 2 ms pause per block.
	                    if (writerData.SourcePath.StartsWith("http"))
						{
							Thread.Sleep(2);
						}
					}
				}
				else if (Application.Current != null)
				{
					Application.Current.Dispatcher.BeginInvoke((Action)(() =>
					{
						if (this.MissingEncoder != null)
						{
							this.MissingEncoder(this, EventArgs.Empty);
						}
					}), Array.Empty<object>());
				}
				// The encoder is stopped before copying so that its temp file is complete. A
				// failed copy posts a mark, and a failed delete is ignored.
				encoder.Stop();
				string directoryName = Path.GetDirectoryName(writerData.OutputPath);
				if (!Directory.Exists(directoryName))
				{
					Directory.CreateDirectory(directoryName);
				}
				if (File.Exists(encoder.OutputFile))
				{
					try
					{
						File.Copy(encoder.OutputFile, writerData.OutputPath, true);
					}
					catch (Exception ex)
					{
						WindowMain.self.SetMark("Can NOT copy: " + Path.GetFileName(writerData.OutputPath) + " (" + ex.Message + ")");
					}
					try
					{
						File.Delete(encoder.OutputFile);
					}
					catch (Exception)
					{
					}
				}
				// The mixer is stopped, removed and freed in this order, then its handle is
				// cleared.
				Bass.BASS_ChannelStop(mixerHandle);
				BassMix.BASS_Mixer_ChannelRemove(mixerHandle);
				Bass.BASS_StreamFree(mixerHandle);
				mixerHandle = 0;
				// The window is notified even after a cancel or a missing encoder, always with the
				// flag false.
				Application.Current.Dispatcher.BeginInvoke((Action)(() =>
				{
					WindowMain.self.ProcessingPerFileFinished(writerData, false);
				}), Array.Empty<object>());
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void NotifyPropertyChanged(string info)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(info));
			}
		}

		/// <summary>
		/// PropertyChanged is raised only when the value actually changes, so repeated reports of
		/// the same percent cause no extra notifications.
		/// </summary>
		public int PercentComplete
		{
			get
			{
				return this.percentComplete;
			}
			set
			{
				if (value == this.percentComplete)
				{
					return;
				}
				this.percentComplete = value;
				this.NotifyPropertyChanged("PercentComplete");
			}
		}

		public bool IsRunning
		{
			get
			{
				return this.isRunning;
			}
			set
			{
				if (value == this.isRunning)
				{
					return;
				}
				this.isRunning = value;
				this.NotifyPropertyChanged("IsRunning");
			}
		}

		private readonly BackgroundWorker writerWorker = new BackgroundWorker();

		private int percentComplete;

		private bool isRunning;
	}
}
