namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>Where a database's revision stamp stands against the reference. Current is the default.</summary>
public enum RevisionState
{
    Current,
    Unstamped,
    BeforeRevisions,
    Behind,
    Unverifiable
}

/// <summary>The kind of one schema difference; the names are written into source-update.json.</summary>
public enum DiffCategory
{
    MissingTable,
    MissingField,
    MissingIndex,
    ExtraTable,
    ExtraField,
    ExtraIndex,
    TypeMismatch,
    FormatNarrower,
    WidthLarger,
    SqlWidthTooSmall,
    DecimalsFewer,
    ExtentBigger,
    ExtentSmaller,
    LabelDifferent,
    HelpDifferent,
    FormatDifferent
}

/// <summary>What a schema source path holds, as SchemaLoader.DetectSourceType reads it.</summary>
public enum SchemaSourceType
{
    Embedded,
    DfFile,
    DfDirectory,
    JsonDirectory
}
