/*
 * Print settings for a ticket; the default prints one header line, no footer, and cuts the paper.
 */
namespace Telterel.Core.Domain;

public sealed record TicketPrintOptions(
    IReadOnlyList<string> HeaderLines,
    IReadOnlyList<string> FooterLines,
    bool CortarPapel = true)
{
    public static TicketPrintOptions Default { get; } = new(
        HeaderLines: ["VENTAS CONTADO"],
        FooterLines: []);
}
