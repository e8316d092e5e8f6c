/*
 * One type 4 ligature subtable: format, coverage offset, and its ligature sets in coverage order.
 */
using System.Collections.Generic;

namespace PdfSharp
{
    class ligature_subtable
    {
        public ushort offset;
        public ushort subtformat, coverage_offset, ligset_count;
        public List<ligature_set_table> ligset_table = new List<ligature_set_table>();
    }
}
