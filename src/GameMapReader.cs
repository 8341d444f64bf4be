using Microsoft.Xna.Framework.Content;

namespace AmazingPrincessSarah
{
    /// <summary>
    /// Reads map/map_0N.xnb: width, height and layer count, then each layer's tile values (x + y *
    /// width), then the default shadow values and the solid-tile table, each led by its length.
    /// </summary>
    public class GameMapReader : ContentTypeReader<GameMap>
    {
        protected override GameMap Read(ContentReader input, GameMap existingInstance)
        {
            int width = input.ReadInt32();
            int height = input.ReadInt32();
            int nlayer = input.ReadInt32();
            int[][] data = new int[nlayer][];
            for (int k = 0; k < nlayer; k++)
            {
                data[k] = new int[width * height];
                for (int i = 0; i < width * height; i++)
                {
                    data[k][i] = input.ReadInt32();
                }
            }
            byte[] default_shadow_values = input.ReadBytes(input.ReadInt32());
            byte[] isSolidTile = input.ReadBytes(input.ReadInt32());

            return new GameMap(width, height, nlayer, data, default_shadow_values, isSolidTile);
        }
    }
}
