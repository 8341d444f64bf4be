/*
 * Holds the game-wide constants, the shared state fields and the start-up, sign-in and gamepad
 * input code for the console build of MainPRG. The constructor creates the canvas, language and
 * sound helpers and registers the gamer-services component and sign-in handlers. Initialize then
 * calls InitApp, which fills the entity pools before XNA's base initialization runs. Each frame
 * UpdateActs picks a main pad, polls it and turns its buttons into edge-triggered flags in
 * acts_state; isActActivated reads and optionally consumes those flags. If the tracked player
 * signs in or out mid-game, the handlers force GAME_OVER. SetGamePhase and SetMenuPhase reset the
 * counters that the phase logic runs on.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

namespace AmazingPrincessSarah
{
    public partial class MainPRG : Game
    {
        #region Static Constants
        private const float MAX_MENU_BLEND = 10000; // max blend index for main menu images, to translate image opacity level

        /// <summary>
        /// Item style flags are distinct powers of two, so several can be OR-ed into one value,
        /// e.g. ITEM_LEFT_ALIGNED | ITEM_DARKENED = 5.
        /// </summary>
        private const int ITEM_LEFT_ALIGNED = 1;
        private const int ITEM_RIGHT_ALIGNED = 2;
        private const int ITEM_DARKENED = 4;
        private const int ITEM_EVIDENCED = 8;
        private const int ITEM_LOCKED = 16;

        private const int SAVE_OFFSET_IS_MUSIC_ON = 32; // Constants for the posisions of each items inside the saving file
        private const int SAVE_OFFSET_IS_SFX_ON = 33;
        /// <summary>
        /// From here on the offsets step by 4 bytes (116, 120, … 160), which fits 32-bit fields,
        /// while the music and sfx switches above use one byte each at 32 and 33.
        /// </summary>
        private const int SAVE_OFFSET_BEST_NEWGAME_COMPLETED = 116;
        private const int SAVE_OFFSET_LAST_CASTLE_COMPLETED = 120;
        private const int SAVE_OFFSET_EXP_LEVEL = 124;
        private const int SAVE_OFFSET_EXP_POINTS = 128;
        private const int SAVE_OFFSET_INSTANT_SAVE_STATUS = 132;
        private const int SAVE_OFFSET_INSTANT_SAVE_NEWGAME_N = 136;
        private const int SAVE_OFFSET_INSTANT_SAVE_POS_X = 140;
        private const int SAVE_OFFSET_INSTANT_SAVE_POS_Y = 144;
        private const int SAVE_OFFSET_INSTANT_SAVE_ELAPSED_TIME = 148;
        private const int SAVE_OFFSET_INSTANT_SAVE_KILLED_ENEMIES = 152;
        private const int SAVE_OFFSET_INSTANT_SAVE_PARTIAL_EXP_POINTS = 156;
        private const int SAVE_OFFSET_INSTANT_SAVE_MAP_TILES_DISCOVERED = 160;

        private const int MENU_SPACING = 32;

        /// <summary>
        /// Trophy indices run 0 to 11, so MAX_TROPHIES is their count and a valid index is always
        /// below it.
        /// </summary>
        private const int TROPHY_THANK_YOU_FOR_WATCHING = 0;
        private const int TROPHY_PRINCESS_SAVE_THE_KING = 1;
        private const int TROPHY_THE_REAL_PEACEWALKER = 2;
        private const int TROPHY_WHAT_A_HEALTHY_GIRL = 3;
        private const int TROPHY_KILL_YOURSELF = 4;
        private const int TROPHY_THAT_WAS_REALLY_CLOSE = 5;
        private const int TROPHY_LETS_HAVE_A_QUICKIE = 6;
        private const int TROPHY_COMBO_KILL = 7;
        private const int TROPHY_WHAT_A_LOVELY_LEVEL = 8;
        private const int TROPHY_SLAP_THAT_FATTY_SLUT = 9;
        private const int TROPHY_THE_GREAT_KILLER_VAMPIRE = 10;
        private const int TROPHY_DESTROY_THE_EVIL = 11;
        private const int MAX_TROPHIES = 12;

        /// <summary>
        /// NO_GAME is the only negative game phase, so the sign-in handlers use game_phase &gt;
        /// NO_GAME to mean a game is running.
        /// </summary>
        private const int NO_GAME = -1;
        private const int GAME_LEVEL_INTRO = 0;
        private const int GAME_LEVEL_MIDDLE = 1;
        private const int GAME_EXP_LEVEL_UP = 2;
        private const int GAME_CUTSCENE = 3;
        private const int GAME_LEVEL_FAILED = 4;
        private const int GAME_LEVEL_EXITING = 5;
        private const int GAME_LEVEL_COMPLETED = 6;
        private const int GAME_OVER = 7;

        /// <summary>
        /// Menu phase values go into menu_phase through SetMenuPhase; NO_MENU is negative and lies
        /// outside the range of every real menu id.
        /// </summary>
        private const int NO_MENU = -16;
        private const int MENU_SHOW_LOGO = 0;
        private const int MENU_INTRO = 1;
        private const int MENU_LOAD_SAVE = 2; //last checkpoint or start as new game
        private const int MENU_MAIN = 3;
        private const int MENU_NEWGAME_PLUS = 4;
        private const int MENU_DELETE_SAVE_CONFIRM = 5;
        private const int MENU_SHOW_TROPHIES = 9;
        private const int MENU_TRIAL_PROMO = 10;
        private const int MENU_SHOW_CONTROLS = 11;
        private const int MENU_OPTIONS = 12;
        private const int MENU_SHOW_CREDITS = 13;

        /// <summary>
        /// Exit codes are set through SetMenuExitCode; SetMenuPhase resets the code to
        /// MENU_EXIT_NULL.
        /// </summary>
        private const int MENU_EXIT_NULL = 0;
        private const int MENU_EXIT_OK = 1;
        private const int MENU_EXIT_BACK = 2;

        /// <summary>
        /// These delays are counted in frames, not in time units.
        /// </summary>
        private const int INTRO_DELAY_MIN_FRAMES = 520;
        private const int INTRO_DELAY_MAX_FRAMES = 1720;

        private const int SHOW_LOGO_DELAY_FRAMES = 660;
        private const int SHOW_TROPHY_DELAY_FRAMES = 360;
        private const int EXP_LEVEL_UP_DELAY_FRAMES = 180;
        private const int OVERLAY_TEXT_DELAY_FRAMES = 180;

        private const int MAX_CASTLES = 5;
        private const int MAX_STAGES = 3;

        private const int MAX_PRINCESS_CURSE_COUNTER = 9000;

        /// <summary>
        /// New-game-plus modes are numbered from 1, so MAX_NEWGAMEPLUS equals the last mode (7)
        /// rather than a count.
        /// </summary>
        private const int NEWGAMEPLUS_NORMAL = 1;
        private const int NEWGAMEPLUS_ANGRY = 2;
        private const int NEWGAMEPLUS_DRUNK = 3;
        private const int NEWGAMEPLUS_CURSED = 4;
        private const int NEWGAMEPLUS_BAT = 5;
        private const int NEWGAMEPLUS_NATURIST = 6;
        private const int NEWGAMEPLUS_VAMPIRE = 7;
        private const int MAX_NEWGAMEPLUS = 7;

        private const int LEVEL_INTRO_DELAY_FRAMES = 240;
        private const int LEVEL_COMPLETED_DELAY_FRAMES = 960;
        private const int GAME_COMPLETED_DELAY_FRAMES = 1320;
        private const int LEVEL_FAILED_DELAY_FRAMES = 240;

        private const float GRAVITY = 0.3f;
        private const float MAX_GRAVITY = 12;

        /// <summary>
        /// Sizes of the entity and static_entity pools; InitApp allocates every slot up front.
        /// </summary>
        private const int MAX_ENTITIES = 1300;
        private const int MAX_STATIC_ENTITIES = 2500;

        /// <summary>
        /// Each entity type is a single bit, from bit 0 up to bit 30, so every value stays a
        /// positive int and types can be combined into masks, e.g. SKELETON | ZOMBIE = 0x30. NULL
        /// is zero and matches no mask.
        /// </summary>
        private const int ENTITY_TYPE_NULL = 0x0;
        private const int ENTITY_TYPE_SARAH = 0x1;
        private const int ENTITY_TYPE_SARAH_SWORD = 0x2;
        private const int ENTITY_TYPE_SEEDER_BLOCK = 0x4;
        private const int ENTITY_TYPE_AOE_DAMAGE = 0x8;
        private const int ENTITY_TYPE_SKELETON = 0x10;
        private const int ENTITY_TYPE_ZOMBIE = 0x20;
        private const int ENTITY_TYPE_ARCHER = 0x40;
        private const int ENTITY_TYPE_ARROW = 0x80;
        private const int ENTITY_TYPE_BAT = 0x100;
        private const int ENTITY_TYPE_BOMBERBEAST = 0x200;
        private const int ENTITY_TYPE_BOMB = 0x400;
        private const int ENTITY_TYPE_FIRE_ELEMENTAL = 0x800;
        private const int ENTITY_TYPE_FLAME = 0x1000;
        private const int ENTITY_TYPE_FATTY = 0x2000;
        private const int ENTITY_TYPE_DEMONETTE = 0x4000;
        private const int ENTITY_TYPE_PHANTOM_ARMOUR = 0x8000;
        private const int ENTITY_TYPE_GHOST = 0x10000;
        private const int ENTITY_TYPE_STALACTITE = 0x20000;
        private const int ENTITY_TYPE_SPIKES = 0x40000;
        private const int ENTITY_TYPE_BOSS = 0x80000;
        private const int ENTITY_TYPE_MOVING_PLATFORM = 0x100000;
        private const int ENTITY_TYPE_SAVE_STATUE = 0x200000;
        private const int ENTITY_TYPE_POINTS = 0x400000;
        private const int ENTITY_TYPE_BONUS = 0x800000;
        private const int ENTITY_TYPE_MAP_EXIT = 0x1000000;
        private const int ENTITY_TYPE_TRIGGER = 0x2000000;
        private const int ENTITY_TYPE_OBJECT = 0x4000000;
        private const int ENTITY_TYPE_THROWABLE = 0x8000000;
        private const int ENTITY_TYPE_WATER = 0x10000000;
        private const int ENTITY_TYPE_PARTICLE = 0x20000000;
        private const int ENTITY_TYPE_ACTOR = 0x40000000;

        /// <summary>
        /// Actor subtypes use their own numbering space, separate from the entity type bits above.
        /// </summary>
        private const int ACTOR_SUBTYPE_KING = 0x10;
        private const int ACTOR_SUBTYPE_LILITH = 0x20;


        /// <summary>
        /// Points subtypes are plain sequential codes 1 to 6, not bit flags like the particle and
        /// platform subtypes.
        /// </summary>
        private const int POINTS_SUBTYPE_ENEMY_DAMAGE = 0x1;
        private const int POINTS_SUBTYPE_HEAL = 0x2;
        private const int POINTS_SUBTYPE_SARAH_DAMAGE = 0x3;
        private const int POINTS_SUBTYPE_SARAH_CRIT = 0x4;
        private const int POINTS_SUBTYPE_EXP = 0x5;
        private const int POINTS_SUBTYPE_COMBO = 0x6;

        private const int BONUS_SUBTYPE_FLOATING_HEART = 0x1;
        private const int BONUS_SUBTYPE_ENERGY = 0x2;

        private const int THROWABLE_SUBTYPE_CHAIR_LEFT = 0x10;
        private const int THROWABLE_SUBTYPE_CHAIR_RIGHT = 0x20;
        private const int THROWABLE_SUBTYPE_CLOCK = 0x40;
        private const int THROWABLE_SUBTYPE_TABLE = 0x80;
        private const int THROWABLE_SUBTYPE_WARDROBE = 0x100;

        /// <summary>
        /// Particle subtypes are single bits, 0x1 through 0x100.
        /// </summary>
        private const int PARTICLE_SUBTYPE_HIT = 0x1;
        private const int PARTICLE_SUBTYPE_SMOKE = 0x2;
        private const int PARTICLE_SUBTYPE_WATER = 0x4;
        private const int PARTICLE_SUBTYPE_BLOOD = 0x8;
        private const int PARTICLE_SUBTYPE_SNOW = 0x10;
        private const int PARTICLE_SUBTYPE_EARTH = 0x20;
        private const int PARTICLE_SUBTYPE_FIRE = 0x40;
        private const int PARTICLE_SUBTYPE_SAVE_STATUE_SPARK = 0x80;
        private const int PARTICLE_SUBTYPE_WALL_FRAGMENT = 0x100;

        /// <summary>
        /// Platform behaviours are single bits, so one subtype value can carry more than one of
        /// them.
        /// </summary>
        private const int MOVING_PLATFORM_SUBTYPE_X = 0x1;
        private const int MOVING_PLATFORM_SUBTYPE_Y = 0x2;
        private const int MOVING_PLATFORM_SUBTYPE_DISAPPEARING = 0x4;
        private const int MOVING_PLATFORM_SUBTYPE_TRIGGERED = 0x8;
        #endregion

        #region Sound
        /// <summary>
        /// Music ids and sound-effect ids are separate numbering spaces that both start at 1, so
        /// which sound an id means depends on the MSound call it is passed to.
        /// </summary>
        private const int id_start_music = 1;
        private const int id_ingame_music = 2;
        private const int id_boss_music = 3;
        private const int id_intro_music = 5;

        private const int id_menu_move_sound = 1;
        private const int id_menu_OK_sound = 2;
        private const int id_menu_LOCKED_sound = 3;
        private const int id_menu_BACK_sound = 4;
        private const int id_level_up_sound = 5;
        private const int id_levelend_sound = 9;
        private const int id_mitavan_sound = 10;
        private const int id_enemy_bounce_A_sound = 11;
        private const int id_enemy_bounce_B_sound = 12;
        private const int id_sarah_wound_sound = 14;
        private const int id_sarah_throw_sound = 17;
        private const int id_sarah_jump_sound = 20;
        private const int id_sarah_step_sound = 23;
        private const int id_sarah_die_sound = 25;
        private const int id_heart_generated_sound = 26;
        private const int id_heart_taken_sound = 28;
        private const int id_ambush_sound = 30;
        private const int id_level_result_tick_sound = 31;
        private const int id_level_result_stonk_sound = 32;
        private const int id_game_saved_sound = 33;
        private const int id_crystal_broken_sound = 34;
        private const int id_zombie_impact_sound = 35;
        private const int id_bomb_explosion_sound = 36;
        private const int id_enemy_impact_when_thrown_sound = 37;
        private const int id_sword_hitting_sound = 38;
        private const int id_knight_parries_sound = 41;
        private const int id_combo_sound = 42;
        private const int id_arrow_thrown_sound = 47;
        private const int id_trigger_activated_sound = 48;
        private const int id_stalactite_breaks_sound = 49;
        private const int id_enemy_charging_sound = 50;
        private const int id_demonette_help_sound = 51;
        private const int id_boss_step_heavy_sound = 54;
        private const int id_boss_step_light_sound = 55;
        private const int id_tile_explosion_sound = 56;
        private const int id_flames_sound = 57;
        private const int id_boss_lava_attack_sound = 58;
        private const int id_king_voice_sound = 59;
        private const int id_zombie_teleport_sound = 60;
        #endregion

        #region ImgId
        private const int id_trophy_info_plate = 5;
        private const int id_empty_dot = 6;
        private const int id_info_bar = 7;
        private const int id_title = 8;
        private const int id_button = 11;
        private const int id_mitavan_logo = 15;

        /// <summary>
        /// This is the only public image id; the others are private to the class.
        /// </summary>
        public const int id_base_tile = 16;

        private const int id_controls = 17;
        private const int id_menu_bk = 18;
        private const int id_trial_overlay = 22;
        private const int id_trial_promo = 23;
        private const int id_trigger = 27;
        private const int id_level_up = 28;
        private const int id_save_statue = 29;
        private const int id_sarah = 30;
        private const int id_chara_level = 32;
        private const int id_screen_corners = 33;
        private const int id_pick_sign = 34;
        private const int id_num_small = 35;
        private const int id_num_medium = 36;
        private const int id_num_large = 37;
        private const int id_health = 38;

        private const int id_object_background = 40;
        private const int id_level_completed = 43;
        private const int id_game_over = 44;
        private const int id_level_intro = 45;
        private const int id_heart = 50;
        private const int id_newgameplus_image = 51;
        private const int id_newgameplus_locked = 58;
        private const int id_castle_map_cursor = 67;
        private const int id_castle_small_rtt = 68;
        private const int id_map_tile = 70;
        private const int id_map_background = 71;
        private const int id_particle_hit = 81;
        private const int id_particle_smoke = 82;
        private const int id_particle_water = 83;
        private const int id_water = 84;
        private const int id_particle_snow = 86;
        private const int id_particle_fire = 87;
        private const int id_particle_save_statue_spark = 88;
        private const int id_lava = 89;
        private const int id_throwable = 90;

        private const int id_enemy_skeleton = 120;
        private const int id_enemy_zombie = 124;
        private const int id_enemy_archer = 128;
        private const int id_arrow = 132;
        private const int id_enemy_bat = 136;
        private const int id_enemy_bomberbeast = 140;
        private const int id_enemy_bomb = 144;
        private const int id_enemy_fire_elemental = 148;
        private const int id_enemy_flame = 152;
        private const int id_enemy_fatty = 156;
        private const int id_enemy_demonette = 160;
        private const int id_enemy_phantom_armour = 164;
        private const int id_enemy_ghost = 168;
        private const int id_enemy_stalactite = 191;
        private const int id_enemy_spikes = 195;
        private const int id_enemy_boss = 198;
        private const int id_enemy_knight_boss_head = 199;
        private const int id_king = 200;
        private const int id_enemy_lilith = 201;

        private const int id_castle_large_rtt_base = 210;
        #endregion

        // ACTS ID
        private const int ACT_LEFT = 1;
        /// <summary>
        /// Act ids index acts_state, which has MAX_ACT (13) slots. JUMP and OK share 5, and FIRE
        /// and BUY share 7, so each pair is the same button. Slots 0 and 9 have no constant;
        /// UpdateActs_Single returns false for them.
        /// </summary>
        private const int ACT_RIGHT = 2;
        private const int ACT_UP = 3;
        private const int ACT_DOWN = 4;
        private const int ACT_JUMP = 5;
        private const int ACT_OK = 5;
        private const int ACT_BACK = 6;
        private const int ACT_FIRE = 7;
        private const int ACT_BUY = 7;
        private const int ACT_PICK = 8;
        private const int ACT_CHEAT = 10;
        private const int ACT_FFWD = 11;
        private const int ACT_PAUSE = 12;
        private const int MAX_ACT = 13;

		#region Static Variables
		public GameMap map;
		private long fps_last_frame_time;
		private int fps;
		private int n_frame_processed;
		private bool isDemoMode;
		private int demo_quit_counter;
		private MSound sound;

		private string RMS_StoreName = "AmazingPrincessSarah";
		/// <summary>
		/// Set by UpdateActs when a pad first presses Start, replaced by SignedInGamer_Handler and
		/// cleared by SignedOutGamer_Handler; null means no gamertag is tracked.
		/// </summary>
		private string player_gamertag;

		private float menu_blend;
		/// <summary>
		/// Indexed with the SAVE_OFFSET constants; it must be allocated and at least 34 bytes long
		/// before SetMusicStatus or SetSfxStatus run.
		/// </summary>
		private byte[] saved_data_bytes;
		private bool isFirstSaveStatueAlreadyPassed;

		private int app_counter;
		private int elapsed_time_counter;
		/// <summary>
		/// The game and the menu both start outside any phase.
		/// </summary>
		private int game_phase = NO_GAME;
		private int game_phase_counter;
		private int game_cut_scene;
		private int trigger_lever_pressed_id;
		private int frame_counter;
		private int menu_exit_code;
		private int menu_phase = NO_MENU;
		private int menu_phase_counter;
		private int menu_exit_counter;
		private int actual_castle;
		private int actual_newgame;
		private int exp_level;
		private int exp_points;
		private int exp_points_to_next_level;
		private long game_start_time;
		private int killed_enemies_counter;
		private int combo_counter;
		private int combo_counter_hiscore;
		private int combo_delay;
		private int partial_exp_gained;
		private int princess_curse_counter;
		private float ingame_music_volume_max;
		private float flash_request;
		/// <summary>
		/// Published by UpdateActs each frame: the raw left-stick value, forced to ±1 while the
		/// matching direction act is flagged in acts_state.
		/// </summary>
		public float joy_x;
		public float joy_y;
		/// <summary>
		/// Stick deflection must strictly exceed this magnitude to count as a direction press in
		/// UpdateActs_Single.
		/// </summary>
		public float joy_threshold = 0.4f;
		/// <summary>
		/// The arrays start with null slots until InitApp fills them; entity[0] is used as Sarah by
		/// CheatSkipToNextSaveStatue.
		/// </summary>
		public Entity[] entity = new Entity[MAX_ENTITIES];
		public Entity[] static_entity = new Entity[MAX_STATIC_ENTITIES];
		/// <summary>
		/// Reset to zero in InitApp.
		/// </summary>
		private int static_entity_len;
		/// <summary>
		/// Latch for PlayVoiceOverSecondHalf. A single flag is shared by every voice id.
		/// </summary>
		private bool PlayVoiceOverSecondHalf_status;
		/// <summary>
		/// Remembers the id found by the last cheat skip, so the next skip searches from that value
		/// plus one.
		/// </summary>
		private int CheatSkipToNextSaveStatue_LastStatueId;
		#endregion

		#region Static Methods
		/// <summary>
		/// Linear mix, with blend_factor_percent on a 0 to 100 scale: 0 gives from and 100 gives
		/// to. Example: from 10, to 20, factor 25 gives (10*75 + 20*25)/100 = 12.5. Factors outside
		/// 0 to 100 extrapolate past the ends.
		/// </summary>
		public float blend(float from, float to, float blend_factor_percent)
		{
			return ((from * (100 - blend_factor_percent)) + (to * blend_factor_percent)) / 100;
		}
		/// <summary>
		/// Adopts the new gamer's tag when no tag is tracked yet or when the sign-in is on the main
		/// pad, then ends any running game. game_phase is assigned directly, so game_phase_counter
		/// keeps its old value.
		/// </summary>
		void SignedInGamer_Handler(object sender, SignedInEventArgs e)
		{
			if (player_gamertag == null || e.Gamer.PlayerIndex == UpdateActs_main_pad) {
				player_gamertag = e.Gamer.Gamertag;
				
				if (game_phase > NO_GAME) {
					game_phase = GAME_OVER; 
				}
			}
		}

		/// <summary>
		/// Keeps the session only if some signed-in gamer still has the tracked gamertag. Otherwise
		/// it clears the tag and forces GAME_OVER during play. If player_gamertag is already null,
		/// string.CompareTo(null) returns 1 and never matches, so this path always ends in the
		/// invalidation.
		/// </summary>
		void SignedOutGamer_Handler(object sender, SignedOutEventArgs e)
		{
			// handle sign-out by checking if any signed-in gamer has the same Gamertag
			foreach (SignedInGamer g in Gamer.SignedInGamers) {
				if (g.Gamertag.CompareTo(player_gamertag) == 0) {
					// the player is still signed-in, we accept that
					return;
				}
			}
			// user is signed out, invalidate
			player_gamertag = null;
			if (game_phase > NO_GAME) {
				game_phase = GAME_OVER; 
			}
		}

		#endregion
		public string[] menu_item = new string[13];

		/// <summary>
		/// True marks a press that started on the main pad and has not been released or consumed
		/// through isActActivated.
		/// </summary>
		private bool[] acts_state = new bool[MAX_ACT]; //vettore dei comandi -- UPDATED HERE ITS STATE
		/// <summary>
		/// Stays true until a pad presses Start; until then UpdateActs only scans for that press.
		/// </summary>
		private bool UpdateActs_first_exec = true;
		/// <summary>
		/// The main pad's state from the previous UpdateActs call; the press edge is found by
		/// comparing against it.
		/// </summary>
		private GamePadState UpdateActs_oldgamepad_state;
		private PlayerIndex UpdateActs_main_pad;

		/// <summary>
		/// Parallel arrays: the same index pairs an entity type with its image id, so both must
		/// keep the same length and order.
		/// </summary>
		private int[] UpdateCutScene_0_1_extra_actors_type = new int[] { ENTITY_TYPE_SKELETON, ENTITY_TYPE_ZOMBIE, ENTITY_TYPE_ARCHER, ENTITY_TYPE_FIRE_ELEMENTAL, ENTITY_TYPE_FATTY };
		private int[] UpdateCutScene_0_1_extra_actors_images = new int[] { id_enemy_skeleton, id_enemy_zombie, id_enemy_archer, id_enemy_fire_elemental, id_enemy_fatty };

		/// <summary>
		/// Fields prefixed with a method name hold working values or fixed centre points for that
		/// method, and they persist between its calls.
		/// </summary>
		private Color DrawTextWithBlackBorder_color;

		private string DrawInfoText_text = "";

		private Vector3 Pos2Screen_in_point;

		private Vector3 isOnscreen_pointA;
		private Vector3 isOnscreen_pointB;
		private Matrix isOnscreen_matrix;

		private Vector2 DrawSarah_center = new Vector2(32, 64);
		private Vector2 DrawSarah_widecenter = new Vector2(64, 64);

		private Vector2 DrawEnemyStalactite_center = new Vector2(24, 32);
		private Vector2 DrawEnemySpikes_center = new Vector2(8, 16);
		private Vector2 DrawThrowable_center = new Vector2(32, 64);
		private Vector2 DrawEnemyBomb_center = new Vector2(16, 32);

		private Vector2 DrawBoss_4_center = new Vector2(64, 128);

		private Vector2 DrawBonuses_center = new Vector2(8, 16);

		private Vector2 DrawEnemyShotsAndParticles_center = new Vector2(0, 0);
		private Vector2 DrawEnemyShotsAndParticles_center_enemy = new Vector2(24, 24);
		private Vector2 DrawEnemyShotsAndParticles_center_arrow = new Vector2(16, 16);
		private Vector2 DrawEnemyShotsAndParticles_center_snow = new Vector2(8, 0);
		private Vector2 DrawEnemyShotsAndParticles_center_flame = new Vector2(16, 64);

		private Vector3 UpdateCamera_CutScene_vector;

		private Vector2 DrawLevelCompleted_center = new Vector2(285, 145);

		private Vector2 DrawLevelIntro_world_center = new Vector2(512, 112);

		private Vector3 DrawObjectsBehindTheMap_DrawDoorInside_v;

		private Vector2 DrawLantern_center = new Vector2(32, 32);
		private Vector2 DrawLights_center_fire = new Vector2(16, 16);

		private Vector2 DrawLogoIntro_DrawMitavanLogo_centre = new Vector2(192, 256);

		private Vector2 DrawMenuBackground_sarah_center = new Vector2(400, 260);

		private int UpdateCutScene_0_1_start_quitting_counter;

		private bool MenuShowControls_Update_isGameStartAllowed;

		private Entity UpdateLogoIntro_sarah;
		private Entity UpdateLogoIntro_logo;

		private bool DrawPause_ShowHelp;

		private int UpdateOverlayText_delay_frames;
		private int UpdateOverlayText_counter;
		private bool UpdateOverlayText_isLeftSide;

		private float DrawMapBackground_4_ForcedAlpha;
		private float DrawMapBackground_4_ForcedYOffset;
		private int DrawMapBackground_x;

		private float UpdateCamera_cx, UpdateCamera_cy;
		private float UpdateCamera_s;
		private float UpdateCamera_shake_counter;

		private float DrawCurtain_target;
		private float DrawCurtain_value;

		private Matrix DrawScreen_camera_matrix;

		private int DrawMenuBackground_background_counter;

		private Matrix DrawMenuBegin_translation;
		private Matrix DrawMenuBegin_matrix;

		private int DrawTrophyIcon_SIZE = 16;
		private int DrawTrophy_counter;
		/// <summary>
		/// Starts at -1, which is outside the trophy index range 0 to MAX_TROPHIES-1.
		/// </summary>
		private int DrawTrophy_n = -1;

		private string DrawDebugMessages_extra_message = "";

		public Spine.SkeletonRenderer spineRenderer;
        public Spine.Skeleton bossSkeleton;
        public Spine.Skeleton bossSkeleton2;
        public Spine.AnimationState bossAnimState;
        public Spine.AnimationState bossAnimState2;

		public Canv Cx;

		public Language language;
		#region Method Implementations
		/// <summary>
		/// Variable time step means XNA calls Update once per frame with no catch-up, so the
		/// frame-counted delays follow the actual frame rate. The GamerServicesComponent must be
		/// registered for Gamer.SignedInGamers and the static sign-in events used below to work.
		/// </summary>
		public MainPRG()
		{
			IsFixedTimeStep = false;
			
			if (Cx == null) {
				Cx = new Canv(this);
				language = new Language("lang_en.txt");
				sound = new MSound(this);
			}
			app_counter = 0;
		   Content.RootDirectory = "Content";

			Components.Add(new GamerServicesComponent(this));
    		SignedInGamer.SignedIn += new EventHandler<SignedInEventArgs>(SignedInGamer_Handler);
    		SignedInGamer.SignedOut += new EventHandler<SignedOutEventArgs>(SignedOutGamer_Handler);
		}

		/// <summary>
		/// Must run before any entity access: it allocates an Entity object in every slot of both
		/// pools, so later code can index any slot without a null check. It also clears the pause
		/// and stamps game_start_time from Cx.CurrentTime.
		/// </summary>
		private void InitApp()
		{
			int index;
			Cx.InitMathFunc();
			Cx.InitScreen();

			for (index = 0; index < MAX_ENTITIES; index++) {
				entity[index] = new Entity();
			}
			static_entity_len = 0;
			for (index = 0; index < MAX_STATIC_ENTITIES; index++) {
				static_entity[index] = new Entity();
			}
			Cx.Pause = false;
			game_start_time = Cx.CurrentTime();
		}
		#endregion
		protected override void Initialize() 
		{
			// Called before base.Initialize, which in XNA goes on to LoadContent, so the pools and
			// screen set-up exist before content loads.
			InitApp();
			Window.Title = "Amazing Princess Sarah";
			base.Initialize();
        }

		/// <summary>
		/// Voice-overs go through the sound-effect path, so they obey isPlaySoundFXAllowed set by
		/// SetSfxStatus.
		/// </summary>
		private void PlayVoiceOver(int id_vo)
		{
			sound.PlaySoundFX(id_vo, false);
		}
		/// <summary>
		/// Edge trigger: plays only on the call where condition turns true, and re-arms once a call
		/// passes false. Example: conditions true, true, false, true play the sound on the first
		/// and fourth calls only.
		/// </summary>
		private void PlayVoiceOverSecondHalf(int id_vo, bool condition)
		{
			if (condition)
			{
				if (!PlayVoiceOverSecondHalf_status)
				{
					PlayVoiceOverSecondHalf_status = true;
					PlayVoiceOver(id_vo);
				}
			}
			else
				PlayVoiceOverSecondHalf_status = false;
		}

		private void CheatSkipToNextSaveStatue()
		{
			// Asks for the save statue after the last one used; if that lookup gives -1 it wraps
			// to index 0, and any negative result after that aborts the skip.
			int entity_id = GetUniqueEntityIdFromIndex(ENTITY_TYPE_SAVE_STATUE, CheatSkipToNextSaveStatue_LastStatueId + 1);
			if (entity_id == -1)
				entity_id = GetUniqueEntityIdFromIndex(ENTITY_TYPE_SAVE_STATUE, 0);
			if (entity_id < 0)
				return;

			CheatSkipToNextSaveStatue_LastStatueId = entity_id;

			Entity sarah, statue;
			statue = entity[entity_id];
			sarah = entity[0];
			sarah.x = statue.x;
			// Sarah is placed at the statue's x and two tiles below its y.
			sarah.y = statue.y + map.tile_size * 2;

			//camera follow sarah again
			ResetCamera();
		}

		/// <summary>
		/// Reads one act from the given pad state without changing anything. Directions accept
		/// either the D-pad or the left stick past joy_threshold, so a stick x of -0.5 sets
		/// ACT_LEFT while exactly -0.4 does not. Act ids with no case return false.
		/// </summary>
		private bool UpdateActs_Single(int act, ref GamePadState g)
		{
			bool act_state = false;
			// Kept in locals apart from the public joy_x and joy_y fields, so reading a pad state
			// here, the old one included, never overwrites the values UpdateActs publishes.
			float lx, ly;
			lx = g.ThumbSticks.Left.X;
			ly = g.ThumbSticks.Left.Y;
			switch (act)
			{
				case ACT_LEFT:
					act_state = g.DPad.Left == ButtonState.Pressed || lx < -joy_threshold;
					break;
				case ACT_RIGHT:
					act_state = g.DPad.Right == ButtonState.Pressed || lx > +joy_threshold;
					break;
				case ACT_UP:
					act_state = g.DPad.Up == ButtonState.Pressed || ly > +joy_threshold;
					break;
				case ACT_DOWN:
					act_state = g.DPad.Down == ButtonState.Pressed || ly < -joy_threshold;
					break;
				case ACT_FIRE:
					act_state = (g.Buttons.X == ButtonState.Pressed);
					break;
				case ACT_PICK:
					act_state = (g.Buttons.Y == ButtonState.Pressed);
					break;
				case ACT_JUMP:
					act_state = (g.Buttons.A == ButtonState.Pressed);
					break;
				case ACT_BACK:
					act_state = (g.Buttons.B == ButtonState.Pressed);
					break;
				case ACT_CHEAT:
					act_state = (g.Buttons.RightShoulder == ButtonState.Pressed);
					break;
				case ACT_FFWD:
					act_state = (g.Buttons.LeftShoulder == ButtonState.Pressed);
					break;
				case ACT_PAUSE:
					act_state = (g.Buttons.Start == ButtonState.Pressed);
					break;
			}
			return act_state;
		}

		/// <summary>
		/// Until a pad presses Start, every call scans players One to Four. The loop does not
		/// break, so if several pads press Start in the same frame the highest index becomes the
		/// main pad. After that only the main pad is read.
		/// </summary>
		private void UpdateActs()
		{
			if (UpdateActs_first_exec)
			{
				// The pad pressing Start becomes the main pad
				for (PlayerIndex index=0; index <= PlayerIndex.Three; index++)
				    if( GamePad.GetState(index).Buttons.Start == ButtonState.Pressed)
				    {
						// The indexer returns null when no profile is signed in on that pad, so
						// the tag is cleared rather than left from an earlier player.
						if( Gamer.SignedInGamers[index] != null ) {
							player_gamertag = Gamer.SignedInGamers[index].Gamertag;
						} else {
							player_gamertag = null;
						}
				    	UpdateActs_main_pad = index;
						UpdateActs_first_exec = false;
						// Marks every act as pressed. The loop below rewrites each entry in this
						// same call, setting it false unless its button is down on the main pad.
						for(int a=0; a<MAX_ACT; a++)
							acts_state[a] = true;
				    }
			}

			if (!UpdateActs_first_exec)
			{
				//the pad status already activated in this instant must be skipped
				GamePadState main_pad_state;
				int act;
				main_pad_state = GamePad.GetState(UpdateActs_main_pad);
				// A disconnected main pad pauses only while a game runs; in the menus nothing
				// happens.
				if (!main_pad_state.IsConnected && game_phase != NO_GAME) {
					Cx.ActivatePause();
				}

				joy_x = main_pad_state.ThumbSticks.Left.X;
				// This check reads acts_state before this frame's loop, so it reflects the
				// previous frame minus any presses already consumed with press_and_release.
				if (acts_state[ACT_LEFT]) joy_x = -1;
				else if (acts_state[ACT_RIGHT]) joy_x = +1;

				joy_y = main_pad_state.ThumbSticks.Left.Y;
				if (acts_state[ACT_UP]) joy_y = +1;
				else if (acts_state[ACT_DOWN]) joy_y = -1;

			   	// Per act: released now clears the flag, a fresh press (down now, up in the old
			   	// state) sets it, and a button held in both states leaves the flag unchanged. So a
			   	// press consumed by isActActivated stays false until the button is released and
			   	// pressed again.
			   	for (act = 0; act < MAX_ACT; act++)
			   	{
					if (!UpdateActs_Single(act, ref main_pad_state))
						acts_state[act] = false;
					else if (!UpdateActs_Single(act, ref UpdateActs_oldgamepad_state))
								acts_state[act] = true;
				}
			   	// Must come after the loop, because the loop compares against the previous frame's
			   	// state.
			   	UpdateActs_oldgamepad_state = main_pad_state;
			}
		}

		// Note: in some cases the "ppress_and_release" var is false, so
		// you can use the key in different conditions in the same frame	
		private bool isActActivated(int act, bool press_and_release)
		{			
			// Example: A is pressed on one frame. The first isActActivated(ACT_JUMP, true) returns
			// true and clears the flag, so later checks return false until the next press. Calls
			// with false leave the flag set.
			bool pressed;
			pressed = acts_state[act];
			if (pressed)
			{
				if (press_and_release)
					acts_state[act] = false;
			}
			return pressed;
		}
		/// <summary>
		/// A counter of 0 starts the exit; SetMenuPhase puts it back at -1.
		/// </summary>
		private void SetMenuExitCode(int code)
		{
			menu_exit_counter = 0;
			menu_exit_code = code;
		}

		/// <summary>
		/// Resets the counters, the exit code and the selection for the new phase, then calls
		/// UpdateMenuBlend after menu_phase has already changed.
		/// </summary>
		private void SetMenuPhase(int phase)
		{
			menu_phase = phase;
			menu_phase_counter = 0;
			menu_exit_counter = -1;
			menu_exit_code = MENU_EXIT_NULL;
			menu_item_selected = 0;
			UpdateMenuBlend();
		}
		/// <summary>
		/// Restarting the counter at zero gives each phase's frame-counted delays a fresh start.
		/// </summary>
		private void SetGamePhase(int phase)
		{
			game_phase = phase;
			game_phase_counter = 0;
		}

		/// <summary>
		/// Stores the switch as 1 or 0 at byte 32 of the in-memory save data and applies it to
		/// MSound straight away.
		/// </summary>
		private void SetMusicStatus(bool isMusicOn)
		{
			saved_data_bytes[SAVE_OFFSET_IS_MUSIC_ON]=(byte)(isMusicOn?1:0);
			sound.isPlayMusicAllowed = isMusicOn;
		}
		/// <summary>
		/// Same as SetMusicStatus, using byte 33 and the sound-effects flag.
		/// </summary>
		private void SetSfxStatus(bool isSfxOn)
		{
			saved_data_bytes[SAVE_OFFSET_IS_SFX_ON]=(byte)(isSfxOn?1:0);
			sound.isPlaySoundFXAllowed = isSfxOn;
		}

		private void DebugPrintDumpSavedData()
		{
			isValidInstantSavegame();
		}
	}
}
