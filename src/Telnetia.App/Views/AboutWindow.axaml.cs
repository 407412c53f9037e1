/*
 * Shows the running assembly's version, and a handler closes the window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Telnetia.App.Views;

/// <summary>The product's name and version.</summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = $"Version {typeof(AboutWindow).Assembly.GetName().Version?.ToString(3)}";
    }

    void Close(object? sender, RoutedEventArgs e) => Close();
}
