/*
 * Runs one of two database clean-up jobs in a background worker, chosen by the type string:
 * "rm_playback" removes playback regions, and any other value removes duplicate records. The
 * constructor starts the worker at once. The job replaces the main window's shared
 * DatabaseController (WindowMain.self.dbc) with a newly opened one, checks for cancellation once,
 * reports progress and runs. The completion handler closes that shared controller, refreshes the
 * main results for the duplicates job only, sets Results and closes the window.
 */
using System;
using System.ComponentModel;
using System.Data.SQLite;
using System.Media;
using System.Windows;
using System.Windows.Controls;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowRemoveDuplicatesProgress.xaml
    /// </summary>
    public partial class WindowRemoveDuplicatesProgress : Window
    {
        private readonly BackgroundWorker backgroundWorker1;
        public ElveZoResults Results;
        /// <summary>
        /// Any value other than "rm_playback" selects the duplicates job.
        /// </summary>
        public string type = "";

        public WindowRemoveDuplicatesProgress(string typeIn)
        {
            InitializeComponent();
            type = typeIn;
            

            Results = ElveZoResults.UNDEFINED;
            if (type == "rm_playback")
                txtProgress.Text = "Removing Playback Regions";
            else
                txtProgress.Text = "Removing Duplicate Records";
            txtDetail.Text = "Please wait...";

            backgroundWorker1 = new BackgroundWorker();
            backgroundWorker1.WorkerReportsProgress = true;
            backgroundWorker1.WorkerSupportsCancellation = true;

            backgroundWorker1.DoWork += new DoWorkEventHandler(backgroundWorker1_DoWork);
            backgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker1_RunWorkerCompleted);
            backgroundWorker1.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker1_ProgressChanged);
            // The argument true reaches the job as parms and is copied into e.Result, but DoWork
            // then overwrites e.Result with the job's bool.
            backgroundWorker1.RunWorkerAsync(true);
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            if (type == "rm_playback")
                e.Result = RemovePlaybackRegion(e.Argument, worker, e);
            else
                e.Result = RemoveDuplicates(e.Argument, worker, e);
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            String logmsg;

            // First, handle the case where an exception was thrown.
            if (e.Error != null)
            {
                logmsg = e.Error.Message ?? "";
                WindowMain.ShowError("WindowRemoveDuplicatesProgress.backgroundWorker1_RunWorkerCompleted", logmsg);
                Utils.LogWrite(LogEventType.Error, "WindowRemoveDuplicatesProgress: " + logmsg);
                Results = ElveZoResults.ERROR;
            }
            else if (e.Cancelled)
            {
                // Next, handle the case where the user canceled 
                // the operation.
                if (type == "rm_playback")
                    logmsg = "User cancel remove playback region operation"; 
                else
                    logmsg = "User cancel remove duplicates operation";
                Utils.LogWrite(LogEventType.Warning, logmsg);
                Results = ElveZoResults.CANCEL;
            }
            else
            {
                // Finally, handle the case where the operation 
                // succeeded.
                if (type == "rm_playback")
                    logmsg = "Remove playback region operation succesfully completed"; 
                else
                    logmsg = "Remove duplicates operation succesfully completed";
                Utils.LogWrite(LogEventType.Information, logmsg);
                Results = ElveZoResults.OK;
                // Invoke blocks until the main window's dispatcher has shown the mark and played
                // the beep. The same mark text is shown for both job types.
                WindowMain.self.Dispatcher.Invoke(() =>
                {
                    WindowMain.self.SetMark("Duplicate Records Removed!");
                    SystemSounds.Beep.Play();
                });
            }
            // Closes the controller the worker created, on every outcome, including a failed Open.
            WindowMain.self.dbc.Close(1);
            if (type != "rm_playback")
                WindowMain.self.FillResults();
            Close();
        }

        /// <summary>
        /// Percentage and state are ignored here; the handler only sets the same texts as the
        /// constructor.
        /// </summary>
        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (type == "rm_playback")
                txtProgress.Text = "Removing Playback Regions";
            else
                txtProgress.Text = "Removing Duplicate Records";

            txtDetail.Text = "Please wait...";
        }

        private void CancelProgress(object sender, RoutedEventArgs e)
        {
            // The flag is checked only once, before the job starts, so a running job is not
            // interrupted.
            backgroundWorker1.CancelAsync();
        }

        public bool RemoveDuplicates(object parms, BackgroundWorker worker, DoWorkEventArgs e)
        {
            const String title = "WindowRemoveDuplicatesProgress.RemoveDuplicates";

            e.Result = parms;
            // Replaces the main window's shared controller from the worker thread; the completion
            // handler closes it later.
            WindowMain.self.dbc = new DatabaseController();

            // A failed Open is only shown as an error. The method still returns true, so the
            // completion handler treats the run as successful.
            if (!WindowMain.self.dbc.Open())
                WindowMain.self.Dispatcher.Invoke(() =>
                {
                    WindowMain.ShowError(title, "Couldn't open current database");
                });
            else
            {
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    return false;
                }

                worker.ReportProgress(0, null);
                WindowMain.self.dbc.RemoveDuplicates();
            }
            return true;
        }
        public bool RemovePlaybackRegion(object parms, BackgroundWorker worker, DoWorkEventArgs e)
        {
            String title = "WindowRemoveDuplicatesProgress.RemovePlaybackRegion";
            e.Result = parms;
            WindowMain.self.dbc = new DatabaseController();

            if (!WindowMain.self.dbc.Open())
                WindowMain.ShowError(title, "Couldn't open current Database");
            else
            {
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    return false;
                }

                worker.ReportProgress(0, null);
                // The removal runs on this window's UI thread, and Invoke blocks the worker until
                // it finishes. The controller opened above is not passed to it.
                this.Dispatcher.Invoke(() =>
                {
                    WindowMain.self.RemovePlaybackRegion();
                });
            }

            return true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Positions this window relative to the main window once layout has loaded.
            WindowMain.setWindowPositionCenterTop(WindowMain.self, this);
        }
    }
}
