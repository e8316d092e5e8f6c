/*
 * One script record with its tag and the language systems beneath it.
 */
using System.Collections.Generic;

namespace PdfSharp
{
    class gsub_script
    {
        public ushort offset, default_lang_sys, lang_sys_count;
        public string tag = "";
        public List<lang_sys> lang_sys = new List<lang_sys>();
    }
}
