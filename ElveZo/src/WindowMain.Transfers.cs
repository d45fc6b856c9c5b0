/*
 * Sends copied or referenced sound files to a running editing program and handles clicks and keys
 * in the Peek tree. SpotToTrack and XferToPool set IsSpotting or IsXfering and queue the files.
 * SendToTargetApp then uses RegionSpotting to find the target process and passes the work to
 * SpotNuendo, SpotReaper, XferToReaper or the Pro Tools split window. The spot methods empty the
 * shared spot queues one file at a time. For each file they build a tab-separated command line and
 * send it over a local TCP port through CallNuendo or CallReaper, which both use SendLine. A timer
 * polls REAPER for its open project, and a native bridge library connects the Wwise import and
 * recall paths.
 */
using System;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Timer = System.Timers.Timer;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Path = System.IO.Path;
using System.Windows.Threading;
using Un4seen.Bass;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace ElveZo
{
    public partial class WindowMain
    {
        /// <summary>
        /// Spots every queued file into Nuendo/Cubase, one "insert file" command per file, and
        /// returns true only when the plug-in answers "ok" to the last command. The number of files
        /// comes from filesToSpot.Count, read once at the start. descriptionsToSpot,
        /// syncPointToSpot, channelsToSpot and sampleRateToSpot must each hold at least that many
        /// entries, because one entry of each is dequeued for every file.
        /// </summary>
        public bool SpotNuendo(string[] files)
        {
            // With reference files on, the editor window is raised before the commands are sent.
            if (isRFWP)
            {
                BringToForeground();
            }

            string sResult = "";
            string spotFiles;
            var ii = filesToSpot.Count;
            int offset = 0;
            // Holds the position for in-line spotting: each spotted file's full length is added to
            // it, so the next file starts where the last one ended.
            double timelineCursor = 0; /// track timeline cursor for non-sync importing 
            int transferSampleRate = GetTransferSampleRate();

            // Handles are only used when a region exists; SpotCheck turns the flag off and tells
            // the user when there is none.
            bool bSpotWithHandles = chkSpotWithHandles.IsChecked;
            if (bSpotWithHandles)
                bSpotWithHandles = SpotCheck(bSpotWithHandles);

            while (ii > 0)
            {
                var name = descriptionsToSpot.Dequeue();
                name = Utils.RemoveDiacritics(name);
                var file = filesToSpot.Dequeue();
                double syncPoint = syncPointToSpot.Dequeue();
                var channels = channelsToSpot.Dequeue();

                var sampleRate = (int)sampleRateToSpot.Dequeue();
                int stream = Bass.BASS_StreamCreateFile(file, 0, 0, BASSFlag.BASS_STREAM_PRESCAN);


                double ultraPoint = 0;
                // The sync point is truncated to an int and taken as a count of 16-bit frames
                // (channels × 2 bytes), then turned into seconds in this stream's format. Example:
                // sync point 48000 with 2 channels gives 192000 bytes, which is 1 second on a 48
                // kHz 16-bit stereo stream.
                if (IsUltra)
                    ultraPoint = Bass.BASS_ChannelBytes2Seconds(stream, (long)((int)syncPoint * (channels * 2)));

                // The whole file length in seconds, used as the region length when the full file
                // is spotted and as the upper limit for a handled region.
                double totalFileSeconds = Bass.BASS_ChannelBytes2Seconds(stream, Bass.BASS_ChannelGetLength(stream));


                // By default the region is named after the description; with the checkbox off it
                // is named after the file.
                if (chkUseDescriptionForRegion.IsChecked == false)
                {
                    name = Path.GetFileNameWithoutExtension(file);
                }

                // When the yellow range marker is shown, the range replaces the zoom bounds. This
                // writes the shared fields _zoomStartBytes, _zoomEndBytes and len, so the change
                // remains after this call.
                if (mrkInYellow.Visibility == Visibility.Visible)
                {
                    _zoomStartBytes = _rangeStart;
                    _zoomEndBytes = _rangeEnd;
                    len = _rangeEnd - _rangeStart;
                }

                // The zoom bounds are byte positions, and they are converted with this copy's
                // stream format, not the player's.
                double fileStart = Bass.BASS_ChannelBytes2Seconds(stream, _zoomStartBytes);
                double fileEnd = Bass.BASS_ChannelBytes2Seconds(stream, _zoomEndBytes);
                double fileLen = fileEnd - fileStart;

                // Start and end are rounded to hundredths of a second only after fileLen has been
                // taken from the unrounded values.
                fileStart = Math.Round(fileStart, 2);
                fileEnd = Math.Round(fileEnd, 2);
                
                // Three cases: handles with the first cmbHandles entry (spot exactly the region),
                // handles with any other entry (spot the region widened by the handle), or no
                // handles (spot the whole file at its sync or in-line position).
                if (bSpotWithHandles && cmbHandles.SelectedIndex == 0 && isRegion()) // multiple selected
                {
                    // compute bias locked
                    double fileRatio = FileRatio();
                    // The region is scaled into the copy's timing: PitchRatio for the pitch
                    // slider, FileRatio for transfer rate over source rate. Example: with no pitch
                    // change, a 44100 Hz source and a 48000 Hz transfer rate, a start of 2.0 s
                    // becomes about 2.177 s.
                    fileStart = PitchRatio(fileStart) * fileRatio;
                    fileLen = PitchRatio(fileLen) * fileRatio;

                    //  compute bias solo - file start is the same as single located at different channel.
                    if (IsDmixStereo && _ritem.channels  != 0)
                    {
                        // For a stereo downmix the positions are divided by the source channel
                        // count and doubled. Example: with 6 channels, 12 s becomes 4 s. The
                        // channels != 0 test keeps the division from running on a zero count.
                        fileStart = fileStart / _ritem.channels  * 2;
                        fileLen = fileLen / _ritem.channels  * 2;
                    } else if ((IsDmixMono || iSoloed != 0) && _ritem.channels != 0)
                    {
                        // For a mono downmix or a soloed channel the positions are divided by the
                        // channel count. Example: 12 s over 4 channels gives 3 s.
                        fileStart = fileStart / _ritem.channels;
                        fileLen = fileLen / _ritem.channels;
                    } else if (_SoundPlayer._IsSplitStereo)
                    {
                        if (iSoloed == 0)
                        {
                            // For split stereo with no soloed channel the positions are multiplied
                            // by SplitCount.
                            fileStart = fileStart * _SoundPlayer.SplitCount;
                            fileLen = fileLen * _SoundPlayer.SplitCount;
                        }
                    }

                    // Fields are file, region name, track offset 0, timeline position 0, start in
                    // the file, and length.
                    spotFiles = "insert file\t" + file + "\t" + name + "\t0\t0" + "\t" + fileStart.ToString() + "\t" +
                                fileLen.ToString();
                }
                else if (bSpotWithHandles && cmbHandles.SelectedIndex != 0 && isRegion())
                {
                    var rowItem = GetFileInfo();
                    // The handled start is the region start minus the chosen handle length
                    // (GetHandleSeconds), scaled by pitch and rounded to hundredths.
                    double start = PitchRatio(GetHandleSeconds());
                    double fileRatio = FileRatio();
                    start = Math.Round(start, 2);
                    fileStart = start;
                    fileLen = PitchRatio(fileLen) * fileRatio;
                    // The unhandled region bounds are taken again from the raw byte positions,
                    // scaled by FileRatio and then by PitchRatio. They serve as a fallback below.
                    double zoomStart = PitchRatio(Bass.BASS_ChannelBytes2Seconds(stream, _zoomStartBytes) * fileRatio);
                    double zoomEnd = PitchRatio(Bass.BASS_ChannelBytes2Seconds(stream, _zoomEndBytes) * fileRatio);

                    
                    //  handel bias solo
                    if (IsDmixStereo && _ritem.channels  != 0)
                    {
                        fileLen = fileLen / _ritem.channels  * 2;
                    }
                    else
                    if (IsDmixMono || iSoloed != 0)
                    {
                        zoomStart = zoomStart / _ritem.channels ;
                        zoomEnd = zoomEnd / _ritem.channels;
                        fileLen = fileLen / _ritem.channels;
                    } else if (_SoundPlayer._IsSplitStereo)
                    {
                        if (iSoloed == 0)
                        {
                            zoomStart = zoomStart * _SoundPlayer.SplitCount;
                            fileLen = fileLen * _SoundPlayer.SplitCount;
                        }
                    }

                    // A handle longer than the region's start would give a negative start.
                    // Example: region at 1.5 s with a 2 s handle gives -0.5 s, which is clamped to
                    // 0.
                    if (fileStart <= 0)
                    {
                        fileStart = 0;
                    }

                    // When the scaled region begins before the handled start, the handles are
                    // dropped and the plain region is spotted with its own length.
                    if (zoomStart < fileStart)
                    {
                        fileStart = zoomStart;
                        fileLen = zoomEnd - zoomStart;
                    }

                    // The region may not run past the end of the file. Example: file 10 s, start 8
                    // s, length 3 s gives length 2 s.
                    if (fileStart + fileLen > totalFileSeconds)
                        fileLen = totalFileSeconds - fileStart;

                    fileLen = Math.Round(fileLen, 2);

                    spotFiles = "insert file\t" + file + "\t" + name + "\t0\t0"  + "\t" + fileStart.ToString() + "\t" +
                                fileLen.ToString();

                }
                else
                {
                    // In the whole-file case, the sync offset is pitch-scaled and cut to whole
                    // seconds by the cast to long, then made negative. Example: 2.7 s becomes -2.
                    if (IsUltra)
                    {
                        ultraPoint = (long)PitchRatio(ultraPoint);
                        ultraPoint *= -1;
                    }
                    /// for non solo scenarios

                    fileStart = 0;
                    // With the sync marker hidden, no sync offset is applied.
                    if (mrkSync.Visibility == Visibility.Hidden)
                        ultraPoint = 0;

                    // A sync point above 1, outside in-line mode, places the file at its sync
                    // offset; otherwise it goes at timelineCursor. timelineCursor stays 0 unless
                    // in-line mode is on.
                    if (syncPoint > 1 && chkSpotInLine.IsChecked != true)
                        spotFiles = "insert file\t" + file + "\t" + name + "\t" + offset.ToString() + "\t" + ultraPoint.ToString() + "\t" +
                                    fileStart.ToString() + "\t" + totalFileSeconds.ToString();
                    else
                        spotFiles = "insert file\t" + file + "\t" + name + "\t" + offset.ToString() + "\t" +
                                    timelineCursor.ToString() + "\t" + fileStart.ToString() + "\t" + totalFileSeconds.ToString(); // in-line placement

                    // Prepares placement for the next file. Example in-line: files of 2 s, 3 s and
                    // 4 s are placed at 0, 2 and 5 s. Otherwise each file gets the next track
                    // offset (0, 1, 2…).
                    if (ii > 0)
                    {
                        if (chkSpotInLine.IsChecked == true)
                        {
                            timelineCursor += totalFileSeconds;
                        }
                        else
                        {
                            offset++; // place on new track in Nuendo;
                        }
                    }
                }

                // The BASS stream was only needed to convert bytes to seconds, so it is freed
                // before the command is sent. A handle of 0 means it was never created.
                if (stream != 0)
                    Bass.BASS_StreamFree(stream);
                // Each answer overwrites the previous one, so only the answer to the last file
                // decides the message and the return value.
                sResult = CallNuendo(spotFiles);
                ii--;
            }

            // CallNuendo keeps its connection open across the loop; it is closed here once, after
            // the last file.
            HangUpNuendo();

            // The answer is compared to "ok" case-insensitively.
            if (sResult.ToLower().CompareTo("ok") == 0)
            {
                if (isRFWP)
                    ShowInfoStripMessage("Spotted REF!!");
                else
                    ShowInfoStripMessage("SPOTTED!!");
            }
            else{
                // An empty answer means CallNuendo could not reach the plug-in and has already
                // logged why, so no dialog is shown for it.
                this.Focus();
                if (sResult != "")
                    ShowMessage(LogEventType.Error, "Nuendo Spot with Handles Error:",  sResult, null);
            }
            
            if (sResult.ToLower().CompareTo("ok") == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Sends all queued files to REAPER's pool in a single "XferFile" command, tab-separated
        /// and in queue order. filesToSpot is emptied by this call.
        /// </summary>
        public bool XferToReaper(string[] files)
        {
            var ii = filesToSpot.Count;
            string spotFiles = "XferFile";
            while (ii > 0)
            {
                var file = filesToSpot.Dequeue();
                spotFiles += "\t" + file;

                ii--;
            }

            // A command longer than 4194304 characters is refused before any connection is made,
            // and the queue is already empty at that point.
            if (spotFiles.Length > 4194304)
            {
                ShowMessage(LogEventType.Information, "Xfer Error: Too many records selected!!",
                        "Please reduce the amount and try again.", null);

                return false;
            }

            string sResult = CallReaper(spotFiles);
            // An empty answer, where REAPER could not be reached, still shows the completion
            // message. The method still returns false in that case, because only "ok" returns
            // true.
            if (sResult.ToLower().CompareTo("ok") == 0 || sResult.ToLower().CompareTo("") == 0)
            {
                if (isRFWP)
                    ShowInfoStripMessage("XFER Ref Complete!!");
                else
                    ShowInfoStripMessage("File(s) XFERed!!");
            }

            if (sResult.ToLower().CompareTo("ok") == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Polls REAPER for its open project and updates the project label and the transfer path.
        /// It runs on a timer thread, or directly with null arguments from ReaperTimerStart.
        /// </summary>
        private void ReaperSessionProc(Object source, ElapsedEventArgs e)
        {
            // Invoke runs the body on the UI thread and waits for it, because the body changes
            // controls and settings.
            this.Dispatcher.Invoke(new Action(() => //from file thread now part of main GUI thread
                {
                    // RegionSpotting is called on every tick, so a change of the running editor
                    // also changes settings.AppName. The REAPER branch only runs while REAPER is
                    // the target and this window is active.
                    TargetApp ta = RegionSpotting();
                    if (ta.sTargetAppProc.ToLower().CompareTo("reaper") == 0 && self.IsActive)
                    {
                        Process[] p = Process.GetProcessesByName(ta.sTargetAppProc);
                        var sfPath = "";
                        if (p.Length != 0)
                        {
                            // REAPER answers "GetProjName" with the project file, optionally
                            // followed by "&&" and a folder. Example: "X&&Y" gives resultA "X" and
                            // sfPath "Y", and an answer without "&&" is taken whole as resultA.
                            string spotFiles = "GetProjName";
                            string answer = CallReaper(spotFiles);
                            
                            var resultA = "";
                            int iPos = answer.IndexOf("&&");
                            if (iPos >= 0)
                            {
                                resultA = answer.Substring(0, iPos);
                                sfPath = answer.Substring(iPos + 2, answer.Length - iPos - 2);
                            }
                            else
                            {
                                resultA = answer;
                            }

                            // The status words "ok", "error" and "none", or an empty answer, show
                            // "(none)". ReaperProject keeps its previous value in that case.
                            if (resultA.CompareTo("ok") == 0 || resultA.CompareTo("error") == 0 ||
                                resultA.CompareTo("none") == 0 || resultA.Length == 0)
                            {
                                lblActiveProject.Content = "(none)";
                            }
                            else
                            {
                                var filename = Path.GetFileName(resultA);
                                var path = Path.GetDirectoryName(resultA);

                                ReaperProject = resultA;
                                lblActiveProject.Content = Utils.TruncatePath(filename, 35);
                                lblActiveProject.ToolTip = resultA;

                                // When paths are not auto-switched, the folder sent by REAPER
                                // becomes the transfer path, and a mark tells the user when it
                                // differs from the previous one.
                                if (!(bool)chkAutoSwitchingPaths.IsChecked)
                                {
                                    if (settings.strTransferPath != sfPath)
                                    {
                                        SetMark("Transfer Path Changed!");
                                    }
                                    settings.strTransferPath = sfPath;
                                    lblTransferPath.Content = Utils.TruncatePath(settings.strTransferPath, 40);
                                    lblTransferPath.ToolTip = settings.strTransferPath;
                                }
                            }

                            // Without a known project the label is reset and ReadPath is skipped,
                            // because ReadPath needs ReaperProject.
                            if (ReaperProject == "")
                            {
                                lblActiveProject.Content = "(none)";

                                return;
                            }
                        }
                        else
                        {
                            lblActiveProject.Content = "(none)";
                        }

                        // With auto-switching on, the transfer path is derived from the project
                        // file by ReadPath, not taken from the answer.
                        if (chkAutoSwitchingPaths.IsChecked == true)
                        {
                            ReadPath();
                        }
                    }
                }),
                DispatcherPriority.Normal);
        }

        /// <summary>
        /// Starts polling REAPER every 7 seconds when REAPER is the saved target and one of the
        /// session checkboxes is on. A poll runs at once so the labels do not wait for the first
        /// tick.
        /// </summary>
        private void ReaperTimerStart()
        {
            var app = settings.AppName;
            if (app.ToLower().CompareTo("reaper") == 0)
            {
                if (chkAutoSwitchingPaths.IsChecked == true)
                {
                    ReaperSessionProc(null, null);
                    // The old timer is disposed before a new one is made. When both checkboxes are
                    // on, the second block polls again and replaces the first block's timer, so
                    // one timer remains.
                    ReaperTimerStop();
                    reaperTimer = new Timer();
                    reaperTimer.Elapsed += ReaperSessionProc; // Uses an event handler instead of a delegate
                    reaperTimer.Interval = 7000;
                    reaperTimer.Enabled = true;
                }

                if (chkFollowSessionFolder.IsChecked == true)
                {
                    ReaperSessionProc(null, null);
                    ReaperTimerStop();
                    reaperTimer = new Timer();
                    reaperTimer.Elapsed += ReaperSessionProc; // Uses an event handler instead of a delegate
                    reaperTimer.Interval = 7000;
                    reaperTimer.Enabled = true;
                }

            }
            else
            {
                // Any other target stops polling.
                ReaperTimerStop();
            }
        }

        /// <summary>
        /// Disposing stops the Elapsed events. The field keeps its reference to the disposed timer
        /// until the next start replaces it.
        /// </summary>
        private void ReaperTimerStop()
        {
            if (reaperTimer != null)
            {
                reaperTimer.Dispose();
            }
        }

        /// <summary>
        /// Spots every queued file into REAPER, one command and one connection per file, and
        /// returns true only when the last answer is "ok". filesToSpot, descriptionsToSpot,
        /// channelsToSpot and sampleRateToSpot are dequeued together once per file.
        /// </summary>
        public bool SpotReaper(string[] files)
        {
            string sResult = "";
            string spotFiles;
            var ii = filesToSpot.Count;
            int offset = 0;
            int transferSampleRate = GetTransferSampleRate();

            bool bSpotWithHandles = chkSpotWithHandles.IsChecked;
            if (bSpotWithHandles)
                bSpotWithHandles = SpotCheck(bSpotWithHandles);

            while (ii > 0)
            {
                var name = descriptionsToSpot.Dequeue();
               
                name = Utils.RemoveDiacritics(name);
                
                var file = filesToSpot.Dequeue();
                /// Reaper: Turn off possible external Atmos import syncing.
                double syncPoint = 0;

                var channels = channelsToSpot.Dequeue();

                var sampleRate = (int)sampleRateToSpot.Dequeue();

                int stream = Bass.BASS_StreamCreateFile(file, 0, 0, BASSFlag.BASS_STREAM_PRESCAN);

                // With syncPoint fixed at 0, this converts 0 bytes, so ultraPoint is zero.
                double ultraPoint = Bass.BASS_ChannelBytes2Seconds(stream, (long)(syncPoint * (channels * 2)));
                ultraPoint *= -1; // ultra is negative offset

                // Full file length in seconds, the upper limit for a handled region's length.
                double totalFileSeconds = Bass.BASS_ChannelBytes2Seconds(stream, Bass.BASS_ChannelGetLength(stream));


                if (chkUseDescriptionForRegion.IsChecked == false)
                {
                    name = Path.GetFileNameWithoutExtension(file);
                }

                // As in SpotNuendo, a visible range marker replaces the shared zoom bounds, and
                // the replacement stays after this call.
                if (mrkInYellow.Visibility == Visibility.Visible)
                {
                    _zoomStartBytes = _rangeStart;
                    _zoomEndBytes = _rangeEnd;
                    len = _rangeEnd - _rangeStart;
                }

                double fileStart = Bass.BASS_ChannelBytes2Seconds(stream, _zoomStartBytes);
                double fileEnd = Bass.BASS_ChannelBytes2Seconds(stream, _zoomEndBytes);
                double fileLen = fileEnd - fileStart;

                fileStart = System.Math.Round(fileStart, 2);
                fileEnd = System.Math.Round(fileEnd, 2);

                
                // The same three cases and the same scaling as SpotNuendo, but the commands are
                // REAPER's: "SpotFile" takes file, name, start and length.
                if (bSpotWithHandles && cmbHandles.SelectedIndex == 0 && isRegion()) // multiple selected
                {
                    // compute bias locked
                    double fileRatio = FileRatio();
                    fileStart = PitchRatio(fileStart) * fileRatio;
                    fileLen = PitchRatio(fileLen) * fileRatio;

                    //  compute bias solo - file start is the same as single located at different channel.
                    if (IsDmixStereo && _ritem.channels  != 0)
                    {
                        // Stereo downmix: divided by the channel count and doubled. Example: 6
                        // channels turn 12 s into 4 s.
                        fileStart = fileStart / _ritem.channels  * 2;
                        fileLen = fileLen / _ritem.channels  * 2;
                    } else if ((IsDmixMono || iSoloed != 0) && _ritem.channels != 0)
                    {
                        // Mono downmix or soloed channel: divided by the channel count. Example: 8
                        // s over 2 channels gives 4 s.
                        fileStart = fileStart / _ritem.channels;
                        fileLen = fileLen / _ritem.channels;
                    } else if (_SoundPlayer._IsSplitStereo)
                    {
                        if (iSoloed == 0)
                        {
                            fileStart = fileStart * _SoundPlayer.SplitCount;
                            fileLen = fileLen * _SoundPlayer.SplitCount;
                        }
                    }

                    spotFiles = "SpotFile\t" + file + "\t" + name + "\t"
                                + fileStart.ToString() + "\t" + fileLen.ToString();
                }
                else if (bSpotWithHandles && cmbHandles.SelectedIndex != 0 && isRegion())
                {
                    var rowItem = GetFileInfo();
                    // The handled start is the region start minus the handle length, pitch-scaled
                    // and rounded to hundredths, before any clamping below.
                    double start = PitchRatio(GetHandleSeconds());
                    double fileRatio = FileRatio();
                    start = System.Math.Round(start, 2);
                    fileStart = start;
                    fileLen = PitchRatio(fileLen) * fileRatio;
                    double zoomStart = PitchRatio(Bass.BASS_ChannelBytes2Seconds(stream, _zoomStartBytes) * fileRatio);
                    double zoomEnd = PitchRatio(Bass.BASS_ChannelBytes2Seconds(stream, _zoomEndBytes) * fileRatio);


                    //  handel bias solo
                    if (IsDmixStereo && _ritem.channels  != 0)
                    {
                        fileLen = fileLen / _ritem.channels  * 2;
                    }
                    else 
                    if ((IsDmixMono || iSoloed != 0) && _ritem.channels != 0)
                    {
                        zoomStart = zoomStart / _ritem.channels ;
                        zoomEnd = zoomEnd / _ritem.channels;
                        fileLen = fileLen / _ritem.channels;
                    } else if (_SoundPlayer._IsSplitStereo)
                    {
                        if (iSoloed == 0)
                        {
                            zoomStart = zoomStart * _SoundPlayer.SplitCount;
                            fileLen = fileLen * _SoundPlayer.SplitCount;
                        }
                    }
                    

                    // A negative handled start is clamped to 0. Example: a region at 0.5 s with a
                    // 1 s handle would start at -0.5 s.
                    if (fileStart <= 0)
                    {
                        fileStart = 0;
                    }

                    // If the plain region starts before the handled start, the handles are dropped
                    // and the region's own bounds are used.
                    if (zoomStart < fileStart)
                    {
                        fileStart = zoomStart;
                        fileLen = zoomEnd - zoomStart;
                    }

                    // The length is cut so the region ends at the end of the file at the latest.
                    if (fileStart + fileLen > totalFileSeconds)
                        fileLen = totalFileSeconds - fileStart;

                    fileLen = Math.Round(fileLen, 2);

                    spotFiles = "SpotFile\t" + file + "\t" + name + "\t"
                                + fileStart.ToString() + "\t" + fileLen.ToString();
                }
                else
                {
                    // Whole-file case: in-line mode sends "SpotMultiFileInLine" with the file, the
                    // name and the track offset. Otherwise "SpotMultiFileOnMultiTrack" is sent
                    // with the offset.
                    fileStart = 0;

                    /// REMOVED TIMECODE FROM IMPORT TO REAPER DUE TO NOT READING TIMEBASE TYPES
                    if (syncPoint > 1 && !(bool)chkSpotInLine.IsChecked) /// in-line uses same xfer call of old method.
                        spotFiles = "SpotMultiFileOnMultiTrack\t" + file + "\t" + name + "\t" + offset.ToString() + "\t" +
                                    ultraPoint.ToString() + "\t" + fileStart.ToString() + "\t" +
                                    totalFileSeconds.ToString();
                    else if ((bool)chkSpotInLine.IsChecked)
                        spotFiles = "SpotMultiFileInLine\t" + file + "\t" + name + "\t" + offset.ToString();
                    else
                        spotFiles = "SpotMultiFileOnMultiTrack\t" + file + "\t" + name + "\t" + offset.ToString();


                    // Outside in-line mode each file gets the next track offset. In-line mode
                    // sends offset 0 for every file.
                    if (ii > 0 && ((chkSpotInLine.IsChecked) == false))
                    {
                        offset++; // place on new track in Reaper
                    }
                }

                if (stream != 0)
                    Bass.BASS_StreamFree(stream);
                // CallReaper opens a new connection for this file and closes it after the answer.
                sResult = CallReaper(spotFiles);

                ii--;

                // After the last file the method returns at once. Only this last answer is
                // checked; answers to earlier files are not looked at.
                if (ii <= 0)
                {
                    if (sResult.ToLower().CompareTo("ok") == 0)
                        return true;

                    // Any exception from Focus is ignored so that the error dialog can still be
                    // shown.
                    try
                    {
                        this.Focus();
                    }
                    catch
                    {
                    }

                    if (sResult != "")
                        ShowMessage(LogEventType.Error, "REAPER Spotting Error:", "If you keep seeing this Error...Reinstall the REAPER RPI Plugin from the full installer.\r\n\r\n" + sResult, null);

                    return false;
                }
            }
            // Reached only when no file was queued at the start; sResult is then empty and the
            // result is false.
            if (sResult.ToLower().CompareTo("ok") == 0)
                return true;

            return false;
        }

        /// <summary>
        /// Collapses the left expander unless the Peek tree is pinned.
        /// </summary>
        public void HidePeekTreeIfNotPinned()
        {
            if (chkPeekTreePin.IsChecked == false)
                expLeft.IsExpanded = false;
        }

        /// <summary>
        /// Mouse-up on a Peek tree item. A preceding root click sets isRootClicked, which swallows
        /// this one mouse-up and clears the flag.
        /// </summary>
        private void treePeektreeItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (isRootClicked == true)
            {
                isRootClicked = false;
                return;
            }

            // _isPeekTreeHidable is false only while the selection handler runs, and it is set
            // back to true afterwards.
            TabState = 4;
            _isPeekTreeHidable = false;
            treePeektreeItemSelectedHandlerD();
            _isPeekTreeHidable = true;
        }

        private void treePeektreeItem_KeyUp(object sender, KeyEventArgs e)
        {
            // Return runs the search and marks the key handled so it is not processed further.
            if (e.Key == Key.Return ||
                e.Key == Key.Return )
            {
                e.Handled = true;
                FillResults(true);
                return;
            }

            if (e.Key == Key.OemPlus)
            {
                // OemPlus (the '+' key) copies a recent search into favourites. Only recent
                // search items are looked up in RecentSearches.
                var item = treePeekTree.SelectedItem as TreeItemDelete;
                if (item == null) return;
                // Only an item with a key, in the recent searches branch, is copied into
                // favourites; any other item ignores the '+' key.
                if (item.sKey.Length > 0 && item.Name.CompareTo("RecentSearchItems") == 0)
                {
                    ptH.AddFaveSearchTerms(settings.RecentSearches[item.sKey]);
                    return;
                }
            }

            return;
        }

        /// <summary>
        /// Previews a file by path. Its folder, name and description are put in a new row, and the
        /// flags for purchase, master database, Wwise recall and cloud preview are cleared.
        /// </summary>
        public void treePeektreePlayItem(string sFn)
        {
            _SoundPlayer.Pause();
            var ritem = new SelectedRow();
            var fi = new FileInfo(sFn);
            ritem.sFolder = fi.Directory.ToString();
            ritem.sSourceFilename = fi.Name.ToString();
            ritem.sDescription = Path.GetFileNameWithoutExtension(ritem.sSourceFilename);
            // bImgTreeTargetClicked is true only for the duration of the dgdGlobalRowChanged call.
            _bCopiedToTransfer = true; // to make the path work correctly as mp3 preview.

            IsUnPurchasedCP = false;
            IsCPMasterDBFiles = false;
            dataGridResults.AllowDrag = true;
            dataGridResults.SelectionMode = SelectionMode.Extended;
            IsWwiseRecall = false;
            IsPreviewCloud = false;
            bImgTreeTargetClicked = true;
            dgdGlobalRowChanged(ritem);
            bImgTreeTargetClicked = false;
        }

        /// <summary>
        /// Acts on the selected Peek tree item according to its Name. It can restore a recent or
        /// favourite search, preview a history or recently transferred file, switch the transfer
        /// path, or recall a Wwise object.
        /// </summary>
        private void treePeektreeItemSelectedHandlerD()
        {
            IsWwiseRecall = false;
            var item = treePeekTree.SelectedItem as TreeItemDelete;
            if (item != null)
            {
                string sKey = item.sKey;

                // callFunction is held at 0 for all four autocompletes while the search boxes are
                // rewritten below, and set to 1 once they are filled.
                if (_searchAutoComplete1 != null)
                    _searchAutoComplete1.callFunction = 0;
                if (_searchAutoComplete2 != null)
                    _searchAutoComplete2.callFunction = 0;
                if (_searchAutoComplete3 != null)
                    _searchAutoComplete3.callFunction = 0;
                if (_searchAutoComplete4 != null)
                    _searchAutoComplete4.callFunction = 0;

                if (item.Name.CompareTo("RecentSearchItems") == 0)
                {
                    // A saved search stores its four fields and four values as tab-separated
                    // strings. Indexes 0 to 3 are read, so a stored search with fewer than four
                    // parts would throw here.
                    string[] fieldsSplit = settings.RecentSearches[sKey].Fields.Split('\t');
                    string[] valuesSplit = settings.RecentSearches[sKey].Values.Split('\t');

                    cboSearch1.Text = (String)fieldsSplit[0].ToString();
                    // With the thesaurus on, the second field and its text are left out and the
                    // second box is emptied.
                    if (chkThesaurus.IsChecked == false)
                        cboSearch2.Text = (String)fieldsSplit[1].ToString();
                    cboSearch3.Text = (String)fieldsSplit[2].ToString();
                    cboSearch4.Text = (String)fieldsSplit[3].ToString();

                    if (chkThesaurus.IsChecked == false)
                        txtBoxSearch2.Text = (String)valuesSplit[1].ToString();
                    else
                    {
                        txtBoxSearch2.Text = "";
                        if (_searchAutoComplete1 != null)
                            _searchAutoComplete1.callFunction = 1;
                    }
                    // Box 1 is cleared first and then set, so a change event fires even if the
                    // text is the same. _searchAutoComplete1 is dereferenced here without the null
                    // check used around it.
                    txtBoxSearch1.Text = "";
                    _searchAutoComplete1._callFillResult = true;
                    txtBoxSearch1.Text = (String)valuesSplit[0].ToString();
                    txtBoxSearch3.Text = (String)valuesSplit[2].ToString();
                    txtBoxSearch4.Text = (String)valuesSplit[3].ToString();

                    if (_searchAutoComplete1 != null)
                        _searchAutoComplete1.callFunction = 1;
                    if (_searchAutoComplete2 != null)
                        _searchAutoComplete2.callFunction = 1;
                    if (_searchAutoComplete3 != null)
                        _searchAutoComplete3.callFunction = 1;
                    if (_searchAutoComplete4 != null)
                        _searchAutoComplete4.callFunction = 1;

                    // The search only runs here when the thesaurus is off.
                    if (chkThesaurus.IsChecked == false)
                        FillResults(false);
                    HidePeekTreeIfNotPinned();
                }
                else if (item.Name.CompareTo("FaveSearchItems") == 0)
                {
                    // A favourite search is restored the same way as a recent one, except that the
                    // second field is always set.
                    string[] fieldsSplit = settings.FaveSearches[sKey].Fields.Split('\t');
                    string[] valuesSplit = settings.FaveSearches[sKey].Values.Split('\t');

                    cboSearch1.Text = (String)fieldsSplit[0].ToString();
                    cboSearch2.Text = (String)fieldsSplit[1].ToString();
                    cboSearch3.Text = (String)fieldsSplit[2].ToString();
                    cboSearch4.Text = (String)fieldsSplit[3].ToString();

                    // Box 2 is set here and may be emptied again below when the thesaurus is on.
                    txtBoxSearch2.Text = (String)valuesSplit[1].ToString();
                    txtBoxSearch3.Text = (String)valuesSplit[2].ToString();
                    txtBoxSearch4.Text = (String)valuesSplit[3].ToString();

                    if (chkThesaurus.IsChecked == false)
                        txtBoxSearch2.Text = (String)valuesSplit[1].ToString();
                    else
                    {
                        txtBoxSearch2.Text = "";
                        if (_searchAutoComplete1 != null)
                            _searchAutoComplete1.callFunction = 1;
                    }

                    _searchAutoComplete1._callFillResult = true;
                    txtBoxSearch1.Text = (String)valuesSplit[0].ToString();

                    if (_searchAutoComplete1 != null)
                        _searchAutoComplete1.callFunction = 1;
                    if (_searchAutoComplete2 != null)
                        _searchAutoComplete2.callFunction = 1;
                    if (_searchAutoComplete3 != null)
                        _searchAutoComplete3.callFunction = 1;
                    if (_searchAutoComplete4 != null)
                        _searchAutoComplete4.callFunction = 1;

                    if (chkThesaurus.IsChecked == false)
                        FillResults(false);

                    HidePeekTreeIfNotPinned();
                } else if (item.Name.CompareTo("HistoryFile") == 0)
                {
                    // Waveform and player are initialised on first use, before any search has run.
                    if (!bSearched) InitWaveForm();
                    _SoundPlayer.Stop();
                    var ritem = new SelectedRow();
                    var sPath = item.ToolTip.ToString();
                    // The tooltip holds the full path. Web paths are split with Utils, local paths
                    // with FileInfo.
                    if (sPath.StartsWith("http"))
                    {
                        ritem.sSourceFilename = Utils.getFileNameFromHttpPath(sPath);
                        ritem.sFolder = Utils.getDirectoryFromHttpPath(sPath);
                        ritem.sDescription = ritem.sSourceFilename;
                    }
                    else
                    {
                        var fi = new FileInfo(sPath);
                        ritem.sFolder = fi.Directory.ToString();
                        ritem.sSourceFilename = fi.Name.ToString();
                        ritem.sDescription = Path.GetFileNameWithoutExtension(ritem.sSourceFilename);
                    }
                    self.IsExtracted = false;
                    self.IsReversed = false;
                    IsPreviewCloud = false;
                    dgdGlobalRowChanged(ritem);
                } else if (item.Name.CompareTo("RecentTransferedFile") == 0)
                {
                    if (!bSearched) InitWaveForm();
                    _SoundPlayer.Stop();
                    var ritem = new SelectedRow();
                    // The stored source path may be encrypted. It is decrypted to split it, and
                    // for a web path the folder is encrypted again when the stored path was
                    // encrypted. Example: an encrypted path gives a plain file name and an
                    // encrypted folder.
                    string str = settings.RecentTransferedFiles[sKey].sSrcFile.ToString();

                    bool isItEncrypted = Encryption.IsEncrypt(str);

                    str = Encryption.Decrypt(str);
                    if (str.StartsWith("http"))
                    {
                        ritem.sSourceFilename = Utils.getFileNameFromHttpPath(str);
                        var path = Utils.getDirectoryFromHttpPath(str);
                        ritem.sFolder = isItEncrypted ? Encryption.EncryptWithEncryptedString(path) : path;
                        ritem.sDescription = ritem.sSourceFilename;
                    }
                    else
                    {
                        var fi = new FileInfo(str);
                        ritem.sFolder = fi.Directory.ToString();
                        ritem.sSourceFilename = fi.Name.ToString();
                        ritem.sDescription = Path.GetFileNameWithoutExtension(ritem.sSourceFilename);
                    }

                    self.IsExtracted = false;
                    self.IsReversed = false;
                    IsPreviewCloud = false;
                    dgdGlobalRowChanged(ritem);
                    HidePeekTreeIfNotPinned();
                } else if (item.Name.CompareTo("RecentXferPath") == 0)
                {
                    // The tooltip holds the previous transfer folder, which becomes the current
                    // one.
                    settings.strTransferPath = item.ToolTip.ToString();
                    FinalizeTransferPath(false);
                    HidePeekTreeIfNotPinned();
                } else if (item.Name.CompareTo("WwiseObjectItem") == 0)
                {
                    if (!bSearched) InitWaveForm();
                    // A Wwise transfer in progress blocks a recall.
                    if (IsWwiseTransfer)
                    {
                        return;
                    }

                    // Called on the UI thread, Invoke runs the action at once. The loop finds the
                    // stored Wwise item whose key matches the selected tree item.
                    this.Dispatcher.Invoke(new Action(() => //from file thread now part of main GUI thread
                        {
                            var enumKvp = settings.WwiseObjectItems.GetEnumerator();
                            while (enumKvp.MoveNext())
                            {
                                var kvp = enumKvp.Current;
                                if (kvp.Key == item.sKey)
                                {
                                    // A missing connection is opened first; if Wwise is not
                                    // running or does not answer, playback pauses, the user is
                                    // told, and nothing is recalled.
                                    if (!IsWwiseConnected)
                                    {
                                        if (IsRunningWwise() && BH_Waapi_Connect(WWise_Port))
                                        {
                                            IsWwiseConnected = true;
                                        }
                                        else
                                        {
                                            _SoundPlayer.Pause();
                                            System.Media.SystemSounds.Beep.Play();
                                            SetMark("Failed to Connect to Wwise!");
                                            return;
                                        }
                                    }

                                    if (IsWwiseConnected)
                                    {
                                        MyProjectInfo myProject = new MyProjectInfo();
                                        // The recall only goes ahead when the open Wwise project
                                        // can be read.
                                        if (BH_Waapi_GetProjectName(ref myProject))
                                        {
                                            TabState = 7;
                                            var regionTag = kvp.Value.sGUID;
                                            var srcFullPath = kvp.Value.sSrcFile;

                                            _SoundPlayer.Stop();
                                            // The recall row is kept in _ritemForWwiseRecall and
                                            // built from the stored source file, not from the copy
                                            // in Wwise.
                                            _ritemForWwiseRecall = new SelectedRow();

                                            var fi1 = new FileInfo(srcFullPath);
                                            _ritemForWwiseRecall.sFolder = fi1.Directory.ToString();
                                            _ritemForWwiseRecall.sSourceFilename = fi1.Name.ToString();
                                            _ritemForWwiseRecall.sDescription =
                                                Path.GetFileNameWithoutExtension(
                                                    _ritemForWwiseRecall.sSourceFilename);

                                            _bCopiedToTransfer = true; // to make the path work correctly.
                                            IsExtracted = IsReversed = false;
                                            _ritemForWwiseRecall.getSampleRate();
                                            IsUnPurchasedCP = false;
                                            IsCPMasterDBFiles = false;
                                            IsWwiseRecall = true;
                                            IsPreviewCloud = false;
                                            dgdGlobalRowChanged(_ritemForWwiseRecall);

                                            if (IsWwiseConnected)
                                            {
                                                // Trims and fades are read only when the stored
                                                // object belongs to the project open in Wwise.
                                                // m_isMasterRecall is true only while they are read.
                                                if (kvp.Value.sProjectName == myProject.name)
                                                {
                                                    // avoid filter out at preview
                                                    IsWwiseRecall = true;
                                                    m_isMasterRecall = true;
                                                    readPropertyFromWwiseObject(regionTag);
                                                    m_isMasterRecall = false; // completion of master recall
                                                }
                                            }
                                        }
                                    }

                                    break;
                                }
                            }
                        }),
                        DispatcherPriority.Normal);
                }
            }
        }

        /// <summary>
        /// Sets up BASS and the VST chain of the player, then connects the waveform timeline to the
        /// shared waveform engine. The selection handler runs this before any search has happened.
        /// </summary>
        private void InitWaveForm()
        {
            _SoundPlayer.InitBASS();
            _SoundPlayer.VSTSetup();
            var waveEngine = WaveformEngine.Instance;
            waveformTimeline.RegisterSoundPlayer(waveEngine);
        }

        /// <summary>
        /// Writes the row's file without the bytes from 'from' to 'to' into a new temporary file
        /// and returns its path, or "" when writing fails or the extension is not handled.
        /// </summary>
        private string CreateFileWithoutRegion(SelectedRow ritem, long from, long to)
        {
            var file = ritem.sFullPath;
            var resampleFile = "";

            string ext = Path.GetExtension(file);
            bool bWriteResult = false;

            using (var tf = new TemporaryFile())
            {
                // canDeleted is false so the temporary file outlives the using block and its path
                // can be returned.
                tf.canDeleted = false;
                resampleFile = tf.FilePath;

                // WAV and BWF go through the wave writer; MP3, OGG, AIF and AIFF go through BASS.
                // The extension is compared in lower case, so ".WAV" matches too.
                if (ext.ToLower().CompareTo(".wav") == 0 ||
                    ext.ToLower().CompareTo(".bwf") == 0)
                {
                    bWriteResult = WriteFileWithoutRegionWave(file, resampleFile, from, to);
                } else if (ext.ToLower().CompareTo(".mp3") == 0)
                {
                    bWriteResult = WriteFileWithoutRegionBass(file, resampleFile, from, to);
                } else if (ext.ToLower().CompareTo(".ogg") == 0)
                {
                    bWriteResult = WriteFileWithoutRegionBass(file, resampleFile, from, to);
                } else if (ext.ToLower().CompareTo(".aif") == 0)
                {
                    bWriteResult = WriteFileWithoutRegionBass(file, resampleFile, from, to);
                } else if (ext.ToLower().CompareTo(".aiff") == 0)
                {
                    bWriteResult = WriteFileWithoutRegionBass(file, resampleFile, from, to);
                }
            }

            if (bWriteResult == false) return "";
            return resampleFile;
        }

        #region Editors: Pro Tools, Nuendo/Cubase, REAPER

        /// <summary>
        /// Transfers to the Pro Tools bin only (no track); read by WindowPTSplitProgress.
        /// </summary>
        public bool XfertoPTBinOnly;

        /// <summary>
        /// Reference files: the sources are spotted, nothing is copied.
        /// </summary>
        private bool isRFWP;

        /// <summary>
        /// Drives ReaperSessionProc; made by ReaperTimerStart and disposed by ReaperTimerStop.
        /// </summary>
        private Timer reaperTimer;

        /// <summary>
        /// Local ports of the ElveZo plug-ins in Nuendo/Cubase (SKI) and REAPER (RPI).
        /// </summary>
        private readonly int nuendo_Port = 12102;
        private readonly int reaper_Port = 12103;

        /// <summary>
        /// Connection to the Nuendo/Cubase plug-in, kept open between CallNuendo calls and closed
        /// and set to null by HangUpNuendo.
        /// </summary>
        private TcpClient nuendoClient;

        /// <summary>
        /// Win32 call used by BringToForeground to raise the editor's main window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// S: copies the selection (or the given rows) and spots the copies to the target
        /// program's track.
        /// </summary>
        private void SpotToTrack(List<SelectedRow> rows = null)
        {
            // If no transfer window was created, for example when nothing was copied, the spotting
            // flag is reset at once.
            IsSpotting = true;
            IsXfering = false;
            CopyRowsOrSelection(rows);
            if (windowTransfer == null)
                IsSpotting = false;
        }

        /// <summary>
        /// Given rows (the checked taglist entries) are queued directly; without rows the
        /// selection goes through CopyFile with its checks.
        /// </summary>
        private void CopyRowsOrSelection(List<SelectedRow> rows)
        {
            // Without rows the normal copy path runs. With rows the queues are cleared first, so
            // files from an earlier transfer are not spotted again.
            if (rows == null)
            {
                CopyFile();
                return;
            }
            ClearAllQueues();
            foreach (SelectedRow row in rows)
                CopyFileToTransferPath(row);
            CreateTransferWindow();
        }

        /// <summary>
        /// X: copies the selection (or the given rows) into the target program's pool / bin.
        /// </summary>
        private void XferToPool(List<SelectedRow> rows = null)
        {
            IsXfering = true;
            IsSpotting = false;
            // Pool transfers also set the Pro Tools bin-only flag, which SendToTargetApp clears
            // after the Pro Tools dialog.
            XfertoPTBinOnly = true;
            CopyRowsOrSelection(rows);
            if (windowTransfer == null)
                IsXfering = false;
        }

        /// <summary>
        /// Hands the copies in the spot queues to the running target program.
        /// </summary>
        private void SendToTargetApp(string[] files)
        {
            // Nuendo and Cubase are matched by a part of the name, REAPER and Pro Tools by the
            // whole lower-cased process name. Nuendo/Cubase pool transfers only show a message.
            TargetApp ta = RegionSpotting();
            string proc = ta.sTargetAppProc.ToLower();
            if (proc.Contains("nuendo") || proc.Contains("cubase"))
            {
                if (IsSpotting)
                    SpotNuendo(files);
                else
                    ShowInfoStripMessage("File(s) XFERed!!");
            }
            else if (proc == "reaper")
            {
                if (IsSpotting)
                    SpotReaper(files);
                else
                    XferToReaper(files);
            }
            else if (proc == "protools")
            {
                var parms = new PTSplitParams();
                // The Pro Tools window gets one item per file. The region is passed only when
                // spotting with handles over an existing region.
                bool zoomed = IsSpotting && chkSpotWithHandles.IsChecked && isRegion();
                // ToArray leaves the queue untouched. Files beyond the number of descriptions are
                // named after the file. Example: 3 files and 2 descriptions name the third after
                // its file.
                string[] descriptions = descriptionsToSpot.ToArray();
                for (int i = 0; i < files.Length; i++)
                {
                    parms.items.Add(new PTSplitParams.Item
                    {
                        Name = files[i],
                        Description = i < descriptions.Length ? descriptions[i] : Path.GetFileNameWithoutExtension(files[i]),
                        Zoomed = zoomed,
                        RegionStart = zoomed ? _rangeStart : 0,
                        RegionEnd = zoomed ? _rangeEnd : 0,
                        Reference = isRFWP || filesNotCopied.Contains(files[i])
                    });
                }
                if (!IsSpotting)
                    XfertoPTBinOnly = true;
                // ShowDialog blocks until the Pro Tools window closes, so the bin-only flag is
                // reset only after the transfer has finished.
                var window = new WindowPTSplitProgress(ref parms);
                window.Owner = this;
                window.ShowDialog();
                XfertoPTBinOnly = false;
            }
            else
            {
                SetMark("No Target Application Running!");
                SystemSounds.Beep.Play();
            }
        }

        /// <summary>
        /// Finds the program to spot to among the running processes: the one named in
        /// settings.AppName when it runs, else the first of Pro Tools, Nuendo, Cubase, REAPER,
        /// Premiere Pro. The process name found is kept in settings.AppName.
        /// </summary>
        private TargetApp RegionSpotting()
        {
            var ta = new TargetApp();
            // A process list taken once serves both searches below.
            string[] processNames = Process.GetProcesses().Select(p => p.ProcessName).ToArray();
            string found = null;
            // The saved name must match a running process exactly, ignoring case. Example: a saved
            // "Nuendo12" that is not running falls through to the prefix search below.
            if (!string.IsNullOrEmpty(settings.AppName))
                found = processNames.FirstOrDefault(p => string.Compare(p, settings.AppName, StringComparison.OrdinalIgnoreCase) == 0);
            if (found == null)
            {
                string[] known = { "protools", "nuendo", "cubase", "reaper", "adobe premiere pro" };
                foreach (string name in known)
                {
                    // The prefixes are tried in the order listed, so a running Pro Tools wins over
                    // a running REAPER.
                    found = processNames.FirstOrDefault(p => p.ToLower().StartsWith(name));
                    if (found != null)
                        break;
                }
            }
            // When nothing is found, a fresh TargetApp is returned and settings.AppName is left
            // unchanged.
            if (found == null)
                return ta;

            ta.sTargetAppProc = found;
            string lower = found.ToLower();
            if (lower.StartsWith("protools"))
            {
                ta.sTargetApp = "Pro Tools";
                ta.sImportPoolEng = "Import Audio";
                ta.sImportPoolDeutsch = "Audio importieren";
            }
            else if (lower.StartsWith("nuendo"))
                ta.sTargetApp = "Nuendo";
            else if (lower.StartsWith("cubase"))
                ta.sTargetApp = "Cubase";
            else if (lower.StartsWith("reaper"))
                ta.sTargetApp = "REAPER";
            else
                ta.sTargetApp = "Premiere Pro";
            // Saving the found name makes the next call prefer this same program.
            settings.AppName = found;
            return ta;
        }

        /// <summary>
        /// Handles of the spot: the region start moved back by the handle length chosen in
        /// cmbHandles (its items start with the seconds), in seconds of the source.
        /// </summary>
        private double GetHandleSeconds()
        {
            double handle = 0;
            if (cmbHandles.SelectedItem != null)
            {
                // The handle length is the number at the start of the item's text, with a comma
                // read as a decimal point. Example: "2.5 sec" gives 2.5 and "1,5 s" gives 1.5.
                // Text with no leading number gives 0.
                string text = cmbHandles.SelectedItem is ComboBoxItem cbi ? Convert.ToString(cbi.Content) : cmbHandles.SelectedItem.ToString();
                string number = new string(text.TakeWhile(c => char.IsDigit(c) || c == '.' || c == ',').ToArray()).Replace(',', '.');
                double.TryParse(number, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out handle);
            }
            // The region start is read from the player's first stream. It is 0 when no stream is
            // loaded, and negative byte positions are treated as 0.
            double regionStart = _SoundPlayer.Streams[0] != 0 ? Bass.BASS_ChannelBytes2Seconds(_SoundPlayer.Streams[0], Math.Max(_zoomStartBytes, 0)) : 0;
            // The result can be negative when the handle is longer than the region start; the
            // callers clamp it.
            return regionStart - handle;
        }

        /// <summary>
        /// A time of the source as it lies in the pitched copy: a sound played (and transferred)
        /// faster by the pitch slider is shorter by source rate / played rate.
        /// </summary>
        private double PitchRatio(double value)
        {
            // Only a single selected sound has a pitch to apply; with several selected, or an
            // unknown rate, the value passes unchanged.
            if (!isSingleSelected())
                return value;
            long sourceRate = GetFileInfo().samplerate;
            if (sourceRate <= 0)
                return value;
            float playedRate = calcRealFreqFromPitchSliderValue(sourceRate, (float)sliderPitch.Value);
            if (playedRate <= 0f)
                return value;
            // Example: source 48000 Hz, pitch slider giving 96000 Hz: 10 s × 48000 / 96000 = 5 s.
            return value * sourceRate / playedRate;
        }

        /// <summary>
        /// Positions taken from the source are read on the copy, which has the transfer rate:
        /// this ratio maps them back (transfer rate / source rate).
        /// </summary>
        private double FileRatio()
        {
            long sourceRate = GetFileInfo().samplerate;
            if (sourceRate <= 0)
                return 1.0;
            // Example: source 44100 Hz, transfer 48000 Hz gives about 1.088. When both rates are
            // equal it gives 1.
            return GetTransferSampleRate() / (double)sourceRate;
        }

        /// <summary>
        /// Spotting with handles needs a region; without one the whole file is spotted.
        /// </summary>
        private bool SpotCheck(bool spotWithHandles)
        {
            // The message only appears when handles were asked for but no region exists.
            if (spotWithHandles && !isRegion())
            {
                ShowInfoStripMessage("No Region: Spotting without Handles");
                return false;
            }
            return spotWithHandles;
        }

        /// <summary>
        /// The sample rate files are written at: the rate of the sound loaded in the player (its
        /// source, before tempo and pitch), 48000 when none is loaded.
        /// </summary>
        public int GetTransferSampleRate()
        {
            // The first tempo stream of the player carries the rate; with no stream, or a rate of
            // 0, the default of 48000 is used.
            if (_SoundPlayer != null && _SoundPlayer.StreamsTempo != null && _SoundPlayer.StreamsTempo[0] != 0)
            {
                BASS_CHANNELINFO info = Bass.BASS_ChannelGetInfo(_SoundPlayer.StreamsTempo[0]);
                if (info != null && info.freq > 0)
                    return info.freq;
            }
            return 48000;
        }

        /// <summary>
        /// Brings the target program's main window to the front.
        /// </summary>
        private void BringToForeground()
        {
            TargetApp ta = RegionSpotting();
            // Nothing happens when no target program was found.
            if (ta.sTargetAppProc.Length == 0)
                return;
            foreach (Process p in Process.GetProcessesByName(ta.sTargetAppProc))
            {
                // Only the first process that has a main window is raised.
                if (p.MainWindowHandle != IntPtr.Zero)
                {
                    SetForegroundWindow(p.MainWindowHandle);
                    break;
                }
            }
        }

        /// <summary>
        /// Sends one command line to the SKI plug-in in Nuendo/Cubase and returns its answer
        /// line ("ok" or an error). The connection stays open for the next file until
        /// HangUpNuendo; "" when the plug-in does not answer.
        /// </summary>
        private string CallNuendo(string spotFiles)
        {
            // The mutex lets one caller at a time use the shared connection. ReleaseMutex in
            // finally frees it on every path, including failures.
            NuendoLockInput.WaitOne();
            try
            {
                if (nuendoClient == null || !nuendoClient.Connected)
                {
                    nuendoClient = new TcpClient();
                    // The plug-in listens on this machine only. Answers time out after 10 seconds.
                    nuendoClient.Connect("127.0.0.1", nuendo_Port);
                    nuendoClient.ReceiveTimeout = 10000;
                }
                return SendLine(nuendoClient, spotFiles);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "CallNuendo: " + ex.Message);
                // On any failure the connection is dropped, so the next call connects again. The
                // empty answer tells callers that the plug-in was not reached.
                HangUpNuendo();
                return "";
            }
            finally
            {
                NuendoLockInput.ReleaseMutex();
            }
        }

        /// <summary>
        /// Ends the connection to the SKI plug-in.
        /// </summary>
        private void HangUpNuendo()
        {
            if (nuendoClient == null)
                return;
            try
            {
                // Errors while closing are only logged; the field is cleared in any case.
                nuendoClient.Close();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Warning, "HangUpNuendo: " + ex.Message);
            }
            nuendoClient = null;
        }

        /// <summary>
        /// Sends one command line to the RPI plug-in in REAPER and returns its answer line; ""
        /// when REAPER does not answer.
        /// </summary>
        private string CallReaper(string spotFiles)
        {
            // Calls are serialised by the mutex. Each call opens its own connection and closes it
            // when the using block ends.
            ReaperLockInput.WaitOne();
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect("127.0.0.1", reaper_Port);
                    client.ReceiveTimeout = 10000;
                    return SendLine(client, spotFiles);
                }
            }
            catch (Exception ex)
            {
                // Connection, write and timeout failures are logged and returned as "".
                Utils.LogWrite(LogEventType.Error, "CallReaper: " + ex.Message);
                return "";
            }
            finally
            {
                ReaperLockInput.ReleaseMutex();
            }
        }

        /// <summary>
        /// One UTF-8 line out, one line back.
        /// </summary>
        private static string SendLine(TcpClient client, string line)
        {
            NetworkStream stream = client.GetStream();
            // A newline ends the command, so newlines inside the text are turned into spaces
            // before the final newline is added.
            byte[] data = Encoding.UTF8.GetBytes(line.Replace("\n", " ") + "\n");
            stream.Write(data, 0, data.Length);
            var answer = new List<byte>();
            int b;
            // Bytes are read until a newline or the end of the stream. A trailing carriage return
            // is trimmed, so "ok\r\n" gives "ok". A connection closed without an answer gives "".
            // A read timeout throws, and the callers catch it.
            while ((b = stream.ReadByte()) != -1 && b != '\n')
                answer.Add((byte)b);
            return Encoding.UTF8.GetString(answer.ToArray()).TrimEnd('\r');
        }

        /// <summary>
        /// With auto-switching paths the transfer folder follows the REAPER project: its own
        /// folder when following the session folder, else its Audio folder.
        /// </summary>
        private void ReadPath()
        {
            if (string.IsNullOrEmpty(ReaperProject))
                return;
            // Example: a project in folder F gives F when following the session folder, and
            // F\Audio otherwise.
            string folder = Path.GetDirectoryName(ReaperProject);
            if (string.IsNullOrEmpty(folder))
                return;
            string path = chkFollowSessionFolder.IsChecked == true ? folder : Path.Combine(folder, "Audio");
            // The path is left alone when it already matches, ignoring case, so
            // FinalizeTransferPath only runs on a real change.
            if (string.Compare(path, settings.strTransferPath, StringComparison.OrdinalIgnoreCase) == 0)
                return;
            settings.strTransferPath = path;
            FinalizeTransferPath(true);
        }

        /// <summary>
        /// Checked/Unchecked of chkAutoSwitchingPaths and chkFollowSessionFolder: the target app
        /// is found first, then the REAPER session poll starts or stops with them.
        /// </summary>
        private void chkReaperSession_Changed(object sender, RoutedEventArgs e)
        {
            // RegionSpotting first refreshes settings.AppName, which ReaperTimerStart checks.
            RegionSpotting();
            ReaperTimerStart();
            // ReaperTimerStart does not stop the timer when REAPER is the target but both boxes
            // are off, so the timer is stopped here.
            if (chkAutoSwitchingPaths.IsChecked != true && chkFollowSessionFolder.IsChecked != true)
                ReaperTimerStop();
        }

        /// <summary>
        /// Shift+H / menu: spot with handles on.
        /// </summary>
        private void chkHandles_Checked(object sender, RoutedEventArgs e)
        {
            // The menu item and the panel checkbox are kept in step, whichever of the two raised
            // the event.
            chkHandles.IsChecked = true;
            chkSpotWithHandles.IsChecked = true;
            SetMark("Spot with Handles ON");
        }

        private void chkHandles_Unchecked(object sender, RoutedEventArgs e)
        {
            chkHandles.IsChecked = false;
            chkSpotWithHandles.IsChecked = false;
            SetMark("Spot with Handles OFF");
        }

        /// <summary>
        /// Shift+I / menu: several files are spotted one after the other on one track.
        /// </summary>
        private void chkInLine_Checked(object sender, RoutedEventArgs e)
        {
            // In-line mode makes the spot methods place the files one after another on one track
            // instead of one per track.
            chkInLine.IsChecked = true;
            chkSpotInLine.IsChecked = true;
            SetMark("Spot In-line ON");
        }

        private void chkInLine_Unchecked(object sender, RoutedEventArgs e)
        {
            chkInLine.IsChecked = false;
            chkSpotInLine.IsChecked = false;
            SetMark("Spot In-line OFF");
        }

        /// <summary>
        /// Shift+R / menu: reference files, the sources are spotted without a copy.
        /// </summary>
        private void mnuRFWP_Checked(object sender, RoutedEventArgs e)
        {
            // Checking chkReference raises this handler again; that second call has nothing to do.
            if (isRFWP)
                return;
            // The flag is set before chkReference is checked, so the second call returns at the
            // guard.
            isRFWP = true;
            chkReference.IsChecked = true;
            // The information window's "Don't show again" sets NoShowRFWPInfo.
            if (!settings.NoShowRFWPInfo)
            {
                WindowRFWP window = new WindowRFWP();
                window.ShowDialog(this);
            }
            SetMark("Reference Files ON");
        }

        private void mnuRFWP_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking has no guard; a repeated call only sets the same values again and shows
            // the mark again.
            chkReference.IsChecked = false;
            isRFWP = false;
            SetMark("Reference Files OFF");
        }

        #endregion

        #region Wwise

        /// <summary>
        /// Port of the Wwise authoring API on this machine.
        /// </summary>
        public int WWise_Port = 8080;

        /// <summary>
        /// Set after a successful connect. Cleared when reading the project name throws, so the
        /// next EnsureWwiseConnected connects again.
        /// </summary>
        private bool IsWwiseConnected;
        /// <summary>
        /// True while a recalled Wwise object is loaded in the player. It is set before the row
        /// change and cleared by the other loaders in this class.
        /// </summary>
        private bool IsWwiseRecall;
        /// <summary>
        /// True between starting a Wwise transfer and its end; while it is set, recalls from the
        /// Peek tree are ignored.
        /// </summary>
        private bool IsWwiseTransfer;

        /// <summary>
        /// Set by the Peek tree before a transfer that replaces the child of m_updateObjectGUID.
        /// </summary>
        public bool m_bWwiseObjectUpdate;

        /// <summary>
        /// The row built from a Wwise object's source file when it is recalled, either from the
        /// Peek tree or from a launch by Wwise.
        /// </summary>
        private SelectedRow _ritemForWwiseRecall;

        /// <summary>
        /// The ElveZo bridge to the Wwise authoring API (a native library beside the program).
        /// </summary>
        private static class BHWaapiNative
        {
            /// <summary>
            /// Each entry point uses the cdecl convention, and its result is marshalled as a 4-byte
            /// Win32 BOOL. If the library is missing, the call throws, and the wrappers below catch
            /// that.
            /// </summary>
            [DllImport("BH_Waapi.dll", EntryPoint = "BH_Waapi_Connect", CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool Connect(int port);

            [DllImport("BH_Waapi.dll", EntryPoint = "BH_Waapi_GetProjectName", CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool GetProjectName(ref MyProjectInfo info);

            [DllImport("BH_Waapi.dll", EntryPoint = "BH_Waapi_GetSelectedObject", CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool GetSelectedObject(ref MyObject obj);

            [DllImport("BH_Waapi.dll", EntryPoint = "BH_Waapi_CreateObject", CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool CreateObject(ref MyCreateObject obj);

            [DllImport("BH_Waapi.dll", EntryPoint = "BH_Waapi_ImportAudio", CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool ImportAudio(ref MyImportingObject obj);

            [DllImport("BH_Waapi.dll", EntryPoint = "BH_Waapi_GetProperty", CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool GetProperty(ref MyProperty property);

            /// <summary>
            /// The GUID is passed as an ANSI string.
            /// </summary>
            [DllImport("BH_Waapi.dll", EntryPoint = "BH_Waapi_DeleteObject", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool DeleteObject(string guid);
        }

        /// <summary>
        /// Wwise counts as running when either its editor process or its console process is found.
        /// </summary>
        private bool IsRunningWwise()
        {
            return Process.GetProcessesByName("Wwise").Length > 0 || Process.GetProcessesByName("WwiseConsole").Length > 0;
        }

        /// <summary>
        /// Connects to Wwise; false when the bridge library is missing or Wwise does not answer.
        /// </summary>
        private bool BH_Waapi_Connect(int port)
        {
            try
            {
                // A missing library or entry point throws, which is logged and returned as false.
                return BHWaapiNative.Connect(port);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Warning, "BH_Waapi_Connect: " + ex.Message);
                return false;
            }
        }

        private bool BH_Waapi_GetProjectName(ref MyProjectInfo info)
        {
            try
            {
                // Fills info with the open project on success. Any exception marks the connection
                // as lost.
                return BHWaapiNative.GetProjectName(ref info);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Warning, "BH_Waapi_GetProjectName: " + ex.Message);
                IsWwiseConnected = false;
                return false;
            }
        }

        /// <summary>
        /// Connects when not yet connected; beeps and tells when Wwise cannot be reached.
        /// </summary>
        private bool EnsureWwiseConnected()
        {
            // The cached flag is trusted, so a connection that has dropped is only noticed when a
            // later call fails.
            if (IsWwiseConnected)
                return true;
            if (IsRunningWwise() && BH_Waapi_Connect(WWise_Port))
            {
                IsWwiseConnected = true;
                return true;
            }
            SystemSounds.Beep.Play();
            SetMark("Failed to Connect to Wwise!");
            return false;
        }

        /// <summary>
        /// Ctrl+E: the selected sounds are copied to the transfer folder and imported into the
        /// object selected in Wwise (or, for an update from the Peek tree, into
        /// m_updateObjectGUID).
        /// </summary>
        public void menuItemWwiseTransfer_Click(object sender, RoutedEventArgs e)
        {
            HideAllMenus();
            // Every early exit clears m_bWwiseObjectUpdate, so an update request is not left in
            // place for the next transfer.
            if (IsFreeEdition)
            {
                SetMark("Wwise Transfer is NOT available in the Free Edition!");
                m_bWwiseObjectUpdate = false;
                return;
            }
            if (!EnsureWwiseConnected())
            {
                m_bWwiseObjectUpdate = false;
                return;
            }
            _SoundPlayer.Pause();
            IsWwiseTransfer = true;
            // The copies are made through the normal copy path. If no transfer window opens, the
            // Wwise flags are reset here at once.
            CopyFile();
            if (windowTransfer == null)
            {
                IsWwiseTransfer = false;
                EndWwiseTransfer();
            }
        }

        /// <summary>
        /// Imports the copies into Wwise: one new Sound object each, under the target object,
        /// remembered in the Peek tree's Wwise branch.
        /// </summary>
        private void ImportIntoWwise(string[] files)
        {
            var project = new MyProjectInfo();
            if (!BH_Waapi_GetProjectName(ref project))
            {
                SetMark("No Wwise Project Open!");
                return;
            }
            m_curWwiseProject = project.name;
            // An update imports under the remembered object; otherwise the object selected in
            // Wwise is the parent, and without a selection nothing is imported.
            string parentGuid = m_bWwiseObjectUpdate ? m_updateObjectGUID : "";
            if (parentGuid.Length == 0)
            {
                var selected = new MyObject();
                try
                {
                    if (!BHWaapiNative.GetSelectedObject(ref selected) || string.IsNullOrEmpty(selected.guid))
                    {
                        SetMark("Select a Wwise Object first!");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "ImportIntoWwise: " + ex.Message);
                    return;
                }
                parentGuid = selected.guid;
            }

            int imported = 0;
            foreach (string file in files)
            {
                try
                {
                    // Each file gets a new object named after the file. The bridge fills
                    // return_guid, which the import then uses.
                    var create = new MyCreateObject { parent = parentGuid, name = Path.GetFileNameWithoutExtension(file), return_guid = "" };
                    // A file whose object cannot be created, or whose audio cannot be imported, is
                    // skipped and does not count.
                    if (!BHWaapiNative.CreateObject(ref create))
                        continue;
                    var import = new MyImportingObject { guid = create.return_guid, name = create.name, path = file, metadata = "" };
                    if (!BHWaapiNative.ImportAudio(ref import))
                        continue;
                    // The last recorded transfer with this destination gives the original source.
                    // Without one, the copy itself is stored as the source.
                    storedTransferedFile xfer = settings.RecentTransferedFiles.Values.LastOrDefault(x => string.Compare(x.sDstFile, file, StringComparison.OrdinalIgnoreCase) == 0);
                    string src = xfer != null ? xfer.sSrcFile : file;
                    if (m_bWwiseObjectUpdate)
                        ptH.UpdateWwiseObjectItem(src, Path.GetFileName(file), Path.GetDirectoryName(file), parentGuid, project.name, create.return_guid);
                    else
                        ptH.AddWwiseObjectItem(src, Path.GetFileName(file), Path.GetDirectoryName(file), parentGuid, project.name, create.return_guid);
                    imported++;
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "ImportIntoWwise: " + ex.Message);
                }
            }
            // Success is reported if at least one file came through. Example: 3 files with one
            // failed create gives 2 imported and the success message.
            ShowInfoStripMessage(imported > 0 ? "Transferred to Wwise!" : "Wwise Transfer Failed!");
        }

        private void EndWwiseTransfer()
        {
            // Clears the update request and its target after a transfer, so the next transfer
            // imports under the selected object again.
            m_bWwiseObjectUpdate = false;
            m_updateObjectGUID = "";
        }

        /// <summary>
        /// Deletes a Wwise object that ElveZo created.
        /// </summary>
        public void deleteWwiseObject(string guid)
        {
            // Nothing is sent for an empty GUID or without a connection. A refusal from Wwise is
            // only logged.
            if (string.IsNullOrEmpty(guid) || !EnsureWwiseConnected())
                return;
            try
            {
                if (!BHWaapiNative.DeleteObject(guid))
                    Utils.LogWrite(LogEventType.Warning, "deleteWwiseObject: not deleted " + guid);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "deleteWwiseObject: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the trim and fade settings of a recalled Wwise object.
        /// </summary>
        private void readPropertyFromWwiseObject(string guid)
        {
            // Each property that cannot be read is stored as -1.
            m_preRecallGUID = guid;
            double value;
            m_trimBegin = ReadWwiseProperty(guid, "TrimBegin", out value) ? value : -1;
            m_trimEnd = ReadWwiseProperty(guid, "TrimEnd", out value) ? value : -1;
            m_fadeInShape = ReadWwiseProperty(guid, "FadeInShape", out value) ? (int)value : -1;
            m_fadeOutShape = ReadWwiseProperty(guid, "FadeOutShape", out value) ? (int)value : -1;
            // The trim is shown only when both values were read and the end lies after the start.
            // Example: 0.5 and 2.25 show "Wwise Trim 0.50 - 2.25".
            if (m_trimBegin >= 0 && m_trimEnd > m_trimBegin)
                SetMark(string.Format("Wwise Trim {0:0.00} - {1:0.00}", m_trimBegin, m_trimEnd));
        }

        private bool ReadWwiseProperty(string guid, string name, out double value)
        {
            value = 0;
            try
            {
                var property = new MyProperty { guid = guid, name = name, value = "" };
                // The bridge returns the property as text, which is parsed with the invariant
                // culture so that a period is always the decimal point. value is 0 whenever false
                // is returned.
                return BHWaapiNative.GetProperty(ref property)
                    && double.TryParse(property.value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Warning, "readPropertyFromWwiseObject: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A second launch from Wwise passes object GUIDs: the first one ElveZo knows is
        /// recalled (its source is previewed and its trims read).
        /// </summary>
        public void RecallWwiseObjectFromWwise(IList<string> args)
        {
            // Runs on the UI thread and waits for it.
            if (args == null)
                return;
            Dispatcher.Invoke(new Action(() =>
            {
                foreach (string arg in args)
                {
                    string guid = arg.Trim();
                    Guid parsed;
                    // Braces are stripped only for the format check. The lookup below uses the
                    // trimmed argument with its braces, compared to both the parent and the child
                    // GUID, ignoring case.
                    if (!Guid.TryParse(guid.Trim('{', '}'), out parsed))
                        continue;
                    storedWwiseObjectItem item = settings.WwiseObjectItems.Values.FirstOrDefault(x =>
                        string.Compare(x.sGUID, guid, StringComparison.OrdinalIgnoreCase) == 0 ||
                        string.Compare(x.sChildGUID, guid, StringComparison.OrdinalIgnoreCase) == 0);
                    // GUIDs that are unknown, or whose source file no longer exists, are skipped.
                    if (item == null || !File.Exists(item.sSrcFile))
                        continue;

                    Activate();
                    _SoundPlayer.Stop();
                    var fi = new FileInfo(item.sSrcFile);
                    _ritemForWwiseRecall = new SelectedRow();
                    _ritemForWwiseRecall.sFolder = fi.DirectoryName;
                    _ritemForWwiseRecall.sSourceFilename = fi.Name;
                    _ritemForWwiseRecall.sDescription = Path.GetFileNameWithoutExtension(fi.Name);
                    _ritemForWwiseRecall.getSampleRate();
                    _bCopiedToTransfer = true;
                    IsExtracted = IsReversed = false;
                    TabState = 7;
                    IsWwiseRecall = true;
                    dgdGlobalRowChanged(_ritemForWwiseRecall);
                    // Trims are read from the parent object's GUID even when the match came from
                    // the child. Only the first usable GUID is recalled.
                    if (EnsureWwiseConnected())
                        readPropertyFromWwiseObject(item.sGUID);
                    break;
                }
            }));
        }

        #endregion

    }
}
