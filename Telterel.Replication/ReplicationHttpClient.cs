/*
 * A thin JSON transport to the consolidator's /api/v1/replicacion/cambios endpoint: PushAsync
 * posts local changes, and PullAsync fetches remote changes newer than the given watermarks.
 */
using System.Net.Http.Json;
using Telterel.Shared.Dtos;
using Microsoft.Extensions.Logging;

namespace Telterel.Replication;

public sealed class ReplicationHttpClient
{
    private readonly HttpClient _http;
    private readonly ILogger<ReplicationHttpClient> _logger;

    public ReplicationHttpClient(HttpClient http, ILogger<ReplicationHttpClient> logger)
    {
        _http = http;
        _logger = logger;
    }

    public async Task PushAsync(string baseUrl, ReplicacionCambiosDto cambios, CancellationToken ct)
    {
        var url = baseUrl.TrimEnd('/') + "/api/v1/replicacion/cambios";
        var response = await _http.PostAsJsonAsync(url, cambios, ct);
        // Throws on any non-success status, so the caller's sent watermarks are not advanced for a
        // rejected push.
        response.EnsureSuccessStatusCode();
        _logger.LogDebug("Push OK → {CountA} artículos, {CountT} tickets", cambios.Articulos.Count, cambios.Tickets.Count);
    }

    public async Task<ReplicacionCambiosDto> PullAsync(
        string baseUrl,
        int cajaId,
        string? desdeArticulos,
        string? desdeTickets,
        CancellationToken ct)
    {
        var parts = new List<string> { $"cajaId={cajaId}" };
        if (!string.IsNullOrWhiteSpace(desdeArticulos))
        {
            parts.Add("desdeArticulos=" + Uri.EscapeDataString(desdeArticulos));
        }

        if (!string.IsNullOrWhiteSpace(desdeTickets))
        {
            parts.Add("desdeTickets=" + Uri.EscapeDataString(desdeTickets));
        }

        // Example: cajaId 2 with only desdeTickets "a b" gives
        // "…/cambios?cajaId=2&desdeTickets=a%20b". Blank watermarks are left out of the query.
        var url = baseUrl.TrimEnd('/') + "/api/v1/replicacion/cambios?" + string.Join('&', parts);
        var result = await _http.GetFromJsonAsync<ReplicacionCambiosDto>(url, ct);
        // A null JSON body becomes an empty change set for this caja rather than a null result.
        return result ?? new ReplicacionCambiosDto(cajaId, Array.Empty<ArticuloReplicacionDto>(), Array.Empty<TicketReplicacionDto>());
    }
}
