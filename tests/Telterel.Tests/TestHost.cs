/*
 * Builds a host the way the programs compose Telterel.Core, on a database file in a new temporary
 * folder that is removed on dispose.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Telterel.Core;
using Telterel.Core.Data;

namespace Telterel.Tests;

/// <summary>
/// CreateAsync makes a new temporary folder and builds a host with AddTelterelCore for the given
/// till id, using telterel.db inside that folder. It applies the caller's extra registrations and
/// runs SchemaMigrator before returning, so each test starts on a migrated, empty database.
/// DisposeAsync stops and disposes the host, clears SQLite pools and deletes the folder.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    private TestHost(IHost host, string folder)
    {
        Host = host;
        Folder = folder;
    }

    public IHost Host { get; }

    public string Folder { get; }

    /// <summary>
    /// This is the same path CreateAsync passes to AddTelterelCore.
    /// </summary>
    public string DbPath => Path.Combine(Folder, "telterel.db");

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public static async Task<TestHost> CreateAsync(int cajaId = 1, Action<IServiceCollection>? configure = null)
    {
        var folder = Directory.CreateTempSubdirectory("telterel-test-").FullName;
        // An empty builder adds no configuration sources, so only the registrations made here
        // apply.
        var builder = Microsoft.Extensions.Hosting.Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
        builder.Services.AddLogging();
        builder.Services.AddTelterelCore(c => c.CajaId = cajaId, d => d.Path = Path.Combine(folder, "telterel.db"));
        // Extra registrations run after AddTelterelCore, so their option settings are applied
        // after the core ones.
        configure?.Invoke(builder.Services);
        var host = builder.Build();
        await host.Services.GetRequiredService<SchemaMigrator>().MigrateAsync();
        return new TestHost(host, folder);
    }

    public async ValueTask DisposeAsync()
    {
        // An InvalidOperationException from stopping is swallowed so disposal and folder removal
        // still happen.
        try
        {
            await Host.StopAsync();
        }
        catch (InvalidOperationException)
        {
        }

        Host.Dispose();
        // Pooled connections can hold the database file open, which would block the folder delete.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }
}
