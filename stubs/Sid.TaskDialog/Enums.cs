// Stand-in for the enums of the WPF TaskDialog library (Sid.TaskDialog), spelled as the program uses them.
namespace Sid.Windows.Controls
{
    /// <summary>The button the user chose.</summary>
    public enum TaskDialogResult
    {
        OK,
        Yes,
        No
    }

    /// <summary>The buttons shown: OK; Yes and No; or Button1Text and Button2Text (answering Yes and No).</summary>
    public enum TaskDialogButton
    {
        OK,
        YesNo,
        Custom
    }

    /// <summary>The system icon shown beside the header.</summary>
    public enum TaskDialogIcon
    {
        Error,
        Information,
        Question,
        Warning
    }

    /// <summary>Top keeps the dialog window above all other windows.</summary>
    public enum InteropWindowZOrder
    {
        Top
    }
}
