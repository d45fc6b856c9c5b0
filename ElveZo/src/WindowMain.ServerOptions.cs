/*
 * Switches the window between server databases on cubeSQL and local SQLite files, checks server
 * databases and user privileges, imports audio files in a background worker, and runs small tools
 * such as plugin checks and destructive trims. The database choice lives in two places:
 * settings.strDatabase and the static clsGetConnection fields (whichCon, dbName, credentials).
 * Every switch writes both and updates the two path labels. A "(S)" prefix on settings.strDatabase
 * marks a server database, and several methods branch on it. Import is split between
 * OpenWorker_ImportSoundFiles, which runs as DoWork and fills an OpenResults, and
 * OpenWorker_ImportSoundFilesCompleted, which reads that result back and reports it.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml;
using Microsoft.Win32;
using Sid.Windows.Controls;
using System.Media;
using DragEventArgs = System.Windows.DragEventArgs;
using Path = System.IO.Path;
using IWin32Window = System.Windows.Forms.IWin32Window;

namespace ElveZo
{
	/// <summary>
	/// Main application window.
	/// </summary>
	public partial class WindowMain : Window, IWin32Window
	{
		private void cmbServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Only acts when comboFlag is 1, so selection changes made while the flag has another
			// value are ignored entirely.
			if (comboFlag == 1)
			{
				cmbDBHotSwapItem item = (cmbDBHotSwapItem) cmbServer.SelectedItem;
				if (item != null)
				{
					// Type "s" marks a database held on the server; any other or missing type is
					// treated as a local SQLite file, or as a placeholder when its Path is empty.
					if (item.type != null && !string.IsNullOrEmpty(item.type) && item.type == "s")
					{
						clsGetConnection.whichCon = "cube";
						// The server is addressed without the "(S)" prefix ("(S)Music" becomes
						// "Music"), while settings.strDatabase keeps the prefix so later
						// StartsWith("(S)") checks still recognise a server database.
						clsGetConnection.dbName = item.Name.Replace("(S)", "");

						clsGetConnection.ipAddress = txtServerIP.Text.Trim();
						clsGetConnection.userName = txtServerUser.Text.Trim();
						clsGetConnection.pass = txtServerPassword.Password;
						settings.strDatabase = item.Name;
						lblDBHotSwap.Content = "(S)erver Database";
						lblDBHotSwap.ToolTip = "This database is on cubeSQL";
						lblDBHotSwap.Opacity = 0.70;
						lblDBLocation.Content = Utils.TruncatePath(item.Path, 40);
						lblDBLocation.ToolTip = item.Path;
						// isRecallHotswapChanged is false only for the length of the programmatic
						// selection change on the combo boxes and is set back to true right after.
						isRecallHotswapChanged = false;
						// After a search the hot-swap combo follows the chosen server item;
						// otherwise the server combo is put back to its first entry.
						if (bSearched)
						{
							cmbDBHotSwap.SelectedItem = item;
						}
						else
						{
							cmbServer.SelectedIndex = 0;
						}
						isRecallHotswapChanged = true;
					}
					else
					{
						// An item with an empty Path does not change the connection; it only
						// resets the hot-swap combo to its first entry.
						if (item.Path != "")
						{
							clsGetConnection.whichCon = "sqlite";
							clsGetConnection.dbName = item.Path;
							settings.strDatabase = item.Path;
							lblDBHotSwap.Content = Utils.TruncatePath(item.Path, 40);
							lblDBHotSwap.ToolTip = item.Path;
							lblDBHotSwap.Opacity = 1;
							lblDBLocation.Content = Utils.TruncatePath(item.Path, 40);
							lblDBLocation.ToolTip = item.Path;
							isRecallHotswapChanged = false;
							cmbDBHotSwap.SelectedItem = item;
							isRecallHotswapChanged = true;
						}
						else
						{
							// Only the hot-swap combo selection changes here; clsGetConnection and
							// the labels keep their previous values.
							isRecallHotswapChanged = false;
							cmbDBHotSwap.SelectedIndex = 0;
							isRecallHotswapChanged = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// Turning the server option off hides the server fields, drops the server items from the
		/// MRU list, and falls back to a local database. If none is chosen, the application shuts
		/// down.
		/// </summary>
		private void chkServerEnable_Unchecked(object sender, RoutedEventArgs e)
		{
			try
			{
				Storyboard storyboard = (Storyboard) FindResource("BHServerIPHide");
				BeginStoryboard(storyboard);
			}
			catch {}
			// The upload menu is hidden even when the method returns early below because no server
			// items are loaded.
			mnuUploadCurrentDatabase.Visibility = Visibility.Collapsed;

			// An empty server combo means no server databases were ever listed, so there is
			// nothing to remove from the MRU list.
			if (cmbServer.Items.Count < 1)
				return;

			bool bTraceRecent = false;
			// When a server database is open, the user must confirm. Answering No re-ticks the box
			// and leaves everything as it was.
			if (settings.strDatabase.StartsWith("(S)"))
			{
				var nRes = ShowQuestion("A (S)erver Database is Currently Selected and will Unloaded.", "Do you want to Continue?");
				if (nRes == TaskDialogResult.No)
				{
					chkServerEnable.IsChecked = true;
					return;
				}
				bTraceRecent = true;
			}
			// The loop starts at 1, so the server combo's first entry is never removed from
			// settings.MRUDatabases.
			for (int i=1; i<cmbServer.Items.Count; i++) {
				settings.MRUDatabases.Remove((cmbDBHotSwapItem)cmbServer.Items [i]);
			}
			cmbDBHotSwap.Items.Refresh ();

			// Clearing must come after the loop above, because the loop reads the items it removes
			// from the MRU list.
			cmbServer.Items.Clear();
			int nIndex = 0;
			clsGetConnection.whichCon = "sqlite";
			// Only when a server database was open does the user pick a replacement; otherwise
			// nIndex stays 0 and the first MRU entry is used.
			if (bTraceRecent)
			{
				settings.EnableServerDB = 0;
				WindowMissingDatabase miss = new WindowMissingDatabase(this);
				miss.Owner = null;
				miss.WindowStartupLocation = WindowStartupLocation.CenterScreen;

				var nRes = miss.ShowDialog();
				if (miss.isCancel)
				{
					// -2 is any negative marker: with nIndex below 0, settings.strDatabase becomes
					// "" on the next line and the application shuts down.
					nIndex = -2;
				}
				else
				{
					nIndex = miss.indexDatabase;
				}
			}
			// Example: the picker returns 2, so settings.strDatabase becomes the Path of
			// MRUDatabases[2]. An MRU entry whose Path is empty also leads to shutdown below.
			settings.strDatabase = nIndex>=0?settings.MRUDatabases[nIndex].Path:"";
			if (settings.strDatabase.Length == 0)
			{
				Application.Current.Shutdown();
				return;
			}
			// The selected item is read back from cmbDBHotSwap rather than from the MRU list, so
			// its index must match the MRU order.
			isRecallHotswapChanged = false;
			cmbDBHotSwap.SelectedIndex = nIndex;
			isRecallHotswapChanged = true;
			cmbDBHotSwapItem item = (cmbDBHotSwapItem) cmbDBHotSwap.SelectedItem;
			clsGetConnection.whichCon = "sqlite";
			clsGetConnection.dbName = item.Path;
			lblDBHotSwap.Content = Utils.TruncatePath(item.Path, 40);
			lblDBHotSwap.ToolTip = item.Path;
			lblDBHotSwap.Opacity = 1;
			lblDBLocation.Content = Utils.TruncatePath(item.Path, 40);
			lblDBLocation.ToolTip = item.Path;
		}

		/// <summary>
		/// Shows the server fields and the upload menu on every click. When the box ends up
		/// unticked, it also resets to the first local database, as the Unchecked handler does but
		/// without asking.
		/// </summary>
		private void chkServerEnable_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Storyboard storyboard = (Storyboard) FindResource("BHServerIPShow");
				BeginStoryboard(storyboard);
			}
			catch {}
			mnuUploadCurrentDatabase.Visibility = Visibility.Visible;

			// A ticked box stops here and keeps the server items; the steps below only run when
			// the click left it unticked.
			if (chkServerEnable.IsChecked == true)
				return;
			// Index 0 of the server combo is again kept in the MRU list; the remaining items are
			// removed before the combo is cleared.
			for (int i=1; i<cmbServer.Items.Count; i++) {
				settings.MRUDatabases.Remove((cmbDBHotSwapItem)cmbServer.Items [i]);
			}
			cmbDBHotSwap.Items.Refresh ();

			cmbServer.Items.Clear();
			isRecallHotswapChanged = false;
			cmbDBHotSwap.SelectedIndex = 0;
			isRecallHotswapChanged = true;
			cmbDBHotSwapItem item = (cmbDBHotSwapItem) cmbDBHotSwap.SelectedItem;
			clsGetConnection.whichCon = "sqlite";
			clsGetConnection.dbName = item.Path;
			settings.strDatabase = item.Path;
			lblDBHotSwap.Content = Utils.TruncatePath(item.Path, 40);
			lblDBHotSwap.ToolTip = item.Path;
			lblDBHotSwap.Opacity = 1;
			lblDBLocation.Content = Utils.TruncatePath(item.Path, 40);
			lblDBLocation.ToolTip = item.Path;
		}

		/// <summary>
		/// Opens a cubeSQL connection with the given credentials and, when isServerWorking is still
		/// true, calls KillGhostConnections on it. The connection is stored in cCon.
		/// </summary>
		public bool CheckServerWorkAndKillConnections(string IP, string user, string pass)
		{
			bool retVal = false;
			// Does nothing unless settings.isValidKey is -1; for any other value no connection is
			// attempted.
			if (settings.isValidKey == -1)
			{
				try
				{
					SqlConnectionStringBuilder conString = new SqlConnectionStringBuilder();
					conString["server"] = IP.Trim();
					conString["user id"] = user.Trim();
					conString["password"] = pass.Trim();
					// A connection timeout of 0 sets no time limit on the connection attempt.
					conString["connection timeout"] = 0;

					cCon = new CubeSqlConnection(conString.ConnectionString);

					cCon.Open();
					int er = CubeSQL.Errcode(cCon.SqlDB);
					// Error code 10061 from CubeSQL.Errcode clears isServerWorking, which skips
					// the ghost-connection cleanup.
					if (er == 10061)
					{
						isServerWorking = false;
					}

					if (isServerWorking)
					{
						KillGhostConnections(cCon);
					}
				}
				catch (Exception ex)
				{
					Utils.LogWrite(LogEventType.Error, "CheckServerWorkAndKillConnections: "+ex.Message);
				}
			}
			return retVal;
		}

		/// <summary>
		/// Lists the server's databases and returns true only when exactly one of them is named
		/// like settings.strDatabase without its "(S)" prefix. Failures are logged and give false.
		/// </summary>
		public bool CheckServerDbExist(string IP, string user, string pass)
		{
			bool isRes = false;

			DateTime now = DateTime.Now;
			now = now.Date;
			TimeSpan span = now.Subtract(Convert.ToDateTime(settings.CheckDate).Date);

			if (settings.isValidKey == -1)
			{
				try
				{
					SqlConnectionStringBuilder conString = new SqlConnectionStringBuilder();
					conString["server"] = IP.Trim();
					conString["user id"] = user.Trim();
					conString["password"] = pass.Trim();
					conString["connection timeout"] = 0;

					cCon = new CubeSqlConnection(conString.ConnectionString);

					CubeSqlCommand select = new CubeSqlCommand("SHOW DATABASES;", cCon);
					CubeSqlAdapter adapter = new CubeSqlAdapter(select);

					DataTable dt = new DataTable();
					if (cCon.State != ConnectionState.Open)
					{
						cCon.Open();
					}

					// The splash window is closed before the possibly slow fill, but only on the
					// path where no search has run yet.
					if (!bSearched)
					{
						splash.Close();
					}
					// The connection is closed right after the fill, so cCon is left closed when
					// this method returns.
					adapter.Fill(ref dt);
					cCon.Close();

					if (dt.Rows.Count != 0)
					{
						DataRow[] foundRows;
						// Single quotes are doubled for the DataTable.Select filter. Example:
						// "(S)Bob's" becomes databasename='Bob''s'. An empty result table leaves
						// isRes false.
						foundRows = dt.Select("databasename='" + settings.strDatabase.Replace("(S)","").Replace("'", "''") + "'");
						if (foundRows.Length == 1)
						{
							isRes = true;
						}
						else
						{
							isRes = false;
						}
					}
				}
				catch (Exception ex)
				{
					Utils.LogWrite(LogEventType.Error, ex.Message);
					isRes = false;
				}
			}
			return isRes;
		}

		/// <summary>
		/// Local databases always pass. For a server database, one privilege row must grant the
		/// requested privilege or ADMIN, on this database or on "*".
		/// </summary>
		public bool ChkPrevileges(string previleges, DatabaseController dbcNew, bool showAlert = true)
		{
			bool isPriv = false;

			// Only server databases are queried; SQLite files get isPriv true in the else branch
			// without opening dbcNew.
			if (settings.strDatabase.StartsWith("(S)"))
			{
				if (dbcNew.Open())
				{
					try
					{
						CubeSqlCommand select = new CubeSqlCommand("SHOW MY PRIVILEGES;", (CubeSqlConnection)dbcNew.dbConnection);
						CubeSqlAdapter adapter = new CubeSqlAdapter(select);

						DataTable dt = new DataTable();
						if (((CubeSqlConnection) dbcNew.dbConnection).State != ConnectionState.Open)
						{
							((CubeSqlConnection) dbcNew.dbConnection).Open();
						}
						adapter.Fill(ref dt);

						// An empty privilege list counts as full access, so isPriv is true when
						// the server returns no rows.
						if (dt.Rows.Count != 0)
						{
							for (int i = 0; i < dt.Rows.Count; i++)
							{
								// Column 0 holds the privilege and column 1 the database. Example:
								// checking "INSERT" on "(S)Music", the row ("ADMIN","*") passes
								// but the row ("INSERT","Other") does not.
								if ((Convert.ToString(dt.Rows[i][0]) == previleges) || (Convert.ToString(dt.Rows[i][0]) == "ADMIN"))
								{
									if ((Convert.ToString(dt.Rows[i][1]) == settings.strDatabase.Replace("(S)", "")) || (Convert.ToString(dt.Rows[i][1]) == "*"))
									{
										isPriv = true;
										break;
									}
								}
							}
						}
						else
						{
							// Empty privilege table: access is granted.
							isPriv = true;
						}
					}
					catch (Exception ex)
					{
						// A connection-limit error gets its own message; any other query error
						// returns false silently. Both skip the privilege alert further down.
						if (ex.Message.Contains("maximum number of allowed connections"))
						{
							ShowMessage(LogEventType.Error, "Maximum cubeSQL Server Connections Reached! Please try again later!", null, null);
						}

						return false;
					}
				}
				else
				{
					return false;
				}
			}
			else
			{
				isPriv = true;
			}

			// Reached only when the privilege query ran or the database is local; failed opens and
			// query errors have already returned false.
			if (isPriv)
			{
				return true;
			}
			else
			{
				if (showAlert)
				{
					_SoundPlayer.Pause();
					ShowMessage(LogEventType.Error, "Your ElveZo Server user account doesn't have sufficient server database privileges for this operation!!", null, null);
				}
				return false;
			}
		}

		private void txtServerIP_GotFocus(object sender, RoutedEventArgs e)
		{
		}

		private void txtServerUser_GotFocus(object sender, RoutedEventArgs e)
		{
			txtServerUser.SelectAll();
		}

		private void txtServerPassword_GotFocus(object sender, RoutedEventArgs e)
		{
			txtServerPassword.SelectAll();
		}

		/// <summary>
		/// Enter in the password box connects: the server's licence key is checked and, only when it
		/// passes, the server settings are saved with the server on and the server's databases are listed.
		/// </summary>
		private void txtServerPassword_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Enter)
				return;
			// The typed server details are copied into settings before the licence check, so they
			// stay in settings even when the check fails.
			settings.strServerIP = txtServerIP.Text;
			settings.strServerUser = txtServerUser.Text;
			settings.strServerPass = txtServerPassword.Password;
			if (matchLicenseCSQL(settings.strServerIP, settings.strServerUser, settings.strServerPass, settings.severKey))
			{
				settings.EnableServerDB = 1;
				settings.SaveWindowSettings();
				ConnectAndBindDB((int)MessageFlag.Success, settings.strServerIP, settings.strServerUser, settings.strServerPass, false);
			}
		}

		/// <summary>
		/// Runs after DoWork. It reads OpenResults.code: below 0 for a failed search or database
		/// open, 0 for no audio found, otherwise the number imported, with total as the number
		/// tried.
		/// </summary>
		public void OpenWorker_ImportSoundFilesCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Without INSERT privilege nothing below runs, so the import grid and OpenWorker are
			// left as they are.
			if (ChkPrevileges("INSERT", dbc))
			{
				grdImport.Visibility = Visibility.Hidden;
				this.Focus();
				OpenWorker = null;
				try
				{
					// When DoWork set e.Cancel, reading e.Result throws InvalidOperationException.
					// That exception lands in the catch at the end and shows "Importing
					// Cancelled!".
					if (e.Error != null)
					{
						ShowMessage(LogEventType.Error, "Error Importing", e.Error.ToString(), null);
						return;
					}

					// Example: code 12 and total 15 mean 12 of 15 files were imported.
					OpenResults results = (OpenResults)e.Result;
					int c = results.code, t = results.total;
					// Negative codes were already shown to the user from DoWork, so they end here
					// with no further message.
					if (c < 0)
						return;
					if (c == 0)
					{
						results.Dispose();
						ShowMessage(LogEventType.Information, "Importing", "No Audio files Found!",null);
						return;
					}

					string cTxt = "";
					// Any error list produces an HTML report in a temp file. Each error is also
					// written to the log, and the report is linked from the warning.
					if (results.errors.Count > 0)
					{
						// The temp file name gets an .html extension so the link opens it as a
						// page; AppendText creates the file if it does not exist.
						string htmlFile = System.IO.Path.ChangeExtension(Utils.GetTempFileName(), ".html");
						try
						{
							using (StreamWriter w = File.AppendText(htmlFile))
							{
								w.WriteLine("<html>\n<title><Elvezo importing errors></title>");
								w.WriteLine("<body text=#A9C7E0 bgcolor=162232>");
								foreach (string err in results.errors)
								{
									w.WriteLine(err);
									Utils.LogWrite(LogEventType.Error, "OpenWorker: " + err);
								}
								w.WriteLine("</body>");
								w.WriteLine("</html>");
								w.Close();
							}
						}
						catch {}

						// The link is built even when writing the report failed, since the catch
						// above swallows that failure.
						string cLink = $"See detailed report: <A HREF=\"file:/// {htmlFile}\">Import errors</A>";

						if (results.folder.Length > 0)
						{
							cTxt = c + " from " + t + " files\r\n\r\nFolder: " + results.folder;
							ShowMessage(LogEventType.Warning, "\r\nImporting Completed, but some errors occured...  8(", cTxt, cLink);
						}
						else
						{
							cTxt = c + " from " + t + " files";
							// Imports of more than 30 files get a dialog; smaller ones only get a
							// mark. The same threshold is used in every branch below.
							if (c > 30)
							{
								ShowMessage(LogEventType.Information, "\r\nSuccessfully Imported!!", cTxt, null);
							}
							else
							{
								SetMark("Import Successful!");
							}
						}
					}
					else
					{
						cTxt = c + " from " + t + " files\r\n\r\nFolder:" + results.folder;
						if (results.folder.Length > 0)
						{
							if (c > 30)
							{
								ShowMessage(LogEventType.Information, "\r\nSuccessfully Imported!!", cTxt, null);
							}
							else
							{
								SetMark("Import Successful!");
							}
						}
						else
						{
							cTxt = c + " from " + t + " files";
							if (c > 30)
							{
								ShowMessage(LogEventType.Information, "\r\nSuccessfully Imported ", cTxt, null);
							}
							else
							{
								SetMark("Import Successful!");
							}
						}
					}
					results.Dispose();

					Utils.LogWrite(LogEventType.Information, " Successfully Imported " + cTxt.Replace("\r\n", " "));
				}
				catch (Exception ex)
				{
					ShowError("Importing Cancelled!", ex.Message);
				}
			}
		}

		/// <summary>
		/// DoWork of the import worker. It asks for the target SQLite file and puts it at the front
		/// of the MRU list. It then collects audio files from e.Argument's ImportItems and imports
		/// them in one transaction, setting e.Result on every path that gets past the file dialog.
		/// </summary>
		public void OpenWorker_ImportSoundFiles(object sender, DoWorkEventArgs e)
		{
			HideAllMenus();
			Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
			string path = settings.strDatabase;
			// Only the first three characters are compared, to tell a server database from a file
			// path.
			string pre = path.Substring(0, 3);
			if (pre != "(S)")
			{
				// The folder is everything before the last backslash. Example: "C:\Sounds\lib.db"
				// gives i = 9 and folder "C:\Sounds".
				int i = settings.strDatabase.LastIndexOf('\\');
				int n = settings.strDatabase.Length;
				string folder = settings.strDatabase.Remove(i, (n - i));
				dlg.InitialDirectory = folder;
			}
			dlg.Filter = "Database files (*.db)|*.db|All files (*.*)|*.*";
			dlg.FilterIndex = 1;
			dlg.RestoreDirectory = true;
			dlg.Title = "Select a Version 5.x Compatible SQLite Database File";
			var result = dlg.ShowDialog();
			if (result == true)
			{
				DatabaseController dbcNew = new DatabaseController();
				try
				{
					string cCon = string.Format("Data Source={0}; Version=3; New=False; FailIfMissing=True", dlg.FileName);
					if (! dbcNew.Open())
						ShowMessage(LogEventType.Error, "Couldn't connect to database", dlg.FileName, "Wrong format or file locked");
					// m is the MRU index of the chosen file, compared case-insensitively; it stays
					// -1 when the file is new.
					int m = -1;
					for (int i=0;i<settings.MRUDatabases.Count; i++) {
						if (settings.MRUDatabases[i].Path.ToLower().CompareTo (dlg.FileName.ToLower ()) == 0) {
							m = i;
							break;
						}
					}
					settings.strDatabase = dlg.FileName;

					if (m < 0) {
						cmbDBHotSwapItem item = new cmbDBHotSwapItem ();
						item.Name = Path.GetFileName (settings.strDatabase);
						item.Path = settings.strDatabase;
						// With a full list, each entry moves down one place, the last one is
						// dropped and the new file takes index 0. m stays -1, so the selection
						// below falls to 0, which is the new file.
						if (settings.MRUDatabases.Count >= settings.MRU_DB_COUNT) {
							for (int i=settings.MRUDatabases.Count-1; i>0; i--) {
								settings.MRUDatabases [i] = settings.MRUDatabases [i - 1];
							}
							settings.MRUDatabases [0] = item;
						} else {
							settings.MRUDatabases.Add (item);
							m = settings.MRUDatabases.Count - 1;
						}
					}
					isRecallHotswapChanged = false;
					// Items.Refresh follows the selection so the combo shows the entries that were
					// shifted or added.
					cmbDBHotSwap.SelectedIndex = m >= 0 ? m : 0;
					isRecallHotswapChanged = true;

					cmbDBHotSwap.Items.Refresh();
					lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
					lblDBHotSwap.ToolTip = settings.strDatabase;
					lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
					lblDBLocation.ToolTip = settings.strDatabase;
				}
				catch (Exception ex)
				{
					ShowError("OpenDatabase", ex.Message);
				}

				// e.Argument must be the OpenResults that the completed handler will read;
				// ImportItems holds folders and single files.
				OpenResults results = (OpenResults) e.Argument;
				UpdateImportLabelDelegate UpdateImportLabel = SetImportLabel;

				// Label updates go through the dispatcher because this code runs on the worker
				// thread.
				lblImport.Dispatcher.BeginInvoke(DispatcherPriority.Normal, UpdateImportLabel, "Scanning Folders:");
				OpenWorker.ReportProgress(0);
				StringCollection list = new StringCollection();
				String[] f = {
					Environment.GetFolderPath(Environment.SpecialFolder.Personal),
					Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
					Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
					Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
					Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
				};

				// Folders are searched recursively through FindFiles. A file is kept when its
				// lowercased extension equals an entry of soundExtensions exactly, so those
				// entries must be lowercase and include the dot.
				foreach (string item in results.ImportItems)
				{
					if (Directory.Exists(item))
					{
						using (FindFiles search = new FindFiles(true))
						{
							search.SearchProgress = SearchDirHandler;
							try
							{
								if (! search.Search(item, "*.*"))
									continue;
								foreach (string file in search.Files)
								{
									string ext = Path.GetExtension(file).ToLower();

									// The first matching extension adds the file once and stops
									// the inner loop, so a file is never listed twice for one
									// folder.
									foreach (string certainext in soundExtensions)
									{
										if (certainext.CompareTo(ext) == 0)
										{
											list.Add(file);
											break;
										}
									}
								}
							}
							catch (Exception ex)
							{
								ShowMessage(LogEventType.Error, "FindFiles.Search", item, ex.Message);
								results.code = -2;
								results.errors.Add("FindFiles.Search: " + item + "):\n" + ex.Message);
								e.Result = results;
								return;
							}
						}
					}
					else if (File.Exists(item))
					{
						// Names starting with "." are skipped only for items given directly; files
						// found by the folder search are not checked this way.
						if (!Path.GetFileName(item).StartsWith("."))
						{
							string ext = Path.GetExtension(item).ToLower();
							foreach (string certainext in soundExtensions)
							{
								if (certainext.CompareTo(ext) == 0)
								{
									list.Add(item);
									break;
								}
							}
						}
					}
				}
				// ImportItems is emptied once scanning ends, so the same OpenResults can be reused
				// for another import.
				results.ImportItems.Clear();
				VisibleImportGridDelegate VisibilityImportGridHandler = VisibilityImportGrid;
				grdImport.Dispatcher.Invoke(DispatcherPriority.Normal, VisibilityImportGridHandler, true);

				OpenWorker.ReportProgress(0);
				// Code 0 tells the completed handler to show "No Audio files Found!".
				if (list.Count == 0)
				{
					results.code = 0;
					results.errors.Add("FindFiles.Search: not found sound files");
					e.Result = results;
					return;
				}
				int c = 0, ok = 0;
				lblImport.Dispatcher.BeginInvoke(DispatcherPriority.Normal, UpdateImportLabel, "Importing:");
				// The import uses its own controller, opened separately from dbcNew above. Failure
				// gives code -3.
				DatabaseController dbcImport = new DatabaseController();
				if (!dbcImport.Open())
				{
					list.Clear();
					ShowMessage(LogEventType.Error, "Couldn't connect to database", settings.strDatabase, "Wrong format or file locked");
					results.code = -3;
					results.errors.Add("Couldn't connect to database " + settings.strDatabase + ": Wrong format or file locked");
					e.Result = results;
					return;
				}
				string cImportingFolder = "";
				// One transaction covers every file. It is committed even after a cancel, so files
				// imported before the cancel are kept.
				DbTransaction tr = dbcImport.dbConnection.BeginTransaction();
				foreach (string item in list)
				{
					// Cancellation is checked before each file; the remaining files are not
					// imported and total counts only the ones tried.
					if (OpenWorker.CancellationPending)
					{
						e.Cancel = true;
						results.errors.Add("User cancel import");
						break;
					}
					bool b = false;
					try
					{
						// The label shows the file's parent folder. Example:
						// "C:\Sounds\Rain\a.wav" gives fName "Rain".
						string dName = Path.GetDirectoryName(item);
						string[] fArr = dName.Split(new char[] {'\\'});
						string fName = fArr.Length > 1 ? fArr[fArr.Length - 1] : "";
						if (cImportingFolder.Length > 0)
						{
							if (cImportingFolder.ToLower().CompareTo(fName.ToLower()) != 0)
							{
								cImportingFolder = "Importing - " + fName;
								lblImport.Dispatcher.BeginInvoke(DispatcherPriority.Normal, UpdateImportLabel, Utils.TruncatePath(Path.GetFileName(cImportingFolder), 40));
							}
						}
						else
						{
							cImportingFolder = "Importing - " + fName;
							lblImport.Dispatcher.BeginInvoke(DispatcherPriority.Normal, UpdateImportLabel, Utils.TruncatePath(Path.GetFileName(cImportingFolder), 40));
						}
						
						// A false result or an exception only logs the file and moves on; ok
						// counts successes only.
						b = ImportSoundFile(item, results.errors, settings.IgnoreInjectorPlaybackRegions, tr);
						if (!b)
						{
							Utils.LogWrite(LogEventType.Information, $"Failed to import {item}");
						}
						else
						{
							ok++;
						}
					}
					catch (Exception ex)
					{
						Utils.LogWrite(LogEventType.Information, ex.Message + " " + item);
					}

					// Progress is taken before c is incremented. Example: with 4 files, the first
					// reports round(100·1/4) = 25 and the last reports 100.
					OpenWorker.ReportProgress((int)Math.Round(100d * (c + 1) / list.Count));
					c++;
				}
				
				tr.Commit();
				tr.Dispose();
				list.Clear();
				// code becomes the number imported, so an import in which every file failed
				// returns 0 and reads as "No Audio files Found!".
				results.code = ok;
				results.total = c;				
			 	e.Result = results;				
			}
		}

		private void btnWelcome_Clk(object sender, RoutedEventArgs e)
		{
			try
			{
				Storyboard storyboard = (Storyboard) FindResource("BHHideWelcome");
				BeginStoryboard(storyboard);
			}
			catch {}
		}

		private void chkWelcome_Checked(object sender, RoutedEventArgs e)
		{
			settings.firstRun = 0;
			settings.SaveSettings(dataGridResults, dgdDetails, dgdBrowser);
		}

		/// <summary>
		/// When the plugin DLL is missing, the user is told to rerun the installer; when it is
		/// present, a web page opens in the default browser.
		/// </summary>
		private void checkSKI()
		{
			try
			{
				// The path has no drive letter, so it is resolved against the root of the current
				// drive.
				string cPath = @"\Program Files\Common Files\Steinberg\Shared Components\elvezoSKIx64.dll";
				if (!System.IO.File.Exists(cPath))
				{
					ShowMessage(LogEventType.Warning, "Nuendo/Cubase SKI Plugin NOT Installed!", "Run the Full Installer and choose the SKI option to fix the missing SKI plugin", null);
				}
				else
				{
					Process.Start("https://vendor.example/plugins/");
				}
			}
			catch { }
		}

		/// <summary>
		/// Looks for the plugin DLL under the install folder named in both the 64-bit and 32-bit
		/// registry views, then reports one of three outcomes.
		/// </summary>
		private void checkRPI()
		{
			string cPath1 = "";
			string cPath2 = "";

			RegistryKey subkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\REAPER");
			if (subkey != null)
			{
				// GetValue(null) reads the key's default value. A missing key leaves the path "",
				// and File.Exists("") is false.
				cPath1 = subkey.GetValue(null) + @"\Plugins\reaper_elvezoRPI.dll";
			}

			RegistryKey subkey2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\REAPER");
			if (subkey2 != null)
			{
				cPath2 = subkey2.GetValue(null) + @"\Plugins\reaper_elvezoRPI.dll";
			}

			try
			{
				// Neither path exists: the warning shows cPath1, which is "" when the 64-bit key
				// is absent.
				if (!File.Exists(cPath1) && !File.Exists(cPath2))
				{
					ShowMessage(LogEventType.Warning, "REAPER RPI Plugin NOT Installed!",
						"Run the Full Installer and choose the RPI option to fix the missing plugin that goes in the below path.\r\n\r\n" + cPath1, null);
				}
				else
				{
					// Only the path from the 64-bit key exists: the message says 64 bit. Any other
					// case with at least one file present gets the general message.
					if (File.Exists(cPath1) && !File.Exists(cPath2))
					{
						ShowMessage(LogEventType.Information, "REAPER RPI 64 bit Plugin Found!",
							"The RPI plugin looks to be installed fine.  Soon we will have the abilty to check if the plugin version is current.\r\nJust install the latest Full-Installer to make sure of it till then.  8)", null);
					}
					else
					{
						ShowMessage(LogEventType.Information, "REAPER RPI Plugin Found!",
							"The RPI plugin looks to be installed fine.  Soon we will have the abilty to check if the plugin version is current.\r\nJust install the latest Full-Installer to make sure of it till then.  8)", null);
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Returns the ExtensionBundleVersion from the extension's manifest.xml, or "" when the
		/// extension is not installed. The value is cached in sPProExtensionVersion, where "" means
		/// not read yet.
		/// </summary>
		private string ReadPProExtensionVerion()
		{
			// A cached non-empty value is returned without touching the disk again.
			if (sPProExtensionVersion != string.Empty)
			{
				return sPProExtensionVersion;
			}

			if (! ExistPProExtensionVersion())
			{
				return "";
			}

			string programFiles = System.Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%");
			string extensionPath = System.IO.Path.Combine(programFiles, "Common Files", "Adobe", "CEP", "extensions", "com.elvezo.elvezoPPro");
			string MenifestPath = System.IO.Path.Combine(extensionPath, "CSXS", "manifest.xml");
			string indexHtmlPath = System.IO.Path.Combine(extensionPath, "index.html");
			// The folder, manifest and index.html are checked again here, the same test as
			// ExistPProExtensionVersion.
			if (System.IO.Directory.Exists(extensionPath)
			    && System.IO.File.Exists(MenifestPath) && System.IO.File.Exists(indexHtmlPath))
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(MenifestPath);
				XmlNodeList list = doc.GetElementsByTagName("ExtensionManifest");
				if (list != null && list.Count > 0)
				{
					XmlNode node = list[0];
					XmlAttribute attr = node.Attributes["ExtensionBundleVersion"];
					sPProExtensionVersion = attr.Value;
					return attr.Value;
				}
			}
			return "";
		}

		/// <summary>
		/// Requires at least three dot-separated parts and concatenates the first two as text
		/// before converting. Example: "20.21.0" gives 2021 and passes; "2.0.1" gives 20 and fails.
		/// A non-numeric part makes Convert.ToInt32 throw FormatException.
		/// </summary>
		private bool ComparePProExtensionVersion(string version)
		{
			string[] ver = version.Split(new char[]{'.'});
			if (ver.Length >= 3)
			{
				int ver_num = Convert.ToInt32(ver[0] + ver[1]);
				if (ver_num >= 2021)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Counts the extension as installed only when the folder, CSXS\manifest.xml and index.html
		/// are all present.
		/// </summary>
		private bool ExistPProExtensionVersion()
		{
			string programFiles = System.Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%");
			string extensionPath = System.IO.Path.Combine(programFiles, "Common Files", "Adobe", "CEP", "extensions", "com.elvezo.elvezoPPro");
			string MenifestPath = System.IO.Path.Combine(extensionPath, "CSXS", "manifest.xml");
			string indexHtmlPath = System.IO.Path.Combine(extensionPath, "index.html");
			if (System.IO.Directory.Exists(extensionPath)
			    && System.IO.File.Exists(MenifestPath) && System.IO.File.Exists(indexHtmlPath))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// When the extension is missing, opens its store page after a notice. When it is present,
		/// shows the installed version and opens the page only if the user answers Yes. Exceptions
		/// are swallowed.
		/// </summary>
		private void installPPro()
		{
			try
			{
				string exchangeUrl = "https://exchange.adobe.com/creativecloud.details.102974.html";
				if (! ExistPProExtensionVersion())
				{
					ShowMessage(LogEventType.Warning, "We will now install the PPro Extension",
						"Restart Adobe Premiere once this is complete and you’ll see the ElveZo Panel appear in the menu 'Window/Extensions' inside PPro", null);
					Process.Start(exchangeUrl);

					return;
				}

				// The version may be "" if the manifest has no ExtensionManifest element.
				string version = ReadPProExtensionVerion();
				var nRes = ShowQuestion($"\r\nThe PPro Panel (Version {version}) is currently installed on your system.", "Do you want go to the Adobe Exchange to see if a newer version is available?");
				if (nRes == TaskDialogResult.Yes)
				{
					Process.Start(exchangeUrl);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Sends an empty POST carrying the given headers to a local HTTP endpoint and returns the
		/// response body. On any failure it returns the exception message instead, so callers get
		/// text back in either case.
		/// </summary>
		private string sendCmdToPPro(WebHeaderCollection headers)
		{
			string res = "";

			try
			{
				HttpWebRequest req = (HttpWebRequest) WebRequest.Create("http://127.0.0.1:8007/");
				req.Method = "POST";
				string postData = "";
				byte[] postBytes = Encoding.UTF8.GetBytes(postData);
				// The command is carried entirely in the headers; the body is zero bytes, and
				// ContentLength is set to match before the stream is written.
				req.Headers = headers;
				req.KeepAlive = false;
				req.ContentLength = postBytes.Length;
				Stream stream = req.GetRequestStream();
				stream.Write(postBytes, 0, postBytes.Length);
				stream.Close();

				HttpWebResponse response = (HttpWebResponse) req.GetResponse();
				Console.WriteLine(response.StatusDescription);
				stream = response.GetResponseStream();
				StreamReader reader = new StreamReader(stream);
				res = reader.ReadToEnd();
				reader.Close();
				stream.Close();
				response.Close();
			}
			catch (Exception ex)
			{
				// The exception text is returned in the same way as a normal reply.
				return ex.Message;
			}

			return res;
		}

		private void lblTransferPath_Drop(object sender, DragEventArgs e)
		{
			setPathFromDrop(e);
		}

		private void dataGridResults_Sorting(object sender, DataGridSortingEventArgs e)
		{
		}

		/// <summary>
		/// Only the setting is changed here; nothing is saved or refreshed in this handler.
		/// </summary>
		private void mnuHideIndexes_Checked(object sender, RoutedEventArgs e)
		{
			settings.hideRecordsWithIndexGt1 = true;
		}

		private void mnuHideIndexes_Unchecked(object sender, RoutedEventArgs e)
		{
			settings.hideRecordsWithIndexGt1 = false;
		}

		/// <summary>
		/// Ticked, the next connection works on an in-memory copy of the database file (changes
		/// are not written back); unticked, on the file itself.
		/// </summary>
		private void mnuRAM_DB_Click(object sender, RoutedEventArgs e)
		{
			// The menu tick is inverted because the setting stores the disabled state.
			settings.IsDisableInMemoryDB = !mnuRAM_DB.IsChecked;
			settings.SaveWindowSettings();
		}

		private void chkBackupDatabaseEnable_Click(object sender, RoutedEventArgs e)
		{
			// Stored as 1 or 0, not as a bool.
			settings.EnableBackupDB = chkBackupDatabaseEnable.IsChecked == true ? 1 : 0;
		}

		/// <summary>
		/// Item i backs up every 2i+3 days, the inverse of the index set at startup.
		/// </summary>
		private void cmbSelBackupDay_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Example: index 0 gives 3 days and index 2 gives 7. A cleared selection (-1) leaves
			// the setting unchanged.
			if (cmbSelBackupDay.SelectedIndex >= 0)
				settings.nBackupDay = (cmbSelBackupDay.SelectedIndex + 1) * 2 + 1;
		}

		private void chkIgnoreKeycommands_Checked(object sender, RoutedEventArgs e)
		{
			bPreventOperation = false;
		}

		private void mnuRenameCurrentDatabase_Click(object sender, RoutedEventArgs e)
		{
			HideAllMenus();
			_SoundPlayer.Pause ();
			if (settings.strDatabase.StartsWith("(S)"))
			{
				WindowRenameDB win = new WindowRenameDB(this, false);
				win.ShowDialog();
			}
			else
			{
				WindowRenameDB win = new WindowRenameDB(this, true);
				win.ShowDialog();
			}
		}

		/// <summary>
		/// Chooses a plugin check from the process name of the target application, which
		/// RegionSpotting returns.
		/// </summary>
		private void lblSKI_MouseDown(object sender, MouseButtonEventArgs e)
		{
			TargetApp targetApp = RegionSpotting();
			// Process names are lowercased first; this test is a substring match, while the next
			// one needs the whole name to match.
			if (targetApp.sTargetAppProc.ToLower().Contains("cubase") || targetApp.sTargetAppProc.ToLower().Contains("nuendo"))
			{
				checkSKI();
			}
			else if (targetApp.sTargetAppProc.ToLower().CompareTo("reaper") == 0)
			{
				checkRPI();
			}
			
			// This check is separate from the if/else above, so it runs whatever the earlier match
			// was.
			if (targetApp.sTargetAppProc.ToLower().CompareTo("adobe premiere pro") == 0)
			{
				Process[] processes = Process.GetProcessesByName(targetApp.sTargetAppProc);
				installPPro();
			}
		}

		private void mnuTrimFileDestructively_Click(object sender, RoutedEventArgs e)
		{
			HideAllMenus();
			TrimDestructively();
		}

		private void mnuDeleteSelectedRegion_Click(object sender, RoutedEventArgs e)
		{
			HideAllMenus();
			// Writes the file without the selected region over the source.
			TrimDestructively(true);
		}

		private void mnuSetTransferPath_Click(object sender, RoutedEventArgs e)
		{
			SetTransferPath();
		}

		private void mnuSetWaveEditor1_Click(object sender, RoutedEventArgs e)
		{
			HideAllMenus();
			SetWaveEditor(1);
		}

		private void mnuSetWaveEditor2_Click(object sender, RoutedEventArgs e)
		{
			HideAllMenus();
			SetWaveEditor(2);
		}

		#region Destructive edits and tools

		/// <summary>
		/// Ctrl+Shift+T with a range: the file keeps only the selected range; with deleteRegion
		/// (Delete Selected Region, Delete) the file keeps everything but the range. WAV/BWF are
		/// replaced in place; other formats get a WAV beside them.
		/// </summary>
		private void TrimDestructively(bool deleteRegion = false)
		{
			// Requires exactly one selected row, a visible yellow range marker, and a range end
			// greater than its start.
			HideAllMenus();
			if (!isSingleSelected() || mrkInYellow.Visibility != Visibility.Visible || _rangeEnd <= _rangeStart)
			{
				SetMark("Select a Region to Trim!");
				SystemSounds.Beep.Play();
				return;
			}
			SelectedRow row = GetFileInfo();
			string original = row.sFullPath;
			if (!File.Exists(original))
			{
				SetMark("File Missing!");
				return;
			}
			// Playback is stopped and the audio engine released before the lock test, so a handle
			// held by playback is let go first.
			_SoundPlayer.Stop();
			_SoundPlayer.KillBASS();
			if (IsFileLocked(original))
			{
				SetMark("File is Locked!");
				return;
			}

			// The helper writes a temp file; an empty path or a missing file means it failed, and
			// the source is left untouched.
			string temp = deleteRegion ? CreateFileWithoutRegion(row, _rangeStart, _rangeEnd) : CreateFileFromRegion(row, _rangeStart, _rangeEnd);
			if (temp.Length == 0 || !File.Exists(temp))
			{
				SetMark("Trim Failed!");
				SystemSounds.Beep.Play();
				return;
			}
			string ext = Path.GetExtension(original).ToLower();
			// Example: "take.mp3" is written as "take.wav", or as "take_1.wav" if that name is
			// taken; the mp3 itself stays.
			string target = ext == ".wav" || ext == ".bwf" ? original : CreateUniqueFilename(Path.ChangeExtension(original, ".wav"));
			// The copy overwrites the target, which replaces the source in place for WAV and BWF
			// files. The temp file is removed afterwards.
			File.Copy(temp, target, true);
			File.Delete(temp);
			HideMarkers();
			WaveformRedraw();
			ShowInfoStripMessage(deleteRegion ? "Region Deleted!" : "File Trimmed!");
		}

		/// <summary>
		/// The path itself when free, else with _1, _2, … before the extension.
		/// </summary>
		public string CreateUniqueFilename(string path)
		{
			// Tries numbers upward until one is free. Example: with "a.wav" and "a_1.wav" both
			// present, "a_2.wav" is returned.
			if (!File.Exists(path))
				return path;
			string folder = Path.GetDirectoryName(path);
			string name = Path.GetFileNameWithoutExtension(path);
			string ext = Path.GetExtension(path);
			// No upper bound: the loop ends only when a free name is found.
			for (int i = 1; ; i++)
			{
				string candidate = Path.Combine(folder, name + "_" + i + ext);
				if (!File.Exists(candidate))
					return candidate;
			}
		}

		/// <summary>
		/// W / Ctrl+W: opens the current sound in wave editor 1 or 2 (asks for it when unset).
		/// </summary>
		private void OpenInWaveEditor(int editor)
		{
			// The free edition stops here, before any editor path is read or asked for.
			if (IsFreeEdition)
			{
				SetMark("Wave Editors are disabled in the Free Version!");
				return;
			}
			string exe = editor == 1 ? settings.strWaveEditor1 : settings.strWaveEditor2;
			// A missing or deleted program path prompts for a new one. If the user cancels,
			// nothing is opened.
			if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
			{
				SetWaveEditor(editor);
				exe = editor == 1 ? settings.strWaveEditor1 : settings.strWaveEditor2;
				// The second check also covers the free edition, since SetWaveEditor returns there
				// without setting a path.
				if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
					return;
			}
			SelectedRow row = GetFileInfo();
			if (row == null || !File.Exists(row.sFullPath))
			{
				SetMark("File Missing!");
				SystemSounds.Beep.Play();
				return;
			}
			_SoundPlayer.Pause();
			// The path is quoted so that spaces in it reach the editor as a single argument.
			Process.Start(exe, "\"" + row.sFullPath + "\"");
		}

		/// <summary>
		/// Asks for the program of wave editor 1 or 2.
		/// </summary>
		private void SetWaveEditor(int editor)
		{
			// The free edition cannot set editors, and OpenInWaveEditor relies on that to stop.
			if (IsFreeEdition)
			{
				SetMark("Wave Editors are disabled in the Free Version!");
				return;
			}
			var dlg = new OpenFileDialog();
			dlg.Filter = "Programs (*.exe)|*.exe";
			dlg.Title = "Select Wave Editor " + editor;
			if (dlg.ShowDialog() != true)
				return;
			// Editor 1 updates lblWaveEditor3 and editor 2 updates lblWaveEditor4. The path goes
			// into settings but is not saved in this method.
			if (editor == 1)
			{
				settings.strWaveEditor1 = dlg.FileName;
				lblWaveEditor3.Content = Path.GetFileName(dlg.FileName);
			}
			else
			{
				settings.strWaveEditor2 = dlg.FileName;
				lblWaveEditor4.Content = Path.GetFileName(dlg.FileName);
			}
			SetMark("Wave Editor " + editor + " Set!");
		}

		#endregion

	}
}
