/*
 * Runs a one-time camera cutscene when a collider under a PlayerInteraction touches a trigger
 * zone. The camera turns to a base target, zooms in and shows a base message and a crew question,
 * then turns to a generator target, zooms further and shows a final message before the field of
 * view is restored. Several zone components can point their shared field at one controller, so
 * TryShow reads and writes the shown flag, session, camera and overlay on that controller and
 * starts the coroutine there. Once the airlock reports power on, the hint is skipped. Finish is
 * the cleanup path, called from the coroutine's finally block and from OnDisable.
 */
using System.Collections;
using UnityEngine;

// Подсказку активирует любой триггер в сцене, у которого стоит эта схема плюс Collider/IsTrigger.
public sealed class GeneratorApproachHint : MonoBehaviour
{
    [InspectorName("Громкость")]
    [Range(0f, 1f)] public float voiceVolume = 1f;
    [InspectorName("Сообщение о базе")]
    [TextArea] public string baseMessage = "Похоже, на базе нет света.";
    [InspectorName("Озвучка осмотра базы")] public AudioClip baseVoice;
    [InspectorName("Общий контроллер")]
    public GeneratorApproachHint shared;
    [InspectorName("Все зоны подсказки")]
    public GameObject[] zones;
    [InspectorName("Шлюз базы")]
    public Airlock airlock;

    [InspectorName("Озвучка")] public AudioClip voice;
    [InspectorName("Озвучка вопроса о команде")] public AudioClip crewVoice;
    [Header("Осмотр базы")]
    [InspectorName("Взгляд на базу")]
    public Transform baseTarget;
    [InspectorName("Взгляд на генератор")]
    public Transform generatorTarget;
    [InspectorName("Вопрос о команде")]
    [TextArea] public string crewMessage = "Странно... А где все?";
    [InspectorName("Длительность вопроса (с)")]
    [Min(1f)] public float crewMessageDuration = 2.8f;
    [InspectorName("Поворот к базе (с)")]
    [Min(0.1f)] public float baseTurnTime = 1.8f;
    [InspectorName("Пауза на базе (с)")]
    [Min(0f)] public float baseHoldTime = 1.2f;
    [InspectorName("Поворот к генератору (с)")]
    [Min(0.1f)] public float generatorTurnTime = 1.8f;
    [InspectorName("Приближение базы (градусы)")]
    [Min(0f)] public float zoom = 9f;
    [InspectorName("Приближение генератора относительно базы")]
    [Min(1f)] public float generatorZoomMultiplier = 1.4f;
    [InspectorName("Время приближения (с)")]
    [Min(0.1f)] public float zoomTime = 0.8f;
    [InspectorName("Пауза на генераторе (с)")]
    [Min(0f)] public float generatorHoldTime = 1.3f;
    [InspectorName("Сообщение о генераторе")]
    [TextArea] public string message = "Надо бы проверить генератор.";
    [InspectorName("Длительность текста (с)")]
    [Min(1f)] public float duration = 4f;

    /// <summary>
    /// Set before the coroutine starts, so a second trigger call in the same frame returns early.
    /// </summary>
    bool shown;
    PlayerModeController.Session session;
    Camera view;
    /// <summary>
    /// Captured when the cutscene starts; both zoom targets are computed from it, and Finish writes
    /// it back.
    /// </summary>
    float originalFov;
    CutsceneMessageOverlay overlay;

    void OnTriggerEnter(Collider other)
    {
        TryShow(other);
    }

    /// <summary>
    /// Rechecked every physics step while the player stays inside, so a player who entered while a
    /// precondition failed (missing target, no camera, TryEnter returning false) still gets the
    /// cutscene once it passes.
    /// </summary>
    void OnTriggerStay(Collider other)
    {
        TryShow(other);
    }

    void TryShow(Collider other)
    {
        PlayerInteraction actor = other.GetComponentInParent<PlayerInteraction>();
        if (actor == null) return;

        GeneratorApproachHint controller = shared != null ? shared : this;
        if (controller.shown) return;

        // Power is already restored, so the hint is marked done and the zones are disabled without
        // entering cutscene mode.
        if (controller.airlock != null && controller.airlock.powerOn)
        {
            controller.shown = true;
            controller.DisableZones();
            return;
        }

        if (controller.baseTarget == null || controller.generatorTarget == null || actor.viewCamera == null)
        {
            return;
        }

        // The sequence starts only if Cutscene mode is granted; the session written to the
        // controller is ended in Finish.
        if (!PlayerModeController.TryEnter(actor, controller, PlayerMode.Cutscene, out controller.session, true)) return;

        controller.shown = true;
        controller.view = actor.viewCamera;
        controller.originalFov = controller.view.fieldOfView;
        controller.overlay = new CutsceneMessageOverlay(actor);
        controller.DisableZones();
        controller.StartCoroutine(controller.ShowSequence());
    }

    void DisableZones()
    {
        if (zones == null) return;
        foreach (GameObject zone in zones)
        {
            if (zone != null) zone.SetActive(false);
        }
    }

    IEnumerator ShowSequence()
    {
        try
        {
            yield return PlayerCutscene.TurnCamera(view, session.Controller, baseTarget, baseTurnTime);

            ShowMessage(baseMessage, baseVoice);
            // With originalFov 60 and zoom 9, the base shot zooms to 51 and the generator shot to
            // 60 - 9 * 1.4 = 47.4; both are floored at 10 degrees.
            yield return PlayerCutscene.ZoomFov(view, Mathf.Max(10f, originalFov - zoom), zoomTime);
            // Each hold lasts the longer of its configured time and the clip length; for example,
            // baseHoldTime 1.2 with a 3 s clip waits 3 s.
            yield return new WaitForSeconds(baseVoice != null ? Mathf.Max(baseHoldTime, baseVoice.length) : baseHoldTime);
            HideMessage();
            yield return new WaitForSeconds(0.35f);
            ShowMessage(crewMessage, crewVoice);
            yield return new WaitForSeconds(crewVoice != null ? Mathf.Max(crewMessageDuration, crewVoice.length) : crewMessageDuration);
            HideMessage();

            yield return PlayerCutscene.TurnCamera(view, session.Controller, generatorTarget, generatorTurnTime);
            ShowMessage(message, voice);
            yield return PlayerCutscene.ZoomFov(
                view,
                Mathf.Max(10f, originalFov - zoom * generatorZoomMultiplier),
                zoomTime);

            // The generator message stays for at least duration: with generatorHoldTime 1.3 and
            // duration 4 the hold is 4 s, unless the voice clip is longer.
            float clipHold = Mathf.Max(generatorHoldTime, duration);
            yield return new WaitForSeconds(voice != null ? Mathf.Max(clipHold, voice.length) : clipHold);
            HideMessage();
            yield return PlayerCutscene.ZoomFov(view, originalFov, zoomTime);
            // Passes the final camera rotation to the movement controller so its look state
            // matches where the camera ended.
            yield return PlayerCutscene.SyncLook(session.Controller, view.transform.rotation, true);
        }
        finally
        {
            Finish();
        }
    }

    void ShowMessage(string text, AudioClip clip)
    {
        overlay?.Show(text);
        SoundManager.Play2D(clip, voiceVolume, 0f);
    }

    void HideMessage()
    {
        overlay?.Hide();
    }

    void Finish()
    {
        // After the first call clears session, any later call from OnDisable or the finally block
        // does nothing.
        if (session == null) return;
        if (view != null)
        {
            // Restores the FOV directly, because the sequence may have been interrupted mid-zoom.
            view.fieldOfView = originalFov;
            if (session.Controller != null)
                session.Controller.SetLookDirection(view.transform.rotation, true);
        }

        overlay?.Dispose();
        overlay = null;
        session.End();
        session = null;
        view = null;
    }

    void OnDisable()
    {
        // Stopping the coroutine first keeps the sequence from running on after Finish has ended
        // the session.
        StopAllCoroutines();
        Finish();
    }
}
