/*
 * Keeps the game's save buffer in step with an Xbox 360 storage container and holds the shared
 * helpers for tile collision, entity creation, lever-triggered events and a few per-frame checks
 * on Sarah. Saving works on one fixed-size byte array: loading zeroes it, writes defaults into it,
 * then lets the stored file overwrite it, and updating and deleting reopen the same container.
 * Every generator claims a slot in the shared entity array through FindFirstFreeEntity and returns
 * -1 when none is free. Lever triggers are a two-step protocol: ActivateLeverTrigger records the
 * lever and starts cut scene 0, then ProcessLeverTrigger is asked first for a packed zoom point
 * and then to perform the castle-specific action.
 */
namespace AmazingPrincessSarah
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Storage;
    using System;
    using System.IO;

    public partial class MainPRG : Game
    {
        ////////////////////
        // SAVED GAME
        private void RMS_LoadSavedData()
        {
            // The buffer is zeroed before anything else so that a missing device or a new save
            // file starts from all-zero data plus the defaults written just below.
            this.saved_data_bytes = new byte[65696];
            for (int i = 0; i < this.saved_data_bytes.Length; i++)
            {
                this.saved_data_bytes[i] = 0;
            }
            // Defaults are written into the buffer before the file is read, so an existing file
            // overwrites them and a new file is created containing them.
            this.SetMusicStatus(true);
            this.SetSfxStatus(true);
            this.SetSavedIntAtPos(1, SAVE_OFFSET_EXP_LEVEL);
            // Without a connected device the info text is shown and the buffer keeps only the
            // defaults; the sound flags below are not applied on this path.
            if ((Cx.storage_device == null) || !Cx.storage_device.IsConnected)
            {
                this.SetInfoText(this.language[13], 120, true);
                return;
            }
            IAsyncResult result = Cx.storage_device.BeginOpenContainer(RMS_StoreName, null, null);
            // The asynchronous open is waited on right away, so this call blocks until the
            // container is available.
            result.AsyncWaitHandle.WaitOne();
            StorageContainer container = Cx.storage_device.EndOpenContainer(result);
            string filename = "data.sav";
            // An existing file is read over the whole buffer in a single Read call, while a
            // missing file is created and filled with the current buffer, which at this point
            // holds zeros plus the defaults.
            if (container.FileExists(filename))
            {
                Stream stream = container.OpenFile(filename, FileMode.Open);
                stream.Read(this.saved_data_bytes, 0, this.saved_data_bytes.Length);
                stream.Close();
            }
            else
            {
                Stream stream = container.CreateFile(filename);
                stream.Write(this.saved_data_bytes, 0, this.saved_data_bytes.Length);
                stream.Close();
            }
            container.Dispose();
            // The music and sound-effect permissions come from the buffer after loading, so they
            // reflect the stored file when one existed and the defaults otherwise.
            this.sound.isPlayMusicAllowed = this.saved_data_bytes[SAVE_OFFSET_IS_MUSIC_ON] != 0;
            this.sound.isPlaySoundFXAllowed = this.saved_data_bytes[SAVE_OFFSET_IS_SFX_ON] != 0;
            if (!this.sound.isPlayMusicAllowed)
            {
                this.sound.StopMusic();
            }
            this.DebugPrintDumpSavedData();
        }

        /// <summary>
        /// Writes the whole in-memory buffer back to the container. The file is rewritten only when
        /// it already exists; if it is absent, nothing is written and the container is simply
        /// closed.
        /// </summary>
        private void RMS_UpdateSavedData()
        {
            if ((Cx.storage_device == null) || !Cx.storage_device.IsConnected)
            {
                this.SetInfoText(this.language[13], 120, true);
                return;
            }
            IAsyncResult result = Cx.storage_device.BeginOpenContainer(RMS_StoreName, null, null);
            result.AsyncWaitHandle.WaitOne();
            StorageContainer container = Cx.storage_device.EndOpenContainer(result);
            string filename = "data.sav";
            if (container.FileExists(filename))
            {
                Stream stream = container.OpenFile(filename, FileMode.Open);
                stream.Write(this.saved_data_bytes, 0, this.saved_data_bytes.Length);
                stream.Close();
            }
            container.Dispose();
        }

        /// <summary>
        /// Removes the save file from the container when it exists. The in-memory buffer is left
        /// untouched, so callers that want fresh data also need to reload or clear it.
        /// </summary>
        private void RMS_DeleteSavedData()
        {
            if ((Cx.storage_device == null) || !Cx.storage_device.IsConnected)
            {
                this.SetInfoText(this.language[13], 120, true);
                return;
            }
            IAsyncResult result = Cx.storage_device.BeginOpenContainer(RMS_StoreName, null, null);
            result.AsyncWaitHandle.WaitOne();
            StorageContainer container = Cx.storage_device.EndOpenContainer(result);
            string fileName = "data.sav";
            if (container.FileExists(fileName))
            {
                container.DeleteFile(fileName);
            }
            container.Dispose();
        }
        ////////////////////
        // HELPERS

        private bool isTrophyWon(int idx)
        {
            // Trophy flags are stored one byte per trophy, shifted by one from the trophy index,
            // so trophy 0 lives at byte 1; any nonzero byte counts as won.
            return this.saved_data_bytes[idx + 1] != 0;
        }

        /// <summary>
        /// Marks a trophy as won only on its first award. Resetting DrawTrophy_counter and setting
        /// DrawTrophy_n to this index only happens then, so a trophy that is already won never
        /// triggers its display again.
        /// </summary>
        private void SetTrophyWin(int idx)
        {
            if (!this.isTrophyWon(idx))
            {
                this.saved_data_bytes[idx + 1] = 1;
                this.DrawTrophy_counter = 0;
                this.DrawTrophy_n = idx;
            }
        }

        /// <summary>
        /// Returns true when the pixel position is not on a solid tile. A manekineko tile counts as
        /// not walkable when ignore_manekineko is set; otherwise the solid-tile test alone decides.
        /// </summary>
        private bool isTileNotWalkable(float x, float y, bool ignore_manekineko)
        {
            int tile = this.map.GetTileAtPositionPixel((int) x, (int) y);
            if (this.isManekinekoTile(tile))
            {
                if (ignore_manekineko)
                {
                    return true;
                }
            }
            return !this.map.isSolidTile(tile);
        }

        /// <summary>
        /// Samples the bottom edge of the collision box at half the box's horizontal offsets,
        /// stepping half a tile, plus a final sample at the right end. The entity is falling only
        /// when every sample is not walkable. Example: box x from -10 to 10 with 32-pixel tiles
        /// gives offsets -5 and then 5. Bosses pass true for ignore_manekineko.
        /// </summary>
        private bool isEntityFalling(ref Entity e)
        {
            bool isFalling = true;
            int cbox_y = e.cbox_y2;
            int minx2 = e.cbox_x1 / 2;
            int maxx2 = e.cbox_x2 / 2;
            for (int i = minx2; i < maxx2; i += this.map.tile_size / 2)
            {
                isFalling &= this.isTileNotWalkable(i + e.x, cbox_y + e.y, e.type == ENTITY_TYPE_BOSS);
            }
            // The loop stops before maxx2, so this extra sample covers the right end even when the
            // step skips past it.
            isFalling &= this.isTileNotWalkable(maxx2 + e.x, cbox_y + e.y, e.type == ENTITY_TYPE_BOSS);
            return isFalling;
        }

        /// <summary>
        /// An entity is on an edge when it is supported at all, its leading foot (half its front
        /// offset, on the side it faces) rests on ground, and the same foot moved by one step of vx
        /// would be over non-walkable space.
        /// </summary>
        private bool isEntityOnTheEdge(ref Entity e)
        {
            bool ignore_manekineko = e.type == ENTITY_TYPE_BOSS;
            if (this.isEntityFalling(ref e))
            {
                return false;
            }
            float x = e.x + (e.isLeftFacing ? (e.cbox_x1 / 2) : (e.cbox_x2 / 2));
            float y = e.y + e.cbox_y2;
            bool isFootOnGround = !this.isTileNotWalkable(x, y, ignore_manekineko);
            return (isFootOnGround & this.isTileNotWalkable(x + e.vx, y, ignore_manekineko));
        }
        
        /// <summary>
        /// Mirrors isEntityFalling along the top edge of the box, but uses OR with solid tiles, so
        /// a single solid sample at the head line is enough to report a roof.
        /// </summary>
        private bool isEntityAgainstRoof(ref Entity e)
        {
            bool isRoof = false;
            int cbox_y = e.cbox_y1;
            int minx2 = e.cbox_x1 / 2;
            int maxx2 = e.cbox_x2 / 2;
            for (int i = minx2; i < maxx2; i += this.map.tile_size / 2)
            {
                isRoof |= this.map.isSolidTile(this.map.GetTileAtPositionPixel((int) (i + e.x), (int) (cbox_y + e.y)));
            }
            return (isRoof | this.map.isSolidTile(this.map.GetTileAtPositionPixel((int) (maxx2 + e.x), (int) (cbox_y + e.y))));
        }

        /// <summary>
        /// Convenience overload for callers that do not need the coordinates of the blocking tile.
        /// </summary>
        private bool isEntityAgainstWall(ref Entity e, bool isCheckingLeftSide)
        {
            int tile_x = 0;
            int tile_y = 0;
            return this.isEntityAgainstWall(ref e, isCheckingLeftSide, ref tile_x, ref tile_y);
        }

        /// <summary>
        /// Probes a tile column at twice the chosen side's horizontal offset, across the middle
        /// half of the box height. Example: a box from y -40 to 0 gives ymin (-120+0)/4 = -30 and
        /// ymax (0-40)/4 = -10. The first solid tile found is written to tile_x and tile_y; they
        /// are untouched when the result is false.
        /// </summary>
        private bool isEntityAgainstWall(ref Entity e, bool isCheckingLeftSide, ref int tile_x, ref int tile_y)
        {
            int ymin = ((e.cbox_y1 * 3) + e.cbox_y2) / 4;
            int ymax = ((e.cbox_y2 * 3) + e.cbox_y1) / 4;
            int x = (int) (((isCheckingLeftSide ? e.cbox_x1 : e.cbox_x2) * 2) + e.x);
            x /= this.map.tile_size;
            // A probe column outside the map never counts as a wall, which keeps GetTileAtPosition
            // from being asked about columns beyond the map width.
            if ((x < 0) || (x >= this.map.Width()))
            {
                return false;
            }
            for (int i = ymin; i < ymax; i += this.map.tile_size / 2)
            {
                int j = (int) (i + e.y);
                j /= this.map.tile_size;
                if (this.map.isSolidTile(this.map.GetTileAtPosition(x, j, 0)))
                {
                    tile_x = x;
                    tile_y = j;
                    return true;
                }
            }
            // As with the other edge scans, the loop is exclusive of ymax, so the last quarter
            // point is checked separately.
            int last_j = (int) (ymax + e.y);
            last_j /= this.map.tile_size;
            if (this.map.isSolidTile(this.map.GetTileAtPosition(x, last_j, 0)))
            {
                tile_x = x;
                tile_y = last_j;
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Reports climbing when the column at 1.5 times the facing side's offset is solid at every
        /// half-tile sample between the quarter points of the box height, ymax included; a single
        /// gap in the wall ends the climb.
        /// </summary>
        private bool isEntityClimbing(ref Entity e)
        {
            bool res = true;
            int x = (e.isLeftFacing ? e.cbox_x1 : e.cbox_x2) * 3;
            x /= 2;
            int ymin = ((e.cbox_y1 * 3) + e.cbox_y2) / 4;
            int ymax = (e.cbox_y1 + (e.cbox_y2 * 3)) / 4;
            for (int i = ymin; i < ymax; i += this.map.tile_size / 2)
            {
                res &= this.map.isSolidTile(this.map.GetTileAtPositionPixel((int) (x + e.x), (int) (i + e.y)));
            }
            return (res & this.map.isSolidTile(this.map.GetTileAtPositionPixel((int) (x + e.x), (int) (ymax + e.y))));
        }

        ////////////////////
        // ENTITY GENERATORS

        private int FindFirstFreeEntity()
        {
            // Linear scan for the lowest slot whose type is ENTITY_TYPE_NULL; the loop stops as
            // soon as one is found and -1 means the array is full.
            int index = -1;
            for (int i = 0; (i < MAX_ENTITIES) && (index < 0); i++)
            {
                if (this.entity[i].type == ENTITY_TYPE_NULL)
                {
                    index = i;
                }
            }
            return index;
        }

        /// <summary>
        /// Common setup for simple entities: facing left exactly when vx is negative, a square
        /// collision box of the given radius around the origin, and status WALKING. max_hp is
        /// passed as 0 and the last init argument as -1.
        /// </summary>
        private void InitEntity(ref Entity e, int type, int subtype, float x, float y, float vx, float vy, int bob_id, int cbox_radius, int damage)
        {
            e.isLeftFacing = vx < 0f;
            e.init(type, x, y, vx, vy, bob_id, 0, damage, -1);
            e.subtype = subtype;
            e.set_cbox(-cbox_radius, -cbox_radius, cbox_radius, cbox_radius);
            e.set_status(Entity.WALKING);
        }

        /// <summary>
        /// Returns the initialised slot index, or -1 without changing anything when no slot is
        /// free.
        /// </summary>
        private int GenerateEntityGeneric(int type, int subtype, float x, float y, float vx, float vy, int bob_id, int cbox_radius, int damage)
        {
            int idx = this.FindFirstFreeEntity();
            if (idx >= 0)
            {
                this.InitEntity(ref this.entity[idx], type, subtype, x, y, vx, vy, bob_id, cbox_radius, damage);
            }
            return idx;
        }

        /// <summary>
        /// Appends to the static entity list, which is kept apart from the main entity array, and
        /// returns the index of the entry just filled.
        /// </summary>
        private int GenerateEntityStatic(int type, int subtype, float x, float y, float vx, float vy, int bob_id, int cbox_radius, int damage)
        {
            this.InitEntity(ref this.static_entity[this.static_entity_len], type, subtype, x, y, vx, vy, bob_id, cbox_radius, damage);
            this.static_entity_len++;
            return (this.static_entity_len - 1);
        }

        private int GenerateFloatingHearts(float x, float y)
        {
            // Floating hearts rise slowly with vy -0.5 and no horizontal speed, and get a
            // zero-radius collision box.
            int new_idx = this.GenerateEntityGeneric(ENTITY_TYPE_BONUS, BONUS_SUBTYPE_FLOATING_HEART, x, y, 0f, -0.5f, id_heart, 0, 0);
            // The heart sound is skipped during cut scenes. Outside them it plays even when no
            // slot was free and the returned index is -1.
            if (this.game_phase != GAME_CUTSCENE)
            {
                this.sound.PlaySoundFX(id_heart_generated_sound + Cx.Rand(2), false);
            }
            return new_idx;
        }

        /// <summary>
        /// Energy bonuses store the amount they grant in max_hp and use a box from -8,-16 to 8,0
        /// whose bottom sits at the entity's y. Unlike floating hearts, the sound plays in every
        /// game phase.
        /// </summary>
        private int GenerateBonusEnergy(float x, float y, float vx, float vy, int bonus_hp)
        {
            int newEntityIndex = this.GenerateEntityGeneric(ENTITY_TYPE_BONUS, BONUS_SUBTYPE_ENERGY, x, y, vx, vy, id_heart, 0, 0);
            if (newEntityIndex >= 0)
            {
                Entity bonus = this.entity[newEntityIndex];
                bonus.max_hp = bonus_hp;
                bonus.status = Entity.IDLING;
                bonus.set_cbox(-8, -16, 8, 0);
            }
            this.sound.PlaySoundFX(id_heart_generated_sound + Cx.Rand(2), false);
            return newEntityIndex;
        }

        private int GenerateArrow(float x, float y, float vx, float vy, int level)
        {
            int newEntityIndex = -1;
            // Damage grows by 1.5 per level above 1 and is truncated: level 1 gives 2, level 2
            // gives 3, level 3 gives 4 (4.5), level 4 gives 6 (6.75).
            int damage = (int)(2.0 * Math.Pow(1.5, level - 1));
            newEntityIndex = this.GenerateEntityGeneric(ENTITY_TYPE_ARROW, 0, x, y, vx, vy, id_arrow, 8, damage);
            if (newEntityIndex >= 0)
            {
                this.entity[newEntityIndex].level = level;
            }
            return newEntityIndex;
        }

        private int GenerateFlame(float x, float y, float vx, float vy, int level)
        {
            // Same growth from a base of 3: level 1 gives 3, level 2 gives 4 (4.5), level 3 gives
            // 6 (6.75).
            int damage = (int)(3.0 * Math.Pow(1.5, level - 1));
            // The sprite offset grows with level but is capped at 3, so level 5 and above reuse
            // the level 4 sprite.
            int bob_id = id_enemy_flame + Math.Min(3, level - 1);
            int index = this.GenerateEntityGeneric(ENTITY_TYPE_FLAME, 0, x, y, vx, vy, bob_id, 8, damage);
            if (index >= 0)
            {
                this.entity[index].set_cbox(-6, -20, 6, 0);
                this.entity[index].level = level;
            }
            return index;
        }

        /// <summary>
        /// Depends on the New Game+ constants being ordered: below DRUNK the level is unchanged,
        /// from DRUNK up to before VAMPIRE it rises by 1, and from VAMPIRE on by 2, always capped
        /// at 4. Example: level 3 in VAMPIRE mode becomes 4.
        /// </summary>
        private int GetEnemyBaseLevelAccordingToNewGamePlus(int level)
        {
            if (this.actual_newgame < NEWGAMEPLUS_DRUNK)
            {
                return level;
            }
            if (this.actual_newgame < NEWGAMEPLUS_VAMPIRE)
            {
                return Math.Min(4, level + 1);
            }
            return Math.Min(4, level + 2);
        }

        /// <summary>
        /// In each recognised New Game+ mode other than NORMAL, multiplies the boss damage by a
        /// mode factor and replaces both hp and max_hp with a fixed value chosen by castle. A
        /// castle outside 1 to 5 leaves num at 0, so the boss gets 0 hp; a mode matching none of
        /// the branches leaves the boss unchanged.
        /// </summary>
        private void ModifyBossStatsAccordingToNewGamePlus(ref Entity boss)
        {
            if (this.actual_newgame != NEWGAMEPLUS_NORMAL)
            {
                int num;
                if (this.actual_newgame == NEWGAMEPLUS_ANGRY)
                {
                    boss.damage *= 2;
                    num = 0;
                    if (this.actual_castle == 1)
                    {
                        num = 0x1f40;
                    }
                    else if (this.actual_castle == 2)
                    {
                        num = 0x708;
                    }
                    else if (this.actual_castle == 3)
                    {
                        num = 0x578;
                    }
                    else if (this.actual_castle == 4)
                    {
                        num = 0x4b0;
                    }
                    else if (this.actual_castle == 5)
                    {
                        num = 0x1f40;
                    }
                    boss.hp = boss.max_hp = num;
                }
                else if (this.actual_newgame == NEWGAMEPLUS_DRUNK)
                {
                    boss.damage *= 3;
                    num = 0;
                    if (this.actual_castle == 1)
                    {
                        num = 0x3a98;
                    }
                    else if (this.actual_castle == 2)
                    {
                        num = 0xbb8;
                    }
                    else if (this.actual_castle == 3)
                    {
                        num = 0x7d0;
                    }
                    else if (this.actual_castle == 4)
                    {
                        num = 0x960;
                    }
                    else if (this.actual_castle == 5)
                    {
                        num = 0x3e80;
                    }
                    boss.hp = boss.max_hp = num;
                }
                else if (this.actual_newgame == NEWGAMEPLUS_CURSED)
                {
                    // The 3.5 factor is truncated to an int, so damage 3 becomes 10 and damage 10
                    // becomes 35.
                    boss.damage = (int) (boss.damage * 3.5f);
                    num = 0;
                    if (this.actual_castle == 1)
                    {
                        num = 0x7530;
                    }
                    else if (this.actual_castle == 2)
                    {
                        num = 0xfa0;
                    }
                    else if (this.actual_castle == 3)
                    {
                        num = 0xbb8;
                    }
                    else if (this.actual_castle == 4)
                    {
                        num = 0x76c;
                    }
                    else if (this.actual_castle == 5)
                    {
                        num = 0x1f40;
                    }
                    boss.hp = boss.max_hp = num;
                }
                else if (this.actual_newgame == NEWGAMEPLUS_BAT)
                {
                    boss.damage *= 4;
                    num = 0;
                    if (this.actual_castle == 1)
                    {
                        num = 0x7530;
                    }
                    else if (this.actual_castle == 2)
                    {
                        num = 0xbb8;
                    }
                    else if (this.actual_castle == 3)
                    {
                        num = 600;
                    }
                    else if (this.actual_castle == 4)
                    {
                        num = 0x3e8;
                    }
                    else if (this.actual_castle == 5)
                    {
                        num = 0xfa0;
                    }
                    boss.hp = boss.max_hp = num;
                }
                else if (this.actual_newgame == NEWGAMEPLUS_NATURIST)
                {
                    boss.damage *= 5;
                    num = 0;
                    if (this.actual_castle == 1)
                    {
                        num = 0x88b8;
                    }
                    else if (this.actual_castle == 2)
                    {
                        num = 0xbb8;
                    }
                    else if (this.actual_castle == 3)
                    {
                        num = 100;
                    }
                    else if (this.actual_castle == 4)
                    {
                        num = 50;
                    }
                    else if (this.actual_castle == 5)
                    {
                        num = 0xfa0;
                    }
                    boss.hp = boss.max_hp = num;
                }
                else if (this.actual_newgame == NEWGAMEPLUS_VAMPIRE)
                {
                    boss.damage *= 5;
                    num = 0;
                    if (this.actual_castle == 1)
                    {
                        num = 0xd6d8;
                    }
                    else if (this.actual_castle == 2)
                    {
                        num = 0x1900;
                    }
                    else if (this.actual_castle == 3)
                    {
                        num = 0xbb8;
                    }
                    else if (this.actual_castle == 4)
                    {
                        num = 0xbb8;
                    }
                    else if (this.actual_castle == 5)
                    {
                        num = 0x2710;
                    }
                    boss.hp = boss.max_hp = num;
                }
            }
        }

        /// <summary>
        /// Creates a scaled enemy. The free-slot check comes first, so a full array returns -1
        /// before any ghosts are removed or stats are computed.
        /// </summary>
        private int GenerateEnemyGeneric(int type, int base_bob_id, float x, float y, int max_hp, int damage, float vx, int level)
        {
            int idx = this.FindFirstFreeEntity();
            if (idx < 0)
            {
                return -1;
            }
            // Throwable types keep the level they were given; all other types are raised according
            // to the active New Game+ mode.
            if ((type & ENTITY_TYPE_THROWABLE) == 0)
            {
                level = this.GetEnemyBaseLevelAccordingToNewGamePlus(level);
            }
            // Creating a boss clears every ghost from the entity array before the boss is placed.
            if (type == ENTITY_TYPE_BOSS)
            {
                this.RemoveEntitiesOfType(ENTITY_TYPE_GHOST);
            }
            // Stats scale exponentially with level: hp by 1.7, damage by 1.5, speed by 1.1 for
            // bats and 1.3 otherwise. Example: max_hp 10 at level 3 gives 10 * 2.89 = 28.9,
            // truncated to 28.
            max_hp = (int)(max_hp * Math.Pow(1.7f, level - 1));
            damage = (int)(damage * Math.Pow(1.5, level - 1));
            vx = (float)(vx * Math.Pow((type == ENTITY_TYPE_BAT) ? 1.1f : 1.3f, level - 1));
            Entity sarah = this.entity[0];
            Entity new_entity = this.entity[idx];
            // Slot 0 holds Sarah; the enemy faces her, so it faces left when she is to the left of
            // the spawn x, and the sign of vx is flipped to match.
            new_entity.isLeftFacing = sarah.x < x;
            // Types with any bit of this mask keep their base sprite; the others step the sprite
            // id with level, capped at +3 as in GenerateFlame.
            if ((type & 0x400e0000) == 0)
            {
                base_bob_id += Math.Min(3, level - 1);
            }
            new_entity.init(type, x, y, vx * (new_entity.isLeftFacing ? -1 : 1), 0f, base_bob_id, max_hp, damage, -1);
            new_entity.level = level;
            new_entity.subtype = 0;
            // Every enemy gets the same 20 by 40 pixel box, centred horizontally and resting on
            // its y position.
            new_entity.set_cbox(-10, -40, 10, 0);
            new_entity.set_status(Entity.WALKING);
            return idx;
        }
        
        /// <summary>
        /// Actors go through the enemy path with 1 hp, no damage, speed 1 and level 1, so the
        /// sprite and level can still change through the New Game+ adjustment and the sprite-offset
        /// mask; the subtype set by GenerateEnemyGeneric is then replaced with actor_subtype.
        /// </summary>
        private int GenerateActor(int actor_subtype, int bob_id, float x, float y)
        {
            int idx = this.GenerateEnemyGeneric(ENTITY_TYPE_ACTOR, bob_id, x, y, 1, 0, 1f, 1);
            if (idx >= 0)
            {
                Entity actor = this.entity[idx];
                actor.subtype = actor_subtype;
            }
            return idx;
        }

        /// <summary>
        /// Start and end points are given in tiles and stored in pixels. Each velocity component is
        /// the sign of the tile difference, so speed per axis is -1, 0 or 1. The subtype is X
        /// whenever the x values differ, so a diagonal path is tagged X while still getting both
        /// velocity components. The box is two tiles wide and one tile tall, hanging downward from
        /// y.
        /// </summary>
        private void GenerateMovingPlatformXY(float start_x_tile, float start_y_tile, float end_x_tile, float end_y_tile)
        {
            int tile_size = this.map.tile_size;
            int idx = this.FindFirstFreeEntity();
            if (idx >= 0)
            {
                Entity e = this.entity[idx];
                e.isLeftFacing = true;
                e.init(ENTITY_TYPE_MOVING_PLATFORM, start_x_tile * tile_size, start_y_tile * tile_size, Math.Sign(end_x_tile - start_x_tile), Math.Sign(end_y_tile - start_y_tile), this.id_map_tile, 0, 0, -1);
                e.subtype = (end_x_tile != start_x_tile) ? MOVING_PLATFORM_SUBTYPE_X : MOVING_PLATFORM_SUBTYPE_Y;
                e.end_x = end_x_tile * tile_size;
                e.end_y = end_y_tile * tile_size;
                e.set_cbox(-this.map.tile_size, 0, this.map.tile_size, this.map.tile_size);
                e.set_status(Entity.WALKING);
            }
        }

        /// <summary>
        /// Both variants start idle with no speed and end_y at the bottom of the map in pixels. The
        /// index is returned, -1 when the array is full.
        /// </summary>
        private int GenerateMovingPlatformDisappearingOrTriggered(bool isDisappearingPlatform, float x_tile, float y_tile)
        {
            int tile_size = this.map.tile_size;
            int idx = this.FindFirstFreeEntity();
            if (idx >= 0)
            {
                Entity e = this.entity[idx];
                e.isLeftFacing = true;
                e.init(ENTITY_TYPE_MOVING_PLATFORM, x_tile * tile_size, y_tile * tile_size, 0f, 0f, this.id_map_tile, 0, 0, -1);
                e.subtype = isDisappearingPlatform ? MOVING_PLATFORM_SUBTYPE_DISAPPEARING : MOVING_PLATFORM_SUBTYPE_TRIGGERED;
                e.end_y = this.map.HeightPixel();
                e.set_cbox(-this.map.tile_size, 0, this.map.tile_size, this.map.tile_size);
                e.set_status(Entity.IDLING);
            }
            return idx;
        }
        ////////////////////
        // CUT SCENES & TRIGGERS

        private void SetCutScene(int cut_scene)
        {
            // Entering a cut scene sets the music volume target to 0.
            this.SetGamePhase(GAME_CUTSCENE);
            this.game_cut_scene = cut_scene;
            this.sound.SetVolumeMusicTarget(0f);
            // Sarah's son field holds an entity index, or a negative value when she carries
            // nothing. The carried entity is dropped first and then its slot is freed so it does
            // not stay in the scene.
            int son_idx = this.entity[0].son;
            if (son_idx >= 0)
            {
                this.UpdateSarah_DropSon();
                this.entity[son_idx].type = ENTITY_TYPE_NULL;
            }
        }

        /// <summary>
        /// Spawns an enemy through GenerateEnemyOfType, puts it in APPEARING status and adds smoke
        /// when the returned index is above 0. The ambush sound plays whether or not the spawn
        /// succeeded.
        /// </summary>
        private void ActivateTrigger_GenerateAppearingEntity(int type_of_enemy, float x, float y, int level)
        {
            int idx = this.GenerateEnemyOfType(type_of_enemy, x, y, level);
            if (idx > 0)
            {
                this.entity[idx].set_status(Entity.APPEARING);
                this.GenerateSmokeParticles(x, y, 40f);
            }
            this.sound.PlaySoundFX(id_ambush_sound, false);
        }

        /// <summary>
        /// Turns every solid tile in a tile rectangle into debris, clears that rectangle in the map
        /// mask and then refreshes the affected render region.
        /// </summary>
        private void ActivateTrigger_DestroyWall(int x_tile, int y_tile, int w_tile, int h_tile, bool isRecalcShadowsNeeded)
        {
            int tile_size = this.map.tile_size;
            for (int x = 0; x < w_tile; x++)
            {
                for (int y = 0; y < h_tile; y++)
                {
                    float xpos = (x + x_tile) * tile_size;
                    float ypos = (y + y_tile) * tile_size;
                    int tile = this.map.GetTileAtPosition(x + x_tile, y + y_tile, 0);
                    if (this.map.isSolidTile(tile))
                    {
                        // Each solid tile breaks into four half-tile fragments: k 0 top-left, k 1
                        // bottom-left, k 2 top-right, k 3 bottom-right. Top fragments start with
                        // vy -3.5 and bottom ones with -1.5, each minus a random fraction.
                        for (int k = 0; k < 4; k++)
                        {
                            int particle_idx = GenerateEntityGeneric(
                                ENTITY_TYPE_PARTICLE,
                                PARTICLE_SUBTYPE_WALL_FRAGMENT,
                                xpos + ((k > 1) ? tile_size / 2 : 0),
                                ypos + (((k % 2) > 0) ? tile_size / 2 : 0),
                                Cx.Rand(5) - 2,
                                (((k % 2) == 0) ? (-3.5f) : (-1.5f)) - (Cx.Rand(10) * 0.1f),
                                this.map.id_tile,
                                tile_size / 2,
                                0);
                            if (particle_idx >= 0)
                            {
                                // The fragment's index k is packed into the top byte of extra and
                                // the tile value into the low 24 bits, so each fragment keeps both
                                // which quarter it is and which tile it came from.
                                this.entity[particle_idx].extra = ((k << 24) | (0xffffff & tile));
                            }
                        }
                    }
                }
            }
            // The tiles are cleared in the mask only after the particles have read them, since
            // GetTileAtPosition above needs the original values.
            this.map.SetMaskRegion(x_tile, y_tile, w_tile, h_tile, 0, false);
            // The changed region is widened by 3 tiles on the left, top and right and by 4
            // downward, clamped to the map bounds, before shadows and render targets are rebuilt.
            this.map.corrupt_rtt_x1 = Math.Max(0, this.map.corrupt_rtt_x1 - 3);
            this.map.corrupt_rtt_y1 = Math.Max(0, this.map.corrupt_rtt_y1 - 3);
            this.map.corrupt_rtt_x2 = Math.Min(this.map.Width() - 1, this.map.corrupt_rtt_x2 + 3);
            this.map.corrupt_rtt_y2 = Math.Min(this.map.Height() - 1, this.map.corrupt_rtt_y2 + 4);
            Cx.CurrentTime();
            // Shadows are recalculated before UpdateRTTImages so the refreshed images use the new
            // shadow values; callers that skip the recalculation keep the old shadows.
            if (isRecalcShadowsNeeded)
            {
                this.CalcCastleShadows(this.map.shadow_values, this.map.corrupt_rtt_x1, this.map.corrupt_rtt_y1, this.map.corrupt_rtt_x2, this.map.corrupt_rtt_y2);
            }
            Cx.CurrentTime();
            this.map.UpdateRTTImages(false);
            Cx.CurrentTime();
            this.sound.PlaySoundFX(id_tile_explosion_sound, false);
        }

        /// <summary>
        /// Subtypes 0 to 9 are levers; anything above 9 is a hidden trigger.
        /// </summary>
        private bool isHiddenTrigger(int trigger_subtype)
        {
            return (trigger_subtype > 9);
        }

        private void ActivateHiddenTrigger(ref Entity trigger)
        {
            // Hidden trigger subtypes map onto cut scenes by subtracting 9, so subtype 10 starts
            // cut scene 1.
            this.SetCutScene(trigger.subtype - 9);
        }

        private void ActivateLeverTrigger(int entity_id)
        {
            // Cut scene 0 handles levers; the stored entity index tells ProcessLeverTrigger which
            // lever was pressed.
            this.SetCutScene(0);
            this.trigger_lever_pressed_id = entity_id;
        }

        /// <summary>
        /// Packs a pixel position as x shifted left 16 bits ORed with y. Example with 32-pixel
        /// tiles: tile (2, 3) gives (64 &lt;&lt; 16) | 96.
        /// </summary>
        private int ProcessLeverTrigger_ReturnZoomToTile(int x_tile, int y_tile)
        {
            int tile_size = this.map.tile_size;
            return (((x_tile * tile_size) << 0x10) | (y_tile * tile_size));
        }

        /// <summary>
        /// Packs the trigger's own pixel position the same way, truncating the float coordinates.
        /// </summary>
        private int ProcessLeverTrigger_ReturnZoomToTrigger(ref Entity trigger)
        {
            return (((int) trigger.x) << 0x10) | ((int) trigger.y);
        }
        
        /// <summary>
        /// With getZoom true each subtype only reports where to zoom, or -1 for no zoom point, and
        /// changes nothing; with getZoom false it performs the subtype's walls and spawns and
        /// returns -1. Unknown subtypes return -1 in both modes.
        /// </summary>
        private int ProcessLeverTrigger_Castle1(ref Entity tr, bool getZoom)
        {
            if (tr.subtype == 1)
            {
                if (getZoom)
                {
                    return this.ProcessLeverTrigger_ReturnZoomToTile(29, 0x76);
                }
                this.ActivateTrigger_DestroyWall(0x1c, 116, 2, 4, true);
                return -1;
            }
            if (tr.subtype == 2)
            {
                if (getZoom)
                {
                    return -1;
                }
                this.ActivateTrigger_DestroyWall(5, 0x40, 0x35, 1, true);
                return -1;
            }
            if (tr.subtype == 3)
            {
                if (getZoom)
                {
                    return this.ProcessLeverTrigger_ReturnZoomToTrigger(ref tr);
                }
                this.ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_SKELETON, tr.x - 64f, tr.y - 96f, 1);
                this.ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_SKELETON, tr.x + 64f, tr.y - 96f, 1);
                return -1;
            }
            if (tr.subtype == 4)
            {
                if (getZoom)
                {
                    return -1;
                }
                this.ActivateTrigger_DestroyWall(12, 0x25, 40, 2, true);
                this.ActivateTrigger_DestroyWall(14, 45, 0x23, 3, true);
                return -1;
            }
            if (tr.subtype != 5)
            {
                return -1;
            }
            if (getZoom)
            {
                return this.ProcessLeverTrigger_ReturnZoomToTile(0x8d, 20);
            }
            // This lever shakes the screen before its three wall sections are destroyed.
            this.ActivateScreenShake(30);
            this.ActivateTrigger_DestroyWall(0x80, 0x10, 25, 5, true);
            this.ActivateTrigger_DestroyWall(0x80, 0x15, 0x11, 3, true);
            this.ActivateTrigger_DestroyWall(0x95, 0x15, 4, 4, true);
            return -1;
        }

        /// <summary>
        /// Castle 2 levers follow the same getZoom protocol; spawn positions are given in tiles
        /// relative to the lever, or as absolute tile positions for subtype 5.
        /// </summary>
        private int ProcessLeverTrigger_Castle2(ref Entity tr, bool getZoom)
        {
            int tile_size = this.map.tile_size;
            if (tr.subtype == 1)
            {
                if (getZoom)
                {
                    return this.ProcessLeverTrigger_ReturnZoomToTile(0x6c, 0x3d);
                }
                this.ActivateTrigger_DestroyWall(0x6b, 59, 3, 4, true);
                return -1;
            }
            if (tr.subtype == 2)
            {
                if (getZoom)
                {
                    return this.ProcessLeverTrigger_ReturnZoomToTile(0x99, 0x20);
                }
                this.ActivateTrigger_DestroyWall(0x99, 0x18, 2, 8, true);
                this.ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_SKELETON, tr.x - (tile_size * 7), tr.y, 1);
                this.ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_FIRE_ELEMENTAL, tr.x - (tile_size * 11), tr.y, 1);
                this.ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_BOMBERBEAST, tr.x - (tile_size * 15), tr.y, 1);
                this.ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_SKELETON, tr.x - (tile_size * 26), tr.y, 1);
                return -1;
            }
            if (tr.subtype == 3)
            {
                if (getZoom)
                {
                    return -1;
                }
                this.ActivateTrigger_DestroyWall(0xa1, 0x6f, 3, 7, true);
                this.ActivateTrigger_DestroyWall(0x92, 0x6f, 3, 7, true);
                return -1;
            }
            if (tr.subtype == 4)
            {
                if (getZoom)
                {
                    return this.ProcessLeverTrigger_ReturnZoomToTile(140, 0x8e);
                }
                this.ActivateTrigger_DestroyWall(0x8b, 0x8d, 3, 3, true);
                return -1;
            }
            if (tr.subtype == 5)
            {
                if (getZoom)
                {
                    return this.ProcessLeverTrigger_ReturnZoomToTile(29, 0x5f);
                }
                this.ActivateTrigger_DestroyWall(27, 0x5f, 5, 1, true);
                this.ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_DEMONETTE, tile_size * 0x23, tile_size * 0x66, 1);
                return -1;
            }
            if (tr.subtype != 6)
            {
                return -1;
            }
            if (getZoom)
            {
                return this.ProcessLeverTrigger_ReturnZoomToTile(0x24, 68);
            }
            this.ActivateTrigger_DestroyWall(20, 0x42, 41, 1, true);
            return -1;
        }

        /// <summary>
        /// Castle 3 levers follow the same getZoom protocol; subtypes 3 and 5 have no zoom point.
        /// </summary>
        private int ProcessLeverTrigger_Castle3(ref Entity tr, bool getZoom)
        {
            int tile_size = this.map.tile_size;
            if (tr.subtype == 1)
            {
                if (getZoom)
                {
                    return this.ProcessLeverTrigger_ReturnZoomToTile(0x11, 0x6a);
                }
                this.ActivateTrigger_DestroyWall(0x11, 0x65, 1, 7, true);
                return -1;
            }
            if (tr.subtype == 2)
            {
                if (getZoom)
                {
                    return this.ProcessLeverTrigger_ReturnZoomToTile(0x1c, 9);
                }
                this.ActivateTrigger_DestroyWall(0x23, 6, 1, 4, true);
                this.ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_DEMONETTE, tr.x - (tile_size * 9), tr.y - (tile_size * 5), 2);
                this.ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_DEMONETTE, tr.x + (tile_size * 9), tr.y - (tile_size * 5), 2);
                return -1;
            }
            if (tr.subtype == 3)
            {
                if (getZoom)
                {
                    return -1;
                }
                this.ActivateTrigger_DestroyWall(0x75, 0x8b, 1, 3, true);
                this.ActivateTrigger_DestroyWall(0x5e, 0x7e, 3, 13, true);
                this.ActivateTrigger_DestroyWall(0x70, 0x7e, 3, 13, true);
                return -1;
            }
            if (tr.subtype == 4)
            {
                if (getZoom)
                {
                    return this.ProcessLeverTrigger_ReturnZoomToTile(0x9f, 0x87);
                }
                this.ActivateTrigger_DestroyWall(0xa1, 0x89, 1, 3, true);
                this.ActivateTrigger_GenerateAppearingEntity(ENTITY_TYPE_FATTY, tr.x + (tile_size * 0x13), tr.y, 1);
                return -1;
            }
            if (tr.subtype != 5)
            {
                return -1;
            }
            if (getZoom)
            {
                return -1;
            }
            this.ActivateTrigger_DestroyWall(0x9d, 0x45, 0x18, 1, true);
            return -1;
        }

        /// <summary>
        /// Castle 4 levers only destroy walls; each subtype has a zoom point.
        /// </summary>
        private int ProcessLeverTrigger_Castle4(ref Entity tr, bool getZoom)
        {
            if (tr.subtype == 1)
            {
                if (getZoom)
                {
                    return this.ProcessLeverTrigger_ReturnZoomToTile(0x72, 0x67);
                }
                this.ActivateTrigger_DestroyWall(0x6f, 0x5e, 1, 8, true);
                this.ActivateTrigger_DestroyWall(0x70, 0x6d, 9, 1, true);
                return -1;
            }
            if (tr.subtype == 2)
            {
                if (getZoom)
                {
                    return this.ProcessLeverTrigger_ReturnZoomToTile(0x75, 0x8e);
                }
                this.ActivateTrigger_DestroyWall(0x75, 138, 1, 6, true);
                return -1;
            }
            if (tr.subtype == 3)
            {
                if (getZoom)
                {
                    return this.ProcessLeverTrigger_ReturnZoomToTile(27, 0x6b);
                }
                this.ActivateTrigger_DestroyWall(0x11, 0x69, 1, 5, true);
                this.ActivateTrigger_DestroyWall(0x26, 0x69, 1, 5, true);
                return -1;
            }
            if (tr.subtype != 4)
            {
                return -1;
            }
            if (getZoom)
            {
                return this.ProcessLeverTrigger_ReturnZoomToTile(0x80, 15);
            }
            this.ActivateTrigger_DestroyWall(0x7b, 15, 12, 1, true);
            return -1;
        }

        /// <summary>
        /// Castle 5 levers only destroy walls; each subtype has a zoom point.
        /// </summary>
        private int ProcessLeverTrigger_Castle5(ref Entity tr, bool getZoom)
        {
            if (tr.subtype == 1)
            {
                if (getZoom)
                {
                    return this.ProcessLeverTrigger_ReturnZoomToTile(120, 10);
                }
                this.ActivateTrigger_DestroyWall(120, 9, 1, 4, true);
                return -1;
            }
            if (tr.subtype == 2)
            {
                if (getZoom)
                {
                    return this.ProcessLeverTrigger_ReturnZoomToTile(12, 0x48);
                }
                this.ActivateTrigger_DestroyWall(14, 70, 1, 4, true);
                this.ActivateTrigger_DestroyWall(22, 70, 1, 4, true);
                this.ActivateTrigger_DestroyWall(0x24, 70, 1, 4, true);
                return -1;
            }
            if (tr.subtype == 3)
            {
                if (getZoom)
                {
                    return this.ProcessLeverTrigger_ReturnZoomToTile(0x73, 100);
                }
                this.ActivateTrigger_DestroyWall(0x71, 100, 5, 1, true);
                return -1;
            }
            if (tr.subtype != 4)
            {
                return -1;
            }
            if (getZoom)
            {
                return this.ProcessLeverTrigger_ReturnZoomToTile(120, 110);
            }
            this.ActivateTrigger_DestroyWall(0x77, 110, 3, 1, true);
            return -1;
        }
        private int ProcessLeverTrigger(bool getZoom)
        {
            // The lever is read from the slot stored by ActivateLeverTrigger, so that call has to
            // come first. Castles other than 1 to 5 return -1 and do nothing.
            Entity tr = this.entity[this.trigger_lever_pressed_id];
            if (this.actual_castle == 1)
            {
                return this.ProcessLeverTrigger_Castle1(ref tr, getZoom);
            }
            if (this.actual_castle == 2)
            {
                return this.ProcessLeverTrigger_Castle2(ref tr, getZoom);
            }
            if (this.actual_castle == 3)
            {
                return this.ProcessLeverTrigger_Castle3(ref tr, getZoom);
            }
            if (this.actual_castle == 4)
            {
                return this.ProcessLeverTrigger_Castle4(ref tr, getZoom);
            }
            if (this.actual_castle == 5)
            {
                return this.ProcessLeverTrigger_Castle5(ref tr, getZoom);
            }
            return -1;
        }
        
        ////////////////////
        // SARAH PROCESSING

        private void UpdateWaterDriftXToSarah(ref Entity e)
        {
            // When the JUMPING status bit is set, drift_vx keeps its previous value.
            // Otherwise it resets to 0 and is pushed only when no 0x23000 bit is set.
            if ((e.status & Entity.JUMPING) == 0)
            {
                e.drift_vx = 0f;
                if ((e.status & 0x23000) == 0)
                {
                    Entity e2;
                    // Only water entries among the static entities count: subtypes 4 and 5 push
                    // left, 6 and 7 push right, and any other subtype pushes nowhere. When several
                    // of them overlap Sarah, the last colliding one in the list sets drift_vx.
                    for (int i = 0; i < this.static_entity_len; i++)
                    {
                        e2 = this.static_entity[i];
                        if (e2.type == ENTITY_TYPE_WATER)
                        {
                            float vx;
                            if ((e2.subtype == 4) || (e2.subtype == 5))
                            {
                                vx = -1f;
                            }
                            else if ((e2.subtype == 6) || (e2.subtype == 7))
                            {
                                vx = 1f;
                            }
                            else
                            {
                                vx = 0f;
                            }
                            if ((vx != 0f) && Entity.areColliding(ref e, ref e2))
                            {
                                e.drift_vx = vx;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Temporarily shrinks the collision box to its top 2 pixels so only water of subtype 0 at
        /// head height produces splashes, then puts the original bottom edge back. Each such water
        /// entry that overlaps adds its own burst of particles.
        /// </summary>
        private void UpdateSarah_GenerateSplashes(ref Entity e)
        {
            int cbox_y = e.cbox_y2;
            e.set_cbox(e.cbox_x1, e.cbox_y1, e.cbox_x2, e.cbox_y1 + 2);
            for (int i = 0; i < this.static_entity_len; i++)
            {
                Entity e2 = this.static_entity[i];
                if (((e2.type == ENTITY_TYPE_WATER) && (e2.subtype == 0)) && Entity.areColliding(ref e, ref e2))
                {
                    this.GenerateLiquidParticles(4, e.x, (e.y + e.cbox_y1) + 4f, 1, 1);
                }
            }
            e.set_cbox(e.cbox_x1, e.cbox_y1, e.cbox_x2, cbox_y);
        }

        private float UpdateSarah_GetInertiaFactor(ref Entity e)
        {
            // In castle 2, standing on tile value 0x11 lowers the inertia factor from 0.2 to 0.03,
            // and moving faster than 0.8 there throws snow particles 12 pixels behind Sarah.
            if (this.actual_castle == 2)
            {
                int tile = this.map.GetTileAtPositionPixel((int) e.x, (int) e.y);
                if (tile == 0x11)
                {
                    if (Math.Abs(e.vx) > 0.8f)
                    {
                        this.GenerateSnowParticles(e.x + (e.isLeftFacing ? 12f : -12f), e.y, e.vx, 2);
                    }
                    return 0.03f;
                }
            }
            return 0.2f;
        }

        /// <summary>
        /// Scans every slot for an entity with the moving-platform bit that overlaps e, and only
        /// counts it when e.y is no more than one tile below the platform's y.
        /// </summary>
        private bool isEntityOnMovingPlatform(ref Entity e)
        {
            for (int i = 0; i < MAX_ENTITIES; i++)
            {
                Entity platform = this.entity[i];
                if (((platform.type & ENTITY_TYPE_MOVING_PLATFORM) != 0) 
                    && (e.y <= (platform.y + this.map.tile_size))
                    && Entity.areColliding(ref e, ref platform))
                {
                    return true;
                }
            }
            return false;
        }
        
        private bool isKnightBossHead(ref Entity e)
        {
            // The castle 5 boss entity with subtype 2 is treated as the head.
            return ((this.actual_castle == 5) && ((e.type == ENTITY_TYPE_BOSS) && (e.subtype == 2)));
        }

        /// <summary>
        /// A dying castle 5 boss head is always pickable. Otherwise the entity needs a nonzero type
        /// with none of the 0xa0003 bits, DYING status, subtype 0 or a throwable subtype above 15,
        /// a type other than particle, and zero speed on both axes.
        /// </summary>
        private bool isPickableEntity(ref Entity coll)
        {
            if (this.isKnightBossHead(ref coll) && (coll.status == Entity.DYING))
            {
                return true;
            }
            return (((coll.type != 0)
                && ((coll.type & 0xa0003) == 0))
                && (coll.status == Entity.DYING))
                && (((coll.subtype == 0) 
                    || ((coll.type == ENTITY_TYPE_THROWABLE) && (coll.subtype > 15)))
                &&((coll.type != ENTITY_TYPE_PARTICLE) && ((coll.vx == 0f) && (coll.vy == 0f))));
        }
        ////////////////////

        private void InitMapMask()
        {
            // Sets the whole map mask by passing true to SetMask.
            this.map.SetMask(true);
        }
    }
}
