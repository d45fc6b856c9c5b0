/*
 * Edits one strip rule in the rename rule list: id indexes both
 * WindowMain.self.renameRulesMgr.m_lstRenameRules and WindowMain.self.rulesPanel.Children. The
 * combo boxes and the up-down control turn user input into remove and trim action types and a
 * character count on that RenameStripRule, then call displayRenameOutput to refresh the preview.
 * Clicking the dock panel removes this control and its rule, and shifts the ids of later controls
 * down so they keep matching their positions. Drag enter and leave start storyboards that show or
 * hide an upper or lower drop marker, and expander events move the lower marker.
 */
using ElveZo.Windows;
using System;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace ElveZo.UserControls
{
	public partial class Rule_Strip : UserControl
	{
		#region Member_Variables
		/// <summary>
		/// Holds -1 until assigned, and every handler that reads the rule list returns early while
		/// it is -1, so changes made during setup never touch m_lstRenameRules.
		/// </summary>
		public int id;
		#endregion Member_Varibles

		// ********************
		//     Constructor 
		// ********************
		#region Constructor

		public Rule_Strip()
		{
			id = -1;

			InitializeComponent();

			// Runs after InitializeComponent so the storyboards these methods look up with
			// FindResource are available, and both drop markers start hidden.
			HideRctLower();
			HideRctUpper();
		}

		#endregion Constructor

		// *****************************
		//     Private Instance Method
		// 
		//      event handling methods
		// *****************************
		#region Private_Instance_Method__Event_Handling_Methods

		private void anyControl_GotKeyboardFocus( object sender, KeyboardFocusChangedEventArgs e )
		{
			// The bFocus flag in WindowMain is set whenever any control here gains keyboard focus
			// and cleared when it loses focus, and the MRU list is hidden on focus.
			WindowMain.self.bFocus = true;
			WindowMain.self.HideMru();
		}

		private void anyControl_LostKeyboardFocus( object sender, KeyboardFocusChangedEventArgs e )
		{
			WindowMain.self.bFocus = false;
		}

		private void txtBoxRenameWith_KeyUp( object sender, KeyEventArgs e )
		{
		}

		private void cmbRenameRemove1_SelectionChanged( object sender, SelectionChangedEventArgs e )
		{
			if( id == -1 ) return;

			// The cast assumes the rule at index id is a RenameStripRule.
			RenameStripRule renameStripRule = (RenameStripRule)WindowMain.self.renameRulesMgr.m_lstRenameRules[ id ];

			// Maps the combo's item position to an action, from 0 for None up to 8 for ClearText.
			// Any other index, such as -1 with nothing selected, sets no action, but the output is
			// still refreshed.
			if( cmbRenameRemove1.SelectedIndex == 0 )
				renameStripRule.SetRemoveActionType( EnumRule.RemoveActionType.None );
			else if( cmbRenameRemove1.SelectedIndex == 1 )
				renameStripRule.SetRemoveActionType( EnumRule.RemoveActionType.AllSpaces );
			else if( cmbRenameRemove1.SelectedIndex == 2 )
				renameStripRule.SetRemoveActionType( EnumRule.RemoveActionType.DuplicateWords );
			else if( cmbRenameRemove1.SelectedIndex == 3 )
				renameStripRule.SetRemoveActionType( EnumRule.RemoveActionType.DeCapAndReCap );
			else if( cmbRenameRemove1.SelectedIndex == 4 )
				renameStripRule.SetRemoveActionType( EnumRule.RemoveActionType.NonAlphaNumeric );
			else if( cmbRenameRemove1.SelectedIndex == 5 )
				renameStripRule.SetRemoveActionType( EnumRule.RemoveActionType.NonAsciiChars );
			else if( cmbRenameRemove1.SelectedIndex == 6 )
				renameStripRule.SetRemoveActionType( EnumRule.RemoveActionType.NumbersOnly );
			else if( cmbRenameRemove1.SelectedIndex == 7 )
				renameStripRule.SetRemoveActionType( EnumRule.RemoveActionType.TrimSpacesAtHeadTail );
			else if( cmbRenameRemove1.SelectedIndex == 8 )
				renameStripRule.SetRemoveActionType( EnumRule.RemoveActionType.ClearText );

			WindowMain.self.displayRenameOutput();
		}

		private void cmbRenameRemove2_SelectionChanged( object sender, SelectionChangedEventArgs e )
		{
			if( id == -1 ) return;

			RenameStripRule renameStripRule = (RenameStripRule)WindowMain.self.renameRulesMgr.m_lstRenameRules[ id ];

			// Same mapping for trimming: 0 None, 1 FromHead, 2 FromTail.
			if( cmbRenameRemove2.SelectedIndex == 0 )
				renameStripRule.SetTrimActionType( EnumRule.TrimActionType.None );
			else if( cmbRenameRemove2.SelectedIndex == 1 )
				renameStripRule.SetTrimActionType( EnumRule.TrimActionType.FromHead );
			else if( cmbRenameRemove2.SelectedIndex == 2 )
				renameStripRule.SetTrimActionType( EnumRule.TrimActionType.FromTail );

			WindowMain.self.displayRenameOutput();
		}

		private void DockPanel_MouseLeftButtonUp( object sender, MouseButtonEventArgs e )
		{
			// if rename pattern is not empty, reset the pattern when this rule is removed
			if ( WindowMain.self.cmbRenameFunctions.SelectedIndex != 0 )
			{
				// The flag is set before the function combo is reset to its first entry, and only
				// when that combo is not already at index 0.
				WindowMain.self.m_bRenameFunctionChanged = true;
				WindowMain.self.cmbRenameFunctions.SelectedIndex = 0;
			}

			// remove this control from rulesPanel
			WindowMain.self.rulesPanel.Children.RemoveAt( id );

			// adjust rules ids
			for (int i=id; i<WindowMain.self.rulesPanel.Children.Count; i++)
			{
				// The loop starts at id because after RemoveAt the control that was at id+1 now
				// sits at id. For example, removing id 2 from five controls moves the old ids 3
				// and 4 to positions 2 and 3, and they are decremented to match. This control's
				// own id is left unchanged, so RemoveRenameRule below removes the matching rule.
				object ruleCtrl = WindowMain.self.rulesPanel.Children[ i ];
				if ( ruleCtrl is Rule_Source )   ((Rule_Source)   ruleCtrl).id--;
				if ( ruleCtrl is Rule_Strip )    ((Rule_Strip)    ruleCtrl).id--;
				if ( ruleCtrl is Rule_Case )     ((Rule_Case)     ruleCtrl).id--;
				if ( ruleCtrl is Rule_FreeText ) ((Rule_FreeText) ruleCtrl).id--;
				if ( ruleCtrl is Rule_Replace )  ((Rule_Replace)  ruleCtrl).id--;
				if ( ruleCtrl is Rule_Number )   ((Rule_Number)   ruleCtrl).id--;
			}

			// remove this rename rule
			WindowMain.self.renameRulesMgr.RemoveRenameRule( id );
		}

		private void txtBoxPost_Copy4_TextChanged( object sender, TextChangedEventArgs e )
		{
		}

		private void updownCtrl_ValueChanged( object sender, RoutedPropertyChangedEventArgs<object> e )
		{
			if( id == -1 ) return;

			// Out-of-range values are clamped through Dispatcher.BeginInvoke, so the new value is
			// set after this handler returns: below 0 becomes 0, and 100 or more becomes 99. That
			// later assignment raises ValueChanged again with the clamped value.
			if( updownCtrl.Value.ToString() == "" || updownCtrl.Value < 0 )
			{
				Application.Current.Dispatcher.BeginInvoke( new Action( delegate
				{
					updownCtrl.Value = 0;
					updownCtrl.Focus();
				} ) );
			}
			else if( updownCtrl.Value >= 100 )
			{
				Application.Current.Dispatcher.BeginInvoke( new Action( delegate
				{
					updownCtrl.Value = 99;
					updownCtrl.Focus();
				} ) );
			}

			RenameStripRule renameStripRule = (RenameStripRule)WindowMain.self.renameRulesMgr.m_lstRenameRules[ id ];
			renameStripRule.SetCharCount( Convert.ToInt32( updownCtrl.Value ) );
			WindowMain.self.displayRenameOutput();
		}

		private void updownCtrl_PreviewKeyDown( object sender, KeyEventArgs e )
		{
			// While either Shift key is down, every key is swallowed, so shifted digit keys never
			// type their symbols.
			if( Keyboard.IsKeyDown( Key.LeftShift ) || Keyboard.IsKeyDown( Key.RightShift ) )
			{
				e.Handled = true;
				return;
			}

			// Only top-row digits, keypad digits and the listed navigation and editing keys pass
			// through, and all other keys are marked handled. Space is one of the blocked keys,
			// yet it still triggers SnapFocus below.
			if( e.Key < Key.D0 || e.Key > Key.D9 )
				if( e.Key < Key.NumPad0 || e.Key > Key.NumPad9 )
					if( e.Key != Key.Escape && e.Key != Key.Tab &&
						e.Key != Key.Left && e.Key != Key.Up && e.Key != Key.Down && e.Key != Key.Right && e.Key != Key.Return &&
					  e.Key != Key.Delete && e.Key != Key.Back && e.Key != Key.System )
						e.Handled = true;

			// Snap Focus
			if( e.Key == Key.Space )
				WindowMain.self.SnapFocus();
		}

		private void updownCtrl_KeyUp( object sender, KeyEventArgs e )
		{
			// Marking KeyUp handled keeps it from bubbling to the parent controls.
			e.Handled = true;
		}

		private void RuleStrip_DragEnter( object sender, DragEventArgs e )
		{
			// rule source can only move up, it cannot be moved to lower but itself
			if( WindowMain.self.m_clsRealDragSource != null &&
				WindowMain.self.m_clsRealDragSource.Equals( this ) == false )
			{
				// No marker is shown when there is no drag source or when the drag is over its own
				// source. IsMoveUpper decides whether the upper or lower marker appears.
				if ( WindowMain.self.IsMoveUpper( this ) )
					ShowRctUpper();
				else
					ShowRctLower();
			}
		}

		private void RuleStrip_DragLeave( object sender, DragEventArgs e )
		{
			// Both markers are hidden on leave, whichever one was shown.
			HideRctLower();
			HideRctUpper();
		}

		public void ShowRctLower()
		{
			// Each Show and Hide method looks up its storyboard by key and starts it on this
			// control.
			Storyboard sb = ( Storyboard )FindResource( "ShowRctLower" );
			BeginStoryboard( sb );
		}

		public void HideRctLower()
		{
			Storyboard sb = ( Storyboard )FindResource( "HideRctLower" );
			BeginStoryboard( sb );
		}

		public void ShowRctUpper()
		{
			Storyboard sb = ( Storyboard )FindResource( "ShowRctUpper" );
			BeginStoryboard( sb );
		}

		public void HideRctUpper()
		{
			Storyboard sb = ( Storyboard )FindResource( "HideRctUpper" );
			BeginStoryboard( sb );
		}

		private void RuleCtrl_Expanded( object sender, RoutedEventArgs e )
		{
			// When expanded, the lower marker is placed at a fixed top offset of 108 with a right
			// margin of 114. The null check skips the move if the rectangle has not been assigned
			// yet.
			if ( rctLower != null )
				rctLower.Margin = new Thickness( 0, 108, 114, 0 );
		}

		private void RuleCtrl_Collapsed( object sender, RoutedEventArgs e )
		{
			// Goes three levels down the expander's visual tree, taking the first child each time,
			// to reach its header ToggleButton. That button's rendered height becomes the marker's
			// top margin, so the marker sits just under the collapsed header. The cast throws if
			// the template places another element there.
			DependencyObject child1 = VisualTreeHelper.GetChild( expander, 0 );
			DependencyObject child2 = VisualTreeHelper.GetChild( child1, 0 );
			DependencyObject child3 = VisualTreeHelper.GetChild( child2, 0 );
			double top              = ( ( ToggleButton )child3 ).ActualHeight;

      if ( rctLower != null )
				rctLower.Margin = new Thickness( 0, top, 114, 0 );
		}
		#endregion Private_Instance_Method__Event_Handling_Methods
	}
}
