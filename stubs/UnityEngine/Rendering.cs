// Stand-in for UnityEngine's rendering and audio types: Mesh, MeshFilter, Renderer, Material,
// Shader, textures, Sprite, Camera, Light, AudioSource and AudioClip, plus NavMeshObstacle. They
// hold the data they are given and draw or play nothing: no renderer is written, so a camera's
// Render leaves its target blank.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum AudioRolloffMode { Logarithmic, Linear }

    public struct CombineInstance
    {
        public Mesh mesh;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        private static readonly Dictionary<PrimitiveType, Mesh> Primitives = new Dictionary<PrimitiveType, Mesh>();
        private readonly List<int[]> _triangles = new List<int[]>();
        public bool isReadable => true;
        public Rendering.IndexFormat indexFormat;
        public Il2CppStructArray<Vector3> vertices = new Il2CppStructArray<Vector3>(0);
        public Il2CppStructArray<Vector3> normals = new Il2CppStructArray<Vector3>(0);
        public Il2CppStructArray<Vector2> uv = new Il2CppStructArray<Vector2>(0);
        public Bounds bounds;
        public int subMeshCount { get => _triangles.Count; set { while (_triangles.Count < value) _triangles.Add(new int[0]); } }

        /// <summary>The shared mesh of a primitive: for a cube, its eight corners.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (Primitives.TryGetValue(type, out var m) && m != null) return m;
            m = new Mesh { name = type.ToString() };
            // Only the cube gets vertices here, and no primitive gets triangles, normals or uv, so
            // every other shape has an empty mesh with zero-size bounds. Unity's primitives are
            // full meshes, and its cube has 24 vertices.
            if (type == PrimitiveType.Cube)
                m.vertices = new Il2CppStructArray<Vector3>(Enumerable.Range(0, 8)
                    .Select(i => new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f)).ToArray());
            m.RecalculateBounds();
            return Primitives[type] = m;
        }

        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh) { subMeshCount = submesh + 1; _triangles[submesh] = triangles.ToArray(); }

        /// <summary>Appends every mesh's vertices, moved by its matrix when useMatrices is set.</summary>
        public void CombineMeshes(Il2CppStructArray<CombineInstance> combine, bool mergeSubMeshes, bool useMatrices)
        {
            // Only vertices are merged here. The inputs' triangles, normals, uv and submeshes are
            // dropped and mergeSubMeshes is ignored, whereas Unity's CombineMeshes joins the
            // triangles as well.
            var verts = new List<Vector3>();
            foreach (var ci in combine)
                if (ci.mesh != null) verts.AddRange(ci.mesh.vertices.Select(v => useMatrices ? ci.transform.MultiplyPoint3x4(v) : v));
            vertices = new Il2CppStructArray<Vector3>(verts.ToArray());
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        public bool enabled = true;
        public Material sharedMaterial { get => _materials.FirstOrDefault(); set => _materials = new[] { value }; }
        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => new Il2CppReferenceArray<Material>(_materials);
            set => _materials = value.ToArray();
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Because Find stores a new shader for any name it has not seen, it never gives null here.
        /// Unity's Shader.Find returns null for a shader it cannot find.
        /// </summary>
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        /// <summary>Every name is found; the same name gives the same shader.</summary>
        public static Shader Find(string name) =>
            Known.TryGetValue(name, out var s) && s != null ? s : Known[name] = new Shader { name = name };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;

        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// HasProperty answers true for every name here, whereas Unity answers false for a property
        /// the material's shader lacks.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void SetColor(string name, Color value) => _values[name] = value;
        public Color GetColor(string name) => _values.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        {
            this.width = width; this.height = height;
            _pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4);
                for (int i = 0; i < 16; i++) _white._pixels[i] = Color.white;
                return _white;
            }
        }

        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>Copies from the active render texture, which the stand-in never draws into.</summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void Apply() { }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public sealed class Camera : Behaviour
    {
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public bool orthographic;
        public float orthographicSize = 5f;
        public RenderTexture targetTexture;

        /// <summary>The first enabled camera on an active object.</summary>
        public static Camera main => Live.OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy);
        public void Render() { }
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f, intensity = 1f;
        public Color color = Color.white;
        public LightShadows shadows;
    }

    public sealed class AudioClip : Object
    {
        public float[] samples { get; private set; }
        public int frequency { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = new float[lengthSamples * channels], frequency = frequency };
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            for (int i = 0; i < data.Length && offsetSamples + i < samples.Length; i++) samples[offsetSamples + i] = data[i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, playOnAwake = true;
        public float spatialBlend, minDistance = 1f, maxDistance = 500f, volume = 1f, pitch = 1f;
        public AudioRolloffMode rolloffMode;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Nothing plays the clip, so isPlaying stays true until Stop is called. In Unity it turns
        /// false once a non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip c) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.AI
{
    public enum NavMeshObstacleShape { Capsule, Box }

    public sealed class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape;
        public Vector3 center, size = Vector3.one;
        public bool carving;
    }
}
