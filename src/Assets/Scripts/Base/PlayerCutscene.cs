/*
 * Static coroutines and helpers for scripted first-person camera moves. TurnCamera, MoveView and
 * ZoomFov ease from the current pose to a target over at least 0.1 s of scaled time and then snap
 * exactly to the target. ClampLookRotation keeps a look inside the controller's pitch limit, and
 * SyncLook hands a final rotation back to the FirstPersonController. DrawBlackout paints a
 * full-screen black overlay whose alpha is darkness.
 */
using System.Collections;
using UnityEngine;

// Общая статичная механика первого лица для сцен с контролируемой анимацией камеры.
public static class PlayerCutscene
{
    // Синхронизация после Transform-анимации без отдельного Rigidbody.
    public static IEnumerator SyncLook(FirstPersonController controller, Quaternion rotation, bool usePitch = true)
    {
        if (controller == null) yield break;
        controller.SetLookDirection(rotation, usePitch);
        // CharacterController хранит позицию в физике, поэтому следующий
        // физический шаг читает то же положение.
        Physics.SyncTransforms();
        yield return new WaitForFixedUpdate();
        // Applied before and again after the next fixed step, so the look direction holds once
        // that physics update has run.
        controller.SetLookDirection(rotation, usePitch);
    }

    public static Quaternion ClampLookRotation(FirstPersonController controller, Vector3 direction)
    {
        Quaternion rotation = Quaternion.LookRotation(direction);
        float limit = controller != null ? controller.lookLimit : 80f;
        Vector3 euler = rotation.eulerAngles;
        // DeltaAngle maps eulerAngles.x from 0..360 to -180..180 before clamping, e.g. a 30°
        // upward look reads 330 and becomes -30, which stays inside ±80; roll is always zeroed.
        // Without a controller the limit is 80.
        return Quaternion.Euler(Mathf.Clamp(Mathf.DeltaAngle(0f, euler.x), -limit, limit), euler.y, 0f);
    }

    // Камера поворачивается к указанной цели.
    public static IEnumerator TurnCamera(Camera camera, FirstPersonController controller, Transform target, float duration)
    {
        if (camera == null || target == null) yield break;
        Vector3 direction = target.position - camera.transform.position;
        // A target at the camera's position (distance ≤ about 0.032) gives no usable direction, so
        // the turn is skipped.
        if (direction.sqrMagnitude <= 0.001f) yield break;
        Quaternion start = camera.transform.rotation;
        Quaternion end = ClampLookRotation(controller, direction);
        float time = 0f;
        // The 0.1 s floor keeps time / safe finite for zero or negative durations, and SmoothStep
        // clamps to 0..1 and eases both ends. Because deltaTime is scaled, the turn stalls while
        // timeScale is 0.
        float safe = Mathf.Max(0.1f, duration);
        while (time < safe)
        {
            time += Time.deltaTime;
            float amount = Mathf.SmoothStep(0f, 1f, time / safe);
            camera.transform.rotation = Quaternion.Slerp(start, end, amount);
            yield return null;
        }
        camera.transform.rotation = end;
    }

    // Одновременное смещение камеры и локальной точки просмотра.
    public static IEnumerator MoveView(Transform view, Quaternion targetRotation, Vector3 targetLocalPosition, float duration)
    {
        if (view == null) yield break;
        Quaternion startRotation = view.rotation;
        Vector3 startPosition = view.localPosition;
        float time = 0f;
        float safe = Mathf.Max(0.1f, duration);
        while (time < safe)
        {
            time += Time.deltaTime;
            float amount = Mathf.SmoothStep(0f, 1f, time / safe);
            view.rotation = Quaternion.Slerp(startRotation, targetRotation, amount);
            // Rotation is blended in world space and position in parent-local space, so the view
            // moves with its parent during the blend.
            view.localPosition = Vector3.Lerp(startPosition, targetLocalPosition, amount);
            yield return null;
        }
        view.rotation = targetRotation;
        view.localPosition = targetLocalPosition;
    }

    // Плавное изменение поля обзора.
    public static IEnumerator ZoomFov(Camera camera, float targetFov, float duration)
    {
        if (camera == null) yield break;
        float startFov = camera.fieldOfView;
        float time = 0f;
        float safe = Mathf.Max(0.1f, duration);
        while (time < safe)
        {
            time += Time.deltaTime;
            camera.fieldOfView = Mathf.Lerp(startFov, targetFov, Mathf.SmoothStep(0f, 1f, time / safe));
            yield return null;
        }
        camera.fieldOfView = targetFov;
    }

    // Синхронизация приземления со временем затемнения позволяет спрятать позиционный разрыв.
    public static void DrawBlackout(float darkness)
    {
        if (darkness <= 0f) return;
        // Must run inside OnGUI. A depth of -1000 draws over other OnGUI layers, and the previous
        // color and depth are restored so later GUI in the caller is not tinted.
        int depth = GUI.depth;
        Color previous = GUI.color;
        GUI.depth = -1000;
        GUI.color = new Color(0f, 0f, 0f, darkness);
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = previous;
        GUI.depth = depth;
    }
}
