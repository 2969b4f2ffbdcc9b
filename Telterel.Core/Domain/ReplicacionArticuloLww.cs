/*
 * Last-write-wins rule for replicated article rows, using TelterelUtcTimestamp ordering.
 */
namespace Telterel.Core.Domain;

public static class ReplicacionArticuloLww
{
    /// <summary>
    /// LWW: el cambio entrante gana si su marca es más reciente o si el registro no existía.
    /// </summary>
    public static bool DebeAplicar(string? actualizadoExistente, string actualizadoEntrante)
    {
        // A blank existing stamp counts as no row; otherwise equal stamps keep the existing row.
        if (string.IsNullOrWhiteSpace(actualizadoExistente))
            return true;

        return TelterelUtcTimestamp.Compare(actualizadoEntrante, actualizadoExistente) > 0;
    }
}
