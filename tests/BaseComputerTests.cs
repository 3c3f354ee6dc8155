/*
 * Drives the base's interactive pieces end to end: the computer and its crew call, the workshop,
 * the antenna repair, the rescue ending and the beacon panel. Each test makes a standing player
 * and builds its scene objects under a root that stays inactive while fields are set. It then
 * activates the root, presses keys with Tap, advances time with Host.Run or Host.Frame, and waits
 * on a condition with a time limit through Until. Assertions read component state, HUD labels, the
 * cursor and the view camera. The private helpers at the end build the computer, inactive roots,
 * marker points and E-activated items placed right ahead of the player's eyes.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>Jobs 17, 18, 20-23: the base computer and its crew call, the workshop, the antenna, the ending, the beacon.</summary>
public class BaseComputerTests : GameTest
{
    [Fact]
    public void ComputerOpensAtFirstPageSwitchesAndEscapeRestoresTheCamera()
    {
        GameObject player = StandingPlayer();
        Transform camera = player.GetComponent<PlayerInteraction>().viewCamera.transform;
        BaseComputer computer = Computer(out GameObject[] pages);
        // The root is activated only after the fields are wired, so the components' Awake and
        // OnEnable, which Unity defers on inactive objects, already see the canvas, pages and
        // screen point.
        computer.transform.root.gameObject.SetActive(true);

        Tap(Key.E);
        Until(() => computer.IsOpen, 2f);
        Assert.True(pages[0].activeSelf);
        Assert.False(pages[1].activeSelf);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
        // The screen item from Ahead sits at z 1.5, and opening is expected to bring the camera
        // forward to z 1.1, in front of it.
        Assert.Equal(1.1f, camera.position.z, 2);

        // Computer() assigns only two pages, so index 3 exists only if BaseComputer adds pages
        // itself; the test expects the fourth to be the equipment page with its header text filled
        // in.
        computer.ShowPage(3);
        Assert.False(pages[0].activeSelf);
        Assert.True(computer.pages[3].activeSelf);
        Assert.Equal("ОБОРУДОВАНИЕ БАЗЫ", computer.pages[3].GetComponentInChildren<TMP_Text>().text);

        Tap(Key.Escape);
        Until(() => !computer.IsBusy, 2f);
        Assert.False(computer.computerCanvas.activeSelf);
        // Closing must return the camera to its local eye point (0, 1.6, 0) and leave it facing
        // straight ahead, with no sideways x in its forward vector.
        Assert.True(Vector3.Distance(new Vector3(0f, 1.6f, 0f), camera.localPosition) < 1e-4f);
        Assert.Equal(0f, camera.forward.x, 3);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.True(player.GetComponent<FirstPersonController>().enabled);

        // Time passes before each repeated E press here and below, so one press is never read as a
        // second interaction.
        Host.Run(0.5f);
        Tap(Key.E);
        Until(() => computer.IsOpen, 2f);
        computer.StartCoroutine(computer.ShutDown());
        // StartCoroutine runs ShutDown up to its first yield at once, so IsOpen must already be
        // false on the very next line.
        Assert.False(computer.IsOpen);
        Until(() => !computer.IsBusy, 2f);
        Host.Run(0.5f);
        Tap(Key.E);
        // While unpowered, E only reports the message and does not start the opening, which the
        // IsBusy check confirms.
        Assert.Equal("Компьютер обесточен", player.GetComponent<PlayerInteraction>().Message);
        Assert.False(computer.IsBusy);

        computer.SetPowered(true);
        Host.Run(0.5f);
        Tap(Key.E);
        Host.Run(0.3f);
        // After 0.3 s of a powered opening the computer is mid-transition: busy but not yet open,
        // which is the state the next shutdown interrupts.
        Assert.True(computer.IsBusy && !computer.IsOpen);
        computer.StartCoroutine(computer.ShutDown());
        // The condition asserts on every check, so any single frame that shows the canvas or
        // reports the computer open during the interrupted opening fails the test.
        Until(() =>
        {
            Assert.False(computer.computerCanvas.activeSelf || computer.IsOpen);
            return !computer.IsBusy;
        }, 2f);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.True(Vector3.Distance(new Vector3(0f, 1.6f, 0f), camera.localPosition) < 1e-4f);
    }

    [Fact]
    public void CrewCallFailsUntilTheAntennaIsRepairedThenTheDialogueRequestsTheRescue()
    {
        GameObject player = StandingPlayer();
        var progress = player.GetComponent<RelayRepairProgress>();
        BaseComputer computer = Computer(out GameObject[] pages);
        var comms = computer.computerCanvas.AddComponent<ComputerCommunications>();
        comms.computer = computer;
        comms.repairProgress = progress;
        // A 0.5 s check finishes inside the 1 s wait for the failed-connection result.
        comms.checkDuration = 0.5f;
        comms.connectionPanel = Level.Ui<Image>(pages[0], "Соединение").gameObject;
        comms.sourcesPanel = Level.Ui<Image>(pages[1], "Источники").gameObject;
        comms.resultText = Level.Ui<TextMeshProUGUI>(comms.connectionPanel, "Результат");
        comms.detailText = Level.Ui<TextMeshProUGUI>(comms.connectionPanel, "Подробности");
        comms.callButton = Level.Ui<Button>(comms.connectionPanel, "Вызов");
        comms.callButtonText = Level.Ui<TextMeshProUGUI>(comms.callButton.gameObject, "Текст");
        comms.searchButton = Level.Ui<Button>(comms.connectionPanel, "Найти").gameObject;
        comms.checkProgress = Level.Ui<Image>(comms.connectionPanel, "Проверка");
        var crew = new GameObject("Разговор с экипажем");
        // The dialogue object stays inactive while its fade and lines are set, for the same reason
        // as the roots.
        crew.SetActive(false);
        comms.crewDialogue = crew.AddComponent<DialogueSequence>();
        comms.crewDialogue.fadeDuration = 0.2f;
        comms.crewDialogue.lines = new[]
        {
            new DialogueSequence.Line { speaker = "Экипаж", text = "База, мы вас слышим.", duration = 1f },
            new DialogueSequence.Line { text = "Спускаем модуль.", duration = 1f },
        };
        crew.SetActive(true);
        computer.transform.root.gameObject.SetActive(true);

        Tap(Key.E);
        Until(() => computer.IsOpen, 2f);
        // With the antenna unrepaired, the channel starts as unchecked; after the repair below,
        // the same field opens reading that the transmitting node is restored.
        Assert.Equal("КАНАЛ НЕ ПРОВЕРЕН", comms.resultText.text);
        comms.CallCrew();
        Assert.Equal("ПОПЫТКА СОЕДИНЕНИЯ", comms.resultText.text);
        Until(() => comms.resultText.text == "СОЕДИНЕНИЕ НЕ УСТАНОВЛЕНО", 1f);
        // Progress holds neither part yet, so the details end by listing both the radio module and
        // the control board for replacement.
        Assert.EndsWith("Радиомодуль - замена\nПлата управления - замена", comms.detailText.text);
        comms.ShowSources();
        Assert.True(pages[1].activeSelf && comms.sourcesPanel.activeSelf);
        Assert.False(pages[0].activeSelf);
        // Page 0 and the connection panel are shown again before Escape, so the next opening
        // starts from the connection view.
        computer.ShowPage(0);
        comms.ShowConnection();
        Tap(Key.Escape);
        Until(() => !computer.IsBusy, 2f);

        // The relay counts as repaired here through RelayRepairProgress alone, without the
        // workshop and antenna scenes that later tests drive.
        progress.TakeMainBlock();
        progress.InstallMainBlock();
        Host.Run(0.5f);
        Tap(Key.E);
        Until(() => computer.IsOpen, 2f);
        Assert.Equal("ПЕРЕДАЮЩИЙ УЗЕЛ ВОССТАНОВЛЕН", comms.resultText.text);
        comms.CallCrew();
        Until(() => comms.resultText.text == "СОЕДИНЕНИЕ УСТАНОВЛЕНО", 1f);
        Host.Run(1f);
        // While the computer stays open no dialogue line appears; the crew dialogue starts only
        // once the computer is closed.
        Assert.Null(Line());
        Assert.True(computer.IsOpen);

        Tap(Key.Escape);
        Until(() => Line() == "Экипаж: База, мы вас слышим.", 2f);
        Assert.False(progress.RescueRequested);
        // The player controller stays disabled for the whole dialogue, and the rescue is requested
        // only after its last line ends.
        Assert.False(player.GetComponent<FirstPersonController>().enabled);
        Until(() => Line() == "Спускаем модуль.", 2f);
        Until(() => progress.RescueRequested, 2f);
        Assert.Null(Line());
        // One frame lets the HUD pick up the new objective before its label is read.
        Host.Frame();
        Assert.Equal("Дождаться модуля снаружи", player.GetComponent<SuitHUD>().messageLabel.text);
        Assert.True(player.GetComponent<FirstPersonController>().enabled);
    }

    [Fact]
    public void WorkshopHintsOnceThenAssemblesTheBlockAndTheBlockIsTaken()
    {
        GameObject player = StandingPlayer();
        var interaction = player.GetComponent<PlayerInteraction>();
        var progress = player.GetComponent<RelayRepairProgress>();
        progress.TakeControlBoard();
        progress.TakeRadioModule();
        // With both parts taken and the player marked inside the base, activating the workshop
        // should play its hint line by itself.
        interaction.SetInsideBase(true);
        GameObject root = Root("Мастерская");
        var zone = root.AddComponent<BoxCollider>();
        zone.isTrigger = true;
        zone.size = new Vector3(6f, 4f, 6f);
        var workshop = root.AddComponent<BaseRepairWorkshop>();
        workshop.assemblyTime = 1f;
        workshop.toolsVisual = Ahead(root, "Инструменты", workshop.Assemble).gameObject;
        // The tools and the block are both placed at the same spot ahead of the player; only one
        // of them is active at a time, so E reaches whichever is shown.
        workshop.blockVisual = Ahead(root, "Блок радиосвязи", workshop.CollectBlock).gameObject;
        root.SetActive(true);

        Until(() => Line() == "Надеюсь инструменты помогут собрать блок.", 3f);
        // The hint locks the player, and the controller comes back only after the line ends,
        // within 6 s.
        Until(() => player.GetComponent<FirstPersonController>().enabled, 6f);
        Assert.Null(Line());
        Host.Run(0.5f);

        Tap(Key.E);
        // Assembly first fades the screen fully to black while the tools are still shown.
        Until(() => Blackout() == 1f, 1f);
        Assert.True(workshop.toolsVisual.activeSelf);
        // With assemblyTime 1 s the message appears within 3 s, by which time the tools are
        // swapped for the assembled block and no line is playing.
        Until(() => interaction.Message == "Блок собран. Нужно взять его.", 3f);
        Assert.False(workshop.toolsVisual.activeSelf);
        Assert.True(workshop.blockVisual.activeSelf);
        Assert.Null(Line());

        Host.Run(0.5f);
        Tap(Key.E);
        // Taking the block sets HasMainBlock at once, hides the block and points the player to the
        // roof antenna.
        Assert.True(progress.HasMainBlock);
        Assert.False(workshop.blockVisual.activeSelf);
        Assert.Equal("Теперь нужно починить антенну на крыше базы", interaction.Message);
    }

    [Fact]
    public void AntennaTakesTheMainBlockAndShowsTheRepairedAntenna()
    {
        GameObject player = StandingPlayer();
        var interaction = player.GetComponent<PlayerInteraction>();
        var progress = player.GetComponent<RelayRepairProgress>();
        GameObject root = Root("Антенна");
        var repair = root.AddComponent<RelayAntennaRepair>();
        repair.installationTime = 0.5f;
        repair.interaction = Ahead(root, "Сломанная антенна", repair.Repair);
        repair.brokenVisual = repair.interaction.gameObject;
        repair.repairedVisual = Level.Block(root, "Антенна", new Vector3(0f, 4f, 1.5f), Vector3.one).gameObject;
        root.SetActive(true);

        Tap(Key.E);
        // Without the main block the antenna ignores E and leaves the message empty.
        Assert.Equal("", interaction.Message);
        progress.TakeMainBlock();
        Host.Frame();
        Tap(Key.E);
        Until(() => Blackout() == 1f, 1f);
        // Installation fades to black, then swaps the broken visual for the repaired one and
        // reports it; after one more frame the HUD shows the same text and the fade is back at 0.
        Until(() => interaction.Message == "Антенна восстановлена", 3f);
        Host.Frame();
        Assert.Equal("Антенна восстановлена", player.GetComponent<SuitHUD>().messageLabel.text);
        Assert.Equal(0f, Blackout());
        Assert.False(repair.brokenVisual.activeSelf);
        Assert.True(repair.repairedVisual.activeSelf);
        Assert.True(progress.IsAntennaRepaired);
        // Installing consumes the block: the antenna is marked repaired and HasMainBlock becomes
        // false.
        Assert.False(progress.HasMainBlock);
    }

    [Fact]
    public void ChairAfterTheRescueRequestPlaysTheEndingAndEscapeLoadsTheMenu()
    {
        // The menu scene is registered so that Escape has a scene to load at the end.
        Host.AddScene("Assets/Scenes/MainMenu.unity", () => new GameObject("Меню"));
        GameObject player = StandingPlayer();
        Transform camera = player.GetComponent<PlayerInteraction>().viewCamera.transform;
        var progress = player.GetComponent<RelayRepairProgress>();
        GameObject root = Root("Финал");
        var ending = root.AddComponent<RescueEnding>();
        ending.progress = progress;
        ending.chairInteraction = Ahead(root, "Кресло", ending.Sit);
        ending.seatView = Point(root, new Vector3(0f, 1.2f, 1f));
        ending.lander = Level.Block(root, "Модуль", Vector3.zero, Vector3.one * 4f).transform;
        ending.approachStart = Point(root, new Vector3(0f, 80f, 100f));
        ending.approachEnd = Point(root, new Vector3(0f, 2f, 40f));
        ending.endingCanvas = new GameObject("Титры", typeof(Canvas));
        ending.endingCanvas.transform.SetParent(root.transform, false);
        ending.screenFade = Level.Ui<Image>(ending.endingCanvas, "Затемнение");
        ending.credits = Level.Ui<CanvasGroup>(ending.endingCanvas, "Авторы");
        ending.sitDuration = ending.glanceDuration = ending.lookUpDuration = ending.creditsFadeDuration = 0.5f;
        // Holds and pauses are zeroed and the other durations shortened, so the whole sequence
        // fits within the 5 s waits.
        ending.horizonHold = ending.glancePause = 0f;
        ending.descentDuration = ending.creditsHold = ending.menuBlackHold = ending.musicCrossfadeDuration = 1f;
        root.SetActive(true);

        Tap(Key.E);
        // Before the rescue is requested the chair ignores E and the ending does not start.
        Assert.False(ending.IsPlaying);
        progress.RequestRescue();
        Host.Frame();
        Tap(Key.E);
        Assert.True(ending.IsPlaying);
        Assert.True(ending.endingCanvas.activeSelf);
        Until(() => ending.lander.gameObject.activeSelf, 5f);
        Assert.Equal(1.2f, camera.position.y, 3);
        // While seated, the camera sits at the seat view point (0, 1.2, 1).
        Assert.Equal(1f, camera.position.z, 3);
        Until(() => ending.credits.alpha == 1f, 5f);
        Assert.Equal(ending.approachEnd.position, ending.lander.position);
        // By the time the credits are fully shown the lander has reached the end of its approach
        // and the screen is fully black.
        Assert.Equal(1f, ending.screenFade.color.a);
        TextMeshProUGUI hint = ending.endingCanvas.GetComponentInChildren<TextMeshProUGUI>();
        Assert.Equal("[ ESC ] — ПРОПУСТИТЬ", hint.text);
        Until(() => hint.GetComponent<CanvasGroup>().alpha == 1f, 5f);
        Host.Run(1f);
        // A second after the skip hint is fully shown the menu is still not loaded, so it is
        // Escape that triggers the load.
        Assert.NotEqual("MainMenu", SceneManager.GetActiveScene().name);

        Tap(Key.Escape);
        Until(() => SceneManager.GetActiveScene().name == "MainMenu", 2f);
        Host.Frame();
        // Unity objects convert to false once destroyed, so this checks that loading the menu
        // removed the player.
        Assert.False(player);
        // The only object the menu scene builds is one named Меню, so finding it proves the
        // registered scene was loaded.
        Assert.Contains(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "Меню");
    }

    [Fact]
    public void BeaconPanelTogglesTheBeaconWhoseLightPulsesWhileOn()
    {
        GameObject player = StandingPlayer();
        var interaction = player.GetComponent<PlayerInteraction>();
        GameObject root = Root("Маяк");
        var lamp = new GameObject("Лампа", typeof(Light));
        lamp.transform.SetParent(root.transform, false);
        Light light = lamp.GetComponent<Light>();
        light.intensity = 2f;
        var beacon = lamp.AddComponent<BlinkLight>();
        beacon.onTime = beacon.offTime = 0.5f;
        // The beacon starts switched off with its BlinkLight disabled; the panel is the only way
        // to turn it on.
        beacon.enabled = false;
        var panel = Level.Block(root, "Пульт", new Vector3(0f, 1.6f, 1.5f), new Vector3(1f, 0.6f, 0.1f));
        panel.sharedMaterial = Level.ScreenOff;
        var beaconSwitch = root.AddComponent<BeaconSwitch>();
        beaconSwitch.beacon = beacon;
        beaconSwitch.screenOff = Level.ScreenOff;
        beaconSwitch.screenOn = Level.ScreenOn;
        root.SetActive(true);
        Host.Run(0.1f);
        // After 0.1 s of looking at the panel the HUD focus label names it.
        Assert.Equal("ПУЛЬТ МАЯКА", player.GetComponent<SuitHUD>().focusLabel.text);

        Tap(Key.E);
        Assert.Equal("Маяк включён", interaction.Message);
        Assert.Same(Level.ScreenOn, panel.sharedMaterial);
        float low = 2f, high = 0f;
        // Extremes are tracked over 90 frames: the light must go fully dark and come back to
        // within 0.05 of the 2 it was given.
        for (int frame = 0; frame < 90; frame++)
        {
            Host.Frame();
            low = Mathf.Min(low, light.intensity);
            high = Mathf.Max(high, light.intensity);
        }
        Assert.Equal(0f, low, 3);
        Assert.InRange(high, 1.95f, 2f);

        Tap(Key.E);
        Assert.Equal("Маяк выключен", interaction.Message);
        Assert.Same(Level.ScreenOff, panel.sharedMaterial);
        Host.Run(1f);
        // After switching off and one second passing, the light stays dark rather than keeping its
        // last blink level.
        Assert.Equal(0f, light.intensity);
    }

    /// <summary>The computer, still inactive: its screen ahead of the player, the canvas with two pages and the equipment page.</summary>
    static BaseComputer Computer(out GameObject[] pages)
    {
        GameObject root = Root("Компьютер");
        var computer = root.AddComponent<BaseComputer>();
        computer.computerCanvas = new GameObject("Интерфейс", typeof(Canvas));
        computer.computerCanvas.transform.SetParent(root.transform, false);
        // Pages sit two levels down, under a background and a content image, inside the canvas.
        GameObject content = Level.Ui<Image>(Level.Ui<Image>(computer.computerCanvas, "Фон").gameObject, "Содержимое").gameObject;
        pages = new[] { Level.Ui<Image>(content, "Связь").gameObject, Level.Ui<Image>(content, "Карта").gameObject };
        // The equipment page is created under content but left out of the returned pages.
        Level.Ui<TextMeshProUGUI>(Level.Ui<Image>(content, "Страница ОБОРУДОВАНИЕ").gameObject, "Заголовок");
        computer.pages = pages;
        // The screen point is the Ahead item itself, so pressing E at it calls Open.
        computer.screenPoint = Ahead(root, "Экран", computer.Open).transform;
        return computer;
    }

    static GameObject Root(string name)
    {
        var root = new GameObject(name);
        // Roots start inactive so their components only wake once a test has finished wiring them.
        root.SetActive(false);
        return root;
    }

    static Transform Point(GameObject parent, Vector3 position)
    {
        var point = new GameObject("Точка").transform;
        point.SetParent(parent.transform, false);
        // The world position is set after parenting, so the point lands exactly there whatever the
        // parent's transform is.
        point.position = position;
        return point;
    }

    /// <summary>An item for E right ahead of the standing player's eyes, wired as the scene wires it.</summary>
    static Interactable Ahead(GameObject parent, string name, UnityAction<PlayerInteraction> action)
    {
        // The item is placed 1.5 ahead at the standing eye height of 1.6, matching the camera's
        // local point that the first test checks.
        Interactable item = Level.Item(parent, name, name, new Vector3(0f, 1.6f, 1.5f), new Vector3(1f, 0.6f, 0.1f));
        item.onActivate.AddListener(action);
        return item;
    }

}
