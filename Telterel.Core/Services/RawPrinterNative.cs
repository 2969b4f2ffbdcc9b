/*
 * Declares the winspool spooler functions used to enumerate printers and send raw print jobs,
 * along with the structures they exchange. Functions that take strings use the Unicode character
 * set, so they bind to the wide-character entry points, and SetLastError lets callers read the
 * failure code with Marshal.GetLastWin32Error right after a false return.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Telterel.Core.Services;

[SupportedOSPlatform("windows")]
internal static class RawPrinterNative
{
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool EnumPrinters(
        uint flags,
        string? name,
        uint level,
        IntPtr printerEnum,
        uint cbBuf,
        out uint pcbNeeded,
        out uint pcReturned);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool OpenPrinter(
        string printerName,
        out IntPtr printerHandle,
        IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool StartDocPrinter(
        IntPtr printerHandle,
        int level,
        ref DocInfo documentInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool StartPagePrinter(IntPtr printerHandle);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool WritePrinter(
        IntPtr printerHandle,
        byte[] data,
        int count,
        out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool EndPagePrinter(IntPtr printerHandle);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool EndDocPrinter(IntPtr printerHandle);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool ClosePrinter(IntPtr printerHandle);

    /// <summary>
    /// Copies the span into a new array because the native declaration takes byte[]; count is the
    /// copy's length, so callers can compare written against the payload length.
    /// </summary>
    internal static bool WritePrinter(IntPtr printerHandle, ReadOnlySpan<byte> data, out int written)
    {
        var copy = data.ToArray();
        return WritePrinter(printerHandle, copy, copy.Length, out written);
    }

    /// <summary>
    /// Field order and LPWStr marshalling must match the native level 1 document record that
    /// StartDocPrinter receives.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string DocName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? OutputFile;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string DataType;

        public DocInfo()
        {
            OutputFile = null;
            DocName = string.Empty;
            DataType = string.Empty;
        }
    }

    /// <summary>
    /// Mirrors the level 4 record requested by EnumPrinters; ListInstalledPrinters uses its
    /// marshalled size as the stride between records, so fields must not be added or reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct PrinterInfo4
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? pPrinterName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? pServerName;
        public uint Attributes;
    }
}
