/*
 * Builds and edits the batch-rename rule list, where each rule is a user control in rulesPanel
 * paired with an entry in renameRulesMgr at the same position. Rules come from the add-rule
 * context menu, from a preset XML file under the documents folder, or are reordered by drag and
 * drop; after each change displayRenameOutput re-runs the rules over the selected rows and shows
 * one result per line. The panel order, each control's id and the manager's rule order must stay
 * in step, so every path that adds, clears or moves a rule updates both sides.
 * m_bRenameFunctionChanged is set before code changes the preset combo, so its change handler
 * skips that one change.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sid.Windows.Controls;
using ElveZo.UserControls;
using System.Collections.Generic;
using System.Linq;

namespace ElveZo
{

    public partial class WindowMain
	{
        /// <summary>
        /// Reads the preset named p_strFileName from Presets\Batch Renaming and rebuilds the rule
        /// list from it. The two folders are created if absent. A missing file returns at once and
        /// leaves the current rules untouched. Each child element of RenameRules adds one rule in
        /// document order, so the panel and manager end up in file order.
        /// </summary>
        private void LoadRuleFile(string p_strFileName)
        {
            // ensure destination path exists
            
			string docPath = GetMyDocPath();
			if (!Directory.Exists(docPath))
			{
				Directory.CreateDirectory(docPath);
			}
            // The folder path is joined by plain concatenation, so GetMyDocPath must return a path
            // that ends in a separator.
            string strDestPath = docPath + @"Presets\Batch Renaming";
           
            // Anything thrown in this block goes to the catch below. That includes a missing root,
            // a missing attribute (GetNamedItem then returns null) or a non-numeric count. Rules
            // added before the failing element stay in the panel.
            try
            {
                if (!Directory.Exists(strDestPath))
                {
                    Directory.CreateDirectory(strDestPath);
                }
                string strFileDest = strDestPath + @"\\" + p_strFileName + @".xml";
                // A missing file exits before OfflineClear, so selecting a preset whose file has
                // gone keeps the rules already shown.
                if (!File.Exists(strFileDest))
                {
                    return;
                }
                // The old rules are cleared first so the loaded ones get ids starting at 0 and
                // match manager positions.
                OfflineClear();

                // pull in the function combo default
                cmbRenameFunctions.SelectedIndex = 0;

                XmlDocument doc = new XmlDocument();
                doc.Load(strFileDest);
                // If the root is not named RenameRules, main is null and the foreach throws, which
                // lands in the catch.
                XmlNode main = doc.SelectSingleNode("RenameRules");
                string strType = "";
                string removeActionType;
				string trimActionType;
				
                // Child nodes whose name matches no branch, such as XML comments, are skipped
                // without effect.
                foreach (XmlNode c in main)
                {
                    strType = c.Name;
                    if (strType.Equals("Source"))
                    {
                       // AddField also queues the same field as the combo's SelectedItem, and it
                       // sets Text right away, so the value shows before the queued selection
                       // runs.
                       ElveZo.UserControls.Rule_Source devCtrl = AddField(decodeForXML(c.Attributes.GetNamedItem("SourceText").Value));
					   devCtrl.cmbOfflineRenameField.Text = decodeForXML(c.Attributes.GetNamedItem("SourceText").Value);
                    }
                    else if (strType.Equals("Strip"))
                    {
                        // AddStrip(0) leaves the remove combo at index 0, so an unknown
                        // RemoveActionType keeps that first entry. For example, "NumbersOnly" maps
                        // to index 6.
                        ElveZo.UserControls.Rule_Strip devCtrl = AddStrip(0);
                        removeActionType = c.Attributes.GetNamedItem("RemoveActionType").Value;
                        trimActionType = c.Attributes.GetNamedItem("TrimActionType").Value;
                        if (removeActionType.Equals("AllSpaces"))
                            devCtrl.cmbRenameRemove1.SelectedIndex = 1;
                        else if (removeActionType.Equals("DuplicateWords"))
                            devCtrl.cmbRenameRemove1.SelectedIndex = 2;
                        else if (removeActionType.Equals("DeCapAndReCap"))
                            devCtrl.cmbRenameRemove1.SelectedIndex = 3;
                        else if (removeActionType.Equals("NonAlphaNumeric"))
                            devCtrl.cmbRenameRemove1.SelectedIndex = 4;
                        else if (removeActionType.Equals("NonAsciiChars"))
                            devCtrl.cmbRenameRemove1.SelectedIndex = 5;
                        else if (removeActionType.Equals("NumbersOnly"))
                            devCtrl.cmbRenameRemove1.SelectedIndex = 6;
                        else if (removeActionType.Equals("TrimSpacesAtHeadTail"))
                            devCtrl.cmbRenameRemove1.SelectedIndex = 7;
                        else if (removeActionType.Equals("ClearText"))
                            devCtrl.cmbRenameRemove1.SelectedIndex = 8;

                        // Only FromHead (1) and FromTail (2) are mapped; any other trim value
                        // leaves the combo as the new control set it.
                        if (trimActionType.Equals("FromHead"))
                            devCtrl.cmbRenameRemove2.SelectedIndex = 1;
                        else if (trimActionType.Equals("FromTail"))
                            devCtrl.cmbRenameRemove2.SelectedIndex = 2;

                        // Convert.ToInt32 throws FormatException on a non-numeric CharCount, which
                        // aborts the rest of the load.
                        devCtrl.updownCtrl.Value = Convert.ToInt32(c.Attributes.GetNamedItem("CharCount").Value);
                    }
                    else if (strType.Equals("Case"))
                    {
                        ElveZo.UserControls.Rule_Case devCtrl = AddCase();
                        string caseActionType = c.Attributes.GetNamedItem("CaseActionType").Value;
                        // Unrecognised case actions leave the combo at the new control's default
                        // selection.
                        if (caseActionType.Equals("DeCapAndReCap"))
                            devCtrl.cmbRenameOfflineReplace.SelectedIndex = 1;
                        else if (caseActionType.Equals("MakeLowercase"))
                            devCtrl.cmbRenameOfflineReplace.SelectedIndex = 2;
                        else if (caseActionType.Equals("MakeUppercase"))
                            devCtrl.cmbRenameOfflineReplace.SelectedIndex = 3;
                        else if (caseActionType.Equals("MakeTitlecase"))
                            devCtrl.cmbRenameOfflineReplace.SelectedIndex = 4;
                    }
                    else if (strType.Equals("Replace"))
                    {
                        ElveZo.UserControls.Rule_Replace devCtrl = AddReplace();
                        devCtrl.txtBoxRenameReplace.Text = decodeForXML(c.Attributes.GetNamedItem("Source").Value);
                        devCtrl.txtBoxRenameWith.Text = decodeForXML(c.Attributes.GetNamedItem("Target").Value);
                        string strCaseSensitive = c.Attributes.GetNamedItem("CaseSensitive").Value;
                        // bool.ToString() yields "True", so only that exact casing checks the box;
                        // "true" or "1" leaves it unchecked.
                        if (strCaseSensitive.Equals(true.ToString()))
                            devCtrl.chkSensitive.IsChecked = true;
                        else
                            devCtrl.chkSensitive.IsChecked = false;
                    }
                    else if (strType.Equals("FreeText"))
                    {
                        ElveZo.UserControls.Rule_FreeText devCtrl = AddFreeText();
                        devCtrl.txtBoxFreeText.Text = decodeForXML(c.Attributes.GetNamedItem("FreeText").Value);
                    }
                    else if (strType.Equals("Number"))
                    {
                        ElveZo.UserControls.Rule_Number devCtrl = AddNumber();
                        devCtrl.txtBoxPre.Text = decodeForXML(c.Attributes.GetNamedItem("Pre").Value);
                        devCtrl.txtBoxPost.Text = decodeForXML(c.Attributes.GetNamedItem("Post").Value);
                        // StartNum and MinDigits must be integer text, or the load stops here
                        // through the catch.
                        devCtrl.numberCtrlStart.Value = Convert.ToInt32(c.Attributes.GetNamedItem("StartNum").Value);
                        devCtrl.numberCtrlMinDigits.Value = Convert.ToInt32(c.Attributes.GetNamedItem("MinDigits").Value);
                    }
					else if (strType.Equals("RenameDest"))
					{
						// The destination combos are restored by stored index, so a file saved
						// with a different list order selects a different entry.
						int nDestField = Convert.ToInt32(decodeForXML(c.Attributes.GetNamedItem("DestField").Value));
						cmbRenameCopyFields.SelectedIndex = nDestField;
						int nDestRule = Convert.ToInt32(decodeForXML(c.Attributes.GetNamedItem("DestRule").Value));
						cmbRenameCopy.SelectedIndex = nDestRule;
						int nDestSep = Convert.ToInt32(decodeForXML(c.Attributes.GetNamedItem("DestSep").Value));
						cmbRenameSeparator_Copy.SelectedIndex = nDestSep;
					}
					else if (strType.Equals("RenamePreset"))
					{
						// The flag is raised just before the combo change so its SelectionChanged
						// handler skips the reload that selecting a preset would otherwise
						// trigger.
						int nPreset = Convert.ToInt32(decodeForXML(c.Attributes.GetNamedItem("Preset").Value));
						// ugly, need to ignore next change
						m_bRenameFunctionChanged = true;
						cmbRenameFunctions.SelectedIndex = nPreset;
						
					}
                }
                // The preview is refreshed once after all rules are in place, not per rule.
                displayRenameOutput();
            }
            catch (Exception ex)
            {
                // Errors are both shown to the user and written to the log with the full exception
                // text.
                ShowError("\r\nLoadRuleFile() Error: ", ex.Message);
                Utils.LogWrite(LogEventType.Error, "LoadRuleFile: " + ex);
            }
        }
        // ToolBar RenameBox stuff
        private void btnOfflineAddRule_Click(object sender, RoutedEventArgs e)
        {
            // The menu is built on first use and then reused for every later click.
            if (cxAddRule == null)
            {
                createContextMenuForAddRule();
            }

            Button btn = (Button)sender;

            // Anchoring the menu to the clicked button makes it open beside that button.
            cxAddRule.PlacementTarget = btn;
            cxAddRule.IsOpen = true;
        }


        /// <summary>
        /// Empties the panel, then removes manager rules one by one from the last index down to 0.
        /// Walking backwards keeps each remaining index in range if removal shifts later entries. A
        /// null manager only clears the panel.
        /// </summary>
        private void OfflineClear()
        {
            rulesPanel.Children.Clear();
           
            if (renameRulesMgr != null)
            {
                int iCount = renameRulesMgr.GetRuleCount();
                for (int i = iCount - 1; i >= 0; i--)
                {
                    renameRulesMgr.RemoveRenameRule(i);
                }
            }
        }
        /// <summary>
        /// Clear button: drops all rules, resets the preset combo to its first entry when needed,
        /// and refreshes the preview so it shows the output of an empty rule set.
        /// </summary>
        private void btnOfflineClear_Click(object sender, RoutedEventArgs e)
        {
            OfflineClear();
            if (cmbRenameFunctions.SelectedIndex != 0)
                cmbRenameFunctions.SelectedIndex = 0;
            displayRenameOutput();
        }



        /// <summary>
        /// The child count before an add is the position the new control takes, so the id equals
        /// its panel index and its manager index.
        /// </summary>
        private int GetControlID()
        {
            return rulesPanel.Children.Count;
        }

        /// <summary>
        /// Adds a field-source rule control and its manager rule at the end of both lists. The
        /// field defaults to "description" when called from the menu.
        /// </summary>
        private ElveZo.UserControls.Rule_Source AddField(String field = "description")
        {
            ElveZo.UserControls.Rule_Source devCtrl = new ElveZo.UserControls.Rule_Source();
            devCtrl.id = GetControlID();
            rulesPanel.Children.Add(devCtrl);
            // register the rule in the rename manager
            RenameSourceRule sourceRule = new RenameSourceRule();
            // The manager rule is appended in the same call as the control, which keeps their
            // positions matched.
            renameRulesMgr.AddRenameRule(sourceRule);
            // The combo selection is queued on the dispatcher, so it runs after this method
            // returns and the control is already in the panel.
            self.Dispatcher.BeginInvoke(new Action(() =>
            {
                devCtrl.cmbOfflineRenameField.SelectedItem = field;
            }));
            return devCtrl;
        }

        /// <summary>
        /// Menu handler for Field. A manual add detaches the list from the chosen preset, so the
        /// combo goes back to index 0, with the flag set so its handler skips that change.
        /// </summary>
        private void click_Field(object sender, RoutedEventArgs e)
        {
            if (cmbRenameFunctions.SelectedIndex != 0)
            {
                m_bRenameFunctionChanged = true;
                cmbRenameFunctions.SelectedIndex = 0;
            }
            AddField();
            displayRenameOutput();
        }

        /// <summary>
        /// Adds a strip rule control and manager rule; idx is the remove-combo entry to preselect.
        /// </summary>
        private ElveZo.UserControls.Rule_Strip AddStrip(int idx = 0)
        {
            ElveZo.UserControls.Rule_Strip devCtrl = new ElveZo.UserControls.Rule_Strip();
            devCtrl.id = GetControlID();
            rulesPanel.Children.Add(devCtrl);

            // register the rule in the rename manager
            RenameStripRule stripRule = new RenameStripRule();
            renameRulesMgr.AddRenameRule(stripRule);

            // set ui list value
            devCtrl.cmbRenameRemove1.SelectedIndex = idx;

            return devCtrl;
        }

        /// <summary>
        /// Menu handler for Strip; same preset reset as the other add handlers, then adds a strip
        /// rule at its first remove option.
        /// </summary>
        private void click_Strip(object sender, RoutedEventArgs e)
        {
            if (cmbRenameFunctions.SelectedIndex != 0)
            {
                m_bRenameFunctionChanged = true;
                cmbRenameFunctions.SelectedIndex = 0;
            }
            AddStrip(0);
            displayRenameOutput();
        }

        /// <summary>
        /// Adds a case rule control and its manager rule at the end of both lists.
        /// </summary>
        private ElveZo.UserControls.Rule_Case AddCase()
        {
            ElveZo.UserControls.Rule_Case devCtrl = new ElveZo.UserControls.Rule_Case();
            devCtrl.id = GetControlID();
            rulesPanel.Children.Add(devCtrl);
            // register the rule in the rename manager
            RenameCaseRule caseRule = new RenameCaseRule();
            renameRulesMgr.AddRenameRule(caseRule);
            return devCtrl;
        }

        /// <summary>
        /// Menu handler for Case; resets the preset combo, adds the rule and refreshes the preview.
        /// </summary>
        private void click_Case(object sender, RoutedEventArgs e)
        {
            if (cmbRenameFunctions.SelectedIndex != 0)
            {
                m_bRenameFunctionChanged = true;
                cmbRenameFunctions.SelectedIndex = 0;
            }
            AddCase();
            displayRenameOutput();
        }

        /// <summary>
        /// Adds a replace rule control and its manager rule at the end of both lists.
        /// </summary>
        private ElveZo.UserControls.Rule_Replace AddReplace()
        {
            ElveZo.UserControls.Rule_Replace devCtrl = new ElveZo.UserControls.Rule_Replace();
            devCtrl.id = GetControlID();
            rulesPanel.Children.Add(devCtrl);
            // register the rule in the rename manager
            RenameReplaceRule replaceRule = new RenameReplaceRule();
            renameRulesMgr.AddRenameRule(replaceRule);
            return devCtrl;
        }

        /// <summary>
        /// Menu handler for Replace; resets the preset combo, adds the rule and refreshes the
        /// preview.
        /// </summary>
        private void click_Replace(object sender, RoutedEventArgs e)
        {
            if (cmbRenameFunctions.SelectedIndex != 0)
            {
                m_bRenameFunctionChanged = true;
                cmbRenameFunctions.SelectedIndex = 0;
            }
            AddReplace();
            displayRenameOutput();
        }

        /// <summary>
        /// Adds a free-text rule control and its manager rule at the end of both lists.
        /// </summary>
        private ElveZo.UserControls.Rule_FreeText AddFreeText()
        {
            ElveZo.UserControls.Rule_FreeText devCtrl = new ElveZo.UserControls.Rule_FreeText();
            devCtrl.id = GetControlID();
            rulesPanel.Children.Add(devCtrl);
            // register the rule in the rename manager
            RenameFreeTextRule freeTextRule = new RenameFreeTextRule();
            renameRulesMgr.AddRenameRule(freeTextRule);
            return devCtrl;
        }

        /// <summary>
        /// Menu handler for Your Text; resets the preset combo, adds the rule and refreshes the
        /// preview.
        /// </summary>
        private void click_FreeText(object sender, RoutedEventArgs e)
        {
            if (cmbRenameFunctions.SelectedIndex != 0)
            {
                m_bRenameFunctionChanged = true;
                cmbRenameFunctions.SelectedIndex = 0;
            }
            AddFreeText();
            displayRenameOutput();
        }

        /// <summary>
        /// Adds a number rule control and its manager rule at the end of both lists.
        /// </summary>
        private ElveZo.UserControls.Rule_Number AddNumber()
        {
            ElveZo.UserControls.Rule_Number devCtrl = new ElveZo.UserControls.Rule_Number();
            devCtrl.id = GetControlID();
            rulesPanel.Children.Add(devCtrl);
            // register the rule in the rename manager
            RenameNumberRule numberRule = new RenameNumberRule();
            renameRulesMgr.AddRenameRule(numberRule);
            return devCtrl;
        }

        /// <summary>
        /// Menu handler for Number; resets the preset combo, adds the rule and refreshes the
        /// preview.
        /// </summary>
        private void click_Number(object sender, RoutedEventArgs e)
        {
            if (cmbRenameFunctions.SelectedIndex != 0)
            {
                m_bRenameFunctionChanged = true;
                cmbRenameFunctions.SelectedIndex = 0;
            }
            AddNumber();
            displayRenameOutput();
        }

        /// <summary>
        /// Arms a possible drag only when the press lands on a child element, not on the empty
        /// panel background.
        /// </summary>
        private void rulesPanel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Store the mouse position
            if (e.Source != rulesPanel)
            {
                m_bDown = true;
                m_clsStartPoint = e.GetPosition(rulesPanel);
            }
        }

        /// <summary>
        /// On release, disarms the drag and frees the mouse capture taken when a drag started.
        /// </summary>
        private void rulesPanel_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Reset the field
			m_bDown = false;
			if (m_clsRealDragSource != null)
			{
				m_bDragging = false;
                m_clsRealDragSource.ReleaseMouseCapture();
			}
        }

        /// <summary>
        /// Starts a drag once the pointer, with the button still down, has moved past the system
        /// drag threshold on either axis. For example, with a threshold of 4, moving 5 pixels
        /// sideways starts it.
        /// </summary>
        private void rulesPanel_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            rulesPanel.Cursor = System.Windows.Input.Cursors.Hand;
            // If the mouse moves a minimum distance while the button is 
            // down, initiate a drag-drop operation                 
            if (m_bDown && !m_bDragging)
            {
                // Both distances are measured from the press point recorded in
                // PreviewMouseLeftButtonDown, in panel coordinates.
                if ((Math.Abs(e.GetPosition(rulesPanel).X - m_clsStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance) ||
                    (Math.Abs(e.GetPosition(rulesPanel).Y - m_clsStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance))
                {
                    m_bDragging = true;
                    // The element under the pointer becomes the real drag source; the Drop handler
                    // moves it and looks up its rule id.
                    m_clsRealDragSource = e.Source as UIElement;
                    m_clsRealDragSource.CaptureMouse();
                    // A separate dummy element is passed as the drag source, while the data object
                    // carries the real element under the "UIElement" format. DoDragDrop returns
                    // only when the drag ends.
                    DragDrop.DoDragDrop(m_clsDummyDragSource, new DataObject("UIElement", e.Source, true), DragDropEffects.Move);
                }
            }
        }

        /// <summary>
        /// Accepts only drags that carry the "UIElement" format, and shows them as a move.
        /// </summary>
        private void rulesPanel_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent("UIElement"))
            {
                e.Effects = DragDropEffects.Move;
            }
        }

        /// <summary>
        /// Moves the dragged control to the position of the control it was dropped on. It then
        /// applies the same move in the manager and renumbers every id to its new panel index.
        /// </summary>
        private void rulesPanel_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (m_clsRealDragSource != null && e.Data.GetDataPresent("UIElement"))
            {
                // e.Source is the rule control under the drop point; if it is not a panel child,
                // the index stays -1 and nothing moves.
                UIElement elem1 = e.Source as UIElement;

                // find the index of elem1
                int iIndex1 = -1;
                int iIndex = 0;
                int iRuleIndex = -1;
                foreach (UIElement elem in this.rulesPanel.Children)
                {
                    if (elem.Equals(elem1))
                    {
                        iIndex1 = iIndex;
                        break;
                    }
                    iIndex++;
                }
                // Remove then Insert at the target's old index puts the source after the target
                // when dragging down, and before it when dragging up. For example, dragging 0 onto
                // 2 gives order 1,2,0; dragging 3 onto 1 gives 0,3,1,2.
                if (iIndex1 != -1)
                {
                    this.rulesPanel.Children.Remove(this.m_clsRealDragSource);
                    this.rulesPanel.Children.Insert(iIndex1, this.m_clsRealDragSource);
                    // Only these six rule types carry an id; any other element leaves iRuleIndex
                    // at -1 and the manager is not moved.
                    ElveZo.UserControls.Rule_Source ruleSrc = m_clsRealDragSource as ElveZo.UserControls.Rule_Source;
                    ElveZo.UserControls.Rule_Strip ruleStrip = m_clsRealDragSource as ElveZo.UserControls.Rule_Strip;
                    ElveZo.UserControls.Rule_Case ruleCase = m_clsRealDragSource as ElveZo.UserControls.Rule_Case;
                    ElveZo.UserControls.Rule_FreeText ruleText = m_clsRealDragSource as ElveZo.UserControls.Rule_FreeText;
                    ElveZo.UserControls.Rule_Replace ruleReplace = m_clsRealDragSource as ElveZo.UserControls.Rule_Replace;
                    ElveZo.UserControls.Rule_Number ruleNumber  = m_clsRealDragSource as ElveZo.UserControls.Rule_Number;
                    if (ruleSrc != null)
                    {
                        iRuleIndex = ruleSrc.id;
                    }
                    else if (ruleStrip != null)
                    {
                        iRuleIndex = ruleStrip.id;
                    }
                    else if (ruleCase != null)
                    {
                        iRuleIndex = ruleCase.id;
                    }
                    else if (ruleText != null)
                    {
                        iRuleIndex = ruleText.id;
                    }
                    else if (ruleReplace != null)
                    {
                        iRuleIndex = ruleReplace.id;
                    }
                    else if (ruleNumber != null)
                    {
                        iRuleIndex = ruleNumber.id;
                    }
                    if (iRuleIndex != -1)
                    {
                        // The manager is given the source's old position (its id) and the target
                        // index, the same move just made in the panel.
                        this.renameRulesMgr.MoveRenameRule(iRuleIndex, iIndex1);
                        // reset the Ids to match the panel indices
                        for (int i = 0; i < self.rulesPanel.Children.Count; i++)
                        {
                            // After the move every id is out of date, so each rule control gets
                            // its panel index as its new id and has both drop-marker rectangles
                            // hidden.
                            object elem = self.rulesPanel.Children[i];
                            ruleSrc = elem as ElveZo.UserControls.Rule_Source;
                            ruleStrip = elem as ElveZo.UserControls.Rule_Strip;
                            ruleCase = elem as ElveZo.UserControls.Rule_Case;
                            ruleText = elem as ElveZo.UserControls.Rule_FreeText;
                            ruleReplace = elem as ElveZo.UserControls.Rule_Replace;
                            ruleNumber = elem as ElveZo.UserControls.Rule_Number;
                            if (ruleSrc != null)
                            {
                                ruleSrc.id = i;
                                ruleSrc.HideRctLower();
                                ruleSrc.HideRctUpper();
                            }
                            else if (ruleStrip != null)
                            {
                                ruleStrip.id = i;
                                ruleStrip.HideRctLower();
                                ruleStrip.HideRctUpper();
                            }
                            else if (ruleCase != null)
                            {
                                ruleCase.id = i;
                                ruleCase.HideRctLower();
                                ruleCase.HideRctUpper();
                            }
                            else if (ruleText != null)
                            {
                                ruleText.id = i;
                                ruleText.HideRctLower();
                                ruleText.HideRctUpper();
                            }
                            else if (ruleReplace != null)
                            {
                                ruleReplace.id = i;
                                ruleReplace.HideRctLower();
                                ruleReplace.HideRctUpper();
                            }
                            else if (ruleNumber != null)
                            {
                                ruleNumber.id = i;
                                ruleNumber.HideRctLower();
                                ruleNumber.HideRctUpper();
                            }
                        }
                    }
                    // The preview is refreshed even when no rule id was found, since the panel
                    // order may still have changed.
                    self.displayRenameOutput();
                }

                // Reset the field
                m_bDown = false;
                // Clears the drag state here too, because a completed drop may not be followed by
                // a button-up on the panel.
                m_bDragging = false;
                m_clsRealDragSource.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Returns true when the control being dragged currently sits below elem. Its id, equal to
        /// its panel index, is greater than elem's index, so a drop on elem would move it upward.
        /// Returns false if elem is not in the panel or no drag source is a rule control.
        /// </summary>
        public bool IsMoveUpper(UIElement elem)
        {
            bool bResult = false;
            int iIndex1 = -1;
            int iIndex = 0;
            int iRuleIndex = -1;
            // Finds elem's position by a linear scan of the panel children.
            foreach (UIElement uiElem in this.rulesPanel.Children)
            {
                if (uiElem.Equals(elem))
                {
                    iIndex1 = iIndex;
                    break;
                }
                iIndex++;
            }
            if (iIndex1 != -1)
            {
                // The comparison uses the drag source's id, not elem's, so the result depends on
                // m_clsRealDragSource being set.
                ElveZo.UserControls.Rule_Source ruleSrc = m_clsRealDragSource as ElveZo.UserControls.Rule_Source;
                ElveZo.UserControls.Rule_Strip ruleStrip = m_clsRealDragSource as ElveZo.UserControls.Rule_Strip;
                ElveZo.UserControls.Rule_Case ruleCase = m_clsRealDragSource as ElveZo.UserControls.Rule_Case;
                ElveZo.UserControls.Rule_FreeText ruleText = m_clsRealDragSource as ElveZo.UserControls.Rule_FreeText;
                ElveZo.UserControls.Rule_Replace ruleReplace = m_clsRealDragSource as ElveZo.UserControls.Rule_Replace;
                ElveZo.UserControls.Rule_Number ruleNumber = m_clsRealDragSource as ElveZo.UserControls.Rule_Number;
                if (ruleSrc != null)
                {
                    iRuleIndex = ruleSrc.id;
                }
                else if (ruleStrip != null)
                {
                    iRuleIndex = ruleStrip.id;
                }
                else if (ruleCase != null)
                {
                    iRuleIndex = ruleCase.id;
                }
                else if (ruleText != null)
                {
                    iRuleIndex = ruleText.id;
                }
                else if (ruleReplace != null)
                {
                    iRuleIndex = ruleReplace.id;
                }
                else if (ruleNumber != null)
                {
                    iRuleIndex = ruleNumber.id;
                }
                // For example, dragging the rule with id 4 over the control at index 1 gives true;
                // dragging id 1 over index 4 gives false.
                if (iRuleIndex != -1 && iRuleIndex > iIndex1)
                {
                    bResult = true;
                }
            }

            return bResult;
        }

        // user presets
        private void lstBoxUserPreset_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A null selection, such as after UnselectAll, does nothing, which stops the reset
            // below from running twice.
            if ( lstUserPreset.SelectedItem != null)
            {
                // If Clear Rules is selected
                if (lstUserPreset.SelectedIndex == 0)
                {
                    // Index 0 is the "(clear rules)" entry that lstBoxUserPreset_Loaded always
                    // inserts first.
                    OfflineClear();
                    if (cmbRenameFunctions.SelectedIndex != 0)
                        cmbRenameFunctions.SelectedIndex = 0;
                    displayRenameOutput();
                    // Unselecting lets the same clear entry be picked again, since reselecting a
                    // selected item raises no change.
                    lstUserPreset.UnselectAll();
                }
                else
                {
                    //load preset
                    ListBoxItem lstBoxItems = (ListBoxItem)lstUserPreset.SelectedItem;
                    // The item text is the file name without extension, which is the key
                    // LoadRuleFile expects.
                    string strKey = lstBoxItems.Content.ToString();
                    LoadRuleFile(strKey);
                }
            }
            // e may be null, so this handler can also be called directly from code.
            if (e != null)
                e.Handled = true;
        }


        // user presets
        private void lstBoxUserPreset_Loaded()
        {
            // Rebuilds the preset list from the XML files in Presets\Batch Renaming. If the
            // documents folder or the preset folder is missing, the list stays empty, without even
            // the clear entry.
            lstUserPreset.Items.Clear();
			string docPath = GetMyDocPath();
			if (Directory.Exists(docPath))
			{
				string strSrcPath = docPath + @"Presets\Batch Renaming";
				if (Directory.Exists(strSrcPath))
				{
					string[] files = Directory.GetFiles(strSrcPath, "*.xml");
					ListBoxItem lstBoxItem;
					// clear rules
					lstBoxItem = new ListBoxItem();
					// "(clear rules)" has no extension, so GetFileNameWithoutExtension returns it
					// as is; this item must stay first because index 0 is treated as clear
					// elsewhere.
					lstBoxItem.Content = System.IO.Path.GetFileNameWithoutExtension("(clear rules)");
					lstBoxItem.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 174, 185, 194));
					lstUserPreset.Items.Add(lstBoxItem);
					foreach (string file in files)
					{
						// A file named default is left out of the list.
						if (!System.IO.Path.GetFileNameWithoutExtension(file).Equals("default"))
						{
							lstBoxItem = new ListBoxItem();
							lstBoxItem.Content = System.IO.Path.GetFileNameWithoutExtension(file);
							lstBoxItem.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 174, 185, 194));
							lstUserPreset.Items.Add(lstBoxItem);
						}
					}
				}
			}
        }

        /// <summary>
        /// Delete removes the selected preset's list item and file after confirmation. Index 0, the
        /// clear entry, cannot be deleted.
        /// </summary>
        private void lstBoxUserPreset_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Deletion needs a selection other than the clear entry at index 0.
            if (e.Key == Key.Delete && lstUserPreset.SelectedItem != null && lstUserPreset.SelectedIndex != 0)
            {
                int nIndex = lstUserPreset.SelectedIndex;
                ListBoxItem lstBoxItems = (ListBoxItem)lstUserPreset.Items[nIndex];
                string strKey = lstBoxItems.Content.ToString();
				string docPath = GetMyDocPath();
				if (Directory.Exists(docPath))
				{
					string strSrcPath = docPath + @"Presets\Batch Renaming";
					if (Directory.Exists(strSrcPath))
					{
						string strFileDest = strSrcPath + @"\\" + strKey + @".xml";

						if (File.Exists(strFileDest))
						{
							// Nothing changes unless the user answers Yes; if the file is already
							// gone, the item stays listed.
							if (ShowQuestion(string.Format("\r\nAre you sure you want to Delete the preset named...\r\n'{0}'?" , strKey),
								  "This action can NOT be undone.\r\n\r\nFYI: you can Copy,Delete & Rename presets in bulk at\r\n~Documents\\ElveZo\\Presets\\Batch Renaming") == TaskDialogResult.Yes)
							{
								lstUserPreset.Items.RemoveAt(nIndex);
								// Selecting index 0 raises SelectionChanged with the clear entry,
								// which clears the rules, resets the preset combo and unselects.
								lstUserPreset.SelectedIndex = 0;
								File.Delete(strFileDest);
							}
						}
					}
				}
            }
            // Every key press in the list is marked handled, not only Delete.
            e.Handled = true;
        }

        #region Batch rename panel

        /// <summary>
        /// Holds the rule objects in the same order as the rulesPanel controls. The Add methods
        /// call it without a null check, while OfflineClear and displayRenameOutput tolerate null.
        /// </summary>
        public RenameRulesManager renameRulesMgr;

        /// <summary>
        /// The rule control being dragged in rulesPanel.
        /// </summary>
        public UIElement m_clsRealDragSource;

        /// <summary>
        /// Set before the preset combo is changed from code, so its change handler skips once.
        /// </summary>
        public bool m_bRenameFunctionChanged;

        /// <summary>
        /// True between a press on a rule control and button-up or drop; arms drag detection in
        /// PreviewMouseMove.
        /// </summary>
        private bool m_bDown;
        /// <summary>
        /// True while a drag is running, so further mouse moves do not start a second DoDragDrop.
        /// </summary>
        private bool m_bDragging;
        /// <summary>
        /// Press position in rulesPanel coordinates, measured against the drag threshold.
        /// </summary>
        private Point m_clsStartPoint;
        /// <summary>
        /// Add-rule menu, created lazily by btnOfflineAddRule_Click.
        /// </summary>
        private ContextMenu cxAddRule;

        /// <summary>
        /// Shows what the rules make of the selected sounds, one line each.
        /// </summary>
        public void displayRenameOutput()
        {
            // Returns quietly until the rules manager exists.
            if (renameRulesMgr == null)
                return;
            try
            {
                // Builds one output line per selected row, passing the row's position i so
                // position-dependent rules can use it.
                List<SelectedRow> rows = GetFilesInfo();
                var lines = new List<string>();
                for (int i = 0; i < rows.Count; i++)
                {
                    SelectedRow row = rows[i];
                    Dictionary<string, string> record = null;
                    // Supplies field values to the rules. "filename" and "description" come
                    // straight from the row; any other field loads the row's database record once,
                    // on first request, and reuses it for later fields of the same row.
                    Func<string, string> fieldValue = field =>
                    {
                        if (field == "filename")
                            return row.sFilenameOnly;
                        if (field == "description")
                            return row.sDescription;
                        // Rows with id 0 or less get an empty record, so every other field yields
                        // "" for them.
                        if (record == null)
                            record = row.id > 0 ? dbc.getRecordFromDB(row.id) : new Dictionary<string, string>();
                        string value;
                        return record != null && record.TryGetValue(field, out value) ? value : "";
                    };
                    // The rules start from an empty string and build the new name from fields,
                    // text and numbers.
                    lines.Add(renameRulesMgr.ApplyRenameRules("", fieldValue, i));
                }
                txtRenameTransferOutput.Text = string.Join(Environment.NewLine, lines);
                // The clear button is enabled only while at least one rule exists.
                btnOfflineClear.IsEnabled = renameRulesMgr.GetRuleCount() > 0;
            }
            catch (Exception ex)
            {
                // Errors here are only logged; the previous output text stays on screen.
                Utils.LogWrite(LogEventType.Error, "displayRenameOutput: " + ex.Message);
            }
        }

        /// <summary>
        /// True for a key that types a character not allowed in file names (\ / : * ? " &lt; &gt; |).
        /// </summary>
        public bool CheckInvalidChar(Key key)
        {
            // The shift state is read from the live keyboard when the method is called, not from
            // the key event.
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            switch (key)
            {
                // These keys are rejected with or without shift, since both characters they type,
                // as the comments give them, are invalid.
                case Key.Oem5:          // \ and |
                case Key.OemBackslash:
                case Key.Oem2:          // / and ?
                case Key.Divide:
                case Key.Multiply:
                    return true;
                // These keys type an allowed character unshifted (for example "." on OemPeriod)
                // and an invalid one with shift (">"), so the result equals the shift state.
                case Key.Oem1:          // :
                case Key.D8:            // *
                case Key.OemComma:      // <
                case Key.OemPeriod:     // >
                case Key.OemQuotes:     // "
                    return shift;
            }
            // Every other key is allowed.
            return false;
        }

        /// <summary>
        /// The add-rule menu of the rename panel.
        /// </summary>
        private void createContextMenuForAddRule()
        {
            // Rebuilt only if cxAddRule is null; the handlers added here stay attached for the
            // menu's lifetime.
            cxAddRule = new ContextMenu();
            // The named style is optional; without it the menu keeps the default look.
            Style style = TryFindResource("BHContextMenu") as Style;
            if (style != null)
                cxAddRule.Style = style;
            // Item order here is the order shown in the menu.
            AddRuleMenuItem("Field", click_Field);
            AddRuleMenuItem("Strip", click_Strip);
            AddRuleMenuItem("Case", click_Case);
            AddRuleMenuItem("Replace", click_Replace);
            AddRuleMenuItem("Your Text", click_FreeText);
            AddRuleMenuItem("Number", click_Number);
        }

        /// <summary>
        /// Appends one menu item to cxAddRule, so the menu must exist before this is called.
        /// </summary>
        private void AddRuleMenuItem(string header, RoutedEventHandler handler)
        {
            var item = new MenuItem();
            item.Header = header;
            item.Click += handler;
            cxAddRule.Items.Add(item);
        }

        /// <summary>
        /// The field rules choose from the database fields (without the rating).
        /// </summary>
        private void bindFieldsForOffLineRename()
        {
            // The fields listed are those in settings except rating, scene, take and tape, kept in
            // settings order.
            List<string> fields = settings.detailsFieldsString
                .Where(f => f != "rating" && f != "scene" && f != "take" && f != "tape")
                .ToList();
            int selected = cmbRenameCopyFields.SelectedIndex;
            // Items must be empty before ItemsSource is assigned, or WPF throws
            // InvalidOperationException.
            cmbRenameCopyFields.Items.Clear();
            cmbRenameCopyFields.ItemsSource = fields;
            // The prior selection is kept when it is still in range; otherwise the first field is
            // selected. For example, index 7 with only 5 fields becomes 0.
            cmbRenameCopyFields.SelectedIndex = selected >= 0 && selected < fields.Count ? selected : 0;
            // Each field-source rule control already in the panel rebinds its own field list too.
            foreach (UIElement child in rulesPanel.Children)
            {
                var source = child as ElveZo.UserControls.Rule_Source;
                if (source != null)
                    source.bindSourceFieldsForOffLineRename();
            }
        }

        /// <summary>
        /// Escapes text for the attributes of rule and library files.
        /// </summary>
        public static string encodeForXML(string s)
        {
            // Null returns "" and "" returns itself.
            if (string.IsNullOrEmpty(s))
                return s ?? "";
            // "&" is replaced first so the ampersands introduced by the later replacements are not
            // escaped again. For example, "a<b" becomes "a&lt;b", not "a&amp;lt;b".
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        /// <summary>
        /// Reverses the XML escapes of rule and library files.
        /// </summary>
        public static string decodeForXML(string s)
        {
            // Null returns "" and "" returns itself.
            if (string.IsNullOrEmpty(s))
                return s ?? "";
            // "&amp;" is replaced last, so escaped entity text survives. For example, "&amp;lt;"
            // becomes "&lt;" rather than "<", the reverse of encodeForXML.
            return s.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }

        #endregion

    }
}
