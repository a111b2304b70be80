// Stand-in for the signalling server the program dials (not part of this code): WebSocket /ws
// (register, connect requests, relay of session messages, collaboration rooms), /ws-file (TCP file
// relay), GET /health, the presence lookup, the TURN/STUN advertisement, a UDP STUN responder and
// the licence check.
using Priretec.RD.Common.Net;

namespace Priretec.RD.Stubs.SignalingServer;

public static class SignalingServerApp
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Tests start it in-process with <c>--urls http://127.0.0.1:0</c>.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5090");
        builder.Services.AddSingleton<SignalingHub>();
        builder.Services.AddSingleton<FileRelay>();
        builder.Services.AddSingleton<CollaborationRooms>();
        builder.Services.AddSingleton<StunResponder>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<StunResponder>());

        var app = builder.Build();
        app.UseWebSockets();
        // SignalingHealthCheck only looks at the status.
        app.MapGet("/health", () => Results.Ok(new { status = "ok" }));
        // SignalingPresenceProbe: ?ids=a,b gives {"a":true,"b":false}.
        app.MapGet("/api/presence", (string? ids, SignalingHub hub) =>
            (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct().ToDictionary(id => id, hub.IsOnline));
        // TURN is offered when the server is started with --Turn:Url (and --Turn:Username,
        // --Turn:Credential), e.g. a coturn on loopback; STUN where StunAdvertisement names a reachable address.
        app.MapGet("/api/turn-config", (HttpContext ctx, StunResponder stun) =>
        {
            var stunUrl = StunAdvertisement.FromEnvironment(stun.Port, ctx.Request.Host.Value,
                ctx.Request.Headers["X-Forwarded-Host"], boundToLoopback: true);
            var turnUrl = app.Configuration["Turn:Url"];
            return Results.Ok(new
            {
                enabled = turnUrl is not null,
                urls = turnUrl is null ? Array.Empty<string>() : [turnUrl],
                username = app.Configuration["Turn:Username"],
                credential = app.Configuration["Turn:Credential"],
                stunUrls = stunUrl is null ? [] : new[] { stunUrl }
            });
        });
        // The licence server: no number is known to it, so every check is refused.
        app.MapPost("/api/license/check", () => Results.Ok(new { valid = false, status = "not_found" }));
        app.Map("/ws", (HttpContext ctx, SignalingHub hub) => hub.AcceptAsync(ctx));
        app.Map("/ws-file", (HttpContext ctx, FileRelay relay) => relay.AcceptAsync(ctx));
        return app;
    }
}
