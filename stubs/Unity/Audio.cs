// Stand-in for the Unity engine (UnityEngine, UnityEngine.Audio): audio data that is kept and can be read
// back; nothing is heard. PlayOneShot calls are recorded.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(data, 0, _data, offsetSamples, System.Math.Min(data.Length, _data.Length - offsetSamples));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            // Reads past the clip's end are cut short here, unlike Unity, whose GetData wraps
            // around to the start of the clip.
            System.Array.Copy(_data, offsetSamples, data, 0, System.Math.Min(data.Length, _data.Length - offsetSamples));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public sealed class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get; }
    }

    public sealed class AudioSource : Behaviour
    {
        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();

        public AudioClip clip { get; set; }
        public float time { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>Every PlayOneShot: the clip and its volume.</summary>
        public List<(AudioClip clip, float volume)> OneShots { get; } = new List<(AudioClip, float)>();

        /// <summary>
        /// isPlaying stays true until Stop, unlike Unity, where it turns false once a non-looping
        /// clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip oneShot, float volumeScale) => OneShots.Add((oneShot, volumeScale));
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => _curves.TryGetValue(type, out var c) ? c : null;
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixer : Object
    {
        internal readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();
        private readonly Dictionary<string, float> _exposed = new Dictionary<string, float>();

        public AudioMixer(string name) { this.name = name; }

        /// <summary>Sets an exposed parameter (making it exposed here).</summary>
        public bool SetFloat(string parameter, float value) { _exposed[parameter] = value; return true; }
        public bool GetFloat(string parameter, out float value) => _exposed.TryGetValue(parameter, out value);

        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            groups.Where(g => g.name.IndexOf(subPath, System.StringComparison.Ordinal) >= 0).ToArray();
    }

    public sealed class AudioMixerGroup : Object
    {
        public AudioMixerGroup(AudioMixer mixer, string name)
        {
            audioMixer = mixer;
            this.name = name;
            mixer.groups.Add(this);
        }

        public AudioMixer audioMixer { get; }
    }
}
