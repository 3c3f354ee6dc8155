// Stand-in for the Unity engine (video player): plain state only, decodes and shows nothing.
using System.IO;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }

    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }

    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        private bool preparing;
        private int run;   // bumped by Stop so that pending work is dropped

        public event EventHandler prepareCompleted;
        public event FrameReadyEventHandler frameReady;

        public bool playOnAwake { get; set; } = true;
        public VideoSource source { get; set; } = VideoSource.VideoClip;
        public string url { get; set; } = "";
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.MaterialOverride;
        public RenderTexture targetTexture { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public bool isLooping { get; set; }
        public bool waitForFirstFrame { get; set; } = true;
        public bool sendFrameReadyEvents { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public long frame { get; private set; } = -1;

        // Prepared on the next frame when the url names an existing file.
        public void Prepare()
        {
            // Only a url naming an existing local file can be prepared; source and clips are
            // ignored, while Unity also prepares clips and remote urls.
            if (isPrepared || preparing || string.IsNullOrEmpty(url) || !File.Exists(url)) return;
            preparing = true;
            int current = run;
            EngineLoop.Later(() =>
            {
                if (IsDestroyed || current != run) return;
                preparing = false;
                isPrepared = true;
                prepareCompleted?.Invoke(this);
            });
        }

        // Plays (preparing first if needed); the first frame is shown on the next frame.
        public void Play()
        {
            if (isPlaying) return;
            if (!isPrepared) Prepare();
            if (!isPrepared && !preparing) return;
            isPlaying = true;
            int current = run;
            EngineLoop.Later(() =>
            {
                if (IsDestroyed || current != run || !isPlaying) return;
                if (!isPrepared) { isPlaying = false; return; }
                // The frame stays at 0 from here on, whereas Unity moves it forward while the
                // video plays.
                frame = 0;
                if (sendFrameReadyEvents) frameReady?.Invoke(this, 0);
            });
        }

        public void Stop()
        {
            run++;
            preparing = false;
            isPrepared = false;
            isPlaying = false;
            frame = -1;
        }
    }
}
