// Loading, registration, round join, the spawners, test mode and the ground rules (J1-J9).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BurrowWolf.Example;
using LethalLib.Modules;
using UnityEngine;
using Xunit;

namespace BurrowWolf.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Covers public and non-public members, both instance and static, so reflection can reach
        /// private fields such as watchers and clip, the static LoadSounds and StartOfRound.Start.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Reads a field by name through reflection and casts it to T. A wrong name makes GetField
        /// return null, so the call fails with an exception instead of returning a default.
        /// </summary>
        static T F<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);

        /// <summary>
        /// Each call makes a new directory with a GUID in its name, so files written by different
        /// tests never collide. Nothing here deletes these directories.
        /// </summary>
        static string Temp()
        {
            string d = Path.Combine(Path.GetTempPath(), "burrowwolf-load-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Counts only non-null entries of WolfEnemy.All. Under Unity's equality, destroyed wolves
        /// still in the list compare equal to null and are skipped.
        /// </summary>
        static int Wolves => WolfEnemy.All.Count(w => w != null);

        // A moon with the given settings whose ship has landed; the director has seen it.
        static Moon Day(params string[] settings)
        {
            var m = World.NewMoon(settings);
            m.Landed();
            // One 0.02 s step after Landed lets per-frame code react to the landing, so callers
            // can read the log right away.
            Engine.Step(0.02f);
            return m;
        }

        [Fact]
        public void J1_LoadBindsEnglishConfigAndLogsInOrder()
        {
            // The value is discarded. The read only makes sure the plugin has loaded before
            // LoadLog, Loaded and the config file are inspected.
            _ = World.Plugin;
            // Returns the index of the first matching log line, or -1. If a later marker is
            // missing, its -1 is smaller than any found index, so the ordering checks below fail
            // too.
            int At(string s) => World.LoadLog.FindIndex(l => l.Contains(s));
            Assert.True(At("Sonidos:") >= 0);
            Assert.True(At("Sonidos:") < At("Modelo cargado:"));
            Assert.True(At("Modelo cargado:") < At("Enemigo registrado"));
            Assert.True(At("Enemigo registrado") < At("v1.0.0 cargado"));
            // Every bound key must sit under one of these English sections. A key left under an
            // old Spanish section fails Assert.All.
            var sections = new[] { "Testing", "Looks", "Spawning", "Hunting", "Stress", "Debug", "Sound" };
            Assert.All(World.Loaded.Keys, k => Assert.Contains(k.Split('.')[0], sections));
            string file = File.ReadAllText(World.ConfigPath);
            // The saved file must show the English headers, the raised defaults and the English
            // description text.
            foreach (var s in sections.Select(x => "[" + x + "]").Concat(new[] { "LeapWindup = 0.6", "Size = 1.25", "ShipDistance = ", "## Damage of each bite when the leap lands." }))
                Assert.Contains(s, file);
            // No Spanish section, key or description may survive in the saved file.
            foreach (var s in new[] { "[Caza]", "[Prueba]", "PreparacionSalto", "Dano de cada" })
                Assert.DoesNotContain(s, file);
        }

        [Fact]
        public void OldDefaultsAreBumpedAndTestModeCleared()
        {
            _ = World.Plugin;
            // The expected values are boxed with their exact types. An int stored where 1.25f or
            // 0.5f is expected compares unequal even when the numbers match.
            var want = new Dictionary<string, object>
            {
                ["Looks.Size"] = 1.25f, ["Hunting.LeapWindup"] = 0.6f, ["Spawning.MaxWolves"] = 3,
                ["Hunting.RecoverMin"] = 8f, ["Hunting.RecoverMax"] = 14f, ["Hunting.PerceptionRadius"] = 40f,
                ["Testing.TestMode"] = false, ["Spawning.Chance"] = 0.5f,
            };
            foreach (var kv in want) Assert.Equal(kv.Value, World.Loaded[kv.Key]);
            // TestMode reads false after load, and the log line confirms it was switched off at
            // startup.
            Assert.Contains(World.LoadLog, l => l.Contains("ModoPrueba estaba activo en la config: se apago al iniciar"));
        }

        [Fact]
        public void ConfigBinderTranslatesKnownNamesAndKeepsStoredValues()
        {
            string path = Path.Combine(Temp(), "t.cfg");
            // The file already holds Hunting.LeapWindup = 0.7 and an old Caza section. Binding
            // with the Spanish names must land on the English entry and keep 0.7 instead of the
            // 0.6 default.
            File.WriteAllText(path, "[Hunting]\nLeapWindup = 0.7\n\n[Caza]\nPreparacionSalto = 0.9\nDano = 45\n");
            // The second argument is BepInEx's saveOnInit, so the file is written back as soon as
            // bindings change it.
            var c = new ConfigFile(path, true);
            var e = ConfigBinder.Bind(c, "Caza", "PreparacionSalto", 0.6f, "es", "en text");
            Assert.Equal("Hunting.LeapWindup", e.Definition.ToString());
            Assert.Equal(0.7f, e.Value);
            Assert.Equal("en text", e.Description.Description);
            // A name with no translation is bound exactly as given and starts from its default,
            // here 4.
            var u = ConfigBinder.Bind(c, "Otra", "Clave", 4, "es", "en");
            Assert.Equal("Otra.Clave", u.Definition.ToString());
            Assert.Equal(4, u.Value);
            // The stored Caza.Dano value 45 beats the default 30, so values under old names carry
            // over. Afterwards the saved file holds no Caza text at all.
            Assert.Equal(45, ConfigBinder.Bind(c, "Caza", "Dano", 30, "es", "en").Value);
            string file = File.ReadAllText(path);
            Assert.Contains("[Otra]", file);
            Assert.DoesNotContain("Caza", file);
        }

        [Fact]
        public void J2_SoundsAreDecodedAndGrouped()
        {
            _ = World.Plugin;
            // The summary line lists every sound key with its clip count, written as key=count.
            string line = World.LoadLog.First(l => l.Contains("Sonidos:"));
            foreach (var k in new[] { "aullido", "estres", "mordida", "herido", "cresta", "raspado", "respiracion",
                "subterraneo", "hocico", "salto", "excavar", "fallo", "huida", "muerte" })
            {
                Assert.Contains(k + "=1", line);
                // Sound returns one clip of the group for the key. Each group here has exactly one
                // clip, named after its key and with a positive length.
                var clip = Plugin.Sound(k);
                Assert.Equal(k, clip.name);
                Assert.True(clip.length > 0f, k);
            }
            // An unknown key gives null rather than throwing.
            Assert.Null(Plugin.Sound("nada"));
        }

        [Fact]
        public void LoadSoundsGroupsNumberedNamesAndSkipsABrokenFile()
        {
            _ = World.Plugin;
            // A real vorbis file is copied under new names, so only the naming rules decide the
            // grouping.
            string real = Directory.GetFiles(Plugin.Folder, "aullido.ogg", SearchOption.AllDirectories)[0];
            string dir = Temp(), folder = Plugin.Folder;
            // Worked example: howl_2 and HOWL_3 both become the key howl, because the trailing
            // _digits are cut and the name is lower-cased. step_a keeps its letter suffix, and _7
            // stays _7.
            foreach (var n in new[] { "howl_2", "HOWL_3", "step_a", "_7" }) File.Copy(real, Path.Combine(dir, n + ".ogg"));
            // A file that is not vorbis must log an error naming bad.ogg and be left out of the
            // summary, while the other files still load.
            File.WriteAllText(Path.Combine(dir, "bad.ogg"), "not a vorbis file");
            // Keeps each list object together with a copy of its items. The finally block refills
            // those same instances, so any reference held elsewhere stays valid.
            var saved = Plugin.Sounds.Select(kv => (kv.Key, kv.Value, kv.Value.ToArray())).ToList();
            World.Log.Clear();
            try
            {
                Plugin.Folder = dir;
                Plugin.Sounds.Clear();
                // LoadSounds is non-public and static, so it is invoked with a null target.
                typeof(Plugin).GetMethod("LoadSounds", Any).Invoke(null, null);
                Assert.Equal(new[] { "_7", "howl", "step_a" }, Plugin.Sounds.Keys.OrderBy(k => k, StringComparer.Ordinal));
                Assert.Equal(new[] { "HOWL_3", "howl_2" }, Plugin.Sounds["howl"].Select(c => c.name).OrderBy(n => n, StringComparer.Ordinal));
                Assert.Single(Plugin.Sounds["step_a"]);
                // Forty draws from the two-clip howl group must return both names. A pick that
                // always answers one clip fails this check.
                Assert.Equal(2, Enumerable.Range(0, 40).Select(_ => Plugin.Sound("howl").name).Distinct().Count());
                Assert.True(World.Logged("Error cargando") && World.Log.Exists(l => l.Contains("Error cargando") && l.Contains("bad.ogg")));
                string line = World.Log.First(l => l.Contains("Sonidos:"));
                Assert.Contains("howl=2", line);
                Assert.DoesNotContain("bad", line);
            }
            finally
            {
                Plugin.Folder = folder;
                Plugin.Sounds.Clear();
                // Puts back the original keys, list instances and contents that were cleared for
                // this test.
                foreach (var (k, list, items) in saved)
                {
                    list.Clear();
                    list.AddRange(items);
                    Plugin.Sounds[k] = list;
                }
            }
        }

        [Fact]
        public void J3_ModelLoadedAndMaterialsCarryTheirTextures()
        {
            _ = World.Plugin;
            Assert.Contains(World.LoadLog, l => l.Contains("Modelo cargado:"));
            Assert.True(WolfAssets.Loaded);
            foreach (var c in new[] { "idle", "burrow", "jump", "hurt", "die" }) Assert.Contains(c, WolfAssets.Clips.Keys);
            // The variant's materials come base first and mane second, and each texture name ends
            // with the variant.
            var m = WolfAssets.Materials("nieve");
            Assert.Equal(2, m.Length);
            Assert.Equal("wolf_base_nieve", m[0].GetTexture("_BaseColorMap").name);
            Assert.Equal("wolf_mane_nieve", m[1].GetTexture("_BaseColorMap").name);
        }

        [Fact]
        public void MaterialsFallBackToTierraAndAreCached()
        {
            _ = World.Plugin;
            var t = WolfAssets.Materials("tierra");
            // Unknown variants and null both resolve to tierra and return the very same cached
            // array, which Assert.Same checks by reference.
            Assert.Same(t, WolfAssets.Materials("lava"));
            Assert.Same(t, WolfAssets.Materials(null));
            Assert.Equal("wolf_base_tierra", t[0].GetTexture("_BaseColorMap").name);
            Assert.Equal("wolf_mane_tierra", t[1].GetTexture("_BaseColorMap").name);
        }

        [Fact]
        public void AModelFileNotStartingTsk1IsRefused()
        {
            _ = World.Plugin;
            string dir = Temp(), folder = Plugin.Folder;
            // Twelve bytes whose header is not the one WolfAssets accepts, so Init must refuse the
            // file.
            File.WriteAllBytes(Path.Combine(dir, "BurrowWolf.tsk"), new byte[] { (byte)'G', (byte)'L', (byte)'T', (byte)'F', 1, 0, 0, 0, 0, 0, 0, 0 });
            // The mesh is kept so the test can prove that a refused file leaves the already loaded
            // mesh in place.
            var mesh = WolfAssets.Mesh;
            World.Log.Clear();
            try
            {
                Plugin.Folder = dir;
                WolfAssets.Init();
            }
            finally { Plugin.Folder = folder; }
            Assert.True(World.Logged("BurrowWolf.tsk no es un modelo valido"));
            Assert.False(World.Logged("Modelo cargado"));
            Assert.Same(mesh, WolfAssets.Mesh);
        }

        [Fact]
        public void J4_EnemyIsRegisteredWithPrefabTypeAndBestiary()
        {
            _ = World.Plugin;
            var p = WolfEnemy.Prefab;
            // The prefab's NavMeshAgent is disabled at registration time.
            Assert.False(p.GetComponent<UnityEngine.AI.NavMeshAgent>().enabled);
            Assert.NotNull(p.GetComponent<AudioSource>());
            Assert.NotNull(p.transform.Find("Eye"));
            Assert.Equal("Burrow Wolf", p.transform.Find("ScanNode").GetComponent<ScanNodeProperties>().headerText);
            Assert.Equal(2f, WolfEnemy.Type.PowerLevel);
            Assert.True(WolfEnemy.Type.isOutsideEnemy);
            var se = Enemies.spawnableEnemies.Single(e => e.enemy == WolfEnemy.Type);
            // Rarity 20 under the game's own outside spawns, together with the bestiary entry
            // reached by the keyword wolf.
            Assert.Equal(20, se.rarity);
            Assert.Equal(Enemies.SpawnType.Outside, se.spawnType);
            Assert.StartsWith("BURROW WOLF", se.terminalNode.displayText);
            Assert.Contains("Scientific name", se.terminalNode.displayText);
            Assert.Equal("wolf", se.infoKeyword.word);
        }

        [Fact]
        public void RegistrationRarityIsRarityOnlyUnderTheGameSpawns()
        {
            World.NewMoon();
            var type = WolfEnemy.Type;
            var prefab = WolfEnemy.Prefab;
            // These counts let the finally block trim exactly the entries and prefabs that the
            // Register calls below append.
            int n = Enemies.spawnableEnemies.Count, np = NetworkPrefabs.Registered.Count;
            // Sets the spawn system and rarity, registers again, and returns the rarity of the
            // newest entry for the current WolfEnemy.Type. Last is used because every call appends
            // a new entry.
            int Register(string system, int rarity)
            {
                Plugin.SpawnSystem.Value = system;
                Plugin.Rarity.Value = rarity;
                WolfEnemy.Register();
                return Enemies.spawnableEnemies.Last(e => e.enemy == WolfEnemy.Type).rarity;
            }
            try
            {
                // Worked cases: juego with 7 gives 7, juego with -5 is clamped to 0, and propio
                // with 7 gives 0 and logs that the own spawner is in use.
                Assert.Equal(7, Register("juego", 7));
                Assert.Equal(0, Register("juego", -5));
                Assert.Equal(0, Register("propio", 7));
                Assert.True(World.Logged("spawner propio"));
            }
            finally
            {
                // Undoes the extra registrations, destroys the extra prefabs and restores Type and
                // Prefab. A fresh moon then rebuilds the normal state.
                Enemies.spawnableEnemies.RemoveRange(n, Enemies.spawnableEnemies.Count - n);
                foreach (var go in NetworkPrefabs.Registered.Skip(np)) UnityEngine.Object.Destroy(go);
                NetworkPrefabs.Registered.RemoveRange(np, NetworkPrefabs.Registered.Count - np);
                WolfEnemy.Type = type;
                WolfEnemy.Prefab = prefab;
                World.NewMoon();
            }
        }

        [Fact]
        public void J5_RoundGetsOneDirectorAndWatchPacketsReachTheWolf()
        {
            var moon = World.NewMoon();
            Assert.Single(moon.Round.GetComponents<WolfDirector>());
            // Calling Start again through reflection must not add a second director to the round.
            typeof(StartOfRound).GetMethod("Start", Any).Invoke(moon.Round, null);
            Engine.Step(0.02f);
            Assert.Single(moon.Round.GetComponents<WolfDirector>());
            // Behind the player, who faces +z: the local player doesn't watch it.
            var w = World.Spawn(new Vector3(50f, 0f, -30f));
            // The private map of watching clients, keyed by client id.
            var watchers = F<Dictionary<int, float>>(w, "watchers");
            Assert.Empty(watchers);
            // A Watch message from client 0 carrying this wolf's network id must add client 0 to
            // the map, even though no one watches it locally.
            World.Deliver(0, WolfNet.MessageKind.Watch, w.NetworkObjectId, 1);
            Assert.True(watchers.ContainsKey(0));
        }

        [Fact]
        public void J6_OwnSpawnerPicksTerritoriesAndSpawnsThemLater()
        {
            // Chance=1 makes this a wolf day on the own spawner.
            Day("Spawning.SpawnSystem=propio", "Spawning.Chance=1");
            float t0 = Time.time;
            Assert.True(World.Logged("Luna 7 Prado (Prado): 91 nodos exteriores"));
            // Parses the decision line into the wolf count and the list of territory centres
            // written as (x, y, z).
            var m = Regex.Match(World.Log.First(l => l.Contains("Hoy hay")), @"Hoy hay (\d+) lobo\(s\)\. Territorios: (.*)$");
            int n = int.Parse(m.Groups[1].Value);
            // InvariantCulture keeps the dot as the decimal separator whatever the machine's
            // locale.
            var spots = Regex.Matches(m.Groups[2].Value, @"\(([-\d.]+), ([-\d.]+), ([-\d.]+)\)").Select(v => new Vector3(
                float.Parse(v.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(v.Groups[2].Value, CultureInfo.InvariantCulture),
                float.Parse(v.Groups[3].Value, CultureInfo.InvariantCulture))).ToList();
            Assert.InRange(n, 1, 3);
            Assert.Equal(n, spots.Count);
            foreach (var s in spots)
            {
                // Every territory lies at least 35 m from the origin and passes CanBurrow.
                Assert.True(s.magnitude >= 35f, s.ToString());
                Assert.True(WolfTerrain.CanBurrow(s, out _), s.ToString());
            }
            Assert.Equal(0, Wolves);
            // The wolves come later: the spawn line must appear between about 10 s and 40 s after
            // landing, and the 0.1 s margins absorb the step size.
            Assert.True(World.RunUntil(() => World.Logged("lobo(s) en sus territorios"), 41f));
            Assert.InRange(Time.time - t0, 9.9f, 40.1f);
            // One more step lets the spawned wolves show up in the count.
            Engine.Step(0.02f);
            Assert.Equal(n, Wolves);
            // Each wolf's TerritoryCenter lies within 0.5 m of one of the announced spots.
            foreach (var w in WolfEnemy.All) Assert.Contains(spots, s => Vector3.Distance(s, w.TerritoryCenter) < 0.5f);
        }

        [Fact]
        public void DecideHonoursMoonsChanceAndGround()
        {
            // The Moons entry "7 PRADO " matches the moon logged as "7 Prado", so the matching
            // ignores case and surrounding spaces.
            Day("Spawning.SpawnSystem=propio", "Spawning.Chance=1", "Spawning.Moons=Vow, 7 PRADO ");
            Assert.True(World.Logged("Hoy hay"));
            // A moon missing from the list still gets its census line but no decision line.
            Day("Spawning.SpawnSystem=propio", "Spawning.Chance=1", "Spawning.Moons=Vow,Titan");
            Assert.True(World.Logged("Luna 7 Prado"));
            Assert.False(World.Logged("Hoy"));
            Day("Spawning.SpawnSystem=propio", "Spawning.Chance=0");
            Assert.True(World.Logged("Hoy no hay lobos en esta luna"));
            // MaxWolves=1 caps the day's count at one.
            Day("Spawning.SpawnSystem=propio", "Spawning.Chance=1", "Spawning.MaxWolves=1");
            Assert.True(World.Logged("Hoy hay 1 lobo(s)"));
            // A roof over the whole moon: every node fails CanBurrow, though the census sees open ground.
            var moon = World.NewMoon("Spawning.SpawnSystem=propio", "Spawning.Chance=1");
            // An 8 m high roof, 400 m square, covers every node, so no territory can be dug.
            Moon.Box("Techo", "Untagged", new Vector3(40f, 8f, 0f), new Vector3(400f, 0.5f, 400f), 0);
            moon.Landed();
            Engine.Step(0.02f);
            Assert.True(World.Logged("Sin terreno excavable para un territorio"));
            Assert.False(World.Logged("Hoy hay"));
        }

        [Fact]
        public void J7_GameSpawnDrawsTheWolfAndTheDirectorStaysOut()
        {
            var moon = World.NewMoon();
            // Under the game spawner, the wolf sits in the level's outside enemies with rarity 20.
            Assert.Equal(20, moon.Level.OutsideEnemies.Single(e => e.enemyType == WolfEnemy.Type).rarity);
            moon.Land();
            Engine.Step(0.02f);
            Assert.Equal(1, Wolves);
            Assert.False(World.Logged("Hoy"));
        }

        [Fact]
        public void J8_TestModeSpawnsAWolfAheadOfThePlayerThatCyclesClips()
        {
            // TestDistance 3 is below the 8 m minimum checked at the end.
            var moon = World.NewMoon("Testing.TestMode=true", "Testing.TestDistance=3");
            // On open grass, so the spot aimed at can itself be dug.
            moon.Player.transform.position = new Vector3(30f, 0f, 0f);
            moon.Player.transform.rotation = Quaternion.LookRotation(Vector3.right);
            moon.Landed();
            Engine.Step(0.02f);
            Assert.True(World.Logged("Prueba: territorio en"));
            // No wolf after 2.9 s, but one after 3.1 s, so the test wolf appears about 3 s after
            // landing.
            World.Run(2.9f);
            Assert.Equal(0, Wolves);
            World.Run(0.2f);
            var w = WolfEnemy.All.Single();
            Assert.True(WolfTerrain.CanBurrow(w.transform.position, out _));
            // The visual's private clip field must hold a different clip 3.5 s later.
            string first = F<WolfAssets.Clip>(w.Visual, "clip").Name;
            World.Run(3.5f);
            Assert.NotEqual(first, F<WolfAssets.Clip>(w.Visual, "clip").Name);
            // At least 8 m ahead, even with TestDistance 3.
            Vector3 d = w.transform.position - moon.Player.transform.position;
            // Height is dropped so that both the angle and the distance are horizontal. 7.99
            // leaves room for float error on 8.
            d.y = 0f;
            Assert.True(Vector3.Angle(moon.Player.transform.forward, d) < 30f, d.ToString());
            Assert.True(d.magnitude >= 7.99f, d.ToString());
        }

        [Fact]
        public void J9_ASpawnedWolfTakesTheVariantOfItsGround()
        {
            World.NewMoon();
            // At (50, 0, 10) the ground is grass, so the wolf takes pasto and logs it.
            var w = World.Spawn(new Vector3(50f, 0f, 10f));
            Assert.Equal("pasto", w.Visual.Variant);
            Assert.True(World.Logged("-> variante pasto"));
        }

        [Fact]
        public void CanBurrowRejectsEachReasonAndSummaryClears()
        {
            World.NewMoon();
            int layer = LayerMask.NameToLayer("Default");
            // Each box causes one reject reason: a 45° ramp gives slope, an 8 m roof gives roof
            // above, a 3.8 m rock block gives rock above, and a thin wall beside the point gives
            // wall.
            Moon.Box("Rampa", "Grass", new Vector3(50f, 1f, 30f), new Vector3(6f, 1f, 6f), layer).transform.rotation = Quaternion.Euler(45f, 0f, 0f);
            Moon.Box("Techo", "Untagged", new Vector3(70f, 8f, 30f), new Vector3(4f, 0.5f, 4f), layer);
            Moon.Box("Capa", "Rock", new Vector3(110f, 2.1f, 30f), new Vector3(4f, 3.8f, 4f), layer);
            Moon.Box("Muro", "Untagged", new Vector3(50.65f, 1.5f, 70f), new Vector3(0.5f, 3f, 4f), layer);
            // RejectSummary also resets the counts, so this call clears rejections left over from
            // moon setup.
            WolfTerrain.RejectSummary();
            // Asked from y 2, CanBurrow still reports the ground at y 0.
            Assert.True(WolfTerrain.CanBurrow(new Vector3(50f, 2f, 50f), out var g));
            Assert.Equal(0f, g.y, 3);
            Assert.Equal("(ninguno)", WolfTerrain.RejectSummary());
            // The six points give, in order: no ground, non-natural ground, slope, roof, rock
            // above and wall. That is one count per reason in the summary below.
            foreach (var p in new[] { new Vector3(500f, 0f, 500f), Vector3.zero, new Vector3(50f, 0f, 30f),
                new Vector3(70f, 0f, 30f), new Vector3(110f, 0f, 30f), new Vector3(50f, 0f, 70f) })
                Assert.False(WolfTerrain.CanBurrow(p, out _), p.ToString());
            Assert.Equal("sin suelo=1 suelo no natural=1 pendiente=1 techo encima=1 roca o terreno encima=1 pared o estructura=1 ",
                WolfTerrain.RejectSummary());
            Assert.Equal("(ninguno)", WolfTerrain.RejectSummary());
            // Relaxed limits let the 45° slope and the roof 8 m up pass.
            Assert.True(WolfTerrain.CanBurrow(new Vector3(50f, 0f, 30f), out _, true));
            Assert.True(WolfTerrain.CanBurrow(new Vector3(70f, 0f, 30f), out _, true));
        }

        [Fact]
        public void GroundTagsDecideDiggingNaturalGroundAndVariant()
        {
            World.NewMoon();
            // Unknown tags count as diggable. Concrete and the empty tag do not.
            foreach (var t in new[] { "Grass", "Mud", "Unknown" }) Assert.True(WolfTerrain.Diggable(t), t);
            foreach (var t in new[] { "Concrete", "" }) Assert.False(WolfTerrain.Diggable(t), t);
            // A plain box collider is not natural ground, while a TerrainCollider is. The origin
            // fails as well.
            Moon.Box("Caja", "Untagged", new Vector3(3000f, 0f, 0f), Vector3.one, 0);
            new GameObject("Terreno").AddComponent<TerrainCollider>().transform.position = new Vector3(5000f, 0f, 0f);
            bool Natural(float x, float z) => WolfTerrain.GroundAt(new Vector3(x, 0f, z), out var h) && WolfTerrain.NaturalGround(h);
            Assert.True(Natural(50f, 10f));
            Assert.True(Natural(5000f, 0f));
            Assert.False(Natural(0f, 0f));
            Assert.False(Natural(3000f, 0f));
            // Dirt and Mud map to null, so these tags choose no variant of their own.
            var v = new Dictionary<string, string>
            {
                ["Grass"] = "pasto", ["Snow"] = "nieve", ["Gravel"] = "roca", ["Concrete"] = "roca", ["Catwalk"] = "roca",
                ["Rock"] = "roca", ["Sand"] = "desierto", ["Dirt"] = null, ["Mud"] = null,
            };
            foreach (var kv in v) Assert.Equal(kv.Value, WolfTerrain.VariantForTag(kv.Key));
        }

        [Fact]
        public void PickVariantHonoursForcedSnowyAndDesertMoons()
        {
            var moon = World.NewMoon();
            Vector3 far = new Vector3(-1000f, 0f, 0f), rock = new Vector3(1000f, 0f, 1000f), grass = new Vector3(50f, 0f, 10f);
            Moon.Box("Roca", "Rock", rock + Vector3.down * 0.5f, new Vector3(50f, 1f, 50f), 0);
            // Where nothing is found, the result is tierra. Rock gives roca, and snow footprints
            // on the level give nieve.
            Assert.Equal("tierra", WolfTerrain.PickVariant(far));
            Assert.Equal("roca", WolfTerrain.PickVariant(rock));
            moon.Level.levelIncludesSnowFootprints = true;
            Assert.Equal("nieve", WolfTerrain.PickVariant(far));
            moon.Level.levelIncludesSnowFootprints = false;
            // A listed desert moon overrides rock but not grass. The moon name again ignores case
            // and spaces.
            Plugin.DesertMoons.Value = "Assurance, 7 prado";
            Assert.Equal("desierto", WolfTerrain.PickVariant(far));
            Assert.Equal("desierto", WolfTerrain.PickVariant(rock));
            Assert.Equal("pasto", WolfTerrain.PickVariant(grass));
            // A forced variant is trimmed and case-insensitive, and it beats both rock and the
            // desert list. An unknown forced name such as lava is ignored.
            Plugin.ForceVariant.Value = " Nieve ";
            Assert.Equal("nieve", WolfTerrain.PickVariant(rock));
            Plugin.ForceVariant.Value = "lava";
            Assert.Equal("desierto", WolfTerrain.PickVariant(rock));
        }

        [Fact]
        public void RouteDistanceMeasuresToTheShipEntranceSegment()
        {
            World.NewMoon();
            var e = UnityEngine.Object.FindObjectOfType<EntranceTeleport>();
            e.transform.position = new Vector3(40f, 0f, 0f);
            // Heights are ignored. (20, 5, 10) lies 10 m sideways from the segment between the
            // origin and the entrance at x 40. Points past either end measure to that endpoint: 20
            // m for x 60, and 5 m for (-3, 0, 4) from the origin.
            Assert.Equal(10f, WolfDirector.RouteDistance(new Vector3(20f, 5f, 10f)), 3);
            Assert.Equal(20f, WolfDirector.RouteDistance(new Vector3(60f, 0f, 0f)), 3);
            Assert.Equal(5f, WolfDirector.RouteDistance(new Vector3(-3f, 0f, 4f)), 3);
            e.isEntranceToBuilding = false;
            // Without a building entrance the result is the fixed 999.
            Assert.Equal(999f, WolfDirector.RouteDistance(new Vector3(20f, 5f, 10f)));
        }

        [Fact]
        public void SpawnSystemSpellings()
        {
            World.NewMoon();
            // Spellings are trimmed and case-insensitive: OWN and Propio both mean the own
            // spawner, and juego means the game's.
            foreach (var (s, game) in new[] { (" OWN ", false), ("Propio", false), ("juego", true) })
            {
                Plugin.SpawnSystem.Value = s;
                Assert.Equal(game, Plugin.UseGameSpawns);
            }
            // Restores juego so that later tests run on the game spawner.
            Plugin.SpawnSystem.Value = "juego";
        }
    }
}
