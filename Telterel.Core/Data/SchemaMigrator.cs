/*
 * Creates every table the shared services read and write, when it is missing. Each program runs it
 * once at start, so a new database file is ready before the first query and an existing one is left
 * as it is.
 */
using Dapper;

namespace Telterel.Core.Data;

public sealed class SchemaMigrator(SqliteConnectionFactory factory)
{
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS articulo (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            legacy_cint INTEGER,
            codigo_barras TEXT,
            descripcion TEXT NOT NULL,
            pvp REAL NOT NULL,
            activo INTEGER NOT NULL DEFAULT 1,
            actualizado_en TEXT,
            origen_caja_id INTEGER NOT NULL DEFAULT 0,
            proveedor TEXT,
            familia TEXT,
            marca TEXT,
            pvp_legacy_ultimo REAL,
            hash_sync TEXT);

        CREATE TABLE IF NOT EXISTS ticket (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            numero INTEGER NOT NULL,
            caja_id INTEGER NOT NULL,
            secuencia_local INTEGER NOT NULL,
            etiqueta TEXT NOT NULL,
            fecha_hora TEXT NOT NULL,
            total REAL NOT NULL,
            origen TEXT NOT NULL,
            estado TEXT NOT NULL DEFAULT 'emitido',
            motivo_anulacion TEXT,
            actualizado_en TEXT,
            UNIQUE (caja_id, secuencia_local));

        CREATE TABLE IF NOT EXISTS ticket_linea (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            ticket_id INTEGER NOT NULL REFERENCES ticket(id),
            orden INTEGER NOT NULL,
            articulo_id INTEGER REFERENCES articulo(id),
            codigo_barras TEXT,
            descripcion TEXT,
            cantidad INTEGER NOT NULL,
            pvp_unit REAL NOT NULL,
            total REAL NOT NULL);

        CREATE TABLE IF NOT EXISTS sync_watermark (
            peer_caja_id INTEGER NOT NULL,
            tabla TEXT NOT NULL,
            ultimo_valor_visto TEXT,
            actualizado_en TEXT,
            UNIQUE (peer_caja_id, tabla));

        CREATE TABLE IF NOT EXISTS config (
            clave TEXT PRIMARY KEY,
            valor TEXT NOT NULL);

        CREATE TABLE IF NOT EXISTS sync_estado (
            clave TEXT PRIMARY KEY,
            valor TEXT NOT NULL);

        CREATE TABLE IF NOT EXISTS trabajo_impresion (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            ticket_id INTEGER REFERENCES ticket(id),
            payload BLOB NOT NULL,
            texto TEXT,
            estado TEXT NOT NULL DEFAULT 'pendiente',
            error TEXT,
            creado_en TEXT NOT NULL,
            actualizado_en TEXT);
        """;

    public async Task MigrateAsync(CancellationToken ct = default)
    {
        await using var connection = factory.Create();
        await connection.ExecuteAsync(new CommandDefinition(Schema, cancellationToken: ct));
    }
}
