using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;


namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowProjectMode.xaml
    /// </summary>
    public partial class WindowProjectMode : Window
    {
        public WindowProjectMode()
        {
            InitializeComponent();
        }


        #region WINDOW_EVENTS

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Main Window Positioning
            WindowMain.setWindowPositionCenterTop(WindowMain.self, this);

            if (WindowMain.self.mnuActivateProjectMode.IsChecked)
            {
                chkActivate.IsChecked = true;
                grdTop.Opacity = 1;
            }
            else
            {
                chkActivate.IsChecked = false;
                grdTop.Opacity = .4;
            }
            txtPageInfo.Visibility = System.Windows.Visibility.Hidden;
        }




        #region APP_CONFIGURATION

        private void lblInfo_MouseEnter(object sender, MouseEventArgs e)
        {
            txtPageInfo.Visibility = Visibility.Visible;
        }

        private void lblInfo_MouseLeave(object sender, MouseEventArgs e)
        {
            txtPageInfo.Visibility = Visibility.Hidden;
        }
        #endregion

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion

        private void chkActivate_Checked(object sender, RoutedEventArgs e)
        {
            grdTop.Opacity = 1;
            WindowMain.self.mnuActivateProjectMode.IsChecked = true;
        }

        private void chkActivate_Unchecked(object sender, RoutedEventArgs e)
        {
            grdTop.Opacity = .4;
            WindowMain.self.mnuActivateProjectMode.IsChecked = false;
        }
    }
}
