using System.Windows;
using System.Windows.Controls;
using ValneTia.Services;

namespace ValneTia.Views;

public partial class ShareDeviceDialog : Window
{
    private readonly string _deviceId;
    private readonly string _serverUrl;
    private readonly string _accessKey;

    public ShareDeviceDialog(string deviceId, string deviceName, string serverUrl, string accessKey)
    {
        InitializeComponent();
        _deviceId = deviceId; _serverUrl = serverUrl; _accessKey = accessKey;
        HeaderText.Text = $"Share {deviceName}";
        foreach (var (label, _) in ShareOptions.ExpiryPresets) ExpiryCombo.Items.Add(label);
        // Defaults to the "1 month" preset; if no preset has that label FindIndex gives -1, so the
        // first preset is used.
        ExpiryCombo.SelectedIndex = Math.Max(0,
            Array.FindIndex(ShareOptions.ExpiryPresets, p => p.Label == "1 month"));
        // The list is loaded after the window shows, so a slow or failing request leaves the
        // dialog usable with the error in StatusText.
        Loaded += async (_, __) => await RefreshAsync();
    }

    /// Edit turns on View too (control implies view) — never produce an invalid grant.
    private void Perm_Changed(object sender, RoutedEventArgs e)
    {
        // Checking Control forces View on, but unchecking View does not clear Control; Share_Click
        // re-applies the rule so the sent grant stays valid.
        if (ChkInputControl.IsChecked == true) ChkScreenView.IsChecked = true;
    }

    private async Task RefreshAsync()
    {
        try
        {
            var rows = (await DeviceShareApi.ListSharesAsync(_serverUrl, _accessKey, _deviceId))
                .Select(s => new ShareItem
                {
                    Id = s.Id,
                    Email = s.GranteeEmail + (s.Pending ? "  (pending)" : ""),
                    Sub = s.Permissions.Summary() + " · expires " + DeviceShareInfo.FmtExpiry(s.ExpiresAt),
                })
                .ToList();
            SharesList.ItemsSource = rows;
            // The hint sits outside the list and must be toggled by hand; an empty list shows it.
            EmptyHint.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private async void Share_Click(object sender, RoutedEventArgs e)
    {
        var email = (EmailBox.Text ?? "").Trim();
        if (string.IsNullOrEmpty(email)) { StatusText.Text = "Enter an email"; return; }
        var perms = new SharePermissions
        {
            ScreenView = ChkScreenView.IsChecked == true,
            InputControl = ChkInputControl.IsChecked == true,
            RunCommand = ChkRunCommand.IsChecked == true,
            RunPlugin = ChkRunPlugin.IsChecked == true,
            Manage = ChkManage.IsChecked == true,
        };
        // Repeats the control-implies-view rule in case the checkboxes were changed in some other
        // order.
        if (perms.InputControl) perms.ScreenView = true;
        if (!perms.Any()) { StatusText.Text = "Pick at least one permission"; return; }
        // SelectedIndex is -1 when nothing is selected; clamping to 0 picks the first preset
        // instead of throwing.
        var hours = ShareOptions.ExpiryPresets[Math.Max(0, ExpiryCombo.SelectedIndex)].Seconds;
        // Disabling the button stops a double click from sending the same share twice; finally
        // re-enables it even on failure.
        ShareBtn.IsEnabled = false; StatusText.Text = "Sharing…";
        try
        {
            await DeviceShareApi.ShareAsync(_serverUrl, _accessKey, _deviceId, email, perms, hours);
            StatusText.Text = "Shared ✓"; EmailBox.Text = "";
            await RefreshAsync();
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally { ShareBtn.IsEnabled = true; }
    }

    private async void Revoke_Click(object sender, RoutedEventArgs e)
    {
        // Tag holds the share Id bound from ShareItem; anything other than an int is ignored.
        if (sender is Button b && b.Tag is int sid)
        {
            try { await DeviceShareApi.UnshareAsync(_serverUrl, _accessKey, _deviceId, sid); await RefreshAsync(); }
            catch (Exception ex) { StatusText.Text = ex.Message; }
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private sealed class ShareItem
    {
        public int Id { get; set; }
        public string Email { get; set; } = "";
        public string Sub { get; set; } = "";
    }
}
