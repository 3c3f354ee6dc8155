/*
 * Spawns purely visual meteor strikes on the generated terrain. Start waits for the player's
 * controller to become active and for an initial delay. It then loops at random intervals, picking
 * a landing point and launching a separate fall coroutine for each strike. FindImpact samples
 * points ahead of the camera across the terrain footprint and validates each one with a downward
 * raycast. FallSequence animates a falling rock, triggers a distance-scaled camera shake, then
 * scatters debris and discards it. Rocks and debris are mesh-only child objects with no colliders
 * or rigidbodies.
 */
using UnityEngine;

public sealed class MeteorShower : MonoBehaviour
{
    [InspectorName("Ландшафт")] public TerrainGenerator terrain;
    [InspectorName("Игрок")] public PlayerInteraction player;
    /// <summary>
    /// ~0 sets every bit, so by default the impact raycast hits every layer.
    /// </summary>
    [InspectorName("Слой земли")] public LayerMask groundLayer = ~0;
    [InspectorName("Материал камней")] public Material rockMaterial;
    /// <summary>
    /// When this is null or empty, CreateVisualRock uses the cube mesh captured in Awake instead.
    /// </summary>
    [InspectorName("Модели метеоритов (Mesh/FBX)")] public Mesh[] meteorMeshes;

    [Header("Частота"), InspectorName("Первая задержка (с)"), Min(0)]
    public float firstDelay = 10f;
    [InspectorName("Интервал мин / макс (с)")]
    public Vector2 interval = new Vector2(20f, 45f);

    [Header("Дистанция и Зона"), Tooltip("Доля радиуса кратера от центра (0 = центр, 1 = самый край)"), InspectorName("Диапазон радиуса кратера")]
    public Vector2 craterRadiusRange = new Vector2(0.55f, 0.92f);
    [InspectorName("Мин. расстояние до игрока (м)")]
    public float minDistanceFromPlayer = 50f;

    [Header("Падение метеорита"), InspectorName("Высота старта (м)"), Min(20)]
    public float height = 120f;
    [InspectorName("Время падения (с)"), Min(.5f)]
    public float fallTime = 2.8f;
    [InspectorName("Размер метеорита (м)"), Min(.5f)]
    public float rockSize = 7.5f;

    [Header("Толчок камеры при ударе"), InspectorName("Радиус толчка (м)"), Min(0)]
    public float impactShakeRadius = 240f;
    [InspectorName("Амплитуда вблизи (м)"), Min(0)]
    public float impactShakeAmplitude = 0.060f;
    [InspectorName("Длительность толчка (с)"), Min(0)]
    public float impactShakeDuration = 0.26f;

    [Header("Осколки при взрыве"), InspectorName("Количество осколков"), Range(0, 30)]
    public int debrisCount = 14;
    [InspectorName("Сила разлёта")]
    public float debrisScatterSpeed = 12f;

    Mesh cubeMesh;
    HeadBob headBob;
    PlayerModeController playerModes;

    void Awake()
    {
        // The temporary primitive is destroyed right away, but its shared built-in cube mesh is
        // kept as the fallback rock shape.
        var temp = GameObject.CreatePrimitive(PrimitiveType.Cube);
        cubeMesh = temp.GetComponent<MeshFilter>().sharedMesh;
        Object.Destroy(temp);
    }

    System.Collections.IEnumerator Start()
    {
        // Without a terrain or player the loop never starts, so no meteors fall for this
        // component's lifetime.
        if(!terrain || !player) yield break;
        var controller = player.GetComponent<FirstPersonController>();
        headBob = player.GetComponent<HeadBob>();
        playerModes = player.GetComponent<PlayerModeController>();
        while(controller && !controller.isActiveAndEnabled) yield return null;
        yield return new WaitForSeconds(firstDelay);

        while(true)
        {
            // A strike is tried only on the open surface during active play with a locked cursor
            // and a focused window; skipped ticks still wait a full interval. Each fall runs in
            // its own coroutine, so falls can overlap.
            if(player && !player.IsInsideBase && !player.IsInsideCave && controller && controller.isActiveAndEnabled && Cursor.lockState == CursorLockMode.Locked && Application.isFocused && FindImpact(out var impact)) StartCoroutine(FallSequence(impact));
            // Example: interval (20, 45) gives a wait of 20..45 s; an inverted (30, 10) gives
            // 30..30.1 s.
            yield return new WaitForSeconds(Random.Range(Mathf.Max(1f, interval.x), Mathf.Max(interval.x + 0.1f, interval.y)));
        }
    }

    bool FindImpact(out Vector3 impact)
    {
        impact = Vector3.zero;

        Transform camT = player.viewCamera ? player.viewCamera.transform : player.transform;
        float yaw = camT.eulerAngles.y;

        // Up to ten random candidates; if all of them fail, no meteor falls on this tick.
        for(int attempt = 0; attempt < 10; attempt++)
        {
            // Keeps candidates within a 140° cone centred on the camera's facing, so strikes tend
            // to land in view.
            float angle = (yaw + Random.Range(-70f, 70f)) * Mathf.Deg2Rad;
            float normDist = Random.Range(craterRadiusRange.x, craterRadiusRange.y);
            // Sin and cos scale each axis's half-extent, tracing an ellipse in terrain-local
            // space. Example: width 100, cellSize 2 and normDist 0.6 reach up to 60 m along x.
            Vector3 local = new Vector3(Mathf.Sin(angle) * terrain.width * terrain.cellSize * .5f * normDist, 0, Mathf.Cos(angle) * terrain.length * terrain.cellSize * .5f * normDist);
            // Starts 350 m above the candidate and casts down 700 m, so ground within ±350 m of
            // the terrain's plane is found.
            if(Physics.Raycast(terrain.transform.TransformPoint(local) + Vector3.up * 350, Vector3.down, out var hit, 700, groundLayer))
            {
                // A normal y of at least 0.4 limits the slope to about 66°, rejecting cliffs.
                bool verticalEnough = hit.normal.y >= .4f;
                // When no generated root is set, any collider on the ground layers counts.
                bool insideGeneratedTerrain = !terrain.GeneratedRoot || hit.collider.transform.IsChildOf(terrain.GeneratedRoot);
                bool farEnoughFromPlayer = Vector3.Distance(hit.point, player.transform.position) >= minDistanceFromPlayer;
                if(verticalEnough && insideGeneratedTerrain && farEnoughFromPlayer)
                {
                    impact = hit.point;
                    return true;
                }
            }
        }
        return false;
    }

    System.Collections.IEnumerator FallSequence(Vector3 impact)
    {
        // Example: rockSize 7.5 gives a rock of about 6.4 to 9.4 m; the same multiplier later
        // scales the shake.
        float sizeMultiplier = Random.Range(.85f, 1.25f);
        float actualSize = rockSize * sizeMultiplier;

        var rock = CreateVisualRock(actualSize);
        // The start point is offset up to 25 m horizontally, so the rock comes in at a slant.
        Vector3 start = impact + Vector3.up * height + new Vector3(Random.Range(-25f, 25f), 0, Random.Range(-25f, 25f));
        rock.transform.position = start;

        float t = 0;
        while(t < fallTime) {
            t += Time.deltaTime;
            float p = Mathf.Clamp01(t / fallTime);
            // Squaring the progress makes the rock start slow and accelerate; the clamp puts it
            // exactly on the impact point at fallTime.
            rock.transform.position = Vector3.Lerp(start, impact, p * p);
            rock.transform.Rotate(40 * Time.deltaTime, 65 * Time.deltaTime, 20 * Time.deltaTime);
            yield return null;
        }
        Destroy(rock);

        ShakeOnImpact(impact, sizeMultiplier);

        if(debrisCount <= 0) yield break;
        var pieces = new Transform[debrisCount];
        var velocities = new Vector3[debrisCount];
        for(int i = 0; i < debrisCount; i++) {
            // Each fragment is 18–32% of this meteor's actual size.
            float pieceSize = actualSize * Random.Range(.18f, .32f);
            var piece = CreateVisualRock(pieceSize);
            piece.transform.position = impact + Vector3.up * .5f;
            pieces[i] = piece.transform;
            // Vertical speed is always upward, at 40–100% of the scatter speed, so pieces rise
            // before they fall.
            velocities[i] = new Vector3(Random.Range(-debrisScatterSpeed, debrisScatterSpeed), Random.Range(debrisScatterSpeed * .4f, debrisScatterSpeed), Random.Range(-debrisScatterSpeed, debrisScatterSpeed));
        }
        t = 0;
        // Debris has no colliders, so it is removed after this fixed time even if it has sunk
        // below the ground.
        float debrisLifetime = 3.2f;
        while(t < debrisLifetime) {
            t += Time.deltaTime;
            // The null check skips pieces that were already destroyed elsewhere.
            for(int i = 0; i < debrisCount; i++) if(pieces[i]) {
                // Gravity is integrated by hand at 1.62 m/s², matching MoonGravityBody's default.
                velocities[i] += Vector3.down * (1.62f * Time.deltaTime);
                pieces[i].position += velocities[i] * Time.deltaTime;
                pieces[i].Rotate(80 * Time.deltaTime, 40 * Time.deltaTime, 60 * Time.deltaTime);
            }
            yield return null;
        }
        for(int i = 0; i < debrisCount; i++) if(pieces[i]) Destroy(pieces[i].gameObject);
    }

    void ShakeOnImpact(Vector3 impact, float sizeMultiplier)
    {
        // Shakes only in gameplay mode and only if HeadBob and PlayerModeController were found in
        // Start.
        if(player == null || headBob == null || playerModes == null || playerModes.Mode != PlayerMode.Gameplay) return;
        if(player.IsInsideBase || player.IsInsideCave) return;
        if(impactShakeRadius <= 0f) return;
        if(Cursor.lockState != CursorLockMode.Locked || !Application.isFocused) return;

        float dist = Vector3.Distance(impact, player.transform.position);
        // Loudness falls linearly from 1 at the impact to 0 at the radius and beyond, then
        // SmoothStep eases it. Example: 60 m away with a radius of 240 gives 0.75, smoothed to
        // about 0.84, so the amplitude is 0.060 × 0.84 ≈ 0.051 m at multiplier 1.
        float boomLoudness = 1f - Mathf.Clamp01(dist / impactShakeRadius);
        float curvedLoudness = Mathf.SmoothStep(0f, 1f, boomLoudness);

        headBob.PlayImpactShake(impactShakeAmplitude * sizeMultiplier * curvedLoudness, impactShakeDuration);
    }

    GameObject CreateVisualRock(float size)
    {
        var obj = new GameObject("MeteorRock");
        // Rocks are parented to the shower while keeping their world position, so destroying this
        // GameObject also removes rocks in flight.
        obj.transform.SetParent(transform, true);
        // Non-uniform random scale makes rocks that share a mesh look different.
        obj.transform.localScale = new Vector3(size, size * Random.Range(.7f, 1.1f), size * Random.Range(.8f, 1.2f));
        obj.transform.rotation = Random.rotation;

        var mf = obj.AddComponent<MeshFilter>();
        if(meteorMeshes != null && meteorMeshes.Length > 0)
            mf.sharedMesh = meteorMeshes[Random.Range(0, meteorMeshes.Length)];
        else
            mf.sharedMesh = cubeMesh;

        var mr = obj.AddComponent<MeshRenderer>();
        if(rockMaterial) mr.sharedMaterial = rockMaterial;
        return obj;
    }
}
