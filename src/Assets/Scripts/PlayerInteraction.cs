/*
 * Lets the first-person player aim at, pick up, carry, activate, drop and throw physics objects,
 * and scales movement, look speed, sprinting and jumping by the load carried. Each Update casts a
 * ray from the view camera to choose the nearest interactable, then reads the G, F, E and
 * left-mouse inputs. FixedUpdate pulls the held rigidbody toward a point in front of the camera
 * with a damped spring. TryPickup saves the item's rigidbody settings into fields that DropItem
 * restores, so one item is held at a time. Jump-pack handling goes through a PackEquipment helper,
 * and its removal state blocks input and pickup.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

[DisallowMultipleComponent]
[RequireComponent(typeof(FirstPersonController))]
[DefaultExecutionOrder(50)]
public sealed class PlayerInteraction : MonoBehaviour
{
    [Header("Взаимодействие")]
    [InspectorName("Дальность действия (м)")]
    [Min(0.5f)] public float reach = 3.2f;
    [InspectorName("Камера")]
    public Camera viewCamera;
    [InspectorName("Слои взаимодействия")]
    public LayerMask interactionLayers = ~0;

    [Header("Удержание")]
    [InspectorName("Положение перед камерой")]
    [Tooltip("X — вправо, Y — вверх, Z — вперёд, в метрах.")]
    public Vector3 holdOffset = new Vector3(0.25f, -0.25f, 1.3f);
    [InspectorName("Сила удержания")]
    [Min(1f)] public float holdStrength = 65f;
    [InspectorName("Гашение колебаний")]
    [Min(1f)] public float holdDamping = 14f;
    [InspectorName("Предельное ускорение удержания")]
    [Min(1f)] public float maxHoldAcceleration = 80f;
    [InspectorName("Дистанция потери захвата")]
    [Min(1f)] public float breakDistance = 4f;

    [Header("Масса и ограничения")]
    [InspectorName("Лёгкий предмет (кг)")]
    [Min(0f)] public float lightMass = 2f;
    [InspectorName("Тяжёлый предмет (кг)")]
    [Min(1f)] public float heavyMass = 40f;
    [InspectorName("Максимальная масса (кг)")]
    [Min(1f)] public float maxCarryMass = 60f;
    [InspectorName("Запрет бега от (кг)")]
    [Min(0f)] public float noSprintMass = 12f;
    [InspectorName("Запрет прыжка от (кг)")]
    [Min(0f)] public float noJumpMass = 20f;
    [InspectorName("Минимальная скорость с грузом")]
    [Range(0.1f, 1f)] public float minimumMoveFactor = 0.35f;
    [InspectorName("Коэффициент обзора с тяжёлым грузом")]
    [Range(0.1f, 1f)]
    [Tooltip("При максимальной нагрузке чувствительность умножается на квадрат коэффициента.")]
    public float minimumLookFactor = 0.4f;
    [InspectorName("Предел поворота с тяжёлым грузом (°/с)")]
    [Min(1f)] public float heavyLookSpeed = 70f;

    [Header("Бросок")]
    [InspectorName("Скорость лёгкого броска (м/с)")]
    [Min(0f)] public float lightThrowSpeed = 5f;
    [InspectorName("Минимальная скорость броска")]
    [Min(0f)] public float minimumThrowSpeed = 1f;
    [InspectorName("Скорость игрока, передаваемая при броске (м/с)")]
    [Min(0f)]
    [Tooltip("Ограничивает дополнительную скорость предмета от движения и рывка. При обычном отпускании скорость сохраняется полностью.")]
    public float maxInheritedThrowSpeed = 1.5f;
    [InspectorName("Максимальная отдача в воздухе (м/с)")]
    [Min(0f)] public float maxAirRecoilSpeed = 0.8f;

    /// <summary>
    /// Set only by TryPickup and cleared by DropItem; while it is non-null, the previous* fields
    /// hold that item's original rigidbody settings.
    /// </summary>
    public Interactable HeldItem { get; private set; }
    public bool IsInsideBase { get; private set; }
    public bool IsInsideCave { get; internal set; }
    public Interactable FocusedItem { get; private set; }
    public SuitResources Resources { get; private set; }
    public JumpPack EquippedPack => packEquipment == null ? null : packEquipment.EquippedPack;
    public bool PackReady => packEquipment != null && packEquipment.PackReady;
    public event Action PackEquipped;
    public event Action PackUnequipped;
    public float CarriedMass => HeldItem == null ? 0f : HeldItem.Mass;
    /// <summary>
    /// Held item plus equipped pack; burden and sprinting use this, while JumpFactor and CanJump
    /// look only at the held item.
    /// </summary>
    private float TotalMass => CarriedMass + (EquippedPack != null ? EquippedPack.Item.Mass : 0f);
    /// <summary>
    /// Normalised load, clamped from 0 at lightMass to 1 at heavyMass; the Max keeps the range at
    /// least 0.1 kg wide even if heavyMass is set at or below lightMass. With defaults 2 and 40 kg,
    /// a 21 kg total gives 0.5.
    /// </summary>
    private float Burden => Mathf.InverseLerp(lightMass, Mathf.Max(lightMass + 0.1f, heavyMass), TotalMass);
    /// <summary>
    /// Speed multiplier from 1 unloaded down to minimumMoveFactor at full burden; at burden 0.5
    /// with the default 0.35 it is 0.675.
    /// </summary>
    public float MoveFactor => Mathf.Lerp(1f, minimumMoveFactor, Burden);
    /// <summary>
    /// Scales a look delta by the square of the load factor and caps its length with a per-frame
    /// turn limit that tightens as burden grows. With defaults at burden 0.5 the factor is 0.7, so
    /// the delta is multiplied by 0.49, and at 60 fps the cap is 70 * (1/60) / 0.5 ≈ 2.33.
    /// </summary>
    public Vector2 ApplyLookLoad(Vector2 delta, float deltaTime)
    {
        float burden = Burden;
        // The early return also keeps the later division by burden away from zero.
        if (burden <= 0f) return delta;
        float factor = Mathf.Lerp(1f, minimumLookFactor, burden);
        float maxTurn = Mathf.Max(1f, heavyLookSpeed) * deltaTime / burden;
        return Vector2.ClampMagnitude(delta * factor * factor, maxTurn);
    }
    /// <summary>
    /// Multiplier from 1 down to 0.6 over the same lightMass–heavyMass range, using only the held
    /// item's mass and not the pack's.
    /// </summary>
    public float JumpFactor => Mathf.Lerp(1f, 0.6f, Mathf.InverseLerp(lightMass,
        Mathf.Max(lightMass + 0.1f, heavyMass), CarriedMass));
    public bool CanSprint => TotalMass == 0f || TotalMass < noSprintMass;
    /// <summary>
    /// Blocked inside the base or while holding an item of at least noJumpMass; the pack's mass
    /// does not count here.
    /// </summary>
    public bool CanJump => !IsInsideBase && (HeldItem == null || CarriedMass < noJumpMass);
    /// <summary>
    /// Compared against scaled Time.time, so a message does not expire while timeScale is zero.
    /// </summary>
    public string Message => Time.time < messageUntil ? message : "";

    /// <summary>
    /// Reused buffer for the non-allocating raycast; hits beyond 32 per cast are not reported.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[32];
    private string message;
    private float messageUntil;
    private FirstPersonController controller;
    private PackEquipment packEquipment;
    private Rigidbody playerBody;
    private Collider[] playerColliders;
    /// <summary>
    /// Reset whenever interaction becomes unavailable, so input handling is skipped on the first
    /// available frame.
    /// </summary>
    private bool wasLocked;
    /// <summary>
    /// Captured by TryPickup and written back by DropItem; they belong to whichever item is
    /// currently held.
    /// </summary>
    private bool previousGravity;
    private RigidbodyConstraints previousConstraints;
    private float previousDamping, previousAngularDamping;
    private RigidbodyInterpolation previousInterpolation;
    private CollisionDetectionMode previousDetection;

    /// <summary>
    /// Falls back from the inspector camera to the controller's camera, then to any child camera.
    /// </summary>
    private void Awake()
    {
        controller = GetComponent<FirstPersonController>();
        playerBody = GetComponent<Rigidbody>();
        packEquipment = new PackEquipment(this, controller, playerBody, GetComponent<SuitAudio>());
        playerColliders = GetComponents<Collider>();
        Resources = GetComponent<SuitResources>();
        if (viewCamera == null) viewCamera = controller.playerCamera;
        if (viewCamera == null) viewCamera = GetComponentInChildren<Camera>();
    }

    private void Update()
    {
        // Interaction runs only while the controller is active, the window has focus, the cursor
        // is locked and time is running; otherwise focus clears and the next available frame skips
        // input.
        bool available = controller.isActiveAndEnabled && viewCamera != null && Application.isFocused
            && Cursor.lockState == CursorLockMode.Locked && Time.timeScale > 0f;
        if (!available)
        {
            wasLocked = false;
            FocusedItem = null;
            return;
        }
        UpdateFocus();
        if (!wasLocked) { wasLocked = true; return; }
        // Focus still updates during pack removal, but all input is ignored.
        if (packEquipment.IsRemoving) return;

        Keyboard keyboard = Keyboard.current;
        if (keyboard != null && keyboard.gKey.wasPressedThisFrame && EquippedPack != null)
            packEquipment.Unequip();
        // F toggles: drop what is held, otherwise pick up what is aimed at.
        if (keyboard != null && keyboard.fKey.wasPressedThisFrame)
        {
            if (HeldItem != null) DropItem();
            else if (FocusedItem != null) TryPickup(FocusedItem);
        }
        // E activates the focused item if it allows activation, otherwise the held item.
        if (keyboard != null && keyboard.eKey.wasPressedThisFrame)
        {
            if (FocusedItem != null && FocusedItem.allowActivate) FocusedItem.Activate(this);
            else if (HeldItem != null && HeldItem.allowActivate) HeldItem.Activate(this);
        }
        // Left click throws the held item instead of just dropping it.
        if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame && HeldItem != null)
            DropItem(true);
    }

    public void EquipJumpPack(JumpPack pack)
    {
        packEquipment.Equip(pack);
    }
    public bool EquipJumpPackFromShelf(JumpPack pack)
    {
        return packEquipment.EquipFromShelf(pack);
    }
    public void SetInsideBase(bool inside) => IsInsideBase = inside;

    internal void NotifyPackEquipped()
    {
        PackEquipped?.Invoke();
    }

    internal void NotifyPackUnequipped()
    {
        PackUnequipped?.Invoke();
    }

    /// <summary>
    /// Collects every non-trigger hit along the view ray up to reach (at least 0.5 m). The hits
    /// arrive unsorted, so the distance comparison finds the closest one that is neither the player
    /// nor the held item.
    /// </summary>
    private void UpdateFocus()
    {
        FocusedItem = null;
        int count = Physics.RaycastNonAlloc(viewCamera.transform.position, viewCamera.transform.forward,
            hits, Mathf.Max(0.5f, reach), interactionLayers, QueryTriggerInteraction.Ignore);
        float nearest = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = hits[i];
            if (hit.collider.attachedRigidbody == playerBody || (HeldItem != null &&
                hit.collider.attachedRigidbody == HeldItem.Body)) continue;
            if (hit.distance >= nearest) continue;
            nearest = hit.distance;
            // The nearest hit wins even without an Interactable, so a wall in front of an item
            // leaves nothing focused.
            FocusedItem = hit.collider.GetComponentInParent<Interactable>();
            if (FocusedItem != null && !FocusedItem.isActiveAndEnabled) FocusedItem = null;
        }
    }

    /// <summary>
    /// Moves the held body toward the hold point as a damped spring, with velocity measured
    /// relative to the player so the item keeps up with movement, and eases its rotation toward the
    /// camera's.
    /// </summary>
    private void FixedUpdate()
    {
        if (!controller.isActiveAndEnabled) return;
        if (HeldItem == null || viewCamera == null) return;
        Rigidbody body = HeldItem.Body;
        // Drops the item if its body is gone or became kinematic after pickup.
        if (body == null || body.isKinematic) { DropItem(); return; }

        Vector3 localHold = holdOffset;
        // Per-item overrides in camera space: customHoldDistance replaces the forward distance and
        // holdPositionOffset is added on top.
        if (HeldItem.customHoldDistance > 0f) localHold.z = HeldItem.customHoldDistance;
        localHold += HeldItem.holdPositionOffset;
        Vector3 hold = viewCamera.transform.TransformPoint(localHold);
        // The grip breaks once the item is more than breakDistance (at least 1 m) from the hold
        // point.
        if (Vector3.Distance(body.position, hold) > Mathf.Max(1f, breakDistance))
        {
            ShowMessage("Предмет выскользнул из рук");
            DropItem();
            return;
        }
        // With defaults, an item 0.5 m off and with no relative velocity gets 0.5 * 65 = 32.5
        // m/s², under the 80 cap; Acceleration mode makes the pull independent of the item's mass.
        Vector3 acceleration = (hold - body.position) * holdStrength
            - (body.linearVelocity - playerBody.linearVelocity) * holdDamping;
        body.AddForce(Vector3.ClampMagnitude(acceleration, maxHoldAcceleration), ForceMode.Acceleration);
        // 1 - exp(-10 dt) gives frame-rate independent easing, about 18% of the remaining turn per
        // 50 Hz step.
        body.MoveRotation(Quaternion.Slerp(body.rotation, viewCamera.transform.rotation, 1f - Mathf.Exp(-10f * Time.fixedDeltaTime)));
    }

    /// <summary>
    /// Returns false silently when pack removal is under way, an item is already held, or the item
    /// is missing, disabled, not pickable or held elsewhere. Weight, physics and collider failures
    /// show a message. On success it takes the item via Holder and switches its body to the carry
    /// setup.
    /// </summary>
    public bool TryPickup(Interactable item)
    {
        if (packEquipment.IsRemoving || HeldItem != null || item == null || !item.isActiveAndEnabled ||
            !item.allowPickup || item.Holder != null) return false;
        if (item.tooHeavyToLift)
        {
            ShowMessage("Слишком тяжело");
            return false;
        }
        Rigidbody body = item.Body;
        if (body == null || body.isKinematic)
        {
            ShowMessage("Предмет закреплён или не настроена физика");
            return false;
        }
        if (item.Mass > maxCarryMass)
        {
            ShowMessage("Слишком тяжело");
            return false;
        }
        bool hasCollider = false;
        // Requires at least one enabled solid collider on the item's own rigidbody.
        foreach (Collider collider in item.GetComponentsInChildren<Collider>())
            if (collider.enabled && !collider.isTrigger && collider.attachedRigidbody == body) hasCollider = true;
        if (!hasCollider)
        {
            ShowMessage("У предмета нет коллайдера");
            return false;
        }

        // Saved before anything changes so DropItem can put them back.
        previousGravity = body.useGravity;
        previousConstraints = body.constraints;
        previousDamping = body.linearDamping;
        previousAngularDamping = body.angularDamping;
        previousInterpolation = body.interpolation;
        previousDetection = body.collisionDetectionMode;

        HeldItem = item;
        item.Holder = this;
        // Gravity, damping and free rotation are removed, leaving the hold spring and MoveRotation
        // in control.
        body.useGravity = false;
        body.constraints = RigidbodyConstraints.FreezeRotation;
        body.linearDamping = 0f;
        body.angularDamping = 0f;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        body.angularVelocity = Vector3.zero;
        item.IgnorePlayerCollisions(playerColliders);
        body.WakeUp();
        item.onPickedUp.Invoke(this);
        return true;
    }

    /// <summary>
    /// Restores the saved rigidbody settings and starts the item at the player's velocity. A throw
    /// adds speed along the camera and, in the air, pushes the player back. With nothing held it
    /// only clears HeldItem.
    /// </summary>
    public void DropItem(bool throwItem = false)
    {
        Interactable item = HeldItem;
        if (item == null) { HeldItem = null; return; }
        HeldItem = null;
        item.Holder = null;
        Rigidbody body = item.Body;
        if (body != null)
        {
            body.useGravity = previousGravity;
            body.constraints = previousConstraints;
            body.linearDamping = previousDamping;
            body.angularDamping = previousAngularDamping;
            body.interpolation = previousInterpolation;
            body.collisionDetectionMode = previousDetection;
            if (!body.isKinematic)
            {
                // A plain drop keeps the player's full velocity.
                body.linearVelocity = playerBody != null ? playerBody.linearVelocity : Vector3.zero;
                if (throwItem && viewCamera != null)
                {
                    // Speed falls with the square root of mass over lightMass, floored at
                    // minimumThrowSpeed: with defaults, an 8 kg item gets 5 / sqrt(4) = 2.5 m/s,
                    // and items at or below lightMass get the full 5 m/s.
                    float throwSpeed = Mathf.Max(minimumThrowSpeed,
                        lightThrowSpeed / Mathf.Sqrt(Mathf.Max(1f, item.Mass / Mathf.Max(0.1f, lightMass))));
                    // When throwing, the inherited player velocity is capped at
                    // maxInheritedThrowSpeed.
                    Vector3 inherited = Vector3.ClampMagnitude(body.linearVelocity, Mathf.Max(0f, maxInheritedThrowSpeed));
                    body.linearVelocity = inherited + viewCamera.transform.forward * throwSpeed;
                    // The recoil impulse is the item's momentum, capped so the player's velocity
                    // changes by at most maxAirRecoilSpeed; grounded throws give no recoil.
                    if (playerBody != null && !playerBody.isKinematic && !controller.IsGrounded)
                    {
                        float recoilSpeed = Mathf.Min(
                            body.mass * throwSpeed,
                            playerBody.mass * Mathf.Max(0f, maxAirRecoilSpeed));
                        playerBody.AddForce(-viewCamera.transform.forward * recoilSpeed, ForceMode.Impulse);
                    }
                }
                body.angularVelocity = Vector3.zero;
            }
        }
        // onDropped fires only while the item is still active.
        if (item.isActiveAndEnabled) item.onDropped.Invoke(this);
    }

    /// <summary>
    /// Shows the text for two seconds of game time.
    /// </summary>
    public void ShowMessage(string text)
    {
        message = text;
        messageUntil = Time.time + 2f;
    }

    public void ShowMessage(string text, float duration)
    {
        message = text;
        messageUntil = Time.time + Mathf.Max(0f, duration);
    }

    /// <summary>
    /// Cancels pack removal and clears focus, then drops any held item so its rigidbody settings
    /// are restored; resetting wasLocked makes the first frame after re-enabling skip input.
    /// </summary>
    private void OnDisable()
    {
        StopAllCoroutines();
        if (packEquipment != null) packEquipment.CancelRemoval();
        wasLocked = false;
        FocusedItem = null;
        DropItem();
    }
}
