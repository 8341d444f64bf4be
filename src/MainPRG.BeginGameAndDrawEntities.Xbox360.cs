/*
 * Builds a level from the map's tile layer 1, restores saved progress to start play, runs the main
 * menu's commands, and draws overlay text, the pause screen and the sprites of Sarah, enemies and
 * props. BeginGame runs LoadGameData, InitSarah, InitEntities and BeginGame_InitSavedData in that
 * order, so saved values overwrite the start position that the tile scan sets. Shared state links
 * the rest: Sarah lives in entity[0], static props fill static_entity up to static_entity_len, and
 * the pause screen and menu both use menu_item. SetInfoText and UpdateOverlayText write the
 * overlay counters that DrawInfoText reads. The draw helpers pick a frame index k from an entity's
 * status bits, status_counter and motion, then crop that cell from a sprite sheet.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using System.Runtime.CompilerServices;

namespace AmazingPrincessSarah
{
    public partial class MainPRG : Game
    {
        /// <summary>
        /// Searches outward from a start tile for the matching end tile, numbered tile + 1, on
        /// layer 1, testing ring distance dist in each enabled direction and then recursing with
        /// dist + 1. A direction drops out when it leaves the map or meets another copy of the
        /// start tile. The first hit wins, in the order left, right, up, down, and is packed as (y
        /// &lt;&lt; 16) | x. For example, a start at (5,3) with its end tile at (9,3) is found at
        /// dist 4 and returns 196617. When every direction has dropped out, the result is
        /// 0xFFFFFFFF.
        /// </summary>
        private uint InitEntities_FindMovingPlatformEndTile(int tile, int start_x, int start_y, bool search_left, bool search_right, bool search_up, bool search_down, int dist)
        {
            // start_x && start_y are in tile coords
            int x, y, t;
            int w, h;
            w = map.Width();
            h = map.Height();

            // The horizontal probes keep the start row, and x is reset to start_x before the
            // vertical probes, so each probe moves along one axis only.
            y = start_y;
            if (search_left)
            {
                x = start_x - dist;
                if (x < 0)
                {
                    search_left = false;
                }
                else
                {
                    // A second start tile of the same kind ends this direction, so a platform
                    // never pairs with an end tile that lies past a neighbouring platform.
                    t = map.GetTileAtPosition(x, y, 1);
                    if (t == tile) search_left = false;
                    if (t == tile + 1) return (uint)((y << 16) | x);
                }
            }
            if (search_right)
            {
                x = start_x + dist;
                if (x >= w)
                {
                    search_right = false;
                }
                else
                {
                    t = map.GetTileAtPosition(x, y, 1);
                    if (t == tile) search_right = false;
                    if (t == tile + 1) return (uint)((y << 16) | x);
                }
            }
            x = start_x;
            if (search_up)
            {
                y = start_y - dist;
                if (y < 0)
                {
                    search_up = false;
                }
                else
                {
                    t = map.GetTileAtPosition(x, y, 1);
                    if (t == tile) search_up = false;
                    if (t == tile + 1) return (uint)((y << 16) | x);
                }
            }
            if (search_down)
            {
                y = start_y + dist;
                if (y >= h)
                {
                    search_down = false;
                }
                else
                {
                    t = map.GetTileAtPosition(x, y, 1);
                    if (t == tile) search_down = false;
                    if (t == tile + 1) return (uint)((y << 16) | x);
                }
            }
            // This stop test is needed to end the recursion: a direction that has not dropped out
            // keeps extending by one tile per call until it leaves the map.
            if (!search_left && !search_right && !search_up && !search_down) return 0xFFFFFFFF;
            return InitEntities_FindMovingPlatformEndTile(tile, start_x, start_y, search_left, search_right, search_up, search_down, dist + 1);
        }

        private void InitSarah()
        {
            // Slot 0 of the entity array is reserved for Sarah throughout this code.
            Entity sarah = entity[0];
            sarah.init(1, 0f, 0f, 0f, 0f, 30, 1, 0, -1);
            // The collision box reaches 6 pixels either side of x and 32 pixels above y, so
            // Sarah's position marks her feet. This matches InitEntities, which places her on the
            // bottom edge of the start tile.
            sarah.set_cbox(-6, -32, 6, 0);
            sarah.set_status(Entity.IDLING);
        }

        private void GenerateEntitySaveStatueSparksParticles(int id_statue)
        {
            int id, i;
            int ts = map.tile_size;
            float x, y;
            Entity statue = entity[id_statue];

            // Each call makes 30 sparks. Their x offsets come from Cx.Rand(ts * 4) - ts * 2 around
            // the statue, and their y offsets from Cx.Rand(ts * 2) - ts * 2, which keeps every
            // offset at or above the statue's y. With ts = 16 these are Rand(64) - 32 and Rand(32)
            // - 32.
            for (i = 0; i < 30; i++)
            {
                x = statue.x + Cx.Rand(ts * 4) - ts * 2;
                y = statue.y + Cx.Rand(ts * 2) - ts * 2;
                id = GenerateEntityGeneric(ENTITY_TYPE_PARTICLE,
                                           128,
                                           x,
                                           y,
                                           0,
                                           0,
                                           id_particle_save_statue_spark,
                                           0,
                                           0);
                // Each spark records the statue's entity id as its father, which ties it to that
                // statue.
                entity[id].father = id_statue;
            }
        }

        /// <summary>
        /// Scans the first static_entity_len static entities and returns the largest extra among
        /// those with the given type and subtype. It returns -1 when none match or when no matching
        /// extra is above -1.
        /// </summary>
        private int GetHighestExtraForStaticEntity(int type, int subtype)
        {
            int i;
            int extra = -1;

            for (i = 0; i < static_entity_len; i++)
            {
                Entity e = static_entity[i];
                if (e.type == type && e.subtype == subtype && e.extra > extra) extra = e.extra;
            }
            return extra;
        }

        /// <summary>
        /// Rebuilds the level's entities by scanning tile layer 1 column by column and turning
        /// marker tiles into dynamic or static entities at tile-based pixel positions. It reads and
        /// writes Sarah's entity, so InitSarah must run first.
        /// </summary>
        private void InitEntities()
        {
            int i, j;
            int id, tile, subtype;
            int map_w, map_h;
            int ts;
            float x1, y1;
            uint end_tile;
            Entity sarah = entity[0];

            // Every dynamic slot except Sarah's and the one named by sarah.son is freed, so that
            // entity survives the rebuild.
            for (i = 1; i < MAX_ENTITIES; i++) if (i != sarah.son) entity[i].type = 0;

            map_w = map.Width();
            map_h = map.Height();
            ts = map.tile_size;
            // Resetting the static list length lets this scan's GenerateEntityStatic calls refill
            // static_entity from the start.
            static_entity_len = 0;

            for (i = 0; i < map_w; i++)
            {
                for (j = 0; j < map_h; j++)
                {
                    tile = map.GetTileAtPosition(i, j, 1);

                    // Even tiles 96 to 102 pass this test, but only 96 and 98 build a platform
                    // here. Tile 100 is handled just below as a separate marker.
                    if (tile >= 96 && tile < 104 && tile % 2 == 0)
                    {
                        end_tile = 0xFFFFFFFF;
                        if (tile == 96 || tile == 98)
                        {
                            // Tile 96 searches only horizontally and tile 98 only vertically. If
                            // no end tile is found, end_tile is 0xFFFFFFFF and unpacks to x1=y1=65535.
                            end_tile = InitEntities_FindMovingPlatformEndTile(tile, i, j, tile == 96, tile == 96, tile == 98, tile == 98, 1);
                            x1 = (float)(end_tile & 0xFFFF);
                            y1 = (float)((end_tile >> 16) & 0xFFFF);
                            GenerateMovingPlatformXY(i, j, x1, y1);
                        }
                    }

                    // Tile 100 creates the variant with false and tile 101 the variant with true.
                    // Both take the tile coordinates directly.
                    if (tile == 100) GenerateMovingPlatformDisappearingOrTriggered(false, i, j);
                    if (tile == 101) GenerateMovingPlatformDisappearingOrTriggered(true, i, j);

                    // The exit sits at the tile's top-left pixel and gets a size of 1.5 tiles,
                    // which is 24 pixels when ts = 16.
                    if (tile == 95) GenerateEntityGeneric(ENTITY_TYPE_MAP_EXIT, 0, i * ts, j * ts, 0, 0, -1, (int)(ts * 1.5), 0);
                    // The start marker puts Sarah at the tile's left edge and on its bottom edge,
                    // because y = (j + 1) * ts matches her feet-based collision box.
                    if (tile == 94)
                    {
                        sarah.x = i * ts;
                        sarah.y = (j + 1) * ts;
                    }

                    // Tiles 80 to 93 become triggers with subtypes 1 to 14, centred on the tile
                    // horizontally. Subtypes for which isHiddenTrigger is true get twice the size.
                    if (tile >= 80 && tile < 94)
                    {
                        subtype = tile - 80 + 1;
                        GenerateEntityGeneric(ENTITY_TYPE_TRIGGER,
                                              subtype,
                                              (i + 0.5f) * ts,
                                              j * ts,
                                              0,
                                              0,
                                              id_trigger,
                                              ts * (isHiddenTrigger(subtype) ? 2 : 1),
                                              0);
                    }

                    // The save statue is centred one tile above its marker, and its sparks are
                    // made right away with the returned id as their father.
                    if (tile == 108)
                    {
                        id = GenerateEntityGeneric(ENTITY_TYPE_SAVE_STATUE,
                                                   0,
                                                   (i + 0.5f) * ts,
                                                   (j - 1) * ts,
                                                   0,
                                                   0,
                                                   id_save_statue,
                                                   ts * 2,
                                                   0);
                        GenerateEntitySaveStatueSparksParticles(id);
                    }

                    // Tile 109 is the only dynamic object here. Its subtype is 0 and its sprite is
                    // id_object_background itself.
                    if (tile == 109)
                    {
                        GenerateEntityGeneric(ENTITY_TYPE_OBJECT,
                                              tile - 109,
                                              (i + 0.5f) * ts,
                                              (j - 1) * ts,
                                              0,
                                              0,
                                              id_object_background + tile - 109,
                                              (int)(ts / 2),
                                              0);
                    }

                    // Tiles 110 and 111 become static objects with subtypes 1 and 2, using the
                    // sprite at the same offset from id_object_background.
                    if (tile >= 110 && tile < 112)
                    {
                        id = GenerateEntityStatic(ENTITY_TYPE_OBJECT,
                                                  tile - 109,
                                                  (i + 0.5f) * ts,
                                                  (j - 1) * ts,
                                                  0,
                                                  0,
                                                  id_object_background + tile - 109,
                                                  ts * 2,
                                                  0);
                        // In castles 0 and 1, each tile 111 object gets an extra one higher than
                        // the largest extra among static objects of that type and subtype. It is
                        // also moved half a tile right, so it sits on the tile boundary.
                        if (tile == 111 && actual_castle <= 1)
                        {
                            Entity e = static_entity[id];
                            e.extra = GetHighestExtraForStaticEntity(e.type, e.subtype) + 1;
                            e.x += ts / 2;
                        }
                    }

                    // Tiles 112 to 119 become static water with subtypes 0 to 7, centred in the
                    // tile. Subtypes 0 to 3 use sprite id_water + 1, and subtypes 4 to 7 use
                    // id_water.
                    if (tile >= 112 && tile < 120)
                    {
                        subtype = tile - 112;
                        id = GenerateEntityStatic(ENTITY_TYPE_WATER,
                                                  subtype,
                                                  (i + 0.5f) * ts,
                                                  (j + 0.5f) * ts,
                                                  0,
                                                  0,
                                                  id_water + (subtype < 4 ? 1 : 0),
                                                  (int)(ts / 2),
                                                  0);
                        // If the tile directly below has a number of 116 or more, max_hp is set to
                        // 1 on this water entity.
                        if (map.GetTileAtPosition(i, j + 1, 1) - 112 >= 4)
                        {
                            static_entity[id].max_hp = 1;
                        }
                    }

                    // Tiles 141 to 143 become spikes with subtypes 1 to 3, placed at the tile's
                    // bottom centre.
                    if (tile >= 141 && tile <= 143)
                    {
                        GenerateSpikes((i + 0.5f) * ts, (j + 1) * ts, tile - 141 + 1);
                    }

                    // Tiles 122 to 127 become throwables with subtypes 0 to 5, placed at the
                    // tile's bottom centre.
                    if (tile >= 122 && tile <= 127)
                    {
                        GenerateThrowableObject((i + 0.5f) * ts, (j + 1) * ts, tile - 122);
                    }
                }
            }
        }

        /// <summary>
        /// Reads experience and, when asked, the instant-save state from saved_data_bytes using
        /// fixed byte offsets. It then applies the effects of the current actual_newgame value. It
        /// must run after InitEntities, so that the saved position overwrites the tile 94 start and
        /// the extra entities made here are not cleared by the entity reset.
        /// </summary>
        private void BeginGame_InitSavedData(bool isUpdateSarahPositionNeeded)
        {
            Entity sarah = entity[0];

            exp_level = GetSavedIntAtPos(124);
            exp_points = GetSavedIntAtPos(128);
            // The experience needed for the next level comes from the saved level, and Sarah
            // starts at full health for that level.
            exp_points_to_next_level = GetExp2NextLevel(exp_level);
            isFirstSaveStatueAlreadyPassed = false;

            sarah.max_hp = GetSarahMaxHp(exp_level);
            sarah.hp = sarah.max_hp;

            // Position, counters and actual_newgame are restored only for a valid instant save
            // when the caller asks for it. Otherwise actual_newgame keeps the value the caller
            // set, and the run counters start at zero.
            if (isValidInstantSavegame() && isUpdateSarahPositionNeeded == true)
            {
                sarah.x = GetSavedIntAtPos(140);
                sarah.y = GetSavedIntAtPos(144);
                elapsed_time_counter = GetSavedIntAtPos(148);
                killed_enemies_counter = GetSavedIntAtPos(152);
                partial_exp_gained = GetSavedIntAtPos(156);
                actual_newgame = GetSavedIntAtPos(136);
                // The per-tile drawn status is restored from saved_data_bytes starting at offset
                // 160.
                map.SetTileDrawnStatus(saved_data_bytes, 160);
            }
            else
            {
                elapsed_time_counter = 0;
                killed_enemies_counter = 0;
                partial_exp_gained = 0;
            }

            // Texture slot 30 is loaded by actual_newgame number, so it must be set before this
            // point.
            Cx.LoadTexture(30, "image/sarah_" + actual_newgame);
            // Mode 2 adds a ghost 5 tiles above Sarah. Mode 4 starts the curse counter at its
            // maximum. Mode 5 adds a seeding block 2 tiles above her, and sets extra2 on it only
            // when GenerateSeedingBlock returns an id above 0.
            if (actual_newgame == 2) GenerateGhost(sarah.x, sarah.y - map.tile_size * 5, 5);
            if (actual_newgame == 4) princess_curse_counter = MAX_PRINCESS_CURSE_COUNTER;
            if (actual_newgame == 5)
            {
                int block_id = GenerateSeedingBlock(sarah.x,
                                               sarah.y - map.tile_size * 2,
                                               256,
                                               4);
                if (block_id > 0) entity[block_id].extra2 = 1;
            }
        }

        /// <summary>
        /// Starts play for the castle and mode that the caller has already put in actual_castle and
        /// actual_newgame. It resets the combo and demo counters, loads the matching title texture
        /// and music, and resets the game phase and camera.
        /// </summary>
        private void BeginGame()
        {
            LoadGameData();
            InitSarah();
            InitEntities();
            combo_counter = 0;
            combo_delay = 0;
            combo_counter_hiscore = 0;
            demo_quit_counter = -1;

            // Passing true lets a valid instant save put Sarah back at her saved position.
            BeginGame_InitSavedData(true);

            Cx.LoadTexture(8, "image/title_" + actual_newgame);

            sound.StopMusic();
            // Castle 0 plays music 5 and every other castle plays music 2, looping. The music
            // volume target is set to the in-game maximum.
            sound.PlayMusic(actual_castle == 0 ? 5 : 2, true);
            sound.SetVolumeMusicTarget(ingame_music_volume_max);

            SetGamePhase(0);
            ResetCamera();

            // For castle 0 the phase is set to 1 and UpdateGamePhases runs once right away.
            // flash_request is set before and after that call.
            if (actual_castle == 0)
            {
                // it is the intro
                SetGamePhase(1);
                flash_request = 1f;
                UpdateGamePhases();
                // force to do the flash in the updategamephases() call
                flash_request = 1f;
            }
        }

        /// <summary>
        /// Returns 2000 × 1.06^level as an int, with the level capped at 100. For example, level 1
        /// gives 2120, level 2 gives 2247, and level 0 or any negative level gives 2000, because
        /// the loop does not run.
        /// </summary>
        private int GetExp2NextLevel(int old_level)
        {
            if (old_level > 100) old_level = 100;

            uint i, exp;
            float base_exp, f;
            base_exp = 1000.0f * 2.0f;
            f = 1.0f;
            for (i = 0; i < old_level; i++)
            {
                f *= 1.06f;
            }
            // The product is truncated toward zero on its way to uint, so 2247.2 becomes 2247.
            exp = (uint)(base_exp * f);
            return (int)exp;
        }

        /// <summary>
        /// Max HP is 20 + 2 × level. Mode 6 first halves the level with integer division, so level
        /// 11 gives 30 instead of 42.
        /// </summary>
        private int GetSarahMaxHp(int level)
        {
            if (actual_newgame == 6) level /= 2;
            return 20 + 2 * level;
        }

        /// <summary>
        /// Runs the selected main menu entry by mapping its text back to a language index. Each
        /// index is tested on its own, and only the entries with indexes 2, 3, 4, 6, 7, 8 and 34
        /// act.
        /// </summary>
        private void MenuMain_ProcessCommand()
        {
            int code_string;
            String what;

            what = menu_item[(int)menu_item_selected];

            code_string = language.Index(what);
            // Index 2 resumes from the save: the castle after the saved one, in the saved new-game
            // mode.
            if (code_string == 2)
            {
                actual_castle = GetSavedIntAtPos(120);
                actual_castle++;
                actual_newgame = GetSavedIntAtPos(136);
                BeginGame();
            }
            // Index 3 starts mode 1. If a save could be continued it moves to menu phase 5;
            // otherwise it shows the controls screen in phase 11, with starting the game allowed
            // from there.
            if (code_string == 3)
            {
                actual_newgame = 1;
                if (isContinueGameAllowed()) SetMenuPhase(5);
                else
                {
                    MenuShowControls_Update_isGameStartAllowed = true;
                    SetMenuPhase(11);
                }
            }
            if (code_string == 4)
            {
                SetMenuPhase(4);
                MenuNewGamePlus_SetItem();
            }
            if (code_string == 6)
            {
                SetMenuPhase(13);
            }
            if (code_string == 34)
            {
                MenuOptions_SetItem();
                SetMenuPhase(12);
            }
            if (code_string == 8)
            {
                MenuShowTrophies_SetItem();
                SetMenuPhase(9);
            }
            // Index 7 leaves the game, except in demo mode when the player may buy content, where
            // it opens menu phase 10 instead.
            if (code_string == 7)
            {
                if (isDemoMode && isPlayerAllowedToPurchaseContent())
                {
                    SetMenuPhase(10);
                }
                else
                {
                    Exit();
                }
            }
        }


        /// <summary>
        /// Refreshes the main menu items and their fade every frame. Input is read only while
        /// menu_blend is at MAX_MENU_BLEND.
        /// </summary>
        private void MenuMain_Update()
        {
            MenuMain_SetItem();
            UpdateMenuBlend();
            if (menu_blend == MAX_MENU_BLEND)
            {
                MenuMain_ProcessInput();
                if (isActActivated(5, true))
                {
                    // Confirming the logo entry opens the Marketplace for the main pad through the
                    // XNA Guide. Any other entry plays sound 2 and sets exit code 1.
                    if (language.Index(menu_item[(int)menu_item_selected]) == id_mitavan_logo)
                    {
                        Guide.ShowMarketplace(UpdateActs_main_pad);
                    }
                    else
                    {
                        sound.PlaySoundFX(2, false);
                        SetMenuExitCode(1);
                    }
                }
            }

            // Once an exit has started, the command runs only after menu_blend has reached 0.0, so
            // it takes effect after the fade-out.
            if (menu_exit_counter > 0)
            {
                if (menu_blend == 0.0f) MenuMain_ProcessCommand();
            }
        }
        /// <summary>
        /// Draws text over a border made of four diagonal copies shifted by 1 pixel, or 2 pixels
        /// for fonts numbered above 2. The copies use the color with factors 0, 0, 0, 1 and go
        /// first; the centre copy uses factors 1, 1, 1, 1 and goes on top. The shared
        /// DrawTextWithBlackBorder_color is rebuilt before each pass.
        /// </summary>
        private void DrawTextWithBlackBorder(int nfont,
                                             String text,
                                             float x, float y,
                                             uint color_rgba,
                                             int angle)
        {
            float border = nfont > 2 ? 2 : 1;
            Cx.ColorInit(ref DrawTextWithBlackBorder_color, color_rgba, 0.0f, 0.0f, 0.0f, 1.0f);
            Cx.Text(nfont, text, x + border, y - border, 0, DrawTextWithBlackBorder_color, angle);
            Cx.Text(nfont, text, x + border, y + border, 0, DrawTextWithBlackBorder_color, angle);
            Cx.Text(nfont, text, x - border, y - border, 0, DrawTextWithBlackBorder_color, angle);
            Cx.Text(nfont, text, x - border, y + border, 0, DrawTextWithBlackBorder_color, angle);
            Cx.ColorInit(ref DrawTextWithBlackBorder_color, color_rgba, 1.0f, 1.0f, 1.0f, 1.0f);
            Cx.Text(nfont, text, x, y, 0, DrawTextWithBlackBorder_color, angle);
        }

        /// <summary>
        /// Upper-cases the text and places it at an x between -640 and 64 chosen by kx through
        /// blend. Bit 8 in flags selects the 0xFFE400FF color; otherwise the item uses grey
        /// 0xA0A0A0FF.
        /// </summary>
        private void DrawMenuItem(int nfont, String text, float y, float kx, int flags, int angle)
        {
            float x;
            x = blend(-640.0f, 64.0f, kx);
            text = text.ToUpper();
            DrawTextWithBlackBorder(nfont,
                                    text,
                                    x, y,
                                    (flags & 8) != 0 ? 0xFFE400FF : 0xA0A0A0FF,
                                    angle);
        }

        /// <summary>
        /// Draws a banner, sprite 7, with text along the overlay's life k, which runs from 0 to
        /// 1000. The banner's slide uses Math.Min(100, k), so it reaches its end position at k =
        /// 100 and then stays.
        /// </summary>
        private void DrawInfoText(String text, float y, int k, bool isLeftSide)
        {
            float x, w;
            uint text_color;
            // The banner alpha is 200 until k passes 800, then 1000 - k. The text alpha is (alpha
            // - 100) × 2, floored at 0, so it fades faster. For example, k = 850 gives 150 for the
            // banner and 100 for the text, and the text is gone by k = 900.
            uint color = (uint)(k > 800 ? (1000 - k) : 200);
            w = Cx.TextWidth(2, text, 0);
            text_color = 0xFFFFFF00 | (byte)Math.Max(0, ((int)color - 100) * 2);
            // The left banner slides in from x = -640. The right one slides in from 640, drawn
            // with flip argument 1, and its text sits 140 pixels inside the banner's left edge.
            if (isLeftSide)
            {
                x = blend(-640, -500.0f + w + 64.0f, Math.Min(100, k));
                Cx.DrawSprite(7, x, y, 640, 45, color, 0);

                DrawTextWithBlackBorder(2, text, x + 640.0f - w - 140.0f, y, text_color, 0);
                return;
            }
            x = blend(640, 500.0f - w - 64.0f, Math.Min(100, k));
            Cx.DrawSprite(7, x, y, 640, 45, color, 1);

            DrawTextWithBlackBorder(2, text, x + 140.0f, y, text_color, 0);
        }

        /// <summary>
        /// Converts the overlay frame counter into the 0 to 1000 scale, so
        /// UpdateOverlayText_delay_frames must be nonzero here. For example, frame 45 of 50 gives k
        /// = 900.
        /// </summary>
        private void DrawInfoText()
        {
            int k;
            float y = 180.0f;
            k = UpdateOverlayText_counter * 1000 / UpdateOverlayText_delay_frames;
            DrawInfoText(DrawInfoText_text, y, k, UpdateOverlayText_isLeftSide);
        }

        /// <summary>
        /// Draws the pause overlay, with its darkening rising by one alpha step per 2 ms since the
        /// pause began, up to 200. It shows either the control list or a three-entry pause menu,
        /// and adds the castle map and banners when actual_castle is above 0.
        /// </summary>
        private void DrawPause()
        {
            uint alpha;
            int count, y;
            float map_width, h, w;

            alpha = (uint)Math.Min(200, (Environment.TickCount - (Cx.PauseStartTime + Cx.CurrentTimeOffset)) / 2);
            Cx.DrawFlatSquare(0, 0, 640, 360, alpha);
            // The text alpha is (overlay alpha - 100) × 2, floored at 0, so the text fades in
            // after the background. At the 200 cap it reaches 200.
            byte byte_alpha = (byte)Math.Max(0, ((int)alpha - 100) * 2);
            if (DrawPause_ShowHelp)
            {
                float helpX = 180;
                y = 80;
                DrawControlList(helpX,
                                y,
                                1.0f);
                return;
            }
            // The pause screen writes its three entries into the shared menu_item and menu_n_item
            // each time it draws. This replaces whatever entries another menu had stored there.
            count = 0;
            menu_item[count] = language.Item(27);
            count++;
            menu_item[count] = language.Item(5);
            count++;
            menu_item[count] = language.Item(7);
            count++;
            menu_n_item = count;


            y = 90;
            DrawTextWithBlackBorder(2, language.Item(14), 48, y, (uint)(0xFFFFFF00 | byte_alpha), 0);
            y += 60;
            for (count = 0; count < menu_n_item; count++)
            {
                // The selected entry is tinted 0xFC6E06 and the others 0xC0C0C0, each with the
                // shared text alpha in the low byte.
                DrawTextWithBlackBorder(2, menu_item[count], 48, y, (uint)((((int)(menu_item_selected) == count) ? 0xFC6E0600 : 0xC0C0C000) | byte_alpha), 0);
                y += 40;
            }

            if (actual_castle > 0)
            {
                map_width = map.Width();
                DrawCastleMap(320.0f - map_width / 2,
                              84,
                              256,
                              256);
                w = 170.0f;
                h = 42.0f;
                Cx.DrawSprite(8, 576.0f - w, 324.0f - h, w, h, 0xFFFFFFFF, 0);

                w = 192.0f;
                h = 48.0f;
                Cx.DrawSprite(id_level_intro + actual_castle - 1, 320 - w / 2, 36.0f, w, h, 0xFFFFFFFF, 0);
            }
        }


        private void CalculateFPS()
        {
            int elapsed, n_frames;
            // elapsed is the time since the last FPS sample. The FPS is recomputed every n_frames frames as
            // frames×1000/ms, with 0 when no time has passed.
            elapsed = (int)(Cx.CurrentTime() - fps_last_frame_time);
            n_frames = 60;

            n_frame_processed++;
            if (n_frame_processed == n_frames)
            {
                n_frame_processed = 0;
                if (elapsed != 0)
                {
                    // For example, 60 frames over 1000 ms gives 60, and 60 frames over 1200 ms
                    // gives 50.
                    fps = (int)(1000 * n_frames / elapsed);
                }
                else
                {
                    fps = 0;
                }
                fps_last_frame_time = Cx.CurrentTime();
            }
        }
        /// <summary>
        /// Advances the overlay counter by one frame until it reaches the delay, then empties the
        /// text on each later call.
        /// </summary>
        private void UpdateOverlayText()
        {
            if (UpdateOverlayText_counter < UpdateOverlayText_delay_frames)
            {
                UpdateOverlayText_counter++;
                return;
            }
            DrawInfoText_text = "";
        }

        /// <summary>
        /// Starts a new overlay message: the text is upper-cased, the counter is reset, and the
        /// length in frames and the side are stored.
        /// </summary>
        private void SetInfoText(String msg, int delay_frames, bool isLeftSide)
        {
            DrawInfoText_text = msg.ToUpper();
            UpdateOverlayText_counter = 0;
            UpdateOverlayText_delay_frames = (int)delay_frames;
            UpdateOverlayText_isLeftSide = isLeftSide;
        }
        public void TraceJoyCoord()
        {
        }

        /// <summary>
        /// Picks Sarah's frame k from her status and draws it from an 8-column grid of 64-pixel
        /// cells. The source is offset by one row and is 63 pixels tall. The first matching status
        /// in the if chain wins, and carrying an entity (son &gt;= 0) moves some frames to other
        /// rows.
        /// </summary>
        private void DrawSarah(ref Entity e)
        {
            int k;
            float cos_wind;
            uint color = uint.MaxValue;
            bool isWideFrame = false;
            bool sonstatus = e.son >= 0;

            // While flickering, Sarah is hidden on frames where flickering_counter / 2 is odd.
            // Phase 2 is exempt, so the level-up effect always shows her.
            if (e.flickering_counter / 2 % 2 == 1 && game_phase != 2) return;
            k = 0;
            // Idling cycles every 10 ticks through frames 0, 1, 2, 1. Carrying adds 24, moving the
            // cycle three rows down.
            if ((e.status & Entity.IDLING) != 0)
            {
                k = e.status_counter / 10 % 4;
                if (k > 2) k = 4 - k;
                if (sonstatus) k += 24;
            }
            else if ((e.status & Entity.WALKING) != 0)
            {
                // The walk frame follows distance from start_x, with one step per 12 pixels,
                // folded into a back-and-forth cycle and shifted to frames 3 to 7. For example, 36
                // pixels gives (3 + 2) % 8 = 5, which folds to 3 and then shifts to frame 6.
                k = ((int)(Math.Abs(e.start_x - e.x) / 12.0f) + 2) % 8;
                if (k > 4) k = 8 - k;
                k += 3;
                if (sonstatus) k += 24;
            }
            else if ((e.status & 768) != 0)
            {
                // For status bits 768, Sarah uses 128-pixel-wide frames 8, 10, 12, 14 and 16,
                // advancing every 4 ticks and holding on 16. The grid math treats each wide frame
                // as two cells.
                k = Math.Min(e.status_counter / 4, 4) * 2 + 8;
                isWideFrame = true;
            }
            else if ((e.status & 786432) != 0)
            {
                // Status bits 786432 step through frames 34 to 39, one every 5 ticks, and hold on
                // 39.
                k = Math.Min(e.status_counter / 5, 5) + 34;
            }
            else if ((e.status & Entity.JUMPING) != 0)
            {
                // Jumping shows frame 19 when vy is above 0 and frame 18 otherwise. Carrying adds
                // 14, giving 33 or 32.
                k = e.vy > 0 ? 19 : 18;
                if (sonstatus) k += 14;
            }
            else if ((e.status & Entity.PICKING) != 0)
            {
                k = 23;
            }
            else if ((e.status & Entity.HURTING) != 0)
            {
                k = 20;
            }
            else if ((e.status & Entity.DYING) != 0)
            {
                // Dying shows frame 21 while vy is nonzero and frame 22 once it is zero.
                k = e.vy != 0 ? 21 : 22;
            }
            // The tilt passed as the rotation grows with horizontal speed above 2, at 1/12 per
            // unit, keeping the sign of vx. For example, vx = 5 gives 0.25, vx = -8 gives -0.5,
            // and any |vx| of 2 or less gives 0.
            cos_wind = Math.Sign(e.vx) * (Math.Max(0, Math.Abs(e.vx) - 2) / 12.0f);
            Vector2 center = isWideFrame ? DrawSarah_widecenter : DrawSarah_center;
            Cx.DrawSpriteCropped(e.bob_id,
                                 e.x, e.y + 1,
                                 isWideFrame ? 128 : 64, 63.0f,
                                 k % 8 * 64, k / 8 * 64 + 1,
                                 isWideFrame ? 128 : 64, 63,
                                 color,
                                 cos_wind,
                                 e.isLeftFacing ? 0 : 1,
                                 ref center);
        }

        /// <summary>
        /// Draws the level-up scene during game phase 2. It puts a 1280-pixel square bar centred on
        /// Sarah, redraws Sarah over it, and then shows sprite 28 rising above her.
        /// </summary>
        private void DrawExpLevelup()
        {
            int i;
            float x, y, y_expr, sx, sy, curr_y;
            uint alpha;
            Entity sarah = entity[0];
            if (game_phase != 2) return;
            x = sarah.x;
            y = sarah.y;
            sx = 1280;
            // The bar alpha rises by 20 per tick up to 200. After tick 170 it falls as (180 -
            // counter) × 20, so tick 175 gives 100.
            if (game_phase_counter > 170)
            {
                alpha = (uint)((180 - game_phase_counter) * 20);
            }
            else
            {
                alpha = (uint)Math.Min(game_phase_counter * 20, 200);
            }
            DrawBar(x - sx / 2, y - sx / 2, sx, sx, alpha);
            DrawSarah(ref entity[0]);
            y_expr = game_phase_counter * 0.05f;
            sx = 128;
            sy = 32;
            curr_y = y - 64 - y_expr;
            float blend = 1.0f - (float)Math.Min(game_phase_counter * 0.01f, 1.0f);
            // Sprite 28 is drawn as 32 one-pixel rows. Each row shifts sideways by up to 32 ×
            // blend pixels along a cosine with its own phase. blend falls from 1 to 0 over the
            // first 100 ticks, so the wave settles into the plain image while the sprite rises
            // 0.05 pixels per tick.
            for (i = 0; i < sy; i++)
            {
                Cx.DrawSpriteCropped(28,
                                     x - sx / 2 + blend * 32 * Cx.CosDeg(game_phase_counter * 10 + i * 153), curr_y + i,
                                     sx, 1,
                                     0, i,
                                     (int)sx, 1,
                                     uint.MaxValue,
                                     0.0f,
                                     0);
            }
        }

        /// <summary>
        /// Draws cell k from a 4-column grid of 64-pixel cells, with Sarah's centre as the origin.
        /// Only the top 64 - y_offset source rows are drawn, moved down by y_offset, so a larger
        /// y_offset shows less of the cell.
        /// </summary>
        private void DrawEnemyGeneric_DrawFrame(int bob_id, float x, float y, int k, int y_offset, uint color, float angle, bool isLeftFacing)
        {
            Cx.DrawSpriteCropped(bob_id,
                                 x, y + y_offset,
                                 64, 64 - y_offset,
                                 k % 4 * 64, k / 4 * 64 + 1,
                                 64, 64 - y_offset,
                                 color,
                                 angle,
                                 isLeftFacing ? 0 : 1,
                                 ref DrawSarah_center);
        }

        /// <summary>
        /// Sets a flame span and height from the body frame k, then draws flames every 15 pixels
        /// across that span, stepping toward the facing side. Frames 6 and 7 span 30 pixels: facing
        /// left gives offsets -14, 1 and 16, and facing right gives 14, -1 and -16. Other frames
        /// give one flame, and frames 15 and above place it at the entity's own position.
        /// </summary>
        private void DrawEnemyGeneric_DrawFireElementalFlames(ref Entity e, int k, uint color, float angle)
        {
            int x_min, x_max;
            int i;
            int y = 0;
            x_min = 0;
            x_max = x_min;
            y = 0;
            if (k < 6)
            {
                x_min = (e.isLeftFacing ? 1 : -1) * (-2);
                y = -35;
                if (k == 5) y -= 5;
                x_max = x_min;
            }
            else if (k < 8)
            {
                x_min = -14;
                x_max = x_min + 30;
                if (!e.isLeftFacing)
                {
                    x_min *= -1;
                    x_max = x_min - 30;
                }
                y = k == 6 ? -16 : -8;
            }
            else if (k < 15)
            {
                x_min = (e.isLeftFacing ? 1 : -1) * (k == 12 ? -3 : -4);
                y = -35;
            }
            // k is reused here as the flame frame, which cycles through cells 8 to 11 every 3
            // ticks of age_counter.
            k = e.age_counter / 3 % 4 + 8;
            if (e.isLeftFacing)
            {
                for (i = x_min; i <= x_max; i += 15)
                {
                    DrawEnemyGeneric_DrawFrame(e.bob_id, e.x + i, e.y + y, k, 1, color, angle, e.isLeftFacing);
                }
            }
            else
            {
                for (i = x_min; i >= x_max; i -= 15)
                {
                    DrawEnemyGeneric_DrawFrame(e.bob_id, e.x + i, e.y + y, k, 1, color, angle, e.isLeftFacing);
                }
            }
        }

        /// <summary>
        /// Draws a 32 × 4 frame centred on cx, then a fill whose width is (w - 2) × k for health
        /// fraction k. The fill color has red (1 - k) × 255 in the top byte and green k × 255 in
        /// the next byte. For example, k = 1 is green, k = 0.5 is 127/127, and k near 0 is red.
        /// </summary>
        private void DrawEnemyGeneric_DrawHpBar_DrawAtPos(float cx, float y, float k)
        {
            float w = 32.0f;
            DrawBar(cx - w / 2, y, w, 4.0f, 0xFF);
            uint color = (uint)(0xFF | ((uint)((1.0f - k) * 255) << 24) | ((uint)(k * 255) << 16));
            DrawBar(cx - w / 2 + 1, y + 1, (w - 2) * k, 2, color);
        }

        /// <summary>
        /// Places the bar above the entity by type bits, checked in order, so the first matching
        /// group sets the height. It then passes hp / max_hp as the fill fraction.
        /// </summary>
        private void DrawEnemyGeneric_DrawHpBar(ref Entity e)
        {
            float y = e.y;
            if ((e.type & 49152) != 0)
            {
                y -= 56;
            }
            else if ((e.type & 10240) != 0)
            {
                y -= 68;
            }
            else if ((e.type & 256) != 0)
            {
                y -= 8;
            }
            else if ((e.type & 64) != 0)
            {
                y -= 52;
            }
            else
            {
                y -= 46;
            }
            DrawEnemyGeneric_DrawHpBar_DrawAtPos(e.x,
                                                 y,
                                                 (float)e.hp / (float)e.max_hp);
        }

        /// <summary>
        /// The blink and the king's voice both come from status_counter. The voice replays every
        /// 45 ticks or every 90 ticks, and never in castle 0.
        /// </summary>
        private void DrawEnemyGeneric_DrawKingQuestionMarks(ref Entity e, uint color, float angle)
        {
            float y, cos_blink;
            float blink = 0;
            int k = -1;
            if (e.status == Entity.SPECIAL_1)
            {
                k = 8;
                blink = e.status_counter * 8;
                if (e.status_counter % 45 == 0 && actual_castle > 0) sound.PlaySoundFX(id_king_voice_sound, false);
            }
            if (e.status == Entity.SPECIAL_2)
            {
                k = 9;
                blink = e.status_counter * 4;
                if (e.status_counter % 90 == 0 && actual_castle > 0) sound.PlaySoundFX(id_king_voice_sound, false);
            }
            if (k < 0) return;
            // The bounce stops once blink passes 2880 degrees, because sin(0) is 0. That happens
            // after status_counter 360 for SPECIAL_1 and 720 for SPECIAL_2. Before then the mark
            // bobs between 4 and 8 pixels up.
            cos_blink = Math.Abs(Cx.SinDeg(blink > 360 * 8 ? 0 : blink));
            y = -4 - cos_blink * 4;
            DrawEnemyGeneric_DrawFrame(e.bob_id,
                                       e.x,
                                       e.y + y,
                                       k,
                                       1,
                                       color,
                                       angle,
                                       e.isLeftFacing);
        }

        /// <summary>
        /// Picks enemy frame k through a chain of rules in which later checks override earlier
        /// ones, then draws it. It adds fire-elemental flames and the king's marks, and shows an HP
        /// bar only while 0 &lt; hp &lt; max_hp.
        /// </summary>
        private void DrawEnemyGeneric(ref Entity e)
        {
            int k = 0;
            int d;
            float cos_wind;
            uint color = uint.MaxValue;
            Entity sarah = entity[0];
            if ((e.status & 96) != 0)
            {
                // With status bits 96, an entity moving vertically without wings shows frame 5.
                // Otherwise, type bits 81920 use a timed 0 to 4 cycle every 6 ticks, and Sarah's
                // ghost uses 0, 1, 2, 3, 4, 3, 2, 1. A ghost facing the other way from Sarah shows
                // frame 11.
                if (e.vy != 0 && !hasWings(ref e))
                {
                    k = 5;
                }
                else
                {
                    d = (int)Math.Abs(e.start_x - e.x);
                    if ((e.type & 81920) != 0)
                    {
                        k = e.status_counter / 6 % 5;
                        if (isGhostOfSarah(ref e))
                        {
                            k = e.status_counter / 6 % 8;
                            if (k > 4) k = 8 - k;
                        }
                        if (e.type == ENTITY_TYPE_GHOST && e.isLeftFacing != sarah.isLeftFacing)
                        {
                            k = 11;
                        }
                    }
                    else
                    {
                        // Other walkers step once per 6 pixels from start_x and fold the cycle
                        // into frames 0 to 4.
                        k = (d / 6 + 2) % 8;
                        if (k > 4) k = 8 - k;
                    }
                }
            }
            else if ((e.status & 768) != 0)
            {
                // The fire elemental holds frame 0 for 20 ticks and then steps from 12 to 14 every
                // 5 ticks. The demonette shows 12 rising and 13 falling, and others step from 12
                // to 14 every 20 ticks.
                if (e.type == ENTITY_TYPE_FIRE_ELEMENTAL)
                {
                    k = e.status_counter < 20 ? 0 : (int)Math.Min(14, (e.status_counter - 20) / 5 + 12);
                }
                else if (e.type == ENTITY_TYPE_DEMONETTE)
                {
                    k = e.vy < 0 ? 12 : 13;
                }
                else
                {
                    k = (int)Math.Min(14, e.status_counter / 20 + 12);
                }
            }
            if ((e.status & Entity.HURTING) != 0)
            {
                k = 3;
                // The hurt tint keeps red and alpha full and sets green and blue to a byte that
                // climbs 16 per tick and wraps every 16 ticks. For example, tick 4 gives
                // 0xFF4040FF.
                d = (byte)(e.status_counter * 16);
                color = (uint)(0xFF0000FF | ((uint)d << 16) | ((uint)d << 8));
            }
            if ((e.status & Entity.PARRYING) != 0)
            {
                k = 11;
            }

            cos_wind = Math.Sign(e.vx) * (Math.Max(0, Math.Abs(e.vx) - 2) / 12.0f);
            // Status bits 24576 show frame 6 while moving vertically and 7 at rest. A lifted
            // demonette alternates every 10 ticks between 8 and 9 when facing left, or 10 and 11
            // when facing right.
            if ((e.status & 24576) != 0)
            {
                k = e.vy != 0 ? 6 : 7;
                if (isDemonetteLifted(ref e))
                {
                    k = e.status_counter / 10 % 2 + 8 + (e.isLeftFacing ? 0 : 2);
                }
            }
            if (e.type == ENTITY_TYPE_ZOMBIE && e.status == Entity.DYING && e.status_counter > 270)
            {
                k = 11;
            }
            if (e.status == Entity.THROWN)
            {
                k = 7;
            }
            // A dying entity with a subtype shows frame 7 + subtype and fades after tick 150 at 8
            // alpha per tick, so tick 170 gives 80. One without a subtype fades after tick 300 at
            // 4 per tick, so tick 330 gives 120.
            if (e.status == Entity.DYING)
            {
                if (e.subtype != 0)
                {
                    k = 7 + e.subtype;
                    if (e.status_counter > 150) color = (uint)(0xFFFFFF00 | ((180 - e.status_counter) * 8));
                }
                else if (e.status_counter > 300)
                {
                    color = (uint)(0xFFFFFF00 | ((360 - e.status_counter) * 4));
                }
            }
            // The crop is 1 row by default. A teleporting zombie crops up to 64 rows and back over
            // 128 ticks, with a minimum of 1, so it sinks and reappears.
            d = 1;
            if (isZombieTeleporting(ref e))
            {
                k = 5;
                d = e.status_counter < 64 ? e.status_counter : 128 - e.status_counter;
                if (d < 1) d = 1;
            }
            // Lilith standing still with vx = 0 cycles frames 8, 9, 10, 9 every 10 ticks.
            if (e.type == ENTITY_TYPE_ACTOR && e.subtype == ACTOR_SUBTYPE_LILITH && e.vx == 0.0f)
            {
                k = e.status_counter / 10 % 4;
                if (k == 3) k = 1;
                k += 8;
            }
            DrawEnemyGeneric_DrawFrame(e.bob_id,
                                       e.x, e.y,
                                       k,
                                       d,
                                       color,
                                       cos_wind,
                                       e.isLeftFacing);

            if (e.type == ENTITY_TYPE_FIRE_ELEMENTAL) DrawEnemyGeneric_DrawFireElementalFlames(ref e, k, color, cos_wind);
            if (e.type == ENTITY_TYPE_ACTOR && e.subtype == ACTOR_SUBTYPE_KING) DrawEnemyGeneric_DrawKingQuestionMarks(ref e, color, cos_wind);
            if (e.hp > 0 && e.hp < e.max_hp)
            {
                DrawEnemyGeneric_DrawHpBar(ref e);
            }
        }

        /// <summary>
        /// Draws a 48 × 32 frame from a one-row strip. The dying frames 1 to 4 advance every 4
        /// ticks, and from tick 16 onward nothing is drawn. Castles 2 and 3 apply their own tints,
        /// and any other castle draws untinted.
        /// </summary>
        private void DrawEnemyStalactite(ref Entity e)
        {
            int k = 0;
            uint color;
            if ((e.status & Entity.DYING) != 0)
            {
                k = e.status_counter / 4 + 1;
                if (k > 4) return;
            }
            if (actual_castle == 2) color = 0xBADDFEFF;
            else if (actual_castle == 3) color = 0xEAD9C1FF;
            else if (actual_castle == 4) color = 0xffffffff;
            else color = 0xffffffff;
            Cx.DrawSpriteCropped(e.bob_id,
                                 e.x, e.y,
                                 48, 32,
                                 k * 48, 0,
                                 48, 32,
                                 color,
                                 0.0f,
                                 0,
                                 ref DrawEnemyStalactite_center);
        }

        private void DrawEnemySpikes(ref Entity e)
        {
            int k, x;
            uint color = uint.MaxValue;
            // Spike subtypes above 1 run a 240-tick cycle, with the window starting at tick 140
            // for subtype 2 and at tick 20 otherwise. Inside the 80-tick window the frame drops
            // from 10 to 0, holds at 0, then climbs back toward 10; outside it the frame is 11.
            // For example, subtype 2 at tick 145 gives x = 5 and frame 5.
            if (e.subtype > 1)
            {
                x = e.status_counter % 240 - (e.subtype == 2 ? 140 : 20);
                if (Cx.isWithinRange(x, 0, 80))
                {
                    k = x < 10 ? 10 - x : x < 70 ? 0 : x - 70;
                }
                else
                {
                    k = 11;
                }
            }
            else
            {
                k = 0;
            }
            Cx.DrawSpriteCropped(e.bob_id,
                                 e.x, e.y,
                                 16, 16,
                                 k * 16, 0,
                                 16, 16,
                                 color,
                                 0.0f,
                                 0,
                                 ref DrawEnemySpikes_center);
        }

        /// <summary>
        /// Subtypes up to 4 use frame 3 + subtype. Higher subtypes with status bits 49152 use frame
        /// 1, and the rest use frame 0. The sprite tilts with speed like the other entities.
        /// </summary>
        private void DrawThrowable(ref Entity e)
        {
            int k;
            float cos_wind;
            uint color = uint.MaxValue;
            k = 0;
            if (e.subtype <= 4)
            {
                k = 3 + e.subtype;
            }
            else if ((e.status & 49152) != 0)
            {
                k = 1;
            }
            cos_wind = Math.Sign(e.vx) * (Math.Max(0, Math.Abs(e.vx) - 2) / 12.0f);
            DrawEnemyGeneric_DrawFrame(e.bob_id, e.x, e.y, k, 1, color, cos_wind, e.isLeftFacing);
        }

        private void DrawEnemyBomb(ref Entity e)
        {
            Cx.DrawSpriteCropped(e.bob_id,
                                 e.x, e.y,
                                 32, 32,
                                 0, 0,
                                 32, 32,
                                 0xFFFFFFFF,
                                 0.0f,
                                 e.isLeftFacing ? 0 : 1,
                                 ref DrawEnemyBomb_center);
            // The overlay flash is drawn only in the DYING status after tick 180. It
            // first fades in its alpha, then from tick 240 whitens from red.
            if (e.status != Entity.DYING || e.status_counter < 180) return;
            uint color;
            if (e.status_counter < 240)
            {
                // For example, tick 185 gives alpha 150 and tick 200 is capped at 255. After tick
                // 240, tick 250 gives X = 100, so the color is 0xFF6464FF.
                color = (uint)(0xff000000 + Math.Min(255, (e.status_counter - 180) * 30));
            }
            else
            {
                uint X = (uint)(Math.Min(255, (e.status_counter - 240) * 10));
                color = 0xff0000ff | (X << 16) | (X << 8);
            }
            Cx.DrawSpriteCropped(e.bob_id,
                                 e.x, e.y,
                                 32, 32,
                                 32, 0,
                                 32, 32,
                                 color,
                                 0.0f,
                                 e.isLeftFacing ? 0 : 1,
                                 ref DrawEnemyBomb_center);
        }

        /// <summary>
        /// Draws the bobbing pick sign, sprite 34, 16 pixels square, above an entity. The height
        /// comes from the throwable subtype and castle plus the top of the collision box, and the
        /// bob is up to 8 pixels from |cos(status_counter × 0.05)|.
        /// </summary>
        private void DrawPickSign(ref Entity e)
        {
            int w = 16;
            float cos_blink;
            float y_offset;
            Entity sarah = entity[0];

            y_offset = 0.0f;
            if (e.type == ENTITY_TYPE_THROWABLE)
            {
                if ((e.subtype & 48) != 0)
                {
                    y_offset = actual_castle == 1 ? -16 : actual_castle == 4 ? -20 : -4;
                }
                else if (e.subtype == 64)
                {
                    y_offset = actual_castle == 1 ? -40 : actual_castle == 4 ? -26 : -16;
                }
                else if (e.subtype == 128)
                {
                    y_offset = actual_castle == 1 ? -10 : actual_castle == 4 ? -36 : -20;
                }
                else if (e.subtype == 256)
                {
                    y_offset = actual_castle == 1 ? -40 : actual_castle == 4 ? -50 : -36;
                }
            }
            y_offset += e.cbox_y1;
            // A throwable shows the sign only while Sarah is within 64 pixels, measured as |dx| +
            // |dy|. Any other entity shows it only during its first 120 status ticks.
            if (e.type == ENTITY_TYPE_THROWABLE)
            {
                if (Math.Abs(e.x - sarah.x) + Math.Abs(e.y - sarah.y) > 64) return;
            }
            else if (e.status_counter > 120) return;
            cos_blink = (float)Math.Cos(e.status_counter * 0.05f);
            y_offset += -8.0f * Math.Abs(cos_blink);

            Cx.DrawSprite(34, e.x - w / 2, e.y - w + y_offset, w, w, uint.MaxValue, 0);
        }

        /// <summary>
        /// While the boss's spit counter is between 8 and 74, this draws a 4 × 720 bar with 0xFF in
        /// the top byte below every arrow entity.
        /// </summary>
        private void DrawBoss_1_FallingArrows(int boss_id)
        {
            int i;
            float sqr_alpha;
            Entity e = entity[boss_id];
            int intro_counter = UpdateBoss_1_GetSpitAnimCounter(boss_id);

            if (!(intro_counter >= 8 && intro_counter < 75)) return;
            // The alpha scale rises from 0 to 1 over counter 8 to 18, holds, then falls from
            // counter 50 to 0 at 70, clamped to 0..1. For example, 13 and 60 both give 0.5. The
            // bar alpha is that value × 200.
            sqr_alpha = Cx.Clamp(intro_counter < 28 ? (intro_counter - 8) / 10.0f : (70 - intro_counter) / 20.0f, 0.0f, 1.0f);
            for (i = 0; i < MAX_ENTITIES; i++)
            {
                Entity curr = entity[i];
                if (curr.type != ENTITY_TYPE_ARROW) continue;
                DrawBar(curr.x - 2,
                        curr.y,
                        4,
                        720,
                        (uint)(0xFF000000 + (uint)(sqr_alpha * 200.0f)));
            }
        }
    }
};
