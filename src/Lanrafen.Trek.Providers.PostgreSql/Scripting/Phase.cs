/*
 * Gives each kind of database object a fixed integer rank, and the values rise in the order they
 * are declared.
 */
namespace Lanrafen.Trek.Providers.PostgreSql.Scripting;

internal static class Phase
{
    /// <summary>
    /// The ranks leave gaps, such as 14 to 20 and 23 to 30, so a new rank can go between two
    /// existing ones without renumbering the rest.
    /// </summary>
    public const int Schema = 10;
    public const int Extension = 12;
    public const int Collation = 14;
    public const int Enum = 20;
    public const int Range = 21;
    public const int Domain = 22;
    public const int Composite = 23;
    public const int Wrapper = 30;
    public const int Server = 31;
    public const int UserMapping = 32;
    public const int Sequence = 40;
    public const int Function = 50;
    public const int Aggregate = 52;
    public const int Operator = 54;
    public const int Cast = 56;
    public const int TextSearchDictionary = 58;
    public const int TextSearchConfig = 59;
    public const int Table = 60;
    public const int Partition = 61;
    public const int ForeignTable = 62;
    /// <summary>
    /// SequenceOwner at 65 ranks above Table 60 and ForeignTable 62 and below Key 70.
    /// </summary>
    public const int SequenceOwner = 65;
    public const int Key = 70;
    public const int Check = 71;
    public const int Index = 72;
    public const int ForeignKey = 75;
    /// <summary>
    /// LateFunction at 78 ranks after ForeignKey 75 and before View 80, far from Function at 50.
    /// </summary>
    public const int LateFunction = 78;
    public const int View = 80;
    public const int ViewIndex = 82;
    public const int Statistics = 85;
    public const int Rule = 86;
    public const int Trigger = 87;
    public const int Policy = 88;
    public const int Publication = 90;
    public const int EventTrigger = 92;
}
