using System;
using System.Timers;

namespace Priretec.RD.Client.Core.Session;

/// <summary>
/// Timer helper for contextual indicators that should expire without the user
/// interacting. Each <see cref="Arm"/> restarts the delay, so bursts of repeated
/// failures share one visible state and one dismissal window.
/// </summary>
public sealed class NoticeAutoDismiss : IDisposable
{
    public static readonly TimeSpan DefaultDelay = TimeSpan.FromSeconds(10);

    private readonly System.Timers.Timer _timer;
    private readonly Action _onElapsed;
    private bool _disposed;

    public NoticeAutoDismiss(Action onElapsed, TimeSpan? delay = null)
    {
        _onElapsed = onElapsed ?? throw new ArgumentNullException(nameof(onElapsed));
        // AutoReset false makes each Arm fire the callback at most once.
        _timer = new System.Timers.Timer(delay ?? DefaultDelay)
        {
            AutoReset = false,
        };
        _timer.Elapsed += HandleElapsed;
    }

    public void Arm()
    {
        if (_disposed) return;
        try
        {
            // Stop before Start restarts the full delay instead of keeping the earlier deadline.
            _timer.Stop();
            _timer.Start();
        }
        catch (ObjectDisposedException)
        {
            // A late UI signal can race teardown; never let that fail the caller.
        }
    }

    public void Cancel()
    {
        if (_disposed) return;
        try
        {
            _timer.Stop();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void HandleElapsed(object? sender, ElapsedEventArgs e)
    {
        // Elapsed runs on a timer thread and can still arrive just after Dispose, so the flag is
        // checked here.
        if (_disposed) return;
        try
        {
            _onElapsed();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before unsubscribing so an Elapsed already in flight returns without
        // calling back.
        _disposed = true;
        _timer.Elapsed -= HandleElapsed;
        try
        {
            _timer.Stop();
        }
        catch (ObjectDisposedException)
        {
        }
        _timer.Dispose();
    }
}
