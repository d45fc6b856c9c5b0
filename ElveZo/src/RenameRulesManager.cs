using System;
using System.Collections.Generic;

namespace ElveZo
{
    /// <summary>
    /// The rules of the batch-rename panel, in panel order. Each Rule_* control in rulesPanel has
    /// the rule at the same index here (its id), so adding, removing and moving must be done on
    /// both in step.
    /// </summary>
    public class RenameRulesManager
    {
        public List<RenameRule> m_lstRenameRules;

        public RenameRulesManager()
        {
            m_lstRenameRules = new List<RenameRule>();
        }

        public void AddRenameRule(RenameRule rule)
        {
            m_lstRenameRules.Add(rule);
        }

        public void RemoveRenameRule(int index)
        {
            if (index < 0 || index >= m_lstRenameRules.Count)
                return;
            m_lstRenameRules.RemoveAt(index);
        }

        /// <summary>
        /// Takes the rule out at iFrom and inserts it at iTo, the same Remove/Insert pair the
        /// panel does with the controls: moving 3 to 1 gives index 1, moving 1 to 3 gives index 3.
        /// </summary>
        public void MoveRenameRule(int iFrom, int iTo)
        {
            if (iFrom < 0 || iFrom >= m_lstRenameRules.Count || iTo < 0 || iTo >= m_lstRenameRules.Count)
                return;
            RenameRule rule = m_lstRenameRules[iFrom];
            m_lstRenameRules.RemoveAt(iFrom);
            m_lstRenameRules.Insert(iTo, rule);
        }

        public int GetRuleCount()
        {
            return m_lstRenameRules.Count;
        }

        /// <summary>
        /// The new name of one file: the rules run in panel order on p_strText (the text the
        /// output starts from, "" for a name built from the rules alone). Field and number rules
        /// add to the text, the others change what is there so far. p_fieldValue gives a field's
        /// value of this file (the field names of Rule_Source), and p_nIndex is the file's
        /// position in the selection, which number rules count from.
        /// </summary>
        public string ApplyRenameRules(string p_strText, Func<string, string> p_fieldValue, int p_nIndex)
        {
            string strOutput = p_strText ?? "";
            foreach (RenameRule rule in m_lstRenameRules)
            {
                strOutput = rule.Apply(strOutput, p_fieldValue, p_nIndex) ?? "";
            }
            return strOutput;
        }
    }
}
