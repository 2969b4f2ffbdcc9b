/*
 * Price-import outcomes with fixed numeric values zero to two.
 */
namespace Telterel.Core.Domain;

public enum ImportPrecioResolucion
{
    NoTocar = 0,
    Aplicar = 1,
    Conflicto = 2
}
