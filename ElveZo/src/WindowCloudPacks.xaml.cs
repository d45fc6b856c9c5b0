/*
 * Runs a modal dialog where the user chooses whether to install free sound packs and, optionally,
 * BBC packs, and records the choices in public flags that the caller can read after the dialog
 * closes. The checkbox handlers keep those flags in step and reveal the two BBC agreement boxes in
 * order: the first appears when BBC is checked, and the second when the first is agreed. Continue
 * keeps the dialog open while free packs are chosen without a local CPM path, or BBC is chosen
 * without both agreements, and shows the warning as the path button's text. Loading dims the main
 * window; closing restores it and runs its first search.
 */
using ElveZo.Configuration;
using System;
using System.Windows;
using System.Windows.Controls;
using CheckBox = System.Windows.Controls.CheckBox;

namespace ElveZo
{
    public partial class WindowCloudPacks : Window
	{
		/// <summary>
		/// These mirror the checkbox states and are updated only by the Checked and Unchecked
		/// handlers below.
		/// </summary>
		public bool				IsAddFreePacks			= false;
		public bool				IsAddBBCPacks			= false;
		public bool				IsAgreeBBCLicensing		= false;
		public bool				IsAgreeBBCLicensing2	= false;

		/// <summary>
		/// Set on the first BBC check, so the EULA prompt and browser launch happen once per dialog
		/// instance.
		/// </summary>
		private bool			bCheckedBBC				= false;

        public WindowCloudPacks()
        {
            InitializeComponent();
        }

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			WindowMain.self.BlackOut(true);

			// Called with null arguments to start in the unchecked state: the BBC box is cleared
			// and dimmed, and the button reads Skip.
			chkInstallFreePacks_Unchecked(null, null);
			chkAgreeBBCLicensing.Visibility		= Visibility.Hidden;
			chkAgreeBBCLicensing2.Visibility	= Visibility.Hidden;

			//set the local path button text if we have a local path
			string		path	= WindowMain.self.GetCPMDatabasePath();
			string		localpath		= WindowMain.self.dbc.GetDefaultPathForLocalize(path);

			if (localpath != "")    btnSetLocalPath.Content = localpath;			
			else					btnSetLocalPath.Content = "Set 'Local CPM Path'";
		}

		public void ShowDialog(Window owner)
        {
            Owner = owner;
            ShowDialog();
        }

        private void chkInstallFreePacks_Checked(object sender, RoutedEventArgs e)
        {
			// The null checks let this handler run before all named controls exist, such as while
			// InitializeComponent is still building the window.
			if (chkInstallBBC			!= null)	chkInstallBBC.Opacity			= 1;
			if (btnSetLocalPath			!= null)	btnSetLocalPath.Opacity			= 1;
			if (btnContinue				!= null)	btnContinue.Content				= "Install";

			IsAddFreePacks = true;
        }

        private void chkInstallFreePacks_Unchecked(object sender, RoutedEventArgs e)
        {
			// Clearing a checked BBC box raises its own Unchecked handler, which also hides both
			// agreement boxes.
			if (chkInstallBBC			!= null)	{ chkInstallBBC.IsChecked = false; chkInstallBBC.Opacity = .3; }
			if (btnSetLocalPath			!= null)	btnSetLocalPath.Opacity			= .3;
			if (btnContinue				!= null)	btnContinue.Content				= "Skip";

			IsAddFreePacks = false;
		}

		private void chkInstallBBC_Checked(object sender, RoutedEventArgs e)
		{
			//only once per install session
			if (!bCheckedBBC)
			{
				bCheckedBBC = true;

				System.Media.SystemSounds.Beep.Play();

				WindowMain.ShowMessage(LogEventType.Information, "\r\nNext: Read and Agree to the BBC EULA", "\r\n\r\nTo use the BBC Archive SFX you must read and agree to their EULA.  We will take you to their site now to view it.");
				System.Diagnostics.Process.Start("https://sound-effects.bbcrewind.co.uk/licensing");
			}

			// Each BBC check reveals the first agreement box; the second stays hidden until the
			// first is agreed.
			IsAddBBCPacks												= true;
			chkAgreeBBCLicensing.Visibility	= Visibility.Visible;
		}

		private void chkInstallBBC_Unchecked(object sender, RoutedEventArgs e)
		{
			IsAddBBCPacks												= false;
			chkAgreeBBCLicensing.Visibility	= Visibility.Hidden;
			chkAgreeBBCLicensing2.Visibility = Visibility.Hidden;

			//set the local path button text if we have a local path
			string		path	= WindowMain.self.GetCPMDatabasePath();
			string		localpath		= WindowMain.self.dbc.GetDefaultPathForLocalize(path);

			// Resets the label and font size, which Continue may have turned into a warning.
			if (localpath == "")
			{
				btnSetLocalPath.FontSize = 14;
				btnSetLocalPath.Content = "Set 'Local CPM Path'";
			}
			else
			{
				btnSetLocalPath.FontSize = 14;
				btnSetLocalPath.Content = localpath;
			}
		}

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
			// IsChecked is a nullable bool, so comparing with true treats null as unchecked.
			if (chkInstallFreePacks.IsChecked == true)
			{
				string		path			= WindowMain.self.GetCPMDatabasePath();
				string		localpath		= WindowMain.self.dbc.GetDefaultPathForLocalize(path);

				// An empty default path means no local CPM location is set; the button text
				// becomes the warning and the dialog stays open.
				if (localpath == "")
				{
					btnSetLocalPath.Content = "Click to Choose Where to Store CPM Files!";
					btnSetLocalPath.FontSize = 15;
					btnSetLocalPath.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGoldenrodYellow);

					System.Media.SystemSounds.Beep.Play();

					return;
				}

				//if they have choosen to install bbc files and have not clicked the agreement, prompt them again
				if (chkInstallBBC.IsChecked == true)
				{
					// The agreements are tested in order, so only the first missing one is
					// reported per click.
					if (chkAgreeBBCLicensing.IsChecked == false)
					{
						btnSetLocalPath.Content = "View and Agree with BBC EULA!";
						btnSetLocalPath.FontSize = 15;
						btnSetLocalPath.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGoldenrodYellow);

						System.Media.SystemSounds.Beep.Play();

						return;
					}

					if (chkAgreeBBCLicensing2.IsChecked == false)
					{
						btnSetLocalPath.Content = "Check that you Fully Understand  ;-)";
						btnSetLocalPath.FontSize = 15;
						btnSetLocalPath.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGoldenrodYellow);

						System.Media.SystemSounds.Beep.Play();

						return;
					}
				}
			}

			// Reached without any checks when free packs are unchecked, or after every check has
			// passed.
			Close();
		}

		private void btnSetLocalPath_Click(object sender, RoutedEventArgs e)
		{
			string localpath = WindowMain.self.GetCPMLocalPath();

			// The path is read again after SetCPMLocalPath, so the label shows whatever value that
			// call left.
			WindowMain.self.SetCPMLocalPath();

			//set the local path button text if we have a local path
			localpath = WindowMain.self.GetCPMLocalPath();

			if (localpath != "")    btnSetLocalPath.Content = localpath;
			else					btnSetLocalPath.Content = "Set 'Local CPM Path'";
		}

		/// <summary>
		/// DragMove throws when the left button is no longer pressed, and the empty catch ignores
		/// that.
		/// </summary>
		private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			try
			{
				base.OnMouseLeftButtonDown(e);
				DragMove();
			}
			catch (Exception) {}
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// This undoes the blackout from Window_Loaded and runs the main window's first search
			// whether the user installed or skipped.
			WindowMain.self.BlackOut(false);
			WindowMain.self.firstsearch();
		}

		private void chkAgreeBBCLicensing_Checked(object sender, RoutedEventArgs e)
		{
			IsAgreeBBCLicensing			= true;
			// Showing the second agreement only after the first is checked makes the user confirm
			// them in sequence.
			chkAgreeBBCLicensing2.Visibility = Visibility.Visible;
		}

		private void chkAgreeBBCLicensing_Unchecked(object sender, RoutedEventArgs e)
		{
			IsAgreeBBCLicensing			= false;
			chkAgreeBBCLicensing2.Visibility = Visibility.Hidden;
		}

		private void chkAgreeBBCLicensing2_Checked(object sender, RoutedEventArgs e)
		{
			IsAgreeBBCLicensing2		= true;
		}

		private void chkAgreeBBCLicensing2_Unchecked(object sender, RoutedEventArgs e)
		{
			IsAgreeBBCLicensing2		= false;
		}
	}
}
