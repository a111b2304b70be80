namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>
/// One transfer as the manager tracks it and the UI shows it: status, phase, confirmed bytes,
/// and the send statistics the ledger leaves behind.
/// </summary>
public sealed class FileTransferState(Guid transferId, string filename, ulong fileSize, FileTransferDirection direction)
{
    private long _lastTouchTick = Environment.TickCount64;
    private long _speedSampleTick = Environment.TickCount64;
    private ulong _speedSampleBytes;
    private double _speed;

    public Guid TransferId { get; } = transferId;
    public string Filename { get; } = filename;
    public ulong FileSize { get; } = fileSize;
    public FileTransferDirection Direction { get; } = direction;
    public string? LocalPath { get; set; }
    public FileTransferStatus Status { get; set; }
    public FileTransferPhase Phase { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTimeOffset? StartTime { get; set; }
    public ulong BytesTransferred { get; set; }

    /// <summary>Only acknowledged (or, receiving, confirmed) bytes are counted, so this equals BytesTransferred.</summary>
    public ulong VerifiedBytes => BytesTransferred;

    /// <summary>Milliseconds since the last sign of progress (or since creation).</summary>
    public long IdleMs => Environment.TickCount64 - Volatile.Read(ref _lastTouchTick);

    /// <summary>Scales this job's share of the send window; 1.0 leaves it whole.</summary>
    public double PacingFactor { get; set; } = 1.0;

    public double ProgressPercent => FileSize == 0 ? 0 : Math.Min(100, BytesTransferred * 100.0 / FileSize);

    /// <summary>Bytes per second, sampled from BytesTransferred at most every half second.</summary>
    public double SpeedBytesPerSecond
    {
        get
        {
            var now = Environment.TickCount64;
            var elapsed = now - _speedSampleTick;
            if (elapsed >= 500)
            {
                var bytes = BytesTransferred;
                _speed = bytes >= _speedSampleBytes ? (bytes - _speedSampleBytes) * 1000.0 / elapsed : 0;
                _speedSampleBytes = bytes;
                _speedSampleTick = now;
            }
            return _speed;
        }
    }

    public TimeSpan? EstimatedTimeRemaining =>
        Status == FileTransferStatus.InProgress && SpeedBytesPerSecond > 0 && BytesTransferred < FileSize
            ? TimeSpan.FromSeconds((FileSize - BytesTransferred) / SpeedBytesPerSecond)
            : null;

    public int Retransmits { get; set; }
    public int SendsTotal { get; set; }
    public int FreshSends { get; set; }
    public int RepairSends { get; set; }
    public int MaxSendsPerChunk { get; set; }
    public int OnceSent { get; set; }
    public int TwiceSent { get; set; }
    public int MoreSent { get; set; }
    public int RepairHolds { get; set; }
    public int RepairsBlockedWhileHeld { get; set; }
    public int RepairsDeferredWhileUnresponsive { get; set; }
    public int WasteSends { get; set; }
    public int FirstWasteChunk { get; set; } = -1;
    public int AckRaceSends { get; set; }

    /// <summary>Resets the idle clock the stall and offer-expiry sweeps read.</summary>
    public void Touch() => Volatile.Write(ref _lastTouchTick, Environment.TickCount64);

    /// <summary>The state holds no handles; files belong to the assembler and the send pump.</summary>
    public void Cleanup() { }
}
