/*
 * When the player uses the satellite, this fades the screen to black and plays the extraction
 * sound. It then gives the player's RelayRepairProgress the radio module and turns off the
 * satellite's interaction, fades back and shows the hero's line. Collect takes a cutscene session
 * from PlayerModeController before it starts the Extract coroutine. Finish ends that session and
 * clears the blackout, both when Extract ends and when the component is disabled. Fade writes the
 * darkness field and OnGUI draws it every frame.
 */
using System.Collections;
using UnityEngine;

/// <summary>Извлечение радиомодуля из спутника.</summary>
public sealed class SatelliteModulePickup : MonoBehaviour
{
    [InspectorName("Взаимодействие со спутником")] public Interactable interaction;
    [InspectorName("Тир")] public StoneMinigame stoneRange;
    [InspectorName("Модель извлекаемой детали (необязательно)")] public GameObject moduleVisual;
    [Header("Извлечение")]
    [InspectorName("Затемнение (с)"), Min(0.1f)] public float fadeTime = 0.45f;
    [InspectorName("Пауза при извлечении (с)"), Min(0f)] public float extractionPause = 0.55f;
    [InspectorName("Звук извлечения")] public AudioClip extractionSound;
    [InspectorName("Громкость извлечения"), Range(0f, 1f)] public float extractionVolume = 0.5f;
    [InspectorName("Реплика героя"), TextArea] public string reply = "Радиомодуль у меня.";
    [InspectorName("Озвучка героя")] public AudioClip replyVoice;
    [InspectorName("Громкость голоса"), Range(0f, 1f)] public float replyVolume = 1f;

    /// <summary>
    /// Not null while an extraction is running, and Collect uses this to refuse a second start.
    /// </summary>
    PlayerModeController.Session session;
    bool collected;
    /// <summary>
    /// Blackout opacity from 0 to 1. Fade writes it, Finish resets it and OnGUI reads it.
    /// </summary>
    float darkness;

    void Start()
    {
        RelayRepairProgress progress = Object.FindFirstObjectByType<RelayRepairProgress>();
        // If any RelayRepairProgress in the scene already holds the module, the satellite starts
        // in its collected state and plays no cutscene.
        if (progress != null && progress.HasRadioModule) ApplyCollected();
    }

    /// <summary>Вызывается из компонента Interactable спутника.</summary>
    public void Collect(PlayerInteraction actor)
    {
        if (collected || session != null || actor == null) return;

        RelayRepairProgress progress = actor.GetComponent<RelayRepairProgress>();
        // The player already has the module, so the satellite only switches to its collected state
        // and no cutscene plays.
        if (progress != null && progress.HasRadioModule) { ApplyCollected(); return; }
        // If the mode controller refuses cutscene mode, nothing starts and collected stays false,
        // so a later interaction can try again.
        if (!PlayerModeController.TryEnter(actor, this, PlayerMode.Cutscene, out session)) return;

        StartCoroutine(Extract(actor));
    }

    IEnumerator Extract(PlayerInteraction actor)
    {
        try
        {
            yield return Fade(0f, 1f);
            SoundManager.Play2D(extractionSound, extractionVolume);
            // Пауза — короткий звук спереди и остаток чёрным: ждём дольше клипа.
            float pause = extractionSound != null ? Mathf.Max(extractionPause, extractionSound.length) : extractionPause;
            float elapsed = 0f;
            // Counted in unscaled time, so the pause still ends when Time.timeScale is zero.
            while (elapsed < pause) { elapsed += Time.unscaledDeltaTime; yield return null; }

            RelayRepairProgress progress = actor.GetComponent<RelayRepairProgress>();
            // The component is added if it is missing, so the module is recorded even on an actor
            // without one.
            if (progress == null) progress = actor.gameObject.AddComponent<RelayRepairProgress>();
            progress.TakeRadioModule();
            // Runs while the screen is fully black, so the model and the interaction disappear out
            // of view.
            ApplyCollected();

            yield return Fade(1f, 0f);
        }
        finally { Finish(); }

        // Runs after the finally block, once the session has ended and the screen is clear. The
        // line stays up for 3 s or the voice length, whichever is longer.
        actor.ShowMessage(reply, replyVoice != null ? Mathf.Max(3f, replyVoice.length) : 3f);
        SoundManager.Play2D(replyVoice, replyVolume);
    }

    void ApplyCollected()
    {
        collected = true;
        if (interaction != null)
        {
            // Both the activation flag and the component itself are switched off.
            interaction.allowActivate = false;
            interaction.enabled = false;
        }
        if (moduleVisual != null) moduleVisual.SetActive(false);
        if (stoneRange != null) stoneRange.DisableStartInteraction();
    }

    IEnumerator Fade(float from, float to)
    {
        float elapsed = 0f;
        while (elapsed < fadeTime)
        {
            elapsed += Time.unscaledDeltaTime;
            // SmoothStep clamps its fraction to 0..1. For example, with fadeTime 0.45 and elapsed
            // 0.225, the fraction is 0.5 and a fade from 0 to 1 gives darkness 0.5.
            darkness = Mathf.SmoothStep(from, to, elapsed / Mathf.Max(0.1f, fadeTime));
            yield return null;
        }
        // Snaps to the exact target after the loop.
        darkness = to;
    }

    void Finish()
    {
        darkness = 0f;
        // session is cleared afterwards, so a second call only resets darkness again.
        if (session != null) session.End();
        session = null;
    }

    void OnGUI() { PlayerCutscene.DrawBlackout(darkness); }

    void OnDisable() { StopAllCoroutines(); Finish(); }
}
