using System.Text.Json;
using ValneTia.InputHelper.Actions;

namespace ValneTia.InputHelper;

/// <summary>
/// ValneTia.InputHelper: reads one JSON request per line on stdin
/// (<c>{"action":"screen_capture_region","x":0,"y":0,"width":800,"height":600}</c>) and writes
/// one <see cref="HelperRpc"/> reply line on stdout, until stdin closes.
/// </summary>
internal static class Program
{
    private static void Main()
    {
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            Console.WriteLine(Handle(line));
        }
    }

    internal static string Handle(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            string action = doc.RootElement.GetProperty("action").GetString() ?? "";
            if (action.StartsWith("screen_capture_", StringComparison.Ordinal))
                return ScreenCaptureActions.Dispatch(action, doc.RootElement);
            return HelperRpc.Err($"unknown action '{action}'");
        }
        catch (Exception ex)
        {
            return HelperRpc.Err($"bad request: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
