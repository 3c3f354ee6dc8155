/*
 * Runs a throwing minigame in which the player throws stones at a satellite until enough hits
 * slide it over and let it fall. StartGame puts the player in a Minigame session, and EnterGame
 * swaps in a copied camera behind a fade. While the left button is held, Update sweeps a power
 * marker; on release, GetThrowDirection turns the marker into a launch angle and ThrowStone flies
 * a physics stone. Before each round, PrepareRound places the hit zone, and CalibrateThrow solves
 * the launch speed and the band of angles that reach the target. The flying flag blocks input
 * during fades and flights, and ExitGame and RestorePlayer hand control back.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

public sealed class StoneMinigame : MonoBehaviour
{
    [Header("Объекты мини-игры")]
    [InspectorName("Точка игрока")]
    public Transform startPoint;
    [InspectorName("Спутник")]
    public Transform satellite;
    [InspectorName("Физика спутника")]
    public Rigidbody satelliteBody;
    [InspectorName("Корпус-мишень")]
    public Collider targetCollider;
    [InspectorName("Образцы камней")]
    public MeshFilter[] stoneModels;
    [InspectorName("Взаимодействие с коробкой")]
    public Interactable startInteraction;

    [Header("Интерфейс")]
    [InspectorName("Панель мини-игры")]
    public GameObject panel;
    [InspectorName("Шкала силы")]
    public RectTransform powerBar;
    [InspectorName("Указатель силы")]
    public RectTransform powerMarker;
    [InspectorName("Зоны шкалы")]
    public RectTransform[] strongZones;
    [InspectorName("Подсказка")]
    public Text hint;
    [InspectorName("Затемнение")]
    public Image fadeImage;
    [InspectorName("Прицел тира")]
    public GameObject aimReticle;

    [Header("Настройки")]
    [InspectorName("Высота камеры (м)")]
    public float cameraHeight = 1.6f;
    [InspectorName("Скорость указателя в первом раунде")]
    public float markerSpeed = 0.65f;
    [InspectorName("Ускорение указателя за раунд")]
    public float markerSpeedStep = 0.18f;
    [InspectorName("Ширина зоны в первом раунде")]
    [Range(0.03f, 0.3f)]
    public float startZoneWidth = 0.18f;
    [InspectorName("Ширина зоны в последнем раунде")]
    [Range(0.02f, 0.2f)]
    public float endZoneWidth = 0.06f;
    [InspectorName("Максимальный полёт камеры (с)")]
    public float flightLimit = 7f;
    [InspectorName("Попаданий до падения")]
    [Min(1)]
    public int requiredProgress = 5;
    [InspectorName("Сдвиг за попадание (м)")]
    [Min(0f)]
    public float slidePerHit = 0.4f;
    [InspectorName("Пауза после столкновения (с)")]
    [Min(0f)]
    public float impactHold = 1f;
    [InspectorName("Время возврата камеры (с)")]
    [Min(0.1f)]
    public float cameraReturnTime = 1f;
    [InspectorName("Время затемнения (с)")]
    [Min(0.1f)]
    public float fadeDuration = 0.7f;
    /// <summary>
    /// Shown as the hint at the start of every round. After a miss it comes back only through
    /// RestoreHintAfterMiss.
    /// </summary>
    private const string Instructions = "Удерживайте ЛКМ и отпустите в зоне · Esc — выйти";
    /// <summary>
    /// Distance in metres from the camera to where a stone appears along its launch direction. Both
    /// the real throw and the flight prediction use it.
    /// </summary>
    private const float SpawnDistance = 0.7f;
    /// <summary>
    /// Shared sphere-cast buffer for flight prediction. Each cast reports at most 16 hits.
    /// </summary>
    private readonly RaycastHit[] predictionHits = new RaycastHit[16];

    private PlayerInteraction player;
    /// <summary>
    /// Returned by PlayerModeController.TryEnter and ended exactly once, in RestorePlayer.
    /// </summary>
    private PlayerModeController.Session session;
    private Camera originalCamera;
    private Camera gameCamera;
    private bool active;
    private bool aimingThrow;
    /// <summary>
    /// True while fading, flying or returning the camera. Update ignores the mouse then, and Escape
    /// is refused so an exit cannot overlap a throw.
    /// </summary>
    private bool flying;
    private bool complete;
    private float markerTime;
    private float zoneCenter;
    private float currentZoneWidth;
    private float launchSpeed;
    private float launchAngle;
    /// <summary>
    /// lowerAngle and upperAngle are the lowest and highest launch angles, in degrees, that still
    /// hit the target. FindHitBoundary fills them around launchAngle.
    /// </summary>
    private float lowerAngle;
    private float upperAngle;
    /// <summary>
    /// Position of the satellite before any hit. Every slide is measured from here, so hits do not
    /// add up rounding drift.
    /// </summary>
    private Vector3 satelliteStart;
    private Vector3 slideDirection;
    private int progress;
    private bool instructionsShown;

    public bool IsComplete => complete;
    public event System.Action Completed;

    public void StartGame(PlayerInteraction actor)
    {
        // A second call is ignored while a game is running or after the satellite has fallen.
        if (active || complete || actor == null || startPoint == null || satellite == null)
            return;

        RelayRepairProgress repair = actor.GetComponent<RelayRepairProgress>();
        // A player who already carries the radio module gets no game, and the box stops offering
        // it.
        if (repair != null && repair.HasRadioModule)
        {
            DisableStartInteraction();
            return;
        }
        if (actor.HeldItem != null)
        {
            actor.ShowMessage("Освободите руки перед бросками");
            return;
        }
        if (actor.GetComponent<FirstPersonController>() == null || actor.GetComponent<Rigidbody>() == null ||
            actor.viewCamera == null || stoneModels == null || stoneModels.Length == 0)
            return;
        // If the session cannot be entered, nothing has been changed yet, so returning leaves the
        // player untouched.
        if (!PlayerModeController.TryEnter(actor, this, PlayerMode.Minigame, out session, true))
            return;

        player = actor;
        originalCamera = actor.viewCamera;
        active = true;
        LockCursor();
        // Set to true before the fade so that neither input nor Escape works until EnterGame
        // finishes.
        flying = true;
        SetReticle(false);
        if (panel != null) panel.SetActive(true);
        if (fadeImage != null) fadeImage.color = Color.clear;
        if (powerBar != null) powerBar.gameObject.SetActive(false);
        UpdateHint("");
        StartCoroutine(EnterGame());
    }

    private IEnumerator EnterGame()
    {
        yield return Fade(0f, 1f, fadeDuration);

        GameObject cameraObject = new GameObject("Камера бросков");
        gameCamera = cameraObject.AddComponent<Camera>();
        // The new camera copies the player's camera settings, plus its pixelation and URP
        // post-processing and antialiasing. This keeps the image unchanged when the view switches
        // behind the black fade.
        gameCamera.CopyFrom(originalCamera);
        if (originalCamera.TryGetComponent(out Pixelation pixelation)) pixelation.CopySettingsTo(gameCamera);
        UniversalAdditionalCameraData originalData = originalCamera.GetUniversalAdditionalCameraData();
        UniversalAdditionalCameraData gameData = gameCamera.GetUniversalAdditionalCameraData();
        gameData.renderPostProcessing = originalData.renderPostProcessing;
        gameData.antialiasing = originalData.antialiasing;
        originalCamera.enabled = false;

        gameCamera.transform.position = startPoint.position + Vector3.up * cameraHeight;
        Vector3 toTarget = TargetCenter() - gameCamera.transform.position;
        gameCamera.transform.rotation = Quaternion.LookRotation(toTarget);
        // Captured only when there have been no hits. After an exit and a return, the slide keeps
        // counting from the first base position.
        if (progress == 0) satelliteStart = satellite.position;
        // Horizontal direction from the player's start point toward the satellite, so hits push
        // the satellite away from the thrower.
        slideDirection = Vector3.ProjectOnPlane(satelliteStart - startPoint.position, Vector3.up).normalized;
        UpdateHint(Instructions);
        PrepareRound();
        yield return Fade(1f, 0f, fadeDuration);

        ControlsIntroduction introduction = player.GetComponent<ControlsIntroduction>();
        // The introduction is shown once per component. Throwing stays blocked until the player
        // closes it.
        if (!instructionsShown && introduction != null && introduction.ShowMinigameInstructions())
        {
            instructionsShown = true;
            while (introduction.CustomOpen) yield return null;
        }
        flying = false;
        SetReticle(true);
    }

    private void Update()
    {
        if (!active || Keyboard.current == null)
            return;
        if (Keyboard.current.escapeKey.wasPressedThisFrame && !flying)
        {
            StartCoroutine(ExitGame());
            return;
        }
        if (flying || Mouse.current == null || !Application.isFocused)
            return;

        if (Mouse.current.leftButton.wasPressedThisFrame)
        {
            aimingThrow = true;
            markerTime = 0f;
            if (powerBar != null) powerBar.gameObject.SetActive(true);
        }
        if (!aimingThrow)
            return;

        // The sweep speeds up with each hit. For example, after two hits it is 0.65 + 0.18·2 =
        // 1.01 bar widths per second.
        markerTime += Time.deltaTime * (markerSpeed + markerSpeedStep * progress);
        // PingPong bounces the marker between 0 and 1 across the bar. The bar's centre is 0.5,
        // which is why 0.5 is subtracted to place it.
        float marker = Mathf.PingPong(markerTime, 1f);
        if (powerMarker != null && powerBar != null)
            powerMarker.anchoredPosition = new Vector2((marker - 0.5f) * powerBar.rect.width, 0f);

        if (Mouse.current.leftButton.wasReleasedThisFrame)
        {
            aimingThrow = false;
            if (powerBar != null) powerBar.gameObject.SetActive(false);
            StartCoroutine(ThrowStone(GetThrowDirection(marker)));
        }
    }

    private void PrepareRound()
    {
        if (strongZones == null || powerBar == null || gameCamera == null)
            return;
        // The difficulty goes from 0 on the first round to 1 on the last one. With
        // requiredProgress 5 and two hits: 2/4 = 0.5, so the zone width is Lerp(0.18, 0.06, 0.5) =
        // 0.12 of the bar.
        float difficulty = (float)progress / Mathf.Max(1, requiredProgress - 1);
        currentZoneWidth = Mathf.Lerp(startZoneWidth, endZoneWidth, difficulty);
        // The zone centre stays between 0.2 and 0.8, so a zone of up to 0.3 width never runs off
        // either end of the bar.
        zoneCenter = Random.Range(0.2f, 0.8f);
        for (int index = 0; index < strongZones.Length; index++)
        {
            if (strongZones[index] == null) continue;
            // Only the first zone object is used and sized. Any others are hidden.
            strongZones[index].gameObject.SetActive(index == 0);
            if (index == 0)
            {
                strongZones[index].anchoredPosition = new Vector2((zoneCenter - 0.5f) * powerBar.rect.width, 0f);
                strongZones[index].sizeDelta = new Vector2(currentZoneWidth * powerBar.rect.width, 24f);
            }
        }
        // Moving the marker to the last sibling draws it above the zone.
        if (powerMarker != null) powerMarker.SetAsLastSibling();
        // This runs only when zones, the bar and the game camera all exist, because of the early
        // return above.
        CalibrateThrow();
    }

    // Перед каждым раундом вычисляем баллистический бросок из текущей камеры
    // к цели; H = 2·cos²θ·(d·tanθ − y).
    private void CalibrateThrow()
    {
        Vector3 toTarget = TargetCenter() - gameCamera.transform.position;
        float horizontal = new Vector2(toTarget.x, toTarget.z).magnitude;
        // The launch angle is the elevation to the target plus 35°, kept between 35° and 70°. A
        // target level with the camera gets 35°.
        launchAngle = Mathf.Clamp(Mathf.Atan2(toTarget.y, Mathf.Max(0.01f, horizontal)) * Mathf.Rad2Deg + 35f, 35f, 70f);

        float radians = launchAngle * Mathf.Deg2Rad;
        // Distances are measured from the spawn point 0.7 m out along the launch direction, not
        // from the camera.
        float pathLength = Mathf.Max(0.01f, horizontal - SpawnDistance * Mathf.Cos(radians));
        float pathHeight = toTarget.y - SpawnDistance * Mathf.Sin(radians);
        float shape = 2f * Mathf.Cos(radians) * Mathf.Cos(radians) * (pathLength * Mathf.Tan(radians) - pathHeight);
        // Solves v² = g·d² / H with g = 1.62, the same downward acceleration the projectile
        // applies. For a level target 10 m away at 35°: d ≈ 9.43, y ≈ −0.40, H ≈ 9.40, which gives
        // v ≈ 3.9 m/s.
        launchSpeed = Mathf.Sqrt(1.62f * pathLength * pathLength / Mathf.Max(0.01f, shape));

        // Бросок и упреждение проверяются без ожидания кадра: Unity не успевает
        // синхронизировать только что созданные Rigidbody коллайдеры в editor mode.
        Physics.SyncTransforms();
        lowerAngle = FindHitBoundary(-1);
        upperAngle = FindHitBoundary(1);
    }

    private Vector3 TargetCenter()
    {
        // A set target collider defines the aim point. Otherwise the first collider under the
        // satellite is used, and the satellite's pivot comes last.
        if (targetCollider != null) return targetCollider.bounds.center;
        Collider modelCollider = satellite.GetComponentInChildren<Collider>();
        return modelCollider != null ? modelCollider.bounds.center : satellite.position;
    }

    private Vector3 GetThrowDirection(float marker)
    {
        Vector3 horizontal = Vector3.ProjectOnPlane(TargetCenter() - gameCamera.transform.position, Vector3.up).normalized;
        // Scaled so that −1 and +1 are the zone's edges and 0 is its centre. With centre 0.5,
        // width 0.12 and marker 0.62, fromCenter is 2.
        float fromCenter = (marker - zoneCenter) / Mathf.Max(0.001f, currentZoneWidth * 0.5f);
        // Below the centre the angle drops toward lowerAngle, and above it rises toward
        // upperAngle. Inside the zone the result therefore stays in the band that was measured to
        // hit.
        float sideRange = fromCenter < 0f ? launchAngle - lowerAngle : upperAngle - launchAngle;
        float magnitude = Mathf.Abs(fromCenter);
        // Outside the zone the angle moves past the hit band by 0.6° plus 8° for each zone
        // half-width beyond the edge. For fromCenter 2 that is 8.6° beyond.
        float missMargin = magnitude > 1f ? 0.6f + (magnitude - 1f) * 8f : 0f;
        float offset = Mathf.Min(magnitude, 1f) * sideRange + missMargin;
        float angle = Mathf.Clamp(launchAngle + Mathf.Sign(fromCenter) * offset, 1f, 89f);
        if (magnitude > 1f)
        {
            // If the shifted angle still reaches the target, it is pushed out 0.5° at a time until
            // it misses or reaches the 1°–89° limit. Outside the zone, a miss is then guaranteed
            // whenever such an angle exists.
            while (HitsTargetAtAngle(angle))
            {
                float nextAngle = Mathf.Clamp(angle + Mathf.Sign(fromCenter) * 0.5f, 1f, 89f);
                if (Mathf.Approximately(nextAngle, angle)) break;
                angle = nextAngle;
            }
        }
        float radians = angle * Mathf.Deg2Rad;
        return horizontal * Mathf.Cos(radians) + Vector3.up * Mathf.Sin(radians);
    }

    private float FindHitBoundary(int side)
    {
        // If even the calibrated angle misses, each side gets a fixed 0.4° range, so
        // GetThrowDirection still has a spread to work with.
        if (!HitsTargetAtAngle(launchAngle)) return launchAngle + side * 0.4f;

        float valid = launchAngle;
        float invalid = side < 0 ? 1f : 89f;
        while (Mathf.Abs(valid - invalid) > 0.001f)
        {
            // Walks outward in 1° steps until an angle misses. Nine halvings then narrow the edge
            // to about 0.002°.
            float candidate = Mathf.Clamp(valid + side, 1f, 89f);
            if (!HitsTargetAtAngle(candidate))
            {
                for (int iteration = 0; iteration < 9; iteration++)
                {
                    float middle = (valid + candidate) * 0.5f;
                    if (HitsTargetAtAngle(middle)) valid = middle;
                    else candidate = middle;
                }
                return valid;
            }
            valid = candidate;
        }
        // Reached only when every step up to the 1° or 89° limit still hits.
        return valid;
    }

    private bool HitsTargetAtAngle(float degrees)
    {
        Vector3 horizontal = Vector3.ProjectOnPlane(TargetCenter() - gameCamera.transform.position, Vector3.up).normalized;
        float radians = degrees * Mathf.Deg2Rad;
        Vector3 direction = horizontal * Mathf.Cos(radians) + Vector3.up * Mathf.Sin(radians);
        Vector3 start = gameCamera.transform.position + direction * SpawnDistance;
        Vector3 previous = start;
        for (float time = 0.1f; time <= flightLimit; time += 0.1f)
        {
            // Uses the same 0.1 s time as the flight: 0.81 is half of 1.62. The t·fixedDeltaTime
            // term matches the position that fixed-step physics reaches when velocity is updated
            // before position.
            Vector3 position = start + direction * launchSpeed * time - Vector3.up * (0.81f * (time * time + time * Time.fixedDeltaTime));
            Vector3 delta = position - previous;
            // The radius of 0.09 matches the real stone's collider: 0.45 × the largest mesh size,
            // scaled by 0.2 / that size.
            int count = Physics.SphereCastNonAlloc(previous, 0.09f, delta.normalized, predictionHits, delta.magnitude, ~0, QueryTriggerInteraction.Ignore);
            Collider nearest = null;
            float nearestDistance = float.PositiveInfinity;
            for (int index = 0; index < count; index++)
            {
                // The player's own colliders are skipped, as the real stone ignores them. The
                // nearest other hit decides the result.
                if (predictionHits[index].collider.transform.IsChildOf(player.transform)) continue;
                if (predictionHits[index].distance >= nearestDistance) continue;
                nearest = predictionHits[index].collider;
                nearestDistance = predictionHits[index].distance;
            }
            if (nearest != null)
            {
                // Striking any other object first counts as a miss. A flight that runs past
                // flightLimit without touching anything also misses.
                return targetCollider != null
                    ? nearest == targetCollider
                    : nearest.transform == satellite || nearest.transform.IsChildOf(satellite);
            }
            previous = position;
        }
        return false;
    }

    private IEnumerator ThrowStone(Vector3 direction)
    {
        flying = true;
        SetReticle(false);
        UpdateHint("Камень в полёте");
        MeshFilter model = stoneModels[Random.Range(0, stoneModels.Length)];
        // A missing model gives up the throw and hands control back without spawning anything.
        if (model == null || model.sharedMesh == null) { flying = false; SetReticle(true); yield break; }

        GameObject stone = new GameObject("Камень мини-игры");
        stone.AddComponent<MeshFilter>().sharedMesh = model.sharedMesh;
        MeshRenderer renderer = stone.AddComponent<MeshRenderer>();
        MeshRenderer sourceRenderer = model.GetComponent<MeshRenderer>();
        if (sourceRenderer != null) renderer.sharedMaterial = sourceRenderer.sharedMaterial;
        Vector3 meshSize = model.sharedMesh.bounds.size;
        float largestDimension = Mathf.Max(meshSize.x, meshSize.y, meshSize.z, 0.001f);
        // Every stone model is scaled so that its largest size is 0.2 m.
        stone.transform.localScale = Vector3.one * (0.2f / largestDimension);
        stone.transform.position = gameCamera.transform.position + direction * SpawnDistance;
        SphereCollider collider = stone.AddComponent<SphereCollider>();
        collider.radius = largestDimension * 0.45f;
        Rigidbody body = stone.AddComponent<Rigidbody>();
        // Gravity is applied by StoneMinigameProjectile instead, at 1.62 m/s², so the flight
        // matches the prediction and the launch speed solved for it.
        body.useGravity = false;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        StoneMinigameProjectile projectile = stone.AddComponent<StoneMinigameProjectile>();
        projectile.target = satellite;
        projectile.targetCollider = targetCollider;
        // The stone spawns 0.7 m in front of the player's camera. Without these calls it could
        // strike the player's own body.
        foreach (Collider playerCollider in player.GetComponentsInChildren<Collider>()) Physics.IgnoreCollision(collider, playerCollider);

        body.linearVelocity = direction * launchSpeed;
        Quaternion aim = gameCamera.transform.rotation;
        Vector3 horizontalDirection = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
        float time = 0f;
        // The chase camera follows 1.3 m behind and 0.45 m above the stone. It stops on contact,
        // after flightLimit seconds, or when the game is closed.
        while (!projectile.collided && time < flightLimit && active)
        {
            time += Time.deltaTime;
            if (stone == null) break;
            gameCamera.transform.position = stone.transform.position - horizontalDirection * 1.3f + Vector3.up * 0.45f;
            gameCamera.transform.rotation = Quaternion.LookRotation(stone.transform.position - gameCamera.transform.position);
            yield return null;
        }

        bool hit = projectile != null && projectile.hitTarget;
        if (hit)
        {
            // Progress never goes above requiredProgress.
            progress = Mathf.Min(requiredProgress, progress + 1);
            UpdateHint("Попадание! Спутник сдвинулся");
            // The target is absolute. After the third hit with slidePerHit 0.4, it is 1.2 m from
            // satelliteStart.
            Vector3 destination = satelliteStart + slideDirection * (slidePerHit * progress);
            // Спутник плавно сдвигается, а не телепортируется.
            Vector3 from = satellite.position;
            // Each fixed step adds 1.5 × fixedDeltaTime, so the slide takes about 0.67 s of
            // physics time, whatever the frame rate. A Rigidbody is moved with MovePosition so
            // collisions still register.
            for (float elapsed = 0f; elapsed < 1f; elapsed += Time.fixedDeltaTime * 1.5f)
            {
                Vector3 next = Vector3.Lerp(from, destination, Mathf.SmoothStep(0f, 1f, elapsed));
                if (satelliteBody != null) satelliteBody.MovePosition(next);
                else satellite.position = next;
                yield return new WaitForFixedUpdate();
            }
            if (satelliteBody != null) satelliteBody.position = destination;
            else satellite.position = destination;
            if (progress >= requiredProgress)
            {
                complete = true;
                DisableStartInteraction();
                // Completed fires before the satellite is released. Subscribers see the finished
                // state at once.
                Completed?.Invoke();
                UpdateHint("Спутник падает!");
                if (satelliteBody != null)
                {
                    // Turning off kinematic mode gives the satellite to physics. A 1.5 m/s push
                    // along the slide direction sends it over.
                    satelliteBody.isKinematic = false;
                    satelliteBody.AddForce(slideDirection * 1.5f, ForceMode.VelocityChange);
                }
            }
        }
        else
        {
            UpdateHint("Промах · попробуйте ещё раз");
        }
        // Only misses start the timed hint reset. A hit restores the instructions after the camera
        // comes back.
        if (!hit) StartCoroutine(RestoreHintAfterMiss());

        // The pause happens only after a real contact. On a hit it is 0.65 s shorter, roughly the
        // time the slide already took.
        if (projectile != null && projectile.collided) yield return new WaitForSeconds(Mathf.Max(0f, impactHold - (hit ? 0.65f : 0f)));
        Destroy(stone);
        // On the final hit the camera never returns; the game exits straight away.
        if (complete)
        {
            yield return ExitGame();
            yield break;
        }

        // The camera eases back to the start point and to the aim rotation saved at launch. The
        // next round is then calibrated from that exact pose.
        Vector3 cameraFrom = gameCamera.transform.position;
        Vector3 cameraTo = startPoint.position + Vector3.up * cameraHeight;
        Quaternion cameraRotation = gameCamera.transform.rotation;
        float duration = Mathf.Max(0.1f, cameraReturnTime);
        for (float elapsed = 0f; elapsed < 1f; elapsed += Time.deltaTime / duration)
        {
            float smooth = Mathf.SmoothStep(0f, 1f, elapsed);
            gameCamera.transform.position = Vector3.Lerp(cameraFrom, cameraTo, smooth);
            gameCamera.transform.rotation = Quaternion.Slerp(cameraRotation, aim, smooth);
            yield return null;
        }
        gameCamera.transform.position = cameraTo;
        gameCamera.transform.rotation = aim;
        PrepareRound();
        if (hit) UpdateHint(Instructions);
        flying = false;
        SetReticle(true);
    }

    private void SetReticle(bool visible)
    {
        if (aimReticle != null) aimReticle.SetActive(visible);
    }

    public void DisableStartInteraction()
    {
        if (startInteraction == null)
            return;
        startInteraction.allowActivate = false;
        startInteraction.enabled = false;
    }

    private void UpdateHint(string value)
    {
        if (hint != null) hint.text = value;
    }

    private IEnumerator RestoreHintAfterMiss()
    {
        yield return new WaitForSeconds(2f);
        // The hint changes back only if the miss message is still shown. A later hit, an exit or
        // completion keeps its own text.
        if (active && !complete && hint != null && hint.text == "Промах · попробуйте ещё раз")
            UpdateHint(Instructions);
    }

    private IEnumerator Fade(float from, float to, float duration)
    {
        if (fadeImage == null) yield break;
        // Alpha moves in a straight line, and the duration is kept to at least 0.1 s. The last
        // line sets the exact end value, because the loop stops just short of 1.
        for (float elapsed = 0f; elapsed < 1f; elapsed += Time.deltaTime / Mathf.Max(0.1f, duration))
        {
            fadeImage.color = new Color(0f, 0f, 0f, Mathf.Lerp(from, to, elapsed));
            yield return null;
        }
        fadeImage.color = new Color(0f, 0f, 0f, to);
    }

    private IEnumerator ExitGame()
    {
        // Guards against a second exit. flying is set at once so Escape and throws stay blocked
        // during both fades.
        if (!active) yield break;
        flying = true;
        aimingThrow = false;
        SetReticle(false);
        if (powerBar != null) powerBar.gameObject.SetActive(false);
        UpdateHint("");
        yield return Fade(0f, 1f, fadeDuration);
        // The camera switch happens while the screen is fully black.
        if (originalCamera != null) originalCamera.enabled = true;
        if (gameCamera != null) Destroy(gameCamera.gameObject);
        yield return Fade(1f, 0f, fadeDuration);
        RestorePlayer();
    }

    private void RestorePlayer()
    {
        // Runs both at the end of ExitGame and from OnDisable. The active flag makes sure the
        // session ends only once.
        if (!active)
            return;
        ControlsIntroduction introduction = player != null ? player.GetComponent<ControlsIntroduction>() : null;
        // An introduction left open is closed, so it does not outlive the minigame.
        if (introduction != null && introduction.CustomOpen) introduction.Continue();
        active = false;
        flying = false;
        aimingThrow = false;
        SetReticle(false);
        if (panel != null) panel.SetActive(false);
        // Repeats the camera handover for the OnDisable path, where ExitGame may have been stopped
        // part-way.
        if (originalCamera != null) originalCamera.enabled = true;
        if (gameCamera != null) Destroy(gameCamera.gameObject);
        session.End();
        if (complete && player != null)
            player.ShowMessage("Спутник упал в кратер");
    }

    private void OnApplicationFocus(bool focused)
    {
        ControlsIntroduction introduction = player != null ? player.GetComponent<ControlsIntroduction>() : null;
        // The cursor is locked again on regaining focus, but not while the instructions panel
        // needs it.
        if (active && focused && (introduction == null || !introduction.CustomOpen)) LockCursor();
    }

    private void LockCursor()
    {
        if (!Application.isFocused)
            return;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    private void OnDisable()
    {
        if (active)
        {
            // Stops any throw, slide or fade in progress before handing the player back.
            StopAllCoroutines();
            RestorePlayer();
        }
    }
}
