// Stand-in for the game: the game state (lobby, level), the game clock, physics layer masks and their enums.
using UnityEngine;

public enum eGameStateName
{
    NoLobby,
    Lobby,
    Generating,
    ReadyToStopElevatorRide,
    StopElevatorRide,
    ReadyToStartLevel,
    InLevel
}

public enum eDifficulty
{
}

public enum eDimensionIndex
{
}

/// <summary>
/// The game's state. Setting CurrentStateName moves the game there: from Generating to InLevel it is in an
/// expedition, and entering InLevel stamps GS_InLevel.EnterTime.
/// </summary>
public static class GameStateManager
{
    private static eGameStateName s_currentStateName = eGameStateName.NoLobby;

    public static eGameStateName CurrentStateName
    {
        get { return s_currentStateName; }
        set
        {
            if (value == eGameStateName.InLevel && s_currentStateName != eGameStateName.InLevel)
            {
                GS_InLevel.EnterTime = Time.time;
            }

            s_currentStateName = value;
        }
    }

    public static bool IsInExpedition
    {
        get { return s_currentStateName >= eGameStateName.Generating; }
    }
}

/// <summary>The in-level state: when it was entered.</summary>
public static class GS_InLevel
{
    public static float EnterTime { get; set; }
}

/// <summary>The game clock (the game time in seconds).</summary>
public static class Clock
{
    public static float Time
    {
        get { return UnityEngine.Time.time; }
    }
}

/// <summary>The physics layer masks the game casts with.</summary>
public static class LayerManager
{
    public static int MASK_WORLD = 1 << 0;
    /// <summary>A shot stops on the world and on enemies' limbs.</summary>
    public static int MASK_BULLETWEAPON_RAY = LayerMask.GetMask("Default", "EnemyDamagable");
    public static int MASK_ENEMY_DAMAGABLE = LayerMask.GetMask("EnemyDamagable");
    public static int MASK_EXPLOSION_TARGETS = 1 << 3;
    public static int MASK_EXPLOSION_BLOCKERS = 1 << 4;
    public static int MASK_TRIPMINE_CAMERARAY = 1 << 5;
    public static int MASK_TRIPMINE_PLACEMENT_BLOCKERS = 1 << 6;
    public static int MASK_STICKY_MINE_TARGETS = 1 << 7;
}
