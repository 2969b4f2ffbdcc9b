/*
 * The till's jobs through the client's TelterelLocalService on a host built with AddTelterelCore:
 * articles, closing sales with their queued print, browsing and voiding tickets, and the price
 * conflicts of a legacy import.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Telterel.Client.Services;
using Telterel.Core.Configuration;
using Telterel.Core.Data;
using Telterel.Core.Services;
using Telterel.Shared.Dtos;

namespace Telterel.Tests;

/// <summary>
/// Each test builds till 2 with TelterelLocalService added to the core host and drives it the way
/// the client does. The host is started only where queued print jobs must run. EsperarTrabajoAsync
/// then polls the trabajo_impresion row until it leaves pendiente and imprimiendo. The tests cover
/// article search and local edits that replication collects, ticket numbering, printing, browsing
/// and a single void, a print error in real mode off Windows, and both ways of settling a legacy
/// price conflict.
/// </summary>
public class TillOperationsTests
{
    /// <summary>
    /// Till 2, so labels read C2-n.
    /// </summary>
    private static Task<TestHost> TillAsync() =>
        TestHost.CreateAsync(2, s => s.AddSingleton<TelterelLocalService>());

    /// <summary>
    /// The sale names till 0, yet the tests expect the ticket to carry the host's till 2.
    /// </summary>
    private static TicketCrearDto Venta(params TicketLineaCrearDto[] lineas) => new(0, null, 1, null, [.. lineas]);

    /// <summary>
    /// Polls up to 100 times, 100 ms apart (about ten seconds), before throwing a TimeoutException.
    /// </summary>
    private static async Task<(string Estado, string? Error, string? Texto)> EsperarTrabajoAsync(TestHost till, long id)
    {
        await using var connection = till.Get<SqliteConnectionFactory>().Create();
        for (var i = 0; i < 100; i++)
        {
            var job = await connection.QuerySingleAsync<(string Estado, string? Error, string? Texto)>(
                "SELECT estado, error, texto FROM trabajo_impresion WHERE id = @id;", new { id });
            // Any state other than pendiente or imprimiendo is treated as final, such as impreso
            // or error.
            if (job.Estado is not ("pendiente" or "imprimiendo"))
                return job;
            await Task.Delay(100);
        }

        throw new TimeoutException("El trabajo de impresión sigue pendiente.");
    }

    [Fact]
    public async Task ArticlesAreCreatedFoundSearchedAndUpdatedAsLocalEdits()
    {
        await using var till = await TillAsync();
        var store = till.Get<TelterelLocalService>();
        // The three articles share suppliers and families, so the search filters have overlap to
        // narrow.
        var pan = await store.CrearArticuloAsync(new ArticuloUpsertDto("779100", "Pan lactal", 5, "Bimbo", "Panificados", "B"));
        await store.CrearArticuloAsync(new ArticuloUpsertDto("779200", "Pan rallado", 3, "Molinos", "Almacén", "M"));
        await store.CrearArticuloAsync(new ArticuloUpsertDto("779300", "Leche", 2, "Molinos", "Lácteos", ""));

        Assert.Equal(new ArticuloDto(pan, "779100", "Pan lactal", 5, 1, "Bimbo", "Panificados", "B"), await store.GetArticuloByCodigoAsync("779100"));
        Assert.Null(await store.GetArticuloByCodigoAsync("000"));
        // Lower-case 'pan' finds both articles whose descriptions start with Pan.
        Assert.Equal(2, (await store.BuscarArticulosAsync("pan")).Count);
        Assert.Equal("Pan rallado", Assert.Single(await store.BuscarArticulosAsync("pan", proveedor: "Molinos")).Descripcion);
        // Empty text with supplier and family filters returns only the milk.
        Assert.Equal("Leche", Assert.Single(await store.BuscarArticulosAsync("", "Molinos", "Lácteos")).Descripcion);
        // Suppliers and families come back distinct and sorted.
        Assert.Equal(["Bimbo", "Molinos"], await store.ListProveedoresAsync());
        Assert.Equal(["Almacén", "Lácteos", "Panificados"], await store.ListFamiliasAsync());

        Assert.True(await store.ActualizarArticuloAsync(pan, new ArticuloUpsertDto("779100", "Pan lactal grande", 6, "Bimbo", "Panificados", "B")));
        // Updating an id that does not exist returns false rather than throwing.
        Assert.False(await store.ActualizarArticuloAsync(999, new ArticuloUpsertDto("1", "x", 1, "", "", "")));
        Assert.Equal(6, (await store.GetArticuloByCodigoAsync("779100"))!.Pvp);

        // Local writes carry the till as origin and a stamp, so replication sends them.
        var cambios = await till.Get<ReplicationService>().CollectLocalChangesAsync(2, null, null);
        // With no watermark, all three articles are collected as this till's own, including the
        // updated one.
        Assert.Equal(3, cambios.Articulos.Count);
        Assert.Contains(cambios.Articulos, a => a.Descripcion == "Pan lactal grande" && a.OrigenCajaId == 2);
    }

    [Fact]
    public async Task ClosedSalesAreNumberedPrintedBrowsedAndVoidedOnce()
    {
        await using var till = await TillAsync();
        var store = till.Get<TelterelLocalService>();
        await store.SaveConfigAsync(new Dictionary<string, string> { [TelterelConfigKeys.TicketEncabezado] = "Kiosco Sol", [TelterelConfigKeys.TicketPie] = "Gracias" });
        Assert.Equal(1, await store.ObtenerProximaSecuenciaAsync());

        // The second line has a null code and description at 1.5, so the total is 2 × 5 + 1 × 1.5
        // = 11.5.
        var primera = await store.CrearTicketAsync(Venta(new TicketLineaCrearDto(null, "779100", "Pan", 2, 5), new TicketLineaCrearDto(null, null!, null!, 1, 1.5)));
        // With no queued print, the job id is 0.
        var segunda = await store.CrearTicketAsync(Venta(new TicketLineaCrearDto(null, "779100", "Pan", 1, 5)), encolarImpresion: false);
        Assert.Equal(("C2-1", 11.5, 2), (primera.Etiqueta, primera.Total, primera.CajaId));
        Assert.Equal(("C2-2", 5d, 0L), (segunda.Etiqueta, segunda.Total, segunda.TrabajoImpresionId));
        // The two tickets used sequences 1 and 2, so the next is 3.
        Assert.Equal(3, await store.ObtenerProximaSecuenciaAsync());
        Assert.Equal(new TicketLineaDto(1, "779100", "Pan", 2, 5, 10), (await store.ObtenerLineasTicketAsync(primera.Id))[0]);

        // Starting the host lets the queued print job run.
        await till.Host.StartAsync();
        var trabajo = await EsperarTrabajoAsync(till, primera.TrabajoImpresionId);
        Assert.Equal("impreso", trabajo.Estado);
        // The printed text starts with the configured header and the label, and ends with the
        // total and the footer. The total is formatted with the current culture.
        Assert.StartsWith("Kiosco Sol\nTICKET #C2-1\n", trabajo.Texto);
        Assert.EndsWith($"TOTAL {11.5:0.##}\nGracias\n", trabajo.Texto);

        var ultimo = (await store.ObtenerUltimoTicketAsync())!;
        // Till 2's second ticket is stored as number 2000002 (2 × 1,000,000 + 2), while its label
        // stays C2-2.
        Assert.Equal(("C2-2", 2000002L), (ultimo.Etiqueta, await NumeroAsync(till, ultimo.Id)));
        var anterior = (await store.ObtenerTicketVecinoAsync(ultimo, anterior: true))!;
        Assert.Equal("C2-1", anterior.Etiqueta);
        // The first ticket has no earlier neighbour.
        Assert.Null(await store.ObtenerTicketVecinoAsync(anterior, anterior: true));
        Assert.Equal(ultimo, await store.ObtenerTicketVecinoAsync(anterior, anterior: false));

        // A second void of the same ticket returns false and keeps the first reason.
        Assert.True(await store.AnularTicketAsync(anterior.Id, "Error de carga"));
        Assert.False(await store.AnularTicketAsync(anterior.Id, "otra vez"));
        var anulado = (await store.ObtenerTicketPorIdAsync(anterior.Id))!;
        Assert.Equal(("anulado", "Error de carga"), (anulado.Estado, anulado.MotivoAnulacion));
        // Using the last ticket's time as watermark still collects exactly one ticket, so the void
        // counts as a newer change.
        Assert.Single((await till.Get<ReplicationService>().CollectLocalChangesAsync(2, null, ultimo.FechaHoraUtc)).Tickets);
    }

    /// <summary>
    /// Reads the numero column straight from the ticket table.
    /// </summary>
    private static async Task<long> NumeroAsync(TestHost till, long id)
    {
        await using var connection = till.Get<SqliteConnectionFactory>().Create();
        return await connection.ExecuteScalarAsync<long>("SELECT numero FROM ticket WHERE id = @id;", new { id });
    }

    [Fact]
    public async Task APrintJobInARealModeEndsWithItsErrorOffWindows()
    {
        await using var till = await TillAsync();
        var store = till.Get<TelterelLocalService>();
        // Raw selects a real printer mode, and the expected message is the non-Windows error, so
        // this test assumes it does not run on Windows.
        await store.SaveConfigAsync(new Dictionary<string, string> { [TelterelConfigKeys.ImpresoraModo] = "Raw" });
        var venta = await store.CrearTicketAsync(Venta(new TicketLineaCrearDto(null, "1", "Pan", 1, 5)));
        await till.Host.StartAsync();

        var trabajo = await EsperarTrabajoAsync(till, venta.TrabajoImpresionId);
        Assert.Equal(("error", "Impresora real solo disponible en Windows."), (trabajo.Estado, trabajo.Error));
    }

    [Fact]
    public async Task PriceConflictsResolveToTheLegacyOrTheTelterelPrice()
    {
        await using var till = await TillAsync();
        var store = till.Get<TelterelLocalService>();
        var usarLegacy = await store.CrearArticuloAsync(new ArticuloUpsertDto("1", "Pan", 10, "", "", ""));
        var mantener = await store.CrearArticuloAsync(new ArticuloUpsertDto("2", "Leche", 10, "", "", ""));
        await using var connection = till.Get<SqliteConnectionFactory>().Create();
        // Price, last legacy price (empty when null) and stamp are joined with bars, so a whole
        // row compares as one string.
        const string fila = "SELECT pvp || '|' || COALESCE(pvp_legacy_ultimo, '') || '|' || actualizado_en FROM articulo WHERE id = @id;";
        // This value is taken before resolving, to show that keeping the local price leaves the
        // price and stamp as they were.
        var antes = await connection.ExecuteScalarAsync<string>(fila, new { id = mantener });

        // Choosing the legacy price sets both the price and the last legacy price to 12.
        await store.ResolverConflictoPrecioAsync(usarLegacy, 12, usarLegacy: true);
        await store.ResolverConflictoPrecioAsync(mantener, 15, usarLegacy: false);

        var legacy = (await connection.ExecuteScalarAsync<string>(fila, new { id = usarLegacy }))!.Split('|');
        Assert.Equal(["12.0", "12.0"], legacy[..2]);
        // Keeping the local price only records 15 as the last legacy price; the price 10 and the
        // stamp are unchanged.
        Assert.Equal(antes!.Replace("10.0||", "10.0|15.0|"), await connection.ExecuteScalarAsync<string>(fila, new { id = mantener }));
    }
}
