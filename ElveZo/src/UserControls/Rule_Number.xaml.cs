using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ElveZo.UserControls
{
    /// <summary>
    /// Rename Number Component for ElveZo Creator's Rename Rule: Pre, a counter (start number and
    /// minimum digits) and Post.
    /// </summary>
    public partial class Rule_Number : UserControl
    {
        /// <summary>
        /// Position of this rule in both rulesPanel.Children and renameRulesMgr.m_lstRenameRules;
        /// -1 until the panel is registered.
        /// </summary>
        public int id;

        public Rule_Number()
        {
            id = -1;
            InitializeComponent();
            HideRctLower();
            HideRctUpper();
        }

        private void anyControl_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            WindowMain.self.bFocus = true;
            WindowMain.self.HideMru();
        }

        private void anyControl_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            WindowMain.self.bFocus = false;
        }

        private RenameNumberRule GetRule()
        {
            return (RenameNumberRule)WindowMain.self.renameRulesMgr.m_lstRenameRules[id];
        }

        private void txtBoxPre_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Escape)
            {
                WindowMain.self.SnapFocus();
                e.Handled = true;
            }
            if (id == -1) return;
            GetRule().SetPre(txtBoxPre.Text);
            WindowMain.self.displayRenameOutput();
        }

        private void txtBoxPost_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Escape)
            {
                WindowMain.self.SnapFocus();
                e.Handled = true;
            }
            if (id == -1) return;
            GetRule().SetPost(txtBoxPost.Text);
            WindowMain.self.displayRenameOutput();
        }

        // Programmatic edits (a loaded preset) raise no KeyUp, so the rule follows the text here.
        private void txtBoxPre_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (id == -1) return;
            GetRule().SetPre(txtBoxPre.Text);
        }

        private void txtBoxPost_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (id == -1) return;
            GetRule().SetPost(txtBoxPost.Text);
        }

        private void numberCtrlStart_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (id == -1) return;

            // A cleared box or a negative start is put back to 0 once this change has finished.
            if (numberCtrlStart.Value == null || numberCtrlStart.Value < 0)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(delegate
                {
                    numberCtrlStart.Value = 0;
                    numberCtrlStart.Focus();
                }));
                return;
            }

            GetRule().SetStartNum(numberCtrlStart.Value.Value);
            WindowMain.self.displayRenameOutput();
        }

        private void numberCtrlMinDigits_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (id == -1) return;

            // Digits are held to 1 through 9.
            if (numberCtrlMinDigits.Value == null || numberCtrlMinDigits.Value < 1)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(delegate
                {
                    numberCtrlMinDigits.Value = 1;
                    numberCtrlMinDigits.Focus();
                }));
                return;
            }
            else if (numberCtrlMinDigits.Value > 9)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(delegate
                {
                    numberCtrlMinDigits.Value = 9;
                    numberCtrlMinDigits.Focus();
                }));
                return;
            }

            GetRule().SetMinDigits(numberCtrlMinDigits.Value.Value);
            WindowMain.self.displayRenameOutput();
        }

        private void numberCtrl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                e.Handled = true;
                return;
            }

            // Only digits and the navigation or editing keys reach the control.
            if (e.Key < Key.D0 || e.Key > Key.D9)
                if (e.Key < Key.NumPad0 || e.Key > Key.NumPad9)
                    if (e.Key != Key.Escape && e.Key != Key.Tab &&
                        e.Key != Key.Left && e.Key != Key.Up && e.Key != Key.Down && e.Key != Key.Right && e.Key != Key.Return &&
                        e.Key != Key.Delete && e.Key != Key.Back && e.Key != Key.System)
                        e.Handled = true;

            if (e.Key == Key.Space)
                WindowMain.self.SnapFocus();
        }

        private void numberCtrl_KeyUp(object sender, KeyEventArgs e)
        {
            e.Handled = true;
        }

        private void DockPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            WindowMain.self.rulesPanel.Children.RemoveAt(id);

            // Every later control moves up one slot, so its id drops by one to keep matching its
            // index.
            for (int i = id; i < WindowMain.self.rulesPanel.Children.Count; i++)
            {
                object ruleCtrl = WindowMain.self.rulesPanel.Children[i];
                if (ruleCtrl is Rule_Source) ((Rule_Source)ruleCtrl).id--;
                if (ruleCtrl is Rule_Strip) ((Rule_Strip)ruleCtrl).id--;
                if (ruleCtrl is Rule_Case) ((Rule_Case)ruleCtrl).id--;
                if (ruleCtrl is Rule_FreeText) ((Rule_FreeText)ruleCtrl).id--;
                if (ruleCtrl is Rule_Replace) ((Rule_Replace)ruleCtrl).id--;
                if (ruleCtrl is Rule_Number) ((Rule_Number)ruleCtrl).id--;
            }

            WindowMain.self.renameRulesMgr.RemoveRenameRule(id);
            WindowMain.self.displayRenameOutput();
        }

        private void RuleNumber_DragEnter(object sender, DragEventArgs e)
        {
            if (WindowMain.self.m_clsRealDragSource != null &&
                WindowMain.self.m_clsRealDragSource.Equals(this) == false)
            {
                if (WindowMain.self.IsMoveUpper(this))
                    ShowRctUpper();
                else
                    ShowRctLower();
            }
        }

        private void RuleNumber_DragLeave(object sender, DragEventArgs e)
        {
            HideRctLower();
            HideRctUpper();
        }

        public void ShowRctLower()
        {
            Storyboard sb = (Storyboard)FindResource("ShowRctLower");
            BeginStoryboard(sb);
        }

        public void HideRctLower()
        {
            Storyboard sb = (Storyboard)FindResource("HideRctLower");
            BeginStoryboard(sb);
        }

        public void ShowRctUpper()
        {
            Storyboard sb = (Storyboard)FindResource("ShowRctUpper");
            BeginStoryboard(sb);
        }

        public void HideRctUpper()
        {
            Storyboard sb = (Storyboard)FindResource("HideRctUpper");
            BeginStoryboard(sb);
        }

        private void RuleCtrl_Expanded(object sender, RoutedEventArgs e)
        {
            if (rctLower != null)
                rctLower.Margin = new Thickness(0, 138, 114, 0);
        }

        private void RuleCtrl_Collapsed(object sender, RoutedEventArgs e)
        {
            DependencyObject child1 = VisualTreeHelper.GetChild(expander, 0);
            DependencyObject child2 = VisualTreeHelper.GetChild(child1, 0);
            DependencyObject child3 = VisualTreeHelper.GetChild(child2, 0);
            double top = ((ToggleButton)child3).ActualHeight;
            if (rctLower != null)
                rctLower.Margin = new Thickness(0, top, 114, 0);
        }
    }
}
