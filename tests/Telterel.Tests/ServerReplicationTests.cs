/*
 * Telterel.Server in-process on a free loopback port against satellites composed as the client
 * composes them: a sync round trip with the peers list, a repeated sync, a stopped server, and
 * the announcer heard by a satellite's discovery on 127.0.0.1.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Telterel.Core.Services;
using Telterel.Replication;
using Telterel.Shared.Dtos;

namespace Telterel.Tests;

/// <summary>
/// IniciarServidorAsync starts the server program in-process as consolidator till 1 on a free
/// loopback port. CrearSateliteAsync builds till 2 with replication pointed at a given host. The
/// first test seeds a sale on each side, forces syncs through the satellite's ReplicationWorker,
/// and checks both databases, the peers endpoint, and the error reported after the server stops.
/// The second test starts the satellite's discovery before the server and polls until it hears the
/// server's announcement.
/// </summary>
public sealed class ServerReplicationTests
{
    private static async Task<WebApplication> IniciarServidorAsync(string dbPath)
    {
        // Port 0 lets the system choose a free port, which app.Urls reports once started. The
        // announce address is loopback so discovery can hear it on the same machine.
        var app = await Telterel.Server.Program.CrearAsync(
        [
            "--urls", "http://127.0.0.1:0", $"--Database:Path={dbPath}", "--Caja:CajaId=1",
            "--Caja:EsConsolidador=true", "--Caja:DireccionAnuncio=127.0.0.1",
        ]);
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// Replication is added on top of the core host, and its options get till 2 and the given
    /// consolidator host.
    /// </summary>
    private static Task<TestHost> CrearSateliteAsync(string host) => TestHost.CreateAsync(2, s =>
    {
        s.AddTelterelReplication();
        s.Configure<CajaReplicationOptions>(o => { o.CajaId = 2; o.ConsolidadorHost = host; });
    });

    /// <summary>
    /// Each call creates one article at 2.5 and one ticket for two of it, giving each side one
    /// article and one ticket to send.
    /// </summary>
    private static async Task CrearVentaAsync(TelterelOperations operaciones, int cajaId, string codigo)
    {
        await operaciones.CrearArticuloAsync(new ArticuloUpsertDto(codigo, "Art " + codigo, 2.5, "P", "F", "M"), cajaId);
        await operaciones.CrearTicketAsync(cajaId, new TicketCrearDto(cajaId, null, 1, null,
            [new TicketLineaCrearDto(null, codigo, "Art " + codigo, 2, 2.5)]), false);
    }

    [Fact]
    public async Task SateliteSincronizaConElServidor()
    {
        var carpeta = Directory.CreateTempSubdirectory("telterel-server-").FullName;
        var app = await IniciarServidorAsync(Path.Combine(carpeta, "server.db"));
        // The bound address is known only after StartAsync, and the test expects exactly one.
        var url = app.Urls.Single();
        await CrearVentaAsync(app.Services.GetRequiredService<TelterelOperations>(), 1, "111");
        await using var satelite = await CrearSateliteAsync(url);
        await CrearVentaAsync(satelite.Get<TelterelOperations>(), 2, "222");
        var worker = satelite.Get<ReplicationWorker>();
        using var http = new HttpClient();
        try
        {
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(url + "/api/v1/health")).StatusCode);

            // One forced sync pushes the satellite's article and ticket and pulls one of each from
            // the server.
            var r = await worker.ForceSyncAsync();
            Assert.True(r.Success, r.Message);
            Assert.Equal((1, 1, 1, 1), (r.PushArticulos, r.PushTickets, r.PullArticulos, r.PullTickets));

            // Queried as till 1, the server shows only the satellite's rows, which confirms the
            // push.
            var enServidor = await app.Services.GetRequiredService<ReplicationService>().QueryRemoteChangesAsync(1, null, null);
            Assert.Equal("222", Assert.Single(enServidor.Articulos).CodigoBarras);
            Assert.Equal(2, Assert.Single(enServidor.Tickets).CajaId);
            var enSatelite = await satelite.Get<ReplicationService>().QueryRemoteChangesAsync(2, null, null);
            Assert.Equal("111", Assert.Single(enSatelite.Articulos).CodigoBarras);
            Assert.Single(Assert.Single(enSatelite.Tickets).Lineas);

            var peer = Assert.Single((await http.GetFromJsonAsync<ReplicationPeersDto>(url + "/api/v1/replicacion/peers"))!.Peers);
            // The peers list records till 2 from loopback with a request count of 2 after one
            // sync.
            Assert.Equal((2, "127.0.0.1", 2), (peer.CajaId, peer.RemoteIp, peer.RequestCount));

            // A second sync has nothing to send or fetch.
            r = await worker.ForceSyncAsync();
            Assert.True(r.Success, r.Message);
            Assert.Equal((0, 0, 0, 0), (r.PushArticulos, r.PushTickets, r.PullArticulos, r.PullTickets));

            // With the server stopped the sync fails, and its message matches the last error kept
            // in the runtime state.
            await app.StopAsync();
            r = await worker.ForceSyncAsync();
            Assert.False(r.Success);
            Assert.Equal(satelite.Get<ReplicationRuntimeState>().UltimoError, r.Message);
            Assert.NotEmpty(r.Message);
        }
        finally
        {
            await app.DisposeAsync();
            Directory.Delete(carpeta, recursive: true);
        }
    }

    [Fact]
    public async Task SateliteDescubreAlServidorPorUdpLocal()
    {
        var carpeta = Directory.CreateTempSubdirectory("telterel-server-").FullName;
        // The configured host points at port 1; the test only checks the host found by discovery.
        await using var satelite = await CrearSateliteAsync("http://127.0.0.1:1");
        var discovery = satelite.Get<ConsolidadorDiscovery>();
        // Discovery starts before the server, so it must catch an announcement sent after it began
        // listening.
        await discovery.StartAsync(CancellationToken.None);
        var app = await IniciarServidorAsync(Path.Combine(carpeta, "server.db"));
        try
        {
            // Polls up to 50 times, 100 ms apart (about five seconds), until a host is found.
            for (var i = 0; i < 50 && discovery.GetDiscoveredHost() is null; i++)
                await Task.Delay(100);
            // The discovered host must equal what ResolveAnnounceableHost returns for a localhost
            // URL on port 7071.
            Assert.Equal(ConsolidadorAnnouncer.ResolveAnnounceableHost("http://localhost:7071"), discovery.GetDiscoveredHost());
            // The port of the given URL is kept in the resolved host.
            Assert.EndsWith(":5000", ConsolidadorAnnouncer.ResolveAnnounceableHost("http://localhost:5000"));
        }
        finally
        {
            // Discovery is stopped before the server is disposed and the folder is removed.
            await discovery.StopAsync(CancellationToken.None);
            await app.DisposeAsync();
            Directory.Delete(carpeta, recursive: true);
        }
    }
}
