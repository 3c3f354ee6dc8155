/*
 * Builds the stone range and checks its throwing minigame, the satellite module pickup and the
 * memory sign. BuildRange wires StoneMinigame, SatelliteModulePickup, StoneRangeMemory and a
 * DialogueSequence under one inactive root, then spawns the player after enabling it. Throws are
 * timed from the minigame's marker speeds and the strong zone read from the UI. The player's mode
 * tells whether the minigame holds the player.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

/// <summary>The stone range: the box to throw from, the satellite on a ledge, the memory sign.</summary>
public class SatelliteTests : GameTest
{
    /// <summary>
    /// Hint shown while a round is open. A miss replaces it with another line.
    /// </summary>
    const string Instructions = "Удерживайте ЛКМ и отпустите в зоне · Esc — выйти";

    /// <summary>
    /// These fields are set by BuildRange and shared by the helpers and checks. xUnit makes a new
    /// instance per test, so nothing carries over.
    /// </summary>
    GameObject player;
    PlayerInteraction interaction;
    StoneMinigame range;
    Rigidbody satellite;
    StoneRangeMemory memory;

    /// <summary>The box 1.5 m ahead of the origin (+Z), the satellite 8 m ahead on a ledge that the third hit
    /// pushes it off, the memory sign 1.5 m to the left (-X), a crate on a shelf 1.2 m to the right; the player
    /// at the given point.</summary>
    void BuildRange(Vector3 playerAt)
    {
        Level.CreateGround(Vector3.zero, new Vector3(200f, 1f, 200f));
        var root = new GameObject("Stone range");
        // All references are set before the root enables, so every component starts wired.
        root.SetActive(false);
        // The ledge spans z 6.6 to 8.6 with its top at y 1.5, under the satellite's 1 m cube at z
        // 8. A satellite below y 1 afterwards has left the ledge.
        Level.Block(root, "Ledge", new Vector3(0f, 0.75f, 7.6f), new Vector3(3f, 1.5f, 2f));
        Interactable module = Level.Item(root, "Satellite", "Спутник", new Vector3(0f, 2f, 8f), Vector3.one);
        satellite = module.gameObject.AddComponent<Rigidbody>();
        satellite.isKinematic = true;
        var pickup = module.gameObject.AddComponent<SatelliteModulePickup>();
        pickup.interaction = module;
        module.onActivate.AddListener(pickup.Collect);

        range = pickup.stoneRange = root.AddComponent<StoneMinigame>();
        range.startPoint = new GameObject("Throw point").transform;
        range.startPoint.SetParent(root.transform, false);
        range.satellite = module.transform;
        range.satelliteBody = satellite;
        range.targetCollider = module.GetComponent<Collider>();
        // The one stone model sits at (5, 0.1, −5), away from the line of throw.
        range.stoneModels = new[] { Level.Block(root, "Stone model", new Vector3(5f, 0.1f, -5f), Vector3.one * 0.2f).GetComponent<MeshFilter>() };
        // Three hits complete the range. The memory test lowers this to 1 to win with one throw.
        range.requiredProgress = 3;
        range.startInteraction = Level.Item(root, "Box", "Ящик с камнями", new Vector3(0f, 1.2f, 1.5f), new Vector3(0.6f, 1f, 0.6f));
        range.startInteraction.onActivate.AddListener(range.StartGame);
        var ui = new GameObject("Range UI", typeof(Canvas));
        ui.transform.SetParent(root.transform, false);
        range.panel = Level.Ui<Image>(ui, "Panel").gameObject;
        range.powerBar = Level.Ui<Image>(range.panel, "Bar").GetComponent<RectTransform>();
        // The bar is 400 px wide, the width that Zone divides by.
        range.powerBar.sizeDelta = new Vector2(400f, 24f);
        range.strongZones = new[] { Level.Ui<Image>(range.powerBar.gameObject, "Zone").GetComponent<RectTransform>() };
        range.powerMarker = Level.Ui<Image>(range.powerBar.gameObject, "Marker").GetComponent<RectTransform>();
        range.hint = Level.Ui<Text>(range.panel, "Hint");
        range.fadeImage = Level.Ui<Image>(ui, "Fade");
        range.aimReticle = Level.Ui<Image>(range.panel, "Reticle").gameObject;
        range.panel.SetActive(false);

        memory = root.AddComponent<StoneRangeMemory>();
        // The sign is 1.5 m to the left (−X). Both decals share one spot, and which one is active
        // shows whether the record stands.
        memory.interaction = Level.Item(root, "Sign", "Табличка", new Vector3(-1.5f, 1.5f, 0f), new Vector3(0.1f, 1f, 1f));
        memory.interaction.onActivate.AddListener(memory.Remember);
        memory.stoneRange = range;
        memory.recordDecal = Level.Block(root, "Record", new Vector3(-1.45f, 1.8f, 0f), new Vector3(0.02f, 0.2f, 0.6f)).gameObject;
        memory.closedDecal = Level.Block(root, "Closed", new Vector3(-1.45f, 1.8f, 0f), new Vector3(0.02f, 0.2f, 0.6f)).gameObject;
        memory.dialogue = root.AddComponent<DialogueSequence>();
        // Two one-second lines. The one with a speaker shows as "speaker: text", and the other
        // shows bare.
        memory.dialogue.lines = new[]
        {
            new DialogueSequence.Line { speaker = "Отец", text = "Целься выше спутника.", duration = 1f },
            new DialogueSequence.Line { text = "Рекорд так и остался его.", duration = 1f },
        };

        Level.Block(root, "Shelf", new Vector3(1.2f, 0.75f, 0f), new Vector3(0.6f, 1.5f, 0.6f));
        Interactable crate = Level.Item(root, "Crate", "Контейнер", new Vector3(1.2f, 1.62f, 0f), Vector3.one * 0.24f);
        crate.allowPickup = true;
        crate.allowActivate = false;
        crate.gameObject.AddComponent<Rigidbody>().mass = 2f;

        root.SetActive(true);
        player = Level.CreatePlayer(playerAt);
        player.SetActive(true);
        interaction = player.GetComponent<PlayerInteraction>();
        Host.Run(0.5f);
    }

    static void Turn(float degrees)
    {
        // The delta is ten units per degree, with 0.1 s to apply it. From facing +Z, 90 faces the
        // crate (+X) and −90 faces the sign (−X).
        Host.MoveMouse(new Vector2(degrees * 10f, 0f));
        Host.Run(0.1f);
    }

    /// <summary>Holds the left button until the power marker reaches the given point of the bar, then lets go.</summary>
    void Throw(float marker, int hits)
    {
        // The marker gains markerSpeed plus markerSpeedStep per earlier hit each second, so step
        // is its gain per 60 Hz frame. With a step of 0.02, a marker of 0.5 gives 25 frames. At
        // least 2 keeps the press and the release on different frames.
        float step = (range.markerSpeed + range.markerSpeedStep * hits) / 60f;
        int frames = Mathf.Max(2, Mathf.RoundToInt(marker / step));
        Host.PressMouse();
        for (int i = 1; i < frames; i++) Host.Frame();
        Host.ReleaseMouse();
        Host.Frame();
    }

    /// <summary>
    /// Turns the zone's offset from the bar's centre into a fraction of the bar, with 0 at the left
    /// end. An offset of 100 px on the 400 px bar gives 0.75.
    /// </summary>
    float Zone => range.strongZones[0].anchoredPosition.x / range.powerBar.rect.width + 0.5f;

    bool InGame => player.GetComponent<PlayerModeController>().Mode == PlayerMode.Minigame;

    [Fact]
    public void StonesThrownInTheZoneKnockTheSatelliteIntoTheCrater()
    {
        BuildRange(Vector3.zero);
        bool completed = false;
        range.Completed += () => completed = true;
        // The box is straight ahead of the spawn, so E starts the game. The fade is partway at 0.5
        // s, and by 1.6 s the player's camera is off.
        Tap(Key.E);
        Host.Run(0.5f);
        Assert.InRange(range.fadeImage.color.a, 0.5f, 0.9f);
        Host.Run(1.1f);
        Assert.False(interaction.viewCamera.enabled);
        Assert.Equal(Instructions, range.hint.text);

        for (int hit = 0; hit < 3; hit++)
        {
            float z = satellite.position.z;
            Throw(Zone, hit);
            Host.Run(5f);
            // Each strong throw moves the satellite at least 0.39 m further along +Z. Completed
            // fires only on the third.
            Assert.True(satellite.position.z > z + 0.39f);
            Assert.Equal(hit == 2, completed);
        }
        Host.Run(1f);
        // After the win, the satellite has dropped off the ledge, the player is released and the
        // box no longer starts the game.
        Assert.True(satellite.position.y < 1f);
        Assert.False(InGame);
        Assert.True(interaction.viewCamera.enabled);
        Assert.False(range.startInteraction.enabled);
        Assert.Equal("Спутник упал в кратер", interaction.Message);
    }

    [Fact]
    public void RangeRefusesFullHandsSaysMissesAndEscapeLeaves()
    {
        BuildRange(Vector3.zero);
        // The player turns to pick up the shelf crate, then turns back. With hands full, the box
        // refuses to start the game.
        Turn(90f);
        Tap(Key.F);
        Turn(-90f);
        Tap(Key.E);
        Assert.Equal("Освободите руки перед бросками", interaction.Message);
        Assert.False(InGame);

        // F drops the crate, so the game starts. A release at 0.02 of the bar misses and leaves
        // the satellite at z 8.
        Tap(Key.F);
        Tap(Key.E);
        Host.Run(1.6f);
        Throw(0.02f, 0);
        Host.Run(2f);
        Assert.Equal("Промах · попробуйте ещё раз", range.hint.text);
        Assert.Equal(8f, satellite.position.z, 3);
        Host.Run(2f);
        // Escape leaves after the fade, hides the panel and gives back the player's camera.
        Tap(Key.Escape);
        Host.Run(1.6f);
        Assert.False(InGame);
        Assert.False(range.panel.activeSelf);
        Assert.True(interaction.viewCamera.enabled);
    }

    [Fact]
    public void SatelliteGivesTheRadioModuleAndClosesTheRange()
    {
        // The spawn is 2.5 m short of the satellite, so E reaches the satellite rather than the
        // box behind. This stores the radio module and shuts both the satellite and the box.
        BuildRange(new Vector3(0f, 0f, 5.5f));
        Tap(Key.E);
        Host.Run(2f);
        Assert.True(player.GetComponent<RelayRepairProgress>().HasRadioModule);
        Assert.False(range.satellite.GetComponent<Interactable>().enabled);
        Assert.False(range.startInteraction.enabled || range.startInteraction.allowActivate);
        Assert.Equal("Радиомодуль у меня.", interaction.Message);
    }

    [Fact]
    public void MemoryPlaysItsDialogueAndTheRecordClosesAfterTheWin()
    {
        BuildRange(Vector3.zero);
        // Facing the sign, the dialogue starts after the fade and each line lasts a second. Then
        // no line shows, the mode is gameplay again and the sign is disabled.
        Turn(-90f);
        Tap(Key.E);
        Host.Run(1.6f);
        Assert.Equal("Отец: Целься выше спутника.", Line());
        Host.Run(1f);
        Assert.Equal("Рекорд так и остался его.", Line());
        Host.Run(2.5f);
        Assert.Null(Line());
        Assert.Equal(PlayerMode.Gameplay, player.GetComponent<PlayerModeController>().Mode);
        Assert.False(memory.interaction.enabled);

        Turn(90f);
        range.requiredProgress = 1;
        Tap(Key.E);
        Host.Run(1.6f);
        Throw(Zone, 0);
        Host.Run(6f);
        // The single winning throw ends the minigame. After that, the record decal is off and the
        // closed one is on.
        Assert.True(range.IsComplete && !InGame);

        Turn(-90f);
        Tap(Key.E);
        Host.Run(2f);
        Assert.False(memory.recordDecal.activeSelf);
        Assert.True(memory.closedDecal.activeSelf);
    }
}
