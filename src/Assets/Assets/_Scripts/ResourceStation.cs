/*
 * Refills the selected suit pools of the acting player to full capacity in one use, then plays a
 * 2D sound and shows a message.
 */
using UnityEngine;

[RequireComponent(typeof(Interactable))]
public sealed class ResourceStation : MonoBehaviour
{
    [InspectorName("Пополнять энергию")] public bool refillEnergy = true;
    [InspectorName("Пополнять кислород")] public bool refillOxygen = true;
    [InspectorName("Громкость пополнения")][Range(0f, 1f)] public float refillVolume = 0.6f;
    [InspectorName("Звук пополнения")] public AudioClip refillSound;

    public void Refill(PlayerInteraction actor)
    {
        // Without a Resources component on the actor, nothing happens, not even the sound.
        if (actor.Resources == null) return;
        if (refillEnergy) actor.Resources.energy.Fill();
        if (refillOxygen) actor.Resources.oxygen.Fill();
        SoundManager.Play2D(refillSound, refillVolume);
        actor.ShowMessage("Запасы скафандра пополнены");
    }
}
