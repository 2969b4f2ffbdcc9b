/*
 * Turns a ticket label, its lines and a total into receipt text and raw ESC/POS bytes.
 * BuildTextLines produces the text lines, BuildText joins them, and Build wraps that text between
 * a printer reset and an optional cut.
 */
using System.Text;
using Telterel.Shared.Dtos;

namespace Telterel.Core.Domain;

/// <summary>
/// Builder de tickets ESC/POS.
/// </summary>
public sealed class EscPosTicketBuilder
{
    /// <summary>
    /// Lines are joined with LF and a final LF is added, e.g. three lines A, B and C become
    /// "A\nB\nC\n".
    /// </summary>
    public string BuildText(string etiquetaTicket, IReadOnlyCollection<TicketLineaCrearDto> lineas, double total, TicketPrintOptions? printOptions = null) =>
        string.Join('\n', BuildTextLines(etiquetaTicket, lineas, total, printOptions)) + "\n";

    public IReadOnlyList<string> BuildTextLines(
        string etiquetaTicket,
        IReadOnlyCollection<TicketLineaCrearDto> lineas,
        double total,
        TicketPrintOptions? printOptions = null)
    {
        var options = printOptions ?? TicketPrintOptions.Default;
        var lines = new List<string>();

        foreach (var header in options.HeaderLines)
        {
            if (!string.IsNullOrWhiteSpace(header))
                lines.Add(header.Trim());
        }

        lines.Add($"TICKET #{etiquetaTicket}");

        foreach (var linea in lineas)
        {
            // A null description prints as "Venta libre"; the price drops trailing zeros under the
            // current culture, e.g. 2.50 prints as 2.5 and 3.00 as 3.
            lines.Add($"{linea.Descripcion ?? "Venta libre"} {linea.Cantidad} x {linea.PvpUnit:0.##}");
        }

        lines.Add($"TOTAL {total:0.##}");

        foreach (var footer in options.FooterLines)
        {
            if (!string.IsNullOrWhiteSpace(footer))
                lines.Add(footer.Trim());
        }

        return lines;
    }

    public byte[] Build(
        string etiquetaTicket,
        IReadOnlyCollection<TicketLineaCrearDto> lineas,
        double total,
        TicketPrintOptions? printOptions = null)
    {
        var options = printOptions ?? TicketPrintOptions.Default;
        var payload = new List<byte>();
        payload.AddRange(new byte[] { 0x1B, 0x40 }); // init
        // ASCII encoding turns any non-ASCII character, such as an accented letter, into a
        // question mark.
        payload.AddRange(Encoding.ASCII.GetBytes(BuildText(etiquetaTicket, lineas, total, options)));
        // These cut bytes equal WindowsRawPrinter.PaperCutCommand, so ApplyPaperCut recognises and
        // strips them.
        if (options.CortarPapel)
            payload.AddRange(new byte[] { 0x1D, 0x56, 0x00 }); // corte total (si la impresora lo soporta)
        return payload.ToArray();
    }
}
