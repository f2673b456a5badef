// Stand-in for Unity's audio (no Unity here), written from the game's calls: clips keep their
// samples, sources keep their settings and play state; nothing is heard.

namespace UnityEngine
{
    /// <summary>Sound data: samples (interleaved by channel) at a frequency.</summary>
    public sealed class AudioClip : Object
    {
        private float[] _data;

        private AudioClip()
        {
        }

        /// <summary>Samples per channel.</summary>
        internal int samples { get; private set; }

        internal int channels { get; private set; }

        internal int frequency { get; private set; }

        /// <summary>Length in seconds.</summary>
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        /// <summary>A silent clip of that many samples per channel.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels],
            };
        }

        /// <summary>Writes samples from offsetSamples on; what goes past the end wraps to the start.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (_data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }

        /// <summary>Reads samples from offsetSamples on, wrapping at the end.</summary>
        internal bool GetData(float[] data, int offsetSamples)
        {
            if (_data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(start + i) % _data.Length];
            return true;
        }
    }

    /// <summary>Plays a clip: keeps its settings, and is playing from Play until Stop or, when it
    /// does not loop, until the clip's length has passed.</summary>
    public sealed class AudioSource : Behaviour
    {
        private bool _playing;
        private float _startedAt;

        public AudioClip clip { get; set; }

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public float volume { get; set; } = 1f;

        public int priority { get; set; } = 128;

        public bool isPlaying => _playing && clip != null && (loop || Time.unscaledTime - _startedAt < clip.length);

        public void Play()
        {
            _playing = true;
            _startedAt = Time.unscaledTime;
        }

        public void Stop() => _playing = false;
    }

    /// <summary>The ear of the game: its master volume.</summary>
    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    /// <summary>Audio file formats.</summary>
    public enum AudioType
    {
        MPEG,
        OGGVORBIS,
        WAV,
    }
}
