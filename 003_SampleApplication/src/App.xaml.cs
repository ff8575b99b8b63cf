using System.Windows;

namespace SampleApplication {
    public partial class App : Application {
    }
}
