/*
 * Drives each frame of the game and its menus, and sets up a level when play starts. Update either
 * advances gameplay (game_phase above -1) or runs one menu screen picked by menu_phase. Every menu
 * screen follows the same cycle. UpdateMenuBlend fades the screen in from menu_phase_counter, and
 * input is read only at full blend. SetMenuExitCode starts the fade-out, and once menu_blend
 * reaches 0 the screen picks the next phase. BeginGame builds a level in a fixed order:
 * LoadGameData, then InitSarah, then InitEntities scanning the tile map, then
 * BeginGame_InitSavedData restoring progress from the save; the remaining methods draw text, the
 * pause overlay and info messages.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Input;
using Steamworks;
namespace AmazingPrincessSarah
{
    public partial class MainPRG : Game
    {
        /// <summary>
        /// Returns true only for Apply, which is what lets MenuGraphics_Update leave with MENU_EXIT_OK and
        /// open the confirmation screen.
        /// </summary>
        bool MenuGraphics_ProcessCommand()
        {
             // Item 0 cycles through the available resolutions and wraps at the end; with 4
             // entries, index 3 goes back to 0.
             if (menu_item_selected == 0) {
                MenuGraphics_ResSelected =
                    (MenuGraphics_ResSelected + 1) % MenuGraphics_NumResAvailable;
            }
            // Item 1 flips fullscreen and rebuilds the resolution list for the new mode before the
            // filter default below reads it.
            if (menu_item_selected == 1) {
                MenuGraphics_isFullscreen =
                    !MenuGraphics_isFullscreen;
                FillAvailableResolutions(false);
            }
            // A change of resolution or mode resets filtering from the width. A multiple of 640
            // such as 1280 turns filtering off, while 1366 turns it on. Item 2 can still flip the
            // result afterwards.
            if (menu_item_selected <= 1) {
                MenuGraphics_isFiltered =
                    !(MenuGraphics_ResAvailableWidth[MenuGraphics_ResSelected] % 640 == 0);
            }
            if (menu_item_selected == 2) { // Toggle filtering
                MenuGraphics_isFiltered = !MenuGraphics_isFiltered;
            }
            // Apply pushes the mode to Cx at once, before any confirmation.
            // MenuApplyConfirm_Update later saves it, or restores the saved mode on Back or
            // timeout.
            if (menu_item_selected == 3) // Apply
            {
               Cx.SetScreenResolution(MenuGraphics_ResAvailableWidth[MenuGraphics_ResSelected],
                                      MenuGraphics_ResAvailableHeight[MenuGraphics_ResSelected],
                                      MenuGraphics_isFullscreen);
                Cx.isUsingBilinearFiltering = MenuGraphics_isFiltered;
                return true;
            }
            return false;
        }

        
        
        
        /// <summary>
        /// Runs the screen that follows Apply. OK writes the chosen mode to the save. Back, or 600
        /// menu frames passing with no answer, reverts to the mode already in the save.
        /// </summary>
        void MenuApplyConfirm_Update()
        {
            UpdateMenuBlend();
            // Input is accepted only after the fade-in has finished, the same gate every menu
            // screen here uses.
            if (menu_blend == MAX_MENU_BLEND) {
                if (isActActivated(ACT_OK, true)) {
                    SaveScreenSettings(MenuGraphics_ResAvailableWidth[MenuGraphics_ResSelected],
                                       MenuGraphics_ResAvailableHeight[MenuGraphics_ResSelected],
                                       MenuGraphics_isFullscreen, MenuGraphics_isFiltered);
                    sound.PlaySoundFX(id_menu_OK_sound, false);
                    SetMenuExitCode(MENU_EXIT_OK);
                }
                // menu_phase_counter is advanced once per Update while in the menus, so this
                // timeout is counted in update calls since the phase began.
                if (isActActivated(ACT_BACK, true) || menu_phase_counter > 10 * 60) {
                    // Reloads the previous screen settings, undoing what
                    // MenuGraphics_ProcessCommand applied.
                    ApplyScreenSettingsFromSave();
                    sound.PlaySoundFX(id_menu_BACK_sound, false);
                    SetMenuExitCode(MENU_EXIT_BACK);
                }
            }
            // The next phase starts only after an exit was requested, which moves
            // menu_exit_counter off -1, and the fade-out has brought menu_blend down to 0.
            if (menu_exit_counter > 0 && menu_blend == 0) {
                if (menu_exit_code == MENU_EXIT_BACK) {
                    SetMenuPhase(MENU_GRAPHICS);
                    MenuGraphics_SetItem();
                } else {
                    SetMenuPhase(MENU_OPTIONS);
                    MenuOptions_SetItem();
                }
            }
        }
        
        
        /// <summary>
        /// Runs the graphics options screen. Items 0 to 2 change the pending settings in place.
        /// Only Apply leaves with OK, and that leads to the confirmation screen.
        /// </summary>
        void MenuGraphics_Update()
        {
            UpdateMenuBlend();
            if (menu_blend == MAX_MENU_BLEND) {
                // Shared navigation that moves menu_item_selected up or down with wrap-around.
                MenuMain_ProcessInput();
                // Because of short-circuiting, MenuGraphics_ProcessCommand runs only when OK is
                // pressed. It returns true only for Apply, so the other items never start an exit.
                if (isActActivated(ACT_OK, true) && MenuGraphics_ProcessCommand()) {
                    sound.PlaySoundFX(id_menu_OK_sound, false);
                    SetMenuExitCode(MENU_EXIT_OK);
                }
                if (isActActivated(ACT_BACK, true)) {
                    sound.PlaySoundFX(id_menu_BACK_sound, false);
                    SetMenuExitCode(MENU_EXIT_BACK);
                }
            }
            if (menu_exit_counter > 0 && menu_blend == 0) {
                // An OK exit can only come from Apply, so it always leads to the confirmation
                // screen.
                if (menu_exit_code == MENU_EXIT_OK) {
                    SetMenuPhase(MENU_APPLY_CONFIRM);
                } else {
                    SetMenuPhase(MENU_OPTIONS);
                    MenuOptions_SetItem();
                }
            }
        }
        /// <summary>
        /// Maps the selected entry back to its language string index, so branching follows the text
        /// shown rather than its position. Index 9 opens graphics and index 5 opens controls.
        /// </summary>
        void MenuOptions_ProcessCommand()
        {
            int code_string;
            string what = menu_item[menu_item_selected];
            code_string = language.Index(what);
            if (code_string == 9) {
                MenuGraphics_SetItem();
                SetMenuPhase(MENU_GRAPHICS);
            }
            if (code_string == 5)
            {
                // Reached from options, so the controls screen gets false here. The first-game
                // path in MenuMain_ProcessCommand sets it true instead.
                MenuControls_Update_isGameStartAllowed = false;
                MenuControls_SetItem();
                SetMenuPhase(MENU_CONTROLS);
            }
        }
        /// <summary>
        /// Runs the options screen. Entries 0 and 1 toggle music and sound effects in place without
        /// leaving. Any other entry exits with OK, and MenuOptions_ProcessCommand dispatches it
        /// after the fade-out.
        /// </summary>
        void MenuOptions_Update()
        {
            UpdateMenuBlend();
            if (menu_blend == MAX_MENU_BLEND) {
                MenuMain_ProcessInput();
                if (isActActivated(ACT_OK, true))
                {
                    if (menu_item_selected == 0)
                    {
                        // The new state is read back from sound.isPlayMusicAllowed, so music
                        // restarts or stops to match whatever SetMusicStatus stored.
                        SetMusicStatus(!sound.isPlayMusicAllowed);
                        if (sound.isPlayMusicAllowed) {
                            sound.PlayMusic(id_start_music, true);
                        } else {
                            sound.StopMusic();
                        }
                    }
                    else if (menu_item_selected == 1)
                    {
                        SetSfxStatus(!sound.isPlaySoundFXAllowed);
                    }
                    else
                    {
                        sound.PlaySoundFX(id_menu_OK_sound, false);
                        SetMenuExitCode(MENU_EXIT_OK);
                    }
                }
                if (isActActivated(ACT_BACK, true))
                {
                    sound.PlaySoundFX(id_menu_BACK_sound, false);
                    SetMenuExitCode(MENU_EXIT_BACK);
                    // Saved data is written at the moment Back is pressed, while the fade-out is
                    // still running.
                    RMS_UpdateSavedData();
                }
            }
            if (menu_exit_counter > 0 && menu_blend == 0) {
                if (menu_exit_code == MENU_EXIT_OK) {
                    MenuOptions_ProcessCommand();
                } else {
                    SetMenuPhase(MENU_MAIN);
                    MenuMain_SetItem();
                }
            }
        }
        /// <summary>
        /// Clears the instant-save status and the last completed castle, so a later Continue starts
        /// from castle 0 + 1. Then it begins play at castle 0.
        /// </summary>
        void StartNewGame()
        {
            actual_castle = 0;
            SetSavedIntAtPos(0, SAVE_OFFSET_INSTANT_SAVE_STATUS);
            SetSavedIntAtPos(0, SAVE_OFFSET_LAST_CASTLE_COMPLETED);
            BeginGame();
        }
        /// <summary>
        /// Asks before a new game overwrites the existing progress. Back returns to the main menu,
        /// and the pick action confirms and starts the new game.
        /// </summary>
        void MenuDeleteSaveConfirm_Update()
        {
            UpdateMenuBlend();
            if (menu_blend == MAX_MENU_BLEND)
            {
                MenuMain_ProcessInput();
                if (isActActivated(ACT_BACK, true))
                {
                    sound.PlaySoundFX(id_menu_BACK_sound, false);
                    SetMenuExitCode(MENU_EXIT_BACK);
                }
                // Overwriting the save needs the pick key that the tip shows, not OK.
                if (isActActivated(ACT_PICK, true))
                {
                    sound.PlaySoundFX(id_menu_OK_sound, false);
                    SetMenuExitCode(MENU_EXIT_OK);
                }
            }
            if (menu_exit_counter > 0 && menu_blend == 0)
            {
                if (menu_exit_code == MENU_EXIT_OK)
                {
                    // actual_newgame was already set to 1 by MenuMain_ProcessCommand before this
                    // screen opened.
                    StartNewGame();
                }
                else
                {
                    SetMenuPhase(MENU_MAIN);
                    MenuMain_SetItem();
                }
            }
        }
        /// <summary>
        /// Uses one render target as a probe for lost GPU content. When it is lost, the map
        /// render-target images and the boss model are rebuilt. The castle map is refreshed only
        /// while paused, the state in which DrawPause draws it.
        /// </summary>
        void CheckForSurfacesLost()
        {
            if (!Cx.texture[id_castle_large_rtt_base].GetRenderTarget().IsContentLost) {
                return;
            }
            map.UpdateRTTImages(true);
            LoadBossModel(false);
            if (Cx.Pause) {
                UpdateCastleMap();
            }
        }
        /// <summary>
        /// Runs one frame: input, Steam callbacks and music volume first, then either gameplay or
        /// the current menu screen.
        /// </summary>
        protected override void Update(GameTime gameTime)
        {
            app_counter++;
            steamwrapper.Update();
            // Cleared at the start of each frame. MenuMain_SetItem and MenuMain_ProcessCommand
            // read it for the purchase entry and the quit branch.
            isDemoMode = false;
            UpdateActs();
            sound.UpdateVolumeMusic();
            // A game_phase of -1 means the menus are active; 0 and above means a level is running.
            if (game_phase > -1) {
                CheckPause();
                CheckForSurfacesLost();
                bool exit_to_menu_request = false;
                if (!Cx.Pause) {
                    // A false return ends the current level. A running demo_quit_counter sends
                    // play back to the menu. A castle number above 5 does the same and resets it
                    // to 1. Otherwise progress is saved and BeginGame loads the level for the
                    // current actual_castle.
                    if (!UpdateGamePhasesWithFFWD()) {
                        if (demo_quit_counter >= 0) {
                            exit_to_menu_request = true;
                        } else {
                            if (actual_castle > 5) {
                                exit_to_menu_request = true;
                                actual_castle = 1;
                            } else {
                                try {
                                    RMS_UpdateSavedData();
                                } catch (Exception) {
                                    // Do nothing, allocating too much RAM may trigger an exception
                                }
                                BeginGame();
                            }
                        }
                    }
                } else {
                    // While paused, the pause menu returns false to ask for a return to the menu.
                    if (!MenuPause_Update()) {
                        exit_to_menu_request = true;
                    }
                }
                if (exit_to_menu_request) {
                    // actual_castle 0 is the case where BeginGame uses the intro music and jumps
                    // to game phase 1; it is raised to 1 before the menus resume.
                    if (actual_castle < 1) {
                        actual_castle = 1;
                    }
                    SetGamePhase(-1);
                    // Level end treats any counter of 0 or more as a demo exit, but only a value
                    // above 0 leads to the trial promo. A counter of exactly 0 goes to the main
                    // menu.
                    SetMenuPhase(demo_quit_counter > 0 ? MENU_TRIAL_PROMO : MENU_MAIN);
                    DrawMapBackground_x = 0;
                    try {
                        RMS_UpdateSavedData();
                    } catch (Exception) {
                        // Do nothing, allocating too much RAM may trigger an exception
                    }
                    sound.StopMusic();
                    sound.StopSoundFX(id_levelend_sound);
                    // Gameplay set the music target to ingame_music_volume_max, so the title music
                    // is put back to full volume here.
                    sound.SetVolumeMusic(1.0f);
                    sound.PlayMusic(id_start_music, true);
                    DrawCurtain_value = 0;
                    DrawCurtain_target = 0;
                    /** WARNING: LoadTitle should be located at this exact point, because it refreshes some png files
                     * like head and std_font
                     */
                    LoadTitle();
                }
            } else {
                // menu_phase_counter counts frames in the current screen for the fade-in.
                // menu_exit_counter stays at -1 until an exit is requested, then counts frames for
                // the fade-out.
                menu_phase_counter++;
                if (menu_exit_counter >= 0) {
                    menu_exit_counter++;
                }
                // A menu_phase with no branch here does nothing for this frame.
                if (menu_phase == MENU_SHOW_LOGO) {
                    UpdateLogoIntro();
                } else if (menu_phase == MENU_INTRO) {
                    UpdateIntro();
                } else if (menu_phase == MENU_MAIN) {
                    MenuMain_Update();
                } else if (menu_phase == MENU_TRIAL_PROMO) {
                    MenuTrialPromo_Update();
                } else if (menu_phase == MENU_SHOW_TROPHIES) {
                    MenuShowTrophies_Update();
                } else if (menu_phase == MENU_GRAPHICS) {
                    MenuGraphics_Update();
                } else if (menu_phase == MENU_APPLY_CONFIRM) {
                    MenuApplyConfirm_Update();
                } else if (menu_phase == MENU_SHOW_CREDITS) {
                    MenuShowGeneric_Update();
                } else if (menu_phase == MENU_CONTROLS) {
                    MenuControls_Update();
                } else if (menu_phase == MENU_OPTIONS) {
                    MenuOptions_Update();
                } else if (menu_phase == MENU_DELETE_SAVE_CONFIRM) {
                    MenuDeleteSaveConfirm_Update();
                } else if (menu_phase == MENU_NEWGAME_PLUS) {
                    MenuNewGamePlus_Update();
                }
            }
            base.Update(gameTime);
        }
        /// <summary>
        /// Completion callback for StorageDevice.BeginShowSelector. If loading the save throws, the
        /// device is dropped and item 13 is shown on the left for 120 frames. Screen settings are
        /// applied from the save either way, and then the logo intro starts.
        /// </summary>
        void GetDeviceCallback(IAsyncResult result)
        {
            Cx.storage_device = StorageDevice.EndShowSelector(result);
            try {
                RMS_LoadSavedData();
            } catch (Exception) {
                Cx.storage_device = null;
            }
            ApplyScreenSettingsFromSave();
            if (Cx.storage_device == null) {
                SetInfoText(language.Item(13), 120, true);
            }
            SetMenuPhase(MENU_SHOW_LOGO);
        }
        bool isPlayerAllowedToPurchaseContent()
        {
            // Always true, so each check that combines it reduces to its other conditions.
            return true;
        }
        bool isNewGamePlusAllowed()
        {
            // New Game Plus is offered once the saved best new-game value is above 0.
            return GetSavedIntAtPos(SAVE_OFFSET_BEST_NEWGAME_COMPLETED) > 0;
        }
        /// <summary>
        /// Rebuilds the main menu list. Continue (item 2) appears only with a save to continue. New
        /// game is item 4 when New Game Plus is allowed and item 3 otherwise. Items 8 and 6 always
        /// follow, then the optional purchase entry, then items 34 and 7. With Continue and no
        /// purchase entry that makes 6 entries.
        /// </summary>
        void MenuMain_SetItem()
        {
            int i = 0;
            if (isContinueGameAllowed()) {
                menu_item[i] = language.Item(2);
                ++i;
            }
            menu_item[i] = language.Item(isNewGamePlusAllowed() ? 4 : 3);
            ++i;
            menu_item[i] = language.Item(8);
            ++i;
            menu_item[i] = language.Item(6);
            ++i;
            if (isDemoMode && player_gamertag != null &&
                isPlayerAllowedToPurchaseContent()) {
                // The purchase entry uses language item id_mitavan_logo.
                menu_item[i] = language.Item(id_mitavan_logo);
                ++i;
            }
            menu_item[i] = language.Item(34);
            ++i;
            menu_item[i] = language.Item(7);
            ++i;
            // menu_n_item is the wrap count that MenuMain_ProcessInput uses.
            menu_n_item = i;
        }
        void UpdateLogoIntro()
        {
            // Default delay (not skippable)
            if (menu_phase_counter > SHOW_LOGO_DELAY_FRAMES) {
                // Once the delay passes, the intro starts already at full blend, so it skips any
                // fade-in.
                sound.PlayMusic(id_start_music, true);
                SetMenuPhase(MENU_INTRO);
                menu_blend = MAX_MENU_BLEND;
                return;
            }
            // k is the frame in the script. It is shifted by 220 and later by 300, so each later
            // timing counts from that point. Sarah appears at frame 220, stops at 308, picks at
            // 400, jumps at 430, turns left at 460, throws at 520, releases the logo at 526, walks
            // right at 557 and stops at 630.
            int k = menu_phase_counter;
            if (k == 1) {
                UpdateLogoIntro_logo = new Entity();
                // The logo starts at the centre of the 640 by 360 screen.
                UpdateLogoIntro_logo.x = 320;
                UpdateLogoIntro_logo.y = 180;
            }
            if (k == 30) {
                PlayVoiceOver(10);
            }
            k -= 220;
            // Sarah does not exist before frame 220, and this return keeps her from being used
            // before then.
            if (k < 0) {
                return;
            }
            if (k == 0) {
                UpdateLogoIntro_sarah = new Entity();
            }
            Entity logo, sarah = UpdateLogoIntro_sarah;
            logo = UpdateLogoIntro_logo;
            if (k == 0) {
                sarah.init(ENTITY_TYPE_SARAH, -30, 307, 4, 0, 30, 0, 0, - 1);
                sarah.set_status(Entity.WALKING);
            }
            sarah.x += sarah.vx;
            if (sarah.status == Entity.WALKING &&
                menu_phase_counter % (36 / Math.Abs(sarah.vx)) == 0) {
                sound.PlaySoundFX(id_sarah_step_sound, false);
            }
            if (k == 88) {
                sarah.set_status(Entity.IDLING);
                sarah.vx = 0;
            }
            if (k == 3 * 60) {
                sarah.set_status(Entity.PICKING);
            }
            if (k == 210) {
                sarah.son = 1;
                sarah.set_status(Entity.IDLING);
                sound.PlaySoundFX(id_sarah_jump_sound, false);
                sound.PlaySoundFX(21, false);
            }
            if (k == 4 * 60) {
                sarah.vx = -1;
                sarah.isLeftFacing = true;
                sarah.set_status(Entity.WALKING);
            }
            // From here k counts from frame 520.
            k -= 300;
            if (k == 0) {
                sarah.vx = 0;
                sarah.set_status(Entity.THROWING);
                sound.PlaySoundFX(18, false);
            }
            // Setting son to -1 detaches the logo, which then flies in an arc: it starts at vx -4
            // and vy -6, and vy grows by 0.45 each frame.
            if (k == 6) {
                sarah.son = -1;
                logo.vy = -6;
                logo.vx = -4;
                logo.start_x = logo.x;
            }
            if (k > 0) {
                logo.x += logo.vx;
                logo.y += logo.vy;
                logo.vy += 0.45f;
            }
            if (k == 37) {
                sarah.isLeftFacing = false;
                sarah.vx = 6;
                sarah.set_status(Entity.WALKING);
            }
            if (k == 110) {
                sarah.vx = 0;
            }
            // While attached, the logo rides 165 units above Sarah, since 30 * 11 / 2 is 165 in
            // integer arithmetic.
            if (sarah.son != -1) {
                logo.x = sarah.x;
                logo.y = sarah.y - 30 * 11 / 2;
            }
            sarah.status_counter++;
        }
        void UpdateIntro()
        {
            // Music fades in linearly over 300 frames; at frame 150 the volume is 0.5.
            sound.SetVolumeMusic(Math.Min(1.0f, menu_phase_counter / 300.0f));
            // Minimum delay (not skippable)
            if (menu_phase_counter < INTRO_DELAY_MIN_FRAMES) {
                return;
            }
            // Update advances the counter every frame, and without input it is pulled back here
            // each time it reaches INTRO_DELAY_MAX_FRAMES, so it holds there. Input sets it to
            // that value after this check, and from the next frame it counts on toward
            // INTRO_WRAP_UP_FRAMES.
            if (menu_phase_counter == INTRO_DELAY_MAX_FRAMES) {
                // Fix required for AntiSkip feature
                menu_phase_counter--;
            }
            if (isAnyInputEntered()) {
                menu_phase_counter = INTRO_DELAY_MAX_FRAMES;
            }
            if (menu_phase_counter == INTRO_WRAP_UP_FRAMES) {
                SetMenuPhase(MENU_MAIN);
                // Achievements are synced with Steam once, on the way into the main menu.
                SyncAchievementsWithSteam();
                MenuMain_SetItem();
            }
        }
        /// <summary>
        /// Computes the fade: it rises linearly with menu_phase_counter while no exit is requested,
        /// falls linearly with menu_exit_counter afterwards, and is clamped to the range 0 to
        /// MAX_MENU_BLEND.
        /// </summary>
        void UpdateMenuBlend()
        {
            if (menu_exit_counter == -1) { // Menu appearing
                menu_blend = Math.Min(MAX_MENU_BLEND,
                                    menu_phase_counter * min_per_frame_blend);
            } else { // Menu disappearing
                menu_blend = Math.Max(0f,
                                    MAX_MENU_BLEND - menu_exit_counter * min_per_frame_unblend);
            }
        }
        /// <summary>
        /// Moves the selection with wrap-around and returns true if it moved. With 5 entries, down
        /// from 4 goes to 0 and up from 0 goes to 4. Down and right take priority over up and left
        /// when both are pressed.
        /// </summary>
        bool MenuMain_ProcessInput()
        {
            if (isActActivated(ACT_DOWN, true) || isActActivated(ACT_RIGHT, true)) {
                menu_item_selected = (menu_item_selected + 1) % menu_n_item;
                sound.PlaySoundFX(id_menu_move_sound, false);
                return true;
            } else if (isActActivated(ACT_UP, true) || isActActivated(ACT_LEFT, true)) {
                menu_item_selected =
                    (menu_item_selected > 0 ? menu_item_selected : menu_n_item) - 1;
                sound.PlaySoundFX(id_menu_move_sound, false);
                return true;
            }
            return false;
        }
        

        /// <summary>
        /// Looks for a platform's end marker (tile + 1) one step further out per call, starting at
        /// dist. It checks left and right on the start row, then up and down on the start column. A
        /// direction is dropped when it leaves the map or meets another start tile. The result
        /// packs the row in the high 16 bits and the column in the low 16 bits. Searching right
        /// from column 10 on row 4 with a marker at column 13 returns 0x0004000D. When every
        /// direction has been dropped, the result is 0xFFFFFFFF.
        /// </summary>
        uint
        InitEntities_FindMovingPlatformEndTile(int tile, int start_x, int start_y,
                                               bool search_left, bool search_right,
                                               bool search_up, bool search_down, int dist)
        {
            int k, l, m;
            int w = map.Width(), h = map.Height();
            l = start_y;
            if (search_left) {
                k = start_x - dist;
                if (k < 0) {
                    search_left = false;
                } else {
                    m = map.GetTileAtPosition(k, l, AM_UPDATE_TYPE_TILES_BUILDTIME);
                    if (m == tile) {
                        search_left = false;
                    }
                    if (m == tile + 1) {
                        return (uint)l << 16 | (uint)k;
                    }
                }
            }
            if (search_right) {
                k = start_x + dist;
                if (k >= w) {
                    search_right = false;
                } else {
                    m = map.GetTileAtPosition(k, l, AM_UPDATE_TYPE_TILES_BUILDTIME);
                    if (m == tile) {
                        search_right = false;
                    }
                    if (m == tile + 1) {
                        return (uint)l << 16 | (uint)k;
                    }
                }
            }
            k = start_x;
            if (search_up) {
                l = start_y - dist;
                if (l < 0) {
                    search_up = false;
                } else {
                    m = map.GetTileAtPosition(k, l, AM_UPDATE_TYPE_TILES_BUILDTIME);
                    if (m == tile) {
                        search_up = false;
                    }
                    if (m == tile + 1) {
                        return (uint)l << 16 | (uint)k;
                    }
                }
            }
            if (search_down) {
                l = start_y + dist;
                if (l >= h) {
                    search_down = false;
                } else {
                    m = map.GetTileAtPosition(k, l, AM_UPDATE_TYPE_TILES_BUILDTIME);
                    if (m == tile) {
                        search_down = false;
                    }
                    if (m == tile + 1) {
                        return (uint)l << 16 | (uint)k;
                    }
                }
            }
            if (!search_left && !search_right && !search_up && !search_down) {
                return 0xFFFFFFFF;
            }
            // Each greater distance adds one level of recursion, so the depth can grow with the
            // map's width or height.
            return InitEntities_FindMovingPlatformEndTile(tile, start_x, start_y,
                                                          search_left, search_right,
                                                          search_up, search_down, dist + 1);
        }

        void InitSarah()
        {
            // Sarah is always entity 0. Her position is set later, from the start tile in
            // InitEntities or from the instant save.
            Entity sarah = entity[0];
            // BeginGame_InitSavedData later replaces these hit points with values derived from the
            // saved experience level.
            sarah.init(ENTITY_TYPE_SARAH, 0, 0, 0, 0, sarah_hp_max, 1, 0, - 1);
            // The collision box is 12 units wide and 32 tall, standing on the entity's y.
            sarah.set_cbox(-6, -32, 6, 0);
            sarah.set_status(Entity.IDLING);
        }

        /// <summary>
        /// Spawns SAVE_STATUE_MAX_NSPARKS spark particles scattered about two tiles either side of
        /// the statue and up to two tiles above it. Each spark records the statue as its father.
        /// </summary>
        void GenerateEntitySaveStatueSparksParticles(int id_statue)
        {
            int id_entity;
            int i;
            int ts = map.tile_size;
            float px, py;
            Entity statue = entity[id_statue];
            for (i = 0; i < SAVE_STATUE_MAX_NSPARKS; i++) {
                px = statue.x + Cx.Rand(ts*4) - ts*2;
                py = statue.y + Cx.Rand(ts*2) - ts*2;
                id_entity = GenerateEntityGeneric(ENTITY_TYPE_PARTICLE, 128, px, py,
                                                  0, 0,
                                                  id_particle_save_statue_spark,
                                                  0, 0);
                entity[id_entity].father = id_statue;
            }
        }
        /// <summary>
        /// Returns the largest extra among static entities of this type and subtype, or -1 when
        /// there is none.
        /// </summary>
        int GetHighestExtraForStaticEntity(int type, int subtype)
        {
            int i;
            int max = -1;
            for (i = 0; i < static_entity_len; i++) {
                Entity e = static_entity[i];
                if (e.type != type) {
                    continue;
                }
                if (e.subtype != subtype) {
                    continue;
                }
                if (e.extra > max) {
                    max = e.extra;
                }
            }
            return max;
        }
        /// <summary>
        /// Clears every dynamic entity except Sarah and the one in her son slot. It then scans the
        /// build-time tile map column by column and spawns an entity for each marker tile.
        /// static_entity_len is reset first, so static entities are rebuilt from scratch.
        /// </summary>
        void InitEntities()
        {
            int i, j, subtype, w, h, tile, id, p;
            uint end_tile;
            Entity p1 = entity[0], e;
            for (i = 1; i < MAX_ENTITIES; i++) {
                if (i == p1.son) {
                    continue;
                }
                entity[i].type = ENTITY_TYPE_NULL;
            }
            w = map.Width();
            h = map.Height();
            int ts = map.tile_size;
            static_entity_len = 0;
            for (i = 0; i < w; i++) {
                for (j = 0; j < h; j++) {
                    tile = map.GetTileAtPosition(i, j, AM_UPDATE_TYPE_TILES_BUILDTIME);
                    // Even tiles in this range are platform start markers, and the odd tile just
                    // above each one marks its end. Only GOINGRIGHT, which searches sideways, and
                    // VERTICAL_GOINGDOWN, which searches vertically, spawn a platform here.
                    if (tile >= MOVING_PLATFORM_HORIZONTAL_GOINGRIGHT &&
                        tile < MOVING_PLATFORM_HORIZONTAL_GOINGLEFT &&
                        tile % 2 == 0) {
                        end_tile = 0xFFFFFFFF;
                        if (tile == MOVING_PLATFORM_HORIZONTAL_GOINGRIGHT ||
                            tile == MOVING_PLATFORM_VERTICAL_GOINGDOWN) {
                            end_tile = InitEntities_FindMovingPlatformEndTile(tile,
                                                                       i, j,
                                                                       tile == MOVING_PLATFORM_HORIZONTAL_GOINGRIGHT,
                                                                       tile == MOVING_PLATFORM_HORIZONTAL_GOINGRIGHT,
                                                                       tile == MOVING_PLATFORM_VERTICAL_GOINGDOWN, tile == MOVING_PLATFORM_VERTICAL_GOINGDOWN, 1);
                            // When no end tile is found, end_tile stays 0xFFFFFFFF and both coordinates
                            // arrive as 0xFFFF.
                            GenerateMovingPlatformXY(i, j, end_tile&0xFFFF, (end_tile>>16)&0xFFFF);
                        }
                    }
                    if (tile == MOVING_PLATFORM_TRIGGERED_GENERIC) {
                        GenerateMovingPlatformDisappearingOrTriggered(false, i, j);
                    }
                    if (tile == MOVING_PLATFORM_DISAPPEARING_GENERIC) {
                        GenerateMovingPlatformDisappearingOrTriggered(true, i, j);
                    }
                    // The tile after MAP_EXIT_LEFT_X spawns a map exit 1.5 tiles tall.
                    if (tile == MAP_EXIT_LEFT_X + 1) {
                        GenerateEntityGeneric(ENTITY_TYPE_MAP_EXIT, MET_LEFT,
                                              i * ts, j * ts, 0, 0,
                                              - 1, (int)(ts * 1.5f), 0);
                    }
                        
                    // MAP_EXIT_LEFT_X marks where Sarah starts, standing on the bottom edge of
                    // that tile.
                    if (tile == MAP_EXIT_LEFT_X) {
                        p1.x = i * ts;
                        p1.y = (j + 1) * ts;
                    }
                    // Tiles from 80 up to MAP_EXIT_LEFT_X become triggers with subtypes counted
                    // from 1, so 80 gives 1 and 81 gives 2. Hidden triggers get a size of two
                    // tiles instead of one.
                    if (tile >= 80 &&
                        tile < MAP_EXIT_LEFT_X) {
                        subtype = tile - 80 + 1;
                        GenerateEntityGeneric(ENTITY_TYPE_TRIGGER, subtype,
                                              (i + 0.5f) * ts, j * ts, 0, 0,
                                              id_trigger, ts *
                                              (isHiddenTrigger(subtype) ? 2 : 1), 0);
                    }
                    // The statue is placed one tile above its marker, and its sparks are spawned
                    // straight away.
                    if (tile == MAP_SAVE_STATUE_X) {
                        id = GenerateEntityGeneric(ENTITY_TYPE_SAVE_STATUE, 0,
                                                   (i + 0.5f) * ts, (j - 1) *
                                                   ts, 0, 0, id_save_statue, ts * 2, 0);
                        GenerateEntitySaveStatueSparksParticles(id);
                    }
                    // Offset 0 spawns an ordinary entity, while the higher offsets below become
                    // static entities.
                    if (tile == MAP_OBJECT_BACKGROUNDBIG_BEGINNING_X) {
                        GenerateEntityGeneric(ENTITY_TYPE_OBJECT,
                                              tile - MAP_OBJECT_BACKGROUNDBIG_BEGINNING_X,
                                              (i + 0.5f) * ts, (j - 1) *
                                              ts, 0, 0,
                                              id_object_background+
                                              tile - MAP_OBJECT_BACKGROUNDBIG_BEGINNING_X,
                                              ts/2, 0);
                    }
                    if (tile >= MAP_OBJECT_BACKGROUNDBIG_BEGINNING_X + 1 &&
                        tile < MAP_OBJECT_FOREGROUNDBIG_BEGINNING_X) {
                        id = GenerateEntityStatic(ENTITY_TYPE_OBJECT,
                                                  tile - MAP_OBJECT_BACKGROUNDBIG_BEGINNING_X,
                                                  (i + 0.5f) * ts, (j - 1) *
                                                  ts, 0, 0, id_object_background+
                                                  tile -
                                                  MAP_OBJECT_BACKGROUNDBIG_BEGINNING_X, ts*2, 0);
                        // Only in castles 0 and 1, objects of this kind are numbered in map scan
                        // order (columns, then rows). The scan counts the new object, whose extra
                        // is 0, so the first gets 1: DrawObjectsInFrontOfTheMap reads extra as
                        // 1-based. They are also shifted half a tile right.
                        if (tile == MAP_OBJECT_BACKGROUNDBIG_BEGINNING_X + 2 && actual_castle <= 1) {
                            e = static_entity[id];
                            e.extra = GetHighestExtraForStaticEntity(e.type, e.subtype) + 1;
                            e.x += ts/2;
                        }
                    }
                    // Water subtype p is the offset from the first water tile. Subtypes below
                    // WATER_INCLUSIVE_LAST_SUBTYPE_NO_GRAVITY_GRID use the image id_water + 1; the
                    // others use id_water.
                    if (tile >= MAP_WATER_FIXED_BY_GRAVITY_GRID_BEGINNING_X &&
                        tile < 120) {
                        p = tile - MAP_WATER_FIXED_BY_GRAVITY_GRID_BEGINNING_X;
                        id = GenerateEntityStatic(ENTITY_TYPE_WATER, p,
                                                  (i + 0.5f) * ts, (j + 0.5f) * ts, 0, 0, id_water +
                                                  (p < WATER_INCLUSIVE_LAST_SUBTYPE_NO_GRAVITY_GRID ? 1 :
                                                   0), ts/2, 0);
                        // This reads the raw tile below. max_hp becomes 1 whenever that tile's
                        // value minus the first water tile reaches
                        // WATER_INCLUSIVE_LAST_SUBTYPE_NO_GRAVITY_GRID.
                        if (map.GetTileAtPosition(i, j + 1, AM_UPDATE_TYPE_TILES_BUILDTIME) -
                            MAP_WATER_FIXED_BY_GRAVITY_GRID_BEGINNING_X >= WATER_INCLUSIVE_LAST_SUBTYPE_NO_GRAVITY_GRID) {
                            static_entity[id].max_hp = 1;
                        }
                    }
                    if (tile >= MAP_SPIKES_BEGINNING_X &&
                        tile <= MAP_SPIKES_END_X) {
                        // Spikes sit on the bottom edge of their tile, with subtypes counted from
                        // 1.
                        GenerateSpikes((i + 0.5f) * ts, (j + 1) * ts,
                                       tile - MAP_SPIKES_BEGINNING_X + 1);
                    }
                    if (tile >= MAP_THROWABLE_OBJECTS_BEGINNING_X &&
                        tile <= MAP_THROWABLE_OBJECTS_END_X) {
                        // Throwable objects also sit on the bottom edge, but their subtypes are
                        // counted from 0.
                        GenerateThrowableObject((i + 0.5f) * ts, (j + 1) * ts,
                                                tile - MAP_THROWABLE_OBJECTS_BEGINNING_X);
                    }

                }
            }
        }

        /// <summary>
        /// Restores experience, level and hit points from the save. Maximum hit points are refilled
        /// to full. Position, timers, counters, the New Game Plus variant and discovered tiles are
        /// restored only when a valid instant save exists and the caller asks for it; otherwise the
        /// run counters start at 0.
        /// </summary>
        void BeginGame_InitSavedData(bool isUpdateSarahPositionNeeded)
        {
            Entity sarah = entity[0];
            exp_level = GetSavedIntAtPos(SAVE_OFFSET_EXP_LEVEL);
            exp_points = GetSavedIntAtPos(SAVE_OFFSET_EXP_POINTS);
            exp_points_to_next_level = GetExp2NextLevel(exp_level);
            isFirstSaveStatueAlreadyPassed = false;
            sarah.max_hp = GetSarahMaxHp(exp_level);
            sarah.hp = sarah.max_hp;
            if (isValidInstantSavegame() && isUpdateSarahPositionNeeded) {
                sarah.x = GetSavedIntAtPos(SAVE_OFFSET_INSTANT_SAVE_POS_X);
                sarah.y = GetSavedIntAtPos(SAVE_OFFSET_INSTANT_SAVE_POS_Y);
                elapsed_time_counter = GetSavedIntAtPos(SAVE_OFFSET_INSTANT_SAVE_ELAPSED_TIME);
                killed_enemies_counter =
                    GetSavedIntAtPos(SAVE_OFFSET_INSTANT_SAVE_KILLED_ENEMIES);
                partial_exp_gained =
                    GetSavedIntAtPos(SAVE_OFFSET_INSTANT_SAVE_PARTIAL_EXP_POINTS);
                actual_newgame =
                    GetSavedIntAtPos(SAVE_OFFSET_INSTANT_SAVE_NEWGAME_N);
                map.SetTileDrawnStatus(saved_data_bytes, SAVE_OFFSET_INSTANT_SAVE_MAP_TILES_DISCOVERED);
            } else {
                elapsed_time_counter = 0;
                killed_enemies_counter = 0;
                partial_exp_gained = 0;
            }
            // The sprite path carries the variant number, so actual_newgame 1 loads
            // "image/sarah_1".
            Cx.LoadTexture(id_sarah, "image/sarah_" + actual_newgame);
            if (actual_newgame == NEWGAMEPLUS_ANGRY) {
                GenerateGhost(sarah.x, sarah.y - map.tile_size * 5, 5);
            }
            if (actual_newgame == NEWGAMEPLUS_CURSED) {
                princess_curse_counter = MAX_PRINCESS_CURSE_COUNTER;
            }
            if (actual_newgame == NEWGAMEPLUS_BAT) {
                // The block is marked with extra2 = 1 only when a positive id comes back.
                int block_id = GenerateSeedingBlock(sarah.x, sarah.y - map.tile_size * 2, 256, 4);
                if (block_id > 0) {
                    entity[block_id].extra2 = 1;
                }
            }
        }
        
        /// <summary>
        /// The order matters. InitSarah runs before InitEntities, which reads Sarah's son and sets
        /// her start tile. Saved data is restored afterwards, so an instant-save position overrides
        /// the map start.
        /// </summary>
        void BeginGame()
        {
            LoadGameData();
            InitSarah();
            InitEntities();
            combo_counter = 0;
            combo_delay = 0;
            combo_counter_hiscore = 0;
            // -1 keeps level completion in Update from being treated as a demo exit.
            demo_quit_counter = -1;
            BeginGame_InitSavedData(true);
            Cx.LoadTexture(id_title, "image/title_" + actual_newgame);
            sound.StopMusic();
            sound.PlayMusic(actual_castle == 0 ? id_intro_music : id_ingame_music,
                            true);
            sound.SetVolumeMusicTarget(ingame_music_volume_max);
            SetGamePhase(0);
            ResetCamera();
            // Castle 0 jumps straight to phase 1 and runs one phase update at once. flash_request
            // is set again afterwards, so it is 1 on return whatever that call did with it.
            if (actual_castle == 0) {
                SetGamePhase(1);
                flash_request = 1;
                UpdateGamePhases();
                flash_request = 1;
            }
        }
        /// <summary>
        /// The experience needed for the next level is 2000 * 1.06^level, with the level capped at
        /// 100. Level 0 needs 2000 and level 1 needs 2120; level 10 needs about 3581.
        /// </summary>
        int GetExp2NextLevel(int old_level)
        {
            int i;
            float f;
            float base_exp = 2000;
            float exp_multiplier = 1.06f;
            if (old_level > 100) {
                old_level = 100;
            }
            f = 1;
            for (i = 0; i < old_level; i++) {
                f *= exp_multiplier;
            }
            int exp = (int)(base_exp * f);
            return exp;
        }
        /// <summary>
        /// Maximum hit points are 20 + 2 per level. The NATURIST variant halves the level first
        /// with integer division, so level 7 gives 26 instead of 34.
        /// </summary>
        int GetSarahMaxHp(int level)
        {
            if (actual_newgame == NEWGAMEPLUS_NATURIST) {
                level /= 2;
            }
            return 20 + 2 * level;
        }
        /// <summary>
        /// Acts on the chosen entry by its language index. Continue resumes at the castle after the
        /// last one completed, with the saved variant. New game sets variant 1 and then either asks
        /// before overwriting or opens the controls screen. Quit exits the game unless the purchase
        /// promo applies.
        /// </summary>
        void MenuMain_ProcessCommand()
        {
            int code_string;
            string what = menu_item[menu_item_selected];
            code_string = language.Index(what);
            if (code_string == 2) {
                actual_castle = GetSavedIntAtPos(SAVE_OFFSET_LAST_CASTLE_COMPLETED);
                actual_castle++;
                actual_newgame = GetSavedIntAtPos(SAVE_OFFSET_INSTANT_SAVE_NEWGAME_N);
                BeginGame();
            } else if (code_string == 3) {
                actual_newgame = 1;
                // Ask overwrite of save
                if (isContinueGameAllowed()) {
                    SetMenuPhase(MENU_DELETE_SAVE_CONFIRM);
                } else {
                    // First game of the player, controls can not be avoided
                    MenuControls_Update_isGameStartAllowed = true;
                    MenuControls_SetItem();
                    SetMenuPhase(MENU_CONTROLS);
                }
            } else if (code_string == 4) {
                SetMenuPhase(MENU_NEWGAME_PLUS);
                MenuNewGamePlus_SetItem();
            } else if (code_string == 6) {
                SetMenuPhase(MENU_SHOW_CREDITS);
            } else if (code_string == 34) {
                MenuOptions_SetItem();
                SetMenuPhase(MENU_OPTIONS);
            } else if (code_string == 8) {
                MenuShowTrophies_SetItem();
                SetMenuPhase(MENU_SHOW_TROPHIES);
            } else if (code_string == 7) {
                if (isDemoMode && isPlayerAllowedToPurchaseContent()) {
                    SetMenuPhase(MENU_TRIAL_PROMO);
                } else {
                    Exit();
                }
            }
        }
        void MenuMain_Update()
        {
            // The list is rebuilt every frame, so its entries follow the current save state.
            MenuMain_SetItem();
            UpdateMenuBlend();
            if (menu_blend == MAX_MENU_BLEND) {
                MenuMain_ProcessInput();
                if (isActActivated(ACT_OK, true)) {
                    sound.PlaySoundFX(id_menu_OK_sound, false);
                    SetMenuExitCode(MENU_EXIT_OK);
                }
            }
            if (menu_exit_counter > 0 && menu_blend == 0) {
                MenuMain_ProcessCommand();
            }
        }
        /// <summary>
        /// Draws four copies offset diagonally by the border width in the darkened colour, then the
        /// text itself on top. Fonts above 2 get a border of 2; smaller fonts get 1.
        /// </summary>
        void DrawTextWithBlackBorder(int nfont, string text, float x, float y, uint color_rgba, int angle = 0)
        {
            float border = nfont > 2 ? 2 : 1;
            Cx.ColorInit(ref DrawTextWithBlackBorder_color, color_rgba, 0, 0, 0, 1);
            Cx.Text(nfont, text, x + border, y - border, 0, DrawTextWithBlackBorder_color, angle);
            Cx.Text(nfont, text, x + border, y + border, 0, DrawTextWithBlackBorder_color, angle);
            Cx.Text(nfont, text, x - border, y - border, 0, DrawTextWithBlackBorder_color, angle);
            Cx.Text(nfont, text, x - border, y + border, 0, DrawTextWithBlackBorder_color, angle);
            Cx.ColorInit(ref DrawTextWithBlackBorder_color, color_rgba, 1, 1, 1, 1);
            Cx.Text(nfont, text, x, y, 0, DrawTextWithBlackBorder_color, angle);
        }
        void DrawMenuItem(int nfont, string text, float y, float kx, int flags, int angle)
        {
            // kx slides the item from off-screen at x -640 to x 64.
            float x = blend(-640, 64, kx);
            text = text.ToUpper();
            DrawTextWithBlackBorder(nfont, text, x, y,
                                    (flags & 8) != 0 ? 0xFFE400FF : 0xA0A0A0FF, angle);
        }
        void DrawInfoText(string text, float y, int k, bool isLeftSide)
        {
            float x, text_width, margin;
            // k is progress from 0 to 1000. The panel alpha stays at 200 up to k 800, then falls
            // linearly to 0 at k 1000.
            uint alpha = (uint)(k > 800 ? 1000 - k : 200);
            text_width = Cx.TextWidth(2, text, 0);
            // Text alpha is (alpha - 100) * 2.5 floored at 0. It is 250 at full panel alpha and
            // reaches 0 once the panel alpha drops to 100, at k 900.
            uint color = 0xFFFFFF00 | (byte)Math.Max(0d, (int)(alpha - 100) * 2.5);
            margin = 24;
            if (isLeftSide) {
                // The slide factor stops growing at k 100. On the left side the text is
                // right-aligned 24 units inside the panel edge.
                x = blend(-640, -640 + margin + text_width + 64, Math.Min(100, k));
                Cx.DrawFlatSquareWithBorder(x, y, 640, 45, 3, alpha, alpha / 2);
                DrawTextWithBlackBorder(2, text, x + 640 - text_width - margin, y - 5, color, 0);
            } else {
                x = blend(640, 640 - margin - text_width - 64, Math.Min(100, k));
                Cx.DrawFlatSquareWithBorder(x, y, 640, 45, 3, alpha, alpha / 2);
                DrawTextWithBlackBorder(2, text, x + margin, y - 5, color, 0);
            }
        }
        void DrawInfoText()
        {
            int k;
            int y = 180;
            // Scales the overlay counter to 0 to 1000; with a 120-frame delay, frame 60 gives 500.
            k = UpdateOverlayText_counter * 1000 / UpdateOverlayText_delay_frames;
            DrawInfoText(DrawInfoText_text, y, k, UpdateOverlayText_isLeftSide);
        }
        void DrawPause()
        {
            // The dimming grows with the milliseconds since the pause began, halved and capped at
            // 200, so it is reached after 400 ms.
            uint alpha = (uint)Math.Min(200L, (Environment.TickCount -
                                               (Cx.PauseStartTime + Cx.CurrentTimeOffset)) / 2L);
            Cx.DrawFlatSquare(0, 0, 640, 360, alpha);
            if (DrawPause_ShowHelp) {
                return;
            }
            // The text stays invisible until the dimming passes 100, then reaches 200 at full
            // dimming.
            byte text_alpha = (byte)Math.Max(0, ((int)alpha - 100) * 2);
            int i = 0;
            // The pause menu writes its two entries into the shared menu_item list and resets
            // menu_n_item to match.
            menu_item[i] = language.Item(27);
            ++i;
            menu_item[i] = language.Item(7);
            ++i;
            menu_n_item = i;
            int y = 90;
            DrawTextWithBlackBorder(2, language.Item(14), 48, y,
                                    0xFFFFFF00 | text_alpha, 0);
            y += 60;
            for (i = 0; i < menu_n_item; i++) {
                DrawTextWithBlackBorder(2, menu_item[i], 48, y,
                                        (menu_item_selected == i ? 0xFC6E0600 : 0xC0C0C000) | text_alpha, 0);
                y += 40;
            }
            if (actual_castle > 0) {
                float w, h;
                float map_width = map.Width();
                DrawCastleMap(320 - map_width / 2, 84, 256, 256);
                if (isNewGamePlusAllowed()) {
                    w = 170;
                    h = 42;
                    Cx.DrawSprite(id_title, 576 - w, 324 - h, w, h, 0xFFFFFFFF, 0);
                }
                w = 192;
                h = 48;
                // Castle n selects the level-intro image id_level_intro + n - 1.
                Cx.DrawSprite(id_level_intro + (actual_castle - 1), 320 - w / 2, 36, w, h, 0xFFFFFFFF, 0);
            }
        }
        /// <summary>
        /// Fills the letterbox margins outside the 640 by 360 area in opaque black. Each bar is
        /// enlarged by a fifth, so a 50-unit margin gets a 60-unit bar.
        /// </summary>
        void DrawFullscreenMask()
        {
            uint alpha = 255;
            int top = Cx.top_black_mask;
            int left = Cx.left_black_mask;
            if (top != 0) {
                top += top / 5;
                Cx.DrawFlatSquare(0, -top, 640, top, alpha);
                Cx.DrawFlatSquare(0, 360, 640, top, alpha);
            }
            if (left != 0) {
                left += left / 5;
                Cx.DrawFlatSquare(-left, 0, left, 360, alpha);
                Cx.DrawFlatSquare(640, 0, left, 360, alpha);
            }
        }
        /// <summary>
        /// Every 60 calls it sets fps to 60000 divided by the milliseconds elapsed; 1000 ms gives
        /// 60. An elapsed time of 0 gives 0.
        /// </summary>
        void CalculateFPS()
        {
            int elapsed = (int)(Cx.CurrentTime() - fps_last_frame_time);
            int n_frames = 60;
            n_frame_processed++;
            if (n_frame_processed == n_frames) {
                n_frame_processed = 0;
                if (elapsed != 0) {
                    fps = 1000 * n_frames / elapsed;
                } else {
                    fps = 0;
                }
                fps_last_frame_time = Cx.CurrentTime();
            }
        }
        /// <summary>
        /// Advances the message timer up to its delay, then clears the message so nothing is drawn.
        /// </summary>
        void UpdateOverlayText()
        {
            if (UpdateOverlayText_counter < UpdateOverlayText_delay_frames) {
                UpdateOverlayText_counter++;
            } else {
                DrawInfoText_text = "";
            }
        }
        /// <summary>
        /// Sets a new message in upper case and restarts its timer; DrawInfoText fades it in and
        /// out over delay_frames.
        /// </summary>
        void SetInfoText(string msg, int delay_frames, bool isLeftSide)
        {
            DrawInfoText_text = msg.ToUpper();
            UpdateOverlayText_counter = 0;
            UpdateOverlayText_delay_frames = delay_frames;
            UpdateOverlayText_isLeftSide = isLeftSide;
        }
        /// <summary>
        /// The body is empty, so calling it has no effect.
        /// </summary>
        public void TraceJoyCoord()
        {
        }
       
    }
}
