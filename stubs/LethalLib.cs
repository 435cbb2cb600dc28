// Stand-in for LethalLib's item and network-prefab registration: registered items are recorded, and the
// game stand-in (StartOfRound.Awake) adds them to its item list.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class Items
    {
        public struct ItemSaveOrderData { public int itemId; public string itemName; public string assetName; }
        internal static readonly List<Item> Registered = new();
        public static void RegisterItem(Item item) { if (!Registered.Contains(item)) Registered.Add(item); }
    }

    public static class NetworkPrefabs
    {
        internal static readonly List<GameObject> Prefabs = new();
        public static GameObject CreateNetworkPrefab(string name)
        {
            var go = new GameObject(name) { isPrefab = true, hideFlags = HideFlags.HideAndDontSave };
            go.AddComponent<NetworkObject>();
            Prefabs.Add(go);
            return go;
        }
    }
}
