/*
 * Tracks the jump pack worn on the player's back. Both equip paths hide the pack object and set a
 * ready time from the length of the equip sound. Unequip first checks for a free spot in front of
 * the player. It then runs a removal coroutine on the PlayerInteraction component, which waits
 * half the unequip sound, checks the spot again, and re-enables the pack with its Rigidbody placed
 * there. The removingPack flag keeps PackReady false while a removal is in progress and is cleared
 * on both exits of that coroutine.
 */
using UnityEngine;
using System.Collections;

/// <summary>Снаряжение, которое игрок может надеть на спину.</summary>
public sealed class PackEquipment
{
    readonly PlayerInteraction interaction;
    readonly FirstPersonController controller;
    readonly Rigidbody playerBody;
    readonly SuitAudio suitAudio;
    /// <summary>
    /// Reused result buffer for the box cast; at most 32 hits are examined.
    /// </summary>
    readonly RaycastHit[] hits = new RaycastHit[32];
    float packReadyAt;
    bool removingPack;

    public JumpPack EquippedPack { get; private set; }
    public bool IsRemoving => removingPack;
    /// <summary>
    /// Ready only after the equip sound has had time to finish and while no removal is running.
    /// </summary>
    public bool PackReady => EquippedPack != null && !removingPack && Time.time >= packReadyAt;

    public PackEquipment(PlayerInteraction interaction, FirstPersonController controller, Rigidbody playerBody, SuitAudio suitAudio)
    {
        this.interaction = interaction;
        this.controller = controller;
        this.playerBody = playerBody;
        this.suitAudio = suitAudio;
    }

    /// <summary>Сбрасывает незавершённое снятие ранца.</summary>
    public void CancelRemoval()
    {
        // Only clears the flag, which makes PackReady true again if a pack is still worn and its
        // ready time has passed.
        removingPack = false;
    }

    /// <summary>Надевает ранец из предмета, который игрок держит в руках.</summary>
    public void Equip(JumpPack pack)
    {
        // Requires no pack already worn, this pack's own item in hand, and the player standing on
        // the ground.
        if(EquippedPack != null || interaction.HeldItem != pack.Item || !controller.IsGrounded)
        {
            interaction.ShowMessage("Для установки возьми ранец в руки и встань на землю");
            return;
        }
        // The held item is dropped first, so the pack leaves the player's hands before it is
        // hidden and worn.
        interaction.DropItem(false);
        PutOnPack(pack);
    }

    /// <summary>Надевает ранец, выданный полкой.</summary>
    public bool EquipFromShelf(JumpPack pack)
    {
        if(pack == null || EquippedPack != null || interaction.HeldItem != null || !controller.IsGrounded)
        {
            interaction.ShowMessage("Освободи руки и встань на пол, чтобы надеть ранец");
            return false;
        }
        PutOnPack(pack);
        return true;
    }

    void PutOnPack(JumpPack pack)
    {
        EquippedPack = pack;
        pack.gameObject.SetActive(false);
        // Example: a 1.5 s equip clip makes the pack ready 1.5 s after equipping; without the clip
        // or an active SuitAudio it is ready at once.
        packReadyAt = Time.time + (suitAudio != null && suitAudio.isActiveAndEnabled && suitAudio.packEquip != null ? suitAudio.packEquip.length : 0f);
        interaction.NotifyPackEquipped();
        interaction.ShowMessage("Закрепляю ранец");
    }

    /// <summary>Начинает снятие ранца с проверкой его свободного размещения.</summary>
    public void Unequip()
    {
        if(interaction.IsInsideBase)
        {
            interaction.ShowMessage("Сними ранец после выхода из базы");
            return;
        }
        if(!PackReady)
        {
            interaction.ShowMessage("Подожди, пока ранец закрепится");
            return;
        }
        if(interaction.HeldItem != null)
        {
            interaction.ShowMessage("Чтобы снять ранец, освободи руки");
            return;
        }
        // Checked up front so the player sees the blocking message before removal starts; the
        // coroutine checks again after its delay.
        if(!TryGetPackReleasePosition(EquippedPack, out _, out _)) return;
        interaction.StartCoroutine(RemoveJumpPack());
    }

    IEnumerator RemoveJumpPack()
    {
        removingPack = true;
        interaction.NotifyPackUnequipped();
        float releaseDelay = suitAudio != null && suitAudio.isActiveAndEnabled && suitAudio.packUnequip != null ? suitAudio.packUnequip.length * 0.5f : 0f;
        if(releaseDelay > 0f) yield return new WaitForSeconds(releaseDelay);

        var pack = EquippedPack;
        // If the spot has become blocked during the delay, the pack stays equipped and the removal
        // is abandoned.
        if(pack == null || !TryGetPackReleasePosition(pack, out var releasePosition, out bool onGround))
        {
            removingPack = false;
            yield break;
        }

        EquippedPack = null;
        pack.transform.SetPositionAndRotation(releasePosition, Quaternion.identity);
        pack.gameObject.SetActive(true);

        var packBody = pack.Item.Body;
        // The Rigidbody pose is set as well as the transform, so the physics body starts at the
        // release point.
        packBody.position = releasePosition;
        packBody.rotation = Quaternion.identity;
        packBody.interpolation = RigidbodyInterpolation.Interpolate;
        // Released in the air, the pack keeps the player's velocity; released on the ground, it
        // rests in place.
        packBody.linearVelocity = onGround ? Vector3.zero : playerBody.linearVelocity;
        packBody.angularVelocity = Vector3.zero;
        removingPack = false;
        interaction.ShowMessage("Ранец снят");
    }

    bool TryGetPackReleasePosition(JumpPack pack, out Vector3 position, out bool onGround)
    {
        var packCollider = pack.GetComponent<BoxCollider>();
        Vector3 localSize = packCollider != null ? packCollider.size : Vector3.one;
        Vector3 scaledSize = Vector3.Scale(pack.transform.lossyScale, localSize);
        // Abs keeps the half extents positive when the scale is negative.
        Vector3 halfExtents = new Vector3(Mathf.Abs(scaledSize.x), Mathf.Abs(scaledSize.y), Mathf.Abs(scaledSize.z)) * 0.5f;
        Vector3 origin = playerBody.position + Vector3.up * 1.5f;
        Vector3 direction = interaction.transform.forward;
        // Example: half extents of 0.3 on x and 0.2 on z give 0.9, which is raised to the 1.2 m
        // minimum.
        float distance = Mathf.Max(1.2f, Mathf.Max(halfExtents.x, halfExtents.z) + 0.6f);
        onGround = controller.IsGrounded;
        position = origin + direction * distance;

        // Sweeps the pack's box from 1.5 m above the body forward to the drop point; any hit other
        // than the player's own body blocks removal.
        int blocked = Physics.BoxCastNonAlloc(origin, halfExtents, direction, hits, Quaternion.identity, distance, ~0, QueryTriggerInteraction.Ignore);
        for(int i = 0; i < blocked; i++)
        {
            if(hits[i].collider.attachedRigidbody != playerBody)
            {
                interaction.ShowMessage("Перед игроком нет места для ранца");
                return false;
            }
        }

        if(onGround)
        {
            if(!Physics.Raycast(position, Vector3.down, out var floorHit, 2f, controller.groundLayers, QueryTriggerInteraction.Ignore))
            {
                interaction.ShowMessage("Подойди к ровной площадке, чтобы снять ранец");
                return false;
            }
            // Sets the box's bottom 0.05 m above the floor found within 2 m below the drop point.
            position = floorHit.point + Vector3.up * (halfExtents.y + 0.05f);
        }

        // A final overlap test at the chosen spot catches anything the sweep missed, such as
        // objects near the lowered resting position.
        if(Physics.CheckBox(position, halfExtents, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
        {
            interaction.ShowMessage("Перед игроком нет места для ранца");
            return false;
        }
        return true;
    }
}
