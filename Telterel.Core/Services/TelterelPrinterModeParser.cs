/*
 * Reads the stored impresora.modo text as a TelterelPrinterMode by its name in any letter case;
 * a missing or unknown value means the simulated printer.
 */
namespace Telterel.Core.Services;

public static class TelterelPrinterModeParser
{
    public static TelterelPrinterMode Parse(string? value) =>
        Enum.TryParse<TelterelPrinterMode>(value?.Trim(), ignoreCase: true, out var mode)
        && Enum.IsDefined(mode)
            ? mode
            : TelterelPrinterMode.Fake;
}
