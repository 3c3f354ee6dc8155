/*
 * Lists four artifact kinds; InspectorName gives each a Russian label in Unity's inspector.
 */
using UnityEngine;

public enum ArtifactKind
{
    [InspectorName("Земля")]
    Earth,

    [InspectorName("Колесо")]
    Wheel,

    [InspectorName("Спутник")]
    Satellite,

    [InspectorName("Пещера")]
    Cave
}
