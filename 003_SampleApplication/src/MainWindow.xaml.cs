/*
 * Main WPF window whose content is defined in its XAML markup.
 */
using System.Windows;

namespace SampleApplication {
    public partial class MainWindow : Window {
        public MainWindow() {
            // Loads the XAML content; named controls exist only after this call.
            InitializeComponent();
        }
    }
}
