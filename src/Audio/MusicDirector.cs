using Torvono.Enemies;
using Torvono.Game;
using Torvono.Player;
using UnityEngine;

namespace Torvono.Audio
{
    /// <summary>
    /// Which music is playing, and a crossfade between them.
    ///
    /// Three tracks, chosen by where Torvono is. They overlap by a couple of seconds
    /// rather than cutting.
    /// </summary>
    public class MusicDirector : MonoBehaviour
    {
        /// <summary>Inside the city wall is the Town; everywhere else is Outside.</summary>
        [Header("Where the town is (inside Al-Sur, the city wall)")]
        public Vector3 townCentre = Vector3.zero;
        /// <summary>
        /// A flat distance from townCentre. ChooseTrack widens or narrows it by 3 for hysteresis.
        /// </summary>
        public float townRadius = 56f;

        [Header("Mix")]
        [Range(0f, 1f)] public float volume = 0.35f;

        public float fadeSeconds = 2.5f;
        public float bossFadeSeconds = 0.8f;

        public static MusicDirector Instance { get; private set; }
        public Track? Playing { get; private set; }
        public AudioSource ActiveSource => _active;

        AudioSource _a, _b, _active;
        Transform _player;

        const string MutedKey = "Torvono.MusicMuted";

        /// <summary>Kept in PlayerPrefs across sessions.</summary>
        public static bool Muted
        {
            // A missing key means unmuted.
            get => UnityEngine.PlayerPrefs.GetInt(MutedKey, 0) == 1;
            // Saved at once rather than waiting for the next PlayerPrefs save.
            set { UnityEngine.PlayerPrefs.SetInt(MutedKey, value ? 1 : 0); UnityEngine.PlayerPrefs.Save(); }
        }

        void Awake()
        {
            Instance = this;
            MusicSynth.Prepare();
            // Two sources let one fade out while the other fades in.
            _a = MakeSource();
            _b = MakeSource();
        }

        AudioSource MakeSource()
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.loop = true;
            source.playOnAwake = false;
            // Fully 2D, so distance from the listener doesn't change the level.
            source.spatialBlend = 0f;
            // Priority 0 is the highest, so music is the last voice Unity drops.
            source.priority = 0;
            source.volume = 0f;
            return source;
        }

        void Start()
        {
            var player = Torvono.Player.PlayerStats.Instance != null
                ? Torvono.Player.PlayerStats.Instance.transform : null;
            // Falls back to the controller when PlayerStats has no instance. With neither, Update
            // does nothing.
            if (player == null)
            {
                var torvono = FindFirstObjectByType<ThirdPersonController>();
                if (torvono != null) player = torvono.transform;
            }
            _player = player;

            // Files from the player's own folder take over from the built-in tracks.
            // Headless runs skip it.
            if (!Application.isBatchMode)
                StartCoroutine(CustomMusic.Load());
        }

        /// <summary>Pick up files dropped into the music folder without a restart.</summary>
        public void ReloadCustomMusic() => StartCoroutine(ReloadRoutine());

        System.Collections.IEnumerator ReloadRoutine()
        {
            // Waits for the load to finish before clearing Playing.
            yield return CustomMusic.Load();
            // Forget the current track so the next frame fades into whatever is loaded now.
            Playing = null;
        }

        /// <summary>Which track is wanted, given where Torvono is. Pure so it can be
        /// tested without standing anywhere or hearing anything.</summary>
        public Track ChooseTrack(Vector3 position)
        {
            var boss = HmaratBoss.Instance;
            if (boss != null && boss.IsEngaged)
            {
                var arena = boss.arenaCenter != null ? boss.arenaCenter.position : boss.transform.position;
                // Boss music covers the arena plus a 12-unit margin, and only while the boss is
                // engaged.
                if (Flat(position, arena) < boss.arenaRadius + 12f) return Track.Boss;
            }
            float radius = townRadius + (Playing == Track.Town ? 3f : -3f);   // small hysteresis
            // With a radius of 56, the town track gives way past 59 and comes back under 53.
            return Flat(position, townCentre) < radius ? Track.Town : Track.Outside;
        }

        void Update()
        {
            if (_player == null) return;

            var wanted = ChooseTrack(_player.position);
            // No switch while loading, or while the wanted track has neither a custom nor a
            // synthesised clip. The current track keeps playing meanwhile.
            bool wantedPlayable = !CustomMusic.Loading && (CustomMusic.For(wanted) != null || MusicSynth.IsReady(wanted));
            if (Playing != wanted && wantedPlayable)
                Switch(wanted);

            float seconds = (Playing == Track.Boss ? bossFadeSeconds : fadeSeconds);
            // Unscaled time keeps fades running while the game is paused or slowed.
            float step = Time.unscaledDeltaTime / Mathf.Max(0.05f, seconds);

            // GameSettings is where the player's own level lives.
            float target = Muted ? 0f : GameSettings.MusicVolume * Gain(Playing.GetValueOrDefault());
            foreach (var source in new[] { _a, _b })
            {
                float goal = source == _active ? target : 0f;
                // The step scales with the music volume, so a full fade takes about the fade time.
                // E.g. at volume 0.5 with a 2.5 s fade it moves 0.2 per second.
                source.volume = Mathf.MoveTowards(source.volume, goal, step * Mathf.Max(GameSettings.MusicVolume, 0.05f));
                // The old source is stopped once silent.
                if (source != _active && source.isPlaying && source.volume <= 0.001f) source.Stop();
            }
        }

        /// <summary>Each track was written at its own level; the boss one is quieter
        /// than the other two.</summary>
        static float Gain(Track track) => track == Track.Boss ? 1.2f : 1f;

        void Switch(Track track)
        {
            // The incoming source is whichever one isn't active. At first _active is null, so _a
            // is used.
            var incoming = _active == _a ? _b : _a;
            // A custom clip takes precedence over the built-in one.
            incoming.clip = CustomMusic.For(track) ?? MusicSynth.Clip(track);
            // Starts silent, and Update fades it up.
            incoming.volume = 0f;
            incoming.Play();
            _active = incoming;
            Playing = track;
        }

        static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f; b.y = 0f;
            return Vector3.Distance(a, b);
        }
    }
}
