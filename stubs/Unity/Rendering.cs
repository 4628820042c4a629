// Stand-in for the Unity engine (UnityEngine: textures, sprites, materials, lights, cameras,
// renderers, Canvas, CanvasGroup), written for HUD Plus's build and tests; not Unity's code.
// Nothing is drawn: these hold the state the plug-in reads and writes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps texture, sprite, material, camera and canvas state in memory. Texture2D holds a flat
    /// Color32 array, and ImageConversion.LoadImage refills it through Replace. Sprite.Create
    /// checks the rect against its texture and turns the normalised pivot into pixels. Camera
    /// projects points using the size from Screen. A root canvas that is not in world space drives
    /// its own RectTransform: DrivenPosition, DrivenRotation and DrivenScale feed that transform's
    /// local values, and a nested canvas takes its scaleFactor from the topmost canvas above it.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RGBAFloat = 20 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Texture : Object
    {
        internal int w, h;
        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>Pixels are kept row by row, bottom row first, as Unity stores them.</summary>
    public sealed class Texture2D : Texture
    {
        private Color32[] px;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored and no mip levels are kept in this stub, whereas Unity builds a mip
        /// chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = Math.Max(1, width); h = Math.Max(1, height);
            format = textureFormat;
            px = new Color32[w * h];
        }

        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Math.Max(0, Math.Min(w - 1, x)); y = Math.Max(0, Math.Min(h - 1, y)); }
            return y * w + x;
        }

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = color; }
        public Color GetPixel(int x, int y) => px[Index(x, y)];
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != px.Length) throw new ArgumentException("SetPixels32: array size does not match the texture");
            Array.Copy(colors, px, px.Length);
        }
        public Color[] GetPixels()
        {
            var c = new Color[px.Length];
            for (int i = 0; i < c.Length; i++) c[i] = px[i];
            return c;
        }
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != px.Length) throw new ArgumentException("SetPixels: array size does not match the texture");
            for (int i = 0; i < px.Length; i++) px[i] = colors[i];
        }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// Apply does nothing in this stub, since reads come straight from the pixel array; in
        /// Unity it uploads the changes to the GPU, and makeNoLongerReadable drops the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        internal void Replace(int width, int height, Color32[] pixels, TextureFormat fmt)
        {
            w = width; h = height; px = pixels; format = fmt;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG/JPG into the texture, resizing it; false when the data can't be read.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// markNonReadable is ignored here, so the pixels stay readable, whereas in Unity true
        /// makes the texture non-readable. The result is always RGBA32 in this stub, while Unity
        /// loads JPG data as RGB24.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            if (img == null || img.Data == null) return false;
            int w = img.Width, h = img.Height;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w * 4;   // the file's top row becomes the last row
                for (int x = 0; x < w; x++, src += 4)
                    px[y * w + x] = new Color32(img.Data[src], img.Data[src + 1], img.Data[src + 2], img.Data[src + 3]);
            }
            tex.Replace(w, h, px, TextureFormat.RGBA32);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: the rect is outside the texture.");
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit <= 0f ? 100f : pixelsPerUnit,
                border = border,
            };
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        private Shader() { }
        /// <summary>Any name is "found": the stand-in makes one shader object per name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!byName.TryGetValue(name, out var s) || s == null) byName[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
        }

        /// <summary>
        /// HasProperty is true here only for names set through SetColor or copied from the source
        /// material, unlike Unity, where it reports any property the shader declares.
        /// </summary>
        public bool HasProperty(string name) => colors.ContainsKey(name);
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : new Color(0, 0, 0, 0);
        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public class Light : Behaviour { }

    public class Renderer : Component
    {
        private Material[] mats = new Material[0];
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value != null ? (Material[])value.Clone() : new Material[0]; }
    }

    public class MeshRenderer : Renderer { }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in Object.FindObjectsOfType<Camera>())
                    if (c.enabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        /// <summary>Perspective projection to screen pixels (origin bottom-left); z is the depth.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float half = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Math.Abs(p.z) < 1e-6f) p.z = 1e-6f;
            float nx = p.x / (p.z * half * aspect), ny = p.y / (p.z * half);
            return new Vector3((nx + 1f) * 0.5f * Screen.width, (ny + 1f) * 0.5f * Screen.height, p.z);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private RenderMode mode = RenderMode.ScreenSpaceOverlay;
        private float scale = 1f;
        public RenderMode renderMode { get => mode; set => mode = value; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;

        public bool isRootCanvas
        {
            get
            {
                for (var t = transform?.parent; !(t is null); t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (var t = transform?.parent; !(t is null); t = t.parent)
                {
                    var c = t.gameObject.GetComponent<Canvas>();
                    if (c != null) top = c;
                }
                return top;
            }
        }

        /// <summary>Canvas units per screen pixel divisor; a nested canvas reports its root's.</summary>
        public float scaleFactor
        {
            get => isRootCanvas ? scale : rootCanvas.scaleFactor;
            set { if (value > 0f) scale = value; }
        }

        internal bool DrivesTransform => !destroyed && mode != RenderMode.WorldSpace && isRootCanvas;
        private Camera DrivingCamera => mode == RenderMode.ScreenSpaceCamera && worldCamera != null ? worldCamera : null;

        internal Vector2 ScreenSizeInCanvasUnits() => new Vector2(Screen.width / scaleFactor, Screen.height / scaleFactor);

        // Overlay: world units are screen pixels, the canvas centred on the screen.
        // Camera mode: a plane planeDistance in front of the camera, scaled to fill its view.
        internal Vector3 DrivenPosition()
        {
            var cam = DrivingCamera;
            if (cam == null) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            return cam.transform.position + cam.transform.forward * planeDistance;
        }
        internal Quaternion DrivenRotation()
        {
            var cam = DrivingCamera;
            return cam == null ? Quaternion.identity : cam.transform.rotation;
        }
        internal float DrivenScale()
        {
            var cam = DrivingCamera;
            if (cam == null) return scaleFactor;
            float viewHeight = 2f * planeDistance * (float)Math.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            return viewHeight / Screen.height * scaleFactor;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        private float a = 1f;
        public float alpha { get => a; set => a = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}
