using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Spine;

// This module contains entity behavior logic that is specific to enemies/entities.
//
namespace AmazingPrincessSarah {
   public partial class MainPRG : Microsoft.Xna.Framework.Game {
       /// <summary>
       /// A seeder keeps at most one child at a time. The child's index is stored in son, and the
       /// child's seeder field points back to this seeder. A new child can only appear after son
       /// becomes negative again.
       /// </summary>
       void UpdateSeederBlock(int entity_id, bool force_generation) {
            int son;
            int tile_size = map.tile_size;
            Entity entity = this.entity[entity_id];
            float dist;

            if (entity.son >= 0) { // if seeder still has a child we don't respawn (so only one child allowed/max)
                return;
            }
            // When actual_newgame is 5 and extra2 is 1, the seeder is moved 3 tiles above Sarah on
            // every update, before any spawning is tried. Any child it spawns then starts near
            // her.
            if (actual_newgame == 5 && entity.extra2 == 1) {
               entity.x = this.entity[0].x;
               entity.y = this.entity[0].y - tile_size*3;
            }
            // Subtype 256 never reaches the general spawn path below, because this branch always
            // returns. Outside game_phase 3, it drops a bat at the seeder's x and Sarah's y, once
            // it is on screen and game_phase_counter has passed 180.
            if (entity.subtype == 256 && game_phase != 3) {
                if (isOnscreen(entity.x, entity.y, 0) && game_phase_counter > 180) { // drop a bat once the seeder is on screen
                    // son is written even when GenerateBat returns a negative index. In that case
                    // the early-return test above lets the seeder try again on the next update.
                    entity.son = GenerateBat(entity.x, this.entity[0].y, entity.level);
                    if (entity.son >= 0)
                        this.entity[entity.son].seeder = entity_id;
                }
                return;
            }
            // With dist at 3 tiles, a normal spawn needs the seeder to be off screen with a 3-tile
            // margin but on screen with a 6-tile margin. In other words, it must sit just outside
            // the view.
            dist = 3*tile_size;
            // && binds tighter than ||, so force_generation skips the screen-band and respawn
            // checks. It still cannot bypass the one-child rule above or the subtype mask below.
            if (isOffscreen(entity.x, entity.y, dist) && isOnscreen(entity.x, entity.y, dist*2) && UpdateSeederBlock_isRespawnAllowed(ref entity) || force_generation) {
                if ((entity.subtype & 256624) != 0) { // only seeders whose subtype can have children
                    // A negative result leaves son, extra and the back link untouched, so a failed
                    // spawn is retried on a later update. extra counts the children actually
                    // spawned.
                    son = GenerateEnemyOfType(entity.subtype, entity.x, entity.y, entity.level);
                    if (son >= 0) {
                         entity.son = son;
                         entity.extra++;
                         this.entity[son].seeder = entity_id;
                    }
                }
            }
       }

       /// <summary>
       /// vy is applied at the top of each update, so a velocity change made below takes effect on
       /// the next call. A stalactite goes IDLING, then JUMPING (falling), then DYING, and is
       /// removed 30 updates after it lands.
       /// </summary>
       void UpdateStalactite(int entity_id) {
            int tile_size = map.tile_size;

            Entity entity = this.entity[entity_id];
            Entity sarah = this.entity[0];

            entity.y += entity.vy;

            // Subtype 1 is skipped here. Those are the scythes placed by boss 3, and they fall
            // only when that boss switches them to JUMPING.
            if ((entity.status & Entity.IDLING) != 0 && entity.subtype != 1) { // falls down immediately when Sarah is just under it
                float y_backup = entity.y;
                // The probe steps down one tile at a time along the drop path. It stops at the map
                // bottom or where the stalactite would no longer be falling. If Sarah overlaps at
                // any step, the fall is triggered. The do-while checks at least one tile even when
                // the stalactite already rests on something.
                do {
                    entity.y += tile_size;
                    if (Entity.areColliding(ref sarah, ref entity)) {
                         entity.set_status(Entity.JUMPING);
                    }
                } while (entity.y < map.HeightPixel() && isEntityFalling(ref entity));
                // The probe only moved the stalactite to test positions. Restoring y keeps it in
                // place until the JUMPING branch moves it.
                entity.y = y_backup;
            }
            if ((entity.status & Entity.JUMPING) != 0) { // tile breaks when in a free-fall
                 entity.vy += GRAVITY;
                 // When it lands, vy is zeroed so the DYING stalactite stays put while its counter
                 // runs.
                 if (!isEntityFalling(ref entity)) {
                     entity.set_status(Entity.DYING);
                     entity.vy = 0;
                     sound.PlaySoundFX(id_stalactite_breaks_sound);
                 }
            }
            if ((entity.status & Entity.DYING) != 0 && entity.status_counter > 30) { // remove stalactite and reset seeder
                RemoveEntityAndResetSeeder(ref entity);
            }
       }

       /// <summary>
       /// Subtypes 0 and 1 return at once and their collision state is never touched here. Other
       /// subtypes switch their collision on and off over a 240-update period.
       /// </summary>
       void UpdateSpikes(int id) {
            Entity entity = this.entity[id];

            if (entity.subtype <= 1) { // only given subtype
                return;
            }
            // Example: a status_counter of 400 gives 160. Subtype 2 is then solid, inside
            // 150..210. Any other subtype above 1 is not, since its window is 30..90.
            int counter = entity.status_counter % 240;
            if (entity.subtype == 2) {
                if (Cx.isWithinRange(counter, 150, 210)) { // between X and Y
                    entity.enable_collision();
                }
                else {
                    entity.disable_collision();
                }
            }
            else {
                if (Cx.isWithinRange(counter, 120 - 90, 120 - 30)) { // between X and Y
                    entity.enable_collision();
                }
                else {
                    entity.disable_collision();
                }
            }
       }

        /// <summary>
        /// Used for animations playing forward. Reverse playback, driven by Update with a negative
        /// time, is instead checked with isBossAnimBeginReached.
        /// </summary>
        bool isBossAnimEndReached(ref Spine.AnimationState anms) {
            return anms.Time >= anms.Animation.Duration;
        }
        bool isBossAnimBeginReached(ref Spine.AnimationState anms) {
            return anms.Time <= 0;
        }

        //////////    Boss 1
        void UpdateBoss_1_DestroyFloor(int floor, bool isRecalcShadowNeeded) {
            // Floor indices 0 to 4 all use the same call, with the second argument stepping by 24:
            // floor 0 gives 31, floor 2 gives 79, floor 4 gives 127. Floor 5 uses different fixed
            // arguments and always passes true for the recalculation flag.
            if (floor == 5) { // special case: last floor - destroy remaining wall
                ActivateTrigger_DestroyWall(175, 159, 33, 5, true);
            }
            else {
                ActivateTrigger_DestroyWall(175, 31+floor*24, 33, 3, isRecalcShadowNeeded);
            }
        }

        int UpdateBoss_1_GetSpitAnimCounter(int boss_id) {
            // Example: counters 28, 95 and 100 give 8, 75 and 0. Counter 108 gives 8 again, so
            // each spit event repeats every 80 updates.
            Entity boss = this.entity[boss_id];
            // This is the phase inside the spit cycle, used by the checks for 8, 75 and 0. C#
            // remainder keeps the sign, so counters below 20 give values of zero
            // or below.
            return (boss.status_counter-20)%80;
        }

        /// <summary>
        /// A status-bit state machine: 16 idle, 64 step, 256 spit, SPECIAL_1 jump, SPECIAL_2 falling,
        /// SPECIAL_3 landing, DYING dying. Returns false on every path.
        /// </summary>
        bool UpdateBoss_1(int boss_id) {
            // Holds the 24-bit row of stones. It is read from its lowest bit and shifted right
            // once per stone.
            uint mask;
            bool is_action_end_reached = false;
            int map_ts = map.tile_size;
            Entity boss = this.entity[boss_id];
            Entity sarah = this.entity[0];
            float spit_angle;
            float spit_x;
            int i, gap1, gap2, ctr;
            // One 60 Hz update in seconds. Advancing an animation by -dur plays it backward by one
            // update.
            float dur = 1f/60;

            // Position uses last update's vy. The states below only change vy for the next update.
            boss.y += boss.vy;

            // The jump animation plays to its end before the boss takes off with vy -60. The
            // 1-pixel lift separates it from the floor it stands on, so the SPECIAL_2 check sees
            // it falling.
            if ((boss.status & Entity.SPECIAL_1) != 0) { // as we reach dropping frame - attempt to fall
                bossAnimState.Update(dur);
                if (isBossAnimEndReached(ref bossAnimState)) {
                    boss.vy = -60f;
                    boss.y -= 1; // attempt to fall down
                    boss.set_status(Entity.SPECIAL_2);
                }
            }
            if ((boss.status & Entity.SPECIAL_2) != 0) { // boss is falling, destroy next floor
                if (!isEntityFalling(ref boss)) {
                    ActivateScreenShake(30);
                    // extra is both the number of floors already destroyed and the index of the
                    // next one. extra2 counts actions since the last fall, and is reset so three
                    // more actions happen before the next jump.
                    UpdateBoss_1_DestroyFloor(boss.extra, false);
                    sound.PlaySoundFX(id_boss_step_heavy_sound);
                    boss.extra++;
                    boss.extra2 = 0;
                    boss.set_status(Entity.SPECIAL_3);
                }
                else {
                    boss.vy += GRAVITY;
                    if (boss.vy > -45) {
                       boss.vy = 45;
                    }
                }
            }
            // The landing replays the jump animation backward to its start. The action ends when
            // that reverse playback reaches time 0.
            if ((boss.status & Entity.SPECIAL_3) != 0) { // boss landing after fall
                if (!isEntityFalling(ref boss)) {
                    // The non-zero vy marks the first grounded update. After that, vy stays 0 and
                    // the snap below runs only once per landing.
                    if (boss.vy != 0) {
                        boss.vy = 0;
                        // Lifts the boss one pixel at a time until it no longer touches the floor.
                        // The step back down then leaves it resting exactly on the surface.
                        while (!isEntityFalling(ref boss)) {
                            boss.y -= 1; // make accurate landing
                        }
                        boss.y += 1;
                    }
                    bossAnimState.Update(-dur);
                    // Example: the window is 34 to 36 update lengths into the animation, so the
                    // light step sound plays once during the reverse playback.
                    if (Cx.isWithinRange(bossAnimState.Time, 17*dur*2, 18*dur*2)) {
                         sound.PlaySoundFX(id_boss_step_light_sound);
                    }
                    if (isBossAnimBeginReached(ref bossAnimState)) {
                        is_action_end_reached = true;
                    }
                }
                else {
                    boss.vy += GRAVITY;
                }
            }
            // Nothing is chosen during game_phase 3. In other phases, two random actions with
            // extra2 counting them come first, then a jump once extra2 reaches 3. Step and spit
            // each have an even chance.
            if ((boss.status & Entity.IDLING) != 0) { // transition to one of actions
                bossAnimState.Update(dur);
                if (isBossAnimEndReached(ref bossAnimState) && game_phase != 3) {
                    if (boss.extra2 == 3) { // every 3 action - the boss prepares to fall down
                        boss.set_status(Entity.SPECIAL_1);
                        bossAnimState.SetAnimation("jump", false);
                    }
                    else {
                        boss.extra2++;
                        if (Cx.Rand(2) == 0) { // step action
                                boss.set_status(Entity.WALKING);
                                bossAnimState.SetAnimation("walk", false);
                                // A vx of -1 makes the WALKING branch advance the walk animation
                                // forward first, because it updates by -vx*dur.
                                boss.vx = -1;
                        }
                        else { // spit action
                                boss.set_status(Entity.FIRING);
                                bossAnimState.SetAnimation("spit", false);
                        }
                    }
                }
            }
            if ((boss.status & Entity.FIRING) != 0) { // spit action
                bossAnimState.Update(dur);
                // After 320 updates no new stones are spawned and the rewind stops. The spit
                // animation can then run out and end the action.
                if (boss.status_counter < 320) {
                    ctr = UpdateBoss_1_GetSpitAnimCounter(boss_id);

                    // The wall is spawned only when GetUniqueEntityId(128) finds an entity. All
                    // entities of type 128 are removed before the new stones are made.
                    if (ctr == 8 && GetUniqueEntityId(128) >= 0) { // create the wall of sharp stones
                        RemoveEntitiesOfType(128);
                        // Both gaps fall in 2..17 and are redrawn until they are at least 7 apart.
                        // The first hole covers bits gap1+1..gap1+3 and the second covers
                        // gap2..gap2+3, so the holes never merge or overlap, and both stay inside
                        // the 24 bits.
                        gap1 = Cx.Rand(16)+2;
                        do {
                            gap2 = Cx.Rand(16)+2;
                        } while (Math.Abs(gap1-gap2) < 7);

                        // Two gaps are cut into a 24-bit row of stones. 14u<<gap1 clears bits
                        // gap1+1..gap1+3 and 15u<<gap2 clears bits gap2..gap2+3. Example: gap1=3,
                        // gap2=12 leaves holes at columns 4-6 and 12-15.
                        mask = 0xFFFFFFu & ~(14u << gap1 | 15u << gap2);
                        for (i = 0; i < 24; i++) { // walk from right to left to create a wall of sharp stones
                            // Bit 0 is the rightmost stone. Each bit moves 13
                            // pixels further left, starting 6 tiles left of the boss.
                            spit_x = boss.x - i*13 - 6*map_ts;
                            if ((mask & 1) != 0) {
                                // Each stone starts 20 tiles above the boss.
                                GenerateArrow(spit_x, boss.y - map_ts*20, 0, -6, 1);
                            }
                            mask >>= 1;
                        }
                    }
                    if (ctr == 75) { // spit a fan of stones
                        for (i = 0; i < 10; i++) {
                            // The 10 stones cover 70 to 106 degrees in steps of 4. i=9 gives
                            // 70+36. The sine is negated because screen y grows downward, so these
                            // angles launch the stones upward. They start 8 tiles right of and 12
                            // tiles above the boss.
                            spit_angle = 70 + i/10f*40f;
                            GenerateArrow(boss.x + map_ts*8, boss.y - map_ts*12f, Cx.CosDeg(spit_angle)*10, -Cx.SinDeg(spit_angle)*10, 1);
                        }
                        sound.PlaySoundFX(id_arrow_thrown_sound);
                    }
                    if (boss.status_counter > 20 && ctr == 0) {
                        // Example: at counter 100 the phase is back to 0, and the animation is
                        // wound back 80 updates. This keeps the spit frames lined up with the
                        // 80-update event cycle.
                        bossAnimState.Update(-80*dur); // synchronize restart of anim with start of counter
                    }
                }
                if (isBossAnimEndReached(ref bossAnimState)) {
                    is_action_end_reached = true;
                }
            }
            // Time moves by -vx*dur. The walk plays forward with vx -1 until its end, then vx
            // flips to +1 and it plays backward to its start, which ends the action.
            if ((boss.status & Entity.WALKING) != 0) { // step horizontally along base
                bossAnimState.Update(-boss.vx*dur);
                // The horizontal position comes from the animation: the waist bone's X, scaled by
                // the root bone's ScaleX, is added to start_x.
                boss.x = boss.start_x + bossSkeleton.FindBone("waist").X*bossSkeleton.RootBone.ScaleX;

                // Example: the sound window is 30 to 32 update lengths in. It is crossed on the
                // way out and again on the way back.
                if (Cx.isWithinRange(bossAnimState.Time, 15*dur*2, 16*dur*2)) {
                    sound.PlaySoundFX(id_boss_step_light_sound);
                }
                if (boss.vx < 0 && isBossAnimEndReached(ref bossAnimState)) {
                     boss.vx *= -1;
                     sound.PlaySoundFX(id_boss_step_light_sound);
                }
                if (boss.vx > 0 && isBossAnimBeginReached(ref bossAnimState)) {
                     is_action_end_reached = true;
                     sound.PlaySoundFX(id_boss_step_light_sound);
                }
            }
            // Status_counter 1 starts the die animation and stops the music. At 120 all remaining
            // floors are destroyed, and at 180 the boss is removed.
            if ((boss.status & Entity.DYING) != 0) { // boss died, perform death animation
                if (boss.status_counter == 1) {
                    bossAnimState.SetAnimation("die", false);
                    boss.vy = 0;
                    sound.StopMusic();
                }
                boss.vy += GRAVITY;
                bossAnimState.Update(dur);
                if (boss.status_counter == 120) { // destroy all remaining floors
                    // Example: with extra at 2, floors 2, 3 and 4 are destroyed. The loop stops
                    // before 5, so the special last-floor call in UpdateBoss_1_DestroyFloor is not
                    // made here.
                    while (boss.extra < 5) {
                        UpdateBoss_1_DestroyFloor(boss.extra, true);
                        boss.extra++;
                    }
                    ActivateTrigger_DestroyWall(208, 155, 3, 4, true);
                }
                if (boss.status_counter == 180) { // remove boss
                    boss.type = ENTITY_TYPE_NULL;
                }
            }
            if (is_action_end_reached) {
                // The walk moved x through the waist bone, so x is snapped back to start_x before
                // the idle loop restarts.
                boss.x = boss.start_x;
                boss.set_status(Entity.IDLING);
                bossAnimState.SetAnimation("idle", true);
            }

            // A negative demo_quit_counter counts as not started. It is started at 0 once the boss
            // drops below 70% of max_hp in demo mode.
            if (isDemoMode && boss.hp < boss.max_hp * 0.7f && demo_quit_counter < 0) {
                demo_quit_counter = 0;
            }
            return false;
        }
        //--------

        /////////   Boss 2
        void UpdateBoss_2_GeneratePincerWallFragments_SingleWall(float x, float y, int n, int base_angle) {
            // Each particle is offset by Cx.Rand(6)-3 horizontally and Cx.Rand(32)-16 vertically.
            // The sound plays once per call, not once per particle.
            for (int i = 0; i < n; i++) {
                GenerateEarthParticles(x + Cx.Rand(6) - 3, y + Cx.Rand(32) - 16, base_angle, 1, 1f, false); // fragments
            }
            sound.PlaySoundFX(id_boss_step_light_sound);
        }

        void UpdateBoss_2_GeneratePincerWallFragments(ref Entity e) {
            int anim_sampler_counter;
            Bone top_arm_left_wall_point_bone = bossSkeleton.FindBone("top_arm_left_wall_point");
            Bone top_arm_right_wall_point_bone = bossSkeleton.FindBone("top_arm_right_wall_point");

            // The integer halving means each test value below matches on two updates in a row.
            // Example: counters 70 and 71 both give 35, so that 50-particle burst is emitted
            // twice.
            anim_sampler_counter = e.status_counter / 2; // slow down sampling
            // Base angles 315 and 135 send fragments from the left and right wall points in
            // opposite directions. The large bursts use 50 particles and the small ones 10.
            if (anim_sampler_counter == 35 || anim_sampler_counter == 80) {
                UpdateBoss_2_GeneratePincerWallFragments_SingleWall(top_arm_left_wall_point_bone.WorldX, top_arm_left_wall_point_bone.WorldY, 50, 315);
            }
            if (anim_sampler_counter == 65) {
                UpdateBoss_2_GeneratePincerWallFragments_SingleWall(top_arm_right_wall_point_bone.WorldX, top_arm_right_wall_point_bone.WorldY, 50, 135);
            }
            if (anim_sampler_counter == 1 || anim_sampler_counter == 66) {
                UpdateBoss_2_GeneratePincerWallFragments_SingleWall(top_arm_left_wall_point_bone.WorldX, top_arm_left_wall_point_bone.WorldY, 10, 315);
            }
            if (anim_sampler_counter == 36) {
                UpdateBoss_2_GeneratePincerWallFragments_SingleWall(top_arm_right_wall_point_bone.WorldX, top_arm_right_wall_point_bone.WorldY, 10, 135);
            }
        }

        bool UpdateBoss_2(int boss_id) {
            int map_ts = map.tile_size;
            Entity boss = this.entity[boss_id];
            Entity sarah = this.entity[0];

            float dur = 1f/60;

            bool is_action_end_reached = false;

            // The animation is advanced once at the top, for every state, before any end checks.
            bossAnimState.Update(dur);

            if ((boss.status & Entity.IDLING) != 0 && isBossAnimEndReached(ref bossAnimState) && game_phase != 3) {
                is_action_end_reached = true;
            }
            if ((boss.status & Entity.WALKING) != 0) { // move vertically following the head bone
                // The boss's y follows the head bone. start_y minus (head Y - 20) times the root
                // ScaleY means the boss moves up as the head bone's Y grows.
                boss.y = boss.start_y - (bossSkeleton.FindBone("head").Y-20)*bossSkeleton.RootBone.ScaleY;
                UpdateBoss_2_GeneratePincerWallFragments(ref boss);
                if (isBossAnimEndReached(ref bossAnimState)) {
                     is_action_end_reached = true;
                }
            }
            // Status_counter 1 starts cutscene 2 and stops the music. At 2 the die animation
            // starts and start_y takes the current y. From 36 on, a velocity beginning at 16 and
            // growing by GRAVITY is added to start_y each update.
            if ((boss.status & Entity.DYING) != 0) { // boss died, perform death animation
                if (boss.status_counter == 1) {
                    SetCutScene(2);
                    sound.StopMusic();
                }
                if (boss.status_counter == 2) {
                    bossAnimState.SetAnimation("die", false);
                    boss.start_y = boss.y;
                }
                if (boss.status_counter == 36) {
                    boss.vy = 16;
                }
                if (boss.status_counter > 36) {
                    boss.vy += GRAVITY;
                    boss.start_y += boss.vy;
                }
                // Removal happens at counter 400, or on any dying update where game_phase is not
                // 3.
                if (boss.status_counter == 400 || game_phase != 3) { // remove boss
                    boss.type = ENTITY_TYPE_NULL;
                }
            }
            if (is_action_end_reached) {
                // start_y takes the height reached, so the next climb's head-bone offset starts
                // from where the last one ended.
                boss.start_y = boss.y;
                // extra counts idles. The boss climbs after more than 5 idles, or when more than
                // 16 tiles below Sarah, but only while its y exceeds 20 tiles.
                if ((boss.extra > 5 || boss.y - sarah.y > 16*map_ts) && boss.y > 20*map_ts) {
                     // extra is reset after each climb, so the idle count starts over.
                     boss.extra = 0;
                     boss.set_status(Entity.WALKING);
                     bossAnimState.SetAnimation("walk", false);
                }
                else {
                     boss.extra++;
                     boss.set_status(Entity.IDLING);
                     bossAnimState.SetAnimation("idle", true);
                }
            }
            return false;
        }

        //////////    Boss 3
        void UpdateBoss_3_ResetCollisionBox(ref Entity boss) {
            int map_ts = map.tile_size;

            if (boss.subtype == 0) {
                boss.set_cbox( -20*map_ts, -16*map_ts, 4*map_ts, 0);
            }
            else if (boss.subtype == 1) {
                boss.set_cbox( -4*map_ts, -16*map_ts, 20*map_ts, 0);
            }
            else {
                boss.set_cbox( -1*map_ts, -1*map_ts, map_ts, map_ts);
            }
        }

        void UpdateBoss_3_GenerateZombieOnStomp(ref Entity boss) {
            int son;
            Entity entity;

            // A negative index means no zombie was made, so the stomp spawns nothing.
            if ((son = GenerateZombie(boss.x, boss.y, 2)) < 0) {
                return;
            }
            entity = this.entity[son];

            // The zombie enters SPECIAL_1 with status_counter already at 65.
            entity.set_status(Entity.SPECIAL_1);
            // This is set after set_status, so the zombie starts SPECIAL_1 with its counter at 65.
            entity.status_counter = 65;
        }

        /// <summary>
        /// Subtypes 0 and 1 are twin bodies, each with its own skeleton and animation state.
        /// Subtypes 2 and 3 are legs, tied to the body with subtype-2 (2 to 0, 3 to 1). A leg only
        /// keeps itself alive, swaps its calf attachment once its hp reaches 0, and plays sound 34
        /// once when hp drops below 0.
        /// </summary>
        bool UpdateBoss_3(int boss_id) {
            int i;
            int map_ts = map.tile_size;
            int boss_1_id, boss_2_id, enemy_id;
            Entity boss = this.entity[boss_id];
            Entity sarah = this.entity[0];
            Entity enemy;
            float rand;
            float dur = 1f/60;
            bool is_action_end_reached = false;

            if (boss.subtype >= 2) { // leg part of a twin
                boss_1_id = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, boss.subtype-2);
                if (boss_1_id < 0) { // parent is dead
                    boss.type = ENTITY_TYPE_NULL;
                }
                else if (boss.hp <= 0) {
                    (boss.subtype == 2 ? bossSkeleton : bossSkeleton2).SetAttachment("eb3_calf_back", "eb3_calf_back_broken");
                    if (boss.hp < 0) {
                        sound.PlaySoundFX(34);
                        // Clamping hp to 0 ends the hp < 0 case, so the sound plays on a single
                        // update.
                        boss.hp = 0;
                    }
                }
                return false;
            }
            Skeleton bossMySkeleton = boss.subtype == 0 ? bossSkeleton : bossSkeleton2;
            Spine.AnimationState bossMyAnimState = boss.subtype == 0 ? bossAnimState : bossAnimState2;
            bossMyAnimState.Update(dur);

            // boss_2 is the other twin (1-subtype), or null when it has gone.
            boss_2_id = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 1-boss.subtype);
            Entity boss_2 = boss_2_id >= 0 ? entity[boss_2_id] : null;
            if (boss.hp > 0) {
                boss_1_id = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 2);
                boss_2_id = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 3);
                // Both bodies read legs 2 and 3, so each twin's hp is the same sum of non-negative
                // leg hp. The twins therefore enter DYING together once both legs reach 0.
                boss.hp = Math.Max(0, entity[boss_1_id].hp) + Math.Max(0, entity[boss_2_id].hp);
                if (boss.hp <= 0) {
                    bossMyAnimState.SetAnimation("die", false);
                    boss.set_status(Entity.DYING);
                    AddExpPointsToSarah(ref boss);
                }
            }
            if ((boss.status & Entity.IDLING) != 0 && isBossAnimEndReached(ref bossMyAnimState) && game_phase != 3) {
                // Kicks from the twins cluster. While the partner is in SPECIAL_1, two times in
                // three the roll is forced to 0.
                if (boss_2.status == Entity.SPECIAL_1 && Cx.Rand(3) != 0) { // if other boss kicks - then with higher probability we do a kick too
                    rand = 0;
                }
                else {
                    // Rand(7) gives 0 for a kick, 1 for a stomp, 2 to 4 for a punch, and 5 to 6
                    // for a wait.
                    rand = Cx.Rand(7); // [0..6]
                }
                // A kick is refused while the partner's kick is still at or before 90,
                // so the two kicks never start together.
                if (rand == 0 && (boss_2.status != Entity.SPECIAL_1 || boss_2.status_counter > 90)) { // kick
                    boss.set_status(Entity.SPECIAL_1);
                    bossMyAnimState.SetAnimation("kick", true);
                }
                else if (rand < 2) { // stomp
                    boss.set_status(Entity.SPECIAL_2);
                    bossMyAnimState.SetAnimation("stomp", true);
                }
                else if (rand < 5) { // punch
                    boss.set_status(Entity.SPECIAL_3);
                    bossMyAnimState.SetAnimation("punch", true);
                }
                else { // wait
                    is_action_end_reached = true;
                }
            }
            if ((boss.status & Entity.SPECIAL_1) != 0) { // kicked
                // The kick widens the collision box at 90 and restores it at 110.
                if (boss.status_counter == 90) {
                    if (boss.subtype == 0) {
                        boss.set_cbox( -20*map_ts, -16*map_ts, 13*map_ts, 0);
                    }
                    else if (boss.subtype == 1) {
                        boss.set_cbox( -13*map_ts, -16*map_ts, 20*map_ts, 0);
                    }
                }
                // The shake and sound at 104 fall between the box widening at 90 and the restore
                // at 110.
                if (boss.status_counter == 104) {
                    ActivateScreenShake(20);
                    sound.PlaySoundFX(id_boss_step_light_sound);
                }
                if (boss.status_counter == 110) {
                    UpdateBoss_3_ResetCollisionBox(ref boss);
                }
                if (isBossAnimEndReached(ref bossMyAnimState)) {
                     is_action_end_reached = true;
                }
            }
            if ((boss.status & Entity.SPECIAL_2) != 0) { // stomped
                // The shake, heavy step sound and zombie spawn happen once, at counter 60 of the
                // stomp.
                if (boss.status_counter == 60) {
                    ActivateScreenShake(20);
                    sound.PlaySoundFX(id_boss_step_heavy_sound);
                    UpdateBoss_3_GenerateZombieOnStomp(ref boss);
                }
                if (isBossAnimEndReached(ref bossMyAnimState)) {
                     is_action_end_reached = true;
                }
            }
            if ((boss.status & Entity.SPECIAL_3) != 0) { // punched and dropping scythes
                if (boss.status_counter == 70) {
                    ActivateScreenShake(20);
                    sound.PlaySoundFX(id_boss_step_heavy_sound);
                    // The first punch places hidden scythes at columns 169..177, each with a
                    // 1-in-3 chance (about 3 of 9). A later punch releases only those still at
                    // status 16 by switching them to JUMPING.
                    if (GetUniqueEntityIdWithSubtype(ENTITY_TYPE_STALACTITE, 1) < 0) { // generate battery of scythes in buffer
                        for (i = 169; i <= 177; i++) {
                            if (Cx.Rand(3) == 0) { // sparse scythes
                                // Each scythe is placed at (i - 0.5) tiles across and 11 tiles
                                // down. Subtype 1 makes UpdateStalactite skip its
                                // drop-when-Sarah-is-below probe, so these scythes wait for the
                                // next punch.
                                if ((enemy_id = GenerateStalactite((i-0.5f)*map_ts, 11*map_ts)) >= 0) {
                                    enemy = entity[enemy_id];
                                    enemy.subtype = 1; // mark as scythes from boss
                                }
                            }
                        }
                    }
                    else { // throw buffered scythes
                        // Every entity slot is scanned. Only scythes still in exactly the IDLING
                        // status are released; those already falling or dying are left alone.
                        for (i = 0; i < MAX_ENTITIES; i++) {
                            enemy = entity[i];
                            if (enemy.type == ENTITY_TYPE_STALACTITE && enemy.subtype == 1 &&
                                    enemy.status == Entity.IDLING) { // scythes from boss
                                enemy.set_status(Entity.JUMPING);
                            }
                        }
                    }
                }
                if (isBossAnimEndReached(ref bossMyAnimState)) {
                    is_action_end_reached = true;
                }
            }
            if ((boss.status & Entity.DYING) != 0) { // death animation
                // On the first dying update, a flash is requested, every entity whose type shares
                // a bit with 131104 is removed, and the music stops.
                if (boss.status_counter == 1) {
                     flash_request = 1;
                     for (i = 0; i < MAX_ENTITIES; i++) { // remove enemies
                        if ((entity[i].type & 131104) != 0) {
                            entity[i].type = ENTITY_TYPE_NULL;
                        }
                     }
                     sound.StopMusic();
                }
                // RGB fades from 1 to 0 over the 30 updates ending at 120, alpha
                // over the 30 ending at 210. Example: 15 updates before
                // either end gives 0.5.
                rand = Cx.Clamp((120-boss.status_counter)/30f, 0, 1);
                bossMySkeleton.R = rand;
                bossMySkeleton.G = rand;
                bossMySkeleton.B = rand;
                rand = Cx.Clamp((210-boss.status_counter)/30f, 0, 1);
                bossMySkeleton.A = rand;

                // Both twins are removed at 210, but only the subtype 0 twin triggers the wall
                // destruction, so it happens once.
                if (boss.status_counter == 210) {
                     boss.type = ENTITY_TYPE_NULL;
                     if (boss.subtype == 0) {
                        ActivateTrigger_DestroyWall(193, 20, 1, 4, true);
                     }
                }
            }
            if (is_action_end_reached) {
                boss.set_status(Entity.IDLING);
                // The default collision box is restored on every return to idle, as well as at
                // kick counter 110.
                UpdateBoss_3_ResetCollisionBox(ref boss);
                bossMyAnimState.SetAnimation("idle", true);
            }
            return false;
        }

        //////////    Boss 4
        bool UpdateBoss_4(int boss_id) {
            int i, j;
            Entity boss = this.entity[boss_id];
            Entity sarah = this.entity[0];
            float battery_y, battery_dx, old_x;
            float map_ts = map.tile_size;
            float x, ddx;
            bool is_entity_delete_required = false;

            // Waiting state. The boss faces Sarah, is pulled toward a point 4 tiles beside her
            // whenever it is farther than that horizontally, and always tracks 3 tiles above her.
            if ((boss.status & Entity.WALKING) != 0) { // move with Sarah
                boss.isLeftFacing = sarah.x < boss.x;
                float BOSS4_BLEND_SPEED = 1.2f;
                int BOSS4_DIST_MAX = 4;
                old_x = boss.x;
                if (Math.Abs(sarah.x-boss.x) > BOSS4_DIST_MAX*map_ts) { // move horizontally
                    boss.x = blend(boss.x, sarah.x + map_ts*(boss.isLeftFacing ? -BOSS4_DIST_MAX : BOSS4_DIST_MAX), BOSS4_BLEND_SPEED);
                }
                // vx records the horizontal movement made this update.
                boss.vx = boss.x - old_x;
                boss.y = blend(boss.y, sarah.y - 3*map_ts, BOSS4_BLEND_SPEED); // vertical at all times
                if (boss.status_counter == 1) { // imp is generated just as the boss enters the screen

                    // The loop starts at the current count of type 16384 and stops before 1. It
                    // creates one demonette only when none exists. Its side, 640 pixels right or
                    // left of Sarah, depends on whether app_counter is even.
                    for (i = GetEntityCount(16384u); i < 1; i++) {
                        GenerateDemonette(sarah.x + 16*40*((i+app_counter)%2 == 0 ? 1 : -1), sarah.y - map_ts*4, 2+i);
                    }
                }
                if (boss.status_counter == 120) { // switch to one of the attacks
                    // j is 0..5: attacks SPECIAL_1 (1/3) and SPECIAL_2 (1/3). SPECIAL_3 needs j == 4 and
                    // hp below 80%. Otherwise the wait state is set again.
                    j = Cx.Rand(6);
                    if (j < 2) {
                        boss.set_status(Entity.SPECIAL_1);
                    }
                    else if (j < 4) {
                        boss.set_status(Entity.SPECIAL_2);
                    }
                    else if (j == 4 && boss.hp < boss.max_hp*0.8f) { // attack allowed only once the boss lost some hp
                         boss.set_status(Entity.SPECIAL_3);
                    }
                    else {
                         boss.set_status(Entity.WALKING);
                    }
                }
            }
            if ((boss.status & Entity.SPECIAL_1) != 0) { // earth and flame attack
                var status_counter = boss.status_counter;

                if (status_counter < 10) { // approach
                    // During the first 10 updates of this attack the boss is pulled toward y = 10
                    // tiles.
                    boss.y = blend(boss.y, map_ts*10, 2);
                }
                // The local counter is shifted so the first battery starts 70 updates in.
                // After each pass it is shifted again by 60 and battery_dx is
                // mirrored, so the second side runs one period later.
                status_counter -= 70; // account for initial approach delay
                battery_y = 32*map_ts;
                battery_dx = map_ts*8;

                for (i = 0; i < 2; i++) { // one battery on each side
                        if (status_counter == 0) {
                            ActivateScreenShake(10);
                        }
                        // Example: at boss counter 100, the first battery's local counter is 30,
                        // so it emits particles, while the second's is -30, so it does nothing. At
                        // 160 the first flames at 90 and the second is at 30. At 220 the second
                        // flames. The attack ends at 280.
                        if (status_counter >= 0 && status_counter < 60) {
                            GenerateEarthParticles(boss.x + battery_dx + Cx.Rand(8) - 3, battery_y, 225, 4, 2f, true);
                            if (status_counter%5 == 0) {
                                sound.PlaySoundFX(id_sarah_jump_sound + i);
                            }
                        }
                        if (status_counter == 90) {
                            // The flame heads inward: the right battery (battery_dx > 0) fires left.
                            GenerateFlame(boss.x + battery_dx, battery_y, battery_dx > 0 ? -2 : 2, 0, 4);
                            sound.PlaySoundFX(57);
                        }
                        status_counter -= 60; // account for mirror battery cycle
                        battery_dx = -battery_dx; // mirror
                } // for
                if (boss.status_counter == 280) { // return to wait transition
                    boss.set_status(Entity.WALKING);
                }
            }

            if ((boss.status & Entity.SPECIAL_2) != 0) { // charge attack
                // For the first 30 updates the boss backs off half a tile per update, away from
                // its facing side: 15 tiles in total. It then closes vertically to 2 tiles below
                // Sarah until counter 50.
                if (boss.status_counter < 30) { // move slightly pulling back
                    boss.x += 0.5f*map_ts*(boss.isLeftFacing ? 1 : -1);
                }
                else if (boss.status_counter < 50) { // approach
                    boss.y = blend(boss.y, sarah.y + map_ts*2, 10);
                }
                if (boss.status_counter == 120) { // impulse
                    boss.vx = 0;
                    for (i = 0; i < 3; i++) {
                        sound.PlaySoundFX(50);
                    }
                }
                if (boss.status_counter > 120) {
                    boss.x += boss.vx;
                    // isLeftFacing is only updated while WALKING, so the charge direction stays
                    // fixed for the whole attack. vx grows by 0.2 per update toward that side
                    // until the boss is 6 tiles past Sarah, then decays by 10% per update.
                    if (boss.vx > 0 && boss.x > sarah.x + map_ts*6 || boss.vx < 0 && boss.x < sarah.x - map_ts*6) { // slowdown if exceed distance
                        boss.vx *= 0.9f;
                    }
                    else {
                        boss.vx += (boss.isLeftFacing ? -1 : 1)*0.2f; // boost charge
                    }
                }
                if (boss.status_counter == 220) { // return to wait transition
                    boss.set_status(Entity.WALKING);
                }
            }
            if ((boss.status & Entity.SPECIAL_3) != 0) { // area damage attack
                // The boss is pulled toward the point at 204 and 23 tiles for the first 120
                // updates. At 220 projectiles are cleared. The damage runs from 220 to 350, and
                // the boss returns to waiting at 360.
                if (boss.status_counter < 120) { // pull up to center
                    boss.x = blend(boss.x, map_ts*204, 1);
                    boss.y = blend(boss.y, map_ts*23, 1);
                }
                if (boss.status_counter == 220) {
                    is_entity_delete_required = true;
                    sound.PlaySoundFX(58);
                }
                if (Cx.isWithinRange(boss.status_counter, 220, 350)) { // damage along the floor
                    // Seven segments of 11, 3, 20, 3, 20, 3 and 11 tiles tile the floor from x =
                    // 169 tiles to 240 tiles at y = 26 tiles. Each zone is centred on its segment.
                    // Its radius is (int)ddx divided by 2 in integer math, so the first zone is
                    // centred at 174.5 tiles.
                    x = 169*map_ts;
                    ddx = 11*map_ts;
                    GenerateAoeDamage(x + ddx/2f, 26*map_ts, (int)ddx/2, 30, true, 1);
                    x += ddx;
                    ddx = 3*map_ts;
                    GenerateAoeDamage(x + ddx/2f, 26*map_ts, (int)ddx/2, 30, true, 1);
                    x += ddx;
                    ddx = 20*map_ts;
                    GenerateAoeDamage(x + ddx/2f, 26*map_ts, (int)ddx/2, 30, true, 1);
                    x += ddx;
                    ddx = 3*map_ts;
                    GenerateAoeDamage(x + ddx/2f, 26*map_ts, (int)ddx/2, 30, true, 1);
                    x += ddx;
                    ddx = 20*map_ts;
                    GenerateAoeDamage(x + ddx/2f, 26*map_ts, (int)ddx/2, 30, true, 1);
                    x += ddx;
                    ddx = 3*map_ts;
                    GenerateAoeDamage(x + ddx/2f, 26*map_ts, (int)ddx/2, 30, true, 1);
                    x += ddx;
                    ddx = 11*map_ts;
                    GenerateAoeDamage(x + ddx/2f, 26*map_ts, (int)ddx/2, 30, true, 1);
                }
                if (boss.status_counter == 360) { // return to wait transition
                    boss.set_status(Entity.WALKING);
                }
            }
            if ((boss.status & Entity.DYING) != 0) { // dying, fly away from Sarah
                if (boss.status_counter == 1) {
                    sound.StopMusic();
                    // Math.Sign sends the boss away from Sarah, or gives no horizontal drift if
                    // their x values are equal. vy starts at -6 and then grows by 0.45 per update.
                    boss.vx = 2*Math.Sign(boss.x - sarah.x);
                    boss.vy = -5 - 1;
                    is_entity_delete_required = true;
                    flash_request = 1;
                }
                boss.x += boss.vx;
                boss.y += boss.vy;
                boss.vy += 0.45000002f;

                if (boss.status_counter == 60) {
                    boss.type = ENTITY_TYPE_NULL;
                    SetCutScene(2);
                }
            }
            // Set by the area attack at 220 and on death. Removes entities of type mask 20736,
            // clears Sarah's son link, and returns her to IDLING if her status shares a bit with
            // 917504.
            if (is_entity_delete_required) { // remove projectiles etc...
                RemoveEntitiesOfType(20736);
                sarah.son = -1;
                if ((sarah.status & 917504) != 0) { // set Sarah free
                    sarah.set_status(Entity.IDLING);
                }
            }
            return false;
        }

        //////////    Boss 6 is the Greater Lilith
        void UpdateBoss_6_GreaterLilith_ProcessLeftRightWalk(ref Entity e) {
            int map_ts = map.tile_size;
            float bend;
            if (e.status_counter == 0) {
                e.start_x = e.x;
                e.start_y = e.y;
            }
            // up
            if (e.status_counter < 40) {
                // bend rises by 2.5 per update, so counter 20 gives 50.
                bend = e.status_counter*100f/40f;
                e.x = blend(e.start_x, 186*map_ts, bend);
                e.y = blend(e.start_y, 192*map_ts, bend);
            }
            else {
                // The bob is one tile high, with 4.5 degrees per update, so one full cycle takes
                // 80 updates. It is skipped while WALKING, so only the bomb drop hovers this way.
                if (e.status_counter < 440 && e.status != Entity.WALKING) { // hover up and down
                    e.y = e.start_y + map_ts*Cx.SinDeg((e.status_counter-40)*4.5f);
                }
                if (e.status_counter == 40) {
                    // The horizontal legs blend from the x reached at counters 40 and 240, not
                    // from the first start_x.
                    e.start_x = e.x;
                }
                else {
                // left
                    if (e.status_counter < 240) {
                        // bend grows by 0.5 per update. Example: 100 updates in gives 50.
                        bend = (e.status_counter-40)*100f/200f;
                        e.x = blend(e.start_x, 141*map_ts, bend);
                        e.isLeftFacing = true;
                        GenerateGreaterLilith_ResetCollisionBox(ref e);
                    }
                    else {
                        if (e.status_counter == 240) {
                            e.start_x = e.x;
                        }
                        else {
                        // right
                            if (e.status_counter < 440) {
                                bend = (e.status_counter-240)*100f/200f;
                                e.x = blend(e.start_x, 186*map_ts, bend);
                                e.isLeftFacing = false;
                                GenerateGreaterLilith_ResetCollisionBox(ref e);
                            }
                            else {
                                if (e.status_counter == 440) {
                                    e.isLeftFacing = true;
                                    GenerateGreaterLilith_ResetCollisionBox(ref e);
                                    e.start_x = e.x;
                                    e.start_y = e.y;
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Uses only the second skeleton and animation state. Bomb drop and hover share the
        /// left-right path from UpdateBoss_6_GreaterLilith_ProcessLeftRightWalk. When Sarah comes
        /// within 3 tiles horizontally, a hover switches to the maw dive.
        /// </summary>
        bool UpdateBoss_6_GreaterLilith(int boss_id) {
            int map_ts = map.tile_size;
            int i;
            Entity boss = this.entity[boss_id];
            Entity sarah = this.entity[0];
            float dur = 1f/60;
            float rand;
            float bite_time;

            bool is_action_end_reached = false;
            Spine.AnimationState bossMyAnimState = bossAnimState2;
            Skeleton bossMySkeleton = bossSkeleton2;

            bossMyAnimState.Update(dur);
            // The body tilts with vx, by 4 rotation units per unit of vx.
            bossMySkeleton.RootBone.Rotation = boss.vx*4;

            if ((boss.status & Entity.IDLING) != 0 && isBossAnimEndReached(ref bossMyAnimState) && game_phase != 3) {
                // Bomb drop and hover each have an even chance.
                rand = Cx.Rand(2);
                if (rand == 0) { // bomb drop
                    boss.set_status(Entity.SPECIAL_1);
                    bossMyAnimState.SetAnimation("bombdrop", false);
                }
                else if (rand == 1) { // hover
                    boss.set_status(Entity.WALKING);
                    bossMyAnimState.SetAnimation("idle", true);
                }
                else { // wait
                    is_action_end_reached = true;
                }
            }

            if ((boss.status & Entity.SPECIAL_1) != 0) { // bomb drop
                UpdateBoss_6_GreaterLilith_ProcessLeftRightWalk(ref boss);
                // There is a 1-in-60 chance of a bomb per update. The sound
                // plays even when no bomb is created.
                if (Cx.isWithinRange(boss.status_counter, 40, 440) && Cx.Rand(60) == 0) {
                   Bone bone = bossSkeleton2.FindBone("bomb_start_point");
                   // Each created bomb gets extra = 1.
                   i = GenerateBomb(bone.WorldX, bone.WorldY, boss.isLeftFacing, 4);
                   sound.PlaySoundFX(id_arrow_thrown_sound);
                   if (i >= 0) {
                       entity[i].extra = 1;
                   }
                }
                // Before counter 440, the animation wraps from 118 update lengths back to 40, so
                // the middle section repeats. After 440 it runs to its end and the action
                // finishes.
                if (bossMyAnimState.Time >= 59*dur*2 && boss.status_counter < 440) {
                   bossMyAnimState.Time = 20*dur*2; // loop
                }
                if (isBossAnimEndReached(ref bossMyAnimState)) {
                    is_action_end_reached = true;
                }
            }
            if ((boss.status & Entity.WALKING) != 0) { // hover, attack when Sarah is below
                UpdateBoss_6_GreaterLilith_ProcessLeftRightWalk(ref boss);
                // The dive is only possible during the 40 to 440 movement window. Without it, the
                // hover ends at 480.
                if (Cx.isWithinRange(boss.status_counter, 40, 440) && Math.Abs(boss.x-sarah.x) < map_ts*3) {
                   boss.set_status(Entity.SPECIAL_2);
                   bossMyAnimState.SetAnimation("charge", false);
                }
                if (boss.status_counter == 480) {
                   is_action_end_reached = true;
                }
            }
            if ((boss.status & Entity.SPECIAL_2) != 0) { // maw
                // Status_counter 0 records the return point, clears vy and extra, sets a smaller
                // collision box, and plays sound 50.
                if (boss.status_counter == 0) {
                  boss.start_x = boss.x;
                  boss.start_y = boss.y;
                  boss.vy = 0;
                  boss.extra = 0;
                  boss.set_cbox(-5*map_ts, -2*map_ts, 4*map_ts, 0);
                }
                if (boss.status_counter == 0) {
                   sound.PlaySoundFX(50);
                }
                if (boss.extra == 0) {
                    // Bites come every 20 updates, starting at 80.
                    bite_time = boss.status_counter - 80;
                    if (bite_time >= 0 && bite_time%20 == 0) { // bite splashes
                       Bone bone = bossSkeleton2.FindBone("biting_point");
                       for (i = 0; i < 4; i++) {
                         GenerateHitParticles(bone.WorldX + Cx.Rand(4*map_ts) - 2*map_ts, bone.WorldY + Cx.Rand(4*map_ts) - 2*map_ts);
                       }
                       sound.PlaySoundFX(35);
                    }
                    // Past 78 update lengths, the animation time is set back to 60, so the bite
                    // frames repeat for as long as the dive lasts.
                    if (bossMyAnimState.Time >= 39*dur*2) {
                        bossMyAnimState.Time = 30*dur*2; // attack eternally
                    }
                    if (boss.status_counter > 40) {
                        // The fall starts after 40 updates, with much weaker
                        // gravity (0.07) in phase 3.
                        boss.vy += game_phase == 3 ? 0.07f : GRAVITY;
                    }
                    boss.y += boss.vy;
                    // After landing, extra counts the return updates, and the action ends when it
                    // reaches 80.
                    if (boss.y >= 220*map_ts) { // landed, return when attack completed
                        // On landing, y is moved to 160 tiles and extra becomes 1. The return
                        // block below raises it to 2 in the same update, so the action ends 78
                        // updates later.
                        boss.y = 160*map_ts;
                        boss.extra++;
                        bossMyAnimState.SetAnimation("idle", true);
                        GenerateGreaterLilith_ResetCollisionBox(ref boss);
                    }
                }
                if (boss.extra > 0) {
                    boss.y = blend(boss.y, boss.start_y, 10); // return quickly to start
                    boss.extra++;
                    if (boss.extra == 80) {
                       is_action_end_reached = true;
                    }
                }
            }
            if ((boss.status & Entity.DYING) != 0) { // death
                if (boss.status_counter == 1) {
                    sound.StopMusic();
                    // The boss faces Sarah's side from here on, so the 1.5 px drift points away
                    // from her.
                    boss.isLeftFacing = boss.x > sarah.x;
                    boss.start_x = boss.x;
                    boss.start_y = boss.y;
                    // The boss drifts 1.5 px per update away from Sarah. It starts falling after
                    // 60 updates and is removed 10 tiles below the map.
                    boss.vx = (boss.isLeftFacing ? 1 : -1)*1.5f;
                    boss.vy = -3-1;
                    bossMyAnimState.SetAnimation("die", false);
                    RemoveEntitiesOfType(ENTITY_TYPE_BOMB);
                    SetCutScene(3);
                }
                if (boss.status_counter > 60) {
                    boss.vy += GRAVITY;
                    boss.y += boss.vy;
                    boss.x += boss.vx;
                }
                // The boss is removed once it is 10 tiles below the map's pixel height. The die
                // animation and cutscene 3 have been running since counter 1.
                if (boss.y > map.HeightPixel() + map_ts*10) {
                    boss.type = ENTITY_TYPE_NULL;
                }
            }
            if (is_action_end_reached) {
                // Bomb drop returns to the start point recorded at counter 440, and the maw to the
                // one recorded at its counter 0.
                boss.x = boss.start_x;
                boss.y = boss.start_y;
                boss.set_status(Entity.IDLING);
                bossMyAnimState.SetAnimation("idle", true);
            }
            return false;
        }

        /// <summary>
        /// Facing left uses x1..x2 as given. Facing right mirrors them to -x2..-x1. Example: -2.5
        /// and 3 tiles become -3 and 2.5 tiles. Values are truncated to int, and the box is always
        /// 16 tiles tall, ending at 0.
        /// </summary>
        void UpdateBoss_5_SetHorizCollisionBox(ref Entity boss, float x1, float x2) {
            int map_ts = map.tile_size;
            if (boss.isLeftFacing) {
                boss.set_cbox( (int)x1, -map_ts*16, (int)x2, 0);
            }
            else {
                boss.set_cbox( (int)(-x2), -map_ts*16, (int)(-x1), 0);
            }
        }

        void UpdateBoss_5_ResetCollisionBox(ref Entity boss, int offset_x = 0) {
            int map_ts = map.tile_size;
            // offset_x is added before mirroring, so a positive offset shifts the box right when
            // facing left and left when facing right.
            UpdateBoss_5_SetHorizCollisionBox(ref boss, -2.5f*map_ts + offset_x, 3*map_ts + offset_x);
        }
    }
}
