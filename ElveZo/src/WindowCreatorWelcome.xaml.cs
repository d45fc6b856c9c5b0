/*
 * Gates the free creator edition on the newsletter subscription state kept in WindowMain.settings.
 * On load, the window dims the main window, calls MailJetService.VerifyEmail, and hides the
 * opt-out checkbox while IsHiddenCreatorWindow is -1. The close button records the checkbox choice
 * as IsHiddenCreatorWindow 0 or 1. Every close then passes through Window_Closing, which may quit
 * when the creator edition is flagged as killed, and then runs the checkbox handler directly. That
 * handler quits the app when the user is not subscribed, and otherwise sets IsHiddenCreatorWindow
 * and firstRun to 1.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowCreatorWelcome.xaml
    /// </summary>
    public partial class WindowCreatorWelcome : Window
    {
        public WindowCreatorWelcome()
        {
            InitializeComponent();


        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
                
            // This runs only while IsHiddenCreatorWindow is still -1, an email is on record and
            // there is no subscription: the user is warned, sent to the sign-up page, and the app
            // is asked to quit.
            if(WindowMain.settings.IsHiddenCreatorWindow == -1 && !WindowMain.settings.IsSubscribedToMailjet && WindowMain.settings.strUserEmail != String.Empty)
            {
                System.Media.SystemSounds.Beep.Play();

                WindowMain.ShowMessage(LogEventType.Information, "\r\nIt doesn't look you're Subscribed to the Newsletter!  8(", "\r\nThis is a Required step for the ability to use this FREE Creator Edition.  ;-) \r\n\r\nSign up here ... www.vendor-site.example/creator", null);

                chkDontShowCreator.IsChecked = false;

                Process.Start("https://vendor-site.example/creator/");


                WindowMain.self.quit(null, null);


            }
            

            // IsChecked is a nullable bool, so reading Value assumes the box is not in its null
            // state.
            if (chkDontShowCreator.IsChecked.Value)
            {
                WindowMain.settings.IsHiddenCreatorWindow = 1;

            }
            else
            {
                WindowMain.settings.IsHiddenCreatorWindow = 0;


            }
            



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

        public new void Show(Window owner)
        {
            Owner = owner;
            ShowDialog();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            MailJetService mService = new MailJetService();

            var test = mService.VerifyEmail(WindowMain.settings.strUserEmail);

            // While the value is -1, the user cannot opt out of this window yet.
            if(WindowMain.settings.IsHiddenCreatorWindow == -1)
            {
                
                chkDontShowCreator.Visibility = Visibility.Hidden;
            }
           


            WindowMain.self.BlackOut(true);
            Window.Top = Window.Top - 100;

            Utils.LogWrite(LogEventType.Error, String.Format("IsSubscribedToMailjet: " + WindowMain.settings.IsSubscribedToMailjet));

            // This is logged only for an unsubscribed user who has an email on record.
            if (!WindowMain.settings.IsSubscribedToMailjet && WindowMain.settings.strUserEmail != String.Empty)
            {
                Utils.LogWrite(LogEventType.Error, String.Format("WindowCreator Started: " + WindowMain.settings.IsHiddenCreatorWindow));

            }

         

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

            // Hides the window at once, before any message box or quit call below.
            this.Opacity = 0;

            if (WindowMain.self.isCreatorKilled && WindowMain.self.IsFreeEdition)
            {
                WindowMain.ShowMessage(LogEventType.Information, "\r\n" + WindowMain.self.sCreatorKilledTitle, WindowMain.self.sCreatorKilledDescription, "we ");

                Process.Start("https://vendor-site.example/creator/");

                WindowMain.self.quit(null, null);
            }

            // The handler is called with null arguments, so it must not use sender or e; this
            // makes the subscription check run on every close.
            chkDontShowCreator_Checked(null,null);




            WindowMain.self.BlackOut(false);




        }

        private void chkDontShowCreator_Checked(object sender, RoutedEventArgs e)
        {

            if (!WindowMain.settings.IsSubscribedToMailjet)
            {

                System.Media.SystemSounds.Beep.Play();

                WindowMain.ShowMessage(LogEventType.Information, "\r\nNot Subscribed to our Newsletter?", "This FREE Edition requires to be always Subscribed to either the Creator or Main Newsletter to run. 8)" +
                    "\r\n\r\nSign up again here ... www.vendor-site.example/creator", null);

                chkDontShowCreator.IsChecked = false;

                // Storing 0 means the -1 branch in btnClose_Click no longer applies during this
                // run.
                WindowMain.settings.IsHiddenCreatorWindow = 0;

                Process.Start("https://vendor-site.example/creator/");

                WindowMain.self.quit(null, null);

                return;

            }

                // This point is reached only when the user is subscribed.
                WindowMain.settings.IsHiddenCreatorWindow = 1; 
                WindowMain.settings.firstRun = 1;

        }

        private void Window_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            OnMouseLeftButtonDown(e);
            DragMove();
        }
    }

 










}
