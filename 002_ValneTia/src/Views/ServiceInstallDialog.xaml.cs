/*
 * Asks the user whether to install the service and reports the answer through InstallAccepted,
 * which the caller reads after the dialog closes. The Install button sets it and DialogResult to
 * true, while the Skip button and the Escape key both set them to false.
 */
using System.Windows;

namespace ValneTia.Views;

public partial class ServiceInstallDialog : Window
{
    public bool InstallAccepted { get; private set; }

    public ServiceInstallDialog()
    {
        InitializeComponent();
    }

    private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove may only be called while the left button is pressed, so presses of other
        // buttons are ignored here.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            DragMove();
    }

    private void Install_Click(object sender, RoutedEventArgs e)
    {
        InstallAccepted = true;
        DialogResult = true;
        Close();
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        InstallAccepted = false;
        DialogResult = false;
        Close();
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            InstallAccepted = false;
            DialogResult = false;
            Close();
        }
    }
}
