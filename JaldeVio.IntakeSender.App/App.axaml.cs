/*
 * Loads the XAML, then on a classic desktop lifetime gives the main window a view model built from
 * the command-line arguments, the default app paths and the address in JALDEVIO_INTAKE_API_URL, or
 * the local default when that variable is unset or blank. Tests call the public
 * CreateMainWindowViewModel with their own folder and address.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using JaldeVio.IntakeSender.App.ViewModels;
using JaldeVio.IntakeSender.App.Views;
using JaldeVio.IntakeSender.Core.Services;

namespace JaldeVio.IntakeSender.App;

public partial class App : Application
{
    private const string DefaultServerAddress = "http://localhost:5080/";

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var serverAddress = Environment.GetEnvironmentVariable("JALDEVIO_INTAKE_API_URL");
            desktop.MainWindow = new MainWindow
            {
                DataContext = CreateMainWindowViewModel(
                    desktop.Args ?? [],
                    new AppPaths(),
                    string.IsNullOrWhiteSpace(serverAddress) ? DefaultServerAddress : serverAddress)
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The composition root: one HttpClient on the server address serves the API and the update
    /// check.
    /// </summary>
    public static MainWindowViewModel CreateMainWindowViewModel(IReadOnlyList<string> args, AppPaths paths, string serverAddress)
    {
        var httpClient = new HttpClient { BaseAddress = new Uri(serverAddress.TrimEnd('/') + "/") };
        var api = new IntakeSenderApiService(httpClient);
        return new MainWindowViewModel(new JsonSettingsStore(paths), api, new IntakeSecureLinkSendService(api), new UpdateService(httpClient), args);
    }
}
