// Stand-in for TaskDialogWindow of the WPF TaskDialog library (Sid.TaskDialog): the window a
// TaskDialog is shown in.
using System.Windows;

namespace Sid.Windows.Controls
{
    public class TaskDialogWindow : Window
    {
        /// <summary>True (the default): Show waits until the user has chosen.</summary>
        public bool IsModal { get; set; } = true;
    }
}
