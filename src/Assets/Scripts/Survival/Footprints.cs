/*
 * Stamps boot decals under the player on each HeadBob step, and as a pair on hard landings
 * reported by FirstPersonController. Each print raycasts down beside the capsule and keeps the
 * nearest hit that is not part of the player. It accepts only a TerrainCollider, blocks under the
 * generated terrain root, or objects marked with FootprintSurface. Decal projectors come from a
 * fixed ring of maxPrints slots, so once the ring is full the oldest print is moved to the new
 * spot.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

/// <summary>Оставляет следы ботинок декалями на поверхности при шагах и посадке.</summary>
[RequireComponent(typeof(HeadBob), typeof(CapsuleCollider))]
public sealed class Footprints : MonoBehaviour
{
    /// <summary>
    /// This is the projection depth of each decal box, centred on the hit point.
    /// </summary>
    const float SoleThickness = 0.5f;

    [InspectorName("Материал следа")] public Material material;
    [InspectorName("Блочный ландшафт")] public TerrainGenerator blockTerrain;
    [InspectorName("Ширина следа (м)")] [Min(0.05f)] public float width = 0.24f;
    [InspectorName("Длина следа (м)")] [Min(0.05f)] public float length = 0.38f;
    [InspectorName("Расстояние между ногами (м)")] [Min(0f)] public float stance = 0.32f;
    [InspectorName("Максимум следов")] [Range(1, 300)] public int maxPrints = 120;

    HeadBob headBob;
    FirstPersonController controller;
    PlayerInteraction interaction;
    CapsuleCollider capsule;
    readonly RaycastHit[] hits = new RaycastHit[24];
    DecalProjector[] prints;
    int nextPrint;
    bool rightFoot;

    void Awake()
    {
        headBob = GetComponent<HeadBob>();
        controller = GetComponent<FirstPersonController>();
        interaction = GetComponent<PlayerInteraction>();
        capsule = GetComponent<CapsuleCollider>();
        // The ring size is fixed here; changing maxPrints later does not resize it.
        prints = new DecalProjector[Mathf.Max(1, maxPrints)];
    }
    void OnEnable()
    {
        headBob.Step += OnStep;
        controller.Landed += OnLanded;
    }
    void OnDisable()
    {
        headBob.Step -= OnStep;
        controller.Landed -= OnLanded;
    }

    void OnStep()
    {
        // Feet alternate, and the first step lands on the right.
        rightFoot = !rightFoot;
        PlacePrint(rightFoot ? 1 : -1);
    }

    void OnLanded(float speed)
    {
        // Мягкая посадка не оставляет парного отпечатка.
        if (speed < 1.2f) return;
        // A landing at or above 1.2 m/s places both feet at once.
        PlacePrint(-1);
        PlacePrint(1);
    }

    void PlacePrint(int side)
    {
        if (material == null || interaction != null && interaction.IsInsideBase) return;
        // The side is ±1, so each foot sits half the stance to the right or left of centre, 0.2 m
        // ahead.
        Vector3 foot = capsule.bounds.center + transform.right * (stance * 0.5f * side);
        foot += transform.forward * 0.2f;
        // The ray starts 0.6 m above the capsule bottom and reaches 1.2 m, so it finds surfaces up
        // to 0.6 m below the feet.
        foot.y = capsule.bounds.min.y + 0.6f;
        int count = Physics.RaycastNonAlloc(foot, Vector3.down, hits, 1.2f, ~0, QueryTriggerInteraction.Ignore);
        RaycastHit hit = default;
        float closest = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
            if (!hits[i].collider.transform.IsChildOf(transform) && hits[i].distance < closest) { hit = hits[i]; closest = hits[i].distance; }
        // No hit, or a surface steeper than 60° (normal.y below 0.5), leaves no print.
        if (float.IsPositiveInfinity(closest) || hit.normal.y < 0.5f) return;
        bool blockGround = hit.collider is TerrainCollider
                           || blockTerrain != null && blockTerrain.GeneratedRoot != null
                              && hit.collider.transform.IsChildOf(blockTerrain.GeneratedRoot);
        bool markedGround = hit.collider.GetComponentInParent<FootprintSurface>() != null;
        // Следы остаются только на ландшафте и на отмеченных поверхностях.
        if (!blockGround && !markedGround) return;
        DecalProjector print = prints[nextPrint];
        if (print == null)
        {
            print = new GameObject("След ботинка").AddComponent<DecalProjector>();
            print.material = material;
            print.drawDistance = 30f;
            prints[nextPrint] = print;
        }
        // Проектор переносится в сцену поверхности, на которую лёг след.
        if (print.gameObject.scene != hit.collider.gameObject.scene)
            SceneManager.MoveGameObjectToScene(print.gameObject, hit.collider.gameObject.scene);
        // The print's length axis follows the player's facing, flattened onto the surface.
        Vector3 footForward = Vector3.ProjectOnPlane(transform.forward, hit.normal).normalized;
        // The projector's depth axis lies along the surface normal, and its up axis runs along the
        // foot.
        print.transform.SetPositionAndRotation(hit.point, Quaternion.LookRotation(hit.normal, footForward));
        // A zero pivot centres the box on the hit point, so the decal reaches half SoleThickness
        // above and below the surface.
        print.pivot = Vector3.zero;
        print.size = new Vector3(width, length, SoleThickness);
        // The index wraps around the ring; with 120 slots, the 121st print reuses slot 0.
        nextPrint = (nextPrint + 1) % prints.Length;
    }

    void OnDestroy()
    {
        // Every projector created is destroyed along with this component, even those moved into
        // other scenes.
        if (prints == null) return;
        foreach (var print in prints)
            if (print != null) Object.Destroy(print.gameObject);
    }
}

/// <summary>Метка поверхности, на которой остаются следы.</summary>
[DisallowMultipleComponent]
public sealed class FootprintSurface : MonoBehaviour { }
