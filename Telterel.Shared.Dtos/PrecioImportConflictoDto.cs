/*
 * Pairs one article's PvpTelterel with its PvpLegacy for side-by-side comparison.
 */
namespace Telterel.Shared.Dtos;

public sealed record PrecioImportConflictoDto(long ArticuloId, int LegacyCint, string Descripcion, double PvpTelterel, double PvpLegacy);
