// Stand-in for Photon PUN (assembly PhotonUnityNetworking): one process with no real guests. An RPC to
// Others is only recorded in PhotonNetwork.Sent (what guests would receive); to All it is recorded and also
// invoked locally on the view's GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime {
    public sealed class Player {
        public int ActorNumber { get; }
        public string NickName { get; }
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
    }
    public sealed class Room {
        public string Name { get; }
        public readonly List<Player> Players = new List<Player>();
        public Room(string name) { Name = name; }
    }
}

namespace Photon.Pun {
    using Photon.Realtime;
    /// <summary>
    /// PUN's RpcTarget also has buffered and via-server targets; this stub has only these three.
    /// </summary>
    public enum RpcTarget { All, Others, MasterClient }
    public struct PhotonMessageInfo { public Player Sender; }
    public sealed class SentRpc {
        public int ViewID; public string Method; public RpcTarget Target; public object[] Parameters;
    }
    public class PhotonView : MonoBehaviour {
        public int ViewID { get; set; }
        public object[] InstantiationData { get; set; }
        public void RPC(string methodName, RpcTarget target, params object[] parameters) {
            if (!PhotonNetwork.InRoom) throw new InvalidOperationException("RPC outside a room: " + methodName);
            PhotonNetwork.Sent.Add(new SentRpc { ViewID = ViewID, Method = methodName, Target = target, Parameters = parameters });
            // MasterClient is invoked locally here just like All, even when the local player is
            // not the master client, whereas PUN delivers it to the master client only.
            if (target == RpcTarget.Others) return;
            var info = new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer };
            foreach (var behaviour in GetComponents<MonoBehaviour>()) {
                // Unlike PUN, no [PunRPC] attribute is needed here, a trailing PhotonMessageInfo
                // parameter is required, and only the first matching component runs.
                var method = behaviour.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == parameters.Length + 1 && m.GetParameters().Last().ParameterType == typeof(PhotonMessageInfo));
                if (method != null) { method.Invoke(behaviour, parameters.Concat(new object[] { info }).ToArray()); return; }
            }
            // PUN logs an error when no component has the RPC method; this stub throws.
            throw new MissingMethodException("No RPC method " + methodName + " on view " + ViewID);
        }
    }
    public static class PhotonNetwork {
        public static readonly List<SentRpc> Sent = new List<SentRpc>();
        private static int lastViewId;
        private static Player master;
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom { get { return CurrentRoom != null; } }
        public static Player LocalPlayer { get; private set; }
        public static bool IsMasterClient { get { return InRoom && master == LocalPlayer; } }
        public static Player[] PlayerList { get { return InRoom ? CurrentRoom.Players.ToArray() : new Player[0]; } }
        public static int AllocateViewID() { return ++lastViewId; }
        public static void CreateRoom(string name, string nickName) {
            CurrentRoom = new Room(name); LocalPlayer = master = new Player(1, nickName); CurrentRoom.Players.Add(LocalPlayer);
        }
        public static Player AddPlayer(string nickName) {
            var player = new Player(CurrentRoom.Players.Max(p => p.ActorNumber) + 1, nickName);
            CurrentRoom.Players.Add(player); return player;
        }
        public static void SetMasterClient(Player player) { master = player; }
        public static void LeaveRoom() { CurrentRoom = null; LocalPlayer = master = null; }
        public static void Destroy(GameObject target) {
            if (!InRoom) throw new InvalidOperationException("Network destroy outside a room.");
            UnityEngine.Object.Destroy(target);
        }
        public static void Reset() { LeaveRoom(); Sent.Clear(); lastViewId = 0; }
    }
}
