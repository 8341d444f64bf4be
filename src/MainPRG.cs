/*
 * Holds the shared pieces of the game class: the constant tables (save-buffer byte offsets, menu
 * and game phase codes, entity type bit flags, sound and image ids, input action indices), the
 * state fields, start-up, and low-level input polling. The constructor creates the helper objects
 * and registers the input manager as a game component. Initialize then calls InitApp, which sets
 * up the Canv math and screen and fills both entity pools. UpdateActs_Single resolves one action
 * index through the stick, the joystick map and the keyboard map. isAnyInputEntered reports any
 * raw key or pad press, but only once UpdateActs_first_exec is false.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace AmazingPrincessSarah
{
    public partial class MainPRG : Game
    {
        const float MAX_MENU_BLEND = 10000.0f;
        const float min_per_frame_blend = 150.0f;
        const float min_per_frame_unblend = 200.0f;
        /// <summary>
        /// Item flags are distinct powers of two, so several can be combined in one int; for
        /// example ITEM_LEFT_ALIGNED | ITEM_DARKENED is 5, and a bitwise AND with 4 tests for
        /// darkening.
        /// </summary>
        const int ITEM_LEFT_ALIGNED = 1;
        const int ITEM_RIGHT_ALIGNED = 2;
        const int ITEM_DARKENED = 4;
        const int ITEM_EVIDENCED = 8;
        const int ITEM_LOCKED = 16;
        /// <summary>
        /// Byte positions inside a save buffer of SAVE_LENGTH bytes. Neighbouring offsets 4 apart
        /// (48/52, and 176 through 216) leave room for 4-byte values, while 32/33 and 56/57 sit
        /// next to each other. The last one, 236, is followed by 65696 - 236 = 65460 bytes before
        /// the end of the buffer.
        /// </summary>
        const int SAVE_TROPHY_START = 1;
        const int SAVE_OFFSET_IS_MUSIC_ON = 32;
        const int SAVE_OFFSET_IS_SFX_ON = 33;
        const int SAVE_OFFSET_SCREEN_RES_WIDTH = 48;
        const int SAVE_OFFSET_SCREEN_RES_HEIGHT = 52;
        const int SAVE_OFFSET_IS_FULLSCREEN = 56;
        const int SAVE_OFFSET_IS_FILTERED = 57;
        const int SAVE_OFFSET_JOYSTICK_CONTROLS = 80;
        const int SAVE_OFFSET_KEYBOARD_CONTROLS = 128;
        const int SAVE_OFFSET_BEST_NEWGAME_COMPLETED = 176;
        const int SAVE_OFFSET_LAST_CASTLE_COMPLETED = 180;
        const int SAVE_OFFSET_EXP_LEVEL = 184;
        const int SAVE_OFFSET_EXP_POINTS = 188;
        const int SAVE_OFFSET_INSTANT_SAVE_STATUS = 192;
        const int SAVE_OFFSET_INSTANT_SAVE_NEWGAME_N = 196;
        const int SAVE_OFFSET_INSTANT_SAVE_POS_X = 200;
        const int SAVE_OFFSET_INSTANT_SAVE_POS_Y = 204;
        const int SAVE_OFFSET_INSTANT_SAVE_ELAPSED_TIME = 208;
        const int SAVE_OFFSET_INSTANT_SAVE_KILLED_ENEMIES = 212;
        const int SAVE_OFFSET_INSTANT_SAVE_PARTIAL_EXP_POINTS = 216;
        const int SAVE_OFFSET_INSTANT_SAVE_MAP_TILES_DISCOVERED = 236;
        const int SAVE_LENGTH = 65696;
        const int MENU_SPACING = 32;
        /// <summary>
        /// Trophy indices run from 0 to 11 with no gaps, so MAX_TROPHIES is both their count and
        /// the exclusive upper bound for a loop over them.
        /// </summary>
        const int TROPHY_THANK_YOU_FOR_WATCHING = 0;
        const int TROPHY_PRINCESS_SAVE_THE_KING = 1;
        const int TROPHY_THE_REAL_PEACEWALKER = 2;
        const int TROPHY_WHAT_A_HEALTHY_GIRL = 3;
        const int TROPHY_KILL_YOURSELF = 4;
        const int TROPHY_THAT_WAS_REALLY_CLOSE = 5;
        const int TROPHY_LETS_HAVE_A_QUICKIE = 6;
        const int TROPHY_COMBO_KILL = 7;
        const int TROPHY_WHAT_A_LOVELY_LEVEL = 8;
        const int TROPHY_SLAP_THAT_FATTY_SLUT = 9;
        const int TROPHY_THE_GREAT_KILLER_VAMPIRE = 10;
        const int TROPHY_DESTROY_THE_EVIL = 11;
        const int MAX_TROPHIES = 12;
        const int MAX_GRAPHICS_SETTINGS = 4;
        /// <summary>
        /// Game phase codes. The game_phase field starts at -1, which equals NO_GAME.
        /// </summary>
        const int NO_GAME = -1;
        const int GAME_LEVEL_INTRO = 0;
        const int GAME_LEVEL_MIDDLE = 1;
        const int GAME_EXP_LEVEL_UP = 2;
        const int GAME_CUTSCENE = 3;
        const int GAME_LEVEL_FAILED = 4;
        const int GAME_LEVEL_EXITING = 5;
        const int GAME_LEVEL_COMPLETED = 6;
        const int GAME_OVER = 7;
        /// <summary>
        /// Menu phase codes. The menu_phase field starts at -16, which equals NO_MENU, so neither a
        /// menu nor a game is active until something assigns a phase.
        /// </summary>
        const int NO_MENU = -16;
        const int MENU_SHOW_LOGO = 0;
        const int MENU_INTRO = 1;
        const int MENU_LOAD_SAVE = 2;
        const int MENU_MAIN = 3;
        const int MENU_NEWGAME_PLUS = 4;
        const int MENU_DELETE_SAVE_CONFIRM = 5;
        const int MENU_GRAPHICS = 6;
        const int MENU_APPLY_CONFIRM = 7;
        const int MENU_SHOW_TROPHIES = 9;
        const int MENU_TRIAL_PROMO = 10;
        const int MENU_CONTROLS = 11;
        const int MENU_OPTIONS = 12;
        const int MENU_SHOW_CREDITS = 13;
        const int MENU_EXIT_NULL = 0;
        const int MENU_EXIT_OK = 1;
        const int MENU_EXIT_BACK = 2;
        const int MENU_HINT_NOT_AVAILABLE_IN_DEMO = 16;
        const int MENU_GRAPHICS_FULLSCREEN = 130;
        const int MENU_HINT_DATA_SAVED = 136;
        const int MENU_HINT_SOME_CONTROLS_NOT_VALID = 137;
        const int MENU_CONTROLS_LEFT = 142;
        /// <summary>
        /// Durations counted in frames. Because IsFixedTimeStep is set in the constructor, these
        /// counts track fixed update steps rather than variable frame times. The intro values are
        /// ordered MIN &lt; MAX &lt; WRAP_UP.
        /// </summary>
        const int INTRO_DELAY_MIN_FRAMES = 520;
        const int INTRO_DELAY_MAX_FRAMES = 1720;
        const int INTRO_WRAP_UP_FRAMES = 1730;
        const int SHOW_LOGO_DELAY_FRAMES = 660;
        const int SHOW_TROPHY_DELAY_FRAMES = 360;
        const int EXP_LEVEL_UP_DELAY_FRAMES = 180;
        const int OVERLAY_TEXT_DELAY_FRAMES = 180;
        const int MAX_CASTLES = 5;
        const int MAX_STAGES = 3;
        const int MAX_PRINCESS_CURSE_COUNTER = 9000;
        /// <summary>
        /// New Game Plus modes are numbered from 1, not 0. MAX_NEWGAMEPLUS equals the last mode
        /// value, so it is an inclusive upper bound.
        /// </summary>
        const int NEWGAMEPLUS_NORMAL = 1;
        const int NEWGAMEPLUS_ANGRY = 2;
        const int NEWGAMEPLUS_DRUNK = 3;
        const int NEWGAMEPLUS_CURSED = 4;
        const int NEWGAMEPLUS_BAT = 5;
        const int NEWGAMEPLUS_NATURIST = 6;
        const int NEWGAMEPLUS_VAMPIRE = 7;
        const int MAX_NEWGAMEPLUS = 7;
        const int LEVEL_INTRO_DELAY_FRAMES = 240;
        const int LEVEL_COMPLETED_DELAY_FRAMES = 960;
        const int GAME_COMPLETED_DELAY_FRAMES = 1320;
        const int LEVEL_FAILED_DELAY_FRAMES = 240;
        /// <summary>
        /// GRAVITY is a per-step increment and MAX_GRAVITY is its cap. Their ratio is 40, so a
        /// value growing by GRAVITY each step from zero reaches the cap after 40 steps.
        /// </summary>
        const float GRAVITY = 0.3f;
        const float MAX_GRAVITY = 12.0f;
        const int sarah_hp_max = 30;
        const float DEFAULT_TIME_POSITION_APPEARING = 40.0f;
        /// <summary>
        /// These sizes match the literal lengths of the entity and static_entity arrays (1300 and
        /// 2500). InitApp loops up to these constants, so each pair must stay equal or the loops
        /// will index past the arrays.
        /// </summary>
        const int MAX_ENTITIES = 1300;
        const int MAX_STATIC_ENTITIES = 2500;
        /// <summary>
        /// Entity types are single bits, so a mask can match several types at once; for example
        /// SKELETON | ZOMBIE is 48. ACTOR is 2^30 and doubling it again overflows a signed int, so
        /// no further positive flag fits.
        /// </summary>
        const int ENTITY_TYPE_NULL = 0;
        const int ENTITY_TYPE_SARAH = 1;
        const int ENTITY_TYPE_SARAH_SWORD = 2;
        const int ENTITY_TYPE_SEEDER_BLOCK = 4;
        const int ENTITY_TYPE_AOE_DAMAGE = 8;
        const int ENTITY_TYPE_SKELETON = 16;
        const int ENTITY_TYPE_ZOMBIE = 32;
        const int ENTITY_TYPE_ARCHER = 64;
        const int ENTITY_TYPE_ARROW = 128;
        const int ENTITY_TYPE_BAT = 256;
        const int ENTITY_TYPE_BOMBERBEAST = 512;
        const int ENTITY_TYPE_BOMB = 1024;
        const int ENTITY_TYPE_FIRE_ELEMENTAL = 2048;
        const int ENTITY_TYPE_FLAME = 4096;
        const int ENTITY_TYPE_FATTY = 8192;
        const int ENTITY_TYPE_DEMONETTE = 16384;
        const int ENTITY_TYPE_PHANTOM_ARMOUR = 32768;
        const int ENTITY_TYPE_GHOST = 65536;
        const int ENTITY_TYPE_STALACTITE = 131072;
        const int ENTITY_TYPE_SPIKES = 262144;
        const int ENTITY_TYPE_BOSS = 524288;
        const int ENTITY_TYPE_MOVING_PLATFORM = 1048576;
        const int ENTITY_TYPE_SAVE_STATUE = 2097152;
        const int ENTITY_TYPE_POINTS = 4194304;
        const int ENTITY_TYPE_BONUS = 8388608;
        const int ENTITY_TYPE_MAP_EXIT = 16777216;
        const int ENTITY_TYPE_TRIGGER = 33554432;
        const int ENTITY_TYPE_OBJECT = 67108864;
        const int ENTITY_TYPE_THROWABLE = 134217728;
        const int ENTITY_TYPE_WATER = 268435456;
        const int ENTITY_TYPE_PARTICLE = 536870912;
        const int ENTITY_TYPE_ACTOR = 1073741824;
        const int ACTOR_SUBTYPE_KING = 16;
        const int ACTOR_SUBTYPE_LILITH = 32;
        /// <summary>
        /// Points subtypes are plain sequential codes, not bit flags, so they are compared for
        /// equality rather than masked.
        /// </summary>
        const int POINTS_SUBTYPE_ENEMY_DAMAGE = 1;
        const int POINTS_SUBTYPE_HEAL = 2;
        const int POINTS_SUBTYPE_SARAH_DAMAGE = 3;
        const int POINTS_SUBTYPE_SARAH_CRIT = 4;
        const int POINTS_SUBTYPE_EXP = 5;
        const int POINTS_SUBTYPE_COMBO = 6;
        const int BONUS_SUBTYPE_FLOATING_HEART = 1;
        const int BONUS_SUBTYPE_ENERGY = 2;
        const int THROWABLE_SUBTYPE_CHAIR_LEFT = 16;
        const int THROWABLE_SUBTYPE_CHAIR_RIGHT = 32;
        const int THROWABLE_SUBTYPE_CLOCK = 64;
        const int THROWABLE_SUBTYPE_TABLE = 128;
        const int THROWABLE_SUBTYPE_WARDROBE = 256;
        /// <summary>
        /// Particle subtypes are bit flags. SAVE_STATUE_MAX_NSPARKS, placed among them, is a count
        /// and not a flag.
        /// </summary>
        const int PARTICLE_SUBTYPE_HIT = 1;
        const int PARTICLE_SUBTYPE_SMOKE = 2;
        const int PARTICLE_SUBTYPE_WATER = 4;
        const int PARTICLE_SUBTYPE_BLOOD = 8;
        const int PARTICLE_SUBTYPE_SNOW = 16;
        const int PARTICLE_SUBTYPE_EARTH = 32;
        const int PARTICLE_SUBTYPE_FIRE = 64;
        const int PARTICLE_SUBTYPE_SAVE_STATUE_SPARK = 128;
        const int SAVE_STATUE_MAX_NSPARKS = 30;
        const int PARTICLE_SUBTYPE_WALL_FRAGMENT = 256;
        /// <summary>
        /// Moving-platform subtypes are bit flags, so a platform can, for example, be both
        /// MOVING_PLATFORM_SUBTYPE_X and MOVING_PLATFORM_SUBTYPE_DISAPPEARING (value 5).
        /// </summary>
        const int MOVING_PLATFORM_SUBTYPE_X = 1;
        const int MOVING_PLATFORM_SUBTYPE_Y = 2;
        const int MOVING_PLATFORM_SUBTYPE_DISAPPEARING = 4;
        const int MOVING_PLATFORM_SUBTYPE_TRIGGERED = 8;
        const int TRIGGER_HIDDEN_CUTSCENE_FIRST = 10;
        const int DUN4_LEVER_SUBTYPE_1 = 1;
        const int DUN4_LEVER_SUBTYPE_2 = 2;
        const int DUN4_LEVER_SUBTYPE_3 = 3;
        const int DUN4_LEVER_SUBTYPE_4 = 4;
        const int CS_SHOW_LEVERS_EFFECT = 0;
        const int DEFAULT_TRIGGER_SHADOW_CORRUPT_EXTRA_RTT_X = 3;
        const int DEFAULT_TRIGGER_SHADOW_CORRUPT_EXTRA_RTT_Y = 3;
        const int DEFAULT_TRIGGER_SHADOW_CORRUPT_EXTRA_RTT_Y2 = 4;
        const int MET_LEFT = 0;
        const int AM_UPDATE_TYPE_TILES_BUILDTIME = 1;
        const int MAP_EXIT_LEFT_X = 94;
        const int MOVING_PLATFORM_HORIZONTAL_GOINGRIGHT = 96;
        const int MOVING_PLATFORM_VERTICAL_GOINGDOWN = 98;
        const int MOVING_PLATFORM_TRIGGERED_GENERIC = 100;
        const int MOVING_PLATFORM_DISAPPEARING_GENERIC = 101;
        const int MOVING_PLATFORM_HORIZONTAL_GOINGLEFT = 104;
        const int MAP_SAVE_STATUE_X = 108;
        const int MAP_OBJECT_BACKGROUNDBIG_BEGINNING_X = 109;
        const int MAP_OBJECT_FOREGROUNDBIG_BEGINNING_X = 112;
        const int MAP_WATER_FIXED_BY_GRAVITY_GRID_BEGINNING_X = 112;
        const int WATER_INCLUSIVE_LAST_SUBTYPE_NO_GRAVITY_GRID = 4;
        const int MAP_THROWABLE_OBJECTS_BEGINNING_X = 122;
        const int MAP_THROWABLE_OBJECTS_END_X = 127;
        const int MAP_SPIKES_BEGINNING_X = 141;
        const int MAP_SPIKES_END_X = 143;
        /// <summary>
        /// Music ids and sound-effect ids share number ranges; id_start_music and
        /// id_menu_move_sound are both 1. The group a value belongs to is what gives it its
        /// meaning.
        /// </summary>
        const int id_start_music = 1;
        const int id_ingame_music = 2;
        const int id_boss_music = 3;
        const int id_intro_music = 5;
        const int id_menu_move_sound = 1;
        const int id_menu_OK_sound = 2;
        const int id_menu_LOCKED_sound = 3;
        const int id_menu_BACK_sound = 4;
        const int id_level_up_sound = 5;
        const int id_levelend_sound = 9;
        const int id_mitavan_sound = 10;
        const int id_enemy_bounce_A_sound = 11;
        const int id_enemy_bounce_B_sound = 12;
        const int id_sarah_wound_sound = 14;
        const int id_sarah_throw_sound = 17;
        const int id_sarah_jump_sound = 20;
        const int id_sarah_step_sound = 23;
        const int id_sarah_die_sound = 25;
        const int id_heart_generated_sound = 26;
        const int id_heart_taken_sound = 28;
        const int id_ambush_sound = 30;
        const int id_level_result_tick_sound = 31;
        const int id_level_result_stonk_sound = 32;
        const int id_game_saved_sound = 33;
        const int id_crystal_broken_sound = 34;
        const int id_zombie_impact_sound = 35;
        const int id_bomb_explosion_sound = 36;
        const int id_enemy_impact_when_thrown_sound = 37;
        const int id_sword_hitting_sound = 38;
        const int id_knight_parries_sound = 41;
        const int id_combo_sound = 42;
        const int id_arrow_thrown_sound = 47;
        const int id_trigger_activated_sound = 48;
        const int id_stalactite_breaks_sound = 49;
        const int id_enemy_charging_sound = 50;
        const int id_demonette_help_sound = 51;
        const int id_boss_step_heavy_sound = 54;
        const int id_boss_step_light_sound = 55;
        const int id_tile_explosion_sound = 56;
        const int id_flames_sound = 57;
        const int id_boss_lava_attack_sound = 58;
        const int id_king_voice_sound = 59;
        const int id_zombie_teleport_sound = 60;
        const int id_trophy_info_plate = 5;
        const int id_empty_dot = 6;
        const int id_title = 8;
        const int id_button = 11;
        const int ID_BOB_BUTTON_B = 12;
        const int ID_BOB_BUTTON_X = 13;
        const int id_mitavan_logo = 15;
        public const int id_base_tile = 16;
        const int id_controls = 17;
        const int id_menu_bk = 18;
        const int id_trial_overlay = 22;
        const int id_trial_promo = 23;
        const int id_trigger = 27;
        const int id_level_up = 28;
        const int id_save_statue = 29;
        const int id_sarah = 30;
        const int id_chara_level = 32;
        const int id_screen_corners = 33;
        const int id_pick_sign = 34;
        const int id_num_small = 35;
        const int id_num_medium = 36;
        const int id_num_large = 37;
        const int id_health = 38;
        const int id_object_background = 40;
        const int id_level_completed = 43;
        const int id_game_over = 44;
        const int id_level_intro = 45;
        const int id_heart = 50;
        const int id_newgameplus_image = 51;
        const int id_newgameplus_locked = 58;
        const int id_castle_map_cursor = 67;
        const int id_castle_small_rtt = 68;
        const int id_map_tile = 70;
        const int id_map_background = 71;
        const int id_particle_hit = 81;
        const int id_particle_smoke = 82;
        const int id_particle_water = 83;
        const int id_water = 84;
        const int ID_BOB_WATER_2 = 85;
        const int id_particle_snow = 86;
        const int id_particle_fire = 87;
        const int id_particle_save_statue_spark = 88;
        const int id_lava = 89;
        const int id_throwable = 90;
        /// <summary>
        /// Consecutive enemy image ids are 4 apart, which equals ENEMY_N_ANIM_FRAMES. The ghost,
        /// which uses ENEMY_GHOST_N_ANIM_FRAMES = 5 frames, comes last in that run at 168, so its
        /// frames would cover 168 to 172.
        /// </summary>
        const int id_enemy_skeleton = 120;
        const int id_enemy_zombie = 124;
        const int id_enemy_archer = 128;
        const int id_arrow = 132;
        const int id_enemy_bat = 136;
        const int id_enemy_bomberbeast = 140;
        const int id_enemy_bomb = 144;
        const int id_enemy_fire_elemental = 148;
        const int id_enemy_flame = 152;
        const int id_enemy_fatty = 156;
        const int id_enemy_demonette = 160;
        const int id_enemy_phantom_armour = 164;
        const int id_enemy_ghost = 168;
        const int ENEMY_N_ANIM_FRAMES = 4;
        const int ENEMY_GHOST_N_ANIM_FRAMES = 5;
        const int id_enemy_stalactite = 191;
        const int id_enemy_spikes = 195;
        const int id_enemy_boss = 198;
        const int id_enemy_knight_boss_head = 199;
        const int id_king = 200;
        const int id_enemy_lilith = 201;
        const int id_castle_large_rtt_base = 210;
        const int id_font_menu_small = 1;
        const int id_font_menu = 2;
        const int id_font_menu_text = 3;
        /// <summary>
        /// Action indices into acts_state and into both control maps, each of which has MAX_ACT =
        /// 12 entries. JUMP and OK share index 5, and FIRE and BUY share index 7, so each pair
        /// always reads the same binding. Index 0 is left as None in both default maps.
        /// </summary>
        const int ACT_LEFT = 1;
        const int ACT_RIGHT = 2;
        const int ACT_UP = 3;
        const int ACT_DOWN = 4;
        const int ACT_JUMP = 5;
        const int ACT_OK = 5;
        const int ACT_BACK = 6;
        const int ACT_FIRE = 7;
        const int ACT_BUY = 7;
        const int ACT_PICK = 8;
        const int ACT_PAUSE = 9;
        const int ACT_CHEAT = 10;
        const int ACT_FFWD = 11;
        const int MAX_ACT = 12;
        const int MAX_REDEFINABLE_ACT = 10;
        /// <summary>
        /// Linear mix where blend_factor_percent is a value from 0 to 100. At 0 it returns from, at
        /// 100 it returns to, and values outside that range extrapolate. Example: blend(10, 20, 25)
        /// = (10*75 + 20*25)/100 = 12.5.
        /// </summary>
        public float blend(float from, float to, float blend_factor_percent)
        {
            float f = (from * (100.0f - blend_factor_percent)) + (to * blend_factor_percent);
            return f / 100.0f;
        }
        MSound sound;
        public Spine.SkeletonRenderer spineRenderer;
        public Spine.Skeleton bossSkeleton;
        public Spine.Skeleton bossSkeleton2;
        public Spine.AnimationState bossAnimState;
        public Spine.AnimationState bossAnimState2;
        public Canv Cx;
        public Language language;
        public GameMap map;
        public SteamWrapper steamwrapper;
        Nuclex.Input.InputManager nuclex_input;
        long fps_last_frame_time;
        int fps;
        int n_frame_processed;
        bool isDemoMode;
        int demo_quit_counter;
        float menu_blend;
        byte[] saved_data_bytes;
        bool isFirstSaveStatueAlreadyPassed;
        int app_counter;
        int elapsed_time_counter;
        int game_phase_counter;
        int game_cut_scene;
        int trigger_lever_pressed_id;
        int frame_counter;
        int menu_exit_code;
        int menu_phase_counter;
        int menu_exit_counter;
        int actual_castle;
        int actual_newgame;
        int exp_level;
        int exp_points;
        int exp_points_to_next_level;
        long game_start_time;
        int killed_enemies_counter;
        int combo_counter;
        int combo_counter_hiscore;
        int combo_delay;
        int partial_exp_gained;
        int princess_curse_counter;
        float ingame_music_volume_max;
        float flash_request;
        /// <summary>
        /// Creates the helper objects and hands the input manager the service container and window
        /// handle. Adding the input manager to Components makes the Game update it along with
        /// itself. Cx is null in a new instance, so the block runs here.
        /// </summary>
        public MainPRG()
        {
            // A fixed time step makes each update a constant slice of time, which the frame-count
            // constants above depend on.
            IsFixedTimeStep = true;
            if (Cx == null)
            {
                steamwrapper = new SteamWrapper();
                Cx = new Canv(this);
                language = new Language("lang_en.txt");
                sound = new MSound(this);
                nuclex_input = new Nuclex.Input.InputManager(Services, Window.Handle);
                Components.Add(nuclex_input);
            }
            app_counter = 0;
            Content.RootDirectory = "Content";
        }
        /// <summary>
        /// Puts an Entity object in every slot of both pools, so later code can index any slot
        /// without a null check. static_entity_len is reset to 0, which treats the static pool as
        /// empty even though all 2500 slots hold objects. The start time is also recorded.
        /// </summary>
        void InitApp()
        {
            Cx.InitMathFunc();
            Cx.InitScreen();
            for (int i = 0; i < MAX_ENTITIES; i++)
            {
                entity[i] = new Entity();
            }
            static_entity_len = 0;
            for (int i = 0; i < MAX_STATIC_ENTITIES; i++)
            {
                static_entity[i] = new Entity();
            }
            Cx.Pause = false;
            game_start_time = Cx.CurrentTime();
        }
        /// <summary>
        /// InitApp runs before base.Initialize. In the XNA model, base.Initialize initializes
        /// registered components and then calls LoadContent, so the pools and screen exist before
        /// content loading begins.
        /// </summary>
        protected override void Initialize()
        {
            InitApp();
            Window.Title = "Amazing Princess Sarah";
            base.Initialize();
        }
        string player_gamertag = "DUMMY";
        string RMS_StoreName = "AmazingPrincessSarah";
        /// <summary>
        /// A fixed number of menu entries. Any menu needs no more than 13 items.
        /// </summary>
        public string[] menu_item = new string[13];
		/// <summary>
		/// Static, so the selected index and item count belong to the type rather than to a single
		/// instance.
		/// </summary>
		static int menu_item_selected = 0;
		static int menu_n_item = 0;
        int game_phase = -1;
        int menu_phase = -16;
        public float joy_threshold = 0.4f;
        /// <summary>
        /// Lengths are written as literals that must equal MAX_ENTITIES and MAX_STATIC_ENTITIES;
        /// see the loops in InitApp.
        /// </summary>
        public Entity[] entity = new Entity[1300];
        public Entity[] static_entity = new Entity[2500];
        /// <summary>
        /// One entry per ACT_* index, MAX_ACT in total.
        /// </summary>
        bool[] acts_state = new bool[12];
        /// <summary>
        /// The active keyboard bindings. Until filled, every entry is Keys.None (the enum's zero
        /// value).
        /// </summary>
        Keys[] control_map_keyboard = new Keys[12];
        /// <summary>
        /// Default bindings laid out in ACT_* index order, with slot 0 unused.
        /// </summary>
        Keys[] default_control_map_keyboard = {
									Keys.None,
									Keys.A,								// left
									Keys.D,								// right
									Keys.W,								// up
									Keys.S,								// down
									Keys.J,								// jump, ok
									Keys.K,								// back
									Keys.K,								// fire
                                    Keys.L,                             // pick
                                    Keys.Escape,                        // pause
                                    Keys.Q,                             // cheat
                                    Keys.E                              // ffwd
								};
        JoystickButtons[] control_map_joystick = new JoystickButtons[12];
        JoystickButtons[] default_control_map_joystick = {
											JoystickButtons.None,
											JoystickButtons.DPadLeft,			// left
											JoystickButtons.DPadRight,			// right
											JoystickButtons.DPadUp,				// up
											JoystickButtons.DPadDown,			// down
                                            JoystickButtons.A,                  // jump, ok
                                            JoystickButtons.B,                  // back
                                            JoystickButtons.X,                  // fire
                                            JoystickButtons.Y,                  // pick
                                            JoystickButtons.Start,              // pause
                                            JoystickButtons.None,               // cheat
                                            JoystickButtons.None                // ffwd
										};
        public float joy_x;
        public float joy_y;
        int static_entity_len;
        /// <summary>
        /// Starts true. While it stays true, isAnyInputEntered returns false no matter what is
        /// pressed.
        /// </summary>
        bool UpdateActs_first_exec = true;
        bool isUsing360Pad;
        /// <summary>
        /// Latch for PlayVoiceOverSecondHalf. A single flag is shared by every voice-over id passed
        /// to that method.
        /// </summary>
        bool PlayVoiceOverSecondHalf_status = false;
        int CheatSkipToNextSaveStatue_LastStatueId = 0;
        float UpdateSarah_GetInertiaFactor_k = 0.2f;
        // GamePad state info.
        GamePadState UpdateActs_oldgamepad_state;
        KeyboardState UpdateActs_oldkeyboard_state;
        Nuclex.Input.ExtendedPlayerIndex UpdateActs_main_pad;
        Vector3 Pos2Screen_in_point;
        Vector3 isOnscreen_pointA;
        Vector3 isOnscreen_pointB;
        Matrix isOnscreen_matrix;
        /// <summary>
        /// Parallel to the images array below: entry i of the types pairs with entry i of the
        /// images (skeleton with skeleton, and so on). Both must keep the same length and order.
        /// </summary>
        int[] UpdateCutScene_0_1_extra_actors_type = {
                                                        ENTITY_TYPE_SKELETON,
                                                        ENTITY_TYPE_ZOMBIE,
                                                        ENTITY_TYPE_ARCHER,
                                                        ENTITY_TYPE_FIRE_ELEMENTAL,
                                                        ENTITY_TYPE_FATTY
                                                    };
        int[] UpdateCutScene_0_1_extra_actors_images = {
                                                        id_enemy_skeleton,
                                                        id_enemy_zombie,
                                                        id_enemy_archer,
                                                        id_enemy_fire_elemental,
                                                        id_enemy_fatty
                                                    };
        int UpdateCutScene_0_1_start_quitting_counter;
        bool MenuControls_Update_isGameStartAllowed;
        bool MenuControls_Update_isSelectingKeyboard;
        int MenuControls_Update_isChangingBindingcounter;
        bool MenuControls_Update_isChangingAllowed;
        /// <summary>
        /// Scratch copies of the two control maps, sized MAX_ACT like the live maps.
        /// </summary>
        Keys[] temp_control_map_keyboard = new Keys[12];
        JoystickButtons[] temp_control_map_joystick = new JoystickButtons[12];
        int[] MenuGraphics_ResAvailableWidth;
        int[] MenuGraphics_ResAvailableHeight;
        int MenuGraphics_NumResAvailable;
        int MenuGraphics_ResSelected;
        bool MenuGraphics_isFiltered;
        bool MenuGraphics_isFullscreen;
        Entity UpdateLogoIntro_sarah;
        Entity UpdateLogoIntro_logo;
        Color DrawTextWithBlackBorder_color = new Color();
        string DrawInfoText_text = "";
        Vector2 DrawSarah_center = new Vector2(32, 64);
        Vector2 DrawSarah_widecenter = new Vector2(64, 64);
        Vector2 DrawEnemyStalactite_center = new Vector2(24, 32);
        Vector2 DrawEnemySpikes_center = new Vector2(8, 16);
        Vector2 DrawThrowable_center = new Vector2(32, 64);
        Vector2 DrawEnemyBomb_center = new Vector2(16, 32);
        Vector2 DrawBoss_4_center = new Vector2(64, 128);
        Vector2 DrawBonuses_center = new Vector2(8, 16);
        Vector2 DrawEnemyShotsAndParticles_center = new Vector2(0, 0);
        Vector2 DrawEnemyShotsAndParticles_center_enemy = new Vector2(24, 24);
        Vector2 DrawEnemyShotsAndParticles_center_arrow = new Vector2(16, 16);
        Vector2 DrawEnemyShotsAndParticles_center_snow = new Vector2(8, 0);
        Vector2 DrawEnemyShotsAndParticles_center_flame = new Vector2(16, 64);
        Vector3 UpdateCamera_CutScene_vector = new Vector3();
        Vector2 DrawLevelCompleted_center = new Vector2(285, 145);
        Vector2 DrawLevelIntro_world_center = new Vector2(512, 112);
        Vector3 DrawObjectsBehindTheMap_DrawDoorInside_v = new Vector3();
        Vector2 DrawLantern_center = new Vector2(32, 32);
        Vector2 DrawLights_center_fire = new Vector2(16, 16);
        Vector2 DrawLogoIntro_DrawMitavanLogo_centre = new Vector2(192, 256);
        bool DrawPause_ShowHelp = false;
        Vector2 DrawMenuBackground_sarah_center = new Vector2(400, 260);
        int DrawTrophyIcon_SIZE = 16;
        int DrawTrophy_n = -1;
        int UpdateOverlayText_delay_frames = 0;
        int UpdateOverlayText_counter = 0;
        bool UpdateOverlayText_isLeftSide = false;
        float DrawMapBackground_4_ForcedAlpha;
        float DrawMapBackground_4_ForcedYOffset;
        int DrawMapBackground_x;
        float UpdateCamera_cx;
        float UpdateCamera_cy;
        float UpdateCamera_s;
        float UpdateCamera_shake_counter;
        float DrawCurtain_target;
        float DrawCurtain_value;
        Matrix DrawScreen_camera_matrix;
        int DrawMenuBackground_background_counter = 0;
        Matrix DrawMenuBegin_translation;
        Matrix DrawMenuBegin_matrix;
        int DrawTrophy_counter = 0;
        string DrawDebugMessages_extra_message = "";
        /// <summary>
        /// The base handler runs first, then the Steam connection is closed.
        /// </summary>
        protected override void OnExiting(Object sender, EventArgs args)
        {
            base.OnExiting(sender, args);
            // Shut down the steam connection
            steamwrapper.Shutdown();
        }
        void PlayVoiceOver(int id_vo)
        {
            sound.PlaySoundFX(id_vo, false);
        }
        /// <summary>
        /// Edge-triggered playback: the sound plays only on a call where the condition is true
        /// after a call where it was false (or on the first call). Trace: conditions true, true,
        /// false, true produce plays on the first and fourth calls. Because the latch is shared, a
        /// true from one caller also blocks a different id until some call passes false.
        /// </summary>
        void PlayVoiceOverSecondHalf(int id_vo, bool condition)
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
        /// <summary>
        /// Moves Sarah (entity slot 0) to a save statue. It asks GetUniqueEntityIdFromIndex for the
        /// statue after the last stored value. A result of -1 wraps the search back to index 0, and
        /// if that fallback also returns a negative value, nothing moves. Sarah is placed two tile
        /// heights off the statue's y; with a 32-unit tile that is 64 units. ResetCamera is then
        /// called for the new position.
        /// </summary>
        void CheatSkipToNextSaveStatue()
        {
            int id = GetUniqueEntityIdFromIndex(ENTITY_TYPE_SAVE_STATUE, CheatSkipToNextSaveStatue_LastStatueId + 1);
            if (id == -1)
                id = GetUniqueEntityIdFromIndex(ENTITY_TYPE_SAVE_STATUE, 0);
            if (id < 0)
                return;
            CheatSkipToNextSaveStatue_LastStatueId = id;
            Entity statue = entity[id];
            Entity sarah = entity[0];
            sarah.x = statue.x;
            sarah.y = statue.y + map.tile_size * 2;
            ResetCamera();
        }
        /// <summary>
        /// The structs are passed by ref, so they are not copied on each call. For the four
        /// direction actions, a connected pad's left stick counts once it passes joy_threshold
        /// strictly. With the default 0.4, lx = -0.5 triggers ACT_LEFT, while lx = -0.4 does not.
        /// If the stick test fails, the action is still true when either its mapped joystick button
        /// or its mapped key is down.
        /// </summary>
        bool UpdateActs_Single(int act, ref GamePadState g, ref KeyboardState keyState)
        {
            float lx, ly;
            Keys[] keyboard_map = control_map_keyboard;
            JoystickButtons[] joystick_map = control_map_joystick;
            if (g.IsConnected)
            {
                Microsoft.Xna.Framework.Input.GamePadThumbSticks sticks = g.ThumbSticks;
                lx = sticks.Left.X;
                ly = g.ThumbSticks.Left.Y;
                if (((act == ACT_LEFT) && (lx < -joy_threshold)) ||
                    ((act == ACT_RIGHT) && (lx > joy_threshold)) ||
                    ((act == ACT_DOWN) && (ly < -joy_threshold)) ||
                    ((act == ACT_UP) && (ly > joy_threshold)))
                    return true;
            }
            // Both bindings are checked for every action, so keyboard and pad can drive the same
            // action together.
            if (Cx.isJoystickButtonPressed(joystick_map[act], ref g) || keyState.IsKeyDown(keyboard_map[act]))
                return true;
            return false;
        }
        /// <summary>
        /// Reads the pad directly through the input manager and ignores the action maps. Only A, B,
        /// X, Y, Start and the two shoulder buttons count; the d-pad, Back, triggers and sticks do
        /// not. The non-short-circuit | evaluates every button query.
        /// </summary>
        bool isAnyGamePadButtonPressed(Nuclex.Input.ExtendedPlayerIndex index)
        {
            Microsoft.Xna.Framework.Input.GamePadState pad_state;
            pad_state = nuclex_input.GetGamePad(index).GetState();
            return pad_state.IsButtonDown(Buttons.A) |
                    pad_state.IsButtonDown(Buttons.B) |
                    pad_state.IsButtonDown(Buttons.X) |
                    pad_state.IsButtonDown(Buttons.Y) |
                    pad_state.IsButtonDown(Buttons.Start) |
                    pad_state.IsButtonDown(Buttons.LeftShoulder) |
                    pad_state.IsButtonDown(Buttons.RightShoulder);
        }
        /// <summary>
        /// Detects raw input, so it works even when the action maps are unset. Any pressed key
        /// counts, but on the pad only the buttons checked by isAnyGamePadButtonPressed on
        /// UpdateActs_main_pad do. It returns false while UpdateActs_first_exec is still true.
        /// </summary>
        bool isAnyInputEntered()
        {
            if (UpdateActs_first_exec)
                return false;
            if (isAnyGamePadButtonPressed(UpdateActs_main_pad))
                return true;
            if (Keyboard.GetState().GetPressedKeys().Length > 0)
                return true;
            return false;
        }
    }
}
