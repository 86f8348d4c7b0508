/*
 * Backs the referral window, which loads referral details from the server once the window has
 * loaded and lets the user move PCN to account credit or to a PCoin address. LoadAsync fills every
 * field from one JSON response and records the balance in _balancePcn. ReadAmount checks typed
 * amounts against that balance. The convert and withdraw handlers build a JSON body and pass it to
 * PostAsync, which guards against overlapping requests with _busy and calls LoadAsync again after
 * a success.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ValneTia.Helpers;
using ValneTia.Services;

namespace ValneTia.Views;

/// <summary>
/// The referral window, in-client.
///
/// Shows the referral link and counts, and lets the PCN balance be moved — straight across
/// into account credit, or out to a PCoin address.
///
/// The amount is capped by the balance the server last reported; this only stops someone asking.
/// </summary>
public partial class ReferralWindow : Window
{
    private readonly ConfigService _config;
    private double _balancePcn;
    private bool _busy;

    public ReferralWindow(ConfigService config)
    {
        InitializeComponent();
        _config = config;
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Trimming the trailing slash lets each path, which starts with "/", join with exactly one
    /// slash.
    /// </summary>
    private string Base => (_config.ServerUrl ?? "https://app.example").TrimEnd('/');

    private async System.Threading.Tasks.Task LoadAsync()
    {
        try
        {
            var raw = await HttpClientHelper.GetJsonAsync($"{Base}/app/referral?key={_config.AccessKey}", _config.AccessKey, 10);
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            // Only a JSON true counts as enabled; a missing flag, false or a string hides the
            // actions. Counts and balance are then left as they were.
            if (!root.TryGetProperty("enabled", out var en) || en.ValueKind != JsonValueKind.True)
            {
                SubText.Text = "The referral programme is not running yet.";
                ActionRow.Visibility = Visibility.Collapsed;
                return;
            }

            LinkBox.Text = root.TryGetProperty("link", out var l) ? l.GetString() ?? "" : "";

            // Missing or non-numeric fields come back as 0 from GetNum, so the text shows "$0"
            // rather than failing.
            var gift = GetNum(root, "signup_gift_usd");
            var min = GetNum(root, "qualify_min_usd");
            var reward = GetNum(root, "reward_pcn");
            SubText.Text = $"Share your link. Whoever signs up with it gets ${gift:0.##} extra credit, " +
                           $"and once they top up ${min:0.##} or more you get {reward:0.##} PCN.";

            if (root.TryGetProperty("counts", out var c))
            {
                // Counts are formatted in invariant culture, so a count of 3 shows as "3".
                InvitedCount.Text = GetNum(c, "invited").ToString(CultureInfo.InvariantCulture);
                QualifiedCount.Text = GetNum(c, "qualified").ToString(CultureInfo.InvariantCulture);
                PaidCount.Text = GetNum(c, "paid").ToString(CultureInfo.InvariantCulture);
            }
            if (root.TryGetProperty("pcn", out var p))
            {
                // If "pcn" is absent, _balancePcn keeps the value from any earlier load. Balances
                // under 1 get four decimals (0.05 shows "0.0500 PCN"), others two (12.3 shows
                // "12.30 PCN").
                _balancePcn = GetNum(p, "balance");
                PcnBalance.Text = _balancePcn < 1
                    ? $"{_balancePcn:F4} PCN"
                    : $"{_balancePcn:F2} PCN";
            }

            // The pool counts as exhausted only when pool.exhausted is a JSON true.
            var exhausted = root.TryGetProperty("pool", out var pool)
                && pool.TryGetProperty("exhausted", out var ex) && ex.ValueKind == JsonValueKind.True;
            var fallback = GetNum(root, "fallback_usd");
            PoolNote.Text = exhausted
                ? $"The PCN pool is finished — new referrals now reward ${fallback:0.##} in credit instead."
                : "\"Use it here\" turns PCN into account credit straight away — no wallet needed. " +
                  "Withdrawals are sent by hand, so they are not instant.";

            // The action row shows only for a positive balance. The amount is prefilled with the
            // whole balance, cut down to at most four decimals so it never exceeds the balance, in
            // invariant form (12.34567 becomes "12.3456").
            ActionRow.Visibility = _balancePcn > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_balancePcn > 0) AmountBox.Text = Math.Round(_balancePcn, 4, MidpointRounding.ToZero).ToString("0.####", CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            // Network, parse and JSON type errors all end here, and the actions are hidden so no
            // request uses stale or zero values.
            LogService.Warn("[referral] load failed: " + ex.Message);
            SubText.Text = "Could not load your referral details. Please try again shortly.";
            ActionRow.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Returns 0 for a missing property or any non-number kind, including null and numeric strings.
    /// </summary>
    private static double GetNum(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0d;

    /// <summary>
    /// Errors show in red and successes in green, in the same status line.
    /// </summary>
    private void Say(string message, bool bad = false)
    {
        StatusText.Text = message;
        StatusText.Foreground = bad ? Brushes.IndianRed : Brushes.MediumSeaGreen;
        StatusText.Visibility = Visibility.Visible;
    }

    private double? ReadAmount()
    {
        var raw = (AmountBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(raw)) { Say("Enter an amount.", true); return null; }
        // Parsing is invariant with NumberStyles.Float, which does not allow thousands separators.
        // So "1,5" is rejected, and the user must type "1.5".
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        {
            Say("Enter a number greater than zero, using a dot for decimals.", true);
            return null;
        }
        // Checked against the balance from the last load, not a fresh server value.
        if (amount > _balancePcn) { Say("That is more than you have.", true); return null; }
        return amount;
    }

    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
        // _busy drops clicks while a request is running, so a second click cannot send a second
        // request.
        if (_busy) return;
        var amount = ReadAmount();
        if (amount is null) return;

        // The "R" format writes the double so it parses back to the same value, keeping the body's
        // amount equal to the checked amount.
        await PostAsync("/app/referral/convert",
            "{\"amount_pcn\":" + amount.Value.ToString("R", CultureInfo.InvariantCulture) + "}",
            "Added to your balance.");
    }

    private async void Withdraw_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var amount = ReadAmount();
        if (amount is null) return;

        var addr = (AddressBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(addr))
        {
            // The "pc1q" prefix is only mentioned to the user; the only check here is that the
            // address is not empty.
            Say("Enter the PCoin address to send to. It starts with pc1q.", true);
            return;
        }
        // Strips the characters that would break the JSON body.
        addr = addr.Replace("\"", "").Replace("\\", "");

        await PostAsync("/app/referral/withdraw",
            $"{{\"amount_pcn\":{amount.Value.ToString("R", CultureInfo.InvariantCulture)},\"address\":\"{addr}\"}}",
            "Requested. It is sent by hand, so give it a little time.");
    }

    /// <summary>
    /// Both action buttons stay disabled from the start of the request through the reload that
    /// follows a success. The finally block re-enables them after a success, an error reply or an
    /// exception.
    /// </summary>
    private async System.Threading.Tasks.Task PostAsync(string path, string body, string okMessage)
    {
        _busy = true;
        ConvertBtn.IsEnabled = WithdrawBtn.IsEnabled = false;
        try
        {
            var raw = await HttpClientHelper.PostJsonAsync($"{Base}{path}?key={_config.AccessKey}", body, _config.AccessKey, 20);
            using var doc = JsonDocument.Parse(raw);
            // Any reply with an "error" property is treated as a failure. Known codes get a plain
            // message, and unknown ones are shown raw in brackets.
            if (doc.RootElement.TryGetProperty("error", out var err))
            {
                var code = err.GetString() ?? "";
                var human = code switch
                {
                    "rate_unavailable" => "The PCN price is unavailable right now — nothing was taken. Try again shortly.",
                    "bad_address" => "That does not look like a PCoin address. It should start with pc1q.",
                    "insufficient_pcn" => "That is more than you have.",
                    _ => "Could not complete that (" + code + ").",
                };
                Say(human, true);
                return;
            }
            // Reloading refreshes the balance and refills the amount box with the new full
            // balance.
            Say(okMessage);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            LogService.Warn("[referral] " + path + " failed: " + ex.Message);
            Say("Could not reach the server. Nothing was changed.", true);
        }
        finally
        {
            _busy = false;
            ConvertBtn.IsEnabled = WithdrawBtn.IsEnabled = true;
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Setting the clipboard can throw if another process holds it. A failure is only
            // logged and shows no status.
            Clipboard.SetText(LinkBox.Text ?? "");
            Say("Link copied.");
        }
        catch (Exception ex)
        {
            LogService.Warn("[referral] clipboard: " + ex.Message);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Window_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) Close(); }
    /// <summary>
    /// Dragging the window starts only while the left button is down. DragMove can throw otherwise,
    /// and any exception is ignored.
    /// </summary>
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } }
    }
}
