
/*
 * A runtime service whose Reset and Tick both do nothing and which holds no state.
 */
namespace QualeTra.Runtime.Services
{
    public sealed class SentryEffectRuntime : IRogueRuntimeService
    {
        public void Reset()
        {
        }

        public void Tick(float now)
        {
        }
    }
}
