using System;
using System.Linq;
#if ZUNE
#endif
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
#if ZUNE
using System.IO.IsolatedStorage;
#else
using Microsoft.Xna.Framework.Storage;
#endif
using Steamworks;
using Nuclex.Input;
using Microsoft.Xna.Framework;

namespace AmazingPrincessSarah
{
    public partial class MainPRG
    {

        // cut scene 5-1
        private bool UpdateCutScene_5_1(bool isUpdatingCamera)
        {
            Entity e_boss1 = null;
            Entity e_sarah = entity[0];
            Entity e_adam = null;
            Entity e_lilith = null;
            Entity e_boss3 = null;

            int id, id_adam, id_lilith, id_boss3;
            int tile = map.tile_size;

            id = GetUniqueEntityIdWithSubtype(MainPRG.ENTITY_TYPE_BOSS, 1);
            if (id >= 0) e_boss1 = entity[id];

            id_adam = GetUniqueEntityIdWithSubtype(MainPRG.ENTITY_TYPE_ACTOR, MainPRG.ACTOR_SUBTYPE_KING);
            if (id_adam >= 0) e_adam = entity[id_adam];

            id_lilith = GetUniqueEntityIdWithSubtype(MainPRG.ENTITY_TYPE_ACTOR, MainPRG.ACTOR_SUBTYPE_LILITH);
            if (id_lilith >= 0) e_lilith = entity[id_lilith];

            id_boss3 = GetUniqueEntityIdWithSubtype(MainPRG.ENTITY_TYPE_BOSS, 3);
            if (id_boss3 >= 0) e_boss3 = entity[id_boss3];

            if (isUpdatingCamera) // update cutscene camera
            {
                if (game_phase_counter > 220 && game_phase_counter <= 660)
                {
                    UpdateCamera_CutScene_vector.X = (e_adam.x + e_lilith.x) * 0.5f;
                    UpdateCamera_CutScene_vector.Y = e_adam.y;
                }
                if (game_phase_counter > 660 && game_phase_counter < 860)
                {
                    UpdateCamera_CutScene_vector.X = e_boss1.x;
                    UpdateCamera_CutScene_vector.Y = e_boss1.y - tile * 10;
                }
                if (isLastNewGamePlus())
                {
                    if (game_phase_counter >= 860 && game_phase_counter < 1020)
                    {
                        UpdateCamera_CutScene_vector.Z = 2.0f;
                        UpdateCamera_CutScene_vector.X = Math.Abs(e_lilith.x);
                        UpdateCamera_CutScene_vector.Y = e_lilith.y;
                    }
                    if (game_phase_counter >= 1020 && game_phase_counter < 1280)
                    {
                        UpdateCamera_CutScene_vector.X = e_boss3.x;
                        UpdateCamera_CutScene_vector.Y = e_boss3.y;
                    }
                    if (game_phase_counter >= 1280)
                    {
                        if (e_boss1 != null)
                        {
                            UpdateCamera_CutScene_vector.X = e_boss1.x;
                            UpdateCamera_CutScene_vector.Y = e_boss1.y;
                        }
                        else
                        {
                            UpdateCamera_CutScene_vector.X = (e_sarah.x + e_boss3.x) * 0.5f;
                            UpdateCamera_CutScene_vector.Y = (e_sarah.y + e_boss3.y) * 0.5f;
                        }
                    }
                }
                return true;
            }
            else // universe speed update
            {
                if (game_phase_counter == 1)
                {
                    e_sarah.set_status(Entity.WALKING);
                    e_sarah.vx = 3.0f;
                    e_sarah.vy = 0.0f;

                    GenerateActor(ACTOR_SUBTYPE_KING, id_king, 194 * tile, 200 * tile);
                    GenerateActor(ACTOR_SUBTYPE_LILITH, id_enemy_lilith, 88 * tile, 200 * tile);
                }

                if (game_phase_counter > 1)
                {
                    e_adam.status_counter++;
                    e_lilith.status_counter++;
                }

                if (game_phase_counter == 2)
                {
                    e_lilith.vx = 0.0f;
                    e_lilith.default_vx = 0.0f;
                }

                if (game_phase_counter < 190)
                {
                    UpdateCutScene_SarahFallAndWalking();
                }

                if (game_phase_counter == 190)
                {
                    e_sarah.set_status(Entity.IDLING);
                    e_sarah.vx = 0;
                }

                if (game_phase_counter == 300)
                {
                    e_adam.set_status(Entity.SPECIAL_1);
                }

                if (game_phase_counter == 450)
                {
                    e_adam.set_status(Entity.WALKING);
                    e_adam.vx = 1.0f;
                    e_adam.isLeftFacing = false;
                }
                if (game_phase_counter > 450)
                {
                    UpdateEnemyGeneric(id_adam);
                }


                if (game_phase_counter == 660)
                {
                    RemoveEntitiesOfType(MainPRG.ENTITY_TYPE_PHANTOM_ARMOUR);
                    id = GenerateEnemyGeneric(MainPRG.ENTITY_TYPE_BOSS, id_enemy_boss, e_sarah.x + tile * 10, e_sarah.y, 4000, 10, 0.0f, 1);
                    e_boss1 = entity[id];
                    ModifyBossStatsAccordingToNewGamePlus(ref e_boss1);
                    e_boss1.isLeftFacing = true;
                    UpdateBoss_5_ResetCollisionBox(ref e_boss1, 0);
                    e_boss1.vx = 0.0f;
                    e_boss1.vy = 0.0f;
                    e_boss1.subtype = 1;
                    e_boss1.set_status(Entity.IDLING);
                    bossAnimState.SetAnimation("idle", true);
                    bossAnimState.Time = bossAnimState.Animation.Duration;
                    sound.PlaySoundFX(58, false);
                }
                if (game_phase_counter >= 660)
                {
                    id = GetUniqueEntityIdWithSubtype(MainPRG.ENTITY_TYPE_BOSS, 1);
                    if (id >= 0)
                    {
                        entity[id].status_counter++;
                        UpdateBoss_5(id);
                        if (entity[id].status != Entity.DYING)
                        {
                            float fade;
                            fade = Cx.Clamp((game_phase_counter - 700) / 60.0f, 0.0f, 1.0f);
                            bossSkeleton.R = fade;
                            bossSkeleton.G = fade;
                            bossSkeleton.B = fade;
                            fade = Cx.Clamp((game_phase_counter - 660) / 30.0f, 0.0f, 1.0f);
                            bossSkeleton.A = fade;
                        }
                    }
                }


                if (!isLastNewGamePlus())
                {
                    if (game_phase_counter == 960) return false;                    
                    return true;
                }


                if (game_phase_counter == 900)
                {
                    id_boss3 = GenerateGreaterLilith(-e_lilith.x, e_lilith.y - tile * 4, true, 20000,15);
                    e_boss3 = entity[id_boss3];
                    ModifyBossStatsAccordingToNewGamePlus(ref e_boss3);

                    e_adam.default_vx *= 2.0f;
                    e_adam.vx *= 2.0f;
                }

                if (game_phase_counter > 900 && game_phase_counter < 1020)
                {
                    if(game_phase_counter % 4 == 0)
                    {
                        e_boss3.x *= (-1.0f);
                        e_lilith.x *= (-1.0f);
                    }
                }

                if (game_phase_counter == 930) sound.PlaySoundFX(58, false);

                if (game_phase_counter > 1100 && game_phase_counter < 1200)
                {
                    e_boss3.x = blend(e_boss3.x, e_boss1.x, 10);
                    e_boss3.y = blend(e_boss3.y, e_boss1.y - 6 * tile, 10);
                }

                if (game_phase_counter == 1200)
                {
                    e_boss3.set_status(Entity.SPECIAL_2);
                    bossAnimState2.SetAnimation("charge", true);
                }

                if (game_phase_counter > 1200 && e_boss3.status == Entity.IDLING)
                {
                    e_boss3.x = blend(e_boss3.x, e_sarah.x + 4 * tile, 4);
                    e_boss3.y = blend(e_boss3.y, e_sarah.y - 8 * tile, 4);
                }

                if (game_phase_counter == 1280)
                {
                    e_boss1.set_status(Entity.DYING);
                }


                if (game_phase_counter > 900)
                {
                    UpdateBoss_5(id_boss3);
                    e_boss3.status_counter++;
                }

                if (game_phase_counter == 1450)
                {
                    sound.PlaySoundFX(50, false);
                }

                if (game_phase_counter == 1800)
                {
                    e_boss3.start_x = e_boss3.x;
                    e_boss3.start_y = e_boss3.y;
                    return false;
                }

                return true;
            }
        }

        // cut scene 4-2
        private bool UpdateCutScene_4_2(bool isUpdatingCamera)
        {
            float tile = map.tile_size;

            if (isUpdatingCamera) // update cutscene camera
            {

                if (game_phase_counter > 60 && game_phase_counter < 240)
                {
                    UpdateCamera_CutScene_vector.X = tile * 240;
                    UpdateCamera_CutScene_vector.Y = tile * 29;
                }

                return true;
            }
            else // universe speed update
            {
                if (game_phase_counter == 180) ActivateTrigger_DestroyWall(240, 28, 1, 4, true);

                if (game_phase_counter == 240)
                {
                    return false;
                }


                return true;
            }
        }

        // cut scene 5-2
        private bool UpdateCutScene_5_2(bool isUpdatingCamera)
        {
            Entity e_sarah = entity[0];
            Entity e_adam = null;
            Entity e_boss1 = null;
            Entity e_lilith = null;
            Entity e_boss3 = null;

            int id, id_adam, id_lilith, id_boss3;
            float tile = map.tile_size;

            id = GetUniqueEntityIdWithSubtype(MainPRG.ENTITY_TYPE_BOSS, 1);
            if (id >= 0) e_boss1 = entity[id];

            id_boss3 = GetUniqueEntityIdWithSubtype(MainPRG.ENTITY_TYPE_BOSS, 3);
            if (id_boss3 >= 0) e_boss3 = entity[id_boss3];

            id_adam = GetUniqueEntityIdWithSubtype(MainPRG.ENTITY_TYPE_ACTOR, MainPRG.ACTOR_SUBTYPE_KING);
            if (id_adam >= 0) e_adam = entity[id_adam];

            id_lilith = GetUniqueEntityIdWithSubtype(MainPRG.ENTITY_TYPE_ACTOR, MainPRG.ACTOR_SUBTYPE_LILITH);
            if (id_lilith >= 0) e_lilith = entity[id_lilith];

            if (isUpdatingCamera) // update cutscene camera
            {

                if (game_phase_counter > 60 && game_phase_counter < 350)
                {
                    UpdateCamera_CutScene_vector.X = tile * 188f;
                    UpdateCamera_CutScene_vector.Y = tile * 200f;
                }

                if (game_phase_counter > 500 && game_phase_counter < 720)
                {
                    UpdateCamera_CutScene_vector.Z = 2.0f;
                }

                if (game_phase_counter > 1000)
                {
                    UpdateCamera_CutScene_vector.Z = 1.5f;
                }

                return true;
            }
            else // universe speed update
            {
                if (game_phase_counter == 1)
                {
                    RemoveEntitiesOfType(MainPRG.ENTITY_TYPE_POINTS);
                }

                if (game_phase_counter == 200)
                    ActivateTrigger_DestroyWall(244, 197, 1, 4, true);

               
                if (game_phase_counter == 300)
                {
                    e_sarah.set_status(Entity.WALKING);
                    e_sarah.vx = 4.0f;
                    e_sarah.vy = 0.0f;
                    e_sarah.isLeftFacing = false;
                }

                if (game_phase_counter < 300 && Math.Abs(e_adam.x - 196 * tile) < tile / 4)
                {
                    e_adam.vx = 0.0f;
                    e_adam.default_vx = 0.0f;
                    e_adam.isLeftFacing = true;
                }
                if (game_phase_counter > 300 && game_phase_counter < 500)
                {
                    UpdateCutScene_SarahFallAndWalking();
                    if (Math.Abs(e_sarah.x - 194 * tile) < tile / 4)
                    {
                        e_sarah.vx = 0.0f;
                        e_sarah.set_status(Entity.IDLING);
                        game_phase_counter = 500;
                    }
                }

                if (game_phase_counter == 500)
                    ActivateTrigger_DestroyWall(244, 200, 10, 5, true);

                if (game_phase_counter == 510) e_lilith.isLeftFacing = false;

                if (game_phase_counter == 550) e_sarah.isLeftFacing = true;

                if (game_phase_counter == 600)
                {
                    id_boss3 = GenerateGreaterLilith(-e_lilith.x, e_lilith.y - tile * 4,false,5,0);
                    e_boss3 = entity[id_boss3];
                }
                if (game_phase_counter >= 600)
                {
                    id_boss3 = GetUniqueEntityId(MainPRG.ENTITY_TYPE_BOSS);
                    entity[id_boss3].status_counter++;
                    UpdateBoss_5(id_boss3);
                }

                // fancy shaky 
                if (game_phase_counter >= 600 && game_phase_counter <= 720)
                {
                    if (game_phase_counter % 4 == 0)
                    {
                        e_boss3.x *= (-1.0f);
                        e_lilith.x *= (-1.0f);
                    }
                }

               

                if (game_phase_counter == 630) sound.PlaySoundFX(58, false);

                if (game_phase_counter == 910)
                {
                    e_sarah.set_status(Entity.WALKING);
                    e_sarah.vx = 1.0f;
                    e_sarah.vy = 0.0f;
                    e_sarah.isLeftFacing = false;
                }
                if (game_phase_counter > 910 && game_phase_counter < 920)
                {
                    UpdateCutScene_SarahFallAndWalking();
                }
                if (game_phase_counter == 920)
                {
                    e_sarah.set_status(Entity.IDLING);
                    e_sarah.vx = 0;
                }

                if (game_phase_counter == 950)
                {
                    e_sarah.set_status(Entity.PICKING);
                }

                if (game_phase_counter == 1000)
                {
                    e_sarah.set_status(Entity.IDLING);
                    e_sarah.vx = 0;
                    e_sarah.son = id_adam;
                    e_adam.father = 0;
                    e_adam.set_status(Entity.LIFTED);
                    sound.PlaySoundFX(id_sarah_jump_sound, false);
                    sound.PlaySoundFX(21, false);
                   
                }


                if (game_phase_counter == 1030)
                {
                    e_sarah.set_status(Entity.WALKING);
                    e_sarah.vx = 4.0f;
                    e_boss3.vx = 0;
                }
                if (game_phase_counter > 1030)
                {
                    e_sarah.x += e_sarah.vx;
                }

                if (game_phase_counter > 1060)
                {
                    e_boss3.vx += 0.1f;
                    e_boss3.x += e_boss3.vx;
                }
               
                if (game_phase_counter == 1120) sound.PlaySoundFX(50, false);

                if (game_phase_counter < 1300)
                {

                    e_adam.status_counter++;
                    UpdateEnemyGeneric(id_adam);

                    
                    e_lilith.status_counter++;
                    UpdateEnemyGeneric(id_lilith);


                  
                }
                if (game_phase_counter == 1300)
                {
                    SetTrophyWin(1);
                    SetCastleCompleted();
                }

                return true;
            }
        }

        // cut scene 5-3
        private bool UpdateCutScene_5_3(bool isUpdatingCamera)
        {
            Entity e_sarah = entity[0];
            Entity e_adam = null;
            Entity e_boss3 = null;

            int id_adam, id_boss3;
            float tile = map.tile_size;

            id_boss3 = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 3);
            if (id_boss3 >= 0) e_boss3 = entity[id_boss3];

            id_adam = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_ACTOR, ACTOR_SUBTYPE_KING);
            if (id_adam >= 0) e_adam = entity[id_adam];

            if (isUpdatingCamera) // update cutscene camera
            {
                if (game_phase_counter < 400)
                {
                    UpdateCamera_CutScene_vector.X = e_boss3.x;
                    UpdateCamera_CutScene_vector.Y = e_boss3.y;
                    UpdateCamera_CutScene_vector.Z = 1.5f;
                }
                else if (game_phase_counter < 600)
                {
                    UpdateCamera_CutScene_vector.X = e_adam.x;
                    UpdateCamera_CutScene_vector.Y = e_adam.y;
                    UpdateCamera_CutScene_vector.Z = 3.0f;
                }
                else
                {
                    UpdateCamera_CutScene_vector.X = (e_adam.x + e_sarah.x) * 0.5f;
                    UpdateCamera_CutScene_vector.Y = (e_adam.y + e_sarah.y) * 0.5f;
                    UpdateCamera_CutScene_vector.Z = 2.0f;
                }

                return true;
            }
            else // universe speed update
            {
                if (game_phase_counter == 1)
                {
                    RemoveEntitiesOfType(MainPRG.ENTITY_TYPE_POINTS);
                    e_sarah.flickering_counter = 2;
                }
                if (Cx.isWithinRange(game_phase_counter, 60, 400))
                {
                    UpdateBoss_5(id_boss3);
                    e_boss3.status_counter++;
                    if (e_boss3.type == 0)
                    {
                        game_phase_counter = 400;
                        SetTrophyWin(11);
                    }
                }
                if (game_phase_counter == 130) sound.PlaySoundFX(50, false);

                if (game_phase_counter == 500)
                {
                    e_sarah.x = 189 * tile;
                    e_sarah.y = 201 * tile;
                    e_sarah.vx = 0.0f;
                    e_sarah.vy = 0.0f;
                    e_sarah.isLeftFacing = false;
                    e_sarah.flickering_counter = 0;
                }
                if (game_phase_counter == 500)
                {
                    ActivateTrigger_DestroyWall(244, 197, 1, 4, true);
                    ActivateTrigger_DestroyWall(244, 200, 10, 5, true);
                }
                if (game_phase_counter == 500)
                {
                    e_adam.vx = -0.5f;
                    e_adam.default_vx = e_adam.vx;
                    e_adam.isLeftFacing = true;
                }
                if (Cx.isWithinRange(game_phase_counter, 500, 800))
                {
                    if (e_sarah.vy == 0 && game_phase_counter > 510)
                        e_sarah.set_status(Entity.IDLING);
                    else
                        UpdateCutScene_SarahFallAndWalking();
                    if (Math.Abs(e_adam.x - 191 * tile) > tile / 8)
                    {
                        e_adam.status_counter++;
                        UpdateEnemyGeneric(id_adam);
                    }
                    else
                    {
                        game_phase_counter = 800;
                        sound.PlayMusic(5,false);
                        sound.SetVolumeMusicTarget(1);
                    }
                }

                if (game_phase_counter == 860)
                {
                    e_sarah.set_status(Entity.PICKING);
                }

                if (game_phase_counter == 1200)
                {
                    SetCastleCompleted();
                }

                return true;
            }
        }


        private bool UpdateCutScene(bool isUpdatingCamera)
        {
            Entity e_sarah = entity[0];
            bool isAnyDialogCurrentlyActive = true;

            if(!isUpdatingCamera && game_phase_counter==1)
            {
                DrawCurtain_target = 1;
            }

            if (game_cut_scene == 0)
            {
                isAnyDialogCurrentlyActive = UpdateCutScene_LeverTrigger(isUpdatingCamera);
            }
            else
            {
                if (actual_castle == 0)
                {
                    isAnyDialogCurrentlyActive = UpdateCutScene_0_1(isUpdatingCamera);
                }
                else if (actual_castle == 1)
                {
                    isAnyDialogCurrentlyActive = UpdateCutScene_1_1(isUpdatingCamera);
                }
                else if (actual_castle == 2)
                {
                    if (game_cut_scene == 1) isAnyDialogCurrentlyActive = UpdateCutScene_2_1(isUpdatingCamera);
                    else if (game_cut_scene == 2) isAnyDialogCurrentlyActive = UpdateCutScene_2_2(isUpdatingCamera);
                }
                else if (actual_castle == 3)
                {
                    isAnyDialogCurrentlyActive = UpdateCutScene_3_1(isUpdatingCamera);
                }
                else if (actual_castle == 4)
                {
                    if (game_cut_scene == 1) isAnyDialogCurrentlyActive = UpdateCutScene_4_1(isUpdatingCamera);
                    else if (game_cut_scene == 2) isAnyDialogCurrentlyActive = UpdateCutScene_4_2(isUpdatingCamera);
                }
                else if (actual_castle == 5)
                {
                    if (game_cut_scene == 1) isAnyDialogCurrentlyActive = UpdateCutScene_5_1(isUpdatingCamera);
                    else if (game_cut_scene == 2) isAnyDialogCurrentlyActive = UpdateCutScene_5_2(isUpdatingCamera);
                    else if (game_cut_scene == 3) isAnyDialogCurrentlyActive = UpdateCutScene_5_3(isUpdatingCamera);
                }

            }

            if (!isAnyDialogCurrentlyActive)
            {
                DrawCurtain_target = 0;

                if (game_cut_scene == 1 && actual_castle > 0)
                {
                    sound.PlayMusic(3, true);
                    sound.SetVolumeMusic(1);
                }
                else
                {
                    sound.SetVolumeMusicTarget(ingame_music_volume_max);
                }
            }

            return isAnyDialogCurrentlyActive;
        }

        

        // menu functions

        private void ResetEnemyShots()
        {
            for (int i = 0; i < MAX_ENTITIES; i++)
            {
                Entity e = entity[i];
					
				if ((e.type & 4224) != 0)
				{
					e.type =0;
				}
            }
        }

        private void SetSavedIntAtPos(int n, int pos)
        {
            for (int i = 3; i >= 0; i--)
            {
                this.saved_data_bytes[i + pos] = (byte)(n & 255);
                n >>= 8;
			}

            // utility function, not saved directly on disk
        }

        private int GetSavedIntAtPos(int pos)
        {
            int n = this.saved_data_bytes[pos + 0] << 24 
                  | this.saved_data_bytes[pos + 1] << 16 
                  | this.saved_data_bytes[pos + 2] << 8 
                  | this.saved_data_bytes[pos + 3];
            return n;
        }

        private void SaveScreenSettings(int w, int h, bool isFullscreen, bool isFiltered)
        {
            SetSavedIntAtPos(w, MainPRG.SAVE_OFFSET_SCREEN_RES_WIDTH); // offset 48
            SetSavedIntAtPos(h, MainPRG.SAVE_OFFSET_SCREEN_RES_HEIGHT);
            saved_data_bytes[MainPRG.SAVE_OFFSET_IS_FULLSCREEN] = (byte)((isFullscreen) ? 1 : 0);
            saved_data_bytes[MainPRG.SAVE_OFFSET_IS_FILTERED] = (byte)((isFiltered) ? 1 : 0);
        }

        private void ApplyScreenSettingsFromSave()
        {
            int w, h;
            w = GetSavedIntAtPos(MainPRG.SAVE_OFFSET_SCREEN_RES_WIDTH);
            h = GetSavedIntAtPos(MainPRG.SAVE_OFFSET_SCREEN_RES_HEIGHT);

            Cx.SetScreenResolution(w, h, saved_data_bytes[MainPRG.SAVE_OFFSET_IS_FULLSCREEN] == 0 ? false : true);
            Cx.isUsingBilinearFiltering = saved_data_bytes[MainPRG.SAVE_OFFSET_IS_FILTERED] == 0 ? false : true;
        }

        private void CopyControlsFromTo(ref JoystickButtons[] from_jbs, ref Keys[] from_keys, ref JoystickButtons[] to_jbs, ref Keys[] to_keys)
        {
            for (int i = 0; i < 12; i++)
            {
                to_jbs[i] = from_jbs[i];
                to_keys[i] = from_keys[i];
            }
        }

        private void ResetControlsToDefault()
        {
            CopyControlsFromTo(ref default_control_map_joystick, ref default_control_map_keyboard, ref control_map_joystick, ref control_map_keyboard);
        }

        private void SaveControls(bool isWrite2DiskNeeded)
        {
            for (int i = 1; i < 12; i++)
            {
                int ofs = (i - 1) * 4;
                SetSavedIntAtPos((int)control_map_joystick[i], MainPRG.SAVE_OFFSET_JOYSTICK_CONTROLS + ofs);
                SetSavedIntAtPos((int)control_map_keyboard[i], MainPRG.SAVE_OFFSET_KEYBOARD_CONTROLS + ofs);
            }

            if(isWrite2DiskNeeded) RMS_UpdateSavedData();
        }

        private void LoadControlsFromSave()
        {
            for (int i = 1; i < 12; i++)
            {
                int ofs = (i - 1) * 4;
                control_map_joystick[i] = (JoystickButtons)GetSavedIntAtPos(MainPRG.SAVE_OFFSET_JOYSTICK_CONTROLS + ofs);
                control_map_keyboard[i] = (Keys)GetSavedIntAtPos(MainPRG.SAVE_OFFSET_KEYBOARD_CONTROLS + ofs);
            }
        }

        // menu functions
        private bool isValidInstantSavegame()
        {
            if (saved_data_bytes == null) return false;
            if (GetSavedIntAtPos(MainPRG.SAVE_OFFSET_INSTANT_SAVE_STATUS) == 0) return false;
            return true;
        }

        private bool isContinueGameAllowed()
        {
            if (isValidInstantSavegame()) return true; // already have an instant savegame
            if (GetSavedIntAtPos(MainPRG.SAVE_OFFSET_LAST_CASTLE_COMPLETED) > 0) return true; // a castle beyond the first one has been reached
            return false;
        }


        private void SetCastleCompleted()
        {
            DrawCurtain_target = 0;

            SetGamePhase(GAME_LEVEL_COMPLETED);

            SetSavedIntAtPos(0, MainPRG.SAVE_OFFSET_INSTANT_SAVE_STATUS);
            SetSavedIntAtPos(exp_level, MainPRG.SAVE_OFFSET_EXP_LEVEL);
            SetSavedIntAtPos(exp_points, MainPRG.SAVE_OFFSET_EXP_POINTS);

            SetSavedIntAtPos(actual_castle==5?0:actual_castle, MainPRG.SAVE_OFFSET_LAST_CASTLE_COMPLETED);
            
            if(actual_castle==5)
            {
                if(actual_newgame > GetSavedIntAtPos(MainPRG.SAVE_OFFSET_BEST_NEWGAME_COMPLETED))
                    SetSavedIntAtPos(actual_newgame, MainPRG.SAVE_OFFSET_BEST_NEWGAME_COMPLETED);
            }

            if (killed_enemies_counter == 1)
            {
                SetTrophyWin(2);
            }
            if (actual_newgame == 3 && elapsed_time_counter < 6 * 60 * 60) // less than 6 minutes
            {
                SetTrophyWin(6);
            }
        }

        private void UpdateGamePhases_UpdateBloodParticlesForLevelFailed()
        {
            int i, n;
            float x, y, angle;
            Entity e;
            Entity e_sarah = entity[0];

            if (game_phase_counter==60)
            {
                // remove everything far away from sarah
                for (i = 0; i < MAX_ENTITIES; i++)
                {
                    e = entity[i];

                    if (Math.Abs(e.x - e_sarah.x) > 640 || Math.Abs(e.y - e_sarah.y) > 360)
                    {
                        e.type = 0;
                    }
                }

                n = 200;
                for (i = 0; i < n; i++)
                {
                    x = (Cx.Rand(2000) / 1000.0f - 1.0f) * 170.0f;
                    y = Cx.Rand(50);
                    angle = (Cx.Rand(200) * 0.01f - 1.0f) * 40.0f;

                    GenerateBloodParticles(320 + x, 140 + y, 90 + angle, 1);
                }

                for (i = 0; i < 4; i++)
                {
                    sound.PlaySoundFX(35, false);
                }
                for (i = 0; i < 2; i++)
                {
                    sound.PlaySoundFX(id_knight_parries_sound, false);
                }
            }



            if (game_phase_counter >= 60)
            {
                for (i = 0; i < MAX_ENTITIES; i++)
                {
                    e = entity[i];

                    if (e.type == ENTITY_TYPE_PARTICLE && e.subtype == 8)
                    {
                        e.status_counter++;
                        e.vy += GRAVITY;
                        e.x += e.vx;
                        e.y += e.vy;
                        if (e.status_counter >  60)
                        {
                            e.type = 0;
                        }
                    }
                }

            }



        }


        private bool UpdateGamePhases()
        {
            Entity e_sarah = entity[0];

            game_phase_counter++;
            elapsed_time_counter++;

            if (game_phase == GAME_LEVEL_INTRO && game_phase_counter > 60 * 4)
            {
                SetGamePhase(GAME_LEVEL_MIDDLE);
            }

            if (game_phase == GAME_EXP_LEVEL_UP)
            {
                if (game_phase_counter == 1)
                {
                    sound.PlaySoundFX(5, false);
                    sound.SetVolumeMusicTarget(0);
                }


                if (game_phase_counter > 60 * 3)
                {
                    SetGamePhase(GAME_LEVEL_MIDDLE);
                    sound.SetVolumeMusicTarget(ingame_music_volume_max);
                }
            }
            if (game_phase == GAME_CUTSCENE)
            {
                if (!UpdateCutScene(false))
                {
                    if (actual_castle == 0)
                    {
                        actual_castle++;
                        BeginGame();
                        return true;
                    }
                    SetGamePhase(GAME_LEVEL_MIDDLE);
                }
            }
            if (game_phase == GAME_LEVEL_EXITING)
            {
                e_sarah.vx = 5.0f;
                e_sarah.x += e_sarah.vx;
                e_sarah.isLeftFacing = false;

                if (e_sarah.x > map.WidthPixel() + 40)
                {
                    SetCastleCompleted();
                }
            }

            if (game_phase == GAME_LEVEL_COMPLETED)
            {
                int FrameOfs = actual_castle == 5 ? GAME_COMPLETED_DELAY_FRAMES : LEVEL_COMPLETED_DELAY_FRAMES;

                if (game_phase_counter == FrameOfs - 60 * 4)
                {
                    sound.SetVolumeMusicTarget(0);
                }
               
                if (game_phase_counter > FrameOfs)
                { 
                    actual_castle++;
                    return false;
                }
            }

            if (game_phase == GAME_LEVEL_FAILED)
            {
                UpdateGamePhases_UpdateBloodParticlesForLevelFailed();
               

                if (game_phase_counter > 60 * 4)
                {
                    SetSavedIntAtPos(exp_level, MainPRG.SAVE_OFFSET_EXP_LEVEL);
                    SetSavedIntAtPos(exp_points, MainPRG.SAVE_OFFSET_EXP_POINTS);

                    SetSavedIntAtPos(elapsed_time_counter, MainPRG.SAVE_OFFSET_INSTANT_SAVE_ELAPSED_TIME);
                    SetSavedIntAtPos(killed_enemies_counter, MainPRG.SAVE_OFFSET_INSTANT_SAVE_KILLED_ENEMIES);

                    SetSavedIntAtPos(partial_exp_gained, MainPRG.SAVE_OFFSET_INSTANT_SAVE_PARTIAL_EXP_POINTS);
                    map.GetTileDrawnStatus(saved_data_bytes, MainPRG.SAVE_OFFSET_INSTANT_SAVE_MAP_TILES_DISCOVERED);
                    return false;
                }
            }

            if (demo_quit_counter >= 0)
            {
                demo_quit_counter++;
                if (demo_quit_counter == 60 * 4)
                {
                    return false;
                }

                flash_request = Math.Min(1.0f, demo_quit_counter / 100.0f);
            }

            if (game_phase == GAME_OVER)
            {
                return false;
            }

            // common phase tasks
            if (game_phase == GAME_LEVEL_MIDDLE)
            {
                UpdateEntities();
                UpdateParticles(false);
                UpdateEnemyCollisions();
            }
            else if (game_phase < GAME_LEVEL_FAILED)
            {
                UpdateParticles(true);
            }
            UpdateStaticEntities();

            return true;
        }

        private bool UpdateGamePhasesWithFFWD()
        {
            int num_ffwd = 1;

            for (int i = 0; i < num_ffwd; i++)
            {
                if (!UpdateGamePhases())
                {
                    return false;
                }
            }

            return true;
        }

        // helper functions

        private bool isLastNewGamePlus()
        {
            return actual_newgame == 7;
        }

        private void ResetCamera()
        {
            UpdateCamera(false);
            UpdateCamera_s += 0.001f; // reset easing
        }

        // handle some media tasks

        private void LoadTitle()
        {
            int new_game_offset = 0;
            if (saved_data_bytes != null)
            {
                int new_game_count = GetSavedIntAtPos(MainPRG.SAVE_OFFSET_BEST_NEWGAME_COMPLETED) + 1;
                if (new_game_count > 7) new_game_count = 7;
                if (new_game_count > 1)
                {
                    if (isContinueGameAllowed())
                    {
                        new_game_offset = GetSavedIntAtPos(MainPRG.SAVE_OFFSET_INSTANT_SAVE_NEWGAME_N);
                    }
                    else
                    {
                        new_game_offset = new_game_count;
                    }
                }
            }

            Cx.LoadTexture(id_title, "image/title_" + new_game_offset + "");
        }

        private void LoadMapBackground()
        {
            int i, n;
            int cn = Math.Max(1, actual_castle);

            if (cn == 1 || cn == 3) n = 1; else n = 3;
            for (i = 0; i < n; i++)
            {
                Cx.LoadTexture(id_map_background + i, "image/bk_" + cn + "_" + (i + 1) + "");
            }
        }



        private void CalcCastleShadows_SetGradientForTile(byte[] shadow_values, int tile_x, int tile_y, float from_light_y, float to_light_y)
        {
            int i, j;
            int tiletiles = map.tile_size;
            int pts = (int)((map.WidthPixel()) / 4.0f);
            int ofs;



            ofs = tile_x * (tiletiles / 4) + tile_y * (tiletiles / 4) * pts;
           

            for (i = 0; i < tiletiles / 4; i++)
            {
                float light_y = blend(from_light_y, to_light_y, i * 100.0f / (tiletiles / 4));

                for (j = 0; j < tiletiles / 4; j++)
                {
                    shadow_values[ofs] = (byte)(light_y * 255.0f);
                    ofs++;
                }

                ofs += pts - (tiletiles / 4);
            }

        }

        private float CalcCastleShadows_GetAOForPixel(int x_base, int y_base)
        {
            int i, n, tile;
            float da, r, rin, x, y;
            float ret = 1.0f;
            const bool isHighQuality = false;

            da = isHighQuality?45.0f:30.0f;
            n = isHighQuality?3:6;
            r = isHighQuality?16.0f:8.0f;

            for (rin = 0; rin < 360; rin +=da)
            {
                x = x_base;
                y = y_base;
                float scale = 0.15f;
           
                for (i = 0; i < n; i++)
                {
                    x += (float)(Math.Cos(Microsoft.Xna.Framework.MathHelper.ToRadians(rin))) * r;
                    y += (float)(Math.Sin(Microsoft.Xna.Framework.MathHelper.ToRadians(rin))) * r;
                    tile = map.GetTileAtPositionPixel((int)x,(int)y);
                    if (map.isSolidTile(tile))
                    {
                        ret -= scale;
                        if (ret<0.3f)
                        {
                            return 0.3f;
                        }
                        
                        break;
                    }
                    scale *= 0.8f;
                }
            }

            return ret;
        }

        private bool CalcCastleShadows_areThereSolidTilesAround(int tile_x, int tile_y, int radius)
        {
            for (int i = -radius; i <= radius; i++)
            {
                for (int j = -radius; j <= radius; j++)
                {
                    if(map.isSolidTile(map.GetTileAtPosition(tile_x+j,tile_y+i)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private void CalcCastleShadows(byte[] shadow_values, int tile_x1, int tile_y1, int tile_x2, int tile_y2)
        {
            int x, y, px, py, tile;
            int tiletiles = map.tile_size;

            int pts = (int)(map.WidthPixel());
            int pth = (int)(map.HeightPixel());
            int ofs;


            for (x = tile_x1; x < tile_x2; x++)
            {
                for (y = tile_y1; y < tile_y2; y++)
                {
                    CalcCastleShadows_SetGradientForTile(shadow_values, x, y, 1.0f, 1.0f);
                }
            }

            for (x = tile_x1; x < tile_x2; x++)
            {
                for (y = tile_y1; y < tile_y2; y++)
                {
                    tile = map.GetTileAtPosition(x, y);
                    if (map.isSolidTile(tile))
                    {
                        float from = 0.1f;

                        tile = map.GetTileAtPosition(x, y+1);
                        while(tile!=0 && map.isSolidTile(tile)==false && from < 1.0f)
                        {
                            y++;
                            float to = from + 0.3f;
                            CalcCastleShadows_SetGradientForTile(shadow_values, x, y, from, to);
                            from = to;
                            
                            tile = map.GetTileAtPosition(x, y + 1);
                        }
                    }
                }
            }


            for (x = tile_x1; x < tile_x2; x++)
            {
                for (y = tile_y1; y < tile_y2; y++)
                {
                    tile = map.GetTileAtPosition(x, y);
                    if (tile!=0 && map.isSolidTile(tile) == false)
                    {
                         if(CalcCastleShadows_areThereSolidTilesAround(x,y,3))
                         {

                            ofs = x * tiletiles / 4 + y*pts/4 * tiletiles / 4;

                            for (py = 2; py < tiletiles; py += tiletiles / 4)
                            {
                                for (px = 2; px < tiletiles; px += tiletiles / 4)
                                {
                                     byte ao =(byte)( CalcCastleShadows_GetAOForPixel(x * tiletiles + px, y * tiletiles + py) * 255.0f);

                                     if(shadow_values[ofs]>ao)
                                        shadow_values[ofs] = ao;
                                    ofs++;
                                }

                                ofs += pts / 4 - tiletiles / 4;
                            }
                        }
                    }
                }
            }

        }

    }
}
