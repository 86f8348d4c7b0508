/*
 * Prompt that shows the old and new model names through bindings on itself and records the user's
 * pick in Choice before closing. Choice starts as Cancel, so closing with Escape, or any other way
 * that skips the three buttons, reports Cancel to the caller.
 */
using System.Windows;
using System.Windows.Input;

namespace ValneTia.Views
{

    public partial class ModelChangeDialog : Window
    {
        public ModelChangeChoice Choice { get; private set; } = ModelChangeChoice.Cancel;
        public string OldModel { get; }
        public string NewModel { get; }

        public ModelChangeDialog(string oldModel, string newModel)
        {
            OldModel = oldModel; NewModel = newModel;
            InitializeComponent();
            // Binding to itself exposes OldModel and NewModel to the XAML.
            DataContext = this;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)   { Choice = ModelChangeChoice.Cancel; Close(); }
        private void Reset_Click(object sender, RoutedEventArgs e)    { Choice = ModelChangeChoice.Reset;  Close(); }
        private void NewTab_Click(object sender, RoutedEventArgs e)    { Choice = ModelChangeChoice.NewTab; Close(); }

        private void Popup_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => DragMove();
    }
}
