using Avalonia.Controls;

namespace Telnetia.App.Views;

/// <summary>The drawings and what became of them; its DataContext is a MainWindowViewModel.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
