// Stand-in for Unity.Collections (no Unity here), written from the game's calls: fixed-size text
// that keeps at most its capacity of UTF-8 bytes.
using System.Text;

namespace Unity.Collections
{
    /// <summary>Text of at most 29 UTF-8 bytes.</summary>
    public struct FixedString32Bytes
    {
        private string _text;

        public static implicit operator FixedString32Bytes(string text) =>
            new FixedString32Bytes { _text = FixedText.Cut(text, 29) };

        public override string ToString() => _text ?? "";
    }

    /// <summary>Text of at most 61 UTF-8 bytes.</summary>
    public struct FixedString64Bytes
    {
        private string _text;

        public static implicit operator FixedString64Bytes(string text) =>
            new FixedString64Bytes { _text = FixedText.Cut(text, 61) };

        public override string ToString() => _text ?? "";
    }

    internal static class FixedText
    {
        /// <summary>The text cut at a character boundary to fit that many UTF-8 bytes.</summary>
        internal static string Cut(string text, int capacity)
        {
            if (text == null) return "";
            var kept = new StringBuilder();
            int bytes = 0;
            foreach (Rune rune in text.EnumerateRunes())
            {
                bytes += rune.Utf8SequenceLength;
                if (bytes > capacity) break;
                kept.Append(rune.ToString());
            }
            return kept.ToString();
        }
    }
}
