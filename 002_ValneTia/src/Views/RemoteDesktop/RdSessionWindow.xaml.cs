using System.Windows;
using System.Windows.Input;
using ValneTia.Services;
using ValneTia.Services.RemoteDesktop.AndroidTarget;
using ValneTia.Services.RemoteDesktop.Targets;
using ValneTia.Services.RemoteDesktop.WinTarget;

namespace ValneTia.Views.RemoteDesktop;

/// <summary>
/// One device's live screen over H.264 through the relay (<c>StreamServerUrl</c>): the Windows
/// client, or its Android twin for Android devices, whose touch and keys go back through
/// AndroidRdTarget. Closes with its launcher.
/// </summary>
public partial class RdSessionWindow : Window
{
    private readonly WinH264StreamClient _client;
    private readonly InputBridgeWsClient? _inputBridge;
    private readonly IRdTarget? _input;
    private bool _pressed;

    public string DeviceId { get; }

    public RdSessionWindow(RemoteDesktopWindow.DeviceItem device, ConfigService config, RemoteDesktopWindow owner)
    {
        InitializeComponent();
        DeviceId = device.DeviceId;
        Title = $"{device.DisplayName} ({device.Platform}, {device.ScreenWidth}×{device.ScreenHeight})";
        bool android = device.Platform.Equals("android", StringComparison.OrdinalIgnoreCase);
        // The Android client is a subclass, so both kinds fit the one field.
        _client = android
            ? new AndroidH264StreamClient(config.StreamServerUrl, config.AccessKey)
            : new WinH264StreamClient(config.StreamServerUrl, config.AccessKey);
        // Only Android devices get input. For other platforms _input stays null and Send does
        // nothing.
        if (android)
        {
            _inputBridge = new InputBridgeWsClient(config.StreamServerUrl, config.AccessKey);
            _input = new AndroidRdTarget(_inputBridge);
            Loaded += async (_, _) =>
            {
                // A failed bridge connection is only logged. The picture still streams, and later
                // input sends fail and are logged one by one.
                try { await _inputBridge.ConnectAsync(DeviceId); }
                catch (Exception ex) { LogService.Warn($"[rd-session] input bridge: {ex.Message}"); }
            };
        }
        // Marshalled to the dispatcher so these events can be raised from any thread and still
        // touch the controls.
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

        // Removed on close so the launcher no longer holds this window or closes it a second time.
        EventHandler closeWithOwner = (_, _) => Close();
        owner.Closed += closeWithOwner;
        Closed += (_, _) =>
        {
            owner.Closed -= closeWithOwner;
            _client.Dispose();
            _inputBridge?.Dispose();
        };
    }

    // ── Input (Android) ───────────────────────────────────────────────────

    /// <summary>The mouse position on the picture, in the device's screen pixels.</summary>
    private Point DevicePoint(MouseEventArgs e)
    {
        var p = e.GetPosition(Screen);
        // Scales from the shown picture to device pixels. With a 1080-px-wide device shown 540 px
        // wide, x 100 becomes 200. Before layout or before the stream knows its width, the raw
        // element position is sent.
        return Screen.ActualWidth > 0 && Screen.ActualHeight > 0 && _client.ScreenWidth > 0
            ? new Point(p.X * _client.ScreenWidth / Screen.ActualWidth, p.Y * _client.ScreenHeight / Screen.ActualHeight)
            : p;
    }

    private void Send(Func<IRdTarget, Task> action)
    {
        if (_input == null) return;
        // Fire-and-forget: input is never awaited, and a failure is only logged.
        _ = action(_input).ContinueWith(t => LogService.Warn($"[rd-session] input: {t.Exception?.GetBaseException().Message}"),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private void Screen_MouseDown(object sender, MouseButtonEventArgs e)
    {
        var p = DevicePoint(e);
        _pressed = true;
        // Capture keeps MouseUp coming even when the button is released outside the picture, so
        // _pressed is always reset.
        Screen.CaptureMouse();
        Send(t => t.MouseDownAsync(p.X, p.Y));
    }

    private void Screen_MouseUp(object sender, MouseButtonEventArgs e)
    {
        var p = DevicePoint(e);
        _pressed = false;
        Screen.ReleaseMouseCapture();
        Send(t => t.MouseUpAsync(p.X, p.Y));
    }

    private void Screen_MouseMove(object sender, MouseEventArgs e)
    {
        // Moves are sent only while a button is held, as drags.
        if (!_pressed) return;
        var p = DevicePoint(e);
        Send(t => t.MouseMoveAsync(p.X, p.Y));
    }

    private void Screen_RightClick(object sender, MouseButtonEventArgs e)
    {
        var p = DevicePoint(e);
        Send(t => t.RightClickAsync(p.X, p.Y));
    }

    private void Screen_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        var p = DevicePoint(e);
        // One wheel notch is 120. A delta of 240 sends 2 steps, and a delta below 120 still sends
        // 1. The sign gives the direction.
        Send(t => t.ScrollAsync(p.X, p.Y, Math.Sign(e.Delta), Math.Max(1, Math.Abs(e.Delta) / 120)));
    }

    private void Window_TextInput(object sender, TextCompositionEventArgs e)
    {
        // Control characters are skipped here. Enter, Back and Tab go through the NavKey mapping
        // instead.
        if (!string.IsNullOrEmpty(e.Text) && !char.IsControl(e.Text[0])) Send(t => t.CharAsync(e.Text));
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+V sends the local clipboard text rather than a key press.
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && Clipboard.ContainsText())
        {
            var text = Clipboard.GetText();
            Send(t => t.PasteAsync(text));
            e.Handled = true;
            return;
        }
        NavKey? key = e.Key switch
        {
            Key.Back => NavKey.Back, Key.Delete => NavKey.Delete, Key.Home => NavKey.Home,
            Key.Enter => NavKey.Enter, Key.Tab => NavKey.Tab, Key.Left => NavKey.Left,
            Key.Up => NavKey.Up, Key.Right => NavKey.Right, Key.Down => NavKey.Down, _ => null,
        };
        // Only mapped keys are handled. Others go on to become text input.
        if (key is { } k) { Send(t => t.NavKeyAsync(k)); e.Handled = true; }
    }
}
