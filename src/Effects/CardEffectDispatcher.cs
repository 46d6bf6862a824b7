/*
 * Maps card effect type names to handler objects and runs the matching handler when a card effect
 * is applied. RegisterDefaults fills the table with the built-in handlers. Register also hands any
 * handler that is an event listener to the shared event dispatcher, so one object can both arm a
 * rule and react to later gameplay events. The modifier registry given to the constructor is
 * passed on only to StressResponseEffect.
 */
using System;
using System.Collections.Generic;
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Events;
using QualeTra.Modifiers;

namespace QualeTra.Effects;

public sealed class CardEffectDispatcher {
    /// <summary>
    /// Lookups ignore case, so a card naming "bullettax" reaches the handler whose Type is
    /// "BulletTax".
    /// </summary>
    private readonly Dictionary<string, IRogueEffect> _effects = new(StringComparer.OrdinalIgnoreCase);
    private readonly RogueEventDispatcher _events;
    private readonly RogueModifierRegistry _modifiers;

    public CardEffectDispatcher(RogueEventDispatcher events, RogueModifierRegistry modifiers) {
        _events = events;
        _modifiers = modifiers;
    }

    /// <summary>
    /// The first five type names are served by LogOnlyEffect instances built with that name; every
    /// other entry is a dedicated handler class. StressResponseEffect receives the modifier
    /// registry stored by the constructor.
    /// </summary>
    public void RegisterDefaults() {
        Register(new LogOnlyEffect("LogOnly"));
        Register(new LogOnlyEffect("AddCardToState"));
        Register(new LogOnlyEffect("ModifyMoveSpeed"));
        Register(new LogOnlyEffect("RestoreHealth"));
        Register(new LogOnlyEffect("AddCurrency"));
        Register(new MutualSupplyEffect());
        Register(new CoordinatedHeavyStrikeEffect());
        Register(new StressResponseEffect(_modifiers));
        Register(new ChamberEffect());
        Register(new SoulSiphonStrikeEffect());
        Register(new BulletTaxEffect());
        Register(new ColdBladeRhythmEffect());
        Register(new StableFormationEffect());
        Register(new DefenseCalibrationEffect());
        Register(new SettlementProtocolEffect());
        Register(new RapidHardeningEffect());
        Register(new DoorSealExpertEffect());
        Register(new FoamChargeEffect());
        Register(new TrackingCalibrationEffect());
        Register(new FieldMedicEffect());
        Register(new DeusExMachinaEffect());
        Register(new BackstabProtocolEffect());
        Register(new PrecisionRecycleEffect());
        Register(new DataBackflowEffect());
        Register(new CrossfireEffect());
        Register(new BufferPaddingEffect());
        Register(new NeuralOverclockEffect());
        Register(new ChronicTherapyEffect());
        Register(new DeathSentenceEffect());
        Register(new InfraredCoreEffect());
        Register(new EfficientTrackingEffect());
        Register(new UltimateBioScannerEffect());
        Register(new DesperateSentryEffect());
        Register(new CoordinatedCoverageEffect());
        Register(new SentryOverloadEffect());
        Register(new ExcessiveChargeEffect());
        Register(new UltimateSentryEffect());
        Register(new NanoProtectionEffect());
        Register(new FoamReadinessEffect());
        Register(new UltimateFoamLauncherEffect());
        Register(new MinePrecisionTuningEffect());
        Register(new MineDangerDoseEffect());
        Register(new ExplosiveChargeEffect());
        Register(new MineMultiTroubleEffect());
        Register(new UltimateMineDeployerEffect());
        Register(new EngineeringMiracleEffect());
        Register(new BoneChillMarkEffect());
        Register(new EmergencyEvasionEffect());
        Register(new SkilledHandsEffect());
        Register(new MobileFireEffect());
        Register(new MoltenChamberEffect());
        Register(new HyperplasiaReactionEffect());
        Register(new PenetrationProtocolEffect());
        Register(new EtherealizationEffect());
        Register(new SilentProtocolEffect());
        Register(new DashEffect());
        Register(new TempHealthPulseEffect());
        Register(new FireCoverageEffect());
        Register(new EscapePlanEffect());
        Register(new SoulfireEffect());
        Register(new OrbitalLaserEffect());
        Register(new PunishmentEffect());
        Register(new DecoyProtocolEffect());
        Register(new FocusStanceEffect());
        Register(new ForbiddenAgitationEffect());
        Register(new BlindJusticeEffect());
        Register(new VelmeliaHeavyWeaponEffect());
        Register(new ProminentBladeEffect());
        Register(new ChargeEffect());
        Register(new SpriteHealingEffect());
        Register(new CatalyticReactionEffect());
        Register(new ChainLightningEffect());
        Register(new PurifyingFlameEffect());
        Register(new LastLightEffect());
        Register(new RussianEquipmentEffect());
        Register(new BrutishEffect());
        Register(new SilentInfiltrationEffect());
        Register(new DeepRootedEffect());
        Register(new EyeOfTheSeraphEffect());
        Register(new VipEffect());
        Register(new CooperativeSurgeEffect());
        Register(new DimensionalAnchorEffect());
        Register(new SiphonBlackHoleEffect());
    }

    /// <summary>
    /// The last registration for a Type wins in the table. RogueEventDispatcher keys listeners by
    /// class, though, so a second instance of a class that is already registered replaces the table
    /// entry but receives no events; the first instance keeps receiving them.
    /// </summary>
    public void Register(IRogueEffect effect) {
        _effects[effect.Type] = effect;
        if (effect is IRogueEventListener listener)
            _events.Register(listener);
    }

    /// <summary>
    /// An unknown effect type is logged as a warning with the card's persistent id and display name
    /// and then ignored. A misspelled type in card data therefore does nothing instead of throwing.
    /// </summary>
    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        if (!_effects.TryGetValue(effect.Type, out var handler)) {
            RogueLogger.Warning($"No card effect handler registered for '{effect.Type}' on card {sourceCard.PersistentID}:{Localization.RogueLocalization.DisplayName(sourceCard)}.");
            return;
        }

        handler.Apply(effect, sourceCard, state);
    }
}
