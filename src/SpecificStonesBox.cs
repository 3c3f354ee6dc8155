/*
 * Keeps the display stones hidden and inert until the player holds every ArtifactKind, counting
 * the stone in hand. The first Interact only shows the introduction, and later calls repeat it
 * until the set is complete. The completing call stores the held stone if its kind is missing,
 * reveals the stones, blocks further activation and shows the completion line. Say shows each line
 * for at least messageDuration, or longer if the voice clip is longer.
 */
using UnityEngine;

/// <summary>
/// Ящик с особенными камнями. Первое взаимодействие даёт реплику; когда у героя
/// собраны все виды камней, выставленные камни появляются в ящике.
/// </summary>
public sealed class SpecificStonesBox : MonoBehaviour
{
    [InspectorName("Первая реплика")] [TextArea]
    public string introduction = "Наши необычные камни. Пополню коллекцию.";
    [InspectorName("Реплика после пополнения")] [TextArea]
    public string completedMessage = "Ну вот, и я внёс свой вклад.";
    [InspectorName("Длительность реплики (с)")] [Min(1f)]
    public float messageDuration = 4f;
    [InspectorName("Камни для показа")] public Transform[] displayedStones;
    [InspectorName("Озвучка первой реплики")] public AudioClip introductionVoice;
    [InspectorName("Озвучка после пополнения")] public AudioClip completedVoice;
    [InspectorName("Громкость"), Range(0f, 1f)]
    public float voiceVolume = 1f;

    bool introduced;
    bool completed;

    void Awake()
    {
        // Stones are switched off in Awake. Their ArtifactStone scripts, Interactables and
        // colliders are disabled and their bodies made kinematic, inactive children included, so
        // once revealed they stand as static pieces.
        if (displayedStones == null) return;
        foreach (Transform stone in displayedStones)
        {
            if (stone == null) continue;
            foreach (ArtifactStone script in stone.GetComponentsInChildren<ArtifactStone>(true))
                script.enabled = false;
            foreach (Interactable interactable in stone.GetComponentsInChildren<Interactable>(true))
                interactable.enabled = false;
            foreach (Collider collider in stone.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            foreach (Rigidbody body in stone.GetComponentsInChildren<Rigidbody>(true))
                body.isKinematic = true;
            stone.gameObject.SetActive(false);
        }
    }

    public void Interact(PlayerInteraction actor)
    {
        // After completion every interaction is ignored.
        if (actor == null || completed) return;

        if (!introduced)
        {
            introduced = true;
            Say(actor, introduction, introductionVoice);
            return;
        }

        ArtifactInventory inventory = actor.GetComponent<ArtifactInventory>();
        // A stone in hand counts toward the set, which lets the player finish without storing it
        // first.
        ArtifactStone held = actor.HeldItem != null ? actor.HeldItem.GetComponent<ArtifactStone>() : null;
        if (inventory == null || !HasAllStones(inventory, held))
        {
            Say(actor, introduction, introductionVoice);
            return;
        }

        // Only a held stone whose kind is missing is stored. If TryStore fails, the method returns
        // without completing and keeps the stone in hand.
        if (held != null && !inventory.Contains(held.kind))
        {
            if (!inventory.TryStore(held.kind)) return;
            actor.DropItem();
            // Deactivated first because Destroy takes effect only at the end of the frame.
            held.gameObject.SetActive(false);
            Destroy(held.gameObject);
        }

        completed = true;
        foreach (Transform stone in displayedStones)
            if (stone != null) stone.gameObject.SetActive(true);
        Interactable self = GetComponent<Interactable>();
        if (self != null) self.allowActivate = false;
        Say(actor, completedMessage, completedVoice);
    }

    static bool HasAllStones(ArtifactInventory inventory, ArtifactStone held)
    {
        foreach (ArtifactKind kind in System.Enum.GetValues(typeof(ArtifactKind)))
        {
            // Each declared kind must be in the inventory or match the held stone. For example,
            // with three kinds, two stored and the third in hand, this returns true.
            if (!inventory.Contains(kind) && (held == null || held.kind != kind)) return false;
        }
        return true;
    }

    void Say(PlayerInteraction actor, string text, AudioClip clip)
    {
        // For example, with messageDuration 4 and a 6.2 s clip, the line stays for 6.2 s.
        actor.ShowMessage(text, clip != null ? Mathf.Max(messageDuration, clip.length) : messageDuration);
        SoundManager.Play2D(clip, voiceVolume);
    }
}
