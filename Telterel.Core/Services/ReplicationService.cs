/*
 * Reads locally originated product and receipt rows newer than a watermark, serves other tills'
 * rows in bounded batches, and merges such batches into the local database inside one transaction.
 * A caller fetches changes with a stored watermark, passes them to ApplyIncomingAsync, then
 * advances the watermark from the same batch with UpdateWatermarkFromAppliedAsync. Products are
 * matched by legacy key or barcode, and their update is gated by ReplicacionArticuloLww. Receipts
 * are matched by till and local sequence and are never rewritten, except that an issued one can
 * turn voided. Each public method opens its own connection from the factory, so the methods share
 * no state except the database.
 */
using Dapper;
using Telterel.Core.Data;
using Telterel.Core.Domain;
using Telterel.Shared.Dtos;
using Microsoft.Data.Sqlite;

namespace Telterel.Core.Services;

/// <summary>
/// Stateless apart from the injected factory; every call opens and disposes its own connection, so
/// calls do not share a transaction.
/// </summary>
public sealed class ReplicationService(SqliteConnectionFactory factory)
{
    /// <summary>
    /// Peer id 0 is also the till id for which UpsertTicketReplicadoAsync additionally matches
    /// 'legacy' receipts by number.
    /// </summary>
    public const int ConsolidadorPeerId = 0;
    /// <summary>
    /// These four strings are the keys stored in sync_watermark.tabla, so each product and receipt
    /// watermark for a peer is kept as a separate row.
    /// </summary>
    public const string TablaArticuloTx = "articulo_tx";
    public const string TablaTicketTx = "ticket_tx";
    public const string TablaArticuloRx = "articulo_rx";
    public const string TablaTicketRx = "ticket_rx";

    /// <summary>
    /// A null watermark selects every matching row, so the first sync for a peer returns the full
    /// history of this till's active products and its 'telterel' receipts.
    /// </summary>
    public async Task<ReplicacionCambiosDto> CollectLocalChangesAsync(
        int cajaId,
        string? watermarkArticulos,
        string? watermarkTickets,
        CancellationToken ct = default)
    {
        await using var connection = factory.Create();

        // actualizado_en is compared to the watermark as text, so the ordering follows the stored
        // timestamp text; this query has no row limit.
        const string sqlArticulos = """
            SELECT legacy_cint AS LegacyCint, codigo_barras AS CodigoBarras, descripcion AS Descripcion,
                   pvp AS Pvp, actualizado_en AS ActualizadoEn, origen_caja_id AS OrigenCajaId,
                   proveedor AS Proveedor, familia AS Familia, marca AS Marca, pvp_legacy_ultimo AS PvpLegacyUltimo
            FROM articulo
            WHERE activo = 1
              AND origen_caja_id = @cajaId
              AND (@wm IS NULL OR actualizado_en > @wm);
            """;

        var articulosRows = await connection.QueryAsync<ArticuloReplicacionRow>(
            new CommandDefinition(sqlArticulos, new { cajaId, wm = watermarkArticulos }, cancellationToken: ct));

        var articulos = articulosRows.Select(r => r.ToDto()).ToList();

        // Receipts come back oldest first by actualizado_en; each one gets its lines through a
        // separate query on the same connection.
        var tickets = new List<TicketReplicacionDto>();
        const string sqlTickets = """
            SELECT numero AS Numero, caja_id AS CajaId, secuencia_local AS SecuenciaLocal, etiqueta AS Etiqueta,
                   fecha_hora AS FechaHora, total AS Total, origen AS Origen, id AS Id,
                   estado AS Estado, motivo_anulacion AS MotivoAnulacion, actualizado_en AS ActualizadoEn
            FROM ticket
            WHERE caja_id = @cajaId AND origen = 'telterel'
              AND (@wm IS NULL OR actualizado_en > @wm)
            ORDER BY actualizado_en, caja_id, secuencia_local;
            """;

        var ticketRows = await connection.QueryAsync<TicketReplicacionRow>(
            new CommandDefinition(sqlTickets, new { cajaId, wm = watermarkTickets }, cancellationToken: ct));

        // One line query runs per receipt, so 40 receipts cost 41 round trips in total.
        foreach (var row in ticketRows)
        {
            const string sqlLineas = """
                SELECT orden AS Orden, codigo_barras AS CodigoBarras, descripcion AS Descripcion,
                       cantidad AS Cantidad, pvp_unit AS PvpUnit, total AS Total
                FROM ticket_linea WHERE ticket_id = @id ORDER BY orden;
                """;
            var lineas = await connection.QueryAsync<TicketLineaReplicacionDto>(
                new CommandDefinition(sqlLineas, new { id = row.Id }, cancellationToken: ct));
            tickets.Add(row.ToDto(lineas.ToList()));
        }

        // The result is labelled with the till whose own changes were collected.
        return new ReplicacionCambiosDto(cajaId, articulos, tickets);
    }

    /// <summary>
    /// Serves rows from every till except excludeCajaId, so a requesting till does not receive its
    /// own changes back.
    /// </summary>
    public async Task<ReplicacionCambiosDto> QueryRemoteChangesAsync(
        int excludeCajaId,
        string? watermarkArticulos,
        string? watermarkTickets,
        CancellationToken ct = default)
    {
        await using var connection = factory.Create();

        // A rank of at most 500 by actualizado_en makes this a batch: the greatest timestamp in the
        // batch becomes the next watermark, and the following call resumes after it, so rows that
        // share the 500th row's timestamp all come in this batch.
        const string sqlArticulos = """
            SELECT * FROM (
            SELECT legacy_cint AS LegacyCint, codigo_barras AS CodigoBarras, descripcion AS Descripcion,
                   pvp AS Pvp, actualizado_en AS ActualizadoEn, origen_caja_id AS OrigenCajaId,
                   proveedor AS Proveedor, familia AS Familia, marca AS Marca, pvp_legacy_ultimo AS PvpLegacyUltimo,
                   RANK() OVER (ORDER BY actualizado_en) AS Rango
            FROM articulo
            WHERE activo = 1
              AND origen_caja_id != @excludeCajaId
              AND (@wm IS NULL OR actualizado_en > @wm))
            WHERE Rango <= 500
            ORDER BY ActualizadoEn;
            """;

        var articulosRows = await connection.QueryAsync<ArticuloReplicacionRow>(
            new CommandDefinition(sqlArticulos, new { excludeCajaId, wm = watermarkArticulos }, cancellationToken: ct));

        var articulos = articulosRows.Select(r => r.ToDto()).ToList();

        var tickets = new List<TicketReplicacionDto>();
        // Unlike the local query, this one does not filter on origen, so receipts of any origin
        // from other tills are served, also capped at rank 500.
        const string sqlTickets = """
            SELECT * FROM (
            SELECT numero AS Numero, caja_id AS CajaId, secuencia_local AS SecuenciaLocal, etiqueta AS Etiqueta,
                   fecha_hora AS FechaHora, total AS Total, origen AS Origen, id AS Id,
                   estado AS Estado, motivo_anulacion AS MotivoAnulacion, actualizado_en AS ActualizadoEn,
                   RANK() OVER (ORDER BY actualizado_en) AS Rango
            FROM ticket
            WHERE caja_id != @excludeCajaId
              AND (@wm IS NULL OR actualizado_en > @wm))
            WHERE Rango <= 500
            ORDER BY ActualizadoEn, CajaId, SecuenciaLocal;
            """;

        var ticketRows = await connection.QueryAsync<TicketReplicacionRow>(
            new CommandDefinition(sqlTickets, new { excludeCajaId, wm = watermarkTickets }, cancellationToken: ct));

        foreach (var row in ticketRows)
        {
            const string sqlLineas = """
                SELECT orden AS Orden, codigo_barras AS CodigoBarras, descripcion AS Descripcion,
                       cantidad AS Cantidad, pvp_unit AS PvpUnit, total AS Total
                FROM ticket_linea WHERE ticket_id = @id ORDER BY orden;
                """;
            var lineas = await connection.QueryAsync<TicketLineaReplicacionDto>(
                new CommandDefinition(sqlLineas, new { id = row.Id }, cancellationToken: ct));
            tickets.Add(row.ToDto(lineas.ToList()));
        }

        // The batch is labelled with the excluded till id, not with the tills the rows came from.
        return new ReplicacionCambiosDto(excludeCajaId, articulos, tickets);
    }

    /// <summary>
    /// Products are applied before receipts so that receipt lines inserted here can link to
    /// products that arrive in the same batch. The whole batch commits together; if any upsert
    /// throws, CommitAsync is never reached and disposing the transaction rolls it back.
    /// </summary>
    public async Task ApplyIncomingAsync(ReplicacionCambiosDto cambios, CancellationToken ct = default)
    {
        await using var connection = factory.Create();
        await using var tx = await connection.BeginTransactionAsync(ct);

        // The cast is needed because the private upserts take Sqlite types.
        foreach (var a in cambios.Articulos)
            await UpsertArticuloReplicadoAsync(connection, (SqliteTransaction)tx, a, ct);

        foreach (var t in cambios.Tickets)
            await UpsertTicketReplicadoAsync(connection, (SqliteTransaction)tx, t, ct);

        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Returns null when no row exists for this peer and key, which the query methods treat as
    /// "send everything".
    /// </summary>
    public async Task<string?> GetWatermarkAsync(int peerCajaId, string tabla, CancellationToken ct = default)
    {
        await using var connection = factory.Create();
        const string sql = "SELECT ultimo_valor_visto FROM sync_watermark WHERE peer_caja_id = @peerCajaId AND tabla = @tabla;";
        return await connection.QuerySingleOrDefaultAsync<string?>(
            new CommandDefinition(sql, new { peerCajaId, tabla }, cancellationToken: ct));
    }

    /// <summary>
    /// Upsert keyed on (peer_caja_id, tabla), so repeated calls overwrite a single row, and
    /// actualizado_en records when the watermark last moved.
    /// </summary>
    public async Task SetWatermarkAsync(int peerCajaId, string tabla, string valor, CancellationToken ct = default)
    {
        await using var connection = factory.Create();
        var now = TelterelUtcTimestamp.UtcNowText();
        const string sql = """
            INSERT INTO sync_watermark(peer_caja_id, tabla, ultimo_valor_visto, actualizado_en)
            VALUES (@peerCajaId, @tabla, @valor, @actualizadoEn)
            ON CONFLICT(peer_caja_id, tabla) DO UPDATE SET
              ultimo_valor_visto = excluded.ultimo_valor_visto,
              actualizado_en = excluded.actualizado_en;
            """;
        await connection.ExecuteAsync(
            new CommandDefinition(sql, new { peerCajaId, tabla, valor, actualizadoEn = now }, cancellationToken: ct));
    }

    /// <summary>
    /// Call this only after ApplyIncomingAsync has committed; if the watermark moved first and the
    /// apply failed, those rows would never be fetched again.
    /// </summary>
    public async Task UpdateWatermarkFromAppliedAsync(
        ReplicacionCambiosDto cambios,
        int peerCajaId,
        string tablaArticulo,
        string tablaTicket,
        CancellationToken ct = default)
    {
        // An empty list leaves the stored watermark as it was, so an empty batch cannot reset
        // progress.
        if (cambios.Articulos.Count > 0)
        {
            // Takes the greatest timestamp text in the batch; for rows stamped at 10:00, 10:05 and
            // 10:03, the 10:05 value is stored.
            var maxArticulo = cambios.Articulos.Max(a => a.ActualizadoEn)!;
            await SetWatermarkAsync(peerCajaId, tablaArticulo, maxArticulo, ct);
        }

        if (cambios.Tickets.Count > 0)
        {
            var maxTicket = cambios.Tickets.Max(t => t.ActualizadoEnUtc)!;
            await SetWatermarkAsync(peerCajaId, tablaTicket, maxTicket, ct);
        }
    }

    /// <summary>
    /// Inserts a product that is not yet known; otherwise it overwrites every replicated field, but
    /// only when DebeAplicar accepts the incoming timestamp against the stored one.
    /// </summary>
    private static async Task UpsertArticuloReplicadoAsync(
        SqliteConnection connection, SqliteTransaction tx, ArticuloReplicacionDto dto, CancellationToken ct)
    {
        // A match on either the legacy key or the barcode counts, and a null key never matches
        // because of the IS NOT NULL guards; LIMIT 1 picks one row if both keys hit different
        // rows.
        const string buscarSql = """
            SELECT id AS Id, actualizado_en AS ActualizadoEn FROM articulo
            WHERE (@legacyCint IS NOT NULL AND legacy_cint = @legacyCint)
               OR (@codigo IS NOT NULL AND codigo_barras = @codigo)
            LIMIT 1;
            """;

        var existente = await connection.QuerySingleOrDefaultAsync<(long Id, string? ActualizadoEn)>(
            new CommandDefinition(buscarSql, new { legacyCint = dto.LegacyCint, codigo = dto.CodigoBarras }, transaction: tx, cancellationToken: ct));

        // Dapper returns default for a value tuple when there is no row, so an Id of 0 means no
        // match.
        if (existente.Id == 0)
        {
            const string insertSql = """
                INSERT INTO articulo(legacy_cint, codigo_barras, descripcion, pvp, activo, actualizado_en, origen_caja_id,
                  proveedor, familia, marca, pvp_legacy_ultimo)
                VALUES (@legacyCint, @codigo, @desc, @pvp, 1, @actualizado, @origen, @prov, @fam, @marca, @pvpLegacy);
                """;
            await connection.ExecuteAsync(
                new CommandDefinition(insertSql,
                    new
                    {
                        legacyCint = dto.LegacyCint,
                        codigo = dto.CodigoBarras,
                        desc = dto.Descripcion,
                        pvp = dto.Pvp,
                        actualizado = dto.ActualizadoEn,
                        origen = dto.OrigenCajaId,
                        prov = dto.Proveedor,
                        fam = dto.Familia,
                        marca = dto.Marca,
                        pvpLegacy = dto.PvpLegacyUltimo ?? dto.Pvp
                    }, transaction: tx, cancellationToken: ct));
            return;
        }

        // When DebeAplicar returns false, the local row is left untouched.
        if (!ReplicacionArticuloLww.DebeAplicar(existente.ActualizadoEn, dto.ActualizadoEn))
            return;

        // legacy_cint and activo are not in the SET list, so a match by barcode keeps its local
        // legacy key and active flag.
        const string updateSql = """
            UPDATE articulo SET codigo_barras=@codigo, descripcion=@desc, pvp=@pvp, actualizado_en=@actualizado,
              origen_caja_id=@origen, proveedor=@prov, familia=@fam, marca=@marca, pvp_legacy_ultimo=@pvpLegacy
            WHERE id=@id;
            """;
        await connection.ExecuteAsync(
            new CommandDefinition(updateSql,
                new
                {
                    id = existente.Id,
                    codigo = dto.CodigoBarras,
                    desc = dto.Descripcion,
                    pvp = dto.Pvp,
                    actualizado = dto.ActualizadoEn,
                    origen = dto.OrigenCajaId,
                    prov = dto.Proveedor,
                    fam = dto.Familia,
                    marca = dto.Marca,
                    pvpLegacy = dto.PvpLegacyUltimo ?? dto.Pvp
                }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// An existing receipt is never rewritten; the only change allowed is from issued to voided. A
    /// new receipt is inserted with its lines, which are linked to local products by barcode.
    /// </summary>
    private static async Task UpsertTicketReplicadoAsync(
        SqliteConnection connection, SqliteTransaction tx, TicketReplicacionDto dto, CancellationToken ct)
    {
        // Rows with a null estado read as 'emitido'. For till 0, a legacy receipt with the same
        // number also counts as a match even when the sequence differs; for example, till 0,
        // number 1234 matches a 'legacy' row numbered 1234.
        const string buscarSql = """
            SELECT id AS Id, COALESCE(estado, 'emitido') AS Estado
            FROM ticket
            WHERE (caja_id=@cajaId AND secuencia_local=@seq)
               OR (@cajaId = 0 AND origen='legacy' AND numero=@numero)
            LIMIT 1;
            """;

        var existente = await connection.QuerySingleOrDefaultAsync<(long Id, string Estado)>(
            new CommandDefinition(buscarSql,
                new { cajaId = dto.CajaId, seq = dto.SecuenciaLocal, numero = dto.Numero },
                transaction: tx, cancellationToken: ct));

        if (existente.Id > 0)
        {
            // Voiding spreads one way: incoming 'anulado' replaces a local 'emitido', while an
            // incoming 'emitido' never reverts a local void.
            if (string.Equals(dto.Estado, "anulado", StringComparison.OrdinalIgnoreCase)
                && string.Equals(existente.Estado, "emitido", StringComparison.OrdinalIgnoreCase))
            {
                // Repeating the 'emitido' test, null still reading as 'emitido', in the WHERE keeps
                // the update a no-op if the row has already changed inside this transaction.
                const string updateSql = """
                    UPDATE ticket
                    SET estado = 'anulado',
                        motivo_anulacion = @motivo,
                        actualizado_en = @actualizado
                    WHERE id = @id AND COALESCE(estado, 'emitido') = 'emitido';
                    """;
                await connection.ExecuteAsync(
                    new CommandDefinition(updateSql,
                        new { id = existente.Id, motivo = dto.MotivoAnulacion, actualizado = dto.ActualizadoEnUtc },
                        transaction: tx, cancellationToken: ct));
            }
            // Matched receipts never get their lines or totals replaced, so replaying a batch adds
            // no duplicate lines.
            return;
        }

        // last_insert_rowid() in the same command returns the new receipt id, which the line
        // inserts below use as their foreign key.
        const string insertSql = """
            INSERT INTO ticket(numero, caja_id, secuencia_local, etiqueta, fecha_hora, total, origen, estado, motivo_anulacion, actualizado_en)
            VALUES (@numero, @cajaId, @seq, @etiqueta, @fecha, @total, @origen, @estado, @motivo, @actualizado);
            SELECT last_insert_rowid();
            """;

        // A blank incoming estado is stored as 'emitido', so later voids can match it.
        var ticketId = await connection.ExecuteScalarAsync<long>(
            new CommandDefinition(insertSql, new
            {
                numero = dto.Numero,
                cajaId = dto.CajaId,
                seq = dto.SecuenciaLocal,
                etiqueta = dto.Etiqueta,
                fecha = dto.FechaHoraUtc,
                total = dto.Total,
                origen = dto.Origen,
                estado = string.IsNullOrWhiteSpace(dto.Estado) ? "emitido" : dto.Estado,
                motivo = dto.MotivoAnulacion,
                actualizado = dto.ActualizadoEnUtc
            }, transaction: tx, cancellationToken: ct));

        foreach (var linea in dto.Lineas)
        {
            // articulo_id stays null when the line has no barcode or no active product has it; the
            // barcode and description are still copied onto the line.
            long? articuloId = null;
            if (!string.IsNullOrWhiteSpace(linea.CodigoBarras))
            {
                const string artSql = "SELECT id FROM articulo WHERE codigo_barras=@codigo AND activo=1 LIMIT 1;";
                articuloId = await connection.ExecuteScalarAsync<long?>(
                    new CommandDefinition(artSql, new { codigo = linea.CodigoBarras }, transaction: tx, cancellationToken: ct));
            }

            const string lineaSql = """
                INSERT INTO ticket_linea(ticket_id, orden, articulo_id, codigo_barras, descripcion, cantidad, pvp_unit, total)
                VALUES (@ticketId, @orden, @articuloId, @codigo, @desc, @cant, @pvp, @total);
                """;
            await connection.ExecuteAsync(
                new CommandDefinition(lineaSql,
                    new
                    {
                        ticketId,
                        orden = linea.Orden,
                        articuloId,
                        codigo = linea.CodigoBarras,
                        desc = linea.Descripcion,
                        cant = linea.Cantidad,
                        pvp = linea.PvpUnit,
                        total = linea.Total
                    }, transaction: tx, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Dapper target for product rows; SQLite integers are read as long and narrowed to int in
    /// ToDto.
    /// </summary>
    private sealed class ArticuloReplicacionRow
    {
        public long? LegacyCint { get; set; }
        public string Descripcion { get; set; } = string.Empty;
        public string? CodigoBarras { get; set; }
        public double Pvp { get; set; }
        public string ActualizadoEn { get; set; } = string.Empty;
        public long OrigenCajaId { get; set; }
        public string? Proveedor { get; set; }
        public string? Familia { get; set; }
        public string? Marca { get; set; }
        public double? PvpLegacyUltimo { get; set; }

        /// <summary>
        /// The int casts use the default unchecked context, so values outside int range wrap
        /// instead of throwing.
        /// </summary>
        public ArticuloReplicacionDto ToDto() => new(
            (int?)LegacyCint,
            CodigoBarras,
            Descripcion,
            Pvp,
            ActualizadoEn,
            (int)OrigenCajaId,
            Proveedor,
            Familia,
            Marca,
            PvpLegacyUltimo);
    }

    /// <summary>
    /// Dapper target for receipt rows; Id is used only to fetch the lines and is not sent.
    /// </summary>
    private sealed class TicketReplicacionRow
    {
        public long Numero { get; set; }
        public int CajaId { get; set; }
        public long SecuenciaLocal { get; set; }
        public string Etiqueta { get; set; } = string.Empty;
        public string FechaHora { get; set; } = string.Empty;
        public double Total { get; set; }
        public string Origen { get; set; } = string.Empty;
        public long Id { get; set; }
        public string Estado { get; set; } = "emitido";
        public string? MotivoAnulacion { get; set; }
        public string ActualizadoEn { get; set; } = string.Empty;

        /// <summary>
        /// When actualizado_en is blank, the receipt's own date and time stand in as its update
        /// timestamp, so a watermark can still be computed from it.
        /// </summary>
        public TicketReplicacionDto ToDto(IReadOnlyList<TicketLineaReplicacionDto> lineas) => new(
            CajaId,
            SecuenciaLocal,
            Numero,
            Etiqueta,
            FechaHora,
            Total,
            Origen,
            Estado,
            MotivoAnulacion,
            string.IsNullOrWhiteSpace(ActualizadoEn) ? FechaHora : ActualizadoEn,
            lineas);
    }
}
