/*
 * Maps IRdTarget pointer, text and key calls onto an Android input bridge client. Coordinates are
 * narrowed to float and sent as down, up or move motions, text goes to typing or paste, and keys
 * become Android key codes sent through PressAsync.
 */
using System.Threading.Tasks;

namespace ValneTia.Services.RemoteDesktop.Targets;

public sealed class AndroidRdTarget : IRdTarget
{
    readonly ValneTia.Services.RemoteDesktop.AndroidTarget.InputBridgeWsClient _ib;
    public AndroidRdTarget(ValneTia.Services.RemoteDesktop.AndroidTarget.InputBridgeWsClient ib) { _ib = ib; }
    /// <summary>
    /// The button argument is not forwarded, so every button produces the same down motion.
    /// </summary>
    public Task MouseDownAsync(double x, double y, string button = "left") => _ib.MotionAsync("down", (float)x, (float)y);
    public Task MouseUpAsync(double x, double y, string button = "left") => _ib.MotionAsync("up", (float)x, (float)y);
    public Task MouseMoveAsync(double x, double y) => _ib.MotionAsync("move", (float)x, (float)y);
    public Task RightClickAsync(double x, double y) => _ib.PressAsync(4); // right click → KEYCODE_BACK
    public async Task ScrollAsync(double x, double y, int sign, int ticks)
    {
        // Sends one bridge call per tick and awaits each before the next; zero or negative ticks
        // send nothing.
        for (int i = 0; i < ticks; i++) await _ib.MouseScrollAsync((float)x, (float)y, sign);
    }
    public Task TypeAsync(string text) => _ib.TypeTextAsync(text);
    public Task PasteAsync(string text) => _ib.PasteTextAsync(text);
    // Nav keys → Android key codes:
    // back=KEYCODE_DEL(67), delete=KEYCODE_FORWARD_DEL(112), home=3, enter=66, tab=61, left=21, up=19, right=22, down=20.
    public Task NavKeyAsync(NavKey key) => _ib.PressAsync(key switch
    {
        NavKey.Back => 67, NavKey.Delete => 112, NavKey.Home => 3,
        NavKey.Enter => 66, NavKey.Tab => 61,
        NavKey.Left => 21, NavKey.Up => 19, NavKey.Right => 22, NavKey.Down => 20, _ => 0
    });
    /// <summary>
    /// Uses the same path as TypeAsync, so a single character is sent as typed text.
    /// </summary>
    public Task CharAsync(string ch) => _ib.TypeTextAsync(ch);
}
