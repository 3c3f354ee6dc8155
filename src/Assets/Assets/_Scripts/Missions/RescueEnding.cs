/*
 * Plays the end-of-game cutscene that starts when the player sits in a chair after progress
 * reports a rescue request. The camera moves to the seat, blinks through a full-screen black
 * image, glances left and right, then follows a lander descending from approachStart to
 * approachEnd while the screen fades to black; credits and an exit hint follow until Escape loads
 * the menu scene. Sit checks references, enters a cutscene mode through PlayerModeController and
 * saves camera and lander state; Play drives every step on unscaled time and ends in Finish, which
 * OnDisable also calls. Finish ends the session and, unless the sequence completed, puts the saved
 * state back.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed class RescueEnding : MonoBehaviour
{
    [Header("Сцена")]
    public RelayRepairProgress progress;
    public Interactable chairInteraction;
    public Transform seatView;
    public Transform lander;
    public Transform approachStart;
    public Transform approachEnd;
    /// <summary>
    /// Point in the lander's local space that the camera aims at; LookAtLander converts it to world
    /// space with the lander's transform.
    /// </summary>
    [InspectorName("Центр модели относительно корня")]
    public Vector3 landerCenter;
    public MusicManager music;
    [InspectorName("Музыка на стуле")] public AudioClip chairMusic;

    [Header("Камера и полёт")]
    [Min(0.1f)] public float sitDuration = 2.6f;
    [Min(0f)] public float horizonHold = 1.2f;
    [Range(0f, 60f)] public float glanceAngle = 22f;
    [Min(0.1f)] public float glanceDuration = 2.4f;
    [Min(0f)] public float glancePause = 0.7f;
    [Min(0.1f)] public float lookUpDuration = 4.2f;
    [Min(1f)] public float descentDuration = 26f;
    /// <summary>
    /// Fraction of the descent after which the black fade begins: with 0.65 and a 26 s descent, the
    /// screen starts darkening about 16.9 s in.
    /// </summary>
    [Range(0f, 0.9f)] public float fadeStart = 0.65f;
    /// <summary>
    /// Multiplied by the fade factor and GameSettings.MusicMultiplier, then clamped to 0..1 in
    /// SetChairMusicVolume.
    /// </summary>
    [Range(0f, 1f)] public float endingMusicVolume = 0.3f;
    [Min(0.1f)] public float musicCrossfadeDuration = 5f;

    [Header("Титры")]
    public GameObject endingCanvas;
    public Image screenFade;
    public CanvasGroup credits;
    [Min(0.1f)] public float creditsFadeDuration = 2f;
    [Min(0f)] public float creditsHold = 8f;
    [Min(0f)] public float menuBlackHold = 5f;
    [InspectorName("Текст подсказки выхода")]
    public string exitHintText = "[ ESC ] — ПРОПУСТИТЬ";
    public string menuScene = "MainMenu";

    /// <summary>
    /// True from a successful TryEnter in Sit until Finish clears the session.
    /// </summary>
    public bool IsPlaying => session != null;

    PlayerModeController.Session session;
    AudioSource chairMusicSource;
    CanvasGroup exitHintGroup;
    Camera view;
    Vector3 savedCameraPosition;
    Vector3 savedLanderPosition;
    Quaternion savedCameraRotation;
    Quaternion savedLanderRotation;
    float savedFarClip;
    /// <summary>
    /// Set only just before the menu scene loads; it tells Finish to skip restoring the camera,
    /// lander, music and canvas.
    /// </summary>
    bool completed;

    void Awake()
    {
        // A dedicated non-spatial, looping source for the chair music; it starts silent and
        // SetChairMusicVolume drives its volume.
        chairMusicSource = gameObject.AddComponent<AudioSource>();
        chairMusicSource.playOnAwake = false;
        chairMusicSource.spatialBlend = 0f;
        chairMusicSource.loop = true;
        chairMusicSource.volume = 0f;
        // The lander and ending canvas stay hidden until the sequence shows them.
        if (lander != null) lander.gameObject.SetActive(false);
        if (endingCanvas != null) endingCanvas.SetActive(false);
    }

    void Update()
    {
        // The chair is usable only while progress reports RescueRequested. While a session runs
        // this is skipped, so the chair stays disabled as Sit left it.
        if (chairInteraction != null && session == null)
        {
            bool available = progress != null && progress.RescueRequested;
            chairInteraction.enabled = available;
            chairInteraction.allowActivate = available;
        }
    }

    public void Sit(PlayerInteraction actor)
    {
        // Any missing reference aborts silently, which lets the coroutines below use these objects
        // without further null checks.
        if (session != null || actor == null || progress == null || !progress.RescueRequested ||
            seatView == null || lander == null || approachStart == null || approachEnd == null ||
            endingCanvas == null || screenFade == null || credits == null || actor.viewCamera == null) return;

        if (actor.HeldItem != null)
        {
            actor.ShowMessage("Освободи руки");
            return;
        }
        // TryEnter fills session; when it refuses, nothing has been changed yet.
        if (!PlayerModeController.TryEnter(actor, this, PlayerMode.Cutscene, out session))
            return;

        view = actor.viewCamera;
        // Position is saved in the parent's local space and rotation in world space, the same
        // spaces MoveViewRealtime writes and Finish restores.
        savedCameraPosition = view.transform.localPosition;
        savedCameraRotation = view.transform.rotation;
        savedLanderPosition = lander.position;
        savedLanderRotation = lander.rotation;
        savedFarClip = view.farClipPlane;
        chairInteraction.enabled = false;
        chairInteraction.allowActivate = false;
        // The hint object is built once and reused by later sessions; it is kept invisible until
        // the end of the credits.
        EnsureExitHint();
        if (exitHintGroup != null) exitHintGroup.alpha = 0f;
        endingCanvas.SetActive(true);
        credits.alpha = 0f;
        SetFade(0f);
        StartCoroutine(Play());
    }

    IEnumerator Play()
    {
        // The finally block runs Finish when the iterator completes or is disposed. The session
        // guard in Finish keeps a second call from OnDisable harmless.
        try
        {
            // Runs as a separate coroutine, so the music crossfade overlaps the seating and glance
            // steps.
            StartCoroutine(CrossfadeMusic());
            // The seat position is converted into the camera parent's space because
            // MoveViewRealtime interpolates localPosition.
            var seatPosition = view.transform.parent.InverseTransformPoint(seatView.position);
            var seatRotation = seatView.rotation;
            yield return MoveViewRealtime(view.transform, seatRotation, seatPosition, sitDuration);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Blink(0.35f, 0.15f, 0.5f);
            yield return new WaitForSecondsRealtime(horizonHold);

            // Pre-multiplying yaws around world up by ∓glanceAngle; post-multiplying adds a local
            // 2° pitch and ±1.5° roll. The right glance sweeps from the left pose, about twice the
            // arc of the first glance, so it gets 1.3 times the time.
            var leftRotation = Quaternion.Euler(0f, -glanceAngle, 0f) * seatRotation * Quaternion.Euler(2f, 0f, 1.5f);
            var rightRotation = Quaternion.Euler(0f, glanceAngle, 0f) * seatRotation * Quaternion.Euler(2f, 0f, -1.5f);
            yield return RotateViewRealtime(view.transform, leftRotation, glanceDuration);
            yield return new WaitForSecondsRealtime(glancePause);
            yield return RotateViewRealtime(view.transform, rightRotation, glanceDuration * 1.3f);
            yield return new WaitForSecondsRealtime(glancePause);

            // The lander is placed at the start of its path and only then made visible.
            lander.position = approachStart.position;
            lander.rotation = approachStart.rotation;
            lander.gameObject.SetActive(true);
            // Extends the far clip plane to the lander's distance plus 50 units so it is not cut
            // off, never going below the original value.
            view.farClipPlane = Mathf.Max(savedFarClip, Vector3.Distance(view.transform.position, lander.position) + 50f);
            yield return RotateViewRealtime(view.transform, LookAtLander(), lookUpDuration);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Blink(0.4f, 0.18f, 0.55f);

            // progressFraction grows linearly, and SmoothStep eases the lander's motion in and
            // out. The camera chases the lander with factor 1 − e^(−1.5·dt), about 0.025 of the
            // remaining angle per frame at 60 fps, which keeps the chase frame-rate independent.
            // InverseLerp keeps the fade at 0 until fadeStart: with 0.65, a fraction of 0.825
            // gives 0.5.
            float elapsed = 0f;
            while (elapsed < descentDuration)
            {
                float progressFraction = Mathf.Clamp01(elapsed / Mathf.Max(1f, descentDuration));
                float t = Mathf.SmoothStep(0f, 1f, progressFraction);
                lander.position = Vector3.Lerp(approachStart.position, approachEnd.position, t);
                lander.rotation = Quaternion.Slerp(approachStart.rotation, approachEnd.rotation, t);
                view.transform.rotation = Quaternion.Slerp(view.transform.rotation, LookAtLander(), 1f - Mathf.Exp(-1.5f * Time.unscaledDeltaTime));
                SetFade(Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(fadeStart, 1f, progressFraction)));
                // Yielding before adding dt means the first frame is drawn at elapsed 0.
                yield return null;
                elapsed += Time.unscaledDeltaTime;
            }
            // The loop exits before t reaches exactly 1, so the position is snapped to the end and
            // the screen is forced fully black.
            lander.position = approachEnd.position;
            SetFade(1f);

            yield return new WaitForSecondsRealtime(1f);
            // Credits fade in, hold, fade out, and the screen stays black for menuBlackHold before
            // the skip hint fades in over 1.2 s.
            yield return FadeCredits(0f, 1f);
            yield return new WaitForSecondsRealtime(creditsHold);
            yield return FadeCredits(1f, 0f);
            yield return new WaitForSecondsRealtime(menuBlackHold);
            yield return FadeGroup(exitHintGroup, 0f, 1f, 1.2f);

            // Waits for Escape with no time limit. Key presses are ignored while the window is
            // unfocused, and the volume is re-applied every frame so changes to the music
            // multiplier take effect at once.
            while (true)
            {
                SetChairMusicVolume(1f);
                if (Application.isFocused && Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
                    break;
                yield return null;
            }

            // The hint and the chair music fade out together over 1.2 s before the scene switches.
            float exitFadeDuration = 1.2f;
            elapsed = 0f;
            while (elapsed < exitFadeDuration)
            {
                float fade = Mathf.SmoothStep(1f, 0f, elapsed / exitFadeDuration);
                if (exitHintGroup != null) exitHintGroup.alpha = fade;
                SetChairMusicVolume(fade);
                yield return null;
                elapsed += Time.unscaledDeltaTime;
            }
            SetChairMusicVolume(0f);
            // Set before LoadScene so that Finish leaves the outgoing scene as it is.
            completed = true;
            SceneManager.LoadScene(menuScene);
        }
        finally
        {
            Finish();
        }
    }

    /// <summary>
    /// Builds the hint as a TextMeshPro child of the ending canvas. Zero sizeDelta stretches it to
    /// its anchors, which span the lower-right area from 55% to 95.5% of the width and 4.5% to 10%
    /// of the height.
    /// </summary>
    void EnsureExitHint()
    {
        if (exitHintGroup != null || endingCanvas == null) return;
        var go = new GameObject("Подсказка пропуска", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI), typeof(CanvasGroup));
        go.transform.SetParent(endingCanvas.transform, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.55f, 0.045f); rt.anchorMax = new Vector2(0.955f, 0.1f);
        rt.anchoredPosition = Vector2.zero; rt.sizeDelta = Vector2.zero;
        var text = go.GetComponent<TextMeshProUGUI>();
        // Copies the font and material from the first text under credits, inactive ones included,
        // so the hint matches the credits' style.
        var sample = credits != null ? credits.GetComponentInChildren<TMP_Text>(true) : null;
        if (sample != null) { text.font = sample.font; text.fontSharedMaterial = sample.fontSharedMaterial; }
        text.text = exitHintText; text.fontSize = 18f;
        text.color = new Color(0.48f, 0.58f, 0.56f, 1f);
        text.alignment = TextAlignmentOptions.BottomRight;
        // With no raycast target and a non-blocking group, the hint never intercepts clicks.
        text.raycastTarget = false;
        exitHintGroup = go.GetComponent<CanvasGroup>();
        exitHintGroup.alpha = 0f; exitHintGroup.interactable = false; exitHintGroup.blocksRaycasts = false;
    }

    /// <summary>
    /// Starts the chair clip at zero volume, then over at least 0.1 s raises both MusicManager's
    /// transition fade and the chair volume along the same SmoothStep curve; both end pinned at 1.
    /// Without a clip, only the MusicManager fade runs.
    /// </summary>
    IEnumerator CrossfadeMusic()
    {
        if (chairMusic != null && chairMusicSource != null)
        {
            chairMusicSource.clip = chairMusic;
            chairMusicSource.volume = 0f;
            chairMusicSource.Play();
        }
        float duration = Mathf.Max(0.1f, musicCrossfadeDuration), elapsed = 0f;
        while (elapsed < duration)
        {
            float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);
            if (music != null) music.SetTransitionFade(t);
            SetChairMusicVolume(t);
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }
        if (music != null) music.SetTransitionFade(1f);
        SetChairMusicVolume(1f);
    }

    /// <summary>
    /// Example: endingMusicVolume 0.3, factor 0.5 and multiplier 1 give a volume of 0.15. Nothing
    /// happens while no chair clip is assigned.
    /// </summary>
    void SetChairMusicVolume(float factor)
    {
        if (chairMusicSource != null && chairMusic != null)
            chairMusicSource.volume = Mathf.Clamp01(endingMusicVolume * factor * GameSettings.MusicMultiplier);
    }

    /// <summary>
    /// Fades the black image in, holds it, then fades it out; Blink(0.35, 0.15, 0.5) lasts about
    /// one second. A zero duration skips its loop and jumps straight to the end value, and the 0.05
    /// floor only guards the division.
    /// </summary>
    IEnumerator Blink(float closeDuration, float holdDuration, float openDuration)
    {
        float elapsed = 0f;
        while (elapsed < closeDuration)
        {
            SetFade(Mathf.SmoothStep(0f, 1f, elapsed / Mathf.Max(0.05f, closeDuration)));
            yield return null;
            elapsed += Time.unscaledDeltaTime;
        }
        SetFade(1f);
        if (holdDuration > 0f) yield return new WaitForSecondsRealtime(holdDuration);

        elapsed = 0f;
        while (elapsed < openDuration)
        {
            SetFade(Mathf.SmoothStep(1f, 0f, elapsed / Mathf.Max(0.05f, openDuration)));
            yield return null;
            elapsed += Time.unscaledDeltaTime;
        }
        SetFade(0f);
    }

    /// <summary>
    /// Rotation is interpolated in world space and position in the parent's local space. Durations
    /// below 0.1 s are raised to 0.1, and the final assignment lands exactly on the target despite
    /// the frame-sized steps.
    /// </summary>
    static IEnumerator MoveViewRealtime(Transform targetView, Quaternion targetRotation, Vector3 targetLocalPosition, float duration)
    {
        var startRotation = targetView.rotation;
        var startPosition = targetView.localPosition;
        float safeDuration = Mathf.Max(0.1f, duration), elapsed = 0f;
        while (elapsed < safeDuration)
        {
            float t = Mathf.SmoothStep(0f, 1f, elapsed / safeDuration);
            targetView.rotation = Quaternion.Slerp(startRotation, targetRotation, t);
            targetView.localPosition = Vector3.Lerp(startPosition, targetLocalPosition, t);
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }
        targetView.rotation = targetRotation;
        targetView.localPosition = targetLocalPosition;
    }

    /// <summary>
    /// Same eased, unscaled-time interpolation as MoveViewRealtime, but for rotation only.
    /// </summary>
    static IEnumerator RotateViewRealtime(Transform targetView, Quaternion targetRotation, float duration)
    {
        var start = targetView.rotation;
        float safeDuration = Mathf.Max(0.1f, duration), elapsed = 0f;
        while (elapsed < safeDuration)
        {
            float t = Mathf.SmoothStep(0f, 1f, elapsed / safeDuration);
            targetView.rotation = Quaternion.Slerp(start, targetRotation, t);
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }
        targetView.rotation = targetRotation;
    }

    Quaternion LookAtLander()
    {
        var target = lander.TransformPoint(landerCenter);
        // World up keeps the horizon level while the camera tracks the lander.
        return Quaternion.LookRotation(target - view.transform.position, Vector3.up);
    }

    /// <summary>
    /// Alpha 0 leaves the full-screen image clear and 1 makes it solid black.
    /// </summary>
    void SetFade(float alpha)
    {
        var color = Color.black;
        color.a = alpha;
        screenFade.color = color;
    }

    IEnumerator FadeCredits(float from, float to)
    {
        yield return FadeGroup(credits, from, to, creditsFadeDuration);
    }

    /// <summary>
    /// A null group makes the coroutine end at once, so a missing hint does not stall Play.
    /// </summary>
    static IEnumerator FadeGroup(CanvasGroup group, float from, float to, float duration)
    {
        if (group == null) yield break;
        float safeDuration = Mathf.Max(0.1f, duration), elapsed = 0f;
        while (elapsed < safeDuration)
        {
            group.alpha = Mathf.SmoothStep(from, to, elapsed / safeDuration);
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }
        group.alpha = to;
    }

    void Finish()
    {
        // Returns early without a session, so Finish does its work only once per Sit.
        if (session == null) return;
        if (chairMusicSource != null) chairMusicSource.Stop();
        if (exitHintGroup != null) exitHintGroup.alpha = 0f;
        // Restoration applies only to an interrupted sequence; after completion the scene is being
        // replaced anyway.
        if (!completed)
        {
            if (view != null)
            {
                view.transform.localPosition = savedCameraPosition;
                view.transform.rotation = savedCameraRotation;
                view.farClipPlane = savedFarClip;
            }
            if (lander != null)
            {
                lander.SetPositionAndRotation(savedLanderPosition, savedLanderRotation);
                lander.gameObject.SetActive(false);
            }
            if (music != null)
            {
                music.ClearCinematicVolume();
                music.SetTransitionFade(0f);
            }
            if (endingCanvas != null) endingCanvas.SetActive(false);
        }
        // Ends the cutscene mode entered by TryEnter; clearing session re-enables the chair logic
        // in Update.
        session.End();
        session = null;
    }

    void OnDisable()
    {
        // Stops Play and CrossfadeMusic before Finish restores state, so neither can write to the
        // camera or audio afterwards.
        StopAllCoroutines();
        Finish();
    }

    void OnDrawGizmosSelected()
    {
        // Shows the lander's approach path in the editor, with 2-unit spheres at both ends.
        if (approachStart == null || approachEnd == null) return;
        Gizmos.color = Color.cyan;
        Gizmos.DrawLine(approachStart.position, approachEnd.position);
        Gizmos.DrawWireSphere(approachStart.position, 2f);
        Gizmos.DrawWireSphere(approachEnd.position, 2f);
    }
}
