/*
 * Product edit data; unlike ArticuloDto, it carries no Id or Activo.
 */
namespace Telterel.Shared.Dtos;

public sealed record ArticuloUpsertDto(string CodigoBarras, string Descripcion, double Pvp, string Proveedor, string Familia, string Marca);
