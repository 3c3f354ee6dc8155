/*
 * Plays an intro log: each entry fades in, its text is revealed character by character in step
 * with an optional voice clip, and then it fades out. Play is a coroutine that walks the entries
 * and uses FadeEntry for alpha changes. Update runs alongside it and raises the shared skip flag
 * once Escape has been held long enough. Both the entry loop and FadeEntry check that flag to cut
 * the sequence short. The finally block and OnDisable reset the playing, hold and progress state
 * so the log can be shown again.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>Экран журнала с посимвольным текстом и закадровым голосом.</summary>
public sealed class IntroSlideshow : MonoBehaviour
{
    [Header("Интерфейс журнала")]
    [InspectorName("Canvas вступления")] public GameObject panel;
    [InspectorName("Текст по центру")] public TMP_Text slideText;
    [InspectorName("Смена и время")] public TMP_Text timestampText;
    [InspectorName("Номер записи")] public TMP_Text entryText;
    [InspectorName("Группа текста и плашки")] public CanvasGroup slideGroup;
    [InspectorName("Подсказка пропуска")] public GameObject skipHint;
    [InspectorName("Полоса удержания Escape")] public Image skipProgress;
    [Header("Записи")]
    [InspectorName("Записи журнала")] public IntroSlide[] slides;
    [InspectorName("Время появления (с)"), Min(0.05f)] public float fadeTime = 0.35f;
    [InspectorName("Пауза после записи (с)"), Min(0f)] public float entryPause = 0.7f;
    [InspectorName("Громкость озвучки"), Range(0f, 1f)] public float voiceVolume = 1f;
    [Header("Пропуск")]
    [InspectorName("Разрешить пропуск")] public bool allowSkip = true;
    [InspectorName("Удержание Escape (с)"), Min(0.1f)] public float skipHoldDuration = 2f;
    /// <summary>
    /// Added in Awake and kept separate from other audio; Play assigns one clip per entry.
    /// </summary>
    private AudioSource voiceSource;
    /// <summary>
    /// Seconds Escape has been held continuously, in unscaled time; any frame without the key
    /// resets it to zero.
    /// </summary>
    private float heldTime;
    /// <summary>
    /// Guards against a second concurrent Play and gates the Escape tracking in Update.
    /// </summary>
    private bool playing;
    private bool skip;

    /// <summary>Проверяет, что экран вступления настроен.</summary>
    public bool IsConfigured => panel != null && slideText != null && slideGroup != null && slides != null && slides.Length > 0;

    /// <summary>Создаёт отдельный 2D-источник озвучки журнала.</summary>
    private void Awake()
    {
        voiceSource = gameObject.AddComponent<AudioSource>();
        voiceSource.playOnAwake = false;
        voiceSource.spatialBlend = 0f;
        voiceSource.loop = false;
        if (panel != null) panel.SetActive(false);
    }

    /// <summary>Следит за удержанием Escape во время уже запущенного показа.</summary>
    private void Update()
    {
        if (!playing || skip) return;
        bool held = allowSkip && Application.isFocused && Keyboard.current != null && Keyboard.current.escapeKey.isPressed;
        heldTime = held ? heldTime + Time.unscaledDeltaTime : 0f;
        // The threshold is never below 0.1 s; with skipHoldDuration 2 and one second held, the bar
        // shows 0.5.
        if (skipProgress != null) skipProgress.fillAmount = Mathf.Clamp01(heldTime / Mathf.Max(0.1f, skipHoldDuration));
        if (heldTime >= Mathf.Max(0.1f, skipHoldDuration))
        {
            skip = true;
            // Stopping the voice here lets the entry loop see skip on its next frame without
            // waiting for audio.
            voiceSource.Stop();
        }
    }

    /// <summary>Показывает записи журнала по очереди на включённой панели.</summary>
    public IEnumerator Play()
    {
        if (!IsConfigured) yield break;
        if (playing) yield break;
        playing = true;
        skip = false;
        // The alpha is zeroed before the panel is enabled so the first entry fades in from
        // invisible instead of flashing.
        heldTime = 0f;
        if (skipProgress != null) skipProgress.fillAmount = 0f;
        if (skipHint != null) skipHint.SetActive(allowSkip);
        slideGroup.alpha = 0f;
        panel.SetActive(true);
        try
        {
            for (int i = 0; i < slides.Length && !skip; i++)
            {
                IntroSlide slide = slides[i];
                // Null entries are skipped but still counted, so the numbering keeps its gaps.
                if (slide == null) continue;
                if (timestampText != null) timestampText.text = "СМЕНА 47\n" + slide.timestamp;
                if (entryText != null) entryText.text = $"ЗАПИСЬ {i + 1:00} / {slides.Length:00}";
                slideText.text = slide.text ?? "";
                slideText.maxVisibleCharacters = 0;
                // Rebuilds the mesh now so characterCount matches the new text before any
                // characters are revealed.
                slideText.ForceMeshUpdate();
                int characters = slideText.textInfo.characterCount;
                yield return FadeEntry(1f, fadeTime);
                // A skip during the fade-in leaves alpha part way; the final 0.2 s fade below
                // handles it.
                if (skip) break;
                voiceSource.clip = slide.voice;
                voiceSource.volume = SoundManager.Volume(voiceVolume);
                if (slide.voice != null) voiceSource.Play();
                // Without a clip, the entry's duration comes from its start offset plus reveal
                // time.
                float duration = slide.voice != null ? slide.voice.length : slide.voiceStart + slide.voiceDuration;
                float elapsed = 0f;
                while (!skip && elapsed < duration + entryPause)
                {
                    elapsed += Time.unscaledDeltaTime;
                    // While the clip plays, its position drives the reveal, and afterwards the
                    // elapsed time does. With voiceStart 1 and voiceDuration 4, at 3 s progress is
                    // 0.5, so half the characters show.
                    float progress = Mathf.Clamp01(((voiceSource.isPlaying ? voiceSource.time : elapsed) - slide.voiceStart) / Mathf.Max(0.1f, slide.voiceDuration));
                    slideText.maxVisibleCharacters = Mathf.FloorToInt(characters * progress);
                    yield return null;
                }
                voiceSource.Stop();
                if (!skip) yield return FadeEntry(0f, fadeTime);
            }
            // Fading to zero is never cut short by skip, since FadeEntry aborts only when fading
            // in.
            if (skip) yield return FadeEntry(0f, 0.2f);
        }
        finally
        {
            voiceSource.Stop();
            heldTime = 0f;
            if (skipProgress != null) skipProgress.fillAmount = 0f;
            // Runs on the normal end, on skip and on an exception, so the panel never stays up
            // with playing still set.
            panel.SetActive(false);
            playing = false;
        }
    }

    /// <summary>Плавно показывает или прячет текущий блок журнала.</summary>
    private IEnumerator FadeEntry(float target, float duration)
    {
        // Starts from the current alpha, so a fade-out after a cut-short fade-in continues
        // smoothly.
        float start = slideGroup.alpha;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            // An aborted fade-in returns before the final assignment and keeps its partial alpha.
            if (skip && target > 0f) yield break;
            elapsed += Time.unscaledDeltaTime;
            slideGroup.alpha = Mathf.Lerp(start, target, elapsed / Mathf.Max(0.05f, duration));
            yield return null;
        }
        // Snaps to the exact target; with a duration of zero the loop is skipped and only this
        // runs.
        slideGroup.alpha = target;
    }

    private void OnDisable()
    {
        // Resetting playing here lets Play start again after the object is re-enabled.
        if (voiceSource != null) voiceSource.Stop();
        if (panel != null) panel.SetActive(false);
        playing = false;
        heldTime = 0f;
        if (skipProgress != null) skipProgress.fillAmount = 0f;
    }
}
