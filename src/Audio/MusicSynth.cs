/*
 * Renders looping music tracks into float sample buffers and turns them into Unity AudioClips.
 * Prepare renders the outside, town and boss tracks on a worker thread into Rendered, which is
 * guarded by a lock. IsReady and Clip read Rendered from the caller's side, and Clip caches each
 * clip it builds in Clips. Each track writes its notes through voice functions that add samples
 * into a Score, a fixed-length buffer whose writes wrap around its end, so sounds near the loop
 * point spill into its start. Score.Finish then normalizes and soft-clips the mix.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Torvono.Audio
{
    /// <summary>
    /// Procedural Bedouin music, written as notes on a loop timeline and sung by
    /// pluck, skin, air and reed. Scales are maqamat.
    ///
    /// Rendering the score is the only costly part, so it runs on a worker thread.
    /// </summary>
    public static class MusicSynth
    {
        /// <summary>
        /// Every sample count and phase step below uses this rate; 32000 puts the Nyquist limit at
        /// 16000 Hz, which Oud and Mizmar check their partials against.
        /// </summary>
        public const int SampleRate = 32000;

        /// <summary>
        /// A degree value that Outside and Boss treat as silence: the note is skipped but its beats
        /// still advance the time cursor.
        /// </summary>
        const int Rest = 99;

        /// <summary>
        /// Built clips, written only by Clip; unlike Rendered it is not locked.
        /// </summary>
        static readonly Dictionary<Track, AudioClip> Clips = new();
        /// <summary>
        /// Finished buffers written by the Prepare worker; every access goes through lock
        /// (Rendered).
        /// </summary>
        static readonly Dictionary<Track, float[]> Rendered = new();
        static Task _preparing;

        /// <summary>Starts rendering the outside, town and boss tracks. Calling it again is harmless.</summary>
        public static void Prepare()
        {
            // The stored task makes later calls return at once, whether the first render is still
            // running or done.
            if (_preparing != null) return;
            _preparing = Task.Run(() =>
            {
                // Tracks finish one at a time in this order, so Outside becomes ready first and
                // Boss last.
                foreach (Track track in new[] { Track.Outside, Track.Town, Track.Boss })
                {
                    float[] samples = Render(track);
                    lock (Rendered) Rendered[track] = samples;
                }
            });
        }

        /// <summary>True once the track has been rendered.</summary>
        public static bool IsReady(Track track)
        {
            // A destroyed Unity clip compares equal to null, so it does not count as ready from
            // the cache.
            if (Clips.TryGetValue(track, out var clip) && clip != null) return true;
            lock (Rendered) return Rendered.ContainsKey(track);
        }

        /// <summary>Builds the AudioClip. Call once the track is ready, on the main thread.</summary>
        public static AudioClip Clip(Track track)
        {
            if (Clips.TryGetValue(track, out var cached) && cached != null) return cached;

            float[] samples;
            lock (Rendered) Rendered.TryGetValue(track, out samples);
            // If the worker has not finished this track, it is rendered synchronously here on the
            // calling thread.
            samples ??= Render(track);

            // Mono, not streamed, one clip sample per rendered sample.
            var clip = AudioClip.Create($"Torvono {track} music", samples.Length, 1, SampleRate, false);
            clip.SetData(samples, 0);
            Clips[track] = clip;
            return clip;
        }

        /// <summary>
        /// Any track other than Town and Outside renders as Boss.
        /// </summary>
        public static float[] Render(Track track) => track switch
        {
            Track.Town => Town(),
            Track.Outside => Outside(),
            _ => Boss(),
        };

        /// <summary>
        /// The town: a slow oud melody in Rast over the camel's gait, a drum and drones.
        /// </summary>
        static float[] Town()
        {
            // At 72 bpm a beat lasts 0.8333 s, so 32 beats give a loop of 853333 samples, about
            // 26.7 s.
            var s = new Score(bpm: 72, beats: 32);
            var m = Maqam.Rast;
            float root = 293.66f;

            // The melody, ending on a long tonic.
            var melody = new (int deg, float beats)[]
            {
                (0, 1), (1, .5f), (2, .5f), (3, 1), (2, .5f), (1, .5f), (2, 1.5f), (1, .5f),
                (0, 2), (4, 1), (5, .5f), (4, .5f), (3, 1), (2, 1), (3, .5f), (2, .5f),
                (1, 1), (2, 2), (4, 1), (6, .5f), (5, .5f), (4, 1), (7, 1), (6, .5f),
                (5, .5f), (4, 1), (3, 2), (2, 1), (3, .5f), (2, .5f), (1, 1), (2, .5f),
                (1, .5f), (0, 4),
            };
            // time counts beats; the durations above sum to exactly 32, so the melody fills the
            // loop.
            float time = 0f;
            foreach ((int deg, float beats) in melody)
            {
                float f = Maqam.Frequency(m, root, deg);
                // Notes of 1.5 beats or more become plucks every quarter beat with the first one
                // louder; a 2-beat note gets plucks starting at 0, 0.25 and so on up to 1.75,
                // eight in all.
                if (beats >= 1.5f)
                {
                    // Held note - played as a tremolo of quick plucks.
                    for (float t = 0f; t < beats - .01f; t += .25f)
                        Oud(s, time + t, f, .3f, t == 0f ? .5f : .3f);
                }
                else
                {
                    // Shorter notes ring for their own length, and Oud adds its half-second tail
                    // on top.
                    Oud(s, time, f, beats, .5f);
                }
                time += beats;
            }

            // The camel's gait: two low plucks, a dum and jingling teks each bar.
            int[] camel = { 0, 0, 3, 3, 4, 4, 0, 0 };
            // Eight 4-beat bars cover the 32-beat loop.
            for (int bar = 0; bar < 8; bar++)
            {
                float t = bar * 4f;
                // Each bar plucks a degree from camel an octave below the melody, then two beats
                // later the degree four above it, with upper partials dimmed to 0.6.
                Oud(s, t, Maqam.Frequency(m, root / 2, camel[bar]), 1.8f, .32f, .6f);
                Oud(s, t + 2f, Maqam.Frequency(m, root / 2, camel[bar] + 4), 1.8f, .24f, .6f);
                // The dum lands with the first pluck; three jingling teks fill the second half of
                // the bar.
                Dum(s, t, .35f, 70, .22f);
                Tek(s, t + 2, .12f, jingle: true);
                Tek(s, t + 3, .08f, jingle: true);
                Tek(s, t + 3.5f, .1f, jingle: true);
            }

            // Drones on the tonic and the fifth degree, two octaves down.
            Drone(s, Maqam.Frequency(m, root / 4, 0), .07f);
            Drone(s, Maqam.Frequency(m, root / 4, 4), .04f);
            return s.Finish();
        }

        /// <summary>
        /// The camp, out in the wilds: a ney in Bayati over arpeggiated oud and light beats.
        /// </summary>
        static float[] Outside()
        {
            // At 80 bpm a beat is 0.75 s, giving a 768000-sample loop.
            var s = new Score(bpm: 80, beats: 32);
            var m = Maqam.Bayati;
            float root = 293.66f;

            // The ney's line, with a rest before the loop comes round.
            var line = new (int deg, float beats)[]
            {
                (0, 2), (1, 1), (2, 1), (3, 3), (2, 1), (4, 2), (3, 1), (2, 1),
                (1, 2), (0, 2), (3, 1), (4, 1), (5, 2), (4, 2), (3, 1), (2, 1),
                (1, 1), (2, 1), (1, 1), (0, 1), (0, 3), (Rest, 1),
            };
            float time = 0f;
            foreach ((int deg, float beats) in line)
            {
                // Ney takes seconds rather than beats, so the length is converted with s.Beat;
                // these durations also sum to 32 beats.
                if (deg != Rest) Ney(s, time, Maqam.Frequency(m, root, deg), beats * s.Beat, .42f);
                time += beats;
            }

            // tonic picks each bar's base degree and shape adds eight offsets to it, one per half
            // beat; bar 2, with tonic 3, plays degrees 3, 7, 10, 7, 5, 7, 10, 7.
            int[] tonic = { 0, 0, 3, 0, 3, 4, 1, 0 };
            int[] shape = { 0, 4, 7, 4, 2, 4, 7, 4 };
            for (int bar = 0; bar < 8; bar++)
            {
                for (int i = 0; i < 8; i++)
                    Oud(s, bar * 4f + i * .5f,
                        Maqam.Frequency(m, root / 2, tonic[bar] + shape[i]), .5f, i == 0 ? .24f : .15f);

                float t = bar * 4f;
                // Dums fall on beats 0 and 2, teks on 1, 1.5 and 3.
                Dum(s, t, .3f, 75, .22f);
                Tek(s, t + 1, .12f);
                Tek(s, t + 1.5f, .1f);
                Dum(s, t + 2, .22f, 75, .22f);
                Tek(s, t + 3, .12f);
            }

            Drone(s, Maqam.Frequency(m, root / 4, 0), .06f);
            return s.Finish();
        }

        /// <summary>
        /// The boss: fast, in Hijaz, with oud, mizmar, drums, claps and bass all at once.
        /// </summary>
        static float[] Boss()
        {
            // At 138 bpm a beat is about 0.435 s, so this loop is 445217 samples, the shortest of
            // the three.
            var s = new Score(bpm: 138, beats: 32);
            var m = Maqam.Hijaz;
            float root = 293.66f;

            // An oud ostinato, lifted three degrees in bars 5 and 6.
            int[] pedal = { 0, 0, 1, 0, 2, 1, 0, -1 };
            // Zero-based bars 4 and 5 add 3 to every degree; the bass below uses the same test, so
            // the two move together.
            for (int bar = 0; bar < 8; bar++)
                for (int i = 0; i < 8; i++)
                    Oud(s, bar * 4f + i * .5f,
                        Maqam.Frequency(m, root / 2, pedal[i] + (bar is >= 4 and < 6 ? 3 : 0)), .22f, .4f, 1.2f);

            var melody = new (int deg, float beats)[]
            {
                (4, 1), (3, .5f), (2, .5f), (1, 1), (2, 1), (3, .5f), (2, .5f), (1, .5f), (0, .5f), (1, 2),
                (4, .5f), (5, .5f), (6, .5f), (7, .5f), (6, 1), (5, 1), (4, 1), (3, 1), (2, 1), (1, 1), (7, 1),
                (8, .5f), (7, .5f), (6, 1), (5, 1), (6, .5f), (5, .5f), (4, .5f), (3, .5f),
                (4, 2), (2, .5f), (3, .5f), (4, .5f), (5, .5f), (4, .5f), (3, .5f), (2, .5f), (1, .5f), (0, 3),
                (Rest, 1),
            };
            float time = 0f;
            foreach ((int deg, float beats) in melody)
            {
                // Each note is cut to 95% of its slot, so its release begins slightly before the
                // next note starts.
                if (deg != Rest) Mizmar(s, time, Maqam.Frequency(m, root, deg), beats * s.Beat * .95f, .3f);
                time += beats;
            }

            for (int bar = 0; bar < 8; bar++)
            {
                float t = bar * 4f;
                // On every even bar, a deep 48 Hz dum with a longer decay doubles the downbeat.
                if (bar % 2 == 0) Dum(s, t, .9f, 48, .45f);
                Dum(s, t, .55f, 80, .22f);
                Tek(s, t + .5f, .2f);
                Tek(s, t + .75f, .1f);
                Tek(s, t + 1.5f, .2f);
                Dum(s, t + 2f, .5f, 80, .22f);
                Tek(s, t + 2.75f, .1f);
                Tek(s, t + 3f, .2f);
                Tek(s, t + 3.5f, .14f);
                Tek(s, t + 3.75f, .1f);
                Clap(s, t + 1, .35f);
                Clap(s, t + 3, .35f);
                // From bar 4 on, an extra clap on beat 2.5 thickens the second half of the loop.
                if (bar >= 4) Clap(s, t + 2.5f, .25f);

                // Four bass pulses a bar, two octaves below the root, lifted three degrees in bars
                // 4 and 5 like the ostinato.
                for (int beat = 0; beat < 4; beat++)
                    Bass(s, t + beat, Maqam.Frequency(m, root / 4, bar is >= 4 and < 6 ? 3 : 0), .22f);
            }

            Drone(s, Maqam.Frequency(m, root / 4, 0), .05f);
            return s.Finish();
        }

        // --- voices ---

        /// <summary>
        /// The oud: decaying harmonics with a click of noise at the attack. Each
        /// partial is a rotating phasor, so there is no Mathf.Sin in the inner loop.
        /// </summary>
        static void Oud(Score s, float beat, float freq, float beats, float amp, float bright = 1f)
        {
            int start = s.At(beat);
            // held is the note's length in samples; total adds 0.5 s, or 16000 samples, of tail.
            int held = Mathf.RoundToInt(beats * s.Beat * SampleRate);
            int total = held + (int)(.5 * SampleRate);

            var re = new double[8];
            var im = new double[8];
            var wre = new double[8];
            var wim = new double[8];
            var partialAmp = new double[8];
            var decay = new double[8];
            // Harmonics 1 to 7; a partial whose step reaches pi, the Nyquist limit, gets zero
            // amplitude and is skipped in the sample loop.
            for (int p = 0; p < 7; p++)
            {
                int harmonic = p + 1;
                double step = 2 * Math.PI * freq * harmonic / SampleRate;
                if (step >= Math.PI)
                {
                    partialAmp[p] = 0;
                    continue;
                }
                // Multiplying (re, im) by (cos, sin) each sample advances the phase by step;
                // starting at (1, 0) makes im a sine that begins at zero.
                wre[p] = Math.Cos(step);
                wim[p] = Math.Sin(step);
                re[p] = 1;
                // Amplitudes are 1, .9 and .6 for the first three harmonics, then 1/h^1.2, about
                // .19 for h = 4; bright scales only harmonics 3 and up.
                partialAmp[p] = harmonic == 1 ? 1.0 : harmonic == 2 ? .9 : harmonic == 3 ? .6 : 1.0 / Math.Pow(harmonic, 1.2);
                partialAmp[p] *= harmonic > 2 ? bright : 1.0;
                // A per-sample factor giving an envelope of e^-(2.5+1.6h)t; the fundamental falls
                // by a factor of e in about 0.24 s, and higher harmonics fall faster.
                decay[p] = Math.Exp(-(2.5 + 1.6 * harmonic) / SampleRate);
            }

            // Seeding from the start sample and the frequency makes each pluck's click noise the
            // same on every render.
            var rng = new System.Random(start * 31 + (int)freq);
            float release = 1f;
            // Past the held length, release is multiplied by this each sample; over the
            // 16000-sample tail that comes to about e^-8.3, near 0.0002.
            float dying = Mathf.Exp(-.025f / 48f);
            for (int i = 0; i < total; i++)
            {
                double sample = 0;
                for (int p = 0; p < 7; p++)
                {
                    if (partialAmp[p] == 0) continue;
                    double nr = re[p] * wre[p] - im[p] * wim[p];
                    im[p] = re[p] * wim[p] + im[p] * wre[p];
                    re[p] = nr;
                    partialAmp[p] *= decay[p];
                    sample += im[p] * partialAmp[p];
                }
                // The click: a breath of noise in the first few milliseconds.
                float edge = Mathf.Min(1f, i / 96f);
                // edge fades the partials in over 96 samples (3 ms), while the click is noise that
                // fades linearly to zero over 200 samples (6.25 ms).
                float click = i < 200 ? (float)(rng.NextDouble() * 2 - 1) * (1 - i / 200f) * .25f : 0f;
                if (i > held) release *= dying;
                // Writing through Score.Add lets a tail that runs past the loop end wrap to its
                // start.
                s.Add(start + i, ((float)sample * edge + click) * amp * release);
            }
        }

        /// <summary>
        /// The ney: a breathy reed whose vibrato sets in once the blow settles,
        /// 5.2 times a second.
        /// </summary>
        static void Ney(Score s, float beat, float freq, float seconds, float amp)
        {
            int start = s.At(beat);
            // Adds 0.25 s of tail after the held length.
            int total = Mathf.RoundToInt((seconds + .25f) * SampleRate);
            int held = Mathf.RoundToInt(seconds * SampleRate);
            double phase = 0;
            var rng = new System.Random(start + (int)freq);
            float breath = 0f;

            for (int i = 0; i < total; i++)
            {
                float t = i / (float)SampleRate;
                // Vibrato depth is 0.6% of the pitch; the ramp (t - .25) * 2 keeps it off for the
                // first 0.25 s and brings it to full by 0.75 s.
                float vibrato = 1f + .006f * Mathf.Clamp01((t - .25f) * 2) * Mathf.Sin(2 * Mathf.PI * 5.2f * t);
                // Phase is accumulated per sample, not computed from t, so the waveform stays
                // continuous while the frequency wobbles.
                phase += 2 * Math.PI * freq * vibrato / SampleRate;
                float tone = (float)(Math.Sin(phase) + .28 * Math.Sin(2 * phase) + .08 * Math.Sin(3 * phase));
                // A one-pole low-pass on white noise: breath moves 15% of the way toward each new
                // random value.
                breath += .15f * ((float)(rng.NextDouble() * 2 - 1) - breath);
                // Fades in over 0.12 s; after the held length it decays with a time constant of
                // 2240 samples (70 ms).
                float gain = Mathf.Min(1f, t / .12f) * (i < held ? 1f : Mathf.Exp(-(i - held) / 2240f));
                s.Add(start + i, (tone + breath * .6f) * gain * amp * .6f);
            }
        }

        /// <summary>The mizmar: a zurna's loud buzzing harmonics.</summary>
        static void Mizmar(Score s, float beat, float freq, float seconds, float amp)
        {
            int start = s.At(beat);
            int total = Mathf.RoundToInt((seconds + .08f) * SampleRate);
            int held = Mathf.RoundToInt(seconds * SampleRate);
            double phase = 0;

            for (int i = 0; i < total; i++)
            {
                float t = i / (float)SampleRate;
                float vibrato = 1f + .004f * Mathf.Sin(2 * Mathf.PI * 6.5f * t);
                phase += 2 * Math.PI * freq * vibrato / SampleRate;
                double sample = 0;
                // Adds harmonics 1 to 7, stopping at the first one at or above Nyquist; for a 587
                // Hz note all seven fit.
                for (int k = 1; k <= 7 && freq * k * 2 < SampleRate; k++)
                {
                    // Amplitude is 1/k, with the third and fourth harmonics boosted by 1.6.
                    double a = 1.0 / k * (k == 3 || k == 4 ? 1.6 : 1.0);
                    sample += a * Math.Sin(k * phase);
                }
                // A 15 ms attack, then a release with a 640-sample (20 ms) time constant inside
                // the 0.08 s tail.
                float gain = Mathf.Min(1f, t / .015f) * (i < held ? 1f : Mathf.Exp(-(i - held) / 640f));
                s.Add(start + i, (float)sample * gain * amp * .45f);
            }
        }

        /// <summary>Dum: the skin at the centre - a falling tone and a knock.</summary>
        static void Dum(Score s, float beat, float amp, float pitch, float decay = .22f)
        {
            int start = s.At(beat);
            // The sound lasts four decay constants, so decay .22 gives 0.88 s, or 28160 samples.
            int total = Mathf.RoundToInt(decay * 4f * SampleRate);
            double phase = 0;
            var rng = new System.Random(start);
            for (int i = 0; i < total; i++)
            {
                float t = i / (float)SampleRate;
                // The pitch starts at 2.2 times the given value and slides down with a 25 ms time
                // constant, so pitch 70 begins near 154 Hz.
                float sweep = pitch * (1f + 1.2f * Mathf.Exp(-t / .025f));
                phase += 2 * Math.PI * sweep / SampleRate;
                float skin = (float)Math.Sin(phase) * Mathf.Exp(-t / decay);
                // A 2 ms burst of noise for the strike.
                float knock = (float)(rng.NextDouble() * 2 - 1) * Mathf.Exp(-t / .002f) * .4f;
                s.Add(start + i, (skin + knock) * amp);
            }
        }

        /// <summary>Tek: the fingertip on the rim - a brighter knock, and with jingles a ring.</summary>
        static void Tek(Score s, float beat, float amp, bool jingle = false)
        {
            int start = s.At(beat);
            // Lasts 0.35 s with jingles and 0.12 s without.
            int total = Mathf.RoundToInt((jingle ? .35f : .12f) * SampleRate);
            var rng = new System.Random(start * 7 + 3);
            float lp = 0f;
            for (int i = 0; i < total; i++)
            {
                float t = i / (float)SampleRate;
                float raw = (float)(rng.NextDouble() * 2 - 1);
                // Subtracting a one-pole low-pass from the noise leaves only its high frequencies.
                lp += .25f * (raw - lp);
                float hiss = raw - lp;
                // The knock decays with a 30 ms constant; jingles add a quieter ring with a 120 ms
                // decay whose level wobbles at 38 Hz.
                float body = hiss * Mathf.Exp(-t / .03f);
                if (jingle)
                    body += hiss * .35f * Mathf.Exp(-t / .12f) * (.6f + .4f * Mathf.Sin(2 * Mathf.PI * 38 * t));
                s.Add(start + i, body * amp);
            }
        }

        /// <summary>Clap: three hands, a few milliseconds apart.</summary>
        static void Clap(Score s, float beat, float amp)
        {
            int start = s.At(beat);
            int total = Mathf.RoundToInt(.25f * SampleRate);
            var rng = new System.Random(start * 13 + 5);
            float lp = 0f;
            float lp2 = 0f;
            for (int i = 0; i < total; i++)
            {
                float t = i / (float)SampleRate;
                float raw = (float)(rng.NextDouble() * 2 - 1);
                // Two chained one-pole low-passes; their difference keeps a middle band of the
                // noise.
                lp += .5f * (raw - lp);
                lp2 += .2f * (lp - lp2);
                float sound = lp - lp2;
                // Each hand, at 0, 11 and 22 ms, adds a spike with a 5 ms decay once its time is
                // reached; from 30 ms on, a half-level tail with a 60 ms decay follows.
                float attack = 0f;
                foreach (float hand in new[] { 0f, .011f, .022f })
                    if (t >= hand) attack += Mathf.Exp(-(t - hand) / .005f);
                if (t >= .03f) attack += .5f * Mathf.Exp(-(t - .03f) / .06f);
                s.Add(start + i, sound * attack * amp * 1.6f);
            }
        }

        /// <summary>Bass: a short low pulse.</summary>
        static void Bass(Score s, float beat, float freq, float amp)
        {
            int start = s.At(beat);
            int total = Mathf.RoundToInt(.4f * SampleRate);
            double phase = 0;
            for (int i = 0; i < total; i++)
            {
                float t = i / (float)SampleRate;
                phase += 2 * Math.PI * freq / SampleRate;
                // A fundamental plus a second harmonic at 0.3.
                float body = (float)(Math.Sin(phase) + .3 * Math.Sin(2 * phase));
                // A 5 ms attack and a 120 ms decay within a fixed 0.4 s window.
                float gain = Mathf.Min(1f, t / .005f) * Mathf.Exp(-t / .12f);
                s.Add(start + i, body * gain * amp);
            }
        }

        /// <summary>
        /// A drone rounded to whole cycles so the loop meets itself, with a slow swell.
        /// </summary>
        static void Drone(Score s, float freq, float amp)
        {
            int total = s.Length;
            // Rounds to a whole number of cycles over the loop, at least one, so the wave ends
            // where it began; a 73.4 Hz drone on the 853333-sample town loop becomes 1958 cycles,
            // about 73.43 Hz.
            double cycles = Math.Max(1, Math.Round(freq * total / SampleRate));
            double step = 2 * Math.PI * cycles / total;
            for (int i = 0; i < total; i++)
            {
                // The swell makes two full cycles per loop and ranges from 0.6 to 1.0, so it also
                // meets itself at the wrap.
                double swell = 0.8 + 0.2 * Math.Sin(4 * Math.PI * i / total);
                s.Add(i, (float)((Math.Sin(step * i) + .25 * Math.Sin(2 * step * i)) * swell) * amp);
            }
        }

        /// <summary>A loop you can add anywhere, wrapped onto the ends.</summary>
        sealed class Score
        {
            /// <summary>
            /// Seconds per beat.
            /// </summary>
            public readonly float Beat;
            readonly float[] _buffer;

            public Score(float bpm, int beats)
            {
                Beat = 60f / bpm;
                _buffer = new float[Mathf.RoundToInt(beats * Beat * SampleRate)];
            }

            public int Length => _buffer.Length;
            /// <summary>
            /// Converts a beat position to a rounded sample index; at 80 bpm, beat 2.5 is sample
            /// 60000.
            /// </summary>
            public int At(float beat) => Mathf.RoundToInt(beat * Beat * SampleRate);

            public void Add(int index, float value)
            {
                // Indices past the end wrap to the start and negative ones wrap back from the end;
                // on a 768000-sample loop, index 770000 adds to sample 2000.
                int i = index % _buffer.Length;
                if (i < 0) i += _buffer.Length;
                _buffer[i] += value;
            }

            public float[] Finish()
            {
                float peak = 0;
                foreach (float v in _buffer) peak = Mathf.Max(peak, Mathf.Abs(v));
                // Scales the peak to .9, then tanh with gain 1.1 rounds off the loudest parts, so
                // the peak ends near tanh(.99) * .9, about .68; a silent buffer keeps gain 1 and
                // stays zero.
                float g = peak > 0 ? .9f / peak : 1f;
                for (int i = 0; i < _buffer.Length; i++)
                    _buffer[i] = (float)Math.Tanh(_buffer[i] * g * 1.1f) * .9f;
                // Returns the Score's own buffer, not a copy.
                return _buffer;
            }
        }
    }
}
