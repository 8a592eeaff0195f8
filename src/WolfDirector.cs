using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace BurrowWolf
{
    // Server-side decisions: each day the pack picks game AI nodes outside,
    // away from the ship, on a tile the wolf can actually drill through,
    // and the wolves appear there after a short delay.
    internal class WolfDirector : MonoBehaviour
    {
        /// <summary>
        /// Positions chosen for today and not yet spawned; Decide also reads it to space out later
        /// picks.
        /// </summary>
        private readonly List<Vector3> pending = new List<Vector3>();
        private bool landedHandled;
        private float landedAt;
        private float spawnAt;

        private void Update()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return;
            // Leaving orbit and landing are the only times the flag resets, so Decide runs once
            // per landing and anything not yet spawned is dropped.
            if (sor.inShipPhase || !sor.shipHasLanded)
            {
                landedHandled = false;
                pending.Clear();
                return;
            }
            if (!landedHandled)
            {
                landedHandled = true;
                landedAt = Time.time;
                try { WolfTerrain.LogMoonCensus(); }
                catch (Exception e) { Plugin.Log.LogWarning("[BurrowWolf] Censo de suelos: " + e.Message); }
                NetworkManager nm = NetworkManager.Singleton;
                // Only the server chooses territories and spawns; other players only log the
                // census.
                if (nm != null && nm.IsServer)
                {
                    try { Decide(); }
                    catch (Exception e) { Plugin.Log.LogError($"[BurrowWolf] Error decidiendo territorios: {e}"); }
                }
            }
            // Spawning waits for spawnAt, and clearing afterwards keeps each position from
            // spawning twice.
            if (pending.Count > 0 && Time.time >= spawnAt)
            {
                foreach (Vector3 p in pending)
                {
                    // Random heading from 0 to 360 degrees.
                    RoundManager.Instance.SpawnEnemyGameObject(p, UnityEngine.Random.Range(0f, 360f), -1, WolfEnemy.Type);
                }
                Plugin.Log.LogInfo($"[BurrowWolf] {pending.Count} lobo(s) en sus territorios");
                pending.Clear();
            }
        }

        // Main entrance position.
        internal static bool MainEntrance(out Vector3 pos)
        {
            pos = Vector3.zero;
            foreach (EntranceTeleport e in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                // The main entrance is the building entrance with id 0; the first match wins.
                if (e == null || !e.isEntranceToBuilding || e.entranceId != 0) continue;
                pos = e.transform.position;
                return true;
            }
            return false;
        }

        // Distance from a point to the ship-main-entrance line.
        internal static float RouteDistance(Vector3 p)
        {
            StartOfRound sor = StartOfRound.Instance;
            Vector3 entrance;
            // 999 m with no ship or main entrance puts the route term of the score at zero, since
            // 999 / 45 clamps to 1.
            if (sor?.elevatorTransform == null || !MainEntrance(out entrance)) return 999f;
            Vector3 ship = sor.elevatorTransform.position;
            Vector3 dir = entrance - ship; dir.y = 0f;
            Vector3 rel = p - ship; rel.y = 0f;
            // Clamping t measures to the segment, not the endless line; the 0.01 floor avoids
            // dividing by zero when ship and entrance share x and z. With the ship at (0,0,0), the
            // entrance at (40,0,0) and p at (20,5,10), t is 0.5 and the distance is 10.
            float t = Mathf.Clamp01(Vector3.Dot(rel, dir) / Mathf.Max(0.01f, dir.sqrMagnitude));
            Vector3 closest = ship + dir * t; closest.y = p.y;
            Vector3 off = p - closest; off.y = 0f;
            return off.magnitude;
        }

        // A random point along the ship-main-entrance line: the wolf testing
        // the supposedly safe route while the surface is active.
        internal static bool RoutePoint(out Vector3 p)
        {
            p = Vector3.zero;
            StartOfRound sor = StartOfRound.Instance;
            Vector3 entrance;
            if (sor?.elevatorTransform == null || !MainEntrance(out entrance)) return false;
            // Between 45% and 80% of the way, so the point is always nearer the entrance than the
            // ship.
            p = Vector3.Lerp(sor.elevatorTransform.position, entrance, UnityEngine.Random.Range(0.45f, 0.8f));
            return true;
        }

        // True if the moon allows wolf spawns under the Moons config list.
        private static bool MoonAllowed(SelectableLevel lvl)
        {
            // Moons without a clock or without enemy and scrap spawns never get wolves, whatever
            // the list says.
            if (lvl == null || !lvl.planetHasTime || !lvl.spawnEnemiesAndScrap) return false;
            string f = Plugin.Moons.Value.Trim();
            if (f.Length == 0) return true;
            // Each token is a case-insensitive substring of planet name plus scene name, so a
            // partial name matches.
            string moon = lvl.PlanetName + " " + lvl.sceneName;
            foreach (string token in f.Split(','))
            {
                string t = token.Trim();
                if (t.Length > 0 && moon.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private void Decide()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (!MoonAllowed(sor.currentLevel)) return;
            var local = GameNetworkManager.Instance?.localPlayerController;
            if (Plugin.TestMode.Value && local != null)
            {
                // Ahead of where the player faces, pulled back to ground that
                // can actually be drilled.
                Vector3 fwd = local.transform.forward;
                fwd.y = 0f; fwd.Normalize();
                // At least 8 m ahead, so the default 7 becomes 8.
                Vector3 aim = local.transform.position + fwd * Mathf.Max(8f, Plugin.TestDistance.Value);
                Vector3 fixedAim = aim;
                // Try zero samples the aim point itself; each later try scatters up to 0.6 m
                // farther, about 23 m by the 40th.
                for (int k = 0; k < 40; k++)
                {
                    if (WolfTerrain.CanBurrow(
                        aim + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f)) * (0.6f * k),
                        out fixedAim)) break;
                }
                pending.Add(fixedAim);
                spawnAt = Time.time + 3f;
                Plugin.Log.LogInfo($"[BurrowWolf] Prueba: territorio en {fixedAim}");
                return;
            }
            // With the game's spawn system the wolf comes through the normal
            // enemy spawns; the pack system stays for the own spawner.
            if (Plugin.UseGameSpawns) return;
            // Chance is clamped to 0..1; at 1 this never skips, because Random.value never exceeds
            // 1.
            if (UnityEngine.Random.value > Mathf.Clamp01(Plugin.Chance.Value))
            {
                Plugin.Log.LogInfo("[BurrowWolf] Hoy no hay lobos en esta luna");
                return;
            }
            GameObject[] nodes = RoundManager.Instance?.outsideAINodes;
            if (nodes == null || nodes.Length == 0) return;

            // 1..3 territories depending on the node count, capped by the setting.
            int capacity = nodes.Length > 60 ? 3 : nodes.Length > 30 ? 2 : 1;
            // The integer Range excludes its upper bound, so this picks 1..capacity; a MaxWolves
            // of zero or less still allows one.
            int want = Mathf.Clamp(
                UnityEngine.Random.Range(1, capacity + 1), 1, Mathf.Max(1, Plugin.MaxWolves.Value));
            Vector3 ship = sor.elevatorTransform != null ? sor.elevatorTransform.position : Vector3.zero;

            // Viable = diggable ground under the node and clear of the ship.
            List<(Vector3 p, float score)> candidates = new List<(Vector3, float)>();
            foreach (GameObject node in nodes)
            {
                if (node == null) continue;
                Vector3 nodePos = node.transform.position;
                // Ship distance is measured from the node, not from the adjusted burrow point.
                if (Vector3.Distance(nodePos, ship) < Plugin.ShipDistance.Value) continue;
                if (!WolfTerrain.CanBurrow(nodePos, out Vector3 p)) continue;

                // Prefer wide ground (only diggable tiles count) with some
                // grass around, near the ship-entrance route (intercepts
                // people coming through the main door).
                Dictionary<string, int> census = WolfTerrain.Census(p, 15f, 5);
                int total = 0, open = 0, grass = 0;
                foreach (KeyValuePair<string, int> c in census)
                {
                    total += c.Value;
                    if (WolfTerrain.Diggable(c.Key)) open += c.Value;
                    if (c.Key == "Grass") grass += c.Value;
                }
                // Skipping an empty census keeps the ratios below from dividing by zero.
                if (total == 0) continue;
                float open01 = (float)open / total;
                if (open01 < 0.6f) continue; // score open ground only
                float route = RouteDistance(p);
                // Ranges from 0.6 to 2.1. With 80% open, 20% grass and the route 9 m away: 0.8 +
                // 0.06 + 0.8 * 0.8 = 1.5.
                float score = open01 + 0.3f * grass / total
                    + 0.8f * (1f - Mathf.Clamp01(route / 45f));
                candidates.Add((p, score));
            }
            if (candidates.Count == 0)
            {
                Plugin.Log.LogInfo("[BurrowWolf] Sin terreno excavable para un territorio");
                return;
            }
            // Centres at least two radii apart keep territories of that radius from overlapping.
            float r = Plugin.TerritoryRadius.Value * 2f;
            for (int i = 0; i < want; i++)
            {
                Vector3 best = Vector3.zero;
                float bestScore = float.MinValue;
                foreach ((Vector3 p, float s) in candidates)
                {
                    // With nothing pending d stays at MaxValue, so the first pick has no penalty.
                    float d = float.MaxValue;
                    foreach (Vector3 q in pending) d = Mathf.Min(d, Vector3.Distance(p, q));
                    // Soft penalty when two territories crowd, with noise so
                    // the picks vary day to day.
                    float score = s * UnityEngine.Random.Range(0.75f, 1.25f)
                        - (d < r ? (r - d) / r * 1.5f : 0f);
                    if (score > bestScore) { bestScore = score; best = p; }
                }
                pending.Add(best);
            }
            // Pack wolves arrive 10 to 40 s after landing; test mode uses 3 s.
            spawnAt = Time.time + UnityEngine.Random.Range(10f, 40f);
            Plugin.Log.LogInfo($"[BurrowWolf] Hoy hay {want} lobo(s). Territorios: {string.Join(", ", pending)}");
        }
    }
}
