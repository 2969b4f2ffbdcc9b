/*
 * Simulated printer: writes the ticket text to the log instead of a device, so a till in simulation
 * mode completes its print jobs on any system.
 */
using Microsoft.Extensions.Logging;

namespace Telterel.Core.Services;

public sealed class FakePrinter(ILogger<FakePrinter> logger) : IPrinter
{
    public Task PrintAsync(PrintJob job, CancellationToken cancellationToken)
    {
        logger.LogInformation("Impresión simulada del trabajo {QueueId}:\n{Texto}", job.QueueId, job.TextPayload);
        return Task.CompletedTask;
    }
}
