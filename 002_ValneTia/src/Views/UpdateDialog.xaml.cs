using System.Windows;
using System.Windows.Input;
using ValneTia.Services;

namespace ValneTia.Views
{
    /// <summary>
    /// Dialog for update notifications and progress: release updates, dev-channel builds, and dev↔release channel switches.
    /// v2.3.6 (Protocol Kaizen Wave 4c) — adds a dev-channel constructor and install handler.
    /// v2.4.42 (Wave 4j) — remote push-update dialog.
    /// </summary>
    public partial class UpdateDialog : Window
    {
        private readonly UpdateService       _service;
        private readonly UpdateInfo?         _info;
        private readonly DevReleaseInfo?     _devInfo;
        private readonly string?             _devDownloadUrl;
        private readonly Action?             _requestAppShutdown;

        private System.Threading.CancellationTokenSource? _cancelCts;

        /// <summary>
        /// When true, the dialog auto-starts <see cref="InstallDevAsync"/> after <see cref="Window_Loaded"/>
        /// fires. Set by <see cref="ShowDevPushedInstall"/> for the admin-push flow; self-updates on
        /// their own channel keep the user-prompt semantics (false).
        /// </summary>
        private bool _autoStartDevInstall = false;

        /// <summary>
        /// Callback invoked once after the dev build has been downloaded and installed successfully,
        /// before the app is shut down for the swap. Null for callers that don't need it.
        /// </summary>
        private Action? _onInstallConfirmed;

        public UpdateDialog(UpdateService service, UpdateInfo info, Action requestAppShutdown)
        {
            _service = service;
            _info = info;
            _requestAppShutdown = requestAppShutdown;
            InitializeComponent();

            HeaderIcon.Text = "\uE896";    // download icon
            HeaderText.Text = "Release update available";
            // v2.5.29 (KAIZEN #297): this constructor is ONLY for RELEASE-channel updates, so show a
            // release badge and the right subtitle copy for the channel currently running.
            SetChannelBadge(isDev: false);
            // The size suffix is left out when FileSizeMb is 0 or negative.
            VersionText.Text = "v" + info.Version + (info.FileSizeMb > 0 ? $" • {info.FileSizeMb} MB" : "");
            // Channel comparison ignores case, so "DEV" and "dev" both count as the dev channel.
            bool onDev = string.Equals(UpdateService.Channel, "dev", StringComparison.OrdinalIgnoreCase);
            SubtitleText.Text = onDev
                ? $"You're running v{UpdateService.CurrentVersion} on the DEV channel. Installing this will SWITCH you to the RELEASE channel (v{info.Version})."
                : "You're running v" + UpdateService.CurrentVersion + ". Install now to update to the latest release.";
            ChangelogText.Text = string.IsNullOrWhiteSpace(info.Changelog) ? "No release notes." : info.Changelog.Trim();
        }

        /// <summary>
        /// v2.3.6 — Dev-channel build dialog. Shows a "Dev build available" header with a dev badge,
        /// and tells release-channel users that installing switches them to the dev channel.
        /// </summary>
        public UpdateDialog(UpdateService service,
                            DevReleaseInfo devInfo,
                            string downloadUrl,
                            Action requestAppShutdown,
                            Action? onInstallConfirmed = null)
        {
            _service = service;
            _devInfo = devInfo;
            _devDownloadUrl = downloadUrl;
            _requestAppShutdown = requestAppShutdown;
            _onInstallConfirmed = onInstallConfirmed;
            InitializeComponent();

            // Short SHA is the first 7 characters. Shorter or empty SHAs are shown as they are
            // instead of throwing from Substring.
            string shaShort = devInfo.GitSha.Length >= 7 ? devInfo.GitSha.Substring(0, 7) : devInfo.GitSha;
            // v2.4.2: Size is 0 on pre-v2.4.2 manifests. Prefer IncrementalSize (distinct
            // from full Size) so senders with the split show the delta size, not the
            // full zip. Falls back to Size for senders without the split.
            long displayBytes = devInfo.IncrementalSize is long inc && inc > 0
                                ? inc
                                : devInfo.Size;
            string sizeBadge = displayBytes > 0 ? " • " + FormatBytes(displayBytes) : "";
            HeaderIcon.Text = "\uE7A7";    // dev / branch icon
            HeaderText.Text = "Dev build available";
            SetChannelBadge(isDev: true);
            VersionText.Text = string.IsNullOrWhiteSpace(devInfo.Version)
                ? "@" + shaShort + sizeBadge
                : $"v{devInfo.Version} · @{shaShort}{sizeBadge}";

            bool onDev = string.Equals(UpdateService.Channel, "dev", StringComparison.OrdinalIgnoreCase);
            string localShort = UpdateService.GitSha.Length >= 7 ? UpdateService.GitSha.Substring(0, 7) : UpdateService.GitSha;
            SubtitleText.Text = onDev
                   ? $"You're running v{UpdateService.CurrentVersion} · @{localShort} (DEV). Install the newer dev build."
                   : $"You're running v{UpdateService.CurrentVersion} (RELEASE channel). Installing this will SWITCH you to the DEV channel (v{devInfo.Version} · @{shaShort}).";
            ChangelogText.Text = string.IsNullOrEmpty(devInfo.UploadedAt)
                ? "Unreleased build from the internal dev channel."
                : "Uploaded " + devInfo.UploadedAt + "\n\nSHA-256 verified after download. The app will close, swap binaries, and relaunch automatically.";
            InstallButton.Content = "Install dev build";
        }

        /// <summary>
        /// v2.5.5 (MEGA A.2) — "Up to date" variant. Hides the Install button (no payload to
        /// download) and flips LaterButton's text to "OK" so the single visible button reads
        /// as a confirmation rather than a dismissal.
        /// </summary>
        public UpdateDialog(bool onDevChannel = false)
        {
            InitializeComponent();
            HeaderIcon.Text = "\uE930";    // check-circle
            HeaderText.Text = "You're up to date";
            // v2.5.15 (KAIZEN #153): the badge reflects the ACTUAL running channel.
            bool onDev = string.Equals(UpdateService.Channel, "dev", StringComparison.OrdinalIgnoreCase);
            SetChannelBadge(onDev);
            VersionText.Text = "v" + UpdateService.CurrentVersion;
            // The subtitle follows the caller's flag, while the badge above follows the actual
            // running channel. The two can differ.
            SubtitleText.Text = onDevChannel ? "ValneTia is running the latest dev build." : "ValneTia is running the latest released version.";
            ChangelogBox.Visibility = Visibility.Collapsed;
            InstallButton.Visibility = Visibility.Collapsed;
            LaterButton.Content = "OK";
            // This variant has no changelog, so the window is made shorter than the 420 set in
            // XAML.
            Height = 290;
        }

        private void SetChannelBadge(bool isDev)
        {
            if (isDev)
            {
                ChannelBadgeText.Text = "DEV CHANNEL";
                ChannelBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 166, 87));   // amber
            }
            else
            {
                ChannelBadgeText.Text = "RELEASE CHANNEL";
                ChannelBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94));     // emerald
            }
            ChannelBadge.Visibility = Visibility.Visible;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            // Before any install starts, _cancelCts is null and this is a no-op. Any exception
            // from Cancel is ignored so Close always runs.
            try { _cancelCts?.Cancel(); } catch { }
            Close();
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Escape behaves exactly like Later: it cancels any running download, then closes.
                try { _cancelCts?.Cancel(); } catch { }
                Close();
            }
        }

        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            // The "up to date" constructor never sets _service or _requestAppShutdown. That keeps
            // the XAML Install handler a no-op for that variant, so the remote-push dialog can
            // attach its own Click handler without starting a local install.
            if (_service == null || _requestAppShutdown == null) return;
            if (_devInfo != null && !string.IsNullOrEmpty(_devDownloadUrl))
            {
                await InstallDevAsync();
                return;
            }
            if (_info != null)
            {
                await InstallStableAsync();
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_autoStartDevInstall) return;
            // Auto-start needs every dev-flow field set. Dialogs built by other constructors never
            // auto-install, even if the flag were set.
            if (_service == null || _devInfo == null || string.IsNullOrEmpty(_devDownloadUrl) || _requestAppShutdown == null) return;
            await InstallDevAsync();
        }

        private async System.Threading.Tasks.Task InstallStableAsync()
        {
            InstallButton.IsEnabled = false;
            InstallButton.Visibility = Visibility.Collapsed;
            LaterButton.Content = "Cancel";
            HeaderIcon.Text = "\uE896";
            HeaderText.Text = "Downloading update";
            SubtitleText.Text = "Please don't close the app until this finishes. You'll see a brief UAC prompt when the new sidecar relaunches.";
            ChangelogBox.Visibility = Visibility.Collapsed;
            ProgressSection.Visibility = Visibility.Visible;
            // v2.4.42 audit: show the RELEASE filename taken from the download URL, falling back
            // to the default release zip name.
            string stableFile = SafeFileNameFromUrl(_info!.DownloadUrl) ?? "ValneTia-Windows.zip";
            ProgressText.Text = $"Downloading {stableFile} · v{_info.Version}…";
            // The changelog is collapsed and the progress section shown, so the window is resized
            // to fit that layout.
            Height = 310;

            _cancelCts = new System.Threading.CancellationTokenSource();
            var progress = new Progress<UpdateDownloadProgress>(p =>
            {
                DownloadProgress.Value = p.Percentage;
                ProgressText.Text = $"Downloading {stableFile} · v{_info.Version} · {FormatBytes(p.DownloadedBytes)} / {FormatBytes(p.TotalBytes)}… {p.Percentage:F0}%";
            });

            string? zipPath;
            try
            {
                zipPath = await _service.DownloadUpdateAsync(_info!, progress, _cancelCts.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from Later or Escape, which already call Close. This Close
                // covers any other source of cancellation.
                Close();
                return;
            }
            catch (Exception ex)
            {
                ShowFailure("Could not download: " + ex.Message);
                return;
            }

            // A null or empty path without an exception is still treated as a failed download, and
            // nothing is installed.
            if (string.IsNullOrEmpty(zipPath))
            {
                ShowFailure("Could not download the update. Try again later.");
                return;
            }

            HeaderIcon.Text = "\uE896";
            HeaderText.Text = "Installing update";
            SubtitleText.Text = "ValneTia will restart automatically.";
            ProgressText.Text = "Installing…";
            DownloadProgress.IsIndeterminate = true;
            // Once the swap has been scheduled, cancelling is no longer meaningful, so Later is
            // disabled. ShowFailure re-enables it.
            LaterButton.IsEnabled = false;

            if (!_service.InstallUpdate(zipPath))
            {
                ShowFailure("Install swap could not be scheduled. Check logs.");
                return;
            }

            // The short pause lets the "Installing…" state show before the window closes. Close
            // comes before the shutdown request so the modal loop ends first.
            await System.Threading.Tasks.Task.Delay(800);
            Close();
            _requestAppShutdown!();
        }

        private async System.Threading.Tasks.Task InstallDevAsync()
        {
            var shaShort = _devInfo!.GitSha.Length >= 7 ? _devInfo.GitSha.Substring(0, 7) : _devInfo.GitSha;
            InstallButton.IsEnabled = false;
            InstallButton.Visibility = Visibility.Collapsed;
            LaterButton.Content = "Cancel";
            HeaderIcon.Text = "\uE896";
            HeaderText.Text = "Downloading dev build";
            SubtitleText.Text = "Streaming from the dev channel. SHA-256 is verified before swap.";
            ChangelogBox.Visibility = Visibility.Collapsed;
            ProgressSection.Visibility = Visibility.Visible;
            ProgressText.Text = $"Downloading {"ValneTia-Windows.zip"} · @{shaShort}…";
            Height = 310;

            _cancelCts = new System.Threading.CancellationTokenSource();
            bool headerResized = false;
            var progress = new Progress<UpdateDownloadProgress>(p =>
            {
                DownloadProgress.Value = p.Percentage;
                // v2.4.42 UX R6: manifest Size may be 0 or stale. Once the first progress tick reports
                // a non-zero TotalBytes that differs from the manifest-supplied Size, rewrite the
                // header badge once so the user sees the accurate size early in the download.
                if (!headerResized && p.TotalBytes > 0 && p.TotalBytes != _devInfo.Size)
                {
                    VersionText.Text = string.IsNullOrWhiteSpace(_devInfo.Version)
                        ? "@" + shaShort + " • " + FormatBytes(p.TotalBytes)
                        : $"v{_devInfo.Version} · @{shaShort} • {FormatBytes(p.TotalBytes)}";
                    headerResized = true;
                }
                ProgressText.Text = $"Downloading dev build · @{shaShort} · {FormatBytes(p.DownloadedBytes)} / {FormatBytes(p.TotalBytes)}… {p.Percentage:F0}%";
            });

            bool ok;
            string msg;
            try
            {
                (ok, msg) = await _service!.InstallFromUrlAsync(
                    _devDownloadUrl!, _devInfo.Sha256, progress, _cancelCts.Token);
            }
            catch (OperationCanceledException)
            {
                Close();
                return;
            }
            catch (Exception ex)
            {
                ShowFailure("Could not install dev build: " + ex.Message);
                return;
            }

            // A false result can carry a null message, so a fallback text is supplied.
            if (!ok)
            {
                ShowFailure("Dev install failed — " + (msg ?? "unknown error"));
                return;
            }

            // v2.4.38: the callback fires only after the install has succeeded.
            try { _onInstallConfirmed?.Invoke(); }
            catch (Exception ex) { LogService.Warn("[update] onInstallConfirmed callback threw: " + ex.Message); }

            HeaderIcon.Text = "\uE896";
            HeaderText.Text = "Installing dev build";
            SubtitleText.Text = "ValneTia will restart automatically.";
            ProgressText.Text = "Installing…";
            DownloadProgress.IsIndeterminate = true;
            LaterButton.IsEnabled = false;
            // Same pause-then-close order as the release path. Close before asking the app to shut
            // down.
            await System.Threading.Tasks.Task.Delay(800);
            Close();
            _requestAppShutdown!();
        }

        private static string FormatBytes(long bytes)
        {
            if (bytes <= 0) return "0 B";
            // Binary units, with one decimal for GB and none below that. Examples: 1_610_612_736
            // gives "1.5 GB", 1_572_864 gives "2 MB" (1.5 rounded), 1536 gives "2 KB", 0 or
            // negative gives "0 B".
            if (bytes >= 1_073_741_824) return $"{bytes / 1_073_741_824.0:F1} GB";
            if (bytes >= 1_048_576) return $"{bytes / 1_048_576.0:F0} MB";
            if (bytes >= 1024) return $"{bytes / 1024.0:F0} KB";
            return $"{bytes} B";
        }

        private void ShowFailure(string msg)
        {
            HeaderIcon.Text = "\uE783";
            HeaderText.Text = "Update failed";
            SubtitleText.Text = msg;
            ProgressSection.Visibility = Visibility.Collapsed;
            InstallButton.Visibility = Visibility.Collapsed;
            LaterButton.IsEnabled = true;
            LaterButton.Content = "Close";
        }

        /// <summary>Public: show "update available" dialog on the UI thread.</summary>
        public static System.Threading.Tasks.Task ShowAvailableAsync(Window? owner, UpdateService service, UpdateInfo info, Action requestAppShutdown)
        {
            // ShowDialog blocks inside the dispatcher call, so the returned Task completes only
            // after the dialog has closed.
            return System.Windows.Application.Current.Dispatcher
                .InvokeAsync(() =>
                {
                    var win = new UpdateDialog(service, info, requestAppShutdown);
                    if (owner != null) win.Owner = owner;
                    win.ShowDialog();
                })
                .Task;
        }

        /// <summary>Public: show dev-channel install dialog on the UI thread.</summary>
        public static System.Threading.Tasks.Task ShowDevAvailableAsync(Window? owner,
            UpdateService service, DevReleaseInfo devInfo, string downloadUrl, Action requestAppShutdown,
            Action? onInstallConfirmed = null)
        {
            return System.Windows.Application.Current.Dispatcher
                .InvokeAsync(() =>
                {
                    var win = new UpdateDialog(service, devInfo, downloadUrl, requestAppShutdown, onInstallConfirmed);
                    if (owner != null) win.Owner = owner;
                    win.ShowDialog();
                })
                .Task;
        }

        /// <summary>
        /// v2.4.22: show the dev-channel install dialog WITHOUT awaiting — used for admin-pushed
        /// dev installs, so the caller returns immediately. The dialog is marshalled to the UI
        /// thread, shown topmost, and starts the install automatically once loaded.
        /// <paramref name="onInstallConfirmed"/> is called after the install has succeeded.
        /// </summary>
        public static void ShowDevPushedInstall(UpdateService service, DevReleaseInfo devInfo,
            string downloadUrl, Action requestAppShutdown, Action? onInstallConfirmed = null)
        {
            // Fire-and-forget marshal to UI thread so the caller returns immediately.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Running inside BeginInvoke, nothing awaits this, so a failure here is only
                // logged and never reaches the caller.
                try
                {
                    var win = new UpdateDialog(service, devInfo, downloadUrl, requestAppShutdown, onInstallConfirmed);
                    win._autoStartDevInstall = true;
                    win.Topmost = true;
                    var owner = System.Windows.Application.Current?.MainWindow;
                    // An owner is assigned only if the main window is already loaded, since an
                    // unshown window cannot own a dialog. Otherwise the dialog is shown unowned,
                    // and Topmost keeps it visible.
                    if (owner != null && owner.IsLoaded) win.Owner = owner;
                    win.ShowDialog();
                }
                catch (Exception ex)
                {
                    LogService.Warn("[update] ShowDevPushedInstall failed: " + ex.Message);
                }
            }));
        }

        /// <summary>
        /// v2.4.42 (Wave 4j) — admin-push dialog. Confirms with the user before sending the
        /// update command to a remote device, then reports success or the failure reason.
        /// </summary>
        public static async Task ShowRemotePushAsync(
            Window? owner,
            string deviceName,
            string summary,
            string confirmBody,
            Func<Task<(bool ok, string? error)>> send)
        {
            // Start from the "up to date" variant and rewrite its texts and buttons below
            // before the user sees the dialog.
            var dlg = new UpdateDialog(false);

            dlg.HeaderIcon.Text = "\uE8AB";     // cloud-up icon (active push)
            dlg.HeaderText.Text = "Push update to " + deviceName;
            dlg.VersionText.Text = summary;
            dlg.SubtitleText.Text = confirmBody;
            dlg.ChangelogBox.Visibility = System.Windows.Visibility.Collapsed;
            dlg.InstallButton.Visibility = System.Windows.Visibility.Visible;
            dlg.InstallButton.Content = "Push";
            dlg.LaterButton.Content = "Cancel";

            // Wire the Push button to call the command-send closure, then swap to a
            // progress UI on success or stay in place with the server reason on failure.
            dlg.Height = 290;
            if (owner != null) dlg.Owner = owner;

            bool pushed = false;
            dlg.InstallButton.Click += async (_, _) =>
            {
                // ShowDialog keeps the button clickable until it is hidden below. This flag makes
                // sure send() runs at most once per dialog.
                if (pushed) return;
                pushed = true;

                dlg.InstallButton.IsEnabled = false;
                dlg.InstallButton.Visibility = System.Windows.Visibility.Collapsed;
                dlg.LaterButton.Content = "Close";
                dlg.LaterButton.IsEnabled = false;

                dlg.HeaderText.Text = "Sending command…";
                dlg.SubtitleText.Text = "Contacting " + deviceName + " through the FRP command tunnel.";
                dlg.ProgressSection.Visibility = System.Windows.Visibility.Visible;
                dlg.DownloadProgress.IsIndeterminate = true;
                dlg.ProgressText.Text = "Pushing…";
                dlg.Height = 310;

                bool ok;
                string? err = null;
                try
                {
                    (ok, err) = await send();
                }
                catch (Exception ex)
                {
                    // Failure leaves pushed true, so the same dialog cannot resend. The user has
                    // to close it and start over.
                    dlg.ShowFailure("Send failed: " + ex.Message);
                    return;
                }

                if (ok)
                {
                    // Success — convert to an "installing" state. This is a push receipt,
                    // not a live status channel.
                    dlg.HeaderText.Text = deviceName + " is installing";
                    dlg.SubtitleText.Text = "Remote is downloading " + summary + ", verifying SHA-256, " +
                                             "and will relaunch silently. Give it ~30s.";
                    dlg.ProgressText.Text = "Pushed — remote will take it from here.";
                    // The bar is set to full to mark the push as sent. It does not track progress
                    // on the remote device.
                    dlg.DownloadProgress.IsIndeterminate = false;
                    dlg.DownloadProgress.Value = 100;
                    dlg.LaterButton.IsEnabled = true;
                    dlg.LaterButton.Content = "Close";
                }
                else
                {
                    // An empty or whitespace error from send() gets a generic reason so the
                    // failure text is never blank.
                    dlg.ShowFailure(string.IsNullOrWhiteSpace(err)
                        ? "Remote refused the command. Check that the device is online and on the current baseline version."
                        : err!);
                }
            };

            // Show the dialog on the UI thread and complete once it is closed.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => dlg.ShowDialog()).Task;
        }

        /// <summary>
        /// SafeFileNameFromUrl — cheap filename extraction for the progress label: strips the
        /// query string and returns the last path segment if it contains a dot.
        /// </summary>
        private static string? SafeFileNameFromUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            try
            {
                var u = url!;
                int q = u.IndexOf('?');
                if (q > 0) u = u.Substring(0, q);
                int slash = u.LastIndexOf('/');
                if (slash < 0 || slash == u.Length - 1) return null;
                var tail = u.Substring(slash + 1);
                // A segment without a dot is not treated as a file name, and null is returned.
                return tail.Contains('.') ? tail : null;
            }
            catch { return null; }
        }

        /// <summary>Public: show "up to date" dialog. Must be called from UI thread.</summary>
        public static void ShowUpToDate(Window? owner, bool onDevChannel = false)
        {
            // This constructs the window directly, so it has to run on the UI thread. ShowDialog
            // blocks until the dialog closes.
            var win = new UpdateDialog(onDevChannel);
            if (owner != null) win.Owner = owner;
            win.ShowDialog();
        }
    }
}
