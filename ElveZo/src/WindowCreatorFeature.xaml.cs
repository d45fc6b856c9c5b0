/*
 * Shows a modal dialog that names a feature, dims the main window through WindowMain.self.BlackOut
 * while it is open, and can send the user to a web page. The caller sets feature before showing
 * the dialog, because Window_Loaded reads it only once. Show(owner) and ShowDialog(owner) both set
 * the owner and open the window modally. Both buttons call BlackOut(false) before closing.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowCreatorFeature.xaml
    /// </summary>
    public partial class WindowCreatorFeature : Window
    {

        /// <summary>
        /// This is read only in Window_Loaded, so it must be assigned before the window is shown.
        /// </summary>
        public string feature;
        public WindowCreatorFeature()
        {
            InitializeComponent();


        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            WindowMain.self.BlackOut(true);


            Window.Top = Window.Top - 100;

            lblFeature.Content = feature;
                               
            
            




        }


        private void btnClose_Click(object sender, RoutedEventArgs e)
        {

          

            WindowMain.self.BlackOut(false);
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OnMouseLeftButtonDown(e);
            DragMove();
        }


        public void ShowDialog(Window owner)
        {
            Owner = owner;
            ShowDialog();
        }

        /// <summary>
        /// When called through this type, this hides Window.Show, but it still opens the window
        /// modally, just like ShowDialog(owner).
        /// </summary>
        public new void Show(Window owner)
        {
            Owner = owner;
            ShowDialog();
        }

        private void btnUnlock_Click(object sender, RoutedEventArgs e)
        {

           
            WindowMain.self.BlackOut(false);

            string strURL = "https://vendor-site.example/elvezo/";

            // A "elvezo" entry in baseURLs overrides the built-in page address.
            if(WindowMain.settings.baseURLs.ContainsKey("elvezo"))
                strURL = WindowMain.settings.baseURLs["elvezo"];

           
                Process.Start(strURL);

            Close();

             
        }
    }

    
    
}
