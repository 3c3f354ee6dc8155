/*
 * Drives the title screen. Awake restores time scale and cursor, starts looping music at zero
 * volume and picks a background video from StreamingAssets. It avoids the one shown last time and
 * keeps the poster up until the first decoded frame. Update fades the music in, and out again once
 * loading starts. StartMission sets the loading flag, which blocks quitting and repeat starts.
 * EnterLevel then fades the blackout to black and loads the level scene asynchronously. OnDestroy
 * stops music and video and frees the render texture.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Video;

/// <summary>Главное меню: запускает миссию, играет музыку и воспроизводит видеофон.</summary>
public sealed class MainMenu : MonoBehaviour
{
    [SerializeField] private string levelScene = "Level";
    [System.Serializable]
    private sealed class BackgroundVideo
    {
        public string fileName;
        public Texture2D poster;
        [TextArea] public string credit;
    }

    [SerializeField] private BackgroundVideo[] backgroundVideos;
    [SerializeField] private TMP_Text videoCredit;
    /// <summary>
    /// Static, so the last pick survives scene loads within a run.
    /// </summary>
    private static string previousVideo;
    [SerializeField] private RawImage videoImage;
    [SerializeField] private Image blackout;
    [SerializeField] private Button startButton;
    [SerializeField, Min(0.1f)] private float fadeDuration = 0.65f;
    [Header("Музыка меню")]
    [SerializeField, InspectorName("Фоновая музыка")] private AudioClip menuMusic;
    [SerializeField, Range(0f, 1f), InspectorName("Громкость")] private float menuMusicVolume = 0.12f;
    [SerializeField, InspectorName("Плавное появление (с)"), Min(0.1f)] private float musicFadeInTime = 2f;
    private AudioSource musicSource;
    private float musicLevel;
    private RenderTexture videoTexture;
    private VideoPlayer video;
    private bool loading;

    /// <summary>
    /// Runs at each play start before scenes load, so the last pick never carries over between
    /// sessions.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetVideoHistory() { previousVideo = null; }

    /// <summary>Подготавливает курсор главного меню и видеофон, не запуская миссию.</summary>
    private void Awake()
    {
        Time.timeScale = 1f;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        if (menuMusic != null)
        {
            musicSource = gameObject.AddComponent<AudioSource>();
            musicSource.playOnAwake = false;
            musicSource.spatialBlend = 0f;
            musicSource.loop = true;
            musicSource.clip = menuMusic;
            musicSource.volume = 0f;
            musicSource.Play();
        }
        // Disabled when the level scene cannot be loaded from the build.
        startButton.interactable = Application.CanStreamedLevelBeLoaded(levelScene);
        if (videoImage == null || backgroundVideos == null) return;
        List<BackgroundVideo> available = new List<BackgroundVideo>();
        foreach (BackgroundVideo entry in backgroundVideos)
        {
            // Only entries whose file actually exists under StreamingAssets are candidates.
            if (entry != null && !string.IsNullOrWhiteSpace(entry.fileName) &&
                File.Exists(Path.Combine(Application.streamingAssetsPath, entry.fileName))) available.Add(entry);
        }
        if (available.Count == 0) return;
        // The last video is dropped only if another remains. With A and B and A shown last, only B
        // is left, while a lone A stays.
        if (available.Exists(entry => entry.fileName != previousVideo)) available.RemoveAll(entry => entry.fileName == previousVideo);
        BackgroundVideo selected = available[Random.Range(0, available.Count)];
        previousVideo = selected.fileName;
        if (selected.poster != null) videoImage.texture = selected.poster;
        if (videoCredit != null) videoCredit.text = selected.credit;
        string path = Path.Combine(Application.streamingAssetsPath, selected.fileName);
        videoTexture = new RenderTexture(480, 360, 0, RenderTextureFormat.ARGB32);
        video = gameObject.AddComponent<VideoPlayer>();
        video.playOnAwake = false;
        video.source = VideoSource.Url;
        video.url = path;
        video.renderMode = VideoRenderMode.RenderTexture;
        video.targetTexture = videoTexture;
        video.audioOutputMode = VideoAudioOutputMode.None;
        video.isLooping = true;
        video.waitForFirstFrame = true;
        video.sendFrameReadyEvents = true;
        // The poster stays visible until ShowVideo sees the first frame; playback starts once
        // preparation completes.
        video.frameReady += ShowVideo;
        video.prepareCompleted += source => source.Play();
        video.Prepare();
    }

    /// <summary>Переключает отображение только после первого видеокадра.</summary>
    private void ShowVideo(VideoPlayer source, long frame)
    {
        videoImage.texture = videoTexture;
        // Only the first frame matters, so the handler and frame events are turned off.
        source.frameReady -= ShowVideo;
        source.sendFrameReadyEvents = false;
    }

    private void Update()
    {
        if (musicSource == null) return;
        // The level moves at 1/fade time per second: with musicFadeInTime 2 it rises from 0 to 1
        // in 2 s. During loading it falls over fadeDuration, matching the blackout.
        musicLevel = Mathf.MoveTowards(musicLevel, loading ? 0f : 1f, Time.unscaledDeltaTime / Mathf.Max(0.1f, loading ? fadeDuration : musicFadeInTime));
        // Menu volume, fade level and the global music setting multiply, clamped to 0..1.
        musicSource.volume = Mathf.Clamp01(menuMusicVolume * musicLevel * GameSettings.MusicMultiplier);
    }

    /// <summary>Закрывает игру только вне короткого перехода загрузки уровня.</summary>
    public void QuitGame()
    {
        if (!loading) Application.Quit();
    }

    /// <summary>Запускает переход к уровню через затемнение.</summary>
    public void StartMission()
    {
        if (loading || !Application.CanStreamedLevelBeLoaded(levelScene)) return;
        loading = true;
        startButton.interactable = false;
        // The blackout catches clicks so the menu cannot be used during the fade.
        blackout.raycastTarget = true;
        StartCoroutine(EnterLevel());
    }

    /// <summary>Выполняет короткое затемнение и загружает уровень.</summary>
    private IEnumerator EnterLevel()
    {
        // Unscaled time keeps the fade running whatever the time scale is.
        for (float duration = Mathf.Max(0.1f, fadeDuration), elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
        {
            blackout.color = new Color(0f, 0f, 0f, Mathf.SmoothStep(0f, 1f, elapsed / duration));
            yield return null;
        }
        blackout.color = Color.black;
        // One more frame lets the fully black image render before loading begins.
        yield return null;
        yield return SceneManager.LoadSceneAsync(levelScene);
    }

    /// <summary>Останавливает декодер и освобождает render texture при выгрузке сцены.</summary>
    private void OnDestroy()
    {
        if (musicSource != null) musicSource.Stop();
        if (video != null)
        {
            video.Stop();
            video.targetTexture = null;
        }
        if (videoTexture != null)
        {
            // The texture was created in code, so it is released and destroyed here.
            videoTexture.Release();
            Object.Destroy(videoTexture);
        }
    }
}
