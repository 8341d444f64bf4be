/*
 * Acts as the game's shared graphics, timing and helper hub on top of the XNA framework, drawing a
 * fixed 640 by 360 virtual screen letterboxed onto whatever back buffer the device has. The
 * constructor creates the GraphicsDeviceManager, then InitScreen must run once the device exists,
 * then SetScreenResolution builds the sprite and 3D matrices from the device viewport. Sprite
 * drawing goes through SpriteDrawBegin, any number of DrawSprite, DrawSpriteCropped or Text calls,
 * then SpriteDrawEnd, with coordinates multiplied by 1000 and scaled back by the begin matrix.
 * Vertex-buffer quads and models are drawn through the effect field, which must be set before
 * SetEffectParams or DrawRectVertexBuffer run. A pausable millisecond clock, a seeded random
 * source, integer angle and root math, and key and pad name strings complete the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using System.IO;
using Microsoft.Xna.Framework.Storage;


using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;


namespace AmazingPrincessSarah
{
	public class Canv {
	/// <summary>
	/// Seeded with 0, so the sequence is the same on every run until SetRandSeed replaces it.
	/// </summary>
	private System.Random rand = new System.Random(0);
	public const int MAX_FONT = 5;
	public MainPRG main_prg;
	
	
	/// <summary>
	/// A slot stays null when its .fnt file is missing, because LoadBMFont returns early; Text and
	/// TextWidth on that id then dereference null.
	/// </summary>
	private BMFont[] bmfont = new BMFont[MAX_FONT];

	
	/// <summary>
	/// Points down negative Z, the direction the identity view matrix looks.
	/// </summary>
	public Vector3 default_light = new Vector3(0.0f, 0.0f, -1.0f);
	/// <summary>
	/// The all-zero vector is the value DrawModel treats as lights off.
	/// </summary>
	public Vector3 no_light = new Vector3(0.0f, 0.0f, 0.0f);
		
	public const float PI = 3.14159265f;

	
	public GraphicsDeviceManager graphics;
	private SpriteBatch spriteBatch;
	public Matrix spriteBatch_matrix;
	public Matrix rtt_scalingmatrix;
	
	private Model[] model = new Model[50];
	public object storage_state_obj;
	public StorageDevice storage_device;
	

	public bool isUsingBilinearFiltering;

	/// <summary>
	/// Virtual screen size that all sprite coordinates use; the safe-area constants below inset it
	/// by 10 percent on each side.
	/// </summary>
	public const int MaxX = 640;
	public const int MaxY = 360;
	public const int MaxXH = 320;
	public const int MaxYH = 180;
	public const int MinXSafe = 64;
	public const int MaxXSafe = 640 - 64;
	public const int MinYSafe = 36;
	public const int MaxYSafe = 360 - 36;

	/// <summary>
	/// The two masks are in virtual units, while the vp_offset fields are the same bars converted
	/// to device pixels.
	/// </summary>
	public int top_black_mask;
	public int left_black_mask;
	public float vp_offset_x;
	public float vp_offset_y;

	
	/// <summary>
	/// Referencing MAX_TEXTURES before its declaration is valid because it is a compile-time
	/// constant.
	/// </summary>
	public GenericTexture[] texture = new GenericTexture[MAX_TEXTURES];
	public const int MAX_TEXTURES = 512;

	/// <summary>
	/// Divides TickCount in CurrentTime; at 1 the clock runs in plain milliseconds.
	/// </summary>
	public const int CurrentTime_SCALE_FACTOR = 1;
	
	public GraphicsDevice device;

	
	public Effect effect;
	public VertexDeclaration texturedVertexDeclaration;
	public VertexBuffer[] vtx_buff = new VertexBuffer[50];
	
	public bool ActivateKeyRelease;
	
	public bool Pause;
	public long PauseStartTime;
	public long CurrentTimeOffset;
	
	public Matrix viewMatrix;
	public Matrix projectionMatrix;
	public Vector2 VectOrigin = new Vector2(0, 0);
	/// <summary>
	/// Works out the letterbox bars by comparing the device aspect ratio with 16:9. Example at
	/// 1280x1024: ratio 1.25, so 640 / 1.25 = 512 virtual rows, (512 - 360) / 2 = 76 units per bar,
	/// and vp_offset_y = 76 * 1280 / 640 = 152 pixels. At 2560x1080 the side branch gives (853 -
	/// 640) / 2 = 106 units and 318 pixels.
	/// </summary>
	void SetScreenResolution_UpdateBlackMask() {
		float MAIN_REL = 640.0f / 360.0f;
		float w = device.Viewport.Width;
		float h = device.Viewport.Height;
		float dev_REL = w / h;
		left_black_mask = 0;
		top_black_mask = 0;
		vp_offset_x = 0.0f;
		vp_offset_y = 0.0f;
		if (MAIN_REL > dev_REL) {	//Dev piu stretto, devo usare la barre sopra e sotto
			top_black_mask = (int)(640.0f / dev_REL - 360.0f) / 2;
			vp_offset_y = (top_black_mask * w) / 640.0f;
		} else {		//Dev piu' largo, devo usare le barre ai lati
			left_black_mask = (int)(360.0f * dev_REL - 640.0f) / 2;
			vp_offset_x = (left_black_mask * h) / 360.0f;
		}
	}
	/// <summary>
	/// Applies the requested mode, then falls back to 1280x720 if the viewport width did not come
	/// out as requested. It reads the device field, so InitScreen must have run first.
	/// </summary>
	public void SetScreenResolution(int w, int h, bool isFullscreen) {
		graphics.PreferredBackBufferWidth = w;
		graphics.PreferredBackBufferHeight = h;
		graphics.IsFullScreen = isFullscreen;
		graphics.PreferMultiSampling = true;
		graphics.SynchronizeWithVerticalRetrace = true;
		graphics.ApplyChanges();

		Viewport v = graphics.GraphicsDevice.Viewport;

		if (v.Width != w) {
			w = 1280;
			h = 720;
			graphics.PreferredBackBufferWidth = w;
			graphics.PreferredBackBufferHeight = h;
			graphics.ApplyChanges();

		}

		SetScreenResolution_UpdateBlackMask();

		Viewport vp = device.Viewport;
		// DrawSpriteCropped multiplies every coordinate by 1000, so this scale divides by 1000
		// again before mapping 640 virtual units to the viewport width, or 360 to its height when
		// the side bars are used. Example: at width 1280, scale = 0.002, and 640 * 1000 * 0.002 = 1280
		// pixels.
		float scale = Math.Min(vp.Width/(1000.0F*640.0F), vp.Height/(1000.0F*360.0F));
		Matrix scaling_matrix = Matrix.CreateScale(scale, scale, 1.0F);
		Matrix translation_matrix = Matrix.CreateTranslation(vp_offset_x, vp_offset_y, 0);
		// In XNA's row-vector order this scales first and then shifts by the bar offset in pixels,
		// so virtual (0,0) lands just inside the letterbox.
		Matrix.Multiply(ref scaling_matrix, ref translation_matrix, out spriteBatch_matrix);
			
		// Removes only the factor of 1000 with no offset, so sprites drawn into a render target
		// map one virtual unit to one target pixel.
		rtt_scalingmatrix = Matrix.CreateScale(0.001f, 0.001f, 1.0f);
		
		// Identity view puts the camera at the origin looking down negative Z, so 3D content needs
		// negative Z between the near plane at 10 and the far plane at 50000.
		viewMatrix = Matrix.Identity;
		
		projectionMatrix = Matrix.CreatePerspectiveFieldOfView(
			PI / 8.0f, device.Viewport.AspectRatio,
			10.0f, 50000.0f);
	}
	
	
	/// <summary>
	/// Only creates the device manager; its GraphicsDevice is read later in InitScreen.
	/// </summary>
	public Canv(MainPRG _main_prg) {
		main_prg = _main_prg;
		ActivateKeyRelease = true;
		Pause = false;
		CurrentTimeOffset = 0;
		graphics = new GraphicsDeviceManager(_main_prg);

		
	}
	
	/// <summary>
	/// Fills every texture slot with an empty wrapper, then loads font_wendy_1 to font_wendy_5 so
	/// font f has its glyph layout in bmfont[f] and its image in texture slot f.
	/// </summary>
	public void InitScreen() {
		device = graphics.GraphicsDevice;
		spriteBatch = new SpriteBatch(device);
		
		
		for (int i = 0; i < MAX_TEXTURES; i++) {
			texture[i] = new GenericTexture(this);
		}
		
		for (int f = 0; f < MAX_FONT; f++) {
			LoadBMFont(f, "font_wendy_" + (f+1) + ".fnt");
			
			texture[f].Load("font_wendy_" + (f+1));
		}
		
		texturedVertexDeclaration = VertexPositionTexture.VertexDeclaration;
	}
	
	
	
	/// <summary>
	/// Returns a value from 0 to Bound - 1, or 0 when rand is null.
	/// </summary>
	public int Rand(int Bound) {
		if (rand == null) {
			return 0;
		}
		return rand.Next(Bound);
	}
	
	/// <summary>
	/// Reseeding with the same value repeats the same sequence of Rand results.
	/// </summary>
	public void SetRandSeed(int seed) {
		rand = null;
		rand = new System.Random(seed);
	}
	
	/**
	 * tempo in millisecondi - CurrentTimeOffset
	 */
	public long CurrentTime() {
		// While paused the clock stays at PauseStartTime; otherwise it is TickCount minus the
		// total time spent paused.
		if (!Pause) {
			return (System.Environment.TickCount / CurrentTime_SCALE_FACTOR) - CurrentTimeOffset;
		}
		else {
			return PauseStartTime;
		}
	}

	/*
	 * Attiva/disattiva la PAUSA
	 **/
	public void ActivatePause() {
		// The guard makes repeated calls harmless, keeping the first pause start.
		if (!Pause) {
			PauseStartTime = CurrentTime();
			Pause = true;
		}
	}
	/// <summary>
	/// Pause must be cleared before CurrentTime is called, or it would return PauseStartTime and
	/// add nothing. Example: paused at 10000, resumed at tick 13000, so the offset grows by 3000
	/// and the clock continues from 10000.
	/// </summary>
	public void DeActivatePause() {
		if (Pause) {
			Pause = false;
			CurrentTimeOffset += CurrentTime() - PauseStartTime;
		}
	}
	
	
	/// <summary>
	/// Loads the shared effect's "Textured" technique with a world matrix that scales, then rotates
	/// about Z, then translates, plus the current view, projection, texture and alpha.
	/// </summary>
	public void SetEffectParams(float x, float y, float z, float scale_x, float scale_y, float scale_z, 
			float angle, int id_texture, float alpha) {
		
		effect.CurrentTechnique = effect.Techniques["Textured"];
		
		effect.Parameters["xWorld"].SetValue(Matrix.CreateScale(scale_x, scale_y, scale_z) * Matrix.CreateRotationZ(angle) * Matrix.CreateTranslation(x, y, z));
		effect.Parameters["xView"].SetValue(viewMatrix);
        effect.Parameters["xProjection"].SetValue(projectionMatrix);
        effect.Parameters["xTexture"].SetValue(texture[id_texture].GetTexture());
        effect.Parameters["xAlpha"].SetValue(alpha);
	}
	
	/// <summary>
	/// Draws every mesh of a model except one named "SeeThru", placing each at its absolute bone
	/// transform followed by worldMatrix. A zero light vector turns lighting off; any other vector
	/// is passed as the light direction. The loop variable effect hides the class field, so these
	/// settings go to each mesh's own effects.
	/// </summary>
	public void DrawModel(int id_model, ref Matrix worldMatrix, int id_texture, ref Vector3 light, float alpha) {
		Model theModel = model[id_model];
		
		Matrix[] transforms = new Matrix[theModel.Bones.Count];
		
		
		theModel.CopyAbsoluteBoneTransformsTo(transforms);
		
		foreach (ModelMesh mesh in theModel.Meshes) {
			if (mesh.Name.Equals("SeeThru")) {
				continue;
			}
			foreach (Effect effect in mesh.Effects) {
					effect.CurrentTechnique = effect.Techniques["Textured"];

					if ((light.X == 0) && (light.Y == 0) && (light.Z == 0)) {
						effect.Parameters["xEnableLighting"].SetValue(false);
					}
					else {
						effect.Parameters["xEnableLighting"].SetValue(true);
						effect.Parameters["xLightDirection"].SetValue(light);
					}
					
					effect.Parameters["xWorld"].SetValue(transforms[mesh.ParentBone.Index] * worldMatrix);
					effect.Parameters["xView"].SetValue(viewMatrix);
					effect.Parameters["xProjection"].SetValue(projectionMatrix);
					effect.Parameters["xTexture"].SetValue(texture[id_texture].GetTexture());
			        effect.Parameters["xAlpha"].SetValue(alpha);
			}
			mesh.Draw();
		}

	}
	
	/// <summary>
	/// Places the model by translation only, with no rotation or scale.
	/// </summary>
	public void DrawModel(int id_model, float x, float y, float z, int id_texture, ref Vector3 light, float alpha) {
		Matrix translateMatrix = Matrix.CreateTranslation(x, y, z);
		DrawModel(id_model, ref translateMatrix, id_texture, ref light, alpha);
	}
		
	/// <summary>
	/// Each rectangle is four vertices drawn as a two-triangle strip, so rectangle n starts at
	/// vertex n * 4. It applies the field effect's current passes without setting parameters, so
	/// SetEffectParams has to come first, as the overload below does. A null buffer draws nothing.
	/// </summary>
	public void DrawRectVertexBuffer(ref VertexBuffer vb, int nRect) {
		if (vb == null) {
			return;
		}
		foreach (EffectPass pass in effect.CurrentTechnique.Passes) {
		 	pass.Apply();
		
			device.SetVertexBuffer(vb);

			for (int n = 0; n < nRect; n++) {
				device.DrawPrimitives(PrimitiveType.TriangleStrip, n*4, 2);
			}
		}
		
		
	}
	
	public void DrawRectVertexBuffer(ref VertexBuffer vb, float x, float y, float z, 
															float scale, float angle, 
				int id_texture, float alpha, int nRect) {
		
		SetEffectParams(x, y, z, scale, scale, scale, 
			angle, id_texture, alpha);
			
		DrawRectVertexBuffer(ref vb, nRect);
	}
	public void DrawRectVertexBuffer(int id, float x, float y, float z, 
															float scale, float angle, 
				int id_texture, float alpha) {
					
		// Draws one rectangle from slot id of vtx_buff, which has 50 slots.
		DrawRectVertexBuffer(ref vtx_buff[id], x, y, z, scale, angle, id_texture, alpha, 1);
	}
	
	
	/// <summary>
	/// Builds one quad in the plane z, ordered (x1,y1), (x1,y2), (x2,y1), (x2,y2) so a triangle
	/// strip covers it, with texture coordinates running from 0 to 1 across the quad.
	/// </summary>
	private VertexBuffer CreateXYRectVertexBuffer(int x1, int y1, int x2, int y2, int z) {
		List<VertexPositionTexture> vertexList = new List<VertexPositionTexture>();

		vertexList.Add(new VertexPositionTexture(new Vector3(x1, y1, z), new Vector2(0, 0)));
		vertexList.Add(new VertexPositionTexture(new Vector3(x1, y2, z), new Vector2(0, 1)));
		vertexList.Add(new VertexPositionTexture(new Vector3(x2, y1, z), new Vector2(1, 0)));
		vertexList.Add(new VertexPositionTexture(new Vector3(x2, y2, z), new Vector2(1, 1)));

		VertexBuffer vb = new VertexBuffer(device, typeof(VertexPositionTexture), vertexList.Count, BufferUsage.WriteOnly);
		vb.SetData(vertexList.ToArray());
		return vb;
	}
	
	public void CreateXYRectVertexBuffer(int id, int x1, int y1, int x2, int y2, int z) {
		vtx_buff[id] = CreateXYRectVertexBuffer(x1, y1, x2, y2, z);
	}
	
	
	/// <summary>
	/// Builds the same four-vertex strip lying flat at height y, with caller-given texture
	/// coordinates for each corner.
	/// </summary>
	private VertexBuffer CreateXZRectVertexBuffer(float x1, float z1, float x2, float z2, 
		float y, float u1, float v1, float u2, float v2) {
		List<VertexPositionTexture> vertexList = new List<VertexPositionTexture>();

		vertexList.Add(new VertexPositionTexture(new Vector3(x1, y, z1), new Vector2(u1, v1)));
		vertexList.Add(new VertexPositionTexture(new Vector3(x1, y, z2), new Vector2(u1, v2)));
		vertexList.Add(new VertexPositionTexture(new Vector3(x2, y, z1), new Vector2(u2, v1)));
		vertexList.Add(new VertexPositionTexture(new Vector3(x2, y, z2), new Vector2(u2, v2)));

		VertexBuffer vb = new VertexBuffer(device, typeof(VertexPositionTexture), vertexList.Count, BufferUsage.WriteOnly);
		vb.SetData(vertexList.ToArray());
		return vb;
	}
	
	public void CreateXZRectVertexBuffer(int id, float x1, float z1, float x2, float z2, 
		float y, float u1, float v1, float u2, float v2) {
		vtx_buff[id] = CreateXZRectVertexBuffer(x1, z1, x2, z2, y, u1, v1, u2, v2);
	}
	
	
	
	/// <summary>
	/// These fields are reused on every draw so the per-sprite path does not allocate new
	/// rectangles or colors.
	/// </summary>
	private Color Clear3d_color = new Color();
	private Rectangle SpriteDraw_targetrect = new Rectangle();
	private Rectangle SpriteDraw_sourcerect = new Rectangle();
	private Color SpriteDraw_color = new Color(255, 255, 255, 255);
	/// <summary>
	/// Per-channel multipliers applied to every sprite color; SpriteDrawBegin resets them to 1.
	/// </summary>
	private float SpriteDraw_factor_r = 1;
	private float SpriteDraw_factor_g = 1;
	private float SpriteDraw_factor_b = 1;
	private float SpriteDraw_factor_a = 1;

	/// <summary>
	/// Takes a packed 0xRRGGBBAA color and also clears depth to 1.0, the far plane, and stencil to
	/// 0.
	/// </summary>
	public void Clear3d(uint color_rgba) {
		ColorInit(ref Clear3d_color, color_rgba, 1, 1, 1, 1);
		device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Clear3d_color, 1.0f, 0);
	}
	
	public void LoadTexture(int texture_id, string resource_name) {
		texture[texture_id].Load(resource_name);
	}
	
	public void CreateTexture(int texture_id, int width, int height) {
		texture[texture_id].CreateRenderTarget(width, height);
	}

	public const int SPRITE_DRAW_MODE_NORMAL = 1;
	public const int SPRITE_DRAW_MODE_LIGHT = 2;
	public const int SPRITE_DRAW_MODE_USE_ALPHA_TARGET = 3;
	/// <summary>
	/// The base state does standard alpha blending on color and adds source alpha onto destination
	/// alpha. LIGHT mode adds color onto the target, USE_ALPHA_TARGET sets result alpha to
	/// destination alpha times itself, and any other mode value draws as NORMAL. Point sampling is
	/// used only when asked for and bilinear filtering is off. The matrix should undo the factor of
	/// 1000 that DrawSpriteCropped applies.
	/// </summary>
	public void SpriteDrawBegin(ref Matrix m, int sprite_draw_mode, bool isUsingPointSampling) {
		BlendState bs;
		bs = new BlendState	{
				AlphaSourceBlend = Blend.SourceAlpha,
				AlphaDestinationBlend = Blend.One,
				AlphaBlendFunction = BlendFunction.Add,
				ColorSourceBlend = Blend.SourceAlpha,
				ColorDestinationBlend = Blend.InverseSourceAlpha,
				ColorBlendFunction = BlendFunction.Add,
		};

		if (sprite_draw_mode != SPRITE_DRAW_MODE_NORMAL) {
			if (sprite_draw_mode == SPRITE_DRAW_MODE_LIGHT) {
				bs.ColorSourceBlend = Blend.SourceAlpha;
				bs.ColorDestinationBlend = Blend.One;
			}
			else if (sprite_draw_mode == SPRITE_DRAW_MODE_USE_ALPHA_TARGET) {
				bs.AlphaSourceBlend = Blend.Zero;
				bs.AlphaDestinationBlend = Blend.DestinationAlpha;
			}
		}
		
		spriteBatch.Begin(SpriteSortMode.Deferred, bs, isUsingPointSampling && !isUsingBilinearFiltering ? SamplerState.PointClamp : SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise, null, m);

		// Resets the tint factors so a tint left by an earlier batch does not carry into this one.
		SetSpriteDrawFactor(1, 1, 1, 1);
	}
	
	public void SpriteDrawEnd() {
		spriteBatch.End();
	}
	
	public void SetSpriteDrawFactor(float fact_r, float fact_g, float fact_b, float fact_a) {
		SpriteDraw_factor_r = fact_r;
		SpriteDraw_factor_g = fact_g;
		SpriteDraw_factor_b = fact_b;
		SpriteDraw_factor_a = fact_a;
	}

	/// <summary>
	/// Unpacks 0xRRGGBBAA, red in the top byte, and multiplies each channel by its factor. Example:
	/// 0xFF800040 with factors 1, 1, 1, 0.5 gives R 255, G 128, B 0, A 32.
	/// </summary>
	public void ColorInit(ref Color c, uint color_rgba, float fact_r, float fact_g, float fact_b, float fact_a) {
		c.R = (byte)(fact_r*(float)((color_rgba & (uint)0xff000000) >> 24));
		c.G = (byte)(fact_g*(float)((color_rgba & (uint)0x00ff0000) >> 16));
		c.B = (byte)(fact_b*(float)((color_rgba & (uint)0x0000ff00) >> 8));
		c.A = (byte)(fact_a*(float)((color_rgba & (uint)0x000000ff)));
	}

	public const int DRAW_SPRITE_FLIP_HORIZONTAL = 1;
	public const int DRAW_SPRITE_FLIP_VERTICAL = 2;

	/// <summary>
	/// Target coordinates are virtual units times 1000, stored in an integer Rectangle so
	/// fractional positions survive. Example: x 10.5 becomes 10500, which at scale 0.002 lands at
	/// pixel 21. A negative source_x means the whole texture. With flag 0 and no source rectangle
	/// the simple Draw overload is used, so angle and the origin v are ignored on that path.
	/// </summary>
	public void DrawSpriteCropped(int id, float target_x, float target_y, float target_w, float target_h,
			int source_x, int source_y, int source_w, int source_h, uint color_rgba, float angle, int flag, ref Vector2 v) {
		
		GenericTexture tex = texture[id];
		
		if (tex.GetTexture() == null) {
			return;
		}
		
		SpriteDraw_targetrect.X = (int)(target_x*1000);
		SpriteDraw_targetrect.Y = (int) (target_y*1000);
		SpriteDraw_targetrect.Width = (int)(target_w*1000);
		SpriteDraw_targetrect.Height = (int)(target_h*1000);

		ColorInit(ref SpriteDraw_color, color_rgba, SpriteDraw_factor_r, SpriteDraw_factor_g, SpriteDraw_factor_b, SpriteDraw_factor_a);
		if ((flag == 0) && (source_x < 0)) {
			spriteBatch.Draw(tex.GetTexture(), SpriteDraw_targetrect, SpriteDraw_color);
		}
		else {
			SpriteEffects fl;

			fl = 0;
			if ((flag & DRAW_SPRITE_FLIP_VERTICAL) != 0) {
				fl |= SpriteEffects.FlipVertically;
			}
			if ((flag & DRAW_SPRITE_FLIP_HORIZONTAL) != 0) {
				fl |= SpriteEffects.FlipHorizontally;
			}
			if (source_x < 0) {
				spriteBatch.Draw(tex.GetTexture(), SpriteDraw_targetrect, null, SpriteDraw_color, angle, v, fl, 0);
			}
			else {
				SpriteDraw_sourcerect.X = source_x;
				SpriteDraw_sourcerect.Y = source_y;
				SpriteDraw_sourcerect.Width = source_w;
				SpriteDraw_sourcerect.Height = source_h;
				spriteBatch.Draw(tex.GetTexture(), SpriteDraw_targetrect, SpriteDraw_sourcerect, SpriteDraw_color, angle, v, fl, 0);
			}
		}
		// Counts only sprites that reached a Draw call, since a missing texture returns earlier.
		DrawSpriteCropped_Counter++;
	}
	
	public int DrawSpriteCropped_Counter = 0;
	
	public void DrawSpriteCropped(int texture_id, float target_x, float target_y, float target_w, float target_h, 
			int source_x, int source_y, int source_w, 
			int source_h, uint color_rgba = uint.MaxValue, float angle = 0, int flag = 0) {
		DrawSpriteCropped(texture_id, target_x, target_y, target_w, target_h, source_x, source_y, source_w, 
			source_h, color_rgba, angle, flag, ref VectOrigin);
	}
	
	/// <summary>
	/// Draws the whole texture without rotation; flag bits can still flip it.
	/// </summary>
	public void DrawSprite(int texture_id, float x, float y, float width, float height, uint color_rgba = uint.MaxValue, int flag = 0) {
		DrawSpriteCropped(texture_id, x, y, width, height, -1, -1, -1, -1, color_rgba, 0, flag, ref VectOrigin);
	}
	
	/// <summary>
	/// Tints whatever image texture slot 16 holds; if that slot has no texture, nothing is drawn.
	/// </summary>
	public void DrawFlatSquare(float x, float y, float width, float height, uint color_rgba) {
		DrawSpriteCropped(16, x, y, width, height, -1, -1, -1, -1, color_rgba, 0, 0, ref VectOrigin);
	}
	
	/// <summary>
	/// Top and bottom strips span the full width, the side strips fit only between them, and the
	/// fill sits inside, so no area is covered twice. Example: x 0, y 0, w 100, h 50, border 2
	/// gives sides (0,2,2,46) and (98,2,2,46) and fill (2,2,96,46).
	/// </summary>
	public void DrawFlatSquareWithBorder(float x, float y, float w, float h, float border_size, uint border_color, 
			uint inside_color) {

		float bs = border_size;
		DrawFlatSquare(x, y, w, bs, border_color);
		DrawFlatSquare(x, y+h-bs, w, bs, border_color);
		DrawFlatSquare(x, y+bs, bs, h-bs*2, border_color);
		DrawFlatSquare(x+w-bs, y+bs, bs, h-bs*2, border_color);

		DrawFlatSquare(x+bs, y+bs, w-bs*2, h-bs*2, inside_color);
	}



	/// <summary>
	/// The slot must hold a loaded texture, as the result of GetTexture is read without a null
	/// check.
	/// </summary>
	public int GetSpriteHeight(int texture_id) {
		return texture[texture_id].GetTexture().Height;
	}
	
	public int GetSpriteWidth(int id) {
		return texture[id].GetTexture().Width;
	}
	
	/// <summary>
	/// A negative id sends drawing back to the back buffer; otherwise the slot should have been
	/// prepared with CreateTexture.
	/// </summary>
	public void SetRenderTarget(int id) {
		if (id < 0) {
			device.SetRenderTarget(null);
			return;
		}
		RenderTarget2D tex = texture[id].GetRenderTarget();
		device.SetRenderTarget(tex);
	}
	
	//SPRITE FONT
	public void Text(int id_font, string text, float x_base, float y, int flag, Color color, int angle_deg) {
		byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
		float x = x_base;
		uint color_rgba = ((uint)color.R << 24) | ((uint)color.G << 16) | ((uint)color.B << 8) | color.A;
		int id_texture = bmfont[id_font].id_texture;
		byte ch;
		BMChar chr;

		for (int k = 0; k < bytes.Length; k++) {
			ch = bytes[k];
			if (ch == '\n') {
				x = x_base;
				y += bmfont[id_font].line_height;
			} else {
				chr = bmfont[id_font].letter[ch];
				DrawSpriteCropped(id_texture, x + chr.xoffset, y + chr.yoffset, chr.width, chr.height,
					chr.x, chr.y, chr.width, chr.height, color_rgba, ToRadians(angle_deg), 0);
				x += chr.xadvance;
			}
		}
	}
	
	public void Text(int id_font, string text, float MainX, float MainY, int flag, Color c) {
		Text(id_font, text, MainX, MainY, flag, c, 0);
	}
	
	/// <summary>
	/// Sums the advance of every byte, newlines included, so the result is the width of the text as
	/// one line.
	/// </summary>
	public int TextWidth(int id_font, string text, int extra_spacing = 0) {
		byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
		int w = 0;
		for (int k = 0; k < bytes.Length; k++) {
			w += bmfont[id_font].letter[bytes[k]].xadvance;
		}
		return w;
	}
	
	/// <summary>
	/// Parses the integer after the equals sign of a "key=value" token, such as "id=65" giving 65.
	/// </summary>
	private int LoadBMFont_ReadSingleInt(string s) {
		string []tok = s.Split('=');
		return (Convert.ToInt32(tok[1]));
	}
	
	/// <summary>
	/// Reads a text font description: the first line is skipped, the second line's second token
	/// gives the line height, the next line is skipped, the fourth gives the character count, and
	/// then one line per character lists id, x, y, width, height, xoffset, yoffset, xadvance and
	/// page in that fixed token order. A missing file leaves the slot null without an error.
	/// </summary>
	private void LoadBMFont(int bmfont_id, string filename) {
		System.IO.Stream file_stream;
		System.IO.StreamReader sr;
		try {
			file_stream = TitleContainer.OpenStream("Content\\"+filename);
		} catch (System.IO.FileNotFoundException) {
			return;
		}
		
		string row;
		sr = new System.IO.StreamReader(file_stream);
		row = sr.ReadLine();
		row = sr.ReadLine();

		string []words;
		words = row.Split(new string[] {" "}, 
			System.StringSplitOptions.RemoveEmptyEntries);

		int lineHeight = LoadBMFont_ReadSingleInt(words[1]);
		bmfont[bmfont_id] = new BMFont(bmfont_id, lineHeight);
		
		
		row = sr.ReadLine();
		row = sr.ReadLine();

		int num_chars = Convert.ToInt32(row.Split('=')[1]);
		
		int i; 
		int charId;
		BMChar chr;
		for (i = 0; i < num_chars; i++) {
			row = sr.ReadLine();
			
			words = row.Split(new string[] {" "}, System.StringSplitOptions.RemoveEmptyEntries);
			
						//char
			charId = LoadBMFont_ReadSingleInt(words[1]);
			chr = bmfont[bmfont_id].letter[charId];
			chr.isValid = true;
			chr.x = LoadBMFont_ReadSingleInt(words[2]);
			chr.y = LoadBMFont_ReadSingleInt(words[3]);
			chr.width = LoadBMFont_ReadSingleInt(words[4]);
			chr.height = LoadBMFont_ReadSingleInt(words[5]);
			chr.xoffset = LoadBMFont_ReadSingleInt(words[6]);
			chr.yoffset = LoadBMFont_ReadSingleInt(words[7]);
			chr.xadvance = LoadBMFont_ReadSingleInt(words[8]);
			chr.page = LoadBMFont_ReadSingleInt(words[9]);
		}
	
		
		System.Console.WriteLine("File Size: " + file_stream.Length);
		
		sr.Close();
		file_stream.Close();

	}
	
	public float Clamp(float k, float min, float max) {
		if (k < min) {
			return min;
		}
		else if (k > max) {
			return max;
		}
		return k;
	}
	
	/// <summary>
	/// Integer approximation of the arctangent in degrees for t equal to 100 times a ratio from 0
	/// to 1. Examples: t 0 gives 0, t 50 gives 27, t 100 gives 45.
	/// </summary>
	private int aTan_FirstOctet(int t) {
		return  (120 + (373*t) - (t*t)) / 602;
	}

	/// <summary>
	/// Returns integer degrees from 0 to 359 for the vector (c, s), reducing to the first octant
	/// and then mirroring into the right quadrant. Example: c -1, s -1 gives 45, then 180 - 45 =
	/// 135, then 360 - 135 = 225. Both inputs zero return 270, and the gr check keeps a result of 0
	/// from becoming 360.
	/// </summary>
	public int aTan(float c, float s) {
		if (c == 0) {
			if (s > 0) {
				return 90;
			}
			else {
				return 270;
			}
		}
		if (s == 0) {
			if (c > 0) {
				return 0;
			}
			else {
				return 180;
			}
		}
		
		float sn = Math.Abs(s);
		float cs = Math.Abs(c);
		
		int gr = (cs > sn) ? aTan_FirstOctet((int)((100.0f*sn)/cs)) : (90 - aTan_FirstOctet((int)((100.0f*cs)/sn)));
		if (c < 0) {
			gr = 180 - gr;
		}
		if ((s < 0) && (gr != 0)) {
			gr = 360 - gr;
		}
		return gr;
	}
	
	//INIT_MATH_FUNC
	public void InitMathFunc() {
	}

	/// <summary>
	/// Truncates k / threshold toward zero before taking the sign, so it returns 0 while the
	/// absolute value of k is below the threshold and plus or minus 1 beyond it. Example: 2.5 and 1
	/// give 1, 0.9 and 1 give 0, -3 and 1 give -1.
	/// </summary>
	public int Threshold(float k, float threshold) {
		float e = k/threshold;
		int sign = Math.Sign((int)e);
		return sign;
	}	
	
	public bool isWithinRange(float n, float min, float max) {
		bool b = ((n >= min) && (n <= max));
		return b;
	}
	
	public float CosDeg(float angle) {
		return (float)Math.Cos(MathHelper.ToRadians(angle));
	}
	
	public float SinDeg(float angle) {
		return (float)Math.Sin(MathHelper.ToRadians(angle));
	}
	
	/// <summary>
	/// 57.2958 approximates 180 / pi, so these two differ slightly from MathHelper.ToRadians used
	/// by CosDeg and SinDeg.
	/// </summary>
	public float ToDegrees(float rad) {
		return rad * 57.2958f;
	}

	public float ToRadians(float degrees) {
		return degrees / 57.2958f;
	}
	
	/// <summary>
	/// Returns sqrt(i) rounded toward zero, by a Newton iteration started from i. Examples: 10
	/// gives 3 and 17 gives 4. A negative input throws.
	/// </summary>
	public int Sqrt(long i) {
		long n;
		long c = 0;
		
		
		if (i < 0) {
			throw new ArithmeticException();
		}
		else if (i < 2) {
			return (int)i;
		}
		c = i;
		// Each step averages the estimate with i divided by it, and the loop stops once the
		// estimate no longer falls. Trace for 10: 5, then 3, then 3 again, so it returns 3.
		n = (c + i / c) >> 1;
		while (n < c) {
			c = n;
			n = (c + i / c) >> 1;
		}
		return (int)c;
	}
	
	
	
	public String Key2String(Keys key) {
        // Letters, number-pad digits, top-row digits and function keys are named from their enum
        // offsets before the switch. Example: F5 gives "F" + (F5 - F1 + 1) = "F5", and the keypad
        // 3 key gives "NumPad 3".
        if (key >= Keys.A && key <= Keys.Z)
            return key.ToString();
        else if (key >= Keys.NumPad0 && key <= Keys.NumPad9)
            return "NumPad " + (key - Keys.NumPad0);
        else if (key >= Keys.D0 && key <= Keys.D9)
            return "D" + (key - Keys.D0);
        else if (key >= Keys.F1 && key <= Keys.F24)
            return "F" + (key - Keys.F1 + 1);

        switch (key) {
            case Keys.Space: return "Space";
            case Keys.Back: return "BACK";
            case Keys.Escape: return "Esc";
            case Keys.Tab: return "Tab";
            case Keys.Enter: return "Enter";
            case Keys.Pause: return "Pause";
            case Keys.PageUp: return "Page Up";
            case Keys.PageDown: return "Page Down";
            case Keys.End: return "End";
            case Keys.Home: return "Home";
            case Keys.Left: return "Left";
            case Keys.Up: return "Up";
            case Keys.Right: return "Right";
            case Keys.Down: return "Down";
            case Keys.Select: return "Select";
            case Keys.Print: return "Print";
            case Keys.Execute: return "Execute";
            case Keys.PrintScreen: return "PrintScreen";
            case Keys.Insert: return "Insert";
            case Keys.Delete: return "Delete";
            case Keys.Help: return "Help";
            case Keys.Multiply: return "Multiply";
            case Keys.Add: return "Add";
            case Keys.Separator: return "Separator";
            case Keys.Subtract: return "Subtract";
            case Keys.Decimal: return "Decimal";
            case Keys.Divide: return "Divide";
            case Keys.NumLock: return "NumLock";
            case Keys.Scroll: return "Scroll Lock";
            case Keys.LeftShift: return "Left Shift";
            case Keys.RightShift: return "Right Shift";
            case Keys.LeftControl: return "Left Control";
            case Keys.RightControl: return "Right Control";
            case Keys.LeftAlt: return "Left Alt";
            case Keys.RightAlt: return "Right Alt";
            case Keys.OemPlus: return "+";
            case Keys.OemComma: return ",";
            case Keys.OemMinus: return "-";
            case Keys.OemPeriod: return ".";
            case Keys.None: return "?????";

            // Keys with no name of their own are shown by their numeric value.
            default: return "key_ " + (int)key;
        }
    }
	
	public String JoystickButtons2String(JoystickButtons jb, bool is360Pad) {
		
		// For pads other than the 360 pad, every enum value from 5 up is shown as a numbered
		// button, so value 5 is "Button 1". Values with no case return "-".
		if ((!is360Pad) && (((int)jb) >= 5)) {
			return "Button " + (((int)jb)-4);
		}
		switch (jb) {
		case JoystickButtons.DPadLeft: return "DPad Left" ;
		case JoystickButtons.DPadRight: return "DPad Right";
		case JoystickButtons.DPadUp: return "DPad Up";
		case JoystickButtons.DPadDown: return "DPad Down";
		case JoystickButtons.A: return "A" ;
		case JoystickButtons.B: return "B" ;
		case JoystickButtons.X: return "X" ;
		case JoystickButtons.Y: return "Y" ;
		case JoystickButtons.LS: return "LS" ;
		case JoystickButtons.RS: return "RS" ;
		case JoystickButtons.LT: return "LT" ;
		case JoystickButtons.RT: return "RT" ;
		case JoystickButtons.Start: return "Start" ;
		case JoystickButtons.None: return "?????" ;
		};
		return "-";
	}
	
	public bool isJoystickButtonPressed(JoystickButtons jb, ref GamePadState g) {
		// A disconnected pad reports every button as released.
		if (!g.IsConnected) {
			return false;
		}
		switch (jb) {
		case JoystickButtons.DPadLeft: return g.DPad.Left == ButtonState.Pressed;
		case JoystickButtons.DPadRight: return g.DPad.Right == ButtonState.Pressed;
		case JoystickButtons.DPadUp: return g.DPad.Up == ButtonState.Pressed;
		case JoystickButtons.DPadDown: return g.DPad.Down == ButtonState.Pressed;
		case JoystickButtons.A: return g.Buttons.A == ButtonState.Pressed;
		case JoystickButtons.B: return g.Buttons.B == ButtonState.Pressed;
		case JoystickButtons.X: return g.Buttons.X == ButtonState.Pressed;
		case JoystickButtons.Y: return g.Buttons.Y == ButtonState.Pressed;
		case JoystickButtons.LS: return g.Buttons.LeftShoulder == ButtonState.Pressed;
		case JoystickButtons.RS: return g.Buttons.RightShoulder == ButtonState.Pressed;
		// The triggers read from 0 to 1 and count as pressed past halfway.
		case JoystickButtons.LT: return g.Triggers.Left > 0.5f;
		case JoystickButtons.RT: return g.Triggers.Right > 0.5f;
		case JoystickButtons.Start: return g.Buttons.Start == ButtonState.Pressed;
		}
		return false;
	}
	
}
}
