/*
 * Marks an object the player can pick up, activate or both, holding its inspector settings and
 * UnityEvents for activation, pickup and drop. For pickable objects with a Rigidbody it replaces
 * built-in gravity with a configurable downward acceleration while not held. If the object falls
 * too far below where it started, it is moved back to its start pose. IgnorePlayerCollisions stops
 * the item's colliders from hitting the player's. Each pair's earlier ignore state is recorded and
 * restored once the item is free and no longer overlapping the player.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Concrete subclass so the PlayerInteraction-typed UnityEvent can be serialized and edited in the
/// Inspector.
/// </summary>
[System.Serializable]
public sealed class InteractionEvent : UnityEvent<PlayerInteraction>
{
}

[DisallowMultipleComponent]
public sealed class Interactable : MonoBehaviour
{
    [InspectorName("Название предмета")]
    public string displayName = "Деталь";
    [InspectorName("Можно поднять")]
    public bool allowPickup = true;
    [InspectorName("Своя дистанция удержания")]
    [Tooltip("Если больше 0, переопределяет стандартную дистанцию удержания (Z) перед камерой игрока.")]
    [Min(0f)] public float customHoldDistance;
    [InspectorName("Своё смещение в руках")]
    [Tooltip("Дополнительное смещение в руках (X — вправо, Y — вверх, Z — вперёд).")]
    public Vector3 holdPositionOffset;
    [InspectorName("Слишком тяжёлый для подъёма")]
    [Tooltip("При включённом «Можно поднять» попытка подъёма показывает сообщение «Слишком тяжело». Rigidbody для этого не нужен.")]
    public bool tooHeavyToLift;

    [InspectorName("Можно активировать")]
    public bool allowActivate;
    [InspectorName("Энергия на активацию")]
    [Min(0f)] public float activationEnergy;
    [InspectorName("Название действия")]
    public string actionName = "Активировать";
    [InspectorName("Сообщение при активации")]
    public bool showActivationMessage = true;

    /// <summary>
    /// When set and returning non-null, its result replaces actionName, so the label can vary per
    /// actor.
    /// </summary>
    internal System.Func<PlayerInteraction, string> ActionNameOverride { get; set; }

    public string GetActionName(PlayerInteraction actor)
    {
        return ActionNameOverride?.Invoke(actor) ?? actionName;
    }

    [Header("Физика предмета")]
    [InspectorName("Лунная гравитация")]
    public bool lunarGravity = true;
    [InspectorName("Сила гравитации")]
    [Min(0.1f)] public float gravity = 1.62f;
    [InspectorName("Вернуть при падении под карту")]
    public bool recoverBelowMap = true;
    [InspectorName("Глубина возврата (м)")]
    [Min(5f)] public float recoveryDepth = 35f;

    [Header("Действия в Inspector")]
    [InspectorName("При активации")]
    public InteractionEvent onActivate = new InteractionEvent();
    [InspectorName("При поднятии")]
    public InteractionEvent onPickedUp = new InteractionEvent();
    [InspectorName("При отпускании")]
    public InteractionEvent onDropped = new InteractionEvent();

    public PlayerInteraction Holder { get; internal set; }
    /// <summary>
    /// Cached lazily; GetComponent is called again only while no Rigidbody has been found.
    /// </summary>
    public Rigidbody Body
    {
        get { if (body == null) body = GetComponent<Rigidbody>(); return body; }
    }
    public float Mass => Body != null ? Body.mass : 0f;

    Rigidbody body;
    Vector3 startPosition;
    Quaternion startRotation;
    bool originalGravity;
    /// <summary>
    /// True only if OnEnable switched useGravity off, so OnDisable restores originalGravity only in
    /// that case.
    /// </summary>
    bool ownsGravity;
    struct CollisionPair
    {
        public Collider item;
        public Collider player;
        public bool wasIgnored;
    }
    readonly List<CollisionPair> ignoredPairs = new List<CollisionPair>();

    /// <summary>
    /// Captured once, so recovery returns the object to its scene-load pose, not to where it was
    /// last dropped.
    /// </summary>
    void Awake()
    {
        startPosition = transform.position;
        startRotation = transform.rotation;
    }

    void OnEnable()
    {
        Rigidbody body = Body;
        if (!allowPickup || body == null) return;

        // Interpolation is turned on only for non-kinematic bodies.
        if (!body.isKinematic && body.interpolation == RigidbodyInterpolation.None)
            body.interpolation = RigidbodyInterpolation.Interpolate;
        if (lunarGravity)
        {
            originalGravity = body.useGravity;
            body.useGravity = false;
            ownsGravity = true;
        }
    }

    void FixedUpdate()
    {
        if (Body == null || !allowPickup) return;

        if (Holder == null)
        {
            // Called every physics step while not held; pairs are restored only after the item has
            // fully separated from the player.
            RestoreCollisions(false);

            // На лунной поверхности это слабая, а не нулевая нагрузка: Unity useGravity считает 9.81 без выбора планеты.
            // Внешние силы, перемещения Rigidbody и коллизия с поверхностью остаются обычными для физического тела.
            if (ownsGravity && !Body.isKinematic)
                Body.AddForce(Vector3.down * Mathf.Max(0.1f, gravity), ForceMode.Acceleration);
        }

        // With recoveryDepth 35 and a start height of 2, recovery triggers below y = -33. This
        // also runs while the item is held, in which case it is dropped first.
        if (recoverBelowMap && Body.position.y < startPosition.y - recoveryDepth)
        {
            if (Holder != null) Holder.DropItem(false);
            Body.position = startPosition;
            Body.rotation = startRotation;
            if (!Body.isKinematic)
            {
                Body.linearVelocity = Vector3.zero;
                Body.angularVelocity = Vector3.zero;
            }
        }
    }

    public void Activate(PlayerInteraction actor)
    {
        if (!allowActivate || !isActiveAndEnabled) return;
        // A failed energy check returns before the message and onActivate, so nothing else
        // happens.
        if (activationEnergy > 0f)
        {
            if (actor.Resources == null || !actor.Resources.TrySpendEnergy(activationEnergy))
            {
                actor.ShowMessage("Не хватает энергии");
                return;
            }
        }

        // With the defaults, the text is actionName + ": " + displayName.
        if (showActivationMessage) actor.ShowMessage(GetActionName(actor) + ": " + displayName);
        onActivate.Invoke(actor);
    }

    internal void IgnorePlayerCollisions(Collider[] playerColliders)
    {
        Collider[] itemColliders = GetComponentsInChildren<Collider>();
        foreach (Collider item in itemColliders)
        {
            foreach (Collider player in playerColliders)
            {
                // Only colliders driven by this item's own Rigidbody are touched, so child
                // colliders on other bodies are left alone.
                if (item.attachedRigidbody != Body || player == null) continue;
                // Триггеры ничего не толкают; их ignore менять - не делать.
                if (item.isTrigger) continue;

                // The earlier ignore state is recorded only the first time a pair is seen, so
                // repeat calls cannot overwrite it with true.
                bool recorded = false;
                foreach (CollisionPair pair in ignoredPairs)
                {
                    if (pair.item == item && pair.player == player)
                    {
                        recorded = true;
                        break;
                    }
                }

                if (!recorded)
                {
                    ignoredPairs.Add(new CollisionPair
                    {
                        item = item,
                        player = player,
                        wasIgnored = Physics.GetIgnoreCollision(item, player)
                    });
                }

                Physics.IgnoreCollision(item, player, true);
            }
        }
    }

    /// <summary>
    /// Without force, it returns if any live pair still overlaps, so collisions are not re-enabled
    /// while the item is inside the player; FixedUpdate retries each step. Disabled or destroyed
    /// colliders are skipped in this test.
    /// </summary>
    void RestoreCollisions(bool force)
    {
        if (!force)
        {
            foreach (CollisionPair pair in ignoredPairs)
            {
                if (pair.item == null || pair.player == null ||
                    !pair.item.enabled || !pair.player.enabled) continue;

                if (Physics.ComputePenetration(pair.item, pair.item.transform.position,
                        pair.item.transform.rotation, pair.player,
                        pair.player.transform.position, pair.player.transform.rotation,
                        out _, out _))
                {
                    return;
                }
            }
        }

        // Each pair goes back to the state it had before, then the list is cleared so the next
        // pickup records fresh states.
        foreach (CollisionPair pair in ignoredPairs)
        {
            if (pair.item != null && pair.player != null)
                Physics.IgnoreCollision(pair.item, pair.player, pair.wasIgnored);
        }
        ignoredPairs.Clear();
    }

    void OnDisable()
    {
        // Drops first, then forces restoration, because overlap no longer matters once the
        // component is disabled.
        if (Holder != null) Holder.DropItem(false);
        RestoreCollisions(true);
        if (ownsGravity && Body != null) Body.useGravity = originalGravity;
        ownsGravity = false;
    }
}
