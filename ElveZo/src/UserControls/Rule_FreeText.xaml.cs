using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Media;
using System.Windows.Media.Animation;

namespace ElveZo.UserControls
{
    /// <summary>
    /// Rename "Your Text" Component for ElveZo Creator's Rename Rule
    /// </summary>
    public partial class Rule_FreeText
    {
        /// <summary>
        /// Position of this rule in both rulesPanel.Children and renameRulesMgr.m_lstRenameRules;
        /// -1 until the panel is registered.
        /// </summary>
        public int id;

        public Rule_FreeText()
        {
            id = -1;
            InitializeComponent();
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

        private void txtBoxFreeText_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Escape)
            {
                WindowMain.self.SnapFocus();
                e.Handled = true;
            }
            if (id == -1) return;
            RenameFreeTextRule clsRule = (RenameFreeTextRule)WindowMain.self.renameRulesMgr.m_lstRenameRules[id];
            clsRule.SetFreeText(this.txtBoxFreeText.Text);
            WindowMain.self.displayRenameOutput();
        }

        /// <summary>
        /// Keeps the rule text in step with programmatic edits (a loaded preset), which raise no
        /// KeyUp; the preview is refreshed by the key handler or the loader.
        /// </summary>
        private void txtBoxFreeText_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (id == -1) return;
            RenameFreeTextRule clsRule = (RenameFreeTextRule)WindowMain.self.renameRulesMgr.m_lstRenameRules[id];
            clsRule.SetFreeText(this.txtBoxFreeText.Text);
        }

        /// <summary>
        /// Removes this rule: takes the panel out of rulesPanel, shifts ids of later panels down by
        /// one so they keep matching list positions, then drops the rule from the manager.
        /// </summary>
        private void DockPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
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
                else if (strip != null) strip.id--;
                else if (cases != null) cases.id--;
                else if (text != null) text.id--;
                else if (replace != null) replace.id--;
                else if (number != null) number.id--;
            }
            WindowMain.self.renameRulesMgr.RemoveRenameRule(id);
            WindowMain.self.displayRenameOutput();
        }

        private void RuleFreeText_DragEnter(object sender, DragEventArgs e)
        {
            if (WindowMain.self.m_clsRealDragSource != null && !WindowMain.self.m_clsRealDragSource.Equals(this))
            {
                if (WindowMain.self.IsMoveUpper(this))
                    ShowRctUpper();
                else
                    ShowRctLower();
            }
        }

        private void RuleFreeText_DragLeave(object sender, DragEventArgs e)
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
            if (rctLower != null)
                rctLower.Margin = new Thickness(0, 58, 114, 0);
        }

        private void RuleCtrl_Collapsed(object sender, RoutedEventArgs e)
        {
            var header = VisualTreeHelper.GetChild(expander, 0);
            var toggleBtn = VisualTreeHelper.GetChild(header, 0);
            var collapsedRealButton = VisualTreeHelper.GetChild(toggleBtn, 0);
            double height = ((System.Windows.Controls.Primitives.ToggleButton)(object)collapsedRealButton).ActualHeight;
            if (rctLower != null)
                rctLower.Margin = new Thickness(0, height, 114, 0);
        }

        #region keyboard forbidden
        /// <summary>
        /// Characters that cannot appear in a file name are blocked only while the copy field is
        /// "filename".
        /// </summary>
        private void txtBoxFreeText_KeyDown(object sender, KeyEventArgs e)
        {
            if (!WindowMain.self.cmbRenameCopyFields.Text.Equals("filename")) return;
            if (WindowMain.self.CheckInvalidChar(e.Key))
            {
                WindowMain.self.SetMark("Illegal Character for [filename]!");
                SystemSounds.Beep.Play();
                e.Handled = true;
            }
        }
        #endregion
    }
}
