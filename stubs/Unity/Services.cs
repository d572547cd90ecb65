// Stand-in for Unity's engine services (UnityEngine: Time, Input, Application, Debug, PlayerPrefs, Resources,
// JsonUtility, coroutine yield types, attributes, Camera, Animator/Avatar, Renderer, Physics, Gizmos, GUI,
// Screen, assets). Not Unity: only the members the project's files call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityStandIn;

namespace UnityEngine
{
    // ---------- attributes ----------
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type a) { m_Type0 = a; }
        public RequireComponent(Type a, Type b, Type c) { m_Type0 = a; m_Type1 = b; m_Type2 = c; }
    }

    // ---------- coroutines ----------
    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<System.Collections.IEnumerator> stack = new Stack<System.Collections.IEnumerator>();
        internal MonoBehaviour owner;
        internal object waitFor;
        internal float resumeAt;
        internal bool done;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
        public virtual float progress { get; internal set; }
        public event Action<AsyncOperation> completed;
        internal void Complete() { isDone = true; progress = 1f; completed?.Invoke(this); }
    }

    // ---------- time, input, screen ----------
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        internal static void Advance(float dt) { deltaTime = dt; time += dt; frameCount++; }
        internal static void Reset() { time = 0; deltaTime = 0; frameCount = 0; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), held = new HashSet<KeyCode>(), up = new HashSet<KeyCode>(), tapped = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        public static Vector3 mousePosition { get; set; }
        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetMouseButton(int b) => held.Contains(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => down.Contains(KeyCode.Mouse0 + b);
        public static float GetAxis(string name) => axes.TryGetValue(name, out var v) ? v : 0f;

        /// <summary>A key pressed for one frame.</summary>
        public static void Tap(KeyCode k) { down.Add(k); held.Add(k); tapped.Add(k); }
        /// <summary>A key (or mouse button) held down until released.</summary>
        public static void Hold(KeyCode k, bool on) { if (on) { down.Add(k); held.Add(k); } else if (held.Remove(k)) up.Add(k); }
        /// <summary>An axis value (such as "Mouse X") for one frame.</summary>
        public static void SetAxis(string name, float value) => axes[name] = value;
        internal static void EndFrame()
        {
            up.Clear();
            foreach (var k in tapped) { held.Remove(k); up.Add(k); }
            tapped.Clear(); down.Clear(); axes.Clear();
        }
        internal static void Reset() { down.Clear(); held.Clear(); up.Clear(); tapped.Clear(); axes.Clear(); }
    }

    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width is read-only and reports the real screen or window width, but here
        /// it is a settable value that starts at 1920.
        /// </summary>
        public static int width { get; set; } = 1920;
    }

    // ---------- application, logging, prefs ----------
    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian,
        Faroese, Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian, Japanese, Korean,
        Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian,
        Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown
    }

    public static class Application
    {
        /// <summary>The folder under which persistentDataPath and temporaryCachePath lie: the MOXI_DATA setting
        /// (an environment variable), else ~/.moxi.</summary>
        public static string DataRoot;
        /// <summary>
        /// Unity picks this path per platform from the company and product names, but here it lies
        /// under Root, and each read creates the folder if it is missing.
        /// </summary>
        public static string persistentDataPath => Dir(Path.Combine(Root, "persistent"));
        public static string temporaryCachePath => Dir(Path.Combine(Root, "cache"));
        public static string streamingAssetsPath => Project.StreamingAssets;
        public static string version { get; set; } = "1.0.0";
        public static int targetFrameRate { get; set; } = -1;
        public static void Quit() => Engine.Quit();
        static string Root => DataRoot ?? Environment.GetEnvironmentVariable("MOXI_DATA") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".moxi");
        static string Dir(string p) { Directory.CreateDirectory(p); return p; }
        internal static void Reset() { targetFrameRate = -1; }
    }

    public class Debug
    {
        /// <summary>
        /// This is always true here, while Unity gives true only in the Editor and in development
        /// builds.
        /// </summary>
        public static bool isDebugBuild => true;
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception ex) => Engine.LogException(ex);
        /// <summary>
        /// Both DrawLine overloads do nothing here, unlike Unity, which draws the line in the Scene
        /// view.
        /// </summary>
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c) { }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, string> Values
        {
            get
            {
                if (values == null)
                    values = System.IO.File.Exists(File)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(File))
                        : new Dictionary<string, string>();
                return values;
            }
        }
        public static void SetString(string key, string value) => Values[key] = value;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) ? v : defaultValue;
        public static void DeleteKey(string key) => Values.Remove(key);
        /// <summary>
        /// Nothing is written until Save is called, and only if the values were loaded; Unity also
        /// writes PlayerPrefs when the application quits.
        /// </summary>
        public static void Save() { if (values != null) System.IO.File.WriteAllText(File, JsonSerializer.Serialize(values)); }
        internal static void Reset() => values = null;
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }

    // ---------- assets ----------
    public class TextAsset : Object
    {
        public TextAsset() { }
        public string text { get; internal set; }
        public byte[] bytes { get; internal set; }
    }
    public class Texture : Object { public virtual int width { get; set; } public virtual int height { get; set; } }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }
    public class RenderTexture : Texture { }
    public class Sprite : Object
    {
        public Texture2D texture { get; internal set; }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> registered = new Dictionary<string, Object>();
        /// <summary>A prefab or asset that the scene registers under its Resources path.</summary>
        public static void Register(string path, Object asset) => registered[path] = asset;
        internal static void Reset() => registered.Clear();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type type)
        {
            if (registered.TryGetValue(path, out var o) && type.IsInstanceOfType(o)) return o;
            // For Sprite and texture types this returns a new 1×1 placeholder for any path,
            // whereas Unity returns null when no such asset exists under Resources.
            if (type == typeof(Sprite)) return new Sprite { name = Path.GetFileName(path), texture = new Texture2D(1, 1) { name = path } };
            if (type == typeof(Texture2D) || type == typeof(Texture)) return new Texture2D(1, 1) { name = Path.GetFileName(path) };
            if (type == typeof(TextAsset) || type == typeof(Object))
            {
                foreach (var dir in Project.ResourceFolders)
                {
                    var folder = Path.Combine(dir, Path.GetDirectoryName(path) ?? "");
                    if (!Directory.Exists(folder)) continue;
                    var file = Directory.GetFiles(folder, Path.GetFileName(path) + ".*").FirstOrDefault(f => !f.EndsWith(".meta"));
                    if (file != null) return new TextAsset { name = Path.GetFileName(path), text = File.ReadAllText(file), bytes = File.ReadAllBytes(file) };
                }
            }
            return null;
        }
    }

    // ---------- rendering and animation components ----------
    public class Camera : Behaviour
    {
        /// <summary>
        /// This falls back to any camera when none is tagged MainCamera, unlike Unity, which then
        /// returns null.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera")) ?? Object.FindObjectOfType<Camera>();
        public float orthographicSize { get; set; } = 5f;
        public bool orthographic { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;
    }
    public class Renderer : Component
    {
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
    }
    public static class RenderSettings { public static float ambientIntensity { get; set; } = 1f; }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal, UpperChest, LastBone
    }

    public struct HumanBone { public string humanName; public string boneName; }
    public struct HumanDescription { public HumanBone[] human; }
    public class Avatar : Object
    {
        public bool isHuman { get; set; }
        public HumanDescription humanDescription { get; set; }
        /// <summary>A humanoid avatar: each human bone (HumanBodyBones name) mapped to a Transform name.</summary>
        public static Avatar Humanoid(IDictionary<HumanBodyBones, string> map) => new Avatar
        {
            isHuman = true,
            humanDescription = new HumanDescription { human = map.Select(p => new HumanBone { humanName = p.Key.ToString(), boneName = p.Value }).ToArray() }
        };
    }

    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            if (avatar == null || !avatar.isHuman) return null;
            var b = avatar.humanDescription.human?.FirstOrDefault(h => h.humanName.Replace(" ", "") == bone.ToString());
            if (b == null || b.Value.boneName == null) return null;
            return Find(transform, b.Value.boneName);
        }
        static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            foreach (Transform c in t) { var r = Find(c, name); if (r != null) return r; }
            return null;
        }
        public void SetLayerWeight(int layer, float weight) => layerWeights[layer] = weight;
        public float GetLayerWeight(int layer) => layerWeights.TryGetValue(layer, out var w) ? w : layer == 0 ? 1f : 0f;
        /// <summary>
        /// This only records the state name and ignores duration, whereas Unity blends into the
        /// state over that time.
        /// </summary>
        public void CrossFade(string state, float duration) => CurrentState = state;
        public string CurrentState { get; private set; }
    }

    // ---------- physics and debug drawing ----------
    public struct RaycastHit { public Vector3 point; }
    public static class Physics
    {
        /// <summary>
        /// This always reports no hit and a default RaycastHit, whereas Unity casts the ray against
        /// the scene's colliders.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = default;
            return false;
        }
    }
    public static class Gizmos
    {
        public static Color color { get; set; }
        /// <summary>
        /// This draws nothing, while Unity draws the wire sphere in the Scene view.
        /// </summary>
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
    public class GUIStyleState { public Color textColor; }
    public class GUIStyle { public GUIStyleState normal = new GUIStyleState(); }
    public static class GUI
    {
        /// <summary>True in the OnGUI call after a typed `click LABEL`.</summary>
        public static bool Button(Rect position, string text) => TextScreen.GuiClicked(text);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

// namespaces that the parts' using directives name, with one type each (a namespace holds a type to exist)
namespace UnityEngine.Serialization { public class FormerlySerializedAsAttribute : Attribute { } }
namespace UnityEngine.SceneManagement { public static class SceneManager { } }
namespace UnityEngine.EventSystems { public class EventSystem : Behaviour { } }

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute { public MonoPInvokeCallbackAttribute(Type type) { } }
}
