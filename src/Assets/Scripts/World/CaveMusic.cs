/*
 * Plays looping cave music in two phases and carries out the cave's blackout. Awake adds two
 * silent 2D AudioSources. Play starts the track for the current phase, and Update moves the calm
 * and dark fade levels toward that phase over crossfadeTime, stopping the calm source once it is
 * silent. Blackout switches to the dark phase once, turns off every Light under the scene roots
 * (inactive ones included) and sets lamp and screen materials to off. IsDark reports this state to
 * the other cave scripts.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Двухфазная музыка пещеры: сначала обычная атмосфера, затем - после
/// отключения основного освещения - тёмный дрон. Оба трека закольцованы.
/// </summary>
[DisallowMultipleComponent]
public sealed class CaveMusic : MonoBehaviour
{
    [InspectorName("Обычная атмосфера")]
    public AudioClip calmMusic;

    [InspectorName("Громкость обычной атмосферы")]
    [Range(0f, 1f)] public float calmVolume = 0.3f;

    [InspectorName("После отключения света")]
    public AudioClip darkMusic;

    [InspectorName("Громкость тёмной атмосферы")]
    [Range(0f, 1f)] public float darkVolume = 0.3f;

    [InspectorName("Плавность смены (с)")] [Min(0.1f)]
    public float crossfadeTime = 3f;

    [InspectorName("Освещение пещеры")]
    public Light[] caveLights = System.Array.Empty<Light>();

    [InspectorName("Материал включённых ламп")]
    public Material lampOnMaterial;

    [InspectorName("Свечение мешей ламп")] public Material lampGlowMaterial;

    [InspectorName("Материал выключенных ламп")]
    public Material lampOffMaterial;

    [InspectorName("Включённые экраны поста")]
    public Material screenOnMaterial;

    [InspectorName("Выключенные экраны поста")]
    public Material screenOffMaterial;

    AudioSource calmSource;
    AudioSource darkSource;
    bool playing;
    /// <summary>
    /// Only Blackout sets this and nothing here clears it, so the dark phase is one-way.
    /// </summary>
    bool dark;
    float calmLevel;
    float darkLevel;
    /// <summary>
    /// 1 means no dimming from a transition; SetTransitionFade lowers it toward 0.
    /// </summary>
    float transitionLevel = 1f;

    public bool IsDark => dark;

    void Awake()
    {
        calmSource = CreateSource(calmMusic);
        darkSource = CreateSource(darkMusic);
    }

    AudioSource CreateSource(AudioClip clip)
    {
        var source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = true;
        source.spatialBlend = 0f;
        // Each source stays silent until Update raises its fade level.
        source.volume = 0f;
        source.clip = clip;
        return source;
    }

    public void Play()
    {
        playing = true;
        PlaySelectedTrack();
    }

    void PlaySelectedTrack()
    {
        AudioSource selected = dark ? darkSource : calmSource;
        // A missing clip is skipped, and the isPlaying check keeps a running track from
        // restarting.
        if (selected.clip != null && !selected.isPlaying)
            selected.Play();
    }

    public void Blackout()
    {
        if (dark) return;
        dark = true;

        var lights = new List<Light>();
        var roots = gameObject.scene.GetRootGameObjects();
        foreach (GameObject r in roots)
        {
            lights.AddRange(r.GetComponentsInChildren<Light>(true));
            ScreenMaterials.Set(r, lampOffMaterial, lampOnMaterial, false);
            ScreenMaterials.Set(r, lampOffMaterial, lampGlowMaterial, false);
            ScreenMaterials.Set(r, screenOffMaterial, screenOnMaterial, false);
        }
        // caveLights is replaced by every light collected here.
        caveLights = lights.ToArray();

        foreach (Light light in caveLights)
            if (light != null) light.enabled = false;

        if (playing)
            PlaySelectedTrack();
    }

    public void SetLampVisuals(bool active)
    {
        // After the blackout, lamps can still be switched off but never back on.
        if (dark && active) return;

        var roots = gameObject.scene.GetRootGameObjects();
        foreach (GameObject r in roots)
        {
            ScreenMaterials.Set(r, lampOffMaterial, lampOnMaterial, active);
            ScreenMaterials.Set(r, lampOffMaterial, lampGlowMaterial, active);
            ScreenMaterials.Set(r, screenOffMaterial, screenOnMaterial, active);
        }
    }

    public void SetTransitionFade(float progress)
    {
        // progress 0 gives full volume and 1 gives silence; for example, 0.25 leaves 0.75.
        transitionLevel = 1f - Mathf.Clamp01(progress);
        ApplyVolume();
    }

    void Update()
    {
        if (!playing) return;

        // With crossfadeTime 3, each level moves by 1/3 per second, so a full crossfade takes 3 s
        // from wherever the levels stand.
        float speed = Time.deltaTime / Mathf.Max(0.1f, crossfadeTime);
        calmLevel = Mathf.MoveTowards(calmLevel, dark ? 0 : 1, speed);
        darkLevel = Mathf.MoveTowards(darkLevel, dark ? 1 : 0, speed);

        // Only the calm track is stopped here, once it has faded to zero in the dark phase.
        if (dark && calmLevel <= 0f && calmSource.isPlaying)
            calmSource.Stop();

        ApplyVolume();
    }

    void ApplyVolume()
    {
        // The final volume is track volume × fade level × music setting × transition level,
        // clamped to 0–1.
        float music = GameSettings.MusicMultiplier * transitionLevel;
        calmSource.volume = Mathf.Clamp01(calmVolume * calmLevel * music);
        darkSource.volume = Mathf.Clamp01(darkVolume * darkLevel * music);
    }

    /// <summary>
    /// Stops both sources and zeroes the fade levels, so a later Play fades in from silence.
    /// </summary>
    void OnDisable()
    {
        playing = false;
        if (calmSource != null) calmSource.Stop();
        if (darkSource != null) darkSource.Stop();
        calmLevel = darkLevel = 0f;
    }
}
