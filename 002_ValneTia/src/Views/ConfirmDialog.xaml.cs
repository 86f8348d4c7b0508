/*
 * Shows a modal yes/no prompt. The static Ask method builds the dialog, blocks on ShowDialog and
 * then returns the Result that the Yes, No, Escape or Enter handlers set before closing. Because
 * Result starts false, closing the window any other way counts as a no.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ValneTia.Views;

public partial class ConfirmDialog : Window
{
    /// <summary>
    /// Both brushes are static, so they are created once and shared by every dialog instance.
    /// </summary>
    private static readonly SolidColorBrush WarnBrush =
        new(Color.FromRgb(0xff, 0xb8, 0x4d));
    private static readonly SolidColorBrush DangerBrush =
        new(Color.FromRgb(0xf8, 0x51, 0x49));

    public bool Result { get; private set; }

    private ConfirmDialog(string title, string message,
                          string yesText, string noText, bool yesIsDanger)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        YesButton.Content = yesText;
        NoButton.Content = noText;
        // In danger mode both the glyph and its colour change; otherwise only the colour is set
        // and the glyph stays as the markup defines it.
        if (yesIsDanger)
        {
            IconText.Text = "\uE7BA"; // warning triangle
            IconText.Foreground = DangerBrush;
        }
        else
        {
            IconText.Foreground = WarnBrush;
        }
    }

    public static bool Ask(Window? owner, string title, string message,
                           string yesText = "Yes", string noText = "Cancel",
                           bool yesIsDanger = false)
    {
        // A null owner leaves the dialog without an owner window.
        var dlg = new ConfirmDialog(title, message, yesText, noText, yesIsDanger)
        {
            Owner = owner
        };
        dlg.ShowDialog();
        // Read only after ShowDialog returns, so the prompt has already closed.
        return dlg.Result;
    }

    private void Yes_Click(object sender, RoutedEventArgs e)
    {
        Result = true;
        Close();
    }

    private void No_Click(object sender, RoutedEventArgs e)
    {
        Result = false;
        Close();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape answers no and Enter answers yes, each closing at once.
        if (e.Key == Key.Escape) { Result = false; Close(); }
        else if (e.Key == Key.Enter) { Result = true; Close(); }
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Any failure from DragMove, for example when the button is no longer held down, is
        // ignored.
        try { DragMove(); } catch { }
    }
}
