/*
 * Turns a string into glyph runs, each paired with the text it stands for, and hands every run to
 * a caller's textproc callback. With pdf_settings.UseHarfBuzz set, the native shaper processes the
 * whole string and its glyphs are grouped by cluster value. Otherwise the string may be rewritten
 * for Arabic or Hebrew, mapped to glyph ids by the text_to_glyphs delegate, and walked position by
 * position with readgsub.find_substitution deciding how many glyphs each step consumes and what
 * replaces them. Each callback receives glyph ids, the characters they depict, and the actual text
 * to record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PdfSharp
{
    class hindi
    {
        /// <summary>
        /// Expects colon-separated glyph|cluster pairs; "36|0:41|1" gives glyphs {36,41} and
        /// clusters {0,1}. An entry without exactly one bar throws, including an empty result,
        /// which splits into one empty entry, and ushort.Parse throws on non-numeric or
        /// out-of-range values.
        /// </summary>
        static public void parse_harfbuzz_result(string result, out List<ushort> gly_list, out List<ushort> cluster_list)
        {
            string[] tuple_list = result.Split(':');
            gly_list = new List<ushort>();
            cluster_list = new List<ushort>();

            for (int i = 0; i < tuple_list.Length; i++)
            {
                string[] tuple = tuple_list[i].Split('|');
                if (tuple.Length != 2)
                {
                    throw new Exception("HarfBuzz returned incorrect result.");
                }

                ushort clust = ushort.Parse(tuple[1]);
                ushort g = ushort.Parse(tuple[0]);
                gly_list.Add(g);
                cluster_list.Add(clust);
            }
        }

        /// <summary>
        /// Scans the sorted clusters for clust_begin and returns one less than the next larger
        /// value, the last character index of that cluster; for {0,0,2,5} and clust_begin 2 the end
        /// is 4. The largest value gets ushort.MaxValue, meaning the rest of the string, and a
        /// value not present throws.
        /// </summary>
        static public void find_cluster_range(ushort[] cluster_list_sorted, ushort clust_begin, out ushort clust_end)
        {
            bool found = false;
            foreach (ushort c in cluster_list_sorted)
            {
                if (c == clust_begin)
                {
                    found = true;
                    continue; //try to find another occurence of clust_begin
                }
                else if (found && c != clust_begin)
                {
                    clust_end = (ushort)(c - 1);
                    return;
                }
            }
            if (!found)
            {
                throw new Exception("cluster not found");
            }
            clust_end = ushort.MaxValue;
            return;
        }

        static public void process_text_harfbuzz(string s, textproc tp)
        {
            // An empty string produces no callbacks at all.
            if (s.Length == 0)
            {
                return;
            }
            // Reserves twelve characters of shaped output per input character plus one; a
            // 5-character string gives 61.
            int buffer_size = (s.Length * 12) + 1;
            StringBuilder builder = new StringBuilder(buffer_size);
            // Any non-zero return is treated as failure and thrown with its code.
            int error_code = harfbuzz.harfbuzz_shape(s, builder, buffer_size);
            if (error_code != 0)
            {
                throw new Exception("Shaping using HarfBuzz failed. Error code: " + error_code.ToString());
            }
            List<ushort> gly_list; List<ushort> cluster_list;
            List<ushort> processed_clusters = new List<ushort>(); //for tracking clusters which were already processed
            parse_harfbuzz_result(builder.ToString(), out gly_list, out cluster_list);
            // The sorted copy lets find_cluster_range find the next cluster start whatever order
            // the glyphs arrive in.
            ushort[] cluster_list_sorted = cluster_list.OrderBy(x => x).ToArray();

            for (int i = 0; i < gly_list.Count; i++)
            {
                ushort this_cluster = cluster_list[i];
                ushort this_glyph = gly_list[i];
                List<ushort> gly_array = new List<ushort>();
                List<char> chr_array = new List<char>();
                gly_array.Add(this_glyph);
                // Extends i over the following glyphs that share this cluster so they go out as
                // one run; after the loop i points at the run's last glyph and the outer i++ moves
                // past it.
                for (; ; i++)
                {
                    if (i + 1 == gly_list.Count || cluster_list[i + 1] != this_cluster)
                    {
                        break;
                    }
                    gly_array.Add(gly_list[i + 1]);
                }
                // Characters are attached only the first time a cluster value is seen; a later,
                // non-adjacent run with the same value goes out with an empty character array so
                // no text is repeated.
                if (processed_clusters.IndexOf(this_cluster) < 0)
                {
                    processed_clusters.Add(this_cluster);
                    ushort this_cluster_end;
                    find_cluster_range(cluster_list_sorted, this_cluster, out this_cluster_end);
                    // Copies from the cluster start through its end, bounded by the string length,
                    // so the last cluster takes the remainder. For "abcde" with clusters {0,2},
                    // cluster 0 gets "ab" and cluster 2 gets "cde".
                    for (int j = this_cluster; j < s.Length; j++)
                    {
                        if (j > this_cluster_end)
                        {
                            break;
                        }
                        chr_array.Add(s[j]);
                    }
                }
                // The same characters serve as both depicted text and actual text.
                tp(gly_array.ToArray(), chr_array.ToArray(), chr_array.ToArray());
            }
        }

        public delegate ushort[] text_to_glyphs(string s);
        public delegate void textproc(ushort[] glys, char[] text, char[] actualtext);
        /// <summary>
        /// On the non-HarfBuzz path gs may be null, in which case find_substitution never matches
        /// and every glyph is emitted alone. tp may also be null here, and then nothing is emitted.
        /// </summary>
        static public void process_text(gsub gs, string s, text_to_glyphs ttg, textproc tp)
        {
            if (pdf_settings.UseHarfBuzz)
            {
                process_text_harfbuzz(s, tp);
                return;
            }
            // Later steps take characters from s by glyph position, so they read the rewritten
            // string, not the caller's original.
            if (pdf_settings.ParseArabic)
            {
                s = arabic.parse_arabic(s);
            }
            if (pdf_settings.ParseHebrew)
            {
                s = hebrew.parse_hebrew(s);
            }
            ushort[] glys = ttg(s);
            for (ushort Index = 0; Index < glys.Length; Index++)
            {
                ushort[] new_glys; ushort[] letter_order;
                ushort comp_cnt;
                // On a match, comp_cnt input glyphs starting at Index are replaced by new_glys;
                // letter_order, when present, names for each consumed position the output glyph
                // that depicts it.
                if (readgsub.find_substitution(gs, glys, Index, out new_glys, out letter_order, out comp_cnt))
                {
                    if (new_glys.Length > 1)
                    {
                        // Several output glyphs need one letter_order entry per consumed input
                        // glyph, otherwise this throws.
                        if (letter_order == null || comp_cnt != letter_order.Length)
                        {
                            throw new Exception("Incorrect letter order parameter");
                        }
                        // text_span_map gives each run of input positions with equal letter_order
                        // entries the next output slot in reading order. For letter_order {1,1,0}
                        // the map is {0,0,1}. Glyph 0 (the moved vowel) then depicts char 2 but
                        // stands for chars 0-1, and glyph 1 depicts chars 0-1 but stands for char 2,
                        // so the concatenated actualtext keeps s in order.
                        ushort component = 0;
                        List<ushort> text_span_map = new List<ushort>();
                        for (ushort i = 0; i < comp_cnt; i++)
                        {
                            if (i > 0 && letter_order[i] != letter_order[i - 1])
                            {
                                component++;
                            }
                            text_span_map.Add(component);
                        }
                        // Every new glyph goes out as its own single-glyph run so each can carry
                        // its own depicted and actual text.
                        for (ushort i = 0; i < new_glys.Length; i++)
                        {
                            ushort new_glyph = new_glys[i];
                            List<char> the_chars = new List<char>();
                            List<char> act_chars = new List<char>();
                            for (ushort j = 0; j < comp_cnt; j++)
                            {
                                if (letter_order[j] == i)
                                {
                                    the_chars.Add(s[Index + j]);
                                }
                                if (text_span_map[j] == i)
                                {
                                    act_chars.Add(s[Index + j]);
                                }
                            }
                            if (tp != null)
                            {
                                tp(new ushort[] { new_glyph }, the_chars.ToArray(), act_chars.ToArray());
                            }
                        }
                    }
                    else
                    {
                        // A single replacement, either a one-to-one swap or a ligature, gets all
                        // consumed characters as both texts; an f,i ligature with comp_cnt 2 gets
                        // {'f','i'}.
                        List<char> chars = new List<char>();
                        for (ushort j = 0; j < comp_cnt; j++)
                        {
                            chars.Add(s[Index + j]);
                        }
                        if (tp != null)
                        {
                            tp(new ushort[] { new_glys[0] }, chars.ToArray(), chars.ToArray());
                        }
                    }
                    // Skips the extra consumed glyphs; with the loop's own Index++ the walk
                    // resumes at Index + comp_cnt.
                    Index += (ushort)(comp_cnt - 1);
                }
                else
                {
                    // if no substitution could be found, just render the character by itself
                    char[] chr = { s[Index] };
                    if (tp != null)
                    {
                        tp(new ushort[] { glys[Index] }, chr, chr);
                    }
                }
            }
        }
    }
}
