/*
 * Declares asynchronous printing of a PrintJob, with a required cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Telterel.Core.Services;

public interface IPrinter
{
    Task PrintAsync(PrintJob job, CancellationToken cancellationToken);
}
