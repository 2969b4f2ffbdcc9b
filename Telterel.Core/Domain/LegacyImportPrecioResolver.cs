/*
 * Pure rules for a re-imported legacy price: tolerant price equality, detection of local edits
 * since the last import, and the three-way choice between keeping the price, applying it or
 * flagging a conflict.
 */
namespace Telterel.Core.Domain;

public static class LegacyImportPrecioResolver
{
    /// <summary>
    /// Prices within 0.0001 count as equal, so 10.00004 and 10 match.
    /// </summary>
    private const double Epsilon = 0.0001;

    public static bool PreciosIguales(double pvpLegacy, double? pvpLegacyUltimo)
    {
        // No synced legacy price yet is treated as equal, which makes a first import resolve as
        // NoTocar.
        if (pvpLegacyUltimo is null)
            return true;

        return Math.Abs(pvpLegacy - pvpLegacyUltimo.Value) < Epsilon;
    }

    public static bool FueEditadoEnTelterelDesdeUltimoImport(
        int origenCajaId,
        string? actualizadoEn,
        string? ultimoImportEn)
    {
        // Rows whose origin is the legacy register are never treated as local edits.
        if (origenCajaId == TicketEtiqueta.LegacyCajaId)
            return false;

        if (string.IsNullOrWhiteSpace(actualizadoEn))
            return false;

        // A row with a stamp but no recorded import counts as edited.
        if (string.IsNullOrWhiteSpace(ultimoImportEn))
            return true;

        return TelterelUtcTimestamp.Compare(actualizadoEn, ultimoImportEn) > 0;
    }

    /// <param name="pvpLegacy">Valor nuevo del Access.</param>
    /// <param name="pvpLegacyUltimo">Último Access con el que este registro está sincronizado (null = primera vez).</param>
    /// <param name="pvpActual">Precio actual en Telterel (puede tener edición manual).</param>
    /// <param name="fueEditadoEnTelterel">PVP fue modificado en Telterel desde el último import.</param>
    public static ImportPrecioResolucion ResolverImportPrecio(
        double pvpLegacy,
        double? pvpLegacyUltimo,
        double pvpActual,
        bool fueEditadoEnTelterel)
    {
        // Access no cambió → no tocar (respeta workflow legacy: cambiar precio y volver a importar).
        if (PreciosIguales(pvpLegacy, pvpLegacyUltimo))
            return ImportPrecioResolucion.NoTocar;

        // Access cambió pero hubo edición local → conflicto.
        if (fueEditadoEnTelterel)
            return ImportPrecioResolucion.Conflicto;

        return ImportPrecioResolucion.Aplicar;
    }
}
