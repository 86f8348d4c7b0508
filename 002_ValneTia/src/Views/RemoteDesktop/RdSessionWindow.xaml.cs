using System.Windows;
using ValneTia.Services;
using ValneTia.Services.RemoteDesktop.AndroidTarget;
using ValneTia.Services.RemoteDesktop.WinTarget;

namespace ValneTia.Views.RemoteDesktop;

/// <summary>
/// One device's live screen over H.264 through the relay (<c>StreamServerUrl</c>): the Windows
/// client, or its Android twin for Android devices. Closes with its launcher.
/// </summary>
public partial class RdSessionWindow : Window
{
    private readonly WinH264StreamClient _client;

    public string DeviceId { get; }

    public RdSessionWindow(RemoteDesktopWindow.DeviceItem device, ConfigService config, RemoteDesktopWindow owner)
    {
        InitializeComponent();
        DeviceId = device.DeviceId;
        Title = $"{device.DisplayName} ({device.Platform}, {device.ScreenWidth}×{device.ScreenHeight})";
        _client = device.Platform.Equals("android", StringComparison.OrdinalIgnoreCase)
            ? new AndroidH264StreamClient(config.StreamServerUrl, config.AccessKey)
            : new WinH264StreamClient(config.StreamServerUrl, config.AccessKey);
        _client.FrameReady += frame => Dispatcher.BeginInvoke(() =>
        {
            Screen.Source = frame;
            StatusText.Visibility = Visibility.Collapsed;
        });
        _client.StreamEnded += reason => Dispatcher.BeginInvoke(() =>
        {
            StatusText.Text = reason;
            StatusText.Visibility = Visibility.Visible;
        });
        Loaded += async (_, _) => await _client.ConnectAsync(DeviceId);

        EventHandler closeWithOwner = (_, _) => Close();
        owner.Closed += closeWithOwner;
        Closed += (_, _) =>
        {
            owner.Closed -= closeWithOwner;
            _client.Dispose();
        };
    }
}
