/*
 * Single-instance log viewer. It loads LogService's buffered entries, then follows new ones
 * through the LogAdded event. It keeps every received entry locally and renders only those passing
 * the level checkboxes and the search text into one text box. A filter or search change rebuilds
 * the whole text, while new entries are appended one at a time. Closing unsubscribes and clears
 * the static instance, so the next ShowOrFocus builds a fresh window. LogLevelColorConverter maps
 * a level to a brush.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ValneTia.Services;

namespace ValneTia.Views
{
    public partial class LogViewerWindow : Window
    {
        /// <summary>
        /// Set by ShowOrFocus and reset to null in the Closed handler.
        /// </summary>
        private static LogViewerWindow? _instance;

        /// <summary>
        /// Show the log viewer if not already open.
        /// If already open, just bring it to front.
        /// </summary>
        public static void ShowOrFocus()
        {
            // A closed WPF window cannot be shown again, so the instance is reused only while it
            // is loaded.
            if (_instance != null && _instance.IsLoaded)
            {
                _instance.Activate();
                _instance.Focus();
            }
            else
            {
                _instance = new LogViewerWindow();
                _instance.Show();
            }
        }

        /// <summary>
        /// Keeps all entries regardless of filter, so a filter change can rebuild without asking
        /// LogService again.
        /// </summary>
        private readonly List<LogEntry> _allEntries = new();

        public LogViewerWindow()
        {
            InitializeComponent();

            // Load existing buffer
            _allEntries.AddRange(LogService.GetRecentLogs());
            ApplyFilter();

            // Subscribe to new entries
            LogService.LogAdded += OnLogAdded;

            // Log file location
            LogPathText.Text = LogService.LogDir;

            // Unsubscribing stops the static event from keeping the closed window alive and
            // calling into it.
            Closed += (_, __) =>
            {
                LogService.LogAdded -= OnLogAdded;
                _instance = null;
            };
        }

        private void OnLogAdded(LogEntry entry)
        {
            // Queues the work on the window's dispatcher, so the list and controls are touched
            // only on that thread, whatever thread raises the event.
            Dispatcher.BeginInvoke(() =>
            {
                _allEntries.Add(entry);
                // Hidden entries are still stored. The status text is refreshed only when an entry
                // is shown.
                if (PassesFilter(entry))
                {
                    AppendEntryToTextBox(entry);
                    UpdateStatus();
                    if (AutoScrollCheck.IsChecked == true)
                        LogTextBox.ScrollToEnd();
                }
            });
        }

        /// <summary>
        /// The level check runs first and the search only after it. A Warn entry with FilterWarn
        /// unchecked returns false whatever the search text. Levels outside the four pass the level
        /// check.
        /// </summary>
        private bool PassesFilter(LogEntry entry)
        {
            // Level filter
            bool levelOk = entry.Level switch
            {
                LogLevel.Debug => FilterDebug.IsChecked == true,
                LogLevel.Info  => FilterInfo.IsChecked == true,
                LogLevel.Warn  => FilterWarn.IsChecked == true,
                LogLevel.Error => FilterError.IsChecked == true,
                _ => true
            };
            if (!levelOk) return false;

            // Search filter
            var search = SearchBox.Text?.Trim();
            // An empty or whitespace-only search shows every entry that passed the level check.
            if (string.IsNullOrEmpty(search)) return true;

            // Case-insensitive substring match on Message only, not on the formatted line.
            return entry.Message.Contains(search, StringComparison.OrdinalIgnoreCase);
        }

        private void AppendEntryToTextBox(LogEntry entry)
        {
            // Puts a newline only between entries, matching the string.Join in RebuildTextBox, so
            // neither path leaves a trailing newline.
            if (LogTextBox.Text.Length > 0)
                LogTextBox.AppendText(Environment.NewLine);
            LogTextBox.AppendText(entry.Formatted);
        }

        private void RebuildTextBox()
        {
            // Full rebuild — used when filters change
            var filtered = _allEntries.Where(PassesFilter).ToList();
            // Three matching entries A, B, C become "A⏎B⏎C".
            LogTextBox.Text = string.Join(Environment.NewLine,
                filtered.Select(e => e.Formatted));

            UpdateStatus();
            if (AutoScrollCheck.IsChecked == true)
                LogTextBox.ScrollToEnd();
        }

        private void UpdateStatus()
        {
            var total = _allEntries.Count;
            // Counts text lines rather than entries, so a formatted entry spanning several lines
            // is counted more than once.
            var shown = LogTextBox.LineCount; // approximate (newlines)
            StatusText.Text = $"{shown} entries (of {total} total)";
        }

        private void ApplyFilter()
        {
            RebuildTextBox();
        }

        private void Filter_Click(object sender, RoutedEventArgs e)
        {
            RebuildTextBox();
        }

        private void Search_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Every keystroke in the search box triggers a full rebuild.
            RebuildTextBox();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // Clears LogService's buffer as well as the local list, so a later window does not
            // reload the cleared entries.
            LogService.ClearBuffer();
            _allEntries.Clear();
            LogTextBox.Clear();
            StatusText.Text = "0 entries";
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => DragMove();

        // ── Keyboard shortcuts ─────────────────────────────────────

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                return;
            }

            // Needs exactly Ctrl. Ctrl+Shift+F is ignored.
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                SearchBox.Focus();
                return;
            }
        }
    }

    /// <summary>Converts LogLevel to a foreground brush for color-coding log lines.</summary>
    public class LogLevelColorConverter : IValueConverter
    {
        private static readonly System.Windows.Media.SolidColorBrush DebugBrush = new (System.Windows.Media.Color.FromRgb(0x4A, 0x4A, 0x5A));
        private static readonly System.Windows.Media.SolidColorBrush InfoBrush  = new (System.Windows.Media.Color.FromRgb(0x8A, 0x8A, 0x9A));
        private static readonly System.Windows.Media.SolidColorBrush WarnBrush  = new (System.Windows.Media.Color.FromRgb(0xE3, 0xB3, 0x41));
        private static readonly System.Windows.Media.SolidColorBrush ErrorBrush = new (System.Windows.Media.Color.FromRgb(0xF8, 0x51, 0x49));

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-LogLevel value falls back to the Info brush.
            if (value is not LogLevel level) return InfoBrush;
            return level switch
            {
                LogLevel.Debug => DebugBrush,
                LogLevel.Info  => InfoBrush,
                LogLevel.Warn  => WarnBrush,
                LogLevel.Error => ErrorBrush,
                _ => InfoBrush
            };
        }

        /// <summary>
        /// One-way converter only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
