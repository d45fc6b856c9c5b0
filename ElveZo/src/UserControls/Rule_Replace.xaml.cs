/*
 * Backs one find-and-replace entry in the rename rules panel. It keeps the RenameReplaceRule at
 * the same index in the rules manager's list in step with the control's two text boxes and case
 * checkbox, and refreshes the main window's rename preview after each change. The id field ties
 * the control to that index and to its slot in rulesPanel; clicking the remove area deletes both
 * and shifts later rule controls' ids down by one. Drag handlers show an upper or lower marker
 * through storyboards, and key handlers block filename-illegal characters.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace ElveZo.UserControls
{
    /// <summary>
    /// Rename Replace Component for ElveZo Creator's Rename Rule
    /// </summary>
    public partial class Rule_Replace
    {
        /// <summary>
        /// Index of this control in rulesPanel.Children and of its rule in m_lstRenameRules; -1
        /// means not yet assigned, and handlers that check it leave the rule list alone.
        /// </summary>
        public int id;

        public Rule_Replace()
        {
            id = -1;
            InitializeComponent();
            // FindResource needs the resources loaded by InitializeComponent, so both drop markers
            // are hidden only after it runs.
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

        private void txtBoxPost_KeyUp(object sender, KeyEventArgs e)
        {
            // Return and Escape end editing by moving focus away and marking the key handled; the
            // preview is still refreshed for every key.
            if (e.Key == Key.Return || e.Key == Key.Escape)
            {
                WindowMain.self.SnapFocus();
                e.Handled = true;
            }
            WindowMain.self.displayRenameOutput();
        }

        private void txtBoxRenameReplace_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Escape)
            {
                WindowMain.self.SnapFocus();
                e.Handled = true;
            }
            // An unassigned control has no rule, so it returns before the rule list is indexed
            // with -1.
            if (id == -1) return;
            RenameReplaceRule clsRule = (RenameReplaceRule)WindowMain.self.renameRulesMgr.m_lstRenameRules[id];
            clsRule.SetSourceStr(this.txtBoxRenameReplace.Text);
            WindowMain.self.displayRenameOutput();
        }

        private void txtBoxRenameWith_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Escape)
            {
                WindowMain.self.SnapFocus();
                e.Handled = true;
            }
            if (id == -1) return;
            RenameReplaceRule clsRule = (RenameReplaceRule)WindowMain.self.renameRulesMgr.m_lstRenameRules[id];
            clsRule.SetTargetStr(this.txtBoxRenameWith.Text);
            WindowMain.self.displayRenameOutput();
        }
        /// <summary>
        /// Checked and Unchecked each push a fixed value, so the rule follows the checkbox without
        /// reading IsChecked.
        /// </summary>
        private void chkSensitive_Checked(object sender, RoutedEventArgs e)
        {
            if (id == -1) return;
            RenameReplaceRule clsRule = (RenameReplaceRule)WindowMain.self.renameRulesMgr.m_lstRenameRules[id];
            clsRule.SetCaseSensitive(true);
            WindowMain.self.displayRenameOutput();
        }

        private void chkSensitive_Unchecked(object sender, RoutedEventArgs e)
        {
            if (id == -1) return;
            RenameReplaceRule clsRule = (RenameReplaceRule)WindowMain.self.renameRulesMgr.m_lstRenameRules[id];
            clsRule.SetCaseSensitive(false);
            WindowMain.self.displayRenameOutput();
        }

        private void DockPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Removes this control at its id, then lowers the ids of the controls that slid into
            // positions id and above; removing id 2 from five rules turns the old ids 3 and 4 into
            // 2 and 3, matching their new panel slots.
            WindowMain.self.rulesPanel.Children.RemoveAt(id);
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
            // The loop never touched this control's own id because it was already removed, so the
            // same index is passed on to drop its rule.
            WindowMain.self.renameRulesMgr.RemoveRenameRule(id);
        }

        private void txtBoxRenameReplace_TextChanged(object sender, TextChangedEventArgs e)
        {
            RenameReplaceRule clsRule = (RenameReplaceRule)WindowMain.self.renameRulesMgr.m_lstRenameRules[id];
            clsRule.SetSourceStr(this.txtBoxRenameReplace.Text);
        }

        private void txtBoxRenameWith_TextChanged(object sender, TextChangedEventArgs e)
        {
            RenameReplaceRule clsRule = (RenameReplaceRule)WindowMain.self.renameRulesMgr.m_lstRenameRules[id];
            clsRule.SetTargetStr(this.txtBoxRenameWith.Text);
        }

        private void RuleReplace_DragEnter(object sender, DragEventArgs e)
        {
            // A marker shows only while a drag recorded in m_clsRealDragSource is over a different
            // control; IsMoveUpper picks the upper or lower marker.
            if (WindowMain.self.m_clsRealDragSource != null && !WindowMain.self.m_clsRealDragSource.Equals(this))
            {
                if (WindowMain.self.IsMoveUpper(this))
                    ShowRctUpper();
                else
                    ShowRctLower();            
            }
        }

        private void RuleReplace_DragLeave(object sender, DragEventArgs e)
        {
            HideRctLower();
            HideRctUpper();
        }

        #region visual effects

        public void ShowRctLower()
        {
            // Each of the four methods starts the storyboard of the same name from the control's
            // resources; FindResource throws if it is missing.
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
                rctLower.Margin = new Thickness(0, 123, 114, 0);
        }

        private void RuleCtrl_Collapsed(object sender, RoutedEventArgs e)
        {
            // Walks three levels of first children down the expander's visual tree to the header's
            // toggle button, whose ActualHeight becomes the lower marker's top offset; a template
            // with another structure makes the cast throw.
            var header = VisualTreeHelper.GetChild(expander, 0);
            var toggleBtn = VisualTreeHelper.GetChild(header, 0);
            var collapsedRealButton = VisualTreeHelper.GetChild(toggleBtn, 0);
            double height = ((System.Windows.Controls.Primitives.ToggleButton)(object)collapsedRealButton).ActualHeight;
            if (rctLower != null)
                rctLower.Margin = new Thickness(0, height, 114, 0);        
        }

        #region keyboard forbidden
        private void txtBoxRenameReplace_KeyDown(object sender, KeyEventArgs e)
        {
            var key = e.Key;
            // The check applies only while the main window's copy field is filename; for any other
            // field every key passes.
            if (!WindowMain.self.cmbRenameCopyFields.Text.Equals("filename")) return;
            bool bInvalidChars = WindowMain.self.CheckInvalidChar(key);
            if (bInvalidChars)
            {
                // An illegal key shows the message, beeps and is marked handled so the text box
                // does not take it.
                WindowMain.self.SetMark("Illegal Character for [filename]!");
                SystemSounds.Beep.Play();
                e.Handled = true;  //stop the event to proceed
            }
        }

        private void txtBoxRenameWith_KeyDown(object sender, KeyEventArgs e)
        {
            var key = e.Key;
            if (!WindowMain.self.cmbRenameCopyFields.Text.Equals("filename")) return;
            bool bInvalidChars = WindowMain.self.CheckInvalidChar(key);
            if (bInvalidChars)
            {
                WindowMain.self.SetMark("Illegal Character for [filename]!");
                SystemSounds.Beep.Play();
                e.Handled = true;  //stop the event to proceed
            }
        }
        #endregion
    }
}
