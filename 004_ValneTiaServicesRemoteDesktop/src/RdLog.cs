using System;

namespace ValneTia.Services.RemoteDesktop;

// Logging facade for the remote-desktop code. Each public call forwards
// to a replaceable backend delegate; the host wires the backends at
// startup, and until then every call is a no-op. The library itself
// writes to no sink, so it stays logger-agnostic.
public static class RdLog
{
    /// <summary>
    /// Defaults discard messages, so logging before the host assigns backends is silent and never
    /// throws.
    /// </summary>
    public static Action<string> InfoBackend { get; set; } = _ => { };
    public static Action<string> WarnBackend { get; set; } = _ => { };
    public static Action<string> ErrorBackend { get; set; } = _ => { };

    /// <summary>
    /// A null assigned to a backend makes this call throw.
    /// </summary>
    public static void Info(string msg) => InfoBackend(msg);
    public static void Warn(string msg) => WarnBackend(msg);
    public static void Error(string msg) => ErrorBackend(msg);
}
