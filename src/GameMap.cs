/*
 * Keeps a tile map of several layers in flat row-major arrays, with a visibility mask per layer, a
 * drawn flag per cell and a finer shadow grid, and pre-renders layer 0 into textures of at most
 * 512×512 pixels. After Cx and tile_size are set, CreateRTTImages allocates those textures plus
 * one shared 128×128 shadow texture, UpdateRTTImages paints them and DrawRTTs blits them. Layer-0
 * edits made through the mask and tile setters clear areRTTImagesValid and widen a dirty tile
 * rectangle, which lets UpdateRTTImages(false) skip chunks outside it. Draw also flags visible
 * tiles, and these flags can be copied to and from byte arrays.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace AmazingPrincessSarah
{
    public class GameMap
    {
        private int height;
        private int width;
        private int nlayer;
        public int anim_background_tile;
        public int tile_size;
        public int id_tile;
        /// <summary>
        /// Chunk k uses texture id id_base_rtt + k in row-major order, and the shadow texture takes
        /// the id after the last chunk.
        /// </summary>
        public int id_base_rtt;
        public int num_rtt;
        public int id_shadow_texture;
        /// <summary>
        /// A change made while this is true restarts the dirty rectangle at that tile instead of
        /// growing it.
        /// </summary>
        public bool areRTTImagesValid;
        /// <summary>
        /// Dirty rectangle in tile coordinates, inclusive at both ends.
        /// </summary>
        public int corrupt_rtt_x1;
        public int corrupt_rtt_y1;
        public int corrupt_rtt_x2;
        public int corrupt_rtt_y2;
        public Canv Cx;

        public MainPRG main_prg;
        public int first_row_onscreen;
        public int last_row_onscreen;
        public int first_column_onscreen;
        public int last_column_onscreen;
        /// <summary>
        /// data[layer][y * width + x] holds tile numbers; 0 is empty and is never drawn.
        /// </summary>
        private int[][] data;
        /// <summary>
        /// False hides the stored tile; on layer 0 a hidden cell reads and renders as tile 6.
        /// </summary>
        private bool[][] mask;
        /// <summary>
        /// Draw sets these flags and never clears them, so they accumulate until they are replaced
        /// through SetTileDrawnStatus.
        /// </summary>
        private bool[] isTileDrawn;
        private byte[] isTileSolid;

        /// <summary>
        /// One byte per 4×4 pixel block, so each row holds width * tile_size / 4 entries;
        /// UpdateRTTImages paints 255 minus each value.
        /// </summary>
        public byte[] shadow_values;
        public byte[] default_shadow_values;

        public bool isSolidTile(int tile_n)
        {
            return ( isTileSolid[tile_n] != 0 );
        }

        public void RestoreShadowValues()
        {
            // Copies into a new array, so later writes to shadow_values leave the defaults
            // unchanged.
            shadow_values = new byte[default_shadow_values.Length];
            for (int i = 0; i < shadow_values.Length; i++)
            {
                shadow_values[i] = default_shadow_values[i];
            }
        }

        private void CreateAccessoryArrays()
        {
            int i;
            this.mask = new bool[nlayer][];
            for ( i = 0; i < nlayer; i++ )
            {
                this.mask[i] = new bool[this.width * this.height];
                for (int j = 0; j < this.width * this.height; j++)
                {
                    this.mask[i][j] = true;
                }
            }

            this.isTileDrawn = new bool[this.width * this.height];

            RestoreShadowValues(); /* this.shadow_values (see RestoreShadowValues) */
        }

        public GameMap(int _width, int _height, int _nlayer, int[][] _data, byte[] _default_shadow_values, byte[] _isSolidTile)
        {
            this.width = _width;
            this.height = _height;
            this.nlayer = _nlayer;
            this.data = _data;
            this.default_shadow_values = _default_shadow_values;
            this.isTileSolid = _isSolidTile;
            this.anim_background_tile = -1; /* disabled */

            CreateAccessoryArrays(); /* mask,isTileDrawn */
            SetTileDrawnStatus(false);
        }
        
        public GameMap(int _width, int _height, int _nlayer)
        {
            int i,j;

            this.width = _width;
            this.height = _height;
            this.nlayer = _nlayer;
            this.data = new int[this.nlayer][];
            for ( i = 0; i < this.nlayer; i++ )
            {
                this.data[i] = new int[this.width * this.height];
                for ( j = 0; j < this.width*this.height; j++ )
                {
                    this.data[i][j] = 0;
                }
            }
            // An empty default leaves shadow_values empty as well.
            this.default_shadow_values = new byte[0];

            CreateAccessoryArrays(); /* mask,isTileDrawn */

            this.areRTTImagesValid = false;
        }

        /// <summary>
        /// Cuts the map's pixel area into 512×512 pieces, row by row, with smaller pieces at the
        /// right and bottom edges. Example: a 40×30 map of 16-pixel tiles is 640×480 pixels, which
        /// gives textures of 512×480 and 128×480, so num_rtt = 2 and the shadow texture gets
        /// id_base_rtt + 2.
        /// </summary>
        public void CreateRTTImages(int id_base_texture)
        {
            id_base_rtt = id_base_texture;
            int i,j;
            int w = (int)WidthPixel();
            int h = (int)HeightPixel();

            num_rtt = 0;
            for (j = 0; j < h; j += 512)
            {
                for (i = 0; i < w; i += 512)
                {
                    Cx.CreateTexture(id_base_rtt + num_rtt, Math.Min(512, w - i), Math.Min(512, h - j));
                    num_rtt++;
                }
            }

            id_shadow_texture = id_base_rtt + num_rtt;
            Cx.CreateTexture(id_shadow_texture, 128, 128 );
        }


        /// <summary>
        /// Returns false only when the zone lies wholly left of, right of, above or below the dirty
        /// rectangle; zones that only touch its edge count as overlapping.
        /// </summary>
        private bool UpdateRTTImages_isZoneCorrupted(int x1, int y1, int x2, int y2)
        {
            if (x1 > this.corrupt_rtt_x2 || y1 > this.corrupt_rtt_y2 ||
               x2 < this.corrupt_rtt_x1 || y2 < this.corrupt_rtt_y1) return false;
            return true;
        }


        /// <summary>
        /// x and y walk the chunks in tile units, in the same row-major order that CreateRTTImages
        /// used, with split_rtt tiles per chunk side (32 for 16-pixel tiles).
        /// </summary>
        public void UpdateRTTImages(bool isRedrawingAll)
        {
            int i,j,j2;
            int k2;
            int t = this.tile_size;
            int x=0,y=0;
            int split_rtt = 512 / t;
            int wh_offset = 32;

            for ( k2 = 0; k2 < num_rtt; k2++ )
            {
                if (UpdateRTTImages_isZoneCorrupted(x, y, x + wh_offset, y + wh_offset) || isRedrawingAll)
                {

                    // The shadow is painted first into the shared shadow texture, because that one
                    // texture is reused for every chunk and must hold this chunk's values before
                    // it is composited below.
                    Cx.SetRenderTarget(this.id_shadow_texture);
                    Cx.device.Clear(ClearOptions.Target, Color.Transparent, 1.0f, 0); 
                    Cx.SpriteDrawBegin(ref Cx.rtt_scalingmatrix, 1, true);

                    int cnt = 0;
                    // There are t/4 shadow cells per tile side, so a full chunk spans 512/t * t/4
                    // = 128 cells, which matches the 128×128 shadow texture.
                    for (j = (y * t) / 4; j < Math.Min(this.height, y + split_rtt) * t / 4; j++)
                    {
                        for (i = (x * t) / 4; i < Math.Min(this.width, x + split_rtt) * t / 4; i++)
                        {
                            UInt32 color = (UInt32)(255 - this.shadow_values[i + j * t / 4 * this.width]);
                            Cx.DrawFlatSquare(cnt % 128, cnt / 128, 1, 1, color);
                            cnt++;
                        }
                        // Moves cnt to the start of the next 128-texel row. After a full row, cnt
                        // goes 128, then 127, then back to 128. After a 32-cell edge row it goes
                        // 32, then 31, then 128.
                        cnt--;
                        cnt = ((cnt / 128 ) + 1 )* 128 ;
                    }

                    Cx.SpriteDrawEnd();
                    Cx.SetRenderTarget(this.id_base_rtt + k2);
                    Cx.device.Clear(ClearOptions.Target, Color.Transparent, 1.0f, 0);
                    
                    Cx.SpriteDrawBegin(ref Cx.rtt_scalingmatrix, 1, true);
                    for (j2 = y; j2 < Math.Min(this.height, y + split_rtt); j2++)
                    {
                        for (i = x; i < Math.Min(this.width, x + split_rtt); i++)
                        {
                            cnt = i + j2 * this.width;
                            int value = this.data[0][cnt];
                            if (!this.mask[0][cnt])
                            {
                                value = 6; /* Killer Block */
                            }
                            if (value > 0)
                            {
                                // The destination is local to the chunk because x and y are
                                // multiples of split_rtt. The source is column value % 16 and row
                                // value / 16 of the tileset, with cells t + 2 pixels apart and a
                                // 1-pixel border. For example, value 21 with t = 16 reads from
                                // (91, 19).
                                Cx.DrawSpriteCropped(this.id_tile, ((i % split_rtt) * t), ((j2 % split_rtt) * t), t, t, ((value % 16) * (t + 2)) + 1, ((value / 16) * (t + 2)) + 1, t, t);
                            }
                        }
                    }  
                                        
                    Cx.SpriteDrawEnd();

                    Cx.SpriteDrawBegin(ref Cx.rtt_scalingmatrix, 3, true);
                    // Stretching the 128×128 shadow over 512×512 makes each shadow texel cover a
                    // 4×4 pixel block.
                    Cx.DrawSprite(this.id_shadow_texture, 0, 0, 512, 512);
                    Cx.SpriteDrawEnd();
                }
                
                // With width 40 and split 32, x takes the values 0 and then 32, and then wraps to
                // the next chunk row.
                x += split_rtt;
                if (x >= this.width)
                {
                    x = 0;
                    y += split_rtt;
                }
            }

            Cx.SetRenderTarget(-1);
            this.areRTTImagesValid = true;
        }

        /// <summary>
        /// Lays the chunks out from the map origin, shifted by (-base_x, -base_y), and starts a new
        /// row once the running x offset reaches the map's pixel width; this mirrors the order in
        /// which the chunks were created.
        /// </summary>
        public void DrawRTTs(float base_x, float base_y)
        {
            int k;
            float sx=0.0f;
            float sy=0.0f;
            GenericTexture rtt;
            
            for ( k = id_base_rtt; k<id_base_rtt+num_rtt;k++ )
            {
                rtt = this.Cx.texture[k];
                this.Cx.DrawSprite(k, -base_x + sx, -base_y + sy, rtt.width, rtt.height);
                
                sx += rtt.width;
                if (sx >= (int)WidthPixel())
                {
                    sx = 0.0f;
                    sy += rtt.height;
                }
            }
        }

        /// <summary>
        /// Blits the chunks, then uses main_prg.isOnscreen to find the visible rows and columns,
        /// and flags the non-empty, unmasked layer-0 tiles in that range.
        /// </summary>
        public void Draw(float x, float y)
        {
            this.DrawRTTs(x, y);

            int i, j;
            int offset = this.tile_size;

            this.first_row_onscreen = -1;
            this.last_row_onscreen = this.height;
            // The scan runs one row past the end so that last_row_onscreen can reach height, since
            // the loop below uses it as an exclusive bound. If no row passes, the range stays
            // 0..height.
            for (i = 0; i < this.height + 1; i++)
            {
                if (main_prg.isOnscreen(-x, -y + i * offset, this.width * offset * 10, 2 * offset,
                    this.width * offset * 10, 2 * offset ))
                {
                    this.last_row_onscreen = i;
                    if (this.first_row_onscreen == -1) this.first_row_onscreen = i;
                }
            }
            if ( this.first_row_onscreen < 0 ) this.first_row_onscreen = 0;

            this.first_column_onscreen = -1;
            this.last_column_onscreen = this.width;
            for (i = 0; i < this.width + 1; i++)
            {
                if (main_prg.isOnscreen(-x + i * offset, -y, 2 * offset, this.height * offset * 10,
                    2 * offset, this.height * offset * 10 ))
                {
                    this.last_column_onscreen = i;
                    if (this.first_column_onscreen == -1) this.first_column_onscreen = i;
                }
            }
            if (this.first_column_onscreen < 0) this.first_column_onscreen = 0;

            for (j = this.first_row_onscreen; j < this.last_row_onscreen; j++)
            {
                for (i = this.first_column_onscreen; i < this.last_column_onscreen; i++)
                {
                    int value;

                    int offset_position = i + j * this.width;
                    value = this.data[0][offset_position];
                    if ( ( value > 0 ) && ( this.mask[0][offset_position] ) )
                    {
                        this.isTileDrawn[offset_position] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Drops the tile data and zeroes the dimensions, so Width(), Height() and the bounds
        /// checks treat the map as empty; the masks, shadows and drawn flags stay allocated.
        /// </summary>
        public void Free()
        {
            int i;

            for (i = 0; i < this.nlayer; i++)
                this.data[i] = null;

            this.data = null;
            this.nlayer = 0;
            this.width = 0;
            this.height = 0;
        }

        /// <summary>
        /// Changes to layer-0 cells grow the dirty rectangle through SetMaskAtPosition.
        /// </summary>
        public void SetMask(bool status)
        {
            int i, j, k;

            for (i = 0; i < this.width; i++)
            {
                for (j = 0; j < this.height; j++)
                {
                    for (k = 0; k < this.nlayer; k++)
                    {
                        this.SetMaskAtPosition(i, j, k, status);
                    }
                }
            }
        }

        /// <summary>
        /// Changes at (3,5) and then (10,2), starting from valid images, give a rectangle of x
        /// 3..10 and y 2..5.
        /// </summary>
        private void UpdateRTTcorruption(int tile_x, int tile_y)
        {
            if (this.areRTTImagesValid)
            {
                this.areRTTImagesValid = false;
                this.corrupt_rtt_x1 = tile_x;
                this.corrupt_rtt_y1 = tile_y;
                this.corrupt_rtt_x2 = tile_x;
                this.corrupt_rtt_y2 = tile_y;
            }
            else
            {
                this.corrupt_rtt_x1 = Math.Min(this.corrupt_rtt_x1, tile_x);
                this.corrupt_rtt_y1 = Math.Min(this.corrupt_rtt_y1, tile_y);
                this.corrupt_rtt_x2 = Math.Max(this.corrupt_rtt_x2, tile_x);
                this.corrupt_rtt_y2 = Math.Max(this.corrupt_rtt_y2, tile_y);
            }
        }

        /// <summary>
        /// Off-map coordinates are ignored, and layer is not checked. An unchanged value returns
        /// early and does not dirty the images.
        /// </summary>
        public void SetMaskAtPosition(int tile_x, int tile_y, int layer, bool status)
        {
            int offset;

            if (tile_x < 0 || tile_y < 0 || tile_x >= this.width || tile_y >= this.height) return;

            offset = tile_y * this.width + tile_x;
            if (this.mask[layer][offset] == status) return;

            this.mask[layer][offset] = status;
            if ( layer == 0 )  this.UpdateRTTcorruption(tile_x, tile_y);
        }
        /// <summary>
        /// Clips cell by cell: a region at tile_x = -1 with tile_w = 3 changes its two on-map
        /// cells.
        /// </summary>
        public void SetMaskRegion(int tile_x, int tile_y, int tile_w, int tile_h, int layer, bool status)
        {
            int i, j;

            for (i = 0; i < tile_w; i++)
            {
                for (j = 0; j < tile_h; j++)
                {
                    this.SetMaskAtPosition(tile_x + i, tile_y + j, layer, status);
                }
            }
        }

        /// <summary>
        /// Writes nothing if any part of the region lies off the map; for example, tile_x = -1 with
        /// tile_w = 3 changes no cell. Only cells whose value actually changes dirty the layer-0
        /// images.
        /// </summary>
        public void SetTileRegion(int tile_x, int tile_y, int tile_w, int tile_h, int layer, int value)
        {
            if (tile_x < 0 || tile_y < 0 || tile_x + tile_w > this.width || tile_y + tile_h > this.height)
                return;

            int offset;
            int i, j;

            for (i = 0; i < tile_w; i++)
            {
                for (j = 0; j < tile_h; j++)
                {
                    offset = (tile_y + j) * this.width + (tile_x + i);
                    if (this.data[layer][offset] == value) continue;
                    this.data[layer][offset] = value;
                    if ( layer == 0 ) this.UpdateRTTcorruption(tile_x + i, tile_y + j);
                }
            }
        }
        public void SetTileAtPosition(int tile_x, int tile_y, int layer, int value)
        {
            this.SetTileRegion( tile_x, tile_y, 1, 1, layer, value );
        }

        /// <summary>
        /// Off-map positions read as 0. Masked cells read as 0 on layers other than 0.
        /// </summary>
        public int GetTileAtPosition(int tile_x, int tile_y, int layer = 0)
        {
            int offset;

            if (tile_x < 0 || tile_y < 0 || tile_x >= this.width || tile_y >= this.height)
                return 0;

            offset = tile_y * this.width + tile_x;
            if (!this.mask[layer][offset])
            {
                if (layer == 0) return 6; /* Killer Block */
                else return 0;
            }

            return this.data[layer][offset];
        }
        /// <summary>
        /// There is no bounds check, so callers must pass on-map coordinates, and the map needs at
        /// least two layers.
        /// </summary>
        public int GetTileAtPositionFromLayer1Fast(int tile_x, int tile_y)
        {
            int offset;
            int layer = 1;

            offset = tile_y * this.width + tile_x;
            if (this.data[layer][offset] == 0 || !this.mask[layer][offset] )
            {
                return 0;
            }

            return this.data[layer][offset];
        }


        /* Obsolete: It will be removed sooner or later. Use "GetTileAtPosition" instead ! */
        public int GetTileAtPositionPixel(int pixel_x, int pixel_y)
        {
            int offset;
            int layer = 0;

            if (pixel_x < 0 || pixel_y < 0 || pixel_x >= this.WidthPixel() || pixel_y >= this.HeightPixel()) return 0;

            // The checks above leave only non-negative pixels, so pixel (35, 20) with 16-pixel
            // tiles is tile (2, 1). A masked cell returns 0 here, whereas GetTileAtPosition
            // returns 6.
            offset = (pixel_x / this.tile_size) + (pixel_y / this.tile_size) * this.width;
            if (!this.mask[layer][offset]) return 0;

            return this.data[layer][offset];
        }

        /* Width of the map in pixel */
        public float WidthPixel()
        {
            return (this.width * this.tile_size);
        }

       /* Height of the map in pixel */
        public float HeightPixel()
        {
            return (this.height * this.tile_size);
        }

        public int Width()
        {
            return this.width;
        }
        
        public int Height()
        {
            return this.height;
        }

        private void SetTileDrawnStatus(bool status)
        {
            for (int i = 0; i < this.width * this.height; i++)
            {
                this.isTileDrawn[i] = status;
            }
        }

        /// <summary>
        /// Reads width * height bytes starting at array_offset, in the layout that
        /// GetTileDrawnStatus writes; any nonzero byte means drawn.
        /// </summary>
        public void SetTileDrawnStatus(byte[] array, int array_offset)
        {
            for (int i = 0; i < this.width * this.height; i++)
            {
                this.isTileDrawn[i] = (array[i + array_offset] != 0);
            }
        }

        /// <summary>
        /// Writes 1 or 0 for each cell, so the array needs room for width * height bytes after
        /// array_offset.
        /// </summary>
        public void GetTileDrawnStatus(byte[] array, int array_offset)
        {
            for (int i = 0; i < this.width * this.height; i++)
            {
                array[i + array_offset] = (byte)(this.isTileDrawn[i] ? 1 : 0);
            }
        }
        
        public bool isTileAlreadyDrawn(int tile_x, int tile_y)
        {
            if (tile_x < 0 || tile_y < 0 || tile_x >= this.width || tile_y >= this.height) return false;
            return this.isTileDrawn[tile_y * this.width + tile_x];
        }


    }


}
