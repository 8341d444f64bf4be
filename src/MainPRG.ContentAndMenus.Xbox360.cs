/*
 * Loads the game's textures, sounds, music, tile maps and Spine boss skeletons into the Cx, sound
 * and Content managers, and runs the per-frame Update that splits between in-game play and a menu
 * state machine. game_phase above -1 means a level is running; otherwise menu_phase picks which
 * menu update runs. The menu updates share menu_phase_counter, menu_exit_counter, menu_blend,
 * menu_item and menu_item_selected. Each one fades in, takes input only when fully visible,
 * records an exit code, and switches to another phase through SetMenuPhase once the fade-out
 * reaches zero. LoadGameData reads actual_castle and actual_newgame, so both must be set before it
 * is called. Save calls made during exit and shutdown are wrapped so a storage failure cannot stop
 * the game.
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
using Microsoft.Xna.Framework.Storage;
using Spine;
using SpriteEngine;

namespace AmazingPrincessSarah
{
	public partial class MainPRG : Game
	{
		/// <summary>
		/// Loads every asset a level needs, chosen by actual_castle. Castles 0 and 1 share the
		/// first branch of each castle switch, and every value above 4 falls to the last one.
		/// Literal ids and named ids index the same Cx texture table, so a new asset needs an id no
		/// other load uses.
		/// </summary>
		void LoadGameData()
		{
			LoadInfoBar();
			
			Cx.LoadTexture(38, "image/health");
			Cx.LoadTexture(32, "image/chara_level");
			
			Cx.LoadTexture(37, "image/num_large");
			Cx.LoadTexture(36, "image/num_medium");
			Cx.LoadTexture(35, "image/num_small");

			LoadGameData_LoadEnemy(120, "image/enemy_skeleton");
			LoadGameData_LoadEnemy(id_enemy_phantom_armour, "image/enemy_phantom_armour");
			LoadGameData_LoadEnemy(156, "image/enemy_fatty");
			
			LoadGameData_LoadEnemy(148, "image/enemy_fire_elemental");
			LoadGameData_LoadEnemy(152, "image/enemy_flame");

			// chaos element
			LoadGameData_LoadEnemy(140, "image/enemy_bomberbeast");
			LoadGameData_LoadEnemy(144, "image/enemy_bomb");
			
			Cx.LoadTexture(132, "image/enemy_arrow");
			LoadGameData_LoadEnemy(128, "image/enemy_archer");
			LoadGameData_LoadEnemy(124, "image/enemy_zombie");
			LoadGameData_LoadEnemy(136, "image/enemy_bat");
			
			// special cases
			LoadGameData_LoadEnemy(160, "image/enemy_demonette");
			LoadGameData_LoadEnemy(id_enemy_ghost, "image/enemy_ghost");
			
			Cx.LoadTexture(id_enemy_stalactite, "image/enemy_stalactite");
			Cx.LoadTexture(id_enemy_spikes, "image/enemy_spikes");
			
			Cx.LoadTexture(id_save_statue, "image/save_statue");
			
			Cx.LoadTexture(28, "image/level_up");
			
			Cx.LoadTexture(id_trigger, "image/trigger");
			
			Cx.LoadTexture(id_particle_hit, "image/particle_hit");
			Cx.LoadTexture(id_particle_smoke, "image/particle_smoke");
			Cx.LoadTexture(id_particle_snow, "image/particle_snow");
			Cx.LoadTexture(id_particle_water, "image/particle_water");
			Cx.LoadTexture(id_particle_fire, "image/particle_fire");
			Cx.LoadTexture(id_particle_save_statue_spark, "image/particle_save_statue_sparkle");
			
			Cx.LoadTexture(id_enemy_lilith, "image/enemy_lilith");
			Cx.LoadTexture(id_king, "image/king");

			// The five throwable images always sit at id_throwable and slots 91 to 94. Only the
			// image set changes per castle: furniture, crystals, stones, statues or skulls.
			if (actual_castle <= 1)
			{
				Cx.LoadTexture(id_throwable, "image/throwable_chair_left");
				Cx.LoadTexture(91, "image/throwable_chair_right");
				Cx.LoadTexture(92, "image/throwable_clock");
				Cx.LoadTexture(93, "image/throwable_table");
				Cx.LoadTexture(94, "image/throwable_wardrobe");
			}
			else if (actual_castle == 2)
			{
				Cx.LoadTexture(id_throwable, "image/throwable_crystal_small_1");
				Cx.LoadTexture(91, "image/throwable_crystal_small_2");
				Cx.LoadTexture(92, "image/throwable_crystal_medium");
				Cx.LoadTexture(93, "image/throwable_crystal_large");
				Cx.LoadTexture(94, "image/throwable_crystal_huge");
			}
			else if (actual_castle == 3)
			{
				Cx.LoadTexture(id_throwable, "image/throwable_stone_small_1");
				Cx.LoadTexture(91, "image/throwable_stone_small_2");
				Cx.LoadTexture(92, "image/throwable_stone_medium");
				Cx.LoadTexture(93, "image/throwable_stone_large");
				Cx.LoadTexture(94, "image/throwable_stone_huge");
			}
			else if (actual_castle == 4)
			{
				Cx.LoadTexture(id_throwable, "image/throwable_statue_small_1");
				Cx.LoadTexture(91, "image/throwable_statue_small_2");
				Cx.LoadTexture(92, "image/throwable_statue_medium");
				Cx.LoadTexture(93, "image/throwable_statue_large");
				Cx.LoadTexture(94, "image/throwable_statue_huge");
			}
			else
			{
				Cx.LoadTexture(id_throwable, "image/throwable_skull_small_1");
				Cx.LoadTexture(91, "image/throwable_skull_small_2");
				Cx.LoadTexture(92, "image/throwable_skull_medium");
				Cx.LoadTexture(93, "image/throwable_skull_large");
				Cx.LoadTexture(94, "image/throwable_skull_huge");
			}
			
			Cx.LoadTexture(id_water, "image/water_1");
			Cx.LoadTexture(85, "image/water_2");
			
			Cx.LoadTexture(id_lava, "image/lava");
			
			// Castles below 5 get the ordinary completion screen. On castle 5, actual_newgame 7
			// loads "image/game_completed_good" and any other value loads the "bad" image into the
			// same slot.
			if (actual_castle < 5)
				Cx.LoadTexture(id_level_completed, "image/level_completed");
			else
				Cx.LoadTexture(id_level_completed, "image/game_completed_" + ((actual_newgame == 7) ? "good" : "bad"));

			Cx.LoadTexture(id_game_over, "image/game_over");
			Cx.LoadTexture(33, "image/screen_corners");
			Cx.LoadTexture(34, "image/pick_sign");
			Cx.LoadTexture(50, "image/heart");
			
			Cx.LoadTexture(id_castle_map_cursor, "image/castle_map_cursor");
			
			// The asset name is "map/map_0" followed by actual_castle, so castle 3 loads
			// "map/map_03". The map's tile size, Cx, back reference and tile id are set before the
			// shadow and render-target calls below use the map.
			map = Content.Load<GameMap>("map/map_0" + actual_castle);
			map.tile_size = 16;
			map.Cx = Cx;
			map.main_prg = this;
			map.id_tile = id_map_tile;
			
			Cx.CreateTexture(id_castle_small_rtt, 256, 256);
			
			map.RestoreShadowValues();
			InitMapMask();
			
			// Math.Max(1, …) gives castle 0 the tileset of castle 1. The tile texture is loaded
			// before the render-target images are created and then updated with true.
			Cx.LoadTexture(id_map_tile, "map/tile" + Math.Max(1, actual_castle));
			map.CreateRTTImages(id_castle_large_rtt_base);
			map.UpdateRTTImages(true);
			
			// Castle 0 has no intro screen. Castle n uses slot id_level_intro + n - 1, the same
			// slot LoadContent fills for all five castles.
			if (actual_castle > 0)
				Cx.LoadTexture(id_level_intro + (actual_castle - 1), "image/level_intro_" + actual_castle);
			Cx.LoadTexture(id_object_background, "image/lantern");
			
			if (actual_castle <= 1)
				Cx.LoadTexture(41, "image/door_inside");
			else if (actual_castle == 2)
				Cx.LoadTexture(41, "image/glowing_crystals");
			else if (actual_castle == 3)
				Cx.LoadTexture(41, "image/wall_grass");
			else if (actual_castle == 4)
				Cx.LoadTexture(41, "image/wall_lava");
			else
				Cx.LoadTexture(41, "image/wall_skull");

			// Slot 42 gets an image only on castles 0 to 2; other castles leave whatever it
			// already holds.
			if (actual_castle <= 1)
				Cx.LoadTexture(42, "image/pictures");
			else if (actual_castle == 2)
				Cx.LoadTexture(42, "image/crab_walls");
			
			LoadMapBackground();
			
			// Castle 0 loads no in-game track into music slot 2, but every castle loads the boss
			// track into slot 3.
			if (actual_castle > 0)
				sound.LoadMusic(2, "sound/music/ingame_" + actual_castle);
			sound.LoadMusic(3, "sound/music/boss");
				
			// Castles 0 and 4 use a flat boss texture and reset the two background-4 overrides.
			// Every other castle builds a Spine skeleton in LoadBossModel.
			if (actual_castle == 4 || actual_castle == 0)
			{
				Cx.LoadTexture(id_enemy_boss, "boss/enemy_boss_4");
				
				DrawMapBackground_4_ForcedAlpha = 1;
				DrawMapBackground_4_ForcedYOffset = 0;
			}
			else
			{
				// loads the boss
				LoadBossModel();
			}
			
			ingame_music_volume_max = 1f;
			DebugPrintLevelExpForCurrentCastle();
		}
      /// <summary>
      /// Registers sound effects and music tracks by numeric id. The third LoadSoundFX argument is
      /// set per sound, from 1 to 10. Numbered variants load in loops, so their ids stay contiguous
      /// from a base id.
      /// </summary>
      void LoadSounds () 
      {
  		sound.LoadSoundFX(10, "sound/mitavan", 1);
  		sound.LoadMusic(1, "sound/music/start");
  		sound.LoadMusic(5, "sound/music/intro");
  		sound.LoadSoundFX(1, "sound/fx/menu_move", 3);
  		sound.LoadSoundFX(2, "sound/fx/menu_OK", 1);
  		sound.LoadSoundFX(3, "sound/fx/menu_LOCKED", 3);
  		sound.LoadSoundFX(4, "sound/fx/menu_BACK", 1);
  		sound.LoadSoundFX(5, "sound/fx/level_up", 1);
  		sound.LoadSoundFX(11, "sound/fx/enemy_bounce_A", 8);
  		sound.LoadSoundFX(12, "sound/fx/enemy_bounce_B", 8);
  		sound.LoadSoundFX(id_sarah_die_sound, "sound/fx/sarah_die", 1);

  		// Offset i maps to file suffix i + 1: id_sarah_wound_sound + 0 loads sarah_wound_1, and +
  		// 2 loads sarah_wound_3.
  		for (int i = 0; i < 3; i++)
  			sound.LoadSoundFX(id_sarah_wound_sound + i, "sound/fx/sarah_wound_" + (i + 1), 3);
  		
  		for (int i = 0; i < 3; i++)
  			sound.LoadSoundFX(17 + i, "sound/fx/sarah_throw_" + (i + 1), 3);
  		
  		for (int i = 0; i < 3; i++)
  			sound.LoadSoundFX(id_sarah_jump_sound + i, "sound/fx/sarah_jump_" + (i + 1), 3);
  		
  		sound.LoadSoundFX(23, "sound/fx/sarah_step", 5);
  		
  		sound.LoadSoundFX(30, "sound/fx/ambush", 1);
  		
  		for (int i = 0; i < 2; i++)
  			sound.LoadSoundFX(id_heart_generated_sound + i, "sound/fx/heart_generated_" + (i + 1), 3);
  		
  		for (int i = 0; i < 3; i++)
  			sound.LoadSoundFX(38 + i, "sound/fx/sword_hitting_" + (i + 1), 8);
  		
  		sound.LoadSoundFX(32, "sound/fx/level_result_stonk", 1);
  		sound.LoadSoundFX(id_level_result_tick_sound, "sound/fx/level_result_tick", 10);
  		sound.LoadSoundFX(33, "sound/fx/game_saved", 1);
  		sound.LoadSoundFX(34, "sound/fx/crystal_broken", 2);
  		sound.LoadSoundFX(35, "sound/fx/zombie_impact", 5);
  		sound.LoadSoundFX(36, "sound/fx/bomb_explosion", 10);
  		sound.LoadSoundFX(37, "sound/fx/enemy_impact_when_thrown", 4);
  		sound.LoadSoundFX(id_knight_parries_sound, "sound/fx/knight_parries", 2);
  		sound.LoadSoundFX(28, "sound/fx/heart_taken", 2);
  		
  		// The five combo sounds occupy id_combo_sound through id_combo_sound + 4, loaded from
  		// combo_1 to combo_5.
  		for (int i = 0; i < 5; i++)
  			sound.LoadSoundFX(id_combo_sound + i, "sound/fx/combo_" + (i + 1), 2);
  		
  		sound.LoadSoundFX(id_arrow_thrown_sound, "sound/fx/arrow_thrown", 8);
  		sound.LoadSoundFX(id_trigger_activated_sound, "sound/fx/trigger_activated", 1);
  		sound.LoadSoundFX(id_stalactite_breaks_sound, "sound/fx/stalactite_breaks", 2);
  		sound.LoadSoundFX(50, "sound/fx/enemy_charging", 4);
  		
  		for (int i = 0; i < 3; i++)
  			sound.LoadSoundFX(51 + i, "sound/fx/demonette_help_" + (i + 1), 1);
  		
  		sound.LoadSoundFX(id_boss_step_light_sound, "sound/fx/boss_step_1", 5);
  		sound.LoadSoundFX(id_boss_step_heavy_sound, "sound/fx/boss_step_2", 3);
  		sound.LoadSoundFX(id_tile_explosion_sound, "sound/fx/tile_explosion", 3);
  		sound.LoadSoundFX(id_flames_sound, "sound/fx/flames", 3);
  		sound.LoadSoundFX(58, "sound/fx/boss_lava_attack", 1);
  		sound.LoadSoundFX(id_king_voice_sound, "sound/fx/king_voice", 1);
  		
  		for (int i = 0; i < 2; i++)
  			sound.LoadSoundFX(id_zombie_teleport_sound + i, "sound/fx/zombie_teleport_" + (i + 1), 1);
      }  
		/// <summary>
		/// Builds the Spine renderer and the boss skeleton from the atlas and JSON at
		/// Content\boss\enemy_boss_&lt;castle&gt;, read by file path rather than through the
		/// content pipeline. Each skeleton starts in bind pose with "idle" looping. bossSkeleton2
		/// is assigned only for castles 3 and 5.
		/// </summary>
		void LoadBossModel()
		{
			spineRenderer = new SkeletonRenderer(GraphicsDevice);
			string name = "enemy_boss_" + actual_castle;
			Atlas atlas = new Atlas("Content\\boss\\" + name + ".atlas", new XnaTextureLoader(GraphicsDevice));
			SkeletonJson json = new SkeletonJson(atlas);

			bossSkeleton = new Skeleton(json.ReadSkeletonData("Content\\boss\\" + name + ".json"));
			bossSkeleton.SetSlotsToBindPose();
			bossAnimState = new AnimationState(new AnimationStateData(bossSkeleton.Data));
			bossAnimState.SetAnimation("idle", true);
			
			if (actual_castle == 3)
			{
				// Castle 3 reads the same JSON a second time. This gives the second boss its own
				// skeleton and animation state, so the two can animate independently.
				bossSkeleton2 = new Skeleton(json.ReadSkeletonData("Content\\boss\\" + name + ".json"));
				bossSkeleton2.SetSlotsToBindPose();
				bossAnimState2 = new AnimationState(new AnimationStateData(bossSkeleton2.Data));
				bossAnimState2.SetAnimation("idle", true);
			}
			// Castle 5 adds a head texture and a second skeleton built from a different atlas and
			// JSON set, enemy_boss_6.
			if (actual_castle == 5)
			{
				Cx.LoadTexture(id_enemy_knight_boss_head, "image/enemy_knight_boss_head");

				// 2 bodies with swords
				name = "enemy_boss_6";
				Atlas atlas2 = new Atlas("Content\\boss\\" + name + ".atlas", new XnaTextureLoader(GraphicsDevice));
				SkeletonJson json2 = new SkeletonJson(atlas2);
	
				bossSkeleton2 = new Skeleton(json2.ReadSkeletonData("Content\\boss\\" + name + ".json"));
				bossSkeleton2.SetSlotsToBindPose();
				bossAnimState2 = new AnimationState(new AnimationStateData(bossSkeleton2.Data));
				bossAnimState2.SetAnimation("idle", true);
			}
		}
		/// <summary>
		/// Loads the front-end assets once at start-up. These are the logo, title, menu
		/// backgrounds, all five intro screens, New Game+ icons, button glyphs, trial promo images
		/// and trophy plates. Sounds load after them, and SetMenuPhase(0) makes the first menu
		/// frame run the logo intro.
		/// </summary>
		protected override void LoadContent()
		{
			LoadInfoBar();
			
			// intro
			Cx.LoadTexture(id_mitavan_logo, "image/mitavan");
			Cx.LoadTexture(30, "image/sarah_1");
			
			// main menu
			LoadTitle();
			
			for (int i = 0; i < 4; i++)
				Cx.LoadTexture(id_menu_bk + i, "image/menu_bk_" + (i + 1));
			Cx.LoadTexture(17, "image/controls");
			
			Cx.LoadTexture(16, "image/base_tile");
			
			// intro screens
			for (int i = 1; i <= 5; i++)
				Cx.LoadTexture(id_level_intro + (i - 1), "image/level_intro_" + i);
			
			// new game plus icons
			for (int i = 1; i <= 7; i++)
				Cx.LoadTexture(51 + (i - 1), "image/newgameplus_" + i);
			// The locked icon takes slot 58, right after the seven New Game+ icons, which loop i =
			// 1..7 places in slots 51 to 57.
			Cx.LoadTexture(58, "image/newgameplus_locked");
			
			// button symbols
			Cx.LoadTexture(11, "image/button_A");
			Cx.LoadTexture(12, "image/button_B");
			Cx.LoadTexture(13, "image/button_X");
			Cx.LoadTexture(14, "image/button_Y");
			
			// trial promo
			Cx.LoadTexture(id_trial_overlay, "image/trial_promo_overlay");
			for (int i = 0; i < 4; i++)
				Cx.LoadTexture(23 + i, "image/trial_promo_" + (i + 1));
			
			// trophies
			Cx.LoadTexture(5, "image/trophy_info_plate");
			Cx.LoadTexture(6, "image/empty_dot");
			
			// sounds
			LoadSounds();
			
			// First menu to be displayed
			SetMenuPhase(0);
		}

		/// <summary>
		/// Saves on shutdown. Any exception is swallowed so unloading still finishes.
		/// </summary>
		protected override void UnloadContent()
		{
			try
			{
				RMS_UpdateSavedData();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Runs the pause menu and returns false only when Main Menu is chosen, which tells Update
		/// to leave the level. Entries are matched by the language index of their label, not by
		/// position: 5 is help, 27 is resume and 7 is main menu. While help is showing, A only
		/// closes it.
		/// </summary>
		bool MenuPause_Update()
		{
			MenuMain_ProcessInput();
			
			// select with A
			if (isActActivated(5, true))
			{
				sound.PlaySoundFX(2, false);
				
				if (DrawPause_ShowHelp)
					DrawPause_ShowHelp = false;
				else
				{
					int index = language.Index(menu_item[menu_item_selected]);
					if (index == 5) // help: show pause help
						DrawPause_ShowHelp = true;
					if (index == 27) // Resume
					{
						Cx.DeActivatePause();
						sound.ResumeMusic();
					}
					if (index == 7) // Main Menu
					{
						Cx.DeActivatePause();
						DrawInfoText_text = "";
						return false;
					}
				}
			}
			
			// exits with B
			if (isActActivated(6, true))
			{
				// B with help open closes the help, plays no sound and keeps the game paused.
				if (DrawPause_ShowHelp)
				{
					DrawPause_ShowHelp = false;
					return true;
				}
				sound.PlaySoundFX(2, false);
				Cx.DeActivatePause();
				sound.ResumeMusic();
			}
				
			return true;
		}

		/// <summary>
		/// Act 12 toggles pause. Losing window focus (IsActive false) also forces a pause. Pausing
		/// refreshes the castle map, pauses music and moves the selection to the first item. The
		/// return value is the pause state after the toggle.
		/// </summary>
		bool CheckPause()
		{
			if (Cx.Pause)
			{
				if (isActActivated(12, true))
				{
					Cx.DeActivatePause();
					sound.ResumeMusic();
				}
			}
			else if (isActActivated(12, true)
			         || !IsActive)
			{
				// in case game is deactivated or is paused, update castle map again
				UpdateCastleMap();
				Cx.ActivatePause();
				sound.PauseMusic();
				menu_item_selected = 0;
			}
			return Cx.Pause;
		}

		/// <summary>
		/// When the game is no longer a trial or the gamer cannot buy content, switches to the main
		/// menu; the rest of this frame still runs. Once fully faded in, act 7 opens the
		/// marketplace for the main pad.
		/// </summary>
		void MenuTrialPromo_Update()
		{
			// if player made a purchase, disable the trial promo
			if (!isDemoMode || !isPlayerAllowedToPurchaseContent())
			{
				MenuMain_SetItem();
				SetMenuPhase(3);
			}
			
			UpdateMenuBlend();
			
			// B quits the application, but only after menu_phase_counter passes
			// LEVEL_COMPLETED_DELAY_FRAMES.
			if (menu_blend == MAX_MENU_BLEND)
			{
				if (isActActivated(7, true))
				{
					Guide.ShowMarketplace(UpdateActs_main_pad);
				}
				
				if (isActActivated(6, true)
				    && menu_phase_counter > LEVEL_COMPLETED_DELAY_FRAMES)
				    	Exit();
			}
		}

		/// <summary>
		/// When condition holds in trial mode, shows language item 16 for 180 frames. Otherwise it
		/// clears the info text only if that text equals item 16 in upper case, so any other
		/// message stays.
		/// </summary>
		void SetNotAvailableInTrialInfoText(bool condition)
		{
			// show a warning if a feature is not available in trial mode, otherwise hide that warning
			bool delete = condition && isDemoMode;
			
			if (!delete)
				if (DrawInfoText_text.CompareTo(language.Item(16).ToUpper()) == 0)
					DrawInfoText_text = "";
			if (delete)
				SetInfoText(language.Item(16), 180, false);
		}
		
		/// <summary>
		/// Positions 0 and 1 are the music and sfx toggles (language 35 and 36), which
		/// MenuOptions_Update detects by position. Position 2 carries language item 5, which
		/// MenuOptions_ProcessCommand turns into the controls screen. menu_n_item ends at 3.
		/// </summary>
		void MenuOptions_SetItem()
		{
			int n = 0;
			
			// music and sfx on / off
			for (; n < 2; n++)
				menu_item[n] = language.Item(35 + n);
			
			// back
			menu_item[n] = language.Item(5);
			n++;
			
			// max items
			menu_n_item = n;
		}

		/// <summary>
		/// Trophy names sit at even language indices, 66, 68 and so on up to 88 for i = 11.
		/// </summary>
		void MenuShowTrophies_SetItem()
		{
			for (int i = 0; i < 12; i++)
				menu_item[i] = language.Item(66 + i * 2);
			menu_n_item = 12;
		}
		
		/// <summary>
		/// Unlocks the saved best completed level plus one. For example, a saved 2 shows labels 100
		/// to 102 on items 0 to 2 and the locked label 23 on items 3 to 6. MenuNewGamePlus_Update
		/// finds a locked entry by that index 23.
		/// </summary>
		void MenuNewGamePlus_SetItem()
		{
			menu_n_item = 7;
			
			int n_availables = GetSavedIntAtPos(SAVE_OFFSET_BEST_NEWGAME_COMPLETED) + 1;
			for (int i = 0; i < menu_n_item; i++)
				menu_item[i] = language.Item((i < n_availables) ? (100 + i) : 23);
		}
		
		/// <summary>
		/// Each frame, DrawTrophy_n follows the selection and DrawTrophy_counter is refilled to
		/// 180, so the trophy panel stays up. Leaving sets DrawTrophy_n to -1.
		/// </summary>
		void MenuShowTrophies_Update()
		{
			UpdateMenuBlend();
			
			if (menu_blend == MAX_MENU_BLEND)
			{
				MenuMain_ProcessInput();

				// back
				if (isActActivated(6, true))
				{
					sound.PlaySoundFX(4, false);
					SetMenuExitCode(1);
				}
			}
			
			DrawTrophy_n = menu_item_selected;
			DrawTrophy_counter = 180;
			
			// exit with back? Go to main menu but check the condition again since the fade out animation may have been interrupted by the player
			if (menu_exit_counter > 0 && menu_blend == 0)
			{
				SetMenuPhase(3);
				DrawTrophy_n = -1;
				MenuMain_SetItem();
			}
		}

		/// <summary>
		/// Exit code 2 means back and exit code 1 means start. The fade-out branch decides where to
		/// go once the blend reaches zero.
		/// </summary>
		void MenuNewGamePlus_Update()
		{
			UpdateMenuBlend();
			
			if (menu_blend == MAX_MENU_BLEND)
			{
				MenuMain_ProcessInput();

				// back
				if (isActActivated(6, true))
				{
					sound.PlaySoundFX(4, false);
					SetMenuExitCode(2);
				}
				
				// select with A
				if (isActActivated(5, true))
				{
					// A locked entry is one whose label maps back to language index 23. Pressing A
					// on it only plays the locked sound.
					bool newgame_locked = (language.Index(menu_item[menu_item_selected]).CompareTo(23) == 0);
					if (newgame_locked)
						sound.PlaySoundFX(3, false);
					else
					{
						sound.PlaySoundFX(2, false);
						SetMenuExitCode(1);
					}
				}
			}

			// exit with back? Go to main menu but check the condition again since the fade out animation may have been interrupted by the player
			if (menu_exit_counter > 0 && menu_blend == 0)
			{
				// On start, the selection maps to actual_newgame in the range 1 to 7. If a saved
				// game could still be continued, phase 5 asks for confirmation before anything is
				// overwritten; otherwise the game starts straight away.
				if (menu_exit_code == 2)
				{
					SetMenuPhase(3);
					MenuMain_SetItem();
					return;
				}
				
				actual_newgame = menu_item_selected + 1;
				
				if (isContinueGameAllowed())
				{
					SetMenuPhase(5);
					return;
				}
				
				StartNewGame();
			}
		}
		
		// common update for menus that show information and can exit with back
		void MenuShowGeneric_Update()
		{
			UpdateMenuBlend();
			
			if (menu_blend == MAX_MENU_BLEND)
			{
				MenuMain_ProcessInput();

				// back
				if (isActActivated(6, true))
				{
					sound.PlaySoundFX(4, false);
					SetMenuExitCode(1);
				}
			}

			// exit with back? Go to main menu but check the condition again since the fade out animation may have been interrupted by the player
			if (menu_exit_counter > 0 && menu_blend == 0)
			{
				SetMenuPhase(3);
				MenuMain_SetItem();
			}
		}
		
		/// <summary>
		/// MenuShowControls_Update_isGameStartAllowed decides two things: whether A starts the
		/// game, and where back leads. With it set, back returns to the main menu; without it, back
		/// returns to options (phase 12), which is the case MenuOptions_ProcessCommand sets up.
		/// </summary>
		void MenuShowControls_Update()
		{
			UpdateMenuBlend();
			
			if (menu_blend == MAX_MENU_BLEND)
			{
				MenuMain_ProcessInput();

				// back
				if (isActActivated(6, true))
				{
					sound.PlaySoundFX(4, false);
					SetMenuExitCode(2);
				}
				
				// select with A - only when the game can be started from here
				if (MenuShowControls_Update_isGameStartAllowed)
					if (isActActivated(5, true))
					{
						sound.PlaySoundFX(2, false);
						SetMenuExitCode(1);
					}
			}
			
			// exit with back? Go to main menu but check the condition again since the fade out animation may have been interrupted by the player
			if (menu_exit_counter > 0 && menu_blend == 0)
			{
				if (menu_exit_code == 2)
				{
					if (MenuShowControls_Update_isGameStartAllowed)
					{
						SetMenuPhase(3);
						MenuMain_SetItem();
					}
					else
					{
						SetMenuPhase(12);
						MenuOptions_SetItem();
					}
					return;
				}
				
				// Starting from the controls screen always begins at castle 0.
				actual_castle = 0;
				BeginGame();
			}
		}
		
		/// <summary>
		/// Runs after the options fade-out with exit code 1. Only language index 5 does anything:
		/// it opens the controls screen with game start disabled.
		/// </summary>
		void MenuOptions_ProcessCommand()
		{
			string name = menu_item[menu_item_selected];
			int index = language.Index(name);

			// controls
			if (index == 5)
			{
				MenuShowControls_Update_isGameStartAllowed = false;
				SetMenuPhase(11);
				return;
			}
		}
		
		void MenuOptions_Update()
		{
			UpdateMenuBlend();
			
			if (menu_blend == MAX_MENU_BLEND)
			{
				MenuMain_ProcessInput();

				// select with A
				if (isActActivated(5, true))
				{
					// Item 0 toggles music and starts or stops the title track at once. Item 1
					// toggles sound effects. Neither sets an exit code, so the menu stays open.
					if (menu_item_selected == 0)
					{
						// swap music on/off
						SetMusicStatus(!sound.isPlayMusicAllowed);
						
						// a bit if a hack to start/stop music
						if (sound.isPlayMusicAllowed)
							sound.PlayMusic(1, true);
						else
							sound.StopMusic();
					}
					else if (menu_item_selected == 1)
					{
						// swap sfx on/off
						SetSfxStatus(!sound.isPlaySoundFXAllowed);
					}
					else
					{
						sound.PlaySoundFX(2, false);
						SetMenuExitCode(1);
					}
				}

				// back
				if (isActActivated(6, true))
				{
					// Back writes the current settings to the save data before fading out.
					sound.PlaySoundFX(4, false);
					SetMenuExitCode(2);
					RMS_UpdateSavedData();
				}
			}
			
			// exit with back? Go to main menu but check the condition again since the fade out animation may have been interrupted by the player
			if (menu_exit_counter > 0 && menu_blend == 0)
			{
				// Exit code 1 comes only from the third item; any other code returns to the main
				// menu.
				if (menu_exit_code == 1)
				{
					MenuOptions_ProcessCommand();
					return;
				}
				
				SetMenuPhase(3);
				MenuMain_SetItem();
			}
		}

		/// <summary>
		/// Resets to castle 0, writes 0 through SetSavedIntAtPos with 132 and with 120, and enters
		/// the game.
		/// </summary>
		void StartNewGame()
		{
			actual_castle = 0;
			SetSavedIntAtPos(0, 132);		// not required, only to be sure
			SetSavedIntAtPos(0, 120);		// not required, only to be sure
			BeginGame();
		}
		
		/// <summary>
		/// Reached from New Game+ when a continue exists. Act 7 confirms and starts a new game;
		/// back returns to the main menu without starting.
		/// </summary>
		void MenuDeleteSaveConfirm_Update()
		{
			UpdateMenuBlend();
			
			if (menu_blend == MAX_MENU_BLEND)
			{
				MenuMain_ProcessInput();

				// back
				if (isActActivated(6, true))
				{
					sound.PlaySoundFX(4, false);
					SetMenuExitCode(2);
				}
				
				// confirm
				if (isActActivated(7, true))
				{
					sound.PlaySoundFX(2, false);
					SetMenuExitCode(1);
				}
			}
			
			// exit with back? Go to main menu but check the condition again since the fade out animation may have been interrupted by the player
			if (menu_exit_counter > 0 && menu_blend == 0)
			{
				if (menu_exit_code == 1)
				{
					StartNewGame();
					return;
				}
				
				SetMenuPhase(3);
				MenuMain_SetItem();
			}
		}

		/// <summary>
		/// app_counter counts every frame, including frames spent behind the Guide.
		/// </summary>
		protected override void Update(GameTime gameTime)
		{
			app_counter++;
			
			// While the system Guide is open, only the pause check runs, so an in-game Guide
			// forces a pause. isDemoMode is refreshed only on frames where the Guide is hidden.
			if (Guide.IsVisible)
			{
				if (game_phase > -1)
					CheckPause();
				
				// don't update game
				base.Update(gameTime);
				return;
			}
			else
				isDemoMode = Guide.IsTrialMode;
			
			UpdateActs();

			sound.UpdateVolumeMusic();
			
			// regular update
			if (game_phase > -1)
			{
				CheckPause();
				
				bool exit_to_menu = false;
				
				// ignore update when the player is deliberately paused
				if (!Cx.Pause)
				{
					// A false return ends the current level. With demo_quit_counter at 0 or more,
					// play returns to the menu. If actual_castle is above 5, play also returns to
					// the menu and actual_castle resets to 1. Otherwise progress is saved and
					// BeginGame loads the next castle.
					if (!UpdateGamePhasesWithFFWD())
					{
						// demo expired
						if (demo_quit_counter >= 0)
							exit_to_menu = true;
						// castle completed!
						else if (actual_castle > 5)
						{
							exit_to_menu = true;
							actual_castle = 1;
						}
						else
						{
							// level complete: this saves the new level automatically, even if player exits the game
							try
							{
								RMS_UpdateSavedData();
							}
							catch (Exception)
							{
							}
							
							// next level
							BeginGame();
						}
					}
				}
				else
					if (!MenuPause_Update())
					{
						// back has been pressed, return to main menu
						exit_to_menu = true;
					}
				
				// out of the game area
				if (exit_to_menu)
				{
					// Leaving a level keeps actual_castle at 1 or more. It goes to the trial promo
					// only when demo_quit_counter is above 0, so a counter of exactly 0 lands on
					// the main menu. It then saves, restarts the title music at full volume, opens
					// the curtain and reloads the title.
					if (actual_castle < 1)
						actual_castle = 1;
					
					// clean up map and entities
					SetGamePhase(-1);

					// return to trial promo or main menu
					SetMenuPhase((demo_quit_counter > 0) ? 10 : 3);
					
					// clean background
					DrawMapBackground_x = 0;
					
					// save progress
					try
					{
						RMS_UpdateSavedData();
					}
					catch (Exception)
					{
					}
					
					sound.StopMusic();
					sound.StopSoundFX(9);
					
					// fade in
					sound.SetVolumeMusic(1f);
					sound.PlayMusic(1, true);
					
					DrawCurtain_value = 0;
					DrawCurtain_target = 0;

					LoadTitle();
				}
			}
			
			// intro / menu
			else
			{
				// menu_exit_counter is -1 while no exit is in progress. Once it is 0 or more it
				// counts up each frame, and UpdateMenuBlend turns that count into the fade-out.
				menu_phase_counter++;
				if (menu_exit_counter >= 0)
					menu_exit_counter++;

				// Phase 2 has no case, so nothing updates while the storage selector is open until
				// GetDeviceCallback moves to phase 3.
				switch (menu_phase)
				{
					case 0: // Logo
						UpdateLogoIntro();
						break;
					case 1: // Intro
						UpdateIntro();
						break;
					case 3: // menu state
						MenuMain_Update();
						break;
					case 10: // trial promo / demo
						MenuTrialPromo_Update();
						break;
					case 9:
						MenuShowTrophies_Update();
						break;
					case 13:
						MenuShowGeneric_Update();
						break;
					case 11:
						MenuShowControls_Update();
						break;
					case 12:
						MenuOptions_Update();
						break;
					case 5:
						MenuDeleteSaveConfirm_Update();
						break;
					case 4:
						MenuNewGamePlus_Update();
						break;
				}
			}
			
			base.Update(gameTime);
		}

		/// <summary>
		/// Runs when the storage selector closes. If loading the save fails, the device is cleared,
		/// and a null device shows language item 13 for 120 frames. The title is then reloaded for
		/// the gamertag, the main menu opens, and its items are rebuilt so Continue matches the
		/// loaded data.
		/// </summary>
		void GetDeviceCallback(IAsyncResult result)
		{
			Cx.storage_device = StorageDevice.EndShowSelector(result);
			try
			{
				RMS_LoadSavedData();
			}
			catch (Exception)
			{
				Cx.storage_device = null;
			}
			
			if (Cx.storage_device == null)
				SetInfoText(language.Item(13), 120, true);
				
			// also prepare title to have a new gamertag
			LoadTitle();
			SetMenuPhase(3);
			
			// to refresh "continue" feature
			MenuMain_SetItem();
		}

		/// <summary>
		/// Returns false when no gamer is signed in on the main pad.
		/// </summary>
		bool isPlayerAllowedToPurchaseContent()
		{
			SignedInGamer player = Gamer.SignedInGamers[UpdateActs_main_pad];
			return (player == null) ? false : player.Privileges.AllowPurchaseContent;
		}
		
		/// <summary>
		/// Builds a list of five to seven entries. New game, grimoire, options, about and exit are
		/// always present; Continue and the trial entry appear only when their conditions hold.
		/// Positions therefore shift between runs. The new-game label is language 3 until some New
		/// Game+ level is completed, then language 4.
		/// </summary>
		void MenuMain_SetItem()
		{
			int n = 0;

			// continue
			if (isContinueGameAllowed())
			{
				menu_item[n] = language.Item(2);
				n++;
			}
			
			// start new game / New Game+
			menu_item[n] = language.Item((GetSavedIntAtPos(SAVE_OFFSET_BEST_NEWGAME_COMPLETED) == 0) ? 3 : 4);
			n++;
			
			// grimoire
			menu_item[n] = language.Item(8);
			n++;
			
			// options
			menu_item[n] = language.Item(6);
			n++;
			
			// trial only item
			if (isDemoMode && player_gamertag != null && isPlayerAllowedToPurchaseContent())
			{
				menu_item[n] = language.Item(id_mitavan_logo);
				n++;
			}

			// about
			menu_item[n] = language.Item(34);
			n++;
			
			// exit
			menu_item[n] = language.Item(7);
			n++;
			
			menu_n_item = n;
		}
		
		/// <summary>
		/// Plays a scripted timeline keyed to menu_phase_counter. At frame 1 the logo is placed at
		/// (320, 180), and at frame 30 the voice-over plays. From frame 220 the walking character
		/// appears. When the counter passes SHOW_LOGO_DELAY_FRAMES, the title music starts and the
		/// intro follows at full blend.
		/// </summary>
		void UpdateLogoIntro()
		{
			if (menu_phase_counter > SHOW_LOGO_DELAY_FRAMES)
			{
				sound.PlayMusic(1, true);
				SetMenuPhase(1);
				
				menu_blend = MAX_MENU_BLEND;
				return;
			}
			
			int frame = menu_phase_counter;
			
			if (frame == 1)
			{
				UpdateLogoIntro_logo = new Entity();
				UpdateLogoIntro_logo.x = 320;
				UpdateLogoIntro_logo.y = 180;
			}
			
			if (frame == 30)
				PlayVoiceOver(10);
			
			// From here on, frame counts from counter 220. For example, counter 308 is frame 88,
			// where the walk in stops.
			frame -= 220;
			
			if (frame < 0) return;
			
			// start show
			if (frame == 0)
				UpdateLogoIntro_sarah = new Entity();
				
			Entity logo = UpdateLogoIntro_logo;
			Entity sarah = UpdateLogoIntro_sarah;
				
			if (frame == 0)
			{
				sarah.init
				 (
					1,
					-30, 307, 4, 0
				    , 30 // width
        			, 0 // height
			        , 0, -1
				 );
				
				sarah.set_status(Entity.WALKING);
			}
			sarah.x += sarah.vx;
			// Footstep cadence is 36 divided by the absolute walking speed. At vx 4 a step plays
			// every 9 frames, at vx 6 every 6 frames, and at vx -1 every 36 frames.
			if (sarah.status == Entity.WALKING && menu_phase_counter % (36f / System.Math.Abs(sarah.vx)) == 0)
				sound.PlaySoundFX(23, false);
			
			if (frame == 88)
			{
				sarah.set_status(Entity.IDLING);
				sarah.vx = 0;
			}

			if (frame == 180)
				sarah.set_status(Entity.PICKING);

			if (frame == 210)
			{
				sarah.son = 1;
				sarah.set_status(Entity.IDLING);

				sound.PlaySoundFX(id_sarah_jump_sound, false);
				sound.PlaySoundFX(21, false);
			}
			
			if (frame == 240)
			{
				sarah.vx = -1;
				sarah.isLeftFacing = true;
				sarah.set_status(Entity.WALKING);
			}
			
			// frame now counts from counter 520. The throw happens at 520, the logo launches at
			// 526, and the walk back starts at 557.
			frame -= 300;
			
			if (frame == 0)
			{
				sarah.vx = 0;
				sarah.set_status(Entity.THROWING);

				sound.PlaySoundFX(18, false);
			}

			if (frame == 6)
			{
				// fly
				sarah.son = -1;
				// The logo flies as a projectile. vy starts at -6 and gains 0.45 per frame, so it
				// rises for about 13 frames and then falls, while moving 4 pixels left each frame.
				logo.vy = -6;
				logo.vx = -4;
				logo.start_x = logo.x;
			}
			if (frame > 0)
			{
				logo.x += logo.vx;
				logo.y += logo.vy;
				logo.vy += 0.45f;
			}
			
			// return to the castle
			if (frame == 37)
			{
				sarah.isLeftFacing = false;
				sarah.vx = 6;
				sarah.set_status(Entity.WALKING);
			}
			
			// enter castle!
			if (frame == 110)
			{
				sarah.vx = 0;
			}
			
			// Until the throw sets son to -1, the logo rides 165 pixels (11 * 15) above the
			// character.
			if (sarah.son != -1)
			{
				logo.x = sarah.x;
				logo.y = sarah.y - 11 * 15;
			}
			
			// regular updates
			sarah.status_counter++;
		}

		/// <summary>
		/// Music fades in over 300 frames; counter 150 gives volume 0.5. Input is ignored before
		/// INTRO_DELAY_MIN_FRAMES. At counter 1730 the storage selector opens, unless the Guide is
		/// already visible.
		/// </summary>
		void UpdateIntro()
		{
			sound.SetVolumeMusic(Math.Min(1f, menu_phase_counter / 300f));
		
			if (menu_phase_counter < INTRO_DELAY_MIN_FRAMES)
				return;
			
			// Update adds one to the counter every frame, so subtracting one here holds it steady
			// at INTRO_DELAY_MAX_FRAMES.
			if (menu_phase_counter == INTRO_DELAY_MAX_FRAMES)
				menu_phase_counter--; // keeps a stable frame counter

			// The skip press is ignored on the first input pass. Otherwise it jumps the counter to
			// INTRO_DELAY_MAX_FRAMES.
			if (isActActivated(12, false) && !UpdateActs_first_exec)
				menu_phase_counter = INTRO_DELAY_MAX_FRAMES;

			if (menu_phase_counter == 1730)
			{
				SetMenuPhase(2);
					
				if (!Guide.IsVisible)
				{
					Cx.storage_device = null;
					Cx.storage_state_obj = "GetDevice for any player";
					StorageDevice.BeginShowSelector(new AsyncCallback(GetDeviceCallback), Cx.storage_state_obj);
				}
			}
			
		}
		
		/// <summary>
		/// Fade-in adds 150 per phase frame, up to MAX_MENU_BLEND. Fade-out removes 200 per exit
		/// frame, down to 0. Menus read input only at exactly MAX_MENU_BLEND, and they change phase
		/// only at 0 with an exit in progress.
		/// </summary>
		void UpdateMenuBlend()
		{
			// fade in
			if (menu_exit_counter == -1)
			{
				menu_blend = Math.Min(MAX_MENU_BLEND, (float)(menu_phase_counter * 150));
				return;
			}
			
			// fade out
			menu_blend = Math.Max(0f, MAX_MENU_BLEND - menu_exit_counter * 200);
		}

		/// <summary>
		/// Acts 4 or 2 move to the next item and acts 3 or 1 to the previous one, wrapping at both
		/// ends. The method returns true when the selection moved. menu_n_item must be above zero,
		/// or the modulo throws DivideByZeroException.
		/// </summary>
		bool MenuMain_ProcessInput()
		{
			// next item
			if (isActActivated(4, true) || isActActivated(2, true))
			{
				menu_item_selected = (menu_item_selected + 1) % menu_n_item;
				sound.PlaySoundFX(1, false);
				return true;
			}
			
			// previous item
			if (isActActivated(3, true) || isActActivated(1, true))
			{
				// With three items, "previous" from 0 uses 3 - 1 and lands on 2, and "next" from 2
				// uses (2 + 1) % 3 and lands on 0.
				menu_item_selected = ((menu_item_selected > 0) ? menu_item_selected : menu_n_item) - 1;
				sound.PlaySoundFX(1, false);
				return true;
			}
			
			return false;

		}

   }
}
