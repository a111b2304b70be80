using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Priretec.RD.App.Components;
using Priretec.RD.App.Services;
using Priretec.RD.Client.Core.Capture;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.License;

namespace Priretec.RD.App;

/// <summary>
/// The program's start. On this platform the MAUI window is an ASP.NET Core host serving the
/// Razor components to a browser tab on 127.0.0.1; the registrations are the app's own.
/// </summary>
public static class MauiProgram
{
    /// <summary>Read by code that runs outside a component's injection scope (JS entry points).</summary>
    public static IServiceProvider? ServiceProvider { get; private set; }

    public static void Main(string[] args) => CreateApp(args).Run();

    public static WebApplication CreateApp(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5080");

        // Serves wwwroot and the framework script from the build output, as the published window would.
        builder.WebHost.UseStaticWebAssets();
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        builder.Services.AddHttpClient();
        builder.Services.AddSingleton<FileLoggerService>();
        builder.Services.AddScoped<CanvasRenderingService>();
        // The licence server's address is the setting LicenseServer (the stand-in's http origin).
        builder.Services.AddSingleton<LicenseService>();
        // The signalling address is the setting SignalingServer (SignalingEndpoint.Resolve).
        builder.Services.AddSingleton<NetworkConfigService>();
        builder.Services.AddSingleton<SignalingClient>();
        builder.Services.AddSingleton<SignalingPresenceProbe>();
        builder.Services.AddSingleton<FFmpegSetupService>();
        builder.Services.AddSingleton<HostSessionManager>();
        builder.Services.AddSingleton<ViewerSessionManager>();
        builder.Services.AddSingleton<ViewerTabManager>();
        builder.Services.AddSingleton<NetworkDiagnosticService>();
        // The viewer windows' input and keyboard hook (none on this platform).
        builder.Services.AddSingleton<InputMessageRouter>();
        builder.Services.AddSingleton<ISystemKeyInterceptor, Priretec.RD.Platform.Windows.Input.WindowsSystemKeyInterceptor>();
        // Per window: the page hands its room to the fullscreen view shown over it.
        builder.Services.AddScoped<CollaborationViewerService>();
        Microsoft.Maui.Storage.FilePicker.Default.PickedPath = builder.Configuration["PickFile"];
        // The network page and its background services: the log file takes every category,
        // and the tuner and route telemetry are built at the start, since their timers are their job.
        builder.Services.AddSingleton<ILoggerProvider, FileLoggerProvider>();
        builder.Services.AddSingleton<NetworkAutoTuner>();
        builder.Services.AddSingleton<P2PRouteTelemetryService>();

        var app = builder.Build();
        ServiceProvider = app.Services;
        app.Services.GetRequiredService<NetworkAutoTuner>();
        app.Services.GetRequiredService<P2PRouteTelemetryService>();
        app.UseAntiforgery();
        app.MapStaticAssets();
        app.MapRazorComponents<Components.App>().AddInteractiveServerRenderMode();
        // A window hosts every address; the Router inside it shows its own not-found text.
        app.MapFallback(() => new RazorComponentResult<Components.App>());
        return app;
    }
}
