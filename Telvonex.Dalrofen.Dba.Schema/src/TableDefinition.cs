using System;
using System.Collections.Generic;

namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// Defines the structure of a generated Progress table.
/// </summary>
public class TableDefinition
{
    /// <summary>
    /// The logical and physical name of the table.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// An optional short label.
    /// </summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Area name used by Progress storage clause.  Defaults to "Schema Area".
    /// </summary>
    public string Area { get; set; } = "Schema Area";

    /// <summary>
    /// Optional long-form description of the table.
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// The collection of fields in this table.
    /// </summary>
    public List<FieldDefinition> Fields { get; set; } = new();

    /// <summary>
    /// The collection of indexes for this table.
    /// </summary>
    public List<IndexDefinition> Indexes { get; set; } = new();
}
