// Stand-in for AssimpNet's AssimpContext, which the package registry here does not serve. It
// imports Wavefront OBJ (with its MTL files) and nothing else.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using Assimp.Configs;

namespace Assimp
{
    public class AssimpContext : IDisposable
    {
        /// <summary>The settings only tune other importers, so they are not kept.</summary>
        public void SetConfig(PropertyConfig config) { }

        /// <summary>This importer holds nothing between calls, so there is nothing to release.</summary>
        public void Dispose() { }

        /// <summary>
        /// Throws for a file that is not OBJ or can't be read. One mesh per material used; faces
        /// before any usemtl, or with an unknown material, get a default material.
        /// </summary>
        public Scene ImportFile(string file, PostProcessSteps steps)
        {
            if (!string.Equals(Path.GetExtension(file), ".obj", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException($"No importer for '{file}'.");

            string baseDir = Path.GetDirectoryName(Path.GetFullPath(file))!;
            var positions = new List<Vector3>();
            var texCoords = new List<Vector3>();
            var normals = new List<Vector3>();
            var materials = new Dictionary<string, Material>();
            var scene = new Scene();
            var meshes = new Dictionary<Material, (Mesh mesh, List<int> positionIndex)>();
            Material? current = null;

            foreach (string rawLine in File.ReadLines(file))
            {
                string[] t = rawLine.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0)
                    continue;
                switch (t[0])
                {
                    case "v": positions.Add(ReadVector(t)); break;
                    case "vt": texCoords.Add(ReadVector(t)); break;
                    case "vn": normals.Add(ReadVector(t)); break;
                    case "mtllib":
                        foreach (var m in ReadMtl(Path.Combine(baseDir, RestOf(rawLine, t[0]))))
                            materials[m.Name] = m;
                        break;
                    case "usemtl":
                        current = materials.GetValueOrDefault(RestOf(rawLine, t[0]));
                        break;
                    case "f":
                        current ??= DefaultMaterial(materials);
                        if (!meshes.TryGetValue(current, out var entry))
                        {
                            scene.Materials.Add(current);
                            entry = (new Mesh { Name = current.Name, MaterialIndex = scene.Materials.Count - 1 }, new List<int>());
                            meshes[current] = entry;
                            scene.Meshes.Add(entry.mesh);
                        }
                        AddFace(entry.mesh, entry.positionIndex, t, positions, texCoords, normals, steps);
                        break;
                }
            }

            foreach (var (mesh, positionIndex) in meshes.Values)
            {
                if (mesh.Normals.Count < mesh.VertexCount)
                {
                    mesh.Normals.Clear();
                    if ((steps & PostProcessSteps.GenerateSmoothNormals) != 0)
                        mesh.Normals.AddRange(SmoothNormals(mesh, positionIndex));
                }
                if (mesh.TextureCoordinateChannels[0].Count < mesh.VertexCount)
                    mesh.TextureCoordinateChannels[0].Clear();
            }
            return scene;
        }

        private static Material DefaultMaterial(Dictionary<string, Material> materials)
        {
            const string name = "DefaultMaterial";
            if (!materials.TryGetValue(name, out var material))
                materials[name] = material = new Material { Name = name };
            return material;
        }

        /// <summary>
        /// Each corner becomes its own vertex; positionIndex keeps the OBJ position it came from,
        /// so that smooth normals can be shared between corners at one position.
        /// </summary>
        private static void AddFace(Mesh mesh, List<int> positionIndex, string[] t, List<Vector3> positions,
            List<Vector3> texCoords, List<Vector3> normals, PostProcessSteps steps)
        {
            // Every corner gets its own vertex whatever steps holds, so the vertex count equals
            // the corner count. Assimp merges equal vertices under JoinIdenticalVertices, while
            // CalculateTangentSpace, ImproveCacheLocality, OptimizeMeshes and PreTransformVertices
            // change nothing here.
            var corners = new List<int>();
            for (int i = 1; i < t.Length; i++)
            {
                string[] parts = t[i].Split('/');
                int p = Resolve(parts[0], positions.Count);
                mesh.Vertices.Add(positions[p]);
                positionIndex.Add(p);
                if (parts.Length > 1 && parts[1].Length > 0)
                {
                    Vector3 uv = texCoords[Resolve(parts[1], texCoords.Count)];
                    if ((steps & PostProcessSteps.FlipUVs) != 0)
                        uv.Y = 1f - uv.Y;
                    mesh.TextureCoordinateChannels[0].Add(uv);
                }
                if (parts.Length > 2 && parts[2].Length > 0)
                    mesh.Normals.Add(normals[Resolve(parts[2], normals.Count)]);
                corners.Add(mesh.VertexCount - 1);
            }

            if ((steps & PostProcessSteps.Triangulate) == 0 || corners.Count <= 3)
            {
                var face = new Face();
                face.Indices.AddRange(corners);
                mesh.Faces.Add(face);
                return;
            }
            // A polygon is cut into a fan from corner 0, so a pentagon gives (0,1,2), (0,2,3),
            // (0,3,4). That is right only for convex polygons, whereas Assimp's Triangulate step
            // also splits concave ones correctly.
            for (int k = 1; k < corners.Count - 1; k++)
            {
                var face = new Face();
                face.Indices.AddRange(new[] { corners[0], corners[k], corners[k + 1] });
                mesh.Faces.Add(face);
            }
        }

        /// <summary>OBJ indices start at 1; a negative index counts back from the last one read.</summary>
        private static int Resolve(string index, int count)
        {
            int i = int.Parse(index, CultureInfo.InvariantCulture);
            return i < 0 ? count + i : i - 1;
        }

        /// <summary>
        /// Adds up the face normals at each OBJ position whatever the angle between the faces.
        /// Assimp's GenerateSmoothNormals leaves out faces beyond the smoothing angle that
        /// NormalSmoothingAngleConfig sets, and that setting is ignored here.
        /// </summary>
        private static IEnumerable<Vector3> SmoothNormals(Mesh mesh, List<int> positionIndex)
        {
            var sums = new Dictionary<int, Vector3>();
            foreach (var face in mesh.Faces)
            {
                if (face.IndexCount < 3)
                    continue;
                Vector3 a = mesh.Vertices[face.Indices[0]];
                Vector3 n = Vector3.Cross(mesh.Vertices[face.Indices[1]] - a, mesh.Vertices[face.Indices[2]] - a);
                foreach (int i in face.Indices)
                    sums[positionIndex[i]] = sums.GetValueOrDefault(positionIndex[i]) + n;
            }
            foreach (int p in positionIndex)
            {
                Vector3 sum = sums.GetValueOrDefault(p);
                yield return sum == Vector3.Zero ? Vector3.UnitY : Vector3.Normalize(sum);
            }
        }

        /// <summary>A missing MTL file leaves its materials undefined, as a missing name does.</summary>
        private static List<Material> ReadMtl(string path)
        {
            var result = new List<Material>();
            if (!File.Exists(path))
                return result;

            Material? m = null;
            foreach (string rawLine in File.ReadLines(path))
            {
                string[] t = rawLine.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0)
                    continue;
                if (t[0] == "newmtl")
                    result.Add(m = new Material { Name = RestOf(rawLine, t[0]) });
                if (m == null)
                    continue;
                switch (t[0])
                {
                    case "Kd": m.Diffuse = ReadColor(t); break;
                    case "Ka": m.Ambient = ReadColor(t); break;
                    case "Ks": m.Specular = ReadColor(t); break;
                    case "Ns": m.ShininessValue = float.Parse(t[1], CultureInfo.InvariantCulture); break;
                    case "map_Kd": m.Textures[TextureType.Diffuse] = RestOf(rawLine, t[0]); break;
                    case "map_Ks": m.Textures[TextureType.Specular] = RestOf(rawLine, t[0]); break;
                }
            }
            return result;
        }

        private static string RestOf(string line, string keyword) => line.Trim().Substring(keyword.Length).Trim();

        private static Vector3 ReadVector(string[] t)
        {
            float Get(int i) => i < t.Length ? float.Parse(t[i], CultureInfo.InvariantCulture) : 0f;
            return new Vector3(Get(1), Get(2), Get(3));
        }

        private static Vector4 ReadColor(string[] t)
        {
            Vector3 c = ReadVector(t);
            return new Vector4(c, 1f);
        }
    }
}
