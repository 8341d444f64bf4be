/*
 * Loads Spine atlas page textures through an XNA graphics device and disposes of them again.
 */
using System;
using Microsoft.Xna.Framework.Graphics;

namespace Spine
{
    public class XnaTextureLoader : TextureLoader
    {
        private GraphicsDevice device;

        public XnaTextureLoader(GraphicsDevice device)
        {
            this.device = device;
        }

        #region TextureLoader implementation

        /// <summary>
        /// Stores the loaded texture on the page along with its pixel size.
        /// </summary>
        public void Load(AtlasPage page, String path)
        {
            var texture = Util.LoadTexture(device, path);
            page.texture = texture;
            page.width = texture.Width;
            page.height = texture.Height;
        }

        /// <summary>
        /// The object must be a Texture2D, such as the one Load stores on the page.
        /// </summary>
        public void Unload(Object texture)
        {
            ((Microsoft.Xna.Framework.Graphics.Texture2D)texture).Dispose();
        }

        #endregion
    }
}
