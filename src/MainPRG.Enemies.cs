using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;

namespace AmazingPrincessSarah
{
    /// <summary>
    /// Amazing Princess Sarah
    /// </summary>
    public partial class MainPRG : Microsoft.Xna.Framework.Game
    {
        #region Code
        /// <summary>
        /// Generate some particles following the ground
        /// </summary>
        /// <param name="x">Horizontal position</param>
        /// <param name="y">Vertical position</param>
        /// <param name="base_angle">Base angle of particle generation</param>
        /// <param name="n">Number of particles</param>
        /// <param name="speed">Speed of particles</param>
        /// <param name="isSolidStoppable">Falling bricks are stopped by solid blocks</param>
        private void GenerateEarthParticles(float x, float y, int base_angle, int n, float speed, bool isSolidStoppable)
        {
            for (int i = 0; i < n; i++)
            {
                //Choose the angle
                float angle = MathHelper.ToRadians(Cx.Rand(90) + base_angle);
                //Get the speed components related to the angle
                float vx_mult = (float)Math.Cos(angle), vy_mult = (float)Math.Sin(angle);
                //Add a little randomization to speed
                float vel = (Cx.Rand(10) / 5f + 1) * speed;

                //Reserve a new entity
                int n_entity = GenerateEntityGeneric(ENTITY_TYPE_PARTICLE, 32, x, y-2, vx_mult * vel, vy_mult * vel, id_particle_snow, 8, 0);

                //Check if there was a free index
                if (n_entity >= 0)
                {
                    //Assing the duration to this particle
                    entity[n_entity].duration = 30 + Cx.Rand(30);
                    // extra carries isSolidStoppable to the particle as 1 or 0.
                    entity[n_entity].extra = (isSolidStoppable ? 1 : 0);
                }
            }
        }

        /// <summary>
        /// Activate the screen shaking
        /// </summary>
        /// <param name="nFrames">Number of frames to do the shaking</param>
        private void ActivateScreenShake(int nFrames)
        {
            //Set the counter to the time to be shaking
            UpdateCamera_shake_counter = nFrames;
        }

        private void UpdateEntityFalling_UpdateSmoke(ref Entity e)
        {
            //If falls from a large height produces smoke upon landing
            float intensity = e.vy * Math.Max(1, (e.cbox_x2 - e.cbox_x1) / 8f);
            if (e.status != Entity.WALKING && e.vy > 0.5f)
            {
                // Sound 11 is for landings faster than 4 pixels per frame, and sound 12 is for
                // softer ones.
                sound.PlaySoundFX(e.vy > 4 ? id_enemy_bounce_A_sound : id_enemy_bounce_B_sound, false);
                if (e.status == Entity.DYING && e.type == ENTITY_TYPE_FATTY)
                {
                    GenerateBloodParticles(e.x, e.y, e.vx > 0 ? 60 : 120, 50);
                }
                else
                {
                    GenerateSmokeParticles(e.x, e.y, intensity);
                }
                // The screen shakes for 4 frames on every landing that passes the checks above.
                ActivateScreenShake(4);
            }
        }

        private void UpdateEntityFalling(ref Entity e)
        {
            //Move on x
            if (!isEntityAgainstWall(ref e, e.isLeftFacing))
            {
                e.x += e.vx;
            }
            else
            {
                e.x += 0;
                // A thrown phantom armour that hits a wall while not rising shatters here. The
                // method returns because the entity has already been removed.
                if(e.status == Entity.THROWN && e.vy >= 0)
                {
                    UpdateThrownEnemyOnImpact(ref e);
                    return;
                }
            }

            // The position moves with the speed from before gravity is added this frame.
            e.y += e.vy;
            //Increase gravity effect (bird slower upwards)
            e.vy += GRAVITY * ((e.status == Entity.WALKING && e.vy < 0) ? 0.5f : 1f);
            if (e.vy > MAX_GRAVITY)
            {
                e.vy = MAX_GRAVITY;
            }

            //If is not in the air
            if (e.status != Entity.WALKING)
            {
                // Speeds under 0.05 are snapped to zero, because subtracting 0.02 from a speed
                // smaller than 0.02 would flip the direction.
                if (Math.Abs(e.vx) > 0.05f)
                {
                    //Holding for the air friction, keep horizontal speed decreasing over time
                    e.vx -= Math.Sign(e.vx) * 0.02f;
                }
                else
                {
                    e.vx = 0f;
                }
            }

            //If it has landed
            if (!isEntityFalling(ref e) && e.vy >= 0)
            {
                // This shatters before the landing smoke and rebound. Nothing after it may touch e
                // once it has been removed.
                if (e.status == Entity.THROWN)
                {
                    UpdateThrownEnemyOnImpact(ref e);
                    return;
                }

                // This must run before the rebound changes vy, because the smoke and sound read
                // the landing speed.
                UpdateEntityFalling_UpdateSmoke(ref e);

                //Use this opportunity to rebound (heavier objects don't rebound as much)
                if (Math.Abs(e.vy) > 4f && e.status != Entity.WALKING)
                {
                    // The rebound only happens above 4 pixels per frame. For example, vy = 6
                    // rebounds at -3, or at -1.2 for a phantom armour type. Slower landings stop
                    // dead.
                    e.vy *= (e.type == ENTITY_TYPE_PHANTOM_ARMOUR ? -0.2f : -0.5f);
                }
                else
                {
                    e.vy = 0f;
                    // This snaps down to a multiple of 16. For example, y = 37.5 becomes 32.
                    e.y = e.y - (e.y % 16);
                    e.vx = e.vx - Math.Sign(e.vx) * 0.05f;
                }
            }

            //Is against a roof
            if (isEntityAgainstRoof(ref e) && e.vy < 0)
            {
                e.vy = 0f;
            }

            //Is against wall while falling
            if (isEntityAgainstWall(ref e, e.vx < 0) && !isEntityFalling(ref e))
            {
                e.vx = 0f;
            }
        }

        private float GetLiftedHeight(ref Entity e)
        {
            int height_object = 40;

            if ((e.status &  Entity.IDLING) != 0)
            {
                // The bob cycle lasts 40 frames. The frame index runs 0, 1, 2, 3 and is folded to
                // 0, 1, 2, 1, which gives offsets of -2, -1, 0 and -1. For example, a
                // status_counter of 35 gives 3, which folds to 1.
                int lift_frame = (e.status_counter / 10) % 4;
                if (lift_frame > 2)
                {
                    lift_frame = 4 - lift_frame;
                }

                if (lift_frame == 0)
                {
                    height_object -= 2;
                }
                else if (lift_frame == 1)
                {
                    height_object--;
                }
            }
            else if((e.status & Entity.JUMPING) != 0)
            {
                //When the bomb is walking the final height is somewhere between
                height_object += (e.vy > 0 ? 4 : 6);
            }

            // A smaller height_object gives a larger y, so the lifted item sits lower on screen.
            return e.y - height_object;
        }

        /// <summary>
        /// Try to find a safe height to the thrown entity, so it doesn't fall inside solid blocks.
        /// </summary>
        /// <param name="son">The entity that is being thrown</param>
        /// <param name="father">Sarah, holding the entity up</param>
        private void SetSafeThrownPosition(ref Entity son, ref Entity father)
        {
            // The son starts at the father's y and rises one pixel per pass until it reaches the
            // lifted height or a roof zeroes vy. The loop always runs at least once, so a son
            // entering with vy == 0 is checked only once.
            son.y = father.y;

            //Decrease height up to the lifted height until the son hits something, while being reasonably safe
            do
            {
                //Check if this height placed son against a block
                if (isEntityAgainstRoof(ref son))
                {
                    //Stop vertical movement
                    son.vy = 0;
                }
                //Decrease the son height
                else
                {
                    son.y -= 1;
                }

                //It this is out of reach already, turn off falling and keep it safe
            } while (son.y > GetLiftedHeight(ref father) && son.vy != 0);

            //Check if this position placed son against a block
            if (isEntityAgainstWall(ref son, son.isLeftFacing))
            {
                //Stop horizontal movement
                son.vx = 0;
            }
        }

        private bool isTeleportTargetAllowed_isValidTarget(int x, int y)
        {
            const int h = 2;
            // A target is valid when the tile at the point and the tile below are not solid, and
            // the tile h rows down is walkable. That walkable row becomes the destination returned
            // by the caller.
            int tile_size = map.tile_size;
            //Check if the position is not inside a block (we also need to check below when using y positions along tiles)
            return (!map.isSolidTile(map.GetTileAtPositionPixel(x, y))
                   && !map.isSolidTile(map.GetTileAtPositionPixel(x, y + tile_size))
                   && !isTileNotWalkable(x, y + tile_size * h, false));
        }

        /// <summary>
        /// Check if the entity teleport can be activated at the current
        /// location, in the requested direction
        /// </summary>
        /// <param name="e">Entity to be transported</param>
        /// <param name="isTeleportingUp">Teleporting up or down</param>
        /// <param name="res_y">Output teleport destination</param>
        /// <returns>True if teleporting is allowed at the current position</returns>
        private bool isTeleportTargetAllowed(ref Entity e, bool isTeleportingUp, out int res_y)
        {
            int current_x, current_y;

            int tile_size = map.tile_size;

            //Tile of the current height
            current_x = (int)e.x;
            current_y = (int)e.y;

            //Set limit heights (the zombies can't leave the ground floor) 
            float limit_top = 5 * tile_size;
            float limit_bottom = (map.Height() - 5) * tile_size;

            //Is teleporting up
            if (isTeleportingUp)
            {
                //Search in the 4 lines above
                current_y -= 4 * tile_size;
                // The limit is checked before the step, so the last candidate can be one tile past
                // limit_top. The first candidate is 5 tiles above the entity.
                while (current_y >= limit_top)
                {
                    //Go to next height
                    current_y -= tile_size;

                    //Check if this is a valid target
                    if (isTeleportTargetAllowed_isValidTarget(current_x, current_y))
                    {
                        // Adding 2 tiles moves the result onto the walkable row that was checked.
                        // On failure res_y is 0, so only the return value tells success.
                        res_y = current_y + (2 * tile_size);
                        return true;
                    }
                }
            }
            //Teleporting down
            else
            {
                //Go down until the safe level
                while (current_y <= limit_bottom)
                {
                    //Go to next height
                    current_y += tile_size;

                    //Check if this is a valid target
                    if (isTeleportTargetAllowed_isValidTarget(current_x, current_y))
                    {
                        res_y = current_y + (2 * tile_size);
                        return true;
                    }
                }
            }

            //Not possible to teleport here
            res_y = 0;
            return false;
        }


        private void UpdateThrownEnemyOnImpact_GenerateSkeletonBones(ref Entity e)
        {
            //Throw some bones
            for (int i = 1; i <= 3; ++i)
            {
                // Three bones are made, at x offsets -16, 0 and +16. Each gets subtype i and a
                // faster vx and upward speed as i grows.
                int n = GenerateEntityGeneric(e.type, i, e.x - 32 + (16 * i), e.y - e.vy, e.vx * 0.3f * i, -i, e.bob_id, 0, 0);
                if (n >= 0)
                {
                    //Get easier name
                    Entity bone = entity[n];

                    bone.set_status(Entity.DYING); //activate it
                    int half_width = (int)((Math.Abs(e.vx * 2) + 1));
                    // The box width follows the impact speed. For example, vx = 3 gives half_width 7
                    // and a box from -7 to 7.
                    bone.set_cbox(-half_width, -4, half_width, 0); //reduce box length

                    // The bone is pushed one pixel at a time away from its direction of travel
                    // until it is clear of the wall.
                    while (isEntityAgainstWall(ref bone, bone.vx < 0))
                    {
                        bone.x += (bone.vx < 0 ? 1 : -1);
                    }
                }
            }
        }

        private void UpdateThrownEnemyOnImpact_GenerateThrowableObjectFragments_GenerateIceFragments(ref Entity e)
        {
            //Check how many ice particles
            for (int i = 0; i < 50; i++)
            {
                //Check random x and y speed
                float vy = e.vy * 0.7f + (Cx.Rand(40) / 20f - 1);
                // The vertical speed is negated when passed on, so a fall ending downwards sends
                // the ice upwards.
                float vx = e.vx * (Cx.Rand(200) / 100f - 0.5f);

                //Reserve a new entity to be rain particle
                int n = GenerateEntityGeneric(ENTITY_TYPE_PARTICLE, 16, e.x, e.y - 4, vx, -vy, id_particle_snow, 0, 0);
                if (n >= 0)
                {
                    //Assing the duration to this particle
                    entity[n].duration = 60 + Cx.Rand(60);
                }
            }
        }

        private void UpdateThrownEnemyOnImpact_GenerateThrowableObjectFragments(ref Entity e)
        {
            //Emit the fragments
            for (int i = 1; i <= 4; ++i)
            {
                //Emit the fatty pieces with related forces to fat thrown speed
                int n = GenerateEntityGeneric(e.type, i, e.x, e.y, e.vx * 0.3f * i, -i, e.bob_id, 0, 0);
                if (n >= 0)
                {
                    //Get easier name
                    Entity fragment = entity[n];

                    fragment.set_status(Entity.DYING); //Activate it
                }
            }

            //Snowhero's fragments can create ice fields!
            if (actual_castle == 2)
            {
                UpdateThrownEnemyOnImpact_GenerateThrowableObjectFragments_GenerateIceFragments(ref e);
            }
        }

        private void UpdateThrownEnemyOnImpact_GenerateZombieBloodParticles(ref Entity e)
        {
            const int particle_count = 3;

            //Get the basic parameters of size and rotation
            for (float oy = 4; oy <= 12; oy+=4)
            {
                float y = e.y + oy;
                float ox;

                GenerateLiquidParticles(8, e.x - 20, y, 2, particle_count);
                for (ox = -16; ox < 20; ox+=4)
                {
                    GenerateLiquidParticles(8, e.x + ox, y, 1, particle_count);
                }
                GenerateLiquidParticles(8, e.x + ox, y, 3, particle_count);
            }
        }

        private void UpdateThrownEnemyOnImpact_GenerateBatBloodParticles(ref Entity e)
        {
            const int particle_count = 3;

            //Get the basic parameters of size and rotation
            for (float oy = 8; oy < 20; oy += 4)
            {
                float y = e.y + oy;

                if (e.vy < 0)
                {
                    GenerateLiquidParticles(8, e.x, y, 3, particle_count);
                }
                else
                {
                    GenerateLiquidParticles(8, e.x, y, 1, particle_count);
                }
            }
        }

        private void UpdateThrownEnemyOnImpact_GenerateDemonetteExplosion(ref Entity e)
        {
            GenerateAoeDamage(e.x, e.y, 213, 5, false, e.level);
            // Only the explosion sets the flash. The area does not hurt Sarah and is not
            // level-scaled.
            flash_request = 1f;
        }

        private void UpdateThrownEnemyOnImpact_GenerateArcherSmokeAndArrows(ref Entity e)
        {
            const int particle_count = 3;

            //Check height above skull
            for (float oy = -16; oy <= -8; oy += 4)
            {
                float y = e.y + oy;
                float ox;

                //Check all the horizontal positions around the archer
                GenerateSmokeParticles(e.x - 20, y, particle_count);
                for (ox = -16; ox < 20; ox += 4)
                {
                    GenerateSmokeParticles(e.x + ox, y, particle_count);
                }
                GenerateSmokeParticles(e.x + ox, y, particle_count);
            }

            //Generate the crazy crossbow
            for (int i = 0; i < 4; ++i)
            {
                // The four arrows use i - 1.5, which gives -1.5, -0.5, 0.5 and 1.5. They spread at
                // x offsets -24, -8, 8 and 24 with matching horizontal speeds.
                int n = GenerateEntityGeneric(128, 0, e.x + 16 * (i - 1.5f), e.y - 16, 1f * (i - 1.5f), -4, id_arrow, 8, 4);
                if (n >= 0)
                {
                    entity[n].set_status(Entity.THROWN);
                    // The level is copied so the arrow damage scales by 1.3^(level-1) in
                    // GetThrownEnemyDamage.
                    entity[n].level = e.level;
                }
            }
        }

        private void UpdateThrownEnemyOnImpact_GenerateFireElementalFlamesParticles(ref Entity e)
        {//Get the basic parameters of size and rotation
            bool isLeftFacing;
            int i;
            int tx;
            float vy, vx;

            //The flame disappears after some time being thrown
            for (i = 0, tx = 0; i < 2; i++)
            {
                //Invert dir here
                isLeftFacing = !(i == 0) ^ e.isLeftFacing;

                //Check random x and y speed
                vy = -(Cx.Rand(5) / 5f) - 1;

                //Reserve a new entity
                int n = GenerateFlame(e.x - 16 + tx * 16, e.y, isLeftFacing ? -1f : 1f, vy, e.level);
                if (n >= 0)
                {
                    entity[n].set_status(Entity.THROWN);
                }
            }

            //Play sound effect
            sound.PlaySoundFX(id_flames_sound, false);
        }

        private void RemoveEntityAndResetSeeder(ref Entity e)
        {
            //Make the seeder reset, because this thing will be dead!
            if (e.seeder >= 0)
            {
                // Clearing the son link lets the seeder spawn again. Type 0 is how this file
                // removes an entity.
                entity[e.seeder].son = -1;
            }

            e.type = 0;
        }

        private void UpdateThrownEnemyOnImpact(ref Entity e)
        {
            //Skeleton
            if (e.type == ENTITY_TYPE_SKELETON)
            {
                UpdateThrownEnemyOnImpact_GenerateSkeletonBones(ref e);
            }

            //Zombie
            if (e.type == ENTITY_TYPE_ZOMBIE)
            {
                UpdateThrownEnemyOnImpact_GenerateZombieBloodParticles(ref e);
            }

            //Skeleton Archer
            if (e.type == ENTITY_TYPE_ARCHER)
            {
                UpdateThrownEnemyOnImpact_GenerateArcherSmokeAndArrows(ref e);
            }

            //Bat
            if (e.type == ENTITY_TYPE_BAT)
            {
                UpdateThrownEnemyOnImpact_GenerateBatBloodParticles(ref e);
            }

            //Place holding demonette for actual phase
            if (e.type == ENTITY_TYPE_DEMONETTE)
            {
                UpdateThrownEnemyOnImpact_GenerateDemonetteExplosion(ref e);
            }

            //Fire spirit
            if (e.type == ENTITY_TYPE_FIRE_ELEMENTAL)
            {
                UpdateThrownEnemyOnImpact_GenerateFireElementalFlamesParticles(ref e);
            }

            //Bombs
            if ((e.type & (ENTITY_TYPE_BOMB | ENTITY_TYPE_BOMBERBEAST)) != 0)
            {
                GenerateBombExplosion(ref e);
            }

            //Fatty
            if (e.type == ENTITY_TYPE_FATTY)
            {
                //Both zombie and skeleton
                UpdateThrownEnemyOnImpact_GenerateZombieBloodParticles(ref e);
                UpdateThrownEnemyOnImpact_GenerateSkeletonBones(ref e);
            }

            //Flying Armor
            if (e.type == ENTITY_TYPE_PHANTOM_ARMOUR)
            {
                UpdateThrownEnemyOnImpact_GenerateSkeletonBones(ref e);
            }

            //Type is an object, not enemy!
            if (e.type == ENTITY_TYPE_THROWABLE)
            {
                UpdateThrownEnemyOnImpact_GenerateThrowableObjectFragments(ref e);
            }

            //Check if is a Sarah's ghost, no scoring
            if (e.type == ENTITY_TYPE_GHOST)
            {
                // A ghost returns before the energy drop, the sound and the removal, so this
                // method does not remove it.
                return;
            }

            //A fifth of the energy of the enemy killed is poured on the ground after death
            //but only for the hard mode
            if (actual_newgame == 7)
            {
                // This is integer division, so max_hp below 5 drops nothing. For example, max_hp
                // 23 drops 4.
                int lightning_stone_energy = e.max_hp / 5;
                if (lightning_stone_energy > 0)
                {
                    GenerateBonusEnergy(e.x, e.y - 16, e.vx * 0.5f, -4, lightning_stone_energy);
                }
            }

            //Don't play impact sound if IS any kind of bomb
            if ((e.type & (ENTITY_TYPE_BOMB | ENTITY_TYPE_BOMBERBEAST | 2)) == 0)
            {
                //Fragged snowmen make a different sound effect
                if (e.type == ENTITY_TYPE_THROWABLE && actual_castle == 2)
                {
                    sound.PlaySoundFX(id_crystal_broken_sound, false);
                }
                //Fatty makes bolder sounds when falling
                else if ((e.type & (ENTITY_TYPE_ZOMBIE | ENTITY_TYPE_BAT | ENTITY_TYPE_FATTY)) != 0)
                {
                    //Doubling sound
                    for (int i = 0; i < (e.type == ENTITY_TYPE_FATTY ? 3 : 1); ++i)
                    {
                        sound.PlaySoundFX(id_zombie_impact_sound, false);
                    }
                }
                //General impacts
                else
                {
                    sound.PlaySoundFX(id_enemy_impact_when_thrown_sound, false);
                }
            }

            RemoveEntityAndResetSeeder(ref e);
        }

        private bool isZombieTeleporting(ref Entity e)
        {
            // 50331648 is 16777216 + 33554432, the two teleport statuses set when a zombie goes up
            // or down.
            return (e.type == ENTITY_TYPE_ZOMBIE && (e.status & 50331648) != 0);
        }

        private bool isBombExploding(ref Entity e)
        {
            return (e.type == ENTITY_TYPE_BOMB && e.status == Entity.SPECIAL_1);
        }

        private bool hasWings(ref Entity e)
        {
            // The winged types are 256, 16384 and 65536. They count as flying only while status
            // bit 64 is set.
            return ((e.type & (256|16384|65536)) != 0);
        }

        private bool isEnemyFlying(ref Entity e)
        {
            return (hasWings(ref e) && (e.status & Entity.WALKING) != 0);
        }

        private bool isEnemySeeingSarah(ref Entity e)
        {
            Entity s = entity[0];
            //Check if enough vertical allignment between the entities and if Sarah is at the right side, according to isLeftFacing
            return (Math.Abs(s.y - e.y) < map.tile_size * 4) && ((e.isLeftFacing) ^ (s.x > e.x));
        }

        private bool isCarryingFatty(ref Entity e)
        {
            // Only Sarah's son is checked; e is not used.
            Entity s = entity[0];
            return (s.son >= 0 && entity[s.son].type == ENTITY_TYPE_FATTY);
        }

        private bool isDemonetteLifted(ref Entity e)
        {
            return (e.status == Entity.LIFTED && e.type == ENTITY_TYPE_DEMONETTE);
        }

        private bool isGhostThrown(ref Entity e)
        {
            return (e.status == Entity.THROWN && e.type == ENTITY_TYPE_GHOST);
        }

        private bool isFragmentOfThrowableObject(ref Entity e)
        {
            return (e.type == ENTITY_TYPE_THROWABLE && e.subtype < 16);
        }

        private bool willArrowHitEntity(float x, float y, float vx, float vy, ref Entity target)
        {
            // The flight is simulated by reserving a real entity slot and stepping it to the end
            // within a single frame. The slot is always freed by setting type to 0. With no free
            // slot the answer is false, so the archer does not shoot.
            Entity p;

            //Try to reserve a test arrow
            int n = GenerateArrow(x, y, vx, vy, 1);
            if (n < 0)
            {
                return false;
            }

            //Get an easier name
            p = entity[n];

            //Check if the arrow is going anywhere at all
            while (isOnscreen(p.x, p.y, 320))
            {
                //Update the position
                p.vy += GRAVITY;
                p.x += p.vx;
                p.y += p.vy;

                //Check if it touches the target
                if (Entity.areColliding(ref p, ref target))
                {
                    p.type = 0;
                    return true;
                }
            }

            //It reached the world limits no Sarah, turn it off
            p.type = 0;
            return false;
        }

        private void RemoveFlyingEnemyFromWall(ref Entity bat)
        {
            Entity player = entity[0];

            // Each pass halves the distance to Sarah. For example, 64 pixels becomes 32, then 16.
            // The search ends once there is no wall or the entity is within 1 pixel.
            while (isEntityAgainstWall(ref bat, false) || isEntityAgainstWall(ref bat, true))
            {
                //Go in the direct path to Sarah until there are no walls around
                bat.x = (bat.x + player.x) / 2;
                bat.y = (bat.y + player.y) / 2;

                //When already reached close to the target, stop the search, that is impossible
                if ((Math.Abs(bat.x - player.x) + Math.Abs(bat.y - player.y)) < 1)
                {
                    return;
                }
            }
        }

        private int GetEnemyExpPoints(ref Entity e)
        {
            //Don't give points for the ghost!
            if (isGhostOfSarah(ref e))
            {
                return 0;
            }

            //The bonus is bigger with the combo counter, and per enemy level
            int base_multiplier = (int)Math.Pow(2, e.level - 1) * (combo_counter + 1);

            //Different rewards according to the enemy type
            switch (e.type)
            {
                case 16: return base_multiplier * 100; //SKELETON
                case 32: return base_multiplier * 200; //ZOMBIE
                case 64: return base_multiplier * 150; //ARCHER
                case 256: return base_multiplier * 30; //BAT (poor)
                case 512: return base_multiplier * 300; //BOMBER BEAST
                case 2048: return base_multiplier * 200; //FIRE ELEMENTAL
                case 8192: return base_multiplier * 500; //FATTY
                case 32768: return base_multiplier * 400; //FLYING ARMOR
                case 16384: return base_multiplier * 300; //DEMONETTE
                case ENTITY_TYPE_GHOST: return base_multiplier * 400; //GHOST
                case ENTITY_TYPE_TRIGGER: return 500 + (actual_castle * 200); //SECONDARY BOSS 33554432
                // Bosses ignore level and combo. At castle 1 this gives 7000, and at castle 3 it
                // gives 11000 / 2 = 5500.
                case 524288: return (5000 + (actual_castle * 2000)) / (actual_castle == 3 ? 2 : 1); //PRIMARY BOSS
                default: return 0; //Not recognized
            }
        }

        private float GetThrownEnemyDamage(ref Entity e)
        {
            // This uses the enemy level, not the player level. Level 3 gives 1.69, so a thrown
            // fatty deals about 84.5.
            float mult_battle = (float)Math.Pow(1.3f, (e.level - 1));
            // The player level is capped at 78. That level gives about 1.05^77 ≈ 42.8, so an ice
            // block tops out near 642.
            float mult_player = (float)Math.Pow(1.05f, Math.Min(exp_level, 78) - 1);

            //Different rewards according to the enemy type
            switch (e.type)
            {
                case 16: return mult_battle * 5; //SKELETON
                case 32: return mult_battle * 10; //ZOMBIE
                case 64: return 0; //ARCHER
                case 128: return mult_battle * 5; //ARROW
                case 256: return mult_battle * 2; //BAT (poor)
                case 512: return 0; //BOMBER BEAST
                case 1024: return 0; //TIMED BOMB
                case 2048: return mult_battle * 5; //FIRE ELEMENTAL
                case 4096: return mult_battle * 10; //FIRE FLAMES
                case 8192: return mult_battle * 50; //FATTY
                case 32768: return mult_battle * 40; //FLYING ARMOR
                case 16384: return mult_battle * 5; //DEMONETTE
                case ENTITY_TYPE_GHOST: return mult_battle * 10; //GHOST
                case 524288: return mult_battle * 30; //PRIMARY BOSS
                case ENTITY_TYPE_THROWABLE: //THROWABLE OBJECTS
                    //There is a big difference between the throwable objects
                    switch (e.subtype)
                    {
                        case 64: return mult_player * 8; //TREE TRUNK
                        case 128: return mult_player * 10; //BIG ROCK
                        case 256: return mult_player * 15; //ICE BLOCK
                        default: return mult_player * 4; //LITTLE ROCK
                    }
                case 8: //AREA OF DAMAGE
                    return mult_battle * e.damage;
                default: return 0; //Nothing to do here
            }
        }

        private void GenerateAoeDamage(float x, float y, int radius, int damage, bool isDamagingSarah, int level)
        {
            if (isDamagingSarah)
            {
                // Only areas that hurt Sarah scale here, and the result is truncated. For example,
                // damage 10 at level 3 gives (int)22.5 = 22.
                damage = (int)(damage * Math.Pow(1.5f, (level - 1)));
            }

            //Create a new area of damage
            int n = GenerateEntityGeneric(8, 0, x, y, 0.1f, 0.1f, 16, radius, damage);
            if (n >= 0 && !isDamagingSarah)
            {
                //Mark this as enemy's AOE
                entity[n].status = Entity.THROWN;
                entity[n].disable_collision();
                entity[n].level = level;
            }
        }

        private void GenerateBombAoeDamage(ref Entity e)
        {
            //Thrown bombs have a bigger radius and damage than regular bombs
            bool isRegularBomb = (e.status != Entity.THROWN);
            GenerateAoeDamage(e.x, e.y, isRegularBomb ? 24 : 64, isRegularBomb ? 10 : 40, isRegularBomb, e.level);
        }

        private void DestroyTilesOnBombExplosion(ref Entity e, int min_tile_x, int min_tile_y, int max_tile_x, int max_tile_y)
        {
            const int width = 3;
            //Destroy the tiles when the bomb explodes, mainly to make the hidden passages of level 5-3 more visible
            int tx, h;
            float tile_size = map.tile_size;
            // This centres a 3-tile strip on the bomb. For example, x = 100 with 16-pixel tiles
            // gives 6.25 - 1.5 = 4.75, so tx is 4 and tiles 4 to 6 are destroyed.
            float bomb_left_corner = (e.x / tile_size) - (width * 0.50f);

            //Keep within the X range allowed
            if (bomb_left_corner < min_tile_x)
            {
                // When clamped, the left corner is set width/2 + 1 = 2 tiles inside the bound, not
                // onto the bound itself.
                bomb_left_corner = min_tile_x + (width / 2) + 1;
            }
            if (bomb_left_corner > max_tile_x)
            {
                bomb_left_corner = max_tile_x - (width / 2) - 1;
            }

            tx = (int)bomb_left_corner;

            //Change the Y range in the tile map
            h = (int)(e.y / tile_size);
            // last_h is exclusive, so the bomb row and the row below it are cleared. The height
            // passed on is last_h - h.
            int last_h = h + 1;

            if (h < min_tile_y)
            {
                h = min_tile_y;
            }
            if (last_h > max_tile_y + 1)
            {
                last_h = max_tile_y + 1;
            }
            ActivateTrigger_DestroyWall(tx, h, width, last_h - h, true);
        }

        private void UpdateLiftedEntity(ref Entity e)
        {
            //Get the info about Sarah's entity
            Entity h = entity[e.father];

            //Set the item position to the same Sarah center p
            e.x = h.x;
            e.y = GetLiftedHeight(ref h);
            // The lifted item copies Sarah's facing so it turns with her.
            e.isLeftFacing = h.isLeftFacing;
        }

        private void UpdateDemonetteMovementTo(ref Entity e, float x, float y)
        {
            const float center_distance = 4f;

            int tile_size = map.tile_size;
            e.isLeftFacing = x < e.x;

            // For example, level 2 gives a spring of 1.0.
            float spring = 0.7f + (e.level * 0.15f);

            if (Math.Abs(x - e.x) > tile_size)
            {
                // The aim point is 4 tiles beyond the target, on the far side from the entity.
                // There is no horizontal move within one tile.
                e.x = blend(e.x, (x + tile_size * (x < e.x ? -center_distance : center_distance)), spring);
            }

            e.y = blend(e.y, y, spring);
        }

        private void UpdateEnemyGeneric(int entity_id) //Most of all enemies
        {
            //Initialize some info
            bool isAgainstWall = false;

            //Get easier names
            Entity e = entity[entity_id];
            Entity s = entity[0];

            int tile_size = map.tile_size;

            //When teleport comes to its end, the enemy leaves the insect mode
            if (e.status == Entity.APPEARING && e.status_counter == 60)
            {
                e.set_status(Entity.WALKING);
            }

            //Baby bat
            if (e.status == Entity.WALKING && e.type == ENTITY_TYPE_BAT)
            {
                //Move straight away
                e.x += e.vx;

                //Increase and decrease its vertical position
                e.y = e.start_y + ((float)Math.Sin(e.status_counter / 10f) * tile_size);

                //Check if not far from the camera
                if (!isOnscreen(e.x, e.y, tile_size * 8))
                {
                    RemoveEntityAndResetSeeder(ref e);
                    return;
                }
            }
            //Demonette
            else if (e.status == Entity.WALKING && e.type == ENTITY_TYPE_DEMONETTE)
            {
                //Ignore this right in the last trigger
                if (game_phase != 3)
                {
                    //Increase and decrease its vertical position, get close to Sarah
                    UpdateDemonetteMovementTo(ref e, s.x, s.y - 4 * tile_size);

                    //It doesn't throw a bomb just after appearing
                    if (e.status_counter > 30)
                    {
                        //Check if the demonette will try to go with high speed against Sarah
                        float height_ratio = Math.Abs(s.x - e.x) / Math.Abs(s.y - e.y);
                        if (Cx.isWithinRange(height_ratio, 0.9f, 1.1f) && e.y < s.y)
                        {
                            //Make it throw a bomb!
                            e.set_status(Entity.FIRING);

                            //Horizontal speed directed to Sarah, constant speed
                            e.vx = e.isLeftFacing ? 5 : -5;
                            //Negative vertical speed

                            e.vy = -(float)Math.Abs((double)e.vx);
                            sound.PlaySoundFX(id_enemy_charging_sound, false);
                        }
                    }
                }
            }
            //Ghost of Friend
            else if (e.status == Entity.WALKING && e.type == ENTITY_TYPE_GHOST)
            {
                //The direction is the same as Sarah
                e.isLeftFacing = s.x < e.x;

                //We just need to check one case. There will be no destructive collision
                if (e.isLeftFacing == (s.isLeftFacing))
                {
                    //Close horizontal position
                    if (Math.Abs(s.x - e.x) > tile_size)
                    {
                        e.x = blend(e.x, (s.x + tile_size * (s.x < e.x ? - 4 : 4)), 0.7f);
                    }

                    //Increase and decrease its vertical position
                    e.y = blend(e.y, s.y, 0.7f);
                }
            }
            //Any other walking enemy
            else if (e.status == Entity.WALKING)
            {
                // Only types with bit 16 may jump at walls or edges. Any other type always turns,
                // which matches the jump start check further down.
                bool must_turn = (e.type & ENTITY_TYPE_SKELETON) == 0;

                //Check if the archer is ready to shoot
                if (e.type == ENTITY_TYPE_ARCHER && e.status_counter > (30 - (2 * (Math.Pow(2, e.level - 1)))) && isOnscreen(e.x, e.y, 0))
                {
                    //Check if Sarah is in the targeting position and very close
                    if (Math.Abs(e.y - s.y) < (tile_size * 10))
                    {
                        //Choose the gun position
                        if (willArrowHitEntity(e.x + (e.isLeftFacing ? -16 : 16), e.y - 40, e.isLeftFacing ? -4 : 4, -4, ref s))
                        {
                            //The wait period has come to its end, start the fire!
                            e.set_status(Entity.FIRING);
                        }
                    }
                }

                //Check if some fireball is ready to be released
                if (e.type == ENTITY_TYPE_FIRE_ELEMENTAL && e.status_counter > 120 && isEnemySeeingSarah(ref e))
                {
                    //The wait period has come to its end, start the fire!
                    e.set_status(Entity.FIRING);
                }

                //Bomb beast launched on start period
                if (e.type == ENTITY_TYPE_BOMBERBEAST && e.status_counter > 180)
                {
                    //The wait period has come to its end, start the fire!
                    e.set_status(Entity.FIRING);
                }

                //Check if zombies must teleport a little
                if (e.type == ENTITY_TYPE_ZOMBIE && (e.status_counter % 60) == 59)
                {
                    //Some factors define this decision
                    int r = Cx.Rand(4);

                    //Check if teleport is allowed
                    if (r < 2 && e.seeder >= 0)
                    {
                        //Get the vertical distance to the seeder
                        float dy = e.y - entity[e.seeder].y;
                        // The zombie must stay within 288 pixels of its seeder vertically, and the
                        // teleport itself must also be shorter than that.
                        float dtmax = 288;
                        int target_y;

                        //Check if going up
                        if (r == 0 && dy > -dtmax && isTeleportTargetAllowed(ref e, true, out target_y) && Math.Abs(target_y - e.y) < dtmax)
                        {
                            //Go up by elevator :D
                            e.set_status(Entity.SPECIAL_1);
                            e.vx = 0;

                            //Check if Sarah can listen to the sounds, so if this zombie is not faraway
                            if (isOnscreen(e.x, e.y, 128))
                            {
                                sound.PlaySoundFX(id_zombie_teleport_sound, false);
                            }
                        }
                        //Check if going down
                        if (r == 1 && dy < dtmax && isTeleportTargetAllowed(ref e, false, out target_y) && Math.Abs(target_y - e.y) < dtmax)
                        {
                            //Go down by elevator :D
                            e.set_status(Entity.SPECIAL_2);
                            e.vx = 0;

                            //Check if Sarah can listen to the sounds, so if this zombie is not faraway
                            if (isOnscreen(e.x, e.y, 128))
                            {
                                sound.PlaySoundFX(id_zombie_teleport_sound, false);
                            }
                        }
                    }
                }

                //Skeleton in AI
                if (e.type == ENTITY_TYPE_SKELETON)
                {
                    //Get the seeder horizontal distance and maximum distance away
                    float dx = (e.seeder >= 0) ? e.x - entity[e.seeder].x : 0.0f;
                    // Crossing this leash does not turn the skeleton at once. It only makes the
                    // next wall or edge turn it instead of letting it jump.
                    float dtmax = 16 * tile_size;

                    //Check if going too far away from seeder block
                    if (dx > dtmax && e.vx > 0 || dx < -dtmax && e.vx < 0)
                    {
                        //Forces the enemy to walk back to its seeder!
                        must_turn = true;
                    }
                    else //Skeleton goes back if close to Sarah
                    {
                        dx = e.x - s.x;
                        dtmax = 0;

                        //Check if walking away from Sarah
                        if (dx > dtmax && e.vx > 0 || dx < -dtmax && e.vx < 0)
                        {
                            //Forces the enemy to walk back
                            must_turn = true;
                        }
                    }
                }

                //Check if the fatty is rushing Sarah
                if (e.type == ENTITY_TYPE_FATTY && isEnemySeeingSarah(ref e))
                {
                    //Increase the speed ONLY for the walk component!
                    e.vx = (float)Math.Abs(((double)e.default_vx)) * 4 * (e.isLeftFacing ? -1 : 1);
                    if (e.status_counter % 2 == 0)
                    {
                        GenerateSmokeParticles(e.x + (e.isLeftFacing ? 16 : -16), e.y, 1);
                    }
                }

                //Check if the enemy collided with a wall
                if (isEntityAgainstWall(ref e, e.isLeftFacing) && !isEntityFalling(ref e))
                {
                    int jump = Cx.Rand(2) + 1;
                    // With must_turn set, the roll is ignored and the enemy turns. Otherwise it
                    // stops and prepares a jump with status 16.
                    if (must_turn)
                    {
                        jump = 0;
                    }
                    if (jump == 0)
                    {
                        isAgainstWall = true;
                    }
                    else
                    {
                        e.set_status(Entity.IDLING);
                        e.vx = 0;
                    }
                }

                //Check if the enemy is on the edge
                if (isEntityOnTheEdge(ref e))
                {
                    int jump = Cx.Rand(5) + 1;
                    if (must_turn)
                    {
                        jump = 0;
                    }
                    //Enemies always turn back near the map borders
                    if (jump < 1 || e.x < tile_size * 3 || e.x > (map.Width() - 3) * tile_size)
                    {
                        isAgainstWall = true;
                    }
                    //Check if jumps instead
                    else if (jump < 4)
                    {
                        e.set_status(Entity.IDLING);
                        e.vx = 0;
                    }
                    //Otherwise it walks down :D
                }

                //Enemies seeing Sarah stop and show hearts
                if (actual_newgame == 6 && isEnemySeeingSarah(ref e) && e.type != ENTITY_TYPE_ACTOR)
                {
                    //Stop moving when creep too close to Sarah
                    e.x -= e.vx;
                    if (e.status_counter % 60 == 0)
                    {
                        //Generate some hearts!
                        GenerateFloatingHearts(e.x, e.y + e.cbox_y1);
                    }
                }

                //Check if the enemy must be switched!
                if (isAgainstWall)
                {
                    //Turn it back!
                    e.isLeftFacing = !e.isLeftFacing;

                    //For the fatty, speed is set to the smaller defined for the type
                    if (e.type == ENTITY_TYPE_FATTY)
                    {
                        // The fatty drops back from the rush speed to default_vx before the sign
                        // is set by the new facing.
                        e.vx = e.default_vx;
                    }
                    e.vx = System.Math.Abs(e.vx) * (e.isLeftFacing ? -1 : 1);
                    e.start_x = e.x; //start_? is only used for patrolling enemies (well... bats also, but bats don't check for walls...)
                }
            }

            //Check the special stats for the airborne enemies!
            if (e.status == Entity.FIRING)
            {
                //Archer
                if (e.type == ENTITY_TYPE_ARCHER)
                {
                    //The arrow is thrown at a fixed frame of the animation
                    if (e.status_counter == 40)
                    {
                        //Fire one arrow
                        GenerateArrow(e.x + (e.isLeftFacing ? -16 : 16), e.y - 40, e.isLeftFacing ? -4 : 4, -4, e.level);
                        sound.PlaySoundFX(id_arrow_thrown_sound, false);
                    }

                    //When animation reaches the 60th frame counter, the enemy goes walking again
                    if (e.status_counter == 60)
                    {
                        e.set_status(Entity.WALKING);
                    }
                }

                //Fire elemental
                if (e.type == ENTITY_TYPE_FIRE_ELEMENTAL)
                {
                    //The fireball is shot out at a certain frame (don't memorize the frame, it takes length into account!)
                    if (e.status_counter == 30)
                    {
                        //Fire the fireball
                        GenerateFlame(e.x + (e.isLeftFacing ? -8 : 8), e.y, e.isLeftFacing ? -1 : 1, 0, e.level);
                        // The fire sound only plays when the elemental is within 128 pixels of the
                        // screen.
                        if (isOnscreen(e.x, e.y, 128))
                        {
                            sound.PlaySoundFX(id_flames_sound, false);
                        }
                    }

                    //After the attack has ended, resume walking
                    if (e.status_counter == 70)
                    {
                        e.set_status(Entity.WALKING);
                    }
                }

                //The bomb beast will kill anything when releasing it
                if (e.type == ENTITY_TYPE_BOMBERBEAST && e.status_counter == 60)
                {
                    //Generate the bomb
                    GenerateBomb(e.x + (e.isLeftFacing ? 11 : -11), e.y, e.isLeftFacing, e.level);
                    e.set_status(Entity.WALKING);
                }

                //Demonette behaviour
                if (e.type == ENTITY_TYPE_DEMONETTE)
                {
                    e.x += e.vx;
                    e.y += e.vy;

                    //Disconsidering gravity, its speed goes crazy first, at a linear rate, then at a exponential rate
                    int timer = 45 - (e.level * 5);

                    if (e.status_counter < timer)
                    {
                        e.vx *= 0.9f;
                        e.vy *= 0.9f;
                    }
                    else if (e.status_counter == timer)
                    {
                        e.vx *= -2;
                        e.vy *= -2;
                    }
                    else
                    {
                        e.vx *= 1.1f;
                        e.vy *= 1.1f;
                        //Limit the speed, so it doesn't go crazy fast at some point!
                        e.vx = Cx.Clamp(e.vx, -10, 10);
                        e.vy = Cx.Clamp(e.vy, -10, 10);
                    }

                    //Restore the flying so it doesn't fall too
                    if (e.status_counter == timer * 2 + 20)
                    {
                        e.set_status(Entity.WALKING);
                        e.vx = 0;
                        e.vy = 0;
                    }
                }
            }
            //Check particular statuses for enemies
            else if (isZombieTeleporting(ref e))
            {
                // Three dust particles per frame appear within half a tile of the zombie and are
                // stopped by solid blocks.
                GenerateEarthParticles(e.x + Cx.Rand(tile_size) - tile_size / 2, e.y, 225, 3, 1f, true);
                int teleport_target_y;

                //Teleport in the middle of the time
                if (e.status_counter == 64 && isTeleportTargetAllowed(ref e, e.status == Entity.SPECIAL_1, out teleport_target_y))
                {
                    //Teleport
                    e.y = teleport_target_y;

                    //Check if Sarah can listen to the sounds, so if this zombie is not faraway
                    if (isOnscreen(e.x, e.y, 128))
                    {
                        sound.PlaySoundFX(id_zombie_teleport_sound + 1, false);
                    }
                }

                //Make it walk again after the period is over
                if (e.status_counter == 128)
                {
                    e.set_status(Entity.WALKING);
                }
            }

            //Check demonette lifted!
            if (isDemonetteLifted(ref e))
            {
                //Scary roar at first
                if (e.age_counter % 60 == 0)
                {
                    sound.PlaySoundFX(id_demonette_help_sound + Cx.Rand(3), false);
                }

                //Good example of batch seeding
                if (e.status_counter % 180 == 1)
                {
                    GenerateBat(s.x, s.y, e.level);
                }
            }

            //Start the jump after the preparation period
            if (e.status == Entity.IDLING && (e.type & ENTITY_TYPE_SKELETON) != 0 && game_phase != 3 && e.status_counter == 20)
            {
                // The jump starts after 20 frames of preparation. It is skipped in game_phase 3.
                e.vy = -4;
                e.vx = 1.6f * (e.isLeftFacing ? -1.0f : 1.0f);
                e.set_status(Entity.WALKING);
            }

            //Check lifted item
            if (e.status == Entity.LIFTED)
            {
                UpdateLiftedEntity(ref e);
            }

            //Check if the enemy is following its normal logic
            if ((e.status & (Entity.LIFTED | 256 | 16)) == 0 && !isZombieTeleporting(ref e) && !isEnemyFlying(ref e) && !isBombExploding(ref e) && !isGhostThrown(ref e))
            {
                bool resume_walking = false;

                //Throwable objects
                if (isFragmentOfThrowableObject(ref e))
                {
                    // Fragments return here, so the later ghost, status 65536 and status
                    // Entity.DYING checks never run for them.
                    UpdateFreeFallingEntity(entity_id);
                    return;
                }

                //Check if the enemy has wings
                if (hasWings(ref e) && (e.status & 69632) != 0)
                {
                    //Always go straight
                    e.x += e.vx;

                    e.vy += GRAVITY;
                    e.y += e.vy;

                    if (e.status_counter > 30)
                    {
                        resume_walking = true;
                    }
                }
                else //Normal downwards moving
                {
                    //Update falling and check its status
                    UpdateEntityFalling(ref e);

                    //If not moving vertically, go back to walking
                    if (e.vy == 0)
                    {
                        resume_walking = true;
                    }
                }

                //Teleporting, thrown and lifted statuses keep their own movement
                if (resume_walking && (e.status & (Entity.SPECIAL_1 | Entity.SPECIAL_2 | Entity.PARRYING | Entity.THROWN | Entity.DYING)) == 0)
                {
                    if (e.status != Entity.WALKING)
                    {
                        e.set_status(Entity.WALKING);
                        // start_y is only reset on the change of status, so an enemy already
                        // walking keeps its patrol origin.
                        e.start_y = e.y;
                    }
                    // Horizontal speed is reset to default_vx every frame the entity stands still
                    // vertically. Any speed set earlier in the frame, such as the fatty rush, only
                    // lasts for one step and must be set again each frame.
                    e.vx = ((float)Math.Abs(((double)e.default_vx))) * (e.isLeftFacing ? -1 : 1);
                }
            }

            //Check if still moving at full speed
            if (isGhostThrown(ref e))
            {
                // A thrown ghost moves straight with no gravity and is removed 320 pixels off
                // screen.
                e.x += e.vx;
                //Disable it for being out of the screen
                if (!isOnscreen(e.x, e.y, 320))
                {
                    RemoveEntityAndResetSeeder(ref e);
                    return;
                }
            }
            //Check Sarah's projected body
            if (e.status == Entity.PARRYING && e.status_counter > 30)
            {
                //Make if fall to the ground
                e.set_status(Entity.WALKING);
            }

            //Check if it is a throwable baddie
            if (e.status == Entity.DYING)
            {
                //Zombie fatty enters the next phase of the wake up
                if (e.type == ENTITY_TYPE_ZOMBIE)
                {
                    if (e.status_counter == 1)
                    {
                        // This adds a head start once, on the first frame, so higher levels wake
                        // sooner. Level 1 adds 20 frames and level 3 adds 80, so a level 3 zombie
                        // passes 300 after about 220 frames.
                        e.status_counter += 20 * (int)Math.Pow(2, (e.level - 1));
                    }

                    if (e.status_counter > 300)
                    {
                        //Restore the zombie to normal before HE automatically removes itself later
                        e.set_status(Entity.WALKING);
                        e.hp = e.max_hp;
                    }
                }

                //The bomb enemy exploded!
                if (e.type == ENTITY_TYPE_BOMB && e.status_counter > 300)
                {
                    //Big explosion
                    GenerateBombExplosion(ref e);
                    e.type = 0;
                }

                //Throwable objects are handled elsewhere
                if (e.type != ENTITY_TYPE_THROWABLE)
                {
                    if (e.subtype != 0 && e.status_counter > 180)
                    {
                        e.type = 0;
                    }

                    //Remove the enemy after some time, unless Sarah is in the stalactite status
                    if (e.status_counter > 360 && s.status != Entity.PICKING)
                    {
                        RemoveEntityAndResetSeeder(ref e);
                    }
                }
            }
        }

        private bool UpdateSeederBlock_isRespawnAllowed(ref Entity e)
        {
            //Boss respawns freely
            if ((e.subtype & 131328) != 0)
            {
                return true;
            }

            //Otherwise only in this game mode
            return actual_newgame == 7;
        }
        #endregion
    } //end of Game
} //end of main namespace
