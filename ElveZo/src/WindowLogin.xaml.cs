/*
 * Runs the modal sign-in dialog. It restores saved credentials, checks the form and sends the
 * credentials to a web endpoint. On success it fills the main window's signed-in state and the
 * shared settings. A click, the Enter key or the auto-login at load all go through btnLogin_Click,
 * which hands LoginToAccount to a BackgroundWorker that runs it back on the UI thread. State is
 * shared through the static WindowMain.settings and WindowMain.self and the main window passed to
 * the constructor. Window_Loaded dims the main window, and closing the dialog by any path fires
 * Window_Closed, which lifts the dimming.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.NetworkInformation;
using System.Management;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Security.Principal;
using System.ComponentModel;
using System.IO.Pipes;
using System.Windows.Interop;
using System.Reflection;
using System.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Security.Policy;
using System.Dynamic;
using ElveZo.Configuration;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowLogin.xaml
    /// </summary>
    public partial class WindowLogin : System.Windows.Window
    {
        /// <summary>
        /// Set true only after LoginToAccount succeeds and reset by the quit button; Window_Closed
        /// reads it to decide whether to call CreatorNAG.
        /// </summary>
        public bool IsLoggedIn = false;
        /// <summary>
        /// Main window given to the constructor; LoginToAccount writes the signed-in user's fields,
        /// labels and lists onto it.
        /// </summary>
        private WindowMain MainWindow = null;
        /// <summary>
        /// When true, Window_Loaded skips the automatic sign-in even if saved credentials exist, so
        /// opening after a logout does not sign straight back in.
        /// </summary>
        private bool IsLogout = false;


        public WindowLogin(WindowMain main, bool isLogout = false)
        {

            InitializeComponent();

            // Insert code required on object creation below this point.
            try
            {
                // Setting Owner can throw, for example when the main window has not been shown
                // yet; the failure is ignored, and MainWindow then stays null because its
                // assignment comes second.
                Owner = main;
                MainWindow = main;
            }
            catch (Exception el)
            {
            }

            // Restore values
            txtEmail.Text = WindowMain.settings.strUserEmail;
            // The email is restored in every case, the password only when keep-me-signed-in was
            // saved.
            if (WindowMain.settings.isKeepMeSignedIn)
            {
                chkKeepMeSignedIn.IsChecked = true;
                // Restore values
                txtPassword.Password = WindowMain.settings.strPassword;
            }
            // In case not in Creator Mode ...
            if (MainWindow != null && !MainWindow.IsFreeEdition)
            {
                // Outside the free edition closing this dialog does not quit the app, so the
                // button reads Cancel; see btnQuit_Click.
                btnQuit.Content = "Cancel";
            }
            // Index of the server from the last successful login, saved in btnLogin_Click.
            cmbServer.SelectedIndex = WindowMain.settings.nServerNameIdx;
            IsLogout = isLogout;
        }

        /// <summary>
        /// Overload beside Window.ShowDialog(): sets Owner, then shows modally, and swallows any
        /// exception from either step so the caller simply gets control back.
        /// </summary>
        public void ShowDialog( Window owner )
        {
            try
            {
                this.Owner = owner;

                this.ShowDialog();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Despite its name this also shows the dialog modally and blocks until it closes; unlike
        /// the overload above it lets exceptions propagate.
        /// </summary>
        public void Show( Window owner )
        {
            this.Owner = owner;

            this.ShowDialog();
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Dims the main window while the dialog is open; Window_Closed undoes it.
            WindowMain.self.BlackOut(true);

            // Auto sign-in needs the saved keep-me-signed-in flag, a non-logout opening and both
            // fields already filled by the constructor; btnLogin_Click ignores its null sender and
            // args.
            if (WindowMain.settings.isKeepMeSignedIn && !IsLogout)
            {
                if (txtEmail.Text != "" && txtPassword.Password != "")
                {
                    btnLogin_Click( null, null );
                }
            }
        }

        private void btnQuit_Click(object sender, RoutedEventArgs e)
        {
            IsLoggedIn = false;

            this.Close();

            // In the free edition this dialog gates the app, so cancelling it also quits the main
            // window.
            if (MainWindow.IsFreeEdition)
            {
                MainWindow.quit(null, null);
            }
        }

        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            // Without the engine the login is refused and keep-me-signed-in is cleared, so the
            // next opening does not auto-login into the same failure.
            if (!WindowMain.self.ExistCPM())
            {
                string strCPM = WindowMain.self.GetCPMPath();
                WindowMain.ShowMessage(LogEventType.Information, "\r\nThe CloudPacks Engine doesn't look to be Installed!", "Please Re-Run the ElveZo Full Installer OR you grab the update it from the Main Downloads Page..\r\n\r\n", "Expected path: " + strCPM);

                WindowMain.settings.isKeepMeSignedIn = false;

                return;
            }

            // Combo text containing "select" is treated as the placeholder entry, meaning no
            // server has been chosen.
            if (this.cmbServer.Text.Contains("select"))
            {
                System.Media.SystemSounds.Beep.Play();
                txtInfo.Opacity = 1.0;
                this.txtInfo.Text = "Choose Closest Server to your Location!";
                return;
            }
            if ( txtEmail.Text == string.Empty || txtPassword.Password == string.Empty )
            {
                System.Media.SystemSounds.Beep.Play();
                txtInfo.Opacity = 1.0;
                this.txtInfo.Text = "The Email or Pass is Empty!";
                return;
            }

            // The label is set before the worker starts; the 100 ms sleep on the worker thread
            // lets this handler return so "Connecting ..." can render before LoginToAccount
            // occupies the UI thread.
            btnLogin.Content = "Connecting ...";
            BackgroundWorker bw_Export = new BackgroundWorker();
            bw_Export.DoWork += (ss, ee) =>
            {
                System.Threading.Thread.Sleep(100);
                // All login work is marshalled back to the UI thread because LoginToAccount reads
                // and writes controls directly.
                this.Dispatcher.Invoke(() =>
                {
                    if (LoginToAccount())
                    {
                        IsLoggedIn = true;
                        // The email is saved in both branches; the password is kept only when the
                        // box is checked, otherwise it is cleared along with the flag.
                        if (this.chkKeepMeSignedIn.IsChecked == true)
                        {
                            WindowMain.settings.strUserEmail = txtEmail.Text;
                            WindowMain.settings.strPassword = txtPassword.Password;
                            WindowMain.settings.isKeepMeSignedIn = true;
                        }
                        else
                        {
                            WindowMain.settings.strUserEmail = txtEmail.Text;
                            WindowMain.settings.strPassword = "";
                            WindowMain.settings.isKeepMeSignedIn = false;
                        }
                        // Server index and name are stored and handed to the engine only after a
                        // successful login, and the engine is launched before the dialog closes.
                        WindowMain.settings.nServerNameIdx = this.cmbServer.SelectedIndex;

                        WindowMain.self.SetCPMServerName(cmbServer.Text);
                        WindowMain.self.AutoLaunchCPM();

                        this.Close();
                    }
                });
            };
            bw_Export.RunWorkerAsync();
        }

        private void txtEmail_KeyDown(object sender, KeyEventArgs e)
        {
            // Tab in the email field jumps straight to the password box and is marked handled so
            // the default tab order is skipped.
            if (e.Key == Key.Tab)
            {
                Keyboard.Focus(txtPassword);
                e.Handled = true;
            }

        }

        private void txtPassword_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter submits only when both fields are filled; otherwise the key is left unhandled.
            if ( e.Key == Key.Return)
            {
                if ( txtEmail.Text != "" && txtPassword.Password != "")
                {
                    btnLogin_Click(null, null);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Requests a token for the typed credentials and returns true only when the reply parses
        /// into at least eight fields. On a refusal or short reply it shows a message in txtInfo,
        /// resets the button and returns false. Exceptions from the request or parsing are caught,
        /// shown and logged.
        /// </summary>
        private bool LoginToAccount()
        {
            Utils.LogWrite(LogEventType.Error, "LG3");
            HttpClient client = new HttpClient();

            // Default base, replaced when settings hold a "wp-json" base URL, to which "/cp" is
            // appended.
            string baseURL = "https://www.vendor.example/wp-json/cp";
            if (WindowMain.settings.baseURLs.ContainsKey("wp-json"))
                baseURL = WindowMain.settings.baseURLs["wp-json"] + "/cp";

            try
            {
                string Email = txtEmail.Text;
                string PassWd = txtPassword.Password;
                if (PassWd == "" || Email == "")
                    return false;

                // The free edition reports itself as "Creator", any other as "ElveZo".
                string strEdition = "ElveZo";
                if (WindowMain.self.IsFreeEdition)
                    strEdition = "Creator";

                // Email and password are URL-encoded so characters such as & or + do not break the
                // query string.
                string strPath = string.Format( "{0}/gettoken?username={1}&password={2}&version={3}", baseURL, System.Web.HttpUtility.UrlEncode(Email), System.Web.HttpUtility.UrlEncode(PassWd), strEdition);

                Uri requestUri = new Uri(strPath);
                client.Timeout = TimeSpan.FromMinutes(1);  // 1 Min
                var taskResponse = client.GetStringAsync(requestUri);
                // A nested dispatcher frame keeps the UI thread pumping while the request runs;
                // the continuation clears Continue, ending PushFrame once the task finishes in any
                // state.
                DispatcherFrame waitFrame = new DispatcherFrame();
                taskResponse.ContinueWith(t => waitFrame.Continue = false);
                Dispatcher.PushFrame(waitFrame);
                // Result rethrows a failed or timed-out request as an exception, which the catch
                // below handles.
                string strResult = taskResponse.Result;
                if ( !(strResult.Contains("Missing!!!") || strResult.Contains("Already Logged In")) )
                {
                    strResult = strResult.Substring(1, strResult.Length - 2);
                    string[] strArray = strResult.Split(new[] { ',' });
                    if (strArray.Length > 7)
                    {
                        MainWindow.cp_login_id = strArray[0].Split(new[] { ':' })[1];
                        MainWindow.cp_login_email = strArray[1].Split(new[] { ':' })[1].Replace("\"", "");
                        MainWindow.cp_login_user = strArray[2].Split(new[] { ':' })[1].Replace("\"", "");
                        MainWindow.cp_login_first = strArray[3].Split(new[] { ':' })[1].Replace("\"", "");
                        MainWindow.cp_login_last = strArray[4].Split(new[] { ':' })[1].Replace("\"", "");
                        MainWindow.cp_login_business = strArray[5].Split(new[] { ':' })[1].Replace("\"", "");

                        // The nonce is taken from the same split array by the main window's own
                        // parser.
                        MainWindow.cp_login_nonce = MainWindow.GetNonceFromResponse(strArray);

                        // Signed-in state and labels are set first, then libraries, packs and the
                        // dimmed state of pack items are refreshed in that order.
                        MainWindow.IsLoggedinToWP = true;
                        WindowMain.settings.USER_ID = MainWindow.cp_login_id;

                        MainWindow.lblLoginEmail.Content = MainWindow.cp_login_email;
                        MainWindow.grdLoginInfoPanel.Visibility = System.Windows.Visibility.Visible;
                        MainWindow.btnOnlineStartLogin.Content = "Logout";
                        MainWindow.lblSignIn.Content = "Signed In";

                        Utils.LogWrite(LogEventType.Error, "LG4");

                        MainWindow.ReadLibs();

                        MainWindow.ReadCloudPacks(false);

                        MainWindow.RefreshDimmedStatusOfCPItem();
                        
                        // Sends the details to the engine as one ":::"-separated message only when
                        // a pipe exists and the engine is present; isSentSignedInMsg records that
                        // it went out.
                        if (MainWindow.ServerPipe != null && WindowMain.self.IsExistsCPM)
                        {
                            MainWindow.ServerPipe.PushMessage(WindowMain.BH_LM_COMMAND.RESPONSE_SIGNEDIN.ToString() + ":::" + Email + ":::" + PassWd + ":::" + MainWindow.cp_login_id + ":::" + MainWindow.cp_login_user + ":::" + MainWindow.cp_login_email + ":::" + MainWindow.cp_login_first + ":::" + MainWindow.cp_login_last + ":::" + MainWindow.cp_login_business + ":::" + MainWindow.cp_login_nonce+ ":::" + cmbServer.Text );
                            MainWindow.isSentSignedInMsg = true;
                        }

                        MainWindow.ReadCPMLocalPath();

                        return true;
                    }
                    else
                    {
                        System.Media.SystemSounds.Beep.Play();
                        txtInfo.Opacity = 1.0;
                        this.txtInfo.Text = "Please Retry it!";
                        btnLogin.Content = "Login";
                    }
                }
                else if (strResult.Contains("Missing!!!"))
                {
                    System.Media.SystemSounds.Beep.Play();
                    txtInfo.Opacity = 1.0;
                    txtInfo.Text = "This Email/Pass does NOT Exist in our System!";
                    btnLogin.Content = "Login";
                }
                else if (strResult.Contains("Already Logged In"))
                {
                    System.Media.SystemSounds.Beep.Play();
                    txtInfo.Opacity = 1.0;
                    txtInfo.Text = "This Email is already logged in!";
                    btnLogin.Content = "Login";
                }
                else
                {
                    System.Media.SystemSounds.Beep.Play();
                    txtInfo.Opacity = 1.0;
                    this.txtInfo.Text = "Please re-try it!";
                    btnLogin.Content = "Login";
                }

            }
            catch (Exception ex)
            {
                // Any exception, including a timeout, a failed request or a reply too short to
                // trim, resets the button and is logged with its details.
                System.Media.SystemSounds.Beep.Play();
                txtInfo.Opacity = 1.0;
                this.txtInfo.Text = "Can't log into the Server Right now.";
                btnLogin.Content = "Login";
                Utils.LogWrite(LogEventType.Error, "LogintoAccount Error: " + ex.ToString());
            }

            return false;
        }

        private void chkKeepMeSignedIn_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void chkKeepMeSignedIn_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking forgets the saved flag at once and empties the password box, without
            // waiting for a login.
            WindowMain.settings.isKeepMeSignedIn = false;
            txtPassword.Password = "";
        }

        private void cmbServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Lifts the dimming set in Window_Loaded.
            WindowMain.self.BlackOut(false);

            if (IsLoggedIn)
            {
                // Called only after a successful login, not after cancelling.
                WindowMain.self.CreatorNAG();
            }
        }
    }
}
