using System;
using System.IO;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using WpfOpenGLSubwindowingClasses.ModelHandling;

namespace WpfOpenGLSubwindowingClasses.Shader
{
    /// <summary>
    /// A linked program of one vertex and one fragment shader read from GLSL files. Uniforms are set
    /// by name on this program, so it must be in use. Every GL call here needs a current context.
    /// </summary>
    public class Shader : IDisposable
    {
        public int Handle { get; private set; }

        /// <summary>
        /// A compile or link failure is logged, not thrown; the program then draws nothing.
        /// </summary>
        public Shader(string vertexPath, string fragmentPath, bool logging = false, bool logToDebug = false)
        {
            int vertex = Compile(ShaderType.VertexShader, vertexPath, logging, logToDebug);
            int fragment = Compile(ShaderType.FragmentShader, fragmentPath, logging, logToDebug);

            Handle = GL.CreateProgram();
            GL.AttachShader(Handle, vertex);
            GL.AttachShader(Handle, fragment);
            GL.LinkProgram(Handle);

            GL.GetProgram(Handle, GetProgramParameterName.LinkStatus, out int linked);
            if (linked == 0)
                Texture.Log($"Error linking shader program '{vertexPath}', '{fragmentPath}': {GL.GetProgramInfoLog(Handle)}", logging, logToDebug);

            // The program keeps what it needs, so the shader objects can go.
            GL.DetachShader(Handle, vertex);
            GL.DetachShader(Handle, fragment);
            GL.DeleteShader(vertex);
            GL.DeleteShader(fragment);
        }

        private static int Compile(ShaderType type, string path, bool logging, bool logToDebug)
        {
            int shader = GL.CreateShader(type);
            GL.ShaderSource(shader, File.ReadAllText(path));
            GL.CompileShader(shader);

            GL.GetShader(shader, ShaderParameter.CompileStatus, out int compiled);
            if (compiled == 0)
                Texture.Log($"Error compiling {type} '{path}': {GL.GetShaderInfoLog(shader)}", logging, logToDebug);
            return shader;
        }

        public void Use()
        {
            GL.UseProgram(Handle);
        }

        public void SetMatrix4(string name, Matrix4 matrix)
        {
            GL.UniformMatrix4(GL.GetUniformLocation(Handle, name), false, ref matrix);
        }

        public void SetVector3(string name, Vector3 value)
        {
            GL.Uniform3(GL.GetUniformLocation(Handle, name), value);
        }

        public void SetVector4(string name, Vector4 value)
        {
            GL.Uniform4(GL.GetUniformLocation(Handle, name), value);
        }

        public void SetFloat(string name, float value)
        {
            GL.Uniform1(GL.GetUniformLocation(Handle, name), value);
        }

        public void SetInt(string name, int value)
        {
            GL.Uniform1(GL.GetUniformLocation(Handle, name), value);
        }

        public void SetBool(string name, bool value)
        {
            SetInt(name, value ? 1 : 0);
        }

        /// <summary>
        /// The handle is zeroed, so a second call deletes nothing.
        /// </summary>
        public void Dispose()
        {
            if (Handle != 0)
            {
                GL.DeleteProgram(Handle);
                Handle = 0;
            }
        }
    }
}
