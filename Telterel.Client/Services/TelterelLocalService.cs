/*
 * Gives the window code in-process access to the shared operations layer, mostly through one-line
 * forwards. Its only state is CajaId, the till number. CajaId starts from the configured options,
 * can be replaced by the value stored in the database through InitializeFromConfigAsync, and
 * follows a valid caja.id saved through SaveConfigAsync. Calls that create or change articles and
 * receipts stamp the current CajaId, so changing it affects every later write.
 */
using Telterel.Core.Configuration;
using Telterel.Core.Services;
using Telterel.Shared.Dtos;
using Microsoft.Extensions.Options;

namespace Telterel.Client.Services;

/// <summary>Acceso a operaciones Telterel ejecutado en el mismo proceso que la UI (sin red).</summary>
public sealed class TelterelLocalService
{
    private readonly TelterelOperations _operations;
    private readonly IOptions<CajaOptions> _cajaOptions;

    public TelterelLocalService(TelterelOperations operations, IOptions<CajaOptions> cajaOptions)
    {
        _operations = operations;
        _cajaOptions = cajaOptions;
        CajaId = _cajaOptions.Value.CajaId;
    }

    /// <summary>
    /// The private setter means only the constructor, InitializeFromConfigAsync and SaveConfigAsync
    /// change it; calls already running keep the value they read.
    /// </summary>
    public int CajaId { get; private set; }

    public async Task InitializeFromConfigAsync(CancellationToken ct = default)
    {
        // The configured id is passed in as the starting value, and whatever the operations layer
        // returns replaces CajaId.
        CajaId = await _operations.GetCajaIdFromConfigAsync(_cajaOptions.Value.CajaId, ct);
    }

    public Task<IReadOnlyDictionary<string, string>> GetAllConfigAsync(CancellationToken ct = default)
        => _operations.GetAllConfigAsync(ct);

    public async Task SaveConfigAsync(IReadOnlyDictionary<string, string> valores, CancellationToken ct = default)
    {
        await _operations.SetConfigBatchAsync(valores, ct);
        // The whole batch is saved first; CajaId then follows caja.id only when it parses to
        // 1..99, e.g. "7" gives 7, while "0", "120" or "abc" leave the current value.
        if (valores.TryGetValue("caja.id", out var cajaStr) && int.TryParse(cajaStr, out var cajaNuevo)
            && cajaNuevo is >= 1 and <= 99)
        {
            CajaId = cajaNuevo;
        }
    }

    public Task<bool> HealthOkAsync(CancellationToken ct = default) => _operations.HealthDbAsync(ct);

    public Task<ArticuloDto?> GetArticuloByCodigoAsync(string codigo, CancellationToken ct = default)
        => _operations.GetArticuloByCodigoAsync(codigo, ct);

    public Task<IReadOnlyList<ArticuloDto>> BuscarArticulosAsync(string q, string? proveedor = null, string? familia = null, CancellationToken ct = default)
        => _operations.BuscarArticulosAsync(q, proveedor, familia, ct);

    public Task<IReadOnlyList<string>> ListProveedoresAsync(CancellationToken ct = default)
        => _operations.ListProveedoresAsync(ct);

    public Task<IReadOnlyList<string>> ListFamiliasAsync(CancellationToken ct = default)
        => _operations.ListFamiliasAsync(ct);

    public Task<long> CrearArticuloAsync(ArticuloUpsertDto dto, CancellationToken ct = default)
        => _operations.CrearArticuloAsync(dto, CajaId, ct);

    public Task<bool> ActualizarArticuloAsync(long id, ArticuloUpsertDto dto, CancellationToken ct = default)
        => _operations.ActualizarArticuloAsync(id, dto, CajaId, ct);

    public Task<TicketCreatedResponse> CrearTicketAsync(TicketCrearDto dto, bool encolarImpresion = true, CancellationToken ct = default)
        => _operations.CrearTicketAsync(CajaId, dto with { CajaId = CajaId }, encolarImpresion, ct);

    public Task<TicketResumenDto?> ObtenerTicketVecinoAsync(TicketResumenDto actual, bool anterior, CancellationToken ct = default)
        => _operations.ObtenerTicketVecinoAsync(actual.FechaHoraUtc, actual.CajaId, actual.SecuenciaLocal, anterior, ct);

    public Task<long> ObtenerProximaSecuenciaAsync(CancellationToken ct = default)
        => _operations.ObtenerProximaSecuenciaAsync(CajaId, ct);

    public Task<TicketResumenDto?> ObtenerUltimoTicketAsync(CancellationToken ct = default)
        => _operations.ObtenerUltimoTicketAsync(ct);

    public Task<IReadOnlyList<TicketLineaDto>> ObtenerLineasTicketAsync(long ticketId, CancellationToken ct = default)
        => _operations.ObtenerLineasTicketAsync(ticketId, ct);

    public Task<bool> AnularTicketAsync(long ticketId, string? motivo, CancellationToken ct = default)
        => _operations.AnularTicketAsync(ticketId, motivo, ct);

    public Task<TicketResumenDto?> ObtenerTicketPorIdAsync(long ticketId, CancellationToken ct = default)
        => _operations.ObtenerTicketPorIdAsync(ticketId, ct);

    public Task ResolverConflictoPrecioAsync(long articuloId, double pvpLegacy, bool usarLegacy, CancellationToken ct = default)
        => _operations.ResolverConflictoPrecioAsync(articuloId, pvpLegacy, usarLegacy, ct);
}
