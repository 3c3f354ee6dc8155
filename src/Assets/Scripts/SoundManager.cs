using UnityEngine;

/// <summary>
/// Единственная точка воспроизведения звуков.
///
/// Остальные скрипты обращаются к этому классу, а не вызывают PlayOneShot или
/// PlayClipAtPoint напрямую, и громкость учитывает общий множитель настроек.
/// </summary>
public static class SoundManager
{
    static AudioSource source2D;

    /// <summary>Итоговая громкость с учётом общего множителя.</summary>
    public static float Volume(float baseVolume) { return Mathf.Clamp01(baseVolume * GameSettings.EffectsMultiplier); }

    /// <summary>Случайный питч для неличного звука, чтобы не повторялся механически.</summary>
    public static float RandomPitch(float variance = 0.05f)
    {
        // Example: variance 0.05 gives a pitch between 0.95 and 1.05.
        return variance > 0f ? 1f + Random.Range(-variance, variance) : 1f;
    }

    /// <summary>Двухмерный звук без позиции, с общей управляемой громкостью.</summary>
    public static void Play2D(AudioClip clip, float volume = 1f, float pitchVariance = 0f)
    {
        if (clip == null) return;
        float finalVolume = Volume(volume);
        // A silent result returns before the shared source is created.
        if (finalVolume <= 0f) return;
        EnsureSource2D();
        source2D.pitch = RandomPitch(pitchVariance);
        source2D.PlayOneShot(clip, finalVolume);
    }

    /// <summary>Трёхмерный звук в заданной точке, с общей громкостью и случайным питчем.</summary>
    public static void PlayAtPoint(AudioClip clip, Vector3 position, float volume = 1f, float pitchVariance = 0f)
    {
        if (clip == null) return;
        float finalVolume = Volume(volume);
        if (finalVolume <= 0f) return;

        // PlayClipAtPoint has no pitch setting, so a temporary source is built only when pitch
        // varies.
        if (pitchVariance <= 0f)
        {
            AudioSource.PlayClipAtPoint(clip, position, finalVolume);
            return;
        }

        GameObject temp = new GameObject("OneShotAudio_3D");
        temp.transform.position = position;
        AudioSource tempSource = temp.AddComponent<AudioSource>();
        tempSource.clip = clip;
        tempSource.spatialBlend = 1f;
        tempSource.volume = finalVolume;
        tempSource.pitch = RandomPitch(pitchVariance);
        tempSource.Play();
        // Destroyed after the clip's play time at that pitch plus 0.1 s. Example: a 2 s clip at
        // pitch 0.95 lasts about 2.2 s. The pitch floor of 0.1 keeps the delay finite.
        Object.Destroy(temp, clip.length / Mathf.Max(0.1f, tempSource.pitch) + 0.1f);
    }

    static void EnsureSource2D()
    {
        if (source2D != null) return;
        GameObject holder = new GameObject("SoundManager_2D");
        // The source survives scene loads, and the null check recreates it if it was destroyed.
        Object.DontDestroyOnLoad(holder);
        source2D = holder.AddComponent<AudioSource>();
        source2D.playOnAwake = false;
        source2D.spatialBlend = 0f;
    }
}
