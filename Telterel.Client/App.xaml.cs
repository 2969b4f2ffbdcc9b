/*
 * Starts the till. Builds the host with the shared services and one replication options instance,
 * migrates the database, reads the till id and the replication settings stored in it, starts
 * Telterel.Server when this till is the consolidator, then starts the host's workers and shows
 * the selling screen. On exit it stops the server it started and the host.
 */
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Telterel.Client.Services;
using Telterel.Core;
using Telterel.Core.Configuration;
using Telterel.Core.Data;
using Telterel.Core.Services;
using Telterel.Replication;

namespace Telterel.Client;

public partial class App : Application
{
    public static IHost AppHost { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // One instance for the windows and the workers: ReplicationConfigSync changes it in place.
        var replicacion = new CajaReplicationOptions();
        AppHost = Host.CreateDefaultBuilder(e.Args)
            .ConfigureServices((ctx, services) =>
            {
                services.Configure<DatabaseOptions>(ctx.Configuration.GetSection("Database"));
                services.Configure<CajaOptions>(ctx.Configuration.GetSection("Caja"));
                ctx.Configuration.GetSection("Caja").Bind(replicacion);
                services.AddTelterelCore();
                services.AddTelterelReplication();
                services.AddSingleton(replicacion);
                services.AddSingleton(Options.Create(replicacion));
                services.AddSingleton<TelterelLocalService>();
                services.AddSingleton<ConsolidadorServerLauncher>();
                services.AddSingleton<LegacyImportLauncher>();
            })
            .Build();

        var sp = AppHost.Services;
        await sp.GetRequiredService<SchemaMigrator>().MigrateAsync();
        await sp.GetRequiredService<TelterelLocalService>().InitializeFromConfigAsync();
        await ReplicationConfigSync.ApplyFromDbAsync(sp.GetRequiredService<TelterelOperations>(), replicacion);
        sp.GetRequiredService<ConsolidadorServerLauncher>().StartIfConsolidador();
        // Started off the UI thread so the workers' loops do not run on the dispatcher.
        await Task.Run(() => AppHost.StartAsync());
        new MainWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppHost.Services.GetRequiredService<ConsolidadorServerLauncher>().StopIfStarted();
        AppHost.StopAsync().GetAwaiter().GetResult();
        AppHost.Dispose();
        base.OnExit(e);
    }
}
