/*
 * Stand-in for Photon PUN: the room the start opens or joins, the host flag and the local player,
 * all set by the start.
 */
namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Photon.Realtime.Room? CurrentRoom { get; set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient { get; set; }
        public static Photon.Realtime.Player? LocalPlayer { get; set; }
    }

    public sealed class PhotonView : UnityEngine.MonoBehaviour;
}

namespace Photon.Realtime
{
    public sealed class Room
    {
        public int PlayerCount { get; set; }
    }

    public sealed class Player
    {
        public int ActorNumber { get; set; }
    }
}
