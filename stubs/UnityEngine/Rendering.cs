// Stand-in for the Unity engine (rendering: cameras, lights, materials, meshes, textures, GUI, particles, URP): plain state only, draws nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4 }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float farClipPlane { get; set; } = 1000f;
        public bool allowMSAA { get; set; } = true;
        public CameraType cameraType { get; set; } = CameraType.Game;

        // Takes the other camera's settings, its place and its layer.
        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            fieldOfView = other.fieldOfView;
            farClipPlane = other.farClipPlane;
            allowMSAA = other.allowMSAA;
            cameraType = other.cameraType;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
            gameObject.layer = other.gameObject.layer;
        }
    }

    public enum LightType { Spot, Directional, Point }

    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; }
        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        private Shader() { }

        // Every name is found; the same name gives the same shader.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Unity returns null for a name with no shader behind it, whereas here an unknown name
            // creates and caches a new shader under that name.
            if (!found.TryGetValue(name, out Shader shader) || shader == null)
                found[name] = shader = new Shader { name = name };
            return shader;
        }

        internal static void ResetState() => found.Clear();
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        /// <summary>
        /// The shader argument is dropped, whereas a Unity material keeps it as its shader.
        /// </summary>
        public Material(Shader shader) { }

        public Color color
        {
            get => colors.TryGetValue("_BaseColor", out Color value) ? value : GetColor("_Color");
            set { SetColor("_Color", value); SetColor("_BaseColor", value); }
        }

        public Color GetColor(string name) => colors.TryGetValue(name, out Color value) ? value : default;
        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color value) ? value : default;
        public void Clear() => colors.Clear();

        internal void CopyTo(MaterialPropertyBlock target)
        {
            target.colors.Clear();
            foreach (KeyValuePair<string, Color> pair in colors) target.colors[pair.Key] = pair.Value;
        }
    }

    public class Renderer : Component
    {
        private const int WholeRenderer = -1;
        private Material[] slots = Array.Empty<Material>();
        private readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => slots.Length > 0 ? slots[0] : null;
            set
            {
                if (slots.Length == 0) slots = new Material[1];
                slots[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])slots.Clone();
            set => slots = value != null ? (Material[])value.Clone() : Array.Empty<Material>();
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, WholeRenderer);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (blocks.TryGetValue(materialIndex, out MaterialPropertyBlock stored)) stored.CopyTo(properties);
            else properties.Clear();
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, WholeRenderer);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock();
            properties.CopyTo(copy);
            blocks[materialIndex] = copy;
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] positions = Array.Empty<Vector3>();
        private Vector3[] directions = Array.Empty<Vector3>();
        private int[] indices = Array.Empty<int>();
        private readonly Vector2[][] uvChannels = new Vector2[8][];

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }

        // The arrays are copied on get and set, as in Unity.
        public Vector3[] vertices
        {
            get => (Vector3[])positions.Clone();
            set { positions = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>(); RecalculateBounds(); }
        }

        public int[] triangles
        {
            get => (int[])indices.Clone();
            set { indices = value != null ? (int[])value.Clone() : Array.Empty<int>(); RecalculateBounds(); }
        }

        public Vector3[] normals
        {
            get => (Vector3[])directions.Clone();
            set => directions = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>();
        }

        public Vector2[] uv
        {
            get => uvChannels[0] != null ? (Vector2[])uvChannels[0].Clone() : Array.Empty<Vector2>();
            set => uvChannels[0] = value != null ? (Vector2[])value.Clone() : null;
        }

        // Uncopied views for the engine's own readers (physics).
        internal Vector3[] RawVertices => positions;
        internal int[] RawTriangles => indices;

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();

        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            if (submesh != 0) throw new ArgumentOutOfRangeException(nameof(submesh), "The mesh has one submesh.");
            triangles = inTriangles.ToArray();
        }

        public void SetUVs(int channel, List<Vector2> inUVs)
        {
            if (channel < 0 || channel >= uvChannels.Length) throw new ArgumentOutOfRangeException(nameof(channel));
            uvChannels[channel] = inUVs.ToArray();
        }

        // Each vertex gets the average of the normals of the faces that use it (clockwise faces are front).
        public void RecalculateNormals()
        {
            var sums = new Vector3[positions.Length];
            for (int t = 0; t + 2 < indices.Length; t += 3)
            {
                Vector3 a = positions[indices[t]], b = positions[indices[t + 1]], c = positions[indices[t + 2]];
                Vector3 u = b - a, v = c - a;
                Vector3 face = new Vector3(u.y * v.z - u.z * v.y, u.z * v.x - u.x * v.z, u.x * v.y - u.y * v.x).normalized;
                sums[indices[t]] += face;
                sums[indices[t + 1]] += face;
                sums[indices[t + 2]] += face;
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            directions = sums;
        }

        public void RecalculateBounds()
        {
            if (positions.Length == 0) { bounds = default; return; }
            Vector3 min = positions[0], max = positions[0];
            foreach (Vector3 p in positions)
            {
                min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;

        /// <summary>
        /// Width and height are ignored, whereas Unity makes a texture of that size.
        /// </summary>
        public Texture2D(int width, int height) { }

        public static Texture2D whiteTexture => white != null ? white : white = new Texture2D(4, 4) { name = "UnityWhite" };

        internal static void ResetState() => white = null;
    }

    public enum RenderTextureFormat { ARGB32 }

    public sealed class RenderTexture : Texture
    {
        /// <summary>
        /// All arguments are ignored, whereas a Unity render texture takes its size, depth and
        /// format from them.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { }

        public void Release() { }   // nothing is held on a GPU here
    }

    public static class RenderSettings
    {
        private static readonly Color DefaultAmbient = new Color(0.212f, 0.227f, 0.259f, 1f);

        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = DefaultAmbient;
        public static Material skybox { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;

        // Called by the engine reset: every static rendering state back to its start.
        internal static void ResetState()
        {
            ambientMode = AmbientMode.Skybox;
            ambientLight = DefaultAmbient;
            skybox = null;
            reflectionIntensity = 1f;
            GraphicsSettings.defaultRenderPipeline = null;
            RenderPipelineManager.ResetState();
            GUI.ResetState();
            Gizmos.color = new Color(1f, 1f, 1f, 1f);
            Shader.ResetState();
            Texture2D.ResetState();
        }
    }

    public static class GUI
    {
        // Stand-in addition (Unity has none): one DrawTexture call of this frame.
        public struct DrawCall
        {
            public Rect position;
            public Texture texture;
            public Color color;
            public int depth;
        }

        private static readonly List<DrawCall> calls = new List<DrawCall>();

        public static int depth { get; set; }
        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        // Stand-in addition: what this frame's OnGUI calls drew.
        public static IReadOnlyList<DrawCall> drawCalls => calls;

        /// <summary>
        /// Records the call with the current color and depth. Nothing is drawn, unlike in Unity.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) =>
            calls.Add(new DrawCall { position = position, texture = image, color = color, depth = depth });

        internal static void BeginFrame() => calls.Clear();

        internal static void ResetState()
        {
            depth = 0;
            color = new Color(1f, 1f, 1f, 1f);
            calls.Clear();
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        /// <summary>
        /// Both draw nothing, whereas Unity draws these in the Scene view when gizmos are shown.
        /// </summary>
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    public enum ParticleSystemSimulationSpace { Local, World }

    public enum ParticleSystemRenderMode { Billboard, Mesh }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public Mesh mesh { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private bool playOnAwake = true, looping = true, emissionEnabled = true, shapeEnabled = true;
        private ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        private int maxParticles = 1000;
        private float gravityModifier, startLifetime = 5f;
        private readonly List<float> deaths = new List<float>();   // the scaled time at which each particle dies

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public bool isPlaying { get; private set; }

        public int particleCount
        {
            get { Expire(); return deaths.Count; }
        }

        /// <summary>
        /// Only sets the flag. Unlike in Unity, a playing system here emits nothing over time, so
        /// particleCount changes only through Emit, Clear and expiry.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Clear() => deaths.Clear();
        /// <summary>
        /// Position, velocity and size in the params are ignored, whereas Unity gives each emitted
        /// particle these values. Here each particle is only a death time.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Add(count, emitParams.hasLifetime ? emitParams.startLifetime : startLifetime);

        private void Add(int count, float lifetime)
        {
            Expire();
            float death = Time.time + lifetime;
            for (int i = 0; i < count && deaths.Count < maxParticles; i++) deaths.Add(death);
        }

        private void Expire()
        {
            float now = Time.time;
            deaths.RemoveAll(death => death <= now);
        }

        // The modules are views: their setters write through to the system.
        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }

            public bool playOnAwake { get => system.playOnAwake; set => system.playOnAwake = value; }
            public bool loop { get => system.looping; set => system.looping = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => system.simulationSpace; set => system.simulationSpace = value; }
            public int maxParticles { get => system.maxParticles; set => system.maxParticles = value; }
            public float gravityModifier { get => system.gravityModifier; set => system.gravityModifier = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }

            public bool enabled { get => system.emissionEnabled; set => system.emissionEnabled = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem system;
            internal ShapeModule(ParticleSystem system) { this.system = system; }

            public bool enabled { get => system.shapeEnabled; set => system.shapeEnabled = value; }
        }

        public struct EmitParams
        {
            private float lifetime;
            internal bool hasLifetime;

            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get => lifetime; set { lifetime = value; hasLifetime = true; } }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox, Flat }

    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum LightShadowResolution { FromQualitySettings = -1, Low, Medium, High, VeryHigh }

    public enum IndexFormat { UInt16, UInt32 }

    public struct ScriptableRenderContext { }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        /// <summary>
        /// Returns the default asset only, whereas in Unity the current pipeline is the quality
        /// level's asset when one is set.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        // Called by the frame loop after LateUpdate: each enabled camera on an active object "renders".
        internal static void RenderCameras()
        {
            var cameras = new List<Camera>();
            foreach (Camera camera in EngineLoop.Live<Camera>())
                if (camera.enabled && camera.gameObject.activeInHierarchy) cameras.Add(camera);
            foreach (Camera camera in cameras)
            {
                if (camera == null) continue;
                // Both events are raised with an empty context even when no pipeline asset is set,
                // and cameras go in the engine's listing order. Unity raises them only under a
                // scriptable pipeline and orders cameras by depth.
                beginCameraRendering?.Invoke(default, camera);
                endCameraRendering?.Invoke(default, camera);
            }
        }

        internal static void ResetState()
        {
            beginCameraRendering = null;
            endCameraRendering = null;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum UpscalingFilterSelection { Auto, Linear, Point }

    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing }

    public enum CameraRenderType { Base, Overlay }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public UpscalingFilterSelection upscalingFilter { get; set; } = UpscalingFilterSelection.Auto;
    }

    [RequireComponent(typeof(Camera))]
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;
        public CameraRenderType renderType { get; set; } = CameraRenderType.Base;
    }

    public static class CameraExtensions
    {
        // Gets the camera's URP data, adding it when missing.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.TryGetComponent(out UniversalAdditionalCameraData data) ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }

    public class DecalProjector : Behaviour
    {
        public Material material { get; set; }
        public float drawDistance { get; set; } = 1000f;
        public Vector3 pivot { get; set; } = new Vector3(0f, 0f, 0.5f);
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
    }
}
