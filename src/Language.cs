/*
 * Loads a text file from the content folder as a list of lines numbered from 1, with slot 0
 * holding a placeholder, then looks up items by number or finds the number for a given string.
 */
using Microsoft.Xna.Framework;

using System;

/* XNA namespaces: */
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;

using System.IO;


namespace AmazingPrincessSarah
{
    public class Language
    {
        string[] text_items = { };

        public Language( string filename )
        {
            int i, num_lines;
            Stream f;

            try
            {
                f = TitleContainer.OpenStream("Content\\" + filename);
            }
            catch (System.IO.FileNotFoundException)
            {
                // A missing file leaves text_items empty, so Item returns "NULL" and Index returns
                // -1.
                return;
            }

            StreamReader reader = new StreamReader(f);
            num_lines = 0;
            while (reader.ReadLine() != null)
            {
                num_lines++;
            }
            // A first pass counts the lines; rewinding the stream and dropping the reader's buffer
            // makes the second pass start again at the first line.
            f.Seek(0, SeekOrigin.Begin);
            reader.DiscardBufferedData();

            text_items = new string[num_lines + 1];

            text_items[0] = "UNUSED";
            for (i = 1; i < text_items.Length; i++)
            {
                text_items[i] = reader.ReadLine();
            }
            reader.Close();
            f.Close();
        }

        public string Item( int idx )
        {
            if ( idx < 0 || idx >= text_items.Length )
            {
                return "NULL";
            }
            return ( text_items[idx] );
        }

        public int Index( string s )
        {
            for ( int i = 0; i<text_items.Length; i++ )
            {
                // The placeholder in slot 0 is compared as well, and a null s throws.
                if ( s.CompareTo( text_items[i] ) == 0 )
                {
                    return ( i );
                }
            }
            return ( -1 );
        }


    }
}
