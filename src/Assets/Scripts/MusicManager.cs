/*
 * Plays looping surface or base music through two non-spatial AudioSources on this object, with
 * one of them marked as current. Every frame the current source's volume is recomputed from its
 * base volume or a cinematic override, times a fade level and the global music multiplier.
 * PauseForAirlock pauses the current track; ResumeSurface or ResumeBase then switches to a track
 * and fades it in from silence.
 */
using UnityEngine;

public sealed class MusicManager : MonoBehaviour
{
    [InspectorName("Музыка поверхности")]
    public AudioClip surfaceMusic;
    [InspectorName("Музыка внутри базы")]
    public AudioClip baseMusic;
    [InspectorName("Базовая громкость музыки"), Range(0,1)]
    public float musicVolume = .003f;
    [InspectorName("Базовая громкость музыки базы"), Range(0,1)]
    public float baseMusicVolume = .003f;
    [InspectorName("Плавное появление музыки (с)"), Min(.1f)]
    public float fadeDuration = 2f;

    AudioSource source;
    AudioSource surfaceSource;
    AudioSource baseSource;
    bool fadingIn;
    /// <summary>
    /// Fade multiplier in 0..1 applied on top of the base volume.
    /// </summary>
    float level = 1f;
    /// <summary>
    /// A negative value means no override; a value in 0..1 replaces both base volumes.
    /// </summary>
    float cinematicVolume = -1f;

    public void SetCinematicVolume(float volume)
    {
        cinematicVolume = Mathf.Clamp01(volume);
        ApplyVolume();
    }

    public void ClearCinematicVolume()
    {
        cinematicVolume = -1f;
        ApplyVolume();
    }

    void Awake()
    {
        surfaceSource = CreateSource(surfaceMusic);
        baseSource = CreateSource(baseMusic);
        source = surfaceSource;
        ApplyVolume();
        // Only the surface track starts on load; the base source stays silent until ResumeBase.
        if(surfaceMusic != null) source.Play();
    }

    AudioSource CreateSource(AudioClip clip)
    {
        var created = gameObject.AddComponent<AudioSource>();
        created.playOnAwake = false;
        created.spatialBlend = 0f;
        created.loop = true;
        created.clip = clip;
        created.volume = 0f;
        return created;
    }

    void Update()
    {
        // The level rises at 1/fadeDuration per second, so with fadeDuration 2 it goes from 0 to 1
        // in 2 s.
        if(fadingIn){level = Mathf.MoveTowards(level,1f,Time.deltaTime/Mathf.Max(.1f,fadeDuration)); if(level >= 1f) fadingIn=false;}
        ApplyVolume();
    }

    public void SetTransitionFade(float progress)
    {
        // Cancels any fade-in in progress; a progress of 0.25 leaves the level at 0.75.
        fadingIn=false; level=1f-Mathf.Clamp01(progress); ApplyVolume();
    }

    public void PauseForAirlock()
    {
        source.Pause();
    }

    public void ResumeSurface()
    {
        Resume(surfaceSource);
    }

    public void ResumeBase()
    {
        Resume(baseSource);
    }

    void Resume(AudioSource nextSource)
    {
        // With no clip, the current source and level are left unchanged.
        if(!nextSource.clip)
        {
            return;
        }
        source = nextSource;
        level = 0f;
        ApplyVolume();
        // A source whose playback position is past zero has played before and resumes from there;
        // otherwise it starts from the beginning.
        if(source.timeSamples > 0) source.UnPause(); else source.Play();
        fadingIn=true;
    }

    void ApplyVolume()
    {
        // The base volume depends on which source is current.
        float baseVolume = source == baseSource ? baseMusicVolume : musicVolume;
        if(cinematicVolume >= 0f) baseVolume = cinematicVolume;
        source.volume = Mathf.Clamp01(baseVolume * level * GameSettings.MusicMultiplier);
    }
}
