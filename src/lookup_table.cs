/*
 * One GSUB lookup; loaded and read_subtables make parsing happen once, and only the type 1 or type
 * 4 subtable lists are ever filled.
 */
using System.Collections.Generic;

namespace PdfSharp
{
    class lookup_table
    {
        public bool loaded, read_subtables;
        public gsub_feature feature;
        public List<ligature_subtable> ligsubtable = new List<ligature_subtable>();
        public List<single_subtable> single_subtable = new List<single_subtable>();
        public ushort offset, index, type, flag, subtable_count, mark_filtering_set;
    }
}
