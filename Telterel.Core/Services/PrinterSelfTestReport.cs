/*
 * Holds the outcome of one printer self-test and turns it into a numbered report for the operator.
 * Identity and status are fixed at creation, while the RAW, driver and cut results are filled in
 * as each attempt finishes, so an unset message reads as not tested.
 */
using System.Runtime.Versioning;

namespace Telterel.Core.Services;

[SupportedOSPlatform("windows")]
public sealed class PrinterSelfTestReport
{
    public string PrinterName { get; init; } = string.Empty;
    public bool ExistsInList { get; init; }
    public PrinterStatusSnapshot Status { get; init; } = new();
    public bool RawSucceeded { get; set; }
    public string? RawMessage { get; set; }
    public bool GdiSucceeded { get; set; }
    public string? GdiMessage { get; set; }
    public bool CutSucceeded { get; set; }
    public string? CutMessage { get; set; }
    /// <summary>
    /// The test counts as passed if either path printed; the cut result has no effect on it.
    /// </summary>
    public bool Succeeded => RawSucceeded || GdiSucceeded;

    public string ToSummaryText()
    {
        // Step 5 shows the cut as included in RAW when no separate cut message exists but the RAW
        // print worked, as happens in thermal-only mode.
        var lines = new List<string>
        {
            $"1. Existe en la lista: {(ExistsInList ? "sí" : "no (se probará igual si escribiste el nombre a mano)")}",
            $"2. Estado spooler: {Status.Summary}",
            $"3. Probar térmica/RAW: {RawMessage ?? "no probado"}",
            $"4. Probar texto/driver: {GdiMessage ?? "no probado"}",
            $"5. Corte de papel: {CutMessage ?? (RawSucceeded ? "incluido en RAW" : "no probado")}"
        };

        // Both paths printing offers either mode; RAW alone recommends thermal and the driver alone
        // the driver mode.
        if (GdiSucceeded && RawSucceeded)
        {
            lines.Add("Resumen: Conexión OK. Usá «Impresora común / por driver» o «Térmica de tickets».");
        }
        else if (RawSucceeded)
        {
            lines.Add("Resumen: Térmica OK. «Térmica de tickets (recomendado)» es la mejor opción.");
        }
        else if (GdiSucceeded)
        {
            lines.Add("Resumen: Texto OK. Elegí «Impresora común / por driver».");
        }
        else
        {
            lines.Add("Resumen: ninguna prueba logró imprimir.");
        }

        return string.Join(Environment.NewLine, lines);
    }
}

[SupportedOSPlatform("windows")]
public sealed class PrinterStatusSnapshot
{
    public bool Exists { get; set; }
    public bool IsOffline { get; set; }
    public ushort? PrinterStatus { get; set; }
    public ushort? DetectedErrorState { get; set; }
    public ushort? ExtendedStatus { get; set; }
    public string? Status { get; set; }
    public string Summary { get; set; } = "Sin datos.";
}
