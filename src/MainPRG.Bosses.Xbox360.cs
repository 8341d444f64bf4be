/*
 * Per-tick update routines for several bosses. Each UpdateBoss_N reads the boss from the entity
 * array, with entity[0] as the player. It runs a state machine keyed on status bits and
 * status_counter, and advances a Spine animation state (bossAnimState, or bossAnimState2 for
 * bossSkeleton2) by a fixed 1/60 s step. When a move finishes, the method sets a local
 * anim_end_flag, which puts the boss back to status 0x10 at its end. The smaller helpers spawn
 * effect particles or set collision boxes for these update methods, and every update method here
 * returns false.
 */
using System;
using Microsoft.Xna.Framework;

namespace AmazingPrincessSarah
{
    public partial class MainPRG : Game
    {
        /// <summary>
        /// Status 0x10 waits for the animation to end and then picks a move. If extra2 has reached
        /// 3 the boss jumps; otherwise it increments extra2 and walks or spits at random. A jump
        /// passes through SPECIAL_1, SPECIAL_2 and SPECIAL_3 in that order. A finished move sets
        /// anim_end_flag, which resets x to start_x and returns the boss to 0x10 with a looping
        /// idle animation.
        /// </summary>
        private bool UpdateBoss_1(int boss_id)
        {
            int tile_size = map.tile_size, i;
            Entity boss = entity[boss_id], entP = entity[0];
            // delta_time is a constant 1/60 s, not a measured value, so animation speed depends on
            // how often this method is called.
            float angle, delta_time = 0.016666668f;
            bool anim_end_flag = false;

            // vy is applied before any state runs, so a velocity set in a branch below first moves
            // the boss on the next call.
            boss.y += boss.vy;

            if ((boss.status & Entity.SPECIAL_1) != 0)
            {
                bossAnimState.Update(delta_time);
                if (isBossAnimEndReached(ref bossAnimState))
                {
                    // At the end of the jump animation the boss gets vy -60 and is moved up one
                    // pixel before SPECIAL_2 starts testing isEntityFalling.
                    boss.vy = -60;
                    boss.y -= 1;
                    boss.set_status(Entity.SPECIAL_2);
                }
            }

            if ((boss.status & Entity.SPECIAL_2) != 0)
            {
                if (!isEntityFalling(ref boss))
                {
                    // On landing, floor section number extra is destroyed and extra is then
                    // counted up. Clearing extra2 means three more moves from 0x10 come before the
                    // next jump.
                    ActivateScreenShake(30);
                    UpdateBoss_1_DestroyFloor(boss.extra, false);
                    sound.PlaySoundFX(id_boss_step_heavy_sound, false);
                    boss.extra++;
                    boss.extra2 = 0;
                    boss.set_status(Entity.SPECIAL_3);
                }
                else
                {
                    boss.vy += GRAVITY;
                    if (boss.vy > -45) boss.vy = 45;
                }
            }

            if ((boss.status & Entity.SPECIAL_3) != 0)
            {
                if (!isEntityFalling(ref boss))
                {
                    // On the first grounded tick vy is still non-zero. The loop moves the boss up
                    // until isEntityFalling reports true, then steps back down one pixel, and vy
                    // is zeroed so this runs once per landing.
                    if (boss.vy != 0)
                    {
                        boss.vy = 0;
                        while (!isEntityFalling(ref boss)) boss.y--;
                        boss.y++;
                    }
                    // A negative step plays the jump animation backwards. The step sound fires
                    // while the rewound time lies between 17 and 18 double-ticks, about 0.567 s to
                    // 0.600 s.
                    bossAnimState.Update(-delta_time);
                    if (Cx.isWithinRange(bossAnimState.Time, 17 * delta_time * 2, 18 * delta_time * 2))
                        sound.PlaySoundFX(id_boss_step_light_sound, false);
                    if (isBossAnimBeginReached(ref bossAnimState))
                        anim_end_flag = true;
                }
                else boss.vy += GRAVITY;
            }

            if ((boss.status & 0x10) != 0)
            {
                bossAnimState.Update(delta_time);
                // The move choice is skipped while game_phase is 3, so the boss keeps looping its
                // idle animation.
                if (isBossAnimEndReached(ref bossAnimState) && game_phase != 3)
                {
                    if (boss.extra2 == 3)
                    {
                        boss.set_status(Entity.SPECIAL_1);
                        bossAnimState.SetAnimation("jump", false);
                    }
                    else
                    {
                        boss.extra2++;
                        // extra2 counts moves since the last landing. For example, from 0 it goes
                        // 1, 2, 3 over three walks or spits, and the fourth end of idle takes the
                        // jump branch.
                        if (Cx.Rand(2) == 0)
                        {
                            boss.set_status(0x40);
                            bossAnimState.SetAnimation("walk", false);
                            boss.vx = -1;
                        }
                        else
                        {
                            boss.set_status(0x100);
                            bossAnimState.SetAnimation("spit", false);
                        }
                    }
                }
            }

            if ((boss.status & 0x100) != 0)
            {
                bossAnimState.Update(delta_time);
                // The spit logic below only runs while status_counter is under 320. Past that,
                // only the end-of-animation check is left to end the move.
                if (boss.status_counter < 320)
                {
                    const int fr_count = 75;
                    int fr_counter = UpdateBoss_1_GetSpitAnimCounter(boss_id);
                    // At spit counter 8, and only if an entity of type 0x80 exists, all of type
                    // 0x80 are removed and a row of 24 arrows with two holes is generated.
                    if (fr_counter == 8 && GetUniqueEntityId(0x80) >= 0)
                    {
                        RemoveEntitiesOfType(0x80);
                        // gap2 is rerolled until it differs from gap1 by at least 7. Hole one
                        // covers bits gap1+1 to gap1+3 and hole two covers bits gap2 to gap2+3, so
                        // the holes never overlap and at least three arrows stand between them.
                        int gap1 = Cx.Rand(16) + 2, gap2;
                        do
                        {
                            gap2 = Cx.Rand(16) + 2;
                        } while (System.Math.Abs(gap1 - gap2) < 7);
                        // Example: with gap1 5 and gap2 14, the 24-bit mask loses bits 6 to 8 and
                        // 14 to 17. Arrows 6 to 8 and 14 to 17 are then not generated.
                        uint holes = 0x00FFFFFFu & ~((uint)0x0E << gap1 | (uint)0x0F << gap2);
                        // holes is shifted right each iteration, so bit 0 always belongs to arrow
                        // i. Each arrow is placed 13 pixels further left, starting 6 tiles left of
                        // the boss and 20 tiles above it.
                        for (i = 0; i < 24; i++, holes >>= 1)
                        {
                            float arrow_x = boss.x - i * 13 - 6 * tile_size;
                            if ((holes & 0x00000001) != 0) GenerateArrow(arrow_x, boss.y - tile_size * 20, 0, -6, 1);
                        }
                    }
                    if (fr_counter == fr_count)
                    {
                        for (i = 0; i < 10; i++)
                        {
                            // The ten arrows use angles 70, 74, ... 106 (i / 10.0f * 40 steps by
                            // 4). They pass Cx.CosDeg and the negated Cx.SinDeg of each angle,
                            // scaled by 10, as velocity. They start 8 tiles right of and 12 tiles
                            // above the boss.
                            angle = 70 + i / 10.0f * 40;
                            GenerateArrow(boss.x + tile_size * 8, boss.y - tile_size * 12, Cx.CosDeg(angle) * 10, -Cx.SinDeg(angle) * 10, 1);
                        }
                        sound.PlaySoundFX(id_arrow_thrown_sound, false);
                    }
                    // After the first 20 ticks, a spit counter of 0 moves the animation back by 80
                    // * delta_time, about 1.33 s. This happens only while status_counter is under
                    // 320, which limits how long the spit runs.
                    if (boss.status_counter > 20 && fr_counter == 0)
                        bossAnimState.Update(-80 * delta_time);
                }
                if (isBossAnimEndReached(ref bossAnimState)) anim_end_flag = true;
            }

            // Here vx gives the playback direction, not movement. With vx -1 (set when the walk
            // starts) the animation plays forward. At its end vx flips to +1 and the animation
            // plays backwards to its start, which ends the move.
            if ((boss.status & 0x40) != 0)
            {
                bossAnimState.Update(-boss.vx * delta_time);
                // x follows the waist bone of the skeleton, scaled by the root bone ScaleX and
                // offset from start_x. This is why the return to 0x10 resets x to start_x.
                boss.x = boss.start_x + bossSkeleton.FindBone("waist").X * bossSkeleton.RootBone.ScaleX;
                if (Cx.isWithinRange(bossAnimState.Time, 15 * delta_time * 2, 16 * delta_time * 2))
                    sound.PlaySoundFX(id_boss_step_light_sound, false);
                if (boss.vx < 0 && isBossAnimEndReached(ref bossAnimState))
                {
                    boss.vx *= -1;
                    sound.PlaySoundFX(id_boss_step_light_sound, false);
                }
                if (boss.vx > 0 && isBossAnimBeginReached(ref bossAnimState))
                {
                    anim_end_flag = true;
                    sound.PlaySoundFX(id_boss_step_light_sound, false);
                }
            }

            if ((boss.status & Entity.DYING) != 0)
            {
                // status_counter 1 is the first dying tick in these methods, so setup such as the
                // die animation and stopping music runs once.
                if (boss.status_counter == 1)
                {
                    bossAnimState.SetAnimation("die", false);
                    boss.vy = 0;
                    sound.StopMusic();
                }
                boss.vy += GRAVITY;
                bossAnimState.Update(delta_time);
                if (boss.status_counter == 120)
                {
                    // Floor sections not yet destroyed by landings are destroyed here. extra keeps
                    // counting up until it reaches 5. For example, after two landings extra is 2,
                    // so sections 2, 3 and 4 go.
                    while (boss.extra < 5)
                    {
                        UpdateBoss_1_DestroyFloor(boss.extra, true);
                        boss.extra++;
                    }
                    ActivateTrigger_DestroyWall(208, 155, 3, 4, true);
                }
                // Setting type to 0 at tick 180 ends this boss; the other boss methods clear type
                // the same way when they finish.
                if (boss.status_counter == 180) boss.type = 0;
            }

            if (anim_end_flag)
            {
                boss.x = boss.start_x;
                boss.set_status(0x10);
                bossAnimState.SetAnimation("idle", true);
            }

            // In demo mode, once hp drops below 70% of max_hp (for example under 70 of 100), a
            // negative demo_quit_counter is set to 0. This happens only once, because the counter
            // is then no longer negative.
            if (isDemoMode && boss.hp < boss.max_hp * 0.7f && demo_quit_counter < 0)
                demo_quit_counter = 0;

            return false;
        }

        /// <summary>
        /// Spawns n earth particles around (x, y), jittered by Cx.Rand(6) - 3 horizontally and
        /// Cx.Rand(32) - 16 vertically, all with base_angle. Only one sound plays per call,
        /// whatever n is.
        /// </summary>
        private void UpdateBoss_2_GeneratePincerWallFragments_SingleWall(float x, float y, int n, int base_angle)
        {
            for (int i = 0; i < n; i++)
                GenerateEarthParticles(x + Cx.Rand(6) - 3, y + Cx.Rand(32) - 16, base_angle, 1, 1, false);
            sound.PlaySoundFX(id_boss_step_light_sound, false);
        }

        private void UpdateBoss_2_GeneratePincerWallFragments(ref Entity e)
        {
            Spine.Bone left_wall = bossSkeleton.FindBone("top_arm_left_wall_point");
            Spine.Bone right_wall = bossSkeleton.FindBone("top_arm_right_wall_point");
            // status_counter is halved, so each matched value holds for two consecutive counters.
            // For example, 70 and 71 both give 35 and both emit the large left burst. The left
            // wall gets large bursts at 35 and 80 and small ones at 1 and 66. The right wall gets
            // a large burst at 65 and a small one at 36.
            int anim_sampler_counter = e.status_counter / 2;
            if (anim_sampler_counter == 35 || anim_sampler_counter == 80)
                UpdateBoss_2_GeneratePincerWallFragments_SingleWall(left_wall.WorldX, left_wall.WorldY, 50, 315);
            if (anim_sampler_counter == 65)
                UpdateBoss_2_GeneratePincerWallFragments_SingleWall(right_wall.WorldX, right_wall.WorldY, 50, 135);
            if (anim_sampler_counter == 1 || anim_sampler_counter == 66)
                UpdateBoss_2_GeneratePincerWallFragments_SingleWall(left_wall.WorldX, left_wall.WorldY, 10, 315);
            if (anim_sampler_counter == 36)
                UpdateBoss_2_GeneratePincerWallFragments_SingleWall(right_wall.WorldX, right_wall.WorldY, 10, 135);
        }

        /// <summary>
        /// Status 0x10 finishes when its animation ends, unless game_phase is 3. Status 0x40 moves
        /// y with the head bone and emits wall fragments. After each finished move, anim_end_flag
        /// decides whether to idle again or walk, using extra and the vertical distance to the
        /// player.
        /// </summary>
        private bool UpdateBoss_2(int boss_id)
        {
            int tile_size = map.tile_size;
            Entity boss = entity[boss_id], entP = entity[0];
            float delta_time = 0.016666668f;
            bool anim_end_flag = false;

            // The animation is advanced once per tick for every state, including dying.
            bossAnimState.Update(delta_time);

            if ((boss.status & 0x10) != 0 && isBossAnimEndReached(ref bossAnimState) && game_phase != 3)
                anim_end_flag = true;

            if ((boss.status & 0x40) != 0)
            {
                // y follows the head bone, offset by 20 and scaled by the root bone ScaleY. For
                // example, head Y 50 at scale 1 gives start_y - 30.
                boss.y = boss.start_y - (bossSkeleton.FindBone("head").Y - 20) * bossSkeleton.RootBone.ScaleY;
                UpdateBoss_2_GeneratePincerWallFragments(ref boss);
                if (isBossAnimEndReached(ref bossAnimState)) anim_end_flag = true;
            }

            if ((boss.status & Entity.DYING) != 0)
            {
                if (boss.status_counter == 1)
                {
                    // The dying steps are tied to exact counters. Tick 1 starts cutscene 2, tick 2
                    // starts the die animation and takes start_y from y, and from tick 36 vy
                    // (first 16, then plus GRAVITY) is added to start_y rather than y.
                    SetCutScene(2);
                    sound.StopMusic();
                }
                if (boss.status_counter == 2)
                {
                    bossAnimState.SetAnimation("die", false);
                    boss.start_y = boss.y;
                }
                if (boss.status_counter == 36) boss.vy = 16;
                if (boss.status_counter > 36)
                {
                    boss.vy += GRAVITY;
                    boss.start_y += boss.vy;
                }
                // The boss is removed at tick 400, or on any dying tick where game_phase is not 3.
                if (boss.status_counter == 400 || game_phase != 3) boss.type = 0;
            }

            if (anim_end_flag)
            {
                // start_y is refreshed from y so the next walk measures its head offset from where
                // the boss now stands.
                boss.start_y = boss.y;
                // The boss idles again while extra is at most 5 and it is no more than 16 tiles
                // below the player (256 pixels with 16-pixel tiles). Otherwise it walks only if y
                // is beyond 20 tiles, which also resets extra. In the last case extra keeps
                // growing and it idles.
                if (boss.extra <= 5 && boss.y - entP.y <= 16 * tile_size)
                {
                    boss.extra++;
                    boss.set_status(0x10);
                    bossAnimState.SetAnimation("idle", true);
                }
                else if (boss.y > 20 * tile_size)
                {
                    boss.extra = 0;
                    boss.set_status(0x40);
                    bossAnimState.SetAnimation("walk", false);
                }
                else
                {
                    boss.extra++;
                    boss.set_status(0x10);
                    bossAnimState.SetAnimation("idle", true);
                }
            }

            return false;
        }

        /// <summary>
        /// Subtypes 0 and 1 get mirrored boxes: -20 to 4 tiles and -4 to 20 tiles across, both from
        /// -16 tiles. Any other subtype gets a one-tile box around its origin.
        /// </summary>
        private void UpdateBoss_3_ResetCollisionBox(ref Entity boss)
        {
            int tile_size = map.tile_size;
            if (boss.subtype == 0) boss.set_cbox(-20 * tile_size, -16 * tile_size, 4 * tile_size);
            else if (boss.subtype == 1) boss.set_cbox(-4 * tile_size, -16 * tile_size, 20 * tile_size);
            else boss.set_cbox(-1 * tile_size, -1 * tile_size, tile_size, tile_size);
        }

        private void UpdateBoss_3_GenerateZombieOnStomp(ref Entity boss)
        {
            // If GenerateZombie returns a negative id, no zombie is made and nothing else happens.
            // Otherwise status_counter is written after set_status, so the zombie starts SPECIAL_1
            // with counter 65.
            int id = GenerateZombie(boss.x, boss.y, 2);
            if (id < 0) return;
            Entity new_zombie = entity[id];
            new_zombie.set_status(Entity.SPECIAL_1);
            new_zombie.status_counter = 65;
        }

        /// <summary>
        /// Two main bodies (subtypes 0 and 1, drawn with bossSkeleton and bossSkeleton2) share the
        /// fight with two part entities (subtypes 2 and 3). A main body hp is the sum of the parts'
        /// hp. From status 0x10 each body picks kick, stomp, punch or another idle. The choice is
        /// weighted against kicking while the other body is already kicking.
        /// </summary>
        private bool UpdateBoss_3(int boss_id)
        {
            int i;
            int tile_size = map.tile_size, ent_id, ent_id2, second_boss_id, alt_boss_id;
            Entity boss = entity[boss_id], entP = entity[0], alt_entity;
            float random, delta_time = 0.016666668f;
            bool anim_end_flag = false;

            if (boss.subtype >= 2)
            {
                // A part entity with subtype 2 belongs to main subtype 0, and subtype 3 to main
                // subtype 1. If its main body is gone, the part removes itself.
                second_boss_id = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, boss.subtype - 2);
                if (second_boss_id < 0)
                {
                    boss.type = 0;
                }
                else if (boss.hp <= 0)
                {
                    (boss.subtype == 2 ? bossSkeleton : bossSkeleton2).SetAttachment("eb3_calf_back", "eb3_calf_back_broken");
                    // The sound plays only when hp is below 0, and hp is then clamped to 0. Later
                    // ticks see exactly 0, so the broken attachment is set again but the sound is
                    // not repeated.
                    if (boss.hp < 0) sound.PlaySoundFX(34, false);
                    boss.hp = 0;
                }
                return false;
            }

            Spine.AnimationState animState;
            Spine.Skeleton skeleton = boss.subtype == 0 ? bossSkeleton : bossSkeleton2;
            animState = boss.subtype == 0 ? bossAnimState : bossAnimState2;

            animState.Update(delta_time);

            // The other main body is the one whose subtype is 1 minus this one's.
            alt_boss_id = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 1 - boss.subtype);
            alt_entity = alt_boss_id < 0 ? null : entity[alt_boss_id];

            if (boss.hp > 0)
            {
                ent_id = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 2);
                ent_id2 = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 3);
                // Part hp below 0 counts as 0. For example, part hp 30 and -5 give a main hp of
                // 30. When both reach 0, the main body starts dying and awards experience, both
                // once, because the hp > 0 guard then fails.
                boss.hp = System.Math.Max(0, entity[ent_id].hp) + System.Math.Max(0, entity[ent_id2].hp);
                if (boss.hp <= 0)
                {
                    animState.SetAnimation("die", false);
                    boss.set_status(Entity.DYING);
                    AddExpPointsToSarah(ref boss);
                }
            }

            if ((boss.status & 0x10) != 0 && isBossAnimEndReached(ref animState) && game_phase != 3)
            {
                // While the other body is exactly in SPECIAL_1, the roll is forced to 0 unless
                // Cx.Rand(3) returns 0.
                if (alt_entity.status == Entity.SPECIAL_1 && Cx.Rand(3) != 0)
                {
                    random = 0;
                }
                else random = Cx.Rand(7);
                // A roll of 0 kicks only if the other body is not kicking or is past counter 90.
                // Otherwise it falls to the next test and stomps. Rolls of 1 stomp, 2 to 4 punch,
                // and higher rolls end the move straight back into idle.
                if (random == 0 && (alt_entity.status != Entity.SPECIAL_1 || alt_entity.status_counter > 90))
                {
                    boss.set_status(Entity.SPECIAL_1);
                    animState.SetAnimation("kick", true);
                }
                else if (random < 2)
                {
                    boss.set_status(Entity.SPECIAL_2);
                    animState.SetAnimation("stomp", true);
                }
                else if (random < 5)
                {
                    boss.set_status(Entity.SPECIAL_3);
                    animState.SetAnimation("punch", true);
                }
                else anim_end_flag = true;
            }

            if ((boss.status & Entity.SPECIAL_1) != 0)
            {
                // At counter 90 the kick widens the box toward the other body: the inner edge goes
                // from 4 to 13 tiles. Counter 104 shakes the screen and counter 110 restores the
                // normal box.
                if (boss.status_counter == 90)
                {
                    if (boss.subtype == 0) boss.set_cbox(-20 * tile_size, -16 * tile_size, 13 * tile_size);
                    else if (boss.subtype == 1) boss.set_cbox(-13 * tile_size, -16 * tile_size, 20 * tile_size);
                }
                if (boss.status_counter == 104)
                {
                    ActivateScreenShake(20);
                    sound.PlaySoundFX(id_boss_step_light_sound, false);
                }
                if (boss.status_counter == 110) UpdateBoss_3_ResetCollisionBox(ref boss);
                if (isBossAnimEndReached(ref animState)) anim_end_flag = true;
            }

            if ((boss.status & Entity.SPECIAL_2) != 0)
            {
                if (boss.status_counter == 60)
                {
                    ActivateScreenShake(20);
                    sound.PlaySoundFX(id_boss_step_heavy_sound, false);
                    UpdateBoss_3_GenerateZombieOnStomp(ref boss);
                }
                if (isBossAnimEndReached(ref animState)) anim_end_flag = true;
            }

            if ((boss.status & Entity.SPECIAL_3) != 0)
            {
                if (boss.status_counter == 70)
                {
                    ActivateScreenShake(20);
                    sound.PlaySoundFX(id_boss_step_heavy_sound, false);
                    // The first punch drops stalactites of subtype 1 over columns 169..177, each
                    // with a one-in-three chance. Later punches release the ones still hanging by
                    // setting them to JUMPING.
                    if (GetUniqueEntityIdWithSubtype(ENTITY_TYPE_STALACTITE, 1) < 0)
                    {
                        for (i = 169; i <= 177; i++) if (Cx.Rand(3) == 0)
                        {
                            // Column i is centred half a tile left of i * tile_size. For example,
                            // i 169 with 16-pixel tiles gives x 2696, at a height of 11 tiles.
                            int e_id = GenerateStalactite((i - 0.5f) * tile_size, 11 * tile_size);
                            if (e_id >= 0) entity[e_id].subtype = 1;
                        }
                    }
                    else for (i = 0; i < MAX_ENTITIES; i++)
                    {
                        Entity s = entity[i];
                        // Only stalactites of subtype 1 whose status is exactly 0x10 are released.
                        if (s.type == ENTITY_TYPE_STALACTITE && s.subtype == 1 && s.status == 0x10)
                            s.set_status(Entity.JUMPING);
                    }
                }
                if (isBossAnimEndReached(ref animState)) anim_end_flag = true;
            }

            if ((boss.status & Entity.DYING) != 0)
            {
                if (boss.status_counter == 1)
                {
                    flash_request = 1;
                    // On the first dying tick, every entity whose type has the stalactite bit or
                    // bit 0x20 is cleared.
                    for (i = 0; i < MAX_ENTITIES; i++)
                        if ((entity[i].type & (ENTITY_TYPE_STALACTITE | 0x00000020)) != 0)
                            entity[i].type = 0;
                    sound.StopMusic();
                }
                // The colour fades from 1 to 0 over ticks 90 to 120. For example, tick 105 gives
                // (120 - 105) / 30 = 0.5. Alpha then fades over ticks 180 to 210, and the body is
                // removed at 210. Only subtype 0 triggers the wall.
                random = Cx.Clamp((120 - boss.status_counter) / 30.0f, 0, 1);
                skeleton.R = random;
                skeleton.G = random;
                skeleton.B = random;
                random = Cx.Clamp((210 - boss.status_counter) / 30.0f, 0, 1);
                skeleton.A = random;
                if (boss.status_counter == 210)
                {
                    boss.type = 0;
                    if (boss.subtype == 0) ActivateTrigger_DestroyWall(193, 20, 1, 4, true);
                }
            }

            if (anim_end_flag)
            {
                boss.set_status(0x10);
                UpdateBoss_3_ResetCollisionBox(ref boss);
                animState.SetAnimation("idle", true);
            }

            return false;
        }

        /// <summary>
        /// Status 0x40 follows the player and, at counter 120, picks one of three attacks or
        /// another follow. Status 0x01000000 sends two flame pillars and 0x02000000 is a dash.
        /// Status 0x04000000 sweeps damage along a row and is only allowed below 80% hp. Each
        /// attack returns to 0x40 at a fixed counter.
        /// </summary>
        private bool UpdateBoss_4(int boss_id)
        {
            int i, j;
            Entity boss = entity[boss_id], entP = entity[0];
            float bend;
            float tile_size = map.tile_size;
            float old_x, x, y, w, r;

            bool anim_end_flag = false;

            if ((boss.status & 0x40) != 0)
            {
                boss.isLeftFacing = entP.x < boss.x;
                bend = 1.2f;
                old_x = boss.x;

                // The boss only moves horizontally while it is more than 4 tiles from the player.
                // The target is the player x offset by 4 tiles in the direction the boss faces. vx
                // stores the change in x made this tick.
                if (System.Math.Abs(entP.x - boss.x) > tile_size * 4) boss.x = blend(boss.x, entP.x + tile_size * (boss.isLeftFacing ? -4 : 4), bend);
                boss.vx = boss.x - old_x;
                boss.y = blend(boss.y, entP.y - tile_size * 3, bend);

                if (boss.status_counter == 1)
                {
                    // The loop starts at the current count of type 0x4000 entities, so a demonette
                    // is spawned only when there are none. It appears 640 pixels right or left of
                    // the player, depending on the parity of app_counter.
                    i = GetEntityCount(0x00004000);
                    for (; i < 1; i++)
                    {
                        GenerateDemonette(entP.x + 640 * ((i + app_counter) % 2 == 0 ? 1 : -1), entP.y - tile_size * 4, 2 + i);
                    }
                }

                if (boss.status_counter == 120)
                {
                    // Rolls 0 and 1 pick 0x01000000, 2 and 3 pick 0x02000000, and 4 picks
                    // 0x04000000 only if hp is under 80% of max_hp. For example, with max_hp 100
                    // and hp 85, a roll of 4 falls through to another 0x40 cycle.
                    j = Cx.Rand(6);
                    if (j < 2) boss.set_status(0x01000000);
                    else if (j < 4) boss.set_status(0x02000000);
                    else if (j == 4 && boss.hp < boss.max_hp * 0.8f) boss.set_status(0x04000000);
                    else boss.set_status(0x40);
                }
            }

            if ((boss.status & 0x01000000) != 0)
            {
                j = boss.status_counter;

                if (j < 10) boss.y = blend(boss.y, tile_size * 10, 2);

                // j is shifted by 70, and then by 60 for the second
                // pillar. This staggers the two flame pillars, one at each side.
                j -= 70;
                y = tile_size * 32;
                x = tile_size * 8;
                // Pillar 0 is 8 tiles right of the boss and uses j = counter - 70. Pillar 1 is 8
                // tiles left and uses counter - 130. Each pillar gets 60 ticks of particles, then
                // a flame 90 ticks after its start, at counters 160 and 220. Flames aim back
                // toward the boss.
                for (i = 0; i < 2; i++)
                {
                    if (j == 0) ActivateScreenShake(10);
                    if (j >= 0 && j < 60)
                    {
                        GenerateEarthParticles(boss.x + x + Cx.Rand(8) - 3, y, 225, 4, 2, true);
                        // The sound id is offset by the pillar index, so the two pillars use
                        // adjacent sound ids.
                        if (j % 5 == 0) sound.PlaySoundFX(id_sarah_jump_sound + i);
                    }
                    if (j == 90)
                    {
                        GenerateFlame(boss.x + x, y, x > 0 ? -2 : 2, 0, 4);
                        sound.PlaySoundFX(id_flames_sound);
                    }
                    j -= 60;
                    x *= -1;
                }
                if (boss.status_counter == 280) boss.set_status(0x40);
            }

            if ((boss.status & 0x02000000) != 0)
            {
                // For 30 ticks the boss moves half a tile per tick away from the side it faces. It
                // then moves toward 2 tiles below the player. isLeftFacing is not updated in this
                // state, so the facing from the last 0x40 tick holds.
                if (boss.status_counter < 30) boss.x += 0.5f * tile_size * (boss.isLeftFacing ? 1 : -1);
                else if (boss.status_counter < 50) boss.y = blend(boss.y, entP.y + tile_size * 2, 10);
                if (boss.status_counter == 120)
                {
                    boss.vx = 0;
                    for (i = 0; i < 3; i++) sound.PlaySoundFX(50);
                }
                // After counter 120, vx grows by 0.2 per tick toward the facing side. Once the
                // boss is more than 6 tiles past the player in its direction of travel, vx is
                // multiplied by 0.9 each tick instead.
                if (boss.status_counter > 120)
                {
                    boss.x += boss.vx;
                    if ((boss.vx > 0 && boss.x > entP.x + tile_size * 6) || (boss.vx < 0 && boss.x < entP.x - tile_size * 6))
                        boss.vx *= 0.9f;
                    else boss.vx += (boss.isLeftFacing ? -1 : 1) * 0.2f;
                }
                if (boss.status_counter == 220) boss.set_status(0x40);
            }

            if ((boss.status & 0x04000000) != 0)
            {
                if (boss.status_counter < 120)
                {
                    // For the first 120 ticks the boss moves toward tile (204, 23).
                    boss.x = blend(boss.x, tile_size * 204, 1);
                    boss.y = blend(boss.y, tile_size * 23, 1);
                }
                if (boss.status_counter == 220)
                {
                    anim_end_flag = true;
                    sound.PlaySoundFX(58);
                }
                // During counters 220 to 350, seven damage areas tile one row at y 26 tiles. They
                // start at x 169 tiles with widths 11, 3, 20, 3, 20, 3 and 11 tiles (71 in all),
                // and each is centred on its segment with radius w / 2. For example, the first
                // centre is 174.5 tiles.
                if (Cx.isWithinRange(boss.status_counter, 220, 350))
                {
                    x = 169 * tile_size;
                    y = 26 * tile_size;
                    r = 30;
                    w = 11 * tile_size;
                    GenerateAoeDamage(x + w / 2, y, (int)w / 2, (int)r, true, 1);
                    x += w;
                    w = 3 * tile_size;
                    GenerateAoeDamage(x + w / 2, y, (int)w / 2, (int)r, true, 1);
                    x += w;
                    w = 20 * tile_size;
                    GenerateAoeDamage(x + w / 2, y, (int)w / 2, (int)r, true, 1);
                    x += w;
                    w = 3 * tile_size;
                    GenerateAoeDamage(x + w / 2, y, (int)w / 2, (int)r, true, 1);
                    x += w;
                    w = 20 * tile_size;
                    GenerateAoeDamage(x + w / 2, y, (int)w / 2, (int)r, true, 1);
                    x += w;
                    w = 3 * tile_size;
                    GenerateAoeDamage(x + w / 2, y, (int)w / 2, (int)r, true, 1);
                    x += w;
                    w = 11 * tile_size;
                    GenerateAoeDamage(x + w / 2, y, (int)w / 2, (int)r, true, 1);
                }
                if (boss.status_counter == 360) boss.set_status(0x40);
            }

            if ((boss.status & Entity.DYING) != 0)
            {
                if (boss.status_counter == 1)
                {
                    sound.StopMusic();
                    // The boss is thrown away from the player with vx 2 * sign(x difference) and
                    // vy -6. From then on it falls under 1.5 times GRAVITY, and it is removed at
                    // tick 60, when cutscene 2 starts.
                    boss.vx = 2 * Math.Sign(boss.x - entP.x);
                    boss.vy = -6;
                    anim_end_flag = true;
                    flash_request = 1;
                }
                boss.x += boss.vx;
                boss.y += boss.vy;
                boss.vy += GRAVITY * 1.5f;
                if (boss.status_counter == 60)
                {
                    boss.type = 0;
                    SetCutScene(2);
                }
            }

            if (anim_end_flag)
            {
                // A finished attack, or death, removes entities of types 0x4000, 0x1000 and 0x100,
                // clears the player's son link, and sets the player back to 0x10 if it held any of
                // three statuses.
                RemoveEntitiesOfType(0x00004000 | 0x00001000 | 0x00000100);
                entP.son = -1;
                if ((entP.status & (0x00020000 | 0x00040000 | 0x00080000)) != 0) entP.set_status(0x10);
            }

            return false;
        }

        /// <summary>
        /// Drives the sideways sweep from status_counter. Ticks 0 to 39 move the boss toward tile
        /// (186, 192). Ticks 41 to 239 move it to x 141 tiles facing left, and ticks 241 to 439
        /// move it back to 186 tiles facing right. Tick 440 turns it left and stores its position
        /// for the return in UpdateBoss_6_GreaterLilith.
        /// </summary>
        private void UpdateBoss_6_GreaterLilith_ProcessLeftRightWalk(ref Entity e)
        {
            float bend;
            int tile_size = map.tile_size;
            if (e.status_counter == 0)
            {
                e.start_x = e.x;
                e.start_y = e.y;
            }
            if (e.status_counter < 40)
            {
                // bend runs from 0 at tick 0 to 97.5 at tick 39. The sweeps use the same scale
                // over 200 ticks.
                bend = e.status_counter * 100.0f / 40;
                e.x = blend(e.start_x, 186 * tile_size, bend);
                e.y = blend(e.start_y, 192 * tile_size, bend);
                return;
            }
            // The vertical bob adds tile_size times Cx.SinDeg of an argument that grows 4.5 per
            // tick. It is skipped when status is exactly 0x40.
            if (e.status_counter < 440 && e.status != 0x00000040)
                e.y = e.start_y + tile_size * Cx.SinDeg((e.status_counter - 40) * 4.5f);
            // start_x is stored at ticks 40 and 240, so each sweep moves from where the previous
            // one ended.
            if (e.status_counter == 40) e.start_x = e.x;
            else if (e.status_counter < 240)
            {
                bend = (e.status_counter - 40) * 100.0f / 200;
                e.x = blend(e.start_x, 141 * tile_size, bend);
                e.isLeftFacing = true;
                GenerateGreaterLilith_ResetCollisionBox(ref e);
            }
            else if (e.status_counter == 240) e.start_x = e.x;
            else if (e.status_counter < 440)
            {
                bend = (e.status_counter - 240) * 100.0f / 200;
                e.x = blend(e.start_x, 186 * tile_size, bend);
                e.isLeftFacing = false;
                GenerateGreaterLilith_ResetCollisionBox(ref e);
            }
            else if (e.status_counter == 440)
            {
                e.isLeftFacing = true;
                GenerateGreaterLilith_ResetCollisionBox(ref e);
                e.start_x = e.x;
                e.start_y = e.y;
            }
        }

        /// <summary>
        /// Status 0x10 picks either bomb drops or a sweep that turns into a charge when the player
        /// is within 3 tiles. Both sweeps use the shared left-right motion. The charge dives until
        /// y reaches 220 tiles, reappears at 160 tiles and moves back to its starting height.
        /// anim_end_flag restores the stored start_x and start_y.
        /// </summary>
        private bool UpdateBoss_6_GreaterLilith(int boss_id)
        {
            int tile_size = map.tile_size, i;
            Entity boss = entity[boss_id], entP = entity[0];
            float delta_time = 0.016666668f, random;
            bool anim_end_flag = false;
            Spine.AnimationState animState = bossAnimState2;
            Spine.Skeleton skeleton = bossSkeleton2;

            animState.Update(delta_time);
            // The root bone is tilted in proportion to vx, at 4 per unit.
            skeleton.RootBone.Rotation = boss.vx * 4;

            if ((boss.status & 0x00000010) != 0)
            {
                if (isBossAnimEndReached(ref animState) && game_phase != 3)
                {
                    random = Cx.Rand(2);
                    if (random == 0)
                    {
                        boss.set_status(0x01000000);
                        animState.SetAnimation("bombdrop", false);
                    }
                    else if (random == 1)
                    {
                        boss.set_status(0x00000040);
                        animState.SetAnimation("idle", true);
                    }
                    else anim_end_flag = true;
                }
            }

            if ((boss.status & 0x01000000) != 0)
            {
                UpdateBoss_6_GreaterLilith_ProcessLeftRightWalk(ref boss);
                if (Cx.isWithinRange(boss.status_counter, 40, 440) && Cx.Rand(60) == 0)
                {
                    Spine.Bone bone = skeleton.FindBone("bomb_start_point");
                    i = GenerateBomb(bone.WorldX, bone.WorldY, boss.isLeftFacing, 4);
                    sound.PlaySoundFX(id_arrow_thrown_sound);
                    if (i >= 0) entity[i].extra = 1;
                }
                // While the sweep runs (counter under 440), the bomb animation loops from 59
                // double-ticks (about 1.97 s) back to 20 (about 0.67 s). After that it can reach
                // its end and finish the move.
                if (animState.Time >= 59 * delta_time * 2 && boss.status_counter < 440) animState.Time = 20 * delta_time * 2;
                if (isBossAnimEndReached(ref animState)) anim_end_flag = true;
            }

            if ((boss.status & 0x00000040) != 0)
            {
                UpdateBoss_6_GreaterLilith_ProcessLeftRightWalk(ref boss);

                // The charge can start at any tick from 40 to 440. If the player never comes
                // within 3 tiles, the move ends at counter 480.
                if (Cx.isWithinRange(boss.status_counter, 40, 440) && Math.Abs(boss.x - entP.x) < tile_size * 3)
                {
                    boss.set_status(0x02000000);
                    animState.SetAnimation("charge", false);
                }
                if (boss.status_counter == 480) anim_end_flag = true;
            }

            if ((boss.status & 0x02000000) != 0)
            {
                // Tick 0 stores the position the boss returns to, clears vy and the extra phase
                // counter, and sets the charge collision box.
                if (boss.status_counter == 0)
                {
                    boss.start_x = boss.x;
                    boss.start_y = boss.y;
                    boss.vy = 0;
                    boss.extra = 0;
                    boss.set_cbox(-tile_size * 5, -tile_size * 2, tile_size * 4);
                }
                if (boss.status_counter == 0) sound.PlaySoundFX(50);
                if (boss.extra == 0)
                {
                    // After tick 80 the bite point emits four hit particles every 20 ticks, and
                    // the animation loops from 39 double-ticks back to 30.
                    random = boss.status_counter - 80;
                    if (random >= 0 && random % 20 == 0)
                    {
                        Spine.Bone bone = skeleton.FindBone("biting_point");
                        for (i = 0; i < 4; i++) GenerateHitParticles(bone.WorldX + Cx.Rand(tile_size * 4) - tile_size * 2, bone.WorldY + Cx.Rand(tile_size * 4) - tile_size * 2);
                        sound.PlaySoundFX(35);
                    }
                    if (animState.Time >= 39 * delta_time * 2) animState.Time = 30 * delta_time * 2;
                    // From tick 41 the boss falls with GRAVITY, or with only 0.07 while game_phase
                    // is 3. Reaching 220 tiles moves it to 160 tiles and starts the return phase.
                    if (boss.status_counter > 40) boss.vy += game_phase == 3 ? 0.07f : GRAVITY;
                    boss.y += boss.vy;
                    if (boss.y >= 220 * tile_size)
                    {
                        boss.y = 160 * tile_size;
                        boss.extra++;
                        animState.SetAnimation("idle", true);
                        GenerateGreaterLilith_ResetCollisionBox(ref boss);
                    }
                }
                // This block also runs on the wrap tick, so extra goes from 1 to 2 at once.
                // Reaching 80 then takes 78 more ticks while y moves back toward start_y.
                if (boss.extra > 0)
                {
                    boss.y = blend(boss.y, boss.start_y, 10);
                    boss.extra++;
                    if (boss.extra == 80) anim_end_flag = true;
                }
            }

            if ((boss.status & Entity.DYING) != 0)
            {
                if (boss.status_counter == 1)
                {
                    sound.StopMusic();
                    boss.isLeftFacing = boss.x > entP.x;
                    boss.start_x = boss.x;
                    boss.start_y = boss.y;
                    // The boss moves away from the player at 1.5 per tick. Movement and gravity
                    // only start after tick 60, and the boss is removed once it is 10 tiles below
                    // the bottom of the map.
                    boss.vx = (boss.isLeftFacing ? 1 : -1) * 1.5f;
                    boss.vy = -4;
                    animState.SetAnimation("die", false);
                    RemoveEntitiesOfType(0x00000400);
                    SetCutScene(3);
                }
                if (boss.status_counter > 60)
                {
                    boss.vy += GRAVITY;
                    boss.y += boss.vy;
                    boss.x += boss.vx;
                }
                if (boss.y > map.HeightPixel() + tile_size * 10) boss.type = 0;
            }

            if (anim_end_flag)
            {
                boss.x = boss.start_x;
                boss.y = boss.start_y;
                boss.set_status(0x10);
                animState.SetAnimation("idle", true);
            }

            return false;
        }

        /// <summary>
        /// x1 and x2 are horizontal box edges for a left-facing boss. Facing right they are
        /// mirrored and swapped. For example, -40 and 48 become -48 and 40. The box always starts
        /// 16 tiles above the origin.
        /// </summary>
        private void UpdateBoss_5_SetHorizCollisionBox(ref Entity boss, float x1, float x2)
        {
            int tile_size = map.tile_size;
            if (boss.isLeftFacing)
                boss.set_cbox((int)x1, -tile_size * 16, (int)x2);
            else boss.set_cbox((int)(-x2), -tile_size * 16, (int)(-x1));
        }

        /// <summary>
        /// offset_x shifts both edges. With 16-pixel tiles and offset 0, the edges are -40 and 48
        /// before mirroring.
        /// </summary>
        private void UpdateBoss_5_ResetCollisionBox(ref Entity boss, int offset_x)
        {
            int tile_size = map.tile_size;
            UpdateBoss_5_SetHorizCollisionBox(ref boss, -tile_size * 2.5f + offset_x, tile_size * 3 + offset_x);
        }
    }
}
