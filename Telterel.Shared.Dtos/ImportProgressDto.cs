/*
 * Immutable import progress snapshot pairing a phase name with a processed count and message.
 */
namespace Telterel.Shared.Dtos;

public sealed record ImportProgressDto(
    string Phase,
    int Processed,
    string Message,
    bool IsComplete);
