/*
 * Handles the main window's channel extraction and database file management. A number key goes to
 * ExtractWaveform, which writes one channel of the current sound to a mono WAV in appDataTemp,
 * records it in IsExtracted, iExtractedChan and strTempExtractedFile, and redraws only that
 * channel. RestoreExtractedFile reads and clears that same state. Rename and delete of local
 * SQLite files and cubeSQL server databases each close dbc first, then update
 * settings.MRUDatabases, the cmbDBHotSwap combo and its labels, and reopen a new
 * DatabaseController only after clsGetConnection.whichCon and dbName are set. Thesaurus and
 * autocomplete handlers rebuild the search-box suggestion managers and copy checkbox and menu
 * state into settings.
 */
using ElveZo.Configuration;
using Newtonsoft.Json;
using Sid.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using static ElveZo.WindowMain;
using System.ServiceModel.Channels;

using Application = System.Windows.Application;
using TabItem = System.Windows.Controls.TabItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using ToolTip = System.Windows.Controls.ToolTip;
using System.Windows.Documents.DocumentStructures;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using IDataObject = System.Windows.Forms.IDataObject;
using ApplicationException = System.ApplicationException;
using System.Reactive;
using System.Windows.Media.Converters;
using System.Security.Cryptography;

namespace ElveZo {
    public partial class WindowMain : Window, System.Windows.Forms.IWin32Window {

        /// <summary>
        /// Right-clicking the taglist runs the actions-button handler with null sender and
        /// arguments, then plays the BHShowMenuTaglist storyboard. Any exception, such as
        /// FindResource not finding that key, is swallowed, so opening the menu never throws out of
        /// this handler.
        /// </summary>
        private void lstTaglist_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e) {
            try {
                btnTaglistActions_Click(null, null);
                var sb = (Storyboard)FindResource("BHShowMenuTaglist");
                BeginStoryboard(sb);
            } catch {
            }
        }

        /// <summary>
        /// The channel stack appears on hover only while TabState is 0. The start marker is hidden
        /// at the same time so the two do not overlap. grdDnDBar_MouseLeave has an empty body, so
        /// this state stays after the mouse leaves.
        /// </summary>
        private void grdDnDBar_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) {
            if (TabState == 0) {
                mrkStart.Visibility = Visibility.Hidden;
                stackChannels.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Undoes both a reversal and an extraction, and leaves the original sound loaded with all
        /// its channels drawn. The reversal part reloads the file. The extraction part only resets
        /// labels and state. The matrix reset and the waveform reload run in every call, even when
        /// neither flag was set.
        /// </summary>
        private void RestoreExtractedFile() {
            waveformTimeline.ClearWaveForm();
            WaveformEngine.Instance.SetColor("Normal");
            if (IsReversed) {
                ShowInfoStripMessage("Direction Restored!!");
                // The reversed temp file is forgotten before the original is played again, so
                // later code no longer picks up the reversed copy.
                strTempReversedFile = "";
                IsReversed = false;
                _SoundPlayer.Stop();
                WaveformRedraw();
                var tagSelectedRow = GetFileInfo();
                // Rebuilds the channel checkboxes from the row's channel count. For a split stereo
                // sound, ExtractChannelsShow replaces that count with SplitCount.
                ExtractChannelsShow(tagSelectedRow.channels);
                mrkPlayHead.Visibility = Visibility.Hidden;
                // Play followed at once by Pause loads the original file into the player without
                // it being heard, ready for the next play command.
                _SoundPlayer.Play(tagSelectedRow.sFullPath);
                _SoundPlayer.Pause();
                mrkPlayHead.Visibility = Visibility.Hidden;
            }
            if (IsExtracted) {
                QAPLabelColor(4);
                // iPreExtractChanCount is the channel count that ExtractWaveform saved. It is at
                // least 2 after a successful extraction, so the info-strip message is skipped only
                // when that field holds 1.
                if (iPreExtractChanCount != 1) {
                    ShowInfoStripMessage("All Channels Restored!!");
                }
                self.lblMarker.Content = "All Channels Restored!!";
                strTempExtractedFile = "";
                iExtractedChan = 0;
            }
            ResetMatrix();
            IsExtracted = false;
            // Puts back the cached peaks of every channel over the whole length of the sound. The
            // null and empty check keeps the engine from being given no data; in that case the
            // waveform cleared at the top of the method stays empty.
            if (MyWaveForm.Instance.Wave != null && MyWaveForm.Instance.Wave.Count() > 0) {
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.Wave, 0L, MyWaveForm.Instance.TotalSampleCount, 0d, MyWaveForm.Instance.ChannelLength);
            }

            if (IsExtracted) { _SoundPlayer.Pause(); }
            UpdateMatrix("");
        }

        /// <summary>
        /// Keys 1 to 9 and 0: channel chan of the sound alone. The mixer plays only that channel
        /// (on both sides), the waveform shows only its peaks, and a mono copy of it is written
        /// to the temp folder (strTempExtractedFile) for transfers. The same key again brings all
        /// channels back (RestoreExtractedFile).
        /// </summary>
        public void ExtractWaveform(int chan) {
            // Extraction is only offered once a search has filled the results and while no other
            // processing is running. Otherwise the key press is ignored without any message.
            if (!bSearched || IsProcessing) {
                return;
            }
            SelectedRow row = GetFileInfo();
            if (row == null || string.IsNullOrEmpty(row.sSourceFilename)) {
                return;
            }
            // Pressing the key of the channel that is already extracted acts as a toggle and
            // restores all channels instead of extracting again.
            if (IsExtracted && iExtractedChan == chan) {
                RestoreExtractedFile();
                return;
            }
            if (IsReversed) {
                System.Media.SystemSounds.Beep.Play();
                SetMark("Not Allowed on a Reversed File!");
                return;
            }
            string source = row.sFullPath;
            // A path starting with "http" is a URL, not a local file. WriteChannelFile opens its
            // source with BASS_StreamCreateFile, so only local sounds can be extracted.
            if (source.StartsWith("http")) {
                System.Media.SystemSounds.Beep.Play();
                SetMark("Not Allowed for HTTP Files!");
                return;
            }
            // With split stereo, each channel lives in its own file in _splitPaths, so the count
            // is SplitCount. Otherwise the row's stored count is used, and when it is 0 the file
            // itself is opened to read the count.
            bool split = _SoundPlayer._IsSplitStereo;
            int channels = split ? _SoundPlayer.SplitCount : row.channels;
            if (channels == 0) {
                channels = getChannels(source);
            }
            // chan is 1-based. For a stereo file and key 3: channels is 2 and 3 > 2, so "No
            // Channel 3!" is shown. A mono file (channels 1) is refused for every key.
            if (channels < 2 || chan > channels) {
                System.Media.SystemSounds.Beep.Play();
                SetMark(string.Format("No Channel {0}!", chan));
                return;
            }
            // A split sound keeps each channel in its own file.
            string channelSource = split ? _splitPaths[chan - 1] : source;
            // The target is named after the source with ".A" and the channel number, for example
            // "drums.wav" channel 2 gives "drums.A2.wav" in appDataTemp. Extracting the same
            // channel again overwrites that file, because WriteChannelFile uses FileMode.Create.
            string target = System.IO.Path.Combine(appDataTemp, System.IO.Path.GetFileNameWithoutExtension(source) + ".A" + chan + ".wav");
            // A split channel file is read at channel index 0. An interleaved file is read at the
            // zero-based index chan - 1, so key 1 reads index 0.
            if (string.IsNullOrEmpty(channelSource) || !WriteChannelFile(channelSource, split ? 0 : chan - 1, target)) {
                System.Media.SystemSounds.Beep.Play();
                SetMark("Extract Error!");
                return;
            }

            // State is set only after the file has been written, so a failed extraction leaves any
            // earlier state untouched. strTempExtractedFile and iExtractedChan must be set before
            // ShowExtractedChannel, which reads both.
            iPreExtractChanCount = channels;
            strTempExtractedFile = System.IO.Path.GetFileName(target);
            iExtractedChan = chan;
            IsExtracted = true;
            // iSoloed is cleared before SoloMatrix(chan) so the solo starts from a clean state.
            // The mixer then plays only the extracted channel.
            iSoloed = 0;
            SoloMatrix(chan);
            ShowExtractedChannel();
            QAPLabelColor(1);
            SetMark(string.Format("Channel {0} Extracted!   (ESC) to Cancel", chan));
            UpdateMatrix("");
        }

        /// <summary>
        /// Shows the peaks of the extracted channel alone on the whole width.
        /// </summary>
        private void ShowExtractedChannel() {
            short[][] peaks = null;
            // For a split sound, the peaks are read back from the temp file that ExtractWaveform
            // just wrote. Otherwise the matching row of the cached per-channel peaks is taken.
            if (_SoundPlayer._IsSplitStereo) {
                MyWaveForm channelForm = ReadPeaks(System.IO.Path.Combine(appDataTemp, strTempExtractedFile), WaveformPoints, null);
                if (channelForm != null) {
                    peaks = channelForm.Wave;
                }
            } else if (MyWaveForm.Instance.Wave != null && iExtractedChan >= 1 && iExtractedChan <= MyWaveForm.Instance.Wave.Length) {
                peaks = new short[][] { MyWaveForm.Instance.Wave[iExtractedChan - 1] };
            }
            // With no peaks found, the current waveform is left as it was and no zoom change
            // happens.
            if (peaks == null) {
                return;
            }
            // The view is unzoomed first. Total sample count and channel length still come from
            // the whole sound, so the single channel lines up with the original timeline.
            UnZoomWaveformFull();
            WaveformEngine.Instance.SetWaveformData(peaks, 0L, MyWaveForm.Instance.TotalSampleCount, 0d, MyWaveForm.Instance.ChannelLength);
        }

        /// <summary>
        /// Writes channel (0 = first) of source as a 16-bit mono WAV file target. False when the
        /// source can't be decoded or the file can't be written.
        /// </summary>
        private bool WriteChannelFile(string source, int channel, string target) {
            // A decode-only stream reads samples without sending them to an output device. A
            // return of 0 means BASS could not open the file, and the BASS error code is logged.
            int stream = Un4seen.Bass.Bass.BASS_StreamCreateFile(source, 0L, 0L, Un4seen.Bass.BASSFlag.BASS_STREAM_DECODE);
            if (stream == 0) {
                Utils.LogWrite(LogEventType.Error, "WriteChannelFile: can't open " + source + " (" + Un4seen.Bass.Bass.BASS_ErrorGetCode() + ")");
                return false;
            }
            try {
                Un4seen.Bass.BASS_CHANNELINFO info = new Un4seen.Bass.BASS_CHANNELINFO();
                // Fails when the stream info can't be read or the channel index is out of range.
                // For example, channel 2 of a stereo stream (chans 2) returns false.
                if (!Un4seen.Bass.Bass.BASS_ChannelGetInfo(stream, info) || info.chans <= channel) {
                    return false;
                }
                if (!Directory.Exists(appDataTemp)) {
                    Directory.CreateDirectory(appDataTemp);
                }
                // No float or 8-bit flag is passed, so BASS decodes to 16-bit samples, and one
                // frame holds 2 bytes per channel. For example, stereo gives 4 bytes and 5.1 gives
                // 12 bytes.
                int frameBytes = info.chans * 2;
                using (FileStream fs = new FileStream(target, FileMode.Create, FileAccess.Write))
                using (BinaryWriter w = new BinaryWriter(fs)) {
                    // RIFF header; the two sizes are written once the data length is known.
                    w.Write(new char[] { 'R', 'I', 'F', 'F' });
                    // Placeholder for the RIFF chunk size at byte offset 4. It is patched after
                    // the data loop.
                    w.Write(0);
                    w.Write(new char[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
                    // Standard 16-byte PCM fmt chunk: format 1 (PCM), 1 channel, sample rate, byte
                    // rate, block align 2, 16 bits. The byte rate is freq * 2 because each mono
                    // 16-bit sample takes 2 bytes; at 48000 Hz that is 96000.
                    w.Write(16);
                    w.Write((short)1);
                    w.Write((short)1);
                    w.Write(info.freq);
                    w.Write(info.freq * 2);
                    w.Write((short)2);
                    w.Write((short)16);
                    w.Write(new char[] { 'd', 'a', 't', 'a' });
                    // Placeholder for the data chunk size at byte offset 40, patched once the
                    // sample count is known.
                    w.Write(0);
                    // The buffer is rounded down to whole frames so a frame never straddles two
                    // reads. For 12-byte frames, 65536 % 12 is 4, so the buffer is 65532 bytes.
                    byte[] buffer = new byte[65536 - (65536 % frameBytes)];
                    long dataBytes = 0;
                    int read;
                    // BASS_ChannelGetData returns the number of bytes decoded, or -1 at the end or
                    // on error. The loop stops on any value of 0 or less.
                    while ((read = Un4seen.Bass.Bass.BASS_ChannelGetData(stream, buffer, buffer.Length)) > 0) {
                        for (int off = 0; off + frameBytes <= read; off += frameBytes) {
                            // From each frame, only the 2 bytes at the chosen channel's offset are
                            // copied. For stereo channel 1, those are bytes 2 and 3 of every
                            // 4-byte frame.
                            w.Write(buffer, off + (channel * 2), 2);
                            dataBytes += 2;
                        }
                    }
                    // The RIFF size is the whole file minus its first 8 bytes: 44 header bytes - 8
                    // = 36, plus the data bytes. The data chunk size sits at offset 40 of the
                    // 44-byte header.
                    w.Seek(4, SeekOrigin.Begin);
                    w.Write((int)(36 + dataBytes));
                    w.Seek(40, SeekOrigin.Begin);
                    w.Write((int)dataBytes);
                }
                return true;
            } catch (Exception ex) {
                Utils.LogWrite(LogEventType.Error, "WriteChannelFile: " + ex.Message);
                return false;
            } finally {
                // The decode stream is freed on every path, including the early false return and
                // any exception.
                Un4seen.Bass.Bass.BASS_StreamFree(stream);
            }
        }

        /// <summary>
        /// Channel count of the audio file path, 0 when it can't be read.
        /// </summary>
        public int getChannels(string path) {
            // URLs are opened with BASS_StreamCreateURL and local paths with
            // BASS_StreamCreateFile, both decode-only. The stream exists only to read the channel
            // count and is freed in the finally block.
            int stream = path.StartsWith("http")
                ? Un4seen.Bass.Bass.BASS_StreamCreateURL(path, 0, Un4seen.Bass.BASSFlag.BASS_STREAM_DECODE, null, IntPtr.Zero)
                : Un4seen.Bass.Bass.BASS_StreamCreateFile(path, 0L, 0L, Un4seen.Bass.BASSFlag.BASS_STREAM_DECODE);
            if (stream == 0) {
                return 0;
            }
            try {
                Un4seen.Bass.BASS_CHANNELINFO info = new Un4seen.Bass.BASS_CHANNELINFO();
                // Returns 0 when the info call fails, the same as when the stream can't be opened,
                // so callers treat 0 as unknown.
                return Un4seen.Bass.Bass.BASS_ChannelGetInfo(stream, info) ? info.chans : 0;
            } finally {
                Un4seen.Bass.Bass.BASS_StreamFree(stream);
            }
        }

        /// <summary>
        /// All checkboxes are hidden first, then shown up to the channel count. For example, 6
        /// channels shows Mono and 1 to 6, while a mono sound shows none. Channel counts above 10
        /// show at most chkChannel10.
        /// </summary>
        private void ExtractChannelsShow(int channels) {
            if (_SoundPlayer._IsSplitStereo) {
                channels = _SoundPlayer.SplitCount;
            }
            chkChannelMono.Visibility = Visibility.Collapsed;
            chkChannel1.Visibility = Visibility.Collapsed;
            chkChannel2.Visibility = Visibility.Collapsed;
            chkChannel3.Visibility = Visibility.Collapsed;
            chkChannel4.Visibility = Visibility.Collapsed;
            chkChannel5.Visibility = Visibility.Collapsed;
            chkChannel6.Visibility = Visibility.Collapsed;
            chkChannel7.Visibility = Visibility.Collapsed;
            chkChannel8.Visibility = Visibility.Collapsed;
            chkChannel9.Visibility = Visibility.Collapsed;
            chkChannel10.Visibility = Visibility.Collapsed;

            if (channels > 1) {
                chkChannelMono.Visibility = Visibility.Visible;
                chkChannel1.Visibility = Visibility.Visible;
                chkChannel2.Visibility = Visibility.Visible;
            }

            if (channels > 2) {
                chkChannel3.Visibility = Visibility.Visible;
            }
            if (channels > 3) {
                chkChannel4.Visibility = Visibility.Visible;
            }
            if (channels > 4) {
                chkChannel5.Visibility = Visibility.Visible;
            }
            if (channels > 5) {
                chkChannel6.Visibility = Visibility.Visible;
            }
            if (channels > 6) {
                chkChannel7.Visibility = Visibility.Visible;
            }
            if (channels > 7) {
                chkChannel8.Visibility = Visibility.Visible;
            }
            if (channels > 8) {
                chkChannel9.Visibility = Visibility.Visible;
            }
            if (channels > 9) {
                chkChannel10.Visibility = Visibility.Visible;
            }
        }

        private void grdDnDBar_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) {
        }

        /// <summary>
        /// Tries an exclusive read/write open. Any exception, including sharing violations, counts
        /// as locked and is logged, so polling loops that call this write one log entry per
        /// attempt. A missing file returns false.
        /// </summary>
        public bool IsFileLocked(string file) {
            if (File.Exists(file)) {
                //check if file is locked by another process.
                FileStream stream = null;
                try {
                    stream = File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                } catch (Exception ex) {
                    //the file is unavailable because it is:
                    //still being written to
                    //or being processed by another thread
                    //or does not exist (has already been processed)
                    Utils.LogWrite(LogEventType.Error, ex.Message);
                    return true;
                } finally {
                    if (stream != null) stream.Close();
                }
            }
            //file is not locked
            return false;
        }

        /// <summary>
        /// Renames a local SQLite database by copying it to the new name and deleting the old file.
        /// The settings, the MRU list and the UI then point at the copy, and a new controller is
        /// opened on it. RestoreFTSAndRAMDBButton runs in finally on every path, including the
        /// early returns.
        /// </summary>
        public void RenameDatabase(string newDatabaseName, WindowRenameDB renamedb) {
            HideAllMenus();
            _SoundPlayer.Pause();
            try {
                if (File.Exists(settings.strDatabase)) {
                    // The connection is closed before any file operation so SQLite no longer holds
                    // the database file.
                    if (dbc.dbConnection.State == ConnectionState.Open) {
                        dbc.Close(0);
                    }
                    // Forces a collection and waits for finalizers, so SQLite objects that were
                    // not yet disposed release the file before it is tested for locks and copied.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    FileInfo fi = new FileInfo(settings.strDatabase);
                    // The new file sits in the same folder with ".db" added. For example,
                    // "C:\Sounds\lib.db" renamed to "fx" becomes "C:\Sounds\fx.db".
                    string sPath = fi.DirectoryName + "\\" + newDatabaseName + ".db";
                    if (File.Exists(sPath)) {
                        FileInfo fi2 = new FileInfo(sPath);
                        // A case-insensitive compare of full paths catches a rename to the current
                        // name. In that case only the dialog is closed and nothing changes on
                        // disk.
                        if (fi2.FullName.ToLower().Equals(new FileInfo(settings.strDatabase).FullName.ToLower())) {
                            renamedb.Close();
                            return;
                        }
                        if(ShowQuestion("A Database with same name already exists, Do you want to replace this Database??", newDatabaseName) == TaskDialogResult.Yes){
                            // This waits, for up to about 2000 ms, for the existing target file to
                            // be released before it is deleted to make room for the copy.
                            Stopwatch lockTimer = Stopwatch.StartNew();
                            while(IsFileLocked(sPath)){
                                if (lockTimer.ElapsedMilliseconds > 2000) {
                                    ShowError("RenameDatabase", "Failed because the Db is locked");
                                    return;
                                }
                            }
                            // The existing target is deleted before the copy because File.Copy
                            // without an overwrite flag throws when the destination exists.
                            File.Delete(sPath);
                        }else {
                            return;
                        }
                    }
                    // The copy is retried for about 2000 ms while the current file is locked. The
                    // original is deleted only after a copy has succeeded, so a failure leaves the
                    // database as it was.
                    renamedb.Close();
                    Stopwatch timer = Stopwatch.StartNew();
                    bool copied = false;
                    do {
                        if (!IsFileLocked(settings.strDatabase)) {
                            File.Copy(settings.strDatabase, sPath);
                            copied = true;
                            break;
                        }
                    } while (timer.ElapsedMilliseconds <= 2000);
                    if (!copied) {
                        ShowError("RenameDatabase", "Failed because the Db is locked");
                        return;
                    }
                    File.Delete(settings.strDatabase);
                    if (File.Exists(sPath)) {
                    FileInfo fiNew = new FileInfo(sPath);
                    int i = -1;
                    // Finds the MRU entry of the old path by a case-insensitive compare of the
                    // stored Path with the current database path.
                    for (int index = 0; index < settings.MRUDatabases.Count; index++) {
                        if (settings.MRUDatabases[index].Path.ToLower().CompareTo(settings.strDatabase.ToLower()) == 0) {
                            i = index;
                            break; ;
                        }
                    }
                    if (i > 0) {
                        settings.MRUDatabases.RemoveAt(i);
                    }
                    i = 0;
                    for (int index = 0; index < settings.MRUDatabases.Count; index++) {
                        if (settings.MRUDatabases[index].Path.ToLower().CompareTo(fiNew.FullName) == 0) {
                            i = index;
                            break;
                        }
                    }
                    if (i > 0) {
                        settings.MRUDatabases.RemoveAt(i);
                    }
                    // The renamed database is added as a local entry, with type "l" and its file
                    // name as display name, unless the list already holds an equal item.
                    cmbDBHotSwapItem newDBNew;
                    newDBNew = new cmbDBHotSwapItem();
                    newDBNew.Path = sPath;
                    newDBNew.Name = fiNew.Name;
                    newDBNew.type = "l";
                    if (!settings.MRUDatabases.Contains(newDBNew))
                        settings.MRUDatabases.Add(newDBNew);
                    cmbDBHotSwap.Items.Refresh();
                    // strDatabase is switched to the new path before the labels and connection
                    // settings below read it.
                    settings.strDatabase = sPath;

                    // The flag is cleared around the programmatic selection and set again after
                    // it, so code that checks it can tell this change apart from a user's pick.
                    isRecallHotswapChanged = false;
                    cmbDBHotSwap.SelectedItem = newDBNew;
                    isRecallHotswapChanged = true;

                    lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBHotSwap.ToolTip = settings.strDatabase;
                    lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBLocation.ToolTip = settings.strDatabase;
                    // clsGetConnection is pointed at the renamed SQLite file before the new
                    // DatabaseController is created and opened. FillResults then reloads the
                    // results grid from it.
                    clsGetConnection.whichCon = "sqlite";
                    clsGetConnection.dbName = settings.strDatabase;
                        dbc = new DatabaseController();
                        dbc.Open();
                        FillResults(false, 0);
                     }
                }
                renamedb.Close();
            } 
            catch (Exception ex) {
                renamedb.Close();
                ShowError("RenameDatabase", ex.Message);
            }
			finally{
				RestoreFTSAndRAMDBButton();
			}
        }

        /// <summary>
        /// Renames the current cubeSQL server database with a RENAME DATABASE statement, after the
        /// user confirms. On success it updates the MRU list, combo, labels and connection to the
        /// new "(S)" name.
        /// </summary>
        public void RenameCSQLDatabase(string newDatabaseName, WindowRenameDB renamedb) {
            HideAllMenus();
            _SoundPlayer.Pause();
            try {
                if (ShowQuestion("\r\nDo you want to 'Rename' the current Database?",
                    settings.strDatabase + "\n\nThis operation will affect all other users logged onto this Server Database. Are you sure you want to Continue?") 
                    == TaskDialogResult.No) {
                    return;
                }
                if (dbc != null) {
                    dbc.Close(1);
                }
                string existingDBPath = "";
                // Server entries carry a "(S)" prefix. For example, "(S)sounds.db" gives the
                // server name "sounds.db"; a name without the prefix leaves existingDBPath empty.
                if (settings.strDatabase.StartsWith("(S)")) {
                    existingDBPath =  settings.strDatabase.Substring(3);
                }
                // The stored name gets the prefix and the ".db" suffix back. For example, "fx"
                // becomes "(S)fx.db".
                string strNewDBName = "(S)" + newDatabaseName + ".db";
                clsGetConnection.whichCon = "cube";
                clsGetConnection.dbName = existingDBPath;
                DbCommand cmdDBRename = cCon.CreateCommand();
                // Lists the server's databases. The first column of each row is a database name,
                // checked below against the current and new names.
                cmdDBRename.CommandText = "Show Databases";
                cmdDBRename.Connection = cCon;
                cCon.Open();
                DataTable dt = new DataTable();
                CubeSqlAdapter cAdapterData = new CubeSqlAdapter((CubeSqlCommand)cmdDBRename);

                cAdapterData.Fill(ref dt);
                int isIndex = -1;
                bool isLocalDBExist = false;
                if (dt.Rows.Count > 0) {
                    foreach (DataRow row in dt.Rows) {
                        string s = row.ItemArray[0].ToString();
                        if (s.Equals(existingDBPath)) {
                            isIndex = 1;
                        }
                        // Check to see if the new name exists for a seperate database
                        if (s.Equals(newDatabaseName)) {
                            isLocalDBExist = true;
                        }

                    }
                    // When the current database is not among the listed names, the rename is
                    // abandoned with an information message.
                    if (isIndex < 0) {
                        renamedb.Close();
                        ShowMessage(LogEventType.Information, "RenameCSQLDatabase", "Not Exist", "Does not exist db with this name");
                        return;
                    }
                    if (isLocalDBExist) {
                        renamedb.Close();
                        if (ShowQuestion("A Database with same name already exists, Do you want to replace this Database??", newDatabaseName) == TaskDialogResult.No){
                            return;
                        }
                    }
                    DbCommand cmd_Rename = cCon.CreateCommand();
                    cmd_Rename.Connection = cCon;
                    // Single quotes are doubled inside each SQL string literal, so a name like
                    // O'Brien is sent as O''Brien and stays one literal.
                    cmd_Rename.CommandText = "Rename database '" + existingDBPath.Replace("'", "''") + "' To '" + newDatabaseName.Replace("'", "''") + ".db'";
                    int i = cmd_Rename.ExecuteNonQuery();
                    // Only an affected-row count of exactly 1 is treated as success. Any other
                    // count skips every update, and the dialog is just closed.
                    if (i == 1) {
                        isIndex = -1;
                        for (int index = 0; index < settings.MRUDatabases.Count; index++) {
                             // Here the MRU entry is matched on Name rather than Path,
                             // case-insensitively, against the old "(S)" name.
                             if (settings.MRUDatabases[index].Name.ToLower().CompareTo(settings.strDatabase.ToLower()) == 0) {
                                isIndex = index;
                                break; ;
                            }
                        }
                        if (isIndex > 0) {
                            settings.MRUDatabases.RemoveAt(isIndex);
                        }

                        cmbDBHotSwapItem newDBNew;
                        newDBNew = new cmbDBHotSwapItem();
                        newDBNew.Path = strNewDBName;
                        newDBNew.Name = strNewDBName;
                        newDBNew.type = "s";
                        if (!settings.MRUDatabases.Contains(newDBNew))
                            settings.MRUDatabases.Add(newDBNew);
                        cCon.Close();
                        settings.strDatabase = strNewDBName;
                        cmbDBHotSwap.Items.Refresh();
                        isRecallHotswapChanged = false;//prevent this from auto saving DBEdits
                        cmbDBHotSwap.SelectedItem = newDBNew;
                        isRecallHotswapChanged = true;
                        // Server databases show a fixed label and tooltip at reduced opacity
                        // instead of a truncated path.
                        lblDBHotSwap.Content = "(S)erver Database";
                        lblDBHotSwap.ToolTip = "This database is on cubeSQL";
                        lblDBHotSwap.Opacity = 0.7;
                        lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                        lblDBLocation.ToolTip = settings.strDatabase;
                        clsGetConnection.whichCon = "cube";
                        clsGetConnection.dbName = settings.strDatabase;
                        dbc = new DatabaseController();
                        dbc.Open();
                        FillResults(false, 0);
                    }
                }
                renamedb.Close();
            } catch (Exception ex) {
                renamedb.Close();
                ShowError("RenameCSQLDatabase", ex.Message);
            }
        }

        #region Thesaurus

        /// <summary>
        /// Drops the previous suggestion providers, then builds one autocomplete manager that spans
        /// both search boxes with provider mode 5. When initXMLDocument returns true, box 2 is
        /// cleared.
        /// </summary>
        private void chkThesaurus_Checked(object sender, System.Windows.RoutedEventArgs e) {
            if (_searchAutoComplete1 != null) {
                _searchAutoComplete1.DataProvider = null;
            }
            if (_searchAutoComplete2 != null) {
                _searchAutoComplete2.DataProvider = null;
            }
            //
            this._searchAutoComplete1 = new AutoCompleteManager(this.txtBoxSearch1, this.txtBoxSearch2);
            this._searchSuggestionProvider1 = new SearchBoxSuggestionProvider(settings, 5);
            this._searchAutoComplete1.DataProvider = this._searchSuggestionProvider1;
            this._searchAutoComplete1.Asynchronous = true;
            this._searchAutoComplete1.IsOpen = true;
            //
            if (_searchSuggestionProvider1.initXMLDocument()) {
                txtBoxSearch2.Text = "";
            }
            // The second search-type index is saved to settings before it is overwritten, so
            // chkThesaurus_Unchecked can restore it. The combo then copies box 1's index and is
            // locked and hidden.
            settings.cboSearch2_selectedIndex = cboSearch2.SelectedIndex;
            cboSearch2.SelectedIndex = cboSearch1.SelectedIndex;
            cboSearch2.IsEnabled = false;
            cboSearch2.Visibility = Visibility.Hidden;
            this.txtBoxSearch2.Foreground = new SolidColorBrush(Color.FromArgb(255, 192, 202, 150));
            lbThesaurus.Visibility = Visibility.Visible;
            // Box 1 takes the words that the thesaurus expands into box 2, in simple mode too.
            txtBoxSearch1.Visibility = Visibility.Visible;
            // ThesaurusEnabled sets mnuOptionsThesaurus.IsChecked, which raises
            // mnuOptionsThesaurus_Checked. That handler sets chkThesaurus.IsChecked to true again,
            // but it is already true, so no second Checked event fires and there is no loop.
            ThesaurusEnabled();
            // Adding a space and then trimming leaves the text trimmed. Each assignment changes
            // Text, so TextChanged is raised on box 1.
            txtBoxSearch1.Text = txtBoxSearch1.Text + " ";
            txtBoxSearch1.Text = txtBoxSearch1.Text.Trim();
            SetMark("Thesaurus Enabled!");
        }

        /// <summary>
        /// Box 1 is hidden outside advanced mode. The search boxes are rebuilt only when bSearched
        /// is set, each with its own manager and provider mode 1 or 2, and cboSearch2 gets back the
        /// index saved when the thesaurus was enabled.
        /// </summary>
        private void chkThesaurus_Unchecked(object sender, System.Windows.RoutedEventArgs e) {
            if (!isAdvancedSearchMode)
                txtBoxSearch1.Visibility = Visibility.Collapsed;
            if (bSearched) {
                if (_searchAutoComplete1 != null) {
                    _searchAutoComplete1.DataProvider = null;
                }
                if (_searchAutoComplete2 != null) {
                    _searchAutoComplete2.DataProvider = null;
                }
                _searchAutoComplete1 = new AutoCompleteManager(txtBoxSearch1, (TextBox)null);
                _searchSuggestionProvider1 = new SearchBoxSuggestionProvider(settings, 1);
                this._searchAutoComplete1.DataProvider = this._searchSuggestionProvider1;
                this._searchAutoComplete1.Asynchronous = true;
                this._searchAutoComplete1.IsOpen = true;
                //
                _searchAutoComplete2 = new AutoCompleteManager(txtBoxSearch2, (TextBox)null);
                _searchAutoComplete2.DataProvider = new SearchBoxSuggestionProvider(settings, 2);
                this._searchAutoComplete2.Asynchronous = true;
                this._searchAutoComplete2.IsOpen = true;
                //

                cboSearch2.SelectedIndex = settings.cboSearch2_selectedIndex;
                cboSearch2.IsEnabled = true;
                cboSearch2.Visibility = Visibility.Visible;
                lbThesaurus.Visibility = Visibility.Hidden;
                this.txtBoxSearch2.Foreground = Brushes.White;
                this.txtBoxSearch2.Text = "";
                ThesaurusDisabled();
                SetMark("Thesaurus Disabled!!");
            }
        }

        private void btnSettingThesaurus_Click(object sender, RoutedEventArgs e) {
            _SoundPlayer.Pause();
            WindowThesaurus win = new WindowThesaurus();
            win.ShowDialog(this);
        }

        /// <summary>
        /// The menu item and the checkbox mirror each other. Setting IsChecked to a value it
        /// already has raises no event, which stops the two handlers from calling each other
        /// forever.
        /// </summary>
        private void mnuOptionsThesaurus_Checked(object sender, RoutedEventArgs e) {
            chkThesaurus.IsChecked = true;
        }

        private void mnuOptionsThesaurus_UnChecked(object sender, RoutedEventArgs e) {
            chkThesaurus.IsChecked = false;
        }

        /// <summary>
        /// Sets the checkbox, the menu item and settings.bThesaurus together so all three agree,
        /// whichever control started the change.
        /// </summary>
        private void ThesaurusEnabled() {
            if (chkThesaurus != null) {
                chkThesaurus.IsChecked = true;
            }
            if (mnuOptionsThesaurus != null) {
                mnuOptionsThesaurus.IsChecked = true;
            }
            settings.bThesaurus = true;
        }

        private void ThesaurusDisabled() {
            if (chkThesaurus != null) {
                chkThesaurus.IsChecked = false;
            }
            if (mnuOptionsThesaurus != null) {
                mnuOptionsThesaurus.IsChecked = false;
            }
            chkThesaurus.IsChecked = false;
            mnuOptionsThesaurus.IsChecked = false;
            settings.bThesaurus = false;
        }

        #endregion

        /// <summary>
        /// Locking on settings makes storing the QAP values and saving the grid layouts one step
        /// for any other code that also locks settings.
        /// </summary>
        public void SaveSettings() {
            lock (settings) {
                StoreQAPValues();
                settings.SaveSettings(dataGridResults, dgdDetails, dgdBrowser);
            }
        }

        #region AutoComplete

        private void btnSettingsAutoComplete_Click(object sender, RoutedEventArgs e) {
            WindowAutoComplete win = new WindowAutoComplete(this);
            win.ShowDialog(this);
        }

        /// <summary>
        /// Both this handler and the Unchecked one copy the current IsChecked into
        /// settings.autocomplete, so either event leaves the setting matching the menu.
        /// </summary>
        private void mnuAutoComplete_Checked(object sender, RoutedEventArgs e) {
            if ((bool)mnuAutoComplete.IsChecked) {
                settings.autocomplete = true;
            }else {
                settings.autocomplete = false;
            }
        }
        
        private void mnuAutoComplete_Unchecked(object sender, RoutedEventArgs e) {
            if ((bool)mnuAutoComplete.IsChecked) {
                settings.autocomplete = true;
            } else {
                settings.autocomplete = false;
            }
        }
        
        /// <summary>
        /// A click with either Ctrl key held also opens the thesaurus settings dialog.
        /// </summary>
        private void chkThesaurus_Click(object sender, RoutedEventArgs e) {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) {
                btnSettingThesaurus_Click(null, null);
            }
        }

        private void lblReWire_MouseDown(object sender, MouseButtonEventArgs e) {
            _SoundPlayer.KillReWire();
        }

        #endregion

        #region Database Right Click
        /// <summary>
        /// Builds the full right-click menu for the current database. All six items are enabled
        /// only for a local database, that is, one whose name lacks the "(S)" prefix. The menu is
        /// rebuilt on each call.
        /// </summary>
        public void cmbDBHotSwap_CreateContextMenu() {

            bool isLocalDB = true;
            if (settings.strDatabase.StartsWith("(S)")) {
                isLocalDB = false;
            }
            ContextMenu cmenu = new ContextMenu();

            MenuItem menuItemRenameCurrentDatabase = new MenuItem();
            menuItemRenameCurrentDatabase.Header = "Rename Current Database";
            menuItemRenameCurrentDatabase.IsCheckable = false;
            menuItemRenameCurrentDatabase.IsEnabled = isLocalDB;
            cmenu.Items.Add(menuItemRenameCurrentDatabase);
            menuItemRenameCurrentDatabase.Click += new System.Windows.RoutedEventHandler(mnuRenameCurrentDatabase_Click);

            MenuItem menuItemRemoveCurrentDatabase = new MenuItem();
            menuItemRemoveCurrentDatabase.Header = "Delete Current Database";
            menuItemRemoveCurrentDatabase.IsCheckable = false;
            menuItemRemoveCurrentDatabase.IsEnabled = isLocalDB;
            cmenu.Items.Add(menuItemRemoveCurrentDatabase);
            menuItemRemoveCurrentDatabase.Click += new System.Windows.RoutedEventHandler(deleteCurrentDB);

            MenuItem menuItemClearDatabase = new MenuItem();
            menuItemClearDatabase.Header = "Clear All Records in Current Database";
            menuItemClearDatabase.IsCheckable = false;
            menuItemClearDatabase.IsEnabled = isLocalDB;
            cmenu.Items.Add(menuItemClearDatabase);
            menuItemClearDatabase.Click += new System.Windows.RoutedEventHandler(mnuClearDatabaseRecords_Click);

            MenuItem menuItemRemovePlaybackRegions = new MenuItem();
            menuItemRemovePlaybackRegions.Header = "Remove Playback Regions in Current Database";
            menuItemRemovePlaybackRegions.IsCheckable = false;
            menuItemRemovePlaybackRegions.IsEnabled = isLocalDB;
            cmenu.Items.Add(menuItemRemovePlaybackRegions);
            menuItemRemovePlaybackRegions.Click += new System.Windows.RoutedEventHandler(mnuRemovePlaybackRegions_Click);

            MenuItem menuItemCheckBrokenDBLinks = new MenuItem();
            menuItemCheckBrokenDBLinks.Header = "Cleanup Missing Databases";
            menuItemCheckBrokenDBLinks.IsCheckable = false;
            menuItemCheckBrokenDBLinks.IsEnabled = isLocalDB;
            cmenu.Items.Add(menuItemCheckBrokenDBLinks);
            menuItemCheckBrokenDBLinks.Click += new System.Windows.RoutedEventHandler(mnuCleanupBrokenDBLinks_Click);

            MenuItem menuItemRemoveAllDatabases = new MenuItem();
            menuItemRemoveAllDatabases.Header = "Remove Current Database";
            menuItemRemoveAllDatabases.IsCheckable = false;
            menuItemRemoveAllDatabases.IsEnabled = isLocalDB;
            cmenu.Items.Add(menuItemRemoveAllDatabases);
            menuItemRemoveAllDatabases.Click += new System.Windows.RoutedEventHandler(mnuRemoveCurrentDatabase_Click);

            cmenu.Padding = new System.Windows.Thickness(-10, 0, 0, 0);
            cmbDBHotSwap.ContextMenu = cmenu;
        }

        /// <summary>
        /// Builds a single-item menu that removes the right-clicked database from the list. Like
        /// the full menu, it is disabled while the current database is a server one.
        /// </summary>
        public void cmbDBHotSwap_CreateContextMenuOne() {
            bool isLocalDB = true;
            if (settings.strDatabase.StartsWith("(S)")) {
                isLocalDB = false;
            }
            ContextMenu cmenu = new ContextMenu();
            MenuItem menuItemRemoveCurrentDatabase = new MenuItem();
            menuItemRemoveCurrentDatabase.Header = "Remove Database from List";
            menuItemRemoveCurrentDatabase.IsCheckable = false;
            menuItemRemoveCurrentDatabase.IsEnabled = isLocalDB;
            
            cmenu.Items.Add(menuItemRemoveCurrentDatabase);
            menuItemRemoveCurrentDatabase.Click += new System.Windows.RoutedEventHandler(RemoveCurrentDBFromList);

            cmenu.Padding = new System.Windows.Thickness(-10, 0, 0, 0);
            cmbDBHotSwap.ContextMenu = cmenu;
        }

        /// <summary>
        /// Picks the menu by the type name of the clicked element. A Rectangle means outside the
        /// items, so the full menu is shown, or no menu when the list is empty. A TextBlock or
        /// Border means an item, whose Path is stored in strRightClickSelectedDatabase for the
        /// remove handler.
        /// </summary>
        private void cmbDBHotSwap_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
            
            _SoundPlayer.Pause();
            
            if (e.OriginalSource.ToString() == "System.Windows.Shapes.Rectangle") {
                // User Rclicked off the DB Items (on Rectangle that surrounds the dropdown)
                if (cmbDBHotSwap.Items.Count > 0) {// Test if the user really means it
                    cmbDBHotSwap_CreateContextMenu();// Create the default Menu
                } else {
                    cmbDBHotSwap.ContextMenu = null; // Turn off the context Menu
                }
            } else {
				if (e.OriginalSource.ToString() == "System.Windows.Controls.TextBlock") {
					// User RClicked ON an item
					System.Windows.Controls.TextBlock tBlock = e.OriginalSource as System.Windows.Controls.TextBlock;
					cmbDBHotSwapItem currentSelection = tBlock.DataContext as cmbDBHotSwapItem;
					settings.strRightClickSelectedDatabase =  currentSelection.Path;
					cmbDBHotSwap_CreateContextMenuOne();
				} else { // "Border":
					System.Windows.Controls.Border border = e.OriginalSource as System.Windows.Controls.Border;
					cmbDBHotSwapItem currentSelection = border.DataContext as cmbDBHotSwapItem;
					settings.strRightClickSelectedDatabase = currentSelection.Path;
					cmbDBHotSwap_CreateContextMenuOne();
				}
			}
		}
		//  Handle the delete individual DatabaseCommand  sent from the WindowMain context menu
		private void deleteCurrentDB(object sender, RoutedEventArgs e) {
            // Server databases are dropped on the server after a privilege check. Local databases
            // have their file deleted. In both branches the entry is then removed from the MRU
            // list and the first remaining database, if any, is opened.
            HideAllMenus();
            if (settings.strDatabase.StartsWith("(S)")) {
                if (ShowQuestion("\r\nDo you want to 'Drop' the current Database?", 
                    settings.strDatabase + "\n\nThis operation will affect all other users logged onto this Server Database. Are you sure you want to Continue?") 
                    == TaskDialogResult.Yes) {
                    if (dbc != null) {
                        dbc.Close(1);
                    }
                    try {
                        clsGetConnection.whichCon = "cube";
                        string existingDBPath = "";
                        if (settings.strDatabase.StartsWith("(S)")) {
                            existingDBPath = settings.strDatabase.Substring(3);
                        }
                        cCon.Open();
                        CubeSqlCommand cmdIsAdmin = new CubeSqlCommand("SHOW PRIVILEGES;", cCon);
                        CubeSqlAdapter myAdapter = new CubeSqlAdapter(cmdIsAdmin);
                        DataTable dt = new DataTable();
                        myAdapter.Fill(ref dt);

                        bool isUserLevel = false;
                        bool isAdmin = false;
                        bool isGrantAdmin = false;

                        // Admin rights count only from a row whose first column is ADMIN, whose
                        // second is "*" or this database's name, and whose third is "*". Without
                        // such a row the drop is refused.
                        foreach (DataRow row in dt.Rows) {
                            if (row.ItemArray[0].ToString().ToUpper().Equals("ADMIN")) {
                                if ((row.ItemArray[1].ToString() == "*") || (row.ItemArray[1].ToString() == existingDBPath)) {
                                    if (row.ItemArray[2].ToString() == "*") {
                                        isAdmin = true;
                                        break;
                                    }
                                }
                            }
                        }
                        isUserLevel = isAdmin || isGrantAdmin;
                        if (!isUserLevel) {
                            ShowMessage(LogEventType.Error, "\r\nDatabase Removal Problem!", "Can't Drop the Database on the Server.  Make sure you have sufficient priveledges to do so.", "");
                            return;
                        }
                        DbCommand cmdDrop = cCon.CreateCommand();
                        // The database name is quoted with single quotes doubled, as in the rename
                        // statement.
                        cmdDrop.CommandText = "Drop Database '" + existingDBPath.Replace("'", "''") + "'";

                        cmdDrop.Connection = cCon;
                        int i = cmdDrop.ExecuteNonQuery();

                        cCon.Close();
                        if (i == 1) {
                            for (int index = 0; index < settings.MRUDatabases.Count; index++) {
                                // Removes only the first MRU entry whose Path contains the current
                                // database string.
                                if (settings.MRUDatabases[index].Path.Contains(settings.strDatabase)) {
                                    settings.MRUDatabases.RemoveAt(index);
                                    break;
                                }
                            }

                            cmbDBHotSwap.Items.Refresh();
                            // After removal, the first remaining combo item becomes the current
                            // database. Its "(S)" prefix decides whether the connection is cubeSQL
                            // or SQLite before a new controller is opened. With no items left, the
                            // results grid is just cleared.
                            if (cmbDBHotSwap.Items.Count > 0) {
                                isRecallHotswapChanged = false;
                                cmbDBHotSwap.SelectedIndex = 0;
                                isRecallHotswapChanged = true;
                                settings.strDatabase = ((cmbDBHotSwapItem)cmbDBHotSwap.Items[0]).Path;
                                lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                                lblDBHotSwap.ToolTip = settings.strDatabase;
                                lblDBHotSwap.Opacity = 1.0;
                                lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                                lblDBLocation.ToolTip = settings.strDatabase;
                                if (settings.strDatabase.StartsWith("(S)")) {
                                    clsGetConnection.whichCon = "cube";
                                    lblDBHotSwap.Content = "(S)erver Database";
                                    lblDBHotSwap.ToolTip = "This database is on cubeSQL";
                                    lblDBHotSwap.Opacity = 0.7;
                                } else
                                    clsGetConnection.whichCon = "sqlite";
                                clsGetConnection.dbName = settings.strDatabase;
                                dbc = new DatabaseController();
                                dbc.Open();

                                FillResults(false, 0);
                                ShowInfoStripMessage("DATABASE DROPPED!!");
                            } else {
                                dataGridResults.Items.Clear();
                            }
                        } else {
                            ShowError("DropServerDatabase", "Not able to drop database " + existingDBPath);
                        }
                    } catch (Exception exc) {
                        ShowError("DropServerDatabase", exc.Message);
                    } finally {
                        // The server connection is closed in finally on every path, including the
                        // insufficient-privileges return.
                        cCon.Close();
                    }
                }
            } else {
                if (ShowQuestion("Do you want to delete current database?", settings.strDatabase) == TaskDialogResult.Yes) {
                    // Make sure connection is closed
                    if (dbc != null) {
                        // The controller is closed before File.Delete so the SQLite file is not
                        // held open by this program.
                        dbc.Close(2);
                    }
                    try {
                        try {
                            File.Delete(settings.strDatabase);
                        } catch (Exception exc) {
                            // A delete that throws is logged, and the path is queued through
                            // addFilePathToToBeExecutedList. The user is told the file will be
                            // removed on the next launch, and the MRU entry and UI are still
                            // updated below.
                            Utils.LogWrite(LogEventType.Error, exc.Message);
                            addFilePathToToBeExecutedList(settings.strDatabase);
                            ShowMessage(LogEventType.Information, "Delete Database", "The Database you are trying to delete is currently locked.....It will be deleted the next time ElveZo launches", null);
                        }
                        FileInfo fi = new FileInfo(settings.strDatabase);

                        for (int index = 0; index < settings.MRUDatabases.Count; index++) {
                            if (settings.MRUDatabases[index].Path.Contains(settings.strDatabase)) {
                                settings.MRUDatabases.RemoveAt(index);
                                break;
                            }
                        }
                        cmbDBHotSwap.Items.Refresh();
                        // As in the server branch, the first remaining combo item becomes current
                        // and its prefix picks the connection type. An empty list just clears the
                        // results grid.
                        if (cmbDBHotSwap.Items.Count > 0) {
                            isRecallHotswapChanged = false;
                            cmbDBHotSwap.SelectedIndex = 0;
                            isRecallHotswapChanged = true;
                            settings.strDatabase = ((cmbDBHotSwapItem)cmbDBHotSwap.Items[0]).Path;
                            lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                            lblDBHotSwap.ToolTip = settings.strDatabase;
                            lblDBHotSwap.Opacity = 1.0;
                            lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                            lblDBLocation.ToolTip = settings.strDatabase;
                            if (settings.strDatabase.StartsWith("(S)")) {
                                clsGetConnection.whichCon = "cube";
                                lblDBHotSwap.Content = "(S)erver Database";
                                lblDBHotSwap.ToolTip = "This database is on cubeSQL";
                                lblDBHotSwap.Opacity = 0.7;
                            } else
                                clsGetConnection.whichCon = "sqlite";
                            clsGetConnection.dbName = settings.strDatabase;
                            dbc = new DatabaseController();
                            dbc.Open();

                            FillResults(false, 0);
                            ShowInfoStripMessage("DATABASE DELETED!!");
                        } else {
                            dataGridResults.Items.Clear();
                        }
                    } catch (Exception exc) { ShowError("DeleteDatabase", exc.Message); }
                }
            }
        }
        #endregion
    }
}
