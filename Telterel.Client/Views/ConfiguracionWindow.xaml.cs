/*
 * Loads the till's key/value settings from the local store into the form, validates them and
 * writes them back, then reapplies replication settings and, for the consolidator role, starts the
 * server. Every service comes from App.AppHost. LoadAsync has to run first: it records the
 * starting till number that the save compares against. The printer handlers list installed
 * printers and run a test print from the current, unsaved form values. The network handlers fill
 * or probe the host, force a sync and rebuild one diagnostic text.
 */
using Telterel.Client.Services;
using Telterel.Core.Services;
using Telterel.Replication;
using Telterel.Shared.Dtos;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Telterel.Client.Views;

public partial class ConfiguracionWindow : Window
{
    /// <summary>
    /// Supplies the config dictionary and the running CajaId. It is used for loading, saving,
    /// diagnostics and naming backups.
    /// </summary>
    private readonly TelterelLocalService store;
    private readonly LocalBackupService backupService;
    /// <summary>
    /// Holds store.CajaId as it was when the form loaded. It stays 0 until LoadAsync runs, and the
    /// save compares the typed number against it.
    /// </summary>
    private int cajaIdOriginal;

    public ConfiguracionWindow()
    {
        store = App.AppHost.Services.GetRequiredService<TelterelLocalService>();
        backupService = App.AppHost.Services.GetRequiredService<LocalBackupService>();
        InitializeComponent();
        // Diagnostics run after the config is loaded. Passing false means a secondary till makes
        // no HTTP calls when the window opens, but a consolidator still checks its own local
        // server.
        Loaded += async (_, _) =>
        {
            await LoadAsync();
            await ActualizarDiagnosticoAsync(includeRemoteChecks: false);
        };
    }

    private async Task LoadAsync()
    {
        var cfg = await store.GetAllConfigAsync();
        // Comes from store.CajaId rather than the "caja.id" entry, so the change warning compares
        // against the id actually in use.
        cajaIdOriginal = store.CajaId;

        CajaIdInput.Text = Get(cfg, "caja.id", store.CajaId.ToString());
        CajaNombreInput.Text = Get(cfg, "caja.nombre", $"Caja {store.CajaId}");

        SeleccionarModoImpresora(Get(cfg, "impresora.modo", "Fake"));
        CargarImpresoras(Get(cfg, "impresora.nombre", string.Empty));
        ImpresoraAnchoInput.Text = Get(cfg, "impresora.ancho_mm", "58");
        // The box is unchecked only when the value is exactly "false", ignoring case. "0" or "no"
        // still leave paper cutting on.
        ImpresoraCortarPapelCheck.IsChecked = !string.Equals(Get(cfg, "impresora.cortar_papel", "true"), "false", StringComparison.OrdinalIgnoreCase);
        TicketEncabezadoInput.Text = Get(cfg, "ticket.encabezado", "VENTAS CONTADO");
        TicketPieInput.Text = Get(cfg, "ticket.pie", string.Empty);

        // This flag defaults the other way: only "true", ignoring case, makes the till the
        // consolidator.
        EsConsolidadorCheck.IsChecked = string.Equals(Get(cfg, "caja.es_consolidador", "false"), "true", StringComparison.OrdinalIgnoreCase);
        ConsolidadorHostInput.Text = Get(cfg, "red.consolidador_host", "http://localhost:7071");
        ConsolidadorPuertoInput.Text = Get(cfg, "red.consolidador_puerto", "7071");

        UltimoBackupText.Text = FormatBackupInfo(backupService.GetLatestBackup());
    }

    private async void Guardar_Click(object sender, RoutedEventArgs e)
    {
        // Accepts 1, 2 or 3 only; "4", "0" or "abc" stop the save.
        if (!int.TryParse(CajaIdInput.Text.Trim(), out var cajaId) || cajaId < 1 || cajaId > 3)
        {
            MessageBox.Show("El número de caja debe ser 1, 2 o 3.", "Configuración", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Asks only when the number really changed. Answering No returns before anything is
        // written.
        if (cajaId != cajaIdOriginal &&
            MessageBox.Show($"Cambiar la caja de {cajaIdOriginal} a {cajaId} afecta la numeración de tickets (Cn-…). ¿Continuar?",
                "Configuración", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Width needs only a lower bound of 40 mm: "58" passes, "39" is rejected.
        if (!int.TryParse(ImpresoraAnchoInput.Text.Trim(), out var ancho) || ancho < 40)
        {
            MessageBox.Show("Indique un ancho de papel válido (p. ej. 58).", "Configuración", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // All eleven keys are written on every save, empty strings included. Because Get
            // treats an empty value as missing, clearing the name reloads as "Caja n" next time.
            var values = new Dictionary<string, string>
            {
                ["caja.id"] = cajaId.ToString(),
                ["caja.nombre"] = CajaNombreInput.Text.Trim(),
                ["impresora.modo"] = GetModoImpresoraSeleccionado(),
                ["impresora.nombre"] = (ImpresoraNombreCombo.Text ?? string.Empty).Trim(),
                ["impresora.ancho_mm"] = ancho.ToString(),
                ["impresora.cortar_papel"] = ImpresoraCortarPapelCheck.IsChecked == true ? "true" : "false",
                ["ticket.encabezado"] = TicketEncabezadoInput.Text.Trim(),
                ["ticket.pie"] = TicketPieInput.Text.Trim(),
                ["caja.es_consolidador"] = EsConsolidadorCheck.IsChecked == true ? "true" : "false",
                ["red.consolidador_host"] = ConsolidadorHostInput.Text.Trim(),
                ["red.consolidador_puerto"] = ConsolidadorPuertoInput.Text.Trim()
            };

            // Replication settings are reapplied only after this write has completed.
            await store.SaveConfigAsync(values);

            var ops = App.AppHost.Services.GetRequiredService<TelterelOperations>();
            var opts = App.AppHost.Services.GetRequiredService<CajaReplicationOptions>();
            await ReplicationConfigSync.ApplyFromDbAsync(ops, opts);

            // A missing server executable only triggers a warning. The save still counts as done
            // and the window closes. Unchecking the box does nothing here to a server that is
            // already running.
            if (EsConsolidadorCheck.IsChecked == true)
            {
                var launcher = App.AppHost.Services.GetRequiredService<ConsolidadorServerLauncher>();
                if (launcher.ResolveServerExe() == null)
                {
                    MessageBox.Show(
                        "Marcaste esta caja como servidor (consolidador), pero no encontré Telterel.Server.\n" +
                        "Asegurate de copiar la carpeta completa (debe existir la subcarpeta 'Server').\n" +
                        "Por ahora la caja funciona igual para vender, pero no coordinará a las otras.",
                        "Configuración", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    launcher.StartIfConsolidador();
                }
            }

            // This point is reached only after the save, the replication apply and any launch have
            // all succeeded. Every exception above lands in the catch and keeps the window open.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo guardar: " + ex.Message, "Configuración", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Printers are listed only on Windows, and any listing failure leaves an empty list. A saved
    /// or typed name wins even if it is not installed, since the combo is editable. Otherwise the
    /// first name in list order containing POS, 58, Thermal or Generic is chosen. For example,
    /// ["Microsoft Print to PDF", "POS-58"] picks "POS-58". With no match the box is left empty.
    /// </summary>
    private void CargarImpresoras(string seleccionActual)
    {
        var printers = new List<string>();
        try
        {
            if (OperatingSystem.IsWindows())
            {
                printers = WindowsRawPrinter.ListInstalledPrinters().ToList();
            }
        }
        catch
        {
        }

        ImpresoraNombreCombo.ItemsSource = printers;

        if (!string.IsNullOrWhiteSpace(seleccionActual))
        {
            ImpresoraNombreCombo.Text = seleccionActual;
        }
        else if (printers.Count > 0)
        {
            var preferida = printers.FirstOrDefault(x =>
                x.Contains("POS", StringComparison.OrdinalIgnoreCase) ||
                x.Contains("58", StringComparison.OrdinalIgnoreCase) ||
                x.Contains("Thermal", StringComparison.OrdinalIgnoreCase) ||
                x.Contains("Generic", StringComparison.OrdinalIgnoreCase));
            ImpresoraNombreCombo.Text = preferida ?? string.Empty;
        }
    }

    private void DetectarImpresoras_Click(object sender, RoutedEventArgs e)
    {
        // Passing the current text back keeps the user's choice while the list refreshes.
        var actual = ImpresoraNombreCombo.Text;
        CargarImpresoras(actual);
        var count = (ImpresoraNombreCombo.ItemsSource as IEnumerable<string>)?.Count() ?? 0;
        MessageBox.Show(
            count == 0
                ? "No se detectaron impresoras instaladas en Windows.\nInstalá el driver (Generic / Text Only para las térmicas) y volvé a detectar."
                : $"Se detectaron {count} impresora(s). Elegí la tuya de la lista.",
            "Impresoras", MessageBoxButton.OK, count == 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    private void ProbarImpresora_Click(object sender, RoutedEventArgs e)
    {
        var printerName = (ImpresoraNombreCombo.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(printerName))
        {
            MessageBox.Show("Elegí o escribí primero el nombre de la impresora.", "Probar impresión", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("Solo disponible en Windows.");
            }

            var mode = TelterelPrinterModeParser.Parse(GetModoImpresoraSeleccionado());
            // "Sin impresora" maps to Fake, which would print nothing. The test sends it as Raw so
            // something still reaches the named printer.
            var effective = mode == TelterelPrinterMode.Fake ? TelterelPrinterMode.Raw : mode;
            // Unlike the save, an invalid width here falls back to 58 instead of blocking the
            // test.
            var ancho = int.TryParse(ImpresoraAnchoInput.Text.Trim(), out var a) && a >= 40 ? a : 58;
            var cortar = ImpresoraCortarPapelCheck.IsChecked == true;

            // The call is synchronous on the UI thread, so the window does not respond until the
            // self-test returns.
            var report = WindowsRawPrinter.RunSelfTest(printerName, effective, ancho, cortar);
            MessageBox.Show(
                report.ToSummaryText(),
                "Probar impresión",
                MessageBoxButton.OK,
                report.Succeeded ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo imprimir la prueba en «" + printerName + "»:\n" + ex.Message,
                "Probar impresión", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BuscarServidor_Click(object sender, RoutedEventArgs e)
    {
        var discovery = App.AppHost.Services.GetRequiredService<ConsolidadorDiscovery>();
        // Reads whatever ConsolidadorDiscovery currently reports. The result only fills the Host
        // box, and nothing is stored until Guardar.
        var host = discovery.GetDiscoveredHost();
        if (string.IsNullOrWhiteSpace(host))
        {
            EstadoRedText.Foreground = System.Windows.Media.Brushes.DarkOrange;
            EstadoRedText.Text = "No se encontró ningún servidor en la red todavía. Verificá que la Caja 1 (servidor) esté encendida con Telterel abierto, o escribí la dirección a mano en Host (ej. http://192.168.1.50:7071).";
            return;
        }

        ConsolidadorHostInput.Text = host;
        EstadoRedText.Foreground = System.Windows.Media.Brushes.Green;
        EstadoRedText.Text = $"Servidor encontrado: {host}. Apretá 'Probar conexión' para confirmar y luego Guardar.";
    }

    private async void ProbarServidor_Click(object sender, RoutedEventArgs e)
    {
        var host = (ConsolidadorHostInput.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(host))
        {
            EstadoRedText.Foreground = System.Windows.Media.Brushes.DarkOrange;
            EstadoRedText.Text = "Escribí o buscá primero la dirección del servidor.";
            return;
        }

        EstadoRedText.Foreground = System.Windows.Media.Brushes.Gray;
        EstadoRedText.Text = "Probando…";

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            var resp = await http.GetAsync(host.TrimEnd('/') + "/api/v1/health");
            if (resp.IsSuccessStatusCode)
            {
                EstadoRedText.Foreground = System.Windows.Media.Brushes.Green;
                EstadoRedText.Text = $"✓ Conexión OK con {host}.";
            }
            else
            {
                EstadoRedText.Foreground = System.Windows.Media.Brushes.DarkOrange;
                EstadoRedText.Text = $"Respondió pero con error ({(int)resp.StatusCode}). Revisá la dirección.";
            }
        }
        catch (Exception ex)
        {
            EstadoRedText.Foreground = System.Windows.Media.Brushes.Red;
            EstadoRedText.Text = $"No se pudo conectar a {host}. ¿La Caja 1 está encendida y el firewall permitió Telterel? ({ex.GetType().Name})";
        }
    }

    private async void SincronizarAhora_Click(object sender, RoutedEventArgs e)
    {
        var worker = App.AppHost.Services.GetRequiredService<ReplicationWorker>();
        // The Sync OK message reads "subió X/Y": X is articles and Y is tickets, for both push and
        // pull. Diagnostics then refresh with remote checks so the new state shows.
        var result = await worker.ForceSyncAsync();
        EstadoRedText.Foreground = result.Success ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.DarkOrange;
        EstadoRedText.Text = result.Success
            ? $"Sync OK: subió {result.PushArticulos}/{result.PushTickets}, bajó {result.PullArticulos}/{result.PullTickets}."
            : result.Message;

        await ActualizarDiagnosticoAsync(includeRemoteChecks: true);
    }

    private async void RefrescarDiagnostico_Click(object sender, RoutedEventArgs e)
    {
        await ActualizarDiagnosticoAsync(includeRemoteChecks: true);
    }

    private async void ProbarTodo_Click(object sender, RoutedEventArgs e)
    {
        // Runs the same full diagnostic as the refresh button, remote checks included.
        await ActualizarDiagnosticoAsync(includeRemoteChecks: true);
    }

    private void ImportarInterkioskos_Click(object sender, RoutedEventArgs e)
    {
        var wnd = new ImportInterkioskosWindow { Owner = this };
        wnd.ShowDialog();
    }

    private async void CopiarBackup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Destino del backup (pendrive o carpeta)"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // The till number sent with the copy is the running store.CajaId, not the unsaved form
            // value. The label is re-read afterwards so it shows the current latest backup.
            var path = await backupService.CopyLatestToFolderAsync(dialog.FolderName, store.CajaId);
            UltimoBackupText.Text = FormatBackupInfo(backupService.GetLatestBackup());
            MessageBox.Show("Backup copiado en:\n" + path, "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo copiar el backup: " + ex.Message, "Backup", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string FormatBackupInfo(BackupInfo? info)
    {
        if (info == null)
            return "Todavía no hay backup local. Se crea automáticamente cada hora.";
        // Sizes from 0.1 MB up show one decimal, using the current culture's separator. For
        // example, 5,242,880 bytes gives 5.0 MB, while 52,000 bytes is about 0.05 MB and prints as
        // "52000 bytes".
        var mb = info.SizeBytes / 1024.0 / 1024.0;
        var sizeText = mb >= 0.1 ? $"{mb:0.0} MB" : $"{info.SizeBytes} bytes";
        return $"Último backup: {info.TimestampUtc.ToLocalTime():dd/MM/yyyy HH:mm} · {sizeText}";
    }

    /// <summary>
    /// An empty stored value counts as missing, so the fallback is used.
    /// </summary>
    private static string Get(IReadOnlyDictionary<string, string> cfg, string key, string fallback)
        => cfg.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v) ? v : fallback;

    private void SeleccionarModoImpresora(string rawMode)
    {
        var mode = TelterelPrinterModeParser.Parse(rawMode);
        // Raw and Auto both select "Automático", so a stored "Raw" is written back as "Auto" on
        // the next save. Any unrecognised value shows as "Sin impresora".
        var tag = mode switch
        {
            TelterelPrinterMode.Raw => "Auto",
            TelterelPrinterMode.Auto => "Auto",
            TelterelPrinterMode.Gdi => "Gdi",
            _ => "Fake"
        };

        foreach (var item in ImpresoraModoCombo.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                ImpresoraModoCombo.SelectedItem = item;
                return;
            }
        }

        // If no item carries the tag, the first item ("Sin impresora") is selected.
        ImpresoraModoCombo.SelectedIndex = 0;
    }

    private string GetModoImpresoraSeleccionado()
        => (ImpresoraModoCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Fake";

    private async Task ActualizarDiagnosticoAsync(bool includeRemoteChecks)
    {
        // Role and port come from the saved config, not the form. Only the last host fallback
        // reads the unsaved Host box.
        var cfg = await store.GetAllConfigAsync();
        var state = App.AppHost.Services.GetRequiredService<ReplicationRuntimeState>();
        var discovery = App.AppHost.Services.GetRequiredService<ConsolidadorDiscovery>();
        var esConsolidador = string.Equals(
            Get(cfg, "caja.es_consolidador", "false"),
            "true",
            StringComparison.OrdinalIgnoreCase);
        var configuredHost = Get(cfg, "red.consolidador_host", "http://localhost:7071");
        // The configured host is passed through the announcer's resolver, and ExtraerHost then
        // keeps only the address for the "IP local" line.
        var localHost = ConsolidadorAnnouncer.ResolveAnnounceableHost(configuredHost);
        // Host priority: the replication worker's last used host, then the discovered host, then
        // the Host box.
        var effectiveHost = state.UltimoHostUsado ?? discovery.GetDiscoveredHost() ?? (ConsolidadorHostInput.Text ?? string.Empty).Trim();

        var lines = new List<string>
        {
            $"Rol: {(esConsolidador ? "consolidador" : "secundaria")}",
            $"CajaId: {store.CajaId}",
            $"IP local: {ExtraerHost(localHost)}",
            $"Host consolidador: {(string.IsNullOrWhiteSpace(effectiveHost) ? "sin resolver" : effectiveHost)}",
            $"Última sync OK: {state.UltimoOkUtc?.ToLocalTime().ToString("dd/MM HH:mm:ss") ?? "nunca"}",
            $"Último error: {state.UltimoError ?? "ninguno"}",
            $"Último tick: push {state.UltimoPushArticulos}/{state.UltimoPushTickets} · pull {state.UltimoPullArticulos}/{state.UltimoPullTickets}"
        };

        // Health & peers chequean contra el host efectivo. Si soy el consolidador, contra localhost.
        if (includeRemoteChecks || esConsolidador)
        {
            var peersHost = esConsolidador
                ? "http://127.0.0.1:" + Get(cfg, "red.consolidador_puerto", "7071")
                : effectiveHost;

            // With no host resolved, no checks run and no HTTP lines are added.
            if (!string.IsNullOrWhiteSpace(peersHost))
            {
                // One client with a 4-second timeout serves both requests. Each request has its
                // own try, so a health failure does not skip the peer list.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
                try
                {
                    var health = await http.GetAsync(peersHost.TrimEnd('/') + "/api/v1/health");
                    lines.Add($"Health HTTP: {(health.IsSuccessStatusCode ? "OK" : $"HTTP {(int)health.StatusCode}")}");
                }
                catch (Exception ex)
                {
                    lines.Add($"Health HTTP: error ({ex.GetType().Name})");
                }

                try
                {
                    var peers = await http.GetFromJsonAsync<ReplicationPeersDto>(peersHost.TrimEnd('/') + "/api/v1/replicacion/peers");
                    // A consolidator always gets a peers heading, with either the list or a
                    // waiting note. A secondary adds the section only when the list is non-empty,
                    // and a null response counts as empty.
                    if (esConsolidador)
                    {
                        lines.Add("Cajas conectadas al consolidador:");
                        if (peers?.Peers.Count > 0)
                            lines.AddRange(peers.Peers.Select(FormatearPeer));
                        else
                            lines.Add("  (ninguna todavía — esperá a que las otras cajas sincronicen)");
                    }
                    else if (peers?.Peers.Count > 0)
                    {
                        lines.Add("Peers vistos por server:");
                        lines.AddRange(peers.Peers.Select(FormatearPeer));
                    }
                }
                catch (Exception ex)
                {
                    lines.Add(esConsolidador
                        ? $"Cajas conectadas: error ({ex.GetType().Name})"
                        : $"Peers vistos por server: error ({ex.GetType().Name})");
                }
            }
        }

        DiagnosticoRedText.Text = string.Join(Environment.NewLine, lines);
    }

    private static string FormatearPeer(ReplicationPeerDto peer)
    {
        var ip = string.IsNullOrWhiteSpace(peer.RemoteIp) ? "sin IP" : peer.RemoteIp;
        var hace = FormatearHace(peer.LastSeenUtc);
        return $"  Caja {peer.CajaId} · {ip} · {hace} · {peer.RequestCount} sync(s)";
    }

    private static string FormatearHace(DateTimeOffset utc)
    {
        var ahora = DateTimeOffset.UtcNow;
        var diff = ahora - utc;
        // Timestamps up to a minute ahead of the local clock give a negative diff, which is
        // clamped to "hace 0s". For example, 90 seconds ago gives "hace 1m", and two hours ago
        // shows the local date and time.
        if (diff.TotalSeconds < 60) return $"hace {(int)Math.Max(0, diff.TotalSeconds)}s";
        if (diff.TotalMinutes < 60) return $"hace {(int)diff.TotalMinutes}m";
        return utc.ToLocalTime().ToString("dd/MM HH:mm");
    }

    private static string ExtraerHost(string rawHost)
    {
        if (!Uri.TryCreate(rawHost, UriKind.Absolute, out var uri))
            return rawHost;
        return uri.Host;
    }
}
