using System;

namespace Torvono.Core
{
    /// Current version + update manifest URLs + comparator.
    public static class TorvonoVersion
    {
        public const string Current = "3.2.0";

        /// Update manifest locations, tried in order.
        public static readonly string[] UpdateManifestUrls = {
            "https://updates.example/game/version.json",
            "https://203.0.113.10/game/version.json",        // fallback
        };

        public const string UpdateManifestUrl = "https://updates.example/game/version.json";

        /// Compare two dotted versions field-by-field. Returns > 0 when a is
        /// newer, < 0 when b is, 0 if equal.
        public static int Compare(string a, string b)
        {
            // A null version reads as "0"; surrounding spaces are trimmed, but spaces inside a
            // field make that field 0.
            var va = (a ?? "0").Trim().Split('.');
            var vb = (b ?? "0").Trim().Split('.');
            int n = Math.Max(va.Length, vb.Length);
            for (int i = 0; i < n; i++)
            {
                // Missing or non-numeric fields count as 0, so "3.2" equals "3.2.0" and "3.x"
                // equals "3.0".
                int ai = i < va.Length && int.TryParse(va[i], out int av) ? av : 0;
                int bi = i < vb.Length && int.TryParse(vb[i], out int bv) ? bv : 0;
                if (ai != bi) return ai > bi ? 1 : -1;
            }
            return 0;
        }
    }
}
