using System.Windows;
using System.Windows.Controls;

namespace ElveZo
{
    /// <summary>
    /// Message body of the task dialogs: the text, and Allow/Cancel buttons that close the
    /// dialog window with a yes or no result (the message boxes collapse them and use the
    /// dialog's own buttons).
    /// </summary>
    public partial class Uac : UserControl
    {
        private readonly Window parentWindow;

        public Uac(Window parent)
        {
            InitializeComponent();
            parentWindow = parent;
        }

        private void CloseParent(bool result)
        {
            if (parentWindow == null)
                return;
            try
            {
                // Setting the result of a modal window closes it.
                parentWindow.DialogResult = result;
            }
            catch (System.InvalidOperationException)
            {
                // Shown modeless: there is no dialog result to set.
                parentWindow.Close();
            }
        }

        private void buttonAllow_Click(object sender, RoutedEventArgs e)
        {
            CloseParent(true);
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseParent(false);
        }
    }
}
