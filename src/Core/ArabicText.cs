using System.Collections.Generic;
using System.Text;

namespace Torvono.Core
{
    /// <summary>
    /// Arabic has exactly two text problems on a screen with no font fallback:
    /// the strings are stored logically (first letter first), and every letter must be
    /// replaced with its context-dependent presentation form — a change of codepoint, so
    /// no font trick can join them.
    ///
    /// This shapes AND reorders. On a bitmap renderer there is no bidirectional algorithm
    /// to do the reversal, so it is done here: the whole string is flipped into visual
    /// order, and the Latin and digit runs inside it are flipped back so they still read
    /// left-to-right. Arabic spoken inline with an English line comes out in reading
    /// order, which no logical-order rendering can ever give you.
    /// </summary>
    public static class ArabicText
    {
        // {isolated, final, initial, medial}; 0 = no such form, so the letter never joins forwards.
        private static readonly Dictionary<char, ushort[]> Forms = new Dictionary<char, ushort[]>
        {
            {'ء', new ushort[]{0xFE80, 0, 0, 0}},
            {'آ', new ushort[]{0xFE81, 0xFE82, 0, 0}},
            {'أ', new ushort[]{0xFE83, 0xFE84, 0, 0}},
            {'ؤ', new ushort[]{0xFE85, 0xFE86, 0, 0}},
            {'إ', new ushort[]{0xFE87, 0xFE88, 0, 0}},
            {'ئ', new ushort[]{0xFE89, 0xFE8A, 0xFE8B, 0xFE8C}},
            {'ا', new ushort[]{0xFE8D, 0xFE8E, 0, 0}},
            {'ب', new ushort[]{0xFE8F, 0xFE90, 0xFE91, 0xFE92}},
            {'ة', new ushort[]{0xFE93, 0xFE94, 0, 0}},
            {'ت', new ushort[]{0xFE95, 0xFE96, 0xFE97, 0xFE98}},
            {'ث', new ushort[]{0xFE99, 0xFE9A, 0xFE9B, 0xFE9C}},
            {'ج', new ushort[]{0xFE9D, 0xFE9E, 0xFE9F, 0xFEA0}},
            {'ح', new ushort[]{0xFEA1, 0xFEA2, 0xFEA3, 0xFEA4}},
            {'خ', new ushort[]{0xFEA5, 0xFEA6, 0xFEA7, 0xFEA8}},
            {'د', new ushort[]{0xFEA9, 0xFEAA, 0, 0}},
            {'ذ', new ushort[]{0xFEAB, 0xFEAC, 0, 0}},
            {'ر', new ushort[]{0xFEAD, 0xFEAE, 0, 0}},
            {'ز', new ushort[]{0xFEAF, 0xFEB0, 0, 0}},
            {'س', new ushort[]{0xFEB1, 0xFEB2, 0xFEB3, 0xFEB4}},
            {'ش', new ushort[]{0xFEB5, 0xFEB6, 0xFEB7, 0xFEB8}},
            {'ص', new ushort[]{0xFEB9, 0xFEBA, 0xFEBB, 0xFEBC}},
            {'ض', new ushort[]{0xFEBD, 0xFEBE, 0xFEBF, 0xFEC0}},
            {'ط', new ushort[]{0xFEC1, 0xFEC2, 0xFEC3, 0xFEC4}},
            {'ظ', new ushort[]{0xFEC5, 0xFEC6, 0xFEC7, 0xFEC8}},
            {'ع', new ushort[]{0xFEC9, 0xFECA, 0xFECB, 0xFECC}},
            {'غ', new ushort[]{0xFECD, 0xFECE, 0xFECF, 0xFED0}},
            {'ف', new ushort[]{0xFED1, 0xFED2, 0xFED3, 0xFED4}},
            {'ق', new ushort[]{0xFED5, 0xFED6, 0xFED7, 0xFED8}},
            {'ك', new ushort[]{0xFED9, 0xFEDA, 0xFEDB, 0xFEDC}},
            {'ل', new ushort[]{0xFEDD, 0xFEDE, 0xFEDF, 0xFEE0}},
            {'م', new ushort[]{0xFEE1, 0xFEE2, 0xFEE3, 0xFEE4}},
            {'ن', new ushort[]{0xFEE5, 0xFEE6, 0xFEE7, 0xFEE8}},
            {'ه', new ushort[]{0xFEE9, 0xFEEA, 0xFEEB, 0xFEEC}},
            {'و', new ushort[]{0xFEED, 0xFEEE, 0, 0}},
            {'ى', new ushort[]{0xFEEF, 0xFEF0, 0, 0}},
            {'ي', new ushort[]{0xFEF1, 0xFEF2, 0xFEF3, 0xFEF4}},
        };

        // [isolated, final] for the lam-alef ligature.
        private static readonly Dictionary<char, ushort[]> LamAlef = new Dictionary<char, ushort[]>
        {
            {'آ', new ushort[]{0xFEF5, 0xFEF6}},
            {'أ', new ushort[]{0xFEF7, 0xFEF8}},
            {'إ', new ushort[]{0xFEF9, 0xFEFA}},
            {'ا', new ushort[]{0xFEFB, 0xFEFC}},
        };

        const char Lam = 'ل', Tatweel = 'ـ';

        // Short vowels and tanween sit on top of the letter before them, so they stay with it.
        static bool IsMark(char c) => (c >= 0x064B && c <= 0x065F) || c == 0x0670;

        static bool JoinsBefore(char c) => c == Tatweel || (Forms.TryGetValue(c, out var f) && f[1] != 0);
        static bool JoinsAfter(char c) => c == Tatweel || (Forms.TryGetValue(c, out var f) && f[2] != 0);

        // Digits and Latin letters run left-to-right even in Arabic text.
        static bool IsLeftToRight(char c) => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
        // Punctuation that only makes sense between two numbers travels with them, so a time or
        // a numbered reference still reads in the right order inside an Arabic line.
        static bool IsJoiner(char c) => c == ':' || c == '.' || c == ',' || c == '/';

        public static bool ContainsArabic(string s)
        {
            // Only the basic Arabic block is checked, so text made of presentation forms alone
            // reports false.
            if (string.IsNullOrEmpty(s)) return false;
            foreach (var c in s) if (c >= 0x0600 && c <= 0x06FF) return true;
            return false;
        }

        public static string Shape(string logical)
        {
            if (string.IsNullOrEmpty(logical)) return logical;
            // These replacements run before shaping so the Arabic question mark and ellipsis are
            // what get reversed and grouped.
            logical = logical.Replace('?', '؟').Replace("\"", "").Replace("…", "...");

            // A comma between two numbers is a decimal separator and stays Latin;
            // anywhere else it is the Arabic comma and shapes and mirrors like a letter.
            var raw = logical.ToCharArray();
            // Example: in "3,5" the comma sits between digits and stays Latin; in "a, b" it
            // becomes the Arabic comma.
            for (int i = 0; i < raw.Length; i++)
                if (raw[i] == ',' && (i == 0 || i + 1 >= raw.Length || !char.IsDigit(raw[i - 1]) || !char.IsDigit(raw[i + 1])))
                    raw[i] = '،';
            logical = new string(raw);

            // Group each base letter with its marks, in logical order.
            var units = new List<(char b, string m)>();
            foreach (var c in logical)
            {
                // A mark at the very start has no letter to attach to, so it becomes a unit of its
                // own.
                if (IsMark(c) && units.Count > 0) { var u = units[^1]; units[^1] = (u.b, u.m + c); }
                else units.Add((c, ""));
            }

            var visual = new List<string>(units.Count);
            for (int i = 0; i < units.Count; i++)
            {
                var (b, marks) = units[i];
                char prev = i > 0 ? units[i - 1].b : '\0';
                char next = i + 1 < units.Count ? units[i + 1].b : '\0';
                // Joining needs both sides: the previous letter must have an initial or medial
                // form and this one a final form.
                bool joinPrev = prev != 0 && JoinsAfter(prev) && JoinsBefore(b);

                // Lam followed by any alef becomes one ligature glyph, and the alef's unit is
                // consumed along with its marks.
                if (b == Lam && LamAlef.TryGetValue(next, out var la))
                {
                    // The ligature only has isolated and final forms because alef never joins to
                    // the letter after it.
                    visual.Add(((char)(joinPrev ? la[1] : la[0])) + marks + units[i + 1].m);
                    i++;
                    continue;
                }

                // Characters outside the table, such as spaces, Latin and digits, pass through
                // unshaped and also break joining for their neighbours.
                if (!Forms.TryGetValue(b, out var f)) { visual.Add(b + marks); continue; }

                bool joinNext = next != 0 && JoinsAfter(b) && JoinsBefore(next);
                // Example: ب between two joining letters takes medial 0xFE92; with only a joining
                // letter before it, final 0xFE90.
                ushort g = joinPrev && joinNext ? f[3] : joinPrev ? f[1] : joinNext ? f[2] : f[0];
                // Letters without the chosen form fall back to isolated, so the table's zeros
                // never reach the output.
                if (g == 0) g = f[0];
                visual.Add(((char)g) + marks);
            }

            // Reversing whole units keeps each letter's marks after it, in the order the renderer
            // stacks them.
            visual.Reverse();

            // Flip each run of Latin back; the Arabic around it then reads in its proper order.
            var sb = new StringBuilder(logical.Length);
            int j = 0;
            while (j < visual.Count)
            {
                // A run starts only on a letter or digit, so a leading colon or full stop stays
                // put and mirrors with the Arabic.
                if (visual[j].Length > 0 && IsLeftToRight(visual[j][0]))
                {
                    int k = j;
                    // A joiner joins the run only if another Latin or digit unit follows it in
                    // visual order, so "12:30" stays one run; a space joins it only between two
                    // Latin letters, so the words of an English phrase keep their order.
                    while (k < visual.Count && visual[k].Length > 0 &&
                           (IsLeftToRight(visual[k][0]) ||
                            (IsJoiner(visual[k][0]) && k + 1 < visual.Count && visual[k + 1].Length > 0 && IsLeftToRight(visual[k + 1][0])) ||
                            (visual[k][0] == ' ' && char.IsLetter(visual[k - 1][0]) && k + 1 < visual.Count && visual[k + 1].Length > 0
                             && IsLeftToRight(visual[k + 1][0]) && char.IsLetter(visual[k + 1][0]))))
                        k++;
                    // Appending the run backwards restores left-to-right order inside Arabic that
                    // has been flipped to visual order.
                    for (int n = k - 1; n >= j; n--) sb.Append(visual[n]);
                    j = k;
                }
                else sb.Append(visual[j++]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each candidate line is measured after shaping, because presentation forms and ligatures
        /// change the width of the raw text.
        /// </summary>
        public static List<string> Wrap(string logical, System.Func<string, float> measure, float maxWidth)
        {
            var lines = new List<string>();
            // Splitting on single spaces keeps empty words from doubled spaces, so runs of spaces
            // survive into the wrapped lines.
            var words = logical.Split(' ');
            var acc = "";
            foreach (var w in words)
            {
                var cand = acc.Length == 0 ? w : acc + " " + w;
                // A single word wider than maxWidth still becomes its own line, since a break only
                // happens when acc already holds a word.
                if (acc.Length > 0 && measure(Shape(cand)) > maxWidth) { lines.Add(Shape(acc)); acc = w; }
                else acc = cand;
            }
            // Empty input yields one empty word and so an empty list; a null string throws here.
            if (acc.Length > 0) lines.Add(Shape(acc));
            return lines;
        }
    }
}
