/*
 * Gives the shelf's jump pack to the player once: after checking that the player's hands are free
 * and they are grounded, it passes the equip step to an Airlock action together with the opening
 * sound.
 */
using UnityEngine;

/// <summary>Выдаёт ранец игроку.</summary>
public sealed class PackShelf : MonoBehaviour
{
    [InspectorName("Ранец")] public JumpPack pack;
    [InspectorName("Шлюз для затемнения")] public Airlock airlock;
    [InspectorName("Звук открытия полки")] public AudioClip openSound;
    bool taken;

    public void TakePack(PlayerInteraction player)
    {
        if(taken)
        {
            player.ShowMessage("Ранец уже выдан");
            return;
        }
        if(pack == null || player.EquippedPack != null || player.HeldItem != null || !player.GetComponent<FirstPersonController>().IsGrounded)
        {
            player.ShowMessage("Освободи руки и встань на пол, чтобы надеть ранец");
            return;
        }
        // Falls back to the first Airlock in the scene and caches it in the field.
        if(airlock == null) airlock = FindFirstObjectByType<Airlock>();
        if(airlock == null)
        {
            player.ShowMessage("Затемнение не настроено");
            return;
        }
        // taken is set only if the equip inside the callback succeeds, so a failed attempt leaves
        // the shelf usable.
        airlock.PerformAction(player, openSound, () => { if(player.EquipJumpPackFromShelf(pack)) taken = true; }, null);
    }
}
