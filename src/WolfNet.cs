using System;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

// Red del monstruo: el host decide todo y reparte. Mensajes propios por named
// message con paquetes minúsculos (el monstruo habla unas pocas veces por
// segundo, no hace falta NetworkVariable ni ClientRpc).
namespace BurrowWolf
{
    internal static class WolfNet
    {
        private const string Msg = "BurrowWolf.Msg";

        private static NetworkManager NM => NetworkManager.Singleton;

        internal static bool IsServer => NM != null && NM.IsServer;

        internal enum MessageKind : byte
        {
            State = 1,      // srv→cli: estado grueso (Number), urgente (Extra=1)
            Pos = 2,        // srv→cli: posición + heading
            Leap = 3,       // srv→cli: salto de aterrizaje
            HitConfirm = 4, // srv→cli: el golpe ha cuajado (Number = daño)
            Stress = 5,     // srv→cli: estrés a este cliente (Strength)
            Howl = 6,       // srv→cli: aullido (pase del bucle)
            Watch = 20,      // cli→srv: estoy mirándote (Number=1)
            HitMe = 21,      // cli→srv: quiero pegarte (Number=1)
        }

        internal struct Packet
        {
            internal MessageKind Type;
            internal int Number;
            internal int Extra;
            internal float Strength;
            internal Vector3 Origin;
            internal Vector3 Target;
            internal ulong TargetId;
        }

        internal static void Register()
        {
            var cmm = NM?.CustomMessagingManager;
            if (cmm == null)
            {
                Plugin.Log.LogWarning("[BurrowWolf] CustomMessagingManager no disponible");
                return;
            }
            // Drops any earlier handler under this name so repeated registration leaves only
            // OnMsg. An error while unregistering is ignored.
            try { cmm.UnregisterNamedMessageHandler(Msg); } catch { }
            cmm.RegisterNamedMessageHandler(Msg, OnMsg);
        }

        private static void Send(in Packet p, ulong target, NetworkDelivery delivery)
        {
            // The payload is 1+4+4+4+12+12+8 = 45 bytes, inside the 80-byte buffer. The field
            // order must match OnMsg exactly.
            using (var w = new FastBufferWriter(80, Allocator.Temp))
            {
                w.WriteValueSafe((byte)p.Type);
                w.WriteValueSafe(p.Number);
                w.WriteValueSafe(p.Extra);
                w.WriteValueSafe(p.Strength);
                w.WriteValueSafe(p.Origin);
                w.WriteValueSafe(p.Target);
                w.WriteValueSafe(p.TargetId);
                NM.CustomMessagingManager.SendNamedMessage(Msg, target, w, delivery);
            }
        }

        internal static void Broadcast(Packet p, bool unreliable = false)
        {
            if (!IsServer || !NM.IsListening || NM.CustomMessagingManager == null) return;
            // The host applies the packet itself and is skipped in the loop below, so it never
            // handles it twice.
            Handle(NM.LocalClientId, p); // el host también se ve a sí mismo
            // Unreliable sequenced delivery drops packets that arrive after a newer one, which
            // suits frequent position updates.
            var d = unreliable ? NetworkDelivery.UnreliableSequenced : NetworkDelivery.Reliable;
            foreach (var id in NM.ConnectedClientsIds)
                if (id != NM.LocalClientId) Send(p, id, d);
        }

        // Jugador → host. Si el local ya es el servidor no hay nada que
        // enviar por la red.
        internal static void ToServer(Packet p)
        {
            if (NM == null || !NM.IsListening || NM.CustomMessagingManager == null) return;
            // Handled locally, with the host's own client id as sender.
            if (NM.IsServer) { Handle(NM.LocalClientId, p); return; }
            Send(p, NetworkManager.ServerClientId, NetworkDelivery.Reliable);
        }

        private static void OnMsg(ulong sender, FastBufferReader r)
        {
            var p = default(Packet);
            r.ReadValueSafe(out byte t);
            p.Type = (MessageKind)t;
            r.ReadValueSafe(out p.Number);
            r.ReadValueSafe(out p.Extra);
            r.ReadValueSafe(out p.Strength);
            r.ReadValueSafe(out p.Origin);
            r.ReadValueSafe(out p.Target);
            r.ReadValueSafe(out p.TargetId);
            // Mensajes del servidor ignorados si llegaron de un cliente (y al
            // revés): nadie finge estar mirando o reparte estado desde fuera.
            if (p.Type < MessageKind.Watch && sender != NetworkManager.ServerClientId) return;
            if (p.Type >= MessageKind.Watch && !IsServer) return;
            Handle(sender, p);
        }

        private static void Handle(ulong sender, Packet p)
        {
            try
            {
                // Every packet names its enemy by TargetId. A packet that matches no enemy is
                // dropped silently.
                var w = WolfEnemy.Find(p.TargetId);
                if (w == null) return;
                switch (p.Type)
                {
                    case MessageKind.State: w.OnState(p.Number, p.Extra, p.Origin, p.Strength); break;
                    case MessageKind.Pos: w.OnPos(p.Origin, p.Strength); break;
                    case MessageKind.Leap: w.OnLeap(p.Origin, p.Target, p.Strength); break;
                    case MessageKind.HitConfirm: w.OnHitConfirm(p.Number); break;
                    case MessageKind.Stress: w.OnStress(p.Strength); break;
                    case MessageKind.Howl: w.Audio?.Howl(); break;
                    case MessageKind.Watch: w.ServerOnWatch(PlayerIndexOf(sender), p.Number != 0); break;
                    case MessageKind.HitMe: w.ServerOnHitMe(PlayerIndexOf(sender), p.Number != 0); break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[BurrowWolf] Error en mensaje {p.Type}: {e}");
            }
        }

        // --- Utilidades ---

        internal static int PlayerIndexOf(ulong clientId)
        {
            // Returns -1 when there is no round or no controlled player has this client id.
            var s = StartOfRound.Instance;
            if (s == null) return -1;
            for (int i = 0; i < s.allPlayerScripts.Length; i++)
            {
                var p = s.allPlayerScripts[i];
                if (p != null && p.isPlayerControlled && p.actualClientId == clientId) return i;
            }
            return -1;
        }

        internal static PlayerControllerB Player(int index)
        {
            var s = StartOfRound.Instance;
            if (s == null || index < 0 || index >= s.allPlayerScripts.Length) return null;
            return s.allPlayerScripts[index];
        }

        internal static PlayerControllerB Local => GameNetworkManager.Instance?.localPlayerController;
    }
}
