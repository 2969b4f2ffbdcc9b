/*
 * The consolidator hub. It binds the Database and Caja sections, migrates the schema before
 * serving and announces itself by UDP; the other tills check its health, push their changes to
 * it, pull the others' changes from it and are listed as the peers it has seen.
 */
using Telterel.Core;
using Telterel.Core.Configuration;
using Telterel.Core.Data;
using Telterel.Core.Services;
using Telterel.Replication;
using Telterel.Shared.Dtos;

namespace Telterel.Server;

public static class Program
{
    public static async Task Main(string[] args) => await (await CrearAsync(args)).RunAsync();

    /// <summary>Builds the server from the command line with its schema migrated, not yet started.</summary>
    public static async Task<WebApplication> CrearAsync(string[] args, CancellationToken ct = default)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.Configure<DatabaseOptions>(builder.Configuration.GetSection("Database"));
        builder.Services.Configure<CajaOptions>(builder.Configuration.GetSection("Caja"));
        builder.Services.Configure<CajaReplicationOptions>(builder.Configuration.GetSection("Caja"));
        builder.Services.AddTelterelCore();
        builder.Services.AddTelterelConsolidadorAnnouncer();
        builder.Services.AddSingleton<RegistroPeers>();

        var app = builder.Build();
        await app.Services.GetRequiredService<SchemaMigrator>().MigrateAsync(ct);

        var api = app.MapGroup("/api/v1");
        api.MapGet("/health", async (TelterelOperations operaciones, CancellationToken ct) =>
            await operaciones.HealthDbAsync(ct) ? Results.Ok() : Results.StatusCode(StatusCodes.Status503ServiceUnavailable));

        api.MapPost("/replicacion/cambios", async (ReplicacionCambiosDto cambios, HttpContext http,
            ReplicationService replicacion, RegistroPeers peers, CancellationToken ct) =>
        {
            peers.Registrar(cambios.SourceCajaId, http);
            await replicacion.ApplyIncomingAsync(cambios, ct);
            return Results.Ok();
        });

        api.MapGet("/replicacion/cambios", async (int cajaId, string? desdeArticulos, string? desdeTickets, HttpContext http,
            ReplicationService replicacion, RegistroPeers peers, CancellationToken ct) =>
        {
            peers.Registrar(cajaId, http);
            return await replicacion.QueryRemoteChangesAsync(cajaId, desdeArticulos, desdeTickets, ct);
        });

        api.MapGet("/replicacion/peers", (RegistroPeers peers) => peers.Listar());
        return app;
    }
}
