/*
 * Builds a surface scene with a cave portal, plus a second scene registered under CavePath and
 * built by BuildCave, which the portal loads. Each test enters through EnterCave and then checks
 * one part of the cave: the round trip and lighting swap, the blackout music crossfade, the
 * flicker zone, the falling stones, the tremor camera shake, or the research terminal sequence.
 * BuildCave stores lamp, lampMesh, music, stones and terminal in fields as it builds, so they are
 * only set once EnterCave has loaded the cave. WentDark and the local Shake helper step frame by
 * frame, because the effects they look for are brief.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>The cave as a second scene of the build, entered through the outside portal.</summary>
public class CaveTests : GameTest
{
    /// <summary>
    /// The surface portal loads the scene registered at this path. The return test checks that this
    /// scene is no longer loaded afterwards.
    /// </summary>
    const string CavePath = "Assets/Scenes/LunarCave.unity";
    /// <summary>
    /// Centre of the cave floor. After entering, the player must stand within 0.2 m of this point.
    /// </summary>
    static readonly Vector3 Inside = new Vector3(100f, 0.05f, 0f);

    GameObject player;
    PlayerInteraction interaction;
    Light sun, lamp;
    AudioSource surfaceLoop;
    Renderer lampMesh;
    CaveMusic music;
    Rigidbody[] stones;
    CaveResearchTerminal terminal;

    /// <summary>The cave scene: its inside point ahead of the exit portal (+Z), the zone 3 m to the right
    /// (+X) with stones above it, the post computer 2 m to the left (-X).</summary>
    void BuildCave()
    {
        Level.CreateGround(Inside, new Vector3(40f, 1f, 40f));
        var point = new GameObject("CaveInsidePoint");
        // The inside point carries the music, tremor, terminal and every cave object. It stays
        // inactive until all of them are wired.
        point.SetActive(false);
        point.transform.position = Inside;
        music = point.AddComponent<CaveMusic>();
        music.calmMusic = Level.Clip("cave calm", 60f);
        music.darkMusic = Level.Clip("cave dark", 60f);
        music.lampOnMaterial = Level.LampOn;
        music.lampOffMaterial = Level.LampOff;
        music.screenOnMaterial = Level.ScreenOn;
        music.screenOffMaterial = Level.ScreenOff;
        // A first delay of 4 s means the view stays still for roughly the first seconds inside and
        // shakes only afterwards, as TremorShakesTheViewAfterTheFirstDelay checks.
        point.AddComponent<CaveTremor>().firstDelay = 4f;
        Interactable exit = Level.Item(point, "CavePortal", "Выход", Inside + new Vector3(0f, 1f, 2f), new Vector3(1f, 2f, 0.3f));
        // The exit portal uses the same CavePortal.Activate as the surface door. Pressing E in the
        // cave returns the player to the surface.
        exit.onActivate.AddListener(exit.gameObject.AddComponent<CavePortal>().Activate);
        lamp = new GameObject("Lamp light", typeof(Light)).GetComponent<Light>();
        lamp.transform.SetParent(point.transform, false);
        lampMesh = Level.Block(point, "Lamp", Inside + new Vector3(0f, 3f, -2f), Vector3.one * 0.3f);
        lampMesh.sharedMaterial = Level.LampOn;

        // The flicker trigger and the falling-stones trigger share one 2 m box, 3 m along +X. The
        // two stones hang 3 m above it, 2.5 m further along +Z and 0.6 m apart.
        Vector3 zone = Inside + new Vector3(3f, 1f, 0f);
        Level.Block(point, "Flicker zone", zone, Vector3.one * 2f).gameObject.AddComponent<CaveLightFlickerTrigger>();
        var falling = Level.Block(point, "Stones zone", zone, Vector3.one * 2f).gameObject.AddComponent<CaveFallingStones>();
        falling.caveMusic = music;
        falling.stones = stones = new Rigidbody[2];
        for (int i = 0; i < 2; i++)
            stones[i] = Level.Block(point, "Stone", zone + new Vector3(i * 0.6f, 3f, 2.5f), Vector3.one * 0.3f).gameObject.AddComponent<Rigidbody>();

        // The computer stands 2 m along -X and starts on the ScreenOn material. ResetView is
        // hooked to onOpened so each opening resets the terminal view.
        Interactable item = Level.Item(point, "Computer", "Компьютер", Inside + new Vector3(-2f, 1.3f, 0f), new Vector3(0.3f, 0.8f, 1f));
        item.GetComponent<Renderer>().sharedMaterial = Level.ScreenOn;
        BaseComputer computer = item.gameObject.AddComponent<BaseComputer>();
        item.onActivate.AddListener(computer.Open);
        computer.screenPoint = item.transform;
        computer.computerCanvas = new GameObject("Canvas", typeof(Canvas), typeof(CanvasGroup));
        computer.computerCanvas.transform.SetParent(point.transform, false);
        terminal = point.AddComponent<CaveResearchTerminal>();
        terminal.computer = computer;
        terminal.interaction = item;
        terminal.caveMusic = music;
        terminal.screenRoot = item.gameObject;
        terminal.screenOn = Level.ScreenOn;
        terminal.screenOff = Level.ScreenOff;
        terminal.canvasGroup = computer.computerCanvas.GetComponent<CanvasGroup>();
        terminal.warningPanel = Level.Ui<Image>(computer.computerCanvas, "Warning").gameObject;
        terminal.loadingPanel = Level.Ui<Image>(computer.computerCanvas, "Loading").gameObject;
        terminal.loadingFill = Level.Ui<Image>(terminal.loadingPanel, "Fill");
        terminal.loadingText = Level.Ui<TextMeshProUGUI>(terminal.loadingPanel, "Percent");
        terminal.entrySign = Level.Block(point, "Entry sign", Inside + new Vector3(1f, 2f, 5f), Vector3.one).gameObject;
        terminal.leaveSign = Level.Block(point, "Leave sign", Inside + new Vector3(-1f, 2f, 5f), Vector3.one).gameObject;
        computer.onOpened.AddListener(terminal.ResetView);
        point.SetActive(true);
    }

    /// <summary>The powered base outside with its music and sun, the portal ahead; E goes in.</summary>
    void EnterCave()
    {
        // Registers the cave builder, then builds the surface scene inactive. It has a powered
        // Airlock, the sun, surface music and a portal 2 m ahead. Tapping E then and running 2 s
        // completes the trip.
        Host.AddScene(CavePath, BuildCave);
        player = StandingPlayer();
        interaction = player.GetComponent<PlayerInteraction>();
        var surface = new GameObject("Music");
        surface.SetActive(false);
        surface.AddComponent<MusicManager>().surfaceMusic = Level.Clip("surface", 120f);
        new GameObject("Airlock").AddComponent<Airlock>().powerOn = true;
        sun = new GameObject("Sun", typeof(Light)).GetComponent<Light>();
        var root = new GameObject("Cave entrance");
        root.SetActive(false);
        Interactable door = Level.Item(root, "Portal", "Пещера", new Vector3(0f, 1f, 2f), new Vector3(1f, 2f, 0.3f));
        door.onActivate.AddListener(door.gameObject.AddComponent<CavePortal>().Activate);
        door.gameObject.AddComponent<CaveTransition>().surfaceSun = sun;
        surface.SetActive(true);
        root.SetActive(true);
        surfaceLoop = surface.GetComponent<AudioSource>();
        Tap(Key.E);
        Host.Run(2f);
    }

    /// <summary>
    /// Tests read index 0 as the calm loop and index 1 as the dark loop on the CaveMusic object.
    /// </summary>
    AudioSource[] Loops => music.GetComponents<AudioSource>();

    /// <summary>
    /// Holds a key for the given time and ORs the lamp state into the result every 1/60 s. A single
    /// frame with the light disabled or the LampOff material is enough to return true.
    /// </summary>
    bool WentDark(Key key, float seconds)
    {
        bool dark = false;
        Host.Press(key);
        for (float t = 0f; t < seconds; t += 1f / 60f)
        {
            Host.Frame();
            dark |= !lamp.enabled || lampMesh.sharedMaterial == Level.LampOff;
        }
        Host.Release(key);
        return dark;
    }

    [Fact]
    public void PortalTakesThePlayerIntoTheCaveAndBack()
    {
        EnterCave();
        // On arrival the ambient light switches to a fixed dark colour, and both the sun and the
        // surface loop are off. After 3 s the calm loop is audible and no message shows. By 5 s
        // the cave line appears.
        Assert.True(Vector3.Distance(Inside, player.transform.position) < 0.2f);
        Assert.True(interaction.IsInsideCave);
        Assert.Equal(new Color(0.030f, 0.035f, 0.045f, 1f), RenderSettings.ambientLight);
        Assert.False(sun.enabled || surfaceLoop.isPlaying);
        Host.Run(3f);
        Assert.True(Loops[0].isPlaying && Loops[0].volume > 0f);
        Assert.Equal("", interaction.Message);
        Host.Run(2f);
        Assert.Equal("Думаю, лучше идти по проводам", interaction.Message);

        // The player still faces the exit portal 2 m along +Z, so E leads back to the origin.
        // There the sun, surface music and the previous ambient colour return.
        Tap(Key.E);
        Host.Run(2f);
        Assert.True(player.transform.position.magnitude < 0.2f);
        Assert.False(interaction.IsInsideCave);
        Assert.True(sun.enabled && surfaceLoop.isPlaying);
        Assert.NotEqual(new Color(0.030f, 0.035f, 0.045f, 1f), RenderSettings.ambientLight);
        Assert.False(SceneManager.GetSceneByPath(CavePath).isLoaded);
        // Unity's overloaded equality makes a destroyed component compare equal to null. This
        // proves the CaveMusic was destroyed along with the unloaded scene.
        Assert.True(music == null);
    }

    [Fact]
    public void BlackoutCrossfadesToTheDarkLoopAndTurnsTheLampsOff()
    {
        EnterCave();
        Host.Run(3f);
        // Blackout turns the lamp off at once. After 1.5 s the calm loop has faded partway and the
        // dark loop is audible. After 2 more seconds the calm loop has stopped and the dark loop
        // sits at the old calm volume, compared to three decimal places.
        float calm = Loops[0].volume;
        music.Blackout();
        Assert.False(lamp.enabled);
        Assert.Equal(Level.LampOff, lampMesh.sharedMaterial);
        Host.Run(1.5f);
        Assert.InRange(Loops[0].volume, 0.01f, calm - 0.01f);
        Assert.True(Loops[1].isPlaying && Loops[1].volume > 0f);
        Host.Run(2f);
        Assert.False(Loops[0].isPlaying);
        Assert.Equal(calm, Loops[1].volume, 3);
    }

    [Fact]
    public void FlickerZoneFlickersOnceAndRestoresTheLights()
    {
        EnterCave();
        // Strafing right with D reaches the zone within 1.5 s, and the lights go dark on at least
        // one frame. After 1.5 s more they are back on. Walking out with A and returning with D
        // gives no second flicker.
        Assert.True(WentDark(Key.D, 1.5f));
        Host.Run(1.5f);
        Assert.True(lamp.enabled);
        Assert.Equal(Level.LampOn, lampMesh.sharedMaterial);
        WentDark(Key.A, 2f);
        Assert.False(WentDark(Key.D, 2f));
    }

    [Fact]
    public void StonesFallOneByOneInTheZoneOnlyAfterTheBlackout()
    {
        EnterCave();
        // Entering the zone before any blackout leaves the first stone kinematic and its renderer
        // hidden.
        WentDark(Key.D, 1.5f);
        Host.Run(1f);
        Assert.True(stones[0].isKinematic);
        Assert.False(stones[0].GetComponent<Renderer>().enabled);

        // One frame after Blackout, only the first stone is shown and falling. A second later the
        // second stone is dynamic with its collider enabled and has dropped more than 0.5 m, so
        // the stones fall one at a time.
        music.Blackout();
        float top = stones[1].position.y;
        Host.Frame();
        Assert.True(stones[0].GetComponent<Renderer>().enabled && !stones[0].isKinematic);
        Assert.False(stones[1].GetComponent<Renderer>().enabled);
        Host.Run(1f);
        Assert.True(stones[1].GetComponent<Collider>().enabled && !stones[1].isKinematic);
        Assert.True(stones[1].position.y < top - 0.5f);
    }

    [Fact]
    public void TremorShakesTheViewAfterTheFirstDelay()
    {
        EnterCave();
        Transform view = player.GetComponentInChildren<Camera>().transform;
        // Returns the largest vertical offset of the camera's local position from 1.6 seen over
        // the given time. The test expects under 0.01 for the first 3 s and over 0.02 in the next
        // 1.5 s.
        float Shake(float seconds)
        {
            float most = 0f;
            for (float t = 0f; t < seconds; t += 1f / 60f)
            {
                Host.Frame();
                most = Mathf.Max(most, Mathf.Abs(view.localPosition.y - 1.6f));
            }
            return most;
        }
        Assert.True(Shake(3f) < 0.01f);
        Assert.True(Shake(1.5f) > 0.02f);
    }

    [Fact]
    public void TerminalExtractsTheBoardAndPowersTheCaveOff()
    {
        EnterCave();
        Assert.True(terminal.entrySign.activeSelf && !terminal.leaveSign.activeSelf);
        // A horizontal mouse move of -900 turns the view toward the computer on the -X side before
        // E opens it.
        Host.MoveMouse(new Vector2(-900f, 0f));
        Host.Run(0.1f);
        Tap(Key.E);
        Host.Run(1f);
        Assert.True(terminal.computer.IsOpen);
        // Extraction runs in two steps: AskExtraction shows the warning panel, and
        // ConfirmExtraction hides it and starts the loading text. One second in, the text starts
        // with "/ 4"; 1.3 s later it reads 100%.
        terminal.AskExtraction();
        Assert.True(terminal.warningPanel.activeSelf);
        terminal.ConfirmExtraction();
        Host.Run(1f);
        Assert.False(terminal.warningPanel.activeSelf);
        Assert.StartsWith("ОТКЛЮЧЕНИЕ КОНТРОЛЛЕРА / 4", terminal.loadingText.text);

        Host.Run(1.3f);
        Assert.Equal("ОТКЛЮЧЕНИЕ КОНТРОЛЛЕРА / 100%", terminal.loadingText.text);
        // When loading completes, the player holds the control board, the entry and leave signs
        // swap, the cave goes dark and the screen turns off. After 1.5 s more the computer is
        // closed and Gameplay returns.
        Assert.True(player.GetComponent<RelayRepairProgress>().HasControlBoard);
        Assert.True(!terminal.entrySign.activeSelf && terminal.leaveSign.activeSelf);
        Assert.True(music.IsDark && !lamp.enabled);
        Assert.Equal(Level.ScreenOff, terminal.screenRoot.GetComponent<Renderer>().sharedMaterial);
        Host.Run(1.5f);
        Assert.False(terminal.computer.IsBusy || terminal.computer.computerCanvas.activeSelf);
        Assert.Equal(PlayerMode.Gameplay, player.GetComponent<PlayerModeController>().Mode);
        Assert.Equal("Плата у меня. Теперь бы выбраться отсюда.", interaction.Message);
    }
}
