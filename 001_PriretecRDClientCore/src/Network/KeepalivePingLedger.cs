/*
 * Keeps a ring of eight sent keepalive probes under one lock, marking each as answered or missed
 * and counting consecutive misses. RecordSent fills a slot, TryAnswer matches a reply and yields
 * its round trip from Stopwatch timestamps, and ExpireMisses marks probes older than a budget as
 * missed. Any matched or unattributed answer resets the miss count.
 */
namespace Priretec.RD.Client.Core.Network;

/// <summary>Tracks keepalive probes and adaptive misses without owning connection policy.</summary>
public sealed class KeepalivePingLedger
{
	public const int SlotCount = 8;
	private readonly Slot[] _slots = new Slot[SlotCount];
	private readonly object _gate = new();
	private int _consecutiveMisses;
	private uint _highestAnsweredSequence;

	public int ConsecutiveMisses => Volatile.Read(ref _consecutiveMisses);
	public int UnansweredCount { get { lock (_gate) { int count = 0; foreach (var slot in _slots) if (slot.Used && !slot.Answered && !slot.CountedMissed) count++; return count; } } }
	public bool CanSend => UnansweredCount < SlotCount;
	/// <summary>
	/// The slot is sequence modulo 8, so sequence 9 overwrites sequence 1 even if unanswered; this
	/// caps unanswered probes at eight, which CanSend checks.
	/// </summary>
	public void RecordSent(uint sequence, long sentTick, long sentTimestamp) { lock (_gate) { int index = (int)(sequence % SlotCount); ref Slot slot = ref _slots[index]; slot = slot with { Sequence = sequence, SentTick = sentTick, SentTimestamp = sentTimestamp, Answered = false, CountedMissed = false, Used = true }; } }

	public bool TryAnswer(uint sequence, long nowTimestamp, out double rttMs, out bool reordered)
	{
		rttMs = 0; reordered = false;
		lock (_gate)
		{
			for (int i = 0; i < SlotCount; i++)
			{
				ref Slot slot = ref _slots[i];
				if (!slot.Used || slot.Sequence != sequence || slot.Answered) continue;
				slot = slot with { Answered = true };
				Volatile.Write(ref _consecutiveMisses, 0);
				// Zero means nothing has been answered yet, so the first answer is never reported
				// as reordered.
				reordered = _highestAnsweredSequence != 0 && sequence < _highestAnsweredSequence;
				if (sequence > _highestAnsweredSequence) _highestAnsweredSequence = sequence;
				// A backwards local sample is stale; never seed a falsely tight budget.
				long elapsed = Math.Max(0, nowTimestamp - slot.SentTimestamp);
				// Stopwatch ticks are divided by Stopwatch.Frequency to give milliseconds.
				rttMs = elapsed * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
				return true;
			}
		}
		return false;
	}

	public void NoteUnattributedAnswer() { lock (_gate) Volatile.Write(ref _consecutiveMisses, 0); }

	/// <summary>A valid historical answer proves liveness, but cannot clear the current in-flight probe.</summary>
	public void NoteStaleSequencedAnswer()
	{
		lock (_gate)
		{
			// While any probe is still waiting and not yet counted missed, the miss count is kept.
			foreach (Slot slot in _slots) if (slot.Used && !slot.Answered && !slot.CountedMissed) return;
			Volatile.Write(ref _consecutiveMisses, 0);
		}
	}

	public int ExpireMisses(long nowTick, int budgetMs)
	{
		int budget = Math.Max(1, budgetMs); int expired = 0;
		lock (_gate)
		{
			for (int i = 0; i < SlotCount; i++)
			{
				ref Slot slot = ref _slots[i];
				if (!slot.Used || slot.Answered || slot.CountedMissed) continue;
				// A probe is missed only once the budget is strictly exceeded. CountedMissed stops
				// it from being counted a second time.
				if (nowTick - slot.SentTick <= budget) continue;
				slot = slot with { CountedMissed = true }; expired++;
			}
			// Misses accumulate: two probes expiring in one call add two.
			if (expired > 0) Interlocked.Add(ref _consecutiveMisses, expired);
		}
		return expired;
	}

	public void Reset() { lock (_gate) { Array.Clear(_slots); Volatile.Write(ref _consecutiveMisses, 0); _highestAnsweredSequence = 0; } }
	private struct Slot { public uint Sequence; public long SentTick; public long SentTimestamp; public bool Answered; public bool CountedMissed; public bool Used; }
}
