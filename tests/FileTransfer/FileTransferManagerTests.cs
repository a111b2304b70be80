/*
 * Drives FileTransferManager's receive, send, cancel, reconnect and drain paths by handing it
 * protocol messages directly instead of over a link. Each test builds its own manager with the
 * telemetry timer off, so only the test's own calls change state. The send delegate drops every
 * outgoing message, or throws when a dropped link is simulated. Where the manager works on its own
 * time, a test polls a counter in 20 ms steps instead of waiting on an event.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using Priretec.RD.Client.Core.FileTransfer;
using Priretec.RD.Common.Protocol;
using Xunit;

namespace Priretec.RD.Tests.FileTransfer;

public sealed class FileTransferManagerTests
{
    [Fact]
    public async Task ArrivingChunksKeepAReceiveOutOfTheStallSweep()
    {
        // The 150 ms limit is shorter than the 200 ms from the accept to the last chunk, but
        // longer than the 100 ms between chunks.
        await using var manager = new FileTransferManager(NullLogger<FileTransferManager>.Instance,
            (_, _) => Task.CompletedTask, startTelemetryTimer: false) { NoProgressTimeoutMs = 150 };
        // This gives three 16384-byte chunks, matching the chunk count 3 in the request; only two
        // are sent, so the receive never completes.
        var data = RandomNumberGenerator.GetBytes(3 * 16384);
        var id = Guid.NewGuid();
        // The file and each chunk carry a lower-case hex SHA-256 of their bytes.
        string Hex(ReadOnlySpan<byte> bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        await manager.HandleMessageAsync(new FileTransferMessage.Request(id, "slow.bin", (ulong)data.Length, 16384, 3, Hex(data), "", ""));
        var dir = Directory.CreateTempSubdirectory("stall-").FullName;
        await manager.AcceptTransferAsync(id, Path.Combine(dir, "slow.bin"));

        // Iteration i sends chunk i at offset i*16384: chunk 0 at offset 0 and chunk 1 at offset
        // 16384, each after a 100 ms pause.
        for (var i = 0; i < 2; i++)
        {
            await Task.Delay(100);
            var chunk = data.AsSpan(i * 16384, 16384).ToArray();
            await manager.HandleMessageAsync(new FileTransferMessage.Chunk(id, i, (ulong)(i * 16384), 16384, 3, Hex(chunk), chunk));
        }

        // 200 ms since the accept, but the last chunk landed just now: the receive is alive.
        Assert.Equal(0, manager.FailStalledTransfers());
        Assert.Equal(2UL * 16384, manager.GetTransfers().Single().BytesTransferred);
        // The cancel ends the receive before its folder is deleted.
        await manager.CancelTransferAsync(id);
        Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public async Task ACancelledSendStopsItsPumpAndStaysCancelled()
    {
        await using var manager = new FileTransferManager(NullLogger<FileTransferManager>.Instance,
            (_, _) => Task.CompletedTask, startTelemetryTimer: false);
        var file = Path.GetTempFileName();
        // The file is 4 << 20 = 4 MiB, many 16384-byte chunks, so the pump is still running when
        // the cancel arrives.
        await File.WriteAllBytesAsync(file, RandomNumberGenerator.GetBytes(4 << 20));
        await manager.SendFileAsync(file);
        var state = manager.GetTransfers().Single();
        // The peer's Accept starts the pump; the loop then waits up to 100 × 20 ms = 2 s for
        // ActiveSendCount to rise.
        await manager.HandleMessageAsync(new FileTransferMessage.Accept(state.TransferId));
        for (var i = 0; i < 100 && manager.ActiveSendCount == 0; i++) await Task.Delay(20);

        // No chunk is ever acknowledged: only the cancel can end the pump this soon.
        await manager.CancelTransferAsync(state.TransferId);
        // The pump stops asynchronously, so the test polls again for up to 2 s.
        for (var i = 0; i < 100 && manager.ActiveSendCount > 0; i++) await Task.Delay(20);
        Assert.Equal(0, manager.ActiveSendCount);
        Assert.Equal(FileTransferStatus.Cancelled, state.Status);
        File.Delete(file);
    }

    [Fact]
    public async Task ACancelWhileTheLinkIsDownStillFreesTheJob()
    {
        // The send delegate captures linkDown, so once it is set every later outgoing message
        // throws IOException.
        var linkDown = false;
        await using var manager = new FileTransferManager(NullLogger<FileTransferManager>.Instance,
            (_, _) => linkDown ? throw new IOException("link down") : Task.CompletedTask, startTelemetryTimer: false);
        var id = Guid.NewGuid();
        await manager.HandleMessageAsync(new FileTransferMessage.Request(id, "a.bin", 10, 16384, 1, new string('0', 64), "", ""));
        // A Request alone registers a job, before any accept.
        Assert.Equal(1, manager.ActiveJobCount);

        linkDown = true;
        // The cancel message cannot be sent and its exception reaches the caller, yet the next
        // asserts require the transfer and its job to be gone.
        await Assert.ThrowsAsync<IOException>(() => manager.CancelTransferAsync(id));
        Assert.Empty(manager.GetTransfers());
        Assert.Equal(0, manager.ActiveJobCount);
    }

    [Fact]
    public async Task AnOfferLeftUnansweredAcrossALinkDropIsStillAnOffer()
    {
        await using var manager = new FileTransferManager(NullLogger<FileTransferManager>.Instance,
            (_, _) => Task.CompletedTask, startTelemetryTimer: false);
        await manager.HandleMessageAsync(new FileTransferMessage.Request(Guid.NewGuid(), "a.bin", 10, 16384, 1, new string('0', 64), "", ""));
        var offer = manager.GetTransfers().Single();

        // Suspend and resume run with no Accept in between, and the offer must come back still
        // Pending.
        manager.SuspendForReconnect("link lost");
        manager.ResumeAfterReconnect();
        Assert.Equal(FileTransferStatus.Pending, offer.Status);
    }

    [Fact]
    public async Task ADrainWhoseCallerStopsWaitingStillFailsWhatIsLeft()
    {
        await using var manager = new FileTransferManager(NullLogger<FileTransferManager>.Instance,
            (_, _) => Task.CompletedTask, startTelemetryTimer: false);
        await manager.HandleMessageAsync(new FileTransferMessage.Request(Guid.NewGuid(), "a.bin", 10, 16384, 1, new string('0', 64), "", ""));
        var offer = manager.GetTransfers().Single();

        // The token fires after 100 ms, long before the 10 s drain limit; the pending offer must
        // still be failed and its job freed.
        using var stop = new CancellationTokenSource(100);
        var drained = await manager.DrainAsync(TimeSpan.FromSeconds(10), stop.Token);
        Assert.Equal(1, drained.Failed);
        Assert.Equal(FileTransferStatus.Failed, offer.Status);
        Assert.Equal(0, manager.ActiveJobCount);
    }
}
