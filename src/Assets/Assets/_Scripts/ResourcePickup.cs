/*
 * Moves energy or oxygen from this item into the actor's suit pool, keeps whatever does not fit,
 * and destroys the item once it is empty. The amount is counted either in raw units or in percent
 * of the pool's capacity.
 */
using UnityEngine;

[RequireComponent(typeof(Interactable))]
public sealed class ResourcePickup : MonoBehaviour
{
    public enum ResourceKind { [InspectorName("Энергия")] Energy, [InspectorName("Кислород")] Oxygen }
    [InspectorName("Ресурс")] public ResourceKind resource;
    [InspectorName("Остаток в предмете")][Min(0)] public float amount = 25;
    [InspectorName("Количество в процентах ёмкости")] public bool percentOfCapacity;

    public void Collect(PlayerInteraction actor)
    {
        if (actor.Resources == null) return;
        var pool = resource == ResourceKind.Energy ? actor.Resources.energy : actor.Resources.oxygen;
        // Example: in percent mode with capacity 200, unit is 2, so 25% offers 50 units.
        float unit = percentOfCapacity ? pool.Capacity / 100f : 1f;
        float added = pool.Add(amount * unit);
        if (added <= 0f) { actor.ShowMessage("Запас уже полный"); return; }
        // Only the accepted part is removed, converted back to item units: 30 of 50 accepted with
        // unit 2 leaves 10 in the item.
        amount = Mathf.Max(0f, amount - added / unit);
        actor.ShowMessage((resource == ResourceKind.Energy ? "Энергия +" : "Кислород +") + (added / unit).ToString("0.#") + (percentOfCapacity ? "%" : ""));
        // The small threshold absorbs float rounding left by the conversions.
        if (amount <= 0.001f) Destroy(gameObject);
    }
}
