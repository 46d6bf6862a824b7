/*
 * Hosts a BepInEx IL2CPP plugin that builds the card, corruption, reward and networking subsystems
 * in Load and then drives them every frame through a persistent runtime driver component. Load
 * stores this instance in s_instance, which the static entry points called from Harmony patches
 * use. OnRuntimeUpdate throttles its work with per-task timestamps and moves the expedition
 * lifecycle forward: it prepares corruptions in the lobby, starts the session on landing, reveals
 * corruptions once a player is ready and resets on exit. It also polls the hotkeys. Reward
 * progress and corruption selection belong to the host: clients request snapshots and apply what
 * the host broadcasts, while the host changes state and broadcasts after each change. Exceptions
 * in the update loop are counted in bursts, and a burst pauses the loop briefly.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using GTFO.API;
using Il2CppInterop.Runtime.Injection;
using QualeTra.Corruption;
using QualeTra.Data;
using QualeTra.DataPatches;
using QualeTra.Effects;
using QualeTra.Events;
using QualeTra.Fixes.EnemyPopulationCap;
using QualeTra.Networking;
using QualeTra.Localization;
using QualeTra.Modifiers;
using QualeTra.Patches;
using QualeTra.Runtime;
using QualeTra.Runtime.ActiveSkills;
using QualeTra.Triggers;
using QualeTra.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Player;
using GameData;

namespace QualeTra.Core;

/// <summary>
/// Soft dependencies only make BepInEx load this plugin after those plugins when they are
/// installed. The plugin still loads when they are absent.
/// </summary>
[BepInDependency("com.dak.MTFO", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("MTFO.Extension.PartialBlocks", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("dev.gtfomodding.gtfo-api", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Dinorush.ModifierAPI", BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin("velmelia.gtfo.rogueprotocol", "QualeTra", "4.0.1")]
public sealed class RoguePlugin : BasePlugin, IOnEnemyKilled, IRogueEventListener
{
    /// <summary>
    /// IsGrantRewardChoicesEvent compares this key, ignoring case, with a warden objective event's
    /// AchievementKey. Level data that carries it grants reward choices through
    /// TryHandleKrpWardenObjectiveEvent.
    /// </summary>
    public const string GrantRewardChoicesEventKey = "KRP.GrantRewardChoices";

    /// <summary>
    /// These switches are fixed for the build. With the values here, the driver, its logic and the
    /// gameplay patches are on, the three diagnostic early exits in OnRuntimeUpdate are off, and
    /// the watermark scan is skipped.
    /// </summary>
    private static readonly bool GameplayHarmonyPatchesEnabled = true;
    private static readonly bool RuntimeDriverEnabled = true;
    private static readonly bool RuntimeDriverLogicEnabled = true;
    private static readonly bool DiagnosticCreateUiOnly = false;
    private static readonly bool DiagnosticEventModifierTickOnly = false;
    private static readonly bool DiagnosticGameplayRuntimeTickOnly = false;
    private static readonly bool RuntimeWatermarkScanEnabled = false;
    /// <summary>
    /// These keys must be pressed in this order, each within
    /// DevelopmentCardPoolSequenceStepTimeoutSeconds of the one before, to open the development
    /// card pool. TryHandleDevelopmentCardPoolSequence walks through them using
    /// _cardPoolSequenceIndex.
    /// </summary>
    private static readonly KeyCode[] DevelopmentCardPoolSequence = new[]
    {
        KeyCode.K,
        KeyCode.A,
        KeyCode.I,
        KeyCode.N
    };

    /// <summary>
    /// Load sets this field, and the static entry points read it. Until Load runs it is null, and
    /// those entry points return false or do nothing.
    /// </summary>
    private static RoguePlugin s_instance;
    /// <summary>
    /// Keeps a summary of the expedition that just ended after ResetState has cleared the session,
    /// so TryGetExpeditionSuccessSummary can still report its draws. It is cleared again on the
    /// next landing.
    /// </summary>
    private static bool s_lastCompletedExpeditionHadKrp;
    private static int s_lastCompletedExpeditionRewardCardsDrawn;

    private RogueConfig _config;
    private RogueCardDatabase _cards;
    private RogueSession _session;
    private RogueRunState _runState;
    private CorruptionCardManager _corruptions;
    private RogueEventDispatcher _events;
    private RogueModifierRegistry _modifiers;
    private CorruptionEnemyReplacementSystem _enemyReplacements;
    private RogueHostAuthority _hostAuthority;
    private RogueNetworkSync _networkSync;
    /// <summary>
    /// Holds the corruption ids from the last applied network snapshot. OnCorruptionSnapshotApplied
    /// uses them as the baseline to find which cards are new. Ids are compared without regard to
    /// case, the same way the selection code compares them.
    /// </summary>
    private readonly HashSet<string> _lastKnownNetworkCorruptionIds = new(StringComparer.OrdinalIgnoreCase);
    private TriggerRegistry _triggers;
    private RogueHudRoot _hud;
    private GameObject _runtimeDriverHost;
    private RogueRuntimeDriver _runtimeDriver;
    private Harmony _harmony;
    private bool _runtimeUpdateSeen;
    /// <summary>
    /// _runtimeFaultBurstCount counts failures in the current burst, and _lastRuntimeFaultAt marks
    /// when the last one happened. While _runtimeFaulted is true, every runtime callback returns
    /// early, until Time.time reaches _runtimeFaultedUntil.
    /// </summary>
    private bool _runtimeFaulted;
    private int _runtimeFaultBurstCount;
    private float _runtimeFaultedUntil;
    private float _lastRuntimeFaultAt;
    /// <summary>
    /// Five failures in a row, with no gap longer than 3 s between them, pause the loop for 2 s. A
    /// successful frame clears the burst count only once 10 s have passed since the last failure.
    /// </summary>
    private const int RuntimeFaultBurstLimit = 5;
    private const float RuntimeFaultBurstWindowSeconds = 3f;
    private const float RuntimeFaultCooldownSeconds = 2f;
    private const float RuntimeFaultStableResetSeconds = 10f;
    private const float DevelopmentCardPoolSequenceStepTimeoutSeconds = 2.5f;
    private const float LobbyPresenceSyncIntervalSeconds = 0.5f;
    /// <summary>
    /// Draw counts 3, 6, 9 and so on may each add one random corruption. See
    /// TryGrantBonusCorruptionAfterRewardDraw.
    /// </summary>
    private const int RewardDrawsPerBonusCorruption = 3;
    /// <summary>
    /// Each field holds the next Time.time at which a throttled task in OnRuntimeUpdate may run.
    /// They start at zero, so every task runs on the first tick, and setting one back to zero
    /// forces its task on the next tick.
    /// </summary>
    private float _nextRuntimeRuleTickAt;
    private float _nextModifierCleanupAt;
    private float _nextLandingRewardCheckAt;
    private float _nextLifecycleCheckAt;
    private float _nextLobbyPresenceSyncAt;
    /// <summary>
    /// _wasInExpedition records whether the last lifecycle check found the level entered, so entry
    /// and exit are each handled once. The two corruption flags record whether this lobby's
    /// corruptions were rolled or received, and whether they were revealed after landing.
    /// </summary>
    private bool _wasInExpedition;
    private bool _corruptionsPreparedForCurrentLobby;
    private bool _corruptionsRevealedForCurrentExpedition;
    /// <summary>
    /// Set when a network snapshot reveals corruptions before the HUD exists. CreateUi shows those
    /// corruptions once it has built the HUD.
    /// </summary>
    private bool _pendingNetworkCorruptionRevealUi;
    /// <summary>
    /// Asks for one more re-application of card and corruption effects once a player is ready,
    /// either after landing or after a runtime failure cleared the level state.
    /// </summary>
    private bool _levelRuntimeRecoveryPending;
    private bool _professionLoadoutPrepared;
    private bool _toolProfessionFreePanelShown;
    /// <summary>
    /// Shows how many keys of DevelopmentCardPoolSequence have been matched so far, and the time
    /// after which that partial progress is thrown away.
    /// </summary>
    private int _cardPoolSequenceIndex;
    private float _cardPoolSequenceExpiresAt;

    /// <summary>
    /// Called from a patch to recreate the runtime driver if it is missing. It does nothing before
    /// Load has set s_instance.
    /// </summary>
    public static void EnsureRuntimeDriverAliveFromPatch()
    {
        s_instance?.EnsureRuntimeDriverAlive();
    }

    /// <summary>
    /// Order matters here. Objects are created before the components that take them as arguments,
    /// the session exists before the driver can tick, and Harmony patches go in after all runtime
    /// state is built.
    /// </summary>
    public override void Load()
    {
        // Assigned first, so the static patch entry points can reach this instance even if a later
        // step in Load throws.
        s_instance = this;
        RogueLogger.Bind(Log);
        RogueLogger.Info("QualeTra 4.0.1 loading.");

        // Each of these injected MonoBehaviour types must be registered with the IL2CPP runtime
        // before any instance of it is added to a GameObject.
        ClassInjector.RegisterTypeInIl2Cpp<VelmeliaDragonRocketSpark>();
        ClassInjector.RegisterTypeInIl2Cpp<ThrownVelmeliaMjolnir>();
        ClassInjector.RegisterTypeInIl2Cpp<VelmeliaKatanaDashRunner>();
        ClassInjector.RegisterTypeInIl2Cpp<ForbiddenAgitationTentacleVisual>();
        ClassInjector.RegisterTypeInIl2Cpp<RogueNativeTentacleLash>();
        ClassInjector.RegisterTypeInIl2Cpp<TempHealthHudLifetime>();

        var pluginDirectory = GetPluginDirectory();
        _config = new RogueConfig(Config);
        KrpFeatureGate.Initialize();
        RogueProfessionNetworkSync.Initialize();
        // The handler is subscribed after Initialize. Gate changes later in the session reset or
        // re-arm the run through OnKrpFeatureGateChanged.
        KrpFeatureGate.Changed += OnKrpFeatureGateChanged;
        RogueUiAssetLibrary.Configure(_config.UseAiCardImages.Value);
        // Applies the setting again when it changes at runtime, not only at load.
        _config.UseAiCardImages.SettingChanged += (_, _) =>
        {
            RogueUiAssetLibrary.Configure(_config.UseAiCardImages.Value);
        };
        // Passes logging callbacks into the data patch injector, so its messages and failures go
        // to this plugin's log.
        KrpDataPatchInjector.Initialize(
            pluginDirectory,
            message => RogueLogger.Info(message),
            message => RogueLogger.Warning(message),
            ex => RogueLogger.Error("KRP DataPatches failed.", ex));
        RogueActiveSkillSfx.Initialize(pluginDirectory);
        VelmeliaHeavyWeaponSfx.Initialize(pluginDirectory);
        // Registers heavy weapon data when the game's startup assets finish loading. That event
        // fires later than Load.
        AssetAPI.OnStartupAssetsLoaded += VelmeliaHeavyWeaponDataRegistry.RegisterBuiltInData;
        KrpAssetManager.Initialize(pluginDirectory);
        KrpWeaponSkinRuntime.Initialize(pluginDirectory, _config.WeaponSkinDirectory.Value);
        _cards = new RogueCardDatabase(pluginDirectory, _config.CardDirectory.Value);
        _cards.Load();
        _events = new RogueEventDispatcher();
        _modifiers = new RogueModifierRegistry();
        // The gameplay runtime receives the shared dispatcher and modifier registry, so both must
        // be built before this call.
        RogueGameplayRuntime.Initialize(_events, _modifiers);
        EnemyCatchupRuntime.Configure(
            _config.EnemyCatchupEnabled.Value,
            _config.EnemyCatchupMultiplier.Value,
            _config.EnemyCatchupScanInterval.Value);
        // Each of the three catch-up settings re-applies all three values. A change to any one of
        // them therefore takes effect together with the current values of the other two.
        _config.EnemyCatchupEnabled.SettingChanged += (_, _) => EnemyCatchupRuntime.Configure(
            _config.EnemyCatchupEnabled.Value,
            _config.EnemyCatchupMultiplier.Value,
            _config.EnemyCatchupScanInterval.Value);
        _config.EnemyCatchupMultiplier.SettingChanged += (_, _) => EnemyCatchupRuntime.Configure(
            _config.EnemyCatchupEnabled.Value,
            _config.EnemyCatchupMultiplier.Value,
            _config.EnemyCatchupScanInterval.Value);
        _config.EnemyCatchupScanInterval.SettingChanged += (_, _) => EnemyCatchupRuntime.Configure(
            _config.EnemyCatchupEnabled.Value,
            _config.EnemyCatchupMultiplier.Value,
            _config.EnemyCatchupScanInterval.Value);
        _enemyReplacements = new CorruptionEnemyReplacementSystem();
        _runState = new RogueRunState();
        // The corruption manager shares the run state, the enemy replacement system, the modifiers
        // and the event dispatcher with the rest of the runtime.
        _corruptions = new CorruptionCardManager(pluginDirectory, _runState, _enemyReplacements, _modifiers, _events);
        _hostAuthority = new RogueHostAuthority();
        // The sync reads session state through a closure because _session is only assigned further
        // down in this method. Until then the closure returns null.
        _networkSync = new RogueNetworkSync(_corruptions, () => _session?.State);
        _networkSync.CorruptionSnapshotApplied += OnCorruptionSnapshotApplied;
        _networkSync.RewardProgressSnapshotApplied += OnRewardProgressSnapshotApplied;
        _triggers = new TriggerRegistry(_events);
        KrpLobbyConsentSync.Initialize();
        var rogueState = new RogueState();
        var effectDispatcher = new CardEffectDispatcher(_events, _modifiers);
        // Default effect handlers are registered before the session that uses this dispatcher is
        // created.
        effectDispatcher.RegisterDefaults();
        _session = new RogueSession(rogueState, effectDispatcher);
        // Registering this instance makes OnEnemyKilled receive kill events from the dispatcher.
        _events.Register(this);
        RegisterRuntimeDriver();
        PatchGameplayHooks();
        TempHealthHud.Initialize();
        // Reuses the Harmony instance created by PatchGameplayHooks, or creates one if patch
        // installation was skipped.
        ApplyCompatibilityFixes();
        RogueActiveSkillInputGuard.PrewarmReflectionCaches();
        RogueLogger.Info("P1 build loaded. UI will initialize from the runtime driver. Corruptions now roll automatically before expeditions. Hotkeys: F7 reward, F8 persistent UI, VELMELIA card pool sequence, F9 dump, F10 reset, F11 reload by default.");
    }

    /// <summary>
    /// A patch on warden objective event handling calls this. It returns true when the event is the
    /// reward-grant event, even if it was then ignored or deferred. It returns false for any other
    /// event, and before Load.
    /// </summary>
    public static bool TryHandleWardenObjectiveEvent(WardenObjectiveEventData eventData, float currentDuration)
    {
        return s_instance?.TryHandleKrpWardenObjectiveEvent(eventData, currentDuration) ?? false;
    }

    /// <summary>
    /// Creates the HUD on demand. It returns false when there is no plugin instance or the HUD
    /// could not be created, and otherwise returns the result of the toggle.
    /// </summary>
    public static bool TryToggleMapCardsPanelFromNativeButton()
    {
        var plugin = s_instance;
        if (plugin == null)
        {
            return false;
        }

        plugin.EnsureUiCreated();
        return plugin._hud?.ToggleMapCardsPanel() == true;
    }

    /// <summary>
    /// Prefers the summary captured when the last expedition ended. Otherwise it reports the live
    /// session, but only with the gate on and a started run, meaning a nonzero seed. Example: no
    /// captured summary, gate on, seed 1234 and 5 cards drawn give true with 5. Negative counts are
    /// clamped to 0.
    /// </summary>
    public static bool TryGetExpeditionSuccessSummary(out int rewardCardsDrawn)
    {
        rewardCardsDrawn = s_lastCompletedExpeditionRewardCardsDrawn;
        if (s_lastCompletedExpeditionHadKrp)
        {
            return true;
        }

        if (s_instance?._session == null || !s_instance.IsKrpRunActiveForLocalAuthority())
        {
            return false;
        }

        if (s_instance._session.State.Seed == 0)
        {
            return false;
        }

        rewardCardsDrawn = Math.Max(0, s_instance._session.State.RewardCardsDrawn);
        return true;
    }

    /// <summary>
    /// Kills add reward charge only on the host, or when there is no host authority. A killer id of
    /// 0 earns nothing. Clients receive the result through the reward progress snapshot broadcast
    /// below.
    /// </summary>
    public void OnEnemyKilled(EnemyKilledContext context)
    {
        if (!IsKrpRunActiveForLocalAuthority()
            || _session == null
            || context.KillerPlayerId == 0UL)
        {
            return;
        }

        if (_hostAuthority != null && !_hostAuthority.IsHost())
        {
            return;
        }

        // Charge depends on the enemy's max health. A 250-health enemy gives 5 charge, and a
        // 40-health enemy gives 2.
        var charge = GetEnemyKillRewardCharge(context.EnemyMaxHealth);
        if (charge <= 0)
        {
            return;
        }

        // If the session does not accept the charge, nothing is refreshed or broadcast.
        // completedCharges reports how many thresholds this charge filled.
        if (!_session.AddRewardCharge(charge, $"EnemyKill:{context.EnemyDataId}", out var completedCharges))
        {
            return;
        }

        _hud?.RefreshState(_session.State);
        _networkSync?.BroadcastRewardProgressSnapshot(_session.State, reason: $"EnemyKill:{context.EnemyDataId}");
        if (completedCharges > 0)
        {
            RogueLogger.Info($"Reward charge completed {completedCharges} time(s). Available reward choices={_session.State.RewardChoicesAvailable}. Next charge requirement={_session.State.RewardChargeRequired}.");
        }
    }

    /// <summary>
    /// The runtime driver calls this every frame. Steps run in this order: fault cooldown, lobby
    /// sync, UI creation, then the gate check. With the gate off, only the disabled-lobby cleanup
    /// runs after that. Any exception goes to HandleRuntimeUpdateFailure and does not reach the
    /// driver.
    /// </summary>
    public void OnRuntimeUpdate()
    {
        if (DiagnosticCreateUiOnly)
        {
            EnsureUiCreated();
            return;
        }

        if (!RuntimeDriverLogicEnabled)
        {
            return;
        }

        try
        {
            // While the loop is paused, everything is skipped, network sync included. The first
            // frame after the cooldown clears the pause and carries on in that same frame.
            if (_runtimeFaulted)
            {
                if (Time.time < _runtimeFaultedUntil)
                {
                    return;
                }

                _runtimeFaulted = false;
                RogueLogger.Warning("KRP runtime loop resumed after a temporary fault cooldown.");
            }

            if (!_runtimeUpdateSeen)
            {
                _runtimeUpdateSeen = true;
                RogueLogger.Info("RogueRuntimeDriver Update is active.");
            }

            // Stops here if Load did not build these objects.
            if (_config == null || _cards == null || _session == null)
            {
                return;
            }

            var now = Time.time;
            // Lobby consent, profession and network sync run every 0.5 s before the gate check, so
            // they keep ticking while the run is disabled.
            if (now >= _nextLobbyPresenceSyncAt)
            {
                _nextLobbyPresenceSyncAt = now + LobbyPresenceSyncIntervalSeconds;
                KrpLobbyConsentSync.Tick(now);
                RogueProfessionNetworkSync.Tick(now);
                _networkSync?.Tick(now, IsKrpRunActiveForLocalAuthority(), IsLobbyPreparationState());
            }

            // The UI is created before the gate check, so the HUD also exists while the run is
            // disabled.
            EnsureUiCreated();
            if (!IsKrpRunActiveForLocalAuthority())
            {
                // Shares _nextLifecycleCheckAt with the enabled path, so disabled-lobby cleanup
                // runs at most every 0.5 s.
                if (Time.time >= _nextLifecycleCheckAt)
                {
                    _nextLifecycleCheckAt = Time.time + 0.5f;
                    UpdateDisabledLobbyUi();
                }
                // Counts as a successful frame, so a quiet period can still clear the fault burst
                // count.
                MarkRuntimeUpdateSuccessful();
                return;
            }

            if (now >= _nextRuntimeRuleTickAt)
            {
                // Rule events tick every 0.25 s. Expired modifiers are removed every 0.5 s.
                _nextRuntimeRuleTickAt = now + 0.25f;
                _events?.Tick(now);
            }

            if (now >= _nextModifierCleanupAt)
            {
                _nextModifierCleanupAt = now + 0.5f;
                _modifiers?.ForceRemoveExpired(now);
            }

            if (DiagnosticEventModifierTickOnly)
            {
                return;
            }

            if (RuntimeWatermarkScanEnabled)
            {
                RogueWatermarkOverride.Tick(Time.unscaledTime);
            }

            if (now >= _nextLifecycleCheckAt)
            {
                _nextLifecycleCheckAt = now + 0.5f;
                // Lifecycle transitions are checked every 0.5 s. This check sets the
                // _wasInExpedition flag that the next step reads.
                UpdateExpeditionLifecycle();
            }

            if (_wasInExpedition)
            {
                // The per-frame run tick happens only while the last lifecycle check found the
                // expedition entered.
                QualeTra.Runtime.RogueRuntimeRegistry.TickActiveRun(now, _config.DashHotkey.Value);
            }

            if (DiagnosticGameplayRuntimeTickOnly)
            {
                return;
            }

            if (now >= _nextLandingRewardCheckAt)
            {
                _nextLandingRewardCheckAt = now + 0.25f;
                // Tried every 0.25 s until the session records that the landing reward was
                // granted.
                TryGrantLandingRewardChoices();
            }

            // May return null. The input guard receives the player and decides whether each hotkey
            // press counts.
            var inputPlayer = RogueGameplayRuntime.TryGetLocalPlayer();
            if (RogueKrpInputGuard.GetKeyDownIfAllowed(_config.TogglePersistentUiHotkey.Value, inputPlayer, "TogglePersistentUI"))
            {
                RogueLogger.Info("Toggle persistent UI hotkey pressed.");
                _hud?.TogglePersistentUi();
            }

            if (RogueKrpInputGuard.GetKeyDownIfAllowed(_config.RewardHotkey.Value, inputPlayer, "RewardHotkey"))
            {
                OpenRewardPanel();
            }

            // Returns true only on the frame that completes the whole key sequence.
            if (TryHandleDevelopmentCardPoolSequence(now, inputPlayer))
            {
                RogueLogger.Info("Development card pool sequence VELMELIA completed.");
                OpenCardPoolPanel();
            }

            if (RogueKrpInputGuard.GetKeyDownIfAllowed(_config.ReloadHotkey.Value, inputPlayer, "ReloadHotkey"))
            {
                RogueLogger.Info("Reload hotkey pressed.");
                ReloadCards();
            }

            if (RogueKrpInputGuard.GetKeyDownIfAllowed(_config.DumpStateHotkey.Value, inputPlayer, "DumpStateHotkey"))
            {
                RogueLogger.Info("Dump state hotkey pressed.");
                RogueLogger.Info(_session.State.Dump());
                if (_runState != null)
                {
                    RogueLogger.Info(_runState.Dump());
                }

                if (_enemyReplacements != null)
                {
                    RogueLogger.Info(_enemyReplacements.Dump());
                }

                if (_modifiers != null)
                {
                    RogueLogger.Info(_modifiers.Dump(Time.time));
                }
            }

            if (RogueKrpInputGuard.GetKeyDownIfAllowed(_config.ResetStateHotkey.Value, inputPlayer, "ResetStateHotkey"))
            {
                RogueLogger.Info("Reset state hotkey pressed.");
                // The manual reset also drops corruptions, unlike the reset done on expedition
                // exit.
                ResetState(resetCorruptions: true);
            }

            // The HUD ticks last, so it sees every state change made earlier in this frame.
            _hud?.Tick();
            MarkRuntimeUpdateSuccessful();
        }
        catch (Exception ex)
        {
            HandleRuntimeUpdateFailure(ex);
        }
    }

    /// <summary>
    /// Clears the burst count only once 10 s have passed since the last fault. For example, a
    /// success 4 s after a fault leaves the count as it is.
    /// </summary>
    private void MarkRuntimeUpdateSuccessful()
    {
        if (_runtimeFaultBurstCount <= 0)
        {
            return;
        }

        if (Time.time - _lastRuntimeFaultAt >= RuntimeFaultStableResetSeconds)
        {
            _runtimeFaultBurstCount = 0;
        }
    }

    /// <summary>
    /// Enabling zeroes the lifecycle timestamp, so the next tick runs the lifecycle at once, and
    /// clears the snapshot cache. Disabling closes modal UI and resets catch-up, combat slots and
    /// all run state including corruptions. It also clears the flags that ResetState leaves alone.
    /// </summary>
    private void OnKrpFeatureGateChanged(bool enabled)
    {
        if (enabled)
        {
            _nextLifecycleCheckAt = 0f;
            _networkSync?.ResetSnapshotCache();
            RogueLogger.Info("[KRP Gate] KRP run and draw flow will activate on the next runtime tick.");
            return;
        }

        RogueLogger.Info("[KRP Gate] KRP run and draw flow disabled. Clearing KRP run runtime and modal UI.");
        _hud?.CloseModalUi();
        EnemyCatchupRuntime.Reset();
        EnemyCombatSlotRuntime.Reset();
        ResetState(resetCorruptions: true);
        _wasInExpedition = false;
        _levelRuntimeRecoveryPending = false;
        _corruptionsPreparedForCurrentLobby = false;
        _corruptionsRevealedForCurrentExpedition = false;
        _pendingNetworkCorruptionRevealUi = false;
        _lastKnownNetworkCorruptionIds.Clear();
        _networkSync?.ResetSnapshotCache();
    }

    /// <summary>
    /// Reacts to a host corruption snapshot reported by the network sync. The baseline is the id
    /// set from the last snapshot, or, when none is recorded yet, the manager's active cards at
    /// this moment. Example: baseline {A, B} and active {A, B, C} make C the only added card.
    /// </summary>
    private void OnCorruptionSnapshotApplied(CorruptionRunSnapshot snapshot)
    {
        if (!IsKrpRunActiveForLocalAuthority() || _corruptions == null)
        {
            return;
        }

        var previousRevealedForExpedition = _corruptionsRevealedForCurrentExpedition;
        var previousIds = _lastKnownNetworkCorruptionIds.Count > 0
            ? new HashSet<string>(_lastKnownNetworkCorruptionIds, StringComparer.OrdinalIgnoreCase)
            : _corruptions.State.ActiveCorruptions
                .Select(card => card.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Prepared is true whenever the host has any active corruptions. Revealed mirrors the
        // host's intro flag.
        _corruptionsPreparedForCurrentLobby = snapshot.ActiveCorruptionIds.Count > 0;
        _corruptionsRevealedForCurrentExpedition = snapshot.HasShownIntroUi;

        // Inside an expedition, a snapshot that is not yet revealed still marks the expedition as
        // started on this client.
        if (_wasInExpedition && !snapshot.HasShownIntroUi)
        {
            _corruptions.MarkExpeditionStarted();
        }

        var addedCards = _corruptions.State.ActiveCorruptions
            .Where(card => !previousIds.Contains(card.Id))
            .ToArray();
        // The baseline is replaced only after the added cards have been computed against the old
        // baseline.
        _lastKnownNetworkCorruptionIds.Clear();
        foreach (var id in snapshot.ActiveCorruptionIds)
        {
            _lastKnownNetworkCorruptionIds.Add(id);
        }
        // Cards added in the middle of an expedition get their effects re-applied and are
        // announced. Cards received in the lobby are only recorded.
        if (_wasInExpedition && addedCards.Length > 0)
        {
            _corruptions.ReapplyRuntimeEffects();
            ShowRuntimeCorruptionAdded(addedCards);
        }

        // Acts only on the change from unrevealed to revealed. The blood debt drain starts once,
        // and showing the corruptions waits for CreateUi if the HUD does not exist yet.
        if (snapshot.HasShownIntroUi && !previousRevealedForExpedition)
        {
            RogueGameplayRuntime.EnableBloodDebtDrain(SafeTime());
            if (_hud != null)
            {
                _hud.ShowCorruptions(_corruptions.State.ActiveCorruptions.ToArray(), 7f);
            }
            else
            {
                _pendingNetworkCorruptionRevealUi = true;
            }
        }

        RogueLogger.Info($"Applied host-authoritative corruption state from network. Prepared={_corruptionsPreparedForCurrentLobby} Revealed={_corruptionsRevealedForCurrentExpedition} Cards={snapshot.ActiveCorruptionIds.Count}");
    }

    /// <summary>
    /// Overwrites local reward progress with the host's values. Escalation stacks and the tool
    /// profession always receive the host's total, but the HUD refreshes only when
    /// ApplyHostRewardProgress reports a change.
    /// </summary>
    private void OnRewardProgressSnapshotApplied(RewardProgressSnapshot snapshot)
    {
        if (!IsKrpRunActiveForLocalAuthority() || _session == null)
        {
            return;
        }

        var changed = _session.State.ApplyHostRewardProgress(
            snapshot.Seed,
            snapshot.LandingRewardChoicesGranted,
            snapshot.RewardCharge,
            snapshot.RewardChargeRequired,
            snapshot.TotalRewardChoicesEarned);
        RogueGameplayRuntime.SetRewardEscalationStacks(snapshot.TotalRewardChoicesEarned, "HostRewardSnapshot");
        RogueToolProfessionRuntime.OnHostRewardProgress(snapshot.TotalRewardChoicesEarned);

        if (changed)
        {
            _hud?.RefreshState(_session.State);
        }

        RogueLogger.Info($"Applied host-authoritative reward progress from network. Charge={_session.State.RewardCharge}/{_session.State.RewardChargeRequired} Available={_session.State.RewardChoicesAvailable} TotalEarned={snapshot.TotalRewardChoicesEarned}");
    }

    /// <summary>
    /// Runs while the gate is off. If any run flag is still set it tears down the run, including
    /// corruptions. The flags then stay clear, so later calls do nothing.
    /// </summary>
    private void UpdateDisabledLobbyUi()
    {
        if (_wasInExpedition || _corruptionsPreparedForCurrentLobby || _corruptionsRevealedForCurrentExpedition)
        {
            ResetState(resetCorruptions: true);
            _wasInExpedition = false;
            _toolProfessionFreePanelShown = false;
            _levelRuntimeRecoveryPending = false;
        }
    }

    /// <summary>
    /// Only the feature gate decides this. Host-only paths check _hostAuthority separately.
    /// </summary>
    private bool IsKrpRunActiveForLocalAuthority()
    {
        return KrpFeatureGate.IsRunEnabled;
    }

    /// <summary>
    /// Example: faults at t=10.0, 10.5, 11.0, 11.2 and 11.4 bring the count to 5 and pause the loop
    /// until 13.4. A fault at t=15 that follows one at 11.4 starts a new count of 1, because the
    /// gap is more than 3 s. A stored time of 0 counts as no earlier fault.
    /// </summary>
    private void HandleRuntimeUpdateFailure(Exception ex)
    {
        var now = SafeTime();
        if (_lastRuntimeFaultAt <= 0f || now - _lastRuntimeFaultAt > RuntimeFaultBurstWindowSeconds)
        {
            _runtimeFaultBurstCount = 0;
        }

        _lastRuntimeFaultAt = now;
        _runtimeFaultBurstCount++;

        // Inside a level, only volatile level state is cleared and the session survives. Outside
        // one, run state is reset but corruptions are kept, and the expedition flag is cleared so
        // the next check can detect entry again.
        if (IsExpeditionInLevel())
        {
            RogueLogger.Error("Runtime update failed inside an expedition. Clearing volatile KRP level runtime and continuing on the next frame.", ex);
            RecoverLevelRuntimeAfterFailure();
        }
        else
        {
            RogueLogger.Error("Runtime update failed outside an active expedition. Treating it as a scene transition and resetting KRP run runtime.", ex);
            ResetState(resetCorruptions: false);
            _wasInExpedition = false;
        }

        if (_runtimeFaultBurstCount >= RuntimeFaultBurstLimit)
        {
            _runtimeFaultBurstCount = 0;
            _runtimeFaulted = true;
            _runtimeFaultedUntil = now + RuntimeFaultCooldownSeconds;
            RogueLogger.Warning($"KRP runtime loop hit {RuntimeFaultBurstLimit} faults within {RuntimeFaultBurstWindowSeconds:0.#}s. Pausing for {RuntimeFaultCooldownSeconds:0.#}s, then retrying automatically.");
        }
        else
        {
            // Below the limit the loop keeps running on the next frame.
            _runtimeFaulted = false;
        }
    }

    /// <summary>
    /// Each step is wrapped in SafeCleanup, so one failing step does not skip the rest. Setting the
    /// pending flag makes the lifecycle re-apply the effects again once a player is ready.
    /// </summary>
    private void RecoverLevelRuntimeAfterFailure()
    {
        SafeCleanup("level runtime after runtime update failure", KrpRuntimeCleanup.ClearLevelRuntime);
        SafeCleanup("runtime card effects after level runtime recovery", () => _session?.ReapplyRuntimeEffects());
        SafeCleanup("runtime corruption effects after level runtime recovery", () => _corruptions?.ReapplyRuntimeEffects());
        _levelRuntimeRecoveryPending = true;
        if (_corruptionsRevealedForCurrentExpedition)
        {
            SafeCleanup("blood debt drain after level runtime recovery", () => RogueGameplayRuntime.EnableBloodDebtDrain(SafeTime()));
        }
        if (_session != null)
        {
            SafeCleanup("hud state after level runtime recovery", () => _hud?.RefreshState(_session.State));
        }
    }

    /// <summary>
    /// Returns 0 if Time.time throws. HandleRuntimeUpdateFailure treats a stored 0 as no earlier
    /// fault.
    /// </summary>
    private static float SafeTime()
    {
        try
        {
            return Time.time;
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>
    /// Skipped while disabled or paused. While modal UI blocks gameplay input, the cursor is forced
    /// free here and again in OnRuntimeOnGUI.
    /// </summary>
    public void OnRuntimeLateUpdate()
    {
        if (!RuntimeDriverLogicEnabled)
        {
            return;
        }

        if (!IsKrpRunActiveForLocalAuthority())
        {
            return;
        }

        if (_runtimeFaulted)
        {
            return;
        }

        if (RogueInputBlocker.BlockGameplayInput)
        {
            RogueModalCursorGuard.ForceCursorReleased();
        }
        _hud?.LateTick();
    }

    public void OnRuntimeOnGUI()
    {
        if (!RuntimeDriverLogicEnabled)
        {
            return;
        }

        if (!IsKrpRunActiveForLocalAuthority())
        {
            return;
        }

        if (_runtimeFaulted)
        {
            return;
        }

        if (RogueInputBlocker.BlockGameplayInput)
        {
            RogueModalCursorGuard.ForceCursorReleased();
        }
    }

    /// <summary>
    /// References are dropped only when the destroyed driver is the one being tracked. That lets
    /// EnsureRuntimeDriverAlive create a new one. Cursor capture is released in every case.
    /// </summary>
    public void OnRuntimeDriverDestroyed(RogueRuntimeDriver driver)
    {
        if (_runtimeDriver == driver)
        {
            _runtimeDriver = null;
            _runtimeDriverHost = null;
            _runtimeUpdateSeen = false;
        }

        _hud?.ReleaseCursorCapture();
        RogueLogger.Warning("RogueRuntimeDriver was destroyed.");
    }

    /// <summary>
    /// A missing driver is not recreated while the update loop is paused after a fault burst.
    /// </summary>
    private void EnsureRuntimeDriverAlive()
    {
        if (!RuntimeDriverEnabled || _runtimeFaulted)
        {
            return;
        }

        if (_runtimeDriverHost != null && _runtimeDriver != null)
        {
            return;
        }

        RogueLogger.Warning("RogueRuntimeDriver is missing. Recreating persistent runtime driver.");
        RegisterRuntimeDriver();
    }

    /// <summary>
    /// Free tool-profession draws take priority over paid reward choices. The selection callback
    /// reads the draw count before SelectReward, so the bonus corruption check can see whether the
    /// count rose. Rerolls are broadcast only when they produced cards.
    /// </summary>
    private void OpenRewardPanel()
    {
        if (!IsKrpRunActiveForLocalAuthority())
        {
            RogueLogger.Info("Reward hotkey ignored because KRP is disabled for this run.");
            return;
        }

        if (_cards == null || _session == null || _hud == null)
        {
            return;
        }

        if (_hud.RewardPanelVisible)
        {
            return;
        }

        if (RogueToolProfessionRuntime.HasFreeDraws)
        {
            OpenToolProfessionFreeRewardPanel();
            return;
        }

        if (!_session.CanOpenRewardChoice)
        {
            RogueLogger.Warning("Reward hotkey ignored because no reward choices are available. Earn charge from team kills or wait for the landing reward.");
            return;
        }

        RogueLogger.Info("Reward hotkey pressed.");
        // The choice is begun before cards are picked. Picking therefore happens inside the choice
        // that SelectReward or a reroll later resolves.
        _session.BeginRewardChoice();
        var cards = _session.PickRewards(_cards, 3, BuildRewardPoolContext());
        if (cards.Length == 0)
        {
            RogueLogger.Warning("No cards are available. Check Custom/QualeTra/Cards JSON files.");
            return;
        }

        _hud.ShowRewards(
            cards,
            selected =>
            {
                var drawNumberBeforeSelection = _session.State.RewardCardsDrawn;
                _session.SelectReward(selected);
                _hud.RefreshState(_session.State);
                TryGrantBonusCorruptionAfterRewardDraw(drawNumberBeforeSelection);
                _networkSync?.BroadcastRewardProgressSnapshot(_session.State, reason: "RewardSelected");
                // Opens the heavy weapon picker when the selection left weapon ids pending.
                // Otherwise it returns at once.
                OpenPendingVelmeliaWeaponChoice();
            },
            () =>
            {
                var rerolled = _session.TryRerollRewards(_cards, 3, BuildRewardPoolContext());
                if (rerolled.Length > 0)
                {
                    _hud.RefreshState(_session.State);
                    _networkSync?.BroadcastRewardProgressSnapshot(_session.State, reason: "RewardRerolled");
                }

                return rerolled;
            },
            _session.CanRerollCurrentRewardChoice);
        RogueLogger.Info($"Opened reward panel with {cards.Length} cards.");
    }

    /// <summary>
    /// A free draw uses a tool-only pool with draw number 0. A free draw is consumed only on
    /// selection, and a selection made after the draws have run out is dropped. Rerolls are always
    /// allowed, re-pick for free and are not broadcast.
    /// </summary>
    private void OpenToolProfessionFreeRewardPanel()
    {
        if (_cards == null || _session == null || _hud == null || !RogueToolProfessionRuntime.HasFreeDraws)
        {
            return;
        }

        RogueLogger.Info($"Opening tool-profession free upgrade draw. Remaining={RogueToolProfessionRuntime.FreeDrawsRemainingCount}.");
        // Built as a function, so the first pick and every reroll each get a fresh context.
        Func<RogueRewardPoolContext> buildFreeContext = () => new RogueRewardPoolContext
        {
            DrawNumber = 0,
            ToolOnly = true,
            IgnoreCurrentTool = true,
            DebugLog = message => RogueLogger.Info(message)
        };

        var cards = _session.PickFreeRewards(_cards, 3, buildFreeContext());
        if (cards.Length == 0)
        {
            RogueLogger.Warning("[ToolProfession] No tool upgrade cards are available for the free draw.");
            return;
        }

        _hud.ShowRewards(
            cards,
            selected =>
            {
                if (!RogueToolProfessionRuntime.TryConsumeFreeDraw())
                {
                    return;
                }

                _session.SelectReward(selected, includeDraw: false);
                _hud.RefreshState(_session.State);
                _networkSync?.BroadcastRewardProgressSnapshot(_session.State, reason: "ToolProfessionFreeDraw");
                OpenPendingVelmeliaWeaponChoice();
            },
            () =>
            {
                var rerolled = _session.PickFreeRewards(_cards, 3, buildFreeContext());
                if (rerolled.Length > 0)
                {
                    _hud.RefreshState(_session.State);
                }

                return rerolled;
            },
            canReroll: true);
    }

    /// <summary>
    /// DrawNumber is the upcoming draw, so a session that has drawn 4 cards builds draw 5. Tool
    /// engineers ignore their current tool. For everyone else, cards that need a tool pass only
    /// when it matches the tool the local player holds.
    /// </summary>
    private RogueRewardPoolContext BuildRewardPoolContext()
    {
        var currentTool = ResolveLocalToolArchetype();
        return new RogueRewardPoolContext
        {
            DrawNumber = (_session?.State.RewardCardsDrawn ?? 0) + 1,
            CurrentToolArchetype = currentTool,
            IgnoreCurrentTool = RogueProfessionRuntime.LocalProfession == RogueProfessionId.ToolEngineer,
            ToolAvailabilityPredicate = card => IsRequiredToolAvailableForRewardDraw(card.RequiredTool, currentTool),
            DebugLog = message => RogueLogger.Info(message)
        };
    }

    /// <summary>
    /// Checks the tools in a fixed order and returns the first one held. It returns an empty string
    /// when none is held.
    /// </summary>
    private static string ResolveLocalToolArchetype()
    {
        if (RogueGameplayRuntime.HasLocalTool("BioTracker"))
        {
            return "BioTracker";
        }

        if (RogueGameplayRuntime.HasLocalTool("Sentry"))
        {
            return "Sentry";
        }

        if (RogueGameplayRuntime.HasLocalTool("Foam"))
        {
            return "Foam";
        }

        return RogueGameplayRuntime.HasLocalTool("MineDeployer") ? "MineDeployer" : string.Empty;
    }

    /// <summary>
    /// Example: required "Glue-Gun" becomes "gluegun" and then Foam, and current "Foam" also
    /// becomes Foam, so the card is allowed. A card with no required tool is always allowed.
    /// </summary>
    private static bool IsRequiredToolAvailableForRewardDraw(string? requiredTool, string currentToolArchetype)
    {
        if (string.IsNullOrWhiteSpace(requiredTool))
        {
            return true;
        }

        return string.Equals(
            NormalizeRewardToolName(requiredTool),
            NormalizeRewardToolName(currentToolArchetype),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims the name, strips hyphens, underscores and spaces, lowercases it, then maps known
    /// aliases to one canonical name. Unknown names come back trimmed but otherwise unchanged, so
    /// the comparison still ignores case.
    /// </summary>
    private static string NormalizeRewardToolName(string? tool)
    {
        if (string.IsNullOrWhiteSpace(tool))
        {
            return string.Empty;
        }

        return tool
            .Trim()
            .Replace("-", string.Empty)
            .Replace("_", string.Empty)
            .Replace(" ", string.Empty)
            .ToLowerInvariant() switch
        {
            "bio" => "BioTracker",
            "biotracker" => "BioTracker",
            "enemyscanner" => "BioTracker",
            "scanner" => "BioTracker",
            "sentry" => "Sentry",
            "turret" => "Sentry",
            "sentrygun" => "Sentry",
            "gluegun" => "Foam",
            "foam" => "Foam",
            "glue" => "Foam",
            "cfoam" => "Foam",
            "minedeployer" => "MineDeployer",
            "mine" => "MineDeployer",
            "tripmine" => "MineDeployer",
            _ => tool.Trim()
        };
    }

    /// <summary>
    /// In lobby preparation states, the corruption pool opens instead. The card pool opens only if
    /// that fails. The pool lists every card that is not disabled, with the current selections
    /// marked.
    /// </summary>
    private void OpenCardPoolPanel()
    {
        if (!IsKrpRunActiveForLocalAuthority())
        {
            RogueLogger.Info("Development card pool ignored because KRP is disabled for this run.");
            return;
        }

        if (_cards == null || _session == null || _hud == null)
        {
            return;
        }

        if (_hud.RewardPanelVisible)
        {
            return;
        }

        if (IsLobbyPreparationState() && TryOpenLobbyCorruptionPool())
        {
            return;
        }

        var allCards = _cards.Cards.Where(card => !card.Disabled).ToArray();
        if (allCards.Length == 0)
        {
            RogueLogger.Warning("No cards are available for the development card pool. Check Custom/QualeTra/Cards JSON files.");
            return;
        }

        var selectedIds = _session.State.SelectedCards.Select(card => card.PersistentID).ToArray();
        _hud.ShowCardPool(allCards, selectedIds, ToggleDevelopmentCard);
        RogueLogger.Info($"Opened development card pool with {allCards.Length} cards.");
    }

    /// <summary>
    /// Returns true without changes when the card is already in the requested state. Disabling
    /// restores any gear the card replaced, removes every copy and rebuilds runtime effects from
    /// scratch. Every change is then broadcast.
    /// </summary>
    private bool ToggleDevelopmentCard(RogueCard card, bool enabled)
    {
        if (_session == null || _hud == null || card == null || card.Disabled)
        {
            return false;
        }

        var state = _session.State;
        var alreadyEnabled = state.SelectedCards.Any(selected => selected.PersistentID == card.PersistentID);
        if (alreadyEnabled == enabled)
        {
            return true;
        }

        if (enabled)
        {
            _session.SelectReward(card, includeDraw: false);
            _hud.RefreshState(state);
            OpenPendingVelmeliaWeaponChoice();
        }
        else
        {
            if (card.Effects.Any(effect => effect.Type == "GrantVelmeliaHeavyWeapon"))
            {
                VelmeliaHeavyWeaponEffect.RestoreOriginalGear();
            }

            if (card.Effects.Any(effect => effect.Type == "ProminentBlade"))
            {
                ProminentBladeEffect.RestoreOriginalGear();
            }

            // The loop body is empty on purpose: it repeats until no copy of the card is left.
            while (state.RemoveCardByPersistentId(card.PersistentID))
            {
            }

            // Saved before ResetFlags and set again after it, so the stack count after the rebuild
            // equals the count before it.
            var rewardEscalationStacks = RogueGameplayRuntime.RewardEscalationStacks;
            _events?.ResetListenerRuntimeState();
            _modifiers?.ClearSourcePrefix("card:");
            RogueGameplayRuntime.ResetFlags();
            RogueGameplayRuntime.SetRewardEscalationStacks(rewardEscalationStacks, "DevelopmentCardToggle");
            _session.ReapplyRuntimeEffects();
            _corruptions?.ReapplyRuntimeEffects();
            _hud.RefreshState(state);
        }

        _networkSync?.BroadcastRewardProgressSnapshot(state, reason: enabled ? "DevelopmentCardEnabled" : "DevelopmentCardDisabled");
        RogueLogger.Info($"Development card {card.PersistentID} {(enabled ? "enabled" : "disabled")}.");
        return true;
    }

    /// <summary>
    /// Builds one display card per pending weapon id and maps each card back to its id. If the
    /// picked card is unknown or the selection fails, the picker reopens with the choices still
    /// pending.
    /// </summary>
    private void OpenPendingVelmeliaWeaponChoice()
    {
        if (_hud == null || !VelmeliaHeavyWeaponEffect.TryGetPendingWeaponIds(out var weaponIds))
        {
            return;
        }

        var choices = new RogueCard[weaponIds.Length];
        var weaponIdByChoice = new Dictionary<RogueCard, int>(weaponIds.Length);
        for (var index = 0; index < weaponIds.Length; index++)
        {
            var weaponId = weaponIds[index];
            var choice = CreateVelmeliaWeaponChoice(weaponId);
            choices[index] = choice;
            weaponIdByChoice.Add(choice, weaponId);
        }

        _hud.ShowWeaponChoices(choices, choice =>
        {
            if (weaponIdByChoice.TryGetValue(choice, out var weaponId)
                && VelmeliaHeavyWeaponEffect.TrySelectPendingWeapon(weaponId))
            {
                return;
            }

            RogueLogger.Warning("[VelmeliaHeavyWeapon] Weapon selection failed; reopening the available choices.");
            OpenPendingVelmeliaWeaponChoice();
        });
    }

    /// <summary>
    /// Maps known weapon ids to localized name and description pairs. Any other id gets generic
    /// text that includes the id. Every choice card is Legendary and carries the same tags and
    /// PersistentID.
    /// </summary>
    private static RogueCard CreateVelmeliaWeaponChoice(int weaponId)
    {
        var (name_zh, name_en, description_zh, description_en) = weaponId switch
        {
            61101 => ("净除", "Purifier", "使用 EZ 激光枪式蓝色射线持续照射并穿透护甲。", "A blue EZ-style laser beam that pierces armor while held on target."),
            61102 => ("龙啸", "Dragon's Roar", "发射高伤害火箭弹，适合打击大型目标。", "Launches high-damage rockets suited to large targets."),
            61103 => ("雷霆", "Thunder", "发射自动连锁的电弧，适合压制成群敌人。", "Fires chaining arcs to suppress groups of enemies."),
            61104 => ("裂隙", "Rift", "发射大范围高伤害的黑洞，备弹较少。", "Fires a wide-area, high-damage black hole with limited reserve ammo."),
            61106 => ("榴弹发射器", "Grenade Launcher", "抛射榴弹，在敌人或环境附近爆炸。", "Lobs grenades that bounce and explode near enemies or the environment."),
            61107 => ("缩溟", "Quantum Kinetic Convergence Device", "按比例降低敌人的一切", "Reduces every aspect of enemies proportionally."),
            61202 => ("Kain轻工-九字兼定", "Kain轻工-九字兼定", "蓄力攻击将会朝着敌人发起冲刺，击杀敌人将会显著加快下一次蓄力速度。", "蓄力攻击将会朝着敌人发起冲刺，击杀敌人将会显著加快下一次蓄力速度。"),
            61203 => ("Mjölnir", "Mjölnir", "完全蓄力的攻击会牵动闪电之力来打击一条直线上的敌人。", "完全蓄力的攻击会牵动闪电之力来打击一条直线上的敌人。"),
            61204 => ("MK-2狂热者雷霆锤", "MK-2狂热者雷霆锤", "完全蓄力的攻击会造成一次范围爆裂，击退并重创范围内的所有敌人。", "完全蓄力的攻击会造成一次范围爆裂，击退并重创范围内的所有敌人。"),
            _ => ($"武器 {weaponId}", $"Weapon {weaponId}", "选择这把重型武器。", "Select this heavy weapon.")
        };

        return new RogueCard
        {
            PersistentID = 100330,
            Name_zh = name_zh,
            Name_en = name_en,
            Description_zh = description_zh,
            Description_en = description_en,
            Rarity = "Legendary",
            Tags = new List<string> { "Weapon", "Heavy", "Velmelia" }
        };
    }

    /// <summary>
    /// Rolls corruptions first when none are active. A client opens the pool with its current,
    /// possibly empty, selection while it requests the host snapshot. Returns false only when the
    /// pool is empty or its parts are missing, so the caller falls back to the card pool.
    /// </summary>
    private bool TryOpenLobbyCorruptionPool()
    {
        if (_corruptions == null || _hud == null)
        {
            return false;
        }

        if (_corruptions.State.ActiveCorruptions.Count == 0)
        {
            EnsureLobbyCorruptionsPrepared();
        }

        var allCards = _corruptions.CardPool.ToArray();
        if (allCards.Length == 0)
        {
            RogueLogger.Warning("No corruption cards are available for the lobby corruption pool.");
            return false;
        }

        var selectedIds = _corruptions.State.ActiveCorruptions.Select(card => card.Id).ToArray();
        if (selectedIds.Length == 0 && _hostAuthority != null && !_hostAuthority.IsHost())
        {
            _networkSync?.RequestCorruptionSnapshot(force: true, reason: "CorruptionPoolOpen");
            RogueLogger.Info("Lobby corruption pool is waiting for the host corruption snapshot.");
        }
        _hud.ShowCorruptionPool(allCards, selectedIds, ToggleLobbyCorruptionSelection);
        RogueLogger.Info($"Opened lobby corruption pool with {allCards.Length} cards. Selected={selectedIds.Length}.");
        return true;
    }

    /// <summary>
    /// Only the host may change the selection. A client is refused and asks for a fresh snapshot
    /// instead. The resulting set must hold between 1 and 6 cards: with 6 active, adding a seventh
    /// is rejected, and removing the last card is rejected too.
    /// </summary>
    private bool ToggleLobbyCorruptionSelection(CorruptionCard card, bool selected)
    {
        if (_corruptions == null || card == null)
        {
            return false;
        }

        if (_hostAuthority != null && !_hostAuthority.IsHost())
        {
            _networkSync?.RequestCorruptionSnapshot(force: true, reason: "ClientCorruptionSelectionAttempt");
            RogueLogger.Info("Ignored client-side corruption selection; host owns the lobby corruption pool.");
            return false;
        }

        var selectedIds = _corruptions.State.ActiveCorruptions.Select(active => active.Id).ToList();
        if (selected)
        {
            if (!selectedIds.Any(id => string.Equals(id, card.Id, StringComparison.OrdinalIgnoreCase)))
            {
                selectedIds.Add(card.Id);
            }
        }
        else
        {
            selectedIds.RemoveAll(id => string.Equals(id, card.Id, StringComparison.OrdinalIgnoreCase));
        }

        if (selectedIds.Count == 0)
        {
            RogueLogger.Info("Ignored corruption selection update because at least one corruption card must remain active.");
            return false;
        }

        if (selectedIds.Count > 6)
        {
            RogueLogger.Info($"Ignored corruption selection update because each run is capped at {6} corruption cards.");
            return false;
        }

        // Keeps the current seed when there is one, so changing the selection does not reseed the
        // run. Otherwise it uses the tick count.
        var seed = _corruptions.State.Seed != 0
            ? _corruptions.State.Seed
            : Environment.TickCount;
        if (!_corruptions.SetLobbySelection(
                GetCurrentExpeditionId(),
                GetCurrentDifficulty(),
                selectedIds,
                seed))
        {
            return false;
        }

        // A manual selection counts as prepared and unrevealed, so the reveal after landing still
        // happens.
        _corruptionsPreparedForCurrentLobby = true;
        _corruptionsRevealedForCurrentExpedition = false;
        _pendingNetworkCorruptionRevealUi = false;
        _networkSync?.BroadcastCorruptionSnapshot(force: true, reason: "LobbyCorruptionManualSelection");
        RogueLogger.Info($"Lobby corruption selection updated. Selected={_corruptions.State.ActiveCorruptions.Count}.");
        return true;
    }

    /// <summary>
    /// Host only. The draw count must have risen and must now be a multiple of 3. Examples: 5 to 6
    /// tries to add a corruption, 6 to 7 does nothing, and 6 to 6 does nothing.
    /// </summary>
    private void TryGrantBonusCorruptionAfterRewardDraw(int previousRewardCardsDrawn)
    {
        if (_session == null || _corruptions == null)
        {
            return;
        }

        if (_hostAuthority != null && !_hostAuthority.IsHost())
        {
            return;
        }

        var currentRewardCardsDrawn = _session.State.RewardCardsDrawn;
        if (currentRewardCardsDrawn <= previousRewardCardsDrawn || currentRewardCardsDrawn <= 0 || currentRewardCardsDrawn % RewardDrawsPerBonusCorruption != 0)
        {
            return;
        }

        if (!_corruptions.TryAddRandomRuntimeCorruption(currentRewardCardsDrawn, out var addedCorruption)
            || addedCorruption == null)
        {
            return;
        }

        _corruptionsPreparedForCurrentLobby = true;
        // Marked revealed only inside an expedition. A bonus added in the lobby still gets the
        // reveal after landing.
        if (_wasInExpedition)
        {
            _corruptionsRevealedForCurrentExpedition = true;
        }
        _networkSync?.BroadcastCorruptionSnapshot(force: true, reason: "RewardBonusCorruption");

        ShowRuntimeCorruptionAdded(new[] { addedCorruption });
    }

    /// <summary>
    /// Each message is posted to chat on its own, and the log is the fallback for any message that
    /// fails to post. The HUD shows the cards either way.
    /// </summary>
    private void ShowRuntimeCorruptionAdded(CorruptionCard[] cards)
    {
        if (cards.Length == 0)
        {
            return;
        }

        foreach (var message in BuildRuntimeCorruptionAddedMessages(cards))
        {
            if (!RogueChatBridge.TryPostHostMessage(message))
            {
                RogueLogger.Info($"[KRP Corruption Added] {message}");
            }
        }

        _hud?.ShowCorruptions(cards, 7f);
    }

    private bool TryHandleDevelopmentCardPoolSequence(float now, Player.PlayerAgent? inputPlayer)
    {
        if (!IsKrpRunActiveForLocalAuthority())
        {
            ResetDevelopmentCardPoolSequence();
            return false;
        }

        if (_cardPoolSequenceIndex > 0 && now > _cardPoolSequenceExpiresAt)
        {
            ResetDevelopmentCardPoolSequence();
        }

        // At most one step is matched per frame, because a match returns before the restart and
        // reset checks below.
        if (RogueKrpInputGuard.GetKeyDownIfAllowed(DevelopmentCardPoolSequence[_cardPoolSequenceIndex], inputPlayer, "DevelopmentCardPoolSequence"))
        {
            _cardPoolSequenceIndex++;
            _cardPoolSequenceExpiresAt = now + DevelopmentCardPoolSequenceStepTimeoutSeconds;
            if (_cardPoolSequenceIndex >= DevelopmentCardPoolSequence.Length)
            {
                ResetDevelopmentCardPoolSequence();
                return true;
            }

            return false;
        }

        if (_cardPoolSequenceIndex <= 0)
        {
            return false;
        }

        if (RogueKrpInputGuard.GetKeyDownIfAllowed(KeyCode.K, inputPlayer, "DevelopmentCardPoolSequence"))
        {
            _cardPoolSequenceIndex = 1;
            _cardPoolSequenceExpiresAt = now + DevelopmentCardPoolSequenceStepTimeoutSeconds;
            return false;
        }

        if (RogueKrpInputGuard.GetKeyDownIfAllowed(KeyCode.A, inputPlayer, "DevelopmentCardPoolSequence")
            || RogueKrpInputGuard.GetKeyDownIfAllowed(KeyCode.I, inputPlayer, "DevelopmentCardPoolSequence")
            || RogueKrpInputGuard.GetKeyDownIfAllowed(KeyCode.N, inputPlayer, "DevelopmentCardPoolSequence"))
        {
            ResetDevelopmentCardPoolSequence();
        }

        return false;
    }

    private void ResetDevelopmentCardPoolSequence()
    {
        _cardPoolSequenceIndex = 0;
        _cardPoolSequenceExpiresAt = 0f;
    }

    /// <summary>
    /// Grants the landing reward once per session. Each time it is tried, a client asks the host
    /// again until a host snapshot sets the landing flag. The host grants one choice once a ready
    /// player exists.
    /// </summary>
    private void TryGrantLandingRewardChoices()
    {
        if (!IsKrpRunActiveForLocalAuthority())
        {
            return;
        }

        if (_session == null || _hud == null || _session.State.LandingRewardChoicesGranted)
        {
            return;
        }

        if (_hostAuthority != null && !_hostAuthority.IsHost())
        {
            _networkSync?.RequestRewardProgressSnapshot(force: true, reason: "LandingRewardAwaitHost");
            return;
        }

        if (!HasReadyExpeditionPlayer())
        {
            return;
        }

        if (_session.GrantLandingRewardChoices(1))
        {
            _hud.RefreshState(_session.State);
            _networkSync?.BroadcastRewardProgressSnapshot(_session.State, reason: "LandingReward");
            RogueLogger.Info("Landing reward choice is now available. Press F7 to choose an upgrade.");
        }
    }

    /// <summary>
    /// Returns true for every recognized event, even when the grant is ignored or deferred to the
    /// host. A Count below 1 becomes 1, so Count 0 grants one choice.
    /// </summary>
    private bool TryHandleKrpWardenObjectiveEvent(WardenObjectiveEventData eventData, float currentDuration)
    {
        if (!IsGrantRewardChoicesEvent(eventData))
        {
            return false;
        }

        if (!IsKrpRunActiveForLocalAuthority())
        {
            RogueLogger.Info("[KRP Event] GrantRewardChoices ignored because KRP is disabled for this run.");
            return true;
        }

        if (_session == null)
        {
            RogueLogger.Warning("[KRP Event] GrantRewardChoices ignored because the rogue session is not ready yet.");
            return true;
        }

        if (_hostAuthority != null && !_hostAuthority.IsHost())
        {
            _networkSync?.RequestRewardProgressSnapshot(force: true, reason: "WardenObjectiveEventAwaitHost");
            RogueLogger.Info("[KRP Event] GrantRewardChoices deferred to host reward progress snapshot.");
            return true;
        }

        var count = Math.Max(1, eventData.Count);
        if (_session.GrantRewardChoices(count, "WardenObjectiveEvent"))
        {
            _hud?.RefreshState(_session.State);
            _networkSync?.BroadcastRewardProgressSnapshot(_session.State, reason: "WardenObjectiveEvent");
            RogueLogger.Info($"[KRP Event] Granted {count} reward choice(s) from WardenObjectiveEvent. CurrentDuration={currentDuration:0.##}.");
        }

        return true;
    }

    /// <summary>
    /// Recognized only when the event has this type and the key matches, ignoring case.
    /// </summary>
    private static bool IsGrantRewardChoicesEvent(WardenObjectiveEventData eventData)
    {
        if (eventData == null)
        {
            return false;
        }

        if (eventData.Type != eWardenObjectiveEventType.Donotabuse_ExplosiveGoo)
        {
            return false;
        }

        return string.Equals(eventData.AchievementKey, GrantRewardChoicesEventKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when at least one player is alive and has a damage component. Exceptions from a single
    /// player are skipped.
    /// </summary>
    private static bool HasReadyExpeditionPlayer()
    {
        if (!IsExpeditionInLevel())
        {
            return false;
        }

        foreach (var player in RogueGameplayRuntime.Players)
        {
            try
            {
                if (player != null && player.Alive && player.Damage != null)
                {
                    return true;
                }
            }
            catch
            {
            }
        }

        return false;
    }

    /// <summary>
    /// True only in the InLevel state, inside an expedition and at least 1.5 s after entering the
    /// level. If the state cannot be read, the error is logged and the result is false.
    /// </summary>
    private static bool IsExpeditionInLevel()
    {
        try
        {
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel)
            {
                return false;
            }

            if (!GameStateManager.IsInExpedition)
            {
                return false;
            }

            return Time.time - GS_InLevel.EnterTime >= 1.5f;
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Failed to read GTFO expedition state for landing reward gating.", ex);
            return false;
        }
    }

    /// <summary>
    /// On exit it captures the summary, resets without dropping corruptions and prepares the lobby.
    /// On entry it runs once to start the session and make the corruptions ready. After that, each
    /// check tries the reveal, the one-time profession loadout and any pending effect
    /// re-application, all once a player is ready.
    /// </summary>
    private void UpdateExpeditionLifecycle()
    {
        if (!IsKrpRunActiveForLocalAuthority())
        {
            UpdateDisabledLobbyUi();
            return;
        }

        if (!IsExpeditionInLevel())
        {
            if (_wasInExpedition)
            {
                RogueLogger.Info("Expedition ended or interrupted. Resetting KRP player effects; corruption will be prepared again for the next expedition.");
                // Captured before ResetState clears the session's draw count.
                CaptureLastCompletedExpeditionSummary();
                ResetState(resetCorruptions: false);
            }

            _wasInExpedition = false;
            _corruptionsRevealedForCurrentExpedition = false;
            if (IsLobbyPreparationState())
            {
                EnsureLobbyCorruptionsPrepared();
            }

            return;
        }

        // Entry is handled once, because _wasInExpedition stays true until the exit path clears
        // it.
        if (!_wasInExpedition)
        {
            _wasInExpedition = true;
            _levelRuntimeRecoveryPending = true;
            ClearLastCompletedExpeditionSummary();
            _session?.EnsureStarted();
            RogueLogger.Info($"KRP expedition runtime initialized. {_session?.State}");
            if (_corruptions != null)
            {
                EnsureExpeditionCorruptionsReady();
                _corruptions.MarkExpeditionStarted();
            }
        }

        if (!_corruptionsRevealedForCurrentExpedition && HasReadyExpeditionPlayer())
        {
            RevealCorruptionsAfterLanding();
        }

        // The loadout is prepared once per expedition, because ResetState clears the flag. Tool
        // engineers also get the free upgrade panel once.
        if (!_professionLoadoutPrepared && HasReadyExpeditionPlayer())
        {
            _professionLoadoutPrepared = true;
            RogueProfessionRuntime.PrepareExpeditionLoadout();
            OpenPendingVelmeliaWeaponChoice();
            if (RogueProfessionRuntime.LocalProfession == RogueProfessionId.ToolEngineer
                && !_toolProfessionFreePanelShown)
            {
                OpenToolProfessionFreeRewardPanel();
                _toolProfessionFreePanelShown = true;
            }
        }

        // Cleared before re-applying, so the re-application happens once per request even if a
        // step fails.
        if (_levelRuntimeRecoveryPending && HasReadyExpeditionPlayer())
        {
            _levelRuntimeRecoveryPending = false;
            SafeCleanup("pending runtime card effects after expedition player became ready", () => _session?.ReapplyRuntimeEffects());
            SafeCleanup("pending runtime corruption effects after expedition player became ready", () => _corruptions?.ReapplyRuntimeEffects());
            if (_corruptionsRevealedForCurrentExpedition)
            {
                SafeCleanup("pending blood debt drain after expedition player became ready", () => RogueGameplayRuntime.EnableBloodDebtDrain(SafeTime()));
            }
        }
    }

    /// <summary>
    /// Returns early when corruptions are already prepared and active. A client asks for the host
    /// snapshot on every call, with the log line rate-limited. The host rolls corruptions and
    /// broadcasts them, and a failed roll is simply tried again on a later call.
    /// </summary>
    private void EnsureLobbyCorruptionsPrepared()
    {
        if (!IsKrpRunActiveForLocalAuthority())
        {
            return;
        }

        if (_hostAuthority == null || _corruptions == null)
        {
            return;
        }

        if (_corruptionsPreparedForCurrentLobby && _corruptions.State.ActiveCorruptions.Count > 0)
        {
            return;
        }

        if (!_hostAuthority.IsHost())
        {
            _networkSync?.RequestCorruptionSnapshot(force: true, reason: "LobbyPreparation");
            RogueLogger.InfoRateLimited("KRP:CorruptionAwaitHostSnapshot", "Waiting for host-authoritative corruption snapshot.", 2.0f);
            return;
        }

        if (!_hostAuthority.TryRollCorruptions(_corruptions, GetCurrentExpeditionId(), GetCurrentDifficulty()))
        {
            return;
        }

        _corruptionsPreparedForCurrentLobby = true;
        _networkSync?.BroadcastCorruptionSnapshot(force: true, reason: "LobbyPrepared");
        RogueLogger.Info("Prepared corruption cards for the next expedition lobby.");
    }

    /// <summary>
    /// Tries preparation once more on entry. If corruptions are still missing, it logs and returns;
    /// the expedition goes on, and a later snapshot or roll fills them in.
    /// </summary>
    private void EnsureExpeditionCorruptionsReady()
    {
        if (!IsKrpRunActiveForLocalAuthority())
        {
            return;
        }

        if (_corruptions == null)
        {
            return;
        }

        if (!_corruptionsPreparedForCurrentLobby || _corruptions.State.ActiveCorruptions.Count == 0)
        {
            EnsureLobbyCorruptionsPrepared();
        }

        if (!_corruptionsPreparedForCurrentLobby || _corruptions.State.ActiveCorruptions.Count == 0)
        {
            RogueLogger.InfoRateLimited("KRP:CorruptionNotReadyInExpedition", "KRP corruption cards are waiting for the host snapshot before applying.", 2.0f);
        }
    }

    /// <summary>
    /// These states count as lobby preparation, from the lobby through the elevator ride.
    /// Exceptions count as not in preparation.
    /// </summary>
    private static bool IsLobbyPreparationState()
    {
        try
        {
            var state = GameStateManager.CurrentStateName;
            return state == eGameStateName.Lobby
                || state == eGameStateName.Generating
                || state == eGameStateName.ReadyToStartLevel
                || state == eGameStateName.ReadyToStopElevatorRide
                || state == eGameStateName.StopElevatorRide;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Host only. A client asks for the snapshot and waits for OnCorruptionSnapshotApplied to do
    /// the reveal. If TryReveal fails, the lifecycle tries again on its next check.
    /// </summary>
    private void RevealCorruptionsAfterLanding()
    {
        if (!IsKrpRunActiveForLocalAuthority())
        {
            return;
        }

        if (_corruptions == null || _hud == null)
        {
            return;
        }

        if (_hostAuthority != null && !_hostAuthority.IsHost())
        {
            _networkSync?.RequestCorruptionSnapshot(force: true, reason: "RevealAwaitHost");
            RogueLogger.InfoRateLimited("KRP:CorruptionRevealAwaitHost", "Waiting for host corruption reveal snapshot.", 2.0f);
            return;
        }

        if (!_corruptions.TryReveal(out var cards))
        {
            return;
        }

        _corruptionsRevealedForCurrentExpedition = true;
        _networkSync?.BroadcastCorruptionSnapshot(force: true, reason: "CorruptionRevealed");
        RogueGameplayRuntime.EnableBloodDebtDrain(Time.time);

        var postedToChat = false;
        foreach (var message in BuildCorruptionRevealMessages(cards))
        {
            if (RogueChatBridge.TryPostHostMessage(message))
            {
                postedToChat = true;
            }
            else
            {
                RogueLogger.Info($"[KRP Corruption Reveal] {message}");
            }
        }

        // The warning appears only when no message at all reached chat.
        if (!postedToChat)
        {
            RogueLogger.Warning("KRP corruption reveal was shown by HUD/log fallback because chat posting was unavailable.");
        }

        _hud.ShowCorruptions(cards, 7f);
    }

    /// <summary>
    /// Produces a header line followed by one line per card. With no cards it produces a single
    /// localized notice.
    /// </summary>
    private static string[] BuildCorruptionRevealMessages(CorruptionCard[] cards)
    {
        if (cards.Length == 0)
        {
            return new[] { $"[KRP] {RogueLocalization.Pick("No corruption cards this expedition.", "本局无腐化卡。")}" };
        }

        return new[]
        {
            $"[KRP] {RogueLocalization.Pick("Corruption cards revealed:", "本局腐化卡已揭示:")}"
        }
        .Concat(cards.Select(card => $"[KRP] {RogueLocalization.DisplayName(card)}: {RogueLocalization.DisplayDescription(card)}"))
        .ToArray();
    }

    private static string[] BuildRuntimeCorruptionAddedMessages(CorruptionCard[] cards)
    {
        return new[]
        {
            $"[KRP] {RogueLocalization.Pick("Reward draws awakened new corruption:", "抽卡引发新的腐化:")}"
        }
        .Concat(cards.Select(card => $"[KRP] {RogueLocalization.DisplayName(card)}: {RogueLocalization.DisplayDescription(card)}"))
        .ToArray();
    }

    /// <summary>
    /// Returns the current game state name as text, or a fixed fallback if the state cannot be
    /// read.
    /// </summary>
    private static string GetCurrentExpeditionId()
    {
        try
        {
            return GameStateManager.CurrentStateName.ToString();
        }
        catch
        {
            return "UnknownExpedition";
        }
    }

    /// <summary>
    /// Always returns "Normal".
    /// </summary>
    private static string GetCurrentDifficulty()
    {
        return "Normal";
    }

    /// <summary>
    /// Nonpositive health gives 0, under 10 gives 1, under 100 gives 2, up to 300 inclusive gives
    /// 5, and anything above gives 10. Example: exactly 300 gives 5, while 300.5 gives 10.
    /// </summary>
    private static int GetEnemyKillRewardCharge(float enemyMaxHealth)
    {
        if (enemyMaxHealth <= 0f)
        {
            return 0;
        }

        if (enemyMaxHealth < 10f)
        {
            return 1;
        }

        if (enemyMaxHealth < 100f)
        {
            return 2;
        }

        if (enemyMaxHealth <= 300f)
        {
            return 5;
        }

        return 10;
    }

    /// <summary>
    /// Clears asset caches and reloads skin definitions before reloading cards. The HUD then
    /// reflects the new database.
    /// </summary>
    private void ReloadCards()
    {
        KrpRuntimeCleanup.ClearAssets();
        KrpWeaponSkinRuntime.ReloadDefinitions();
        _cards?.Load();
        RogueLogger.Info($"Reloaded card database. Cards={_cards?.Cards.Count ?? 0}");
        if (_session != null)
        {
            _hud?.RefreshState(_session.State);
        }
    }

    /// <summary>
    /// Every cleanup step is isolated by SafeCleanup. Gear is restored before the session is
    /// cleared. With resetCorruptions false the corruption state stays, but the prepared and
    /// revealed flags are still cleared, so the next lobby check runs preparation again.
    /// </summary>
    private void ResetState(bool resetCorruptions = true)
    {
        SafeCleanup("corruption reveal UI", () => _hud?.ResetCorruptionReveal());
        SafeCleanup("Velmelia heavy weapon restoration", VelmeliaHeavyWeaponEffect.RestoreOriginalGear);
        SafeCleanup("Prominent Blade restoration", ProminentBladeEffect.RestoreOriginalGear);
        SafeCleanup("session state", () => _session?.ClearForExpeditionExit());
        SafeCleanup("event listener runtime state", () => _events?.ResetListenerRuntimeState());
        SafeCleanup("card modifiers", () => _modifiers?.ClearSourcePrefix("card:"));
        if (resetCorruptions)
        {
            SafeCleanup("corruption state", () => _corruptions?.Reset());
        }

        _corruptionsPreparedForCurrentLobby = false;
        _corruptionsRevealedForCurrentExpedition = false;
        _pendingNetworkCorruptionRevealUi = false;
        _lastKnownNetworkCorruptionIds.Clear();
        _professionLoadoutPrepared = false;
        _toolProfessionFreePanelShown = false;
        RogueProfessionRuntime.ResetExpeditionState();
        SafeCleanup("run runtime", KrpRuntimeCleanup.ClearRunRuntime);
        if (_session != null)
        {
            SafeCleanup("hud state", () => _hud?.RefreshState(_session.State));
        }
    }

    /// <summary>
    /// With the gate off or no session, it clears the summary instead, so a stale one is never
    /// reported.
    /// </summary>
    private void CaptureLastCompletedExpeditionSummary()
    {
        if (!IsKrpRunActiveForLocalAuthority() || _session == null)
        {
            ClearLastCompletedExpeditionSummary();
            return;
        }

        s_lastCompletedExpeditionHadKrp = true;
        s_lastCompletedExpeditionRewardCardsDrawn = Math.Max(0, _session.State.RewardCardsDrawn);
        RogueLogger.Info($"Captured KRP expedition summary. RewardCardsDrawn={s_lastCompletedExpeditionRewardCardsDrawn}.");
    }

    private static void ClearLastCompletedExpeditionSummary()
    {
        s_lastCompletedExpeditionHadKrp = false;
        s_lastCompletedExpeditionRewardCardsDrawn = 0;
    }

    /// <summary>
    /// Logs a failing step and swallows its exception, so later steps in a reset or recovery still
    /// run.
    /// </summary>
    private static void SafeCleanup(string operationName, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            RogueLogger.Error($"Cleanup step failed: {operationName}. Continuing.", ex);
        }
    }

    /// <summary>
    /// The static back-reference is set on every call, but a component is added only when none is
    /// tracked. The host GameObject is kept so EnsureRuntimeDriverAlive can tell when the driver is
    /// missing.
    /// </summary>
    private void RegisterRuntimeDriver()
    {
        if (!RuntimeDriverEnabled)
        {
            RogueRuntimeDriver.Plugin = null;
            RogueLogger.Warning("KRP diagnostic build: runtime driver disabled.");
            return;
        }

        RogueRuntimeDriver.Plugin = this;
        if (_runtimeDriver != null)
        {
            return;
        }

        _runtimeDriver = AddComponent<RogueRuntimeDriver>();
        _runtimeDriverHost = _runtimeDriver != null ? _runtimeDriver.gameObject : null;
        RogueLogger.Info("Registered RogueRuntimeDriver through BepInEx IL2CPP component host.");
    }

    /// <summary>
    /// Every type in this assembly that has a HarmonyPatch attribute is patched as its own group. A
    /// group that fails is logged and counted without stopping the others.
    /// </summary>
    private void PatchGameplayHooks()
    {
        if (!GameplayHarmonyPatchesEnabled)
        {
            RogueLogger.Warning("KRP diagnostic build: gameplay Harmony patch installation skipped.");
            return;
        }

        try
        {
            _harmony = new Harmony("velmelia.gtfo.rogueprotocol");
            var installedGroups = 0;
            var failedGroups = 0;
            foreach (var patchType in GetGameplayPatchTypes())
            {
                try
                {
                    _harmony.CreateClassProcessor(patchType).Patch();
                    installedGroups++;
                    RogueLogger.Info($"Gameplay hook patch group installed: {patchType.Name}.");
                }
                catch (Exception ex)
                {
                    failedGroups++;
                    RogueLogger.Error($"Failed to install gameplay hook patch group {patchType.FullName}. Continuing with remaining patch groups.", ex);
                }
            }

            RogueLogger.Info($"Gameplay hook patch groups installed. Success={installedGroups} Failed={failedGroups}.");
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Failed to enumerate gameplay hook patch groups. UI/debug systems will continue running.", ex);
        }
    }

    /// <summary>
    /// Creates the Harmony instance here if PatchGameplayHooks did not.
    /// </summary>
    private void ApplyCompatibilityFixes()
    {
        if (_config == null)
        {
            return;
        }

        _harmony ??= new Harmony("velmelia.gtfo.rogueprotocol");
        EnemyPopulationCapModule.Apply(_harmony);
    }

    private static Type[] GetGameplayPatchTypes()
    {
        return typeof(RogueGameplayPatches).Assembly
            .GetTypes()
            .Where(type => type.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
            .ToArray();
    }

    /// <summary>
    /// The HUD is built lazily from the runtime loop or from the map button. Once built, it is
    /// kept.
    /// </summary>
    private void EnsureUiCreated()
    {
        if (_hud != null)
        {
            return;
        }

        CreateUi();
    }

    /// <summary>
    /// Does nothing until the session and config exist. A corruption reveal deferred by
    /// OnCorruptionSnapshotApplied is shown as soon as the HUD is built.
    /// </summary>
    private void CreateUi()
    {
        if (_session == null || _config == null)
        {
            return;
        }

        _hud = new RogueHudRoot(
            _config.DebugOverlayEnabled.Value,
            _config.PersistentUiEnabled.Value,
            _ => _config.DashHotkey.Value,
            _config.ReducedMotion.Value);
        _hud.Create(IsLobbyPreparationState, _hostAuthority);
        _hud.RefreshState(_session.State);
        if (_pendingNetworkCorruptionRevealUi && _corruptions != null)
        {
            _pendingNetworkCorruptionRevealUi = false;
            _hud.ShowCorruptions(_corruptions.State.ActiveCorruptions.ToArray(), 7f);
        }
    }

    /// <summary>
    /// Uses the folder of this assembly. When the location is empty or has no folder, it falls back
    /// to the BepInEx plugin path.
    /// </summary>
    private static string GetPluginDirectory()
    {
        var assemblyLocation = typeof(RoguePlugin).Assembly.Location;
        return string.IsNullOrWhiteSpace(assemblyLocation)
            ? BepInEx.Paths.PluginPath
            : Path.GetDirectoryName(assemblyLocation) ?? BepInEx.Paths.PluginPath;
    }
}
