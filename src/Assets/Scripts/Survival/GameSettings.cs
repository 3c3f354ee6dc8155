using UnityEngine;

/// <summary>
/// Music and effects volume stored in PlayerPrefs. 50% is the normal level;
/// 100% doubles it.
/// </summary>
public static class GameSettings
{
    /// <summary>
    /// The default 0.5 gives a multiplier of 1.
    /// </summary>
    public static float Music => Mathf.Clamp01(PlayerPrefs.GetFloat("Moon.MusicVolume", 0.5f));
    public static float Effects => Mathf.Clamp01(PlayerPrefs.GetFloat("Moon.EffectsVolume", 0.5f));
    /// <summary>
    /// The stored 0..1 value maps to a gain of 0..2.
    /// </summary>
    public static float MusicMultiplier => Music * 2f;
    public static float EffectsMultiplier => Effects * 2f;

    public static void SetMusic(float value)
    {
        PlayerPrefs.SetFloat("Moon.MusicVolume", Mathf.Clamp01(value));
        PlayerPrefs.Save();
    }

    public static void SetEffects(float value)
    {
        PlayerPrefs.SetFloat("Moon.EffectsVolume", Mathf.Clamp01(value));
        PlayerPrefs.Save();
    }
}
