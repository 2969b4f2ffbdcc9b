/*
 * Decides how one article re-imported from the legacy source updates its local row. The price
 * decision comes from LegacyImportPrecioResolver: first whether the row was edited locally since
 * the last import, then whether the legacy price moved against the last synced legacy price. An
 * unchanged hash with an unchanged legacy price skips the write. Every other outcome stamps the
 * import time and resets the origin to 0; outcomes differ only in which price survives and whether
 * a conflict record is produced.
 */
using Telterel.Shared.Dtos;

namespace Telterel.Core.Domain;

public sealed record LegacyArticuloIncoming(
    int LegacyCint,
    string Codigo,
    string Descripcion,
    double Pvp,
    string Marca,
    string Familia,
    string Proveedor,
    string Hash);

/// <summary>
/// Fila existente en el catálogo artículos al aplicar política pvp = último legacy.
/// </summary>
public sealed record LegacyArticuloExistente(
    int Id,
    int? LegacyCint,
    string Descripcion,
    double Pvp,
    double? PvpLegacyUltimo,
    int OrigenCajaId,
    string? ActualizadoEn,
    string? HashSync);

/// <summary>
/// PvpLegacyUltimoFinal is the legacy price recorded as synced; Conflicto is non-null only for the
/// Conflicto resolution.
/// </summary>
public sealed record LegacyArticuloImportEvaluacion(
    bool DebeActualizar,
    ImportPrecioResolucion ResolucionPrecio,
    double PvpFinal,
    double PvpLegacyUltimoFinal,
    string ActualizadoEnFinal,
    int OrigenCajaIdFinal,
    PrecioImportConflictoDto? Conflicto);

public static class LegacyArticuloImportLogic
{
    public static LegacyArticuloImportEvaluacion EvaluarActualizacion(
        LegacyArticuloExistente existing,
        LegacyArticuloIncoming incoming,
        string? ultimoImportEn,
        string importTimestampUtc)
    {
        var editadoTelterel = LegacyImportPrecioResolver.FueEditadoEnTelterelDesdeUltimoImport(
            existing.OrigenCajaId,
            existing.ActualizadoEn,
            ultimoImportEn);

        var resolucion = LegacyImportPrecioResolver.ResolverImportPrecio(
            incoming.Pvp,
            existing.PvpLegacyUltimo,
            existing.Pvp,
            editadoTelterel);

        // A null PvpLegacyUltimo counts as equal, so a first import with a matching hash is
        // skipped.
        var cambioPrecioLegacy = !LegacyImportPrecioResolver.PreciosIguales(
            incoming.Pvp, existing.PvpLegacyUltimo);

        // The hash comparison is ordinal, and a null stored hash never matches a non-null incoming
        // one, so such a row is rewritten.
        if (string.Equals(existing.HashSync, incoming.Hash, StringComparison.Ordinal) && !cambioPrecioLegacy)
        {
            return new LegacyArticuloImportEvaluacion(
                DebeActualizar: false,
                ResolucionPrecio: ImportPrecioResolucion.NoTocar,
                PvpFinal: existing.Pvp,
                PvpLegacyUltimoFinal: existing.PvpLegacyUltimo ?? incoming.Pvp,
                ActualizadoEnFinal: existing.ActualizadoEn ?? importTimestampUtc,
                OrigenCajaIdFinal: existing.OrigenCajaId,
                Conflicto: null);
        }

        // Example: last synced legacy price 10, incoming 12, and a local edit after the last
        // import give Conflicto. Pvp stays and 12 is recorded as the legacy price seen, so the next
        // import of 12, which no longer sees the edit with the origin now 0, leaves the price alone.
        return resolucion switch
        {
            ImportPrecioResolucion.NoTocar => new LegacyArticuloImportEvaluacion(
                DebeActualizar: true,
                ResolucionPrecio: resolucion,
                PvpFinal: existing.Pvp,
                PvpLegacyUltimoFinal: existing.PvpLegacyUltimo ?? incoming.Pvp,
                ActualizadoEnFinal: importTimestampUtc,
                OrigenCajaIdFinal: TicketEtiqueta.LegacyCajaId,
                Conflicto: null),

            ImportPrecioResolucion.Aplicar => new LegacyArticuloImportEvaluacion(
                DebeActualizar: true,
                ResolucionPrecio: resolucion,
                PvpFinal: incoming.Pvp,
                PvpLegacyUltimoFinal: incoming.Pvp,
                ActualizadoEnFinal: importTimestampUtc,
                OrigenCajaIdFinal: TicketEtiqueta.LegacyCajaId,
                Conflicto: null),

            ImportPrecioResolucion.Conflicto => new LegacyArticuloImportEvaluacion(
                DebeActualizar: true,
                ResolucionPrecio: resolucion,
                PvpFinal: existing.Pvp,
                PvpLegacyUltimoFinal: incoming.Pvp,
                ActualizadoEnFinal: importTimestampUtc,
                OrigenCajaIdFinal: TicketEtiqueta.LegacyCajaId,
                Conflicto: new PrecioImportConflictoDto(
                    existing.Id,
                    incoming.LegacyCint,
                    existing.Descripcion,
                    existing.Pvp,
                    incoming.Pvp)),

            _ => throw new InvalidOperationException($"Resolución desconocida: {resolucion}")
        };
    }
}
