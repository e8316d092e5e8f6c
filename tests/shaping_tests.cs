/*
 * Checks the shaping path on real font files read from fixed paths, with the same calls the
 * example makes: the GSUB table is parsed, the pre-base vowel glyph is looked up in the cmap, and
 * hindi.process_text reports runs that each test checks by text, glyphs and actual text. The
 * settings, harfbuzz.font_file and the vowel glyph are static and shared between tests. The
 * constructor resets them, and the assembly attribute keeps tests from running in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarfBuzzSharp;
using Xunit;

namespace PdfSharp
{
    /// <summary>
    /// Runs on real fonts from Debian's fonts-lohit-deva and fonts-dejavu-core, joined as the
    /// example joins them.
    /// </summary>
    public class shaping_tests
    {
        const string lohit = "/usr/share/fonts/truetype/lohit-devanagari/Lohit-Devanagari.ttf";
        const string dejavu = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

        public shaping_tests()
        {
            // reset_settings leaves harfbuzz.font_file alone, so runs sets it on every call.
            gsub_tests.reset_settings();
        }

        // Hands the font's GSUB table and cmap to hindi.process_text and returns its runs.
        static List<(ushort[] glys, string text, string actualtext)> runs(string font_file, string s)
        {
            List<(ushort[], string, string)> result = new List<(ushort[], string, string)>();
            // With UseHarfBuzz on, harfbuzz_shape then opens the same font whose cmap maps the
            // chars below.
            harfbuzz.font_file = font_file;
            using (Blob blob = Blob.FromFile(font_file))
            using (Face face = new Face(blob, 0))
            using (Font font = new Font(face))
            using (Blob table = face.ReferenceTable(Tag.Parse("GSUB")))
            {
                // parse_gsub reads the script and language system from pdf_settings here, so a
                // test must set them before calling runs.
                gsub gs = readgsub.parse_gsub(new BinaryReader2(new MemoryStream(table.AsSpan().ToArray())));
                uint g;
                // Falls back to ushort.MaxValue when the font has no U+093F, the same value
                // reset_settings gives.
                readgsub.devanagari_vowel_i_glyph = font.TryGetGlyph(0x093F, out g) ? (ushort)g : ushort.MaxValue;
                // A char missing from the cmap becomes glyph 0.
                hindi.process_text(gs, s, t => t.Select(c => font.TryGetGlyph(c, out g) ? (ushort)g : (ushort)0).ToArray(),
                    (glys, text, actualtext) => result.Add((glys, new string(text), new string(actualtext))));
            }
            return result;
        }

        [Fact]
        public void devanagari_conjunct_is_one_glyph_and_vowel_i_comes_before_its_letter()
        {
            pdf_settings.OpenTypeScript = "dev2";
            var r = runs(lohit, "क्षत्रिय हिन्दी");
            Assert.Contains(r, x => x.text == "क्ष" && x.glys.Length == 1);
            // The vowel's run comes before its letter's run. It shows ि but carries the letter's
            // actual text, so joining the actual texts still gives reading order.
            int i = r.FindIndex(x => x.text == "ि");
            Assert.Equal(readgsub.devanagari_vowel_i_glyph, r[i].glys[0]);
            Assert.Equal(("र", "ि"), (r[i + 1].text, r[i + 1].actualtext));
            Assert.Equal("क्षत्रिय हिन्दी", string.Concat(r.Select(x => x.actualtext)));
        }

        [Fact]
        public void arabic_letters_take_their_forms_and_go_to_visual_order()
        {
            pdf_settings.ParseArabic = true;
            // In سلام the lam is followed by alef U+0627, at index 3 in alefs, and follows seen,
            // which joins on. That gives 0xFEF5 + 6 + 1 = 0xFEFC.
            var r = runs(dejavu, "سلام عليكم");
            // Final meem, medial kaf, yeh and lam, initial ain; isolated meem, final lam-alef,
            // initial seen.
            Assert.Equal("\uFEE2\uFEDC\uFEF4\uFEE0\uFECB \uFEE1\uFEFC\uFEB3", string.Concat(r.Select(x => x.text)));
            // Glyph 0 would mean a presentation form missing from the font.
            Assert.DoesNotContain(r, x => x.glys[0] == 0);
        }

        [Fact]
        public void hebrew_goes_to_visual_order_with_each_point_after_its_letter()
        {
            pdf_settings.ParseHebrew = true;
            // Shin carries qamats and the shin dot, and vav carries holam. The points stay after
            // their letters when the letters are reversed.
            var r = runs(dejavu, "\u05E9\u05B8\u05C1\u05DC\u05D5\u05B9\u05DD");
            Assert.Equal("\u05DD\u05D5\u05B9\u05DC\u05E9\u05B8\u05C1", string.Concat(r.Select(x => x.text)));
        }

        [Fact]
        public void latin_beside_arabic_and_hebrew_keeps_its_order()
        {
            pdf_settings.ParseArabic = true;
            pdf_settings.ParseHebrew = true;
            var r = runs(dejavu, "PDF سلام and \u05E9\u05DC\u05D5\u05DD 2026");
            // The Latin word, the digits and the spaces outside each right-to-left run keep their
            // place.
            Assert.Equal("PDF \uFEE1\uFEFC\uFEB3 and \u05DD\u05D5\u05DC\u05E9 2026", string.Concat(r.Select(x => x.text)));
        }

        [Fact]
        public void harfbuzz_runs_follow_its_clusters()
        {
            pdf_settings.UseHarfBuzz = true;
            var r = runs(lohit, "क्षत्रिय");
            // The ि falls inside HarfBuzz's cluster for त्रि, so that run starts with the vowel
            // glyph.
            Assert.Equal(new[] { "क्ष", "त्रि", "य" }, r.Select(x => x.text));
            Assert.Single(r[0].glys);
            Assert.Equal(readgsub.devanagari_vowel_i_glyph, r[1].glys[0]);

            // Right to left: the runs come last char first, each char once.
            r = runs(dejavu, "سلام عليكم");
            Assert.Equal("سلام عليكم", string.Concat(r.Select(x => x.text).Reverse()));
            Assert.Contains(r, x => x.text == "لا" && x.glys.Length == 1);
        }

        [Fact]
        public void harfbuzz_errors_reach_the_caller()
        {
            Assert.Throws<Exception>(() => hindi.parse_harfbuzz_result("", out _, out _));
            Assert.Throws<Exception>(() => hindi.parse_harfbuzz_result("36|0|1", out _, out _));
            ushort end;
            // Cluster 3 belongs to no glyph, and the call throws.
            Assert.Throws<Exception>(() => hindi.find_cluster_range(new ushort[] { 0, 0, 2, 5 }, 3, out end));
            hindi.find_cluster_range(new ushort[] { 0, 0, 2, 5 }, 0, out end);
            Assert.Equal(1, end);
            hindi.find_cluster_range(new ushort[] { 0, 0, 2, 5 }, 5, out end);
            // The last cluster, 5, gives ushort.MaxValue.
            Assert.Equal(ushort.MaxValue, end);

            harfbuzz.font_file = lohit;
            // A size of 2 leaves room for one char, and every shaped glyph needs at least
            // "id|cluster", so the result is 3.
            Assert.NotEqual(0, harfbuzz.harfbuzz_shape("क्ष", new StringBuilder(), 2));
            pdf_settings.UseHarfBuzz = true;
            harfbuzz.font_file = "/nonexistent.ttf";
            Exception e = Assert.Throws<Exception>(() => hindi.process_text(null, "क", null, null));
            Assert.Equal("Shaping using HarfBuzz failed. Error code: 1", e.Message);
        }
    }
}
