using Avalonia.Controls;

namespace TelviRix.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
