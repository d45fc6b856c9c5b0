/*
 * A WPF window edits the sixteen numbered group colors stored in the shared WindowMain.settings
 * object and creates new groups. Clicking a swatch records its number in clickedColorNumber, loads
 * that color into the color picker and selects the same index in cmbColor. Later picker changes
 * are written back to the matching settings field and swatch fill. The reset buttons restore
 * default colors for 1–8 or 9–16 and clear the recorded number. Group creation checks the INSERT
 * privilege and name uniqueness through WindowMain.self.dbc, then inserts the group with
 * cmbColor's index as its color number. After every color change or reset, the main results grid
 * is refreshed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Media;
using System.Windows.Interop;

namespace ElveZo
{
    /// <summary>
    ///  Interaction logic for WindowGroupColors.xaml
    /// </summary>
    public partial class WindowGroupColors : Window
    { 
        /// <summary>
        /// Optional caller window; it is null when this window is opened without one, and it is
        /// used only to rebind groups after a group is created.
        /// </summary>
        readonly WindowImport importWindow;
        /// <summary>
        /// Holds the swatch the picker currently edits: "0" selects no case in the picker handler,
        /// and "1" to "16" each select one settings field and one swatch.
        /// </summary>
        String clickedColorNumber = "0";

        public WindowGroupColors(WindowImport _importWindow = null)
        {
            InitializeComponent();
            // The binding context is the same shared settings object that the picker handler
            // writes into.
            DataContext = WindowMain.settings;
            importWindow = _importWindow; 
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        { WindowMain.setWindowPositionCenterTop(WindowMain.self, this); }

        public void setColorToColorPicker(String colorNumber)
        {
            // The color number is mapped to a color string by WindowMain.getColorCodeFromNumber
            // and parsed by ColorConverter; a string it cannot parse throws here.
            Color colorToSet = (Color)ColorConverter.ConvertFromString(WindowMain.getColorCodeFromNumber(colorNumber));
            colorPicker.SelectedColor = colorToSet;
        }

        private void color1Select_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The number is stored before the picker is updated, so any change event raised by
            // that update is routed to this slot and not to the previously clicked one.
            clickedColorNumber = "1";
            setColorToColorPicker("1");
            // The combo index equals the swatch number, and btnCreateGroup_Click stores this index
            // as the new group's color.
            cmbColor.SelectedIndex = 1;

        }

        private void color2Select_MouseDown(object sender, MouseButtonEventArgs e)
        {
            clickedColorNumber = "2";
            setColorToColorPicker("2");
            cmbColor.SelectedIndex = 2;
        }

        private void color3Select_MouseDown(object sender, MouseButtonEventArgs e)
        {
            clickedColorNumber = "3";
            setColorToColorPicker("3");
            cmbColor.SelectedIndex = 3;
        }

        private void color4Select_MouseDown(object sender, MouseButtonEventArgs e)
        {
            clickedColorNumber = "4";
            setColorToColorPicker("4");
            cmbColor.SelectedIndex = 4;
        }

        private void color5Select_MouseDown(object sender, MouseButtonEventArgs e)
        {
            clickedColorNumber = "5";
            setColorToColorPicker("5");
            cmbColor.SelectedIndex = 5;
        }

        private void color6Select_MouseDown(object sender, MouseButtonEventArgs e)
        {
            clickedColorNumber = "6";
            setColorToColorPicker("6");
            cmbColor.SelectedIndex = 6;
        }

        private void color7Select_MouseDown(object sender, MouseButtonEventArgs e)
        {
            clickedColorNumber = "7";
            setColorToColorPicker("7");
            cmbColor.SelectedIndex = 7;
        }

        private void color8Select_MouseDown(object sender, MouseButtonEventArgs e)
        {
            clickedColorNumber = "8";
            setColorToColorPicker("8");
            cmbColor.SelectedIndex = 8;
        }

        private void color9Select_MouseDown(object sender, MouseButtonEventArgs e)
        {
            clickedColorNumber = "9";
            setColorToColorPicker("9");
            cmbColor.SelectedIndex = 9;
        }

        private void color10Select_MouseDown(object sender, MouseButtonEventArgs e)
        {
            clickedColorNumber = "10";
            setColorToColorPicker("10");
            cmbColor.SelectedIndex = 10;
        }

        /// <summary>
        /// Follows the same pattern as the other swatch handlers, for swatch 11.
        /// </summary>
        private void color11elect_MouseDown(object sender, MouseButtonEventArgs e)
        {
            clickedColorNumber = "11";
            setColorToColorPicker("11");
            cmbColor.SelectedIndex = 11;
        }

        private void color12Select_MouseDown(object sender, MouseButtonEventArgs e)
        {
            clickedColorNumber = "12";
            setColorToColorPicker("12");
            cmbColor.SelectedIndex = 12;
        }

        private void color13Select_MouseDown(object sender, MouseButtonEventArgs e)
        {
            clickedColorNumber = "13";
            setColorToColorPicker("13");
            cmbColor.SelectedIndex = 13;
        }

        private void color14Select_MouseDown(object sender, MouseButtonEventArgs e)
        {
            clickedColorNumber = "14";
            setColorToColorPicker("14");
            cmbColor.SelectedIndex = 14;
        }

        private void color15Select_MouseDown(object sender, MouseButtonEventArgs e)
        {
            clickedColorNumber = "15";
            setColorToColorPicker("15");
            cmbColor.SelectedIndex = 15;
        }

        private void color16Select_MouseDown(object sender, MouseButtonEventArgs e)
        {
            clickedColorNumber = "16";
            setColorToColorPicker("16");
            cmbColor.SelectedIndex = 16;
        }

        private void colorPicker_SelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<Color?> e)
        {
            // The picker's color text is parsed back into a Color. The brush built from it becomes
            // the fill of the edited swatch.
            Color pickedColor = (Color)ColorConverter.ConvertFromString(colorPicker.SelectedColorText);
            SolidColorBrush pickedSolidBrush = new SolidColorBrush(pickedColor);

            // When no swatch has been clicked, or a reset has just run, the value is "0" and no
            // case matches, so nothing is stored; the grid below is still refreshed.
            switch (clickedColorNumber)
            {
                case "1":
                    // Color.ToString gives the #AARRGGBB form, so picking opaque red stores
                    // "#FFFF0000" in groupColor1.
                    WindowMain.settings.groupColor1 = pickedColor.ToString();
                    color1Select.Fill = pickedSolidBrush;
                    break;

                case "2":
                    WindowMain.settings.groupColor2 = pickedColor.ToString();
                    color2Select.Fill = pickedSolidBrush;
                    break;

                case "3":
                    WindowMain.settings.groupColor3 = pickedColor.ToString();
                    color3Select.Fill = pickedSolidBrush;
                    break;

                case "4":
                    WindowMain.settings.groupColor4 = pickedColor.ToString();
                    color4Select.Fill = pickedSolidBrush;
                    break;

                case "5":
                    WindowMain.settings.groupColor5 = pickedColor.ToString();
                    color5Select.Fill = pickedSolidBrush;
                    break;

                case "6":
                    WindowMain.settings.groupColor6 = pickedColor.ToString();
                    color6Select.Fill = pickedSolidBrush;
                    break;

                case "7":
                    WindowMain.settings.groupColor7 = pickedColor.ToString();
                    color7Select.Fill = pickedSolidBrush;
                    break;

                case "8":
                    WindowMain.settings.groupColor8 = pickedColor.ToString();
                    color8Select.Fill = pickedSolidBrush;
                    break;

                case "9":
                    WindowMain.settings.groupColor9 = pickedColor.ToString();
                    color9Select.Fill = pickedSolidBrush;
                    break;

                case "10":
                    WindowMain.settings.groupColor10 = pickedColor.ToString();
                    color10Select.Fill = pickedSolidBrush;
                    break;

                case "11":
                    WindowMain.settings.groupColor11 = pickedColor.ToString();
                    color11Select.Fill = pickedSolidBrush;
                    break;

                case "12":
                    WindowMain.settings.groupColor12 = pickedColor.ToString();
                    color12Select.Fill = pickedSolidBrush;
                    break;

                case "13":
                    WindowMain.settings.groupColor13 = pickedColor.ToString();
                    color13Select.Fill = pickedSolidBrush;
                    break;

                case "14":
                    WindowMain.settings.groupColor14 = pickedColor.ToString();
                    color14Select.Fill = pickedSolidBrush;
                    break;

                case "15":
                    WindowMain.settings.groupColor15 = pickedColor.ToString();
                    color15Select.Fill = pickedSolidBrush;
                    break;

                case "16":
                    WindowMain.settings.groupColor16 = pickedColor.ToString();
                    color16Select.Fill = pickedSolidBrush;
                    break;
            }
            // Rebuilds the main grid's view so its rows pick up the changed group colors.
            WindowMain.self.dataGridResults.Items.Refresh();
        }
        
        private void btnReset_1_8_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the number means a later picker change is not written into the slot that
            // was edited before the reset.
            clickedColorNumber = "0";
            WindowMain.settings.SetDefaultColors1To8();          
            WindowMain.self.dataGridResults.Items.Refresh();
        }

        private void btnReset_9_16_Click(object sender, RoutedEventArgs e)
        {
            clickedColorNumber = "0";
            WindowMain.settings.SetDefaultColors9To16();
            WindowMain.self.dataGridResults.Items.Refresh();
        }

        private void btnCreateGroup_Click(object sender, RoutedEventArgs e)
        {
            string GroupName = txtCreateGroup.Text;
          
            int Newgid = 0;

            // Only the exact empty string is rejected here. The existence check below uses the
            // trimmed name, while the insert receives the text as typed.
            if (GroupName != "")
            {
                // The group tree in the main window is expanded so the new group can be seen after
                // ReadGroups reloads it.
                WindowMain.self.treeGroups.IsExpanded = true;
                // Creation continues only when the INSERT privilege check on the main window's
                // connection returns true; otherwise the click has no further effect.
                if (WindowMain.self.ChkPrevileges("INSERT", WindowMain.self.dbc, true))
                {
                    // For a duplicate name, the user is informed and focus returns to the text
                    // box. The method then returns before any insert.
                    if (WindowMain.self.dbc.CheckGroupOrImportExist(GroupName.Trim(), true) == true)
                    {
                        WindowMain.ShowMessage(LogEventType.Information, "\r\nThis 'Group' already Exists!", "A Group named '" + GroupName.Trim() + "' already exists in this Database.\nPlease choose another name.", null);
                        txtCreateGroup.Focus();
                        return;
                    }

                    // The color number sent is the combo's selected index as text. For example,
                    // after clicking swatch 5 it is "5", and with no combo selection it is "-1".
                    Newgid = WindowMain.self.dbc.insertIntoGroups(GroupName, cmbColor.SelectedIndex.ToString());
                    // A returned id of 0 is treated as failure: the groups are not reloaded and
                    // the text box keeps the typed name.
                    if (Newgid != 0)
                    {
                        // The main window's groups are reloaded first, and then the caller window,
                        // if one was given, rebinds its group list with the new name.
                        WindowMain.self.ReadGroups();
                        txtCreateGroup.Clear();
                        txtCreateGroup.Focus();

                        if (importWindow != null)
                        { importWindow.BindGroups(GroupName); }

                        WindowMain.self.ShowInfoStripMessage("Group Created!!");
                        SystemSounds.Beep.Play();
                    }
                }
            }
            GroupName = "";
        }
    }
}
