/*
 * Runs the per-frame game-phase state machine and the scripted cutscenes it drives, and also
 * handles save-slot integers, the castle shadow map and asset loading. UpdateGamePhases raises
 * game_phase_counter and elapsed_time_counter, acts on game_phase, and returns false when the
 * outer loop should leave play. In phase 3, UpdateCutScene picks a per-castle script by
 * actual_castle and game_cut_scene. Each script is a chain of checks on game_phase_counter. Called
 * with isUpdatingCamera true, a script only writes UpdateCamera_CutScene_vector and returns true;
 * called with false, it advances the script and returns false when it ends. Progress is stored as
 * big-endian ints at fixed offsets in saved_data_bytes.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

using Spine;

namespace AmazingPrincessSarah
{
	public partial class MainPRG : Game
	{
		/// <summary>
		/// Scripted by game_phase_counter. The actors are looked up every call because they only
		/// exist after being generated at frames 1 and 660. Until then the
		/// lookups leave them null.
		/// </summary>
		bool UpdateCutScene_5_1(bool isUpdatingCamera)
		{
			// Entity 0 is Sarah and is always present; the other actors start null and are filled
			// only if the lookups below find them.
			Entity boss = null,
				e_sarah = entity[0],
				actor_king_swing = null,
				actor_lilith = null,
				after_lilith_escapes_boss = null;
			int boss_index,
				actor_king_swing_index,
				actor_lilith_index,
				after_lilith_escapes_boss_index;
			// Positions are built as tile count times tile_size, so 194 * tile_size is a pixel
			// coordinate.
			int tile_size = map.tile_size;

			// A negative index means no entity matched. Subtype 1 and subtype 3 bosses are tracked
			// separately: the first is spawned at frame 660, the second at 900.
			boss_index = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 1);
			if (boss_index >= 0) {
				boss = entity[boss_index];
			}
			actor_king_swing_index = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_ACTOR, ACTOR_SUBTYPE_KING);
			if (actor_king_swing_index >= 0) {
				actor_king_swing = entity[actor_king_swing_index];
			}
			actor_lilith_index = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_ACTOR, ACTOR_SUBTYPE_LILITH);
			if (actor_lilith_index >= 0) {
				actor_lilith = entity[actor_lilith_index];
			}
			after_lilith_escapes_boss_index = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 3);
			if (after_lilith_escapes_boss_index >= 0) {
				after_lilith_escapes_boss = entity[after_lilith_escapes_boss_index];
			}

			// Camera pass: no script state changes and the result is always true. Frames 221–660
			// centre between the king and Lilith; frames 661–859 look ten tiles above the boss.
			if (isUpdatingCamera) {
				if (game_phase_counter > 220 && game_phase_counter <= 660) {
					UpdateCamera_CutScene_vector.X = (actor_king_swing.x + actor_lilith.x) * 0.5f;
					UpdateCamera_CutScene_vector.Y = actor_king_swing.y;
				}
				if (game_phase_counter > 660 && game_phase_counter < 860) {
					UpdateCamera_CutScene_vector.X = boss.x;
					UpdateCamera_CutScene_vector.Y = boss.y - tile_size * 10;
				}
				// The extended sequence from frame 860 runs only when actual_newgame is 7; other
				// runs end at frame 960.
				if (isLastNewGamePlus()) {
					if (game_phase_counter >= 860 && game_phase_counter < 1020) {
						UpdateCamera_CutScene_vector.Z = 2;
						// Math.Abs is used because Lilith's x is negated every fourth frame from
						// 901 to 1019 (see below). For example, a mirrored x of -6000 still gives
						// a camera x of 6000.
						UpdateCamera_CutScene_vector.X = Math.Abs(actor_lilith.x);
						UpdateCamera_CutScene_vector.Y = actor_lilith.y;
					}
					if (game_phase_counter >= 1020 && game_phase_counter < 1280) {
						UpdateCamera_CutScene_vector.X = after_lilith_escapes_boss.x;
						UpdateCamera_CutScene_vector.Y = after_lilith_escapes_boss.y;
					}
					// From 1280 the boss is set to DYING. The camera follows it while the
					// subtype-1 lookup still finds it, and switches to the midpoint of Sarah and
					// the second boss once it is gone.
					if (game_phase_counter >= 1280) {
						if (boss != null) {
							UpdateCamera_CutScene_vector.X = boss.x;
							UpdateCamera_CutScene_vector.Y = boss.y;
						}
						else {
							UpdateCamera_CutScene_vector.X = (e_sarah.x + after_lilith_escapes_boss.x) * 0.5f;
							UpdateCamera_CutScene_vector.Y = (e_sarah.y + after_lilith_escapes_boss.y) * 0.5f;
						}
					}
				}
				return true;
			}

			// Frame 1: Sarah walks right at 3 px per frame, and both actors spawn on row 192, the
			// king at column 194 and Lilith at column 191.
			if (game_phase_counter == 1) {
				e_sarah.set_status(Entity.WALKING);
				e_sarah.vx = 3;
				e_sarah.vy = 0;

				GenerateActor(ACTOR_SUBTYPE_KING, id_king,
					194 * tile_size,
					192 * tile_size);
				GenerateActor(ACTOR_SUBTYPE_LILITH, id_enemy_lilith,
					191 * tile_size,
					192 * tile_size);
			}

			// Skipped on frame 1, the frame on which both actors are generated; from then on their
			// status counters rise every frame.
			if (game_phase_counter > 1) {
				actor_king_swing.status_counter++;
				actor_lilith.status_counter++;
			}

			// Lilith's speed and default speed are zeroed so any later UpdateEnemyGeneric call
			// leaves her in place.
			if (game_phase_counter == 2) {
				actor_lilith.vx = 0;
				actor_lilith.default_vx = 0;
			}

			// Sarah's walk lasts frames 1–189 and stops at 190 with zero speed.
			if (game_phase_counter < 190)
				UpdateCutScene_SarahFallAndWalking();

			if (game_phase_counter == 190) {
				e_sarah.set_status(Entity.IDLING);
				e_sarah.vx = 0;
			}
			// The king plays SPECIAL_1 from 300 to 449. At 450 he faces right and walks at 1 px
			// per frame, moved from 451 on by UpdateEnemyGeneric.
			if (game_phase_counter == 300)
				actor_king_swing.set_status(Entity.SPECIAL_1);
			if (game_phase_counter == 450) {
				actor_king_swing.set_status(Entity.WALKING);
				actor_king_swing.vx = 1;
				actor_king_swing.isLeftFacing = false;
			}
			if (game_phase_counter > 450)
				UpdateEnemyGeneric(actor_king_swing_index);

			// Phantom armour is removed before the boss spawns ten tiles right of Sarah. The
			// boss's subtype is set to 1 so the per-frame lookup finds it. Setting the animation
			// time to its duration starts the idle loop at its end point.
			if (game_phase_counter == 660) {
				RemoveEntitiesOfType(ENTITY_TYPE_PHANTOM_ARMOUR);
				boss_index = GenerateEnemyGeneric(ENTITY_TYPE_BOSS, id_enemy_boss, e_sarah.x + tile_size * 10, e_sarah.y, 4000, 10, 0, 1);
				boss = entity[boss_index];
				ModifyBossStatsAccordingToNewGamePlus(ref boss);
				boss.isLeftFacing = true;
				UpdateBoss_5_ResetCollisionBox(ref boss, 0);
				boss.vx = 0;
				boss.vy = 0;
				boss.subtype = 1;
				boss.set_status(Entity.IDLING);
				bossAnimState.SetAnimation("idle", true);
				bossAnimState.Time = bossAnimState.Animation.Duration;
				sound.PlaySoundFX(58, false);
			}
			// The index is looked up again each frame because the boss can disappear after dying;
			// when it is missing, its update and fade are skipped.
			if (game_phase_counter >= 660) {
				boss_index = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 1);
				if (boss_index >= 0) {
					entity[boss_index].status_counter++;
					UpdateBoss_5(boss_index);

					if (entity[boss_index].status != Entity.DYING) {
						// Colour ramps from black to full over frames 700–760, and alpha from 0 to
						// 1 over 660–690. At frame 730: RGB = (730 - 700) / 60 = 0.5, and alpha =
						// clamp(70 / 30) = 1.
						float fade = Cx.Clamp((game_phase_counter - 700) / 60.0f, 0.0f, 1.0f);

						bossSkeleton.R = fade;
						bossSkeleton.G = fade;
						bossSkeleton.B = fade;

						fade = Cx.Clamp((game_phase_counter - 660) / 30.0f, 0.0f, 1.0f);

						bossSkeleton.A = fade;
					}
				}
			}

			// Returning false ends the cutscene, after which UpdateGamePhases sets game phase 1.
			if (!isLastNewGamePlus()) {
				if (game_phase_counter == 960)
					return false;
			}
			else {
				// The second boss spawns at the negated x of Lilith, four tiles above her, and the
				// king's speeds are doubled.
				if (game_phase_counter == 900) {
					after_lilith_escapes_boss_index = GenerateGreaterLilith(-actor_lilith.x,
						actor_lilith.y - tile_size * 4,
						true, 20000, 15);
					after_lilith_escapes_boss = entity[after_lilith_escapes_boss_index];
					ModifyBossStatsAccordingToNewGamePlus(ref after_lilith_escapes_boss);
					actor_king_swing.default_vx *= 2;
					actor_king_swing.vx *= 2;
				}
				// The flips fall on frames 904, 908 … 1016, which is 29 flips, an odd count. The
				// generated boss therefore ends on the positive coordinate and actor_lilith on the
				// negated one.
				if (game_phase_counter > 900 && game_phase_counter < 1020 && (game_phase_counter % 4) == 0) {
					after_lilith_escapes_boss.x *= -1;
					actor_lilith.x *= -1;
				}
				if (game_phase_counter == 930)
					sound.PlaySoundFX(58, false);

				// The third argument to blend is on the 0–100 scale that
				// CalcCastleShadows_SetGradientForTile also uses. Each frame the boss moves a
				// tenth of the way toward a point twenty tiles above the first boss.
				if (game_phase_counter > 1100 && game_phase_counter < 1200) {
					after_lilith_escapes_boss.x = blend(after_lilith_escapes_boss.x, boss.x, 10);
					after_lilith_escapes_boss.y = blend(after_lilith_escapes_boss.y, boss.y - tile_size * 20, 10);
				}
				if (game_phase_counter == 1200) {
					after_lilith_escapes_boss.set_status(Entity.SPECIAL_2);
					bossAnimState2.SetAnimation("charge", true);
				}
				// Once the charge returns the boss to IDLING, it drifts toward a point four tiles
				// right of Sarah and eight above her.
				if (game_phase_counter > 1200 && after_lilith_escapes_boss.status == Entity.IDLING) {
					after_lilith_escapes_boss.x = blend(after_lilith_escapes_boss.x, e_sarah.x + tile_size * 4, 4);
					after_lilith_escapes_boss.y = blend(after_lilith_escapes_boss.y, e_sarah.y - tile_size * 8, 4);
				}

				if (game_phase_counter == 1280)
					boss.set_status(Entity.DYING);

				// The second boss is updated every frame after 900. This relies on the index that
				// was stored at frame 900, and it is not looked up again.
				if (game_phase_counter > 900) {
					UpdateBoss_5(after_lilith_escapes_boss_index);
					after_lilith_escapes_boss.status_counter++;
				}

				if (game_phase_counter == 1450)
					sound.PlaySoundFX(50, false);

				// The current position is kept as the start position before the cutscene ends at
				// frame 1800.
				if (game_phase_counter == 1800) {
					after_lilith_escapes_boss.start_x = after_lilith_escapes_boss.x;
					after_lilith_escapes_boss.start_y = after_lilith_escapes_boss.y;
					return false;
				}
			}
			return true;
		}

		bool UpdateCutScene_4_2(bool isUpdatingCamera)
		{
			float tile_size = map.tile_size;

			// Frames 61–239 hold the camera on tile (240, 29). The wall there is destroyed at 180,
			// and the scene ends at 240.
			if (isUpdatingCamera) {
				if (game_phase_counter > 60 && game_phase_counter < 240) {
					UpdateCamera_CutScene_vector.X = tile_size * 240;
					UpdateCamera_CutScene_vector.Y = tile_size * 29;
				}

				return true;
			}

			if (game_phase_counter == 180) {
				ActivateTrigger_DestroyWall(240, 28, 1, 4, true);
			}

			if (game_phase_counter == 240)
				return false;

			return true;
		}

		bool UpdateCutScene_5_2(bool isUpdatingCamera)
		{
			Entity e_sarah = entity[0],
				boss = null,
				king = null,
				actor_lilith = null,
				e_boss3 = null;

			int boss_id,
				king_id,
				id_lilith,
				id_boss3;
			float tile_size = map.tile_size;

			boss_id = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 1);
			if (boss_id >= 0) {
				boss = entity[boss_id];
			}
			id_boss3 = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 3);
			if (id_boss3 >= 0) {
				e_boss3 = entity[id_boss3];
			}
			king_id = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_ACTOR, ACTOR_SUBTYPE_KING);
			if (king_id >= 0) {
				king = entity[king_id];
			}
			id_lilith = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_ACTOR, ACTOR_SUBTYPE_LILITH);
			if (id_lilith >= 0) {
				actor_lilith = entity[id_lilith];
			}

			// Frames 61–139 fix the camera on tile (188, 200); zoom is 2 for frames 501–719 and
			// 1.5 after frame 1000.
			if (isUpdatingCamera) {
				if (game_phase_counter > 60 && game_phase_counter < 140) {
					UpdateCamera_CutScene_vector.X = tile_size * 188;
					UpdateCamera_CutScene_vector.Y = tile_size * 200;
				}

				if (game_phase_counter > 500 && game_phase_counter < 720) {
					UpdateCamera_CutScene_vector.Z = 2;
				}

				if (game_phase_counter > 1000) {
					UpdateCamera_CutScene_vector.Z = 1.5f;
				}

				return true;
			}

			if (game_phase_counter == 1)
				RemoveEntitiesOfType(ENTITY_TYPE_POINTS);

			if (game_phase_counter == 90) {
				ActivateTrigger_DestroyWall(188, 197, 1, 4, true);
			}
			if (game_phase_counter == 160) {
				e_sarah.set_status(Entity.WALKING);
				e_sarah.vx = 4;
				e_sarah.vy = 0;
				e_sarah.isLeftFacing = false;
			}
			// Before frame 160 the king stops, facing left, once he is within a quarter tile of
			// column 196. With a tile_size of 32, that is within 8 px.
			if (game_phase_counter < 160 && Math.Abs(king.x - 196 * tile_size) < tile_size / 4) {
				king.vx = 0;
				king.default_vx = 0;
				king.isLeftFacing = true;
			}

			// Sarah walks until she is within a quarter tile of column 194. Jumping the counter to
			// 500 skips the rest of this window and makes the frame-500 wall trigger below fire on
			// the same frame.
			if (game_phase_counter > 160 && game_phase_counter < 500) {
				UpdateCutScene_SarahFallAndWalking();

				if (Math.Abs(e_sarah.x - 194 * tile_size) < tile_size / 4) {
					e_sarah.vx = 0;
					e_sarah.set_status(Entity.IDLING);
					game_phase_counter = 500;
				}
			}

			if (game_phase_counter == 500) {
				ActivateTrigger_DestroyWall(188, 192, 10, 5, true);
			}
			if (game_phase_counter == 510) {
				actor_lilith.isLeftFacing = false;
			}
			if (game_phase_counter == 550) {
				e_sarah.isLeftFacing = true;
			}
			// This boss is generated with different arguments from scene 5_1: false, 5 and 0
			// instead of true, 20000 and 15.
			if (game_phase_counter == 600) {
				id_boss3 = GenerateGreaterLilith(-actor_lilith.x,
					actor_lilith.y - tile_size * 4,
					false, 5, 0);
				e_boss3 = entity[id_boss3];
			}
			// This lookup matches any boss type regardless of subtype, unlike the subtype lookup
			// above.
			if (game_phase_counter >= 600) {
				id_boss3 = GetUniqueEntityId(ENTITY_TYPE_BOSS);
				entity[id_boss3].status_counter++;
				UpdateBoss_5(id_boss3);
			}

			// The flips fall on frames 600, 604 … 720, which is 31 flips. The generated boss
			// starts at the negated x and ends on the positive one.
			if (game_phase_counter >= 600 && game_phase_counter <= 720 && (game_phase_counter % 4) == 0) {
				e_boss3.x *= -1;
				actor_lilith.x *= -1;
			}
			if (game_phase_counter == 630)
				sound.PlaySoundFX(58, false);

			if (game_phase_counter == 910) {
				e_sarah.set_status(Entity.WALKING);
				e_sarah.vx = 1;
				e_sarah.vy = 0;
				e_sarah.isLeftFacing = false;
			}
			if (game_phase_counter > 910 && game_phase_counter < 920) {
				UpdateCutScene_SarahFallAndWalking();
			}

			if (game_phase_counter == 920) {
				e_sarah.set_status(Entity.IDLING);
				e_sarah.vx = 0;
			}

			if (game_phase_counter == 950) {
				e_sarah.set_status(Entity.PICKING);
			}

			// Sarah's son is set to the king's index and the king's father to 0, Sarah's index,
			// which links the two entities while the king is LIFTED.
			if (game_phase_counter == 1000) {
				e_sarah.set_status(Entity.IDLING);
				e_sarah.vx = 0;
				e_sarah.son = king_id;
				king.father = 0;
				king.set_status(Entity.LIFTED);

				sound.PlaySoundFX(id_sarah_jump_sound, false);
				sound.PlaySoundFX(21, false);
			}

			if (game_phase_counter == 1030) {
				e_sarah.set_status(Entity.WALKING);
				e_sarah.vx = 4;
				e_boss3.vx = 0;
			}

			// From frame 1031 Sarah's position is advanced here by her speed rather than by
			// UpdateCutScene_SarahFallAndWalking.
			if (game_phase_counter > 1030) {
				e_sarah.x += e_sarah.vx;
			}

			// The boss's speed, zeroed at 1030, grows by 0.1 each frame from 1061, so at frame
			// 1080 it is 2.0 px per frame.
			if (game_phase_counter > 1060) {
				e_boss3.vx += 0.1f;
				e_boss3.x += e_boss3.vx;
			}

			if (game_phase_counter == 1120) {
				sound.PlaySoundFX(50, false);
			}

			if (game_phase_counter < 1300) {
				king.status_counter++;
				UpdateEnemyGeneric(king_id);

				actor_lilith.status_counter++;
				UpdateEnemyGeneric(id_lilith);
			}

			// This script never returns false. It ends through SetCastleCompleted, which sets game
			// phase 6 and so takes play out of phase 3.
			if (game_phase_counter == 1300) {
				SetTrophyWin(1);
				SetCastleCompleted();
			}
			return true;
		}


		bool UpdateCutScene_5_3(bool isUpdatingCamera)
		{
			Entity e_sarah = entity[0],
				e_boss3 = null,
				e_adam = null;
			int id_adam,
				id_boss3;
			float tile_size = map.tile_size;

			id_boss3 = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, 3);
			if (id_boss3 >= 0) {
				e_boss3 = entity[id_boss3];
			}
			id_adam = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_ACTOR, ACTOR_SUBTYPE_KING);
			if (id_adam >= 0) {
				e_adam = entity[id_adam];
			}

			// Before frame 400 the camera follows the subtype-3 boss at zoom 1.5. From 400 to 599
			// it follows the king-subtype actor at zoom 3, and after that the midpoint of that
			// actor and Sarah at zoom 2.
			if (isUpdatingCamera) {
				if (game_phase_counter < 400) {
					UpdateCamera_CutScene_vector.X = e_boss3.x;
					UpdateCamera_CutScene_vector.Y = e_boss3.y;
					UpdateCamera_CutScene_vector.Z = 1.5f;
				} else if (game_phase_counter < 600) {
					UpdateCamera_CutScene_vector.X = e_adam.x;
					UpdateCamera_CutScene_vector.Y = e_adam.y;
					UpdateCamera_CutScene_vector.Z = 3;
				} else {
					UpdateCamera_CutScene_vector.X = (e_adam.x + e_sarah.x) * 0.5f;
					UpdateCamera_CutScene_vector.Y = (e_adam.y + e_sarah.y) * 0.5f;
					UpdateCamera_CutScene_vector.Z = 2;
				}

				return true;
			}

			if (game_phase_counter == 1) {
				RemoveEntitiesOfType(ENTITY_TYPE_POINTS);
				e_sarah.flickering_counter = 2;
			}

			// The boss is only updated inside this window, with bounds as Cx.isWithinRange defines
			// them.
			if (Cx.isWithinRange(game_phase_counter, 60, 400))
			{
				UpdateBoss_5(id_boss3);
				e_boss3.status_counter++;

				// A type of 0 means e_boss3 is gone. The counter jumps to 400 and skips the rest
				// of that fight.
				if (e_boss3.type == 0) {
					game_phase_counter = 400;
					SetTrophyWin(11);
				}
			}

			if (game_phase_counter == 130)
				sound.PlaySoundFX(50, false);

			// At frame 500 Sarah is placed at tile (189, 201) and both walls are destroyed, using
			// the same rectangles as scene 5_2.
			if (game_phase_counter == 500) {
				e_sarah.x = 189 * tile_size;
				e_sarah.y = 201 * tile_size;
				e_sarah.vx = 0;
				e_sarah.vy = 0;
				e_sarah.isLeftFacing = false;
				e_sarah.flickering_counter = 0;
			}

			if (game_phase_counter == 500) {
				ActivateTrigger_DestroyWall(188, 197, 1, 4, true);
				ActivateTrigger_DestroyWall(188, 192, 10, 5, true);
			}
			if (game_phase_counter == 500) {
				e_adam.vx = -(.5f);
				e_adam.default_vx = e_adam.vx;
				e_adam.isLeftFacing = true;
			}
			// Sarah keeps falling until her vertical speed is 0 after frame 510, and then idles.
			// The actor walks left at 0.5 px per frame until it is within an eighth of a tile of
			// column 191. The counter then jumps to 800 and the music starts.
			if (Cx.isWithinRange(game_phase_counter, 500, 800)) {
				if (e_sarah.vy == 0 && game_phase_counter > 510) {
					e_sarah.set_status(Entity.IDLING);
				}
				else {
					UpdateCutScene_SarahFallAndWalking();
				}

				if (Math.Abs(e_adam.x - 191 * tile_size) > tile_size / 8) {
					e_adam.status_counter++;
					UpdateEnemyGeneric(id_adam);
				}
				else {
					game_phase_counter = 800;

					sound.PlayMusic(5, false);
					sound.SetVolumeMusicTarget(1);
				}
			}

			if (game_phase_counter == 860)
				e_sarah.set_status(Entity.PICKING);

			if (game_phase_counter == 1200) {
				SetCastleCompleted();
			}

			return true;
		}

		bool UpdateCutScene(bool isUpdatingCamera)
		{
			Entity player_entity = entity[0];

			bool isAnyDialogCurrentlyActive = true;

			// The curtain target is raised only on the first logic frame; the camera pass never
			// changes it.
			if (!isUpdatingCamera) {
				if (game_phase_counter == 1) {
					DrawCurtain_target = 1;
				}
			}

			// game_cut_scene 0 always runs the lever-trigger script, whatever the castle. Castles
			// 0, 1 and 3 ignore the cutscene number. A combination with no match leaves the result
			// true, so the cutscene never ends.
			if (game_cut_scene == 0)
				isAnyDialogCurrentlyActive = UpdateCutScene_LeverTrigger(isUpdatingCamera);
			else if (actual_castle == 0) {
				isAnyDialogCurrentlyActive = UpdateCutScene_0_1(isUpdatingCamera);
			}
			else if (actual_castle == 1) {
				isAnyDialogCurrentlyActive = UpdateCutScene_1_1(isUpdatingCamera);
			}
			else if (actual_castle == 2) {
				if (game_cut_scene == 1) {
					isAnyDialogCurrentlyActive = UpdateCutScene_2_1(isUpdatingCamera);
				}
				else if (game_cut_scene == 2) {
					isAnyDialogCurrentlyActive = UpdateCutScene_2_2(isUpdatingCamera);
				}
			}
			else if (actual_castle == 3) {
				isAnyDialogCurrentlyActive = UpdateCutScene_3_1(isUpdatingCamera);
			}
			else if (actual_castle == 4) {
				if (game_cut_scene == 1) {
					isAnyDialogCurrentlyActive = UpdateCutScene_4_1(isUpdatingCamera);
				}
				else if (game_cut_scene == 2) {
					isAnyDialogCurrentlyActive = UpdateCutScene_4_2(isUpdatingCamera);
				}
			}
			else if (actual_castle == 5) {
				if (game_cut_scene == 1) {
					isAnyDialogCurrentlyActive = UpdateCutScene_5_1(isUpdatingCamera);
				}
				else if (game_cut_scene == 2) {
					isAnyDialogCurrentlyActive = UpdateCutScene_5_2(isUpdatingCamera);
				}
				else if (game_cut_scene == 3) {
					isAnyDialogCurrentlyActive = UpdateCutScene_5_3(isUpdatingCamera);
				}
			}

			// When a script ends, the curtain target drops to 0. The first cutscene of castles
			// above 0 then starts music track 3 looping at full volume; every other case fades the
			// music to ingame_music_volume_max.
			if (!isAnyDialogCurrentlyActive) {
				DrawCurtain_target = 0;
				if (game_cut_scene == 1 && actual_castle > 0) {
					sound.PlayMusic(3, true);
					sound.SetVolumeMusic(1);
				}
				else {
					sound.SetVolumeMusicTarget(ingame_music_volume_max);
				}
			}
			return isAnyDialogCurrentlyActive;
		}

		void ResetEnemyShots()
		{
			for (int i = 0; i < MAX_ENTITIES; i++) {
				Entity entity = this.entity[i];

				// A type of 0 marks a free slot. Any entity whose type shares a bit with the mask
				// is freed.
				if ((entity.type & 4224) != 0)
					entity.type = 0;
			}
		}

		void SetSavedIntAtPos(int n, int pos)
		{
			// The int is written big-endian into pos..pos+3; for example, 0x01020304 becomes bytes
			// 01 02 03 04. Negative values round-trip: -1 is stored as FF FF FF FF and read back
			// as -1.
			for (int i = 3; i >= 0; i--) {
				saved_data_bytes[pos + i] = (byte)(n & 255);
				n >>= 8;
			}
		}

		int GetSavedIntAtPos(int pos)
		{
			// Shifting the first byte left by 24 into the sign bit restores negative values
			// written by SetSavedIntAtPos.
			return (saved_data_bytes[pos] << 24) | (saved_data_bytes[pos + 1] << 16) | (saved_data_bytes[pos + 2] << 8) | saved_data_bytes[pos + 3];
		}

		bool isValidInstantSavegame()
		{
			if (saved_data_bytes == null)
				return false;

			// A nonzero value at offset 132 marks an instant save; SetCastleCompleted writes 0
			// there.
			return (GetSavedIntAtPos(132) != 0);
		}

		bool isContinueGameAllowed()
		{
			// Continue is also offered when offset 120 holds a castle above 0.
			return (isValidInstantSavegame() || GetSavedIntAtPos(120) > 0);
		}

		void SetCastleCompleted()
		{
			DrawCurtain_target = 0;

			// SetGamePhase(6) starts the completion delay that UpdateGamePhases counts before
			// advancing actual_castle.
			SetGamePhase(6);

			SetSavedIntAtPos(0, 132);
			SetSavedIntAtPos(exp_level, 124);
			SetSavedIntAtPos(exp_points, 128);

			// After the final castle 5, the stored castle is 0, so offset 120 by itself no longer
			// allows continue.
			SetSavedIntAtPos((actual_castle == 5) ? 0 : actual_castle, 120);

			if (actual_castle == 5 && actual_newgame > GetSavedIntAtPos(SAVE_OFFSET_BEST_NEWGAME_COMPLETED))
				SetSavedIntAtPos(actual_newgame, SAVE_OFFSET_BEST_NEWGAME_COMPLETED);

			if (killed_enemies_counter == 1)
				SetTrophyWin(2);

			// 216 * 100 = 21600 ticks of elapsed_time_counter, which rises by one on each
			// UpdateGamePhases call.
			if (actual_newgame == 3 && elapsed_time_counter < 216 * 100)
				SetTrophyWin(6);
		}

		void UpdateGamePhases_UpdateBloodParticlesForLevelFailed()
		{
			// At frame 40, every entity more than 640 px horizontally or 360 px vertically from
			// entity 0 is freed. Entity 0 itself is at distance 0 and stays.
			if (game_phase_counter == 40) {
				for (int i = 0; i < MAX_ENTITIES; i++) {
					Entity entity = this.entity[i];

					if (Math.Abs(entity.x - this.entity[0].x) > 640 || Math.Abs(entity.y - this.entity[0].y) > 360)
						entity.type = 0;
				}

				int n = 200;

				for (int i = 0; i < n; i++) {
					// If Cx.Rand(n) yields 0 to n−1, the 200 particles spread from −170 to just
					// under 170 around x 320, across y 140–189, at angles of 90 ± 40.
					float x = ((Cx.Rand(2000) / 1000.0f) - 1) * 170;
					float y = Cx.Rand(50);
					float angle = ((Cx.Rand(200) / 100.0f) - 1) * 40;
					GenerateBloodParticles(320 + x, 140 + y, 90 + angle, 1);
				}

				for (int i = 0; i < 4; i++)
					sound.PlaySoundFX(35, false);

				for (int i = 0; i < 2; i++)
					sound.PlaySoundFX(id_knight_parries_sound, false);
			}

			// From frame 40, particles of subtype 8 fall under GRAVITY and are freed after more
			// than 60 frames.
			if (game_phase_counter >= 40) {
				for (int i = 0; i < MAX_ENTITIES; i++) {
					Entity entity = this.entity[i];

					if (entity.type == ENTITY_TYPE_PARTICLE && entity.subtype == 8) {
						entity.status_counter++;
						entity.vy += GRAVITY;
						entity.x += entity.vx;
						entity.y += entity.vy;
						if (entity.status_counter > 60)
							entity.type = 0;
					}
				}
			}
		}

		bool UpdateGamePhases()
		{
			int FrameOfs;

			Entity player_entity = entity[0];

			// The counter rises before any phase check, so the checks below see this frame's
			// value.
			game_phase_counter++;

			elapsed_time_counter++;

			// Phase 0 gives way to phase 1 after 240 frames.
			if (game_phase == 0 && game_phase_counter > 240)
				SetGamePhase(1);

			switch (game_phase) {
			case 2:
				// Phase 2 lasts 180 frames, with the music faded to 0, and then restores the
				// volume and returns to phase 1.
				if (game_phase_counter == 1) {
					sound.PlaySoundFX(5, false);
					sound.SetVolumeMusicTarget(0);
				}

				if (game_phase_counter > 180) {
					SetGamePhase(1);
					sound.SetVolumeMusicTarget(ingame_music_volume_max);
				}
				break;
			case 3:
				if (!UpdateCutScene(false))
				{
					// After the castle-0 cutscene, the game moves to castle 1 and calls BeginGame.
					// It returns at once, skipping this frame's entity updates.
					if (actual_castle != 0)
						SetGamePhase(1);
					else {
						actual_castle++;
						BeginGame();
						return true;
					}

				}
				break;
			case 4:
				UpdateGamePhases_UpdateBloodParticlesForLevelFailed();

				// After 240 frames of phase 4, progress and tile-drawn status are written from
				// offset 160, and false tells the caller play has ended.
				if (game_phase_counter > 240) {
					SetSavedIntAtPos(exp_level, 124);
					SetSavedIntAtPos(exp_points, 128);
					SetSavedIntAtPos(elapsed_time_counter, 148);
					SetSavedIntAtPos(killed_enemies_counter, 152);
					SetSavedIntAtPos(partial_exp_gained, 156);
					map.GetTileDrawnStatus(saved_data_bytes, 160);
					return false;
				}
				break;
			case 5:
				// Phase 5 moves the player right at 5 px per frame until they are 40 px past the
				// map's right edge.
				player_entity.vx = 5;
				player_entity.x += player_entity.vx;
				player_entity.isLeftFacing = false;

				if (player_entity.x > map.WidthPixel() + 40)
					SetCastleCompleted();

				break;
			case 6:
				// The wait is GAME_COMPLETED_DELAY_FRAMES after castle 5 and
				// LEVEL_COMPLETED_DELAY_FRAMES otherwise. The music fades 120 frames before it
				// ends.
				FrameOfs = (actual_castle == 5) ? GAME_COMPLETED_DELAY_FRAMES : LEVEL_COMPLETED_DELAY_FRAMES;

				if (game_phase_counter == (FrameOfs - 120))
					sound.SetVolumeMusicTarget(0);

				if (game_phase_counter > FrameOfs) {
					actual_castle++;
					return false;
				}
				break;
			}

			// A demo_quit_counter of 0 or more counts up. flash_request rises by 0.01 per frame
			// (0.6 at count 60) and caps at 1 at count 100; at count 120 play ends.
			if (demo_quit_counter >= 0) {
				demo_quit_counter++;

				if (demo_quit_counter == 2 * 60)
					return false;

				flash_request = Math.Min(1, demo_quit_counter / (2.0f * 50));
			}

			if (game_phase == 7)
				return false;

			// Phase 1 runs the full simulation. Phases 0, 2 and 3 update particles with true,
			// phases 4–6 skip them, and static entities update in every phase that reaches this
			// point.
			if (game_phase == 1) {
				UpdateEntities();
				UpdateParticles(false);
				UpdateEnemyCollisions();
			}
			else if (game_phase < 4)
				UpdateParticles(true);

			UpdateStaticEntities();

			return true;
		}

		bool UpdateGamePhasesWithFFWD()
		{
			int FFWD_MULTIPLIER = 1;

			// With a multiplier of 1, this performs one update; any higher value would stop at the
			// first update that returns false.
			for (int i = 0; i < FFWD_MULTIPLIER; i++) {
				if (!UpdateGamePhases())
					return false;
			}

			return true;
		}

		bool isLastNewGamePlus()
		{
			return actual_newgame == 7;
		}

		void ResetCamera()
		{
			UpdateCamera(false);
			UpdateCamera_s += 0.001f;
		}

		void LoadInfoBar()
		{
			Cx.LoadTexture(7, "image/info_bar");
		}

		void LoadTitle()
		{
			// The texture stays "image/title_0" unless the checks below pick another number; it
			// loads into slot 8.
			int new_game_offset = 0;

			if (saved_data_bytes != null) {
				// The number is capped at 7. With no save, or nothing above the first level, new_game_offset
				// stays 0. With a continue available, the value at offset 136 picks the image.
				int new_game_count = GetSavedIntAtPos(SAVE_OFFSET_BEST_NEWGAME_COMPLETED) + 1;
				if (new_game_count > 7)
					new_game_count = 7;

				if (new_game_count > 1) {
					if (isContinueGameAllowed())
						new_game_offset = GetSavedIntAtPos(136);
					else
						new_game_offset = new_game_count;
				}
			}

			Cx.LoadTexture(8, "image/title_" + new_game_offset);
		}

		void LoadMapBackground()
		{
			// Castle 0 uses castle 1's backgrounds. Castles 1 and 3 load one layer and the others
			// load three; castle 4, for example, loads bk_4_1 to bk_4_3 into id_map_background to
			// id_map_background + 2.
			int cn = Math.Max(1, actual_castle);
			int lim;
			switch (cn) {
			case 1:
			case 3:
				lim = 1;
				break;

			default:
				lim = 3;
				break;
			}
			for (int i = 0; i < lim; i++)
				Cx.LoadTexture(id_map_background + i, "image/bk_" + cn + "_" + (i + 1));
		}

		void CalcCastleShadows_SetGradientForTile(byte[] shadow_values, int tile_x, int tile_y, float from_light_y, float to_light_y)
		{
			int x, y;
			int tile_size = map.tile_size;
			// The shadow map has a quarter of the map's pixel resolution, and each tile covers
			// tile_size / 4 cells per side.
			int width = (int)map.WidthPixel() / 4;

			int pos = tile_x * (tile_size / 4) + tile_y * (tile_size / 4) * width;

			// pos moves by one cell in the inner loop and by a row in the outer one, so the outer
			// counter picks the row and the gradient runs top to bottom. With tile_size 32, rows
			// 0–7 sit at 0, 12.5 … 87.5 percent of the way from from_light_y to to_light_y.
			for (x = 0; x < tile_size / 4; x++) {
				float light_y = blend(from_light_y, to_light_y, x * 100.0f / (tile_size / 4));
				for (y = 0; y < tile_size / 4; y++) {
					shadow_values[pos] = (byte)(light_y * 255);
					pos++;
				}
				pos += width - tile_size / 4;
			}
		}

		/// <summary>
		/// Casts 12 rays, 30 degrees apart, each taking 6 steps of 8 pixels, which reaches 48
		/// pixels. The first solid hit on a ray subtracts 0.15 * 0.8^step and ends that ray. The
		/// result never drops below 0.3.
		/// </summary>
		float CalcCastleShadows_GetAOForPixel(int x_base, int y_base)
		{
			int j, tile;
			float a, x, y;
			float ao = 1;
			float distance_mul;
			float START_ANGLE = 0.0f, ANGLE_ADD = 45.0f,
				radius = 8, base_distance_mul = 0.15f, loop_amt = 6;
			bool isHighQuality = false;

			// isHighQuality is always false, so the settings are 30-degree steps, six steps and an
			// 8-pixel radius.
			ANGLE_ADD = isHighQuality ? 45 : 30;
			loop_amt = isHighQuality ? 3 : 6;
			radius = isHighQuality ? 16 : 8;

			bool isCloseHit = false;
			a = START_ANGLE;
			while (a < 360) {
				x = x_base;
				y = y_base;
				distance_mul = base_distance_mul;
				for (j = 0; j < loop_amt; j++) {
					x += (float)(Math.Cos(MathHelper.ToRadians(a)) * radius);
					y += (float)(Math.Sin(MathHelper.ToRadians(a)) * radius);
					tile = map.GetTileAtPositionPixel((int)x, (int)y);
					// For example, a hit on step 0 removes 0.15, while a hit on step 2 removes
					// 0.15 × 0.64 = 0.096.
					if (map.isSolidTile(tile)) {
						ao -= distance_mul;
						if (ao < 0.3f)
							return 0.3f;
						if (j < 2 && !isCloseHit)
							isCloseHit = true;
						// Setting j to loop_amt ends this ray after its first solid hit.
						j = (int)loop_amt;
					}
					distance_mul *= 0.8f;
				}

				a += ANGLE_ADD;
			}

			return ao;
		}

		bool CalcCastleShadows_areThereSolidTilesAround(int tile_x, int tile_y, int radius)
		{
			// This checks the (2r+1)² tile square around the tile; a radius of 3 covers 49 tiles.
			for (int i = -radius; i <= radius; i++)
				for (int j = -radius; j <= radius; j++)
					if (map.isSolidTile(map.GetTileAtPosition(tile_x + i, tile_y + j, 0))) {
						return true;
					}

			return false;
		}

		void CalcCastleShadows(byte[] shadow_values, int tile_x1, int tile_y1, int tile_x2, int tile_y2)
		{
			int y, x, i;
			int tile, tile_below;
			int tile_size = map.tile_size;
			int width = (int)map.WidthPixel();
			int height = (int)map.HeightPixel();

			// First pass: every cell in the rectangle starts fully lit at 1.0.
			for (x = tile_x1; x < tile_x2; x++)
				for (y = tile_y1; y < tile_y2; y++) {
					CalcCastleShadows_SetGradientForTile(shadow_values, x, y, 1.0f, 1.0f);
				}

			for (x = tile_x1; x < tile_x2; x++)
				for (y = tile_y1; y < tile_y2; y++) {
					tile = map.GetTileAtPosition(x, y, 0);

					if (map.isSolidTile(tile)) {
						float from = 0.1f;
						tile_below = map.GetTileAtPosition(x, y + 1, 0);
						// Second pass: below each solid tile, shade deepens by 0.3 per tile,
						// starting at 0.1. It stops at a fully lit value, a solid tile, or tile 0.
						while (tile_below != 0 && !map.isSolidTile(tile_below) && from < 1.0f) {
							// Advancing y here means the outer loop resumes below the shaded run.
							// From 0.1, the run covers roughly three tiles (0.1–0.4, 0.4–0.7,
							// 0.7–1.0).
							y++;

							float to = from + 0.3f;
							CalcCastleShadows_SetGradientForTile(shadow_values, x, y, from, to);

							from = to;
							tile_below = map.GetTileAtPosition(x, y + 1, 0);
						}
					}
				}

			// Third pass: open, nonzero tiles within three tiles of a solid one get ambient
			// occlusion. It is sampled 2 px into the tile and then every tile_size / 4 px, and can
			// only darken a cell.
			for (x = tile_x1; x < tile_x2; x++)
				for (y = tile_y1; y < tile_y2; y++) {
					tile = map.GetTileAtPosition(x, y, 0);
					if (tile == 0 || map.isSolidTile(tile))
						continue;

					if (CalcCastleShadows_areThereSolidTilesAround(x, y, 3)) {
						int pos_xy = x * tile_size / 4 + y * width / 4 * tile_size / 4;
						for (int j = 2; j < tile_size; j += tile_size / 4) {
							for (i = 2; i < tile_size; i += tile_size / 4) {
								byte ao = (byte)(CalcCastleShadows_GetAOForPixel(x * tile_size + i, y * tile_size + j) * 255);
								if (shadow_values[pos_xy] > ao) {
									shadow_values[pos_xy] = ao;
								}
								pos_xy++;
							}
							pos_xy += width / 4 - tile_size / 4;
						}
					}
				}
		}

		void LoadGameData_LoadEnemy(int base_bob_id, string file_prefix)
		{
			// Enemies whose prefix ends in "ghost" load five textures and the others four, named
			// prefix_1 onward, into consecutive ids from base_bob_id.
			int num_textures = file_prefix.EndsWith("ghost") ? 5 : 4;
			for (int i = 0; i < num_textures; i++)
				Cx.LoadTexture(base_bob_id + i, file_prefix + "_" + (i + 1));
		}
	}
}
