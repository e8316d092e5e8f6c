using System.IO;
using System.Linq;
using System.Text;
using HarfBuzzSharp;

namespace PdfSharp
{
    /// <summary>
    /// Shapes text with HarfBuzz, using the font file named by font_file.
    /// </summary>
    class harfbuzz
    {
        static public string font_file;

        /// <summary>
        /// Writes each output glyph as "glyph id|cluster", joined by ':', where the cluster is a
        /// UTF-16 index into s. Returns 0 on success, 1 when no font file is set or found, 2 when
        /// the file holds no glyphs, and 3 when the result needs more than size - 1 chars.
        /// </summary>
        static public int harfbuzz_shape(string s, StringBuilder result, int size)
        {
            if (string.IsNullOrEmpty(font_file) || !File.Exists(font_file))
            {
                return 1;
            }
            using (Blob blob = Blob.FromFile(font_file))
            using (Face face = new Face(blob, 0))
            using (Font font = new Font(face))
            using (HarfBuzzSharp.Buffer buffer = new HarfBuzzSharp.Buffer())
            {
                if (face.GlyphCount == 0)
                {
                    return 2;
                }
                buffer.AddUtf16(s);
                buffer.GuessSegmentProperties();
                font.Shape(buffer);
                string shaped = string.Join(":", buffer.GlyphInfos.Select(x => x.Codepoint + "|" + x.Cluster));
                if (shaped.Length > size - 1)
                {
                    return 3;
                }
                result.Append(shaped);
                return 0;
            }
        }
    }
}
