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
    /// Frame n of an enemy goes to texture id base_bob_id + n and is read from file_prefix_(n + 1),
    /// so files are numbered from 1. The enemy uses ids from base_bob_id through base_bob_id +
    /// frame count - 1.
    /// </summary>
    void LoadGameData_LoadEnemy(int base_bob_id, string file_prefix) {
			int AnimFrame;
      // Any prefix ending in "ghost" gets the ghost frame count.
      int AnimFrame_max = (file_prefix.EndsWith("ghost")) ? ENEMY_GHOST_N_ANIM_FRAMES : ENEMY_N_ANIM_FRAMES;
      for (AnimFrame = 0; AnimFrame < AnimFrame_max; AnimFrame++) {
        Cx.LoadTexture(base_bob_id + AnimFrame, file_prefix + "_" + (AnimFrame + 1));
      }
    }

		/// <summary>
		/// Assets depend on actual_castle. Castles 0 and 1 share the first throwable and wall sets.
		/// Castle 0 reuses tile1, gets no level intro or ingame music here, and uses the flat
		/// boss_4 texture like castle 4. Any value above 4 falls into the last branches.
		/// </summary>
		void LoadGameData() {
			Cx.LoadTexture(ID_BOB_NUMBER_SMALLEST_NORMAL, "image/health");
			Cx.LoadTexture(ID_BOB_NUMBER_LVL, "image/chara_level");
			Cx.LoadTexture(ID_BOB_NUMBER_LARGE, "image/num_large");
			Cx.LoadTexture(ID_BOB_NUMBER_NORMAL, "image/num_medium");
			Cx.LoadTexture(ID_BOB_NUMBER_SMALLEST, "image/num_small");
			LoadGameData_LoadEnemy(ID_BOB_ENEMY_SKELETON, "image/enemy_skeleton");
			LoadGameData_LoadEnemy(ID_BOB_ENEMY_PHANTOM_ARMOUR, "image/enemy_phantom_armour");
			LoadGameData_LoadEnemy(ID_BOB_ENEMY_FATTY, "image/enemy_fatty");
			LoadGameData_LoadEnemy(ID_BOB_ENEMY_FIRE_ELEMENTAL, "image/enemy_fire_elemental");
			LoadGameData_LoadEnemy(ID_BOB_ENEMY_FLAME, "image/enemy_flame");
			LoadGameData_LoadEnemy(ID_BOB_ENEMY_BOMBERBEAST, "image/enemy_bomberbeast");
			LoadGameData_LoadEnemy(ID_BOB_BOMB, "image/enemy_bomb");
			Cx.LoadTexture(ID_BOB_ARROW, "image/enemy_arrow");
			LoadGameData_LoadEnemy(ID_BOB_ENEMY_ARCHER, "image/enemy_archer");
			LoadGameData_LoadEnemy(ID_BOB_ENEMY_ZOMBIE, "image/enemy_zombie");
			LoadGameData_LoadEnemy(ID_BOB_ENEMY_BAT, "image/enemy_bat");
			LoadGameData_LoadEnemy(ID_BOB_ENEMY_DEMONETTE, "image/enemy_demonette");
			LoadGameData_LoadEnemy(ID_BOB_ENEMY_GHOST, "image/enemy_ghost");
			Cx.LoadTexture(ID_BOB_ENEMY_STALACTITE, "image/enemy_stalactite");
			Cx.LoadTexture(ID_BOB_ENEMY_SPIKES, "image/enemy_spikes");
			Cx.LoadTexture(ID_BOB_SAVE_STATUE, "image/save_statue");
			Cx.LoadTexture(ID_BOB_LEVEL_UP, "image/level_up");
			Cx.LoadTexture(ID_BOB_TRIGGER, "image/trigger");
			Cx.LoadTexture(ID_BOB_PARTICLE_HIT, "image/particle_hit");
			Cx.LoadTexture(ID_BOB_PARTICLE_SMOKE, "image/particle_smoke");
			Cx.LoadTexture(ID_BOB_PARTICLE_SNOW, "image/particle_snow");
			Cx.LoadTexture(ID_BOB_PARTICLE_WATER, "image/particle_water");
			Cx.LoadTexture(ID_BOB_PARTICLE_FIRE, "image/particle_fire");
			Cx.LoadTexture(ID_BOB_PARTICLE_SAVE_STATUE_SPARK, "image/particle_save_statue_sparkle");
			Cx.LoadTexture(ID_BOB_ENEMY_LILITH, "image/enemy_lilith");
			Cx.LoadTexture(ID_BOB_KING, "image/king");
			//
			if (actual_castle <= 1) {
				Cx.LoadTexture(ID_BOB_THROWABLE, "image/throwable_chair_left");
				Cx.LoadTexture(ID_BOB_THROWABLE + 1, "image/throwable_chair_right");
				Cx.LoadTexture(ID_BOB_THROWABLE + 2, "image/throwable_clock");
				Cx.LoadTexture(ID_BOB_THROWABLE + 3, "image/throwable_table");
				Cx.LoadTexture(ID_BOB_THROWABLE + 4, "image/throwable_wardrobe");
			}
      else if (actual_castle == 2) {
				Cx.LoadTexture(ID_BOB_THROWABLE, "image/throwable_crystal_small_1");
				Cx.LoadTexture(ID_BOB_THROWABLE + 1, "image/throwable_crystal_small_2");
				Cx.LoadTexture(ID_BOB_THROWABLE + 2, "image/throwable_crystal_medium");
				Cx.LoadTexture(ID_BOB_THROWABLE + 3, "image/throwable_crystal_large");
				Cx.LoadTexture(ID_BOB_THROWABLE + 4, "image/throwable_crystal_huge");
			}
      else if (actual_castle == 3) {
				Cx.LoadTexture(ID_BOB_THROWABLE, "image/throwable_stone_small_1");
				Cx.LoadTexture(ID_BOB_THROWABLE + 1, "image/throwable_stone_small_2");
				Cx.LoadTexture(ID_BOB_THROWABLE + 2, "image/throwable_stone_medium");
				Cx.LoadTexture(ID_BOB_THROWABLE + 3, "image/throwable_stone_large");
				Cx.LoadTexture(ID_BOB_THROWABLE + 4, "image/throwable_stone_huge");
			}
      else if (actual_castle == 4) {
				Cx.LoadTexture(ID_BOB_THROWABLE, "image/throwable_statue_small_1");
				Cx.LoadTexture(ID_BOB_THROWABLE + 1, "image/throwable_statue_small_2");
				Cx.LoadTexture(ID_BOB_THROWABLE + 2, "image/throwable_statue_medium");
				Cx.LoadTexture(ID_BOB_THROWABLE + 3, "image/throwable_statue_large");
				Cx.LoadTexture(ID_BOB_THROWABLE + 4, "image/throwable_statue_huge");
			}
      else {
				Cx.LoadTexture(ID_BOB_THROWABLE, "image/throwable_skull_small_1");
				Cx.LoadTexture(ID_BOB_THROWABLE + 1, "image/throwable_skull_small_2");
				Cx.LoadTexture(ID_BOB_THROWABLE + 2, "image/throwable_skull_medium");
				Cx.LoadTexture(ID_BOB_THROWABLE + 3, "image/throwable_skull_large");
				Cx.LoadTexture(ID_BOB_THROWABLE + 4, "image/throwable_skull_huge");
			}
			//
			Cx.LoadTexture(ID_BOB_WATER_1, "image/water_1");
			Cx.LoadTexture(ID_BOB_WATER_2, "image/water_2");
			Cx.LoadTexture(ID_BOB_LAVA, "image/lava");
			//
			if (actual_castle < 5) {
				Cx.LoadTexture(ID_BOB_LEVEL_COMPLETED, "image/level_completed");
			}
      else {
				// Castle 5 or above shows the game completed image. It is "good" only for the
				// seventh game mode.
				Cx.LoadTexture(ID_BOB_LEVEL_COMPLETED, "image/game_completed_" + ((actual_newgame == 7) ? "good" : "bad"));
			}
			Cx.LoadTexture(ID_BOB_GAME_OVER, "image/game_over");
			//
			Cx.LoadTexture(ID_BOB_SCREEN_CORNER, "image/screen_corners");
			Cx.LoadTexture(ID_BOB_PICK_SIGN, "image/pick_sign");
			//
			Cx.LoadTexture(ID_BOB_HEART, "image/heart");
			Cx.LoadTexture(ID_BOB_CASTLE_MAP_CURSOR, "image/castle_map_cursor");
			//
			map = Content.Load<GameMap>("map/map_0" + actual_castle);
			map.tile_size = 16;
			map.Cx = Cx;
			map.main_prg = this;
			map.id_tile = ID_BOB_MAP_TILE;
			//
			Cx.CreateTexture(ID_RTT_CASTLE_SMALL, 256, 256);
			map.RestoreShadowValues();
			InitMapMask();
			//
			Cx.LoadTexture(ID_BOB_MAP_TILE, "map/tile" + Math.Max(1, actual_castle));
			map.CreateRTTImages(ID_RTT_CASTLE_LARGE_BASE);
			map.UpdateRTTImages(true);
			//
			if (actual_castle > 0) {
				// Castle n uses slot ID_BOB_LEVEL_INTRO + n - 1, the same slot LoadContent fills.
				// The guard keeps castle 0 from indexing slot -1.
				Cx.LoadTexture(ID_BOB_LEVEL_INTRO + actual_castle - 1, "image/level_intro_" + actual_castle);
			}
			//
			Cx.LoadTexture(ID_BOB_OBJECT_BACKGROUND, "image/lantern");
			//
			if (actual_castle <= 1) {
				Cx.LoadTexture(ID_BOB_KNIGHT_PARRIES_SOUND, "image/door_inside");
			}
      else if (actual_castle == 2) {
				Cx.LoadTexture(ID_BOB_KNIGHT_PARRIES_SOUND, "image/glowing_crystals");
			}
      else if (actual_castle == 3) {
				Cx.LoadTexture(ID_BOB_KNIGHT_PARRIES_SOUND, "image/wall_grass");
			}
      else if (actual_castle == 4) {
				Cx.LoadTexture(ID_BOB_KNIGHT_PARRIES_SOUND, "image/wall_lava");
			}
      else {
				Cx.LoadTexture(ID_BOB_KNIGHT_PARRIES_SOUND, "image/wall_skull");
			}
			//
			if (actual_castle <= 1) {
				Cx.LoadTexture(ID_BOB_COMBO_SOUND, "image/pictures");
			}
      else if (actual_castle == 2) {
				Cx.LoadTexture(ID_BOB_COMBO_SOUND, "image/crab_walls");
			}
			//
			LoadMapBackground();
			//
			if (actual_castle > 0) {
				sound.LoadMusic(MUS_INGAME, "sound/music/ingame_" + actual_castle);
			}
			sound.LoadMusic(MUS_DUNGEON, "sound/music/boss");
			//
			if (actual_castle == 4 || actual_castle == 0) {
				Cx.LoadTexture(ID_BOB_ENEMY_BOSS, "boss/enemy_boss_4");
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
		
		void LoadSounds() {
			sound.LoadSoundFX(SFX_HALLELUJA, "sound/mitavan", 1);
			//
			sound.LoadMusic(MUS_START, "sound/music/start");
			sound.LoadMusic(MUS_INTRO, "sound/music/intro");
			//
			sound.LoadSoundFX(SFX_MENU_MOVE, "sound/fx/menu_move", 3);
			sound.LoadSoundFX(SFX_MENU_OK, "sound/fx/menu_OK", 1);
			sound.LoadSoundFX(SFX_MENU_LOCKED, "sound/fx/menu_LOCKED", 3);
			sound.LoadSoundFX(SFX_MENU_BACK, "sound/fx/menu_BACK", 1);
			sound.LoadSoundFX(SFX_LEVEL_UP, "sound/fx/level_up", 1);
			sound.LoadSoundFX(SFX_ENEMY_BOUNCE_A, "sound/fx/enemy_bounce_A", 8);
			sound.LoadSoundFX(SFX_ENEMY_BOUNCE_B, "sound/fx/enemy_bounce_B", 8);
			sound.LoadSoundFX(SFX_SARAH_DIE, "sound/fx/sarah_die", 1);
			int k;
			for (k = 0; k < 3; k++) {
				sound.LoadSoundFX(SFX_SARAH_WOUND_1 + k, "sound/fx/sarah_wound_" + (k + 1), 3);
			}
			for (k = 0; k < 3; k++) {
				sound.LoadSoundFX(SFX_SARAH_THROW_1 + k, "sound/fx/sarah_throw_" + (k + 1), 3);
			}
			for (k = 0; k < 3; k++) {
				sound.LoadSoundFX(SFX_SARAH_JUMP_1 + k, "sound/fx/sarah_jump_" + (k + 1), 3);
			}
			sound.LoadSoundFX(SFX_SARAH_STEP, "sound/fx/sarah_step", 5);
			sound.LoadSoundFX(SFX_AMBUSH, "sound/fx/ambush", 1);
			for (k = 0; k < 2; k++) {
				sound.LoadSoundFX(SFX_HEART_GENERATED + k, "sound/fx/heart_generated_" + (k + 1), 3);
			}
			for (k = 0; k < 3; k++) {
				sound.LoadSoundFX(SFX_SWORD_HITTING_1 + k, "sound/fx/sword_hitting_" + (k + 1), 8);
			}
			sound.LoadSoundFX(SFX_LEVEL_RESULT_STONK, "sound/fx/level_result_stonk", 1);
			sound.LoadSoundFX(SFX_LEVEL_RESULT_TICK, "sound/fx/level_result_tick", 10);
			sound.LoadSoundFX(SFX_GAME_SAVED, "sound/fx/game_saved", 1);
			sound.LoadSoundFX(SFX_CRYSTAL_BROKEN, "sound/fx/crystal_broken", 2);
			sound.LoadSoundFX(SFX_ZOMBIE_IMPACT, "sound/fx/zombie_impact", 5);
			sound.LoadSoundFX(SFX_BOMB_EXPLOSION, "sound/fx/bomb_explosion", 10);
			sound.LoadSoundFX(SFX_ENEMY_IMPACT_WHEN_THROWN, "sound/fx/enemy_impact_when_thrown", 4);
			sound.LoadSoundFX(SFX_KNIGHT_PARRIES, "sound/fx/knight_parries", 2);
			sound.LoadSoundFX(SFX_HEART_TAKEN, "sound/fx/heart_taken", 2);
			for (k = 0; k < 5; k++) {
				sound.LoadSoundFX(SFX_COMBO_5 + k, "sound/fx/combo_" + (k + 1), 2);
			}
			sound.LoadSoundFX(SFX_ARROW_THROWN, "sound/fx/arrow_thrown", 8);
			sound.LoadSoundFX(SFX_TRIGGER_ACTIVATED, "sound/fx/trigger_activated", 1);
			sound.LoadSoundFX(SFX_STALACTITE_BREAKS, "sound/fx/stalactite_breaks", 2);
			sound.LoadSoundFX(SFX_ENEMY_CHARGING, "sound/fx/enemy_charging", 4);
			for (k = 0; k < 3; k++) {
				sound.LoadSoundFX(SFX_DEMONETTE_HELP_1 + k, "sound/fx/demonette_help_" + (k + 1), 1);
			}
			sound.LoadSoundFX(SFX_BOSS_STEP_LIGHT, "sound/fx/boss_step_1", 5);
			sound.LoadSoundFX(SFX_BOSS_STEP_HEAVY, "sound/fx/boss_step_2", 3);
			sound.LoadSoundFX(SFX_TILE_EXPLOSION, "sound/fx/tile_explosion", 3);
			sound.LoadSoundFX(SFX_FLAMES, "sound/fx/flames", 3);
			sound.LoadSoundFX(SFX_BOSS_LAVA_ATTACK, "sound/fx/boss_lava_attack", 1);
			sound.LoadSoundFX(SFX_KING_VOICE, "sound/fx/king_voice", 1);
			for (k = 0; k < 2; k++) {
				sound.LoadSoundFX(SFX_ZOMBIE_TELEPORT + k, "sound/fx/zombie_teleport_" + (k + 1), 1);
			}
		}

		/// <summary>
		/// Builds the boss skeletons from raw .atlas and .json files under Content\boss, read by
		/// path rather than through the content manager. With isCreatingAnimState false, the
		/// skeletons are rebuilt and the existing animation states are kept.
		/// </summary>
		void LoadBossModel(bool isCreatingAnimState) {
			if (actual_castle == 4 || actual_castle == 0) {
				return;
			}

			spineRenderer = new Spine.SkeletonRenderer(GraphicsDevice);

			var atlas = new Spine.Atlas("Content\\boss\\enemy_boss_" + actual_castle + ".atlas", new Spine.XnaTextureLoader(GraphicsDevice));

			var json = new Spine.SkeletonJson(atlas);
			bossSkeleton = new Spine.Skeleton(json.ReadSkeletonData("Content\\boss\\enemy_boss_" + actual_castle + ".json"));
			bossSkeleton.SetSlotsToBindPose();

			if (isCreatingAnimState) {
				bossAnimState = new Spine.AnimationState(new Spine.AnimationStateData(bossSkeleton.Data));
				// The "idle" animation must exist in the skeleton json.
				bossAnimState.SetAnimation("idle", true);
			}

			// Castle 3 gets a second, independent skeleton built from the same data file.
			if (actual_castle == 3) {
				bossSkeleton2 = new Spine.Skeleton(json.ReadSkeletonData("Content\\boss\\enemy_boss_" + actual_castle + ".json"));
				bossSkeleton2.SetSlotsToBindPose();

				if (isCreatingAnimState) {
					bossAnimState2 = new Spine.AnimationState(new Spine.AnimationStateData(bossSkeleton2.Data));
					bossAnimState2.SetAnimation("idle", true);
				}
			}

			// Castle 5 builds its second skeleton from the enemy_boss_6 files. Other castles leave
			// bossSkeleton2 as it was.
			if (actual_castle == 5) {
				Cx.LoadTexture(ID_BOB_ENEMY_KNIGHT_BOSS_HEAD, "image/enemy_knight_boss_head");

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
      Cx.LoadTexture(ID_BOB_MITAVAN_LOGO, "image/mitavan");
      Cx.LoadTexture(ID_BOB_SARAH_PORTRAIT, "image/sarah_1");
      LoadTitle();
      for (int k = 0; k < 4; k++) {
        Cx.LoadTexture(ID_BOB_MENU_BK + k, "image/menu_bk_" + (k + 1));
      }
      Cx.LoadTexture(ID_BOB_MENU_CONTROLS, "image/controls");
      Cx.LoadTexture(ID_BOB_BASE_TILE, "image/base_tile");
			//
			for (int k = 1; k <= 5; k++) {
				Cx.LoadTexture(ID_BOB_LEVEL_INTRO + k - 1, "image/level_intro_" + k);
			}
			//
			for (int k = 1; k <= 7; k++) {
				Cx.LoadTexture(ID_BOB_NEWGAMEPLUS + k - 1, "image/newgameplus_" + k);
			}
			Cx.LoadTexture(ID_BOB_NEWGAMEPLUS_LOCKED, "image/newgameplus_locked");
      //
      Cx.LoadTexture(ID_BOB_BUTTON_A, "image/button_A");
      Cx.LoadTexture(ID_BOB_BUTTON_B, "image/button_B");
      Cx.LoadTexture(ID_BOB_BUTTON_X, "image/button_X");
      Cx.LoadTexture(ID_BOB_BUTTON_Y, "image/button_Y");
      //
      Cx.LoadTexture(ID_BOB_TRIAL_OVERLAY, "image/trial_promo_overlay");
      for (int k = 0; k < 4; k++) {
        Cx.LoadTexture(ID_BOB_TRIAL_PROMO + k, "image/trial_promo_" + (k + 1));
      }      
      Cx.LoadTexture(ID_BOB_TROPHY_INFO_PLATE, "image/trophy_info_plate");
			Cx.LoadTexture(ID_BOB_EMPTY_DOT, "image/empty_dot");
			//
			LoadSounds();			
			// The storage selector runs asynchronously. Cx.storage_device stays null until
			// GetDeviceCallback runs, so nothing here may rely on it.
			SetMenuPhase(MENUPHASE_TITLE_CONFIRM);

			Cx.storage_device = null;
			Cx.storage_state_obj = "GetDevice for any player";
			StorageDevice.BeginShowSelector(GetDeviceCallback, Cx.storage_state_obj);
    }

    /// <summary>
    /// UnloadContent will be called once per game and is the place to unload
    /// all content.
    /// </summary>
    protected override void UnloadContent() {
			// Saving errors during shutdown are swallowed so unloading always completes.
			try {
				RMS_UpdateSavedData();
			}
      catch (Exception) {
			}
    }

		/// <summary>
		/// Returns false only after the item with index 7 is chosen, which closes the pause and
		/// clears the info text. While help is shown, A or B only closes the help.
		/// </summary>
		bool MenuPause_Update() {
			MenuMain_ProcessInput();
			//
			if (isActActivated(ACTION_A, true)) {
				sound.PlaySoundFX(SFX_MENU_OK);
				if (DrawPause_ShowHelp) {
					DrawPause_ShowHelp = false;
				}
        else {
					int indexItem = language.Index(menu_item[menu_item_selected]);
					if (indexItem == ID_BOB_TRIGGER) {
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
      if (isActActivated(ACTION_B, true)) {
				if (DrawPause_ShowHelp) {
					DrawPause_ShowHelp = false;
				}
        else {
					sound.PlaySoundFX(SFX_MENU_OK);
					Cx.DeActivatePause();
					sound.ResumeMusic();
				}
			}
			//
			return true;
		}

		/// <summary>
		/// Losing window focus also pauses, but only the pause action unpauses. The castle map is
		/// refreshed and the menu cursor reset each time the pause opens. The return value is the
		/// pause state after any toggle.
		/// </summary>
		bool CheckPause() {
			if (Cx.Pause) {
				if (isActActivated(ACTION_PAUSE, true)) {
					Cx.DeActivatePause();
					sound.ResumeMusic();
				}
			}
      else {
				if (isActActivated(ACTION_PAUSE, true) || !IsActive) {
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
    /// When this phase no longer applies, control moves to the main menu, but the rest of this
    /// frame still runs. B quits only once the blend is full and the phase has lasted more than
    /// LEVEL_COMPLETED_DELAY_FRAMES frames.
    /// </summary>
    void MenuTrialPromo_Update() {
	    if (!isDemoMode || !isPlayerAllowedToPurchaseContent()) {
		    MenuMain_SetItem();
		    SetMenuPhase(MENUPHASE_MAIN);
	    }
			UpdateMenuBlend();
			//
			if (menu_blend == MAX_MENU_BLEND) {
				if (isActActivated(ACTION_B, true) && menu_phase_counter > LEVEL_COMPLETED_DELAY_FRAMES) {
					Exit();
				}
			}
		}

		/// <summary>
		/// The hint shows for 180 frames when the condition holds in demo mode. Otherwise the info
		/// text is cleared only if it currently matches the upper-case form of that hint, so other
		/// messages survive.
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

		void MenuOptions_SetItem() {
			for (int k = 0; k < 2; k++) {
				menu_item[k] = language.Item(35 + k);  // da 35 a 36;;..
			}
			menu_item[2] = language.Item(9);  // ..e 9;;..
			menu_item[3] = language.Item(5);
			menu_n_item = 4;
		}

		/// <summary>
		/// Trophy names sit at every other text entry, 66, 68 and so on up to 88. There is no exit
		/// item, so B leaves.
		/// </summary>
		void MenuShowTrophies_SetItem() {
			for (int k = 0; k < 12; k++) {
				menu_item[k] = language.Item(66 + k * 2);  // no EXIT;;..
			}
			menu_n_item = 12;
		}

		void MenuNewGamePlus_SetItem() {
			menu_n_item = 7;
			// Items with index below best completed + 1 are unlocked and show text 100 + k; the
			// rest show text 23. For example, a saved best of 2 unlocks items 0 to 2 and locks
			// items 3 to 6. The update method spots locked items by their text index 23.
			int newgame_completed = GetSavedIntAtPos(SAVE_OFFSET_BEST_NEWGAME_COMPLETED) + 1;
		  for (int k = 0; k < menu_n_item; k++) {
			  menu_item[k] = language.Item((k < newgame_completed) ? (100 + k) : 23);
		  }
		}

    void MenuShowTrophies_Update() {
			UpdateMenuBlend();
			if (menu_blend == MAX_MENU_BLEND) {
				MenuMain_ProcessInput();
        if (isActActivated(ACTION_B, true)) {
					sound.PlaySoundFX(SFX_MENU_BACK);
					SetMenuExitCode(MENU_CODE_EXIT);
				}
			}
      // These are refreshed every frame so the highlighted trophy stays drawn. They are reset to
      // -1 when leaving.
      DrawTrophy_n = menu_item_selected;
      DrawTrophy_counter = 180;
			// Exiting takes two steps: SetMenuExitCode starts the fade, and the phase switches
			// only once the blend is back to 0.
			if (menu_exit_counter > 0 && menu_blend == 0.0f) {
				SetMenuPhase(MENUPHASE_MAIN);
        DrawTrophy_n = -1;
			  MenuMain_SetItem();
			}
		}
    
		void MenuNewGamePlus_Update() {
			UpdateMenuBlend();
			if (menu_blend == MAX_MENU_BLEND) {
				MenuMain_ProcessInput();
        if (isActActivated(ACTION_B, true)) {
					sound.PlaySoundFX(SFX_MENU_BACK);
					SetMenuExitCode(MENU_CODE_EXIT_TO_MAIN);
				}
				if (isActActivated(ACTION_A, true)) {
					if (language.Index(menu_item[menu_item_selected]) == 23) {
						sound.PlaySoundFX(SFX_MENU_LOCKED);
					}
          else {
						sound.PlaySoundFX(SFX_MENU_OK);
						SetMenuExitCode(MENU_CODE_EXIT);
					}
				}
			}
      
      if (menu_exit_counter > 0 && menu_blend == 0.0f) {
        if (menu_exit_code == MENU_CODE_EXIT_TO_MAIN) {
		      SetMenuPhase(MENUPHASE_MAIN);
		      MenuMain_SetItem();
        }
        else {
					// Gives actual_newgame a range of 1 to 7. LoadGameData picks the good ending
					// only for 7.
					actual_newgame = menu_item_selected + 1;  // aggiornamento in base all'item selezionato: 1 normal game, 2 hard game, ecc;;..
					if (isContinueGameAllowed()) {
						SetMenuPhase(MENUPHASE_CONFIRM_CONTINUE);
					}
          else {
						StartNewGame();
					}
				}
			}
		}

		void MenuShowGeneric_Update() {
			UpdateMenuBlend();
			if (menu_blend == MAX_MENU_BLEND) {
				MenuMain_ProcessInput();
        if (isActActivated(ACTION_B, true)) {
					sound.PlaySoundFX(SFX_MENU_BACK);
					SetMenuExitCode(MENU_CODE_EXIT);
				}
			}
      
      if (menu_exit_counter > 0 && menu_blend == 0.0f) {
		    SetMenuPhase(MENUPHASE_MAIN);
		    MenuMain_SetItem();
			}
		}
    
		void MenuControls_SetItem() {
			menu_n_item = 11;
			for (int k = 0; k < menu_n_item; k++) {
				menu_item[k] = language.Item(MENU_CONTROLS_LEFT + k);
			}
			MenuControls_Update_isChangingBindingcounter = 0;  // 0: non sta a cambiare niente, se > 0 sta ancora mostrando l'hint su quale tasto premere;;..
			MenuControls_Update_isSelectingKeyboard = true;  // vero: sta toccando l'intervento sulla tastiera, per eventuali cambiamenti, non sui controller;;..
			MenuControls_Update_isChangingAllowed = false;  // setta a true solo se sta dichiarando quale azione sta a riassegnare: se gli arriva il tasto pre-prepremuto dalla scelta della voce del menu, non lo assimila;;..
			// All edits go to the temp maps, which start as copies of the live maps. Only APPLY
			// copies them back and saves.
			CopyControlsFromTo(ref control_map_joystick, ref control_map_keyboard, ref temp_control_map_joystick, ref temp_control_map_keyboard);
		}
    
		void MenuControls_ProcessInput() {
      if (isActActivated(ACTION_DOWN, true)) {
				// The cursor wraps both ways. With 11 items, down from item 10 goes to 0 and up
				// from 0 goes to 10. Left and right switch between the keyboard and joystick
				// columns.
				menu_item_selected = (menu_item_selected + 1) % menu_n_item;
        sound.PlaySoundFX(SFX_MENU_MOVE);
			}
      else if (isActActivated(ACTION_UP, true)) {
				menu_item_selected = ((menu_item_selected > 0) ? menu_item_selected : menu_n_item) - 1;
				sound.PlaySoundFX(SFX_MENU_MOVE);
			}
      else if (isActActivated(ACTION_LEFT, true) || isActActivated(ACTION_RIGHT, true)) {
				MenuControls_Update_isSelectingKeyboard = !MenuControls_Update_isSelectingKeyboard;
			}
		}

		Keys GetFirstInputFromKeyboard() {
			Keys[] arrayKeys;
			arrayKeys = Keyboard.GetState().GetPressedKeys();
			// Returns (Keys) 0 when nothing is pressed. With several keys held, the first in array
			// order wins.
			return (arrayKeys.Length > 0) ? arrayKeys[0] : (Keys) 0;
		}

		JoystickButtons GetFirstInputFromJoystick() {
			JoystickButtons jb;
			GamePadState state = nuclex_input.GetGamePad(UpdateActs_main_pad).GetState();
			for (jb = JoystickButtons.DPadLeft; (int) jb <= MENU_SHOW_CREDITS; ++jb) {
				if (Cx.isJoystickButtonPressed(jb, ref state)) {
					return jb;
				}
			}
			return JoystickButtons.None;
		}

		/// <summary>
		/// A key can belong to only one action. Any other slot holding it is cleared to 0 first,
		/// which leaves that action unbound until it is set again. The loop covers 12 slots, so the
		/// temp map needs at least 12 entries.
		/// </summary>
		void MenuControls_Update_AssignKeyToTempControlMap(int idx, Keys k) {
			for (int n = 0; n < 12; n++) {
				if (temp_control_map_keyboard[n] == k) {
					temp_control_map_keyboard[n] = (Keys) 0;
				}
			}
			temp_control_map_keyboard[idx] = k;
		}

		/// <summary>
		/// Same rule as the keyboard version, with JoystickButtons.None as the cleared value.
		/// </summary>
		void MenuControls_Update_AssignJoystickButtonToTempControlMap(int idx, JoystickButtons jb) {
			for (int n = 0; n < 12; n++) {
				if (temp_control_map_joystick[n] == jb) {
					temp_control_map_joystick[n] = JoystickButtons.None;
				}
			}
			temp_control_map_joystick[idx] = jb;
		}
    
		/// <summary>
		/// Valid only when every action from ACTION_LEFT to ACTION_PAUSE has both a non-zero key
		/// and a non-zero button. A slot cleared by a duplicate assignment makes this return false.
		/// </summary>
		bool MenuControls_Update_AreControlsValid() {
			for (int k = ACTION_LEFT; k <= ACTION_PAUSE; k++) {
				if ((int) temp_control_map_joystick[k] == 0 || (int) temp_control_map_keyboard[k] == 0) {
					return false;
				}
			}
			return true;
		}
    
		/// <summary>
		/// Rebinding runs as a small state machine. Choosing an action item starts a 240-frame
		/// window with changes blocked. Inside the window, any held input is ignored until
		/// everything is released, and then the first key or button pressed is bound. Binding sets
		/// the counter back to 0 with changes still allowed, so the branch below waits for all
		/// input to be released before menu navigation resumes. If the window runs out with nothing
		/// pressed, nothing is bound.
		/// </summary>
		void MenuControls_Update() {
			UpdateMenuBlend();
			if (menu_blend == MAX_MENU_BLEND) {
				if (MenuControls_Update_isGameStartAllowed) {
          if (isActActivated(ACTION_A, true)) {
						sound.PlaySoundFX(SFX_MENU_OK);
						SetMenuExitCode(MENU_CODE_EXIT);
					}
          if (isActActivated(ACTION_B, true)) {
						sound.PlaySoundFX(SFX_MENU_BACK);
						SetMenuExitCode(MENU_CODE_EXIT_TO_MAIN);
					}
          
				}
        else if (MenuControls_Update_isChangingBindingcounter == 0) {
					if (MenuControls_Update_isChangingAllowed) {
						// aspetta che vengano lasciate premute tutte le cose non volute, avendo idea di qual era la selezione precedente;;..
						if ((int) GetFirstInputFromKeyboard() == 0 && (int) GetFirstInputFromJoystick() == 0) {
							MenuControls_Update_isChangingAllowed = false;
						}
					}
          else {
            MenuControls_ProcessInput();
            
            if (isActActivated(ACTION_A, true)) {
							// The last two items are RESET and APPLY. Every item before them is an
							// action to rebind.
							if (menu_item_selected == menu_n_item - 2) {
						    // RESET:;..
								CopyControlsFromTo(ref default_control_map_joystick, ref default_control_map_keyboard, ref temp_control_map_joystick, ref temp_control_map_keyboard);
							}
              else if (menu_item_selected == menu_n_item - 1) {
						    // APPLY:;..
								if (MenuControls_Update_AreControlsValid()) {
									CopyControlsFromTo(ref temp_control_map_joystick, ref temp_control_map_keyboard, ref control_map_joystick, ref control_map_keyboard);
									SaveControls(true);
                  SetInfoText(language.Item(MENU_HINT_DATA_SAVED), ID_BOB_ENEMY_SKELETON, false);
								}
                else {
                  SetInfoText(language.Item(MENU_HINT_SOME_CONTROLS_NOT_VALID), ID_BOB_ENEMY_SKELETON, false);
                }
							}
              else {
                MenuControls_Update_isChangingAllowed = false;
								MenuControls_Update_isChangingBindingcounter = 240;
							}
						}
            
            if (isActActivated(ACTION_B, true)) {
							sound.PlaySoundFX(SFX_MENU_BACK);
							SetMenuExitCode(MENU_CODE_EXIT_TO_MAIN);
						}
					}
          
				}
        else {
					MenuControls_Update_isChangingBindingcounter--;
					if (MenuControls_Update_isSelectingKeyboard) { // KEYBOARD
						Keys k = GetFirstInputFromKeyboard();
						if (MenuControls_Update_isChangingAllowed) {
							if ((int) k != 0) {
								// Menu item k binds action slot k + 1, since the items start at
								// MENU_CONTROLS_LEFT.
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
      
      // When the game start is allowed, A starts the game and B returns to the main menu.
      // Otherwise leaving always goes back to the options menu.
      if (menu_exit_counter > 0 && menu_blend == 0.0f) {
				if (MenuControls_Update_isGameStartAllowed) {
		      if (menu_exit_code == MENU_CODE_EXIT) {
			      StartNewGame();
		      }
		      if (menu_exit_code == MENU_CODE_EXIT_TO_MAIN) {
						SetMenuPhase(MENUPHASE_MAIN);
			      MenuMain_SetItem();
		      }
				}
        else {
					SetMenuPhase(MENUPHASE_OPTIONS);
	    	  MenuOptions_SetItem();
				}
			}
		}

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
    
		int FillAvailableResolutions_FindIndexForRes(int w, int h) {
			for (int k = 0; k < MenuGraphics_NumResAvailable; k++) {
				if (w == MenuGraphics_ResAvailableWidth[k] && h == MenuGraphics_ResAvailableHeight[k]) {
					return k;
				}
			}
			return -1;
		}
    
		void FillAvailableResolutions_InsertResInArray(int w, int h) {
			int idx = FillAvailableResolutions_FindIndexForRes(w, h);
			if (idx >= 0) {
				return;
			}
			MenuGraphics_ResAvailableWidth[MenuGraphics_NumResAvailable] = w;
			MenuGraphics_ResAvailableHeight[MenuGraphics_NumResAvailable] = h;
			MenuGraphics_NumResAvailable++;
		}
    
		void FillAvailableResolutions(bool isFirstInit) {
			int k;
			int ResMax;
			int width_selected;
			int height_selected;
			int res_selected_idx;
			DisplayModeCollection dmc = GraphicsAdapter.DefaultAdapter.SupportedDisplayModes;
			// Each display mode adds at most one entry, and windowed mode adds the forced 640x360.
			// The arrays are sized to the mode count, plus one when windowed, so they cannot
			// overflow.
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
				// 640x360 is inserted just before the first mode wider than 640. If no mode is
				// wider than 640, it is never added.
				if (!firstGoodResAlreadyAdded && dm.Width > 640) {
					//
					FillAvailableResolutions_InsertResInArray(640, 360);
					//
					firstGoodResAlreadyAdded = true;
				}
				if (MenuGraphics_isFullscreen) {
					// In fullscreen, only modes with an aspect ratio below 16:9 are listed, at
					// their real size.
					if (ar < 16.0f / 9) {
						FillAvailableResolutions_InsertResInArray(dm.Width, dm.Height);	
					}
				}
        else {
					// Windowed height comes from the width at 16:9, truncated. For example, 1280
					// gives 720 and 1366 gives 768 (from 768.375). Modes with the same width
					// collapse into one entry.
					FillAvailableResolutions_InsertResInArray(dm.Width, (int) (dm.Width / ((float) 16) * 9));	// si arrotonda approssimandolo;;..
				}
			}
			// scelta di default risoluzione:;..
			MenuGraphics_ResSelected = 0;
			// The default is index 0. The current size is looked up among the entries, and index 0
			// stays selected if that size is not listed.
			if (isFirstInit) {
				width_selected = Cx.device.Viewport.Width;
				height_selected = Cx.device.Viewport.Height;
			}
      else {
				// After the first init, fullscreen matches against the desktop display mode, not
				// the viewport.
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
			res_selected_idx = FillAvailableResolutions_FindIndexForRes(width_selected, height_selected);
			if (res_selected_idx >= 0) {
				MenuGraphics_ResSelected = res_selected_idx;
			}
		}
  }
}
