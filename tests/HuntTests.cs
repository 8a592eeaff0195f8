// Jobs J10-J17: the hunt, stress, hits, missed leaps, kills, howls, drift and the network; then the
// rules they rest on (WolfNet's sender checks, stress rates, ServerOnHitMe's timing, HitEnemy by state).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BurrowWolf.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using S = BurrowWolf.WolfEnemy.WolfState;

namespace BurrowWolf.Tests
{
    public class HuntTests
    {
        /// <summary>
        /// Looks up a non-public instance field of WolfEnemy by name. GetField returns null for a
        /// name that does not exist, so a renamed field makes every Get or SetValue on it throw
        /// NullReferenceException instead of failing an assertion.
        /// </summary>
        static FieldInfo F(string name) => typeof(WolfEnemy).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        static T Get<T>(WolfEnemy w, string name) => (T)F(name).GetValue(w);

        // The wolf's audio sources in WolfAudio's order: effects, ambient, stress growl, howl.
        static AudioSource[] Sources(WolfEnemy w) => Enumerable.Range(0, w.transform.childCount)
            .Select(i => w.transform.GetChild(i).GetComponent<AudioSource>()).Where(a => a != null).ToArray();

        /// <summary>
        /// Decodes each message sent to one client as a tuple: kind from byte 0, a number from the
        /// Int32 at bytes 1-4, and the object id from the UInt64 at bytes 37-44. Assertions below
        /// compare against these tuples, so a change to that byte layout breaks every Contains
        /// check.
        /// </summary>
        static List<(int kind, int number, ulong id)> Sent(ulong target) => NetworkManager.Singleton.CustomMessagingManager.Sent
            .Where(m => m.target == target)
            .Select(m => ((int)m.bytes[0], BitConverter.ToInt32(m.bytes, 1), BitConverter.ToUInt64(m.bytes, 37))).ToList();

        /// <summary>
        /// Starts a NetworkManager as client 1 and registers WolfNet's handlers again. Tests call
        /// this partway through so that everything after it runs from a client's side.
        /// </summary>
        static void Client()
        {
            new GameObject("Cliente").AddComponent<NetworkManager>().StartClient(1);
            WolfNet.Register();
        }

        /// <summary>
        /// Each test builds its own moon; Wolf and the tests that call World.NewMoon directly set
        /// this field before Face or moon.Player are used.
        /// </summary>
        Moon moon;

        /// <summary>
        /// Turns the player so the gameplay camera points at a spot 0.4 m above the given position,
        /// which makes the wolf count as looked at.
        /// </summary>
        void Face(Vector3 at) =>
            moon.Player.transform.rotation = Quaternion.LookRotation(at + Vector3.up * 0.4f - moon.Player.gameplayCamera.transform.position);

        /// <summary>
        /// Settings are "Section.Key=Value" strings passed to the new moon before landing. The wolf
        /// is spawned after Landed, so it starts on a moon that has already landed.
        /// </summary>
        WolfEnemy Wolf(Vector3 at, params string[] settings)
        {
            moon = World.NewMoon(settings);
            moon.Landed();
            return World.Spawn(at);
        }

        [Fact]
        public void J10_HuntPlansAmbushesAndBitesAWalkingPlayer()
        {
            moon = World.NewMoon();
            moon.Land();
            moon.Player.gameObject.AddComponent<Walker>();
            // The first drop in health ends the run, so the next assertion proves it came from
            // exactly one bite of Plugin.Damage.Value.
            Assert.True(World.RunUntil(() => moon.Player.health < 100, 60));
            Assert.True(World.Logged("Plan: interceptar") || World.Logged("Plan: emboscada directa"));
            Assert.True(World.Logged("Compromiso: salto hacia Jugador"));
            Assert.Equal(100 - Plugin.Damage.Value, moon.Player.health);
            Assert.True(World.RunUntil(() => World.Logged("Impacto a Jugador. Fijacion, impulso 1"), 1));
            Assert.True(World.RunUntil(() => World.Logged("Punto ciego"), 3));
        }

        [Fact]
        public void J11_WatchedCrestBuildsStressAndTheGrowlFollows()
        {
            // The player stands 10 m south of the wolf and faces it, so the wolf is watched from
            // its first frame.
            var w = Wolf(new Vector3(40f, 0f, 20f));
            moon.Player.transform.position = new Vector3(40f, 0f, 10f);
            Face(w.transform.position);
            var growl = Sources(w)[2];
            // After 5 s the stress must sit between 20 and 30 and the growl must still be silent.
            // The growl then has to start and pass volume 0.3 within 10 s, an attack or "Estres al
            // maximo" must follow within 12 s, and afterwards the growl stops and stress returns
            // to exactly 0.
            World.Run(5f);
            Assert.InRange(Get<float>(w, "stress"), 20f, 30f);
            Assert.False(growl.isPlaying);
            Assert.True(World.RunUntil(() => growl.isPlaying && growl.volume > 0.3f, 10f));
            Assert.True(World.RunUntil(() => World.Logged("Compromiso IMPULSIVO") || World.Logged("Estres al maximo"), 12f));
            Assert.True(World.RunUntil(() => !growl.isPlaying, 3f));
            Assert.Equal(0f, Get<float>(w, "stress"));
        }

        [Fact]
        public void J12_CrestHitRelocatesUnhurtAndRetreatHitsKill()
        {
            var w = Wolf(new Vector3(40f, 0f, 5f));
            World.Run(1f);
            var crest = w.GetComponentInChildren<EnemyAICollisionDetect>();
            Vector3 at = w.transform.position;
            // The first hit comes while the wolf is Burrowed: it is not hurt, goes Underground,
            // and must come back up more than 3 m from where it was hit.
            Assert.True(crest.Hit(1, Vector3.zero, moon.Player));
            Assert.True(World.Logged("Golpe en la cresta"));
            Assert.Equal(S.Underground, w.state);
            Assert.True(World.RunUntil(() => w.state == S.Burrowed, 8f));
            Assert.True((w.transform.position - at).magnitude > 3f);

            // After a missed leap the wolf is in Retreat; it survives the first two hits there and
            // dies on the third.
            moon.MissLeap(w);
            crest.Hit(1, Vector3.zero, moon.Player);
            crest.Hit(1, Vector3.zero, moon.Player);
            Assert.Equal(S.Retreat, w.state);
            Assert.False(World.Logged("El lobo murio"));
            crest.Hit(1, Vector3.zero, moon.Player);
            Assert.True(World.Logged("El lobo murio"));
            Assert.Equal(S.Dead, w.state);
            Assert.True(w.isEnemyDead);
            World.Run(1f);
            // A host State message asking for Burrowed arrives after death; the wolf must stay
            // Dead.
            World.Deliver(0, WolfNet.MessageKind.State, w.NetworkObjectId, (int)S.Burrowed);
            World.Run(0.5f);
            Assert.Equal(S.Dead, w.state);
        }

        [Fact]
        public void J13_MissedLeapFleesByNavMeshThenDigsDownAndRecovers()
        {
            // RecoverMin=30 and RecoverMax=32 make the expected cooldown 30-32 s; the checked
            // range adds 0.1 s on each side for frame timing.
            var w = Wolf(new Vector3(40f, 0f, 5f), "Hunting.RecoverMin=30", "Hunting.RecoverMax=32");
            moon.MissLeap(w);
            Assert.True(World.Logged("Salto fallido"));
            Assert.True(World.RunUntil(() => w.agent.enabled, 1f));
            // While fleeing by NavMesh, destIsAmbush must be set. The flight must take the wolf
            // more than 5 m before it digs down with its agent switched off.
            Assert.True(Get<bool>(w, "destIsAmbush"));
            Vector3 from = w.transform.position;
            Assert.True(World.RunUntil(() => w.state == S.DigDown, 6f));
            Assert.True(World.Logged("Se entierra tras huir"));
            Assert.False(w.agent.enabled);
            Assert.True((w.transform.position - from).magnitude > 5f);
            Assert.InRange(Get<float>(w, "nextAttack") - Time.time, 29.9f, 32.1f);
        }

        [Fact]
        public void J13_BoxedInRetreatGetsStuckAndReplans()
        {
            var w = Wolf(new Vector3(40f, 0f, 5f));
            // A walled pen 4 m high around the landing point: the flight has nowhere to go.
            moon.MissLeap(w, () =>
            {
                Vector3 o = Get<Vector3>(w, "leapTo");
                // Four walls 9 m long, 1 m thick and 4 m tall, centred 4 m from leapTo on each
                // side with their bases on the ground, close a 7 m by 7 m square around the
                // landing point.
                foreach (var (c, size) in new[] { (new Vector3(0f, 2f, -4f), new Vector3(9f, 4f, 1f)), (new Vector3(0f, 2f, 4f), new Vector3(9f, 4f, 1f)),
                    (new Vector3(-4f, 2f, 0f), new Vector3(1f, 4f, 9f)), (new Vector3(4f, 2f, 0f), new Vector3(1f, 4f, 9f)) })
                    Moon.Box("Muro", "Concrete", o + c, size, 0);
            });
            Assert.True(World.RunUntil(() => w.state == S.DigDown, 8f));
            Assert.True(World.Logged("Huida atascada"));
        }

        [Fact]
        public void J14_KillingBiteHoldsTheBodyByTheMouthThenLetsGo()
        {
            // Damage 200 is more than the player's 100 health, so the first bite kills.
            moon = World.NewMoon("Hunting.Damage=200");
            moon.Land();
            moon.Player.gameObject.AddComponent<Walker>();
            Assert.True(World.RunUntil(() => World.Logged("Mato a Jugador"), 60f));
            var w = WolfEnemy.All.Single();
            Assert.True(moon.Player.isPlayerDead);
            Assert.Equal(S.Maul, w.state);
            var body = moon.Player.deadBody;
            // For at least 2 s the body hangs from the wolf's DummyLowMouth bone with a limb
            // attached. Within a further 0.6 s the wolf digs down and the body is let go.
            World.Run(2f);
            Assert.Equal(S.Maul, w.state);
            Assert.Same(w.Visual.Bone("DummyLowMouth"), body.attachedTo);
            Assert.NotNull(body.attachedLimb);
            Assert.True(World.RunUntil(() => w.state == S.DigDown, 0.6f));
            Assert.Null(body.attachedTo);
        }

        [Fact]
        public void J15_HowlsBuriedAndAloneOnlyFromEightInTheEvening()
        {
            foreach (float day in new[] { 0.77f, 0.78f })
            {
                // 6 + 0.77 * 18 = 19.86 h, 6 + 0.78 * 18 = 20.04 h; the player is 100 m away.
                var w = Wolf(new Vector3(90f, 0f, 60f));
                // The threshold 0.775 lies between the two days tried, so only the 0.78 run may
                // howl within 121 s. The log entry and a one-shot howl clip on the fourth audio
                // source must agree.
                moon.Clock.normalizedTimeOfDay = day;
                bool howled = World.RunUntil(() => World.Logged("Aullido"), 121f);
                Assert.Equal(day > 0.775f, howled);
                Assert.Equal(howled, Sources(w)[3].OneShots.Any(o => Plugin.Sounds["aullido"].Contains(o.clip)));
            }
        }

        [Fact]
        public void J16_IdleWolfWandersThenDriftsTowardTheShipRoute()
        {
            var w = Wolf(new Vector3(40f, 0f, -35f));
            Vector3 center = w.TerritoryCenter;
            float t0 = Time.time;
            // The idle wolf must go Underground between 20 s and 71 s after spawning, with
            // targetIdx at -1.
            Assert.True(World.RunUntil(() => w.state == S.Underground, 71f));
            Assert.InRange(Time.time - t0, 20f, 71f);
            Assert.Equal(-1, Get<int>(w, "targetIdx"));
            // The drift must come more than 90 s after spawning. It must move the territory centre
            // at least 6 m and bring it more than 6 m closer to the ship route, with no hunt plan
            // ever logged.
            Assert.True(World.RunUntil(() => World.Logged("el territorio se desplaza"), 60f));
            Assert.True(Time.time - t0 > 90f);
            Assert.True(World.Logged("hacia el camino de la nave"));
            Assert.True((w.TerritoryCenter - center).magnitude >= 6f);
            Assert.True(WolfDirector.RouteDistance(w.TerritoryCenter) < WolfDirector.RouteDistance(center) - 6f);
            Assert.False(World.Logged("Plan:"));
        }

        [Fact]
        public void J17_HostSendsStateAndPosClientsEaseAndReportWatchAndBite()
        {
            moon = World.NewMoon();
            moon.Landed();
            NetworkManager.Singleton.AddClient(1);
            var w = World.Spawn(new Vector3(40f, 0f, -20f));
            ulong id = w.NetworkObjectId;
            // On the host with client 1 connected, a hit on the burrowed wolf must send client 1
            // the Burrowed and Underground states, a kind-4 message with -3 and a kind-2 message.
            // Nothing is sent to id 0.
            w.HitEnemy(1, moon.Player);
            World.Run(1.5f);
            var sent = Sent(1);
            Assert.Contains((1, (int)S.Burrowed, id), sent);
            Assert.Contains((1, (int)S.Underground, id), sent);
            Assert.Contains((4, -3, id), sent);
            Assert.Contains(sent, p => p.kind == 2 && p.id == id);
            Assert.Empty(Sent(0));

            Client();
            Vector3 at = new Vector3(20f, 0f, 6f);
            // On the client, a State message places the wolf at once. A later Pos message 2 m east
            // is eased toward: after 0.02 s x lies between 20.1 and 21.5, and after another second
            // the wolf is within 0.05 m of the target.
            World.Deliver(0, WolfNet.MessageKind.State, id, (int)S.Ambush, -1, 90f, at);
            Assert.Equal(S.Ambush, w.state);
            Assert.Equal(at, w.transform.position);
            Vector3 to = at + new Vector3(2f, 0f, 0f);
            World.Deliver(0, WolfNet.MessageKind.Pos, id, 0, 0, 90f, to);
            World.Run(0.02f);
            Assert.InRange(w.transform.position.x, 20.1f, 21.5f);
            World.Run(1f);
            Assert.True((w.transform.position - to).magnitude < 0.05f);

            // The player stands 10 m south of the wolf's first spot and looks at the wolf, so the
            // client must report a kind-20 message with 1 to the server.
            moon.Player.transform.position = at + new Vector3(0f, 0f, -10f);
            Face(to);
            World.Run(1.5f);
            Assert.Contains((20, 1, id), Sent(0));

            World.Deliver(0, WolfNet.MessageKind.State, id, (int)S.Leap, 0, 90f, to);
            // The leap runs for 0.6 s between z = -8 and z = 0, passing the player at z = -4. The
            // client must apply the damage, report kind 21 to the server, and send nothing to
            // client 1.
            World.Deliver(0, WolfNet.MessageKind.Leap, id, 0, 0, 0.6f, at + new Vector3(0f, 0f, -14f), at + new Vector3(0f, 0f, -6f));
            World.Run(0.7f);
            Assert.Equal(100 - Plugin.Damage.Value, moon.Player.health);
            Assert.Contains((21, 0, id), Sent(0));
            Assert.Empty(Sent(1));
        }

        [Fact]
        public void PerceptionWeighsSpeedCrouchAndLoadAndHearsNoise()
        {
            var w = Wolf(new Vector3(40f, 0f, 20f));
            // Pushing nextAttack far ahead keeps the wolf from attacking, so only observations
            // change during this test.
            F("nextAttack").SetValue(w, 1e6f);
            var p = moon.Player;
            // The time of the newest observation of the player.
            float Seen()
            {
                foreach (DictionaryEntry e in (IDictionary)Get<object>(w, "tracks"))
                    return (float)e.Value.GetType().GetProperty("LastObs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(e.Value);
                return -999f;
            }
            // 30 m away, walking across: walking is felt, crouching is not unless carrying weight.
            bool Walk(bool crouch, float load, float speed)
            {
                p.transform.position = new Vector3(40f, 0f, 50f);
                p.isCrouching = crouch;
                p.carryWeight = load;
                World.Run(2f);
                float before = Seen();
                for (int i = 0; i < 50; i++)
                {
                    p.transform.position += Vector3.right * speed * 0.02f;
                    Engine.Step(0.02f);
                }
                return Seen() > before;
            }
            // Walking is sensed, crouching with load 1 is not, crouching with load 1.6 is, and
            // standing still is not.
            Assert.True(Walk(false, 1f, 3.5f));
            Assert.False(Walk(true, 1f, 3.5f));
            Assert.True(Walk(true, 1.6f, 3.5f));
            Assert.False(Walk(false, 1f, 0f));
            Engine.Step(0.02f);
            // A noise of range 50 at the player's spot must record an observation stamped with the
            // current Time.time on the same frame.
            RoundManager.Instance.PlayAudibleNoise(p.transform.position, 50f, 1f);
            Assert.Equal(Time.time, Seen());
        }

        [Fact]
        public void WolfNetDropsServerPacketsFromClientsAndClientPacketsOnClients()
        {
            var w = Wolf(new Vector3(40f, 0f, -20f));
            ulong id = w.NetworkObjectId;
            var watchers = (IDictionary)F("watchers").GetValue(w);
            // A State message from client 1 is dropped and one from the host, id 0, is applied.
            // Watch messages from id 0 add a watcher with 1 and remove it with 0.
            World.Deliver(1, WolfNet.MessageKind.State, id, (int)S.Ambush);
            Assert.Equal(S.Burrowed, w.state);
            World.Deliver(0, WolfNet.MessageKind.State, id, (int)S.Ambush);
            Assert.Equal(S.Ambush, w.state);
            World.Deliver(0, WolfNet.MessageKind.Watch, id, 1);
            Assert.Single(watchers);
            World.Deliver(0, WolfNet.MessageKind.Watch, id, 0);
            Assert.Empty(watchers);

            Client();
            // Once running as a client, Watch and HitMe messages are ignored: no watcher is added
            // and leapKilled stays false.
            World.Deliver(0, WolfNet.MessageKind.Watch, id, 1);
            World.Deliver(0, WolfNet.MessageKind.HitMe, id, 1);
            Assert.Empty(watchers);
            Assert.False(Get<bool>(w, "leapKilled"));
        }

        [Fact]
        public void StressRisesPerWatcherCountOnlyWhileHiddenAndDecaysOtherwise()
        {
            var w = Wolf(new Vector3(40f, 0f, -20f), "Stress.Multiplier=2", "Stress.Recovery=4");
            World.Run(1f);
            // Each call resets stress to 50 and runs 0.02 s frames. Every frame it reports players
            // 0-2, counting the first `watchers` of them as watching. It returns the change per
            // second.
            float Rate(int watchers, float seconds)
            {
                F("stress").SetValue(w, 50f);
                for (float t = 0f; t < seconds - 0.001f; t += 0.02f)
                {
                    for (int i = 0; i < 3; i++) w.ServerOnWatch(i, i < watchers);
                    Engine.Step(0.02f);
                }
                return (Get<float>(w, "stress") - 50f) / seconds;
            }
            // With Multiplier=2 and Recovery=4, stress falls 4 per second with nobody watching and
            // rises 10, 12 and 14 per second for one, two and three watchers. Assert.Equal rounds
            // to one decimal place.
            Assert.Equal(-4f, Rate(0, 1f), 1);
            Assert.Equal(10f, Rate(1, 1f), 1);
            Assert.Equal(12f, Rate(2, 1f), 1);
            Assert.Equal(14f, Rate(3, 1f), 1);
            // The rises above must not have pushed the wolf out of Burrowed.
            Assert.Equal(S.Burrowed, w.state);
            w.OnState((int)S.Ambush, -1, w.transform.position, 0f);
            // In Ambush stress still rises at 10 per second for one watcher; Underground decays at
            // 4 per second even with three watchers.
            Assert.Equal(10f, Rate(1, 0.4f), 1);
            w.OnState((int)S.Underground, -1, w.transform.position, 0f);
            Assert.Equal(-4f, Rate(3, 1f), 1);
        }

        [Fact]
        public void HitMeCountsOnceDuringTheLeapOrJustAfterIt()
        {
            var w = Wolf(new Vector3(40f, 0f, -20f));
            NetworkManager.Singleton.AddClient(1);
            ulong id = w.NetworkObjectId;
            // Confirmations are kind-4 messages with number 0 sent to client 1.
            int Confirms() => Sent(1).Count(p => p.kind == 4 && p.number == 0);
            void Leap()
            {
                w.OnState((int)S.Commit, -1, w.transform.position, 0f);
                Assert.True(World.RunUntil(() => w.state == S.Leap, 2f));
            }
            Leap();
            // Two HitMe messages in the same leap produce one confirmation.
            World.Deliver(0, WolfNet.MessageKind.HitMe, id);
            World.Deliver(0, WolfNet.MessageKind.HitMe, id);
            Assert.Equal(1, Confirms());
            Leap();
            w.OnState((int)S.DigDown, -1, w.transform.position, 0f);
            // A HitMe 0.1 s after DigDown still confirms, one 0.26 s after does not, and one
            // during the Retreat that follows the leap does.
            World.Run(0.1f);
            World.Deliver(0, WolfNet.MessageKind.HitMe, id);
            Assert.Equal(2, Confirms());
            Leap();
            w.OnState((int)S.DigDown, -1, w.transform.position, 0f);
            World.Run(0.26f);
            World.Deliver(0, WolfNet.MessageKind.HitMe, id);
            Assert.Equal(2, Confirms());
            Leap();
            Assert.True(World.RunUntil(() => w.state == S.Retreat, 2f));
            World.Deliver(0, WolfNet.MessageKind.HitMe, id);
            Assert.Equal(3, Confirms());
            Assert.True(World.RunUntil(() => w.state == S.DigDown, 0.5f));
        }

        [Fact]
        public void HitEnemyRelocatesFromAmbushAndIgnoresHitsInTheOpen()
        {
            var w = Wolf(new Vector3(40f, 0f, -20f));
            NetworkManager.Singleton.AddClient(1);
            w.OnState((int)S.Ambush, -1, w.transform.position, 0f);
            // In Ambush a hit sends one kind-4 message with -3 and sends the wolf Underground.
            w.HitEnemy(1, moon.Player);
            Assert.Single(Sent(1), p => p.kind == 4 && p.number == -3);
            Assert.Equal(S.Underground, w.state);
            w.OnState((int)S.Leap, -1, w.transform.position, 0f);
            int n = Sent(1).Count;
            // During a Leap a hit, even of force 5, changes neither the state nor the number of
            // messages sent.
            w.HitEnemy(5, moon.Player);
            Assert.Equal(S.Leap, w.state);
            Assert.Equal(n, Sent(1).Count);
        }
    }
}
