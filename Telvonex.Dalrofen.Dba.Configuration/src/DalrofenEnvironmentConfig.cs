using System.Text.Json.Serialization;

namespace Telvonex.Dalrofen.Dba.Configuration;

/// <summary>
/// The persisted, user-asserted environment values that <see cref="EnvironmentOverrides"/> lets win
/// over the discovered ones. Every field is nullable and optional: <b>absent means "no override for
/// this value — ignore it"</b>. Distinct from <see cref="DalrofenEnvironment"/>, the runtime snapshot
/// these values are applied onto.
/// </summary>
public class DalrofenEnvironmentConfig
{
    /// <summary>OpenEdge install root — the <c>DLC</c> equivalent.</summary>
    [JsonPropertyName("dlcPath")]
    public string? DlcPath { get; set; }

    /// <summary>DalroFen code root — the <c>DALROFEN_ROOT</c> equivalent.</summary>
    [JsonPropertyName("dalrofenRoot")]
    public string? DalrofenRoot { get; set; }

    /// <summary>OpenEdge database/log directory.</summary>
    [JsonPropertyName("dbDataPath")]
    public string? DbDataPath { get; set; }

    /// <summary>
    /// Backup location; accepted when the folder or its parent exists.
    /// </summary>
    [JsonPropertyName("backupPath")]
    public string? BackupPath { get; set; }

    /// <summary>
    /// Session/worker/temp space — maps to <see cref="DalrofenEnvironment.WorkRoot"/>.
    /// </summary>
    [JsonPropertyName("workDir")]
    public string? WorkDir { get; set; }

    /// <summary>
    /// Copy — every field is a <c>string?</c>, so the copy is fully independent.
    /// </summary>
    public DalrofenEnvironmentConfig Clone() => new()
    {
        DlcPath = DlcPath,
        DalrofenRoot = DalrofenRoot,
        DbDataPath = DbDataPath,
        BackupPath = BackupPath,
        WorkDir = WorkDir,
    };
}
