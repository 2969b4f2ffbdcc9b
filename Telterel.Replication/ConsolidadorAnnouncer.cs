/*
 * Runs only on the consolidator: every 10 seconds it sends a UTF-8 UDP datagram
 * "TELTEREL|v1|{CajaId}|{host}" to DireccionAnuncio on port 7071, and ConsolidadorDiscovery parses
 * that datagram on other cajas. The host first goes through ResolveAnnounceableHost, which
 * replaces an empty or loopback configured address with this machine's LAN IPv4 and keeps the
 * configured port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Telterel.Replication;

public sealed class ConsolidadorAnnouncer : BackgroundService
{
    private readonly IOptions<CajaReplicationOptions> _options;
    private readonly ILogger<ConsolidadorAnnouncer> _logger;

    /// <summary>
    /// ConsolidadorDiscovery listens on this same port. It is also the fallback port when the
    /// configured host has no parsable URI.
    /// </summary>
    public const int DiscoveryPort = 7071;

    public ConsolidadorAnnouncer(IOptions<CajaReplicationOptions> options, ILogger<ConsolidadorAnnouncer> logger)
    {
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Value.EsConsolidador)
        {
            return;
        }

        using var client = new UdpClient { EnableBroadcast = true };
        var endpoint = new IPEndPoint(IPAddress.Parse(_options.Value.DireccionAnuncio), DiscoveryPort);
        var announceHost = ResolveAnnounceableHost(_options.Value.ConsolidadorHost);
        var payload = Encoding.UTF8.GetBytes($"TELTEREL|v1|{_options.Value.CajaId}|{announceHost}");

        _logger.LogInformation("Anunciando consolidador en UDP :{Port} → {Host}", DiscoveryPort, announceHost);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Send failures are logged at debug level and retried on the next cycle.
                // Cancellation is excluded from the filter, so it ends the loop instead.
                await client.SendAsync(payload, endpoint, stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Fallo broadcast consolidador");
            }

            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
        }
    }

    public static string ResolveAnnounceableHost(string? configuredHost)
    {
        var host = (configuredHost ?? string.Empty).TrimEnd('/');
        var isUnreachableHost = host.Length == 0
            || host.Contains("localhost", StringComparison.OrdinalIgnoreCase)
            || host.Contains("127.0.0.1", StringComparison.Ordinal)
            || host.Contains("0.0.0.0", StringComparison.Ordinal);

        if (!isUnreachableHost)
        {
            return host;
        }

        var ip = GetLocalIPv4();
        var port = Uri.TryCreate(host, UriKind.Absolute, out var uri) ? uri.Port : DiscoveryPort;
        return ip is not null ? $"http://{ip}:{port}" : (host.Length == 0 ? $"http://localhost:{DiscoveryPort}" : host);
    }

    private static string? GetLocalIPv4()
    {
        try
        {
            // Connecting a UDP socket sends no packet but makes the OS choose the outgoing
            // interface, whose address is then read from LocalEndPoint. A loopback result falls
            // through to the DNS lookup below.
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect("8.8.8.8", 65530);
            var endpoint = socket.LocalEndPoint as IPEndPoint;
            if (endpoint is not null && !IPAddress.IsLoopback(endpoint.Address))
            {
                return endpoint.Address.ToString();
            }
        }
        catch
        {
            // LAN sin internet: caer al enum de interfaces
        }

        try
        {
            return Dns.GetHostAddresses(Dns.GetHostName())
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                ?.ToString();
        }
        catch
        {
            return null;
        }
    }
}
