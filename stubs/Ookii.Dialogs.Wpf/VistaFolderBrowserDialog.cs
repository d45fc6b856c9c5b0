// Stand-in for VistaFolderBrowserDialog of Ookii.Dialogs.Wpf: a folder picker (the Windows Forms
// folder browser) that starts at SelectedPath and returns the chosen folder there.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; }
        public bool ShowNewFolderButton { get; set; } = true;
        public string SelectedPath { get; set; }

        /// <summary>True when a folder was chosen, false when cancelled.</summary>
        public bool? ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = Description ?? "";
                dialog.ShowNewFolderButton = ShowNewFolderButton;
                dialog.SelectedPath = SelectedPath ?? "";
                if (dialog.ShowDialog() != DialogResult.OK)
                    return false;
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}
