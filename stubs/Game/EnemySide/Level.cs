// Stand-in for the game: level pieces (LevelGeneration doors and terminals, ChainedPuzzles bioscans, CullingSystem buckets and portals).
using System.Runtime.CompilerServices;
using Player;
using UnityEngine;

namespace LevelGeneration
{
    public enum eDoorStatus
    {
        None,
        Closed,
        Unlocked,
        Opening,
        Open,
        Destroyed
    }

    public enum eLG_DoorType
    {
        Weak,
        Security,
        Security_Door,
        Apex,
        Apex_Conditional,
        Bulkhead_DoorPair
    }

    /// <summary>A door's state: its type, its last status and whether it is a checkpoint door. Plain data.</summary>
    public class iLG_Door_Core : Il2CppSystem.Object
    {
        public eDoorStatus m_lastStatus = eDoorStatus.Closed;
        public eLG_DoorType m_doorType;
        public bool m_isCheckpointDoor;

        public iLG_Door_Core() : base()
        {
        }

        public iLG_Door_Core(System.IntPtr pointer) : base(pointer)
        {
        }

        public eDoorStatus LastStatus
        {
            get { return m_lastStatus; }
            set { m_lastStatus = value; }
        }

        public eLG_DoorType DoorType
        {
            get { return m_doorType; }
            set { m_doorType = value; }
        }

        public bool IsCheckpointDoor
        {
            get { return m_isCheckpointDoor; }
            set { m_isCheckpointDoor = value; }
        }
    }

    public class LG_Gate : Il2CppSystem.Object
    {
    }

    public class LG_DoorBladeCuller : Il2CppSystem.Object
    {
    }

    /// <summary>
    /// A weak door's breakable part: Setup gives it its health, incoming damage lowers it and at 0 the door
    /// is destroyed.
    /// </summary>
    public class LG_WeakDoor_Destruction : MonoBehaviour
    {
        public iLG_Door_Core m_core;
        public CellSoundPlayer m_sound;
        public LG_DoorBladeCuller m_culler;
        public LG_Gate m_gate;
        public float m_health;

        public LG_WeakDoor_Destruction() : base()
        {
        }

        public LG_WeakDoor_Destruction(System.IntPtr pointer) : base(pointer)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(iLG_Door_Core core, CellSoundPlayer sound, float health, LG_DoorBladeCuller culler, LG_Gate gate)
        {
            m_core = core;
            m_sound = sound;
            m_health = health;
            m_culler = culler;
            m_gate = gate;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleIncomingDamage(float damage)
        {
            if (m_health <= 0f || damage <= 0f)
            {
                return;
            }

            m_health = Mathf.Max(0f, m_health - damage);
            if (m_health <= 0f && m_core != null)
            {
                m_core.LastStatus = eDoorStatus.Destroyed;
            }
        }
    }

    /// <summary>
    /// A terminal's screen: UpdateTerminalScreen shows a text line by line (m_drawLineTimer counts the
    /// drawing down each frame); a waiting loop counts m_waitingLoopTimer down.
    /// </summary>
    public class LG_ComputerTerminalCommandInterpreter : MonoBehaviour
    {
        public string m_screenText = string.Empty;
        public float m_drawLineDelay = 0.05f;
        public float m_drawLineTimer;
        public bool m_isInWaitingLoop;
        public float m_waitingLoopTimer;

        public LG_ComputerTerminalCommandInterpreter() : base()
        {
        }

        public LG_ComputerTerminalCommandInterpreter(System.IntPtr pointer) : base(pointer)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateTerminalScreen(string text, bool instant)
        {
            m_screenText = text ?? string.Empty;
            m_drawLineTimer = instant ? 0f : m_drawLineDelay * Mathf.Max(1, m_screenText.Split('\n').Length);
        }

        private void Update()
        {
            m_drawLineTimer = Mathf.Max(0f, m_drawLineTimer - Time.deltaTime);
            if (m_isInWaitingLoop)
            {
                m_waitingLoopTimer = Mathf.Max(0f, m_waitingLoopTimer - Time.deltaTime);
                if (m_waitingLoopTimer <= 0f)
                {
                    m_isInWaitingLoop = false;
                }
            }
        }
    }
}

namespace ChainedPuzzles
{
    /// <summary>A bioscan: each frame the alive players within m_radius of it are the players on the scan.</summary>
    public class CP_Bioscan_Core : MonoBehaviour
    {
        public float m_radius = 3f;
        public Il2CppSystem.Collections.Generic.List<PlayerAgent> m_playersOnScan = new Il2CppSystem.Collections.Generic.List<PlayerAgent>();

        public CP_Bioscan_Core() : base()
        {
        }

        public CP_Bioscan_Core(System.IntPtr pointer) : base(pointer)
        {
        }

        private void Awake()
        {
            m_playersOnScan = new Il2CppSystem.Collections.Generic.List<PlayerAgent>();
        }

        public Il2CppSystem.Collections.Generic.List<PlayerAgent> PlayersOnScan
        {
            get { return m_playersOnScan; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            m_playersOnScan.Clear();
            foreach (PlayerAgent player in PlayerManager.PlayerAgentsInLevel)
            {
                if (player != null && player.Alive && Vector3.Distance(player.Position, transform.position) <= m_radius)
                {
                    m_playersOnScan.Add(player);
                }
            }
        }
    }
}

namespace CullingSystem
{
    /// <summary>The renderers of a moving object (an enemy) and their bounds.</summary>
    public class C_MovingCuller_Cullbucket : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<Renderer> Renderers = new Il2CppSystem.Collections.Generic.List<Renderer>();
        public Bounds Bounds;
    }

    /// <summary>The opening between two course nodes.</summary>
    public class C_Portal : Il2CppSystem.Object
    {
        public Bounds m_portalBounds;
    }
}
