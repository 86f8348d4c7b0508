/*
 * Tells the user that Git Bash is missing and offers to open the Git download page in the default
 * browser. Install, Quit and Escape all close the window. Install logs a launch failure instead of
 * throwing it. A left-button press anywhere on the window drags it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ValneTia.Services;

namespace ValneTia.Views;

public partial class GitBashMissingWindow : Window
{
    private const string GitDownloadUrl = "https://git-scm.com/downloads/win";

    public GitBashMissingWindow()
    {
        InitializeComponent();

        MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws unless the left button is down, so the handler checks that it is
            // still pressed.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };
    }

    private void Install_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute must be true so the shell opens the URL with its registered handler
            // instead of treating it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = GitDownloadUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            LogService.Warn($"[startup] open git-scm URL failed: {ex.Message}");
        }
        // Runs whether or not the browser launch succeeded.
        Close();
    }

    private void Quit_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }
}
