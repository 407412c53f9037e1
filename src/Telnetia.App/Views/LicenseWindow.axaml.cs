using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Telnetia.App.Views;

/// <summary>The licence key, activated or removed; its DataContext is a LicenseViewModel.</summary>
public partial class LicenseWindow : Window
{
    public LicenseWindow() => InitializeComponent();

    void Close(object? sender, RoutedEventArgs e) => Close();
}
