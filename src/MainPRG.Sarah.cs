/*
 * Runs the per-frame behaviour of the player entity in slot 0, plus several helper entities:
 * joystick movement with inertia and water drift, gravity and landing, collisions with damage,
 * pickups, bonuses, moving platforms, map exits and hidden triggers, then jumping, death and
 * throwing what she carries. Other methods move swords, flames, free-falling entities, particles
 * and moving platforms, and spawn particle bursts through GenerateEntityGeneric. Lever triggers
 * are dispatched by actual_castle and handled in two passes chosen by getZoom. All of it shares
 * the entity array, static_entity, map, the joystick values and each entity's status_counter.
 * Inside UpdateSarah the order matters: horizontal movement before wall pushback, gravity before
 * the landing test, and collisions before the jump.
 */
#region Using Statements

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;
using System;
using System.Linq;
using Nuclex.Input.Devices;

#endregion

using Steamworks;

namespace AmazingPrincessSarah
{
    public partial class MainPRG : Game
    {
        // returns zoom_x
        int ProcessLeverTrigger_Castle5(ref Entity tr, Boolean getZoom) {
            // Each lever subtype is handled in two passes. With getZoom true it returns the zoom
            // value for a tile and changes nothing. With getZoom false it destroys the walls. An
            // unknown subtype falls through to -1 in both passes.
            if (tr.subtype == 1)
            {
                if (getZoom) return ProcessLeverTrigger_ReturnZoomToTile(120, 10);
                ActivateTrigger_DestroyWall(120, 9, 1, 4);
            }
            else if (tr.subtype == 2)
            {
                if (getZoom) return ProcessLeverTrigger_ReturnZoomToTile(12, 72);
                // Subtype 2 makes three calls that differ only in x (14, 22 and 36) and share the
                // same row and size arguments.
                ActivateTrigger_DestroyWall(14, 70, 1, 4);
                ActivateTrigger_DestroyWall(22, 70, 1, 4);
                ActivateTrigger_DestroyWall(36, 70, 1, 4);
            }
            else if (tr.subtype == 3)
            {
                if (getZoom) return ProcessLeverTrigger_ReturnZoomToTile(115, 100);
                ActivateTrigger_DestroyWall(113, 100, 5, 1);
            }
            else if (tr.subtype == 4)
            {
                if (getZoom) return ProcessLeverTrigger_ReturnZoomToTile(120, 110);
                ActivateTrigger_DestroyWall(119, 110, 3, 1);
            }
            // -1 is returned both after a destroy pass and for an unmatched subtype, so the return
            // value alone cannot tell the two apart.
            return -1;
        }

        /// <summary>
        /// Looks up the lever entity at trigger_lever_pressed_id and sends it to the handler for
        /// actual_castle. A castle outside 1 to 5 does nothing and yields -1.
        /// </summary>
        int ProcessLeverTrigger(Boolean getZoom)
        {
            Entity tr = entity[trigger_lever_pressed_id];

            if (actual_castle == 1) return ProcessLeverTrigger_Castle1(ref tr, getZoom);
            else if (actual_castle == 2) return ProcessLeverTrigger_Castle2(ref tr, getZoom);
            else if (actual_castle == 3) return ProcessLeverTrigger_Castle3(ref tr, getZoom);
            else if (actual_castle == 4) return ProcessLeverTrigger_Castle4(ref tr, getZoom);
            else if (actual_castle == 5) return ProcessLeverTrigger_Castle5(ref tr, getZoom);

            return -1;
        }

        void UpdateWaterDriftXToSarah(ref Entity e)
        {
            // Returning before the reset keeps the drift that was active when the jump began,
            // because x still advances by vx + drift_vx while airborne.
            if ((e.status & Entity.JUMPING) != 0) return;
            e.drift_vx = 0;
            // When any status in this mask is set, drift stays cleared and no water is scanned.
            if ((e.status & 143360) != 0) return;
            for (int i = 0; i < static_entity_len; i++)
            {
                Entity e2 = static_entity[i];
                if (e2.type != ENTITY_TYPE_WATER) continue;
                float vx = 0;
                // Water subtypes 4 and 5 push left by 1 pixel per frame and subtypes 6 and 7 push
                // right. Other water subtypes give 0.
                if (e2.subtype == 4 || e2.subtype == 5) vx = -1;
                else if (e2.subtype == 6 || e2.subtype == 7) vx = 1;
                else vx = 0;
                // A later overlapping current overrides an earlier one. Water with vx 0 never
                // clears a drift that an earlier entry already set.
                if (vx != 0 && Entity.areColliding(ref e, ref e2) ) e.drift_vx = vx;
            }
        }

        void UpdateSarah_GenerateSplashes(ref Entity e)
        {
            int ey2 = e.cbox_y2;
            // Shrinks the collision box to a 2-pixel strip at its top edge, so only surface water
            // (subtype 0) touching that strip counts. Each overlapping water entity adds 4 liquid
            // particles.
            e.set_cbox(e.cbox_x1, e.cbox_y1, e.cbox_x2, e.cbox_y1 + 2);

            for (int i = 0; i < static_entity_len; i++)
            {
                Entity e2 = static_entity[i];
                if (e2.type != ENTITY_TYPE_WATER || e2.subtype != 0) continue;
                if (Entity.areColliding(ref e, ref e2)) {
                    GenerateLiquidParticles(4, e.x, e.y + e.cbox_y1 + 4, 1, 1);
                }
            }

            // Restores the saved bottom edge. Without this, later collision tests this frame would
            // use the 2-pixel box.
            e.set_cbox(e.cbox_x1, e.cbox_y1, e.cbox_x2, ey2);
        }

        bool isEntityOnMovingPlatform(ref Entity e)
        {
            for (int i = 0; i < MAX_ENTITIES; i++) {
                Entity coll = entity[i];
                if ((coll.type & ENTITY_TYPE_MOVING_PLATFORM) == 0) continue;
                // A platform counts only when it overlaps e and e.y is at most one tile below the
                // platform's y.
                if (e.y > coll.y + map.tile_size || !Entity.areColliding(ref e, ref coll)) continue;
                return true;
            }
            return false;

        }

        bool isKnightBossHead(ref Entity e)
        {
            // True only in castle 5, for a boss of subtype 2.
            return actual_castle == 5 && e.type == ENTITY_TYPE_BOSS && e.subtype == 2;
        }

        bool isPickableEntity(ref Entity coll)
        {
            // The knight boss head is pickable whenever it is DYING, ahead of every other test.
            if (isKnightBossHead( ref coll ) && coll.status == Entity.DYING) return true;
            if (coll.type == 0) return false;
            if ((coll.type & 655363) != 0) return false;
            // Apart from the boss head, only DYING entities qualify, which is the state
            // UpdateSarah_DropSon and throws leave them in.
            if (coll.status != Entity.DYING) return false;
            // A nonzero subtype blocks pickup unless it is a throwable whose subtype is above
            // 15.
            if (coll.subtype != 0 && !(coll.type == ENTITY_TYPE_THROWABLE && coll.subtype > 15)) return false;
            // The entity must also be at rest. For example, a DYING throwable of subtype 16 passes
            // the subtype test but is refused while vx or vy is nonzero.
            if (coll.type == ENTITY_TYPE_PARTICLE || coll.vx != 0 || coll.vy != 0) return false;
            return true;
        }

        void InitMapMask()
        {
            map.SetMask(true);
        }

        void UpdateSarah_DropSon()
        {
            // Precondition: e.son holds a valid slot. UpdateSarah calls this only when e.son >= 0.
            Entity e = entity[0];
            Entity son = entity[e.son];
            son.vy = -4;
            // The carried entity is tossed up at vy -4 and 2 pixels per frame in Sarah's facing
            // direction.
            son.vx = (e.isLeftFacing ? -1 : 1) * 2;
            SetSafeThrownPosition(ref son, ref e);
            son.father = -1;
            // Unlinking both ways and setting DYING lets isPickableEntity accept the entity again
            // once it comes to rest.
            son.set_status(Entity.DYING);
            e.son = -1;

        }

        bool isDoubleJumpAllowed()
        {
            // Double jumps need actual_newgame 4 or higher. When allowed, UpdateSarah drops its
            // airborne mask from jump_blocking_status.
            if (actual_newgame < 4) return false;
            Entity e = entity[0];
            return (e.jump_counter < 2);
        }

        float UpdateSarah_GetInertiaFactor(ref Entity e)
        {
            // In castle 2, standing on tile 17 cuts deceleration to 0.03 per frame. Above speed
            // 0.8 it also throws snow particles 12 pixels behind her, on the side opposite her
            // facing. Everywhere else the shared UpdateSarah_GetInertiaFactor_k applies.
            if (actual_castle == 2) {
                int tile = map.GetTileAtPositionPixel((int)e.x, (int)e.y);
                if (tile == 17) { // Neve
                    if (Math.Abs(e.vx) > 0.8f) GenerateSnowParticles(e.x + (e.isLeftFacing ? 12f : -12), e.y, e.vx, 2);
                    return 0.03f;
                }
            }
            return UpdateSarah_GetInertiaFactor_k;
        }

        /// <summary>
        /// Called once per frame for entity 0. restartRequired gathers every reason to die this
        /// frame, so the death setup runs only once.
        /// </summary>
        void UpdateSarah()
        {
            int jump_blocking_status, i;
            Boolean restartRequired = false;
            // In game phase 3 a cut scene drives her instead, and nothing below runs.
            if (game_phase == 3)
            {
                UpdateCutScene_SarahFallAndWalking();
                return;
            }
            Entity e = entity[0];

            // Below 0.1 the stick is a dead zone. vx steps toward joy_x * speedFactor by 1 while
            // |vx| < 1, then by 0.5. Example: joy_x 1 and vx 0 give 1, 1.5, 2, 2.5, 3, then growth
            // stops because vx is no longer below 3. Carrying a fatty caps the target at 1.
            if (Math.Abs(joy_x) > 0.1f && ((e.status & 407808) == 0))
            {
                if ((e.status & 525824) == 0) e.set_status(Entity.WALKING);
                float speedFactor = isCarryingFatty(ref e) ? 1f : 3f;
                if (e.vx >= 0 && e.vx < joy_x * speedFactor || e.vx <= 0 && e.vx > joy_x * speedFactor) e.vx += Math.Sign(joy_x) * (Math.Abs(e.vx) < 1 ? 1 : 0.5f);
                e.isLeftFacing = joy_x < 0;
            }

            if ((e.status & 12288) == 0)
            { // Se no está muriendo
                // Friction pulls vx toward zero by the inertia factor. Speeds under 0.2 snap to 0,
                // so a small leftover speed stops instead of flipping sign.
                e.vx -= Math.Sign(e.vx) * UpdateSarah_GetInertiaFactor(ref e);
                UpdateWaterDriftXToSarah(ref e);
                if (Math.Abs(e.vx) < 0.2f) e.vx = 0.0f;
            }

            if (e.vx + e.drift_vx != 0)
            {
                // The combined speed is applied first. If that lands inside a wall, she is stepped
                // back one pixel at a time until clear and then re-advanced by one pixel.
                e.x += e.vx + e.drift_vx;
                if (isEntityAgainstWall(ref e, (e.vx + e.drift_vx < 0)))
                {
                    while (isEntityAgainstWall(ref e, (e.vx + e.drift_vx < 0))) e.x -= Math.Sign(e.vx + e.drift_vx);
                    e.x += Math.Sign(e.vx + e.drift_vx);
                    // Speed is cleared only when the push matches the stick direction. A drift
                    // alone into a wall keeps vx.
                    if (Math.Sign(e.vx + e.drift_vx) == Math.Sign(joy_x)) e.vx = 0;
                    if ((e.status & Entity.WALKING) != 0) e.set_status(Entity.IDLING); // base
                }
            }

            if (e.vx == 0 && Math.Abs(joy_x) < 0.1f && ((e.status & 8272) != 0))
            {
                // start_x records where she came to rest with no input.
                e.start_x = e.x;
                if ((e.status & Entity.WALKING) != 0) e.set_status(Entity.IDLING); // base
            }

            // Gravedad
            if (isEntityFalling(ref e) || e.vy < 0)
            {
                // While climbing, holding up gives full gravity capped at 6. Otherwise she slides
                // at 0.03 per frame, capped at 0.5.
                if (e.status == Entity.CLIMBING && isEntityClimbing(ref e)) {
                    // EN LLAMAS ELEMENTAL, al subir permite ralentizar la caida
                    if (joy_y < -0.4f) {
                        e.vy += GRAVITY;
                        if (e.vy > 6) e.vy = 6;
                    } else {
                        e.vy += 0.03f;
                        if (e.vy > 0.5f) e.vy = 0.5f;
                    }

                    e.y += e.vy;
                } else {
                    e.vy += GRAVITY;
                    if (e.vy > MAX_GRAVITY) e.vy = MAX_GRAVITY;
                    e.y += e.vy;
                    // Walking off an edge sets JUMPING unless she is on a moving platform or a
                    // masked status is set. That lets the landing check below detect touchdown.
                    if (!isEntityOnMovingPlatform(ref e) && (e.status & 538112) == 0) e.set_status(Entity.JUMPING);
                }
            }

            // Al caer en una superficie
            if (!isEntityFalling(ref e) && e.vy >= 0 && (e.status & 536064) != 0)
            {
                // Smoke appears only when landing at exactly MAX_GRAVITY, that is, after a fall
                // long enough to reach the cap.
                if ((e.status & 525824) != 0 && e.vy == MAX_GRAVITY) GenerateSmokeParticles(e.x, e.y, 100);
                e.vy = 0;
                e.jump_counter = 0;
                isActActivated(ACT_JUMP, true);
                if ((e.status & Entity.DYING) == 0) e.set_status(Entity.IDLING);
            }


            // Unless a masked status is set, she moves up one pixel at a time while
            // isEntityFalling is false, then back down one. This leaves her on the highest
            // position that still counts as supported.
            if ((e.status & 540160) == 0) {
                while (!isEntityFalling(ref e)) e.y--;
                e.y++;
            }

            // In new game 4 the curse counter ticks down. Once it reaches 0 it stays there, and
            // every frame clears flickering and spawns area damage at her position.
            if (actual_newgame == 4 && e.status != Entity.DYING) {
                if (princess_curse_counter > 0) princess_curse_counter--;
                if (princess_curse_counter == 0) {
                    e.flickering_counter = 0;
                    GenerateAoeDamage(e.x, e.y, 8, 300, true, 1);
                }
            }

            // Colisiones
            for (i = 0; i < MAX_ENTITIES; i++)
            {
                Entity coll = entity[i];
                if (coll.type == 0) continue;
                if ((coll.type & 3) != 0) continue;
                if (!Entity.areColliding(ref e, ref coll)) continue;

                // Damage needs the collider to deal damage, not be in a masked status, and not be
                // a teleporting zombie. Sarah must also not be flickering (set to 60 after a
                // survived hit) and not be dying.
                if (coll.damage > 0 && ((coll.status & 57344) == 0) && !isZombieTeleporting(ref coll) && e.flickering_counter == 0 && (e.status & 12288) == 0)
                {
                    e.hp -= coll.damage;
                    if (e.hp < 0) e.hp = 0;
                    // A points popup shows the damage dealt and drifts away from the side the
                    // attacker is on.
                    GenerateEntityGeneric(ENTITY_TYPE_POINTS, 1, e.x, e.y - 32, (coll.x > e.x ? -1 : 1) * (Cx.Rand(5) + 4f) / 4, -5 + (Cx.Rand(5) + 4f) / 2, 36, 0, coll.damage);
                    // Being hit drops whatever she carries.
                    if (e.son >= 0) UpdateSarah_DropSon();
                    e.set_status(Entity.HURTING);
                    e.vy = -2;
                    e.isLeftFacing = (e.x > coll.x);
                    // Knockback is 1 pixel per frame away from the attacker, plus a hop of vy -2.
                    e.vx = (e.isLeftFacing ? 1 : -1) * 1;
                    // Colliders with these type bits are removed on hitting her. A type of 0 marks
                    // a free slot, which the loop skips.
                    if ((coll.type & 4224) != 0) coll.type = 0;
                    sound.PlaySoundFX(id_sarah_wound_sound + Cx.Rand(3));
                }

                if (isPickableEntity(ref coll) && ((e.status & 80) != 0) && e.son == -1)
                {
                    // Pickup needs empty hands (son == -1). Either fire with the stick up or the
                    // pick action starts PICKING and stores the slot index i as son.
                    if ((joy_y < -0.4f && isActActivated(ACT_FIRE, true)) || isActActivated(ACT_PICK, true))
                    {
                        e.son = i;
                        e.vx = 0;
                        e.set_status(Entity.PICKING);
                    }
                }

                // Obtener bonus
                if ((coll.type & ENTITY_TYPE_BONUS) != 0)
                {
                    // A subtype 2 bonus heals by its max_hp, capped at her max_hp. Example: hp 3,
                    // bonus 2 and max 4 give 4. The popup shows coll.max_hp for every bonus
                    // subtype.
                    if (coll.subtype == 2 && e.status != Entity.DYING) e.hp = Math.Min(e.hp + coll.max_hp, e.max_hp);
                    GenerateEntityGeneric(ENTITY_TYPE_POINTS, 2, e.x, e.y - 32, 0, -4, 36, 0, coll.max_hp);
                    sound.PlaySoundFX(id_heart_taken_sound);
                    // Clearing the type frees the slot, so each bonus is collected once.
                    coll.type = 0;
                }

                // Colisiones con plataforma movil
                if ((coll.type & ENTITY_TYPE_MOVING_PLATFORM) != 0 && e.y <= coll.y + map.tile_size && e.vy > 0 && coll.status != Entity.DYING)
                {
                    // Stepping on a platform with subtype bit 4 starts its cycle.
                    // UpdateMovingPlatform moves it to the next status after 30 frames, and back
                    // to 16 after 120 more frames.
                    if ((coll.subtype & 4) != 0 && coll.status != Entity.SPECIAL_1) coll.set_status(Entity.SPECIAL_1);
                    e.x += coll.vx;
                    e.y += coll.vy;
                    // Her y is snapped to the platform's y. Her vy copies the platform's vy only
                    // while the platform's end_y is greater than its y; otherwise it is 0.
                    e.y = coll.y;
                    e.vy = (coll.end_y <= coll.y ? 0 : coll.vy);
                    if ((e.status & Entity.JUMPING) != 0)
                    {
                        e.set_status(Entity.WALKING);
                        e.jump_counter = 0;
                    }
                }

                // pasar fase al pescar
                if ((coll.type & ENTITY_TYPE_MAP_EXIT) != 0 && ((e.status & 80) != 0))
                {
                    // She walks right at 5 while phase 5 runs and the music target volume drops to
                    // 0. The exit is removed so it fires only once.
                    e.set_status(Entity.WALKING);
                    e.vx = 5;
                    SetGamePhase(5);
                    sound.SetVolumeMusicTarget(0);
                    coll.type = 0;
                }

                // Hidden triggers
                if ((coll.type & ENTITY_TYPE_TRIGGER) != 0 && isHiddenTrigger(coll.subtype) && ((e.status & 80) != 0))
                {
                    // Each hidden trigger fires once and is then removed.
                    ActivateHiddenTrigger(ref coll);
                    coll.type = 0;
                }

            }

            // columpio
            if (e.status == Entity.PICKING && e.status_counter == 15)
            {
                // PICKING lasts 15 frames. After that the carried entity gets father 0, which is
                // this entity's slot, and becomes LIFTED.
                e.set_status(Entity.IDLING); // base
                if (e.son >= 0)
                {
                    Entity son = entity[e.son];
                    son.father = 0;
                    son.set_status(Entity.LIFTED);
                }
            }

            // Salto
            jump_blocking_status = ((isDoubleJumpAllowed()) ? 0 : 525824) | Entity.HURTING | Entity.DYING | Entity.PICKING | Entity.FIRING | Entity.FIRING_AND_JUMPING | Entity.THROWING;
            if ((e.status & jump_blocking_status) == 0 && isActActivated(ACT_JUMP, true))
            {
                if (e.status == Entity.CLIMBING) {
                    // A wall jump needs the stick pushed against her facing. It launches her 8
                    // pixels per frame that way and 8 up, and flips her facing.
                    if ((e.isLeftFacing && joy_x > 0.3f) || (!e.isLeftFacing && joy_x < -0.3f)) {
                        e.vx = 8 * (e.isLeftFacing ? 1 : -1);
                        e.vy = -8;
                        e.isLeftFacing = !e.isLeftFacing;
                        e.set_status(Entity.JUMPING);
                        sound.PlaySoundFX(id_sarah_jump_sound + Cx.Rand(3));
                        GenerateSmokeParticles(e.x, e.y, 100);
                    } else if (joy_y < -0.4f)
                    {
                        // Stick up while climbing gives a small hop of 2 sideways and 2 up.
                        e.vx = 2 * (e.isLeftFacing ? 1 : -1);
                        e.vy = -2;
                        e.y += e.vy;
                        e.set_status(Entity.JUMPING);
                    }
                    else isActActivated(ACT_JUMP, true);
                } else {
                    // When a masked status is set, this press raises jump_counter by 2 instead of
                    // 1. Example: from 0, a plain jump gives 1; a further jump under such a status
                    // gives 3. isDoubleJumpAllowed then refuses until landing resets the counter
                    // to 0.
                    if ((e.status & 525824) != 0) e.jump_counter++;
                    // Carrying a fatty weakens the jump to vy -2 from -6.
                    e.vy = ((isCarryingFatty(ref e)) ? -2 : -6);
                    e.set_status(Entity.JUMPING);
                    e.y += e.vy;
                    sound.PlaySoundFX(id_sarah_jump_sound + Cx.Rand(3));
                    e.jump_counter++;
                }
            }

            if (e.vy < 0)
            {
                // Aplasta la cabeza del protagonista contra las baldosas del techo hasta que resulte imposible seguir moviéndola hacia arriba.
                while (isEntityAgainstRoof(ref e))
                {
                    // Each step moves her down one pixel and cancels upward speed, until her head
                    // no longer overlaps the ceiling.
                    e.y++;
                    e.vy = 0;
                }
            }

            // Revivir
            if (e.status == Entity.HURTING && e.status_counter == 20)
            {
                // HURTING lasts 20 frames. With hp left she gets 60 frames of flickering, during
                // which no damage applies. With hp 0 a restart is requested.
                if (e.hp > 0)
                {
                    e.flickering_counter = 60;
                    e.set_status(Entity.JUMPING); // Sigue cayendo
                }
                else
                {
                    restartRequired = true;
                }
            }

            if (e.status != Entity.DYING)
            {
                // Falling more than 128 pixels below the map bottom kills her.
                if (e.y > map.HeightPixel() + 128)
                {
                    restartRequired = true;
                }

                // While a triggered platform is active, leaving the screen plus a 96-pixel margin
                // kills her.
                if (isTriggeredPlatformActivated() && !isOnscreen(e.x, e.y, 96, 96, 96, 96))
                {
                    restartRequired = true;
                }

                // Salir por la derecha
                if (GetUniqueEntityId(ENTITY_TYPE_BOSS) >= 0 && actual_castle == 2 && !isOnscreen(e.x, e.y, 640, 360, 640, 64))
                {
                    // In castle 2, while a boss exists, leaving the screen by the given margins
                    // kills her.
                    restartRequired = true;
                }
            }

            if (restartRequired)
            {
                // The death setup runs once per restart and makes her hop up with vy -4.
                e.set_status(Entity.DYING);
                e.vy = -4;
                sound.StopMusic();
                sound.PlaySoundFX(id_sarah_die_sound);
            }

            // Morir
            if (e.status == Entity.DYING)
            {
                // While dying, vx decays by 0.05 per frame. At frame 240 game phase 4 starts, and
                // the game_phase check keeps it from being set again.
                e.vx -= Math.Sign(e.vx) * 0.05f;
                if (Math.Abs(e.vx) < 0.1f) e.vx = 0.0f;
                if (e.status_counter == 240 && game_phase != 4) SetGamePhase(4);
            }

            // Recoger o depositar hijo
            if ((e.status & 930560) == 0 && isActActivated(ACT_FIRE, true))
            {

                if (e.status == Entity.JUMPING)
                {
                    // With something carried, fire throws it; otherwise she fires. Both have a
                    // jumping variant.
                    e.set_status(e.son >= 0 ? Entity.THROWING_AND_JUMPING : Entity.FIRING_AND_JUMPING);
                }
                else
                {
                    e.set_status(e.son >= 0 ? Entity.THROWING : Entity.FIRING);
                    // A ground throw or shot stops horizontal movement.
                    e.vx = 0;
                }
            }

            if ((e.status & 786432) != 0)
            {
                if (e.status_counter == 6)
                {

                    // entity[e.son] is read without a range check. The code relies on e.son being
                    // a valid slot whenever a status in this mask reaches frame 6.
                    Entity son = entity[e.son];
                    son.set_status(Entity.THROWN);
                    son.vy = -3;
                    // Throw speed depends on the carried type: 3, 5 or 8, and 16 for ghosts.
                    // Throwables with subtype bits 16 or 32 use 5.
                    if ((son.type & 1536) != 0) son.vx = 3;
                    else if (son.type == 256) son.vx = 8;
                    else if (son.type == ENTITY_TYPE_THROWABLE)
                    {
                        if ((son.subtype & 48) != 0) son.vx = 5;
                        else son.vx = 3;

                    }
                    else if (son.type == ENTITY_TYPE_GHOST) son.vx = 16;
                    else son.vx = 5;
                    // The sign comes from the thrown entity's own facing, not Sarah's.
                    if (son.isLeftFacing) son.vx *= -1;
                    
                    // The collision box is set by type and, for throwables, by subtype and castle.
                    // Every box has its bottom edge at 0, so the entity's y stays its bottom.
                    if ((son.type & 19056) != 0) son.set_cbox(-16, -10, 16, 0);
                    else if ((son.type & 256) != 0) son.set_cbox(-12, -10, 12, 0);
                    else if ((son.type & (ENTITY_TYPE_GHOST)) != 0) son.set_cbox(-16, -24, 16, 0);
                    else if (son.type == ENTITY_TYPE_FATTY) son.set_cbox(-26, -24, 26, 0);
                    else if (son.type == ENTITY_TYPE_PHANTOM_ARMOUR) son.set_cbox(-22, -20, 22, 0);
                    else if (isKnightBossHead(ref son)) son.set_cbox(-16, -24, 16, 0);
                    else if (son.type == ENTITY_TYPE_THROWABLE)
                    {
                        if ((son.subtype & 48) != 0)
                        {
                            if (actual_castle == 1) son.set_cbox(-12, -16, 12, 0);
                            else if (actual_castle == 2) son.set_cbox(-10, -14, 10, 0);
                            else if (actual_castle == 3) son.set_cbox(-13, -18, 13, 0);
                            else  son.set_cbox(-10, -28, 10, 0);
                        }
                        else if (son.subtype == 64)
                        {
                            if (actual_castle == 1) son.set_cbox(-24, -20, 24, 0);
                            else if (actual_castle == 2) son.set_cbox(-14, -20, 14, 0);
                            else if (actual_castle == 3) son.set_cbox(-20, -24, 20, 0);
                            else son.set_cbox(-16, -36, 16, 0);
                        }
                        else if (son.subtype == 128)
                        {
                            if (actual_castle == 1) son.set_cbox(-28, -12, 28, 0);
                            else if (actual_castle == 2) son.set_cbox(-16, -22, 16, 0);
                            else if (actual_castle == 3) son.set_cbox(-24, -30, 24, 0);
                            else  son.set_cbox(-19, -42, 19, 0);
                        }
                        else if (son.subtype == 256)
                        {
                            if (actual_castle == 1) son.set_cbox(-28, -56, 28, 0);
                            else if (actual_castle == 2) son.set_cbox(-20, -36, 20, 0);
                            else if (actual_castle == 3) son.set_cbox(-30, -60, 30, 0);
                            else  son.set_cbox(-26, -58, 26, 0);
                        }
                    }

                    // Ghosts keep their position. Every other thrown entity is moved by
                    // SetSafeThrownPosition.
                    if (son.type != ENTITY_TYPE_GHOST) SetSafeThrownPosition(ref son, ref e);
                    son.father = -1;
                    e.son = -1;
                    sound.PlaySoundFX(id_sarah_throw_sound + Cx.Rand(3));
                }

                if (e.status_counter == 37)
                {
                    // Firing and throwing end at frame 37.
                    e.set_status(Entity.IDLING);
                }
            }

            // Byakhee
            if ((e.status & 768) != 0)
            {
                if (e.status_counter == 4)
                {
                    // At frame 4 a helper entity is spawned. It is linked to slot 0 only if a free
                    // slot was found (k >= 0).
                    int k = GenerateEntityGeneric(2, 0, 0, 0, 0, 0, -1, 0, 2);
                    if (k >= 0)
                        entity[k].father = 0;
                }
                if (e.status_counter == 26)
                {
                    e.set_status(Entity.IDLING);
                }
            }

            if (e.flickering_counter > 0) e.flickering_counter--;
            UpdateSarah_GenerateSplashes(ref e);
        }

        bool isManekinekoTile(int tile)
        {
            return false;
        }

        void UpdateSarahSword(int id) 
        {
            int tsz, tx = 0, ty = 0;
            Entity son = entity[id];
            Entity e = entity[son.father];
            // The sword follows its father every frame, 16 pixels in front and 12 up. Its 32-pixel
            // box extends on the facing side.
            son.x = e.x + (e.isLeftFacing ? -16 : 16);
            son.y = e.y - 12f;
            son.isLeftFacing = e.isLeftFacing;
            son.set_cbox((son.isLeftFacing) ? -32 : 0, -16, son.isLeftFacing ? 0 : 32, 0);
            
            if (isEntityAgainstWall(ref son, son.isLeftFacing, ref tx, ref ty)) {
                int t = (map.GetTileAtPosition(tx, ty, 0));
                if (isManekinekoTile(t)) {
                    GenerateHitParticles(son.x, son.y);
                    son.type = 0;
                    if (t > 62) {
                        tsz = map.tile_size;
                        GenerateEntityGeneric(ENTITY_TYPE_BONUS, t - 63, tx * tsz + 16, ty * tsz + 16, 0, 0, 16, tsz / 2, 0);
                    }
                }
            }

            // The sword lives 8 frames.
            if (son.status_counter == 8) son.type = 0;
        }

        void UpdateFreeFallingEntity(int entity_id)
        {
            Entity e = entity[entity_id];
            // Position is advanced before gravity is added, with no speed cap. The entity is
            // removed 320 pixels beyond the screen.
            e.x += e.vx;
            e.y += e.vy;
            e.vy += GRAVITY;
            if (!isOnscreen(e.x, e.y, 320)) e.type = 0;
        }

        void UpdateFlame(int entity_id)
        {
            Entity e = entity[entity_id];
            e.x += e.vx;
            e.y += e.vy;
            e.vy += GRAVITY;
            if (e.vy > MAX_GRAVITY) e.vy = MAX_GRAVITY;
            if (!isEntityFalling(ref e) && e.vy >= 0) {
                e.vy = 0;
                // On landing, y is snapped down to a multiple of 16. Example: 37.5 becomes 32.
                e.y = e.y - e.y % 16;
            }
            if (e.age_counter == 8) {
                // At age 8 each flame spawns the next one 8 pixels ahead with the same status, so
                // flames chain along the ground.
                int next_flame_id = GenerateFlame(e.x + Math.Sign(e.vx) * 8, e.y + e.vy * 2, e.vx, 0, e.level);
                if (next_flame_id >= 0) entity[next_flame_id].set_status( e.status );
            }
            // A flame dies after age 20, at a wall, or 320 pixels off screen.
            if (!isOnscreen(e.x, e.y, 320) || isEntityAgainstWall(ref e, e.isLeftFacing) || e.age_counter > 20)
            {
                e.type = 0;
            }
        }

        void GenerateBombExplosionParticles(ref Entity e)
        {
            // Partículas

            for (int i = 0; i < 100; i++)
            {
                int pid;
                float angle = MathHelper.ToRadians(Cx.Rand(360));
                float vx = (float)Math.Cos(angle);
                float vy = (float)Math.Sin(angle);
                float m = (Cx.Rand(10) + 1) * 0.05f;
                // Each of the 100 particles starts at a random angle, at most 32 pixels from the
                // bomb, and moves outward along that angle.
                int distance = Math.Min(32, Cx.Rand(32));
                float px = e.x + vx * distance;
                float py = e.y + vy * distance;

                pid = GenerateEntityGeneric(ENTITY_TYPE_PARTICLE, 64, px, py, vx * m, vy * m, id_particle_fire, 0, 0);
                if (pid >= 0)  entity[pid].duration = 30;
            }
        }

        void GenerateBombExplosion(ref Entity e)
        {
            GenerateBombExplosionParticles(ref e);
            GenerateBombAoeDamage(ref e);

            if (e.extra == 1) // Acido
            {
                // Only bombs with extra 1 destroy tiles.
                DestroyTilesOnBombExplosion(ref e, 140, 201, 187, 203);
            }

            // Sonido de la bomba, pero solo si está en pantalla
            if (isOnscreen(e.x, e.y, 128))
            {
                sound.PlaySoundFX(id_bomb_explosion_sound);
            }

        }

        void UpdateParticle_UpdateSaveStatueSpark(int entity_id)
        {
            Entity sparkle = entity[entity_id];
            Entity sarah   = entity[0];
            // Sparkles sway on an arc of 270 ± 20 degrees on an ellipse 32 wide and 16 tall.
            // entity_id sets both the phase offset and one of four speeds, so neighbouring
            // sparkles move apart.
            float sway_speed = (entity_id % 4 + 4) * 0.003f;
            float angle = MathHelper.ToRadians((float)Math.Cos(sway_speed * sparkle.age_counter + entity_id * 13) * 20.0f + 270.0f);
            sparkle.x = sparkle.start_x + (float)Math.Cos(angle) * 32;
            sparkle.y = sparkle.start_y + (float)Math.Sin(angle) * 16;
            Entity owner = entity[sparkle.father];
            if (owner.status == Entity.SPECIAL_1)
            {
                // While the owner statue is SPECIAL_1, pull grows by 5 per frame and reaches 100
                // at frame 20. It drags sparkles toward a point 32 pixels above Sarah.
                float pull = Math.Min(100, owner.status_counter * 5);
                sparkle.x = blend(sparkle.x, sarah.x, pull);
                sparkle.y = blend(sparkle.y, sarah.y - 32, pull);
            }
        }

        // entity_id = Particula
        void UpdateParticle(int entity_id)
        {
            Entity e = entity[entity_id];
            // Save-statue sparkles skip all of the physics below.
            if (e.subtype == 128) // id_particle_savestatue_spark
            {
                UpdateParticle_UpdateSaveStatueSpark(entity_id);
                return;
            }

            // Particles whose subtype has a bit of this mask fall. Subtype 4 falls at half
            // gravity.
            if ((e.subtype & 316) != 0) e.vy += GRAVITY * ((e.subtype == 4) ? 0.5f : 1.0f);

            e.x += e.vx;
            e.y += e.vy;
            if (!isOnscreen(e.x, e.y, 128))
            {
                e.type = 0;
            }

            if (isEntityAgainstWall(ref e, e.isLeftFacing))
            {
                // Against a wall, some subtypes always die. Subtype 8, and 32 when extra is 1, die
                // only while falling.
                if ((e.subtype & 21) != 0 || ((e.subtype & (8 | (e.extra == 1 ? 32 : 0))) != 0 && e.vy > 0)) e.type = 0;
            }

            // The equality test ends a particle's life at exactly duration frames. Subtype bit 256
            // makes it persistent.
            if (e.status_counter == e.duration && (e.subtype & 256) == 0) {
                e.type = 0;
            }
        }

        void UpdateMovingPlatform(int id)
        {
            Entity e = entity[id];
            if (e.vx != 0)
            {
                // Rebotar
                if (Math.Abs(e.x - e.end_x) <= Math.Abs(e.vx))
                {
                    e.vx *= -1;
                    e.x = e.end_x;
                    e.end_x = e.start_x;
                    e.start_x = e.x;
                }
                e.x += e.vx;
            }

            // A stepped-on platform stays SPECIAL_1 for 30 frames, then DYING for 120, then
            // IDLING. Vertical motion runs only outside these two states, while horizontal motion
            // continues.
            if (e.status == Entity.SPECIAL_1)
            {
                if (e.status_counter > 30)
                {
                    e.set_status(Entity.DYING);
                    return;
                }
            }
            else if (e.status == Entity.DYING)
            {
                if (e.status_counter > 120)
                {
                    e.set_status(Entity.IDLING);
                    return;
                }
            }
            else
            {
                if (e.vy != 0)
                {
                    // Rebotar
                    if (Math.Abs(e.y - e.end_y) <= Math.Abs(e.vy))
                    {
                        // A subtype 8 moving platform stops at its end instead of bouncing.
                        if (e.type == ENTITY_TYPE_MOVING_PLATFORM && e.subtype == 8)
                        {
                            e.vy = 0;
                        }
                        else
                        {
                            e.vy *= -1;
                            e.y = e.end_y;
                            e.end_y = e.start_y;
                            e.start_y = e.y;
                        }
                    }
                    e.y += e.vy;
                }
            }

        }

        /// <summary>
        /// Samples the segment once per tile_size, first along x and then along y, each from the
        /// low end. Any solid tile blocks the view. The high endpoint itself is never sampled, and
        /// equal coordinates skip that pass, which also avoids dividing by zero.
        /// </summary>
        bool isLineOfSightAvailable(float x1, float y1, float x2, float y2)
        {
            float x, y;
            float stepDelta = map.tile_size;
            float lowx, lowy, highx, highy;

            if (x1 > x2)
            {
                lowx = x2; lowy = y2; highx = x1; highy = y1;
            }
            else
            {
                lowx = x1; lowy = y1; highx = x2; highy = y2;
            }

            for (x = lowx; x < highx; x += stepDelta)
            {
                if (map.isSolidTile(map.GetTileAtPositionPixel((int)x, (int)(lowy + (x - lowx) / (highx - lowx) * (highy - lowy))))) return false;
            }

            if (y1 > y2)
            {
                lowx = x2; lowy = y2; highx = x1; highy = y1;
            }
            else
            {
                lowx = x1; lowy = y1; highx = x2; highy = y2;
            }

            for (y = lowy; y < highy; y += stepDelta)
            {
                if (map.isSolidTile(map.GetTileAtPositionPixel((int)(lowx + (y - lowy) / (highy - lowy) * (highx - lowx)), (int)y))) return false;
            }

            return true;
        }

        bool isEntityVisible(ref Entity source, ref Entity target)
        {
            float divisor = 1.0f;
            // divisor is 1, so the target is tested at the top and the bottom of its box, from the
            // middle height of the source's box.
            return isLineOfSightAvailable(source.x, source.y + source.cbox_y1 / 2f, target.x, target.y + target.cbox_y1 / divisor) || isLineOfSightAvailable(source.x, source.y + source.cbox_y1 / 2f, target.x, target.y + target.cbox_y2 / divisor);
        }

        void UnsetEntitySon(int entity_id)
        {
            // Every entity whose father is entity_id is detached by setting its father to -1.
            for (int i = 0; i < MAX_ENTITIES; i++)
            {
                if (entity[i].father != entity_id) continue;
                entity[i].father = -1;
            }
        }

        void GenerateHitParticles(float x, float y)
        {
            for (int i = 0; i < 10; i++)
            {
                int pid;
                float angle = MathHelper.ToRadians(Cx.Rand(360));
                float vx = (float)Math.Cos(angle);
                float vy = (float)Math.Sin(angle);
                // The 10 hit particles fly at speed 1 or more in random directions and last 12 or
                // more frames.
                float m = Cx.Rand(4) + 1;

                pid = GenerateEntityGeneric(ENTITY_TYPE_PARTICLE, 1, x + vx * 3, y + vy * 3, vx * m, vy * m, id_particle_hit, 4, 0);
                if (pid >= 0)
                {
                    entity[pid].duration = 12 + Cx.Rand(12);
                }
            }
        }

        void GenerateSmokeParticles(float x, float y, float intensity)
        {
            for (int i = 0; i < (int)intensity; i++)
            {
                int pid;
                // Angles from 225 degrees upward give negative sine, so smoke rises. The particle
                // count is intensity truncated to an integer.
                float angle = MathHelper.ToRadians(Cx.Rand(90) + 225);
                float vx = (float)Math.Cos(angle);
                float vy = (float)Math.Sin(angle);
                float m = Cx.Rand(10) / 10f + 1;

                pid = GenerateEntityGeneric(ENTITY_TYPE_PARTICLE, 2, x + vx * 3, y + vy * 3, vx * m, vy * m, id_particle_smoke, 12, 0);
                if (pid >= 0)
                {
                    entity[pid].duration = 30 + Cx.Rand(30);
                }
            }
        }

        void GenerateSnowParticles(float x, float y, float vx, int n)
        {
            for (int i = 0; i < n; i++)
            {
                int pid;
                float vy = Math.Abs(vx) / 2 + Cx.Rand(10)/5f + 1;
                // vx is overwritten each pass, so each snow particle takes its speed from the
                // previous one, negated and reduced. Example: start vx 2 with both Rand calls
                // giving 0 yields particles at vx -1 then 0.5, with vy 2 then 1.5, spawned with
                // -vy so they move upward.
                vx = - vx / (Cx.Rand(10)/5f + 2);
                pid = GenerateEntityGeneric(ENTITY_TYPE_PARTICLE, 16, x, y - 4, vx, - vy, id_particle_snow, 8, 0);
                if (pid >= 0)
                {
                    entity[pid].duration = 30 + Cx.Rand(30);
                }
            }
        }
        
    }
}
