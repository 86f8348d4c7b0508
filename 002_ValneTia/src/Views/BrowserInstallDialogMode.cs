using System.Windows;
using WpfButton = System.Windows.Controls.Button;
using WpfGrid = System.Windows.Controls.Grid;
using WpfProgressBar = System.Windows.Controls.ProgressBar;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WinFormsDialog = System.Windows.Forms.FolderBrowserDialog;

namespace ValneTia.Views;

/// <summary>
/// Mode of the browser install dialog: initial install, update, or repair.
/// </summary>
public enum BrowserInstallDialogMode
{
    /// <summary>
    /// Values are matched by the dialog to choose its text and actions, so renaming or reordering
    /// them affects callers.
    /// </summary>
    Install,
    Update,
    Repair
}
