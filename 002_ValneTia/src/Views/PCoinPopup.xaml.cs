/*
 * Popup that fetches the signed-in user's PCoin deposit details from the server with a bearer
 * access key and fills in the address, QR image, rate text and deposit summary. Loading starts
 * from the Loaded event. Each failure path that LoadAsync handles puts a message in IntroText and
 * returns, and any exception thrown in the request block is caught and logged. The fetched address
 * and details text stay in fields so the copy button can reuse them. Close requests go through
 * SafeClose, whose flag lets Close run only once.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ValneTia.Services;

namespace ValneTia.Views
{
    public partial class PCoinPopup : Window
    {
        /// <summary>
        /// A single static client is shared by every popup instance, and relative request paths
        /// resolve against its BaseAddress.
        /// </summary>
        private static readonly HttpClient _http = new()
            { BaseAddress = new Uri("https://valnetia.example") };

        private readonly string _accessKey;
        /// <summary>
        /// Set by the first SafeClose call, so later Close clicks or Escape presses return without
        /// calling Close again.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// Stays empty until the response carries a string address, and Copy_Click does nothing
        /// while it is empty.
        /// </summary>
        private string _address = "";
        private string _details = "";

        public PCoinPopup(string accessKey)
        {
            _accessKey = accessKey;
            InitializeComponent();
            Loaded += async (_, _) => await LoadAsync();
        }

        private void SafeClose()
        {
            if (_closing) return;
            _closing = true;
            // Any exception Close raises is swallowed.
            try { Close(); } catch { }
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            // A null, empty or whitespace key sends no request and only shows the sign-in hint.
            if (string.IsNullOrWhiteSpace(_accessKey))
            {
                IntroText.Text = Loc("pcoin.login_first",
                    "Sign in first, then open PCoin.");
                return;
            }
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, "/app/pcoin/deposit");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessKey);
                using var resp = await _http.SendAsync(req);
                // The body is read before the status check so that a failed response can be logged
                // together with its status code.
                var txt = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    IntroText.Text = Loc("pcoin.load_failed", "Could not load your deposit address.");
                    LogService.Warn($"[pcoin] /app/pcoin/deposit {(int)resp.StatusCode}: {txt}");
                    return;
                }

                using var doc = JsonDocument.Parse(txt);
                var root = doc.RootElement;
                // A missing or non-string address means deposits are unavailable. The address box
                // is hidden, and the QR, details and paused notice are left unchanged.
                if (!root.TryGetProperty("address", out var addrEl) ||
                    addrEl.ValueKind != JsonValueKind.String)
                {
                    IntroText.Text = Loc("pcoin.not_available", "PCoin deposits are not available yet.");
                    AddressBox.Visibility = Visibility.Collapsed;
                    return;
                }
                _address = addrEl.GetString() ?? "";
                AddressBox.Text = _address;

                // A missing rate_hint gives an empty string, so the text ends in "Rate: .". The
                // placeholder is replaced after lookup, so translations can keep {rate}.
                var rate = Str(root, "rate_hint");
                IntroText.Text = Loc("pcoin.intro",
                    "Mine PCN and send it to the address below to top up your ValneTia balance. Rate: {rate}.")
                    .Replace("{rate}", rate);

                if (root.TryGetProperty("qr", out var qrEl) && qrEl.ValueKind == JsonValueKind.String)
                {
                    var img = DecodeDataUriPng(qrEl.GetString());
                    if (img != null) { QrImage.Source = img; QrBorder.Visibility = Visibility.Visible; }
                }

                // GetInt32 throws on a non-numeric min_conf, and the catch below turns that into
                // the load-failed message. ToString returns a number's raw text (2.5 gives "2.5")
                // and a string without quotes.
                var minConf = root.TryGetProperty("min_conf", out var mc) ? mc.GetInt32() : 0;
                var minDep = root.TryGetProperty("min_deposit_pcn", out var md) ? md.ToString() : "1";
                var credited = "0"; double usd = 0;
                if (root.TryGetProperty("totals", out var tot))
                {
                    credited = Str(tot, "credited_pcn");
                    // credited_usd is formatted with four decimals, so 1.5 shows as $1.5000.
                    if (tot.TryGetProperty("credited_usd", out var cu)) usd = cu.GetDouble();
                }
                _details = $"Minimum deposit {minDep} PCN  ·  credited after {minConf} confirmations\n" +
                           $"Converted so far: {credited} PCN (${usd:F4})";
                DetailsText.Text = _details;

                // Only a literal JSON true counts as enabled. A missing value or the string "true"
                // shows the paused notice.
                var enabled = root.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.True;
                PausedText.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception ex)
            {
                IntroText.Text = Loc("pcoin.load_failed", "Could not load your deposit address.");
                LogService.Warn("[pcoin] error: " + ex.Message);
            }
        }

        private static string Str(JsonElement o, string name) =>
            o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? (e.GetString() ?? "") : "";

        /// <summary>
        /// A null LocalizationService instance, an empty result, or a lookup that returns the key
        /// itself all fall back to the supplied English text.
        /// </summary>
        private static string Loc(string key, string fallback)
        {
            var s = LocalizationService.I?[key];
            return (!string.IsNullOrEmpty(s) && s != key) ? s : fallback;
        }

        private static BitmapImage? DecodeDataUriPng(string? dataUri)
        {
            if (string.IsNullOrEmpty(dataUri)) return null;
            // Everything after the first "base64," is decoded whatever the declared media type.
            // The 7 skips the marker itself, so "data:image/png;base64,AAAA" yields "AAAA".
            var marker = dataUri.IndexOf("base64,", StringComparison.Ordinal);
            if (marker < 0) return null;
            try
            {
                var b64 = dataUri[(marker + 7)..];
                var bytes = Convert.FromBase64String(b64);
                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole stream during EndInit, and Freeze makes the image
                // read-only so it can be shared across threads.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = new MemoryStream(bytes);
                img.EndInit();
                img.Freeze();
                return img;
            }
            catch { return null; }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_address)) return;
            // Clipboard access can fail when another process holds it; then no confirmation is
            // shown.
            try { System.Windows.Clipboard.SetText(_address); } catch { return; }
            // The confirmation is put in front of the stored details instead of the current text,
            // so repeated clicks do not stack messages.
            DetailsText.Text = Loc("pcoin.copied", "Address copied.") + "\n" + _details;
        }

        /// <summary>
        /// UseShellExecute hands the URL to the system's default handler instead of trying to start
        /// it as an executable.
        /// </summary>
        private void Website_Click(object sender, RoutedEventArgs e)
            => System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("https://vendor.example") { UseShellExecute = true });

        private void Close_Click(object sender, RoutedEventArgs e) => SafeClose();

        private void Popup_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) SafeClose();
        }

        /// <summary>
        /// Pressing the left button on the window starts a window drag.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
    }
}
