using System.Linq;
using System.Text.RegularExpressions;

namespace PdfSharp
{
    /// <summary>
    /// Hebrew preprocessing: the result, drawn one glyph per char from left to right, shows the
    /// text in order.
    /// </summary>
    class hebrew
    {
        /// <summary>
        /// Reverses each run of Hebrew letters and points (U+0590 to U+05FF, U+FB1D to U+FB4F), with
        /// the spaces between them, each letter keeping its points after it; other text stays as it
        /// is.
        /// </summary>
        static public string parse_hebrew(string s)
        {
            const string rtl = "\u0590-\u05FF\uFB1D-\uFB4F";
            return Regex.Replace(s, "[" + rtl + "](?:[" + rtl + " ]*[" + rtl + "])?",
                m => string.Concat(Regex.Matches(m.Value, ".[\u0591-\u05BD\u05BF\u05C1\u05C2\u05C4\u05C5\u05C7\uFB1E]*").Cast<Match>().Reverse()));
        }
    }
}
