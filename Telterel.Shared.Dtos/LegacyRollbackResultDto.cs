/*
 * Rollback outcome: backup and mirror paths, ticket and article export counts, Ok and Error.
 */
namespace Telterel.Shared.Dtos;

public sealed record LegacyRollbackResultDto(string BackupZipPath, string MirrorFolder, string MirrorVentasPath, string MirrorYearPath, int TicketsExportados, int ArticulosExportados, bool Ok, string Error);
