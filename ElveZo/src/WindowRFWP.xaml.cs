using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowRFWP.xaml
    /// </summary>
    public partial class WindowRFWP : Window
    {
        public WindowRFWP()
        {
            InitializeComponent();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowMain.self.BlackOut(true);
            this.Window.Top = this.Window.Top - 100;
        }

        // WHen Show Dialog is Used to Prompt the Offer/Popup..
        public void ShowDialog(Window owner)
        {
            this.Owner = owner;
            base.ShowDialog();
        }

        // When Show is Used to Prompt the Offer/Popup..
        public void Show(Window owner)
        {
            this.Owner = owner;
            base.ShowDialog();
        }


        private void chkDontShow_Checked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.NoShowRFWPInfo = true;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WindowMain.self.BlackOut(false);
        }
    }
   
}
