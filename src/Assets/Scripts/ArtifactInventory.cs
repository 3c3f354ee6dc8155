/*
 * Records which artifact kinds are already stored. Separately, it records which stone instance
 * currently claims each kind that is not yet stored. ArtifactStone checks both to hide or drop a
 * second instance of a kind that is already held.
 */
using System.Collections.Generic;
using UnityEngine;

// Рюкзак с собранными камнями.
[DisallowMultipleComponent]
public sealed class ArtifactInventory : MonoBehaviour
{
    /// <summary>
    /// TryStore never adds the same kind twice.
    /// </summary>
    [SerializeField, InspectorName("Камни в рюкзаке")] List<ArtifactKind> stones = new List<ArtifactKind>();
    readonly Dictionary<ArtifactKind, ArtifactStone> tracked = new Dictionary<ArtifactKind, ArtifactStone>();

    public int Count => stones.Count;

    public bool Contains(ArtifactKind kind) => stones.Contains(kind);

    public bool TryStore(ArtifactKind kind)
    {
        if (Contains(kind)) return false;
        stones.Add(kind);
        // The claim is dropped because Contains now covers this kind.
        tracked.Remove(kind);
        return true;
    }

    // Камень этого вида уже поднят другим экземпляром.
    internal bool IsClaimedByOther(ArtifactKind kind, ArtifactStone stone) =>
        tracked.TryGetValue(kind, out ArtifactStone owner) && owner != null && owner != stone;

    internal void Track(ArtifactKind kind, ArtifactStone stone) => tracked[kind] = stone;
}
