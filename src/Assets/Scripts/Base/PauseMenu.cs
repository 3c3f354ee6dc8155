/*
 * Drives the in-game pause screen: Escape in Update opens it through Pause or steps back through
 * ShowMain and Resume, while UI buttons call the settings, graphics and scene methods. Pausing is
 * held as a PlayerModeController session, and a non-null session is the only paused flag that
 * IsPaused, Resume and OnDisable check. Pause unlocks the cursor and forces the HUD group to block
 * raycasts, remembering its old value, and Resume puts both back. Audio sliders write to
 * GameSettings, while frame-rate and pixel-size choices go to the linked components and are saved
 * to PlayerPrefs.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

public sealed class PauseMenu : MonoBehaviour
{
    [InspectorName("Панель паузы")]
    public GameObject panel;

    [InspectorName("Основное меню")]
    public GameObject mainPanel;

    [InspectorName("Меню настроек")]
    public GameObject settingsPanel;

    [InspectorName("Ползунок музыки")]
    public Slider musicSlider;

    [InspectorName("Ползунок звуков")]
    public Slider effectsSlider;

    [InspectorName("Кнопка главного меню")]
    public Button menuButton;

    [InspectorName("Имя сцены главного меню")]
    public string mainMenuScene;

    [InspectorName("Повторять вступление при перезапуске")]
    public bool replayIntroOnRestart;

    [InspectorName("Ограничитель FPS")]
    public FrameRateLimiter frameRateLimiter;

    [InspectorName("Пикселизация")]
    public Pixelation pixelation;

    [InspectorName("Текст FPS")]
    public TMP_Text fpsLabel;

    [InspectorName("Текст пикселизации")]
    public TMP_Text pixelLabel;

    /// <summary>
    /// Non-null exactly while paused; it is filled by TryEnter in Pause and ended and cleared in
    /// Resume.
    /// </summary>
    private PlayerModeController.Session pauseSession;
    private FirstPersonController controller;
    private SuitHUD hud;
    /// <summary>
    /// The HUD group's blocksRaycasts value from before the pause, put back on Resume.
    /// </summary>
    private bool previousRaycasts;

    public bool IsPaused
    {
        get { return pauseSession != null; }
    }

    void Awake()
    {
        controller = GetComponent<FirstPersonController>();
        hud = GetComponent<SuitHUD>();

        // The panel starts hidden whatever its state in the scene, since a visible panel without a
        // session would not count as paused.
        if (panel != null)
        {
            panel.SetActive(false);
        }

        if (menuButton != null)
        {
            // Скрытая кнопка корректно недоступна при отсутствии сцены в сборке.
            menuButton.interactable = !string.IsNullOrWhiteSpace(mainMenuScene) && Application.CanStreamedLevelBeLoaded(mainMenuScene);
        }
    }

    void Update()
    {
        // Escape is ignored when no keyboard is present or the window lacks focus.
        if (Keyboard.current == null || !Keyboard.current.escapeKey.wasPressedThisFrame || !Application.isFocused)
        {
            return;
        }

        // Вложенные настройки закрываются до главного окна паузы.
        if (IsPaused)
        {
            if (settingsPanel != null && settingsPanel.activeSelf)
            {
                ShowMain();
            }
            else
            {
                Resume();
            }
        }
        else if (controller != null && controller.isActiveAndEnabled && Cursor.lockState == CursorLockMode.Locked && Time.timeScale > 0f)
        {
            Pause();
        }
    }

    public void Pause()
    {
        if (IsPaused || panel == null)
        {
            return;
        }
        // If PlayerModeController refuses the Paused mode, nothing else changes and pauseSession
        // stays null.
        if (!PlayerModeController.TryEnter(this, this, PlayerMode.Paused, out pauseSession, true)) return;

        if (hud != null && hud.hudGroup != null)
        {
            previousRaycasts = hud.hudGroup.blocksRaycasts;
            // Forced on while paused; the earlier value is kept so Resume can restore it.
            hud.hudGroup.blocksRaycasts = true;
        }

        panel.SetActive(true);
        ShowMain();
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    public void Resume()
    {
        if (!IsPaused)
        {
            return;
        }
        // The session is ended and cleared first, so IsPaused is already false for the rest of the
        // method.
        pauseSession.End();
        pauseSession = null;

        if (panel != null)
        {
            panel.SetActive(false);
        }

        if (hud != null && hud.hudGroup != null)
        {
            hud.hudGroup.blocksRaycasts = previousRaycasts;
        }

        // Курсор возвращается в захват только будучи в фокусе.
        if (Application.isFocused)
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
    }

    public void ShowSettings()
    {
        if (musicSlider != null)
        {
            // SetValueWithoutNotify fills the sliders from stored values without firing their
            // change events, which would otherwise call SetMusic/SetEffects and write the same
            // values back.
            musicSlider.SetValueWithoutNotify(GameSettings.Music);
        }

        if (effectsSlider != null)
        {
            effectsSlider.SetValueWithoutNotify(GameSettings.Effects);
        }

        UpdateGraphicsLabels();

        if (mainPanel != null)
        {
            mainPanel.SetActive(false);
        }

        if (settingsPanel != null)
        {
            settingsPanel.SetActive(true);
        }
    }

    public void ShowMain()
    {
        // Из настроек пауза возвращается без перехода в новое меню и без смены сцены.
        if (settingsPanel != null)
        {
            settingsPanel.SetActive(false);
        }

        if (mainPanel != null)
        {
            mainPanel.SetActive(true);
        }
    }

    public void SetMusic(float value)
    {
        GameSettings.SetMusic(value);
    }

    public void SetEffects(float value)
    {
        GameSettings.SetEffects(value);
    }

    public void NextFPS()
    {
        if (frameRateLimiter == null)
        {
            return;
        }
        // Дискретные ступени обеспечивают мгновенное переключение без неочевидных дробных значений.
        int current = frameRateLimiter.targetFPS;
        // Cycle: below 60 goes to 60, below 120 to 120, below 240 to 240, anything else back to
        // 30; e.g. 30→60→120→240→30, and an odd value such as 90 jumps to 120.
        int next = current < 60 ? 60 : current < 120 ? 120 : current < 240 ? 240 : 30;
        frameRateLimiter.targetFPS = next;
        PlayerPrefs.SetInt("Moon.FPS", next);
        PlayerPrefs.Save();
        UpdateGraphicsLabels();
    }

    public void NextPixelSize()
    {
        if (pixelation == null)
        {
            return;
        }
        // Cycles 2→3→4→2, and values under 2 become 2 through Mathf.Max, e.g. 1 gives Max(2, 2) =
        // 2. The key matches the one Pixelation reads in OnEnable.
        int next = pixelation.pixelSize >= 4 ? 2 : Mathf.Max(2, pixelation.pixelSize + 1);
        pixelation.pixelSize = next;
        PlayerPrefs.SetInt("Moon.PixelSize", next);
        PlayerPrefs.Save();
        UpdateGraphicsLabels();
    }

    void UpdateGraphicsLabels()
    {
        if (fpsLabel != null && frameRateLimiter != null)
        {
            fpsLabel.text = "FPS: " + frameRateLimiter.targetFPS;
        }

        if (pixelLabel != null && pixelation != null)
        {
            pixelLabel.text = "Пиксель: " + pixelation.pixelSize;
        }
    }

    public void Restart()
    {
        // Текущая сцена перезагружается полностью.
        Resume();
        // Time scale is forced to 1 so the reloaded scene does not start with whatever value was
        // current.
        Time.timeScale = 1f;
        // The scene path is used for both the load check and the load; if it cannot be loaded, the
        // restart stops after resuming.
        string scene = gameObject.scene.path;
        if (!Application.CanStreamedLevelBeLoaded(scene))
        {
            return;
        }
        // Unless the intro should replay, the scene is passed to PlayerWakeUp.SkipIntroOnNextLoad
        // before loading.
        if (!replayIntroOnRestart) PlayerWakeUp.SkipIntroOnNextLoad(scene);
        SceneManager.LoadScene(scene);
    }

    public void ReturnToMenu()
    {
        // Кнопка недоступна до проверки сцены в Awake; защита вторым условием оставлена явной.
        if (string.IsNullOrWhiteSpace(mainMenuScene) || !Application.CanStreamedLevelBeLoaded(mainMenuScene))
        {
            return;
        }
        // Курсор и время освобождаются перед выходом в главное окно.
        Resume();
        Time.timeScale = 1f;
        SceneManager.LoadScene(mainMenuScene);
    }

    void OnDisable()
    {
        // Disabling the component while paused ends the session too, so the mode, cursor and HUD
        // raycast setting are not left in their paused state.
        if (IsPaused)
        {
            Resume();
        }
    }
}
