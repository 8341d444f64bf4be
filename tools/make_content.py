#!/usr/bin/env python3
"""Writes the game's placeholder content into OUT_DIR (the program's Content folder).

usage: python3 tools/make_content.py OUT_DIR

Every texture, sound effect and song the game loads becomes an .xnb file: a one-pixel white
texture, a short silent sound, a song that points at the one silent .ogg. The five font sheets
font_wendy_1..5 are drawn from the pixel font below, with their .fnt text layouts. The castle maps
map/map_00..05 are made from their plain sources, Content/map/map_0N.txt.
Standard library only.
"""

import os
import shutil
import struct
import sys

HERE = os.path.dirname(os.path.abspath(__file__))
SILENCE_OGG = os.path.join(HERE, "..", "Content", "sound", "music", "silence.ogg")
MAP_SOURCE = os.path.join(HERE, "..", "Content", "map", "map_0%d.txt")

# ---------------------------------------------------------------------------------------------
# Names, as the game builds them. Castles 0..5, new game modes 1..7.

CASTLES = range(0, 6)
NEWGAMES = range(1, 8)


def enemy_frames(prefix):
    # MainPRG.ContentAndMenus.cs LoadGameData_LoadEnemy: frames prefix_1..prefix_n; ghosts have 5, others 4
    # (ENEMY_GHOST_N_ANIM_FRAMES, ENEMY_N_ANIM_FRAMES).
    n = 5 if prefix.endswith("ghost") else 4
    return [prefix + "_" + str(f + 1) for f in range(n)]


def texture_names():
    t = []
    # Canv.cs InitScreen: texture[f].Load("font_wendy_" + (f+1)), f < MAX_FONT (5).
    # Drawn from the pixel font, not blank (see FONT_NAMES).
    # MainPRG.ContentAndMenus.cs LoadContent: logo, portrait, menu backgrounds, controls, base tile.
    t += ["image/mitavan", "image/sarah_1"]
    t += ["image/menu_bk_" + str(k + 1) for k in range(4)]
    t += ["image/controls", "image/base_tile"]
    # MainPRG.ContentAndMenus.cs LoadContent: "image/level_intro_" + k, k = 1..5; LoadGameData reloads the
    # same names for actual_castle > 0.
    t += ["image/level_intro_" + str(k) for k in range(1, 6)]
    # MainPRG.ContentAndMenus.cs LoadContent: "image/newgameplus_" + k, k = 1..7, and the locked picture.
    t += ["image/newgameplus_" + str(k) for k in NEWGAMES]
    t += ["image/newgameplus_locked"]
    # MainPRG.ContentAndMenus.cs LoadContent: pad buttons, trial promo (trial_promo_1..4), trophy plate, dot.
    t += ["image/button_A", "image/button_B", "image/button_X", "image/button_Y"]
    t += ["image/trial_promo_overlay"]
    t += ["image/trial_promo_" + str(k + 1) for k in range(4)]
    t += ["image/trophy_info_plate", "image/empty_dot"]
    # MainPRG.GamePhases.cs LoadTitle: "image/title_" + new_game_offset: 0, the best mode completed + 1
    # (2..7) or the instant save's mode (1..7); MainPRG.Update.cs BeginGame: "image/title_" +
    # actual_newgame (1..7).
    t += ["image/title_" + str(k) for k in range(0, 8)]
    # MainPRG.Update.cs BeginGame_InitSavedData: "image/sarah_" + actual_newgame. 1..7 from the
    # menus; Continue reads the instant save's mode (MainPRG.Update.cs MenuMain_ProcessCommand),
    # which stays 0 until a save statue writes it, so sarah_0 as well.
    t += ["image/sarah_" + str(k) for k in range(0, 8)]
    # MainPRG.ContentAndMenus.cs LoadGameData: numbers and level.
    t += ["image/health", "image/chara_level", "image/num_large", "image/num_medium",
          "image/num_small"]
    # MainPRG.ContentAndMenus.cs LoadGameData: enemies through LoadGameData_LoadEnemy, and the arrow.
    for p in ["skeleton", "phantom_armour", "fatty", "fire_elemental", "flame", "bomberbeast",
              "bomb"]:
        t += enemy_frames("image/enemy_" + p)
    t += ["image/enemy_arrow"]
    for p in ["archer", "zombie", "bat", "demonette", "ghost"]:
        t += enemy_frames("image/enemy_" + p)
    # MainPRG.ContentAndMenus.cs LoadGameData: single pictures.
    t += ["image/enemy_stalactite", "image/enemy_spikes", "image/save_statue", "image/level_up",
          "image/trigger", "image/particle_hit", "image/particle_smoke", "image/particle_snow",
          "image/particle_water", "image/particle_fire", "image/particle_save_statue_sparkle",
          "image/enemy_lilith", "image/king"]
    # MainPRG.ContentAndMenus.cs LoadGameData: throwables by castle (<= 1, 2, 3, 4, else).
    t += ["image/throwable_chair_left", "image/throwable_chair_right", "image/throwable_clock",
          "image/throwable_table", "image/throwable_wardrobe"]
    for m in ["crystal", "stone", "statue", "skull"]:
        t += ["image/throwable_" + m + "_" + s
              for s in ["small_1", "small_2", "medium", "large", "huge"]]
    # MainPRG.ContentAndMenus.cs LoadGameData: water and lava.
    t += ["image/water_1", "image/water_2", "image/lava"]
    # MainPRG.ContentAndMenus.cs LoadGameData: castle < 5 level_completed, else "image/game_completed_" +
    # (actual_newgame == 7 ? "good" : "bad"); then game over, corners, pick sign, heart, cursor.
    t += ["image/level_completed", "image/game_completed_good", "image/game_completed_bad"]
    t += ["image/game_over", "image/screen_corners", "image/pick_sign", "image/heart",
          "image/castle_map_cursor"]
    # MainPRG.ContentAndMenus.cs LoadGameData: "map/tile" + Math.Max(1, actual_castle).
    t += sorted(set("map/tile" + str(max(1, c)) for c in CASTLES))
    # MainPRG.ContentAndMenus.cs LoadGameData: lantern; walls by castle (<= 1, 2, 3, 4, else); castle <= 1
    # pictures, castle 2 crab walls.
    t += ["image/lantern"]
    t += ["image/door_inside", "image/glowing_crystals", "image/wall_grass", "image/wall_lava",
          "image/wall_skull"]
    t += ["image/pictures", "image/crab_walls"]
    # MainPRG.GamePhases.cs LoadMapBackground: cn = Math.Max(1, actual_castle); 1 picture for cn 1 and 3,
    # else 3: "image/bk_" + cn + "_" + (i + 1).
    for cn in sorted(set(max(1, c) for c in CASTLES)):
        n = 1 if cn in (1, 3) else 3
        t += ["image/bk_" + str(cn) + "_" + str(i + 1) for i in range(n)]
    # MainPRG.ContentAndMenus.cs LoadGameData: castles 4 and 0 draw the flat boss picture.
    t += ["boss/enemy_boss_4"]
    # MainPRG.ContentAndMenus.cs LoadBossModel: castle 5 loads the knight boss head.
    t += ["image/enemy_knight_boss_head"]
    return list(dict.fromkeys(t))      # sarah_1 comes twice


def sound_names():
    s = []
    # MainPRG.ContentAndMenus.cs LoadSounds (every sound.LoadSoundFX, loops expanded).
    s += ["sound/mitavan"]
    s += ["sound/fx/" + n for n in ["menu_move", "menu_OK", "menu_LOCKED", "menu_BACK",
                                    "level_up", "enemy_bounce_A", "enemy_bounce_B",
                                    "sarah_die"]]
    s += ["sound/fx/sarah_wound_" + str(k + 1) for k in range(3)]
    s += ["sound/fx/sarah_throw_" + str(k + 1) for k in range(3)]
    s += ["sound/fx/sarah_jump_" + str(k + 1) for k in range(3)]
    s += ["sound/fx/sarah_step", "sound/fx/ambush"]
    s += ["sound/fx/heart_generated_" + str(k + 1) for k in range(2)]
    s += ["sound/fx/sword_hitting_" + str(k + 1) for k in range(3)]
    s += ["sound/fx/" + n for n in ["level_result_stonk", "level_result_tick", "game_saved",
                                    "crystal_broken", "zombie_impact", "bomb_explosion",
                                    "enemy_impact_when_thrown", "knight_parries",
                                    "heart_taken"]]
    s += ["sound/fx/combo_" + str(k + 1) for k in range(5)]
    s += ["sound/fx/" + n for n in ["arrow_thrown", "trigger_activated", "stalactite_breaks",
                                    "enemy_charging"]]
    s += ["sound/fx/demonette_help_" + str(k + 1) for k in range(3)]
    s += ["sound/fx/" + n for n in ["boss_step_1", "boss_step_2", "tile_explosion", "flames",
                                    "boss_lava_attack", "king_voice"]]
    s += ["sound/fx/zombie_teleport_" + str(k + 1) for k in range(2)]
    return s


def song_names():
    m = []
    # MainPRG.ContentAndMenus.cs LoadSounds: start and intro.
    m += ["sound/music/start", "sound/music/intro"]
    # MainPRG.ContentAndMenus.cs LoadGameData: "sound/music/ingame_" + actual_castle for castle > 0; boss.
    m += ["sound/music/ingame_" + str(c) for c in CASTLES if c > 0]
    m += ["sound/music/boss"]
    return m


# Canv.cs InitScreen: LoadBMFont(f, "font_wendy_" + (f+1) + ".fnt") and its sheet texture.
FONT_NAMES = ["font_wendy_" + str(f + 1) for f in range(5)]

# ---------------------------------------------------------------------------------------------
# Pixel font, ASCII 32..126. Each glyph is 5 columns; rows top to bottom, space separated
# ('#' set). Rows 0..6 hold capitals (baseline under row 6), rows 7..8 the descenders.

GLYPHS = [
    "",                                                             # space
    "..#.. ..#.. ..#.. ..#.. ..#.. ..... ..#..",                    # !
    ".#.#. .#.#.",                                                  # "
    ".#.#. .#.#. ##### .#.#. ##### .#.#. .#.#.",                    # #
    "..#.. .#### #.#.. .###. ..#.# ####. ..#..",                    # $
    "##... ##..# ...#. ..#.. .#... #..## ...##",                    # %
    ".##.. #..#. #.#.. .#... #.#.# #..#. .##.#",                    # &
    "..#.. ..#.. .#...",                                            # '
    "...#. ..#.. .#... .#... .#... ..#.. ...#.",                    # (
    ".#... ..#.. ...#. ...#. ...#. ..#.. .#...",                    # )
    "..... ..#.. #.#.# .###. #.#.# ..#..",                          # *
    "..... ..#.. ..#.. ##### ..#.. ..#..",                          # +
    "..... ..... ..... ..... ..... .##.. ..#.. .#...",              # ,
    "..... ..... ..... #####",                                      # -
    "..... ..... ..... ..... ..... .##.. .##..",                    # .
    "....# ....# ...#. ..#.. .#... #.... #....",                    # /
    ".###. #...# #..## #.#.# ##..# #...# .###.",                    # 0
    "..#.. .##.. ..#.. ..#.. ..#.. ..#.. .###.",                    # 1
    ".###. #...# ....# ...#. ..#.. .#... #####",                    # 2
    "##### ...#. ..#.. ...#. ....# #...# .###.",                    # 3
    "...#. ..##. .#.#. #..#. ##### ...#. ...#.",                    # 4
    "##### #.... ####. ....# ....# #...# .###.",                    # 5
    "..##. .#... #.... ####. #...# #...# .###.",                    # 6
    "##### ....# ...#. ..#.. .#... .#... .#...",                    # 7
    ".###. #...# #...# .###. #...# #...# .###.",                    # 8
    ".###. #...# #...# .#### ....# ...#. .##..",                    # 9
    "..... .##.. .##.. ..... .##.. .##..",                          # :
    "..... .##.. .##.. ..... .##.. ..#.. .#...",                    # ;
    "...#. ..#.. .#... #.... .#... ..#.. ...#.",                    # <
    "..... ..... ##### ..... #####",                                # =
    ".#... ..#.. ...#. ....# ...#. ..#.. .#...",                    # >
    ".###. #...# ....# ...#. ..#.. ..... ..#..",                    # ?
    ".###. #...# ....# .##.# #.#.# #.#.# .###.",                    # @
    ".###. #...# #...# ##### #...# #...# #...#",                    # A
    "####. #...# #...# ####. #...# #...# ####.",                    # B
    ".###. #...# #.... #.... #.... #...# .###.",                    # C
    "###.. #..#. #...# #...# #...# #..#. ###..",                    # D
    "##### #.... #.... ####. #.... #.... #####",                    # E
    "##### #.... #.... ####. #.... #.... #....",                    # F
    ".###. #...# #.... #.### #...# #...# .####",                    # G
    "#...# #...# #...# ##### #...# #...# #...#",                    # H
    ".###. ..#.. ..#.. ..#.. ..#.. ..#.. .###.",                    # I
    "..### ...#. ...#. ...#. ...#. #..#. .##..",                    # J
    "#...# #..#. #.#.. ##... #.#.. #..#. #...#",                    # K
    "#.... #.... #.... #.... #.... #.... #####",                    # L
    "#...# ##.## #.#.# #.#.# #...# #...# #...#",                    # M
    "#...# #...# ##..# #.#.# #..## #...# #...#",                    # N
    ".###. #...# #...# #...# #...# #...# .###.",                    # O
    "####. #...# #...# ####. #.... #.... #....",                    # P
    ".###. #...# #...# #...# #.#.# #..#. .##.#",                    # Q
    "####. #...# #...# ####. #.#.. #..#. #...#",                    # R
    ".#### #.... #.... .###. ....# ....# ####.",                    # S
    "##### ..#.. ..#.. ..#.. ..#.. ..#.. ..#..",                    # T
    "#...# #...# #...# #...# #...# #...# .###.",                    # U
    "#...# #...# #...# #...# #...# .#.#. ..#..",                    # V
    "#...# #...# #...# #.#.# #.#.# #.#.# .#.#.",                    # W
    "#...# #...# .#.#. ..#.. .#.#. #...# #...#",                    # X
    "#...# #...# #...# .#.#. ..#.. ..#.. ..#..",                    # Y
    "##### ....# ...#. ..#.. .#... #.... #####",                    # Z
    ".###. .#... .#... .#... .#... .#... .###.",                    # [
    "#.... #.... .#... ..#.. ...#. ....# ....#",                    # backslash
    ".###. ...#. ...#. ...#. ...#. ...#. .###.",                    # ]
    "..#.. .#.#. #...#",                                            # ^
    "..... ..... ..... ..... ..... ..... #####",                    # _
    ".#... ..#..",                                                  # `
    "..... ..... .###. ....# .#### #...# .####",                    # a
    "#.... #.... #.##. ##..# #...# #...# ####.",                    # b
    "..... ..... .###. #.... #.... #...# .###.",                    # c
    "....# ....# .##.# #..## #...# #...# .####",                    # d
    "..... ..... .###. #...# ##### #.... .###.",                    # e
    "..##. .#..# .#... ###.. .#... .#... .#...",                    # f
    "..... ..... .#### #...# #...# #...# .#### ....# .###.",        # g
    "#.... #.... #.##. ##..# #...# #...# #...#",                    # h
    "..#.. ..... .##.. ..#.. ..#.. ..#.. .###.",                    # i
    "...#. ..... ..##. ...#. ...#. ...#. ...#. #..#. .##..",        # j
    "#.... #.... #..#. #.#.. ##... #.#.. #..#.",                    # k
    ".##.. ..#.. ..#.. ..#.. ..#.. ..#.. .###.",                    # l
    "..... ..... ##.#. #.#.# #.#.# #...# #...#",                    # m
    "..... ..... #.##. ##..# #...# #...# #...#",                    # n
    "..... ..... .###. #...# #...# #...# .###.",                    # o
    "..... ..... ####. #...# #...# #...# ####. #.... #....",        # p
    "..... ..... .#### #...# #...# #...# .#### ....# ....#",        # q
    "..... ..... #.##. ##..# #.... #.... #....",                    # r
    "..... ..... .#### #.... .###. ....# ####.",                    # s
    ".#... .#... ###.. .#... .#... .#..# ..##.",                    # t
    "..... ..... #...# #...# #...# #..## .##.#",                    # u
    "..... ..... #...# #...# #...# .#.#. ..#..",                    # v
    "..... ..... #...# #...# #.#.# #.#.# .#.#.",                    # w
    "..... ..... #...# .#.#. ..#.. .#.#. #...#",                    # x
    "..... ..... #...# #...# #...# #...# .#### ....# .###.",        # y
    "..... ..... ##### ...#. ..#.. .#... #####",                    # z
    "...#. ..#.. ..#.. .#... ..#.. ..#.. ...#.",                    # {
    "..#.. ..#.. ..#.. ..#.. ..#.. ..#.. ..#..",                    # |
    ".#... ..#.. ..#.. ...#. ..#.. ..#.. .#...",                    # }
    "..... ..... .#... #.#.# ...#.",                                # ~
]
GLYPH_W = 5
GLYPH_H = 9
FIRST_CHAR = 32

# Pixel size (x, y) per font, as the fonts are used: font 0 for the small lists and wrapped
# descriptions (rows 14..24 apart, controls columns 96..128 wide), font 1 for hints and the
# New Game+ list (rows 24 apart), font 2 for the menus (rows 32..40 apart, options names within
# 120), font 3 for titles and level results (rows 32..52 apart), font 4 for the delete-save
# warning line (among font 1 lines 40 apart).
FONT_SCALE = [(1, 1), (2, 2), (2, 3), (3, 4), (2, 2)]
CELL_PAD = 2          # empty texels around each glyph in the sheet, so filtering bleeds nothing
SHEET_COLUMNS = 16


def build_font(scale):
    """Returns (width, height, rgba bytes, .fnt text lines without the header)."""
    sx, sy = scale
    gw, gh = GLYPH_W * sx, GLYPH_H * sy
    cw, ch = gw + CELL_PAD, gh + CELL_PAD
    rows = (len(GLYPHS) + SHEET_COLUMNS - 1) // SHEET_COLUMNS
    w, h = SHEET_COLUMNS * cw + CELL_PAD, rows * ch + CELL_PAD
    # Transparent texels are white too, so linear filtering keeps the edges white.
    px = bytearray(b"\xff\xff\xff\x00" * (w * h))
    chars = []
    for i, g in enumerate(GLYPHS):
        x0 = CELL_PAD + (i % SHEET_COLUMNS) * cw
        y0 = CELL_PAD + (i // SHEET_COLUMNS) * ch
        for r, row in enumerate(g.split()):
            for c, bit in enumerate(row):
                if bit != "#":
                    continue
                for yy in range(sy):
                    for xx in range(sx):
                        o = ((y0 + r * sy + yy) * w + x0 + c * sx + xx) * 4
                        px[o + 3] = 0xff
        chars.append("char id=%d x=%d y=%d width=%d height=%d xoffset=0 yoffset=0 "
                     "xadvance=%d page=0" % (FIRST_CHAR + i, x0, y0, gw, gh,
                                             (GLYPH_W + 1) * sx))
    return w, h, bytes(px), chars


def font_fnt(name, scale):
    sx, sy = scale
    w, h, _, chars = build_font(scale)
    # Canv.LoadBMFont: line 2 holds lineHeight as its second token, line 4 "chars count=N",
    # then one char line per glyph (id x y width height xoffset yoffset xadvance page).
    lines = [
        'info face="pixel5x7" size=%d bold=0 italic=0' % (GLYPH_H * sy),
        "common lineHeight=%d base=%d scaleW=%d scaleH=%d pages=1 packed=0"
        % ((GLYPH_H + 1) * sy, 7 * sy, w, h),
        'page id=0 file="%s"' % name,
        "chars count=%d" % len(chars),
    ] + chars
    return "\n".join(lines) + "\n"


# ---------------------------------------------------------------------------------------------
# XNB files (XNA 4.0 layout, uncompressed, as MonoGame's ContentManager reads them).

XNA_GRAPHICS = ", Microsoft.Xna.Framework.Graphics, Version=4.0.0.0, Culture=neutral, " \
               "PublicKeyToken=842cf8be1de50553"
XNA_FRAMEWORK = ", Microsoft.Xna.Framework, Version=4.0.0.0, Culture=neutral, " \
                "PublicKeyToken=842cf8be1de50553"
TEXTURE2D_READER = "Microsoft.Xna.Framework.Content.Texture2DReader" + XNA_GRAPHICS
SOUNDEFFECT_READER = "Microsoft.Xna.Framework.Content.SoundEffectReader" + XNA_FRAMEWORK
SONG_READER = "Microsoft.Xna.Framework.Content.SongReader" + XNA_FRAMEWORK
INT32_READER = "Microsoft.Xna.Framework.Content.Int32Reader"
GAMEMAP_READER = "AmazingPrincessSarah.GameMapReader, Game"      # src/GameMapReader.cs


def u7(n):
    """7-bit encoded int."""
    out = bytearray()
    while True:
        b = n & 0x7f
        n >>= 7
        if n:
            out.append(b | 0x80)
        else:
            out.append(b)
            return bytes(out)


def xstring(s):
    b = s.encode("utf-8")
    return u7(len(b)) + b


def xnb(readers, body):
    """Header 'XNB', platform 'w', version 5, flags 0, file size; reader list (name, version);
    no shared resources; the object, led by its reader index + 1 (written in body)."""
    content = u7(len(readers))
    for r in readers:
        content += xstring(r) + struct.pack("<i", 0)
    content += u7(0) + body
    size = 10 + len(content)
    return b"XNBw" + bytes([5, 0]) + struct.pack("<I", size) + content


def texture_xnb(w, h, rgba):
    # Texture2DReader: SurfaceFormat (0 = Color), width, height, level count, per level the
    # size and the bytes.
    body = u7(1) + struct.pack("<iIIiI", 0, w, h, 1, len(rgba)) + rgba
    return xnb([TEXTURE2D_READER], body)


SFX_RATE = 22050
SFX_SAMPLES = 2205      # 0.1 s


def sound_xnb():
    # SoundEffectReader: format size + WAVEFORMATEX (PCM, mono, 16 bit), data size + data,
    # loop start, loop length, duration in ms.
    fmt = struct.pack("<HHIIHHH", 1, 1, SFX_RATE, SFX_RATE * 2, 2, 16, 0)
    data = bytes(SFX_SAMPLES * 2)
    body = u7(1) + struct.pack("<I", len(fmt)) + fmt + struct.pack("<I", len(data)) + data
    body += struct.pack("<iii", 0, SFX_SAMPLES, SFX_SAMPLES * 1000 // SFX_RATE)
    return xnb([SOUNDEFFECT_READER], body)


def ogg_duration_ms(path):
    """From the last page's granule position and the Vorbis identification header's rate."""
    data = open(path, "rb").read()
    i = data.find(b"\x01vorbis")
    rate = struct.unpack_from("<I", data, i + 12)[0]
    last = data.rfind(b"OggS")
    granule = struct.unpack_from("<q", data, last + 6)[0]
    return granule * 1000 // rate


def song_xnb(ogg_rel, duration_ms):
    # SongReader: the file name relative to the asset, then the duration through
    # ReadObject<int> (reader index of Int32Reader + 1, then the int).
    body = u7(1) + xstring(ogg_rel) + u7(2) + struct.pack("<i", duration_ms)
    return xnb([SONG_READER, INT32_READER], body)


# Maps. MainPRG.ContentAndMenus.cs LoadGameData: Content.Load<GameMap>("map/map_0" + actual_castle), tile_size
# 16. Layer 0 holds the tiles drawn and collided with, layer 1 the entity codes InitEntities and
# GenerateIncomingEnemies read. GameMap.UpdateRTTImages reads tile_size / 4 shadow cells a tile
# side, shadow_values[i + j * 4 * width]; isSolidTile indexes the solid table by tile value.

MAP_LAYERS = 2
MAP_SHADOW_CELLS = 4 * 4
MAP_SOLID_TABLE = 256


def map_xnb(path):
    """A source holds 'size W H', 'shadow V' (every shadow cell; 255 is unshadowed), 'solid T ...'
    (the solid tile values), then rectangles 'layer x y w h tile' of one tile value, later ones
    over earlier ones; '#' starts a comment."""
    w = h = shadow = 0
    solid = []
    rects = []
    for line in open(path):
        f = line.split("#")[0].split()
        if not f:
            continue
        if f[0] == "size":
            w, h = int(f[1]), int(f[2])
        elif f[0] == "shadow":
            shadow = int(f[1])
        elif f[0] == "solid":
            solid = [int(v) for v in f[1:]]
        else:
            rects.append([int(v) for v in f])
    layers = [[0] * (w * h) for _ in range(MAP_LAYERS)]
    for layer, x, y, rw, rh, tile in rects:
        assert 0 <= x and x + rw <= w and 0 <= y and y + rh <= h, (path, x, y, rw, rh)
        for j in range(y, y + rh):
            layers[layer][j * w + x:j * w + x + rw] = [tile] * rw
    # GameMapReader: width, height, layers, each layer's tiles, then the shadow values and the
    # solid table, each led by its length.
    body = u7(1) + struct.pack("<iii", w, h, MAP_LAYERS)
    for tiles in layers:
        body += struct.pack("<%di" % len(tiles), *tiles)
    shadows = bytes([shadow]) * (w * h * MAP_SHADOW_CELLS)
    table = bytes(1 if t in solid else 0 for t in range(MAP_SOLID_TABLE))
    body += struct.pack("<i", len(shadows)) + shadows + struct.pack("<i", len(table)) + table
    return xnb([GAMEMAP_READER], body)


# ---------------------------------------------------------------------------------------------

def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    mode = "w" if isinstance(data, str) else "wb"
    with open(path, mode) as f:
        f.write(data)


def main(out):
    white = texture_xnb(1, 1, b"\xff\xff\xff\xff")
    for n in texture_names():
        write(os.path.join(out, n + ".xnb"), white)
    for n, scale in zip(FONT_NAMES, FONT_SCALE):
        w, h, px, _ = build_font(scale)
        write(os.path.join(out, n + ".xnb"), texture_xnb(w, h, px))
        write(os.path.join(out, n + ".fnt"), font_fnt(n, scale))
    sfx = sound_xnb()
    for n in sound_names():
        write(os.path.join(out, n + ".xnb"), sfx)
    ogg_out = os.path.join(out, "sound", "music", "silence.ogg")
    os.makedirs(os.path.dirname(ogg_out), exist_ok=True)
    if os.path.abspath(SILENCE_OGG) != os.path.abspath(ogg_out):
        shutil.copyfile(SILENCE_OGG, ogg_out)
    ms = ogg_duration_ms(SILENCE_OGG)
    for n in song_names():
        rel = os.path.relpath(ogg_out, os.path.dirname(os.path.join(out, n))).replace(os.sep, "/")
        write(os.path.join(out, n + ".xnb"), song_xnb(rel, ms))
    for c in CASTLES:
        write(os.path.join(out, "map", "map_0%d.xnb" % c), map_xnb(MAP_SOURCE % c))


if __name__ == "__main__":
    if len(sys.argv) != 2:
        sys.exit("usage: make_content.py OUT_DIR")
    main(sys.argv[1])
