/*
 * Defines the key set and the asynchronous mouse, scroll, text and key operations every
 * remote-desktop target must implement, so callers can inject input the same way into any of them.
 */
using System.Threading.Tasks;

namespace ValneTia.Services.RemoteDesktop.Targets;

public enum NavKey { Back, Delete, Home, Enter, Tab, Left, Up, Right, Down }

/// <summary>Uniform input injection across target implementations.</summary>
public interface IRdTarget
{
    /// <summary>
    /// The button argument defaults to "left".
    /// </summary>
    Task MouseDownAsync(double x, double y, string button = "left");
    Task MouseUpAsync(double x, double y, string button = "left");
    Task MouseMoveAsync(double x, double y);
    Task RightClickAsync(double x, double y);
    Task ScrollAsync(double x, double y, int sign, int ticks);
    Task TypeAsync(string text);
    Task PasteAsync(string text);
    Task NavKeyAsync(NavKey key);
    Task CharAsync(string ch);
}
