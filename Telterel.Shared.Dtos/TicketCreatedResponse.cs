/*
 * Reply once a ticket is stored; CajaId is int here, long elsewhere.
 */
namespace Telterel.Shared.Dtos;

public sealed record TicketCreatedResponse(
    long Id,
    int CajaId,
    long SecuenciaLocal,
    string Etiqueta,
    double Total,
    long TrabajoImpresionId);
