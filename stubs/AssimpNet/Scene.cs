// Stand-in for AssimpNet's scene types, which the package registry here does not serve. Only the
// members ModelLoader reads, with System.Numerics vectors.
using System.Collections.Generic;
using System.Numerics;

namespace Assimp
{
    [System.Flags]
    public enum PostProcessSteps
    {
        CalculateTangentSpace = 0x1,
        JoinIdenticalVertices = 0x2,
        Triangulate = 0x8,
        GenerateSmoothNormals = 0x40,
        PreTransformVertices = 0x100,
        ImproveCacheLocality = 0x800,
        OptimizeMeshes = 0x200000,
        FlipUVs = 0x800000
    }

    public enum TextureType { Diffuse = 1, Specular = 2 }

    public class Scene
    {
        public List<Mesh> Meshes { get; } = new List<Mesh>();
        public List<Material> Materials { get; } = new List<Material>();
        public int MeshCount => Meshes.Count;
        public int MaterialCount => Materials.Count;
    }

    public class Mesh
    {
        public string Name { get; set; } = string.Empty;
        public int MaterialIndex { get; set; }
        public List<Vector3> Vertices { get; } = new List<Vector3>();
        public List<Vector3> Normals { get; } = new List<Vector3>();
        public List<Vector3>[] TextureCoordinateChannels { get; } = { new List<Vector3>() };
        public List<Vector4>[] VertexColorChannels { get; } = { new List<Vector4>() };
        public List<Face> Faces { get; } = new List<Face>();

        public int VertexCount => Vertices.Count;
        public int FaceCount => Faces.Count;
        public bool HasNormals => Normals.Count > 0;
        /// <summary>
        /// Only channel 0 exists here, so any higher channel gives false; an Assimp mesh has eight
        /// texture-coordinate and eight vertex-color channels.
        /// </summary>
        public bool HasTextureCoords(int channel) => channel < TextureCoordinateChannels.Length && TextureCoordinateChannels[channel].Count > 0;
        public bool HasVertexColors(int channel) => channel < VertexColorChannels.Length && VertexColorChannels[channel].Count > 0;
    }

    public class Face
    {
        public List<int> Indices { get; } = new List<int>();
        public int IndexCount => Indices.Count;
    }

    public struct TextureSlot
    {
        public string FilePath;
    }

    public class Material
    {
        public string Name { get; set; } = string.Empty;
        public Vector4? Diffuse, Ambient, Specular;
        public float? ShininessValue;
        public Dictionary<TextureType, string> Textures { get; } = new Dictionary<TextureType, string>();

        public bool HasColorDiffuse => Diffuse.HasValue;
        public Vector4 ColorDiffuse => Diffuse.GetValueOrDefault();
        public bool HasColorAmbient => Ambient.HasValue;
        public Vector4 ColorAmbient => Ambient.GetValueOrDefault();
        public bool HasColorSpecular => Specular.HasValue;
        public Vector4 ColorSpecular => Specular.GetValueOrDefault();
        public bool HasShininess => ShininessValue.HasValue;
        public float Shininess => ShininessValue.GetValueOrDefault();

        public int GetMaterialTextureCount(TextureType type) => Textures.ContainsKey(type) ? 1 : 0;

        public bool GetMaterialTexture(TextureType type, int index, out TextureSlot slot)
        {
            slot = default;
            if (index != 0 || !Textures.TryGetValue(type, out var path))
                return false;
            slot.FilePath = path;
            return true;
        }
    }
}

namespace Assimp.Configs
{
    /// <summary>Import settings; the OBJ importer here has no use for them.</summary>
    public abstract class PropertyConfig { }

    public class FBXImportCamerasConfig : PropertyConfig
    {
        public FBXImportCamerasConfig(bool importCameras) { }
    }

    public class NormalSmoothingAngleConfig : PropertyConfig
    {
        /// <summary>
        /// The angle is dropped, so it has no effect on GenerateSmoothNormals here; in AssimpNet it
        /// sets the largest angle between faces whose normals are smoothed together.
        /// </summary>
        public NormalSmoothingAngleConfig(float angle) { }
    }
}
