/*
 * During Awake, finds a child named Generator under this object's parent and turns it into a
 * non-pickable, activatable interactable whose activation calls Refill. Refill fills the suit's
 * energy only while the Airlock on this object reports power on.
 */
using UnityEngine;

// Делает генератор в модели базы интерактивным: пополняет энергию скафандра при включённом питании.
[RequireComponent(typeof(Airlock))]
public sealed class BaseGeneratorRefill : MonoBehaviour
{
    [InspectorName("Громкость")]
    [Range(0f, 1f)] public float soundVolume = .6f;
    [InspectorName("Звук пополнения")]
    public AudioClip refillSound;

    Airlock airlock;

    void Awake()
    {
        airlock = GetComponent<Airlock>();
        Transform visualParent = transform.parent;
        Transform source = visualParent != null ? visualParent.Find("Generator") : null;
        if (source == null)
        {
            Debug.LogWarning("В модели базы не найден объект Generator.", this);
            return;
        }

        // Генератор получает интерактивный компонент, если его ещё нет.
        Interactable item = source.GetComponent<Interactable>();
        // An existing Interactable is reused, but its settings are overwritten and another
        // listener is added on each Awake.
        if (item == null) item = source.gameObject.AddComponent<Interactable>();
        item.displayName = "Генератор";
        item.allowPickup = false;
        item.allowActivate = true;
        item.actionName = "Пополнить энергию";
        item.showActivationMessage = false;
        item.onActivate.AddListener(Refill);

        // Если у модели нет коллайдеров, по её мешам добавляются сеточные коллайдеры.
        if (source.GetComponentsInChildren<Collider>(true).Length == 0)
        {
            foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                MeshCollider collider = filter.gameObject.AddComponent<MeshCollider>();
                collider.sharedMesh = filter.sharedMesh;
            }
        }
    }

    void Refill(PlayerInteraction actor)
    {
        // Returns silently, with no message, when there is no actor or no resources.
        if (actor == null || actor.Resources == null) return;
        if (airlock == null || !airlock.powerOn)
        {
            actor.ShowMessage("Генератор обесточен");
            return;
        }
        // The order is fill, then sound, then confirmation message; the unpowered path plays no
        // sound.
        actor.Resources.energy.Fill();
        SoundManager.Play2D(refillSound, soundVolume);
        actor.ShowMessage("Энергия скафандра пополнена");
    }
}
