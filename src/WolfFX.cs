/*
 * Spawns a short-lived burst of soil chunks and dust at a point on the ground, coloured by a soil
 * variant. Burst builds a root object aimed along the given direction and hangs three one-shot
 * particle systems under it. Two of them come from Make and throw cube chunks that collide with
 * the ground. The third comes from Dust and releases transparent billboard puffs. Materials are
 * built once per variant and kept in static caches, the cube mesh is captured on the first burst,
 * and the root destroys itself and its children after a fixed delay.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

// Polvo y terrones al salir a la superficie. Partículas con colisión: los
// terrones rebotan en el terreno y paran con la fricción del motor. Los
// materiales se cachean por variante de suelo.
namespace BurrowWolf
{
    internal static class WolfFX
    {
        // Colores de parte alta y parte baja de cada suelo.
        private static Color[] Soil(string v) =>
            v switch
            {
                "pasto" => new[] { new Color(0.20f, 0.17f, 0.11f), new Color(0.30f, 0.33f, 0.18f) },
                "nieve" => new[] { new Color(0.55f, 0.56f, 0.60f), new Color(0.92f, 0.94f, 0.97f) },
                "roca" => new[] { new Color(0.26f, 0.25f, 0.24f), new Color(0.45f, 0.43f, 0.40f) },
                "desierto" => new[] { new Color(0.45f, 0.30f, 0.18f), new Color(0.72f, 0.55f, 0.35f) },
                _ => new[] { new Color(0.22f, 0.17f, 0.12f), new Color(0.40f, 0.32f, 0.23f) }
            };

        /// <summary>
        /// Filled by the first Burst and shared by every chunk renderer afterwards; Make relies on
        /// it already being set.
        /// </summary>
        private static Mesh cube;
        /// <summary>
        /// Only DustMat and Mats write to these two caches and nothing removes entries, so each
        /// distinct variant string keeps one set of materials for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, Material> dustMats = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Material[]> mats = new Dictionary<string, Material[]>();
        /// <summary>
        /// Flips on the first burst that gets past particle setup, so the info line is logged once
        /// per process.
        /// </summary>
        private static bool logged;

        private static Material[] Mats(string variant)
        {
            if (mats.TryGetValue(variant, out var m)) return m;
            var c = Soil(variant);
            m = new Material[2];
            for (int i = 0; i < 2; i++)
            {
                m[i] = new Material(Shader.Find("HDRP/Lit")) { name = $"WolfDirt_{variant}_{i}" };
                m[i].SetColor("_BaseColor", c[i]);
                m[i].SetFloat("_Smoothness", 0.05f);
                // A validation failure is swallowed and the material is used as already
                // configured.
                try { HDMaterial.ValidateMaterial(m[i]); } catch { }
            }
            mats[variant] = m;
            return m;
        }

        // strength>1 para el arañazo del salto (mismo efecto, un poco mayor).
        internal static void Burst(Vector3 pos, string variant, float strength, Vector3 dir = default)
        {
            try
            {
                if (cube == null)
                {
                    // The primitive exists only to borrow its built-in mesh; the temporary object
                    // is destroyed and the mesh reference is kept.
                    var c = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    cube = c.GetComponent<MeshFilter>().sharedMesh;
                    Object.Destroy(c);
                }
                var m = Mats(variant);
                var go = new GameObject("WolfDirt");
                go.transform.position = pos + Vector3.up * 0.05f;
                // Cone emitters shoot along local +Z, so this rotation aims every child. Anything
                // shorter than 0.1 (including the default zero vector) counts as no direction and
                // fires straight up. With dir (1,0,0), the vector (1,1.2,0) normalises to about
                // (0.64,0.77,0), roughly 50° above horizontal.
                if (dir.sqrMagnitude > 0.01f)
                    go.transform.rotation =
                        Quaternion.LookRotation((dir.normalized + Vector3.up * 1.2f).normalized);
                else
                    go.transform.rotation = Quaternion.LookRotation(Vector3.up);

                // Strength 1.5 gives 45 large chunks, 33 small chunks and 12 dust puffs. Strength
                // 0.1 floors out at 3 chunks, 2 chunks and the dust minimum of 3.
                float s = Mathf.Clamp(strength, 0.1f, 2f);
                Make(go.transform, m[0], (int)(30 * s), s, 0.10f, 0.24f, 4.0f, 2.6f);
                Make(go.transform, m[1], (int)(22 * s), s, 0.07f, 0.17f, 5.0f, 3.0f);
                Dust(go.transform, variant, s);
                // The longest chunk lifetime is 3.0 s, so 3.5 s lets every particle finish before
                // the root and its children go.
                Object.Destroy(go, 3.5f); // dura más que el estallido
                if (!logged)
                {
                    logged = true; // Log dev: primera ráfaga de tierra.
                    Plugin.Log.LogInfo($"[BurrowWolf] Tierra: primer estallido ({variant}, fuerza {s:0.0})");
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[BurrowWolf] Tierra: " + e.Message); }
        }

        private static Material DustMat(string variant)
        {
            if (dustMats.TryGetValue(variant, out var m)) return m;
            var soil = Soil(variant)[1];
            // If the unlit shader is missing, the lit one is used instead, which is why the colour
            // below is written to both property names.
            var shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("HDRP/Lit");
            m = new Material(shader) { name = "WolfDust_" + variant };
            // Transparente y sin luz. El unlit lee _UnlitColor; se pone también
            // en _BaseColor por si hubo que caer al shader lit.
            var col = new Color(soil.r * 0.9f, soil.g * 0.88f, soil.b * 0.85f, 0.38f);
            m.SetColor("_UnlitColor", col);
            m.SetColor("_BaseColor", col);
            // Surface type 1 with blend mode 0 is the alpha-blended transparent setup. The
            // matching keywords and the transparent render queue 3000 are set by hand alongside
            // the floats.
            m.SetFloat("_SurfaceType", 1f);
            m.SetFloat("_BlendMode", 0f);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_TransparentZWrite", 0f);
            m.SetFloat("_EnableFogOnTransparent", 1f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.EnableKeyword("_BLENDMODE_ALPHA");
            m.renderQueue = 3000;
            try { HDMaterial.ValidateMaterial(m); } catch { }
            dustMats[variant] = m;
            return m;
        }

        private static void Dust(Transform parent, string variant, float s)
        {
            var go = new GameObject("Polvo");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Clearing right after AddComponent means the burst settings below are in place before
            // the single Play at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.duration = 0.30f;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1f, 1.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f * s, 1.8f * s);
            main.startSize = new ParticleSystem.MinMaxCurve(0.50f * s, 1.10f * s);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // A slight negative gravity makes the puffs drift upward once the velocity limit has
            // bled off their launch speed.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.04f); // se eleva despacio
            main.simulationSpace = ParticleSystemSimulationSpace.World;    // la nube queda atrás
            // The largest dust burst, at strength 2, is 16 particles, so the cap of 30 is never
            // reached.
            main.maxParticles = 30;

            var em = ps.emission;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Max(3, (int)(8 * s))) });

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 55f;
            // The cone radius grows with the square root of strength, so strength 2 widens it only
            // to about 0.57.
            shape.radius = 0.4f * Mathf.Sqrt(s);
            var vlim = ps.limitVelocityOverLifetime;
            vlim.enabled = true;
            // Launch speeds above 0.6 are pulled down by a fraction each step rather than cut at
            // once.
            vlim.limit = new ParticleSystem.MinMaxCurve(0.6f);
            vlim.dampen = 0.15f; // se frena y luego asciende suavemente

            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Size starts at half, peaks at 1.2 times the start size 40% into the life, then
            // shrinks to nothing.
            sol.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.4f, 1.2f), new Keyframe(1f, 0f)));
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sharedMaterial = DustMat(variant);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
        }

        /// <summary>
        /// Speed and chunk count scale linearly with s, while size and cone radius scale with its
        /// square root, so stronger bursts mainly throw more chunks, farther.
        /// </summary>
        private static void Make(Transform parent, Material mat, int count, float s,
            float minSize, float maxSize, float speed, float lifetime)
        {
            var go = new GameObject("Terrones");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.duration = 0.30f;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * 0.5f, lifetime);
            // For large chunks at s=1 this gives launch speeds of 1.6 to 4.0 and lifetimes of 1.3
            // to 2.6 s.
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f * s, speed * s);
            main.startSize3D = false; // escala uniforme
            main.startSize =
                new ParticleSystem.MinMaxCurve(minSize * Mathf.Sqrt(s), maxSize * Mathf.Sqrt(s));
            main.startRotation3D = true;
            main.startRotationX = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startRotationZ = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.gravityModifier = 1.6f;
            main.simulationSpace = ParticleSystemSimulationSpace.World; // queda en el suelo
            // At the clamp ceiling the two calls ask for 60 and 44 chunks, both under this cap.
            main.maxParticles = 80;

            var em = ps.emission;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            // At least one chunk is always emitted, even when the computed count rounds to zero.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Max(1, count)) });

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone; // en abanico hacia el rumbo
            shape.angle = 35f;
            shape.radius = 0.35f * Mathf.Sqrt(s);

            // Girando en el aire en los tres ejes, como si los arrancaran del suelo.
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.separateAxes = true;
            rot.x = new ParticleSystem.MinMaxCurve(-6f, 6f);
            rot.y = new ParticleSystem.MinMaxCurve(-6f, 6f);
            rot.z = new ParticleSystem.MinMaxCurve(-6f, 6f);
            // Se encogen hasta desaparecer al final de su vida.
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.7f, 0.9f), new Keyframe(1f, 0f)));

            // Colisión con el terreno: rebota, rueda y para con la fricción
            // propia del motor, como cualquier terrón real.
            var col = ps.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            // Half the velocity is lost on each hit and only 15% bounces back. Collisions cost no
            // lifetime, so chunks stay on the ground until their normal lifetime ends.
            col.dampen = new ParticleSystem.MinMaxCurve(0.5f);
            col.bounce = new ParticleSystem.MinMaxCurve(0.15f);
            col.lifetimeLoss = new ParticleSystem.MinMaxCurve(0f);
            // Uses the same layer mask as the burrow raycasts in WolfTerrain, so chunks land on
            // the surfaces those checks treat as ground.
            col.collidesWith = WolfTerrain.Mask;
            col.quality = ParticleSystemCollisionQuality.Medium;

            var r = go.GetComponent<ParticleSystemRenderer>();
            // Cada terrón es un cubo con el color del suelo.
            r.renderMode = ParticleSystemRenderMode.Mesh;
            r.mesh = cube;
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
        }
    }
}
