// Stand-in for UnityEngine's audio (AudioSource, AudioClip, AudioType, AudioRolloffMode) and AsyncOperation: sources keep their settings and log what they play (stand-in-only AudioSource.Played), no sound is made. Written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN,
        MPEG,
        OGGVORBIS,
        WAV
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom
    }

    public sealed class AudioClip : Object
    {
        private AudioClip()
        {
        }

        internal AudioClip(string name, float length, int frequency, int channels)
        {
            this.name = name;
            this.length = length;
            this.frequency = frequency;
            this.channels = channels;
            samples = (int)Math.Round(length * frequency);
        }

        public float length { get; private set; }
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public int channels { get; private set; }
    }

    public class AudioSource : Behaviour
    {
        // Stand-in-only: one Play call.
        public sealed class Playback
        {
            public AudioSource source;
            public AudioClip clip;
            public Vector3 position;
            public float volume;
            public float pitch;
            public float time;
        }

        // Stand-in-only: every sound played so far; the host may clear it.
        public static readonly List<Playback> Played = new List<Playback>();

        private float endTime = float.NegativeInfinity;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float reverbZoneMix { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }

        // True after Play until the clip's length (at this pitch) has passed.
        public bool isPlaying
        {
            get { return clip != null && (loop ? endTime > float.NegativeInfinity : Time.time < endTime); }
        }

        public void Play()
        {
            if (clip == null)
            {
                return;
            }
            endTime = Time.time + clip.length / Math.Max(0.01f, Math.Abs(pitch));
            Record(clip, volume);
        }

        private void Record(AudioClip played, float v)
        {
            Played.Add(new Playback { source = this, clip = played, position = transform.position, volume = v, pitch = pitch, time = Time.time });
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }
}
