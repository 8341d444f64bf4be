/*
 * Handles the per-frame entity simulation and the scripted cut scenes. UpdateEnemyCollisions
 * resolves weapon hits on enemies: parries, damage, death, particles and sound.
 * UpdateEntitiesFromIndex walks the shared entity array and dispatches each slot to an update
 * routine chosen by its exact type value. Each UpdateCutScene_* routine has two modes selected by
 * isUpdatingCamera. The camera mode only writes UpdateCamera_CutScene_vector and returns true. The
 * script mode acts on exact values or ranges of game_phase_counter and returns false once the
 * scene has finished. The lookup helpers return entity indices, or -1 when nothing matches.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Spine;

namespace AmazingPrincessSarah
{
	//*****************************************************************************************
	// Main program
	//*****************************************************************************************
	public partial class MainPRG : Microsoft.Xna.Framework.Game
	{
		//*****************************************************************************************
		// UpdateEntity - Enemy special features (Collisions)
		//*****************************************************************************************
		void UpdateEnemyCollisions()
		{
			Entity e, t;
			// entity[0] is the player; a kill on the player's ghost sets this entity's hp to zero.
			Entity k = entity[0];
			
			int i, j;
			bool critical_hit;
			bool updated_thrown_entity;
			
			int damage;
			
			int map_tile_size = map.tile_size;
			int cbox_stretch = map_tile_size;
			
			
			// Each slot whose entity is one of Sarah's weapons is tested against every killable
			// enemy, so the cost grows with MAX_ENTITIES squared.
			for(i=0; i<MAX_ENTITIES; i++)
			{
				
				t = entity[i];
				
				// Reset for each outer slot; within the inner loop the last colliding enemy that
				// passes the ghost check decides its final value.
				updated_thrown_entity = false;
				
				
				
				if(isWeaponOfSarah(ref t)) // Player attacking
				{
					
					
					// Expand area to kill enemies that roll on the floor
					t.set_cbox(t.cbox_x1, t.cbox_y1, t.cbox_x2, t.cbox_y2 + cbox_stretch);
					
					for(j=0; j<MAX_ENTITIES; j++)
					{
						e = entity[j];
						
						if(isKillableEnemy(ref e))
						{
							if(Entity.areColliding(ref e, ref t))
							{
								// Ghosts are only affected by thrown entities; any other weapon
								// passes through them without parry, damage, particles or sound.
								if( t.status == Entity.THROWN || e.type != ENTITY_TYPE_GHOST)
								{
									if(canEntityParry(ref e, ref t))
									{
										e.set_status(Entity.PARRYING);
										// Recoil effect
										e.vx = .5f;
										e.vy = -.5f;

										sound.PlaySoundFX(id_knight_parries_sound, false);
										
										if(t.isLeftFacing) e.vx *= -1;
									}
									else
									{
										// A hit is critical only when Cx.Rand(10) returns 0, and a
										// critical hit doubles the damage.
										critical_hit = Cx.Rand(10) == 0;
										damage = t.status == Entity.THROWN ? GetThrownEnemyDamage(ref t) : t.damage;
										// Example: base 10, no critical, Cx.Rand(40) returning 20,
										// exp_level 5 gives 10 * 1 * 1.2 * 1.5 = 18. The int cast
										// truncates the result.
										damage = (int)(damage * (critical_hit ? 2.0f : 1.0f) * (1f + Cx.Rand(40) / 100f) * (1f + exp_level / 10f));
										
										// A thrown entity that deals no damage is ignored, while
										// other weapons still apply zero damage, spawn points and
										// trigger the hurt reaction.
										if(damage>0 || t.status != Entity.THROWN)
										{
											// The game-mode reductions below apply only to
											// entities of type 2, which the sound branch further
											// down labels as the sword.
											if(t.type == 2)
											{
												// Cruel mode, minimum damage to enemies without Lithographs
												if(actual_newgame == 5 && (e.type & (ENTITY_TYPE_TRIGGER | 0x100))==0 )
												{
													damage = 0;
												}
												
												// Surviving mode, making things harder
												if(actual_newgame == 6)
												{
													// Integer division, so any damage below 10 becomes 0
													// in this mode.
													damage /= 10;
												}
											}
											
											e.hp -= damage;
											
											// The points entity flies away from the attacker. If
											// both Cx.Rand(5) calls return 0, it starts at vx =
											// +/-1 and vy = -6.
											GenerateEntityGeneric( ENTITY_TYPE_POINTS, critical_hit ? 4 : 3, e.x, e.y - 32, (t.x > e.x ? -1 : 1) * (Cx.Rand(5) + 4f) / 4, -8 + (Cx.Rand(5) + 4f) / 2, 36, 0, damage);
											
											if(e.hp<=0)
											{
												// Death of enemy
												e.set_status( Entity.DYING );
												
												// Experience is granted before the cbox and velocity
												// are overwritten below.
												AddExpPointsToSarah(ref e);
												
												if(e.type == ENTITY_TYPE_TRIGGER)
												{
													// Enemy triggers a switch
													ActivateLeverTrigger(j);
												}
												
												// The dying enemy gets a small box and is knocked
												// back in the attacker's facing direction, 1.5
												// horizontally and 4 upward.
												e.set_cbox( -10, -10, 10, 0 );
												e.vx = 1.5f * (t.isLeftFacing ? -1 : 1) ;
												e.isLeftFacing = e.vx < 0;
												e.vy = -4;
												
												// Clears the parent link to this slot before the
												// wall and ghost checks, so no other entity keeps
												// pointing at the dying enemy.
												UnsetEntitySon(j);
												
												if( ( e.type & (ENTITY_TYPE_GHOST | ENTITY_TYPE_DEMONETTE | 0x100) ) != 0 )
												{
													// Remove flying enemy from wall
													RemoveFlyingEnemyFromWall(ref e);
												}
												
												
												if(isGhostOfSarah(ref e))
												{
													// Killing the pale clone of Sarah. It's a fake win.
													k.hp = 0;
													k.set_status( Entity.DYING );
													
													SetTrophyWin(4);
												}
												
												// Trophy 9 needs a FATTY killed in game mode 6 with
												// a type 2 weapon.
												if(actual_newgame == 6 && e.type == ENTITY_TYPE_FATTY)
												{
													if(t.type == 2)
													{
														// Only if its sword
														SetTrophyWin(9);
													}
												}
												
											}
											else
											{
												// Damaged but still alive
												if( (e.type & ENTITY_TYPE_BOSS)==0 )
												{
													// Flame effect only for the enemies
													e.set_status(Entity.HURTING);
													
													// Winged enemies are thrown back harder (2, -4) than
													// others (0.5, -2). The direction is flipped when
													// the attacker faces left.
													if(hasWings(ref e))
													{
														e.vx = 2;
														e.vy = -4;
													}
													else
													{
														e.vx = 0.5f;
														e.vy = -2;
													}
													
													if(t.isLeftFacing) e.vx *= -1;
												}
											}
										}
										
										
									}
									
									
									
									// Special case: object that doesn't disappear
									updated_thrown_entity = e.type != ENTITY_TYPE_OBJECT;
									
									// effect replacement
									float xx = t.x + (t.cbox_x1 + t.cbox_x2)/2f;
									// xx and yy are the centre of the weapon's collision box in
									// world coordinates, used to place the impact effects.
									float yy = t.y + (t.cbox_y1 + t.cbox_y2)/2f;
									
									// Bit 32 of the enemy type selects blood particles placed
									// midway between the weapon and the enemy's box centre; other
									// enemies get hit particles at the weapon centre.
									if( (e.type & 32 )!= 0 )
									{
										// blood
										GenerateBloodParticles( (xx + e.x) / 2, (yy + e.y + (e.cbox_y1 + e.cbox_y2)/2f)/2, t.isLeftFacing ? 120 : 60 , 20 );
									}
									else
									{
										// metal
										GenerateHitParticles( xx, yy );
									}
									
									
									// sound
									if(t.type == 2) // Sword
									{
										// The sound id is picked at random from a small range
										// starting at 38.
										sound.PlaySoundFX( Cx.Rand(3) + 38 , false);
									}
									
									
								}
								
								
								
							}
							
							
						}
						
					}
					
					// Reset
					t.set_cbox(t.cbox_x1, t.cbox_y1, t.cbox_x2, t.cbox_y2 - cbox_stretch);
					
				}
				
				
				
				
				// Runs after the inner loop and after the weapon's box has been restored, so the
				// impact handler sees the unstretched box.
				if(updated_thrown_entity)
				{
					UpdateThrownEnemyOnImpact(ref t);
				}
				
				
			}
		}
		
		
		
		//*****************************************************************************************
		// UpdateEntity - Particles
		//*****************************************************************************************
		void UpdateParticles(bool isUpdatingStatusCounter)
		{
			int i;
			Entity e;
			
			for(i=0; i<MAX_ENTITIES; i++)
			{
				e = entity[i];
				
				if(e.type == ENTITY_TYPE_PARTICLE)
				{
					// When false, particles still move but status_counter is not advanced, so any
					// timing based on it holds still.
					if(isUpdatingStatusCounter)
					{
						e.status_counter++;
					}
					
					// The particle is passed by index, so UpdateParticle reads it from entity[]
					// itself.
					UpdateParticle(i);
				}
				
			}
		}
		
		
		
		//*****************************************************************************************
		// Update static entities
		//*****************************************************************************************
		void UpdateStaticEntities()
		{
			int i;
			Entity e;
			
			// Only the first static_entity_len slots of the static list are scanned, and only
			// water entities are updated.
			for(i=0; i<static_entity_len; i++)
			{
				e = static_entity[i];
				
				// Use static entity list and check condition
				if(e.type == ENTITY_TYPE_WATER)
				{
					e.status_counter++;
					UpdateWater(i);
				}
			}
		}
		
		
		//*****************************************************************************************
		// Update entities
		//*****************************************************************************************
		void UpdateEntitiesFromIndex(int start_idx)
		{
			int i;
			Entity e;
			
			
			// The combo expires 90 frames after combo_delay starts counting. Both counters are
			// zeroed together, so the next combo starts a fresh 90-frame window.
			if(combo_counter>0)
			{
				combo_delay++;
				
				if(combo_delay == 90)
				{
					combo_counter = 0;
					combo_delay = 0;
				}
			}
			
			// Incoming enemies are generated before the loop, so new slots at or after start_idx
			// are updated in this same frame.
			GenerateIncomingEnemies();
			
			for(i=start_idx; i<MAX_ENTITIES; i++)
			{
				e = entity[i];
				
				// Every slot in range has its counters advanced, including slots whose type
				// matches no case below.
				e.status_counter++;
				e.age_counter++;
				
				// The match is on exact type values. An entity whose type combines several bits
				// matches none of these cases and only has its counters advanced.
				switch(e.type)
				{
					case 1:
						UpdateSarah();
						break;
					case 2:
						UpdateSarahSword(i);
						break;
					case 128:
						UpdateFreeFallingEntity(i);
						break;
					case ENTITY_TYPE_FLAME:
						UpdateFlame( i );
						break;
					case 16:
					case 32:
					case 64:
					case 0x100:
					case 0x200:
					case 0x400:
					case 0x800:
					case ENTITY_TYPE_FATTY:
					case ENTITY_TYPE_DEMONETTE:
					case ENTITY_TYPE_PHANTOM_ARMOUR:
					case ENTITY_TYPE_GHOST:
					case 0x8000000:
					case ENTITY_TYPE_ACTOR:
						
						UpdateEnemyGeneric(i);
						break;
					
					
					case 0x04:
						UpdateSeederBlock(i, false);
						break;
					
					case 0x20000:
						UpdateStalactite(i);
						break;
					
					case 0x40000:
						UpdateSpikes(i);
						break;
					
					
					case ENTITY_TYPE_BOSS:
						
						// The boss routine is chosen by actual_castle; for values outside 1 to 5
						// the boss is not updated.
						if(actual_castle == 1)
						{
							UpdateBoss_1(i);
						}
						else if(actual_castle == 2)
						{
							UpdateBoss_2(i);
						}
						else if(actual_castle == 3)
						{
							UpdateBoss_3(i);
						}
						else if(actual_castle == 4)
						{
							UpdateBoss_4(i);
						}
						else if(actual_castle == 5)
						{
							UpdateBoss_5(i);
						}
						
						break;
					
					case 0x100000:
						UpdateMovingPlatform(i);
						break;
					
					case 0x800000:
						UpdateBonus(i);
						break;
					
					case 0x4000000:
						UpdateLantern(i);
						break;
					
					case 0x400000:
						UpdatePoints(i);
						break;
					
					
					case 0x8:
						UpdateAoeDamage(i);
						break;
					
					case 0x200000:
						UpdateSaveStatue(i);
						break;
				}
			}
		}
		
		
		void UpdateEntities()
		{
			UpdateEntitiesFromIndex(0);
		}
		
		/// <summary>
		/// Changes every entity of exactly this type; a vx of zero leaves them facing right.
		/// </summary>
		void UpdateCutScene_SetEntitiesSpeed(int type, float vx)
		{
			int i;
			Entity e;
			
			for(i=0; i<MAX_ENTITIES; i++)
			{
				e = entity[i];
				
				if(e.type == type)
				{
					e.vx = vx;
					e.isLeftFacing = vx < 0;
				}
			}
		}
		
		/// <summary>
		/// Uses a bit mask, unlike the exact-type lookups, so one call can clear several types at
		/// once.
		/// </summary>
		void RemoveEntitiesOfType(int type_mask)
		{
			
			int i,j;
			Entity e;
			
			for(i=0; i<MAX_ENTITIES; i++)
			{
				e = entity[i];
				
				if( (e.type & type_mask) != 0 )
				{
					// Remove
					for(j=0; j<MAX_ENTITIES; j++)
					{
						// Any entity whose son points at the removed slot is unlinked first, so no
						// parent keeps the stale index.
						if(entity[j].son == i)
						{
							entity[j].son = -1;
						}
					}
					
					// Type 0 matches no case in UpdateEntitiesFromIndex, so the slot is no longer
					// updated.
					e.type = 0;
				}
			}
		}
		
		
		/// <summary>
		/// Returns the first slot at or after starting_index whose type equals type exactly, or -1.
		/// Callers can pass the last hit plus one to walk through several entities of the same
		/// type.
		/// </summary>
		int GetUniqueEntityIdFromIndex(int type, int starting_index)
		{
			int i;
			Entity e;
			
			for(i=starting_index; i<MAX_ENTITIES; i++)
			{
				e = entity[i];
				
				if(e.type == type)
				{
					return i;
				}
			}
			
			return -1;
		}
		
		int GetUniqueEntityId(int type)
		{
			return GetUniqueEntityIdFromIndex(type, 0);
		}
		
		/// <summary>
		/// Same as the search above but from slot 0, and also requires an exact subtype match;
		/// returns -1 when none exists.
		/// </summary>
		int GetUniqueEntityIdWithSubtype(int type, int subtype)
		{
			int i;
			Entity e;
			
			for(i=0; i<MAX_ENTITIES; i++)
			{
				e = entity[i];
				
				if(e.type == type && e.subtype == subtype)
				{
					return i;
				}
			}
			
			return -1;
		}
		
		
		//*****************************************************************************************
		// UpdateCutScene
		//*****************************************************************************************
		void UpdateCutScene_SarahFallAndWalking()
		{
			Entity player = entity[0];
			
			player.x += player.vx;
			// While airborne, gravity is added each frame and vy is capped at MAX_GRAVITY.
			if(isEntityFalling( ref player ))
			{
				player.set_status( Entity.JUMPING );
				player.vy += GRAVITY;
				
				if (player.vy > MAX_GRAVITY) player.vy = MAX_GRAVITY;
			}
			else
			{
				player.set_status( 64 );
				player.vy = 0;
				
				// On the ground, the player is raised one pixel at a time until isEntityFalling
				// reports true, then lowered one pixel so it rests exactly on the surface. The
				// loop only ends once some height above frees the player.
				while(!isEntityFalling( ref player ))
				{
					player.y-=1;
				}
				player.y+=1;
			}
			
			player.y += player.vy;
		}
		
		bool UpdateCutScene_LeverTrigger(bool isUpdatingCamera)
		{
			if(isUpdatingCamera)
			{
				if(game_phase_counter > 120)
				{
					// The lever position comes packed in one int, X in the high 16 bits and Y in
					// the low 16. For example, 0x00A00040 gives X = 160 and Y = 64. -1 means no
					// lever, and the camera target is left unchanged.
					int lever_coords = ProcessLeverTrigger(true);
					if(lever_coords != -1)
					{
						UpdateCamera_CutScene_vector.X = lever_coords >> 16;
						UpdateCamera_CutScene_vector.Y = (lever_coords & 0xFFFF);
					}
				}
				
				return true;
			}
			
			// Timeline: sound at frame 120, lever processed at 180, scene ends at 240.
			if(game_phase_counter == 120)
			{
				sound.PlaySoundFX(id_trigger_activated_sound, false);
			}
			
			if(game_phase_counter == 180)
			{
				ProcessLeverTrigger(false);
			}
			
			if(game_phase_counter == 240)
			{
				return false;
			}
			
			return true;
		}
		
		bool UpdateCutScene_1_1(bool isUpdatingCamera)
		{
			Entity b = null;
			Entity k = entity[0];
			
			int n,m;
			
			
			int map_tile_size = map.tile_size;
			
			// The boss is looked up again every frame, so b stays null until the spawn at frame
			// 310.
			n = GetUniqueEntityId(ENTITY_TYPE_BOSS);
			if(n >= 0)
			{
				b = entity[n];
			}
			
			if(isUpdatingCamera)
			{
				if(game_phase_counter > 360)
				{
					// The boss exists only from 310, so this camera
					// branch relies on the later start to avoid a null boss.
					UpdateCamera_CutScene_vector.X = (b.x + k.x) / 2;
					UpdateCamera_CutScene_vector.Y = k.y - (9 * map_tile_size);
				}
				
				return true;
			}
			
			
			
			if(game_phase_counter == 1)
			{
				k.set_status( 64 );
				k.vx = 3;
				k.vy = 0;
			}
			
			// Sarah walks right at vx 3 under the shared fall-and-walk routine until frame 230,
			// then stops.
			if(game_phase_counter < 230)
			{
				UpdateCutScene_SarahFallAndWalking();
			}
			
			if(game_phase_counter == 230)
			{
				k.set_status( 16 );
				k.vx = 0;
			}
			
			if(game_phase_counter == 310)
			{
				// The boss spawns at tile column 200, 360 pixels above Sarah, with 200 hp and 5
				// damage.
				n = GenerateEnemyGeneric(ENTITY_TYPE_BOSS , id_enemy_boss, 200 * map_tile_size, k.y - 6 * 60, 200, 5, 0, 1);
				
				b = entity[n];
				ModifyBossStatsAccordingToNewGamePlus( ref b );
				
				b.set_cbox( -80, -256, 120, 0 );
				b.vx = 0;
				b.vy = 0;
				b.subtype = 1;
				
				b.set_status( Entity.SPECIAL_3 );
				
				bossAnimState.SetAnimation("jump", true);
				// Setting Time to the animation's Duration starts the looped jump animation at its
				// end point.
				bossAnimState.Time = bossAnimState.Animation.Duration;
			}
			
			if(game_phase_counter > 310)
			{
				b.status_counter++;
				// n comes from the lookup at the top of the method, or from the spawn on frame
				// 310, so UpdateBoss_1 receives the boss slot.
				UpdateBoss_1(n);
			}
			
			
			// The scene ends at frame 780 with the boss set to status 16 and the idle animation.
			if(game_phase_counter == 780)
			{
				b.set_status(16);
				bossAnimState.SetAnimation("idle", true);
				
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// Moves the entity only horizontally and advances its counters; a null entity is ignored.
		/// </summary>
		void UpdateWalkingEntity( ref Entity e )
		{
			if(e != null)
			{
				e.x += e.vx;
				
				e.status_counter++;
				e.age_counter++;
			}
		}
		
		/// <summary>
		/// s goes into Z, which the cut scenes use as the third camera parameter alongside the
		/// target position.
		/// </summary>
		void SetCutSceneCameraTarget(float x, float y, float s)
		{
			UpdateCamera_CutScene_vector.X = x;
			UpdateCamera_CutScene_vector.Y = y;
			UpdateCamera_CutScene_vector.Z = s;
		}
		
		bool UpdateCutScene_0_1(bool isUpdatingCamera)
		{
			Entity boss = null;
			Entity actor1 = null;
			Entity actor2 = null;
			Entity player = entity[0];
			Entity demonette = null;
			
			Entity e;
			
			int i,j,sub_counter;
			
			
			int map_tile_size = map.tile_size;
			float xx,yy;
			
			// type and images are parallel arrays: the extra actor at index j uses type[j] and
			// images[j].
			int[] type = UpdateCutScene_0_1_extra_actors_type;
			int[] images = UpdateCutScene_0_1_extra_actors_images;
			int type_len = type.Length;
			
			// All actors are looked up fresh each frame. Each stays null until its spawn frame, so
			// the camera branches below rely on the schedule to reach an actor only after it
			// exists.
			i = GetUniqueEntityId(ENTITY_TYPE_BOSS);
			
			if(i >= 0)
			{
				boss = entity[i];
			}
			
			i = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_ACTOR, 16);
			
			if(i >= 0)
			{
				actor1 = entity[i];
			}
			
			i = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_ACTOR, 32);
			
			if(i >= 0)
			{
				actor2 = entity[i];
			}
			
			i = GetUniqueEntityId(ENTITY_TYPE_DEMONETTE);
			if(i >= 0)
			{
				demonette = entity[i];
			}
			
			if(isUpdatingCamera)
			{
				// Frame 0 places the camera directly at tile (142, 28) with scale 1 and also makes
				// that the cut-scene target.
				if(game_phase_counter == 0)
				{
					UpdateCamera_cx = 142*map_tile_size;
					UpdateCamera_cy = 28*map_tile_size;
					UpdateCamera_s = 1;
					
					SetCutSceneCameraTarget(UpdateCamera_cx, UpdateCamera_cy, UpdateCamera_s);
					
				}
				else if(game_phase_counter < 300)
				{
					SetCutSceneCameraTarget(actor1.x, actor1.y - 2, 2);
				}
				else if(game_phase_counter < 540)
				{
					SetCutSceneCameraTarget(actor1.x, actor1.y, 1);
				}
				else if(game_phase_counter < 710)
				{
					SetCutSceneCameraTarget(121*map_tile_size, 32*map_tile_size, 2);
				}
				else if(game_phase_counter < 1040)
				{
					SetCutSceneCameraTarget(actor1.x, actor1.y - map_tile_size*2, 2);
				}
				else if(game_phase_counter < 1130)
				{
					SetCutSceneCameraTarget(actor1.x, actor1.y, 1);
				}
				else if(game_phase_counter < 1380)
				{
					SetCutSceneCameraTarget(actor2.x + map_tile_size*4,actor2.y - 2*map_tile_size,2);
				}
				else if(game_phase_counter < 1640)
				{
					SetCutSceneCameraTarget(actor1.x, actor1.y - map_tile_size*2, 2 );
				}
				else if(game_phase_counter < 2000)
				{
					SetCutSceneCameraTarget(actor1.x, demonette.y - map_tile_size, 2 );
				}
				else if(game_phase_counter < 2240)
				{
					SetCutSceneCameraTarget(actor1.x, actor1.y - map_tile_size*2, 2 );
				}
				else if(game_phase_counter < 2300)
				{
					SetCutSceneCameraTarget(actor1.x, actor1.y, 1 );
				}
				else if(game_phase_counter < 2450)
				{
					SetCutSceneCameraTarget(player.x, player.y - map_tile_size*2, 2 );
				}
				else if(game_phase_counter < 2730)
				{
					// The third blend argument rises from 0 at frame 2450 to 100 at frame 2650
					// (integer division by 2) and is then clamped.
					SetCutSceneCameraTarget(player.x + 10 * map_tile_size, player.y - map_tile_size*2, blend(2, 1, Cx.Clamp( (game_phase_counter - 2450) / 2, 0, 100 ) )  );
				}
				else if(game_phase_counter < 2960)
				{
					SetCutSceneCameraTarget((player.x + actor1.x)/2, player.y - map_tile_size*2,1);
				}
				else if(game_phase_counter < 3060)
				{
					SetCutSceneCameraTarget(boss.x, boss.y - map_tile_size*4, 2 );
				}
				else if(game_phase_counter < 3500)
				{
					SetCutSceneCameraTarget((player.x + boss.x)/2, (player.y + boss.y)/2 - map_tile_size*2, 2 );
				}
				else
				{
					// Set to spline point
					SetCutSceneCameraTarget(boss.x + boss.vx*16, boss.y + boss.vy*16 - map_tile_size*2 , 2 );
				}
				
				return true;
			}
			
			
			
			if(game_phase_counter == 1)
			{
				sound.SetVolumeMusicTarget(1);
				// -1 means the fade-out has not started; see the quitting block further down.
				UpdateCutScene_0_1_start_quitting_counter = -1;
				
				i = GenerateActor( 16, id_king,  139 * map_tile_size, 30 * map_tile_size );
				actor1 = entity[i];
				actor1.set_status(16); // crouch
				actor1.isLeftFacing = true;
				actor1.default_vx = 1;
				actor1.vx = 0;
				
				player.set_status( 16 );
				// The player is moved to y = 0 here and is only placed in the scene at frame 2300.
				player.y = 0;
			}
			
			if(game_phase_counter == 240)
			{
				xx = 100 * map_tile_size;
				yy = 35 * map_tile_size;
				
				for(j = 0 ; j < type_len ; j++)
				{
					i = GenerateEnemyGeneric( type[j] , images[j ] , xx,yy,1,1,1,  1 );
					e = entity[i];
					e.isLeftFacing = false;
					// Each extra actor is slightly faster than the previous one: j = 0 gets vx 1,
					// j = 4 gets 1.2.
					e.default_vx = 1 + j * .05f ;
					e.vx = e.default_vx;
					
					// The actors are placed 2.5 tiles apart leftwards, except for a 3.2-tile gap
					// before the last one.
					xx-=map_tile_size*(j==type_len-2?3.2f : 2.5f);
				}
			}
			
			if(game_phase_counter == 600)
			{
				for(j = 0 ; j < type_len ; j++)
				{
					i = GetUniqueEntityId( type[j] );
					
					// Only the first entity of each type is found, so the status is set once per
					// array entry.
					entity[i].set_status( 16 );
				}
			}
			
			if(game_phase_counter == 800)
			{
				actor1.set_status( Entity.SPECIAL_1 ); // saving
			}
			
			if(game_phase_counter == 940)
			{
				actor1.set_status( 64 ); // walk
			}
			
			if(game_phase_counter == 1070)
			{
				i = GenerateActor( 32, id_enemy_lilith,  110 * map_tile_size, 35 * map_tile_size );
				actor2 = entity[i];
				actor2.set_status(64); //walk
				actor2.vx = actor2.default_vx = 1.5f;
				actor2.isLeftFacing = false;
			}
			
			if(game_phase_counter == 1310)
			{
				actor2.set_status(16); // idle
				actor2.vx = 0;
			}
			
			if(game_phase_counter == 1420)
			{
				actor1.set_status( Entity.SPECIAL_2 ); // push lever
				actor1.isLeftFacing = true;
			}
			
			if(game_phase_counter == 1640)
			{
				actor1.set_status( 16 );
				
				// Prepare demonette
				for(j = 0 ; j < 2 ; j++)
				{
					// Two demonettes, image ids 160 and 161, appear 8 tiles above the king actor,
					// 5 tiles to each side.
					i = GenerateEnemyGeneric( ENTITY_TYPE_DEMONETTE , 160 + j, actor1.x + map_tile_size *( j == 0 ? -5 : 5)  , actor1.y - map_tile_size *8,1,1,1,  1 );
				}
			}
			
			if(Cx.isWithinRange(game_phase_counter, 1640, 2200))
			{
				i = 0;
				for(j=0; j<2; j++)
				{
					// The search starts after the previous hit, so j = 0 finds the first demonette
					// from slot 1 and j = 1 the next one. For example, a first hit at slot 5 makes
					// the second search start at 6.
					i = GetUniqueEntityIdFromIndex( ENTITY_TYPE_DEMONETTE, i + 1);
					
					e = entity[i];
					UpdateDemonetteMovementTo( ref e, actor1.x + map_tile_size*(j==0 ? -2: 2), actor1.y - map_tile_size/2);
					
					// Each demonette shows hearts once: the first at frame 1900, the second at
					// 2020.
					if((j==0 && game_phase_counter == 1900) || (j==1 && game_phase_counter == 2020))
					{
						GenerateFloatingHearts(e.x, e.y - map_tile_size*2);
					}
				}
			}
			
			
			if(game_phase_counter == 1990)
			{
				actor1.isLeftFacing = false;
			}
			
			if(game_phase_counter == 2080)
			{
				actor1.isLeftFacing = true;
			}
			
			if(game_phase_counter >= 2140)
			{
				// sub_counter cycles 0 to 39. The actor faces left for the first 20 frames of each
				// cycle, and hearts appear at 0 and 20, that is, on each turn.
				sub_counter = (game_phase_counter - 2140) % 40;
				actor1.isLeftFacing = sub_counter < 20;
				if(sub_counter%20==0)
				{
					GenerateFloatingHearts(actor1.x, actor1.y - map_tile_size*2.5f);
				}
			}
			
			if(game_phase_counter == 2300)
			{
				player.x = 80 * map_tile_size;
				player.y = 35 * map_tile_size;
				player.set_status( 16 );
				
				player.isLeftFacing = false;
			}
			
			if(game_phase_counter > 2300)
			{
				// From here on the player is driven by this script, not by
				// UpdateEntitiesFromIndex, which starts at slot 1.
				player.status_counter++;
				if(player.status == 64)
				{
					player.x += player.vx;
				}
			}
			
			
			if(game_phase_counter == 2420)
			{
				player.vx = 2;
				player.set_status( 64 );
			}
			
			if(game_phase_counter == 2670)
			{
				player.vx = 0;
				player.set_status( 16 );
			}
			
			if(game_phase_counter == 2730)
			{
				actor2.isLeftFacing = true;
				
				for(j = 0 ; j < type_len ; j++)
				{
					i = GetUniqueEntityId( type[j] );
					
					entity[i].isLeftFacing = true;
				}
			}
			
			if(game_phase_counter == 2960)
			{
				xx = player.x - 4 * map_tile_size;
				yy = player.y - 8 * map_tile_size;
				
				// The boss spawns 4 tiles left of and 8 tiles above the player, with 300 hp and 15
				// damage.
				i = GenerateEnemyGeneric( ENTITY_TYPE_BOSS , id_enemy_boss, xx, yy, 300 , 15, 0, 1);
				
				boss = entity[i];
				boss.vx = 0;
				boss.vy = 0;
				boss.set_status( 16 );
			}
			
			if(game_phase_counter > 2960)
			{
				boss.status_counter++;
				boss.age_counter++;
				boss.x += boss.vx;
				boss.y += boss.vy;
			}
			
			if(game_phase_counter == 3020)
			{
				boss.vy = 1;
			}
			
			if(game_phase_counter == 3120)
			{
				boss.vy = 0;
			}
			
			// From 3180 to 3220 the boss accelerates by 0.2 per frame on both axes, then stops at
			// 3220.
			if(Cx.isWithinRange(game_phase_counter, 3180, 3220))
			{
				boss.vx += .2f;
				boss.vy += .2f;
			}
			
			if(game_phase_counter == 3200)
			{
				player.set_status(Entity.HURTING);
			}
			
			if(game_phase_counter > 3200)
			{
				// From 3201 the player's position is pinned to the boss every frame.
				player.x = boss.x;
				player.y = boss.y;
			}
			
			if(game_phase_counter == 3220)
			{
				boss.vx = 0;
				boss.vy = 0;
			}
			
			if(game_phase_counter == 3360)
			{
				boss.x = 112 * map_tile_size;
				boss.y = 50 * map_tile_size;
			}
			
			if(Cx.isWithinRange(game_phase_counter, 3360, 3500) )
			{
				// Each frame blends the boss's y toward tile row 29 from where it was placed at
				// row 50.
				boss.y = blend(boss.y, 29 * map_tile_size, 5);
			}
			
			if(game_phase_counter == 3500)
			{
				boss.isLeftFacing = true;
				player.isLeftFacing = true;
			}
			
			if(game_phase_counter > 3500)
			{
				boss.vx -= .05f;
				boss.vy -= .05f;
			}
			
			if(game_phase_counter == 3560)
			{
				SetTrophyWin(0);
				
				// Jumping to 7000 skips the remaining frames and starts the fade-out below on this
				// same call.
				game_phase_counter = 7000;
			}
			
			
			
			if(game_phase_counter < 120)
			{
				// Fade-in flash: at frame 30 the request is (120 - 30) / 120 = 0.75, reaching 0 at
				// frame 120.
				flash_request = (120 - game_phase_counter) / 120f;
			}
			
			// Quitting starts at 7000, or after frame 120 when isActActivated(5, true) reports
			// true. The check against -1 keeps a running fade from restarting.
			if(game_phase_counter == 7000 || (game_phase_counter > 120 && isActActivated(5, true) ) )
			{
				if(UpdateCutScene_0_1_start_quitting_counter<0)
				{
					UpdateCutScene_0_1_start_quitting_counter = 0;
				}
				
				
			}
			
			if(UpdateCutScene_0_1_start_quitting_counter >=0)
			{
				flash_request = UpdateCutScene_0_1_start_quitting_counter / 120f;
				
				// The music volume falls from 1 to 0 over the first 100 fade frames; for example,
				// counter 50 gives 0.5. Math.Max holds it at 0 afterwards.
				sound.SetVolumeMusic( Math.Max(0,(100 - UpdateCutScene_0_1_start_quitting_counter) / 100f) );
				
				UpdateCutScene_0_1_start_quitting_counter++;
				
				// After 120 fade frames the phase becomes 8000, which the check below turns into
				// the end of the scene in the same call.
				if(UpdateCutScene_0_1_start_quitting_counter == 120)
				{
					// Set new map
					game_phase_counter = 8000;
				}
			}
			
			
			if(game_phase_counter == 8000)
			{
				return false;
			}
			
			// Starts at slot 1 so the player in slot 0, scripted above, is not updated twice.
			UpdateEntitiesFromIndex(1);
			
			return true;
		}
		
		bool UpdateCutScene_2_1(bool isUpdatingCamera)
		{
			Entity k = null;
			// Here b is the player in slot 0 and k is the boss, the reverse of the letters used in
			// UpdateCutScene_1_1.
			Entity b = entity[0];
			
			int n;
			
			
			
			int map_tile_size = map.tile_size;
			
			n = GetUniqueEntityId(ENTITY_TYPE_BOSS);
			if(n >= 0)
			{
				k = entity[n];
			}
			
			if(isUpdatingCamera)
			{
				// Before frame 320 the camera target is left untouched, and k is only non-null
				// once the boss spawns at 310.
				if(game_phase_counter > 320)
				{
					UpdateCamera_CutScene_vector.X = (k.x + b.x) / 2;
					UpdateCamera_CutScene_vector.Y = (k.y + b.y) / 2;
				}
				
				return true;
			}
			
			
			
			if(game_phase_counter == 1)
			{
				b.set_status( 64 );
				b.vx = 3;
				b.vy = 0;
			}
			
			if(game_phase_counter < 10)
			{
				UpdateCutScene_SarahFallAndWalking();
			}
			
			if(game_phase_counter == 10)
			{
				b.set_status( 16 );
				b.vx = 0;
			}
			
			if(game_phase_counter == 310)
			{
				// The boss spawns 21 tiles below the player at column 205.5, with 10 * 70 = 700 hp
				// and 10 damage.
				n = GenerateEnemyGeneric(ENTITY_TYPE_BOSS , id_enemy_boss, 205.5f * map_tile_size, b.y + 21 * map_tile_size, 10 * 70, 10 , 0, 1);
				
				k = entity[n];
				ModifyBossStatsAccordingToNewGamePlus( ref k );
				
				// The collision box spans 40 tiles wide and 15 tall in tile units, from 3 tiles
				// above the origin to 12 below.
				k.set_cbox( -20*map_tile_size, -3*map_tile_size, 20*map_tile_size, 12*map_tile_size );
				k.vx = 0;
				k.vy = 0;
				k.subtype = 1;
				k.set_status( 64 );
				
				bossAnimState.SetAnimation("walk", true);
				bossAnimState.Time = bossAnimState.Animation.Duration;
			}
			
			if(game_phase_counter > 310)
			{
				k.status_counter++;
				UpdateBoss_2(n);
			}
			
			
			if(game_phase_counter == 780)
			{
				k.set_status( 16 );
				
				bossAnimState.SetAnimation("idle", true);
				return false;
			}
			
			return true;
		}
		
		bool UpdateCutScene_2_2(bool isUpdatingCamera)
		{
			Entity k = null;
			Entity b = entity[0];
			
			int n;
			
			
			int map_tile_size = map.tile_size;
			
			n = GetUniqueEntityId(ENTITY_TYPE_BOSS);
			if(n >= 0)
			{
				k = entity[n];
			}
			else
			{
				// Without a boss this scene ends at once, which also keeps both modes from reading
				// a null k.
				return false;
			}
			
			if(isUpdatingCamera)
			{
				// The camera follows only between frames 61 and 299, centred between the boss and
				// the player at the boss's start_y height.
				if(game_phase_counter > 60 && game_phase_counter < 5 * 60)
				{
					UpdateCamera_CutScene_vector.X = (k.x + b.x) / 2;
					UpdateCamera_CutScene_vector.Y = k.start_y;
				}
				
				return true;
			}
			
			
			if(game_phase_counter > 90)
			{
				k.status_counter++;
				UpdateBoss_2(n);
			}
			
			if(game_phase_counter == 400)
			{
				// The wall is destroyed on the final frame, just before the scene ends.
				ActivateTrigger_DestroyWall(221, 6, 1,3, true);
				return false;
			}
			
			return true;
		}
		
		bool UpdateCutScene_3_1(bool isUpdatingCamera)
		{
			
			Entity b = entity[0];
			
			int n;
			int i;
			
			int map_tile_size = map.tile_size;
			
			if(isUpdatingCamera)
			{
				if(game_phase_counter > 200)
				{
					UpdateCamera_CutScene_vector.X = b.x;
					UpdateCamera_CutScene_vector.Y = b.y - (map_tile_size * 8);
				}
				
				return true;
			}
			
			
			
			if(game_phase_counter == 1)
			{
				b.set_status( 64 );
				b.vx = 3;
				b.vy = 0;
			}
			
			// The walk routine runs until frame 137, but status and vx are only reset at 150.
			if(game_phase_counter < 137)
			{
				UpdateCutScene_SarahFallAndWalking();
			}
			
			if(game_phase_counter == 150)
			{
				b.set_status( 16 );
				b.vx = 0;
			}
			
			
			float xpos;
			float ypos;
			
			if(game_phase_counter == 200)
			{
				
				for(n = 0; n < 4 ; n++)
				{
					// Bosses 0 and 1 stand 11 tiles left and right of the player. Bosses 2 and 3
					// are moved 4 tiles inward and 5 up; for example, n = 2 ends at -7 tiles and n
					// = 3 at +7.
					xpos = b.x + (map_tile_size * 11 * (n%2 == 0 ? -1 : 1) );
					ypos = b.y;
					
					if(n >= 2)
					{
						xpos += 4 * map_tile_size * (n == 2 ? 1 : -1);
						ypos -= 5 * map_tile_size;
					}
					
					i = GenerateEnemyGeneric( ENTITY_TYPE_BOSS , id_enemy_boss, xpos, ypos, 700 , 15, 0, 1);
					Entity d = entity[i];
					ModifyBossStatsAccordingToNewGamePlus( ref d );
					
					// The two raised bosses get half of the already adjusted max_hp, and hp is
					// refilled to match.
					if(n >= 2)
					{
						d.max_hp /= 2;
						d.hp = d.max_hp;
					}
					
					// Subtype holds the spawn order 0 to 3, which the per-frame loop below uses to
					// find bosses 0 and 1.
					d.subtype = n;
					d.vx = 0;
					d.vy = 0;
					d.set_status( 16 );
					
					UpdateBoss_3_ResetCollisionBox( ref d );
					
					
				}
				
				bossAnimState.SetAnimation("idle", true);
				bossAnimState.Time = bossAnimState.Animation.Duration;
				
				bossAnimState2.SetAnimation("idle", true);
				bossAnimState2.Time = bossAnimState2.Animation.Duration;
				
			}
			
			if(game_phase_counter >= 200)
			{
				// Only subtypes 0 and 1 have their counters advanced and UpdateBoss_3 called here.
				for(i=0; i<2; i++)
				{
					n = GetUniqueEntityIdWithSubtype(ENTITY_TYPE_BOSS, i);
					
					entity[n].status_counter++;
					UpdateBoss_3(n);
				}
				
				// Apply fade effect at the boss (RGB)
				xpos = Cx.Clamp( (game_phase_counter - 360)/100f ,0,1);
				bossSkeleton.R = xpos;
				bossSkeleton2.R = xpos;
				bossSkeleton.G = xpos;
				bossSkeleton2.G = xpos;
				bossSkeleton.B = xpos;
				bossSkeleton2.B = xpos;
				
				// Opacity reaches 0.5 at frame 215 and is full from 230 onward.
				xpos = Cx.Clamp( (game_phase_counter - 200)/30f ,0,1);
				bossSkeleton.A = xpos;
				bossSkeleton2.A = xpos;
			}
			
			
			if(game_phase_counter == 560)
			{
				return false;
			}
			
			return true;
		}
		
		bool UpdateCutScene_4_1(bool isUpdatingCamera)
		{
			Entity k = null;
			Entity b = entity[0];
			
			int n;
			
			
			int map_tile_size = map.tile_size;
			
			n = GetUniqueEntityId(ENTITY_TYPE_BOSS);
			if(n >= 0)
			{
				k = entity[n];
			}
			
			if(isUpdatingCamera)
			{
				// The camera frames the midpoint of the player and the boss, 2 tiles above the
				// boss, at scale 2, only between frames 201 and 399.
				if(game_phase_counter > 200 && game_phase_counter < 400)
				{
					UpdateCamera_CutScene_vector.X = (b.x + k.x) * .5f;
					UpdateCamera_CutScene_vector.Y = k.y - map_tile_size * 2;
					UpdateCamera_CutScene_vector.Z = 2;
				}
				
				return true;
			}
			
			
			
			if(game_phase_counter == 1)
			{
				b.set_status( 64 );
				b.vx = 3;
				b.vy = 0;
			}
			
			if(game_phase_counter <= 200)
			{
				// The forced background alpha stays 1 up to frame 100, is 0.5 at 150 and reaches 0
				// at 200.
				DrawMapBackground_4_ForcedAlpha = Cx.Clamp( (200 - game_phase_counter ) / 100f  ,0,1);
			}
			
			if(game_phase_counter < 140)
			{
				UpdateCutScene_SarahFallAndWalking();
			}
			
			if(game_phase_counter == 140)
			{
				b.set_status( 16 );
				b.vx = 0;
			}
			
			
			
			if(game_phase_counter == 200)
			{
				
				float xpos = b.x + map_tile_size * 3;
				float ypos = b.y - map_tile_size;
				
				n = GenerateEnemyGeneric(ENTITY_TYPE_BOSS , id_enemy_boss, xpos, ypos, 300,  15, 0,  1);
				
				k = entity[n];
				ModifyBossStatsAccordingToNewGamePlus( ref k );
				
				k.vx = 0;
				k.vy = 0;
				k.set_status( 16 );
				
				// A small box from 70 to 30 pixels above the boss's origin, 20 pixels wide.
				k.set_cbox(-10, -70, 10, -30);
			}
			
			if(game_phase_counter >= 200)
			{
				// n is the slot passed to UpdateBoss_4, while the counters below are advanced on
				// k.
				n = GetUniqueEntityId(ENTITY_TYPE_BOSS); // filters diff bosses
				
				k.status_counter++;
				k.age_counter++;
				
				UpdateBoss_4(n);
			}
			
			if(game_phase_counter == 360)
			{
				k.set_status( 64 );
				return false;
			}
			
			return true;
		}
		
		
		/// <summary>
		/// The box runs from 6 tiles above to 4 tiles below the origin. When facing left it spans 1
		/// tile left to 2 tiles right of the origin, mirrored otherwise. With a 32-pixel tile,
		/// left-facing gives (-32, -192, 64, 128).
		/// </summary>
		void GenerateGreaterLilith_ResetCollisionBox( ref Entity e )
		{
			int ts = map.tile_size;
			int rising_height = -ts*6;
			int height = ts * 4;
			if(e.isLeftFacing)
			{
				e.set_cbox( -ts, rising_height, ts * 2 , height );
				
			}
			else
			{
				e.set_cbox( -ts * 2, rising_height, ts , height );
			}
		}
		
		/// <summary>
		/// Spawns a boss with subtype 3 that uses the second animation state, sets it to looped
		/// idle starting at its end point, and returns the new slot index.
		/// </summary>
		int GenerateGreaterLilith(float x, float y, bool isLeftFacing, int max_hp, int damage)
		{
			int e_id;
			Entity t1;
			
			
			Spine.AnimationState state = bossAnimState2;
			
			e_id = GenerateEnemyGeneric(ENTITY_TYPE_BOSS , id_enemy_boss, x, y, max_hp , damage , 0, 1);
			
			t1 = entity[e_id];
			
			
			t1.isLeftFacing = isLeftFacing;
			GenerateGreaterLilith_ResetCollisionBox( ref t1 );
			
			t1.vx = 0;
			t1.vy = 0;
			t1.subtype = 3;
			
			t1.set_status( 16 );
			
			state.SetAnimation("idle", true);
			state.Time = state.Animation.Duration;
			
			return e_id;
		}
	}
	
}
