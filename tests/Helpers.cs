using Microsoft.JSInterop;
using Xunit;

namespace Priretec.RD.Tests;

internal static class Poll
{
    /// <summary>Waits for a state the code reaches on its own time; the test fails after 30 s.</summary>
    public static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }
}

/// <summary>A page of the App: answers the scripts' calls and keeps the first frame it is asked to draw.</summary>
public sealed class Page : IJSRuntime
{
    public readonly TaskCompletionSource<byte[]> Frame = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ValueTask<T> InvokeAsync<T>(string identifier, object?[]? args)
    {
        if (identifier == "Priretec.RDVideo.pushFrame") Frame.TrySetResult((byte[])args![1]!);
        object reply = typeof(T) == typeof(string) ? "accepted" : typeof(T) == typeof(bool) ? true : null!;
        return ValueTask.FromResult((T)reply);
    }

    public ValueTask<T> InvokeAsync<T>(string identifier, CancellationToken ct, object?[]? args) => InvokeAsync<T>(identifier, args);
}
