// Stand-in for the game: world managers (warden events, enemy cost, survival waves, drama and music state, sound posts).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AIGraph;
using GameData;
using UnityEngine;

/// <summary>
/// Runs warden objective events. An event whose trigger matches (or any event when ignoreTrigger is set) is
/// executed at once through WorldEventManager.
/// </summary>
public static class WardenObjectiveManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CheckAndExecuteEventsOnTrigger(WardenObjectiveEventData eventToTrigger, eWardenObjectiveEventTrigger trigger, bool ignoreTrigger, float currentDuration)
    {
        if (eventToTrigger == null)
        {
            return;
        }

        if (ignoreTrigger || eventToTrigger.Trigger == trigger)
        {
            WorldEventManager.ExecuteEvent(eventToTrigger, currentDuration);
        }
    }
}

/// <summary>
/// Executes world events. Every event that executed is kept in ExecutedEvents; the lighting events set
/// LightsOn.
/// </summary>
public static class WorldEventManager
{
    public static readonly List<WardenObjectiveEventData> ExecutedEvents = new List<WardenObjectiveEventData>();

    public static bool LightsOn { get; set; } = true;

    public static bool ExecuteEvent(WardenObjectiveEventData eData, float currentDuration)
    {
        return ExecuteEvent_Internal(eData, currentDuration);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ExecuteEvent_Internal(WardenObjectiveEventData eData, float currentDuration)
    {
        if (eData == null)
        {
            return false;
        }

        ExecutedEvents.Add(eData);
        switch (eData.Type)
        {
            case eWardenObjectiveEventType.AllLightsOff:
                LightsOn = false;
                break;
            case eWardenObjectiveEventType.AllLightsOn:
                LightsOn = true;
                break;
        }

        return true;
    }
}

/// <summary>
/// The enemy population budget. AllowedTotalCost is a plain value; Awake and LoadCostSetting set it from
/// DefaultAllowedTotalCost / CostSettings (a setting name, or a difficulty by its name).
/// </summary>
public class EnemyCostManager : MonoBehaviour
{
    public static float AllowedTotalCost { get; set; } = 25f;

    public static float DefaultAllowedTotalCost { get; set; } = 25f;

    public static readonly Dictionary<string, float> CostSettings = new Dictionary<string, float>();

    public EnemyCostManager() : base()
    {
    }

    public EnemyCostManager(System.IntPtr pointer) : base(pointer)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        AllowedTotalCost = DefaultAllowedTotalCost;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadCostSetting(string setting)
    {
        if (setting != null && CostSettings.TryGetValue(setting, out float cost))
        {
            AllowedTotalCost = cost;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadCostSetting(eDifficulty settingType)
    {
        LoadCostSetting(settingType.ToString());
    }
}

/// <summary>
/// An alarm wave. Spawn takes its settings and starts it (m_state Running); StopEvent ends it (Finished).
/// </summary>
public class SurvivalWave : MonoBehaviour
{
    public enum eSurvivalWaveState
    {
        None,
        Running,
        Finished
    }

    public eSurvivalWaveState m_state;
    public float m_spawnDelay;
    public float m_areaDistance;
    public uint m_settingsID;
    public uint m_populationDataID;
    public AIG_CourseNode m_courseNode;
    public Vector3 m_position;

    public SurvivalWave() : base()
    {
    }

    public SurvivalWave(System.IntPtr pointer) : base(pointer)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(float spawnDelay, float areaDistance, uint settingsID, uint populationDataID, Vector3 position, AIG_CourseNode courseNode)
    {
        m_spawnDelay = spawnDelay;
        m_areaDistance = areaDistance;
        m_settingsID = settingsID;
        m_populationDataID = populationDataID;
        m_position = position;
        m_courseNode = courseNode;
        StartWave();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartWave()
    {
        m_state = eSurvivalWaveState.Running;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopEvent()
    {
        m_state = eSurvivalWaveState.Finished;
    }
}

public enum DRAMA_State
{
    Exploration,
    Alarm,
    Uplink,
    KeepAlert
}

/// <summary>The level's drama state (plain data).</summary>
public static class DramaManager
{
    public static DRAMA_State CurrentStateEnum { get; set; }
}

public enum MUS_State
{
    None,
    Hibernate,
    Alarm,
    Uplink,
    Tank,
    TankFinal,
    MegaTank,
    Boss,
    BossFinal
}

/// <summary>The music state (plain data, set through State).</summary>
public static class MusicManager
{
    public static MUS_State State { get; set; }

    public static MUS_State CurrentState()
    {
        return State;
    }
}

/// <summary>Posts sound events at a position. Nothing is heard; the last 256 posts are kept in Posted (id or name).</summary>
public static class CellSound
{
    private const int MaxKept = 256;
    private static uint s_nextPlayingID;

    public static readonly List<KeyValuePair<string, Vector3>> Posted = new List<KeyValuePair<string, Vector3>>();

    public static uint Post(uint eventID, Vector3 position)
    {
        return Keep(eventID.ToString(), position);
    }

    public static uint Post(string eventName, Vector3 position)
    {
        return Keep(eventName ?? string.Empty, position);
    }

    private static uint Keep(string eventName, Vector3 position)
    {
        if (Posted.Count >= MaxKept)
        {
            Posted.RemoveAt(0);
        }

        Posted.Add(new KeyValuePair<string, Vector3>(eventName, position));
        return ++s_nextPlayingID;
    }
}

/// <summary>A sound source on an object.</summary>
public class CellSoundPlayer : Il2CppSystem.Object
{
}
