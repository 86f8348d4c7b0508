/*
 * Shows a disclaimer that the user must accept, and records acceptance under the current user's
 * registry key so later launches can skip it. A caller can check HasAccepted before showing the
 * window and read Accepted after it closes. Accept is only clickable once the checkbox is ticked.
 * Decline and Escape leave Accepted false.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace ValneTia.Views
{
    public partial class DisclaimerWindow : Window
    {
        private const string RegistryKey = @"Software\ValneTia";
        private const string RegistryValue = "DisclaimerAccepted";

        /// <summary>
        /// Starts false and becomes true only in Accept_Click, so closing the window any other way
        /// counts as declined.
        /// </summary>
        public bool Accepted { get; private set; }

        public DisclaimerWindow()
        {
            InitializeComponent();
        }

        public static bool HasAccepted()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
                // True only when the value exists and is stored as an int equal to 1. A missing
                // key, a missing value or any other type all give false.
                return key?.GetValue(RegistryValue) is int v && v == 1;
            }
            catch
            {
                // A registry read error counts as not accepted, so the disclaimer is shown again.
                return false;
            }
        }

        private static void SaveAcceptance()
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegistryKey);
                key.SetValue(RegistryValue, 1, RegistryValueKind.DWord);
            }
            catch
            {
                // Registry write failure is non-fatal — user will see disclaimer next launch.
            }
        }

        private void AcceptCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            AcceptButton.IsEnabled = AcceptCheckBox.IsChecked == true;
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            Accepted = true;
            // Acceptance is persisted before Close, so it is stored by the time the caller reads
            // Accepted.
            SaveAcceptance();
            Close();
        }

        private void Decline_Click(object sender, RoutedEventArgs e)
        {
            Accepted = false;
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Accepted = false;
                Close();
            }
        }
    }
}
