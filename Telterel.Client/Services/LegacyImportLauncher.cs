/*
 * Runs the legacy import in a separate helper executable and reports its progress while waiting.
 * RunImportAsync checks that both the helper and the legacy ventas.mdb exist, clears the previous
 * progress and result files and starts the helper with the source folder and this till's database
 * path. It then polls the progress file every half second through ImportProgressFiles until the
 * process exits. The outcome comes from the result file the helper writes, and only when that file is
 * absent does the exit code decide which error is thrown.
 */
using Telterel.Core.Configuration;
using Telterel.Core.Sync;
using Telterel.Shared.Dtos;
using Microsoft.Extensions.Options;
using System.Diagnostics;
using System.IO;

namespace Telterel.Client.Services;

/// <summary>Ejecuta Telterel.Sync (.NET 8 x86) como proceso hijo porque Jet requiere preferir 32-bit.</summary>
public sealed class LegacyImportLauncher
{
    private readonly IOptions<DatabaseOptions> _databaseOptions;

    public LegacyImportLauncher(IOptions<DatabaseOptions> databaseOptions)
    {
        _databaseOptions = databaseOptions;
    }

    /// <summary>
    /// Passed to the helper as its --db argument, so the import writes into the same database file
    /// the client uses.
    /// </summary>
    public string DatabasePath => _databaseOptions.Value.ResolvePath();

    /// <summary>
    /// Uses the same search order as the server launcher, plus one more build output candidate five
    /// levels up; the first existing path is returned, or null when none exists.
    /// </summary>
    public static string? ResolveSyncExecutable()
    {
        var baseDir = AppContext.BaseDirectory;
        var candidates = new List<string>
        {
            Path.Combine(baseDir, "Telterel.Sync.exe"),
            Path.Combine(baseDir, "Sync", "Telterel.Sync.exe"),
            Path.GetFullPath(Path.Combine(baseDir, "..", "Sync", "Telterel.Sync.exe")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "Telterel.Sync", "Telterel.Sync.exe")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "Telterel.Sync", "bin", "Debug", "net8.0", "Telterel.Sync.exe")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "..", "Telterel.Sync", "bin", "Debug", "net8.0", "Telterel.Sync.exe")),
        };

        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    public async Task<LegacyImportResultDto> RunImportAsync(
        string selectedFolder,
        Action<ImportProgressDto?>? onProgress,
        CancellationToken cancellationToken = default)
    {
        var syncExe = ResolveSyncExecutable()
            ?? throw new InvalidOperationException(
                "No se encontró Telterel.Sync.exe. Compile el proyecto Sync (x86) o colóquelo junto al Client.");

        if (LegacyFolderDiscovery.ResolveVentasMdbPath(selectedFolder) is null)
        {
            throw new InvalidOperationException(
                $"No se encontró ventas.mdb en «{selectedFolder}» ni en subcarpetas.");
        }

        // The progress and result files are removed before launch so the polls and the outcome
        // read nothing left over from an earlier run.
        Directory.CreateDirectory(ImportProgressFiles.ImportDirectory);
        if (File.Exists(ImportProgressFiles.ProgressFilePath))
        {
            File.Delete(ImportProgressFiles.ProgressFilePath);
        }

        File.Delete(ImportProgressFiles.ResultFilePath);

        var psi = new ProcessStartInfo
        {
            FileName = syncExe,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(syncExe)!,
        };
        psi.ArgumentList.Add("--once");
        psi.ArgumentList.Add("--import");
        psi.ArgumentList.Add(selectedFolder);
        psi.ArgumentList.Add("--db");
        psi.ArgumentList.Add(DatabasePath);

        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException("No se pudo iniciar Telterel.Sync.");

        // onProgress receives null whenever the progress file is missing or unreadable; cancelling
        // the token kills the helper and ends the wait by throwing from Task.Delay.
        using var registro = cancellationToken.Register(() => process.Kill(entireProcessTree: true));
        while (!process.HasExited)
        {
            onProgress?.Invoke(ImportProgressFiles.ReadProgress());
            await Task.Delay(500, cancellationToken);
        }

        // One last read after exit passes on the final progress the helper wrote.
        onProgress?.Invoke(ImportProgressFiles.ReadProgress());
        var result = ImportProgressFiles.ReadResult();
        // A readable result file decides the outcome even when the exit code is nonzero.
        if (result is not null)
        {
            return result;
        }

        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"Telterel.Sync terminó con código {process.ExitCode}. Revise el log en %ProgramData%\\Telterel\\logs.");
        }

        throw new InvalidOperationException("Importación finalizada sin archivo de resultado.");
    }
}
