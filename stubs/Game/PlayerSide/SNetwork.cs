// Stand-in for the game: the SNetwork namespace (session, players, master/client state).
namespace SNetwork
{
    public enum SNet_ChannelType
    {
        GameOrderCritical,
        GameNonCritical,
        NonCritical
    }

    /// <summary>
    /// A player in the session. Lookup is the player's network id.
    /// </summary>
    public class SNet_Player : Il2CppSystem.Object
    {
        private static ulong s_nextLookup = 1;

        public ulong Lookup;
        public bool IsBot;

        public SNet_Player() : base()
        {
            Lookup = s_nextLookup++;
        }

        public bool IsLocal
        {
            get { return SNet.LocalPlayer != null && ReferenceEquals(SNet.LocalPlayer, this); }
        }
    }

    /// <summary>
    /// The session. Plain data that the host or a test sets: the local player, the master and the lobby.
    /// IsMaster is true when the local player is the master; an offline game has both set to the same player.
    /// </summary>
    public static class SNet
    {
        public static SNet_Player LocalPlayer { get; set; }

        public static SNet_Player Master { get; set; }

        public static bool IsOnline { get; set; }

        public static bool IsInLobby { get; set; }

        public static Il2CppSystem.Collections.Generic.List<SNet_Player> LobbyPlayers { get; set; } = new Il2CppSystem.Collections.Generic.List<SNet_Player>();

        public static bool HasLocalPlayer
        {
            get { return LocalPlayer != null; }
        }

        public static bool HasMaster
        {
            get { return Master != null; }
        }

        public static bool IsMaster
        {
            get { return LocalPlayer != null && ReferenceEquals(LocalPlayer, Master); }
        }
    }
}
