using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Priretec.RD.Common.Protocol;
using Priretec.RD.Platform.Windows.ScreenCapture;

namespace Priretec.RD.App.Services;

/// <summary>What the Collaboration page shows of its room.</summary>
public sealed class CollaborationState
{
    public string? MyClientId { get; internal set; }

    /// <summary>The 6-digit code others join with.</summary>
    public string? SessionCode { get; internal set; }

    public string? SessionName { get; internal set; }

    /// <summary>Everyone in the room, me included; replaced whole on each change, so a render reads one list.</summary>
    public IReadOnlyList<ParticipantInfo> Participants { get; internal set; } = [];

    public int ParticipantCount => Participants.Count;

    public IReadOnlyList<ParticipantInfo> SharingParticipants => [.. Participants.Where(p => p.IsSharing)];
}

/// <summary>
/// One page's collaboration room: its own link to the signalling server (the room lasts as long as
/// the page keeps this manager), the participants, my screen shared as JPEG frames from the screen
/// capture, and the sharers' latest frames drawn on the page's canvases. Events are raised on the
/// receive loop.
/// </summary>
public sealed class CollaborationSessionManager : IAsyncDisposable
{
    /// <summary>A sharer sends ten frames a second; the fullscreen view redraws at thirty.</summary>
    private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(100);
    private const int JpegQuality = 70;
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);

    private readonly string _serverUrl;
    private readonly IJSRuntime _js;
    private readonly ILogger<CollaborationSessionManager> _log;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>Each sharer's latest frame, by participant id.</summary>
    private readonly ConcurrentDictionary<string, byte[]> _frames = new();
    private readonly ConcurrentDictionary<string, CanvasRenderingService> _canvases = new();
    private ClientWebSocket? _socket;
    private TaskCompletionSource<SignalingMessage>? _reply;
    private CancellationTokenSource? _share;
    private volatile bool _closing;

    public CollaborationSessionManager(string serverUrl, IJSRuntime js, ILoggerFactory loggerFactory)
    {
        _serverUrl = serverUrl;
        _js = js;
        _log = loggerFactory.CreateLogger<CollaborationSessionManager>();
    }

    public event EventHandler<ParticipantInfo>? ParticipantJoined;
    public event EventHandler<ParticipantInfo>? ParticipantLeft;
    /// <summary>
    /// A sharer's picture changed: it started or stopped sharing (its tile comes or goes), or its
    /// first frame arrived (the tile can be drawn).
    /// </summary>
    public event EventHandler<string>? PeerVideoReady;
    /// <summary>The text goes through PersianText.</summary>
    public event EventHandler<string>? Error;

    public CollaborationState State { get; } = new();

    public bool IsSharing => _share is not null;

    /// <summary>Throws when the server cannot be reached.</summary>
    public async Task ConnectAsync()
    {
        var socket = new ClientWebSocket();
        try
        {
            using var deadline = new CancellationTokenSource(ReplyTimeout);
            await socket.ConnectAsync(new Uri(_serverUrl), deadline.Token);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            socket.Dispose();
            throw new InvalidOperationException($"signaling server {_serverUrl} unreachable: {ex.Message}", ex);
        }

        _socket = socket;
        _log.LogInformation("Collaboration connected to {Url}", _serverUrl);
        _ = ReceiveLoopAsync(socket);
    }

    /// <summary>Opens a new room; the server gives its code and my id.</summary>
    public Task CreateSessionAsync(string displayName, string? sessionName) =>
        EnterAsync(new RoomCreate(displayName, sessionName));

    /// <summary>Throws with the server's reason when the code is refused.</summary>
    public Task JoinSessionAsync(string sessionCode, string displayName) =>
        EnterAsync(new RoomJoin(sessionCode, displayName));

    private async Task EnterAsync(SignalingMessage request)
    {
        var reply = new TaskCompletionSource<SignalingMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _reply = reply;
        await SendAsync(request);
        if (await reply.Task.WaitAsync(ReplyTimeout) is RoomJoinFailed failed)
            throw new InvalidOperationException(failed.Reason);
    }

    /// <summary>Starts sending my screen to the room; false when there is no room to send it to.</summary>
    public async Task<bool> StartScreenShareAsync()
    {
        if (IsSharing) return true;
        if (State.SessionCode is null) return false;
        try
        {
            // The first frame follows a tick later, once the others' pages show my tile to draw it on.
            await SendAsync(new RoomSharing(true));
        }
        catch (Exception ex) when (ex is WebSocketException or InvalidOperationException)
        {
            _log.LogWarning(ex, "Screen share failed to start");
            return false;
        }

        _share = new CancellationTokenSource();
        _ = ShareLoopAsync(_share.Token);
        return true;
    }

    public async Task StopScreenShareAsync()
    {
        if (!StopShareLoop()) return;
        await SendAsync(new RoomSharing(false));
    }

    /// <summary>Draws the peer's latest frame on the canvas; false when none has arrived or the page did not draw it.</summary>
    public async Task<bool> RenderPeerToCanvasAsync(string peerId, string canvasId)
    {
        if (!_frames.TryGetValue(peerId, out var jpeg)) return false;
        try
        {
            // The page's scripts find the canvas by id at each frame, so one binding per id serves a
            // canvas drawn again (the fullscreen view reopened); a canvas not on the page yet when
            // bound is bound again next time.
            if (!_canvases.TryGetValue(canvasId, out var canvas))
            {
                canvas = new CanvasRenderingService(_js);
                await canvas.BindAsync(canvasId, canvasId);
                _canvases[canvasId] = canvas;
            }

            var drawn = await canvas.PushFrameAsync(jpeg);
            if (drawn == FramePushResult.Unavailable) _canvases.TryRemove(canvasId, out _);
            return drawn == FramePushResult.Accepted;
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or TaskCanceledException or InvalidOperationException)
        {
            // Called from the grid's and the view's timers, which must not see a throw.
            return false;
        }
    }

    public async Task LeaveSessionAsync()
    {
        _closing = true;
        StopShareLoop();
        try
        {
            await SendAsync(new RoomLeave());
        }
        catch (Exception ex) when (ex is WebSocketException or InvalidOperationException)
        {
        }

        State.SessionCode = State.SessionName = State.MyClientId = null;
        State.Participants = [];
        _frames.Clear();
    }

    public async ValueTask DisposeAsync()
    {
        _closing = true;
        StopShareLoop();
        var socket = Interlocked.Exchange(ref _socket, null);
        if (socket is null) return;
        try
        {
            using var closing = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            if (socket.State == WebSocketState.Open)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "left", closing.Token);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            socket.Dispose();
        }
    }

    private bool StopShareLoop()
    {
        var share = Interlocked.Exchange(ref _share, null);
        if (share is null) return false;
        share.Cancel();
        share.Dispose();
        return true;
    }

    private async Task ShareLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(FrameInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
                await SendAsync(new RoomFrame(State.MyClientId!, DxgiScreenCapture.CaptureJpeg(0, JpegQuality)), ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Screen share stopped");
            if (!_closing) Error?.Invoke(this, "screen share stopped: " + ex.Message);
        }
    }

    private async Task SendAsync(SignalingMessage message, CancellationToken ct = default)
    {
        var socket = _socket;
        if (socket is null || socket.State != WebSocketState.Open)
            throw new InvalidOperationException("not connected");

        await _sendLock.WaitAsync(ct);
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(SignalingSerializer.Serialize(message)), WebSocketMessageType.Text, true, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        var reason = "signaling disconnected: server closed the connection";
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                if (result.MessageType == WebSocketMessageType.Text)
                    Dispatch(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                message.SetLength(0);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
        {
            reason = "signaling disconnected: " + ex.Message;
        }

        StopShareLoop();
        if (_closing) return;
        _log.LogWarning("Collaboration link lost: {Reason}", reason);
        Error?.Invoke(this, reason);
    }

    /// <summary>Keeps the state in the order the server sent it, then tells the page.</summary>
    private void Dispatch(string json)
    {
        try
        {
            switch (SignalingSerializer.Deserialize(json))
            {
                case RoomJoined j:
                    State.SessionCode = j.SessionCode;
                    State.SessionName = j.SessionName;
                    State.MyClientId = j.ClientId;
                    State.Participants = j.Participants;
                    _reply?.TrySetResult(j);
                    break;
                case RoomJoinFailed f:
                    _reply?.TrySetResult(f);
                    break;
                case RoomParticipantJoined p:
                    State.Participants = [.. State.Participants.Where(x => x.Id != p.Participant.Id), p.Participant];
                    ParticipantJoined?.Invoke(this, p.Participant);
                    break;
                case RoomParticipantLeft p:
                    State.Participants = [.. State.Participants.Where(x => x.Id != p.Participant.Id)];
                    _frames.TryRemove(p.Participant.Id, out _);
                    ParticipantLeft?.Invoke(this, p.Participant);
                    break;
                case RoomSharingChanged s:
                    State.Participants = [.. State.Participants.Select(x => x.Id == s.Participant.Id ? s.Participant : x)];
                    if (!s.Participant.IsSharing) _frames.TryRemove(s.Participant.Id, out _);
                    PeerVideoReady?.Invoke(this, s.Participant.Id);
                    break;
                case RoomFrame f:
                    var first = !_frames.ContainsKey(f.ParticipantId);
                    _frames[f.ParticipantId] = f.Jpeg;
                    if (first) PeerVideoReady?.Invoke(this, f.ParticipantId);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Neither an unreadable message nor a subscriber's fault may end the receive loop.
            _log.LogError(ex, "Collaboration message not handled");
        }
    }
}
