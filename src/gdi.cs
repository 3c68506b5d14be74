using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Net.Mime;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace gdi_print
{
    class Program
    {
        static void Main(string[] args)
        { 
            Console.WriteLine();
            string jobjson = args[0];
            // The settings number is read from the third argument, not the second; args[1] is never
            // read, so at least three arguments must be given or this throws.
            int port = int.Parse(args[2]);
            GDIPlusPrinter g = new GDIPlusPrinter(jobjson,port);
            
        }
    }
    class SoftFontChar
    {
        public int aspace;			//width of digit, usually same as a sizex
        public int baseline;		//midpoint of digit, highest of all numerals
        /// <summary>
        /// Example: a twipwidth of 720 is half an inch, since 1440 twips make one inch.
        /// </summary>
        public int twipwidth;		//total width in twips = twips to inches where 1440 twips = 1 inch.
        public int sizey;			//pixel size of character bitmap
        public int sizex;			//pixel size of character bitmap
        public int oldcellwidth;
        public Bitmap cdata;		//bitmap image source
        public SoftFontChar(dynamic json)
        {
            aspace = (int)json["a-space"];
            baseline = (int)json["base-line"];
            oldcellwidth = (int)json["old-cell-width"];
            sizex = (int)json["size-x"];
            sizey = (int)json["size-y"];
            twipwidth = (int)json["twip-width"];
            string charloc = json["charloc"];
            // The bitmap is loaded from the file path in "charloc"; the second argument asks GDI+
            // to apply the file's embedded color management.
            cdata = new Bitmap(charloc, true);
        }

    }
}
