using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Telnetia.App.Services;
using Telnetia.App.ViewModels;
using Telnetia.App.Views;
using Telnetia.Platform;

namespace Telnetia.App;

public partial class App : Application
{
    /// <summary>The started session; Program sets it before the window starts.</summary>
    public static AppSession? Session { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && Session is { } session)
        {
            var shell = new Shell(session, () => desktop.MainWindow);
            if (session.Settings.Terms.Accepted)
                OpenMain(desktop, session, shell);
            else
            {
                // The welcome window opens while the terms are undecided; agreeing opens the main window.
                var welcome = new WelcomeWindow();
                welcome.DataContext = new WelcomeViewModel(session, shell,
                    accepted: () => { OpenMain(desktop, session, shell); welcome.Close(); },
                    declined: () => desktop.Shutdown());
                desktop.MainWindow = welcome;
            }
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The main window; a stored licence that was refused shows the evaluation-ended notice.</summary>
    static void OpenMain(IClassicDesktopStyleApplicationLifetime desktop, AppSession session, IShell shell)
    {
        var main = new MainWindow { DataContext = new MainWindowViewModel(session, shell) };
        if (session.Tier == Tier.Unlicensed)
            main.Opened += async (_, _) => await shell.ShowEvaluationEndedAsync();
        desktop.MainWindow = main;
        main.Show();
    }
}
