// Stand-in for Telvonex's licence-key generator (the maker's licensing part, not served anywhere).
// It ALWAYS refuses: no key.p or key.r is ever written, because the Dalrofen licence check stays
// in force and its key material belongs to Telvonex. `setup keygen` still previews; with
// --execute it reports this refusal.

namespace Telvonex.Dalrofen.Dba.Infrastructure.Licensing;

/// <summary>The outcome of one key generation.</summary>
public sealed class KeyGenResult
{
    public bool Success { get; init; }
    /// <summary>The compiled key.r, when one was made.</summary>
    public string? CompiledPath { get; init; }
    /// <summary>The key.p source, when it was kept.</summary>
    public string? SourcePath { get; init; }
    /// <summary>Why no key was made.</summary>
    public string? Error { get; init; }
}

/// <summary>
/// Generates and compiles the licence validation key (key.p → key.r). This stand-in refuses
/// every request and says why.
/// </summary>
public class KeyGenerator
{
    /// <summary>The reason every request is refused.</summary>
    public const string RefusalReason =
        "this build has no licence key generator. key.p/key.r are made by Telvonex's licensing " +
        "component, which is not part of this build, and the licence check stays in force — no key was made. " +
        "Ask Telvonex for the site's key.r.";

    /// <summary>Always refuses; nothing is written.</summary>
    public Task<KeyGenResult> GenerateAndCompileAsync(string username, string password, bool keepSource) =>
        Task.FromResult(new KeyGenResult { Success = false, Error = RefusalReason });
}
