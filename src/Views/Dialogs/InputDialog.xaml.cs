/*
 * Prompts for a single or multi-line text value and returns it through ResultText and
 * DialogResult. OK stays disabled until the box holds non-whitespace text, and the box is focused
 * with the caret at the end when the window loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BastionFirewall.Views.Dialogs;

public partial class InputDialog : Window
{
    public InputDialog()
    {
        InitializeComponent();
        PreviewKeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        };
        Loaded += (s, e) =>
        {
            // Runs on Loaded so text set through InputText before showing is in place and the
            // caret lands after it.
            InputBox.Focus();
            InputBox.CaretIndex = InputBox.Text.Length;
        };
        // Called by hand so OK starts disabled for the initial empty text, before any typing
        // raises TextChanged.
        InputBox_TextChanged(null, null);
    }

    public string DialogTitle
    {
        get => TitleText.Text;
        set { TitleText.Text = value; Title = value; }
    }

    public string Message
    {
        get => MessageText.Text;
        set
        {
            MessageText.Text = value;
            MessageText.Visibility = string.IsNullOrWhiteSpace(value)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    public string InputText
    {
        get => InputBox.Text;
        // Null becomes an empty string so the box and the OK check never see null.
        set => InputBox.Text = value ?? string.Empty;
    }

    public string Placeholder
    {
        get => InputBox.Tag as string;
        set => InputBox.Tag = value;
    }

    public bool IsMultiline
    {
        get => InputBox.AcceptsReturn;
        set
        {
            InputBox.AcceptsReturn = value;
            InputBox.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
            // Multi-line mode lets the height grow with content; single-line mode fixes it at 36
            // and resets MinHeight, so MinTextHeight must be set after IsMultiline to take effect.
            if (value)
            {
                InputBox.Style = (Style)FindResource("MultilineTextBox");
                InputBox.Height = double.NaN;
            }
            else
            {
                InputBox.Style = null;
                InputBox.Height = 36;
                InputBox.MinHeight = 0;
            }
        }
    }

    public int MinTextHeight
    {
        get => (int)InputBox.MinHeight;
        set => InputBox.MinHeight = value;
    }

    public string OkText
    {
        get => OkButton.Content as string;
        set => OkButton.Content = value;
    }

    public string ResultText { get; private set; }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Returns early while OkButton is not yet assigned.
        if (OkButton == null)
        {
            return;
        }

        OkButton.IsEnabled = !string.IsNullOrWhiteSpace(InputBox.Text);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The text is returned as typed, without trimming.
        ResultText = InputBox.Text;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Escape closes without touching ResultText or DialogResult, so callers should check
        // DialogResult rather than ResultText alone.
        ResultText = null;
        DialogResult = false;
        Close();
    }
}
