/*
 * Loads the game's textures, sounds, music, maps and Spine boss skeletons through Cx, sound and
 * Content, and runs the per-frame logic of several menu screens. LoadContent loads the assets the
 * menus need, shows the logo phase and opens the storage device selector. LoadGameData loads
 * everything for the castle in actual_castle, picking files by castle number and by
 * actual_newgame. Each menu has a SetItem method that fills menu_item and menu_n_item, and an
 * Update method that runs UpdateMenuBlend, reads input only at full blend, and switches phase once
 * an exit code is set and the blend has faded to 0.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;

namespace AmazingPrincessSarah {
  /// <summary>
  /// This is the main type for your game.
  /// </summary>
  public partial class MainPRG : Game {
    /// <summary>
    /// Loads an enemy's animation frames into consecutive texture slots starting at base_bob_id,
    /// with file numbers starting at 1. For example, prefix "image/enemy_bat" puts frame 0 in slot
    /// base_bob_id from "image/enemy_bat_1", frame 1 in base_bob_id + 1 from "image/enemy_bat_2",
    /// and so on. The caller must keep enough free slots after each base id for the whole frame
    /// count.
    /// </summary>
    void LoadGameData_LoadEnemy(int base_bob_id, string file_prefix) {
			int AnimFrame;
      // The suffix test is on the whole path, so only prefixes ending in "ghost" get
      // ENEMY_GHOST_N_ANIM_FRAMES. Every other enemy gets ENEMY_N_ANIM_FRAMES.
      int AnimFrame_max = (file_prefix.EndsWith("ghost")) ? ENEMY_GHOST_N_ANIM_FRAMES : ENEMY_N_ANIM_FRAMES;
      for (AnimFrame = 0; AnimFrame < AnimFrame_max; AnimFrame++) {
        Cx.LoadTexture(base_bob_id + AnimFrame, file_prefix + "_" + (AnimFrame + 1));
      }
    }

		/// <summary>
		/// Loads the per-castle assets and builds the map. actual_castle and actual_newgame must be
		/// set before the call, because file names and branches depend on them. The map is loaded
		/// and wired to Cx and this before the shadow, mask and render-target steps that follow.
		/// Most slots are fixed, but the throwables, slots 41 and 42, the level-completed image,
		/// the tile set, the music and the boss all change with the castle.
		/// </summary>
		void LoadGameData() {
			Cx.LoadTexture(id_health, "image/health");
			Cx.LoadTexture(id_chara_level, "image/chara_level");
			Cx.LoadTexture(id_num_large, "image/num_large");
			Cx.LoadTexture(id_num_medium, "image/num_medium");
			Cx.LoadTexture(id_num_small, "image/num_small");
			LoadGameData_LoadEnemy(id_enemy_skeleton, "image/enemy_skeleton");
			LoadGameData_LoadEnemy(id_enemy_phantom_armour, "image/enemy_phantom_armour");
			LoadGameData_LoadEnemy(id_enemy_fatty, "image/enemy_fatty");
			LoadGameData_LoadEnemy(id_enemy_fire_elemental, "image/enemy_fire_elemental");
			LoadGameData_LoadEnemy(id_enemy_flame, "image/enemy_flame");
			LoadGameData_LoadEnemy(id_enemy_bomberbeast, "image/enemy_bomberbeast");
			LoadGameData_LoadEnemy(id_enemy_bomb, "image/enemy_bomb");
			Cx.LoadTexture(id_arrow, "image/enemy_arrow");
			LoadGameData_LoadEnemy(id_enemy_archer, "image/enemy_archer");
			LoadGameData_LoadEnemy(id_enemy_zombie, "image/enemy_zombie");
			LoadGameData_LoadEnemy(id_enemy_bat, "image/enemy_bat");
			LoadGameData_LoadEnemy(id_enemy_demonette, "image/enemy_demonette");
			LoadGameData_LoadEnemy(id_enemy_ghost, "image/enemy_ghost");
			Cx.LoadTexture(id_enemy_stalactite, "image/enemy_stalactite");
			Cx.LoadTexture(id_enemy_spikes, "image/enemy_spikes");
			Cx.LoadTexture(id_save_statue, "image/save_statue");
			Cx.LoadTexture(id_level_up, "image/level_up");
			Cx.LoadTexture(id_trigger, "image/trigger");
			Cx.LoadTexture(id_particle_hit, "image/particle_hit");
			Cx.LoadTexture(id_particle_smoke, "image/particle_smoke");
			Cx.LoadTexture(id_particle_snow, "image/particle_snow");
			Cx.LoadTexture(id_particle_water, "image/particle_water");
			Cx.LoadTexture(id_particle_fire, "image/particle_fire");
			Cx.LoadTexture(id_particle_save_statue_spark, "image/particle_save_statue_sparkle");
			Cx.LoadTexture(id_enemy_lilith, "image/enemy_lilith");
			Cx.LoadTexture(id_king, "image/king");
			//
			if (actual_castle <= 1) {
				Cx.LoadTexture(id_throwable, "image/throwable_chair_left");
				Cx.LoadTexture(id_throwable + 1, "image/throwable_chair_right");
				Cx.LoadTexture(id_throwable + 2, "image/throwable_clock");
				Cx.LoadTexture(id_throwable + 3, "image/throwable_table");
				Cx.LoadTexture(id_throwable + 4, "image/throwable_wardrobe");
			}
      else if (actual_castle == 2) {
				Cx.LoadTexture(id_throwable, "image/throwable_crystal_small_1");
				Cx.LoadTexture(id_throwable + 1, "image/throwable_crystal_small_2");
				Cx.LoadTexture(id_throwable + 2, "image/throwable_crystal_medium");
				Cx.LoadTexture(id_throwable + 3, "image/throwable_crystal_large");
				Cx.LoadTexture(id_throwable + 4, "image/throwable_crystal_huge");
			}
      else if (actual_castle == 3) {
				Cx.LoadTexture(id_throwable, "image/throwable_stone_small_1");
				Cx.LoadTexture(id_throwable + 1, "image/throwable_stone_small_2");
				Cx.LoadTexture(id_throwable + 2, "image/throwable_stone_medium");
				Cx.LoadTexture(id_throwable + 3, "image/throwable_stone_large");
				Cx.LoadTexture(id_throwable + 4, "image/throwable_stone_huge");
			}
      else if (actual_castle == 4) {
				Cx.LoadTexture(id_throwable, "image/throwable_statue_small_1");
				Cx.LoadTexture(id_throwable + 1, "image/throwable_statue_small_2");
				Cx.LoadTexture(id_throwable + 2, "image/throwable_statue_medium");
				Cx.LoadTexture(id_throwable + 3, "image/throwable_statue_large");
				Cx.LoadTexture(id_throwable + 4, "image/throwable_statue_huge");
			}
      else {
				Cx.LoadTexture(id_throwable, "image/throwable_skull_small_1");
				Cx.LoadTexture(id_throwable + 1, "image/throwable_skull_small_2");
				Cx.LoadTexture(id_throwable + 2, "image/throwable_skull_medium");
				Cx.LoadTexture(id_throwable + 3, "image/throwable_skull_large");
				Cx.LoadTexture(id_throwable + 4, "image/throwable_skull_huge");
			}
			//
			Cx.LoadTexture(id_water, "image/water_1");
			Cx.LoadTexture(ID_BOB_WATER_2, "image/water_2");
			Cx.LoadTexture(id_lava, "image/lava");
			//
			if (actual_castle < 5) {
				Cx.LoadTexture(id_level_completed, "image/level_completed");
			}
      else {
				// Castles 5 and above show a game-completed image in the level-completed slot
				// instead. The "good" file is used only when actual_newgame is 7 (the last
				// new-game-plus item); any other value loads the "bad" file.
				Cx.LoadTexture(id_level_completed, "image/game_completed_" + ((actual_newgame == 7) ? "good" : "bad"));
			}
			Cx.LoadTexture(id_game_over, "image/game_over");
			//
			Cx.LoadTexture(id_screen_corners, "image/screen_corners");
			Cx.LoadTexture(id_pick_sign, "image/pick_sign");
			//
			Cx.LoadTexture(id_heart, "image/heart");
			Cx.LoadTexture(id_castle_map_cursor, "image/castle_map_cursor");
			//
			map = Content.Load<GameMap>("map/map_0" + actual_castle);
			// The map asset name is "map/map_0" followed by the castle number, so castle 3 loads
			// "map/map_03". Its tile size, its references back to Cx and this game, and its tile
			// slot are set here before any map method is called.
			map.tile_size = 16;
			map.Cx = Cx;
			map.main_prg = this;
			map.id_tile = id_map_tile;
			//
			Cx.CreateTexture(id_castle_small_rtt, 256, 256);
			map.RestoreShadowValues();
			InitMapMask();
			//
			Cx.LoadTexture(id_map_tile, "map/tile" + Math.Max(1, actual_castle));
			map.CreateRTTImages(id_castle_large_rtt_base);
			map.UpdateRTTImages(true);
			//
			if (actual_castle > 0) {
				// Castle n uses slot id_level_intro + n - 1, the same slot LoadContent fills.
				// The guard keeps castle 0 from indexing slot -1.
				Cx.LoadTexture(id_level_intro + actual_castle - 1, "image/level_intro_" + actual_castle);
			}
			//
			Cx.LoadTexture(id_object_background, "image/lantern");
			//
			if (actual_castle <= 1) {
				// Literal slot 41 gets one background image per castle, using the same castle
				// split as the throwables. Slot 42 below is loaded only for castles 0 to 2;
				// castles 3 and above load nothing into it here.
				Cx.LoadTexture(41, "image/door_inside");
			}
      else if (actual_castle == 2) {
				Cx.LoadTexture(41, "image/glowing_crystals");
			}
      else if (actual_castle == 3) {
				Cx.LoadTexture(41, "image/wall_grass");
			}
      else if (actual_castle == 4) {
				Cx.LoadTexture(41, "image/wall_lava");
			}
      else {
				Cx.LoadTexture(41, "image/wall_skull");
			}
			//
			if (actual_castle <= 1) {
				Cx.LoadTexture(42, "image/pictures");
			}
      else if (actual_castle == 2) {
				Cx.LoadTexture(42, "image/crab_walls");
			}
			//
			LoadMapBackground();
			//
			if (actual_castle > 0) {
				// In-game music is loaded only for castles above 0. Boss music is loaded for every
				// castle.
				sound.LoadMusic(id_ingame_music, "sound/music/ingame_" + actual_castle);
			}
			sound.LoadMusic(id_boss_music, "sound/music/boss");
			//
			if (actual_castle == 4 || actual_castle == 0) {
				// Castles 4 and 0 use a single boss texture and reset the two forced
				// DrawMapBackground_4 values. Every other castle builds a Spine boss with fresh
				// animation states. LoadBossModel also returns at once for castles 4 and 0, so the
				// two paths never overlap.
				Cx.LoadTexture(id_enemy_boss, "boss/enemy_boss_4");
				DrawMapBackground_4_ForcedAlpha = 1.0f;
				DrawMapBackground_4_ForcedYOffset = 0;
			}
      else {
				LoadBossModel(true);
			}
			//
			ingame_music_volume_max = 1.0f;
			//
			DebugPrintLevelExpForCurrentCastle();
		}
		
		/// <summary>
		/// Loads every menu and in-game sound effect and the start and intro music. The last
		/// argument to LoadSoundFX differs per effect, from 1 to 10. Each loop fills consecutive
		/// ids from a base id, with file numbers starting at 1: for example, k = 2 stores
		/// "sound/fx/sarah_wound_3" in id_sarah_wound_sound + 2. The ids after each base must stay
		/// free: 3 for wounds, throws, jumps, sword hits and demonette calls, 2 for heart-generated
		/// sounds and zombie teleports, and 5 for combos.
		/// </summary>
		void LoadSounds() {
			sound.LoadSoundFX(id_mitavan_sound, "sound/mitavan", 1);
			//
			sound.LoadMusic(id_start_music, "sound/music/start");
			sound.LoadMusic(id_intro_music, "sound/music/intro");
			//
			sound.LoadSoundFX(id_menu_move_sound, "sound/fx/menu_move", 3);
			sound.LoadSoundFX(id_menu_OK_sound, "sound/fx/menu_OK", 1);
			sound.LoadSoundFX(id_menu_LOCKED_sound, "sound/fx/menu_LOCKED", 3);
			sound.LoadSoundFX(id_menu_BACK_sound, "sound/fx/menu_BACK", 1);
			sound.LoadSoundFX(id_level_up_sound, "sound/fx/level_up", 1);
			sound.LoadSoundFX(id_enemy_bounce_A_sound, "sound/fx/enemy_bounce_A", 8);
			sound.LoadSoundFX(id_enemy_bounce_B_sound, "sound/fx/enemy_bounce_B", 8);
			sound.LoadSoundFX(id_sarah_die_sound, "sound/fx/sarah_die", 1);
			int k;
			for (k = 0; k < 3; k++) {
				sound.LoadSoundFX(id_sarah_wound_sound + k, "sound/fx/sarah_wound_" + (k + 1), 3);
			}
			for (k = 0; k < 3; k++) {
				sound.LoadSoundFX(id_sarah_throw_sound + k, "sound/fx/sarah_throw_" + (k + 1), 3);
			}
			for (k = 0; k < 3; k++) {
				sound.LoadSoundFX(id_sarah_jump_sound + k, "sound/fx/sarah_jump_" + (k + 1), 3);
			}
			sound.LoadSoundFX(id_sarah_step_sound, "sound/fx/sarah_step", 5);
			sound.LoadSoundFX(id_ambush_sound, "sound/fx/ambush", 1);
			for (k = 0; k < 2; k++) {
				sound.LoadSoundFX(id_heart_generated_sound + k, "sound/fx/heart_generated_" + (k + 1), 3);
			}
			for (k = 0; k < 3; k++) {
				sound.LoadSoundFX(id_sword_hitting_sound + k, "sound/fx/sword_hitting_" + (k + 1), 8);
			}
			sound.LoadSoundFX(id_level_result_stonk_sound, "sound/fx/level_result_stonk", 1);
			sound.LoadSoundFX(id_level_result_tick_sound, "sound/fx/level_result_tick", 10);
			sound.LoadSoundFX(id_game_saved_sound, "sound/fx/game_saved", 1);
			sound.LoadSoundFX(id_crystal_broken_sound, "sound/fx/crystal_broken", 2);
			sound.LoadSoundFX(id_zombie_impact_sound, "sound/fx/zombie_impact", 5);
			sound.LoadSoundFX(id_bomb_explosion_sound, "sound/fx/bomb_explosion", 10);
			sound.LoadSoundFX(id_enemy_impact_when_thrown_sound, "sound/fx/enemy_impact_when_thrown", 4);
			sound.LoadSoundFX(id_knight_parries_sound, "sound/fx/knight_parries", 2);
			sound.LoadSoundFX(id_heart_taken_sound, "sound/fx/heart_taken", 2);
			for (k = 0; k < 5; k++) {
				sound.LoadSoundFX(id_combo_sound + k, "sound/fx/combo_" + (k + 1), 2);
			}
			sound.LoadSoundFX(id_arrow_thrown_sound, "sound/fx/arrow_thrown", 8);
			sound.LoadSoundFX(id_trigger_activated_sound, "sound/fx/trigger_activated", 1);
			sound.LoadSoundFX(id_stalactite_breaks_sound, "sound/fx/stalactite_breaks", 2);
			sound.LoadSoundFX(id_enemy_charging_sound, "sound/fx/enemy_charging", 4);
			for (k = 0; k < 3; k++) {
				sound.LoadSoundFX(id_demonette_help_sound + k, "sound/fx/demonette_help_" + (k + 1), 1);
			}
			// The file boss_step_1 goes to the light-step id and boss_step_2 to the heavy-step id.
			sound.LoadSoundFX(id_boss_step_light_sound, "sound/fx/boss_step_1", 5);
			sound.LoadSoundFX(id_boss_step_heavy_sound, "sound/fx/boss_step_2", 3);
			sound.LoadSoundFX(id_tile_explosion_sound, "sound/fx/tile_explosion", 3);
			sound.LoadSoundFX(id_flames_sound, "sound/fx/flames", 3);
			sound.LoadSoundFX(id_boss_lava_attack_sound, "sound/fx/boss_lava_attack", 1);
			sound.LoadSoundFX(id_king_voice_sound, "sound/fx/king_voice", 1);
			for (k = 0; k < 2; k++) {
				sound.LoadSoundFX(id_zombie_teleport_sound + k, "sound/fx/zombie_teleport_" + (k + 1), 1);
			}
		}

		/// <summary>
		/// Builds the Spine boss for the current castle from "enemy_boss_N" atlas and JSON files
		/// read by path under Content\boss. When isCreatingAnimState is false, only the skeletons
		/// and the renderer are rebuilt, and bossAnimState and bossAnimState2 keep the objects they
		/// already held. Castle 3 gets a second skeleton from its own data. Castle 5 gets a second
		/// skeleton from the enemy_boss_6 files, plus the knight head texture. Other castles leave
		/// bossSkeleton2 as it was.
		/// </summary>
		void LoadBossModel(bool isCreatingAnimState) {
			if (actual_castle == 4 || actual_castle == 0) {
				return;
			}

			// A new SkeletonRenderer is made on every call, so reloading the boss replaces the
			// previous renderer.
			spineRenderer = new Spine.SkeletonRenderer(GraphicsDevice);

			// The atlas is read straight from a file path with backslash separators, not through
			// the ContentManager. Its page textures are created on GraphicsDevice by
			// XnaTextureLoader.
			var atlas = new Spine.Atlas("Content\\boss\\enemy_boss_" + actual_castle + ".atlas", new Spine.XnaTextureLoader(GraphicsDevice));

			var json = new Spine.SkeletonJson(atlas);
			bossSkeleton = new Spine.Skeleton(json.ReadSkeletonData("Content\\boss\\enemy_boss_" + actual_castle + ".json"));
			bossSkeleton.SetSlotsToBindPose();

			if (isCreatingAnimState) {
				bossAnimState = new Spine.AnimationState(new Spine.AnimationStateData(bossSkeleton.Data));
				// Each new animation state starts the "idle" animation on loop.
				bossAnimState.SetAnimation("idle", true);
			}

			if (actual_castle == 3) {
				// The skeleton data is parsed a second time, so the second castle-3 boss is a
				// separate Skeleton instance that can be posed apart from the first.
				bossSkeleton2 = new Spine.Skeleton(json.ReadSkeletonData("Content\\boss\\enemy_boss_" + actual_castle + ".json"));
				bossSkeleton2.SetSlotsToBindPose();

				if (isCreatingAnimState) {
					bossAnimState2 = new Spine.AnimationState(new Spine.AnimationStateData(bossSkeleton2.Data));
					bossAnimState2.SetAnimation("idle", true);
				}
			}

			if (actual_castle == 5) {
				Cx.LoadTexture(id_enemy_knight_boss_head, "image/enemy_knight_boss_head");

				// Castle 5 reads a second atlas and JSON pair, enemy_boss_6, for its second
				// skeleton instead of reusing its own files.
				Spine.Atlas atlas2 = new Spine.Atlas("Content\\boss\\enemy_boss_6" + ".atlas", new Spine.XnaTextureLoader(GraphicsDevice));
				Spine.SkeletonJson json2 = new Spine.SkeletonJson(atlas2);
				bossSkeleton2 = new Spine.Skeleton(json2.ReadSkeletonData("Content\\boss\\enemy_boss_6" + ".json"));
				bossSkeleton2.SetSlotsToBindPose();

				if (isCreatingAnimState) {
					bossAnimState2 = new Spine.AnimationState(new Spine.AnimationStateData(bossSkeleton2.Data));
					bossAnimState2.SetAnimation("idle", true);
				}
			}
		}

    /// <summary>
    /// LoadContent will be called once per game and is the place to load
    /// all of your content.
    /// </summary>
    protected override void LoadContent() {
      // Runs once at startup and loads only what the menus and intro screens need; per-castle data
      // waits for LoadGameData. The order at the end matters: sounds are loaded before the logo
      // phase is set, and the storage selector is opened last.
      Cx.LoadTexture(id_mitavan_logo, "image/mitavan");
      Cx.LoadTexture(id_sarah, "image/sarah_1");
      LoadTitle();
      for (int k = 0; k < 4; k++) {
        Cx.LoadTexture(id_menu_bk + k, "image/menu_bk_" + (k + 1));
      }
      Cx.LoadTexture(id_controls, "image/controls");
      Cx.LoadTexture(id_base_tile, "image/base_tile");
			//
			for (int k = 1; k <= 5; k++) {
				// All five castle intro images go into id_level_intro + 0 to + 4. LoadGameData
				// later reloads only the current castle's image into the same slot.
				Cx.LoadTexture(id_level_intro + k - 1, "image/level_intro_" + k);
			}
			//
			for (int k = 1; k <= 7; k++) {
				// Seven new-game-plus images fill id_newgameplus_image + 0 to + 6, one for each of
				// the seven items built by MenuNewGamePlus_SetItem.
				Cx.LoadTexture(id_newgameplus_image + k - 1, "image/newgameplus_" + k);
			}
			Cx.LoadTexture(id_newgameplus_locked, "image/newgameplus_locked");
      //
      Cx.LoadTexture(id_button, "image/button_A");
      Cx.LoadTexture(ID_BOB_BUTTON_B, "image/button_B");
      Cx.LoadTexture(ID_BOB_BUTTON_X, "image/button_X");
      Cx.LoadTexture(14, "image/button_Y");
      //
      Cx.LoadTexture(id_trial_overlay, "image/trial_promo_overlay");
      for (int k = 0; k < 4; k++) {
        Cx.LoadTexture(id_trial_promo + k, "image/trial_promo_" + (k + 1));
      }      
      Cx.LoadTexture(id_trophy_info_plate, "image/trophy_info_plate");
			Cx.LoadTexture(id_empty_dot, "image/empty_dot");
			//
			LoadSounds();			
			SetMenuPhase(MENU_SHOW_LOGO);

			// The device is cleared before the selector is opened. The selector runs
			// asynchronously and delivers its result to GetDeviceCallback, with storage_state_obj
			// passed as the state object.
			Cx.storage_device = null;
			Cx.storage_state_obj = "GetDevice for any player";
			StorageDevice.BeginShowSelector(GetDeviceCallback, Cx.storage_state_obj);
    }

    /// <summary>
    /// UnloadContent will be called once per game and is the place to unload
    /// all content.
    /// </summary>
    protected override void UnloadContent() {
			// Saved data is written one last time on unload. Any exception it throws is caught and
			// dropped, so unloading continues either way.
			try {
				RMS_UpdateSavedData();
			}
      catch (Exception) {
			}
    }

		/// <summary>
		/// Runs the pause menu for one frame. It returns false only when the item with language
		/// index 7 is confirmed; that path clears the pause and the info text but does not resume
		/// music. Otherwise it returns true. OK while help is shown only closes the help, though
		/// the OK sound still plays. BACK closes the help silently, or else plays the OK sound,
		/// unpauses and resumes the music.
		/// </summary>
		bool MenuPause_Update() {
			MenuMain_ProcessInput();
			//
			if (isActActivated(ACT_OK, true)) {
				sound.PlaySoundFX(id_menu_OK_sound);
				if (DrawPause_ShowHelp) {
					DrawPause_ShowHelp = false;
				}
        else {
					// The selected entry is matched by converting its displayed text back to a
					// language index, so the checks below do not depend on where the entry sits in
					// the list.
					int indexItem = language.Index(menu_item[menu_item_selected]);
					if (indexItem == 27) {
						Cx.DeActivatePause();
						sound.ResumeMusic();
					}
					if (indexItem == 7) {
                        Cx.DeActivatePause();

                        DrawInfoText_text = "";
                        return false;
					}
				}
			}
      if (isActActivated(ACT_BACK, true)) {
				if (DrawPause_ShowHelp) {
					DrawPause_ShowHelp = false;
				}
        else {
					sound.PlaySoundFX(id_menu_OK_sound);
					Cx.DeActivatePause();
					sound.ResumeMusic();
				}
			}
			//
			return true;
		}

		/// <summary>
		/// Toggles pause with the pause action and returns the pause state after this frame's
		/// change. The game also pauses when the window is not active, but that check runs only
		/// while unpaused, so losing focus while paused changes nothing. Entering pause refreshes
		/// the castle map, pauses the music and moves the cursor back to the first item.
		/// </summary>
		bool CheckPause() {
			if (Cx.Pause) {
				if (isActActivated(ACT_PAUSE, true)) {
					Cx.DeActivatePause();
					sound.ResumeMusic();
				}
			}
      else {
				if (isActActivated(ACT_PAUSE, true) || !IsActive) {
					UpdateCastleMap();
					Cx.ActivatePause();
					sound.PauseMusic();
					//
					menu_item_selected = 0;
				}
			}
			return Cx.Pause;
		}

    /// <summary>
    /// Leaves for the main menu when the game is not in demo mode or the player cannot purchase.
    /// The rest of the method still runs in that same frame. Exit is possible only at full blend,
    /// and only once menu_phase_counter is past LEVEL_COMPLETED_DELAY_FRAMES, so an early BACK
    /// press cannot close the game.
    /// </summary>
    void MenuTrialPromo_Update() {
	    if (!isDemoMode || !isPlayerAllowedToPurchaseContent()) {
		    MenuMain_SetItem();
		    SetMenuPhase(MENU_MAIN);
	    }
			UpdateMenuBlend();
			//
			if (menu_blend == MAX_MENU_BLEND) {
				if (isActActivated(ACT_BACK, true) && menu_phase_counter > LEVEL_COMPLETED_DELAY_FRAMES) {
					Exit();
				}
			}
		}

		/// <summary>
		/// When the condition holds in demo mode, the not-available hint is shown for 180 frames.
		/// Otherwise the info text is cleared, but only if it equals the upper-case form of that
		/// hint, so other messages stay on screen.
		/// </summary>
		void SetNotAvailableInTrialInfoText(bool condition) {
			if (condition && isDemoMode) {
				SetInfoText(language.Item(MENU_HINT_NOT_AVAILABLE_IN_DEMO), 180, false);
			}
      else {
				if (DrawInfoText_text.CompareTo(language.Item(MENU_HINT_NOT_AVAILABLE_IN_DEMO).ToUpper()) == 0) {
					DrawInfoText_text = "";	
				}
			}
		}

		/// <summary>
		/// Builds four option items from language entries 35, 36, 9 and 5, in that order.
		/// </summary>
		void MenuOptions_SetItem() {
			for (int k = 0; k < 2; k++) {
				menu_item[k] = language.Item(35 + k);  // da 35 a 36;;..
			}
			menu_item[2] = language.Item(9);  // ..e 9;;..
			menu_item[3] = language.Item(5);
			menu_n_item = 4;
		}

		/// <summary>
		/// Builds twelve trophy items from every second language entry starting at 66, so k = 11
		/// reads entry 88. No exit item is added; BACK leaves the screen.
		/// </summary>
		void MenuShowTrophies_SetItem() {
			for (int k = 0; k < 12; k++) {
				menu_item[k] = language.Item(66 + k * 2);  // no EXIT;;..
			}
			menu_n_item = 12;
		}

		/// <summary>
		/// Unlocks one item more than the saved best completed new game. For example, a saved value
		/// of 2 gives newgame_completed 3: items 0 to 2 show entries 100 to 102, and items 3 to 6
		/// show entry 23, which MenuNewGamePlus_Update treats as locked.
		/// </summary>
		void MenuNewGamePlus_SetItem() {
			menu_n_item = 7;
			int newgame_completed = GetSavedIntAtPos(SAVE_OFFSET_BEST_NEWGAME_COMPLETED) + 1;
		  for (int k = 0; k < menu_n_item; k++) {
			  menu_item[k] = language.Item((k < newgame_completed) ? (100 + k) : 23);
		  }
		}

    /// <summary>
    /// DrawTrophy_n and a 180-frame counter are set every frame from the cursor, so the trophy
    /// panel follows the selection. On the frame the fade-out ends, DrawTrophy_n is set to -1 after
    /// those assignments, which hides the panel before the main menu is rebuilt.
    /// </summary>
    void MenuShowTrophies_Update() {
			UpdateMenuBlend();
			if (menu_blend == MAX_MENU_BLEND) {
				MenuMain_ProcessInput();
        if (isActActivated(ACT_BACK, true)) {
					sound.PlaySoundFX(id_menu_BACK_sound);
					SetMenuExitCode(MENU_EXIT_OK);
				}
			}
      DrawTrophy_n = menu_item_selected;
      DrawTrophy_counter = 180;
			if (menu_exit_counter > 0 && menu_blend == 0.0f) {
				SetMenuPhase(MENU_MAIN);
        DrawTrophy_n = -1;
			  MenuMain_SetItem();
			}
		}
    
		/// <summary>
		/// Confirming a locked item (entry 23) only plays the locked sound and sets no exit code.
		/// Once a fade-out started by OK ends, actual_newgame becomes the item number, from 1 to 7.
		/// If a saved game can be continued, the delete-save confirmation is shown first; otherwise
		/// a new game starts at once.
		/// </summary>
		void MenuNewGamePlus_Update() {
			UpdateMenuBlend();
			if (menu_blend == MAX_MENU_BLEND) {
				MenuMain_ProcessInput();
        if (isActActivated(ACT_BACK, true)) {
					sound.PlaySoundFX(id_menu_BACK_sound);
					SetMenuExitCode(MENU_EXIT_BACK);
				}
				if (isActActivated(ACT_OK, true)) {
					if (language.Index(menu_item[menu_item_selected]) == 23) {
						sound.PlaySoundFX(id_menu_LOCKED_sound);
					}
          else {
						sound.PlaySoundFX(id_menu_OK_sound);
						SetMenuExitCode(MENU_EXIT_OK);
					}
				}
			}
      
      if (menu_exit_counter > 0 && menu_blend == 0.0f) {
        if (menu_exit_code == MENU_EXIT_BACK) {
		      SetMenuPhase(MENU_MAIN);
		      MenuMain_SetItem();
        }
        else {
					actual_newgame = menu_item_selected + 1;  // aggiornamento in base all'item selezionato: 1 normal game, 2 hard game, ecc;;..
					if (isContinueGameAllowed()) {
						SetMenuPhase(MENU_DELETE_SAVE_CONFIRM);
					}
          else {
						StartNewGame();
					}
				}
			}
		}

		/// <summary>
		/// A read-only screen. Only BACK leaves, and it returns to the main menu once the fade-out
		/// ends.
		/// </summary>
		void MenuShowGeneric_Update() {
			UpdateMenuBlend();
			if (menu_blend == MAX_MENU_BLEND) {
				MenuMain_ProcessInput();
        if (isActActivated(ACT_BACK, true)) {
					sound.PlaySoundFX(id_menu_BACK_sound);
					SetMenuExitCode(MENU_EXIT_OK);
				}
			}
      
      if (menu_exit_counter > 0 && menu_blend == 0.0f) {
		    SetMenuPhase(MENU_MAIN);
		    MenuMain_SetItem();
			}
		}
    
		/// <summary>
		/// Builds eleven items starting at MENU_CONTROLS_LEFT and resets the editing flags. The
		/// live maps are then copied into the temporary maps, so every edit made in this menu stays
		/// in the temp copies until APPLY copies them back.
		/// </summary>
		void MenuControls_SetItem() {
			menu_n_item = 11;
			for (int k = 0; k < menu_n_item; k++) {
				menu_item[k] = language.Item(MENU_CONTROLS_LEFT + k);
			}
			MenuControls_Update_isChangingBindingcounter = 0;  // 0: non sta a cambiare niente, se > 0 sta ancora mostrando l'hint su quale tasto premere;;..
			MenuControls_Update_isSelectingKeyboard = true;  // vero: sta toccando l'intervento sulla tastiera, per eventuali cambiamenti, non sui controller;;..
			MenuControls_Update_isChangingAllowed = false;  // setta a true solo se sta dichiarando quale azione sta a riassegnare: se gli arriva il tasto pre-prepremuto dalla scelta della voce del menu, non lo assimila;;..
			CopyControlsFromTo(ref control_map_joystick, ref control_map_keyboard, ref temp_control_map_joystick, ref temp_control_map_keyboard);
		}
    
		/// <summary>
		/// Moves the cursor with wrap-around. With 11 items, DOWN on item 10 goes to 0 and UP on
		/// item 0 goes to 10. LEFT or RIGHT switches between the keyboard and controller columns,
		/// with no sound.
		/// </summary>
		void MenuControls_ProcessInput() {
      if (isActActivated(ACT_DOWN, true)) {
				menu_item_selected = (menu_item_selected + 1) % menu_n_item;
        sound.PlaySoundFX(id_menu_move_sound);
			}
      else if (isActActivated(ACT_UP, true)) {
				menu_item_selected = ((menu_item_selected > 0) ? menu_item_selected : menu_n_item) - 1;
				sound.PlaySoundFX(id_menu_move_sound);
			}
      else if (isActActivated(ACT_LEFT, true) || isActActivated(ACT_RIGHT, true)) {
				MenuControls_Update_isSelectingKeyboard = !MenuControls_Update_isSelectingKeyboard;
			}
		}

		Keys GetFirstInputFromKeyboard() {
			Keys[] arrayKeys;
			arrayKeys = Keyboard.GetState().GetPressedKeys();
			// Returns the first key in the pressed-keys array, or key value 0 when no key is down.
			return (arrayKeys.Length > 0) ? arrayKeys[0] : (Keys) 0;
		}

		JoystickButtons GetFirstInputFromJoystick() {
			JoystickButtons jb;
			GamePadState state = nuclex_input.GetGamePad(UpdateActs_main_pad).GetState();
			// Tests each button value from DPadLeft up to Start, in increasing order, on the pad
			// chosen by UpdateActs_main_pad, and returns the first one pressed.
			for (jb = JoystickButtons.DPadLeft; jb <= JoystickButtons.Start; ++jb) {
				if (Cx.isJoystickButtonPressed(jb, ref state)) {
					return jb;
				}
			}
			return JoystickButtons.None;
		}

		void MenuControls_Update_AssignKeyToTempControlMap(int idx, Keys k) {
			// Any other action already bound to this key is cleared to 0 first, so a key is bound
			// to at most one action. For example, moving a key from action 3 to action 5 leaves
			// action 3 at 0, and AreControlsValid then rejects the map until action 3 gets a new
			// key. The scan covers entries 0 to 11.
			for (int n = 0; n < 12; n++) {
				if (temp_control_map_keyboard[n] == k) {
					temp_control_map_keyboard[n] = (Keys) 0;
				}
			}
			temp_control_map_keyboard[idx] = k;
		}

		void MenuControls_Update_AssignJoystickButtonToTempControlMap(int idx, JoystickButtons jb) {
			// Works the same way for the controller: any action already using the button is set to
			// None before the button is bound to idx.
			for (int n = 0; n < 12; n++) {
				if (temp_control_map_joystick[n] == jb) {
					temp_control_map_joystick[n] = JoystickButtons.None;
				}
			}
			temp_control_map_joystick[idx] = jb;
		}
    
		/// <summary>
		/// Valid only when every action from ACT_LEFT to ACT_PAUSE has both a non-zero key
		/// and a non-zero button. A slot cleared by a duplicate assignment makes this return false.
		/// </summary>
		bool MenuControls_Update_AreControlsValid() {
			for (int k = ACT_LEFT; k <= ACT_PAUSE; k++) {
				if ((int) temp_control_map_joystick[k] == 0 || (int) temp_control_map_keyboard[k] == 0) {
					return false;
				}
			}
			return true;
		}
    
		/// <summary>
		/// Runs one of three modes. When MenuControls_Update_isGameStartAllowed is set, only OK and
		/// BACK are read, and the exit starts a game or returns to the main menu. Otherwise a
		/// counter of 0 means the player is browsing the list. A counter above 0 means a binding is
		/// being captured; the counter drops by one each frame, so a capture with no input ends
		/// after 240 frames with no change.
		/// </summary>
		void MenuControls_Update() {
			UpdateMenuBlend();
			if (menu_blend == MAX_MENU_BLEND) {
				if (MenuControls_Update_isGameStartAllowed) {
          if (isActActivated(ACT_OK, true)) {
						sound.PlaySoundFX(id_menu_OK_sound);
						SetMenuExitCode(MENU_EXIT_OK);
					}
          if (isActActivated(ACT_BACK, true)) {
						sound.PlaySoundFX(id_menu_BACK_sound);
						SetMenuExitCode(MENU_EXIT_BACK);
					}
          
				}
        else if (MenuControls_Update_isChangingBindingcounter == 0) {
					// After a capture, isChangingAllowed is still true, so browsing waits until
					// every key and pad button is released. Without this wait, the key that was
					// just bound could also act as a menu command.
					if (MenuControls_Update_isChangingAllowed) {
						// aspetta che vengano lasciate premute tutte le cose non volute, avendo idea di qual era la selezione precedente;;..
						if ((int) GetFirstInputFromKeyboard() == 0 && (int) GetFirstInputFromJoystick() == 0) {
							MenuControls_Update_isChangingAllowed = false;
						}
					}
          else {
            MenuControls_ProcessInput();
            
            if (isActActivated(ACT_OK, true)) {
							// The last two items are RESET and APPLY. RESET copies the defaults
							// only into the temp maps. APPLY copies them to the live maps and
							// saves only when every action has both a key and a button; otherwise
							// a warning is shown and nothing is written.
							if (menu_item_selected == menu_n_item - 2) {
						    // RESET:;..
								CopyControlsFromTo(ref default_control_map_joystick, ref default_control_map_keyboard, ref temp_control_map_joystick, ref temp_control_map_keyboard);
							}
              else if (menu_item_selected == menu_n_item - 1) {
						    // APPLY:;..
								if (MenuControls_Update_AreControlsValid()) {
									CopyControlsFromTo(ref temp_control_map_joystick, ref temp_control_map_keyboard, ref control_map_joystick, ref control_map_keyboard);
									SaveControls(true);
                  SetInfoText(language.Item(MENU_HINT_DATA_SAVED), 120, false);
								}
                else {
                  SetInfoText(language.Item(MENU_HINT_SOME_CONTROLS_NOT_VALID), 120, false);
                }
							}
              else {
                // Any other item starts a 240-frame capture. isChangingAllowed starts false so
                // that the OK press used to pick the item is not taken as the new binding.
                MenuControls_Update_isChangingAllowed = false;
								MenuControls_Update_isChangingBindingcounter = 240;
							}
						}
            
            if (isActActivated(ACT_BACK, true)) {
							sound.PlaySoundFX(id_menu_BACK_sound);
							SetMenuExitCode(MENU_EXIT_BACK);
						}
					}
          
				}
        else {
					MenuControls_Update_isChangingBindingcounter--;
					// The capture reads the keyboard or the controller depending on the column
					// chosen with LEFT or RIGHT. Until isChangingAllowed is set, it only waits for
					// that device to have nothing pressed.
					if (MenuControls_Update_isSelectingKeyboard) { // KEYBOARD
						Keys k = GetFirstInputFromKeyboard();
						if (MenuControls_Update_isChangingAllowed) {
							if ((int) k != 0) {
								// Menu item k rebinds action k + 1, so item 0 sets action 1.
								// Setting the counter to 0 ends the capture, and isChangingAllowed
								// stays true so browsing waits for the input to be released.
								MenuControls_Update_AssignKeyToTempControlMap(menu_item_selected + 1, k);
								MenuControls_Update_isChangingBindingcounter = 0;
							}
						}
            else {
							if ((int) k == 0) {
								MenuControls_Update_isChangingAllowed = true;
							}
						}
					}
          else { // JOYSTICK
						JoystickButtons jb = GetFirstInputFromJoystick();
						if (MenuControls_Update_isChangingAllowed) {
							if (jb != 0) {
								MenuControls_Update_AssignJoystickButtonToTempControlMap(menu_item_selected + 1, jb);
								MenuControls_Update_isChangingBindingcounter = 0;
							}
						}
            else {
							if (jb == 0) {
								MenuControls_Update_isChangingAllowed = true;
							}
						}
					}
				}
			}
      
      if (menu_exit_counter > 0 && menu_blend == 0.0f) {
				// When this screen was not opened with game start allowed, it always returns to
				// the options menu, whatever the exit code.
				if (MenuControls_Update_isGameStartAllowed) {
		      if (menu_exit_code == MENU_EXIT_OK) {
			      StartNewGame();
		      }
		      if (menu_exit_code == MENU_EXIT_BACK) {
						SetMenuPhase(MENU_MAIN);
			      MenuMain_SetItem();
		      }
				}
        else {
					SetMenuPhase(MENU_OPTIONS);
	    	  MenuOptions_SetItem();
				}
			}
		}

		/// <summary>
		/// Builds four graphics items and copies the current fullscreen and filtering settings into
		/// the menu's own fields. It then rebuilds the resolution list in first-init mode, so the
		/// current viewport size is preselected.
		/// </summary>
		void MenuGraphics_SetItem() {
			for (int k = 0; k < 4; k++) {
				menu_item[k] = language.Item(MENU_GRAPHICS_FULLSCREEN + k);
			}
			menu_n_item = 4;
      //
			MenuGraphics_isFullscreen = Cx.graphics.IsFullScreen;
			MenuGraphics_isFiltered = Cx.isUsingBilinearFiltering;
			//
			FillAvailableResolutions(true);
		}
    
		/// <summary>
		/// Linear search of the first MenuGraphics_NumResAvailable entries; returns -1 when the
		/// size is not listed.
		/// </summary>
		int FillAvailableResolutions_FindIndexForRes(int w, int h) {
			for (int k = 0; k < MenuGraphics_NumResAvailable; k++) {
				if (w == MenuGraphics_ResAvailableWidth[k] && h == MenuGraphics_ResAvailableHeight[k]) {
					return k;
				}
			}
			return -1;
		}
    
		/// <summary>
		/// Skips sizes that are already listed, so the list has no duplicates. It needs free space
		/// in the arrays, which FillAvailableResolutions sizes to one entry per display mode, plus
		/// one more in windowed mode for the forced 640x360 entry.
		/// </summary>
		void FillAvailableResolutions_InsertResInArray(int w, int h) {
			int idx = FillAvailableResolutions_FindIndexForRes(w, h);
			if (idx >= 0) {
				return;
			}
			MenuGraphics_ResAvailableWidth[MenuGraphics_NumResAvailable] = w;
			MenuGraphics_ResAvailableHeight[MenuGraphics_NumResAvailable] = h;
			MenuGraphics_NumResAvailable++;
		}
    
		/// <summary>
		/// Rebuilds the list of sizes the graphics menu offers. In fullscreen, only modes with an
		/// aspect ratio up to 16:9 are listed. In windowed mode, every mode is turned into a 16:9
		/// size of the same width, plus a forced 640x360 entry. The list keeps the order of the
		/// display modes, and duplicates are dropped. It then selects the entry that matches the
		/// current size, or index 0 when there is none.
		/// </summary>
		void FillAvailableResolutions(bool isFirstInit) {
			int k;
			int ResMax;
			int width_selected;
			int height_selected;
			int res_selected_idx;
			DisplayModeCollection dmc = GraphicsAdapter.DefaultAdapter.SupportedDisplayModes;
			// Windowed mode needs one extra slot because the 640x360 entry is added on top of the
			// display modes.
			ResMax = dmc.Count() + (MenuGraphics_isFullscreen ? 0 : 1);
			MenuGraphics_ResAvailableWidth = new int[ResMax];
			MenuGraphics_ResAvailableHeight = new int[ResMax];
			for (k = 0; k < ResMax; k++) {
				MenuGraphics_ResAvailableWidth[k] = 0;  // inizializzazione array;;..
				MenuGraphics_ResAvailableHeight[k] = 0;
			}
			MenuGraphics_NumResAvailable = 0;  // ...scansione modalità di visualizzazione...
			bool firstGoodResAlreadyAdded = MenuGraphics_isFullscreen;  // essendo già interamente scritto il programma in maniera tale da accettare come minimo di spazio disponibile 640x360, forzo la prima risoluzione da mostrare a 640x360: altrimenti, se dovesse capitare un 720x480, si arrangerebbero in maniera tale da mangiarsi 4:3 gran parte della distorsione per riempire gli angoli, e assolutamente non va;;.. in fullscreen invece la scansione non tocca a me;;..
			foreach (DisplayMode dm in dmc) {
				float ar = dm.AspectRatio;  // aspect ratio:;..
				// The 640x360 entry is added just before the first mode wider than 640, keeping
				// the list in order of width as the modes are read. If no mode is wider than 640,
				// the entry is never added.
				if (!firstGoodResAlreadyAdded && dm.Width > 640) {
					//
					FillAvailableResolutions_InsertResInArray(640, 360);
					//
					firstGoodResAlreadyAdded = true;
				}
				if (MenuGraphics_isFullscreen) {
					// In fullscreen, only modes with an aspect ratio up to 16:9 are listed, at
					// their real size.
					if (ar <= 16.0f / 9) {
						FillAvailableResolutions_InsertResInArray(dm.Width, dm.Height);	
					}
				}
        else {
					// The int cast drops the fraction. For example, 1366 wide gives 1366 / 16 * 9
					// = 768.375, which becomes 768, and a 1280x1024 mode is listed as 1280x720.
					FillAvailableResolutions_InsertResInArray(dm.Width, (int) (dm.Width / 16.0f * 9));	// si arrotonda approssimandolo;;..
				}
			}
			// scelta di default risoluzione:;..
			MenuGraphics_ResSelected = 0;
			// The first build and windowed rebuilds match the current viewport size. Fullscreen
			// rebuilds match the adapter's current display mode instead.
			if (isFirstInit) {
				width_selected = Cx.device.Viewport.Width;
				height_selected = Cx.device.Viewport.Height;
			}
      else {
				if (MenuGraphics_isFullscreen) {
					DisplayMode dm_selected = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
					width_selected = dm_selected.Width;
					height_selected = dm_selected.Height;
        }
        else {
					width_selected = Cx.device.Viewport.Width;
					height_selected = Cx.device.Viewport.Height;
				}
			}
			// When the chosen size is not in the list, for example a window size that is not 16:9,
			// the selection stays at index 0.
			res_selected_idx = FillAvailableResolutions_FindIndexForRes(width_selected, height_selected);
			if (res_selected_idx >= 0) {
				MenuGraphics_ResSelected = res_selected_idx;
			}
		}
  }
}
