/*
 * Runs a two-stage interaction at a sign. The first activation plays a memory dialogue. Once the
 * linked stone minigame is complete, a second activation runs a short cutscene: it fades to black,
 * swaps the record decal for the closed decal, and fades back. RefreshInteraction recomputes
 * whether the interactable can be used from the shared flags session, playingMemory, remembered
 * and recordUpdated, and runs after changes to them and on the minigame's Completed event. The
 * cutscene session is taken through PlayerModeController and released in FinishRecord, which is
 * reached from the coroutine's finally block and from OnDisable.
 */
using UnityEngine;

/// <summary>
/// Показывает память у сломанного тира и убирает надпись после прохождения minigame.
/// </summary>
public sealed class StoneRangeMemory : MonoBehaviour
{
    [InspectorName("Диалог воспоминания")]
    public DialogueSequence dialogue;

    [InspectorName("Взаимодействие с табличкой")]
    public Interactable interaction;

    [Header("Надпись после победы")]
    [InspectorName("Тир")]
    public StoneMinigame stoneRange;
    [InspectorName("Надпись с рекордом")]
    public GameObject recordDecal;
    [InspectorName("Надпись о закрытии")]
    public GameObject closedDecal;

    PlayerModeController.Session session;
    bool remembered;
    bool playingMemory;
    bool recordUpdated;
    float recordDarkness;

    void Awake()
    {
        if (recordDecal != null)
            recordDecal.SetActive(true);
        if (closedDecal != null)
            closedDecal.SetActive(false);
        if (interaction != null)
            interaction.ActionNameOverride = actor => remembered ? "Обновить запись" : "Вспомнить";
    }

    void OnEnable()
    {
        if (stoneRange != null)
            stoneRange.Completed += RefreshInteraction;
        RefreshInteraction();
    }

    void RefreshInteraction()
    {
        if (interaction == null)
            return;

        // Usable only with no cutscene and no dialogue running, and then either before the memory
        // or, after it, while the record is not yet updated and the minigame is complete. For
        // example, if remembered is true but the minigame is unfinished, the interaction stays off
        // until Completed calls back here.
        bool available = isActiveAndEnabled && session == null && !playingMemory &&
            (!remembered || (!recordUpdated && stoneRange != null && stoneRange.IsComplete));
        interaction.allowActivate = available;
        interaction.enabled = available;
    }

    public void Remember(PlayerInteraction actor)
    {
        if (session != null || playingMemory || actor == null)
            return;

        if (!remembered)
        {
            if (dialogue == null)
                return;

            // Set before TryPlay so the flag is already up for the whole dialogue; the completion
            // callback clears it, and so does the failed-start branch below.
            playingMemory = true;
            bool started = dialogue.TryPlay(actor, completed =>
            {
                playingMemory = false;
                RefreshInteraction();
            });
            if (!started)
            {
                playingMemory = false;
                return;
            }

            // remembered turns true when the dialogue starts, not when it ends, but availability
            // still waits for playingMemory to clear.
            remembered = true;
            RefreshInteraction();
            return;
        }

        // Both decals are required because ChangeRecord toggles them without null checks.
        if (recordUpdated || stoneRange == null || !stoneRange.IsComplete ||
            recordDecal == null || closedDecal == null)
            return;

        // On success the session stays held until FinishRecord, and the refresh below hides the
        // interaction for the cutscene.
        if (!PlayerModeController.TryEnter(actor, this, PlayerMode.Cutscene, out session, true))
            return;

        RefreshInteraction();
        StartCoroutine(ChangeRecord());
    }

    System.Collections.IEnumerator ChangeRecord()
    {
        try
        {
            yield return FadeRecord(0f, 1f);
            recordDecal.SetActive(false);
            closedDecal.SetActive(true);
            // The swap and the flag happen while the screen is fully dark, between the two fades.
            recordUpdated = true;
            yield return new WaitForSecondsRealtime(0.25f);
            yield return FadeRecord(1f, 0f);
        }
        finally
        {
            FinishRecord();
        }
    }

    System.Collections.IEnumerator FadeRecord(float from, float to)
    {
        // The fade reuses the dialogue's fade length with a 0.1 s floor, or 0.65 s without a
        // dialogue. It runs on unscaled time, so it also advances while the game is paused.
        float duration = dialogue != null ? Mathf.Max(0.1f, dialogue.fadeDuration) : 0.65f;
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
        {
            recordDarkness = Mathf.SmoothStep(from, to, elapsed / duration);
            yield return null;
        }

        recordDarkness = to;
    }

    /// <summary>
    /// Draws every GUI pass at the current darkness; outside the record change this is 0.
    /// </summary>
    void OnGUI() => PlayerCutscene.DrawBlackout(recordDarkness);

    void FinishRecord()
    {
        recordDarkness = 0f;
        session?.End();
        session = null;
        RefreshInteraction();
    }

    void OnDisable()
    {
        if (stoneRange != null)
            stoneRange.Completed -= RefreshInteraction;
        // Only a dialogue this component started is cancelled.
        if (playingMemory && dialogue != null)
            dialogue.Cancel();
        StopAllCoroutines();
        FinishRecord();
        if (interaction != null)
        {
            interaction.allowActivate = false;
            interaction.enabled = false;
        }
    }
}
