/*
 * Holds the suit's energy and oxygen pools and drains oxygen on each physics step from breathing
 * and movement, pausing the drain inside the base. Other components spend, add and upgrade the
 * pools through its public methods, and SuitHUD reads them.
 */
using UnityEngine;

[DisallowMultipleComponent]
[DefaultExecutionOrder(20)]
public sealed class SuitResources : MonoBehaviour
{
    [InspectorName("Энергия")]
    public ResourcePool energy = new ResourcePool();
    [InspectorName("Кислород")]
    public ResourcePool oxygen = new ResourcePool();

    [Header("Расход кислорода")]
    [InspectorName("Дыхание в покое (ед/с)")]
    [Min(0f)]
    public float idleOxygenRate = 0.06f;
    [InspectorName("Дополнительно при движении (ед/с)")]
    [Min(0f)]
    public float movementOxygenRate = 0.32f;
    [InspectorName("Дополнительно при беге (ед/с)")]
    [Min(0f)]
    public float sprintOxygenRate = 0.70f;
    [InspectorName("Кислород на прыжок")]
    [Min(0f)]
    public float jumpOxygenCost = 2f;
    [InspectorName("Скорость без кислорода")]
    [Range(0.1f, 1f)]
    public float exhaustedSpeed = 0.6f;

    public bool HasOxygen => oxygen.Current > 0f;

    FirstPersonController controller;
    Rigidbody body;
    PlayerInteraction interaction;
    Vector3 previousPosition;

    void Awake()
    {
        controller = GetComponent<FirstPersonController>();
        body = GetComponent<Rigidbody>();
        interaction = GetComponent<PlayerInteraction>();
        previousPosition = body != null ? body.position : transform.position;
    }

    void OnEnable()
    {
        previousPosition = transform.position;
    }

    void FixedUpdate()
    {
        if (body == null || controller == null || !controller.isActiveAndEnabled)
            return;

        // Movement counts when the body has moved more than 0.001 units since the last step, which
        // is the squared threshold of 0.000001.
        bool moving = (body.position - previousPosition).sqrMagnitude > 0.000001f;
        // The position is recorded before the base check so that time spent inside does not count
        // as one large move on leaving.
        previousPosition = body.position;
        if (interaction != null && interaction.IsInsideBase)
            return;

        // Max guards against negative rates set from code. For example, sprinting outside costs
        // 0.06 + 0.70 = 0.76 units per second, which is 0.0152 per 0.02 s step.
        float rate = Mathf.Max(0f, idleOxygenRate);
        if (moving)
            rate += Mathf.Max(0f, controller.IsSprinting ? sprintOxygenRate : movementOxygenRate);
        oxygen.Consume(rate * Time.fixedDeltaTime);
    }

    public bool TrySpendEnergy(float amount)
    {
        return energy.TrySpend(amount);
    }

    public float ConsumeEnergy(float amount)
    {
        return energy.Consume(amount);
    }

    public float AddEnergy(float amount)
    {
        return energy.Add(amount);
    }

    public float AddOxygen(float amount)
    {
        return oxygen.Add(amount);
    }

    public void SpendJumpOxygen()
    {
        // Jumps cost oxygen outside the base, or always when there is no PlayerInteraction.
        if (interaction == null || !interaction.IsInsideBase)
            oxygen.Consume(Mathf.Max(0f, jumpOxygenCost));
    }

    public void UpgradeEnergy(float amount, bool fillAddedSpace = false)
    {
        // Negative amounts are clamped to zero, so an upgrade cannot request a capacity below the
        // current one.
        energy.SetCapacity(energy.Capacity + Mathf.Max(0f, amount), fillAddedSpace);
    }

    public void UpgradeOxygen(float amount, bool fillAddedSpace = false)
    {
        oxygen.SetCapacity(oxygen.Capacity + Mathf.Max(0f, amount), fillAddedSpace);
    }

    [ContextMenu("Пополнить энергию и кислород")]
    public void RefillAll()
    {
        energy.Fill();
        oxygen.Fill();
    }
}
