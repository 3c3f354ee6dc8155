/*
 * Shakes the player's view at random intervals while they are in the cave. CaveTransition calls
 * Initialize on entry, which caches the player's mode controller and head bob and starts the first
 * delay. Update counts down only during ordinary gameplay with a locked cursor and a focused
 * window. When the countdown reaches zero it plays an impact shake and picks the next wait.
 */
using UnityEngine;

/// <summary>Occasional view shakes while the player is standing inside the cave.</summary>
[DisallowMultipleComponent]
public sealed class CaveTremor : MonoBehaviour
{
    [InspectorName("Первая задержка (с)"), Min(0f)]
    public float firstDelay = 10f;
    [InspectorName("Интервал мин / макс (с)")] public Vector2 interval = new Vector2(2f, 7f);
    [InspectorName("Амплитуда толчка (м)"), Min(0f)] public float amplitude = 0.045f;
    [InspectorName("Длительность толчка (с)"), Min(0f)] public float duration = 0.26f;

    PlayerInteraction player;
    PlayerModeController modes;
    HeadBob headBob;
    float timeUntilTremor;

    public void Initialize(PlayerInteraction actor)
    {
        player = actor;
        modes = actor.GetComponent<PlayerModeController>();
        headBob = actor.GetComponent<HeadBob>();
        timeUntilTremor = Mathf.Max(0f, firstDelay);
    }

    void Update()
    {
        // Nothing runs before Initialize, and while any condition fails the timer pauses rather
        // than resets.
        if (player == null || !player.IsInsideCave || modes == null || modes.Mode != PlayerMode.Gameplay ||
            headBob == null || !headBob.isActiveAndEnabled || Cursor.lockState != CursorLockMode.Locked ||
            !Application.isFocused) return;

        timeUntilTremor -= Time.deltaTime;
        if (timeUntilTremor > 0f) return;
        headBob.PlayImpactShake(amplitude, duration);
        // The wait is drawn between max(0.1, x) and max(that, y) seconds: (2,7) gives 2–7 s, and
        // (0,0) gives a tremor every 0.1 s.
        float minimum = Mathf.Max(0.1f, interval.x);
        timeUntilTremor = Random.Range(minimum, Mathf.Max(minimum, interval.y));
    }
}
