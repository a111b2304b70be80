namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Timeliness statistics for datagram reassembly.
/// <para>
/// FEC only repairs a fragment that arrives <b>before</b> the message completes
/// or expires. A parity datagram that lands after expiry cannot be repaired, so
/// on a busy link it is dead on arrival and is dropped without ever being
/// buffered. <see cref="LateParityDropped"/> counts exactly that —
/// <b>load evidence, not packet loss.</b> A genuinely lossy link shows up as
/// <see cref="MessagesExpired"/> with zero late parity.
/// </para>
/// </summary>
public sealed record ReassemblyReport(
    long MessagesCompleted,
    long MessagesExpired,
    long LateParityDropped,
    long MalformedFecDropped,
    long FragmentsRejected,
    long DuplicateFragments,
    int LastExpiredMessageId,
    int LastExpiredMissing,
    long LateFragmentsForExpired,
    long LateFragmentsForDelivered,
    long BuffersEvicted,
    long BufferedBytes,
    int ActiveBuffers)
{

    /// <summary>
    /// True when a message genuinely expired — its fragments never arrived at all, so they
    /// cannot be attributed to scheduling delay. This is the trustworthy cut for diagnosis.
    /// </summary>
    public bool HasExpiryEvidence => MessagesExpired > 0;

    /// <summary>
    /// Ignores late parity, malformed FEC, duplicates and evictions, so a report holding only those
    /// counts still reads as no evidence.
    /// </summary>
    public bool HasEvidence =>
        MessagesCompleted > 0 || MessagesExpired > 0 || FragmentsRejected > 0;

    /// <summary>
    /// Integer division truncates: 1500 buffered bytes print as 1KB and anything under 1024 as 0KB.
    /// LateFragmentsForDelivered prints under the name duplicatesOfDelivered.
    /// </summary>
    public override string ToString() =>
        $"completed={MessagesCompleted} expired={MessagesExpired} " +
        $"lateParity={LateParityDropped} malformedFec={MalformedFecDropped} " +
        $"rejected={FragmentsRejected} duplicate={DuplicateFragments} " +
        // PHASE 1: late fragments and duplicates of delivered messages are reported separately.
        $"lateFragments={LateFragmentsForExpired} duplicatesOfDelivered={LateFragmentsForDelivered} " +
        $"evicted={BuffersEvicted} " +
        $"held={ActiveBuffers}buf/{BufferedBytes / 1024}KB";

    /// <summary>
    /// PHASE 1: late fragments mean a message's remaining fragments arrived after we
    /// gave up on it — evidence of real loss, finally visible rather than buried.
    /// </summary>
    public bool LateFragmentsObserved => LateFragmentsForExpired > 0;

    /// <summary>
    /// PHASE 1: duplicate delivery — fragments for a message already handed up.
    /// </summary>
    public bool DuplicateFramesObserved => LateFragmentsForDelivered > 0;

    /// <summary>
    /// PHASE 1: loss caused by capacity pressure (<see cref="BuffersEvicted"/>) reads
    /// differently from loss under a healthy link, and conflating the two is why tuning
    /// has been guesswork.
    /// </summary>
    public bool WasCapacityBounded => BuffersEvicted > 0;
}
