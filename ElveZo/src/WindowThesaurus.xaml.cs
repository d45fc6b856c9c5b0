/*
 * Shows two thesauruses in a modal window. The internal one is read from Thesaurus.xml in the
 * current directory and only its enabled state can change; each group's check box adds its id to
 * or removes it from WindowMain.settings.disabledIDs. The user one lives in ThesaurusUser.xml
 * under a fixed subfolder of the Personal folder and is edited in a DataGrid. Both files hold a
 * Collection of WL elements, each with an id attribute and v children: the first v is the root
 * word and the rest fill val1 to val8. Edits, adds and removals write straight to the file, and
 * ReadAndLoadXML rebuilds the tables from disk. ReWriteUserXML renumbers the ids after a removal
 * and when the Close button is used.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

namespace ElveZo
{
	/// <summary>
	/// Interaction logic for WindowThesaurus.xaml
	/// </summary>
	public partial class WindowThesaurus : System.Windows.Window
    {

        /// <summary>
        /// Unfiltered table behind the internal list, with columns idChk, idRow, root and val1 to
        /// val8; the search filters its DefaultView and binds a copy, so this table keeps every
        /// group.
        /// </summary>
        private DataTable dataThesaurus = new DataTable();
        /// <summary>
        /// Unfiltered table behind the user grid, with columns idRow, root and val1 to val8; it is
        /// replaced on each successful load and when the first group is added.
        /// </summary>
        private DataTable dataUser = new DataTable();
        /// <summary>
        /// Full path of the user thesaurus file, set in the constructor; every read and write of
        /// the user data in this class goes through it.
        /// </summary>
        public string fileName = "";
        /// <summary>
        /// Folder that holds the user file, always ending in a backslash once the constructor has
        /// run.
        /// </summary>
        public string mydoc = "";

        /// <summary>
        /// Constructor
        /// </summary>
        public WindowThesaurus()
        {
            InitializeComponent();
            try
            {
            // Separators are added after the Personal folder and after the subfolder name so that
            // both joins give one valid path.
            mydoc = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            if (mydoc.EndsWith("\\") == false)
            {
                mydoc = mydoc + "\\";
            }
            mydoc = mydoc + "ElveZo 5.x";
            if (mydoc.EndsWith("\\") == false)
            {
                mydoc = mydoc + "\\";
            }
                fileName = mydoc + @"\ThesaurusUser.xml";
                // A missing user file is seeded with one WL, id 1, with nine empty v elements (one
                // before the loop and eight in it), one for root and one for each of val1 to val8.
                // Any failure in this block is swallowed.
                if(!System.IO.File.Exists(fileName))
                {
                    XmlDocument doc = new XmlDocument();
                    XmlNode docNode = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                    doc.AppendChild(docNode);
                    XmlNode baseNode = doc.CreateElement("Collection");
                    XmlElement graphNode = doc.CreateElement("WL");
                    XmlAttribute atri = doc.CreateAttribute("id");
                    XmlElement tempNode;
                    atri.Value = "1";
                    graphNode.Attributes.Append(atri);
                    tempNode = doc.CreateElement("v");
                    tempNode.InnerText = "";
                    graphNode.AppendChild(tempNode);
                    for (int i = 0; i < 8; i++)
                    {
                        tempNode = doc.CreateElement("v");
                        tempNode.InnerText = "";
                        graphNode.AppendChild(tempNode);
                    }
                    baseNode.AppendChild(graphNode);
                    doc.AppendChild(baseNode);
                    doc.Save(fileName);
                }
            }
            catch
            {
            }
            // The check box mirrors the saved setting before any data is shown.
            chkDisableInternal.IsChecked = WindowMain.settings.isInternalDisabled;
            // Both tables are loaded in the constructor, so they are filled before the window
            // appears.
            ReadAndLoadXML();
        }

        #region WindowMethods

        /// <summary>
        /// Window Loaded Event
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event Args</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Darkens the main window while this one is open; Window_Closing undoes it on every
            // close path.
            WindowMain.self.BlackOut(true);
            Window.Top = Window.Top - 100;
            // The user-tab buttons start hidden and are shown by
            // tabControlThesaurus_SelectionChanged once a tab other than the internal one is
            // selected.
            btnShowAddPanel.Visibility = System.Windows.Visibility.Hidden;
            btnRemove.Visibility = System.Windows.Visibility.Hidden;
            btnImport.Visibility = System.Windows.Visibility.Hidden;
            btnExport.Visibility = System.Windows.Visibility.Hidden;
            // These grid handlers are attached in code, once per load, rather than declared in
            // markup.
            dgdThesaurusUser.CellEditEnding += new EventHandler<DataGridCellEditEndingEventArgs>(dgdThesaurusUser_CellEditEnding);
            dgdThesaurusUser.KeyUp += new KeyEventHandler(dgdThesaurusUser_KeyUp);
        }

        /// <summary>
        /// Show the dialog
        /// </summary>
        public void ShowDialog(Window owner)
        {
            // Setting Owner ties this window to the given one for the modal session.
            this.Owner = owner;
            base.ShowDialog();
        }

        /// <summary>
        /// Show the dialog
        /// </summary>
        public void Show(Window owner)
        {
            // Despite its name this also calls base.ShowDialog, so it blocks until the window
            // closes, exactly like ShowDialog(owner).
            this.Owner = owner;
            base.ShowDialog();
        }

        /// <summary>
        /// Button Close Click Event
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event Args</param>
        private void btnThesaurusClose_Click(object sender, RoutedEventArgs e)
        {
            // The main window's suggestion provider rereads its XML only while its thesaurus check
            // box is on, so closed-window edits reach suggestions only then. Closing with Escape
            // or Ctrl+W skips this step and the renumbering below.
            if (WindowMain.self.chkThesaurus.IsChecked == true)
            {
                WindowMain.self._searchSuggestionProvider1.initXMLDocument();
            }
            // Renumbers the user ids to 1..n before closing, so the count-based id logic used when
            // adding starts from contiguous ids next time.
            ReWriteUserXML();
            this.Close();
        }

        /// <summary>
        /// Left Mouse Down Event
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event Args</param>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Window Key Down Event
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event Args</param>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // With either Ctrl key down, only W is handled and it closes the window. Without Ctrl,
            // only Escape is handled. Every other key is left unhandled.
            if (Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))
            {
                switch (e.Key)
                {
                    case System.Windows.Input.Key.W:
                        this.Close();
                        e.Handled = true;
                        break;
                }
            }
            else
            {
                switch (e.Key)
                {
                    case System.Windows.Input.Key.Escape:
                        e.Handled = true;
                        this.Close();
                        break;
                }
            }
        }

        #endregion

        #region TabSelectionMethods

        /// <summary>
        /// User tab activated
        /// </summary>
        private void MouseLeftButtonDown_tabUser(object sender, RoutedEventArgs e)
        {
            // The disable check box only applies to the internal tab, so it is hidden here.
            chkDisableInternal.Visibility = System.Windows.Visibility.Hidden;
            lblDescription.Content = "Use this page to Add/Remove groups of words in the User Thesaurus.";
        }

        /// <summary>
        /// Internal tab activated
        /// </summary>
        private void MouseLeftButtonDown_tabInternal(object sender, RoutedEventArgs e)
        {
            chkDisableInternal.Visibility = System.Windows.Visibility.Visible;
            lblDescription.Content = "To disable a group of words from the Internal Thesaurus, uncheck the box next to it.";
        }

        #endregion

        #region InternalTabEvents

        /// <summary>
        /// Disabled the use of Internal thesaurus
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void chkDisableInternal_Checked(object sender, RoutedEventArgs e)
        {
            // Disabling makes the list inert and stores the flag;
            // txtBoxSearchThesaurus_TextChanged also returns early on the internal tab while this
            // box is checked.
            lstThesaurusInternal.IsEnabled = false;
            WindowMain.settings.isInternalDisabled = true;
        }

        /// <summary>
        /// Re-enabled the use of Internal thesaurus
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void chkDisableInternal_Unchecked(object sender, RoutedEventArgs e)
        {
            lstThesaurusInternal.IsEnabled = true;
            WindowMain.settings.isInternalDisabled = false;
        }

        #endregion

        #region UserTabSectionMethods

        /// <summary>
        /// Rewrites every WL id attribute as its 1-based position in document order. For example,
        /// ids 1, 2, 4 become 1, 2, 3. It loads and saves fileName with no error handling of its
        /// own.
        /// </summary>
        private void ReWriteUserXML()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(fileName);
            XmlNodeList nodelist = doc.SelectNodes("/Collection/WL");
            int i = 1;
            foreach (XmlNode node in nodelist)
            {
                XmlAttribute atri = node.Attributes["id"];
                atri.Value = i.ToString();
                i++;
            }
            doc.Save(fileName);
        }

        /// <summary>
        /// Add a row to ThesaurusUser.xml
        /// </summary>
        /// <param name="XML">String array to add</param>
        private void WriteUserXML(String XML)
        {
            // Every CR, LF or space separates words, and empty entries are dropped. For example,
            // "cat feline\r\nkitty" gives three v elements: cat, feline and kitty.
            char[] delimiterChars = {'\r'
                                    ,'\n'
                                    ,' '};
            string[] arrRowco = XML.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

            XmlDocument doc = new XmlDocument();
            int id = 0;
            doc.Load(fileName);
            XDocument xDoc = XDocument.Load(fileName);
            XElement rootElem = xDoc.Root;
            string rootElemString = rootElem.Elements("WL").ToString();
            // Elements() returns a sequence, never null, so this test always passes. With no WL,
            // Last() throws, the catch leaves id at 0, and the new group gets id 1.
            if (rootElem.Elements("WL") != null)
            {
                try
                {
                    // The last WL is serialized and parsed again only to read its id attribute.
                    // The new id is that value plus one, so a last id of 5 gives 6.
                    string rootString = Convert.ToString(rootElem.Elements("WL").Last());
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.LoadXml(rootString);
                    XmlNodeList nodelist = xmldoc.SelectNodes("/WL");
                    foreach (XmlNode node in nodelist)
                    {
                        id = Convert.ToInt32(node.Attributes["id"].Value);
                    }
                }
                catch (Exception)
                {
                }
            }
            id++;
            XmlElement graphNode;
            XmlElement titleNode;
            XmlElement tempNode;
            XmlAttribute atri;
            // The new WL is appended under the document element of the XmlDocument loaded above.
            // The XDocument is only read from.
            graphNode = doc.DocumentElement;
            titleNode = doc.CreateElement("WL");
            atri = doc.CreateAttribute("id");
            atri.Value = id.ToString();
            titleNode.Attributes.Append(atri);
            foreach (string str in arrRowco)
            {
                tempNode = doc.CreateElement("v");
                tempNode.InnerText = str.Trim();
                titleNode.AppendChild(tempNode);
            }
            graphNode.AppendChild(titleNode);
            doc.Save(fileName);
        }

        /// <summary>
        /// Add button Click Event, starts editing a new row in the user thesaurus
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event Args</param>
        private void btnShowAddPanel_Click(object sender, RoutedEventArgs e)
        {
            // Counts the WL groups to decide between two cases. A file with no groups gets its
            // first one created here. Otherwise editing starts on the grid's new-item row.
            XmlDocument doc = new XmlDocument();
            int id = 0;
            doc.Load(fileName);
            XDocument xDoc = XDocument.Load(fileName);
            XElement rootElem = xDoc.Root;
            string rootElemString = rootElem.Elements("WL").ToString();
            string rootString;
            // With no WL, Last() throws before Count() runs, leaving id at 0 and taking the branch
            // that creates the first group.
            if (rootElem.Elements("WL") != null)
            {
                try
                {
                    rootString = Convert.ToString(rootElem.Elements("WL").Last());
                    id = rootElem.Elements("WL").Count();
                }
                catch (Exception)
                {
                }
            }
            if (id == 0)
            {
                id++;
                XmlElement graphNode;
                XmlElement titleNode;
                XmlElement tempNode;
                XmlAttribute atri;
                graphNode = doc.DocumentElement;
                titleNode = doc.CreateElement("WL");
                atri = doc.CreateAttribute("id");
                atri.Value = id.ToString();
                titleNode.Attributes.Append(atri);
                // Nine empty v elements, matching root plus val1 to val8.
                for(int i=0; i<9; i++)
                { 
                    tempNode = doc.CreateElement("v");
                    tempNode.InnerText = "";
            titleNode.AppendChild(tempNode);
                }
                graphNode.AppendChild(titleNode);
                doc.Save(fileName);

                // Renumbering here turns the new WL's id into 1 whatever ids existed. This matches
                // the idRow "1" given to the grid row below, so CellEditEnding finds this WL.
                ReWriteUserXML();
                DataTable dataTable = new DataTable();
                dataTable.Columns.Add("idRow");
                dataTable.Columns.Add("root");
                for(int i=1; i<9; i++)
                { 
                    dataTable.Columns.Add("val" + i.ToString());
                }
                // Creates new empty row
                DataRow row = dataTable.NewRow();
                row["idRow"] = "1";
                // Starts at column 1 to leave idRow as set; root and val1 to val8 become empty
                // strings rather than DBNull.
                for (int iCol = 1; iCol < dataTable.Columns.Count; iCol++)
                {
                   row[iCol] = "";
                }
                dataTable.Rows.Add(row);
                dataUser = dataTable;
                dgdThesaurusUser.DataContext = dataTable;
                dgdThesaurusUser.ItemsSource = dataTable.DefaultView;                
                // A Binding with no path binds ItemsSource to the DataContext itself. After this,
                // assigning a new DataContext, as the search does, swaps the grid's rows.
                Binding bind = new Binding();
                dgdThesaurusUser.SetBinding(DataGrid.ItemsSourceProperty, bind);
                // Puts the first column of the single row into edit mode, so typing fills the new
                // group's first word.
                dgdThesaurusUser.CurrentCell = new DataGridCellInfo(dgdThesaurusUser.Items[0], dgdThesaurusUser.Columns[0]);
                dgdThesaurusUser.BeginEdit();
                return;
            }
            // With CanUserAddRows, the new-item row sits right after the data rows, so index id
            // (the WL count) selects it; a filtered grid holds fewer rows, so the index is capped
            // at the last item.
            dgdThesaurusUser.CurrentCell = new DataGridCellInfo(dgdThesaurusUser.Items[Math.Min(id, dgdThesaurusUser.Items.Count - 1)], dgdThesaurusUser.Columns[0]);
            dgdThesaurusUser.BeginEdit();
        }

        private void dgdThesaurusUser_KeyUp(object sender, KeyEventArgs e)
        {
            // Marks Tab key-up events as handled inside the grid so they do not bubble on to its
            // parents.
            if (e.Key == Key.Tab)
            {
                e.Handled = true;
            }           
        }

        /// <summary>
        /// Commits one edited cell to the user file. The cell's WL is found by the row's idRow and
        /// its v by position. A row whose id is not in the file becomes a new WL.
        /// </summary>
        private void dgdThesaurusUser_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // An edit ended while Escape is held down is treated as cancelled, and the file is
            // left untouched.
            if (Keyboard.IsKeyDown(Key.Escape) == true)
            {
                return;
            }
            // The column's DisplayIndex serves directly as the position among the WL's v children,
            // so display index 0 writes the first v, the root word.
            var col = e.Column.DisplayIndex;
            // The edited row is matched to its WL by the idRow value rather than by grid position,
            // so filtered rows edit the right group.
            var row = e.Row.GetIndex();
            var txt = e.EditingElement as System.Windows.Controls.TextBox;
            bool saveFile = false;
            var drv = e.Row.Item as DataRowView;
            // A row without a DataRowView, or with a DBNull idRow, gives an empty id that matches
            // no WL.
            string idText = drv != null ? Convert.ToString(drv["idRow"]) : "";

            XDocument xDoc = XDocument.Load(fileName);
            XElement rootElem = xDoc.Root;

            string rootElemString = rootElem.Elements("WL").ToString();
            if (rootElem.Elements("WL") != null)
            {
                try
                {
                    // First throws when no WL carries the row's id, as happens on the grid's
                    // new-item row; the catch below then appends a WL.
                    XElement xele = rootElem.Elements("WL").First(w => (string)w.Attribute("id") == idText);
                    int i = 0;
                    // Walks every v and writes only the one at position col. If col is past the
                    // last v, nothing changes but the file is still saved.
                    foreach (XElement xel in xele.Elements())
                    {
                        if (i++ == col)
                        {
                            xel.Value = txt.Text;
                        }
                    }
                    saveFile = true;
                }
                catch (Exception)
                { 
                    // Blank or whitespace-only text on a row with no matching WL writes nothing,
                    // so an abandoned new row leaves no empty group.
                    if ((string.IsNullOrEmpty(txt.Text) == true) || (string.IsNullOrWhiteSpace(txt.Text) == true))    // Just do nothing if the string is empty
                    {
                    }
                    else
                    { 
                        // We lost a row (maybe a new one) - create it.
                        XmlDocument doc = new XmlDocument();
                        doc.Load(fileName);
                        XmlElement graphNode;
                        XmlElement titleNode;
                        XmlElement tempNode;
                        XmlAttribute atri;
                        graphNode = doc.DocumentElement;
                        titleNode = doc.CreateElement("WL");
                        // The id is the WL count plus one, so a file with 3 groups creates id 4.
                        // The typed text goes into the first v, followed by eight empty v
                        // elements.
                        row = rootElem.Elements("WL").Count() + 1;  // This row is not written to disk yet ...
                        atri = doc.CreateAttribute("id");
                        atri.Value = row.ToString();
                        titleNode.Attributes.Append(atri);
                        // The new id is written back into the grid row, so further cell edits on
                        // the same row find this WL by idRow instead of appending another one.
                        if (drv != null)
                        {
                            drv["idRow"] = atri.Value;
                        }
                        tempNode = doc.CreateElement("v");
                        tempNode.InnerText = txt.Text;
                        titleNode.AppendChild(tempNode);
                        for (int i = 0; i < 8; i++)
                        {
                            tempNode = doc.CreateElement("v");
                            tempNode.InnerText = "";
                            titleNode.AppendChild(tempNode);
                        }
                        graphNode.AppendChild(titleNode);
                        doc.Save(fileName);
                    }
                }
            }
            // Only the update path saves the XDocument. The append path has already saved its own
            // XmlDocument, so one load never overwrites the other's change.
            if (saveFile == true)
            {
                xDoc.Save(fileName);
            }
            // The status mark is set for any committed edit, including one that wrote nothing.
            WindowMain.self.SetMark("Thesaurus Updated!");
        }

        /// <summary>
        /// Reads the thesaurus xml file and loads the data into the listview
        /// </summary>
        public void ReadAndLoadXML()
        {
            // Clear data before re-read
            lstThesaurusInternal.DataContext = null;
            // The user grid is detached too, so a failed read below leaves it empty instead of
            // showing stale rows.
            dgdThesaurusUser.DataContext = null;

            DataSet dataset = new DataSet();
            DataSet dataset1 = new DataSet();

            try
            {
                lstThesaurusInternal.ItemContainerStyle = (Style)this.FindResource("BHListViewItemBlue");
                // The path is relative, so it resolves against the process's current directory.
                // ReadXml infers a WL table and a v table linked by a WL_Id column, which is why
                // exactly two tables are expected.
                dataset.ReadXml("Thesaurus.xml");
                if (dataset.Tables.Count == 2)
                {
                    // Distinct WL_Id values from the v rows, in order of first appearance; a WL
                    // with no v children yields no row.
                    var distLW = dataset.Tables["v"].Rows.Cast<System.Data.DataRow>().Select(dRow => new
                    {
                        ids = dRow["WL_Id"],
                    }).Distinct();

                    DataTable dataTable = new DataTable();
                    dataTable.Columns.Add("idChk");
                    dataTable.Columns.Add("idRow");
                    dataTable.Columns.Add("root");

                    // disabledIDs holds ids each followed by a comma, so Split leaves a trailing
                    // empty entry that matches no group.
                    string[] IDsstr = WindowMain.settings.disabledIDs.Split(',');

                    for(int i=1; i<9; i++)
                    {
                        dataTable.Columns.Add("val" + i.ToString());
                    }
                    foreach (var dist in distLW)
                    {
                        // Maps the inferred WL_Id to the file's own id attribute, which is the key
                        // stored in disabledIDs.
                        string idrow = Convert.ToString(dataset.Tables["WL"].Select("WL_ID='" + dist.ids + "'")[0]["id"]);
                        bool  flag = true;
                        // idChk is true for enabled groups. For example, with disabledIDs "3,7,"
                        // the groups with ids 3 and 7 show unchecked.
                        if (IDsstr.Contains(idrow))
                        {
                            flag = false;
                        }
                    System.Data.DataRow[] dataRow = dataset.Tables["v"].Select("WL_ID='" + dist.ids + "'");
                        System.Data.DataRow row = dataTable.NewRow();
                        row["idChk"] = flag;
                        row["idRow"] = idrow;
                        int iDataRow = 0;
                    // Fills root through val8 from successive v rows, reading column 0 as the
                    // text. It stops at the first empty v or when the rows run out, so a four-word
                    // group fills root and val1 to val3 and leaves the rest DBNull.
                    for (int i = 2; i<dataTable.Columns.Count; i++)
                        {
                            if (i == 2)
                            {
                                iDataRow = 0;
                            }
                            if (iDataRow >= dataRow.Length)
                            {
                                break;
                            }
                            if (string.IsNullOrEmpty(Convert.ToString(dataRow[iDataRow][0])) == true) 
                            {
                            break;
                        }
                            row[i] = Convert.ToString(dataRow[iDataRow][0]);
                            iDataRow++;
                    }
                    
                        dataTable.Rows.Add(row);
                    }
                    // When no group is built, dataThesaurus keeps its previous table for the
                    // search.
                    if(dataTable.Rows.Count > 0)  // Use the internal data ...
                    {
                        dataThesaurus = dataTable;
                        lstThesaurusInternal.DataContext = dataTable;
                        lstThesaurusInternal.UnselectAll();
                    }
                    else
                    { 
                    WindowMain.ShowMessage(LogEventType.Information, "", "Thesaurus data not found.");
                    }
                }
                else
                {
                    WindowMain.ShowMessage(LogEventType.Information, "", "Thesaurus data not found.");
                }
            }
            catch
            {
                // Any failure, including a missing file or a missing style resource, is reported
                // and the user file is still read.
                WindowMain.ShowMessage(LogEventType.Information, "", "Error in reading internal Thesaurus data.");
            }
            try
            {
                dataset1.ReadXml(fileName);
                // A file with a Collection but no WL, or WL elements without v children, infers
                // fewer than two tables, and the grid stays empty without a message.
                if (dataset1.Tables.Count == 2)
                {
                    var distLW = dataset1.Tables["v"].Rows.Cast<System.Data.DataRow>().Select(dRow => new
                    {
                        ids = dRow["WL_Id"],
                    }).Distinct();
                    DataTable dataTable = new DataTable();
                    dataTable.Columns.Add("idRow");
                    dataTable.Columns.Add("root");
                    for (int i = 1; i < 9; i++)
                    {
                        dataTable.Columns.Add("val" + i.ToString());
                    }
                    foreach (var dist in distLW)
                    {
                        string id = dist.ids.ToString();
                        System.Data.DataRow[] dataRow = dataset1.Tables["v"].Select("WL_ID='" + id + "'");
                        System.Data.DataRow row = dataTable.NewRow();
                        // idRow takes the id attribute, not WL_Id, because CellEditEnding and
                        // btnRemove_Click look groups up by that attribute.
                        row["idRow"] = dataset1.Tables["WL"].Select("WL_ID='" + id + "'")[0]["id"];
                        int iDataRow = 0;
                        // Unlike the internal loop, empty v values become "" instead of ending the
                        // row. This keeps each column at the same position as its v, which
                        // CellEditEnding relies on when it writes by index.
                        for (int i = 1; i < dataTable.Columns.Count; i++)
                        {
                            if (i == 1)
                            {
                                iDataRow = 0;
                            }
                            if (iDataRow >= dataRow.Length)
                            {
                                break;
                            }
                            if (string.IsNullOrEmpty(Convert.ToString(dataRow[iDataRow][0])) == false)
                            {
                            // A value equal to the integer 0 is shown as an empty cell.
                            if (dataRow[iDataRow][0].Equals(0))
                            {
                                row[i] = "";
                            }
                            else
                            {
                                    row[i] = Convert.ToString(dataRow[iDataRow][0]);
                                }
                            }               
                            else
                            {
                                row[i] = "";
                            }
                            iDataRow++;
                        }
                        dataTable.Rows.Add(row);
                    }
                    if (dataTable.Rows.Count > 0)  // Use the user data ...
                    {
                        dataUser = dataTable;
                        // DataContext and ItemsSource are both set, and the empty Binding keeps
                        // ItemsSource tied to DataContext for later filtering.
                        dgdThesaurusUser.DataContext = dataTable;
                        dgdThesaurusUser.ItemsSource = dataTable.DefaultView;
                        Binding bind = new Binding();
                        dgdThesaurusUser.SetBinding(DataGrid.ItemsSourceProperty, bind);
                    }
                    else
                    { 
                    WindowMain.ShowMessage(LogEventType.Information, "", "User Thesaurus data not found.");
                }
                }
            }
            catch
            {
                // When the user file is missing, it is created with an empty Collection; an
                // existing file is left as it is.
                WindowMain.ShowMessage(LogEventType.Information, "", "Error in reading user Thesaurus data.");
                if (!File.Exists(fileName))
                {
                XmlDocument doc = new XmlDocument();
                XmlNode docNode = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.AppendChild(docNode);
                XmlNode node = doc.CreateElement("Collection");
                doc.AppendChild(node);
                doc.Save(fileName);
                }
            }
        }
        #endregion

        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*";
            openFileDialog.FilterIndex = 1;
            openFileDialog.RestoreDirectory = true;
            openFileDialog.Title = "Select a ThesaurusUser.xml File";
            if (openFileDialog.ShowDialog() == true)
            {
                // The target path is rebuilt from the Personal folder in the same way as in the
                // constructor.
                string userProfile = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                if (userProfile.EndsWith("\\") == false)
                {
                    userProfile = userProfile + "\\";
                }
                string dest = userProfile + @"ElveZo 5.x\ThesaurusUser.xml";
                string src = openFileDialog.FileName;
                // The strings are compared exactly, so choosing the current user file by this same
                // path skips the copy, the reload and the success mark.
                if (src != dest)
                {
                    try
                    {
                        // File.Copy with the overwrite flag replaces an existing target in one
                        // step.
                        File.Copy(src, dest, true);
                    }
                    catch (Exception)
                    {
                        WindowMain.ShowMessage(LogEventType.Information, "", "Error in importing user Thesaurus data.");
                        return;
                    }
                    // The imported content is not checked before loading; a file ReadXml cannot
                    // read ends in the read-error message.
                    ReadAndLoadXML();
                    WindowMain.self.SetMark("User Thesaurus Import Successful!");
                }
            }
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            string userProfile = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            if (userProfile.EndsWith("\\") == false)
            {
                userProfile = userProfile + "\\";
            }
            string path = userProfile + @"ElveZo 5.x\ThesaurusUser.xml";
            // The /select switch opens Explorer with the user file highlighted; no file is
            // written.
            string argument = "/select, " + path;

            System.Diagnostics.Process.Start("explorer.exe", argument);
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            string aDisabledUserIDs = "";
            bool writeNeeded = false;
            XmlDocument doc = new XmlDocument();
            doc.Load(fileName);
            XmlElement root = doc.DocumentElement;
            // Ends up as the last WL's id, or 0 when there are no groups or the id cannot be read.
            int id = 0;
            XDocument xDoc = XDocument.Load(fileName);
            XElement rootElem = xDoc.Root;
            string rootElemString = rootElem.Elements("WL").ToString();
            if (rootElem.Elements("WL") != null)
            {
                try
                {
                    string rootString = Convert.ToString(rootElem.Elements("WL").Last());
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.LoadXml(rootString);
                    XmlNodeList nodelist = xmldoc.SelectNodes("/WL");
                    foreach (XmlNode node in nodelist)
                    {
                        id = Convert.ToInt32(node.Attributes["id"].Value);
                    }
                }
                catch (Exception)
                {
                }
            }
            // Stops when the selected index is at or past the last id. With contiguous ids 1..3
            // that is the new-item row at index 3. With nothing selected, SelectedIndex is -1 and
            // the loop below finds no rows.
            if (dgdThesaurusUser.SelectedIndex >= id)
            {
                return;
            }
            // OfType skips the new-item placeholder. row[0] is idRow, the WL's id attribute.
            foreach (DataRowView row in dgdThesaurusUser.SelectedItems.OfType<DataRowView>())
            {
                string xPath = "/Collection/WL[@id='" + Convert.ToString(row[0]) + "']";
                // The XPath is absolute, so selecting from the root element still searches the
                // whole document.
                XmlNode node = root.SelectSingleNode(xPath);
                if (node != null)
                {
                    root.RemoveChild(node);
                }
                // The save is requested for every selected row, even when its WL is not found.
                writeNeeded = true;
            }
            // Clears disabledUserIDs in settings, since the local string stays empty in this
            // method.
            WindowMain.settings.disabledUserIDs = aDisabledUserIDs.Trim();
            if (writeNeeded == true)
            {
                doc.Save(fileName);
            }
            // Renumbering then reloading keeps the grid's idRow values equal to the file's ids.
            // For example, removing id 2 from 1, 2, 3 leaves 1, 2.
            ReWriteUserXML();
            ReadAndLoadXML();
        }

        #region MenuTextBoxEvents

        /// <summary>
        /// Facilitates the search funtionality
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txtBoxSearchThesaurus_TextChanged(object sender, TextChangedEventArgs e)
        {
            int currentTab = 0;
            // Tab index 0 is the internal list and index 1 the user grid; any other index does
            // nothing.
            currentTab = Convert.ToInt32(tabControlThesaurus.SelectedIndex.ToString());
            if (currentTab == 0) // Internal tab
            {
                if (chkDisableInternal.IsChecked.Value == true)
                {
                    return; // If the internal thesaurus is disabled we cannot search it ... 
                }
                if (txtBoxSearchThesaurus.Text.Trim() != null && txtBoxSearchThesaurus.Text.Trim() != "")
                {
                    DataView dv = dataThesaurus.DefaultView;
                    string searchText = EscapeLikeValue(txtBoxSearchThesaurus.Text.Trim());
                    // The escaped text is matched anywhere in root or val1 to val8. For example,
                    // "ca" gives "root like '%ca%' OR val1 like '%ca%'" and so on through val8.
                    string rowFilter = "root like '%" + searchText + "%'";
                    for(int i=1; i<9; i++)
                    { 
                        rowFilter = rowFilter + " OR val" + i.ToString() + " like '%" + searchText + "%'";
                    }
                    dv.RowFilter = rowFilter;
                    // A filtered copy is bound, so dataThesaurus keeps all rows for the next
                    // search and only its view's RowFilter changes.
                    DataTable filtered = dv.ToTable();
                    lstThesaurusInternal.DataContext = filtered;
                    lstThesaurusInternal.UnselectAll();
                }
                else
                {
                    // Clearing the search reloads both tables from their files rather than
                    // dropping the filter.
                    ReadAndLoadXML();
                }
            }
            else if (currentTab == 1) // User tab
            {
                if (txtBoxSearchThesaurus.Text.Trim() != null && txtBoxSearchThesaurus.Text.Trim() != "")
                {
                    DataView dv = dataUser.DefaultView;
                    string searchText = EscapeLikeValue(txtBoxSearchThesaurus.Text.Trim());
                    string rowFilter = "root like '%" + searchText + "%'";
                    for (int i = 1; i < 9; i++)
                    {
                        rowFilter = rowFilter + " OR val" + i.ToString() + " like '%" + searchText + "%'";
                    }
                    dv.RowFilter = rowFilter;
                    DataTable filtered = dv.ToTable();
                    // The grid's ItemsSource follows DataContext through the empty Binding, so it
                    // now shows the copy. Edits still reach the right WL because rows are matched
                    // by idRow.
                    dgdThesaurusUser.DataContext = filtered;
                    dgdThesaurusUser.UnselectAll();
                }
                else
                {
                    ReadAndLoadXML();
                }
            }
        }

        /// <summary>
        /// Escapes a value for use inside a LIKE pattern of a row filter
        /// </summary>
        private static string EscapeLikeValue(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                // Bracketing *, %, [ and ] makes a DataColumn LIKE pattern match them literally,
                // and doubling ' keeps the value inside its quoted literal. For example, "it's
                // 50%" becomes "it''s 50[%]".
                if (c == '*' || c == '%' || c == '[' || c == ']')
                {
                    sb.Append('[').Append(c).Append(']');
                }
                else if (c == '\'')
                {
                    sb.Append("''");
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// Used to update the disabled internal IDs based on the checkboxes of the listview
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Handles both checking and unchecking of a group's box in the internal list; drv[1]
            // is that group's idRow.
            string sDisabledIDs = WindowMain.settings.disabledIDs;
            System.Windows.Controls.CheckBox cb = (System.Windows.Controls.CheckBox)e.OriginalSource;
            if (cb != null)
            {
                DataRowView drv = (DataRowView)cb.DataContext;

                if (cb.IsChecked == true)
                {
                    // Checking re-enables a group by rebuilding the list without its id, each
                    // remaining id followed by a comma. For example, "3,7," with group 3 checked
                    // becomes "7,".
                    sDisabledIDs = string.Concat(sDisabledIDs.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Where(id => id != Convert.ToString(drv[1])).Select(id => id + ","));
                 }
                 else
                {
                    // Unchecking appends the id and a comma. For example, "7," with group 5
                    // unchecked becomes "7,5,".
                    sDisabledIDs = sDisabledIDs + Convert.ToString(drv[1]) + ",";
                }
           }
            WindowMain.settings.disabledIDs = sDisabledIDs.Trim();
        }

        private void tabControlThesaurus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        { 
            // Add, Remove, Import and Export act only on the user data, so they are shown only
            // when the internal tab is not selected.
            if(tabInternalFake.IsSelected == true)
            {
                btnShowAddPanel.Visibility = System.Windows.Visibility.Hidden;
                btnRemove.Visibility = System.Windows.Visibility.Hidden;
                btnImport.Visibility = System.Windows.Visibility.Hidden;
                btnExport.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                btnShowAddPanel.Visibility = System.Windows.Visibility.Visible;
                btnRemove.Visibility = System.Windows.Visibility.Visible;
                btnImport.Visibility = System.Windows.Visibility.Visible;
                btnExport.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void tabUser_Checked(object sender, RoutedEventArgs e)
        {
            // Moves focus to the matching tab so the tab control follows this tab button.
            tabUserFake.Focus();
            if(chkDisableInternal != null)
            {
                chkDisableInternal.Visibility = Visibility.Hidden;
            }
        }

        private void tabInternal_Checked(object sender, RoutedEventArgs e)
        {
            // These Checked handlers can run while the markup is still loading, before the named
            // elements exist, hence the null checks.
            if (tabInternalFake != null)
            {
                tabInternalFake.Focus();
            }
            if (chkDisableInternal != null)
            {
                chkDisableInternal.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs on every close path, including Escape and Ctrl+W, so the main window is always
            // restored.
            WindowMain.self.BlackOut(false);
        }
    }
}
