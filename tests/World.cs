// Shared set-up: the plug-in loaded once, as the loader loads it, over a config written by an older
// version, and a fresh moon with a started round for each test.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using BurrowWolf.Example;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BurrowWolf.Tests
{
    internal static class World
    {
        internal static readonly List<string> Log = new List<string>();
        internal static readonly List<string> LoadLog = new List<string>();
        internal static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "burrowwolf-tests-" + Guid.NewGuid().ToString("N"));
        internal static string ConfigPath => Path.Combine(ConfigFolder, "bravinex.burrowwolf.cfg");
        // Config values as Awake left them, before any test changed them.
        internal static readonly Dictionary<string, object> Loaded = new Dictionary<string, object>();
        private static Plugin plugin;

        internal static Plugin Plugin
        {
            get
            {
                if (!ReferenceEquals(plugin, null)) return plugin;
                Directory.CreateDirectory(ConfigFolder);
                File.WriteAllText(ConfigPath, "[Testing]\nTestMode = true\n\n[Looks]\nSize = 1\n\n[Spawning]\nMaxWolves = 2\nChance = 0.5\n\n" +
                    "[Hunting]\nLeapWindup = 0.8\nRecoverMin = 12\nRecoverMax = 20\nPerceptionRadius = 32\n");
                ManualLogSource.Logged += (level, source, text) => Log.Add(text);
                plugin = Loader.LoadPlugin(ConfigFolder);
                LoadLog.AddRange(Log);
                foreach (var e in Entries()) Loaded[e.Definition.ToString()] = e.BoxedValue;
                return plugin;
            }
        }

        internal static IEnumerable<ConfigEntryBase> Entries()
        {
            foreach (var f in typeof(Plugin).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
                if (f.GetValue(null) is ConfigEntryBase e) yield return e;
        }

        // A new moon whose round has started, the config at its defaults plus the given settings.
        internal static Moon NewMoon(params string[] settings)
        {
            var p = Plugin;
            Engine.Reset();
            foreach (var e in Entries()) e.BoxedValue = e.DefaultValue;
            foreach (var s in settings) Assert.True(Loader.Apply(p, s), s);
            UnityEngine.Random.InitState(7);
            Log.Clear();
            var moon = Moon.Build();
            Engine.Step(0.02f);
            return moon;
        }

        // The ship lands without the game's spawn; the director sees it on the next frame.
        internal static void Landed(this Moon m)
        {
            m.Round.inShipPhase = false;
            m.Round.shipHasLanded = true;
        }

        internal static WolfEnemy Spawn(Vector3 at)
        {
            var go = RoundManager.Instance.SpawnEnemyGameObject(at, 0f, -1, WolfEnemy.Type);
            Engine.Step(0.02f);
            return go.GetComponent<WolfEnemy>();
        }

        internal static void Run(float seconds) => Moon.Run(seconds);

        // The local player walks the ship's route past the buried wolf until it commits to a leap at
        // them, then steps back during the windup, so the leap misses and the wolf flees.
        internal static void MissLeap(this Moon m, WolfEnemy w, Action committed = null)
        {
            var p = m.Player.transform;
            p.gameObject.AddComponent<Walker>();
            Assert.True(RunUntil(() => w.state == WolfEnemy.WolfState.Commit, 40f));
            committed?.Invoke();
            UnityEngine.Object.Destroy(p.GetComponent<Walker>());
            Assert.True(RunUntil(() => { p.position += Vector3.left * 0.1f; return w.state == WolfEnemy.WolfState.Retreat; }, 3f));
        }

        // Steps frames until the condition holds, for at most the given time.
        internal static bool RunUntil(Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds; t += 0.02f)
            {
                if (done()) return true;
                Engine.Step(0.02f);
            }
            return done();
        }

        internal static bool Logged(string text) => Log.Exists(l => l.Contains(text));

        // A packet as WolfNet writes it, handed in as if it came over the network from sender.
        internal static void Deliver(ulong sender, WolfNet.MessageKind kind, ulong target, int number = 0, int extra = 0,
            float strength = 0f, Vector3 origin = default, Vector3 to = default)
        {
            using (var w = new FastBufferWriter(80, Allocator.Temp))
            {
                w.WriteValueSafe((byte)kind);
                w.WriteValueSafe(number);
                w.WriteValueSafe(extra);
                w.WriteValueSafe(strength);
                w.WriteValueSafe(origin);
                w.WriteValueSafe(to);
                w.WriteValueSafe(target);
                NetworkManager.Singleton.CustomMessagingManager.Deliver("BurrowWolf.Msg", sender, w.ToArray());
            }
        }
    }
}
