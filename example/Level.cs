using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The level scene built in code as the Unity scene wires it: each root is created inactive,
/// its components added and their inspector fields set, then activated.
/// </summary>
public static class Level
{
    public const string ScenePath = "Assets/Scenes/Level.unity";

    /// <summary>A flat ground box whose top is at the given height.</summary>
    public static GameObject CreateGround(Vector3 center, Vector3 size)
    {
        GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
        ground.name = "Ground";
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
        camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        var lamp = new GameObject("Flashlight", typeof(Light));
        lamp.transform.SetParent(camera.transform, false);

        player.AddComponent<Rigidbody>().mass = 80f;
        var capsule = player.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.radius = 0.35f;
        capsule.height = 1.8f;
        player.AddComponent<FirstPersonController>().playerCamera = camera.GetComponent<Camera>();
        player.AddComponent<PlayerInteraction>();
        player.AddComponent<HeadBob>();
        player.AddComponent<RelayRepairProgress>();
        var audio = player.AddComponent<SuitAudio>();
        audio.breathing = Clip("breathing", 4f);
        audio.ventilation = Clip("ventilation", 6f);
        audio.footsteps = new[] { Clip("step", 0.3f) };
        audio.baseFootsteps = new[] { Clip("base step", 0.3f) };
        audio.packValve = Clip("valve", 0.4f);
        audio.packEquip = Clip("pack on", 0.8f);
        audio.packUnequip = Clip("pack off", 0.8f);
        lamp.AddComponent<SuitFlashlight>();

        var hud = player.AddComponent<SuitHUD>();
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
        hud.crosshair = hud.crosshairImage.gameObject;
        hud.flashlightBadge = Ui<Image>(canvas, "Flashlight badge");
        hud.flashlightBadgeText = Ui<TextMeshProUGUI>(canvas, "Flashlight badge text");
        hud.packBadge = Ui<Image>(canvas, "Pack badge").gameObject;
        return player;
    }

    /// <summary>The pause menu on the player, its panels under the HUD, the limiter and pixelation on the camera.</summary>
    public static PauseMenu AddPauseMenu(GameObject player, string mainMenuScene)
    {
        var menu = player.AddComponent<PauseMenu>();
        var panel = new GameObject("Pause", typeof(Canvas));
        panel.transform.SetParent(player.transform, false);
        menu.panel = panel;
        menu.mainPanel = Ui<Image>(panel, "Main").gameObject;
        menu.settingsPanel = Ui<Image>(panel, "Settings").gameObject;
        menu.musicSlider = Ui<Slider>(menu.settingsPanel, "Music");
        menu.effectsSlider = Ui<Slider>(menu.settingsPanel, "Effects");
        menu.musicSlider.onValueChanged.AddListener(menu.SetMusic);
        menu.effectsSlider.onValueChanged.AddListener(menu.SetEffects);
        menu.fpsLabel = Ui<TextMeshProUGUI>(menu.settingsPanel, "FPS");
        menu.pixelLabel = Ui<TextMeshProUGUI>(menu.settingsPanel, "Pixel");
        menu.menuButton = Ui<Button>(menu.mainPanel, "Main menu");
        menu.mainMenuScene = mainMenuScene;
        menu.frameRateLimiter = player.AddComponent<FrameRateLimiter>();
        menu.pixelation = player.GetComponentInChildren<Camera>(true).gameObject.AddComponent<Pixelation>();
        return menu;
    }

    public static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);

    public static T Ui<T>(GameObject parent, string name) where T : Component
    {
        var child = new GameObject(name, typeof(RectTransform), typeof(T));
        child.transform.SetParent(parent.transform, false);
        return child.GetComponent<T>();
    }
}
