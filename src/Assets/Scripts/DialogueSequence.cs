/*
 * Plays a list of lines as a cutscene. TryPlay enters cutscene mode at once, while
 * TryPlayAfterComputer first waits as long as the given computer stays busy. Play builds an
 * overlay, runs one blackout dip, shows each line with its voice, runs a second dip and calls
 * Finish(true). Finish, also reached with false through Cancel and OnDisable, clears the darkness,
 * disposes the overlay, ends the mode session and hands the result to the stored callback once.
 * OnGUI draws the shared darkness value on every GUI pass.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Разговор из нескольких реплик: затемнение, реплики поверх экрана с озвучкой,
/// затемнение обратно. Игрок на это время в катсцене.
/// </summary>
[DisallowMultipleComponent]
public sealed class DialogueSequence : MonoBehaviour
{
    [Serializable]
    public sealed class Line
    {
        [InspectorName("Говорящий")] public string speaker;
        [InspectorName("Текст"), TextArea] public string text;
        [InspectorName("Озвучка")] public AudioClip voice;
        [InspectorName("Длительность (с)"), Min(0.5f)] public float duration = 3f;
    }

    [InspectorName("Реплики")] public Line[] lines;
    [InspectorName("Время затемнения (с)"), Min(0.1f)] public float fadeDuration = 0.65f;

    PlayerModeController.Session session;
    CutsceneMessageOverlay overlay;
    Action<bool> finished;
    bool queued;
    float darkness;

    bool HasLines => lines != null && lines.Length > 0;

    public bool TryPlay(PlayerInteraction actor, Action<bool> finished)
    {
        // Only one run at a time: a call is refused while a session is open, while a run waits for
        // a computer, or when there are no lines. On refusal, finished is left untouched.
        if (session != null || queued || !HasLines) return false;
        if (!PlayerModeController.TryEnter(actor, this, PlayerMode.Cutscene, out session)) return false;
        this.finished = finished;
        StartCoroutine(Play(actor));
        return true;
    }

    public bool TryPlayAfterComputer(BaseComputer computer, Action<bool> finished)
    {
        PlayerInteraction actor = computer != null ? computer.CurrentPlayer : null;
        if (actor == null || session != null || queued || !HasLines) return false;
        // Set before the coroutine starts, so further TryPlay or TryPlayAfterComputer calls are
        // refused while it waits.
        queued = true;
        this.finished = finished;
        StartCoroutine(PlayAfterComputer(computer, actor));
        return true;
    }

    IEnumerator PlayAfterComputer(BaseComputer computer, PlayerInteraction actor)
    {
        // Пока компьютер открыт, игрок занят его сессией.
        while (computer != null && computer.IsBusy) yield return null;
        queued = false;
        if (actor == null || !PlayerModeController.TryEnter(actor, this, PlayerMode.Cutscene, out session))
        {
            // The caller still hears of the failure, because the callback gets false.
            Finish(false);
            yield break;
        }
        yield return Play(actor);
    }

    IEnumerator Play(PlayerInteraction actor)
    {
        overlay = new CutsceneMessageOverlay(actor);
        yield return Blackout();
        foreach (Line line in lines)
        {
            if (line == null) continue;
            overlay.Show(string.IsNullOrEmpty(line.speaker) ? line.text : line.speaker + ": " + line.text);
            SoundManager.Play2D(line.voice);
            // Waits the longer of duration and the voice: duration 3 with a 4.2 s voice waits 4.2
            // s; without a voice it waits 3 s.
            yield return new WaitForSeconds(line.voice != null ? Mathf.Max(line.duration, line.voice.length) : line.duration);
            overlay.Hide();
        }
        yield return Blackout();
        Finish(true);
    }

    // Затемнение и возврат к изображению за fadeDuration в каждую сторону.
    IEnumerator Blackout()
    {
        // Keeps the 0.1 s floor for values set from code too, which the Min attribute does not
        // clamp.
        float duration = Mathf.Max(0.1f, fadeDuration);
        for (float elapsed = 0f; elapsed < duration * 2f; elapsed += Time.deltaTime)
        {
            // PingPong rises from 0 to 1 over the first duration and falls back over the second.
            // With 0.65 s the screen is fully dark at 0.65 s and clear again at 1.3 s, so each
            // call is one full dip.
            darkness = Mathf.SmoothStep(0f, 1f, Mathf.PingPong(elapsed / duration, 1f));
            yield return null;
        }
        darkness = 0f;
    }

    public void Cancel()
    {
        // Idle objects return here, so disabling one never fires a callback.
        if (session == null && !queued) return;
        StopAllCoroutines();
        queued = false;
        Finish(false);
    }

    void Finish(bool completed)
    {
        darkness = 0f;
        overlay?.Dispose();
        overlay = null;
        session?.End();
        session = null;
        // The session is cleared and the callback detached before it runs, so it fires once and
        // may start a new play straight away.
        Action<bool> callback = finished;
        finished = null;
        callback?.Invoke(completed);
    }

    void OnGUI() => PlayerCutscene.DrawBlackout(darkness);

    void OnDisable() => Cancel();
}
