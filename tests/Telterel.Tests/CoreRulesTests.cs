/*
 * The pure rules the jobs rest on: ticket labels, sync stamps, the legacy price decisions, the
 * rollback text shapes, the receipt builder, the raw printer payload helpers and the printer mode
 * names.
 */
using System.Globalization;
using System.Text;
using Telterel.Core.Domain;
using Telterel.Core.Services;
using Telterel.Core.Sync;
using Telterel.Shared.Dtos;

namespace Telterel.Tests;

#pragma warning disable CA1416 // the payload helpers of WindowsRawPrinter are plain byte work
/// <summary>
/// These tests call only static rules and builders; no database or printer is involved.
/// </summary>
public class CoreRulesTests
{
    [Fact]
    public void TicketEtiqueta_FormatsNumbersAndParsesTillAndLegacyLabels()
    {
        // Till tickets are labelled C{caja}-{seq}, and caja 0 gives the bare number. For display,
        // caja 3 and sequence 12 give 3,000,012 while caja 0 keeps 4573.
        Assert.Equal("C3-12", TicketEtiqueta.Formatear(3, 12));
        Assert.Equal("4573", TicketEtiqueta.Formatear(0, 4573));
        Assert.Equal(3_000_012, TicketEtiqueta.NumeroDisplay(3, 12));
        Assert.Equal(4573, TicketEtiqueta.NumeroDisplay(0, 4573));

        // Surrounding spaces are ignored, and a bare number reads as caja 0. A label with no till
        // number, or an empty one, fails.
        Assert.True(TicketEtiqueta.TryParse(" C3-12 ", out var caja, out var seq));
        Assert.Equal((3, 12L), (caja, seq));
        Assert.True(TicketEtiqueta.TryParse("4573", out caja, out seq));
        Assert.Equal((0, 4573L), (caja, seq));
        Assert.False(TicketEtiqueta.TryParse("C-5", out _, out _));
        Assert.False(TicketEtiqueta.TryParse("", out _, out _));
    }

    [Fact]
    public void TelterelUtcTimestamp_StoresSevenDigitsAndComparesInstantsNotText()
    {
        // A +01:00 instant is stored as UTC with seven fraction digits and a Z.
        var text = TelterelUtcTimestamp.ToStorageString(new DateTimeOffset(2026, 1, 2, 10, 30, 0, TimeSpan.FromHours(1)));
        Assert.Equal("2026-01-02T09:30:00.0000000Z", text);
        // Compare works on instants, so the +01:00 text equals its stored UTC form. Unreadable
        // text sorts before any valid stamp.
        Assert.Equal(0, TelterelUtcTimestamp.Compare("2026-01-02T10:30:00+01:00", text));
        Assert.True(TelterelUtcTimestamp.Compare("2026-01-02T09:30:01Z", text) > 0);
        Assert.True(TelterelUtcTimestamp.Compare("x", text) < 0);
        // A missing local stamp lets the remote article apply. An equal stamp does not.
        Assert.True(ReplicacionArticuloLww.DebeAplicar(null, text));
        Assert.False(ReplicacionArticuloLww.DebeAplicar(text, text));
    }

    [Fact]
    public void LegacyImport_SkipsUnchangedAppliesMovedPriceAndFlagsLocalEdits()
    {
        // The legacy price moves from 10 to 12 with a new hash. The stored row belongs to caja 0
        // and was last touched before ultimoImport.
        var incoming = new LegacyArticuloIncoming(7, "779", "Yerba", 12, "M", "F", "P", "h2");
        var existente = new LegacyArticuloExistente(5, 7, "Yerba", 10, 10, 0, "2026-01-01T00:00:00.0000000Z", "h1");
        const string ultimoImport = "2026-01-02T00:00:00.0000000Z";
        const string ahora = "2026-01-03T00:00:00.0000000Z";

        // The same hash and the same price leave the row untouched.
        var igual = LegacyArticuloImportLogic.EvaluarActualizacion(existente with { HashSync = "h2" }, incoming with { Pvp = 10 }, ultimoImport, ahora);
        Assert.False(igual.DebeActualizar);

        // With no local edit, 12 becomes both the price and the last legacy price, and the row
        // returns to caja 0.
        var aplicar = LegacyArticuloImportLogic.EvaluarActualizacion(existente, incoming, ultimoImport, ahora);
        Assert.Equal((true, ImportPrecioResolucion.Aplicar, 12d, 12d, 0), (aplicar.DebeActualizar, aplicar.ResolucionPrecio, aplicar.PvpFinal, aplicar.PvpLegacyUltimoFinal, aplicar.OrigenCajaIdFinal));

        // Caja 2 edited the row after ultimoImport. The local 10 stays, the legacy 12 is recorded,
        // and a conflict is reported for id 5, cint 7.
        var editado = existente with { OrigenCajaId = 2, ActualizadoEn = "2026-01-02T12:00:00.0000000Z" };
        var conflicto = LegacyArticuloImportLogic.EvaluarActualizacion(editado, incoming, ultimoImport, ahora);
        Assert.Equal(ImportPrecioResolucion.Conflicto, conflicto.ResolucionPrecio);
        Assert.Equal((10d, 12d), (conflicto.PvpFinal, conflicto.PvpLegacyUltimoFinal));
        Assert.Equal(new PrecioImportConflictoDto(5, 7, "Yerba", 10, 12), conflicto.Conflicto);

        // The same legacy price with a new hash rewrites the row but keeps the local price.
        var noTocar = LegacyArticuloImportLogic.EvaluarActualizacion(editado with { Pvp = 11 }, incoming with { Pvp = 10 }, ultimoImport, ahora);
        Assert.Equal((true, ImportPrecioResolucion.NoTocar, 11d), (noTocar.DebeActualizar, noTocar.ResolucionPrecio, noTocar.PvpFinal));

        // An edit older than the last import is not a local edit. With no previous import, any
        // edit by a till counts.
        Assert.False(LegacyImportPrecioResolver.FueEditadoEnTelterelDesdeUltimoImport(2, "2026-01-01T00:00:00Z", ultimoImport));
        Assert.True(LegacyImportPrecioResolver.FueEditadoEnTelterelDesdeUltimoImport(2, "2026-01-01T00:00:00Z", null));
    }

    [Fact]
    public void LegacyRollbackMapping_NextNumberLocalTimeAndQuantityText()
    {
        // Both cases match one more than the larger argument: 125 gives 126, and 120 gives 121.
        Assert.Equal(126, LegacyRollbackMapping.ComputeFirstTicketNumero(120, 125));
        Assert.Equal(121, LegacyRollbackMapping.ComputeFirstTicketNumero(120, 3));
        var utc = new DateTime(2026, 3, 4, 10, 30, 0, DateTimeKind.Utc);
        // The expected values come from ToLocalTime, so the test holds in any time zone.
        var (fecha, hora) = LegacyRollbackMapping.SplitFechaHora("2026-03-04T10:30:00Z");
        Assert.Equal(utc.ToLocalTime().Date, fecha);
        Assert.Equal(utc.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture), hora);
        // A negative quantity keeps its sign in the legacy text.
        Assert.Equal("-3", LegacyRollbackMapping.FormatCantidadLegacy(-3));
    }

    [Fact]
    public void EscPosTicketBuilder_TextAndBytesFollowThePrintOptions()
    {
        // The second line has no id, code or description and prints as "Venta libre". The total is
        // 2 × 1.5 + 1 × 3 = 6.
        var lineas = new[] { new TicketLineaCrearDto(1, "1", "Pan", 2, 1.5), new TicketLineaCrearDto(null, null!, null!, 1, 3) };
        var builder = new EscPosTicketBuilder();
        var total = TicketCalculadora.TotalTicket(lineas);
        Assert.Equal(6, total);

        var texto = builder.BuildText("C1-1", lineas, total);
        // The expected 1.5 is formatted with the current culture, matching whatever the builder
        // writes on this machine.
        Assert.Equal($"VENTAS CONTADO\nTICKET #C1-1\nPan 2 x {1.5:0.##}\nVenta libre 1 x 3\nTOTAL 6\n", texto);

        // The header is trimmed and its empty line dropped, and it replaces the default title.
        // With CortarPapel false, the bytes end right after the footer.
        var opciones = new TicketPrintOptions([" Kiosco ", ""], ["Gracias"], CortarPapel: false);
        var bytes = builder.Build("C1-1", lineas, total, opciones);
        // After a two-byte prefix, the payload is the ASCII form of the same text with the same
        // options.
        Assert.Equal(new byte[] { 0x1B, 0x40 }, bytes[..2]);
        Assert.Equal(builder.BuildText("C1-1", lineas, total, opciones), Encoding.ASCII.GetString(bytes[2..]));
        Assert.StartsWith("Kiosco\nTICKET", Encoding.ASCII.GetString(bytes[2..]));
        Assert.EndsWith("Gracias\n", Encoding.ASCII.GetString(bytes));
        // With default options, the payload ends with the three-byte PaperCutCommand.
        Assert.Equal(WindowsRawPrinter.PaperCutCommand, builder.Build("C1-1", lineas, total)[^3..]);
    }

    [Fact]
    public void WindowsRawPrinter_PaperCutIsNeverDoubledAndTextDropsEscPos()
    {
        // The sample already ends with the cut. Asking for it keeps one copy, and refusing it
        // strips it.
        byte[] conCorte = [0x1B, 0x40, (byte)'O', (byte)'K', 10, 0x1D, 0x56, 0x00];
        Assert.Equal(conCorte, WindowsRawPrinter.ApplyPaperCut(conCorte, true));
        Assert.Equal(conCorte[..^3], WindowsRawPrinter.ApplyPaperCut(conCorte, false));
        // Asking for a cut on uncut bytes appends it once.
        Assert.Equal([.. conCorte[..^3], 0x1D, 0x56, 0x00], WindowsRawPrinter.ApplyPaperCut(conCorte[..^3], true));

        // In the second case, the escape and its argument, the non-ASCII byte and the trailing
        // escape all vanish. CR LF and a lone CR each become one newline.
        Assert.Equal("OK\n", WindowsRawPrinter.ExtractPrintableText(conCorte));
        Assert.Equal("A\nB\n", WindowsRawPrinter.ExtractPrintableText([0x1B, 0x61, 1, (byte)'A', 13, 10, 0xC3, (byte)'B', 13, 0x1B]));
    }

    [Fact]
    public void PrinterSelfTestReport_RecommendsTheModeThatPrinted()
    {
        // A report where only the driver path printed ends by recommending that mode.
        Assert.EndsWith("Elegí «Impresora común / por driver».", new PrinterSelfTestReport { GdiSucceeded = true }.ToSummaryText());
        Assert.Contains("Térmica OK", new PrinterSelfTestReport { RawSucceeded = true }.ToSummaryText());
    }

    [Fact]
    public void TelterelPrinterModeParser_ReadsNamesInAnyCaseElseFake()
    {
        // Names are trimmed and read in any case. Null and unknown names give Fake, and so does
        // "7": it parses as a number but is not a defined value.
        Assert.Equal(TelterelPrinterMode.Raw, TelterelPrinterModeParser.Parse("raw"));
        Assert.Equal(TelterelPrinterMode.Gdi, TelterelPrinterModeParser.Parse(" GDI "));
        Assert.Equal(TelterelPrinterMode.Auto, TelterelPrinterModeParser.Parse("Auto"));
        Assert.Equal(TelterelPrinterMode.Fake, TelterelPrinterModeParser.Parse(null));
        Assert.Equal(TelterelPrinterMode.Fake, TelterelPrinterModeParser.Parse("Termica"));
        Assert.Equal(TelterelPrinterMode.Fake, TelterelPrinterModeParser.Parse("7"));
    }
}
