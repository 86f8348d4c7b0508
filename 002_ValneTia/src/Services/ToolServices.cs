namespace ValneTia.Services;

// Tool services that the MCP program registers but that no line of the program calls yet: they
// hold no members until some caller needs one.
public class UIAutomationService { }
public class InputSimulationService { }
public class AppManagementService { }
public class SettingsControlService { }
public class ServiceControlService { }
public class TaskSchedulerService { }
public class DisplayService { }
public class WmiService { }
public class NotificationService { }
public class SystemControlService { }
public class AdvancedSystemService { }
public class PackageManagerService { }
public class DiskManagementService { }
public class WslService { }
public class HyperVService { }
public class PerformanceService { }
public class ScreenRecordingService { }
public class OfficeAutomationService { }
