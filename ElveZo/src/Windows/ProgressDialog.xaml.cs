using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace ElveZo.Windows
{
    /// <summary>
    /// What the caller of ProgressDialog.Execute chooses: whether Cancel is offered, whether the
    /// dialog closes by itself when the work is done, and whether the time left is shown.
    /// </summary>
    public class ProgressDialogSettings
    {
        public bool AllowCancel { get; private set; }
        public bool AutoCloseOnCompletion { get; private set; }
        public bool ShowTimeRemaining { get; private set; }

        public ProgressDialogSettings(bool allowCancel, bool autoCloseOnCompletion, bool showTimeRemaining)
        {
            AllowCancel = allowCancel;
            AutoCloseOnCompletion = autoCloseOnCompletion;
            ShowTimeRemaining = showTimeRemaining;
        }
    }

    /// <summary>
    /// How the work of ProgressDialog.Execute ended: cancelled by the user, or failed with an
    /// exception (logged); neither when it ran to its end.
    /// </summary>
    public class ProgressDialogResult
    {
        public bool Cancelled { get; internal set; }
        public bool OperationFailed { get; internal set; }
    }

    /// <summary>
    /// A modal dialog that runs a piece of work on a background worker and shows its progress.
    /// The work reports through ProgressDialog.Current.ReportWithCancellationCheck, which also
    /// ends the work once Cancel was pressed.
    /// </summary>
    public partial class ProgressDialog : Window
    {
        /// <summary>
        /// The dialog of the running (or last) Execute; the work reports to it.
        /// </summary>
        public static ProgressDialog Current { get; private set; }

        /// <summary>
        /// The same dialog, for setting its Label from the UI thread.
        /// </summary>
        public static ProgressDialog Self { get; private set; }

        private readonly BackgroundWorker worker;
        private readonly ProgressDialogSettings settings;
        private readonly ProgressDialogResult result = new ProgressDialogResult();
        private readonly Stopwatch stopwatch = new Stopwatch();
        private bool completed;

        public string Label
        {
            get { return txtLabel.Text; }
            set { txtLabel.Text = value; }
        }

        private ProgressDialog(ProgressDialogSettings settings)
        {
            InitializeComponent();
            this.settings = settings ?? new ProgressDialogSettings(true, true, false);
            btnCancel.Visibility = this.settings.AllowCancel ? Visibility.Visible : Visibility.Collapsed;
            if (this.settings.ShowTimeRemaining)
                txtTimeRemaining.Visibility = Visibility.Visible;

            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += Worker_DoWork;
            worker.ProgressChanged += Worker_ProgressChanged;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        /// <summary>
        /// Shows the dialog over owner with label as its title line, runs work on a background
        /// worker and returns when the dialog has closed.
        /// </summary>
        public static ProgressDialogResult Execute(Window owner, string label, Action work, ProgressDialogSettings settings)
        {
            ProgressDialog dialog = new ProgressDialog(settings);
            if (owner != null && owner.IsLoaded)
                dialog.Owner = owner;
            else
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.Label = label;
            Current = dialog;
            Self = dialog;

            dialog.stopwatch.Start();
            dialog.worker.RunWorkerAsync(work);
            dialog.ShowDialog();
            return dialog.result;
        }

        /// <summary>
        /// Called by the work: ends it (OperationCanceledException, caught by the dialog) when
        /// Cancel was pressed, otherwise shows percent and the formatted text.
        /// </summary>
        public void ReportWithCancellationCheck(int percent, string format, params object[] args)
        {
            if (worker.CancellationPending)
                throw new OperationCanceledException();
            string text = (args == null || args.Length == 0) ? format : string.Format(format, args);
            worker.ReportProgress(percent, text);
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                ((Action)e.Argument)();
            }
            catch (OperationCanceledException)
            {
                e.Cancel = true;
                return;
            }
            if (worker.CancellationPending)
                e.Cancel = true;
        }

        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            int percent = Math.Max(0, Math.Min(100, e.ProgressPercentage));
            progressBar.Value = percent;
            txtSubLabel.Text = e.UserState as string ?? "";
            if (settings.ShowTimeRemaining && percent > 0)
            {
                TimeSpan left = TimeSpan.FromMilliseconds(stopwatch.ElapsedMilliseconds * (100 - percent) / (double)percent);
                txtTimeRemaining.Text = "Time remaining: " + left.ToString(@"hh\:mm\:ss");
            }
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            completed = true;
            stopwatch.Stop();
            if (e.Error != null)
            {
                result.OperationFailed = true;
                Utils.LogWrite(LogEventType.Error, "ProgressDialog (" + Label + "): " + e.Error);
            }
            else if (e.Cancelled)
            {
                result.Cancelled = true;
            }

            if (settings.AutoCloseOnCompletion || result.Cancelled)
            {
                Close();
                return;
            }
            progressBar.Value = progressBar.Maximum;
            btnCancel.Content = "Close";
            btnCancel.Visibility = Visibility.Visible;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (completed)
            {
                Close();
                return;
            }
            btnCancel.IsEnabled = false;
            txtSubLabel.Text = "Cancelling...";
            worker.CancelAsync();
        }

        /// <summary>
        /// The dialog stays until the work has ended; closing it before asks the work to stop
        /// (when cancelling is allowed).
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (completed)
                return;
            e.Cancel = true;
            if (settings.AllowCancel)
                btnCancel_Click(null, null);
        }
    }
}
