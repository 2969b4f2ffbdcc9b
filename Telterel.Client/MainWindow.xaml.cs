/*
 * Runs the till's checkout screen. A list of sale lines, bound to the grid, is built from scanned
 * codes and free lines, edited in place, and turned into a ticket that the local store saves.
 * Every change to the lines ends in RecalculateTotal, which refreshes each line's Total and the
 * large total text. Closing goes through CerrarVentaAsync, either straight to SubmitTicketAsync in
 * quick-sale mode or through the payment dialog first, and a successful save clears the lines and
 * fetches the next ticket number. A five-second dispatcher timer refreshes the database and
 * synchronisation status line, and the two sale checkboxes are read from and written back to the
 * store's configuration.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using Telterel.Client.Controls;
using Telterel.Client.Services;
using Telterel.Client.Views;
using Telterel.Core.Domain;
using Telterel.Core.Services;
using Telterel.Replication;
using Telterel.Shared.Dtos;
using MessageBox = System.Windows.MessageBox;

namespace Telterel.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Items source of the grid and the only record of the current sale; every add, remove or clear
    /// is followed by RecalculateTotal to keep the total text in step.
    /// </summary>
    private readonly ObservableCollection<LineaTicketVm> lineas = new();
    private readonly TelterelLocalService store;
    private readonly ReplicationRuntimeState replicationState;
    private readonly ConsolidadorDiscovery consolidadorDiscovery;
    /// <summary>
    /// A dispatcher timer, so its ticks run on the UI thread and can set text blocks directly.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer healthTimer;
    /// <summary>
    /// Set while a sale is being closed, so a second F12 or Enter before the save ends does not
    /// save the same lines again.
    /// </summary>
    private bool cerrandoVenta;

    public MainWindow()
    {
        // Services come from the application host's provider; GetRequiredService throws if one is
        // not registered, so the window cannot be built without them.
        store = App.AppHost.Services.GetRequiredService<TelterelLocalService>();
        replicationState = App.AppHost.Services.GetRequiredService<ReplicationRuntimeState>();
        consolidadorDiscovery = App.AppHost.Services.GetRequiredService<ConsolidadorDiscovery>();
        InitializeComponent();
        LineasGrid.ItemsSource = lineas;
        // Both refreshes start without being awaited and must come after InitializeComponent,
        // because they write to named text blocks that exist only once the XAML is loaded.
        _ = RefreshHealthAsync();
        _ = RefreshProximoTicketAsync();
        // Fills the total text before any line exists.
        RecalculateTotal();
        healthTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        // Each tick re-reads both database health and sync state, so the status line reflects a
        // change within about five seconds.
        healthTimer.Tick += async (_, _) => await RefreshHealthAsync();
        healthTimer.Start();
        // Preferences load only once the window is loaded, and the code box gets focus after them
        // so scanning can start right away.
        Loaded += async (_, _) =>
        {
            await CargarPreferenciasVentaAsync();
            CodigoInput.Focus();
        };
    }

    /// <summary>
    /// Quick sale is on only when "venta.rapida" exists and equals "true" ignoring case. Printing
    /// is on when "venta.rapida_imprimir" is missing or equals "true", so a fresh till prints by
    /// default. A failed read leaves the XAML defaults: quick sale off, print on.
    /// </summary>
    private async Task CargarPreferenciasVentaAsync()
    {
        try
        {
            var config = await store.GetAllConfigAsync();
            VentaRapidaCheck.IsChecked = config.TryGetValue("venta.rapida", out var rapida)
                && string.Equals(rapida, "true", StringComparison.OrdinalIgnoreCase);
            ImprimirTicketCheck.IsChecked = !config.TryGetValue("venta.rapida_imprimir", out var imprimir)
                || string.Equals(imprimir, "true", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
        }

        // Runs even after a failed read: the print option applies only to quick sale, so it is
        // enabled just when quick sale is checked.
        ImprimirTicketCheck.IsEnabled = VentaRapidaCheck.IsChecked == true;
    }

    /// <summary>
    /// Writes both checkboxes as "true" or "false" under the keys CargarPreferenciasVentaAsync
    /// reads. It is async void so the change handlers can call it without awaiting.
    /// </summary>
    private async void GuardarPreferenciasVentaAsync()
    {
        try
        {
            await store.SaveConfigAsync(new Dictionary<string, string>
            {
                ["venta.rapida"] = VentaRapidaCheck.IsChecked == true ? "true" : "false",
                ["venta.rapida_imprimir"] = ImprimirTicketCheck.IsChecked == true ? "true" : "false"
            });
        }
        catch
        {
            // config autosave is best-effort
        }
    }

    /// <summary>
    /// Builds the next ticket label from "C", the till id, a dash and the next sequence, e.g. till
    /// 3 with sequence 120 gives "C3-120"; any error shows a dash instead.
    /// </summary>
    private async Task RefreshProximoTicketAsync()
    {
        try
        {
            var seq = await store.ObtenerProximaSecuenciaAsync();
            ProximoTicketText.Text = $"C{store.CajaId}-{seq}";
        }
        catch
        {
            ProximoTicketText.Text = "—";
        }
    }

    /// <summary>
    /// Returns focus to the code box when the quantity editor signals a commit, so the next scan
    /// lands in the right place.
    /// </summary>
    private void CantidadEditor_CommitRequested(object sender, RoutedEventArgs e)
    {
        CodigoInput.Focus();
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // With Alt held, or for F10, which Windows treats as a system key, e.Key is Key.System and
        // the real key is in SystemKey; reading it there lets F10 open configuration.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        switch (key)
        {
            case System.Windows.Input.Key.F5:
                AltaArticulo_Click(sender, e);
                e.Handled = true;
                break;
            case System.Windows.Input.Key.F6:
                LocalizarArticulo_Click(sender, e);
                e.Handled = true;
                break;
            case System.Windows.Input.Key.F9:
                VerTickets_Click(sender, e);
                e.Handled = true;
                break;
            case System.Windows.Input.Key.F10:
                Configuracion_Click(sender, e);
                e.Handled = true;
                break;
            // F7, F8 and F11 do nothing here and stay unhandled, so they keep routing to the
            // focused control.
            case System.Windows.Input.Key.F7:
            case System.Windows.Input.Key.F8:
            case System.Windows.Input.Key.F11:
                break;
            case System.Windows.Input.Key.F12:
                // The key handler cannot await, so the close runs on by itself and the key is
                // marked handled at once.
                _ = CerrarVentaAsync();
                e.Handled = true;
                break;
        }
    }

    private void VerTickets_Click(object sender, RoutedEventArgs e)
    {
        var ventana = new VerTicketsWindow(store) { Owner = this };
        ventana.ShowDialog();
    }

    private async Task RefreshHealthAsync()
    {
        try
        {
            var ok = await store.HealthOkAsync();
            var syncInfo = BuildSyncStatusText();
            // A healthy database on till 2 with a recent sync shows "LOCAL OK · Caja 2 · Sync OK
            // hace 12s"; a false health result keeps the sync part but drops the till id.
            HealthStatusText.Text = ok
                ? $"LOCAL OK · Caja {store.CajaId} · {syncInfo}"
                : $"DB ERROR · {syncInfo}";
        }
        catch
        {
            // An exception from the health check, unlike a false result, gives this shorter text
            // with no sync state.
            HealthStatusText.Text = "DB sin acceso";
        }
    }

    /// <summary>
    /// Chooses one message by a fixed priority: a second-server conflict first, then this till
    /// being the server, then the age of the last good sync, a one-minute start-up grace, a
    /// discovered host, a recorded error, and finally the searching text.
    /// </summary>
    private string BuildSyncStatusText()
    {
        var conflictoCajaId = consolidadorDiscovery.GetConflictoConsolidadorCajaId();
        if (conflictoCajaId.HasValue)
        {
            return $"⚠ DOS SERVIDORES (Caja {conflictoCajaId.Value})";
        }

        if (replicationState.EsConsolidador)
        {
            return "Servidor: esta caja";
        }

        var ultimoOk = replicationState.UltimoOkUtc;
        if (ultimoOk.HasValue)
        {
            // Ages under 90 seconds show whole seconds and older ones whole minutes, both at least
            // 1: 0.4 s gives "hace 1s", 45 s gives "hace 45s", 200 s gives "hace 3m".
            var span = DateTimeOffset.UtcNow - ultimoOk.Value;
            var texto = span.TotalSeconds < 90
                ? $"hace {Math.Max(1, (int)span.TotalSeconds)}s"
                : $"hace {Math.Max(1, (int)span.TotalMinutes)}m";
            return $"Sync OK {texto}";
        }

        // In the first minute after replication started, with no success yet, the till counts as
        // still looking rather than offline.
        if (DateTimeOffset.UtcNow - replicationState.StartedAtUtc < TimeSpan.FromMinutes(1))
        {
            return "Buscando servidor…";
        }

        if (consolidadorDiscovery.GetDiscoveredHost() is not null)
        {
            return "Servidor encontrado…";
        }

        // A recorded error gives the offline text only after start-up and only when no host has
        // been found.
        if (!string.IsNullOrWhiteSpace(replicationState.UltimoError))
        {
            return "Sin conexión (vendiendo local)";
        }

        return "Buscando servidor…";
    }

    private void AltaArticulo_Click(object sender, RoutedEventArgs e)
    {
        // Pre-fills the new-article dialog with the trimmed contents of the code box.
        var ventana = new AltaArticuloWindow(CodigoInput.Text.Trim())
        {
            Owner = this
        };
        ventana.ShowDialog();
    }

    private void LocalizarArticulo_Click(object sender, RoutedEventArgs e)
    {
        var ventana = new LocalizarArticuloWindow
        {
            Owner = this
        };
        ventana.ShowDialog();
    }

    private async void Configuracion_Click(object sender, RoutedEventArgs e)
    {
        var ventana = new ConfiguracionWindow { Owner = this };
        // Health is refreshed only when the configuration dialog reports it was accepted.
        if (ventana.ShowDialog() == true)
        {
            await RefreshHealthAsync();
        }
    }

    private async void AddByCode_Click(object sender, RoutedEventArgs e)
    {
        await AddByCodeAsync();
    }

    /// <summary>
    /// Enter on an empty code box closes the sale, so scan, scan, Enter finishes without the mouse;
    /// Enter with text adds the article. Tab with no modifiers adds the article and moves to its
    /// quantity, while Shift+Tab keeps normal focus movement.
    /// </summary>
    private async void CodigoInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            e.Handled = true;
            if (string.IsNullOrWhiteSpace(CodigoInput.Text))
            {
                await CerrarVentaAsync();
            }
            else
            {
                await AddByCodeAsync();
            }

            return;
        }

        if (e.Key == System.Windows.Input.Key.Tab && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
        {
            e.Handled = true;
            await AddByCodeAsync(focusCantidad: true);
        }
    }

    private void CantidadEditor_QuantityChanged(object sender, RoutedEventArgs e)
    {
        RecalculateTotal();
    }

    /// <summary>
    /// An unknown code offers creation. If the creation dialog is accepted, the method calls itself
    /// with the same code, still in the box, so the new article is added in the same step.
    /// Cancelling the dialog leaves the code in place; answering No clears it.
    /// </summary>
    private async Task AddByCodeAsync(bool focusCantidad = false)
    {
        var codigo = CodigoInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return;
        }

        try
        {
            var art = await store.GetArticuloByCodigoAsync(codigo);
            if (art is null)
            {
                var createNew = MessageBox.Show("Código no encontrado. ¿Desea darlo de alta?", "Telterel", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (createNew == MessageBoxResult.Yes)
                {
                    var ventana = new AltaArticuloWindow(codigo) { Owner = this };
                    if (ventana.ShowDialog() == true)
                    {
                        await AddByCodeAsync(focusCantidad);
                        return;
                    }
                }
                else
                {
                    CodigoInput.Clear();
                    CodigoInput.Focus();
                }
                return;
            }

            // The article's barcode is preferred for the line, falling back to the typed code when
            // the article has none.
            AddLinea(art.CodigoBarras ?? codigo, art.Descripcion, art.Pvp, art.Id);
            CodigoInput.Clear();
            if (focusCantidad)
            {
                // Queued at Loaded priority so the grid has generated the new line's row before
                // FocusCantidadUltimaLinea looks for it.
                Dispatcher.BeginInvoke(new Action(FocusCantidadUltimaLinea), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else
            {
                CodigoInput.Focus();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo agregar artículo: {ex.Message}", "Telterel", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Selects the last line, scrolls to it and forces a layout pass so its row container exists,
    /// then places the cursor in that row's quantity editor. If no container is returned, it falls
    /// back to the first DataGridRow found by a depth-first walk of the grid.
    /// </summary>
    private void FocusCantidadUltimaLinea()
    {
        if (lineas.Count == 0)
        {
            return;
        }

        var index = lineas.Count - 1;
        LineasGrid.SelectedIndex = index;
        LineasGrid.ScrollIntoView(lineas[index]);
        LineasGrid.UpdateLayout();

        var row = LineasGrid.ItemContainerGenerator.ContainerFromIndex(index) as System.Windows.Controls.DataGridRow;
        if (row is null)
        {
            row = FindVisualChild<System.Windows.Controls.DataGridRow>(LineasGrid);
        }

        if (row is null)
        {
            return;
        }

        row.Focus();
        var editor = FindVisualChild<IntegerQuantityEditor>(row);
        editor?.FocusQuantityInput();
    }

    /// <summary>
    /// Pre-order depth-first search that returns the first descendant of type T. It returns null
    /// for a null parent or no match, and the parent itself is not tested.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent is null)
        {
            return null;
        }

        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
            {
                return match;
            }

            var nested = FindVisualChild<T>(child);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// A free line has no code, no article id and a price of zero, so the cashier sets description
    /// and price in the grid.
    /// </summary>
    private void AddFreeLine_Click(object sender, RoutedEventArgs e)
    {
        AddLinea(string.Empty, "Venta libre", 0, null);
    }

    private void AddLinea(string codigo, string descripcion, double pvp, long? articuloId)
    {
        // Orden is 1-based and read before the add, so the third line gets 3;
        // QuitarLineaSeleccionada renumbers after removals.
        lineas.Add(new LineaTicketVm
        {
            Orden = lineas.Count + 1,
            ArticuloId = articuloId,
            Codigo = codigo,
            Descripcion = descripcion,
            Cantidad = 1,
            PvpUnit = pvp
        });
        RecalculateTotal();
        CodigoInput.Focus();
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e)
    {
        // Discards the whole sale without confirmation; nothing is saved.
        lineas.Clear();
        RecalculateTotal();
        CodigoInput.Focus();
    }

    private async void CerrarVenta_Click(object sender, RoutedEventArgs e)
    {
        await CerrarVentaAsync();
    }

    private void VentaRapidaCheck_Changed(object sender, RoutedEventArgs e)
    {
        // The null check covers the handler running while InitializeComponent is still creating
        // the checkboxes, before ImprimirTicketCheck is assigned.
        if (ImprimirTicketCheck is not null)
        {
            ImprimirTicketCheck.IsEnabled = VentaRapidaCheck.IsChecked == true;
        }

        // Saving waits until the window is loaded, so changes made while the window is being built
        // are not written.
        if (IsLoaded)
        {
            GuardarPreferenciasVentaAsync();
        }
    }

    private void ImprimirTicketCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (IsLoaded)
        {
            GuardarPreferenciasVentaAsync();
        }
    }

    /// <summary>
    /// Quick sale submits at once, with no amount handed over, and prints only if the print box is
    /// checked. Otherwise the payment dialog shows the total, and only a dialog that is both
    /// accepted and confirmed submits, with its amount and printing always queued.
    /// </summary>
    private async Task CerrarVentaAsync()
    {
        if (cerrandoVenta)
        {
            return;
        }

        cerrandoVenta = true;
        try
        {
            if (lineas.Count == 0)
            {
                MessageBox.Show("No hay líneas cargadas.", "Telterel", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (VentaRapidaCheck.IsChecked == true)
            {
                await SubmitTicketAsync(null, ImprimirTicketCheck.IsChecked == true);
                return;
            }

            var total = lineas.Sum(x => x.Total);
            var ventana = new FinalizacionVentaWindow(total) { Owner = this };
            if (ventana.ShowDialog() != true ||
                !ventana.Confirmado)
            {
                return;
            }

            await SubmitTicketAsync(ventana.Entregado, true);
        }
        finally
        {
            cerrandoVenta = false;
        }
    }

    /// <summary>
    /// Each line is normalised: a blank code or description becomes null, a quantity of zero or
    /// less becomes 1, and a negative price becomes 0, e.g. a free line at -5 is saved at 0.
    /// </summary>
    private async Task SubmitTicketAsync(double? entregado, bool encolarImpresion = true)
    {
        var dto = new TicketCrearDto(
            store.CajaId,
            null,
            1,
            entregado,
            lineas.Select(x => new TicketLineaCrearDto(
                x.ArticuloId,
                string.IsNullOrWhiteSpace(x.Codigo) ? null : x.Codigo,
                string.IsNullOrWhiteSpace(x.Descripcion) ? null : x.Descripcion,
                x.Cantidad <= 0 ? 1 : x.Cantidad,
                x.PvpUnit < 0 ? 0 : x.PvpUnit)).ToList());
        try
        {
            var created = await store.CrearTicketAsync(dto, encolarImpresion);
            // The confirmation box appears only in the payment-dialog flow, and only when
            // ImpresoraRealActivaAsync returns false: in simulation mode, or when the
            // configuration cannot be read.
            if (VentaRapidaCheck.IsChecked != true && !await ImpresoraRealActivaAsync())
            {
                MessageBox.Show(
                    $"Ticket {created.Etiqueta} guardado localmente. Impresión encolada (#{created.TrabajoImpresionId}).",
                    "Telterel",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // Lines are cleared only after a successful save; on failure they stay so the sale can
            // be closed again.
            lineas.Clear();
            RecalculateTotal();
            await RefreshProximoTicketAsync();
            CodigoInput.Focus();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo cerrar ticket: {ex.Message}", "Telterel", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// True when the configured printer mode is anything but simulation. A missing "impresora.modo"
    /// key passes null to the parser, and any exception counts as no real printer.
    /// </summary>
    private async Task<bool> ImpresoraRealActivaAsync()
    {
        try
        {
            var config = await store.GetAllConfigAsync();
            config.TryGetValue("impresora.modo", out var modo);
            return TelterelPrinterModeParser.Parse(modo) != TelterelPrinterMode.Fake;
        }
        catch
        {
            return false;
        }
    }

    private void LineasGrid_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
    {
        RecalculateTotal();
    }

    private void LineasGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Delete removes the selected line only when focus is outside a text box, so while editing
        // a cell it still deletes characters. With nothing selected the key stays unhandled.
        if (e.Key == System.Windows.Input.Key.Delete &&
            e.OriginalSource is not System.Windows.Controls.TextBox)
        {
            if (QuitarLineaSeleccionada())
            {
                e.Handled = true;
            }

            return;
        }

        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        // Enter in an ordinary cell editor commits the cell and then the row, so the new values
        // reach the line before the total is recomputed. Enter inside the quantity editor is left
        // to that control.
        if (e.OriginalSource is System.Windows.Controls.TextBox textBox &&
            FindVisualAncestor<IntegerQuantityEditor>(textBox) is null)
        {
            LineasGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
            LineasGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            RecalculateTotal();
            e.Handled = true;
            // Focus moves back at Background priority, after the grid has finished its own Enter
            // processing.
            Dispatcher.BeginInvoke(new Action(() => CodigoInput.Focus()), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void QuitarLinea_Click(object sender, RoutedEventArgs e)
    {
        QuitarLineaSeleccionada();
    }

    private bool QuitarLineaSeleccionada()
    {
        if (LineasGrid.SelectedItem is not LineaTicketVm linea)
        {
            return false;
        }

        lineas.Remove(linea);
        for (var i = 0; i < lineas.Count; i++)
        {
            lineas[i].Orden = i + 1;
        }

        RecalculateTotal();
        CodigoInput.Focus();
        return true;
    }

    /// <summary>
    /// Walks up the visual tree, testing the starting element itself first, and returns the first
    /// element of type T, or null at the root.
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// Raises Total on every line so the grid cells redraw, then computes the sale total from the
    /// lines as DTOs and shows it with up to two decimals, e.g. 12.5 shows "$12.5" and 10 shows
    /// "$10".
    /// </summary>
    private void RecalculateTotal()
    {
        foreach (var linea in lineas)
        {
            linea.NotifyTotalChanged();
        }

        TotalText.Text = $"${TicketCalculadora.TotalTicket(lineas.Select(x => x.ToCrearDto())):0.##}";
    }
}

/// <summary>
/// Row model for one sale line, bound two-way by the grid; quantity and price changes also raise
/// Total.
/// </summary>
public sealed class LineaTicketVm : System.ComponentModel.INotifyPropertyChanged
{
    private int cantidad;
    private double pvpUnit;
    private int orden;

    public int Orden
    {
        get => orden;
        set
        {
            if (orden == value)
            {
                return;
            }

            orden = value;
            OnPropertyChanged();
        }
    }

    public long? ArticuloId { get; set; }

    public string Codigo { get; set; } = string.Empty;

    public string Descripcion { get; set; } = string.Empty;

    public int Cantidad
    {
        get => cantidad;
        set
        {
            if (cantidad == value)
            {
                return;
            }

            // Quantities below 1 are stored as 1, so 0 or -3 become 1. The equality test uses the
            // raw value, so typing 0 over a quantity of 1 still raises both notifications.
            cantidad = Math.Max(1, value);
            OnPropertyChanged();
            OnPropertyChanged(nameof(Total));
        }
    }

    public double PvpUnit
    {
        get => pvpUnit;
        set
        {
            // Price changes under 0.0001 are ignored, e.g. 2.5 to 2.50005. Negative prices are
            // kept here and are clamped only when the ticket is submitted.
            if (Math.Abs(pvpUnit - value) < 0.0001)
            {
                return;
            }

            pvpUnit = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Total));
        }
    }

    /// <summary>
    /// Computed on every read and has no backing field, so the grid sees a new value only through
    /// Total notifications.
    /// </summary>
    public double Total => TicketCalculadora.TotalLinea(Cantidad, PvpUnit);

    /// <summary>
    /// Used by RecalculateTotal; unlike SubmitTicketAsync, it passes quantity and price through
    /// unclamped.
    /// </summary>
    public TicketLineaCrearDto ToCrearDto() =>
        new(
            ArticuloId,
            string.IsNullOrWhiteSpace(Codigo) ? null : Codigo,
            string.IsNullOrWhiteSpace(Descripcion) ? null : Descripcion,
            Cantidad,
            PvpUnit);

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Lets the window force the Total column to redraw after changes made outside the setters.
    /// </summary>
    public void NotifyTotalChanged()
    {
        OnPropertyChanged(nameof(Total));
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so the setters can call this without
    /// arguments.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
