/*
 * Listens on UDP port 7071 for consolidator announcements and keeps two results that expire after
 * a time. On a satellite, each valid announcement overwrites the discovered host, and
 * GetDiscoveredHost returns it for two minutes after the last sighting. On the consolidator, its
 * own announcements are dropped, and any other announcer seen at least twice within 30 seconds is
 * recorded as a conflicting consolidator, which GetConflictoConsolidadorCajaId reports for one
 * minute. The fields are written only by the receive loop in ExecuteAsync and are read through
 * those two getters.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Telterel.Replication;

public sealed class ConsolidadorDiscovery : BackgroundService
{
    private static readonly TimeSpan ConflictWindow = TimeSpan.FromSeconds(30);
    private const int MinConflictSightings = 2;

    private readonly IOptions<CajaReplicationOptions> _options;
    private readonly ILogger<ConsolidadorDiscovery> _logger;
    /// <summary>
    /// Holds sighting timestamps per "cajaId|host" key; ShouldFlagConflict prunes each list to the
    /// conflict window.
    /// </summary>
    private readonly Dictionary<string, List<DateTimeOffset>> _conflictSightings = new();
    /// <summary>
    /// Computed once at construction, so addresses the machine gains later are not matched.
    /// </summary>
    private readonly HashSet<string> _localAddresses;
    private string? _discoveredHost;
    private DateTimeOffset _discoveredAt;
    private int? _otroConsolidadorCajaId;
    private DateTimeOffset _otroConsolidadorAt;

    public ConsolidadorDiscovery(IOptions<CajaReplicationOptions> options, ILogger<ConsolidadorDiscovery> logger)
    {
        _options = options;
        _logger = logger;
        _localAddresses = GetLocalAddresses();
    }

    /// <summary>
    /// Announcements arrive every 10 seconds, so two minutes allows about 12 missed datagrams
    /// before this returns null.
    /// </summary>
    public string? GetDiscoveredHost()
        => _discoveredHost is not null && DateTimeOffset.UtcNow - _discoveredAt < TimeSpan.FromMinutes(2)
            ? _discoveredHost
            : null;

    public int? GetConflictoConsolidadorCajaId()
        => _otroConsolidadorCajaId is not null && DateTimeOffset.UtcNow - _otroConsolidadorAt < TimeSpan.FromMinutes(1)
            ? _otroConsolidadorCajaId
            : null;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Binds the discovery port for this process; every received datagram, valid or not, passes
        // through the loop below.
        using var client = new UdpClient(ConsolidadorAnnouncer.DiscoveryPort);
        _logger.LogInformation("Escuchando anuncios consolidador UDP :{Port}", ConsolidadorAnnouncer.DiscoveryPort);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var result = await client.ReceiveAsync(stoppingToken);
                var text = Encoding.UTF8.GetString(result.Buffer);
                if (!TryParseAnnouncement(text, out var host, out var cajaId))
                {
                    continue;
                }

                if (_options.Value.EsConsolidador)
                {
                    // Either a matching CajaId or a local sender or host address is enough to
                    // treat the announcement as this machine's own.
                    if (cajaId == _options.Value.CajaId || IsLocalAnnouncement(host, result.RemoteEndPoint.Address.ToString(), _localAddresses))
                    {
                        continue; // Server replication anuncia su propio host
                    }

                    if (ShouldFlagConflict(_conflictSightings, cajaId, host, DateTimeOffset.UtcNow))
                    {
                        _otroConsolidadorCajaId = cajaId;
                        _otroConsolidadorAt = DateTimeOffset.UtcNow;
                        _logger.LogWarning("Detectado OTRO consolidador en la red: Caja {CajaId} ({Host})", cajaId, host);
                    }

                    continue;
                }

                _discoveredHost = host;
                _discoveredAt = DateTimeOffset.UtcNow;
                _logger.LogDebug("Consolidador descubierto: {Host}", host);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error recibiendo anuncio UDP");
            }
        }
    }

    public static bool TryParseAnnouncement(string text, out string host, out int cajaId)
    {
        host = string.Empty;
        cajaId = 0;
        var parts = text.Split('|');
        if (parts.Length < 4 || !parts[0].Equals("TELTEREL", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        _ = int.TryParse(parts[2].Trim(), out cajaId);
        host = parts[3].Trim();
        return host.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || host.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsLocalAnnouncement(string host, string remoteAddress, IEnumerable<string> localAddresses)
    {
        // Checks the datagram's source address first, then the host named inside the announcement.
        if (localAddresses.Contains(remoteAddress, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!Uri.TryCreate(host, UriKind.Absolute, out var uri))
        {
            return false;
        }

        return localAddresses.Contains(uri.Host, StringComparer.OrdinalIgnoreCase);
    }

    public static bool ShouldFlagConflict(
        IDictionary<string, List<DateTimeOffset>> sightings,
        int cajaId,
        string host,
        DateTimeOffset now)
    {
        var key = $"{cajaId}|{host}";
        if (!sightings.TryGetValue(key, out var list))
        {
            list = new List<DateTimeOffset>();
            sightings[key] = list;
        }

        list.Add(now);
        list.RemoveAll(ts => now - ts > ConflictWindow);
        return list.Count >= MinConflictSightings;
    }

    private static HashSet<string> GetLocalAddresses()
    {
        // Seeded with the loopback names, so if the DNS lookup fails (the error is swallowed)
        // those names still match.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "127.0.0.1", "localhost" };
        try
        {
            foreach (var ip in Dns.GetHostAddresses(Dns.GetHostName()).Where(a => a.AddressFamily == AddressFamily.InterNetwork))
            {
                set.Add(ip.ToString());
            }
        }
        catch
        {
        }

        return set;
    }
}
