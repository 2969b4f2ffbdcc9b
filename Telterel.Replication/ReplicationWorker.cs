/*
 * On a satellite caja, runs a replication tick every IntervaloSeg seconds; on the consolidator,
 * ExecuteAsync returns at once. Scheduled ticks and ForceSyncAsync both go through
 * RunTickSafeAsync, which holds a one-permit semaphore so ticks never overlap, records the outcome
 * in the shared ReplicationRuntimeState and turns exceptions into failed results. Each tick picks
 * the consolidator host, pushes local changes newer than the sent watermarks and advances those,
 * then pulls remote changes newer than the received watermarks, applies them and advances those.
 */
using Telterel.Core.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Telterel.Replication;

public sealed class ReplicationWorker : BackgroundService
{
    private readonly ReplicationService _replication;
    private readonly ReplicationHttpClient _httpClient;
    private readonly ConsolidadorDiscovery _discovery;
    private readonly IOptions<CajaReplicationOptions> _cajaOptions;
    private readonly IOptions<ReplicationOptions> _replicationOptions;
    private readonly ReplicationRuntimeState _runtimeState;
    private readonly ILogger<ReplicationWorker> _logger;
    private readonly SemaphoreSlim _tickGate = new(1, 1);

    public ReplicationWorker(
        ReplicationService replication,
        ReplicationHttpClient httpClient,
        ConsolidadorDiscovery discovery,
        IOptions<CajaReplicationOptions> cajaOptions,
        IOptions<ReplicationOptions> replicationOptions,
        ReplicationRuntimeState runtimeState,
        ILogger<ReplicationWorker> logger)
    {
        _replication = replication;
        _httpClient = httpClient;
        _discovery = discovery;
        _cajaOptions = cajaOptions;
        _replicationOptions = replicationOptions;
        _runtimeState = runtimeState;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        InitializeRuntimeState();

        if (_runtimeState.EsConsolidador)
        {
            _logger.LogInformation("Caja {CajaId} es consolidador; hub HTTP activo", _runtimeState.CajaId);
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            await RunTickSafeAsync(stoppingToken);
            // The delay throws once stoppingToken is cancelled, which ends the loop and the
            // service.
            await Task.Delay(TimeSpan.FromSeconds(_replicationOptions.Value.IntervaloSeg), stoppingToken);
        }
    }

    /// <summary>
    /// Setting forced skips the startup suppression, so a manual sync always reports the real
    /// error.
    /// </summary>
    public Task<ReplicationTickResult> ForceSyncAsync(CancellationToken ct = default)
        => RunTickSafeAsync(ct, forced: true);

    private void InitializeRuntimeState()
    {
        _runtimeState.CajaId = _cajaOptions.Value.CajaId;
        _runtimeState.EsConsolidador = _cajaOptions.Value.EsConsolidador;
    }

    private async Task<ReplicationTickResult> RunTickSafeAsync(CancellationToken ct, bool forced = false)
    {
        // The wait happens before the try block, so a cancelled wait never releases a permit it
        // did not take.
        await _tickGate.WaitAsync(ct);
        try
        {
            // Refreshed on every tick, so a forced sync that runs before ExecuteAsync still sees
            // the configured role and id.
            InitializeRuntimeState();
            _runtimeState.UltimoIntentoUtc = DateTimeOffset.UtcNow;

            if (_runtimeState.EsConsolidador)
            {
                _runtimeState.UltimoError = null;
                return new ReplicationTickResult(
                    true,
                    "Esta caja es consolidador.",
                    0,
                    0,
                    0,
                    0,
                    _runtimeState.UltimoHostUsado);
            }

            var result = await TickAsync(ct);
            _runtimeState.UltimoOkUtc = DateTimeOffset.UtcNow;
            _runtimeState.UltimoError = null;
            _runtimeState.UltimoPushArticulos = result.PushArticulos;
            _runtimeState.UltimoPushTickets = result.PushTickets;
            _runtimeState.UltimoPullArticulos = result.PullArticulos;
            _runtimeState.UltimoPullTickets = result.PullTickets;

            _logger.LogInformation(
                "Sync OK con {Host}: push {PushA}/{PushT}, pull {PullA}/{PullT}",
                result.Host,
                result.PushArticulos,
                result.PushTickets,
                result.PullArticulos,
                result.PullTickets);

            return result;
        }
        catch (Exception ex)
        {
            // Example: a scheduled tick that fails 40 seconds after StartedAtUtc logs at debug
            // level, leaves UltimoError as it was and returns "Buscando servidor…". A failure at
            // 70 seconds, or on a forced sync, stores the message and logs a warning.
            var suppress = DateTimeOffset.UtcNow - _runtimeState.StartedAtUtc < TimeSpan.FromMinutes(1);
            if (suppress && !forced)
            {
                _logger.LogDebug(ex, "Discovery inicial todavía sin host.");
            }
            else
            {
                _runtimeState.UltimoError = ex.Message;
                _logger.LogWarning(ex, "Ciclo replication omitido (consolidador puede estar offline)");
            }

            return new ReplicationTickResult(
                false,
                suppress && !forced ? "Buscando servidor…" : ex.Message,
                0,
                0,
                0,
                0,
                _runtimeState.UltimoHostUsado);
        }
        finally
        {
            _tickGate.Release();
        }
    }

    private async Task<ReplicationTickResult> TickAsync(CancellationToken ct)
    {
        var cajaId = _runtimeState.CajaId;
        // A saved host on the LAN is used as is; a UDP announcement, which any device can send,
        // only stands in for an unset or loopback host.
        var configurado = _cajaOptions.Value.ConsolidadorHost;
        var host = (Uri.TryCreate(configurado, UriKind.Absolute, out var uri) && !uri.IsLoopback
                ? null
                : _discovery.GetDiscoveredHost())
            ?? configurado
            ?? throw new InvalidOperationException("Sin host de consolidador (UDP ni config).");

        _runtimeState.UltimoHostUsado = host;

        // All watermarks here use peer id 0, with separate keys for the sent (tx) and received
        // (rx) streams of articles and tickets.
        const int consolidadorId = 0;
        var wmArtTx = await _replication.GetWatermarkAsync(consolidadorId, "articulo_tx", ct);
        var wmTickTx = await _replication.GetWatermarkAsync(consolidadorId, "ticket_tx", ct);

        var local = await _replication.CollectLocalChangesAsync(cajaId, wmArtTx, wmTickTx, ct);
        if (local.Articulos.Count > 0 || local.Tickets.Count > 0)
        {
            // The tx watermarks advance only after the push returns. A failed push leaves them in
            // place, so the same changes are collected again on the next tick.
            await _httpClient.PushAsync(host, local, ct);
            await _replication.UpdateWatermarkFromAppliedAsync(
                local,
                consolidadorId,
                "articulo_tx",
                "ticket_tx",
                ct);
        }

        var wmArtRx = await _replication.GetWatermarkAsync(consolidadorId, "articulo_rx", ct);
        var wmTickRx = await _replication.GetWatermarkAsync(consolidadorId, "ticket_rx", ct);

        var remote = await _httpClient.PullAsync(host, cajaId, wmArtRx, wmTickRx, ct);
        if (remote.Articulos.Count > 0 || remote.Tickets.Count > 0)
        {
            // Changes are applied before the rx watermarks move, so a failure while applying makes
            // the next tick pull the same changes again.
            await _replication.ApplyIncomingAsync(remote, ct);
            await _replication.UpdateWatermarkFromAppliedAsync(
                remote,
                consolidadorId,
                "articulo_rx",
                "ticket_rx",
                ct);
        }

        // These counts cover only this tick's batches, and both sides are zero when nothing
        // changed.
        return new ReplicationTickResult(
            true,
            "Sync OK",
            local.Articulos.Count,
            local.Tickets.Count,
            remote.Articulos.Count,
            remote.Tickets.Count,
            host);
    }
}
