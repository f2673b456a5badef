using UnityEngine;

namespace Torvono.Audio
{
    /// <summary>
    /// Maqam scales, each given as cents above the tonic.
    /// </summary>
    public static class Maqam
    {
        /// <summary>Cents above the tonic for each of the seven degrees.
        /// Rast: 0, 200, 350, 500, 700, 900, 1050.</summary>
        public static readonly float[] Rast    = { 0f, 200f, 350f, 500f, 700f, 900f, 1050f };
        public static readonly float[] Bayati  = { 0f, 150f, 300f, 500f, 700f, 800f, 1000f };
        public static readonly float[] Hijaz   = { 0f, 100f, 400f, 500f, 700f, 800f, 1000f };

        /// <summary>Frequency of a scale degree above the root, where a degree past seven is
        /// the same note an octave up.</summary>
        public static float Frequency(float[] scale, float root, int degree)
        {
            // Floor keeps negative degrees right: degree -1 is the seventh degree an octave down.
            int octave = Mathf.FloorToInt(degree / 7f);
            int index = degree - octave * 7;
            float cents = scale[index] + 1200f * octave;
            // E.g. Rast, root 220, degree 4: 700 cents gives about 329.6 Hz.
            return root * Mathf.Pow(2f, cents / 1200f);
        }
    }
}
