/*
 * Runs an outdoor burrowing predator whose decisions are made only on the host, while every peer
 * animates it and checks bites against its own local player. On the host, ServerUpdate builds
 * stress from players who report they are watching, samples players five times a second into
 * per-player tracks, and runs a state machine: Burrowed to Underground to Ambush or Commit, then
 * Leap, then DigDown, Maul or Retreat. SetState only broadcasts a State packet; the state field,
 * stateTime and targetIdx change in OnState (or in KillEnemy), so a transition takes effect when
 * that packet is handled. Clients ease toward Pos packets, play the leap arc from the Leap packet,
 * and send HitMe and Watch packets back, which the host handles in ServerOnHitMe and
 * ServerOnWatch.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using LethalLib.Modules;

namespace BurrowWolf
{
    /// Lobo Excavador: depredador subterráneo.
    /// Detecta a los jugadores por estímulo (pasos, ruido, peso, movimiento),
    /// predice su trayectoria a partir de las observaciones, viaja bajo tierra
    /// interceptándoles o emboscándoles, y salta por sorpresa.
    /// El comportamiento es siempre del host. Los clientes interpolan cuerpo y
    /// animaciones.
    public class WolfEnemy : EnemyAI
    {
        /// <summary>
        /// EnemyType built once in Register and shared by every spawned wolf; the prefab's
        /// WolfEnemy points at it.
        /// </summary>
        internal static EnemyType Type;
        /// <summary>
        /// Network prefab created in Register; the NavMeshAgent, AudioSource, eye and scan node are
        /// added to it before any instance exists.
        /// </summary>
        internal static GameObject Prefab;
        /// <summary>
        /// Every live wolf; Start adds and OnDestroy removes, and Find scans it by network object
        /// id to route incoming packets.
        /// </summary>
        internal static readonly List<WolfEnemy> All = new List<WolfEnemy>();

        // ---------------------------------------------------------------- ESTADOS
        internal enum WolfState
        {
            /// <summary>
            /// These values travel over the network as integers in State packets and are cast back
            /// in OnState, so the declaration order is part of the packet format.
            /// </summary>
            Burrowed, Underground, Ambush, Commit, Leap, DigDown, Retreat, Dead,
            Maul,
        }

        /// <summary>
        /// Sink depth used for Burrowed and Ambush; Underground and DigDown use 1.9. LocalWatch
        /// only counts a look while Visual.Bury is below 1, so this shallow depth keeps the crest
        /// watchable.
        /// </summary>
        internal const float BuryDepth = 0.68f;

        /// La profundidad del hocico en tierra, en vez del vientre.
        internal const float SnoutDepth = 0.4f;

        /// <summary>
        /// Assigned only in OnState and KillEnemy, on the host as well as on clients.
        /// </summary>
        internal WolfState state = WolfState.Burrowed;
        internal WolfVisual Visual;
        internal WolfAudio Audio;
        internal Vector3 TerritoryCenter;

        /// <summary>
        /// Seconds since the last state change, reset in OnState and advanced every frame in
        /// Update; most timeouts (settle, commit, dig, maul, recoil) read it.
        /// </summary>
        float stateTime;
        /// <summary>
        /// Latest server position and yaw; ClientMove eases toward them, and hasNetPos stays false
        /// until the first Pos packet so a client does not pull the body toward an unset value.
        /// </summary>
        Vector3 netPos;
        float netYaw;
        bool hasNetPos;

        /// <summary>
        /// Leap endpoints, filled by Commit on the host and by OnLeap on every peer that gets the
        /// Leap packet.
        /// </summary>
        Vector3 leapFrom;
        Vector3 leapTo;
        /// <summary>
        /// Leap duration, 0.28 s plus one second per 27 m of horizontal distance, set by StartLeap
        /// and OnLeap.
        /// </summary>
        float leapDur;
        /// <summary>
        /// Local time at which this peer received the Leap packet; UpdateLeapPose measures arc
        /// progress from it.
        /// </summary>
        float leapT0;
        /// <summary>
        /// Per-peer guard so the local player is bitten at most once per leap; cleared on entering
        /// Leap and set by BiteLocal or a host HitConfirm.
        /// </summary>
        bool hitThisLeap;
        /// <summary>
        /// Guard so the landing dust burst plays once per leap; reset when ApplyVisual enters Leap.
        /// </summary>
        bool leapLandedFx;

        /// <summary>
        /// Last watching value this peer sent, and when to resend it; LocalWatch sends on every
        /// change and every 0.4 s while watching.
        /// </summary>
        bool localWatching;
        float nextWatchSend;

        /// <summary>
        /// Trigger box on the rig that reports player contact, and the scan node object that
        /// ApplyVisual switches on and off per state.
        /// </summary>
        BoxCollider body;
        GameObject scanGo;

        /// <summary>
        /// Chain counter from 0 to 3: raised by each non-fatal bite, cleared on a kill, a miss or a
        /// lost fixation; it speeds underground travel, shortens the commit and shrinks the aim
        /// error.
        /// </summary>
        int momentum;
        /// <summary>
        /// Host-only agitation from 0 to 100; reaching 100 while hidden forces ImpulsiveAttack.
        /// </summary>
        float stress;
        float nextPlan;
        /// <summary>
        /// Random wait after an ambush starts before the wolf will leap at prey that is not moving.
        /// </summary>
        float ambushPatience;
        float nextHowl;
        float nextReplan;
        /// <summary>
        /// Last time prey was sensed in core or periphery; 90 s without one lets DriftTerritory
        /// move the territory.
        /// </summary>
        float lastOpportunity;
        float nextDrift;
        Vector3 lastSeenAny;
        bool hasSeenAny;
        /// <summary>
        /// Set when the next DigDown should end by relocating to a blind spot around relocateFrom
        /// rather than staying put.
        /// </summary>
        bool relocatePending;
        /// <summary>
        /// True while ImpulsiveAttack's underground dash is in progress; it multiplies UgSpeed by
        /// 1.5 and halves the bury wait in MoveUnderground.
        /// </summary>
        bool rushing;
        /// <summary>
        /// After a non-fatal bite the wolf keeps skidding along skidDir for the first 0.5 s of
        /// DigDown.
        /// </summary>
        bool digMomentum;
        /// <summary>
        /// Whether the accepted bite report said the victim died; EndLeap then chooses Maul instead
        /// of DigDown.
        /// </summary>
        bool leapKilled;
        /// <summary>
        /// Corpse held in the mouth during Maul; ReleaseBody clears its attachment fields.
        /// </summary>
        DeadBodyInfo maulBody;
        float nextMaulGrowl;

        /// <summary>
        /// Retreat data: the point fled from, plus the position and count used by the stuck check
        /// every 0.8 s.
        /// </summary>
        Vector3 retreatFrom;
        Vector3 lastStuckPos;
        float nextStuckCheck;
        int stuckChecks;

        /// <summary>
        /// Next host perception pass, at 0.2 s intervals.
        /// </summary>
        float nextThink;
        /// <summary>
        /// Earliest time a planned or opportunistic attack may start from Burrowed.
        /// </summary>
        float nextAttack;
        float nextPosSync;
        float nextStressSync;
        float nextWander;
        /// <summary>
        /// Underground travel target. Outside Retreat, destIsAmbush marks an ambush dig; during
        /// Retreat, PlanRetreatRoute reuses it to mean the NavMeshAgent drives the run.
        /// </summary>
        Vector3 dest;
        bool destIsAmbush;
        /// <summary>
        /// Time after which ThinkAmbush gives up; 9 s for moving prey and 12 s for still prey from
        /// arrival.
        /// </summary>
        float ambushLimit;
        /// <summary>
        /// Builds while the ambush target moves away; past 1.2 it can abort the ambush.
        /// </summary>
        float approachTimer;
        /// <summary>
        /// Set by ServerOnHitMe when a bite for the current leap is accepted; EndLeap reads it to
        /// choose the outcome.
        /// </summary>
        bool leapHit;
        /// <summary>
        /// Marks a stress-driven attack, after which EndLeap resets stress to zero.
        /// </summary>
        bool impulsive;
        /// <summary>
        /// Host-side health, float so HitEnemy can subtract force; only hits during Retreat lower
        /// it.
        /// </summary>
        float hp;
        float nextNoSpotLog;

        /// <summary>
        /// Retreat route waypoints and the index of the one being chased; the last entry is always
        /// the goal.
        /// </summary>
        int routeIdx;
        /// <summary>
        /// Current retreat speed, ramped up and down by UpdateRetreat and copied into agent.speed
        /// when the agent drives.
        /// </summary>
        float runSpeed;
        /// <summary>
        /// Horizontal leap direction, used for the post-bite skid in DigDown and the recoil skid at
        /// the start of Retreat.
        /// </summary>
        Vector3 skidDir;
        /// <summary>
        /// Whether StartAgentRoute has run for this route; false makes UpdateRetreat start it once
        /// the recoil ends.
        /// </summary>
        bool agentRouted;
        /// <summary>
        /// Stops PlanRetreatRoute from starting the agent while StartRetreat plans during the
        /// recoil.
        /// </summary>
        bool inRecoilPlan;
        /// <summary>
        /// Length of the recoil skid at the start of Retreat, shared by UpdateRetreat and
        /// RetreatVisuals.
        /// </summary>
        const float RecoilTime = 0.4f;

        /// <summary>
        /// Stress on this peer as 0..1, from Stress packets; drives bristling and breathing only in
        /// hidden states.
        /// </summary>
        float stressNet;
        /// <summary>
        /// Previous frame pose and smoothed speed and yaw rate, used by RetreatVisuals to animate
        /// from observed motion on any peer.
        /// </summary>
        Vector3 lastVisPos;
        float lastVisYaw;
        float visSpeed;
        float visYawRate;
        /// <summary>
        /// Schedules the over-the-shoulder glances during Retreat.
        /// </summary>
        float nextGlance;
        float glanceUntil;

        /// <summary>
        /// Debug lines for core radius, periphery radius and current plan, made lazily by
        /// DrawDebug.
        /// </summary>
        LineRenderer dbgTerritory;
        LineRenderer dbgPeriph;
        LineRenderer dbgPlan;

        /// <summary>
        /// Per-player tracks keyed by index in allPlayerScripts; Perceive drops a track when its
        /// player stops being targetable.
        /// </summary>
        readonly Dictionary<int, Track> tracks = new Dictionary<int, Track>();
        /// <summary>
        /// Player index to the last time that player reported watching; a report counts for 0.8 s.
        /// </summary>
        readonly Dictionary<int, float> watchers = new Dictionary<int, float>();
        /// <summary>
        /// Current prey index, -1 for none; set by Plan, the strike paths and OnState.
        /// </summary>
        int targetIdx = -1;
        /// <summary>
        /// Prey locked on after a bite; while set, Plan and OpportunisticStrike ignore every other
        /// track.
        /// </summary>
        int fixation = -1;
        /// <summary>
        /// Reference player and ring radii for the next BlindSpot search; each caller sets its own
        /// range.
        /// </summary>
        int relocateFrom = -1;
        float relocateMin = 6f;
        float relocateMax = 11f;
        /// <summary>
        /// Starts at -1 so the first stress change above 2 is always sent.
        /// </summary>
        float lastStressSent = -1f;
        /// <summary>
        /// Starts high so the first ambush sample never counts as the prey moving away.
        /// </summary>
        float lastTargetDist = 999f;
        /// <summary>
        /// Player index from the accepted bite report, -1 when nothing has bitten this leap.
        /// </summary>
        int leapVictim = -1;
        /// <summary>
        /// Retreat waypoints built by PlanRetreatRoute.
        /// </summary>
        readonly List<Vector3> route = new List<Vector3>();

        /// <summary>
        /// Per-player memory: a raw sample each perception pass for speed, and up to 10 timed
        /// observations added only when the player is sensed.
        /// </summary>
        class Track
        {
            internal Vector3 LastSample;
            internal float LastSampleTime;
            internal float Speed;
            internal readonly List<(Vector3 p, float t)> Obs = new List<(Vector3 p, float t)>();
            /// <summary>
            /// -999 when empty so every "seen recently" age check fails.
            /// </summary>
            internal float LastObs => Obs.Count > 0 ? Obs[Obs.Count - 1].t : -999f;
            /// <summary>
            /// Zero when empty; callers check Obs.Count before reading it.
            /// </summary>
            internal Vector3 LastPos => Obs.Count > 0 ? Obs[Obs.Count - 1].p : Vector3.zero;
        }

        /// <summary>
        /// Configured size floored at 0.2; scales ranges, hit volumes, arc height and run speed.
        /// </summary>
        float Scale => Mathf.Max(0.2f, Plugin.Size.Value);
        /// <summary>
        /// Base speed times 12% per momentum point and 1.5 while rushing; base 8 at momentum 2
        /// gives 8 × 1.24 = 9.92 m/s, or 14.88 while rushing.
        /// </summary>
        float UgSpeed => Plugin.UndergroundSpeed.Value * (1f + 0.12f * momentum) * (rushing ? 1.5f : 1f);
        /// <summary>
        /// Commit windup, 0.1 s shorter per momentum point but never under 0.45 s; a setting of 0.8
        /// gives 0.8, 0.7, 0.6, 0.5.
        /// </summary>
        float CommitDur => Mathf.Max(0.45f, Plugin.CommitTime.Value - 0.1f * momentum);
        /// <summary>
        /// Aim scatter radius: 1.6, 1.2, 0.8 m for momentum 0 to 2, and the 0.5 floor at momentum
        /// 3.
        /// </summary>
        float PredError => Mathf.Max(0.5f, 1.6f - 0.4f * momentum);
        /// <summary>
        /// Distance at which the wolf commits: leap range capped at 6.5 m, then scaled; a leap
        /// range of 9 at size 1.2 gives 7.8 m.
        /// </summary>
        float CommitRange => Mathf.Min(Plugin.LeapRange.Value, 6.5f) * Scale;

        // ------------------------------------------------------------ INICIALIZACIÓN

        internal static void Register()
        {
            // Registers a network prefab under this name, so host and clients build the same
            // object.
            Prefab = NetworkPrefabs.CreateNetworkPrefab("BurrowWolf");

            // WolfEnemy is added first so the lines below can fill its EnemyAI fields.
            var wolf = Prefab.AddComponent<WolfEnemy>();

            // El NavMeshAgent solo se usa en la huida: en el subsuelo es el script
            // quien mueve al lobo.
            var agent = Prefab.AddComponent<NavMeshAgent>();
            // Kept off at spawn; only the retreat turns it on, and Start disables it again on
            // every instance.
            agent.enabled = false;
            agent.speed = 9f;
            agent.acceleration = 30f;
            agent.angularSpeed = 720f;
            agent.radius = 0.6f;
            agent.height = 1.2f;
            // Assigned to the EnemyAI field so base code and this class share the same agent.
            wolf.agent = agent;

            var voice = Prefab.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.spatialBlend = 1f;
            // One AudioSource serves as both voice and SFX.
            wolf.creatureVoice = voice;
            wolf.creatureSFX = voice;

            // Eye point ahead of and above the root, assigned to EnemyAI.eye.
            var eye = new GameObject("Eye").transform;
            eye.SetParent(Prefab.transform, false);
            eye.localPosition = new Vector3(0f, 0.6f, 0.9f);
            wolf.eye = eye;

            // Nodo de escaneo: ApplyVisual lo activa o desactiva según el estado.
            var scanGo = new GameObject("ScanNode") { layer = LayerMask.NameToLayer("ScanNode") };
            // Under the root so it follows the wolf; Start finds it again by the name "ScanNode".
            scanGo.transform.SetParent(Prefab.transform, false);
            scanGo.transform.localPosition = new Vector3(0f, 0.7f, 0.2f);
            var col = scanGo.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.size = new Vector3(1f, 1f, 2f);
            var node = scanGo.AddComponent<ScanNodeProperties>();
            // Header in the configured language; the same translation names the enemy type.
            node.headerText = ConfigBinder.Translate("Lobo Excavador", "Burrow Wolf");
            node.subText = "";
            node.nodeType = 1;
            node.minRange = 1;
            node.maxRange = 60;
            node.requiresLineOfSight = true;
            node.creatureScanID = -1;

            // Enemy type built at runtime; PowerLevel, MaxCount and the outside flag feed the
            // game's spawn budget when game spawns are used.
            Type = ScriptableObject.CreateInstance<EnemyType>();
            Type.name = "BurrowWolfType";
            Type.enemyName = ConfigBinder.Translate("Lobo Excavador", "Burrow Wolf");
            Type.enemyPrefab = Prefab;
            Type.PowerLevel = 2f;
            Type.MaxCount = 3;
            Type.isOutsideEnemy = true;
            Type.isDaytimeEnemy = false;
            Type.canDie = true;
            // Cannot be stunned; HitEnemy alone decides what a hit does.
            Type.canBeStunned = false;
            Type.canBeDestroyed = true;
            // Not destroyed on death; KillEnemy leaves the body in the Dead pose where it fell.
            Type.destroyOnDeath = false;
            Type.canSeeThroughFog = false;
            Type.stunTimeMultiplier = 1f;
            Type.doorSpeedMultiplier = 1f;
            Type.loudnessMultiplier = 1f;
            Type.normalizedTimeInDayToLeave = 1f;
            Type.spawnInGroupsOf = 1;
            // Flat curves, so spawn chance and group falloff do not change over the day.
            Type.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            Type.numberSpawnedFalloff = AnimationCurve.Constant(0f, 1f, 1f);
            Type.audioClips = Array.Empty<AudioClip>();
            Type.miscAnimations = Array.Empty<MiscAnimation>();

            wolf.enemyType = Type;
            // Overwritten in Start with the configured health.
            wolf.enemyHP = 3;
            // Base interval value; DoAIInterval is empty and the AI runs from Update instead.
            wolf.AIIntervalTime = 0.2f;
            // Empty arrays so base EnemyAI code that loops over them finds nothing.
            wolf.enemyBehaviourStates = new EnemyBehaviourState[0];
            wolf.skinnedMeshRenderers = new SkinnedMeshRenderer[0];
            wolf.meshRenderers = new MeshRenderer[0];

            // Bestiary entry for the ship terminal, text picked by the configured language.
            var terminal = ScriptableObject.CreateInstance<TerminalNode>();
            terminal.clearPreviousText = true;
            terminal.maxCharactersToType = 35;
            terminal.creatureName = Type.enemyName;
            terminal.displayText = ConfigBinder.Translate(
                "BURROW WOLF\n\nNivel de peligro según Sigurd: 65%*\n\nNombre científico: Lupus fossor\n\nLos lobos excavadores son mamíferos carnívoros que presentan adaptaciones inusuales para la vida subterránea. Sus extremidades delanteras poseen una musculatura desarrollada y largas garras curvas, capaces de remover grandes cantidades de tierra en poco tiempo. Su característica más distintiva es una gruesa cresta de pelaje irregular que sobresale del suelo cuando permanecen enterrados, confundiéndose fácilmente con la vegetación circundante.\n\nA diferencia de otros cánidos, los lobos excavadores son animales solitarios y altamente territoriales. Pasan gran parte de su vida ocultos bajo tierra, desplazándose entre diferentes puntos de su territorio. Se cree que son capaces de anticipar los movimientos de sus presas, ya que se han registrado ataques en lugares considerablemente alejados de donde fueron detectados por última vez. Rara vez persiguen a sus víctimas por la superficie, prefiriendo realizar saltos repentinos desde el suelo y desaparecer inmediatamente después.\n\nResulta curioso que estos animales parezcan evitar atacar cuando son observados directamente. Sin embargo, la exposición prolongada a la mirada de otros individuos parece provocarles una respuesta de agitación extrema. También se ha observado que, después de herir a una presa, sus ataques posteriores ocurren con intervalos cada vez más cortos. Se desconoce si esto se debe a un aumento de agresividad o a una mayor familiaridad con los movimientos de la víctima.\n\nSi encuentra una formación de pelaje sobresaliendo del suelo, evite acercarse innecesariamente. Golpearla parece obligar al animal a cambiar de posición, aunque no se han observado lesiones durante estos encuentros. Los ejemplares que fallan sus ataques suelen huir por la superficie antes de volver a enterrarse.\n\n",
                "BURROW WOLF\n\nSigurd's danger level: 65%*\n\nScientific name: Lupus fossor\n\nBurrow wolves are carnivorous mammals with unusual adaptations for life underground. Their forelimbs have well-developed muscles and long curved claws, able to move large amounts of earth in a short time. Their most distinctive feature is a thick crest of irregular fur that sticks out of the ground while they are buried, easily blending in with the surrounding vegetation.\n\nUnlike other canids, burrow wolves are solitary and highly territorial animals. They spend much of their lives hidden underground, moving between different points of their territory. They are believed to be able to anticipate the movements of their prey, since attacks have been recorded in places considerably far from where they were last detected. They rarely chase their victims on the surface, preferring sudden leaps from the ground before disappearing right after.\n\nCuriously, these animals seem to avoid attacking while being watched directly. However, prolonged exposure to the gaze of other individuals appears to trigger an extreme agitation response. It has also been observed that, after wounding a prey, their following attacks happen at ever shorter intervals. It is unknown whether this is due to increased aggression or greater familiarity with the victim's movements.\n\nIf you find a formation of fur sticking out of the ground, avoid getting close unnecessarily. Hitting it seems to force the animal to change position, although no injuries have been observed during these encounters. Specimens that miss their attacks usually flee on the surface before burrowing again.\n\n");

            // Word typed at the terminal to open the entry, translated the same way.
            var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            keyword.word = ConfigBinder.Translate("lobo", "wolf");
            keyword.isVerb = false;

            // Apariciones: con el sistema del juego la rareza sale de la
            // configuración; si no, rareza 0 y aparece por el spawner propio.
            int rarity = Plugin.UseGameSpawns ? Mathf.Max(0, Plugin.Rarity.Value) : 0;
            // Registers for all level types as an outside enemy with the terminal node and
            // keyword; rarity 0 leaves spawning to the custom spawner.
            Enemies.RegisterEnemy(Type, rarity, Levels.LevelTypes.All,
                Enemies.SpawnType.Outside, terminal, keyword);

            Plugin.Log.LogInfo($"[BurrowWolf] Enemigo registrado (aparicion: " +
                (Plugin.UseGameSpawns ? $"sistema del juego, rareza {rarity}, poder {Type.PowerLevel}" : "spawner propio") + ")");
        }

        /// <summary>
        /// Linear scan by network object id; returns null when no live wolf matches, and skips
        /// destroyed entries.
        /// </summary>
        internal static WolfEnemy Find(ulong id)
        {
            foreach (var w in All)
                if (w != null && w.NetworkObjectId == id) return w;
            return null;
        }

        // ------------------------------------------------------------ CICLO DE VIDA

        public override void Start()
        {
            // base.Start is wrapped so an exception there does not stop the setup below.
            try { base.Start(); }
            catch (Exception e) { Plugin.Log.LogWarning($"[BurrowWolf] EnemyAI.Start: {e.Message}"); }

            // Joined before anything else can fail so Find can route packets to it.
            All.Add(this);

            // The agent stays off until a retreat; underground and leap movement set transform
            // directly.
            if (agent != null) agent.enabled = false;

            // Snaps the spawn to ground if a hit is found, and keeps the raw position otherwise.
            Vector3 p = transform.position;
            // Argument meanings belong to WolfTerrain; the found point becomes the spawn height.
            if (WolfTerrain.GroundAt(p, out var hit, 3f, 10f)) p = hit.point;
            transform.position = p;
            TerritoryCenter = p;
            netPos = p;
            netYaw = transform.eulerAngles.y;

            // Picks the terrain variant around the territory center; it chooses the look and the
            // dust color of every burst.
            string variant = WolfTerrain.PickVariant(TerritoryCenter, 20f);
            // Builds the visual under this transform; Update returns early until it exists.
            Visual = WolfVisual.Create(transform, variant);
            Audio = gameObject.AddComponent<WolfAudio>();
            // Found by the name Register gave it; stays null if absent, and ApplyVisual then skips
            // the toggle.
            scanGo = transform.Find("ScanNode")?.gameObject;

            // Must run after Visual exists, since the collider is parented to Visual.Rig.
            BuildCollider();

            // At least 1 even if the config is 0 or negative.
            hp = Mathf.Max(1, Plugin.Health.Value);
            // Integer copy kept for base EnemyAI code; HitEnemy itself lowers hp.
            enemyHP = (int)hp;

            // Aparece escondido.
            ApplyVisual(WolfState.Burrowed, true);

            // Si nace sobre un suelo que no se puede excavar, se acerca al punto
            // excavable más próximo (solo si está cerca).
            if (IsServer && !WolfTerrain.CanBurrow(transform.position, out _, false) && FindDiggable(transform.position, out var near))
            {
                // Moves only if the found point is within 15 m flat; further away it keeps the
                // spawn and the territory.
                if (Flat(near - transform.position).magnitude < 15f)
                {
                    transform.position = near;
                    TerritoryCenter = near;
                    netPos = near;
                }
            }

            // Host-only timers: first attack no earlier than 6 s, first wander after 30–70 s,
            // first howl after 40–120 s.
            if (IsServer)
            {
                nextAttack = Time.time + 6f;
                nextWander = Time.time + UnityEngine.Random.Range(30f, 70f);
                nextHowl = Time.time + UnityEngine.Random.Range(40f, 120f);
                lastOpportunity = Time.time;
                // Broadcasts the starting state with position and yaw so clients snap to the
                // host's placement.
                SetState(WolfState.Burrowed);
            }

            Plugin.Log.LogInfo($"[BurrowWolf] Lobo aparecio en {transform.position} (host={IsServer}, " +
                $"variante {variant}, territorio {Plugin.TerritoryRadius.Value:0}/{Plugin.PeripheryRadius.Value:0} m)");
        }

        /// <summary>
        /// Gives the wolf a trigger hitbox on the animated rig; the base enemy collision script
        /// forwards contacts to OnCollideWithPlayer.
        /// </summary>
        void BuildCollider()
        {
            // Without a visual there is no rig to hang the box on, so the wolf gets no hitbox.
            if (Visual == null) return;
            // Put on the Enemies layer so weapon hits and player contacts find it.
            var go = new GameObject("WolfBody") { layer = LayerMask.NameToLayer("Enemies") };
            // Parented to the rig so the box follows the leap and the dig pose.
            go.transform.SetParent(Visual.Rig, false);
            // Stored so ApplyVisual and the bite code can toggle it.
            body = go.AddComponent<BoxCollider>();
            // Trigger box about 0.9 × 0.9 × 1.9 m, lifted to body height and pushed slightly
            // forward.
            body.isTrigger = true;
            body.center = new Vector3(0f, 0.6f, 0.1f);
            body.size = new Vector3(0.9f, 0.9f, 1.9f);

            // Rigidbody cinemático para que el trigger reciba los contactos.
            var rb = go.AddComponent<Rigidbody>();
            // Kinematic and without gravity, so the body never falls or gets pushed by physics.
            rb.isKinematic = true;
            rb.useGravity = false;
            // Points the collision detector at this script.
            go.AddComponent<EnemyAICollisionDetect>().mainScript = this;
        }

        /// <summary>
        /// Drops any held corpse, unregisters, and destroys the debug lines before base cleanup.
        /// </summary>
        public override void OnDestroy()
        {
            // Run first so a corpse held during Maul is not left pinned to a destroyed mouth bone.
            ReleaseBody();
            All.Remove(this);
            ClearDebug();
            // Exceptions from base cleanup are swallowed so teardown finishes.
            try { base.OnDestroy(); } catch { }
        }

        /// <summary>
        /// Left empty: all AI runs per frame in Update through ServerUpdate.
        /// </summary>
        public override void DoAIInterval() { }

        /// Ajusta la apariencia en cada frame (postura, animaciones) igual en
        /// host y clientes. El host decide; los clientes interpolan la posición.
        public override void Update()
        {
            // Nothing runs until Start has built the visual.
            if (Visual == null) return;
            // Advanced on every peer so timed poses line up with the host.
            stateTime += Time.deltaTime;

            // The host decides and moves; clients only ease toward the last synced position.
            if (IsServer) ServerUpdate();
            else ClientMove();
            // Runs on the host too, since the host also has a local player who can watch the
            // crest.
            LocalWatch();

            // Every peer plays the arc itself from the leap endpoints and its own start time.
            if (state == WolfState.Leap) UpdateLeapPose();

            // Retreat and Maul drive head yaw and body roll themselves; every other state resets
            // them to neutral.
            if (state == WolfState.Retreat)
            {
                RetreatVisuals();
            }
            else if (state == WolfState.Maul)
            {
                MaulVisuals();
            }
            else
            {
                // Neutral lean and head, with the default head turn speed of 160.
                Visual.RollTarget = 0f;
                Visual.LookYawTarget = 0f;
                Visual.LookSpeed = 160f;
            }
        }

        /// <summary>
        /// Changes nothing locally: it broadcasts the new state with the current position and yaw,
        /// and OnState applies it. The optional target is carried as Extra.
        /// </summary>
        void SetState(WolfState s, int target = -1)
        {
            // Position and yaw ride along so clients snap to the exact spot where the state began.
            WolfNet.Broadcast(new WolfNet.Packet
            {
                Type = WolfNet.MessageKind.State, TargetId = NetworkObjectId, Number = (int)s, Extra = target,
                Origin = transform.position, Strength = transform.eulerAngles.y,
            }, false);
        }

        // ------------------------------------------------------------ SERVIDOR

        void ServerUpdate()
        {
            // A dead wolf makes no decisions.
            if (state == WolfState.Dead) return;

            float now = Time.time;

            // Tensión: mirarlo la sube; sin testigos baja.
            int watchers = CountWatchers();
            // Stress only builds while the crest is showing (Burrowed or Ambush); in every other
            // state it decays even if players are looking.
            bool canStress = state == WolfState.Burrowed || state == WolfState.Ambush;
            // Rate per second by watcher count: 1 gives 5, 2 gives 6, 3 or more give 7, times
            // StressRate. At rate 1 one watcher takes 20 s to go from 0 to 100.
            if (watchers > 0 && canStress)
            {
                stress += (watchers == 2 ? 6f : watchers == 1 ? 5f : 7f)
                    * Plugin.StressRate.Value * Time.deltaTime;
            }
            else stress -= Plugin.StressDecay.Value * Time.deltaTime;
            // Kept within 0..100 so the 100 trigger and decay stay bounded.
            stress = Mathf.Clamp(stress, 0f, 100f);
            // Sent only after a change of more than 2 points, and at most every 0.4 s.
            if (now > nextStressSync && Mathf.Abs(stress - lastStressSent) > 2f)
            {
                // Sent value remembered so small drifts are not resent.
                nextStressSync = now + 0.4f;
                lastStressSent = stress;
                WolfNet.Broadcast(new WolfNet.Packet { Type = WolfNet.MessageKind.Stress, TargetId = NetworkObjectId, Strength = stress }, true);
            }

            // Perception runs at 5 Hz.
            if (now > nextThink)
            {
                nextThink = now + 0.2f;
                // Perceive updates tracks and lastOpportunity, which the planners read below.
                Perceive();
            }

            // ¿Sigue en pie la presa de la fijación?
            if (fixation >= 0)
            {
                // WolfNet.Player resolves the index to a player controller, or null.
                var fp = WolfNet.Player(fixation);
                // Dead, disconnected or uncontrolled prey ends the chain.
                if (fp == null || fp.isPlayerDead || !fp.isPlayerControlled)
                {
                    Plugin.Log.LogInfo("[BurrowWolf] Fijacion terminada (presa muerta o desconectada). Impulso perdido.");
                    // Both reset together: the chain is tied to that one prey.
                    fixation = -1; momentum = 0;
                }
            }

            // Aullidos.
            if (now > nextHowl)
            {
                // Timer rerolled to 70–160 s whether or not the wolf howls this time.
                nextHowl = now + UnityEngine.Random.Range(70f, 160f);
                // Howls only while hidden, not fixated, from hour 20 on, and with nobody within
                // HowlDistance.
                if (state == WolfState.Burrowed && fixation < 0 && HourOfDay() >= 20f && !PlayerNear(Plugin.HowlDistance.Value))
                {
                    WolfNet.Broadcast(new WolfNet.Packet { Type = WolfNet.MessageKind.Howl, TargetId = NetworkObjectId }, false);
                    Plugin.Log.LogInfo("[BurrowWolf] Aullido");
                }
            }

            // Al 100 el lobo estalla solo.
            if (stress >= 100f && (state == WolfState.Burrowed || state == WolfState.Ambush) && stateTime > 0.3f)
            {
                // Forces an attack on the closest watcher or nearest player; the state switch is
                // skipped this frame.
                ImpulsiveAttack();
                // Skipping the switch stops a normal plan from running in the same frame.
                return;
            }

            // Per-state host logic; each branch either waits or calls SetState.
            switch (state)
            {
                // Wait, strike, plan, drift or wander.
                case WolfState.Burrowed: ThinkBurrowed(); break;
                // Travel toward dest and settle into Ambush or Burrowed.
                case WolfState.Underground: MoveUnderground(); break;
                // Watch the target and leap when the prediction fits.
                case WolfState.Ambush: ThinkAmbush(); break;
                // The wolf holds its emerged pose for CommitDur, then leaps.
                case WolfState.Commit: if (stateTime >= CommitDur) StartLeap(); break;
                // The leap's last pose (t = 1: landing dust, last bite check) comes before EndLeap
                // moves the state on, as it does on clients.
                case WolfState.Leap: if (stateTime >= leapDur) { UpdateLeapPose(true); EndLeap(); } break;
                // Dig-in after a bite, a kill, a retreat or a wander finish, ending in relocation
                // or Burrowed.
                case WolfState.DigDown:
                    // Tras herir sigue deslizándose con el impulso del salto.
                    if (digMomentum && stateTime < 0.5f)
                    {
                        // k falls from 1 to 0 over 0.5 s, and speed is 6·Scale·k²; at 0.25 s, k =
                        // 0.5 gives 1.5 m/s, so the skid eases out.
                        float k = 1f - stateTime / 0.5f;
                        // Slides along the leap direction while the burrow animation plays.
                        Vector3 ipos = transform.position + skidDir * (6f * Scale * k * k) * Time.deltaTime;
                        // Follows ground height if found, otherwise keeps the current height.
                        if (WolfTerrain.GroundAt(ipos, out var ihit, 2.5f, 8f)) ipos.y = ihit.point.y;
                        transform.position = ipos;
                        SyncPos();
                    }
                    // After 1.6 s of digging, pick where to go next.
                    if (stateTime > 1.6f)
                    {
                        // Skid flag is cleared before any branch so the next DigDown starts clean.
                        digMomentum = false;
                        // A pending relocation goes to a blind spot; otherwise, on ground that
                        // cannot be dug, it moves to nearby diggable ground; failing both it stays
                        // buried here.
                        if (relocatePending && BlindSpot(relocateFrom, out var spot))
                        { relocatePending = false; GoUnderground(spot, false); }
                        else if (!WolfTerrain.CanBurrow(transform.position, out _, false) && FindDiggable(transform.position, out var found))
                        { relocatePending = false; GoUnderground(found, false); }
                        else { relocatePending = false; SetState(WolfState.Burrowed); }
                    }
                    // The relocate flag is cleared on every branch so a later DigDown does not
                    // reuse it.
                    break;
                // Recoil, then surface run along the planned route.
                case WolfState.Retreat: UpdateRetreat(); break;
                // Shakes the corpse for 2.4 s before digging in.
                case WolfState.Maul:
                    // DigDown follows; EndLeap already queued the relocation.
                    if (stateTime > 2.4f) SetState(WolfState.DigDown);
                    break;
            }

            // Host-only debug overlay; clears itself when the setting is off.
            DrawDebug();
        }

        /// <summary>
        /// Samples each player, refreshes speed, scores how noticeable the player is, and records
        /// an observation when the score passes 0.15.
        /// </summary>
        void Perceive()
        {
            // No round means no players, so nothing is sampled.
            var round = StartOfRound.Instance;
            if (round == null) return;
            float now = Time.time;
            float perc = Plugin.PerceptionRadius.Value;

            // Indexes match allPlayerScripts, the same indexes used by tracks, watchers and
            // packets.
            for (int i = 0; i < round.allPlayerScripts.Length; i++)
            {
                var pl = round.allPlayerScripts[i];
                // Players inside, in the ship, in the elevator or dead lose their track, so their
                // old observations cannot drive a plan.
                if (!Targetable(pl))
                {
                    // Removal drops the whole history; a returning player starts fresh.
                    tracks.Remove(i);
                    continue;
                }
                // A new track starts with the current position so the first speed sample is near
                // zero.
                if (!tracks.TryGetValue(i, out var tr))
                {
                    tr = new Track { LastSample = pl.transform.position, LastSampleTime = now };
                    tracks[i] = tr;
                }

                // Raw sample used only for speed; observations are added further down.
                Vector3 p = pl.transform.position;
                // Floor of 0.05 s keeps speed finite if two samples share a time.
                float dt = Mathf.Max(0.05f, now - tr.LastSampleTime);
                // Height is dropped so jumping or slopes do not count as speed.
                Vector3 d = p - tr.LastSample; d.y = 0f;
                // Halfway blend each pass; a jump from 0 to 4 m/s reads 2, then 3, then 3.5.
                tr.Speed = Mathf.Lerp(tr.Speed, d.magnitude / dt, 0.5f);
                tr.LastSample = p;
                tr.LastSampleTime = now;

                // Flat distance, also used by the zone checks.
                float dist = Flat(p - transform.position).magnitude;

                // Estímulo 0..1 por movimiento.
                float stim = 0f;
                // Outside the perception radius, movement gives no stimulus.
                if (dist < perc)
                {
                    // 3.5 m/s counts as a walk, giving 1.
                    float raw = tr.Speed / 3.5f;                 // andar = 1
                    // Crouching keeps 40%, so a crouched walk gives 0.4.
                    if (pl.isCrouching) raw *= 0.4f;             // al agacharse se reduce
                    // Load only counts while moving faster than 0.5 m/s: carryWeight 1.5 adds 0.3.
                    if (tr.Speed > 0.5f) raw += Mathf.Max(0f, pl.carryWeight - 1f) * 0.6f;
                    // Fades linearly to zero at the radius; a walk at half the radius gives 0.5, a
                    // crouched walk there gives 0.2.
                    stim = raw * (1f - dist / perc);
                }

                // Cerca y con rastro reciente cuenta aunque esté quieto.
                if (dist < 7f && tr.Obs.Count > 0 && now - tr.LastObs < 20f)
                    stim = Mathf.Max(stim, 0.5f);

                // At 0.15 or above the player is noticed; a crouched walk past 62.5% of the radius
                // falls below it.
                if (stim > 0.15f)
                {
                    // Last sighting of anyone, used by DriftTerritory.
                    lastSeenAny = p; hasSeenAny = true;
                    // Only sightings in the core (1) or periphery (0.5) reset the drift timer;
                    // outside gives 0.15 and does not.
                    if (ZoneWeight(p, false) >= 0.5f) lastOpportunity = now;
                    // Timestamped position that Velocity and Predict work from.
                    tr.Obs.Add((p, now));
                    // Keeps the last 10 observations, about 2 s at the 5 Hz sampling rate.
                    if (tr.Obs.Count > 10) tr.Obs.RemoveAt(0);
                }
            }
        }

        /// Oído aguzado: un ruido basta aunque no lo pise.
        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness,
            int timesPlayedInOneSpot = 0, int noiseID = 0)
        {
            // Host only; the dead ignore noise.
            if (!IsServer || state == WolfState.Dead) return;
            // Ignores noise beyond 1.3 times the perception radius; with a radius of 20 that is 26
            // m.
            if (Flat(noisePosition - transform.position).magnitude > Plugin.PerceptionRadius.Value * 1.3f) return;

            // A noise is credited to each targetable player within 5 m of it.
            var round = StartOfRound.Instance;
            for (int i = 0; i < round.allPlayerScripts.Length; i++)
            {
                var pl = round.allPlayerScripts[i];
                // Only players within 5 m of the noise are credited.
                if (!Targetable(pl) || Vector3.Distance(pl.transform.position, noisePosition) > 5f) continue;
                // Creates the track if needed, as Perceive does, so a first noise can start a
                // hunt.
                if (!tracks.TryGetValue(i, out var tr))
                {
                    tr = new Track { LastSample = pl.transform.position, LastSampleTime = Time.time };
                    tracks[i] = tr;
                }
                // Adds an observation even for a still player; speed and lastSeenAny are not
                // updated here.
                tr.Obs.Add((pl.transform.position, Time.time));
                // Same 10-entry cap as Perceive.
                if (tr.Obs.Count > 10) tr.Obs.RemoveAt(0);
            }
        }

        /// Busca un punto excavable alrededor del jugador de referencia que
        /// quede fuera de la vista de los jugadores.
        bool BlindSpot(int refPlayer, out Vector3 spot)
        {
            // Falls back to the current position if no candidate passes.
            spot = transform.position;
            // WolfNet.Player returns null for -1, so a missing reference falls back to the wolf's
            // own position.
            var pref = WolfNet.Player(refPlayer);
            // Centers the ring on the reference player when that player can still be targeted.
            Vector3 refPos = pref != null && Targetable(pref) ? pref.transform.position : transform.position;
            var round = StartOfRound.Instance;
            // Best score so far; ok becomes true on the first accepted candidate.
            float best = float.MinValue; bool ok = false;
            // 28 random tries on a ring between relocateMin and relocateMax around the reference.
            for (int attempt = 0; attempt < 28; attempt++)
            {
                float ang = UnityEngine.Random.Range(0f, 360f);
                float r = UnityEngine.Random.Range(relocateMin, relocateMax);
                // Rotated forward vector at radius r gives a point on the ring.
                Vector3 cand = refPos + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * r;
                // Uses the reference height as the probe height for CanBurrow.
                cand.y = refPos.y;
                // Skips points within 14 m of the ship; the zone is weighted as if fixated.
                if (ZoneWeight(cand, fixation >= 0) <= 0f || NearShip(cand)) continue;
                // Tries strict terrain, then permissive; at is the snapped burrow point.
                if (!WolfTerrain.CanBurrow(cand, out var at, false) && !WolfTerrain.CanBurrow(cand, out at, true)) continue;

                // Smallest angle between any nearby player's flat view and the candidate, 180 if
                // no player is within 40 m.
                float facing = 180f;
                for (int i = 0; i < round.allPlayerScripts.Length; i++)
                {
                    var pl = round.allPlayerScripts[i];
                    if (!Targetable(pl)) continue;
                    // Uses the camera when present so the check follows where the player looks.
                    var eye = pl.gameplayCamera != null ? pl.gameplayCamera.transform : pl.transform;
                    // Flat vector from eye to candidate, ignoring height.
                    Vector3 toC = Flat(at - eye.position);
                    // Players over 40 m away do not count as seeing the spot.
                    if (toC.magnitude > 40f) continue;
                    // 0 means someone looks straight at it, 180 means directly behind every
                    // viewer.
                    facing = Mathf.Min(facing, Vector3.Angle(Flat(eye.forward), toC));
                }
                // Being out of view dominates: facing 90° gives 1.0, a core zone adds 0.3, and 30
                // m from the wolf subtracts 0.5, for 0.8.
                float score = facing / 180f * 2f + ZoneWeight(at, true) * 0.3f - Flat(at - transform.position).magnitude / 60f;
                // Keeps the best candidate.
                if (score > best) { best = score; spot = at; ok = true; }
            }
            // Logged only on success; a failure returns false and the caller falls back.
            if (ok) Plugin.Log.LogInfo($"[BurrowWolf] Punto ciego a {Flat(spot - refPos).magnitude:0} m de {Name(refPlayer)}");
            return ok;
        }

        // ------------------------------------------------------ ESTÍMULO Y PRESA

        int NearestPlayer()
        {
            // Returns -1 when no player is targetable.
            var round = StartOfRound.Instance;
            int best = -1; float bd = float.MaxValue;
            for (int i = 0; i < round.allPlayerScripts.Length; i++)
            {
                var pl = round.allPlayerScripts[i];
                if (!Targetable(pl)) continue;
                // Squared distance is enough for comparison.
                float d = (pl.transform.position - transform.position).sqrMagnitude;
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        /// Hora del reloj del juego (la jornada empieza a las 6).
        static float HourOfDay()
        {
            // 0 with no TimeOfDay, which fails the howl's hour 20 check.
            var tod = TimeOfDay.Instance;
            // With 16 hours in a day, normalized 0.875 gives 6 + 14 = 20, the first howling hour.
            return tod == null ? 0f : 6f + tod.normalizedTimeOfDay * tod.numberOfHours;
        }

        /// <summary>
        /// Counts every living controlled player, inside or not, by full 3D distance.
        /// </summary>
        bool PlayerNear(float dist)
        {
            var round = StartOfRound.Instance;
            if (round == null) return false;
            foreach (var pl in round.allPlayerScripts)
                if (pl != null && pl.isPlayerControlled && !pl.isPlayerDead
                    && Vector3.Distance(pl.transform.position, transform.position) < dist) return true;
            return false;
        }

        /// <summary>
        /// Only living, controlled players outdoors and not in the ship room or elevator can be
        /// tracked or attacked.
        /// </summary>
        bool Targetable(PlayerControllerB pl)
        {
            return pl != null && pl.isPlayerControlled && !pl.isPlayerDead
                && !pl.isInsideFactory && !pl.isInHangarShipRoom && !pl.isInElevator;
        }

        /// Velocidad en planta deducida de las dos últimas observaciones
        /// suficientemente separadas en el tiempo.
        Vector3 Velocity(Track tr)
        {
            // Needs at least two observations.
            if (tr.Obs.Count < 2) return Vector3.zero;
            // Newest observation is the end point.
            var to = tr.Obs[tr.Obs.Count - 1];
            // Walks backward to the first observation at least 0.4 s older than the newest.
            for (int i = tr.Obs.Count - 2; i >= 0; i--)
            {
                var from = tr.Obs[i];
                // Pairs closer than 0.4 s are skipped to avoid noisy speeds.
                if (to.t - from.t < 0.4f) continue;
                // Flat velocity; (0,0,0) at t=10 and (3,0,0) at t=11 gives 3 m/s.
                var v = (to.p - from.p) / (to.t - from.t);
                v.y = 0f;
                // Observaciones muy separadas: la media vale la mitad.
                return to.t - from.t > 2f ? v * 0.5f : v;
            }
            // All observations within 0.4 s give zero velocity.
            return Vector3.zero;
        }

        /// <summary>
        /// Extrapolates linearly from the last observation by the lookahead plus how stale that
        /// observation already is.
        /// </summary>
        Vector3 Predict(Track tr, float ahead)
        {
            // Seen 0.3 s ago at 3 m/s, a 1 s lookahead puts prey 3.9 m past its last position.
            return tr.LastPos + Velocity(tr) * (ahead + (Time.time - tr.LastObs));
        }

        /// Peso de una posición según el territorio: núcleo, periferia o fuera.
        float ZoneWeight(Vector3 p, bool fixedPrey)
        {
            // Flat distance from the territory center decides the ring.
            float d = Flat(p - TerritoryCenter).magnitude;
            // Core always weighs 1.
            if (d <= Plugin.TerritoryRadius.Value) return 1f;
            // Periphery weighs 0.8 for fixated prey and 0.5 otherwise.
            if (d <= Plugin.PeripheryRadius.Value) return fixedPrey ? 0.8f : 0.5f;
            // Outside: 0.25 fixated, 0.15 otherwise.
            return fixedPrey ? 0.25f : 0.15f;
        }

        /// <summary>
        /// True within 14 m flat of the ship's elevator transform; false when the round or elevator
        /// is missing.
        /// </summary>
        bool NearShip(Vector3 p)
        {
            var round = StartOfRound.Instance;
            if (round == null || round.elevatorTransform == null) return false;
            // Flat distance, so height differences near the ship do not matter.
            return Flat(p - round.elevatorTransform.position).magnitude < 14f;
        }

        /// <summary>
        /// Decides from Burrowed: an opportunistic strike, then a planned ambush, then a territory
        /// drift, then a wander.
        /// </summary>
        void ThinkBurrowed()
        {
            // Waits 0.5 s after burrowing, then re-decides every 0.25 s.
            if (stateTime < 0.5f || Time.time < nextPlan) return;
            nextPlan = Time.time + 0.25f;
            float now = Time.time;

            // Only strikes from hiding when nobody is watching the crest.
            if (now >= nextAttack && CountWatchers() == 0 && OpportunisticStrike()) return;

            // Once the cooldown has passed, Plan looks for an ambush spot near the best prey.
            if (now >= nextAttack && Plan(out var spot))
            {
                // Travels as an ambush, so arrival switches to Ambush.
                GoUnderground(spot, true);
                return;
            }

            // After 90 s without prey in core or periphery, and at most once a minute, the
            // territory moves.
            if (fixation < 0 && now - lastOpportunity > 90f && now > nextDrift)
            {
                // Next drift no sooner than 60 s.
                nextDrift = now + 60f;
                DriftTerritory();
            }

            // Paseo bajo tierra por su territorio.
            if (fixation < 0 && now > nextWander)
            {
                // Next wander in 20–45 s.
                nextWander = now + UnityEngine.Random.Range(20f, 45f);
                // Random point up to 0.8 of the territory radius from its center.
                if (FindDiggable(TerritoryCenter + Flat(UnityEngine.Random.insideUnitSphere) * Plugin.TerritoryRadius.Value * 0.8f, out var wander))
                    GoUnderground(wander, false);
            }
        }

        /// <summary>
        /// Chooses the best prey from fresh tracks and returns a diggable ambush point: a lateral
        /// intercept for moving prey, or a spot beside still prey.
        /// </summary>
        bool Plan(out Vector3 spot, bool quiet = false)
        {
            // Zero spot on failure; callers only use it when true.
            spot = Vector3.zero;
            float now = Time.time;

            // Mejor presa: zona × movimiento × fiabilidad del último avistamiento.
            int best = -1; float bestScore = 0f;
            // Scores every track, or only the fixated one while a chain is active.
            foreach (var kv in tracks)
            {
                // Fixation restricts planning to one prey.
                if (fixation >= 0 && kv.Key != fixation) continue;
                var tr = kv.Value;
                // No observations means no sighting to plan from.
                if (tr.Obs.Count == 0) continue;
                // Sightings must be under 2.5 s old, or under 6 s for fixated prey.
                if (now - tr.LastObs > (fixation >= 0 ? 6f : 2.5f)) continue;

                // Zone weight of the last sighting; fixation raises the periphery and outside
                // weights.
                float zone = ZoneWeight(tr.LastPos, fixation >= 0);
                // Guard against a non-positive weight.
                if (zone <= 0f) continue;

                // Prey moving under 1.5 m/s scores 1.3, since the direct-ambush branch handles it.
                float mov = Velocity(tr).magnitude < 1.5f ? 1.3f : 1f;
                // Closeness to the wolf against 1.5 times the perception radius; with radius 20,
                // prey 15 m away gives 0.5.
                float fresh = 1f - Mathf.Clamp01(Flat(tr.LastPos - transform.position).magnitude / (Plugin.PerceptionRadius.Value * 1.5f));
                // Core, slow, 15 m away: 1 × 1.3 × (0.3 + 0.5) = 1.04.
                float score = zone * mov * (0.3f + fresh);

                // Highest score wins; ties keep the earlier track.
                if (score > bestScore) { bestScore = score; best = kv.Key; }
            }
            // No fresh prey, no plan.
            if (best < 0) return false;

            // Track of the chosen prey.
            var trk = tracks[best];
            // Chosen prey's velocity decides which branch is used.
            var vel = Velocity(trk);
            // Fixation shifts the zone weights in the checks below.
            bool fix = fixation >= 0;

            // Movimiento → intercepción con apuntado lateral.
            if (vel.magnitude > 1.2f)
            {
                // Unit heading of the prey.
                Vector3 dir = vel.normalized;
                // Horizontal perpendicular to the heading.
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                // Lado: el más cercano al lobo.
                if (Vector3.Dot(side, transform.position - trk.LastPos) < 0f) side = -side;

                // Lookaheads from 1.2 s to 6 s in 0.4 s steps, 13 tries in all; the earliest
                // reachable one wins.
                for (float ahead = 1.2f; ahead <= 6f; ahead += 0.4f)
                {
                    // Predicted position plus a 2.5–4.5 m sideways offset plus random scatter
                    // scaled by momentum.
                    Vector3 aim = Predict(trk, ahead) + side * UnityEngine.Random.Range(2.5f, 4.5f)
                        + Flat(UnityEngine.Random.insideUnitSphere) * PredError;
                    // Seconds underground to reach the aim at current speed.
                    float travel = Flat(aim - transform.position).magnitude / UgSpeed;
                    // Tiene que llegar con margen antes que la presa.
                    if (travel + 0.7f > ahead) continue;
                    // Skips aims near the ship.
                    if (ZoneWeight(aim, fix) <= 0f || NearShip(aim)) continue;
                    // A diggable point near the aim becomes the output spot.
                    if (!FindDiggable(aim, out spot)) continue;

                    // Target is set only when a plan succeeds.
                    targetIdx = best;
                    // The quiet flag silences this log for mid-route replans.
                    if (!quiet)
                        Plugin.Log.LogInfo($"[BurrowWolf] Plan: interceptar a {Name(best)} " +
                            $"(v={vel.magnitude:0.0} m/s) en {ahead:0.0}s, viaje {travel:0.0}s, error {PredError:0.0} m{(fix ? ", fijada" : "")}");
                    // At 10 m/s and 30 m away the trip takes 3 s and needs a lookahead of at least
                    // 3.7, so 4.0 is the first one accepted.
                    return true;
                }
                // No lookahead fits: a rate-limited warning, and no fall back to the still-prey
                // branch.
                NoSpotWarning(best);
                return false;
            }

            // Quieta o lenta → emboscada directa al lado donde está.
            Vector3 to = trk.LastPos + Flat(UnityEngine.Random.insideUnitSphere).normalized * UnityEngine.Random.Range(2.8f, 4.2f);
            // Rejects spots near the ship and spots with no diggable ground nearby.
            if (ZoneWeight(to, fix) <= 0f || NearShip(to) || !FindDiggable(to, out spot))
            {
                // Same rate-limited warning as the moving case.
                NoSpotWarning(best);
                return false;
            }
            // Target set on success, like the intercept branch.
            targetIdx = best;
            // Logged even when quiet is set.
            Plugin.Log.LogInfo($"[BurrowWolf] Plan: emboscada directa a {Name(best)} (lenta o quieta)" + (fix ? ", fijada" : ""));
            return true;
        }

        /// Territorio estéril: mucho tiempo sin una sola presa y el lobo se
        /// reubica hacia lo último que vio (o hacia el camino de la nave).
        void DriftTerritory()
        {
            // New center aims halfway between the old center and the last sighting, or a point
            // from WolfDirector when nothing has been seen.
            Vector3 shift;
            // Prefers the last sensed player position.
            if (hasSeenAny) shift = lastSeenAny;
            else if (!WolfDirector.RoutePoint(out shift)) return; // sin puntos todavía
            // Halfway: a sighting 40 m away moves the wanted center 20 m.
            Vector3 want = Vector3.Lerp(TerritoryCenter, shift, 0.5f);
            // Shifts under 6 m are not worth a move.
            if (Flat(want - TerritoryCenter).magnitude < 6f) return;
            // Needs a diggable point near the wanted center, or nothing changes.
            if (!FindDiggable(want, out var found)) return;
            // Logs the real shift to the diggable point found.
            Plugin.Log.LogInfo($"[BurrowWolf] Sin presas en mucho tiempo: el territorio se desplaza {Flat(found - TerritoryCenter).magnitude:0} m hacia {(hasSeenAny ? "el ultimo rastro" : "el camino de la nave")}");
            // Core and periphery rings now center on the new point.
            TerritoryCenter = found;
            // Resetting the timer stops a new drift for another 90 s.
            lastOpportunity = Time.time;
            // Digs over to the new center as a plain move.
            GoUnderground(found, false);
        }

        /// Ataque de oportunidad: cuando una presa pasa muy cerca sale del
        /// escondite y salta sin planear la emboscada. Devuelve true si saltó.
        bool OpportunisticStrike()
        {
            // Strikes at prey sensed in the last 0.5 s and within 1.4 × CommitRange, aiming where
            // it will be at the end of the commit plus the leap.
            float now = Time.time;
            // First qualifying track wins, in dictionary order.
            foreach (var kv in tracks)
            {
                // Fixation limits the strike to the fixated prey.
                if (fixation >= 0 && kv.Key != fixation) continue;
                var tr = kv.Value;
                if (tr.Obs.Count == 0) continue;
                // Needs a 0.5 s fresh sighting; older data is left to Plan.
                if (now - tr.LastObs > 0.5f) continue; // traza reciente

                // Flat distance to last sighting.
                float dist = Flat(tr.LastPos - transform.position).magnitude;
                // With CommitRange 6.5, prey up to 9.1 m away can trigger.
                if (dist > CommitRange * 1.4f) continue; // solo si está bastante cerca

                // The lookahead is commit time plus the same 0.28 + d/27 leap time StartLeap uses;
                // at 6.5 m and commit 0.8 that is 0.8 + 0.52 = 1.32 s.
                Vector3 aim = Predict(tr, CommitDur + 0.28f + Mathf.Min(dist, CommitRange) / 27f);
                // Flat distance to predicted point.
                float d = Flat(aim - transform.position).magnitude;
                // Landing must be 1.2 m to CommitRange away, so prey about to pass underneath or
                // already out of reach is skipped.
                if (d < 1.2f || d > CommitRange) continue;

                // The strike target drives Commit's landing height and the leap packets.
                targetIdx = kv.Key;
                // Planned strikes do not reset stress.
                impulsive = false;
                Plugin.Log.LogInfo($"[BurrowWolf] Oportunidad: {Name(kv.Key)} pasa cerca, salta desde su escondite");
                // Only 30% of the aim scatter, since the data is fresh.
                Commit(aim + Flat(UnityEngine.Random.insideUnitSphere) * (PredError * 0.3f));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Logs why a seen prey cannot be ambushed, with WolfTerrain's reject counts.
        /// </summary>
        void NoSpotWarning(int prey)
        {
            // At most one warning every 20 s.
            if (Time.time < nextNoSpotLog) return;
            // Cooldown set before logging.
            nextNoSpotLog = Time.time + 20f;
            // RejectSummary reports counts gathered inside WolfTerrain.
            Plugin.Log.LogInfo($"[BurrowWolf] Detecta a {Name(prey)} pero no encuentra un escondite valido cerca de su camino. Rechazos: {WolfTerrain.RejectSummary()}");
        }

        /// Punto excavable alrededor de una posición, lejos de la nave: primero
        /// en terreno estricto y después en el permisivo.
        bool FindDiggable(Vector3 around, out Vector3 point)
        {
            // Pass 0 tries strict terrain, pass 1 the permissive rules.
            for (int pass = 0; pass < 2; pass++)
            {
                // 14 candidates per pass, spreading outward.
                for (int i = 0; i < 14; i++)
                {
                    // The first candidate is the point itself; candidate i lies within 0.8·i m on
                    // pass 0 (up to 10.4 m) and within i m on pass 1 (up to 13 m).
                    Vector3 cand = around + (i == 0 ? Vector3.zero : Flat(UnityEngine.Random.insideUnitSphere) * ((pass == 0 ? 0.8f : 1f) * i));
                    // Every probe uses the input height.
                    cand.y = around.y;
                    // CanBurrow writes the snapped point into the out value.
                    if (WolfTerrain.CanBurrow(cand, out point, pass == 1))
                    {
                        // Accepts any point outside the 14 m ship radius.
                        if (!NearShip(point)) return true;
                        // Slot 6 of the shared counters counts near-ship rejections for
                        // NoSpotWarning.
                        WolfTerrain.Rejects[6]++;
                    }
                }
            }
            // On failure the input comes back unchanged with false.
            point = around;
            return false;
        }

        // --------------------------------------------------------- SUBTERRÁNEO

        void GoUnderground(Vector3 to, bool ambush)
        {
            // Travel target for MoveUnderground.
            dest = to;
            // Decides whether arrival leads to Ambush or Burrowed.
            destIsAmbush = ambush;
            // The agent stays off so it does not fight the script's direct movement.
            if (agent != null) agent.enabled = false;
            // The target is sent only for an ambush; plain moves send -1.
            SetState(WolfState.Underground, ambush ? targetIdx : -1);
        }

        /// <summary>
        /// Moves the wolf straight toward dest underground at UgSpeed, snapping to ground, then
        /// lands in Ambush, Burrowed or an immediate Commit when rushing.
        /// </summary>
        void MoveUnderground()
        {
            // Holds still for the dig-in animation: 0.6 s, or 0.3 s when rushing.
            if (stateTime < (rushing ? 0.3f : 0.6f)) return; // termina la animación de enterrarse

            // Flat offset to the target.
            Vector3 to = Flat(dest - transform.position);
            // Distance covered this frame.
            float step = UgSpeed * Time.deltaTime;

            // Arrives once the target is within one frame's step, so it never overshoots.
            if (to.magnitude <= step)
            {
                // Snaps exactly onto the target, including its height.
                transform.position = dest;

                // An impulsive dash ends in a leap at the player, if that player can still be
                // attacked.
                if (rushing)
                {
                    // Rushing ends on arrival either way.
                    rushing = false;
                    // Target from ImpulsiveAttack.
                    var pl = WolfNet.Player(targetIdx);
                    // Commits straight at the player's current position, with no prediction.
                    if (pl != null && Targetable(pl)) { Commit(pl.transform.position); return; }
                    // Target lost: the attack is dropped and stress goes to 0.
                    impulsive = false; stress = 0f;
                    SetState(WolfState.Burrowed);
                    return;
                }

                // Starts an ambush with fresh timers.
                if (destIsAmbush)
                {
                    // Target's track, or null if gone.
                    var trkA = TrackOf(targetIdx);
                    // Moving prey gets 9 s before the ambush is abandoned, still prey 12 s.
                    ambushLimit = Time.time + (trkA != null && Velocity(trkA).magnitude > 1.2f ? 9f : 12f);
                    // Clears the moving-away checks for the new ambush.
                    approachTimer = 0f; lastTargetDist = 999f;
                    // Patience 0.5–2.2 s, cut by 20% per momentum point; at momentum 3 that is
                    // 0.2–0.88 s.
                    ambushPatience = UnityEngine.Random.Range(0.5f, 2.2f) * (1f - 0.2f * momentum);
                    // Ambush state carries the target to clients.
                    SetState(WolfState.Ambush, targetIdx);
                }
                else SetState(WolfState.Burrowed);
                // Arrival handled; skip the movement step.
                return;
            }

            // Avance por el terreno.
            Vector3 next = transform.position + to.normalized * step;
            // Follows ground height when found, else keeps the current height.
            if (WolfTerrain.GroundAt(next, out var hit, 2.5f, 8f)) next.y = hit.point.y;
            // Direct transform movement, no physics.
            transform.position = next;
            // Turns toward travel at up to 300°/s.
            transform.rotation = Quaternion.RotateTowards(transform.rotation,
                Quaternion.LookRotation(to.normalized), 300f * Time.deltaTime);

            // Si la presa cambia de trayectoria mientras viaja, se replantea el punto.
            if (destIsAmbush && Time.time > nextReplan)
            {
                // Checks for a replan every 1.5 s.
                nextReplan = Time.time + 1.5f;
                // Target's track, or null if gone.
                var trkR = TrackOf(targetIdx);
                // Only replans on a sighting under 0.3 s old.
                if (trkR != null && Time.time - trkR.LastObs < 0.3f)
                {
                    // Where the prey will be 1 s from now.
                    Vector3 predR = Predict(trkR, 1f);
                    // A replan happens only if the prediction has moved more than 9 m from dest
                    // and a quiet Plan succeeds; Plan can also switch targetIdx.
                    if (Flat(predR - dest).magnitude > 9f && Plan(out Vector3 better, true))
                        dest = better;
                }
            }

            // Rate-limited position update for clients.
            SyncPos();
        }

        // --------------------------------------------------------- EMBOSCADA

        Track TrackOf(int idx) { return idx >= 0 && tracks.TryGetValue(idx, out var t) ? t : null; }

        /// <summary>
        /// Each frame in Ambush: abort when the prey is lost or time runs out, hold while watched,
        /// leap when the prediction fits, and abort if the prey keeps moving away.
        /// </summary>
        void ThinkAmbush()
        {
            // Waits 0.5 s after surfacing.
            if (stateTime < 0.5f) return;
            float now = Time.time;

            Track tr = TrackOf(targetIdx);
            // Gives up when the track is gone, the last sighting is over 4 s old, or the ambush
            // time is up.
            if (tr == null || now - tr.LastObs > 4f || now > ambushLimit) { Abort("sin oportunidad clara"); return; }
            // While any player watches, it holds and neither leaps nor aborts; stress builds
            // meanwhile.
            if (CountWatchers() > 0) return;

            // Age of the last sighting.
            float stale = now - tr.LastObs;
            // Flat distance to last sighting.
            float dist = Flat(tr.LastPos - transform.position).magnitude;

            // Salto predictivo: apunta donde estará la presa al terminar la preparación.
            if (stale < 0.5f)
            {
                // Capped, scaled commit distance.
                float range = CommitRange;
                // Same 0.28 + d/27 flight time as StartLeap; at 5.4 m that is 0.48 s.
                float advance = 0.28f + Mathf.Min(dist, range) / 27f;
                // With a 0.8 s commit that predicts 1.28 s ahead.
                Vector3 pred = Predict(tr, CommitDur + advance);
                // Distance from the wolf to the predicted point.
                float aheadDist = Flat(pred - transform.position).magnitude;
                // Leaps at once on moving prey; still prey must first outlast the patience.
                if (Velocity(tr).magnitude > 1.2f || stateTime > ambushPatience)
                {
                    // Needs the landing 1.2 m to CommitRange away and the prey within 1.4 ×
                    // CommitRange.
                    if (aheadDist >= 1.2f && aheadDist <= range && dist <= range * 1.4f)
                    { impulsive = false; Commit(pred + Flat(UnityEngine.Random.insideUnitSphere) * (PredError * 0.3f)); return; }
                }

                // ¿Se aleja? Acumula impaciencia.
                if (dist > lastTargetDist + 0.05f) approachTimer += Time.deltaTime * 5f;
                else approachTimer = 0f;
                // Last distance stored for the next frame.
                lastTargetDist = dist;

                // Five times delta per frame moving away, so about 0.24 s of steady retreat passes
                // 1.2, and only prey beyond full leap range can abort.
                if (approachTimer > 1.2f && dist > Plugin.LeapRange.Value * Scale)
                {
                    // Abort keeps fixation and momentum and may plan a new spot at once.
                    Abort("la presa cambio de trayectoria");
                    return;
                }
            }
        }

        /// <summary>
        /// Forced attack at 100 stress: leaps at once if in range, otherwise dashes underground
        /// toward the player and leaps on arrival.
        /// </summary>
        void ImpulsiveAttack()
        {
            // Prefers a player watching right now, nearest first.
            int w = ClosestWatcher();
            // Falls back to the nearest targetable player.
            if (w < 0) w = NearestPlayer();
            var pl = WolfNet.Player(w);
            // With nobody to attack it drops to 95, so it has to climb back to 100 before trying
            // again.
            if (pl == null || !Targetable(pl)) { stress = 95f; return; } // no hay a quién: sigue en pie

            // Marks the attack as impulsive so stress resets after the leap.
            impulsive = true;
            targetIdx = w;

            // Player's current position.
            Vector3 pp = pl.transform.position;
            // Flat distance to the player.
            float dist = Flat(pp - transform.position).magnitude;
            // Within full leap range it commits straight at the player.
            if (dist <= Plugin.LeapRange.Value * Scale) // ya está a tiro: salta ahora
            {
                // Leaps at the current position, without prediction.
                Commit(pp);
                return;
            }

            // Lejos: se lanza bajo tierra hacia ella y salta al llegar.
            Vector3 step = transform.position + Flat(pp - transform.position).normalized * (dist - 3.5f);
            // Ground snap for the end point; keeps the raw point if none is found.
            if (WolfTerrain.GroundAt(step, out var h, 4f, 10f)) step = h.point;
            // Rushing speeds travel 1.5× and makes arrival commit at once.
            rushing = true;
            Plugin.Log.LogInfo($"[BurrowWolf] Estres al maximo: se lanza bajo tierra hacia {Name(w)} ({dist:0} m)");
            // The dash stops 3.5 m short: a player 20 m away gives a 16.5 m dash.
            dest = step;
            // Not an ambush: arrival goes through the rushing branch.
            destIsAmbush = false;
            if (agent != null) agent.enabled = false;
            // Target sent so clients know the prey.
            SetState(WolfState.Underground, w);
        }

        /// <summary>
        /// Leaves an ambush: tries to plan a new spot at once, otherwise reburrows.
        /// </summary>
        void Abort(string why)
        {
            // Fixation and momentum are kept.
            Plugin.Log.LogInfo($"[BurrowWolf] Emboscada abortada: {why}. Conserva fijacion ({(fixation >= 0 ? Name(fixation) : "ninguna")}) e impulso {momentum}.");
            // A 1.5 s cooldown, which applies if the wolf falls back to Burrowed.
            nextAttack = Time.time + 1.5f;
            // Replans at once without waiting for the cooldown.
            if (Plan(out var spot)) GoUnderground(spot, true);
            else SetState(WolfState.Burrowed);
        }

        // ------------------------------------------------------------- SALTO

        void Commit(Vector3 aim)
        {
            // Flat offset to the aim.
            Vector3 flat = Flat(aim - transform.position);
            // Hard leap cap, full range times scale.
            float maxRange = Plugin.LeapRange.Value * Scale;
            // Longer aims are cut to max range in the same direction.
            if (flat.magnitude > maxRange) flat = flat.normalized * maxRange;
            // Under 1 m the leap is stretched to 1.5 m; an aim on top of the wolf leaps 1.5 m
            // forward.
            if (flat.magnitude < 1f) flat = (flat.magnitude < 0.01f ? transform.forward : flat.normalized) * 1.5f;

            // El aterrizaje se deslizará un poco hacia delante.
            float slide = Mathf.Min(2.6f * Scale, Mathf.Max(0f, FreeDistance(
                transform.position, flat.normalized, flat.magnitude + 3f * Scale) - flat.magnitude - 0.6f));
            // Landing spot plus slide; the slide is the clear space past the aim minus a 0.6 m
            // margin, capped at 2.6·Scale. A 5 m leap with 8 m clear slides 2.4 m.
            Vector3 land = transform.position + flat + flat.normalized * slide;

            // La altura del aterrizaje se ancla a la presa si está más alta.
            var prey = WolfNet.Player(targetIdx);
            // Prey height, or own height if no prey.
            float preyY = prey != null ? prey.transform.position.y : transform.position.y;
            // Starts from the higher of prey and wolf, so a leap onto a ledge does not land inside
            // it.
            land.y = Mathf.Max(preyY, transform.position.y);
            // Ground found within 5 m decides the landing; otherwise it uses the prey's height.
            if (WolfTerrain.TopGround(land, 5f, out var top)) land = top.point;
            else if (prey != null) land.y = preyY;

            // Host's leap end point; StartLeap broadcasts it.
            leapTo = land;
            leapFrom = transform.position;
            // Faces the leap during the windup.
            transform.rotation = Quaternion.LookRotation(flat.normalized);
            Plugin.Log.LogInfo($"[BurrowWolf] Compromiso{(impulsive ? " IMPULSIVO" : "")}: salto hacia {Name(targetIdx)} a {flat.magnitude:0.0} m " +
                $"(preparacion {CommitDur:0.00}s, estres {stress:0})");
            // Commit plus target; StartLeap follows once CommitDur has passed.
            SetState(WolfState.Commit, targetIdx);
        }

        /// <summary>
        /// Starts the leap: clears the bite results, times the flight and sends both endpoints so
        /// every peer plays the same arc.
        /// </summary>
        void StartLeap()
        {
            // Clears hit results from the previous leap.
            leapHit = false;
            leapVictim = -1;
            leapKilled = false;
            // Flat leap length.
            float dist = Flat(leapTo - leapFrom).magnitude;
            // A 6.5 m leap lasts 0.28 + 0.24 = 0.52 s.
            leapDur = 0.28f + dist / 27f;
            // Leap packet with endpoints and duration; each receiver runs the arc from its arrival
            // time.
            WolfNet.Broadcast(new WolfNet.Packet
            {
                Type = WolfNet.MessageKind.Leap, TargetId = NetworkObjectId,
                Origin = leapFrom, Target = leapTo, Strength = leapDur,
            }, false);
            // Leap state carries the target.
            SetState(WolfState.Leap, targetIdx);
        }

        /// <summary>
        /// Settles the leap on landing by its result: a kill leads to Maul, a bite to DigDown and
        /// another attack, a miss to a surface retreat.
        /// </summary>
        void EndLeap()
        {
            // Snaps to the landing point whatever the arc left.
            transform.position = leapTo;

            // Impulsive leaps reset stress whether or not they hit.
            if (impulsive)
            {
                // Both reset so the next change is sent.
                stress = 0f; lastStressSent = 0f;
                WolfNet.Broadcast(new WolfNet.Packet { Type = WolfNet.MessageKind.Stress, TargetId = NetworkObjectId, Strength = 0f }, false);
            }

            // Kill confirmed by the victim's report.
            if (leapHit && leapKilled && leapVictim >= 0)
            {
                Plugin.Log.LogInfo($"[BurrowWolf] Mato a {Name(leapVictim)}: lo sacude y lo suelta");
                // A kill ends the chain.
                fixation = -1; momentum = 0;
                // Waits 10–16 s before the next attack.
                nextAttack = Time.time + UnityEngine.Random.Range(10f, 16f);
                // After mauling, the wolf moves 10–18 m from the nearest player.
                relocatePending = true; relocateFrom = NearestPlayer(); relocateMin = 10f; relocateMax = 18f;
                // Maul targets the victim so every peer grabs the same corpse.
                SetState(WolfState.Maul, leapVictim);
            }
            else if (leapHit)
            {
                // Momentum goes up by one, to at most 3.
                momentum = Mathf.Min(3, momentum + 1);
                // Fixates on the bitten player.
                if (leapVictim >= 0) fixation = leapVictim;

                // Encadena otra emboscada, cada vez antes.
                float delay = momentum == 1 ? UnityEngine.Random.Range(6f, 9f)
                            : momentum == 2 ? UnityEngine.Random.Range(4f, 6f)
                            : UnityEngine.Random.Range(3.5f, 5f);
                // 6–9 s at momentum 1, 4–6 s at 2, 3.5–5 s at 3.
                nextAttack = Time.time + delay;
                Plugin.Log.LogInfo($"[BurrowWolf] Impacto a {Name(leapVictim)}. Fijacion, impulso {momentum}, siguiente emboscada en {delay:0.0}s");

                // Antes del siguiente ataque se reubica lejos de la presa.
                relocatePending = true; relocateFrom = leapVictim;
                // Relocation ring of 6–11 m around the victim.
                relocateMin = 6f; relocateMax = 11f;
                // Skid along the leap.
                skidDir = Flat(leapTo - leapFrom).normalized;
                // Enables the DigDown skid.
                digMomentum = true;
                // Carries fixation as the target.
                SetState(WolfState.DigDown, fixation);
            }
            else
            {
                // No bite reported: logs the miss.
                Plugin.Log.LogInfo("[BurrowWolf] Salto fallido: huye por la superficie (vulnerable). Pierde fijacion e impulso.");
                // A miss ends the chain.
                fixation = -1; momentum = 0;
                // Flees on the surface, where hits can hurt it.
                StartRetreat();
            }
        }

        // ------------------------------------------------------------- HUIDA

        void StartRetreat()
        {
            // Prey, if one was targeted.
            var pl = targetIdx >= 0 ? WolfNet.Player(targetIdx) : null;
            // Flees from the prey; with no prey the point sits behind the wolf, so it runs
            // forward.
            retreatFrom = pl != null ? pl.transform.position : transform.position - transform.forward;
            // Recoil skids along the leap.
            skidDir = Flat(leapTo - leapFrom).normalized;

            // Fresh stuck count for this retreat.
            stuckChecks = 0;
            // Speed starts at zero.
            runSpeed = 0f;
            // Agent is off during the recoil.
            if (agent != null) agent.enabled = false;

            // La ruta se planea ya; el agente arranca al acabar el retroceso.
            inRecoilPlan = true;
            // Route planned now, agent start held back.
            PlanRetreatRoute();
            // Later replans can start the agent at once.
            inRecoilPlan = false;

            // Target sent so clients can glance at it.
            SetState(WolfState.Retreat, targetIdx);
        }

        /// <summary>
        /// Top run speed, 9.5 m/s at size 1 and 9.5·√Scale otherwise; size 1.44 gives 11.4.
        /// </summary>
        float MaxRunSpeed => 9.5f * Mathf.Sqrt(Scale);

        /// <summary>
        /// Picks a reachable burrow point away from the prey, adds up to two side-stepping
        /// waypoints, and chooses NavMesh or manual steering.
        /// </summary>
        void PlanRetreatRoute()
        {
            // Clears any previous route.
            route.Clear();
            routeIdx = 0;

            // Dirección de la huida: lejos del jugador.
            Vector3 away = Flat(transform.position - retreatFrom);
            // With no usable direction it runs forward.
            if (away.sqrMagnitude < 0.01f) away = -transform.forward;
            away.Normalize();

            // Default goal 10 m straight away if no heading passes.
            Vector3 goal = transform.position + away * 10f;
            // Best score so far.
            float best = float.MinValue;
            // Nine headings, straight away first, then widening to ±115°.
            foreach (float off in new[] { 0f, 25f, -25f, 50f, -50f, 80f, -80f, 115f, -115f })
            {
                // Heading rotated off straight away.
                Vector3 d = Quaternion.Euler(0f, off, 0f) * away;
                // Run length 10–15 m, scaled by √Scale.
                float wanted = UnityEngine.Random.Range(10f, 15f) * Mathf.Sqrt(Scale);
                // Clear distance along the heading.
                float free = FreeDistance(transform.position, d, wanted);
                // Headings blocked within 5 m are skipped.
                if (free < 5f) continue; // camino demasiado corto
                // Stops 1 m short of any obstacle.
                Vector3 aim = transform.position + d * Mathf.Min(wanted, free - 1f);
                // The goal must be burrowable, directly or through nearby search.
                if (!WolfTerrain.CanBurrow(aim, out var spot, false) && !FindDiggable(aim, out spot)) continue;

                // Prefiere alejarse del jugador y, a igual distancia, va recto.
                float score = Flat(spot - retreatFrom).magnitude - Mathf.Abs(off) * 0.04f
                    + (ZoneWeight(spot, false) > 0f ? 2f : 0f);
                // Highest score becomes the goal: distance from the prey minus 0.04 per degree of
                // turn, plus the zone bonus; at 14 m with a 50° turn that is 12 before the bonus.
                if (score > best) { best = score; goal = spot; }
            }

            // Caminos levemente torcidos para no viajar recto y previsible.
            Vector3 from = transform.position;
            // Flat vector to goal.
            Vector3 delta = Flat(goal - from);
            // Sideways unit vector.
            Vector3 side = Vector3.Cross(Vector3.up, delta.normalized);
            // Random side so the curve is not predictable.
            float sign = UnityEngine.Random.value < 0.5f ? 1f : -1f;
            // First bend at 35% of the way, 2–3.5 m to one side.
            Vector3 wp1 = Vector3.Lerp(from, goal, 0.35f) + side * sign * UnityEngine.Random.Range(2f, 3.5f);
            // Second bend at 70%, 1.5–3 m to the other side, making an S path.
            Vector3 wp2 = Vector3.Lerp(from, goal, 0.7f) - side * sign * UnityEngine.Random.Range(1.5f, 3f);
            // Waypoints are added in order.
            foreach (var wp in new[] { wp1, wp2 })
            {
                // Each leg starts from the last kept point.
                Vector3 last = route.Count > 0 ? route[route.Count - 1] : from;
                // Cada tramo tiene que estar libre de obstáculos.
                Vector3 leg = Flat(wp - last);
                // A waypoint is kept only if its leg is clear to within 0.3 m.
                if (FreeDistance(last, leg.normalized, leg.magnitude) >= leg.magnitude - 0.3f) route.Add(wp);
            }
            // Goal always ends the route.
            route.Add(goal);
            // dest is kept for the debug plan line.
            dest = goal;

            // Se usa el NavMesh si cubre la salida y el primer punto.
            bool viaNav = agent != null && NavMesh.SamplePosition(transform.position, out _, 3f, NavMesh.AllAreas)
                && NavMesh.SamplePosition(route[0], out _, 3f, NavMesh.AllAreas);
            // Agent stays off until StartAgentRoute.
            if (agent != null) agent.enabled = false;
            // From here until the retreat ends, this flag means the NavMesh route is used.
            destIsAmbush = viaNav;
            // Agent start is still pending.
            agentRouted = false;
            // A stuck replan starts the agent at once; the first plan waits for the recoil.
            if (!inRecoilPlan) StartAgentRoute();
            // Stuck check restarts.
            lastStuckPos = transform.position;
            // Next check 0.8 s away.
            nextStuckCheck = Time.time + 0.8f;
        }

        /// Arranca el agente por el NavMesh hacia el punto actual de la ruta.
        /// Si no puede, lo desactiva y la huida sigue moviéndose a mano.
        void StartAgentRoute()
        {
            // Marked done even if the agent cannot start, so UpdateRetreat does not retry every
            // frame.
            agentRouted = true;
            // Manual route or no agent: nothing to start.
            if (!destIsAmbush || agent == null) return;
            // Off the NavMesh, the retreat falls back to manual steering.
            if (!NavMesh.SamplePosition(transform.position, out var onMesh, 3f, NavMesh.AllAreas))
            { destIsAmbush = false; return; }

            // Enabled only now, after the recoil, so it does not pull the wolf during the skid.
            agent.enabled = true;
            // Warped onto the mesh so the agent starts on it.
            agent.Warp(onMesh.position);
            // At least 2 m/s from the first frame.
            agent.speed = Mathf.Max(runSpeed, 2f);
            // Fast acceleration and turning for a short sprint.
            agent.acceleration = 40f;
            agent.angularSpeed = 600f;
            // No braking; slowing down is handled through runSpeed.
            agent.autoBraking = false;
            // Steers to the current waypoint if it is on the mesh.
            if (NavMesh.SamplePosition(route[routeIdx], out var wp, 3f, NavMesh.AllAreas))
                agent.SetDestination(wp.position);
            else
            {
                // Waypoint off the mesh: manual steering instead.
                agent.enabled = false;
                destIsAmbush = false;
            }
        }

        /// Metros libres desde una posición en una dirección (a la altura del
        /// pecho) para no meter la ruta en una pared.
        float FreeDistance(Vector3 from, Vector3 dir, float max)
        {
            // A near-zero direction counts as fully clear.
            if (dir.sqrMagnitude < 0.01f) return max;
            // A 0.5 m sphere cast at 0.75 m height, ignoring triggers; returns the hit distance,
            // or max if nothing is hit.
            return Physics.SphereCast(from + Vector3.up * 0.75f, 0.5f, dir, out var hit, max, WolfTerrain.Mask, QueryTriggerInteraction.Ignore)
                ? hit.distance : max;
        }

        /// Huida por la superficie: tras el retroceso acelera hasta el sprint,
        /// sigue la ruta y frena al acercarse al final.
        void UpdateRetreat()
        {
            // Frame delta.
            float dt = Time.deltaTime;

            // Retroceso del salto fallido antes de echar a correr.
            if (stateTime < RecoilTime)
            {
                // Recoil eases from 5 m/s to zero over RecoilTime along the leap.
                float k = 1f - stateTime / RecoilTime;
                // At 0.2 s into a 0.4 s recoil, k = 0.5 gives 1.25 m/s.
                Vector3 rpos = transform.position + skidDir * (5f * k * k) * dt;
                // Snaps to ground if found.
                if (WolfTerrain.GroundAt(rpos, out var rhit, 2.5f, 8f)) rpos.y = rhit.point.y;
                // Direct position update.
                transform.position = rpos;
                SyncPos();
                // Nothing else runs during the recoil.
                return;
            }

            // The recoil is over, so the agent can start.
            if (!agentRouted)
            {
                // Starts at 4 m/s or more.
                runSpeed = Mathf.Max(runSpeed, 4f);
                // Starts the agent if the route allows it.
                StartAgentRoute();
            }

            // Remaining path: to the current waypoint, then each later leg.
            float remaining = Flat(route[routeIdx] - transform.position).magnitude;
            // Adds each later leg.
            for (int i = routeIdx + 1; i < route.Count; i++)
                remaining += Flat(route[i] - route[i - 1]).magnitude;
            // Full speed until 3.5 m remain, then easing toward 1.2 m/s; 1.75 m left gives 1.2 +
            // 0.5 × 8.3 = 5.35 m/s at size 1.
            float want = remaining < 3.5f ? Mathf.Lerp(1.2f, MaxRunSpeed, remaining / 3.5f) : MaxRunSpeed;
            // Speeds up at 30 m/s² and slows at 14 m/s².
            runSpeed = Mathf.MoveTowards(runSpeed, want, dt * (want > runSpeed ? 30f : 14f));

            // A waypoint counts as reached within 1.3 m, the goal within 0.7 m.
            if (Flat(route[routeIdx] - transform.position).magnitude < (routeIdx == route.Count - 1 ? 0.7f : 1.3f))
            {
                // More waypoints remain.
                if (routeIdx < route.Count - 1)
                {
                    // Next waypoint.
                    routeIdx++;
                    // Retargets the agent if it drives and the point is on the mesh.
                    if (destIsAmbush && agent.enabled && NavMesh.SamplePosition(route[routeIdx], out var wp, 3f, NavMesh.AllAreas))
                        agent.SetDestination(wp.position);
                }
                else
                {
                    // Goal reached: dig in.
                    FinishRetreat();
                    return;
                }
            }

            // Agent mode: the agent moves the wolf.
            if (destIsAmbush && agent != null && agent.enabled)
            {
                // Speed follows the ramp.
                agent.speed = runSpeed;
                // Agent's flat velocity.
                Vector3 v = Flat(agent.velocity);
                // Below about 0.45 m/s the facing is left alone to avoid jitter.
                if (v.sqrMagnitude > 0.2f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(v.normalized), 420f * dt);
            }
            else
            {
                // Manual mode: heads straight at the waypoint.
                Vector3 dir = Flat(route[routeIdx] - transform.position).normalized;
                // Obstáculo delante: esquiva hacia el lado más libre.
                if (FreeDistance(transform.position, dir, 1.8f) < 1.7f)
                {
                    // Candidates 50° to either side.
                    Vector3 leftDir = Quaternion.Euler(0f, -50f, 0f) * dir;
                    // The right candidate.
                    Vector3 rightDir = Quaternion.Euler(0f, 50f, 0f) * dir;
                    // Takes the side with more clear space within 3 m; ties go left.
                    dir = FreeDistance(transform.position, leftDir, 3f) >= FreeDistance(transform.position, rightDir, 3f) ? leftDir : rightDir;
                }
                // Turns at up to 420°/s.
                Quaternion rot = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir), 420f * dt);
                // Facing applied before moving.
                transform.rotation = rot;
                // Moves along the facing, so sharp turns arc rather than snap.
                Vector3 next = transform.position + rot * Vector3.forward * runSpeed * dt;
                // Snaps to ground if found.
                if (WolfTerrain.GroundAt(next, out var hit, 2.5f, 8f)) next.y = hit.point.y;
                // Direct position update.
                transform.position = next;
            }

            // Rate-limited sync for clients.
            SyncPos();

            // Stuck checks run every 0.8 s once the run has lasted 1 s.
            if (Time.time > nextStuckCheck && stateTime > 1f)
            {
                // Next check.
                nextStuckCheck = Time.time + 0.8f;
                // Under 0.35 m moved in 0.8 s counts as stuck.
                if (Flat(transform.position - lastStuckPos).magnitude < 0.35f)
                {
                    // Stuck events counted over the whole retreat.
                    stuckChecks++;
                    // The first stuck event replans the route.
                    if (stuckChecks == 1)
                    {
                        Plugin.Log.LogInfo("[BurrowWolf] Huida atascada: busca otro camino");
                        // The replan starts the agent at once.
                        PlanRetreatRoute();
                    }
                    else
                    {
                        // A second stuck event ends the run where it is.
                        FinishRetreat();
                        return;
                    }
                }
                // Baseline for the next check.
                lastStuckPos = transform.position;
            }

            // Hard cap: the retreat ends after RetreatSeconds + 2.5 s.
            if (stateTime > Plugin.RetreatSeconds.Value + 2.5f) FinishRetreat();
        }

        /// <summary>
        /// Ends the run: nudges onto diggable ground if it is close, sets a recovery cooldown and
        /// digs in with a relocation pending.
        /// </summary>
        void FinishRetreat()
        {
            // Agent off before digging in.
            if (agent != null) agent.enabled = false;
            // If the ground here cannot be dug, it looks for diggable ground nearby.
            if (!WolfTerrain.CanBurrow(transform.position, out _, false) && FindDiggable(transform.position, out var spot))
            {
                // Only moves if that ground is within 3 m; otherwise it digs where it stands.
                if (Flat(spot - transform.position).magnitude < 3f) transform.position = spot;
            }
            // Random recovery between min and max, with max raised to min if set lower.
            float recover = UnityEngine.Random.Range(Plugin.RecoverMin.Value, Mathf.Max(Plugin.RecoverMin.Value, Plugin.RecoverMax.Value));
            // Next attack delay.
            nextAttack = Time.time + recover;
            Plugin.Log.LogInfo($"[BurrowWolf] Se entierra tras huir {stateTime:0.0}s y se recupera durante {recover:0}s");
            // DigDown then relocates.
            relocatePending = true;
            // Relocates around the nearest player.
            relocateFrom = NearestPlayer();
            // Ring of 12–22 m.
            relocateMin = 12f; relocateMax = 22f;
            // Digs in.
            SetState(WolfState.DigDown);
        }

        // ------------------------------------------------------------ GOLPES

        /// Escondido: el golpe en la cresta lo obliga a reubicarse sin daño.
        /// Huyendo: es vulnerable y pierde vida. En el resto de estados no le afecta.
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // Host only, not while dead.
            if (!IsServer || state == WolfState.Dead) return;

            // Other states (Underground, Leap, DigDown, Maul) ignore hits.
            switch (state)
            {
                // Hidden or emerging: no damage.
                case WolfState.Burrowed:
                case WolfState.Ambush:
                case WolfState.Commit:
                    // Logs the crest hit.
                    Plugin.Log.LogInfo($"[BurrowWolf] Golpe en la cresta: se esconde y se reposiciona (estres {stress:0})");
                    // HitConfirm -3 plays the crest sound on every peer.
                    WolfNet.Broadcast(new WolfNet.Packet
                    {
                        Type = WolfNet.MessageKind.HitConfirm, TargetId = NetworkObjectId, Number = -3,
                    }, false);

                    // No embiste hasta que el jugador haya tenido margen para reaccionar.
                    nextAttack = Mathf.Max(nextAttack, Time.time + 2f);

                    // Relocates away from the hitter, whose playerClientId is used as the player
                    // index; with no hitter, the nearest player.
                    relocateFrom = playerWhoHit != null ? (int)playerWhoHit.playerClientId : NearestPlayer();
                    // Ring of 6–12 m.
                    relocateMin = 6f; relocateMax = 12f;
                    // Prefers a blind spot, then any diggable point 7–12 m away in a random
                    // direction, else stays buried.
                    if (BlindSpot(relocateFrom, out var spot)) GoUnderground(spot, false);
                    else if (FindDiggable(transform.position + Flat(UnityEngine.Random.insideUnitSphere).normalized * UnityEngine.Random.Range(7f, 12f), out var found))
                        GoUnderground(found, false);
                    else SetState(WolfState.Burrowed);
                    // End of hidden-state case.
                    break;

                // Retreating: vulnerable.
                case WolfState.Retreat:
                    // Loses force points of health.
                    hp -= force;
                    Plugin.Log.LogInfo($"[BurrowWolf] Golpe mientras huye: vida {hp}/{Plugin.Health.Value}");
                    WolfNet.Broadcast(new WolfNet.Packet
                    {
                        Type = WolfNet.MessageKind.HitConfirm, TargetId = NetworkObjectId, Number = -2,
                    }, false);
                    // Reaching zero or below kills it through the owner-client path.
                    if (hp <= 0f) KillEnemyOnOwnerClient(false);
                    break;
            }
        }

        /// <summary>
        /// Runs base death handling, then freezes the wolf in the Dead pose without a State packet.
        /// </summary>
        public override void KillEnemy(bool destroy = false)
        {
            // Base exceptions are logged and the death still proceeds.
            try { base.KillEnemy(destroy); }
            catch (Exception e) { Plugin.Log.LogWarning($"[BurrowWolf] KillEnemy: {e.Message}"); }
            // Agent off so it stays put.
            if (agent != null) agent.enabled = false; // se queda inmóvil donde muere
            // State set directly, not through SetState.
            state = WolfState.Dead; stateTime = 0f;
            // Dead pose applied on this peer.
            ApplyVisual(WolfState.Dead, false);
            Plugin.Log.LogInfo("[BurrowWolf] El lobo murio");
        }

        // --------------------------------------------------------------- RED

        internal void ServerOnWatch(int player, bool watching)
        {
            // Negative player ids are ignored.
            if (player < 0) return;
            // Refreshes the time of the report; a false report removes the player.
            if (watching) watchers[player] = Time.time;
            else watchers.Remove(player);
        }

        /// <summary>
        /// Handles a victim's bite report: accepts the first one during the leap or just after it,
        /// and confirms it to all peers.
        /// </summary>
        internal void ServerOnHitMe(int player, bool killed = false)
        {
            // Only the first accepted report counts per leap.
            if (player < 0 || leapHit) return;
            // Saved before the window check, so a later report overwrites it.
            leapKilled = killed;

            // El golpe llega un tiempo de red después del salto.
            bool late = state == WolfState.Retreat && stateTime < 0.2f;
            // Accepted during Leap, or within 0.2 s of entering Retreat or DigDown, to cover
            // network delay.
            if (state != WolfState.Leap && !late && !(state == WolfState.DigDown && stateTime < 0.2f)) return;
            // Marks the leap as a hit.
            leapHit = true;
            // Stores who was bitten.
            leapVictim = player;
            // HitConfirm with the victim plays the bite sound and turns off the hitbox on every
            // peer.
            WolfNet.Broadcast(new WolfNet.Packet { Type = WolfNet.MessageKind.HitConfirm, TargetId = NetworkObjectId, Number = player }, false);
            // A bite reported just after the leap ended as a miss turns it into a hit.
            if (late) EndLeap();
        }

        /// <summary>
        /// Counts players who reported watching within the last 0.8 s.
        /// </summary>
        int CountWatchers()
        {
            int n = 0;
            float now = Time.time;
            // A report lasts 0.8 s, while LocalWatch resends every 0.4 s, so one missed packet
            // does not drop a watcher.
            foreach (var kv in watchers) if (now - kv.Value < 0.8f) n++;
            return n;
        }

        /// <summary>
        /// Closest targetable player with a live watch report, or -1.
        /// </summary>
        int ClosestWatcher()
        {
            int best = -1; float bd = float.MaxValue;
            float now = Time.time;
            foreach (var kv in watchers)
            {
                // Stale reports are skipped.
                if (now - kv.Value > 0.8f) continue;
                var pl = WolfNet.Player(kv.Key);
                if (pl == null || !Targetable(pl)) continue;
                float d = (pl.transform.position - transform.position).sqrMagnitude;
                if (d < bd) { bd = d; best = kv.Key; }
            }
            return best;
        }

        /// <summary>
        /// Position and yaw broadcast at most every 0.08 s, about 12 times a second.
        /// </summary>
        void SyncPos()
        {
            // Throttle.
            if (Time.time < nextPosSync) return;
            // Next allowed send.
            nextPosSync = Time.time + 0.08f;
            WolfNet.Broadcast(new WolfNet.Packet
            {
                Type = WolfNet.MessageKind.Pos, TargetId = NetworkObjectId,
                Origin = transform.position, Strength = transform.eulerAngles.y,
            }, true);
        }

        /// <summary>
        /// Drops height, for flat distances and directions.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        /// <summary>
        /// Username when the player exists, otherwise "#" and the index.
        /// </summary>
        static string Name(int idx) => WolfNet.Player(idx)?.playerUsername ?? $"#{idx}";

        // --------------------------------------------------------------- CLIENTE

        internal void OnState(int s, int target, Vector3 pos, float yaw)
        {
            // Packet state as enum.
            var ns = (WolfState)s;
            // A dead wolf ignores further state changes.
            if (state == WolfState.Dead) return;

            // Clients snap to the position and yaw the host had at the transition.
            if (!IsServer)
            {
                // Snap rather than lerp at a state change.
                transform.position = pos;
                netPos = pos;
                netYaw = yaw;
                transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            }
            // A new leap allows a new bite.
            if (ns == WolfState.Leap) hitThisLeap = false;

            // Previous state, used for transition effects.
            var prev = state;
            // Leaving Maul drops the corpse.
            if (prev == WolfState.Maul && ns != WolfState.Maul) ReleaseBody();
            // Applies the new state.
            state = ns;
            stateTime = 0f;
            targetIdx = target;

            // Transition effects depend on the previous state.
            ApplyVisual(ns, false, prev);
            // Redone because stress only shows in hidden states.
            ApplyStressFx();
        }

        /// <summary>
        /// Stores the target for ClientMove; the host keeps its own position.
        /// </summary>
        internal void OnPos(Vector3 pos, float yaw)
        {
            // Host ignores its own updates.
            if (IsServer) return;
            netPos = pos;
            netYaw = yaw;
            hasNetPos = true;
        }

        /// <summary>
        /// Stores the arc and stamps the local start time; every peer animates the same arc from
        /// its own arrival.
        /// </summary>
        internal void OnLeap(Vector3 from, Vector3 to, float dur)
        {
            // Arc endpoints and length.
            leapFrom = from; leapTo = to; leapDur = dur;
            // Local start time for the arc.
            leapT0 = Time.time;
            hitThisLeap = false;
        }

        /// Mordida confirmada (victim >= 0) o evento de golpe:
        /// -2 = herido mientras huye, -3 = golpe en la cresta.
        internal void OnHitConfirm(int victim)
        {
            // A bite of a real player.
            if (victim >= 0)
            {
                Audio?.OneShot("mordida", 1f, 30f);
                hitThisLeap = true;
                // Hitbox off for the rest of this leap so nobody is bitten twice.
                if (body != null && state == WolfState.Leap) body.enabled = false;
            }
            else if (victim == -2)
            {
                Visual?.Play("hurt", 0.05f, 1.2f, true);
                Audio?.OneShot("herido", 1f, 35f);
            }
            else if (victim == -3)
            {
                Audio?.OneShot("cresta", 0.9f, 20f);
            }
        }

        /// <summary>
        /// Scales stress to 0..1 and refreshes the effects.
        /// </summary>
        internal void OnStress(float s) { stressNet = s / 100f; ApplyStressFx(); }

        /// <summary>
        /// Shows stress only while the wolf hides or commits.
        /// </summary>
        void ApplyStressFx()
        {
            // Stress shows only while hidden or emerging.
            bool stealthy = state == WolfState.Burrowed || state == WolfState.Ambush || state == WolfState.Commit;
            // Zero in other states.
            if (Visual != null) Visual.Stress01 = stealthy ? stressNet : 0f;
            Audio?.Stress(stressNet, stealthy);
        }

        /// <summary>
        /// Eases the client body toward the last synced pose.
        /// </summary>
        void ClientMove()
        {
            // El propio bucle del salto lo mueve con el aterrizaje predicho.
            if (state == WolfState.Leap || !hasNetPos) return;
            // Closes about 12× delta of the gap each frame; at 60 fps about 20% per frame.
            transform.position = Vector3.Lerp(transform.position, netPos, Time.deltaTime * 12f);
            // Yaw eases toward the synced value.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0f, netYaw, 0f), Time.deltaTime * 10f);
        }

        /// <summary>
        /// Places the wolf along its leap parabola, fires landing dust once, checks the local bite,
        /// and pitches the body with the slope.
        /// </summary>
        void UpdateLeapPose(bool landed = false)
        {
            // Progress 0..1 from local start; the host's final call forces 1.
            float t = landed ? 1f : Mathf.Clamp01((Time.time - leapT0) / Mathf.Max(0.05f, leapDur));
            // Dust once at landing.
            if (t >= 1f && !leapLandedFx)
            {
                leapLandedFx = true;
                // Dust in the terrain variant's color, thrown along the leap.
                WolfFX.Burst(leapTo, Visual != null ? Visual.Variant : "tierra", 0.7f, Flat(leapTo - leapFrom));
            }

            // Flat leap length.
            float h = Flat(leapTo - leapFrom).magnitude;
            // Apex height: 0.8 m + 10% of the length, scaled, plus 60% of any climb; a level 6 m
            // leap at size 1 peaks at 1.4 m.
            float height = (0.8f + h * 0.1f) * Scale + Mathf.Max(0f, leapTo.y - leapFrom.y) * 0.6f;
            // The 4h·t·(1−t) arc peaks at height h at mid-leap.
            transform.position = Vector3.Lerp(leapFrom, leapTo, t) + Vector3.up * (4f * height * t * (1f - t));

            // Each peer checks only its own local player.
            LocalLeapHitCheck(t);

            // Faces along the leap.
            Vector3 flat = Flat(leapTo - leapFrom);
            // Skipped for leaps with no horizontal length.
            if (flat.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(flat.normalized);

            // Pitch follows the slope mid-air and levels out on landing.
            if (Visual != null && t < 1f)
            {
                // Vertical slope of the arc; at t = 0.25 with h = 1.4 it is 2.8.
                float dy = 4f * height * (1f - 2f * t); // derivada negativa = arco descendente
                float horiz = Mathf.Max(0.5f, h);
                // With a 6 m leap that slope gives atan2(2.8, 6) ≈ 25°, so the pitch target is
                // −20°; the clamp is −30° to 35°.
                Visual.PitchTarget = Mathf.Clamp(-Mathf.Atan2(dy, horiz) * Mathf.Rad2Deg * 0.8f, -30f, 35f);
            }
            else if (Visual != null) Visual.PitchTarget = 0f;
        }

        /// Agarra el cadáver de la víctima por la boca y lo sacude.
        void MaulVisuals()
        {
            // Victim from the Maul target.
            var victim = WolfNet.Player(targetIdx);
            // Grabs once, when the victim's corpse and its parts exist.
            if (maulBody == null && victim != null && victim.deadBody != null && victim.deadBody.bodyParts != null)
            {
                var dead = victim.deadBody;
                Rigidbody limb = null;
                // Looks for a part named "spine.004" to hold.
                foreach (var part in dead.bodyParts)
                {
                    // Named part found.
                    if (part != null && part.name.Contains("spine.004")) { limb = part; break; }
                }
                // Falls back to the first part.
                if (limb == null && dead.bodyParts.Length != 0) limb = dead.bodyParts[0];
                // Mouth bone, or the head bone if there is none.
                Transform mouth = Visual.Bone("DummyLowMouth") ?? Visual.Bone("RigHead");
                // Attaches only if both exist.
                if (limb != null && mouth != null)
                {
                    // The corpse follows the mouth exactly.
                    dead.attachedLimb = limb;
                    dead.attachedTo = mouth;
                    dead.matchPositionExactly = true;
                    // Remembered for ReleaseBody.
                    maulBody = dead;
                }
            }

            // Shake fades in over 0.3 s and out over the last 0.35 s before 2.4 s.
            float shake = Mathf.Clamp01(stateTime / 0.3f) * Mathf.Clamp01((2.4f - stateTime) / 0.35f);
            // Fast head turn for the shake.
            Visual.LookSpeed = 1200f;
            // About 2.7 side-to-side shakes a second, up to 38°.
            Visual.LookYawTarget = Mathf.Sin(stateTime * 17f) * 38f * shake;
            // Slight roll, just out of step with the head yaw.
            Visual.RollTarget = Mathf.Sin(stateTime * 17f + 0.6f) * 6f * shake;

            // Growls every 0.6–0.9 s until 2 s in.
            if (Time.time > nextMaulGrowl && stateTime < 2f)
            {
                // Next growl time.
                nextMaulGrowl = Time.time + UnityEngine.Random.Range(0.6f, 0.9f);
                Audio?.OneShot("hocico", 0.8f, 30f);
            }
        }

        /// <summary>
        /// Lets go of a held corpse; safe to call when nothing is held.
        /// </summary>
        void ReleaseBody()
        {
            // Nothing held.
            if (maulBody == null) return;
            try
            {
                // Clears the links; any exception is swallowed.
                maulBody.attachedTo = null;
                maulBody.attachedLimb = null;
                maulBody.matchPositionExactly = false;
            }
            catch { }
            // Cleared either way.
            maulBody = null;
        }

        /// <summary>
        /// Animates the run from observed movement, so clients that only lerp still get correct
        /// gait, lean and glances.
        /// </summary>
        void RetreatVisuals()
        {
            // Delta floored to avoid division by zero.
            float dt = Mathf.Max(0.001f, Time.deltaTime);
            // Flat movement this frame.
            Vector3 d = Flat(transform.position - lastVisPos);
            // Speed smoothed with a frame-rate-independent blend, rate 10 per second.
            visSpeed = Mathf.Lerp(visSpeed, d.magnitude / dt, 1f - Mathf.Exp(-dt * 10f));
            float yaw = transform.eulerAngles.y;
            // Yaw rate smoothed the same way, rate 8 per second.
            visYawRate = Mathf.Lerp(visYawRate, Mathf.DeltaAngle(lastVisYaw, yaw) / dt, 1f - Mathf.Exp(-dt * 8f));
            lastVisPos = transform.position;
            lastVisYaw = yaw;

            // The shake plays out before gait and lean start.
            if (stateTime < RecoilTime) return; // termina la sacudida

            // Gait from measured speed.
            Visual.Locomotion(visSpeed);

            // Se inclina a un lado según cuánto está girando.
            Visual.RollTarget = Mathf.Clamp(visYawRate * 0.06f, -16f, 16f) * Mathf.Clamp01(visSpeed / 5f);

            // Vistazos por encima del hombro hacia la presa.
            var pl = targetIdx >= 0 ? WolfNet.Player(targetIdx) : null;
            // Glances every 1–1.8 s, each lasting 0.45 s.
            if (Time.time > nextGlance)
            {
                // Next glance time.
                nextGlance = Time.time + UnityEngine.Random.Range(1f, 1.8f);
                // Glance duration.
                glanceUntil = Time.time + 0.45f;
            }

            // During a glance the head turns toward the prey.
            if (pl != null && Time.time < glanceUntil)
            {
                Vector3 toP = Flat(pl.transform.position - transform.position);
                // Half the angle to the prey, clamped to ±55°; prey 90° to the side gives 45°.
                Visual.LookYawTarget = Mathf.Clamp(Vector3.SignedAngle(transform.forward, toP, Vector3.up) * 0.5f, -55f, 55f);
            }
            else Visual.LookYawTarget = 0f;
        }

        // Apariencia ------------------------------------------------------------

        void ApplyVisual(WolfState s, bool instant, WolfState prev = WolfState.Burrowed)
        {
            // Sets the pose targets, animations, dust and sounds for a state, then toggles the
            // scan node and hitbox.
            var v = Visual;
            if (v == null) return;
            // Scannable unless a state turns it off.
            bool scanning = true;

            string variant = v.Variant;
            // Dust point just ahead of the snout.
            Vector3 fxPos = transform.position + transform.forward * (0.8f * Scale);

            // Profundidad = bury (0.68 asomado, 1.9 bajo tierra).
            switch (s)
            {
                // Hidden states share one pose.
                case WolfState.Burrowed:
                case WolfState.Ambush:
                    v.PitchTarget = 0f; v.ForwardTarget = 0f;
                    v.PitchSpeed = 25f; v.ForwardSpeed = 0.8f;
                    // Crest depth.
                    v.SetBury(BuryDepth, 1.4f, 0f);
                    v.BristleTarget = 1f; v.ContractTarget = 1f; v.MotionTarget = 0.2f; v.HideTailTarget = 1f;
                    v.Play("idle", 0.4f, 0.6f, false);
                    // Dust and a scrape only when surfacing from Underground, not at spawn.
                    if (prev == WolfState.Underground && !instant)
                    {
                        WolfFX.Burst(transform.position, variant, 0.3f);
                        Audio?.OneShot("raspado", 0.6f, 15f);
                    }
                    // Breathing loop.
                    Audio?.Ambient("respiracion", 0.5f, 6f);
                    // Scannable while buried only if config allows.
                    scanning = Plugin.ScanWhileBuried.Value;
                    break;

                // Fully under.
                case WolfState.Underground:
                    v.PitchTarget = 18f; v.ForwardTarget = 0.5f;
                    v.PitchSpeed = 40f; v.ForwardSpeed = 0.8f;
                    // Sinks deeper than the crest depth.
                    v.SetBury(1.9f, 2.2f, 0f);
                    v.BristleTarget = 0.3f; v.MotionTarget = 0.6f; v.HideTailTarget = 1f;
                    v.Play("burrow", 0.15f, 2f, true);
                    // Dust when digging down from a hidden state.
                    if (prev == WolfState.Burrowed || prev == WolfState.Ambush)
                    {
                        WolfFX.Burst(transform.position, variant, 0.35f);
                        Audio?.OneShot("raspado", 0.7f, 15f);
                    }
                    Audio?.Ambient("subterraneo", 0.75f, 9f);
                    // No scan while fully under.
                    scanning = false;
                    break;

                // Snout out, body facing the prey.
                case WolfState.Commit:
                    v.PitchTarget = -6f; v.ForwardTarget = 0f; // el cuerpo ya mira al jugador
                    v.PitchSpeed = 60f; v.ForwardSpeed = 2f;
                    // Snout depth.
                    v.SetBury(SnoutDepth, 3f, 0f);
                    v.BristleTarget = 0.4f; v.ContractTarget = 1f; v.MotionTarget = 1f; v.HideTailTarget = 1f;
                    // Emerge, then the peek loop.
                    v.PlayThen("emerge", 0.08f, 1f, "peek", 0.15f, 1f);
                    WolfFX.Burst(fxPos, variant, 0.6f);
                    Audio?.OneShot("hocico", 1f, 32f);
                    Audio?.Ambient(null, 0.6f, 9f);
                    break;

                // Airborne.
                case WolfState.Leap:
                    v.PitchTarget = 0f; v.ForwardTarget = 0f;
                    v.PitchSpeed = 200f; v.ForwardSpeed = 4f;
                    // Fully out of the ground.
                    v.SetBury(0f, 6f, 0f);
                    v.BristleTarget = 0f; v.ContractTarget = 1f; v.MotionTarget = 1f; v.HideTailTarget = 0f;
                    // Animation speed fits the flight: 1.7 / duration, clamped to 0.8–2.5; a 0.52
                    // s leap gives about 3.3, clamped to 2.5.
                    v.Play("jump", 0.05f, Mathf.Clamp(1.7f / Mathf.Max(0.3f, leapDur), 0.8f, 2.5f), true);
                    WolfFX.Burst(transform.position, variant, 1.3f, transform.forward);
                    Audio?.OneShot("salto", 1f, 40f);
                    // Landing dust can fire again.
                    leapLandedFx = false;
                    break;

                // Digging in.
                case WolfState.DigDown:
                    v.PitchTarget = 38f; v.ForwardTarget = 0.9f;
                    v.PitchSpeed = 30f; v.ForwardSpeed = 0.7f;
                    // After a leap it sinks faster, with a shorter delay.
                    v.SetBury(1.9f, prev == WolfState.Leap ? 1.9f : 1.55f, prev == WolfState.Leap ? 0.08f : 0.3f);
                    v.BristleTarget = 0.6f; v.MotionTarget = 1f; v.HideTailTarget = 1f;
                    v.Play("burrow", 0.1f, prev == WolfState.Leap ? 1.3f : 1f, true);
                    WolfFX.Burst(fxPos, variant, 1f, -transform.forward);
                    Audio?.OneShot("excavar", 1f, 28f);
                    Audio?.Ambient(null, 0.6f, 9f);
                    break;

                // Surface run.
                case WolfState.Retreat:
                    v.PitchTarget = 0f; v.ForwardTarget = 0f;
                    v.PitchSpeed = 90f; v.ForwardSpeed = 3f;
                    v.SetBury(0f, 6f, 0f);
                    v.BristleTarget = 0f; v.ContractTarget = 1f; v.MotionTarget = 1f; v.HideTailTarget = 0f;
                    // Starts with the hurt shake during the recoil.
                    v.Play("hurt", 0.05f, 1.5f, true);
                    // Resets the motion estimates so the first frame does not read a jump.
                    lastVisPos = transform.position;
                    lastVisYaw = transform.eulerAngles.y;
                    visSpeed = 0f;
                    // First glance after 0.8 s.
                    nextGlance = Time.time + 0.8f;
                    if (prev == WolfState.Leap) Audio?.OneShot("fallo", 1f, 30f);
                    Audio?.Ambient("huida", 0.8f, 22f);
                    break;

                // Maul on the surface.
                case WolfState.Maul:
                    // En superficie, agachado mordiendo a la víctima.
                    v.SetBury(0f, 6f, 0f);
                    // Tail shows, crest low.
                    v.BristleTarget = 0.3f; v.ContractTarget = 1f; v.MotionTarget = 1f; v.HideTailTarget = 0f;
                    v.PitchTarget = -8f; v.ForwardTarget = 0f;
                    v.PitchSpeed = 60f; v.ForwardSpeed = 2f;
                    // Bite, then idle.
                    v.PlayThen("bite", 0.1f, 1f, "idle", 0.25f, 1.3f);
                    // First growl in 0.3 s.
                    nextMaulGrowl = Time.time + 0.3f;
                    break;

                // Dead: out of the ground.
                case WolfState.Dead:
                    v.PitchTarget = 0f; v.ForwardTarget = 0f;
                    v.PitchSpeed = 60f; v.ForwardSpeed = 2f;
                    v.SetBury(0f, 4f, 0f);
                    v.BristleTarget = 0f; v.ContractTarget = 0f; v.MotionTarget = 1f; v.HideTailTarget = 0f;
                    // No stress effect on a corpse.
                    v.Stress01 = 0f;
                    v.Play("die", 0.1f, 1f, true);
                    Audio?.OneShot("muerte", 1f, 40f);
                    // Stops loops after the death cry.
                    Audio?.StopAll();
                    Audio?.Ambient(null, 0.6f, 9f);
                    break;
            }

            // At spawn the depth jumps straight to its target instead of easing.
            if (instant) v.SnapBury();
            // Scan node shows only where allowed.
            if (scanGo != null) scanGo.SetActive(scanning);
            // No hitbox while fully underground or digging down.
            if (body != null) body.enabled = s != WolfState.Underground && s != WolfState.DigDown;
        }

        // MORDIDA LOCAL --------------------------------------------------------

        /// Comprueba si el jugador local está en el segmento del cuerpo durante
        /// el salto.
        void LocalLeapHitCheck(float t)
        {
            // Checks only from 25% to 100% of the flight and only until the first bite.
            if (hitThisLeap || t < 0.25f || t > 1f) return;
            // This peer's player.
            var me = WolfNet.Local;
            if (me == null || me.isPlayerDead || !me.isPlayerControlled) return;

            // Body line at 0.55·Scale height.
            Vector3 up = Vector3.up * (0.55f * Scale);
            // Tail end, 0.7·Scale behind.
            Vector3 d = transform.position + up - transform.forward * (0.7f * Scale);
            // Head end, 1.1·Scale ahead.
            Vector3 f = transform.position + up + transform.forward * (1.1f * Scale);
            // Player point at 0.9 m, about chest height.
            Vector3 p = me.transform.position + Vector3.up * 0.9f;
            Vector3 seg = f - d;
            // Closest point on the body line, clamped to its ends.
            float u = Mathf.Clamp01(Vector3.Dot(p - d, seg) / seg.sqrMagnitude);
            Vector3 off = p - (d + seg * u);
            // A bite needs the player within 0.95·Scale horizontally and 1.2·Scale vertically of
            // that point.
            if (Flat(off).magnitude < 0.95f * Scale && Mathf.Abs(off.y) < 1.2f * Scale)
                BiteLocal(me);
        }

        /// <summary>
        /// Damages the local player, blocks a second bite this leap, and reports to the host
        /// whether the player died.
        /// </summary>
        void BiteLocal(PlayerControllerB me)
        {
            // One bite per leap on this peer.
            hitThisLeap = true;
            if (body != null) body.enabled = false; // sin segundo bocado este salto
            // At least 1 damage, with the mauling cause of death.
            me.DamagePlayer(Mathf.Max(1, Plugin.Damage.Value), true, true, CauseOfDeath.Mauling, 0, false, Vector3.zero);
            // The host uses this report to choose Maul, DigDown or a late hit.
            WolfNet.ToServer(new WolfNet.Packet
            {
                Type = WolfNet.MessageKind.HitMe, TargetId = NetworkObjectId, Number = me.isPlayerDead ? 1 : 0,
            });
        }

        /// <summary>
        /// Second bite path through the hitbox, with the same one-bite and early-flight rules.
        /// </summary>
        public override void OnCollideWithPlayer(Collider other)
        {
            // Only while leaping and not yet bitten.
            if (state != WolfState.Leap || hitThisLeap) return;
            var pl = other.GetComponent<PlayerControllerB>();
            var me = WolfNet.Local;
            // Only the local player.
            if (pl == null || pl != me || me.isPlayerDead) return;
            // No morder justo al despegar.
            if (Time.time - leapT0 < leapDur * 0.25f) return;
            // Same as the line check.
            BiteLocal(me);
        }

        // MIRADA ---------------------------------------------------------------

        /// Avisa al host de si el jugador local está mirando la cresta.
        void LocalWatch()
        {
            // This peer's player.
            var me = WolfNet.Local;
            bool watching = false;

            // Only living, controlled, outdoor players, while the crest shows (Burrowed or Ambush
            // and depth under 1).
            if (me != null && !me.isPlayerDead && me.isPlayerControlled && !me.isInsideFactory
                && (state == WolfState.Burrowed || state == WolfState.Ambush) && Visual != null && Visual.Bury < 1f)
            {
                // View from the player's camera.
                Transform cam = me.gameplayCamera.transform;
                // Target is the crest at 0.35·Scale.
                Vector3 eyes = transform.position + Vector3.up * (0.35f * Scale);
                Vector3 toBurrow = eyes - cam.position;
                // Distance to the crest.
                float dist = toBurrow.magnitude;
                // A 35° cone within 6 m, 20° out to 35 m; terrain in between blocks the look.
                if (dist < 35f && Vector3.Angle(cam.forward, toBurrow) < (dist < 6f ? 35f : 20f))
                    watching = !Physics.Linecast(cam.position, eyes, WolfTerrain.Mask,
                        QueryTriggerInteraction.Ignore);
            }

            // Sends on each change and every 0.4 s while watching, keeping the host's 0.8 s window
            // alive.
            if (watching != localWatching ||
                (watching && Time.time > nextWatchSend))
            {
                localWatching = watching;
                // Resend timer.
                nextWatchSend = Time.time + 0.4f;
                // Report to host.
                WolfNet.ToServer(new WolfNet.Packet
                {
                    Type = WolfNet.MessageKind.Watch, TargetId = NetworkObjectId, Number = watching ? 1 : 0,
                });
            }
        }

        // DEBUG ----------------------------------------------------------------

        void DrawDebug()
        {
            // Debug off removes any lines.
            if (!Plugin.DebugLines.Value) { ClearDebug(); return; }
            // Lines created once.
            if (dbgTerritory == null)
            {
                dbgTerritory = NewLine(new Color(1f, 0.8f, 0.2f));
                dbgPeriph = NewLine(new Color(1f, 0.4f, 0.1f));
                dbgPlan = NewLine(new Color(0.3f, 0.8f, 1f));
                // Rings drawn once, around the center at creation.
                Circle(dbgTerritory, TerritoryCenter, Plugin.TerritoryRadius.Value);
                Circle(dbgPeriph, TerritoryCenter, Plugin.PeripheryRadius.Value);
            }

            // Start at half a meter up.
            Vector3 from = transform.position + Vector3.up * 0.5f;
            // Plan line to dest underground, to the landing during Commit and Leap, and zero
            // length otherwise.
            Vector3 to = state == WolfState.Underground ? dest : state == WolfState.Commit || state == WolfState.Leap ? leapTo : from;
            dbgPlan.positionCount = 2;
            dbgPlan.SetPosition(0, from);
            dbgPlan.SetPosition(1, to + Vector3.up * 0.5f);
        }

        /// <summary>
        /// Thin world-space line using the HDRP unlit shader.
        /// </summary>
        static LineRenderer NewLine(Color c)
        {
            var lr = new GameObject("WolfDebug").AddComponent<LineRenderer>();
            lr.widthMultiplier = 0.08f;
            lr.useWorldSpace = true;
            // HDRP unlit shader, colored through _UnlitColor.
            lr.material = new Material(Shader.Find("HDRP/Unlit"));
            lr.material.SetColor("_UnlitColor", c);
            return lr;
        }

        /// <summary>
        /// Ring of 48 segments following the ground.
        /// </summary>
        static void Circle(LineRenderer lr, Vector3 c, float r)
        {
            // 49 points so the last meets the first.
            lr.positionCount = 49;
            for (int i = 0; i <= 48; i++)
            {
                // Angle step for 48 segments.
                float a = i / 48f * Mathf.PI * 2f;
                // TagAt gives the ground point, lifted 0.3 m.
                WolfTerrain.TagAt(c + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r), out var p);
                lr.SetPosition(i, p + Vector3.up * 0.3f);
            }
        }

        /// <summary>
        /// Destroys all three debug lines.
        /// </summary>
        void ClearDebug()
        {
            // Each line that exists is destroyed.
            foreach (var lr in new[] { dbgTerritory, dbgPeriph, dbgPlan })
                if (lr != null) Destroy(lr.gameObject);
            // Null so DrawDebug rebuilds them if debug is turned back on.
            dbgTerritory = dbgPeriph = dbgPlan = null;
        }
    }
}
