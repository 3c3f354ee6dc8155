/*
 * Runs a one-time camera cutscene. Show enters cutscene mode through PlayerModeController and
 * starts ShowHint. ShowHint shows a broken-battery message, turns to the target, sweeps right and
 * left, zooms in, plays a voice and a hint, then zooms back out and syncs the look direction.
 * Finish restores the field of view, look direction, overlay and session. It is reached both from
 * the coroutine's finally block and from OnDisable.
 */
using System.Collections;
using UnityEngine;

/// <summary>Один раз разворачивает камеру к ориентиру и показывает подсказку с озвучкой.</summary>
public sealed class LookAtHint : MonoBehaviour
{
    [Header("Осмотр окрестностей и следов")]
    [InspectorName("Точка взгляда")] public Transform target;
    [InspectorName("Пауза на сообщении (с)"), Min(0f)] public float brokenBatteryPause = 2.2f;
    [InspectorName("Время разворота (с)"), Min(0.1f)] public float turnTime = 2.2f;
    [InspectorName("Угол осмотра вправо/влево (°)"), Range(0f, 75f)] public float lookAroundAngle = 28f;
    [InspectorName("Время поворота в стороны (с)"), Min(0.1f)] public float lookAroundTime = 0.9f;
    [InspectorName("Пауза по сторонам (с)"), Min(0f)] public float lookAroundPause = 0.25f;
    [InspectorName("Приближение (градусы)"), Min(0f)] public float zoom = 12f;
    [InspectorName("Время приближения (с)"), Min(0.1f)] public float zoomTime = 0.7f;
    [InspectorName("Пауза на ориентире (с)"), Min(0f)] public float holdTime = 1.2f;
    [InspectorName("Звук подсказки")] public AudioClip voice;
    [Header("Осмотр повреждённого аккумулятора")]
    [InspectorName("Сообщение об аккумуляторе"), TextArea] public string brokenBatteryMessage = "Аккумулятор повреждён и неработоспособен";
    [InspectorName("Текст подсказки"), TextArea] public string message = "Следы ровера. Возможно, в нём найдётся исправный аккумулятор";

    /// <summary>
    /// Set only after the mode switch succeeds, so a refused attempt can be retried, and it never
    /// clears afterwards.
    /// </summary>
    private bool shown;
    private PlayerModeController.Session session;
    private Camera view;
    private float originalFov;
    private CutsceneMessageOverlay overlay;

    /// <summary>Запускает подсказку, если она ещё не показывалась и игрок может перейти в режим катсцены.</summary>
    public bool Show(PlayerInteraction player)
    {
        if (shown || target == null || player == null || player.viewCamera == null) return false;
        // A target at the camera position gives no direction to turn toward.
        if ((target.position - player.viewCamera.transform.position).sqrMagnitude < 0.001f) return false;
        // On success the session holds the shared camera and controller until Finish calls End.
        if (!PlayerModeController.TryEnter(player, this, PlayerMode.Cutscene, out session, true)) return false;
        shown = true;
        view = session.Camera;
        originalFov = view.fieldOfView;
        overlay = new CutsceneMessageOverlay(player);
        StartCoroutine(ShowHint());
        return true;
    }

    /// <summary>Сообщает о поломке аккумулятора, осматривается и приближает камеру к ориентиру.</summary>
    private IEnumerator ShowHint()
    {
        Camera camera = view;
        // Zooming narrows the field of view, with a floor of 10 degrees: 60 minus 12 gives 48,
        // while 20 minus 12 is raised to 10.
        float zoomedFov = Mathf.Max(10f, originalFov - zoom);
        try
        {
            if (!string.IsNullOrWhiteSpace(brokenBatteryMessage))
            {
                overlay?.Show(brokenBatteryMessage);
                if (brokenBatteryPause > 0f)
                {
                    yield return new WaitForSeconds(brokenBatteryPause);
                }
                overlay?.Hide();
            }

            // The turn always lasts at least 1.5 s, even though the inspector allows turnTime down
            // to 0.1.
            yield return PlayerCutscene.TurnCamera(camera, session.Controller, target, Mathf.Max(1.5f, turnTime));

            /* После наведения камера осматривает место вправо и влево
             * и возвращается к центру. */
            if (lookAroundAngle > 0.1f)
            {
                // The clamped direction to the target is the pivot of the sweep and the rotation
                // it returns to.
                Quaternion centerRotation = PlayerCutscene.ClampLookRotation(
                    session.Controller, target.position - camera.transform.position);
                Vector3 euler = centerRotation.eulerAngles;
                // Roll is zeroed. With an angle of 28, the camera goes to yaw +28 first.
                Quaternion rightRotation = Quaternion.Euler(euler.x, euler.y + lookAroundAngle, 0f);
                Quaternion leftRotation = Quaternion.Euler(euler.x, euler.y - lookAroundAngle, 0f);
                yield return RotateCamera(camera, rightRotation, lookAroundTime);
                if (lookAroundPause > 0f)
                {
                    yield return new WaitForSeconds(lookAroundPause);
                }
                // The swing from right to left covers twice the angle, 56 degrees for an angle of
                // 28, so it gets 1.3 times the time.
                yield return RotateCamera(camera, leftRotation, lookAroundTime * 1.3f);
                if (lookAroundPause > 0f)
                {
                    yield return new WaitForSeconds(lookAroundPause);
                }
                yield return RotateCamera(camera, centerRotation, lookAroundTime);
            }

            yield return PlayerCutscene.ZoomFov(camera, zoomedFov, zoomTime);
            if (voice != null) SoundManager.Play2D(voice, 1f, 0f);
            if (!string.IsNullOrWhiteSpace(message)) overlay?.Show(message);

            // The hint stays at least 3 s and long enough for the voice: with holdTime 1.2 and a
            // 4.5 s clip it waits 4.5 s.
            float wait = voice != null ? Mathf.Max(3f, holdTime, voice.length) : Mathf.Max(3f, holdTime);
            yield return new WaitForSeconds(wait);
            overlay?.Hide();
            yield return PlayerCutscene.ZoomFov(camera, originalFov, zoomTime);
            // Hands the final camera rotation to the controller so player control resumes facing
            // the same way.
            yield return PlayerCutscene.SyncLook(session.Controller, camera.transform.rotation, true);
        }
        finally
        {
            Finish();
        }
    }

    /// <summary>Возвращает общий контроллер, масштаб и блокировку после выполнения подсказки.</summary>
    private void Finish()
    {
        // A null session means Finish already ran, so a second call from OnDisable after the
        // finally block does nothing.
        if (session == null) return;
        if (view != null)
        {
            view.fieldOfView = originalFov;
            if (session.Controller != null)
            {
                session.Controller.SetLookDirection(view.transform.rotation, true);
            }
        }
        overlay?.Dispose();
        overlay = null;
        session.End();
        session = null;
        view = null;
    }

    /// <summary>Безопасно снимает runtime-блокировку во всех путях выгрузки.</summary>
    private void OnDisable()
    {
        // Stopping the coroutine first keeps it from moving the camera after the session has
        // ended.
        StopAllCoroutines();
        Finish();
    }

    /// <summary>Плавно разворачивает общую камеру к переданной мировой ориентации.</summary>
    private static IEnumerator RotateCamera(Camera camera, Quaternion endRotation, float duration)
    {
        if (camera == null) yield break;
        Quaternion startRotation = camera.transform.rotation;
        float safeDuration = Mathf.Max(0.1f, duration);
        float elapsed = 0f;
        while (elapsed < safeDuration)
        {
            // Uses scaled time, so these sweeps pause when the time scale is zero.
            elapsed += Time.deltaTime;
            float progress = Mathf.SmoothStep(0f, 1f, elapsed / safeDuration);
            camera.transform.rotation = Quaternion.Slerp(startRotation, endRotation, progress);
            yield return null;
        }
        // Snaps to the exact end rotation, since the last step can stop short of progress 1.
        camera.transform.rotation = endRotation;
    }
}
