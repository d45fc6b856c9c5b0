using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ElveZo
{
    /// <summary>
    /// Case choices of the Case rule, in the order of Rule_Case's combo box and as named in the
    /// preset XML (CaseActionType attribute).
    /// </summary>
    public enum CaseActionType
    {
        None,
        DeCapAndReCap,
        MakeLowercase,
        MakeUppercase,
        MakeTitlecase
    }

    /// <summary>
    /// Choices of the Strip rule, in the order of Rule_Strip's two combo boxes and as named in the
    /// preset XML (RemoveActionType and TrimActionType attributes).
    /// </summary>
    public static class EnumRule
    {
        public enum RemoveActionType
        {
            None,
            AllSpaces,
            DuplicateWords,
            DeCapAndReCap,
            NonAlphaNumeric,
            NonAsciiChars,
            NumbersOnly,
            TrimSpacesAtHeadTail,
            ClearText
        }

        public enum TrimActionType
        {
            None,
            FromHead,
            FromTail
        }
    }

    /// <summary>
    /// One rule of the batch-rename panel. Apply gets the output built by the rules before it and
    /// returns it with this rule applied.
    /// </summary>
    public abstract class RenameRule
    {
        public abstract string Apply(string p_strText, Func<string, string> p_fieldValue, int p_nIndex);
    }

    /// <summary>
    /// "Field": adds the value of a field of the file (description when nothing is chosen yet).
    /// </summary>
    public class RenameSourceRule : RenameRule
    {
        private string m_strSourceText = "description";

        public void SetSourceText(string p_strField)
        {
            m_strSourceText = p_strField;
        }

        public override string Apply(string p_strText, Func<string, string> p_fieldValue, int p_nIndex)
        {
            if (string.IsNullOrEmpty(m_strSourceText) || p_fieldValue == null)
                return p_strText;
            return p_strText + (p_fieldValue(m_strSourceText) ?? "");
        }
    }

    /// <summary>
    /// "Strip": first cuts CharCount characters from the head or the tail, then removes what the
    /// remove choice names. A count larger than the text leaves it empty.
    /// </summary>
    public class RenameStripRule : RenameRule
    {
        private EnumRule.RemoveActionType m_removeActionType = EnumRule.RemoveActionType.None;
        private EnumRule.TrimActionType m_trimActionType = EnumRule.TrimActionType.None;
        private int m_nCharCount = 0;

        public void SetRemoveActionType(EnumRule.RemoveActionType p_type)
        {
            m_removeActionType = p_type;
        }

        public void SetTrimActionType(EnumRule.TrimActionType p_type)
        {
            m_trimActionType = p_type;
        }

        public void SetCharCount(int p_nCount)
        {
            m_nCharCount = p_nCount;
        }

        public override string Apply(string p_strText, Func<string, string> p_fieldValue, int p_nIndex)
        {
            string text = p_strText;
            if (m_nCharCount > 0)
            {
                int n = Math.Min(m_nCharCount, text.Length);
                if (m_trimActionType == EnumRule.TrimActionType.FromHead)
                    text = text.Substring(n);
                else if (m_trimActionType == EnumRule.TrimActionType.FromTail)
                    text = text.Substring(0, text.Length - n);
            }

            switch (m_removeActionType)
            {
                case EnumRule.RemoveActionType.AllSpaces:
                    text = Utils.RemoveSpaces(text);
                    break;
                case EnumRule.RemoveActionType.DuplicateWords:
                    text = Utils.RemoveDuplicateWords(text);
                    break;
                case EnumRule.RemoveActionType.DeCapAndReCap:
                    text = Utils.DecapRecap(text);
                    break;
                case EnumRule.RemoveActionType.NonAlphaNumeric:
                    text = Utils.RemoveNonAlphaNumeric(text);
                    break;
                case EnumRule.RemoveActionType.NonAsciiChars:
                    text = Utils.RemoveNonAscii(text);
                    break;
                case EnumRule.RemoveActionType.NumbersOnly:
                    text = Utils.RemoveNumbers(text);
                    break;
                case EnumRule.RemoveActionType.TrimSpacesAtHeadTail:
                    text = text.Trim();
                    break;
                case EnumRule.RemoveActionType.ClearText:
                    text = "";
                    break;
            }
            return text;
        }
    }

    /// <summary>
    /// "Case": DeCap &amp; ReCap capitalises after spaces only ("door-SLAM" gives "Door-slam"),
    /// title case after every word break ("Door-Slam").
    /// </summary>
    public class RenameCaseRule : RenameRule
    {
        private CaseActionType m_caseActionType = CaseActionType.None;

        public void SetCaseActionType(CaseActionType p_type)
        {
            m_caseActionType = p_type;
        }

        public override string Apply(string p_strText, Func<string, string> p_fieldValue, int p_nIndex)
        {
            switch (m_caseActionType)
            {
                case CaseActionType.DeCapAndReCap:
                    return Utils.DecapRecap(p_strText);
                case CaseActionType.MakeLowercase:
                    return p_strText.ToLower();
                case CaseActionType.MakeUppercase:
                    return p_strText.ToUpper();
                case CaseActionType.MakeTitlecase:
                    return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(p_strText.ToLower());
            }
            return p_strText;
        }
    }

    /// <summary>
    /// "Replace": every occurrence of the source text becomes the target text (which may be
    /// empty). Without case sensitivity "DOOR" also matches "door".
    /// </summary>
    public class RenameReplaceRule : RenameRule
    {
        private string m_strSource = "";
        private string m_strTarget = "";
        private bool m_bCaseSensitive = false;

        public void SetSourceStr(string p_str)
        {
            m_strSource = p_str ?? "";
        }

        public void SetTargetStr(string p_str)
        {
            m_strTarget = p_str ?? "";
        }

        public void SetCaseSensitive(bool p_bCaseSensitive)
        {
            m_bCaseSensitive = p_bCaseSensitive;
        }

        public override string Apply(string p_strText, Func<string, string> p_fieldValue, int p_nIndex)
        {
            if (m_strSource.Length == 0)
                return p_strText;
            if (m_bCaseSensitive)
                return p_strText.Replace(m_strSource, m_strTarget);
            return Regex.Replace(p_strText, Regex.Escape(m_strSource), m_strTarget.Replace("$", "$$"), RegexOptions.IgnoreCase);
        }
    }

    /// <summary>
    /// "Your Text": adds the typed text.
    /// </summary>
    public class RenameFreeTextRule : RenameRule
    {
        private string m_strFreeText = "";

        public void SetFreeText(string p_str)
        {
            m_strFreeText = p_str ?? "";
        }

        public override string Apply(string p_strText, Func<string, string> p_fieldValue, int p_nIndex)
        {
            return p_strText + m_strFreeText;
        }
    }

    /// <summary>
    /// "Number": adds Pre, the number and Post. The number counts through the selected files from
    /// StartNum and has at least MinDigits digits: start 7 with 3 digits gives "007", "008", ...
    /// </summary>
    public class RenameNumberRule : RenameRule
    {
        private string m_strPre = "";
        private string m_strPost = "";
        private int m_nStartNum = 1;
        private int m_nMinDigits = 1;

        public void SetPre(string p_str)
        {
            m_strPre = p_str ?? "";
        }

        public void SetPost(string p_str)
        {
            m_strPost = p_str ?? "";
        }

        public void SetStartNum(int p_nStart)
        {
            m_nStartNum = p_nStart;
        }

        public void SetMinDigits(int p_nDigits)
        {
            m_nMinDigits = p_nDigits;
        }

        public override string Apply(string p_strText, Func<string, string> p_fieldValue, int p_nIndex)
        {
            int nDigits = Math.Max(1, m_nMinDigits);
            return p_strText + m_strPre + (m_nStartNum + p_nIndex).ToString("D" + nDigits) + m_strPost;
        }
    }
}
