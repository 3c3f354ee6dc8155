using UnityEngine;

// Камень находится в мире и подбирается в ту же руку, что и прочие предметы;
// повторное использование в руке убирает его в рюкзак.
[DisallowMultipleComponent, RequireComponent(typeof(Interactable))]
public sealed class ArtifactStone : MonoBehaviour
{
    [InspectorName("Находка")] public ArtifactKind kind;
    [InspectorName("Реплика при поднятии"), TextArea(2, 4)] public string reply;
    [InspectorName("Озвучка реплики")] public AudioClip replyVoice;
    [Min(1f), InspectorName("Время текста без озвучки (с)")] public float replyDuration = 4f;
    [Range(0f, 1f), InspectorName("Громкость голоса")] public float replyVolume = 1f;
    Interactable item;
    bool announced;
    bool stored;

    void Awake()
    {
        item = GetComponent<Interactable>();
        // The label depends on whether this actor is the one holding the stone.
        item.ActionNameOverride = actor => item.Holder == actor ? "В рюкзак" : "Взять";
    }

    void Start()
    {
        var inventory = FindFirstObjectByType<ArtifactInventory>();
        // Проверка только на старте.
        if (inventory != null && (inventory.Contains(kind) || inventory.IsClaimedByOther(kind, this)))
            gameObject.SetActive(false);
    }

    public void Use(PlayerInteraction actor)
    {
        // The stored flag blocks a second store before Destroy takes effect at the end of the
        // frame.
        if (stored || actor == null) return;
        bool carried = item.Holder == actor;
        if (!carried)
        {
            if (actor.HeldItem != null) { actor.ShowMessage("Руки заняты"); return; }
            actor.TryPickup(item);
            return;
        }

        var inventory = InventoryFor(actor);
        // If the kind is already stored, the stone stays in the hand.
        if (!inventory.TryStore(kind)) return;
        stored = true;
        // Снимаем камень с руки; если при этом уже выведено сообщение, оно остаётся.
        actor.DropItem(false);
        if (string.IsNullOrEmpty(actor.Message)) actor.ShowMessage("Камень в рюкзаке");
        // Hides the stone immediately, since Destroy only removes it later in the frame.
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    public void OnPickedUp(PlayerInteraction actor)
    {
        var inventory = InventoryFor(actor);
        // Защита на случай, если камень этого вида уже собран или поднят другим экземпляром.
        if (inventory.Contains(kind) || inventory.IsClaimedByOther(kind, this))
        {
            // A duplicate is dropped and hidden, but not destroyed.
            actor.DropItem(false);
            gameObject.SetActive(false);
            return;
        }
        // Claims the kind for this instance until it is stored.
        inventory.Track(kind, this);

        // Камень отсоединяется от родителя и переносится в сцену игрока.
        transform.SetParent(null, true);
        var scene = actor.gameObject.scene;
        if (gameObject.scene != scene) UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(gameObject, scene);

        // The reply plays only on the first pickup of this instance.
        if (announced) return;
        announced = true;
        // Text lasts at least as long as the voice. With replyDuration 4 and a 6.5 s clip, it
        // shows for 6.5 s.
        if (!string.IsNullOrEmpty(reply)) actor.ShowMessage(reply, replyVoice != null ? Mathf.Max(replyDuration, replyVoice.length) : replyDuration);
        SoundManager.Play2D(replyVoice, replyVolume);
    }

    static ArtifactInventory InventoryFor(PlayerInteraction actor)
    {
        var inventory = actor.GetComponent<ArtifactInventory>();
        // The actor gets an inventory the first time a stone needs one.
        return inventory != null ? inventory : actor.gameObject.AddComponent<ArtifactInventory>();
    }
}
