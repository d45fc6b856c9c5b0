using System.Collections.Generic;
using ElveZo;
using Xunit;

// The batch-rename panel: each Rule_* control adds its rule to renameRulesMgr and writes its
// settings into m_lstRenameRules[id]; these tests check the names the manager's rules build from a record.
public class RenameTests
{
    static readonly Dictionary<string, string> row = new Dictionary<string, string>
    {
        { "description", "heavy DOOR slam" }, { "category", "DOORS" }
    };

    static string Field(string f) { return row.TryGetValue(f, out string v) ? v : ""; }

    [Fact]
    public void PanelRulesBuildTheNameInPanelOrderAndNumberTheSelection()
    {
        var mgr = new RenameRulesManager();
        mgr.AddRenameRule(new RenameSourceRule());        // Field: description
        mgr.AddRenameRule(new RenameReplaceRule());
        mgr.AddRenameRule(new RenameCaseRule());
        mgr.AddRenameRule(new RenameFreeTextRule());
        mgr.AddRenameRule(new RenameNumberRule());
        ((RenameReplaceRule)mgr.m_lstRenameRules[1]).SetSourceStr("door");    // not case sensitive
        ((RenameReplaceRule)mgr.m_lstRenameRules[1]).SetTargetStr("gate$1");
        ((RenameCaseRule)mgr.m_lstRenameRules[2]).SetCaseActionType(CaseActionType.DeCapAndReCap);
        ((RenameFreeTextRule)mgr.m_lstRenameRules[3]).SetFreeText("_");
        var number = (RenameNumberRule)mgr.m_lstRenameRules[4];
        number.SetStartNum(7);
        number.SetMinDigits(3);
        number.SetPost("b");

        Assert.Equal("Heavy Gate$1 Slam_007b", mgr.ApplyRenameRules("", Field, 0));
        Assert.Equal("Heavy Gate$1 Slam_009b", mgr.ApplyRenameRules("", Field, 2));
    }

    [Fact]
    public void DraggedRuleMovesLikeThePanelAndRemovedRuleIsGone()
    {
        var mgr = new RenameRulesManager();
        var text = new RenameFreeTextRule();
        text.SetFreeText(" fx");
        var source = new RenameSourceRule();
        source.SetSourceText("category");
        var caseRule = new RenameCaseRule();
        caseRule.SetCaseActionType(CaseActionType.MakeLowercase);
        mgr.AddRenameRule(text);
        mgr.AddRenameRule(source);
        mgr.AddRenameRule(caseRule);

        mgr.MoveRenameRule(0, 2);                          // text dropped on the last rule
        Assert.Equal("doors fx", mgr.ApplyRenameRules("", Field, 0));

        mgr.RemoveRenameRule(1);                           // the case rule, now at index 1
        Assert.Equal(2, mgr.GetRuleCount());
        Assert.Equal("DOORS fx", mgr.ApplyRenameRules("", Field, 0));
    }

    [Fact]
    public void StripTrimsBeforeRemovingAndACountBeyondTheTextEmptiesIt()
    {
        var strip = new RenameStripRule();
        strip.SetTrimActionType(EnumRule.TrimActionType.FromHead);
        strip.SetCharCount(2);
        strip.SetRemoveActionType(EnumRule.RemoveActionType.NumbersOnly);
        Assert.Equal("Door  slam", strip.Apply("01Door 2 slam", Field, 0));

        strip.SetTrimActionType(EnumRule.TrimActionType.FromTail);
        strip.SetCharCount(99);
        Assert.Equal("", strip.Apply("Door", Field, 0));
    }

    [Fact]
    public void CaseSensitiveReplaceLeavesOtherCasesAndEmptySourceChangesNothing()
    {
        var replace = new RenameReplaceRule();
        replace.SetSourceStr("Door");
        replace.SetTargetStr("");
        replace.SetCaseSensitive(true);
        Assert.Equal("door  DOOR", replace.Apply("door Door DOOR", Field, 0));

        replace.SetSourceStr("");
        Assert.Equal("door", replace.Apply("door", Field, 0));
    }
}
