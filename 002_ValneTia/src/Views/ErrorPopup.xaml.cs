/*
 * Shows a title and message with an icon, binding to its own properties by making itself the
 * DataContext. The icon glyph and brush fall back to defaults when not given. OK or Escape closes
 * it, and a left-button press drags it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ValneTia.Views
{
    public partial class ErrorPopup : Window
    {
        private static readonly Brush DefaultErrorBrush = new SolidColorBrush(Color.FromRgb(248, 81, 73));

        /// <summary>
        /// `new` hides Window.Title, so bindings to Title read this message title and not the
        /// window caption.
        /// </summary>
        public new string Title { get; }
        public string Message { get; }
        public string IconGlyph { get; }
        public Brush IconBrush { get; }

        public ErrorPopup(string title, string message, string? iconGlyph = null, Brush? iconBrush = null)
        {
            Title = title;
            Message = message;
            IconGlyph = iconGlyph ?? "\uEA39";
            IconBrush = iconBrush ?? DefaultErrorBrush;

            InitializeComponent();
            // The properties are get-only and raise no change notification, so they are assigned
            // before DataContext is set, and the first binding pass already sees their values.
            DataContext = this;
        }

        private void OK_Click(object sender, RoutedEventArgs e) => Close();

        private void Popup_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => DragMove();
    }
}
