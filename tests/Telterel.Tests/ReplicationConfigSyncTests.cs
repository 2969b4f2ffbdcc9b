/*
 * ReplicationConfigSync copying the settings stored through TelterelOperations into the
 * replication options instance the workers share.
 */
using Telterel.Client.Services;
using Telterel.Core.Configuration;
using Telterel.Core.Services;
using Telterel.Replication;

namespace Telterel.Tests;

/// <summary>
/// ApplyFromDbAsync reads the stored till id, consolidator flag and consolidator host through
/// TelterelOperations and writes them into a CajaReplicationOptions instance. The first test shows
/// the flag accepted in upper case and the host trimmed of spaces. The second shows a rejected till
/// id leaving the previous value, a missing flag turning the consolidator off, and a missing host
/// yielding the local default on port 7071.
/// </summary>
public sealed class ReplicationConfigSyncTests
{
    [Fact]
    public async Task AplicaCajaConsolidadorYHostGuardados()
    {
        await using var host = await TestHost.CreateAsync();
        var ops = host.Get<TelterelOperations>();
        await ops.SetConfigBatchAsync(new Dictionary<string, string>
        {
            [TelterelConfigKeys.CajaId] = "3",
            [TelterelConfigKeys.CajaEsConsolidador] = "TRUE",
            [TelterelConfigKeys.RedConsolidadorHost] = " http://servidor-caja:7071 ",
        });
        var opciones = new CajaReplicationOptions();

        await ReplicationConfigSync.ApplyFromDbAsync(ops, opciones);

        Assert.Equal(3, opciones.CajaId);
        Assert.True(opciones.EsConsolidador);
        Assert.Equal("http://servidor-caja:7071", opciones.ConsolidadorHost);
    }

    [Fact]
    public async Task IgnoraCajaFueraDeRangoYApagaConsolidadorSinClave()
    {
        await using var host = await TestHost.CreateAsync();
        var ops = host.Get<TelterelOperations>();
        await ops.SetConfigBatchAsync(new Dictionary<string, string> { [TelterelConfigKeys.CajaId] = "120" });
        // The options start as consolidator with till 2, so the test shows which values the sync
        // overwrites and which it keeps.
        var opciones = new CajaReplicationOptions { CajaId = 2, EsConsolidador = true };

        await ReplicationConfigSync.ApplyFromDbAsync(ops, opciones);

        Assert.Equal(2, opciones.CajaId);
        Assert.False(opciones.EsConsolidador);
        Assert.Equal("http://localhost:7071", opciones.ConsolidadorHost);
    }
}
