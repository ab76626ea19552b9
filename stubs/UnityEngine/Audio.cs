// Stand-in for the Unity engine's audio (AudioClip, AudioSource): a clip holds its samples, and
// a source's Play writes one console line, the stand-in's speaker, instead of making a sound.
using System;
using System.Globalization;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Linear
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        private int _channels;
        private int _frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                _data = new float[lengthSamples * channels],
                _channels = channels,
                _frequency = frequency
            };
        }

        public float length => _data.Length / _channels / (float)_frequency;

        // Returns false when the samples do not fit in the clip from that offset.
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = StartOf(data, offsetSamples);
            if (start < 0) return false;
            Array.Copy(data, 0, _data, start, data.Length);
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int start = StartOf(data, offsetSamples);
            if (start < 0) return false;
            Array.Copy(_data, start, data, 0, data.Length);
            return true;
        }

        // Where samples at that offset start in the clip's data, or -1 when they do not fit.
        private int StartOf(float[] data, int offsetSamples)
        {
            int start = offsetSamples * _channels;
            return data == null || start < 0 || start + data.Length > _data.Length ? -1 : start;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private bool _playing;
        private float _endsAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; }
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public float dopplerLevel { get; set; }
        public float spread { get; set; }
        public int priority { get; set; }

        // Playing until the clip's length has passed on the engine clock, or Stop().
        public bool isPlaying => _playing && Time.unscaledTime < _endsAt;

        public void Play()
        {
            if (clip == null) return;
            _playing = true;
            _endsAt = Time.unscaledTime + clip.length;
            Console.WriteLine($"[speaker] {clip.name} at {transform.position} volume {volume.ToString("0.##", CultureInfo.InvariantCulture)}");
        }

        public void Stop() => _playing = false;
    }
}
