/*
 * Holds the retention limits, file naming and pruning for the backup tiers. Names start with a
 * fixed-width timestamp, so sorting by name gives chronological order, and the newest file is
 * found by its name rather than by its file time.
 */
namespace Telterel.Core.Services;

/// <summary>
/// Metadatos de un backup SQLite disponible para restaurar.
/// </summary>
public sealed record BackupInfo(string Path, DateTime TimestampUtc, long SizeBytes);

/// <summary>
/// Políticas de rotación de los backups locales.
/// </summary>
public static class LocalBackupRotation
{
    public const int MaxHourly = 24;
    public const int MaxDaily = 30;
    public const int MaxMonthly = 12;

    /// <summary>
    /// Elimina los backups más antiguos por orden ordinal del nombre del archivo y conserva
    /// solo <paramref name="keepCount"/>. Los nombres incluyen la fecha, así que el orden
    /// ordinal descendente es cronológico.
    /// </summary>
    public static void PruneDirectory(string directory, int keepCount)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        // Only .db files count. With 26 of them and keepCount 24, the two lowest names are
        // deleted; a keepCount of zero or less removes every file.
        var files = Directory.GetFiles(directory, "*.db")
            .OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (var old in files.Skip(keepCount))
        {
            File.Delete(old);
        }
    }

    public static string DailyFileName(DateTime stamp) => $"{stamp:yyyyMMdd}.db";

    public static string MonthlyFileName(DateTime stamp) => $"{stamp:yyyyMM}.db";

    /// <summary>
    /// Seconds are part of the name so that two runs in the same hour still get distinct files.
    /// </summary>
    public static string HourlyFileName(DateTime stamp) => $"{stamp:yyyyMMdd-HHmmss}.db";

    /// <summary>
    /// El backup más reciente de una carpeta.
    /// </summary>
    public static string? FindNewestFile(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return null;
        }

        return Directory.GetFiles(directory, "*.db")
            .OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }
}
