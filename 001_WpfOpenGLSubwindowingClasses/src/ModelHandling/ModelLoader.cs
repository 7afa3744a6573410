/*
 * Turns a 3D model file into a Model. It imports the file with Assimp, copies each imported mesh's
 * positions, normals, first UV channel and first color channel into Mesh vertices, flattens the
 * faces into a triangle index list and copies the material colors. For each material, it looks on
 * disk for the diffuse and specular texture files and can load them through TextureManager. Load
 * fills only CPU-side data and texture handles; the meshes' GPU buffers are created elsewhere.
 * Diagnostics go through Texture.Log, controlled by Logging and LogToDebug.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OpenTK.Mathematics;
using WpfOpenGLSubwindowingClasses.Shader;
using Assimp;
using AssimpMesh = Assimp.Mesh;
using AssimpMaterial = Assimp.Material;

namespace WpfOpenGLSubwindowingClasses.ModelHandling
{
    public sealed class ModelLoader
    {
        public ModelLoader(bool logging = false, bool logToDebug = false)
        {
            Logging = logging;
            LogToDebug = logToDebug;
        }

        public bool Logging { get; set; } = false;
        public bool LogToDebug { get; set; } = false;

        /// <summary>
        /// Throws ArgumentException for a blank path and FileNotFoundException for a missing file
        /// before any import work. With loadTextures false, the resolved texture paths are still
        /// recorded, but the handles stay 0.
        /// </summary>
        public Model Load(string objPath, bool loadTextures = true)
        {
            if (string.IsNullOrWhiteSpace(objPath))
                throw new ArgumentException("Pfad ist leer.", nameof(objPath));

            if (!File.Exists(objPath))
                throw new FileNotFoundException("Obj-Datei nicht gefunden.", objPath);

            // Relative texture paths from the materials are resolved against this folder.
            string baseDir = Path.GetDirectoryName(objPath)!;

            using var context = new AssimpContext();

            // Global import properties for better FBX handling
            context.SetConfig(new Assimp.Configs.FBXImportCamerasConfig(false));
            context.SetConfig(new Assimp.Configs.NormalSmoothingAngleConfig(60.0f));

            // Triangulate should leave only triangles. PreTransformVertices bakes the scene's node
            // transforms into the mesh vertices, so no hierarchy is needed. JoinIdenticalVertices
            // lets the index buffer share vertices, and FlipUVs flips the V coordinate.
            PostProcessSteps postProcessSteps =
                PostProcessSteps.CalculateTangentSpace |
                PostProcessSteps.JoinIdenticalVertices |
                PostProcessSteps.Triangulate |
                PostProcessSteps.GenerateSmoothNormals |
                PostProcessSteps.PreTransformVertices |
                PostProcessSteps.ImproveCacheLocality |
                PostProcessSteps.OptimizeMeshes |
                PostProcessSteps.FlipUVs;

            Scene scene = null;

            try
            {
                // A failed import ends in an InvalidOperationException that carries its cause.
                scene = context.ImportFile(objPath, postProcessSteps);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Import failed: {ex.Message}", ex);
            }

            // A scene without meshes is rejected, so a returned Model always has at least one
            // mesh.
            if (scene == null || scene.MeshCount == 0)
                throw new InvalidOperationException(
                    "Import has no meshes.");

            var meshes = new List<Mesh>(scene.MeshCount);

            for (int m = 0; m < scene.MeshCount; m++)
            {
                AssimpMesh am = scene.Meshes[m];

                // An unnamed mesh is named after its position in the scene, so the third one
                // becomes Mesh_2.
                var mesh = new Mesh
                {
                    Name = string.IsNullOrEmpty(am.Name) ? $"Mesh_{m}" : am.Name,
                    MaterialIndex = am.MaterialIndex
                };

                var vertices = new Mesh.Vertex[am.VertexCount];

                for (int i = 0; i < am.VertexCount; i++)
                {
                    Vector3 pos = ToVec3(am.Vertices[i]);

                    // Missing data falls back for each vertex: the normal points straight up
                    // (0,1,0), the texture coordinate is (0,0) and the color is white. Only the
                    // first UV and color channels are read, and the color's alpha is dropped.
                    Vector3 normal = am.HasNormals
                        ? ToVec3(am.Normals[i])
                        : Vector3.UnitY;

                    Vector2 uv = Vector2.Zero;
                    if (am.HasTextureCoords(0))
                    {
                        var tc = am.TextureCoordinateChannels[0][i];
                        uv = new Vector2(tc.X, tc.Y);
                    }

                    Vector3 color = Vector3.One;
                    if (am.HasVertexColors(0))
                    {
                        var vc = am.VertexColorChannels[0][i];
                        color = new Vector3(vc.X, vc.Y, vc.Z);
                    }

                    vertices[i] = new Mesh.Vertex(pos, normal, color, uv);
                }

                // Indices: triangulate faces
                var indices = new List<int>(am.FaceCount * 3);

                // Faces with three indices are copied as they are. Larger polygons are split as a
                // fan from their first corner, so a quad a,b,c,d gives the triangles (a,b,c) and
                // (a,c,d). Points and lines with fewer than three indices are dropped.
                for (int f = 0; f < am.FaceCount; f++)
                {
                    Face face = am.Faces[f];
                    if (face.IndexCount == 3)
                    {
                        indices.Add(face.Indices[0]);
                        indices.Add(face.Indices[1]);
                        indices.Add(face.Indices[2]);
                    }
                    else if (face.IndexCount > 3)
                    {
                        // Fan triangulation, if Triangulate not done
                        for (int k = 1; k < face.IndexCount - 1; k++)
                        {
                            indices.Add(face.Indices[0]);
                            indices.Add(face.Indices[k]);
                            indices.Add(face.Indices[k + 1]);
                        }
                    }
                }

                mesh.Vertices = vertices;
                mesh.Indices = indices.ToArray();

                // Materials / textures
                if (am.MaterialIndex >= 0 && am.MaterialIndex < scene.MaterialCount)
                {
                    AssimpMaterial mat = scene.Materials[am.MaterialIndex];

                    // Colors
                    if (mat.HasColorDiffuse)
                    {
                        // A color the material lacks leaves the matching Mesh default in place;
                        // alpha comes from the material color's fourth component.
                        var d = mat.ColorDiffuse;
                        mesh.DiffuseColor = new Color4(d.X, d.Y, d.Z, d.W);
                        Log($"Material '{mat.Name}' Diffuse Color (Kd): {mesh.DiffuseColor}");
                    }
                    else
                    {
                        Log($"Material '{mat.Name}' has no Diffuse Color (Kd), using default.");
                    }
                    if (mat.HasColorAmbient)
                    {
                        var a = mat.ColorAmbient;
                        mesh.AmbientColor = new Color4(a.X, a.Y, a.Z, a.W);
                        Log($"Material '{mat.Name}' Ambient Color (Ka): {mesh.AmbientColor}");
                    }
                    else
                    {
                        Log($"Material '{mat.Name}' has no Ambient Color (Ka), using default.");
                    }
                    if (mat.HasColorSpecular)
                    {
                        var s = mat.ColorSpecular;
                        mesh.SpecularColor = new Color4(s.X, s.Y, s.Z, s.W);
                        Log($"Material '{mat.Name}' Specular Color (Ks): {mesh.SpecularColor}");
                    }
                    else
                    {
                        Log($"Material '{mat.Name}' has no Specular Color (Ks), using default.");
                    }
                    if (mat.HasShininess)
                    {
                        mesh.Shininess = mat.Shininess;
                        Log($"Material '{mat.Name}' Shininess (Ns): {mesh.Shininess}");
                    }
                    else
                    {
                        Log($"Material '{mat.Name}' has no Shininess (Ns), using default.");
                    }

                    // Diffuse texture
                    string? diffusePath = TryResolveTexturePath(mat, TextureType.Diffuse, baseDir, Logging, LogToDebug);
                    // The path is stored even when loading is off or fails, so the mesh still
                    // records which file its material names.
                    if (diffusePath != null)
                    {
                        mesh.DiffuseTexturePath = diffusePath;
                        if (loadTextures)
                        {
                            try
                            {
                                // TextureManager returns the already registered Texture for the
                                // same path, so meshes that use one file share one GL handle. A
                                // file that cannot be read comes back with handle 0 instead of an
                                // exception.
                                var tex = TextureManager.LoadTextureFromFile(diffusePath);
                                mesh.DiffuseTextureHandle = tex.Handle;
                            }
                            catch (Exception ex)
                            {
                                // The exception is logged, and the mesh falls back to drawing
                                // without this texture.
                                Log($"Error loading diffuse texture '{diffusePath}': {ex.Message}");
                                mesh.DiffuseTextureHandle = 0;
                            }
                        }
                    }

                    // Specular texture
                    string? specularPath = TryResolveTexturePath(mat, TextureType.Specular, baseDir, Logging, LogToDebug);
                    if (specularPath != null)
                    {
                        mesh.SpecularTexturePath = specularPath;
                        if (loadTextures)
                        {
                            try
                            {
                                var tex = TextureManager.LoadTextureFromFile(specularPath);
                                mesh.SpecularTextureHandle = tex.Handle;
                            }
                            catch (Exception ex)
                            {
                                Log($"Error loading specular texture '{specularPath}': {ex.Message}");
                                mesh.SpecularTextureHandle = 0;
                            }
                        }
                    }
                }

                meshes.Add(mesh);
            }
            // The Model keeps the given path and starts with identity transforms; each mesh still
            // needs its GPU buffers created before it can be drawn.
            return new Model(objPath, meshes);
        }
        /// <summary>
        /// Converts Assimp's System.Numerics vector to an OpenTK vector, component by component.
        /// </summary>
        static Vector3 ToVec3(System.Numerics.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

        /// <summary>
        /// Returns null when the material names no texture of this type, when the name is blank or
        /// starts with an asterisk, or when none of the three lookups finds a file. Only the
        /// texture at index 0 of the type is considered.
        /// </summary>
        private static string? TryResolveTexturePath(
            AssimpMaterial mat,
            TextureType type,
            string baseDir,
            bool logging = false,
            bool logToDebug = false)
        {
            Log($"--- Resolving texture for type: {type} ---", logging, logToDebug);

            if (mat.GetMaterialTextureCount(type) <= 0)
            {
                Log($"No textures of type {type} found in material.", logging, logToDebug);
                return null;
            }

            if (mat.GetMaterialTexture(type, 0, out var slot))
            {
                string raw = slot.FilePath;
                Log($"Raw texture path from material: '{raw}'", logging, logToDebug);

                if (string.IsNullOrWhiteSpace(raw))
                {
                    Log("Raw texture path is null or whitespace.", logging, logToDebug);
                    return null;
                }

                // Names starting with an asterisk point at textures embedded in the scene rather
                // than at files, so they count as no texture here.
                if (raw.StartsWith("*"))
                {
                    Log("Raw texture path starts with an asterisk (Assimp internal reference).", logging, logToDebug);
                    return null;
                }

                // 1) As-is
                string candidate1 = Path.IsPathRooted(raw) ? raw : Path.Combine(baseDir, raw);
                Log($"Candidate 1 path: '{candidate1}'", logging, logToDebug);
                if (File.Exists(candidate1))
                {
                    Log($"Found texture at candidate 1: '{candidate1}'", logging, logToDebug);
                    return candidate1;
                }
                Log("Candidate 1 not found.", logging, logToDebug);

                // 2) Normalized separators
                string normalized = raw.Replace('\\', Path.DirectorySeparatorChar)
                                       .Replace('/', Path.DirectorySeparatorChar);
                string candidate2 = Path.Combine(baseDir, normalized);
                Log($"Candidate 2 path (normalized): '{candidate2}'", logging, logToDebug);
                if (File.Exists(candidate2))
                {
                    Log($"Found texture at candidate 2: '{candidate2}'", logging, logToDebug);
                    return candidate2;
                }
                Log("Candidate 2 not found.", logging, logToDebug);

                // 3) Filename only, search in baseDir and subdirs
                string fileName = Path.GetFileName(raw);
                Log($"Searching for file name '{fileName}' in '{baseDir}' and subdirectories.", logging, logToDebug);
                try
                {
                    foreach (var candidate in Directory.EnumerateFiles(baseDir, "*.*", SearchOption.AllDirectories))
                    {
                        if (string.Equals(Path.GetFileName(candidate), fileName, StringComparison.OrdinalIgnoreCase))
                        {
                            Log($"Found texture by filename search: '{candidate}'", logging, logToDebug);
                            return candidate;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log($"Error during directory enumeration for texture: {ex.Message}", logging, logToDebug);
                }
                Log($"File name '{fileName}' not found in '{baseDir}' or subdirectories.", logging, logToDebug);
            }
            else
            {
                Log($"Failed to get material texture slot for type {type}.", logging, logToDebug);
            }

            Log($"--- Failed to resolve texture path for type: {type} ---", logging, logToDebug);
            return null;
        }
        /// <summary>
        /// Writes only when Logging is on: to the debug output with LogToDebug on, else to the
        /// console.
        /// </summary>
        private void Log(string message)
        {
            Texture.Log(message, Logging, LogToDebug);
        }

        /// <summary>
        /// Static overload for the static path resolver, which cannot read the instance flags and
        /// so gets them passed in.
        /// </summary>
        private static void Log(string message, bool logging, bool logToDebug)
        {
            Texture.Log(message, logging, logToDebug);
        }
    }
}
