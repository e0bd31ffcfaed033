namespace LanriVik.Models;

public enum RenameRuleType
{
    /// <summary>
    /// FindReplace is zero, so it is the default rule type.
    /// </summary>
    FindReplace,
    Sequence,
    CaseChange,
    AddPrefix,
    AddSuffix,
    InsertDate,
    DeleteRange
}
