// Stand-in for the Unity engine's rendering (UnityEngine.Mesh, Material, Shader, Texture2D, renderers, ParticleSystem, AnimationCurve, HDRP's HDMaterial): nothing is drawn, what is set is kept.
using System;
using System.Collections.Generic;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public static class HDMaterial
    {
        /// <summary>
        /// This stub only checks that the shader is not null and leaves the material untouched.
        /// HDRP's ValidateMaterial also sets up the material's keywords and passes for its shader.
        /// </summary>
        public static bool ValidateMaterial(Material material)
        {
            if (material == null) throw new ArgumentNullException(nameof(material));
            return material.shader != null;
        }
    }
}

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public struct Bounds
    {
        private Vector3 c, e;

        public Bounds(Vector3 center, Vector3 size)
        {
            c = center;
            e = size * 0.5f;
        }

        public Vector3 center { get => c; set => c = value; }
        public Vector3 size { get => e * 2f; set => e = value * 0.5f; }
        public Vector3 min => c - e;
        public Vector3 max => c + e;
    }

    public class Mesh : Object
    {
        private class BlendShape
        {
            internal string Name;
            internal readonly List<(float weight, Vector3[] dv, Vector3[] dn, Vector3[] dt)> Frames =
                new List<(float, Vector3[], Vector3[], Vector3[])>();
        }

        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private Vector2[] uvs = new Vector2[0];
        private BoneWeight[] weights = new BoneWeight[0];
        private Matrix4x4[] poses = new Matrix4x4[0];
        private List<int[]> subMeshes = new List<int[]> { new int[0] };
        private List<BlendShape> shapes = new List<BlendShape>();

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        /// <summary>
        /// The setter is private here, so only RecalculateBounds changes the bounds. Unity's
        /// Mesh.bounds can also be assigned from outside.
        /// </summary>
        public Bounds bounds { get; private set; }

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set
            {
                var v = value ?? new Vector3[0];
                if (indexFormat == IndexFormat.UInt16 && v.Length > 65535)
                    throw new ArgumentException("Mesh.vertices is too large. A mesh may not have more than 65535 vertices.");
                foreach (var t in subMeshes)
                    foreach (int i in t)
                        if (i >= v.Length)
                            throw new ArgumentException("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                verts = (Vector3[])v.Clone();
                // Like the engine, the other vertex attributes follow the new vertex count.
                if (norms.Length > 0) Array.Resize(ref norms, verts.Length);
                if (uvs.Length > 0) Array.Resize(ref uvs, verts.Length);
                if (weights.Length > 0) Array.Resize(ref weights, verts.Length);
            }
        }

        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = PerVertex(value, "normals"); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = PerVertex(value, "uv"); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = PerVertex(value, "boneWeights"); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])poses.Clone(); set => poses = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }

        private T[] PerVertex<T>(T[] value, string what)
        {
            if (value == null || value.Length == 0) return new T[0];
            if (value.Length != verts.Length)
                throw new ArgumentException($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return (T[])value.Clone();
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("Mesh.subMeshCount can't be negative.");
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
            }
        }

        // All submeshes' indices, in submesh order; setting makes a single submesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var t in subMeshes) all.AddRange(t);
                return all.ToArray();
            }
            set
            {
                var old = subMeshes;
                subMeshes = new List<int[]> { new int[0] };
                try { SetTriangles(value, 0); }
                catch { subMeshes = old; throw; }
            }
        }

        /// <summary>
        /// Unlike Unity, neither this method nor the triangles setter recalculates bounds. Unity's
        /// SetTriangles recalculates them by default, and so does assigning triangles. Here bounds
        /// stay as they were until RecalculateBounds is called.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (triangles == null) throw new ArgumentNullException(nameof(triangles));
            if (submesh < 0 || submesh >= subMeshes.Count)
                throw new ArgumentException("Failed setting triangles. Submesh index is out of bounds.", nameof(submesh));
            if (triangles.Length % 3 != 0)
                throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.", nameof(triangles));
            foreach (int i in triangles)
                if (i < 0 || i >= verts.Length)
                    throw new ArgumentException($"Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: {triangles.Length}, VertexCount: {verts.Length}", nameof(triangles));
            subMeshes[submesh] = (int[])triangles.Clone();
        }

        public int blendShapeCount => shapes.Count;

        public int GetBlendShapeIndex(string blendShapeName) => shapes.FindIndex(s => s.Name == blendShapeName);

        // A new name makes a new shape; a known name gets one more frame, at a higher weight.
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (shapeName == null) throw new ArgumentNullException(nameof(shapeName));
            if (deltaVertices == null || deltaVertices.Length != verts.Length)
                throw new ArgumentException("Mesh.AddBlendShapeFrame: deltaVertices must have as many elements as the mesh has vertices.");
            if (deltaNormals != null && deltaNormals.Length != verts.Length)
                throw new ArgumentException("Mesh.AddBlendShapeFrame: deltaNormals must have as many elements as the mesh has vertices.");
            if (deltaTangents != null && deltaTangents.Length != verts.Length)
                throw new ArgumentException("Mesh.AddBlendShapeFrame: deltaTangents must have as many elements as the mesh has vertices.");
            int k = GetBlendShapeIndex(shapeName);
            var shape = k >= 0 ? shapes[k] : new BlendShape { Name = shapeName };
            if (shape.Frames.Count > 0 && frameWeight <= shape.Frames[shape.Frames.Count - 1].weight)
                throw new ArgumentException($"Mesh.AddBlendShapeFrame: frame weight must be greater than the previous frame's weight of '{shapeName}'.");
            shape.Frames.Add((frameWeight, (Vector3[])deltaVertices.Clone(),
                (Vector3[])deltaNormals?.Clone(), (Vector3[])deltaTangents?.Clone()));
            if (k < 0) shapes.Add(shape);
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts)
            {
                lo = Vector3.Min(lo, v);
                hi = Vector3.Max(hi, v);
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

    }

    public class Shader : Object
    {
        private static readonly string[] known = { "HDRP/Lit", "HDRP/Unlit" };
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        private Shader(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Only the two listed HDRP names are found, and any other name gives null. Unity finds any
        /// shader that is included in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (Array.IndexOf(known, name) < 0) return null;
            if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader(name);
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors;
        private readonly Dictionary<string, float> floats;
        private readonly Dictionary<string, Texture> textures;
        private readonly HashSet<string> keywords;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
            colors = new Dictionary<string, Color>();
            floats = new Dictionary<string, float>();
            textures = new Dictionary<string, Texture>();
            keywords = new HashSet<string>();
        }

        public Shader shader { get; set; }
        // 2000 is the engine's "Geometry" queue, the default for opaque shaders.
        public int renderQueue { get; set; } = 2000;

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum FilterMode
    {
        Bilinear = 1
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        // RGBA bytes, bottom row first as the engine addresses pixels; null once no longer readable.
        private byte[] pixels;

        /// <summary>
        /// The texture format and mipChain arguments are ignored, and the pixel buffer is always
        /// four bytes per pixel. Unity creates the texture in the requested format, with or without
        /// mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Failed to create texture because of invalid parameters.");
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 4];
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        /// <summary>
        /// StbImageSharp decodes more formats than the PNG and JPG that Unity's LoadImage accepts,
        /// so some data that loads here would fail in Unity.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            int row = img.Width * 4;
            var p = new byte[row * img.Height];
            // The image's top row is stored first; the engine's y runs upward.
            for (int y = 0; y < img.Height; y++)
                Buffer.BlockCopy(img.Data, (img.Height - 1 - y) * row, p, y * row, row);
            width = img.Width;
            height = img.Height;
            pixels = p;
            return true;
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (pixels == null)
                throw new InvalidOperationException($"Texture '{name}' is not readable, Apply can not be called.");
            if (makeNoLongerReadable) pixels = null;
        }
    }

    public class Renderer : Component
    {
        private Material[] mats = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set
            {
                var m = mats.Length > 0 ? (Material[])mats.Clone() : new Material[1];
                m[0] = value;
                mats = m;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set => mats = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // Nothing is drawn, so a renderer's own material is its shared one.
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneList = new Transform[0];
        private float[] shapeWeights = new float[0];

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public Transform[] bones
        {
            get => (Transform[])boneList.Clone();
            set => boneList = value == null ? new Transform[0] : (Transform[])value.Clone();
        }

        // An index outside the mesh's blend shapes is ignored (the engine logs an error).
        public void SetBlendShapeWeight(int index, float value)
        {
            int n = sharedMesh != null ? sharedMesh.blendShapeCount : 0;
            if (index < 0 || index >= n) return;
            var w = new float[Math.Max(n, shapeWeights.Length)];
            Array.Copy(shapeWeights, w, shapeWeights.Length);
            w[index] = value;
            shapeWeights = w;
        }

        public float GetBlendShapeWeight(int index) =>
            index >= 0 && index < shapeWeights.Length ? shapeWeights[index] : 0f;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public float widthMultiplier { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;

        public int positionCount
        {
            get => points.Length;
            set
            {
                var p = new Vector3[Math.Max(0, value)];
                Array.Copy(points, p, Math.Min(points.Length, p.Length));
                points = p;
            }
        }

        // An index outside positionCount is ignored (the engine logs an error).
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) return;
            var p = (Vector3[])points.Clone();
            p[index] = position;
            points = p;
        }

        public Vector3 GetPosition(int index) => index >= 0 && index < points.Length ? points[index] : Vector3.zero;
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }

        public float time { get; set; }
        public float value { get; set; }
    }

    public class AnimationCurve
    {
        private Keyframe[] k = new Keyframe[0];

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys
        {
            get => (Keyframe[])k.Clone();
            set
            {
                var s = value == null ? new Keyframe[0] : (Keyframe[])value.Clone();
                Array.Sort(s, (a, b) => a.time.CompareTo(b.time));
                k = s;
            }
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
            new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
    }

    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoConstants = 3
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }

    public enum ParticleSystemShapeType
    {
        Cone = 4
    }

    public enum ParticleSystemCollisionType
    {
        Planes = 0,
        World = 1
    }

    public enum ParticleSystemCollisionMode
    {
        Collision3D = 0
    }

    public enum ParticleSystemCollisionQuality
    {
        High = 0,
        Medium = 1
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Mesh = 4
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public Mesh mesh { get; set; }
    }

    public class ParticleSystem : Component
    {
        private bool playing;
        private float time;
        // Seconds the particles of a stopped, uncleared system still live.
        private float lingering;

        private float duration = 5f;
        private bool loop = true, playOnAwake = true, startSize3D, startRotation3D;
        private MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f;
        private MinMaxCurve startRotationX, startRotationY, startRotationZ, gravityModifier;
        private ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        private int maxParticles = 1000;

        private MinMaxCurve rateOverTime = 10f;
        private Burst[] bursts = new Burst[0];

        private ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        private float shapeAngle = 25f, shapeRadius = 1f;

        private bool limitEnabled;
        private MinMaxCurve limit = 1f;
        private float limitDampen;

        private bool sizeEnabled;
        private MinMaxCurve size = 1f;

        private bool rotEnabled, rotSeparate;
        private MinMaxCurve rotX, rotY, rotZ = 0.7853982f;

        private bool colEnabled;
        private ParticleSystemCollisionType colType = ParticleSystemCollisionType.Planes;
        private ParticleSystemCollisionMode colMode = ParticleSystemCollisionMode.Collision3D;
        private MinMaxCurve colDampen, colBounce = 1f, colLifetimeLoss;
        private int colWith = -1;
        private ParticleSystemCollisionQuality colQuality = ParticleSystemCollisionQuality.High;

        internal override void EngineAwake()
        {
            // Only the renderer is added here, and playOnAwake is stored but never read. The
            // system stays stopped until Play is called, whereas Unity starts a system on awake
            // when playOnAwake is true, which is its default.
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        // A non-looping system plays until its last particle, started at the end of duration, has died.
        internal override void EngineUpdate(float dt)
        {
            if (playing)
            {
                time += dt;
                if (!loop && time >= duration + startLifetime.Max) playing = false;
            }
            else if (lingering > 0f) lingering = Math.Max(0f, lingering - dt);
        }

        public bool isPlaying => playing;

        public void Play(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (ps.playing) continue;
                ps.playing = true;
                ps.time = 0f;
                ps.lingering = 0f;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (ps.playing && stopBehavior == ParticleSystemStopBehavior.StopEmitting) ps.lingering = ps.startLifetime.Max;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.lingering = 0f;
                ps.playing = false;
            }
        }

        private List<ParticleSystem> Systems(bool withChildren)
        {
            var list = new List<ParticleSystem> { this };
            if (withChildren) AddChildren(transform, list);
            return list;
        }

        private static void AddChildren(Transform t, List<ParticleSystem> list)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                var c = t.GetChild(i);
                var ps = c.GetComponent<ParticleSystem>();
                if (ps != null) list.Add(ps);
                AddChildren(c, list);
            }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = 0f;
                constantMax = constant;
                curveMultiplier = 0f;
                curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 0f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                constantMin = 0f;
                constantMax = 0f;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            /// <summary>
            /// These properties are read-only here, so a curve's values can only be chosen through
            /// a constructor. Unity's MinMaxCurve lets mode, constants, multiplier and curve be set
            /// on an existing value.
            /// </summary>
            public ParticleSystemCurveMode mode { get; }
            public float constant => constantMax;
            public float constantMin { get; }
            public float constantMax { get; }
            public float curveMultiplier { get; }
            public AnimationCurve curve { get; }

            // The largest value the curve can give.
            internal float Max
            {
                get
                {
                    if (mode == ParticleSystemCurveMode.TwoConstants) return Math.Max(constantMin, constantMax);
                    if (mode == ParticleSystemCurveMode.Constant) return constantMax;
                    float best = 0f;
                    var keys = curve != null ? curve.keys : new Keyframe[0];
                    for (int i = 0; i < keys.Length; i++)
                        if (i == 0 || keys[i].value * curveMultiplier > best) best = keys[i].value * curveMultiplier;
                    return best;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct Burst
        {
            public Burst(float _time, short _count)
            {
                time = _time;
                count = _count;
            }

            public float time { get; set; }
            public MinMaxCurve count { get; set; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }

            // Like the engine, the duration can't change while the system plays or has live particles.
            public float duration
            {
                get => ps.duration;
                set { if (!ps.playing && ps.lingering <= 0f) ps.duration = value; }
            }

            public bool loop { get => ps.loop; set => ps.loop = value; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public bool startSize3D { get => ps.startSize3D; set => ps.startSize3D = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public bool startRotation3D { get => ps.startRotation3D; set => ps.startRotation3D = value; }
            // The single start rotation is the Z one.
            public MinMaxCurve startRotation { get => ps.startRotationZ; set => ps.startRotationZ = value; }
            public MinMaxCurve startRotationX { get => ps.startRotationX; set => ps.startRotationX = value; }
            public MinMaxCurve startRotationY { get => ps.startRotationY; set => ps.startRotationY = value; }
            public MinMaxCurve startRotationZ { get => ps.startRotationZ; set => ps.startRotationZ = value; }
            public MinMaxCurve gravityModifier { get => ps.gravityModifier; set => ps.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }

            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => ps.bursts = bursts == null ? new Burst[0] : (Burst[])bursts.Clone();
            public Burst GetBurst(int index) => ps.bursts[index];
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }

            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
            public float angle { get => ps.shapeAngle; set => ps.shapeAngle = value; }
            public float radius { get => ps.shapeRadius; set => ps.shapeRadius = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.limitEnabled; set => ps.limitEnabled = value; }
            public MinMaxCurve limit { get => ps.limit; set => ps.limit = value; }
            public float dampen { get => ps.limitDampen; set => ps.limitDampen = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.sizeEnabled; set => ps.sizeEnabled = value; }
            public MinMaxCurve size { get => ps.size; set => ps.size = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.rotEnabled; set => ps.rotEnabled = value; }
            public bool separateAxes { get => ps.rotSeparate; set => ps.rotSeparate = value; }
            public MinMaxCurve x { get => ps.rotX; set => ps.rotX = value; }
            public MinMaxCurve y { get => ps.rotY; set => ps.rotY = value; }
            public MinMaxCurve z { get => ps.rotZ; set => ps.rotZ = value; }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem ps;
            internal CollisionModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.colEnabled; set => ps.colEnabled = value; }
            public ParticleSystemCollisionType type { get => ps.colType; set => ps.colType = value; }
            public ParticleSystemCollisionMode mode { get => ps.colMode; set => ps.colMode = value; }
            public MinMaxCurve dampen { get => ps.colDampen; set => ps.colDampen = value; }
            public MinMaxCurve bounce { get => ps.colBounce; set => ps.colBounce = value; }
            public MinMaxCurve lifetimeLoss { get => ps.colLifetimeLoss; set => ps.colLifetimeLoss = value; }
            // An int layer mask: the core's LayerMask has no int conversion.
            public int collidesWith { get => ps.colWith; set => ps.colWith = value; }
            public ParticleSystemCollisionQuality quality { get => ps.colQuality; set => ps.colQuality = value; }
        }
    }
}
