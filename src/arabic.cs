using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PdfSharp
{
    /// <summary>
    /// Arabic preprocessing: the result, drawn one glyph per char from left to right, shows the
    /// text joined and in order.
    /// </summary>
    class arabic
    {
        /// <summary>
        /// Gives each letter from U+0621 to U+064A its contextual form from Arabic Presentation
        /// Forms-B and makes lam followed by alef one lam-alef char. Harakat neither join nor break a
        /// chain. Then each run of right-to-left chars, with the spaces between them, is reversed,
        /// each letter keeping its harakat after it; other text stays as it is.
        /// </summary>
        static public string parse_arabic(string s)
        {
            // Forms of each letter from U+0621 on, whose isolated forms follow each other from
            // U+FE80: 1 joins neither side (hamza), 2 joins only the letter before it (isolated,
            // final), 4 joins both sides (isolated, final, initial, medial), 0 has no forms there.
            const string forms = "122224242444442222444444440000004444444224";
            const string alefs = "\u0622\u0623\u0625\u0627";
            bool is_haraka(char c) => (c >= '\u064B' && c <= '\u065F') || c == '\u0670';
            int form_count(char c) => c >= '\u0621' && c <= '\u064A' ? forms[c - '\u0621'] - '0' : 0;
            // Tatweel has no forms but joins both sides.
            bool joins_next(char c) => form_count(c) == 4 || c == '\u0640';
            bool joins_previous(char c) => form_count(c) >= 2 || c == '\u0640';

            StringBuilder shaped = new StringBuilder(s.Length);
            char previous = ' ';
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                int count = form_count(c);
                if (count == 0)
                {
                    shaped.Append(c);
                    if (!is_haraka(c))
                    {
                        previous = c;
                    }
                    continue;
                }
                int j = i + 1;
                while (j < s.Length && is_haraka(s[j]))
                {
                    j++;
                }
                char next = j < s.Length ? s[j] : ' ';
                bool join_previous = count >= 2 && joins_next(previous);
                int alef = alefs.IndexOf(next);
                if (c == '\u0644' && alef >= 0)
                {
                    // Lam-alef comes in isolated and final forms from U+FEF5, one pair per alef.
                    shaped.Append((char)(0xFEF5 + (2 * alef) + (join_previous ? 1 : 0)));
                    shaped.Append(s, i + 1, j - i - 1);
                    previous = next;
                    i = j;
                    continue;
                }
                bool join_next = count == 4 && joins_previous(next);
                int isolated = 0xFE80 + forms.Take(c - '\u0621').Sum(x => x - '0');
                shaped.Append((char)(isolated + (join_previous ? (join_next ? 3 : 1) : (join_next ? 2 : 0))));
                previous = c;
            }
            // Arabic letters, forms, harakat and punctuation; digits are left to right.
            const string rtl = "\u0600-\u065F\u066A-\u06EF\u06FA-\u06FF\uFB50-\uFDFF\uFE70-\uFEFC";
            return Regex.Replace(shaped.ToString(), "[" + rtl + "](?:[" + rtl + " ]*[" + rtl + "])?",
                m => string.Concat(Regex.Matches(m.Value, ".[\u064B-\u065F\u0670]*").Cast<Match>().Reverse()));
        }
    }
}
