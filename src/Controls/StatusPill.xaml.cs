/*
 * A small labelled pill control with two string dependency properties, Text and Kind, which its
 * markup reads. Kind defaults to "info" and Text to empty.
 */
using System.Windows;
using System.Windows.Controls;

namespace BastionFirewall.Controls;

public partial class StatusPill : UserControl
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(StatusPill), new PropertyMetadata(string.Empty));
    /// <summary>
    /// Kind is a free-form string, not an enum, so any value can be assigned and nothing here
    /// checks it.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(string), typeof(StatusPill), new PropertyMetadata("info"));

    public StatusPill()
    {
        InitializeComponent();
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string Kind
    {
        get => (string)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }
}
