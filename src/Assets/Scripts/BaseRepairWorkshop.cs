/*
 * Runs the workbench where the player turns the control board and radio module into the main
 * block, then takes it. Start finds the player and its progress, and Update keeps polling
 * availability while no assembly session runs; availability latches once the player is inside the
 * base with both parts. Entering the trigger plays a one-time hint cutscene that looks at the
 * tools. Assemble starts a cutscene session in which Build fades to black, plays the repair sound,
 * marks the block assembled and fades back. CollectBlock then hands the block over. ApplyVisuals
 * keeps the tools, the block and the tools' Interactable in step with these flags, and OnGUI draws
 * the blackout from darkness.
 */
using System.Collections;
using UnityEngine;

// Workbench inside the base: with the control board and the radio module the
// player assembles the main relay block from the tools, then takes it.
public sealed class BaseRepairWorkshop : MonoBehaviour
{
    [Header("Объекты на столе"), InspectorName("Инструменты")]
    public GameObject toolsVisual;
    [InspectorName("Готовый блок радиосвязи")] public GameObject blockVisual;

    [Header("Сборка"), InspectorName("Звук ремонта")] public AudioClip repairSound;
    [InspectorName("Громкость ремонта"), Range(0f, 1f)] public float repairVolume = 0.6f;
    [InspectorName("Минимальное время сборки (с)"), Min(0f)] public float assemblyTime = 3f;
    [InspectorName("Время затемнения (с)"), Min(0.1f)] public float fadeTime = 0.6f;

    [Header("Убрать в рюкзак"), InspectorName("Звук экипировки")] public AudioClip equipSound;
    [InspectorName("Громкость экипировки"), Range(0f, 1f)] public float equipVolume = 0.6f;

    private PlayerInteraction player;
    private RelayRepairProgress progress;
    /// <summary>
    /// Non-null only while the assembly cutscene runs; it blocks polling, the hint, and a second
    /// Assemble or CollectBlock.
    /// </summary>
    private PlayerModeController.Session session;
    private AudioSource repairSource;
    private bool available;
    private bool assembled;
    /// <summary>
    /// Blackout opacity from 0 to 1, written by Fade and drawn every OnGUI.
    /// </summary>
    private float darkness;
    /// <summary>
    /// Set once the hint starts and never cleared, so the hint plays at most once per component.
    /// </summary>
    private bool hintShown;
    private PlayerModeController.Session hintSession;
    private CutsceneMessageOverlay hintOverlay;
    private Camera hintCamera;
    private float hintOriginalFov;

    void Awake() { EnsureAudio(); ApplyVisuals(); }

    void Start()
    {
        player = FindFirstObjectByType<PlayerInteraction>();
        if (player != null) progress = player.GetComponent<RelayRepairProgress>();
        UpdateAvailability();
    }

    /// <summary>
    /// Skipped during assembly so availability and visuals aren't recomputed mid-cutscene; Build
    /// and Finish call ApplyVisuals themselves.
    /// </summary>
    void Update() { if (session == null) UpdateAvailability(); }

    private void UpdateAvailability()
    {
        if (player == null || progress == null) return;
        // Latches: once true it is never reset here, even if the player leaves the base.
        if (!available && player.IsInsideBase && progress.HasControlBoard && progress.HasRadioModule) available = true;
        ApplyVisuals();
    }

    private void ApplyVisuals()
    {
        // Holding the block or having already repaired the antenna both count as collected, which
        // hides both the tools and the block.
        bool collected = progress != null && (progress.HasMainBlock || progress.IsAntennaRepaired);
        bool showBlock = assembled && !collected;
        if (toolsVisual != null)
        {
            bool activeTools = !assembled && !collected;
            if (toolsVisual.activeSelf != activeTools) toolsVisual.SetActive(activeTools);
            Interactable action = toolsVisual.GetComponent<Interactable>();
            // The tools can be activated only after availability latched and before assembly or
            // collection.
            if (action != null) action.allowActivate = available && !assembled && !collected;
        }
        // The assembled block remains visible until the player equips it.
        if (blockVisual != null && blockVisual.activeSelf != showBlock) blockVisual.SetActive(showBlock);
    }

    void OnTriggerEnter(Collider other) { TryShowToolsHint(other); }

    /// <summary>
    /// Also checked on Stay, so a player already inside when the parts are gained, or when TryEnter
    /// failed, still gets the hint on a later frame.
    /// </summary>
    void OnTriggerStay(Collider other) { TryShowToolsHint(other); }

    private void TryShowToolsHint(Collider other)
    {
        if (hintShown || session != null || toolsVisual == null || assembled) return;
        PlayerInteraction actor = other.GetComponentInParent<PlayerInteraction>();
        if (actor == null || !actor.IsInsideBase || actor.viewCamera == null) return;
        RelayRepairProgress actorProgress = actor.GetComponent<RelayRepairProgress>();
        if (actorProgress == null || !actorProgress.HasControlBoard || !actorProgress.HasRadioModule ||
            actorProgress.HasMainBlock || actorProgress.IsAntennaRepaired) return;
        // If cutscene mode can't be entered, hintShown stays false and the hint is retried on the
        // next trigger call.
        if (!PlayerModeController.TryEnter(actor, this, PlayerMode.Cutscene, out hintSession, true)) return;
        hintShown = true;
        hintCamera = actor.viewCamera;
        // Saved so the zoom can be undone in FinishHint.
        hintOriginalFov = hintCamera.fieldOfView;
        hintOverlay = new CutsceneMessageOverlay(actor);
        StartCoroutine(ShowToolsHint());
    }

    private IEnumerator ShowToolsHint()
    {
        try
        {
            yield return PlayerCutscene.TurnCamera(hintCamera, hintSession.Controller, toolsVisual.transform, 1.5f);
            hintOverlay.Show("Надеюсь инструменты помогут собрать блок.");
            // Narrows the view by 9 degrees but not below 10: 60 becomes 51, and 15 becomes 10.
            yield return PlayerCutscene.ZoomFov(hintCamera, Mathf.Max(10f, hintOriginalFov - 9f), 0.7f);
            yield return new WaitForSeconds(3f);
            hintOverlay.Hide();
            yield return PlayerCutscene.ZoomFov(hintCamera, hintOriginalFov, 0.7f);
            yield return PlayerCutscene.SyncLook(hintSession.Controller, hintCamera.transform.rotation, true);
        }
        finally
        {
            // Runs when the iterator completes or throws; OnDisable also calls FinishHint
            // directly.
            FinishHint();
        }
    }

    /// <summary>
    /// Every step is null-checked and the fields are cleared afterwards, so a second call, or a
    /// call with no hint running, has no effect.
    /// </summary>
    private void FinishHint()
    {
        if (hintCamera != null)
        {
            hintCamera.fieldOfView = hintOriginalFov;
            if (hintSession != null && hintSession.Controller != null)
                hintSession.Controller.SetLookDirection(hintCamera.transform.rotation, true);
        }
        hintOverlay?.Dispose();
        hintOverlay = null;
        hintSession?.End();
        hintSession = null;
        hintCamera = null;
    }

    /// <summary>
    /// Repeats the hint's conditions; all must hold or nothing happens.
    /// </summary>
    public void Assemble(PlayerInteraction actor)
    {
        if (actor == null || session != null || assembled || toolsVisual == null || blockVisual == null) return;
        RelayRepairProgress actorProgress = actor.GetComponent<RelayRepairProgress>();
        if (!actor.IsInsideBase || actorProgress == null || !actorProgress.HasControlBoard || !actorProgress.HasRadioModule ||
            actorProgress.HasMainBlock || actorProgress.IsAntennaRepaired) return;
        if (!PlayerModeController.TryEnter(actor, this, PlayerMode.Cutscene, out session, true)) return;
        // Adopts this actor and its progress so later ApplyVisuals calls reflect them, and forces
        // availability in case polling hadn't latched it yet.
        player = actor;
        progress = actorProgress;
        available = true;
        StartCoroutine(Build());
    }

    private IEnumerator Build()
    {
        try
        {
            // Fades to full black before the tools disappear.
            yield return Fade(0f, 1f);
            repairSource.clip = repairSound;
            repairSource.volume = SoundManager.Volume(repairVolume);
            if (repairSound != null) repairSource.Play();
            // The screen stays dark for the longer of assemblyTime and the clip: with a 4.2 s clip
            // and assemblyTime 3 it lasts 4.2 s, and without a clip 3 s.
            float duration = repairSound != null ? Mathf.Max(assemblyTime, repairSound.length) : assemblyTime;
            // Unscaled time, so the wait doesn't follow Time.timeScale.
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
            {
                // Re-reads the volume every frame so it follows SoundManager.Volume while the
                // sound plays.
                repairSource.volume = SoundManager.Volume(repairVolume);
                yield return null;
            }
            // Set while the screen is still black, so the tools vanish and the block appears
            // unseen.
            assembled = true;
            ApplyVisuals();
            yield return Fade(1f, 0f);
            if (player != null) player.ShowMessage("Блок собран. Нужно взять его.", 3f);
        }
        finally
        {
            Finish();
        }
    }

    public void CollectBlock(PlayerInteraction actor)
    {
        // Runs no cutscene, but is refused while one is active and before assembly finishes.
        if (actor == null || session != null || !assembled || !actor.IsInsideBase) return;
        RelayRepairProgress actorProgress = actor.GetComponent<RelayRepairProgress>();
        if (actorProgress == null || actorProgress.HasMainBlock || actorProgress.IsAntennaRepaired) return;
        player = actor;
        progress = actorProgress;
        actorProgress.TakeMainBlock();
        // Reads the updated progress, which hides the block once progress reports the main block
        // or a repaired antenna.
        ApplyVisuals();
        SoundManager.Play2D(equipSound, equipVolume, 0f);
        actor.ShowMessage("Теперь нужно починить антенну на крыше базы", 4f);
    }

    private IEnumerator Fade(float from, float to)
    {
        float duration = Mathf.Max(0.1f, fadeTime);
        // SmoothStep eases both ends; with a duration of 0.6 s, at 0.3 s a fade from 0 to 1 gives
        // 0.5.
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
        {
            darkness = Mathf.SmoothStep(from, to, elapsed / duration);
            yield return null;
        }
        // The loop stops short of the full duration, so the exact end value is set here.
        darkness = to;
    }

    void OnGUI() { PlayerCutscene.DrawBlackout(darkness); }

    /// <summary>
    /// Adds a non-positional source at Awake, before Build ever uses it.
    /// </summary>
    private void EnsureAudio()
    {
        repairSource = gameObject.AddComponent<AudioSource>();
        repairSource.playOnAwake = false;
        repairSource.spatialBlend = 0f;
    }

    /// <summary>
    /// Called after every assembly and from OnDisable; it clears the blackout, stops the sound and
    /// releases the cutscene mode.
    /// </summary>
    private void Finish()
    {
        darkness = 0f;
        if (repairSource != null) repairSource.Stop();
        session?.End();
        session = null;
        ApplyVisuals();
    }

    /// <summary>
    /// Stops both coroutines and then runs both cleanups, so a disabled workshop leaves no
    /// blackout, no zoom and no open session.
    /// </summary>
    void OnDisable() { StopAllCoroutines(); FinishHint(); Finish(); }
}
