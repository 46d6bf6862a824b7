// Stand-in for the game: the player agent and its parts (locomotion, item holder, inventory, sync), the player manager and chat.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Agents;
using SNetwork;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// A player in the level. PlayerAgent.Setup gives it its parts; the values are plain data.
    /// GiveHealth/GiveAmmoRel/GiveDisinfection are the resource packs' effects on this player.
    /// </summary>
    public class PlayerAgent : Agent
    {
        public enum WarpOptions
        {
            None,
            ShowScreenEffectForLocal
        }

        public SNet_Player m_owner;
        public int m_playerSlotIndex;
        public Dam_PlayerDamageBase m_damage;
        public PlayerLocomotion m_locomotion;
        public FirstPersonItemHolder m_fpItemHolder;
        public PlayerInventoryBase m_inventory;
        public PlayerSync m_sync;
        public FPSCamera m_fpsCamera;
        public PlayerCharacterController m_playerCharacterController;
        public float moveSpeedMult = 1f;

        public PlayerAgent() : base()
        {
            m_type = AgentType.Player;
        }

        public PlayerAgent(System.IntPtr pointer) : base(pointer)
        {
            m_type = AgentType.Player;
        }

        public SNet_Player Owner
        {
            get { return m_owner; }
            set { m_owner = value; }
        }

        public int PlayerSlotIndex
        {
            get { return m_playerSlotIndex; }
            set { m_playerSlotIndex = value; }
        }

        public Dam_PlayerDamageBase Damage
        {
            get { return m_damage; }
            set { m_damage = value; }
        }

        public PlayerLocomotion Locomotion
        {
            get { return m_locomotion; }
            set { m_locomotion = value; }
        }

        public FirstPersonItemHolder FPItemHolder
        {
            get { return m_fpItemHolder; }
            set { m_fpItemHolder = value; }
        }

        public PlayerInventoryBase Inventory
        {
            get { return m_inventory; }
            set { m_inventory = value; }
        }

        public PlayerSync Sync
        {
            get { return m_sync; }
            set { m_sync = value; }
        }

        public FPSCamera FPSCamera
        {
            get { return m_fpsCamera; }
            set { m_fpsCamera = value; }
        }

        public PlayerCharacterController PlayerCharacterController
        {
            get { return m_playerCharacterController; }
            set { m_playerCharacterController = value; }
        }

        /// <summary>True while the locomotion is in the Downed state.</summary>
        public bool IsDowned
        {
            get { return m_locomotion != null && m_locomotion.m_currentStateEnum == PlayerLocomotion.PLOC_State.Downed; }
        }

        /// <summary>True while the player holds an interaction (set by whoever starts it).</summary>
        public bool IsInteracting { get; set; }

        /// <summary>The noise the player makes now, from the locomotion state.</summary>
        public NoiseType Noise
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (m_locomotion == null)
                {
                    return NoiseType.Small;
                }

                switch (m_locomotion.m_currentStateEnum)
                {
                    case PlayerLocomotion.PLOC_State.Run:
                        return NoiseType.Run;
                    case PlayerLocomotion.PLOC_State.Crouch:
                        return NoiseType.Crouch;
                    default:
                        return NoiseType.Small;
                }
            }
        }

        public override Vector3 EyePosition
        {
            get { return m_fpsCamera != null ? m_fpsCamera.Position : base.EyePosition; }
        }

        /// <summary>
        /// Gives the player its parts on its game object: damage (Dam_PlayerDamageLocal for the local player),
        /// locomotion, item holder, inventory, sync, character controller and, for the local player, the camera;
        /// a backpack for its owner. Puts the player in PlayerManager.PlayerAgentsInLevel; the local player also
        /// becomes PlayerManager's local player and PlayerBackpackManager.LocalBackpack.
        /// </summary>
        public void Setup(SNet_Player owner, int playerSlotIndex)
        {
            m_owner = owner;
            m_playerSlotIndex = playerSlotIndex;
            bool isLocal = owner != null && owner.IsLocal;
            GameObject go = gameObject;

            m_damage = isLocal ? go.AddComponent<Dam_PlayerDamageLocal>() : go.AddComponent<Dam_PlayerDamageBase>();
            m_damage.Owner = this;
            m_locomotion = go.AddComponent<PlayerLocomotion>();
            m_locomotion.Setup(this);
            m_fpItemHolder = go.AddComponent<FirstPersonItemHolder>();
            m_fpItemHolder.m_owner = this;
            m_inventory = go.AddComponent<PlayerInventoryBase>();
            m_inventory.Owner = this;
            m_sync = go.AddComponent<PlayerSync>();
            m_sync.m_agent = this;
            m_playerCharacterController = go.AddComponent<PlayerCharacterController>();
            if (isLocal)
            {
                GameObject cameraGo = new GameObject("FPSCamera");
                cameraGo.transform.SetParent(transform, false);
                cameraGo.transform.localPosition = Vector3.up * m_eyeHeight;
                m_fpsCamera = cameraGo.AddComponent<FPSCamera>();
                m_fpsCamera.m_owner = this;
                m_fpsCamera.m_camera = cameraGo.AddComponent<Camera>();
            }

            PlayerBackpack backpack = PlayerBackpackManager.GetBackpack(owner);
            if (backpack == null && owner != null)
            {
                backpack = new PlayerBackpack(owner);
                PlayerBackpackManager.Backpacks.Add(backpack);
            }

            if (backpack != null)
            {
                backpack.m_agent = this;
            }

            if (!PlayerManager.PlayerAgentsInLevel.Contains(this))
            {
                PlayerManager.PlayerAgentsInLevel.Add(this);
            }

            if (isLocal)
            {
                PlayerManager.LocalPlayerAgent = this;
                PlayerBackpackManager.LocalBackpack = backpack;
                if (PlayerBackpackManager.Current != null)
                {
                    PlayerBackpackManager.Current.m_localPlayer = this;
                }
            }
        }

        /// <summary>Heals by amountRel of the maximum health through the damage component's add-health packet.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveHealth(PlayerAgent giverAgent, float amountRel)
        {
            if (m_damage == null)
            {
                return;
            }

            var data = new pAddHealthData { source = giverAgent };
            data.health.Set(amountRel * m_damage.HealthMax, PlayerDamagePackets.MaxValue);
            m_damage.ReceiveAddHealth(data);
        }

        /// <summary>Adds to each ammo pack the given part of its maximum.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveAmmoRel(PlayerAgent giverAgent, float ammoStandardRel, float ammoSpecialRel, float ammoClassRel)
        {
            PlayerAmmoStorage storage = PlayerBackpackManager.GetBackpack(m_owner)?.AmmoStorage;
            if (storage == null)
            {
                return;
            }

            storage.AddAmmoRel(AmmoType.Standard, ammoStandardRel);
            storage.AddAmmoRel(AmmoType.Special, ammoSpecialRel);
            storage.AddAmmoRel(AmmoType.Class, ammoClassRel);
            storage.NeedsSync = true;
        }

        /// <summary>Lowers the infection by amountRel.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveDisinfection(PlayerAgent giverAgent, float amountRel)
        {
            if (m_damage != null)
            {
                m_damage.Infection = m_damage.Infection - amountRel;
            }
        }

        /// <summary>Moves the player to the position and dimension, looking along lookDir.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestWarpToSync(eDimensionIndex dimensionIndex, Vector3 position, Vector3 lookDir, WarpOptions options)
        {
            m_dimensionIndex = dimensionIndex;
            transform.position = position;
            lookDir.y = 0f;
            if (lookDir.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(lookDir.normalized);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
        }
    }

    /// <summary>The players: the local one and those in the level. Plain data the host or a test sets.</summary>
    public static class PlayerManager
    {
        public static PlayerAgent LocalPlayerAgent { get; set; }

        public static Il2CppSystem.Collections.Generic.List<PlayerAgent> PlayerAgentsInLevel { get; set; } = new Il2CppSystem.Collections.Generic.List<PlayerAgent>();

        public static bool TryGetLocalPlayerAgent(out PlayerAgent localPlayerAgent)
        {
            localPlayerAgent = LocalPlayerAgent;
            if (localPlayerAgent == null)
            {
                localPlayerAgent = null;
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// The player's movement state machine. ChangeState exits the current state and enters the new one;
    /// Update and FixedUpdate pass on to the current state.
    /// </summary>
    public class PlayerLocomotion : MonoBehaviour
    {
        public enum PLOC_State
        {
            Stand,
            Crouch,
            Run,
            Downed
        }

        public PlayerAgent m_owner;
        public PLOC_State m_currentStateEnum;
        public PLOC_Base m_currentState;
        public PLOC_Base[] m_states;
        public bool m_isRunning;

        public PlayerLocomotion() : base()
        {
        }

        public PlayerLocomotion(System.IntPtr pointer) : base(pointer)
        {
        }

        public bool IsRunning
        {
            get { return m_isRunning; }
            set { m_isRunning = value; }
        }

        public bool IsOnLadder { get; set; }

        public PLOC_Base CurrentState
        {
            get { return m_currentState; }
        }

        public void Setup(PlayerAgent owner)
        {
            m_owner = owner;
            m_states = new PLOC_Base[]
            {
                new PLOC_Stand(owner),
                new PLOC_Crouch(owner),
                new PLOC_Run(owner),
                new PLOC_Base(owner)
            };
            m_currentStateEnum = PLOC_State.Stand;
            m_currentState = m_states[(int)PLOC_State.Stand];
            m_currentState.Enter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeState(PLOC_State state, bool wasWarpedIntoState = false)
        {
            if (m_currentState != null)
            {
                m_currentState.Exit();
            }

            m_currentStateEnum = state;
            m_currentState = m_states != null && (int)state < m_states.Length ? m_states[(int)state] : null;
            m_isRunning = state == PLOC_State.Run;
            if (m_currentState != null)
            {
                m_currentState.Enter();
            }

            if (m_owner != null && m_owner.FPItemHolder != null)
            {
                m_owner.FPItemHolder.OnLocomotionStateChanged(state);
            }
        }

        public void Update()
        {
            if (m_currentState != null)
            {
                m_currentState.Update();
            }
        }

        public void FixedUpdate()
        {
            if (m_currentState != null)
            {
                m_currentState.FixedUpdate();
            }
        }
    }

    /// <summary>A locomotion state. Moving the player is the host's; the states keep their values.</summary>
    public class PLOC_Base : Il2CppSystem.Object
    {
        public PlayerAgent m_owner;

        public PLOC_Base(PlayerAgent owner) : base()
        {
            m_owner = owner;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Enter()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Exit()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Update()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void FixedUpdate()
        {
        }
    }

    public class PLOC_Stand : PLOC_Base
    {
        public PLOC_Stand(PlayerAgent owner) : base(owner)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update()
        {
        }
    }

    public class PLOC_Crouch : PLOC_Base
    {
        public PLOC_Crouch(PlayerAgent owner) : base(owner)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Enter()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Exit()
        {
        }
    }

    /// <summary>Running: each fixed step moves the player forward at the player data's run speed times m_speedScale.</summary>
    public class PLOC_Run : PLOC_Base
    {
        public float m_speedScale = 1f;

        public PLOC_Run(PlayerAgent owner) : base(owner)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            if (m_owner == null)
            {
                return;
            }

            GameData.PlayerDataBlock data = GameData.GameDataBlockBase<GameData.PlayerDataBlock>.GetBlock(1u);
            float speed = (data != null ? data.runMoveSpeed : 4f) * m_speedScale;
            m_owner.Position += m_owner.transform.forward * (speed * Time.deltaTime);
        }
    }

    /// <summary>
    /// The first-person item holder: the wielded item and the aim/run/item triggers the animation reads.
    /// </summary>
    public class FirstPersonItemHolder : MonoBehaviour
    {
        public PlayerAgent m_owner;
        public bool IsRunning;
        public bool IsFalling;
        public bool IsCrouching;
        public bool ItemAimTrigger;
        public bool ForceAimTrigger;
        public bool ExtItemAimAllowed = true;
        public bool AllowRotToAimPos = true;
        public bool ItemDownTrigger;
        public bool ItemHiddenTrigger;
        public bool ForceItemHidden;
        public float m_aimWeight;
        public float m_rotToAimWeight;

        public FirstPersonItemHolder() : base()
        {
        }

        public FirstPersonItemHolder(System.IntPtr pointer) : base(pointer)
        {
        }

        public ItemEquippable WieldedItem { get; set; }

        public float RotToAimWeight
        {
            get { return m_rotToAimWeight; }
            set { m_rotToAimWeight = value; }
        }

        /// <summary>The aim weight follows the aim triggers.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            UpdateAimInput();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateAimInput()
        {
            bool aiming = (ItemAimTrigger || ForceAimTrigger) && ExtItemAimAllowed && !IsRunning;
            m_aimWeight = aiming ? 1f : 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRunStart()
        {
            IsRunning = true;
            ItemAimTrigger = false;
        }

        public void OnLocomotionStateChanged(PlayerLocomotion.PLOC_State state)
        {
            IsCrouching = state == PlayerLocomotion.PLOC_State.Crouch;
            if (state == PlayerLocomotion.PLOC_State.Run)
            {
                OnRunStart();
            }
            else
            {
                IsRunning = false;
            }
        }
    }

    /// <summary>The player's inventory: which backpack slot is wielded, and reloading the wielded item.</summary>
    public class PlayerInventoryBase : MonoBehaviour
    {
        public PlayerAgent m_owner;

        public PlayerInventoryBase() : base()
        {
        }

        public PlayerInventoryBase(System.IntPtr pointer) : base(pointer)
        {
        }

        public PlayerAgent Owner
        {
            get { return m_owner; }
            set { m_owner = value; }
        }

        public InventorySlot WieldedSlot { get; set; }

        public ItemEquippable WieldedItem
        {
            get { return m_owner != null && m_owner.FPItemHolder != null ? m_owner.FPItemHolder.WieldedItem : null; }
        }

        /// <summary>True when the wielded item can reload: not reloading, clip not full and bullets in the pack.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanReloadCurrent()
        {
            ItemEquippable item = WieldedItem;
            return item != null && item.CanReload();
        }

        /// <summary>Starts reloading the wielded item when it can.</summary>
        public void DoReload()
        {
            if (CanReloadCurrent())
            {
                WieldedItem.TryTriggerReloadAnimationSequence();
            }
        }
    }

    /// <summary>The player's sync: wielding a backpack slot.</summary>
    public class PlayerSync : MonoBehaviour
    {
        public PlayerAgent m_agent;

        public PlayerSync() : base()
        {
        }

        public PlayerSync(System.IntPtr pointer) : base(pointer)
        {
        }

        /// <summary>Wields the item in the player's backpack slot: the old item is unwielded, the new one wielded.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WantsToWieldSlot(InventorySlot slot, bool broadcastOnly = false)
        {
            if (m_agent == null)
            {
                return;
            }

            PlayerBackpack backpack = PlayerBackpackManager.GetBackpack(m_agent.Owner);
            ItemEquippable item = null;
            if (backpack != null && backpack.TryGetBackpackItem(slot, out BackpackItem backpackItem) && backpackItem != null && backpackItem.Instance != null)
            {
                item = backpackItem.Instance.TryCast<ItemEquippable>();
            }

            if (item == null)
            {
                return;
            }

            FirstPersonItemHolder holder = m_agent.FPItemHolder;
            ItemEquippable previous = holder != null ? holder.WieldedItem : null;
            if (previous != null && previous != item)
            {
                previous.OnUnWield();
            }

            if (m_agent.Inventory != null)
            {
                m_agent.Inventory.WieldedSlot = slot;
            }

            if (holder != null)
            {
                holder.WieldedItem = item;
            }

            item.Owner = m_agent;
            item.OnWield();
        }
    }

    /// <summary>Chat. Every message posted is kept in Messages, in order.</summary>
    public static class PlayerChatManager
    {
        public static bool InChatMode { get; set; }

        public static List<string> Messages { get; } = new List<string>();

        /// <summary>The local player's chat message, sent to everyone (and shown locally).</summary>
        public static void WantToSentTextMessage(PlayerAgent fromPlayer, string message)
        {
            Messages.Add(message);
        }

        /// <summary>A message shown only in the local chat.</summary>
        public static void PostChatMessageLocaly(SNet_Player fromPlayer, string message)
        {
            Messages.Add(message);
        }
    }
}
