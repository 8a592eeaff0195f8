// Stand-in for the game's classes (enemies, rounds, levels, players, dead bodies, terminal and scan data).
using System.Collections.Generic;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum CauseOfDeath
{
    Unknown,
    Mauling,
}

public class MiscAnimation
{
}

public class EnemyBehaviourState
{
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public float PowerLevel = 1f;
    public int MaxCount = 1;
    public int numberSpawned;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public bool canDie = true;
    public bool canBeStunned = true;
    public bool canBeDestroyed = true;
    public bool destroyOnDeath;
    public bool canSeeThroughFog;
    public float stunTimeMultiplier = 1f;
    public float doorSpeedMultiplier = 1f;
    public float loudnessMultiplier = 1f;
    public float normalizedTimeInDayToLeave = 1f;
    public int spawnInGroupsOf = 1;
    public AnimationCurve probabilityCurve;
    public AnimationCurve numberSpawnedFalloff;
    public AudioClip[] audioClips;
    public MiscAnimation[] miscAnimations;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public string sceneName;
    public bool planetHasTime = true;
    public bool spawnEnemiesAndScrap = true;
    public bool levelIncludesSnowFootprints;
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public int maxOutsideEnemyPowerCount = 8;
}

public class TerminalNode : ScriptableObject
{
    public bool clearPreviousText;
    public int maxCharactersToType;
    public string creatureName;
    public string displayText;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int nodeType;
    public int minRange;
    public int maxRange;
    public bool requiresLineOfSight;
    public int creatureScanID;
}

public class EntranceTeleport : MonoBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    public float normalizedTimeOfDay;
    public int numberOfHours = 18;

    private void Awake() { Instance = this; }

    private void OnDestroy() { if (Instance == this) Instance = null; }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    private void Awake() { Instance = this; }

    private void OnDestroy() { if (Instance == this) Instance = null; }
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public AudioSource creatureVoice;
    public AudioSource creatureSFX;
    public Transform eye;
    public int enemyHP = 3;
    public float AIIntervalTime = 0.2f;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public SkinnedMeshRenderer[] skinnedMeshRenderers;
    public MeshRenderer[] meshRenderers;
    public bool isEnemyDead;

    public virtual void Start()
    {
        var rm = RoundManager.Instance;
        if (rm != null && !rm.SpawnedEnemies.Contains(this)) rm.SpawnedEnemies.Add(this);
    }

    /// <summary>
    /// Empty here, so DoAIInterval runs only where a subclass calls it; the game's own
    /// EnemyAI.Update calls it every AIIntervalTime seconds.
    /// </summary>
    public virtual void Update()
    {
    }

    public virtual void OnDestroy()
    {
        var rm = RoundManager.Instance;
        if (rm != null) rm.SpawnedEnemies.Remove(this);
    }

    public virtual void DoAIInterval()
    {
    }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (destroy && enemyType != null && enemyType.canBeDestroyed) Destroy(gameObject);
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        KillEnemy(overrideDestroy);
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    // A tool's hit on this collider.
    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (mainScript == null) return false;
        mainScript.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public Rigidbody[] bodyParts;
    public Rigidbody attachedLimb;
    public Transform attachedTo;
    public bool matchPositionExactly;

    // While held, the whole body moves so that the held limb sits at attachedTo.
    private void Update()
    {
        if (attachedLimb == null || attachedTo == null || !matchPositionExactly) return;
        transform.position += attachedTo.position - attachedLimb.transform.position;
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public Transform elevatorTransform;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public int collidersAndRoomMaskAndDefault = LayerMask.GetMask("Default", "Room", "Colliders", "Terrain");

    private void Awake() { Instance = this; }

    // The mod patches this method. The levels get their registered enemies here.
    private void Start()
    {
        if (currentLevel == null && levels.Length > 0) currentLevel = levels[0];
        Enemies.AddToLevels(levels);
    }

    private void OnDestroy() { if (Instance == this) Instance = null; }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public GameObject[] outsideAINodes = new GameObject[0];
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    private void Awake() { Instance = this; }

    private void OnDestroy() { if (Instance == this) Instance = null; }

    public GameObject SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType)
    {
        var go = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        go.SetActive(true);
        var netObj = go.GetComponent<NetworkObject>();
        if (netObj != null) netObj.Spawn();
        enemyType.numberSpawned++;
        return go;
    }

    // The outdoor spawn, run after landing: draws outside enemies by rarity weight while power and
    // MaxCount allow, each at a random outside AI node.
    public void SpawnOutsideEnemies()
    {
        var level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
        if (level == null || outsideAINodes == null || outsideAINodes.Length == 0) return;
        foreach (var e in level.OutsideEnemies)
            e.enemyType.numberSpawned = SpawnedEnemies.FindAll(x => x != null && x.enemyType == e.enemyType).Count;

        float power = 0f;
        var candidates = new List<SpawnableEnemyWithRarity>();
        while (true)
        {
            candidates.Clear();
            int total = 0;
            foreach (var e in level.OutsideEnemies)
            {
                var t = e.enemyType;
                if (e.rarity <= 0 || t == null || t.enemyPrefab == null || t.numberSpawned >= t.MaxCount
                    || power + t.PowerLevel > level.maxOutsideEnemyPowerCount) continue;
                candidates.Add(e);
                total += e.rarity;
            }
            if (total == 0) return;

            int roll = Random.Range(0, total);
            var pick = candidates[candidates.Count - 1];
            foreach (var e in candidates)
            {
                if (roll < e.rarity) { pick = e; break; }
                roll -= e.rarity;
            }
            var node = outsideAINodes[Random.Range(0, outsideAINodes.Length)];
            if (node == null) return;
            SpawnEnemyGameObject(node.transform.position, Random.Range(0f, 360f),
                level.OutsideEnemies.IndexOf(pick), pick.enemyType);
            power += pick.enemyType.PowerLevel;
        }
    }

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f,
        int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        foreach (var enemy in SpawnedEnemies.ToArray())
        {
            if (enemy == null || enemy.isEnemyDead) continue;
            if (Vector3.Distance(enemy.transform.position, noisePosition) > noiseRange) continue;
            enemy.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
        }
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public bool isCrouching;
        // 1 is empty-handed.
        public float carryWeight = 1f;
        public ulong actualClientId;
        public ulong playerClientId;
        public string playerUsername = "Player";
        public Camera gameplayCamera;
        public DeadBodyInfo deadBody;
        public int health = 100;

        // Ragdoll parts left on death, with their offsets from the feet.
        private static readonly (string name, Vector3 offset)[] RagdollParts =
        {
            ("spine.001", new Vector3(0f, 0.95f, 0f)),
            ("spine.004", new Vector3(0f, 1.45f, 0f)),
            ("arm.L", new Vector3(-0.3f, 1.35f, 0f)),
            ("arm.R", new Vector3(0.3f, 1.35f, 0f)),
            ("thigh.L", new Vector3(-0.12f, 0.75f, 0f)),
            ("thigh.R", new Vector3(0.12f, 0.75f, 0f)),
        };

        /// <summary>
        /// Only the amount counts in this stub: sound, cause of death and force are ignored, while
        /// the game uses them for its effects and for the body it leaves.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true,
            CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false,
            Vector3 force = default)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Max(0, health - damageNumber);
            if (health <= 0) KillPlayer();
        }

        private void KillPlayer()
        {
            // The client keeps its player slot (isPlayerControlled) while it spectates.
            isPlayerDead = true;

            var body = new GameObject(playerUsername + " body");
            body.transform.position = transform.position;
            body.transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            var parts = new Rigidbody[RagdollParts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                var part = new GameObject(RagdollParts[i].name);
                part.transform.SetParent(body.transform, false);
                part.transform.localPosition = RagdollParts[i].offset;
                parts[i] = part.AddComponent<Rigidbody>();
            }
            deadBody = body.AddComponent<DeadBodyInfo>();
            deadBody.bodyParts = parts;
        }
    }
}
