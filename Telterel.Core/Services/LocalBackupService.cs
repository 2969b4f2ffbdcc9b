/*
 * Takes live copies of the SQLite database into hourly, daily and monthly folders, trims each
 * folder to its limit, finds the latest copy and exports it to an outside folder. Every backup is
 * written as an hourly file first. Daily and monthly files are copies of the first hourly file
 * made in that day or month. The constructor can replace the root, and the tier folders are then
 * built under that root.
 */
using Telterel.Core.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Telterel.Core.Services;

/// <summary>
/// Backups locales con <c>sqlite3_backup</c>,
/// rotativos y sin cifrado: recuperación simple de un fichero <c>.db</c>.
/// </summary>
/// <param name="factory">Factory SQLite.</param>
/// <param name="logger">Logger estructurado.</param>
/// <param name="backupRoot">
/// Carpeta raíz de backups; por defecto <see cref="LocalBackupPaths.Root"/> vía
/// <see cref="LocalBackupPaths"/>. Se inyecta para test.
/// </param>
public sealed class LocalBackupService
{
    private readonly SqliteConnectionFactory factory;
    private readonly ILogger<LocalBackupService> logger;
    private readonly string? backupRoot;

    public LocalBackupService(
        SqliteConnectionFactory factory,
        ILogger<LocalBackupService> logger,
        string? backupRoot = null)
    {
        this.factory = factory;
        this.logger = logger;
        this.backupRoot = backupRoot;
    }

    private string Root => backupRoot ?? LocalBackupPaths.Root;

    private string HourlyDir => Path.Combine(Root, "hourly");

    private string DailyDir => Path.Combine(Root, "daily");

    private string MonthlyDir => Path.Combine(Root, "monthly");

    /// <summary>
    /// Backup más reciente disponible (comprueba hourly y luego daily/monthly).
    /// </summary>
    public BackupInfo? GetLatestBackup()
    {
        // Any hourly file wins, even when a daily or monthly file is newer. The reported time
        // comes from the file's last write time, not from its name.
        var path = LocalBackupRotation.FindNewestFile(HourlyDir)
                   ?? LocalBackupRotation.FindNewestFile(DailyDir)
                   ?? LocalBackupRotation.FindNewestFile(MonthlyDir);
        if (path is null)
        {
            return null;
        }

        var fi = new FileInfo(path);
        return new BackupInfo(path, fi.LastWriteTimeUtc, fi.Length);
    }

    /// <summary>
    /// Crea un backup rotativo con <c>sqlite3_backup</c>:
    /// snapshot consistente de la BD en caliente y rotación de retención
    /// 24 h + 30 días + 12 meses (ver <see cref="LocalBackupRotation"/> para tamaños).
    /// </summary>
    public async Task<BackupInfo> CreateRotatingBackupAsync(CancellationToken ct = default)
    {
        Directory.CreateDirectory(HourlyDir);
        Directory.CreateDirectory(DailyDir);
        Directory.CreateDirectory(MonthlyDir);

        // Local time drives the file names, while the returned info stores the same instant in
        // UTC.
        var stamp = DateTime.Now;
        var hourlyPath = Path.Combine(HourlyDir, LocalBackupRotation.HourlyFileName(stamp));

        await BackupDatabaseAsync(hourlyPath, ct);
        // Pruning runs after the new file exists, and that file has the greatest name, so it is
        // always among the 24 kept.
        LocalBackupRotation.PruneDirectory(HourlyDir, LocalBackupRotation.MaxHourly);

        // The first run in a day or month creates that tier's file, and later runs in the same
        // period leave it alone. Daily and monthly copies therefore hold the earliest snapshot of
        // each period.
        PromoteIfMissing(DailyDir, LocalBackupRotation.DailyFileName(stamp), hourlyPath);
        LocalBackupRotation.PruneDirectory(DailyDir, LocalBackupRotation.MaxDaily);

        PromoteIfMissing(MonthlyDir, LocalBackupRotation.MonthlyFileName(stamp), hourlyPath);
        LocalBackupRotation.PruneDirectory(MonthlyDir, LocalBackupRotation.MaxMonthly);

        var info = new BackupInfo(hourlyPath, stamp.ToUniversalTime(), new FileInfo(hourlyPath).Length);
        logger.LogInformation("Backup local creado en {BackupPath} ({SizeBytes} bytes)", hourlyPath, info.SizeBytes);
        return info;
    }

    /// <summary>
    /// Copia el backup más reciente a una carpeta externa (USB/red), creándola si hace falta.
    /// No añade cifrado: solo copia el fichero SQLite tal cual.
    /// </summary>
    public async Task<string> CopyLatestToFolderAsync(string destinationFolder, int cajaId, CancellationToken ct = default)
    {
        // When no backup exists on disk, one is created first, so the export always has a source.
        var latest = GetLatestBackup() ?? await CreateRotatingBackupAsync(ct);
        Directory.CreateDirectory(destinationFolder);

        var target = Path.Combine(destinationFolder, $"telterel-caja{cajaId}-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        // The name is unique only to the second. A second export within the same second throws,
        // because overwriting is refused.
        File.Copy(latest.Path, target, overwrite: false);
        return target;
    }

    private async Task BackupDatabaseAsync(string destinationPath, CancellationToken ct)
    {
        // Deleting first makes the backup write into a new, empty file instead of an earlier file
        // with the same name.
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }

        await using var source = factory.Create();
        await source.OpenAsync(ct);

        await using var destination = new SqliteConnection($"Data Source={destinationPath}");
        await destination.OpenAsync(ct);

        // BackupDatabase copies the whole open source database into the destination, which gives a
        // consistent copy while the till keeps running.
        source.BackupDatabase(destination);
    }

    /// <summary>
    /// Copia el backup horario a daily/monthly si todavía no existe ese nombre.
    /// Se conserva formato nativo <c>.db</c> (sin cifrar).
    /// </summary>
    private static void PromoteIfMissing(string directory, string fileName, string sourcePath)
    {
        var target = Path.Combine(directory, fileName);
        if (File.Exists(target))
        {
            return;
        }

        File.Copy(sourcePath, target);
    }
}
