/*
 * Checks the suit's equipment and HUD in small scenes built around a standing player. It covers
 * resource labels and oxygen warnings, flashlight energy drain, breathing and footstep audio, the
 * jump pack from shelf to impulse to drop, artifact stones with their box, the secret-point
 * cutscene, and the pixelation render scale. Stone builds a pickable artifact stone wired as the
 * level wires it, and several tests place stones with it. Expected HUD text is assembled from the
 * F and E key tags, so label formatting changes show up here.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

public class EquipmentTests : GameTest
{
    /// <summary>
    /// The coloured key tags the HUD puts before each action verb. Expected action labels are built
    /// by concatenating them.
    /// </summary>
    const string F = "<color=#83C6BE>[F]</color>", E = "<color=#83C6BE>[E]</color>";

    /// <summary>An artifact stone lying on the ground, wired as the level wires it.</summary>
    static ArtifactStone Stone(ArtifactKind kind, string reply, Vector3 position)
    {
        // The rock stays inactive while its components are set, so ArtifactStone starts with its
        // kind and reply in place. Use runs on activation and OnPickedUp on pickup, with the
        // generic activation message turned off.
        GameObject rock = GameObject.CreatePrimitive(PrimitiveType.Cube);
        rock.SetActive(false);
        rock.name = "Stone " + kind;
        rock.transform.position = position;
        rock.transform.localScale = Vector3.one * 0.25f;
        rock.AddComponent<Rigidbody>();
        var item = rock.AddComponent<Interactable>();
        item.displayName = "Камень";
        item.allowActivate = true;
        item.showActivationMessage = false;
        var stone = rock.AddComponent<ArtifactStone>();
        stone.kind = kind;
        stone.reply = reply;
        item.onActivate.AddListener(stone.Use);
        item.onPickedUp.AddListener(stone.OnPickedUp);
        rock.SetActive(true);
        return stone;
    }

    [Fact]
    public void HudShowsResourcesFocusMessagesAndOxygenWarnings()
    {
        GameObject player = StandingPlayer();
        var hud = player.GetComponent<SuitHUD>();
        var suit = player.GetComponent<SuitResources>();
        var cylinder = Level.Block(new GameObject("Props"), "Cylinder", new Vector3(0f, 0.9f, 1.5f), new Vector3(0.4f, 1.8f, 0.4f));
        cylinder.gameObject.AddComponent<Rigidbody>();
        cylinder.gameObject.AddComponent<Interactable>().displayName = "Баллон";
        // Energy 42.3 shows as "43%" after 0.2 s. The cylinder 1.5 m ahead gives the focus name
        // and an F take action.
        suit.energy.Set(42.3f);
        Host.Run(0.2f);
        Assert.Equal("43%", hud.energyLabel.text);
        Assert.Equal("100%", hud.oxygenLabel.text);
        Assert.Equal("БАЛЛОН", hud.focusLabel.text);
        Assert.Equal(F + " ВЗЯТЬ", hud.actionLabel.text);

        // While a message shows, the action label is empty.
        player.GetComponent<PlayerInteraction>().ShowMessage("Проверка связи");
        Host.Frame();
        Assert.Equal("Проверка связи", hud.messageLabel.text);
        Assert.Equal("", hud.actionLabel.text);

        // Waiting 2.1 s lets the test message expire. Setting oxygen to 19 then raises a warning,
        // which clears within 3.1 s while the oxygen label keeps reading 19%.
        Host.Run(2.1f);
        suit.oxygen.Set(19f);
        Host.Frame();
        Assert.Equal("Внимание: кислород на исходе", hud.messageLabel.text);
        Host.Run(3.1f);
        Assert.Equal("", hud.messageLabel.text);
        Assert.Equal("19%", hud.oxygenLabel.text);

        // At zero oxygen the HUD switches to the urgent return-to-base message.
        suit.oxygen.Set(0f);
        Host.Frame();
        Assert.Equal("КИСЛОРОД ИСЧЕРПАН — СРОЧНО НА БАЗУ", hud.messageLabel.text);
    }

    [Fact]
    public void FlashlightTogglesDrainsDimsAndGoesOutAtZero()
    {
        // The player is built by hand so startOn can be set before the object activates.
        Level.CreateGround(Vector3.zero, new Vector3(200f, 1f, 200f));
        GameObject player = Level.CreatePlayer(Vector3.zero);
        var lamp = player.GetComponentInChildren<SuitFlashlight>(true);
        lamp.startOn = true;
        player.SetActive(true);
        Host.Run(0.5f);
        var light = lamp.GetComponent<Light>();
        var suit = player.GetComponent<SuitResources>();
        Assert.True(lamp.IsOn);
        Assert.True(light.enabled);

        // T toggles the lamp. Energy is refilled before relighting, so the full-energy intensity
        // of 5 and the drain can be measured from 100.
        Tap(Key.T);
        Assert.False(lamp.IsOn);
        Assert.False(light.enabled);
        suit.energy.Fill();
        Tap(Key.T);
        Assert.True(lamp.IsOn);
        Assert.True(light.enabled);
        Assert.Equal(5f, light.intensity);
        // Ten seconds of light leaves 94.8–95.1 energy, a drain of about 0.5 per second.
        Host.Run(10f);
        Assert.InRange(suit.energy.Current, 94.8f, 95.1f);

        // At 0.2 energy the light stays on but dims to 1.75–1.9. Within a second energy hits zero,
        // the lamp goes out with the HUD shutdown message, and T no longer relights it.
        suit.energy.Set(0.2f);
        Host.Frame();
        Assert.True(light.enabled);
        Assert.InRange(light.intensity, 1.75f, 1.9f);
        Host.Run(1f);
        Assert.Equal(0f, suit.energy.Current);
        Assert.False(lamp.IsOn);
        Assert.False(light.enabled);
        Assert.Equal("ЭНЕРГИЯ НА НУЛЕ — ФОНАРЬ И СИСТЕМЫ ОТКЛЮЧЕНЫ", player.GetComponent<SuitHUD>().messageLabel.text);
        Tap(Key.T);
        Assert.False(lamp.IsOn);
    }

    [Fact]
    public void BreathingLoopsOutsideIsSilentInsideAndStepsPlayTheirFootsteps()
    {
        GameObject player = StandingPlayer();
        var audio = player.GetComponent<SuitAudio>();
        var interaction = player.GetComponent<PlayerInteraction>();
        AudioSource[] sources = player.GetComponents<AudioSource>();
        // The breathing source is found by its clip. The footstep source is taken as the fourth
        // AudioSource, so this depends on the order of the player's sources.
        AudioSource breath = sources.Single(s => s.clip == audio.breathing);
        AudioSource steps = sources[3];

        Host.Run(3f);
        Assert.True(breath.isPlaying);
        Assert.True(breath.loop);
        // Outside, breathing loops at a volume between 0.22 and 0.24.
        Assert.InRange(breath.volume, 0.22f, 0.24f);

        // Inside the base, breathing is silenced and walking plays the base footstep clips. Back
        // outside, breathing returns above 0.2 and further steps use the outdoor clips.
        interaction.SetInsideBase(true);
        Host.Press(Key.W);
        Host.Run(1.5f);
        Assert.Equal(0f, breath.volume);
        Assert.Equal(audio.baseFootsteps[0], steps.lastOneShot);

        interaction.SetInsideBase(false);
        int count = steps.oneShotCount;
        Host.Run(1.5f);
        Host.Release(Key.W);
        Assert.True(breath.volume > 0.2f);
        Assert.True(steps.oneShotCount > count);
        Assert.Equal(audio.footsteps[0], steps.lastOneShot);
    }

    [Fact]
    public void ShelfPutsPackOnImpulsePaysOxygenAirlockRefusesItAndGLaysItDown()
    {
        GameObject player = StandingPlayer();
        var interaction = player.GetComponent<PlayerInteraction>();
        var suit = player.GetComponent<SuitResources>();
        var hud = player.GetComponent<SuitHUD>();
        // The airlock fades in 0.5 s and starts powered. Its inside and outside points are both
        // the room's transform, so using the door moves nobody.
        var room = new GameObject("Base");
        room.SetActive(false);
        Airlock airlock = room.AddComponent<Airlock>();
        airlock.fadeDuration = 0.5f;
        airlock.powerOn = true;
        airlock.insidePoint = airlock.outsidePoint = room.transform;
        Level.Item(room, "Door", "Шлюз базы", new Vector3(-1.4f, 1.1f, 0f), new Vector3(0.3f, 2.2f, 3f)).onActivate.AddListener(airlock.Enter);
        Interactable shelfItem = Level.Item(room, "Shelf", "Полка", new Vector3(0f, 1f, 1.5f), new Vector3(1f, 2f, 0.4f));
        var shelf = shelfItem.gameObject.AddComponent<PackShelf>();
        shelf.openSound = Level.Clip("shelf", 0.3f);
        shelfItem.onActivate.AddListener(shelf.TakePack);
        GameObject packObject = Level.Block(room, "Pack", new Vector3(0f, 2.3f, 1.5f), new Vector3(0.4f, 0.5f, 0.3f)).gameObject;
        packObject.AddComponent<Rigidbody>();
        packObject.AddComponent<Interactable>().displayName = "Прыжковый ранец";
        shelf.pack = packObject.AddComponent<JumpPack>();
        room.SetActive(true);
        Host.Frame();

        // E on the shelf starts a fade: at 0.4 s exactly one overlay call is drawn above half
        // alpha and no pack is equipped yet. A second later the pack is equipped, its object
        // hidden and the badge shown.
        Tap(Key.E);
        Host.Run(0.4f);
        Assert.True(GUI.drawCalls.Single().color.a > 0.5f);
        Assert.Null(interaction.EquippedPack);
        Host.Run(1f);
        Assert.Equal(shelf.pack, interaction.EquippedPack);
        Assert.False(packObject.activeSelf);
        Assert.True(hud.packBadge.activeSelf);
        Assert.Equal("Закрепляю ранец", hud.messageLabel.text);

        // The first Space jumps, and the second 0.3 s later fires the pack impulse. That costs
        // 14–14.1 oxygen and plays the pack valve on the third AudioSource.
        Tap(Key.Space);
        Host.Run(0.3f);
        float before = suit.oxygen.Current;
        Tap(Key.Space);
        Host.Run(0.05f);
        Assert.InRange(before - suit.oxygen.Current, 14f, 14.1f);
        Assert.Equal(player.GetComponent<SuitAudio>().packValve, player.GetComponents<AudioSource>()[2].lastOneShot);
        Host.Run(8f);
        // After 8 s to land, oxygen is set to 25. The impulse is then refused with the reserve
        // message, and less than 0.1 oxygen is spent.
        suit.oxygen.Set(25f);
        Tap(Key.Space);
        Host.Run(0.3f);
        before = suit.oxygen.Current;
        Tap(Key.Space);
        Host.Run(0.05f);
        Assert.Equal("Мало кислорода для импульса. Сохраняю резерв дыхания", interaction.Message);
        Assert.InRange(before - suit.oxygen.Current, 0f, 0.1f);
        Host.Run(5f);
        Assert.True(player.GetComponent<FirstPersonController>().IsGrounded);

        // Aimed at the door 1.4 m to the side, entering is refused while the pack is worn. G there
        // fails for lack of room in front.
        Aim(new Vector3(-1.4f, 1.6f, 0f));
        Tap(Key.E);
        Assert.Equal("Сними ранец перед входом в базу — клавиша G", interaction.Message);
        Tap(Key.G);
        Assert.Equal("Перед игроком нет места для ранца", interaction.Message);

        // Aimed 3 m along +X, G lays the pack down after 0.6 s at about (1.2, 0.3, 0), in the aim
        // direction near the floor.
        Aim(new Vector3(3f, 1.6f, 0f));
        Tap(Key.G);
        Host.Run(0.6f);
        Assert.Null(interaction.EquippedPack);
        Assert.True(packObject.activeSelf);
        Assert.True(Vector3.Distance(new Vector3(1.2f, 0.3f, 0f), packObject.transform.position) < 0.1f);
        Assert.False(hud.packBadge.activeSelf);
        Assert.Equal("Ранец снят", interaction.Message);
    }

    [Fact]
    public void StonePicksUpWithReplyStoresInBackpackAndItsKindHidesAtStart()
    {
        GameObject player = StandingPlayer();
        var interaction = player.GetComponent<PlayerInteraction>();
        var hud = player.GetComponent<SuitHUD>();
        ArtifactStone stone = Stone(ArtifactKind.Earth, "Похоже на кусочек Земли", new Vector3(0f, 0.125f, 1.2f));
        Host.Run(0.5f);
        Aim(stone.transform.position);
        Assert.Equal(E + " ВЗЯТЬ", hud.actionLabel.text);

        // E picks the stone up and shows its reply. 4.1 s later the message has expired and the
        // action label lists put down, throw and stow.
        Tap(Key.E);
        Assert.Equal(stone.GetComponent<Interactable>(), interaction.HeldItem);
        Assert.Equal("Похоже на кусочек Земли", hud.messageLabel.text);
        Host.Run(4.1f);
        Assert.Equal(F + " ПОЛОЖИТЬ   " + "<color=#83C6BE>[ЛКМ]</color> БРОСИТЬ   " + E + " В РЮКЗАК", hud.actionLabel.text);

        // Stowing destroys the stone object and records its kind in the player's
        // ArtifactInventory.
        Tap(Key.E);
        Assert.Null(interaction.HeldItem);
        Assert.Equal("Камень в рюкзаке", hud.messageLabel.text);
        Assert.True(stone == null);
        Assert.True(player.GetComponent<ArtifactInventory>().Contains(ArtifactKind.Earth));

        // A new stone of an already stored kind is inactive after its first frame.
        ArtifactStone second = Stone(ArtifactKind.Earth, "Ещё один", new Vector3(1f, 0.125f, 1.2f));
        Host.Frame();
        Assert.False(second.gameObject.activeSelf);
    }

    [Fact]
    public void StonesBoxIntroducesThenShowsTheCollectionWithAllFourKinds()
    {
        GameObject player = StandingPlayer();
        var interaction = player.GetComponent<PlayerInteraction>();
        // Three of the four kinds are stored before the box exists. All four display slots start
        // hidden.
        var inventory = player.AddComponent<ArtifactInventory>();
        foreach (ArtifactKind kind in new[] { ArtifactKind.Earth, ArtifactKind.Wheel, ArtifactKind.Satellite })
            inventory.TryStore(kind);
        var root = new GameObject("Box");
        root.SetActive(false);
        Interactable boxItem = Level.Item(root, "Stones box", "Ящик с камнями", new Vector3(0f, 0.4f, 1.6f), new Vector3(0.8f, 0.8f, 0.6f));
        var box = boxItem.gameObject.AddComponent<SpecificStonesBox>();
        box.displayedStones = Enumerable.Range(0, 4)
            .Select(i => Level.Block(root, "Shown " + i, new Vector3(-0.3f + 0.2f * i, 0.9f, 1.6f), Vector3.one * 0.15f).transform).ToArray();
        boxItem.onActivate.AddListener(box.Interact);
        root.SetActive(true);
        ArtifactStone cave = Stone(ArtifactKind.Cave, "Камень из пещеры", new Vector3(1f, 0.125f, 1.2f));
        Host.Run(0.5f);
        Assert.All(box.displayedStones, s => Assert.False(s.gameObject.activeSelf));

        Aim(boxItem.transform.position);
        // The first use of the box shows its introduction. Using it again while holding the cave
        // stone shows the completed message, reveals all four slots, consumes the stone and turns
        // off further activation.
        Tap(Key.E);
        Assert.Equal(box.introduction, interaction.Message);
        Aim(cave.transform.position);
        Tap(Key.E);
        Assert.Equal("Камень из пещеры", interaction.Message);
        Aim(boxItem.transform.position);
        Tap(Key.E);
        Assert.Equal(box.completedMessage, interaction.Message);
        Assert.All(box.displayedStones, s => Assert.True(s.gameObject.activeSelf));
        Assert.Null(interaction.HeldItem);
        Assert.Equal(4, inventory.Count);
        Assert.True(cave == null);
        Assert.False(boxItem.allowActivate);
    }

    [Fact]
    public void SecretHintTurnsAndZoomsToThePointWithItsReplyOnce()
    {
        GameObject player = StandingPlayer();
        var modes = player.GetComponent<PlayerModeController>();
        Camera view = player.GetComponentInChildren<Camera>();
        var zone = new GameObject("Secret zone");
        zone.SetActive(false);
        // A 4 m wide trigger 2–4 m ahead. The look-at point sits 10 m to the right at eye height.
        zone.transform.position = new Vector3(0f, 1f, 3f);
        var trigger = zone.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = new Vector3(4f, 2f, 2f);
        var hint = zone.AddComponent<SecretQuestionHint>();
        hint.lookAt = new GameObject("Question mark").transform;
        hint.lookAt.position = new Vector3(10f, 1.6f, 3f);
        zone.SetActive(true);

        Host.Press(Key.W);
        // Walks for up to 300 frames until the mode becomes Cutscene.
        for (int i = 0; i < 300 && modes.Mode != PlayerMode.Cutscene; i++) Host.Frame();
        Host.Release(Key.W);
        Assert.Equal(PlayerMode.Cutscene, modes.Mode);
        // After 2.4 s the camera faces the point to within one degree, the field of view has
        // narrowed from 60 to 51, and the hint line is showing.
        Host.Run(2.4f);
        Assert.True(Vector3.Angle(view.transform.forward, hint.lookAt.position - view.transform.position) < 1f);
        Assert.Equal(51f, view.fieldOfView, 3);
        Assert.Equal(hint.message, Line());

        // After 4 more seconds control returns at a field of view of 60 with no line. The body's
        // yaw stays turned toward the point on the horizontal plane, and staying in the zone one
        // more second replays nothing.
        Host.Run(4f);
        Assert.Equal(PlayerMode.Gameplay, modes.Mode);
        Assert.Equal(60f, view.fieldOfView);
        Assert.Null(Line());
        Vector3 toPoint = hint.lookAt.position - player.transform.position;
        Assert.True(Vector3.Angle(player.transform.forward, new Vector3(toPoint.x, 0f, toPoint.z)) < 1f);
        Host.Run(1f);
        Assert.Equal(PlayerMode.Gameplay, modes.Mode);
    }

    [Fact]
    public void RenderScaleModeLowersPipelineScaleOnlyWhileItsCameraRenders()
    {
        // A fresh URP asset becomes the default pipeline, and a stored pixel size of 3 is set
        // before the pause menu reads it.
        var pipeline = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
        GraphicsSettings.defaultRenderPipeline = pipeline;
        PlayerPrefs.SetInt("Moon.PixelSize", 3);
        GameObject player = Level.CreatePlayer(Vector3.zero);
        Pixelation pixelation = Level.AddPauseMenu(player, "MainMenu").pixelation;
        pixelation.usePostEffect = false;
        player.SetActive(true);
        Camera map = new GameObject("Map camera", typeof(Camera)).GetComponent<Camera>();
        var seen = new List<(Camera, float, UpscalingFilterSelection)>();
        // Records, for every camera as it starts rendering, the pipeline's render scale and
        // upscaling filter at that moment.
        RenderPipelineManager.beginCameraRendering += (_, camera) => seen.Add((camera, pipeline.renderScale, pipeline.upscalingFilter));

        Host.Frame();
        // The pixelation camera renders at 1/3 scale with point filtering, and the map camera at
        // full scale with Auto. The asset is back to those defaults once the frame ends. Both
        // checks index by render order, so they depend on the pixelation camera rendering first.
        Assert.Equal((pixelation.GetComponent<Camera>(), 1f / 3f, UpscalingFilterSelection.Point), seen[0]);
        Assert.Equal((map, 1f, UpscalingFilterSelection.Auto), seen[1]);
        Assert.Equal(1f, pipeline.renderScale);
        Assert.Equal(UpscalingFilterSelection.Auto, pipeline.upscalingFilter);
    }
}
