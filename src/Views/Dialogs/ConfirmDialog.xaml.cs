/*
 * Shows a configurable confirmation prompt whose properties write straight into named XAML
 * controls and whose answer is read from DialogResult. Setting CanClose to false locks the window
 * so only OK can close it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace BastionFirewall.Views.Dialogs;

public partial class ConfirmDialog : Window
{
    private bool _isDanger;

    public bool CanClose { get; set; } = true;

    public ConfirmDialog()
    {
        InitializeComponent();
        PreviewKeyDown += (s, e) =>
        {
            // Escape respects the same CanClose lock as OnClosing.
            if (e.Key == Key.Escape && CanClose)
            {
                Close();
            }
        };
    }

    public string DialogTitle
    {
        get => TitleText.Text;
        set { TitleText.Text = value; Title = value; }
    }

    public string Message
    {
        get => MessageText.Text;
        set => MessageText.Text = value;
    }

    public string OkText
    {
        get => OkButton.Content as string;
        set => OkButton.Content = value;
    }

    public string CancelText
    {
        get => CancelButton.Content as string;
        set => CancelButton.Content = value;
    }

    public bool IsDanger
    {
        get => _isDanger;
        set
        {
            _isDanger = value;
            // Setting false only records the flag; it does not restore the normal icon, brushes or
            // button style after an earlier true.
            if (!value)
            {
                return;
            }

            IconText.Text = "\uEA6C";
            IconText.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
            IconCircle.Background = (System.Windows.Media.Brush)FindResource("DangerLightBrush");
            OkButton.Style = (Style)FindResource("DangerButton");
        }
    }

    public bool HideCancel
    {
        // These properties are write-only and can only hide a control; passing false leaves its
        // visibility unchanged.
        set
        {
            if (value && CancelButton != null)
            {
                CancelButton.Visibility = Visibility.Collapsed;
            }
        }
    }

    public bool HideCloseButton
    {
        set
        {
            if (value && CloseButton != null)
            {
                CloseButton.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// While CanClose is false every close request is cancelled (Escape, Cancel, the header close
    /// button) except OK, which sets it back to true before closing.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!CanClose)
        {
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // CanClose is reset before DialogResult is set, since setting DialogResult on a modal
        // window starts closing it and OnClosing would otherwise cancel the close.
        CanClose = true;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
