/*
 * Till identity bound from the host's "Caja" section; till 1 unless configured.
 */
namespace Telterel.Core.Configuration;

public sealed class CajaOptions
{
    public int CajaId { get; set; } = 1;
}
