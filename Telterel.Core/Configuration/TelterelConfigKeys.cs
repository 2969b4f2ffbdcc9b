/*
 * String constants used as setting keys, grouped by dotted prefix (caja, impresora, ticket, red,
 * venta), plus a separate class of sync-state keys; the exact text of each constant is the key, so
 * changing it produces a different key.
 */
namespace Telterel.Core.Configuration;

public static class TelterelConfigKeys
{
    public const string CajaId = "caja.id";
    public const string CajaNombre = "caja.nombre";

    public const string ImpresoraModo = "impresora.modo";
    public const string ImpresoraNombre = "impresora.nombre";
    public const string ImpresoraAnchoMm = "impresora.ancho_mm";
    public const string ImpresoraCortarPapel = "impresora.cortar_papel";

    public const string TicketEncabezado = "ticket.encabezado";
    public const string TicketPie = "ticket.pie";

    public const string RedConsolidadorHost = "red.consolidador_host";
    public const string RedConsolidadorPuerto = "red.consolidador_puerto";

    public const string CajaEsConsolidador = "caja.es_consolidador";

    public const string VentaRapida = "venta.rapida";
    public const string VentaRapidaImprimir = "venta.rapida_imprimir";
}

/// <summary>
/// Unlike the settings keys above, these sync-state keys carry no dotted group prefix.
/// </summary>
public static class SyncEstadoKeys
{
    public const string UltimoTicketLegacyVisto = "ultimo_ticket_legacy_visto";
    public const string UltimoImportArticulosEn = "ultimo_import_articulos_en";
}
