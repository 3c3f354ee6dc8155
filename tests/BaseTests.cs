/*
 * Runs the built level and small hand-made scenes through simulated frames and key presses to
 * check the base. It covers the airlock's power gate and its entry fade, the swap between surface
 * and base music, restoring power with the rover battery, the generator approach cutscene, and the
 * suit energy refill. Each test either loads the full level through LoadLevel or stands a player
 * in a bare scene and builds only the parts it needs. Time moves only through Host.Run and
 * Host.Frame, so each assertion depends on how many simulated seconds have passed. Watch samples
 * the cutscene line every frame to record the order in which lines appear.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

public class BaseTests : GameTest
{
    /// <summary>
    /// Eye-height point on the level's airlock door, passed to Aim. The tests then walk forward
    /// with W for a second before pressing E.
    /// </summary>
    static readonly Vector3 Door = new Vector3(-4f, 1.6f, 0f);

    [Fact]
    public void AirlockIsDeadUnpoweredRefusesAHeldItemAndTakesThePlayerInside()
    {
        PlayerInteraction player = LoadLevel();
        var airlock = Object.FindFirstObjectByType<Airlock>();
        // A small pickable crate 1.5 m ahead with a 1 kg Rigidbody. The half-second run after it
        // lets physics settle before F picks it up.
        Interactable crate = Level.Item(new GameObject("Props"), "Crate", "Ящик", new Vector3(0f, 0.15f, 1.5f), Vector3.one * 0.3f);
        crate.allowPickup = true;
        crate.gameObject.AddComponent<Rigidbody>().mass = 1f;
        Host.Run(0.5f);
        Aim(crate.transform.position);
        Tap(Key.F);
        Assert.Equal(crate, player.HeldItem);

        // E is pressed first while the airlock is still unpowered, so the refusal message is
        // checked before SetPower changes anything.
        Aim(Door);
        Hold(Key.W, 1f);
        Tap(Key.E);
        Assert.Equal("Шлюз обесточен", player.Message);

        airlock.SetPower(true);
        // With power on but the crate still held, entry is refused with a different message. The
        // one-second run confirms the player stays outside.
        Tap(Key.E);
        Assert.Equal("Положи предмет перед входом", player.Message);
        Host.Run(1f);
        Assert.False(player.IsInsideBase);

        // A second F drops the crate. Empty hands are the only change before the next E, which now
        // succeeds.
        Tap(Key.F);
        Assert.Null(player.HeldItem);
        Tap(Key.E);
        Host.Run(0.5f);
        // Half a second into entry, a nearly opaque GUI draw call (alpha above 0.9) is present and
        // the player is in Cutscene mode. Together these show the fade is running.
        Assert.Contains(GUI.drawCalls, call => call.color.a > 0.9f);
        Assert.Equal(PlayerMode.Cutscene, player.GetComponent<PlayerModeController>().Mode);
        // After two more seconds the fade has finished: the airlock one-shot played on the 2D
        // sound manager, the player stands within 0.1 m of insidePoint, control is back in
        // Gameplay, and no overlay is drawn.
        Host.Run(2f);
        Assert.Equal("airlock", Source("SoundManager_2D").lastOneShot.name);
        Assert.True(Vector3.Distance(airlock.insidePoint.position, player.transform.position) < 0.1f);
        Assert.True(player.IsInsideBase);
        Assert.Equal(PlayerMode.Gameplay, player.GetComponent<PlayerModeController>().Mode);
        Assert.Empty(GUI.drawCalls);
    }

    [Fact]
    public void BaseMusicPlaysAfterEnteringAndSurfaceMusicAfterLeaving()
    {
        PlayerInteraction player = LoadLevel();
        var airlock = Object.FindFirstObjectByType<Airlock>();
        // Both tracks are AudioSources found under the "Music" object by name. The surface track
        // is already playing when the level starts.
        AudioSource surface = Source("Music", "surface music"), inside = Source("Music", "base music");
        Assert.True(surface.isPlaying);
        airlock.SetPower(true);

        Aim(Door);
        Hold(Key.W, 1f);
        // Surface volume is captured after walking and before pressing E. The fade-out check is
        // then relative to the volume actually in use.
        float full = surface.volume;
        Tap(Key.E);
        // At 0.25 s the surface track still plays but has dropped below 80% of its starting volume
        // without reaching zero. At 1 s it has stopped and base music has not yet started, so the
        // transition has a silent gap.
        Host.Run(0.25f);
        Assert.True(surface.isPlaying);
        Assert.InRange(surface.volume, 0.0001f, full * 0.8f);
        Host.Run(0.75f);
        Assert.False(surface.isPlaying);
        Assert.False(inside.isPlaying);
        // Four seconds later the player is inside. Base music plays at baseMusicVolume scaled by
        // GameSettings.MusicMultiplier, compared to five decimal places.
        Host.Run(4f);
        Assert.True(player.IsInsideBase);
        Assert.True(inside.isPlaying);
        Assert.False(surface.isPlaying);
        Assert.Equal(airlock.musicManager.baseMusicVolume * GameSettings.MusicMultiplier, inside.volume, 5);

        // Pressing E while aimed at this point inside the base takes the player back out. The
        // asserts confirm arrival at outsidePoint with surface music resumed.
        Aim(new Vector3(40f, 1.6f, 38f));
        Tap(Key.E);
        Host.Run(4f);
        Assert.False(player.IsInsideBase);
        Assert.True(Vector3.Distance(airlock.outsidePoint.position, player.transform.position) < 0.1f);
        Assert.True(surface.isPlaying);
        Assert.False(inside.isPlaying);
    }

    [Fact]
    public void TrunkBatteryAndSocketRestoreBasePower()
    {
        PlayerInteraction player = LoadLevel();
        var mission = Object.FindFirstObjectByType<RoverPowerMission>();
        var hud = player.GetComponent<SuitHUD>();
        // Screen and Lamp are found as siblings of the generator socket under its parent. Their
        // shared materials show the base's power state.
        Transform baseRoot = mission.generatorSocket.transform.parent;
        Renderer screen = baseRoot.Find("Screen").GetComponent<Renderer>(), lamp = baseRoot.Find("Lamp").GetComponent<Renderer>();
        Assert.Same(Level.ScreenOff, screen.sharedMaterial);
        Assert.False(mission.baseLights[0].enabled);

        // Walking forward for 2.2 s reaches the rover. E there opens the trunk, which swaps the
        // closed and opened trunk objects.
        Hold(Key.W, 2.2f);
        Tap(Key.E);
        Host.Run(2f);
        Assert.Equal("Багажник открыт", player.Message);
        Assert.True(mission.baggageOpened.activeSelf);
        Assert.False(mission.baggageClosed.activeSelf);

        Aim(mission.roverBattery.transform.position);
        Tap(Key.F);
        Assert.Equal(mission.roverBattery, player.HeldItem);
        Aim(mission.generatorSocket.transform.position);
        // The battery is carried 3.5 s forward to the socket. The action label then offers the
        // install verb instead of the empty-handed one.
        Hold(Key.W, 3.5f);
        Assert.Contains("УСТАНОВИТЬ", hud.actionLabel.text);

        Tap(Key.E);
        // Counts ScreenOn-to-ScreenOff material changes over 390 frames (6.5 s at 60 per second).
        // Exactly two flashes must occur before the screen settles on.
        int flashes = 0;
        for (int frame = 0; frame < 6.5f * 60; frame++)
        {
            Material before = screen.sharedMaterial;
            Host.Frame();
            if (before == Level.ScreenOn && screen.sharedMaterial == Level.ScreenOff) flashes++;
        }
        Assert.Equal(2, flashes);
        Assert.Null(player.HeldItem);
        Assert.True(mission.airlock.powerOn);
        Assert.True(mission.baseLights[0].enabled);
        Assert.Equal(1f, mission.baseLights[0].intensity);
        // When the sequence ends, the view camera points at powerSequence.target to within one
        // degree.
        Vector3 toBase = mission.powerSequence.target.position - player.viewCamera.transform.position;
        Assert.True(Vector3.Angle(player.viewCamera.transform.forward, toBase) < 1f);
        Assert.Same(Level.ScreenOn, screen.sharedMaterial);
        Assert.Same(Level.LampOn, lamp.sharedMaterial);
        Assert.Equal("Питание базы восстановлено", player.Message);
        Assert.Equal(PlayerMode.Gameplay, player.GetComponent<PlayerModeController>().Mode);
    }

    [Fact]
    public void SocketWithEmptyHandsPlaysTheTracksHintOnceThenSaysTheBatteryIsDead()
    {
        PlayerInteraction player = LoadLevel();
        var mission = Object.FindFirstObjectByType<RoverPowerMission>();
        Aim(mission.generatorSocket.transform.position);
        // With empty hands the socket offers the explore action rather than install.
        Assert.Contains("ИССЛЕДОВАТЬ", player.GetComponent<SuitHUD>().actionLabel.text);

        Tap(Key.E);
        Assert.Equal(PlayerMode.Cutscene, player.GetComponent<PlayerModeController>().Mode);
        // Watch records distinct lines over 14 s. Exactly two appear, the broken-battery line
        // first and then the tracks line. After that no line remains, Gameplay is restored and the
        // field of view is back to 60.
        Assert.Equal(new[] { mission.tracksHint.brokenBatteryMessage, mission.tracksHint.message }, Watch(14f));
        Assert.Null(Line());
        Assert.Equal(PlayerMode.Gameplay, player.GetComponent<PlayerModeController>().Mode);
        Assert.Equal(60f, player.viewCamera.fieldOfView);

        // A second use shows only the dead-battery message. No cutscene plays and power stays off,
        // so the hint plays once.
        Aim(mission.generatorSocket.transform.position);
        Tap(Key.E);
        Assert.Equal("Аккумулятор неработоспособен — нужен исправный из ровера", player.Message);
        Assert.Equal(PlayerMode.Gameplay, player.GetComponent<PlayerModeController>().Mode);
        Assert.False(mission.airlock.powerOn);
    }

    [Fact]
    public void ApproachZoneNearTheDarkBasePlaysItsCutsceneOnce()
    {
        PlayerInteraction player = StandingPlayer().GetComponent<PlayerInteraction>();
        var modes = player.GetComponent<PlayerModeController>();
        // Uses a fresh Airlock that is never powered, so the approach hint is allowed to fire.
        GeneratorApproachHint hint = ApproachZone(new GameObject("Airlock").AddComponent<Airlock>());

        Host.Press(Key.W);
        // Walks forward until the mode leaves Gameplay, capped at 180 frames (3 s). The trigger
        // box spans 3–5 m ahead of the origin.
        for (int frame = 0; frame < 180 && modes.Mode == PlayerMode.Gameplay; frame++) Host.Frame();
        Host.Release(Key.W);
        Assert.Equal(PlayerMode.Cutscene, modes.Mode);
        // Firing the hint deactivates its zone and hides the HUD by setting the group alpha to 0.
        Assert.False(hint.zones[0].activeSelf);
        Assert.Equal(0f, player.GetComponent<SuitHUD>().hudGroup.alpha);

        // Three lines show in this order within 16 s. Afterwards the HUD alpha returns to 1 and
        // the field of view to 60.
        Assert.Equal(new[] { hint.baseMessage, hint.crewMessage, hint.message }, Watch(16f));
        Assert.Null(Line());
        Assert.Equal(PlayerMode.Gameplay, modes.Mode);
        Assert.Equal(1f, player.GetComponent<SuitHUD>().hudGroup.alpha);
        Assert.Equal(60f, player.viewCamera.fieldOfView);

        // Re-enabling the zone while the player still stands in it starts no second cutscene. The
        // once-only rule therefore does not rest on the zone being inactive.
        hint.zones[0].SetActive(true);
        Host.Run(1f);
        Assert.Equal(PlayerMode.Gameplay, modes.Mode);
        Assert.Null(Line());
    }

    [Fact]
    public void ApproachZoneStaysSilentOnceThePowerIsOn()
    {
        PlayerInteraction player = StandingPlayer().GetComponent<PlayerInteraction>();
        var airlock = new GameObject("Airlock").AddComponent<Airlock>();
        // Power is switched on before the zone is built. Walking 2.5 s through it then starts no
        // cutscene, yet the zone still ends up inactive.
        airlock.SetPower(true);
        GeneratorApproachHint hint = ApproachZone(airlock);
        Hold(Key.W, 2.5f);
        Assert.Equal(PlayerMode.Gameplay, player.GetComponent<PlayerModeController>().Mode);
        Assert.False(hint.zones[0].activeSelf);
        Assert.Null(Line());
    }

    [Fact]
    public void GeneratorRefillsEnergyOnlyWhenPowered()
    {
        PlayerInteraction player = StandingPlayer().GetComponent<PlayerInteraction>();
        var root = new GameObject("Base");
        // The root stays inactive while children are added, so components start with every field
        // already set. ApproachZone and the cave builder use the same pattern.
        root.SetActive(false);
        Level.Block(root, "Generator", new Vector3(0f, 1f, 2f), new Vector3(1f, 2f, 1f));
        var airlockObject = new GameObject("Airlock");
        airlockObject.transform.SetParent(root.transform, false);
        // The test adds only BaseGeneratorRefill to this object, but later fetches an Airlock from
        // the same object to power it.
        airlockObject.AddComponent<BaseGeneratorRefill>().refillSound = Level.Clip("refill", 1f);
        root.SetActive(true);
        Host.Frame();
        Assert.Contains("ПОПОЛНИТЬ ЭНЕРГИЮ", player.GetComponent<SuitHUD>().actionLabel.text);

        // With energy at 20, using the unpowered generator is refused, and the energy does not
        // rise above 20.
        player.Resources.energy.Set(20f);
        Tap(Key.E);
        Assert.Equal("Генератор обесточен", player.Message);
        Assert.True(player.Resources.energy.Current <= 20f);

        airlockObject.GetComponent<Airlock>().SetPower(true);
        Tap(Key.E);
        Assert.Equal("Энергия скафандра пополнена", player.Message);
        // Once powered, a single use fills energy to exactly 100 and plays the refill clip on the
        // 2D sound manager.
        Assert.Equal(100f, player.Resources.energy.Current);
        Assert.Equal("refill", Source("SoundManager_2D").lastOneShot.name);
    }

    static PlayerInteraction LoadLevel()
    {
        // Registers Level.Build for the scene path, loads the scene by name, and runs one second
        // of startup before finding the player.
        Host.AddScene(Level.ScenePath, Level.Build);
        SceneManager.LoadScene("Level");
        Host.Run(1f);
        return Object.FindFirstObjectByType<PlayerInteraction>();
    }

    /// <summary>A trigger zone 3–5 m ahead of the origin sharing one hint controller, as the scene sets them.</summary>
    static GeneratorApproachHint ApproachZone(Airlock airlock)
    {
        // The controller and zone stay inactive until wired. The zone's GeneratorApproachHint
        // forwards to the controller through shared, and the controller lists the zone in zones so
        // it can switch it off.
        var controller = new GameObject("Generator hint");
        controller.SetActive(false);
        var hint = controller.AddComponent<GeneratorApproachHint>();
        hint.airlock = airlock;
        hint.baseTarget = new GameObject("Base view").transform;
        hint.baseTarget.position = new Vector3(-10f, 2f, 12f);
        hint.generatorTarget = new GameObject("Generator view").transform;
        hint.generatorTarget.position = new Vector3(10f, 1f, 12f);
        var zone = new GameObject("Zone");
        zone.SetActive(false);
        zone.transform.position = new Vector3(0f, 1f, 4f);
        var box = zone.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(6f, 2f, 2f);
        zone.AddComponent<GeneratorApproachHint>().shared = hint;
        hint.zones = new[] { zone };
        controller.SetActive(true);
        zone.SetActive(true);
        return hint;
    }

    /// <summary>Runs frames, listing the cutscene lines in the order they showed.</summary>
    static List<string> Watch(float seconds)
    {
        // Runs seconds × 60 frames, so 14 s gives 840. Only a line that differs from the last
        // recorded one is added, and frames with no line are skipped. A line that disappears and
        // returns unchanged is therefore recorded once.
        var lines = new List<string>();
        for (int frame = 0; frame < seconds * 60; frame++)
        {
            Host.Frame();
            string line = Line();
            if (line != null && (lines.Count == 0 || lines[^1] != line)) lines.Add(line);
        }
        return lines;
    }

}
