// Stand-in for Unity's rendering, particle and audio types: they keep their values and draw or play nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine.Rendering {
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Scripting {
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class PreserveAttribute : Attribute { }
}

namespace UnityEngine {
    public sealed class Mesh : Object {
        Vector3[] points = Array.Empty<Vector3>();
        internal Bounds box;
        public Vector3[] vertices { get => (Vector3[])points.Clone(); set => points = (Vector3[])value.Clone(); }
        public Vector2[] uv { get; set; }
        public int subMeshCount { get; set; } = 1;
        public int[] triangles {
            get => indices.Values.SelectMany(list => list).ToArray();
            set { indices.Clear(); indices[0] = value.ToList(); RecalculateBounds(); }
        }
        readonly SortedDictionary<int, List<int>> indices = new SortedDictionary<int, List<int>>();

        public void RecalculateBounds() {
            box = points.Length == 0 ? new Bounds(Vector3.zero, Vector3.zero) : new Bounds(points[0], Vector3.zero);
            foreach (var p in points) box.Encapsulate(new Bounds(p, Vector3.zero));
        }

        /// <summary>
        /// Empty here, so normals are never computed; Unity rebuilds them from the vertices and
        /// triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void SetVertices(List<Vector3> inVertices) => points = inVertices.ToArray();
        public void SetUVs(int channel, List<Vector2> inUVs) => uv = inUVs.ToArray();
        public void SetTriangles(List<int> triangles, int submesh) { indices[submesh] = triangles.ToList(); RecalculateBounds(); }

        /// <summary>Unity's unit primitives: a 1x1x1 cube, a sphere of diameter 1 and a 1x2x1 cylinder.</summary>
        internal static Mesh Primitive(string kind) {
            // The mesh gets only a name and bounds, with no vertices or triangles, unlike Unity's
            // primitive meshes. With no points, a later RecalculateBounds call shrinks the box to
            // zero size at the origin.
            var size = kind == "Cylinder" ? new Vector3(1, 2, 1) : Vector3.one;
            return new Mesh { name = kind, box = new Bounds(Vector3.zero, size) };
        }
    }

    public class Shader : Object { }

    public class Material : Object {
        internal readonly Shader shader;
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
    }

    public sealed class MaterialPropertyBlock {
        internal readonly Dictionary<string, float> values = new Dictionary<string, float>();
        public void SetFloat(string name, float value) => values[name] = value;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }

    public class Texture : Object {
        internal int width, height;
        internal Color32[] pixels;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture {
        /// <summary>
        /// The format and mip chain arguments are ignored and pixels are always kept as one Color32
        /// each, while Unity honours both.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// Empty here: writes already land in the array that reads and EncodeToPNG use, whereas
        /// Unity needs Apply to upload changes to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>Copies from RenderTexture.active, bottom-left origin.</summary>
        public void ReadPixels(Rect source, int destX, int destY) {
            // With no active RenderTexture nothing is copied, where Unity reads from the screen
            // instead.
            var from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++) {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (from != null && sx < from.width && sy < from.height && dx < width && dy < height)
                        pixels[dy * width + dx] = from.pixels[sy * from.width + sx];
                }
        }
    }

    public static class ImageConversion {
        static uint Crc(byte[] data) {
            uint crc = 0xffffffff;
            foreach (var b in data) {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xedb88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }

        public static byte[] EncodeToPNG(this Texture2D tex) {
            var raw = new MemoryStream();
            for (int y = tex.height - 1; y >= 0; y--) {
                raw.WriteByte(0);
                for (int x = 0; x < tex.width; x++) { var p = tex.pixels[y * tex.width + x]; raw.Write(new[] { p.r, p.g, p.b, p.a }); }
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Fastest, true)) raw.WriteTo(z);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            void Chunk(string type, byte[] body) {
                var tagged = System.Text.Encoding.ASCII.GetBytes(type).Concat(body).ToArray();
                png.Write(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(body.Length)));
                png.Write(tagged);
                png.Write(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(Crc(tagged))));
            }
            var header = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, tex.width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), tex.height);
            header[8] = 8; header[9] = 6;
            Chunk("IHDR", header);
            Chunk("IDAT", packed.ToArray());
            Chunk("IEND", Array.Empty<byte>());
            return png.ToArray();
        }
    }

    public class RenderTexture : Texture {
        public static RenderTexture active { get; set; }
        /// <summary>
        /// depthBuffer and format are ignored and each call makes a fresh texture, unlike Unity,
        /// which can hand back a pooled one. ReleaseTemporary likewise does nothing here.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture { width = width, height = height, pixels = new Color32[width * height] };
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public sealed class MeshFilter : Component {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component { }

    public class Renderer : Component {
        Material[] materials = Array.Empty<Material>();
        internal readonly Dictionary<string, float> block = new Dictionary<string, float>();
        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool enabled { get; set; } = true;
        public void SetPropertyBlock(MaterialPropertyBlock properties) {
            block.Clear();
            foreach (var pair in properties.values) block[pair.Key] = pair.Value;
        }

        /// <summary>The mesh's bounds through the transform, in world space.</summary>
        public Bounds bounds {
            get {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                // Renderers other than MeshRenderer, and mesh renderers without a mesh, get a
                // zero-size box at the transform's position, whereas Unity's bounds cover what the
                // renderer draws.
                if (!(this is MeshRenderer) || mesh == null) return new Bounds(transform.position, Vector3.zero);
                var world = new Bounds(transform.TransformPoint(mesh.box.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(new Bounds(transform.TransformPoint(new Vector3(
                        (i & 1) == 0 ? mesh.box.min.x : mesh.box.max.x,
                        (i & 2) == 0 ? mesh.box.min.y : mesh.box.max.y,
                        (i & 4) == 0 ? mesh.box.min.z : mesh.box.max.z)), Vector3.zero));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer {
        Vector3[] points = Array.Empty<Vector3>();
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; }
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public float widthMultiplier { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public sealed class TrailRenderer : Renderer {
        public float time { get; set; }
        public float minVertexDistance { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public bool emitting { get; set; }
        public void Clear() { }
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemCullingMode { Automatic, AlwaysSimulate }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    public sealed class ParticleSystemRenderer : Renderer {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float maxParticleSize { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; }
    }

    public class AnimationCurve {
        internal float[] keys;
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve { keys = new[] { timeStart, valueStart, timeEnd, valueEnd } };
    }

    public struct GradientColorKey {
        /// <summary>
        /// Both key constructors drop their arguments, so keys here hold no colour, alpha or time,
        /// unlike Unity's, which store them.
        /// </summary>
        public GradientColorKey(Color col, float time) { }
    }

    public struct GradientAlphaKey {
        public GradientAlphaKey(float alpha, float time) { }
    }

    public class Gradient {
        internal GradientColorKey[] colors;
        internal GradientAlphaKey[] alphas;
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { colors = colorKeys; alphas = alphaKeys; }
    }

    /// <summary>Keeps emitted particles until their lifetime runs out; nothing is drawn.</summary>
    public sealed class ParticleSystem : Component {
        readonly List<(float born, EmitParams mark)> particles = new List<(float, EmitParams)>();
        bool loop, playOnAwake, playing, emitting, shaping, sizing, colouring;
        ParticleSystemSimulationSpace space;
        ParticleSystemCullingMode culling;
        ParticleSystemScalingMode scaling;
        MinMaxCurve lifetime, speed, gravity, size;
        MinMaxGradient tint;
        int limit = 1000;

        public MainModule main => new MainModule { system = this };
        public EmissionModule emission => new EmissionModule { system = this };
        public ShapeModule shape => new ShapeModule { system = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { system = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { system = this };

        /// <summary>
        /// withChildren is ignored, so child systems keep running, unlike Unity, which stops them
        /// too.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { playing = false; Clear(); }
        public void Play() => playing = true;
        public void Clear() => particles.Clear();

        public void Emit(EmitParams emitParams, int count) {
            float now = Engine.Now;
            // Expired particles are removed only when Emit is next called, whereas Unity ages and
            // removes them every frame.
            particles.RemoveAll(p => now - p.born > p.mark.startLifetime);
            for (int i = 0; i < count && particles.Count < limit; i++) particles.Add((now, emitParams));
        }

        public struct MainModule {
            internal ParticleSystem system;
            public bool loop { set => system.loop = value; }
            public bool playOnAwake { set => system.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { set => system.space = value; }
            public ParticleSystemCullingMode cullingMode { set => system.culling = value; }
            public MinMaxCurve startLifetime { set => system.lifetime = value; }
            public MinMaxCurve startSpeed { set => system.speed = value; }
            public int maxParticles { set => system.limit = value; }
            public MinMaxCurve gravityModifier { set => system.gravity = value; }
            public ParticleSystemScalingMode scalingMode { set => system.scaling = value; }
        }

        public struct EmissionModule {
            internal ParticleSystem system;
            public bool enabled { set => system.emitting = value; }
        }

        public struct ShapeModule {
            internal ParticleSystem system;
            public bool enabled { set => system.shaping = value; }
        }

        public struct SizeOverLifetimeModule {
            internal ParticleSystem system;
            public bool enabled { set => system.sizing = value; }
            public MinMaxCurve size { set => system.size = value; }
        }

        public struct ColorOverLifetimeModule {
            internal ParticleSystem system;
            public bool enabled { set => system.colouring = value; }
            public MinMaxGradient color { set => system.tint = value; }
        }

        public struct MinMaxCurve {
            internal float multiplier;
            internal AnimationCurve curve;
            public MinMaxCurve(float multiplier, AnimationCurve curve) { this.multiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, null);
        }

        public struct MinMaxGradient {
            internal Gradient gradient;
            public MinMaxGradient(Gradient gradient) { this.gradient = gradient; }
        }

        public struct EmitParams {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
        }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    /// <summary>Orthographic projection onto the 1280x720 screen, y up from the bottom.</summary>
    public sealed class Camera : Behaviour {
        public bool orthographic { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000;
        public float orthographicSize { get; set; } = 5;
        public RenderTexture targetTexture { get; set; }
        public float aspect => targetTexture != null ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height;
        float Width => targetTexture != null ? targetTexture.width : Screen.width;
        float Height => targetTexture != null ? targetTexture.height : Screen.height;
        /// <summary>
        /// Empty: nothing is drawn and targetTexture keeps its pixels, unlike Unity, which renders
        /// the scene into it.
        /// </summary>
        public void Render() { }

        /// <summary>
        /// Always projects orthographically, even when orthographic is false, where Unity uses a
        /// perspective projection; ScreenPointToRay below does the same.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position) {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3((local.x / (orthographicSize * aspect) + 1) / 2 * Width, (local.y / orthographicSize + 1) / 2 * Height, local.z);
        }

        public Ray ScreenPointToRay(Vector3 pos) {
            var offset = new Vector3((pos.x / Width * 2 - 1) * orthographicSize * aspect, (pos.y / Height * 2 - 1) * orthographicSize, nearClipPlane);
            return new Ray { origin = transform.position + transform.rotation * offset, direction = transform.forward };
        }
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioClip : Object {
        internal float[] samples;
        internal int channels, frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = new float[lengthSamples * channels], channels = channels, frequency = frequency };
        public bool SetData(float[] data, int offsetSamples) {
            Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples));
            return true;
        }
    }

    /// <summary>A voice keeps its settings; Play restarts it with the current clip and plays nothing.</summary>
    public sealed class AudioSource : Behaviour {
        internal float started = -1;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public float pitch { get; set; } = 1;
        public AudioClip clip { get; set; }
        public void Play() => started = Engine.Now;
    }

    public class TextAsset : Object {
        internal string content;
        public string text => content;
    }

    public sealed class Font : Object {
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font { name = fontnames.FirstOrDefault() ?? "" };
    }
}
