using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Priretec.RD.App.Components.Pages;
using Priretec.RD.App.Services.Models;
using Priretec.RD.Common.Protocol;

namespace Priretec.RD.App.Services;

/// <summary>
/// The viewer window's input: its script calls the static entry points below with the session it
/// shows, and they reach the one router through MauiProgram.ServiceProvider. Ctrl+Alt+End stands
/// for Ctrl+Alt+Del (the OS keeps the real one), Ctrl+V first hands the local clipboard to the
/// host, and a lost pointer lock (Esc) unlocks input.
/// </summary>
public sealed class InputMessageRouter(ViewerSessionManager sessions, ILogger<InputMessageRouter> logger)
{
    private ViewerSession? _active;

    public event Action? OnCtrlAltDelRequested;
    public event Func<Task>? OnClipboardPasteRequested;
    public event Action<bool>? OnLockChanged;

    public void SetActiveSession(ViewerSession? session) => _active = session;

    /// <summary>Keys from the native hook go to the session the window shows, not the one last routed.</summary>
    public void SendNativeInput(InputEvent e, ViewerSession session) => _ = SendAsync(session, e);

    [JSInvokable]
    public static Task ViewerMouseMove(string sessionId, double x, double y, int captureWidth, int captureHeight) =>
        Route(sessionId, new InputEvent.MouseMove(x, y, captureWidth, captureHeight));

    [JSInvokable]
    public static Task ViewerMouseDown(string sessionId, string button, double x, double y, int captureWidth, int captureHeight) =>
        Route(sessionId, new InputEvent.MouseDown(Home.ParseMouseButton(button), x, y, captureWidth, captureHeight));

    [JSInvokable]
    public static Task ViewerMouseUp(string sessionId, string button, double x, double y, int captureWidth, int captureHeight) =>
        Route(sessionId, new InputEvent.MouseUp(Home.ParseMouseButton(button), x, y, captureWidth, captureHeight));

    [JSInvokable]
    public static Task ViewerMouseWheel(string sessionId, double deltaX, double deltaY) =>
        Route(sessionId, new InputEvent.MouseWheel(deltaX, deltaY));

    [JSInvokable]
    public static async Task ViewerKeyDown(string sessionId, string key, JsonElement modifiers)
    {
        if (Router is not { } router) return;
        var mods = Home.ParseModifiers(modifiers);
        if (mods.Ctrl && mods.Alt && key == "End")
        {
            router.OnCtrlAltDelRequested?.Invoke();
            return;
        }
        if (mods.Ctrl && !mods.Alt && key is "v" or "V" && router.OnClipboardPasteRequested is { } paste)
            await paste();
        await router.RouteAsync(sessionId, new InputEvent.KeyDown(key, mods));
    }

    [JSInvokable]
    public static Task ViewerKeyUp(string sessionId, string key, JsonElement modifiers)
    {
        var mods = Home.ParseModifiers(modifiers);
        // The stand-in's key-down was never sent, so neither is its key-up.
        if (mods.Ctrl && mods.Alt && key == "End") return Task.CompletedTask;
        return Route(sessionId, new InputEvent.KeyUp(key, mods));
    }

    [JSInvokable]
    public static void ViewerLockChanged(bool locked) => Router?.OnLockChanged?.Invoke(locked);

    private static InputMessageRouter? Router => MauiProgram.ServiceProvider?.GetService<InputMessageRouter>();

    private static Task Route(string sessionId, InputEvent e) => Router?.RouteAsync(sessionId, e) ?? Task.CompletedTask;

    private Task RouteAsync(string sessionId, InputEvent e)
    {
        var session = _active is { } active && active.SessionId == sessionId ? active : sessions.GetSession(sessionId);
        return session is null ? Task.CompletedTask : SendAsync(session, e);
    }

    private async Task SendAsync(ViewerSession session, InputEvent e)
    {
        try
        {
            await session.SendInputAsync(e);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Input for session {Session} dropped", session.SessionId);
        }
    }
}
