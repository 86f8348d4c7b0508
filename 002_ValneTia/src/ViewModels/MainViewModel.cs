using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneTia.Services;

namespace ValneTia.ViewModels;

/// <summary>The main window's state: the chat tabs and the login.</summary>
public partial class MainViewModel : ObservableObject
{
    private readonly ConfigService _config;
    private readonly ClaudeCodeService _claudeCode;

    public ObservableCollection<ChatTabViewModel> Tabs { get; } = new();

    [ObservableProperty]
    private ChatTabViewModel? _selectedTab;

    public MainViewModel(ConfigService config, ClaudeCodeService claudeCode)
    {
        _config = config;
        _claudeCode = claudeCode;
    }

    public ChatTabViewModel NewTab(string? model = null)
    {
        var tab = new ChatTabViewModel(_claudeCode, _config);
        if (model != null) tab.SelectedModel = model;
        tab.RefreshMicEnabled();
        Tabs.Add(tab);
        SelectedTab = tab;
        return tab;
    }

    public void CloseTab(ChatTabViewModel tab)
    {
        tab.Dispose();
        Tabs.Remove(tab);
        if (Tabs.Count == 0) NewTab();
        else if (SelectedTab == tab || SelectedTab == null) SelectedTab = Tabs[^1];
    }

    /// <summary>Restores the saved tabs (or opens one) and loads the server configuration.</summary>
    public async Task StartAsync()
    {
        foreach (var saved in _config.SavedTabs)
        {
            var tab = new ChatTabViewModel(_claudeCode, _config);
            tab.RestoreFrom(saved);
            Tabs.Add(tab);
            if (saved.IsActive) SelectedTab = tab;
        }
        if (Tabs.Count == 0) NewTab();
        SelectedTab ??= Tabs[0];
        if (_config.IsLoggedIn)
            await ApplyAccessKeyAsync(_config.AccessKey);
    }

    public void SaveTabs()
    {
        foreach (var tab in Tabs) tab.IsActive = tab == SelectedTab;
        _config.SavedTabs = Tabs.Select(t => t.ToSavedTab()).ToList();
    }

    /// <summary>
    /// Logs in with an access key: stores it and loads the server configuration with it. A key the
    /// server refuses is dropped, leaving the program logged out.
    /// </summary>
    public async Task ApplyAccessKeyAsync(string key)
    {
        _config.AccessKey = key;
        bool accepted;
        try
        {
            accepted = await _config.LoadServerConfigAsync();
        }
        catch (Exception ex)
        {
            LogService.Warn($"[login] server configuration failed to load: {ex.Message}");
            accepted = true; // the key was not refused; the configuration loads on the next start
        }
        if (!accepted)
        {
            LogService.Warn("[login] access key refused by the server");
            _config.Logout();
        }
        else
            _ = ServiceIpcClient.PushCredentialsAsync(_config.DeviceId, _config.AccessKey, _config.ServerUrl, _config.Model);
        OnLoginChanged();
    }

    public void Logout()
    {
        _config.Logout();
        OnLoginChanged();
    }

    /// <summary>Sending and the mic depend on the login and the server configuration.</summary>
    private void OnLoginChanged()
    {
        foreach (var tab in Tabs)
        {
            tab.NotifyCanSendChanged();
            tab.RefreshMicEnabled();
        }
        OnPropertyChanged(nameof(AccountStatus));
    }

    public string AccountStatus => _config.IsLoggedIn
        ? (_config.IsServerConfigLoaded ? "Logged in" : "Logged in (server configuration not loaded)")
        : "Not logged in";
}
