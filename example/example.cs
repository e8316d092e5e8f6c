using System;
using System.IO;
using System.Linq;
using HarfBuzzSharp;

namespace PdfSharp
{
    /// <summary>
    /// The library's start: reads a font, hands its GSUB table and cmap to the library and prints
    /// one line per run: the glyph ids, the depicted text and the actual text.
    /// Usage: FONTFILE TEXT [--script TAG] [--lang TAG] [--arabic] [--hebrew] [--harfbuzz]
    /// </summary>
    class example
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: FONTFILE TEXT [--script TAG] [--lang TAG] [--arabic] [--hebrew] [--harfbuzz]");
                return 2;
            }
            for (int i = 2; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--script": pdf_settings.OpenTypeScript = args[++i]; break;
                    case "--lang": pdf_settings.OpenTypeLanguageSystem = args[++i]; break;
                    case "--arabic": pdf_settings.ParseArabic = true; break;
                    case "--hebrew": pdf_settings.ParseHebrew = true; break;
                    case "--harfbuzz": pdf_settings.UseHarfBuzz = true; harfbuzz.font_file = args[0]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            using (Blob blob = Blob.FromFile(args[0]))
            using (Face face = new Face(blob, 0))
            using (Font font = new Font(face))
            using (Blob table = face.ReferenceTable(Tag.Parse("GSUB")))
            {
                // The table alone, so that its offsets count from position 0.
                gsub gs = null;
                if (table.Length > 0)
                {
                    gs = readgsub.parse_gsub(new BinaryReader2(new MemoryStream(table.AsSpan().ToArray())));
                }
                ushort glyph_of(char c)
                {
                    uint g;
                    return font.TryGetGlyph(c, out g) ? (ushort)g : 0;
                }
                uint found;
                if (font.TryGetGlyph(0x093F, out found)) readgsub.devanagari_vowel_i_glyph = (ushort)found;
                if (font.TryGetGlyph(0x0BC7, out found)) readgsub.tamil_vowel_ee_glyph = (ushort)found;
                if (font.TryGetGlyph(0x0BC8, out found)) readgsub.tamil_vowel_ai_glyph = (ushort)found;
                hindi.process_text(gs, args[1], s => s.Select(glyph_of).ToArray(), (glys, text, actualtext) =>
                    Console.WriteLine(string.Join(" ", glys) + "\t" + new string(text) + "\t" + new string(actualtext)));
            }
            return 0;
        }
    }
}
