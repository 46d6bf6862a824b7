/*
 * Records, per channel name, which enemy or player ids have already been handled, so each id is
 * processed once per channel until that channel or the whole registry is cleared. TryMark returns
 * true the first time a pair is seen and false on every repeat.
 */
using System.Collections.Generic;

namespace QualeTra.Runtime;

public sealed class RogueProcessedEventRegistry
{
    private readonly Dictionary<string, HashSet<ulong>> _enemyEvents = new();
    private readonly Dictionary<string, HashSet<ulong>> _playerEvents = new();

    public bool TryMarkEnemy(ulong enemyInstanceId, string channel)
    {
        // Id 0 or a blank channel is never recorded and always returns true, so such events are
        // never treated as duplicates.
        if (enemyInstanceId == 0 || string.IsNullOrWhiteSpace(channel))
        {
            return true;
        }

        return TryMark(_enemyEvents, channel, enemyInstanceId);
    }

    public bool TryMarkPlayer(ulong playerId, string channel)
    {
        if (playerId == 0 || string.IsNullOrWhiteSpace(channel))
        {
            return true;
        }

        return TryMark(_playerEvents, channel, playerId);
    }

    public void Clear()
    {
        _enemyEvents.Clear();
        _playerEvents.Clear();
    }

    public void ClearChannel(string channel)
    {
        _enemyEvents.Remove(channel);
        _playerEvents.Remove(channel);
    }

    private static bool TryMark(Dictionary<string, HashSet<ulong>> registry, string channel, ulong key)
    {
        if (!registry.TryGetValue(channel, out HashSet<ulong>? seen))
        {
            seen = new HashSet<ulong>();
            registry[channel] = seen;
        }

        return seen.Add(key);
    }
}
