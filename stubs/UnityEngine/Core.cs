// Stand-in for the Unity engine's object model: objects, components, transforms, MonoBehaviour messages, Instantiate and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string objName = "";

        public string name
        {
            get { return this is Component c && !ReferenceEquals(c.gameObject, null) ? c.gameObject.name : objName; }
            set { if (this is Component c && !ReferenceEquals(c.gameObject, null)) c.gameObject.name = value; else objName = value; }
        }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => $"{name} ({GetType().Name})";

        // Done at the end of the current frame step, or t seconds later.
        public static void Destroy(Object o, float t = 0f)
        {
            if (!IsNull(o)) Engine.pendingDestroy.Add((o, Time.time + t));
        }

        // Kept when Engine.Reset loads a new scene.
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // Unity keeps only root objects this way and warns for others; here the root of the
            // target's hierarchy is marked, so the whole tree is kept.
            go.transform.root.gameObject.persistent = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Engine.Clone(original, (position, rotation));

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in Engine.objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components) if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            var all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The type is only constructed; unlike Unity's CreateInstance, no Awake or OnEnable is
        /// sent.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        internal bool persistent;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Engine.objects.Add(this);
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed
            && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            // Only Awake is sent, to behaviours not yet awoken; unlike Unity, this stub never
            // sends OnEnable or OnDisable.
            if (activeInHierarchy) Engine.AwakeTree(this);
        }


        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            c.EngineAwake();
            // Unity would also send OnEnable here; this stub sends only Awake, and only when the
            // object is active in the hierarchy.
            if (activeInHierarchy && c is MonoBehaviour mb) Engine.Awake(mb);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components) if (!c.destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        /// <summary>
        /// Unity skips inactive GameObjects by default, but this search also looks inside inactive
        /// objects.
        /// </summary>
        public T GetComponentInChildren<T>()
        {
            var own = GetComponent(typeof(T));
            if (own != null) return (T)(object)own;
            foreach (var child in transform.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // The six faces of a unit cube centred on the origin.
            foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                Vector3 a = new Vector3(n.y, n.z, n.x), b = Vector3.Cross(n, a);
                int i = verts.Count;
                verts.Add((n - a - b) * 0.5f); verts.Add((n - a + b) * 0.5f);
                verts.Add((n + a + b) * 0.5f); verts.Add((n + a - b) * 0.5f);
                tris.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            }
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), vertices = verts.ToArray(), triangles = tris.ToArray() };
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>().size = Vector3.one;
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        // Engine hooks for stand-in components.
        internal virtual void EngineAwake() { }
        internal virtual void EngineUpdate(float dt) { }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    public class Camera : Behaviour
    {
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// No physics runs in this stub; these flags are only stored.
        /// </summary>
        public bool isKinematic;
        public bool useGravity = true;
    }

    public enum PrimitiveType { Cube = 3 }

    public struct LayerMask
    {
        private static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "", "Room", "",
            "", "Colliders", "", "Triggers", "", "", "", "", "", "Enemies", "", "", "ScanNode", "", "", "Terrain",
        };

        /// <summary>
        /// Layer names come from this fixed table, whereas Unity reads them from the project's
        /// settings.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(names, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public class Transform : Component
    {
        private Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parent == null ? localPos : parent.TransformPoint(localPos);
            set => localPos = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRot : parent.rotation * localRot;
            set => localRot = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parent == null ? localScl : Vector3.Scale(parent.lossyScale, localScl);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Transform root => parent == null ? this : parent.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPos, localRot, localScl);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            if (p != null)
            {
                Vector3 ps = p.lossyScale;
                localScl = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            else localScl = scale;
        }

        // A name, or a path of names separated by '/', below this transform.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (!c.destroyed && c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
    }

    // The frame loop: one Step runs a frame, as the engine's player loop does.
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Only Start and Update are sent; Unity's player loop also sends FixedUpdate, LateUpdate
        /// and OnEnable, which this stub never does.
        /// </summary>
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            var behaviours = new List<MonoBehaviour>();
            var parts = new List<Component>();
            foreach (var go in objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (var c in go.components.ToArray())
                {
                    parts.Add(c);
                    if (c is MonoBehaviour mb) behaviours.Add(mb);
                }
            }
            foreach (var mb in behaviours)
            {
                if (Runs(mb) && !mb.started)
                {
                    mb.started = true;
                    Send(mb, "Start");
                }
            }
            foreach (var mb in behaviours) if (Runs(mb) && mb.started) Send(mb, "Update");
            foreach (var c in parts) if (!c.destroyed && c.gameObject.activeInHierarchy) c.EngineUpdate(dt);
            foreach (var p in pendingDestroy.ToArray())
            {
                if (p.at > Time.time) continue;
                pendingDestroy.Remove(p);
                DestroyNow(p.obj);
            }
        }

        // Loads a new, empty scene: destroys every object not kept with DontDestroyOnLoad, and sets the
        // clock back to zero.
        public static void Reset()
        {
            foreach (var go in objects.ToArray()) if (!go.transform.root.gameObject.persistent) DestroyNow(go);
            pendingDestroy.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
        }

        private static bool Runs(MonoBehaviour mb) => !mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy;

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.awoken) return;
            mb.awoken = true;
            Send(mb, "Awake");
        }

        internal static void AwakeTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.components.ToArray()) if (c is MonoBehaviour mb) Awake(mb);
            foreach (var child in go.transform.children.ToArray()) AwakeTree(child.gameObject);
        }

        // Calls a parameterless message of any access level, declared or inherited; an exception is
        // logged and the frame goes on, as in the engine.
        private static void Send(MonoBehaviour mb, string message)
        {
            var key = (mb.GetType(), message);
            if (!messages.TryGetValue(key, out var m))
            {
                for (var t = mb.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Engine] {message} de {mb.GetType().Name}: {e.InnerException}"); }
        }

        private static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToArray()) if (!(c is Transform)) DestroyNow(c);
                go.transform.parent?.children.Remove(go.transform);
                objects.Remove(go);
                go.destroyed = go.transform.destroyed = true;
                return;
            }
            if (o is Transform t) { DestroyNow(t.gameObject); return; }
            if (o is MonoBehaviour mb && mb.awoken) Send(mb, "OnDestroy");
            o.destroyed = true;
            if (o is Component comp) comp.gameObject.components.Remove(comp);
        }

        // Instantiate as the engine does it: new components of the same types, engine state and public
        // fields copied, references into the copied hierarchy pointed at the copies, private fields of
        // other code left as their constructor made them.
        internal static T Clone<T>(T original, (Vector3 pos, Quaternion rot)? place) where T : Object
        {
            var source = original is Component oc ? oc.gameObject : original as GameObject;
            if (source == null) throw new ArgumentException("Only GameObjects and components can be instantiated");
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(source, null, map);
            root.name = source.name + "(Clone)";
            if (place.HasValue)
            {
                root.transform.position = place.Value.pos;
                root.transform.rotation = place.Value.rot;
            }
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            AwakeTree(root);
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            go.SetActive(source.activeSelf);
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (var child in source.transform.children) CopyTree(child.gameObject, go.transform, map);
            return go;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            var engine = typeof(Object).Assembly;
            for (var t = from.GetType(); t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                if (t == typeof(MonoBehaviour)) continue;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unity also copies private fields marked SerializeField, which this check
                    // skips.
                    if (t.Assembly != engine && (!f.IsPublic || f.IsNotSerialized)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(CopyValue(arr.GetValue(i), map), i);
                    return arr;
                case IList l when v.GetType().IsGenericType:
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) list.Add(CopyValue(e, map));
                    return list;
                case IDictionary d:
                    // Unity does not serialize dictionaries, so its clone keeps the dictionary its
                    // constructor made; here a new one with the same entries is made, and the
                    // values are not remapped.
                    return Activator.CreateInstance(v.GetType(), d);
                // Unity deep-copies instances of serializable plain classes; here any such
                // reference is shared by the original and the clone.
                default: return v;
            }
        }
    }
}
