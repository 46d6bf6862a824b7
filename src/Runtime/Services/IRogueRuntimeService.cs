namespace QualeTra.Runtime.Services
{
    /// <summary>
    /// A gameplay runtime service that RogueGameplayRuntime resets and ticks as a group.
    /// </summary>
    public interface IRogueRuntimeService
    {
        void Reset();

        void Tick(float now);
    }
}
