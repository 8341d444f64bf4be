/*
 * Renders everything drawn around the tile map: the scrolling backgrounds of each castle, the
 * camera transform, number glyphs and the HUD, the tile minimap, the intro, failure and completion
 * overlays, and the object sprites placed in front of or behind the map. UpdateCamera writes
 * UpdateCamera_cx, UpdateCamera_cy and UpdateCamera_s, which the background and lava drawing then
 * read, so the camera should be updated before the backgrounds are drawn in a frame.
 * DrawMapBackground is called once per layer pass, and the isDrawingForeground flag picks the
 * pass. The overlay timelines come from game_phase_counter, and looping animations come from
 * app_counter or frame_counter. DrawCastleMap shows the render target that UpdateCastleMap fills.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace AmazingPrincessSarah
{
    public partial class MainPRG : Game
    {
        /// <summary>
        /// Tiles one background layer down a vertical strip. It starts at (x, y) and steps down by
        /// w until it passes the 360-pixel screen height. The do-while draws at least one row even
        /// when y already starts at or below 360.
        /// </summary>
        void DrawMapBackground_2_DrawSingleLayer(int layer, float x, float y, int w, uint color)
        {
            do
            {
                Cx.DrawSprite(id_map_background + layer, x, y, w, w, color);
                // x is positive only when the caller's modulo was taken on a negative scroll
                // value. A tile is then needed to the left to cover the gap at the screen's left
                // edge.
                if (x > 0.0f)
                {
                    Cx.DrawSprite(id_map_background + layer, x - w, y, w, w, color);
                }
                // Callers pass x in the range (-w, 0], so with w = 1024 a second tile to the right
                // is needed only when x < -384. Otherwise one tile already spans the 640-pixel
                // width.
                if (x + w < 640)
                {
                    Cx.DrawSprite(id_map_background + layer, x + w, y, w, w, color);
                }
                y += w;
            } while (y < 360);
        }

        /// <summary>
        /// Castle 2 background. The back pass draws two tiled layers, at one third and one half of
        /// the scroll speed, and a repeating sprite 73 with a 500-pixel period. The front pass
        /// draws only a larger sprite 73 that repeats every 1500 pixels and scrolls faster than the
        /// camera.
        /// </summary>
        void DrawMapBackground_2(float x_base, float k, uint color, bool isDrawingForeground)
        {
            float x;
            if (isDrawingForeground)
            {
                // The 1.3 multiplier makes this layer move faster than the map, so it reads as
                // closer than the tiles. The modulo by the 1500 period keeps the first copy at or
                // left of x = 0.
                x = -(x_base * 1.3f % 1500);
                for (; x < 640; x += 1500)
                {
                    Cx.DrawSprite(73, x, (k - 1) * 512, 512, 640, color & 0xfff090ff);
                    // The second copy is pushed away from the screen centre by 10% of its distance
                    // from x = 320. With x = 0 it lands 32 pixels further left, which gives a
                    // doubled, spread-out look.
                    Cx.DrawSprite(73, x + (x - 320) * 0.1f, (k - 1) * 512, 512, 640, color & 0xfff090ff);
                }
            }
            else
            {
                float y;
                int w = 1024;
                // In play, k is 1 - cy / HeightPixel, so this value equals the camera's centre y.
                // The layers below divide it by 3 and by 2 for vertical parallax.
                y = (1 - k) * map.HeightPixel();
                DrawMapBackground_2_DrawSingleLayer(0, -(x_base / 3 % w), -(y / 3 % w), w, color);
                DrawMapBackground_2_DrawSingleLayer(1, -(x_base / 2 % w), -(y / 2 % w), w, color);
                x = -(x_base * 0.7f % 500);
                for (; x < 640; x += 500)
                {
                    // ANDing the colour with 0xfff09020 limits green and blue and cuts alpha to at
                    // most 0x20. With the usual white input this gives a faint tint of about 12%
                    // opacity.
                    Cx.DrawSprite(73, x, (k - 1) * 128, 256, 320, color & 0xfff09020);
                    Cx.DrawSprite(73, x + (x - 320) * 0.1f, (k - 1) * 128, 256, 320, color & 0xfff09020);
                }
            }
        }

        /// <summary>
        /// Castle 3 background. A grid of 32-pixel tiles is darkened in steps toward the bottom of
        /// the screen. There is no foreground layer.
        /// </summary>
        void DrawMapBackground_3(float x_base, float k, uint color, bool isDrawingForeground)
        {
            float x, y, w, offset, inverseK, R, G, B, A;
            float FACTOR = 0.8f;
            if (isDrawingForeground)
            {
                return;
            }
            w = 32;
            // The % binds before the subtraction, so the vertical scroll is reduced into [0, 32)
            // first and then moved up one tile. The grid therefore always begins at or above the
            // top edge.
            offset = -w + k * map.HeightPixel() * FACTOR * 0.5f % w;
            x = -(x_base * FACTOR % 64);
            while (x < 640)
            {
                y = offset;
                while (y < 360)
                {
                    // Brightness falls linearly from 1 at the top to 0 at y = 360. A tile at y =
                    // 180 gets 0.5, so white RGB channels become 127 while alpha stays unchanged.
                    inverseK = (360 - y) / 360;
                    inverseK = Cx.Clamp(inverseK, 0, 1);
                    // Colours are packed as 0xRRGGBBAA, red in the top byte and alpha in the low
                    // byte. Only the three colour channels are scaled and then repacked.
                    R = (color >> 24 & 255) * inverseK;
                    G = (color >> 16 & 255) * inverseK;
                    B = (color >> 8 & 255) * inverseK;
                    A = color & 255;
                    UInt32 c = (UInt32)R << 24 | (UInt32)G << 16 | (UInt32)B << 8 | (UInt32)A;
                    Cx.DrawSprite(id_map_background, x, y, w, w, c);
                    y += w;
                }
                x += w;
            }
        }

        /// <summary>
        /// Draws one horizontal row of rock tiles, each 360 by 192, starting at -x_base and
        /// continuing to the right edge. Sprite id_map_background + 1 is used for the bottom rows
        /// and + 2 for the top rows.
        /// </summary>
        void DrawMapBackground_4_DrawRocks(float x_base, float y, uint color, bool isDrawingBottomRocks)
        {
            float x;
            float w = 360;
            float h = 192;
            x = -x_base;
            while (x < 640)
            {
                Cx.DrawSprite(id_map_background + (isDrawingBottomRocks ? 1 : 2), x, y, w, h, color);
                x += w;
            }
        }

        /// <summary>
        /// Draws a 720-pixel-tall lava texture as 2-pixel horizontal strips. Each strip is shifted
        /// sideways by two cosine waves that depend on its row and on app_counter, which makes the
        /// surface ripple. fact scales the fast, fine wave.
        /// </summary>
        void DrawMapBackground_4_DrawLava(float x_base, float y_base, float fact, uint color)
        {
            float x, y, dx, H, h;
            float w = 720;
            // H = 400 is the horizontal margin. The tiling starts H pixels left of the scrolled
            // position and runs H pixels past the right edge, so strips shifted by the waves do
            // not leave gaps at the sides.
            H = w - 320;
            x = -(x_base * 0.3f % w) - H;
            while (x < 640 + H)
            {
                h = 2;
                y = 0;
                while (y < w)
                {
                    // Strips that would fall entirely above or below the 360-pixel screen are
                    // skipped. This saves the two cosine calls and the draw for rows that cannot
                    // be seen.
                    if (y + y_base >= -h && y + y_base <= 360)
                    {
                        // With fact = 0.01 this first wave swings by ±4 pixels. The second wave
                        // below always adds ±40 pixels of slow sway.
                        dx = H * fact * Cx.CosDeg(y * 40 + app_counter * 10);
                        dx += 40 * Cx.CosDeg(y + app_counter);
                        Cx.DrawSpriteCropped(id_map_background, x + dx, y + y_base, w, h, 0, (int)y, (int)w, (int)h, color);
                    }
                    y += h;
                }
                x += w;
            }
        }

        /// <summary>
        /// Castle 4 background. It may draw a rising lava sheet during one boss phase, then layered
        /// lava with four bottom rock rows and four top rock rows. Each row uses a growing parallax
        /// factor, and the rows move apart or together with the vertical camera position k.
        /// </summary>
        void DrawMapBackground_4(float x_base, float k, uint color, bool isDrawingForeground)
        {
            float x, y, h, factor;
            Entity e, player = entity[0];
            if (actual_castle == 4)
            {
                int id = GetUniqueEntityId(ENTITY_TYPE_BOSS);
                if (id >= 0)
                {
                    e = entity[id];
                    // The boss lava runs only while the boss is in SPECIAL_3 with status_counter
                    // between 30 and 130, and only in the background pass. The foreground pass
                    // returns right after this block.
                    if (e.status == Entity.SPECIAL_3 && Cx.isWithinRange(e.status_counter, 30, 130) && !isDrawingForeground)
                    {
                        // h works as a 0–100 progress over the 100-frame window. It drives the
                        // lava from y = 360 up to y = -720.
                        h = (e.status_counter - 30) * 100f / 100f;
                        x = blend(360, -720, h);
                        if (h < 30)
                        {
                            // The opacity ramps in over the first 30 progress units and ramps out
                            // between 70 and 90. For example, h = 15 gives 0.5 and h = 80 gives
                            // 0.5. Values from 30 to 70 exceed 1 and are clamped to full strength.
                            factor = h / 30;
                        }
                        else
                        {
                            factor = 1 - (h - 70) / 20;
                        }
                        factor = Cx.Clamp(factor, 0, 1);
                        // The alpha byte is factor * 100, so even at full strength this overlay is
                        // only about 39% opaque. It scrolls with the raw camera x, not with the
                        // parallax x_base.
                        DrawMapBackground_4_DrawLava(UpdateCamera_cx, x, 0.01f, 0xffffff00 | (uint)(factor * 100));
                    }
                }
            }
            if (isDrawingForeground)
            {
                return;
            }
            factor = 0.01f;
            // While the player is in the HURTING state, the fine wave amplitude is modulated
            // between its base value and three times that by a sine of the hurt counter.
            if (player != null && player.status == Entity.HURTING)
            {
                factor = blend(factor, factor * 3, Cx.SinDeg(player.status_counter * 9) * 100);
            }
            h = 720;
            // With k = 0 the lava sits at y = -360, and with k = 1 it sits at 0.
            // DrawMapBackground_4_ForcedYOffset is added on top.
            y = blend(360 - h, 0, k * 100) + DrawMapBackground_4_ForcedYOffset;
            // The lava and rocks keep their RGB, but their alpha is capped at
            // DrawMapBackground_4_ForcedAlpha * 255. It can only lower the incoming alpha, never
            // raise it.
            color = color & 0xffffff00 | Math.Min(color & 0xff, (uint)(DrawMapBackground_4_ForcedAlpha * 255));
            DrawMapBackground_4_DrawLava(x_base, y, factor, color);
            factor = 320;
            // The first bottom row starts at y = 1360 when k = 0 and at y = 40 when k = 1. Each
            // following row is pushed lower by a gap that grows with k.
            y = blend(360 - factor, 1360, k * 100);
            h = 720;
            // The scroll is reduced modulo 720, twice the 360-pixel rock width, before DrawRocks
            // starts at its negative. This keeps the first rock within 720 pixels left of the
            // screen edge.
            DrawMapBackground_4_DrawRocks(x_base * 0.4f % h, y, color, true);
            y += 10 + 150 * k;
            DrawMapBackground_4_DrawRocks(x_base * 0.45f % h, y, color, true);
            y += 20 + 300 * k;
            DrawMapBackground_4_DrawRocks(x_base * 0.55f % h, y, color, true);
            y += 30 + 450 * k;
            DrawMapBackground_4_DrawRocks(x_base * 0.75f % h, y, color, true);
            factor = 140;
            // The top rows mirror the bottom ones. The first starts at -1000 when k = 0 and at 140
            // when k = 1, and each further row moves upward by a gap that grows as k falls.
            y = blend(-1000, factor, k * 100);
            DrawMapBackground_4_DrawRocks(x_base * 0.4f % h, y, color, false);
            y -= (10 + 100 * (1 - k));
            DrawMapBackground_4_DrawRocks(x_base * 0.45f % h, y, color, false);
            y -= (20 + 200 * (1 - k));
            DrawMapBackground_4_DrawRocks(x_base * 0.55f % h, y, color, false);
            y -= (30 + 300 * (1 - k));
            DrawMapBackground_4_DrawRocks(x_base * 0.75f % h, y, color, false);
        }

        /// <summary>
        /// Castle 5 background. Two 512-pixel layers scroll downward over time, at 0.2 and 0.5
        /// pixels per app_counter tick, and a full-screen sprite 73 is laid over them. There is no
        /// foreground layer.
        /// </summary>
        void DrawMapBackground_5(float x_base, float k, uint color, bool isDrawingForeground)
        {
            float x, y, w, offset, FACTOR = 0.8f;
            if (isDrawingForeground)
            {
                return;
            }
            w = 512;
            // The grid starts two tiles above the scrolled position, in (-1024, -512]. This leaves
            // room for the time-based downward shift of up to one tile added at each draw.
            offset = -w * 2 + k * map.HeightPixel() * FACTOR * 0.5f % w;
            // The incoming colour is replaced by a fixed half-brightness opaque grey. This
            // castle's background ignores the caller's tint.
            color = 0x808080ff;
            x = -(x_base * FACTOR % 512);
            while (x < 640)
            {
                y = offset;
                while (y < 360)
                {
                    Cx.DrawSprite(id_map_background, x, y + app_counter * 0.2f % w, w, w, color);
                    Cx.DrawSprite(72, x, y + app_counter * 0.5f % w, w, w, color);
                    y += w;
                }
                x += w;
            }
            Cx.DrawSprite(73, 0, 0, 640, 360, 0xffffffff);
        }

        /// <summary>
        /// Picks the background routine for actual_castle and computes the shared scroll inputs.
        /// x_base is the horizontal scroll and k is the vertical position, from about 1 at the top
        /// of the map to 0 at the bottom. Values of actual_castle above 5 draw nothing.
        /// </summary>
        void DrawMapBackground(bool isDrawingForeground)
        {
            float x_base, k;
            uint color = 0xffffffff;
            // When game_phase is -1, the background scrolls on its own. It moves 2 pixels per call
            // when menu_phase is 10 and 5 otherwise, with k fixed at 0, so only the horizontal
            // scroll changes.
            if (game_phase == -1)
            {
                DrawMapBackground_x += menu_phase == 10 ? 2 : 5;
                x_base = DrawMapBackground_x;
                k = 0;
            }
            else
            {
                // During play, DrawMapBackground_x is added to the camera x as a constant extra
                // horizontal offset.
                x_base = UpdateCamera_cx + DrawMapBackground_x;
                k = 1 - UpdateCamera_cy / map.HeightPixel();
            }
            if (actual_castle <= 1)
            {
                DrawMapBackground_1(x_base, k, color, isDrawingForeground);
            }
            else if (actual_castle == 2)
            {
                DrawMapBackground_2(x_base, k, color, isDrawingForeground);
            }
            else if (actual_castle == 3)
            {
                DrawMapBackground_3(x_base, k, color, isDrawingForeground);
            }
            else if (actual_castle == 4)
            {
                DrawMapBackground_4(x_base, k, color, isDrawingForeground);
            }
            else if (actual_castle == 5)
            {
                DrawMapBackground_5(x_base, k, color, isDrawingForeground);
            }
        }

        bool isTriggeredPlatformActivated(ref Entity result)
        {
            return false;
        }

        bool isTriggeredPlatformActivated()
        {
            Entity result = null;
            return isTriggeredPlatformActivated(ref result);
        }

        /// <summary>
        /// Passes the proposed camera centre and scale through UpdateCamera_CutScene_vector so that
        /// UpdateCutScene(true) can replace them. The results are copied back into the caller's
        /// variables.
        /// </summary>
        void UpdateCamera_CutScene(ref float cx, ref float cy, ref float s)
        {
            UpdateCamera_CutScene_vector.X = cx;
            UpdateCamera_CutScene_vector.Y = cy;
            UpdateCamera_CutScene_vector.Z = s;
            UpdateCutScene(true);
            cx = UpdateCamera_CutScene_vector.X;
            cy = UpdateCamera_CutScene_vector.Y;
            s = UpdateCamera_CutScene_vector.Z;
        }

        /// <summary>
        /// Computes the camera target for this frame, eases the current camera toward it, clamps
        /// the view inside the map, and builds the transform matrices. isBlendingNeeed set to false
        /// makes the zoom jump straight to its target.
        /// </summary>
        void UpdateCamera(bool isBlendingNeeed)
        {
            Matrix t1, t2, s, r;
            float new_cx, new_cy, new_s, s_factor, shake_y;
            int boss_id;
            int TS = map.tile_size;
            Entity player = entity[0], pseudoEntity = null;
            // The target leads the player by 32 frames of horizontal velocity and sits three tiles
            // above them.
            new_cx = player.x + player.vx * 32;
            new_cy = player.y - TS * 3;
            new_s = 1;
            boss_id = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 1);
            if (game_phase == 0)
            {
                // In the intro phase the zoom eases from 2 to 1. Progress runs from counter 60 to
                // counter 300 on a 0–100 scale, so counter 180 gives progress 50.
                new_s = blend(2, 1, Cx.Clamp((game_phase_counter - 60) * 100f / 240, 0, 100));
            }
            else if (game_phase == 3)
            {
                UpdateCamera_CutScene(ref new_cx, ref new_cy, ref new_s);
            }
            else if (boss_id >= 0)
            {
                Entity boss = entity[boss_id];
                // With the subtype-1 boss present, the camera centres horizontally between the
                // player and the boss. It is raised by a further three tiles, and each castle may
                // then override the vertical or horizontal target.
                new_cx = (player.x + boss.x) / 2;
                new_cy -= TS * 3;
                if (actual_castle == 1)
                {
                    if (boss.status == Entity.SPECIAL_3)
                    {
                        new_cy = boss.y - TS * 6;
                    }
                }
                else if (actual_castle == 2)
                {
                    new_cy = (player.y + boss.y) / 2 - TS * 8;
                }
                else if (actual_castle == 3)
                {
                    // In castle 3 the camera first averages the x of the subtype 0 and subtype 1
                    // bosses, then averages that point with the player x.
                    new_cx = ((entity[GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 0)].x + entity[GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 1)].x) / 2 + player.x) / 2;
                }
            }
            // These branches test status as bit flags. A HURTING player zooms to 1.3 and a DYING
            // player to 1.6, and these override any zoom chosen above.
            if ((player.status & Entity.HURTING) != 0)
            {
                new_s = 1.3f;
            }
            else if ((player.status & (Entity.DYING)) != 0)
            {
                new_s = 1.6f;
            }
            if (isTriggeredPlatformActivated(ref pseudoEntity))
            {
                new_cx = pseudoEntity.x + 64;
                new_cy = pseudoEntity.y - 128;
            }
            if (!isBlendingNeeed)
            {
                UpdateCamera_s = new_s;
            }
            // The position eases by 5 per update while the zoom is still changing. Once the scale
            // matches its target, the position uses progress 100, so it locks straight onto the
            // target.
            s_factor = UpdateCamera_s == new_s ? 100 : 5;
            UpdateCamera_s = blend(UpdateCamera_s, new_s, 5);
            UpdateCamera_cx = blend(UpdateCamera_cx, new_cx, s_factor);
            UpdateCamera_cy = blend(UpdateCamera_cy, new_cy, s_factor);
            // The half-view is 320 / s by 180 / s world pixels. At s = 2 the centre x is kept
            // between 160 and WidthPixel - 160, so the view never shows past the map edge.
            UpdateCamera_cx = Cx.Clamp(UpdateCamera_cx, 320 / UpdateCamera_s, map.WidthPixel() - 320 / UpdateCamera_s);
            UpdateCamera_cy = Cx.Clamp(UpdateCamera_cy, 180 / UpdateCamera_s, map.HeightPixel() - 180 / UpdateCamera_s);
            // Every translation here is multiplied by 1000, both the camera offset and the 320 and
            // 180 screen centre below. The units stay consistent before Cx.spriteBatch_matrix is
            // applied.
            Matrix.CreateTranslation(-UpdateCamera_cx * 1000, -UpdateCamera_cy * 1000, 0, out t1);
            Matrix.CreateScale(UpdateCamera_s, UpdateCamera_s, 1, out t2);
            Matrix.Multiply(ref t1, ref t2, out s);
            // When actual_newgame is 3, the view gets a slow rotation of up to 0.1 radians,
            // following a sine of app_counter.
            if (actual_newgame == 3)
            {
                Matrix.CreateRotationZ(Cx.SinDeg(app_counter * 2) * 0.1f, out r);
                Matrix.Multiply(ref s, ref r, out s);
            }
            shake_y = 180;
            // The shake moves the view vertically by the remaining count, with the sign
            // alternating by parity, and decreases by one per update. A counter of 5 becomes 4 and
            // gives 176, then 3 and gives 183, then 2 and gives 178.
            if (UpdateCamera_shake_counter > 0)
            {
                UpdateCamera_shake_counter--;
                shake_y += UpdateCamera_shake_counter * (UpdateCamera_shake_counter % 2 == 0 ? -1 : 1);
            }
            Matrix.CreateTranslation(320000, shake_y * 1000, 0, out t1);
            // isOnscreen_matrix keeps the world-to-screen transform without the sprite batch
            // matrix. DrawScreen_camera_matrix is the full transform that includes it.
            Matrix.Multiply(ref s, ref t1, out isOnscreen_matrix);
            Matrix.Multiply(ref isOnscreen_matrix, ref Cx.spriteBatch_matrix, out DrawScreen_camera_matrix);
        }

		/// <summary>
		/// These tables hold the pixel width of each glyph in the number sprite sheets, for digits
		/// 0–9 and a glyph 10. A glyph's source x is the sum of the widths before it.
		/// </summary>
		public static readonly int[] DrawNumLarge_coord = new int[] { 11, 6, 11, 11, 11, 11, 11, 11, 11, 11, 6 };
		public static readonly int[] DrawNumMedium_coord = new int[] { 8, 4, 8, 8, 8, 8, 8, 8, 8, 8, 8 };

        /// <summary>
        /// Draws one glyph from sprite 37 and returns the x where the next glyph starts. An index
        /// outside the table draws nothing and returns x unchanged, which is also what a negative
        /// digit produces.
        /// </summary>
        float DrawNumLarge_SingleDigit(int num, float x, float y, uint color)
        {
            if (num < 0 || num >= DrawNumLarge_coord.Length)
            {
                return x;
            }
            int i, source_x;
            int w = DrawNumLarge_coord[num];
            source_x = 0;
            // For digit 2 this sums 11 + 6, so the glyph is cut from source x 17 with width 11.
            for (i = 0; i < num; i++)
            {
                source_x += DrawNumLarge_coord[i];
            }
            Cx.DrawSpriteCropped(37, x, y, w, 16, source_x, 0, w, 16, color);
            return x + w;
        }

        /// <summary>
        /// Draws one glyph from sprite 36. type selects the 16-pixel-high row in the sheet and
        /// scale enlarges the drawn glyph. Glyph 11 exists only for types 4, 5 and 6, each with its
        /// own width, and other out-of-range indices draw nothing.
        /// </summary>
        float DrawNumMedium_SingleDigit(int num, float x, float y, uint color, int type, float scale)
        {
            int source_x, i;
            int w = 0;
            if (type == 4 && num == 11)
            {
                w = 28;
            }
            else if (type == 5 && num == 11)
            {
                w = 24;
            }
            else if (type == 6 && num == 11)
            {
                w = 10;
            }
            else
            {
                if (num < 0 || num >= DrawNumMedium_coord.Length)
                {
                    return x;
                }
                w = DrawNumMedium_coord[num];
            }
            source_x = 0;
            // For glyph 11 this sums all eleven table entries, 8 + 4 + 9 × 8 = 84, so that glyph
            // starts at source x 84.
            for (i = 0; i < num; i++)
            {
                source_x += DrawNumMedium_coord[i];
            }
            // Only w - 1 pixels are drawn, but the pen advances by the full w. This leaves one
            // scaled pixel of spacing after each glyph.
            Cx.DrawSpriteCropped(36, x, y, (w - 1) * scale, 15 * scale, source_x, type * 16, w - 1, 15, color);
            return x + w * scale;
        }

        /// <summary>
        /// Returns the decimal digit at position pos, counting from 0 at the ones place. For 305
        /// with pos = 1, 305 / 10 = 30 and 30 % 10 = 0.
        /// </summary>
        int GetNthDigit(int num, int pos)
        {
            int t = (int)Math.Pow(10, pos);
            return num / t % 10;
        }

        /// <summary>
        /// Counts the digits by raising the threshold tenfold until it exceeds num, then draws them
        /// from the most significant digit down. It returns the x after the last glyph. Zero counts
        /// as one digit and is drawn as "0".
        /// </summary>
        float DrawNumLarge(int num, float x, float y, uint color)
        {
            int i, num_digits = 1, threshold;
            threshold = 10;
            while (threshold <= num)
            {
                threshold *= 10;
                num_digits++;
            }
            for (i = num_digits - 1; i >= 0; i--)
            {
                x = DrawNumLarge_SingleDigit(GetNthDigit(num, i), x, y, color);
            }
            return x;
        }

        /// <summary>
        /// Same digit counting and drawing order as DrawNumLarge, but with the medium glyphs, so
        /// the row type and scale are passed through to each digit.
        /// </summary>
        float DrawNumMedium(int num, float x, float y, uint color, int type, float scale)
        {
            int i, num_digits = 1, threshold;
            threshold = 10;
            while (threshold <= num)
            {
                threshold *= 10;
                num_digits++;
            }
            for (i = num_digits - 1; i >= 0; i--)
            {
                x = DrawNumMedium_SingleDigit(GetNthDigit(num, i), x, y, color, type, scale);
            }
            return x;
        }

        /// <summary>
        /// Rebuilds the minimap texture with one pixel per map tile in layer 0. Tiles already drawn
        /// are shown as white for solid tiles and opaque black otherwise. Tiles not yet drawn stay
        /// transparent.
        /// </summary>
        void UpdateCastleMap()
        {
            int x, y, tile_type;
            int size = 1;
            Cx.SetRenderTarget(id_castle_small_rtt);
            // The render target is cleared to transparent first, so pixels from a previous rebuild
            // do not remain.
            Cx.device.Clear(ClearOptions.Target, Color.Transparent, 1, 0);
            Cx.SpriteDrawBegin(ref Cx.rtt_scalingmatrix, 1, true);
            int height, width;
            height = map.Height();
            width = map.Width();
            for (y = 0; y < height; y++)
            {
                for (x = 0; x < width; x++)
                {
                    tile_type = map.GetTileAtPosition(x, y, 0);
                    if (tile_type > 0 && map.isTileAlreadyDrawn(x, y))
                    {
                        // The value -1 cast to uint is 0xffffffff, opaque white. The value 255 is
                        // 0x000000ff, opaque black.
                        Cx.DrawFlatSquare(x * size, y * size, size, size, (uint)(map.isSolidTile(tile_type) ? -1 : 255));
                    }
                }
            }
            // The sprite batch is ended before the render target is reset with -1, so the queued
            // squares are drawn into the minimap and not onto the screen.
            Cx.SpriteDrawEnd();
            Cx.SetRenderTarget(-1);
        }

        /// <summary>
        /// Draws the minimap stretched to w by h and overlays a blinking 8×8 cursor at the player's
        /// tile position. size converts minimap pixels to screen pixels on the basis of a 256-unit
        /// width.
        /// </summary>
        void DrawCastleMap(float x, float y, float w, float h)
        {
            float size;
            int cursor_state;
            Entity player = entity[0];
            size = w / 256;
            Cx.DrawSprite(id_castle_small_rtt, x, y, w, h);
            // frame_counter / 8 % 6 gives 0–5, and values above 3 are mirrored, so the cursor
            // frames play 0,1,2,3,2,1 and repeat every 48 frames.
            cursor_state = frame_counter / 8 % 6;
            if (cursor_state > 3)
            {
                cursor_state = 6 - cursor_state;
            }
            // The cursor is moved left by 4 minimap pixels, half its width, and up by 8, its full
            // height, relative to the player's tile.
            Cx.DrawSpriteCropped(id_castle_map_cursor, x + (player.x / map.tile_size - 4) * size, y + (player.y / map.tile_size - 8) * size, 8 * size, 8 * size, cursor_state * 8, 0, 8, 8, uint.MaxValue);
        }

        void DrawBar(float x, float y, float w, float h, uint c)
        {
            Cx.DrawFlatSquare(x, y, w, h, c);
        }

        /// <summary>
        /// Draws the player health icon and numbers, the experience level and bar, the curse timer
        /// when it applies, and the boss health bar. Every element uses the same fade alpha.
        /// </summary>
        void DrawHUD()
        {
            float x, y, f, h;
            int hp_height;
            Entity player = entity[0], boss;
            uint color;
            uint alpha;
            // In game_phase 6 the HUD fades out by 2 alpha per frame, reaching 0 at counter 128.
            // In castle 5 it is hidden at once. Otherwise it is the inverse of the curtain value.
            if (game_phase == 6)
            {
                if (actual_castle == 5)
                {
                    alpha = 0;
                }
                else
                {
                    alpha = (uint)Math.Max(0, 255 - game_phase_counter * 2);
                }
            }
            else
            {
                alpha = (uint)((1 - DrawCurtain_value) * 255);
            }
            color = 0xffffff00 | alpha;
            x = 56;
            y = 28;
            f = 32;
            Cx.DrawSpriteCropped(38, x, y, f, f, 0, 0, 32, 32, color);
            if (player.hp > 0)
            {
                // The icon fill is 18 pixels high at full health and is cut from the second
                // 32-pixel column, aligned to the bottom at row 29. With hp 5 of 10 it is 9 pixels
                // high and starts at y + 20.
                hp_height = 18 * player.hp / player.max_hp;
                Cx.DrawSpriteCropped(38, x, y + 29 - hp_height, f, hp_height, 32, 29 - hp_height, 32, hp_height, color);
            }
            y += 26;
            x = DrawNumMedium(player.hp, x + 16, y, color, 0, 1);
            // Glyph 10 is drawn between the current and the maximum health values.
            x = DrawNumMedium_SingleDigit(10, x, y, color, 0, 1);
            x = DrawNumMedium(player.max_hp, x, y, color, 0, 1);
            if (actual_newgame == 4)
            {
                // When actual_newgame is 4, princess_curse_counter / 60 is shown in whole seconds
                // at a fixed position in a reddish colour.
                x = DrawNumMedium(princess_curse_counter / 60, 96, 36, 0xff900000 | alpha, 0, 1);
            }
            x = 496;
            y = 36;
            f = 96;
            Cx.DrawSpriteCropped(32, x + 8, y, f, 16, 0, 0, (int)f, 16, color);
            DrawNumLarge(exp_level, x + 64, y - 1, color);
            y += 16;
            Cx.DrawSpriteCropped(32, x, y, f, 16, 0, 16, (int)f, 16, color);
            // The experience bar width is the fraction of points toward the next level times 63
            // pixels. The cast to float keeps this from being an integer division.
            h = (float)exp_points / exp_points_to_next_level;
            Cx.DrawSpriteCropped(32, x + 24, y, h * 63, 16, 24, 32, (int)(h * 63), 16, color);
            // h is reused to hold the boss entity id. A negative result means there is no boss,
            // and no bar is drawn.
            h = GetUniqueEntityId(ENTITY_TYPE_BOSS);
            if (h >= 0)
            {
                boss = entity[(int)h];
                f = 213;
                x = 320 - f / 2 - 2;
                y = 36;
                // ANDing with color, which is 0xffffff00 | alpha, keeps each bar's RGB and limits
                // its alpha to the HUD fade. The 255 frame colour thus becomes black at the HUD's
                // alpha.
                DrawBar(x, y, f + 4, 12, 255 & color);
                x += 2;
                y += 2;
                DrawBar(x, y, f, 8, 0xd04050ff & color);
                // Because f is a float, the fill width is computed in floating point. At half
                // health the fill covers 106.5 of the 213 pixels.
                DrawBar(x, y, f * boss.hp / boss.max_hp, 8, 0x343493ff & color);
            }
        }

        /// <summary>
        /// Covers the whole 640×360 screen in white with opacity k. k is clamped to 0–1, and at 0
        /// nothing is drawn.
        /// </summary>
        void DrawWhiteFade(float k)
        {
            k = Cx.Clamp(k, 0, 1);
            if (k == 0)
            {
                return;
            }
            uint color = 0xffffff00 | (uint)(k * 255);
            DrawBar(0, 0, 640, 360, color);
        }

        /// <summary>
        /// Plays the level-result sequence in game_phase 6, each stage starting at a set
        /// game_phase_counter: band at 0, title at 90, stat rows from 120, 20 frames apart, stamp
        /// at 440, then the final white fade. Each early return ends the frame's drawing at the
        /// stage reached so far.
        /// </summary>
        void DrawLevelCompleted()
        {
            if (game_phase != 6)
            {
                return;
            }
            float x, dx, dy, h, shake_y = UpdateCamera_shake_counter * (UpdateCamera_shake_counter % 2 == 0 ? -1 : 1);
            int t = game_phase_counter;
            // A translucent black band opens from the screen centre by 30 pixels per frame and is
            // full height after 12 frames.
            h = Math.Min(360, t * 30);
            Cx.DrawFlatSquare(0, 180 - h / 2, 640, h, 0xb0);
            t -= 90;
            if (t < 0)
            {
                return;
            }
            dx = 384;
            h = 96;
            // The castle title slides down from y = -96 at 20 pixels per frame and stops at the
            // top edge, plus the shake offset.
            dy = shake_y + Math.Min(0f, t * 20 - h);
            Cx.DrawSprite(id_level_intro + actual_castle - 1, 640 - dx, dy, dx, h, uint.MaxValue);
            t -= 30;
            if (t < 0)
            {
                return;
            }
            dy = shake_y + 110;
            h = 52;
            // The tick sound plays on every even frame during the first 160 frames of the stats
            // stage.
            if (t < 160 && t % 2 == 0)
            {
                sound.PlaySoundFX(id_level_result_tick_sound, false);
            }
            int i;
            int type = 3;
            for (i = 0; i < 3; i++)
            {
                string str = language.Item(31 + i);
                // Each row slides in from x = -640 to 64 over about 8 frames. Its value is
                // right-aligned at the mirrored margin 640 - x.
                x = blend(-640, 64, Math.Min(100, t * 12));
                DrawTextWithBlackBorder(type, str, x, dy, uint.MaxValue);
                int final_value;
                if (i == 0)
                {
                    // The time stat subtracts the frames already spent in this phase from
                    // elapsed_time_counter.
                    final_value = elapsed_time_counter - game_phase_counter;
                }
                else if (i == 1)
                {
                    final_value = killed_enemies_counter;
                }
                else
                {
                    final_value = partial_exp_gained;
                }
                // The value counts up linearly over 120 frames. At t = 60 a value of 40 is shown
                // as 20.
                final_value = final_value * Math.Min(t, 120) / 120;
                string value_as_string;
                if (i == 0)
                {
                    int seconds = final_value / 60 % 60;
                    // Frames are read at 60 per second and shown as minutes:seconds. 4530 frames
                    // gives 1 minute and 75 % 60 = 15 seconds, shown as "1:15".
                    value_as_string = (final_value / 3600) + (seconds < 10 ? ":0" : ":") + seconds;
                }
                else
                {
                    value_as_string = "" + final_value;
                }
                dx = Cx.TextWidth(type, value_as_string);
                DrawTextWithBlackBorder(type, value_as_string, 640 - x - dx, dy, uint.MaxValue);
                dy += h;
                // Each row starts 20 frames after the previous one, so after the loop t has
                // dropped by 60 in total.
                t -= 20;
                if (t < 0)
                {
                    return;
                }
            }
            t -= 260;
            if (t < 0)
            {
                return;
            }
            // The stamp shrinks from 4 times its size by 0.2 per frame to normal size at t = 15.
            // It rotates from -2π to -π/6 over 20 frames.
            float scale = Math.Max(1, 4 - t * 0.2f);
            dx = 570 * scale;
            dy = 290 * scale;
            float rotation = blend(-6.2831855f, -0.5235988f, Math.Min(100, t * 5));
            Cx.DrawSpriteCropped(id_level_completed, 320, 180, dx, dy, 0, 0, 570, 290, uint.MaxValue, rotation, 0, ref DrawLevelCompleted_center);
            // t is an integer here, so the shake and sound fire on exactly one frame, when the
            // stamp has settled.
            if (t == 20)
            {
                ActivateScreenShake(30);
                sound.PlaySoundFX(32, false);
            }
            // The white fade starts 90 frames before the phase's delay constant for the level or
            // the final castle, and reaches full white 60 frames later.
            t = game_phase_counter - (actual_castle == 5 ? GAME_COMPLETED_DELAY_FRAMES : LEVEL_COMPLETED_DELAY_FRAMES) + 90;
            if (t < 0)
            {
                return;
            }
            DrawWhiteFade(t / 60f);
        }

        /// <summary>
        /// Plays the failure sequence in game_phase 4: a dark band, two halves of the game-over
        /// sprite sliding together, water particles over them, and a white fade.
        /// </summary>
        void DrawLevelFailed()
        {
            if (game_phase != 4)
            {
                return;
            }
            float t = game_phase_counter;
            float y, x, shake_y = UpdateCamera_shake_counter * (UpdateCamera_shake_counter % 2 == 0 ? -1 : 1);
            t = game_phase_counter;
            // The band opens at 20 pixels per frame up to 128 high, centred on the shaken screen
            // middle.
            int w, h = (int)Math.Min(128f, t * 20);
            Cx.DrawFlatSquare(0, shake_y + 180 - h / 2, 640, h, 0xd0);
            t -= 30;
            if (t < 0)
            {
                return;
            }
            h = 64;
            y = shake_y + 180 - h / 2;
            // From counter 30 the two halves close in over 10 frames. The left piece, source x 0
            // to 176, comes from the left, and the right piece, from source x 176, comes from the
            // right. They meet at x = 320.
            x = blend(-640, 0, Math.Min(100f, t * 10));
            w = 176;
            Cx.DrawSpriteCropped(id_game_over, 320 - w + x, y, w, h, 0, 0, w, h, uint.MaxValue);
            w = 164;
            Cx.DrawSpriteCropped(id_game_over, 320 - x, y, w, h, 176, 0, w, h, uint.MaxValue);
            DrawEnemyShotsAndParticles_DrawWaterParticles();
            t = game_phase_counter - 180;
            if (t < 0)
            {
                return;
            }
            // The white fade starts at counter 180 and reaches full at 240.
            DrawWhiteFade(t / 60);
        }

        /// <summary>
        /// Plays the level intro in game_phase 0: a white fade-in, a band centred at y = 128, and a
        /// castle title text with its title sprite. The text and sprite move in opposite
        /// directions.
        /// </summary>
        void DrawLevelIntro()
        {
            if (game_phase != 0)
            {
                return;
            }
            float k, width, height, x;
            int t = game_phase_counter;
            // The screen starts fully white and clears linearly between counter 30 and 60.
            DrawWhiteFade(1 - Cx.Clamp((t - 30) / 30f, 0, 1));
            t -= 60;
            if (t < 0)
            {
                return;
            }
            // The band grows by 10 pixels per frame to 108 from counter 60, and from counter 230
            // it shrinks by 11 per frame.
            if (game_phase_counter < 230)
            {
                height = Math.Min(108, t * 10);
            }
            else
            {
                height = 108 - (game_phase_counter - 230f) * 11;
            }
            k = 128 - height / 2;
            Cx.DrawFlatSquare(0, k, 640, height, 0xb0);
            t -= 10;
            if (t < 0)
            {
                return;
            }
            // The title text is language item 30 followed by the castle number.
            string str = language.Item(30) + actual_castle;
            if (t < 10)
            {
                // In the first 10 frames the offset slides from 1280 to 0. The text comes in from
                // the left and the sprite from the right, because they add x with opposite signs.
                x = blend(1280, 0, Cx.Clamp(t * 10, 0, 100));
            }
            else if (game_phase_counter < 230)
            {
                // Between entry and exit the two elements drift apart slowly, by 0.1 pixels per
                // frame.
                x = -(game_phase_counter - 10) * 0.1f;
            }
            else
            {
                x = -23 - blend(0, 1280, Cx.Clamp((game_phase_counter - 230) * 10, 0, 100));
            }
            width = Cx.TextWidth(3, str);
            k -= 6;
            DrawTextWithBlackBorder(3, str, 320 - x - width / 2, k, uint.MaxValue);
            width = 384;
            height = 96;
            k += 32;
            Cx.DrawSprite(id_level_intro + (actual_castle - 1), 320 + x - width / 2, k, width, height, 0xffffffff);
        }

        /// <summary>
        /// After the player has been dying for 120 frames, the global sprite colour factor is
        /// dimmed very slowly. At status_counter 1720 the RGB factor is 0.9. Outside that state the
        /// factor is left as it is.
        /// </summary>
        void DrawScreen_SetLightFactor()
        {
            float light_factor;
            Entity player = entity[0];
            if (player.status == Entity.DYING && player.status_counter > 120)
            {
                light_factor = Math.Max(0, 1 - (player.status_counter - 120) / 16000.0f);
                Cx.SetSpriteDrawFactor(light_factor, light_factor, light_factor, 1);
            }
        }

        /// <summary>
        /// Draws the inside of a door as five 128-pixel layers, back (index 4) to front (index 0).
        /// Each layer is shifted by the door's screen offset from the centre times (i + 1), so
        /// deeper layers move more and show parallax depth.
        /// </summary>
        void DrawObjectsBehindTheMap_DrawDoorInside(ref Entity e)
        {
            int i;
            float move_x, move_y;
            float TS = map.tile_size;
            // The door's screen position is written to a shared field, and the shifts below are
            // measured from the screen centre at (320, 180).
            Pos2Screen(e.x - TS * 0.5f, e.y - TS * 3, out DrawObjectsBehindTheMap_DrawDoorInside_v);
            for (i = 4; i >= 0; i--)
            {
                move_x = (DrawObjectsBehindTheMap_DrawDoorInside_v.X - 320) * (i + 1) * 0.01f;
                move_y = (DrawObjectsBehindTheMap_DrawDoorInside_v.Y - 180) * (i + 1) * 0.02f;
                Cx.DrawSpriteCropped(e.bob_id, e.x - TS * 4.5f - move_x, e.y - TS * 5 - move_y, 128, 128, i * 128, 0, 128, 128, uint.MaxValue);
            }
        }

        /// <summary>
        /// Draws the subtype-1 object entities that are roughly on screen, in castle 1 or lower,
        /// behind the map tiles.
        /// </summary>
        void DrawObjectsBehindTheMap()
        {
            int i;
            Entity e;
            for (i = 0; i < static_entity_len; i++)
            {
                e = static_entity[i];
                if (e.type == ENTITY_TYPE_OBJECT && actual_castle <= 1 && e.subtype == 1 && isRoughlyOnscreen(ref e))
                {
                    DrawObjectsBehindTheMap_DrawDoorInside(ref e);
                }
            }
        }

        /// <summary>
        /// Draws the static objects for each castle, then the lanterns, save statues and visible
        /// triggers from the entity list, in front of the map tiles. Only entities that are roughly
        /// on screen are drawn.
        /// </summary>
        void DrawObjectsInFrontOfTheMap()
        {
            int i, j;
            int TS = map.tile_size;
            int w;
            Entity e;
            Entity player = entity[0];
            for (i = 0; i < static_entity_len; i++)
            {
                e = static_entity[i];
                if (e.type == ENTITY_TYPE_OBJECT && isRoughlyOnscreen(ref e))
                {
                    if (e.subtype == 1 && actual_castle == 2)
                    {
                        // The castle 2 glow alpha follows 1 - |cos| of app_counter plus half the
                        // object's y. Objects at different heights pulse out of phase.
                        j = (int)((1 - Math.Abs(Cx.CosDeg(app_counter + e.y / 2))) * 255);
                        Cx.DrawSpriteCropped(e.bob_id, e.x - 16, e.y + 16, 32, 32, 0, 0, 32, 32, uint.MaxValue);
                        Cx.DrawSpriteCropped(e.bob_id, e.x - 16, e.y + 16, 32, 32, 32, 0, 32, 32, (uint)(0xffffff00 | j));
                    }
                    if (e.subtype == 1 && actual_castle == 3)
                    {
                        // The last argument picks a flip from the parity of (x + y) / TS, so
                        // neighbouring objects alternate their orientation.
                        Cx.DrawSprite(e.bob_id, e.x, e.y, 48, 48, uint.MaxValue, (int)(e.x + e.y) / TS % 2 == 0 ? 1 : 0);
                    }
                    if (e.subtype == 1 && actual_castle == 4)
                    {
                        // The four-frame animation advances every 6 app_counter ticks and is
                        // offset by the tile position, so the objects do not animate in step.
                        j = (int)(app_counter / 6 + e.x / TS + e.y / TS) % 4;
                        Cx.DrawSpriteCropped(e.bob_id, e.x - TS / 2, e.y + TS, 32, 32, j * 32, 0, 32, 32, uint.MaxValue);
                    }
                    if (e.subtype == 1 && actual_castle == 5)
                    {
                        // The Manhattan distance to the player minus three tiles sets the glow.
                        // With a 32-pixel tile the glow is full within 3 tiles and gone once the
                        // excess reaches about 57 pixels, where the squared value passes 3200.
                        float dist = Math.Max(0, Math.Abs(e.x - player.x) + Math.Abs(e.y - player.y) - TS * 3);
                        j = (int)((1 - Cx.Clamp(dist * dist / (TS * 100f), 0, 1)) * 255);
                        Cx.DrawSpriteCropped(e.bob_id, e.x - 16, e.y + 16, 32, 32, 0, 0, 32, 32, uint.MaxValue);
                        Cx.DrawSpriteCropped(e.bob_id, e.x - 16, e.y + 16, 32, 32, 32, 0, 32, 32, (uint)(0xffffff00 | j));
                    }
                    if (e.subtype == 2 && actual_castle <= 1)
                    {
                        // e.extra selects the 128-pixel frame, counting from 1.
                        j = e.extra - 1;
                        w = 128;
                        Cx.DrawSpriteCropped(e.bob_id, e.x - w / 2, e.y - w / 2 + 32, w, w, j * w, 0, w, w, uint.MaxValue);
                    }
                }
            }
            for (i = 0; i < MAX_ENTITIES; i++)
            {
                e = entity[i];
                if (isLantern(ref e) && isRoughlyOnscreen(ref e))
                {
                    j = (int)(app_counter / 6 + e.x / TS + e.y / TS) % 4;
                    // A lantern tilts by 0.01 radians per pixel it has moved horizontally from its
                    // start position.
                    float r = (e.x - e.start_x) * 0.01f;
                    Cx.DrawSpriteCropped(e.bob_id, e.x, e.y, 64, 64, j * 64, 0, 64, 64, uint.MaxValue, r, 0, ref DrawLantern_center);
                }
                if (e.type == ENTITY_TYPE_SAVE_STATUE && isRoughlyOnscreen(ref e))
                {
                    j = e.status == Entity.SPECIAL_2 ? 1 : 0;
                    Cx.DrawSpriteCropped(e.bob_id, e.x - 16, e.y - 32, 32, 64, j * 32, 0, 32, 64, uint.MaxValue);
                }
                if (e.type == ENTITY_TYPE_TRIGGER && !isHiddenTrigger(e.subtype) && isRoughlyOnscreen(ref e))
                {
                    // status_counter / 4 % 4 changes frame every 4 counts.
                    j = e.status_counter / 4 % 4;
                    // The frame cycle is 0,1,2,1, and status DYING pins frame 3.
                    if (j == 3)
                    {
                        j = 1;
                    }
                    if (e.status == Entity.DYING)
                    {
                        j = 3;
                    }
                    Cx.DrawSpriteCropped(e.bob_id, e.x - 16, e.y - 16, 32, 32, j * 32, 0, 32, 32, uint.MaxValue);
                }
            }
        }

        /// <summary>
        /// Draws one vertical column of the boss flame at world x 173 tiles + dx, 4000 pixels tall.
        /// dx and w are mapped to a matching slice of a texture 720 units wide that spans 67 tiles.
        /// </summary>
        void DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack_DrawColumn(float dx, float w, float y, uint c, bool isClamp2PlatformNeeded)
        {
            float TS = map.tile_size;
            float size, height = 720, src_x, src_w;
            src_x = dx / (67 * TS);
            src_w = w / (67 * TS);
            size = 4000;
            float factor = 1;
            // When clamping is requested, the column stops at tile row 28 and the source height
            // shrinks in proportion. A column starting 1000 pixels above that row gets factor 0.25
            // and 180 source rows.
            if (isClamp2PlatformNeeded && y + size > 28 * TS)
            {
                size = 28 * TS - y;
                factor = size / 4000;
            }
            Cx.DrawSpriteCropped(id_map_background, 173 * TS + dx, y, w, size, (int)(src_x * height), 0, (int)(src_w * height), (int)(factor * height), c);
        }
    }
}
