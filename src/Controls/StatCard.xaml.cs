/*
 * A reusable card control that exposes an icon glyph, title, value, hint text and accent brush as
 * WPF dependency properties, so XAML can bind, style and animate them. Each CLR property only
 * wraps GetValue and SetValue; the markup loaded by InitializeComponent consumes the values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BastionFirewall.Controls;

public partial class StatCard : UserControl
{
    /// <summary>
    /// Defaults apply until a value is set: a fixed glyph string for Icon, an empty Title and Hint,
    /// "0" for Value and a DodgerBlue Accent.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(string), typeof(StatCard), new PropertyMetadata("\uEA74"));
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(StatCard), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(StatCard), new PropertyMetadata("0"));
    public static readonly DependencyProperty HintProperty =
        DependencyProperty.Register(nameof(Hint), typeof(string), typeof(StatCard), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(StatCard), new PropertyMetadata(Brushes.DodgerBlue));

    public StatCard()
    {
        InitializeComponent();
    }

    /// <summary>
    /// WPF sets these properties from XAML and bindings through SetValue directly, so logic added
    /// to these wrappers would be skipped in those cases.
    /// </summary>
    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string Hint
    {
        get => (string)GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }

    public Brush Accent
    {
        get => (Brush)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }
}
