using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StbImageSharp;

namespace WpfOpenGLSubwindowingClasses.ModelHandling
{
    /// <summary>
    /// A process-wide cache keyed by the exact path string. Two different spellings of the same
    /// file load it twice.
    /// </summary>
    public static class TextureManager
    {
        private static List<Texture> _textures = new List<Texture>();
        /// <summary>
        /// All the textures handled by this manager
        /// </summary>
        public static IReadOnlyList<Texture> Textures => _textures;
        #region Standard Texture Loading
        /// <summary>
        /// Loads texture from file, if it isnt loaded yet otherwise it returns the existing texture
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static Texture LoadTextureFromFile(string path)
        {
            // Failed loads (handle 0) are cached too, so such a path is not retried until it is
            // removed.
            Texture tex = Textures.FirstOrDefault(x => x.Path == path);
            if (tex != null)
            {
                return tex;
            }
            else
            {
                tex = Texture.LoadFromFile(path);
                AddTexture(tex);
                return tex;
            }
        }
        #endregion

        #region Management Methods
        /// <summary>
        /// Registers a texture with the manager if there is no texture with the same path yet.
        /// </summary>
        public static void AddTexture(Texture texture)
        {
            // A texture whose path is already registered is ignored, even if it is a different
            // instance.
            if (_textures.Any(x => x.Path == texture.Path))
                return;
            if (!_textures.Contains(texture))
            {
                _textures.Add(texture);
            }
        }
        /// <summary>
        /// Removes a texture from the manager
        /// </summary>
        public static void RemoveTexture(Texture texture)
        {
            // Removal does not call Dispose, so the GL texture stays allocated.
            _textures.Remove(texture);
        }
        /// <summary>
        /// Removes an existing texture from the manager by searching for its filepath.
        /// </summary>
        /// <param name="path"></param>
        public static void RemoveTexture(string path)
        {
            Texture? tex = _textures.FirstOrDefault(x => x.Path == path);
            if(tex is null) 
                return;
            _textures.Remove(tex);
        }
        #endregion

    }
}
