using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using ValneTia.Services;

namespace ValneTia.Views;

public partial class TopUpPopup : Window
{
    /// Shared across the app so the TLS connection to the API is reused — the first top-up request
    /// otherwise pays a cold connect + handshake (several seconds) before it can even be sent.
    private static readonly HttpClient _http = new() { BaseAddress = new Uri("https://licensing.example") };
    private readonly string _accessKey;

    public double? SelectedAmount { get; private set; }
    public string Credits { get; }
    public TopUpPopup(string credits, string accessKey)
    {
        Credits = credits;
        _accessKey = accessKey;
        InitializeComponent();
        DataContext = this;
    }

    private bool _closing;
    private void SafeClose()
    {
        if (_closing) return;
        _closing = true;
        // Close and Deactivated can both arrive while closing; the flag makes only the first call
        // close, and a throwing Close is swallowed.
        try { Close(); } catch { /* window may already be closing; ignore */ }
    }

    private async void Amount_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement btn || btn.Tag is not string tag ||
            !double.TryParse(tag, out var amount)) return;
        SelectedAmount = amount;
        StatusText.Text = $"Creating invoice for ${amount:F0}…";
        // The amount is recorded before the login check, so SelectedAmount is set even when no
        // request is sent.
        if (string.IsNullOrWhiteSpace(_accessKey)) { StatusText.Text = "Log in first, then top up."; return; }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "/app/topup");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessKey);
            req.Content = JsonContent.Create(new { amount_usd = amount });
            using var resp = await _http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // Shows the server's "error" field when the body is JSON with one; otherwise the
                // raw body is shown.
                string msg; try { msg = JsonDocument.Parse(body).RootElement.GetProperty("error").GetString() ?? body; } catch { msg = body; }
                StatusText.Text = "Error: " + msg;
                LogService.Warn($"[topup] /app/topup {(int)resp.StatusCode}: {body}");
                return;
            }
            // A success body without checkout_url throws here and ends up in the catch below.
            string? url = JsonDocument.Parse(body).RootElement.GetProperty("checkout_url").GetString();
            if (string.IsNullOrWhiteSpace(url)) { StatusText.Text = "Error: no checkout URL returned"; return; }
            StatusText.Text = "Opening NOWPayments checkout…";
            // UseShellExecute hands the URL to the default browser; without it .NET would try to
            // run the URL as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            // Waits briefly so the browser can take focus before the popup closes.
            await Task.Delay(400);   // let the browser take focus before the popup goes
            SafeClose();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error: " + ex.Message;
            LogService.Warn("[topup] error: " + ex.Message);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        SafeClose();
    }

    private void Window_Deactivated(object? sender, EventArgs e)
    {
        // Clicking outside the popup closes it, but only after load, so activation changes while
        // opening don't close it early.
        if (IsLoaded) SafeClose();
    }

    private void Popup_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape calls Close directly and so skips the _closing guard.
        if (e.Key == Key.Escape) Close();
    }

    private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        DragMove();
    }
}
