// Stand-in for Unity's audio downloads (no Unity here), written from the game's calls: a request
// whose body becomes an AudioClip; WAV files (PCM 8/16/24/32-bit and 32-bit float) are decoded.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>Requests that fetch media.</summary>
    public static class UnityWebRequestMultimedia
    {
        /// <summary>A GET whose body is decoded into an AudioClip of that type.</summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
        }
    }

    /// <summary>Keeps the body and decodes it into an AudioClip when it has arrived.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly string _uri;
        private readonly AudioType _type;
        private AudioClip _clip;

        internal DownloadHandlerAudioClip(string uri, AudioType audioType)
        {
            _uri = uri;
            _type = audioType;
        }

        /// <summary>Play while downloading; the whole clip is decoded here either way.</summary>
        public bool streamAudio { get; set; }

        /// <summary>The clip a finished request decoded, or null.</summary>
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?._clip;

        internal override void Complete()
        {
            if (_type != AudioType.WAV)
            {
                Error = "No decoder for " + _type + " audio here";
                return;
            }
            try
            {
                _clip = DecodeWav(Data, Path.GetFileNameWithoutExtension(new Uri(_uri).LocalPath));
            }
            catch (Exception e) when (e is InvalidDataException || e is EndOfStreamException || e is ArgumentException)
            {
                Error = "Not a readable WAV file: " + e.Message;
            }
        }

        /// <summary>A RIFF WAVE file of PCM (8, 16, 24 or 32-bit) or 32-bit float samples.</summary>
        internal static AudioClip DecodeWav(byte[] file, string name)
        {
            using var reader = new BinaryReader(new MemoryStream(file));
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF") throw new InvalidDataException("no RIFF header");
            reader.ReadInt32();
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE") throw new InvalidDataException("not WAVE");
            int format = 0, channels = 0, frequency = 0, bits = 0;
            while (true)
            {
                string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                int size = reader.ReadInt32();
                long next = reader.BaseStream.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    format = reader.ReadUInt16();
                    channels = reader.ReadUInt16();
                    frequency = reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadUInt16();
                    bits = reader.ReadUInt16();
                    // WAVE_FORMAT_EXTENSIBLE: the real format opens the sub-format GUID.
                    if (format == 0xFFFE && size >= 26)
                    {
                        reader.ReadBytes(8);
                        format = reader.ReadUInt16();
                    }
                }
                else if (id == "data")
                {
                    bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
                    if (!pcm && !(format == 3 && bits == 32)) throw new InvalidDataException("format " + format + " with " + bits + " bits");
                    if (channels <= 0 || frequency <= 0) throw new InvalidDataException("no channels or frequency");
                    int width = bits / 8;
                    int count = (int)Math.Min(size, reader.BaseStream.Length - reader.BaseStream.Position) / width;
                    count -= count % channels;
                    var samples = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        samples[i] = format == 3 ? reader.ReadSingle() : bits switch
                        {
                            8 => (reader.ReadByte() - 128) / 128f,
                            16 => reader.ReadInt16() / 32768f,
                            24 => ((reader.ReadByte() | reader.ReadByte() << 8 | reader.ReadSByte() << 16)) / 8388608f,
                            _ => reader.ReadInt32() / 2147483648f,
                        };
                    }
                    AudioClip clip = AudioClip.Create(name, count / channels, channels, frequency, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                reader.BaseStream.Position = next;
            }
        }
    }
}
