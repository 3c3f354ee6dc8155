/*
 * When a player enters or stays in this trigger, the hint turns their camera toward lookAt, shows
 * the line with its voice, narrows the field of view, holds, then hides the line and restores the
 * view. Several zones can point to one shared controller, whose shown flag, session and camera
 * fields make the hint play once across all of them. TryShow enters cutscene mode through
 * PlayerModeController and starts Show on that controller. Finish restores the field of view, look
 * direction, overlay and session.
 */
using System.Collections;
using UnityEngine;

/// <summary>Реплика героя при входе в зону: поворот камеры к точке взгляда и приближение.</summary>
[RequireComponent(typeof(Collider))]
public sealed class SecretQuestionHint : MonoBehaviour
{
    /// <summary>
    /// When set, this zone stores all its state on that component. When null, the zone uses itself.
    /// </summary>
    [InspectorName("Общий контроллер")] public SecretQuestionHint shared;
    [InspectorName("Реплика"), TextArea] public string message = "Теперь понятно, почему на карте вопрос.";
    [InspectorName("Озвучка")] public AudioClip voice;
    [InspectorName("Громкость"), Range(0f, 1f)] public float voiceVolume = 1f;
    [InspectorName("Точка взгляда")] public Transform lookAt;
    [InspectorName("Поворот (с)"), Min(0.1f)] public float turnTime = 1.6f;
    [InspectorName("Длительность реплики (с)"), Min(1f)] public float holdTime = 3f;
    [InspectorName("Приближение (градусы)"), Min(0f)] public float zoom = 9f;

    bool shown;
    PlayerModeController.Session session;
    CutsceneMessageOverlay overlay;
    Camera view;
    float originalFov;

    void OnTriggerEnter(Collider other) { TryShow(other); }
    /// <summary>
    /// Retrying on every stay lets a player who is already inside get the hint once cutscene mode
    /// is granted.
    /// </summary>
    void OnTriggerStay(Collider other) { TryShow(other); }

    void TryShow(Collider other)
    {
        SecretQuestionHint controller = shared != null ? shared : this;
        if (controller.shown || controller.lookAt == null) return;
        PlayerInteraction actor = other.GetComponentInParent<PlayerInteraction>();
        if (actor == null || actor.viewCamera == null) return;
        // The session is written straight into the controller's field, which Show and Finish on
        // that controller use.
        if (!PlayerModeController.TryEnter(actor, controller, PlayerMode.Cutscene, out controller.session)) return;

        controller.shown = true;
        controller.view = actor.viewCamera;
        // Saved before any zoom so that Finish can put it back.
        controller.originalFov = controller.view.fieldOfView;
        controller.overlay = new CutsceneMessageOverlay(actor);
        controller.StartCoroutine(controller.Show());
    }

    IEnumerator Show()
    {
        try
        {
            yield return PlayerCutscene.TurnCamera(view, session.Controller, lookAt, turnTime);
            overlay.Show(message);
            SoundManager.Play2D(voice, voiceVolume);
            // The target is clamped at 10. For example, FOV 60 with zoom 9 gives 51, while FOV 15
            // gives 10.
            yield return PlayerCutscene.ZoomFov(view, Mathf.Max(10f, originalFov - zoom), 0.7f);
            // WaitForSeconds uses scaled time. The hold lasts holdTime or the voice length,
            // whichever is longer.
            yield return new WaitForSeconds(voice != null ? Mathf.Max(holdTime, voice.length) : holdTime);
            overlay.Hide();
            yield return PlayerCutscene.ZoomFov(view, originalFov, 0.7f);
            // Passes the camera's final rotation to the player controller before the session ends.
            yield return PlayerCutscene.SyncLook(session.Controller, view.transform.rotation);
        }
        finally { Finish(); }
    }

    void Finish()
    {
        if (view != null)
        {
            // Resets the field of view even if the sequence was cut off mid-zoom, and aligns the
            // controller's look with the camera.
            view.fieldOfView = originalFov;
            if (session != null && session.Controller != null)
                session.Controller.SetLookDirection(view.transform.rotation);
        }
        if (overlay != null) overlay.Dispose();
        overlay = null;
        if (session != null) session.End();
        session = null;
        view = null;
    }

    /// <summary>
    /// Finish acts only on this component's own fields, so disabling a zone that delegates to
    /// another controller leaves that controller's state untouched.
    /// </summary>
    void OnDisable() { StopAllCoroutines(); Finish(); }
}
