using ValneTia.Domain.Net;
using ValneTia.Llm;
using ValneTia.Services;
using Microsoft.Extensions.DependencyInjection;

// Service registration and startup
var services = new ServiceCollection();
services.AddHttpClient();
services.AddSingleton<ConfigService>();
// Forwards IApiConfig to the same ConfigService singleton, so both resolve to one instance;
// registering IApiConfig separately would create a second, unsynchronized config object.
services.AddSingleton<IApiConfig>(sp => sp.GetRequiredService<ConfigService>());
services.AddSingleton<ClaudeApiService>();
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
services.AddSingleton<BrowserInstaller>();
services.AddSingleton<BraveBrowserInstaller>();
services.AddSingleton<AgentOrchestrator>();

var provider = services.BuildServiceProvider();

// Configure the shared HTTP client factory
var configService = provider.GetRequiredService<ConfigService>();
// Must run after the provider is built and before the server starts, so every client the factory
// creates uses the configured connection settings.
AiHttpClientFactory.Configure(configService);

// Resolving AgentOrchestrator pulls its dependencies from the singleton registrations above; an
// unregistered dependency fails here at startup.
var mcpServer = new McpServer(provider.GetRequiredService<AgentOrchestrator>());
// Serves requests until stopped; the process exits when this returns.
await mcpServer.RunAsync();
