/*
 * Immutable import summary with counts, price conflicts and Success/ErrorMessage; equality
 * compares Conflictos by reference.
 */
using System.Collections.Generic;

namespace Telterel.Shared.Dtos;

public sealed record LegacyImportResultDto(
    int ArticulosInsertados,
    int ArticulosActualizados,
    int ArticulosSinCambios,
    int TicketsInsertados,
    int ConflictosPrecio,
    IReadOnlyList<PrecioImportConflictoDto> Conflictos,
    string SnapshotPath,
    bool Success,
    string ErrorMessage);
