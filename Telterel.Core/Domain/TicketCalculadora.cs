/*
 * Totals ticket lines whose unit prices already include tax, with no rounding.
 */
using Telterel.Shared.Dtos;

namespace Telterel.Core.Domain;

/// <summary>Totales de ticket. Telterel IVA incluido: Total = Σ(Cantidad × Pvp_Unitario), IVA vía Iva_Porcentaje.</summary>
public static class TicketCalculadora
{
    public static double TotalLinea(int cantidad, double pvpUnit) => cantidad * pvpUnit;

    public static double TotalTicket(IEnumerable<TicketLineaCrearDto> lineas)
    {
        ArgumentNullException.ThrowIfNull(lineas);
        return lineas.Sum(l => TotalLinea(l.Cantidad, l.PvpUnit));
    }
}
