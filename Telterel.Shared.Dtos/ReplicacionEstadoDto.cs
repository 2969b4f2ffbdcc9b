/*
 * Immutable replication status record; UltimoOkUtc is nullable, so it may carry no timestamp.
 */
using System;

namespace Telterel.Shared.Dtos;

public sealed record ReplicacionEstadoDto(
    DateTimeOffset? UltimoOkUtc,
    string ConsolidadorHost,
    string UltimoError,
    bool ConsolidadorDescubierto);
