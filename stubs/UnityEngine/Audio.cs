// Stand-in for the Unity engine's audio: AudioSource and AudioClip as data holders with a playback clock.
// Nothing is heard. A source plays from Play until its clip's length (divided by |pitch|) has passed,
// unless it loops or is stopped; playOnAwake sources count as playing from when they are first looked
// at while active. AudioClip.Create makes a clip of a given length (samples / frequency) whose sample
// data SetData/GetData keep.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        private AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        /// <summary>Seconds: samples / frequency.</summary>
        public float length => frequency <= 0 ? 0 : (float)samples / frequency;

        /// <summary>
        /// The stream argument is ignored here; in Unity it makes a streamed clip whose samples
        /// come from a reader callback.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = Math.Max(1, channels), frequency = frequency };

        public bool SetData(float[] data, int offsetSamples)
        {
            _data ??= new float[samples * channels];
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        /// <summary>
        /// For a clip that SetData never filled, this stub leaves the caller's array as it was,
        /// where Unity copies the clip's samples (silence for a new clip) into it.
        /// </summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (_data != null)
            {
                Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            }
            return true;
        }

        internal override Object CloneAsset()
        {
            var c = new AudioClip { name = name + "(Clone)", samples = samples, channels = channels, frequency = frequency, _data = (float[])_data?.Clone() };
            return c;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public bool mute;
        public int priority = 128;
        public float spatialBlend;
        public float spread;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;

        // The playback state belongs to this instance only (a copy made by Instantiate starts afresh).
        private int _stateOwner;
        private bool _playing, _paused;
        private float _startTime, _pausedAt;

        /// <summary>Stand-in: the clips PlayOneShot was asked to play, most recent last.</summary>
        public int OneShots { get; private set; }
        public AudioClip LastOneShot { get; private set; }

        private void Own()
        {
            if (_stateOwner == GetInstanceID())
            {
                return;
            }
            _stateOwner = GetInstanceID();
            _playing = playOnAwake && clip != null && isActiveAndEnabled;
            _paused = false;
            _startTime = Time.time;
        }

        private float Duration => clip == null ? 0 : clip.length / Math.Max(Math.Abs(pitch), 1e-4f);

        /// <summary>Seconds into the clip.</summary>
        public float time
        {
            get
            {
                Own();
                if (!_playing || clip == null)
                {
                    return 0f;
                }
                var e = ((_paused ? _pausedAt : Time.time) - _startTime) * Math.Abs(pitch);
                return loop && clip.length > 0 ? e % clip.length : Math.Min(e, clip.length);
            }
            set
            {
                Own();
                _startTime = (_paused ? _pausedAt : Time.time) - value / Math.Max(Math.Abs(pitch), 1e-4f);
            }
        }

        public bool isPlaying
        {
            get
            {
                Own();
                return _playing && !_paused && clip != null && (loop || Time.time - _startTime < Duration);
            }
        }

        public void Play()
        {
            Own();
            _playing = true;
            _paused = false;
            _startTime = Time.time;
        }
        /// <summary>
        /// The delay is ignored and playback starts at once; Unity starts it that many samples
        /// later.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void Stop()
        {
            Own();
            _playing = false;
            _paused = false;
        }
        public void Pause()
        {
            Own();
            if (_playing && !_paused)
            {
                _paused = true;
                _pausedAt = Time.time;
            }
        }
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        /// <summary>
        /// The volumeScale argument is ignored here, where Unity scales the one-shot's volume by
        /// it.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale)
        {
            OneShots++;
            LastOneShot = c;
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var s = go.AddComponent<AudioSource>();
            s.clip = clip;
            s.volume = volume;
            s.spatialBlend = 1f;
            s.Play();
            Destroy(go, clip != null ? clip.length : 0f);
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public class AudioReverbZone : Behaviour
    {
        public float minDistance = 10f, maxDistance = 15f;
    }
}
