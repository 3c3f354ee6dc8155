/*
 * Lets a player who holds the main block repair a broken antenna in a short cutscene. ApplyState
 * keeps the broken and repaired visuals and the Interactable in step with a RelayRepairProgress,
 * and Update reapplies it every frame while no repair runs. Repair checks the actor, enters
 * cutscene mode and starts Install, which fades to black, plays the sound, consumes the block and
 * fades back. Finish closes the session and clears the screen when the install ends, fails or the
 * component is disabled.
 */
using System.Collections;
using UnityEngine;

/// <summary>Installation of the main control block.
/// Restores the broken antenna visual.</summary>
public sealed class RelayAntennaRepair : MonoBehaviour
{
    [InspectorName("Сломанная антенна")] public GameObject brokenVisual;
    [InspectorName("Починенная антенна")] public GameObject repairedVisual;
    [InspectorName("Взаимодействие со сломанной антенной")] public Interactable interaction;
    [InspectorName("Прогресс игрока")] public RelayRepairProgress progress;
    [InspectorName("Звук установки")] public AudioClip installationSound;
    [InspectorName("Громкость установки"), Range(0f, 1f)] public float installationVolume = 0.6f;
    [InspectorName("Время установки (с)"), Min(0f)] public float installationTime = 2f;
    [InspectorName("Время затемнения (с)"), Min(0.1f)] public float fadeTime = 0.6f;
    private PlayerModeController.Session session;
    private AudioSource source;
    private float darkness;

    private void Awake()
    {
        // spatialBlend 0 makes the source 2D, so the install sound plays at the same volume
        // wherever the player stands.
        source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 0f;
    }

    private void Start()
    {
        if (progress == null)
            progress = FindFirstObjectByType<RelayRepairProgress>();
        ApplyState();
    }

    private void Update()
    {
        if (session == null)
            ApplyState();
    }

    private void ApplyState()
    {
        bool repaired = progress != null && progress.IsAntennaRepaired;
        // Visuals are toggled only when they disagree with the state, since ApplyState runs on
        // every idle frame.
        if (brokenVisual != null && brokenVisual.activeSelf == repaired)
            brokenVisual.SetActive(!repaired);
        if (repairedVisual != null && repairedVisual.activeSelf != repaired) repairedVisual.SetActive(repaired);
        if (interaction != null)
        {
            // Interaction is offered only while idle, unrepaired and with the main block held.
            bool available = isActiveAndEnabled && session == null && !repaired &&
                progress != null && progress.HasMainBlock;
            interaction.allowActivate = available;
            interaction.enabled = available;
        }
    }

    public void Repair(PlayerInteraction actor)
    {
        if (actor == null || session != null || brokenVisual == null || repairedVisual == null)
            return;
        var actorProgress = actor.GetComponent<RelayRepairProgress>();
        if (actorProgress == null || !actorProgress.HasMainBlock ||
            actorProgress.IsAntennaRepaired)
            return;
        if (!PlayerModeController.TryEnter(actor, this, PlayerMode.Cutscene,
            out session, hideHud: true))
            return;
        // The actor's progress replaces the assigned one, and ApplyState then sees the open
        // session and switches the interaction off for the repair.
        progress = actorProgress;
        ApplyState();
        StartCoroutine(Install(actor));
    }

    private IEnumerator Install(PlayerInteraction actor)
    {
        try
        {
            yield return Fade(0f, 1f);
            source.clip = installationSound;
            source.volume = SoundManager.Volume(installationVolume);
            if (installationSound != null) source.Play();
            // Waits for the longer of installationTime and the clip. With 2 s and a 3.4 s clip it
            // waits 3.4 s, counted in unscaled time.
            float duration = installationSound != null
                ? Mathf.Max(installationTime, installationSound.length) : installationTime;
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
            {
                source.volume = SoundManager.Volume(installationVolume);
                yield return null;
            }
            // If the block can't be installed, the finally block still runs Finish, but no message
            // is shown.
            if (!progress.InstallMainBlock())
                yield break;
            ApplyState();
            yield return Fade(1f, 0f);
        }
        finally
        {
            Finish();
        }
        actor.ShowMessage("Антенна восстановлена");
    }

    private IEnumerator Fade(float from, float to)
    {
        // Duration is at least 0.1 s, and SmoothStep eases both ends of the fade.
        float duration = Mathf.Max(0.1f, fadeTime);
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
        {
            darkness = Mathf.SmoothStep(from, to, elapsed / duration);
            yield return null;
        }
        darkness = to;
    }

    private void OnGUI()
    {
        PlayerCutscene.DrawBlackout(darkness);
    }

    private void Finish()
    {
        darkness = 0f;
        if (source != null)
            source.Stop();
        session?.End();
        session = null;
        ApplyState();
    }

    private void OnDisable()
    {
        // Stops the install and closes any session at once, then keeps the interaction off while
        // the component is disabled.
        StopAllCoroutines();
        Finish();
        if (interaction != null)
        {
            interaction.allowActivate = false;
            interaction.enabled = false;
        }
    }
}
