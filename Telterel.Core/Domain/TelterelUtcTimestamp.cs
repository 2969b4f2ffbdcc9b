/*
 * Produces and compares sync timestamps as invariant UTC text with seven fractional digits,
 * matching the text SQLite generates.
 */
using System.Globalization;

namespace Telterel.Core.Domain;

/// <summary>Marcas de tiempo de sync: UTC con precisión de 7 dígitos fraccionales (compatible comparación SQLite).</summary>
public static class TelterelUtcTimestamp
{
    public const string StorageFormat = "yyyy-MM-ddTHH:mm:ss.fffffff'Z'";
    /// <summary>
    /// %f yields seconds with three decimals; appending 0000 pads them to seven, so SQLite and .NET
    /// stamps share one fixed width.
    /// </summary>
    public static string SqliteUtcNowExpression { get; } =
        "strftime('%Y-%m-%dT%H:%M:%f0000Z', 'now')";

    public static string UtcNowText() => ToStorageString(DateTimeOffset.UtcNow);

    public static string ToStorageString(DateTimeOffset value) =>
        value.UtcDateTime.ToString(StorageFormat, CultureInfo.InvariantCulture);

    public static bool TryParse(string? value, out DateTimeOffset result)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            result = default;
            return false;
        }

        // Text without an offset is read as UTC; text with an offset is converted to UTC.
        if (DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out result))
        {
            result = result.ToUniversalTime();
            return true;
        }

        result = default;
        return false;
    }

    public static int Compare(string? left, string? right)
    {
        var leftParsed = TryParse(left, out var leftDt);
        var rightParsed = TryParse(right, out var rightDt);
        if (leftParsed && rightParsed)
            return leftDt.CompareTo(rightDt);
        // Parseable stamps sort after unparseable ones. Two unparseable values fall back to
        // ordinal text order, so Compare("x", null) is positive.
        if (leftParsed)
            return 1;
        if (rightParsed)
            return -1;
        return string.Compare(left, right, StringComparison.Ordinal);
    }
}
