using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// The settings and pre-base vowel glyphs are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdfSharp
{
    /// <summary>
    /// Small GSUB tables for the rules and error paths that a real font does not reach. Glyph ids
    /// are the chars' codes, so "fi" stands for glyphs 102 and 105.
    /// </summary>
    public class gsub_tests
    {
        public gsub_tests()
        {
            reset_settings();
        }

        // Every test starts from the default settings.
        internal static void reset_settings()
        {
            pdf_settings.UseHarfBuzz = false;
            pdf_settings.ParseArabic = false;
            pdf_settings.ParseHebrew = false;
            pdf_settings.OpenTypeScript = "";
            pdf_settings.OpenTypeLanguageSystem = "default";
            readgsub.devanagari_vowel_i_glyph = ushort.MaxValue;
        }

        // Lookup type 4 with one ligature first + second -> lig.
        static ushort[] ligature(ushort first, ushort second, ushort lig)
        {
            return new ushort[] { 4, 0, 1, 8, 1, 8, 1, 14, 1, 1, first, 1, 4, lig, 2, second };
        }

        // Lookup type 1, format 1: glyphs first to last, a coverage format 2 range, gain delta.
        static ushort[] single(ushort first, ushort last, ushort delta)
        {
            return new ushort[] { 1, 0, 1, 8, 1, 6, delta, 2, 1, first, last, 0 };
        }

        // The same lookup with its subtable moved 0xFFF0 bytes from the lookup's start, so the
        // subtable lies past 64 KB from the table's start.
        static ushort[] far(ushort[] lookup)
        {
            return lookup.Take(3).Append((ushort)0xFFF0).Concat(new ushort[0x7FF4]).Concat(lookup.Skip(4)).ToArray();
        }

        // Script "latn", whose default language system has the one feature "liga" with the given
        // lookups in order. Each lookup's offsets count from its own start.
        static byte[] gsub_table(params ushort[][] lookups)
        {
            List<ushort> w = new List<ushort> { 1, 0, 10, 30, 0, 1, 0x6C61, 0x746E, 8, 4, 0, 0, 0xFFFF, 1, 0,
                1, 0x6C69, 0x6761, 8, 0, (ushort)lookups.Length };
            for (ushort i = 0; i < lookups.Length; i++)
            {
                w.Add(i);
            }
            w[4] = (ushort)(w.Count * 2);
            w.Add((ushort)lookups.Length);
            int offset = 2 + (2 * lookups.Length);
            foreach (ushort[] lookup in lookups)
            {
                w.Add((ushort)offset);
                offset += 2 * lookup.Length;
            }
            w.AddRange(lookups.SelectMany(x => x));
            return w.SelectMany(x => new byte[] { (byte)(x >> 8), (byte)x }).ToArray();
        }

        static gsub parse(byte[] table)
        {
            return readgsub.parse_gsub(new BinaryReader2(new MemoryStream(table)));
        }

        // One "glyphs|text|actualtext" string per run.
        static List<string> runs(gsub gs, string s)
        {
            List<string> result = new List<string>();
            hindi.process_text(gs, s, t => t.Select(c => (ushort)c).ToArray(),
                (glys, text, actualtext) => result.Add(string.Join(" ", glys) + "|" + new string(text) + "|" + new string(actualtext)));
            return result;
        }

        [Fact]
        public void apply_features_needs_the_script_and_the_language_system()
        {
            byte[] table = gsub_table(ligature('f', 'i', 500));
            Assert.Equal(new[] { "500|fi|fi" }, runs(parse(table), "fi"));

            pdf_settings.OpenTypeScript = "cyrl";
            gsub gs = parse(table);
            Assert.Empty(gs.applied_features);
            Assert.Equal(new[] { "102|f|f", "105|i|i" }, runs(gs, "fi"));

            pdf_settings.OpenTypeScript = "latn";
            pdf_settings.OpenTypeLanguageSystem = "TRK ";
            Assert.Empty(parse(table).applied_features);
        }

        [Fact]
        public void single_substitution_reads_coverage_format_2_and_wraps_the_delta()
        {
            gsub gs = parse(gsub_table(single('a', 'c', 0xFFFF)));
            Assert.Equal(new[] { "96|a|a", "97|b|b", "98|c|c", "100|d|d" }, runs(gs, "abcd"));
            Assert.Equal(new[] { "96|a|a", "100|d|d" }, runs(parse(gsub_table(far(single('a', 'c', 0xFFFF)))), "ad"));
        }

        [Fact]
        public void ligature_made_of_another_ligature_matches_the_plain_glyphs()
        {
            gsub gs = parse(gsub_table(ligature(500, 'i', 501), ligature('f', 'f', 500)));
            Assert.Equal(new[] { "501|ffi|ffi", "500|ff|ff" }, runs(gs, "ffiff"));
            Assert.Equal(new[] { "500|fi|fi" }, runs(parse(gsub_table(far(ligature('f', 'i', 500)))), "fi"));
        }

        [Fact]
        public void pre_base_vowel_is_drawn_first_and_the_actual_text_keeps_reading_order()
        {
            readgsub.devanagari_vowel_i_glyph = 'I';
            gsub gs = parse(gsub_table(single('a', 'a', 1), ligature('f', 'i', 500)));
            Assert.Equal(new[] { "73|I|fi", "500|fi|I", "73|I|a", "98|a|I", "73|I|x", "120|x|I" }, runs(gs, "fiIaIxI"));
        }

        [Fact]
        public void malformed_tables_throw()
        {
            byte[] table = gsub_table(ligature('f', 'i', 500));
            byte[] header = (byte[])table.Clone();
            header[1] = 2;
            byte[] feature_index = (byte[])table.Clone();
            feature_index[29] = 5;
            byte[] lookup_index = (byte[])table.Clone();
            lookup_index[43] = 5;
            ushort[] coverage = single('a', 'c', 1);
            coverage[11] = 1;
            ushort[] more_sets = ligature('f', 'i', 500);
            more_sets[6] = 2;
            ushort[] no_components = ligature('f', 'i', 500);
            no_components[14] = 0;
            // Format 2 with one substitute for three covered glyphs.
            ushort[] few_substitutes = { 1, 0, 1, 8, 2, 8, 1, 'x', 2, 1, 'a', 'c', 0 };

            Assert.Equal("unexpected GSUB header", Assert.Throws<Exception>(() => parse(header)).Message);
            Assert.Equal("malformed feature index (GSUB)", Assert.Throws<Exception>(() => parse(feature_index)).Message);
            Assert.Equal("malformed lookup index (GSUB)", Assert.Throws<Exception>(() => parse(lookup_index)).Message);
            Assert.Equal("malformed coverage table (GSUB)", Assert.Throws<Exception>(() => parse(gsub_table(coverage))).Message);
            Assert.Equal("malformed ligature subtable (GSUB)", Assert.Throws<Exception>(() => parse(gsub_table(more_sets))).Message);
            Assert.Equal("malformed ligature table (GSUB)", Assert.Throws<Exception>(() => parse(gsub_table(no_components))).Message);
            Assert.Equal("malformed single substitution subtable (GSUB)", Assert.Throws<Exception>(() => parse(gsub_table(few_substitutes))).Message);
        }
    }
}
