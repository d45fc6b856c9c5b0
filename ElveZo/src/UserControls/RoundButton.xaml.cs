using System.Windows.Controls;

namespace ElveZo.UserControls
{
    /// <summary>
    /// A round button of the rename panel (add rule, clear rules): a circle in the Foreground
    /// colour around its content.
    /// </summary>
    public partial class RoundButton : Button
    {
        public RoundButton()
        {
            InitializeComponent();
        }
    }
}
