/*
 * Holds one parsed GSUB table: header offsets, its feature, script and lookup lists, and the
 * lookups chosen for the active script and language.
 */
using System.Collections.Generic;

namespace PdfSharp
{
    class gsub
    {
        public List<lookup_table> LookupTable = new List<lookup_table>();
        public List<lookup_table> applied_features = new List<lookup_table>();
        public List<gsub_feature> features = new List<gsub_feature>();
        public List<gsub_script> scripts = new List<gsub_script>();
        public ushort offset_scriptlist, offset_featurelist, offset_lookuplist, num_features, num_scripts;
    }
}
