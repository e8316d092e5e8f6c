/*
 * Parses an OpenType GSUB table from a BinaryReader2 whose stream offset 0 is the table start,
 * then answers substitution queries at one glyph position. parse_gsub reads the header, feature
 * list, script list and lookup list; apply_features picks lookups for the configured script and
 * language; load_lookup and read_subtable read only those lookups' single (type 1) and ligature
 * (type 4) subtables; expand_ligatures then flattens ligatures built from other ligatures. Every
 * reader seeks before reading because the stream position is shared. Three settable static glyph
 * ids mark glyphs that matching moves in front of the glyph or ligature they follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PdfSharp
{
    class readgsub
    {
        public delegate void new_item(ushort ni);

        /// <summary>
        /// Reads cnt consecutive 16-bit values from the current position and hands each to ni in
        /// order; callers seek first, and a count of zero reads nothing.
        /// </summary>
        public static void read_array(BinaryReader2 br, ushort cnt, new_item ni)
        {
            for (int i = 0; i < cnt; i++)
            {
                ushort val = br.ReadUInt16();
                ni(val);
            }
        }

        /// <summary>
        /// Lazily yields covered glyphs in coverage index order. As an iterator it seeks only when
        /// enumeration begins, so callers take ToList at once, before any other read moves the
        /// shared stream. Format 1 lists glyphs directly; format 2 expands ranges, so range 10 to
        /// 12 yields 10, 11, 12. Any other format yields nothing.
        /// </summary>
        public static IEnumerable<ushort> parse_coverage_table(BinaryReader2 br, int offset)
        {
            br.BaseStream.Seek(offset, SeekOrigin.Begin);
            ushort coverageformat = br.ReadUInt16();
            if (coverageformat == 1)
            {
                ushort glyph_count = br.ReadUInt16();
                for (int i = 0; i < glyph_count; i++)
                {
                    ushort glyph = br.ReadUInt16();
                    yield return glyph;
                }
            }
            else if (coverageformat == 2)
            {
                uint rangeIndex = 0;
                ushort num_ranges = br.ReadUInt16();
                for (int i = 0; i < num_ranges; i++)
                {
                    ushort range_begin_glyph = br.ReadUInt16();
                    ushort range_end_glyph = br.ReadUInt16();
                    ushort startCoverageIndex = br.ReadUInt16();
                    // Each range must start at the running coverage index; after ranges 10-12 and
                    // 20-21 the next range needs start index 5, and any gap or overlap throws.
                    if (rangeIndex != startCoverageIndex)
                    {
                        throw new Exception("malformed coverage table (GSUB)");
                    }
                    // glyph is an int so stepping past an end of 65535 stops the loop instead of
                    // wrapping; the do-while still yields range_begin_glyph even when the end is
                    // lower.
                    int glyph = range_begin_glyph;
                    do
                    {
                        yield return (ushort)glyph;
                        glyph++;
                        rangeIndex++;
                    }
                    while (glyph <= range_end_glyph);
                }
            }
        }

        /// <summary>
        /// Reads the bodies of the subtables load_lookup listed, so lt.type and the subtable
        /// offsets must already be loaded; read_subtables turns repeat calls into no-ops.
        /// </summary>
        static public void read_subtable(lookup_table lt, BinaryReader2 br, gsub gs)
        {
            if (lt.read_subtables)
            {
                return;
            }
            lt.read_subtables = true;
            if (lt.type == 4)
            {
                foreach (ligature_subtable sb in lt.ligsubtable)
                {
                    // Subtable offsets are relative to the lookup, lookup offsets to the lookup
                    // list, and the lookup list offset to the table start, hence the three-way
                    // sum.
                    int subtable_location = gs.offset_lookuplist + lt.offset + sb.offset;
                    br.BaseStream.Seek(subtable_location, SeekOrigin.Begin);
                    sb.subtformat = br.ReadUInt16();
                    sb.coverage_offset = br.ReadUInt16();
                    sb.ligset_count = br.ReadUInt16();
                    // Only format 1 is read; any other format leaves the ligature set list empty,
                    // so that subtable never matches.
                    if (sb.subtformat == 1)
                    {
                        read_array(br, sb.ligset_count, delegate(ushort x)
                        {
                            ligature_set_table newitem = new ligature_set_table();
                            newitem.offset = x;
                            sb.ligset_table.Add(newitem);
                        });
                        // Coverage index k pairs with ligature set k, which is how each set learns
                        // its first glyph.
                        List<ushort> glyph_coverage_table = parse_coverage_table(br, subtable_location + sb.coverage_offset).ToList();
                        ushort glyph_cnt = 0;
                        foreach (ligature_set_table lst in sb.ligset_table)
                        {
                            // More ligature sets than covered glyphs throws instead of indexing
                            // past the coverage list.
                            if (glyph_cnt >= glyph_coverage_table.Count)
                            {
                                throw new Exception("malformed ligature subtable (GSUB)");
                            }
                            lst.glyph_coverage = glyph_coverage_table[glyph_cnt];
                            glyph_cnt++;
                            // Ligature set offsets are relative to the subtable start, and each
                            // ligature offset is relative to its set.
                            br.BaseStream.Seek(subtable_location + lst.offset, SeekOrigin.Begin);
                            lst.lig_count = br.ReadUInt16();
                            read_array(br, lst.lig_count, delegate (ushort x)
                            {
                                ligature_table newitem = new ligature_table();
                                newitem.offset = x;
                                lst.lig_table.Add(newitem);
                            });
                            foreach (ligature_table lt2 in lst.lig_table)
                            {
                                int this_offset = subtable_location + lst.offset + lt2.offset;
                                br.BaseStream.Seek(this_offset, SeekOrigin.Begin);
                                lt2.lig_substitute = br.ReadUInt16();
                                lt2.comp_count = br.ReadUInt16();
                                // A count of zero would make the comp_count - 1 read below wrap to
                                // 65535, so it is rejected.
                                if (lt2.comp_count == 0)
                                {
                                    throw new Exception("malformed ligature table (GSUB)");
                                }
                                lt2.components = new ushort[lt2.comp_count];
                                // A ligature record omits its first component, so it is taken from
                                // the set's covered glyph and only comp_count - 1 ids are read; a
                                // three-glyph ligature reads two.
                                lt2.components[0] = lst.glyph_coverage;
                                ushort y = 1;
                                read_array(br, (ushort)(lt2.comp_count - 1), delegate(ushort x)
                                {
                                    lt2.components[y] = x;
                                    y++;
                                });
                            }
                        }
                    }
                }
            }
            else if (lt.type == 1)
            {
                foreach (single_subtable sb in lt.single_subtable)
                {
                    int subtable_location = gs.offset_lookuplist + lt.offset + sb.offset;
                    br.BaseStream.Seek(subtable_location, SeekOrigin.Begin);
                    sb.subtformat = br.ReadUInt16();
                    sb.coverage_offset = br.ReadUInt16();
                    // Format 1 stores one delta for every covered glyph; any other format value is
                    // read as a list of replacement glyphs.
                    if (sb.subtformat == 1)
                    {
                        sb.delta_glyph = br.ReadUInt16();
                    }
                    else
                    {
                        sb.glyph_count = br.ReadUInt16();
                        read_array(br, sb.glyph_count, delegate(ushort x)
                        {
                            sb.new_glyph_id.Add(x);
                        });
                    }
                    // The coverage table is read after the header fields, so the reader position
                    // left by the replacement list no longer matters.
                    sb.glyph_id = parse_coverage_table(br, subtable_location + sb.coverage_offset).ToList();
                    // In the list form each covered glyph needs a replacement at the same index,
                    // so a shorter list throws; a longer one is accepted.
                    if (sb.subtformat != 1 && sb.new_glyph_id.Count < sb.glyph_id.Count)
                    {
                        throw new Exception("malformed single substitution subtable (GSUB)");
                    }
                    if (sb.subtformat == 1)
                    {
                        foreach (ushort s in sb.glyph_id)
                        {
                            // The cast wraps modulo 65536, so glyph 65530 with delta 10 becomes 4.
                            sb.new_glyph_id.Add((ushort)(s + sb.delta_glyph));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads subtables only for lookups chosen by apply_features; every other lookup stays
        /// unread.
        /// </summary>
        static public void read_applied_subtables(BinaryReader2 br, gsub gs)
        {
            foreach (lookup_table lt in gs.applied_features)
            {
                read_subtable(lt, br, gs);
            }
        }

        /// <summary>
        /// Reads every feature record before visiting any feature table, because the records and
        /// the tables sit at different offsets and the reader has one position; feature table
        /// offsets are relative to the feature list.
        /// </summary>
        public static void parse_featurelist(BinaryReader2 br, gsub gs)
        {
            br.BaseStream.Seek(gs.offset_featurelist, SeekOrigin.Begin);
            gs.num_features = br.ReadUInt16();
            for (int i = 0; i < gs.num_features; i++)
            {
                gsub_feature ft = new gsub_feature();
                ft.tag = new string(br.ReadChars(4));
                ft.offset = br.ReadUInt16();
                gs.features.Add(ft);
            }
            foreach (gsub_feature af in gs.features)
            {
                br.BaseStream.Seek(gs.offset_featurelist + af.offset, SeekOrigin.Begin);
                af.feature_params = br.ReadUInt16();
                af.lookup_count = br.ReadUInt16();
                for (int i = 0; i < af.lookup_count; i++)
                {
                    ushort val = br.ReadUInt16();
                    af.lookuplistindex.Add(val);
                }
            }
        }

        /// <summary>
        /// Builds each script's language systems, putting an entry tagged "default" first when the
        /// script has a default offset, so apply_features can select it by that tag.
        /// </summary>
        public static void parse_scriptlist(BinaryReader2 br, gsub gs)
        {
            br.BaseStream.Seek(gs.offset_scriptlist, SeekOrigin.Begin);
            gs.num_scripts = br.ReadUInt16();
            for (int i = 0; i < gs.num_scripts; i++)
            {
                gsub_script sc = new gsub_script();
                sc.tag = new string(br.ReadChars(4));
                sc.offset = br.ReadUInt16();
                gs.scripts.Add(sc);
            }
            foreach (gsub_script sc in gs.scripts)
            {
                br.BaseStream.Seek(gs.offset_scriptlist + sc.offset, SeekOrigin.Begin);
                sc.default_lang_sys = br.ReadUInt16();
                sc.lang_sys_count = br.ReadUInt16();
                // An offset of zero means the script has no default language system.
                if (sc.default_lang_sys != 0)
                {
                    lang_sys tmp = new lang_sys();
                    tmp.tag = "default";
                    tmp.offset = sc.default_lang_sys;
                    sc.lang_sys.Add(tmp);
                }
                for (int i = 0; i < sc.lang_sys_count; i++)
                {
                    lang_sys ls = new lang_sys();
                    ls.tag = new string(br.ReadChars(4));
                    ls.offset = br.ReadUInt16();
                    sc.lang_sys.Add(ls);
                }
                foreach (lang_sys ls in sc.lang_sys)
                {
                    // Language system offsets, the default one included, are relative to the
                    // script table.
                    br.BaseStream.Seek(gs.offset_scriptlist + sc.offset + ls.offset, SeekOrigin.Begin);
                    ls.lookup_order = br.ReadUInt16();
                    ls.req_feature_index = br.ReadUInt16();
                    ls.feature_count = br.ReadUInt16();
                    // 0xffff means no required feature; otherwise the required feature index goes
                    // ahead of the others, so its lookups come first in applied_features.
                    if (ls.req_feature_index != 0xffff)
                    {
                        ls.featureindex.Add(ls.req_feature_index);
                    }
                    for (int i = 0; i < ls.feature_count; i++)
                    {
                        ushort val = br.ReadUInt16();
                        ls.featureindex.Add(val);
                    }
                }
            }
        }

        /// <summary>
        /// Reads one lookup's type, flag and subtable offsets, creating empty subtable objects for
        /// types 1 and 4 only, so other types never substitute. loaded prevents a second call from
        /// appending duplicate subtables.
        /// </summary>
        static public void load_lookup(gsub gs, BinaryReader2 br, lookup_table lt)
        {
            if (lt.loaded)
            {
                return;
            }
            lt.loaded = true;
            br.BaseStream.Seek(gs.offset_lookuplist + lt.offset, SeekOrigin.Begin);
            lt.type = br.ReadUInt16();
            lt.flag = br.ReadUInt16();
            lt.subtable_count = br.ReadUInt16();
            for (int i = 0; i < lt.subtable_count; i++)
            {
                ushort offset = br.ReadUInt16();
                if (lt.type == 1)
                {
                    single_subtable sb = new single_subtable();
                    sb.offset = offset;
                    lt.single_subtable.Add(sb);
                }
                else if (lt.type == 4)
                {
                    ligature_subtable ls = new ligature_subtable();
                    ls.offset = offset;
                    lt.ligsubtable.Add(ls);
                }
            }
        }

        /// <summary>
        /// Accepts only a header whose first 32 bits are 0x00010000, then reads the three list
        /// offsets relative to the table start.
        /// </summary>
        static public gsub parse_gsub(BinaryReader2 br)
        {
            gsub gs = new gsub();
            br.BaseStream.Seek(0, SeekOrigin.Begin);
            if (br.ReadUInt32() != 0x00010000)
            {
                throw new Exception("unexpected GSUB header");
            }
            gs.offset_scriptlist = br.ReadUInt16();
            gs.offset_featurelist = br.ReadUInt16();
            gs.offset_lookuplist = br.ReadUInt16();
            parse_featurelist(br, gs);
            parse_scriptlist(br, gs);
            // Lookup offsets are stored with their list index, which apply_features uses to avoid
            // adding a lookup twice.
            br.BaseStream.Seek(gs.offset_lookuplist, SeekOrigin.Begin);
            ushort count = br.ReadUInt16();
            for (ushort i = 0; i < count; i++)
            {
                lookup_table lt = new lookup_table();
                lt.offset = br.ReadUInt16();
                lt.index = i;
                gs.LookupTable.Add(lt);
            }

            // Script and language are taken from pdf_settings at parse time; only the lookups they
            // select are loaded below.
            apply_features(gs, pdf_settings.OpenTypeScript, pdf_settings.OpenTypeLanguageSystem); // set applied_features
            foreach (lookup_table lt in gs.applied_features)
            {
                load_lookup(gs, br, lt);
            }
            // expand_ligatures must follow the subtable reads because it searches ligatures across
            // all applied lookups.
            read_applied_subtables(br, gs);
            expand_ligatures(gs);

            return gs;
        }
        /// <summary>
        /// Picks the script by tag, or the first script when script_tag is empty, then the first
        /// language system whose tag equals lang_tag exactly; when either is missing,
        /// applied_features is left as it was. Each referenced feature adds its lookups in feature
        /// order, skipping indices already present, so a lookup shared by two features keeps the
        /// first feature in its feature field.
        /// </summary>
        public static void apply_features(gsub gs, string script_tag, string lang_tag)
        {
            gsub_script script = null;
            if (script_tag.Length > 0)
            {
                List<gsub_script> l = gs.scripts.Where(x => x.tag == script_tag).ToList();
                if (l.Count == 0)
                {
                    return;
                }
                script = l[0];
            }
            else
            {
                if (gs.scripts.Count == 0)
                {
                    return;
                }
                script = gs.scripts[0];
            }

            List<lang_sys> ls = script.lang_sys.Where(x => x.tag == lang_tag).ToList();
            if (ls.Count == 0)
            {
                return;
            }

            foreach (ushort index in ls[0].featureindex)
            {
                // Indices beyond the parsed lists throw a descriptive error instead of an index
                // exception.
                if (index >= gs.features.Count)
                {
                    throw new Exception("malformed feature index (GSUB)");
                }
                gsub_feature ft = gs.features[index];
                foreach (ushort idx in ft.lookuplistindex)
                {
                    if (idx >= gs.LookupTable.Count)
                    {
                        throw new Exception("malformed lookup index (GSUB)");
                    }
                    if (gs.applied_features.Where(x => x.index == idx).Count() == 0)
                    {
                        gs.LookupTable[idx].feature = ft;
                        gs.applied_features.Add(gs.LookupTable[idx]);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first feature in list order whose lookup indices contain idx, or null; it
        /// searches all features, not only applied ones.
        /// </summary>
        public static gsub_feature find_feature(gsub gs, ushort idx)
        {
            foreach (gsub_feature ft in gs.features)
            {
                foreach (ushort look in ft.lookuplistindex)
                {
                    if (look == idx)
                    {
                        return ft;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Tries applied lookups in order and returns the first match at startidx, so earlier
        /// lookups win; a null gs or a startidx at or past the end gives no match.
        /// </summary>
        static public bool find_substitution(gsub gs, ushort[] input_glyphs, ushort startidx, out ushort[] output_glyphs, 
            out ushort[] letter_order, out ushort comp_cnt)
        {
            if (gs == null || input_glyphs.Length - startidx < 1)
            {
                comp_cnt = 0; output_glyphs = null; letter_order = null;
                return false;
            }

            foreach (lookup_table lt in gs.applied_features)
            {
                if (apply_lookup(gs, lt, input_glyphs, startidx,
                    out output_glyphs, out letter_order, out comp_cnt))
                {
                    return true;
                }
            }
            comp_cnt = 0; output_glyphs = null; letter_order = null;
            return false;
        }

        /// <summary>
        /// These start as ushort.MaxValue and are compared by is_invert_glyph against the glyph
        /// after a match.
        /// </summary>
        static public ushort devanagari_vowel_i_glyph = ushort.MaxValue;
        static public ushort tamil_vowel_ee_glyph = ushort.MaxValue;
        static public ushort tamil_vowel_ai_glyph = ushort.MaxValue;

        /// <summary>
        /// Returns the glyph idx positions after startidx, or 0 past the end; that 0 counts as
        /// reorderable only if one of the static ids was set to 0.
        /// </summary>
        static public ushort next_glyph(ushort[] input_glyphs, ushort startidx, ushort idx)
        {
            if (startidx + idx < input_glyphs.Length)
            {
                return input_glyphs[startidx + idx];
            }
            return 0;
        }

        /// <summary>
        /// the_gly is always gly, handing callers the glyph to move whether or not it matched.
        /// </summary>
        public static bool is_invert_glyph(ushort gly, out ushort the_gly)
        {
            the_gly = gly;
            if (gly == devanagari_vowel_i_glyph || gly == tamil_vowel_ee_glyph || 
                gly == tamil_vowel_ai_glyph)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tries single substitutions, then ligatures, then a plain reorder, and reports how many
        /// input glyphs were consumed. When the glyph right after the consumed span is reorderable
        /// it is consumed too and placed first in the output, with letter_order 1 for each earlier
        /// input and 0 for it, which process_text uses to split the text.
        /// </summary>
        static public bool apply_lookup(gsub gs, lookup_table lt, ushort[] input_glyphs, ushort startidx, 
            out ushort[] output_glyphs, out ushort[] letter_order, out ushort comp_cnt)
        {
            if (gs == null || input_glyphs.Length - startidx < 1)
            {
                comp_cnt = 0; output_glyphs = null; letter_order = null;
                return false;
            }

            foreach (single_subtable ss in lt.single_subtable)
            {
                // i follows the coverage index, so new_glyph_id[i] is the replacement for the
                // matched glyph.
                int i = 0; 
                foreach (ushort x in ss.glyph_id)
                {
                    if (x == input_glyphs[startidx])
                    {
                        ushort next;
                        if (is_invert_glyph(next_glyph(input_glyphs, startidx, 1), out next))
                        {
                            output_glyphs = new ushort[] { next, ss.new_glyph_id[i] };
                            letter_order = new ushort[] { 1, 0 };
                            comp_cnt = 2;
                            return true;
                        }
                        else
                        {
                            output_glyphs = new ushort[] { ss.new_glyph_id[i] };
                            letter_order = null;
                            comp_cnt = 1;
                            return true;
                        }
                    }
                    i++;
                }
            }

            foreach (ligature_subtable ls in lt.ligsubtable)
            {
                foreach (ligature_set_table lst in ls.ligset_table)
                {
                    if (lst.glyph_coverage == input_glyphs[startidx])
                    {
                        foreach (ligature_table lst2 in lst.lig_table)
                        {
                            // Ligatures longer than the remaining input are skipped; the first
                            // listed ligature that fully matches wins.
                            if (input_glyphs.Length - startidx < lst2.comp_count)
                            {
                                continue;
                            }
                            bool f = true;
                            for (int i = 0; i < lst2.comp_count; i++)
                            {
                                if (input_glyphs[startidx + i] != lst2.components[i])
                                {
                                    f = false;
                                    break;
                                }
                            }
                            if (f)
                            {
                                ushort next;
                                // For an f,i ligature followed by reorderable v, the output is {v,
                                // fi}, comp_cnt 3 and letter_order {1,1,0}.
                                if (is_invert_glyph(next_glyph(input_glyphs, startidx, lst2.comp_count), out next))
                                {
                                    output_glyphs = new ushort[] { next, lst2.lig_substitute };
                                    comp_cnt = (ushort)(lst2.comp_count + 1);
                                    List<ushort> lo = new List<ushort>();
                                    for (ushort i = 0; i < lst2.comp_count; i++)
                                    {
                                        lo.Add(1);
                                    }
                                    lo.Add(0);
                                    letter_order = lo.ToArray();
                                    return true;
                                }
                                else
                                {
                                    comp_cnt = lst2.comp_count;
                                    output_glyphs = new ushort[] { lst2.lig_substitute };
                                    letter_order = null;
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            // if match not found at first input glyph, check for presence of preceding vowel sign
            if (is_invert_glyph(next_glyph(input_glyphs, startidx, 1), out ushort the_next))
            {
                // With no substitution the glyph is kept as it is, but a following reorderable
                // glyph still moves ahead: base b then v becomes {v, b}.
                output_glyphs = new ushort[] { the_next, input_glyphs[startidx] };
                comp_cnt = 2;
                letter_order = new ushort[] { 1, 0 };
                return true;
            }
            comp_cnt = 0; output_glyphs = null; letter_order = null;
            return false;
        }

        /// <summary>
        /// Rewrites ligatures whose components are outputs of other applied ligatures into those
        /// ligatures' components, so matching runs on the plain glyph sequence. If L stands for
        /// f,f, a ligature L,i becomes f,f,i with comp_count 3, and its set's covered glyph becomes
        /// f. The return value is always null.
        /// </summary>
        static public ligature_table expand_ligatures(gsub gs)
        {
            foreach (lookup_table lt in gs.applied_features)
            {
                foreach (ligature_subtable ls in lt.ligsubtable)
                {
                    foreach (ligature_set_table lst in ls.ligset_table)
                    {
                        // original_glyph keeps the coverage from before the rewrite, so components
                        // equal to it reuse is_lig instead of searching again.
                        ushort original_glyph = lst.glyph_coverage;
                        ligature_table is_lig = find_ligature(gs, lst.glyph_coverage);
                        if (is_lig != null)  // first glyph in ligature is also a ligature
                        {
                            lst.glyph_coverage = is_lig.components[0];
                        }
                        foreach (ligature_table lst2 in lst.lig_table)
                        {
                            List<ushort> new_comp = new List<ushort>();
                            foreach (ushort x in lst2.components)
                            {
                                ligature_table inner_lig = is_lig;
                                if (x != original_glyph)
                                {
                                    inner_lig = find_ligature(gs, x);
                                }
                                if (inner_lig != null)
                                {
                                    new_comp.AddRange(inner_lig.components);
                                }
                                else
                                {
                                    new_comp.Add(x);
                                }
                            }
                            lst2.components = new_comp.ToArray();
                            lst2.comp_count = (ushort)(lst2.components.Length);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first ligature across applied lookups whose substitute glyph is lig, or
        /// null.
        /// </summary>
        public static ligature_table find_ligature(gsub gs, ushort lig)
        {
            foreach (lookup_table lt in gs.applied_features)
            {
                foreach (ligature_subtable ls in lt.ligsubtable)
                {
                    foreach (ligature_set_table lst in ls.ligset_table)
                    {
                        foreach (ligature_table lst2 in lst.lig_table)
                        {
                            if (lst2.lig_substitute == lig)
                            {
                                return lst2;
                            }
                        }
                    }
                }
            }
            return null;
        }
    }
}
