/*
 * Drives the start flow end to end: the main menu, the intro journal slideshow, the wake-up
 * sequence, the controls panel and the pause menu. Each test registers a scene builder with Host,
 * loads the scene and then advances time with Host.Frame, Host.Run and Until while checking state.
 * The checks read private fields through the reflection helpers Get and Set. The menu test writes
 * placeholder files named in Videos into the streaming assets folder, and Dispose removes them
 * after each test.
 */
using System;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class StartTests : GameTest, IDisposable
{
    /// <summary>
    /// The menu test loads this scene by the short name "MainMenu" and later compares the active
    /// scene's path against this value, so both must reach the same registered scene.
    /// </summary>
    const string MenuPath = "Assets/Scenes/MainMenu.unity";
    /// <summary>
    /// These names feed the menu's background entries and are also the files written and deleted on
    /// disk, so the two uses stay in step through this one array.
    /// </summary>
    static readonly string[] Videos = { "start-test-a.mp4", "start-test-b.mp4" };

    public void Dispose()
    {
        // The existence check keeps Dispose from throwing in tests that never created the folder;
        // File.Delete itself does not throw for a missing file.
        if (Directory.Exists(Application.streamingAssetsPath))
            foreach (string file in Videos) File.Delete(Path.Combine(Application.streamingAssetsPath, file));
    }

    /// <summary>The menu scene: the MainMenu's inspector fields set as the scene sets them.</summary>
    static void BuildMenu()
    {
        var root = new GameObject("Menu", typeof(Canvas));
        // The root stays inactive while the private fields are filled, so MainMenu's Awake runs
        // only when the root is activated at the end, after everything is assigned.
        root.SetActive(false);
        var menu = root.AddComponent<MainMenu>();
        // BackgroundVideo is a non-public nested type, so the array is created with
        // Array.CreateInstance to match the field's element type; an object[] could not be
        // assigned to it.
        Type entryType = typeof(MainMenu).GetNestedType("BackgroundVideo", BindingFlags.NonPublic);
        Array entries = Array.CreateInstance(entryType, Videos.Length);
        for (int i = 0; i < Videos.Length; i++)
        {
            object entry = Activator.CreateInstance(entryType);
            entryType.GetField("fileName").SetValue(entry, Videos[i]);
            entryType.GetField("credit").SetValue(entry, "Видео " + i);
            // The test expects the video image to show a Texture2D on the first frames and only
            // later a RenderTexture, so each entry needs a poster.
            entryType.GetField("poster").SetValue(entry, new Texture2D(480, 360));
            entries.SetValue(entry, i);
        }
        Set(menu, "backgroundVideos", entries);
        Set(menu, "videoImage", Level.Ui<RawImage>(root, "Video"));
        Set(menu, "videoCredit", Level.Ui<TextMeshProUGUI>(root, "Credit"));
        Image blackout = Level.Ui<Image>(root, "Blackout");
        // The blackout starts fully clear and lets clicks through; the test later expects
        // StartMission to turn raycastTarget on.
        blackout.color = Color.clear;
        blackout.raycastTarget = false;
        Set(menu, "blackout", blackout);
        Set(menu, "startButton", Level.Ui<Button>(root, "Start"));
        Set(menu, "menuMusic", Level.Clip("menu music", 60f));
        root.SetActive(true);
    }

    /// <summary>The level: the player with the wake-up, its journal and the controls panel, away from the start point.</summary>
    static void BuildLevel()
    {
        Level.CreateGround(Vector3.zero, new Vector3(200f, 1f, 200f));
        var start = new GameObject("StartPoint").transform;
        // The 90° yaw makes the start point face +X, which the wake-up test checks against the
        // camera's forward vector.
        start.SetPositionAndRotation(new Vector3(-2f, 0.05f, 3f), Quaternion.Euler(0f, 90f, 0f));
        // The player spawns at (5, 0, 5), away from the start point, so the wake-up test can tell
        // that the player was moved.
        GameObject player = Level.CreatePlayer(new Vector3(5f, 0f, 5f));
        Level.AddPauseMenu(player, "MainMenu");
        var intro = player.AddComponent<IntroSlideshow>();
        intro.panel = new GameObject("Intro", typeof(Canvas), typeof(CanvasGroup));
        intro.panel.transform.SetParent(player.transform, false);
        intro.slideGroup = intro.panel.GetComponent<CanvasGroup>();
        intro.slideText = Level.Ui<TextMeshProUGUI>(intro.panel, "Text");
        intro.timestampText = Level.Ui<TextMeshProUGUI>(intro.panel, "Time");
        intro.entryText = Level.Ui<TextMeshProUGUI>(intro.panel, "Entry");
        intro.skipProgress = Level.Ui<Image>(intro.panel, "Skip");
        // The test expects 17 visible characters for the first text because the <b> tags are not
        // counted, and 10 for the second; only the first slide carries a voice clip.
        intro.slides = new[]
        {
            new IntroSlide { timestamp = "06:40", text = "Очнулся в <b>кресле</b>.", voice = Level.Clip("voice", 2f), voiceStart = 0.5f, voiceDuration = 1f },
            new IntroSlide { timestamp = "06:52", text = "Связи нет.", voiceStart = 0f, voiceDuration = 1f },
        };
        var wakeUp = player.AddComponent<PlayerWakeUp>();
        wakeUp.startPoint = start;
        wakeUp.intro = intro;
        // This depends on the player rig having a child named "HUD"; without it Find returns null
        // and this line throws.
        player.AddComponent<ControlsIntroduction>().panel = Level.Ui<Image>(player.transform.Find("HUD").gameObject, "Controls").gameObject;
        // The player is activated last, so every component's fields are set before it wakes.
        player.SetActive(true);
    }

    /// <summary>
    /// GetField returns null for a misspelled or renamed field, which makes SetValue throw. It also
    /// looks only at the runtime type, so private fields declared on a base class are not found.
    /// </summary>
    static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

    /// <summary>
    /// The cast throws if the field's value is not a T.
    /// </summary>
    static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

    static void Load(string scene)
    {
        // Unity applies LoadScene on the following frame, so the extra frame makes the new scene's
        // objects visible to Find.
        SceneManager.LoadScene(scene);
        Host.Frame();
    }

    static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();

    [Fact]
    public void MainMenuStartsWhenTheLevelIsBuiltShowsVideoAndFadesIntoTheLevel()
    {
        Directory.CreateDirectory(Application.streamingAssetsPath);
        foreach (string file in Videos) File.WriteAllText(Path.Combine(Application.streamingAssetsPath, file), "video");
        Host.AddScene(MenuPath, BuildMenu);
        Load("MainMenu");
        MainMenu menu = Find<MainMenu>();
        Button start = Get<Button>(menu, "startButton");
        // With no level scene registered yet, the start button stays off and StartMission leaves
        // the menu in place.
        Assert.False(start.interactable);
        menu.StartMission();
        Host.Run(1f);
        Assert.Equal(MenuPath, SceneManager.GetActiveScene().path);

        // Once the level scene is registered, a reload of the menu makes Start interactable.
        Host.AddScene(Level.ScenePath, Level.Build);
        Load(MenuPath);
        menu = Find<MainMenu>();
        start = Get<Button>(menu, "startButton");
        RawImage video = Get<RawImage>(menu, "videoImage");
        string credit = Get<TMP_Text>(menu, "videoCredit").text;
        Assert.True(start.interactable);
        // The poster stays on screen for two frames before the video's RenderTexture replaces it.
        Assert.IsType<Texture2D>(video.texture);
        Host.Frame();
        Assert.IsType<Texture2D>(video.texture);
        Host.Frame();
        Assert.IsType<RenderTexture>(video.texture);

        Load(MenuPath);
        menu = Find<MainMenu>();
        // With two entries, a second load has to pick the other video's credit.
        Assert.NotEqual(credit, Get<TMP_Text>(menu, "videoCredit").text);
        AudioSource music = menu.GetComponent<AudioSource>();
        // The music fades in from silence. About 0.06 after 1 s is halfway to the 0.12 reached
        // after 2.1 s.
        Assert.Equal(0f, music.volume);
        Host.Run(1f);
        Assert.InRange(music.volume, 0.05f, 0.07f);
        Host.Run(1.1f);
        Assert.Equal(0.12f, music.volume, 3);

        int quits = 0;
        // Counting quitting events shows how many times QuitGame actually quit.
        Application.quitting += () => quits++;
        menu.QuitGame();
        Assert.Equal(1, quits);

        Image blackout = Get<Image>(menu, "blackout");
        menu.StartMission();
        Assert.False(Get<Button>(menu, "startButton").interactable);
        Assert.True(blackout.raycastTarget);
        // Once the mission has started, QuitGame must not raise quitting a second time.
        menu.QuitGame();
        Assert.Equal(1, quits);
        // After 0.3 s the blackout is partly faded in and the music has begun to drop. The scene
        // switches only after the blackout reaches full alpha.
        Host.Run(0.3f);
        Assert.InRange(blackout.color.a, 0.1f, 0.9f);
        Assert.True(music.volume < 0.12f);
        Until(() => blackout.color.a == 1f, 0.5f);
        Until(() => SceneManager.GetActiveScene().path == Level.ScenePath, 0.1f);
        Assert.Null(Find<MainMenu>());
        Assert.NotNull(Find<RoverPowerMission>());
    }

    [Fact]
    public void IntroJournalShowsEntriesLetterByLetterAndEscapeHoldSkips()
    {
        Host.AddScene(Level.ScenePath, BuildLevel);
        Load("Level");
        IntroSlideshow intro = Find<IntroSlideshow>();
        // The panel appears at once. The header and timestamp are filled before any text is
        // revealed.
        Until(() => intro.panel.activeSelf, 0.1f);
        Assert.Equal("ЗАПИСЬ 01 / 02", intro.entryText.text);
        Assert.Equal("СМЕНА 47\n06:40", intro.timestampText.text);
        Assert.Equal(0, intro.slideText.maxVisibleCharacters);
        Until(() => intro.slideGroup.alpha == 1f, 0.4f);
        // After the fade-in the text stays hidden for at least 0.45 s, then types out to 6–12
        // characters by 0.95 s while the voice clip is loaded.
        Host.Run(0.45f);
        Assert.Equal(0, intro.slideText.maxVisibleCharacters);
        Host.Run(0.5f);
        Assert.InRange(intro.slideText.maxVisibleCharacters, 6, 12);
        Assert.Equal("voice", Get<AudioSource>(intro, "voiceSource").clip.name);
        Until(() => intro.slideText.maxVisibleCharacters == 17, 0.6f);

        Until(() => intro.entryText.text == "ЗАПИСЬ 02 / 02", 2.5f);
        Assert.Equal("Связи нет.", intro.slideText.text);
        // The second entry types out its 10 characters. The panel then hides with its group alpha
        // back at 0.
        Until(() => intro.slideText.maxVisibleCharacters == 10, 1.5f);
        Until(() => !intro.panel.activeSelf, 1.5f);
        Assert.Equal(0f, intro.slideGroup.alpha);

        Load("Level");
        intro = Find<IntroSlideshow>();
        Until(() => intro.panel.activeSelf, 0.1f);
        // Escape is held rather than tapped. A fill of 0.7–0.8 at 1.5 s and a close within 0.8 s
        // more point to a hold of roughly two seconds.
        Host.Press(Key.Escape);
        Host.Run(1.5f);
        Assert.InRange(intro.skipProgress.fillAmount, 0.7f, 0.8f);
        Assert.True(intro.panel.activeSelf);
        Until(() => !intro.panel.activeSelf, 0.8f);
        // The skip ends on the first entry with the fill reset and the voice stopped.
        Assert.Equal("ЗАПИСЬ 01 / 02", intro.entryText.text);
        Assert.Equal(0f, intro.skipProgress.fillAmount);
        Assert.False(Get<AudioSource>(intro, "voiceSource").isPlaying);
    }

    [Fact]
    public void WakeUpPlacesThePlayerAtTheStartAndReturnsControl()
    {
        Host.AddScene(Level.ScenePath, BuildLevel);
        Load("Level");
        PlayerWakeUp wakeUp = Find<PlayerWakeUp>();
        var controller = wakeUp.GetComponent<FirstPersonController>();
        Transform view = controller.playerCamera.transform;
        Host.Frame();
        // One frame after load, the player is already at the start point with movement disabled.
        Assert.False(controller.enabled);
        Assert.Equal(new Vector3(-2f, 0.05f, 3f), wakeUp.transform.position);

        IntroSlideshow intro = wakeUp.GetComponent<IntroSlideshow>();
        Until(() => intro.panel.activeSelf, 0.1f);
        Until(() => !intro.panel.activeSelf, 8f);
        Host.Frame();
        // Right after the intro closes, the screen is fully black and the camera sits low at 1.05.
        Assert.Equal(1f, Blackout());
        Assert.Equal(1.05f, view.localPosition.y, 3);
        Host.Run(2f);
        Assert.InRange(Blackout(), 0.2f, 0.99f);
        Assert.False(controller.enabled);

        // A normal run reports HasFinished without SkippedForRestart. Control, gameplay mode and
        // the 1.6 eye height all return, and the camera faces +X as the start point does.
        Until(() => wakeUp.HasFinished, 14f);
        Assert.False(wakeUp.SkippedForRestart);
        Assert.True(controller.enabled);
        Assert.Equal(PlayerMode.Gameplay, wakeUp.GetComponent<PlayerModeController>().Mode);
        Assert.Equal(1.6f, view.localPosition.y, 3);
        Assert.True(Vector3.Angle(view.forward, Vector3.right) < 1f);
        Host.Frame();
        Assert.Equal(0f, Blackout());
        // The player started 0.05 above the ground, so ending within 0.1 of (-2, 0, 3) shows it
        // settled onto the ground at the start point.
        Assert.True(Vector3.Distance(new Vector3(-2f, 0f, 3f), wakeUp.transform.position) < 0.1f);
    }

    [Fact]
    public void ControlsPanelPausesAfterTheWakeUpUntilContinue()
    {
        Host.AddScene(Level.ScenePath, BuildLevel);
        Load("Level");
        var controls = Find<ControlsIntroduction>();
        var wakeUp = controls.GetComponent<PlayerWakeUp>();
        Until(() => wakeUp.HasFinished, 25f);
        // The panel stays hidden for at least 2.5 s after the wake-up and then appears within one
        // more second.
        Host.Run(2.5f);
        Assert.False(controls.panel.activeSelf);
        Assert.Equal(1f, Time.timeScale);
        Until(() => controls.panel.activeSelf, 1f);
        // While shown, the panel freezes time, frees the cursor and disables movement; Continue
        // undoes all three.
        Assert.Equal(0f, Time.timeScale);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.False(controls.GetComponent<FirstPersonController>().enabled);

        controls.Continue();
        Assert.False(controls.panel.activeSelf);
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.True(controls.GetComponent<FirstPersonController>().enabled);
        Host.Run(5f);
        // Once dismissed, the panel does not come back.
        Assert.False(controls.panel.activeSelf);
    }

    [Fact]
    public void PauseMenuPausesRestartsWithoutTheIntroAndReturnsToTheBuiltMenu()
    {
        Host.AddScene(Level.ScenePath, BuildLevel);
        Load("Level");
        var controls = Find<ControlsIntroduction>();
        Until(() => controls.panel.activeSelf, 30f);
        controls.Continue();
        PauseMenu pause = Find<PauseMenu>();

        Tap(Key.Escape);
        Assert.True(pause.IsPaused);
        Assert.True(pause.panel.activeSelf);
        Assert.Equal(0f, Time.timeScale);
        Tap(Key.Escape);
        Assert.False(pause.IsPaused);
        Assert.False(pause.panel.activeSelf);
        Assert.Equal(1f, Time.timeScale);

        Tap(Key.Escape);
        // With no menu scene registered, the menu button is off and ReturnToMenu leaves the game
        // paused.
        Assert.False(pause.menuButton.interactable);
        pause.ReturnToMenu();
        Host.Frame();
        Assert.True(pause.IsPaused);

        // The menu scene is registered before Restart, so the reloaded level's pause menu can
        // enable its button.
        Host.AddScene(MenuPath, BuildMenu);
        pause.Restart();
        Assert.Equal(1f, Time.timeScale);
        Host.Frame();
        // Assert.Null compares references, while Unity's == also treats a destroyed object as
        // null, so the old PauseMenu is checked with ==.
        Assert.True(pause == null);
        PlayerWakeUp wakeUp = Find<PlayerWakeUp>();
        Host.Frame();
        // A restart skips the wake-up on the first frame, and neither the intro nor the controls
        // panel shows afterwards.
        Assert.True(wakeUp.SkippedForRestart && wakeUp.HasFinished);
        Assert.True(wakeUp.GetComponent<FirstPersonController>().enabled);
        Host.Run(5f);
        Assert.False(wakeUp.intro.panel.activeSelf);
        Assert.False(Find<ControlsIntroduction>().panel.activeSelf);
        Assert.Equal(1f, Time.timeScale);

        pause = Find<PauseMenu>();
        Assert.True(pause.menuButton.interactable);
        Tap(Key.Escape);
        pause.ReturnToMenu();
        // ReturnToMenu restores the time scale at once, and the menu becomes the active scene on
        // the next frame.
        Assert.Equal(1f, Time.timeScale);
        Host.Frame();
        Assert.Equal(MenuPath, SceneManager.GetActiveScene().path);
        Assert.NotNull(Find<MainMenu>());
        Assert.Null(Find<PlayerWakeUp>());
    }
}
