/*
 * Tracks nested suppressions per individual flag bit so callers can ask whether a set of flags is
 * currently blocked. Suppress raises the count of each non-None bit it is given and returns a
 * scope whose disposal lowers the same counts. Allows fails while any requested bit still has a
 * positive count, so overlapping scopes keep a flag blocked until all of them are disposed.
 */
using System;
using System.Collections.Generic;

namespace QualeTra.Runtime;

public sealed class RogueTriggerGuard
{
    /// <summary>
    /// Holds only positive counts, because Remove deletes an entry instead of storing zero, so a
    /// missing key means the flag is not suppressed.
    /// </summary>
    private readonly Dictionary<RogueTriggerGuardFlags, int> _counts = new();

    public bool Allows(RogueTriggerGuardFlags flags)
    {
        // HasFlag(None) is true for any value, so None is skipped here and in each loop below.
        if (flags == RogueTriggerGuardFlags.None)
        {
            return true;
        }

        foreach (RogueTriggerGuardFlags value in Enum.GetValues(typeof(RogueTriggerGuardFlags)))
        {
            if (value == RogueTriggerGuardFlags.None || !flags.HasFlag(value))
            {
                continue;
            }

            // Example: after Suppress(A | B), Allows(B | C) finds B at count 1 and returns false.
            if (_counts.TryGetValue(value, out int count) && count > 0)
            {
                return false;
            }
        }

        return true;
    }

    public IDisposable Suppress(RogueTriggerGuardFlags flags)
    {
        Add(flags);
        return new Scope(this, flags);
    }

    public void Clear()
    {
        _counts.Clear();
    }

    private void Add(RogueTriggerGuardFlags flags)
    {
        foreach (RogueTriggerGuardFlags value in Enum.GetValues(typeof(RogueTriggerGuardFlags)))
        {
            if (value == RogueTriggerGuardFlags.None || !flags.HasFlag(value))
            {
                continue;
            }

            // A missing key leaves count at 0, so the first suppression stores 1.
            _counts.TryGetValue(value, out int count);
            _counts[value] = count + 1;
        }
    }

    private void Remove(RogueTriggerGuardFlags flags)
    {
        foreach (RogueTriggerGuardFlags value in Enum.GetValues(typeof(RogueTriggerGuardFlags)))
        {
            if (value == RogueTriggerGuardFlags.None || !flags.HasFlag(value))
            {
                continue;
            }

            // Flags that have no entry, for instance after Clear while a scope was still open, are
            // skipped rather than driven below zero.
            if (!_counts.TryGetValue(value, out int count))
            {
                continue;
            }

            if (count <= 1)
            {
                _counts.Remove(value);
            }
            else
            {
                _counts[value] = count - 1;
            }
        }
    }

    private sealed class Scope : IDisposable
    {
        private readonly RogueTriggerGuard _owner;
        private readonly RogueTriggerGuardFlags _flags;
        /// <summary>
        /// Makes Dispose idempotent, so a second call does not lower the counts again.
        /// </summary>
        private bool _disposed;

        public Scope(RogueTriggerGuard owner, RogueTriggerGuardFlags flags)
        {
            _owner = owner;
            _flags = flags;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _owner.Remove(_flags);
        }
    }
}
