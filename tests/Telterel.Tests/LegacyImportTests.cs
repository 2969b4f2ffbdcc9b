/*
 * Runs Telterel.Sync's own entry on legacy files that each test makes as SQLite databases one
 * folder below the chosen one, and reads the outcome as the client does, through
 * ImportProgressFiles.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Telterel.Client.Services;
using Telterel.Core.Domain;
using Telterel.Core.Services;
using Telterel.Shared.Dtos;

namespace Telterel.Tests;

/// <summary>
/// Each test builds a folder of legacy SQLite files with CrearLegacy and runs the sync program's
/// Main once through ImportarAsync. It then checks the result that ImportProgressFiles reads back
/// and, in the first test, the rows written to the till database. ImportarAsync checks the exit
/// code and deletes the snapshot folder named in a successful result, so imports go through it to
/// keep that folder from piling up. The tests cover a first import followed by an unchanged repeat,
/// a legacy price change after a local edit, and a folder without ventas.mdb.
/// </summary>
public sealed class LegacyImportTests
{
    /// <summary>
    /// Each call opens a new connection with pooling off, so the file is not held open afterwards
    /// and can be edited again or deleted. The SQLite provider creates the file when it does not
    /// exist.
    /// </summary>
    private static void Sql(string archivo, string sql, object? parametros = null)
    {
        using var connection = new SqliteConnection($"Data Source={archivo};Pooling=False");
        connection.Execute(sql, parametros);
    }

    /// <summary>Legacy/ventas.mdb with two articles, Legacy/2025.mdb with tickets 101 and 102, and
    /// an older Legacy/2024.mdb whose ticket must not be read.</summary>
    private static string CrearLegacy(string carpeta)
    {
        // The files go into a Legacy subfolder, one level below the folder handed to the import.
        var legacy = Directory.CreateDirectory(Path.Combine(carpeta, "Legacy")).FullName;
        // Article 1 has a barcode and every classification field, while article 2 has an empty
        // code and nulls, so the import sees both shapes.
        Sql(Path.Combine(legacy, "ventas.mdb"), """
            CREATE TABLE articulos(cint INTEGER, codigo TEXT, descripcion TEXT, pvp REAL, marca TEXT, familia TEXT, proveedor TEXT);
            INSERT INTO articulos VALUES (1, '8410001', 'Agua 1L', 0.8, 'Fuente', 'Bebidas', 'Sur'), (2, '', 'Pan', 1.2, NULL, NULL, NULL);
            """);
        // This sales table is shared by both year files. Its cantidad column is text, yet the
        // first test expects it back as an integer quantity.
        const string gral = """
            CREATE TABLE gral(num_ticket INTEGER, fecha TEXT, hora TEXT, cint INTEGER, codigo TEXT, descripcion TEXT, cantidad TEXT, precio REAL);
            """;
        // The 2024 file holds ticket 900. The first test counts exactly two tickets, so this file
        // must not be imported.
        Sql(Path.Combine(legacy, "2024.mdb"), gral + "INSERT INTO gral VALUES (900, '2024-12-31', '20:00', 2, '', 'Pan', '1', 1.1);");
        // Ticket 101 has two lines (2 × 0.8 + 1 × 1.2 = 2.8). Ticket 102 has one line with a null
        // article key, which the first test expects to find as a line with no article.
        Sql(Path.Combine(legacy, "2025.mdb"), gral + """
            INSERT INTO gral VALUES (101, '2025-03-01', '10:15', 1, '8410001', 'Agua 1L', '2', 0.8),
              (101, '2025-03-01', '10:15', 2, '', 'Pan', '1', 1.2), (102, '2025-03-01', '11:00', NULL, '', 'Varios', '3', 0.5);
            """);
        // The path of ventas.mdb is returned so a test can later change legacy prices in place.
        return Path.Combine(legacy, "ventas.mdb");
    }

    /// <summary>
    /// The exit code is asserted first: 0 by default, 1 where a test expects failure. The outcome
    /// is then read from the progress files that the program writes.
    /// </summary>
    private static async Task<LegacyImportResultDto> ImportarAsync(string carpeta, string db, int salidaEsperada = 0)
    {
        Assert.Equal(salidaEsperada, await Telterel.Sync.Program.Main(["--once", "--import", carpeta, "--db", db]));
        // The null-forgiving read expects a result to be written even when the import fails.
        var resultado = ImportProgressFiles.ReadResult()!;
        // Only a successful import is expected to leave a snapshot. It must hold copies of
        // ventas.mdb and 2025.mdb, and it is deleted after the check.
        if (resultado.Success)
        {
            Assert.True(File.Exists(Path.Combine(resultado.SnapshotPath, "ventas.mdb")));
            Assert.True(File.Exists(Path.Combine(resultado.SnapshotPath, "2025.mdb")));
            Directory.Delete(resultado.SnapshotPath, recursive: true);
        }

        return resultado;
    }

    [Fact]
    public async Task PrimeraImportacionInsertaArticulosYTicketsYLaSegundaSinCambiosNoInsertaNada()
    {
        await using var host = await TestHost.CreateAsync();
        CrearLegacy(host.Folder);

        // The expected counts are, in order: articles inserted, updated and unchanged, then
        // tickets inserted and price conflicts.
        var primera = await ImportarAsync(host.Folder, host.DbPath);
        Assert.True(primera.Success, primera.ErrorMessage);
        Assert.Equal((2, 0, 0, 2, 0), (primera.ArticulosInsertados, primera.ArticulosActualizados,
            primera.ArticulosSinCambios, primera.TicketsInsertados, primera.ConflictosPrecio));
        // The progress file is written alongside the result and must report completion.
        Assert.True(ImportProgressFiles.ReadProgress()!.IsComplete);

        await using (var db = new SqliteConnection($"Data Source={host.DbPath}"))
        {
            var ticket = await db.QuerySingleAsync<(long CajaId, long Numero, string Etiqueta, string FechaHora, double Total, string Origen, string Estado)>(
                "SELECT caja_id, numero, etiqueta, fecha_hora, total, origen, estado FROM ticket WHERE secuencia_local = 101;");
            // The legacy date and time are taken as local time and stored in the UTC string form,
            // so the expected value depends on the machine's time zone.
            var fecha = TelterelUtcTimestamp.ToStorageString(new DateTimeOffset(new DateTime(2025, 3, 1, 10, 15, 0, DateTimeKind.Local)));
            // Legacy tickets land on till 0 with their number as label, origin legacy and state
            // emitido. The total 2.8 is the sum of both lines.
            Assert.Equal((0L, 101L, "101", fecha, 2.8, "legacy", "emitido"), ticket);
            var lineas = await db.QueryAsync<(long? LegacyCint, long Cantidad, double Total)>("""
                SELECT a.legacy_cint, l.cantidad, l.total FROM ticket_linea l LEFT JOIN articulo a ON a.id = l.articulo_id
                ORDER BY l.ticket_id, l.orden;
                """);
            // Line totals are quantity times price (2 × 0.8 = 1.6, 1 × 1.2 = 1.2, 3 × 0.5 = 1.5).
            // The third line has no article, so the left join gives a null key.
            Assert.Equal([(1L, 2L, 1.6), (2L, 1L, 1.2), (null, 3L, 1.5)], lineas);
            // Only tickets 101 and 102 are present, which shows the older year file was skipped.
            Assert.Equal(2, await db.ExecuteScalarAsync<long>("SELECT count(*) FROM ticket;"));
        }

        // On the unchanged repeat both articles count as unchanged and no ticket is inserted
        // again.
        var segunda = await ImportarAsync(host.Folder, host.DbPath);
        Assert.Equal((0, 0, 2, 0), (segunda.ArticulosInsertados, segunda.ArticulosActualizados,
            segunda.ArticulosSinCambios, segunda.TicketsInsertados));
    }

    [Fact]
    public async Task CambioDePrecioLegacyTrasUnaEdicionLocalDaConflictoYConservaElPrecioLocal()
    {
        await using var host = await TestHost.CreateAsync();
        var ventas = CrearLegacy(host.Folder);
        await ImportarAsync(host.Folder, host.DbPath);
        var operaciones = host.Get<TelterelOperations>();
        var agua = (await operaciones.GetArticuloByCodigoAsync("8410001"))!;
        // The local edit sets the price to 0.9, which differs from the 0.8 imported from legacy.
        await operaciones.ActualizarArticuloAsync(agua.Id, new ArticuloUpsertDto("8410001", "Agua 1L", 0.9, "Sur", "Bebidas", "Fuente"), 1);
        // The legacy price then moves to 1.0, so this article has changed on both sides since the
        // first import.
        Sql(ventas, "UPDATE articulos SET pvp = 1.0 WHERE cint = 1;");

        var resultado = await ImportarAsync(host.Folder, host.DbPath);

        // One article is updated and counted as a conflict, while the untouched bread counts as
        // unchanged.
        Assert.Equal((1, 1, 1), (resultado.ArticulosActualizados, resultado.ArticulosSinCambios, resultado.ConflictosPrecio));
        // The conflict carries the article id, key 1, the description, the local price 0.9 and the
        // new legacy price 1.0.
        Assert.Equal(new PrecioImportConflictoDto(agua.Id, 1, "Agua 1L", 0.9, 1.0), Assert.Single(resultado.Conflictos));
        // The local 0.9 survives the import.
        Assert.Equal(0.9, (await operaciones.GetArticuloByCodigoAsync("8410001"))!.Pvp);

        // Importing the same legacy price again keeps the local edit.
        await ImportarAsync(host.Folder, host.DbPath);
        Assert.Equal(0.9, (await operaciones.GetArticuloByCodigoAsync("8410001"))!.Pvp);
    }

    /// <summary>
    /// A folder with no Legacy subfolder makes the program exit with 1 and write a failed result
    /// whose message names ventas.mdb.
    /// </summary>
    [Fact]
    public async Task CarpetaSinVentasMdbDaResultadoFallido()
    {
        // No TestHost is used here, so the test creates and removes its own temporary folder.
        var carpeta = Directory.CreateTempSubdirectory("telterel-legacy-").FullName;
        try
        {
            // The database path sits inside the temporary folder so the finally block removes it
            // as well.
            var resultado = await ImportarAsync(carpeta, Path.Combine(carpeta, "telterel.db"), salidaEsperada: 1);
            Assert.False(resultado.Success);
            Assert.Contains("ventas.mdb", resultado.ErrorMessage);
        }
        finally
        {
            // Pooled connections can keep the database file open, so pools are cleared before the
            // folder is deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(carpeta, recursive: true);
        }
    }
}
