/*
 * Runs the per-frame behaviour of the player character in entity slot 0, along with the entities
 * she spawns or touches: sword, flames, particles, moving platforms, and falling or thrown bodies.
 * UpdateSarah reads the stick values joy_x and joy_y and the action checks from isActActivated. It
 * then applies walking, inertia, wall clamping, gravity, ground snapping, collisions against every
 * other slot, picking, jumping, dying, firing and throwing. It does this by setting fields of the
 * shared entity array and switching status through set_status, and status_counter values time each
 * transition. Carrying is a two-way link: Sarah's son holds the carried slot index and that
 * entity's father holds 0, and both go back to -1 on release. Particle helpers spawn entities
 * through GenerateEntityGeneric and set a duration only when a slot index of 0 or more comes back.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.IO.Compression;
using System.IO.IsolatedStorage;
using System.IO.Ports;
namespace AmazingPrincessSarah
{
    public partial class MainPRG : Microsoft.Xna.Framework.Game
    {
        #region HANDLE SARAH

        /// <summary>
        /// Releases the carried entity and kills it: it gets a hop of vy -4 and a horizontal push
        /// of 2 toward Sarah's facing side. It is then placed below any roof by
        /// SetSafeThrownPosition, unlinked on both sides and set to DYING. It reads
        /// entity[sarah.son] without a check, so it needs sarah.son to be 0 or more, as the caller
        /// in the damage branch tests.
        /// </summary>
        private void UpdateSarah_DropSon()
        {
            Entity sarah = entity[0];
            Entity son = entity[sarah.son];
            son.vy = -4;
            son.vx = ((sarah.isLeftFacing ? -1 : 1) * 2);

            SetSafeThrownPosition(ref son, ref sarah);

            son.father = -1;
            son.set_status(Entity.DYING);
            sarah.son = -1;
        }

        /// <summary>
        /// Double jumping is open only when actual_newgame is 4 or more, and then only while
        /// jump_counter is 0 or 1. A jump started while any of the 525824 status bits are set adds
        /// 2 to the counter rather than 1. So from a counter of 1 such a jump leaves 3, and this
        /// test fails until landing resets the counter to 0.
        /// </summary>
        private bool isDoubleJumpAllowed()
        {
            if (actual_newgame < 4)
                return false;

            return entity[0].jump_counter < 2;
        }

        /// <summary>
        /// Has to run once per frame. Most checks compare status_counter against exact frame
        /// numbers, so each timed branch fires on a single frame.
        /// </summary>
        private void UpdateSarah()
        {
            Entity sarah = entity[0];

            // In game phase 3 the cutscene routine moves her, and none of the physics or input
            // below runs.
            if (game_phase == 3)
            {
                UpdateCutScene_SarahFallAndWalking();
                return;
            }

            bool hasToDie = false;

            // The stick counts only outside a 0.1 dead zone, and is ignored entirely while any of
            // the 407808 status bits are set.
            if (System.Math.Abs(joy_x) > 0.1f)
                if ((sarah.status & 407808) == 0)
                {
                    // Only switches to WALKING when none of the 525824 bits are set, so steering
                    // in those states keeps the current status.
                    if ((sarah.status & 525824) == 0)
                        sarah.set_status(Entity.WALKING);

                    float speedFactor = isCarryingFatty(ref sarah) ? 1 : 3;
                    // Accelerate only while vx is still below the stick target of joy_x times the
                    // speed factor; carrying a fatty caps the target at 1 instead of 3. From rest
                    // the step is 0.5, after that it is 0.3 per frame.
                    if ((sarah.vx >= 0 && sarah.vx < (joy_x * speedFactor)) || (sarah.vx <= 0 && sarah.vx > (joy_x * speedFactor)))
                        sarah.vx += System.Math.Sign(joy_x) * (System.Math.Abs(sarah.vx) < 1 ? 0.5f : 0.3f);

                    // Facing follows the stick sign each frame the stick is read, even when the
                    // speed is already at target and no acceleration is added.
                    sarah.isLeftFacing = joy_x < 0;
                }

            // Outside the 12288 states, inertia pulls vx toward zero by the amount
            // UpdateSarah_GetInertiaFactor returns, and water drift is updated. Any speed under
            // 0.2 is then cut to 0 so she does not creep.
            if ((sarah.status & 12288) == 0)
            {
                sarah.vx -= System.Math.Sign(sarah.vx) * UpdateSarah_GetInertiaFactor(ref sarah);
                UpdateWaterDriftXToSarah(ref sarah);

                if (System.Math.Abs(sarah.vx) < 0.2f)
                    sarah.vx = 0;
            }

            // Moves by her own speed plus water drift. If that lands her against a wall, she steps
            // back one pixel at a time against the motion until the wall test fails. She then
            // steps one pixel forward again, ending at the last position where the wall test still
            // held.
            if ((sarah.vx + sarah.drift_vx) != 0)
            {
                sarah.x += sarah.vx + sarah.drift_vx;
                if (isEntityAgainstWall(ref sarah, sarah.vx + sarah.drift_vx < 0))
                {
                    while (isEntityAgainstWall(ref sarah, sarah.vx + sarah.drift_vx < 0))
                        sarah.x -= System.Math.Sign(sarah.vx + sarah.drift_vx);

                    sarah.x += System.Math.Sign(sarah.vx + sarah.drift_vx);

                    // Speed is cleared only when she moves the way the stick points. Drift pushing
                    // against a centred stick leaves vx as it was.
                    if (System.Math.Sign(sarah.vx + sarah.drift_vx) == System.Math.Sign(joy_x))
                        sarah.vx = 0;

                    if ((sarah.status & Entity.WALKING) != 0)
                    {
                        sarah.set_status(Entity.IDLING);
                    }

                }
            }

            // Runs when she has stopped, the stick is centred and any of the 8272 bits are set.
            if (sarah.vx == 0 && System.Math.Abs(joy_x) < 0.1f && ((sarah.status & 8272) != 0))
            {
                sarah.start_x = sarah.x;// setting this value is important
                if ((sarah.status & Entity.WALKING) != 0)
                    sarah.set_status(Entity.IDLING);
            }


            // Gravity runs while nothing supports her or while she is still rising from a jump.
            if (isEntityFalling(ref sarah) || sarah.vy < 0)
            {
                // On a climbable surface, holding the stick below -0.4 slides her at full gravity
                // up to 6 pixels per frame. Otherwise she creeps down at 0.03 per frame, capped at
                // 0.5.
                if (sarah.status == Entity.CLIMBING && isEntityClimbing(ref sarah))
                {
                    if (joy_y < -0.4f)
                    {
                        sarah.vy += GRAVITY;
                        if (sarah.vy > 6)
                            sarah.vy = 6;
                    }
                    else
                    {
                        sarah.vy += 0.03f;
                        if (sarah.vy > 0.5f)
                            sarah.vy = 0.5f;
                    }
                    sarah.y += sarah.vy;
                }
                else
                {
                    sarah.vy += GRAVITY;

                    if (sarah.vy > MAX_GRAVITY)
                        sarah.vy = MAX_GRAVITY;

                    sarah.y += sarah.vy;

                    // Airborne without a moving platform and outside the 538112 states, she is
                    // switched to JUMPING, the airborne status that later jump and
                    // landing checks test.
                    if (!isEntityOnMovingPlatform(ref sarah) && (sarah.status & 538112) == 0)
                    {
                        sarah.set_status(Entity.JUMPING);
                    }
                }
            }

            // Landing happens when she is supported, not rising, and in any of the 536064 states.
            // Smoke appears only if she hit the ground at exactly MAX_GRAVITY, meaning after a
            // long fall. The jump counter returns to 0 here, and the ACT_JUMP check is called with
            // its result discarded.
            if (!isEntityFalling(ref sarah) && sarah.vy >= 0 && (sarah.status & 536064) != 0)
            {
                if ((sarah.status & 525824) != 0 && sarah.vy == MAX_GRAVITY)
                {
                    GenerateSmokeParticles(sarah.x, sarah.y, 100);
                }

                sarah.vy = 0;
                sarah.jump_counter = 0;
                isActActivated(ACT_JUMP, true);
                if ((sarah.status & Entity.DYING) == 0)
                    sarah.set_status(Entity.IDLING);
            }

            // Outside the 540160 states she is pushed up a pixel at a time while the support test
            // still finds ground, then moved down one pixel. Sunk 3 pixels into a slope, she rises
            // until unsupported and drops back one, resting on the last supported row.
            if ((sarah.status & 540160) == 0)
            {
                while (!isEntityFalling(ref sarah))
                    sarah.y--;

                sarah.y++;
            }

            // With actual_newgame at 4, princess_curse_counter counts down once per frame while
            // she is alive. No code here raises it again, so once it reaches 0 her flicker is
            // cleared and the area damage is issued on every frame.
            if (actual_newgame == 4 && sarah.status != Entity.DYING)
            {
                if (princess_curse_counter > 0)
                    princess_curse_counter -= 1;

                if (princess_curse_counter == 0)
                {
                    // starting to create fire
                    sarah.flickering_counter = 0;
                    GenerateAoeDamage(sarah.x, sarah.y, 8, 300, true, 1);
                }
            }

            #region ITERATE FOR ENTITY COLLISION
            // Checks every slot against her, skipping empty slots (type 0) and any type with a bit
            // of 3 set.
            for (int i = 0; i < MAX_ENTITIES; i++)
            {
                Entity other = entity[i];

                if (other.type == 0 || ((other.type & 3) != 0))
                    continue;

                if (Entity.areColliding(ref sarah, ref other))
                {
                    // Damage needs an attacker with damage above 0 that is outside the 57344
                    // states and not a teleporting zombie. It also needs her flicker at 0, which
                    // gives her invulnerability frames after a survived hit, and none of the 12288
                    // bits. Her hp is clamped at 0.
                    if (other.damage > 0 && ((other.status & 57344) == 0) && !isZombieTeleporting(ref other))
                    {
                        if (sarah.flickering_counter == 0 && ((sarah.status & 12288) == 0))
                        {
                            sarah.hp -= other.damage;
                            if (sarah.hp < 0)
                                sarah.hp = 0;

                            // The popup shows the damage amount and flies away from the attacker:
                            // negative vx when the attacker is on her right. Its upward speed also
                            // depends on a random term.
                            GenerateEntityGeneric(ENTITY_TYPE_POINTS, 1, sarah.x, sarah.y - 32, (other.x > sarah.x ? -1f : 1f) * (Cx.Rand(5) + 4f) / 4, -5 + (Cx.Rand(5) + 4f) / 2, 36, 0, other.damage);

                            // when sarah get hurt, she drops her son
                            if (sarah.son >= 0)
                                UpdateSarah_DropSon();

                            // Knockback: she turns to face the attacker, then is pushed away from
                            // it at 1 pixel per frame with a small hop of vy -2.
                            sarah.set_status(Entity.HURTING);
                            sarah.vy = -2;
                            sarah.isLeftFacing = sarah.x > other.x;
                            sarah.vx = (sarah.isLeftFacing ? 1 : -1) * 1;

                            if ((other.type & 4224) != 0)
                            {
                                // destroy the "AoE" effect after the damage it has caused
                                other.type = 0;
                            }

                            sound.PlaySoundFX(id_sarah_wound_sound + Cx.Rand(3), false);
                        }
                    }

                    // Picking needs a pickable entity, any of the 80 status bits and empty hands.
                    // Either stick-down plus fire or the pick action works. Because of the && and
                    // || order, the fire check is evaluated only while the stick is down.
                    if (isPickableEntity(ref other) && ((sarah.status & 80) != 0) && sarah.son == -1)
                    {
                        if ((joy_y < -0.4f) && isActActivated(ACT_FIRE, true) || isActActivated(ACT_PICK, true))
                        {
                            // Only her side of the link is set here. The carried entity's father
                            // and LIFTED status follow 15 frames later, when PICKING ends.
                            sarah.son = i;
                            sarah.vx = 0;
                            sarah.set_status(Entity.PICKING);
                        }
                    }

                    // Every bonus shows a popup of its max_hp, plays the heart sound and clears
                    // its slot. Only subtype 2 actually heals, by max_hp, capped at her own
                    // max_hp.
                    if ((other.type & ENTITY_TYPE_BONUS) != 0)
                    {
                        if (other.subtype == 2 && sarah.status != Entity.DYING)
                            sarah.hp = Math.Min(sarah.hp + other.max_hp, sarah.max_hp);

                        GenerateEntityGeneric(ENTITY_TYPE_POINTS, 2, sarah.x, sarah.y - 32, 0, -4, 36, 0, other.max_hp);
                        sound.PlaySoundFX(id_heart_taken_sound, false);
                        other.type = 0;
                    }

                    // Riding needs her at or above the platform's top plus one tile while moving
                    // down, and a platform that is not DYING. Subtype-4 platforms switch to
                    // SPECIAL_1, and UpdateMovingPlatform turns that into DYING after 30 frames.
                    // She takes the platform's vx and its y. Her vy becomes 0 once the platform is
                    // at or below end_y, and its own vy otherwise.
                    if ((other.type & ENTITY_TYPE_MOVING_PLATFORM) != 0)
                        if (sarah.y <= (other.y + map.tile_size) && sarah.vy > 0)
                            if (other.status != Entity.DYING)
                            {
                                if (((other.subtype & 4) != 0) && other.status != Entity.SPECIAL_1)
                                    other.set_status(Entity.SPECIAL_1);

                                sarah.x += other.vx;
                                sarah.y += other.vy;
                                sarah.y = other.y;
                                sarah.vy = other.end_y <= other.y ? 0 : other.vy;
                                if ((sarah.status & Entity.JUMPING) != 0)
                                {
                                    sarah.set_status(Entity.WALKING);
                                    sarah.jump_counter = 0;
                                }
                            }

                    // A map exit reached in any of the 80 states starts the scripted walk-out at
                    // speed 5, moves to game phase 5 and fades music to 0. The exit slot is
                    // cleared so this happens only once.
                    if ((other.type & ENTITY_TYPE_MAP_EXIT) != 0)
                    {
                        if ((sarah.status & 80) != 0)
                        {
                            sarah.set_status(Entity.WALKING);
                            sarah.vx = 5;
                            SetGamePhase(5);
                            sound.SetVolumeMusicTarget(0);
                            other.type = 0;
                        }
                    }

                    // Only hidden triggers react, only in the 80 states, and each is removed after
                    // it activates.
                    if ((other.type & ENTITY_TYPE_TRIGGER) != 0)
                        if (isHiddenTrigger(other.subtype) && (sarah.status & 80) != 0)
                        {
                            ActivateHiddenTrigger(ref other);
                            other.type = 0;
                        }
                }
            }
            #endregion

            // After the pick-up animation has run 15 frames, the carried entity is
            // bound to slot 0 with father 0.
            if (sarah.status == Entity.PICKING && sarah.status_counter == 15)
            {
                sarah.set_status(Entity.IDLING);

                if (sarah.son >= 0)
                {
                    Entity son = entity[sarah.son];
                    son.father = 0;
                    son.set_status(Entity.LIFTED);
                }
            }

            // A jump press is honoured unless she is hurt, dying, picking, firing or throwing. The
            // airborne 525824 states also block it, unless isDoubleJumpAllowed is true.
            if ((sarah.status & ((isDoubleJumpAllowed() ? 0 : 525824) | Entity.HURTING | Entity.DYING | Entity.PICKING | Entity.FIRING | Entity.FIRING_AND_JUMPING | Entity.THROWING)) == 0 && isActActivated(ACT_JUMP, true))
            {
                // From CLIMBING, a stick held away from her facing gives a wall kick of speed 8 up
                // and sideways and flips her facing. Stick-down drops her off with a push of 2.
                // Anything else only calls the ACT_JUMP check again.
                if (sarah.status == Entity.CLIMBING)
                {
                    // test if it's a jump to get out of a wall
                    if (sarah.isLeftFacing && joy_x > 0.3f || !sarah.isLeftFacing && joy_x < -0.3f)
                    {
                        sarah.vx = 8 * (sarah.isLeftFacing ? 1 : -1);
                        sarah.vy = -8;
                        sarah.isLeftFacing = !sarah.isLeftFacing;
                        sarah.set_status(Entity.JUMPING);
                        sound.PlaySoundFX(id_sarah_jump_sound + Cx.Rand(3), false);
                        GenerateSmokeParticles(sarah.x, sarah.y, 100);
                    }
                    else if (joy_y < -0.4f)
                    {
                        // test if it's a jump to get out of a platform
                        sarah.vx = 2 * (sarah.isLeftFacing ? 1 : -1);
                        sarah.vy = -2;
                        sarah.y += sarah.vy;
                        sarah.set_status(Entity.JUMPING);
                    }
                    else
                        isActActivated(ACT_JUMP, true);
                }
                else
                {
                    // This extra count for airborne jumps, plus the one after it, is what limits
                    // the double jump to a single use.
                    if ((sarah.status & 525824) != 0)
                        sarah.jump_counter += 1;

                    // Carrying a fatty cuts the jump impulse from -6 to -2. The first step is
                    // applied at once.
                    sarah.vy = isCarryingFatty(ref sarah) ? -2 : -6;
                    sarah.set_status(Entity.JUMPING);
                    sarah.y += sarah.vy;
                    sound.PlaySoundFX(id_sarah_jump_sound + Cx.Rand(3), false);
                    sarah.jump_counter += 1;
                }
            }

            if (sarah.vy < 0)
            {
                // false jumping if there is an obstacle above sarah
                while (isEntityAgainstRoof(ref sarah))
                {
                    sarah.y += 1;
                    sarah.vy = 0;
                }
            }

            // when sarah die, she dies and falls into the dead end
            if (sarah.status == Entity.HURTING && sarah.status_counter == 20)
            {
                if (sarah.hp > 0) // she can also "die" colliding with enemy different than a dangerous gap, but she should keep her hp
                {
                    // A survived hit grants 60 frames of flicker, which blocks damage in the
                    // collision branch, and JUMPING status so gravity carries her back to the
                    // ground.
                    sarah.flickering_counter = 60;
                    sarah.set_status(Entity.JUMPING);
                }
                else
                    hasToDie = true;
            }

            // Besides running out of hp, she dies in three cases. She may fall 128 pixels below
            // the map's pixel height. She may be off screen by more than 96 pixels while a
            // triggered platform is active. Or a boss may exist in castle 2 while she is outside
            // the wide 640 by 360 margins, with 64 below.
            if (sarah.status != Entity.DYING)
            {
                // she needs to get deep inside the hole
                if (sarah.y > (map.HeightPixel() + 32 * 4))
                    hasToDie = true;

                if (isTriggeredPlatformActivated() && !isOnscreen(sarah.x, sarah.y, 96, 96, 96, 96))
                    hasToDie = true;

                if (GetUniqueEntityId(ENTITY_TYPE_BOSS) >= 0 && actual_castle == 2 && !isOnscreen(sarah.x, sarah.y, 640, 360, 640, 32 * 2))
                    hasToDie = true;
            }

            // Death start: a hop of vy -4, music stopped and the death sound played, all on the
            // single frame hasToDie is set.
            if (hasToDie)
            {
                sarah.set_status(Entity.DYING);
                sarah.vy = -4;
                sound.StopMusic();
                sound.PlaySoundFX(id_sarah_die_sound, false);
            }

            // While dying, vx decays by 0.05 per frame and snaps to 0 below 0.1. After 240 frames
            // of DYING, game phase 4 is set once, because the phase check skips later frames.
            if (sarah.status == Entity.DYING)
            {
                sarah.vx -= System.Math.Sign(sarah.vx) * 0.05f;
                if (System.Math.Abs(sarah.vx) < 0.1f)
                    sarah.vx = 0;

                if (sarah.status_counter == 240 && game_phase != 4)
                    SetGamePhase(4);
            }

            // A fire press outside the 930560 states picks one of four actions. Airborne JUMPING
            // keeps her momentum with a *_AND_JUMPING variant, while on the ground her speed is
            // zeroed. Holding something turns the action into a throw.
            if ((sarah.status & 930560) == 0 && isActActivated(ACT_FIRE, true))
                if (sarah.status == Entity.JUMPING)
                {
                    sarah.set_status(sarah.son >= 0 ? Entity.THROWING_AND_JUMPING : Entity.FIRING_AND_JUMPING);
                }
                else
                {
                    sarah.set_status(sarah.son >= 0 ? Entity.THROWING : Entity.FIRING);
                    sarah.vx = 0;
                }

            // The throw runs on frame numbers: the carried entity is released at status_counter 6,
            // and she returns to IDLING at 37.
            if ((sarah.status & 786432) != 0)
            {
                if (sarah.status_counter == 6)
                {
                    Entity son = entity[sarah.son];

                    // setting up new throwable enemy
                    son.set_status(Entity.THROWN);
                    son.vy = -3;

                    // The throw speed depends on the entity's type: 3, 8, 5 or 3 by throwable
                    // subtype, 16 for ghosts, and 5 for anything else. It is mirrored by the
                    // carried entity's own facing.
                    if ((son.type & 1536) != 0)
                    {
                        son.vx = 3;
                    }
                    else if (son.type == 256)
                    {
                        son.vx = 8;
                    }
                    else if (son.type == ENTITY_TYPE_THROWABLE)
                    {
                        if ((son.subtype & 48) != 0)
                            son.vx = 5;
                        else
                            son.vx = 3;
                    }
                    else if (son.type == ENTITY_TYPE_GHOST)
                    {
                        son.vx = 16;
                    }
                    else
                        son.vx = 5;

                    if (son.isLeftFacing)
                        son.vx *= -1;

                    // The in-flight collision box is chosen by type, and for throwables by subtype
                    // and actual_castle. The first matching branch wins, so a type with any of the
                    // 19056 bits never reaches the later tests.
                    if ((son.type & 19056) != 0)
                        son.set_cbox(-16, -10, 16, 0);
                    else if ((son.type & 256) != 0)
                        son.set_cbox(-12, -10, 12, 0);
                    else if ((son.type & ENTITY_TYPE_GHOST) != 0)
                        son.set_cbox(-16, -24, 16, 0);
                    else if (son.type == ENTITY_TYPE_FATTY)
                        son.set_cbox(-26, -24, 26, 0);
                    else if (son.type == ENTITY_TYPE_PHANTOM_ARMOUR)
                        son.set_cbox(-22, -20, 22, 0);
                    else if (isKnightBossHead(ref son))
                        son.set_cbox(-16, -24, 16, 0);
                    else if (son.type == ENTITY_TYPE_THROWABLE)
                    {
                        if ((son.subtype & 48) != 0)
                        {
                            if (actual_castle == 1)
                                son.set_cbox(-12, -16, 12, 0);
                            else if (actual_castle == 2)
                                son.set_cbox(-10, -14, 10, 0);
                            else if (actual_castle == 3)
                                son.set_cbox(-13, -18, 13, 0);
                            else
                                son.set_cbox(-10, -28, 10, 0);
                        }
                        else if (son.subtype == 64)
                        {
                            if (actual_castle == 1)
                                son.set_cbox(-24, -20, 24, 0);
                            else if (actual_castle == 2)
                                son.set_cbox(-14, -20, 14, 0);
                            else if (actual_castle == 3)
                                son.set_cbox(-20, -24, 20, 0);
                            else
                                son.set_cbox(-16, -36, 16, 0);
                        }
                        else if (son.subtype == 128)
                        {
                            if (actual_castle == 1)
                                son.set_cbox(-28, -12, 28, 0);
                            else if (actual_castle == 2)
                                son.set_cbox(-16, -22, 16, 0);
                            else if (actual_castle == 3)
                                son.set_cbox(-24, -30, 24, 0);
                            else
                                son.set_cbox(-19, -42, 19, 0);
                        }
                        else if (son.subtype == 256)
                        {
                            if (actual_castle == 1)
                                son.set_cbox(-28, -56, 28, 0);
                            else if (actual_castle == 2)
                                son.set_cbox(-20, -36, 20, 0);
                            else if (actual_castle == 3)
                                son.set_cbox(-30, -60, 30, 0);
                            else
                                son.set_cbox(-26, -58, 26, 0);
                        }
                    }

                    // Ghosts skip the roof-safe repositioning and leave from where they are.
                    if (son.type != ENTITY_TYPE_GHOST)
                        SetSafeThrownPosition(ref son, ref sarah);

                    son.father = -1;
                    sarah.son = -1;

                    sound.PlaySoundFX(id_sarah_throw_sound + Cx.Rand(3), false);

                }

                if (sarah.status_counter == 37)
                {
                    sarah.set_status(Entity.IDLING);
                }

            }

            // Sword swing, for the 768 states: a type-2 entity with father 0 is spawned at frame
            // 4, so UpdateSarahSword can follow her, and the swing ends at frame 26.
            if ((sarah.status & 768) != 0)
            {
                //generating new sword
                if (sarah.status_counter == 4)
                {
                    int son_id = GenerateEntityGeneric(2, 0, 0, 0, 0, 0, -1, 0, 2);
                    if (son_id >= 0)
                        entity[son_id].father = 0;
                }

                if (sarah.status_counter == 26)
                {
                    sarah.set_status(Entity.IDLING);
                }
            }

            if (sarah.flickering_counter > 0)
                sarah.flickering_counter--;

            UpdateSarah_GenerateSplashes(ref sarah);

        }

        #endregion

        private bool isManekinekoTile(int tile)
        {
            return false;
        }

        /// <summary>
        /// Each frame the sword is placed 16 pixels ahead of its owner on the facing side and 12
        /// pixels up. Its hit box extends 32 pixels toward the facing side. The slot is cleared
        /// when the sword's own status_counter reaches 8.
        /// </summary>
        private void UpdateSarahSword(int id)
        {
            int bonus_id, base_bonus_x, base_bonus_y;
            int tx = 0;
            int ty = 0;
            int tile;
            Entity entity = MainPRG.entity[id];
            // entity.father must be a valid slot index here. The swing code sets it to 0 right
            // after spawning.
            Entity owner = MainPRG.entity[entity.father];

            entity.x = owner.x + (owner.isLeftFacing ? -16 : 16);
            entity.y = owner.y - 12f;
            entity.isLeftFacing = owner.isLeftFacing;
            entity.set_cbox(entity.isLeftFacing ? -32 : 0, -16, entity.isLeftFacing ? 0 : 32, 0);

            // check if hitted map
            if (isEntityAgainstWall(ref entity, entity.isLeftFacing, ref tx, ref ty))
            {
                tile = map.GetTileAtPosition(tx, ty, 0);

                if (isManekinekoTile(tile))
                {
                    GenerateHitParticles(entity.x, entity.y);
                    entity.type = 0;

                    if (tile > 62)
                    {
                        base_bonus_x = tx * map.tile_size;
                        base_bonus_y = ty * map.tile_size;

                        bonus_id = GenerateEntityGeneric(ENTITY_TYPE_BONUS, tile - 63, base_bonus_x + 16, base_bonus_y + 16, 0, 0, 16, map.tile_size / 2, 0);
                    }
                }
            }

            if (entity.status_counter == 8)
            {
                entity.type = 0;
            }
        }

        /// <summary>
        /// Position moves by the old velocity before gravity is added, so gravity affects the next
        /// frame's step. No speed cap is applied. The entity is removed once more than 320 pixels
        /// off screen.
        /// </summary>
        private void UpdateFreeFallingEntity(int entity_id)
        {
            Entity entity = MainPRG.entity[entity_id];
            entity.x += entity.vx;
            entity.y += entity.vy;
            entity.vy += GRAVITY;
            if (!isOnscreen(entity.x, entity.y, 320))
                entity.type = 0;
        }

        /// <summary>
        /// A flame falls under capped gravity. On the ground its y is floored to a multiple of 16,
        /// so a y of 37 becomes 32.
        /// </summary>
        private void UpdateFlame(int entity_id)
        {
            int next_flame_id;
            Entity e = entity[entity_id], next_flame;


            e.x += e.vx;
            e.y += e.vy;
            e.vy += GRAVITY;

            if (e.vy > MAX_GRAVITY)
                e.vy = MAX_GRAVITY;

            if (!isEntityFalling(ref e) && e.vy >= 0)
            {
                e.vy = 0;
                e.y = e.y - (e.y % 16);
            }

            // At age 8 each flame spawns one successor 8 pixels ahead in its travel direction,
            // with vy 0 and the same status, so flames chain across the floor. A flame dies off
            // screen, against a wall or after age 20.
            if (e.age_counter == 8) // every X frames
            {
                next_flame_id = GenerateFlame(e.x + System.Math.Sign(e.vx) * 8, e.y + e.vy * 2, e.vx, 0, e.level);
                if (next_flame_id >= 0)
                {
                    next_flame = MainPRG.entity[next_flame_id];
                    next_flame.set_status(e.status);
                }
            }

            // if the entity get outside the screen, it has to be removed
            if (!isOnscreen(e.x, e.y, 320) || isEntityAgainstWall(ref e, e.isLeftFacing) || e.age_counter > 20)
                e.type = 0;
        }

        /// <summary>
        /// Spawns 100 fire particles at random angles, each up to 32 pixels from the centre and
        /// moving outward at (Rand(10)+1)*0.05 pixels per frame, each lasting 30 frames.
        /// </summary>
        private void GenerateBombExplosionParticles(ref Entity e)
        {
            int distance, fx_id;
            for (int i = 0; i < 100; i++)
            {
                float cos, sin, v, angle;
                angle = MathHelper.ToRadians(Cx.Rand(360));
                cos = (float)System.Math.Cos(angle);
                sin = (float)System.Math.Sin(angle);
                v = (Cx.Rand(10) + 1) * 0.05f;

                distance = System.Math.Min(32, Cx.Rand(32));

                fx_id = GenerateEntityGeneric(ENTITY_TYPE_PARTICLE, 64, e.x + cos * distance, e.y + sin * distance, cos * v, sin * v, id_particle_fire, 0, 0);
                if (fx_id >= 0)
                    entity[fx_id].duration = 30;
            }
        }

        private void GenerateBombExplosion(ref Entity e)
        {
            GenerateBombExplosionParticles(ref e);
            GenerateBombAoeDamage(ref e);

            // Tile destruction happens only for bombs whose extra is 1. The sound plays only
            // within 128 pixels of the screen.
            if (e.extra == 1)
                DestroyTilesOnBombExplosion(ref e, 140, 201, 187, 203);

            if (isOnscreen(e.x, e.y, 128))
                sound.PlaySoundFX(id_bomb_explosion_sound, false);
        }

        /// <summary>
        /// The spark swings on an ellipse with radius 32 across and 16 down, centred on its start
        /// point. The angle stays within 20 degrees of 270, where sine is -1, so the spark sits
        /// above its start. Speed is (entity_id % 4 + 4) * 0.003, giving 0.012 to 0.021, and
        /// entity_id*13 offsets the phase so sparks are out of step.
        /// </summary>
        private void UpdateParticle_UpdateSaveStatueSpark(int entity_id)
        {
            Entity p = entity[entity_id], save, player = entity[0];
            float angle;
            float sway_speed = (entity_id % 4 + 4) * 0.003f;

            angle = MathHelper.ToRadians((float)System.Math.Cos(sway_speed * p.age_counter + entity_id * 13) * 20 + 270);

            p.x = p.start_x + (float)System.Math.Cos(angle) * 32;
            p.y = p.start_y + (float)System.Math.Sin(angle) * 16;

            save = entity[p.father];
            // Once the statue is in SPECIAL_1, the spark is blended toward a point 32 pixels above
            // the player. The pull weight grows by 5 per statue frame up to 100, reached after 20
            // frames.
            if (save.status == Entity.SPECIAL_1)
            {
                float pull = System.Math.Min(100, save.status_counter * 5);
                p.x = blend(p.x, player.x, pull);
                p.y = blend(p.y, player.y - 32, pull);
            }

        }

        private void UpdateParticle(int entity_id)
        {
            Entity p = entity[entity_id];

            // Subtype 128 sparks use their own motion and skip gravity, wall tests and expiry
            // entirely.
            if (p.subtype == 128)
            {
                UpdateParticle_UpdateSaveStatueSpark(entity_id);
                return;
            }

            // obey the gravity of Sarah's world
            if ((p.subtype & 316) != 0)
                p.vy += GRAVITY * (p.subtype == 4 ? 0.5f : 1);

            p.x += p.vx;
            p.y += p.vy;

            // particles mustn't be rendered after out of screen view
            if (!isOnscreen(p.x, p.y, 128))
                p.type = 0;

            // check if hitted map
            if (isEntityAgainstWall(ref p, p.isLeftFacing))
            {
                // Against a wall, subtypes with any of the 21 bits vanish at once. Subtype 8, and
                // subtype 32 only when extra is 1, vanish only while falling. The extra flag comes
                // from GenerateEarthParticles' isSolidStoppable.
                if ((p.subtype & 21) != 0 ||
                    ((p.subtype & (8 | (p.extra == 1 ? 32 : 0))) != 0 && p.vy > 0))
                    p.type = 0;
            }

            // Expiry tests equality with duration. Particles with the 256 bit never expire this
            // way and are removed only off screen or by walls.
            if (p.status_counter == p.duration)
                if ((p.subtype & 256) == 0)
                    p.type = 0;

        }

        private void UpdateMovingPlatform(int id)
        {
            Entity entity = MainPRG.entity[id];

            // Horizontal ping-pong: when within one step of end_x, the platform reverses, snaps to
            // end_x and swaps start and end. With start 100, end 200 and vx 2, at x 198 it becomes
            // vx -2, x 200, end_x 100 and start_x 200, then moves to 198.
            if (entity.vx != 0)
            {
                if (System.Math.Abs(entity.x - entity.end_x) <= System.Math.Abs(entity.vx))
                {
                    entity.vx *= -1;
                    entity.x = entity.end_x;
                    entity.end_x = entity.start_x;
                    entity.start_x = entity.x;
                }
                entity.x += entity.vx;
            }

            // when moving platform have different style...
            if (entity.status == Entity.SPECIAL_1)
            {
                if (entity.status_counter > 30)
                {
                    entity.set_status(Entity.DYING);
                    return;
                }
            }
            else if (entity.status == Entity.DYING)
            {
                // stucked platform - wait for some frames to bring the platform back to start position
                if (entity.status_counter > 120)
                {
                    entity.set_status(Entity.IDLING);
                    return;
                }
            }
            else if (entity.vy != 0)
            {
                if (System.Math.Abs(entity.y - entity.end_y) <= System.Math.Abs(entity.vy))
                {
                    // check custom movement cases...
                    if (entity.type == ENTITY_TYPE_MOVING_PLATFORM && entity.subtype == 8)
                    {
                        entity.vy = 0;
                    }
                    else // regular "out-of-range" check
                    {
                        entity.vy *= -1;
                        entity.y = entity.end_y;
                        entity.end_y = entity.start_y;
                        entity.start_y = entity.y;
                    }
                }
                entity.y += entity.vy;
            }

        }

        /// <summary>
        /// Samples the segment once per tile: first stepping x from the left end and interpolating
        /// y, then stepping y from the top end and interpolating x. Any solid tile blocks it, and
        /// the far end point is never sampled. A vertical or horizontal segment skips the loop with
        /// the zero span, so there is no division by zero. With 32-pixel tiles, (0,0) to (64,32)
        /// samples (0,0), (32,16), then (0,0).
        /// </summary>
        private bool isLineOfSightAvailable(float x1, float y1, float x2, float y2)
        {
            float fx;
            float fy;
            float ts = map.tile_size;
            float f_x0, f_y0, f_x1, f_y1;
            if (x1 > x2)
            {
                f_x0 = x2;
                f_y0 = y2;
                f_x1 = x1;
                f_y1 = y1;
            }
            else
            {
                f_x0 = x1;
                f_y0 = y1;
                f_x1 = x2;
                f_y1 = y2;
            }

            for (fx = f_x0; fx < f_x1; fx += ts)
                if (map.isSolidTile(map.GetTileAtPositionPixel((int)fx, (int)(f_y0 + ((fx - f_x0) / (f_x1 - f_x0) * (f_y1 - f_y0))))))
                    return false;

            if (y1 > y2)
            {
                f_x0 = x2;
                f_y0 = y2;
                f_x1 = x1;
                f_y1 = y1;
            }
            else
            {
                f_x0 = x1;
                f_y0 = y1;
                f_x1 = x2;
                f_y1 = y2;
            }

            for (fy = f_y0; fy < f_y1; fy += ts)
                if (map.isSolidTile(map.GetTileAtPositionPixel((int)(f_x0 + ((fy - f_y0) / (f_y1 - f_y0) * (f_x1 - f_x0))), (int)fy)))
                    return false;

            return true;
        }

        /// <summary>
        /// Looks from half the source's cbox_y1 offset to two points on the target, its y plus
        /// cbox_y1 and its y plus cbox_y2. The target counts as visible if either line is clear.
        /// </summary>
        private bool isEntityVisible(ref Entity source, ref Entity target)
        {
            float divisor = 1;
            return (isLineOfSightAvailable(source.x, source.y + source.cbox_y1 / 2, target.x, target.y + target.cbox_y1 / divisor) ||
                        isLineOfSightAvailable(source.x, source.y + source.cbox_y1 / 2, target.x, target.y + target.cbox_y2 / divisor));
        }

        /// <summary>
        /// Clears father on every entity pointing at entity_id. The son field of entity_id itself
        /// is left unchanged.
        /// </summary>
        private void UnsetEntitySon(int entity_id)
        {
            for (int i = 0; i < MAX_ENTITIES; i++)
            {
                if (entity[i].father == entity_id)
                    entity[i].father = -1;
            }
        }

        /// <summary>
        /// Ten hit sparks start 3 pixels from the point at random angles, move at 1 to Rand(4)+1
        /// pixels per frame, and last 12+Rand(12) frames.
        /// </summary>
        private void GenerateHitParticles(float x, float y)
        {
            int fx_id;
            for (int i = 0; i < 10; i++)
            {
                float cos, sin, v, angle;
                angle = MathHelper.ToRadians(Cx.Rand(360));
                cos = (float)System.Math.Cos(angle);
                sin = (float)System.Math.Sin(angle);
                v = (Cx.Rand(4) + 1);

                fx_id = GenerateEntityGeneric(ENTITY_TYPE_PARTICLE, 1, x + cos * 3, y + sin * 3, cos * v, sin * v, id_particle_hit, 4, 0);
                if (fx_id >= 0)
                    entity[fx_id].duration = 12 + Cx.Rand(12);
            }
        }

        private void GenerateSmokeParticles(float x, float y, float intensity)
        {
            int fx_id;
            // The particle count is intensity truncated, so 0.9 spawns none.
            int lim = (int)(intensity);
            for (int i = 0; i < lim; i++)
            {
                float cos, sin, v, angle;
                // Angles start at 225 degrees over a 90-degree span. Their sines are negative, and
                // y grows downward, since gravity adds to it, so the smoke fans upward.
                angle = MathHelper.ToRadians(Cx.Rand(90) + 225);
                cos = (float)System.Math.Cos(angle);
                sin = (float)System.Math.Sin(angle);
                v = (Cx.Rand(10) / 10f + 1);

                fx_id = GenerateEntityGeneric(ENTITY_TYPE_PARTICLE, 2, x + cos * 3, y + sin * 3, cos * v, sin * v, id_particle_smoke, 12, 0);
                if (fx_id >= 0)
                    entity[fx_id].duration = 30 + Cx.Rand(30);
            }
        }

        /// <summary>
        /// vx is overwritten each loop: it flips sign and shrinks, so successive flakes alternate
        /// sides and slow down. vy uses the previous vx. Taking the random terms as 0 with vx 4
        /// gives flake one vx -2 and vy -3, then flake two vx 1 and vy -2.
        /// </summary>
        private void GenerateSnowParticles(float x, float y, float vx, int n)
        {
            for (int i = 0; i < n; i++)
            {
                int fx_id;
                float vy = (System.Math.Abs(vx) / 2) + (Cx.Rand(10) / 5f + 1);

                vx = -vx / (Cx.Rand(10) / 5f + 2);

                fx_id = GenerateEntityGeneric(ENTITY_TYPE_PARTICLE, 16, x, y - 4, vx, -vy, id_particle_snow, 8, 0);

                if (fx_id >= 0)
                    entity[fx_id].duration = 30 + Cx.Rand(30);
            }
        }

        /// <summary>
        /// Angles start at base_angle over a 90-degree span, at (Rand(10)/5+1)*speed. The extra
        /// flag tells UpdateParticle whether a falling earth particle is removed by a wall.
        /// </summary>
        private void GenerateEarthParticles(float x, float y, int base_angle, int n, float speed, bool isSolidStoppable)
        {
            for (int i = 0; i < n; i++)
            {
                int fx_id;
                float angle, cos, sin, v;
                angle = MathHelper.ToRadians(Cx.Rand(90) + base_angle);
                cos = (float)System.Math.Cos(angle);
                sin = (float)System.Math.Sin(angle);
                v = (Cx.Rand(10) / 5f + 1) * speed;

                fx_id = GenerateEntityGeneric(ENTITY_TYPE_PARTICLE, 32, x, y - 2, cos * v, sin * v, id_particle_snow, 8, 0);

                if (fx_id >= 0)
                {
                    entity[fx_id].duration = 30 + Cx.Rand(30);
                    entity[fx_id].extra = isSolidStoppable ? 1 : 0;
                }
            }
        }

        private void ActivateScreenShake(int nFrames)
        {
            UpdateCamera_shake_counter = nFrames;
        }

        /// <summary>
        /// Particle count is vy times the width over 8, at least 1, so vy 3 with a 32-pixel-wide
        /// box gives 12. Status 64 and landings at 0.5 or slower make no effect. A dying fatty
        /// bleeds instead of raising smoke, and each effect shakes the screen for 4 frames.
        /// </summary>
        private void UpdateEntityFalling_UpdateSmoke(ref Entity e)
        {
            float intensity = e.vy * System.Math.Max(1, (e.cbox_x2 - e.cbox_x1) / 8f);

            if (e.status != 64 && e.vy > 0.5f)
            {
                sound.PlaySoundFX(e.vy > 4f ? id_enemy_bounce_A_sound : id_enemy_bounce_B_sound, false);
                if (e.status == Entity.DYING && e.type == ENTITY_TYPE_FATTY)
                {
                    GenerateBloodParticles(e.x, e.y, (e.vx > 0) ? 60 : 120, 50);
                }
                else
                {
                    GenerateSmokeParticles(e.x, e.y, intensity);
                }
                ActivateScreenShake(4);
            }
        }

        /// <summary>
        /// Moves a free body under gravity with capped fall speed and slight air drag, except that
        /// status 64 keeps its vx and gets half gravity while rising. A thrown body hands off to
        /// UpdateThrownEnemyOnImpact when it meets a wall while not rising, or on landing, and
        /// returns at once.
        /// </summary>
        private void UpdateEntityFalling(ref Entity e)
        {
            if (!isEntityAgainstWall(ref e, e.isLeftFacing))
            {
                e.x += e.vx;
            }
            else
            {
                e.x += 0;


                // thrown ghost will break before falling
                if (e.status == Entity.THROWN && e.vy >= 0)
                {
                    UpdateThrownEnemyOnImpact(ref e);
                    return;
                }
            }

            e.y += e.vy;

            e.vy += GRAVITY * ((e.status == 64 && e.vy < 0) ? 0.5f : 1);

            if (e.vy > MAX_GRAVITY)
                e.vy = MAX_GRAVITY;

            if (e.status != 64)
            {
                if (System.Math.Abs(e.vx) > 0.05f)
                {
                    e.vx -= System.Math.Sign(e.vx) * 0.02f;
                }
                else
                    e.vx = 0;
            }

            if (!isEntityFalling(ref e))
            {
                if (e.vy >= 0)
                {
                    // thrown ghost will break before falling
                    if (e.status == Entity.THROWN)
                    {
                        UpdateThrownEnemyOnImpact(ref e);
                        return;
                    }

                    UpdateEntityFalling_UpdateSmoke(ref e);

                    // Hard landings above 4 bounce back at half speed, or a fifth for phantom
                    // armour, so vy 6 becomes -3. Softer ones stop, snap y down to the 16-pixel
                    // grid and lose 0.05 of vx.
                    if (System.Math.Abs(e.vy) > 4 && e.status != 64)
                    {
                        e.vy *= (e.type == ENTITY_TYPE_PHANTOM_ARMOUR) ? -0.2f : -0.5f;
                    }
                    else
                    {
                        e.vy = 0;
                        e.y = e.y - (e.y % 16);
                        e.vx -= System.Math.Sign(e.vx) * 0.05f;
                    }
                }
            }

            if (isEntityAgainstRoof(ref e) && e.vy < 0)
                e.vy = 0;

            // Horizontal speed is cleared by a wall only while grounded, so an airborne body keeps
            // vx against a wall.
            if (isEntityAgainstWall(ref e, (e.vx < 0)) && !isEntityFalling(ref e))
                e.vx = 0;

        }

        /// <summary>
        /// Returns the y at which a carried entity sits above its carrier, 40 pixels up by default.
        /// With the 16 bit, status_counter/10 % 4 maps 0,1,2,3 to offsets 38,39,40,39, making the
        /// load bob. While jumping the offset is 44 when falling and 46 when rising.
        /// </summary>
        private float GetLiftedHeight(ref Entity e)
        {
            int offset_y = 40;
            if ((e.status & 16) != 0)
            {
                int lift_frame = (e.status_counter / 10) % 4;
                if (lift_frame > 2) lift_frame = 4 - lift_frame;
                if (lift_frame == 0)
                    offset_y -= 2;
                else if (lift_frame == 1)
                    offset_y--;
            }
            else if ((e.status & Entity.JUMPING) != 0)
                offset_y += (e.vy > 0 ? 4 : 6);

            return ((e.y) - offset_y);
        }

        /// <summary>
        /// Starts the thrown entity at the thrower's feet and raises it a pixel at a time up to the
        /// lifted height. Meeting a roof sets vy to 0, which ends the loop there. The loop body
        /// always runs once, and on an entry vy of 0 it stops after one step.
        /// </summary>
        private void SetSafeThrownPosition(ref Entity son, ref Entity father)
        {
            son.y = father.y;

            do
            {
                if (isEntityAgainstRoof(ref son))
                    son.vy = 0;
                else
                    son.y--;
            }
            while (son.y > GetLiftedHeight(ref father) && son.vy != 0);

            // A wall right in the facing direction cancels the throw's horizontal speed, so the
            // entity drops in place.
            if (isEntityAgainstWall(ref son, son.isLeftFacing))
                son.vx = 0;
        }

        /// <summary>
        /// A spot is valid when the tile at it and the tile below are not solid and the tile two
        /// below is walkable, giving two free tiles over a floor.
        /// </summary>
        private bool isTeleportTargetAllowed_isValidTarget(int x, int y)
        {
            int ts = map.tile_size;
            return (!map.isSolidTile(map.GetTileAtPositionPixel(x, y))) && (!map.isSolidTile(map.GetTileAtPositionPixel(x, y + ts)) && !isTileNotWalkable(x, y + ts * 2, false));
        }

        /// <summary>
        /// Scans the entity's column one tile at a time for a valid landing spot. Upward, it starts
        /// four tiles above and steps before each test, so the first tile tested is five above. The
        /// search continues while y is at least five tiles from the top. Downward, it begins one
        /// tile below and stops past five tiles from the bottom. On success res_y is the floor row
        /// two tiles below the spot, and otherwise it stays 0.
        /// </summary>
        private bool isTeleportTargetAllowed(ref Entity e, bool isTeleportingUp, out int res_y)
        {
            int x, y;
            int ts = map.tile_size;
            x = (int)e.x;
            y = (int)e.y;
            float top = 5 * ts;
            float bottom = (map.Height() - 5) * ts;
            res_y = 0;

            if (isTeleportingUp) // going up
            {
                y -= 4 * ts;
                while (y >= top)
                {
                    y -= ts;
                    if (isTeleportTargetAllowed_isValidTarget(x, y))
                    {
                        // With 32-pixel tiles and e.y 640, the first upward test is at 480, which
                        // would give res_y 544.
                        res_y = y + 2 * ts;
                        return true;
                    }
                }
            }
            else
            {
                while (y <= bottom)
                {
                    y += ts;
                    if (isTeleportTargetAllowed_isValidTarget(x, y))
                    {
                        res_y = y + 2 * ts;
                        return true;
                    }
                }

            }
            return false;
        }
    }
}
