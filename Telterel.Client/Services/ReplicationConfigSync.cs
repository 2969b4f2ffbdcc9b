/*
 * Copies till settings stored in the database into the replication options object in place, so
 * code holding the same instance sees them afterwards.
 */
using Telterel.Core.Services;
using Telterel.Replication;

namespace Telterel.Client.Services;

public static class ReplicationConfigSync
{
    public static async Task ApplyFromDbAsync(TelterelOperations operations, CajaReplicationOptions options, CancellationToken ct = default)
    {
        var config = await operations.GetAllConfigAsync(ct);
        if (config.TryGetValue("caja.id", out var cid) && int.TryParse(cid, out var cajaId) && cajaId is >= 1 and <= 99)
        {
            options.CajaId = cajaId;
        }

        // Always overwritten: a missing key counts as "false", and only "true" in any letter case
        // turns it on.
        options.EsConsolidador = string.Equals(config.GetValueOrDefault("caja.es_consolidador", "false"), "true", StringComparison.OrdinalIgnoreCase);
        if (config.TryGetValue("red.consolidador_host", out var ch) && !string.IsNullOrWhiteSpace(ch))
        {
            options.ConsolidadorHost = ch.Trim();
        }
    }
}
