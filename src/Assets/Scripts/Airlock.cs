/*
 * Runs a blacked-out transition for the player as a coroutine. A public entry point (Enter, Exit
 * or PerformAction) checks its guards, then a coroutine takes a cutscene session from
 * PlayerModeController, fades darkness up, plays an optional sound and waits out its length, does
 * its work while the screen is fully black, fades back down and ends the session. The
 * transitioning flag is set only after the session is granted and cleared after it ends, so calls
 * made while a transition runs are ignored. Fade writes the darkness value and OnGUI draws it on
 * every GUI pass.
 */
using System.Collections;
using UnityEngine;

// Дверь с затемнением между поверхностью и базой.
public sealed class Airlock : MonoBehaviour
{
    [InspectorName("Громкость звука")]
    [Range(0f, 1f)]
    public float soundVolume = 0.5f;
    [InspectorName("Время затемнения")]
    [Min(0.1f)]
    public float fadeDuration = 0.7f;
    [InspectorName("Питание базы включено")]
    public bool powerOn;
    [InspectorName("Точка внутри")]
    public Transform insidePoint;
    [InspectorName("Точка снаружи")]
    public Transform outsidePoint;
    [InspectorName("Звук шлюза")]
    public AudioClip airlockSound;
    [InspectorName("Музыкальный менеджер")]
    public MusicManager musicManager;
    /// <summary>
    /// Checked by both StartTransition and PerformAction, so a move and an action can never overlap
    /// on one airlock.
    /// </summary>
    bool transitioning;
    /// <summary>
    /// Blackout opacity from 0 (clear) to 1 (black); only Fade writes it.
    /// </summary>
    float darkness;

    public void Enter(PlayerInteraction actor)
    {
        StartTransition(actor, true);
    }

    public void Exit(PlayerInteraction actor)
    {
        StartTransition(actor, false);
    }

    public void SetPower(bool active)
    {
        // In this class only StartTransition reads powerOn; PerformAction runs whether or not
        // there is power. BaseComputer and BaseGeneratorRefill also read the field directly.
        powerOn = active;
    }

    // Общий параметризованный фейд-шаг: та же затемняющая шторка, любой звук и действие между
    // двумя половинами.
    public void PerformAction(PlayerInteraction actor, AudioClip sound, System.Action action, System.Func<IEnumerator> afterFade = null)
    {
        if (transitioning || actor == null) return;
        StartCoroutine(ActionTransition(actor, sound, action, afterFade));
    }

    IEnumerator ActionTransition(PlayerInteraction actor, AudioClip sound, System.Action action, System.Func<IEnumerator> afterFade)
    {
        // If the session is refused, the coroutine stops before transitioning is set, so nothing
        // changes.
        if (!PlayerModeController.TryEnter(actor, this, PlayerMode.Cutscene, out PlayerModeController.Session session, afterFade != null)) yield break;
        transitioning = true;
        // Music is left alone here, unlike in Transition, because fadeMusic is false.
        yield return Fade(0f, 1f, false);
        if (sound != null)
        {
            SoundManager.Play2D(sound, soundVolume);
            yield return new WaitForSeconds(sound.length);
        }
        // The action runs at full darkness, after any sound has finished.
        action?.Invoke();
        yield return Fade(1f, 0f, false);
        // afterFade — игрок остаётся в Cutscene, пока сцена не отпустит ход.
        if (afterFade != null) yield return afterFade();
        // The session ends only after afterFade completes, and transitioning is cleared last.
        session.End();
        transitioning = false;
    }

    void StartTransition(PlayerInteraction actor, bool entering)
    {
        // The checks run in order and the first one that fails shows its message and stops. For
        // example, an unpowered airlock reports that first, even when the player is also holding
        // an item.
        if (transitioning || actor == null) return;
        if (!powerOn) { actor.ShowMessage("Шлюз обесточен"); return; }
        if (entering && insidePoint == null) { actor.ShowMessage("Точка входа не настроена"); return; }
        if (!entering && outsidePoint == null) { actor.ShowMessage("Точка выхода не настроена"); return; }
        if (actor.HeldItem != null) { actor.ShowMessage(entering ? "Положи предмет перед входом" : "Положи предмет перед выходом"); return; }
        if (entering && actor.EquippedPack != null)
        {
            actor.ShowMessage("Сними ранец перед входом в базу — клавиша G");
            return;
        }
        StartCoroutine(Transition(actor, entering));
    }

    IEnumerator Transition(PlayerInteraction actor, bool entering)
    {
        if (!PlayerModeController.TryEnter(actor, this, PlayerMode.Cutscene, out PlayerModeController.Session session, true)) yield break;
        transitioning = true;
        yield return Fade(0f, 1f);
        // Music pauses only once the screen is fully black, and resumes after the session has
        // ended.
        if (musicManager != null) musicManager.PauseForAirlock();
        if (airlockSound != null)
        {
            SoundManager.Play2D(airlockSound, soundVolume);
            yield return new WaitForSeconds(airlockSound.length);
        }
        Transform destination = entering ? insidePoint : outsidePoint;
        // If there is no Body, the position stays the same, but the look is still synced and the
        // inside/outside state still changes.
        if (session.Body != null) session.Body.position = destination.position;
        // Тело следует за точкой входа, но игрок не должен сохранять прежний наклон и курс.
        yield return PlayerCutscene.SyncLook(session.Controller, destination.rotation, false);
        // The inside/outside state changes while the screen is still black.
        actor.SetInsideBase(entering);
        yield return Fade(1f, 0f);
        session.End();
        transitioning = false;
        if (musicManager != null)
        {
            if (entering) musicManager.ResumeBase();
            else musicManager.ResumeSurface();
        }
    }

    IEnumerator Fade(float from, float to, bool fadeMusic = true)
    {
        float elapsed = 0f;
        // A value set from code can go below the inspector minimum, so the duration is clamped
        // again here. With 0.7 s at 60 fps the fade takes about 42 frames.
        float safeDuration = Mathf.Max(0.1f, fadeDuration);
        while (elapsed < safeDuration)
        {
            elapsed += Time.deltaTime;
            darkness = Mathf.Lerp(from, to, elapsed / safeDuration);
            // The music fade follows darkness only on fade-to-black with fadeMusic set. For
            // example, halfway through the fade it receives 0.5.
            if (fadeMusic && to > from && musicManager != null)
                musicManager.SetTransitionFade(darkness);
            yield return null;
        }
        // Lerp already clamps once elapsed overshoots, but this assignment guarantees the exact
        // end value.
        darkness = to;
    }

    void OnGUI() => PlayerCutscene.DrawBlackout(darkness);
}
