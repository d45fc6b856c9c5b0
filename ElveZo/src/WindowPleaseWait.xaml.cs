/*
 * Shows a wait window with its progress label cleared and, once loaded, positions it relative to
 * the main window through WindowMain.setWindowPositionCenterTop.
 */
using System.Data.SQLite;
using System.Windows;
using System.Windows.Controls;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowPleaseWait.xaml
    /// </summary>

    public partial class WindowPleaseWait : Window
    {
        public WindowPleaseWait()
        {
            InitializeComponent();
            txtProgressLabel.Content = "";
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowMain.setWindowPositionCenterTop(WindowMain.self, this);
        }
    }
}
