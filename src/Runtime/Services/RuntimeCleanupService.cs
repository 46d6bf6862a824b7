/*
 * A runtime service whose Reset and Tick are empty and which holds no state.
 */
using QualeTra.Core;
using Player;

namespace QualeTra.Runtime.Services
{
    public sealed class RuntimeCleanupService : IRogueRuntimeService
    {
        public void Reset() { }
        public void Tick(float now) { }
    }
}
