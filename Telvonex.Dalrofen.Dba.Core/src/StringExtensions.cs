/*
 * Shortens strings to a length cap and ends any cut text with three dots.
 */
namespace Telvonex.Dalrofen.Dba.Core;

public static class StringExtensions
{
    public static string? Truncate(this string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        // A cut result is exactly maxLength long: a 10-character value capped at 8 keeps 5
        // characters plus "...".
        return value.Length <= maxLength ? value : value[..(maxLength - 3)] + "...";
    }
}
