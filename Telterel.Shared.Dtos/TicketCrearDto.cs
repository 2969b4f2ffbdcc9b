/*
 * Input for creating a ticket; ClienteId and Entregado may be null.
 */
namespace Telterel.Shared.Dtos;

public sealed record TicketCrearDto(
    long CajaId,
    long? ClienteId,
    long FormaPagoId,
    double? Entregado,
    List<TicketLineaCrearDto> Lineas);
