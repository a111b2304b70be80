/*
 * Renders a panel of saved remote connections as cards, each with a presence dot, a search filter
 * above them and buttons to reconnect or remove. Cards come from the static SavedConnectionStore
 * and are reloaded at start, on its Changed event and after a successful removal. Presence comes
 * from SignalingPresenceProbe and is refreshed at start, every 15 seconds, on demand, and after
 * each reload; a semaphore lets only one probe run at a time. Reconnecting decrypts the stored
 * password and passes the peer id and password to the parent through OnConnect. Work that can
 * finish off the render thread goes through InvokeAsync and checks _disposed, which Dispose sets
 * before tearing down the event subscription, the poll and the semaphore.
 */
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.Session;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.App.Components.Shared;

/// <summary>
/// Renders its markup by hand in BuildRenderTree. It implements IDisposable so that Blazor calls
/// Dispose when the component leaves the page, which detaches it from the static store event.
/// </summary>
public class SavedConnectionsPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Receives the peer id and the decrypted password. The card stays busy until the returned task
    /// completes, and an exception thrown here is shown as a generic error.
    /// </summary>
    [Parameter] public EventCallback<(string PeerId, string Password)> OnConnect { get; set; }
    /// <summary>
    /// Set by the parent to disable the connect and delete buttons on every card. ConnectAsync also
    /// checks it, but RemoveAsync does not.
    /// </summary>
    [Parameter] public bool Disabled { get; set; }
    [Inject] private ILogger<SavedConnectionsPanel> Logger { get; set; } = null!;
    [Inject] private SignalingPresenceProbe PresenceProbe { get; set; } = null!;

    /// <summary>
    /// Replaced as a whole by Reload and never mutated in place.
    /// </summary>
    private IReadOnlyList<SavedConnection> _cards = Array.Empty<SavedConnection>();
    /// <summary>
    /// Tri-state per peer: true is online, false is offline, and null or a missing key shows as
    /// unknown. RefreshPresenceAsync swaps in a new dictionary instead of editing this one.
    /// </summary>
    private Dictionary<string, bool?> _presence = new(StringComparer.Ordinal);
    private string _search = "";
    /// <summary>
    /// Non-null while a reconnect is in flight. Every card's buttons are disabled during that time,
    /// and only the matching card gets the busy style.
    /// </summary>
    private string? _busyPeerId;
    /// <summary>
    /// Cleared at the start of each connect or remove. The markup renders it only when it is
    /// non-empty.
    /// </summary>
    private string _error = "";
    /// <summary>
    /// Set first in Dispose. Callbacks already queued or in flight check it so they do not touch a
    /// disposed component.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Cancelling it ends the PollPresenceAsync loop.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Capacity one and only ever tried with a zero timeout. A refresh that finds a probe running
    /// is dropped, not queued.
    /// </summary>
    private readonly SemaphoreSlim _presenceGate = new(1, 1);

    private IEnumerable<SavedConnection> FilteredCards
    {
        get
        {
            // The search is trimmed, and an empty term returns every card. Otherwise a card
            // matches on a case-insensitive substring of its PeerId or Label, with a null label
            // treated as empty; for example " ab " becomes "ab" and matches the id "XAB12".
            var term = _search.Trim();
            if (term.Length == 0) return _cards;
            return _cards.Where(c =>
                c.PeerId.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                (c.Label ?? "").Contains(term, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Sequence numbers are fixed constants so the renderer can diff frames. The numbers inside the
    /// card loop repeat for each card.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "saved-connections");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "saved-heading");
        builder.AddMarkupContent(4, "<span>اتصالات ذخیره\u200Cشده</span>");
        // The refresh button and the search box appear only when at least one card exists.
        if (_cards.Count > 0)
        {
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "class", "saved-refresh");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RefreshPresenceAsync()));
            builder.AddAttribute(8, "title", "بهروزرسانی وضعیت آنلاین");
            builder.OpenComponent<Icon>(9);
            builder.AddComponentParameter(10, "Name", AppIcon.RotateCw);
            builder.AddComponentParameter(11, "Size", 12);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_cards.Count > 0)
        {
            builder.OpenElement(12, "input");
            builder.AddAttribute(13, "class", "saved-search");
            builder.AddAttribute(14, "type", "search");
            builder.AddAttribute(15, "placeholder", "جستجو: شناسه یا نام");
            builder.AddAttribute(16, "dir", "ltr");
            builder.AddAttribute(17, "spellcheck", "false");
            builder.AddAttribute(18, "autocomplete", "off");
            builder.AddAttribute(19, "value", BindConverter.FormatValue(_search));
            // Two-way binding on every keystroke: the binder writes the typed text into _search,
            // and the automatic re-render applies the filter.
            builder.AddAttribute(20, "oninput", EventCallback.Factory.CreateBinder(this, value => _search = value!, _search));
            // Tells the renderer that the value attribute is updated by the oninput event, so a
            // re-render does not overwrite what the user is typing.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }

        // The unsupported-platform message takes precedence over both the empty-state message and
        // the list.
        if (!SavedConnectionStore.IsSupported)
        {
            builder.AddMarkupContent(21, "<p class=\"saved-empty\">ذخیره\u200Cی رمز در این سیستم عامل پشتیبانی نمیشود.</p>");
        }
        else if (_cards.Count == 0)
        {
            builder.AddMarkupContent(22, "<p class=\"saved-empty\">پس از نخستین اتصال، شناسه و رمز میزبان در اینجا ذخیره میشود.</p>");
        }
        else
        {
            // The filter is materialized once so the empty check and the loop see the same cards.
            var visible = FilteredCards.ToList();
            if (visible.Count == 0)
            {
                builder.AddMarkupContent(23, "<p class=\"saved-empty\">اتصالی با این جستجو پیدا نشد.</p>");
            }
            else
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "saved-list");
                foreach (var card in visible)
                {
                    var online = PresenceFor(card.PeerId);
                    // A reconnect on any card disables the buttons on all cards, not only on the
                    // busy one.
                    var buttonsDisabled = _busyPeerId != null || Disabled;

                    builder.OpenElement(26, "div");
                    builder.AddAttribute(27, "class", "saved-card " + (card.PeerId == _busyPeerId ? "busy" : ""));

                    builder.OpenElement(28, "button");
                    builder.AddAttribute(29, "class", "saved-card-main");
                    // The lambda captures the loop variable, which is declared per iteration by
                    // foreach, so each button connects its own card.
                    builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConnectAsync(card)));
                    builder.AddAttribute(31, "disabled", buttonsDisabled);
                    builder.AddAttribute(32, "title", "اتصال دوباره با همان شناسه و رمز ذخیره\u200Cشده");

                    builder.OpenElement(33, "span");
                    builder.AddAttribute(34, "class", "presence-dot " + PresenceClass(online));
                    builder.AddAttribute(35, "title", PresenceText(online));
                    builder.CloseElement();
                    builder.AddMarkupContent(36, "\n                            ");

                    builder.OpenElement(37, "span");
                    builder.AddAttribute(38, "class", "saved-card-text");
                    builder.OpenElement(39, "span");
                    builder.AddAttribute(40, "class", "saved-card-id");
                    builder.AddAttribute(41, "dir", "ltr");
                    builder.AddContent(42, card.PeerId);
                    builder.CloseElement();
                    builder.AddMarkupContent(43, "\n                                ");
                    builder.OpenElement(44, "span");
                    builder.AddAttribute(45, "class", "saved-card-meta");
                    // A blank or whitespace label falls back to a generic host caption.
                    builder.AddContent(46, string.IsNullOrWhiteSpace(card.Label) ? "میزبان" : card.Label);
                    builder.AddMarkupContent(47, "\n                                    · ");
                    // The stored UTC time is converted to local time. In a .NET custom format the
                    // "/" becomes the current culture's date separator.
                    builder.AddContent(48, card.LastConnectedUtc.ToLocalTime().ToString("yyyy/MM/dd HH:mm"));
                    builder.AddMarkupContent(49, "\n                                    · ");
                    builder.AddContent(50, PresenceText(online));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(51, "\n                            ");

                    builder.OpenElement(52, "span");
                    builder.AddAttribute(53, "class", "saved-card-go");
                    builder.OpenComponent<Icon>(54);
                    builder.AddComponentParameter(55, "Name", AppIcon.Link);
                    builder.AddComponentParameter(56, "Size", 13);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(57, "\n                        ");

                    builder.OpenElement(58, "button");
                    builder.AddAttribute(59, "class", "saved-delete");
                    builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(card)));
                    builder.AddAttribute(61, "disabled", buttonsDisabled);
                    builder.AddAttribute(62, "title", "حذف این اتصال");
                    builder.OpenComponent<Icon>(63);
                    builder.AddComponentParameter(64, "Name", AppIcon.X);
                    builder.AddComponentParameter(65, "Size", 11);
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        // The error paragraph sits below the list, whichever content branch was rendered above it.
        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenElement(66, "p");
            builder.AddAttribute(67, "class", "saved-error");
            builder.AddContent(68, _error);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(69, "\n\n\n");
        // The stylesheet is emitted inline with every render, right after the panel's root
        // element.
        builder.AddMarkupContent(70, """
        <style>
            .saved-connections {
                width: 100%;
                margin-top: 0.35rem;
                border-top: 1px solid var(--ctp-surface0);
                padding-top: 0.65rem;
            }

            .saved-heading {
                display: flex;
                align-items: center;
                justify-content: space-between;
                font-size: 0.72rem;
                font-weight: 600;
                color: var(--ctp-overlay0);
                margin-bottom: 0.4rem;
            }

            .saved-refresh {
                width: 20px;
                height: 20px;
                display: inline-flex;
                align-items: center;
                justify-content: center;
                background: transparent;
                border: 1px solid var(--ctp-surface1);
                border-radius: 3px;
                color: var(--ctp-overlay0);
                cursor: pointer;
                padding: 0;
            }

            .saved-refresh:hover {
                color: var(--ctp-blue);
                border-color: var(--ctp-blue);
            }

            .saved-search {
                width: 100%;
                box-sizing: border-box;
                padding: 0.4rem 0.55rem;
                margin-bottom: 0.5rem;
                border: 1px solid var(--ctp-surface1);
                border-radius: 5px;
                background: var(--ctp-surface0);
                color: var(--ctp-text);
                font-size: 0.8rem;
                direction: ltr;
            }

            .saved-search:focus {
                outline: none;
                border-color: var(--ctp-blue);
            }

            .saved-empty {
                margin: 0.35rem 0;
                font-size: 0.68rem;
                line-height: 1.5;
                color: var(--ctp-overlay0);
            }

            .saved-list {
                display: flex;
                flex-direction: column;
                gap: 0.35rem;
                max-height: 220px;
                overflow-y: auto;
            }

            .saved-card {
                display: flex;
                align-items: stretch;
                gap: 2px;
                border: 1px solid var(--ctp-surface1);
                border-radius: 6px;
                background: var(--ctp-surface0);
                overflow: hidden;
            }

            .saved-card:hover {
                border-color: var(--ctp-blue);
            }

            .saved-card.busy {
                opacity: 0.6;
            }

            .saved-card-main {
                flex: 1;
                min-width: 0;
                display: flex;
                align-items: center;
                gap: 7px;
                padding: 0.45rem 0.55rem;
                background: transparent;
                border: none;
                color: var(--ctp-text);
                text-align: right;
                cursor: pointer;
            }

            .saved-card-main:disabled {
                cursor: default;
            }

            .saved-card-text {
                flex: 1;
                min-width: 0;
                display: flex;
                flex-direction: column;
                gap: 1px;
            }

            .saved-card-id {
                font-family: monospace;
                font-size: 0.9rem;
                font-weight: 600;
                color: var(--ctp-text);
                direction: ltr;
                text-align: right;
            }

            .saved-card-meta {
                font-size: 0.62rem;
                color: var(--ctp-overlay0);
                white-space: nowrap;
                overflow: hidden;
                text-overflow: ellipsis;
            }

            .saved-card-go {
                color: var(--ctp-blue);
                display: inline-flex;
            }

            .saved-delete {
                width: 26px;
                background: transparent;
                border: none;
                border-right: 1px solid var(--ctp-surface1);
                color: var(--ctp-overlay0);
                cursor: pointer;
            }

            .saved-delete:hover {
                color: var(--ctp-red);
                background: var(--ctp-surface1);
            }

            .presence-dot {
                width: 8px;
                height: 8px;
                border-radius: 50%;
                flex-shrink: 0;
                background: var(--ctp-surface2);
            }

            .presence-dot.online {
                background: var(--ctp-green);
                box-shadow: 0 0 0 2px rgba(166, 227, 161, 0.18);
            }

            .presence-dot.offline {
                background: var(--ctp-red);
            }

            .presence-dot.unknown {
                background: var(--ctp-overlay0);
            }

            .saved-error {
                margin: 0.4rem 0 0;
                font-size: 0.66rem;
                color: var(--ctp-red);
            }
        </style>
        """);
    }

    /// <summary>
    /// Loads the cards before subscribing and probing, so the first render and the first presence
    /// check already see the stored cards.
    /// </summary>
    protected override void OnInitialized()
    {
        Reload();
        // This is a static event, so the subscription keeps the component reachable until Dispose
        // removes it.
        SavedConnectionStore.Changed += HandleStoreChanged;
        _pollCts = new CancellationTokenSource();
        // Fire-and-forget; the loop ends when _pollCts is cancelled.
        _ = PollPresenceAsync(_pollCts.Token);
        // The timer's first tick comes only after 15 seconds, so presence is probed once straight
        // away.
        _ = RefreshPresenceAsync();
    }

    /// <summary>
    /// The store may raise Changed on any thread, so the work is marshalled to the renderer with
    /// InvokeAsync.
    /// </summary>
    private void HandleStoreChanged()
    {
        if (_disposed) return;
        _ = InvokeAsync(() =>
        {
            // Checked again because Dispose can run between queuing this work and running it.
            if (_disposed) return;
            Reload();
            _ = RefreshPresenceAsync();
            StateHasChanged();
        });
    }

    private void Reload() => _cards = SavedConnectionStore.Load();

    /// <summary>
    /// A peer missing from the last probe result maps to null, which displays as unknown.
    /// </summary>
    private bool? PresenceFor(string peerId) =>
        _presence.TryGetValue(peerId, out var online) ? online : null;

    private static string PresenceClass(bool? online) => online switch
    {
        true => "online",
        false => "offline",
        _ => "unknown"
    };

    private static string PresenceText(bool? online) => online switch
    {
        true => "آنلاین",
        false => "آفلاین",
        _ => "نامشخص"
    };

    /// <summary>
    /// Refreshes per-peer presence every 15 seconds while the panel is mounted.
    /// </summary>
    private async Task PollPresenceAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));
            // WaitForNextTickAsync throws OperationCanceledException once the token is cancelled;
            // the empty catch below treats that as a normal end of the loop.
            while (!ct.IsCancellationRequested && await timer.WaitForNextTickAsync(ct))
            {
                await RefreshPresenceAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RefreshPresenceAsync()
    {
        // With no cards there is nothing to probe, and the semaphore is not touched.
        if (_disposed || _cards.Count == 0) return;
        // Skip if a probe is already in flight.
        if (!await _presenceGate.WaitAsync(0)) return;
        try
        {
            // Probes the peer ids in _cards as of this call. Cards reloaded during the probe are
            // covered by the refresh that follows the reload.
            var result = await PresenceProbe.CheckAsync(_cards.Select(c => c.PeerId));
            // Skips queuing a UI update after Dispose; the finally block below still releases the
            // semaphore.
            if (_disposed) return;
            // The continuation after the await may not run on the renderer's context, so the
            // presence swap and the re-render are queued through InvokeAsync.
            _ = InvokeAsync(() =>
            {
                if (_disposed) return;
                // The result is copied into a new ordinal dictionary so lookups match PeerId
                // exactly.
                _presence = result.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                StateHasChanged();
            });
        }
        catch (Exception ex)
        {
            // A failed probe is logged only at debug level, and the previous presence stays on
            // screen.
            Logger.LogDebug(ex, "Saved connection presence check failed");
        }
        finally
        {
            _presenceGate.Release();
        }
    }

    private async Task ConnectAsync(SavedConnection card)
    {
        // Blocks a second connect while one is in flight, even when it comes from a stale click on
        // another card.
        if (_disposed || Disabled || _busyPeerId != null) return;
        _error = "";
        // A null return means the stored password could not be decrypted, so the user sees an
        // error naming the peer and OnConnect is not called.
        var password = SavedConnectionStore.DecryptPassword(card);
        if (password == null)
        {
            _error = "رمز ذخیره\u200Cشده برای «" + card.PeerId + "» قابل خواندن نیست؛ دوباره متصل شوید تا ذخیره شود.";
            StateHasChanged();
            return;
        }

        // Set before the render so the busy card and the disabled buttons show during the awaited
        // callback.
        _busyPeerId = card.PeerId;
        StateHasChanged();
        try
        {
            // Awaits the parent's handling so the busy state lasts as long as the connect attempt.
            await OnConnect.InvokeAsync((card.PeerId, password));
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Reconnect from saved card failed for {PeerId}", card.PeerId);
            _error = "اتصال دوباره ناموفق بود. دوباره تلاش کنید.";
        }
        finally
        {
            // Cleared on both success and failure so the cards become clickable again.
            _busyPeerId = null;
            // Re-renders through InvokeAsync to show the cleared busy state and any error; skipped
            // after disposal.
            if (!_disposed) _ = InvokeAsync(StateHasChanged);
        }
    }

    private async Task RemoveAsync(SavedConnection card)
    {
        // A remove is refused while a reconnect is in flight, but the Disabled parameter is not
        // checked here.
        if (_disposed || _busyPeerId != null) return;
        _error = "";
        // A false return leaves the list unchanged and shows an error.
        if (!SavedConnectionStore.Remove(card.PeerId))
            _error = "حذف اتصال ناموفق بود.";
        else
        {
            // Reloads at once instead of waiting for the store's Changed event, then re-probes the
            // remaining cards.
            Reload();
            _ = RefreshPresenceAsync();
        }
        StateHasChanged();
    }

    public void Dispose()
    {
        // Set before anything is torn down, so queued InvokeAsync work and in-flight probes bail
        // out.
        _disposed = true;
        SavedConnectionStore.Changed -= HandleStoreChanged;
        // Stops PollPresenceAsync at its next wait on the timer.
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;
        _presenceGate.Dispose();
    }
}
