/*
 * Ticket summary; FechaHoraUtc is text, Estado defaults to "emitido" and MotivoAnulacion to null.
 */
namespace Telterel.Shared.Dtos;

public sealed record TicketResumenDto(
    long Id,
    long CajaId,
    long SecuenciaLocal,
    string Etiqueta,
    string FechaHoraUtc,
    double Total,
    string Origen,
    string Estado = "emitido",
    string? MotivoAnulacion = null);
