/*
 * Drives a first-person rigidbody body. Update reads keyboard and mouse into a movement vector, a
 * sprint flag, time-stamped jump and dash presses, and yaw and pitch angles. FixedUpdate turns
 * those into physics in a fixed order: it checks for a fall below the spawn point, probes the
 * ground, reports landings, and runs movement, jump and pack dash on one shared velocity copy. It
 * then writes that velocity back and adds the character's own downward acceleration. LateUpdate
 * aims the camera. Sibling PlayerInteraction and SuitResources components scale speeds, gate
 * sprint and jumps, and pay oxygen costs, with null checks where they may be absent.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Whole-body character controller. The camera is a child eye pivot, so pitch is
/// camera-only and yaw/collision are applied to the body (no mid-air head snapping).
/// Uses ForceMode.Acceleration with damping disabled so the lunar airborne speed is
/// predictable instead of depending on the scene's default linear damping.
/// </summary>
[RequireComponent(typeof(Rigidbody), typeof(CapsuleCollider))]
[DisallowMultipleComponent]
public sealed class FirstPersonController : MonoBehaviour
{
    [Header("Камера")]
    [InspectorName("Камера игрока")]
    [Tooltip("Дочерняя камера на высоте глаз.")]
    public Camera playerCamera;
    /// <summary>
    /// Multiplies the raw per-frame mouse delta into degrees; for example, a 10-pixel move at 0.1
    /// turns 1 degree.
    /// </summary>
    [InspectorName("Чувствительность мыши")][Range(0.02f, 0.5f)] public float mouseSensitivity = 0.1f;
    /// <summary>
    /// Clamps pitch symmetrically, so with 85 the view goes from -85 (up) to +85 (down).
    /// </summary>
    [InspectorName("Предел взгляда вверх и вниз")][Range(30f, 89f)] public float lookLimit = 85f;
    [InspectorName("Показывать прицел")] public bool showCrosshair = true;

    [Header("Движение")]
    [InspectorName("Скорость ходьбы (м/с)")][Min(0.1f)] public float walkSpeed = 2.0f;
    [InspectorName("Скорость бега (м/с)")][Min(0.1f)] public float sprintSpeed = 3.2f;
    /// <summary>
    /// Used as m/s² in MoveTowards per physics step; with a 0.02 s step, 7 adds 0.14 m/s per step,
    /// so reaching 2 m/s takes about 0.29 s.
    /// </summary>
    [InspectorName("Ускорение на земле")][Min(0.1f)] public float groundAcceleration = 7f;
    /// <summary>
    /// Replaces groundAcceleration on any step where there is no movement input.
    /// </summary>
    [InspectorName("Торможение на земле")][Min(0.1f)] public float groundBraking = 10f;
    /// <summary>
    /// Applies only while there is input in the air; with no input, horizontal momentum is kept
    /// unchanged.
    /// </summary>
    [InspectorName("Управление в воздухе")][Min(0f)] public float airAcceleration = 0.8f;

    [Header("Лунный прыжок")]
    [InspectorName("Сила гравитации (м/с²)")]
    [Min(0.1f)]
    [Tooltip("Действует только на игрока. Для лунной гравитации — 1.62; глобальная Physics.gravity не меняется.")]
    public float gravity = 1.62f;   // only this character; global Physics.gravity untouched
    /// <summary>
    /// Sets the launch speed as sqrt(2·g·h); with 1.62 and 1.8 that gives about 2.41 m/s.
    /// </summary>
    [InspectorName("Высота прыжка (м)")][Min(0.1f)] public float jumpHeight = 1.8f;
    /// <summary>
    /// Jumping needs both this window since last grounded and the jumpBuffer window since the press
    /// to be open in the same physics step.
    /// </summary>
    [InspectorName("Допуск прыжка после края (с)")][Range(0f, 0.3f)] public float coyoteTime = 0.12f;
    [InspectorName("Буфер нажатия прыжка (с)")][Range(0f, 0.3f)] public float jumpBuffer = 0.15f;

    [Header("Поверхность")]
    [InspectorName("Слои земли")]
    [Tooltip("Слои поверхностей, на которых разрешён прыжок. Сам игрок исключается автоматически.")]
    public LayerMask groundLayers = ~0;
    /// <summary>
    /// Compared as a cosine against hit.normal.y; 50° gives about 0.643, and steeper normals do not
    /// count as ground.
    /// </summary>
    [InspectorName("Максимальный склон (градусы)")][Range(0f, 75f)] public float maxSlope = 50f;
    [InspectorName("Дальность проверки земли (м)")][Range(0.02f, 0.3f)] public float groundDistance = 0.1f;

    [Header("Возврат после падения")]
    [InspectorName("Возвращать под картой")] public bool respawnBelowMap = true;
    /// <summary>
    /// Measured from spawnPosition.y; a spawn at y = 10 triggers a return once the body drops below
    /// y = -25.
    /// </summary>
    [InspectorName("Глубина падения от старта (м)")][Min(5f)] public float fallDepth = 35f;

    /// <summary>
    /// Ranges from 0 to 1 because Update clamps the movement vector's length.
    /// </summary>
    public float MovementInputAmount => movement.magnitude;
    public bool IsGrounded { get; private set; }
    public bool IsSprinting { get; private set; }
    public event System.Action Jumped;
    public event System.Action PackImpulseFired;
    /// <summary>
    /// Receives the peak downward speed reached during the airborne stretch that just ended.
    /// </summary>
    public event System.Action<float> Landed;

    Rigidbody body;
    SuitResources suitResources;
    PlayerInteraction interaction;
    PauseMenu pauseMenu;
    CapsuleCollider capsule;
    /// <summary>
    /// Reused by the non-allocating sphere cast; hits beyond 32 are dropped.
    /// </summary>
    readonly RaycastHit[] groundHits = new RaycastHit[32];
    Vector2 movement;
    bool sprint;
    /// <summary>
    /// The press and grounded times start at negative infinity, so Time.time minus any of them is
    /// infinite and no buffer or coyote window is open.
    /// </summary>
    float yaw, pitch, jumpPressedAt = float.NegativeInfinity, dashPressedAt = float.NegativeInfinity, lastGroundedAt = float.NegativeInfinity;
    float ignoreGroundUntil;
    /// <summary>
    /// jumpInProgress suppresses ground checks while rising. The two pack flags allow one mid-air
    /// impulse and one dash each per airborne stretch, and both are cleared on grounding.
    /// </summary>
    bool jumpInProgress, packImpulseUsed, packDashUsed;
    Vector3 groundNormal = Vector3.up;
    bool wasGrounded;
    /// <summary>
    /// Holds the largest downward speed seen while airborne; it is reset on landing.
    /// </summary>
    float fallingSpeed;
    Vector3 spawnPosition;

    void Awake()
    {
        // Guarantees a PlayerModeController exists on the same object.
        if (!TryGetComponent(out PlayerModeController _))
            gameObject.AddComponent<PlayerModeController>();
        body = GetComponent<Rigidbody>();
        suitResources = GetComponent<SuitResources>();
        interaction = GetComponent<PlayerInteraction>();
        pauseMenu = GetComponent<PauseMenu>();
        capsule = GetComponent<CapsuleCollider>();
        if (playerCamera == null) playerCamera = GetComponentInChildren<Camera>();
        if (playerCamera == null)
        {
            Debug.LogError("Контроллеру нужна дочерняя камера. Назначь её в Inspector.", this);
            // A disabled controller gets no Update or FixedUpdate, so the player cannot move at
            // all.
            enabled = false;
            return;
        }
        // Gravity is applied manually in FixedUpdate so the global Physics.gravity stays
        // untouched.
        body.useGravity = false;
        body.isKinematic = false;
        // Physics cannot tip the capsule; yaw is applied only through MoveRotation and
        // SetLookDirection.
        body.constraints = RigidbodyConstraints.FreezeRotation;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        body.linearDamping = 0f;
        body.angularDamping = 0f;
        // Seeding yaw from the body keeps the first MoveRotation from snapping the player to yaw
        // 0.
        yaw = body.rotation.eulerAngles.y;
        // Serves as the fall-return point until SetSpawnPosition replaces it.
        spawnPosition = body.position;
    }

    void OnEnable() => CaptureCursor();

    void Update()
    {
        Keyboard keyboard = Keyboard.current;
        Mouse mouse = Mouse.current;
        // Escape releases the cursor here only when there is no PauseMenu. A click recaptures it
        // unless the game is paused or unfocused.
        if (pauseMenu == null && keyboard is not null && keyboard.escapeKey.wasPressedThisFrame)
            ReleaseCursor();
        else if ((pauseMenu == null || !pauseMenu.IsPaused)
                 && mouse is not null && mouse.leftButton.wasPressedThisFrame && Application.isFocused)
            CaptureCursor();

        // Without a locked cursor, input is cleared every frame, so held keys or buffered presses
        // cannot keep driving the body.
        if (Cursor.lockState != CursorLockMode.Locked || !Application.isFocused)
        {
            ClearInput();
            return;
        }

        movement = Vector2.zero;
        if (keyboard is not null)
        {
            // Opposite keys cancel out; holding D and A together gives x = 0.
            movement.x = (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed ? 1 : 0)
                       - (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed ? 1 : 0);
            movement.y = (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed ? 1 : 0)
                       - (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed ? 1 : 0);
            // Diagonal input (1, 1) has length 1.414 and is scaled to about (0.707, 0.707), so
            // diagonal movement is not faster.
            movement = Vector2.ClampMagnitude(movement, 1f);
            sprint = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
            // Holding Shift on the ground means sprint; only a fresh Shift press while airborne is
            // recorded as a dash request.
            if (!IsGrounded && (keyboard.leftShiftKey.wasPressedThisFrame || keyboard.rightShiftKey.wasPressedThisFrame))
                dashPressedAt = Time.time;
            // Stored as a time rather than a flag so a physics step up to jumpBuffer seconds later
            // can still consume the press.
            if (keyboard.spaceKey.wasPressedThisFrame) jumpPressedAt = Time.time;
        }
        if (mouse is not null)
        {
            Vector2 lookDelta = mouse.delta.ReadValue() * mouseSensitivity;
            // The delta is passed through PlayerInteraction.ApplyLookLoad before it turns the
            // view.
            if (interaction != null && interaction.isActiveAndEnabled)
                lookDelta = interaction.ApplyLookLoad(lookDelta, Time.deltaTime);
            // Repeat keeps yaw within 0–360; for example, 359.5 + 1 becomes 0.5.
            yaw = Mathf.Repeat(yaw + lookDelta.x, 360f);
            // Subtracted because moving the mouse up should look up, which is a negative Euler x.
            pitch = Mathf.Clamp(pitch - lookDelta.y, -lookLimit, lookLimit);
        }
    }

    void FixedUpdate()
    {
        // A respawn skips the rest of the step so the reset velocity is not overwritten.
        if (ReturnAfterFall()) return;
        CheckGround();
        if (!IsGrounded)
            fallingSpeed = Mathf.Max(fallingSpeed, -body.linearVelocity.y);
        else if (!wasGrounded)
        {
            // Fires once, on the first grounded step after being airborne, and only if some
            // downward speed was recorded.
            if (fallingSpeed > 0f) Landed?.Invoke(fallingSpeed);
            fallingSpeed = 0f;
        }
        wasGrounded = IsGrounded;
        // Each grounded step refreshes the coyote timestamp and restores both pack charges.
        if (IsGrounded)
        {
            lastGroundedAt = Time.time;
            packImpulseUsed = false;
            packDashUsed = false;
        }

        // A missing SuitResources counts as oxygen always available.
        bool oxygenAvailable = suitResources == null || suitResources.HasOxygen;
        Vector3 velocity = body.linearVelocity;
        // The order matters. Grounded movement overwrites velocity.y with a slope bias, so the
        // jump must run afterwards to set its vertical speed, and the dash last replaces
        // horizontal speed.
        UpdateMovement(ref velocity, oxygenAvailable);
        UpdateJump(ref velocity, oxygenAvailable);
        UpdatePackDash(ref velocity);
        body.linearVelocity = velocity;
        // Player gravity; global Physics.gravity stays untouched.
        body.AddForce(Vector3.down * Mathf.Max(0.1f, gravity), ForceMode.Acceleration);
        // The body turns only around Y; pitch is applied to the camera alone in LateUpdate.
        body.MoveRotation(Quaternion.Euler(0f, yaw, 0f));
    }

    /// <summary>Возвращает игрока на старт при падении под карту, без изменения мира.</summary>
    bool ReturnAfterFall()
    {
        // Triggers only when enabled and the body is more than fallDepth below the spawn height.
        if (!respawnBelowMap || body.position.y >= spawnPosition.y - fallDepth) return false;
        // The held item is dropped before teleporting.
        if (interaction != null) interaction.DropItem(false);
        body.position = spawnPosition;
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        // Clearing the timestamps and flags prevents a buffered jump, a coyote jump or a Landed
        // event from firing right after the teleport.
        lastGroundedAt = jumpPressedAt = dashPressedAt = float.NegativeInfinity;
        // The ground probe is skipped briefly after the teleport.
        ignoreGroundUntil = Time.time + 0.1f;
        jumpInProgress = packImpulseUsed = packDashUsed = false;
        IsSprinting = IsGrounded = wasGrounded = false;
        fallingSpeed = 0f;
        return true;
    }

    void UpdateMovement(ref Vector3 velocity, bool oxygenAvailable)
    {
        // Input is rotated by yaw into world space, so W moves along the body's facing.
        Vector3 desired = Quaternion.Euler(0f, yaw, 0f) * new Vector3(movement.x, 0f, movement.y);
        IsSprinting = sprint && movement.sqrMagnitude > 0f && oxygenAvailable
                      && (interaction == null || interaction.CanSprint);
        // For example, a sprint of 3.2 m/s with a MoveFactor of 0.5 gives 1.6 m/s.
        float speed = (IsSprinting ? sprintSpeed : walkSpeed) * (interaction != null ? interaction.MoveFactor : 1f);
        // Reached only when SuitResources exists, because oxygenAvailable is true without it.
        if (!oxygenAvailable) speed *= suitResources.exhaustedSpeed;
        if (IsGrounded)
        {
            // The target follows the slope plane with magnitude speed × input length; with no
            // input, normalized zero stays zero, so the target is a stop.
            Vector3 targetVelocity = Vector3.ProjectOnPlane(desired, groundNormal).normalized * (speed * movement.magnitude);
            Vector3 currentPlanar = Vector3.ProjectOnPlane(velocity, groundNormal);
            float acceleration = movement.sqrMagnitude > 0f ? groundAcceleration : groundBraking;
            // Velocity moves toward the target by at most acceleration × step; a 0.5 m/s gap at
            // 0.14 m/s per step closes in 4 steps.
            currentPlanar = Vector3.MoveTowards(currentPlanar, targetVelocity, acceleration * Time.fixedDeltaTime);
            // Small downward bias helps traction on moderate slopes.
            velocity = currentPlanar - groundNormal * 0.3f;
        }
        else if (movement.sqrMagnitude > 0f)
        {
            // In the air only X and Z are steered; vertical speed is left to gravity and jumps.
            Vector3 planar = new Vector3(velocity.x, 0f, velocity.z);
            planar = Vector3.MoveTowards(planar, desired * speed, airAcceleration * Time.fixedDeltaTime);
            velocity.x = planar.x;
            velocity.z = planar.z;
        }
    }

    void UpdateJump(ref Vector3 velocity, bool oxygenAvailable)
    {
        // A pack counts only when the interaction component is active and reports it ready.
        JumpPack pack = interaction != null && interaction.isActiveAndEnabled && interaction.PackReady
                        ? interaction.EquippedPack : null;
        bool gearAllows = interaction == null || interaction.CanJump;
        // A ground jump needs oxygen, gear permission, a recent press and a recent grounded time.
        if (oxygenAvailable && gearAllows
            && Time.time - jumpPressedAt <= jumpBuffer && Time.time - lastGroundedAt <= coyoteTime)
        {
            float jumpFactor = interaction != null ? interaction.JumpFactor : 1f;
            // A pack can raise the jump height but never lower it below jumpHeight.
            float maxHeight = pack != null ? Mathf.Max(jumpHeight, pack.jumpHeight) : jumpHeight;
            // Height scales linearly with JumpFactor; for example, 0.5 halves the peak height.
            velocity.y = Mathf.Sqrt(2f * Mathf.Max(0.1f, gravity) * Mathf.Max(0.1f, maxHeight) * jumpFactor);
            if (suitResources != null) suitResources.SpendJumpOxygen();
            // Consuming both the press and the coyote time stops the next physics step from
            // jumping again.
            jumpPressedAt = lastGroundedAt = float.NegativeInfinity;
            // Skipping the ground probe for 0.15 s keeps the sphere cast from still touching the
            // floor at takeoff and cancelling the jump.
            ignoreGroundUntil = Time.time + 0.15f;
            jumpInProgress = true;
            IsGrounded = false;
            Jumped?.Invoke();
        }
        else if (pack != null && gearAllows && !IsGrounded && !packImpulseUsed && Time.time - jumpPressedAt <= jumpBuffer)
        {
            // The press is consumed whether or not oxygen suffices, so the warning appears once
            // per press.
            jumpPressedAt = float.NegativeInfinity;
            float cost = Mathf.Max(1f, pack.oxygenCost);
            // The full reserve must remain after paying the cost; for example, a cost of 5 with a
            // reserve of 20 needs at least 25 oxygen, but only 5 is spent.
            if (suitResources != null && suitResources.oxygen.Current >= cost + Mathf.Max(0f, pack.oxygenReserve)
                && suitResources.oxygen.TrySpend(cost))
            {
                packImpulseUsed = true;
                lastGroundedAt = float.NegativeInfinity;
                ignoreGroundUntil = Time.time + 0.15f;
                jumpInProgress = true;
                // Max keeps the impulse from slowing a faster rise. Scaling by sqrt(JumpFactor)
                // makes the height gain scale linearly with that factor.
                velocity.y = Mathf.Max(velocity.y, pack.boostSpeed * Mathf.Sqrt(interaction.JumpFactor));
                PackImpulseFired?.Invoke();
            }
            else interaction.ShowMessage("Мало кислорода для импульса. Сохраняю резерв дыхания");
        }
    }

    void UpdatePackDash(ref Vector3 velocity)
    {
        // A dash request expires after the same jumpBuffer window used for jumps.
        if (Time.time - dashPressedAt > jumpBuffer) return;
        // The request is consumed before the checks, so a refused dash is not retried on later
        // steps.
        dashPressedAt = float.NegativeInfinity;
        if (IsGrounded || packDashUsed || interaction == null || !interaction.isActiveAndEnabled
            || !interaction.PackReady || !interaction.CanJump) return;
        JumpPack pack = interaction.EquippedPack;
        // Unlike the impulse cost, the dash cost may be zero.
        float cost = Mathf.Max(0f, pack.dashOxygenCost);
        // Without SuitResources no dash happens; the player only sees the message.
        if (suitResources == null || suitResources.oxygen.Current < cost + Mathf.Max(0f, pack.oxygenReserve)
            || !suitResources.oxygen.TrySpend(cost))
        {
            interaction.ShowMessage("Мало кислорода для рывка. Сохраняю резерв дыхания");
            return;
        }
        Vector3 input = new Vector3(movement.x, 0f, movement.y);
        // With no directional input, the dash goes straight ahead.
        if (input.sqrMagnitude == 0f) input = Vector3.forward;
        input = Quaternion.Euler(0f, yaw, 0f) * input.normalized;
        // A pack dash replaces momentum rather than stacking it with normal speed.
        velocity.x = input.x * pack.dashSpeed;
        velocity.z = input.z * pack.dashSpeed;
        packDashUsed = true;
        PackImpulseFired?.Invoke();
    }

    void CheckGround()
    {
        // Both values reset every step, so any early return leaves the player ungrounded on a flat
        // normal.
        IsGrounded = false;
        groundNormal = Vector3.up;
        // Пока тело после прыжка ещё поднимается, землю не проверяем: иначе касание
        // сразу после старта давало бы ложное IsGrounded.
        if (body.linearVelocity.y <= 0f)
            jumpInProgress = false;
        if (Time.time < ignoreGroundUntil || jumpInProgress && body.linearVelocity.y > 0f) return;
        // The probe sphere is 10% narrower than the capsule so that walls touching its sides do
        // not register as ground.
        float proxyRadius = capsule.radius * 0.9f;
        // This point is the centre of the capsule's bottom hemisphere.
        Vector3 proxyCenter = body.position + capsule.center
                              + Vector3.down * (capsule.height * 0.5f - capsule.radius);
        // The distance covers the 0.05 start offset, the gap left by the narrower sphere, and the
        // allowed ground distance; for example, a radius of 0.5 with the default 0.1 gives 0.05 +
        // 0.05 + 0.1 = 0.2.
        float castDistance = 0.05f + (capsule.radius - proxyRadius) + groundDistance;
        int count = Physics.SphereCastNonAlloc(
            proxyCenter + Vector3.up * 0.05f, proxyRadius, Vector3.down,
            groundHits, castDistance, groundLayers, QueryTriggerInteraction.Ignore);
        float closest = float.PositiveInfinity;
        float minGroundCos = Mathf.Cos(maxSlope * Mathf.Deg2Rad);
        for (int index = 0; index < count; index++)
        {
            RaycastHit hit = groundHits[index];
            // Hits on the player's own body, surfaces steeper than maxSlope, and anything farther
            // than the best hit so far are skipped.
            if (hit.collider.attachedRigidbody == body || hit.normal.y < minGroundCos || hit.distance >= closest)
                continue;
            // The carried item is ignored, so the player cannot stand on what they are holding.
            if (interaction != null && interaction.HeldItem != null
                && hit.collider.attachedRigidbody == interaction.HeldItem.Body)
                continue;
            closest = hit.distance;
            groundNormal = hit.normal;
            IsGrounded = true;
        }
    }

    /// <summary>
    /// Runs after Update each frame, so the camera uses the latest yaw and pitch even between
    /// physics steps.
    /// </summary>
    void LateUpdate() { if (playerCamera != null) playerCamera.transform.rotation = Quaternion.Euler(pitch, yaw, 0f); }

    /// <param name="usePitch">false — только yaw; true — также наклон взгляда из rotation.</param>
    public void SetLookDirection(Quaternion rotation, bool usePitch = false)
    {
        // The body rotation is yaw-only; pitch stays on the camera.
        yaw = rotation.eulerAngles.y;
        // DeltaAngle turns 350° into -10° before clamping, so looking slightly up is preserved.
        pitch = usePitch ? Mathf.Clamp(Mathf.DeltaAngle(0f, rotation.eulerAngles.x), -lookLimit, lookLimit) : 0f;
        // Sets the body rotation directly so the new facing applies immediately, not at the next
        // MoveRotation.
        body.rotation = Quaternion.Euler(0f, yaw, 0f);
        if (playerCamera != null) playerCamera.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
    }

    /// <summary>Устанавливает место возврата, например после загрузки сохранения.</summary>
    public void SetSpawnPosition(Vector3 position) => spawnPosition = position;

    void ClearInput()
    {
        // Clears movement, sprint and buffered presses, but leaves the view angles as they are.
        movement = Vector2.zero;
        sprint = false;
        jumpPressedAt = dashPressedAt = float.NegativeInfinity;
    }
    /// <summary>
    /// Locks the cursor only in play mode while the window has focus.
    /// </summary>
    void CaptureCursor() { if (Application.isPlaying && Application.isFocused) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; } }
    void ReleaseCursor() { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; ClearInput(); }
    /// <summary>
    /// Losing focus releases the cursor, which also clears all held input.
    /// </summary>
    void OnApplicationFocus(bool focused) { if (!focused) ReleaseCursor(); }
    void OnDisable() => ReleaseCursor();
}
