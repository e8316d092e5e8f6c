/*
 * One feature record: its tag and the lookup indices it enables.
 */
using System.Collections.Generic;

namespace PdfSharp
{
    class gsub_feature
    {
        public ushort offset, feature_params, lookup_count;
        public List<ushort> lookuplistindex = new List<ushort>();
        public string tag = "";
    }
}
