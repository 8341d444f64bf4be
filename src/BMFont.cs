/*
 * Holds one bitmap font: its texture id, its line height and a BMChar entry for each of 256
 * character codes, all created up front.
 */
namespace AmazingPrincessSarah
{
    class BMFont
    {
        const int MAX_CHAR = 256;

        public int id_texture;
        public BMChar[] letter = new BMChar[MAX_CHAR];
        public int line_height;

        public BMFont( int _id_texture , int _line_height )
        {
            id_texture = _id_texture;
            line_height = _line_height;
            for ( int i = 0; i < MAX_CHAR; i++ )
            {
                letter[i] = new BMChar();
            }
        }

    }
}
