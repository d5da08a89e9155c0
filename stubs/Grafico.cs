// Stand-in for UnityEngine's rendering surface (Shader, Material, textures, PNG decoding,
// renderers, Camera, RenderPipelineManager): plain data, nothing is drawn. The PNG decoding hands on
// to the BigGustave package. Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> nomes = new List<string>();
        internal readonly HashSet<string> propriedades;

        internal Shader(string nome, IEnumerable<string> props) { name = nome; propriedades = new HashSet<string>(props); }

        public static int PropertyToID(string nome)
        {
            if (!ids.TryGetValue(nome, out int id)) { ids[nome] = id = nomes.Count; nomes.Add(nome); }
            return id;
        }
        internal static string Nome(int id) => nomes[id];
    }

    /// <summary>A material holds a value for each property of its shader; the copy copies them all.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, object> valores;
        readonly HashSet<string> palavras;
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; valores = new Dictionary<string, object>(); palavras = new HashSet<string>(); }
        public Material(Material origem)
        {
            name = origem.name;
            shader = origem.shader;
            valores = new Dictionary<string, object>(origem.valores);
            palavras = new HashSet<string>(origem.palavras);
        }

        public bool HasProperty(string p) => shader != null && shader.propriedades.Contains(p);
        public bool HasProperty(int id) => HasProperty(Shader.Nome(id));

        /// <summary>
        /// A property that was never set reads here as 0, black or null, whatever the shader
        /// declares; Unity returns the shader's default value.
        /// </summary>
        T Ler<T>(string p) => valores.TryGetValue(p, out var v) && v is T t ? t : default;
        public float GetFloat(string p) => Ler<float>(p);
        public float GetFloat(int id) => GetFloat(Shader.Nome(id));
        public Color GetColor(string p) => Ler<Color>(p);
        public Color GetColor(int id) => GetColor(Shader.Nome(id));
        public Texture GetTexture(string p) => Ler<Texture>(p);
        public Texture GetTexture(int id) => GetTexture(Shader.Nome(id));
        public void SetFloat(string p, float v) => valores[p] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.Nome(id), v);
        public void SetColor(string p, Color v) => valores[p] = v;
        public void SetColor(int id, Color v) => SetColor(Shader.Nome(id), v);
        public void SetTexture(string p, Texture v) => valores[p] = v;
        public void SetTexture(int id, Texture v) => SetTexture(Shader.Nome(id), v);
        public void SetVector(string p, Vector4 v) => valores[p] = v;
        public void SetTextureScale(int id, Vector2 v) => valores[Shader.Nome(id) + "_Scale"] = v;
        public void SetTextureOffset(int id, Vector2 v) => valores[Shader.Nome(id) + "_Offset"] = v;
        public void DisableKeyword(string k) => palavras.Remove(k);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        internal Color32[] pixels;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }

        /// <summary>
        /// format and mipChain are ignored here.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) => Redimensionar(width, height);

        internal void Redimensionar(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }

        public void SetPixel(int x, int y, Color c) =>
            pixels[y * width + x] = new Color32((byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f), (byte)(c.a * 255f));
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] px) => pixels = (Color32[])px.Clone();
        /// <summary>
        /// Apply does nothing here, whereas in Unity it uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        // Decodifica o PNG (BigGustave) e redimensiona a textura para ele; linha 0 e a de baixo
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            BigGustave.Png png;
            try { png = BigGustave.Png.Open(data); }
            catch (Exception) { return false; }
            tex.Redimensionar(png.Width, png.Height);
            for (int y = 0; y < png.Height; y++)
                for (int x = 0; x < png.Width; x++)
                {
                    var p = png.GetPixel(x, png.Height - 1 - y);
                    tex.pixels[y * png.Width + x] = new Color32(p.R, p.G, p.B, p.A);
                }
            return true;
        }
    }

    public class Mesh : Object { }
    public class MeshFilter : Component { }
    public class Camera : Behaviour { }

    public class Renderer : Component
    {
        Material[] materiais = new Material[0];
        bool proprio;
        public bool enabled = true, forceRenderingOff, receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

        public Material sharedMaterial => materiais.Length > 0 ? materiais[0] : null;
        public Material[] sharedMaterials
        {
            get => (Material[])materiais.Clone();
            set { materiais = (Material[])value.Clone(); proprio = false; }
        }

        // Na primeira vez faz a copia propria deste renderer
        public Material material
        {
            get
            {
                if (!proprio && sharedMaterial != null)
                {
                    materiais[0] = new Material(materiais[0]) { name = materiais[0].name + " (Instance)" };
                    proprio = true;
                }
                return sharedMaterial;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Mesh sharedMesh;
        public bool updateWhenOffscreen;
        public Bounds localBounds;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        internal static void Renderizar(Camera c) => beginCameraRendering?.Invoke(default, c);
    }
}
