using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using HccServiceTool.ViewModels;

namespace HccServiceTool;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App
{
    public App()
    {
        Services = ConfigureServices();
    }

    /// <summary>
    /// The running application, typed so that its services can be reached
    /// </summary>
    public new static App Current => (App)Application.Current;

    /// <summary>
    /// Services of the application, built once at start
    /// </summary>
    public IServiceProvider Services { get; }

    /// <summary>
    /// The communication service is a singleton, as it keeps its TCP client across calls.
    /// </summary>
    private static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IHccCommunicationService, HccCommunicationService>();
        services.AddTransient<MainWindowViewModel>();
        return services.BuildServiceProvider();
    }
}
