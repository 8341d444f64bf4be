using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using AmazingPrincessSarah;

namespace AmazingPrincessSarah
{
    /// <summary>
    /// Slot holding either a loaded texture or a render target. isRenderable decides which one is
    /// handed out.
    /// </summary>
    public class GenericTexture
    {
        //attributi
        private Texture2D tex2d;
        private RenderTarget2D rt2d;
        private bool isRenderable;
        public int width; //indipendente dalla tex2d, rt2d
        public int height; //indipendente dalla tex2d, rt2d

        private Canv Cx;

        //costruttore
        public GenericTexture(Canv _Cx)
        {
            isRenderable = false;
            tex2d = null;
            rt2d = null;

            Cx = _Cx;
        }

        /// <summary>
        /// Disposes the render target, which this slot made, and drops the references. A loaded
        /// texture belongs to the content manager and is not disposed.
        /// </summary>
        public void Free()
        {
            if (rt2d != null) rt2d.Dispose();
            rt2d = null;
            tex2d = null;
        }

        public void Load(string resource_name)
        {
            Free();

            tex2d = Cx.main_prg.Content.Load<Texture2D>(resource_name);
            isRenderable = false;

            width = tex2d.Width;
            height = tex2d.Height;
        }

        public void CreateRenderTarget(int w, int h)
        {
            Free();

            // 16-bit Bgra5551 format with one alpha bit, so alpha in the target is either fully on
            // or fully off.
            rt2d = new RenderTarget2D(Cx.device, w, h, false, SurfaceFormat.Bgra5551, DepthFormat.None);
            isRenderable = true;

            width = rt2d.Width;
            height = rt2d.Height;
        }

        public Texture2D GetTexture()
        {
            if (!isRenderable)
                return tex2d;

            return rt2d;
        }

        /// <summary>
        /// Null for loaded textures, so SetRenderTarget on that slot draws to the back buffer.
        /// </summary>
        public RenderTarget2D GetRenderTarget()
        {
            if (!isRenderable)
                return null;

            return rt2d;
        }
    }
}
