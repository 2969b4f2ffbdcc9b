/*
 * Payment dialog for closing a sale: shows the total, takes the amount handed over and shows the
 * change as it is typed. Confirmar accepts a blank amount (Entregado null) or any readable amount,
 * and sets Confirmado and DialogResult; Cancelar or Escape closes without confirming.
 */
using System.Globalization;
using System.Windows;

namespace Telterel.Client.Views;

public partial class FinalizacionVentaWindow : Window
{
    private readonly double total;

    public bool Confirmado { get; private set; }

    /// <summary>Importe entregado por el cliente; null cuando se dejó vacío.</summary>
    public double? Entregado { get; private set; }

    public FinalizacionVentaWindow(double total)
    {
        this.total = total;
        InitializeComponent();
        TotalText.Text = $"${total:0.##}";
        Loaded += (_, _) => EntregadoInput.Focus();
    }

    /// <summary>
    /// Blank gives null; commas count as the decimal point, as in the article dialog, and a
    /// negative or unreadable amount gives false.
    /// </summary>
    private bool TryLeerEntregado(out double? entregado)
    {
        entregado = null;
        if (string.IsNullOrWhiteSpace(EntregadoInput.Text))
            return true;
        if (!double.TryParse(EntregadoInput.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var valor) || valor < 0)
            return false;
        entregado = valor;
        return true;
    }

    private void EntregadoInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        VueltoText.Text = !TryLeerEntregado(out var entregado) ? "Importe inválido"
            : entregado is null ? string.Empty
            : entregado >= total ? $"Vuelto: ${entregado - total:0.##}"
            : $"Falta: ${total - entregado:0.##}";
    }

    private void Confirmar_Click(object sender, RoutedEventArgs e)
    {
        if (!TryLeerEntregado(out var entregado))
        {
            MessageBox.Show("Importe entregado inválido.", "Telterel", MessageBoxButton.OK, MessageBoxImage.Warning);
            EntregadoInput.Focus();
            return;
        }

        Entregado = entregado;
        Confirmado = true;
        DialogResult = true;
    }
}
