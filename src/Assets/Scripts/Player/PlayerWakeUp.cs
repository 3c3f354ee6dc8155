/*
 * Plays the start of the game for the first-person player. It can move the body to a start point,
 * run an intro slideshow, then play a wake-up: the screen blinks open from black while the camera
 * sits low and tilted, glances left and right, and rises to normal. The Start coroutine runs all
 * of this inside a cutscene session, and OnGUI draws the shared darkness value as a blackout. A
 * static scene path lets one restart skip the intro and wake-up. HasFinished turns true on every
 * exit path.
 */
using System.Collections;
using UnityEngine;

/// <summary>Пробуждение игрока с временным фиксированным взглядом.</summary>
[RequireComponent(typeof(FirstPersonController), typeof(Rigidbody))]
public sealed class PlayerWakeUp : MonoBehaviour
{
    [Header("Начало игры")]
    [InspectorName("Начинать с точки")]
    public bool useStartPoint = true;
    [InspectorName("Стартовая точка")]
    public Transform startPoint;
    [InspectorName("Показывать пробуждение")]
    public bool showWakeUp = true;
    [InspectorName("Журнал перед пробуждением")]
    public IntroSlideshow intro;

    [Header("Пробуждение")]
    [InspectorName("Время появления (с)"), Min(0.1f)]
    public float fadeTime = 1.5f;
    [InspectorName("Время подъёма головы (с)"), Min(0.1f)]
    public float lookUpTime = 1.7f;
    [InspectorName("Начальный наклон взгляда"), Range(0f, 60f)]
    public float lookDownAngle = 25f;
    [InspectorName("Наклон головы"), Range(-20f, 20f)]
    public float headTilt = 7f;
    [InspectorName("Начальная высота ниже обычной (м)"), Range(0f, 1f)]
    public float cameraLowering = 0.55f;
    [InspectorName("Угол взгляда по сторонам"), Range(0f, 45f)]
    public float glanceAngle = 14f;
    [InspectorName("Время одного поворота головы (с)"), Min(0.1f)]
    public float glanceTime = 1.3f;
    [InspectorName("Пауза между движениями (с)"), Min(0f)]
    public float pauseTime = 0.4f;

    private float darkness;

    /// <summary>
    /// Scene path set by SkipIntroOnNextLoad and consumed by the first Start that runs in a scene
    /// with the same path.
    /// </summary>
    private static string skipIntroScene;
    public bool HasFinished { get; private set; }
    public bool SkippedForRestart { get; private set; }

    public static void SkipIntroOnNextLoad(string scenePath) { skipIntroScene = scenePath; }

    /// <summary>
    /// Runs before the first scene loads, so a skip request left from an earlier play session is
    /// dropped.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetRestartRequest() { skipIntroScene = null; }

    private IEnumerator Start()
    {
        // The request is cleared once matched, so only the first load after SkipIntroOnNextLoad
        // skips and a later load of the same scene plays normally.
        SkippedForRestart = skipIntroScene == gameObject.scene.path;
        if (SkippedForRestart)
            skipIntroScene = null;

        var controller = GetComponent<FirstPersonController>();
        var camera = controller.playerCamera;
        if (camera == null)
        {
            HasFinished = true;
            yield break;
        }
        if (useStartPoint && startPoint == null)
            Debug.LogWarning("Для начала с точки назначь StartPoint в компоненте пробуждения.", this);

        bool playWakeUp = showWakeUp && !SkippedForRestart;
        bool playIntro = !SkippedForRestart && intro != null && intro.isActiveAndEnabled && intro.IsConfigured;
        if (!playWakeUp && !(useStartPoint && startPoint != null) && !playIntro)
        {
            HasFinished = true;
            yield break;
        }

        // If cutscene mode can't be entered, the player is not moved and no sequence runs.
        if (!PlayerModeController.TryEnter(this, this, PlayerMode.Cutscene,
            out var session, hideHud: true))
        {
            HasFinished = true;
            yield break;
        }

        // The screen starts fully black, so the jump to the start point and the lowered camera are
        // hidden.
        darkness = 1f;
        if (useStartPoint && startPoint != null)
        {
            session.Body.position = startPoint.position;
            controller.SetSpawnPosition(startPoint.position);
            controller.SetLookDirection(startPoint.rotation, usePitch: false);
        }
        else
        {
            controller.SetLookDirection(session.Body.rotation, usePitch: false);
        }

        var forward = camera.transform.rotation;
        var suitAudio = GetComponent<SuitAudio>();
        bool audioWasEnabled = suitAudio != null && suitAudio.enabled;
        var music = playIntro ? FindFirstObjectByType<MusicManager>() : null;
        if (playIntro && audioWasEnabled)
            suitAudio.enabled = false;
        if (music != null)
            music.PauseForAirlock();

        // Pushes the moved body position to the physics scene, then waits one fixed step before
        // anything is shown.
        Physics.SyncTransforms();
        yield return new WaitForFixedUpdate();
        if (playIntro)
        {
            // The blackout is lifted while the slideshow plays and set back to full black before
            // the wake-up.
            darkness = 0f;
            yield return intro.Play();
            darkness = 1f;
            if (audioWasEnabled)
                suitAudio.enabled = true;
            if (music != null)
                music.ResumeSurface();
        }

        if (playWakeUp)
        {
            var view = camera.transform;
            var standingPosition = view.localPosition;
            // Example: with cameraLowering 0.55 the camera starts 0.55 m below its standing local
            // position, which is restored at the end.
            var sittingPosition = standingPosition - Vector3.up * cameraLowering;
            view.localPosition = sittingPosition;
            // Right-multiplying applies pitch and roll in the camera's own axes, so with the
            // defaults the view tips 25° down and rolls 7°.
            var sittingView = forward * Quaternion.Euler(lookDownAngle, 0f, headTilt);
            view.rotation = sittingView;

            // Blink pattern: open to 0.2, close, open to 0.08, close, then open fully. With
            // fadeTime 1.5 the openings take 1.5, 1.2 and 1.05 s.
            yield return new WaitForSeconds(0.7f);
            yield return Fade(1f, 0.2f, fadeTime);
            yield return new WaitForSeconds(pauseTime);
            yield return Fade(0.2f, 1f, 0.45f);
            yield return new WaitForSeconds(pauseTime);
            yield return Fade(1f, 0.08f, fadeTime * 0.8f);
            yield return new WaitForSeconds(pauseTime);
            yield return Fade(0.08f, 1f, 0.3f);
            yield return new WaitForSeconds(pauseTime);
            yield return Fade(1f, 0f, fadeTime * 0.7f);
            // Yaw is applied around world up before the forward rotation, while pitch and roll
            // shrink. With the defaults the left glance turns 14° and looks 10° down.
            var leftView = Quaternion.Euler(0f, -glanceAngle, 0f) * forward *
                Quaternion.Euler(lookDownAngle * 0.4f, 0f, headTilt * 0.3f);
            var rightView = Quaternion.Euler(0f, glanceAngle, 0f) * forward *
                Quaternion.Euler(lookDownAngle * 0.3f, 0f, -headTilt * 0.3f);
            yield return PlayerCutscene.MoveView(view, leftView, sittingPosition,
                glanceTime);
            yield return new WaitForSeconds(pauseTime);
            yield return PlayerCutscene.MoveView(view, rightView, sittingPosition,
                glanceTime * 1.4f);
            yield return new WaitForSeconds(pauseTime);
            // Lifts the head back to forward and standing height over lookUpTime, then the next
            // line sets the exact standing position.
            yield return PlayerCutscene.MoveView(view, forward, standingPosition,
                lookUpTime);
            view.localPosition = standingPosition;
        }

        camera.transform.rotation = forward;
        darkness = 0f;

        session.End();
        HasFinished = true;
    }

    /// <summary>
    /// Lerps darkness linearly over scaled time. Mathf.Lerp clamps the overshoot on the last frame,
    /// and the value is then set exactly to the target. Example: Fade(1, 0.2, 1.5) at 0.75 s gives
    /// 0.6.
    /// </summary>
    private IEnumerator Fade(float from, float to, float duration)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            darkness = Mathf.Lerp(from, to, elapsed / duration);
            yield return null;
        }
        darkness = to;
    }

    private void OnGUI()
    {
        PlayerCutscene.DrawBlackout(darkness);
    }
}
