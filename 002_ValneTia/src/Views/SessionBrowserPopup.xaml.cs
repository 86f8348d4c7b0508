/*
 * Shows a searchable list of sessions built once from SessionSyncService.SessionInfo values, and
 * lets the user pick, delete or rename them. Nothing is applied here: a double-click records
 * SelectedSessionId and closes the window, while deletes and renames are only collected in
 * DeletedSessionIds and RenamedSessions for the caller to read afterwards. _allRows is the master
 * list, and every filter, delete and rename rebinds SessionList from it while reapplying the
 * current search text.
 */
using System.Windows;
using System.Windows.Input;
using ValneTia.Services;

namespace ValneTia.Views;

public partial class SessionBrowserPopup : Window
{
    /// <summary>
    /// Stays null when the window is closed any way other than double-clicking a row.
    /// </summary>
    public string? SelectedSessionId { get; private set; }

    public List<string> DeletedSessionIds { get; } = [];
    /// <summary>
    /// Keyed by session id, so renaming the same session twice keeps only the latest title.
    /// </summary>
    public Dictionary<string, string> RenamedSessions { get; } = [];

    private readonly List<SessionRow> _allRows;

    public SessionBrowserPopup(List<SessionSyncService.SessionInfo> sessions)
    {
        // A blank title falls back to "Session " plus the first eight characters of the id, so an
        // id of "abcdef1234" gives "Session abcdef12...", and ids must be at least eight
        // characters long. An UpdatedAt of DateTime.MinValue counts as unknown and shows an empty
        // date.
        _allRows = sessions.Select(s => new SessionRow
        {
            SessionId = s.SessionId,
            Title = string.IsNullOrWhiteSpace(s.Title) ? $"Session {s.SessionId[..8]}..." : s.Title,
            Model = s.Model,
            DateText = s.UpdatedAt > DateTime.MinValue
                ? s.UpdatedAt.ToLocalTime().ToString("MMM dd, HH:mm")
                : "",
            IsLocalVisible = s.IsLocal ? Visibility.Visible : Visibility.Collapsed,
            IsServerVisible = s.IsOnServer ? Visibility.Visible : Visibility.Collapsed,
            LocalPath = s.LocalPath
        }).ToList();

        InitializeComponent();
        // Binding happens after InitializeComponent because SessionList exists only once the XAML
        // has loaded.
        SessionList.ItemsSource = _allRows;
    }

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The match is a case-insensitive substring test on title or model. " Deb " becomes "deb"
        // and matches the title "Debug run", while an empty or whitespace query shows every row.
        var query = SearchBox.Text?.Trim().ToLower() ?? "";
        SessionList.ItemsSource = string.IsNullOrEmpty(query)
            ? _allRows
            : _allRows.Where(r =>
                r.Title.ToLower().Contains(query) ||
                r.Model.ToLower().Contains(query)).ToList();
    }

    private void SessionList_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double-click with no selected row does nothing and leaves the window open.
        if (SessionList.SelectedItem is SessionRow row)
        {
            SelectedSessionId = row.SessionId;
            Close();
        }
    }

    private void DeleteSession_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Delete buttons carry the session id in Tag, and the id is recorded even when no row
        // matches it.
        if (sender is FrameworkElement fe && fe.Tag is string sessionId)
        {
            DeletedSessionIds.Add(sessionId);
            var row = _allRows.FirstOrDefault(r => r.SessionId == sessionId);
            if (row != null)
            {
                _allRows.Remove(row);
                // Refresh list
                var query = SearchBox.Text?.Trim().ToLower() ?? "";
                // Clearing ItemsSource first forces a rebind when the same _allRows instance is
                // assigned again. List<T> raises no change notifications, so otherwise the removed
                // row would stay visible.
                SessionList.ItemsSource = null;
                SessionList.ItemsSource = string.IsNullOrEmpty(query)
                    ? _allRows
                    : _allRows.Where(r =>
                        r.Title.ToLower().Contains(query) ||
                        r.Model.ToLower().Contains(query)).ToList();
            }
        }
    }

    private void RenameSession_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string sessionId) return;
        var row = _allRows.FirstOrDefault(r => r.SessionId == sessionId);
        if (row == null) return;

        // Create inline edit TextBox
        var tb = new System.Windows.Controls.TextBox
        {
            Text = row.Title,
            FontSize = 12,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(13, 17, 23)),
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(234, 234, 234)),
            CaretBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(234, 234, 234)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(88, 166, 255)),
            Padding = new System.Windows.Thickness(4, 2, 4, 2),
            MaxWidth = 250,
            SelectionStart = 0,
            SelectionLength = row.Title.Length
        };

        // Enter and losing focus commit in the same way: a trimmed, non-blank title that differs
        // from the current one is written to the row and to RenamedSessions, and then the list is
        // rebound. Enter does not remove the panel; that only happens when focus leaves the box.
        tb.KeyDown += (s, k) =>
        {
            if (k.Key == System.Windows.Input.Key.Enter)
            {
                var newTitle = tb.Text?.Trim();
                if (!string.IsNullOrWhiteSpace(newTitle) && newTitle != row.Title)
                {
                    row.Title = newTitle;
                    RenamedSessions[sessionId] = newTitle;
                }
                SessionList.ItemsSource = null;
                // Rebinding through the search handler keeps the active search filter.
                SearchBox_TextChanged(SearchBox, null!);
            }
        };

        // When this fires after Enter has already committed, the text equals row.Title, so only
        // the rebind repeats.
        tb.LostFocus += (s, a) =>
        {
            var newTitle = tb.Text?.Trim();
            if (!string.IsNullOrWhiteSpace(newTitle) && newTitle != row.Title)
            {
                row.Title = newTitle;
                RenamedSessions[sessionId] = newTitle;
            }
            SessionList.ItemsSource = null;
            SearchBox_TextChanged(SearchBox, null!);
        };

        // Insert the rename panel above the session list
        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Rename:",
            FontSize = 11,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(139, 148, 158)),
            Margin = new System.Windows.Thickness(0, 0, 0, 4)
        });
        panel.Children.Add(tb);

        // Find the parent StackPanel (body)
        var parent = SessionList.Parent as System.Windows.Controls.StackPanel;
        // The rename panel appears only when SessionList sits directly in a StackPanel, and it is
        // inserted just above the list.
        if (parent is not null)
        {
            var idx = parent.Children.IndexOf(SessionList);
            parent.Children.Insert(idx, panel);
            tb.Focus();

            // This handler is added after the commit handler, so on focus loss the title is saved
            // before the panel is removed.
            tb.LostFocus += (s2, a2) =>
            {
                try { parent.Children.Remove(panel); } catch { }
            };
        }
    }

    private void Close_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

    private void Popup_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => DragMove();

    /// <summary>
    /// Holds ready-to-display strings and Visibility values so the XAML can bind to them directly.
    /// </summary>
    public class SessionRow
    {
        public string SessionId { get; set; } = "";
        public string Title { get; set; } = "";
        public string Model { get; set; } = "";
        public string DateText { get; set; } = "";
        public System.Windows.Visibility IsLocalVisible { get; set; }
        public System.Windows.Visibility IsServerVisible { get; set; }
        public string? LocalPath { get; set; }
    }
}
