/*
 * Fans a per-frame tick and three scopes of cleanup out to the mod's runtime modules.
 * TickActiveRun passes the current time to each listed runtime. The active-skill key goes only to
 * the dash, barrier-pocket and active-skill ticks. ClearLevelRuntime resets per-level state across
 * runtimes, networking bridges, patch state, coroutines and map UI. ClearRunRuntime adds a flag
 * reset on top of it, and ClearAssets releases asset caches apart from both.
 */
using QualeTra.Core;
using QualeTra.Networking;
using QualeTra.Patches;
using QualeTra.Runtime.ActiveSkills;
using QualeTra.Runtime.Dash;
using QualeTra.UI;
using UnityEngine;

namespace QualeTra.Runtime
{
    public static class RogueRuntimeRegistry
    {
        /// <summary>
        /// The calls run one after another in written order, so within a frame a runtime lower in
        /// the list sees changes that earlier ones made in the same frame.
        /// </summary>
        public static void TickActiveRun(float now, KeyCode activeSkillKey)
        {
            QualeTra.Runtime.VelmeliaHeavyWeaponRuntime.Tick(now);
            QualeTra.Runtime.VelmeliaBackupMeleeRuntime.Tick(now);
            QualeTra.Runtime.RogueToolProfessionRuntime.Tick(now);
            QualeTra.Runtime.KrpTransientVisualRuntime.Tick(now);
            QualeTra.Runtime.KrpVisualBudgetRuntime.Tick(now);
            // This is the only tick here that is not given the time.
            QualeTra.Networking.RogueEventSync.Tick();
            RogueGameplayRuntime.Tick(now);
            ThirdWaveCardRuntime.Tick(now);
            QualeTra.Runtime.EnemyCombatSlotRuntime.Tick(now);
            // Every call from here down also receives activeSkillKey, so these runtimes all read
            // the same binding.
            RogueDashRuntime.Tick(now, activeSkillKey);
            QualeTra.Runtime.ActiveSkills.RogueTempHealthPulseRuntime.Tick(now, activeSkillKey);
            ToolCardRuntime.TickBarrierPocket(now, activeSkillKey);
            QualeTra.Runtime.ActiveSkills.RogueFireCoverageRuntime.Tick(now, activeSkillKey);
            QualeTra.Runtime.ActiveSkills.RogueEscapePlanRuntime.Tick(now, activeSkillKey);
            QualeTra.Runtime.ActiveSkills.RogueSilentInfiltrationRuntime.Tick(now, activeSkillKey);
            QualeTra.Runtime.ActiveSkills.RogueDimensionalAnchorRuntime.Tick(now, activeSkillKey);
            QualeTra.Runtime.ActiveSkills.RogueSiphonBlackHoleRuntime.Tick(now, activeSkillKey);
            QualeTra.Runtime.ActiveSkills.RogueForbiddenAgitationRuntime.Tick(now, activeSkillKey);
            QualeTra.Runtime.ActiveSkills.RogueElementalActiveSkillRuntime.Tick(now, activeSkillKey);
            QualeTra.Runtime.ActiveSkills.RogueDecoyProtocolRuntime.Tick(now, activeSkillKey);
            QualeTra.Runtime.ActiveSkills.RogueFocusStanceRuntime.Tick(now, activeSkillKey);
        }

        /// <summary>
        /// Clears only level-scoped state: RogueGameplayRuntime flags and loaded assets are left
        /// alone, because ClearRunRuntime and ClearAssets cover those.
        /// </summary>
        public static void ClearLevelRuntime()
        {
            RogueDeveloperActiveSkillCooldown.Reset();
            QualeTra.Runtime.VelmeliaHeavyWeaponSfx.ClearSources();
            QualeTra.Runtime.VelmeliaHeavyWeaponRuntime.Clear();
            QualeTra.Runtime.VelmeliaBackupMeleeRuntime.Reset();
            KrpWeaponSkinRuntime.ClearActiveRuntimeSkin();
            RogueGameplayRuntime.ClearLevelRuntime();
            QualeTra.Runtime.EnemyCombatSlotRuntime.Reset();
            QualeTra.Runtime.KrpTransientVisualRuntime.Reset();
            QualeTra.Runtime.KrpVisualBudgetRuntime.Reset();
            QualeTra.Runtime.KrpSelfBudgetRuntime.Reset();
            QualeTra.Networking.RogueActiveSkillNetworkBridge.Reset();
            QualeTra.Networking.RogueDamageFeedbackSync.Reset();
            QualeTra.Runtime.ActiveSkills.RogueForbiddenAgitationRuntime.Reset();
            RoguePlayerAgentUpdatePatch.ClearRuntimeState();
            KrpCoroutineManager.StopAllKrpCoroutines();
            RogueMapUiState.Reset();
            // This is logged only if every earlier reset returned; an exception from any call
            // propagates, skipping the remaining resets and this line.
            RogueLogger.Info("[KRP_CLEANUP] ClearLevelRuntime completed.");
        }

        public static void ClearRunRuntime()
        {
            // The run-level clear is a superset: it repeats the whole level clear first, then also
            // resets gameplay flags.
            ClearLevelRuntime();
            RogueGameplayRuntime.ResetFlags();
            RogueLogger.Info("[KRP_CLEANUP] ClearRunRuntime completed.");
        }

        /// <summary>
        /// Neither runtime clear calls this, so callers must invoke it separately when UI and
        /// weapon-skin assets should be dropped.
        /// </summary>
        public static void ClearAssets()
        {
            KrpWeaponSkinRuntime.ClearAssets();
            RogueUiAssetLibrary.ClearAssets();
            RogueLogger.Info("[KRP_CLEANUP] ClearAssets completed.");
        }
    }
}
