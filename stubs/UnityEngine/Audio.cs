// Stand-in for the Unity engine (audio): plain state only, plays no sound.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private AudioClip() { }

        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// channels and stream are ignored, and the clip keeps no channel count, unlike Unity's
        /// AudioClip, which reports its channels.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
    }

    public sealed class AudioSource : Behaviour
    {
        private float volumeValue = 1f, pitchValue = 1f, blendValue;
        private bool playing, paused;
        private float position;   // seconds into the clip at the moment 'stamp'
        private float stamp;      // Time.unscaledTime when position was taken

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get => volumeValue; set => volumeValue = Math.Clamp(value, 0f, 1f); }
        public float spatialBlend { get => blendValue; set => blendValue = Math.Clamp(value, 0f, 1f); }
        public float pitch { get => pitchValue; set { Advance(); pitchValue = value; } }

        // A disabled or inactive source is not playing.
        public bool isPlaying { get { Advance(); return playing && !paused && isActiveAndEnabled; } }
        /// <summary>
        /// Read-only in this stub; Unity's time and timeSamples can also be set to seek.
        /// </summary>
        public float time { get { Advance(); return position; } }
        public int timeSamples => clip != null ? (int)(time * clip.frequency) : 0;

        // Stand-in additions (Unity has none): the last one-shot, kept for tests to read.
        public AudioClip lastOneShot { get; private set; }
        public float lastOneShotVolume { get; private set; }
        public int oneShotCount { get; private set; }

        // Moves the playback position on by the unscaled time since the last look.
        private void Advance()
        {
            float now = Time.unscaledTime;
            if (playing && !paused && clip != null)
            {
                position += (now - stamp) * Math.Abs(pitchValue);
                float length = clip.length;
                if (position >= length)
                {
                    if (loop && length > 0f) position %= length;
                    else if (!loop) { playing = false; position = 0f; }
                }
            }
            stamp = now;
        }

        public void Play()
        {
            playing = clip != null;
            paused = false;
            position = 0f;
            stamp = Time.unscaledTime;
        }

        public void Pause()
        {
            Advance();
            if (playing) paused = true;
        }

        public void UnPause()
        {
            Advance();
            paused = false;
        }

        public void Stop()
        {
            playing = paused = false;
            position = 0f;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            lastOneShot = clip;
            lastOneShotVolume = volumeScale;
            oneShotCount++;
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            var holder = new GameObject("One shot audio");
            holder.transform.position = position;
            var source = holder.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            // The clip runs in real time, Destroy counts scaled time.
            Destroy(holder, clip.length * Math.Max(0.01f, Time.timeScale));
        }
    }
}
