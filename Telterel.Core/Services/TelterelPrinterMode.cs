/*
 * Printer modes numbered zero to three, where Fake is the default.
 */
namespace Telterel.Core.Services;

public enum TelterelPrinterMode
{
    Fake = 0,
    Auto = 1,
    Raw = 2,
    Gdi = 3
}
