/*
 * Handles enemy behaviour for the game's main class: the effects of a thrown enemy landing,
 * per-frame enemy state updates, spawner blocks, falling stalactites, timed spikes and a few boss
 * helpers. UpdateThrownEnemyOnImpact picks effect generators by entity type, may grant bonus
 * energy, plays a sound and then removes the entity through RemoveEntityAndResetSeeder. That
 * removal clears the spawner's son link, which is the only thing UpdateSeederBlock waits on before
 * it creates a replacement. UpdateEnemyGeneric runs a status machine timed by status_counter, and
 * its blocks are sequential ifs, so a status set early in a call is seen by later blocks in the
 * same call. All of this shares the entity array, whose slot 0 the code treats as the player, and
 * tests type, subtype and status as bit masks.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Input;
using Spine;
using Microsoft.Xna.Framework.Storage;

namespace AmazingPrincessSarah
{
public partial class MainPRG : Game
{
    /// <summary>
    /// Spawns three dying bone pieces of the enemy's own type with subtypes 1 to 3, each with a
    /// collision box sized by impact speed, and pushes each one out of any wall it lands in.
    /// </summary>
    private void UpdateThrownEnemyOnImpact_GenerateSkeletonBones(ref Entity e)
    {
        for (int i = 1; i <= 3; i++)
        {
            // For i = 1..3 the x offsets are -16, 0 and +16, vx is 0.3, 0.6 and 0.9 of the impact
            // vx, and vy is -1, -2 and -3. y steps back by one frame of vertical motion. A
            // negative index means nothing was spawned, so that piece is skipped.
            int entityIndex = GenerateEntityGeneric(e.type, i, e.x - 32 + 16 * i, e.y - e.vy, e.vx * 0.3f * i, -i, e.bob_id, 0, 0);
            if (entityIndex >= 0) {
                int half_width;
                Entity bone = this.entity[entityIndex];
                bone.set_status(Entity.DYING);
                // The +1 keeps the box at least 1 pixel wide on each side even at zero speed. For
                // example, vx = -2.6 gives (int)5.2 + 1 = 6, so the box spans x -6..6 and y -4..0.
                half_width = (int)Math.Abs(e.vx * 2) + 1;
                bone.set_cbox(-half_width, -4, half_width, 0);
                // Moves the bone one pixel at a time away from the wall it is heading into, until
                // isEntityAgainstWall no longer reports contact.
                while (isEntityAgainstWall(ref bone, bone.vx < 0)) {
                    bone.x += (bone.vx < 0) ? 1 : -1;
                }
            }
        }
    }

    /// <summary>
    /// Sprays fifty snow particles from 4 pixels above the impact point. Each particle's speed is
    /// varied by Cx.Rand terms, and its lifetime is 60 plus a Cx.Rand(60) term.
    /// </summary>
    void UpdateThrownEnemyOnImpact_GenerateThrowableObjectFragments_GenerateIceFragments(ref Entity e)
    {
        int numIcicles = 50;
        for (int i = 0; i < numIcicles; i++)
        {
            // vy starts at 70% of the impact vy. It is negated when passed on, so a falling object
            // throws its particles upward.
            float vy = e.vy * 0.7f + Cx.Rand(40) / 20f - 1;
            // The horizontal speed is the impact vx scaled by a random factor. The sign of that
            // factor can vary, so particles may fly backwards.
            float vx = e.vx * (Cx.Rand(200) / 100f - 0.5f);
            int indexOfIcicle = GenerateEntityGeneric(ENTITY_TYPE_PARTICLE, 0x10, e.x, e.y - 4, vx, -vy, id_particle_snow, 0, 0);
            if (indexOfIcicle >= 0){
                entity[indexOfIcicle].duration = 60 + Cx.Rand(60);
            }
        }
    }
    /// <summary>
    /// Breaks a throwable into four dying fragments with subtypes 1 to 4.
    /// isFragmentOfThrowableObject recognises these because their subtype is below 0x10, and
    /// UpdateEnemyGeneric then passes them to UpdateFreeFallingEntity. In castle 2 ice particles
    /// are added as well, and the impact handler plays the crystal sound there.
    /// </summary>
    void UpdateThrownEnemyOnImpact_GenerateThrowableObjectFragments(ref Entity e)
    {
        for (int i = 1; i <= 4; i++)
        {
            // All fragments start at the impact point. Fragment i gets 0.3*i of the impact vx and
            // an upward vy of -i, so later fragments fly farther and higher.
            int entity_index = GenerateEntityGeneric(e.type, i, e.x, e.y, e.vx * 0.3f * i, -i, e.bob_id, 0, 0);
            if (entity_index >= 0)
            {
                Entity fragment = this.entity[entity_index];
                fragment.set_status(Entity.DYING);
            }
        }
        if (this.actual_castle == 2) {
            UpdateThrownEnemyOnImpact_GenerateThrowableObjectFragments_GenerateIceFragments(ref e);
        }
    }
    /// <summary>
    /// Emits three rows of liquid at e.y + 4, +8 and +12. Each row has a left end at e.x - 20 with
    /// argument 2, nine inner points from -16 to +16 with argument 1, and a right end with argument
    /// 3. That makes 33 calls with a count of 3 each.
    /// </summary>
    private void UpdateThrownEnemyOnImpact_GenerateZombieBloodParticles(ref Entity e)
    {
        int particle_count = 3;
        for (float y = 4; y <= 12; y += 4) {
            float particleY = e.y + y;
            GenerateLiquidParticles(8, e.x - 20, particleY, 2, particle_count);
            float x;
            for (x = -16; x < 20; x += 4) {
                GenerateLiquidParticles(8, e.x + x, particleY, 1, particle_count);
            }
            // x is declared outside the inner loop, so after the loop it holds 20. This places the
            // right end at e.x + 20, mirroring the left end at e.x - 20.
            GenerateLiquidParticles(8, e.x + x, particleY, 3, particle_count);
        }
    }
    /// <summary>
    /// Emits three liquid sources stacked at e.y + 8, +12 and +16, all at the enemy's x.
    /// </summary>
    private void UpdateThrownEnemyOnImpact_GenerateBatBloodParticles(ref Entity e)
    {
        int particle_count = 3;
        for (float y = 8; y < 20; y += 4) {
            float particleY = e.y + y;
            // The fourth argument depends on vertical direction: 3 while rising (vy < 0),
            // otherwise 1, including when vy is exactly 0.
            if (e.vy < 0){
                GenerateLiquidParticles(8, e.x, particleY, 3, particle_count);
            }
            else {
                GenerateLiquidParticles(8, e.x, particleY, 1, particle_count);
            }
        }
    }

    /// <summary>
    /// Places an area hit at the landing point with radius 0xd5 and damage 5 that does not target
    /// Sarah, and sets flash_request.
    /// </summary>
    private void UpdateThrownEnemyOnImpact_GenerateDemonetteExplosion(ref Entity e) {
        GenerateAoeDamage(e.x, e.y, 0xd5, 5, false, e.level);
        this.flash_request = 1;
    }
    /// <summary>
    /// Builds the same 11-column, three-row pattern as the zombie blood, but with smoke at e.y -
    /// 16, -12 and -8, then fans out four arrows.
    /// </summary>
    void UpdateThrownEnemyOnImpact_GenerateArcherSmokeAndArrows(ref Entity e)
    {
        int particle_count = 3;
        for (float y = -16; y <= -8; y += 4) {
            float particleY = e.y + y;
            GenerateSmokeParticles(e.x - 20, particleY, particle_count);
            float x;
            for (x = -16; x < 20; x += 4) {
                GenerateSmokeParticles(e.x + x, particleY, particle_count);
            }
            GenerateSmokeParticles(e.x + x, particleY, particle_count);
        }
        float arrowVelocityY = -4;
        for (int i = 0; i < 4; i++) {
            // i - 1.5 runs -1.5, -0.5, 0.5 and 1.5. The four arrows therefore start 24 and 8
            // pixels to each side and spread symmetrically at those vx values, all with vy -4.
            float arrowVelocityX = 1 * (i - 1.5f);
            // Type 0x80 is the value that GetThrownEnemyDamage scores as five times the level
            // multiplier. Marking each arrow as thrown and copying the level makes it hit enemies
            // at the archer's strength.
            int indexOfArrow = GenerateEntityGeneric(0x80, 0, e.x + 16 * (i - 1.5f), e.y - 16, arrowVelocityX, arrowVelocityY, 132, 8, 4);
            if (indexOfArrow >= 0) {
                entity[indexOfArrow].set_status(Entity.THROWN);
                entity[indexOfArrow].level = e.level;
            }
        }
    }

    /// <summary>
    /// Launches two thrown flames in opposite horizontal directions with a small random upward
    /// speed, then plays the flame sound once, even if no flame was spawned.
    /// </summary>
    void UpdateThrownEnemyOnImpact_GenerateFireElementalFlamesParticles(ref Entity e)
    {
        bool left_arm;
        int first_index = 0;
        for (int i = 0; i < 2; i++) {
            int index;
            // i == 0 gives isLeftFacing and i == 1 gives its negation. A right-facing elemental
            // therefore sends flame 0 right (+1) and flame 1 left (-1).
            left_arm = !(i == 0) ^ e.isLeftFacing;
            float vy = -Cx.Rand(5) / 5f - 1;
            // With first_index at 0, both flames start at e.x - 16, so only their direction
            // differs.
            index = GenerateFlame(e.x - 16 + first_index * 16, e.y, ((left_arm) ? -1 : 1), vy, e.level);
            if (index >= 0) {
                entity[index].set_status(Entity.THROWN);
            }
        }
        this.sound.PlaySoundFX(id_flames_sound);
    }

    /// <summary>
    /// Removes an entity by writing type 0, the value every removal in this code writes. It first
    /// sets the spawner's son back to -1, which lets UpdateSeederBlock, which returns early while
    /// son is set, spawn again.
    /// </summary>
    void RemoveEntityAndResetSeeder(ref Entity e)
    {
        if (e.seeder >= 0) {
            entity[e.seeder].son = -1;
        }
        e.type = 0x0000;
    }

    /// <summary>
    /// Runs every matching effect and does not stop at the first match. A fatty gets both blood and
    /// bones, and the bomb test uses a bit mask, so any type sharing those bits explodes. Effects
    /// run before removal, so they still read the entity's position, speed and level.
    /// </summary>
    void UpdateThrownEnemyOnImpact(ref Entity e)
    {
        if (e.type == ENTITY_TYPE_SKELETON) {
            UpdateThrownEnemyOnImpact_GenerateSkeletonBones(ref e);
        }
        if (e.type == ENTITY_TYPE_ZOMBIE) {
            UpdateThrownEnemyOnImpact_GenerateZombieBloodParticles(ref e);
        }
        if (e.type == ENTITY_TYPE_ARCHER) {
            UpdateThrownEnemyOnImpact_GenerateArcherSmokeAndArrows(ref e);
        }
        if (e.type == ENTITY_TYPE_BAT) {
            UpdateThrownEnemyOnImpact_GenerateBatBloodParticles(ref e);
        }
        if (e.type == ENTITY_TYPE_DEMONETTE) {
            UpdateThrownEnemyOnImpact_GenerateDemonetteExplosion(ref e);
        }
        if (e.type == ENTITY_TYPE_FIRE_ELEMENTAL) {
            UpdateThrownEnemyOnImpact_GenerateFireElementalFlamesParticles(ref e);
        }
        if ((e.type & (ENTITY_TYPE_BOMBERBEAST | ENTITY_TYPE_BOMB)) != 0) {
            GenerateBombExplosion(ref e);
        }
        if (e.type == ENTITY_TYPE_FATTY) {
            UpdateThrownEnemyOnImpact_GenerateZombieBloodParticles(ref e);
            UpdateThrownEnemyOnImpact_GenerateSkeletonBones(ref e);
        }
        if (e.type == ENTITY_TYPE_PHANTOM_ARMOUR) {
            UpdateThrownEnemyOnImpact_GenerateSkeletonBones(ref e);
        }
        if (e.type == ENTITY_TYPE_THROWABLE) {
            UpdateThrownEnemyOnImpact_GenerateThrowableObjectFragments(ref e);
        }
        // A thrown ghost leaves here with no bonus, no sound and no removal. UpdateEnemyGeneric
        // keeps sliding it sideways until it is far offscreen and removes it there.
        if (e.type == ENTITY_TYPE_GHOST) {
            return;
        }
        
        if (this.actual_newgame == 7) {
            // Integer division: max_hp 23 gives 4 bonus energies, and any max_hp below 5 gives
            // none.
            int bonusEnergies = e.max_hp / 5;
            if (bonusEnergies > 0) {
                GenerateBonusEnergy(e.x, e.y - 16, e.vx * 0.5f, -4, bonusEnergies);
            }
        }
        // Types with any bit in 0x602 make no impact sound. For all others exactly one branch
        // picks the sound.
        if ((e.type & 0x602) == 0) {
            if (e.type == ENTITY_TYPE_THROWABLE && this.actual_castle == 2) {
                this.sound.PlaySoundFX(id_crystal_broken_sound);
            } else if ((e.type & (ENTITY_TYPE_ZOMBIE | ENTITY_TYPE_BAT | ENTITY_TYPE_FATTY)) != 0) {
                // A fatty plays the zombie impact sound three times in the same frame; zombies and
                // bats play it once.
                for (int i = 0; i < ((e.type == ENTITY_TYPE_FATTY) ? 3 : 1); i++) {
                    this.sound.PlaySoundFX(id_zombie_impact_sound);
                }
            } else {
                this.sound.PlaySoundFX(id_enemy_impact_when_thrown_sound);
            }
        }
        RemoveEntityAndResetSeeder(ref e);
    }

    bool isZombieTeleporting(ref Entity e){
        // True for a zombie whose status has any bit in 0x03000000. The teleport block in
        // UpdateEnemyGeneric then uses whether the status is SPECIAL_1 to choose the target.
        return (e.type == ENTITY_TYPE_ZOMBIE) && (e.status & 0x03000000) != 0;
    }

    bool isBombExploding(ref Entity e){
        return (e.type == ENTITY_TYPE_BOMB) && (e.status == Entity.SPECIAL_1);
    }
    
    bool hasWings(ref Entity e) {
        // Winged types are recognised by a type mask. isEnemyFlying also requires the WALKING bit,
        // and flying enemies skip the falling physics in UpdateEnemyGeneric.
        return ((e.type & (0x10000|0x4000|0x100)) != 0);
    }
    bool isEnemyFlying(ref Entity e) {
        return hasWings(ref e) && ((e.status & Entity.WALKING) != 0);
    }

    bool isEnemySeeingSarah(ref Entity e) {
        Entity player = entity[0];
        // Requires less than 4 tiles of vertical distance and facing toward the player.
        // isLeftFacing XOR (player right of e) is true when a left-facing enemy has the player to
        // its left or a right-facing one has the player to its right. At equal x, only a
        // left-facing enemy counts.
        return Math.Abs(player.y - e.y) < map.tile_size * 4 && e.isLeftFacing ^ player.x > e.x;
    }
    bool isCarryingFatty(ref Entity e) {
        Entity player = entity[0];
        // Ignores its argument and only checks whether the player's carried entity is a fatty.
        return (player.son >= 0) && (entity[player.son].type == ENTITY_TYPE_FATTY);
    }

    bool isDemonetteLifted(ref Entity e) 
    {
        return (e.status == Entity.LIFTED) && (e.type == ENTITY_TYPE_DEMONETTE);
    }
    bool isGhostThrown(ref Entity e) 
    {
        return (e.status == Entity.THROWN) && (e.type == ENTITY_TYPE_GHOST);
    }
    bool isFragmentOfThrowableObject(ref Entity e) 
    {
        return (e.type == ENTITY_TYPE_THROWABLE) && (e.subtype < 0x10);
    }
    /// <summary>
    /// Fires a probe arrow at level 1 and steps it with gravity inside a single call until it hits
    /// the target or leaves a 320-pixel onscreen margin. The probe is removed by writing type 0 on
    /// both exits, so it never shows. Walls are not checked.
    /// </summary>
    bool willArrowHitEntity(float x, float y, float vx, float vy, ref Entity target) {
        int index = GenerateArrow(x,y,vx,vy,1);
        if (index < 0) {
            return false;
        }
        Entity arrow = entity[index];
        while (isOnscreen(arrow.x, arrow.y, 320)) {
            // Uses the same step order as a flying body: gravity into vy first, then position.
            arrow.vy += GRAVITY;
            arrow.x += arrow.vx;
            arrow.y += arrow.vy;
            if (Entity.areColliding(ref arrow, ref target)) {
                arrow.type = (0x0000);
                return true;
            }
        }
        arrow.type = (0x0000);
        return false;
    }
    /// <summary>
    /// Moves a bat out of walls by halving its distance to the player each pass until it touches
    /// neither side.
    /// </summary>
    void RemoveFlyingEnemyFromWall(ref Entity bat) {
        Entity player = entity[0];
        while (isEntityAgainstWall(ref bat, false) || isEntityAgainstWall(ref bat, true)) {
            bat.x = (bat.x + player.x) / 2;
            bat.y = (bat.y + player.y) / 2;
            // Halving only approaches the player, so the loop stops once the summed x and y
            // distance is below 1 pixel, wherever the bat is. For example, x 100 toward a player
            // at 20 goes 60, 40, 30 and so on.
            if (Math.Abs(bat.x - player.x) + Math.Abs(bat.y - player.y) < 1) {
                return;
            }
        }
    }
    /// <summary>
    /// The usual reward is 2^(level-1) times (combo_counter + 1) times a per-type factor. For
    /// example, level 3 with combo 2 gives 4 * 3 = 12, and 12 * 100 = 1200 for type 0x10. The
    /// trigger and type 0x80000 ignore level and combo, and unlisted types give 0.
    /// </summary>
    int GetEnemyExpPoints(ref Entity e) {
        if (isGhostOfSarah(ref e))
        {
            return 0;
        }
        int baseExpPoints = (int)Math.Pow(2, (e.level-1)) * (this.combo_counter + 1);

        switch(e.type)
        {
        case 0x10: return baseExpPoints * 100;
        case 0x20: return baseExpPoints * 0xc8;
        case 0x40: return baseExpPoints * 150;
        case 0x100: return baseExpPoints * 30;
        case 0x200: return baseExpPoints * 300;
        case 0x800: return baseExpPoints * 0xc8;
        case ENTITY_TYPE_FATTY: return baseExpPoints * 500;
        case ENTITY_TYPE_PHANTOM_ARMOUR: return baseExpPoints * 400;
        case ENTITY_TYPE_DEMONETTE: return baseExpPoints * 300;
        case ENTITY_TYPE_GHOST: return baseExpPoints * 400;
        // Castle 1 gives 700 and castle 2 gives 900.
        case ENTITY_TYPE_TRIGGER: return 500 + this.actual_castle * 200;
        // In castle 3 the result is halved: (5000 + 6000) / 2 = 5500.
        case 0x80000: return (5000 + this.actual_castle * 2000) / ((this.actual_castle == 3) ? 2 : 1);
        }
        return 0x0000;
    }
    /// <summary>
    /// Returns the damage a thrown entity deals. Enemies scale by 1.3^(level-1), so a level 2 fatty
    /// deals 1.3 * 50 = 65. Throwables instead scale by 1.05^(exp_level-1), with exp_level capped
    /// at 78.
    /// </summary>
    float GetThrownEnemyDamage(ref Entity e) 
    {
        float multiplier = (float)Math.Pow(1.3f, (e.level-1));
        float expMultiplier = (float)Math.Pow(1.05f, (Math.Min(this.exp_level, 78)-1));

        switch(e.type)
        {
        case 0x10: return multiplier * 5;
        case 0x20: return multiplier * 10;
        case 0x40: return 0;
        case 0x80: return multiplier * 5;
        case 0x100: return multiplier * 2;
        case 0x200: return 0;
        case 0x400: return 0;
        case 0x800: return multiplier * 5;
        case 0x1000: return multiplier * 10;
        case ENTITY_TYPE_FATTY: return multiplier * 50;
        case ENTITY_TYPE_PHANTOM_ARMOUR: return multiplier * 40;
        case ENTITY_TYPE_DEMONETTE: return multiplier * 5;
        case ENTITY_TYPE_GHOST: return multiplier * 10;
        case 0x80000: return multiplier * 30;
        case ENTITY_TYPE_THROWABLE: 
            // Throwable subtypes 0x40, 0x80 and 0x100 have fixed bases of 8, 10 and 15. Every
            // other subtype, including the fragments, uses 4.
            switch(e.subtype) {
                case 0x40: return expMultiplier * 8;
                case 0x80: return expMultiplier * 10;
                case 0x100: return expMultiplier * 15;
                default: return expMultiplier * 4;
            }
        // Type 0x08 is the entity GenerateAoeDamage spawns, so its own damage field is scaled by
        // level.
        case 0x08: return multiplier * e.damage;
        }

        return 0x0000;
    }
    /// <summary>
    /// Spawns a type 0x08 area entity. Against Sarah, damage grows by 1.5^(level-1) and is
    /// truncated: 10 at level 3 becomes 22.
    /// </summary>
    void GenerateAoeDamage(float x, float y, int radius, int damage, bool isDamagingSarah, int level) 
    {
        if (isDamagingSarah) {
            damage = (int)(damage * Math.Pow(1.5f, (level-1)));
        }
        int index = GenerateEntityGeneric(0x08, 0x0, x, y, 0.1f, 0.1f, 0x10, radius, damage);
        // Only the enemy-hitting version is made thrown, collision-disabled and levelled, so
        // GetThrownEnemyDamage scales it later. The Sarah-hitting version keeps its spawned status
        // and default level.
        if (index >= 0 && !isDamagingSarah) {
            entity[index].status = Entity.THROWN;
            entity[index].disable_collision();
            entity[index].level = level;
        }
    }
    void GenerateBombAoeDamage(ref Entity e) 
    {
        // An unthrown bomb makes a small blast (radius 0x18, damage 10) that hits Sarah. A thrown
        // one makes a large blast (0x40, 40) that hits enemies instead.
        bool isSmallExplosion = e.status != Entity.THROWN;
        GenerateAoeDamage(e.x, e.y, isSmallExplosion ? 0x18 : 0x40, isSmallExplosion ? 10 : 40, isSmallExplosion, e.level);
    }
    /// <summary>
    /// Destroys a 3-tile-wide, normally one-row strip of tiles around the bomb, kept within the
    /// given tile bounds, through ActivateTrigger_DestroyWall with shadow recalculation.
    /// </summary>
    void DestroyTilesOnBombExplosion(ref Entity e, int min_tile_x, int min_tile_y, int max_tile_x, int max_tile_y) 
    {
        int destroyed_tiles_width = 3;
        int destroyed_tiles_height;
        int y2;
        float x;
        int ty;
        int map_tile_size = map.tile_size;
        // The left column is the bomb's tile column minus 1.5, truncated later. With 16-pixel
        // tiles and e.x = 100 this is 6.25 - 1.5 = 4.75, so column 4.
        x = e.x / map_tile_size - destroyed_tiles_width * 0.5f;
        if (x < min_tile_x) {
            // 3 / 2 is 1 in integer division, so a strip past the left bound is moved to
            // min_tile_x + 2, and one past the right bound to max_tile_x - 2.
            x = min_tile_x + destroyed_tiles_width/2 + 1;
        }
        if (x > max_tile_x) {
            x = max_tile_x - destroyed_tiles_width/2 - 1;
        }
        ty = (int)(e.y / map_tile_size);
        y2 = ty+1;
        if (ty < min_tile_y) {
            ty = min_tile_y;
        }
        if (y2 > max_tile_y + 1) {
            y2 = max_tile_y + 1;
        }
        {
            // Normally 1 row. It shrinks when ty is raised to min_tile_y or y2 is lowered to
            // max_tile_y + 1.
            destroyed_tiles_height = y2 - ty;

            ActivateTrigger_DestroyWall((int) x, ty, destroyed_tiles_width, destroyed_tiles_height, true);
        }
    }

    /// <summary>
    /// Keeps a carried entity on its carrier, named by e.father, each frame: same x, the height
    /// from GetLiftedHeight and the same facing.
    /// </summary>
    void UpdateLiftedEntity(ref Entity e)
    {
        Entity player = this.entity[e.father];
        e.x = player.x;
        e.y = GetLiftedHeight(ref player);
        e.isLeftFacing = player.isLeftFacing;
    }
    /// <summary>
    /// Eases a demonette toward a point 4 tiles beyond the target on the far side from the
    /// demonette. x is only eased while more than one tile away horizontally, but y is always
    /// eased. The blend force rises 0.15 per level, so it is 0.85 at level 1.
    /// </summary>
    void UpdateDemonetteMovementTo(ref Entity e, float x, float y) {
        float force;
        int map_tile_size = this.map.tile_size;
        e.isLeftFacing = x < e.x;
        force = 0.7f + e.level * 0.15f;
        if (Math.Abs(x-e.x) > map_tile_size) {
            e.x = (float) blend(e.x, x + map_tile_size * ((x < e.x) ? -4 : 4), force);
        }
        e.y = (float) blend(e.y, y, force);
    }
    /// <summary>
    /// Advances one enemy by one frame. Walking logic can set FIRING or IDLING, and the later
    /// firing, teleport, physics and dying blocks act on the new status in the same call.
    /// </summary>
    void UpdateEnemyGeneric(int entity_id)
    {
        Entity e = this.entity[entity_id];
        Entity player0 = this.entity[0];
        bool toggleDirection;
        bool must_turn;
        int teleport_target_y;
        int map_tile_size = this.map.tile_size;
        // An appearing enemy starts walking when its counter reaches 60.
        if (e.status == Entity.APPEARING && e.status_counter == 60) {
            e.set_status(Entity.WALKING);
        }

        if (e.status == Entity.WALKING)
        {
            if (e.type == ENTITY_TYPE_BAT)
            {
                e.x += e.vx;
                // A bat flies straight horizontally while bobbing one tile around start_y on a
                // sine with a period of about 63 frames. It is removed once it fails the 8-tile
                // onscreen check.
                e.y = e.start_y + (float) Math.Sin(e.status_counter / 10.0f) * map_tile_size;
                if (!isOnscreen(e.x, e.y, map_tile_size * 8))
                {
                    RemoveEntityAndResetSeeder(ref e);
                    return;
                }
            }
            else if (e.type == ENTITY_TYPE_DEMONETTE)
            {
                // In game phase 3 a demonette stops chasing and charging.
                if (this.game_phase != 3) {
                    UpdateDemonetteMovementTo(ref e, player0.x, player0.y - map_tile_size * 4);
                    if (e.status_counter > 30)
                    {
                        // Charges only from a roughly 45-degree diagonal, with an x/y distance
                        // ratio between 0.9 and 1.1, while above the player.
                        float x_div_y = Math.Abs(player0.x - e.x) / Math.Abs(player0.y - e.y);
                        if (Cx.isWithinRange(x_div_y, 0.9f, 1.1f) && e.y < player0.y)
                        {
                            e.set_status(Entity.FIRING);
                            // The charge starts moving opposite the facing and upward. The FIRING
                            // block slows it, then reverses it at double speed, so it winds up and
                            // then swoops.
                            e.vx = e.isLeftFacing ? 5 : -5;
                            e.vy = -Math.Abs(e.vx);
                            this.sound.PlaySoundFX(id_enemy_charging_sound);
                        }
                    }
                }
            }
            else if (e.type == ENTITY_TYPE_GHOST)
            {
                // The ghost faces the player and only moves while the player faces the same way,
                // which means away from the ghost. For example, a ghost right of the player faces
                // left and moves only while the player faces left.
                e.isLeftFacing = player0.x < e.x;
                if (e.isLeftFacing == player0.isLeftFacing) {
                    if (Math.Abs(player0.x - e.x) > map_tile_size) {
                        e.x = (float) blend(e.x, player0.x + map_tile_size * ((player0.x < e.x) ? -4 : 4), 0.7f);
                    }
                    e.y = (float) blend(e.y, player0.y, 0.7f);
                }
            }
            else
            {
                float distance;
                toggleDirection = false;
                // Types without the skeleton bit always turn at walls and edges. Skeletons only
                // turn when the checks below require it.
                must_turn = (e.type & ENTITY_TYPE_SKELETON) == 0;
                // The wait before an archer may shoot is 30 - 2 * 2^(level-1): 28 frames at level
                // 1 and 22 at level 3. It also needs the archer onscreen, within 10 tiles
                // vertically, and a simulated arrow that hits the player.
                if (e.type == ENTITY_TYPE_ARCHER && e.status_counter > (30 - 2 * Math.Pow(2, (e.level - 1))) && isOnscreen(e.x, e.y, 0)
                    && Math.Abs(e.y - player0.y) < 10 * map_tile_size)
                {
                    if (willArrowHitEntity(e.x + (e.isLeftFacing ? -16 : 16), e.y - 40, e.isLeftFacing ? -4 : 4, -4, ref player0)) {
                        e.set_status(Entity.FIRING);
                    }
                }
                if (e.type == ENTITY_TYPE_FIRE_ELEMENTAL && e.status_counter > 120 && isEnemySeeingSarah(ref e)) {
                    e.set_status(Entity.FIRING);
                }
                if (e.type == ENTITY_TYPE_BOMBERBEAST && e.status_counter > 180) {
                    e.set_status(Entity.FIRING);
                }

                // On every 60th frame a zombie with a spawner rolls for a teleport. Roll 0 tries
                // the SPECIAL_1 target and roll 1 the SPECIAL_2 target. The distance tests keep
                // the zombie within 288 pixels of its spawner's height, and the target must also
                // be less than 288 pixels away.
                if (e.type == ENTITY_TYPE_ZOMBIE && e.status_counter % 60 == 59)
                {
                    int r = Cx.Rand(4);
                    if (r < 2 && e.seeder >= 0) {
                        distance = e.y - entity[e.seeder].y;
                        int new_target_y;
                        int range = 288;
                        if (r == 0 && distance > -range && isTeleportTargetAllowed(ref e, true, out new_target_y) && Math.Abs(new_target_y - e.y) < range){
                            e.set_status(Entity.SPECIAL_1);
                            e.vx = 0;
                            if (isOnscreen(e.x, e.y, 128)) {
                                this.sound.PlaySoundFX(id_zombie_teleport_sound);
                            }
                        }
                        if (r == 1 && distance < range && isTeleportTargetAllowed(ref e, false, out new_target_y) && Math.Abs(new_target_y - e.y) < range) {
                            e.set_status(Entity.SPECIAL_2);
                            e.vx = 0;
                            if (isOnscreen(e.x, e.y, 128)) {
                                this.sound.PlaySoundFX(id_zombie_teleport_sound);
                            }
                        }
                    }
                }
                if (e.type == ENTITY_TYPE_SKELETON)
                {
                    // A skeleton must turn at the next wall or edge once it is more than 16 tiles
                    // from its spawner or once it walks away from the player.
                    distance = (e.seeder >= 0) ? e.x - entity[e.seeder].x : 0;
                    // Without a spawner the distance is 0, so only the player test below can set
                    // must_turn.
                    int max_map_distance = 16 * map_tile_size;
                    if ((distance > max_map_distance && e.vx > 0) || (distance < -max_map_distance && e.vx < 0))
                    {
                        must_turn = true;
                    }
                    else
                    {
                        distance = e.x - player0.x;
                        max_map_distance = 0;
                        if ((distance > max_map_distance && e.vx > 0) || (distance < -max_map_distance && e.vx < 0))
                        {
                            must_turn = true;
                        }
                    }
                }
                if (e.type == ENTITY_TYPE_FATTY && isEnemySeeingSarah(ref e)) {
                    // A fatty that sees the player charges at four times its default speed,
                    // leaving smoke behind it every other frame. Turning resets vx to default_vx.
                    e.vx = Math.Abs(e.default_vx) * 4 * (e.isLeftFacing ? -1 : 1);
                    if (e.status_counter % 2 == 0) {
                        GenerateSmokeParticles(e.x + (e.isLeftFacing ? 16 : -16), e.y, 1);
                    }
                }
                // Falling enemies are excluded, so a mid-air contact neither turns nor stops the
                // enemy.
                if (isEntityAgainstWall(ref e, e.isLeftFacing) && !isEntityFalling(ref e)) {
                    // The result is 1 or 2, so an enemy that may jump stops at a wall to prepare the
                    // jump instead of turning. Only enemies with must_turn set turn around.
                    int r = Cx.Rand(3 - 1) + 1;
                    if (must_turn) {
                        r = 0;
                    }
                    if (r == 0)
                    {
                        toggleDirection = true;
                    }
                    else
                    {
                        e.set_status(Entity.IDLING);
                        e.vx = 0;
                    }
                }
                if (isEntityOnTheEdge(ref e))
                {
                    // At a ledge, roll 0 or must_turn turns the enemy, and rolls below 4 stop it
                    // to idle. Higher rolls keep it walking over the edge. Within 3 tiles of
                    // either map side it always turns.
                    int r = Cx.Rand(6 - 1) + 1;
                    if (must_turn) {
                        r = 0;
                    }
                    if (r < 1 || e.x < map_tile_size * 3 
                            || e.x > (map.Width() - 3) * map_tile_size)
                    {
                        toggleDirection = true;
                    }
                    else if (r < 4)
                    {
                        e.set_status(Entity.IDLING);
                        e.vx = 0;
                    }
                }
                // In new game mode 6, an enemy that sees the player takes one frame's vx back off
                // its x and shows floating hearts every 60 frames.
                if (this.actual_newgame == 6 && isEnemySeeingSarah(ref e) && e.type != ENTITY_TYPE_ACTOR) {
                    e.x -= e.vx;
                    if (e.status_counter % 60 == 0) {
                        GenerateFloatingHearts(e.x, e.y + e.cbox_y1);
                    }
                }
                // Turning flips the facing and the sign of vx and records start_x at the turning
                // point.
                if (toggleDirection)
                {
                    e.isLeftFacing = !e.isLeftFacing;
                    if (e.type == ENTITY_TYPE_FATTY) {
                        e.vx = e.default_vx;
                    }
                    e.vx = Math.Abs(e.vx) * (e.isLeftFacing ? -1 : 1);
                    e.start_x = e.x;
                }
            }
        }
        // Firing timings: an archer shoots at frame 40 and walks at 60, a fire elemental flames at
        // 30 and walks at 70, and a bomber beast drops a bomb and walks at 60.
        if (e.status == Entity.FIRING) {
            if (e.type == ENTITY_TYPE_ARCHER) {
                if (e.status_counter == 40) {
                    GenerateArrow(e.x + (e.isLeftFacing ? -16 : 16), e.y - 40, e.isLeftFacing ? -4 : 4, -4, e.level);
                    this.sound.PlaySoundFX(id_arrow_thrown_sound);
                }
                if (e.status_counter == 60) {
                    e.set_status(Entity.WALKING);
                }
            }
            if (e.type == ENTITY_TYPE_FIRE_ELEMENTAL)
            {
                if (e.status_counter == 30) {
                    GenerateFlame(e.x + ((e.isLeftFacing) ? -8 : 8), e.y, (e.isLeftFacing) ? -1 : 1, 0, e.level);
                    if (isOnscreen(e.x, e.y, 128)) {
                        this.sound.PlaySoundFX(id_flames_sound);
                    }
                }
                if (e.status_counter == 70) {
                    e.set_status(Entity.WALKING);
                }
            }
            if (e.type == ENTITY_TYPE_BOMBERBEAST && e.status_counter == 60) {
                GenerateBomb(e.x + ((e.isLeftFacing) ? 11 : -11), e.y, e.isLeftFacing, e.level);
                e.set_status(Entity.WALKING);
            }
            if (e.type == ENTITY_TYPE_DEMONETTE)
            {
                e.x += e.vx;
                e.y += e.vy;
                // With level 1 the reversal happens at frame 40 and the charge ends at 40 * 2 + 20
                // = 100. Level 3 gives 30 and 80.
                int target_status_counter = 45 - e.level * 5;
                if (e.status_counter < target_status_counter) {
                    e.vx *= 0.9f;
                    e.vy *= 0.9f;
                } else if (e.status_counter == target_status_counter) {
                    e.vx *= -2;
                    e.vy *= -2;
                } else {
                    e.vx *= 1.1f;
                    e.vy *= 1.1f;
                    // After the reversal the speed grows by 10% per frame, capped at 10 on each
                    // axis.
                    e.vx = Cx.Clamp(e.vx, -10, 10);
                    e.vy = Cx.Clamp(e.vy, -10, 10);
                }
                if (e.status_counter == target_status_counter*2 + 20) {
                    e.set_status(Entity.WALKING);
                    e.vx = 0;
                    e.vy = 0;
                }
            }
        }
        // While teleporting, a zombie throws up earth particles every frame. At frame 64 it moves
        // to the target height if that is still allowed, and at frame 128 it walks again.
        if (isZombieTeleporting(ref e))
        {
            GenerateEarthParticles(e.x + Cx.Rand(map_tile_size) - map_tile_size / 2, e.y, 225, 3, 1, true);
            if (e.status_counter == 64 && isTeleportTargetAllowed(ref e, e.status == Entity.SPECIAL_1, out teleport_target_y)) {
                e.y = teleport_target_y;
                if (isOnscreen(e.x, e.y, 128)) {
                    this.sound.PlaySoundFX(id_zombie_teleport_sound + 1);
                }
            }
            if (e.status_counter == 128) {
                e.set_status(Entity.WALKING);
            }
        }
        // A carried demonette cries every 60 frames of age with one of three consecutive sound
        // ids, and calls a bat to the player when status_counter % 180 == 1.
        if (isDemonetteLifted(ref e)) {
            if (e.age_counter % 60 == 0) {
                this.sound.PlaySoundFX(id_demonette_help_sound + Cx.Rand(3));
            }
            if (e.status_counter % 180 == 1) {
                GenerateBat(player0.x, player0.y, e.level);
            }
        }

        // Any type with the skeleton bit that has idled 20 frames jumps forward with vy -4 and vx
        // 1.6. This is how skeletons get past the walls and edges where they stopped.
        if (e.status == Entity.IDLING && (e.type & ENTITY_TYPE_SKELETON) != 0 && this.game_phase != 3 && e.status_counter == 20) {            
            e.vy = -4;
            e.vx = 1.6f * (e.isLeftFacing ? -1 : 1);
            e.set_status(Entity.WALKING);
        }
        
        if (e.status == Entity.LIFTED) {
            UpdateLiftedEntity(ref e);
        }
        // Physics runs unless the status has a bit in 0x4110 or the enemy is teleporting, flying,
        // an exploding bomb or a thrown ghost.
        if ((e.status & 0x4110) == 0 && !isZombieTeleporting(ref e) && !isEnemyFlying(ref e) 
                && !isBombExploding(ref e) && !isGhostThrown(ref e))
        {
            bool resume_walking = false;
            if (isFragmentOfThrowableObject(ref e)) {
                UpdateFreeFallingEntity(entity_id);
                return;
            }
            else if (hasWings(ref e) && (e.status & 0x11000) != 0) {
                e.x += e.vx;
                e.vy += GRAVITY;
                e.y += e.vy;
                if (e.status_counter > 30) {
                    resume_walking = true;
                }
            }
            else {
                UpdateEntityFalling(ref e);
                // A vy of 0 after UpdateEntityFalling is taken as landed.
                if (e.vy == 0) {
                    resume_walking = true;
                }
            }
            // Walking resumes only outside the listed statuses. It restores the default speed in
            // the facing direction, and resetting start_y recentres a bat's sine bobbing at its
            // new height.
            if (resume_walking && (e.status & (Entity.DYING|Entity.THROWN|Entity.PARRYING|Entity.SPECIAL_1|Entity.SPECIAL_2)) == 0) {
                if (e.status != Entity.WALKING) {
                    e.set_status(Entity.WALKING);
                    e.start_y = e.y;
                }
                e.vx = Math.Abs(e.default_vx) * (e.isLeftFacing ? -1 : 1);
            }
        }
        // A thrown ghost slides horizontally with no gravity until it leaves a 320-pixel margin,
        // then is removed.
        if (isGhostThrown(ref e)) {
            e.x += e.vx;
            if (!isOnscreen(e.x, e.y, 320))
            {
                RemoveEntityAndResetSeeder(ref e);
                return;
            }
        }
        if (e.status == Entity.PARRYING && e.status_counter > 30) {
            e.set_status(Entity.WALKING);
        }
        if (e.status == Entity.DYING)
        {
            if (e.type == ENTITY_TYPE_ZOMBIE) {
                // On the first dying frame the counter jumps ahead by 20 * 2^(level-1), so the
                // revive at frame 300 comes sooner at higher levels. Level 1 starts from 21, level
                // 3 from 81. The zombie comes back with full hp.
                if (e.status_counter == 1) {
                    e.status_counter += 20 * (int)Math.Pow(2, (e.level-1));
                }
                if (e.status_counter > 300) {
                    e.set_status(Entity.WALKING);
                    e.hp = e.max_hp;
                }
            }
            // A bomb left dying for 300 frames explodes on its own.
            if (e.type == ENTITY_TYPE_BOMB && e.status_counter > 300) {
                GenerateBombExplosion(ref e);
                e.type = 0x0000;
            }
            if (e.type != ENTITY_TYPE_THROWABLE)
            {
                // Non-throwable entities with a nonzero subtype vanish after 180 frames. The rest
                // are removed after 360 frames, but not while the player's status is PICKING.
                if (e.subtype != 0x0000 && e.status_counter > 180) {
                    e.type = 0x0000;
                }
                if (e.status_counter > 360 && player0.status != Entity.PICKING)
                {
                    RemoveEntityAndResetSeeder(ref e);
                }
            }
        }
    }
    /// <summary>
    /// Respawning is allowed for subtypes with a bit in 0x20000 or 0x100, or for any subtype in new
    /// game mode 7.
    /// </summary>
    bool UpdateSeederBlock_isRespawnAllowed(ref Entity e) 
    {
        if ((e.subtype & (0x20000|0x100)) != 0) {
            return true;
        }
        return this.actual_newgame == 7;
    }
    /// <summary>
    /// Spawns and tracks one enemy per spawner block. Nothing happens while its son is set. Bat
    /// spawners spawn whenever onscreen after 180 frames of the phase. Others spawn in a band just
    /// outside the view, or whenever force_generation is set. extra counts the spawns, and each
    /// child's seeder is set so removal can free the slot again.
    /// </summary>
    void UpdateSeederBlock(int entity_id, bool force_generation)
    {
        int entity_index;
        int map_tile_size = map.tile_size;
        float limit;
        Entity e = entity[entity_id];
        if (e.son >= 0) {
            return;
        }

        // In new game mode 5, a block with extra2 == 1 follows the player 3 tiles above.
        if (actual_newgame == 5 && e.extra2 == 1) {
            e.x = entity[0].x;
            e.y = entity[0].y - map_tile_size * 3;
        }

        if (e.subtype == 0x100 && game_phase != 3)
        {
            if (isOnscreen(e.x, e.y, 0) && this.game_phase_counter > 180) {
                // The bat appears at the block's x but at the player's height.
                e.son = GenerateBat(e.x, entity[0].y, e.level);
                if (e.son >= 0)
                    entity[e.son].seeder = entity_id;
            }
            return;
        }
        limit = 3 * map_tile_size;
        // The block must be offscreen by the 3-tile margin yet onscreen by the 6-tile one. With
        // 16-pixel tiles that is a 48 to 96 pixel band, unless generation is forced.
        if ((isOffscreen(e.x, e.y, limit) && isOnscreen(e.x, e.y, limit * 2) && UpdateSeederBlock_isRespawnAllowed(ref e)) || force_generation)
        {
            if ((e.subtype & (0x10 | 0x20 | 0x40 | ENTITY_TYPE_BOMBERBEAST | ENTITY_TYPE_FIRE_ELEMENTAL | ENTITY_TYPE_FATTY | ENTITY_TYPE_DEMONETTE | ENTITY_TYPE_PHANTOM_ARMOUR | ENTITY_TYPE_GHOST | 0x20000)) != 0)
            {
                entity_index = GenerateEnemyOfType(e.subtype, e.x, e.y, e.level);
                if (entity_index >= 0) {
                    e.son = entity_index;
                    e.extra++;
                    entity[entity_index].seeder = entity_id;
                }
            }
            return;
        }
    }

    /// <summary>
    /// An idle stalactite checks each tile below it for the player and drops when it finds them. It
    /// falls with gravity, shatters with a sound on landing, and is removed 30 frames later.
    /// Subtype 1 never scans.
    /// </summary>
    void UpdateStalactite(int entity_id)
    {
        int map_tile_size = map.tile_size;
        float old_y;
        Entity e = entity[entity_id];
        Entity player0 = entity[0];
        e.y += e.vy;
        if ((e.status & Entity.IDLING) != 0 && e.subtype != 1) {
            old_y = e.y;
            // The do-while always tests at least one tile down. The probe stops at the first tile
            // where isEntityFalling fails or at the map bottom, so a solid floor blocks detection
            // below it. y is restored afterwards.
            do {
                e.y += map_tile_size;
                if (Entity.areColliding(ref player0, ref e)) {
                    e.set_status(Entity.JUMPING);
                }
            } while (e.y < map.HeightPixel() && isEntityFalling(ref e));
            e.y = old_y;
        }
        if ((e.status & Entity.JUMPING) != 0) {
            e.vy += GRAVITY;
            if (!isEntityFalling(ref e))
            {
                e.set_status(Entity.DYING);
                e.vy = 0;
                this.sound.PlaySoundFX(id_stalactite_breaks_sound);
            }
        }
        if ((e.status & Entity.DYING) != 0 && e.status_counter > 30) {
            RemoveEntityAndResetSeeder(ref e);
        }
    }

    /// <summary>
    /// Subtypes above 1 switch their collision on a 240-frame cycle. Subtype 2 is armed for frames
    /// 150 to 210 and higher subtypes for frames 30 to 90, so the two kinds alternate. Subtypes 0
    /// and 1 are left unchanged.
    /// </summary>
    void UpdateSpikes(int id)
    {
        Entity e = entity[id];
        if (e.subtype > 1) {
            int phase = e.status_counter % 240;
            if (e.subtype == 2) {
                if (Cx.isWithinRange(phase, 150, 210)) {
                    e.enable_collision();
                } else {
                    e.disable_collision();
                }
            } else {
                if (Cx.isWithinRange(phase, 30, 90)) {
                    e.enable_collision();
                } else {
                    e.disable_collision();
                }
            }
        }
    }
    bool isBossAnimEndReached(ref Spine.AnimationState anms){
        // A Spine animation state counts as finished once its Time reaches the animation's
        // Duration.
        return anms.Time >= anms.Animation.Duration;
    }
    bool isBossAnimBeginReached(ref Spine.AnimationState anms){
        return anms.Time <= 0;
    }
    /// <summary>
    /// Floors 0 to 4 clear 3 rows of 33 tiles from column 175 starting at row 31 + 24 * floor, so
    /// floor 2 starts at row 79. Floor 5 clears 5 rows at row 159 and always recalculates shadows.
    /// </summary>
    private void UpdateBoss_1_DestroyFloor(int floor, bool isRecalcShadowNeeded) {
        if (floor == 5) {
            ActivateTrigger_DestroyWall(175, 159, 33, 5, true);
        } else {
            ActivateTrigger_DestroyWall(175, 31 + floor * 24, 33, 3, isRecalcShadowNeeded);
        }
    }
    /// <summary>
    /// Gives the position in an 80-frame spit cycle that starts at counter 20. Counter 20 gives 0,
    /// 99 gives 79 and 100 gives 0 again. Below 20 the result is negative, because C# % keeps the
    /// sign, so 5 gives -15.
    /// </summary>
    int UpdateBoss_1_GetSpitAnimCounter(int boss_id){
        Entity boss = this.entity[boss_id];
        return (boss.status_counter - 20) % 80;
    }
}
}
