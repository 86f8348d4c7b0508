using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using ValneTia.Domain.Net;
using ValneTia.Services;
using ValneTia.Services.Browser;
using ValneTia.Services.Mesh;
using ValneTia.Services.RemoteDesktop;
using ValneTia.ViewModels;
using ValneTia.Views;

namespace ValneTia;

public partial class App : Application
{
    /// <summary>The program's services; set at startup by whichever program hosts this code.</summary>
    public static IServiceProvider Services { get; set; } = null!;

    private BrowserBridgeServer? _bridge;

    protected override void OnExit(ExitEventArgs e)
    {
        _bridge?.Stop();
        base.OnExit(e);
    }

    /// <summary>
    /// Everything after base.OnStartup runs inside the try below, so an exception in this async
    /// void method is shown and ends the program instead of escaping.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Run elevated by SettingsPopup; they do their work and exit with its code.
        if (e.Args.Contains("--install-service")) { Shutdown(ServiceInstaller.Install(e.Args.Contains("--start"))); return; }
        if (e.Args.Contains("--uninstall-service")) { Shutdown(ServiceInstaller.Uninstall()); return; }

        // The remote-desktop log goes to LogService before any startup step can log.
        RdLog.InfoBackend = LogService.Info;
        RdLog.WarnBackend = LogService.Warn;
        RdLog.ErrorBackend = msg => LogService.Error(msg);
        // Later exceptions on the UI thread are logged and marked handled, so they do not end the
        // program.
        DispatcherUnhandledException += OnUnhandledException;

        try
        {
            // Services is set before anything below resolves from it. By the time
            // AgentOrchestrator is resolved, its ??= finds it set and leaves it alone.
            Services = BuildServices();
            var config = Services.GetRequiredService<ConfigService>();
            AiHttpClientFactory.Configure(config);
            // Instance must exist before KickReconnectIfStuck is called on either path below.
            MeshController.Instance = new MeshController(config, new MeshTunnel());
            LogService.Info($"[startup] ValneTia {UpdateService.CurrentVersion} ({UpdateService.Channel})");

            // firstStart also goes to RegisterAutoStart. Declining returns before that call, so
            // the Run value is written only after the disclaimer is accepted.
            bool firstStart = !DisclaimerWindow.HasAccepted();
            if (firstStart)
            {
                var disclaimer = new DisclaimerWindow();
                disclaimer.ShowDialog();
                if (!disclaimer.Accepted) { Shutdown(); return; }
            }
            // Automation mode skips autostart, the Git Bash check, the service prompt and the
            // browser bridge.
            if (e.Args.Contains("--automation"))
            {
                // No main window; rd-show/rd-hide open and close windows on this dispatcher, and
                // the program (explicit shutdown) runs until stdin closes.
                _ = MeshController.Instance.KickReconnectIfStuck();
                var vm = Services.GetRequiredService<MainViewModel>();
                // This runs off the UI thread so the dispatcher stays free for rd-show/rd-hide.
                // Shutdown is sent back to the dispatcher because it must run on the UI thread.
                _ = Task.Run(async () =>
                {
                    try { await CliAutomationController.RunStdioAsync(vm); }
                    finally { await Dispatcher.InvokeAsync(() => Shutdown()); }
                });
                return;
            }
            AutoStartManager.RegisterAutoStart(firstStart);
            // Without Git Bash the program stops here, before the service prompt and the bridge.
            if (!IsGitBashInstalled())
            {
                LogService.Warn("[startup] Git Bash not found");
                new GitBashMissingWindow().ShowDialog();
                Shutdown();
                return;
            }
            await ServiceInstallPrompt.ShowIfNeededAsync();
            // A bridge that fails to start is only logged, and the main window still opens.
            try
            {
                // A non-empty BrowserPath from config wins. A null or empty one falls back to the
                // installed browser.
                var browser = config.BrowserPath is { Length: > 0 } path ? path
                    : Services.GetRequiredService<BrowserInstaller>().InstalledExePath;
                _bridge = BrowserBridgeServer.StartFromConfig(new ChromeProcessManager(browser));
            }
            catch (Exception ex) { LogService.Warn($"[bridge] not started: {ex.Message}"); }
            _ = MeshController.Instance.KickReconnectIfStuck();

            var main = new MainWindow(Services.GetRequiredService<MainViewModel>(),
                                      Services.GetRequiredService<ConfigService>());
            // MainWindow is set explicitly because WPF would otherwise keep the first window
            // created, such as the disclaimer.
            MainWindow = main;
            main.Show();
        }
        catch (Exception ex)
        {
            LogService.Error("[startup] failed", ex);
            new ErrorPopup("ValneTia could not start", ex.Message).ShowDialog();
            Shutdown();
        }
    }

    private static IServiceProvider BuildServices()
    {
        var services = new ServiceCollection();
        services.AddHttpClient();
        services.AddSingleton<ConfigService>();
        // IApiConfig resolves to the same ConfigService singleton, not a second instance.
        services.AddSingleton<IApiConfig>(sp => sp.GetRequiredService<ConfigService>());
        services.AddSingleton<ShellService>();
        services.AddSingleton<FileSystemService>();
        services.AddSingleton<ProcessService>();
        services.AddSingleton<ScreenCaptureService>();
        services.AddSingleton<SystemInfoService>();
        services.AddSingleton<UIAutomationService>();
        services.AddSingleton<InputSimulationService>();
        services.AddSingleton<WindowManagementService>();
        services.AddSingleton<AppManagementService>();
        services.AddSingleton<SettingsControlService>();
        services.AddSingleton<AudioService>();
        services.AddSingleton<PowerService>();
        services.AddSingleton<ClipboardService>();
        services.AddSingleton<ServiceControlService>();
        services.AddSingleton<TaskSchedulerService>();
        services.AddSingleton<DisplayService>();
        services.AddSingleton<NetworkService>();
        services.AddSingleton<WmiService>();
        services.AddSingleton<NotificationService>();
        services.AddSingleton<SystemControlService>();
        services.AddSingleton<AdvancedSystemService>();
        services.AddSingleton<PackageManagerService>();
        services.AddSingleton<DiskManagementService>();
        services.AddSingleton<WslService>();
        services.AddSingleton<HyperVService>();
        services.AddSingleton<PerformanceService>();
        services.AddSingleton<ScreenRecordingService>();
        services.AddSingleton<OfficeAutomationService>();
        services.AddSingleton<BrowserBridgeClient>();
        services.AddSingleton<AgentOrchestrator>();
        services.AddSingleton<ClaudeCodeService>();
        services.AddSingleton<SessionSyncService>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<FigmaInstaller>();
        services.AddSingleton<BrowserInstaller>();
        services.AddSingleton<BraveBrowserInstaller>();
        return services.BuildServiceProvider();
    }

    /// <summary>Claude Code on Windows runs its shell commands through Git Bash.</summary>
    private static bool IsGitBashInstalled() => new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
    }.Any(dir => dir.Length > 0 && File.Exists(Path.Combine(dir, "Git", "bin", "bash.exe")));

    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        LogService.Error("[ui] unhandled exception", e.Exception);
        // Marking the exception handled keeps the application running after it is logged.
        e.Handled = true;
    }
}
