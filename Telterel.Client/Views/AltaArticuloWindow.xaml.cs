/*
 * Collects a product's barcode, description, price, supplier and family, checks them, and saves
 * them through TelterelLocalService as a new product or as an update of an existing one. The edit
 * constructor first runs the create constructor, then fills the fields from the given product. It
 * holds supplier and family back until Loaded, when the combo lists are filled. On success
 * ArticuloCreadoId holds the id and DialogResult is true, while Cancel sets it false.
 */
using System.Windows;
using Telterel.Client.Services;
using Microsoft.Extensions.DependencyInjection;
using Telterel.Shared.Dtos;
using System.Globalization;

namespace Telterel.Client.Views;

public partial class AltaArticuloWindow : Window
{
    private readonly TelterelLocalService store;
    /// <summary>
    /// Set only by the edit constructor, and its presence switches Ok_Click between update and
    /// create.
    /// </summary>
    private readonly long? articuloId;
    /// <summary>
    /// Applied in OnLoadedAsync after the supplier list is filled.
    /// </summary>
    private string? _proveedorInicial;
    private string? _familiaInicial;
    /// <summary>
    /// Set after either a successful create or a successful update, and left null on cancel or
    /// failure.
    /// </summary>
    public long? ArticuloCreadoId { get; private set; }

    public AltaArticuloWindow(string? codigoPrecargado = null)
    {
        store = App.AppHost.Services.GetRequiredService<TelterelLocalService>();
        InitializeComponent();
        Title = "Alta de artículo";
        EncabezadoText.Text = "Alta de artículo";
        if (!string.IsNullOrWhiteSpace(codigoPrecargado))
            CodigoInput.Text = codigoPrecargado;
        Loaded += OnLoadedAsync;
    }

    /// <summary>
    /// The chained call passes no barcode and runs InitializeComponent, so the controls exist
    /// before they are filled here.
    /// </summary>
    public AltaArticuloWindow(ArticuloDto articulo) : this()
    {
        articuloId = articulo.Id;
        Title = "Editar artículo";
        EncabezadoText.Text = "Editar artículo";
        CodigoInput.Text = articulo.CodigoBarras ?? string.Empty;
        ConceptoInput.Text = articulo.Descripcion;
        // The invariant "0.##" format turns 12.5 into "12.5" and 3 into "3", which the parse in
        // Ok_Click reads back.
        PvpInput.Text = articulo.Pvp.ToString("0.##", CultureInfo.InvariantCulture);
        _proveedorInicial = articulo.Proveedor;
        _familiaInicial = articulo.Familia;
    }

    private async void OnLoadedAsync(object? sender, RoutedEventArgs e)
    {
        // A failure in either list only warns and leaves the dialog usable, but items added before
        // the failure stay and the initial supplier and family are then not applied.
        try
        {
            var proveedores = await store.ListProveedoresAsync();
            foreach (var proveedor in proveedores)
                ProveedorInput.Items.Add(proveedor);
            var familias = await store.ListFamiliasAsync();
            foreach (var familia in familias)
                FamiliaInput.Items.Add(familia);
            if (!string.IsNullOrWhiteSpace(_proveedorInicial))
                ProveedorInput.Text = _proveedorInicial;
            if (!string.IsNullOrWhiteSpace(_familiaInicial))
                FamiliaInput.Text = _familiaInicial;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudieron cargar catálogos: {ex.Message}", "Telterel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        ConceptoInput.Focus();
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        var concepto = ConceptoInput.Text.Trim();
        if (concepto.Length < 3)
        {
            MessageBox.Show("El concepto debe tener al menos 3 caracteres.", "Telterel", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Commas become dots, so "12,50" parses as 12.5 under the invariant culture, and negative
        // prices are rejected.
        if (!double.TryParse(PvpInput.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var pvp) || pvp < 0)
        {
            MessageBox.Show("PVP inválido.", "Telterel", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A blank barcode, supplier or family is sent as null and the other text is trimmed, while
        // the last argument is always null.
        var dto = new ArticuloUpsertDto(
            NullIfEmpty(CodigoInput.Text),
            concepto,
            pvp,
            NullIfEmpty(ProveedorInput.Text),
            NullIfEmpty(FamiliaInput.Text),
            null);
        try
        {
            if (articuloId.HasValue)
            {
                var id = articuloId.Value;
                var ok = await store.ActualizarArticuloAsync(id, dto);
                // A false result means no product has that id, and the dialog stays open.
                if (!ok)
                {
                    MessageBox.Show("No se encontró el artículo.", "Telterel", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                ArticuloCreadoId = id;
                MessageBox.Show("Artículo actualizado.", "Telterel", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                var id = await store.CrearArticuloAsync(dto);
                ArticuloCreadoId = id;
                MessageBox.Show($"Artículo creado #{id}", "Telterel", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // The dialog stays open after an error, so the user can retry.
            var accion = articuloId.HasValue ? "actualizar" : "crear";
            MessageBox.Show($"No se pudo {accion} el artículo: {ex.Message}", "Telterel", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private void Cancelar_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
