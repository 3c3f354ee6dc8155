/*
 * Holds the tuning numbers for a reusable jump pack: jump height, vertical boost speed, dash
 * speed, oxygen cost per boost and per dash, and an oxygen reserve. Equip passes the pack to the
 * player's EquipJumpPack.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Interactable))]
/// <summary>Параметры многоразового прыжкового ранца.</summary>
public sealed class JumpPack : MonoBehaviour
{
    [InspectorName("Высота прыжка с ранцем (м)"), Min(1f)] public float jumpHeight = 3.2f;
    [InspectorName("Вертикальная скорость импульса (м/с)"), Min(1f)] public float boostSpeed = 4.8f;
    [InspectorName("Кислород на импульс"), Min(1f)] public float oxygenCost = 14f;
    [InspectorName("Резерв кислорода для дыхания"), Min(0f)] public float oxygenReserve = 12f;
    [InspectorName("Скорость рывка (м/с)"), Min(0f)] public float dashSpeed = 5f;
    [InspectorName("Кислород на рывок"), Min(0f)] public float dashOxygenCost = 6f;

    /// <summary>Interactable этого ранца.</summary>
    public Interactable Item => GetComponent<Interactable>();

    /// <summary>Передаёт экипировку ранца игроку.</summary>
    public void Equip(PlayerInteraction actor)
    {
        // The pack keeps no record of who wears it; the player side holds that state.
        actor.EquipJumpPack(this);
    }
}
