// Stand-in for Unity's static services: resources, JSON, preferences, application, time, input and logging.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using UnityEngine.UIElements;

namespace UnityEngine {
    /// <summary>Loads from Application.dataPath/Resources by path without extension; T picks the extension.</summary>
    public static class Resources {
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object {
            string[] kinds = typeof(T) == typeof(TextAsset) ? new[] { ".json", ".txt" }
                : typeof(T) == typeof(StyleSheet) ? new[] { ".uss" }
                : typeof(T) == typeof(ThemeStyleSheet) ? new[] { ".tss" }
                : typeof(T) == typeof(Shader) ? new[] { ".shader" }
                : typeof(T) == typeof(Texture2D) ? new[] { ".png" }
                : typeof(T) == typeof(GameObject) ? new[] { ".prefab" }
                : Array.Empty<string>();
            foreach (var kind in kinds) {
                string file = Path.Combine(Application.dataPath, "Resources", path + kind);
                if (!File.Exists(file)) continue;
                if (!loaded.TryGetValue(file, out var asset) || !asset) loaded[file] = asset = Read(typeof(T), file);
                asset.name = Path.GetFileName(path);
                return (T)asset;
            }
            return null;
        }

        static Object Read(Type type, string file) {
            if (type == typeof(TextAsset)) return new TextAsset { content = File.ReadAllText(file) };
            // StyleSheet, ThemeStyleSheet and Shader come back empty without reading the file,
            // where Unity's assets hold their imported contents.
            if (type == typeof(StyleSheet)) return new StyleSheet();
            if (type == typeof(ThemeStyleSheet)) return new ThemeStyleSheet();
            if (type == typeof(Shader)) return new Shader();
            if (type == typeof(Texture2D)) {
                var head = File.ReadAllBytes(file);
                // Only width and height are read from the PNG header and the pixels are left
                // blank, whereas Unity decodes the whole image.
                return new Texture2D(System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(16)),
                    System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20)), TextureFormat.RGBA32, false);
            }
            using var json = JsonDocument.Parse(File.ReadAllText(file));
            var root = Prefab(json.RootElement, null);
            var fields = new List<(GameObject, JsonElement)>();
            Components(root, json.RootElement, fields);
            foreach (var (owner, spec) in fields) {
                var kind = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetTypes().FirstOrDefault(t => t.Name == spec.GetProperty("type").GetString())).First(t => t != null);
                var added = owner.AddComponent(kind);
                foreach (var property in spec.EnumerateObject()) {
                    var field = kind.GetField(property.Name);
                    if (field == null) continue;
                    field.SetValue(added, typeof(Transform).IsAssignableFrom(field.FieldType)
                        ? Find(root.transform, property.Value.GetString())
                        : JsonUtility.Convert(field.FieldType, property.Value, 0));
                }
            }
            foreach (var g in root.GetComponentsInChildren<Transform>(true)) Engine.scene.Remove(g.gameObject);
            return root;
        }

        /// <summary>The stand-in's own prefab file: names, local transforms, a primitive mesh and material names.</summary>
        static GameObject Prefab(JsonElement spec, Transform parent) {
            var node = new GameObject(spec.GetProperty("name").GetString());
            node.transform.Attach(parent);
            Vector3 Vector(string key, Vector3 fallback) =>
                spec.TryGetProperty(key, out var v) ? new Vector3(v[0].GetSingle(), v[1].GetSingle(), v[2].GetSingle()) : fallback;
            node.transform.localPosition = Vector("position", Vector3.zero);
            var turn = Vector("rotation", Vector3.zero);
            node.transform.localRotation = Quaternion.Euler(turn.x, turn.y, turn.z);
            node.transform.localScale = Vector("scale", Vector3.one);
            if (spec.TryGetProperty("mesh", out var mesh)) {
                node.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(mesh.GetString());
                node.AddComponent<MeshRenderer>().sharedMaterials = spec.GetProperty("materials").EnumerateArray()
                    .Select(m => new Material((Shader)null) { name = m.GetString() }).ToArray();
            }
            if (spec.TryGetProperty("children", out var children))
                foreach (var child in children.EnumerateArray()) Prefab(child, node.transform);
            return node;
        }

        static void Components(GameObject node, JsonElement spec, List<(GameObject, JsonElement)> found) {
            if (spec.TryGetProperty("components", out var list)) foreach (var c in list.EnumerateArray()) found.Add((node, c));
            if (spec.TryGetProperty("children", out var children))
                for (int i = 0; i < children.GetArrayLength(); i++) Components(node.transform.children[i].gameObject, children[i], found);
        }

        static Transform Find(Transform root, string path) {
            foreach (var part in path.Split('/')) root = root.children.First(c => c.gameObject.name == part);
            return root;
        }
    }

    /// <summary>As Unity's: public fields, base classes' too, keys matched exactly; missing strings, arrays and classes come back empty.</summary>
    public static class JsonUtility {
        public static T FromJson<T>(string json) {
            if (string.IsNullOrEmpty(json)) return default;
            JsonDocument document;
            try { document = JsonDocument.Parse(json); }
            catch (JsonException error) { throw new ArgumentException("JSON parse error: " + error.Message); }
            using (document) {
                if (document.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                return (T)Convert(typeof(T), document.RootElement, 0);
            }
        }

        /// <summary>
        /// Only public fields are gathered, so private fields marked SerializeField are skipped and
        /// fields marked NonSerialized are still read and written, unlike Unity's JsonUtility.
        /// </summary>
        static IEnumerable<FieldInfo> Fields(Type type) {
            var chain = new Stack<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Push(t);
            return chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly));
        }

        internal static object Convert(Type type, JsonElement value, int depth) {
            var kind = value.ValueKind;
            if (type == typeof(string)) return kind == JsonValueKind.String ? value.GetString() : "";
            if (type == typeof(bool)) return kind == JsonValueKind.True;
            if (type.IsPrimitive) return kind == JsonValueKind.Number ? System.Convert.ChangeType(value.GetDouble(), type) : Activator.CreateInstance(type);
            if (type.IsArray) {
                var element = type.GetElementType();
                var items = kind == JsonValueKind.Array ? value.EnumerateArray().ToArray() : Array.Empty<JsonElement>();
                var array = Array.CreateInstance(element, items.Length);
                for (int i = 0; i < items.Length; i++) array.SetValue(Convert(element, items[i], depth + 1), i);
                return array;
            }
            var result = Activator.CreateInstance(type, true);
            if (depth > 10) return result;
            foreach (var field in Fields(type))
                field.SetValue(result, kind == JsonValueKind.Object && value.TryGetProperty(field.Name, out var item)
                    ? Convert(field.FieldType, item, depth + 1)
                    : Convert(field.FieldType, default, depth + 1));
            return result;
        }

        public static string ToJson(object obj) {
            var buffer = new MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })) Write(writer, obj);
            return Encoding.UTF8.GetString(buffer.ToArray());
        }

        static void Write(Utf8JsonWriter writer, object value) {
            switch (value) {
                case null: writer.WriteStringValue(""); break;
                case string s: writer.WriteStringValue(s); break;
                case bool b: writer.WriteBooleanValue(b); break;
                // Only float and int are written as numbers. A double, for one, falls to the
                // object branch and comes out as {}, where Unity writes a number.
                case float f: writer.WriteNumberValue(f); break;
                case int i: writer.WriteNumberValue(i); break;
                case IList list:
                    writer.WriteStartArray();
                    foreach (var item in list) Write(writer, item);
                    writer.WriteEndArray();
                    break;
                default:
                    writer.WriteStartObject();
                    foreach (var field in Fields(value.GetType())) {
                        writer.WritePropertyName(field.Name);
                        var item = field.GetValue(value);
                        if (item == null && field.FieldType.IsArray) { writer.WriteStartArray(); writer.WriteEndArray(); }
                        else Write(writer, item);
                    }
                    writer.WriteEndObject();
                    break;
            }
        }
    }

    /// <summary>One file, $HOME/.config/ToDoBattle/prefs.json; Save writes it, and so does quitting.</summary>
    public static class PlayerPrefs {
        static Dictionary<string, JsonElement> values;
        static string File => Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", ".config", "ToDoBattle", "prefs.json");

        static Dictionary<string, JsonElement> Values => values ??= System.IO.File.Exists(File)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(System.IO.File.ReadAllText(File))
            : new Dictionary<string, JsonElement>();

        public static string GetString(string key, string defaultValue) =>
            Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue;
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) =>
            Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = JsonSerializer.SerializeToElement(value);
        public static void SetString(string key, string value) => Values[key] = JsonSerializer.SerializeToElement(value);

        public static void Save() {
            if (values == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(values));
        }
    }

    public static class Application {
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static string dataPath => Engine.dataPath;
        public static bool isFocused => Engine.focused;
        /// <summary>The browser's part: prints the address.</summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL " + url);
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) { Engine.quit = true; Engine.exitCode = exitCode; }
    }

    public static class QualitySettings {
        public static int vSyncCount { get; set; }
        public static int antiAliasing { get; set; }
    }

    public static class Screen {
        /// <summary>
        /// Fixed at 1280 by 720, whereas Unity reports the actual window size.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
    }

    public static class Time {
        public static float deltaTime => Engine.delta;
        public static float realtimeSinceStartup => Engine.Now;
        public static float unscaledTime => Engine.frameTime;
    }

    public enum KeyCode { None, Escape, Space, Q, D, RightArrow, A, LeftArrow, S, DownArrow, W, UpArrow, Mouse0, Mouse1 }

    /// <summary>Key state set by the player's devices; down and up hold for the frame of the edge only.</summary>
    public static class Input {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; internal set; }
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => up.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);

        internal static void Hold(KeyCode key) { if (held.Add(key)) down.Add(key); }
        internal static void Release(KeyCode key) { if (held.Remove(key)) up.Add(key); }
        internal static void EndFrame() { down.Clear(); up.Clear(); }
    }

    public static class Debug {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public class GUIUtility {
        static string buffer = "";
        /// <summary>The clipboard's part: keeps the text and prints it.</summary>
        public static string systemCopyBuffer {
            get => buffer;
            set { buffer = value; Console.WriteLine("Clipboard " + value); }
        }
    }
}
