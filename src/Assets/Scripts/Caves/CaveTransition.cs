/*
 * Moves the player between the surface and a cave scene that is loaded additively, hiding the swap
 * behind a full-screen fade. Travel checks the request and starts the Transition coroutine. That
 * coroutine takes a cutscene session and fades to black. On entry it loads the cave, finds its
 * root entry point and portal, swaps lighting and music, and moves the player in. On exit it moves
 * the player back to the saved surface pose, restores lighting and music, and unloads the cave. It
 * then fades in and ends the session. The inside flag, the saved lighting values and the return
 * pose link the two directions, so an exit only makes sense after an entry.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

/// <summary>
/// Fades from the outside moonscape into a separate cave scene and back. The transition carries
/// the item the player is holding along with the player.
/// </summary>
public sealed class CaveTransition : MonoBehaviour
{
    [InspectorName("Сцена пещеры")]
    public string caveScenePath = "Assets/Scenes/LunarCave.unity";
    [InspectorName("Точка входа снаружи")]
    public Transform outsidePoint;
    [InspectorName("Зона снаружи")]
    public CavePortal outsidePortal;
    [InspectorName("Шлюз базы")]
    public Airlock airlock;

    [InspectorName("Музыка поверхности")]
    public MusicManager musicManager;
    [InspectorName("Солнце поверхности")]
    public Light surfaceSun;
    [InspectorName("Фоновый свет пещеры")]
    public Color caveAmbient = new Color(0.030f, 0.035f, 0.045f, 1f);

    [InspectorName("Сообщение при первом входе")]
    public string firstEntryMessage = "Думаю, лучше идти по проводам";
    [InspectorName("Задержка сообщения (с)"), Min(0f)]
    public float firstEntryMessageDelay = 5f;
    [InspectorName("Время сообщения (с)"), Min(0.5f)]
    public float firstEntryMessageDuration = 3.5f;

    [InspectorName("Время затемнения (с)"), Min(.1f)]
    public float fadeTime = 0.7f;

    /// <summary>
    /// Travel refuses any request whose direction equals inside, so entering twice or leaving while
    /// outside is ignored. The transitioning flag blocks a second coroutine while one is running.
    /// </summary>
    bool inside, transitioning, sunWasEnabled, shownFirstEntryMessage;
    /// <summary>
    /// 0 means the view is fully visible and 1 means fully black; Fade writes it each frame and
    /// OnGUI draws it.
    /// </summary>
    float darkness;
    /// <summary>
    /// The previous* fields are captured by SetCaveLighting on entry and written back by
    /// RestoreLighting.
    /// </summary>
    float previousReflection;
    AmbientMode previousAmbientMode;
    Color previousAmbient;
    Material previousSkybox;
    Scene caveScene;
    CavePortal cavePortal;
    Interactable outsideInteraction;
    CaveMusic caveMusic;
    PlayerInteraction cavePlayer;
    /// <summary>
    /// This is the body pose taken just before the cave loads; on exit the player is placed here
    /// again.
    /// </summary>
    Vector3 returnPosition;
    Quaternion returnRotation;
    public bool IsTransitioning => transitioning;

    private void Awake()
    {
        if (musicManager == null) musicManager = Object.FindFirstObjectByType<MusicManager>();
        if (airlock == null) airlock = Object.FindFirstObjectByType<Airlock>();
        if (outsidePortal == null) outsidePortal = GetComponent<CavePortal>();
        if (outsidePortal != null)
        {
            outsidePortal.Configure(this, true);
            outsideInteraction = outsidePortal.GetComponent<Interactable>();
        }
        // The entrance interaction is enabled only while the airlock has power, or always when no
        // airlock exists.
        UpdateEntranceState();
    }

    private void Update()
    {
        // This is re-checked every frame, so the entrance follows power changes.
        UpdateEntranceState();
    }

    void UpdateEntranceState()
    {
        if (outsideInteraction == null) return;
        bool available = airlock == null || airlock.powerOn;
        if (outsideInteraction.enabled != available)
            outsideInteraction.enabled = available;
    }

    public void Travel(PlayerInteraction player, bool entering)
    {
        if (transitioning || player == null || entering == inside) return;
        // Entering is also refused while the airlock is unpowered, which matches the disabled
        // entrance interaction.
        if (entering && airlock != null && !airlock.powerOn) return;
        if (outsidePortal == null)
        {
            player.ShowMessage("Переход в пещеру не настроен");
            return;
        }
        // This check is only needed on entry, because on exit the cave scene is already loaded.
        if (entering && !Application.CanStreamedLevelBeLoaded(caveScenePath))
        {
            player.ShowMessage("Сцена пещеры не добавлена в сборку");
            return;
        }
        StartCoroutine(Transition(player, entering));
    }

    IEnumerator Transition(PlayerInteraction player, bool entering)
    {
        PlayerModeController.Session session;
        // If the mode session can't be taken, nothing changes and transitioning stays false.
        if (!PlayerModeController.TryEnter(player, this, PlayerMode.Cutscene, out session,
            hideHud: true))
            yield break;
        transitioning = true;
        // The view goes fully black before anything is moved or loaded.
        yield return Fade(0f, 1f);

        if (entering)
        {
            // The pose is saved before the load so that a later exit returns the player exactly
            // here.
            returnPosition = session.Body.position;
            returnRotation = session.Body.rotation;
            var load = SceneManager.LoadSceneAsync(caveScenePath, LoadSceneMode.Additive);
            // If the load returns null, the scene lookup finds nothing valid and the
            // missing-entry-point branch below handles it.
            if (load != null) yield return load;
            caveScene = SceneManager.GetSceneByPath(caveScenePath);
            // The entry point must be a root object of the cave scene named CaveInsidePoint.
            var point = FindInsidePoint(caveScene);
            // Each failure branch undoes the load, fades back in, ends the session and clears
            // transitioning, so a new attempt is possible. The inside flag stays false.
            if (point == null)
            {
                if (caveScene.IsValid() && caveScene.isLoaded) yield return SceneManager.UnloadSceneAsync(caveScene);
                yield return Fade(1f, 0f);
                session.End();
                transitioning = false;
                player.ShowMessage("В пещере не найдена точка входа");
                yield break;
            }
            cavePortal = point.GetComponentInChildren<CavePortal>();
            if (cavePortal == null)
            {
                yield return SceneManager.UnloadSceneAsync(caveScene);
                yield return Fade(1f, 0f);
                session.End();
                transitioning = false;
                player.ShowMessage("В пещере не настроен выход");
                yield break;
            }
            cavePortal.Configure(this, false);
            // Lighting and music change only after both checks pass, so the failure branches never
            // have to restore them.
            SetCaveLighting();
            if (musicManager != null) musicManager.PauseForAirlock();
            caveMusic = point.GetComponent<CaveMusic>();
            if (caveMusic != null)
            {
                // This passes 1, the current darkness, so cave music starts at the value that the
                // closing fade then carries down to 0.
                caveMusic.SetTransitionFade(1f);
                caveMusic.Play();
            }
            // The held item must be shifted before the body moves, because the offset is measured
            // from the body's current position.
            MoveHeldItem(player, session.Body, point.position);
            session.Body.position = point.position;
            yield return PlayerCutscene.SyncLook(session.Controller, point.rotation);
            // inside flips before the closing fade, so Fade drives the cave music rather than the
            // surface music.
            inside = true;
            cavePlayer = player;
            player.IsInsideCave = true;
            if (point.TryGetComponent(out CaveTremor tremor)) tremor.Initialize(player);
        }
        else
        {
            Vector3 destination = returnPosition;
            MoveHeldItem(player, session.Body, destination);
            session.Body.position = destination;
            // The saved rotation is turned 180° about the vertical axis, so the player faces the
            // opposite way from when they entered.
            yield return PlayerCutscene.SyncLook(session.Controller, Quaternion.AngleAxis(180f, Vector3.up) * returnRotation);
            RestoreLighting();
            // Setting inside to false first makes the closing fade drive the surface music, which
            // has just been resumed.
            inside = false;
            player.IsInsideCave = false;
            cavePlayer = null;
            caveMusic = null;
            if (musicManager != null) musicManager.ResumeSurface();
            if (caveScene.IsValid() && caveScene.isLoaded) yield return SceneManager.UnloadSceneAsync(caveScene);
        }

        yield return Fade(1f, 0f);
        session.End();
        transitioning = false;
        // The first-entry message is scheduled at most once and only after a successful entry; the
        // flag is set before the delay, so a later entry never queues it again.
        if (entering && !shownFirstEntryMessage && !string.IsNullOrWhiteSpace(firstEntryMessage))
        {
            shownFirstEntryMessage = true;
            StartCoroutine(ShowFirstEntryMessageDelayed(player));
        }
    }

    IEnumerator ShowFirstEntryMessageDelayed(PlayerInteraction player)
    {
        if (firstEntryMessageDelay > 0f)
            yield return new WaitForSeconds(firstEntryMessageDelay);
        // This is re-checked after the delay, so the message is dropped if the player has already
        // left the cave.
        if (inside && player != null && !string.IsNullOrWhiteSpace(firstEntryMessage))
            player.ShowMessage(firstEntryMessage, firstEntryMessageDuration);
    }

    static Transform FindInsidePoint(Scene scene)
    {
        if (!scene.IsValid() || !scene.isLoaded) return null;
        foreach (var root in scene.GetRootGameObjects())
            if (root.name == "CaveInsidePoint") return root.transform;
        return null;
    }

    /// <summary>
    /// Moves the held item's rigidbody by the same offset the body is about to travel, keeping its
    /// relative placement. For example, with the body at (10,0,5), the destination at (0,-50,0) and
    /// the item at (11,1,5), the item goes to (1,-49,0).
    /// </summary>
    static void MoveHeldItem(PlayerInteraction player, Rigidbody body, Vector3 destination)
    {
        if (body == null || player.HeldItem == null || player.HeldItem.Body == null) return;
        player.HeldItem.Body.position += destination - body.position;
    }

    void SetCaveLighting()
    {
        previousAmbientMode = RenderSettings.ambientMode;
        previousAmbient = RenderSettings.ambientLight;
        previousSkybox = RenderSettings.skybox;
        previousReflection = RenderSettings.reflectionIntensity;
        if (surfaceSun != null)
        {
            sunWasEnabled = surfaceSun.enabled;
            surfaceSun.enabled = false;
        }
        // Flat ambient light with no skybox and no reflections leaves the cave lit only by
        // caveAmbient and its own lights.
        RenderSettings.ambientMode = AmbientMode.Flat;
        RenderSettings.ambientLight = caveAmbient;
        RenderSettings.skybox = null;
        RenderSettings.reflectionIntensity = 0f;
    }

    void RestoreLighting()
    {
        RenderSettings.ambientMode = previousAmbientMode;
        RenderSettings.ambientLight = previousAmbient;
        RenderSettings.skybox = previousSkybox;
        RenderSettings.reflectionIntensity = previousReflection;
        if (surfaceSun != null) surfaceSun.enabled = sunWasEnabled;
    }

    /// <summary>
    /// Interpolates linearly over max(0.1, fadeTime) seconds of scaled time. For example, with
    /// fadeTime 0.7 a fade from 0 to 1 reaches 0.5 after 0.35 s; the last step may pass 1, which
    /// Lerp clamps, and the final line sets the exact end value.
    /// </summary>
    IEnumerator Fade(float from, float to)
    {
        float elapsed = 0f;
        while (elapsed < Mathf.Max(0.1f, fadeTime))
        {
            elapsed += Time.deltaTime;
            darkness = Mathf.Lerp(from, to, elapsed / Mathf.Max(0.1f, fadeTime));
            // The music that follows the fade is chosen by inside: cave music while inside,
            // surface music otherwise.
            if (inside && caveMusic != null) caveMusic.SetTransitionFade(darkness);
            else if (!inside && musicManager != null) musicManager.SetTransitionFade(darkness);
            yield return null;
        }
        darkness = to;
    }

    private void OnGUI()
    {
        PlayerCutscene.DrawBlackout(darkness);
    }

    /// <summary>
    /// If this is disabled while inside, surface lighting and music are restored, but the player
    /// stays where they are and the cave scene stays loaded. Clearing IsInsideCave also stops
    /// CaveTremor.
    /// </summary>
    private void OnDisable()
    {
        if (inside)
        {
            RestoreLighting();
            if (musicManager != null) musicManager.ResumeSurface();
            inside = false;
        }
        if (cavePlayer != null) cavePlayer.IsInsideCave = false;
        cavePlayer = null;
    }
}
