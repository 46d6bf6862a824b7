/*
 * Arms a gameplay rule by copying card parameters into static fields on RogueGameplayRuntime: an
 * active flag, two ammo refund fractions, an enemy health threshold and a set of enemy ids. It
 * then logs them. A missing or wrongly typed parameter falls back to its default.
 */
using System.Collections.Generic;
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class BulletTaxEffect : IRogueEffect {
    public string Type => "BulletTax";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.BulletTaxActive = true;
        RogueGameplayRuntime.BulletTaxAmmoStandardRel = GetFloat(effect, "AmmoStandardRel", 0.05f);
        RogueGameplayRuntime.BulletTaxAmmoSpecialRel = GetFloat(effect, "AmmoSpecialRel", 0.05f);
        RogueGameplayRuntime.BulletTaxLargeEnemyHealthThreshold = GetFloat(effect, "LargeEnemyHealthThreshold", 40f);
        RogueGameplayRuntime.BulletTaxLargeEnemyIds = GetUIntSet(effect, "LargeEnemyIds");
        RogueLogger.Info($"[BulletTax] Armed. Configured large enemy ids={RogueGameplayRuntime.BulletTaxLargeEnemyIds.Count}. Health threshold={RogueGameplayRuntime.BulletTaxLargeEnemyHealthThreshold:0.#}. Ammo refund={RogueGameplayRuntime.BulletTaxAmmoStandardRel:P0}/{RogueGameplayRuntime.BulletTaxAmmoSpecialRel:P0}.");
    }

    /// <summary>
    /// Accepts double, float, long or int values and converts each to float. A missing key or any
    /// other type gives the fallback, so a string "0.1" for AmmoStandardRel still yields 0.05.
    /// </summary>
    private static float GetFloat(RogueCardEffect effect, string key, float fallback) {
        if (!effect.Parameters.TryGetValue(key, out var value)) return fallback;
        return value switch {
            double d => (float)d,
            float f => f,
            long l => l,
            int i => i,
            _ => fallback
        };
    }

    private static HashSet<uint> GetUIntSet(RogueCardEffect effect, string key) {
        var ids = new HashSet<uint>();
        if (!effect.Parameters.TryGetValue(key, out var value)) return ids;
        // Only a List<object> is read; any other value gives an empty id set.
        if (value is not List<object> items) return ids;

        foreach (var item in items) {
            switch (item) {
                case long id when id > 0:
                    ids.Add((uint)id);
                    break;
                // A double such as 12.7 is truncated by the cast and adds id 12. Zero and negative
                // entries are dropped, and duplicates collapse in the set.
                case double id when id > 0:
                    ids.Add((uint)id);
                    break;
                case int id when id > 0:
                    ids.Add((uint)id);
                    break;
            }
        }
        return ids;
    }
}
