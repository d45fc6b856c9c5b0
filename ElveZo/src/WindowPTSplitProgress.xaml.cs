/*
 * Shows progress while a background worker splits each queued audio item into per-channel files,
 * spots every channel file as a numbered track through PTRegionSpotter, and deletes the source
 * file unless it is a reference. The constructor starts the worker with the caller's
 * PTSplitParams. ProgressFiles runs on the worker thread and advances parms.iFile and
 * parms.errors, then passes the same parms object as UserState so the progress handler can draw
 * counts on the UI thread. Cancellation is only a flag, checked before each item. The completion
 * handler sets Results and closes the window.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

using System.ComponentModel;
using System.Windows.Threading;


namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowPTSplitProgress.xaml
    /// </summary>
    public partial class WindowPTSplitProgress : Window
    {
        /// <summary>
        /// Created and started in the constructor, so the work is already running when the window
        /// appears.
        /// </summary>
        private readonly BackgroundWorker backgroundWorker1;
        /// <summary>
        /// UNDEFINED until the completion handler sets ERROR, CANCEL or OK.
        /// </summary>
        public ElveZoResults Results;
        /// <summary>
        /// Counts items whose split and spotting all succeeded. It is incremented on the worker
        /// thread.
        /// </summary>
        private Int32 rfiles;
        private PTSplitParams rparams;
        
        public WindowPTSplitProgress(ref PTSplitParams parms)
        {
            InitializeComponent();
            
            Results = ElveZoResults.UNDEFINED;

            txtProgress.Text = "Sending File to Pro Tools...";
            txtDetail.Text = "Please Wait...";

            rparams = parms;

            backgroundWorker1 = new BackgroundWorker();
            backgroundWorker1.WorkerReportsProgress = true;
            backgroundWorker1.WorkerSupportsCancellation = true;

            backgroundWorker1.DoWork += new DoWorkEventHandler(backgroundWorker1_DoWork);
            backgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker1_RunWorkerCompleted);
            backgroundWorker1.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker1_ProgressChanged);
            backgroundWorker1.RunWorkerAsync(parms);

        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            // Overwrites the e.Result that ProgressFiles assigns with the method's return value.
            e.Result = ProgressFiles((PTSplitParams)e.Argument, worker, e);
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            String msg;
            
            // First, handle the case where an exception was thrown.
            if (e.Error != null)
            {
                msg = e.Error.Message ?? ""; 
                WindowMain.ShowError("WindowPTSplitProgress.backgroundWorker1_RunWorkerCompleted", msg);
                Utils.LogWrite(LogEventType.Error, msg);
                Results = ElveZoResults.ERROR;
            }
            else if (e.Cancelled)
            {
                // Next, handle the case where the user canceled 
                // the operation.
                msg = "User cancel delete operation";
                Utils.LogWrite(LogEventType.Warning, msg);
                Results = ElveZoResults.CANCEL;
            }
            else
            {
                // Finally, handle the case where the operation 
                // succeeded.
                msg = "Delete operation succesfully completed";
                Utils.LogWrite(LogEventType.Information, msg);
                Results = ElveZoResults.OK;
            }

            // This count line is logged for every outcome, including errors and cancellation,
            // before the window closes.
            msg = "Succesfully split " + (rfiles+1).ToString() + " files";
            Utils.LogWrite(LogEventType.Information, msg);
            Close();
        }
        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The worker increments iFile before reporting, so after the first of three items
            // iFile is 1 and the text reads "2/3".
            PTSplitParams parms = (PTSplitParams)e.UserState;
            string s = "file(s)";
            txtProgress.Text = "Split " + s + ": " + (parms.iFile + 1).ToString() + "/" + parms.items.Count.ToString();
            txtDetail.Text = "Progress " + e.ProgressPercentage.ToString() + "%";
            progressBar1.Value = (double)e.ProgressPercentage;
        }

        private void CancelProgress(object sender, RoutedEventArgs e)
        {
            // Only raises the flag. The item in progress finishes before ProgressFiles sees it.
            backgroundWorker1.CancelAsync();
        }

        /// <summary>
        /// For each item: split the file into one file per channel, spot each channel file as a
        /// numbered track, delete the source file (a reference source is kept), then report
        /// progress. Returns the number of items processed.
        /// </summary>
        public Int64 ProgressFiles(PTSplitParams parms, BackgroundWorker worker, DoWorkEventArgs e)
        {
            // Passed as the first argument to every Spot call; it becomes -999 when the main
            // window's XfertoPTBinOnly is set.
            short chanItemText = 0;
            if (WindowMain.self.XfertoPTBinOnly == true)
            {
                chanItemText = -999;
            }
            e.Result = parms;
            for (int iFile = 0; iFile < parms.items.Count; iFile++)
            {
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    // Returns how many items were finished before the cancel.
                    return (parms.iFile);
                }
                String filename = parms.items[iFile].Name;
                String description = parms.items[iFile].Description;
                String extension = Path.GetExtension(filename);
                bool isZoomed = parms.items[iFile].Zoomed;
                Int32 channels = 0;
                bool mono = false;
                Int64 sampleoffset = 0;
                Int64 samplelen = 0;
                using (WaveSplitter wavsplt = new WaveSplitter())
                {
                    bool good_file = true;
                    // Writes one file per channel into the configured transfer path.
                    if (wavsplt.Split(filename, WindowMain.settings.strTransferPath, false))
                    {
                        channels = wavsplt.channelFile.Count;
                        mono = channels == 1;
                        sampleoffset = 0;
                        samplelen = wavsplt.channelSamples;
                        if (isZoomed)
                        {
                            // Region bounds are divided by channels times two. For example,
                            // RegionStart 4000 and RegionEnd 96000 with 2 channels give an offset
                            // of 1000 and a length of 24000.
                            sampleoffset = parms.items[iFile].RegionStart / (channels * 2);
                            samplelen = parms.items[iFile].RegionEnd/ (channels * 2);
                        }
                        for (int i = 0; i < wavsplt.channelFile.Count; i++)
                        {

                            PTRegionSpotter tracklocspotter = new PTRegionSpotter(wavsplt.channelFile[i], sampleoffset, samplelen);
                            // A mono item keeps its description as the name; otherwise the channel
                            // suffix from ChannelExtension is appended.
                            String fname = (mono) ? description : String.Format("{0}{1}", description, wavsplt.ChannelExtension(i, channels));
                            // Tracks are numbered from 1 in channel order.
                            if (!tracklocspotter.Spot(chanItemText, 0, Convert.ToInt16(i + 1), fname))
                            {
                                parms.errors.Add("Couldn't spot file\r\n" + filename);
                                good_file = false;
                                // Stops spotting the rest of this item's channels. Channels
                                // already spotted stay, and the loop moves on to the next item.
                                break;
                            }
                        }
                    }
                    else
                    {
                        parms.errors.Add("Couldn't spot file\r\n" + filename + "\r\n" + wavsplt.error);
                        good_file = false;
                        // This break leaves the loop over items, not just the using block, so the
                        // source file is kept, iFile is not advanced, no progress is reported, and
                        // the remaining items are skipped. The worker then completes without error
                        // or cancellation.
                        break;
                    }
                    rfiles = good_file ? rfiles+1 : rfiles;
                }

                // cleanup tempfile
                if (!parms.items[iFile].Reference && File.Exists(filename))
                {
                    try { File.Delete(filename); }
                    catch (Exception e2)
                    {
                        Utils.LogWrite(LogEventType.Warning, String.Format("SpotPT: Couldn't delete channel file {0}", filename));
                        Utils.LogWrite(LogEventType.Warning, "SpotPT: " + e2.Message);
                    }
                }

                parms.iFile++;
                // Integer division. For example, with 3 items, after the first one 100.05
                // truncates to 100, and 100 / 3 gives 33 percent.
                Int32 percentComplete = (int)(0.05 + parms.iFile * 100) / parms.items.Count;
                worker.ReportProgress(percentComplete, parms);
            }
            return parms.iFile;
        }

    }
}
