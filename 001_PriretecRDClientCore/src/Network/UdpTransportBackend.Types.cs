using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
namespace Priretec.RD.Client.Core.Network;
/// <summary>
/// The UDP transport backend: binds a UDP socket, discovers the reflexive
/// endpoint with STUN, relays through TURN where needed, and keeps the path
/// alive with keepalives.
/// </summary>
public sealed partial class UdpTransportBackend : ITransportBackend, IAsyncDisposable
{
    private void PruneStalePeerProbeRuns(long tick)
    {
        // The expired keys are copied into a list first, so nothing is removed while the
        // collection is being enumerated. An entry aged exactly PeerProbeRunWindowMs is kept,
        // because the test is strictly greater.
        foreach (string key in _peerProbeRuns.Where(entry => tick - entry.Value.LastSeenTick > PeerProbeRunWindowMs).Select(entry => entry.Key).ToList())
        {
            _peerProbeRuns.Remove(key);
        }
    }

    private sealed class SentMessage
    {
        public byte[] Payload { get; }
        public int TotalFragments { get; }
        public int FragmentPayload { get; }
        public long CreatedAt { get; }
        public SentMessage(byte[] payload, int totalFragments, int fragmentPayload)
        {
            Payload = payload;
            TotalFragments = totalFragments;
            FragmentPayload = fragmentPayload;
            // Creation time is taken at construction, on the same Environment.TickCount64 clock
            // the other ticks in this file use.
            CreatedAt = Environment.TickCount64;
        }
    }
    private static readonly TimeSpan TurnReleaseBudget = TimeSpan.FromMilliseconds(500);
    // REQUESTED-TRANSPORT value: protocol 17 (UDP) followed by three zero bytes.
    private static readonly byte[] RequestedTransportUdpValue = [0x11, 0, 0, 0];
    private static readonly TimeSpan TurnStepTimeout = TimeSpan.FromSeconds(3);
    private readonly record struct StunReply(IPEndPoint? WithTransactionId, IPEndPoint? CookieOnly);
    private sealed class PeerProbeRun
    {
        /// <summary>
        /// This is a set, so an index reported twice counts once.
        /// </summary>
        public readonly HashSet<int> Indexes = new HashSet<int>();
        public int Planned;
        public long LastSeenTick;
    }

    private sealed class TurnPeerState
    {
        /// <summary>Tick of the last successful CreatePermission / ChannelBind.</summary>
        public long PermissionTick;
        /// <summary>The bound TURN channel, if any.</summary>
        public ushort? Channel;
    }

    /// <summary>
    /// Reassembly buffer for one UDP media message. If the message carries XOR parity,
    /// missing fragments are recovered iteratively over row and column parity.
    /// </summary>
    private sealed class FragmentBuffer
    {
        private readonly byte[]?[] _fragments;
        private readonly int _totalFragments;
        private int _senderPayload;
        private readonly int _payloadHint;

        private int _receivedCount;
        private long _bufferedBytes;

        private long _grantedWindowMs;

        private byte[][]? _rowParity;
        private byte[][]? _colParity;
        private int _matrixCols;
        private int _matrixRows;
        private int _totalMsgLen;
        private bool _hasFec;

        private int _nackAttempts;
        private long _lastNackTick;
        private int _refusalNoted;
        private int _tooLateNoted;

        /// <summary>
        /// Grants the longer of the measured eviction window and what is already granted,
        /// CAS-looped as one unit. GrantedWindowMs and GrantWindow both read
        /// _grantedWindowMs; a concurrent grant swapped in between the read and the store
        /// would silently discard the larger value.
        /// </summary>
        public long GrantedWindowMs => Interlocked.Read(ref _grantedWindowMs);
        public long GrantWindow(long measuredMs)
        {
            while (true)
            {
                // If another thread swaps in a value between this read and the CompareExchange,
                // the exchange fails and the loop recomputes from the fresh value. A larger grant
                // is never overwritten by a stale one.
                long current = Interlocked.Read(ref _grantedWindowMs);
                long granted = ReassemblyWindow.NeverShorten(measuredMs, current);
                // No store is needed when the result equals what is already held.
                if (granted == current)
                {
                    return granted;
                }
                if (Interlocked.CompareExchange(ref _grantedWindowMs, granted, current) == current)
                {
                    return granted;
                }
            }
        }

        /// <summary>True once every fragment has arrived.</summary>
        public bool IsComplete => _receivedCount >= _totalFragments;
        /// <summary>True when at least one fragment was recovered via FEC.</summary>
        public bool WasRecovered { get; private set; }

        public int TotalFragments => _totalFragments;
        public int ReceivedCount => Volatile.Read(ref _receivedCount);
        public long AgeMs => Environment.TickCount64 - CreatedAt;
        /// <summary>NACK rounds claimed so far.</summary>
        public int NackAttempts => _nackAttempts;
        /// <summary>
        /// Fragments rebuilt from parity count as received here too.
        /// </summary>
        public int MissingCount => _totalFragments - ReceivedCount;

        /// <summary>
        /// Ascending indices of fragments not yet present, capped at <paramref name="max"/>.
        /// A read, not a claim: the sweep decides whether to send, and claims a round then.
        /// </summary>
        public List<int> MissingIndices(int max)
        {
            // The initial capacity is the smaller of the cap and the missing count. For example,
            // with 10 fragments, 7 received and max 8, the capacity is 3.
            var result = new List<int>(Math.Min(max, MissingCount));
            int length = _fragments.Length;
            for (int index = 0; index < length && result.Count < max; index++)
            {
                if (_fragments[index] == null)
                {
                    result.Add(index);
                }
            }

            return result;
        }

        /// <summary>
        /// The NACK budget: two rounds per message, and never two inside one
        /// recovery interval.
        /// </summary>
        public bool TryClaimNack(long now, int minIntervalMs)
        {
            // There are at most two rounds per message; a third claim is always refused.
            if (_nackAttempts >= 2)
            {
                return false;
            }

            // The first claim ignores the interval. For example, with a first round at 1000 and an
            // interval of 200, a claim at 1150 is refused and one at 1200 is allowed.
            if (_nackAttempts > 0 && now - _lastNackTick < minIntervalMs)
            {
                return false;
            }

            _lastNackTick = now;
            _nackAttempts++;
            return true;
        }

        /// <summary>True only on the first call for this message.</summary>
        public bool TryNoteRefusal() => Interlocked.Exchange(ref _refusalNoted, 1) == 0;
        /// <summary>
        /// Exchange makes only the first caller across threads see true.
        /// </summary>
        public bool TryNoteTooLate() => Interlocked.Exchange(ref _tooLateNoted, 1) == 0;

        public long BufferedBytes => Interlocked.Read(ref _bufferedBytes);

        /// <summary>
        /// This falls back to the constructor hint until a middle fragment or a parity packet shows
        /// the real size.
        /// </summary>
        public int SenderPayloadBytes => _senderPayload > 0 ? _senderPayload : _payloadHint;

        public long CreatedAt { get; } = Environment.TickCount64;

        public FragmentBuffer(int totalFragments, int fragmentPayload)
        {
            _totalFragments = totalFragments;
            _payloadHint = fragmentPayload;
            // Every slot starts null, and null means "not yet present". With zero fragments the
            // buffer is complete from the start.
            _fragments = new byte[totalFragments][];
        }

        /// <summary>
        /// Stores a fragment. True if it was newly stored (header already stripped).
        /// </summary>
        public bool AddFragment(int index, byte[] data)
        {
            if (index < 0 || index >= _totalFragments)
            {
                return false;
            }

            // Duplicates leave the counts untouched, so the received count never exceeds the
            // total.
            if (_fragments[index] != null)
            {
                return false; // duplicate
            }

            _fragments[index] = data;
            Interlocked.Add(ref _bufferedBytes, data.Length);
            // The final fragment can be short, so it cannot establish the original
            // fragment payload used by FEC. Middle fragments can.
            if (_senderPayload <= 0 && index != _totalFragments - 1)
            {
                _senderPayload = data.Length;
            }
            Interlocked.Increment(ref _receivedCount);
            return true;
        }

        /// <summary>
        /// Stores a FEC parity packet. The first packet for a message establishes the
        /// fixed parity geometry; later packets only fill unseen row/column slots.
        /// </summary>
        public long AddFecPacket(int fecIndex, byte[] parityData, byte cols, byte rows, int totalMsgLen)
        {
            // A parity packet's length is taken as the full fragment payload. This lets it set the
            // size when only the short final fragment has arrived.
            if (_senderPayload <= 0 && parityData.Length > 0)
            {
                _senderPayload = parityData.Length;
            }

            // The first parity packet fixes cols, rows and the total length; these values in later
            // packets are ignored.
            if (!_hasFec)
            {
                _matrixCols = cols;
                _matrixRows = rows;
                _totalMsgLen  = totalMsgLen;
                _rowParity = new byte[rows][];
                _colParity = new byte[cols][];
                _hasFec = true;
            }

            long newBytes = 0;
            // Parity slots are numbered rows first, then columns. For example, with rows=3 and
            // cols=4, index 2 is row 2, index 5 is column 2, and index 7 or higher is ignored and
            // adds 0 bytes.
            if (fecIndex < _matrixRows)       // row parity, fecIndex = 0..rows-1
            {
                // The first parity packet for a slot wins; a repeat adds nothing.
                if (_rowParity![fecIndex] == null)
                {
                    _rowParity[fecIndex] = parityData;
                    newBytes = parityData.Length;
                }
            }
            else if (fecIndex - _matrixRows < _matrixCols) // column parity
            {
                int col = fecIndex - _matrixRows;
                if (_colParity![col] == null)
                {
                    _colParity[col] = parityData;
                    newBytes = parityData.Length;
                }
            }

            Interlocked.Add(ref _bufferedBytes, newBytes);
            return newBytes;
        }

        /// <summary>
        /// Attempts iterative XOR-FEC recovery over both row and column parity.
        /// Returns the bytes changed by recovered fragments; zero otherwise.
        /// </summary>
        public long TryRecover()
        {
            if (!_hasFec || IsComplete)
            {
                return 0;
            }
            long before = Interlocked.Read(ref _bufferedBytes);
            bool progress;
            // Repeat because a fragment rebuilt on one axis can leave some other row or column
            // with exactly one gap. The loop ends when a pass rebuilds nothing or the message is
            // complete.
            do
            {
                bool rowProgress = TryRecoverAxis(_rowParity, _matrixRows, _matrixCols, isRowAxis: true);
                bool colProgress = TryRecoverAxis(_colParity, _matrixCols, _matrixRows, isRowAxis: false);
                progress = rowProgress || colProgress;
            } while (progress && !IsComplete);
            return Interlocked.Read(ref _bufferedBytes) - before;
        }

        private bool TryRecoverAxis(byte[][]? parity, int outerDim, int innerDim, bool isRowAxis)
        {
            if (parity == null)
            {
                return false;
            }

            bool progress = false;
            for (int outer = 0; outer < outerDim; outer++)
            {
                if (parity[outer] == null)
                {
                    continue;
                }

                int missingFragIdx = -1;
                int missingCount = 0;
                for (int inner = 0; inner < innerDim; inner++)
                {
                    // The layout is row-major. For example, with cols=4, row 1 column 2 and column
                    // 2 row 1 both map to fragment 6.
                    int fragIdx = isRowAxis ? outer * _matrixCols + inner : inner * _matrixCols + outer;
                    // Indices past the last fragment belong to a short final row. Later inner
                    // values only grow, so breaking here is enough.
                    if (fragIdx >= _totalFragments)
                    {
                        break;
                    }
                    if (_fragments[fragIdx] == null)
                    {
                        missingFragIdx = fragIdx;
                        // XOR parity can rebuild only one unknown per group, so counting stops at
                        // the second gap.
                        if (++missingCount > 1)
                        {
                            break;
                        }
                    }
                }

                // Zero gaps means the group is already whole; two or more cannot be solved yet.
                if (missingCount != 1 || missingFragIdx < 0)
                {
                    continue;
                }

                // Cloning keeps the stored parity unchanged while the copy is XORed down to the
                // missing fragment.
                byte[] recovered = (byte[])parity[outer].Clone();
                for (int inner = 0; inner < innerDim; inner++)
                {
                    int fragIdx = isRowAxis ? outer * _matrixCols + inner : inner * _matrixCols + outer;
                    if (fragIdx >= _totalFragments)
                    {
                        break;
                    }
                    if (fragIdx == missingFragIdx)
                    {
                        continue;
                    }
                    // Only the overlapping bytes are XORed, so bytes past a shorter fragment's end
                    // act as zeros.
                    XorInto(recovered, _fragments[fragIdx]!);
                }
                // A rebuilt fragment has the parity's length. Only the final fragment is cut to
                // its true size.
                TrimRecoveredFragment(ref recovered, missingFragIdx);

                _fragments[missingFragIdx] = recovered;
                Interlocked.Add(ref _bufferedBytes, recovered.Length);
                Interlocked.Increment(ref _receivedCount);
                progress = true;
                WasRecovered = true;
            }

            return progress;
        }

        private void TrimRecoveredFragment(ref byte[] recovered, int fragIdx)
        {
            if (_totalMsgLen <= 0 || fragIdx != _totalFragments - 1)
            {
                return;
            }

            int payload = _senderPayload > 0 ? _senderPayload : _payloadHint;
            // For example, with totalMsgLen 2500, a payload of 1000 and fragIdx 2, original is
            // 500, so a 1000-byte rebuild is cut to 500.
            int original = _totalMsgLen - fragIdx * payload;
            // A computed length of zero or less, or one not shorter than the rebuild, leaves the
            // rebuild as it is.
            if (original > 0 && original < recovered.Length)
            {
                Array.Resize(ref recovered, original);
            }
        }

        private static void XorInto(byte[] target, byte[] source)
        {
            // Only the shorter length is XORed, so neither array is read past its end.
            int len = Math.Min(target.Length, source.Length);
            for (int i = 0; i < len; i++)
            {
                target[i] ^= source[i];
            }
        }

        /// <summary>Concatenates all fragments in index order.</summary>
        public byte[] Assemble()
        {
            // After recovery the fragment lengths are not all the sender's, so the
            // concatenation is cut to the real message length. A message without
            // recovery is assembled from the fragments as they arrived.
            if (WasRecovered && _totalMsgLen > 0)
            {
                var message = new byte[_totalMsgLen];
                int written = 0;
                // Null slots are skipped, so offsets are right only when every slot is filled.
                foreach (var fragment in _fragments)
                {
                    if (fragment == null)
                    {
                        continue;
                    }

                    // The copy is clamped to the bytes still owed. For example, with 2500 total
                    // and three 1000-byte fragments, it takes 1000, 1000 and 500; any shortfall
                    // stays zero.
                    int take = Math.Min(fragment.Length, _totalMsgLen - written);
                    if (take <= 0)
                    {
                        break;
                    }

                    Buffer.BlockCopy(fragment, 0, message, written, take);
                    written += take;
                }

                return message;
            }

            // Without recovery, the length is the sum of the fragments as received.
            int total = _fragments.Where(f => f != null).Sum(f => f!.Length);
            var output = new byte[total];
            int offset = 0;
            foreach (var fragment in _fragments)
            {
                if (fragment == null)
                {
                    continue;
                }
                Buffer.BlockCopy(fragment, 0, output, offset, fragment.Length);
                offset += fragment.Length;
            }

            return output;
        }
    }
}
