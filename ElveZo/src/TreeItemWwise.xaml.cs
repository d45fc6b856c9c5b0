/*
 * Backs one node of a WPF tree that holds folders and sound files, and carries the tree's editing,
 * serialisation and export logic. Folder nodes gain children through addNewNode, whose names are
 * made unique among siblings by getNewName and createNewName, and any node can remove itself.
 * BuildNodes fills a subtree from a directory on disk. BuildXML walks a subtree depth-first, and
 * CreateXMLForNode wraps the result in a Libs element and indents it with PrintXML; BuildFolders
 * mirrors the same subtree as directories and either copies files or queues them in
 * listToTransfer. Edits raise the static WindowMain.isLibUpdated or isWwiseUpdated flags, and
 * selecting a sound node passes it to the main window through WindowMain.self.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using Sid.Windows.Controls;

namespace ElveZo
{
	public partial class TreeItemWwise
	{
		public string innerXML = "";
		/// <summary>
		/// When false on a child of a plain root item, BuildXML takes this node's XML from
		/// libraryDefault.lib instead of walking its children.
		/// </summary>
		public bool isContentLoaded = true;
		/// <summary>
		/// Full file path of a sound-file node; duplicate checks compare it case-insensitively, and
		/// BuildXML and BuildFolders read it.
		/// </summary>
		public string path = "";
		/// <summary>
		/// Built in each instance's initializer from WindowMain.self, so the main window must exist
		/// before any item is constructed.
		/// </summary>
		public string pathOfWwise = string.Format("{0}\\{1}", WindowMain.self.GetMyDocPath(), "WwiseObjects.lib");

		/// <summary>
		/// Shared by all items: the next mouse move over any item turns AllowDrop back on for each
		/// listed item and empties the list.
		/// </summary>
		public static List<TreeItemWwise> allowDrop;
		private bool bControlFocus;
		/// <summary>
		/// BuildFolders sets this after it handles the node, and BuildXML writes it out as an
		/// attribute; later non-isAllNew exports skip sound nodes that already have it.
		/// </summary>
		public bool Exported;
		public bool isLibFilebig;
		public bool isSoundFile;
		/// <summary>
		/// BuildFolders adds one SelectedRow per sound file to this list when isTransferOptions is
		/// true, so it must be assigned before such a call.
		/// </summary>
		private List<SelectedRow> listToTransfer;

		public TreeItemWwise()
		{
			InitializeComponent();
		}

		private void btnTreeMouseUp_Delete(object sender, MouseButtonEventArgs e)
		{
			// Only items with imgWorkunit visible ask for confirmation; any other item is removed
			// at once.
			var bOK = true;

			if (imgWorkunit.Visibility == Visibility.Visible)
			{
				var result = WindowMain.ShowQuestion("Are you sure you want to remove the Wwise object named '" + label.Content + "' ?",
					"No Files will be harmed in the process...");
				
				if (result == TaskDialogResult.Yes)
					bOK = true;
				else
					bOK = false;
			}

			if (bOK)
			{
				// The count is read before removal, so a count of one means this item is the last
				// child and the parent's expander has nothing left to show.
				if (Parent is TreeItemWwise)
				{
					// Is my parent a tree item with one item in it
					// (you know the item being deleted)
					if (((TreeItemWwise) Parent).Items.Count == 1)
						((TreeItemWwise) Parent).Expander.Visibility = Visibility.Collapsed;
				}

				((TreeViewItem) Parent).Items.Remove(this);
				// Flag something has changed...
				WindowMain.isWwiseUpdated = true;
			}
		}

		/// <summary>
		/// Adds or increments a numeric suffix after the last hyphen: "Kick" gives "Kick-1" and
		/// "Kick-4" gives "Kick-5". "a-+5" fails the digit test and gives "a-+5-1", and "Kick-" has
		/// an empty suffix and gives "Kick--1".
		/// </summary>
		public string createNewName(string oldName)
		{
			var newName = oldName;
			if (oldName.Contains("-"))
			{
				var numericBit = oldName.Substring(oldName.LastIndexOf("-")).Replace("-", "");
				if (numericBit.Length > 0 && oldName.LastIndexOf(numericBit) == oldName.Length - numericBit.Length)
				{
					int number;
					// A suffix too large for int fails TryParse, so "a-99999999999" becomes
					// "a-99999999999-1".
					if (char.IsDigit(numericBit, 0) && int.TryParse(numericBit, out number))
					{
						// Cuts the digits and their hyphen before appending the incremented
						// number, so "x-1-2" becomes "x-1-3" and not "x-1-2-3".
						oldName = oldName.Substring(0, oldName.Length - numericBit.Length - 1);
						newName = oldName + "-" + (number + 1);
					}
					else
					{
						newName = oldName + "-1";
					}
				}
				else
				{
					newName = oldName + "-1";
				}
			}
			else
			{
				newName = oldName + "-1";
			}

			return newName;
		}

		public void addNewNode(string newNodeName, bool addlib)
		{
			// Names that are empty or only whitespace add nothing and leave the update flag
			// unchanged.
			if (newNodeName.Trim().Length > 0)
			{
				// Makes the name unique among this item's current children, case-insensitively,
				// before the child is created.
				newNodeName = getNewName(newNodeName, this, null);

				var newChild = new TreeItemWwise();
				newChild.label.Content = newNodeName;
				newChild.imgWorkunit.Visibility = Visibility.Hidden;
				newChild.innerXML = "";
				newChild.isSoundFile = false;
				// Inserting at index 0 puts the new folder at the top of the list, not after
				// existing children.
				Items.Insert(0, newChild);

				WindowMain.isLibUpdated = true;
			}
		}

		private void TreeViewItem_GotFocus(object sender, RoutedEventArgs e)
		{
			// Sound-file items become selected on focus, which raises TreeViewItem_Selected and
			// the preview; folders are deselected again when focus leaves.
			if (isSoundFile)
				IsSelected = true;
		}

		private void TreeViewItem_LostFocus(object sender, RoutedEventArgs e)
		{
			if (!isSoundFile) IsSelected = false;

			Bd.BorderBrush = Brushes.Transparent;
		}

		private void TreeViewItem_MouseEnter(object sender, MouseEventArgs e)
		{
		}

		private void TreeViewItem_MouseLeave(object sender, MouseEventArgs e)
		{
		}

		private void TreeViewItem_MouseMove(object sender, MouseEventArgs e)
		{
			if (allowDrop != null)
			{
				foreach (var allowed in allowDrop)
				{
					allowed.AllowDrop = true;
				}

				allowDrop.Clear();
			}
		}

		private void TreeViewItem_FocusableChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
		}

		/// <summary>
		/// XmlConvert.VerifyName throws for null, empty, or any string that is not a legal XML
		/// element name, so any exception here means false.
		/// </summary>
		public bool IsValidXmlString(string text)
		{
			try
			{
				XmlConvert.VerifyName(text);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Strips a folder name down to something usable as an element name. Example: "12.My
		/// Folder!" loses "12", then ".", then the space and "!", giving "MyFolder"; "-3abc" keeps
		/// its hyphen through the third step and then loses "-3" in the last, giving "abc". The
		/// result can be empty.
		/// </summary>
		public string CleanInput(string strIn)
		{
			// Replace invalid characters with empty strings.
			try
			{
				var strOut = System.Text.RegularExpressions.Regex.Replace(strIn, @"^\d+", "");
				strOut = System.Text.RegularExpressions.Regex.Replace(strOut, @"^\.+", "");
				strOut = System.Text.RegularExpressions.Regex.Replace(strOut, @"[^\w\.-]", "");
				return System.Text.RegularExpressions.Regex.Replace(strOut, @"^[\d\.-]+", "");
			}
			// If we timeout when replacing invalid characters, 
			// we should return Empty.
			catch (Exception)
			{
				// Null input also throws and ends up here, giving an empty string.
				return string.Empty;
			}
		}

		private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
		{
			// Both expander handlers flag the library as changed because the expanded state is
			// saved as the IsExpanded attribute in BuildXML.
			IsExpanded = true;
			WindowMain.isLibUpdated = true;
		}

		private void Expander_Unchecked(object sender, RoutedEventArgs e)
		{
			IsExpanded = false;
			WindowMain.isLibUpdated = true;
		}

		private void stackPanel_MouseEnter(object sender, MouseEventArgs e)
		{
			label.Foreground = Brushes.White;
			// Folders show add and delete on hover, but an item with imgWorkunit visible swaps
			// delete for the update button; sound files get only a translucent highlight (alpha 50
			// of 255).
			if (!isSoundFile)
			{
				btnTreeAdd.Visibility = Visibility.Visible;
				imgTreeDelete.Visibility = Visibility.Visible;
				if (imgWorkunit.Visibility == Visibility.Visible)
				{
					imgTreeDelete.Visibility = Visibility.Hidden;
					btnUpdate.Visibility = Visibility.Visible;
				}
			}
			else
			{
				Bd.Background = new SolidColorBrush(Color.FromArgb(50, 205, 193, 255));
			}
		}

		private void stackPanel_MouseLeave(object sender, MouseEventArgs e)
		{
			Bd.Background = Brushes.Transparent;
			// Undoes every hover change from stackPanel_MouseEnter whatever kind of item this is.
			label.Foreground = new SolidColorBrush(Color.FromArgb(255, 186, 200, 220));

			btnTreeAdd.Visibility = Visibility.Collapsed;
			imgTreeDelete.Visibility = Visibility.Collapsed;
			btnUpdate.Visibility = Visibility.Hidden;
		}

		private void stackPanel_GotFocus(object sender, RoutedEventArgs e)
		{
		}

		private void stackPanel_LostFocus(object sender, RoutedEventArgs e)
		{
		}

		public bool checkSoundFileExist(string path)
		{
			// Called on a sound file, the check runs over its siblings, so it can be used from
			// either a folder or one of its files.
			var parentNode = this;
			if (isSoundFile) parentNode = (TreeItemWwise) Parent;

			var alreadyExists = false;
			foreach (TreeItemWwise item in parentNode.Items)
			{
				if (item.isSoundFile && item.path.ToLower().Equals(path.ToLower()))
				{
					alreadyExists = true;
					break;
				}
			}

			return alreadyExists;
		}

		/// <summary>
		/// Looks only at this item's direct children and compares folder labels case-insensitively.
		/// </summary>
		public bool checkFolderExist(string name)
		{
			var alreadyExists = false;
			foreach (TreeItemWwise item in Items)
			{
				if (!item.isSoundFile && item.label.Content.ToString().ToLower().Equals(name.ToLower()))
				{
					alreadyExists = true;
					break;
				}
			}

			return alreadyExists;
		}

		/// <summary>
		/// Depth-first search for child anywhere below parent, recursing only into folders and
		/// stopping at the first match; a sound-file parent always gives false.
		/// </summary>
		private bool childItemCheck(TreeItemWwise parent, TreeItemWwise child)
		{
			var result = false;

			if (!parent.isSoundFile)
			{
				foreach (TreeItemWwise item in parent.Items)
				{
					if (item == child)
					{
						result = true;
					}
					else
					{
						if (!item.isSoundFile)
							result = childItemCheck(item, child);
					}

					if (result)
						break;
				}
			}

			return result;
		}

		private void TreeViewItem_Selected(object sender, RoutedEventArgs e)
		{
			if (isSoundFile)
			{
				Bd.BorderBrush = Brushes.Gray;
				// Send info to the preview section
				var wave = new SelectedRow();
				wave.sSourceFilename = label.Content.ToString();
				// substPath turns the stored path into the one used on disk before the folder name
				// is taken.
				var file = new FileInfo(WindowMain.self.substPath(path));
				wave.sFolder = file.DirectoryName;
				// To stop Peek when clicking in Tree directly
				WindowMain.self._SoundPlayer.Stop();
				// The hidable flag is off only while dgdGlobalRowChanged runs, so the main window
				// can tell this change came from the tree.
				WindowMain.self._isPeekTreeHidable = false;
				WindowMain.self.dgdGlobalRowChanged(wave);
				WindowMain.self._isPeekTreeHidable = true;
			}
		}

		private void TreeViewItem_UnSelected(object sender, RoutedEventArgs e)
		{
			if (imgWorkunit.Visibility == Visibility.Visible)
			{
				Bd.BorderBrush = Brushes.Transparent;
			}
		}

		private void stackPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
		}

		private void stackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
		}

		private void TreeViewItem_PreviewDoubleClick(object sender, MouseButtonEventArgs e)
		{
		}

		private void TreeViewItem_DoubleClick(object sender, MouseButtonEventArgs e)
		{
		}

		private void TreeViewItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Ctrl-click on an item with imgWorkunit visible marks it with a yellow-green border
			// and selects it; TreeViewItem_UnSelected clears that border again.
			if (imgWorkunit.Visibility == Visibility.Visible)
			{
				if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
				{
					Bd.BorderBrush = Brushes.YellowGreen;
					IsSelected = true;
				}
			}
		}

		private void TreeViewItem_Loaded(object sender, RoutedEventArgs e)
		{
			// The expander state is set before its handlers are attached, so this first sync does
			// not raise isLibUpdated.
			if (IsExpanded)
				Expander.IsChecked = true;
			else
				Expander.IsChecked = false;

			Expander.Unchecked += Expander_Unchecked;
			Expander.Checked += TreeViewItem_Expanded;

			btnTreeAdd.Visibility = Visibility.Collapsed;
			imgTreeDelete.Visibility = Visibility.Collapsed;
			btnUpdate.Visibility = Visibility.Hidden;

			if (!HasItems)
				Expander.Visibility = Visibility.Collapsed;
		}

		private void TreeViewItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
		}

		/// <summary>
		/// Mirrors the folder structure under transferPath. With isAllNew every sound file is
		/// handled, otherwise only files not yet Exported. With isTransferOptions each file becomes
		/// a queued SelectedRow; otherwise it is copied, unless the source is missing or the target
		/// exists. An exception stops the rest of the current level and is shown once.
		/// </summary>
		private void BuildFolders(string transferPath, TreeItemWwise treeNode, bool isAllNew, bool isTransferOptions)
		{
			try
			{
				foreach (TreeItemWwise node in treeNode.Items)
				{
					// Sound files stay at the current path; only folders extend it with their
					// label.
					var subPath = transferPath;

					if (node.isSoundFile)
					{
						if (isAllNew)
						{
							if (isTransferOptions)
							{
								var file = new FileInfo(node.path);
								var wave1 = new SelectedRow();
								wave1.sSourceFilename = file.Name;
								wave1.sFolder = WindowMain.self.substPath(file.Directory.ToString());
								wave1.sDescription = Path.GetFileNameWithoutExtension(wave1.sSourceFilename);
								wave1.sTransferpath = transferPath;
								listToTransfer.Add(wave1);
							}
							else
							{
								if (File.Exists(node.path) &&
								    !File.Exists(transferPath + "\\" + Convert.ToString(node.label.Content)))
									File.Copy(node.path, transferPath + "\\" + Convert.ToString(node.label.Content), false);
							}
						}
						else
						{
							if (!node.Exported)
							{
								if (isTransferOptions)
								{
									var file = new FileInfo(node.path);
									var wave2 = new SelectedRow();
									wave2.sSourceFilename = file.Name;
									wave2.sFolder = WindowMain.self.substPath(file.Directory.ToString());
									wave2.sDescription = Path.GetFileNameWithoutExtension(wave2.sSourceFilename);
									wave2.sTransferpath = transferPath;
									listToTransfer.Add(wave2);
								}
								else
								{
									if (File.Exists(node.path) &&
									    !File.Exists(transferPath + "\\" + Convert.ToString(node.label.Content)))
										File.Copy(node.path, transferPath + "\\" + Convert.ToString(node.label.Content), false);
								}
							}
						}
					}
					else
					{
						subPath = transferPath + "\\" + Convert.ToString(node.label.Content);
						// CreateDirectory does nothing if the folder already exists, so repeated
						// exports are allowed.
						Directory.CreateDirectory(subPath);
					}

					if (!node.isSoundFile) BuildFolders(subPath, node, isAllNew, isTransferOptions);
					// Folders are marked Exported too, after all their children have been handled.
					node.Exported = true;
				}
			}
			catch (Exception ex)
			{
				WindowMain.ShowError("BuildFolders", ex.Message);
			}
		}

		private void TreeViewItem_KeyUp(object sender, KeyEventArgs e)
		{
		}

		/// <summary>
		/// Re-indents an XML string through a MemoryStream; malformed XML leaves the result as an
		/// empty string instead of throwing.
		/// </summary>
		public string PrintXML(string XML)
		{
			var result = "";

			var ms = new MemoryStream();
			var xtw =
				new XmlTextWriter(ms, System.Text.Encoding.Unicode);
			var doc = new XmlDocument();

			try
			{
				// Load the XmlDocument with the XML.
				doc.LoadXml(XML);

				xtw.Formatting = Formatting.Indented;
				doc.WriteContentTo(xtw);

				xtw.Flush();
				ms.Flush();

				// The writer leaves the stream at its end, so it is rewound before the indented
				// text is read back.
				ms.Position = 0;

				// Read the formatted XML back from the MemoryStream
				var sr = new System.IO.StreamReader(ms);
				var str =
					sr.ReadToEnd();
				result = str;
			}
			catch (XmlException)
			{
			}

			ms.Close();
			xtw.Close();

			return result;
		}

		/// <summary>
		/// Example: a folder "Drums" holding C:\a\kick.wav gives &lt;Libs&gt;&lt;Drums
		/// IsExpanded="False" Exported="False"&gt;&lt;sfile
		/// Exported="False"&gt;C:\a\kick.wav&lt;/sfile&gt;&lt;/Drums&gt;&lt;/Libs&gt;, before
		/// encodeForXML and indentation.
		/// </summary>
		public string CreateXMLForNode(TreeViewItem startNode, string transferPath = "")
		{
			// Create the XML from all the items...
			var Header = "<Libs>";
			// Build up the XML data between
			BuildXML(ref Header, startNode, transferPath);
			// Concat the closing data...
			var Footer = Header + "</Libs>";
			// Format it...
			var strXML = PrintXML(Footer);
			return strXML;
		}

		/// <summary>
		/// Appends XML for treeNode to XML. A sound file becomes an sfile element, and a folder
		/// becomes an element named after its label that holds its children. A plain TreeViewItem
		/// root only passes its children on. A non-empty transferPath replaces each file's folder
		/// with transferPath plus the folder chain down to it.
		/// </summary>
		private void BuildXML(ref string XML, TreeViewItem treeNode, string transferPath)
		{
			try
			{
				if (treeNode as TreeItemWwise != null)
				{
					var node = (TreeItemWwise) treeNode;

					if (node.isSoundFile)
					{
						if (transferPath.Length > 0)
						{
							var file = new FileInfo(node.path);
							// We have a subfolder - fix up the path...
							XML = XML + "<sfile Exported=\"" + node.Exported + "\">" +
							      WindowMain.encodeForXML(transferPath + "\\" + file.Name) + "</sfile>";
						}
						else
						{
							// Final name of file
							XML = XML + "<sfile Exported=\"" + node.Exported + "\">" + WindowMain.encodeForXML(node.path) + "</sfile>";
						}
					}
					else
					{
						// Write the content now...
						XML = XML + "<" + WindowMain.encodeForXML(node.label.Content.ToString()) + " IsExpanded=\"" +
						      node.IsExpanded + "\" Exported=\"" + node.Exported + "\">";
						if (transferPath.Length > 0)
						{
							// This changes only this call's copy of the string, so sibling folders
							// still begin from the same transferPath.
							transferPath = transferPath + "\\" + node.label.Content;
						}

						foreach (TreeItemWwise item in node.Items)
						{
							BuildXML(ref XML, item, transferPath);
						}

						// Close the element
						XML = XML + "</" + WindowMain.encodeForXML(node.label.Content.ToString()) + ">";
					}
				}
				else
				{
					if (treeNode.Items.Count > 0)
					{
						// Only the first child's type is checked before the loop casts each child.
						if (treeNode.Items[0] as TreeItemWwise != null)
						{
							foreach (TreeItemWwise node in treeNode.Items)
							{
								if (node.isContentLoaded)
									BuildXML(ref XML, node, transferPath);
								else
								{
									// We need to get the data for this node...
									var filePath = string.Format("{0}\\{1}", WindowMain.self.GetMyDocPath(),
										"libraryDefault.lib");
									try
									{
										if (File.Exists(filePath))
										{
											var doc = new XmlDocument();
											doc.Load(filePath);
											var xNode =
												doc.SelectSingleNode("Libs/" + WindowMain.encodeForXML(node.label.Content.ToString()));
											// The stored element is appended as it is, so a node
											// that has not been loaded keeps its saved content; a
											// missing file or element leaves that node out.
											if (xNode != null) XML = XML + xNode.OuterXml;
										}
									}
									catch (Exception)
									{
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				WindowMain.ShowError("BuildXML", ex.Message);
			}
		}

		/// <summary>
		/// Repeats full passes over Parentnode's children until a pass changes nothing. Example:
		/// with "new" and "new-1" present, "new" becomes "new-1" and then "new-2". Any child whose
		/// label matches item's label is skipped, so a renamed item does not clash with itself.
		/// </summary>
		public string getNewName(string name, TreeViewItem Parentnode, TreeItemWwise item)
		{
			var result = name;
			var oldname = "";
			while (result != oldname)
			{
				oldname = result;
				foreach (TreeItemWwise treevwItem in Parentnode.Items)
				{
					if (item == null || !treevwItem.label.Content.ToString().ToLower().Equals(item.label.Content.ToString().ToLower()))
					{
						if (treevwItem.label.Content.ToString().ToLower().Equals(result.ToLower()))
						{
							result = createNewName(result);
							break;
						}
					}
				}
			}
			return result;
		}

		private void BuildNodes(TreeItemWwise treeNode, DirectoryInfo rootDirInfo, bool withFiles)
		{
			// When the search fails the method returns at once, so that directory gets neither
			// files nor subfolders.
			if (withFiles)
				using (var ff = new FindFiles(false))
				{
					try
					{
						if (!ff.Search(rootDirInfo.FullName, "*.*"))
							return;

						foreach (var file in ff.Files)
						{
							// Compares the lower-cased extension, with its leading dot as
							// Path.GetExtension returns it, against each entry of
							// WindowMain.soundExtensions.
							var ext = Path.GetExtension(file).ToLower();
							foreach (var ex in WindowMain.soundExtensions)
							{
								if (ex.CompareTo(ext) == 0)
								{
									var newChild = new TreeItemWwise();
									newChild.imgWorkunit.Visibility = Visibility.Hidden;
									newChild.imgSoundSFX.Visibility = Visibility.Visible;
									newChild.btnTreeAdd.Visibility = Visibility.Hidden;
									var iFile = new FileInfo(file);
									newChild.label.Content = iFile.Name;
									newChild.isSoundFile = true;
									newChild.path = file;
									newChild.AllowDrop = true;
									treeNode.Items.Add(newChild);
									break;
								}
							}
						}
					}
					catch (Exception)
					{
					}
				}

			foreach (var di in rootDirInfo.GetDirectories())
			{
				var current = di.Name;
				// These cache folders and "fade files" are left out, compared case-insensitively.
				if (!current.ToLower().Equals("_bh3cache") && !current.ToLower().Equals("_bhcache") &&
				    !current.ToLower().Equals("_wfcache") && !current.ToLower().Equals("fade files"))
				{
					// Folder labels become element names in BuildXML, so names that are not valid
					// XML names are cleaned first.
					if (!IsValidXmlString(current))
						current = CleanInput(current);

					// A folder whose cleaned name is empty is skipped together with everything
					// beneath it.
					if (current.Length > 0)
					{
						var newChild = new TreeItemWwise();
						newChild.label.Content = current;
						newChild.imgWorkunit.Visibility = Visibility.Hidden;
						newChild.innerXML = "";
						newChild.AllowDrop = true;
						treeNode.Items.Add(newChild);
						BuildNodes(newChild, di, withFiles);
					}
				}
			}
		}

		private void TreeViewItem_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			IsSelected = true;
		}

		/// <summary>
		/// Sets isAllowed to false if this item is already a direct child of treeNode or of any
		/// folder below it; it never sets true, so callers must start with true.
		/// </summary>
		private void CheckParent(ref bool isAllowed, TreeItemWwise treeNode)
		{
			try
			{
				// Is myself in the destination folder already?
				if (treeNode.Items.Contains(this))
					isAllowed = false;
				else
				{
					foreach (TreeItemWwise child in treeNode.Items)
					{
						if (child.isSoundFile)
						{
							// Do nothing
						}
						else
						{
							if (child.Items.Contains(this))
							{
								isAllowed = false;
								return;
							}

							CheckParent(ref isAllowed, child);
						}
					}
				}
			}
			catch (Exception ex)
			{
				WindowMain.ShowError("CheckParent", ex.Message);
			}
		}
		
		private void imgWorkunit_MouseUp(object sender, MouseButtonEventArgs e)
		{
		}

		/// <summary>
		/// Builds comma-led lists such as ",'a.wav','b.wav'". File names and folders are
		/// deduplicated by the quoted token.
		/// </summary>
		private void getListOfSoundFiles(ref string filelist, ref string folderlist, TreeItemWwise treeNode)
		{
			// Matches include the closing quote, so "a.wav" does not match an entry for "a.wav2".
			try
			{
				// Run through the nodes for this item
				foreach (TreeItemWwise node in treeNode.Items)
				{
					if (node.isSoundFile)
					{
						var file = new FileInfo(node.path);

						// Create the list...
						if (!filelist.Contains(",'" + file.Name + "'"))
							filelist = filelist + ",'" + file.Name + "'";

						// Folders are compared after WindowMain.EncodePath, so two paths with the
						// same encoded form are listed once.
						var safeFolder = WindowMain.EncodePath(file.DirectoryName);

						if (!folderlist.Contains(",'" + safeFolder + "'"))
							folderlist = folderlist + ",'" + safeFolder + "'";
					}

					if (!node.isSoundFile)
						// Recursive into the folder...
						getListOfSoundFiles(ref filelist, ref folderlist, node);
				}
			}
			catch (Exception ex)
			{
				WindowMain.ShowError("getListOfSoundFiles", ex.Message);
			}
		}

		private void imgSoundSFX_MouseLeftButtonup(object sender, MouseButtonEventArgs e)
		{
		}

		private void imgSoundSFX_Click(object sender, RoutedEventArgs e)
		{
		}

		private void img_MouseLeftButtonup(object sender, MouseButtonEventArgs e)
		{
		}

		private void label_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
		}

		private void stackPanel_LostFocus_1(object sender, RoutedEventArgs e)
		{
		}

		private void btnTreeAdd_Click(object sender, RoutedEventArgs e)
		{
			// Shows and opens the expander first so the new child, inserted at the top, is visible
			// at once.
			Expander.Visibility = Visibility.Visible;
			Expander.IsChecked = true;
			addNewNode("newFolder", false);
		}
	}
}
