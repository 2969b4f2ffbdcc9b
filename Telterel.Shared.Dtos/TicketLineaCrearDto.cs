/*
 * Immutable ticket line to create; nullable ArticuloId lets a line carry no article id.
 */
namespace Telterel.Shared.Dtos;

public sealed record TicketLineaCrearDto(
    long? ArticuloId,
    string CodigoBarras,
    string Descripcion,
    int Cantidad,
    double PvpUnit);
