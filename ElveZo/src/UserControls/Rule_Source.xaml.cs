/*
 * Backs the rule entry that copies a chosen field into the rename, storing the selected field name
 * on the RenameSourceRule at this control's index and refreshing the main window's preview. The
 * field list comes from the main window's copy-field combo when it has items, or from the program
 * settings otherwise. Removal, drag markers and expander layout work as in the replace control,
 * except that removing this rule also resets the rename function selection to its first entry.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace ElveZo.UserControls
{
    /// <summary>
    /// Rename Source Component for ElveZo Creator's Rename Rule
    /// </summary>
    public partial class Rule_Source
    {
        /// <summary>
        /// Panel position and rule-list index of this control, -1 until assigned.
        /// </summary>
        public int id;

        public Rule_Source()
        {
            id = -1;
            InitializeComponent();
            // The field list fills cmbOfflineRenameField, which exists only after
            // InitializeComponent, so binding must come after it.
            bindSourceFieldsForOffLineRename();
            HideRctLower();
            HideRctUpper();
        }

        #region keyboard focus

        private void anyControl_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            WindowMain.self.bFocus = true;
            WindowMain.self.HideMru();
        }

        private void anyControl_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            WindowMain.self.bFocus = false;
        }
        #endregion

        private void cmbName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early while the combo box is not yet set or no rule index is assigned, so
            // the rule list is never indexed with -1.
            if (cmbOfflineRenameField == null || id == -1) return;
            
            // With no selection the rule keeps its previous field, but the preview is still
            // refreshed.
            if (cmbOfflineRenameField.SelectedItem != null)
            {
                String s = cmbOfflineRenameField.SelectedValue.ToString();
                RenameSourceRule clsSource = (RenameSourceRule)WindowMain.self.renameRulesMgr.m_lstRenameRules[id];
                clsSource.SetSourceText(s);
            }
            WindowMain.self.displayRenameOutput();
        }

        public void bindSourceFieldsForOffLineRename()
        {
            cmbOfflineRenameField.Items.Clear();
            List<String> fields = new List<String>();
            // A missing or empty copy-field combo falls back to the editable fields from settings,
            // leaving out rating.
            if (WindowMain.self.cmbRenameCopyFields == null || WindowMain.self.cmbRenameCopyFields.Items.Count == 0)
            {
                SettingsProgram settings = WindowMain.settings;
                foreach (String field in settings.editableFields)
                {
                    if (field.Equals("rating")) continue;
                    fields.Add(field);
                }
            }
            else
            {
                // Otherwise the combo's items are copied, each read as a String, and scene, take
                // and tape are added.
                foreach (String s in WindowMain.self.cmbRenameCopyFields.ItemsSource)
                    fields.Add(s);
                fields.Add("scene");
                fields.Add("take");
                fields.Add("tape");
            }
            // Sorting gives one alphabetical order whichever source was used, so tape, name, scene
            // become name, scene, tape.
            fields.Sort();
            cmbOfflineRenameField.ItemsSource = fields;
        }
        private void DockPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Removing a source rule resets the rename function combo to its first entry;
            // m_bRenameFunctionChanged is set before the index change so it is already true when
            // that change raises the combo's selection event.
            if (WindowMain.self.cmbRenameFunctions.SelectedIndex != 0)
            {
                WindowMain.self.m_bRenameFunctionChanged = true;
                WindowMain.self.cmbRenameFunctions.SelectedIndex = 0;
            }
            WindowMain.self.rulesPanel.Children.RemoveAt(id);

            // Later rule controls have their ids lowered by one to match their new panel
            // positions, and the unchanged own id then removes the rule at the same index.
            for (int i = id; i < WindowMain.self.rulesPanel.Children.Count; i++)
            {
                object obj = WindowMain.self.rulesPanel.Children[i];
                UserControls.Rule_Source source = obj as UserControls.Rule_Source;
                UserControls.Rule_Strip strip = obj as UserControls.Rule_Strip;
                UserControls.Rule_Case cases = obj as UserControls.Rule_Case;
                UserControls.Rule_FreeText text = obj as UserControls.Rule_FreeText;
                UserControls.Rule_Replace replace = obj as UserControls.Rule_Replace;
                UserControls.Rule_Number number = obj as UserControls.Rule_Number;

                if (source != null) source.id--;
                if (strip != null) strip.id--;
                else if (cases != null) cases.id--;
                else if (text != null) text.id--;
                else if (replace != null) replace.id--;
                else if (number != null) number.id--;
            }
            WindowMain.self.renameRulesMgr.RemoveRenameRule(id);
        }

        /* Drag and drop */
        private void RuleSource_DragEnter(object sender, DragEventArgs e)
        {
            // Markers show only for a drag from another control, upper or lower as IsMoveUpper
            // decides.
            if (WindowMain.self.m_clsRealDragSource != null && !WindowMain.self.m_clsRealDragSource.Equals(this))
            {
                if (WindowMain.self.IsMoveUpper(this))
                    ShowRctUpper();
                else
                    ShowRctLower();
            }
        }

        private void RuleSource_DragLeave(object sender, DragEventArgs e)
        {
            HideRctLower();
            HideRctUpper();
        }
        #region visual effects

        public void ShowRctLower()
        {
            Storyboard sb = (Storyboard)this.FindResource("ShowRctLower");
            this.BeginStoryboard(sb);
        }
        public void HideRctLower()
        {
            Storyboard sb = (Storyboard)this.FindResource("HideRctLower");
            this.BeginStoryboard(sb);
        }
        public void ShowRctUpper()
        {
            Storyboard sb = (Storyboard)this.FindResource("ShowRctUpper");
            this.BeginStoryboard(sb);
        }
        public void HideRctUpper()
        {
            Storyboard sb = (Storyboard)this.FindResource("HideRctUpper");
            this.BeginStoryboard(sb);
        }
        #endregion

        private void RuleCtrl_Expanded(object sender, RoutedEventArgs e)
        {
            if(rctLower != null)
                rctLower.Margin = new Thickness(0, 73, 114, 0);
        }

        private void RuleCtrl_Collapsed(object sender, RoutedEventArgs e)
        {
            var header = VisualTreeHelper.GetChild(expander, 0);
            var toggleBtn = VisualTreeHelper.GetChild(header, 0);
            var collapsedRealButton = VisualTreeHelper.GetChild(toggleBtn, 0);
            // The collapsed header's toggle button height, found three levels down the expander's
            // visual tree, becomes the lower marker's top offset; while expanded it uses a fixed
            // 73 instead.
            double height = ((System.Windows.Controls.Primitives.ToggleButton)(object)collapsedRealButton).ActualHeight;
            if (rctLower != null)
                rctLower.Margin = new Thickness(0, height, 114, 0);
        }
    }
}
