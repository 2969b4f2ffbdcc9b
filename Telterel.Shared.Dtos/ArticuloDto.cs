/*
 * Immutable record of a product's stored fields, including its Id and Activo value.
 */
namespace Telterel.Shared.Dtos;

public sealed record ArticuloDto(long Id, string CodigoBarras, string Descripcion, double Pvp, long Activo, string Proveedor, string Familia, string Marca);
