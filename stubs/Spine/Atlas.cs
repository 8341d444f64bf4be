// Stand-in for the Spine runtime (not served as a package), written from the game's calls.
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Spine
{
    public interface TextureLoader
    {
        void Load(AtlasPage page, String path);
        void Unload(Object texture);
    }

    public class AtlasPage
    {
        public Object texture;
        public int width;
        public int height;
    }

    public class Atlas
    {
        /// <summary>
        /// Reads a libGDX/Spine .atlas text file: a page starts at the top or after a blank line
        /// with its image file name, which is loaded from beside the atlas; the page fields and
        /// regions that follow are skipped, since nothing looks them up.
        /// </summary>
        public Atlas(String path, TextureLoader textureLoader)
        {
            String folder = path.Substring(0, Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\')) + 1);
            using (StreamReader reader = new StreamReader(TitleContainer.OpenStream(path)))
            {
                bool isPageNext = true;
                String line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0)
                    {
                        isPageNext = true;
                    }
                    else if (isPageNext)
                    {
                        textureLoader.Load(new AtlasPage(), folder + line);
                        isPageNext = false;
                    }
                }
            }
        }
    }

    public static class Util
    {
        public static Texture2D LoadTexture(GraphicsDevice device, String path)
        {
            using (Stream input = TitleContainer.OpenStream(path))
            {
                return Texture2D.FromStream(device, input);
            }
        }
    }
}
