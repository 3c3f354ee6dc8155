/*
 * Offsets the player camera's local position in LateUpdate, measured from the position captured in
 * Awake. The offset combines a walking bob, an idle breathing sway, a landing dip and an optional
 * decaying impact shake. Velocity comes from the Rigidbody, and grounding, sprint, walk speed and
 * input amount come from the FirstPersonController, whose Landed event is subscribed while
 * enabled. Step is raised each time the walking phase crosses a step boundary.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(FirstPersonController))]
[DefaultExecutionOrder(100)]
public sealed class HeadBob : MonoBehaviour
{
    /// <summary>
    /// Raised at most once per frame, when sin(phase) passes its lowest point.
    /// </summary>
    public event Action Step;

    [Header("Покачивание камеры")]
    [InspectorName("Камера")]
    [Tooltip("Можно оставить пустым: используется камера контроллера.")]
    public Camera targetCamera;

    [InspectorName("Вертикальная амплитуда (м)")]
    [Range(0f, 0.08f)] public float verticalAmplitude = 0.025f;
    [InspectorName("Боковая амплитуда (м)")]
    [Range(0f, 0.06f)] public float horizontalAmplitude = 0.015f;
    [InspectorName("Частота шагов при ходьбе")]
    [Range(0.3f, 3f)] public float stepFrequency = 1.3f;
    [InspectorName("Плавность")]
    [Range(1f, 20f)] public float smoothing = 7f;
    [InspectorName("Усиление при беге")]
    [Range(1f, 2f)] public float sprintAmplitude = 1.2f;
    [InspectorName("Вес шага")]
    [Range(0f, 2f)]
    [Tooltip("Дополнительная амплитуда ходьбы. 1 — прежний вариант, 1.35 — более ощутимые шаги скафандра.")]
    public float walkAmplitudeMultiplier = 1.35f;

    [Header("Дыхание при стоянии")]
    [InspectorName("Покачивание в покое")]
    public bool idleBreathing = true;
    [InspectorName("Амплитуда дыхания (м)")]
    [Range(0f, 0.03f)] public float idleVerticalAmplitude = 0.008f;
    [InspectorName("Боковое движение (м)")]
    [Range(0f, 0.02f)] public float idleHorizontalAmplitude = 0.004f;
    [InspectorName("Частота дыхания (циклов/с)")]
    [Range(0.1f, 0.6f)] public float breathingFrequency = 0.22f;

    [Header("Приземление")]
    [InspectorName("Сила проседания (м)")]
    [Range(0f, 0.15f)] public float landingDepth = 0.06f;
    [InspectorName("Длительность (с)")]
    [Min(0.1f)] public float landingDuration = 0.4f;
    [InspectorName("Скорость падения для максимального эффекта")]
    [Min(1f)] public float strongLandingSpeed = 6f;

    FirstPersonController controller;
    Rigidbody body;
    Vector3 restingPosition;
    Vector3 offset;
    /// <summary>
    /// Walking phase in radians, kept in [0, 4π) so the half-rate sideways sine stays continuous
    /// across the wrap.
    /// </summary>
    float phase;
    float breathingPhase;
    float landingTime;
    float landingStrength;
    float shakeAmplitude;
    float shakeDuration;
    float shakeElapsed;

    void Awake()
    {
        controller = GetComponent<FirstPersonController>();
        body = GetComponent<Rigidbody>();
        if (targetCamera == null) targetCamera = controller.playerCamera;
        if (targetCamera == null) targetCamera = GetComponentInChildren<Camera>();
        if (targetCamera == null)
        {
            Debug.LogWarning("Для покачивания нужна камера игрока.", this);
            enabled = false;
            return;
        }

        restingPosition = targetCamera.transform.localPosition;
    }

    void OnEnable()
    {
        if (controller != null) controller.Landed += OnLanded;
    }

    void OnLanded(float fallSpeed)
    {
        // Maps fall speed linearly from 1 (no dip) to strongLandingSpeed (full dip), clamped to
        // 0..1. With strongLandingSpeed 6, a 3.5 m/s landing gives (3.5 - 1) / 5 = 0.5. The 1.1
        // floor keeps the range non-empty.
        landingStrength = Mathf.InverseLerp(1f, Mathf.Max(1.1f, strongLandingSpeed), fallSpeed);
        landingTime = landingDuration;
    }

    /// <summary>
    /// Replaces any shake in progress rather than adding to it. Ignored while disabled or for
    /// non-positive amplitude or duration.
    /// </summary>
    public void PlayImpactShake(float amplitude, float duration)
    {
        if (!isActiveAndEnabled || amplitude <= 0f || duration <= 0f) return;
        shakeAmplitude = amplitude;
        shakeDuration = duration;
        shakeElapsed = 0f;
    }

    float UpdateImpactShake()
    {
        // Cancels the shake under the same conditions that stop bobbing: controller inactive,
        // cursor unlocked or window unfocused.
        if (!controller.isActiveAndEnabled ||
            Cursor.lockState != CursorLockMode.Locked ||
            !Application.isFocused)
        {
            shakeDuration = 0f;
        }

        if (shakeElapsed >= shakeDuration) return 0f;

        shakeElapsed = Mathf.Min(shakeElapsed + Time.deltaTime, shakeDuration);
        float t = shakeElapsed / shakeDuration;
        float decay = 1f - t;
        // Runs two sine cycles over the duration with a quadratic fade; at t = 0.125 the sine is 1
        // and decay is 0.875² ≈ 0.77 of the amplitude.
        return Mathf.Sin(t * 4f * Mathf.PI) * decay * decay * shakeAmplitude;
    }

    void LateUpdate()
    {
        if (targetCamera == null) return;

        Vector3 wanted = Vector3.zero;
        Vector3 velocity = body.linearVelocity;
        float horizontalSpeed = new Vector2(velocity.x, velocity.z).magnitude;
        bool canMove = controller.isActiveAndEnabled &&
                       controller.IsGrounded &&
                       Cursor.lockState == CursorLockMode.Locked &&
                       Application.isFocused;

        if (canMove &&
            controller.MovementInputAmount > 0.01f &&
            horizontalSpeed > 0.15f)
        {
            // Speed relative to walk speed, capped at 1.6 so faster movement raises the step rate;
            // for example, 3 m/s with walkSpeed 2 gives 1.5.
            float speedFactor = Mathf.Clamp(horizontalSpeed / Mathf.Max(0.1f, controller.walkSpeed), 0f, 1.6f);
            float previousPhase = phase;
            float advancedPhase = phase + Time.deltaTime * stepFrequency * speedFactor * Mathf.PI * 2f;
            // A step is counted whenever phase + π/2 crosses a multiple of 2π, which happens at
            // phase 3π/2, the bottom of each vertical dip.
            int previousStep = Mathf.FloorToInt((previousPhase + Mathf.PI / 2f) / (Mathf.PI * 2f));
            int currentStep = Mathf.FloorToInt((advancedPhase + Mathf.PI / 2f) / (Mathf.PI * 2f));
            if (previousStep != currentStep) Step?.Invoke();
            // 4π is a whole number of steps, so wrapping here does not change the step comparison
            // on the next frame.
            phase = Mathf.Repeat(advancedPhase, Mathf.PI * 4f);
            // The size of the bob is capped at 1 even though the rate factor may reach 1.6; only
            // the sprint multiplier pushes it higher.
            float amplitude = Mathf.Clamp01(speedFactor);
            if (controller.IsSprinting) amplitude *= sprintAmplitude;
            // Sideways sway runs at half the vertical rate, tracing a figure-eight with one side
            // swing per two steps.
            wanted = new Vector3(
                Mathf.Sin(phase * 0.5f) * horizontalAmplitude,
                Mathf.Sin(phase) * verticalAmplitude,
                0f) * (amplitude * walkAmplitudeMultiplier);
        }
        else if (canMove && idleBreathing &&
                 horizontalSpeed < 0.15f &&
                 controller.MovementInputAmount < 0.01f)
        {
            breathingPhase = Mathf.Repeat(breathingPhase +
                                          Time.deltaTime * breathingFrequency * Mathf.PI * 2f,
                                          Mathf.PI * 4f);
            wanted = new Vector3(
                Mathf.Sin(breathingPhase * 0.5f) * idleHorizontalAmplitude,
                Mathf.Sin(breathingPhase) * idleVerticalAmplitude,
                0f);
        }

        // Frame-rate-independent exponential smoothing: with smoothing 7 at 60 fps, each frame
        // closes about 11% of the gap.
        offset = Vector3.Lerp(offset, wanted, 1f - Mathf.Exp(-smoothing * Time.deltaTime));
        float landingOffset = 0f;
        if (landingTime > 0f)
        {
            landingTime = Mathf.Max(0f, landingTime - Time.deltaTime);
            // Half-sine dip that starts and ends at 0 and reaches full depth halfway through
            // landingDuration.
            float landingCurve = Mathf.Sin((1f - landingTime / Mathf.Max(0.1f, landingDuration)) * Mathf.PI);
            landingOffset = -landingCurve * landingDepth * landingStrength;
        }

        // Landing and shake are added vertically after smoothing, so they respond without lag.
        targetCamera.transform.localPosition = restingPosition + offset + Vector3.up * (landingOffset + UpdateImpactShake());
    }

    void OnDisable()
    {
        if (controller != null) controller.Landed -= OnLanded;
        // Puts the camera back at rest so disabling leaves no leftover offset.
        if (controller != null && targetCamera != null) targetCamera.transform.localPosition = restingPosition;
        offset = Vector3.zero;
        phase = 0f;
        breathingPhase = 0f;
        landingTime = 0f;
        shakeDuration = 0f;
    }
}
