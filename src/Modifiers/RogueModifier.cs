/*
 * Holds one modifier entry with kind, percent, source, stack count and an optional expiry time.
 */
namespace QualeTra.Modifiers
{
    public sealed class RogueModifier
    {
        public RogueModifierKind Kind { get; set; }
        public float Percent { get; set; }
        public string SourceId { get; set; } = string.Empty;
        public float ExpiresAt { get; set; } = -1f;
        public int Stacks { get; set; } = 1;

        public bool IsExpired(float now)
        {
            // A negative ExpiresAt never expires; otherwise the modifier counts as expired once
            // now reaches it.
            return ExpiresAt >= 0f && now >= ExpiresAt;
        }
    }
}
