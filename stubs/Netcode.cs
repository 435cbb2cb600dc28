// Stand-in for Unity.Netcode and Unity.Collections: one process where the host is server and local
// client. Rpc methods simply run; NetworkVariable/NetworkList keep values and raise their change events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Collections
{
    public struct FixedString4096Bytes : IEquatable<FixedString4096Bytes>
    {
        private readonly string _value;
        /// <summary>
        /// Truncation here counts UTF-16 characters, while the real type's 4093 capacity is in
        /// UTF-8 bytes, so long non-ASCII text fits here that would not fit there.
        /// </summary>
        public FixedString4096Bytes(string s) { _value = s.Length > 4093 ? s.Substring(0, 4093) : s; }
        public override string ToString() => _value ?? "";
        public bool Equals(FixedString4096Bytes o) => ToString() == o.ToString();
        public override bool Equals(object o) => o is FixedString4096Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
    }
}

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public abstract class NetworkVariableBase { internal abstract void CopyFrom(NetworkVariableBase other); }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        private T _value;
        /// <summary>
        /// The read and write permissions are ignored in this stub, so any caller may set Value,
        /// whereas the real NetworkVariable rejects writes its write permission does not allow.
        /// </summary>
        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) { _value = value; }
        public T Value
        {
            get => _value;
            set { if (EqualityComparer<T>.Default.Equals(_value, value)) return; T old = _value; _value = value; OnValueChanged?.Invoke(old, value); }
        }
        internal override void CopyFrom(NetworkVariableBase other) => _value = ((NetworkVariable<T>)other)._value;
    }

    public enum NetworkListEventType { Add, Insert, Remove, RemoveAt, Value, Clear, Full }
    public struct NetworkListEvent<T> { public NetworkListEventType Type; public T Value, PreviousValue; public int Index; }

    public class NetworkList<T> : NetworkVariableBase, IEnumerable<T> where T : IEquatable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);
        public event OnListChangedDelegate OnListChanged;
        private readonly List<T> _list = new();
        public int Count => _list.Count;
        public void Add(T v) { _list.Add(v); OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEventType.Add, Value = v, Index = _list.Count - 1 }); }
        public T this[int i]
        {
            get => _list[i];
            set { T old = _list[i]; if (old.Equals(value)) return; _list[i] = value; OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEventType.Value, Value = value, PreviousValue = old, Index = i }); }
        }
        public IEnumerator<T> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();
        internal override void CopyFrom(NetworkVariableBase other) { _list.Clear(); _list.AddRange((NetworkList<T>)other); }
    }

    public struct NetworkTime { public double Time; public float TimeAsFloat => (float)Time; }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost => IsServer;
        public bool IsClient { get; private set; }
        public ulong LocalClientId => 0;
        public NetworkTime ServerTime => new() { Time = UnityEngine.Time.time };
        public NetworkTime LocalTime => ServerTime;
        internal readonly Dictionary<ulong, NetworkObject> Spawned = new();
        internal ulong NextId = 1;
        /// <summary>
        /// StartHost here only marks this manager as server and client and always returns true; no
        /// transport, connection or scene synchronisation starts, unlike the real NetworkManager.
        /// </summary>
        public bool StartHost() { Singleton = this; IsServer = IsClient = true; return true; }
        public void Shutdown() { IsServer = IsClient = false; }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId => 0;
        public void Spawn(bool destroyWithScene = false)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) throw new InvalidOperationException("Only the server can spawn network objects.");
            NetworkObjectId = nm.NextId++;
            nm.Spawned[NetworkObjectId] = this;
            IsSpawned = true;
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkSpawn();
        }
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkDespawn();
            IsSpawned = false;
            NetworkManager.Singleton?.Spawned.Remove(NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }
        private void OnDestroy() { if (IsSpawned) Despawn(false); }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsHost => IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsOwner => true;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }

    public struct NetworkObjectReference
    {
        private readonly ulong _id;
        public NetworkObjectReference(NetworkObject o) { _id = o != null ? o.NetworkObjectId : 0; }
        public static implicit operator NetworkObjectReference(NetworkObject o) => new(o);
        public static implicit operator NetworkObjectReference(GameObject g) => new(g.GetComponent<NetworkObject>());
        public bool TryGet(out NetworkObject o, NetworkManager nm = null)
        {
            o = null;
            var m = nm ?? NetworkManager.Singleton;
            return m != null && m.Spawned.TryGetValue(_id, out o) && o != null && o.IsSpawned;
        }
    }

    public struct ServerRpcReceiveParams { public ulong SenderClientId; }
    public struct ServerRpcParams { public ServerRpcReceiveParams Receive; }
    public struct ClientRpcParams { }
    [AttributeUsage(AttributeTargets.Method)] public class ServerRpcAttribute : Attribute { public bool RequireOwnership = true; }
    [AttributeUsage(AttributeTargets.Method)] public class ClientRpcAttribute : Attribute { }
}
