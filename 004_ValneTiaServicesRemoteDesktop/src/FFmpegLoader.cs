/*
 * Sets the Windows DLL search directory to the first candidate folder that contains
 * avcodec-61.dll, so native libraries loaded by name afterwards are found there; logs a warning
 * otherwise.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ValneTia.Services.RemoteDesktop;

public static class FFmpegLoader
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectory(string path);

    public static void Init()
    {
        // Checked in this order, so the first folder that has the DLL wins.
        string[] searchPaths =
        {
            Path.Combine(AppContext.BaseDirectory, "ffmpeg"),
            Path.Combine(AppContext.BaseDirectory, "Assets", "bin", "ffmpeg"),
            AppContext.BaseDirectory,
            @"D:\scrcpy-win64-v2.7"
        };
        foreach (var dir in searchPaths)
        {
            if (Directory.Exists(dir) && File.Exists(Path.Combine(dir, "avcodec-61.dll")))
            {
                SetDllDirectory(dir);
                Services.RemoteDesktop.RdLog.Info($"[ffmpeg-loader] DLL path: {dir}");
                return;
            }
        }
        // Reached only if no candidate has the DLL; the search directory is left unchanged.
        RdLog.Warn("[ffmpeg-loader] avcodec-61.dll not found in any expected location");
    }
}
