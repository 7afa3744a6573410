// Stand-in for OpenTK 4's OpenTK.Graphics.OpenGL4, which the package registry here does not serve.
// Only the calls this project makes, with the enums at OpenGL's own values; each call is handed on
// to Silk.NET.OpenGL, loaded over the IBindingsContext given to LoadBindings.
using System;
using OpenTK.Mathematics;
using Silk.NET.OpenGL;
using SilkGL = Silk.NET.OpenGL.GL;

namespace OpenTK.Graphics.OpenGL4
{
    public enum EnableCap { CullFace = 0x0B44, DepthTest = 0x0B71, Multisample = 0x809D }
    [Flags]
    public enum ClearBufferMask { DepthBufferBit = 0x0100, ColorBufferBit = 0x4000 }
    public enum PrimitiveType { Points = 0x0000, Lines = 0x0001, Triangles = 0x0004 }
    public enum BufferTarget { ArrayBuffer = 0x8892, ElementArrayBuffer = 0x8893 }
    public enum BufferUsageHint { StaticDraw = 0x88E4 }
    public enum VertexAttribPointerType { Float = 0x1406 }
    public enum DrawElementsType { UnsignedInt = 0x1405 }
    public enum TextureUnit { Texture0 = 0x84C0, Texture1 = 0x84C1 }
    public enum TextureTarget { Texture2D = 0x0DE1 }
    public enum GenerateMipmapTarget { Texture2D = 0x0DE1 }
    public enum PixelInternalFormat { Rgba = 0x1908 }
    public enum PixelFormat { Rgba = 0x1908 }
    public enum PixelType { UnsignedByte = 0x1401 }
    public enum TextureParameterName { TextureMagFilter = 0x2800, TextureMinFilter = 0x2801, TextureWrapS = 0x2802, TextureWrapT = 0x2803 }
    public enum TextureMinFilter { LinearMipmapLinear = 0x2703 }
    public enum TextureMagFilter { Linear = 0x2601 }
    public enum TextureWrapMode { ClampToEdge = 0x812F }
    public enum ShaderType { FragmentShader = 0x8B30, VertexShader = 0x8B31 }
    public enum ShaderParameter { CompileStatus = 0x8B81 }
    public enum GetProgramParameterName { LinkStatus = 0x8B82 }

    public static unsafe class GL
    {
        private static SilkGL _gl = null!;

        public static void LoadBindings(IBindingsContext context) => _gl = SilkGL.GetApi(context.GetProcAddress);

        private static GLEnum E(Enum value) => (GLEnum)Convert.ToInt32(value);

        public static void ClearColor(float r, float g, float b, float a) => _gl.ClearColor(r, g, b, a);
        public static void ClearColor(Color4 c) => _gl.ClearColor(c.R, c.G, c.B, c.A);
        public static void Clear(ClearBufferMask mask) => _gl.Clear((uint)mask);
        public static void Enable(EnableCap cap) => _gl.Enable(E(cap));
        public static void Disable(EnableCap cap) => _gl.Disable(E(cap));
        public static void Viewport(int x, int y, int width, int height) => _gl.Viewport(x, y, (uint)width, (uint)height);
        public static void LineWidth(float width) => _gl.LineWidth(width);

        public static int GenVertexArray() => (int)_gl.GenVertexArray();
        public static void BindVertexArray(int array) => _gl.BindVertexArray((uint)array);
        public static void DeleteVertexArray(int array) => _gl.DeleteVertexArray((uint)array);
        public static int GenBuffer() => (int)_gl.GenBuffer();
        public static void BindBuffer(BufferTarget target, int buffer) => _gl.BindBuffer(E(target), (uint)buffer);
        public static void DeleteBuffer(int buffer) => _gl.DeleteBuffer((uint)buffer);

        public static void BufferData<T>(BufferTarget target, int size, T[] data, BufferUsageHint usage) where T : unmanaged
        {
            fixed (T* p = data)
                _gl.BufferData(E(target), (nuint)size, p, E(usage));
        }

        public static void EnableVertexAttribArray(int index) => _gl.EnableVertexAttribArray((uint)index);

        public static void VertexAttribPointer(int index, int size, VertexAttribPointerType type, bool normalized, int stride, int offset) =>
            _gl.VertexAttribPointer((uint)index, size, E(type), normalized, (uint)stride, (void*)offset);

        public static void DrawElements(PrimitiveType mode, int count, DrawElementsType type, int offset) =>
            _gl.DrawElements(E(mode), (uint)count, E(type), (void*)offset);

        public static void DrawArrays(PrimitiveType mode, int first, int count) => _gl.DrawArrays(E(mode), first, (uint)count);

        public static int GenTexture() => (int)_gl.GenTexture();
        public static void ActiveTexture(TextureUnit unit) => _gl.ActiveTexture(E(unit));
        public static void BindTexture(TextureTarget target, int texture) => _gl.BindTexture(E(target), (uint)texture);
        public static void DeleteTexture(int texture) => _gl.DeleteTexture((uint)texture);
        public static void TexParameter(TextureTarget target, TextureParameterName name, int value) => _gl.TexParameter(E(target), E(name), value);
        public static void GenerateMipmap(GenerateMipmapTarget target) => _gl.GenerateMipmap(E(target));

        public static void TexImage2D<T>(TextureTarget target, int level, PixelInternalFormat internalFormat, int width, int height,
            int border, PixelFormat format, PixelType type, T[] pixels) where T : unmanaged
        {
            fixed (T* p = pixels)
                _gl.TexImage2D(E(target), level, (int)internalFormat, (uint)width, (uint)height, border, E(format), E(type), p);
        }

        public static int CreateShader(ShaderType type) => (int)_gl.CreateShader(E(type));
        public static void ShaderSource(int shader, string source) => _gl.ShaderSource((uint)shader, source);
        public static void CompileShader(int shader) => _gl.CompileShader((uint)shader);
        public static void GetShader(int shader, ShaderParameter name, out int value) => _gl.GetShader((uint)shader, E(name), out value);
        public static string GetShaderInfoLog(int shader) => _gl.GetShaderInfoLog((uint)shader);
        public static void DeleteShader(int shader) => _gl.DeleteShader((uint)shader);

        public static int CreateProgram() => (int)_gl.CreateProgram();
        public static void AttachShader(int program, int shader) => _gl.AttachShader((uint)program, (uint)shader);
        public static void DetachShader(int program, int shader) => _gl.DetachShader((uint)program, (uint)shader);
        public static void LinkProgram(int program) => _gl.LinkProgram((uint)program);
        public static void GetProgram(int program, GetProgramParameterName name, out int value) => _gl.GetProgram((uint)program, E(name), out value);
        public static string GetProgramInfoLog(int program) => _gl.GetProgramInfoLog((uint)program);
        public static void UseProgram(int program) => _gl.UseProgram((uint)program);
        public static void DeleteProgram(int program) => _gl.DeleteProgram((uint)program);

        public static int GetUniformLocation(int program, string name) => _gl.GetUniformLocation((uint)program, name);
        public static void Uniform1(int location, int value) => _gl.Uniform1(location, value);
        public static void Uniform1(int location, float value) => _gl.Uniform1(location, value);
        public static void Uniform3(int location, Vector3 v) => _gl.Uniform3(location, v.X, v.Y, v.Z);
        public static void Uniform4(int location, Vector4 v) => _gl.Uniform4(location, v.X, v.Y, v.Z, v.W);

        /// <summary>
        /// Uploads the 16 floats row by row; without transpose GLSL sees the transposed matrix,
        /// so the shader multiplies column vectors (proj * view * ... * pos).
        /// </summary>
        public static void UniformMatrix4(int location, bool transpose, ref Matrix4 matrix)
        {
            fixed (System.Numerics.Matrix4x4* p = &matrix.Value)
                _gl.UniformMatrix4(location, 1, transpose, (float*)p);
        }
    }
}
