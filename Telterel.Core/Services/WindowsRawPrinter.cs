/*
 * Drives Windows receipt printing along two paths: raw bytes pushed straight into a spooler queue,
 * and plain text drawn through the printer driver. Printer names come from the spooler enumeration
 * and status comes from a WMI query. RunSelfTest combines these with a built test payload, an
 * optional paper cut and both print paths, and collects the outcomes in a PrinterSelfTestReport.
 * Raw payloads are handled as ESC/POS byte sequences: one cut sequence is appended, stripped or
 * sent alone, and ExtractPrintableText turns a raw payload into text so the driver path can print
 * the same content. No member keeps state, and each print call opens and closes its own job.
 */
using System.ComponentModel;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Drawing;
using System.Drawing.Printing;

namespace Telterel.Core.Services;

[SupportedOSPlatform("windows")]
public static class WindowsRawPrinter
{
    /// <summary>
    /// Uses the two-call spooler pattern: the first call passes no buffer only to learn the byte
    /// size needed, and the second fills an unmanaged buffer of that size with level 4 records laid
    /// out as PrinterInfo4.
    /// </summary>
    public static IReadOnlyList<string> ListInstalledPrinters()
    {
        const uint flags = 6;
        // The result of this sizing call is not checked; only needed is read, and a size of zero
        // yields an empty list.
        RawPrinterNative.EnumPrinters(flags, null, 4, IntPtr.Zero, 0, out var needed, out _);
        if (needed == 0)
            return Array.Empty<string>();

        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!RawPrinterNative.EnumPrinters(flags, null, 4, buffer, needed, out _, out var count))
                return Array.Empty<string>();

            var list = new List<string>((int)count);
            // Records are contiguous, so record i sits at buffer + i * stride; PtrToStructure
            // copies each name into a managed string, which keeps the names valid after the buffer
            // is freed below.
            var stride = Marshal.SizeOf<RawPrinterNative.PrinterInfo4>();
            for (var i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<RawPrinterNative.PrinterInfo4>(buffer + i * stride);
                if (!string.IsNullOrWhiteSpace(info.pPrinterName))
                    list.Add(info.pPrinterName);
            }

            // Names that differ only in case collapse to the first one seen, and the result is
            // sorted case-insensitively, e.g. "b", "A", "a" becomes "A", "b".
            return list.Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(static x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        finally
        {
            // Freed in finally so the buffer is released even when the second call fails or
            // marshalling throws.
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Sends the built test payload unchanged, so it always ends with the cut sequence; RunSelfTest
    /// passes it through ApplyPaperCut instead.
    /// </summary>
    public static void PrintTest(string printerName)
    {
        var payload = BuildRawTestPayload();
        RawPrint(printerName, payload.ToArray(), "Telterel prueba");
    }

    /// <summary>
    /// Intenta RAW (térmica) y luego driver gráfico. Diagnóstico completo antes de enviar impresiones reales.
    /// </summary>
    public static PrinterSelfTestReport RunSelfTest(
        string printerName,
        TelterelPrinterMode mode,
        int paperWidthMm,
        bool cortarPapel = true)
    {
        // ExistsInList and Status are only reported; neither one stops the print attempts below,
        // so a name typed by hand is still tried.
        var report = new PrinterSelfTestReport
        {
            PrinterName = printerName,
            ExistsInList = ListInstalledPrinters().Contains(printerName, StringComparer.OrdinalIgnoreCase),
            Status = ProbePrinter(printerName)
        };

        // The test payload is built with a trailing cut, so ApplyPaperCut either keeps exactly one
        // cut or removes it; the driver text is derived from these same bytes with the ESC/POS
        // commands dropped.
        var payload = ApplyPaperCut(BuildRawTestPayload().ToArray(), cortarPapel);
        var printableText = ExtractPrintableText(payload);

        // In Auto mode both paths run one after another regardless of the RAW outcome, so a
        // printer that accepts both receives two test prints.
        if (mode is TelterelPrinterMode.Auto or TelterelPrinterMode.Raw)
        {
            try
            {
                RawPrint(printerName, payload, "Telterel prueba RAW");
                report.RawSucceeded = true;
                report.RawMessage = cortarPapel ? "RAW OK (con corte)" : "RAW OK (sin corte)";
            }
            catch (Exception ex)
            {
                report.RawMessage = DescribePrintFailure(ex);
            }
        }

        if (mode is TelterelPrinterMode.Auto or TelterelPrinterMode.Gdi)
        {
            try
            {
                GdiPrint(printerName, printableText, "Telterel prueba Texto", paperWidthMm);
                report.GdiSucceeded = true;
                report.GdiMessage = "Texto OK";

                // The driver path cannot carry the cut bytes, so the cut is tried as a separate
                // RAW job; in Thermal mode CutMessage stays null because the cut went inside the
                // RAW payload.
                if (cortarPapel)
                {
                    if (TryPaperCut(printerName))
                    {
                        report.CutSucceeded = true;
                        report.CutMessage = "Corte OK";
                    }
                    else
                    {
                        report.CutMessage = "Texto OK; corte RAW no disponible (depende del driver).";
                    }
                }
                else
                {
                    report.CutMessage = "Corte desactivado.";
                }
            }
            catch (Exception ex)
            {
                report.GdiMessage = DescribePrintFailure(ex);
            }
        }

        return report;
    }

    /// <summary>
    /// These are the same three bytes (0x1D, 0x56, 0x00) that StripPaperCut looks for at the end of
    /// a payload and that the test payload ends with.
    /// </summary>
    public static readonly byte[] PaperCutCommand = [29, 86, 0];

    /// <summary>
    /// Returns a new array, removing any trailing cut first so the result never ends with two cuts;
    /// e.g. a 10-byte payload ending in the cut becomes 7 bytes without the cut, or 10 bytes again
    /// with it.
    /// </summary>
    public static byte[] ApplyPaperCut(ReadOnlySpan<byte> payload, bool cortarPapel)
    {
        var stripped = StripPaperCut(payload);
        if (!cortarPapel)
            return stripped;

        var withCut = stripped.ToList();
        withCut.AddRange(PaperCutCommand);
        return withCut.ToArray();
    }

    /// <summary>
    /// Any failure, including a missing printer or a driver that refuses RAW, is caught and
    /// reported as false.
    /// </summary>
    public static bool TryPaperCut(string printerName)
    {
        try
        {
            RawPrint(printerName, PaperCutCommand, "Telterel corte");
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only a cut in the last three bytes is removed; a cut sequence elsewhere in the payload is
    /// kept.
    /// </summary>
    private static byte[] StripPaperCut(ReadOnlySpan<byte> payload)
    {
        if (payload.Length >= 3 &&
            payload[^3] == 0x1D &&
            payload[^2] == 0x56 &&
            payload[^1] == 0x00)
        {
            return payload[..^3].ToArray();
        }

        return payload.ToArray();
    }

    /// <summary>
    /// Envía bytes crudos ESC/POS directo a la cola de impresora (sin driver genérico de texto).
    /// </summary>
    public static void RawPrint(string printerName, ReadOnlySpan<byte> payload, string documentName)
    {
        // Checked before any spooler call, so an empty name surfaces as InvalidOperationException
        // rather than as a Win32 error.
        if (string.IsNullOrWhiteSpace(printerName))
            throw new InvalidOperationException("Nombre de cola de impresora vacío.");

        if (!RawPrinterNative.OpenPrinter(printerName.Trim(), out var printerHandle, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"No se pudo abrir la impresora «{printerName}».");

        try
        {
            // The RAW data type makes the spooler pass the bytes to the printer without driver
            // rendering.
            var doc = new RawPrinterNative.DocInfo
            {
                DocName = documentName,
                DataType = "RAW"
            };

            // Each Start call is paired with its End call in a finally block, nested in the same
            // order, so a failure at any later step still ends the page, ends the document and
            // closes the handle.
            if (!RawPrinterNative.StartDocPrinter(printerHandle, 1, ref doc))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "StartDocPrinter falló.");

            try
            {
                if (!RawPrinterNative.StartPagePrinter(printerHandle))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "StartPagePrinter falló.");

                try
                {
                    // A partial write, e.g. 40 of 48 bytes, throws as well, so this method never
                    // returns normally after sending only part of the payload.
                    if (!RawPrinterNative.WritePrinter(printerHandle, payload, out var written) ||
                        written != payload.Length)
                    {
                        throw new Win32Exception(
                            Marshal.GetLastWin32Error(),
                            "WritePrinter falló o escribió bytes incompletos.");
                    }
                }
                finally
                {
                    RawPrinterNative.EndPagePrinter(printerHandle);
                }
            }
            finally
            {
                RawPrinterNative.EndDocPrinter(printerHandle);
            }
        }
        finally
        {
            RawPrinterNative.ClosePrinter(printerHandle);
        }
    }

    /// <summary>
    /// Imprime texto por GDI (para cajas sin RAW / impresoras comunes).
    /// </summary>
    public static void GdiPrint(string printerName, string text, string documentName, int paperWidthMm = 58)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            throw new InvalidOperationException("Nombre de cola de impresora vacío.");

        // StandardPrintController prints without the progress dialog that the default print
        // controller shows.
        using var doc = new PrintDocument
        {
            DocumentName = documentName,
            PrintController = new StandardPrintController()
        };

        doc.PrinterSettings.PrinterName = printerName.Trim();
        if (!doc.PrinterSettings.IsValid)
            throw new InvalidOperationException($"La impresora «{printerName}» no existe o no está disponible.");

        // PaperSize takes hundredths of an inch: 58 mm gives round(228.35) = 228, 80 mm gives 315,
        // and any width under about 45.7 mm is raised to 180; text that does not fit in the fixed
        // 2200 height continues on a new page.
        var pageWidth = Math.Max(180, (int)Math.Round(paperWidthMm / 25.4 * 100.0));
        doc.DefaultPageSettings.Margins = new Margins(8, 8, 8, 8);
        doc.DefaultPageSettings.PaperSize = new PaperSize("Telterel", pageWidth, 2200);

        // CRLF and lone CR become LF before splitting, so every line-ending style yields the same
        // lines.
        var normalized = NormalizeLineEndings(text);
        var lines = normalized.Split('\n');
        // The PrintPage handler captures this counter and keeps it across its calls, so each new
        // page resumes at the first line not yet drawn.
        var lineIndex = 0;

        using var font = new Font("Consolas", 8.5f, FontStyle.Regular, GraphicsUnit.Point);

        doc.PrintPage += (_, args) =>
        {
            if (args.Graphics is null)
                throw new InvalidOperationException("No se pudo obtener el contexto gráfico de impresión.");

            var y = args.MarginBounds.Top;
            // Line height is the font height in this graphics context, rounded up, plus two units
            // of spacing.
            var lineHeight = (int)Math.Ceiling(font.GetHeight(args.Graphics)) + 2;
            var bottom = args.MarginBounds.Bottom;

            // Draws lines while a whole line still fits above the bottom margin; the rest goes to
            // the next page through HasMorePages.
            while (lineIndex < lines.Length && y + lineHeight <= bottom)
            {
                args.Graphics.DrawString(lines[lineIndex], font, Brushes.Black, args.MarginBounds.Left, y);
                y += lineHeight;
                lineIndex++;
            }

            args.HasMorePages = lineIndex < lines.Length;
        };

        doc.Print();
    }

    /// <summary>
    /// Keeps printable ASCII plus CR and LF, drops other control bytes and non-ASCII bytes, and
    /// skips ESC/POS commands; e.g. ESC @, then "OK\n", then GS V 0 yields "OK\n".
    /// </summary>
    public static string ExtractPrintableText(ReadOnlySpan<byte> payload)
    {
        var sb = new StringBuilder(payload.Length);
        for (var i = 0; i < payload.Length; i++)
        {
            var b = payload[i];
            if (b is 0x1B or 0x1D)
            {
                // SkipEscPosCommand returns the number of bytes to skip after the prefix, and the
                // loop's own increment then moves past the last of them; for ESC a n it returns 2,
                // so i lands past n.
                i += SkipEscPosCommand(b, payload, i);
                continue;
            }

            if (b is 10 or 13)
            {
                sb.Append((char)b);
                continue;
            }

            if (b < 32 || b > 126)
                continue;

            sb.Append((char)b);
        }

        return NormalizeLineEndings(sb.ToString());
    }

    /// <summary>
    /// Starts with the ESC @ reset and ends with the GS V cut; the date line uses local time, so
    /// the text changes from run to run.
    /// </summary>
    private static List<byte> BuildRawTestPayload()
    {
        var payload = new List<byte>();
        payload.AddRange(new byte[] { 0x1B, 0x40 });
        payload.AddRange(Encoding.ASCII.GetBytes("TELTEREL\n"));
        payload.AddRange(Encoding.ASCII.GetBytes("Prueba de impresion\n"));
        payload.AddRange(Encoding.ASCII.GetBytes($"{DateTime.Now:dd/MM/yyyy HH:mm}\n"));
        payload.AddRange(Encoding.ASCII.GetBytes("--------------------------------\n"));
        payload.AddRange(Encoding.ASCII.GetBytes("OK!\n\n\n"));
        payload.AddRange(PaperCutCommand);
        return payload;
    }

    private static string NormalizeLineEndings(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n');

    // ESC @, ESC a, ESC !, GS V y otros comandos de 2 bytes típicos de ESC/POS
    private static int SkipEscPosCommand(byte commandPrefix, ReadOnlySpan<byte> payload, int index)
    {
        // When the prefix is the final byte, nothing follows it, so 0 is returned and only the
        // prefix is dropped.
        if (index + 1 >= payload.Length)
            return 0;

        var next = payload[index + 1];
        // Any other byte after the prefix is treated as a two-byte command, so exactly one byte
        // after the prefix is skipped.
        return commandPrefix switch
        {
            0x1B when next is 0x40 => 1, // ESC @
            0x1B when next is 0x61 => 2, // ESC a n
            0x1B when next is 0x21 => 2, // ESC ! n
            0x1D when next is 0x56 => 2, // GS V n (corte)
            _ => 1
        };
    }

    /// <summary>
    /// Never throws: a missing printer and a failed WMI query both return a snapshot with Exists
    /// false and a Summary that explains why.
    /// </summary>
    public static PrinterStatusSnapshot ProbePrinter(string printerName)
    {
        var snapshot = new PrinterStatusSnapshot();

        try
        {
            // The name is embedded in a WQL string literal after its backslashes and single quotes
            // are escaped with a backslash.
            var query = $"SELECT Name, PrinterStatus, WorkOffline, DetectedErrorState, ExtendedPrinterStatus, Status FROM Win32_Printer WHERE Name = '{printerName.Replace("\\", "\\\\").Replace("'", "\\'")}'";
            using var searcher = new ManagementObjectSearcher(query);
            using var results = searcher.Get();
            // Only the first match is read.
            var obj = results.Cast<ManagementObject>().FirstOrDefault();
            if (obj is null)
            {
                snapshot.Exists = false;
                snapshot.Summary = "No figura en Win32_Printer.";
                return snapshot;
            }

            snapshot.Exists = true;
            // A missing or null property reads as false or null instead of throwing, because each
            // as cast falls back to null.
            snapshot.IsOffline = obj["WorkOffline"] as bool? == true;
            snapshot.PrinterStatus = obj["PrinterStatus"] as ushort?;
            snapshot.DetectedErrorState = obj["DetectedErrorState"] as ushort?;
            snapshot.ExtendedStatus = obj["ExtendedPrinterStatus"] as ushort?;
            snapshot.Status = obj["Status"]?.ToString();
            snapshot.Summary = BuildStatusSummary(snapshot);
        }
        catch (Exception ex)
        {
            snapshot.Summary = $"No se pudo consultar Win32_Printer ({ex.GetType().Name}).";
        }

        return snapshot;
    }

    /// <summary>
    /// Checks run in order, so error code 1801 takes precedence over message matching; the
    /// StartDocPrinter case relies on the message text that RawPrint puts into its Win32Exception.
    /// </summary>
    public static string DescribePrintFailure(Exception exception)
    {
        if (exception is Win32Exception w32 && w32.NativeErrorCode == 1801)
            return "La impresora no existe en Windows.";

        if (exception.Message.Contains("StartDocPrinter", StringComparison.OrdinalIgnoreCase))
            return "El driver no aceptó RAW (StartDocPrinter falló).";

        if (exception.Message.Contains("paper", StringComparison.OrdinalIgnoreCase) ||
            exception.Message.Contains("papel", StringComparison.OrdinalIgnoreCase))
            return "La impresora reporta falta de papel.";

        return exception.Message;
    }

    /// <summary>
    /// The first matching condition wins: missing, then offline, then a DetectedErrorState of 4,
    /// then a PrinterStatus of 4 through 7 echoed as a number; anything else, including unknown
    /// values, reads as online.
    /// </summary>
    private static string BuildStatusSummary(PrinterStatusSnapshot snapshot)
    {
        if (!snapshot.Exists)
            return "No existe.";
        if (snapshot.IsOffline)
            return "Offline.";
        if (snapshot.DetectedErrorState == 4)
            return "Sin papel.";
        if (snapshot.PrinterStatus is 4 or 5 or 6 or 7)
            return $"Estado {snapshot.PrinterStatus}.";
        return "Online.";
    }
}
