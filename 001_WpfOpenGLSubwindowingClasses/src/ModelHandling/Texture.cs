/*
 * Wraps an OpenGL 2D texture handle together with the file path it came from. LoadFromFile decodes
 * an image file with StbImageSharp into RGBA bytes and uploads it with mipmaps and clamped edges.
 * For a missing or undecodable file, it returns a Texture whose Handle is 0 instead of throwing.
 * Use binds the handle to a chosen texture unit, Dispose deletes it, and the shared Log helper
 * sends messages to the console or to the debug output.
 */
using System;
using System.IO;
using OpenTK.Graphics.OpenGL4;
using StbImageSharp;

namespace WpfOpenGLSubwindowingClasses.ModelHandling
{
    /// <summary>
    /// Represents a loaded texture on the GPU including its path for easy management
    /// </summary>
    public class Texture : IDisposable
    {
        public int Handle
        {
            get; private set;
        }
        public string Path { get; private set; } = "";
        public Texture(int glHandle, string path)
        {
            Handle = glHandle;
            Path = path;
        }
        public static Texture LoadFromFile(string path, bool logging = false, bool logToDebug = false)
        {
            if (!File.Exists(path))
            {
                Log($"Error: Texture file not found at '{path}'", logging, logToDebug);
                return new Texture(0, path); // Return unloaded texture
            }

            int texHandle = 0;
            try { texHandle = GL.GenTexture(); }
            catch (Exception ex)
            {
                if (ex is System.ExecutionEngineException)
                    Log("This is exception should not be thrown by runtime anymore -> unexpected!", logging, logToDebug);
            }
            // The new texture is bound on unit 0, so after this call unit 0 holds it in place of
            // the caller's binding.
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, texHandle);

            // Tell StbImageSharp to flip vertically on load
            StbImage.stbi_set_flip_vertically_on_load(1);

            ImageResult image = null;

            try
            {
                using (var stream = File.OpenRead(path))
                {
                    // ColorComponents.RedGreenBlueAlpha always yields 4 channels for OpenGL's RGBA.
                    image = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
                }
            }
            catch (Exception ex)
            {
                Log($"Error loading image with StbImageSharp from '{path}': {ex.Message}", logging, logToDebug);
                // When decoding fails, the GL texture generated above is deleted before the
                // handle-0 Texture is returned.
                GL.DeleteTexture(texHandle);
                return new Texture(0, path); // Return unloaded texture
            }
            finally
            {
                // Always reset the flag after loading, to avoid affecting future loads
                StbImage.stbi_set_flip_vertically_on_load(0);
            }

            if (image == null)
            {
                Log($"Error: StbImageSharp returned null for '{path}'", logging, logToDebug);
                GL.DeleteTexture(texHandle);
                return new Texture(0, path); // Return unloaded texture
            }
            // Upload with image.Width and image.Height from StbImageSharp's ImageResult
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, image.Width, image.Height,
                0, PixelFormat.Rgba, PixelType.UnsignedByte, image.Data);

            // The minification filter samples mipmaps, so GenerateMipmap below is needed for the
            // texture to be complete and sample correctly.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapLinear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            GL.GenerateMipmap(GenerateMipmapTarget.Texture2D);

            return new Texture(texHandle, path);
        }

        /// <summary>
        /// Also leaves unit as the active texture unit, so later texture bindings target it.
        /// </summary>
        public void Use(TextureUnit unit)
        {
            GL.ActiveTexture(unit);
            GL.BindTexture(TextureTarget.Texture2D, Handle);
        }

        public void Dispose()
        {
            // Handle is zeroed so that a second Dispose does nothing.
            if (Handle != 0)
            {
                GL.DeleteTexture(Handle);
                Handle = 0;
            }
        }
        /// <summary>
        /// With logging off nothing is written; with it on, logToDebug chooses the debug output
        /// over the console.
        /// </summary>
        internal static void Log(string message, bool logging, bool logToDebug)
        {
            if (logging && !logToDebug)
                Console.WriteLine(message);
            else if (logging)
                System.Diagnostics.Debug.WriteLine(message);
        }
    }

}
