/*
 * Generates the machine sounds in code and sends them through the game's SFX mixer so they follow
 * its volume sliders. Each clip property builds its samples once, on first use, through Build,
 * then caches the AudioClip in a static field. Build samples a generator function over time at
 * 44.1 kHz and normalizes the result. Route assigns the group found by SfxGroup, which keeps the
 * first group it finds and retries a failed search at most every 5 seconds. Volume and
 * AttractVolume read config values and clamp them to 0..2.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using Zorro.Core;

namespace SlotMachines.Machines
{
    /// <summary>Maschinentoene - zur Laufzeit synthetisiert und ueber die SFX-Mixergruppe
    /// des Spiels ausgegeben.</summary>
    public static class SlotAudio
    {
        /// <summary>
        /// Sample rate for every clip. Build uses it both for the sample count and to convert each
        /// sample index into time.
        /// </summary>
        private const int Rate = 44100;

        private static AudioMixerGroup _sfxGroup;
        /// <summary>
        /// Unscaled time before which SfxGroup will not search again.
        /// </summary>
        private static float _nextSearch;

        /// <summary>Maschinen-Lautstaerke aus der Config, auf 0..2 begrenzt.</summary>
        public static float Volume => Plugin.SoundVolume != null
            ? Mathf.Clamp(Plugin.SoundVolume.Value, 0f, 2f) : 1f;

        /// <summary>Warte-Sound-Lautstaerke: <see cref="Volume"/> mal Config-Faktor (0..2).</summary>
        public static float AttractVolume => Volume * (Plugin.AttractVolume != null
            ? Mathf.Clamp(Plugin.AttractVolume.Value, 0f, 2f) : 1f);

        /// <summary>Mixergruppe fuer die Maschinentoene, hoechstens alle 5 s gesucht:
        ///   1. Gruppe eines SFX_Player in der Szene, sonst SFX-Gruppe des Master-Mixers;
        ///   2. eine beliebige geladene Gruppe mit SFX-Namen;
        ///   3. notfalls die Master-Gruppe.</summary>
        public static AudioMixerGroup SfxGroup
        {
            get
            {
                // Once found, the group stays cached, and no further search or log line happens.
                if (_sfxGroup != null) return _sfxGroup;
                // Unscaled time keeps the 5-second throttle running while the game is paused or
                // slowed. Until the next allowed search, a missing group returns null.
                if (Time.unscaledTime < _nextSearch) return null;
                _nextSearch = Time.unscaledTime + 5f;

                try
                {
                    // 1. Gruppe eines SFX_Player, sonst SFX-Gruppe des Master-Mixers.
                    var sfxPlayer = Object.FindFirstObjectByType<SFX_Player>();
                    if (sfxPlayer != null && sfxPlayer.defaultMixerGroup != null)
                        _sfxGroup = sfxPlayer.defaultMixerGroup;

                    // If the player's group was found, its mixer is kept for the Master fallback.
                    // Otherwise the master mixer from StaticReferences is tried with FindSfx.
                    AudioMixer mixer = _sfxGroup != null ? _sfxGroup.audioMixer : MasterMixer;
                    if (_sfxGroup == null && mixer != null)
                        _sfxGroup = FindSfx(mixer);

                    // 2. Suche alle geladenen Gruppen.
                    if (_sfxGroup == null)
                    {
                        AudioMixerGroup fallback = null;
                        foreach (var g in Resources.FindObjectsOfTypeAll<AudioMixerGroup>())
                        {
                            if (g == null || g.audioMixer == null) continue;
                            if (!g.audioMixer.GetFloat("SFXVolume", out _)) continue; // fehlt -> anderer Mixer
                            // An exact SFX name ends the scan. A group whose name merely contains
                            // sfx is kept as fallback, and only the first such group counts.
                            if (string.Equals(g.name, "SFX", System.StringComparison.OrdinalIgnoreCase))
                            { _sfxGroup = g; break; }
                            if (fallback == null && g.name.IndexOf("sfx", System.StringComparison.OrdinalIgnoreCase) >= 0)
                                fallback = g;
                            // The first mixer that passes the SFXVolume check also becomes the
                            // mixer for the Master fallback when none was known yet.
                            if (mixer == null) mixer = g.audioMixer;
                        }
                        if (_sfxGroup == null) _sfxGroup = fallback;
                    }

                    // 3. Notfalls die Master-Gruppe.
                    if (_sfxGroup == null && mixer != null)
                    {
                        // As a last resort, the first group matching Master in whichever mixer was
                        // found is used.
                        var master = mixer.FindMatchingGroups("Master");
                        if (master != null && master.Length > 0) _sfxGroup = master[0];
                    }

                    // Because a found group is cached, the success message appears once. The
                    // warning repeats at most every 5 s while nothing is found.
                    if (_sfxGroup != null)
                        SlotLog.Info("[Audio] Ausgabe ueber Mixer-Gruppe '" + _sfxGroup.name
                                     + "' (" + _sfxGroup.audioMixer.name + ") - folgt Master- und SFX-Regler.");
                    else
                        SlotLog.Warning("[Audio] Keine Mixergruppe gefunden - Lautstaerke folgt den Spielreglern nicht (Config: Audio.Volume).");
                }
                catch (System.Exception ex)
                {
                    // A failure keeps whatever was assigned before the exception and leaves the
                    // throttle set, so the next attempt waits 5 s.
                    SlotLog.Warning("[Audio] Mixer-Suche fehlgeschlagen: " + ex.Message);
                }
                return _sfxGroup;
            }
        }

        private static AudioMixer MasterMixer
        {
            get
            {
                try
                {
                    // Returns the mixer that owns the master group from StaticReferences. It
                    // returns null when the asset or group is missing or when reading it throws.
                    var g = SingletonAsset<StaticReferences>.Instance != null
                        ? SingletonAsset<StaticReferences>.Instance.masterMixerGroup : null;
                    return g != null ? g.audioMixer : null;
                }
                catch (System.Exception ex)
                {
                    SlotLog.Debug("[Audio] StaticReferences nicht lesbar: " + ex.Message);
                    return null;
                }
            }
        }

        private static AudioMixerGroup FindSfx(AudioMixer mixer)
        {
            // A mixer without an SFXVolume parameter is rejected outright, the same test the scan
            // in SfxGroup applies.
            if (mixer == null || !mixer.GetFloat("SFXVolume", out _)) return null;
            // Tries the three spellings in order and returns the first group of the first spelling
            // that has any hit.
            foreach (string p in new[] { "SFX", "Sfx", "sfx" })
            {
                var hits = mixer.FindMatchingGroups(p);
                if (hits != null && hits.Length > 0) return hits[0];
            }
            return null;
        }

        /// <summary>Leitet eine Schallquelle ueber die SFX-Gruppe. False, wenn keine Gruppe gefunden wurde.</summary>
        public static bool Route(AudioSource source)
        {
            if (source == null) return false;
            var group = SfxGroup;
            // Without a group the source keeps its current output, and the caller learns this from
            // the false result.
            if (group == null) return false;
            source.outputAudioMixerGroup = group;
            return true;
        }

        /// <summary>
        /// Clip caches: each property builds its clip on first access and returns the same instance
        /// afterwards.
        /// </summary>
        private static AudioClip _lever, _spin, _stop, _win, _jackpot, _lose, _curse, _coin, _death, _attract;

        public static AudioClip Lever
        {
            get
            {
                // A noise click that fades fast (decay rate 30) plus a 130 Hz thump. The thump
                // rises over 10 ms, holds for 120 ms, then decays.
                return _lever ?? (_lever = Build("PeakSlots_Lever", 0.30f,
                    (t, d) => Noise(t) * Env(t, 0f, 0.015f, 30f) * 0.6f
                            + Mathf.Sin(2 * Mathf.PI * 130f * t) * Env(t, 0.01f, 0.12f, 14f) * 0.7f));
            }
        }

        /// <summary>Gleichmaessiges Walzen-Ticken.</summary>
        public static AudioClip Spin
        {
            get
            {
                return _spin ?? (_spin = Build("PeakSlots_Spin", 1.10f, (t, d) =>
                {
                    // Ticken alle 0,055 s ueber leisem Brummen.
                    float u = t % 0.055f;
                    // u restarts every 0.055 s, so each tick is a 1900 Hz burst decaying with
                    // exp(-260u); 10 ms into a tick it is down to about 0.074.
                    float tick = Mathf.Sin(2 * Mathf.PI * 1900f * u) * Mathf.Exp(-u * 260f);
                    // The 70 Hz hum at level 0.08 runs under the ticks for the whole clip.
                    float basshum = Mathf.Sin(2 * Mathf.PI * 70f * t) * 0.08f;
                    return tick * 0.45f + basshum;
                }));
            }
        }

        public static AudioClip Stop
        {
            get
            {
                // A 180 Hz knock held for 140 ms and then decaying, with a 10 ms noise click on
                // top.
                return _stop ?? (_stop = Build("PeakSlots_Stop", 0.22f,
                    (t, d) => Mathf.Sin(2 * Mathf.PI * 180f * t) * Env(t, 0f, 0.14f, 18f) * 0.8f
                            + Noise(t) * Env(t, 0f, 0.01f, 60f) * 0.4f));
            }
        }

        public static AudioClip Win
        {
            get
            {
                // Four rising notes start at 0, 0.17, 0.34 and 0.51 s. The last one holds about
                // 0.5 s before decaying within the 0.95 s clip.
                return _win ?? (_win = Build("PeakSlots_Win", 0.95f, (t, d) =>
                    Arpeggio(t, new[] { 523.25f, 659.25f, 783.99f, 1046.50f }, 0.17f, 0.9f)));
            }
        }

        public static AudioClip Jackpot
        {
            get
            {
                return _jackpot ?? (_jackpot = Build("PeakSlots_Jackpot", 2.4f, (t, d) =>
                {
                    // Seven notes at 0.11 s take 0.77 s, and the last note rings on until 1.1 s.
                    // Then the chord takes over, with its own time b starting at 0.
                    if (t < 1.1f)
                        return Arpeggio(t, new[] { 523.25f, 659.25f, 783.99f, 1046.50f, 1318.5f, 1568f, 2093f }, 0.11f, 0.9f);
                    // Ausklingender Schlussakkord mit leichtem Tremolo.
                    float b = t - 1.1f;
                    float chord = Mathf.Sin(2 * Mathf.PI * 1046.5f * b) + Mathf.Sin(2 * Mathf.PI * 1318.5f * b) + Mathf.Sin(2 * Mathf.PI * 1568f * b);
                    // Varies the chord level by ±2 % at 6 Hz.
                    float tremolo = 1f + 0.02f * Mathf.Sin(2 * Mathf.PI * 6f * b);
                    return chord / 3f * tremolo * Env(b, 0.02f, 1.2f, 2.2f) * 0.8f;
                }));
            }
        }

        /// <summary>Absinkender Verlier-Ton.</summary>
        public static AudioClip Lose
        {
            get
            {
                // Dividing by 2d makes the heard pitch fall linearly. The phase is f·t with f =
                // 170 − 85·t/(2d), whose rate of change is 170 − 85·t/d, reaching 85 Hz at t = d.
                return _lose ?? (_lose = Build("PeakSlots_Lose", 0.70f, (t, d) =>
                    Saw(Mathf.Lerp(170f, 85f, t / (2f * d)), t) * Env(t, 0.01f, 0.6f, 3f) * 0.45f));
            }
        }

        /// <summary>Fluch: brummiger, absinkender Ton mit Tremolo.</summary>
        public static AudioClip Curse
        {
            get
            {
                return _curse ?? (_curse = Build("PeakSlots_Curse", 1.4f, (t, d) =>
                {
                    // Zwei leicht verstimmte Sinustoene mit Tremolo. f ist das Mittel der bis t
                    // gespielten Frequenzen: so sinkt der Ton gleichmaessig von 240 auf 95 Hz.
                    float f = Mathf.Lerp(240f, 95f, t / (2f * d));
                    // At t = d the factor f is only 167.5, but the frequency actually heard, 240 −
                    // 145·t/d, has reached 95 Hz.
                    float sine = Mathf.Sin(2 * Mathf.PI * f * t);
                    // The second tone sits 6 % higher, so the two beat against each other. The
                    // tremolo swings the level between 0.2 and 1.0 at 9 Hz.
                    float sine2 = Mathf.Sin(2 * Mathf.PI * (f * 1.06f) * t);
                    float tremolo = 0.6f + 0.4f * Mathf.Sin(2 * Mathf.PI * 9f * t);
                    return (sine + sine2) * 0.5f * tremolo * Env(t, 0.05f, 1.2f, 1.8f) * 0.7f;
                }));
            }
        }

        /// <summary>Muenz-Klang aus zwei kurzen Schlaegen.</summary>
        public static AudioClip Coin
        {
            get
            {
                return _coin ?? (_coin = Build("PeakSlots_Coin", 0.50f, (t, d) =>
                {
                    // u restarts at 0.22 s, which produces a second strike with the same envelope;
                    // that strike is cut off at the clip end, 0.28 s later.
                    float u = t < 0.22f ? t : t - 0.22f;
                    float ring = Mathf.Sin(2 * Mathf.PI * 2350f * u)
                               + 0.6f * Mathf.Sin(2 * Mathf.PI * 3520f * u);
                    return ring * Env(u, 0f, 0.20f, 22f) * 0.5f;
                }));
            }
        }

        /// <summary>Tod: leises, absinkendes Brummen mit Rauschen.</summary>
        public static AudioClip Death
        {
            get
            {
                // The saw sweeps from 110 to 40 Hz by the same 2d rule as Lose, with noise mixed
                // in at 0.15 and a 50 ms fade-in.
                return _death ?? (_death = Build("PeakSlots_Death", 1.8f, (t, d) =>
                    (Saw(Mathf.Lerp(110f, 40f, t / (2f * d)), t) * 0.5f + Noise(t) * 0.15f)
                    * Env(t, 0.05f, 1.5f, 1.5f) * 0.8f));
            }
        }

        /// <summary>Warteschleifen-Motiv von 6 s: Arpeggio-Lauf, ab 3 s eine Oktave hoeher
        /// wiederholt, zwei Glockentoene und leises Ticken.</summary>
        public static AudioClip Attract
        {
            get
            {
                return _attract ?? (_attract = Build("PeakSlots_Attract", 6.0f, (t, d) =>
                {
                    // Sixteen notes of 0.16 s make the run 2.56 s long. Past that, idx exceeds the
                    // array and the melody part is silent.
                    float[] line = { 523.25f, 659.25f, 783.99f, 1046.50f, 1318.5f, 1046.50f, 783.99f, 659.25f,
                                     587.33f, 698.46f, 880.00f, 1174.7f, 1318.5f, 1046.50f, 783.99f, 523.25f };
                    float sample = 0f;
                    // Melodie: Arpeggio-Lauf, 0,16 s je Ton.
                    int idx = (int)(t / 0.16f);
                    if (idx < line.Length)
                    {
                        float lt = t - idx * 0.16f;
                        float f = line[idx];
                        float tone = Mathf.Sin(2 * Mathf.PI * f * lt)
                                   + 0.4f * Mathf.Sin(2 * Mathf.PI * f * 2f * lt)
                                   + 0.12f * Mathf.Sin(2 * Mathf.PI * f * 4f * lt);
                        sample += tone / 1.5f * Env(lt, 0.004f, 0.030f, 9f) * 0.55f;
                    }
                    // Ab 3 s derselbe Lauf eine Oktave hoeher.
                    float upper = t - 3f;
                    if (upper >= 0f)
                    {
                        // The upper run plays from 3.0 to 5.56 s, with a shorter hold and a lower
                        // level than the melody.
                        int bi = (int)(upper / 0.16f);
                        if (bi < line.Length)
                        {
                            float lt = upper - bi * 0.16f;
                            float f = line[bi] * 2f;
                            sample += Mathf.Sin(2 * Mathf.PI * f * lt)
                                      * Env(lt, 0.003f, 0.020f, 14f) * 0.22f;
                        }
                    }
                    // Zwei Glockentoene.
                    foreach (float at in new[] { 2.7f, 5.75f })
                    {
                        // Each bell sounds for 0.25 s; the second one starts at 5.75 s and ends
                        // exactly at the 6 s clip end.
                        float gt = t - at;
                        if (gt < 0f || gt >= 0.25f) continue;
                        sample += (Mathf.Sin(2 * Mathf.PI * 2350f * gt)
                                   + 0.5f * Mathf.Sin(2 * Mathf.PI * 3520.00f * gt))
                                  * Env(gt, 0f, 0.05f, 24f) * 0.25f;
                    }
                    // Leises Ticken alle 0,09 s.
                    float u = t % 0.09f;
                    // u restarts every 0.09 s, giving a quiet 1500 Hz tick across the whole clip.
                    sample += Mathf.Sin(2 * Mathf.PI * 1500f * u)
                              * Mathf.Exp(-u * 300f) * 0.06f;
                    return sample;
                }));
            }
        }

        // --- Synthese ----------------------------------------------------

        /// <summary>Huellkurve: linearer Attack, Halten, dann exponentieller Decay.</summary>
        private static float Env(float t, float attack, float hold, float decayRate)
        {
            // Negative time is silent. With attack 0 the division is never reached, because t < 0
            // is already handled. For Env(t, 0.01, 0.12, 14): t = 0.005 gives 0.5, t = 0.13 gives
            // 1, and t = 0.2 gives exp(−0.07·14) ≈ 0.375.
            if (t < 0f) return 0f;
            if (t < attack) return t / attack;
            float after = t - attack - hold;
            if (after <= 0f) return 1f;
            return Mathf.Exp(-after * decayRate);
        }

        private static float Saw(float freq, float t)
        {
            // The fractional part of freq·t ramps 0..1 each cycle and is mapped to −1..1. For t ≥
            // 0 the % result is never negative.
            float ph = (freq * t) % 1f;
            return 2f * ph - 1f;
        }

        /// <summary>
        /// The generator state is shared by every clip that calls Noise, so one clip's noise
        /// depends on how many values earlier builds consumed. The t argument is not used.
        /// </summary>
        private static uint _noiseState = 0x9E3779B9;
        private static float Noise(float t)
        {
            // Xorshift -> -1..1.
            _noiseState ^= _noiseState << 13;
            _noiseState ^= _noiseState >> 17;
            _noiseState ^= _noiseState << 5;
            // Dividing the 32-bit state by 2^32 gives 0..1, which is then scaled to −1..1.
            return (_noiseState / 4294967296f) * 2f - 1f;
        }

        /// <summary>Arpeggio: je noteLength ein Ton - die letzte Note klingt laenger aus.</summary>
        private static float Arpeggio(float t, float[] notes, float noteLength, float gain)
        {
            // The note index is clamped to the last note, so after the run the final note keeps
            // sounding. For Win at t = 0.9 s, (int)(0.9/0.17) = 5 is clamped to 3, the fourth
            // note.
            int i = Mathf.Min(notes.Length - 1, (int)(t / noteLength));
            // Zeit seit Beginn der Note.
            float lt = t - i * noteLength;
            float f = notes[i];
            // Grundton mit zwei Obertoenen.
            float tone = Mathf.Sin(2 * Mathf.PI * f * lt)
                       + 0.35f * Mathf.Sin(2 * Mathf.PI * f * 2f * lt)
                       + 0.15f * Mathf.Sin(2 * Mathf.PI * f * 3f * lt);
            // Only the final note holds 0.5 s; the others hold 20 ms before decaying at rate 12.
            float hold = i == notes.Length - 1 ? 0.5f : 0.02f;
            // Dividing by 1.5, the sum of the partial levels 1 + 0.35 + 0.15, keeps the tone
            // within −1..1 before the gain is applied.
            return tone / 1.5f * Env(lt, 0.005f, hold, 12f) * gain;
        }

        // --- Bau ----------------------------------------------------------

        private static AudioClip Build(string name, float seconds,
            System.Func<float, float, float> generator)
        {
            // The sample count is truncated to a whole number: 0.30 s gives 13230 samples.
            int n = (int)(seconds * Rate);
            float[] data = new float[n];
            // The peak starts at 0.001, so a silent generator cannot cause a division by zero in
            // the gain below.
            float peak = 0.001f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float v = generator(t, seconds); // 2. Argument = gesamte Tondauer (Huellkurvenbasis)
                data[i] = v;
                peak = Mathf.Max(peak, Mathf.Abs(v));
            }
            // The gain only lowers loud clips to a 0.85 peak and never boosts quiet ones: a peak
            // of 1.7 gives 0.5, and a peak of 0.5 gives 1.
            float gain = Mathf.Min(1f, 0.85f / peak);
            for (int i = 0; i < n; i++)
                data[i] = Mathf.Clamp(data[i] * gain, -1f, 1f);

            // Creates a mono, non-streamed clip at 44.1 kHz and fills it with the normalized
            // samples.
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
