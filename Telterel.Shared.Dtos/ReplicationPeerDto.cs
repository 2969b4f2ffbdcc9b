/*
 * Immutable record for one replication peer, compared by value across all five fields.
 */
using System;

namespace Telterel.Shared.Dtos;

public sealed record ReplicationPeerDto(
    int CajaId,
    string RemoteIp,
    string Endpoint,
    DateTimeOffset LastSeenUtc,
    int RequestCount);
