/*
 * Runs the per-frame behaviour of one multi-part boss, decides whether world points fall on or off
 * the 640 by 360 screen, turns map tiles into seeder blocks and builds each enemy kind, and
 * updates short-lived entities such as bonuses, lanterns, score popups, area damage, water drips
 * and save statues. All of it works on the shared entity array, where slot 0 is the entity whose
 * position, hp and max_hp are treated as the player's, and an entity is removed by setting its
 * type to ENTITY_TYPE_NULL. Spawning flows from GenerateIncomingEnemies through
 * GetEntityTypeFromTile and GetEnemyLevelFromTile into GenerateSeedingBlock, which stores the
 * enemy type in the seeder's subtype. The boss code shares bossAnimState and bossSkeleton between
 * the main body and its thrown head. Kills reach AddExpPointsToSarah, which drives experience,
 * combo popups, trophies and level-ups.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Nuclex.Input;
using Nuclex.Input.Devices;

namespace AmazingPrincessSarah {
    public partial class MainPRG : Game
    {
        /// <summary>
        /// Every path in this body returns false, and subtype 3 is handed to
        /// UpdateBoss_6_GreaterLilith instead. Subtype 2 is the thrown head, which is handled first
        /// and returns early. Every other subtype is the main body, driven by status flags and the
        /// shared bossAnimState. A flag set during this call, end_animation, sends the boss back to
        /// idle at the end of the call.
        /// </summary>
        private bool UpdateBoss_5(int boss_id)
        {
            int i;
            int ts = map.tile_size;
            int head_id;
            Entity be = entity[boss_id];
            Entity sh = entity[0];
            Entity thrown_head;
            // Each call advances the animation by one 60 Hz frame, so frame counts become seconds
            // by multiplying by dt. For example, 54 * 2 * 2 * dt is 216/60 = 3.6 s.
            float dt = 1.0f / 60.0f;
            float roll, dw, fade;
            bool end_animation;
            end_animation = false;
            if (be.subtype == 3)
            { // first boss is original skeleton but second one is a big skeleton
                return UpdateBoss_6_GreaterLilith(boss_id);
            }

            if (be.subtype == 2)
            { // head piece
                // From counter 62 to 135 the head rides 16 pixels below the "head picker" bone. At
                // 135 it is placed above the player's x, raised 8 tiles, given vy 10 and set to
                // JUMPING.
                if (be.status == Entity.SPECIAL_1 && be.status_counter > 61)
                { // head jumping
                    Spine.Bone picker = bossSkeleton.FindBone("head picker");
                    be.x = picker.WorldX;
                    be.y = picker.WorldY + 8 * 2;
                    if (be.status_counter == 135)
                    {
                        be.x = sh.x;
                        be.y -= ts * 8;
                        be.vy = 5.0f * 2;
                        be.set_status(Entity.JUMPING);
                        sound.PlaySoundFX(id_arrow_thrown_sound, false);
                    }

                }
                // A head that falls past row 200 starts dying. With a tile size of 16, for
                // example, that is y above 3200.
                if (be.status == Entity.JUMPING && be.y > 200 * ts)
                {
                    be.set_status(Entity.DYING);
                }
                if (be.status == Entity.LIFTED)
                {
                    UpdateLiftedEntity(ref be);
                }
                // After 60 DYING frames the head stops dealing damage and switches to SPECIAL_2,
                // the twitching phase.
                if (be.status == Entity.DYING && be.status_counter == 60)
                {
                    be.set_status(Entity.SPECIAL_2);
                    be.damage = 0;
                }
                if (be.status == Entity.SPECIAL_2)
                { // twitching
                    Spine.Bone head = bossSkeleton.FindBone("head");
                    be.x = blend(be.x, head.WorldX, 10);
                    be.y = blend(be.y, head.WorldY, 10);
                    if (be.status_counter == 40)
                    {
                        be.type = ENTITY_TYPE_NULL;
                    }
                }
                // Falling physics applies only while the head's status hits this fixed mask, so
                // the bone-following and twitching phases set position by hand instead.
                if ((be.status & 41984) != 0)
                {
                    UpdateEntityFalling(ref be);
                }
                // The head returns before bossAnimState.Update, so the shared animation moves
                // forward only in the main body's call.
                return false;
            }            

            bossAnimState.Update(dt);
            // A new action is chosen only once the idle cycle has finished, and never while
            // game_phase is 3.
            if ((be.status & Entity.IDLING) != 0 && isBossAnimEndReached(ref bossAnimState) && game_phase != 3)
            {
                // A roll of 0 starts the sword attack, 1 a walk and 2 the head throw. Any other
                // value ends the turn at once through end_animation, so the boss idles one more
                // cycle.
                roll = Cx.Rand(4);
                if (roll == 0)
                {
                    be.set_status(Entity.SPECIAL_1);
                    bossAnimState.SetAnimation("sword", false);
                }
                else if (roll == 1)
                {
                    be.set_status(Entity.WALKING);
                    bossAnimState.SetAnimation("walk", false);
                    be.extra = 0;
                }
                else if (roll == 2)
                {
                    be.set_status(Entity.SPECIAL_2);
                    bossAnimState.SetAnimation("headthrow", false);
                    be.extra = 0;
                }
                else
                {
                    end_animation = true;
                }
                // The cap comes from integer division. At full hp (hp * 2) / max_hp is 2, so up to
                // 3 entities may be counted. From half hp to just below full it is 1, giving 2,
                // and below half it is 0, giving 1. A weaker boss therefore calls in fewer
                // armours.
                if (GetEntityCount(32768U) < 1 + ((be.hp * 2) / be.max_hp))
                {
                    // The armour appears 12 tiles from the player, on the side facing column 163.
                    // A player right of that column gets it on their left, and a player exactly on
                    // it gets it at their own x.
                    ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_PHANTOM_ARMOUR, sh.x - (ts * 12 * Math.Sign(sh.x - (163 * ts))), be.y, 1);
                }
            };
            if ((be.status & Entity.SPECIAL_1) != 0)
            { // attacking sword
                // The hit lands on frame 90 with the box offsets -13 and 3 tiles. Seven smoke
                // puffs are placed 10 to 16 tiles ahead in the facing direction, and the box is
                // reset on frame 120.
                if (be.status_counter == 90)
                { // damage
                    UpdateBoss_5_SetHorizCollisionBox(ref be, -13 * ts, 3 * ts);
                    for (i = 10; i <= 16; i++)
                    {
                        GenerateSmokeParticles(be.x + (i * ts * (be.isLeftFacing ? -1 : 1)), be.y, 2.0f * 15.0f);
                    }
                    ActivateScreenShake(20);
                    sound.PlaySoundFX(id_boss_step_heavy_sound, false);
                    sound.PlaySoundFX(id_boss_step_light_sound, false);
                }
                if (be.status_counter == 120)
                { // remove damage frame
                    UpdateBoss_5_ResetCollisionBox(ref be);
                }
                if (isBossAnimEndReached(ref bossAnimState))
                {
                    end_animation = true;
                }
            }
            if ((be.status & Entity.SPECIAL_2) != 0)
            { // start shooting head
                // Subtype 2 is what sends this new entity into the head branch above when
                // UpdateBoss_5 runs for it. The head starts in SPECIAL_1, so it follows the picker
                // bone.
                if (be.status_counter == 0)
                {
                    head_id = GenerateEnemyGeneric(ENTITY_TYPE_BOSS, id_enemy_knight_boss_head, 0, 0, 200, 20, 0, 1);
                    thrown_head = entity[head_id];
                    thrown_head.set_status(Entity.SPECIAL_1);
                    thrown_head.subtype = 2;
                    thrown_head.status_counter = be.status_counter;
                    thrown_head.isLeftFacing = be.isLeftFacing;
                }
                // While extra is 0 the throw animation loops between 2.27 s (136 frames) and 3.6 s
                // (216 frames). Once no boss entity with subtype 2 remains, extra becomes 1 and
                // playback jumps to 3.6 s to finish the clip.
                if (be.extra == 0)
                {
                    if (bossAnimState.Time >= 54 * 2 * 2 * dt)
                    {
                        bossAnimState.Time = 34 * 2 * 2 * dt;
                    }
                    if (GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 2) < 0)
                    {
                        be.extra = 1;
                        bossAnimState.Time = 54 * 2 * 2 * dt;
                    }
                }
                if (isBossAnimEndReached(ref bossAnimState))
                {
                    end_animation = true;
                }
            }
            if ((be.status & Entity.WALKING) != 0)
            {  // walking
                // dw is the waist bone's local X scaled by the root bone's ScaleX, the distance
                // the walk clip moves the body in one cycle.
                dw = bossSkeleton.FindBone("waist").X * bossSkeleton.RootBone.ScaleX;

                if (Cx.isWithinRange(bossAnimState.Time, 20 * 2 * dt, 21 * 2 * dt))
                {// left leg on the floor
                    sound.PlaySoundFX(id_boss_step_light_sound, false);
                }
                // At the end of each walk cycle dw is folded into x and start_x, and the clip
                // restarts from zero. After the fourth cycle the boss turns around and goes back
                // to idle.
                if (isBossAnimEndReached(ref bossAnimState))
                {
                    be.extra++;
                    be.start_x = be.x + (dw * (be.isLeftFacing ? 1 : -1));
                    be.x = be.start_x;
                    if (be.extra == 4)
                    {
                        be.isLeftFacing = !be.isLeftFacing;
                        end_animation = true;
                    }
                    else
                    {
                        be.set_status(Entity.WALKING);
                        bossAnimState.SetAnimation("walk", false);
                        UpdateBoss_5_ResetCollisionBox(ref be);
                    }
                    sound.PlaySoundFX(id_boss_step_light_sound, false);
                }
                // During frames 14 to 44 a push box is kept up. Its second offset is 0 until frame
                // 18 and -1 tile afterwards.
                if (Cx.isWithinRange(be.status_counter, 14, 44))
                { // advance in first half of walking animation
                    UpdateBoss_5_SetHorizCollisionBox(ref be, -2.5f * ts, (be.status_counter > 18 ? -1 : 0) * ts);
                }
                // On even frames from 36 to 56 the larger box overrides the push box, because this
                // call comes after the push-box call. This is the hit from the foot landing.
                if (Cx.isWithinRange(be.status_counter, 18 * 2, 28 * 2) && (be.status_counter % 2) == 0)
                { // 2 frame damage when leg on the floor
                    UpdateBoss_5_SetHorizCollisionBox(ref be, -9 * ts, -6 * ts);
                }
                if (be.status_counter > 69)
                { // remove damage frame
                    // The reset gets dw so the box follows the body the clip has moved.
                    UpdateBoss_5_ResetCollisionBox(ref be, (int)dw);
                }
            }
            if ((be.status & Entity.DYING) != 0)
            {  // boss dying
                // On the first dying frame the music stops, the boss faces based on its side of
                // column 159, and the remaining phantom armours are cleared.
                if (be.status_counter == 1)
                {
                    sound.StopMusic();
                    be.isLeftFacing = be.x > (159 * ts);
                    bossAnimState.SetAnimation("die", false);
                    RemoveEntitiesOfType(ENTITY_TYPE_PHANTOM_ARMOUR);
                }
                // The colour stays full until frame 190 and reaches black at frame 220, for
                // example 0.5 at frame 205. The alpha fades later, from frame 280 to 310, so the
                // body darkens before it vanishes.
                fade = Cx.Clamp((220 - be.status_counter) / 30.0f, 0, 1);
                bossSkeleton.R = fade;
                bossSkeleton.G = fade;
                bossSkeleton.B = fade;
                fade = Cx.Clamp((310 - be.status_counter) / 30.0f, 0, 1);
                bossSkeleton.A = fade;

                if (be.status_counter == 48 * 2)
                { // rip in pieces
                    ActivateScreenShake(20);
                    sound.PlaySoundFX(id_boss_step_heavy_sound, false);
                    sound.PlaySoundFX(id_boss_step_light_sound, false);
                }
                if (be.status_counter == 136)
                { // rip in pieces
                    ActivateScreenShake(10);
                    sound.PlaySoundFX(id_boss_step_heavy_sound, false);
                    sound.PlaySoundFX(id_boss_step_light_sound, false);
                }

                // At frame 360 the body is removed. Cutscene 2 is started unless isLastNewGamePlus
                // returns true.
                if (be.status_counter == 360)
                {
                    be.type = ENTITY_TYPE_NULL;
                    if (!isLastNewGamePlus())
                    {
                        SetCutScene(2);
                    }
                }
            }

            if (end_animation)
            {
                // Snapping back to start_x keeps the drawn skeleton and the entity position in
                // step. start_x is updated only by the walk cycles, so the sword attack and head
                // throw return to where they began.
                be.x = be.start_x;
                be.set_status(Entity.IDLING);
                UpdateBoss_5_ResetCollisionBox(ref be);
                bossAnimState.SetAnimation("idle", true);
            }
            return false;
        }

        /// <summary>
        /// Runs a coarse box test with no matrix. It is true while UpdateCamera_cx and cy lie
        /// within 640 pixels horizontally and 360 vertically of the entity, and equal distances
        /// count as inside.
        /// </summary>
        public bool isRoughlyOnscreen(ref Entity e)
        {
            if (UpdateCamera_cx < e.x - 640)
            {
                return false;
            }
            if (UpdateCamera_cy < e.y - 360)
            {
                return false;
            }
            if (UpdateCamera_cx > e.x + 640)
            {
                return false;
            }
            if (UpdateCamera_cy > e.y + 360)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Writes world coordinates into the reused Pos2Screen_in_point field, scaling them by 1000
        /// before isOnscreen_matrix is applied and dividing the result by 1000 afterwards. The
        /// point's Z is whatever that field already holds.
        /// </summary>
        public void Pos2Screen(float x, float y, out Vector3 out_point)
        {
            Pos2Screen_in_point.X = x * 1000;
            Pos2Screen_in_point.Y = y * 1000;
            Vector3.Transform(ref Pos2Screen_in_point, ref isOnscreen_matrix, out out_point);
            out_point = out_point / 1000;
        }
        /// <summary>
        /// One screen-space transform serves both tests. The flag picks whether the call answers
        /// "inside the margins" or "outside the margins".
        /// </summary>
        public bool isOnOffscreen(float x, float y, float margin_left, float margin_top, float margin_right, float margin_bottom, bool isOnscreenCheckNeeded)
        {
            isOnscreen_pointA.X = x * 1000;
            isOnscreen_pointA.Y = y * 1000;
            Vector3.Transform(ref isOnscreen_pointA, ref isOnscreen_matrix, out isOnscreen_pointB);
            isOnscreen_pointB = isOnscreen_pointB / 1000;
            if (isOnscreenCheckNeeded)
            {
                // Strict comparisons make the two tests non-complementary. With margin 64, a point
                // at X = -64 is neither on screen nor off screen.
                if (isOnscreen_pointB.X > -margin_left && isOnscreen_pointB.Y > -margin_top
                && isOnscreen_pointB.X < 640 + margin_right && isOnscreen_pointB.Y < 360 + margin_bottom)
                {
                    return true;
                }
            }
            else
            { // isOffscreen
                if (isOnscreen_pointB.X < -margin_left || isOnscreen_pointB.Y < -margin_top
                || isOnscreen_pointB.X > 640 + margin_right || isOnscreen_pointB.Y > 360 + margin_bottom)
                {
                    return true;
                }
            }

            return false;
        }
        public bool isOnscreen(float x, float y, float margin_left, float margin_top, float margin_right, float margin_bottom)
        {
            return isOnOffscreen(x, y, margin_left, margin_top, margin_right, margin_bottom, true);
        }
        public bool isOnscreen(float x, float y, float margin)
        {
            return isOnscreen(x, y, margin, margin, margin, margin);
        }
        public bool isOffscreen(float x, float y, float margin)
        {
            return isOnOffscreen(x, y, margin, margin, margin, margin, false);
        }
        /// <summary>
        /// The seeder carries the enemy type to spawn in its subtype. UpdateSeederBlock is then run
        /// once with true for the returned id.
        /// </summary>
        private int GenerateSeedingBlock(float x, float y, int generated_type, int level)
        {
            int entity_id = GenerateEnemyGeneric(ENTITY_TYPE_SEEDER_BLOCK, 8, x, y, 1, 0, 0, level);
            if (entity_id >= 0)
            {
                entity[entity_id].subtype = generated_type;
            }
            UpdateSeederBlock(entity_id, true);
            return entity_id;
        }
        private int GenerateBat(float x, float y, int level)
        {
            int entity_id;
            Entity e;
            float step = 0;
            // Widens step one tile at a time until x + step or x - step leaves the unmargined
            // screen. If x is already off screen, step stays 0 and the bat spawns at x.
            while ((isOnscreen(x + step, y, 0)) && (isOnscreen(x - step, y, 0)))
            {
                step += map.tile_size;
            }
            // The bat goes to the side that left the screen first, checked on the left first, so
            // it comes in from outside the view.
            if (!isOnscreen(x - step, y, 0))
            {
                step *= -1;
            }

            entity_id = GenerateEnemyGeneric(ENTITY_TYPE_BAT, id_enemy_bat, x + step, y, 3, 2, 1.6f, level);
            if (entity_id >= 0)
            {
                e = entity[entity_id];
                // The collision box is narrower than the default one and sits above the origin.
                e.set_cbox(-7, -22, 7, -12);
            }
            return entity_id;
        }
        private int GenerateSkeleton(float x, float y, int level)
        {
            return GenerateEnemyGeneric(ENTITY_TYPE_SKELETON, id_enemy_skeleton, x, y, 5, 3, 0.8f, level);
        }
        private int GenerateZombie(float x, float y, int level)
        {
            return GenerateEnemyGeneric(ENTITY_TYPE_ZOMBIE, id_enemy_zombie, x, y, 5, 5, 0.4f, level);
        }
        private int GenerateArcher(float x, float y, int level)
        {
            return GenerateEnemyGeneric(ENTITY_TYPE_ARCHER, id_enemy_archer, x, y, 5, 2, 0.6f, level);
        }
        private int GenerateBomberbeast(float x, float y, int level)
        {
            return GenerateEnemyGeneric(ENTITY_TYPE_BOMBERBEAST, id_enemy_bomberbeast, x, y, 10, 5, 0.7f, level);
        }
        private int GenerateFireElemental(float x, float y, int level)
        {
            return GenerateEnemyGeneric(ENTITY_TYPE_FIRE_ELEMENTAL, id_enemy_fire_elemental, x, y, 15, 5, 0.9f, level);
        }
        private int GenerateDemonette(float x, float y, int level)
        {
            return GenerateEnemyGeneric(ENTITY_TYPE_DEMONETTE, id_enemy_demonette, x, y, 30, 5, 1, level);
        }
        private int GenerateGhost(float x, float y, int level)
        {
            int entity_id = GenerateEnemyGeneric(ENTITY_TYPE_GHOST, id_enemy_ghost, x, y, 20, 10, 1, level);
            if (entity_id >= 0)
            {
                Entity e = entity[entity_id];
                e.set_cbox(-14, -32, 14, -12);
                // Level 5 swaps in a tougher variant with a different image. isGhostOfSarah checks
                // the same type and level pair.
                if (level == 5)
                { // ghost of Sarah
                    e.hp = 50000;
                    e.max_hp = e.hp;
                    e.damage = 15;
                    e.set_cbox(-8, -32, 8, -12);
                    e.bob_id = 172;
                }
            }
            return entity_id;
        }
        private int GenerateFatty(float x, float y, int level)
        {
            int entity_id = GenerateEnemyGeneric(ENTITY_TYPE_FATTY, id_enemy_fatty, x, y, 50, 16, 0.7f, level);
            if (entity_id >= 0)
            {
                entity[entity_id].set_cbox(-16, -48, 16, 0);
            }
            return entity_id;
        }
        private int GeneratePhantomArmour(float x, float y, int level)
        {
            int entity_id = GenerateEnemyGeneric(ENTITY_TYPE_PHANTOM_ARMOUR, id_enemy_phantom_armour, x, y, 40, 15, 0.7f, level);
            if (entity_id >= 0)
            {
                entity[entity_id].set_cbox(-16, -36, 16, 0);
            }
            return entity_id;
        }
        /// <summary>
        /// Tile-derived types 16, 32 and 64 are checked as literals, and the rest use named
        /// constants. Any unmatched type returns -1. Stalactites ignore level and always use 1.
        /// </summary>
        private int GenerateEnemyOfType(int type_of_enemy, float x, float y, int level)
        {
            if (type_of_enemy == 16)
            {
                return GenerateSkeleton(x, y, level);
            }
            if (type_of_enemy == 32)
            {
                return GenerateZombie(x, y, level);
            }
            if (type_of_enemy == 64)
            {
                return GenerateArcher(x, y, level);
            }
            if (type_of_enemy == ENTITY_TYPE_BOMBERBEAST)
            {
                return GenerateBomberbeast(x, y, level);
            }
            if (type_of_enemy == ENTITY_TYPE_FIRE_ELEMENTAL)
            {
                return GenerateFireElemental(x, y, level);
            }
            if (type_of_enemy == ENTITY_TYPE_FATTY)
            {
                return GenerateFatty(x, y, level);
            }
            if (type_of_enemy == ENTITY_TYPE_DEMONETTE)
            {
                return GenerateDemonette(x, y, level);
            }
            if (type_of_enemy == ENTITY_TYPE_PHANTOM_ARMOUR)
            {
                return GeneratePhantomArmour(x, y, level);
            }
            if (type_of_enemy == ENTITY_TYPE_GHOST)
            {
                return GenerateGhost(x, y, level);
            }
            if (type_of_enemy == ENTITY_TYPE_STALACTITE)
            {
                return GenerateStalactite(x, y);
            }

            return -1;
        }
        private int GenerateBomb(float x, float y, bool isLeftFacing, int level)
        {
            int i = GenerateEnemyGeneric(ENTITY_TYPE_BOMB, id_enemy_bomb, x, y, 1, 10, 0f, level);
            if (i >= 0)
            {
                Entity e = entity[i];
                // The bomb starts in DYING status with the facing it was given.
                e.set_status(Entity.DYING);
                e.isLeftFacing = isLeftFacing;
                e.set_cbox(-8, -16, 8, 0);
            }
            return i;
        }
        private int GenerateStalactite(float x, float y)
        {
            int i = GenerateEnemyGeneric(ENTITY_TYPE_STALACTITE, id_enemy_stalactite, x, y + 16, 1, 10, 0, 1);
            if (i >= 0)
            {
                entity[i].set_status(Entity.IDLING);
                entity[i].set_cbox(-4, -16, 4, 0);
            }
            return i;
        }
        private int GenerateSpikes(float x, float y, int subtype)
        {
            int i = GenerateEnemyGeneric(ENTITY_TYPE_SPIKES, id_enemy_spikes, x, y, 1, 5, 0, 1);
            if (i >= 0)
            {
                Entity e = entity[i];
                e.set_status(Entity.IDLING);
                e.set_cbox(-4, -14, 4, 0);
                e.subtype = subtype;
            }
            return i;
        }
        private int GenerateThrowableObject(float x, float y, int kind_of_throwable_object)
        {// the impact collision box is wider than the generated box, its size must be defined by hand
            int i;
            int entity_subtype = 0;
            int cbox_x = 0;
            // An unknown kind keeps subtype -1 and box width 0, but an entity is still generated
            // with image id_throwable + kind.
            entity_subtype = -1;

            if (kind_of_throwable_object == 0)
            {
                entity_subtype = 16;
                cbox_x = 16;
            }
            else if (kind_of_throwable_object == 1)
            {
                entity_subtype = 32;
                cbox_x = 16;
            }
            else if (kind_of_throwable_object == 2)
            {
                entity_subtype = 64;
                cbox_x = 16;
            }
            else if (kind_of_throwable_object == 3)
            {
                // Kind 3 gets a 56-pixel box, centred as -28 to 28 by the set_cbox call below.
                entity_subtype = 128;
                cbox_x = 56;
            }
            else if (kind_of_throwable_object == 4)
            {
                entity_subtype = 256;
                cbox_x = 32;
            }
            i = GenerateEnemyGeneric(ENTITY_TYPE_THROWABLE, id_throwable + (kind_of_throwable_object), x, y, 1, 1, 0, 1);
            if (i >= 0)
            {
                Entity e = entity[i];
                e.set_status(Entity.DYING);
                e.set_cbox(-cbox_x / 2, -14, cbox_x / 2, 0);
                e.subtype = entity_subtype;
            }
            return i;
        }

        private int GetEntityTypeFromTile(int k)
        {
            // Only tile codes in the 128 to 192 range carry an enemy. The masked kind 0 to 10
            // selects the type, and other kinds give ENTITY_TYPE_NULL.
            if (!Cx.isWithinRange(k, 128, 192))
            {
                return ENTITY_TYPE_NULL;
            }
            // Only the low four bits choose the kind. For example, tile 166 masks to 6, giving
            // ENTITY_TYPE_FATTY. Kinds 11 to 15 fall through to ENTITY_TYPE_NULL.
            k = k & 15;
            if (k == 0)
            {
                return 16;
            }
            if (k == 1)
            {
                return 32;
            }
            if (k == 2)
            {
                return 64;
            }
            if (k == 3)
            {
                return 256;
            }
            if (k == 4)
            {
                return ENTITY_TYPE_BOMBERBEAST;
            }
            if (k == 5)
            {
                return ENTITY_TYPE_FIRE_ELEMENTAL;
            }
            if (k == 6)
            {
                return ENTITY_TYPE_FATTY;
            }
            if (k == 7)
            {
                return ENTITY_TYPE_DEMONETTE;
            }
            if (k == 8)
            {
                return ENTITY_TYPE_PHANTOM_ARMOUR;
            }
            if (k == 9)
            {
                return ENTITY_TYPE_GHOST;
            }
            if (k == 10)
            {
                return ENTITY_TYPE_STALACTITE;
            }

            return ENTITY_TYPE_NULL;
        }

        private int GetEnemyLevelFromTile(int k)
        {
            int enemy_level;
            if (GetEntityTypeFromTile(k) == ENTITY_TYPE_NULL)
            {
                return 1;
            }
            // Bits 4 to 6 hold the level minus one. For example, 166 >> 4 is 10, and 10 & 7 is 2,
            // giving level 3. Non-enemy tiles report level 1.
            enemy_level = ((k >> 4) & 7) + 1;
            return enemy_level;
        }

        private void GenerateIncomingEnemies()
        {
            int x, y;
            int tile;
            int enemy_type;
            float xp;
            float yp;
            // Only the visible rows and columns are scanned, with the last bound excluded.
            for (y = map.first_row_onscreen; y < map.last_row_onscreen; y++)
            {
                for (x = map.first_column_onscreen; x < map.last_column_onscreen; x++)
                {
                    tile = map.GetTileAtPositionFromLayer1Fast(x, y);
                    if (tile > 0)
                    {
                        xp = x * map.tile_size;
                        // The spawn point is the tile's left edge at its bottom, because y + 1
                        // rows down is the floor under the tile.
                        yp = (y + 1) * map.tile_size;
                        enemy_type = GetEntityTypeFromTile(tile);
                        if (enemy_type != ENTITY_TYPE_NULL)
                        {
                            GenerateSeedingBlock(xp, yp, enemy_type, GetEnemyLevelFromTile(tile));
                        }
                        // Every nonzero tile gets this mask call, whether or not it held an enemy.
                        map.SetMaskAtPosition(x, y, 1, false);
                    }
                }
            }
        }

        private void DebugPrintLevelExpForCurrentCastle()
        {
            int i, k, tile;
            int total_xp = 0;
            Entity e = new Entity();

            // Adds up GetEnemyExpPoints over every tile of layer 1, passing non-enemy tiles in as
            // type ENTITY_TYPE_NULL at level 1, and then adds one level-1 boss.
            for (k = 0; k < map.Height(); k++)
            {
                for (i = 0; i < map.Width(); i++)
                {
                    tile = map.GetTileAtPositionFromLayer1Fast(i, k);
                    if (tile > 0)
                    {
                        e.type = GetEntityTypeFromTile(tile);
                        e.level = GetEnemyLevelFromTile(tile);
                        total_xp += GetEnemyExpPoints(ref e);
                    }
                }
            }
            e.type = ENTITY_TYPE_BOSS;
            e.level = 1;
            total_xp += GetEnemyExpPoints(ref e);
        }

        private void UpdateBonus_UpdateEntityFloatingHearts(ref Entity e)
        {
            // The heart swings 16 pixels either side of start_x. At 4 degrees per frame one full
            // sway takes 90 frames, while it drifts vertically by vy.
            e.x = e.start_x + (16 * (float)Math.Sin(MathHelper.ToRadians((e.status_counter * 4) % 360)));
            e.y = e.y + e.vy;

            // The heart is removed once it is more than 128 pixels beyond the screen edge, or
            // exactly on that margin.
            if (!isOnscreen(e.x, e.y, 128))
            {
                e.type = ENTITY_TYPE_NULL;
            }
        }

        private void UpdateBonus(int id)
        {
            Entity e = entity[id];
            // Subtype 1 is the floating heart. Every other bonus falls and expires once
            // age_counter passes 180.
            if (e.subtype == 1)
            {
                UpdateBonus_UpdateEntityFloatingHearts(ref e);
            }
            else
            {
                UpdateEntityFalling(ref e);
                if (e.age_counter > 180)
                {
                    e.type = ENTITY_TYPE_NULL;
                }
            }
        }

        private void UpdateLantern(int entity_id)
        {
            Entity e = entity[entity_id];
            // The lantern only moves and expires while in DYING status.
            if (e.status != Entity.DYING)
            {
                return;
            }
            // On its first DYING frame the lantern drops an energy bonus 16 pixels above itself,
            // moving at half the lantern's horizontal speed. It then flies under GRAVITY and is
            // removed after 180 frames.
            if (e.status_counter == 1)
            {
                GenerateBonusEnergy(e.x, e.y - 8 * 2, e.vx * 0.5f, 0, 2);
            }
            e.x += e.vx;
            e.y += e.vy;
            e.vy += GRAVITY;
            if (e.status_counter > 180)
            {
                e.type = ENTITY_TYPE_NULL;
            }
        }

        private void UpdatePoints(int id)
        {
            Entity e = entity[id];
            Entity sh = entity[0];
            // Subtype 6 is the combo number from GenerateComboNum. It stays pinned 24 pixels left
            // of and 96 above the player, and rises by vy * status_counter. With vy -0.2 it climbs
            // 18 pixels before it is removed at frame 91.
            if (e.subtype == 6)
            {
                e.x = sh.x - (12 * 2);
                e.y = sh.y - (48 * 2) + (e.vy * e.status_counter);
                if (e.status_counter > 90)
                {
                    e.type = ENTITY_TYPE_NULL;
                }
                return;
            }

            e.x += e.vx;
            e.y += e.vy;
            // The experience popup from AddExpPointsToSarah is subtype 5, so it gets no gravity.
            // At vy -1 it rises 60 pixels over its 60 frames.
            if (e.subtype < 5)
            {// gravity on exp points and bonus exp
                e.vy += GRAVITY;
                if (e.vy > MAX_GRAVITY)
                {
                    e.vy = MAX_GRAVITY;
                }
            }
            if (e.status_counter > 60)
            {
                e.type = ENTITY_TYPE_NULL;
            }
        }

        private void UpdateAoeDamage(int entity_id)
        {
            Entity e = entity[entity_id];
            // Collision is switched on at age 1 and the entity is removed at age 2, so the area
            // damage lasts for a single frame of age.
            if (e.age_counter == 1)
            {
                e.enable_collision();
            }
            if (e.age_counter == 1 + 1)
            {
                e.type = ENTITY_TYPE_NULL;
            }
        }

        private void GenerateLiquidParticles(int entity_subtype, float x_base, float y_base, int liquid_type, int n)
        {
            for (int i = 0; i < n; i++)
            {
                int entity_id;
                float xp, yp;
                float ang_rad;
                float dx, dy;
                // The base direction is 225 degrees plus Cx.Rand(90). y grows downward here, so
                // the sine is negative and drops start out moving up. Liquid types 5 and 7 tilt
                // this by 0.5 radians either way.
                ang_rad = MathHelper.ToRadians(Cx.Rand(90) + 225);
                if (liquid_type == 5)
                {
                    ang_rad -= 0.5f;
                }
                if (liquid_type == 7)
                {
                    ang_rad += 0.5f;
                }
                dx = (float)Math.Cos(ang_rad);
                dy = (float)Math.Sin(ang_rad);
                // The speed scale is 1.0 plus a twentieth of Cx.Rand(10).
                float max_vel = (Cx.Rand(10) / 20.0f) + 1.0f;
                xp = x_base;
                if (liquid_type == 2)
                {
                    xp -= 6;
                }
                if (liquid_type == 7)
                {
                    xp += 1;
                }
                if (liquid_type == 3)
                {
                    xp += 6;
                }
                if (liquid_type == 5)
                {
                    xp -= 1;
                }

                // Liquid types below 4 start 6 pixels above the base and the others 1 pixel below.
                // Each drop starts 3 pixels along its direction.
                yp = y_base + (liquid_type < 4 ? -6 : 1);
                entity_id = GenerateEntityGeneric(ENTITY_TYPE_PARTICLE, entity_subtype, xp + dx * 3, yp + dy * 3, dx * max_vel, dy * max_vel, id_particle_water, 3, 0);
                if (entity_id >= 0)
                {
                    entity[entity_id].duration = 12 * 2 + Cx.Rand(12 * 2);
                }
            }
        }

        private void GenerateBloodParticles(float x_base, float y_base, float angle_deg, int n)
        {
            for (int i = 0; i < n; i++)
            {
                int entity_id;
                float ang_rad;
                float dx, dy;
                // angle_deg is negated because y points down, so a positive angle sprays upward,
                // spread by about 20 degrees either side.
                ang_rad = MathHelper.ToRadians(Cx.Rand(40) - 20 - angle_deg);
                dx = (float)Math.Cos(ang_rad);
                dy = (float)Math.Sin(ang_rad);
                // 1.5f * 2 gives a base speed of 3, plus up to about one extra from Cx.Rand(50) /
                // 50.
                float max_vel = (Cx.Rand(50) / 50.0f) + 1.5f * 2;
                entity_id = GenerateEntityGeneric(ENTITY_TYPE_PARTICLE, 8, x_base, y_base, dx * max_vel, dy * max_vel, id_particle_water, 6 * 2, 0);
                if (entity_id >= 0)
                {
                    entity[entity_id].duration = 50 * 2;
                }
            }
        }

        private void UpdateWater(int entity_id)
        {
            Entity e = static_entity[entity_id];
            int water_type = e.subtype;
            // Subtypes 0, 4 and 6 never emit drops. The others emit one particle per call, and
            // only when the cheap box test and then the matrix test with a 64-pixel margin both
            // pass.
            switch(water_type)
            {
                case 0:
                case 4:
                case 6:
                    return;
            }
            if (!isRoughlyOnscreen(ref e))
            {
                return;
            }
            if (!isOnscreen(e.x, e.y, 64))
            {
                return;
            }
            GenerateLiquidParticles(4, e.x, e.y, water_type, 1);
        }

        private void UpdateSaveStatue(int entity_id)
        {
            Entity e, sh;
            int ts = map.tile_size;

            e = entity[entity_id];
            sh = entity[0];
            // Touching the statue only sets SPECIAL_1. The heal, trophies and save happen 20
            // frames into that status.
            if (e.status == Entity.SPECIAL_1)
            {
                if (e.status_counter == 20)
                {
                    // The trophy checks read hp before the heal below. The first-statue flag is
                    // set only after them, so the first statue can never award trophy 3.
                    if (sh.hp == sh.max_hp && isFirstSaveStatueAlreadyPassed)
                    {
                        SetTrophyWin(3);
                    }
                    if (sh.hp == 1)
                    {
                        SetTrophyWin(5);
                    }
                    if (isFirstSaveStatueAlreadyPassed)
                    {// 2nd statue onward
                        sound.PlaySoundFX(33, false);
                    }
                    isFirstSaveStatueAlreadyPassed = true;
                    sh.hp = sh.max_hp;
                    // In new-game round 4 the statue also refills princess_curse_counter.
                    if (actual_newgame == 4)
                    {
                        princess_curse_counter = MAX_PRINCESS_CURSE_COUNTER;
                    }
                    // The SPECIAL_2 status makes later frames return early, so the heal and save run
                    // once per statue.
                    e.set_status(Entity.SPECIAL_2);
                    SetSavedIntAtPos(exp_level, SAVE_OFFSET_EXP_LEVEL); // permanent save
                    SetSavedIntAtPos(exp_points, SAVE_OFFSET_EXP_POINTS); // permanent save
                    // instant save
                    SetSavedIntAtPos(1, SAVE_OFFSET_INSTANT_SAVE_STATUS);
                    SetSavedIntAtPos((int)e.x, SAVE_OFFSET_INSTANT_SAVE_POS_X);
                    // The saved y is two tiles lower than the statue's y.
                    SetSavedIntAtPos((int)e.y + ts * 2, SAVE_OFFSET_INSTANT_SAVE_POS_Y);
                    SetSavedIntAtPos(elapsed_time_counter, SAVE_OFFSET_INSTANT_SAVE_ELAPSED_TIME);
                    SetSavedIntAtPos(killed_enemies_counter, SAVE_OFFSET_INSTANT_SAVE_KILLED_ENEMIES);
                    SetSavedIntAtPos(partial_exp_gained, SAVE_OFFSET_INSTANT_SAVE_PARTIAL_EXP_POINTS);
                    SetSavedIntAtPos(actual_newgame, SAVE_OFFSET_INSTANT_SAVE_NEWGAME_N);
                    map.GetTileDrawnStatus(saved_data_bytes, SAVE_OFFSET_INSTANT_SAVE_MAP_TILES_DISCOVERED);
                    // The values written above take effect in storage only after
                    // RMS_UpdateSavedData runs.
                    RMS_UpdateSavedData();
                }
            }
            else
            {
                if (e.status == Entity.SPECIAL_2)
                {
                    return;
                }
                if (Entity.areColliding(ref e, ref sh))
                {
                    e.set_status(Entity.SPECIAL_1);
                }
            }
        }

        private bool isWeaponOfSarah(ref Entity weapon)
        {
            if (weapon.type == ENTITY_TYPE_NULL)
            {
                return false;
            }

            // Type 2 is counted as a weapon whatever its status.
            if (weapon.type == 2)
            {
                return true;
            }
            // A THROWN status counts as a weapon only while it is moving.
            if (weapon.status == Entity.THROWN && (weapon.vx != 0 || weapon.vy != 0))
            {
                return true;
            }
            return false;
        }

        private bool canEntityParry(ref Entity e, ref Entity weapon)
        {
            // The XOR is true when the armour faces the side the weapon is on, so it parries hits
            // from the front. A weapon at exactly e.x counts as being on the left.
            return (e.type == ENTITY_TYPE_PHANTOM_ARMOUR && ((e.isLeftFacing) ^ (weapon.x > e.x)));
        }

        private bool isKillableEnemy(ref Entity e)
        {
            if (actual_castle == 3 && e.type == ENTITY_TYPE_BOSS && e.subtype < 2)
            { // Lilithmother cutscene invincible
                return false;
            }
            // The entity's type must hit the fixed type mask. Triggers count only when not hidden,
            // and objects only with subtype 0, which is the lantern test in isLantern. Its status
            // must also miss a fixed status mask, and it must not be a teleporting zombie.
            return (e.type & (650096 | (isHiddenTrigger(e.subtype) ? 0 : ENTITY_TYPE_TRIGGER) | (e.subtype != 0 ? 0 : ENTITY_TYPE_OBJECT))) != ENTITY_TYPE_NULL && (e.status & 45056) == 0 && !isZombieTeleporting(ref e);
        }

        private void GenerateComboNum()
        {
            int i;
            while ((i = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_POINTS, 6)) >= 0)
            { // prevents multiple generation in the same frame
                entity[i].type = ENTITY_TYPE_NULL;
            }
            // The popup shows combo_counter as its value and starts rising at -0.2 per frame.
            GenerateEntityGeneric(ENTITY_TYPE_POINTS, 6, 0, 0, 0, -0.2f, 12 * 3, 0, combo_counter);
        }

        private void AddExpPointsToSarah(ref Entity e)
        {
            int enemy_xp;
            Entity sh = entity[0];

            // The castle-3 boss with subtype 2 or above gives no experience and does not touch the
            // kill or combo counters.
            if (actual_castle == 3 && e.type == ENTITY_TYPE_BOSS && e.subtype >= 2)
            { // Lilithmother stands invincible behind the ghost of Sarah
                return;
            }
            enemy_xp = GetEnemyExpPoints(ref e);
            // A popup is shown only for a positive amount, but the amount is added to both
            // experience totals in every case.
            if (enemy_xp > 0)
            {
                GenerateEntityGeneric(ENTITY_TYPE_POINTS, 5, e.x, e.y - 16 * 2, 0, -1, 12 * 3, 0, enemy_xp);
            }
            exp_points += enemy_xp;
            partial_exp_gained += enemy_xp;

            // Triggers add neither kills nor combo. Objects add to the combo but not to the kill
            // count.
            if (e.type != ENTITY_TYPE_TRIGGER)
            {
                if (e.type != ENTITY_TYPE_OBJECT)
                {
                    killed_enemies_counter++;
                }
                if (actual_newgame == 7 && killed_enemies_counter == 500)
                {
                    SetTrophyWin(10);
                }
                combo_counter++;
                if (combo_counter > 1)
                {
                    GenerateComboNum();
                    // The sound offset grows with the combo and is capped at 4. A combo of 2 plays
                    // id_combo_sound, and 6 or more plays id_combo_sound + 4.
                    sound.PlaySoundFX(id_combo_sound + Math.Min(4, combo_counter - 2), false);
                }
                if (combo_counter > combo_counter_hiscore)
                {
                    combo_counter_hiscore = combo_counter;
                }
                combo_delay = 0;
                if (combo_counter >= 8)
                {
                    SetTrophyWin(7);
                }
            }
            // One kill can give several levels. For example, 250 points against a 100-point
            // threshold levels up once and leaves 150, then loops again with the next threshold.
            // Points exactly equal to the threshold do not level up.
            while (exp_points > exp_points_to_next_level)
            {
                exp_points -= exp_points_to_next_level;
                exp_level++;
                if (exp_level == 69)
                {
                    SetTrophyWin(8);
                }
                exp_points_to_next_level = GetExp2NextLevel(exp_level);
                // Leveling raises max_hp but leaves the current hp unchanged.
                sh.max_hp = GetSarahMaxHp(exp_level);
                if (game_phase != 3)
                {
                    SetGamePhase(2);
                }
            }
        }

        private bool isGhostOfSarah(ref Entity e)
        {
            return (e.type == ENTITY_TYPE_GHOST && e.level == 5);
        }

        private bool isLantern(ref Entity e)
        {
            return e.type == ENTITY_TYPE_OBJECT && e.subtype == 0;
        }
    }
}
