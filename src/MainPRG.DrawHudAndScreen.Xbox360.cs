/*
 * Draws each frame of the castle levels, plus the logo and menu backgrounds. DrawScreen opens four
 * sprite batches in a fixed order: the map background in screen space; the world under the camera
 * matrix (map, objects, water, characters, particles); a second camera-space batch, opened with a
 * different second argument, for DrawLights; and a screen-space overlay with the HUD, phase
 * banners, fades and the curtain. Most helpers time their animations from shared counters such as
 * game_phase_counter, app_counter or frame_counter. UpdateCastleMap renders the explored map into
 * an off-screen target, which DrawCastleMap later scales onto the screen. Screen-space coordinates
 * assume a 640 by 360 canvas.
 */
namespace AmazingPrincessSarah
{
  using Microsoft.Xna.Framework;
  using Microsoft.Xna.Framework.Audio;
  using Microsoft.Xna.Framework.Content;
  using Microsoft.Xna.Framework.GamerServices;
  using Microsoft.Xna.Framework.Input;
  using Microsoft.Xna.Framework.Storage;
  using Microsoft.Xna.Framework.Graphics;
  using Microsoft.Xna.Framework.Media;
  using System;

  public partial class MainPRG : Microsoft.Xna.Framework.Game
  {
    /// <summary>
    /// Redraws the mini-map into id_castle_small_rtt at one pixel per tile, inside its own
    /// begin/end pair, then passes -1 to leave that target; DrawCastleMap only shows whatever this
    /// last rendered.
    /// </summary>
    private void UpdateCastleMap()
    {
      int x, y, tile;
      int size = 1;

      this.Cx.SetRenderTarget(id_castle_small_rtt);
      // Clearing to transparent makes tiles that are skipped below show as holes, not as pixels
      // left from an earlier update.
      this.Cx.device.Clear(ClearOptions.Target, Color.Transparent, 1, 0);
      this.Cx.SpriteDrawBegin(ref this.Cx.rtt_scalingmatrix, 1, true);

      int map_w, map_h;
      map_h = this.map.Height();
      map_w = this.map.Width();

      for (y = 0; y < map_h; y++)
      {
        for (x = 0; x < map_w; x++)
        {
          tile = this.map.GetTileAtPosition(x, y, 0);

          // Only non-empty tiles for which isTileAlreadyDrawn holds are plotted. Solid tiles get
          // UInt32.MaxValue and the rest 0xFF, so with size 1 a solid tile at (10, 4) becomes the
          // white pixel at (10, 4).
          if (tile > 0 && this.map.isTileAlreadyDrawn(x, y))
          {
            this.Cx.DrawFlatSquare(x * size, y * size, size, size, (map.isSolidTile(tile) ? UInt32.MaxValue : 0xFFu));
          }
        }
      }

      this.Cx.SpriteDrawEnd();
      this.Cx.SetRenderTarget(-1);
    }

    /// <summary>
    /// Shows the mini-map at w by h and puts a blinking cursor at the player's tile. scale treats
    /// the target as 256 pixels wide, so w = 512 gives 2, and a player on tile (20, 30) gets the
    /// cursor at x + 32, y + 44.
    /// </summary>
    private void DrawCastleMap(float x, float y, float w, float h)
    {
      Entity p; float scale; int blink;

      p = this.entity[0]; // Player

      scale = w / 256.0F;
      this.Cx.DrawSprite(id_castle_small_rtt, x, y, w, h, uint.MaxValue);

      // frame_counter / 8 % 6 runs 0..5, and the fold turns 4 and 5 into 2 and 1. The cursor
      // therefore steps through columns 0,1,2,3,2,1, each 4 pixels wide in the cursor sprite.
      blink = frame_counter / 8 % 6;
      if (blink > 3) blink = 6 - blink;
      this.Cx.DrawSpriteCropped(id_castle_map_cursor, x + ((p.x / this.map.tile_size) - 4.0F) * scale, y + ((p.y / this.map.tile_size) - 8.0F) * scale, 8.0F * scale, 8.0F * scale, blink * 4, 0, 4, 4, UInt32.MaxValue, 0.0F, 0);
    }

    private void DrawBar(float x, float y, float w, float h, uint c)
    {
      this.Cx.DrawFlatSquare(x, y, w, h, c);
    }


    /// <summary>
    /// Draws the life gauge, the experience gauge and, when a boss exists, its health bar. All of
    /// them share one alpha, so they fade together.
    /// </summary>
    private void DrawHUD()
    {
      Entity p, e;
      float x, y, w, h, scale;
      int hp_height;
      UInt32 color; uint alpha;

      p = this.entity[0]; // Player

      // While exiting a level, alpha drops by 2 per frame and is held at 0 from frame 128 on. In
      // castle 5 the HUD is hidden at once. Otherwise it follows the curtain, and a fully closed
      // curtain (1.0) gives alpha 0.
      if (this.game_phase == 6) // Exiting level
      {
        if (this.actual_castle == 5)
        {
          alpha = 0;
        }
        else
        {
          alpha = (UInt32)Math.Max(0, 255 - this.game_phase_counter * 2);
        }
      }
      else
      {
        alpha = (uint)((1 - this.DrawCurtain_value) * 255);
      }
      // White, with the computed alpha in the low byte. The same packing is used everywhere in
      // this class.
      color = 0xFFFFFF00 | alpha;

      // Life
      x = 56; y = 28; w = 32; h = w;
      this.Cx.DrawSpriteCropped(38, x, y, w, h, 0, 0, 32, 32, color, 0.0F, 0);
      if (p.hp > 0)
      {
        // Life fills at most 18 pixels, from the bottom up, using the right half of sprite 38. For
        // example, hp 5 of 10 gives 9 pixels, taken from source rows 20..28. Integer division
        // rounds down, so 1 of 20 draws nothing.
        hp_height = (18 * p.hp / p.max_hp);
        this.Cx.DrawSpriteCropped(38, x, y + 29 - hp_height, w, (float)hp_height, 32, 29 - hp_height, 32, hp_height, color, 0.0F, 0);
      }

      // Life number
      y += 26;
      // Each DrawNumMedium call returns the x after its digits, so hp, glyph 10 and max_hp are
      // laid out in a row.
      x = DrawNumMedium(p.hp, x + 16, y, color, 0, 1.0F);
      x = DrawNumMedium_SingleDigit(10, x, y, color, 0, 1.0F);
      x = DrawNumMedium(p.max_hp, x, y, color, 0, 1.0F);

      if (this.actual_newgame == 4)
      {
        // Only in new-game mode 4: shows princess_curse_counter divided by 60, in a reddish colour
        // that takes the HUD alpha.
        x = DrawNumMedium(this.princess_curse_counter / 60, 96, 36, 0xFF900000 | alpha, 0, 1.0F);
      }

      // Exper points
      x = 32 * 15 + 16; y = 36;
      w = 96; h = w / 6;
      this.Cx.DrawSpriteCropped(32, x + 8, y, w, h, 0, 0, (int)w, 16, color, 0.0F, 0);
      this.DrawNumLarge(this.exp_level, x + 64, y - 1, color);
      y += 16;
      this.Cx.DrawSpriteCropped(32, x + 00, y, w, h, 0, 16, (int)w, 16, color, 0.0F, 0);
      // Fraction of progress to the next level, times 63 pixels. For example, 30 of 120 points
      // gives 0.25, a bar 15.75 wide cropped to 15 source pixels.
      scale = ((float)this.exp_points / this.exp_points_to_next_level);
      this.Cx.DrawSpriteCropped(32, x + 24, y, scale * 63, 16, 24, 32, (int)(scale * 63), 16, color, 0.0F, 0);

      // scale is reused to hold the boss's entity index. A negative result skips the boss bar.
      scale = this.GetUniqueEntityId(ENTITY_TYPE_BOSS);
      if (scale >= 0)
      {
        e = this.entity[(int)scale];
        // The 213-pixel bar is centred on x = 320 (x = 211.5), inside a 217-pixel frame with a
        // 2-pixel border.
        w = 213; x = 320 - w / 2 - 2; y = 36;
        // Masking with 0xFF & color keeps only the HUD alpha byte, so the frame is black and fades
        // along with the rest. The two fills are masked the same way.
        this.DrawBar(x, y, w + 4, 12, 0xFF & color);
        x += 2; y += 2;
        this.DrawBar(x, y, w, 8, 0xD04050FF & color);
        // The fill width is w * hp / max_hp. A boss at half health fills 106.5 pixels.
        this.DrawBar(x, y, (float)(w * e.hp) / e.max_hp, 8, 0x343493FF & color);
      }
    }


    /// <summary>
    /// Covers the whole 640 by 360 canvas in white, with k clamped to 0..1 as opacity. For example,
    /// k = 0.5 gives alpha 127. At k = 0 it draws nothing.
    /// </summary>
    private void DrawWhiteFade(float k)
    {
      k = this.Cx.Clamp(k, 0.0F, 1.0F);

      if (k == 0.0F)
      {
        return;
      }

      UInt32 color = 0xFFFFFF00 | (UInt32)(k * 255);
      this.DrawBar(0, 0, 640, 360, color);
    }


    /// <summary>
    /// Timeline of the level-complete screen in phase 6, measured from game_phase_counter. Each
    /// stage subtracts its start from timer and returns early until that stage is reached.
    /// </summary>
    private void DrawLevelCompleted()
    {
      if (this.game_phase != 6) return;

      // Swings by the shake counter with a sign that flips on parity: a counter of 5 gives +5 and
      // 4 gives -4. The banner and stats jitter while a shake runs.
      float shake_val = this.UpdateCamera_shake_counter * ((this.UpdateCamera_shake_counter % 2 == 0) ? (-1) : (1));
      {
        float x, y, w, h;
        int timer = this.game_phase_counter;

        // A translucent black band grows from the screen centre at 30 pixels per frame and covers
        // the full height by frame 12.
        h = Math.Min(360, timer * 30);
        this.Cx.DrawFlatSquare(0, 180 - h / 2, 640, h, 0xB0);

        // The castle banner starts at frame 90. It slides down 20 pixels per frame from -96 and
        // settles at the top after about 5 frames.
        timer -= 3 * 30;
        if (timer < 0) return;

        w = 384; h = 96; y = shake_val + Math.Min(0, timer * 20 - h);
        // Adds actual_castle - 1 to pick the banner for each castle, so castle 1 uses
        // id_level_intro itself.
        this.Cx.DrawSprite(id_level_intro + this.actual_castle - 1, 640 - w, y, w, h, UInt32.MaxValue);

        timer -= 30;
        if (timer < 0) return;
        y = shake_val + 110; h = 52;

        // A tick plays on every other frame during the first 160 frames of the stats count-up.
        if (timer < 160 && timer % 2 == 0)
        {
          this.sound.PlaySoundFX(id_level_result_tick_sound);
        }

        const int font = 3; int i, tot; string s;
        // Three rows with labels from language items 31..33. Each label slides from -640 to 64,
        // the blend amount rising by 12 per frame and capped at 100. Each value is right-aligned
        // at the mirrored edge, 640 - x.
        for (i = 0; i < 3; i++)
        {
          s = this.language.Item(31 + i);
          x = blend(-640, 64, Math.Min(100, timer * 12));
          this.DrawTextWithBlackBorder(font, s, x, y, UInt32.MaxValue, 0);

          // Row 0 subtracts game_phase_counter from the elapsed time, so frames spent on this
          // screen are not counted.
          if (i == 0) tot = this.elapsed_time_counter - this.game_phase_counter;
          else if (i == 1) tot = this.killed_enemies_counter;
          else tot = this.partial_exp_gained;
          // Counts up from 0. At timer 120 the multiplier is 120/60/2 = 1, so the full value
          // shows. For example, 600 at timer 30 shows 600*30/60/2 = 150.
          tot = tot * Math.Min(timer, 120) / 60 / 2; // slow down

          // Shown as tot/3600, then tot/60 % 60 padded to two digits. For example, 7500 becomes
          // "2:05".
          if (i == 0) { s = (tot / 3600) + ((tot / 60 % 60) < 10 ? ":0" : ":") + (tot / 60 % 60); }
          else { s = tot + ""; }

          w = this.Cx.TextWidth(font, s, 0);
          this.DrawTextWithBlackBorder(font, s, 640 - x - w, y, UInt32.MaxValue, 0);

          y += h;
          // Every row starts 20 frames after the one above. The lower rows see a smaller timer, so
          // they slide and count later.
          timer -= 20;
          if (timer < 0) return;
        }

        // With the three 20-frame steps, the timer here is game_phase_counter - 440. The final
        // image zooms in from here.
        timer -= 260;
        if (timer < 0) return;

        // The zoom shrinks from 4 to 1 at 0.2 per frame, reaching 1 after 15 frames. The angle
        // blends from -2π to -π/6, capped at 100 from timer 20 on.
        float zoom = Math.Max(1F, 4F - (timer * 0.2F));
        w = 570 * zoom; h = 290 * zoom;
        float start_angle = blend(-MathHelper.TwoPi, -MathHelper.Pi / 6, Math.Min(100, timer * 5));
        this.Cx.DrawSpriteCropped(id_level_completed, 320, 180, w, h, 0, 0, 570, 290, UInt32.MaxValue, start_angle, 0, ref DrawLevelCompleted_center);

        // timer is an integer and rises by one per frame, so the shake and sound 32 fire once, at
        // phase frame 460, as the zoom and rotation have settled.
        if (timer == 20)
        {
          this.ActivateScreenShake(30);
          this.sound.PlaySoundFX(32);
        }

        // The timer restarts against the delay constant for this castle. The white fade starts 90
        // frames before that delay and is complete 60 frames later.
        timer = this.game_phase_counter - (this.actual_castle == 5 ? GAME_COMPLETED_DELAY_FRAMES : LEVEL_COMPLETED_DELAY_FRAMES) + 3 * 30;
        if (timer < 0) return;

        DrawWhiteFade(timer / 60.0F);
      }
    }

    /// <summary>
    /// Game-over screen for phase 4. A black band grows 20 pixels per frame up to 128 high, and the
    /// rest starts 30 frames in.
    /// </summary>
    private void DrawLevelFailed()
    {
      if (this.game_phase != 4) return;

      float shake_val = this.UpdateCamera_shake_counter * ((this.UpdateCamera_shake_counter % 2 == 0) ? (-1) : (1));
      {
        float x, y; int h;
        float timer = this.game_phase_counter;

        h = (int)Math.Min(128, timer * 20);
        this.Cx.DrawFlatSquare(0, shake_val + 180 - h / 2, 640, h, 0xD0);

        timer -= 30;
        if (timer < 0)
        {
          return;
        }

        // The image is split at source x 176. The left piece sits at 320 - 176 + x and the right
        // at 320 - x. As x blends from -640 to 0, they move in from opposite sides and meet at x =
        // 320.
        h = 64; y = shake_val + 180 - h / 2; x = blend(-640, 0, Math.Min(100, timer * 10));
        int w = 176;
        this.Cx.DrawSpriteCropped(id_game_over, 320 - w + x, y, w, h, 0, 0, w, h, UInt32.MaxValue, 0.0F, 0);
        w = 164;
        this.Cx.DrawSpriteCropped(id_game_over, 320 - x, y, w, h, 176, 0, w, h, UInt32.MaxValue, 0.0F, 0);

        DrawEnemyShotsAndParticles_DrawWaterParticles();

        // timer is a float, so timer / 60 is not truncated. The white fade begins 180 frames into
        // the phase and is complete by frame 240.
        timer = this.game_phase_counter - 180;
        if (timer < 0)
        {
          return;
        }

        DrawWhiteFade(timer / 60);

      }
    }

    /// <summary>
    /// Intro for phase 0. The screen stays fully white until frame 30 and clears by frame 60; at
    /// frame 45 k is 0.5.
    /// </summary>
    private void DrawLevelIntro()
    {
      if (this.game_phase != 0) return;

      float x, y, w, h;
      int timer = this.game_phase_counter;
      DrawWhiteFade(1.0F - this.Cx.Clamp((timer - 30) / 30.0F, 0.0F, 1.0F));

      timer -= 60;
      if (timer < 0)
      {
        return;
      }

      // The band opens 10 pixels per frame from frame 60 up to 108 high. From frame 230 it closes
      // at 11 pixels per frame, so it is gone about 10 frames later.
      if (this.game_phase_counter < 230)
      {
        h = Math.Min(108, timer * 10);
      }
      else
      {
        h = 108 - (this.game_phase_counter - 230) * 11;
      }

      // Keeps the band centred on y = 128 while its height changes.
      y = 128 - h / 2;
      this.Cx.DrawFlatSquare(0, y, 640.0F, h, 0xB0);

      timer -= 10;
      if (timer < 0)
      {
        return;
      }

      // Language item 30 followed by the castle number.
      string s = this.language.Item(30) + "" + this.actual_castle;

      // For the first 10 frames of the title, x blends from 1280 to 0. It then drifts by 0.1 per
      // frame, and after frame 230 it slides off by up to 1280.
      if (timer < 10)
      {
        x = blend(16 * 80, 0, this.Cx.Clamp(timer * 10, 0, 100));
      }
      else if (this.game_phase_counter < 230)
      {
        x = -((this.game_phase_counter - 10) * 0.1F);
      }
      else
      {
        x = -23 - blend(0, 16 * 80, this.Cx.Clamp((this.game_phase_counter - 230) * 10, 0, 100));
      }

      w = this.Cx.TextWidth(3, s, 0);
      y -= 6;
      // The text is centred at 320 - x and the banner image at 320 + x, so the two move in
      // opposite directions.
      this.DrawTextWithBlackBorder(3, s, (320 - x) - (w / 2), y, UInt32.MaxValue, 0);

      w = 384; h = 96; y += 32;
      this.Cx.DrawSprite(id_level_intro + (this.actual_castle - 1), 320 + x - (w / 2), y, w, h, UInt32.MaxValue);
    }

    /// <summary>
    /// Once the player has been DYING for over 120 frames, the world tint darkens by 1/16000 per
    /// frame; at 8120 it is at half brightness. This method does not reset the tint.
    /// </summary>
    private void DrawScreen_SetLightFactor()
    {
      Entity p; float light_factor;

      p = this.entity[0]; // Player

      if (p.status == Entity.DYING && p.status_counter > 120)
      {
        light_factor = Math.Max(0.0F, 1.0F - ((p.status_counter - 120) / 16000.0F));
        this.Cx.SetSpriteDrawFactor(light_factor, light_factor, light_factor, 1.0F);
      }
    }

    /// <summary>
    /// Draws five 128-pixel layers from the door sprite, back to front (column 4 first). Each layer
    /// shifts by the door's screen offset from (320, 180): horizontally (i+1)%, vertically 2(i+1)%.
    /// A door 100 pixels right of centre shifts layer 4 by 5 pixels and layer 0 by 1 pixel.
    /// </summary>
    private void DrawObjectsBehindTheMap_DrawDoorInside(ref Entity e)
    {
      int i;
      float vx, vy, dx, dy;

      float tile = this.map.tile_size;

      this.Pos2Screen(e.x - tile * 0.5F, e.y - tile * 3.0F, out DrawObjectsBehindTheMap_DrawDoorInside_v);

      for (i = 4; i >= 0; i--)
      {

        vx = (DrawObjectsBehindTheMap_DrawDoorInside_v.X - 320) * (i + 1) * 0.01F;
        vy = (DrawObjectsBehindTheMap_DrawDoorInside_v.Y - 180) * (i + 1) * 0.02F;

        dx = e.x - tile * 4.5F - vx;
        dy = e.y - tile * 5.0F - vy;

        this.Cx.DrawSpriteCropped(e.bob_id, dx, dy, 128, 128, 128 * i, 0, 128, 128, UInt32.MaxValue, 0.0F, 0);
      }
    }

    /// <summary>
    /// Only object subtype 1 in castle 1 or lower gets the parallax interior.
    /// </summary>
    private void DrawObjectsBehindTheMap()
    {
      int i;
      float tile = this.map.tile_size;

      for (i = 0; i < this.static_entity_len; i++)
      {
        Entity e = static_entity[i];

        if (e.type == ENTITY_TYPE_OBJECT && this.actual_castle <= 1 && e.subtype == 1 && this.isRoughlyOnscreen(ref e))
        {
          this.DrawObjectsBehindTheMap_DrawDoorInside(ref e);
        }
      }
    }

    /// <summary>
    /// First pass: per-castle decorations for on-screen static objects. Second pass: lanterns, save
    /// statues and visible triggers among the dynamic entities.
    /// </summary>
    private void DrawObjectsInFrontOfTheMap()
    {
      int i, glow_alpha, column; float distance; Entity p, e;
      GameMap m = this.map;
      int tilesize = m.tile_size;

      p = this.entity[0]; // Player

      for (i = 0; i < this.static_entity_len; i++)
      {
        e = this.static_entity[i];

        if (e.type == ENTITY_TYPE_OBJECT && this.isRoughlyOnscreen(ref e))
        {
          if (e.subtype == 1 && this.actual_castle == 2)
          {
            // Pulses the glow overlay with 1 - |cos| in degrees of app_counter. Adding e.y / 2
            // puts objects at different heights out of step.
            glow_alpha = (int)((1.0F - Math.Abs(Cx.CosDeg(this.app_counter + e.y / 2))) * 255);
            this.Cx.DrawSpriteCropped(e.bob_id, e.x - 16, e.y + 16, 32, 32, 0, 0, 32, 32, UInt32.MaxValue, 0.0F, 0);
            this.Cx.DrawSpriteCropped(e.bob_id, e.x - 16, e.y + 16, 32, 32, 32, 0, 32, 32, 0xFFFFFF00 | (UInt32)glow_alpha, 0.0F, 0);
          }

          if (e.subtype == 1 && this.actual_castle == 3)
          {
            // The parity of (x + y) / tilesize toggles the last argument between 1 and 0 for
            // neighbouring tiles.
            this.Cx.DrawSprite(e.bob_id, e.x, e.y, 48, 48, UInt32.MaxValue, (int)(e.x + e.y) / tilesize % 2 == 0 ? 1 : 0);
          }

          if (e.subtype == 1 && this.actual_castle == 4)
          {
            // Cycles 4 frames, one step every 6 counts. The tile position offsets the phase so
            // neighbours do not animate in unison.
            int frame = (int)(app_counter / 6 + e.x / tilesize + e.y / tilesize) % 4;
            this.Cx.DrawSpriteCropped(e.bob_id, e.x - tilesize / 2, e.y + tilesize, 32, 32, frame * 32, 0, 32, 32, UInt32.MaxValue, 0.0F, 0);
          }

          if (e.subtype == 1 && this.actual_castle == 5)
          {
            // Manhattan distance to the player, minus a 3-tile radius where the glow stays full.
            // With 16-pixel tiles the glow reaches 0 once the remainder hits 40 (distance² ≥
            // 1600), which is 88 pixels away.
            distance = Math.Max(0, Math.Abs(e.x - p.x) + Math.Abs(e.y - p.y) - (tilesize * 3));
            glow_alpha = (int)((1.0F - this.Cx.Clamp(distance * distance / (tilesize * 100.0F), 0.0F, 1.0F)) * 255);
            this.Cx.DrawSpriteCropped(e.bob_id, e.x - 16, e.y + 16, 32, 32, 0, 0, 32, 32, UInt32.MaxValue, 0.0F, 0);
            this.Cx.DrawSpriteCropped(e.bob_id, e.x - 16, e.y + 16, 32, 32, 32, 0, 32, 32, 0xFFFFFF00 | (UInt32)glow_alpha, 0.0F, 0);
          }

          if (e.subtype == 2 && this.actual_castle <= 1)
          {
            // extra - 1 selects the 128-pixel column of the sprite, so extra 1 uses column 0.
            column = e.extra - 1;
            const int R = 128;
            this.Cx.DrawSpriteCropped(e.bob_id, e.x - (R / 2), e.y - (R / 2) + 32, R, R, column * R, 0, R, R, UInt32.MaxValue, 0.0F, 0);
          }
        }
      }

      for (i = 0; i < MAX_ENTITIES; i++)
      {
        e = this.entity[i];

        if (this.isLantern(ref e) && this.isRoughlyOnscreen(ref e))
        {
          int frame, tile;
          tile = this.map.tile_size;

          frame = (int)(this.app_counter / 6 + e.x / tile + e.y / tile) % 4;
          // Lanterns tilt by 0.01 per pixel of horizontal displacement from where they started.
          float angle = (e.x - e.start_x) * 0.01F;
          this.Cx.DrawSpriteCropped(e.bob_id, e.x, e.y, 64, 64, frame * 64, 0, 64, 64, UInt32.MaxValue, angle, 0, ref this.DrawLantern_center);
        }

        if (e.type == ENTITY_TYPE_SAVE_STATUE && this.isRoughlyOnscreen(ref e))
        {
          int frame;
          if (e.status == Entity.SPECIAL_2)
          {
            frame = 1;
          }
          else
          {
            frame = 0;
          }

          this.Cx.DrawSpriteCropped(e.bob_id, e.x - 16, e.y - 32, 32, 64, frame * 32, 0, 32, 64, UInt32.MaxValue, 0.0F, 0);
        }

        if (e.type == ENTITY_TYPE_TRIGGER && this.isHiddenTrigger(e.subtype) == false && this.isRoughlyOnscreen(ref e))
        {
          int frame;
          // Frames run 0,1,2,3 every 4 counts, and 3 folds to 1, giving 0,1,2,1. A DYING trigger
          // shows frame 3 instead.
          frame = e.status_counter / 4 % 4;
          if (frame == 3) frame = 1;
          if (e.status == Entity.DYING) frame = 3;
          this.Cx.DrawSpriteCropped(e.bob_id, e.x - 16, e.y - 16, 32, 32, frame * 32, 0, 32, 32, UInt32.MaxValue, 0.0F, 0);
        }
      }
    }

    /// <summary>
    /// Draws a vertical slice of id_map_background at world x = 173 tiles + dx. Source coordinates
    /// are fractions of 67 tiles and of 4000 pixels, scaled by 720. The full 67-tile width
    /// therefore maps to 720 source pixels.
    /// </summary>
    private void DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack_DrawColumn(float dx, float w, float y, uint c, bool isClamp2PlatformNeeded)
    {
      float tile = this.map.tile_size;
      float x = 173 * tile;
      float h, v_dx;
      float src_x, src_y, src_w, src_h;
      const float oversample = 24 * 30;
      v_dx = 4000;

      src_x = dx / (67 * tile);
      src_w = w / (67 * tile);

      h = v_dx;
      src_y = 0; src_h = 1;
      // Crop it, otherwise will see a gap on windows version
      if (isClamp2PlatformNeeded && y + h > 28 * tile)
      {
        h = (28 * tile - y);
        src_h = h / v_dx;
      }

      this.Cx.DrawSpriteCropped(id_map_background, x + dx, y, w, h, (int)(src_x * oversample), (int)(src_y * oversample), (int)(src_w * oversample), (int)(src_h * oversample), c, 0.0F, 0);
    }

    /// <summary>
    /// During boss state SPECIAL_3 with status_counter in 200..360, seven columns drop together.
    /// Their widths are 7,3,20,3,20,3,11 tiles, totalling the 67 tiles the source mapping assumes.
    /// Only the three 3-tile columns are clamped.
    /// </summary>
    private void DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack()
    {
      int tile = this.map.tile_size;
      int i_boss = this.GetUniqueEntityId(ENTITY_TYPE_BOSS);
      if (i_boss >= 0)
      {
        Entity e = this.entity[i_boss];
        if (e.status == Entity.SPECIAL_3 && this.Cx.isWithinRange(e.status_counter, 200, 360))
        {
          tile = this.map.tile_size;
          float bar_x, bar_y, bar_w;
          uint c = 0xFFFFFFFF - 15;

          // The blend amount goes 0..100 over the 160 frames, so the columns fall from -4000 to
          // row 41.
          bar_y = blend(-4000, 41 * tile, (e.status_counter - 200) * 100 / 160.0F);

          bar_x = 0;
          bar_w = 7 * tile;
          this.DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack_DrawColumn(bar_x, bar_w, bar_y, c, false);

          bar_x += bar_w;
          bar_w = 3 * tile;
          this.DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack_DrawColumn(bar_x, bar_w, bar_y, c, true);

          bar_x += bar_w;
          bar_w = 20 * tile;
          this.DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack_DrawColumn(bar_x, bar_w, bar_y, c, false);

          bar_x += bar_w;
          bar_w = 3 * tile;
          this.DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack_DrawColumn(bar_x, bar_w, bar_y, c, true);

          bar_x += bar_w;
          bar_w = 20 * tile;
          this.DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack_DrawColumn(bar_x, bar_w, bar_y, c, false);

          bar_x += bar_w;
          bar_w = 3 * tile;
          this.DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack_DrawColumn(bar_x, bar_w, bar_y, c, true);

          bar_x += bar_w;
          bar_w = 110 * tile / 10;
          this.DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack_DrawColumn(bar_x, bar_w, bar_y, c, false);
        }
      }

    }

    private void DrawObjectsInFrontOfEverything()
    {
      int i;
      int tile;

      tile = this.map.tile_size;

      for (i = 0; i < this.static_entity_len; i++)
      {
        Entity e = this.static_entity[i];

        // In castle 2, subtype 2 draws two 4-by-8-tile halves of its sprite, 33 tiles apart.
        if (e.type == ENTITY_TYPE_OBJECT && this.actual_castle == 2 && e.subtype == 2)
        {
          this.Cx.DrawSpriteCropped(e.bob_id, e.x - tile * 0.5F, e.y + tile, tile * 4, tile * 8, 0, 0, tile * 4, tile * 8, UInt32.MaxValue, 0.0F, 0);
          this.Cx.DrawSpriteCropped(e.bob_id, e.x + tile * 32.5F, e.y + tile, tile * 4, tile * 8, tile * 4, 0, tile * 4, tile * 8, UInt32.MaxValue, 0.0F, 0);
        }
      }

      if (this.actual_castle == 4)
      {
        this.DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack();
      }
    }


    /// <summary>
    /// Castle 3 only. Called once behind the characters, for subtypes below 4 (texture scrolls
    /// vertically), and once in front, for subtypes 4 and up (texture scrolls horizontally). The
    /// type check is a bit test, so combined types also qualify.
    /// </summary>
    private void DrawWater(bool isDrawingBehindCharacters)
    {
      int i, tx, ty;
      float x, y;
      int h, t;

      int tile = this.map.tile_size;

      if (this.actual_castle != 3) return;

      for (i = 0; i < this.static_entity_len; i++)
      {
        Entity e = this.static_entity[i];

        if ((e.type & ENTITY_TYPE_WATER) != 0 && this.isRoughlyOnscreen(ref e))
        {
          x = e.x - tile / 2.0F;
          y = e.y - tile / 2.0F;
          // Doubling the counter scrolls 2 texels per frame. The ty and tx offsets include the
          // entity position so adjacent tiles line up inside the 96-by-64 texture.
          t = e.status_counter * 2;

          h = 16;
          if (e.subtype < 4)
          {
            if (isDrawingBehindCharacters)
            {
              tx = (int)e.x % 96;
              ty = (63 - t % 64 + (int)e.y) % 64;

              // Subtype 0 with max_hp above 0 is drawn 24 high instead of 16.
              if (e.subtype == 0 && e.max_hp > 0)
              {
                h = 24;
              }

              this.Cx.DrawSpriteCropped(e.bob_id, x, y, 16, h, tx, ty, 16, h, 0xFFFFFFB0, 0.0F, 0);
            }
          }

          if (e.subtype >= 4)
          {
            if (isDrawingBehindCharacters == false)
            {
              ty = 0;
              // Subtypes 4 and 5 scroll one way and 6 and up the other. For example, with t = 10
              // and x = 200, subtype 4 gives tx = 18.
              if (e.subtype < 6)
              {
                tx = ((int)(t + e.x)) % 96;
              }
              else
              {
                tx = (95 - t % 96 + (int)e.x) % 96;
              }
              this.Cx.DrawSpriteCropped(e.bob_id, x, y, 16, h, tx, ty, 16, h, 0xFFFFFFB0, 0.0F, 0);
            }
          }
        }
      }
    }

    /// <summary>
    /// Moves DrawCurtain_value toward DrawCurtain_target by 0.02 per call, a full open or close in
    /// 50 frames. It then draws black bars up to 50 pixels high at the top and bottom. DrawHUD
    /// reads the same value for its alpha.
    /// </summary>
    private void DrawCurtain()
    {
      if (this.DrawCurtain_value < this.DrawCurtain_target)
      {
        this.DrawCurtain_value += 0.02F;
      }

      if (this.DrawCurtain_value > this.DrawCurtain_target)
      {
        this.DrawCurtain_value -= 0.02F;
      }

      this.DrawCurtain_value = this.Cx.Clamp(this.DrawCurtain_value, 0.0F, 1.0F);

      if (this.DrawCurtain_value == 0.0F)
      {
        return;
      }

      float h = this.DrawCurtain_value * 50.0F;
      this.DrawBar(0, 0, 640, h, 0xFF);
      this.DrawBar(0, 360 - h, 640, h, 0xFF);
    }

    private void DrawDebugMaps()
    {
    }

    private void DrawMap()
    {
      this.map.Draw(0.0F, 0.0F);
    }
    /// <summary>
    /// i % 2 picks left or right and i / 2 picks top or bottom. Each 128-pixel quadrant of sprite
    /// 33 is drawn at 64 pixels into its corner.
    /// </summary>
    private void DrawDarkenedScreenCorners()
    {
      const int D = 64;

      for (int i = 0; i < 4; i++)
      {
        this.Cx.DrawSpriteCropped(33, (i % 2) * (640 - D), (i / 2) * (360 - D), D, D, (i % 2) * 128, (i / 2) * 128, 128, 128, 255, 0.0F, 0);
      }
    }
    /// <summary>
    /// 64 concentric squares shrinking from 256 to 4 pixels, plus one 128-pixel light whose x
    /// cycles through 192..447.
    /// </summary>
    private void DrawDebugLights()
    {
      float x, y, w, h;

      x = 320;
      y = 180;

      for (h = 256; h > 0; h -= 4)
      {
        w = h;
        this.Cx.DrawSprite(id_particle_fire, x - w / 2, y - h / 2, w, h, 0xFF1005FF);
      }

      // light
      x = 192 + this.game_phase_counter / 4 % 256;
      h = 128;
      w = h;
      this.Cx.DrawSprite(id_particle_fire, x - w / 2, y - h / 2, w, h, 0x804020FF);
    }

    private void DrawLights()
    {
      int i;
      float w, h;

      for (i = 0; i < MAX_ENTITIES; i++)
      {

        Entity e = this.entity[i];
        Entity father;
        uint alpha; float fire_factor;

        // Fire particles (bit 64 set). They start at 0xFFA080FF. From frame 2 to 14 a factor falls
        // from 5 toward 1.3, dimming the middle bytes from 0xA0, 0x50. From 15 on, alpha drops by
        // 18 per frame and is 0 by frame 30.
        if (e.type == ENTITY_TYPE_PARTICLE && (e.subtype & 64) != 0 && this.isRoughlyOnscreen(ref e))
        {
          {
            w = 32;
            if (e.status_counter < 2)
            {
              alpha = 0xFFA080FF;
            }
            else if (e.status_counter < 15)
            {
              fire_factor = 1.0F + (15 - e.status_counter) / 13.0F * 4.0F;
              alpha = (uint)(0xFF0000FF | ((uint)(32 * fire_factor) << 16) | ((uint)(16 * fire_factor) << 8));
            }
            else
            {
              alpha = (uint)(0xFF201000 | (255 - (uint)this.Cx.Clamp((e.status_counter - 15) * 18, 0, 255)));
            }
            this.Cx.DrawSpriteCropped(e.bob_id, e.x, e.y, w, w, 0, 0, 32, 32, alpha, 0.0F, 0x0, ref this.DrawLights_center_fire);
          }
        }

        // Subtype 128 takes its alpha from its parent's state: WALKING ramps up to 160, SPECIAL_2
        // hides it, any other state is opaque.
        if (e.type == ENTITY_TYPE_PARTICLE && e.subtype == 128 && this.isRoughlyOnscreen(ref e))
        {
          father = this.entity[e.father];

          if (father.status == Entity.WALKING)
          {
            alpha = Math.Min((UInt32)father.status_counter, 160u);
          }
          else if (father.status == Entity.SPECIAL_2)
          {
            alpha = 0;
          }
          else
          {
            alpha = 255;
          }

          // Size cycles 8, 16, 24 by slot index, so neighbouring particles differ.
          w = i % 3 == 0 ? 8 : i % 3 == 1 ? 16 : 24;

          float angle = MathHelper.ToRadians(e.age_counter * 0.5F);
          this.Cx.DrawSpriteCropped(e.bob_id, e.x, e.y, w, w, 0, 0, 32, 32, 0xFFFFFF00 | alpha, angle, 0x0, ref this.DrawEnemyShotsAndParticles_center_arrow);
        }

        if (e.type == ENTITY_TYPE_GHOST && this.isRoughlyOnscreen(ref e))
        {

          if (e.status == Entity.THROWN)
          {
            // A THROWN ghost leaves up to 12 copies behind it, stepped back by vx each, oldest
            // first. With a trail of 4, alphas run 64, 128, 192, 255.
            int trail = Math.Min(12, e.status_counter);
            for (int j = trail - 1; j >= 0; j--)
            {
              float posx = e.x - e.vx * j;
              this.DrawEnemyGeneric_DrawFrame(e.bob_id, posx, e.y, 7, 1, (UInt32)(0xFFFFFF00 | ((255 - j * 255 / trail) & 0xFF)), 0.5F, e.isLeftFacing);
            }
          }
          else
          {
            this.DrawEnemyGeneric(ref e);
          }
        }

      }
    }

    private void DrawScreen()
    {
      // Resets the sprite counter, then updates the camera so DrawScreen_camera_matrix is current
      // before the world batch opens.
      this.Cx.DrawSpriteCropped_Counter = 0;
      this.UpdateCamera(true);

      {
        this.Cx.SpriteDrawBegin(ref this.Cx.spriteBatch_scalingmatrix, 1, true);
        this.DrawMapBackground(false);
        this.Cx.SpriteDrawEnd();
      }

      {
        this.Cx.SpriteDrawBegin(ref this.DrawScreen_camera_matrix, 1, true);

        this.DrawScreen_SetLightFactor();
        this.DrawObjectsBehindTheMap();
        this.DrawMap();
        // Water is drawn twice, before and after the characters, and DrawWater splits its subtypes
        // between the two passes.
        this.DrawWater(true);

        this.DrawObjectsInFrontOfTheMap();
        this.DrawMovingPlatforms();
        this.DrawEnemies();
        this.DrawBoss();

        this.DrawSarah(ref this.entity[0]);

        this.DrawBonuses();
        this.DrawWater(false);

        this.DrawObjectsInFrontOfEverything();

        this.DrawEnemyShotsAndParticles();

        this.DrawPoints();
        this.DrawExpLevelup();

        this.Cx.SpriteDrawEnd();
      }

      {
        this.Cx.SpriteDrawBegin(ref this.DrawScreen_camera_matrix, 2, true);
        DrawLights();
        this.Cx.SpriteDrawEnd();
      }

      {
        this.Cx.SpriteDrawBegin(ref this.Cx.spriteBatch_scalingmatrix, 1, true);
        this.DrawMapBackground(true);

        this.DrawDarkenedScreenCorners();

        this.DrawHUD();
        this.DrawLevelIntro();
        this.DrawLevelCompleted();
        this.DrawLevelFailed();

        // A flash starts at flash_request and fades 0.1 per frame, so 1.0 is gone after 10 frames.
        if (this.flash_request > 0)
        {
          this.DrawWhiteFade(this.flash_request);
          this.flash_request = Math.Max(0.0F, this.flash_request - 0.1F);
        }
        this.DrawCurtain();

        this.DrawDebugMaps();
        this.Cx.SpriteDrawEnd();
      }

      CalculateFPS();
    }

    /// <summary>
    /// Translucent white borders of 64 and 36 pixels, 10% of each side of the 640 by 360 canvas.
    /// </summary>
    private void DrawSafeScreenArea()
    {
      int x, y, w, h;
      const int border_x = 64;
      const int border_y = 36;

      x = 0; y = 0; w = 640; h = border_y;
      this.Cx.DrawFlatSquare(x, y, w, h, 0xFFFFFF50);
      y = 360 - border_y;
      this.Cx.DrawFlatSquare(x, y, w, h, 0xFFFFFF50);

      x = 0; y = border_y; w = border_x; h = 360 - 2 * border_y;
      this.Cx.DrawFlatSquare(x, y, w, h, 0xFFFFFF50);
      x = 640 - border_x;
      this.Cx.DrawFlatSquare(x, y, w, h, 0xFFFFFF50);
    }

    /// <summary>
    /// Fades the logo in at 4 alpha per frame (opaque by frame 64) and grows it from 0.75 to full
    /// size by frame 50. The 384-by-512 source is drawn at 192 by 256. When the logo moves, its
    /// offset from start_x goes into the angle argument.
    /// </summary>
    private void DrawLogoIntro_DrawMitavanLogo(ref Entity e)
    {
      int t = this.menu_phase_counter;
      float height, width, linear_distorsion;
      uint a = (uint)Math.Min(255, t * 4);
      height = (float)Math.Min(1.0F, 0.75F + 0.005F * t);

      width = 192 * height; height = 256 * height;

      linear_distorsion = 0.0F;

      if (e.vx != 0.0F)
      {
        linear_distorsion = 0.005F * (e.start_x - e.x);
      }

      this.Cx.DrawSpriteCropped(id_mitavan_logo, e.x, e.y, width, height, 0, 0, 384, 512, 0xFFFFFF00 | a, linear_distorsion, 0, ref this.DrawLogoIntro_DrawMitavanLogo_centre);
    }

    /// <summary>
    /// White background, then the logo and the intro character when they exist.
    /// </summary>
    private void DrawLogoIntro()
    {
      this.Cx.DrawFlatSquare(0, 0, 640, 360, UInt32.MaxValue);

      if (this.UpdateLogoIntro_logo != null)
      {
        this.DrawLogoIntro_DrawMitavanLogo(ref this.UpdateLogoIntro_logo);
      }

      if (this.UpdateLogoIntro_sarah != null)
      {
        this.DrawSarah(ref this.UpdateLogoIntro_sarah);
      }
    }

    private void DrawTitle(float blend_perc)
    {
      float x;
      float w = 341;
      float h = 85;

      // Slides the title from x = 640 to 16 as blend_perc rises.
      x = blend(640, 16, blend_perc);
      this.Cx.DrawSprite(8, x, 16, w, h, UInt32.MaxValue);
    }

    /// <summary>
    /// Two 1280-wide copies placed side by side wrap the fog. The extra pixel of width covers the
    /// seam, and adding y gives each layer its own phase.
    /// </summary>
    private void DrawIntro_DrawFog(float x_offset, float y, uint color)
    {
      float x;
      const float d = 1280;

      x = (x_offset + y) % (d);
      this.Cx.DrawSprite(19, x, y, d + 1, 360, color);
      this.Cx.DrawSprite(19, x - d, y, d + 1, 360, color);
    }

    private void DrawMenuBackground_DrawZoomingLayer_DrawSingleLayer(int image_id, float scale, float alpha)
    {
      float x, y, h, w;

      w = 640 * scale;
      h = 360 * scale;
      x = 320 - w / 2;
      y = 180 - h / 2;
      this.Cx.DrawSprite(image_id, x, y, w, h, 0xFFFFFF00 | (uint)(alpha * 255.0F));
    }

    /// <summary>
    /// Loops every 1000 background counts, growing the layer from 1 to zoom_fact. In the first 10%
    /// the new layer fades in while a copy one full step larger fades out. With zoom_fact 2 at t =
    /// 0.05, they draw at 1.05 and 2.05, each at half alpha.
    /// </summary>
    private void DrawMenuBackground_DrawZoomingLayer(int image_id, float zoom_fact)
    {
      float t, scale;

      t = (this.DrawMenuBackground_background_counter % 1000 / 1000.0F);
      scale = 1.0F + t * (zoom_fact - 1.0F);
      float alpha = 1.0F;

      DrawMenuBackground_DrawZoomingLayer_DrawSingleLayer(image_id, scale, t > 0.10F ? 1.0F : blend(0.0F, 1.0F, t * 10 * 100));

      if (t < 0.1F)
      {
        alpha = blend(1.0F, 0.0F, t * 10 * 100);
        scale += zoom_fact - 1.0F;
        DrawMenuBackground_DrawZoomingLayer_DrawSingleLayer(image_id, scale, alpha);
      }
    }
  }
}
