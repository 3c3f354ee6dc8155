/*
 * Drops a set of hidden stones once, when a player in gameplay mode enters or stays in this
 * trigger, and optionally only after the cave has gone dark. Awake makes the collider a trigger,
 * finds a CaveMusic if none is assigned, and freezes and hides every stone. TryTrigger checks the
 * conditions and starts DropStones, which shows each stone, hands it to physics with the
 * configured velocities and waits stoneDelay before the next one.
 */
using UnityEngine;

/// <summary>
/// Камни, сорвавшиеся с потолка: включаются единожды при входе игрока
/// в пещеру и падают по очереди с кинематических Rigidbody.
/// </summary>
[RequireComponent(typeof(Collider))]
public sealed class CaveFallingStones : MonoBehaviour
{
    [InspectorName("Камни")]
    public Rigidbody[] stones;

    [InspectorName("Только после отключения света")]
    public bool afterBlackout = true;

    [InspectorName("Освещение пещеры")]
    public CaveMusic caveMusic;

    [InspectorName("Начальная скорость (м/с)")]
    public Vector3 initialVelocity = new Vector3(-0.7f, 0, 0);

    [InspectorName("Скорость вращения")]
    public Vector3 angularVelocity = new Vector3(0, 0, 1f);

    [InspectorName("Пауза между камнями (с)")]
    [Min(0)] public float stoneDelay = 0.2f;

    /// <summary>
    /// Set before the coroutine starts, so later enter or stay events never start a second drop.
    /// </summary>
    bool triggered;

    void Awake()
    {
        GetComponent<Collider>().isTrigger = true;
        if (caveMusic == null) caveMusic = FindFirstObjectByType<CaveMusic>();
        if (stones == null) return;

        foreach (var stone in stones)
        {
            if (stone == null) continue;
            stone.isKinematic = true;
            SetStoneVisible(stone, false);
        }
    }

    void OnTriggerEnter(Collider other) { TryTrigger(other); }

    /// <summary>
    /// Stay events are handled too, so a player already inside the zone when the blackout happens
    /// still triggers the drop without leaving and re-entering.
    /// </summary>
    void OnTriggerStay(Collider other)
    {
        TryTrigger(other);
    }

    void TryTrigger(Collider other)
    {
        if (triggered) return;
        // With afterBlackout on and no CaveMusic found, the stones never fall.
        if (afterBlackout && (caveMusic == null || !caveMusic.IsDark)) return;
        PlayerInteraction player = other.GetComponentInParent<PlayerInteraction>();
        if (player == null) return;
        PlayerModeController mode =
            player.GetComponent<PlayerModeController>();
        // A player with no PlayerModeController passes this check; only an explicit mode other
        // than Gameplay blocks it.
        if (mode != null && mode.Mode != PlayerMode.Gameplay) return;
        triggered = true;
        StartCoroutine(DropStones());
    }

    System.Collections.IEnumerator DropStones()
    {
        if (stones == null) yield break;

        foreach (var stone in stones)
        {
            if (stone == null) continue;
            SetStoneVisible(stone, true);
            stone.isKinematic = false;
            stone.useGravity = true;
            stone.linearVelocity = initialVelocity;
            stone.angularVelocity = angularVelocity;
            stone.WakeUp();
            // With stoneDelay 0 all stones are released in the same frame; with 0.2 and four
            // stones, the last one falls 0.6 s after the first.
            if (stoneDelay > 0f) yield return new WaitForSeconds(stoneDelay);
        }
    }

    static void SetStoneVisible(Rigidbody stone, bool visible)
    {
        // Passing true includes inactive children. Disabling the colliders as well keeps hidden
        // stones from colliding with anything.
        foreach (Renderer renderer in stone.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = visible;
        foreach (Collider collider in stone.GetComponentsInChildren<Collider>(true))
            collider.enabled = visible;
    }
}
