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
        // A level matches a flag named like its object name (e.g. "VowLevel"); other levels count as Modded.
        [Flags]
        public enum LevelTypes
        {
            None = 0,
            ExperimentationLevel = 1 << 0,
            AssuranceLevel = 1 << 1,
            VowLevel = 1 << 2,
            Vanilla = ExperimentationLevel | AssuranceLevel | VowLevel,
            Modded = 1 << 10,
            All = -1,
        }

        internal static bool Matches(LevelTypes flags, SelectableLevel level)
        {
            if (flags == LevelTypes.All) return true;
            if (level.name != null && Enum.IsDefined(typeof(LevelTypes), level.name))
            {
                var t = (LevelTypes)Enum.Parse(typeof(LevelTypes), level.name);
                if (t != LevelTypes.None && (t & LevelTypes.Vanilla) == t) return (flags & t) != 0;
            }
            return (flags & LevelTypes.Modded) != 0;
        }
    }

    public static class Enemies
    {
        public enum SpawnType
        {
            Default,
            Daytime,
            Outside,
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

        // Called by the game stand-in when a round starts: each registered enemy goes once into the
        // matching levels' list for its spawn type.
        internal static void AddToLevels(SelectableLevel[] levels)
        {
            if (levels == null) return;
            foreach (var level in levels)
            {
                if (level == null) continue;
                foreach (var se in spawnableEnemies)
                {
                    if (se.enemy == null || !Levels.Matches(se.levelFlags, level)) continue;
                    var list = se.spawnType == SpawnType.Outside ? level.OutsideEnemies
                        : se.spawnType == SpawnType.Daytime ? level.DaytimeEnemies : level.Enemies;
                    if (list.Exists(e => e.enemyType == se.enemy)) continue;
                    list.Add(new SpawnableEnemyWithRarity { enemyType = se.enemy, rarity = se.rarity });
                }
            }
        }
    }
}
