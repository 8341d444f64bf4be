/*
 * Draws the boss, enemies, bonuses, floating score numbers, moving platforms, particles and the
 * scrolling background for each castle, and builds the camera transform that all of them use.
 * UpdateCamera eases toward a target position and zoom, clamps the view to the map, and writes
 * isOnscreen_matrix and DrawScreen_camera_matrix. The sprite batch and the Spine renderer both
 * read DrawScreen_camera_matrix. Most draw methods scan the shared entity array by type bits and
 * subtype, so the order of the loops sets which things appear on top. Numbers are drawn one digit
 * at a time from glyph strips, and each call returns the next x so the pieces can be chained.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Spine;

namespace AmazingPrincessSarah
{
    public partial class MainPRG : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Poses a Spine skeleton and renders it with the camera matrix, in its own Begin/End pair.
        /// The ref parameters let callers pass either skeleton and animation-state pair.
        /// </summary>
        void DrawBoss_DrawAtPosition(float x, float y, bool isHorizontalFlipNeeded, ref Skeleton sk, ref AnimationState anms)
        {
            sk.FlipX = isHorizontalFlipNeeded;
            // Apply runs before the root bone is placed, so the entity position written next wins
            // over any root translation set by the animation. UpdateWorldTransform must come last
            // so the draw uses the new pose and position.
            anms.Apply(sk);
            sk.RootBone.X = x;
            sk.RootBone.Y = y;
            sk.UpdateWorldTransform();

            // The renderer uses the same camera matrix as the sprites, so skeleton coordinates are
            // world coordinates.
            spineRenderer.Begin(ref DrawScreen_camera_matrix);
            spineRenderer.Draw(sk);
            spineRenderer.End();
        }

        /// <summary>
        /// Rotation origin at the centre of the 128x128 boss frame.
        /// </summary>
        Vector2 DrawBoss_4_center = new Vector2(64, 64);
        /// <summary>
        /// Draws one 128x128 cell of the boss sheet. k picks the cell in a grid four cells wide,
        /// with column k%4 and row k/4 plus a 1-pixel offset. For example, k = 6 reads from source
        /// (256, 129).
        /// </summary>
        void DrawBoss_4_DrawSingleFrame(ref Entity e, int k, uint color)
        {
            const int size = 128;
            float DrawAngle, lean_ticks;
            // Tilt grows only with the part of the speed above 2, divided by 12. A speed
            // of 2 or less gives no tilt.
            DrawAngle = Math.Sign(e.vx) * (Math.Max(0, Math.Abs(e.vx) - 2f) / 12f);
            // Example: vx = -8 gives -1 * (6 / 12) = -0.5 radians of tilt.
            if (e.status == Entity.DYING)
            {
                // While dying, the tilt keeps growing by 0.03 per status tick in the direction of
                // motion. When vx is 0, Math.Sign is 0 and no extra tilt is added.
                DrawAngle += e.status_counter * 0.03f * Math.Sign(e.vx);
            }
            if (e.status == Entity.SPECIAL_2)
            {
                // During SPECIAL_2 the speed tilt holds for the first 30 ticks. After that it is
                // replaced by a lean of 0.01 per tick, capped at 60 ticks (0.6), signed by facing.
                // A counter of 50 gives a lean of 0.2.
                lean_ticks = e.status_counter - 30;
                if (lean_ticks > 0)
                {
                    DrawAngle = 0.01f * Math.Min(lean_ticks, 60) * (e.isLeftFacing ? -1 : 1);
                }
            }
            // A left-facing entity passes flip flag 1.
            Cx.DrawSpriteCropped(e.bob_id, e.x, e.y, size, size, (k % 4) * size, (k / 4) * size + 1, size, size, color, DrawAngle, e.isLeftFacing ? 1 : 0, ref DrawBoss_4_center);
        }
        void DrawBoss_4(int boss_id)
        {
            Entity e = entity[boss_id];
            int k; // sprite style

            // Alpha sits in the low byte and fades in at 4 per age tick. Age 10 gives 40, and age
            // 64 or more is capped at 255.
            uint color = 0xFFFFFF00 | (uint)(Math.Min(e.age_counter * 4, 255)) ;

            // Normal style - head
            k = (e.status_counter / 8 % 5) + 5;
            // The head is drawn first and the body second, so the body frame covers it.
            DrawBoss_4_DrawSingleFrame(ref e, k, color);

            // Determine body style
            k = e.status_counter / 12 % 4;
            if (k == 3)
            {
                k = 1;
            }
            
            // The status checks below override the idle cycle. SPECIAL_1 holds cell 0, except
            // during the counter windows around 90–130 and 150–190, where it uses cell 3.
            if (e.status == Entity.SPECIAL_1)
            {
                k = 0;
                if (Cx.isWithinRange(e.status_counter, 90, 130) || Cx.isWithinRange(e.status_counter, 150, 190))
                {
                    k = 3;
                }
            }
            if (e.status == Entity.SPECIAL_2)
            {
                k = 0;
            }
            if (e.status == Entity.SPECIAL_3)
            {
                k = 4;
            }

            // body
            DrawBoss_4_DrawSingleFrame(ref e, k, color);
        }

        void DrawBoss_5_DrawHead(ref Entity e)
        {
            Cx.DrawSprite(e.bob_id, e.x - 19, e.y - 51, 38, 51, 0xFFFFFFFF, e.isLeftFacing ? 0 : 1);
        }

        /// <summary>
        /// Draws the boss for the current castle and returns early if no boss entity exists.
        /// Castles 4 and 0 use the sprite-sheet boss inside the open sprite batch. The other
        /// castles draw Spine skeletons and then the sprites that must sit above them.
        /// </summary>
        void DrawBoss()
        {
            int id;
            id = GetUniqueEntityId(ENTITY_TYPE_BOSS);
            if (id < 0)
            {
                return;
            }
            if (actual_castle == 4 || actual_castle == 0)
            {
                DrawBoss_4(id);
                return;
            }
            else
            {
                // The Spine renderer runs its own Begin/End, so the sprite batch is closed here.
                // SpriteDrawBegin further down reopens it with the camera matrix.
                Cx.SpriteDrawEnd();
                int i;
                Entity e;
                // Castle 3 has two boss entities, subtypes 0 and 1. Each is bound to its own
                // skeleton, and the second one is mirrored.
                if (actual_castle == 3)
                {
                    for (i = 0; i < 2; i++)
                    {
                        id = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, i);
                        e = entity[id];
                        if (i == 0)
                        {
                            DrawBoss_DrawAtPosition(e.x, e.y, false, ref bossSkeleton, ref bossAnimState);
                        }
                        else
                        {
                            DrawBoss_DrawAtPosition(e.x, e.y, true, ref bossSkeleton2, ref bossAnimState2);
                        }
                    }
                }
                else
                {
                    // In castle 5 the main skeleton follows subtype 1 rather than the first boss
                    // found. Subtype 3 drives the second skeleton, and subtype 2 is a sprite head
                    // drawn after the batch reopens.
                    if (actual_castle == 5)
                    {
                        id = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 1);
                    }
                    if (id >= 0)
                    {
                        e = entity[id];
                        // In castle 1 a walking boss is drawn at start_x, and in castle 2 every
                        // boss is drawn at start_y. This keeps the skeleton pinned to its spawn
                        // coordinate on that axis while the entity itself moves.
                        float x = (e.status == Entity.WALKING && actual_castle == 1) ? e.start_x : e.x;
                        float y = (actual_castle == 2) ? e.start_y : e.y;

                        bool isLeftNeeded = false;
                        if (actual_castle == 5)
                        {
                            isLeftNeeded = !e.isLeftFacing;
                        }

                        DrawBoss_DrawAtPosition(x, y, isLeftNeeded, ref bossSkeleton, ref bossAnimState);
                    }

                    if (actual_castle == 5)
                    {
                        id = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 3);
                        if (id >= 0)
                        {
                            e = entity[id];
                            DrawBoss_DrawAtPosition(e.x, e.y, !e.isLeftFacing, ref bossSkeleton2, ref bossAnimState2);
                        }
                    }

                }
                Cx.SpriteDrawBegin(ref DrawScreen_camera_matrix, 1, true);
                // Arrows are sprites, so they are drawn only after the batch is reopened. In
                // castle 1, id here is still the boss found at the top.
                if (actual_castle == 1 && entity[id].status == Entity.FIRING)
                {
                    DrawBoss_1_FallingArrows(id);
                }
                // Castle 3 zombies are drawn here, after the skeletons, so they appear in front of
                // the bosses.
                if (actual_castle == 3)
                {
                    for (i = 0; i < MAX_ENTITIES; i++)
                    {
                        e = entity[i];
                        if ((e.type & ENTITY_TYPE_ZOMBIE) != 0 && isRoughlyOnscreen(ref e))
                        {
                            DrawEnemyGeneric(ref e);
                        }
                    }
                }
                if (actual_castle == 5)
                {
                    id = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 2);
                    if (id >= 0)
                    {
                        // The castle 5 head is drawn last, on top of both skeletons.
                        DrawBoss_5_DrawHead(ref entity[id]);
                    }
                }
            }

        }
        
        /// <summary>
        /// An entity is tested against every mask in turn, so one that matches several tests is
        /// drawn once by each matching drawer. A pick sign is drawn right after its entity within
        /// the same pass.
        /// </summary>
        void DrawEnemies()
        {
            // the drawing is divided in two so that
            // spikes are always drawn above the other enemies
            int i;
            Entity e;
            for (i = 0; i < MAX_ENTITIES; i++)
            {
                e = entity[i];
                // Entities whose type shares any bit with this numeric mask go to the generic
                // enemy drawer.
                if ((e.type & 1073802096) != 0 && isRoughlyOnscreen(ref e))
                {
                    DrawEnemyGeneric(ref e);
                }
                if ((e.type & ENTITY_TYPE_THROWABLE) != 0 && isRoughlyOnscreen(ref e))
                {
                    DrawThrowable(ref e);
                }
                if ((e.type & ENTITY_TYPE_STALACTITE) != 0 && isRoughlyOnscreen(ref e))
                {
                    DrawEnemyStalactite(ref e);
                }
                if ((e.type & ENTITY_TYPE_BOMB) != 0 && isRoughlyOnscreen(ref e))
                {
                    DrawEnemyBomb(ref e);
                }
                if (isPickableEntity(ref e) && isRoughlyOnscreen(ref e))
                {
                    DrawPickSign(ref e);
                }
            }

            for (i = 0; i < MAX_ENTITIES; i++)
            {
                e = entity[i];
                if ((e.type & (ENTITY_TYPE_SPIKES)) != 0 && isRoughlyOnscreen(ref e))
                {
                    DrawEnemySpikes(ref e);
                }
            }
        }

        void DrawDebugEntities()
        {
        }

        /// <summary>
        /// Rotation origin at the centre of the 16x16 bonus sprite.
        /// </summary>
        Vector2 DrawBonuses_center = new Vector2(8, 8);
        void DrawBonuses()
        {
            int i;
            for (i = 0; i < MAX_ENTITIES; i++)
            {
                Entity e = entity[i];
                uint color = 0xFFFFFFFF;
                if ((e.type & ENTITY_TYPE_BONUS) != 0)
                {
                    // Subtype 2 bonuses fade out after counter 150. Counter 151 gives alpha 29*8 =
                    // 232, 170 gives 80, and 180 gives 0.
                    if (e.status_counter > 150 && e.subtype == 2)
                    {
                        color = 0xFFFFFF00 | (uint)((180 - e.status_counter) * 8);
                    }
                    Cx.DrawSpriteCropped(e.bob_id, e.x, e.y, 16, 16, 0, 0, 16, 16, color, 0, 0, ref DrawBonuses_center);
                }
            }
        }

        /// <summary>
        /// Draws one floating score: an optional prefix glyph, the value in e.damage, then an
        /// optional suffix glyph. It grows in scale and fades at the end of its life. Each
        /// DrawNumMedium call returns the right edge of what it drew, and adding 4 leaves a gap
        /// before the next piece.
        /// </summary>
        void DrawPoints_DrawSinglePoint(ref Entity e)
        {
            uint color;
            float x = e.x, y = e.y;
            float s = 1;
            if (e.subtype == 6)
            {
                // Subtype 6 pops instead of growing steadily. Counter 9 gives sin(90°) * 3 + 1 =
                // 4. From counter 13 the value settles at sin(130°) * 3 + 1 ≈ 3.3.
                s += Cx.SinDeg(Math.Min(e.status_counter, 13) * 10) * 3;
            }
            else
            {
                // Other subtypes grow linearly: 0.05 per tick, or 0.01 for subtype 5. At counter
                // 20 that is a scale of 2.0, or 1.2 for subtype 5.
                s += e.status_counter * (e.subtype == 5 ? 0.01f : 0.05f);
            }
            // Alpha stays full until the last 10 ticks of a 60-tick life, or 90 for subtype 6. For
            // example, counter 55 gives 0.5 * 255 = 127.
            color = 0xffffff00 | (uint)(Math.Min(1f, ((e.subtype == 6 ? 90 : 60) - e.status_counter) / 10f) * 255);
            // Prefix glyphs start 32*s to the left of e.x, so the number that follows begins near
            // the entity.
            if (e.subtype == 4)
            {
                // sign
                x = DrawNumMedium_SingleDigit(11, x - 32 * s, y, color, 4, s) + 4;
            }
            if (e.subtype == 5)
            {
                // $
                x = DrawNumMedium_SingleDigit(10, x - 32 * s, y, color, 5, s) + 4;
            }

            // number of points
            x = DrawNumMedium(e.damage, x, y, color, e.subtype, s) + 4;
            if (e.subtype == 5)
            {
                // 0
                x = DrawNumMedium_SingleDigit(11, x, y, color, 5, s) + 4;
            }
            if (e.subtype == 6)
            {
                // life sign
                x = DrawNumMedium_SingleDigit(11, x, y, color, 6, s) + 4;
            }

        }

        /// <summary>
        /// Skips everything while game_phase is 3. Only one subtype-6 entity is kept: if several
        /// exist, the last one found in the array is drawn and the others are skipped.
        /// </summary>
        void DrawPoints()
        {
            int i;
            Entity e;
            Entity lifeEntity = null;
            if (game_phase == 3)
            {
                return;
            }
            for (i = 0; i < MAX_ENTITIES; i++)
            {
                e = entity[i];
                if ((e.type & ENTITY_TYPE_POINTS) != 0)
                {
                    if (e.subtype == 6)
                    {
                        // this should be drawn last
                        lifeEntity = e;
                        continue;
                    }
                    DrawPoints_DrawSinglePoint(ref e);
                }
            }
            if (lifeEntity != null)
            {
                DrawPoints_DrawSinglePoint(ref lifeEntity);
            }
        }

        /// <summary>
        /// Tile sheets hold 10 tiles per row, each with a 1-pixel border, so the stride is size+2
        /// and the offset is 1. With a tile size of 16, n = 13 reads from source (55, 19).
        /// </summary>
        void DrawSingleTile(float x_screen, float y_screen, int n, int id_tile, uint color)
        {
            int size = map.tile_size;
            Cx.DrawSpriteCropped(id_tile, x_screen, y_screen, size, size, (n % 10) * (size + 2) + 1, (n / 10) * (size + 2) + 1, size, size, color, 0, 0);
        }

        /// <summary>
        /// Draws left cap tile 3 one tile left of cbox_x1, then middle tile 4 at each tile step
        /// across the collision box, then right cap 5. Each middle tile gets a shadow of eight
        /// 4-pixel strips beneath it. Nothing is drawn while dying.
        /// </summary>
        void DrawMovingPlatform(ref Entity e)
        {
            float x, y;
            float strip, cx;
            float alpha;
            int size = map.tile_size;

            if (e.status == Entity.DYING)
            {
                return;
            }
            x = e.x;
            y = e.y + e.cbox_y1;
            // While in SPECIAL_1 the platform fades by 8 alpha per tick, so counter 10 gives 175.
            uint color = 0xFFFFFF00 | (uint)(e.status == Entity.SPECIAL_1 ? (255 - e.status_counter * 8) : 255);

            DrawSingleTile(x + e.cbox_x1 - size, y, 3, e.bob_id, color);
            for (cx = e.cbox_x1; cx < e.cbox_x2; cx += size)
            {
                DrawSingleTile(x + cx, y, 4, e.bob_id, color);
                for (strip = 0; strip < 8; strip++)
                {
                    // Strip darkness runs from 0.6 at the top toward 0 at strip 7 (blend positions
                    // 0, 12.5 … 87.5) and is scaled by the platform alpha. Passing only this alpha
                    // byte to DrawBar gives black bars.
                    alpha = (255 & color) * blend(0.6f, 0, strip * 100 / 8);
                    DrawBar(x + cx, y + size + strip * 4, size, 4, (uint)alpha);
                }
            }
            // cx keeps the value where the loop stopped, so the right cap lands just after the
            // last middle tile.
            DrawSingleTile(x + cx, y, 5, e.bob_id, color);

        }

        void DrawMovingPlatforms()
        {
            int i;
            for (i = 0; i < MAX_ENTITIES; i++)
            {
                Entity e = entity[i];
                if ((e.type & ENTITY_TYPE_MOVING_PLATFORM) != 0 && isRoughlyOnscreen(ref e))
                {
                    DrawMovingPlatform(ref e);
                }
            }
        }

        /// <summary>
        /// Draws particles whose subtype has bit 4 or bit 8. Each is rotated to its velocity and
        /// drawn at a quarter of its computed width. aTan takes integers, so the velocities are
        /// scaled by 1000 to keep precision; its degree result is converted to radians.
        /// </summary>
        void DrawEnemyShotsAndParticles_DrawWaterParticles()
        {
            for (int i = 0; i < MAX_ENTITIES; i++)
            {
                int w, h, multiplier;
                uint color;
                float angle;

                Entity e = entity[i];
                if (e.type == ENTITY_TYPE_PARTICLE && (e.subtype & 12) != 0)
                {
                    if (e.subtype == 4)
                    {
                        // Subtype 4 shrinks from 72 to 16 as status_counter moves across duration.
                        // The float cast keeps the percentage from being cut by integer division.
                        w = (int)(blend(72, 16, (float)(e.status_counter * 100) / e.duration));
                    }
                    else
                    {
                        multiplier = game_phase == 4 ? 8 : 15;
                        // Other water particles shrink from 96 to 0 once status_counter *
                        // multiplier reaches 480. That takes 32 ticks with multiplier 15, or 60
                        // ticks in game_phase 4.
                        w = (int)(96 - Cx.Clamp(e.status_counter * multiplier, 0f, 480f) / 5f);
                    }
                    h = w;
                    color = (uint)(e.subtype == 8 ? 0xA00000FF : 0xF0F0FFFF);
                    angle = MathHelper.ToRadians(Cx.aTan((int)(e.vx * 1000), (int)(e.vy * 1000)));
                    Cx.DrawSpriteCropped(e.bob_id, e.x, e.y, w / 4, h / 4, 0, 0, 48, 48, color, angle, 0, ref DrawEnemyShotsAndParticles_center_enemy);
                }

            }
        }

        /// <summary>
        /// Each particle kind gets its own pass over the entities, which fixes the layering. The
        /// order is subtype 2, then snow (16/32), water, 8x8 tile fragments (256), arrows, flames,
        /// and subtype 1 on top.
        /// </summary>
        void DrawEnemyShotsAndParticles()
        {
            int i, w, h, k, s;
            uint color;
            float angle;

            for (i = 0; i < MAX_ENTITIES; i++)
            {
                Entity e = entity[i];

                if (e.type == ENTITY_TYPE_PARTICLE && e.subtype == 2)
                {
                    w = 48;
                    h = 48;
                    // The integer product counter*1000/60 is clamped to 0..765 and divided by 3,
                    // so alpha falls from 255 to 0 over about 46 ticks. Counter 30 gives 500/3 ≈
                    // 166.7, which leaves alpha 88.
                    color = 0xFFFFFF00 | (uint)(255 - Cx.Clamp(e.status_counter * 1000 / 60, 0f, 255f * 3) / 3f);

                    Cx.DrawSpriteCropped(e.bob_id, e.x, e.y, w / 4, h / 4, 0, 0, w, h, color, 0, 0, ref DrawEnemyShotsAndParticles_center_enemy);
                }
            }

            for (i = 0; i < MAX_ENTITIES; i++)
            {
                Entity e = entity[i];

                if (e.type == ENTITY_TYPE_PARTICLE && (e.subtype & 48) != 0)
                {
                    w = 16;
                    h = 16;
                    color = 0xFFFFFFFF;

                    // Subtype 32 takes a tint that depends on the castle. Other castles and
                    // subtype 16 stay white.
                    if (e.subtype == 32)
                    {
                        if (actual_castle == 1)
                        {
                            color = 0xC0C0C0FF;
                        }
                        else if (actual_castle == 2)
                        {
                            color = 0xA9B9D0FF;
                        }
                        else if (actual_castle == 3)
                        {
                            color = 0xCDC0ACFF;
                        }
                        else if (actual_castle == 4)
                        {
                            color = 0xD0D0D0FF;
                        }
                        else if (actual_castle == 5)
                        {
                            color = 0xAAD4DFFF;
                        }
                    }

                    Cx.DrawSpriteCropped(e.bob_id, e.x, e.y, w / 4, h / 4, 0, 0, w, h, color, 0, 0, ref DrawEnemyShotsAndParticles_center_snow);
                }
            }

            DrawEnemyShotsAndParticles_DrawWaterParticles();

            for (i = 0; i < MAX_ENTITIES; i++)
            {
                Entity e = entity[i];
                if (e.type == ENTITY_TYPE_PARTICLE && e.subtype == 256)
                {
                    w = 8;
                    h = 8;
                    // extra packs a tile index in its low 24 bits and a quarter selector in its
                    // top 8. s below 2 picks the left half and s of 2 or more the right half; an
                    // even s picks the top half and an odd s the bottom. For example, k = 20 and s
                    // = 3 read from source (81, 27).
                    k = (int)(e.extra & 0xffffff);
                    s = (int)((e.extra & 0xff000000) >> 24);
                    Cx.DrawSpriteCropped(e.bob_id, e.x, e.y, w, h, (k % 16) * 18 + 1 + ((s < 2) ? 0 : 8), (k / 16) * 18 + 1 + ((s % 2 == 0) ? 0 : 8), w, h, 0xFFFFFFFF, 0, 0);
                }
            }

            for (i = 0; i < MAX_ENTITIES; i++)
            {
                Entity e = entity[i];
                if (e.type == ENTITY_TYPE_ARROW)
                {
                    w = 32;
                    h = 32;
                    // Arrows are rotated to point along their flight direction.
                    angle = MathHelper.ToRadians(Cx.aTan((int)(e.vx * 1000), (int)(e.vy * 1000)));
                    Cx.DrawSpriteCropped(e.bob_id, e.x, e.y, w, h, 0, 0, w, h, 0xFFFFFFFF, angle, 0, ref DrawEnemyShotsAndParticles_center_arrow);
                }

            }

            for (i = 0; i < MAX_ENTITIES; i++)
            {
                Entity e = entity[i];
                if (e.type == ENTITY_TYPE_FLAME)
                {
                    w = 32;
                    h = 64;
                    // Flame frames step every 2 age ticks along a horizontal strip of 32-pixel
                    // frames.
                    Cx.DrawSpriteCropped(e.bob_id, e.x, e.y, w, h, e.age_counter / 2 * w, 0, w, h, 0xFFFFFFFF, 0, 0, ref DrawEnemyShotsAndParticles_center_flame);
                }
            }

            for (i = 0; i < MAX_ENTITIES; i++)
            {
                Entity e = entity[i];
                if (e.type == ENTITY_TYPE_PARTICLE && e.subtype == 1)
                {
                    w = 48;
                    h = 48;
                    angle = MathHelper.ToRadians(Cx.aTan((int)(e.vx * 1000), (int)(e.vy * 1000)));
                    // Subtype 1 fades from 255 to 0 over about 16 ticks. Counter 6 gives 100,
                    // which leaves alpha 155.
                    color = 0xFFFFFF00 | (uint)(255 - Cx.Clamp(e.status_counter * 1000 / 60, 0, 255));
                    Cx.DrawSpriteCropped(e.bob_id, e.x, e.y, w / 2, h / 2, 0, 0, w, h, color, angle, 0, ref DrawEnemyShotsAndParticles_center_enemy);
                }
            }


        }

        /// <summary>
        /// Draws only in the background pass. It tiles the screen with 64x64 sprites that scroll
        /// diagonally at 3 pixels per app tick plus the camera x, then applies a pulsing white
        /// fade.
        /// </summary>
        void DrawMapBackground_1(float x_base, float k, uint color, bool isDrawingForeground)
        {
            if (isDrawingForeground)
            {
                return;
            }
            
            float x_pos, y_pos;
            float size = 64;
            float ck = app_counter * 3;
            // In C#, float % keeps the sign of the dividend, so for a positive input the first
            // column starts between -size and 0 and the row covers the 640-wide screen.
            for (x_pos = -(x_base + ck) % size; x_pos < 640; x_pos += size)
            {
                for (y_pos = -size - (-k * size - ck) % size; y_pos < 360; y_pos += size)
                {
                    Cx.DrawSprite(id_map_background, x_pos, y_pos, size, size, color, 0);
                }
            }
            // The fade argument runs from 1.0 at the start of each 300-tick cycle down to 0 at
            // tick 100, then goes negative until the cycle restarts.
            DrawWhiteFade(1.0f - (app_counter % 300) / 100f);
        }

        /// <summary>
        /// Draws one column of w-sized tiles from y down past 360. Copies are added to the left or
        /// right when the main tile leaves a gap at either screen edge. Because this is a do-while,
        /// at least one row is drawn even when y starts at or below 360.
        /// </summary>
        void DrawMapBackground_2_DrawSingleLayer(int layer, float x, float y, int w, uint color)
        {
            do
            {
                Cx.DrawSprite(id_map_background + layer, x, y, w, w, color, 0);
                if (x > 0)
                {
                    Cx.DrawSprite(id_map_background + layer, x - w, y, w, w, color, 0);
                }
                if (x + w < 640)
                {
                    Cx.DrawSprite(id_map_background + layer, x + w, y, w, w, color, 0);
                }
                y += w;
            }
            while (y < 360);
        }
        /// <summary>
        /// The foreground pass draws tinted overlays of sprite 73 at 1.3x parallax, every 1500
        /// pixels. The background pass draws two tiled layers and a faint row of the same overlay
        /// at 0.7x parallax.
        /// </summary>
        void DrawMapBackground_2(float x_base, float k, uint color, bool isDrawingForeground)
        {
            float x_pos;

            if (isDrawingForeground)
            {
                for (x_pos = -(x_base * 1.3f % 1500); x_pos < 640; x_pos += 1500 )
                {
                    // ANDing with the mask keeps red and alpha and caps green at 0xF0 and blue at
                    // 0x90. The second copy is shifted by 10% of its distance from the screen
                    // centre.
                    Cx.DrawSprite(73, x_pos, (k - 1) * 512, 512, 640, color & 0xFFF090FF, 0);
                    Cx.DrawSprite(73, x_pos + (x_pos - 320) * 0.1f, (k - 1) * 512, 512, 640, color & 0xFFF090FF, 0);
                }
                return;
            }

            float y1, w = 1024;
            // During play k = 1 - cy/height, so y1 works out to the camera y. The layers then
            // scroll at 1/3 and 1/2 of camera speed on both axes.
            y1 = (1 - k) * map.HeightPixel();
            DrawMapBackground_2_DrawSingleLayer(0, -(x_base / 3.0f % w), -(y1 / 3.0f % w), (int)w, color);
            DrawMapBackground_2_DrawSingleLayer(1, -(x_base / 2.0f % w), -(y1 / 2.0f % w), (int)w, color);
            for (x_pos = -(x_base * 0.7f % 500); x_pos < 640; x_pos += 500)
            {
                // This mask caps alpha at 0x20, so the background copies are very faint.
                Cx.DrawSprite(73, x_pos, (k - 1) * 128, 256, 320, color & 0xFFF09020, 0);
                Cx.DrawSprite(73, x_pos + (x_pos - 320) * 0.1f, (k - 1) * 128, 256, 320, color & 0xFFF09020, 0);
            }
        }

        /// <summary>
        /// Draws only in the background pass. It tiles 32-pixel sprites, darkening them toward the
        /// bottom of the screen, with vertical parallax at 0.4 of the map scroll.
        /// </summary>
        void DrawMapBackground_3(float x_base, float k, uint color, bool isDrawingForeground)
        {
            float x_pos, y_pos;
            float size, yBase;
            float scale = 0.8f;
            if (isDrawingForeground)
            {
                return;
            }
            size = 32;
            // Multiplication and % share precedence and group left to right, so only the scaled
            // scroll is reduced mod 32 before -32 is added.
            yBase = -size + k * map.HeightPixel() * scale * 0.5f % size;
            for (x_pos = -(x_base * scale % 64); x_pos < 640; x_pos += size)
            {
                for (y_pos = yBase; y_pos < 360; y_pos += size)
                {
                    // Tiles fade out with screen height. y = 0 gives full strength, and y = 360
                    // gives 0 on the R, G and B channels.
                    float brightness = (360 - y_pos) / 360;
                    brightness = Cx.Clamp(brightness, 0f, 1f);
                    float R, G, B, A;
                    // Red, green and blue are scaled by brightness, and alpha is left unchanged.
                    // At y_pos 90, brightness is 0.75, so a white channel becomes 191.
                    R = (((color >> 24) & 0xFF) * brightness);
                    G = (((color >> 16) & 0xFF) * brightness);
                    B = (((color >> 8) & 0xFF) * brightness);
                    A = (((color >> 0) & 0xFF));
                    uint tinColor = ((uint)R << 24) | ((uint)G << 16) | ((uint)B << 8) | ((uint)A << 0);

                    Cx.DrawSprite(id_map_background, x_pos, y_pos, size, size, tinColor, 0);
                }
            }
        }

        /// <summary>
        /// Draws one horizontal row of 360x192 rock sprites from -x_base across the screen. Bottom
        /// rocks use sprite id+1 and top rocks id+2.
        /// </summary>
        void DrawMapBackground_4_DrawRocks(float x_base, float y, uint color, bool isDrawingBottomRocks)
        {
            float x_pos;
            float w = 360;
            float h = 192;
            for (x_pos = -x_base; x_pos < 640; x_pos += w)
            {
                Cx.DrawSprite(id_map_background + (isDrawingBottomRocks ? 1 : 2), x_pos, y, w, h, color, 0);
            }
        }

        /// <summary>
        /// Draws a 720-wide lava texture as 2-pixel horizontal strips. Each strip is shifted by two
        /// cosine waves to make a ripple. Tiles repeat every 720 pixels with a 400-pixel margin on
        /// each side to cover the wave shift. fact sets the large wave's amplitude: fact 0.01 gives
        /// 4 pixels, and the second wave adds up to 40.
        /// </summary>
        void DrawMapBackground_4_DrawLava(float x_base, float y_base, float fact, uint color)
        {
            float x_pos;
            float y_pos, x_offset, k1, tk1;
            float h = 360 * 2;
            float u = h - 320;
            for (x_pos = -(x_base * 0.3f % h) - u; x_pos < 640 + u; x_pos += h)
            {
                k1 = 2;
                for (y_pos = 0; y_pos < h; y_pos += k1)
                {
                    // Strips whose screen y is above -2 or below 360 are skipped.
                    if (y_pos + y_base < -k1 || y_pos + y_base > 360)
                    {
                        continue;
                    }
                    tk1 = y_pos * 40 + app_counter * 10;
                    x_offset = u * fact * Cx.CosDeg(tk1);
                    x_offset += 40 * Cx.CosDeg(y_pos + app_counter);
                    Cx.DrawSpriteCropped(id_map_background, x_pos + x_offset, y_pos + y_base, h, k1, 0, (int)(y_pos), (int)(h), (int)k1, color, 0, 0);
                }

            }
        }

        /// <summary>
        /// Added to the background lava's vertical position.
        /// </summary>
        float DrawMapBackground_4_ForcedYOffset;
        /// <summary>
        /// Caps the alpha used for the background lava and rocks at this fraction of 255.
        /// </summary>
        float DrawMapBackground_4_ForcedAlpha;
        /// <summary>
        /// While the castle-4 boss is in SPECIAL_3, an extra lava sheet sweeps up the screen in the
        /// background pass. The normal background then draws lava, four bottom rock rows and four
        /// top rock rows. Nothing is drawn in the foreground pass.
        /// </summary>
        void DrawMapBackground_4(float x_base, float k, uint color, bool isDrawingForeground)
        {
            float tt, y_offset;
            float fact, h, y1, t;
            Entity boss, player;

            player = entity[0];

            // draw lava
            if (actual_castle == 4)
            {
                int boss_id = GetUniqueEntityId(ENTITY_TYPE_BOSS);
                if (boss_id >= 0)
                {
                    boss = entity[boss_id];
                    if (boss.status == Entity.SPECIAL_3 && Cx.isWithinRange(boss.status_counter, 30, 130) && !isDrawingForeground)
                    {
                        // tt is the percent through the 30–130 window, so counter 80 gives 50.
                        // fact ramps up over the first 30%, holds at 1 after clamping, and falls
                        // to 0 between 70 and 90. tt = 80 gives 0.5, so alpha is fact * 100 and
                        // never exceeds 100.
                        tt = (boss.status_counter - 30) * 100 / (130 - 30);
                        y_offset = blend(360, -720, tt);
                        if (tt < 30)
                        {
                            fact = tt / 30;
                        }
                        else
                        {
                            fact = 1 - (tt - 70) / 20;
                        }
                        fact = Cx.Clamp(fact, 0, 1);
                        DrawMapBackground_4_DrawLava(UpdateCamera_cx, y_offset, 0.01f, 0xffffff00 | (uint)(fact * 100));
                    }
                }
            }
            if (isDrawingForeground)
            {
                return;
            }

            fact = 0.01f;
            if (player != null && player.status == Entity.HURTING)
            {
                // While the player is hurt, the ripple amplitude pulses with a sine of the hurt
                // counter, at 9 degrees per tick.
                fact = blend(fact, fact * 3, Cx.SinDeg(player.status_counter * 9) * 100);
            }
            h = 720;
            // The lava's y moves with k across the blend, from 360-720 toward 0, plus the forced
            // offset.
            y_offset = blend(360-h, 0, k * 100) + DrawMapBackground_4_ForcedYOffset;
            // Only the alpha byte is limited; the color channels pass through.
            color = (color & 0xffffff00) | Math.Min((color & 0xff), (uint)(DrawMapBackground_4_ForcedAlpha * 0xff) );
            DrawMapBackground_4_DrawLava(x_base, y_offset, fact, color);

            y1 = 320;
            t = 360 - y1;
            // The bottom rows start from a blend between 40 and 1360 driven by k. Each following
            // row sits lower by a gap that widens with k. Their parallax factors of 0.4, 0.45,
            // 0.55 and 0.75 make the nearer rows scroll faster.
            y1 = blend(t, 1360, k * 100);
            h = 720;

            DrawMapBackground_4_DrawRocks(x_base * 0.4f % h, y1, color, true);
            y1 += 10 + 150 * k;
            DrawMapBackground_4_DrawRocks(x_base * 0.45f % h, y1, color, true);
            y1 += 20 + 300 * k;
            DrawMapBackground_4_DrawRocks(x_base * 0.55f % h, y1, color, true);
            y1 += 30 + 450 * k;
            DrawMapBackground_4_DrawRocks(x_base * 0.75f % h, y1, color, true);

            y1 = 140;
            // The top rows start from a blend between -1000 and 140. Each following row sits
            // higher by a gap that shrinks as k approaches 1.
            y1 = blend(-1000, y1, k * 100);
            DrawMapBackground_4_DrawRocks(x_base * 0.4f % h, y1, color, false);
            y1 -= 10 + 100 * (1-k) ;
            DrawMapBackground_4_DrawRocks(x_base * 0.45f % h, y1, color, false);
            y1 -= 20 + 200 * (1-k);
            DrawMapBackground_4_DrawRocks(x_base * 0.55f % h, y1, color, false);
            y1 -= 30 + 300 * (1-k) ;
            DrawMapBackground_4_DrawRocks(x_base * 0.75f % h, y1, color, false);


        }

        /// <summary>
        /// Draws only in the background pass. It draws two layers of 512-pixel tiles that drift
        /// down at 0.2 and 0.5 pixels per app tick over a vertical parallax base, then a
        /// full-screen overlay of sprite 73.
        /// </summary>
        void DrawMapBackground_5(float x_base, float k, uint color, bool isDrawingForeground)
        {
            float x_pos, y_pos;
            float size, yBase;
            float scale = 0.8f;
            if (isDrawingForeground)
            {
                return;
            }
            size = 512;
            yBase = -size * 2 + k * map.HeightPixel() * scale * 0.5f % size;
            // The passed color is replaced with mid-grey at full alpha, which halves each channel
            // of the tiles.
            color = 0x808080FF;
            for (x_pos = -(x_base * scale % size); x_pos < 640; x_pos += size)
            {
                for (y_pos = yBase; y_pos < 360; y_pos += size)
                {
                    Cx.DrawSprite(id_map_background, x_pos, y_pos + app_counter * 0.2f % size, size, size, color, 0);
                    Cx.DrawSprite(72, x_pos, y_pos + app_counter * 0.5f % size, size, size, color, 0);
                }
            }
            Cx.DrawSprite(73, 0, 0, 640, 360, uint.MaxValue, 0);
        }

        /// <summary>
        /// Chooses the scroll inputs and hands off to the background method for the current castle.
        /// The flag selects between a background and a foreground pass, and each per-castle method
        /// returns early when it has nothing to draw in that pass. Castles 0 and below share the
        /// first background.
        /// </summary>
        void DrawMapBackground(bool isDrawingForeground)
        {
            float x_base, k;
            uint color = 0xffffffff;
            if (game_phase == -1)
            {
                // On the menu the background scrolls by itself every call: 2 pixels when
                // menu_phase is 10, otherwise 5. k is fixed at 0.
                DrawMapBackground_x += (menu_phase == 10 ? 2 : 5);
                x_base = DrawMapBackground_x;
                k = 0f;
            }
            else
            {
                x_base = UpdateCamera_cx + DrawMapBackground_x;
                // k is 1 with the camera at the map top and 0 at the bottom. For example, with
                // height 1000 and cy 250, k is 0.75.
                k = 1f - UpdateCamera_cy / map.HeightPixel();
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

        /// <summary>
        /// Carries cx, cy and zoom as X, Y and Z to and from UpdateCutScene.
        /// </summary>
        Vector3 UpdateCamera_CutScene_vector = new Vector3();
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
        /// Copies the camera values into the shared vector, lets UpdateCutScene(true) change it,
        /// then reads them back. The values must be written before that call.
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
        /// Picks a target camera position and zoom for the current phase or boss fight, eases
        /// toward it, and clamps the view to the map. It then builds the camera matrices used for
        /// on-screen tests and drawing.
        /// </summary>
        void UpdateCamera(bool isBlendingNeeed)
        {
            int boss_id;
            Matrix m1, m2, m3, m4;
            float cx, cy, s, k, shake_y;
            
            int size = map.tile_size;
            Entity player = entity[0];
            Entity triggerShot = null;
            
            // The camera looks ahead by 32 frames of horizontal speed and sits three tiles above
            // the player. For example, vx = 3 puts it 96 pixels ahead.
            cx = player.x + player.vx * 32;
            cy = player.y - size * 3;
            s = 1;

            boss_id = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 1);
            if (game_phase == 0)
            {
                // The intro zooms from 2 to 1 between counter 60 and 300. Counter 180 is the
                // halfway point.
                s = blend(2, 1, Cx.Clamp((game_phase_counter - 60) * 100f / 240, 0, 100));
            }
            else if (game_phase == 3)
            {
                UpdateCamera_CutScene(ref cx, ref cy, ref s);
            }
            else if (boss_id >= 0)
            {
                Entity boss = entity[boss_id];
                cx = (player.x + boss.x) / 2;
                cy -= size * 3;
                if (actual_castle == 1)
                {
                    if (boss.status == Entity.SPECIAL_3)
                    {
                        cy = boss.y - size * 6;
                    }
                }
                else if (actual_castle == 2)
                {
                    cy = (player.y + boss.y) / 2 - size * 8;
                }
                else if (actual_castle == 3)
                {
                    cx = ((entity[GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 0)].x + entity[GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 1)].x) / 2 + player.x) / 2;
                }
            }


            // HURTING is tested first, so it wins when both bits are set.
            if ((player.status & Entity.HURTING) != 0)
            {
                s = 1.3f;
            }
            else if ((player.status & Entity.DYING) != 0)
            {
                s = 1.6f;
            }
            if (isTriggeredPlatformActivated(ref triggerShot))
            {
                cx = triggerShot.x + 8 * 8;
                cy = triggerShot.y - 128;
            }

            
            // Without blending the zoom snaps to its target, which makes k 100 so the position
            // snaps too. With blending the position also snaps whenever the zoom already equals
            // the target, and eases by 5 only while the zoom is changing.
            if (!isBlendingNeeed)
            {
                UpdateCamera_s = s;
            }
            k = UpdateCamera_s == s ? 100 : 5;
            UpdateCamera_s = blend(UpdateCamera_s, s, 5);
            UpdateCamera_cx = blend(UpdateCamera_cx, cx, k);
            UpdateCamera_cy = blend(UpdateCamera_cy, cy, k);
            
            // Clamps the centre so a 640x360 view at zoom s stays inside the map. Half the width
            // is 320/s and half the height is 180/s, so at s = 2 cx cannot go below 160.
            UpdateCamera_cx = Cx.Clamp(UpdateCamera_cx, 320 / UpdateCamera_s, map.WidthPixel() - 320 / UpdateCamera_s);
            UpdateCamera_cy = Cx.Clamp(UpdateCamera_cy, 360 / UpdateCamera_s / 2, map.HeightPixel() - 360 / UpdateCamera_s / 2);


            // Translate to the camera first, then apply the zoom. Any sway rotation comes next,
            // and finally the move to the screen centre with shake.
            Matrix.CreateTranslation(-UpdateCamera_cx * 1000, -UpdateCamera_cy * 1000, 0, out m2);
            Matrix.CreateScale(UpdateCamera_s, UpdateCamera_s, 1, out m1);
            Matrix.Multiply(ref m2, ref m1, out m4);

            if (actual_newgame == 3)
            {
                // On new-game mode 3 the view sways up to ±0.1 radians, completing one cycle every
                // 180 ticks.
                Matrix.CreateRotationZ(Cx.SinDeg(app_counter * 2) * 0.1f, out m3);
                Matrix.Multiply(ref m4, ref m3, out m4);
            }
            
            shake_y = 180;
            if (UpdateCamera_shake_counter > 0)
            {
                UpdateCamera_shake_counter--;
                // The shake offset alternates sign and shrinks as the counter runs down. Counter
                // values 4, 3, 2 give shake_y = 176, 183, 178.
                shake_y += UpdateCamera_shake_counter * (UpdateCamera_shake_counter % 2 == 0 ? -1 : 1);
            }
            Matrix.CreateTranslation(320*1000, shake_y*1000, 0, out m2);

            // isOnscreen_matrix holds the camera transform without Cx.spriteBatch_scalingmatrix.
            // DrawScreen_camera_matrix adds it and is the matrix used by both the sprite batch and
            // the Spine renderer.
            Matrix.Multiply(ref m4, ref m2, out isOnscreen_matrix);
            Matrix.Multiply(ref isOnscreen_matrix, ref Cx.spriteBatch_scalingmatrix, out DrawScreen_camera_matrix);
        }
        
        /// <summary>
        /// Large glyphs sit side by side in sprite 37 with widths from DrawNumLarge_coord. A
        /// glyph's source x is the sum of the widths of all glyphs before it. An index out of range
        /// returns x unchanged, so nothing is drawn and x does not advance.
        /// </summary>
        float DrawNumLarge_SingleDigit(int num, float x, float y, uint color)
        {
            if (num < 0 || num >= DrawNumLarge_coord.Length)
            {
                return x;
            }
            int w, source_x;
            w = DrawNumLarge_coord[num];
            source_x = 0;
            for (int a = 0; a < num; a++)
            {
                source_x += DrawNumLarge_coord[a];
            }
            Cx.DrawSpriteCropped(37, x, y, w, 16, source_x, 0, w, 16, color, 0, 0);
            return x + w;
        }

        /// <summary>
        /// Medium glyphs are 16-pixel rows in sprite 36, one row per type. Glyph 11 takes a fixed
        /// width for types 4, 5 and 6. It draws w-1 by 15 pixels scaled and advances by w*scale,
        /// which leaves a one-pixel gap.
        /// </summary>
        float DrawNumMedium_SingleDigit(int num, float x, float y, uint color, int type, float scale)
        {
            int source_x = 0, w;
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
            for (int a = 0; a < num; a++)
            {
                source_x += DrawNumMedium_coord[a];
            }
            Cx.DrawSpriteCropped(36, x, y, (w-1) * scale, 15 * scale, source_x, type * 16, w-1, 15, color, 0, 0);
            return x + w * scale;
        }

        /// <summary>
        /// Example: num 4827 and pos 2 give pivot 100, then 48 % 10 = 8.
        /// </summary>
        int GetNthDigit(int num, int pos)
        {
            int pivot = (int)Math.Pow(10, pos);
            return (num / pivot) % 10;
        }

        float DrawNumLarge(int num, float x, float y, uint color)
        {
            // num_digits counts the digits, so 0 still draws one digit. A negative number yields a
            // negative digit, which the single-digit drawer skips.
            int i, pivot, num_digits = 1;
            pivot = 10;
            // Counts the digits by growing the pivot. For 4827 the pivot goes 100, 1000, 10000,
            // giving 4 digits, which are then drawn from the highest down.
            while (num >= pivot)
            {
                pivot *= 10;
                num_digits++;
            }
            for (i = num_digits - 1; i >= 0; i--)
            {
                x = DrawNumLarge_SingleDigit(GetNthDigit(num, i), x, y, color);
            }
            return x;
        }
        
        /// <summary>
        /// Works like DrawNumLarge but with a glyph row and a scale. It returns the right edge,
        /// which lets DrawPoints chain a suffix after the digits.
        /// </summary>
        float DrawNumMedium(int num, float x, float y, uint color, int type, float scale)
        {
            int i, pivot, num_digits = 1;
            pivot = 10;
            while (num >= pivot)
            {
                pivot *= 10;
                num_digits++;
            }
            for (i = num_digits - 1; i >= 0; i--)
            {
                x = DrawNumMedium_SingleDigit(GetNthDigit(num, i), x, y, color, type, scale);
            }
            return x;
        }
    }
}
