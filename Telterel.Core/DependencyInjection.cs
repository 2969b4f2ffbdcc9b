/*
 * Registers the shared services in one call: the option callbacks when given, a SQLite connection
 * factory built from the database options, the operations, sync, backup and printing singletons,
 * and two hosted workers for the print queue and hourly backups. Each service is a singleton, so
 * every host component shares one instance.
 */
using Telterel.Core.Configuration;
using Telterel.Core.Data;
using Telterel.Core.Domain;
using Telterel.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Telterel.Core;

/// <summary>
/// Registros de servicios Telterel para hosts compartidos (UI y servicios de fondo).
/// </summary>
public static class DependencyInjection
{
    public static IServiceCollection AddTelterelCore(
        this IServiceCollection services,
        Action<CajaOptions>? configureCaja = null,
        Action<DatabaseOptions>? configureDb = null)
    {
        if (configureCaja is not null)
        {
            services.Configure(configureCaja);
        }

        if (configureDb is not null)
        {
            services.Configure(configureDb);
        }

        // The factory is built on first resolution, so it reads the database path after every
        // Configure call has been applied.
        services.AddSingleton(sp =>
        {
            var db = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<DatabaseOptions>>().Value;
            return new SqliteConnectionFactory(db.ResolvePath());
        });

        services.AddSingleton<SchemaMigrator>();
        services.AddSingleton<EscPosTicketBuilder>();
        services.AddSingleton<TelterelOperations>();
        services.AddSingleton<ReplicationService>();
        services.AddSingleton<LocalBackupService>();
        // FakePrinter is registered as itself so that ConfigurablePrinter, the IPrinter, gets this
        // same instance as its fallback.
        services.AddSingleton<FakePrinter>();
        services.AddSingleton<IPrinter, ConfigurablePrinter>();
        services.AddHostedService<PrintQueueWorker>();
        services.AddHostedService<LocalBackupWorker>();

        return services;
    }
}
