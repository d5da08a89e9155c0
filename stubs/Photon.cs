// Stand-in for Photon PUN 2 and Photon Realtime. There is no server here: the players and the room
// are set by the host, and SetCustomProperties merges into the player's own properties. Not Photon's code.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    public class Player
    {
        public readonly bool IsLocal;
        public ExitGames.Client.Photon.Hashtable CustomProperties { get; } = new ExitGames.Client.Photon.Hashtable();
        public Player(bool isLocal) { IsLocal = isLocal; }

        public bool SetCustomProperties(ExitGames.Client.Photon.Hashtable props)
        {
            foreach (var kv in props) CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }

    public class Room { }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Photon.Realtime.Player LocalPlayer { get; set; }
        public static Photon.Realtime.Room CurrentRoom { get; set; }
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public Photon.Realtime.Player Owner;
        public bool IsMine => Owner != null && Owner.IsLocal;
    }
}
