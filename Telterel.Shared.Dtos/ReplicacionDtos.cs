/*
 * Immutable records make up one replication batch: ReplicacionCambiosDto carries the sending
 * till's id and lists of catalogue items and tickets, and each ticket nests its lines.
 */
namespace Telterel.Shared.Dtos;

/// <summary>
/// Timestamps travel as plain strings, so their format is whatever the sender writes.
/// </summary>
public sealed record ArticuloReplicacionDto(
    int? LegacyCint,
    string CodigoBarras,
    string Descripcion,
    double Pvp,
    string ActualizadoEn,
    int OrigenCajaId,
    string? Proveedor,
    string? Familia,
    string? Marca,
    double? PvpLegacyUltimo);

public sealed record TicketLineaReplicacionDto(
    long Orden,
    string CodigoBarras,
    string Descripcion,
    long Cantidad,
    double PvpUnit,
    double Total);

/// <summary>
/// Record equality compares Lineas by list reference, not by its contents.
/// </summary>
public sealed record TicketReplicacionDto(
    int CajaId,
    long SecuenciaLocal,
    long Numero,
    string Etiqueta,
    string FechaHoraUtc,
    double Total,
    string Origen,
    string Estado,
    string? MotivoAnulacion,
    string ActualizadoEnUtc,
    IReadOnlyList<TicketLineaReplicacionDto> Lineas);

public sealed record ReplicacionCambiosDto(
    int SourceCajaId,
    IReadOnlyList<ArticuloReplicacionDto> Articulos,
    IReadOnlyList<TicketReplicacionDto> Tickets);
