using System.Text.RegularExpressions;

namespace Telvonex.Dalrofen.Dba.Core;

/// <summary>
/// Redacts secrets out of anything that is about to be logged, returned to the GUI, or printed.
///
/// Covered:
/// • name/value pairs whose name contains a secret stem — <c>password</c>, <c>passwd</c>, <c>pwd</c>,
///   <c>secret</c>, <c>apikey</c>, <c>api_key</c>, <c>token</c>, <c>credential</c>, <c>connectionstring</c>
///   — in JSON-like (<c>"Name": "value"</c>), <c>Name=value</c> and <c>Name: value</c> form
/// • command lines — <c>-P pass</c>, <c>--password pass</c>, <c>--pw pass</c>, <c>--new-password pass</c>,
///   <c>--dba-password pass</c>, <c>/RP pass</c>
/// • connection strings — the <c>Password=…</c> segment of a semicolon-delimited string
///
/// Kept in Core so every component can redact without extra dependencies.
/// </summary>
public static class SecretRedactor
{
    public const string Placeholder = "***REDACTED***";
    public const string EmptyPlaceholder = "(empty)";

    private static readonly string[] SecretNameParts =
    {
        "password", "passwd", "pwd", "secret", "apikey", "api_key", "token", "credential", "connectionstring"
    };

    /// <summary>JSON-like <c>"Name": "value"</c>, <c>Name=value</c>, <c>Name: value</c> with a secret-ish name.</summary>
    private static readonly Regex JsonLike = new(
        @"(?<prefix>[""']?(?<name>[A-Za-z0-9_\-\.]*(?:password|passwd|pwd|secret|apikey|api_key|token|credential|connectionstring)[A-Za-z0-9_\-\.]*)[""']?\s*[:=]\s*)(?:(?<quote>"")(?<value>(?:\\.|[^""\\\r\n])*)(?<closequote>""?)|(?<quote>')(?<value>(?:\\.|[^'\\\r\n])*)(?<closequote>'?)|(?<quote>)(?<value>[^""',;\r\n}]*)(?<closequote>))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Command-line secret flags — e.g. <c>-P pass</c>, <c>--password pass</c>, <c>--dba-password pass</c>.</summary>
    private static readonly Regex CommandFlag = new(
        @"(?<flag>(?:^|\s)(?:-P|--password|--pw|--new-password|--dba-password|/rp)\s+)(?<value>""[^""]*""|'[^']*'|\S+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null becomes "", empty stays empty, so callers always get a non-null string.
            return text ?? "";
        }

        // Pairs are redacted before command flags; a quoted value runs to its closing quote, while an
        // unquoted value stops at a quote, comma, semicolon, brace or line end, so "Password=a;b"
        // keeps "b" visible after the placeholder.
        var result = JsonLike.Replace(text, m =>
        {
            var value = m.Groups["value"].Value;
            // A blank value shows "(empty)" instead of the placeholder, so a log can tell a
            // missing secret from a hidden one.
            var repl = string.IsNullOrWhiteSpace(value) ? EmptyPlaceholder : Placeholder;
            return m.Groups["prefix"].Value + m.Groups["quote"].Value + repl + m.Groups["closequote"].Value;
        });

        // The flag group keeps its leading whitespace, so surrounding spacing is unchanged; quoted
        // values are replaced whole, quotes included.
        result = CommandFlag.Replace(result, m => m.Groups["flag"].Value + Placeholder);

        return result;
    }

    /// <summary>Whether a property name holds a secret and must never be logged or returned verbatim.</summary>
    public static bool IsSecretName(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }
        // Substring match, so names such as "UserPwdHint" or "TokenExpiry" are also treated as
        // secret.
        return SecretNameParts.Any(p => name.Contains(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// File names that are always credential material: <c>credentials.dat</c> (the encrypted secret store)
    /// and <c>.pfx</c>, <c>.key</c> and <c>.p12</c> files.
    /// </summary>
    public static bool IsSecretFile(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }

        // Only the final segment is tested, so any folder path holding credentials.dat counts.
        var name = Path.GetFileName(fileName);
        return name.Equals("credentials.dat", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".key", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".p12", StringComparison.OrdinalIgnoreCase);
    }
}
