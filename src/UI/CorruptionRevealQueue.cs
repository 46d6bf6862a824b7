/*
 * Queues corruption card reveals in first-in, first-out order, each with its display duration. A
 * card id is accepted only once, ignoring letter case, until Clear resets the queue.
 */
using System.Collections.Generic;
using QualeTra.Corruption;

namespace QualeTra.UI;

internal sealed class CorruptionRevealQueue
{
    private readonly HashSet<string> _seenIds = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly Queue<CorruptionReveal> _pending = new();

    public bool Enqueue(CorruptionCard card, float durationSeconds)
    {
        // Add returns false for an id seen earlier, even if its reveal was already dequeued, so
        // the repeat is dropped.
        if (!_seenIds.Add(card.Id))
        {
            return false;
        }

        _pending.Enqueue(new CorruptionReveal(card, durationSeconds));
        return true;
    }

    public bool TryDequeue(out CorruptionReveal reveal)
    {
        if (_pending.Count > 0)
        {
            reveal = _pending.Dequeue();
            return true;
        }

        reveal = default;
        return false;
    }

    public void Clear()
    {
        _pending.Clear();
        // Clearing the seen ids lets cards shown before be queued again.
        _seenIds.Clear();
    }
}

internal readonly struct CorruptionReveal
{
    public CorruptionReveal(CorruptionCard card, float durationSeconds)
    {
        Card = card;
        DurationSeconds = durationSeconds;
    }

    public CorruptionCard Card { get; }
    public float DurationSeconds { get; }
}
