using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace BurrowWolf
{
    /// <summary>
    /// BepInEx names the config file after this GUID, so changing it starts a fresh config.
    /// </summary>
    [BepInPlugin("bravinex.burrowwolf", "Burrow Wolf", "1.0.0")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static string Folder;

        private readonly Harmony harmony = new Harmony("bravinex.burrowwolf");

        internal static ConfigEntry<bool> TestMode;
        internal static ConfigEntry<float> TestDistance;
        internal static ConfigEntry<string> ForceVariant;
        internal static ConfigEntry<float> Size;
        internal static ConfigEntry<string> DesertMoons;
        internal static ConfigEntry<float> Chance;
        internal static ConfigEntry<float> TerritoryRadius;
        internal static ConfigEntry<float> PeripheryRadius;
        internal static ConfigEntry<float> ShipDistance;
        internal static ConfigEntry<int> MaxWolves;
        internal static ConfigEntry<int> Rarity;
        internal static ConfigEntry<string> SpawnSystem;
        // "own" = the mod's own territory spawner; anything else = the game's
        // normal outdoor spawn system.
        internal static bool UseGameSpawns
        {
            get
            {
                // Trimmed and case-insensitive: "propio" or "own" selects the mod's spawner, and
                // anything else, including the default "juego" or a typo, uses the game's spawns.
                string v = SpawnSystem.Value.Trim();
                return !string.Equals(v, "propio", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(v, "own", StringComparison.OrdinalIgnoreCase);
            }
        }
        internal static ConfigEntry<string> Moons;
        internal static ConfigEntry<float> UndergroundSpeed;
        internal static ConfigEntry<float> LeapRange;
        internal static ConfigEntry<float> CommitTime;
        internal static ConfigEntry<float> RetreatSeconds;
        internal static ConfigEntry<float> RecoverMin;
        internal static ConfigEntry<float> RecoverMax;
        internal static ConfigEntry<float> PerceptionRadius;
        internal static ConfigEntry<int> Damage;
        internal static ConfigEntry<int> Health;
        internal static ConfigEntry<bool> ScanWhileBuried;
        internal static ConfigEntry<float> StressRate;
        internal static ConfigEntry<float> StressDecay;
        internal static ConfigEntry<bool> DebugLines;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<float> HowlDistance;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Sounds and other files are searched under the folder holding the plugin DLL,
            // subfolders included.
            Folder = Path.GetDirectoryName(Info.Location);
            var c = Config;
            TestMode = ConfigBinder.Bind(c, "Prueba", "ModoPrueba", false,
                "Para probar: al aterrizar aparece un lobo cerca del jugador y recorre sus animaciones y poses de melena. Se apaga solo cada vez que inicias el juego.",
                "For testing: after landing a wolf appears near the player and cycles through its animations and mane poses. Turns itself off every time you start the game.");
            // Cleared straight after binding, so a true saved in the file never takes effect; only
            // a change made while the game runs turns test mode on.
            if (TestMode.Value)
            {
                TestMode.Value = false;
                Log.LogInfo("[BurrowWolf] ModoPrueba estaba activo en la config: se apago al iniciar");
            }
            TestDistance = ConfigBinder.Bind(c, "Prueba", "DistanciaPrueba", 7f,
                "Distancia (metros) delante del jugador a la que aparece el lobo de prueba.",
                "Distance (meters) in front of the player where the test wolf appears.");
            ForceVariant = ConfigBinder.Bind(c, "Prueba", "ForzarVariante", "",
                "Vacio = automatica segun el suelo. Si no: tierra, pasto, nieve, roca o desierto.",
                "Empty = automatic from the ground. Otherwise: tierra (dirt), pasto (grass), nieve (snow), roca (rock) or desierto (desert).");
            Size = ConfigBinder.Bind(c, "Aspecto", "Tamano", 1.25f,
                "Escala del lobo (1 = unos 2 m de largo).",
                "Wolf scale (1 = about 2 m long).");
            // Set once the old defaults have been bumped, so a value chosen after that stays.
            var bumped = ConfigBinder.Bind(c, "Interno", "ValoresActualizados", false,
                "No editar: se activa tras actualizar una vez los valores por defecto antiguos.",
                "Do not edit: turns on once the old default values have been updated.");
            // One-time bump for configs written with the old 1.0 default.
            if (!bumped.Value && Mathf.Approximately(Size.Value, 1f)) Size.Value = 1.25f;
            DesertMoons = ConfigBinder.Bind(c, "Aspecto", "LunasDesierto", "Assurance,Offense",
                "Lunas desérticas (separadas por coma). Muchas usan el mismo suelo que las rocosas, asi que aqui se indica cuales llevan la variante desierto.",
                "Desert moons (comma separated). Many share the same ground tag as rocky moons, so this list says which ones use the desert variant.");
            SpawnSystem = ConfigBinder.Bind(c, "Aparicion", "Sistema", "juego",
                "juego = aparece con el sistema normal de enemigos de exterior (poder 2, usa Rareza). propio = spawner del mod con territorios (usa Probabilidad y MaximoLobos). Requiere reiniciar el juego.",
                "juego (game) = spawns through the normal outdoor enemy system (power 2, uses Rarity). propio (own) = the mod's own spawner with territories (uses Chance and MaxWolves). Requires a game restart.");
            Rarity = ConfigBinder.Bind(c, "Aparicion", "Rareza", 20,
                "Peso de aparicion en el sistema del juego (como los demas enemigos de exterior). 0 = nunca. Requiere reiniciar el juego.",
                "Spawn weight in the game system (like other outdoor enemies). 0 = never. Requires a game restart.");
            Chance = ConfigBinder.Bind(c, "Aparicion", "Probabilidad", 0.35f,
                "Probabilidad (0 a 1) de que aparezcan lobos cada dia en una luna con exterior.",
                "Chance (0 to 1) that wolves appear each day on an outdoor moon.");
            MaxWolves = ConfigBinder.Bind(c, "Aparicion", "MaximoLobos", 3,
                "Maximo de lobos por dia (las lunas grandes pueden tener mas de uno).",
                "Maximum wolves per day (big moons can have more than one).");
            Moons = ConfigBinder.Bind(c, "Aparicion", "Lunas", "",
                "Lunas donde puede aparecer, separadas por coma. Vacio = todas las lunas con exterior.",
                "Moons where it can appear, comma separated. Empty = every outdoor moon.");
            TerritoryRadius = ConfigBinder.Bind(c, "Aparicion", "RadioTerritorio", 25f,
                "Radio (m) de la zona principal de caza.", "Radius (m) of the main hunting zone.");
            PeripheryRadius = ConfigBinder.Bind(c, "Aparicion", "RadioPeriferia", 45f,
                "Radio (m) de la zona periferica.", "Radius (m) of the peripheral zone.");
            ShipDistance = ConfigBinder.Bind(c, "Aparicion", "DistanciaNave", 35f,
                "Distancia minima (m) entre la nave y el centro de un territorio. Tampoco embosca a menos de 14 m de la nave.",
                "Minimum distance (m) between the ship and a territory center. It also never ambushes within 14 m of the ship.");
            UndergroundSpeed = ConfigBinder.Bind(c, "Caza", "VelocidadSubterranea", 8f,
                "Velocidad bajo tierra (m/s). Sube un poco con cada impacto.",
                "Underground speed (m/s). Rises a bit with each hit.");
            LeapRange = ConfigBinder.Bind(c, "Caza", "AlcanceSalto", 8.5f,
                "Distancia maxima del salto (m).", "Maximum leap distance (m).");
            CommitTime = ConfigBinder.Bind(c, "Caza", "PreparacionSalto", 0.6f,
                "Segundos con el hocico afuera antes de saltar (baja con el impulso, minimo 0.45).", "Seconds with the snout out before leaping (drops with momentum, minimum 0.45).");
            Damage = ConfigBinder.Bind(c, "Caza", "Dano", 30,
                "Dano de cada mordida al acertar el salto.",
                "Damage of each bite when the leap lands.");
            Health = ConfigBinder.Bind(c, "Caza", "Vida", 3,
                "Golpes de pala para matarlo (solo es vulnerable mientras huye tras fallar).",
                "Shovel hits to kill it (it is only vulnerable while fleeing after a miss).");
            RetreatSeconds = ConfigBinder.Bind(c, "Caza", "SegundosRetirada", 3f,
                "Segundos que huye por la superficie tras fallar (vulnerable).", "Seconds it flees on the surface after a miss (vulnerable).");
            RecoverMin = ConfigBinder.Bind(c, "Caza", "RecuperacionMin", 8f,
                "Recuperacion minima tras fallar (s).", "Minimum recovery after a miss (s).");
            RecoverMax = ConfigBinder.Bind(c, "Caza", "RecuperacionMax", 14f,
                "Recuperacion maxima tras fallar (s).", "Maximum recovery after a miss (s).");
            PerceptionRadius = ConfigBinder.Bind(c, "Caza", "RadioPercepcion", 40f,
                "Distancia (m) a la que siente las vibraciones de los pasos.", "Distance (m) at which it feels footstep vibrations.");
            // One-time bumps for configs written with the old defaults.
            if (!bumped.Value && Mathf.Approximately(CommitTime.Value, 0.8f)) CommitTime.Value = 0.6f;
            if (!bumped.Value && MaxWolves.Value == 2) MaxWolves.Value = 3;
            if (!bumped.Value && Mathf.Approximately(RecoverMin.Value, 12f)) RecoverMin.Value = 8f;
            if (!bumped.Value && Mathf.Approximately(RecoverMax.Value, 20f)) RecoverMax.Value = 14f;
            if (!bumped.Value && Mathf.Approximately(PerceptionRadius.Value, 32f)) PerceptionRadius.Value = 40f;
            bumped.Value = true;
            ScanWhileBuried = ConfigBinder.Bind(c, "Caza", "EscanerEnterrado", false,
                "Si el escaner lo detecta mientras esta enterrado. Apagado = hay que reconocer la cresta a simple vista.",
                "Whether the scanner detects it while buried. Off = you must recognize the crest by eye.");
            StressRate = ConfigBinder.Bind(c, "Estres", "Multiplicador", 1f,
                "Multiplica lo rapido que se estresa al ser observado (1 observador = 5/s, maximo 100).",
                "Multiplies how fast it gets stressed while watched (1 watcher = 5/s, max 100).");
            StressDecay = ConfigBinder.Bind(c, "Estres", "Recuperacion", 1.5f,
                "Estres que pierde por segundo cuando nadie lo mira.",
                "Stress lost per second when nobody watches it.");
            DebugLines = ConfigBinder.Bind(c, "Depuracion", "Lineas", false,
                "Dibuja el territorio, la prediccion y el salto (solo en el host). Para probar.",
                "Draws the territory, prediction and leap (host only). For testing.");
            Volume = ConfigBinder.Bind(c, "Sonido", "Volumen", 1f,
                "Volumen general del lobo (0 a 1).", "Overall wolf volume (0 to 1).");
            HowlDistance = ConfigBinder.Bind(c, "Sonido", "DistanciaAullido", 50f,
                "El lobo solo aulla si no hay ningun jugador a menos de esta distancia (m). El aullido se oye de muy lejos.",
                "The wolf only howls if no player is within this distance (m). The howl can be heard from very far.");

            // Every config entry above is bound before any of these run; Harmony patches go on
            // last, after the enemy is registered.
            LoadSounds();
            WolfAssets.Init();
            WolfEnemy.Register();
            harmony.PatchAll();
            Log.LogInfo("[BurrowWolf] v1.0.0 cargado");
        }

        // name_N.ogg files are grouped under "name"; a random one is picked
        // from each group.
        internal static readonly Dictionary<string, List<AudioClip>> Sounds = new Dictionary<string, List<AudioClip>>();

        private static void LoadSounds()
        {
            // Sorting gives each group the same clip order on every run.
            var files = new List<string>(Directory.GetFiles(Folder, "*.ogg", SearchOption.AllDirectories));
            files.Sort();
            foreach (string path in files)
            {
                string name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
                // "howl_2" and "HOWL_3" both go under "howl"; "step_a" stays its own key, and a
                // leading underscore with no text before it never splits.
                int dash = name.LastIndexOf('_');
                string key;
                if (dash > 0 && int.TryParse(name.Substring(dash + 1), out _))
                    key = name.Substring(0, dash);
                else key = name;
                AudioClip clip = LoadClip(path);
                // A file that fails to load is left out, so its group may have fewer clips or not
                // exist.
                if (clip == null) continue;
                List<AudioClip> list;
                if (!Sounds.TryGetValue(key, out list)) Sounds[key] = list = new List<AudioClip>();
                list.Add(clip);
            }
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, List<AudioClip>> p in Sounds) sb.Append($"{p.Key}={p.Value.Count} ");
            Log.LogInfo($"[BurrowWolf] Sonidos: {sb}");
        }

        internal static AudioClip Sound(string key)
        {
            List<AudioClip> list;
            // Null when the group is missing or empty, so callers must handle no sound.
            if (!Sounds.TryGetValue(key, out list) || list.Count == 0) return null;
            // The integer Range excludes its upper bound, so any index in the list can come up.
            return list[UnityEngine.Random.Range(0, list.Count)];
        }

        // Vorbis files go through UnityWebRequest with Unity's own decoder,
        // waiting up to 10 seconds for each one.
        private static AudioClip LoadClip(string path)
        {
            try
            {
                // Windows backslashes become forward slashes so the path forms a valid file URI.
                using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/'), AudioType.OGGVORBIS))
                {
                    ((DownloadHandlerAudioClip)www.downloadHandler).streamAudio = false;
                    UnityWebRequestAsyncOperation op = www.SendWebRequest();
                    Stopwatch sw = Stopwatch.StartNew();
                    // Blocks the calling thread, polling every 2 ms; a file still loading after 10
                    // s fails the Success check below and is skipped.
                    while (!op.isDone && sw.ElapsedMilliseconds < 10000)
                        Thread.Sleep(2);
                    if (www.result != UnityWebRequest.Result.Success)
                    {
                        Log.LogError($"[BurrowWolf] Error cargando {path}: {www.error}");
                        return null;
                    }
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
                    // The name keeps its number suffix, e.g. "howl_2", so single clips stay
                    // distinguishable.
                    clip.name = Path.GetFileNameWithoutExtension(path);
                    return clip;
                }
            }
            catch (Exception e)
            {
                Log.LogError($"[BurrowWolf] Error cargando {path}: {e.Message}");
                return null;
            }
        }

        internal static string FindFile(string name, bool optional = false)
        {
            string flat = Path.Combine(Folder, name);
            // A file directly in the plugin folder wins over any copy found deeper.
            if (File.Exists(flat)) return flat;
            foreach (string f in Directory.GetFiles(Folder, name, SearchOption.AllDirectories)) return f;
            // Optional files return null without an error; callers get null either way.
            if (!optional) Log.LogError($"[BurrowWolf] No se encontro el archivo {name}");
            return null;
        }
    }
}
