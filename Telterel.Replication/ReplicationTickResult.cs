/*
 * Outcome of one tick: success, message, pushed and pulled counts, and host.
 */
namespace Telterel.Replication;

public sealed record ReplicationTickResult(
    bool Success,
    string Message,
    int PushArticulos,
    int PushTickets,
    int PullArticulos,
    int PullTickets,
    string? Host);
