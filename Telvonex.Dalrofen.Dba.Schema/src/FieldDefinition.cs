namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// Represents a field definition from a .df file
/// </summary>
public class FieldDefinition
{
    public string Name { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty; // character, integer, decimal, date, datetime-tz, logical, etc.
    public string Format { get; set; } = string.Empty; // e.g., "X(50)", "99.999"
    public int Width { get; set; } // Parsed from format
    public int Decimals { get; set; } // Parsed from format for decimal types
    public string Initial { get; set; } = string.Empty; // Initial value
    public string Label { get; set; } = string.Empty; // Label shown in UI
    public string ColumnLabel { get; set; } = string.Empty; // Column label
    /// <summary>
    /// The value stays 1 unless an EXTENT clause is parsed, so scalars never have 0 here.
    /// </summary>
    public int Extent { get; set; } = 1; // Array size (1 = scalar)
    public string ValidationExpression { get; set; } = string.Empty; // VALEXP
    public string ValidationMessage { get; set; } = string.Empty; // VALMSG
    public int MaxWidth { get; set; } // Width of extent array (for character arrays)
    public bool Mandatory { get; set; } // MANDATORY flag
    public string Help { get; set; } = string.Empty; // Help text
    /// <summary>
    /// This starts at 1 and follows the order fields were matched inside the parsed block, not the
    /// POSITION values.
    /// </summary>
    public int Order { get; set; } // Field order in file
}
