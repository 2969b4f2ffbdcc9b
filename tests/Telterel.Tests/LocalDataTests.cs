/*
 * Settings read and write, the till id kept in them, and the local backups: a rotating copy of the
 * live database and the export of the latest one.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Telterel.Core.Configuration;
using Telterel.Core.Data;
using Telterel.Core.Services;
using Telterel.Shared.Dtos;

namespace Telterel.Tests;

/// <summary>
/// Tests the till's own storage. Config values are written in batches and read back, and the till
/// id is taken from config only when the stored value is accepted. A LocalBackupService rooted
/// inside the test folder copies the live database into daily and monthly folders and exports the
/// latest copy.
/// </summary>
public class LocalDataTests
{
    [Fact]
    public async Task ConfigIsWrittenReadAndGivesTheTillIdOnlyWhenValid()
    {
        await using var till = await TestHost.CreateAsync();
        var ops = till.Get<TelterelOperations>();
        // No till id is stored yet, so the fallback argument 4 comes back.
        Assert.Equal(4, await ops.GetCajaIdFromConfigAsync(4));

        await ops.SetConfigBatchAsync(new Dictionary<string, string> { [TelterelConfigKeys.CajaId] = "7", [TelterelConfigKeys.TicketPie] = "Gracias" });
        // The second batch overwrites only the key it names; the till id from the first batch
        // remains.
        await ops.SetConfigBatchAsync(new Dictionary<string, string> { [TelterelConfigKeys.TicketPie] = "Vuelva pronto" });
        Assert.Equal("Vuelva pronto", await ops.GetConfigAsync(TelterelConfigKeys.TicketPie));
        Assert.Null(await ops.GetConfigAsync(TelterelConfigKeys.ImpresoraModo));
        // Only the two keys written so far are stored, and the unset printer mode reads as null.
        Assert.Equal(2, (await ops.GetAllConfigAsync()).Count);
        Assert.Equal(7, await ops.GetCajaIdFromConfigAsync(4));
        Assert.True(await ops.HealthDbAsync());

        // The value 120 is stored but not accepted as a till id, so the fallback 4 is returned
        // again, whereas 7 was accepted earlier.
        await ops.SetConfigBatchAsync(new Dictionary<string, string> { [TelterelConfigKeys.CajaId] = "120" });
        Assert.Equal(4, await ops.GetCajaIdFromConfigAsync(4));
    }

    [Fact]
    public async Task RotatingBackupCopiesTheLiveDatabaseAndTheLatestIsExported()
    {
        // Till 3 is used so the exported file name carries caja3.
        await using var till = await TestHost.CreateAsync(3);
        await till.Get<TelterelOperations>().CrearArticuloAsync(new ArticuloUpsertDto("A1", "Pan", 5, "", "", ""), 3);
        var root = Path.Combine(till.Folder, "backups");
        // The backup root is passed in explicitly, so every copy stays under the temporary folder
        // that the host removes.
        var backup = new LocalBackupService(till.Get<SqliteConnectionFactory>(), NullLogger<LocalBackupService>.Instance, root);
        Assert.Null(backup.GetLatestBackup());

        // One rotating backup leaves one file in daily and one in monthly, and it becomes the
        // latest backup.
        var info = await backup.CreateRotatingBackupAsync();
        Assert.Equal(info.Path, backup.GetLatestBackup()!.Path);
        Assert.Single(Directory.GetFiles(Path.Combine(root, "daily"), "*.db"));
        Assert.Single(Directory.GetFiles(Path.Combine(root, "monthly"), "*.db"));
        // Reading the article from the copy shows it holds the live data.
        await using (var copia = new SqliteConnection($"Data Source={info.Path}"))
        {
            await copia.OpenAsync();
            using var cmd = copia.CreateCommand();
            cmd.CommandText = "SELECT descripcion FROM articulo;";
            Assert.Equal("Pan", await cmd.ExecuteScalarAsync());
        }

        // The export goes to a folder the test has not created, and it must be byte-identical to
        // the latest backup.
        var exportado = await backup.CopyLatestToFolderAsync(Path.Combine(till.Folder, "usb"), 3);
        Assert.StartsWith("telterel-caja3-", Path.GetFileName(exportado));
        Assert.Equal(File.ReadAllBytes(info.Path), File.ReadAllBytes(exportado));
    }
}
