/*
 * Finds articles by text (description or code) narrowed by supplier and family, lists them, and
 * opens the selected one in the article dialog for editing; an accepted edit re-runs the search.
 * The filter lists are filled on Loaded with a blank first entry that means no filter.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Telterel.Client.Services;
using Telterel.Shared.Dtos;

namespace Telterel.Client.Views;

public partial class LocalizarArticuloWindow : Window
{
    private readonly TelterelLocalService store;

    public LocalizarArticuloWindow()
    {
        store = App.AppHost.Services.GetRequiredService<TelterelLocalService>();
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            try
            {
                ProveedorCombo.ItemsSource = (await store.ListProveedoresAsync()).Prepend(string.Empty).ToList();
                FamiliaCombo.ItemsSource = (await store.ListFamiliasAsync()).Prepend(string.Empty).ToList();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"No se pudieron cargar catálogos: {ex.Message}", "Telterel", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            BusquedaInput.Focus();
        };
    }

    private async void Buscar_Click(object sender, RoutedEventArgs e) => await BuscarAsync();

    private async Task BuscarAsync()
    {
        try
        {
            var articulos = await store.BuscarArticulosAsync(
                BusquedaInput.Text, ProveedorCombo.SelectedItem as string, FamiliaCombo.SelectedItem as string);
            ResultadosGrid.ItemsSource = articulos;
            ResultadoText.Text = $"{articulos.Count} artículo(s)";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo buscar: {ex.Message}", "Telterel", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ResultadosGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Editar_Click(sender, e);

    private async void Editar_Click(object sender, RoutedEventArgs e)
    {
        if (ResultadosGrid.SelectedItem is not ArticuloDto articulo)
        {
            return;
        }

        var ventana = new AltaArticuloWindow(articulo) { Owner = this };
        if (ventana.ShowDialog() == true)
        {
            await BuscarAsync();
        }
    }
}
