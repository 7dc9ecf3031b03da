// A plain stand-in for Unity's objects, hierarchy and component lifecycle, written so the mod runs here; not the real thing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Mimics Unity's object model on plain objects. A destroyed flag decides liveness, so the
    /// equality and bool operators treat destroyed objects as null, and destroying, activating and
    /// waking components are handed to Engine. Instantiate copies a hierarchy in two passes: it
    /// first makes every GameObject and empty component in the subtree and records each
    /// original-to-copy pair, then copies serialized fields through reflection so references into
    /// the copied tree point at the copies. A GameObject keeps its Transform apart from its
    /// component list, and Transform keeps a parent link and a child list that SetParent updates
    /// together.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class DefaultExecutionOrder : Attribute { public int order; public DefaultExecutionOrder(int order) { this.order = order; } }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) =>
            a is null ? !Alive(b) : b is null ? !Alive(a) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj, float t = 0f) { if (obj) Engine.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (obj) Engine.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object obj) { var go = obj as GameObject ?? (obj as Component)?.gameObject; if (go) go.transform.root.gameObject.persistent = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, (position, rotation));

        static Object Clone(Object original, Transform parent, bool worldStays, (Vector3, Quaternion)? pose)
        {
            // A plain object copy keeps the original's name without the (Clone) suffix and copies
            // every writable field, private or not, whereas Unity appends (Clone) and copies only
            // serialized fields.
            if (original is not GameObject && original is not Component) return Copy(original, new Dictionary<Object, Object>());
            var source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var clone = CloneTree(source, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from && pair.Key is not Transform) CopyFields(from, (Component)pair.Value, map);
            clone.name = source.name + "(Clone)";
            if (parent) clone.transform.SetParent(parent, worldStays);
            else { clone.transform.localPosition = source.transform.position; clone.transform.localRotation = source.transform.rotation; }
            if (pose is { } p) { clone.transform.position = p.Item1; clone.transform.rotation = p.Item2; }
            Engine.Activate(clone);
            return map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name, source.transform.GetType()) { layer = source.layer, tag = source.tag, active = source.active };
            map[source] = clone; map[source.transform] = clone.transform;
            clone.transform.CopyLocal(source.transform);
            foreach (var component in source.components)
            {
                if (component is Transform) continue;
                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(clone);
                if (component is Behaviour b) ((Behaviour)copy).enabledField = b.enabledField;
                map[component] = copy;
            }
            foreach (var child in source.transform.children)
                CloneTree(child.gameObject, map).transform.SetParentRaw(clone.transform);
            return clone;
        }

        static Object Copy(Object original, Dictionary<Object, Object> map)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            copy.name = original.name;
            CopyFields(original, copy, map, true);
            return copy;
        }

        static readonly Dictionary<Type, FieldInfo[]> serialized = new();
        static FieldInfo[] Serialized(Type type, bool all)
        {
            if (!all && serialized.TryGetValue(type, out var cached)) return cached;
            var fields = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsInitOnly && !f.IsNotSerialized && (all || f.IsPublic || f.IsDefined(typeof(SerializeField)))));
            var result = fields.ToArray();
            if (!all) serialized[type] = result;
            return result;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, bool all = false)
        {
            foreach (var field in Serialized(from.GetType(), all))
                if (Convert(field.GetValue(from), field.FieldType, map, out var value)) field.SetValue(to, value);
        }

        static bool Convert(object value, Type type, Dictionary<Object, Object> map, out object result)
        {
            result = value;
            if (value == null || type.IsPrimitive || type.IsEnum || value is string) return true;
            if (value is Object o) { result = map.TryGetValue(o, out var mapped) ? mapped : o; return true; }
            if (value is Array array)
            {
                var element = type.GetElementType() ?? array.GetType().GetElementType();
                var copy = Array.CreateInstance(element, array.Length);
                for (var i = 0; i < array.Length; i++) { Convert(array.GetValue(i), element, map, out var item); copy.SetValue(item, i); }
                result = copy; return true;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var element = value.GetType().GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) { Convert(item, element, map, out var converted); copy.Add(converted); }
                result = copy; return true;
            }
            var valueType = value.GetType();
            // Any struct is copied here, whereas Unity serializes a custom struct only if it is
            // marked [Serializable].
            if (valueType.IsValueType || valueType.IsSerializable && !typeof(Delegate).IsAssignableFrom(valueType) && !typeof(IEnumerable).IsAssignableFrom(valueType))
            {
                var copy = valueType.IsValueType ? value : Activator.CreateInstance(valueType, true);
                CopyFields(value, copy, map);
                result = copy; return true;
            }
            return false;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object, whereas Unity's CreateInstance also calls Awake and OnEnable
        /// on it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        internal bool active = true, persistent, assetHolder;
        public Transform transform { get; private set; }
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            var transformType = types.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)Activator.CreateInstance(transformType, true);
            transform.Attach(this);
            all.Add(this);
            foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public GameObject gameObject => this;
        /// <summary>Every object not destroyed, in the order they were made, for the host to look through.</summary>
        public static IEnumerable<GameObject> All => all.ToList();
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Active up to the scene root, or up to the holder of assets: an asset is looked into as if it were live.</summary>
        bool ActiveAsAsset => active && (transform.parent is null || transform.parent.gameObject.assetHolder || transform.parent.gameObject.ActiveAsAsset);

        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = activeInHierarchy;
            active = value;
            if (before != activeInHierarchy) Engine.ActivationChanged(this, !before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            if (activeInHierarchy) Engine.Awaken(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        IEnumerable<Component> Parts => components.Prepend(transform);
        public Component GetComponent(Type type) => Parts.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T[] GetComponents<T>() => Parts.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            void Walk(GameObject go) { if (!includeInactive && !go.ActiveAsAsset) return; result.AddRange(go.GetComponents<T>()); foreach (var c in go.transform.children) Walk(c.gameObject); }
            Walk(this);
            return result.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            // includeInactive is ignored and components on inactive objects are found too, whereas
            // Unity skips inactive GameObjects unless it is true.
            for (var t = transform; t is not null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c is Object o ? o : c != null) return c;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "Default-Material" };
            // The mesh is empty and every shape but the sphere gets a BoxCollider, whereas Unity
            // gives capsules and cylinders a CapsuleCollider and planes and quads a MeshCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag => gameObject.tag;
        internal virtual void Attach(GameObject go) { gameObject = go; if (this is not Transform) go.components.Add(this); }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (this is MonoBehaviour m && m.awoken && gameObject.activeInHierarchy) Engine.Call(m, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabledField && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal readonly List<Transform> children = new();
        Vector3 localPositionField;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public virtual Vector3 localPosition { get => localPositionField; set => localPositionField = value; }
        internal virtual void CopyLocal(Transform from) { localPositionField = from.localPositionField; localRotation = from.localRotation; localScale = from.localScale; }
        public Transform parent { get => parentField; set => SetParent(value, true); }
        public Transform root => parentField is null ? this : parentField.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// A root always reports index 0, and SetSiblingIndex does nothing on it, whereas Unity
        /// orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => parentField is null ? 0 : parentField.children.IndexOf(this);
        public void SetSiblingIndex(int index) { if (parentField is null) return; var list = parentField.children; list.Remove(this); list.Insert(Math.Clamp(index, 0, list.Count), this); }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 position
        {
            get => parentField is null ? localPosition : parentField.TransformPoint(localPosition);
            set => localPosition = parentField is null ? value : parentField.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentField is null ? localRotation : parentField.rotation * localRotation;
            set => localRotation = parentField is null ? value : Quaternion.Inverse(parentField.rotation) * value;
        }
        public Vector3 lossyScale => parentField is null ? localScale : Vector3.Scale(parentField.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        /// <summary>
        /// Scale is applied per axis from lossyScale, not through a full matrix, so under a rotated
        /// parent with uneven scale the result differs from Unity's, which skews.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(rotation) * (p - position); var s = lossyScale;
            return new Vector3(s.x == 0 ? 0 : local.x / s.x, s.y == 0 ? 0 : local.y / s.y, s.z == 0 ? 0 : local.z / s.z);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (ReferenceEquals(newParent, parentField)) return;
            var before = gameObject.activeInHierarchy;
            Vector3 p = position, s = lossyScale; var r = rotation;
            SetParentRaw(newParent);
            if (worldPositionStays)
            {
                position = p; rotation = r;
                var ps = parentField is null ? Vector3.one : parentField.lossyScale;
                localScale = new Vector3(ps.x == 0 ? s.x : s.x / ps.x, ps.y == 0 ? s.y : s.y / ps.y, ps.z == 0 ? s.z : s.z / ps.z);
            }
            if (before != gameObject.activeInHierarchy) Engine.ActivationChanged(gameObject, !before);
        }
        internal void SetParentRaw(Transform newParent)
        {
            parentField?.children.Remove(this);
            parentField = newParent;
            newParent?.children.Add(this);
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t is null) return null;
            }
            return t;
        }

        public void Rotate(float x, float y, float z) => localRotation = localRotation * Quaternion.Euler(x, y, z);
        public void Rotate(Vector3 axis, float angle, Space space = Space.Self)
        {
            if (space == Space.Self) localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
    }
}
