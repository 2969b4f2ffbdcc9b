/*
 * Holds the last tick's attempt and success times, error, host and push/pull counts, all written
 * by ReplicationWorker. StartedAtUtc is stamped at construction and sets the start of the worker's
 * first-minute error suppression.
 */
namespace Telterel.Replication;

/// <summary>Estado en tiempo real del replication worker (singleton).</summary>
public sealed class ReplicationRuntimeState
{
    public int CajaId { get; set; }

    public bool EsConsolidador { get; set; }

    public DateTimeOffset? UltimoIntentoUtc { get; set; }

    public DateTimeOffset? UltimoOkUtc { get; set; }

    public string? UltimoError { get; set; }

    public string? UltimoHostUsado { get; set; }

    public int UltimoPushArticulos { get; set; }

    public int UltimoPushTickets { get; set; }

    public int UltimoPullArticulos { get; set; }

    public int UltimoPullTickets { get; set; }

    public DateTimeOffset StartedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}
