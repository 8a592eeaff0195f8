// The loader's and the game's part for the example and the tests: loads the plug-in as the mod loader
// does, and builds a small outdoor moon with a ship, a main entrance, outside AI nodes and one player.
using System;
using System.IO;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace BurrowWolf.Example
{
    public static class Loader
    {
        // The loader's config folder is BepInEx/config under the working directory.
        public static Plugin LoadPlugin(string configFolder = null)
        {
            Paths.ConfigPath = configFolder ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        // "Section.Key=value", as an in-game config editor sets it.
        public static bool Apply(Plugin plugin, string setting)
        {
            int dot = setting.IndexOf('.'), eq = setting.IndexOf('=');
            return dot > 0 && eq > dot
                && plugin.Config.TrySet(setting.Substring(0, dot), setting.Substring(dot + 1, eq - dot - 1), setting.Substring(eq + 1));
        }
    }

    public sealed class Moon
    {
        public static readonly Vector3 ShipAt = Vector3.zero;
        public static readonly Vector3 EntranceAt = new Vector3(80f, 0f, 0f);

        public StartOfRound Round;
        public RoundManager Rounds;
        public SelectableLevel Level;
        public PlayerControllerB Player;
        public TimeOfDay Clock;

        public static Moon Build()
        {
            var m = new Moon();
            int ground = LayerMask.NameToLayer("Default");
            // 20 m tiles of grass, one in five of gravel, with a concrete pad under the ship.
            for (int x = -5; x < 9; x++)
                for (int z = -5; z < 5; z++)
                    Box("Suelo", (x + z) % 5 == 0 ? "Gravel" : "Grass", new Vector3(x * 20f + 10f, -0.5f, z * 20f + 10f), new Vector3(20f, 1f, 20f), ground);
            Box("Plataforma", "Concrete", new Vector3(0f, -0.4f, 0f), new Vector3(16f, 1f, 16f), ground);
            // The facility's front wall behind the entrance, a few rocks and a fence.
            Box("Fachada", "Concrete", new Vector3(88f, 5f, 0f), new Vector3(6f, 10f, 40f), ground);
            Box("Roca", "Rock", new Vector3(30f, 1f, 35f), new Vector3(4f, 2f, 3f), ground);
            Box("Roca", "Rock", new Vector3(55f, 1.5f, -38f), new Vector3(5f, 3f, 4f), ground);
            Box("Valla", "Wood", new Vector3(20f, 1f, -45f), new Vector3(12f, 2f, 0.3f), ground);

            var ship = new GameObject("Elevador").transform;
            ship.position = ShipAt;
            var entrance = Inactive("EntradaPrincipal").AddComponent<EntranceTeleport>();
            entrance.transform.position = EntranceAt;
            entrance.entranceId = 0;
            entrance.isEntranceToBuilding = true;
            entrance.gameObject.SetActive(true);

            // Outside AI nodes every 10 m, all within 40 m of the ship-entrance route.
            var nodes = new System.Collections.Generic.List<GameObject>();
            for (float x = -20f; x <= 100f; x += 10f)
                for (float z = -30f; z <= 30f; z += 10f)
                {
                    var node = new GameObject("OutsideAINode");
                    node.transform.position = new Vector3(x, 0f, z);
                    nodes.Add(node);
                }

            m.Level = ScriptableObject.CreateInstance<SelectableLevel>();
            m.Level.PlanetName = "7 Prado";
            m.Level.sceneName = "Prado";
            m.Level.planetHasTime = true;
            m.Level.spawnEnemiesAndScrap = true;
            m.Level.maxOutsideEnemyPowerCount = 2;

            new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();

            var body = Inactive("Jugador");
            body.transform.position = new Vector3(8f, 0f, 0f);
            m.Player = body.AddComponent<PlayerControllerB>();
            m.Player.playerUsername = "Jugador";
            m.Player.isPlayerControlled = true;
            var cam = new GameObject("Camara");
            cam.transform.SetParent(body.transform, false);
            cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            m.Player.gameplayCamera = cam.AddComponent<Camera>();
            body.SetActive(true);

            var gnm = Inactive("GameNetworkManager").AddComponent<GameNetworkManager>();
            gnm.localPlayerController = m.Player;
            gnm.gameObject.SetActive(true);

            m.Clock = Inactive("TimeOfDay").AddComponent<TimeOfDay>();
            m.Clock.normalizedTimeOfDay = 0.25f;
            m.Clock.gameObject.SetActive(true);

            m.Rounds = Inactive("RoundManager").AddComponent<RoundManager>();
            m.Rounds.outsideAINodes = nodes.ToArray();
            m.Rounds.gameObject.SetActive(true);

            // StartOfRound's own Start runs on the first frame, and with it the plug-in's patch.
            m.Round = Inactive("StartOfRound").AddComponent<StartOfRound>();
            m.Round.levels = new[] { m.Level };
            m.Round.currentLevel = m.Level;
            m.Round.elevatorTransform = ship;
            m.Round.allPlayerScripts = new[] { m.Player };
            m.Round.gameObject.SetActive(true);
            return m;
        }

        // The ship lands and the game runs its outdoor spawn.
        public void Land()
        {
            Round.inShipPhase = false;
            Round.shipHasLanded = true;
            Rounds.SpawnOutsideEnemies();
        }

        public static void Run(float seconds)
        {
            for (int i = 0; i < Mathf.RoundToInt(seconds * 50f); i++) Engine.Step(0.02f);
        }

        public static GameObject Box(string name, string tag, Vector3 center, Vector3 size, int layer)
        {
            var go = new GameObject(name) { tag = tag, layer = layer };
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        private static GameObject Inactive(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }
    }

    // The local player walks back and forth along the ship-entrance route, looking where it goes.
    public class Walker : MonoBehaviour
    {
        public float Speed = 3.5f;
        private bool outbound = true;

        private void Update()
        {
            var player = GetComponent<PlayerControllerB>();
            if (player.isPlayerDead) return;
            float goalX = outbound ? Moon.EntranceAt.x - 8f : Moon.ShipAt.x + 10f;
            Vector3 goal = new Vector3(goalX, 0f, 0f);
            Vector3 to = goal - transform.position;
            to.y = 0f;
            if (to.magnitude < 0.5f) { outbound = !outbound; return; }
            transform.rotation = Quaternion.LookRotation(to.normalized);
            transform.position = Vector3.MoveTowards(transform.position, goal, Speed * Time.deltaTime);
        }
    }
}
