using System.Windows.Controls;

namespace ElveZo
{
    /// <summary>
    /// The small canvas placed in the rename panel's header row of WindowMain.xaml. No code
    /// reads or moves anything through it, so it is a plain Canvas.
    /// </summary>
    public class CanvasMoveVolumeControl : Canvas
    {
    }
}
