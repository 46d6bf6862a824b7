/*
 * Declares an empty sealed integration class that has no members.
 */
namespace QualeTra.Integration
{
    public sealed class ExtraObjectiveIntegration
    {
    }
}
