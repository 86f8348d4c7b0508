/*
 * Code-behind for a window that passes checkbox, button, Enter-key and double-click events
 * straight to a MeshController, which also serves as the data context for every binding. The
 * window keeps no state beyond that controller reference. Once the window has loaded, it calls
 * KickReconnectIfStuck on the controller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValneTia.Services.Mesh;

namespace ValneTia.Views
{
    public partial class MeshVpnWindow : Window
    {
        private readonly MeshController _mesh;

        public MeshVpnWindow(MeshController mesh)
        {
            _mesh = mesh;
            // DataContext is assigned before InitializeComponent, so bindings created while the
            // XAML loads can resolve against the controller straight away.
            DataContext = mesh;
            InitializeComponent();

            Loaded += (_, __) => _mesh.KickReconnectIfStuck();
        }

        private void EnabledCheckbox_Click(object sender, RoutedEventArgs e)
        {
            var cb = (CheckBox)sender;
            // IsChecked is nullable, so an indeterminate (null) state falls to the else branch and
            // disables the mesh.
            if (cb.IsChecked == true) _mesh.Enable();
            else _mesh.Disable();
        }

        private void ExitNodeCheckbox_Click(object sender, RoutedEventArgs e)
        {
            var cb = (CheckBox)sender;
            _mesh.SetExitNode(cb.IsChecked == true);
        }

        private void SaveRoutes_Click(object sender, RoutedEventArgs e)
            => _mesh.SetAdvertisedRoutes(AdvertiseTextBox.Text);

        private void AdvertiseTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                _mesh.SetAdvertisedRoutes(AdvertiseTextBox.Text);
                // Marking the event handled stops the Enter press from travelling further up the
                // element tree after the routes are saved.
                e.Handled = true;
            }
        }

        private void ConnectPeer_Click(object sender, RoutedEventArgs e)
        {
            // The peer comes from the button's Tag, which a templated row would bind. Any other
            // Tag value is ignored.
            if (sender is Button btn && btn.Tag is MeshPeer peer)
            {
                _mesh.ConnectToExitNode(peer);
            }
        }

        private void PeerList_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click only connects when the selected peer is an exit node. The button
            // handler above does not make this check.
            if (PeerList.SelectedItem is MeshPeer peer && peer.IsExitNode)
            {
                _mesh.ConnectToExitNode(peer);
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => _mesh.Refresh();
        private void Disconnect_Click(object sender, RoutedEventArgs e) => _mesh.DisconnectTunnel();

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
