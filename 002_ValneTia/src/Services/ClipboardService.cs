/*
 * Wraps WPF clipboard reads and writes in methods that return an already-completed Task carrying a
 * human-readable status string. Every clipboard call goes through RunOnSta. It runs the work
 * inline on an STA caller, and otherwise on a new background STA thread that it waits on for up to
 * four seconds. Lambdas write into captured locals, which are read only after RunOnSta returns.
 * Only the two image methods turn exceptions into error strings.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using System.IO;

namespace ValneTia.Services;

public class ClipboardService
{
    public Task<string> GetTextAsync()
    {
        string? content = null;
        RunOnSta(() => { if (Clipboard.ContainsText()) content = Clipboard.GetText(); });
        // If the clipboard holds no text, content stays null and the placeholder is returned
        // instead.
        return Task.FromResult(content ?? "(clipboard is empty or does not contain text)");
    }

    public Task<string> SetTextAsync(string text)
    {
        RunOnSta(() => Clipboard.SetText(text));
        // Length counts UTF-16 code units, so an emoji adds 2.
        return Task.FromResult($"Copied to clipboard ({text.Length} chars)");
    }

    public Task<string> GetClipboardInfoAsync()
    {
        string info = "";
        RunOnSta(() =>
        {
            var parts = new List<string>();
            // Checks are independent and in fixed order, e.g. "Clipboard contains: Text (12
            // chars), Files (3 items)".
            if (Clipboard.ContainsText()) parts.Add($"Text ({Clipboard.GetText().Length} chars)");
            if (Clipboard.ContainsImage()) parts.Add("Image");
            if (Clipboard.ContainsFileDropList()) { var files = Clipboard.GetFileDropList(); parts.Add($"Files ({files.Count} items)"); }
            if (Clipboard.ContainsAudio()) parts.Add("Audio");
            info = parts.Count > 0 ? "Clipboard contains: " + string.Join(", ", parts) : "Clipboard is empty.";
        });
        return Task.FromResult(info);
    }

    public Task<string> GetFilesAsync()
    {
        var result = new List<string>();
        RunOnSta(() =>
        {
            if (Clipboard.ContainsFileDropList())
                foreach (string f in Clipboard.GetFileDropList())
                    if (f != null) result.Add(f);
        });
        return Task.FromResult(result.Count > 0 ? "Clipboard files:\n" + string.Join("\n", result) : "No files in clipboard.");
    }

    public Task<string> ClearAsync()
    {
        RunOnSta(() => Clipboard.Clear());
        return Task.FromResult("Clipboard cleared.");
    }

    public Task<string> GetClipboardImageAsync()
    {
        // The try also covers a TimeoutException or an exception rethrown from the STA thread.
        try
        {
            string result = "No image in clipboard.";
            RunOnSta(() =>
            {
                if (Clipboard.ContainsImage())
                {
                    var bmp = Clipboard.GetImage();
                    if (bmp != null)
                    {
                        // The bitmap is re-encoded as PNG in memory, and the whole Base64 text
                        // follows its length, so large images give very long strings.
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bmp));
                        using var ms = new MemoryStream();
                        encoder.Save(ms);
                        string b64 = Convert.ToBase64String(ms.ToArray());
                        result = $"Image in clipboard: {bmp.PixelWidth}x{bmp.PixelHeight}\nBase64 ({b64.Length} chars):\n{b64}";
                    }
                }
            });
            return Task.FromResult(result);
        }
        catch (Exception ex)
        {
            return Task.FromResult($"Error getting clipboard image: {ex.Message}");
        }
    }

    public Task<string> SetClipboardImageAsync(string filePath)
    {
        try
        {
            // Checked first, so a missing file returns before any STA thread starts.
            if (!File.Exists(filePath)) return Task.FromResult($"Error: File not found: {filePath}");
            string result = "";
            RunOnSta(() =>
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // An absolute Uri is required, so relative paths throw and are reported by the
                // catch.
                bmp.UriSource = new Uri(filePath, UriKind.Absolute);
                // OnLoad decodes during EndInit, so pixel sizes are ready and the file isn't held
                // open.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();

                Clipboard.SetImage(bmp);
                result = $"Image set to clipboard from: {filePath} ({bmp.PixelWidth}x{bmp.PixelHeight})";
            });
            return Task.FromResult(result);
        }
        catch (Exception ex)
        {
            return Task.FromResult($"Error setting clipboard image: {ex.Message}");
        }
    }

    /// <summary>
    /// Clipboard APIs need an STA thread, hence the dedicated thread for non-STA callers.
    /// </summary>
    private static void RunOnSta(Action action)
    {
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            action();
            return;
        }
        Exception? captured = null;
        var thread = new Thread(() =>
        {
            // Catching here keeps an exception from escaping the worker thread and lets it be
            // rethrown on the caller.
            try { action(); }
            catch (Exception ex) { captured = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        // On timeout the background worker keeps running while the caller gets TimeoutException.
        if (!thread.Join(TimeSpan.FromSeconds(4)))
            throw new TimeoutException("Clipboard STA call timed out after 4 s — another process is holding the OpenClipboard lock (RDP, screen-share, AV).");
        if (captured is not null)
            throw captured;
    }
}
