namespace QualeTra.Runtime.Dash
{
    /// <summary>
    /// How the dash picks its direction. Card JSON names these values (parameter "DirectionMode"),
    /// so the names must stay as they are.
    /// </summary>
    public enum RogueDashDirectionMode
    {
        InputOrForward,
        InputDirection,
        ForwardOnly,
        BackwardOnly
    }
}
