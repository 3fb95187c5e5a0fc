namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// Represents an index from a .d file.
/// </summary>
public class IndexDefinition
{
    /// <summary>
    /// Defaults keep Name and Fields non-null for a new instance.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public List<string> Fields { get; set; } = new();
    public bool Unique { get; set; }
    public bool Primary { get; set; }
    /// <summary>
    /// An index counts as active unless set otherwise.
    /// </summary>
    public bool Active { get; set; } = true;
}
