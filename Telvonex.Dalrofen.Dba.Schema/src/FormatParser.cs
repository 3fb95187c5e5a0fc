using System.Text.RegularExpressions;

namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// Parses Progress ABL format strings into field length and decimal places.
/// </summary>
public static class FormatParser
{
    /// <summary>
    /// Parse a Progress format string to get length and decimal places.
    /// Returns (Length, DecimalPlaces).
    /// </summary>
    public static (int Length, int DecimalPlaces) Parse(string? format)
    {
        if (string.IsNullOrWhiteSpace(format))
            return (0, 0);

        format = format.Trim();

        // Character format: X(n) — e.g. x(20), x(150)
        var charMatch = Regex.Match(format, @"^x\s*\((\d+)\)", RegexOptions.IgnoreCase);
        // Only the start is anchored, so "x(20)!" still gives 20; a number too large for int makes
        // int.Parse throw.
        if (charMatch.Success)
            return (int.Parse(charMatch.Groups[1].Value), 0);

        // Integer patterns: 9,999,999,999 or 999999 or Z,ZZZ,ZZZ,ZZ9 or >>>,>>9 or 999999999z
        var intClean = format.Replace(",", "");
        // Commas are dropped before matching, so "Z,ZZZ,ZZ9" gives length 7, and a string of only
        // commas gives 0.
        if (Regex.Match(intClean, @"^[9zZ>]+$").Success)
            return (intClean.Length, 0);

        // Decimal patterns: 9999999999.9999999 or ->>>>>>>>>>>>>>>9.999999999
        var decMatch = Regex.Match(format, @"^[^.]*\.(9+)$");
        if (decMatch.Success)
        {
            int decimals = decMatch.Groups[1].Length;
            // Only commas and minus signs are removed, so the dot still counts:
            // "->>>>9.99" gives (8, 2).
            int totalLen = format.Replace(",", "").Replace("-", "").Length;
            return (totalLen, decimals);
        }

        // Character patterns with / separator (e.g., T/F, Y/N, YES/NO)
        var charPairMatch = Regex.Match(format, @"^(\w+)\s*/\s*(\w+)$", RegexOptions.IgnoreCase);
        // Must run after the decimal check: "99.9/9" is not matched here because '.' is not a word
        // character.
        if (charPairMatch.Success && !Regex.IsMatch(format, @"^\d"))
            return (Math.Max(charPairMatch.Groups[1].Length, charPairMatch.Groups[2].Length), 0);

        // Date/separator formats (e.g., 99/99/9999, 99/999)
        if (format.Contains("/") && Regex.IsMatch(format, @"^\d"))
            return (format.Length, 0);

        // Generic: count all meaningful characters (9 = digit, Z = suppress zero, X = any char)
        int len = 0;
        foreach (char c in format)
        {
            // Letters and digits already pass IsLetterOrDigit, so in practice this counts them
            // plus '>'.
            if (char.IsLetterOrDigit(c) || c == '9' || c == 'Z' || c == 'z' || c == '>' || c == 'X' || c == 'x')
                len++;
        }
        return (len, 0);
    }

    /// <summary>
    /// Infer a Progress data type from the format string.
    /// </summary>
    public static string InferDataType(string? format)
    {
        if (string.IsNullOrWhiteSpace(format)) return "character";
        format = format.Trim();

        if (Regex.IsMatch(format, @"^x\s*\(\d+\)", RegexOptions.IgnoreCase))
            return "character";
        // Checked before the logical pattern, since "99/99" also matches \w+/\w+ and must stay a
        // date.
        if (format.Contains("/") && Regex.IsMatch(format, @"^\d"))
            return "date";
        if (Regex.IsMatch(format, @"^\w+\s*/\s*\w+$", RegexOptions.IgnoreCase))
            return "logical";
        // Any dot makes the format decimal, even where Parse would not report decimal places.
        if (format.Contains("."))
            return "decimal";

        var cleaned = format.Replace(",", "");
        if (Regex.IsMatch(cleaned, @"^[9zZ>]+$"))
            return "integer";

        return "character";
    }
}
