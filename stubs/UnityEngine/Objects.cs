// Stand-in for the engine (UnityEngine), written for this project: objects, the hierarchy, Instantiate and scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        // A destroyed object compares equal to null, as in the engine.
        private static bool Dead(Object o) => o is null || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && Dead(this);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object obj, float t = 0f) { if (obj) Engine.Schedule(obj, t); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // For a child object this makes its whole root hierarchy persist, while Unity honours
            // DontDestroyOnLoad only for root objects or components on them and warns otherwise.
            if (go) go.transform.root.gameObject.sceneHandle = Scene.DontDestroyOnLoadHandle;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, parent, true, (position, rotation));

        private static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                GameObject source = original as GameObject ?? ((Component)original).gameObject;
                Dictionary<Object, Object> map = new();
                GameObject copy = Copier.Hierarchy(source, map);
                copy.name = source.name + "(Clone)";
                Transform t = copy.transform;
                if (parent) t.SetParent(parent, worldPositionStays);
                if (pose.HasValue) { t.position = pose.Value.Item1; t.rotation = pose.Value.Item2; }
                else if (!parent) { t.localPosition = source.transform.position; t.localRotation = source.transform.rotation; }
                Engine.Activate(copy);
                return map[original];
            }
            Object clone = (Object)Activator.CreateInstance(original.GetType(), true);
            // Passing true copies every field, public or private, while Unity instantiates a
            // non-GameObject object through serialization and copies only the fields it
            // serializes.
            Copier.Fields(original, clone, new Dictionary<Object, Object>(), true);
            clone.name = original.name + "(Clone)";
            return clone;
        }

        public static T FindFirstObjectByType<T>() where T : Object => (T)FindFirstObjectByType(typeof(T));
        public static Object FindFirstObjectByType(Type type) => Engine.Find(type).FirstOrDefault();
        /// <summary>
        /// The sort mode is ignored: results come in the order objects were created and components
        /// attached, while Unity sorts by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => Engine.Find(typeof(T)).Cast<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity sends Awake and OnEnable to a new ScriptableObject, while this stub only
        /// constructs it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool active = true;
        internal bool asset;
        internal int sceneHandle = SceneManager.active.handle;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            Engine.objects.Add(this);
            foreach (Type type in components) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool IsAsset => asset || (transform.parent != null && transform.parent.gameObject.IsAsset);
        public Scene scene => IsAsset ? default : Scene.Of(transform.root.gameObject.sceneHandle);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            // Only Awake is sent on activation, while Unity also sends OnEnable on activation and
            // OnDisable on deactivation, and neither ever runs here.
            if (value) Engine.Activate(this);
        }

        internal T Attach<T>(T component) where T : Component
        {
            component.owner = this;
            component.name = name;
            components.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // RequireComponent and DisallowMultipleComponent attributes are not honoured here as
            // they are in Unity, so no required components are added and duplicates are allowed.
            Component component = Attach((Component)Activator.CreateInstance(type, true));
            Engine.Activate(this);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.children.ToArray()) if (child) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T found = t.gameObject.GetComponent<T>();
                    if (found != null) return found;
                }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner ? owner.name : base.name; set { if (owner) owner.name = value; else base.name = value; } }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only stores the flag, while Unity sends OnEnable or OnDisable on a
        /// change; the frame loop here just skips disabled behaviours.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject && gameObject.activeInHierarchy;
    }

    /// <summary>Receives Awake, Start, Update, LateUpdate and OnDestroy from the frame loop (see Engine).</summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 position = this.position, scale = lossyScale;
            Quaternion rotation = this.rotation;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                Vector3 above = newParent != null ? newParent.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / above.x, scale.y / above.y, scale.z / above.z);
            }
            Engine.Activate(gameObject);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentTransform) if (t == other) return true;
            return false;
        }

        // A path of child names separated by '/'.
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c && c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform == null ? local : parentTransform.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (parentTransform != null) point = parentTransform.InverseTransformPoint(point);
            Vector3 local = Quaternion.Inverse(localRotation) * (point - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// These values are only stored and never move or size anything, while in Unity
        /// anchoredPosition and sizeDelta place and size the rectangle relative to its anchors.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; } = new(.5f, .5f);
    }

    /// <summary>Marks a private field of a behaviour as copied by Instantiate.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    // Instantiate's copy: the hierarchy first, then every field, with references into the copied hierarchy remapped.
    internal static class Copier
    {
        internal static GameObject Hierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            List<(Component, Component)> pairs = new();
            GameObject copy = Build(source, null, map, pairs);
            foreach ((Component from, Component to) in pairs) Fields(from, to, map, from.GetType().Assembly == typeof(Object).Assembly);
            return copy;
        }

        private static GameObject Build(GameObject source, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            GameObject copy = new(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.active = source.active;
            copy.layer = source.layer;
            copy.hideFlags = source.hideFlags;
            map[source] = copy;
            Transform from = source.transform, to = copy.transform;
            map[from] = to;
            if (parent) { to.SetParent(parent, false); }
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            if (from is RectTransform rect) pairs.Add((rect, to));
            foreach (Component component in source.components.Skip(1))
            {
                if (!component) continue;
                Component clone = copy.Attach((Component)Activator.CreateInstance(component.GetType(), true));
                map[component] = clone;
                pairs.Add((component, clone));
            }
            foreach (Transform child in from.children) if (child) Build(child.gameObject, to, map, pairs);
            return copy;
        }

        // Engine types copy every field; game types copy public and [SerializeField] fields, as the engine serializes them.
        internal static void Fields(object from, object to, Dictionary<Object, Object> map, bool all)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Object) && type != typeof(Component)
                     && type != typeof(Transform); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool engine = all || type.Assembly == typeof(Object).Assembly;
                    if (field.IsNotSerialized || field.IsInitOnly || (!engine && !field.IsPublic && !field.IsDefined(typeof(SerializeField))))
                        continue;
                    field.SetValue(to, Value(field.GetValue(from), map));
                }
        }

        private static object Value(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string: return value;
                case Array array:
                    Array copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Value(array.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    IList items = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) items.Add(Value(item, map));
                    return items;
                // Dictionaries are copied here entry by entry, with values remapped, while Unity
                // does not serialize dictionary fields, so an instantiated copy there gets none of
                // the original's entries.
                case IDictionary dictionary:
                    IDictionary entries = (IDictionary)Activator.CreateInstance(value.GetType());
                    foreach (DictionaryEntry entry in dictionary) entries[entry.Key] = Value(entry.Value, map);
                    return entries;
            }
            Type type = value.GetType();
            if (type.IsValueType || !type.IsSerializable) return value;
            object clone = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            Fields(value, clone, map, true);
            return clone;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal const int DontDestroyOnLoadHandle = 1;
        internal int handle;
        internal static Scene Of(int handle) => new() { handle = handle };
        public bool IsValid() => handle != 0;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        private static int nextHandle = 2;
        internal static Scene active = Scene.Of(nextHandle);

        // Unloads every object of the old scene at once (kept objects stay), then makes the new scene active.
        public static void LoadScene(string sceneName)
        {
            // The old scene is torn down during this call, OnDestroy included, while Unity
            // finishes a LoadScene only in the next frame.
            foreach (GameObject go in Engine.objects.ToArray())
                if (go && go.transform.parent == null && !go.IsAsset && go.sceneHandle != Scene.DontDestroyOnLoadHandle)
                    Engine.DestroyNow(go);
            active = Scene.Of(++nextHandle);
        }
    }
}
