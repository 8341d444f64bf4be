/*
 * Maps pad and keyboard input to edge-triggered action flags, and keeps the persistent save buffer
 * and its storage I/O. It also holds the tile probes used for entity physics and the factories
 * that fill entity slots. UpdateActs fills acts_state, which isActActivated reads and may consume.
 * saved_data_bytes is shared state: the music, sfx and trophy setters write into it,
 * RMS_LoadSavedData fills it, and RMS_UpdateSavedData writes it to "data.sav". The generators all
 * claim a slot through FindFirstFreeEntity and return its index, or -1 when the table is full.
 * Each ProcessLeverTrigger_CastleN method is called with getZoom true to get a packed camera
 * target, or with getZoom false to run the lever's effect, mostly through
 * ActivateTrigger_DestroyWall.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

using Microsoft.Xna.Framework.Storage;
using System.IO;

using Steamworks;
using Nuclex;
using Nuclex.Input;	// using this namespace is the only way to get the gamepad info about Connected!

namespace AmazingPrincessSarah
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public partial class MainPRG : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Has two modes. While UpdateActs_first_exec is set, it only waits for a pad button or any
        /// key to choose the main device. After that, each call compares this call's pad and
        /// keyboard state with the previous call's state to set acts_state.
        /// </summary>
        private void UpdateActs()
        {
            // first exec: get the main input device by checking if any controller has the pressed any button (or simply pressing a keyboard button)
            if (UpdateActs_first_exec)
            {
                // Declared outside the loops because both the pad scan and the keyboard fallback
                // reuse it.
                ExtendedPlayerIndex i;

                // The scan does not break, so if several attached pads are pressed in the same
                // call, the highest index wins.
                for (i = (ExtendedPlayerIndex)0; i <= ExtendedPlayerIndex.Eight; i++)
                    if (nuclex_input.GetGamePad(i).IsAttached)
                        if (isAnyGamePadButtonPressed(i))
                        {
                            // The choice is not final yet: a key press below, in the same call,
                            // overwrites it.
                            UpdateActs_main_pad = i;
                            UpdateActs_first_exec = false;
                        }

                // any keyboard button was pressed?
                KeyboardState ks = Keyboard.GetState();
                // A key press also counts as choosing a device. In that case the main pad becomes
                // the lowest-indexed attached pad, so that pad input still works alongside the
                // keyboard.
                Keys[] keys = ks.GetPressedKeys();
                if (keys.Length > 0)
                {
                    // Default used when no pad is attached at all.
                    UpdateActs_main_pad = ExtendedPlayerIndex.One;

                    // The loop walks downward, so the last assignment is the lowest attached
                    // index. For example, with pads attached at Three and Five, Three is kept.
                    for (i = ExtendedPlayerIndex.Eight; i >= ExtendedPlayerIndex.One; i--)
                        if (nuclex_input.GetGamePad(i).IsAttached)
                            UpdateActs_main_pad = i;

                    UpdateActs_first_exec = false;
                }

                // second part: now CLEAR ALL ACTS, and set acts[9] because it's the "any button" button
                if (!UpdateActs_first_exec)
                {
                    // True only when the chosen index is below 4, that is, One to Four. Any higher
                    // ExtendedPlayerIndex counts as a different kind of pad.
                    isUsing360Pad = (int)UpdateActs_main_pad < 4;

                    for (int j = 0; j < MAX_ACT; j++)
                        acts_state[j] = false;
                }

                // Raised on every first-exec call, even before a device is chosen, so menus
                // waiting on act 9 see a press as soon as detection finishes. Because the clearing
                // loop above runs first, this flag survives it.
                acts_state[9] = true;	// ANY BUTTON

                // The old pad and keyboard states are not set on this call. Normal edge detection
                // starts on the next call.
                return;
            }

            // Always true here, because the first-exec branch returns; the check only guards the
            // normal path.
            if (!UpdateActs_first_exec)
            {
                // add actual time
                GamePadState gs = nuclex_input.GetGamePad(UpdateActs_main_pad).GetState();
                // Keyboard state is read separately from the pad, so keys are always mapped,
                // whichever pad is the main one.
                KeyboardState ks = Keyboard.GetState();

                // update joystick status
                this.joy_x = gs.IsConnected ? gs.ThumbSticks.Left.X : 0;
                // This reads acts_state from the previous call, because the act loop below runs
                // afterwards. A digital left or right overrides the analog stick with a full -1 or
                // +1.
                if (acts_state[ACT_LEFT])	// left
                    this.joy_x = -1.0f;
                else if (acts_state[ACT_RIGHT])
                    this.joy_x = 1.0f;

                // A disconnected pad gives 0. Up maps to +1 and down to -1, matching the
                // thumbstick's Y sign.
                this.joy_y = gs.IsConnected ? gs.ThumbSticks.Left.Y : 0;
                if (acts_state[ACT_UP])
                    this.joy_y = 1.0f;
                else if (acts_state[ACT_DOWN])
                    this.joy_y = -1.0f;

                // update acts according to gamepad/keyboard buttons
                for (int act = 0; act < MAX_ACT; act++)
                {
                    // Edge logic, per act: if not held now, the flag is false; if held now but not
                    // held before, the flag is true; if held now and before, the flag is left
                    // unchanged. A held button therefore stays true until a consumer clears it,
                    // and it cannot fire again until it is released.
                    if (!UpdateActs_Single(act, ref gs, ref ks))	// PRESSED NOW?
                        acts_state[act] = false;
                    else if (!UpdateActs_Single(act, ref UpdateActs_oldgamepad_state, ref UpdateActs_oldkeyboard_state))	// NOT PRESSED BEFORE?
                        acts_state[act] = true;
                }

                // Must run after the act loop; otherwise every held button would look newly
                // pressed on each call.
                UpdateActs_oldgamepad_state = gs;
                UpdateActs_oldkeyboard_state = ks;
            }
        }

        /// <summary>
        /// Returns the current edge flag. With press_and_release true it also consumes the flag, so
        /// the same press is reported once until the button is released and pressed again (see
        /// UpdateActs).
        /// </summary>
        private bool isActActivated(int act, bool press_and_release)
        {
            bool res = acts_state[act];
            if (res)
                if (press_and_release)
                    acts_state[act] = false;
            return res;
        }

        /// <summary>
        /// Setting the counter to 0 marks an exit as pending. SetMenuPhase uses -1 together with
        /// MENU_EXIT_NULL to mean that no exit is in progress.
        /// </summary>
        private void SetMenuExitCode(int code)
        {
            menu_exit_counter = 0;
            menu_exit_code = code;
        }

        /// <summary>
        /// Resets all per-phase menu state: the counter, the pending exit and the selection back to
        /// the first item. It then refreshes the blend, so a new phase never inherits the previous
        /// one's cursor or exit.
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

        private void SetGamePhase(int phase)
        {
            game_phase = phase;
            game_phase_counter = 0;
        }

        /// <summary>
        /// Changes only the in-memory save byte and the live sound flag. Nothing reaches storage
        /// until RMS_UpdateSavedData runs.
        /// </summary>
        private void SetMusicStatus(bool isMusicOn)
        {
            saved_data_bytes[SAVE_OFFSET_IS_MUSIC_ON] = (byte)(isMusicOn ? 1 : 0);
            sound.isPlayMusicAllowed = isMusicOn;
        }

        private void SetSfxStatus(bool isSfxOn)
        {
            saved_data_bytes[SAVE_OFFSET_IS_SFX_ON] = (byte)(isSfxOn ? 1 : 0);
            sound.isPlaySoundFXAllowed = isSfxOn;
        }

        /// <summary>
        /// The result of isValidInstantSavegame is discarded; only its side effects remain.
        /// </summary>
        private void DebugPrintDumpSavedData()
        {
            isValidInstantSavegame();
        }

        /// <summary>
        /// Pushes every trophy whose save byte is set, for indices 0 to MAX_TROPHIES-1, so Steam
        /// matches the local save. Trophies already known to Steam are sent again.
        /// </summary>
        private void SyncAchievementsWithSteam()
        {
            for (int a = 0; a < MAX_TROPHIES; a++)
                if (isTrophyWon(a))
                    steamwrapper.SetAchievementByID(a);
        }

        /// <summary>
        /// Builds a full set of defaults in the buffer first, then overwrites them from "data.sav"
        /// when a storage device is present. With no device, the game runs on the defaults and
        /// shows message 13.
        /// </summary>
        private void RMS_LoadSavedData()    // and initialize saved data
        {
            // The array is freshly allocated and zeroed, so every save field not set below starts
            // at 0.
            saved_data_bytes = new byte[SAVE_LENGTH];
            for (int i = 0; i < saved_data_bytes.Length; i++) saved_data_bytes[i] = 0;

            SetMusicStatus(true);
            SetSfxStatus(true);

            DisplayMode display_mode = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
            // Defaults to the desktop resolution in fullscreen. The last flag is true when the
            // width is not a multiple of 640. For example, 1366 gives true, while 1280 and 1920
            // give false.
            SaveScreenSettings(display_mode.Width, display_mode.Height, true, display_mode.Width % 640 != 0);

            // The experience level defaults to 1, not 0.
            SetSavedIntAtPos(1, SAVE_OFFSET_EXP_LEVEL);	// level == 1

            // This early return skips control loading and file I/O, but the sound and screen
            // defaults above are already in place.
            if (Cx.storage_device == null || !Cx.storage_device.IsConnected)   // not connected
            {
                SetInfoText(language.Item(13), 120, true);

                return;
            }

            // reset controls to default and then load controls from save
            ResetControlsToDefault();
            // Runs before the file is read, so a file created below is written from a buffer that
            // already holds the defaults.
            SaveControls(false);

            // Open a storage container.
            IAsyncResult result = Cx.storage_device.BeginOpenContainer(RMS_StoreName, null, null);
            // Blocks until the container is open, which turns the async storage API into a
            // synchronous load.
            result.AsyncWaitHandle.WaitOne();

            StorageContainer container = Cx.storage_device.EndOpenContainer(result);

            // Check to see whether the save exists.
            string filename = "data.sav";
            Stream stream;
            // An existing file overwrites the whole default buffer. A missing file is created from
            // the defaults, so the next load finds it.
            if (container.FileExists(filename))
            {
                // Open the file.
                stream = container.OpenFile(filename, FileMode.Open);
                stream.Read(saved_data_bytes, 0, saved_data_bytes.Length);
            }
            else
            {
                // Create the file.
                stream = container.CreateFile(filename);
                stream.Write(saved_data_bytes, 0, saved_data_bytes.Length);
            }
            stream.Close();

            container.Dispose();

            // and THEN load custom-saved controls...
            LoadControlsFromSave();

            // Reads the sound flags back from the loaded bytes instead of calling SetMusicStatus,
            // which would overwrite the loaded values. Music that is already playing is stopped
            // when the save has it off.
            sound.isPlayMusicAllowed = saved_data_bytes[SAVE_OFFSET_IS_MUSIC_ON] == 0 ? false : true;
            sound.isPlaySoundFXAllowed = saved_data_bytes[SAVE_OFFSET_IS_SFX_ON] == 0 ? false : true;
            if (!sound.isPlayMusicAllowed)
                sound.StopMusic();

            DebugPrintDumpSavedData();	// debug
        }

        /// <summary>
        /// Writes the whole buffer from position 0 over the existing "data.sav". When the file does
        /// not exist, nothing is written and no file is created.
        /// </summary>
        private void RMS_UpdateSavedData()   // RMS: Record Management System. to be used when saving mid play
        {
            if (Cx.storage_device == null || !Cx.storage_device.IsConnected)   // not connected
            {
                SetInfoText(language.Item(13), 120, true);

                return;
            }

            // Open a storage container.
            IAsyncResult result = Cx.storage_device.BeginOpenContainer(RMS_StoreName, null, null);
            result.AsyncWaitHandle.WaitOne();
            StorageContainer container = Cx.storage_device.EndOpenContainer(result);
            string filename = "data.sav";

            // Check to see whether the save exists.
            if (container.FileExists(filename))
            {
                // Open the file.
                Stream stream = container.OpenFile(filename, FileMode.Open);
                // The stream is opened with FileMode.Open and written from its start, so the file
                // keeps SAVE_LENGTH bytes of current data.
                stream.Write(saved_data_bytes, 0, saved_data_bytes.Length);
                stream.Close();
            }

            container.Dispose();
        }

        /// <summary>
        /// Removes "data.sav" from storage only. saved_data_bytes in memory keeps its current
        /// values until RMS_LoadSavedData runs again.
        /// </summary>
        private void RMS_DeleteSavedData()
        {
            if (Cx.storage_device == null || !Cx.storage_device.IsConnected)   // not connected
            {
                SetInfoText(language.Item(13), 120, true);

                return;
            }

            // Open a storage container.
            IAsyncResult result = Cx.storage_device.BeginOpenContainer(RMS_StoreName, null, null);
            result.AsyncWaitHandle.WaitOne();
            StorageContainer container = Cx.storage_device.EndOpenContainer(result);
            string filename = "data.sav";

            // Check to see whether the save exists.
            if (container.FileExists(filename))
                container.DeleteFile(filename);

            container.Dispose();
        }

        /// <summary>
        /// Trophy flags are one byte each, starting at SAVE_TROPHY_START. Any nonzero byte counts
        /// as won.
        /// </summary>
        private bool isTrophyWon(int idx)
        {
            return saved_data_bytes[idx + SAVE_TROPHY_START] == 0 ? false : true;
        }

        /// <summary>
        /// The Steam call happens on every call, even for trophies already won. The save byte and
        /// the on-screen notice are set only the first time.
        /// </summary>
        private void SetTrophyWin(int idx)
        {
            steamwrapper.SetAchievementByID(idx);

            if (isTrophyWon(idx))
                return;

            // a new trophy was won! show trophy notice: set idx, set status
            saved_data_bytes[idx + SAVE_TROPHY_START] = 1;

            // Restarting the counter and setting the index make the trophy notice show for this
            // idx.
            DrawTrophy_counter = 0;
            DrawTrophy_n = idx;
        }

        /// <summary>
        /// Returns true when the pixel is passable, that is, its tile is not solid. Maneki Neko
        /// tiles also count as passable when ignore_manekineko is set, whatever isSolidTile says
        /// about them.
        /// </summary>
        private bool isTileNotWalkable(float x, float y, bool ignore_manekineko)
        {
            int tile = map.GetTileAtPositionPixel((int)x, (int)y);

            // When ignore_manekineko is false, a Maneki Neko tile falls through to the ordinary
            // solid check.
            if (isManekinekoTile(tile))	// a Maneki Neko tile?
                if (ignore_manekineko)
                    return true;

            return !map.isSolidTile(tile);
        }

        /// <summary>
        /// Falling means that every sample along the bottom edge of the collision box is passable;
        /// a single solid sample means the entity is standing. Bosses pass true, so they drop
        /// through Maneki Neko tiles.
        /// </summary>
        private bool isEntityFalling(ref Entity e)
        {
            int i, y, minx2, maxx2;
            bool isFalling = true;

            // sample the bottom line of the CBox every half tile to escape from different size of tiles
            y = e.cbox_y2; minx2 = e.cbox_x1 / 2; maxx2 = e.cbox_x2 / 2;

            // The x range is half the box width. For example, with a box from -10 to 10 and
            // tile_size 16, the samples are at -5 and 3, followed by the final sample at 5.
            for (i = minx2; i < maxx2; i += map.tile_size / 2)
                isFalling &= isTileNotWalkable(i + e.x, y + e.y, e.type == ENTITY_TYPE_BOSS);

            // The loop stops before maxx2, so this extra sample always checks the right end.
            isFalling &= isTileNotWalkable(maxx2 + e.x, y + e.y, e.type == ENTITY_TYPE_BOSS);	// final part

            return isFalling;
        }

        /// <summary>
        /// True when the front-foot point stands on ground but the point one step ahead (x + vx)
        /// does not, meaning the next move would walk off a ledge.
        /// </summary>
        private bool isEntityOnTheEdge(ref Entity e)
        {
            float x, y;
            bool isBoss = e.type == ENTITY_TYPE_BOSS;

            // An entity already in the air is not treated as standing on an edge.
            if (isEntityFalling(ref e))	// falling always go over the edge
                return false;

            // The probe uses half of the box's front offset, which matches the halved width used
            // by isEntityFalling.
            x = e.x + (e.isLeftFacing ? (e.cbox_x1 / 2) : (e.cbox_x2 / 2));
            y = e.y + e.cbox_y2;

            // The look-ahead uses e.vx as it is, so the step follows the actual velocity rather
            // than isLeftFacing.
            return (!isTileNotWalkable(x, y, isBoss) && isTileNotWalkable(x + e.vx, y, isBoss));
        }

        /// <summary>
        /// The opposite of isEntityFalling: this samples the top edge, and a single solid sample is
        /// enough to count as a roof.
        /// </summary>
        private bool isEntityAgainstRoof(ref Entity e)
        {
            int i, y, minx2, maxx2;
            bool isRoof = false;

            // sample the top line of the CBox every half tile to escape from different size of tiles
            y = e.cbox_y1; minx2 = e.cbox_x1 / 2; maxx2 = e.cbox_x2 / 2;

            for (i = minx2; i < maxx2; i += map.tile_size / 2)
                isRoof |= map.isSolidTile(map.GetTileAtPositionPixel((int)(i + e.x), (int)(y + e.y)));

            isRoof |= map.isSolidTile(map.GetTileAtPositionPixel((int)(maxx2 + e.x), (int)(y + e.y)));

            return isRoof;
        }

        /// <summary>
        /// Probes one tile column beside the entity, over the middle half of the box height. On the
        /// first solid tile it returns true and writes that tile's coordinates to tile_x and
        /// tile_y.
        /// </summary>
        private bool isEntityAgainstWall(ref Entity e, bool isCheckingLeftSide, ref int tile_x, ref int tile_y)
        {
            int x, ymin, ymax, i, j, at;

            // This is the point a quarter of the way down from the top. With cbox_y1=-40 and
            // cbox_y2=0, ymin is -30 and ymax is -10, so the head and the feet are not probed.
            ymin = (e.cbox_y1 * 3 + e.cbox_y2) / 4;		// *3 / *4
            ymax = (e.cbox_y1 + e.cbox_y2 * 3) / 4;
            // The side offset is doubled before it is added to e.x. With cbox_x1=-10, the probe is
            // 20 pixels to the left.
            x = (int)(((isCheckingLeftSide ? e.cbox_x1 : e.cbox_x2) * 2 + e.x)) / map.tile_size;

            // Only the column is bounds-checked. An entity partly off the map horizontally never
            // counts as against a wall.
            if (x < 0 || x >= map.Width())
                return false;

            for (i = ymin; i < ymax; i += map.tile_size / 2)
            {
                j = (int)(i + e.y) / map.tile_size;
                at = map.GetTileAtPosition(x, j, 0);
                if (map.isSolidTile(at))
                {
                    tile_x = x;
                    tile_y = j;
                    return true;
                }
            }

            // The loop stops before ymax, so this sample checks the bottom of the probed band.
            j = (int)(ymax + e.y) / map.tile_size;	// final part
            at = map.GetTileAtPosition(x, j, 0);
            if (map.isSolidTile(at))
            {
                tile_x = x;
                tile_y = j;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Use this overload when only the yes/no answer is needed. The tile coordinates are
        /// discarded.
        /// </summary>
        private bool isEntityAgainstWall(ref Entity e, bool isCheckingLeftSide)
        {
            int tile_x = 0, tile_y = 0; // meaningless here
            return isEntityAgainstWall(ref e, isCheckingLeftSide, ref tile_x, ref tile_y);
        }

        /// <summary>
        /// Climbing requires every sample in the middle half of the box height to be solid. The
        /// probe column is 1.5 times the front edge offset, so the wall must cover that whole band.
        /// </summary>
        private bool isEntityClimbing(ref Entity e)
        {
            int x, ymin, ymax, i;
            bool res = true;

            // Facing picks the side. With cbox_x2=10, the probe is 15 pixels to the right of e.x.
            x = (e.isLeftFacing ? e.cbox_x1 : e.cbox_x2) * 3 / 2;
            ymin = (e.cbox_y1 * 3 + e.cbox_y2) / 4;		// *3 / *4
            ymax = (e.cbox_y1 + e.cbox_y2 * 3) / 4;

            for (i = ymin; i < ymax; i += map.tile_size / 2)
                res &= map.isSolidTile(map.GetTileAtPositionPixel((int)(x + e.x), (int)(i + e.y)));

            res &= map.isSolidTile(map.GetTileAtPositionPixel((int)(x + e.x), (int)(ymax + e.y)));

            return res;
        }

        /// <summary>
        /// A linear scan for the lowest slot whose type is ENTITY_TYPE_NULL. It returns -1 when all
        /// MAX_ENTITIES slots are in use. Index 0 is the player (see GenerateEnemyGeneric), so it
        /// is only free when the player's slot is empty.
        /// </summary>
        private int FindFirstFreeEntity()
        {
            int i, idx = -1;

            // The idx < 0 condition ends the loop at the first free slot.
            for (i = 0; i < MAX_ENTITIES && idx < 0; i++)
                if (entity[i].type == ENTITY_TYPE_NULL)
                    idx = i;

            return idx;
        }

        /// <summary>
        /// Sets up a square collision box of the given radius centred on the position, faces the
        /// entity along the sign of vx, and starts it in WALKING status. A vx of 0 faces right.
        /// </summary>
        private void InitEntity(ref Entity e, int type, int subtype, float x, float y, float vx, float vy, int bob_id, int cbox_radius, int damage)
        {
            e.isLeftFacing = vx < 0;
            e.init(type, x, y, vx, vy, bob_id, 0, damage, -1);
            e.subtype = subtype;
            e.set_cbox(-cbox_radius, -cbox_radius, cbox_radius, cbox_radius);
            e.set_status(Entity.WALKING);
        }

        private int GenerateEntityGeneric(int type, int subtype, float x, float y, float vx, float vy, int bob_id, int cbox_radius, int damage)
        {
            int idx = FindFirstFreeEntity();

            if (idx >= 0)
                InitEntity(ref entity[idx], type, subtype, x, y, vx, vy, bob_id, cbox_radius, damage);

            return idx;
        }

        /// <summary>
        /// Appends at static_entity_len and returns the new index. Unlike the generic pool, static
        /// entities are never reused.
        /// </summary>
        private int GenerateEntityStatic(int type, int subtype, float x, float y, float vx, float vy, int bob_id, int cbox_radius, int damage)
        {
            InitEntity(ref static_entity[static_entity_len], type, subtype, x, y, vx, vy, bob_id, cbox_radius, damage);

            static_entity_len++;

            return static_entity_len - 1;
        }

        /// <summary>
        /// The sound is muted during cutscenes. The result of GenerateEntityGeneric is returned as
        /// is, so it can be -1.
        /// </summary>
        private int GenerateFloatingHearts(float x, float y)
        {
            int new_idx = GenerateEntityGeneric(ENTITY_TYPE_BONUS, BONUS_SUBTYPE_FLOATING_HEART, x, y, 0, -0.5f, id_heart, 0, 0);

            if (game_phase != GAME_CUTSCENE)
                sound.PlaySoundFX(id_heart_generated_sound + Cx.Rand(2), false);

            return new_idx;
        }

        /// <summary>
        /// Creates an idle energy pickup whose max_hp holds the amount restored, with a box 16
        /// pixels wide standing on its y. The sound plays even when no slot was free.
        /// </summary>
        private int GenerateBonusEnergy(float x, float y, float vx, float vy, int bonus_hp)
        {
            int generated = GenerateEntityGeneric(ENTITY_TYPE_BONUS, BONUS_SUBTYPE_ENERGY, x, y, vx, vy, id_heart, 0, 0);

            if (generated >= 0)
            {
                Entity bonus;
                bonus = entity[generated];

                bonus.max_hp = bonus_hp;
                bonus.status = Entity.IDLING;
                bonus.set_cbox(-8, -16, 8, 0);
            }

            sound.PlaySoundFX(id_heart_generated_sound + Cx.Rand(2), false);

            return generated;
        }

        /// <summary>
        /// Arrow damage grows by a factor of 1.5 per level above 1 and is truncated. Levels 1, 2
        /// and 3 give 2, 3 and 4.
        /// </summary>
        private int GenerateArrow(float x, float y, float vx, float vy, int level)
        {
            int new_idx;
            int damage = (int)(2 * Math.Pow(1.5, level - 1));

            new_idx = GenerateEntityGeneric(ENTITY_TYPE_ARROW, 0, x, y, vx, vy, id_arrow, 8, damage);
            if (new_idx >= 0)
                entity[new_idx].level = level;

            return new_idx;
        }

        /// <summary>
        /// Flames follow the same growth from a base of 3, giving 3, 4, 6 and 10 for levels 1 to 4.
        /// </summary>
        private int GenerateFlame(float x, float y, float vx, float vy, int level)
        {
            int new_idx;
            int damage = (int)(3 * Math.Pow(1.5, level - 1));
            // The sprite offset is clamped to 3, so levels 4 and above share the fourth flame
            // sprite.
            int level_bob_id = id_enemy_flame + ( (level-1) < 3 ? (level-1) : 3);

            new_idx = GenerateEntityGeneric(ENTITY_TYPE_FLAME, 0, x, y, vx, vy, level_bob_id, 8, damage);
            if (new_idx >= 0)
            {
                entity[new_idx].set_cbox(-6, -20, 6, 0);
                entity[new_idx].level = level;
            }

            return new_idx;
        }

        /// <summary>
        /// Raises enemy levels in harder new-game-plus modes. This depends on the mode constants
        /// being ordered, so that NEWGAMEPLUS_DRUNK is below NEWGAMEPLUS_VAMPIRE. Below DRUNK, the
        /// level is unchanged. From DRUNK up to just below VAMPIRE, it is raised by 1; from VAMPIRE
        /// on, by 2; in both cases it is capped at 4. For example, level 3 in VAMPIRE gives 4.
        /// </summary>
        private int GetEnemyBaseLevelAccordingToNewGamePlus(int level)
        {
            return actual_newgame < NEWGAMEPLUS_DRUNK ? level : (actual_newgame < NEWGAMEPLUS_VAMPIRE ? Math.Min(4, level + 1) : Math.Min(4, level + 2));
        }

        /// <summary>
        /// Each new-game-plus mode scales boss damage by its own factor and replaces hp and max_hp
        /// with a fixed value chosen by the current castle number, 1 to 5, ignoring the hp set by
        /// GenerateEnemyGeneric.
        /// </summary>
        private void ModifyBossStatsAccordingToNewGamePlus(ref Entity boss)
        {
            int aux;

            // Normal mode keeps the stats computed by GenerateEnemyGeneric unchanged.
            if (actual_newgame == NEWGAMEPLUS_NORMAL)	// do not modify in NEWGAMEPLUS_NORMAL
                return;

            if (actual_newgame == NEWGAMEPLUS_ANGRY)
            {
                boss.damage *= 2;
                aux = 0;
                if (actual_castle == 1)
                    aux = 8000;
                else if (actual_castle == 2)
                    aux = 1800;
                else if (actual_castle == 3)
                    aux = 1400;
                else if (actual_castle == 4)
                    aux = 1200;
                else if (actual_castle == 5)
                    aux = 8000;
                boss.hp = boss.max_hp = aux;
            }
            else if (actual_newgame == NEWGAMEPLUS_DRUNK)
            {
                boss.damage *= 3;
                aux = 0;
                if (actual_castle == 1)
                    aux = 15000;
                else if (actual_castle == 2)
                    aux = 3000;
                else if (actual_castle == 3)
                    aux = 2000;
                else if (actual_castle == 4)
                    aux = 2400;
                else if (actual_castle == 5)
                    aux = 16000;
                boss.hp = boss.max_hp = aux;
            }
            else if (actual_newgame == NEWGAMEPLUS_CURSED)
            {
                // The float multiply is truncated. For example, a damage of 10 becomes 35 and 3
                // becomes 10.
                boss.damage = (int)(boss.damage * 3.5f);
                aux = 0;
                if (actual_castle == 1)
                    aux = 30000;
                else if (actual_castle == 2)
                    aux = 4000;
                else if (actual_castle == 3)
                    aux = 3000;
                else if (actual_castle == 4)
                    aux = 1900;
                else if (actual_castle == 5)
                    aux = 8000;
                boss.hp = boss.max_hp = aux;
            }
            else if (actual_newgame == NEWGAMEPLUS_BAT)
            {
                boss.damage *= 4;
                aux = 0;
                if (actual_castle == 1)
                    aux = 30000;
                else if (actual_castle == 2)
                    aux = 3000;
                else if (actual_castle == 3)
                    aux = 600;
                else if (actual_castle == 4)
                    aux = 1000;
                else if (actual_castle == 5)
                    aux = 4000;
                boss.hp = boss.max_hp = aux;
            }
            else if (actual_newgame == NEWGAMEPLUS_NATURIST)
            {
                boss.damage *= 5;
                aux = 0;
                if (actual_castle == 1)
                    aux = 35000;
                else if (actual_castle == 2)
                    aux = 3000;
                else if (actual_castle == 3)
                    aux = 100;
                else if (actual_castle == 4)
                    aux = 50;
                else if (actual_castle == 5)
                    aux = 4000;
                boss.hp = boss.max_hp = aux;
            }
            else if (actual_newgame == NEWGAMEPLUS_VAMPIRE)
            {
                boss.damage *= 5;
                aux = 0;
                if (actual_castle == 1)
                    aux = 55000;
                else if (actual_castle == 2)
                    aux = 6400;
                else if (actual_castle == 3)
                    aux = 3000;
                else if (actual_castle == 4)
                    aux = 3000;
                else if (actual_castle == 5)
                    aux = 10000;
                boss.hp = boss.max_hp = aux;
            }
        }

        /// <summary>
        /// Takes a free slot, scales hp, damage and speed by level, turns the enemy to face the
        /// player in entity 0, and gives it a standard box 20 wide and 40 tall standing on y. It
        /// returns -1 when no slot is free.
        /// </summary>
        private int GenerateEnemyGeneric(int type, int base_bob_id, float x, float y, int max_hp, int damage, float vx, int level)
        {
            int idx = FindFirstFreeEntity(), level_bob_id;

            if (idx < 0)
                return -1;

            // Entities with the THROWABLE bit keep their given level. All others are raised by the
            // new-game-plus rule.
            if ((type & ENTITY_TYPE_THROWABLE) == 0)
                level = GetEnemyBaseLevelAccordingToNewGamePlus(level);

            // Spawning a boss clears every ghost entity before the boss claims its slot.
            if (type == ENTITY_TYPE_BOSS)
                RemoveEntitiesOfType(ENTITY_TYPE_GHOST);  // remove all ghosts

            // Scaling per level above 1: hp times 1.7, damage times 1.5, and speed times 1.1 for
            // bats or 1.3 for others. For example, level 3 turns hp 100 into 289 and damage 10
            // into 22.
            max_hp = (int)(max_hp * Math.Pow(1.7f, level - 1));
            damage = (int)(damage * Math.Pow(1.5, level - 1));
            vx = (float)(vx * Math.Pow(type == ENTITY_TYPE_BAT ? 1.1f : 1.3f, level - 1));

            Entity e, sarah;
            e = entity[idx];
            sarah = entity[0];
            // Faces left when the player is left of the spawn x. The vx sign is then flipped so
            // that the enemy moves toward the player.
            e.isLeftFacing = sarah.x < x;

            // When type shares no bits with this constant, the sprite is offset by level-1,
            // clamped to 3. Otherwise the base sprite is used at every level.
            level_bob_id = (type & 1074659328) == 0 ? level - 1 : 0;
            level_bob_id = level_bob_id < 3 ? level_bob_id : 3;

            // Enemies start with zero vertical speed; only vx is scaled.
            e.init(type, x, y, vx * (e.isLeftFacing ? -1 : 1), 0, base_bob_id + level_bob_id, max_hp, damage, -1);
            e.level = level;
            e.subtype = 0;
            e.set_cbox(-10, -40, 10, 0);
            e.set_status(Entity.WALKING);

            return idx;
        }

        /// <summary>
        /// Actors are created through the enemy path with 1 hp, no damage and level 1, and only
        /// then get their own subtype.
        /// </summary>
        private int GenerateActor(int actor_subtype, int bob_id, float x, float y)
        {
            int idx = GenerateEnemyGeneric(ENTITY_TYPE_ACTOR, bob_id, x, y, 1, 0, 1, 1);
            Entity actor;
            if (idx < 0)
                return idx;
            actor = entity[idx];
            actor.subtype = actor_subtype;

            return idx;
        }

        /// <summary>
        /// Takes tile coordinates and converts them to pixels. The velocity is the sign of each
        /// axis delta, so every component is -1, 0 or 1. For example, going from (10,5) to (14,5)
        /// gives vx=1, vy=0 and the X subtype.
        /// </summary>
        private void GenerateMovingPlatformXY(float start_x_tile, float start_y_tile, float end_x_tile, float end_y_tile)
        {
            int generated, final_bob_id;
            int tam_tile = map.tile_size;

            generated = FindFirstFreeEntity();
            if (generated < 0)
                return;

            Entity platform;
            platform = entity[generated];
            platform.isLeftFacing = true;

            final_bob_id = id_map_tile;

            platform.init(ENTITY_TYPE_MOVING_PLATFORM, start_x_tile * tam_tile, start_y_tile * tam_tile, Math.Sign(end_x_tile - start_x_tile), Math.Sign(end_y_tile - start_y_tile), final_bob_id, 0, 0, -1);
            // Any change in x selects the X subtype, so a diagonal route is typed as X. The Y
            // subtype is used only when x stays the same.
            platform.subtype = end_x_tile != start_x_tile ? MOVING_PLATFORM_SUBTYPE_X : MOVING_PLATFORM_SUBTYPE_Y;

            platform.end_x = end_x_tile * tam_tile;
            platform.end_y = end_y_tile * tam_tile;
            // The box spans one tile either side of x and one tile down from y.
            platform.set_cbox(-map.tile_size, 0, 0 + map.tile_size, map.tile_size);
            platform.set_status(Entity.WALKING);
        }

        /// <summary>
        /// Creates a motionless, IDLING platform at a tile position and returns its index, or -1
        /// when no slot is free.
        /// </summary>
        private int GenerateMovingPlatformDisappearingOrTriggered(bool isDisappearingPlatform, float x_tile, float y_tile)
        {
            int generated, bob_id;
            int tam_tile = map.tile_size;

            generated = FindFirstFreeEntity();
            if (generated < 0)
                return -1;

            Entity platform;
            platform = entity[generated];
            platform.isLeftFacing = true;

            bob_id = id_map_tile;

            platform.init(ENTITY_TYPE_MOVING_PLATFORM, x_tile * tam_tile, y_tile * tam_tile, 0, 0, bob_id, 0, 0, -1);
            platform.subtype = isDisappearingPlatform ? MOVING_PLATFORM_SUBTYPE_DISAPPEARING : MOVING_PLATFORM_SUBTYPE_TRIGGERED;

            // end_y is set to the map's pixel height.
            platform.end_y = map.HeightPixel();
            platform.set_cbox(-map.tile_size, 0, 0 + map.tile_size, map.tile_size);
            platform.set_status(Entity.IDLING);

            return generated;
        }

        /// <summary>
        /// Switches to the cutscene phase and sets the music volume target to 0.
        /// </summary>
        private void SetCutScene(int cut_scene)
        {
            SetGamePhase(GAME_CUTSCENE);
            game_cut_scene = cut_scene;
            sound.SetVolumeMusicTarget(0);

            // Anything the player is carrying is dropped first and then removed entirely, so it
            // cannot remain during the cutscene.
            int son = entity[0].son;
            if (son >= 0)
            {
                UpdateSarah_DropSon();
                entity[son].type = ENTITY_TYPE_NULL;
            }
        }

        /// <summary>
        /// The sound always plays, even when no enemy could be created.
        /// </summary>
        private void ActivateTrigger_GenerateAppearingEntity(int type_of_enemy, float x, float y, int level)
        {
            int idx = GenerateEnemyOfType(type_of_enemy, x, y, level);

            // A result of 0 is skipped as well as -1, so the player slot never receives the
            // appearing status or smoke.
            if (idx > 0)	// if not Sarah!
            {
                entity[idx].set_status(Entity.APPEARING);
                GenerateSmokeParticles(x, y, DEFAULT_TIME_POSITION_APPEARING);
            }

            sound.PlaySoundFX(id_ambush_sound, false);
        }

        /// <summary>
        /// For every solid tile in the rectangle, spawns four fragment particles, one per quadrant,
        /// then clears the map mask there and refreshes shadows and render targets over a padded
        /// area.
        /// </summary>
        private void ActivateTrigger_DestroyWall(int x_tile, int y_tile, int w_tile, int h_tile, bool isRecalcShadowsNeeded = true)
        {
            int i, j, k, particle_idx, mask;

            for (i = 0; i < w_tile; i++)
                for (j = 0; j < h_tile; j++)
                {
                    int xpos = (i + x_tile) * map.tile_size, ypos = (j + y_tile) * map.tile_size, x, y;

                    mask = map.GetTileAtPosition(i + x_tile, j + y_tile, 0);
                    if (map.isSolidTile(mask))	// if it is SOLID, then create 4 particles
                        for (k = 0; k < 4; k++)
                        {
                            // k=0 is top-left, 1 bottom-left, 2 top-right and 3 bottom-right: k>1
                            // moves right by half a tile, and an odd k moves down by half a tile.
                            x = xpos + (k > 1 ? map.tile_size / 2 : 0);
                            y = ypos + (k % 2 > 0 ? map.tile_size / 2 : 0);
                            // Top-half fragments (even k) start with a stronger upward speed, -3.5
                            // against -1.5, so they spread apart as they fall.
                            particle_idx = GenerateEntityGeneric(ENTITY_TYPE_PARTICLE, PARTICLE_SUBTYPE_WALL_FRAGMENT, x, y,
                                Cx.Rand(5) - 2, (k % 2 == 0 ? -3.5f : -1.5f) - Cx.Rand(10) * 0.1f, map.id_tile, map.tile_size / 2, 0);

                            // extra packs the quadrant k into the top byte and the tile mask into
                            // the low 24 bits.
                            if (particle_idx >= 0)
                                entity[particle_idx].extra = k << 24 | (16777215 & mask);
                        }
                }

            // The mask is cleared after the particles read it, so each fragment still records the
            // tile it came from.
            map.SetMaskRegion(x_tile, y_tile, w_tile, h_tile, 0, false);
            // The dirty rectangle is grown by fixed margins and clamped to the map, so shadows
            // just outside the removed tiles are recomputed too.
            map.corrupt_rtt_x1 = Math.Max(0, map.corrupt_rtt_x1 - DEFAULT_TRIGGER_SHADOW_CORRUPT_EXTRA_RTT_X);
            map.corrupt_rtt_y1 = Math.Max(0, map.corrupt_rtt_y1 - DEFAULT_TRIGGER_SHADOW_CORRUPT_EXTRA_RTT_Y);
            map.corrupt_rtt_x2 = Math.Min(map.Width() - 1, map.corrupt_rtt_x2 + DEFAULT_TRIGGER_SHADOW_CORRUPT_EXTRA_RTT_X);
            map.corrupt_rtt_y2 = Math.Min(map.Height() - 1, map.corrupt_rtt_y2 + DEFAULT_TRIGGER_SHADOW_CORRUPT_EXTRA_RTT_Y2);

            Cx.CurrentTime();
            // Passing false skips the shadow pass but still refreshes the RTT images below.
            if (isRecalcShadowsNeeded)
                CalcCastleShadows(map.shadow_values, map.corrupt_rtt_x1, map.corrupt_rtt_y1, map.corrupt_rtt_x2, map.corrupt_rtt_y2);

            Cx.CurrentTime();
            map.UpdateRTTImages(false);

            Cx.CurrentTime();
            sound.PlaySoundFX(id_tile_explosion_sound, false);
        }

        /// <summary>
        /// Every subtype from TRIGGER_HIDDEN_CUTSCENE_FIRST upward counts as a hidden cutscene
        /// trigger.
        /// </summary>
        private bool isHiddenTrigger(int trigger_subtype)
        {
            return trigger_subtype >= TRIGGER_HIDDEN_CUTSCENE_FIRST;
        }

        /// <summary>
        /// Subtypes map to cutscenes starting at 1: TRIGGER_HIDDEN_CUTSCENE_FIRST plays cutscene 1,
        /// the next subtype plays cutscene 2, and so on.
        /// </summary>
        private void ActivateHiddenTrigger(ref Entity trigger)
        {
            SetCutScene(trigger.subtype - TRIGGER_HIDDEN_CUTSCENE_FIRST + 1);
        }

        /// <summary>
        /// Saves which lever was pulled so that the lever cutscene can look it up later.
        /// </summary>
        private void ActivateLeverTrigger(int entity_id)
        {
            SetCutScene(CS_SHOW_LEVERS_EFFECT);	// CS_SHOW_LEVERS_EFFECT
            trigger_lever_pressed_id = entity_id;
        }

        /// <summary>
        /// Packs the tile's pixel position as x in the high 16 bits and y in the low 16 bits.
        /// </summary>
        private int ProcessLeverTrigger_ReturnZoomToTile(int x_tile, int y_tile)
        {
            int tam_tile = map.tile_size;
            // Multiplication binds tighter than the shift, and the shift tighter than the bitwise
            // or. With tile_size 16, tile (29,118) gives x=464 and y=1888, so the result is
            // 464<<16 | 1888.
            return x_tile * tam_tile << 16 | y_tile * tam_tile;
        }

        /// <summary>
        /// Uses the same packing as ProcessLeverTrigger_ReturnZoomToTile, applied to the trigger's
        /// own pixel position.
        /// </summary>
        private int ProcessLeverTrigger_ReturnZoomToTrigger(ref Entity trigger)
        {
            return (int)trigger.x << 16 | (int)trigger.y;
        }

        /// <summary>
        /// Each CastleN method is a switch on the lever subtype with two modes. With getZoom true,
        /// it returns a packed camera target, or -1 to show none. With getZoom false, it runs the
        /// lever's effect and falls through to return -1.
        /// </summary>
        private int ProcessLeverTrigger_Castle1(ref Entity tr, bool getZoom)
        {
            if (tr.subtype == 1)   // 1st lever of slime beast
            {
                if (getZoom)
                    return ProcessLeverTrigger_ReturnZoomToTile(29, 118);
                else
                    ActivateTrigger_DestroyWall(28, 116, 2, 4, true);  // x_tile, y_tile, w_tile, h_tile
            }
            else if (tr.subtype == 2)	// second lever of pit traps
            {
                // -1 tells the caller that this lever has no zoom target.
                if (getZoom)	// not showing!
                    return -1;
                else
                    ActivateTrigger_DestroyWall(5, 64, 53, 1, true);
            }
            else if (tr.subtype == 3)		// 2nd trigger chest area, up to the cage!
            {
                if (getZoom)
                    return ProcessLeverTrigger_ReturnZoomToTrigger(ref tr);
                else
                {
                    ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_SKELETON, tr.x - 64, tr.y - 96, 1);
                    ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_SKELETON, tr.x + 64, tr.y - 96, 1);
                }
            }
            else if (tr.subtype == 4)	// alternate route from thousands of steps
            {
                if (getZoom)
                    return -1;
                else
                {
                    ActivateTrigger_DestroyWall(12, 37, 40, 2, true);
                    ActivateTrigger_DestroyWall(14, 45, 35, 3, true);
                }
            }
            else if (tr.subtype == 5)	// final trigger: first generate big tubers, then alternate route wall opens bellow
            {
                if (getZoom)
                    return ProcessLeverTrigger_ReturnZoomToTile(141, 20);
                else
                {
                    ActivateScreenShake(30);
                    ActivateTrigger_DestroyWall(128, 16, 25, 5, true);
                    ActivateTrigger_DestroyWall(128, 21, 17, 3, true);	// small square to release first left skulls
                    ActivateTrigger_DestroyWall(149, 21, 4, 4, true);
                }
            }

            // Reached in effect mode and for unknown subtypes. Both return -1.
            return -1;
        }

        /// <summary>
        /// Same two-mode layout as Castle1. Offsets in tam_tile units place spawned enemies
        /// relative to the lever in whole tiles.
        /// </summary>
        private int ProcessLeverTrigger_Castle2(ref Entity tr, bool getZoom)
        {
            int tam_tile = map.tile_size;

            if (tr.subtype == 1)		// 1st lever of pit traps
            {
                if (getZoom)
                    return ProcessLeverTrigger_ReturnZoomToTile(108, 61);
                else
                    ActivateTrigger_DestroyWall(107, 59, 3, 4, true);
            }
            else if (tr.subtype == 2)	// 2nd lever that not only open walls, but also generate entities
            {
                if (getZoom)
                    return ProcessLeverTrigger_ReturnZoomToTile(153, 32);
                else
                {
                    ActivateTrigger_DestroyWall(153, 24, 2, 8, true);
                    ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_SKELETON, tr.x - tam_tile * 7, tr.y, 1);
                    ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_FIRE_ELEMENTAL, tr.x - tam_tile * 11, tr.y, 1);
                    ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_BOMBERBEAST, tr.x - tam_tile * 15, tr.y, 1);
                    ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_SKELETON, tr.x - tam_tile * 26, tr.y, 1);
                }
            }
            else if (tr.subtype == 3)		// 3th lever to trap mages while in the beginning of race
            {
                if (getZoom)
                    return -1;
                else
                {
                    ActivateTrigger_DestroyWall(161, 111, 3, 7, true);
                    ActivateTrigger_DestroyWall(146, 111, 3, 7, true);
                }
            }
            else if (tr.subtype == 4)	// 4th lever to unlock final route
            {
                if (getZoom)
                    return ProcessLeverTrigger_ReturnZoomToTile(140, 142);
                else
                    ActivateTrigger_DestroyWall(139, 141, 3, 3, true);
            }
            else if (tr.subtype == 5)		// 5th lever: opens a wall and generates a demonette
            {
                if (getZoom)
                    return ProcessLeverTrigger_ReturnZoomToTile(29, 95);
                else
                {
                    ActivateTrigger_DestroyWall(27, 95, 5, 1, true);
                    // Unlike the others, this spawn uses a fixed map position, tile (35,102), not
                    // one relative to the lever.
                    ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_DEMONETTE, tam_tile * 35, tam_tile * 102, 1);
                }
            }
            else if (tr.subtype == 6)		// hidden lever: clears snow and opens route
            {
                if (getZoom)
                    return ProcessLeverTrigger_ReturnZoomToTile(36, 68);
                else
                    ActivateTrigger_DestroyWall(20, 66, 41, 1, true);
            }

            return -1;
        }

        /// <summary>
        /// Same two-mode layout. Demonettes spawned here use level 2, which
        /// GetEnemyBaseLevelAccordingToNewGamePlus can raise further.
        /// </summary>
        private int ProcessLeverTrigger_Castle3(ref Entity tr, bool getZoom)
        {
            int tam_tile = map.tile_size;

            if (tr.subtype == 1)   // 1st lever: opens up the going down ice-dead end
            {
                if (getZoom)
                    return ProcessLeverTrigger_ReturnZoomToTile(17, 106);
                else
                    ActivateTrigger_DestroyWall(17, 101, 1, 7, true);  // x_tile, y_tile, w_tile, h_tile
            }
            else if (tr.subtype == 2)	// 2nd lever that not only open walls, but also generate demonettes
            {
                if (getZoom)
                    return ProcessLeverTrigger_ReturnZoomToTile(28, 9);
                else
                {
                    ActivateTrigger_DestroyWall(35, 6, 1, 4, true);
                    ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_DEMONETTE, tr.x - tam_tile * 9, tr.y - tam_tile * 5, 2);
                    ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_DEMONETTE, tr.x + tam_tile * 9, tr.y - tam_tile * 5, 2);
                }
            }
            else if (tr.subtype == 3)		// 3th lever: opens up the ice walls of deadends for the skullminers
            {
                if (getZoom)
                    return -1;
                else
                {
                    ActivateTrigger_DestroyWall(117, 139, 1, 3, true);
                    ActivateTrigger_DestroyWall(94, 126, 3, 13, true);
                    ActivateTrigger_DestroyWall(112, 126, 3, 13, true);
                }
            }
            else if (tr.subtype == 4)	// 4th lever: opens final room and generates big fatty to be killed!
            {
                if (getZoom)
                    return ProcessLeverTrigger_ReturnZoomToTile(159, 135);
                else
                {
                    ActivateTrigger_DestroyWall(161, 137, 1, 3, true);
                    ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_FATTY, tr.x + tam_tile * 19, tr.y, 1);
                }

            }
            else if (tr.subtype == 5)		// 5th lever: removes blocks of the mid-route... nothing special is actived
            {
                if (getZoom)
                    return -1;
                else
                    ActivateTrigger_DestroyWall(157, 69, 24, 1, true);
            }

            return -1;
        }

        /// <summary>
        /// Same two-mode layout, matched on named DUN4 subtype constants instead of literal
        /// numbers.
        /// </summary>
        private int ProcessLeverTrigger_Castle4(ref Entity tr, bool getZoom)
        {
            int tam_tile = map.tile_size;

            if (tr.subtype == DUN4_LEVER_SUBTYPE_1)   // 1st lever: opens up
            {
                if (getZoom)
                    return ProcessLeverTrigger_ReturnZoomToTile(114, 103);
                else
                {
                    ActivateTrigger_DestroyWall(111, 94, 1, 8, true);  // x_tile, y_tile, w_tile, h_tile
                    ActivateTrigger_DestroyWall(112, 109, 9, 1, true);
                }
            }
            else if (tr.subtype == DUN4_LEVER_SUBTYPE_2)	// 2nd lever: to trap middle route
            {
                if (getZoom)
                    return ProcessLeverTrigger_ReturnZoomToTile(117, 142);
                else
                    ActivateTrigger_DestroyWall(117, 138, 1, 6, true);
            }
            else if (tr.subtype == DUN4_LEVER_SUBTYPE_3)		// 3rd lever
            {
                if (getZoom)
                    return ProcessLeverTrigger_ReturnZoomToTile(27, 107);
                else
                {
                    ActivateTrigger_DestroyWall(17, 105, 1, 5, true);
                    ActivateTrigger_DestroyWall(38, 105, 1, 5, true);
                }
            }
            else if (tr.subtype == DUN4_LEVER_SUBTYPE_4)		// 4th lever
            {
                if (getZoom)
                    return ProcessLeverTrigger_ReturnZoomToTile(128, 15);
                else
                    ActivateTrigger_DestroyWall(123, 15, 12, 1, true);
            }

            // Covers effect mode and any subtype not listed, so callers always get -1 here.
            return -1;
        }
    }
}
