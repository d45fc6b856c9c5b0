/*
 * Shows the progress of one BassWriter output job in a window and raises FileSaveComplete with the
 * job's output path once the writer stops running. Writer events are subscribed only in
 * Window_Loaded, which then asks the main window to process its file copy queue; cancelling sets
 * the main window's export-canceled flag and asks it to destroy this window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
namespace ElveZo
{
    #region FileSaveEventArgs
    public class FileSaveEventArgs : EventArgs
    {
        public string FilePath { get; set; }
    }
    #endregion

    /// <summary>
    /// Interaction logic for WindowTransfer.xaml
    /// </summary>
    public partial class WindowTransfer : Window
    {
        public event EventHandler<FileSaveEventArgs> FileSaveComplete;

        readonly BassWriter writer = new BassWriter();

        /// <summary>
        /// Kept so that both the completion event and cancel can pass on the path of the most
        /// recent job.
        /// </summary>
        string lastWritePath;

        public WindowTransfer()
        {
            InitializeComponent();
        }

        private void writer_FileExists(object sender, EventArgs e)
        {
            WindowMain.self.ShowInfoStripMessage("FILE EXISTS!!");
        }

        private void writer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "PercentComplete")
            {
                progressBarTransfer.Value = writer.PercentComplete;
            }
            if (e.PropertyName == "IsRunning")
            {
                if (!writer.IsRunning)  // Stopped
                {
                    // Raised whenever IsRunning changes to false, with no check of whether the
                    // output actually finished.
                    if (FileSaveComplete != null)
                    {
                        FileSaveComplete(this, new FileSaveEventArgs { FilePath = this.lastWritePath });
                    }
                }
            }
        }

        public void StartWriting(WriterData writerData)
        {
            // Only one job runs at a time; a second call while running throws before lastWritePath
            // is overwritten.
            if (writer.IsRunning) throw new Exception("A File Transfer is already in Progress!");
            this.lastWritePath = writerData.OutputPath;
            writer.StartOutput(writerData);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            WindowMain.self.m_bExportCanceled = true;
            WindowMain.self.DestroyWindowTransfer(this.lastWritePath);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            writer.PropertyChanged += new PropertyChangedEventHandler(writer_PropertyChanged);
            writer.FileExists += new EventHandler(writer_FileExists);
            WindowMain.setWindowPositionCenterTop(WindowMain.self, this);
            WindowMain.self.ProcessFileCopyQueue();
        }
    }
}
