namespace ValneTia.Views;

/// <summary>Mode of the Figma install dialog: first install or update.</summary>
public enum FigmaInstallDialogMode
{
    Install,
    Update
}
