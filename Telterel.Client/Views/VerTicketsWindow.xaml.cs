/*
 * Shows one sales receipt at a time and lets staff page through receipts and void the one on
 * screen. The window keeps a single current receipt summary in actual. Opening loads the newest
 * receipt, the arrow keys or buttons swap it for a neighbour, and a void re-reads it by id; each
 * of these ends in MostrarActualAsync, which redraws the header, status, total and line grid from
 * that field. Every store call goes through TelterelLocalService, and any failure is shown in a
 * message box instead of being thrown.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Telterel.Client.Services;
using Telterel.Shared.Dtos;

namespace Telterel.Client.Views;

public partial class VerTicketsWindow : Window
{
    private readonly TelterelLocalService store;
    /// <summary>
    /// Summary of the receipt on screen; it is null before the first load or when no receipt
    /// exists, and every handler returns early on null.
    /// </summary>
    private TicketResumenDto? actual;
    /// <summary>
    /// Navigations wait here one at a time, so each starts from the receipt the previous one left
    /// on screen and its lines are drawn under their own header.
    /// </summary>
    private readonly SemaphoreSlim navegacion = new(1, 1);

    public VerTicketsWindow(TelterelLocalService store)
    {
        this.store = store;
        InitializeComponent();
        // The first load starts once the window is shown; until it completes, actual is null and
        // navigation does nothing.
        Loaded += async (_, _) => await CargarUltimoAsync();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Left)
        {
            e.Handled = true;
            // Left moves to the previous receipt; the task is discarded because NavegarAsync
            // catches and reports its own errors.
            _ = NavegarAsync(true);
        }
        else if (e.Key == Key.Right)
        {
            e.Handled = true;
            _ = NavegarAsync(false);
        }
        else if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    /// <summary>
    /// A null result, meaning no receipts at all, still goes through MostrarActualAsync, which then
    /// shows the empty state.
    /// </summary>
    private async Task CargarUltimoAsync()
    {
        try
        {
            actual = await store.ObtenerUltimoTicketAsync();
            await MostrarActualAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudieron cargar tickets: " + ex.Message, "Telterel", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Anterior_Click(object sender, RoutedEventArgs e) => _ = NavegarAsync(anterior: true);

    private void Siguiente_Click(object sender, RoutedEventArgs e) => _ = NavegarAsync(anterior: false);

    private async Task NavegarAsync(bool anterior)
    {
        if (actual is null)
        {
            return;
        }

        await navegacion.WaitAsync();
        try
        {
            // The neighbour is looked up from the current receipt's time, till id and local
            // sequence; a null answer means an end was reached, so the current receipt stays on
            // screen.
            var vecino = await store.ObtenerTicketVecinoAsync(actual, anterior);
            if (vecino is not null)
            {
                actual = vecino;
                await MostrarActualAsync();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo navegar: " + ex.Message, "Telterel", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            navegacion.Release();
        }
    }

    private async void AnularTicket_Click(object sender, RoutedEventArgs e)
    {
        if (actual is null)
        {
            return;
        }

        // Status is compared case-insensitively, so "ANULADO" and "anulado" both count as already
        // voided.
        if (string.Equals(actual.Estado, "anulado", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("Este ticket ya está anulado.", "Anular ticket", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirmar = MessageBox.Show(
            "¿Anular el ticket " + actual.Etiqueta + "? Esta acción no se puede deshacer.",
            "Anular ticket",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirmar != MessageBoxResult.Yes)
        {
            return;
        }

        // Cancelling the reason dialog aborts the void; an empty or blank reason is sent as null.
        var motivoDialog = new TextoInputDialog("Motivo de anulación", "Motivo (opcional):", "") { Owner = this };
        if (motivoDialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var ok = await store.AnularTicketAsync(actual.Id, string.IsNullOrWhiteSpace(motivoDialog.Valor) ? null : motivoDialog.Valor);
            // The store reports false instead of throwing when the void does not apply, so the
            // display is left as it was.
            if (!ok)
            {
                MessageBox.Show("No se pudo anular el ticket (ya estaba anulado o no existe).", "Anular ticket", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Re-reading by id picks up the new status and reason; if the receipt can no longer be
            // found, actual becomes null and the empty state is shown.
            actual = await store.ObtenerTicketPorIdAsync(actual.Id);
            await MostrarActualAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error al anular: " + ex.Message, "Anular ticket", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Header fields are written before the lines are fetched, so a failure in
    /// ObtenerLineasTicketAsync leaves the new header over the previous lines and reaches the
    /// caller's catch as an exception.
    /// </summary>
    private async Task MostrarActualAsync()
    {
        if (actual is null)
        {
            EtiquetaText.Text = "Sin tickets";
            EstadoText.Visibility = Visibility.Collapsed;
            FechaText.Text = string.Empty;
            OrigenText.Text = string.Empty;
            TotalText.Text = string.Empty;
            LineasGrid.ItemsSource = null;
            AnteriorButton.IsEnabled = false;
            SiguienteButton.IsEnabled = false;
            AnularTicketBtn.IsEnabled = false;
            return;
        }

        EtiquetaText.Text = actual.Etiqueta;
        FechaText.Text = FormatearFecha(actual.FechaHoraUtc);
        OrigenText.Text = "Origen: " + actual.Origen;
        // The 0.## format drops trailing zeros and rounds to two decimals using the current
        // culture's separator, e.g. 12.5 shows $12.5, 12 shows $12 and 12.346 shows $12.35.
        TotalText.Text = $"${actual.Total:0.##}";

        if (string.Equals(actual.Estado, "anulado", StringComparison.OrdinalIgnoreCase))
        {
            EstadoText.Text = string.IsNullOrWhiteSpace(actual.MotivoAnulacion)
                ? "ANULADO"
                : "ANULADO — " + actual.MotivoAnulacion;
            EstadoText.Foreground = Brushes.Red;
            EstadoText.Visibility = Visibility.Visible;
            AnularTicketBtn.IsEnabled = false;
        }
        else
        {
            EstadoText.Visibility = Visibility.Collapsed;
            AnularTicketBtn.IsEnabled = true;
        }

        LineasGrid.ItemsSource = await store.ObtenerLineasTicketAsync(actual.Id);
        // Both arrows stay enabled whenever a receipt is shown; reaching either end is noticed
        // only when the neighbour lookup returns null.
        AnteriorButton.IsEnabled = true;
        SiguienteButton.IsEnabled = true;
    }

    /// <summary>
    /// Stored text without an offset is read as UTC, converted to local time and shown as
    /// day/month/year hour:minute; text that does not parse is shown as stored.
    /// </summary>
    private static string FormatearFecha(string fechaHoraUtc)
    {
        if (DateTime.TryParse(
                fechaHoraUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var utc))
        {
            return utc.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);
        }

        return fechaHoraUtc;
    }
}
