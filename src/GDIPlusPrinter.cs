/*
 * Renders a stream of JSON print commands, one per line, onto a Windows printer through GDI+. The
 * constructor loads a per-port JSON config, opens the input file, points a PrintDocument at the
 * configured printer and prints. Each PrintPage callback reads lines and dispatches every command
 * by reflection to the private handler of the same name, with hyphens turned into underscores.
 * Handlers either update shared position, font, colour and block state or draw on the current
 * page's Graphics. Commands without a handler go to display, which only logs the command name.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Reflection;

namespace gdi_print
{
    class GDIPlusPrinter
    {
        string input;
        int bin;
        int papertype;
        /// <summary>
        /// Logical page origin (set by lpo) and block origin (set by start_block), both in twips
        /// like the current position.
        /// </summary>
        int lpox, lpoy, blockx, blocky;
        int curx, cury;
        int copies_, duplex_, rotate_;
        int interchar;
        int pagesizex, pagesizey;
        int softfont;
        int dpiadjust;
        /// <summary>
        /// Id of the soft font currently receiving glyphs, or -1 outside a load_font/end_loadfont
        /// pair.
        /// </summary>
        int loading_font = -1;
        bool underline_ = false;
        /// <summary>
        /// A page break happens only when end_page has set pageend and a later begin_page sets
        /// newpage.
        /// </summary>
        bool inblock, pageend, newpage = false;
        BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
        
        double lineheightadjust;
        object blockdata = null;
        dynamic config;
        Dictionary<int, SoftFont> softfonts = new Dictionary<int, SoftFont>();

        Font activefont;
        PrintDocument pd;
        Graphics g;
        Color activecolor = Color.Black;
        StreamReader Lines;

        /// <summary>
        /// Converts twips to hundredths of an inch, adding the block origin only inside a block;
        /// curx 720 with lpox 1440 gives 2160 * 100 / 1440 = 150.
        /// </summary>
        float x
        {
            get
            {
                if (inblock)
                {
                    return (curx + blockx + lpox) * 100f / 1440f;
                }
                return (curx + lpox) * 100f / 1440f;
            }
        }

        float y
        {
            get
            {
                if (inblock)
                {
                    return (cury + blocky + lpoy) * 100f / 1440f;
                }
                return (cury + lpoy) * 100f / 1440f;
            }
        }

        /// <summary>
        /// Indexed directly by the ibm-color value, so only 0 to 16 are accepted.
        /// </summary>
        Color[] IBMColors =
        {
            Color.Black,
            Color.Blue,
            Color.Red,
            Color.Pink,
            Color.Green,
            Color.Turquoise,
            Color.Yellow,
            Color.White,
            Color.Black,
            Color.DarkBlue,
            Color.Orange,
            Color.Purple,
            Color.DarkGreen,
            Color.DarkTurquoise,
            Color.DarkGoldenrod,
            Color.Gray,
            Color.Brown
        };
        
        public GDIPlusPrinter(string filename, int port)
        {
            input = filename;

            LoadConfig(port);

            //read input
            Lines = new StreamReader(input);

            //setup page
            pd = new PrintDocument();

            // set Printer to use

            pd.PrinterSettings.PrinterName = config.SubForms.DestPrinter.device;
            //process input line by line
            pd.PrintPage +=new PrintPageEventHandler(pd_PrintPage);
            // Print runs synchronously, raising PrintPage once per page until a handler leaves
            // HasMorePages false, so the reader can be closed right after.
            pd.Print();
            Lines.Close();
        }

        private void LoadConfig(int port)
        {
            // Resolved against the working directory, so port 9100 reads ../cfg/9100.cfg.
            var config_json = string.Format("../cfg/{0}.cfg", port);
            var reader = new StreamReader(config_json);
            config = JsonConvert.DeserializeObject(reader.ReadToEnd());
            reader.Close();

            dpiadjust = config.SubForms.GDI.dpiadjust;
            lineheightadjust = config.SubForms.GDI.lineheightadjust;
            // Stored as a percentage, so a configured 80 becomes 0.8.
            lineheightadjust = lineheightadjust / 100.0;
        }
        
        public void pd_PrintPage(object sender, PrintPageEventArgs evt)
        {
            // The begin_page that triggered the break was consumed by the previous callback, so
            // both flags restart clear for this page.
            pageend = newpage = false;
            //get graphics object to draw on
            g = evt.Graphics;
            //read 1 line
            string l;
            // When the input runs out the loop ends with HasMorePages still false, which finishes
            // the job.
            while ((l = Lines.ReadLine()) != null)
            {
                var json = JsonConvert.DeserializeObject(l);
                process(json);
                if (pageend && newpage)
                {
                    evt.HasMorePages = true;
                    return;
                }
            }
        }

        private void process(dynamic json)
        {
            string command = json.command;
            command = command.Replace('-', '_');
            // Only private instance methods taking exactly one object parameter match; dynamic
            // parameters compile to object, so every handler qualifies.
            var methodInfo = GetType().GetMethod(command, flags, null, new Type[] { typeof(object) }, null);
            // Excluding this method keeps a "process" command from recursing into the dispatcher.
            if (methodInfo == null || methodInfo.Equals(MethodBase.GetCurrentMethod()))
            {
                methodInfo = GetType().GetMethod("display", flags);
            }
            methodInfo.Invoke(this, new object[] { json });
        }

        void abs_xy(dynamic json)
        {
            curx = json.x;
            cury = json.y;
        }

        void select_soft_font(dynamic json)
        {
            softfont = json.id;
        }

        void flush_text(dynamic json)
        {
            string s = json.text;

            // select_font sets -1, and an id with no loaded font also falls back to activefont,
            // which therefore must have been set by an earlier select-font.
            if (softfont == -1 || !softfonts.ContainsKey(softfont))
            {
                using (var brush = new SolidBrush(activecolor))
                {
                    // The position is treated as a baseline: text is raised by the configured
                    // fraction of the font height, e.g. 0.8 of a 20-unit font moves it up 16. This
                    // path leaves curx unchanged.
                    g.DrawString(s, activefont, brush, x, y - (float)(lineheightadjust * activefont.Height));
                }
            }
            else
            {
                foreach (char c in s)
                {
                    {
                        float y_f = y;
                        SoftFontChar cr = softfonts[softfont].chars[c];
                        // Glyph metrics are scaled by dpiadjust / 1440; sizex 30 with dpiadjust
                        // 480 gives a width of 10.
                        y_f -= cr.baseline * dpiadjust / 1440.0f;
                        float w = cr.sizex * dpiadjust / 1440.0f;
                        float h = cr.sizey * dpiadjust / 1440.0f;
                        g.DrawImage(cr.cdata, x, y_f, w, h);
                        // x is recomputed on every pass, so advancing curx by the glyph's twip
                        // width places the next glyph after this one.
                        curx += cr.twipwidth;
                    }
                }
            }
        }

        void abs_x(dynamic json)
        {
            curx = json.x;
        }

        void set_codepage(dynamic json)
        {
        }

        void end_page(dynamic json)
        {
            pageend = true; newpage = false;
        }
        
        void change_page_size(dynamic json)
        {
            Console.WriteLine(json);
        }

        void bcoca_image(dynamic json)
        {
            // Copies pos-x/pos-y into the keys abs_xy reads, which also moves the current position
            // for later commands.
            json["x"] = json["pos-x"];
            json["y"] = json["pos-y"];
            abs_xy(json);
            imoca_image(json);
        }

        void imoca_image(dynamic json)
        {
            string jpg = json.datafile;

            float imoca_dpix = json["dpi-x"]; float imoca_dpiy = json["dpi-y"];
            float ix = json["scale-x"]; float iy = json["scale-y"];
            // Extent is scaled like soft-font glyphs, by dpiadjust / 1440 and then by the image's
            // own scale factor.
            float width = json["extent-x"] * dpiadjust * ix / 1440;
            float height = json["extent-y"] * dpiadjust * iy / 1440;

            using (var image = new Bitmap(jpg))
            {
                g.DrawImage(image, x, y, width, height);
            }
        }
        
        void start_block(dynamic json)
        {
            blockx = json["block-axis-x"];
            blocky = json["block-axis-y"];
            inblock = true;
            // While inblock is set, the block origin is added to every x and y.
            blockdata = json;
        }
        void end_block(dynamic json)
        {
            blockx = blocky = 0;
            inblock = false;
            blockdata = null;
        }
                
        void display(dynamic json)
        {
            Console.WriteLine(json["command"]);
        }

        void reset_printer(dynamic json)
        {

        }
        
        void eject_sheet(dynamic json)
        {
        }

        void jog(dynamic json)
        {
        }

        void set_bin(dynamic json)
        {
            bin = json.bin;
            papertype = json["paper-type"];
        }

        void set_color(dynamic json)
        {
            int colour = json["ibm-color"];
            activecolor = IBMColors[colour];
        }


        void lpo(dynamic json)
        {
            lpox = json["x"];
            lpoy = json["y"];
        }

        /// <summary>
        /// Glyphs sent by download_bitmapped_character go into this font until end_loadfont resets
        /// the id.
        /// </summary>
        void load_font(dynamic json)
        {
            loading_font = json.id;
            softfonts[loading_font] = new SoftFont(json);
        }

        void end_loadfont(dynamic json)
        {
            loading_font = -1;
        }
        
        void disturb_font(dynamic json)
        {
        }

        void download_bitmapped_character(dynamic json)
        {
            // The field is named byte, a C# keyword, hence the @ prefix; a glyph arriving outside
            // a font load finds no font under -1.
            int b = json.@byte;
            softfonts[loading_font].chars[b] = new SoftFontChar(json);
        }

        void line_at(dynamic json)
        {
            // The block origin is added unconditionally here, which matches x and y because
            // end_block zeroes it.
            float ljx = (float)(json["axis-x"] + lpox + blockx) * 100 / 1440;
            float ljy = (float)(json["axis-y"] + lpoy + blocky) * 100 / 1440;
            float width = (float)json["extent-x"] * 100 / 1440;
            float height = (float)json["extent-y"] * 100 / 1440;
            using (var brush = new SolidBrush(activecolor))
            {
                g.FillRectangle(brush, ljx, ljy, width, height);
            }
        }

        void copies(dynamic json)
        {
            copies_ = json.copies;
        }

        void underline(dynamic json)
        {
            underline_ = json.on;
        }

        void inter_char(dynamic json)
        {
            interchar = json.space;
        }

        void duplex(dynamic json)
        {
            duplex_ = json.duplex;
        }

        void begin_page(dynamic json)
        {
            // If end_page has already run on this page, setting newpage makes pd_PrintPage start
            // the next page.
            newpage = true;
            pagesizex = json.x;
            pagesizey = json.y;
        }


        void rotate_page(dynamic json)
        {
            rotate_ = json.degrees;
        }

        void select_font(dynamic json)
        {
            softfont = -1;

            // The attributes are a bit field read from the least significant bit up; 10 (binary
            // 1010) sets bold and italic, selecting Arial Bold Italic.
            int fa = json["attributes"];
            int fontid = json["font-id"];
            // Integer division truncates, so 240 becomes 12 points and 250 also becomes 12.
            int fs = (json["point-size"] * 72) / 1440;
            BitArray bits = new BitArray(new int[] { fa });
            bool fixedpitch = bits[0];
            bool bold = bits[1];
            bool paletteColor = bits[2];
            bool italic = bits[3];
            bool redChannel = bits[4];
            bool greenChannel = bits[5];
            bool strikethru = bits[6];
            bool greenChannel1 = bits[7];
            bool subScript = bits[8];
            bool alt = bits[9];
            bool linefeed = bits[10];
            bool slashzero = bits[11];
            bool intercharspace = bits[12];
            string fontname;
            if (fontid == 3)
            {
                fontname = "OCR-B 10 BT";
            }
            else if (fontid == 19)
            {
                fontname = "OCRA";
            }
            else
            {
                // Any other font id maps to Courier when fixed pitch or the alt bit is set,
                // otherwise Arial.
                fontname = (alt || fixedpitch) ? "Courier" : "Arial";
            }
            FontStyle fontstyle = FontStyle.Regular;
            if (bold) fontstyle |= FontStyle.Bold;
            if (italic) fontstyle |= FontStyle.Italic;
            if (strikethru) fontstyle |= FontStyle.Strikeout;
            // Underline is read when the font is selected, so an underline command affects only
            // fonts selected after it.
            if (underline_) fontstyle |= FontStyle.Underline;
            activefont = new Font(fontname, fs, fontstyle);
        }
    }
}
