/*
 * Imports the legacy till's catalogue and sales from a chosen folder through LegacyImportLauncher,
 * showing the helper's progress while it runs, then the counts or the error. Each price conflict
 * in the result is listed; choosing a price resolves it through ResolverConflictoPrecioAsync and
 * removes it from the list.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Telterel.Client.Services;
using Telterel.Shared.Dtos;

namespace Telterel.Client.Views;

public partial class ImportInterkioskosWindow : Window
{
    private readonly TelterelLocalService store;
    private readonly LegacyImportLauncher launcher;
    private readonly ObservableCollection<PrecioImportConflictoDto> conflictos = new();

    public ImportInterkioskosWindow()
    {
        store = App.AppHost.Services.GetRequiredService<TelterelLocalService>();
        launcher = App.AppHost.Services.GetRequiredService<LegacyImportLauncher>();
        InitializeComponent();
        ConflictosGrid.ItemsSource = conflictos;
    }

    private void ElegirCarpeta_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Carpeta de Interkioskos (con ventas.mdb)" };
        if (dialog.ShowDialog() == true)
        {
            CarpetaInput.Text = dialog.FolderName;
        }
    }

    private async void Importar_Click(object sender, RoutedEventArgs e)
    {
        var carpeta = CarpetaInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(carpeta))
        {
            MessageBox.Show("Elegí primero la carpeta de Interkioskos.", "Importar", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ImportarBtn.IsEnabled = false;
        ProgresoBar.IsIndeterminate = true;
        ResultadoText.Text = string.Empty;
        conflictos.Clear();
        try
        {
            var r = await launcher.RunImportAsync(carpeta, p => ProgresoText.Text = p is null
                ? "Iniciando…"
                : $"{p.Phase}: {p.Processed} · {p.Message}");
            ResultadoText.Foreground = r.Success ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
            ResultadoText.Text = r.Success
                ? $"Importación completa. Artículos: {r.ArticulosInsertados} nuevos, {r.ArticulosActualizados} actualizados, " +
                  $"{r.ArticulosSinCambios} sin cambios · Tickets: {r.TicketsInsertados} · Conflictos de precio: {r.ConflictosPrecio}"
                : "Error en la importación: " + r.ErrorMessage;
            foreach (var conflicto in r.Conflictos ?? [])
            {
                conflictos.Add(conflicto);
            }
        }
        catch (Exception ex)
        {
            ResultadoText.Foreground = System.Windows.Media.Brushes.Red;
            ResultadoText.Text = "No se pudo importar: " + ex.Message;
        }
        finally
        {
            ProgresoBar.IsIndeterminate = false;
            ImportarBtn.IsEnabled = true;
        }
    }

    private async void UsarLegacy_Click(object sender, RoutedEventArgs e) => await ResolverAsync(sender, usarLegacy: true);

    private async void MantenerTelterel_Click(object sender, RoutedEventArgs e) => await ResolverAsync(sender, usarLegacy: false);

    private async Task ResolverAsync(object sender, bool usarLegacy)
    {
        if ((sender as FrameworkElement)?.DataContext is not PrecioImportConflictoDto conflicto)
        {
            return;
        }

        try
        {
            await store.ResolverConflictoPrecioAsync(conflicto.ArticuloId, conflicto.PvpLegacy, usarLegacy);
            conflictos.Remove(conflicto);
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo resolver el conflicto: " + ex.Message, "Importar", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
