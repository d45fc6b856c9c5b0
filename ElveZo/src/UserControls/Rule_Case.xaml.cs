using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ElveZo.UserControls
{
    /// <summary>
    /// Interaction logic for Rule_Case.xaml
    /// </summary>
    public partial class Rule_Case : UserControl
    {
        /// <summary>
        /// Index of this rule in both rulesPanel.Children and the rules manager's list; the two
        /// must stay in step, and -1 means not yet placed.
        /// </summary>
        public int id;

        public Rule_Case()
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

        private void cmbRenameOfflineReplace_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection can change during InitializeComponent, before the owner assigns an id, so
            // those early events are ignored.
            if (id == -1) 
            {
                //means the tag id(index) is not initialized
                return;
            }
            // The cast assumes the rule at this index is a case rule, which holds only while panel
            // and rule list share the same order.
            RenameCaseRule    curCaseRule = (RenameCaseRule)WindowMain.self.renameRulesMgr.m_lstRenameRules[id];

            //Case rule type
            if (cmbRenameOfflineReplace.SelectedIndex == 0)
            {
                curCaseRule.SetCaseActionType(CaseActionType.None);
            }
            else if (cmbRenameOfflineReplace.SelectedIndex == 1)
            {
                curCaseRule.SetCaseActionType(CaseActionType.DeCapAndReCap);
            }
            else if (cmbRenameOfflineReplace.SelectedIndex == 2)
            {
                curCaseRule.SetCaseActionType(CaseActionType.MakeLowercase);
            }
            else if (cmbRenameOfflineReplace.SelectedIndex == 3)
            {
                curCaseRule.SetCaseActionType(CaseActionType.MakeUppercase);
            }
            else if (cmbRenameOfflineReplace.SelectedIndex == 4)
            {
                curCaseRule.SetCaseActionType(CaseActionType.MakeTitlecase);
            }

            WindowMain.self.displayRenameOutput(); //always display updated renaming output
        }

        private void DockPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Removing from the panel first shifts later children down by one, so each of them
            // gets its id decremented to match its new position.
            WindowMain.self.rulesPanel.Children.RemoveAt(id);

            //changes indices for remaining items following deleted item
            for (int i = id; i < WindowMain.self.rulesPanel.Children.Count; i++)
            {
                object uc = WindowMain.self.rulesPanel.Children[i];
                Rule_Source rule_source = uc as Rule_Source;
                Rule_Strip rule_strip = uc as Rule_Strip;
                Rule_Case rule_case = uc as Rule_Case;
                Rule_FreeText rule_free = uc as Rule_FreeText;
                Rule_Replace rule_replace = uc as Rule_Replace;
                Rule_Number rule_number = uc as Rule_Number;


                if(rule_source != null) rule_source.id--;
                else if (rule_strip != null) rule_strip.id--;
                else if (rule_case != null) rule_case.id--;
                else if (rule_free != null) rule_free.id--;
                else if (rule_replace != null) rule_replace.id--;
                else if (rule_number != null) rule_number.id--;
            }

            // Uses this control's own id, which the loop above did not change, so the same
            // position is removed from the rule list.
            WindowMain.self.renameRulesMgr.RemoveRenameRule(id);
        }

        // This is to process the drag enters
        void RuleCase_DragEnter(object sender, DragEventArgs e)
        {
            if (WindowMain.self.m_clsRealDragSource != null && !WindowMain.self.m_clsRealDragSource.Equals(this))
            {
                if (WindowMain.self.IsMoveUpper(this))
                    ShowRctUpper();
                else
                    ShowRctLower();
            }
        }

        // This is to process the drag leaves
        void RuleCase_DragLeave(object sender, DragEventArgs e)
        {
            HideRctLower();
            HideRctUpper();
        }

        // This is to show the lower drop indicator for drag and reorder
        public void ShowRctLower()
        {
            Storyboard myStoryboard = (Storyboard)FindResource("ShowRctLower");
            BeginStoryboard(myStoryboard);
        }

        // This is to hide the lower drop indicator for drag and reorder
        public void HideRctLower()
        {
            Storyboard myStoryboard = (Storyboard)FindResource("HideRctLower");
            BeginStoryboard(myStoryboard);
        }

        // This is to show the upper drop indicator for drag and reorder
        public void ShowRctUpper()
        {
            Storyboard myStoryboard = (Storyboard)FindResource("ShowRctUpper");
            BeginStoryboard(myStoryboard);
        }

        // This is to hide the upper drop indicator for drag and reorder
        public void HideRctUpper()
        {
            Storyboard myStoryboard = (Storyboard)FindResource("HideRctUpper");
            BeginStoryboard(myStoryboard);
        }

        // the all controls have callbacks when they have the expanded flags - the rule control expanded flag controls the expansion of the rule controls
        // so it has to process the expanded/collapsed flags from the child rule controls
        private void RuleCtrl_Expanded(object sender, RoutedEventArgs e)
        {
            // 68 matches the lower indicator's initial margin in the XAML, placing it under the
            // expanded body.
            if (rctLower != null)
                rctLower.Margin = new Thickness(0, 68, 114, 0);
        }

        // the all controls have callbacks when they have the expanded flags - the rule control expanded flag controls the expansion of the rule controls
        // so it has to process the expanded/collapsed flags from the child rule controls
        private void RuleCtrl_Collapsed(object sender, RoutedEventArgs e)
        {
            // Walks the Expander's default template to the header toggle so the indicator sits
            // right under the collapsed header; a custom template with a different tree would
            // break this cast.
            DependencyObject expanderHeader = VisualTreeHelper.GetChild(expander, 0);
            DependencyObject expanderGrid = VisualTreeHelper.GetChild(expanderHeader, 0);
            DependencyObject toggleButton = VisualTreeHelper.GetChild(expanderGrid, 0);
            double height = ((System.Windows.Controls.Primitives.ToggleButton)toggleButton).ActualHeight;
            if (rctLower != null)
                rctLower.Margin = new Thickness(0, height, 114, 0);
        }
    }
}
