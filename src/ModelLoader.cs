/*
 * Loads meshes from a binary file with the TSM1 layout and image textures from disk, and assembles
 * them into an HDRP Lit material. Both loaders resolve names through Plugin.FindFile and return
 * null when no path is found. CreateMaterial calls LoadTexture for each map of a base name and
 * adds only the maps that loaded.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace CyleTia
{
    // TSM1 binary mesh + texture loading.
    internal static class ModelLoader
    {
        public static Mesh LoadMesh(string file)
        {
            string path = Plugin.FindFile(file);
            if (path == null) { return null; }
            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                // The layout is a 4-character magic, an int32 vertex count and an int32 index
                // count. Then come, per vertex, 8 floats (position, normal, UV), 32 bytes each,
                // and finally the int32 indices.
                if (new string(r.ReadChars(4)) != "TSM1")
                {
                    Plugin.Log.LogError("[CyleTia] " + file + " no es un modelo valido");
                    return null;
                }
                int verts = r.ReadInt32();
                // Unity requires the index count to be a multiple of 3.
                int indexCount = r.ReadInt32();
                Vector3[] v = new Vector3[verts];
                Vector3[] n = new Vector3[verts];
                Vector2[] uv = new Vector2[verts];
                for (int i = 0; i < verts; i++)
                {
                    v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    n[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                }
                int[] idx = new int[indexCount];
                for (int i = 0; i < indexCount; i++) { idx[i] = r.ReadInt32(); }
                Mesh m = new Mesh { name = Path.GetFileNameWithoutExtension(file) };
                if (verts > 65000)
                {
                    m.indexFormat = IndexFormat.UInt32; // default 16-bit indices cap out at 65,535 vertices
                }
                m.vertices = v;
                m.normals = n;
                m.uv = uv;
                // Triangles are assigned after the vertices, because Unity rejects indices that
                // point past the current vertex array.
                m.triangles = idx;
                m.RecalculateBounds();
                m.RecalculateTangents(); // normal maps need tangents
                return m;
            }
        }

        public static Texture2D LoadTexture(string file, bool linear, bool optional = false)
        {
            string path = Plugin.FindFile(file, optional);
            if (path == null) { return null; }
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the image. linear is
            // true for normal and mask data and false for color.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear); // mip chain: no far shimmer
            t.name = Path.GetFileNameWithoutExtension(file);
            ImageConversion.LoadImage(t, File.ReadAllBytes(path));
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            // Regenerates the mip chain and marks the texture non-readable, releasing its CPU-side
            // copy.
            t.Apply(true, true);
            return t;
        }

        // Builds a fresh HDRP Lit material from the <baseName>_BaseColor, _Normal,
        // _MaskMap and _Emissive textures.
        public static Material CreateMaterial(string baseName, Shader shader, Color emissive)
        {
            // any shader other than HDRP/Lit is swapped for it
            if (shader == null || shader.name != "HDRP/Lit")
            {
                // HDRP/Lit is looked up by name; whatever shader was passed is discarded.
                shader = Shader.Find("HDRP/Lit");
            }
            Material mat = new Material(shader) { name = baseName + "_Mat" };
            // The base color map is required, while the normal and mask maps are loaded as
            // optional.
            Texture2D color = LoadTexture(baseName + "_BaseColor.jpg", false);
            Texture2D normal = LoadTexture(baseName + "_Normal.png", true, true);
            Texture2D mask = LoadTexture(baseName + "_MaskMap.png", true, true);
            // A white tint leaves the base color map's colors unchanged.
            mat.SetColor("_BaseColor", Color.white);
            if (color) { mat.SetTexture("_BaseColorMap", color); }
            if (normal)
            {
                mat.SetTexture("_NormalMap", normal);
                mat.SetFloat("_NormalScale", 1f);
                mat.EnableKeyword("_NORMALMAP");
                mat.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
            }
            if (mask)
            {
                mat.SetTexture("_MaskMap", mask);
                mat.EnableKeyword("_MASKMAP");
                // Metallic at 1 with all remaps spanning 0 to 1 lets the mask map's channels set
                // metallic, smoothness and occlusion at their full range.
                mat.SetFloat("_Metallic", 1f);
                mat.SetFloat("_MetallicRemapMin", 0f);
                mat.SetFloat("_MetallicRemapMax", 1f);
                mat.SetFloat("_SmoothnessRemapMin", 0f);
                mat.SetFloat("_SmoothnessRemapMax", 1f);
                mat.SetFloat("_AORemapMin", 0f);
                mat.SetFloat("_AORemapMax", 1f);
            }
            // Glow map only when an emissive color is given and the model actually
            // carries one (e.g. _Emissive.jpg).
            string glowFile = baseName + "_Emissive.jpg";
            // Any non-black emissive color counts. The file is searched for by exact name in every
            // subfolder of Plugin.Folder.
            if (emissive.maxColorComponent > 0f && Directory.GetFiles(Plugin.Folder, glowFile, SearchOption.AllDirectories).Length > 0)
            {
                Texture2D glow = LoadTexture(glowFile, false);
                mat.SetTexture("_EmissiveColorMap", glow);
                mat.EnableKeyword("_EMISSIVE_COLOR_MAP");
                // With intensity mode off, the given emissive color is used as the glow value
                // directly.
                mat.SetFloat("_UseEmissiveIntensity", 0f);
                mat.SetColor("_EmissiveColor", emissive);
                mat.SetFloat("_EmissiveExposureWeight", 0f); // full glow regardless of camera exposure
            }
            try
            {
                // Rebuilds HDRP's keywords and passes from the properties set above. A failure is
                // only logged, and the material is returned as it stands.
                HDMaterial.ValidateMaterial(mat);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[CyleTia] ValidateMaterial fallo: " + e.Message);
            }
            return mat;
        }
    }
}
