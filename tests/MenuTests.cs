/*
 * Checks the pause menu's settings, the frame-rate limiter and the effects volume, all through
 * values kept in PlayerPrefs and GameSettings. The sliders store their values on change, and
 * ShowSettings reads the stored values back into the controls.
 */
using UnityEngine;
using Xunit;

public class MenuTests : GameTest
{
    [Fact]
    public void SettingsAreStoredAndShownAndGraphicsStepsCycle()
    {
        GameObject player = Level.CreatePlayer(Vector3.zero);
        PauseMenu menu = Level.AddPauseMenu(player, "MainMenu");
        player.SetActive(true);
        Host.Frame();

        menu.musicSlider.value = 0.8f;
        menu.effectsSlider.value = 0.3f;
        Assert.Equal(0.8f, GameSettings.Music);
        Assert.Equal(0.3f, PlayerPrefs.GetFloat("Moon.EffectsVolume"));
        // A change without notification stores nothing, so getting 0.8 back shows that
        // ShowSettings reloads the stored setting.
        menu.musicSlider.SetValueWithoutNotify(0f);
        menu.ShowSettings();
        Assert.Equal(0.8f, menu.musicSlider.value);
        Assert.True(menu.settingsPanel.activeSelf);
        Assert.False(menu.mainPanel.activeSelf);

        // The frame-rate steps wrap from 240 back to 30, and the pixel sizes wrap from 4 back to
        // 2. Each step is stored at once.
        int[] steps = { 120, 240, 30, 60 };
        foreach (int fps in steps)
        {
            menu.NextFPS();
            Assert.Equal("FPS: " + fps, menu.fpsLabel.text);
            Assert.Equal(fps, PlayerPrefs.GetInt("Moon.FPS"));
        }
        int[] sizes = { 3, 4, 2 };
        foreach (int size in sizes)
        {
            menu.NextPixelSize();
            Assert.Equal("Пиксель: " + size, menu.pixelLabel.text);
            Assert.Equal(size, PlayerPrefs.GetInt("Moon.PixelSize"));
        }
    }

    [Fact]
    public void FrameRateLimiterAppliesTheStoredLimitAndRestoresOnDisable()
    {
        PlayerPrefs.SetInt("Moon.FPS", 120);
        var first = new GameObject("Limiter").AddComponent<FrameRateLimiter>();
        var second = new GameObject("Other").AddComponent<FrameRateLimiter>();
        // The second limiter's own 30 does not win: the stored 120 applies, with vSync off so that
        // targetFrameRate takes effect.
        second.targetFPS = 30;
        Host.Frame();
        Assert.Equal(120, Application.targetFrameRate);
        Assert.Equal(0, QualitySettings.vSyncCount);

        // Disabling one limiter resets to unlimited with vSync at once. On the next frame, the
        // remaining limiter sets 120 again.
        first.enabled = false;
        Assert.Equal(-1, Application.targetFrameRate);
        Assert.Equal(1, QualitySettings.vSyncCount);
        Host.Frame();
        Assert.Equal(120, Application.targetFrameRate);
    }

    [Fact]
    public void SoundsPlayAtTheEffectsVolume()
    {
        AudioClip clip = Level.Clip("beep", 0.5f);
        GameSettings.SetEffects(0.25f);
        SoundManager.Play2D(clip, 0.8f);
        // A request of 0.8 at effects 0.25 plays at 0.4. The point source is a temporary object,
        // gone a second later, after the 0.5 s clip.
        Assert.Equal(0.4f, Source("SoundManager_2D").lastOneShotVolume, 3);

        SoundManager.PlayAtPoint(clip, new Vector3(1f, 2f, 3f), 0.8f, 0.1f);
        AudioSource point = Source("OneShotAudio_3D");
        Assert.Equal(0.4f, point.volume, 3);
        Assert.True(point.isPlaying);
        Assert.Equal(new Vector3(1f, 2f, 3f), point.transform.position);
        Host.Run(1f);
        Assert.Null(Source("OneShotAudio_3D"));

        // At zero effects volume nothing plays, so the last one-shot is still the earlier beep.
        GameSettings.SetEffects(0f);
        SoundManager.Play2D(Level.Clip("silent", 0.5f));
        Assert.Equal("beep", Source("SoundManager_2D").lastOneShot.name);
    }

}
