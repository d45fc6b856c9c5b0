// Stand-in for the taskbar part of the Windows API Code Pack (Microsoft.WindowsAPICodePack.Taskbar):
// a plain stand-in that lets the program run; it shows no progress on the taskbar.
using System;

namespace Microsoft.WindowsAPICodePack.Taskbar
{
    public enum TaskbarProgressBarState
    {
        NoProgress
    }

    public class TaskbarManager
    {
        static readonly TaskbarManager instance = new TaskbarManager();

        TaskbarManager()
        {
        }

        public static TaskbarManager Instance
        {
            get { return instance; }
        }

        public void SetProgressState(TaskbarProgressBarState state)
        {
        }

        public void SetProgressValue(int currentValue, int maximumValue, IntPtr windowHandle)
        {
        }
    }
}
