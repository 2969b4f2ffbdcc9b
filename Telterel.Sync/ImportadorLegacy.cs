/*
 * Imports the legacy till's catalogue and sales into the Telterel database. It finds ventas.mdb
 * under the chosen folder and the latest yearly AAAA.mdb beside it, copies both into a timestamped
 * snapshot folder and reads the copies through OleDb (Jet). Articles are matched by legacy_cint:
 * new ones are inserted as legacy rows, known ones go through LegacyArticuloImportLogic, which keeps
 * or applies the legacy price and reports conflicts with local edits. gral lines whose num_ticket
 * is above the last one seen become caja 0 'legacy' tickets. Each part commits in one transaction
 * together with its sync_estado mark.
 */
using System.Data.Common;
using System.Data.OleDb;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Telterel.Core.Configuration;
using Telterel.Core.Data;
using Telterel.Core.Domain;
using Telterel.Core.Sync;
using Telterel.Shared.Dtos;

namespace Telterel.Sync;

/// <summary>
/// Each call reports progress through the callback and opens its own connections from the factory.
/// The articles and the tickets run in two separate transactions, in that order.
/// </summary>
internal sealed class ImportadorLegacy(SqliteConnectionFactory factory, Action<ImportProgressDto> progreso)
{
    /// <summary>
    /// Progress is sent every 500 rows. For example, 1200 articles report at 500 and at 1000; the
    /// final "Completado" message covers the rest.
    /// </summary>
    private const int PasoProgreso = 500;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Cint is null when the legacy line has no article number, and the ticket line then gets no
    /// articulo_id.
    /// </summary>
    private sealed record LineaGral(
        int NumTicket, DateTime Fecha, string Hora, int? Cint, string Codigo, string Descripcion, int Cantidad, double Precio);

    public async Task<LegacyImportResultDto> ImportarAsync(string carpeta, string snapshotsRoot, CancellationToken ct = default)
    {
        // Not finding ventas.mdb throws. Program catches this and turns it into a failed result.
        progreso(new ImportProgressDto("Preparando", 0, "Buscando ventas.mdb…", false));
        var ventas = LegacyFolderDiscovery.ResolveVentasMdbPath(carpeta)
            ?? throw new InvalidOperationException($"No se encontró ventas.mdb en «{carpeta}» ni en subcarpetas.");
        // raiz is the folder that really holds ventas.mdb, which may be a subfolder of carpeta.
        // The yearly file is looked for there.
        var raiz = Path.GetDirectoryName(ventas)!;
        // The yearly file name may point to a file that does not exist. The existence check below
        // decides whether tickets are imported at all.
        var anual = Path.Combine(raiz, LegacyFolderDiscovery.ResolveYearMdbFileName(raiz));

        // The import reads the copies, so the legacy program may keep its files open meanwhile.
        var snapshot = Path.Combine(snapshotsRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", Inv));
        // The folder name has millisecond precision, so each run normally gets its own snapshot.
        Directory.CreateDirectory(snapshot);
        var ventasCopia = Copiar(ventas, snapshot);
        // With no yearly file, anualCopia is null and the ticket count stays 0.
        var anualCopia = File.Exists(anual) ? Copiar(anual, snapshot) : null;

        var articulos = Leer(ventasCopia,
            "SELECT cint, codigo, descripcion, pvp, marca, familia, proveedor FROM articulos",
            r => Entrante(Convert.ToInt32(r["cint"], Inv), Texto(r["codigo"]), Texto(r["descripcion"]),
                Convert.ToDouble(r["pvp"], Inv), Texto(r["marca"]), Texto(r["familia"]), Texto(r["proveedor"])));
        // Articles are committed before tickets are read. This lets the ticket lines' lookup by
        // legacy_cint find the articles inserted in this same run.
        var (insertados, actualizados, sinCambios, conflictos) = await ImportarArticulosAsync(articulos, ct);
        var tickets = anualCopia is null ? 0 : await ImportarTicketsAsync(anualCopia, ct);

        // The final Total adds articles read and tickets imported. For example, 1200 articles and
        // 30 tickets report 1230.
        progreso(new ImportProgressDto("Completado", articulos.Count + tickets,
            $"Artículos: {insertados} nuevos, {actualizados} actualizados, {sinCambios} sin cambios. Tickets: {tickets}.", true));
        // Conflicts are returned both as a count and as the list. Success is true with an empty
        // error message.
        return new LegacyImportResultDto(
            insertados, actualizados, sinCambios, tickets, conflictos.Count, conflictos, snapshot, true, "");
    }

    /// <summary>
    /// The counters add up to the number of articles read. Conflicts are only collected on rows
    /// that were updated.
    /// </summary>
    private async Task<(int Insertados, int Actualizados, int SinCambios, List<PrecioImportConflictoDto> Conflictos)>
        ImportarArticulosAsync(List<LegacyArticuloIncoming> articulos, CancellationToken ct)
    {
        await using var connection = factory.Create();
        await using var tx = await connection.BeginTransactionAsync(ct);
        // ultimoImport is null on the first import. It is the mark that LegacyArticuloImportLogic
        // weighs local edits against.
        var ultimoImport = await LeerEstadoAsync(connection, tx, SyncEstadoKeys.UltimoImportArticulosEn, ct);
        // One timestamp serves every written row and also becomes the new mark. Every article of a
        // run therefore shares the same actualizado_en.
        var ahora = TelterelUtcTimestamp.UtcNowText();

        // Only rows already linked to a legacy cint are loaded, keyed by it. A duplicated
        // legacy_cint in the table makes ToDictionary throw before anything is written.
        var existentes = (await connection.QueryAsync<(long Id, long LegacyCint, string Descripcion, double Pvp,
                double? PvpLegacyUltimo, long OrigenCajaId, string? ActualizadoEn, string? HashSync)>(new CommandDefinition(
                """
                SELECT id, legacy_cint, descripcion, pvp, pvp_legacy_ultimo, origen_caja_id, actualizado_en, hash_sync
                FROM articulo WHERE legacy_cint IS NOT NULL;
                """, transaction: tx, cancellationToken: ct)))
            .ToDictionary(e => (int)e.LegacyCint, e => new LegacyArticuloExistente((int)e.Id, (int)e.LegacyCint,
                e.Descripcion, e.Pvp, e.PvpLegacyUltimo, (int)e.OrigenCajaId, e.ActualizadoEn, e.HashSync));

        int insertados = 0, actualizados = 0, sinCambios = 0, procesados = 0;
        var conflictos = new List<PrecioImportConflictoDto>();
        foreach (var a in articulos)
        {
            // The same parameter object feeds the INSERT and, extended below, the UPDATE. An empty
            // code is stored as NULL.
            var campos = new
            {
                a.LegacyCint, codigo = Blanco(a.Codigo), a.Descripcion, a.Marca, a.Familia, a.Proveedor, a.Hash, a.Pvp, ahora,
            };
            if (!existentes.TryGetValue(a.LegacyCint, out var existente))
            {
                // A new article starts active, belongs to caja 0 and records its price as the last
                // legacy price too.
                await connection.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO articulo(legacy_cint, codigo_barras, descripcion, pvp, activo, actualizado_en, origen_caja_id,
                      proveedor, familia, marca, pvp_legacy_ultimo, hash_sync)
                    VALUES (@LegacyCint, @codigo, @Descripcion, @Pvp, 1, @ahora, 0, @Proveedor, @Familia, @Marca, @Pvp, @Hash);
                    """, campos, tx, cancellationToken: ct));
                insertados++;
            }
            else
            {
                // The evaluation chooses the price. For example, local 10, legacy now 12 and no
                // local edit since ultimoImport gives 12 with origin 0. The same change after a
                // local edit keeps 10, records 12 and reports a conflict.
                var evaluacion = LegacyArticuloImportLogic.EvaluarActualizacion(existente, a, ultimoImport, ahora);
                // No update happens when the evaluation sees nothing to apply, such as an
                // unchanged hash and price.
                if (!evaluacion.DebeActualizar)
                {
                    sinCambios++;
                }
                else
                {
                    // The evaluation's Final values are added to the shared fields. The UPDATE
                    // then takes price, mark and origin from the evaluation rather than from the
                    // incoming row.
                    var parametros = new DynamicParameters(campos);
                    parametros.AddDynamicParams(new
                    {
                        existente.Id, evaluacion.PvpFinal, evaluacion.PvpLegacyUltimoFinal,
                        evaluacion.ActualizadoEnFinal, evaluacion.OrigenCajaIdFinal,
                    });
                    await connection.ExecuteAsync(new CommandDefinition(
                        """
                        UPDATE articulo SET codigo_barras = @codigo, descripcion = @Descripcion, proveedor = @Proveedor,
                          familia = @Familia, marca = @Marca, hash_sync = @Hash, pvp = @PvpFinal,
                          pvp_legacy_ultimo = @PvpLegacyUltimoFinal, actualizado_en = @ActualizadoEnFinal,
                          origen_caja_id = @OrigenCajaIdFinal
                        WHERE id = @Id;
                        """, parametros, tx, cancellationToken: ct));
                    // A row counts as updated even when its price was kept and only other fields
                    // changed.
                    actualizados++;
                    if (evaluacion.Conflicto is not null)
                        conflictos.Add(evaluacion.Conflicto);
                }
            }

            // The pre-increment counts the current article, so the 500th reports 500.
            if (++procesados % PasoProgreso == 0)
                progreso(new ImportProgressDto("Articulos", procesados, $"Artículos: {procesados} de {articulos.Count}", false));
        }

        // The mark is written in the same transaction. If the commit does not happen, rows and
        // mark stay as they were together.
        await GuardarEstadoAsync(connection, tx, SyncEstadoKeys.UltimoImportArticulosEn, ahora, ct);
        await tx.CommitAsync(ct);
        return (insertados, actualizados, sinCambios, conflictos);
    }

    private async Task<int> ImportarTicketsAsync(string anualMdb, CancellationToken ct)
    {
        await using var connection = factory.Create();
        await using var tx = await connection.BeginTransactionAsync(ct);
        // A missing or non-numeric mark reads as 0, so every gral line in the yearly file is
        // imported.
        var ultimoVisto = int.TryParse(
            await LeerEstadoAsync(connection, tx, SyncEstadoKeys.UltimoTicketLegacyVisto, ct), NumberStyles.Integer, Inv, out var n) ? n : 0;

        // The yearly file is read whole and filtered here, so no value goes into the Jet SQL.
        var tickets = Leer(anualMdb,
                "SELECT num_ticket, fecha, hora, cint, codigo, descripcion, cantidad, precio FROM gral ORDER BY num_ticket",
                r => new LineaGral(Convert.ToInt32(r["num_ticket"], Inv), Convert.ToDateTime(r["fecha"], Inv), Texto(r["hora"]),
                    r["cint"] is DBNull ? null : Convert.ToInt32(r["cint"], Inv), Texto(r["codigo"]), Texto(r["descripcion"]),
                    int.Parse(Texto(r["cantidad"]), NumberStyles.Integer, Inv), Convert.ToDouble(r["precio"], Inv)))
            .Where(l => l.NumTicket > ultimoVisto)
            .GroupBy(l => l.NumTicket)
            .ToList();

        // actualizado_en is the import time, so the consolidator serves these tickets past the
        // satellites' watermarks however old their sale date is.
        var ahora = TelterelUtcTimestamp.UtcNowText();
        // Each group is one legacy ticket number with all its lines. The groups come out in
        // ascending number order.
        var procesados = 0;
        foreach (var ticket in tickets)
        {
            // A ticket's date and time are taken from its first line.
            var primera = ticket.First();
            // fecha and hora are the shop's local time.
            var local = DateTime.SpecifyKind(primera.Fecha.Date + TimeSpan.Parse(primera.Hora, Inv), DateTimeKind.Local);
            // The local time is converted to UTC text with this machine's offset for that instant.
            // A hora that TimeSpan.Parse rejects throws, and nothing of this ticket batch is
            // committed.
            var fechaHora = TelterelUtcTimestamp.ToStorageString(new DateTimeOffset(local));
            // The legacy number is stored as both numero and secuencia_local. The total is the sum
            // of TotalLinea over the lines. last_insert_rowid returns the new id for the lines.
            var ticketId = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                INSERT INTO ticket(numero, caja_id, secuencia_local, etiqueta, fecha_hora, total, origen, estado, actualizado_en)
                VALUES (@numero, @cajaId, @numero, @etiqueta, @fechaHora, @total, 'legacy', 'emitido', @ahora);
                SELECT last_insert_rowid();
                """,
                new
                {
                    numero = ticket.Key,
                    cajaId = TicketEtiqueta.LegacyCajaId,
                    etiqueta = TicketEtiqueta.Formatear(TicketEtiqueta.LegacyCajaId, ticket.Key),
                    fechaHora,
                    ahora,
                    total = ticket.Sum(l => TicketCalculadora.TotalLinea(l.Cantidad, l.Precio)),
                }, tx, cancellationToken: ct));

            // Line order restarts for each ticket and begins at 1.
            var orden = 0;
            foreach (var linea in ticket)
            {
                // The article is found by legacy_cint. A null or unmatched cint leaves articulo_id
                // NULL while the line keeps its own code, description and price.
                await connection.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO ticket_linea(ticket_id, orden, articulo_id, codigo_barras, descripcion, cantidad, pvp_unit, total)
                    VALUES (@ticketId, @orden, (SELECT id FROM articulo WHERE legacy_cint = @Cint LIMIT 1), @codigo,
                      @Descripcion, @Cantidad, @Precio, @total);
                    """,
                    new
                    {
                        ticketId, orden = ++orden, linea.Cint, codigo = Blanco(linea.Codigo), linea.Descripcion,
                        linea.Cantidad, linea.Precio, total = TicketCalculadora.TotalLinea(linea.Cantidad, linea.Precio),
                    }, tx, cancellationToken: ct));
            }

            if (++procesados % PasoProgreso == 0)
                progreso(new ImportProgressDto("Tickets", procesados, $"Tickets: {procesados} de {tickets.Count}", false));
        }

        // With no new tickets the mark is left unchanged.
        if (tickets.Count > 0)
        {
            // The new mark is the highest imported ticket number. The next run then only takes
            // lines numbered above it.
            await GuardarEstadoAsync(connection, tx, SyncEstadoKeys.UltimoTicketLegacyVisto,
                tickets.Max(t => t.Key).ToString(Inv), ct);
        }

        await tx.CommitAsync(ct);
        return tickets.Count;
    }

    /// <summary>
    /// The copy keeps the file name and replaces any file already present in the snapshot folder.
    /// </summary>
    private static string Copiar(string origen, string carpeta)
    {
        var destino = Path.Combine(carpeta, Path.GetFileName(origen));
        File.Copy(origen, destino, overwrite: true);
        return destino;
    }

    /// <summary>
    /// All rows are read into a list before the reader, command and connection are disposed. The
    /// file is closed by the time the list is returned.
    /// </summary>
    private static List<T> Leer<T>(string mdb, string sql, Func<OleDbDataReader, T> fila)
    {
        using var connection = new OleDbConnection($"Provider=Microsoft.Jet.OLEDB.4.0;Data Source={mdb}");
        connection.Open();
        using var command = new OleDbCommand(sql, connection);
        using var reader = command.ExecuteReader();
        var filas = new List<T>();
        while (reader.Read())
            filas.Add(fila(reader));
        return filas;
    }

    /// <summary>
    /// The hash is the SHA-256 of the legacy fields the import writes, so any change to them is
    /// seen as a change of the article.
    /// </summary>
    private static LegacyArticuloIncoming Entrante(
        int cint, string codigo, string descripcion, double pvp, string marca, string familia, string proveedor)
    {
        // Fields are joined with a separator character, and the price uses round-trip "R" format.
        // Any change of price, even in the last digit, changes the hash. The cint is not part of
        // it.
        var campos = string.Join('\u001f', codigo, descripcion, pvp.ToString("R", Inv), marca, familia, proveedor);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(campos)));
        return new LegacyArticuloIncoming(cint, codigo, descripcion, pvp, marca, familia, proveedor, hash);
    }

    // DBNull gives "".
    private static string Texto(object valor) => Convert.ToString(valor, Inv)?.Trim() ?? "";

    /// <summary>
    /// An empty string becomes null, so an empty code is stored as NULL rather than as an empty
    /// string.
    /// </summary>
    private static string? Blanco(string valor) => valor.Length == 0 ? null : valor;

    /// <summary>
    /// Returns null when the key has never been stored.
    /// </summary>
    private static Task<string?> LeerEstadoAsync(DbConnection connection, DbTransaction tx, string clave, CancellationToken ct) =>
        connection.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
            "SELECT valor FROM sync_estado WHERE clave = @clave;", new { clave }, tx, cancellationToken: ct));

    /// <summary>
    /// Inserts the key or overwrites its value, so each key keeps one row.
    /// </summary>
    private static Task GuardarEstadoAsync(DbConnection connection, DbTransaction tx, string clave, string valor, CancellationToken ct) =>
        connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO sync_estado(clave, valor) VALUES (@clave, @valor)
            ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor;
            """, new { clave, valor }, tx, cancellationToken: ct));
}
