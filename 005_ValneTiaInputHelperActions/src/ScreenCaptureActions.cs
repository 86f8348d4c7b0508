/*
 * Captures a window or a screen rectangle as a bitmap and returns it base64-encoded inside a
 * HelperRpc result. Dispatch reads the action name and JSON arguments, routes to CaptureWindow,
 * CaptureWindowByTitle or CaptureRegion, and turns any thrown exception into an error result. Each
 * capture path draws into a Bitmap and then hands it to EncodeAndWrap. EncodeAndWrap shrinks
 * images wider than MaxImageWidth, encodes them as PNG or JPEG and appends the output size to a
 * text description. Window captures try PrintWindow first and fall back to copying visible screen
 * pixels.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;

namespace ValneTia.InputHelper.Actions;

/// <summary>Screen capture actions: window and region screenshots via GDI32/User32.</summary>
[SupportedOSPlatform("windows")]
internal static class ScreenCaptureActions
{
    /// <summary>
    /// Wider images are scaled down proportionally to this width in EncodeAndWrap; height has no
    /// separate cap.
    /// </summary>
    private const int MaxImageWidth = 1568;

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, uint nFlags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);

    public static string Dispatch(string action, JsonElement root)
    {
        try
        {
            switch (action)
            {
                case "screen_capture_window":
                {
                    // A missing or non-numeric hwnd becomes zero, which CaptureWindow treats as a
                    // request for the foreground window.
                    IntPtr hwnd = root.TryGetProperty("hwnd", out var h) && h.ValueKind == JsonValueKind.Number
                        ? (IntPtr)h.GetInt64()
                        : IntPtr.Zero;
                    return CaptureWindow(hwnd, root);
                }
                case "screen_capture_window_by_title":
                    // A JSON null title becomes an empty string; a missing key makes GetProperty
                    // throw, which the catch below reports.
                    return CaptureWindowByTitle(root.GetProperty("window_title").GetString() ?? "", root);
                case "screen_capture_region":
                    return CaptureRegion(
                        root.GetProperty("x").GetInt32(),
                        root.GetProperty("y").GetInt32(),
                        root.GetProperty("width").GetInt32(),
                        root.GetProperty("height").GetInt32(),
                        root);
                default:
                    return HelperRpc.Err($"capture: unknown action '{action}'");
            }
        }
        catch (Exception ex)
        {
            // Missing or wrongly typed arguments throw from GetProperty or GetInt32 and come back
            // as error strings instead of propagating.
            return HelperRpc.Err($"{action}: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static string CaptureWindow(IntPtr hwnd, JsonElement root)
    {
        if (hwnd == IntPtr.Zero)
        {
            hwnd = GetForegroundWindow();
        }
        if (hwnd == IntPtr.Zero)
        {
            return HelperRpc.Err("no foreground window");
        }
        if (!GetWindowRect(hwnd, out var r))
        {
            return HelperRpc.Err($"GetWindowRect failed: {Marshal.GetLastWin32Error()}");
        }
        // Right and Bottom are exclusive, so Left 100 and Right 900 give a width of 800.
        int width = r.Right - r.Left;
        int height = r.Bottom - r.Top;
        if (width <= 0 || height <= 0)
        {
            return HelperRpc.Err("window has zero size");
        }
        using var bmp = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bmp))
        {
            IntPtr hdc = g.GetHdc();
            bool ok = PrintWindow(hwnd, hdc, 0x2); // PW_RENDERFULLCONTENT
            // The HDC must be released before g is used again, because the Graphics object is
            // locked while its HDC is held.
            g.ReleaseHdc(hdc);
            // The fallback copies whatever is on screen at the window's position, including any
            // windows overlapping it.
            if (!ok)
            {
                g.CopyFromScreen(r.Left, r.Top, 0, 0, new Size(width, height));
            }
        }
        var sb = new StringBuilder(256);
        // Titles that do not fit the 256-character buffer are cut short, and a failed call leaves
        // the title empty.
        GetWindowText(hwnd, sb, sb.Capacity);
        return EncodeAndWrap(bmp, root, $"Window \"{sb}\" ({width}x{height}) at screen ({r.Left},{r.Top}).");
    }

    private static string CaptureWindowByTitle(string title, JsonElement root)
    {
        IntPtr hwnd = FindWindow(null, title);
        if (hwnd == IntPtr.Zero)
        {
            return HelperRpc.Err($"window '{title}' not found");
        }
        return CaptureWindow(hwnd, root);
    }

    private static string CaptureRegion(int x, int y, int width, int height, JsonElement root)
    {
        if (width <= 0 || height <= 0)
        {
            return HelperRpc.Err("region must be positive");
        }
        using var bmp = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bmp))
        {
            // x and y are screen coordinates and are passed on unchecked.
            g.CopyFromScreen(x, y, 0, 0, new Size(width, height));
        }
        return EncodeAndWrap(bmp, root, $"Region ({x},{y}) {width}x{height}.");
    }

    private static string EncodeAndWrap(Bitmap bitmap, JsonElement root, string description)
    {
        // Any format other than "png" (case-insensitive) is encoded as JPEG, but the description
        // still shows the requested string.
        string format = root.TryGetProperty("format", out var f) ? (f.GetString() ?? "jpeg") : "jpeg";
        int quality = root.TryGetProperty("quality", out var q) && q.ValueKind == JsonValueKind.Number
            ? q.GetInt32() : 90;

        Bitmap output = bitmap;
        Bitmap? resized = null;
        if (bitmap.Width > MaxImageWidth)
        {
            // For example, a 3136x1000 capture gives a scale of 0.5 and a 1568x500 image; the
            // truncating casts can lose a pixel of height.
            double scale = (double)MaxImageWidth / bitmap.Width;
            resized = new Bitmap(bitmap, (int)(bitmap.Width * scale), (int)(bitmap.Height * scale));
            output = resized;
        }
        try
        {
            var (b64, mime) = BitmapToBase64(output, format, quality);
            return HelperRpc.OkImage(
                description + $" Image: {output.Width}x{output.Height} {format}.", b64, mime);
        }
        finally
        {
            // Only the resized copy is disposed here; the original bitmap is disposed by the
            // caller's using.
            resized?.Dispose();
        }
    }

    private static (string Data, string Mime) BitmapToBase64(Bitmap bitmap, string format, int quality)
    {
        using var ms = new MemoryStream();
        if (format.Equals("png", StringComparison.OrdinalIgnoreCase))
        {
            bitmap.Save(ms, ImageFormat.Png);
            return (Convert.ToBase64String(ms.ToArray()), "image/png");
        }
        // First throws if no JPEG encoder is installed, and Dispatch then reports that as an
        // error.
        var jpegCodec = ImageCodecInfo.GetImageEncoders().First(e => e.MimeType == "image/jpeg");
        using var encParams = new EncoderParameters(1);
        // The quality is clamped to 10 through 100, so 5 becomes 10 and 150 becomes 100.
        encParams.Param[0] = new(System.Drawing.Imaging.Encoder.Quality, (long)Math.Clamp(quality, 10, 100));
        bitmap.Save(ms, jpegCodec, encParams);
        return (Convert.ToBase64String(ms.ToArray()), "image/jpeg");
    }

    /// <summary>
    /// The field order matches the Win32 RECT layout that GetWindowRect fills through marshaling.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
