/*
 * Runs the per-frame entity work of the game class and its scripted cut scenes, all sharing the
 * entity array, where slot 0 is the player. UpdateEnemyCollisions matches each of Sarah's weapons
 * against each killable enemy and applies parries, damage, deaths, knockback, score popups and
 * particles. UpdateEntitiesFromIndex advances the combo timer, spawns incoming enemies and sends
 * each slot to the update routine for its exact type. Each cut scene is called in two modes: with
 * isUpdatingCamera true it only sets the camera target for the current game_phase_counter, and
 * with false it runs the script events keyed to exact frame numbers, returning false when the
 * scene should end. Actors are found again on every call through lookup helpers that return -1
 * when no slot matches.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Media;
using Nuclex.Input;

namespace AmazingPrincessSarah
{
    public partial class MainPRG : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Compares every slot against every slot, which is quadratic in MAX_ENTITIES. Changes are
        /// written through the local references e and h, so they land on the objects stored in the
        /// entity array.
        /// </summary>
        private void UpdateEnemyCollisions()
        {
            Entity e, h;
            Entity player = entity[0];
            int i, j;
            bool points_red, updated_thrown_entity;
            int weapon_damage;
            // The stretch is one tile, so for the length of the enemy scan a weapon reaches one
            // tile lower than its normal box.
            int TILE_SIZE = map.tile_size, cbox_stretch = TILE_SIZE;
            for (i = 0; i < MAX_ENTITIES; i++)//for each weapon
            {
                h = entity[i];
                updated_thrown_entity = false;
                if (isWeaponOfSarah(ref h))
                {
                    // This stretches the weapon box down by cbox_stretch only while enemies are
                    // scanned. The matching shrink after the enemy loop takes the same amount
                    // back, so the two must stay paired inside this branch or the box drifts each
                    // frame.
                    h.set_cbox(h.cbox_x1, h.cbox_y1, h.cbox_x2, h.cbox_y2 + cbox_stretch);
                    for (j = 0; j < MAX_ENTITIES; j++)//for each enemy
                    {
                        e = entity[j];
                        // The overlap test uses the stretched weapon box set just above.
                        if (isKillableEnemy(ref e) && Entity.areColliding(ref e, ref h))
                        {
                            // Ghost enemies react only to thrown weapons. Every other killable
                            // enemy reacts to both held and thrown weapons.
                            if (h.status == Entity.THROWN || e.type != ENTITY_TYPE_GHOST)
                            {
                                // A parry does no damage and spawns no points. The enemy is pushed
                                // back at 0.5 horizontally and -0.5 vertically, with the sign
                                // matching the weapon's facing.
                                if (canEntityParry(ref e, ref h))
                                {
                                    e.set_status(Entity.PARRYING);
                                    e.vx = .5f; e.vy = -.5f;
                                    sound.PlaySoundFX(id_knight_parries_sound, false);
                                    if (h.isLeftFacing) e.vx *= -1;
                                }
                                else
                                {
                                    // A red hit doubles the damage in the formula below and picks
                                    // the points variant 4 instead of 3.
                                    points_red = (Cx.Rand(10) == 0);
                                    // Damage is the base (thrown damage or h.damage) × 2 if red ×
                                    // (1 + Cx.Rand(40)/100) × (1 + exp_level/10), truncated to
                                    // int. Example: base 10, not red, Cx.Rand(40) giving 20,
                                    // exp_level 5: 10 × 1.2 × 1.5 = 18.
                                    weapon_damage = (int)((h.status == Entity.THROWN ? GetThrownEnemyDamage(ref h) : h.damage) * (points_red ? 2 : 1) * (1 + Cx.Rand(40) / 100f) * (1 + exp_level / 10f));
                                    // A thrown weapon whose damage comes out at zero skips the
                                    // whole damage block: no hp loss, no points and no hurt
                                    // reaction. A held weapon always goes through, even at zero.
                                    if (weapon_damage > 0 || h.status != Entity.THROWN)
                                    {
                                        // Type 2 is the slot type the dispatcher below updates
                                        // with UpdateSarahSword. In new game level 5 the sword
                                        // does nothing to enemies whose type shares no bit with
                                        // the mask. In level 6 its damage is cut by integer
                                        // division, so 18 becomes 1.
                                        if (h.type == 2)
                                        {
                                            if (actual_newgame == 5 && (e.type & 33554688) == 0)
                                                weapon_damage = 0;
                                            if (actual_newgame == 6)
                                                weapon_damage /= 10;
                                        }
                                        // hp can drop below zero here. The popup spawned next
                                        // shows weapon_damage, starts 32 units above the enemy,
                                        // and moves horizontally away from the weapon's x.
                                        e.hp -= weapon_damage;
                                        GenerateEntityGeneric(ENTITY_TYPE_POINTS, (points_red ? 4 : 3), e.x, e.y - 32f, (h.x > e.x ? -1 : 1) * (4 + Cx.Rand(5)) / 4f, -8f + (4 + Cx.Rand(5)) / 2f, 36, 0, weapon_damage);
                                        // On death the enemy is awarded as experience, shrunk to a
                                        // small box, and thrown 1.5 units per frame in the
                                        // weapon's facing direction with an upward speed of -4.
                                        if (e.hp <= 0)//killed!
                                        {
                                            e.set_status(Entity.DYING);
                                            AddExpPointsToSarah(ref e);
                                            if (e.type == ENTITY_TYPE_TRIGGER)
                                                ActivateLeverTrigger(j);//activate lever
                                            e.set_cbox(-10, -10, 10, 0);
                                            e.vx = 1.5f * (h.isLeftFacing ? -1 : 1);
                                            e.isLeftFacing = e.vx < 0;
                                            e.vy = -4f;
                                            UnsetEntitySon(j);
                                            if ((e.type & (0x100 | 0x4000 | 0x10000)) != 0) RemoveFlyingEnemyFromWall(ref e);
                                            // Killing Sarah's ghost kills the player at once and
                                            // grants trophy 4.
                                            if (isGhostOfSarah(ref e)) { player.hp = 0; player.set_status(Entity.DYING); SetTrophyWin(4); }
                                            // Trophy 9 needs a fatty killed by the sword in new
                                            // game level 6, where sword damage was just divided by
                                            // ten.
                                            if (actual_newgame == 6 && e.type == ENTITY_TYPE_FATTY && h.type == 2)
                                                SetTrophyWin(9);
                                        }
                                        else if ((e.type & ENTITY_TYPE_BOSS) == 0)
                                        {
                                            // Only non-boss enemies get here. Bosses lose hp but
                                            // get no hurt status or knockback. Winged enemies are
                                            // knocked back harder (2, -4) than others (0.5, -2),
                                            // with the direction following the weapon's facing.
                                            e.set_status(Entity.HURTING);
                                            if (hasWings(ref e))
                                            { e.vx = 2; e.vy = -4f; }
                                            else
                                            { e.vx = .5f; e.vy = -2f; }
                                            if (h.isLeftFacing) e.vx *= -1;
                                        }
                                    }
                                }
                                // This is set on every colliding hit, parried or not, so the last
                                // colliding enemy in slot order decides. Hitting an object leaves
                                // the weapon's impact handling off.
                                updated_thrown_entity = e.type != ENTITY_TYPE_OBJECT;
                                // The centre is taken while the box is still stretched, so yy sits
                                // cbox_stretch / 2 below the centre of the normal box.
                                float xx = h.x + (h.cbox_x2 + h.cbox_x1) / 2f,
                                      yy = h.y + (h.cbox_y2 + h.cbox_y1) / 2f;
                                // Enemies with bit 0x20 bleed. Blood appears halfway between the
                                // weapon centre and the enemy box centre, aimed at angle 120 or 60
                                // by the weapon's facing. All other enemies get hit particles at
                                // the weapon centre.
                                if ((e.type & (0x20)) != 0)
                                    GenerateBloodParticles((xx + e.x) / 2f, (yy + e.y + (e.cbox_y2 + e.cbox_y1) / 2f) / 2f, (h.isLeftFacing ? 120 : 60), 20);
                                else
                                    GenerateHitParticles(xx, yy);
                                // Only type-2 weapons play a hit sound here.
                                if (h.type == 2)
                                    sound.PlaySoundFX(38 + Cx.Rand(3), false);
                            }
                        }
                    }
                    h.set_cbox(h.cbox_x1, h.cbox_y1, h.cbox_x2, h.cbox_y2 - cbox_stretch);
                }
                // This runs outside the weapon test, but updated_thrown_entity can only be true for slots
                // that passed it.
                if (updated_thrown_entity)
                    UpdateThrownEnemyOnImpact(ref h);
            }
        }

        /// <summary>
        /// Particles still run UpdateParticle when isUpdatingStatusCounter is false. Their
        /// status_counter just does not advance on that call.
        /// </summary>
        private void UpdateParticles(bool isUpdatingStatusCounter)
        {
            Entity e;
            for(int i = 0; i < MAX_ENTITIES; i++)
            {
                e = entity[i];
                if (e.type == ENTITY_TYPE_PARTICLE)
                {
                    if(isUpdatingStatusCounter)
                        e.status_counter++;
                    UpdateParticle(i);
                }
            }
        }

        /// <summary>
        /// Static entities live in their own array, bounded by static_entity_len rather than
        /// MAX_ENTITIES. Only water slots are updated, and each one's counter ticks on every call.
        /// </summary>
        private void UpdateStaticEntities()
        {
            Entity e;
            for(int i = 0; i < static_entity_len; i++)
            {
                e = static_entity[i];
                if (e.type == ENTITY_TYPE_WATER)
                {
                    e.status_counter++;
                    UpdateWater(i);
                }
            }
        }

        /// <summary>
        /// start_idx lets a caller skip the leading slots. UpdateCutScene_0_1 passes 1, so
        /// UpdateSarah does not run and the scene moves the player itself.
        /// </summary>
        private void UpdateEntitiesFromIndex(int start_idx)
        {
            Entity e;
            // While a combo is active, combo_delay counts frames. The combo lapses when the count
            // equals 90.
            if (combo_counter > 0)
            {
                combo_delay++;
                if (combo_delay == 90)
                    { combo_counter = 0; combo_delay = 0; }
            }
            GenerateIncomingEnemies();
            int i;
            for (i = start_idx; i < MAX_ENTITIES; i++)
            {
                e = entity[i];
                // Both counters advance for every slot from start_idx, empty or not, before the
                // type switch.
                e.status_counter++;
                e.age_counter++;
                // The switch matches exact type values. A slot whose type matches no case only has
                // its counters advanced.
                switch (e.type)
                {
                    case 1://Player: Sarah
                        UpdateSarah();
                        break;
                    case 2://Player's sword
                        UpdateSarahSword(i);
                        break;
                    case 128:
                        UpdateFreeFallingEntity(i);
                        break;
                    case ENTITY_TYPE_FLAME://flame
                        UpdateFlame(i);
                        break;
                    case 0x10:
                    case 0x20:
                    case 0x40:
                    case 0x100:
                    case 0x200:
                    case 0x400:
                    case 0x800:
                    case ENTITY_TYPE_FATTY:
                    case ENTITY_TYPE_DEMONETTE:
                    case ENTITY_TYPE_PHANTOM_ARMOUR:
                    case ENTITY_TYPE_GHOST:
                    case 0x08000000:
                    case 0x40000000:
                        UpdateEnemyGeneric(i);
                        break;
                    case 0x04://Seeder
                        UpdateSeederBlock(i, false);
                        break;
                    case 0x00020000://Stalactite
                        UpdateStalactite(i);
                        break;
                    case 0x00040000://Spikes
                        UpdateSpikes(i);
                        break;
                    case ENTITY_TYPE_BOSS:
                        // A boss is updated only when actual_castle is 1 to 5. Any other castle
                        // value leaves it without an update routine here.
                        if (actual_castle == 1)
                            UpdateBoss_1(i);
                        else if (actual_castle == 2)
                            UpdateBoss_2(i);
                        else if (actual_castle == 3)
                            UpdateBoss_3(i);
                        else if (actual_castle == 4)
                            UpdateBoss_4(i);
                        else if (actual_castle == 5)
                            UpdateBoss_5(i);
                        break;
                    case 0x00100000:
                        UpdateMovingPlatform(i);
                        break;
                    case 0x00800000:
                        UpdateBonus(i);
                        break;
                    case ENTITY_TYPE_OBJECT://lantern, deco block, etc
                        UpdateLantern(i);
                        break;
                    case ENTITY_TYPE_POINTS:
                        UpdatePoints(i);
                        break;
                    case 0x08://AOE DMG
                        UpdateAoeDamage(i);
                        break;
                    case 0x00200000://Save Statue
                        UpdateSaveStatue(i);
                        break;
                }
            }
        }

        /// <summary>
        /// A full pass that includes the player in slot 0.
        /// </summary>
        private void UpdateEntities()
        {
            UpdateEntitiesFromIndex(0);
        }

        /// <summary>
        /// Only exact type matches are changed. A vx of zero leaves the entity facing right.
        /// </summary>
        private void UpdateCutScene_SetEntitiesSpeed(int type, float vx)
        {
            Entity e;
            for (int i = 0; i < MAX_ENTITIES; i++)
            {
                e = entity[i];
                if (e.type == type)
                {
                    e.vx = vx;
                    e.isLeftFacing = vx < 0;
                }
            }
        }

        /// <summary>
        /// Any bit in type_mask is enough to remove a slot. Before clearing the slot, every son
        /// link pointing at it is reset to -1, which costs a full scan for each removed entity.
        /// Type 0 is the value GetEntityCount treats as no entity.
        /// </summary>
        private void RemoveEntitiesOfType(int type_mask)
        {
            Entity e;
            int j;
            for (int i = 0; i < MAX_ENTITIES; i++)
            {
                e = entity[i];
                if ((e.type & type_mask) != 0)
                {
                    for (j = 0; j < MAX_ENTITIES; j++)
                        if (entity[j].son == i)
                            entity[j].son = -1;
                    e.type = 0;
                }
            }
        }

		/// <summary>
		/// Counts non-empty slots whose type shares at least one bit with type_mask. For example, a
		/// mask of 0x20 | 0x40 counts both kinds together.
		/// </summary>
		int GetEntityCount(uint type_mask)
		{
			int i;
			int count = 0;
			for (i = 0; i < MAX_ENTITIES; i++)
			{
				int type = entity[i].type;
				if (type != 0
					&& (type & type_mask) != 0)
				{
					count++;
				}
			}
			return count;
		}

        /// <summary>
        /// Returns the first slot at or after starting_index whose type matches exactly, or -1.
        /// Passing the last result plus one steps through successive matches, as the demonette loop
        /// does.
        /// </summary>
        private int GetUniqueEntityIdFromIndex(int type, int starting_index)
        {
            for (int i = starting_index; i < MAX_ENTITIES; i++)
                if (entity[i].type == type)
                    return i;
            return -1;
        }

        private int GetUniqueEntityId(int type)
        {
            return GetUniqueEntityIdFromIndex(type, 0);
        }

        /// <summary>
        /// Needs an exact match on both type and subtype. Returns -1 when no slot matches.
        /// </summary>
        private int GetUniqueEntityIdWithSubtype(int type, int subtype)
        {
            Entity e;
            for (int i = 0; i < MAX_ENTITIES; i++)
            {
                e = entity[i];
                if (e.type == type && e.subtype == subtype)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Moves the player by vx. When not falling, it lifts the player one unit at a time until
        /// isEntityFalling reports true, then steps back one unit, leaving the highest y at which
        /// it still reports not falling. In the falling case, vy grows by GRAVITY each frame and is
        /// capped at MAX_GRAVITY.
        /// </summary>
        private void UpdateCutScene_SarahFallAndWalking()
        {
            Entity player = entity[0];
            player.x += player.vx;
            if (isEntityFalling(ref player))
            {
                player.set_status(Entity.JUMPING);
                player.vy += GRAVITY;
                if (player.vy > MAX_GRAVITY)
                    player.vy = MAX_GRAVITY;
            }
            else
            {
                player.set_status(Entity.WALKING);
                player.vy = 0;
                while (!isEntityFalling(ref player))
                    player.y -= 1;
                player.y += 1;
            }
            player.y += player.vy;
        }

        //returns FALSE if fade-out
        private bool UpdateCutScene_LeverTrigger(bool isUpdatingCamera)
        {
            // From frame 120 the camera follows the lever. Its coordinates come packed as x in the
            // high 16 bits and y in the low 16, so 0x00400020 gives X 64 and Y 32. A value of -1
            // leaves the target unchanged.
            if (isUpdatingCamera)
            {
                if (game_phase_counter > 120)
                {
                    int lever_coords = ProcessLeverTrigger(true);
                    if (lever_coords != -1)
                    {
                        UpdateCamera_CutScene_vector.X = lever_coords >> 16;
                        UpdateCamera_CutScene_vector.Y = lever_coords & 0xffff;
                    }
                }
                return true;
            }
            // The script plays sound 48 at frame 120, applies the lever trigger at 180 and ends at
            // 240.
            if (game_phase_counter == 120)
                sound.PlaySoundFX(48, false);
            if (game_phase_counter == 180)
                ProcessLeverTrigger(false);
            if (game_phase_counter == 240)
                return false;
            return true;
        }

        //returns FALSE if fade-out
        private bool UpdateCutScene_1_1(bool isUpdatingCamera)
        {
            // The boss is looked up on every call. Camera mode uses it only after frame 360, by
            // which time the script has spawned it at 310.
            Entity boss = null;
            Entity player = entity[0];
            int j;
            int TILE_SIZE = map.tile_size;
            j = GetUniqueEntityId(ENTITY_TYPE_BOSS);
            if (j >= 0)
                boss = entity[j];
            if (isUpdatingCamera)
            {
                if (game_phase_counter > 360)
                {
                    UpdateCamera_CutScene_vector.X = (boss.x + player.x) / 2;
                    UpdateCamera_CutScene_vector.Y = player.y - 9 * TILE_SIZE;
                }
                return true;
            }
            if (game_phase_counter == 1)
            {
                player.set_status(Entity.WALKING);
                player.vx = 3;
                player.vy = 0;
            }
            // The player walks right at 3 units per frame through the scripted walk until frame
            // 230, then stands.
            if (game_phase_counter < 230)
                UpdateCutScene_SarahFallAndWalking();
            if (game_phase_counter == 230)
            {
                player.set_status(Entity.IDLING); player.vx = 0;
            }
            if (game_phase_counter == 310)
            {
                // The boss appears 360 units above the player at x = 200 tiles. Its jump animation
                // is set to its end time, and boss stats are adjusted for new game plus right
                // after spawning.
                j = GenerateEnemyGeneric(ENTITY_TYPE_BOSS, id_enemy_boss, 200 * TILE_SIZE, player.y - 1 * 360f, 200, 5, 0, 1);
                boss = entity[j];
                ModifyBossStatsAccordingToNewGamePlus(ref boss);
                boss.set_cbox(-80, -256, 120, 0);
                boss.vx = 0; boss.vy = 0; boss.subtype = 1;
                boss.set_status(Entity.SPECIAL_3);
                bossAnimState.SetAnimation("jump", true);
                bossAnimState.Time = bossAnimState.Animation.Duration;
            }
            // No general entity update runs in this scene, so the boss's status_counter is
            // advanced here before UpdateBoss_1. j holds the slot from the lookup at the top, or
            // from the spawn on frame 310.
            if (game_phase_counter > 310)
            {
                boss.status_counter++;
                UpdateBoss_1(j);
            }
            // At frame 780 the boss is set idle and the scene ends.
            if (game_phase_counter == 780)
            {
                boss.set_status(Entity.IDLING);
                bossAnimState.SetAnimation("idle", true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Does nothing for a null entity. Otherwise it moves only along x and advances both
        /// counters.
        /// </summary>
        private void UpdateWalkingEntity(ref Entity e)
        {
            if (e != null)
            {
                e.x += e.vx;
                e.status_counter++;
                e.age_counter++;
            }
        }

        /// <summary>
        /// Z receives s, the same slot that at scene start is filled with UpdateCamera_s.
        /// </summary>
        private void SetCutSceneCameraTarget(float x, float y, float s)
        {
            UpdateCamera_CutScene_vector.X = x;
            UpdateCamera_CutScene_vector.Y = y;
            UpdateCamera_CutScene_vector.Z = s;
        }

        /// <summary>
        /// The intro runs in two acts over about 3560 frames, with actors found by type and
        /// subtype: actor1 is subtype 16 and actor2 is subtype 32. Each camera segment below reads
        /// only actors the script has already spawned: actor1 from frame 1, actor2 from 1070, the
        /// demonettes from 1640 and the boss from 2960.
        /// </summary>
        private bool UpdateCutScene_0_1(bool isUpdatingCamera)
        {
            Entity boss = null, actor1 = null, actor2 = null, player = entity[0];
            int i, j;
            int TILE_SIZE = map.tile_size;
            Entity e;
            float xx, yy;
            //-------
            int[] type = UpdateCutScene_0_1_extra_actors_type;
            int[] images = UpdateCutScene_0_1_extra_actors_images;
            int type_len = type.Length;
            //------------
            i = GetUniqueEntityId(ENTITY_TYPE_BOSS);
            if (i >= 0)
                boss = entity[i];
            i = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_ACTOR, 16);
            if (i >= 0)
                actor1 = entity[i];
            i = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_ACTOR, 32);
            if (i >= 0)
                actor2 = entity[i];
            Entity demonette = null;
            i = GetUniqueEntityId(ENTITY_TYPE_DEMONETTE);
            if (i >= 0)
                demonette = entity[i];
            if (isUpdatingCamera)
            {
                // On frame 0 the camera position and scale are set as well as the target, so the
                // scene opens without a pan.
                if (game_phase_counter == 0)
                {
                    UpdateCamera_cx = 142 * TILE_SIZE;
                    UpdateCamera_cy = 28 * TILE_SIZE;
                    UpdateCamera_s = 1f;
                    SetCutSceneCameraTarget(UpdateCamera_cx, UpdateCamera_cy, UpdateCamera_s);
                }
                else if (game_phase_counter < 300)
                    SetCutSceneCameraTarget(actor1.x, actor1.y - 2, 2f);
                else if (game_phase_counter < 540)
                    SetCutSceneCameraTarget(actor1.x, actor1.y - 0, 1f);
                else if (game_phase_counter < 710)
                    SetCutSceneCameraTarget(121 * TILE_SIZE, 32 * TILE_SIZE, 2f);
                else if (game_phase_counter < 1040)
                    SetCutSceneCameraTarget(actor1.x, actor1.y - TILE_SIZE * 2f, 2f);
                else if (game_phase_counter < 1130)
                    SetCutSceneCameraTarget(actor1.x, actor1.y - 0, 1);
                else if (game_phase_counter < 1380)
                    SetCutSceneCameraTarget(actor2.x + TILE_SIZE * 4f, actor2.y - TILE_SIZE * 2, 2f);
                else if (game_phase_counter < 1640)
                    SetCutSceneCameraTarget(actor1.x, actor1.y - TILE_SIZE * 2f, 2f);
                else if (game_phase_counter < 2000)
                    SetCutSceneCameraTarget(actor1.x, demonette.y - TILE_SIZE * 1f, 2f);
                else if (game_phase_counter < 2240)
                    SetCutSceneCameraTarget(actor1.x, actor1.y - TILE_SIZE * 2f, 2f);
                else if (game_phase_counter < 2300)
                    SetCutSceneCameraTarget(actor1.x, actor1.y - TILE_SIZE * 0f, 1f);
                else if (game_phase_counter < 2450)
                    SetCutSceneCameraTarget(player.x, player.y - TILE_SIZE * 2f, 2f);
                else if (game_phase_counter < 2730)
                    SetCutSceneCameraTarget(player.x + TILE_SIZE * 10f, player.y - TILE_SIZE * 2, blend(2, 1, Cx.Clamp((game_phase_counter - 2450) / 2, 0, 100)));
                else if (game_phase_counter < 2960)
                    SetCutSceneCameraTarget((player.x + actor1.x) / 2f, player.y - TILE_SIZE * 2f, 1f);
                else if (game_phase_counter < 3060)
                    SetCutSceneCameraTarget(boss.x, boss.y - TILE_SIZE * 4.0f, 2f);
                else if (game_phase_counter < 3500)
                    SetCutSceneCameraTarget((player.x + boss.x) / 2f, (player.y + boss.y) / 2f - TILE_SIZE * 2, 2f);
                else
                    SetCutSceneCameraTarget(boss.x + boss.vx * 16f, boss.y + boss.vy * 16 - TILE_SIZE * 2, 2);
                return true;
            }
            else
            {
                // Frame 1 raises the music target, resets the quitting counter to -1 (inactive),
                // spawns actor1 idle and facing left, and moves the player to y 0.
                if (game_phase_counter == 1)
                {
                    sound.SetVolumeMusicTarget(1);
                    UpdateCutScene_0_1_start_quitting_counter = -1;
                    i = GenerateActor(16, 200, 139 * TILE_SIZE, 30 * TILE_SIZE);
                    actor1 = entity[i];
                    actor1.set_status(Entity.IDLING); actor1.isLeftFacing = true;
                    actor1.default_vx = 1f; actor1.vx = 0;
                    player.set_status(Entity.IDLING); player.y = 0;
                }
                // The extra actors line up walking right from x = 100 tiles, each one further left
                // and slightly faster. The gap is 2.5 tiles, or 3.2 tiles after the
                // second-to-last. With four actors they start at 100, 97.5, 95 and 91.8 tiles.
                if (game_phase_counter == 240)
                {
                    xx = 100 * TILE_SIZE;
                    yy = 35 * TILE_SIZE;
                    for (j = 0; j < type_len; j++)
                    {
                        i = GenerateEnemyGeneric(type[j], images[j], xx, yy, 1, 1, 1f, 1);
                        e = entity[i];
                        e.isLeftFacing = false;
                        e.default_vx = 1f + j * .05f;
                        e.vx = e.default_vx;
                        xx -= TILE_SIZE * (j == type_len - 2 ? 3.2f : 2.5f);
                    }
                }
                // Each actor is found by type with GetUniqueEntityId, which returns the first slot
                // of that type, so two entries of one type would resolve to the same slot.
                if (game_phase_counter == 600)
                {
                    for (j = 0; j < type_len; j++)
                    {
                        i = GetUniqueEntityId(type[j]);
                        entity[i].set_status(Entity.IDLING);
                    }
                }
                if (game_phase_counter == 800) actor1.set_status(Entity.SPECIAL_1);
                if (game_phase_counter == 940) actor1.set_status(Entity.WALKING);

                if (game_phase_counter == 1070)
                {
                    i = GenerateActor(32, id_enemy_lilith, 110 * TILE_SIZE, 35 * TILE_SIZE);
                    actor2 = entity[i];
                    actor2.set_status(Entity.WALKING);
                    actor2.vx = actor2.default_vx = 1.5f; actor2.isLeftFacing = false;
                }
                if (game_phase_counter == 1310)
                {
                    actor2.set_status(Entity.IDLING); actor2.vx = 0;
                }
                if (game_phase_counter == 1420)
                {
                    actor1.set_status(Entity.SPECIAL_2);
                    actor1.isLeftFacing = true;
                }
                // Two demonettes appear 5 tiles to either side of actor1 and 8 tiles above, using
                // image ids id_enemy_demonette and the one after it.
                if (game_phase_counter == 1640)
                {
                    actor1.set_status(Entity.IDLING);
                    for (j = 0; j < 2; j++)
                        GenerateEnemyGeneric(ENTITY_TYPE_DEMONETTE, id_enemy_demonette + j, actor1.x + TILE_SIZE * (j == 0 ? -5 : 5), actor1.y - TILE_SIZE * 8, 1, 1, 1f, 1);
                }
                // The search starts at slot 1, then continues past the first demonette found,
                // giving the two in slot order. They are steered to 2 tiles either side of actor1,
                // half a tile above, and each releases hearts once, at 1900 and at 2020.
                if (Cx.isWithinRange(game_phase_counter, 1640, 2200))
                {
                    i = 0;
                    for (j = 0; j < 2; j++)
                    {
                        i = GetUniqueEntityIdFromIndex(ENTITY_TYPE_DEMONETTE, i + 1);
                        e = entity[i];
                        UpdateDemonetteMovementTo(ref e, actor1.x + TILE_SIZE * (j == 0 ? -2 : 2), actor1.y - TILE_SIZE / 2);
                        if ((j == 0 && game_phase_counter == 1900) || (j == 1 && game_phase_counter == 2020))
                            GenerateFloatingHearts(e.x, e.y - TILE_SIZE * 2);
                    }
                }
                if (game_phase_counter == 1990)
                    actor1.isLeftFacing = false;
                if (game_phase_counter == 2080)
                    actor1.isLeftFacing = true;
                // With RYTHM 40, actor1 turns to the other side every 20 frames and spawns hearts
                // on each turn, since sub_counter % 20 is 0 at sub_counter 0 and 20. Example:
                // frame 2160 gives sub_counter 20, so actor1 faces right and hearts appear.
                if (game_phase_counter >= 2140)
                {
                    int RYTHM = 40;
                    int sub_counter = (game_phase_counter - 2140) % RYTHM;
                    actor1.isLeftFacing = sub_counter < RYTHM / 2;
                    if (sub_counter % (RYTHM >> 1) == 0)
                        GenerateFloatingHearts(actor1.x, actor1.y - TILE_SIZE * 2.5f);
                }
                if (game_phase_counter == 2300)
                {
                    player.x = 80 * TILE_SIZE; player.y = 35 * TILE_SIZE;
                    player.set_status(Entity.IDLING);
                    player.isLeftFacing = false;
                }
                // Slot 0 is skipped by the entity update below, so the player's counter and
                // walking motion are advanced here. The status check comes before the frame
                // events, so the walk covers frames 2421 to 2670: 250 frames at 2 units, or 500
                // units.
                if (game_phase_counter > 2300)
                {
                    player.status_counter++;
                    if (player.status == Entity.WALKING)
                        player.x += player.vx;
                }
                if (game_phase_counter == 2420)
                {
                    player.vx = 2;
                    player.set_status(Entity.WALKING);
                }
                if (game_phase_counter == 2670)
                {
                    player.vx = 0;
                    player.set_status(Entity.IDLING);
                }
                // At frame 2730, actor2 and every extra actor turn to face left.
                if (game_phase_counter == 2730)
                {
                    actor2.isLeftFacing = true;
                    for (j = 0; j < type_len; j++)
                    {
                        i = GetUniqueEntityId(type[j]);
                        entity[i].isLeftFacing = true;
                    }
                }
                //------END OF ACT 1-------
                //------START OF ACT 2-------
                if (game_phase_counter == 2960)
                {
                    xx = player.x - 4 * TILE_SIZE;
                    yy = player.y - 8 * TILE_SIZE;
                    i = GenerateEnemyGeneric(ENTITY_TYPE_BOSS, id_enemy_boss, xx, yy, 300, 15, 0, 1);
                    boss = entity[i];
                    boss.vx = 0; boss.vy = 0;
                    boss.set_status(Entity.IDLING);
                }
                // From here on the boss moves only by its velocity, applied here each frame.
                if (game_phase_counter > 2960)
                {
                    boss.status_counter++;
                    boss.age_counter++;
                    boss.x += boss.vx; boss.y += boss.vy;
                }
                // The boss sinks 1 unit per frame from 3020 to 3120, then gains 0.2 per frame on
                // both axes between 3180 and 3220.
                if (game_phase_counter == 3020) boss.vy = 1;
                if (game_phase_counter == 3120) boss.vy = 0;
                if (Cx.isWithinRange(game_phase_counter, 3180, 3220))
                    { boss.vx += .2f; boss.vy += .2f; }
                if (game_phase_counter == 3200)
                    player.set_status(Entity.HURTING);
                // From frame 3200 the player is pinned to the boss position, so it is carried
                // along.
                if (game_phase_counter > 3200)
                    { player.x = boss.x; player.y = boss.y; }
                if (game_phase_counter == 3220)
                    { boss.vx = 0; boss.vy = 0; }
                //--------------
                if (game_phase_counter == 3360)
                    { boss.x = 112 * TILE_SIZE; boss.y = 50 * TILE_SIZE; }
                // The boss is moved to 112 × 50 tiles, then eased toward y = 29 tiles by blend
                // with argument 5.
                if (Cx.isWithinRange(game_phase_counter, 3360, 3500))
                    boss.y = blend(boss.y, 29 * TILE_SIZE, 5);
                if (game_phase_counter == 3500)
                { boss.isLeftFacing = true; player.isLeftFacing = true; }
                // After frame 3500 the boss accelerates up and to the left by 0.05 per frame on
                // each axis.
                if (game_phase_counter > 3500)
                { boss.vx -= .05f; boss.vy -= .05f; }
                // At frame 3560 trophy 0 is granted and the counter jumps to 7000, which starts
                // the exit fade below.
                if (game_phase_counter == 3560)
                {
                    SetTrophyWin(0);
                    game_phase_counter = 7000;
                }
                // The flash falls by 1/120 per frame until the counter reaches 120.
                if (game_phase_counter < 120)
                    flash_request = (120 - game_phase_counter) / 120.0f;
                // The exit fade starts at frame 7000, or after frame 120 whenever
                // isActActivated(5, true) is true. It starts only once, because the counter must
                // still be negative.
                if (game_phase_counter == 7000 || (game_phase_counter > 120 && isActActivated(5, true)))
                    if (UpdateCutScene_0_1_start_quitting_counter < 0)
                        UpdateCutScene_0_1_start_quitting_counter = 0;
                // Once the quitting counter is non-negative the fade keeps going on every call,
                // whatever game_phase_counter holds. Flash rises by 1/120 and music volume falls
                // by 1/100 per frame, held at zero from 100 on. At 60 the flash is 0.5 and the
                // volume 0.4. At 120 the scene ends in the same call.
                if (UpdateCutScene_0_1_start_quitting_counter >= 0)
                {
                    flash_request = UpdateCutScene_0_1_start_quitting_counter / 120.0f;
                    sound.SetVolumeMusic(Math.Max(0, (100f - UpdateCutScene_0_1_start_quitting_counter) / 100f));
                    UpdateCutScene_0_1_start_quitting_counter++;
                    if (UpdateCutScene_0_1_start_quitting_counter == 120)
                        game_phase_counter = 8000;
                }
                if (game_phase_counter == 8000)
                    return false;
                // Runs the normal update for every slot except the player, including combo timing
                // and incoming enemy spawns.
                UpdateEntitiesFromIndex(1);
                return true;
            }
        }

        /// <summary>
        /// The player walks only until frame 10, then stands. The camera centres between boss and
        /// player after frame 320.
        /// </summary>
        private bool UpdateCutScene_2_1(bool isUpdatingCamera)
        {
            Entity boss = null, player = entity[0];
            int i;
            int TILE_SIZE = map.tile_size;
            i = GetUniqueEntityId(ENTITY_TYPE_BOSS);
            if (i >= 0)
                boss = entity[i];
            if (isUpdatingCamera)
            {
                if (game_phase_counter > 320)
                {
                    UpdateCamera_CutScene_vector.X = (boss.x + player.x) / 2;
                    UpdateCamera_CutScene_vector.Y = (boss.y + player.y) / 2;
                }
                return true;
            }
            if (game_phase_counter == 1)
            {
                player.set_status(Entity.WALKING); player.vx = 3; player.vy = 0;
            }
            if (game_phase_counter < 10)
                UpdateCutScene_SarahFallAndWalking();
            if (game_phase_counter == 10)
            {
                player.set_status(Entity.IDLING); player.vx = 0;
            }
            if (game_phase_counter == 310)
            {
                // The boss spawns 21 tiles below the player at x = 205.5 tiles. Its box spans 40
                // tiles across (-20 to 20) and 15 tiles tall (-3 to 12), and its walk animation is
                // set to its end time.
                i = GenerateEnemyGeneric(ENTITY_TYPE_BOSS, id_enemy_boss, 205.5f * TILE_SIZE, player.y + 21 * TILE_SIZE, 700, 10, 0, 1);
                boss = entity[i];
                ModifyBossStatsAccordingToNewGamePlus(ref boss);
                boss.set_cbox(-20 * TILE_SIZE, -3 * TILE_SIZE, 20 * TILE_SIZE, 12 * TILE_SIZE);
                boss.vx = 0; boss.vy = 0; boss.subtype = 1;
                boss.set_status(Entity.WALKING);
                bossAnimState.SetAnimation("walk", true);
                bossAnimState.Time = bossAnimState.Animation.Duration;
            }
            // As in the other boss intros, status_counter is advanced by hand before UpdateBoss_2.
            // The scene ends at frame 780 with the boss idle.
            if (game_phase_counter > 310)
            {
                boss.status_counter++;
                UpdateBoss_2(i);
            }
            if (game_phase_counter == 780)
            {
                boss.set_status(Entity.IDLING);
                bossAnimState.SetAnimation("idle", true);
                return false;
            }
            return true;
        }

        private bool UpdateCutScene_2_2(bool isUpdatingCamera)
        {
            Entity boss = null, player = entity[0];
            int i;
            int TILE_SIZE = map.tile_size;
            i = GetUniqueEntityId(ENTITY_TYPE_BOSS);
            // Without a boss the scene ends at once, in either mode.
            if (i < 0)
                return false;
            boss = entity[i];
            if (isUpdatingCamera)
            {
                // Between frames 60 and 300 the camera centres horizontally between boss and
                // player, at the boss's start_y.
                if (game_phase_counter > 60 && game_phase_counter < 300)
                {
                    UpdateCamera_CutScene_vector.X = (boss.x + player.x) / 2;
                    UpdateCamera_CutScene_vector.Y = boss.start_y;
                }
                return true;
            }
            if (game_phase_counter > 90)
            {
                boss.status_counter++;
                UpdateBoss_2(i);
            }
            // The boss is updated from frame 91. At frame 400 a wall is destroyed through
            // ActivateTrigger_DestroyWall and the scene ends.
            if (game_phase_counter == 400)
            {
                ActivateTrigger_DestroyWall(221, 6, 1, 3, true);
                return false;
            }
            return true;
        }

        private bool UpdateCutScene_3_1(bool isUpdatingCamera)
        {
            Entity player = entity[0];
            int i, j;
            int TILE_SIZE = map.tile_size;
            if (isUpdatingCamera)
            {
                if (game_phase_counter > 200)
                {
                    UpdateCamera_CutScene_vector.X = player.x;
                    UpdateCamera_CutScene_vector.Y = player.y - TILE_SIZE * 8;
                }
                return true;
            }
            if (game_phase_counter == 1)
            {
                player.set_status(Entity.WALKING); player.vx = 3; player.vy = 0;
            }
            // The player is moved until frame 136 and set idle at 150. In between it keeps WALKING
            // status but is not moved.
            if (game_phase_counter < 137)
                UpdateCutScene_SarahFallAndWalking();
            if (game_phase_counter == 150)
            {
                player.set_status(Entity.IDLING); player.vx = 0;
            }
            if (game_phase_counter == 200)
            {
                // Four pieces spawn. Even indices go 11 tiles left of the player and odd ones 11
                // tiles right. Pieces 2 and 3 sit 5 tiles higher and 4 tiles further in, giving x
                // offsets of -11, +11, -7 and +7 tiles. The upper two get half max_hp.
                for (i = 0; i < 2 + 2; i++)
                {
                    float xx = player.x + TILE_SIZE * 11 * ((i % 2 == 0) ? -1 : 1), yy = player.y;
                    if (i >= 2)
                    {
                        xx += 4 * TILE_SIZE * (i == 2 ? 1 : -1);
                        yy -= 5 * TILE_SIZE;
                    }
                    j = GenerateEnemyGeneric(ENTITY_TYPE_BOSS, 198, xx, yy, 700, 15, 0, 1);
                    Entity boss_piece = entity[j];
                    ModifyBossStatsAccordingToNewGamePlus(ref boss_piece);
                    if (i >= 2)
                    { boss_piece.max_hp /= 2; boss_piece.hp = boss_piece.max_hp; }
                    // The loop index becomes the piece's subtype (0 to 3), which the per-frame
                    // lookup below relies on.
                    boss_piece.subtype = i;
                    boss_piece.vx = 0; boss_piece.vy = 0; boss_piece.set_status(Entity.IDLING);
                    UpdateBoss_3_ResetCollisionBox(ref boss_piece);
                }
                bossAnimState.SetAnimation("idle", true);
                bossAnimState.Time = bossAnimState.Animation.Duration;
                bossAnimState2.SetAnimation("idle", true);
                bossAnimState2.Time = bossAnimState2.Animation.Duration;
            }
            if (game_phase_counter >= 200)
            {
                // Only subtypes 0 and 1 are passed to UpdateBoss_3 each frame.
                for (j = 0; j < 2; j++)
                {
                    i = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, j);
                    entity[i].status_counter++;
                    UpdateBoss_3(i);
                }
                // Brightness ramps from black to full over 100 frames starting at
                // 360.
                float fade_alpha = Cx.Clamp((game_phase_counter - 360) / 100f, 0, 1);
                bossSkeleton.R = fade_alpha; bossSkeleton2.R = fade_alpha;
                bossSkeleton.G = fade_alpha; bossSkeleton2.G = fade_alpha;
                bossSkeleton.B = fade_alpha; bossSkeleton2.B = fade_alpha;
                // Alpha rises over 30 frames from frame 200, so the pieces are fully opaque by 230
                // while still dark. At frame 410 the colour is 0.5 and alpha is 1.
                fade_alpha = Cx.Clamp((game_phase_counter - 200) / 30f, 0, 1);
                bossSkeleton.A = fade_alpha; bossSkeleton2.A = fade_alpha;
            }
            if (game_phase_counter == 560)
                return false;
            return true;
        }

        private bool UpdateCutScene_4_1(bool isUpdatingCamera)
        {
            Entity boss = null, player = entity[0];
            int i;
            int TILE_SIZE = map.tile_size;
            i = GetUniqueEntityId(ENTITY_TYPE_BOSS);
            if (i >= 0)
                boss = entity[i];
            if (isUpdatingCamera)
            {
                if (game_phase_counter > 200 && game_phase_counter < 400)
                {
                    UpdateCamera_CutScene_vector.X = (player.x + boss.x) / 2f;
                    UpdateCamera_CutScene_vector.Y = boss.y - TILE_SIZE * 2;
                    UpdateCamera_CutScene_vector.Z = 2f;
                }
                return true;
            }
            if (game_phase_counter == 1)
            {
                player.set_status(Entity.WALKING);
                player.vx = 3;
                player.vy = 0;
            }
            // The forced background alpha is 1 up to frame 100 and falls to 0 at frame 200. At
            // frame 150 it is 0.5.
            if (game_phase_counter <= 200)
                DrawMapBackground_4_ForcedAlpha = Cx.Clamp((200 - game_phase_counter) / 100f, 0, 1);
            // The player walks until frame 139 and is set idle at 140.
            if (game_phase_counter < 140)
                UpdateCutScene_SarahFallAndWalking();
            if (game_phase_counter == 140)
            {
                player.set_status(Entity.IDLING); player.vx = 0;
            }
            // The boss spawns 3 tiles right of and 1 tile above the player, with a small box from
            // -70 to -30 in y.
            if (game_phase_counter == 200)
            {
                float xx = player.x + TILE_SIZE * 3;
                float yy = player.y - TILE_SIZE * 1;
                i = GenerateEnemyGeneric(ENTITY_TYPE_BOSS, id_enemy_boss, xx, yy, 300, 15, 0, 1);
                boss = entity[i];
                ModifyBossStatsAccordingToNewGamePlus(ref boss);
                boss.vx = 0; boss.vy = 0;
                boss.set_status(Entity.IDLING);
                boss.set_cbox(-10, -70, 10, -30);
            }
            // From frame 200 the boss gets its counters and UpdateBoss_4 each frame. At 360 it is
            // set walking and the scene ends.
            if (game_phase_counter >= 200)
            {
                i = GetUniqueEntityId(ENTITY_TYPE_BOSS);
                boss.status_counter++;
                boss.age_counter++;
                UpdateBoss_4(i);
            }
            if (game_phase_counter == 360)
            {
                boss.set_status(Entity.WALKING);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The box spans 3 tiles across, from 6 tiles above the origin to 4 tiles below. Facing
        /// left gives -1 to +2 tiles in x, and facing right mirrors it to -2 to +1, so it must be
        /// reset whenever isLeftFacing changes.
        /// </summary>
        private void GenerateGreaterLilith_ResetCollisionBox(ref Entity e)
        {
            int TILE_SIZE = map.tile_size;
            int rising_height = -TILE_SIZE * 6;
            int height = TILE_SIZE * 4;
            if (e.isLeftFacing)
                e.set_cbox(-TILE_SIZE * 1, rising_height, TILE_SIZE * 2, height);
            else
                e.set_cbox(-TILE_SIZE * 2, rising_height, TILE_SIZE * 1, height);
        }

        /// <summary>
        /// Spawns a boss with image 198 and subtype 3, sets its facing before the collision box so
        /// the box matches, and returns the new slot. Its idle animation goes on bossAnimState2,
        /// not bossAnimState, starting at the animation's end time.
        /// </summary>
        private int GenerateGreaterLilith(float x, float y, bool isLeftFacing, int max_hp, int damage)
        {
            int i;
            Entity boss;
            Spine.AnimationState anim2 = bossAnimState2;
            i = GenerateEnemyGeneric(ENTITY_TYPE_BOSS, 198, x, y, max_hp, damage, 0, 1);
            boss = entity[i];
            boss.isLeftFacing = isLeftFacing;
            GenerateGreaterLilith_ResetCollisionBox(ref boss);
            boss.vx = 0; boss.vy = 0; boss.subtype = 3;
            boss.set_status(Entity.IDLING);
            anim2.SetAnimation("idle", true);
            anim2.Time = anim2.Animation.Duration;
            return i;
        }
    }
}
