using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ValneTia.Views;

public partial class AccountPopup : Window
{
    /// <summary>
    /// Set before the first Close so a Deactivated event raised by closing doesn't call Close
    /// again.
    /// </summary>
    private bool _closing;

    /// <summary>True when the user clicked Logout. Caller (MainWindow)
    /// is responsible for actually clearing the session and re-showing
    /// the auth screen.</summary>
    public bool LogoutRequested { get; private set; }

    public string UserName { get; }
    public string UserEmail { get; }
    public string Initials { get; }
    public string Credits { get; }

    /// <summary>
    /// Properties are assigned before InitializeComponent so the bindings read filled values once
    /// DataContext is set.
    /// </summary>
    public AccountPopup(string userName, string userEmail, string initials, string credits)
    {
        UserName = userName;
        UserEmail = userEmail;
        Initials = initials;
        Credits = credits;
        InitializeComponent();
        DataContext = this;
    }

    /// <summary>Close the popup, swallowing exceptions so a click on the
    /// close X handler doesn't pop a modal exception dialog if the
    /// window unexpectedly refuses to close.</summary>
    private void SafeClose()
    {
        if (_closing) return;
        _closing = true;
        try { Close(); } catch { /* window may already be closing */ }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => SafeClose();

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        // Set before closing so the caller sees it as soon as the popup returns.
        LogoutRequested = true;
        SafeClose();
    }

    /// <summary>Auto-dismiss when focus moves away from the popup — this
    /// matches the way OS menus behave and keeps users from having to
    /// remember to close it.</summary>
    private void Window_Deactivated(object? sender, EventArgs e)
    {
        // Don't attempt to close before the window is shown.
        if (!IsLoaded) return;
        // Any focus loss, including to the owner window, dismisses the popup; LogoutRequested
        // stays false then.
        SafeClose();
    }

    private void Popup_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape) SafeClose();
    }

    private void Window_MouseLeftButtonDown(object sender,
        System.Windows.Input.MouseButtonEventArgs e) => DragMove();
}
