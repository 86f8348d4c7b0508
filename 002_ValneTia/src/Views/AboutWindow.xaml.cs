/*
 * Fills the about dialog with a version line and a channel badge, both built from values on
 * UpdateService, and handles its small set of interactions: the close button and Escape close it,
 * a left-button press drags it, and hyperlinks open outside the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValneTia.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();

        // Version line: "Version 1.0.376 · @eaccd0b", or "Version x+dev"
        // when no git sha is known.
        string ver = Services.UpdateService.CurrentVersion;
        string sha = Services.UpdateService.GitSha;
        // Takes the first seven characters of the sha, and keeps a shorter sha whole so Substring
        // cannot throw; a 40-character sha becomes 7 characters, while "dev" stays "dev".
        string shaShort = sha.Length >= 7 ? sha.Substring(0, 7) : sha;
        // The match is exact and case-sensitive, so only the literal "dev" gives the "+dev" form;
        // any other value shows as "@" plus the shortened sha.
        VersionText.Text = sha == "dev"
            ? $"Version {ver}+dev"
            : $"Version {ver} · @{shaShort}";

        // Channel badge — orange "DEV CHANNEL" in dev, green
        // "RELEASE CHANNEL" in release.
        var channel = Services.UpdateService.Channel;
        // Compared without regard to case, so "Dev" or "DEV" also gets the dev badge; any other
        // value, null included, falls through to the release badge.
        if (string.Equals(channel, "dev", System.StringComparison.OrdinalIgnoreCase))
        {
            ChannelBadgeText.Text = "DEV CHANNEL";
            ChannelBadge.Background = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xFF, 0xA6, 0x57));
        }
        else
        {
            ChannelBadgeText.Text = "RELEASE CHANNEL";
            ChannelBadge.Background = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x22, 0xC5, 0x5E));
        }
        // Runs after either branch, so the badge is visible once the window is constructed.
        ChannelBadge.Visibility = System.Windows.Visibility.Visible;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => DragMove();

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
            Close();
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Open the URL in the system browser without dismissing the dialog.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
        {
            UseShellExecute = true
        });
        // Marking the event handled stops the hyperlink's own navigation from also acting on the
        // link.
        e.Handled = true;
    }
}
