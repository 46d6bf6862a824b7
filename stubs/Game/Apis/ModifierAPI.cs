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
        void Enable(float mod);

        void Disable();
    }

    public static class MoveSpeedAPI
    {
        private sealed class StatModifier : IStatModifier
        {
            public float Mod { get; set; }

            public bool Enabled { get; set; }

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

        private static readonly List<StatModifier> s_modifiers = new List<StatModifier>();

        /// <summary>Adds an enabled modifier with the value mod.</summary>
        public static IStatModifier AddModifier(float mod, StackLayer layer, string group)
        {
            StatModifier modifier = new StatModifier
            {
                Mod = mod,
                Enabled = true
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
                foreach (StatModifier modifier in s_modifiers)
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
