// Stand-in for TaskDialogCommandButton of the WPF TaskDialog library (Sid.TaskDialog): a button.
using System.Windows.Controls;

namespace Sid.Windows.Controls
{
    public class TaskDialogCommandButton : Button
    {
    }
}
