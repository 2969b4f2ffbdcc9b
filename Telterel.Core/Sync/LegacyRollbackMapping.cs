/*
 * Turns Telterel values into the text shapes that the Access tables expect when sales are sent
 * back: the next ticket number, a split local date and time, and a quantity string. For example, a
 * gral maximum of 120 and a counter of 125 give a first ticket of 126.
 */
using System.Globalization;

namespace Telterel.Core.Sync;

/// <summary>
/// Conversión de los valores de Telterel al formato de texto de Access, para el envío de
/// rollback. Funciones puras.
/// </summary>
public static class LegacyRollbackMapping
{
    /// <summary>
    /// Primer número de ticket: el mayor entre el máximo <c>num_ticket</c> del <c>gral</c>
    /// y <paramref name="contadorTicket"/>, más uno.
    /// </summary>
    public static int ComputeFirstTicketNumero(int maxGralTicketNumero, int contadorTicket) =>
        Math.Max(maxGralTicketNumero, contadorTicket) + 1;

    /// <summary>
    /// <c>fecha_hora</c> UTC (ISO-8601) → parte de fecha + "HH:mm" en hora LOCAL.
    /// </summary>
    public static (DateTime Fecha, string Hora) SplitFechaHora(string fechaHoraUtc)
    {
        // A trailing Z yields a UTC value that is moved to the machine's local zone, while text
        // without a zone keeps its clock time. For example, 10:30Z on a UTC+1 machine gives Hora
        // 11:30.
        var parsed = DateTime.Parse(fechaHoraUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        var local = parsed.Kind == DateTimeKind.Utc ? parsed.ToLocalTime() : parsed;
        return (local.Date, local.ToString("HH:mm", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// <c>cantidad</c> del <c>gral</c> es un campo de texto: se escribe el entero en cultura
    /// invariante.
    /// </summary>
    public static string FormatCantidadLegacy(int cantidad) => cantidad.ToString(CultureInfo.InvariantCulture);
}
