/*
 * Holds the metrics of one soft font, copied from a dynamic JSON-style object whose hyphenated
 * keys map onto the fields of the same name. The constructor fills only the metrics and flags;
 * chars starts empty and is not filled here.
 */
using System.Collections.Generic;

namespace gdi_print
{
    class SoftFont
    {
        public int baseline;
        public int boxsizex;
        public int boxsizey;
        public int cellsizex;
        public int cellsizey;
        public int codepage;
        public int dpi;
        public int underscorepos;
        public int underscorewidth;

        public bool isascii;
        public bool proportional;

        public Dictionary<int, SoftFontChar> chars = new Dictionary<int, SoftFontChar>();

        /// <summary>
        /// Each lookup and each conversion to int or bool is bound at runtime, so a value of the
        /// wrong type surfaces only when the constructor runs.
        /// </summary>
        public SoftFont(dynamic json)
        {
            this.baseline = json["base-line"];
            this.boxsizex = json["box-size-x"];
            this.boxsizey = json["box-size-y"];
            this.cellsizex = json["cell-size-x"];
            this.cellsizey = json["cell-size-y"];
            this.codepage = json["code-page"];
            this.dpi = json["dpi"];
            this.isascii = json["is-ascii"];
            this.proportional = json["proportional"];
            this.underscorepos = json["underscore-pos"];
            // Note the key differs from the field name: the thickness value lands in
            // underscorewidth.
            this.underscorewidth = json["underscore-thickness"];
        }
    }
}
