// Stand-in for Unity's object model (no Unity here): objects, game objects, components and
// behaviours as the game calls them, with Unity's activation, messages and end-of-frame Destroy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base of everything the engine keeps; a destroyed one compares equal to null.</summary>
    public class Object
    {
        /// <summary>
        /// Keeps every game object in one static list, in creation order, which the Find methods
        /// walk. Activation, Destroy and Instantiate-style cloning send Awake, OnEnable, OnDisable
        /// and OnDestroy through EngineLoop in Unity's order.
        /// </summary>
        private string _name = "";

        internal bool IsDestroyed;

        public string name
        {
            get => this is Component c && c.gameObject is GameObject go ? go.name : _name;
            set
            {
                if (this is Component c && !ReferenceEquals(c.gameObject, null)) c.gameObject.name = value;
                else _name = value ?? "";
            }
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsDestroyed;

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public override string ToString() => name;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.IsDestroyed;

        /// <summary>Removes the object at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            EngineLoop.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            EngineLoop.DestroyNow(obj);
        }

        /// <summary>There is one scene, so nothing is unloaded.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (T found in Live<T>()) return found;
            return null;
        }

        /// <summary>
        /// sortMode is ignored, so results always come in creation order, whereas Unity sorts them
        /// by instance ID when asked for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live<T>().ToArray();

        /// <summary>Every T on an active game object (or every active game object), in creation order.</summary>
        internal static IEnumerable<T> Live<T>() where T : Object
        {
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (go.IsDestroyed || !go.ActiveInHierarchy) continue;
                if (go is T self) { yield return self; continue; }
                IReadOnlyList<Component> parts = go.Components;
                for (int i = 0; i < parts.Count; i++)
                    if (parts[i] is T t && !parts[i].IsDestroyed) yield return t;
            }
        }

        /// <summary>A copy of a game object with its children and components, as Instantiate makes:
        /// references inside the copied hierarchy point at the copies.</summary>
        internal static Object Clone(Object original)
        {
            GameObject source = original is Component c ? c.gameObject : (GameObject)original;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(source, null, map);
            foreach (var pair in map)
                if (pair.Value is Component component && !(component is Transform)) Relink(component, map);
            copy.name = source.name + "(Clone)";
            if (copy.ActiveInHierarchy) copy.Activate();
            return original is Component ? (Object)map[original] : copy;
        }

        private static GameObject CopyTree(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name);
            copy.SetActiveQuietly(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.CopyLocal(source.transform, parent);
            foreach (Component component in source.Components)
            {
                if (component is Transform) continue;
                // MemberwiseClone copies every instance field, private and non-serialized ones
                // included, and Relink then redirects only fields and arrays holding Objects, not
                // lists. Unity's Instantiate copies serialized fields, lists among them, and
                // leaves the other fields at their initial values.
                var clone = (Component)component.ShallowCopy();
                clone.ResetForCopy(copy);
                copy.Attach(clone);
                map[component] = clone;
            }
            foreach (Transform child in source.transform)
                CopyTree(child.gameObject, copy.transform, map);
            return copy;
        }

        private static void Relink(Component component, Dictionary<object, object> map)
        {
            for (Type t = component.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(component);
                    if (value is Object o && map.TryGetValue(o, out object mapped)) field.SetValue(component, mapped);
                    else if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        var fresh = (Array)array.Clone();
                        for (int i = 0; i < fresh.Length; i++)
                            if (fresh.GetValue(i) is Object e && map.TryGetValue(e, out object m)) fresh.SetValue(m, i);
                        field.SetValue(component, fresh);
                    }
                }
        }

        internal object ShallowCopy() => MemberwiseClone();
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public enum Space { World, Self }

    /// <summary>An object in the scene: a transform, components and an active state.</summary>
    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> All = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        internal static IReadOnlyList<GameObject> Live => All;
        internal IReadOnlyList<Component> Components => _components;

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Bind(this);
            _components.Add(transform);
            All.Add(this);
        }

        public bool activeSelf => _activeSelf;

        internal bool ActiveInHierarchy => _activeSelf && !IsDestroyed
            && (transform.parent is null || transform.parent.gameObject.ActiveInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = ActiveInHierarchy;
            _activeSelf = value;
            bool now = ActiveInHierarchy;
            if (!was && now) Activate();
            else if (was && !now) Deactivate();
        }

        internal void SetActiveQuietly(bool value) => _activeSelf = value;

        /// <summary>Awake then OnEnable on each behaviour of this object and its active children.</summary>
        internal void Activate()
        {
            foreach (Component c in _components.ToArray())
                if (c is MonoBehaviour mb && !c.IsDestroyed) mb.Wake();
            foreach (Transform child in transform.Children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.Activate();
        }

        internal void Deactivate()
        {
            foreach (Component c in _components.ToArray())
                if (c is MonoBehaviour mb && !c.IsDestroyed) mb.Sleep();
            foreach (Transform child in transform.Children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.Deactivate();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type needed in require.Types)
                    if (needed != null && !_components.Any(needed.IsInstanceOfType)) AddComponent(needed);
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (ActiveInHierarchy && component is MonoBehaviour mb) mb.Wake();
            return component;
        }

        internal void Attach(Component component)
        {
            component.Bind(this);
            _components.Add(component);
            if (component is MonoBehaviour mb) EngineLoop.Register(mb);
        }

        internal void Detach(Component component) => _components.Remove(component);

        internal static void Forget(GameObject go) => All.Remove(go);

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
                if (c is T t && !c.IsDestroyed) return t;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        /// <summary>The first active object of that name, or at the end of that path.</summary>
        public static GameObject Find(string name)
        {
            string[] path = name.Trim('/').Split('/');
            foreach (GameObject go in All)
            {
                if (go.IsDestroyed || !go.ActiveInHierarchy || go.name != path[0]) continue;
                if (path.Length == 1) return go;
                Transform found = go.transform.Find(string.Join("/", path.Skip(1)));
                if (found != null && found.gameObject.ActiveInHierarchy) return found.gameObject;
            }
            return null;
        }

        /// <summary>A unit primitive with its collider and a renderer.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Unity gives a primitive a MeshFilter and a MeshRenderer holding the shape's mesh.
            // Here the object gets only a bare Renderer beside its collider.
            Collider.AddPrimitive(go, type);
            go.AddComponent<Renderer>();
            return go;
        }

        /// <summary>Sends a message (Unity's SendMessage) to the enabled behaviours of this object.</summary>
        internal void Send(string message, object argument)
        {
            foreach (Component c in _components.ToArray())
                if (c is MonoBehaviour mb && mb.isActiveAndEnabled) EngineLoop.Call(mb, message, argument);
        }
    }

    /// <summary>A part added to a game object.</summary>
    public class Component : Object
    {
        private GameObject _gameObject;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject?.transform;

        internal void Bind(GameObject go) => _gameObject = go;

        internal virtual void ResetForCopy(GameObject owner) => _gameObject = owner;

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>()
        {
            foreach (T found in InChildren<T>(transform, false)) return found;
            return default;
        }

        public T[] GetComponentsInChildren<T>() => InChildren<T>(transform, false).ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren<T>(transform, includeInactive).ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.ActiveInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        private static IEnumerable<T> InChildren<T>(Transform root, bool includeInactive)
        {
            if (!includeInactive && !root.gameObject.ActiveInHierarchy) yield break;
            foreach (Component c in root.gameObject.Components.ToArray())
                if (c is T t && !c.IsDestroyed) yield return t;
            foreach (Transform child in root.Children.ToArray())
                foreach (T t in InChildren<T>(child, includeInactive))
                    yield return t;
        }
    }

    /// <summary>A component that can be switched on and off.</summary>
    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.ActiveInHierarchy && mb.Awoken)
                {
                    if (value) EngineLoop.Call(mb, "OnEnable", null);
                    else EngineLoop.Call(mb, "OnDisable", null);
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && !IsDestroyed && gameObject != null && gameObject.ActiveInHierarchy;
    }

    /// <summary>A game script: its messages (Awake, Start, Update, ...) are found by name.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;
        internal bool Started;

        internal override void ResetForCopy(GameObject owner)
        {
            base.ResetForCopy(owner);
            Awoken = false;
            Started = false;
        }

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);

        internal void Wake()
        {
            if (!Awoken)
            {
                Awoken = true;
                EngineLoop.Call(this, "Awake", null);
            }
            if (enabled && !IsDestroyed && gameObject.ActiveInHierarchy) EngineLoop.Call(this, "OnEnable", null);
        }

        internal void Sleep()
        {
            if (Awoken && enabled) EngineLoop.Call(this, "OnDisable", null);
            EngineLoop.StopCoroutines(this);
        }
    }

    /// <summary>Position, rotation and scale, in a parent-child hierarchy.</summary>
    public class Transform : Component, System.Collections.IEnumerable
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition = Vector3.zero;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        internal IReadOnlyList<Transform> Children => _children;

        internal Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = value;
        }

        public Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        public Vector3 forward => rotation * Vector3.forward;

        internal Vector3 right => rotation * Vector3.right;

        internal Vector3 up => rotation * Vector3.up;

        /// <summary>The scale in the world, ignoring any skew from rotated parents.</summary>
        internal Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        /// <summary>The world position, rotation and scale in one walk up the parents.</summary>
        internal void WorldPose(out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            if (_parent is null)
            {
                position = _localPosition;
                rotation = _localRotation;
                scale = _localScale;
                return;
            }
            _parent.WorldPose(out Vector3 p, out Quaternion q, out Vector3 s);
            position = p + q * Vector3.Scale(s, _localPosition);
            rotation = q * _localRotation;
            scale = Vector3.Scale(s, _localScale);
        }

        internal Vector3 TransformPoint(Vector3 local)
        {
            Vector3 inParent = _localPosition + _localRotation * Vector3.Scale(_localScale, local);
            return _parent is null ? inParent : _parent.TransformPoint(inParent);
        }

        internal Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 inParent = _parent is null ? world : _parent.InverseTransformPoint(world);
            Vector3 unrotated = Quaternion.Inverse(_localRotation) * (inParent - _localPosition);
            return new Vector3(Divide(unrotated.x, _localScale.x), Divide(unrotated.y, _localScale.y), Divide(unrotated.z, _localScale.z));
        }

        internal Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        private static float Divide(float a, float b) => b == 0f ? 0f : a / b;

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public System.Collections.IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (ReferenceEquals(t, other)) return true;
            return false;
        }

        /// <summary>A child by name, or by a path of names joined with '/'.</summary>
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at._children.FirstOrDefault(c => !c.IsDestroyed && c.gameObject.name == part);
                if (at == null) return null;
            }
            return at;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (ReferenceEquals(newParent, _parent)) return;
            bool wasActive = gameObject.ActiveInHierarchy;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            _parent?._children.Remove(this);
            _parent = newParent;
            _parent?._children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = _parent is null ? Vector3.one : _parent.lossyScale;
                _localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
            bool nowActive = gameObject.ActiveInHierarchy;
            if (!wasActive && nowActive) gameObject.Activate();
            else if (wasActive && !nowActive) gameObject.Deactivate();
        }

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            Quaternion turn = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) _localRotation = _localRotation * turn;
            else rotation = turn * rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(xAngle, yAngle, zAngle, Space.Self);

        internal void CopyLocal(Transform source, Transform parent)
        {
            _parent = parent;
            parent?._children.Add(this);
            _localPosition = source._localPosition;
            _localRotation = source._localRotation;
            _localScale = source._localScale;
        }

        internal void Unlink()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }
    }

    /// <summary>Adds the named components before this one.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] Types;

        /// <summary>
        /// Unity also accepts three required types; only one or two can be named here.
        /// </summary>
        public RequireComponent(Type requiredComponent)
        {
            Types = new[] { requiredComponent };
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2)
        {
            Types = new[] { requiredComponent, requiredComponent2 };
        }
    }

    /// <summary>Orders a script's Update among the others (lower first).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        internal readonly int Order;

        public DefaultExecutionOrder(int order)
        {
            Order = order;
        }
    }

    /// <summary>Inspector caption; nothing to show here.</summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    /// <summary>Inspector hint; nothing to show here.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    /// <summary>Inspector slider range; nothing to show here.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    /// <summary>
    /// Only two of Unity's load types exist here; AfterAssembliesLoaded, BeforeSplashScreen and
    /// SubsystemRegistration are absent.
    /// </summary>
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    /// <summary>A static method the engine runs at start.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        internal readonly RuntimeInitializeLoadType LoadType;

        /// <summary>
        /// Unity also has a parameterless constructor meaning AfterSceneLoad, but here the load
        /// type must always be given.
        /// </summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
            LoadType = loadType;
        }
    }
}
