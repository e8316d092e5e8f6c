/*
 * One type 1 single substitution subtable; glyph_id and new_glyph_id are parallel lists mapping
 * each covered glyph to its replacement.
 */
using System.Collections.Generic;

namespace PdfSharp
{
    class single_subtable
    {
        public ushort offset;
        public ushort subtformat, coverage_offset, delta_glyph, glyph_count;
        public List<ushort> glyph_id = new List<ushort>();
        public List<ushort> new_glyph_id = new List<ushort>();
    }
}
