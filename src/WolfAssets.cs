/*
 * Reads a binary TSK1 model once through Init and stores a skinned Mesh (submeshes, bone weights,
 * bind poses, blend shapes), per-bone rest transforms and keyframed clips in static fields. Mesh
 * is assigned after the blend shapes but before the clips are read, so Loaded can be true while
 * Clips is still incomplete if reading fails later. Init logs errors instead of throwing them.
 * Materials builds an HDRP Lit body and mane pair for each terrain variant on first request,
 * caches it, and shares one emissive texture across all variants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BurrowWolf
{
    /// <summary>
    /// Carga el modelo riggeado del lobo (TSK1, huesos + blend shapes + clips) y expone
    /// materiales.
    /// </summary>
    internal static class WolfAssets
    {
        /// <summary>
        /// Stays null until Load gets past the blend shapes, which is what Loaded checks.
        /// </summary>
        internal static Mesh Mesh;
        internal static string[] BoneNames;
        internal static Vector3[] RestPos;
        internal static Quaternion[] RestRot;
        /// <summary>
        /// Keyed by clip name, so a later clip with the same name replaces the earlier one.
        /// </summary>
        internal static readonly Dictionary<string, Clip> Clips = new Dictionary<string, Clip>();

        internal static readonly string[] Variants = { "tierra", "pasto", "nieve", "roca", "desierto" };
        private static readonly Dictionary<string, Material[]> mats = new Dictionary<string, Material[]>();
        private static Texture2D emit;
        internal static readonly Color EyeColor = new Color(0.62f, 0.86f, 1f);

        internal class Clip
        {
            internal string Name;
            internal float Fps;
            internal bool Loop;
            internal int Frames;
            internal Vector3[] Pos;     // [frame * bones + bone]
            internal Quaternion[] Rot;
            internal Vector3[] Scales;
            /// <summary>
            /// Duration in seconds; for example, 48 frames at 24 fps gives 2.
            /// </summary>
            internal float Length => Frames / Fps;
        }

        internal static bool Loaded => Mesh != null;

        internal static void Init()
        {
            try { Load("BurrowWolf.tsk"); }
            catch (Exception e) { Plugin.Log.LogError($"[BurrowWolf] Error cargando el modelo: {e}"); }
        }

        /// <summary>
        /// Linear search with exact string comparison that returns -1 when the name is absent;
        /// BoneNames must already have been set by Load.
        /// </summary>
        internal static int BoneIndex(string name)
        {
            for (int i = 0; i < BoneNames.Length; i++) if (BoneNames[i] == name) return i;
            return -1;
        }

        /// <summary>
        /// Strings are length-prefixed: an Int32 byte count followed by that many UTF-8 bytes.
        /// </summary>
        private static string ReadStr(BinaryReader br) => Encoding.UTF8.GetString(br.ReadBytes(br.ReadInt32()));
        private static Vector3 V3(BinaryReader br) => new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
        /// <summary>
        /// Components are read in x, y, z, w order.
        /// </summary>
        private static Quaternion Q(BinaryReader br) => new Quaternion(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());

        private static void Load(string file)
        {
            var path = Plugin.FindFile(file, false);
            // A missing file returns silently and leaves Loaded false.
            if (path == null) return;
            using var br = new BinaryReader(File.OpenRead(path));
            // The first four characters must match the magic tag, otherwise the file is rejected
            // before anything is assigned.
            if (new string(br.ReadChars(4)) != "TSK1") { Plugin.Log.LogError($"[BurrowWolf] {file} no es un modelo valido"); return; }

            int nv = br.ReadInt32();
            var pos = new Vector3[nv]; var nrm = new Vector3[nv]; var uv = new Vector2[nv]; var bw = new BoneWeight[nv];
            for (int i = 0; i < nv; i++)
            {
                pos[i] = V3(br); nrm[i] = V3(br); uv[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                // Each vertex stores four bone indices as single bytes, so only bones 0 to 255 can
                // be referenced, followed by four float weights.
                byte j0 = br.ReadByte(), j1 = br.ReadByte(), j2 = br.ReadByte(), j3 = br.ReadByte();
                bw[i] = new BoneWeight { boneIndex0 = j0, boneIndex1 = j1, boneIndex2 = j2, boneIndex3 = j3,
                    weight0 = br.ReadSingle(), weight1 = br.ReadSingle(), weight2 = br.ReadSingle(), weight3 = br.ReadSingle() };
            }
            int ns = br.ReadInt32();
            var subs = new int[ns][];
            // Each submesh is its own triangle index list with its own count prefix.
            for (int s = 0; s < ns; s++) { int c = br.ReadInt32(); subs[s] = new int[c]; for (int i = 0; i < c; i++) subs[s][i] = br.ReadInt32(); }

            int nb = br.ReadInt32();
            BoneNames = new string[nb]; RestPos = new Vector3[nb]; RestRot = new Quaternion[nb];
            var poses = new Matrix4x4[nb];
            for (int b = 0; b < nb; b++)
            {
                BoneNames[b] = ReadStr(br); RestPos[b] = V3(br); RestRot[b] = Q(br);
                // The bind pose is the inverse of the bone's rest translation and rotation at unit
                // scale, so the rest values are treated here as mesh-space transforms.
                poses[b] = Matrix4x4.TRS(RestPos[b], RestRot[b], Vector3.one).inverse;
            }

            var m = new Mesh { name = "BurrowWolf" };
            // 16-bit indices only address 65535 vertices, so larger meshes switch to 32-bit
            // indices.
            if (nv > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.vertices = pos; m.normals = nrm; m.uv = uv;
            m.subMeshCount = ns;
            // Triangles are set after the vertices because Unity checks the indices against the
            // current vertex count.
            for (int s = 0; s < ns; s++) m.SetTriangles(subs[s], s);
            m.boneWeights = bw;
            m.bindposes = poses;

            int nsh = br.ReadInt32();
            for (int s = 0; s < nsh; s++)
            {
                string name = ReadStr(br);
                var dv = new Vector3[nv]; var dn = new Vector3[nv];
                for (int v = 0; v < nv; v++) { dv[v] = V3(br); dn[v] = V3(br); }
                // Each shape becomes a single frame at weight 100 with per-vertex position and
                // normal deltas and no tangent deltas.
                m.AddBlendShapeFrame(name, 100f, dv, dn, null);
            }
            m.RecalculateBounds();
            Mesh = m;

            int nc = br.ReadInt32();
            for (int c = 0; c < nc; c++)
            {
                var clip = new Clip { Name = ReadStr(br), Fps = br.ReadSingle(), Loop = br.ReadInt32() != 0, Frames = br.ReadInt32() };
                // Samples are stored frame-major; for example, 30 frames with 40 bones gives 1200
                // entries, and each entry reads position, rotation and scale in turn.
                int n = clip.Frames * nb;
                clip.Pos = new Vector3[n]; clip.Rot = new Quaternion[n]; clip.Scales = new Vector3[n];
                for (int i = 0; i < n; i++) { clip.Pos[i] = V3(br); clip.Rot[i] = Q(br); clip.Scales[i] = V3(br); }
                Clips[clip.Name] = clip;
            }
            Plugin.Log.LogInfo($"[BurrowWolf] Modelo cargado: {nv} vertices, {nb} huesos, {nsh} blend shapes, animaciones: {string.Join(", ", Clips.Keys)}");
        }

        internal static Material[] Materials(string variant)
        {
            // Any unknown name, null included, falls back to tierra, so the cache only ever holds
            // the listed variants.
            if (Array.IndexOf(Variants, variant) < 0) variant = "tierra";
            if (mats.TryGetValue(variant, out var m)) return m;

            // The emissive texture is loaded lazily on the first request and reused by every body
            // material.
            if (emit == null) emit = LoadTexture("wolf_emit.png");

            var body = NewLit("WolfBody_" + variant);
            body.SetTexture("_BaseColorMap", LoadTexture($"wolf_base_{variant}.png"));
            body.SetFloat("_Smoothness", 0.12f);
            body.SetTexture("_EmissiveColorMap", emit);
            body.EnableKeyword("_EMISSIVE_COLOR_MAP");
            // With intensity mode off, the emissive color (white scaled by 1.6) multiplies the
            // emissive map directly.
            body.SetFloat("_UseEmissiveIntensity", 0f);
            body.SetColor("_EmissiveColor", Color.white * 1.6f);
            body.SetFloat("_EmissiveExposureWeight", 0.6f);
            // Validation runs after all properties are set so that HDRP derives its keywords and
            // passes from the final values.
            Validate(body);

            var mane = NewLit("WolfMane_" + variant);
            mane.SetTexture("_BaseColorMap", LoadTexture($"wolf_mane_{variant}.png"));
            mane.SetFloat("_Smoothness", 0.08f);
            // The mane renders both faces with culling off.
            mane.SetFloat("_DoubleSidedEnable", 1f);
            mane.SetFloat("_DoubleSidedNormalMode", 0f);
            mane.SetFloat("_CullMode", 0f);
            mane.SetFloat("_CullModeForward", 0f);
            Validate(mane);

            // When the array is assigned to a renderer, its order follows the submesh index: body
            // first, then mane.
            m = new[] { body, mane };
            mats[variant] = m;
            return m;
        }

        private static Material NewLit(string name)
        {
            var m = new Material(Shader.Find("HDRP/Lit")) { name = name };
            m.SetColor("_BaseColor", Color.white);
            return m;
        }

        private static void Validate(Material m)
        {
            // A failed validation is only logged as a warning, and the material is still used.
            try { HDMaterial.ValidateMaterial(m); }
            catch (Exception e) { Plugin.Log.LogWarning($"[BurrowWolf] ValidateMaterial fallo en {m.name}: {e.Message}"); }
        }

        private static Texture2D LoadTexture(string file)
        {
            // The 2x2 texture is a placeholder that LoadImage resizes; if the file is missing, the
            // placeholder is what gets returned.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = Path.GetFileNameWithoutExtension(file) };
            var path = Plugin.FindFile(file, false);
            if (path != null) tex.LoadImage(File.ReadAllBytes(path));
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // Generates mipmaps and marks the texture non-readable, which releases its CPU copy.
            tex.Apply(true, true);
            return tex;
        }
    }
}
