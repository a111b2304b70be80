using Microsoft.JSInterop;

namespace Priretec.RD.App.Services;

/// <summary>
/// Draws a peer's screen on a page canvas through that page's JS runtime. A page binds its
/// canvas once; a session pushes each frame (a JPEG) and drops it when the page is still busy
/// drawing the previous one, so a slow page never queues frames.
/// </summary>
public sealed class CanvasRenderingService : IAsyncDisposable
{
    /// <summary>Frames above this size are refused rather than sent over the circuit.</summary>
    private const int MaxFrameBytes = 4 * 1024 * 1024;

    private readonly IJSRuntime _js;
    private string _key = "default";

    public CanvasRenderingService(IJSRuntime js) => _js = js;

    /// <summary>Binds the canvas as the page's picture; sessions without a key of their own draw here.</summary>
    public Task InitializeAsync(string canvasId) => BindAsync(canvasId, "default");

    /// <summary>Binds the canvas to one session's frames.</summary>
    public async Task BindAsync(string canvasId, string key)
    {
        await _js.InvokeAsync<bool>("Priretec.RDVideo.initialize", canvasId, key);
        _key = key;
    }

    public async Task<FramePushResult> PushFrameAsync(byte[] jpeg)
    {
        if (jpeg.Length > MaxFrameBytes) return FramePushResult.TooLarge;
        try
        {
            return await _js.InvokeAsync<string>("Priretec.RDVideo.pushFrame", _key, jpeg) switch
            {
                "accepted" => FramePushResult.Accepted,
                "busy" => FramePushResult.Busy,
                "unavailable" => FramePushResult.Unavailable,
                _ => FramePushResult.Failed,
            };
        }
        catch (JSDisconnectedException)
        {
            return FramePushResult.Unavailable;
        }
        catch (Exception ex) when (ex is JSException or TaskCanceledException or InvalidOperationException)
        {
            return FramePushResult.Failed;
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await _js.InvokeVoidAsync("Priretec.RDVideo.dispose", _key);
        }
        catch (Exception ex) when (ex is JSDisconnectedException or JSException or TaskCanceledException or InvalidOperationException)
        {
        }
    }
}
