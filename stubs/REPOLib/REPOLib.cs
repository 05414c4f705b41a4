// Stand-in for REPOLib 4.2.0: the game's item list and the spawning of network prefabs. In a room the spawned
// object gets a PhotonView with a new positive ViewID and keeps its instantiation data.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace REPOLib.Modules {
    public static class Items {
        public static IReadOnlyList<Item> AllItems { get { return ItemManager.instance ? ItemManager.instance.itemList : new List<Item>(); } }
    }
    public static class NetworkPrefabs {
        public static GameObject SpawnNetworkPrefab(PrefabRef prefab, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) {
            if (prefab == null || !prefab.IsValid()) return null;
            var spawned = Object.Instantiate(prefab.Prefab, position, rotation);
            if (!PhotonNetwork.InRoom) return spawned;
            var view = spawned.GetComponent<PhotonView>() ?? spawned.AddComponent<PhotonView>();
            view.ViewID = PhotonNetwork.AllocateViewID(); view.InstantiationData = data;
            return spawned;
        }
    }
}
