/*
 * Registers the replication services in the container. The discovery, announcer and worker each
 * become one singleton, and the host then runs that same instance as a hosted service. A typed
 * HTTP client with a 4-second timeout is added for replication calls. The second method registers
 * only the announcer.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Telterel.Replication;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddTelterelReplication(this IServiceCollection services)
    {
        services.AddSingleton<ReplicationRuntimeState>();

        services.TryAddSingleton<ConsolidadorDiscovery>();
        services.TryAddSingleton<ConsolidadorAnnouncer>();
        services.TryAddSingleton<ReplicationWorker>();

        // The factory resolves the existing singleton, so the host starts the same instance that
        // other services receive by injection, not a second copy.
        services.AddHostedService(sp =>
            sp.GetRequiredService<ConsolidadorDiscovery>());

        services.AddHostedService(sp =>
            sp.GetRequiredService<ConsolidadorAnnouncer>());

        services.AddHostedService(sp =>
            sp.GetRequiredService<ReplicationWorker>());

        services.AddHttpClient<ReplicationHttpClient>(client =>
        {
            client.Timeout = TimeSpan.FromSeconds(4);
        });

        return services;
    }
    public static IServiceCollection AddTelterelConsolidadorAnnouncer(
        this IServiceCollection services)
    {
        // TryAdd leaves an existing announcer registration in place, so this method can be
        // combined with AddTelterelReplication.
        services.TryAddSingleton<ConsolidadorAnnouncer>();

        services.AddHostedService(sp =>
            sp.GetRequiredService<ConsolidadorAnnouncer>());

        return services;
    }
}
