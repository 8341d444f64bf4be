/*
 * Draws the game's entities from the shared entity array: Sarah, her level-up effect, generic
 * enemies, hazards, throwables, bonuses, floating point numbers, moving platforms, shots,
 * particles, the bosses and one scrolling background. Most routines turn an entity's status bits,
 * counters and velocity into a frame index k. They then pass a source rectangle cut from a sprite
 * sheet, a packed uint color and a tilt angle to Cx.DrawSpriteCropped. Several routines read
 * entity[0] as Sarah. Bosses outside castles 0 and 4 are Spine skeletons, so DrawBoss closes the
 * Cx sprite batch, draws through spineRenderer, then reopens the batch before drawing overlays.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

// Keyboard handling
using Nuclex.Input;

// Cx framework

// Chronos framework

// Spine API
using Spine;

// Steamworks API
using Steamworks;

namespace AmazingPrincessSarah
{
/// <summary>
    /// This is the main type for your game.
    /// </summary>
    
    public partial class MainPRG : Microsoft.Xna.Framework.Game
    {
    #region DRAWING

    /// <summary>
    /// Picks Sarah's frame k from the first matching status test, in the order idle, walking, mask
    /// 768, mask 786432, jumping, picking, hurting, dying, so the earliest test wins when several
    /// bits are set. With no match k stays 0. Mask 786432 steps every 5 counts through 34..39. k
    /// indexes an eight-column sheet of 64-pixel cells, and each source row starts one pixel below
    /// a cell boundary and is 63 pixels tall.
    /// </summary>
    void DrawSarah(ref Entity e)
    {
        // Drawn untinted. Sarah is skipped whenever flickering_counter / 2 is odd, so counts 2, 3,
        // 6, 7 draw nothing and 0, 1, 4, 5 draw her. During game_phase 2 she is always drawn,
        // which DrawExpLevelup depends on.
        uint color = 0xFFFFFFFF;

        // Handle flickering IFrames
        if ((e.flickering_counter / 2 % 2 == 1) &&
                   game_phase != 2)
            return;

        int k = 0;

        // Sarah movement flags
        bool isSarahFacingRight=false;

        if ((e.status & Entity.IDLING) != 0)
        {
            // Counts through 0, 1, 2, 3 in steps of 10 ticks; 3 is folded to 1, giving the loop 0,
            // 1, 2, 1.
            k = (e.status_counter / 10) % 4;
            if (k > 2)
                k = 4 - k;
            // A non-negative son moves to the cell three rows lower (24 = 3 × 8).
            if (e.son >= 0)
                k += 24;
        }
        else
        if ((e.status & Entity.WALKING) != 0)
        {
            // The walking frame follows distance from start_x, not time: every 12 pixels advance
            // one step, with a +2 phase. At 0 pixels k is 2, which becomes 5 after the +3. At 36
            // pixels (3 + 2) = 5 folds to 3, giving 6. The result stays within 3..7.
            k = ((int)(Math.Abs(e.start_x - e.x) / 12f) + 2) % 8;
            if (k > 4)
                k = 8 - k;
            k += 3;
            if (e.son >= 0)
                k += 24;
        }
        else
        if ((e.status & 768) != 0)
        {
            // Mask 768 steps every 4 counts through the even indices 8, 10, 12, 14, 16. The flag
            // below makes the draw 128 pixels wide, so each frame spans two cells. Counter 9 gives
            // 9 / 4 = 2, so k = 12.
            k = Math.Min(e.status_counter / 4, 4) * 2 + 8;
            isSarahFacingRight = true;
        }
        else
        if ((e.status & 786432) != 0)
            k = Math.Min((int)e.status_counter / 5, 5) + 34;
        else
        if ((e.status & Entity.JUMPING) != 0)
        {
            // Rising or level (vy not above 0) uses 18 and falling uses 19; with son set these
            // become 32 and 33.
            k = e.vy > 0 ? 19 : 18;
            if (e.son >= 0)
                k += 14;
        }
        else
        if ((e.status & Entity.PICKING) != 0)
            k = 23;
        else
        if ((e.status & Entity.HURTING) != 0)
            k = 20;
        else
        if ((e.status & Entity.DYING) != 0)
            k = e.vy != 0 ? 21 : 22;
           
        // No tilt until |vx| passes 2, then (|vx| - 2) / 12 radians, signed by direction;
        // vx -5 gives -3 / 12.
        float DrawAngle = Math.Sign(e.vx) * (Math.Max(0, Math.Abs(e.vx) - 2f) / 12f);

        // Wide frames pass DrawSarah_widecenter instead of DrawSarah_center as the reference
        // vector.
        Vector2 sarah_DrawRectangle = isSarahFacingRight ? DrawSarah_widecenter : DrawSarah_center;
        // The destination is one pixel lower and source rows start one pixel in, to match the
        // 63-pixel height. A horizontal flip is requested only when isLeftFacing is false.
        Cx.DrawSpriteCropped(e.bob_id,
                            e.x,
                            e.y + 1,
                            isSarahFacingRight ? 128 : 64,
                            64-1,
                            (k % 8) * 64,
                            (k / 8) * 64 + 1,

                            isSarahFacingRight ? 128 : 64,
                            64-1,
                            color,
                            DrawAngle,
                            e.isLeftFacing ? 0 : (int)SpriteEffects.FlipHorizontally,
                            ref sarah_DrawRectangle);
    }

    /// <summary>
    /// Does nothing outside game_phase 2. Draws a 1280-pixel square bar around Sarah, then Sarah
    /// herself through DrawSarah, then a 32-row strip cut from sprite 28 that rises slowly and
    /// sways.
    /// </summary>
    void DrawExpLevelup()
    {
        // Note: Entity 0 must be Sarah in this code.
        Entity sarah = entity[0];

        // Is it the right phase?
        if (game_phase != 2)
            return;

        // First, draw fading light background atop Sarah.
        float sarah_cx = sarah.x;
        float sarah_top = sarah.y;
        // The square reaches half of 1280 in each direction from sarah.x and sarah.y.
        float light_width = 1280f;
        // Worked values: counter 5 gives 100, counters 10 to 170 give 200, 175 gives 100, and 180
        // gives 0.
        uint explevelup_color;
        // Only the low byte is set. It grows with game_phase_counter up to 200, and after 170 it
        // is (180 - counter) times 20.
        if (game_phase_counter > 170)
            explevelup_color = (uint)((180 - game_phase_counter) * 20);
        else
            explevelup_color = (uint)Math.Min(game_phase_counter * 20, 200);

        DrawBar(sarah_cx - light_width / 2,
                    sarah_top - light_width / 2,
                    light_width,
                    light_width,
                    explevelup_color);

        // Draw Sarah
        DrawSarah(ref entity[0]);

        // Then "WOW!" animation on top Sarah.
        float x;
        float y;
        int k;
        float wow_width;
        int count;

        // Starts 64 pixels above Sarah's y and climbs 0.05 pixels per tick, so it is 5 pixels
        // higher at tick 100.
        y = sarah_top - 64f - game_phase_counter * 0.05f;

        wow_width = 128f;
        count = 32;

        // Sway strength falls linearly from 1 at tick 0 to 0 at tick 100 and then stays 0, so from
        // there every row lines up.
        float sway_factor = 1.0f - Math.Min(game_phase_counter * 0.01f, 1.0f);

        // Each pass draws source row k, one pixel tall and 128 wide, one pixel below the previous
        // row. The 32 rows rebuild the image while each shifts on its own.
        for (k = 0; k < count; k++)
        {
            // The row offset is up to 32 pixels times the sway. It comes from a cosine whose phase
            // steps 153 degrees per row and 10 degrees per tick, so neighbouring rows swing apart
            // and the pattern moves over time.
            x = sarah_cx - wow_width / 2 + sway_factor *
                        32 *
                        Cx.CosDeg(game_phase_counter * 10 + k * 153);

            // WOW rainbow effect
            Cx.DrawSpriteCropped(
                28,
                x,
                y + k * 1,
                wow_width,
                1,
                0, k, (int)wow_width, 1,
                0xFFFFFFFF,
                0,
                0);

        }
           
    }

    /// <summary>
    /// Shared draw for 64-pixel enemy sheets laid out four cells per row, with source rows starting
    /// one pixel below each cell boundary. y_offset moves the drawn frame down and shortens the cut
    /// height by the same amount, so the bottom y_offset rows of the cell are left out; 1 is the
    /// normal value. A flip is requested when isLeftFacing is false, and DrawSarah_center is passed
    /// as the reference vector.
    /// </summary>
    void DrawEnemyGeneric_DrawFrame(
        int bob_id,
        float x, float y, int k, int y_offset,
        uint color, float angle, bool isLeftFacing)
    {

    Cx.DrawSpriteCropped(
        bob_id,
        x,
        y + y_offset, 
        64, 64 - y_offset,
        (k % 4) * 64, (k / 4) * 64 + 1, 64, 64 - y_offset,
        color,
        angle,
        isLeftFacing ? 0 : (int)SpriteEffects.FlipHorizontally,
        ref DrawSarah_center);
    }

    /// <summary>
    /// Draws extra flame frames over a fire elemental, placed according to the body frame k it was
    /// just drawn with; the flames cycle 8..11 every 3 age ticks. Frames below 6 get one flame 35
    /// pixels up (40 for frame 5). Frames 6 and 7 get a row of flames. Frames 8..14 get one flame
    /// 35 pixels up. From frame 15 on, ix and iy stay 0 and one flame sits at e.x, e.y.
    /// </summary>
    void DrawEnemyGeneric_DrawFireElementalFlames(ref Entity e, int k, uint color, float angle)
    {
        int iy = 0;
        int ix0 = 0, ix1 = ix0;
        // Fire elemental flames
        if (k < 6)
        {
            // The nudge sign follows facing: left-facing gives +2 and right-facing gives -2.
            ix0 = (e.isLeftFacing ? 1 : -1) * -2;
            iy = -35;
            if (k == 5)
                iy -= 5;
            ix1 = ix0;
        }
        else
        if (k < 8)
        {
            // The left-facing run goes from -14 to 16; the right-facing run mirrors it from 14
            // down to -16. Both loops step by 15, giving three flames at -14, 1, 16 or at 14, -1,
            // -16.
            ix0 = -14;
            ix1 = ix0 + 30;
            if (!e.isLeftFacing)
            {
                ix0 *= -1;
                ix1 = ix0 - 30;
            }
            // Frame 6 places the flames 16 pixels up, frame 7 only 8.
            iy = k == 6 ? -16 : -8;
        }
        else
        if (k < 15)
        {
            // Frame 12 uses a 3-pixel nudge and the others 4, signed by facing. ix1 stays 0, so
            // the loop below runs once, at ix0.
            ix0 = (e.isLeftFacing ? 1 : -1) * (k == 12 ? -3 : -4);
            iy = -35;
        }

        // Draw
        k = e.age_counter / 3 % 4 + 8;
        // The two loops differ only in direction, so stepping always moves from ix0 toward ix1,
        // mirrored or not. When ix0 equals ix1 a single flame is drawn.
        if (e.isLeftFacing)
        {
            for (int ix = ix0; ix <= ix1; ix += 15)
                DrawEnemyGeneric_DrawFrame(e.bob_id,
                            e.x + ix, e.y + iy, k,
                            1,
                            color, angle, e.isLeftFacing);
        }
        else
        {
            for (int ix = ix0; ix >= ix1; ix -= 15)
                DrawEnemyGeneric_DrawFrame(e.bob_id,
                            e.x + ix, e.y + iy, k,
                            1,
                            color, angle, e.isLeftFacing);
        }
    }

    /// <summary>
    /// Draws a 32 by 4 backing bar centered on cx, then a fill inset by one pixel whose width is 30
    /// × k. Both color bytes are computed as k × 255: the top byte falls and the third byte rises
    /// as k grows. At k = 0.5 both are 127; at k = 0.25 the top byte is 191 and the third is 63.
    /// The low byte stays 255.
    /// </summary>
    void DrawEnemyGeneric_DrawHpBar_DrawAtPos(float cx, float y, float k)
    {        
        float W = 32f;

        DrawBar(cx - W / 2, y,
                W, 4, 255u);

        uint color = 255u | 
                        ((uint)((1.0f - k) * 255) << 24) | 
                        ((uint)(k * 255) << 16);
                
        DrawBar(cx - W / 2 + 1, y + 1,
                (W - 2) * k, 4 - 2, color);
        
    }

    /// <summary>
    /// Lifts the bar above the entity by an amount set by type: 56 for mask 49152, 68 for mask
    /// 10240, 8 for bats, 52 for archers and 46 otherwise. The first matching test wins.
    /// </summary>
    void DrawEnemyGeneric_DrawHpBar(ref Entity e)
    {
        float y = e.y;

        if ((e.type & 49152) != 0)        
            y -= 56;        
        else
        if ((e.type & 10240) != 0)
            y -= 68;
        else
        if ((e.type & ENTITY_TYPE_BAT) != 0)
            y -= 8;
        else
        if ((e.type & ENTITY_TYPE_ARCHER) != 0)
            y -= 52;    
        else
            y -= 46;

        // Float division keeps the fraction. The caller in DrawEnemyGeneric checks 0 < hp < max_hp
        // first, so there the value lies strictly between 0 and 1.
        DrawEnemyGeneric_DrawHpBar_DrawAtPos(e.x, y, (float)e.hp / (float)e.max_hp);        
    }

    /// <summary>
    /// Shows a bouncing icon over the actor while status is exactly SPECIAL_1 (frame 8) or
    /// SPECIAL_2 (frame 9), and plays the king voice effect on a fixed count cycle. Any other
    /// status returns without drawing.
    /// </summary>
    void DrawEnemyGeneric_DrawKingQuestionMarks(ref Entity e, uint color, float angle)
    {
        // King's question mark emoticons:
        // 8 -> Map exit "?"
        // 9 -> Trigger block "?"
        
        
        int k = -1;
        float eff_counter = 0;
        if (e.status == Entity.SPECIAL_1)
        {
            k = 8;
            // SPECIAL_1 advances the bounce twice as fast as SPECIAL_2 (8 against 4 degrees per
            // count) and fires the voice twice as often: at counts 0, 45, 90, and only when
            // actual_castle is above 0.
            eff_counter = e.status_counter * 8f;
            
            if((e.status_counter % 45) == 0 &&
                    actual_castle > 0)
                sound.PlaySoundFX(id_king_voice_sound, false);
            
        }
        else
        if (e.status == Entity.SPECIAL_2)
        {
            k = 9;
            eff_counter = e.status_counter * 4;
            
            if((e.status_counter % 90) == 0 &&
                    actual_castle > 0)
                sound.PlaySoundFX(id_king_voice_sound, false);
        }

        if (k < 0)
            return;

        // The offset swings between -4 and -8 pixels as the absolute sine goes from 0 to 1. Once
        // the phase passes 2880 degrees (after count 360 for SPECIAL_1 or 720 for SPECIAL_2), the
        // sine of 0 is used and the icon rests at -4.
        float y_bounce = -4f - (float)Math.Abs(Cx.SinDeg(eff_counter > 360 * 8 ? 0 : eff_counter)) * 4;

        DrawEnemyGeneric_DrawFrame(e.bob_id,
            e.x, e.y + y_bounce, k,
            1,
            color, angle, e.isLeftFacing);
    }

    /// <summary>
    /// Chooses frame k through a fixed order of checks in which later matches overwrite earlier
    /// ones. The order is movement or mask 768, then hurting, parrying, mask 24576, late zombie
    /// death, thrown, dying, zombie teleport, and finally a still actor of subtype 32. It then
    /// draws the body and adds fire elemental flames, the subtype 16 actor's icons, and an HP bar
    /// while the enemy is damaged but alive.
    /// </summary>
    void DrawEnemyGeneric(ref Entity e)
        {
            int k = 0;

            // This is the same lean as Sarah's: none until |vx| exceeds 2, and vx 5 gives 0.25
            // radians.
            float DrawAngle = Math.Sign(e.vx) *
                                (Math.Max(0, Math.Abs(e.vx) - 2f) /
                                            12f);

            uint color = 0xFFFFFFFF;

            Entity sarah = entity[0];

            // Animation according to status
            if ((e.status & 96) != 0)
            {
                // Without wings, an enemy with nonzero vy holds frame 5; winged enemies keep
                // animating in the air.
                if(e.vy != 0 && !hasWings(ref e))                
                    k = 5;
                else
                {
                    // Used to get frame based on distance traveled
                    int walked_distance = (int)Math.Abs(e.start_x - e.x);

                    // Types in mask 81920 animate by time, stepping every 6 counts through 0..4;
                    // other types animate by distance from start_x. A plain ghost (exact type
                    // match) then switches to frame 11 whenever it faces the other way from Sarah,
                    // overriding both timed cycles.
                    if ((e.type & 81920) != 0)
                    {
                        k = (e.status_counter / 6) % 5;

                        if(isGhostOfSarah(ref e))
                        {
                            // The ghost of Sarah uses an eight-step fold: 0, 1, 2, 3, 4, 3, 2, 1.
                            k = (e.status_counter / 6) % 8;

                            if (k > 4)                            
                                k = 8 - k;
                        }

                        // Is ghost is shooting at Sarah?
                        if (e.type == ENTITY_TYPE_GHOST && e.isLeftFacing != sarah.isLeftFacing)
                            k = 11;
                    }
                    else
                    {
                        // Every 6 pixels of travel advances one step, with a +2 phase, folded to
                        // 0..4. At 0 pixels k is 2; at 18 pixels k is 5, which folds to 3.
                        k = (walked_distance / 6 + 2) % 8;

                        if (k > 4)
                            k = 8 - k;
                    }
                }
            }
            else
            if ((e.status & 768) != 0)
            {
                // Fire elementals hold frame 0 for 20 counts, then step every 5 counts from 12 up
                // to 14. Demonettes use 12 while vy is below 0 and 13 otherwise. Other types step
                // every 20 counts from 12, capped at 14.
                if (e.type == ENTITY_TYPE_FIRE_ELEMENTAL)
                {
                    if (e.status_counter < 20)
                        k = 0;
                    else
                        k = Math.Min(14, (e.status_counter - 20) / 5 + 12);
                }
                else
                if (e.type == ENTITY_TYPE_DEMONETTE)
                    k = e.vy < 0 ? 12 : 13;
                else
                    k = Math.Min(14, e.status_counter / 20 + 12);
            }

            if ((e.status & Entity.HURTING) != 0)
            {
                // Hurting forces frame 3 and a tint whose two middle bytes rise by 16 per count.
                // The byte cast keeps only the low eight bits, so count 4 gives 64 and count 16
                // gives 0 again.
                k = 3;

                byte white_level = (byte)(e.status_counter * 16);
                color = 0xFF0000FF | (uint)(white_level << 16) | (uint)(white_level << 8);
            }

            if ((e.status & Entity.PARRYING) != 0)
                k = 11;

            // Mask 24576 uses frame 6 while vy is nonzero and 7 otherwise. A lifted demonette
            // instead alternates every 10 counts between 8 and 9, or between 10 and 11 when not
            // left-facing.
            if ((e.status & 24576) != 0)
            {
                k = e.vy != 0 ? 6 : 7;
                if (isDemonetteLifted(ref e))
                    k = (e.status_counter / 10) % 2 +
                          8 +
                          (e.isLeftFacing ? 0 : 2);
            }

            // Zombies switch to frame 11 for the tail of DYING, after count 270.
            if ((e.type == ENTITY_TYPE_ZOMBIE) && 
                (e.status == Entity.DYING) && 
                (e.status_counter > 270))
            {
                k = 11;
            }

            if (e.status == Entity.THROWN)            
                k = 7;            

            // Dying with a subtype picks frame 7 + subtype, and after count 150 sets the low byte
            // to (180 - counter) × 8, which is 120 at count 165. Without a subtype the frame is
            // kept, and after count 300 the low byte is (360 - counter) × 4, which is 120 at count
            // 330.
            if (e.status == Entity.DYING)
            {
                if (e.subtype != 0)
                {
                    k = 7 + e.subtype;
                    if (e.status_counter > 150)
                        color = (uint)(0xFFFFFF00 | ((180 - e.status_counter) * 8));
                }
                else
                {
                    if (e.status_counter > 300)                    
                        color = (uint)(0xFFFFFF00 | ((360 - e.status_counter) * 4));                    
                }               
            }

                // Teleporting raises the trim to counter below 64 and 128 - counter from 64 on:
                // count 30 gives 30, count 100 gives 28, and from 127 the value is held at 1.
                int y_offset = 1;
                if (isZombieTeleporting(ref e))
                {
                    k = 5;
                    y_offset = e.status_counter < 64 ? e.status_counter : 128- e.status_counter;
                    if (y_offset < 1)
                        y_offset = 1;
                }

            // A subtype 32 actor with vx 0 cycles frames 8, 9, 10, 9 every 10 counts, overriding
            // every choice made above.
            if((e.type == ENTITY_TYPE_ACTOR) && 
                (e.subtype == 32) &&
                (e.vx == 0))
            {
                k = (e.status_counter / 10) % 4;
                if (k == 3)
                    k = 1;
                
                k += 8;
            }

            // The body is drawn before the flames, the icons and the HP bar, which are all drawn
            // after it.
            DrawEnemyGeneric_DrawFrame(e.bob_id, e.x, e.y, k,
                        y_offset,
                        color, DrawAngle, e.isLeftFacing);

            if (e.type == ENTITY_TYPE_FIRE_ELEMENTAL)
                DrawEnemyGeneric_DrawFireElementalFlames(ref e, k, color, DrawAngle);

            if (e.type == ENTITY_TYPE_ACTOR && e.subtype == 16)
                DrawEnemyGeneric_DrawKingQuestionMarks(ref e, color, DrawAngle);
            
            // Draw Enemy HP if HP specified but not destroyed
            if (e.hp > 0 && e.hp < e.max_hp)            
                DrawEnemyGeneric_DrawHpBar(ref e);            

    }

    /// <summary>
    /// Draws frame 0 of a one-row sheet of 48 by 32 cells while intact. Once DYING, frame counter /
    /// 4 + 1 runs 1..4 over 16 counts, and after that nothing is drawn. The tint depends on
    /// actual_castle; castles other than 2 and 3 use plain white.
    /// </summary>
    void DrawEnemyStalactite(ref Entity e)
    {
        int k = 0;

        // Stalactite animation, how it's is shaking based on status
        if ((e.status & Entity.DYING) != 0)
        {
            k = e.status_counter / 4 + 1;
            if (k > 4)
                return;
        }

        uint tint_color;
        if ( actual_castle == 2 )
            tint_color = 0xBADDFEFF;
        else
        if ( actual_castle == 3 )
            tint_color = 0xEAD9C1FF;
        else
        if ( actual_castle == 4 )
            tint_color = 0xFFFFFFFF;
        else
            tint_color = 0xFFFFFFFF;


        Cx.DrawSpriteCropped(e.bob_id,
                        e.x,
                        e.y,
                        48, 32,
                        k * 48, 0,
                        48, 32,
                        tint_color,
                        0,
                        0,
                        ref DrawEnemyStalactite_center);
    }

    void DrawEnemySpikes(ref Entity e)
    {
        int k;
        int status_counter_offset;
        
        // Sprite
        uint color = 0xFFFFFFFF;

        // Worked values for subtype 2: count 145 gives offset 5 and frame 5, count 200 gives
        // offset 60 and frame 0, count 215 gives offset 75 and frame 5, and count 20 gives offset
        // -120 and frame 11.
        if (e.subtype > 1)
        {
            // Careful, casted to int, remember % on negatives leaves a negative value.
            status_counter_offset = e.status_counter % 240 - 
                    ( (e.subtype == 2) ? (140) : (20) );

            if ( Cx.isWithinRange(status_counter_offset, 0, 80) )
            {
                // Inside the 0..80 window: the first 10 ticks count frames 10 down to 1, frame 0
                // holds until 70, then frames rise again. Outside it frame 11 is shown;
                // subtypes 0 and 1 always use frame 0.
                if (status_counter_offset < 10)
                    k = 10 - status_counter_offset;
                else
                if (status_counter_offset < 70)
                    k = 0;
                else
                    k = status_counter_offset - 70;
               
            }
            else
                k = 11;
        }
        else
            k = 0;

        // Draw
        Cx.DrawSpriteCropped(e.bob_id, e.x, e.y, 16, 16, 
            k * 16, 0, 16, 16,
            color, 0, 0, ref DrawEnemySpikes_center);
    }

    /// <summary>
    /// Subtypes up to 4 use frame 3 + subtype. Larger subtypes use frame 1 while a status bit in
    /// mask 49152 is set, and frame 0 otherwise. Drawing goes through the shared 64-pixel frame
    /// path with the same velocity lean as enemies.
    /// </summary>
    void DrawThrowable(ref Entity e)
        {
            int k = 0;

            uint color = 0xFFFFFFFF;
                        
            float DrawAngle = Math.Sign(e.vx) *
                                (Math.Max(0, Math.Abs(e.vx) - 2f) / 12f);
            
            // Animation according to status
            if (e.subtype <= 4)            
                k = 3 + e.subtype;
            else
            if((e.status & 49152) != 0)
                k = 1;

            DrawEnemyGeneric_DrawFrame(e.bob_id, e.x, e.y, k, 
                        1,
                        color, DrawAngle, e.isLeftFacing);
    }

    /// <summary>
    /// Draws the 32-pixel bomb cell at source x 0. While DYING from count 180 on, it overlays the
    /// cell at source x 32 with a changing color. From 180 to 239 only the low byte rises, by 30
    /// per count, reaching 255 at count 189. From 240 on, the two middle bytes rise by 10 per count
    /// over fixed first and last bytes and are full at count 266.
    /// </summary>
    void DrawEnemyBomb(ref Entity e)
    {
        uint color;

        Cx.DrawSpriteCropped(e.bob_id, 
                        e.x, e.y, 
                        32, 
                        32,
                        0, 0, 32, 32,
                        0xFFFFFFFF,
                        0,
                        e.isLeftFacing ? 0 : (int)SpriteEffects.FlipHorizontally,
                        ref DrawEnemyBomb_center);

        // Flash is on if this is a future dormant explosion
        if (e.status == Entity.DYING && e.status_counter >= 180)
        {
            if (e.status_counter < 240)
                color =               0xFF000000 + 
                                (uint)Math.Min(255, (e.status_counter - 180) * 30);
                
            else
            {
                uint white_level = (uint)Math.Min(255, (e.status_counter - 240) * 10);
                color = 0xFF0000FF | white_level << 16 | white_level << 8;
            }

            Cx.DrawSpriteCropped(e.bob_id, 
                            e.x, e.y, 
                            32, 
                            32,
                            32, 0, 
                            32, 32,
                            color,  
                            0,
                            e.isLeftFacing ? 0 : (int)SpriteEffects.FlipHorizontally,
                            ref DrawEnemyBomb_center);
        }
    }   

    /// <summary>
    /// Draws sprite 34 as a 16-pixel sign above a pickable entity, bobbing up by as much as 8
    /// pixels. Throwables get a lift set by subtype and actual_castle, and every entity then adds
    /// cbox_y1. For example, a subtype 64 throwable in castle 4 starts at -26.
    /// </summary>
    void DrawPickSign(ref Entity e)
    {
        float pick_cy;
        int pick_sign_size = 16;

        Entity sarah = entity[0];

        pick_cy = 0;
        if (e.type == ENTITY_TYPE_THROWABLE)
        {
            if ((e.subtype & 48) != 0)
                pick_cy = (actual_castle == 1) ? -16 : ((actual_castle == 4)? -20 : -4);
            else if (e.subtype == 64)
                pick_cy = (actual_castle == 1) ? -40 : ((actual_castle == 4)? -26 : -16);
            else if (e.subtype == 128)
                pick_cy = (actual_castle == 1) ? -10 : (actual_castle == 4 ?  -36 : -20);
            else if (e.subtype == 256)
                pick_cy = (actual_castle == 1) ? -40 : (actual_castle == 4 ?  -50 : -36);
            }
            pick_cy += e.cbox_y1;

        // The sign is hidden for throwables farther than 64 pixels from Sarah, measured as x
        // distance plus y distance, and for other entities once status_counter passes 120.
        if (e.type == ENTITY_TYPE_THROWABLE)
        {
            // Throwables show the sign only within 64 pixels of Sarah, summing x and y distance;
            // other entities show it only while status_counter is at most 120.
            if (    (
                        Math.Abs(e.x - sarah.x) +
                        Math.Abs(e.y - sarah.y)
                    ) >
                    64)
                return;
        }
        else
        if (e.status_counter > 120)
            return;

        // Math.Cos works in radians, so the bob repeats about every 63 counts (π / 0.05) and
        // touches 0 where the cosine crosses zero.
        pick_cy += -8 * 
                        (float)Math.Abs(Math.Cos(((float)e.status_counter * 0.05f)));

        Cx.DrawSprite(34,
            e.x - pick_sign_size / 2,
             e.y - pick_sign_size + pick_cy,
            pick_sign_size, pick_sign_size,
            0xFFFFFFFF, 
            0);
    }

    /// <summary>
    /// While the boss spit counter is from 8 to 74, draws a bar 4 pixels wide and 720 tall down
    /// from every arrow entity, with a low color byte of alpha × 200. Alpha rises by 0.1 per count
    /// from count 8 to 18, holds at 1, then falls by 0.05 per count from count 50 to 0 at count 70.
    /// It is clamped to the range 0..1.
    /// </summary>
    void DrawBoss_1_FallingArrows(int boss_id)
    {
        Entity boss = entity[boss_id];
        int spit_anim_counter = UpdateBoss_1_GetSpitAnimCounter(boss_id);        

        // Is spitting animation on?
        if (spit_anim_counter >= 8 && spit_anim_counter < 75)
        {
            float alpha = Cx.Clamp( 
                            (spit_anim_counter < 28 ) ? 
                                (spit_anim_counter - 8) / 10f :
                                (70 - spit_anim_counter) / 20f,
                            0, 1);

            // Scans every slot, because the arrows are separate entities found by type alone.
            for (int k = 0; k < MAX_ENTITIES; k++)
            {
                Entity arrow = entity[k];
                if (arrow.type != ENTITY_TYPE_ARROW)
                    continue;

                DrawBar(arrow.x - 2,
                        arrow.y,
                        4,
                        720,
                        0xFF000000 + (uint)(alpha * 200));
            }
        }
    }
    
    /// <summary>
    /// Poses a Spine skeleton and draws it in its own renderer pass. The steps run in order: set
    /// the flip, apply the animation state, set the root bone position, then update world
    /// transforms. Because the root is written after Apply, the position given here is the one
    /// UpdateWorldTransform uses. DrawBoss ends the Cx sprite batch before calling this, since
    /// spineRenderer opens and closes its own batch here.
    /// </summary>
    void DrawBoss_DrawAtPosition(float x,
                        float y, 
                        bool isHorizontalFlipNeeded, 
                        ref Skeleton sk, 
                        ref AnimationState anms)
    {
        sk.FlipX = isHorizontalFlipNeeded;

        // Sync with current frame
        anms.Apply(sk);

        sk.RootBone.X = x;
        sk.RootBone.Y = y;
        sk.UpdateWorldTransform();
        
        // Draw it
        spineRenderer.Begin(ref DrawScreen_camera_matrix);
        spineRenderer.Draw(sk);
        spineRenderer.End();
    }

    /// <summary>
    /// Draws one 128-pixel cell from a four-column sheet. Unlike the enemy path, a flip is
    /// requested when isLeftFacing is true. The angle starts from the usual velocity lean. DYING
    /// adds 0.03 radians of spin per count, signed by vx, so there is none when vx is 0. From count
    /// 30, SPECIAL_2 replaces the angle with a lean that grows 0.01 per count to 0.6 radians at
    /// count 90, negative when facing left.
    /// </summary>
    void DrawBoss_4_DrawSingleFrame(ref Entity e, int k, uint color)
    {
        float DrawAngle;

        int sprite_size = 128;
        DrawAngle = Math.Sign(e.vx) *
                        (Math.Max(0, Math.Abs(e.vx) - 2f) / 12f);

        if (e.status == Entity.DYING)
            DrawAngle += e.status_counter * 0.03f * Math.Sign(e.vx);

        if (e.status == Entity.SPECIAL_2)
        {
            float lean_ticks = e.status_counter - 30;
            if (lean_ticks > 0)
                DrawAngle = 0.01f * Math.Min(lean_ticks, 60f) *
                            (e.isLeftFacing ? -1 : 1);
        }

        Cx.DrawSpriteCropped(e.bob_id,
                        e.x, e.y,
                        sprite_size, sprite_size,
                        (k % 4) * sprite_size, (k / 4) * sprite_size + 1, sprite_size, sprite_size,
                        color,
                        DrawAngle,
                        e.isLeftFacing ? (int)SpriteEffects.FlipHorizontally : 0,
                        ref DrawBoss_4_center);
    }

    /// <summary>
    /// Draws the sprite boss as two layers from one sheet: a body frame cycling every 8 counts
    /// through 5..9, then an upper frame on top. The upper frame cycles 0, 1, 2, 1 every 12 counts,
    /// except in SPECIAL_1 (0, or 3 during counts 90..130 and 150..190), SPECIAL_2 (0) and
    /// SPECIAL_3 (4). Both layers share a color whose low byte grows by 4 per age tick, capped at
    /// 255 from tick 64.
    /// </summary>
    void DrawBoss_4(int boss_id)
    {
        Entity e = entity[boss_id];

        int k = 0;
        uint color = (uint)(0xFFFFFF00 | Math.Min(e.age_counter * 4, 255));

        // Case body
        k = (e.status_counter / 8) % 5 + 5;

        DrawBoss_4_DrawSingleFrame(ref e, k, color);

        k = (e.status_counter / 12) % 4;
        if (k == 3)
            k = 1;

        if (e.status == Entity.SPECIAL_1)
        {
            k = 0;

            // Attack animation
            if (Cx.isWithinRange(e.status_counter, 90, 130) || Cx.isWithinRange(e.status_counter, 150, 190))
                k = 3;
        }

        if(e.status == Entity.SPECIAL_2)
            k = 0;

        if(e.status == Entity.SPECIAL_3)
            k = 4;

        DrawBoss_4_DrawSingleFrame(ref e, k, color);

    }

    /// <summary>
    /// Draws the whole 38 by 51 head sprite, moved left by half its width and up by its full height
    /// from e.x, e.y. It is flipped when isLeftFacing is false.
    /// </summary>
    void DrawBoss_5_DrawHead(ref Entity e)
    {
        Cx.DrawSprite(e.bob_id,
                        e.x - 19,
                        e.y - 51,
                        38,
                        51,
                        0xFFFFFFFF,
                        e.isLeftFacing ? 0 : (int)SpriteEffects.FlipHorizontally);
    }

    /// <summary>
    /// Returns when no boss exists. Castles 4 and 0 use the two-layer sprite boss and stay inside
    /// the current sprite batch. Castle 3 draws the subtype 0 and 1 bosses on separate skeletons,
    /// the second mirrored. Castle 5 draws subtype 1 and subtype 3 on separate skeletons. The other
    /// castles draw the unique boss. Overlays follow on castles 1, 3 and 5.
    /// </summary>
    void DrawBoss()
    {
        int i = GetUniqueEntityId(ENTITY_TYPE_BOSS);
        if (i < 0)
            return;

        if(actual_castle == 4 ||
            actual_castle == 0)
        {
            DrawBoss_4(i);
            return;
        }

        // Spine output goes through spineRenderer, so the Cx batch is closed here and reopened
        // with the camera matrix further down before any overlay sprites are drawn.
        Cx.SpriteDrawEnd();
        if(actual_castle == 3)
        {
            for (int k = 0; k < 2; k++)
            {
                i = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, k);
                Entity boss = entity[i];

                if(k == 0)
                    DrawBoss_DrawAtPosition(boss.x, 
                                boss.y, 
                                false,
                                ref bossSkeleton, ref bossAnimState);
                else
                    DrawBoss_DrawAtPosition(boss.x, 
                            boss.y,
                            true,
                            ref bossSkeleton2, ref bossAnimState2);
            }
        }
        else
        {
            // Spec boss5
            if(actual_castle == 5)
                i = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 1);

            if(i >= 0)
            {
                Entity boss = entity[i];

                // Boss 1 immediately before disapearing
                float boss_x = (boss.status == Entity.WALKING && actual_castle == 1) ? boss.start_x : boss.x;
                float boss_y = (actual_castle == 2) ? boss.start_y : boss.y;
                bool boss5_left_facing = false;
                if(actual_castle == 5)
                        boss5_left_facing = !boss.isLeftFacing;
                        
                DrawBoss_DrawAtPosition(boss_x,
                                    boss_y,
                                    boss5_left_facing,
                                    ref bossSkeleton,
                                    ref bossAnimState);
            }

            // Spec. boss5
            if(actual_castle == 5)
            {
                i = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 3);
                if(i >= 0)
                {
                    Entity boss5_b = entity[i];
                    DrawBoss_DrawAtPosition(boss5_b.x, 
                                            boss5_b.y,
                                            !boss5_b.isLeftFacing,
                                            ref bossSkeleton2,
                                            ref bossAnimState2);
                }
            }
        }

        // Sprite physics using Sprite Batch
        Cx.SpriteDrawBegin(ref DrawScreen_camera_matrix, 1, true);

        // Extra boss 1 effect on top of it (falling arrows!)
        if(actual_castle == 1)
        {
            // On castle 1, i still holds the unique boss id found at the start.
            if(entity[i].status == Entity.FIRING)
                DrawBoss_1_FallingArrows(i);
        }

        // Necessary to put enemies on top of bosses so that when they are defeated we can see 
        if(actual_castle == 3)
        {
            for(int n = 0; n < MAX_ENTITIES; n++)
            {
                Entity e = entity[n];
                if((e.type & ENTITY_TYPE_ZOMBIE) != 0)
                {                        
                    if(isRoughlyOnscreen(ref e))
                        DrawEnemyGeneric(ref e);
                }
            }
        }

        if(actual_castle == 5)
        {
            int specular_boss_id_2_index =
                GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 2);
            if(specular_boss_id_2_index >= 0)
                DrawBoss_5_DrawHead(ref entity[specular_boss_id_2_index]);
        }
        
    }

    /// <summary>
    /// The first pass visits every slot and draws each on-screen entity with every routine whose
    /// type test matches. The tests do not exclude one another, so an entity matching several masks
    /// is drawn several times, and a pickable one also gets its sign. Spikes get a second full
    /// pass, so they are drawn after everything in the first.
    /// </summary>
    void DrawEnemies()
    {
        // Draw enemies
        for (int i = 0; i < MAX_ENTITIES; i++)
        {
            Entity e = entity[i];

            // Active and On Screen?
            if ((e.type & 1073802096) != 0 &&
                        isRoughlyOnscreen(ref e))
            {    
                    DrawEnemyGeneric(ref e);
            }

            // Throwable
            if ((e.type & (ENTITY_TYPE_THROWABLE)) != 0 && isRoughlyOnscreen(ref e))
                        DrawThrowable(ref e);

            if ((e.type & ENTITY_TYPE_STALACTITE) != 0 && isRoughlyOnscreen(ref e))
                        DrawEnemyStalactite(ref e);

            if ((e.type & ENTITY_TYPE_BOMB) != 0 && isRoughlyOnscreen(ref e))
                        DrawEnemyBomb(ref e);

            // Pick signs
            if (isPickableEntity(ref e) && isRoughlyOnscreen(ref e))
                        DrawPickSign(ref e);
        }


        // Enemy spikes?
        for (int i = 0; i < MAX_ENTITIES; i++)
        {
            Entity e = entity[i];
            if ((e.type & ENTITY_TYPE_SPIKES) != 0 && isRoughlyOnscreen(ref e))
            {
                DrawEnemySpikes(ref e);
            }

        }
    }

    /// <summary>
    /// Has an empty body, so calling it draws nothing.
    /// </summary>
    void DrawDebugEntities()
    {
    }

    /// <summary>
    /// Draws every bonus from the top-left 16-pixel cell of its sheet. Subtype 2 fades after count
    /// 150 by setting the low byte to (180 - counter) × 8, which is 80 at count 170.
    /// </summary>
    void DrawBonuses()
    {
        // Draw bonuses
        for (int i = 0; i < MAX_ENTITIES; i++)
        {
            Entity e = entity[i];

            uint color = 0xFFFFFFFF;

            if ((e.type & (ENTITY_TYPE_BONUS)) != 0)
            {
                    if (e.status_counter > 150 && e.subtype == 2)
                        color = 0xFFFFFF00 | 
                                (uint)((180 - e.status_counter) * 8);

                Cx.DrawSpriteCropped(e.bob_id, e.x, e.y, 16, 16,
                                    0, 0, 16, 16, color,
                                        0,
                                        0,
                                        ref DrawBonuses_center);
            }
        }
    }

    /*
     * Point system
     */
    void DrawPoints_DrawSinglePoint(ref Entity e)
    {
        // Glyphs are chained left to right: each DrawNumMedium call returns the x after what it
        // drew, and 4 pixels of space are added. Subtype 4 puts glyph 11 before the number.
        // Subtype 5 puts glyph 10 before it and glyph 11 after it. Subtype 6 puts glyph 11 after
        // it. Glyphs placed before the number start 32 × scale left of e.x.
        uint color;

        float px = e.x;
        float py = e.y;

        float scale = 1.0f;
        // Subtype 6 pulses with a sine over a counter capped at 13; others grow
        // linearly, so after 20 ticks subtype 5 is at 1.2 and the rest at 2.0.
        if (e.subtype == 6)
            scale += Cx.SinDeg((int)Math.Min(e.status_counter, 13) * 10) * 3f;
        else
            scale += e.status_counter * (e.subtype == 5 ? 0.01f : 0.05f);

        // The low byte stays 255 until 10 counts before the end, then falls linearly; subtype 6
        // ends at 90 and the others at 60. A normal number at count 55 gives 0.5 × 255 = 127.
        // Subtype 6 peaks at scale 4 around count 9.
        color = 0xFFFFFF00 | (uint)(Math.Min(1f, ((e.subtype == 6 ? 90 : 60) - e.status_counter) / 10.0f) * 255);

        if (e.subtype == 4)
            px = DrawNumMedium_SingleDigit(11,
                                            px - 32 * scale,
                                            py,
                                            color,
                                            4,
                                            scale) + 4;

        // Points for enemy (damage)
        if (e.subtype == 5)
            px = DrawNumMedium_SingleDigit(10, px - 32 * scale, py, color, 5, scale) + 4;

        px = DrawNumMedium(e.damage, px, py, color, e.subtype, scale) + 4;

        if (e.subtype == 5)
            px = DrawNumMedium_SingleDigit(11, px, py, color, 5, scale) + 4;

        if (e.subtype == 6)
            px = DrawNumMedium_SingleDigit(11, px, py, color, 6, scale) + 4;
    }

    /// <summary>
    /// Skipped in game_phase 3. Every points entity is drawn in slot order except subtype 6, which
    /// is held back and drawn after the loop. If several subtype 6 entities exist, only the one in
    /// the highest slot is drawn.
    /// </summary>
    void DrawPoints()
    {
        int i;

        Entity e;
        Entity score_trail_e = null;

        if (game_phase == 3)
            return;       

        // Get bonus trails (bonuses)
        for (i = 0; i < MAX_ENTITIES; i++)
        {
            e = entity[i];
            if ((e.type & (ENTITY_TYPE_POINTS)) != 0)
            {
                if (e.subtype == 6)
                    score_trail_e = e;
                else
                    DrawPoints_DrawSinglePoint(ref e);

            }
        }

        // Score trail should show on top
        if (score_trail_e != null)
            DrawPoints_DrawSinglePoint(ref score_trail_e);
    }

    /// <summary>
    /// Cuts tile n from a sheet ten tiles wide, with a 1-pixel border and 2 pixels between tiles.
    /// With tile_size 16, n = 13 reads from x 55, y 19.
    /// </summary>
    void DrawSingleTile(
            float x_screen,
            float y_screen, 
            int n,
            int id_tile,
            uint color)
    {
            int ts = map.tile_size;
            Cx.DrawSpriteCropped(
                    id_tile,
                    x_screen,
                    y_screen,
                    ts, ts,
                    (n % 10) * (ts + 2) + 1,
                    (n / 10) * (ts + 2) + 1,
                    ts, ts,
                    color,
                    0,
                    0);
    }

    /// <summary>
    /// Not drawn while DYING. On the row at e.y + cbox_y1 it draws tile 3 left of cbox_x1, then
    /// tile 4 at each tile_size step up to cbox_x2, then tile 5 at the first step at or past
    /// cbox_x2. Under each tile 4 sits a stack of eight 4-pixel bars. In SPECIAL_1 the low byte of
    /// the tile color drops by 8 per count, to 127 at count 16.
    /// </summary>
    void DrawMovingPlatform(ref Entity e)
    {
        float x_base, y_base, x, y, alpha;
       
        int ts = map.tile_size;

        if (e.status == Entity.DYING)
            return;

        x_base = e.x;
        y_base = e.y + e.cbox_y1;

        uint base_color = 0xFFFFFF00 | 
                        (uint)((e.status == Entity.SPECIAL_1) ? 
                        (255 - e.status_counter * 8) :
                        (255));

        // First tile (always a platform tile)
        DrawSingleTile(x_base + e.cbox_x1 - ts,
                            y_base,
                            3,
                            e.bob_id,
                            base_color);

        // Also draw glow!
        for (x = e.cbox_x1; x < e.cbox_x2; x += ts)
        {
            DrawSingleTile(x_base + x,
                                y_base,
                                4,
                                e.bob_id,
                                base_color);

            for (y = 0; y < 8; y++)
            {
                // Each bar's color keeps only a low byte: the tile color's low byte times
                // blend(0.6, 0, p), where p runs 0, 12.5 up to 87.5 as y goes from 0 to 7.
                alpha = (int)(base_color & 0xFF) *
                            blend(0.6f,
                                  0f,
                                  y * 100 / 8f);

                DrawBar(x_base + x, y_base + ts + y * 4,
                            ts, 4, (uint)alpha);
            }
        }

        // Far right
        DrawSingleTile(x_base + x,
                            y_base,
                            5,
                            e.bob_id,
                            base_color);
    }

    void DrawMovingPlatforms()
    {
        // Draw moving platforms
        for (int k = 0; k < MAX_ENTITIES; k++)
        {
            Entity e = entity[k];

            if ((e.type & ENTITY_TYPE_MOVING_PLATFORM) != 0 && isRoughlyOnscreen(ref e))
            {
                DrawMovingPlatform(ref e);
            }
        }
    }

    /// <summary>
    /// Covers particles whose subtype has bit 4 or bit 8 set. Subtype 4 shrinks from 72 toward 16
    /// through blend over the percent of duration elapsed. Others start at 96 and lose counter ×
    /// multiplier / 5, with multiplier 8 in game_phase 4 and 15 otherwise, bottoming out at 0
    /// (count 32 with 15). Count 10 with 15 gives 66, drawn 16 pixels square from the 48-pixel
    /// cell.
    /// </summary>
    void DrawEnemyShotsAndParticles_DrawWaterParticles()
    {
        int max_size, size;
        uint color;
        float DrawAngle;

        for (int k = 0; k < MAX_ENTITIES; k++)
        {
            Entity e = entity[k];

            // Water particles (which serve for several purposes)
            if (e.type == ENTITY_TYPE_PARTICLE &&
                    (e.subtype & 12) != 0)
            {
                if (e.subtype == 4)
                {
                    max_size = (int)blend(72f, 16f,
                                (e.status_counter * 100.0f / e.duration));
                }
                else
                {
                    int multiplier = game_phase == 4 ? 8 : 15;
                    max_size = (int)(96f - (Cx.Clamp(e.status_counter * multiplier, 0, 480)/5));
                }
                    
                size = max_size;
                color = (e.subtype == 8) ? 
                                            0xA00000FF : 0xF0F0FFFF;
                // Rotation follows velocity: vx and vy are scaled by 1000 into integers for
                // Cx.aTan, and its result goes through ToRadians.
                DrawAngle =
                    MathHelper.ToRadians
                    (Cx.aTan((int)(e.vx * 1000f),
                                (int)(e.vy * 1000f)));

                Cx.DrawSpriteCropped(e.bob_id,
                                        e.x,
                                        e.y,
                                        max_size / 4,
                                        size / 4,
                                        0, 0,
                                        48, 48,
                                        color,
                                        DrawAngle,
                                        0,
                                        ref DrawEnemyShotsAndParticles_center_enemy);
            }
        }
    }

    /// <summary>
    /// Draws shots and particles in separate passes over every slot, one kind per pass, in this
    /// order: subtype 2 particles, subtype 16 or 32 particles, water particles, big-hit particles,
    /// arrows, flames and subtype 1 particles.
    /// </summary>
    void DrawEnemyShotsAndParticles()
    {
        int k;


        int max_size, size;
        uint color;
        float DrawAngle;

        for (k = 0; k < MAX_ENTITIES; k++)
        {
            Entity e = entity[k];

            if (e.type == ENTITY_TYPE_PARTICLE && e.subtype == 2)
            {
                // Drawn a quarter size (12 pixels) from a 48-pixel cell. The low color byte is 255
                // minus a third of counter × 1000 / 60, clamped to 765. It is about 88 at count 30
                // and reaches 0 by count 46.
                max_size = 48;
                size = 48;

                // Trail effect
                color = 0xFFFFFF00 | (uint)(255f - Cx.Clamp((e.status_counter * 1000) / 
                                                        60, 0, 0xFF*3) / 3);

                Cx.DrawSpriteCropped(e.bob_id,
                                        e.x,
                                        e.y,
                                        (int)(max_size / 4),
                                        (int)(size / 4),
                                        0, 0,
                                        max_size, size,
                                        color,
                                        0,
                                        0,
                                        ref DrawEnemyShotsAndParticles_center_enemy);
            }
        }

        for (k = 0; k < MAX_ENTITIES; k++)
        {
            Entity e = entity[k];

            // Snow/poison-water particles
            if (e.type == ENTITY_TYPE_PARTICLE &&
                (e.subtype & 48) != 0)
            {
                // Subtype bits 16 or 32 select this pass. Only subtype exactly 32 gets a
                // per-castle tint; all other subtypes, and castles outside 1..5, stay white. Drawn
                // at 4 pixels from a 16-pixel cell.
                max_size = 16;
                size = 16;

                color = 0xFFFFFFFF;

                if (e.subtype == 32)
                {
                    if (actual_castle == 1)
                        color = 0xC0C0C0FF;
                    else
                    if (actual_castle == 2)
                        color = 0xA9B9D0FF;
                    else
                    if (actual_castle == 3)
                        color = 0xCDC0ACFF;                        
                    else
                    if (actual_castle == 4)
                        color = 0xD0D0D0FF;
                    else
                    if (actual_castle == 5)
                        color = 0xAAD4DFFF;
                }

                Cx.DrawSpriteCropped(e.bob_id,
                                     e.x,
                                     e.y,
                                     (int)(max_size/ 4),
                                     (int)(size/ 4),
                                     0, 0,
                                     max_size, size,
                                     color,
                                     0,
                                     0,
                                     ref DrawEnemyShotsAndParticles_center_snow);
            }
        }

        DrawEnemyShotsAndParticles_DrawWaterParticles();

        for (k = 0; k < MAX_ENTITIES; k++)
        {
            Entity e = entity[k];

            // Big hit particle effect
            if (e.type == ENTITY_TYPE_PARTICLE && e.subtype == 256)
            {
                max_size = 8;
                size = 8;

                // The low 24 bits of extra choose a cell in a 16-column grid of 18-pixel steps
                // with a 1-pixel border. The top byte chooses an 8-pixel quarter: 0 top-left, 1
                // bottom-left, 2 top-right, 3 bottom-right. For example, extra 0x02000011 is cell
                // 17, quarter 2, and reads from x 27, y 19.
                int extra = (int)(e.extra & 0xFFFFFF);

                int subindex = (int)((e.extra & 0xFF000000) >> 24);

                Cx.DrawSpriteCropped(e.bob_id,
                                     e.x,
                                     e.y,
                                     max_size,
                                     size,
                                     (extra % 16) * 18 + 1 + (subindex < 2 ? 0 : 8),
                                     (extra / 16) * 18 + 1 + (subindex % 2 == 0 ? 0 : 8),
                                     max_size,
                                     size,
                                     0xFFFFFFFF,
                                     0,
                                     0);
            }
        }

        // Arrow shots
        for (k = 0; k < MAX_ENTITIES; k++)
        {
            Entity e = entity[k];

            if (e.type == ENTITY_TYPE_ARROW)
            {
                // Arrows are drawn at full 32-pixel size and rotated along their velocity.
                max_size = 32;
                size = 32;
                DrawAngle = MathHelper.ToRadians(Cx.aTan((int)(e.vx * 1000f),
                                (int)(e.vy * 1000f)));

                Cx.DrawSpriteCropped(e.bob_id,
                                        e.x,
                                        e.y,
                                        max_size,
                                        size,
                                        0, 0,
                                        max_size, size,
                                        0xFFFFFFFF,
                                        DrawAngle,
                                        0,
                                        ref DrawEnemyShotsAndParticles_center_arrow);
            }
        }

        // Flame shots
        for (k = 0; k < MAX_ENTITIES; k++)
        {
            Entity e = entity[k];

            if (e.type == ENTITY_TYPE_FLAME)
            {
                // Flames read one 64-pixel-tall row and move to the next 32-pixel column every 2
                // age ticks, so tick 7 reads from x 96.
                max_size = 32;
                size = 64;
                Cx.DrawSpriteCropped(e.bob_id,
                                        e.x,
                                        e.y,
                                        max_size,
                                        size,
                                        (e.age_counter / 2) * max_size, 0,
                                        max_size, size,
                                        0xFFFFFFFF,
                                        0,
                                        0,
                                        ref DrawEnemyShotsAndParticles_center_flame);
            }
        }

        for (k = 0; k < MAX_ENTITIES; k++)
        {
            Entity e = entity[k];

            if (e.type == ENTITY_TYPE_PARTICLE &&
                (e.subtype == 1))
            {
                // Drawn at half size (24 pixels) and rotated along velocity, with a low byte of
                // 255 minus counter × 1000 / 60 clamped to 255. Count 6 gives 155, and from count
                // 16 the byte is 0.
                max_size = 48;
                size = 48;
                DrawAngle =
                    MathHelper.ToRadians(Cx.aTan((int)(e.vx * 1000f),
                                (int)(e.vy * 1000f)));

                color = 0xFFFFFF00 | (uint)(255f - Cx.Clamp((e.status_counter * 1000) / 60, 0, 0xFF));

                Cx.DrawSpriteCropped(e.bob_id,
                                        e.x,
                                        e.y,
                                        (int)(max_size/2),
                                        (int)(size/2),
                                        0, 0,
                                        max_size, size,
                                        color,
                                        DrawAngle,
                                        0,
                                        ref DrawEnemyShotsAndParticles_center_enemy);
            }
        }
    }

    /// <summary>
    /// Returns at once for the foreground call. Otherwise it tiles id_map_background in 64-pixel
    /// cells over a 640 by 360 area, shifted by app_counter × 3 on both axes and by x_base and
    /// y_base. It then calls DrawWhiteFade with a value that repeats every 300 counts.
    /// </summary>
    void DrawMapBackground_1(
            float x_base,
            float y_base,
            uint color,
            bool isDrawingForeground)
    {

            float x, y;
            float fade;
            float ts = 64f;
            int shift_back;

            // BG must be drawn normally but all shots must be deleted.
            if (isDrawingForeground)
                return;

            shift_back = app_counter * 3 /* Movement speed */;

            // C# % keeps the dividend's sign, so the start lies within one tile of 0. With x_base
            // 100 and app_counter 10, this gives -(130 % 64) = -2.
            for (x = -(x_base + shift_back) % ts; x < 640; x += ts)
                for (y = -ts - (-((float)y_base) * ts - shift_back) % ts; y < 360; y += ts)
                {
                    Cx.DrawSprite(id_map_background,
                        x, y,
                        ts, ts,
                        color, 0);
                }

            // Goes from 1 at count 0 to 0 at count 100 and -1.99 at count 299, then jumps back to
            // 1.
            fade = 1.0f - (app_counter % 300) / 100.0f;
            DrawWhiteFade(fade);
        }
        #endregion DRAWING
    }
}
