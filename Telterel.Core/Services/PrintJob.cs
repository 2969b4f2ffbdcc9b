/*
 * One queued ticket print: the queue row id, the ESC/POS bytes and the plain text of the same
 * ticket, which text mode prints when it is present.
 */
namespace Telterel.Core.Services;

public sealed record PrintJob(long QueueId, byte[] Payload, string? TextPayload);
