using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

// Lectura del suelo: tags de los colliders (Grass, Snow...) leídos con
// rayos baratos.
namespace BurrowWolf
{
    internal static class WolfTerrain
    {
        /// <summary>
        /// Without a round every layer counts, so rays can hit anything.
        /// </summary>
        internal static int Mask => StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : Physics.AllLayers;

        // Tag del trozo de suelo bajo un punto ("" si no hay suelo).
        internal static string TagAt(Vector3 p, out Vector3 hitPoint)
        {
            // Casts from 40 m above to 80 m below p. On a miss hitPoint stays p and "" is
            // returned; Census skips "" and Diggable rejects it.
            hitPoint = p;
            if (Physics.Raycast(p + Vector3.up * 40f, Vector3.down, out var hit, 120f, Mask,
                QueryTriggerInteraction.Ignore))
            {
                hitPoint = hit.point;
                return hit.collider.tag;
            }
            return "";
        }

        internal static bool GroundAt(Vector3 p, out RaycastHit hit, float up = 2.5f, float down = 8f)
        {
            // The ray covers p+up down to p−down. CanBurrow uses 3 m above and 10 m below.
            return Physics.Raycast(p + Vector3.up * up, Vector3.down, out hit, up + down, Mask,
                QueryTriggerInteraction.Ignore);
        }

        // ¿Se puede enterrar aquí? Suelo natural, llano, sin techo, sin
        // terreno encima y sin paredes cerca.
        // relaxed: límites más suaves en pendiente, techo y paredes.
        // Rejects cuenta los rechazos por cada condición.
        internal static readonly int[] Rejects = new int[7];
        /// <summary>
        /// Must keep the same length and order as Rejects. The counters are static and keep adding
        /// up across calls until RejectSummary clears them.
        /// </summary>
        internal static readonly string[] RejectNames =
        {
            "sin suelo", "suelo no natural", "pendiente", "techo encima",
            "roca o terreno encima", "pared o estructura", "cerca de la nave",
        };

        internal static bool CanBurrow(Vector3 p, out Vector3 ground, bool relaxed = false)
        {
            ground = p;
            // Only the first failing check is counted, so this order decides which reason shows
            // up.
            if (!GroundAt(p, out var hit, 3f, 10f)) { Rejects[0]++; return false; }
            ground = hit.point;
            if (!NaturalGround(hit)) { Rejects[1]++; return false; }
            // 0.82 allows slopes up to about 35°, and the relaxed 0.70 up to about 46°.
            if (hit.normal.y < (relaxed ? 0.70f : 0.82f)) { Rejects[2]++; return false; }
            // Starts 0.3 m up so the ground under the point isn't taken for a ceiling.
            if (Physics.Raycast(hit.point + Vector3.up * 0.3f, Vector3.up, relaxed ? 6f : 12f,
                Mask, QueryTriggerInteraction.Ignore)) { Rejects[3]++; return false; }

            // Terreno por encima del punto: un rayo desde arriba debe dar en
            // la misma superficie, si no hay otra capa encima.
            if (!TopGround(hit.point, relaxed ? 6f : 10f, out var top))
            { Rejects[4]++; return false; }
            // A top surface more than 0.6 m (relaxed 1.0 m) from the first hit means another layer
            // lies above it.
            if (Mathf.Abs(top.point.y - hit.point.y) > (relaxed ? 1.0f : 0.6f))
            { Rejects[4]++; return false; }

            // Pared o estructura a pocos pasos: una cápsula por encima del
            // suelo, que no toca el propio suelo.
            float r = relaxed ? 0.45f : 0.6f;
            // The lower sphere's bottom sits 0.7 m above the ground. With r = 0.6 the capsule
            // spans 0.7 to 2.5 m, and with the relaxed r it spans 0.7 to 2.35 m.
            if (Physics.CheckCapsule(hit.point + Vector3.up * (0.7f + r),
                hit.point + Vector3.up * 1.9f, r, Mask, QueryTriggerInteraction.Ignore))
            { Rejects[5]++; return false; }
            return true;
        }

        // Resumen de rechazos desde la última llamada; pone los contadores a cero.
        internal static string RejectSummary()
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < Rejects.Length; i++)
                if (Rejects[i] > 0) sb.Append($"{RejectNames[i]}={Rejects[i]} ");
            System.Array.Clear(Rejects, 0, Rejects.Length);
            return sb.Length > 0 ? sb.ToString() : "(ninguno)";
        }

        // Superficie (más alta) de un punto del terreno, mirando desde
        // maxAbove por encima.
        internal static bool TopGround(Vector3 p, float maxAbove, out RaycastHit hit)
        {
            // Casts from maxAbove over p down to 12 m below it.
            return Physics.Raycast(new Vector3(p.x, p.y + maxAbove, p.z), Vector3.down,
                out hit, maxAbove + 12f, Mask, QueryTriggerInteraction.Ignore);
        }

        internal static bool NaturalGround(RaycastHit hit)
        {
            switch (hit.collider.tag)
            {
                case "Grass": case "Gravel": case "Snow": case "Sand": case "Dirt":
                case "Rock": case "Mud":
                    return true;
                case "Untagged": // solo si es un terreno
                    // An untagged collider counts only when it is a TerrainCollider.
                    return hit.collider is TerrainCollider;
                default:
                    return false;
            }
        }

        // Superficies donde no se cava: hormigón, metal, madera y todo lo
        // que es construcción u objeto.
        internal static bool Diggable(string tag)
        {
            // Unlisted tags, unknown ones included, count as diggable. The empty tag does not.
            switch (tag)
            {
                case "Concrete": case "Aluminum": case "Metal": case "Enemy":
                case "Wood": case "Catwalk": case "Carpet": case "Puddle":
                case "Player": case "PhysicsProp": case "InteractTrigger": case "":
                    return false;
            }
            return true;
        }

        // Tag → variante de suelo. Metal, roca, grava, hormigón y pasarelas
        // cuentan como roca.
        internal static string VariantForTag(string tag)
        {
            switch (tag)
            {
                case "Grass": return "pasto";
                case "Snow": return "nieve";
                case "Metal": case "Rock": case "Gravel": case "Concrete":
                case "Catwalk":
                    return "roca";
                case "Sand": return "desierto";
                // Dirt, Mud and any other tag give null and don't vote.
                default: return null;
            }
        }

        // Censo de tags: rejilla de rayos alrededor de center.
        internal static Dictionary<string, int> Census(Vector3 center, float radius, int grid = 7)
        {
            var d = new Dictionary<string, int>();
            for (int x = 0; x < grid; x++)
                for (int z = 0; z < grid; z++)
                {
                    // Samples span −radius to +radius. With grid 7 and radius 20 that is 49 rays,
                    // 6.67 m apart. grid must be at least 2, or the offset becomes 0/0.
                    float lx = ((float)x / (grid - 1) - 0.5f) * 2f * radius;
                    float lz = ((float)z / (grid - 1) - 0.5f) * 2f * radius;
                    var tag = TagAt(center + new Vector3(lx, 0f, lz), out _);
                    if (tag == "") continue;
                    d[tag] = d.TryGetValue(tag, out int v) ? v + 1 : 1;
                }
            return d;
        }

        // Nieve en el mapa de la luna. El campo se lee por reflexión por si
        // la versión del juego no lo tiene.
        internal static bool MoonIsSnowy()
        {
            var lvl = StartOfRound.Instance?.currentLevel;
            if (lvl == null) return false;
            var fi = typeof(SelectableLevel).GetField("levelIncludesSnowFootprints");
            // A missing field gives false rather than an error.
            return fi != null && fi.GetValue(lvl) is bool b && b;
        }

        internal static bool MoonIsDesert()
        {
            var lvl = StartOfRound.Instance?.currentLevel;
            if (lvl == null) return false;
            var nombre = lvl.PlanetName + " " + lvl.sceneName;
            foreach (var tok in Plugin.DesertMoons.Value.Split(','))
            {
                var t = tok.Trim();
                // A case-insensitive substring match on "PlanetName sceneName". Blank tokens are
                // skipped.
                if (t.Length > 0 && nombre.IndexOf(t, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        internal static string PickVariant(Vector3 center, float radius = 20f)
        {
            var forced = Plugin.ForceVariant.Value.Trim().ToLowerInvariant();
            // A forced value counts only if it is a known variant. It returns before the desert
            // override, so that override never changes it.
            if (System.Array.IndexOf(WolfAssets.Variants, forced) >= 0) return forced;
            var suelos = Census(center, radius);
            var grupos = new Dictionary<string, int>();
            foreach (var kv in suelos)
            {
                var v = VariantForTag(kv.Key);
                if (v != null) grupos[v] = (grupos.TryGetValue(v, out int n) ? n : 0) + kv.Value;
            }
            // Ties go to whichever group enumerates first. With no votes, snowy moons get nieve
            // and the rest get tierra.
            string elegida = grupos.Count > 0
                ? grupos.OrderByDescending(k => k.Value).First().Key
                : (MoonIsSnowy() ? "nieve" : "tierra");
            // Roca y tierra pasan a desierto en las lunas desérticas.
            if ((elegida == "roca" || elegida == "tierra") && MoonIsDesert()) elegida = "desierto";
            // Log de la elección por si una luna conocida se cuela en "tierra".
            Plugin.Log.LogInfo($"[BurrowWolf] Suelo del territorio en {center}: {Fmt(suelos)} -> variante {elegida}");
            return elegida;
        }

        // Censo de suelos bajo todos los nodos exteriores de la luna actual.
        internal static void LogMoonCensus()
        {
            var rm = RoundManager.Instance;
            if (rm == null || rm.outsideAINodes == null) return;
            var d = new Dictionary<string, int>();
            foreach (var go in rm.outsideAINodes)
            {
                if (go == null) continue;
                var tag = TagAt(go.transform.position, out _);
                // Nodes with no ground under them are counted as "(sin suelo)".
                if (tag == "") tag = "(sin suelo)";
                d[tag] = d.TryGetValue(tag, out int n) ? n + 1 : 1;
            }
            var lvl = StartOfRound.Instance?.currentLevel;
            Plugin.Log.LogInfo(
                $"[BurrowWolf] Luna {lvl?.PlanetName} ({lvl?.sceneName}): {rm.outsideAINodes.Length} " +
                $"nodos exteriores, suelos {Fmt(d)}, nevada={MoonIsSnowy()}, desierto={MoonIsDesert()}");
        }

        internal static string Fmt(Dictionary<string, int> d)
        {
            if (d.Count == 0) return "(nada)";
            return string.Join(", ", d.OrderByDescending(k => k.Value).Select(k => $"{k.Key}={k.Value}"));
        }
    }
}
