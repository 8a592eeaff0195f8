// Stand-in for LethalLib (LethalLib.Modules): network prefab creation and enemy registration into the game's levels.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        // Stand-in for the network manager's prefab list.
        public static readonly List<GameObject> Registered = new List<GameObject>();

        public static GameObject CreateNetworkPrefab(string name)
        {
            var go = new GameObject(name);
            // Inactive first, so components added later don't wake up on the prefab itself.
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<NetworkObject>();
            Registered.Add(go);
            return go;
        }
    }

    public static class Levels
    {
        [Flags]
        public enum LevelTypes
        {
            None = 0,
            All = -1,
        }
    }

    public static class Enemies
    {
        public enum SpawnType
        {
            Outside = 2,
        }

        public class SpawnableEnemy
        {
            public EnemyType enemy;
            public int rarity;
            public Levels.LevelTypes levelFlags;
            public SpawnType spawnType;
            public TerminalNode terminalNode;
            public TerminalKeyword infoKeyword;
        }

        public static readonly List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags,
            SpawnType spawnType, TerminalNode infoNode, TerminalKeyword infoKeyword)
        {
            spawnableEnemies.Add(new SpawnableEnemy
            {
                enemy = enemy, rarity = rarity, levelFlags = levelFlags, spawnType = spawnType,
                terminalNode = infoNode, infoKeyword = infoKeyword,
            });
        }

        // Called by the game stand-in when a round starts: each registered outside enemy goes once into
        // the outside-enemy list of the levels its flags name.
        internal static void AddToLevels(SelectableLevel[] levels)
        {
            foreach (var level in levels)
            {
                foreach (var se in spawnableEnemies)
                {
                    if (se.spawnType != SpawnType.Outside || se.levelFlags == Levels.LevelTypes.None) continue;
                    if (level.OutsideEnemies.Exists(e => e.enemyType == se.enemy)) continue;
                    level.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = se.enemy, rarity = se.rarity });
                }
            }
        }
    }
}
