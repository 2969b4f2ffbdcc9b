/*
 * Keeps in memory one entry per till that pushed or pulled: its remote IP, the endpoint it called
 * last, when it was last seen and how many requests it made.
 */
using System.Collections.Concurrent;
using Telterel.Shared.Dtos;

namespace Telterel.Server;

public sealed class RegistroPeers
{
    private readonly ConcurrentDictionary<int, ReplicationPeerDto> _peers = new();

    public void Registrar(int cajaId, HttpContext http)
    {
        var ip = http.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? string.Empty;
        var endpoint = $"{http.Request.Method} {http.Request.Path}";
        _peers.AddOrUpdate(
            cajaId,
            _ => new ReplicationPeerDto(cajaId, ip, endpoint, DateTimeOffset.UtcNow, 1),
            (_, previo) => new ReplicationPeerDto(cajaId, ip, endpoint, DateTimeOffset.UtcNow, previo.RequestCount + 1));
    }

    public ReplicationPeersDto Listar() => new(_peers.Values.OrderBy(p => p.CajaId).ToList());
}
