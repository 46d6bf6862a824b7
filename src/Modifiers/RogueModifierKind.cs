namespace QualeTra.Modifiers
{
    /// <summary>
    /// What a timed RogueModifier changes; the registry sums percents per kind.
    /// </summary>
    public enum RogueModifierKind
    {
        MovementSpeed,
        IncomingDamage,
        WeaponDamage,
        MeleeDamage,
        MeleeChargeSpeed
    }
}
