/*
 * Prints a queued ticket using settings that are read fresh for every job, so a configuration
 * change applies to the next ticket without a restart. The mode chooses between the fake printer,
 * a raw byte send, a text (GDI) print, or raw with a text fallback. Real modes need Windows and a
 * queue name. Raw mode sends the job's bytes, while text mode prefers the job's text payload and
 * otherwise pulls printable text out of the bytes.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace Telterel.Core.Services;

/// <summary>
/// Impresora de producción: lee de la configuración el modo, nombre de cola, ancho de papel y
/// corte automático antes de cada ticket. Si el modo no es real, delega en
/// <see cref="FakePrinter"/>.
/// </summary>
public sealed class ConfigurablePrinter : IPrinter
{
    private readonly TelterelOperations operations;
    private readonly FakePrinter fakePrinter;
    private readonly ILogger<ConfigurablePrinter> logger;

    public ConfigurablePrinter(
        TelterelOperations operations,
        FakePrinter fakePrinter,
        ILogger<ConfigurablePrinter> logger)
    {
        this.operations = operations;
        this.fakePrinter = fakePrinter;
        this.logger = logger;
    }

    public async Task PrintAsync(PrintJob job, CancellationToken cancellationToken)
    {
        var modo = TelterelPrinterModeParser.Parse(await operations.GetConfigAsync("impresora.modo", cancellationToken));
        var nombre = await operations.GetConfigAsync("impresora.nombre", cancellationToken);
        var anchoMmRaw = await operations.GetConfigAsync("impresora.ancho_mm", cancellationToken);
        var cortarRaw = await operations.GetConfigAsync("impresora.cortar_papel", cancellationToken);

        // Width only affects text mode. A missing or unparsable value, or one under 40, falls back
        // to 58, so "35" gives 58 and "80" stays 80.
        var ancho = int.TryParse(anchoMmRaw, out var parsedAncho) && parsedAncho >= 40 ? parsedAncho : 58;
        // Cutting is on by default. Only the word false, in any letter case, turns it off, so
        // null, empty or "no" still cut.
        var cortarPapel = !string.Equals(cortarRaw, "false", StringComparison.OrdinalIgnoreCase);

        // Fake mode returns before the platform and queue-name checks, so it works on any OS and
        // without a queue name.
        if (modo == TelterelPrinterMode.Fake)
        {
            await fakePrinter.PrintAsync(job, cancellationToken);
            return;
        }

        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Impresora real solo disponible en Windows.");
        }

        if (string.IsNullOrWhiteSpace(nombre))
        {
            throw new InvalidOperationException("Modo impresora real activo pero falta el nombre de cola en Configuración.");
        }

        var printerName = nombre.Trim();
        switch (modo)
        {
            case TelterelPrinterMode.Raw:
                PrintRaw(job, printerName, cortarPapel);
                logger.LogInformation("Impreso ticket {QueueId} en RAW sobre {PrinterName}", job.QueueId, printerName);
                return;

            case TelterelPrinterMode.Gdi:
                PrintGdi(job, printerName, ancho, cortarPapel);
                logger.LogInformation("Impreso ticket {QueueId} en modo texto sobre {PrinterName}", job.QueueId, printerName);
                return;

            // Any exception from the raw send triggers one text attempt on the same queue, not
            // only a driver error. If that attempt also throws, the exception leaves this method
            // and the raw failure remains only in the warning log.
            case TelterelPrinterMode.Auto:
                try
                {
                    PrintRaw(job, printerName, cortarPapel);
                    logger.LogInformation("Impreso ticket {QueueId} en RAW sobre {PrinterName}", job.QueueId, printerName);
                    return;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "RAW falló para ticket {QueueId}; se intenta texto sobre {PrinterName}", job.QueueId, printerName);
                    PrintGdi(job, printerName, ancho, cortarPapel);
                    logger.LogInformation("Impreso ticket {QueueId} en modo texto sobre {PrinterName}", job.QueueId, printerName);
                    return;
                }

            // Mode values outside the listed cases go to the fake printer instead of failing.
            default:
                await fakePrinter.PrintAsync(job, cancellationToken);
                return;
        }
    }

    [SupportedOSPlatform("windows")]
    private static void PrintRaw(PrintJob job, string printerName, bool cortarPapel)
    {
        var payload = WindowsRawPrinter.ApplyPaperCut(job.Payload, cortarPapel);
        WindowsRawPrinter.RawPrint(printerName, payload, $"Telterel ticket {job.QueueId}");
    }

    [SupportedOSPlatform("windows")]
    private static void PrintGdi(PrintJob job, string printerName, int paperWidthMm, bool cortarPapel)
    {
        var text = !string.IsNullOrWhiteSpace(job.TextPayload)
            ? job.TextPayload!
            : WindowsRawPrinter.ExtractPrintableText(job.Payload);
        // If both text sources are empty or whitespace, the job fails here; in auto mode this
        // means both paths have failed.
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidOperationException("No hay texto imprimible para usar en modo Texto.");
        }

        WindowsRawPrinter.GdiPrint(printerName, text, $"Telterel ticket {job.QueueId}", paperWidthMm);
        // In text mode the cut is a separate request to the queue after the page is sent, and it
        // is tried only when cutting is enabled.
        if (cortarPapel)
        {
            WindowsRawPrinter.TryPaperCut(printerName);
        }
    }
}
