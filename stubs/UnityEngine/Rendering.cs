// A plain stand-in for Unity's rendering, assets and GUI: state holders, written so the mod runs here; not the real thing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Networking;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Holds rendering, animation, GUI and asset state as plain fields that code can set and read
    /// back, and nothing is drawn. Textures keep a Color array that SetPixel, Blit and ReadPixels
    /// fill on the CPU, renderers report a colour from a property block or a material, and
    /// GUI.DrawTexture records each call per NetworkPeer. AssetBundle.LoadFromFile builds textures,
    /// sprites, materials and models from a text file and parks models under an inactive holder,
    /// and Addressables answers lookups from a catalog of loader functions.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Shader : Object { }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        public Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        /// <summary>
        /// Takes an array of any length as the new pixels, whereas Unity requires width times
        /// height colours.
        /// </summary>
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        /// <summary>
        /// Out-of-range coordinates are always clamped, whereas Unity wraps or clamps them by
        /// wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Wraps u and v into 0..1 and picks the nearest pixel, with none of the blending between
        /// pixels that Unity does.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(Mathf.Repeat(u, 1f) * width), (int)(Mathf.Repeat(v, 1f) * height));
        /// <summary>
        /// Empty, because the pixel array is the texture's only data, so there is nothing to upload
        /// to the GPU as Unity does.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public void ReadPixels(Rect source, int x, int y)
        {
            var from = RenderTexture.active;
            for (var j = 0; j < (int)source.height; j++)
                for (var i = 0; i < (int)source.width; i++)
                    SetPixel(x + i, y + j, from.GetPixel((int)source.x + i, (int)source.y + j));
        }
    }

    public class RenderTexture : Texture2D
    {
        public static RenderTexture active;
        RenderTexture(int w, int h) : base(w, h) { }
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) => new(width, height);
        public static void ReleaseTemporary(RenderTexture texture) => Object.Destroy(texture);
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture destination)
        {
            var from = source as Texture2D;
            for (var y = 0; y < destination.height; y++)
                for (var x = 0; x < destination.width; x++)
                    destination.SetPixel(x, y, from == null || from.pixels.Length == 0 ? Color.clear
                        : from.GetPixel(x * from.width / destination.width, y * from.height / destination.height));
        }
    }

    /// <summary>
    /// Unlike this stub, Unity's LoadImage decodes PNG or JPG data into the texture and returns
    /// true.
    /// </summary>
    public static class ImageConversion
    {
        /// <summary>No image decoder here: a file is never turned into pixels.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data) => false;
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, name = texture.name };
    }

    public class Material : Object
    {
        public Color color = Color.white;
        public Texture mainTexture;
        public Vector2 mainTextureScale = Vector2.one, mainTextureOffset;
        public Material(Shader shader) { }
        public Material(Material source)
        {
            name = source.name; color = source.color; mainTexture = source.mainTexture;
            mainTextureScale = source.mainTextureScale; mainTextureOffset = source.mainTextureOffset;
        }
        /// <summary>
        /// Only _Color is kept and any other property is dropped, whereas Unity stores it on the
        /// material.
        /// </summary>
        public void SetColor(string property, Color value) { if (property == "_Color") color = value; }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new();
        public void SetColor(string property, Color value) => colors[property] = value;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
        public Color[] colors = new Color[0];
        public Vector2[] uv = new Vector2[0];
        public Bounds bounds;
        public int vertexCount => vertices.Length;
        public void RecalculateBounds()
        {
            bounds = new Bounds(vertices.FirstOrDefault(), Vector3.zero);
            foreach (var v in vertices) bounds.Encapsulate(v);
        }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public class Renderer : Behaviour
    {
        [SerializeField] Material[] materials = new Material[0];
        Dictionary<string, Color> block;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
        public Material[] sharedMaterials { get => materials; set => materials = value; }
        public Material material
        {
            get { if (materials.Length > 0 && materials[0] && !materials[0].name.EndsWith(" (Instance)")) materials[0] = new Material(materials[0]) { name = materials[0].name + " (Instance)" }; return sharedMaterial; }
            set => sharedMaterial = value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new(properties.colors);
        /// <summary>The colour the renderer shows: its property block's _Color, else its material's.</summary>
        public Color shownColor => block != null && block.TryGetValue("_Color", out var c) ? c : sharedMaterial ? sharedMaterial.color : Color.white;
        public virtual Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var b = mesh ? mesh.bounds : default;
                // The box is scaled but not rotated, whereas Unity's bounds enclose the rotated
                // mesh.
                return new Bounds(transform.TransformPoint(b.center), Vector3.Scale(b.size, transform.lossyScale));
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
        public SkinQuality quality;
        public bool updateWhenOffscreen;
        public override Bounds bounds => new(transform.TransformPoint(localBounds.center), Vector3.Scale(localBounds.size, transform.lossyScale));
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] points = new Vector3[0];
        public float startWidth, endWidth;
        public Color startColor = Color.white, endColor = Color.white;
        public bool useWorldSpace = true;
        public int numCapVertices, numCornerVertices;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public void SetPositions(Vector3[] positions) { for (var i = 0; i < Math.Min(positions.Length, points.Length); i++) points[i] = positions[i]; }
    }

    public class TrailRenderer : Renderer
    {
        public float time, minVertexDistance, widthMultiplier = 1f;
        public AnimationCurve widthCurve;
        public Gradient colorGradient;
        public int numCapVertices, numCornerVertices;
        public bool emitting = true;
        public void Clear() { }
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying;
        public void Play() => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) => isPlaying = false;
    }

    public class AnimationClip : Object { public float length = 1f; }

    public class AnimationState
    {
        public string name;
        public AnimationClip clip;
        public bool enabled;
        public float weight, time;
        public int layer;
        public WrapMode wrapMode;
        public float length => clip.length;
    }

    public class Animation : Behaviour, IEnumerable
    {
        public AnimationClip[] clips = new AnimationClip[0];
        public AnimationCullingType cullingType;
        Dictionary<string, AnimationState> states;
        /// <summary>What was last played or sampled: the clip, its time and weight.</summary>
        public string sampledClip;
        public float sampledTime, sampledWeight;

        Dictionary<string, AnimationState> States => states ??= clips.ToDictionary(c => c.name, c => new AnimationState { name = c.name, clip = c });
        public AnimationState this[string name] => name != null && States.TryGetValue(name, out var s) ? s : null;
        public int GetClipCount() => clips.Length;
        public IEnumerator GetEnumerator() => States.Values.GetEnumerator();
        public bool Play(string name) { if (this[name] == null) return false; sampledClip = name; sampledTime = 0; sampledWeight = 1; return true; }
        public void Sample()
        {
            // Records only the enabled state with the highest weight, instead of blending states
            // as Unity does.
            var top = States.Values.Where(s => s.enabled && s.weight > 0).OrderByDescending(s => s.weight).FirstOrDefault();
            if (top != null) { sampledClip = top.name; sampledTime = top.time; sampledWeight = top.weight; }
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float aspect => (float)Screen.width / Screen.height;
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var half = Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
            if (Math.Abs(local.z) < 1e-6f) return new Vector3(.5f, .5f, 0);
            return new Vector3(.5f + local.x / (local.z * half * aspect) * .5f, .5f + local.y / (local.z * half) * .5f, local.z);
        }
    }

    public class Canvas : Behaviour
    {
        public bool overrideSorting;
        public RenderMode renderMode;
        public Camera worldCamera;
    }

    public static class Screen { public static int width = 1920, height = 1080; }

    public enum EventType { MouseDown, MouseUp, MouseMove, KeyDown, KeyUp, ScrollWheel, Repaint, Layout }
    public class Event { public static Event current = new(); public EventType type; }

    public static class GUI
    {
        public static Color color = Color.white;
        public static int depth;
        /// <summary>What each side drew this frame, for the host to print.</summary>
        public static readonly Dictionary<NetworkPeer, List<(Rect rect, string texture, Color color)>> drawn = new() { [NetworkPeer.Host] = new() };
        public static List<(Rect rect, string texture, Color color)> Drawn => drawn.TryGetValue(NetworkPeer.Current, out var list) ? list : drawn[NetworkPeer.Current] = new();
        public static void DrawTexture(Rect position, Texture image) => Drawn.Add((position, image ? image.name : "", color));
    }

    public class AssetBundle : Object
    {
        static readonly Transform holder = Hidden("AssetBundle", true);
        readonly Dictionary<string, Object> assets = new();

        /// <summary>An inactive, kept holder: what lies under it is a prefab, never awake; an asset holder's are assets.</summary>
        public static Transform Hidden(string name, bool assets = false)
        {
            var go = new GameObject(name) { persistent = true, assetHolder = assets };
            go.SetActive(false);
            return go.transform;
        }

        /// <summary>Reads the stand-in's text form: one asset a line, "Type Name [words]"; a model's words are its clips.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (line.Length < 2) continue;
                var name = line[1];
                var texture = new Texture2D(1, 1) { name = name };
                bundle.assets[name] = line[0] switch
                {
                    "Texture2D" => texture,
                    "Sprite" => Sprite.Create(texture, new Rect(0, 0, 1, 1), new Vector2(.5f, .5f)),
                    "Material" => new Material((Shader)null) { name = name, mainTexture = texture },
                    "GameObject" => Model(name, line.Skip(2), texture),
                    _ => throw new InvalidDataException("Unknown asset type " + line[0] + " in " + path)
                };
            }
            return bundle;
        }

        static GameObject Model(string name, IEnumerable<string> clips, Texture2D texture)
        {
            var root = new GameObject(name);
            root.transform.SetParent(holder, false);
            var mesh = new GameObject(name + "Mesh");
            mesh.transform.SetParent(root.transform, false);
            var renderer = mesh.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = new Mesh { name = name };
            renderer.sharedMaterial = new Material((Shader)null) { name = name, mainTexture = texture };
            if (clips.Any()) root.AddComponent<Animation>().clips = clips.Select(c => new AnimationClip { name = c }).ToArray();
            return root;
        }

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var asset) ? asset as T : null;
        public string[] GetAllAssetNames() => assets.Keys.Select(k => k.ToLowerInvariant()).ToArray();
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine;

    public static class Addressables
    {
        /// <summary>The game's own assets, registered by the RoR2 stand-in.</summary>
        public static readonly Dictionary<string, Func<Object>> catalog = new();
        /// <summary>
        /// The load finishes at once and an unknown key gives a null result, whereas Unity's
        /// Addressables fails the operation with an invalid-key error.
        /// </summary>
        public static Operation<T> LoadAssetAsync<T>(object key) where T : Object =>
            new(catalog.TryGetValue(key.ToString(), out var load) ? load() as T : null);
        public struct Operation<T>
        {
            readonly T result;
            public Operation(T result) { this.result = result; }
            public T WaitForCompletion() => result;
        }
    }
}
