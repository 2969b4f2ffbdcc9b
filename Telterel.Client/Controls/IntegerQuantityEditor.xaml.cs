/*
 * A text box with up and down buttons that keeps an integer Quantity in step with what the user
 * types; the control's own edits never push it below Minimum. Edits from the buttons, arrow keys,
 * typing, Enter and lost focus all go through ApplyQuantity. ApplyQuantity clamps the value, sets
 * the property, raises QuantityChanged when the value changed and rewrites the box. Two flags stop
 * the box and the property from feeding each other: syncingFromProperty is set while the box is
 * rewritten from the property, and updatingFromText while typed text sets the property.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telterel.Client.Controls;

/// <summary>Editor de cantidad entera: botones ▲/▼, teclas arriba/abajo y Enter para confirmar.</summary>
public partial class IntegerQuantityEditor : UserControl
{
    /// <summary>
    /// Defaults to 1 and binds two-way unless a binding says otherwise; changes made from outside
    /// reach the box through OnQuantityChanged.
    /// </summary>
    public static readonly DependencyProperty QuantityProperty =
        DependencyProperty.Register(
            nameof(Quantity),
            typeof(int),
            typeof(IntegerQuantityEditor),
            new FrameworkPropertyMetadata(
                1,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnQuantityChanged));

    /// <summary>
    /// Lower bound used when clamping, with no upper bound; a Quantity set from outside the control
    /// is not checked against it.
    /// </summary>
    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(
            nameof(Minimum),
            typeof(int),
            typeof(IntegerQuantityEditor),
            new PropertyMetadata(1));

    public static readonly RoutedEvent QuantityChangedEvent =
        EventManager.RegisterRoutedEvent(
            nameof(QuantityChanged),
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(IntegerQuantityEditor));

    public static readonly RoutedEvent CommitRequestedEvent =
        EventManager.RegisterRoutedEvent(
            nameof(CommitRequested),
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(IntegerQuantityEditor));

    private bool syncingFromProperty;
    private bool updatingFromText;

    public IntegerQuantityEditor()
    {
        InitializeComponent();
        // The box is filled on Loaded so that a value set or bound before the control loads is
        // shown.
        Loaded += (_, _) => SyncBoxFromProperty();
    }

    public int Quantity
    {
        get => (int)GetValue(QuantityProperty);
        set => SetValue(QuantityProperty, value);
    }

    public int Minimum
    {
        get => (int)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public event RoutedEventHandler QuantityChanged
    {
        add => AddHandler(QuantityChangedEvent, value);
        remove => RemoveHandler(QuantityChangedEvent, value);
    }

    public event RoutedEventHandler CommitRequested
    {
        add => AddHandler(CommitRequestedEvent, value);
        remove => RemoveHandler(CommitRequestedEvent, value);
    }

    public void FocusQuantityInput()
    {
        QuantityBox.Focus();
    }

    private static void OnQuantityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Skipped while typed text is being applied, so the box is not rewritten and the caret
        // does not jump while the user types.
        if (d is not IntegerQuantityEditor editor || editor.updatingFromText)
        {
            return;
        }

        editor.SyncBoxFromProperty();
    }

    private void SyncBoxFromProperty()
    {
        syncingFromProperty = true;
        QuantityBox.Text = Quantity.ToString(CultureInfo.InvariantCulture);
        QuantityBox.CaretIndex = QuantityBox.Text.Length;
        syncingFromProperty = false;
    }

    private void Up_Click(object sender, RoutedEventArgs e)
    {
        // The buttons are not focusable, so clicking them leaves focus in the box and does not
        // trigger a lost-focus commit.
        ApplyQuantity(Quantity + 1);
    }

    private void Down_Click(object sender, RoutedEventArgs e)
    {
        ApplyQuantity(Quantity - 1);
    }

    private void QuantityBox_LostFocus(object sender, RoutedEventArgs e)
    {
        CommitBoxText();
    }

    private void QuantityBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        QuantityBox.SelectAll();
    }

    private void QuantityBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The first click on an unfocused box is swallowed and only focuses it, so the select-all
        // done on keyboard focus is not undone by the click placing the caret.
        if (!QuantityBox.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            QuantityBox.Focus();
        }
    }

    private void QuantityBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:
                ApplyQuantity(Quantity + 1);
                e.Handled = true;
                break;
            case Key.Down:
                ApplyQuantity(Quantity - 1);
                e.Handled = true;
                break;
            case Key.Enter:
                // Text is committed before CommitRequested is raised, so handlers read the final,
                // clamped Quantity.
                CommitBoxText();
                RaiseEvent(new RoutedEventArgs(CommitRequestedEvent));
                e.Handled = true;
                break;
        }
    }

    private void QuantityBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (syncingFromProperty)
        {
            return;
        }

        // While typing, only whole numbers at or above Minimum are applied, and the box is not
        // rewritten; anything else waits for Enter or lost focus.
        if (int.TryParse(QuantityBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            && parsed >= Minimum)
        {
            updatingFromText = true;
            ApplyQuantity(parsed, syncBox: false);
            updatingFromText = false;
        }
    }

    private void CommitBoxText()
    {
        if (syncingFromProperty)
        {
            return;
        }

        // Text that does not parse, including empty or out-of-range input, reverts to the current
        // Quantity; a parsed value below Minimum is raised to it, e.g. Minimum 1 and "0" gives 1.
        if (!int.TryParse(QuantityBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            SyncBoxFromProperty();
            return;
        }

        ApplyQuantity(parsed);
    }

    private void ApplyQuantity(int value, bool syncBox = true)
    {
        // Pressing down at the minimum clamps to the same value, so nothing changes and no event
        // is raised, but the box is still rewritten.
        var clamped = Math.Max(Minimum, value);
        if (Quantity != clamped)
        {
            Quantity = clamped;
            RaiseEvent(new RoutedEventArgs(QuantityChangedEvent));
        }

        if (syncBox)
        {
            SyncBoxFromProperty();
        }
    }
}
