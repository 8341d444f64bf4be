/*
 * Wraps the XNA graphics device to give the game a fixed 640 by 360 virtual screen with numbered
 * texture slots, bitmap fonts, sprite drawing, a few 3D model and quad calls, a pausable clock, a
 * seeded random source and small integer math helpers. The constructor creates the device manager,
 * then InitScreen sets the resolution, fills every texture slot and loads the fonts into the first
 * slots. Sprite calls must run between SpriteDrawBegin and SpriteDrawEnd. Inside that span,
 * DrawSpriteCropped multiplies positions by 1000 and the matrix given to Begin scales them back to
 * pixels. Tint factors, scratch rectangles and the origin vector are shared fields that every draw
 * call reads.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.IO;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;

namespace AmazingPrincessSarah
{
    public class Canv
    {
        /// <summary>
        /// Number of font slots; InitScreen loads font files numbered 1 to 5 into font slots 0 to 4
        /// and their images into texture slots 0 to 4.
        /// </summary>
        public const int MAX_FONT = 5;

        public const float PI = (float)Math.PI;

        /// <summary>
        /// Size of the virtual screen in sprite units; spriteBatch_scalingmatrix stretches this
        /// width across the real viewport width.
        /// </summary>
        public const int MaxX = 640;
        public const int MaxY = 360;

        public const int MaxXH = MaxX / 2;
        public const int MaxYH = MaxY / 2;

        /// <summary>
        /// Safe-area bounds at 10% and 90% of each virtual axis: 64 and 576 of 640, 36 and 324 of
        /// 360.
        /// </summary>
        public const int MinXSafe = 64;
        public const int MaxXSafe = 576;

        public const int MinYSafe = 36;
        public const int MaxYSafe = 324;

        public const int MAX_TEXTURES = 512;

        public MainPRG main_prg;

        private BMFont[] bmfont = new BMFont[MAX_FONT];

        /// <summary>
        /// Divisor applied to Environment.TickCount in CurrentTime; at 1 the clock counts
        /// milliseconds.
        /// </summary>
        public const int CurrentTime_SCALE_FACTOR = 1;

        /// <summary>
        /// Bit flags for DrawSpriteCropped that can be OR-ed together; a value of 3 flips on both
        /// axes.
        /// </summary>
        public const int DRAW_SPRITE_FLIP_HORIZONTAL = 1;
        public const int DRAW_SPRITE_FLIP_VERTICAL = 2;

        /// <summary>
        /// Blend modes chosen in SpriteDrawBegin; any other value keeps the NORMAL blend.
        /// </summary>
        public const int SPRITE_DRAW_MODE_NORMAL = 1;
        public const int SPRITE_DRAW_MODE_LIGHT = 2;
        public const int SPRITE_DRAW_MODE_USE_ALPHA_TARGET = 3;

        private GraphicsDeviceManager graphics;
        private SpriteBatch spriteBatch;

        /// <summary>
        /// Both matrices undo the ×1000 in DrawSpriteCropped. The first maps 640 units onto the
        /// viewport width, and the render-target one maps 1 unit to 1 pixel.
        /// </summary>
        public Matrix spriteBatch_scalingmatrix;
        public Matrix rtt_scalingmatrix;

        /// <summary>
        /// Seeded with 0, so the sequence is the same on every run until SetRandSeed replaces it.
        /// </summary>
        private Random rand = new Random(0);
        public object storage_state_obj;
        public StorageDevice storage_device;

        public GraphicsDevice device;
        public Effect effect;
        public Vector3 default_light = new Vector3(0, 0, -1);
        public Vector3 no_light = new Vector3(0, 0, 0);

        private Model[] model = new Model[50];
        /// <summary>
        /// Every slot gets an empty GenericTexture in InitScreen, so callers pass a slot index and
        /// never construct textures themselves.
        /// </summary>
        public GenericTexture[] texture = new GenericTexture[MAX_TEXTURES];
        public VertexBuffer[] vtx_buff = new VertexBuffer[50];

        public bool ActivateKeyRelease;

        /// <summary>
        /// While Pause is true, CurrentTime stays frozen at PauseStartTime. CurrentTimeOffset adds
        /// up all paused time so the clock resumes where it stopped.
        /// </summary>
        public bool Pause;
        public long PauseStartTime;
        public long CurrentTimeOffset;

        public Matrix viewMatrix;
        public Matrix projectionMatrix;
        public VertexDeclaration texturedVertexDeclaration;

        /// <summary>
        /// Counts sprites actually submitted. Calls whose slot has no texture return early and are
        /// not counted.
        /// </summary>
        public int DrawSpriteCropped_Counter;

        public void InitScreen()
        {
            // Asks for 1080p first. If the device comes back with another viewport width after
            // ApplyChanges, the request is lowered to 720p.
            int w = 1920;
            int h = 1080;

            graphics.PreferredBackBufferWidth = w;
            graphics.PreferredBackBufferHeight = h;
            graphics.IsFullScreen = false;
            graphics.PreferMultiSampling = true;
            graphics.SynchronizeWithVerticalRetrace = true;

            graphics.ApplyChanges();

            Viewport v = graphics.GraphicsDevice.Viewport;
            if (v.Width != w)
            {
                w = 1280;
                h = 720;

                graphics.PreferredBackBufferWidth = w;
                graphics.PreferredBackBufferHeight = h;
                graphics.ApplyChanges();            
            }

            device = graphics.GraphicsDevice;

            spriteBatch = new SpriteBatch(device);

            // Every slot needs an object before the font loop below, because texture[i].Load is
            // called on slots 0 to 4.
            for (int i = 0; i < MAX_TEXTURES; i++)
            {
                texture[i] = new GenericTexture(this);
            }

            for (int i = 0; i < MAX_FONT; i++)
            {
                LoadBMFont(i, "font_wendy_" + (i + 1) + ".fnt");
                texture[i].Load("font_wendy_" + (i + 1));
            }

            Viewport vp = device.Viewport;
            // Divides by 640 units × 1000. For example, on a 1920-wide viewport the scale is
            // 0.003, so x = 640 becomes 640000 after DrawSpriteCropped and then 1920 pixels.
            float scale = vp.Width / 640000f;
            spriteBatch_scalingmatrix = Matrix.CreateScale(scale, scale, 1f);
            rtt_scalingmatrix = Matrix.CreateScale(0.001f, 0.001f, 1f);

            texturedVertexDeclaration = VertexPositionTexture.VertexDeclaration;

            viewMatrix = Matrix.Identity;

            // Field of view is π/8 with clip planes at 10 and 50000. The view matrix starts as
            // identity.
            projectionMatrix = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4 / 2, device.Viewport.AspectRatio, 10.0f, 50000.0f);
        }

        public int Rand(int Bound)
        {
            // Returns a value in [0, Bound), and 0 when Bound is 0.
            if (rand == null)
                return 0;

            return rand.Next(Bound);
        }

        public void SetRandSeed(int seed)
        {
            // Replacing the generator restarts the sequence, so the same seed always reproduces
            // the same numbers.
            rand = null;
            rand = new Random(seed);
        }

        public long CurrentTime()
        {
            if (Pause)
                return PauseStartTime;

            // For example, with 3000 ms of past pauses and a tick count of 10000, this returns
            // 7000.
            return (Environment.TickCount / CurrentTime_SCALE_FACTOR) - CurrentTimeOffset;
        }

        public void ActivatePause()
        {
            if (!Pause)
            {
                // CurrentTime is read before Pause is set, because once Pause is true it would
                // return the old PauseStartTime.
                PauseStartTime = CurrentTime();
                Pause = true;
            }
        }

        public void DeActivatePause()
        {
            if (Pause)
            {
                // Pause is cleared first so CurrentTime reads the live clock. For example, paused
                // at 5000 and resumed at a live 8000, the offset grows by 3000 and the clock
                // continues from 5000.
                Pause = false;
                CurrentTimeOffset += CurrentTime() - PauseStartTime;
            }
        }

        public void Text(int id_font, String text, float x_base, float y, int flag, Color color, int angle_deg)
        {
            int i, texture_id;
            float x;
            uint color_rgba;
            byte[] array_characters;
            byte c;

            // Glyphs are looked up per UTF-8 byte, so any character outside ASCII takes two or
            // more lookups in the letter table.
            array_characters = Encoding.UTF8.GetBytes(text);

            x = x_base;
            // Packs the colour as RGBA with red in the top byte, which is the layout ColorInit
            // unpacks.
            color_rgba = (((uint)color.R) << 24) | (((uint)color.G) << 16) | (((uint)color.B) << 8) | ((uint)color.A);           
            texture_id = bmfont[id_font].id_texture;

            for (i = 0; i < array_characters.Length; i++)
            {
                c = array_characters[i];

                // A newline returns to the starting x and moves down one line height of the font.
                if (c == '\n') //e.g. if ((int)c == 10), '\n' is Hex 0x0A
                {
                    x = x_base;
                    y += bmfont[id_font].line_height;
                }
                else
                {
                    // Each glyph is cut from the font image at its atlas position and shifted by
                    // its offsets. The pen then advances by xadvance, not by the glyph width.
                    BMChar bc = bmfont[id_font].letter[c];
                    DrawSpriteCropped(texture_id, x + bc.xoffset, y + bc.yoffset, bc.width, bc.height, bc.x, bc.y, bc.width, bc.height, color_rgba, ToRadians(angle_deg), 0);
                    x += bc.xadvance;
                }
            }
        }

        public void Text(int id_font, String text, float MainX, float MainY, int flag, Color c)
        {
            Text(id_font, text, MainX, MainY, flag, c, 0);
        }

        public int TextWidth(int id_font, String text, int extra_spacing)
        {
            int i;
            byte[] array_characters;
            int w;

            array_characters = Encoding.UTF8.GetBytes(text);

            w = 0;
            // Sums the advances of every byte, newlines included, so multi-line text gives the
            // total of all lines rather than the widest line.
            for (i = 0; i < array_characters.Length; i++)
            {
                w += bmfont[id_font].letter[array_characters[i]].xadvance;
            }

            return w;
        }

        /// <summary>
        /// Clears colour and depth; depth is reset to 1.0, the far plane, and stencil to 0.
        /// </summary>
        public void Clear3d(uint color_rgba)
        {
            ColorInit(ref Clear3d_color, color_rgba, 1, 1, 1, 1);

            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Clear3d_color, 1.0f, 0);
        }

        public void InitMathFunc()
        {
        }

        public int Threshold(float k, float threshold)
        {
            // Truncating the quotient gives 0 when |k| < |threshold| and ±1 otherwise. For
            // example, k = 0.5 and threshold 1 give 0, while k = -2.5 gives -1.
            return Math.Sign((int)(k / threshold));
        }

        public bool isWithinRange(float n, float min, float max)
        {
            return (n >= min) && (n <= max);
        }

        public float CosDeg(float angle)
        {
            return (float)Math.Cos(MathHelper.ToRadians(angle));
        }
        public float SinDeg(float angle)
        {
            return (float)Math.Sin(MathHelper.ToRadians(angle));
        }

        /// <summary>
        /// 57.2958 approximates 180/π; ToRadians divides by the same constant so the two
        /// round-trip.
        /// </summary>
        public float ToDegrees(float rad)
        {
            return rad * 57.2958f;
        }

        public float ToRadians(float degrees)
        {
            return degrees / 57.2958f;
        }

        public float Clamp(float k, float min, float max)
        {
            if (k < min)
                return min;

            if (k > max)
                return max;

            return k;
        }

        int aTan_FirstOctet(int t)
        {
            // Integer polynomial for atan in degrees, where t is 100 × tan in [0, 100]. For
            // example, t = 0 gives 0, t = 50 gives 27, and t = 100 gives 45.
            return (120 + 373 * t - t * t) / 602;
        }

        //restituisce un angolo [0-360] da due cateti
        public int aTan(float c, float s)
        {
            float abs_s;
            float abs_c;
            int ret;

            // Handles the axes without dividing. Both inputs zero fall into this branch and give
            // 270.
            if (c == 0)
            {
                if (s > 0)
                    return 90;
                else
                    return (270);
            }

            if (s == 0)
            {
                if (c > 0)
                    return (0);
                else
                    return (180);
            }

            // otherwise -> atan2(s, c), with s != 0 and c != 0
            // and the ratio can be calculated (the quotient is not 0 and not +/- infinity)

            abs_s = Math.Abs(s);
            abs_c = Math.Abs(c);

            // Keeps the ratio at 1 or below so the octant formula applies; steeper angles use 90
            // minus the mirrored octant.
            if (abs_c > abs_s)
            {
                ret = aTan_FirstOctet((int)(100 * abs_s / abs_c));
            }
            else
            {
                ret = 90 - aTan_FirstOctet((int)(100 * abs_c / abs_s));
            }

            // Mirrors into the left half-plane, then flips below the x axis. For example, c = -1
            // and s = -1 give 45, then 135, then 225.
            if (c < 0)
                ret = 180 - ret;

            // Testing ret != 0 keeps a tiny negative s with a rounded result of 0 at 0 instead of
            // 360.
            if ((s < 0) && (ret != 0))
                ret = (360) - ret;

            return ret;
        }

        //returns sqrt(i) rounded toward zero 
        public int Sqrt(long i)
        {
            long x0, x1;

            if (i < 0)
                throw new System.ArithmeticException();

            // Returning 0 and 1 directly also means the loop never divides by zero.
            if (i < 2)
                return (int)i;

            // Newton iteration in integers, started from i. The average rounds down, so it falls
            // on each step until it reaches the root rounded down.
            x0 = i;
            x1 = (x0 + i / x0) >> 1;

            // For example, i = 10 steps 10, 5, 3, 3 and stops with 3.
            while (x1 < x0)
            {
                x0 = x1;
                x1 = (x0 + i / x0) >> 1;
            }

            return (int)x0;
        }

        #region Colors & Sprite Drawing

        private Color Clear3d_color = new Color();

        /// <summary>
        /// Scratch values overwritten on every DrawSpriteCropped call. The factors start at 1 and
        /// are reset to 1 by SpriteDrawBegin.
        /// </summary>
        private Rectangle SpriteDraw_targetrect = new Rectangle(0, 0, 0, 0);
        private Rectangle SpriteDraw_sourcerect = new Rectangle(0, 0, 0, 0);
        private Color SpriteDraw_color = new Color(255, 255, 255, 255);
        private float SpriteDraw_factor_r = 1;
        private float SpriteDraw_factor_g = 1;
        private float SpriteDraw_factor_b = 1;
        private float SpriteDraw_factor_a = 1;

        /// <summary>
        /// Rotation origin in source-texture pixels, passed by ref to the short DrawSpriteCropped
        /// overload; changing it moves the pivot for every such call.
        /// </summary>
        public Vector2 VectOrigin = new Vector2(0, 0);

        public Canv(MainPRG _main_prg)
        {
            main_prg = _main_prg;
            ActivateKeyRelease = true;

            Pause = false;
            CurrentTimeOffset = 0;

            // InitScreen reads graphics.GraphicsDevice, so it can only run after this constructor.
            graphics = new GraphicsDeviceManager(_main_prg);
        }

        public void ColorInit(ref Color c, uint color_rgba, float fact_r, float fact_g, float fact_b, float fact_a)
        {
           // Each channel is masked out of the packed RGBA and scaled by its factor. For example,
           // 0xFF800040 with an alpha factor of 0.5 gives R 255, G 128, B 0 and A 32.
           c.R = (byte)(fact_r*((color_rgba & 0xff000000)>>24));
           c.G = (byte)(fact_g*((color_rgba & 0xff0000)>>16));
           c.B = (byte)(fact_b*((color_rgba & 0xff00)>>8));
           c.A = (byte)(fact_a*(color_rgba & 0xff));
        }

        public void LoadTexture(int texture_id, string resource_name)
        {
            // The slot frees any render target it held before loading, so reusing an index
            // replaces its content.
            texture[texture_id].Load(resource_name);
        }
        
        public void CreateTexture(int texture_id, int width, int height)
        {
            texture[texture_id].CreateRenderTarget(width, height);
        }

        public void SpriteDrawBegin(ref Matrix m, int sprite_draw_mode, bool isUsingPointSampling)
        {
                // Base blend: colour is ordinary alpha blending, and source alpha is added onto
                // the destination alpha.
                BlendState bs = new BlendState();

                bs.AlphaSourceBlend = Blend.SourceAlpha;
                bs.AlphaDestinationBlend = Blend.One;
                bs.AlphaBlendFunction = BlendFunction.Add;

                bs.ColorSourceBlend = Blend.SourceAlpha;
                bs.ColorDestinationBlend = Blend.InverseSourceAlpha;
                bs.ColorBlendFunction = BlendFunction.Add; 

            if (sprite_draw_mode != SPRITE_DRAW_MODE_NORMAL)
            {
                if (sprite_draw_mode == SPRITE_DRAW_MODE_LIGHT)
                {
                    // LIGHT keeps source-alpha weighting but adds onto the destination colour
                    // instead of covering it.
                    bs.ColorSourceBlend = Blend.SourceAlpha;
                    bs.ColorDestinationBlend = Blend.One;
                }
                else if (sprite_draw_mode == SPRITE_DRAW_MODE_USE_ALPHA_TARGET)
                {
                    // The destination alpha becomes its own square and the source alpha is
                    // ignored, while colour still uses normal alpha blending.
                    bs.AlphaSourceBlend = Blend.Zero;
                    bs.AlphaDestinationBlend = Blend.DestinationAlpha;
                }
            }

            // Deferred sorting draws sprites in call order when End runs. The matrix m is applied
            // to every sprite position until then.
            spriteBatch.Begin(SpriteSortMode.Deferred, bs,
                (isUsingPointSampling)?SamplerState.PointClamp:SamplerState.LinearClamp,
                DepthStencilState.None, RasterizerState.CullCounterClockwise, null, m);

            // Tint factors are reset here, so SetSpriteDrawFactor only takes effect when called
            // after Begin.
            SetSpriteDrawFactor(1, 1, 1, 1);
        }
        public void SpriteDrawEnd()
        {
            spriteBatch.End();
        }

        public void SetSpriteDrawFactor(float fact_r, float fact_g, float fact_b, float fact_a)
        {
            SpriteDraw_factor_r = fact_r;
            SpriteDraw_factor_g = fact_g;
            SpriteDraw_factor_b = fact_b;
            SpriteDraw_factor_a = fact_a;
        }

        public void DrawSpriteCropped(int id, float target_x, float target_y, float target_w, float target_h, int source_x, int source_y, int source_w, int source_h, uint color_rgba, float angle, int flag, ref Vector2 v)
        {
            SpriteEffects fx;
            Texture2D t;
            int factor;

            // Target coordinates are virtual units multiplied by 1000 before truncation to integer
            // Rectangle fields, keeping three decimals of sub-unit position; the Begin matrix
            // scales them back.
            factor = 1000;

            t = texture[id].GetTexture();
            if (t == null)
                return;

            SpriteDraw_targetrect.X = (int) (target_x * factor);
            SpriteDraw_targetrect.Y = (int) (target_y * factor);
            SpriteDraw_targetrect.Width = (int) (target_w * factor);
            SpriteDraw_targetrect.Height = (int) (target_h * factor);

            ColorInit(ref SpriteDraw_color, color_rgba, SpriteDraw_factor_r, SpriteDraw_factor_g, SpriteDraw_factor_b, SpriteDraw_factor_a);

            // With no flags and no source rectangle, the whole texture is stretched to the target
            // and the angle and origin are not applied.
            if (flag == 0 && source_x < 0)
            {
                spriteBatch.Draw(t, SpriteDraw_targetrect, SpriteDraw_color);
            }
            else
            {
                fx = SpriteEffects.None;
                if ((flag & DRAW_SPRITE_FLIP_HORIZONTAL) != 0)
                    fx = fx | SpriteEffects.FlipHorizontally;
                if ((flag & DRAW_SPRITE_FLIP_VERTICAL) != 0)
                    fx = fx | SpriteEffects.FlipVertically;

                // A negative source_x means the whole texture; otherwise source_x, source_y,
                // source_w and source_h select a pixel rectangle of it.
                if (source_x < 0)
                {
                    spriteBatch.Draw(t, SpriteDraw_targetrect, null, SpriteDraw_color, angle, v, fx, 0);
                }
                else
                {
                    SpriteDraw_sourcerect.X = source_x;
                    SpriteDraw_sourcerect.Y = source_y;
                    SpriteDraw_sourcerect.Width = source_w;
                    SpriteDraw_sourcerect.Height = source_h;

                    spriteBatch.Draw(t, SpriteDraw_targetrect, SpriteDraw_sourcerect, SpriteDraw_color, angle, v, fx, 0);
                }
            }

            DrawSpriteCropped_Counter++;
        }

        public void DrawSpriteCropped(int texture_id, float target_x, float target_y, float target_w, float target_h,
            int source_x, int source_y, int source_w, int source_h, uint color_rgba, float angle, int flag)
        {
            DrawSpriteCropped(texture_id, target_x, target_y, target_w, target_h, source_x, source_y, source_w, source_h, color_rgba, angle, flag, ref VectOrigin);
        }

        /// <summary>
        /// The -1 source coordinates select the whole texture with no rotation.
        /// </summary>
        public void DrawSprite(int texture_id, float x, float y, float width, float height, uint color_rgba, int flag)
        {
            DrawSpriteCropped(texture_id, x, y, width, height, -1, -1, -1, -1, color_rgba, 0, flag);
        }

        public void DrawFlatSquare(float x, float y, float width, float height, uint color_rgba)
        {
            // Stretches the whole texture in slot 16 over the rectangle, tinted by color_rgba.
            DrawSpriteCropped(16, x, y, width, height, -1, -1, -1, -1, color_rgba, 0, 0);
        }

        #endregion

        public int GetSpriteHeight(int texture_id)
        {
            // Pixel size of the slot's current texture or render target; an empty slot makes
            // GetTexture return null.
            return texture[texture_id].GetTexture().Height;
        }

        public int GetSpriteWidth(int id)
        {
            return texture[id].GetTexture().Width;
        }

        public void SetRenderTarget(int id)
        {
            // A negative id draws to the back buffer again. A slot holding a loaded texture
            // returns a null render target, which also selects the back buffer.
            if (id < 0)
            {
                device.SetRenderTarget(null);
            }
            else
            {
                RenderTarget2D rt = texture[id].GetRenderTarget();
                device.SetRenderTarget(rt);
            }
        }

        public void SetEffectParams(float x, float y, float z, float scale_x, float scale_y, float scale_z, float angle, int id_texture, float alpha)
        {
            effect.CurrentTechnique = effect.Techniques["Textured"];
            // In XNA's row-vector order the quad is scaled first, then rotated about Z, then moved
            // to (x, y, z).
            effect.Parameters["xWorld"].SetValue(Matrix.CreateScale(scale_x, scale_y, scale_z) * Matrix.CreateRotationZ(angle) * Matrix.CreateTranslation(x, y, z));
            effect.Parameters["xView"].SetValue(viewMatrix);
            effect.Parameters["xProjection"].SetValue(projectionMatrix);
            effect.Parameters["xTexture"].SetValue(texture[id_texture].GetTexture());
            effect.Parameters["xAlpha"].SetValue(alpha);            
        }

        public void DrawModel(int id_model, ref Matrix worldMatrix, int id_texture, ref Vector3 light, float alpha)
        {
            Model m = model[id_model];

            // Absolute bone transforms place each mesh relative to the model root before the
            // caller's world matrix is applied.
            Matrix[] transforms = new Matrix[m.Bones.Count];
            m.CopyAbsoluteBoneTransformsTo(transforms);                        

            foreach (ModelMesh mesh in m.Meshes)
            {
                // Meshes named SeeThru are skipped entirely.
                if (!mesh.Name.Equals("SeeThru"))
                {
                    foreach (Effect currentEffect in mesh.Effects)
                    {
                        currentEffect.CurrentTechnique = currentEffect.Techniques["Textured"];

                        // A zero light vector, such as no_light, turns lighting off; any other
                        // vector is used as the light direction.
                        if (light.X == 0 && light.Y == 0 && light.Z == 0)
                        {
                            currentEffect.Parameters["xEnableLighting"].SetValue(false);
                        }
                        else
                        {
                            currentEffect.Parameters["xEnableLighting"].SetValue(true);
                            currentEffect.Parameters["xLightDirection"].SetValue(light);
                        }

                        // The same texture slot and alpha are applied to every effect of every
                        // drawn mesh.
                        currentEffect.Parameters["xWorld"].SetValue(transforms[mesh.ParentBone.Index] * worldMatrix);
                        currentEffect.Parameters["xView"].SetValue(viewMatrix);
                        currentEffect.Parameters["xProjection"].SetValue(projectionMatrix);
                        currentEffect.Parameters["xTexture"].SetValue(texture[id_texture].GetTexture());
                        currentEffect.Parameters["xAlpha"].SetValue(alpha);
                    }
                    mesh.Draw();
                }
            }
        }

        public void DrawModel(int id_model, float x, float y, float z, int id_texture, ref Vector3 light, float alpha)
        {
            Matrix m = Matrix.CreateTranslation(x, y, z);
            DrawModel(id_model, ref m, id_texture, ref light, alpha);
        }

        public void DrawRectVertexBuffer(ref VertexBuffer vb, int nRect)
        {
            int i;

            if (vb == null)
                return;

            // Uses whatever parameters were last set on the effect, normally by SetEffectParams.
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();

                device.SetVertexBuffer(vb);

                for (i = 0; i < nRect; i++)
                {
                    // Each rectangle is four strip vertices forming two triangles. For example,
                    // nRect = 3 starts strips at vertices 0, 4 and 8.
                    device.DrawPrimitives(PrimitiveType.TriangleStrip, 4 * i, 2);
                }
            }
        }

        public void DrawRectVertexBuffer(ref VertexBuffer vb, float x, float y, float z, float scale, float angle, int id_texture, float alpha, int nRect)
        {
            SetEffectParams(x, y, z, scale, scale, scale, angle, id_texture, alpha);            
            DrawRectVertexBuffer(ref vb, nRect);
        }

        public void DrawRectVertexBuffer(int id, float x, float y, float z, float scale, float angle, int id_texture, float alpha)
        {
            DrawRectVertexBuffer(ref vtx_buff[id], x, y, z, scale, angle, id_texture, alpha, 1);
        }

        VertexBuffer CreateXYRectVertexBuffer(int x1, int y1, int x2, int y2, int z)
        {
            VertexBuffer vb;

            List<VertexPositionTexture> list = new List<VertexPositionTexture>();
            // The vertex order (x1,y1), (x1,y2), (x2,y1), (x2,y2) makes a two-triangle strip; UV
            // (0,0) sits at (x1,y1) and (1,1) at (x2,y2).
            list.Add(new VertexPositionTexture(new Vector3(x1, y1, z), new Vector2(0, 0)));
            list.Add(new VertexPositionTexture(new Vector3(x1, y2, z), new Vector2(0, 1)));
            list.Add(new VertexPositionTexture(new Vector3(x2, y1, z), new Vector2(1, 0)));
            list.Add(new VertexPositionTexture(new Vector3(x2, y2, z), new Vector2(1, 1)));

            vb = new VertexBuffer(device, typeof(VertexPositionTexture), list.Count, BufferUsage.WriteOnly);
            vb.SetData(list.ToArray());

            return vb;
        }

        public void CreateXYRectVertexBuffer(int id, int x1, int y1, int x2, int y2, int z)
        {
            vtx_buff[id] = CreateXYRectVertexBuffer(x1, y1, x2, y2, z);
        }

        VertexBuffer CreateXZRectVertexBuffer(float x1, float z1, float x2, float z2, float y, float u1, float v1, float u2, float v2)
        {
            VertexBuffer vb;

            List<VertexPositionTexture> list = new List<VertexPositionTexture>();
            // The same strip order, laid flat in the XZ plane at height y, with a caller-chosen UV
            // range.
            list.Add(new VertexPositionTexture(new Vector3(x1, y, z1), new Vector2(u1, v1)));
            list.Add(new VertexPositionTexture(new Vector3(x1, y, z2), new Vector2(u1, v2)));
            list.Add(new VertexPositionTexture(new Vector3(x2, y, z1), new Vector2(u2, v1)));
            list.Add(new VertexPositionTexture(new Vector3(x2, y, z2), new Vector2(u2, v2)));

            vb = new VertexBuffer(device, typeof(VertexPositionTexture), list.Count, BufferUsage.WriteOnly);
            vb.SetData(list.ToArray());

            return vb;
        }

        public void CreateXZRectVertexBuffer(int id, float x1, float z1, float x2, float z2, float y, float u1, float v1, float u2, float v2)
        {
            vtx_buff[id] = this.CreateXZRectVertexBuffer(x1, z1, x2, z2, y, u1, v1, u2, v2);
        }
        
        int LoadBMFont_ReadSingleInt(String s)
        {
            String[] subs;

            // Takes the text after the first '='; a token without '=' or with a non-numeric value
            // throws.
            subs = s.Split('=');
            return Convert.ToInt32(subs[1]);
        }

        /// <summary>
        /// Reads a text .fnt file in a fixed line order. Line 2 holds the line height used to
        /// build the font, line 4 holds the char count, and each following line is one char. A
        /// missing file leaves the font slot null.
        /// </summary>
        void LoadBMFont(int bmfont_id, String filename)
        {
            int i, num_chars, charId, lineHeight;

            Stream stream;
            try
            {
                stream = TitleContainer.OpenStream("Content\\" + filename);
            }
            catch (FileNotFoundException)
            {
                return;
            }

            String s;
            StreamReader file = new StreamReader(stream);

            // The first line is read and discarded; the second line's second token holds the line
            // height.
            s = file.ReadLine();
            s = file.ReadLine();

            String[] subs;
            subs = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            lineHeight = LoadBMFont_ReadSingleInt(subs[1]);
            bmfont[bmfont_id] = new BMFont(bmfont_id, lineHeight);

            s = file.ReadLine();
            s = file.ReadLine();

            // The fourth line's value after '=' is the number of character lines that follow.
            subs = s.Split('=');
            num_chars = Convert.ToInt32(subs[1]);

            BMChar c;
            for (i = 0; i < num_chars; i++)
            {
                s = file.ReadLine();

                subs = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                // Tokens 1 to 9 hold the id, then atlas x, y, width and height, then x and y
                // offsets, advance and page.
                charId = LoadBMFont_ReadSingleInt(subs[1]);

                c = bmfont[bmfont_id].letter[charId];

                c.isValid = true;

                c.x = LoadBMFont_ReadSingleInt(subs[2]);
                c.y = LoadBMFont_ReadSingleInt(subs[3]);
                c.width = LoadBMFont_ReadSingleInt(subs[4]);
                c.height = LoadBMFont_ReadSingleInt(subs[5]);
                c.xoffset = LoadBMFont_ReadSingleInt(subs[6]);
                c.yoffset = LoadBMFont_ReadSingleInt(subs[7]);
                c.xadvance = LoadBMFont_ReadSingleInt(subs[8]);
                c.page = LoadBMFont_ReadSingleInt(subs[9]);
            }

            // Reports the font file's length on the console before closing.
            System.Console.WriteLine("File Size: " + stream.Length);

            file.Close();
            stream.Close();
        }
    }
}
