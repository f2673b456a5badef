using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Torvono.Audio
{
    /// <summary>
    /// Music you can replace by dropping a file in a folder.
    ///
    /// The folder is Application.persistentDataPath / Music.
    ///
    /// Three names, and all three are optional:
    ///   town.mp3      inside the city wall
    ///   outside.mp3   the desert and the sea
    ///   boss.mp3      the fight with the Hmarat Al-Gayla
    /// .mp3, .ogg and .wav are understood, as Unity decodes them. Change a file while
    /// the game is running and "Reload music" picks it up without a restart.
    /// </summary>
    public static class CustomMusic
    {
        /// <summary>
        /// Both are cleared and refilled by Load. For and FileFor give null for a track with no
        /// usable file.
        /// </summary>
        static readonly Dictionary<Track, AudioClip> Clips = new Dictionary<Track, AudioClip>();
        static readonly Dictionary<Track, string> Files = new Dictionary<Track, string>();

        /// <summary>
        /// The order is the search order: mp3, then ogg, then wav.
        /// </summary>
        static readonly (string Extension, AudioType Type)[] Formats =
        {
            (".mp3", AudioType.MPEG),
            (".ogg", AudioType.OGGVORBIS),
            (".wav", AudioType.WAV),
        };

        /// <summary>Tests point this somewhere disposable rather than writing into the
        /// player's own folder.</summary>
        public static string FolderOverride;

        /// <summary>
        /// With no override, the folder is under the player's persistent data path.
        /// </summary>
        public static string Folder => FolderOverride ?? Path.Combine(Application.persistentDataPath, "Music");

        public static bool Loading { get; private set; }

        public static AudioClip For(Track track)
        {
            return Clips.TryGetValue(track, out var clip) ? clip : null;
        }

        public static string FileFor(Track track)
        {
            return Files.TryGetValue(track, out var file) ? file : null;
        }

        public static string NameOf(Track track) => track.ToString().ToLowerInvariant();

        public static void EnsureFolder()
        {
            // Failures are only logged, so loading goes on and simply finds no files.
            try
            {
                Directory.CreateDirectory(Folder);
                var readme = Path.Combine(Folder, "README.txt");
                // Written only when absent, so a readme already there is kept.
                if (!File.Exists(readme))
                    File.WriteAllText(readme,
"Put your own music here to replace the game's:\n" +
"  town.mp3     inside the town wall\n" +
"  outside.mp3  outside (desert and sea)\n" +
"  boss.mp3     the Hmarat Al-Gayla fight\n" +
".ogg and .wav work too. Leave one out to keep the built-in music for it.\n" +
"Then press 'Reload music' in Options > Sound (P), or restart the game.\n");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Torvono] Music folder: " + e.Message);
            }
        }

        public static IEnumerator Load()
        {
            // While this is true, MusicDirector holds off switching tracks.
            Loading = true;
            EnsureFolder();
            // Cleared first, so every track reads as having no custom clip until its file loads.
            Clips.Clear();
            Files.Clear();

            foreach (Track track in Enum.GetValues(typeof(Track)))
            {
                foreach (var candidate in Formats)
                {
                    var path = Path.Combine(Folder, NameOf(track) + candidate.Extension);
                    if (!File.Exists(path)) continue;

                    var uri = new Uri(path).AbsoluteUri;
                    // If this file fails to load, the track keeps its built-in music; later
                    // formats aren't tried.
                    using (var request = UnityWebRequestMultimedia.GetAudioClip(uri, candidate.Type))
                    {
                        ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = false;
                        yield return request.SendWebRequest();

                        if (request.result == UnityWebRequest.Result.Success)
                        {
                            var clip = DownloadHandlerAudioClip.GetContent(request);
                            // Clips that fail to decode or are 0.5 s or shorter are ignored.
                            if (clip != null && clip.length >  0.5f)
                            {
                                clip.name = Path.GetFileName(path);
                                Clips[track] = clip;
                                Files[track] = clip.name;
                            }
                        }
                        else
                        {
                            Debug.LogWarning("[Torvono] Couldn't play " + path + ": " + request.error);
                        }
                    }
                    break;   // first format that exists for this track wins
                }
            }

            Loading = false;
        }

        /// <summary>Open the folder in the system's file manager.</summary>
        public static void OpenFolder()
        {
            EnsureFolder();
            Application.OpenURL(new Uri(Folder).AbsoluteUri);
        }
    }
}
