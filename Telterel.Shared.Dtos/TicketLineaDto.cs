/*
 * One ticket line: Cantidad is a whole number, prices are doubles.
 */
namespace Telterel.Shared.Dtos;

public sealed record TicketLineaDto(
    long Orden,
    string CodigoBarras,
    string Descripcion,
    long Cantidad,
    double PvpUnit,
    double Total);
