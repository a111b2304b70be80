/*
 * Lays out every sharing participant as a clickable tile with a name header and its own canvas,
 * and picks a grid class from the participant count. The parent supplies the list, the local id,
 * the selected id, a render delegate and two callbacks. A click reports the tile's id through
 * OnScreenSelected and a double-click through OnScreenFullscreen. Thumbnails are redrawn after
 * each render and on a 15-second timer, and both paths go through RenderAllThumbnailsAsync, which
 * lets only one pass run at a time and skips the local client's tile.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Priretec.RD.Common.Protocol;
using System.Timers;

namespace Priretec.RD.App.Components.Collaboration;

public class ScreenGrid : ComponentBase, IDisposable
{
    [Parameter] public IEnumerable<ParticipantInfo> SharingParticipants { get; set; } = Enumerable.Empty<ParticipantInfo>();
    [Parameter] public string? MyId { get; set; }
    [Parameter] public string? SelectedPeerId { get; set; }
    [Parameter] public EventCallback<string> OnScreenSelected { get; set; }
    [Parameter] public EventCallback<string> OnScreenFullscreen { get; set; }
    /// <summary>
    /// Called with a peer id and the id of the canvas to draw into; while it is null no thumbnails
    /// are drawn at all.
    /// </summary>
    [Parameter] public Func<string, string, Task<bool>>? RenderPeerToCanvas { get; set; }
    
    [Inject] private IJSRuntime JS { get; set; } = null!;
    
    private System.Timers.Timer? _renderTimer;
    /// <summary>
    /// The timer and each completed render can both start a pass. The lock and
    /// _isRendering allow only one pass at a time.
    /// </summary>
    private readonly object _renderLock = new();
    /// <summary>
    /// Read and written only inside _renderLock.
    /// </summary>
    private bool _isRendering;
    
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "screen-grid " + GetGridClass());
        foreach (var participant in SharingParticipants)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "screen-tile " + (SelectedPeerId == participant.Id ? "selected" : ""));
            // The click and double-click lambdas each capture that iteration's participant, so
            // each tile reports its own id.
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTileClick(participant.Id)));
            builder.AddAttribute(5, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTileDoubleClick(participant.Id)));
            
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "screen-header");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "participant-name");
            builder.AddContent(10, participant.DisplayName);
            builder.CloseElement();
            if (participant.Id == MyId)
            {
                builder.AddMarkupContent(11, "<span class=\"you-badge\">(شما)</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n            ");
            
            builder.OpenElement(13, "canvas");
            // The prefix here must match the one RenderAllThumbnailsAsync builds, or a draw would
            // target a canvas id that no tile has.
            builder.AddAttribute(14, "id", "grid-canvas-" + participant.Id);
            builder.AddAttribute(15, "class", "screen-canvas");
            builder.CloseElement();
            builder.AddMarkupContent(16, "\n            ");
            builder.AddMarkupContent(17, "<div class=\"screen-overlay\"><span class=\"hint\">برای بزرگ\u200Cنمایی دوبار کلیک کنید</span></div>");
            builder.CloseElement();
        }
        builder.CloseElement();
        
        // With no participants the grid div is still emitted, empty, and this message follows it.
        if (!SharingParticipants.Any())
        {
            builder.AddMarkupContent(18, "<div class=\"no-shares\"><p>هنوز کسی صفحه\u200Cاش را به اشتراک نگذاشته است.</p>\n        <p>برای شروع روی «اشتراک صفحه\u200Cی من» کلیک کنید.</p></div>");
        }
        builder.AddMarkupContent(19, "<style>\n    .screen-grid {\n        display: grid;\n        gap: 16px;\n        padding: 16px;\n        height: 100%;\n    }\n\n    .grid-1 { grid-template-columns: 1fr; }\n    .grid-2 { grid-template-columns: repeat(2, 1fr); }\n    .grid-4 { grid-template-columns: repeat(2, 1fr); grid-template-rows: repeat(2, 1fr); }\n    .grid-6 { grid-template-columns: repeat(3, 1fr); grid-template-rows: repeat(2, 1fr); }\n\n    .screen-tile {\n        position: relative;\n        background: #ffffff;\n        border: 2px solid #e4e6eb;\n        border-radius: 8px;\n        overflow: hidden;\n        cursor: pointer;\n        transition: border-color 0.2s, transform 0.2s;\n    }\n\n    .screen-tile:hover {\n        border-color: #2f66c9;\n        transform: scale(1.02);\n    }\n\n    .screen-tile.selected {\n        border-color: #2e7d32;\n    }\n\n    .screen-header {\n        position: absolute;\n        top: 0;\n        left: 0;\n        right: 0;\n        padding: 8px 12px;\n        background: linear-gradient(to bottom, rgba(0,0,0,0.7), transparent);\n        /* Text sits on a dark gradient over the video — stays light. */\n        color: #ffffff;\n        font-size: 14px;\n        z-index: 1;\n    }\n\n    .you-badge {\n        color: #a6e3a1;\n        font-size: 12px;\n        margin-left: 8px;\n    }\n\n    .screen-canvas {\n        width: 100%;\n        height: 100%;\n        object-fit: contain;\n        /* Video letterbox — dark surface keeps black bars seamless. */\n        background: #14161a;\n    }\n\n    .screen-overlay {\n        position: absolute;\n        bottom: 0;\n        left: 0;\n        right: 0;\n        padding: 8px;\n        background: linear-gradient(to top, rgba(0,0,0,0.7), transparent);\n        opacity: 0;\n        transition: opacity 0.2s;\n    }\n\n    .screen-tile:hover .screen-overlay {\n        opacity: 1;\n    }\n\n    .hint {\n        color: #d3d6e0;\n        font-size: 12px;\n    }\n\n    .no-shares {\n        display: flex;\n        flex-direction: column;\n        align-items: center;\n        justify-content: center;\n        height: 100%;\n        color: #7c818d;\n        text-align: center;\n    }\n</style>");
    }
    
    protected override void OnInitialized()
    {
        // Refresh thumbnails every 15 seconds for grid view
        _renderTimer = new System.Timers.Timer(15000);
        // Elapsed runs on a thread-pool thread, and catching here keeps an exception from escaping
        // the async handler.
        _renderTimer.Elapsed += async (_, __) =>
        {
            try { await RenderAllThumbnailsAsync(); }
            catch (Exception) { /* the next tick tries again */ }
        };
        _renderTimer.Start();
    }
    
    /// <summary>
    /// firstRender is ignored, so a pass is tried after every render, and if the timer's pass is
    /// still running this call returns at once.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Initial render, and re-render when participants change, once the canvases exist
        await RenderAllThumbnailsAsync();
    }
    
    private async Task RenderAllThumbnailsAsync()
    {
        if (RenderPeerToCanvas == null) return;
        
        // The check and the set happen under one lock so two callers can't both see false and run
        // together; a caller that finds a pass running returns without queuing, so its redraw is
        // dropped.
        lock (_renderLock)
        {
            if (_isRendering) return;
            _isRendering = true;
        }
        
        try
        {
            // Each draw is awaited before the next, so one pass lasts as long as all its draws
            // together.
            foreach (var participant in SharingParticipants)
            {
                if (participant.Id == MyId) continue; // Skip self
                var canvasId = $"grid-canvas-{participant.Id}";
                await RenderPeerToCanvas(participant.Id, canvasId);
            }
        }
        finally
        {
            // Reset in finally so a throwing draw can't leave _isRendering stuck at true and block
            // every later pass.
            lock (_renderLock)
            {
                _isRendering = false;
            }
        }
    }
    
    private string GetGridClass()
    {
        // Example: 3 participants fall through to <= 4 and get grid-4 (2×2), 5 or more get grid-6
        // (3 columns by 2 rows), and 0 also matches <= 4.
        var count = SharingParticipants.Count();
        return count switch
        {
            1 => "grid-1",
            2 => "grid-2",
            <= 4 => "grid-4",
            _ => "grid-6"
        };
    }
    
    /// <summary>
    /// Only forwards the id; the tile shows as selected only once the parent sets SelectedPeerId to
    /// it.
    /// </summary>
    private async Task OnTileClick(string peerId)
    {
        await OnScreenSelected.InvokeAsync(peerId);
    }
    
    private async Task OnTileDoubleClick(string peerId)
    {
        await OnScreenFullscreen.InvokeAsync(peerId);
    }
    
    /// <summary>
    /// Only the timer is released here; a pass already in flight is not cancelled.
    /// </summary>
    public void Dispose()
    {
        _renderTimer?.Stop();
        _renderTimer?.Dispose();
    }
}
