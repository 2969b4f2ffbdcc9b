/*
 * The till's own data work on the local database: settings, the article catalogue, tickets with
 * their lines and print jobs, voids and the price conflicts left by a legacy import. Local article
 * writes stamp actualizado_en and the till as origin, and voids stamp the ticket, so replication
 * sends them and the legacy import sees them as local edits. Each call opens its own connection.
 */
using System.Data;
using Dapper;
using Telterel.Core.Configuration;
using Telterel.Core.Data;
using Telterel.Core.Domain;
using Telterel.Shared.Dtos;

namespace Telterel.Core.Services;

public sealed class TelterelOperations(SqliteConnectionFactory factory, EscPosTicketBuilder ticketBuilder)
{
    private const string ArticuloColumns = """
        id AS Id, codigo_barras AS CodigoBarras, descripcion AS Descripcion, pvp AS Pvp, activo AS Activo,
        proveedor AS Proveedor, familia AS Familia, marca AS Marca
        """;

    private const string TicketColumns = """
        id AS Id, caja_id AS CajaId, secuencia_local AS SecuenciaLocal, etiqueta AS Etiqueta,
        fecha_hora AS FechaHoraUtc, total AS Total, origen AS Origen, estado AS Estado,
        motivo_anulacion AS MotivoAnulacion
        """;

    public async Task<bool> HealthDbAsync(CancellationToken ct = default)
    {
        try
        {
            await using var connection = factory.Create();
            return await connection.ExecuteScalarAsync<long>(new CommandDefinition("SELECT 1;", cancellationToken: ct)) == 1;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    public async Task<string?> GetConfigAsync(string clave, CancellationToken ct = default)
    {
        await using var connection = factory.Create();
        return await connection.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
            "SELECT valor FROM config WHERE clave = @clave;", new { clave }, cancellationToken: ct));
    }

    public async Task<IReadOnlyDictionary<string, string>> GetAllConfigAsync(CancellationToken ct = default)
    {
        await using var connection = factory.Create();
        var rows = await connection.QueryAsync<(string Clave, string Valor)>(new CommandDefinition(
            "SELECT clave, valor FROM config;", cancellationToken: ct));
        return rows.ToDictionary(r => r.Clave, r => r.Valor);
    }

    /// <summary>
    /// Writes every pair in one transaction, replacing stored values.
    /// </summary>
    public async Task SetConfigBatchAsync(IReadOnlyDictionary<string, string> valores, CancellationToken ct = default)
    {
        await using var connection = factory.Create();
        await using var tx = await connection.BeginTransactionAsync(ct);
        foreach (var (clave, valor) in valores)
        {
            await connection.ExecuteAsync(new CommandDefinition(
                "INSERT INTO config(clave, valor) VALUES (@clave, @valor) ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor;",
                new { clave, valor }, tx, cancellationToken: ct));
        }

        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// The stored caja.id when it is a number from 1 to 99, otherwise the given fallback.
    /// </summary>
    public async Task<int> GetCajaIdFromConfigAsync(int fallback, CancellationToken ct = default)
    {
        var stored = await GetConfigAsync(TelterelConfigKeys.CajaId, ct);
        return int.TryParse(stored, out var cajaId) && cajaId is >= 1 and <= 99 ? cajaId : fallback;
    }

    public async Task<ArticuloDto?> GetArticuloByCodigoAsync(string codigo, CancellationToken ct = default)
    {
        await using var connection = factory.Create();
        return await connection.QueryFirstOrDefaultAsync<ArticuloDto>(new CommandDefinition(
            $"SELECT {ArticuloColumns} FROM articulo WHERE codigo_barras = @codigo AND activo = 1 ORDER BY id LIMIT 1;",
            new { codigo = codigo.Trim() }, cancellationToken: ct));
    }

    /// <summary>
    /// Active articles whose description or code contains the text, narrowed by proveedor and
    /// familia when they are given; a blank text or filter does not narrow.
    /// </summary>
    public async Task<IReadOnlyList<ArticuloDto>> BuscarArticulosAsync(
        string q, string? proveedor, string? familia, CancellationToken ct = default)
    {
        await using var connection = factory.Create();
        var rows = await connection.QueryAsync<ArticuloDto>(new CommandDefinition(
            $"""
            SELECT {ArticuloColumns} FROM articulo
            WHERE activo = 1
              AND (@q = '' OR descripcion LIKE '%' || @q || '%' OR codigo_barras LIKE '%' || @q || '%')
              AND (@proveedor IS NULL OR proveedor = @proveedor)
              AND (@familia IS NULL OR familia = @familia)
            ORDER BY descripcion;
            """,
            new { q = (q ?? string.Empty).Trim(), proveedor = Blanco(proveedor), familia = Blanco(familia) },
            cancellationToken: ct));
        return rows.ToList();
    }

    public Task<IReadOnlyList<string>> ListProveedoresAsync(CancellationToken ct = default) => ListDistinctAsync("proveedor", ct);

    public Task<IReadOnlyList<string>> ListFamiliasAsync(CancellationToken ct = default) => ListDistinctAsync("familia", ct);

    public async Task<long> CrearArticuloAsync(ArticuloUpsertDto dto, int cajaId, CancellationToken ct = default)
    {
        await using var connection = factory.Create();
        return await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            INSERT INTO articulo(codigo_barras, descripcion, pvp, activo, actualizado_en, origen_caja_id, proveedor, familia, marca)
            VALUES (@CodigoBarras, @Descripcion, @Pvp, 1, @actualizado, @cajaId, @Proveedor, @Familia, @Marca);
            SELECT last_insert_rowid();
            """,
            ArticuloParametros(dto, cajaId), cancellationToken: ct));
    }

    public async Task<bool> ActualizarArticuloAsync(long id, ArticuloUpsertDto dto, int cajaId, CancellationToken ct = default)
    {
        await using var connection = factory.Create();
        var parametros = ArticuloParametros(dto, cajaId);
        parametros.Add("id", id);
        return await connection.ExecuteAsync(new CommandDefinition(
            """
            UPDATE articulo SET codigo_barras = @CodigoBarras, descripcion = @Descripcion, pvp = @Pvp,
              proveedor = @Proveedor, familia = @Familia, marca = @Marca,
              actualizado_en = @actualizado, origen_caja_id = @cajaId
            WHERE id = @id;
            """,
            parametros, cancellationToken: ct)) > 0;
    }

    /// <summary>
    /// Stores the ticket as the caja's next sequence with its lines, and when printing is asked
    /// queues a print job holding the ticket's ESC/POS bytes and text; TrabajoImpresionId is 0
    /// when nothing was queued.
    /// </summary>
    public async Task<TicketCreatedResponse> CrearTicketAsync(
        int cajaId, TicketCrearDto dto, bool encolarImpresion, CancellationToken ct = default)
    {
        await using var connection = factory.Create();
        await using var tx = await connection.BeginTransactionAsync(ct);

        var secuencia = await ProximaSecuenciaAsync(connection, cajaId, ct, tx);
        var etiqueta = TicketEtiqueta.Formatear(cajaId, secuencia);
        var total = TicketCalculadora.TotalTicket(dto.Lineas);
        var ahora = TelterelUtcTimestamp.UtcNowText();

        var ticketId = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            INSERT INTO ticket(numero, caja_id, secuencia_local, etiqueta, fecha_hora, total, origen, estado, actualizado_en)
            VALUES (@numero, @cajaId, @secuencia, @etiqueta, @ahora, @total, 'telterel', 'emitido', @ahora);
            SELECT last_insert_rowid();
            """,
            new { numero = TicketEtiqueta.NumeroDisplay(cajaId, secuencia), cajaId, secuencia, etiqueta, ahora, total },
            tx, cancellationToken: ct));

        var orden = 0;
        foreach (var linea in dto.Lineas)
        {
            await connection.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO ticket_linea(ticket_id, orden, articulo_id, codigo_barras, descripcion, cantidad, pvp_unit, total)
                VALUES (@ticketId, @orden, @ArticuloId, @CodigoBarras, @Descripcion, @Cantidad, @PvpUnit, @total);
                """,
                new
                {
                    ticketId,
                    orden = ++orden,
                    linea.ArticuloId,
                    linea.CodigoBarras,
                    linea.Descripcion,
                    linea.Cantidad,
                    linea.PvpUnit,
                    total = TicketCalculadora.TotalLinea(linea.Cantidad, linea.PvpUnit)
                },
                tx, cancellationToken: ct));
        }

        long trabajoId = 0;
        if (encolarImpresion)
        {
            var opciones = await LeerOpcionesImpresionAsync(connection, tx, ct);
            trabajoId = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                INSERT INTO trabajo_impresion(ticket_id, payload, texto, estado, creado_en)
                VALUES (@ticketId, @payload, @texto, 'pendiente', @ahora);
                SELECT last_insert_rowid();
                """,
                new
                {
                    ticketId,
                    payload = ticketBuilder.Build(etiqueta, dto.Lineas, total, opciones),
                    texto = ticketBuilder.BuildText(etiqueta, dto.Lineas, total, opciones),
                    ahora
                },
                tx, cancellationToken: ct));
        }

        await tx.CommitAsync(ct);
        return new TicketCreatedResponse(ticketId, cajaId, secuencia, etiqueta, total, trabajoId);
    }

    public async Task<long> ObtenerProximaSecuenciaAsync(int cajaId, CancellationToken ct = default)
    {
        await using var connection = factory.Create();
        return await ProximaSecuenciaAsync(connection, cajaId, ct);
    }

    /// <summary>
    /// The newest ticket of every till, ordered by (fecha_hora, caja_id, secuencia_local).
    /// </summary>
    public async Task<TicketResumenDto?> ObtenerUltimoTicketAsync(CancellationToken ct = default)
    {
        await using var connection = factory.Create();
        return await connection.QueryFirstOrDefaultAsync<TicketResumenDto>(new CommandDefinition(
            $"SELECT {TicketColumns} FROM ticket ORDER BY fecha_hora DESC, caja_id DESC, secuencia_local DESC LIMIT 1;",
            cancellationToken: ct));
    }

    /// <summary>
    /// The ticket just before or just after the given one in (fecha_hora, caja_id,
    /// secuencia_local) order, or null at either end.
    /// </summary>
    public async Task<TicketResumenDto?> ObtenerTicketVecinoAsync(
        string fechaHoraUtc, long cajaId, long secuenciaLocal, bool anterior, CancellationToken ct = default)
    {
        var sql = anterior
            ? $"SELECT {TicketColumns} FROM ticket WHERE (fecha_hora, caja_id, secuencia_local) < (@fechaHoraUtc, @cajaId, @secuenciaLocal) ORDER BY fecha_hora DESC, caja_id DESC, secuencia_local DESC LIMIT 1;"
            : $"SELECT {TicketColumns} FROM ticket WHERE (fecha_hora, caja_id, secuencia_local) > (@fechaHoraUtc, @cajaId, @secuenciaLocal) ORDER BY fecha_hora, caja_id, secuencia_local LIMIT 1;";
        await using var connection = factory.Create();
        return await connection.QueryFirstOrDefaultAsync<TicketResumenDto>(new CommandDefinition(
            sql, new { fechaHoraUtc, cajaId, secuenciaLocal }, cancellationToken: ct));
    }

    public async Task<TicketResumenDto?> ObtenerTicketPorIdAsync(long ticketId, CancellationToken ct = default)
    {
        await using var connection = factory.Create();
        return await connection.QueryFirstOrDefaultAsync<TicketResumenDto>(new CommandDefinition(
            $"SELECT {TicketColumns} FROM ticket WHERE id = @ticketId;", new { ticketId }, cancellationToken: ct));
    }

    public async Task<IReadOnlyList<TicketLineaDto>> ObtenerLineasTicketAsync(long ticketId, CancellationToken ct = default)
    {
        await using var connection = factory.Create();
        var rows = await connection.QueryAsync<TicketLineaDto>(new CommandDefinition(
            """
            SELECT orden AS Orden, codigo_barras AS CodigoBarras, descripcion AS Descripcion,
                   cantidad AS Cantidad, pvp_unit AS PvpUnit, total AS Total
            FROM ticket_linea WHERE ticket_id = @ticketId ORDER BY orden;
            """,
            new { ticketId }, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// Only an issued ticket turns void; false when it is already void or does not exist.
    /// </summary>
    public async Task<bool> AnularTicketAsync(long ticketId, string? motivo, CancellationToken ct = default)
    {
        await using var connection = factory.Create();
        return await connection.ExecuteAsync(new CommandDefinition(
            """
            UPDATE ticket SET estado = 'anulado', motivo_anulacion = @motivo, actualizado_en = @ahora
            WHERE id = @ticketId AND estado = 'emitido';
            """,
            new { ticketId, motivo, ahora = TelterelUtcTimestamp.UtcNowText() }, cancellationToken: ct)) > 0;
    }

    /// <summary>
    /// Using the legacy price makes it the article's price and its last synced legacy price, and
    /// stamps the row so that it replicates. Keeping the Telterel price records only the legacy
    /// price as seen, so the next import leaves the article alone.
    /// </summary>
    public async Task ResolverConflictoPrecioAsync(long articuloId, double pvpLegacy, bool usarLegacy, CancellationToken ct = default)
    {
        var sql = usarLegacy
            ? "UPDATE articulo SET pvp = @pvpLegacy, pvp_legacy_ultimo = @pvpLegacy, actualizado_en = @ahora WHERE id = @articuloId;"
            : "UPDATE articulo SET pvp_legacy_ultimo = @pvpLegacy WHERE id = @articuloId;";
        await using var connection = factory.Create();
        await connection.ExecuteAsync(new CommandDefinition(
            sql, new { articuloId, pvpLegacy, ahora = TelterelUtcTimestamp.UtcNowText() }, cancellationToken: ct));
    }

    private static string? Blanco(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static DynamicParameters ArticuloParametros(ArticuloUpsertDto dto, int cajaId)
    {
        var parametros = new DynamicParameters(dto);
        parametros.Add("actualizado", TelterelUtcTimestamp.UtcNowText());
        parametros.Add("cajaId", cajaId);
        return parametros;
    }

    private async Task<IReadOnlyList<string>> ListDistinctAsync(string columna, CancellationToken ct)
    {
        await using var connection = factory.Create();
        var rows = await connection.QueryAsync<string>(new CommandDefinition(
            $"SELECT DISTINCT {columna} FROM articulo WHERE activo = 1 AND TRIM(COALESCE({columna}, '')) <> '' ORDER BY {columna};",
            cancellationToken: ct));
        return rows.ToList();
    }

    private static Task<long> ProximaSecuenciaAsync(
        IDbConnection connection, int cajaId, CancellationToken ct, IDbTransaction? tx = null) =>
        connection.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(MAX(secuencia_local), 0) + 1 FROM ticket WHERE caja_id = @cajaId;",
            new { cajaId }, tx, cancellationToken: ct));

    /// <summary>
    /// ticket.encabezado and ticket.pie hold one line per text line; an empty header keeps the
    /// default one. Only "false" in impresora.cortar_papel turns the cut off.
    /// </summary>
    private static async Task<TicketPrintOptions> LeerOpcionesImpresionAsync(
        IDbConnection connection, IDbTransaction tx, CancellationToken ct)
    {
        var config = (await connection.QueryAsync<(string Clave, string Valor)>(new CommandDefinition(
                "SELECT clave, valor FROM config WHERE clave IN (@encabezado, @pie, @cortar);",
                new { encabezado = TelterelConfigKeys.TicketEncabezado, pie = TelterelConfigKeys.TicketPie, cortar = TelterelConfigKeys.ImpresoraCortarPapel },
                tx, cancellationToken: ct)))
            .ToDictionary(r => r.Clave, r => r.Valor);

        static string[] Lineas(string? texto) =>
            (texto ?? string.Empty).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        var encabezado = Lineas(config.GetValueOrDefault(TelterelConfigKeys.TicketEncabezado));
        return new TicketPrintOptions(
            encabezado.Length > 0 ? encabezado : TicketPrintOptions.Default.HeaderLines,
            Lineas(config.GetValueOrDefault(TelterelConfigKeys.TicketPie)),
            !string.Equals(config.GetValueOrDefault(TelterelConfigKeys.ImpresoraCortarPapel), "false", StringComparison.OrdinalIgnoreCase));
    }
}
