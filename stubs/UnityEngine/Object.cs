// Stand-in for the Unity engine: the object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject). Own code written from what the scripts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the object model in memory: each GameObject joins EngineLoop.Objects when built, its
    /// first component is its Transform (or a RectTransform that replaces it), and a destroyed
    /// object equals null under == and the bool conversion. Lookups scan EngineLoop.Objects and
    /// each component list in insertion order, and lifecycle calls such as Register, Wake,
    /// ActiveChanged and coroutines go through EngineLoop.
    /// </summary>
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        static int nextId;
        internal readonly int id = ++nextId;
        internal bool IsDestroyed;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.IsDestroyed, bNull = b is null || b.IsDestroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => obj is not null && !obj.IsDestroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsDestroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.IsDestroyed) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is not null) EngineLoop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            Transform root = go.transform.root;
            root.gameObject.sceneData = SceneManager.DontDestroyOnLoadScene;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            foreach (T found in Find<T>(findObjectsInactive)) return found;
            return null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        /// <summary>
        /// The sort mode is ignored here. Results follow the order of EngineLoop.Objects and,
        /// within an object, its component list, whereas Unity sorts by instance ID when InstanceID
        /// is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Find<T>(findObjectsInactive).ToArray();

        static IEnumerable<T> Find<T>(FindObjectsInactive inactive) where T : Object
        {
            foreach (GameObject go in EngineLoop.Objects.ToArray())
            {
                if (go.IsDestroyed || inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (go is T self) yield return self;
                foreach (Component component in go.components.ToArray())
                    if (component is T match && !component.IsDestroyed) yield return match;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneData sceneData;
        internal bool activeSelfValue = true;

        /// <summary>
        /// Any integer is kept here, while Unity accepts only layers 0 to 31 and logs an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }
        public Transform transform => (Transform)components[0];
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !IsDestroyed && activeSelfValue
            && (transform.parentTransform == null || transform.parentTransform.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.root.gameObject.sceneData);
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneData = SceneManager.SceneForNewObject();
            Attach(new Transform());
            EngineLoop.Objects.Add(this);
            if (components != null)
                foreach (Type type in components) AddComponent(type);
        }

        internal void Attach(Component component)
        {
            component.gameObjectValue = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (IsDestroyed) throw new InvalidOperationException("Cannot add a component to a destroyed GameObject");
            if (componentType == typeof(Transform)) return transform;
            if (componentType == typeof(RectTransform)) return MakeRectTransform();
            if (Attribute.IsDefined(componentType, typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            {
                Debug.LogWarning("Component " + componentType.Name + " already exists on " + name);
                return null;
            }
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type required in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                    if (required != null && GetComponent(required) == null) AddComponent(required);
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (component is Behaviour behaviour) EngineLoop.Register(behaviour);
            if (activeInHierarchy && component is Behaviour added) EngineLoop.Wake(added);
            return component;
        }

        RectTransform MakeRectTransform()
        {
            if (transform is RectTransform existing) return existing;
            Transform old = transform;
            var rect = new RectTransform();
            rect.gameObjectValue = this;
            rect.CopyFrom(old);
            components[0] = rect;
            old.IsDestroyed = true;
            return rect;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
                if (!component.IsDestroyed && type.IsInstanceOfType(component)) return component;
            return null;
        }

        public T[] GetComponents<T>() => components.Where(c => !c.IsDestroyed).OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (T found in InChildren<T>(transform, includeInactive)) return found;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => InChildren<T>(transform, includeInactive).ToArray();

        static IEnumerable<T> InChildren<T>(Transform node, bool includeInactive)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) yield break;
            foreach (T found in node.gameObject.GetComponents<T>()) yield return found;
            foreach (Transform child in node.children.ToArray())
                foreach (T found in InChildren<T>(child, includeInactive)) yield return found;
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform node = transform; node != null; node = node.parentTransform)
            {
                if (!includeInactive && !node.gameObject.activeInHierarchy) continue;
                T found = node.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public void SetActive(bool value)
        {
            if (IsDestroyed || activeSelfValue == value) return;
            bool wasActive = activeInHierarchy;
            activeSelfValue = value;
            EngineLoop.ActiveChanged(this, wasActive);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Unity can build every PrimitiveType, but this stub throws NotSupportedException for
            // all of them except Cube.
            if (type != PrimitiveType.Cube) throw new NotSupportedException("Only cube primitives are part of the engine stand-in");
            var cube = new GameObject("Cube");
            cube.AddComponent<MeshFilter>().sharedMesh = CubeMesh();
            cube.AddComponent<MeshRenderer>();
            cube.AddComponent<BoxCollider>();
            return cube;
        }

        static Mesh CubeMesh()
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 normal in normals)
            {
                Vector3 side = new Vector3(normal.y, normal.z, normal.x), up = Vector3.Cross(normal, side);
                int first = vertices.Count;
                vertices.Add((normal - side - up) * 0.5f);
                vertices.Add((normal - side + up) * 0.5f);
                vertices.Add((normal + side + up) * 0.5f);
                vertices.Add((normal + side - up) * 0.5f);
                triangles.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
            }
            var mesh = new Mesh { name = "Cube" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform child in transform.children.ToArray())
                foreach (GameObject go in child.gameObject.Tree()) yield return go;
        }

        /// <summary>Sends a physics message to the object's scripts, disabled ones too, as the engine does.</summary>
        internal void SendEngineMessage(string message, object argument)
        {
            if (IsDestroyed || !activeInHierarchy) return;
            foreach (Component component in components.ToArray())
                if (component is MonoBehaviour behaviour && !behaviour.IsDestroyed && behaviour.awoken)
                    EngineLoop.Call(behaviour, message, argument);
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectValue;

        public GameObject gameObject => gameObjectValue;
        public Transform transform => gameObjectValue.transform;
        public override string name { get => gameObjectValue.name; set => gameObjectValue.name = value; }

        public T GetComponent<T>() => gameObjectValue.GetComponent<T>();
        public Component GetComponent(Type type) => gameObjectValue.GetComponent(type);
        public T[] GetComponents<T>() => gameObjectValue.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObjectValue.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObjectValue.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObjectValue.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObjectValue.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        internal bool awoken;
        internal bool started;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (IsDestroyed || !awoken || !gameObject.activeInHierarchy || this is not MonoBehaviour behaviour) return;
                EngineLoop.Call(behaviour, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => !IsDestroyed && awoken && enabledValue && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (IsDestroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineLoop.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.owner == this) routine.Stop();
        }

        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Unity runs Awake and OnEnable on a ScriptableObject made this way. Here the instance is
        /// only constructed, so neither message runs.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }
}
