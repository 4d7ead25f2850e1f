// Stand-in for Unity's rendering objects and HDRP: meshes, materials, textures (decoded by StbImageSharp), sprites, cameras and lights. Nothing is drawn.
using System;
using System.Collections.Generic;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        [SerializeField] Vector3[] m_Vertices = new Vector3[0];
        [SerializeField] Vector3[] m_Normals = new Vector3[0];
        [SerializeField] Vector2[] m_Uv = new Vector2[0];
        [SerializeField] int[] m_Triangles = new int[0];
        [SerializeField] Bounds m_Bounds;

        public IndexFormat indexFormat;

        // As in Unity, the arrays are copied in and out.
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = (Vector2[])value.Clone(); }

        public int[] triangles
        {
            get => (int[])m_Triangles.Clone();
            set
            {
                foreach (var i in value)
                    if (i < 0 || i >= m_Vertices.Length) throw new ArgumentException("Mesh.triangles: an index is out of bounds.");
                m_Triangles = (int[])value.Clone();
                RecalculateBounds();
            }
        }

        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            m_Bounds = b;
        }

        /// <summary>
        /// Empty here: no tangents are computed, unlike Unity's method.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public class Renderer : Component
    {
        /// <summary>
        /// Starts false here, while a renderer that Unity adds starts enabled.
        /// </summary>
        public bool enabled;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        /// <summary>
        /// Any name gives a shader here, made on the first request and reused after that; Unity
        /// returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out var s)) shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }

        public void SetColor(string property, Color value) => properties[property] = value;
        public void SetFloat(string property, float value) => properties[property] = value;
        public void SetTexture(string property, Texture value) => properties[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Trilinear }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int anisoLevel;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes the image for its real size; the texture keeps its size when the data is no image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                // Pixels are decoded but not kept, and only the size reaches the texture, whereas
                // Unity fills the texture with them.
                var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                tex.width = image.Width;
                tex.height = image.Height;
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { name = texture != null ? texture.name : "" };
    }

    public class Camera : Behaviour { }

    public class Animator : Behaviour
    {
        public float speed = 1f;
    }

    public enum LightShadows { None }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt32 }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum HDLightTypeAndShape { Point, ConeSpot }

    public class HDAdditionalLightData : MonoBehaviour
    {
        Light Light => GetComponent<Light>();

        public void SetColor(Color color) => Light.color = color;
        public void SetIntensity(float value) => Light.intensity = value;
        public void SetRange(float value) => Light.range = value;
        /// <summary>
        /// Both ignore their argument here, while HDRP stores the spot angle and the shadow setting
        /// on the light.
        /// </summary>
        public void SetSpotAngle(float angle) { }
        public void EnableShadows(bool enabled) { }
    }

    public static class GameObjectExtensions
    {
        /// <summary>
        /// The light type and shape argument is ignored here, while HDRP's version sets the light
        /// to it.
        /// </summary>
        public static HDAdditionalLightData AddHDLight(this GameObject go, HDLightTypeAndShape type)
        {
            go.AddComponent<Light>();
            return go.AddComponent<HDAdditionalLightData>();
        }
    }

    public static class HDMaterial
    {
        public static void ValidateMaterial(Material material) { }
    }
}
