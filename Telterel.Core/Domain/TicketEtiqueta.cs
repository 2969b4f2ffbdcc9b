/*
 * Formats, numbers and parses ticket labels built from a register id and its local sequence;
 * register 0 marks legacy tickets, which are shown by sequence alone.
 */
using System.Globalization;

namespace Telterel.Core.Domain;

/// <summary>
/// Folio de sync: global único por par (caja_id, seq). Legacy = 0.
/// Texto de caja: C3-12. Solo secuencia histórica: 4573.
/// </summary>
public static class TicketEtiqueta
{
    public const int LegacyCajaId = 0;

    public static string Formatear(int cajaId, long secuenciaLocal) =>
        cajaId == LegacyCajaId
            ? secuenciaLocal.ToString(CultureInfo.InvariantCulture)
            : $"C{cajaId}-{secuenciaLocal}";

    /// <summary>
    /// Example: register 3, sequence 12 gives 3000012. Numbers stay distinct per register only
    /// while the sequence is below 1,000,000.
    /// </summary>
    public static long NumeroDisplay(int cajaId, long secuenciaLocal) =>
        cajaId == LegacyCajaId
            ? secuenciaLocal
            : cajaId * 1_000_000L + secuenciaLocal;

    public static bool TryParse(string? texto, out int cajaId, out long secuenciaLocal)
    {
        cajaId = LegacyCajaId;
        secuenciaLocal = 0;

        if (string.IsNullOrWhiteSpace(texto))
            return false;

        var raw = texto.Trim();
        if (raw.StartsWith('C') && raw.Contains('-'))
        {
            var sep = raw.IndexOf('-');
            // sep > 1 requires at least one digit between C and the dash, so "C-5" fails. A C
            // label that fails here is never retried as a plain number.
            if (sep > 1 &&
                int.TryParse(raw.AsSpan(1, sep - 1), out cajaId) &&
                long.TryParse(raw.AsSpan(sep + 1), out secuenciaLocal))
                return true;

            return false;
        }

        if (long.TryParse(raw, out secuenciaLocal))
        {
            cajaId = LegacyCajaId;
            return true;
        }

        return false;
    }
}
