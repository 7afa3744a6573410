/*
 * Holds one drawable piece of geometry: an interleaved vertex array, an index array, material
 * colors and at most one diffuse and one specular texture handle. CreateGpuBuffers copies the
 * CPU-side arrays into a VAO with a vertex buffer and an element buffer. After that, Draw sets the
 * transform and material uniforms, binds the textures to units 0 and 1, issues one indexed draw
 * and unbinds again. The VAO handle doubles as the flag that upload happened, and Dispose deletes
 * the buffers and textures and zeroes their handles. Every GL call here needs a current OpenGL
 * context on the calling thread.
 */
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using WpfOpenGLSubwindowingClasses.Shader;
using AssimpMesh = Assimp.Mesh;

namespace WpfOpenGLSubwindowingClasses.ModelHandling
{
    public sealed class Mesh : IDisposable
    {
        public string Name { get; set; } = string.Empty;

        // Vertex format: position, normal, color, texcoord
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Vertex
        {
            /// <summary>
            /// With Pack = 1 the struct is 11 tightly packed floats: Position at byte 0, Normal at
            /// 12, Color at 24 and TexCoord at 36, so each vertex takes 44 bytes, which is the
            /// stride CreateGpuBuffers gives to OpenGL.
            /// </summary>
            public Vector3 Position;
            public Vector3 Normal;
            public Vector3 Color;
            public Vector2 TexCoord;

            public Vertex(Vector3 pos, Vector3 normal, Vector3 color, Vector2 uv)
            {
                Position = pos;
                Normal = normal;
                Color = color;
                TexCoord = uv;
            }
        }

        // CPU-side data
        public Vertex[] Vertices { get; set; } = Array.Empty<Vertex>();
        /// <summary>
        /// Each entry is a position in Vertices, three per triangle for the default draw mode; the
        /// values are uploaded as 4-byte integers and read by the GPU as unsigned ints.
        /// </summary>
        public int[] Indices { get; set; } = Array.Empty<int>();

        // GPU handles
        private int _vao;
        private int _vbo;
        private int _ebo;

        // Material index from the imported scene
        public int MaterialIndex { get; set; } = -1;

        // Texture support (one diffuse/specular slot each)
        public string? DiffuseTexturePath { get; set; }
        /// <summary>
        /// Zero means no texture: Draw then clears unit 0 and sets hasDiffuseTexture to false.
        /// </summary>
        public int DiffuseTextureHandle { get; set; }

        public string? SpecularTexturePath { get; set; }
        public int SpecularTextureHandle { get; set; }

        // Material properties
        public Color4 AmbientColor { get; set; } = new Color4(0.2f, 0.2f, 0.2f, 1.0f);
        public Color4 DiffuseColor { get; set; } = new Color4(0.8f, 0.8f, 0.8f, 1.0f);
        public Color4 SpecularColor { get; set; } = new Color4(0.0f, 0.0f, 0.0f, 1.0f);
        public float Shininess { get; set; } = 32.0f;

        /// <summary>
        /// Only the VAO handle is tested, because CreateGpuBuffers generates all three handles
        /// together and Dispose zeroes them.
        /// </summary>
        public bool HasGpuBuffers => _vao != 0;

        /// <summary>
        /// Creates VAO/VBO/EBO and uploads CPU-side Vertices/Indices.
        /// </summary>
        public void CreateGpuBuffers()
        {
            // A second call returns at once, so edits to Vertices or Indices after upload are not
            // sent to the GPU; an empty array leaves the mesh without buffers, and Draw then skips
            // it.
            if (HasGpuBuffers || Vertices.Length == 0 || Indices.Length == 0)
                return;

            _vao = GL.GenVertexArray();
            _vbo = GL.GenBuffer();
            _ebo = GL.GenBuffer();

            // The VAO is bound first so that the element buffer binding and the attribute layouts
            // below are recorded in it.
            GL.BindVertexArray(_vao);

            // Vertices
            GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
            // For example, 1000 vertices at 44 bytes each give 44000 bytes.
            var vertBytes = Vertices.Length * Unsafe.SizeOf<Vertex>();
            GL.BufferData(BufferTarget.ArrayBuffer, vertBytes, Vertices, BufferUsageHint.StaticDraw);

            // Indices
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, _ebo);
            int idxBytes = Indices.Length * sizeof(int);
            GL.BufferData(BufferTarget.ElementArrayBuffer, idxBytes, Indices, BufferUsageHint.StaticDraw);

            // Vertex attributes
            int sizeOfVertex = Unsafe.SizeOf<Vertex>();

            // Offsets come from the marshalled layout, so they stay correct if the Vertex fields
            // are reordered.
            int offsetPos      = (int)Marshal.OffsetOf<Vertex>(nameof(Vertex.Position));
            int offsetNormal   = (int)Marshal.OffsetOf<Vertex>(nameof(Vertex.Normal));
            int offsetColor    = (int)Marshal.OffsetOf<Vertex>(nameof(Vertex.Color));
            int offsetTexCoord = (int)Marshal.OffsetOf<Vertex>(nameof(Vertex.TexCoord));

            // Locations 0 to 3 carry position, normal, color and texture coordinate, and the
            // vertex shader's inputs have to use the same locations.
            GL.EnableVertexAttribArray(0);
            GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false,
                sizeOfVertex, offsetPos);

            GL.EnableVertexAttribArray(1);
            GL.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false,
                sizeOfVertex, offsetNormal);

            GL.EnableVertexAttribArray(2);
            GL.VertexAttribPointer(2, 3, VertexAttribPointerType.Float, false,
                sizeOfVertex, offsetColor);

            GL.EnableVertexAttribArray(3);
            GL.VertexAttribPointer(3, 2, VertexAttribPointerType.Float, false,
                sizeOfVertex, offsetTexCoord);

            // The VAO is unbound before any further buffer binding so it keeps its element buffer;
            // the array buffer binding is not VAO state and can be cleared afterwards.
            GL.BindVertexArray(0);
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
        }

        /// <summary>
        /// Draws the mesh using the currently bound shader program.
        /// Drawmode can be optionally overridden
        /// </summary>
        public void Draw(
            Shader.Shader shader, 
            Matrix4 M, 
            Vector3 translation, 
            Quaternion rotation, 
            Vector3 scale, 
            PrimitiveType? drawModeOverride = null)
        {
            // Meshes that never got buffers, for example because they were empty, are skipped
            // without error.
            if (!HasGpuBuffers)
                return;
        
            if(drawModeOverride is null)
                drawModeOverride = PrimitiveType.Triangles;

            // Per-mesh model transform
            Matrix4 translationM = Matrix4.CreateTranslation(translation);
            Matrix4 rotationM = Matrix4.CreateFromQuaternion(rotation);
            Matrix4 scaleM = Matrix4.CreateScale(scale);

            // The three parts and M go to the shader as separate uniforms, so the order in which
            // they are combined is decided in the shader.
            shader.SetMatrix4("translation", translationM);
            shader.SetMatrix4("rotation", rotationM);
            shader.SetMatrix4("scale", scaleM);
            shader.SetMatrix4("model", M);

            // Material uniforms
            shader.SetVector4("material_ambient",  (Vector4)AmbientColor);
            shader.SetVector4("material_diffuse",  (Vector4)DiffuseColor);
            shader.SetVector4("material_specular", (Vector4)SpecularColor);
            shader.SetFloat("material_shininess",  Shininess);

            // Diffuse texture → unit 0
            bool hasDiffuseTexture = DiffuseTextureHandle != 0;
            shader.SetBool("hasDiffuseTexture", hasDiffuseTexture);

            if (hasDiffuseTexture)
            {
                GL.ActiveTexture(TextureUnit.Texture0);
                GL.BindTexture(TextureTarget.Texture2D, DiffuseTextureHandle);
                shader.SetInt("diffuse0", 0);
            }
            else
            {
                // Unit 0 is cleared when there is no texture, so a texture left by an earlier mesh
                // is not sampled.
                GL.ActiveTexture(TextureUnit.Texture0);
                GL.BindTexture(TextureTarget.Texture2D, 0);
            }

            // Specular texture → unit 1
            bool hasSpecularTexture = SpecularTextureHandle != 0;
            shader.SetBool("hasSpecularTexture", hasSpecularTexture);

            if (hasSpecularTexture)
            {
                GL.ActiveTexture(TextureUnit.Texture1);
                GL.BindTexture(TextureTarget.Texture2D, SpecularTextureHandle);
                shader.SetInt("specular0", 1);
            }
            else
            {
                GL.ActiveTexture(TextureUnit.Texture1);
                GL.BindTexture(TextureTarget.Texture2D, 0);
            }

            GL.BindVertexArray(_vao);
            // The element count is the current length of the CPU-side Indices array, so that array
            // has to stay the one that was uploaded.
            GL.DrawElements(drawModeOverride.Value, Indices.Length, DrawElementsType.UnsignedInt, 0);
            GL.BindVertexArray(0);

            // Unbind textures
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, 0);

            GL.ActiveTexture(TextureUnit.Texture1);
            GL.BindTexture(TextureTarget.Texture2D, 0);
        }

        public void Dispose()
        {
            // Each handle is zeroed after deletion, so a second Dispose deletes nothing again and
            // HasGpuBuffers turns false.
            if (_vao != 0)
            {
                GL.DeleteVertexArray(_vao);
                _vao = 0;
            }

            if (_vbo != 0)
            {
                GL.DeleteBuffer(_vbo);
                _vbo = 0;
            }

            if (_ebo != 0)
            {
                GL.DeleteBuffer(_ebo);
                _ebo = 0;
            }

            if (DiffuseTextureHandle != 0)
            {
                GL.DeleteTexture(DiffuseTextureHandle);
                DiffuseTextureHandle = 0;
            }

            if (SpecularTextureHandle != 0)
            {
                GL.DeleteTexture(SpecularTextureHandle);
                SpecularTextureHandle = 0;
            }
        }
    }
}
