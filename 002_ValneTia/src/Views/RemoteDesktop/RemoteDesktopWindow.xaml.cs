using System.Collections.ObjectModel;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using ValneTia.Domain.Net;
using ValneTia.Services;

namespace ValneTia.Views.RemoteDesktop;

/// <summary>The account's online devices (<c>GET {ServerUrl}/devices/online</c>); Connect opens one's screen.</summary>
public partial class RemoteDesktopWindow : Window
{
    public sealed class DeviceItem
    {
        public string DeviceId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Platform { get; set; } = "";
        public string IpAddress { get; set; } = "";
        /// <summary>
        /// The online list gives no screen size, so the session title always shows these defaults.
        /// </summary>
        public int ScreenWidth { get; set; } = 1920;
        public int ScreenHeight { get; set; } = 1080;
        public bool IsOnline { get; set; }
    }

    private readonly ConfigService _config;
    private readonly ObservableCollection<DeviceItem> _devices = new();

    public RemoteDesktopWindow(ConfigService config)
    {
        _config = config;
        InitializeComponent();
        DeviceList.ItemsSource = _devices;
        Loaded += async (_, _) => await LoadDevicesAsync();
    }

    private async Task LoadDevicesAsync()
    {
        try
        {
            // Each load uses its own client, which gives up after 15 seconds.
            using var http = AiHttpClientFactory.Create(TimeSpan.FromSeconds(15));
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _config.AccessKey);
            // TrimEnd keeps a trailing slash in ServerUrl from doubling in the path.
            var body = await http.GetStringAsync($"{_config.ServerUrl.TrimEnd('/')}/devices/online");
            using var doc = JsonDocument.Parse(body);
            // A body that fails to parse leaves the old list in place. A missing "devices" or
            // device field after this point leaves the list empty or only partly filled.
            _devices.Clear();
            foreach (var d in doc.RootElement.GetProperty("devices").EnumerateArray())
            {
                var item = new DeviceItem
                {
                    DeviceId = d.GetProperty("device_id").GetString() ?? "",
                    DisplayName = d.GetProperty("device_name").GetString() ?? "",
                    Platform = d.GetProperty("platform").GetString() ?? "",
                    IsOnline = true,
                };
                // This computer's own device is left out of the list.
                if (item.DeviceId != _config.DeviceId) _devices.Add(item);
            }
            StatusText.Text = $"{_devices.Count} device(s) online.";
        }
        catch (Exception ex)
        {
            LogService.Warn($"[rd] device list failed: {ex.Message}");
            StatusText.Text = $"Device list failed: {ex.Message}";
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadDevicesAsync();

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (DeviceList.SelectedItem is DeviceItem device) new RdSessionWindow(device, _config, this).Show();
    }
}
