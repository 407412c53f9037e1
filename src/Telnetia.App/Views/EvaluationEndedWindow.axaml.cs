using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Telnetia.App.Views;

/// <summary>Shown at start when the stored licence was refused.</summary>
public partial class EvaluationEndedWindow : Window
{
    public EvaluationEndedWindow() => InitializeComponent();

    void Close(object? sender, RoutedEventArgs e) => Close();
}
