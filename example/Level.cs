/*
 * Builds the level in code: an active ground box, then music, base, airlock, rover and player
 * roots, each kept inactive while components are added and fields set, so Unity runs no Awake or
 * OnEnable on a half-wired object. The rover's mission component is the hub. It receives the
 * trunk, battery, generator socket, base light, the four static materials, sounds, the airlock and
 * two helper components that sit on the rover. Small helpers make cubes, empty marker transforms,
 * interactables, clips and UI children. Build ends by activating all five roots in one pass, so
 * every cross-reference exists before any of them wakes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The level scene built in code as the Unity scene wires it: each root is created inactive,
/// its components added and their inspector fields set, then activated.
/// </summary>
public static class Level
{
    /// <summary>
    /// Program registers Build under this path and then loads the scene by the name Level.
    /// </summary>
    public const string ScenePath = "Assets/Scenes/Level.unity";

    /// <summary>
    /// Static fields, so these materials are made once, when Level is first used. The same
    /// instances go to the screen and lamp renderers and to the mission.
    /// </summary>
    public static readonly Material ScreenOff = Material("Base_ScreenOff"), ScreenOn = Material("Base_ScreenOn");
    public static readonly Material LampOff = Material("Base_LampAmberOff"), LampOn = Material("Base_LampAmberOn");

    /// <summary>
    /// The opening of the level: the player at the origin looking along +Z, the rover ahead with the
    /// battery in its trunk, the generator socket behind, the airlock door to the left (-X) and the
    /// base interior (with a resource station ahead and the inner door behind) far off at (40, 0, 40).
    /// </summary>
    public static void Build()
    {
        // Ground is the only object built active; it carries no scripts, only the primitive's
        // collider and renderer.
        CreateGround(Vector3.zero, new Vector3(200f, 1f, 200f));
        var music = new GameObject("Music");
        music.SetActive(false);
        // The airlock receives this same manager further down; there is one clip per area.
        MusicManager manager = music.AddComponent<MusicManager>();
        manager.surfaceMusic = Clip("surface music", 120f);
        manager.baseMusic = Clip("base music", 90f);

        // The base root also ends up holding the generator socket and broken battery added in the
        // rover block; the screen and lamp start on the Off materials.
        var baseRoot = new GameObject("Base");
        baseRoot.SetActive(false);
        var baseLight = new GameObject("Base light", typeof(Light));
        baseLight.transform.SetParent(baseRoot.transform, false);
        // Screen and lamp stand by x -8, next to the Base view point that the power sequence gets
        // as its target.
        Block(baseRoot, "Screen", new Vector3(-8f, 1.5f, 1f), new Vector3(0.1f, 0.6f, 1f)).sharedMaterial = ScreenOff;
        Block(baseRoot, "Lamp", new Vector3(-8f, 3f, 0f), new Vector3(0.3f, 0.3f, 0.3f)).sharedMaterial = LampOff;

        var airlockObject = new GameObject("Airlock");
        airlockObject.SetActive(false);
        Airlock airlock = airlockObject.AddComponent<Airlock>();
        airlock.fadeDuration = 0.5f;
        airlock.airlockSound = Clip("airlock", 1f);
        airlock.musicManager = manager;
        // Outside point stands 1 m in front of the door (x -3 against -4), yawed 90 degrees so its
        // forward is +X, back toward the start. Inside point at yaw 0 faces +Z toward the station
        // at z 42.5, with the inner door behind at z 38.
        airlock.outsidePoint = Point(airlockObject, "Outside point", new Vector3(-3f, 0.05f, 0f), 90f);
        airlock.insidePoint = Point(airlockObject, "Inside point", new Vector3(40f, 0.05f, 40f), 0f);
        // Door is 0.3 thick along X, 2.2 high and 3 wide; centre y 1.1 puts its bottom on the
        // ground at 1.1 - 2.2 / 2 = 0.
        Interactable door = Item(airlockObject, "Door", "Шлюз базы", new Vector3(-4f, 1.1f, 0f), new Vector3(0.3f, 2.2f, 3f));
        door.actionName = "Войти";
        // E on the door calls Enter and E on the inner door calls Exit; both doors and the station
        // live under the airlock root.
        door.onActivate.AddListener(airlock.Enter);
        Interactable exit = Item(airlockObject, "Inner door", "Шлюз базы", new Vector3(40f, 1f, 38f), new Vector3(1.5f, 2f, 0.3f));
        exit.actionName = "Выйти";
        exit.onActivate.AddListener(airlock.Exit);
        Interactable station = Item(airlockObject, "Resource station", "Станция пополнения", new Vector3(40f, 1f, 42.5f), new Vector3(0.6f, 2f, 0.6f));
        station.actionName = "Пополнить";
        // ResourceStation is added to the station cube itself, and its Refill becomes that cube's
        // activate action.
        station.onActivate.AddListener(station.gameObject.AddComponent<ResourceStation>().Refill);

        var rover = new GameObject("Rover");
        rover.SetActive(false);
        // Every part of the quest is handed to this one component; the rover object also carries
        // the power sequence and the tracks hint.
        RoverPowerMission mission = rover.AddComponent<RoverPowerMission>();
        Block(rover, "Chassis", new Vector3(0f, 0.5f, 7.5f), new Vector3(2f, 1f, 3f));
        // Item returns the Interactable; the closed trunk is stored as a GameObject, and the next
        // line fetches the Interactable back to set its action.
        mission.baggageClosed = Item(rover, "Trunk", "Багажник ровера", new Vector3(0f, 1.4f, 6.4f), new Vector3(1.2f, 0.8f, 0.8f)).gameObject;
        Interactable trunk = mission.baggageClosed.GetComponent<Interactable>();
        trunk.actionName = "Открыть";
        trunk.onActivate.AddListener(mission.OpenBaggage);
        // The raised lid starts hidden, so at first only the closed trunk shows; lid and trunk go
        // to the mission as the opened and closed pair.
        mission.baggageOpened = Block(rover, "Open trunk lid", new Vector3(0f, 1.6f, 6.9f), new Vector3(1.2f, 0.8f, 0.1f)).gameObject;
        mission.baggageOpened.SetActive(false);
        // The battery shares the trunk's x and z: it spans y 1.05 to 1.35, inside the closed
        // trunk's 1.0 to 1.8, so it overlaps that collider.
        mission.roverBattery = Item(rover, "Battery", "Аккумулятор ровера", new Vector3(0f, 1.2f, 6.4f), new Vector3(0.4f, 0.3f, 0.3f));
        // This overrides Item's defaults: the battery can be picked up but not activated.
        mission.roverBattery.allowPickup = true;
        mission.roverBattery.allowActivate = false;
        Rigidbody battery = mission.roverBattery.gameObject.AddComponent<Rigidbody>();
        battery.mass = 8f;
        // Kinematic, so physics neither pushes it out of the overlapping trunk nor lets it fall
        // while it waits there.
        battery.isKinematic = true;
        // The socket sits under the base root, not the rover, 1.5 m behind the start; E on it
        // calls InstallBattery.
        mission.generatorSocket = Item(baseRoot, "Generator socket", "Разъём генератора", new Vector3(0f, 1f, -1.5f), new Vector3(0.5f, 2f, 0.5f));
        mission.generatorSocket.onActivate.AddListener(mission.InstallBattery);
        // The broken battery rests on the socket: socket top is 1 + 2 / 2 = 2, and block bottom is
        // 2.15 - 0.3 / 2 = 2.0.
        mission.brokenBattery = Block(baseRoot, "Accum_Deform", new Vector3(0f, 2.15f, -1.5f), new Vector3(0.4f, 0.3f, 0.3f)).gameObject;
        mission.airlock = airlock;
        mission.baseLights = new[] { baseLight.GetComponent<Light>() };
        mission.screenOff = ScreenOff;
        mission.screenOn = ScreenOn;
        mission.lampOff = LampOff;
        mission.lampOn = LampOn;
        mission.openSound = Clip("trunk", 0.5f);
        mission.installSound = Clip("install", 0.8f);
        // Both helpers are wired here. The sequence gets the mission back and the Base view
        // target; the hint gets a Tracks point 10 m along +X and 12 m along +Z from the start.
        mission.powerSequence = rover.AddComponent<BasePowerSequence>();
        mission.powerSequence.mission = mission;
        mission.powerSequence.target = Point(baseRoot, "Base view", new Vector3(-8f, 1.6f, -0.9f), 0f);
        mission.tracksHint = rover.AddComponent<LookAtHint>();
        mission.tracksHint.target = Point(rover, "Tracks", new Vector3(10f, 0f, 12f), 0f);

        // CreatePlayer returns the rig still inactive, so the pause menu is added before anything
        // on it wakes.
        GameObject player = CreatePlayer(Vector3.zero);
        AddPauseMenu(player, "MainMenu");
        // Each root's components wake as it turns on, in this order, so by the time the player's
        // components wake, every other root is already active.
        foreach (GameObject root in new[] { music, baseRoot, airlockObject, rover, player }) root.SetActive(true);
    }

    /// <summary>A flat ground box whose top is at the given height.</summary>
    public static GameObject CreateGround(Vector3 center, Vector3 size)
    {
        GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
        ground.name = "Ground";
        // Moves the centre down by half the height: a 1-high box at centre 0 is placed at y -0.5,
        // so its top lies at 0.
        ground.transform.position = center - Vector3.up * (size.y * 0.5f);
        ground.transform.localScale = size;
        return ground;
    }

    /// <summary>The player rig, still inactive: body, camera with the flashlight, suit, HUD and audio.</summary>
    public static GameObject CreatePlayer(Vector3 position)
    {
        var player = new GameObject("Player");
        player.SetActive(false);
        player.transform.position = position;
        var camera = new GameObject("Camera", typeof(Camera));
        camera.transform.SetParent(player.transform, false);
        // Eye height is 1.6 m above the player's origin, which sits at the capsule's bottom.
        camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        var lamp = new GameObject("Flashlight", typeof(Light));
        // The flashlight is a child of the camera, so it turns with the view; SuitFlashlight is
        // added to it further down.
        lamp.transform.SetParent(camera.transform, false);

        // 80 kg body, with a capsule of radius 0.35 whose centre 0.9 and height 1.8 put its bottom
        // at 0.9 - 1.8 / 2 = 0 and its top at 1.8.
        player.AddComponent<Rigidbody>().mass = 80f;
        var capsule = player.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.radius = 0.35f;
        capsule.height = 1.8f;
        // Program's Look turns this camera and divides its mouse steps by the controller's
        // mouseSensitivity.
        player.AddComponent<FirstPersonController>().playerCamera = camera.GetComponent<Camera>();
        player.AddComponent<PlayerInteraction>();
        player.AddComponent<HeadBob>();
        player.AddComponent<RelayRepairProgress>();
        var audio = player.AddComponent<SuitAudio>();
        audio.breathing = Clip("breathing", 4f);
        audio.ventilation = Clip("ventilation", 6f);
        // The footstep sets are arrays holding one clip each.
        audio.footsteps = new[] { Clip("step", 0.3f) };
        audio.baseFootsteps = new[] { Clip("base step", 0.3f) };
        audio.packValve = Clip("valve", 0.4f);
        audio.packEquip = Clip("pack on", 0.8f);
        audio.packUnequip = Clip("pack off", 0.8f);
        lamp.AddComponent<SuitFlashlight>();

        var hud = player.AddComponent<SuitHUD>();
        // The HUD canvas sits under the player; its CanvasGroup becomes the HUD's group, and every
        // label below is a child made by Ui.
        var canvas = new GameObject("HUD", typeof(Canvas), typeof(CanvasGroup));
        canvas.transform.SetParent(player.transform, false);
        hud.hudGroup = canvas.GetComponent<CanvasGroup>();
        hud.energyFill = Ui<Image>(canvas, "Energy bar");
        hud.oxygenFill = Ui<Image>(canvas, "Oxygen bar");
        hud.energyLabel = Ui<TextMeshProUGUI>(canvas, "Energy");
        hud.oxygenLabel = Ui<TextMeshProUGUI>(canvas, "Oxygen");
        hud.carriedLabel = Ui<TextMeshProUGUI>(canvas, "Carried");
        hud.focusLabel = Ui<TextMeshProUGUI>(canvas, "Focus");
        hud.actionLabel = Ui<TextMeshProUGUI>(canvas, "Action");
        hud.messageLabel = Ui<TextMeshProUGUI>(canvas, "Message");
        hud.crosshairImage = Ui<Image>(canvas, "Crosshair");
        // crosshair and crosshairImage refer to the same child object.
        hud.crosshair = hud.crosshairImage.gameObject;
        hud.flashlightBadge = Ui<Image>(canvas, "Flashlight badge");
        hud.flashlightBadgeText = Ui<TextMeshProUGUI>(canvas, "Flashlight badge text");
        // The pack badge is handed over as its GameObject; the flashlight badge is handed over as
        // an Image plus a text.
        hud.packBadge = Ui<Image>(canvas, "Pack badge").gameObject;
        return player;
    }

    /// <summary>The pause menu on the player, its panels under the HUD, the limiter and pixelation on the camera.</summary>
    public static PauseMenu AddPauseMenu(GameObject player, string mainMenuScene)
    {
        var menu = player.AddComponent<PauseMenu>();
        // The pause canvas sits under the player. mainPanel and settingsPanel are Image children
        // of it; the sliders and the FPS and Pixel labels are children of settings, and the menu
        // button is a child of main.
        var panel = new GameObject("Pause", typeof(Canvas));
        panel.transform.SetParent(player.transform, false);
        menu.panel = panel;
        menu.mainPanel = Ui<Image>(panel, "Main").gameObject;
        menu.settingsPanel = Ui<Image>(panel, "Settings").gameObject;
        menu.musicSlider = Ui<Slider>(menu.settingsPanel, "Music");
        menu.effectsSlider = Ui<Slider>(menu.settingsPanel, "Effects");
        // Slider changes go straight to SetMusic and SetEffects, with the slider's float value.
        menu.musicSlider.onValueChanged.AddListener(menu.SetMusic);
        menu.effectsSlider.onValueChanged.AddListener(menu.SetEffects);
        menu.fpsLabel = Ui<TextMeshProUGUI>(menu.settingsPanel, "FPS");
        menu.pixelLabel = Ui<TextMeshProUGUI>(menu.settingsPanel, "Pixel");
        menu.menuButton = Ui<Button>(menu.mainPanel, "Main menu");
        // The scene name the main menu button leads to; Build passes MainMenu.
        menu.mainMenuScene = mainMenuScene;
        menu.frameRateLimiter = player.AddComponent<FrameRateLimiter>();
        // includeInactive true is needed because Build calls this while the player is still
        // inactive; without it no camera would be found.
        menu.pixelation = player.GetComponentInChildren<Camera>(true).gameObject.AddComponent<Pixelation>();
        return menu;
    }

    /// <summary>
    /// Each call makes a new material on the URP Lit shader with the given name; it is used only
    /// for the four static materials.
    /// </summary>
    static Material Material(string name) => new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };

    static Transform Point(GameObject parent, string name, Vector3 position, float yaw)
    {
        var point = new GameObject(name).transform;
        point.SetParent(parent.transform, false);
        // The marker is placed at a world position with only a yaw, so its forward is +Z turned
        // yaw degrees about Y.
        point.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
        return point;
    }

    /// <summary>A cube with a collider and a renderer under the parent.</summary>
    public static MeshRenderer Block(GameObject parent, string name, Vector3 position, Vector3 size)
    {
        GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
        block.name = name;
        block.transform.SetParent(parent.transform, false);
        // Position is set in world space after parenting, but the scale is local. It equals size
        // only under an unscaled parent, as every root in Build is.
        block.transform.position = position;
        block.transform.localScale = size;
        // Returns the renderer, so callers can set sharedMaterial or reach the object through
        // .gameObject.
        return block.GetComponent<MeshRenderer>();
    }

    /// <summary>A cube the player can look at and activate with E.</summary>
    public static Interactable Item(GameObject parent, string name, string displayName, Vector3 position, Vector3 size)
    {
        var item = Block(parent, name, position, size).gameObject.AddComponent<Interactable>();
        item.displayName = displayName;
        // Every item defaults to activate-only; the battery switches both flags afterwards.
        item.allowPickup = false;
        item.allowActivate = true;
        return item;
    }

    /// <summary>
    /// A mono 44100 Hz clip whose sample count is seconds times the rate, truncated: 1 s gives
    /// 44100 samples, 0.3 s gives 13230.
    /// </summary>
    public static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);

    public static T Ui<T>(GameObject parent, string name) where T : Component
    {
        // Created with a RectTransform and T; parenting with worldPositionStays false keeps its
        // local layout values.
        var child = new GameObject(name, typeof(RectTransform), typeof(T));
        child.transform.SetParent(parent.transform, false);
        return child.GetComponent<T>();
    }
}
