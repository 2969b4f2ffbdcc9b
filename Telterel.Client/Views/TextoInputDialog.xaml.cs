/*
 * Asks for one line of text under a given title and prompt, starting from an initial value.
 * Aceptar stores the text in Valor and returns true; Cancelar or Escape returns false.
 */
using System.Windows;

namespace Telterel.Client.Views;

public partial class TextoInputDialog : Window
{
    public string Valor { get; private set; }

    public TextoInputDialog(string titulo, string mensaje, string inicial)
    {
        InitializeComponent();
        Title = titulo;
        PromptText.Text = mensaje;
        ValorInput.Text = Valor = inicial;
        Loaded += (_, _) =>
        {
            ValorInput.Focus();
            ValorInput.SelectAll();
        };
    }

    private void Aceptar_Click(object sender, RoutedEventArgs e)
    {
        Valor = ValorInput.Text;
        DialogResult = true;
    }
}
