/*
 * Wraps the peer list in one record; equality compares Peers by reference, not contents.
 */
using System.Collections.Generic;

namespace Telterel.Shared.Dtos;

public sealed record ReplicationPeersDto(
    IReadOnlyList<ReplicationPeerDto> Peers);
