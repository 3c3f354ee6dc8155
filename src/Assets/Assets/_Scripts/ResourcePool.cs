/*
 * Stores a quantity kept between 0 and a capacity of at least 1, and raises Changed with the new
 * value whenever the stored value actually changes. Every mutation passes through Set, which
 * clamps and ignores NaN; Consume and Add report how much actually moved after clamping.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class ResourcePool
{
    public event Action<float> Changed;
    [InspectorName("Ёмкость")][Min(1)][SerializeField] float capacity = 100;
    [InspectorName("Текущий запас")][Min(0)][SerializeField] float current = 100;
    /// <summary>
    /// The getters clamp the serialized values too, so an out-of-range inspector value never leaks
    /// out and Fraction never divides by zero.
    /// </summary>
    public float Capacity => Mathf.Max(1, capacity);
    public float Current => Mathf.Clamp(current, 0, Capacity);
    public float Fraction => Current / Capacity;

    // Тратит до указанного количества и возвращает фактически потраченное.
    public float Consume(float amount)
    {
        if (float.IsNaN(amount) || amount <= 0f) return 0f;
        // Example: with 10 stored, Consume(25) sets 0 and returns 10.
        float before = Current;
        Set(before - amount);
        return before - Current;
    }

    public bool TrySpend(float amount)
    {
        // All or nothing: an amount above the current stock fails and changes nothing.
        if (float.IsNaN(amount) || amount < 0 || Current < amount) return false;
        Consume(amount);
        return true;
    }
    public float Add(float amount)
    {
        if (float.IsNaN(amount) || amount <= 0) return 0f;
        float before = Current;
        Set(before + amount);
        return Current - before;
    }
    public void Set(float value)
    {
        if (float.IsNaN(value)) return;
        float clamped = Mathf.Clamp(value, 0, Capacity);
        // Compared against the raw field, so a clamped value equal to the stored one raises no
        // event.
        bool changed = clamped != current;
        current = clamped;
        if (changed) Changed?.Invoke(current);
    }
    public void SetCapacity(float value, bool fillAddedSpace = false)
    {
        if (float.IsNaN(value) || float.IsInfinity(value)) return;
        float before = Current;
        // Only growth counts as added space: capacity 100 with 80 stored, then SetCapacity(150,
        // true), gives 130; shrinking to 60 clamps the stock to 60.
        float added = Mathf.Max(0, value - Capacity);
        capacity = Mathf.Max(1, value);
        Set(before + (fillAddedSpace ? added : 0));
    }
    public void Fill() => Set(Capacity);
}
