/*
 * Emits lunar dust at the player's feet on each step and on hard landings. Awake builds a
 * world-space particle system with automatic emission off, and particles come only from manual
 * Emit calls triggered by HeadBob.Step and FirstPersonController.Landed. Each emit raycasts down
 * for the nearest hit on the generated terrain and spawns a few small cubes there. No dust is made
 * inside the base or while the controller is disabled.
 */
using UnityEngine;

// Kicks up fine lunar dust at the feet while the player walks or lands.
[RequireComponent(typeof(FirstPersonController), typeof(HeadBob), typeof(CapsuleCollider))]
public sealed class BootDust : MonoBehaviour
{
    [InspectorName("Лунный ландшафт")] public TerrainGenerator terrain;
    [InspectorName("Материал частиц")] public Material dustMaterial;
    [InspectorName("Частиц на шаг"), Range(0, 20)] public int stepCount = 4;
    [InspectorName("Частиц при приземлении"), Range(0, 40)] public int landingCount = 12;
    [InspectorName("Размер частиц (м)"), Range(0.01f, 0.2f)] public float particleSize = 0.045f;
    [InspectorName("Разлёт частиц"), Min(0f)] public float spread = 0.6f;

    private FirstPersonController controller;
    private PlayerInteraction interaction;
    private HeadBob headBob;
    private CapsuleCollider capsule;
    private ParticleSystem dust;
    private bool rightFoot;
    /// <summary>
    /// Reused ray buffer; hits beyond 16 are dropped.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[16];

    void Awake()
    {
        controller = GetComponent<FirstPersonController>();
        interaction = GetComponent<PlayerInteraction>();
        headBob = GetComponent<HeadBob>();
        capsule = GetComponent<CapsuleCollider>();

        GameObject child = new GameObject("Пыль от ботинок");
        child.transform.SetParent(transform, false);
        dust = child.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = dust.main;
        main.playOnAwake = false;
        main.loop = true;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Caps particles alive at once; extra emits are ignored.
        main.maxParticles = 100;
        // Scales scene gravity to 1.62 m/s²: with 9.81 the modifier is about 0.165. The 0.1 floor
        // avoids dividing by zero.
        main.gravityModifier = 1.62f / Mathf.Max(0.1f, Physics.gravity.magnitude);
        ParticleSystem.EmissionModule emission = dust.emission;
        // Looping play with emission off keeps the system alive for manual Emit calls only.
        emission.enabled = false;
        ParticleSystem.ShapeModule shape = dust.shape;
        shape.enabled = false;

        // A temporary cube lends its built-in mesh; its collider is disabled at once because
        // Destroy takes effect only at the end of the frame.
        GameObject prototype = GameObject.CreatePrimitive(PrimitiveType.Cube);
        ParticleSystemRenderer renderer = child.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Mesh;
        renderer.mesh = prototype.GetComponent<MeshFilter>().sharedMesh;
        renderer.sharedMaterial = dustMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        prototype.GetComponent<Collider>().enabled = false;
        Destroy(prototype);
        dust.Play();
    }

    void OnEnable()
    {
        // Awake has already cached these components, so the subscriptions here find them.
        if (headBob != null) headBob.Step += OnStep;
        if (controller != null) controller.Landed += OnLanded;
    }

    void OnDisable()
    {
        if (headBob != null) headBob.Step -= OnStep;
        if (controller != null) controller.Landed -= OnLanded;
        // Removes dust still in the air when the component turns off.
        if (dust != null) dust.Clear();
    }

    private void OnStep()
    {
        rightFoot = !rightFoot;
        // Alternates feet by shifting 0.18 m to the right or left.
        Emit(stepCount, rightFoot ? 0.18f : -0.18f, 1.0f);
    }

    private void OnLanded(float speed)
    {
        // Light swaying while grounded must not look like a jump.
        if (speed < 1.2f) return;
        // The upward boost rises with landing speed: 1.2 gives 1.0, 3.6 gives 1.3, and 6 or more
        // gives 1.6.
        Emit(landingCount, 0f, Mathf.Lerp(1f, 1.6f, Mathf.InverseLerp(1.2f, 6f, speed)));
    }

    // Dust is emitted only onto the generated lunar terrain below the foot;
    // particles are drawn as small cubes sharing one mesh.
    private void Emit(int count, float side, float strength)
    {
        if (dust == null || terrain == null || terrain.GeneratedRoot == null) return;
        if ((interaction != null && interaction.IsInsideBase) || !controller.isActiveAndEnabled) return;

        // Starts 0.3 m ahead, beside the chosen foot, 0.8 m above the capsule bottom; the 1.6 m
        // ray reaches 0.8 m below the feet.
        Vector3 origin = capsule.bounds.center + transform.forward * 0.3f + transform.right * side;
        origin.y = capsule.bounds.min.y + 0.8f;

        int hitCount = Physics.RaycastNonAlloc(origin, Vector3.down, hits, 1.6f, ~0, QueryTriggerInteraction.Ignore);
        float closest = float.PositiveInfinity;
        Vector3 point = default;
        // RaycastNonAlloc results are unordered, so the loop keeps the nearest hit under the
        // terrain root.
        for (int index = 0; index < hitCount; index++)
        {
            if (!hits[index].collider.transform.IsChildOf(terrain.GeneratedRoot)) continue;
            if (hits[index].distance >= closest) continue;
            closest = hits[index].distance;
            point = hits[index].point;
        }
        // No terrain under the foot, for example on other colliders, means no dust.
        if (closest == float.PositiveInfinity) return;

        for (int index = 0; index < count; index++)
        {
            var parameters = new ParticleSystem.EmitParams();
            parameters.position = point + Vector3.up * 0.04f;
            // Random sideways drift up to spread and an upward speed of 0.25 to 0.8 scaled by
            // strength; the particle's gravity pulls it back down.
            parameters.velocity = new Vector3(Random.Range(-spread, spread), Random.Range(0.25f, 0.8f) * strength, Random.Range(-spread, spread));
            parameters.startSize = particleSize * Random.Range(0.65f, 1.35f);
            parameters.startLifetime = Random.Range(0.45f, 0.9f);
            dust.Emit(parameters, 1);
        }
    }
}
