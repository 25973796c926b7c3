// Stand-in for the Unity engine and UnityEngine.UI: objects, components, transforms, behaviours with
// coroutines and LateUpdate (run by Host.Engine.Frame), textures, sprites and materials. No rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }

    public struct Vector2(float x, float y) { public float x = x, y = y; public override string ToString() => $"({x:0.##}, {y:0.##})"; }
    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
    }
    public struct Quaternion { public float x, y, z, w; public static Quaternion identity => new() { w = 1 }; }
    public struct Color(float r, float g, float b, float a) { public float r = r, g = g, b = b, a = a; public override string ToString() => $"RGBA({r}, {g}, {b}, {a})"; }
    public struct Rect(float x, float y, float width, float height) { public float x = x, y = y, width = width, height = height; }

    public static class Mathf { public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value)); }
    /// <summary>
    /// Uses NextDouble, so 1 is never returned; Unity's Random.value can return both 0 and 1.
    /// </summary>
    public static class Random { static readonly System.Random Source = new(); public static float value => (float)Source.NextDouble(); }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder(int order) : Attribute { public int order { get; } = order; }

    public class Object
    {
        public string name = "";
        public HideFlags hideFlags;
        internal bool destroyed;
        /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object? a, Object? b) => ReferenceEquals(a is { destroyed: false } ? a : null, b is { destroyed: false } ? b : null);
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public static implicit operator bool(Object? o) => o != null;
        /// <summary>
        /// Destroys at once, running OnDisable and OnDestroy immediately; Unity defers
        /// Object.Destroy to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) { go.transform.SetParent(null, false); foreach (var c in go.components.ToArray()) Destroy(c); foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject); }
            else if (obj is Component c) { c.gameObject.components.Remove(c); Host.Engine.Send(c, "OnDisable"); Host.Engine.Send(c, "OnDestroy"); }
            obj.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public Transform transform { get; private set; } = null!;
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }
        /// <summary>Creates the component and runs its Awake at once, as on an active object.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true)!;
            component.gameObject = this;
            components.Add(component);
            if (component is Behaviour behaviour) Host.Engine.Behaviours.Add(behaviour);
            Host.Engine.Send(component, "Awake");
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault()!;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform? parent { get; private set; }
        public Vector3 position, localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;
        /// <summary>
        /// worldPositionStays is ignored and position stays a plain field; Unity recomputes local
        /// or world position on reparenting.
        /// </summary>
        public void SetParent(Transform? parent, bool worldPositionStays) { this.parent?.children.Remove(this); this.parent = parent; parent?.children.Add(this); }
        /// <summary>Finds a descendant by a '/'-separated path of names.</summary>
        public Transform? Find(string path) => path.Split('/').Aggregate((Transform?)this, (t, part) => t?.children.FirstOrDefault(c => c.gameObject.name == part));
    }

    public class RectTransform : Transform { public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition; }

    public class Behaviour : Component
    {
        public bool enabled = true;
        /// <summary>
        /// Checks only this component's own flag, unlike Unity, which also requires the GameObject
        /// to be active in the hierarchy.
        /// </summary>
        public bool isActiveAndEnabled => enabled && !destroyed;
    }

    public class YieldInstruction { }
    public class WaitForSeconds(float seconds) : YieldInstruction { internal float seconds = seconds; }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs to the first yield now; Host.Engine.Frame resumes it.</summary>
        public void StartCoroutine(IEnumerator routine) => Host.Engine.Resume(this, routine);
    }

    public class Texture : Object { public int width, height; public FilterMode filterMode; public TextureWrapMode wrapMode; }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        /// <summary>
        /// The format, mip chain and linear arguments are ignored here, unlike Unity's Texture2D.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) { this.width = width; this.height = height; }
    }
    public static class ImageConversion
    {
        /// <summary>Checks the PNG signature and header and takes the size from it; pixels are not decoded.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only a PNG signature and IHDR header are accepted; Unity's LoadImage also decodes
            // JPG data.
            if (data.Length < 24 || !data.Take(16).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 })) return false;
            tex.width = Dimension(data, 16); tex.height = Dimension(data, 20);
            return tex.width > 0 && tex.height > 0;
        }
        static int Dimension(byte[] b, int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
    }
    public class Sprite : Object
    {
        public Texture2D texture = null!;
        /// <summary>
        /// Rect, pivot and pixelsPerUnit are ignored, unlike Unity's Sprite.Create.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture };
    }

    public class Material : Object
    {
        public readonly Dictionary<string, Texture> textures = new();
        public readonly Dictionary<string, Color> colors = new();
        public Material(string name) { this.name = name; }
        public void SetTexture(string property, Texture texture) => textures[property] = texture;
        public Texture? GetTexture(string property) => textures.GetValueOrDefault(property);
        public void SetColor(string property, Color color) => colors[property] = color;
        public Color GetColor(string property) => colors.GetValueOrDefault(property);
    }
    public class Renderer : Component
    {
        public Material[] sharedMaterials = Array.Empty<Material>();
        /// <summary>
        /// The instances made below copy only the material's name, not its textures or colours,
        /// whereas Unity's copies carry the shared material's properties.
        /// </summary>
        Material[]? _instances;
        /// <summary>The renderer's own copies of its materials, made on first use.</summary>
        public Material[] materials => _instances ??= sharedMaterials.Select(m => new Material(m.name + " (Instance)")).ToArray();
    }

    public static class SystemInfo { public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Vulkan; }
}

namespace UnityEngine.Rendering { public enum GraphicsDeviceType { Null = 4, Vulkan = 21 } }

namespace UnityEngine.UI
{
    public class Image : Behaviour { public Sprite? sprite; public Color color; public bool raycastTarget = true, preserveAspect; }
    public class LayoutElement : Behaviour { public bool ignoreLayout; }
}
