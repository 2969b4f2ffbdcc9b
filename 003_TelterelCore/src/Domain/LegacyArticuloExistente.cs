namespace Telterel.Core.Domain;

/// <summary>
/// Fila existente en el catálogo artículos al aplicar política pvp = último legacy (migración V1).
/// </summary>
public sealed record LegacyArticuloExistente(
    long Id,
    string HashSync,
    double Pvp,
    double? PvpLegacyUltimo,
    int OrigenCajaId,
    string ActualizadoEn,
    string? Descripcion);
