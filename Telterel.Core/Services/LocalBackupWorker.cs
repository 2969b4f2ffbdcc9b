/*
 * Runs the rotating backup in the background. It waits one minute after start, then backs up and
 * sleeps for an hour in a loop until the host stops. A failed backup is logged, and the loop
 * continues to the next hour.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Telterel.Core.Services;

/// <summary>
/// Backup local rotativo cada hora; el primero, un minuto después del arranque.
/// </summary>
public sealed class LocalBackupWorker : BackgroundService
{
    private readonly LocalBackupService backup;
    private readonly ILogger<LocalBackupWorker> logger;

    public LocalBackupWorker(LocalBackupService backup, ILogger<LocalBackupWorker> logger)
    {
        this.backup = backup;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await backup.CreateRotatingBackupAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error creando backup local rotativo");
            }

            try
            {
                // The hour is counted from the end of each backup, so each run starts later by
                // however long the previous backup took.
                await Task.Delay(TimeSpan.FromHours(1), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
