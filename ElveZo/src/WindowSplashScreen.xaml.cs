/*
 * A movable splash window that shows the build version and, in the free edition only, a creator
 * image and a free-edition label. When it closes, WindowMain's message parent is set back to the
 * main window.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowSplashScreen.xaml
    /// </summary>
    public partial class WindowSplashScreen : Window {
        public WindowSplashScreen() {
            InitializeComponent();
            String s = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
            s = s.Substring(0, s.Length - 2);
            this.lblVersion.Content = "build: " + s;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.OnMouseLeftButtonDown(e);
            // DragMove lets the user drag the borderless window by pressing anywhere on it.
            this.DragMove();
        }

        private void btnClose_Clk(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }

        protected override void OnClosed(EventArgs e) {
            base.OnClosed(e);
            // Runs after the base close, so later messages are shown over the main window instead
            // of this splash.
            WindowMain.parentwindowForMsg = WindowMain.self;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            if (WindowMain.self.IsFreeEdition) {
                imgCreator.Visibility = Visibility.Visible;
                lblFreeEdition.Visibility = Visibility.Visible;
            }
            else {
                imgCreator.Visibility = Visibility.Hidden;
                lblFreeEdition.Visibility = Visibility.Hidden;
            }
        }
    }
}
