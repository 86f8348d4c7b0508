using System.Windows;
using WpfButton = System.Windows.Controls.Button;
using WpfGrid = System.Windows.Controls.Grid;
using WpfPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;

namespace ValneTia.Views;

/// <summary>
/// The user's choice when the model changes: cancel, reset in place, or
/// open a new tab.
/// </summary>
public enum ModelChangeChoice
{
    /// <summary>
    /// Cancel is first, so a default value means no change is made.
    /// </summary>
    Cancel,
    Reset,
    /// <summary>
    /// Keeps the current tab and opens the new model in a separate one.
    /// </summary>
    NewTab
}
