/*
 * Ligatures that all begin with glyph_coverage, read from one ligature set.
 */
using System.Collections.Generic;

namespace PdfSharp
{
    class ligature_set_table
    {
        public ushort offset;
        public ushort glyph_coverage, lig_count;
        public List<ligature_table> lig_table = new List<ligature_table>();
    }
}
