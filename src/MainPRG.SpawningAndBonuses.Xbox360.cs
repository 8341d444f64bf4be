/*
 * Spawns enemies, hazards and throwable objects from map tiles and fixed per-type settings, runs
 * the state machine of one boss and the head it throws, and updates short-lived entities such as
 * bonuses, score popups, particles and save statues. GenerateIncomingEnemies scans the visible
 * part of map layer 1, decodes each tile's enemy type and level, and hands both to
 * GenerateSeedingBlock, which stores the type in the new entity's subtype. The on/offscreen tests
 * share the scratch vectors and the isOnscreen_matrix field, and they report their last
 * transformed point in isOnscreen_pointB. AddExpPointsToSarah feeds the experience, kill and combo
 * counters. GenerateComboNum and UpdatePoints cooperate through type 4194304 entities of subtype
 * 6.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Spine;

namespace AmazingPrincessSarah
{
    public partial class MainPRG : Game
    {
        /// <summary>
        /// Runs one frame of the boss entity and returns false on every path except subtype 3,
        /// which returns UpdateBoss_6_GreaterLilith's result. Subtype 2 is the head that this
        /// method creates during the head-throw attack. Every other subtype is the boss body,
        /// driven by the status bit checks further down. Animation times are compared as frame
        /// numbers times dt*2, that is at 30 frames per second, so 108*dt*2 is 3.6 seconds.
        /// </summary>
        private bool UpdateBoss_5(int boss_id)
        {
            int tileSize = this.map.tile_size;
            Entity entity = this.entity[boss_id];
            Entity entityPlayer = this.entity[0];
            // Fixed step of 1/60 second, used both to advance the Spine animation state and to
            // convert frame numbers into animation time.
            float dt = 0.016666668f;
            if (entity.subtype == 3)
                return this.UpdateBoss_6_GreaterLilith(boss_id);
            // Head branch. While held, the head tracks the "head picker" bone 16 px below it. At
            // counter 135 it drops from 8 tiles above the player with vy 10.
            if (entity.subtype == 2)
            {
                if (entity.status == 16777216 && entity.status_counter > 61)
                {
                    Bone bone = this.bossSkeleton.FindBone("head picker");
                    entity.x = bone.WorldX;
                    entity.y = bone.WorldY + 16f;
                    if (entity.status_counter == 135)
                    {
                        entity.x = entityPlayer.x;
                        entity.y -= (float)(tileSize * 8);
                        entity.vy = 10f;
                        entity.set_status(1024);
                        this.sound.PlaySoundFX(47, false);
                    }
                }
                // A head that falls below row 200 is moved on to status 8192.
                if (entity.status == 1024 && (double)entity.y > (double)(200 * tileSize))
                    entity.set_status(8192);
                if (entity.status == 16384)
                    this.UpdateLiftedEntity(ref entity);
                // Sixty frames after reaching status 8192, the head stops dealing damage and flies
                // back to the boss's "head" bone.
                if (entity.status == 8192 && entity.status_counter == 60)
                {
                    entity.set_status(33554432);
                    entity.damage = 0;
                }
                if (entity.status == 33554432)
                {
                    Bone bone = this.bossSkeleton.FindBone("head");
                    entity.x = this.blend(entity.x, bone.WorldX, 10f);
                    entity.y = this.blend(entity.y, bone.WorldY, 10f);
                    // Removing the head here is what ends the boss's head-throw loop, because the
                    // boss waits until no type 524288 entity with subtype 2 is left.
                    if (entity.status_counter == 40)
                        entity.type = 0;
                }
                // 41984 is 32768 + 8192 + 1024, so gravity applies while the head has any of those
                // three status values.
                if ((entity.status & 41984) != 0)
                    this.UpdateEntityFalling(ref entity);
                return false;
            }
            bool end_animation = false;
            this.bossAnimState.Update(dt);
            // A new action is only picked when the boss is idle (bit 16), the idle animation has
            // finished, and game_phase is not 3.
            if (((int)entity.status & 16) != 0 && this.isBossAnimEndReached(ref this.bossAnimState) && this.game_phase != 3)
            {
                // Results 0, 1 and 2 pick an attack. Any other result makes the boss return to
                // idle through end_animation.
                float roll = this.Cx.Rand(4);
                if ((double)roll == 0.0)
                {
                    entity.set_status(16777216);
                    this.bossAnimState.SetAnimation("sword", false);
                }
                else if ((double)roll == 1.0)
                {
                    entity.set_status(64);
                    this.bossAnimState.SetAnimation("walk", false);
                    entity.extra = 0;
                }
                else if ((double)roll == 2.0)
                {
                    entity.set_status(33554432);
                    this.bossAnimState.SetAnimation("headthrow", false);
                    entity.extra = 0;
                }
                else
                    end_animation = true;
                // Phantom count cap is 1 + hp*2/max_hp in integer math: 3 at full health, 2 from
                // half health up, and 1 below that. With max_hp 100 and hp 60 the cap is 1 +
                // 120/100 = 2. The spawn is placed 12 tiles from the player, on the side toward
                // column 163. If the player stands exactly on that column, Math.Sign gives 0 and
                // the spawn lands on the player's x.
                if (this.GetEntityCount(32768U) < 1 + entity.hp * 2 / entity.max_hp)
                    this.ActivateTrigger_GenerateAppearingEntity(32768, (entityPlayer.x - (float)(tileSize * 12) * (float)Math.Sign(entityPlayer.x - (float)(163 * tileSize))), entity.y, 1);
            }
            // Sword attack. On frame 90 the hit box widens to span from 13 tiles behind to 3 tiles
            // ahead. Seven smoke puffs are placed 10 to 16 tiles out in the facing direction. On
            // frame 120 the box is restored.
            if (((int)entity.status & 16777216) != 0)
            {
                if (entity.status_counter == 90)
                {
                    this.UpdateBoss_5_SetHorizCollisionBox(ref entity, -13 * tileSize, 3 * tileSize);
                    for (int index = 10; index <= 16; ++index)
                        this.GenerateSmokeParticles(entity.x + (float)(index * tileSize) * (entity.isLeftFacing ? -1f : 1f), entity.y, 30f);
                    this.ActivateScreenShake(20);
                    this.sound.PlaySoundFX(54, false);
                    this.sound.PlaySoundFX(55, false);
                }
                if (entity.status_counter == 120)
                    this.UpdateBoss_5_ResetCollisionBox(ref entity, 0);
                if (this.isBossAnimEndReached(ref this.bossAnimState))
                    end_animation = true;
            }
            // Head-throw attack. The thrown head is created on the first frame of the status, with
            // its counter copied from the boss (0 at that point).
            if (((int)entity.status & 33554432) != 0)
            {
                if (entity.status_counter == 0)
                {
                    int head_id = this.GenerateEnemyGeneric(524288, 199, 0.0f, 0.0f, 200, 20, 0.0f, 1);
                    Entity thrown_head = this.entity[head_id];
                    thrown_head.set_status(16777216);
                    thrown_head.subtype = 2;
                    thrown_head.status_counter = entity.status_counter;
                    thrown_head.isLeftFacing = entity.isLeftFacing;
                }
                // With extra == 0, the animation loops from frame 68 back after frame 108, which
                // is 2.27 s to 3.6 s. Once the head entity is gone, extra becomes 1 and playback
                // jumps to frame 108, so the rest of the animation plays once.
                if (entity.extra == 0)
                {
                    if ((double)this.bossAnimState.Time >= 108.0 * (double)dt * 2.0)
                        this.bossAnimState.Time = 68f * dt * 2f;
                    if (this.GetUniqueEntityIdWithSubtype(524288, 2) < 0)
                    {
                        entity.extra = 1;
                        this.bossAnimState.Time = 108f * dt * 2f;
                    }
                }
                if (this.isBossAnimEndReached(ref this.bossAnimState))
                    end_animation = true;
            }
            // Walk attack. dw is the waist bone's local x scaled by the root bone's ScaleX,
            // meaning how far the body moved inside the animation.
            if (((int)entity.status & 64) != 0)
            {
                float dw = this.bossSkeleton.FindBone("waist").X * this.bossSkeleton.RootBone.ScaleX;
                // Plays the step sound when the animation time falls between frames 20 and 21.
                if (this.Cx.isWithinRange(this.bossAnimState.Time, 20f * dt * 2f, 21f * dt * 2f))
                    this.sound.PlaySoundFX(55, false);
                // At the end of each walk cycle, the entity's x absorbs the waist offset so that
                // the next cycle starts where the body ended up. After the fourth cycle the boss
                // turns around and goes idle. Otherwise the walk status and animation restart,
                // which replays the collision box windows below.
                if (this.isBossAnimEndReached(ref this.bossAnimState))
                {
                    ++entity.extra;
                    entity.start_x = entity.x + dw * (entity.isLeftFacing ? 1f : -1f);
                    entity.x = entity.start_x;
                    if (entity.extra == 4)
                    {
                        entity.isLeftFacing = !entity.isLeftFacing;
                        end_animation = true;
                    }
                    else
                    {
                        entity.set_status(64);
                        this.bossAnimState.SetAnimation("walk", false);
                        this.UpdateBoss_5_ResetCollisionBox(ref entity, 0);
                    }
                    this.sound.PlaySoundFX(55, false);
                }
                // Hit box windows are keyed to the status counter. The later window overlaps
                // frames 36 to 44 and wins on even frames only, because it runs second, so the two
                // checks must stay in this order.
                if (this.Cx.isWithinRange((float)entity.status_counter, 14f, 44f))
                    this.UpdateBoss_5_SetHorizCollisionBox(ref entity, -2.5f * (float)tileSize, (float)((entity.status_counter > 18 ? -1 : 0) * tileSize));
                if (this.Cx.isWithinRange((float)entity.status_counter, 36f, 56f) && entity.status_counter % 2 == 0)
                    this.UpdateBoss_5_SetHorizCollisionBox(ref entity, -9 * tileSize, -6 * tileSize);
                // After frame 69 the box is reset with the waist offset dw passed in.
                if (entity.status_counter > 69)
                    this.UpdateBoss_5_ResetCollisionBox(ref entity, (int)dw);
            }
            // Death sequence. Frame 1 stops the music, picks the facing from the side of column
            // 159, and clears all type 32768 enemies.
            if (((int)entity.status & 8192) != 0)
            {
                if (entity.status_counter == 1)
                {
                    this.sound.StopMusic();
                    entity.isLeftFacing = (double)entity.x > (double)(159 * tileSize);
                    this.bossAnimState.SetAnimation("die", false);
                    this.RemoveEntitiesOfType(32768);
                }
                // RGB fades from 1 at counter 190 to 0 at 220. Alpha fades later, from 1 at 280 to
                // 0 at 310, so the skeleton darkens before it disappears. Example: at counter 205,
                // RGB is (220-205)/30 = 0.5 and alpha is still 1.
                float fade = this.Cx.Clamp((float)((220.0 - (double)entity.status_counter) / 30.0), 0.0f, 1f);
                this.bossSkeleton.R = fade;
                this.bossSkeleton.G = fade;
                this.bossSkeleton.B = fade;
                float alpha = this.Cx.Clamp((float)((310.0 - (double)entity.status_counter) / 30.0), 0.0f, 1f);
                this.bossSkeleton.A = alpha;
                if (entity.status_counter == 96)
                {
                    this.ActivateScreenShake(20);
                    this.sound.PlaySoundFX(54, false);
                    this.sound.PlaySoundFX(55, false);
                }
                if (entity.status_counter == 136)
                {
                    this.ActivateScreenShake(10);
                    this.sound.PlaySoundFX(54, false);
                    this.sound.PlaySoundFX(55, false);
                }
                // At frame 360 the boss entity is removed. Cutscene 2 starts unless
                // isLastNewGamePlus is true.
                if (entity.status_counter == 360)
                {
                    entity.type = 0;
                    if (!this.isLastNewGamePlus())
                        this.SetCutScene(2);
                }
            }
            // Shared exit of all attacks. Restoring x from start_x undoes any offset taken during
            // the attack, and the boss goes back to the looping idle state with the default hit
            // box.
            if (end_animation)
            {
                entity.x = entity.start_x;
                entity.set_status(16);
                this.UpdateBoss_5_ResetCollisionBox(ref entity, 0);
                this.bossAnimState.SetAnimation("idle", true);
            }
            return false;
        }

        /// <summary>
        /// True when the camera's cx and cy lie within 640 horizontally and 360 vertically of the
        /// entity, bounds included. It is a cheap test that needs no matrix transform.
        /// </summary>
        public bool isRoughlyOnscreen(ref Entity e)
        {
            if ((double)this.UpdateCamera_cx < (double)e.x - 640.0 || (double)this.UpdateCamera_cy < (double)e.y - 360.0 || ((double)this.UpdateCamera_cx > (double)e.x + 640.0 || (double)this.UpdateCamera_cy > (double)e.y + 360.0))
                return false;
            return true;
        }

        /// <summary>
        /// Transforms a world point through isOnscreen_matrix. The point is scaled by 1000 first
        /// and the result divided by 1000. The linear part of the matrix therefore acts on (x, y)
        /// unchanged, while its translation ends up divided by 1000.
        /// </summary>
        public void Pos2Screen(float x, float y, out Vector3 out_point)
        {
            this.Pos2Screen_in_point.X = x * 1000f;
            this.Pos2Screen_in_point.Y = y * 1000f;
            Vector3.Transform(ref this.Pos2Screen_in_point, ref this.isOnscreen_matrix, out out_point);
            out_point = out_point / 1000f;
        }

        /// <summary>
        /// Uses the same scaled transform as Pos2Screen, then tests the point against a 640x360
        /// screen widened by the four margins. Both tests use strict comparisons, so a point
        /// exactly on an edge is neither on nor off screen. With zero margins and a screen X of
        /// 640, both calls return false.
        /// </summary>
        public bool isOnOffscreen(float x, float y, float margin_left, float margin_top, float margin_right, float margin_bottom, bool isOnscreenCheckNeeded)
        {
            this.isOnscreen_pointA.X = x * 1000f;
            this.isOnscreen_pointA.Y = y * 1000f;
            Vector3.Transform(ref this.isOnscreen_pointA, ref this.isOnscreen_matrix, out this.isOnscreen_pointB);
            this.isOnscreen_pointB = this.isOnscreen_pointB / 1000f;
            if (isOnscreenCheckNeeded)
                return (double)this.isOnscreen_pointB.X > -(double)margin_left && (double)this.isOnscreen_pointB.Y > -(double)margin_top && ((double)this.isOnscreen_pointB.X < 640.0 + (double)margin_right && (double)this.isOnscreen_pointB.Y < 360.0 + (double)margin_bottom);
            return (double)this.isOnscreen_pointB.X < -(double)margin_left || (double)this.isOnscreen_pointB.Y < -(double)margin_top || ((double)this.isOnscreen_pointB.X > 640.0 + (double)margin_right || (double)this.isOnscreen_pointB.Y > 360.0 + (double)margin_bottom);
        }

        /// <summary>
        /// Onscreen test with a separate margin for each side.
        /// </summary>
        public bool isOnscreen(float x, float y, float margin_left, float margin_top, float margin_right, float margin_bottom)
        {
            return this.isOnOffscreen(x, y, margin_left, margin_top, margin_right, margin_bottom, true);
        }

        /// <summary>
        /// Onscreen test with the same margin on every side.
        /// </summary>
        public bool isOnscreen(float x, float y, float margin)
        {
            return this.isOnscreen(x, y, margin, margin, margin, margin);
        }

        /// <summary>
        /// Offscreen counterpart of the single-margin isOnscreen. Because the comparisons are
        /// strict, it is not simply the negation of isOnscreen.
        /// </summary>
        public bool isOffscreen(float x, float y, float margin)
        {
            return this.isOnOffscreen(x, y, margin, margin, margin, margin, false);
        }

        /// <summary>
        /// Creates a type 4 seeder entity whose subtype holds the enemy type flag it will produce.
        /// UpdateSeederBlock then runs once with its second argument true, on the returned index.
        /// </summary>
        private int GenerateSeedingBlock(float x, float y, int generated_type, int level)
        {
            int index = this.GenerateEnemyGeneric(4, 8, x, y, 1, 0, 0.0f, level);
            if (index >= 0)
                this.entity[index].subtype = generated_type;
            this.UpdateSeederBlock(index, true);
            return index;
        }

        /// <summary>
        /// Moves outward one tile at a time until x+step or x-step leaves the screen. The bat then
        /// spawns on the left point if that one is offscreen, otherwise on the right one. If x
        /// itself is offscreen, step stays 0 and the bat appears at x.
        /// </summary>
        private int GenerateBat(float x, float y, int level)
        {
            float step = 0.0f;
            while (this.isOnscreen(x + step, y, 0.0f) && this.isOnscreen(x - step, y, 0.0f))
                step += (float)this.map.tile_size;
            if (!this.isOnscreen(x - step, y, 0.0f))
                step = step * -1f;
            int index = this.GenerateEnemyGeneric(256, 136, x + step, y, 3, 2, 1.6f, level);
            if (index >= 0)
            {
                Entity entity = this.entity[index];
                entity.set_cbox(-7, -22, 7, -12);
            }
            return index;
        }

        /// <summary>
        /// These generators are thin wrappers that pass a fixed type flag, sprite number and
        /// constants to GenerateEnemyGeneric. The type flags match the values decoded by
        /// GetEntityTypeFromTile.
        /// </summary>
        private int GenerateSkeleton(float x, float y, int level)
        {
            return this.GenerateEnemyGeneric(16, 120, x, y, 5, 3, 0.8f, level);
        }

        private int GenerateZombie(float x, float y, int level)
        {
            return this.GenerateEnemyGeneric(32, 124, x, y, 5, 5, 0.4f, level);
        }

        private int GenerateArcher(float x, float y, int level)
        {
            return this.GenerateEnemyGeneric(64, 128, x, y, 5, 2, 0.6f, level);
        }

        private int GenerateBomberbeast(float x, float y, int level)
        {
            return this.GenerateEnemyGeneric(512, 140, x, y, 10, 5, 0.7f, level);
        }

        private int GenerateFireElemental(float x, float y, int level)
        {
            return this.GenerateEnemyGeneric(2048, 148, x, y, 15, 5, 0.9f, level);
        }

        private int GenerateDemonette(float x, float y, int level)
        {
            return this.GenerateEnemyGeneric(16384, 160, x, y, 30, 5, 1f, level);
        }

        /// <summary>
        /// Level 5 produces the variant that isGhostOfSarah recognises. It overrides hp to 50000,
        /// damage to 15, a narrower hit box and sprite 172.
        /// </summary>
        private int GenerateGhost(float x, float y, int level)
        {
            int index = this.GenerateEnemyGeneric(65536, 168, x, y, 20, 10, 1f, level);
            if (index >= 0)
            {
                Entity entity = this.entity[index];
                entity.set_cbox(-14, -32, 14, -12);
                if (level == 5)
                {
                    entity.hp = 50000;
                    entity.max_hp = entity.hp;
                    entity.damage = 15;
                    entity.set_cbox(-8, -32, 8, -12);
                    entity.bob_id = 172;
                }
            }
            return index;
        }

        /// <summary>
        /// Each generator that adjusts the hit box checks that index is non-negative before
        /// touching the entity array.
        /// </summary>
        private int GenerateFatty(float x, float y, int level)
        {
            int index = this.GenerateEnemyGeneric(8192, 156, x, y, 50, 16, 0.7f, level);
            if (index >= 0)
                this.entity[index].set_cbox(-16, -48, 16, 0);
            return index;
        }

        private int GeneratePhantomArmour(float x, float y, int level)
        {
            int index = this.GenerateEnemyGeneric(32768, 164, x, y, 40, 15, 0.7f, level);
            if (index >= 0)
                this.entity[index].set_cbox(-16, -36, 16, 0);
            return index;
        }

        /// <summary>
        /// Maps a type flag to its generator. Any value not listed here returns -1 without creating
        /// an entity.
        /// </summary>
        private int GenerateEnemyOfType(int type_of_enemy, float x, float y, int level)
        {
            if (type_of_enemy == 16)
                return this.GenerateSkeleton(x, y, level);
            if (type_of_enemy == 32)
                return this.GenerateZombie(x, y, level);
            if (type_of_enemy == 64)
                return this.GenerateArcher(x, y, level);
            if (type_of_enemy == 512)
                return this.GenerateBomberbeast(x, y, level);
            if (type_of_enemy == 2048)
                return this.GenerateFireElemental(x, y, level);
            if (type_of_enemy == 8192)
                return this.GenerateFatty(x, y, level);
            if (type_of_enemy == 16384)
                return this.GenerateDemonette(x, y, level);
            if (type_of_enemy == 32768)
                return this.GeneratePhantomArmour(x, y, level);
            if (type_of_enemy == 65536)
                return this.GenerateGhost(x, y, level);
            if (type_of_enemy == 131072)
                return this.GenerateStalactite(x, y);
            return -1;
        }

        /// <summary>
        /// Bombs start in status 8192 and take their facing from the caller.
        /// </summary>
        private int GenerateBomb(float x, float y, bool isLeftFacing, int level)
        {
            int index = this.GenerateEnemyGeneric(1024, 144, x, y, 1, 10, 0.0f, level);
            if (index >= 0)
            {
                Entity entity = this.entity[index];
                entity.set_status(8192);
                entity.isLeftFacing = isLeftFacing;
                entity.set_cbox(-8, -16, 8, 0);
            }
            return index;
        }

        /// <summary>
        /// Stalactites sit 16 px below the given y, always at level 1, and start in status 16.
        /// </summary>
        private int GenerateStalactite(float x, float y)
        {
            int index = this.GenerateEnemyGeneric(131072, 191, x, y + 16f, 1, 10, 0.0f, 1);
            if (index >= 0)
            {
                Entity entity = this.entity[index];
                entity.set_status(16);
                entity.set_cbox(-4, -16, 4, 0);
            }
            return index;
        }

        /// <summary>
        /// Spikes are always level 1. The caller's subtype is stored on the entity.
        /// </summary>
        private int GenerateSpikes(float x, float y, int subtype)
        {
            int index = this.GenerateEnemyGeneric(262144, 195, x, y, 1, 5, 0.0f, 1);
            if (index >= 0)
            {
                Entity entity = this.entity[index];
                entity.set_status(16);
                entity.set_cbox(-4, -14, 4, 0);
                entity.subtype = subtype;
            }
            return index;
        }

        /// <summary>
        /// Kinds 0 to 4 map to subtypes 16, 32, 64, 128 and 256 and to hit box widths of 16, 16,
        /// 16, 56 and 32. The sprite is 90 plus the kind. Any other kind keeps subtype -1 and a
        /// zero-width box. Example: kind 3 gives a box from -28 to 28 px with subtype 128.
        /// </summary>
        private int GenerateThrowableObject(float x, float y, int kind_of_throwable_object)
        {
            int cbox_x = 0;
            int subtype = -1;
            if (kind_of_throwable_object == 0)
            {
                subtype = 16;
                cbox_x = 16;
            }
            else if (kind_of_throwable_object == 1)
            {
                subtype = 32;
                cbox_x = 16;
            }
            else if (kind_of_throwable_object == 2)
            {
                subtype = 64;
                cbox_x = 16;
            }
            else if (kind_of_throwable_object == 3)
            {
                subtype = 128;
                cbox_x = 56;
            }
            else if (kind_of_throwable_object == 4)
            {
                subtype = 256;
                cbox_x = 32;
            }
            int index = this.GenerateEnemyGeneric(134217728, 90 + kind_of_throwable_object, x, y, 1, 1, 0.0f, 1);
            if (index >= 0)
            {
                Entity entity = this.entity[index];
                entity.set_status(8192);
                entity.set_cbox(-cbox_x / 2, -14, cbox_x / 2, 0);
                entity.subtype = subtype;
            }
            return index;
        }

        /// <summary>
        /// Enemy tiles occupy the block from 128 upward. The low four bits pick the type flag, and
        /// nibbles 11 to 15 return 0. Example: tile 165 has low nibble 5, which gives 2048.
        /// </summary>
        private int GetEntityTypeFromTile(int k)
        {
            if (!this.Cx.isWithinRange((float)k, 128f, 192f))
                return 0;
            int num = k & 15;
            if (num == 0)
                return 16;
            if (num == 1)
                return 32;
            if (num == 2)
                return 64;
            if (num == 3)
                return 256;
            if (num == 4)
                return 512;
            if (num == 5)
                return 2048;
            if (num == 6)
                return 8192;
            if (num == 7)
                return 16384;
            if (num == 8)
                return 32768;
            if (num == 9)
                return 65536;
            if (num == 10)
                return 131072;
            return 0;
        }

        private int GetEnemyLevelFromTile(int k)
        {
            if (this.GetEntityTypeFromTile(k) == 0)
                return 1;
            // Bits 4 to 6 plus one give the level. For tile 165, (165 >> 4) & 7 = 2, so the level
            // is 3. Tiles 128 to 191 give levels 1 to 4.
            int enemy_level = (k >> 4 & 7) + 1;
            return enemy_level;
        }

        /// <summary>
        /// Scans every visible layer-1 tile. The last row and column bounds are exclusive.
        /// </summary>
        private void GenerateIncomingEnemies()
        {
            int tile;
            for (int y = this.map.first_row_onscreen; y < this.map.last_row_onscreen; ++y)
            {
                for (int x = this.map.first_column_onscreen; x < this.map.last_column_onscreen; ++x)
                {
                    if ((tile = this.map.GetTileAtPositionFromLayer1Fast(x, y)) > 0)
                    {
                        int enemy_type;
                        float xp = (float)(x * this.map.tile_size);
                        // The spawn point is the tile's left edge and bottom edge, hence y + 1.
                        float yp = (float)((y + 1) * this.map.tile_size);
                        if ((enemy_type = this.GetEntityTypeFromTile(tile)) != 0)
                            this.GenerateSeedingBlock(xp, yp, enemy_type, this.GetEnemyLevelFromTile(tile));
                        // The mask is set for every non-zero tile, whether or not it decoded to an
                        // enemy.
                        this.map.SetMaskAtPosition(x, y, 1, false);
                    }
                }
            }
        }

        /// <summary>
        /// Adds up GetEnemyExpPoints for every non-zero layer-1 tile on the whole map, using one
        /// scratch entity. It then adds one type 524288 entry at level 1.
        /// </summary>
        private void DebugPrintLevelExpForCurrentCastle()
        {
            Entity tempEntity = new Entity();
            int total_xp = 0;
            for (int y = 0; y < this.map.Height(); ++y)
            {
                for (int x = 0; x < this.map.Width(); ++x)
                {
                    int tile;
                    if ((tile = this.map.GetTileAtPositionFromLayer1Fast(x, y)) > 0)
                    {
                        tempEntity.type = this.GetEntityTypeFromTile(tile);
                        tempEntity.level = this.GetEnemyLevelFromTile(tile);
                        total_xp += this.GetEnemyExpPoints(ref tempEntity);
                    }
                }
            }
            tempEntity.type = 524288;
            tempEntity.level = 1;
            total_xp += this.GetEnemyExpPoints(ref tempEntity);
        }

        /// <summary>
        /// x swings ±16 px around start_x, at 4 degrees per counter step, so one full swing takes
        /// 90 frames. y drifts by vy. The heart is removed once it is more than 128 px outside the
        /// screen.
        /// </summary>
        private void UpdateBonus_UpdateEntityFloatingHearts(ref Entity e)
        {
            e.x = e.start_x + (float)(16.0 * Math.Sin((double)MathHelper.ToRadians((float)((double)e.status_counter * 4.0 % 360.0))));
            e.y += e.vy;
            if (this.isOnscreen(e.x, e.y, 128f))
                return;
            e.type = 0;
        }

        /// <summary>
        /// Subtype 1 floats. All other bonuses fall and are removed once age_counter passes 180.
        /// </summary>
        private void UpdateBonus(int id)
        {
            Entity ent = this.entity[id];
            if (ent.subtype == 1)
                this.UpdateBonus_UpdateEntityFloatingHearts(ref ent);
            else
            {
                this.UpdateEntityFalling(ref ent);
                if (ent.age_counter <= 180)
                    return;
                ent.type = 0;
            }
        }

        /// <summary>
        /// Only a lantern in status 8192 moves. On its first counter frame it drops an energy bonus
        /// 16 px up, carrying half the lantern's horizontal speed. Gravity then adds 0.3 per frame
        /// until the lantern is removed after frame 180.
        /// </summary>
        private void UpdateLantern(int entity_id)
        {
            Entity e = this.entity[entity_id];
            if (e.status != 8192)
                return;
            if (e.status_counter == 1)
                this.GenerateBonusEnergy(e.x, e.y - 16f, e.vx * 0.5f, 0.0f, 2);
            e.x += e.vx;
            e.y += e.vy;
            e.vy += 0.3f;
            if (e.status_counter <= 180)
                return;
            e.type = 0;
        }

        /// <summary>
        /// Subtype 6 is the combo counter made by GenerateComboNum. It stays pinned 24 px left of
        /// and 96 px above the player and rises by vy each frame: with vy -0.2 it is 18 px higher
        /// at frame 90, when it is removed.
        /// </summary>
        private void UpdatePoints(int id)
        {
            Entity entity = this.entity[id];
            Entity entityPlayer = this.entity[0];
            if (entity.subtype == 6)
            {
                entity.x = entityPlayer.x - 24f;
                entity.y = entityPlayer.y - 96f + entity.vy * (float)entity.status_counter;
                if (entity.status_counter <= 90)
                    return;
                entity.type = 0;
            }
            else
            {
                entity.x += entity.vx;
                entity.y += entity.vy;
                // Subtypes below 5 fall with gravity 0.3, capped at 12 px per frame. Subtype 5,
                // the experience popup with vy -1, rises at a steady rate. All of them are removed
                // after frame 60.
                if (entity.subtype < 5)
                {
                    entity.vy += 0.3f;
                    if ((double)entity.vy > 12.0)
                        entity.vy = 12f;
                }
                if (entity.status_counter <= 60)
                    return;
                entity.type = 0;
            }
        }

        /// <summary>
        /// Collision is enabled at age 1 and the entity is removed at age 2, so it can hit only
        /// during a single frame.
        /// </summary>
        private void UpdateAoeDamage(int entity_id)
        {
            Entity entity = this.entity[entity_id];
            if (entity.age_counter == 1)
                entity.enable_collision();
            if (entity.age_counter != 2)
                return;
            entity.type = 0;
        }

        private void GenerateLiquidParticles(int entity_subtype, float x_base, float y_base, int liquid_type, int n)
        {
            for (int index = 0; index < n; ++index)
            {
                // The base angle is 225 degrees plus Rand(90), so the cosine and sine place the
                // spray around 270 degrees. Types 5 and 7 tilt it by half a radian in opposite
                // directions.
                float angle = MathHelper.ToRadians(this.Cx.Rand(90) + 225f);
                if (liquid_type == 5)
                    angle -= 0.5f;
                if (liquid_type == 7)
                    angle += 0.5f;
                double dx = Math.Cos((double)angle);
                float dy = (float)Math.Sin((double)angle);
                // Speed is 1 plus a twentieth of Rand(10). Each particle starts 3 px along its
                // direction, and its lifetime is 24 plus Rand(24) frames.
                float max_vel = this.Cx.Rand(10) / 20f + 1f;
                float px = x_base;
                if (liquid_type == 2)
                    px -= 6f;
                if (liquid_type == 7)
                    ++px;
                if (liquid_type == 3)
                    px += 6f;
                if (liquid_type == 5)
                    --px;
                // Types below 4 start 6 px above y_base, and the others 1 px below it.
                float py = y_base + (liquid_type < 4 ? -6f : 1f);
                int entity_id = this.GenerateEntityGeneric(536870912, entity_subtype, px + (float)dx * 3f, py + dy * 3f, (float)dx * max_vel, dy * max_vel, 83, 3, 0);
                if (entity_id >= 0)
                    this.entity[entity_id].duration = 24 + this.Cx.Rand(24);
            }
        }

        private void GenerateBloodParticles(float x_base, float y_base, float angle_deg, int n)
        {
            for (int index = 0; index < n; ++index)
            {
                // Sprays within ±20 degrees of -angle_deg, at speed 3 plus Rand(50)/50. Each
                // particle lives 100 frames.
                float angle = MathHelper.ToRadians((float)(this.Cx.Rand(40) - 20 - (double)angle_deg));
                double dx = (double)(float)Math.Cos((double)angle);
                float dy = (float)Math.Sin((double)angle);
                float max_vel = this.Cx.Rand(50) / 50f + 3f;
                int entity_id = this.GenerateEntityGeneric(536870912, 8, x_base, y_base, (float)dx * max_vel, dy * max_vel, 83, 12, 0);
                if (entity_id >= 0)
                    this.entity[entity_id].duration = 100;
            }
        }

        /// <summary>
        /// Reads the static entity list. Subtypes 0, 4 and 6 never emit particles. The others emit
        /// one particle per frame, with their subtype passed as the liquid type, but only while
        /// they pass both the rough camera test and the transformed screen test with a 64 px
        /// margin.
        /// </summary>
        private void UpdateWater(int entity_id)
        {
            Entity e = this.static_entity[entity_id];
            int subtype = e.subtype;
            if (subtype == 0 || subtype == 4 || (subtype == 6 || !this.isRoughlyOnscreen(ref e)) || !this.isOnscreen(e.x, e.y, 64f, 64f, 64f, 64f))
                return;
            this.GenerateLiquidParticles(4, e.x, e.y, subtype, 1);
        }

        private void UpdateSaveStatue(int entity_id)
        {
            int tileSize = this.map.tile_size;
            Entity e = this.entity[entity_id];
            Entity sh = this.entity[0];
            // Touching the statue sets status 16777216, and the save runs on that status's frame
            // 20 only. It then switches to 33554432, which the else branch treats as already used,
            // so each statue saves once.
            if (e.status == 16777216)
            {
                if (e.status_counter != 20)
                    return;
                // These trophy checks read hp before the refill below, so the order matters. A
                // full-health pass counts only from the second statue on, and passing with exactly
                // 1 hp counts on any statue.
                if (sh.hp == sh.max_hp && this.isFirstSaveStatueAlreadyPassed)
                    this.SetTrophyWin(3);
                if (sh.hp == 1)
                    this.SetTrophyWin(5);
                if (this.isFirstSaveStatueAlreadyPassed)
                    this.sound.PlaySoundFX(33, false);
                this.isFirstSaveStatueAlreadyPassed = true;
                sh.hp = sh.max_hp;
                if (this.actual_newgame == 4)
                    this.princess_curse_counter = 9000;
                e.set_status(33554432);
                // Progress is written as ints at byte offsets 124 to 156 in steps of 4, with tile
                // drawn status from offset 160, before RMS_UpdateSavedData stores it. The saved y
                // is two tiles below the statue.
                this.SetSavedIntAtPos(this.exp_level, 124);
                this.SetSavedIntAtPos(this.exp_points, 128);
                this.SetSavedIntAtPos(1, 132);
                this.SetSavedIntAtPos((int)e.x, 140);
                this.SetSavedIntAtPos((int)e.y + tileSize * 2, 144);
                this.SetSavedIntAtPos(this.elapsed_time_counter, 148);
                this.SetSavedIntAtPos(this.killed_enemies_counter, 152);
                this.SetSavedIntAtPos(this.partial_exp_gained, 156);
                this.SetSavedIntAtPos(this.actual_newgame, 136);
                this.map.GetTileDrawnStatus(this.saved_data_bytes, 160);
                this.RMS_UpdateSavedData();
            }
            else
            {
                if (e.status == 33554432 || !Entity.areColliding(ref e, ref sh))
                    return;
                e.set_status(16777216);
            }
        }

        /// <summary>
        /// Type 2 always counts. Any other non-zero type counts only in status 32768 while it is
        /// moving.
        /// </summary>
        private bool isWeaponOfSarah(ref Entity weapon)
        {
            if (weapon.type == 0)
                return false;
            if (weapon.type == 2)
                return true;
            return weapon.status == 32768 && ((double)weapon.vx != 0.0 || (double)weapon.vy != 0.0);
        }

        /// <summary>
        /// Only type 32768 parries, and only a weapon it faces. For a left-facing entity the weapon
        /// must have x ≤ e.x, giving 1 ^ 0; for a right-facing one it must have x &gt; e.x, giving
        /// 0 ^ 1.
        /// </summary>
        private bool canEntityParry(ref Entity e, ref Entity weapon)
        {
            return e.type == 32768 && ((e.isLeftFacing ? 1 : 0) ^ ((double)weapon.x > (double)e.x ? 1 : 0)) != 0;
        }

        /// <summary>
        /// In castle 3, type 524288 with subtype below 2 can never be killed.
        /// </summary>
        private bool isKillableEnemy(ref Entity e)
        {
            if (this.actual_castle == 3 && e.type == 524288 && e.subtype < 2)
                return false;
            // 650096 has the bits 16, 32, 64, 256, 512, 2048, 8192, 16384, 32768, 65536 and
            // 524288. Type 33554432 is added unless its subtype is a hidden trigger, and 67108864
            // only with subtype 0, which matches isLantern. Entities whose status has any bit of
            // 45056 (32768, 8192 or 4096) are excluded, as is a teleporting zombie.
            return (e.type & (650096 | (this.isHiddenTrigger(e.subtype) ? 0 : 33554432) | (e.subtype != 0 ? 0 : 67108864))) != 0 && (e.status & 45056) == 0 && !this.isZombieTeleporting(ref e);
        }

        /// <summary>
        /// Removes every existing combo popup first, so only one subtype-6 entity is alive. It then
        /// creates a new one carrying combo_counter and rising at 0.2 px per frame.
        /// </summary>
        private void GenerateComboNum()
        {
            int entityWithSubtype;
            while ((entityWithSubtype = this.GetUniqueEntityIdWithSubtype(4194304, 6)) >= 0)
                this.entity[entityWithSubtype].type = 0;
            this.GenerateEntityGeneric(4194304, 6, 0.0f, 0.0f, 0.0f, -0.2f, 36, 0, this.combo_counter);
        }

        private void AddExpPointsToSarah(ref Entity e)
        {
            int enemy_xp;
            Entity sh = this.entity[0];
            // Castle 3 boss parts with subtype 2 or more give no experience and do not touch the
            // combo.
            if (this.actual_castle == 3 && e.type == 524288 && e.subtype >= 2)
                return;
            if ((enemy_xp = this.GetEnemyExpPoints(ref e)) > 0)
                this.GenerateEntityGeneric(4194304, 5, e.x, e.y - 32f, 0.0f, -1f, 36, 0, enemy_xp);
            this.exp_points += enemy_xp;
            this.partial_exp_gained += enemy_xp;
            // Type 33554432 gives experience but adds no kill or combo. From a combo of 2 upward
            // the sound index is 42 + min(4, combo - 2): a combo of 2 plays 42 and any combo of 6
            // or more plays 46.
            if (e.type != 33554432)
            {
                ++this.killed_enemies_counter;
                if (this.actual_newgame == 7 && this.killed_enemies_counter == 500)
                    this.SetTrophyWin(10);
                ++this.combo_counter;
                if (this.combo_counter > 1)
                {
                    this.GenerateComboNum();
                    this.sound.PlaySoundFX(42 + Math.Min(4, this.combo_counter - 2), false);
                }
                if (this.combo_counter > this.combo_counter_hiscore)
                    this.combo_counter_hiscore = this.combo_counter;
                this.combo_delay = 0;
                if (this.combo_counter >= 8)
                    this.SetTrophyWin(7);
            }
            // Levels up as long as the points strictly exceed the threshold, so several levels can
            // be gained at once. Example: 1050 points against a threshold of 1000 leave 50 points
            // and add one level. max_hp is raised, but current hp is not.
            while (this.exp_points > this.exp_points_to_next_level)
            {
                this.exp_points -= this.exp_points_to_next_level;
                ++this.exp_level;
                if (this.exp_level == 69)
                    this.SetTrophyWin(8);
                this.exp_points_to_next_level = this.GetExp2NextLevel(this.exp_level);
                sh.max_hp = this.GetSarahMaxHp(this.exp_level);
                if (this.game_phase != 3)
                    this.SetGamePhase(2);
            }
        }

        /// <summary>
        /// Matches the level-5 ghost variant built by GenerateGhost.
        /// </summary>
        private bool isGhostOfSarah(ref Entity e)
        {
            return e.type == 65536 && e.level == 5;
        }

        /// <summary>
        /// The same type and subtype pair that isKillableEnemy accepts through its 67108864 bit.
        /// </summary>
        private bool isLantern(ref Entity e)
        {
            return e.type == 67108864 && e.subtype == 0;
        }
    }
}
