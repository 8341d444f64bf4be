/*
 * Renders each frame, both the in-game scene and, outside a game, the logo, intro and menu
 * screens. Draw chooses between the two by game_phase and ends with one more screen-space batch
 * for trophy pop-ups, info text, pause and the fullscreen mask. Every helper draws inside a batch
 * opened by Cx.SpriteDrawBegin and closed by Cx.SpriteDrawEnd. The matrix passed to that batch
 * decides whether the helper draws in camera (world) space or screen space. Animation comes from
 * shared counters such as menu_phase_counter, menu_blend, game_phase_counter and the entities'
 * status_counter, and some of these counters are advanced here during drawing.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

using Nuclex.Input;

namespace AmazingPrincessSarah {
public partial class MainPRG : Microsoft.Xna.Framework.Game {
#region Methods
/// <summary>
/// Draws the flame columns only while the boss has status SPECIAL_3 and its status_counter is
/// between 200 and 360. Seven columns are laid left to right, each starting where the previous one
/// ended. Their widths are 7, 3, 20, 3, 20, 3 and 11 tiles, 67 tiles in all. The three 3-tile
/// columns pass true as the last argument and the wide ones pass false. All columns share the same
/// y.
/// </summary>
private void DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack() {
int scale = map.tile_size;

// A negative id means there is no boss entity, so nothing is drawn.
int i_boss = GetUniqueEntityId(ENTITY_TYPE_BOSS);
if(i_boss >= 0) {
Entity boss = entity[i_boss];

if(boss.status == Entity.SPECIAL_3 &&
Cx.isWithinRange(boss.status_counter, 200, 360)) {
scale = map.tile_size;

float x, y, w;
uint fire_color = 0xFFFFFFF0;
// The third argument runs from 0 to 100 as status_counter goes from 200 to 360. For example, a
// counter of 280 gives 80*100/160 = 50.
y = blend(-4000, 41 * scale, (boss.status_counter-200)*100/160f);

x = 0;
w = 7*scale;
DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack_DrawColumn(x, w, y, fire_color, false);

x += w;
w = 3*scale;
DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack_DrawColumn(x, w, y, fire_color, true);

x += w;
w = 20*scale;
DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack_DrawColumn(x, w, y, fire_color, false);

x += w;
w = 3*scale;
DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack_DrawColumn(x, w, y, fire_color, true);

x += w;
w = 20*scale;
DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack_DrawColumn(x, w, y, fire_color, false);

x += w;
w = 3*scale;
DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack_DrawColumn(x, w, y, fire_color, true);

x += w;
w = 11*scale;
DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack_DrawColumn(x, w, y, fire_color, false);
}
}
}

/// <summary>
/// In castle 2, each static object of subtype 2 has two 4x8-tile slices of its sprite drawn again
/// here, one tile lower than the entity. The left slice uses source x 0 and is drawn half a tile
/// left of the entity. The right slice uses source x 4 tiles and is drawn 32.5 tiles to the right.
/// Because this pass runs after the characters, these slices cover them.
/// </summary>
private void DrawObjectsInFrontOfEverything() {
int i;
int scale = map.tile_size;

for(i=0; i<static_entity_len; i++) {
Entity e = static_entity[i];
if(e.type == ENTITY_TYPE_OBJECT && actual_castle == 2 && e.subtype == 2) {
Cx.DrawSpriteCropped(e.bob_id, e.x-0.5f*scale, e.y+1*scale, 4*scale, 8*scale,
0*scale, 0, 4*scale, 8*scale, 0xFFFFFFFF, 0, 0);
Cx.DrawSpriteCropped(e.bob_id, e.x+32.5f*scale, e.y+1*scale, 4*scale, 8*scale,
4*scale, 0, 4*scale, 8*scale, 0xFFFFFFFF, 0, 0);
}
}

if(actual_castle == 4) {
DrawObjectsInFrontOfEverything_DrawBoss4FlameAttack();
}
}

/// <summary>
/// Runs only in castle 3. DrawScreen calls it twice, with true before the characters and with false
/// after them. Subtypes below 4 are drawn only in the behind pass and scroll their texture window
/// vertically. Subtypes 4 and up are drawn only in the front pass and scroll horizontally.
/// </summary>
private void DrawWater(bool isDrawingBehindCharacters) {
int i;
float dx, dy;
int sx, sy, sh;
int scaling = map.tile_size;

if(actual_castle != 3) return;

for(i=0; i<static_entity_len; i++) {
Entity e = static_entity[i];
// Water is recognised by a bit test on type, so it can be combined with other type bits.
if(0 != (e.type & ENTITY_TYPE_WATER) && isRoughlyOnscreen(ref e)) {

dx = e.x - scaling/2f;
dy = e.y - scaling/2f;

// Doubling status_counter makes the scroll move two texels per counter step.
int time = e.status_counter*2;
sh = 16;

if(e.subtype < 4) {
if(isDrawingBehindCharacters) {
// The source column comes from the world x modulo 96. At x = 100, sx = 4. The source row decreases
// as time grows and wraps within 0..63. With time 10 and y 32, sy = (63-10+32)%64 = 21.
sx = ((int)e.x%96);
sy = (63-time%64+(int)e.y)%64;

// Subtype 0 with positive max_hp takes 24 source rows instead of 16.
if(e.subtype == 0 && e.max_hp > 0) {
sh = 24;
}

Cx.DrawSpriteCropped(e.bob_id, dx, dy, 16, sh,
sx, sy, 16, sh, 0xFFFFFFB0, 0, 0);
}
}

if(e.subtype >= 4 && !isDrawingBehindCharacters) {
sy = 0;

// Subtypes 4 and 5 move the window forward with time and higher subtypes move it backward. With
// time 10 and x 48, subtype 4 gives 58 and subtype 6 gives (95-10+48)%96 = 37.
if(e.subtype < 6) {
sx = (int)(time+e.x)%96;
} else {
sx = (95-time%96+(int)e.x)%96;
}

Cx.DrawSpriteCropped(e.bob_id, dx, dy, 16, sh,
sx, sy, 16, sh, 0xFFFFFFB0, 0, 0);
}

}
}
}

/// <summary>
/// DrawCurtain_value moves 0.02 per call toward DrawCurtain_target and is kept within 0..1, so a
/// full open or close takes 50 calls. A bar of height value*50 is drawn at the top and at the
/// bottom of the canvas. For example, 0.5 gives two 25-pixel bars.
/// </summary>
private void DrawCurtain() {
const float max_value = 50;
float value;

const float speed = 0.02f;

if(DrawCurtain_value < DrawCurtain_target) DrawCurtain_value += speed;
if(DrawCurtain_value > DrawCurtain_target) DrawCurtain_value -= speed;
DrawCurtain_value = Cx.Clamp(DrawCurtain_value, 0, 1);

// Nothing is drawn when the curtain is fully open.
if(DrawCurtain_value == 0) return;

value = DrawCurtain_value*max_value;

DrawBar(0, 0, Canv.MaxX, value, 0xFF);
DrawBar(0, Canv.MaxY-value, Canv.MaxX, value, 0xFF);
}

private void DrawDebugMaps() {
}

private void DrawMap() {
map.Draw(0, 0);
}

/// <summary>
/// Each loop pass draws one 128x128 quadrant of sprite 33 as a 64x64 square in a canvas corner. i%2
/// picks left or right, for both the screen position and the source column, and i/2 picks top or
/// bottom. For i = 3 the square goes at (MaxX-64, MaxY-64) and the source is (128,128).
/// </summary>
private void DrawDarkenedScreenCorners() {
int scaling = 64;

for(int i=0; i<4; i++) {
Cx.DrawSpriteCropped(33,
(i%2)*(Canv.MaxX-scaling),
(i/2)*(Canv.MaxY-scaling),
scaling, scaling,
(i%2)*128,
(i/2)*128,
128, 128,
0x000000FF, 0, 0);
}
}

/// <summary>
/// Draws 64 fire sprites centred on the screen, shrinking from 256 to 4 pixels in steps of 4. It
/// then draws one 128-pixel sprite whose x moves from 192 with game_phase_counter/4 and wraps every
/// 256 pixels.
/// </summary>
private void DrawDebugLights() {
float x, y, r;
uint color;

x = Canv.MaxX/2;
y = Canv.MaxY/2;

r = 256;

color = 0xFF1005FF;

while(r > 0) {
Cx.DrawSprite(id_particle_fire, x-r/2, y-r/2, r, r, color, 0);
r -= 4;
}

x = 192 + game_phase_counter/4%256;
r = 128;
color = 0x804020FF;
Cx.DrawSprite(id_particle_fire, x-r/2, y-r/2, r, r, color, 0);
}

/// <summary>
/// Draws in DrawScreen's separate lights batch and scans every entity slot. Particles with subtype
/// bit 64 get a fire glow coloured by age. Particles with subtype exactly 128 get a glow whose
/// alpha follows the parent entity's status. Ghosts are drawn here too, with a fading trail when
/// thrown.
/// </summary>
private void DrawLights() {
int i;
for(i=0; i<MAX_ENTITIES; i++) {

int j;
int n_whitelighttrail;
Entity e = entity[i];
Entity father;
uint color;
float scaling, angle;

if(e.type == ENTITY_TYPE_PARTICLE && 0 != (e.subtype & 64) && isRoughlyOnscreen(ref e)) {
scaling = 32;

// The first two frames use a fixed colour. From counter 2 to 14, scale_fact falls from 5 to about
// 1.3, so green falls from 0xA0 and blue from 0x50. From counter 15 on, the low byte drops 18 per
// frame and reaches 3 at counter 29 and 0 at counter 30.
if(e.status_counter < 2) {
color = 0xFFA080FF;
} else if(e.status_counter < 15) {
float scale_fact = 1+(15-e.status_counter)/(13f)*4;
color = 0xFF0000FF |
((uint)(scale_fact * 0x20))<<16 |
((uint)(scale_fact * 0x10))<<8;
} else {
color = 0xFF201000 |
(uint)(0xFF-Cx.Clamp((e.status_counter-15)*18, 0, 0xFF));
}

Cx.DrawSpriteCropped(e.bob_id, e.x, e.y, scaling, scaling,
0, 0, 32, 32, color, 0, 0, ref DrawLights_center_fire);
}

if(e.type == ENTITY_TYPE_PARTICLE && e.subtype == 128 && isRoughlyOnscreen(ref e)) {
father = entity[e.father];
if(father.status == Entity.WALKING) {
// While the parent walks, alpha follows the parent's status_counter up to 160. At SPECIAL_2 it is
// 0, and in any other status it is 0xFF.
color = System.Math.Min((uint)father.status_counter, 160u);
} else if(father.status == Entity.SPECIAL_2) {
color = 0x00;
} else {
color = 0xFF;
}

// The size cycles 8, 16, 24 by slot index, so neighbouring particles differ in size. The rotation
// grows by half a degree per frame of age.
scaling = i%3==0 ? 8 : i%3==1 ? 16 : 24;
angle = MathHelper.ToRadians(e.age_counter*0.5f);
Cx.DrawSpriteCropped(e.bob_id, e.x, e.y, scaling, scaling,
0, 0, 32, 32, 0xFFFFFF00 | color, angle, 0, ref DrawEnemyShotsAndParticles_center_arrow);
}

if(e.type == ENTITY_TYPE_GHOST && isRoughlyOnscreen(ref e)) {
if(e.status == Entity.THROWN) {
// Up to 12 copies are drawn, each set back j steps of vx. Alpha is 255 - j*255/n. With n = 12 and
// j = 6 this gives 128. The loop starts with the farthest copy so the nearest one is drawn on top.
n_whitelighttrail = Math.Min(12, e.status_counter);
for(j=n_whitelighttrail-1; j>=0; j--) {
float dx = e.x-e.vx*j;
DrawEnemyGeneric_DrawFrame(e.bob_id, dx, e.y,
7, 1,
0xFFFFFF00 | (uint)(0xFF-j*(0xFF)/n_whitelighttrail),
0.5f, e.isLeftFacing);
}
} else {
DrawEnemyGeneric(ref e);
}
}
}
}

/// <summary>
/// Draws the game in four batches. The first is screen-space background. The second is the
/// camera-space world, from objects behind the map through the player, bonuses and front water to
/// shots, points and level-up text. The third is a camera-space lights batch started with second
/// argument 2. The fourth is screen-space foreground, HUD and overlays. Within a batch, later calls
/// cover earlier ones, so reordering these calls changes what hides what.
/// </summary>
private void DrawScreen() {
// Reset every frame so the sprite counter covers this frame only.
Cx.DrawSpriteCropped_Counter = 0;
UpdateCamera(true);
Cx.SpriteDrawBegin(ref Cx.spriteBatch_matrix, 1, true);

DrawMapBackground(false);

Cx.SpriteDrawEnd();

Cx.SpriteDrawBegin(ref DrawScreen_camera_matrix, 1, true);
DrawScreen_SetLightFactor();
DrawObjectsBehindTheMap();

DrawMap();
DrawWater(true);
DrawObjectsInFrontOfTheMap();

DrawMovingPlatforms();
DrawEnemies();
DrawBoss();
// Entity slot 0 is drawn as Sarah.
DrawSarah(ref entity[0]);
DrawBonuses();

DrawWater(false);
DrawObjectsInFrontOfEverything();

DrawEnemyShotsAndParticles();
DrawPoints();
DrawExpLevelup();
Cx.SpriteDrawEnd();

Cx.SpriteDrawBegin(ref DrawScreen_camera_matrix, 2, true);
DrawLights();
Cx.SpriteDrawEnd();

Cx.SpriteDrawBegin(ref Cx.spriteBatch_matrix, 1, true);

DrawMapBackground(true);
DrawDarkenedScreenCorners();
DrawHUD();
DrawLevelIntro();
DrawLevelCompleted();
DrawLevelFailed();

if(flash_request > 0) {
DrawWhiteFade(flash_request);
// The flash weakens by 0.1 per frame, so a request of 1 fades over 10 frames.
flash_request = System.Math.Max(0, flash_request-0.1f);
}

DrawCurtain();

DrawDebugMaps();

Cx.SpriteDrawEnd();

CalculateFPS();
}


/// <summary>
/// Draws translucent margins: 36-pixel bands across the top and bottom, and 64-pixel bands down the
/// left and right. The side bands are MaxY-72 tall and start at y 36, so they do not overlap the
/// top and bottom bands.
/// </summary>
private void DrawSafeScreenArea() {
int x, y, w, h;

int width = 64;
int height = 36;

x = 0;
y = 0;
w = Canv.MaxX;
h = height;
Cx.DrawFlatSquare(x, y, w, h, 0xFFFFFF50);
y = Canv.MaxY-height;
Cx.DrawFlatSquare(x, y, w, h, 0xFFFFFF50);

x = 0;
y = height;
w = width;
h = Canv.MaxY-height*2;
Cx.DrawFlatSquare(x, y, w, h, 0xFFFFFF50);
x = Canv.MaxX-width;
Cx.DrawFlatSquare(x, y, w, h, 0xFFFFFF50);
}

/// <summary>
/// Alpha rises 4 per frame and is full after 64 frames. Scale starts at 0.75, grows 0.005 per frame
/// and is capped at 1 after 50 frames. The 384x512 source is drawn at 192x256 times that scale. At
/// counter 20, alpha is 80 and the size is 163.2x217.6. While the logo moves horizontally, its tilt
/// is proportional to its distance from start_x.
/// </summary>
private void DrawLogoIntro_DrawMitavanLogo(ref Entity e) {
int counter = menu_phase_counter;
float scaling;
float width;
float height, tilt;

int alpha = System.Math.Min(255, counter*4);

scaling = (float)System.Math.Min(1, 0.75f+0.005f*counter);
width = 192*scaling;
height = 256*scaling;
tilt = 0;

if(e.vx != 0) {
tilt = 0.005f*(e.start_x-e.x);
}

Cx.DrawSpriteCropped(id_mitavan_logo, e.x, e.y, width, height,
0, 0, 384, 512,
0xFFFFFF00 | (uint)alpha, tilt, 0, ref DrawLogoIntro_DrawMitavanLogo_centre);
}

/// <summary>
/// Fills the screen with white, then draws the logo and Sarah entities only if they exist.
/// </summary>
private void DrawLogoIntro() {
Cx.DrawFlatSquare(0, 0, Canv.MaxX, Canv.MaxY, 0xFFFFFFFF);

if(UpdateLogoIntro_logo != null) {
DrawLogoIntro_DrawMitavanLogo(ref UpdateLogoIntro_logo);
}

if(UpdateLogoIntro_sarah != null) DrawSarah(ref UpdateLogoIntro_sarah);
}

/// <summary>
/// The title slides from the right edge (x = MaxX) to x = 16 as blend_perc grows.
/// </summary>
private void DrawTitle(float blend_perc) {
float x;
const float w = 341;
const float h = 85;

x = blend(Canv.MaxX, 16, blend_perc);
Cx.DrawSprite(8, x, 16, w, h, 0xFFFFFFFF, 0);
}

/// <summary>
/// Draws one fog band 360 pixels tall, as two copies each twice the canvas width.
/// </summary>
private void DrawIntro_DrawFog(float x_offset, float y, uint color) {
float x;
float width = Canv.MaxX*2;

// Two copies Canv.MaxX*2 wide placed side by side cover the wrap. Adding y gives each fog band a
// different phase, and the +1 width closes the seam.
x = (x_offset+y)%width;

Cx.DrawSprite(19, x, y, width+1, 360, color, 0);
Cx.DrawSprite(19, x-width, y, width+1, 360, color, 0);
}

/// <summary>
/// Scales the image about the screen centre. The alpha argument (0..1) becomes the low colour byte.
/// </summary>
private void DrawMenuBackground_DrawZoomingLayer_DrawSingleLayer(int image_id, float scale, float alpha) {
float w = Canv.MaxX*scale;
float h = Canv.MaxY*scale;
Cx.DrawSprite(image_id, Canv.MaxX/2-w/2, Canv.MaxY/2-h/2, w, h, 0xFFFFFF00 | (uint)(alpha*0xFF), 0);
}

/// <summary>
/// Each layer loops over 1000 frames, with scale growing from 1 to zoom_fact. For the first 10% of
/// a loop, the new loop fades in while a copy continuing past zoom_fact fades out, which hides the
/// jump back to scale 1. With zoom 1.05 and counter 1050, loop_fact is 0.05, scale is 1.0025, the
/// fade progress is 50, and the outgoing copy is at 1.0525.
/// </summary>
private void DrawMenuBackground_DrawZoomingLayer(int image_id, float zoom_fact) {
float loop_fact;
float scale;
float alpha;

loop_fact = (DrawMenuBackground_background_counter%1000)/1000f;
scale = 1 + loop_fact*(zoom_fact-1);
alpha = loop_fact > 0.1f ? 1 : blend(0, 1, loop_fact*10*100);

DrawMenuBackground_DrawZoomingLayer_DrawSingleLayer(image_id, scale, alpha);

if(loop_fact < 0.1f) {
alpha = blend(1, 0, loop_fact*10*100);
scale += zoom_fact-1;
DrawMenuBackground_DrawZoomingLayer_DrawSingleLayer(image_id, scale, alpha);
}
}

/// <summary>
/// Draws the two zooming layers and five fog bands, each band lower and faster than the last. It
/// then applies a start-up fade. From frame 360 it adds Sarah's artwork and the title, and from
/// frame 370 a fading white overlay. The artwork's entry and exit follow menu_phase, menu_exit_code
/// and menu_blend.
/// </summary>
private void DrawMenuBackground() {
DrawMenuBackground_DrawZoomingLayer(id_menu_bk, 1.05f);

float x, y, w, h, scaling, sarah_title_blend;
float alpha;

// Outside phase 1 the counter is fixed at 1730, so the background shows its finished state.
int first_menu_frame_count = menu_phase == 1 ? menu_phase_counter : 1730;
int counter = first_menu_frame_count;

// For the first 380 frames the fog scrolls five times faster (1.5 against 0.3).
float intro_speed = counter < 380 ? 1.5f : 0.3f;

y = -26;
DrawMenuBackground_background_counter++;
DrawIntro_DrawFog(DrawMenuBackground_background_counter*0.5f*intro_speed, y, 0x46B5CB9F);

y += 10;
DrawIntro_DrawFog(DrawMenuBackground_background_counter*0.60f*intro_speed, y, 0x59BDD19F);

y += 16;
DrawIntro_DrawFog(DrawMenuBackground_background_counter*0.80f*intro_speed, y, 0x90FFFF9F);

y += 24;
DrawMenuBackground_DrawZoomingLayer(20, 1.1f);
DrawIntro_DrawFog(DrawMenuBackground_background_counter*1.20f*intro_speed, y, 0xB0FFFF9F);

y += 36;
DrawIntro_DrawFog(DrawMenuBackground_background_counter*2.00f*intro_speed, y, 0xD0FFFF9F);

int fadeout_alpha, fadeout_color;
// The upper three colour bytes take fadeout_alpha and the low byte takes fadeout_color. For the
// first 40 frames the low byte is 0xFF while the upper bytes fall 8 per frame to 0 by frame 32.
// After frame 40 the upper bytes are 0 and the low byte falls 1 per frame, reaching 0 at frame
// 295.
if(counter < 40) {
fadeout_alpha = System.Math.Max(0, 255-counter*8);
fadeout_color = 0xFF;
} else {
fadeout_alpha = 0;
fadeout_color = System.Math.Max(0, 255-(counter-40));
}

if(fadeout_color > 0) {
Cx.DrawFlatSquare(0, 0, Canv.MaxX, Canv.MaxY, (uint)((fadeout_alpha<<24)|(fadeout_alpha<<16)|(fadeout_alpha<<8)|fadeout_color));
}

counter -= 360;
if(counter<0) return;

// Goes from 0 to 100 over the ten frames after INTRO_DELAY_MAX_FRAMES. It shrinks the artwork from
// 1.4 to 1, moves it down from y -20 to 90, and straightens its rotation from 0.349 radians (20
// degrees) to 0.
sarah_title_blend = 100*Cx.Clamp((first_menu_frame_count-INTRO_DELAY_MAX_FRAMES)/10f, 0, 1);
scaling = blend(1.4f, 1, sarah_title_blend);
w = Canv.MaxX*scaling;
h = Canv.MaxY*scaling;

if(menu_phase == 1) {
// In phase 1 the entry progress rises 10 per frame after frame 360 and is full at frame 370.
alpha = Cx.Clamp(counter*10, 0, 100);
} else {

// With exit code 0 the progress is 100. Otherwise it is menu_blend*500/MAX_MENU_BLEND capped at
// 100, so it is full at a fifth of the blend. Phase 2 forces 100, and every phase other than 3
// inverts the value. Some phases then hide the artwork completely, depending on the exit code or
// whether starting a game is allowed, and phase 7 always hides it.
if(menu_exit_code == 0) alpha = 100;
else alpha = System.Math.Min(100, menu_blend*500f/MAX_MENU_BLEND);

if(menu_phase == 2) {
alpha = 100;
} else if(menu_phase != 3) {
alpha = 100-alpha;
}

if(menu_phase == 5 ||
menu_phase == 4 ||
menu_phase == 12 ||
menu_phase == 6) {
if(menu_exit_code == 1) alpha = 0;
}

if(menu_phase == 11) {
if(!MenuControls_Update_isGameStartAllowed || menu_exit_code == 1) alpha = 0;
}

if(menu_phase == 7) alpha = 0;
}

if(menu_phase == 1) {
// In phase 1 the artwork first slides in from -w to x 74, then moves on to 140 as the title blend
// completes.
x = blend(blend(-w, 74, alpha), 140, sarah_title_blend);
} else {
x = blend(-w, 140, alpha);
}
y = blend(-20, 90, sarah_title_blend);

scaling = blend(0.34906587f, 0, sarah_title_blend);

Cx.DrawSpriteCropped(21, x, y, w, h,
0, 0, 1920, 1080,
0xFFFFFFFF, scaling, 0, ref DrawMenuBackground_sarah_center);

DrawTitle(alpha);

counter -= 10;
if(counter<0) return;

// The counter here is the frame number minus 370. The white overlay's low byte falls 3 per frame.
// At frame 400 it is 255-90 = 165, and it is gone by frame 455.
fadeout_color = System.Math.Max(0, 255-counter*3);

Cx.DrawFlatSquare(0, 0, Canv.MaxX, Canv.MaxY, 0xFFFFFF00 | (uint)fadeout_color);
}

private void DrawIntro() {
DrawMenuBackground();

// Between frames 520 and 1720, three text lines near the bottom right show for 60 frames and hide
// for 60.
if(Cx.isWithinRange(menu_phase_counter, 520, 1720)) {
float x = Canv.MaxX-150;
float y = Canv.MaxY-110;

if(menu_phase_counter/60%2 == 0) {
for(int i=0; i<3; i++) {
DrawTextWithBlackBorder(id_font_menu, language.Item(24+i), x, y+28*i, 0xFFFFFFFF, 0);
}
}
}
}

private void DrawMenu(float y_base, float y_offset, float blend) {
int menu_i;
for(menu_i=0; menu_i<menu_n_item; menu_i++) {

// Items appear one after another as the blend grows. Item i is shown at clamp(factor - i, 0,
// 1)*100. With 4 items at 30% blend, factor is 2.4, so items 0 and 1 are at 100, item 2 at 40 and
// item 3 at 0. The selected item passes flags 1|8 and the others pass 1|4.
float factor = (blend/MAX_MENU_BLEND)*(menu_n_item*2);
DrawMenuItem(id_font_menu,
menu_item[menu_i],
y_base+menu_i*y_offset,
(int)(Cx.Clamp(factor-menu_i, 0, 1)*100), 1 | (menu_i!=menu_item_selected ? 4 : 8), 0);
}
}

private void DrawMenuMain() {
float y_offset = 32;
// Centres the list on y 204. For example, 4 items give y_base 140.
float y_base = 204-(menu_n_item*(y_offset))/2;
DrawMenu(y_base, y_offset, menu_blend);
}

/// <summary>
/// Right-aligns the title to x 576 at y 16, faded by GetMenuAlphaFade.
/// </summary>
private void DrawMenuTitle(string text) {
float text_w;
const float pady = 16;

text_w = Cx.TextWidth(id_font_menu_text, text, 0);
DrawTextWithBlackBorder(id_font_menu_text, text, 576-text_w, pady, 0xFFE40000 | GetMenuAlphaFade(), 0);
}

/// <summary>
/// Draws a darkened overlay and Keyboard/Controller headers, then one row per item. Each row has
/// the action name at x 64, its key at 192 and its controller button at 288. The binding arrays are
/// indexed i+1.
/// </summary>
private void DrawMenuControls() {
float x, y, keyboard_x, controller_x;
int i, binding_i, menu_n_item_noblank;
uint text_color, color_standard;

uint overlay_color = GetMenuAlphaFade();

Cx.DrawFlatSquare(0, 0, Canv.MaxX, Canv.MaxY, overlay_color/2);

const float control_text_spacing = 20;
const float control_base_x = 64;
const float control_arrow_x = control_base_x+128;
const float control_control_x = control_arrow_x+96;

y = 36-control_text_spacing/2;
x = control_base_x;
keyboard_x = control_arrow_x;
controller_x = control_control_x;
text_color = 0xFFE40000 | overlay_color;
color_standard = 0xA0A0A000 | overlay_color;

DrawTextWithBlackBorder(id_font_menu_small, language.Item(153), keyboard_x-32, y, text_color, 0); // Keyboard
DrawTextWithBlackBorder(id_font_menu_small, language.Item(154), controller_x, y, text_color, 0); // Controller

y += control_text_spacing*2;

if(MenuControls_Update_isGameStartAllowed) {
// Setting these bytes makes the highlighted and normal colours the same white.
color_standard |= 0xFFFFFF00;
text_color |= 0xFFFFFF00;
}

// When starting a game is allowed, the last two items are not listed.
menu_n_item_noblank = menu_n_item-(MenuControls_Update_isGameStartAllowed ? 2 : 0);

for(i=0; i<menu_n_item_noblank; i++) {

uint color = i==menu_item_selected ? text_color : color_standard;
DrawTextWithBlackBorder(0, menu_item[i], x, y, color, 0);

if(i < menu_n_item-2) {
bool isItemBlinking;
binding_i = i+1;
// The selected row's entry in the column being edited hides for 15 frames out of every 30. Only
// that column's entry uses the highlight colour.
isItemBlinking = (MenuControls_Update_isChangingBindingcounter/15)%2 == 0 || i!=menu_item_selected;
if(!MenuControls_Update_isSelectingKeyboard || isItemBlinking) {
string key_name = Cx.Key2String(temp_control_map_keyboard[binding_i]);
color = i==menu_item_selected && MenuControls_Update_isSelectingKeyboard ? text_color : color_standard;
DrawTextWithBlackBorder(0, key_name, keyboard_x, y, color, 0);
}

if(MenuControls_Update_isSelectingKeyboard || isItemBlinking) {
string button_name = Cx.JoystickButtons2String(temp_control_map_joystick[binding_i], isUsing360Pad);
color = i==menu_item_selected && !MenuControls_Update_isSelectingKeyboard ? text_color : color_standard;
DrawTextWithBlackBorder(0, button_name, controller_x, y, color, 0);
}
}

// The row before the last two items gets one and a half times the spacing.
y += control_text_spacing*(i==menu_n_item-3 ? 1.5f : 1);
}
}

/// <summary>
/// Lists the options with labels at x 104 and values at x 224 on 40-pixel rows. Only rows 0 and 1
/// show a value: on or off for music and sound effects, from items 37 and 38.
/// </summary>
private void DrawMenuOptions() {
Cx.DrawFlatSquare(0, 0, Canv.MaxX, Canv.MaxY, GetMenuAlphaFade()/2);

int y_i;
float x, y;
float title_left_padding = 36;
float text_y_shift = -8;

DrawMenuTitle(language.Item(34));

x = 64;
y = title_left_padding+80;

const float right_margin = 160;

int y_base = 40;

float x_right = x+right_margin;

for(y_i=0; y_i<menu_n_item; y_i++) {
uint color = (y_i==menu_item_selected ? 0xFFE40000 : 0xA0A0A000) | GetMenuAlphaFade();
string optionValue;

DrawTextWithBlackBorder(id_font_menu,
menu_item[y_i], x+y_base, y+text_y_shift, color, 0);

optionValue = "";
if(y_i == 0) optionValue = language.Item(sound.isPlayMusicAllowed ? 37 : 38);
if(y_i == 1) optionValue = language.Item(sound.isPlaySoundFXAllowed ? 37 : 38);

DrawTextWithBlackBorder(id_font_menu,
optionValue, x_right, y+text_y_shift, color, 0);

y += y_base;
}
}

/// <summary>
/// Returns 0 until the blend reaches 40%, then ramps up to 255 at about 73%. At 50% it gives
/// (0.1*3)*255 = 76.
/// </summary>
private uint GetMenuAlphaFade() {
float blend;

blend = menu_blend/MAX_MENU_BLEND;
return (uint)(Cx.Clamp((blend-0.4f)*3, 0, 1)*0xFF);
}

/// <summary>
/// Draws five credit lines. The last three use the font id one below id_font_menu and are spaced
/// 60, 60 and 20 pixels.
/// </summary>
private void DrawMenuShowCredits() {
int font_id = id_font_menu;

float x, y;
float y_offset = 40;

Cx.DrawFlatSquare(0, 0, Canv.MaxX, Canv.MaxY, GetMenuAlphaFade()/2);

float title_left_padding = 36;

DrawMenuTitle(language.Item(6));

x = 64;
y = title_left_padding+y_offset;

uint c = 0xFFFFFF00 | GetMenuAlphaFade();
DrawTextWithBlackBorder(font_id, language.Item(90), x, y, c, 0);
y += y_offset;

DrawTextWithBlackBorder(font_id, language.Item(91), x, y, c, 0);
y += y_offset*1.5f;

DrawTextWithBlackBorder(font_id-1, language.Item(92), x, y, c, 0);
y += y_offset*1.5f;

DrawTextWithBlackBorder(font_id-1, language.Item(93), x, y, c, 0);
y += y_offset/2;

DrawTextWithBlackBorder(font_id-1, language.Item(94), x, y, c, 0);
y += y_offset;
}

private void DrawMenuApplyConfirm() {
Cx.DrawFlatSquare(0, 0, Canv.MaxX, Canv.MaxY, GetMenuAlphaFade()/2);

float title_left_padding = 36;

float y_offset = 40;

DrawMenuTitle(language.Item(134));

float x = 64;
// Draws the message at y 156 with the remaining count appended.
float y = title_left_padding+y_offset*3;

// Counts down from 10 to 0, one step every 60 frames, and is clamped at both
// ends.
int message_counter = (int) Cx.Clamp(10-menu_phase_counter/60, 0, 10);
DrawTextWithBlackBorder(id_font_menu, language.Item(135)+message_counter, x, y, 0xFFE40000 | GetMenuAlphaFade(), 0);
}

/// <summary>
/// Draws three rows: the selected resolution as width x height, then fullscreen and filtering as on
/// or off. The third row is followed by a double gap.
/// </summary>
private void DrawMenuGraphics() {
float x, y, label_x, value_x;
int menu_i;
uint item_color;

uint overlay_color = GetMenuAlphaFade();

Cx.DrawFlatSquare(0, 0, Canv.MaxX, Canv.MaxY, overlay_color/2);

const float control_text_spacing = 36;

float title_left_padding = 36;
float text_y_shift = -8;

DrawMenuTitle(language.Item(9));

x = 64;
label_x = x + control_text_spacing;
y = title_left_padding + control_text_spacing*2;

value_x = x+224;

for(menu_i=0; menu_i<menu_n_item; menu_i++) {

item_color = (menu_i == menu_item_selected ? 0xFFE40000 : 0xA0A0A000) | overlay_color;
DrawTextWithBlackBorder(id_font_menu_small,
menu_item[menu_i],
label_x, y+text_y_shift,
item_color, 0);

string option_value = "";
if(menu_i == 0) {
option_value = MenuGraphics_ResAvailableWidth[MenuGraphics_ResSelected] + "x" + MenuGraphics_ResAvailableHeight[MenuGraphics_ResSelected];
}
if(menu_i == 1) {
option_value = language.Item(MenuGraphics_isFullscreen ? 37 : 38);
}
if(menu_i == 2) {
option_value = language.Item(MenuGraphics_isFiltered ? 37 : 38);
}

DrawTextWithBlackBorder(id_font_menu_small, option_value,
value_x, y+text_y_shift,
item_color, 0);

y += control_text_spacing*(menu_i==2 ? 2 : 1);
}
}

private void DrawMenuDeleteSaveConfirm() {
int i;

float x, y;
float y_offset = 40;

float title_left_padding = 36;

DrawMenuTitle(language.Item(19));

x = 64;
y = title_left_padding+y_offset*2;

int font_id;
font_id = id_font_menu_small;
for(i=0; i<3; i++) {
DrawTextWithBlackBorder(font_id, language.Item(20+i), x, y, 0xFFFFFF00 | GetMenuAlphaFade(), 0);
y += y_offset;
// The third line switches to font id 4.
if(i == 1) font_id = 4;
}
}

/// <summary>
/// When isOverMovingPlate is true, the batch is shifted from x -1920 to 0 as menu_blend grows. The
/// translation is applied after the screen matrix.
/// </summary>
private void DrawMenuBegin(bool isOverMovingPlate) {
if(!isOverMovingPlate) {
Cx.SpriteDrawBegin(ref Cx.spriteBatch_matrix, 1, false);
return;
}

float x = blend(-1920, 0, menu_blend*100/MAX_MENU_BLEND);

Matrix.CreateTranslation(x, 0, 0, out DrawMenuBegin_translation);
Matrix.Multiply(ref Cx.spriteBatch_matrix, ref DrawMenuBegin_translation, out DrawMenuBegin_matrix);
Cx.SpriteDrawBegin(ref DrawMenuBegin_matrix, 1, false);
}

private void DrawMenuEnd() {
Cx.SpriteDrawEnd();
}

private void DrawMenuTips() {
int text_y, text_x;
int padding = 32;
int text_x_anchor = Canv.MaxX-64;
int text_y_anchor = 324-padding;
int text_id, key_id;
string tip;

// Zero until the blend reaches 80%, then rises to 255 at the full blend.
uint alpha = (uint)Math.Max(0, (menu_blend/MAX_MENU_BLEND-0.8f)*0xFF*5);

text_y = text_y_anchor;

// Draws up to two key hints, right-aligned to MaxX-64 by subtracting their text width. The first
// is skipped in phase 9 and on the credits page. The second is skipped in phase 3 and is drawn 32
// pixels higher when the first was drawn. In phase 10 the first hint sits at x 64 and the second
// appears only after LEVEL_COMPLETED_DELAY_FRAMES.
if(menu_phase != 9 && menu_phase != MENU_SHOW_CREDITS) {
text_id = menu_phase == 10 ? id_mitavan_logo :
(menu_phase == 6 && menu_item_selected < 3) ||
(menu_phase == 12 && menu_item_selected < 2) ||
(menu_phase == 11 && menu_item_selected < menu_n_item-2 && !MenuControls_Update_isGameStartAllowed) ?
id_save_statue : 11;
text_x = menu_phase == 10 ? 64 : text_x_anchor;
key_id = menu_phase == 10 ? 7 : menu_phase == 5 ? 8 : 5;

tip = Cx.Key2String(control_map_keyboard[key_id]).ToUpper() + " - " + language.Item(text_id);

DrawTextWithBlackBorder(id_font_menu_small, tip, text_x-Cx.TextWidth(id_font_menu_small, tip, 0), text_y-4, 0xFFE40000 | alpha, 0);
text_y -= 32;
}

if(menu_phase != 3) {
text_id = menu_phase == 10 ? menu_phase_counter > LEVEL_COMPLETED_DELAY_FRAMES ? 7 : -1 : 12;

if(text_id >= 0) {
tip = Cx.Key2String(control_map_keyboard[ 6]).ToUpper() + " - " + language.Item(text_id);

DrawTextWithBlackBorder(id_font_menu_small, tip, text_x_anchor-Cx.TextWidth(id_font_menu_small, tip, 0), text_y-4, 0xFFE40000 | alpha, 0);
}
}
}

private void DrawWhiteFadeForMenuExit() {
float flash_fact = 0;

// The flash applies only while an exit with code 1 is running. In phases 5, 11, or 4 without a
// continue, it falls from 1 to 0 over the whole blend. In phase 3 with item 0 and a continue
// available, it stays full until 5% and fades out by 10%. At 7.5% it is 0.5.
if(menu_exit_counter != 0 && menu_exit_code == 1) {

if(menu_phase == 5 || (menu_phase == 4 && !isContinueGameAllowed() || menu_phase == 11)) {
flash_fact = blend(1, 0, menu_blend*100/MAX_MENU_BLEND);
}

if(menu_phase == 3 && menu_item_selected == 0 && isContinueGameAllowed()) {
float time_perc = menu_blend*100/MAX_MENU_BLEND;
flash_fact = blend(1, 0, Cx.Clamp((time_perc-5)*20, 0, 100));
}
}

if(flash_fact != 0) {
DrawWhiteFade(flash_fact);
}
}

private void DrawTrophyBadge(int i, float x, float y, uint alpha) {
Cx.DrawSprite(6, x, y, DrawTrophyIcon_SIZE, DrawTrophyIcon_SIZE,
(isTrophyWon(i) ? 0xFF800000 : 0x90909000) | alpha, 0);
}

/// <summary>
/// Lists trophies on 24-pixel rows, each with a full-alpha badge followed by its name.
/// </summary>
private void DrawMenuShowTrophies() {
float x, y;
float y_offset = 24;
int i;

Cx.DrawFlatSquare(0, 0, Canv.MaxX, Canv.MaxY, GetMenuAlphaFade()/2);

float title_left_padding = 36;
float text_y_shift = -6;

DrawMenuTitle(language.Item(8).ToUpper());

x = 64;
y = title_left_padding;

for(i=0; i<menu_n_item; i++) {
DrawTrophyBadge(i, x, y, 0xFF);

DrawTextWithBlackBorder(0, menu_item[i],
x+y_offset, y+text_y_shift,
i==menu_item_selected ? 0xFFE400FF : 0xA0A0A0FF, 0);
y += y_offset;
}

}

/// <summary>
/// Shows the selected entry's picture (sprite 51 + index) at x 324 beside the item list. Below the
/// list it shows the entry's description wrapped to 232 pixels, followed by extra lines that depend
/// on the entry's 1-based number.
/// </summary>
private void DrawMenuNewGamePlus() {
float x, y, picture_x, h;
int i, item_number, font_id;

uint overlay_color = GetMenuAlphaFade();

Cx.DrawFlatSquare(0, 0, Canv.MaxX, Canv.MaxY, overlay_color/2);

const float control_text_spacing = 24;
const float item_w = 256;
const float item_h = 200;
const int description_width = 232;

float title_left_padding = 36;
float text_y_shift = -6;

DrawMenuTitle(language.Item(4));

y = title_left_padding+44;

picture_x = 576-item_w+4;

// Detected by comparing text. When it matches, the picture is dimmed and sprite 58 is drawn over
// it.
bool isHideAlternative = language.Item(23) == menu_item[menu_item_selected];

Cx.DrawSprite(51+menu_item_selected, picture_x, y, item_w, item_h, (isHideAlternative ? 0x50505000 : 0xFFFFFF00) | overlay_color, 0);
if(isHideAlternative) Cx.DrawSprite(58, picture_x, y, item_w, item_h, 0xFFFFFF00 | overlay_color, 0);

x = 64;
y = title_left_padding;

for(i=0; i<menu_n_item; i++) {
DrawTextWithBlackBorder(id_font_menu_small,
menu_item[i],
x, y+text_y_shift,
(i == menu_item_selected ? 0xFFE40000 : 0xD0D0D000) | overlay_color, 0);
y += control_text_spacing;
}

y += 16;
h = 16;

font_id = 0;

y = DrawDescMultiLine(language.Item(110+menu_item_selected), x, y, 16, 0xB0B0B000 | overlay_color, description_width);
item_number = menu_item_selected+1;

if(item_number >= 4) DrawTextWithBlackBorder(font_id, language.Item(120), x, y, 0x60FF6000 | overlay_color, 0);
// Entries 4 and up put item 120 at the left. Entries above 2 put item 121 or 122 half the
// description width to the right on the same row. Entry 6 adds two more lines and entry 7 adds
// one.
x += description_width/2;

if(item_number > 2) {
DrawTextWithBlackBorder(
font_id, language.Item(item_number == 7 ? 122 : 121),
x, y,
0xFF606000 | overlay_color, 0);
y += h;

if(item_number == 6) for(i=0; i<2; i++) {
DrawTextWithBlackBorder(
font_id, language.Item(123+i),
x, y,
0xFF606000 | overlay_color, 0);
y += h;
}

if(item_number == 7) DrawTextWithBlackBorder(
font_id, language.Item(125),
x, y,
0xFF606000 | overlay_color, 0);
}
}

/// <summary>
/// Builds the longest run of whole words narrower than max_width by growing the prefix one space at
/// a time. It draws that run, then recurses on the rest one row lower, and returns the y below the
/// last line. For example, if "aa bb" fits and "aa bb cc" does not, it draws "aa bb" and recurses
/// with "cc". After the last word fits, start is Length+1, so the recursion stops.
/// </summary>
private float DrawDescMultiLine(string desc, float x, float y, float y_spacing, uint color, int max_width) {
string line, part;
bool is_line_complete;

int start = 0;
line = "";

is_line_complete = false;
do {
int word_end = desc.IndexOf(" ", start);
if(word_end < 0) {
word_end = desc.Length;
is_line_complete = true;
}

part = desc.Substring(0, word_end);
if(Cx.TextWidth(0, part, 0) < max_width) {
line = part;
start = word_end+1;
} else {
is_line_complete = true;
}
} while(!is_line_complete);

DrawTextWithBlackBorder(0, line, x, y, color, 0);
if(start < desc.Length) return DrawDescMultiLine(desc.Substring(start), x, y+y_spacing, y_spacing, color, max_width);

return y+y_spacing;
}
		void DrawTrophy()
		{
			int s, w;
			int text_id = -1;
			DrawTrophy_counter += 1;
			int n = DrawTrophy_counter;
			if (n > DrawTrophy_counter)
			{
				DrawTrophy_n = -1;
			}
			// A negative trophy index means no pop-up is showing.
			if (DrawTrophy_n < 0)
			{
				return;
			}

			// Each trophy has two text rows in a row: the title at text_id and the message at text_id + 1.
			text_id = 66 + DrawTrophy_n * 2; // row of message
			string title = language.Item(text_id).ToUpper();
			string message = language.Item(text_id + 1);

			// The box is the title width plus five half-icons wide, right-aligned to x 576 at y
			// 110. It has a 3-pixel frame and a fill at half alpha. The badge, title and wrapped
			// message sit inside it.
			s = DrawTrophyIcon_SIZE / 2;
			w = Cx.TextWidth(0, title, 0) + s * 5;
			int x = 576 - w;
			int y = 110;
			const int h = 90;
			const int t = 3;
			// Fades in 3 per frame and is full at frame 85. From frame 180 on, it uses
			// (SHOW_TROPHY_DELAY_FRAMES - n)*3, clamped to 0..255. At n = 30, alpha is 90.
			byte alpha = (byte)Math.Min(255, (n < 180 ? n * 3 :
				Math.Max(0, (SHOW_TROPHY_DELAY_FRAMES - n) * 3)));
			uint color = (uint)0xffffff00 + alpha; // White with alpha
			Cx.DrawFlatSquare(x, y, w, t, alpha);
			Cx.DrawFlatSquare(x, y + h - t, w, t, alpha);
			Cx.DrawFlatSquare(x, y + t, t, h - t * 2, alpha);
			Cx.DrawFlatSquare(x + w - t, y + t, t, h - t * 2, alpha);
			Cx.DrawFlatSquare(x + t, y + t, w - t * 2, h - t * 2, (uint)(alpha / 2));

			x += s;
			y += s;
			DrawTrophyBadge(DrawTrophy_n, x, y, alpha);

			y -= 6; // Adjust Y for text align to the top
			DrawTextWithBlackBorder(0,
				title, x + s * 3, y, 0xffe40000 | alpha, 0);

			float message_y = y + s * 3;
			DrawDescMultiLine(message, x, message_y, 16, color, (int)(w - s * 2));
		}

		/// <summary>
		/// Repeats the text every text_w pixels, starting at x_base - text_w and stopping once past
		/// MaxX.
		/// </summary>
		void DrawMenuTrialPromo_DrawLineOfText(float x_base, float y, float text_w,
			string text, uint color)
		{
			float x;
			x = x_base;
			do
			{
				x -= text_w;
			} while (x >= 0);
			x = x_base - text_w;
			while (x < Canv.MaxX)
			{
				DrawTextWithBlackBorder(1,
					text, x, y,
						color,
						0);

				x += text_w;
			}
		}

		void DrawMenuTrialPromo()
		{
			int w, h;
			float y = 0;
			int ctr = menu_phase_counter;
			// Cycles through four panels of 240 frames each, choosing sprite 23+br_id and text
			// item 58+br_id. Alpha rises 20 per frame at the start of a panel and falls 20 per
			// frame near its end. At counter 250 the panel is 1 and alpha is 200.
			int br_id = (ctr / 240) % 4;
			ctr %= 240;
			uint color = 0xffffff00 | (uint)(ctr < 120 ? Cx.Clamp(ctr * 20, 0, 255) : Cx.Clamp((240 - ctr) * 20, 0, 255));

			// logo
			DrawMenuTitle(language.Item(id_mitavan_logo));

			w = Canv.MaxX;
			h = 240;
			y = Canv.MaxY / 2 - h / 2;

			Cx.DrawSprite(23 + br_id, 0, y, w, h, color, 0);

			string text = 
				language.Item(58 + br_id);
			float text_w =
				Cx.TextWidth(1, text, 0) + 16;

			y = Canv.MaxY / 2 - h / 2 + 14;

			// The two rows scroll in opposite directions at half a pixel per frame.
			DrawMenuTrialPromo_DrawLineOfText(
					-ctr * 0.5f,
					y,
					text_w,
					text,
					color
					);


			y = Canv.MaxY / 2 + h / 2 - 58;

			DrawMenuTrialPromo_DrawLineOfText(
					ctr * 0.5f,
					y,
					text_w,
					text, color
					);



			 Cx.DrawSprite(id_trial_overlay, 0, Canv.MaxY / 2 - h / 2, w, h, color, 0);
		}

		/// <summary>
		/// This is called when the game should draw itself.
		/// </summary>
		/// <param name="gameTime">Provides a snapshot of timing values.</param>
		protected override void Draw (GameTime gameTime)
		{
			frame_counter ++;

			Cx.Clear3d(0xffffffff);

			// Values above NO_GAME mean a game is running.
			if (game_phase > NO_GAME)
			{	// inside the game
				DrawScreen();
			}
			else
			{
				// Menus use up to three batches: the background, the page, then the tips and exit
				// flash. The logo and intro screens use only the first.
				DrawMenuBegin(false);
				if (menu_phase == MENU_SHOW_LOGO)
				{
					DrawLogoIntro();
				}
				else if (menu_phase == MENU_INTRO)
				{
					DrawIntro();
				}
				else
				{
					DrawMenuBackground();
				}
				DrawMenuEnd();

				if (menu_phase != MENU_INTRO
					&& menu_phase != MENU_SHOW_LOGO)
				{
					DrawMenuBegin(false);


					if (menu_phase == MENU_MAIN)
					{
						DrawMenuMain();
					}
					else if (menu_phase == MENU_SHOW_TROPHIES)
					{
						DrawMenuShowTrophies();
					}
					else if (menu_phase == MENU_TRIAL_PROMO)
					{
						DrawMenuTrialPromo();
					}
					else if (menu_phase == MENU_CONTROLS)
					{
						DrawMenuControls();
					}
					else if (menu_phase == MENU_OPTIONS)
					{
						DrawMenuOptions();
					}
					else if (menu_phase == MENU_SHOW_CREDITS)
					{
						DrawMenuShowCredits();
					}
					else if (menu_phase == MENU_DELETE_SAVE_CONFIRM)
					{
						DrawMenuDeleteSaveConfirm();
					}
					else if (menu_phase == MENU_NEWGAME_PLUS)
					{
						DrawMenuNewGamePlus();
					}
					else if (menu_phase == MENU_GRAPHICS)
					{
						DrawMenuGraphics();
					}
					else if (menu_phase == MENU_APPLY_CONFIRM)
					{
						DrawMenuApplyConfirm();
					}
					DrawMenuEnd();


					DrawMenuBegin(false);


					DrawMenuTips();

					DrawWhiteFadeForMenuExit();

					DrawMenuEnd();
				}
				
			}
			// Trophy pop-ups, info text, pause and the black bars beside the virtual screen are drawn
			// last, on top of both the game and the menu.
			Cx.SpriteDrawBegin(ref Cx.spriteBatch_matrix, 1, true);
			DrawTrophy();
			// Info text is drawn and updated only while it is not empty.
			if (DrawInfoText_text.CompareTo("") != 0)
			{
				DrawInfoText();
				UpdateOverlayText();
			}
			
			if (Cx.Pause)
			{
				DrawPause();
			}
			DrawFullscreenMask();
			Cx.SpriteDrawEnd();

			base.Draw(gameTime);
		}
#endregion
}

}
