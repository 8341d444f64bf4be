namespace AmazingPrincessSarah
{
    /// <summary>
    /// One glyph of a BMFont page, as LoadBMFont reads it from a "char" line.
    /// </summary>
    class BMChar
    {
        public bool isValid;
        public int x;
        public int y;
        public int width;
        public int height;
        public int xoffset;
        public int yoffset;
        public int xadvance;
        public int page;
    }
}
