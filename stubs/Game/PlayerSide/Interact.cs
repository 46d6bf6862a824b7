// Stand-in for the game: interactions (the base, timed ones, picking up an item, reviving a downed player).
using System;
using System.Runtime.CompilerServices;
using Agents;
using Player;
using UnityEngine;

/// <summary>Something a player can interact with; blocked or inactive ones can't be used.</summary>
public class Interact_Base : MonoBehaviour
{
    public bool m_isBlocked;
    public bool m_isActive = true;

    public Interact_Base() : base()
    {
    }

    public Interact_Base(IntPtr pointer) : base(pointer)
    {
    }

    public void SetBlocked(bool state)
    {
        m_isBlocked = state;
    }

    public void SetActive(bool active)
    {
        m_isActive = active;
    }
}

/// <summary>An interaction held for a time.</summary>
public class Interact_Timed : Interact_Base
{
    public Interact_Timed() : base()
    {
    }

    public Interact_Timed(IntPtr pointer) : base(pointer)
    {
    }

    /// <summary>True when the interaction is active, not blocked and the player is alive.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlayerCanInteract(PlayerAgent source)
    {
        return m_isActive && !m_isBlocked && enabled && source != null && source.Alive;
    }
}

/// <summary>Picking an item up from the world.</summary>
public class Interact_Pickup_PickupItem : Interact_Timed
{
    public Interact_Pickup_PickupItem() : base()
    {
    }

    public Interact_Pickup_PickupItem(IntPtr pointer) : base(pointer)
    {
    }
}

/// <summary>Reviving a downed player (m_interactTargetAgent) by another.</summary>
public class Interact_Revive : Interact_Timed
{
    public PlayerAgent m_interactTargetAgent;

    public Interact_Revive() : base()
    {
    }

    public Interact_Revive(IntPtr pointer) : base(pointer)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(PlayerAgent owner)
    {
        m_interactTargetAgent = owner;
    }

    /// <summary>How fast the reviver revives (1 is normal speed).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float ApplySpeedModifier(PlayerAgent sourceAgent)
    {
        return 1f;
    }

    /// <summary>The revive is done: the target comes back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerInteractionAction(PlayerAgent source)
    {
        if (m_interactTargetAgent != null)
        {
            AgentReplicatedActions.PlayerReviveAction(m_interactTargetAgent, source, m_interactTargetAgent.Position);
        }
    }
}
