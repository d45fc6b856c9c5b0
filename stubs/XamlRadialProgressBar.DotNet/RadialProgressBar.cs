// Stand-in for RadialProgressBar of XamlRadialProgressBar (XamlRadialProgressBar.DotNet): the program
// sets only what every WPF element has, so it is WPF's ProgressBar.
using System.Windows.Controls;

namespace XamlRadialProgressBar
{
    public class RadialProgressBar : ProgressBar
    {
    }
}
