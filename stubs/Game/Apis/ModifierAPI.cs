// Stand-in for ModifierAPI: move-speed modifiers kept in a list; a player's speed multiplier is the product of the enabled ones.
using System.Collections.Generic;

namespace ModifierAPI
{
    public enum StackLayer
    {
        BaseValueMultiplier
    }

    public interface IStatModifier
    {
        float Mod { get; }

        bool Enabled { get; }

        StackLayer Layer { get; }

        string Group { get; }

        void Enable(float mod);

        void Disable();
    }

    public static class MoveSpeedAPI
    {
        private sealed class StatModifier : IStatModifier
        {
            public float Mod { get; set; }

            public bool Enabled { get; set; }

            public StackLayer Layer { get; set; }

            public string Group { get; set; }

            public void Enable(float mod)
            {
                Mod = mod;
                Enabled = true;
            }

            public void Disable()
            {
                Enabled = false;
            }
        }

        private static readonly List<IStatModifier> s_modifiers = new List<IStatModifier>();

        public static IReadOnlyList<IStatModifier> Modifiers
        {
            get { return s_modifiers; }
        }

        /// <summary>Adds an enabled modifier with the value mod.</summary>
        public static IStatModifier AddModifier(float mod, StackLayer layer, string group)
        {
            StatModifier modifier = new StatModifier
            {
                Mod = mod,
                Enabled = true,
                Layer = layer,
                Group = group
            };
            s_modifiers.Add(modifier);
            return modifier;
        }

        /// <summary>The product of the enabled modifiers (1 with none): what a player's move speed is multiplied by.</summary>
        public static float Multiplier
        {
            get
            {
                float product = 1f;
                foreach (IStatModifier modifier in s_modifiers)
                {
                    if (modifier.Enabled)
                    {
                        product *= modifier.Mod;
                    }
                }

                return product;
            }
        }
    }
}
