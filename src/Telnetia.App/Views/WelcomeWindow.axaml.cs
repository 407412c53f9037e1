/*
 * Avalonia window code-behind whose constructor loads the window's XAML-defined layout.
 */
using Avalonia.Controls;

namespace Telnetia.App.Views;

public partial class WelcomeWindow : Window
{
    public WelcomeWindow() => InitializeComponent();
}
