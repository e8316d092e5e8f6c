/*
 * One language system: its tag, offset, and feature indices, with any required feature first.
 */
using System.Collections.Generic;

namespace PdfSharp
{
    class lang_sys
    {
        public ushort offset, lookup_order, req_feature_index, feature_count;
        public string tag = "";
        public List<ushort> featureindex = new List<ushort>();
    }
}
