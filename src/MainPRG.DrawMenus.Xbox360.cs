/*
 * Draws the front-end screens: an animated intro and menu backdrop, blinking intro text, menu item
 * lists, the controls, options, credits, trophies, delete-save and new-game-plus pages, footer
 * tips, an exit white fade, a debug overlay and a Spine skeleton test draw. Most pages take their
 * opacity from the shared menu_blend relative to MAX_MENU_BLEND, mainly through GetMenuAlphaFade,
 * so they fade in as menu_blend rises. DrawMenuBegin opens a sprite batch through Cx and
 * DrawMenuEnd closes it, so page draws belong between them. DrawMenuBackground reads menu_phase,
 * menu_phase_counter and menu_exit_code to time its fog, overlays, sliding portrait and title.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;

using Spine;


namespace AmazingPrincessSarah
{
	/// <summary>
	/// This is the main type for your game
	/// </summary>
	public partial class MainPRG : Microsoft.Xna.Framework.Game
	{





		/// <summary>
		/// Draws parallax fog, a colour overlay, then after 360 frames the portrait and title, then
		/// after 370 a flash.
		/// </summary>
		void DrawMenuBackground()
		{
			DrawMenuBackground_DrawZoomingLayer(id_menu_bk, 1.05f);

			float x;
			float y;
			int counter;
			// Outside INTRODUCTION the count is pinned at INTRO_DELAY_MAX_FRAMES + 10, so
			// phase1_blend below comes out as 100 and later phases see the finished intro pose.
			int first_menu_frame_count = menu_phase == MenuPhase.INTRODUCTION ? menu_phase_counter : INTRO_DELAY_MAX_FRAMES + 10;

			counter = first_menu_frame_count;
			// The fog moves faster during the first 380 frames, then falls to 0.3 speed.
			float fog_speed = counter < 380 ? 1.5f : 0.3f;
			y = -26.0f;
			// This counter rises by one per call in every phase and drives the fog scroll.
			DrawMenuBackground_background_counter++;
			// Lower fog layers scroll faster (0.5, 0.6, 0.8, 1.2 and 2 times the counter), which
			// gives the parallax.
			DrawIntro_DrawFog(DrawMenuBackground_background_counter * 0.5f * fog_speed, y, 1186319263);

			y += 10.0f;
			DrawIntro_DrawFog(DrawMenuBackground_background_counter * 0.6f * fog_speed, y, 1505612191);

			y += 16.0f;
			DrawIntro_DrawFog(DrawMenuBackground_background_counter * 0.8f * fog_speed, y, 2432696223);

			y += 24.0f;
			DrawMenuBackground_DrawZoomingLayer(20, 1.1f);
			DrawIntro_DrawFog(DrawMenuBackground_background_counter * 1.2f * fog_speed, y, 2969567135);

			y += 36.0f;
			DrawIntro_DrawFog(DrawMenuBackground_background_counter * 2 * fog_speed, y, 3506438047);

			int lighten_alpha;
			int darken_alpha;

			// Colours pack alpha in the low byte. For 40 frames the grey level drops 8 per frame
			// from white and reaches black by frame 32 while staying opaque. Then alpha drops 1
			// per frame: counter 100 gives 195, and counter 295 gives 0.
			if (counter < 40)
			{
				lighten_alpha = Math.Max(0, 0 + 255 - counter * 8);
				darken_alpha = 255;
			}
			else
			{
				lighten_alpha = 0;
				darken_alpha = Math.Max(0, 0 + 255 - (counter - 40));
			}
			if (darken_alpha > 0)
			{
				Cx.DrawFlatSquare(0, 0, Canv.CANVAS_W, Canv.CANVAS_H,
					(uint)(lighten_alpha << 24 | lighten_alpha << 16 | lighten_alpha << 8 | darken_alpha));
			}

			// Nothing below is drawn until 360 frames have gone by in the counter.
			counter -= 360;
			if (counter < 0)
			{
				return;
			}
			// Goes from 0 to 100 over the 10 frames after INTRO_DELAY_MAX_FRAMES. For example, 5
			// frames past gives 50.
			float phase1_blend = 100.0f *
				Cx.Clamp((first_menu_frame_count - INTRO_DELAY_MAX_FRAMES) / 10.0f, 0, 1.0f);

			// blend takes a 0 to 100 percentage here, so the portrait shrinks from 1.4 times the
			// canvas to canvas size as phase1_blend reaches 100.
			float sarah_image_multiple = blend(1.4f, 1.0f, phase1_blend);
			float sarah_image_width, sarah_image_height;

			sarah_image_width = Canv.CANVAS_W * sarah_image_multiple;
			sarah_image_height = Canv.CANVAS_H * sarah_image_multiple;
			float canv_blend;
			// canv_blend, 0 to 100, sets how far the portrait has slid in and is passed to
			// DrawTitle. During the intro it climbs 10 per frame after frame 360.
			if (menu_phase == MenuPhase.INTRODUCTION)
			{
				canv_blend = Cx.Clamp(counter * 10, 0, 100);
			}
			else
			{
				if (menu_exit_code == 0)
				{
					canv_blend = 100;
				}
				else
				{
					// While exiting, the value saturates at 100 once menu_blend reaches a fifth of
					// MAX_MENU_BLEND.
					canv_blend = Math.Min(100, menu_blend * 500 / MAX_MENU_BLEND);
				}
				if (menu_phase == MenuPhase.TITLE_SCREEN)
				{
					canv_blend = 100;
				}
				else if (menu_phase == MenuPhase.FIRST_MENU)
				{
				}
				else
				{
					// On the remaining pages the value is inverted, so the portrait slides out as
					// those pages blend in.
					canv_blend = 100 - canv_blend;
				}
				if (menu_phase == MenuPhase.MEDIA_VERIFIED
					|| menu_phase == MenuPhase.NEW_GAME_PLUS
					|| menu_phase == MenuPhase.SHOW_CREDITS)
				{
					if (menu_exit_code == 1)
					{
						canv_blend = 0;
					}
				}
				if (menu_phase == MenuPhase.SHOW_CONTROLS && !MenuShowControls_Update_isGameStartAllowed)
				{
					canv_blend = 0;
				}
			}
			if (menu_phase == MenuPhase.INTRODUCTION)
			{
				// In the intro the portrait first slides to x 74, then moves on to 140 as
				// phase1_blend rises.
				x = blend(blend(-sarah_image_width, 74, canv_blend),
						140, phase1_blend);
			}
			else
			{
				x = blend(-sarah_image_width, 140, canv_blend);
			}
			y = blend(-20, 90, phase1_blend);
			// Tilt starts at 20 degrees, converted to radians, and straightens to 0.
			float sarah_image_angle = blend(20.0f * (float)Math.PI / 180.0f, 0, phase1_blend);
			Cx.DrawSpriteCropped(21,
							x, y, sarah_image_width, sarah_image_height,
							0, 0, 1920, 1080,
							0xffffffff,
							sarah_image_angle,
							0,
							ref DrawMenuBackground_sarah_center);

			DrawTitle(canv_blend);

			// The flash starts fully opaque white and loses 3 alpha per frame, so it is gone 85
			// frames later.
			counter -= 10;
			if (counter < 0)
			{
				return;
			}

			int darken_alpha_flash = Math.Max(0, 0 + 255 - counter * 3);
			Cx.DrawFlatSquare(0, 0, Canv.CANVAS_W, Canv.CANVAS_H,
					(uint)(0xffffff00 | darken_alpha_flash));
		}


		void DrawIntro()
		{

			DrawMenuBackground();

			if (Cx.isWithinRange(menu_phase_counter, 520, 1720))
			{

				float x = 490f;
				float y = 244f;
				// The intro text blinks, visible in every other period of 60
				// frames, between frames 520 and 1720.
				if ((menu_phase_counter / 60) % 2 == 0)
				{
					for (int j = 0; j < 2; j++)
					{
						DrawTextWithBlackBorder(3,
							language.Item(24 + j), x, y + 32 * j,
							0xffffffff, 0);
					}
				}
			}
		}


		/// <summary>
		/// Items appear in turn. The blend ratio is scaled to 0..2n, and item i shows (factor - i),
		/// clamped to 0..1, as a percent. With 3 items at a quarter of MAX_MENU_BLEND, factor is
		/// 1.5, giving 100, 50 and 0. Flags 4 and 8 mark unselected and selected items.
		/// </summary>
		void DrawMenu(float y_base, float y_offset, float blend)
		{
			for (int i = 0; i < menu_n_item; i++)
			{
				float factor = blend / MAX_MENU_BLEND * (menu_n_item * 2);
				DrawMenuItem(2, menu_item[i], y_base + i * y_offset,
					(int)(Cx.Clamp(factor - i, 0, 1.0f) * 100.0f),
					1 | (i != menu_item_selected ? 4 : 8),
					0);
			}
		}

		void DrawMenuMain()
		{
			float y_offset = 32;
			// Centres the list around y 204. For example, 4 items at 32 apart start at 140.
			float y_base = 204 - menu_n_item * y_offset / 2.0f;
			DrawMenu(y_base, y_offset, menu_blend);
		}

		void DrawMenuTitle(string text)
		{
			float text_w;
			float y = 16;
			text_w = Cx.TextWidth(3, text, 0);
			// Right-aligns the title so it ends at x 576.
			DrawTextWithBlackBorder(3,
				text, 576 - text_w, y, 0xffe40000 | GetMenuAlphaFade(), 0);
		}


		void DrawControlList_DrawArrow(float x, float y, int n, uint color)
		{
			// The sheet has 96-pixel cells; n picks the column, drawn at 32 by 32.
			Cx.DrawSpriteCropped(17, x, y, 32, 32,
				n * 96, 0, 96, 96, color, 0, 0);
		}

		void DrawControlList(float x_base, float y_base, float alpha)
		{
			const float icon_size = 32;
			// Maps alpha from 0..1 into the low alpha byte.
			uint color = 0xffffff00 | (uint)(alpha * 255);
			int i;
			float x, y, y_next = 40;
			x = x_base;
			y = y_base;


			DrawControlList_DrawArrow(x - 16, y, 2, color);
			DrawControlList_DrawArrow(x + 16, y, 3, color);

			y += y_next;
			Cx.DrawSprite(11, x, y, icon_size, icon_size, color, 0);

			y += y_next;
			Cx.DrawSprite(13, x, y, icon_size, icon_size, color, 0);

			y += y_next;
			Cx.DrawSprite(14, x, y, icon_size, icon_size, color, 0);

			y += y_next;
			x += 2;
			// The last row combines an arrow, a "+" and an icon to show a two-input action.
			DrawControlList_DrawArrow(x - 24, y, 1, color);
			DrawTextWithBlackBorder(3, "+",
					x + 7,
					y - 20,
					color, 0);
			Cx.DrawSprite(13, x + 26, y, icon_size, icon_size, color, 0);

			// Labels form a column three icons to the right, 11 pixels above the icon rows and at
			// the same 40-pixel spacing, so the five labels line up with the five icon rows.
			y = y_base - 11;
			x = x_base + icon_size * 3;
			for (i = 0; i < 5; i++)
			{
				// Rows 3 and 4 both use text 43.
				DrawTextWithBlackBorder(2,
					language.Item(40 + Math.Min(3, i)),
					x, y, color, 0);

				y += y_next;
			}
		}



		void DrawMenuShowControls()
		{
			// The backdrop dims to half the page alpha.
			Cx.DrawFlatSquare(0, 0, Canv.CANVAS_W, Canv.CANVAS_H,
							  GetMenuAlphaFade() / 2);
			float x, y;

			y = 36;
			DrawMenuTitle(language.Item(5));

			x = 64;
			y += 48;
			DrawControlList(x, y,
				(float)GetMenuAlphaFade() / 255.0f);
		}

		void DrawMenuOptions()
		{
			Cx.DrawFlatSquare(0, 0, Canv.CANVAS_W, Canv.CANVAS_H,
							  GetMenuAlphaFade() / 2);
			float y_next = 40;
			int i;
			float x, y;

			y = 36;
			DrawMenuTitle(language.Item(34));

			x = 64;
			y += y_next * 2;
			string option_value;
			float x_offset, value_x;
			x_offset = 40;
			value_x = x + 32 * 5;
			for (i = 0; i < menu_n_item; i++)
			{
				uint color = (uint)(i == menu_item_selected ? 0xffe40000 : 0xa0a0a000) | GetMenuAlphaFade();
				DrawTextWithBlackBorder(2,
				menu_item[i], x + x_offset, y - 8, color,
					0);
				option_value = "";
				// Rows 0 and 1 show the music and sound-effect toggles as text 37 or 38; other
				// rows get an empty value.
				if (i == 0)
				{
					option_value = language.Item(sound.isPlayMusicAllowed ? 37 : 38);
				}
				else if (i == 1)
				{
					option_value = language.Item(sound.isPlaySoundFXAllowed ? 37 : 38);
				}
				DrawTextWithBlackBorder(2,
					option_value,
					value_x, y - 8, color,
					0);

				y += y_next;
			}

		}



		/// <summary>
		/// Returns 0 until the ratio menu_blend / MAX_MENU_BLEND passes 0.4, then rises to 255 at
		/// about 0.73. For example, a ratio of 0.5 gives 76.
		/// </summary>
		uint GetMenuAlphaFade()
		{
			float blend = menu_blend / MAX_MENU_BLEND;
			return (uint)(Cx.Clamp((blend - 0.4f) * 3.0f, 0.0f, 1.0f) * 255);
		}


		void DrawMenuShowCredits()
		{
			int font_id = 2;
			float x, y;
			float y_next = 40;
			Cx.DrawFlatSquare(0, 0, Canv.CANVAS_W, Canv.CANVAS_H,
							  GetMenuAlphaFade() / 2);

			y = 36;
			DrawMenuTitle(language.Item(4));

			x = 64;
			y += y_next;
			uint color = 0xffffff00 | GetMenuAlphaFade();
			DrawTextWithBlackBorder(
				font_id,
				language.Item(90),
				x, y, color,
				0);
			y += y_next;
			DrawTextWithBlackBorder(
				font_id,
				language.Item(91),
				x, y, color,
				0);

			// Gaps of 1.5 rows set the two smaller-font blocks apart; the last two lines sit half
			// a row apart.
			y += y_next * 1.5f;
			DrawTextWithBlackBorder(
				font_id - 1,
				language.Item(92),
				 x, y, color, 0);

			y += y_next * 1.5f;
			DrawTextWithBlackBorder(
				font_id - 1,
				language.Item(93),
				 x, y, color, 0);
			y += y_next / 2;
			DrawTextWithBlackBorder(
				font_id - 1,
				language.Item(94),
				 x, y, color, 0);

			y += y_next;
		}

		void DrawMenuDeleteSaveConfirm()
		{
			int i;
			int font_id = 1;
			float x, y;
			float y_next = 40;

			y = 36;
			DrawMenuTitle(language.Item(19));

			x = 64;
			y += y_next * 2;
			// Three warning lines; after the second line the font switches to 4, so the third line
			// stands out.
			for (i = 0; i < 3; i++)
			{
				DrawTextWithBlackBorder(
					font_id,
					language.Item(20 + i),
							 x, y,
							 0xffffff00 | GetMenuAlphaFade(), 0);
				y += y_next;
				if (i == 1)
				{
					// The last line switches to font 4.
					font_id = 4;
				}
			}
		}
		/// <summary>
		/// Opens the sprite batch with the scaling matrix. Over a moving plate it first applies a
		/// translation that slides the page from x -1920 to 0 as menu_blend rises. Multiplying
		/// scale by translation applies the translation after scaling.
		/// </summary>
		void DrawMenuBegin(bool isOverMovingPlate)
		{
			float x;
			if (!isOverMovingPlate)
			{
				Cx.SpriteDrawBegin(ref Cx.spriteBatch_scalingmatrix, 1, false);
			}
			else
			{
				x = blend(-1920, 0, menu_blend * 100.0f / MAX_MENU_BLEND);
				Matrix.CreateTranslation(x, 0, 0f,
					out DrawMenuBegin_translation);
				Matrix.Multiply(ref Cx.spriteBatch_scalingmatrix, ref DrawMenuBegin_translation, out DrawMenuBegin_matrix);
				Cx.SpriteDrawBegin(ref DrawMenuBegin_matrix, 1, false);
			}

		}

		void DrawMenuEnd()
		{
			Cx.SpriteDrawEnd();
		}

		void DrawMenuTips()
		{
			const int sprite_w = 32;
			int sprite_x;
			float y = 324 - sprite_w;
			uint alpha;
			sprite_x = 480;
			int name;
			// Tip alpha stays 0 until the blend ratio passes 0.8, then grows 1275 per unit,
			// reaching 255 at 1.0.
			alpha = (uint)Math.Max(0, (menu_blend / MAX_MENU_BLEND - 0.8f) * 1275);

			/// Up and down arrow
			if (menu_phase != MenuPhase.SHOW_TROPHIES)
			{
				if (menu_phase != MenuPhase.SHOW_CONTROLS
					|| MenuShowControls_Update_isGameStartAllowed)
				{
					if (menu_phase != MenuPhase.ABOUT_MOBILE)
					{
						// In TRIAL_PROMO the first tip uses text id_mitavan_logo with sprite 13 at
						// x 64. Elsewhere it uses text 11 at x 480, and sprite 13 also in
						// MEDIA_VERIFIED.
						name = menu_phase == MenuPhase.TRIAL_PROMO ?
							id_mitavan_logo : 11;
						sprite_x = menu_phase == MenuPhase.TRIAL_PROMO ?
							64 : sprite_x;
						int arrow_id = 11 + (menu_phase == MenuPhase.TRIAL_PROMO
							|| menu_phase == MenuPhase.MEDIA_VERIFIED ? 2 : 0);
						Cx.DrawSprite(arrow_id, sprite_x, y, sprite_w, sprite_w,
							0xffffff00 | alpha, 0);
						DrawTextWithBlackBorder(1,
							language.Item(name), sprite_x + sprite_w + 8, y - 4, 0xffe40000 | alpha,
							0);
						// Shifts the second tip 128 pixels left so it sits beside the first.
						sprite_x -= 128;
					}
				}
			}

			if (menu_phase != MenuPhase.FIRST_MENU)
			{
				// In TRIAL_PROMO the second tip shows text 7 only after
				// LEVEL_COMPLETED_DELAY_FRAMES; before that, -1 hides it. Other phases show text
				// 12.
				name = menu_phase == MenuPhase.TRIAL_PROMO ?
					(menu_phase_counter > LEVEL_COMPLETED_DELAY_FRAMES) ? 7 : -1 : 12;
				if (name >= 0)
				{
					Cx.DrawSprite(12, sprite_x, y, sprite_w, sprite_w,
						0xffffff00 | alpha, 0);
					DrawTextWithBlackBorder(1,
						language.Item(name), sprite_x + 40, y - 4,
						0xffe40000 | alpha, 0);
				}
			}
		}

		void DrawWhiteFadeForMenuExit()
		{

			float fade = 0;

			// A fade is drawn only while an exit with code 1 is under way.
			if (menu_exit_counter != 0 && menu_exit_code == 1)
			{
				if (menu_phase == MenuPhase.MEDIA_VERIFIED
					|| (menu_phase == MenuPhase.NEW_GAME_PLUS && !isContinueGameAllowed())
					|| menu_phase == MenuPhase.SHOW_CONTROLS
				)
				{
					fade = blend(1.0f, 0.0f, menu_blend * 100.0f / MAX_MENU_BLEND);
				}
				if (menu_phase == MenuPhase.FIRST_MENU
					&& menu_item_selected == 0
					&& isContinueGameAllowed())
				{
					// Here the whole fade fits into blend percents 5 to 10. For example, 7.5
					// percent gives clamp(2.5 × 20) = 50, half-way.
					float fade_blend = menu_blend * 100.0f / MAX_MENU_BLEND;
					fade = blend(1.0f, 0.0f,
						Cx.Clamp((fade_blend - 5.0f) * 20.0f,
									0.0f, 100.0f));
				}
			}
			if (fade != 0)
			{
				DrawWhiteFade(fade);
			}
		}


		void DrawTrophyBadge(int i, float x, float y, uint alpha)
		{
			// Won trophies are tinted red; the rest are grey.
			Cx.DrawSprite(6, x, y, DrawTrophyIcon_SIZE, DrawTrophyIcon_SIZE, 
					(uint)(isTrophyWon(i) ? 0xff800000 : 0x90909000) | alpha, 0);
		}


		void DrawMenuShowTrophies()
		{
			float s = 24;
			float x, y;
			Cx.DrawFlatSquare(0, 0, Canv.CANVAS_W, Canv.CANVAS_H,
							  GetMenuAlphaFade() / 2);

			y = 36;
			DrawMenuTitle(language.Item(8).ToUpper());

			x = 64;
			for (int i = 0; i < menu_n_item; i++) {
				DrawTrophyBadge(i, x, y, 0xff);

				DrawTextWithBlackBorder(0,
					menu_item[i], x + s, y - s / 4,
					(uint)(i == menu_item_selected ? 0xffe400ff : 0xa0a0a0ff),
					0);
				y += s;
			}
		}

		void DrawMenuNewGamePlus()
		{
			float x, y, y_next;
			int w, h_sprite, item_number;
			int i;
			uint alpha = GetMenuAlphaFade();
			Cx.DrawFlatSquare(0, 0, Canv.CANVAS_W, Canv.CANVAS_H,
							  alpha / 2);

			y = 36;
			DrawMenuTitle(language.Item(4));

			y += 44;
			h_sprite = 200;
			w = 256;
			x = 576 - w + 4;
			// Compares the selected item's text with text 23. On a match the preview is darkened
			// and sprite 58 is drawn over it.
			bool front_side = language.Item(23) == menu_item[menu_item_selected];
			Cx.DrawSprite(11 + 40 + menu_item_selected, x, y, w, h_sprite, 
				 (uint)(front_side ? 0x50505000 : 0xffffff00) | alpha, 0);
			if (front_side) {
				Cx.DrawSprite(11 + 47, x, y, w, h_sprite, 0xffffff00 | alpha,
					0);
			}


			x = 64;
			y = 36;
			y_next = 24;
			for (i = 0; i < menu_n_item; i++)
			{
				DrawTextWithBlackBorder(1,
				menu_item[i], x, y - 6,
					(uint)(i == menu_item_selected ? 0xffe40000 : 0xd0d0d000) | alpha,
					0);
				y += y_next;
			}

			y += 16;
			float y_term = 16;
			int font_id = 0;
			// Descriptions wrap at 232 pixels; later notes are shifted right by half of that, 116,
			// so they share a row with text 120.
			w = 464 / 2;
			y = DrawDescMultiLine(
						language.Item(110 + menu_item_selected),
						x, y, y_term, 0xb0b0b000 | alpha,
						w
					);
			item_number = menu_item_selected + 1;
			// item_number is the 1-based selection; each extra line is chosen by its value.
			if (item_number >= 4)
			{
				DrawTextWithBlackBorder(font_id,
					language.Item(120),
							 x, y, 0x60ff6000 | alpha, 0);
			}
			x += w / 2;
			// Items 3 and up get note 121, or 122 for item 7. Item 6 adds two more lines and item
			// 7 one more.
			if (item_number > 2)
			{
				DrawTextWithBlackBorder(font_id,
									language.Item(item_number == 7 ? 122 : 121),
					x, y, 0xff606000 | alpha, 0);
				y += y_term;
			}

			if (item_number == 6)
			{
				for (i = 0; i < 2; i++)
				{
					DrawTextWithBlackBorder(font_id,
						language.Item(123 + i),
						x, y, 0xff606000 | alpha, 0);
					y += y_term;
				}
			}

			if (item_number == 7)
			{
				DrawTextWithBlackBorder(font_id,
					language.Item(125),
					x, y, 0xff606000 | alpha, 0);
			}
		}

		/// <summary>
		/// Greedy word wrap. The line grows to each next space while its width in font 0 stays
		/// under max_width. The first line is drawn, then the call recurses on the rest one row
		/// lower. Returns the y just below the last line. For example, if "aa bb cc" fits only as
		/// far as "aa bb", it draws that and recurses on "cc".
		/// </summary>
		float DrawDescMultiLine(string desc, float x, float y,
			float y_spacing, uint color, int max_width)
		{
			string part;
			int start = 0;
			string line = "";
			bool is_line_complete = false;
			do
			{
				int end_pos = desc.IndexOf(" ", start);
				if (end_pos < 0)
				{
					end_pos = desc.Length;
					is_line_complete = true;
				}
				// The candidate always starts at the beginning of desc, so the full line is
				// measured.
				part = desc.Substring(0, end_pos);
				if (Cx.TextWidth(0, part, 0) < max_width)
				{
					line = part;
					start = end_pos + 1;
				}
				else
				{
					// When start is 0, no word has fit yet, so an over-wide first word is taken
					// alone; without this the rest would never shrink.
					if (start == 0)
					{
						line = part;
						start = end_pos + 1;
					}
					is_line_complete = true;
				}
			} while (!is_line_complete);

			DrawTextWithBlackBorder(
				0,
				line, x, y, color,
				0);

			if (start < desc.Length)
			{
				return DrawDescMultiLine(desc.Substring(start), x, y + y_spacing, y_spacing, color,
						max_width);
			}

			return y + y_spacing;
		}



		void DrawDebugMessages_DrawSingleMessage(string text, int i)
		{
			// Messages fill two columns: even indices at x 64, odd at mid-canvas, with a new row
			// every 14 pixels. Index 3 lands in the right column at y 14.
			float x = (i % 2 == 0 ? 64 : (Canv.CANVAS_W * 0.5f));
			float y = 14 * (i / 2);
			Cx.Text(0,
				text,
					x,
					y, 0, Color.White
			);
		}

		/// <summary>
		/// Gives counter/3600 and (counter/60) mod 60 with no zero padding. For example, 7260 gives
		/// "2:1".
		/// </summary>
		string TimeCounter2String(int counter)
		{
			return (counter / 3600) + ":" + (counter / 60 % 60);
		}

		void DrawDebugMessages()
		{
			int i = 0;

			DrawDebugMessages_DrawSingleMessage("FPS: " + fps, i); i++;

			DrawDebugMessages_DrawSingleMessage("entity count: " + GetEntityCount(uint.MaxValue), i); i++;

			DrawDebugMessages_DrawSingleMessage("killed_enemies_counter: " + killed_enemies_counter, i); i++;
			DrawDebugMessages_DrawSingleMessage("combo_counter: " + combo_counter, i); i++;
			DrawDebugMessages_DrawSingleMessage("combo_counter_hiscore: " + combo_counter_hiscore, i); i++;
			DrawDebugMessages_DrawSingleMessage(DrawDebugMessages_extra_message, i); i++;

		}




		/// <summary>
		/// Advances the animation a fixed 1/60 second, applies it, then puts the root bone at
		/// entity 0, 200 lower. UpdateWorldTransform must come after moving the bone and before
		/// drawing, or the draw uses stale bone positions.
		/// </summary>
		private void SpineDrawTestModel() {
			if (bossAnimState == null) {
				return;
			}

			// Update animation
			bossAnimState.Update(1.0f / 60.0f);
			bossAnimState.Apply(bossSkeleton);

			// Update skeleton (positioning)
			bossSkeleton.RootBone.X = entity[0].x;
			bossSkeleton.RootBone.Y = entity[0].y + 200;
			bossSkeleton.UpdateWorldTransform();

			spineRenderer.Begin(ref DrawScreen_camera_matrix);
			spineRenderer.Draw(bossSkeleton);
			spineRenderer.End();
		}


	}
}
