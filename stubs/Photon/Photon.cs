// Stand-in for Photon (Photon.Pun, Photon.Realtime) on one machine: offline by default; a room
// can be joined as its host or as a client. An RPC runs the named method on the view's object.
// Not Photon's code, and no network.
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public string NickName { get; set; }
    }

    public class Room { }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    public static class PhotonNetwork
    {
        public static bool OfflineMode { get; set; } = true;
        public static Photon.Realtime.Room CurrentRoom { get; private set; }
        public static bool IsMasterClient { get; set; } = true;
        public static Photon.Realtime.Player LocalPlayer { get; } = new Photon.Realtime.Player { NickName = "" };

        // The host's part joins a room as its host or as a client, or leaves it.
        public static void JoinRoom(bool asHost)
        {
            OfflineMode = false;
            CurrentRoom = new Photon.Realtime.Room();
            IsMasterClient = asHost;
        }

        public static void LeaveRoom()
        {
            OfflineMode = true;
            CurrentRoom = null;
            IsMasterClient = true;
        }

        public static void Destroy(PhotonView targetView) => Object.Destroy(targetView.gameObject);
    }

    public class PhotonView : MonoBehaviour
    {
        public Photon.Realtime.Player Owner { get; set; }
        public bool IsMine => Owner == PhotonNetwork.LocalPlayer;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (var c in GetComponents<Component>().ToList())
            {
                var m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                m?.Invoke(c, parameters);
            }
        }
    }
}
