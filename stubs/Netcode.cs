// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and Unity.Collections: host/client state, named messages, byte serialization, network object ids.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp
    }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery
    {
        UnreliableSequenced,
        Reliable,
        ReliableSequenced
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        private readonly List<ulong> clientIds = new List<ulong>();

        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get
            {
                if (!IsServer) throw new InvalidOperationException("ConnectedClientsIds can only be read on the server");
                return clientIds;
            }
        }

        // Stand-in: start as host (server and local client 0).
        public bool StartHost()
        {
            Begin(true, ServerClientId);
            clientIds.Add(ServerClientId);
            return true;
        }

        // Stand-in: start as a client with the given id.
        public bool StartClient(ulong localClientId)
        {
            // The real StartClient takes no id and gets one from the server when it connects; here
            // the caller sets LocalClientId, and no connection to a host is made.
            Begin(false, localClientId);
            return true;
        }

        // Stand-in: one more client connected to the host.
        public void AddClient(ulong id)
        {
            if (!IsServer) throw new InvalidOperationException("Only the host accepts clients");
            if (!clientIds.Contains(id)) clientIds.Add(id);
        }

        private void Begin(bool server, ulong localId)
        {
            // Starting while already listening throws here; the real NetworkManager logs a warning
            // and returns false instead.
            if (IsListening) throw new InvalidOperationException("NetworkManager is already listening");
            Singleton = this;
            IsServer = server;
            IsListening = true;
            LocalClientId = localId;
            clientIds.Clear();
            CustomMessagingManager = new CustomMessagingManager();
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        // Stand-in: every message sent, in order, with its target client and bytes.
        public readonly List<(string name, ulong target, byte[] bytes)> Sent = new List<(string name, ulong target, byte[] bytes)>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            handlers.Remove(name);
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // Nothing is sent or delivered, and the delivery mode is ignored; the bytes written so
            // far are only copied into Sent, whereas the real method sends them to the client.
            Sent.Add((messageName, clientId, messageStream.ToArray()));
        }

        // Stand-in: an incoming message from sender reaches the handler under its name, if any.
        public void Deliver(string name, ulong sender, byte[] bytes)
        {
            if (!handlers.TryGetValue(name, out var handler)) return;
            using (var reader = new FastBufferReader(bytes, Allocator.Temp))
            {
                handler(sender, reader);
            }
        }
    }

    // Bytes and position live in a class object so copies of the struct share them.
    internal sealed class BufferState
    {
        internal byte[] Data;
        internal int Position;
        internal int Length;
        internal int MaxSize;

        internal byte[] Live
        {
            get
            {
                if (Data == null) throw new ObjectDisposedException("buffer");
                return Data;
            }
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private readonly BufferState state;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            state = new BufferState { Data = new byte[size], MaxSize = Math.Max(size, maxSize) };
        }

        public byte[] ToArray()
        {
            var result = new byte[state.Length];
            Array.Copy(state.Live, result, state.Length);
            return result;
        }

        public void WriteValueSafe(in byte value)
        {
            Reserve(1)[state.Position - 1] = value;
        }

        public void WriteValueSafe(in int value)
        {
            PutUInt32((uint)value);
        }

        public void WriteValueSafe(in float value)
        {
            PutUInt32((uint)BitConverter.SingleToInt32Bits(value));
        }

        public void WriteValueSafe(in ulong value)
        {
            byte[] data = Reserve(8);
            int at = state.Position - 8;
            for (int i = 0; i < 8; i++) data[at + i] = (byte)(value >> (8 * i));
        }

        public void WriteValueSafe(in Vector3 value)
        {
            WriteValueSafe(value.x);
            WriteValueSafe(value.y);
            WriteValueSafe(value.z);
        }

        public void Dispose()
        {
            if (state != null) state.Data = null;
        }

        private void PutUInt32(uint value)
        {
            byte[] data = Reserve(4);
            int at = state.Position - 4;
            for (int i = 0; i < 4; i++) data[at + i] = (byte)(value >> (8 * i));
        }

        // Advances the position by count bytes, growing up to MaxSize; returns the buffer.
        private byte[] Reserve(int count)
        {
            byte[] data = state.Live;
            int end = state.Position + count;
            if (end > data.Length)
            {
                if (end > state.MaxSize) throw new OverflowException("Writing past the end of the buffer");
                Array.Resize(ref data, Math.Min(state.MaxSize, Math.Max(end, data.Length * 2)));
                state.Data = data;
            }
            state.Position = end;
            state.Length = Math.Max(state.Length, end);
            return data;
        }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly BufferState state;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator)
        {
            var copy = new byte[buffer.Length];
            Array.Copy(buffer, copy, buffer.Length);
            state = new BufferState { Data = copy, Length = copy.Length, MaxSize = copy.Length };
        }

        public void ReadValueSafe(out byte value)
        {
            int at = Take(1);
            value = state.Data[at];
        }

        public void ReadValueSafe(out int value)
        {
            value = (int)GetUInt32();
        }

        public void ReadValueSafe(out float value)
        {
            value = BitConverter.Int32BitsToSingle((int)GetUInt32());
        }

        public void ReadValueSafe(out ulong value)
        {
            int at = Take(8);
            value = 0;
            for (int i = 0; i < 8; i++) value |= (ulong)state.Data[at + i] << (8 * i);
        }

        public void ReadValueSafe(out Vector3 value)
        {
            ReadValueSafe(out float x);
            ReadValueSafe(out float y);
            ReadValueSafe(out float z);
            value = new Vector3(x, y, z);
        }

        public void Dispose()
        {
            if (state != null) state.Data = null;
        }

        private uint GetUInt32()
        {
            int at = Take(4);
            uint v = 0;
            for (int i = 0; i < 4; i++) v |= (uint)state.Data[at + i] << (8 * i);
            return v;
        }

        // Returns the read position and moves past count bytes.
        private int Take(int count)
        {
            byte[] data = state.Live;
            if (state.Position + count > data.Length) throw new OverflowException("Reading past the end of the buffer");
            int at = state.Position;
            state.Position += count;
            return at;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        private static ulong nextId = 1;

        public ulong NetworkObjectId { get; private set; }
        public void Spawn(bool destroyWithScene = false)
        {
            if (NetworkObjectId != 0) throw new InvalidOperationException("Object is already spawned");
            // Ids come from one static counter with no check that a server is listening, and
            // destroyWithScene is ignored; the real Spawn throws when it is not called on the
            // server.
            NetworkObjectId = nextId++;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        private static NetworkManager Manager => NetworkManager.Singleton;

        public bool IsServer => Manager != null && Manager.IsServer;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();

        public ulong NetworkObjectId
        {
            get
            {
                var obj = NetworkObject;
                return obj != null ? obj.NetworkObjectId : 0;
            }
        }
    }
}
