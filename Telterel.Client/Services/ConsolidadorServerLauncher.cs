/*
 * Starts the server executable in the background on a till configured as the consolidating one,
 * pointed at the same database file and till id, and stops it again on request.
 * StartIfConsolidador reads the options at the moment it is called, finds the executable and
 * launches it hidden, listening on port 7071 on every interface. It keeps the resulting Process in
 * _started, and StopIfStarted acts only on that handle. Launch failures are swallowed and leave no
 * handle.
 */
using Telterel.Core.Configuration;
using Telterel.Replication;
using Microsoft.Extensions.Options;
using System.Diagnostics;
using System.IO;

namespace Telterel.Client.Services;

/// <summary>
/// En máquinas consolidadoras el cliente arranca Telterel.Server en segundo plano
/// con la misma base de datos y marca <c>caja.es_consolidador</c>.
/// </summary>
public sealed class ConsolidadorServerLauncher
{
    private const string ServerProcessName = "Telterel.Server";

    private readonly CajaReplicationOptions _caja;
    private readonly IOptions<DatabaseOptions> _databaseOptions;
    /// <summary>
    /// Set only when this instance launched the server; a server already running from elsewhere is
    /// never recorded here and so never stopped by this class.
    /// </summary>
    private Process? _started;

    public ConsolidadorServerLauncher(CajaReplicationOptions caja, IOptions<DatabaseOptions> databaseOptions)
    {
        _caja = caja;
        _databaseOptions = databaseOptions;
    }

    public string? ResolveServerExe()
    {
        var baseDir = AppContext.BaseDirectory;
        var candidates = new[]
        {
            Path.Combine(baseDir, "Telterel.Server.exe"),
            Path.Combine(baseDir, "Server", "Telterel.Server.exe"),
            Path.GetFullPath(Path.Combine(baseDir, "..", "Server", "Telterel.Server.exe")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "Telterel.Server", "Telterel.Server.exe")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "Telterel.Server", "bin", "Debug", "net8.0", "Telterel.Server.exe")),
        };

        // Candidates are checked in order and the first existing path wins: next to the client, in
        // a Server subfolder, in sibling folders, then in a build output folder four levels up.
        return candidates.FirstOrDefault(File.Exists);
    }

    public void StartIfConsolidador()
    {
        if (!_caja.EsConsolidador)
        {
            return;
        }

        // Ya arranca el exe con 0.0.0.0 y la misma config: no reabrir ni duplicar.
        if (Process.GetProcessesByName(ServerProcessName).Length > 0)
        {
            return;
        }

        var exe = ResolveServerExe();
        if (exe is null)
        {
            return;
        }

        var dbPath = _databaseOptions.Value.ResolvePath();
        var args = new List<string>
        {
            "--urls", "http://0.0.0.0:7071",
            $"--Database:Path={dbPath}",
            $"--Caja:CajaId={_caja.CajaId}",
            "--Caja:EsConsolidador=true",
        };

        var psi = new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
        };
        // ArgumentList quotes each entry separately, so a database path containing spaces stays
        // one argument.
        foreach (var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }

        try
        {
            _started = Process.Start(psi);
        }
        catch
        {
            _started = null;
        }
    }

    public void StopIfStarted()
    {
        try
        {
            if (_started is { HasExited: false })
            {
                // Killing the whole tree also ends any child processes the server started.
                _started.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // ignore on shutdown
        }
    }
}
