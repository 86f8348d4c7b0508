using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using ValneTia.Helpers;
using ValneTia.Services;
using ValneTia.Services.Mesh;
using ValneTia.ViewModels;
using ValneTia.Views.RemoteDesktop;
using WinForms = System.Windows.Forms;

namespace ValneTia.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly ConfigService _config;
    private readonly WinForms.NotifyIcon _tray;
    private ChatTabViewModel? _shownTab;
    private bool _exiting;
    private bool _syncingModel;

    public MainWindow(MainViewModel vm, ConfigService config)
    {
        _vm = vm;
        _config = config;
        InitializeComponent();
        DataContext = vm;
        _tray = CreateTray();
        // The view follows SelectedTab changes from the view model, not only tab-strip clicks.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.SelectedTab)) ShowTab(vm.SelectedTab);
        };
        Loaded += async (_, _) =>
        {
            // StartAsync runs first so that SelectedTab is set before ShowTab reads it.
            await vm.StartAsync();
            ShowTab(vm.SelectedTab);
            // The automatic check passes manual false: it shows nothing when there is no update
            // and only logs when the check fails.
            await CheckForUpdatesAsync(manual: false);
        };
    }

    // ── Tray ──────────────────────────────────────────────────────────────

    private WinForms.NotifyIcon CreateTray()
    {
        var menu = new WinForms.ContextMenuStrip { Renderer = new DarkMenuRenderer() };
        menu.Items.Add("Show / hide", null, (_, _) => ToggleVisible());
        menu.Items.Add("Logs", null, (_, _) => LogViewerWindow.ShowOrFocus());
        menu.Items.Add("Check for updates", null, async (_, _) => await CheckForUpdatesAsync(manual: true));
        menu.Items.Add("ValneTia Browser…", null, async (_, _) => await ShowBrowserInstallAsync(App.Services.GetRequiredService<BrowserInstaller>()));
        menu.Items.Add("ValneTia Figma…", null, async (_, _) => await OpenFigmaAsync());
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitApp());
        var tray = new WinForms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "ValneTia",
            ContextMenuStrip = menu,
            Visible = true,
        };
        tray.DoubleClick += (_, _) => ToggleVisible();
        return tray;
    }

    private void ToggleVisible()
    {
        if (IsVisible) { Hide(); return; }
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void ExitApp()
    {
        // Set before Shutdown so Window_Closing lets the close through instead of cancelling it
        // and hiding the window.
        _exiting = true;
        _vm.SaveTabs();
        // Tabs are disposed only after SaveTabs has taken their state.
        foreach (var tab in _vm.Tabs) tab.Dispose();
        // Hidden before disposal so the icon leaves the notification area at once.
        _tray.Visible = false;
        _tray.Dispose();
        Application.Current.Shutdown();
    }

    /// <summary>Closing the window keeps the program in the tray; Exit in the tray ends it.</summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_exiting) return;
        e.Cancel = true;
        _vm.SaveTabs();
        Hide();
    }

    // ── The selected tab ──────────────────────────────────────────────────

    private void ShowTab(ChatTabViewModel? tab)
    {
        // Re-showing the same tab only refreshes the models. Subscribing again would attach every
        // handler twice.
        if (_shownTab == tab) { RefreshModels(); return; }
        if (_shownTab != null)
        {
            // Detaches from the old tab so its stream no longer writes into this view.
            _shownTab.StreamingDelta -= OnStreamingDelta;
            _shownTab.StreamingFinished -= OnStreamingFinished;
            _shownTab.ChatCleared -= OnStreamingFinished;
            _shownTab.ScrollToBottomRequested -= OnScrollToBottom;
            _shownTab.VoiceOverlayChanged -= OnVoiceOverlayChanged;
        }
        _shownTab = tab;
        // Shows the part of a reply already streamed before this tab was shown.
        StreamingText.Text = tab?.StreamingPartial ?? "";
        VoiceOverlay.Visibility = tab?.IsVoiceActive == true ? Visibility.Visible : Visibility.Collapsed;
        if (tab != null)
        {
            tab.StreamingDelta += OnStreamingDelta;
            tab.StreamingFinished += OnStreamingFinished;
            // A cleared chat empties the streaming text the same way a finished reply does.
            tab.ChatCleared += OnStreamingFinished;
            tab.ScrollToBottomRequested += OnScrollToBottom;
            tab.VoiceOverlayChanged += OnVoiceOverlayChanged;
        }
        RefreshModels();
        OnScrollToBottom();
    }

    private void OnStreamingDelta(string delta) => StreamingText.Text += delta;
    private void OnStreamingFinished() => StreamingText.Text = "";
    /// <summary>
    /// Queued on the dispatcher rather than run inline, so the scroll happens after the current
    /// handler returns.
    /// </summary>
    private void OnScrollToBottom() => Dispatcher.BeginInvoke(ChatScroll.ScrollToEnd);

    private void OnVoiceOverlayChanged(bool active, string mode, string? statusText, string? partial)
    {
        VoiceOverlay.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        // statusText wins over mode when both are given.
        VoiceModeText.Text = statusText ?? mode;
        VoicePartialText.Text = partial ?? "";
    }

    private void NewTab_Click(object sender, RoutedEventArgs e) => _vm.NewTab();

    private void CloseTab_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is ChatTabViewModel tab) _vm.CloseTab(tab);
    }

    // ── Model ─────────────────────────────────────────────────────────────

    /// <summary>Fills the model list from the server configuration and selects the tab's model.</summary>
    private void RefreshModels()
    {
        // While set, ModelCombo_SelectionChanged ignores the change, so filling the list is never
        // taken as a user's choice. If no option matches the tab's model, nothing is selected.
        _syncingModel = true;
        var options = _config.ServerConfig?.ModelOptions ?? new List<ModelOption>();
        ModelCombo.ItemsSource = options;
        ModelCombo.SelectedItem = options.FirstOrDefault(m => m.Name == _shownTab?.SelectedModel);
        _syncingModel = false;
    }

    private void ModelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingModel || _shownTab is not { } tab || ModelCombo.SelectedItem is not ModelOption option) return;
        var newModel = option.Name;
        if (newModel == tab.SelectedModel) return;
        // An empty chat switches model with no prompt.
        if (tab.MessageHistory.Count == 0)
            tab.SelectedModel = newModel;
        else
        {
            var dlg = new ModelChangeDialog(tab.SelectedModel, newModel) { Owner = this };
            dlg.ShowDialog();
            switch (dlg.Choice)
            {
                case ModelChangeChoice.Reset: tab.ResetSession(newModel); break;
                case ModelChangeChoice.NewTab: _vm.NewTab(newModel); break;
                // A cancelled dialog puts the combo back on the tab's model. The return also skips
                // saving the new default.
                default: RefreshModels(); return;
            }
        }
        // Reached only after a switch, reset or new tab. The choice becomes the default for later
        // tabs.
        _config.Model = newModel;
    }

    // ── Composer ──────────────────────────────────────────────────────────

    private void Composer_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_shownTab == null) return;
        // Only an image paste with exactly Ctrl held is taken here. Text and Ctrl+Shift+V fall
        // through to the text box.
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && Clipboard.ContainsImage())
        {
            var before = _shownTab.PendingAttachments.Count;
            // Handled with nothing added means the tab was already at its cap.
            e.Handled = _shownTab.AddImageFromClipboard();
            if (e.Handled && _shownTab.PendingAttachments.Count == before) WarnAttachmentCap(1);
        }
        else if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // Replaces any selection with a newline, then puts the caret after it with nothing
            // selected.
            Composer.SelectedText = Environment.NewLine;
            Composer.CaretIndex = Composer.SelectionStart + Composer.SelectionLength;
            Composer.SelectionLength = 0;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter with any modifier other than Shift submits.
            _shownTab.SubmitFromComposer();
            e.Handled = true;
        }
    }

    private void Attach_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Multiselect = true, Title = "Attach files" };
        if (dlg.ShowDialog(this) == true) AddAttachments(dlg.FileNames);
    }

    private void AttachFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Multiselect = true, Title = "Attach folders" };
        if (dlg.ShowDialog(this) == true) AddAttachments(dlg.FolderNames);
    }

    private void Chat_Drop(object sender, DragEventArgs e)
    {
        // Only file drops arrive as string[]. Other dropped data is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) AddAttachments(paths);
    }

    private void AddAttachments(IReadOnlyList<string> paths)
    {
        // With no shown tab the pattern fails and no warning appears.
        if (_shownTab?.AddAttachmentsBatch(paths) is { ExceededLimit: true } result)
            WarnAttachmentCap(result.Skipped);
    }

    private void WarnAttachmentCap(int skipped) =>
        MessageBox.Show(this, $"At most {ChatTabViewModel.MaxAttachments} attachments: {_shownTab!.PendingAttachments.Count} attached, {skipped} more chosen.",
            "ValneTia", MessageBoxButton.OK, MessageBoxImage.Warning);

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_shownTab == null) return;
        var dlg = new SaveFileDialog
        {
            FileName = "chat",
            Filter = "Markdown (*.md)|*.md|Text (*.txt)|*.txt|CSV (*.csv)|*.csv",
        };
        if (dlg.ShowDialog(this) != true) return;
        // FilterIndex is 1-based. Index 1, or any value not listed, exports Markdown.
        File.WriteAllText(dlg.FileName, dlg.FilterIndex switch
        {
            2 => _shownTab.ExportAsText(),
            3 => _shownTab.ExportAsCsv(),
            _ => _shownTab.ExportAsMarkdown(),
        });
    }

    // ── Header ────────────────────────────────────────────────────────────

    /// <summary>Lists local and server sessions; a chosen one is resumed in a new tab.</summary>
    private async void Sessions_Click(object sender, RoutedEventArgs e)
    {
        var sync = App.Services.GetRequiredService<SessionSyncService>();
        var sessions = await sync.ListAsync();
        var popup = new SessionBrowserPopup(sessions) { Owner = this };
        popup.ShowDialog();
        // Deletes and renames are applied once the popup closes. A failure on one session is
        // logged and the rest go on. A session marked both deleted and renamed is only deleted.
        foreach (var s in sessions)
        {
            try
            {
                if (popup.DeletedSessionIds.Contains(s.SessionId)) await sync.DeleteAsync(s);
                else if (popup.RenamedSessions.TryGetValue(s.SessionId, out var title)) await sync.RenameAsync(s, title);
            }
            catch (Exception ex) { LogService.Warn($"[sessions] {s.SessionId}: {ex.Message}"); }
        }
        // No selection, or an id not in the list, opens no tab.
        if (sessions.FirstOrDefault(s => s.SessionId == popup.SelectedSessionId) is { } chosen)
        {
            // An empty model is passed as null rather than as an empty name.
            var tab = _vm.NewTab(string.IsNullOrEmpty(chosen.Model) ? null : chosen.Model);
            tab.CliSessionId = chosen.SessionId;
            if (!string.IsNullOrWhiteSpace(chosen.Title)) tab.Title = chosen.Title;
        }
    }

    private void Mesh_Click(object sender, RoutedEventArgs e) =>
        new MeshVpnWindow(MeshController.Instance) { Owner = this }.Show();

    private void RemoteDesktop_Click(object sender, RoutedEventArgs e) =>
        new RemoteDesktopWindow(_config) { Owner = this }.Show();

    private void RemoteTest_Click(object sender, RoutedEventArgs e) =>
        new RemoteTestWindow(_config) { Owner = this }.Show();

    private void Logs_Click(object sender, RoutedEventArgs e) => LogViewerWindow.ShowOrFocus();

    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        var models = _config.ServerConfig?.ModelOptions ?? new List<ModelOption>();
        new SettingsPopup(_vm.AccountStatus, $"CLI command: {_config.ClaudeCodeCommand}", models,
            _shownTab?.SelectedModel ?? _config.Model, _config.IsLoggedIn, _vm) { Owner = this }.ShowDialog();
        // The settings may have changed the model list or the chosen model.
        RefreshModels();
    }

    // ── Account ───────────────────────────────────────────────────────────

    private string CreditsText => $"${_config.ServerConfig?.Credits ?? 0:0.00}";

    private void Account_Click(object sender, RoutedEventArgs e)
    {
        var name = _config.ServerConfig?.UserName ?? "";
        var email = _config.ServerConfig?.UserEmail ?? "";
        // Initials are the first letters of the first two words of the name, or of the email when
        // the name is empty. "Ada Lovelace" gives "AL". An email with no spaces gives one letter,
        // and both empty give "".
        var initials = string.Concat((name.Length > 0 ? name : email)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
        var popup = new AccountPopup(name, email, initials, CreditsText)
            { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        popup.ShowDialog();
        // Only a logout continues. Any other close of the popup ends here.
        if (!popup.LogoutRequested) return;
        _vm.Logout();
        // The settings popup is where an access key is entered.
        Settings_Click(sender, e);
    }

    private void TopUp_Click(object sender, RoutedEventArgs e) =>
        new TopUpPopup(CreditsText, _config.AccessKey) { Owner = this }.ShowDialog();

    private void PCoin_Click(object sender, RoutedEventArgs e) =>
        new PCoinPopup(_config.AccessKey) { Owner = this }.ShowDialog();

    private void Referral_Click(object sender, RoutedEventArgs e) =>
        new ReferralWindow(_config) { Owner = this }.ShowDialog();

    private void Share_Click(object sender, RoutedEventArgs e) =>
        new ShareDeviceDialog(_config.DeviceId, Environment.MachineName, _config.ServerUrl, _config.AccessKey) { Owner = this }.ShowDialog();

    // ── Updates and companion installs ────────────────────────────────────

    /// <summary>
    /// Offers a newer build of the running channel: the dev track on a dev build, releases
    /// otherwise. A manual check also says when there is none.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manual)
    {
        var updates = App.Services.GetRequiredService<UpdateService>();
        // The channel name is compared ignoring case, so "Dev" also counts as the dev track.
        bool onDev = string.Equals(UpdateService.Channel, "dev", StringComparison.OrdinalIgnoreCase);
        try
        {
            // Dev builds check only the dev release and never the release channel. After a dev
            // update the callback records the new build's git SHA. ExitApp is handed over so the
            // dialog can close the program.
            if (onDev && await updates.CheckDevReleaseAsync() is { } dev)
                await UpdateDialog.ShowDevAvailableAsync(this, updates, dev, updates.DevDownloadUrl, ExitApp,
                    () => ManagerConfig.UpdateGitSha(dev.GitSha));
            else if (!onDev && await updates.CheckForUpdateAsync() is { } info)
                await UpdateDialog.ShowAvailableAsync(this, updates, info, ExitApp);
            else if (manual)
                UpdateDialog.ShowUpToDate(this, onDev);
        }
        catch (Exception ex)
        {
            LogService.Warn($"[update] check failed: {ex.Message}");
            // Only a manual check shows the error. The startup check only logs it.
            if (manual) MessageBox.Show(this, "Could not check for updates: " + ex.Message, "ValneTia");
        }
    }

    private async Task ShowBrowserInstallAsync(BrowserInstaller installer)
    {
        // An installed browser opens the dialog in update mode.
        var mode = installer.GetState() == BrowserInstallState.Installed
            ? BrowserInstallDialogMode.Update : BrowserInstallDialogMode.Install;
        new BrowserInstallDialog(installer, mode, await installer.CheckForUpdateAsync()) { Owner = this }.ShowDialog();
    }

    /// <summary>Starts ValneTia Figma when the latest build is installed; otherwise installs or updates it first.</summary>
    private async Task OpenFigmaAsync()
    {
        var installer = App.Services.GetRequiredService<FigmaInstaller>();
        var release = await installer.CheckForUpdateAsync();
        bool installed = installer.GetState() == FigmaInstaller.State.Installed;
        // Launches at once when installed and either no release is found or the installed version
        // is at least the release's. A missing installed version counts as "0", so any release
        // leads to the dialog. For example, 1.2.0 installed against a 1.3.0 release opens the
        // update dialog.
        if (installed && (release is null || FigmaInstaller.CompareVersion(installer.InstalledVersion ?? "0", release.Version) >= 0))
        {
            installer.TryLaunch();
            return;
        }
        var mode = installed ? FigmaInstallDialogMode.Update : FigmaInstallDialogMode.Install;
        // Launches only when the dialog returns true.
        if (new FigmaInstallDialog(installer, mode, release) { Owner = this }.ShowDialog() == true) installer.TryLaunch();
    }
}
