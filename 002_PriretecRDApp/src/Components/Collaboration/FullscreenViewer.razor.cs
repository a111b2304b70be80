/*
 * Shows one sharing participant's screen at a time on a single canvas, with a tab per participant,
 * a close button, an input-lock toggle and a status label. On initialization it picks the starting
 * peer and subscribes to the viewer service's tab-change event. A timer then asks the service
 * every 33 ms to draw the active peer onto the canvas with id fullscreen-canvas. Tab clicks and
 * service-raised tab changes both set the active peer and clear the input lock, and Dispose undoes
 * the subscription and the timer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Priretec.RD.App.Services;
using Microsoft.JSInterop;
using Priretec.RD.Common.Protocol;
using System.Timers;

namespace Priretec.RD.App.Components.Collaboration;

public class FullscreenViewer : ComponentBase, IDisposable
{
    [Inject] private CollaborationViewerService ViewerService { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    
    private ElementReference _canvasRef;
    /// <summary>
    /// Id of the peer whose screen is drawn and whose tab is marked active; while null nothing is
    /// drawn and the status reads No active screen.
    /// </summary>
    private string? _activePeerId;
    /// <summary>
    /// Drives only the toolbar button's label and style here, and every tab switch resets it to
    /// false.
    /// </summary>
    private bool _inputLocked = false;
    private System.Timers.Timer? _renderTimer;
    
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fullscreen-viewer");
        
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "viewer-tabs");
        // The local client's own tab gets an extra (You) tag, but selecting it draws nothing
        // because RenderActiveAsync skips that id.
        foreach (var participant in ViewerService.SharingParticipants)
        {
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "class", "tab " + (_activePeerId == participant.Id ? "active" : ""));
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTab(participant.Id)));
            builder.AddContent(7, participant.DisplayName);
            if (participant.Id == ViewerService.MyClientId)
            {
                builder.AddMarkupContent(8, "<span class=\"you-tag\">(You)</span>");
            }
            builder.CloseElement();
        }
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "close-btn");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(12, "title", "بستن پنجره\u200Cی نمایش");
        builder.AddContent(13, "X");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n\n    ");
        
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "viewer-content");
        builder.OpenElement(17, "canvas");
        // Must match the canvas id string passed to RenderPeerToCanvas in RenderActiveAsync, since
        // that call names its target canvas by this id.
        builder.AddAttribute(18, "id", "fullscreen-canvas");
        builder.AddElementReferenceCapture(19, value => _canvasRef = value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n\n    ");
        
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "viewer-toolbar");
        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "toolbar-btn " + (_inputLocked ? "active" : ""));
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleInputLock));
        builder.AddContent(26, _inputLocked ? "Input Locked (Esc to release)" : "Click to Control");
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n        ");
        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "connection-status");
        builder.AddContent(30, GetConnectionStatus());
        builder.CloseElement();
        builder.CloseElement();
        
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n\n");
        builder.AddMarkupContent(32, "<style>\n    .fullscreen-viewer {\n        width: 100%;\n        height: 100vh;\n        background: #eceef1;\n        display: flex;\n        flex-direction: column;\n    }\n\n    .viewer-tabs {\n        display: flex;\n        background: #ffffff;\n        border-bottom: 1px solid #e4e6eb;\n        padding: 0 8px;\n        gap: 4px;\n        align-items: center;\n    }\n\n    .tab {\n        padding: 12px 20px;\n        background: transparent;\n        border: none;\n        color: #717683;\n        cursor: pointer;\n        font-size: 14px;\n        border-bottom: 2px solid transparent;\n        transition: all 0.2s;\n    }\n\n    .tab:hover {\n        color: #23262e;\n        background: #e4e6eb;\n    }\n\n    .tab.active {\n        color: #2f66c9;\n        border-bottom-color: #2f66c9;\n    }\n\n    .you-tag {\n        color: #2e7d32;\n        font-size: 11px;\n        margin-left: 4px;\n    }\n\n    .close-btn {\n        margin-left: auto;\n        padding: 8px 16px;\n        background: #c2334f;\n        border: none;\n        color: #eceef1;\n        border-radius: 4px;\n        cursor: pointer;\n        font-weight: bold;\n    }\n\n    .close-btn:hover {\n        background: #a44258;\n    }\n\n    .viewer-content {\n        flex: 1;\n        display: flex;\n        align-items: center;\n        justify-content: center;\n        overflow: hidden;\n        background: #000;\n    }\n\n    #fullscreen-canvas {\n        max-width: 100%;\n        max-height: 100%;\n        object-fit: contain;\n    }\n\n    .viewer-toolbar {\n        display: flex;\n        align-items: center;\n        justify-content: space-between;\n        padding: 8px 16px;\n        background: #ffffff;\n        border-top: 1px solid #e4e6eb;\n    }\n\n    .toolbar-btn {\n        padding: 8px 16px;\n        background: #e4e6eb;\n        border: 1px solid #d3d6dd;\n        color: #23262e;\n        border-radius: 4px;\n        cursor: pointer;\n    }\n\n    .toolbar-btn:hover {\n        background: #d3d6dd;\n    }\n\n    .toolbar-btn.active {\n        background: #2e7d32;\n        color: #eceef1;\n        border-color: #2e7d32;\n    }\n\n    .connection-status {\n        color: #717683;\n        font-size: 12px;\n    }\n</style>");
    }
    
    protected override void OnInitialized()
    {
        // Starts on the service's InitialPeerId if set, otherwise on the first sharing
        // participant; with neither it stays null.
        _activePeerId = ViewerService.InitialPeerId ?? ViewerService.SharingParticipants.FirstOrDefault()?.Id;
        ViewerService.OnActiveTabChanged += OnActiveTabChanged;
        
        // Render at 30 FPS
        _renderTimer = new System.Timers.Timer(33);
        // Elapsed fires on a thread-pool thread rather than the renderer's, and each tick only
        // draws through the service without re-rendering the component.
        _renderTimer.Elapsed += async (_, __) => await RenderActiveAsync();
        _renderTimer.Start();
    }

    /// <summary>
    /// Handler for the service's tab-change event, which can arrive outside a Blazor UI event, so
    /// the re-render is queued through InvokeAsync instead of calling StateHasChanged directly.
    /// </summary>
    private void OnActiveTabChanged(string peerId)
    {
        _activePeerId = peerId;
        _inputLocked = false;
        InvokeAsync(StateHasChanged);
    }

    
    private async Task RenderActiveAsync()
    {
        // Nothing is drawn until the service supplies a render delegate and a peer is active.
        if (ViewerService.RenderPeerToCanvas == null || _activePeerId == null) return;
        // The local client's own screen is never drawn here, so choosing your own tab leaves the
        // canvas untouched.
        if (_activePeerId == ViewerService.MyClientId) return;
        
        // A failed frame is swallowed so the next tick simply tries again, since the timer's async
        // handler has nowhere to report it.
        try
        {
            await ViewerService.RenderPeerToCanvas(_activePeerId, "fullscreen-canvas");
        }
        catch { }
    }
    
    /// <summary>
    /// Called from a tab click: updates local state, tells the service to switch, and clears the
    /// input lock, as every switch does.
    /// </summary>
    private void SelectTab(string peerId)
    {
        _activePeerId = peerId;
        ViewerService.SwitchTab(peerId);
        _inputLocked = false;
        StateHasChanged();
    }
    
    /// <summary>
    /// Blazor re-renders after an event-callback handler returns, so the toolbar label updates
    /// without an explicit StateHasChanged.
    /// </summary>
    private void ToggleInputLock()
    {
        _inputLocked = !_inputLocked;
    }
    
    /// <summary>
    /// Stops drawing before the service closes the viewer; disposing the timer is left to Dispose.
    /// </summary>
    private void Close()
    {
        _renderTimer?.Stop();
        ViewerService.CloseViewer();
    }
    
    /// <summary>
    /// The text depends only on _activePeerId: null gives No active screen, the own id gives Your
    /// screen, and any other peer gives Connected.
    /// </summary>
    private string GetConnectionStatus()
    {
        if (_activePeerId == null) return "No active screen";
        if (_activePeerId == ViewerService.MyClientId) return "Your screen";
        return "Connected";
    }
    
    /// <summary>
    /// Unsubscribing stops the service's event from holding and calling this component after it is
    /// removed; the timer is stopped and then disposed.
    /// </summary>
    public void Dispose()
    {
        ViewerService.OnActiveTabChanged -= OnActiveTabChanged;
        _renderTimer?.Stop();
        _renderTimer?.Dispose();
    }
}
