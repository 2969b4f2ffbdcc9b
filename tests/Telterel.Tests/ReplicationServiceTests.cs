/*
 * ReplicationService between two till databases: a till's own rows travel with their lines and
 * watermarks, articles follow last write wins, a void spreads one way, and a legacy receipt is
 * matched by its number.
 */
using Dapper;
using Telterel.Core.Data;
using Telterel.Core.Services;
using Telterel.Shared.Dtos;

namespace Telterel.Tests;

/// <summary>
/// Inputs are built with Ticket and Cambios, applied through ReplicationService on one or two
/// TestHost tills, and the stored rows are checked with ScalarAsync. The first test runs a full
/// cycle: collect a till's own changes, apply them twice on another till, serve them to other
/// tills, and advance the watermarks so a repeated collect is empty. The other tests check that an
/// older article version is ignored, that a later emitido does not undo a void, and that a legacy
/// ticket is matched by till 0 and its number.
/// </summary>
public class ReplicationServiceTests
{
    /// <summary>
    /// Each ticket has one line: one Pan at 5. The label is C plus till and sequence. Only a voided
    /// ticket gets a void reason, so estado decides both state and reason.
    /// </summary>
    private static TicketReplicacionDto Ticket(int caja, long seq, long numero, string estado, string actualizado, string origen = "telterel") =>
        new(caja, seq, numero, $"C{caja}-{seq}", "2026-01-01T10:00:00.0000000Z", 5, origen, estado,
            estado == "anulado" ? "error" : null, actualizado, [new TicketLineaReplicacionDto(1, "A1", "Pan", 1, 5, 5)]);

    /// <summary>
    /// Null arrays become empty ones, so a test can send only articles or only tickets.
    /// </summary>
    private static ReplicacionCambiosDto Cambios(int caja, ArticuloReplicacionDto[]? a = null, TicketReplicacionDto[]? t = null) =>
        new(caja, a ?? [], t ?? []);

    /// <summary>
    /// A null scalar throws with the query text, so an empty result fails visibly instead of giving
    /// a default value.
    /// </summary>
    private static async Task<T> ScalarAsync<T>(TestHost host, string sql)
    {
        await using var connection = host.Get<SqliteConnectionFactory>().Create();
        return await connection.ExecuteScalarAsync<T>(sql) ?? throw new InvalidOperationException(sql);
    }

    [Fact]
    public async Task OwnRowsTravelToTheOtherTillAndTheWatermarkStopsResending()
    {
        await using var origen = await TestHost.CreateAsync(1);
        await using var destino = await TestHost.CreateAsync(2);
        var ops = origen.Get<TelterelOperations>();
        await ops.CrearArticuloAsync(new ArticuloUpsertDto("A1", "Pan", 5, "Prov", "Fam", "Marca"), 1);
        await destino.Get<TelterelOperations>().CrearArticuloAsync(new ArticuloUpsertDto("B1", "Leche", 3, "", "", ""), 2);
        // The sale is two Pan at 5, so the collected ticket totals 10 with quantity 2.
        await ops.CrearTicketAsync(1, new TicketCrearDto(1, null, 1, null, [new TicketLineaCrearDto(1, "A1", "Pan", 2, 5)]), false);
        var repl = origen.Get<ReplicationService>();

        // Null watermarks collect all of till 1's own rows.
        var cambios = await repl.CollectLocalChangesAsync(1, null, null);
        Assert.Equal(("A1", 1), (Assert.Single(cambios.Articulos).CodigoBarras, cambios.Articulos[0].OrigenCajaId));
        var ticket = Assert.Single(cambios.Tickets);
        Assert.Equal(("C1-1", 10d, 2L), (ticket.Etiqueta, ticket.Total, Assert.Single(ticket.Lineas).Cantidad));

        var recibe = destino.Get<ReplicationService>();
        // Applying the same batch twice must still leave one ticket and one line, so incoming rows
        // are matched rather than added again.
        await recibe.ApplyIncomingAsync(cambios);
        await recibe.ApplyIncomingAsync(cambios);
        // The line is linked to the article created from the incoming A1.
        Assert.Equal(1L, await ScalarAsync<long>(destino, "SELECT COUNT(*) FROM ticket_linea l JOIN articulo a ON a.id = l.articulo_id WHERE a.codigo_barras = 'A1';"));
        Assert.Equal(1L, await ScalarAsync<long>(destino, "SELECT COUNT(*) FROM ticket;"));

        // The receiving till serves the rows to everyone but their own till.
        Assert.Single((await recibe.QueryRemoteChangesAsync(3, null, null)).Tickets);
        // Till 1 gets back none of its own rows: no tickets, and only the destination's own B1
        // article.
        var sinPropios = await recibe.QueryRemoteChangesAsync(1, null, null);
        Assert.Equal(("B1", 0), (Assert.Single(sinPropios.Articulos).CodigoBarras, sinPropios.Tickets.Count));

        // The watermark for peer 0 is advanced from the applied batch, one stamp per transmit
        // table. The later call with an empty batch leaves it unchanged.
        await repl.UpdateWatermarkFromAppliedAsync(cambios, 0, ReplicationService.TablaArticuloTx, ReplicationService.TablaTicketTx);
        await repl.UpdateWatermarkFromAppliedAsync(Cambios(1), 0, ReplicationService.TablaArticuloTx, ReplicationService.TablaTicketTx);
        var wmArt = await repl.GetWatermarkAsync(0, ReplicationService.TablaArticuloTx);
        var wmTick = await repl.GetWatermarkAsync(0, ReplicationService.TablaTicketTx);
        Assert.Equal(cambios.Articulos[0].ActualizadoEn, wmArt);
        // Only the two transmit tables were written; the receive table for peer 0 still has no
        // watermark.
        Assert.Null(await repl.GetWatermarkAsync(0, ReplicationService.TablaArticuloRx));
        // Collecting again from both watermarks returns nothing, so rows at the watermark stamp
        // are not sent again.
        var despues = await repl.CollectLocalChangesAsync(1, wmArt, wmTick);
        Assert.Empty(despues.Articulos);
        Assert.Empty(despues.Tickets);

        // A batch cut inside 501 rows of one timestamp would lose the rest past the new watermark.
        await using (var connection = destino.Get<SqliteConnectionFactory>().Create())
            await connection.ExecuteAsync("INSERT INTO articulo(codigo_barras, descripcion, pvp, activo, actualizado_en, origen_caja_id) VALUES (@c, 'X', 1, 1, '2027-01-01T00:00:00.0000000Z', 3);",
                Enumerable.Range(0, 501).Select(i => new { c = $"M{i}" }));
        // Asked from B1's stamp, all 501 rows that share the one later stamp must come back in a
        // single answer.
        Assert.Equal(501, (await recibe.QueryRemoteChangesAsync(1, sinPropios.Articulos[0].ActualizadoEn, null)).Articulos.Count);
    }

    [Fact]
    public async Task ArticlesFollowLastWriteWins()
    {
        await using var till = await TestHost.CreateAsync(2);
        var repl = till.Get<ReplicationService>();
        var articulo = new ArticuloReplicacionDto(7, "A1", "Pan", 5, "2026-01-02T00:00:00.0000000Z", 1, null, null, null, null);
        await repl.ApplyIncomingAsync(Cambios(1, [articulo]));
        // Applying a new article also records its price as the last legacy price.
        Assert.Equal(5d, await ScalarAsync<double>(till, "SELECT pvp_legacy_ultimo FROM articulo;"));

        // This version is older than the stored one, so its price 4 is not taken and the price
        // stays 5.
        await repl.ApplyIncomingAsync(Cambios(1, [articulo with { CodigoBarras = "X", Pvp = 4, ActualizadoEn = "2026-01-01T00:00:00.0000000Z" }]));
        Assert.Equal(5d, await ScalarAsync<double>(till, "SELECT pvp FROM articulo;"));

        // Matched by legacy key although the barcode changed.
        await repl.ApplyIncomingAsync(Cambios(1, [articulo with { CodigoBarras = "A2", Pvp = 6, ActualizadoEn = "2026-01-03T00:00:00.0000000Z" }]));
        // A newer version with a new barcode updates the same row: barcode A2, price 6, and still
        // one article.
        Assert.Equal("A2|6.0|1", await ScalarAsync<string>(till, "SELECT codigo_barras || '|' || pvp || '|' || COUNT(*) FROM articulo;"));
    }

    [Fact]
    public async Task AVoidSpreadsOneWayAndALegacyReceiptMatchesByNumber()
    {
        await using var till = await TestHost.CreateAsync(2);
        var repl = till.Get<ReplicationService>();
        // The ticket is emitted, voided an hour later, then sent as emitido again another hour
        // later.
        await repl.ApplyIncomingAsync(Cambios(1, t: [Ticket(1, 1, 1_000_001, "emitido", "2026-01-01T10:00:00.0000000Z")]));
        await repl.ApplyIncomingAsync(Cambios(1, t: [Ticket(1, 1, 1_000_001, "anulado", "2026-01-01T11:00:00.0000000Z")]));
        await repl.ApplyIncomingAsync(Cambios(1, t: [Ticket(1, 1, 1_000_001, "emitido", "2026-01-01T12:00:00.0000000Z")]));
        // The later emitido does not revive the ticket; state, reason and stamp stay those of the
        // void.
        Assert.Equal("anulado|error|2026-01-01T11:00:00.0000000Z", await ScalarAsync<string>(till, "SELECT estado || '|' || motivo_anulacion || '|' || actualizado_en FROM ticket;"));

        // A legacy ticket from till 0 with sequence and number 1234.
        await repl.ApplyIncomingAsync(Cambios(0, t: [Ticket(0, 1234, 1234, "emitido", "2026-01-01T10:00:00.0000000Z", "legacy")]));
        // A void with a different sequence and origin but the same till 0 and number 1234 is
        // matched to that ticket.
        await repl.ApplyIncomingAsync(Cambios(0, t: [Ticket(0, 99, 1234, "anulado", "2026-01-01T11:00:00.0000000Z", "telterel")]));
        // Till 0 still has a single ticket, now voided.
        Assert.Equal("anulado|1", await ScalarAsync<string>(till, "SELECT estado || '|' || COUNT(*) FROM ticket WHERE caja_id = 0;"));
    }
}
