/*
 * Lets a player use the base terminal. Open checks power and empty hands, takes a cutscene session
 * and starts Enter, which moves the camera in front of the screen and then shows the canvas at
 * page 0 with a free cursor. Close or Escape runs Exit, which hides the canvas, moves the camera
 * back and calls Finish to restore the camera and end the session. ShutDown cuts power and forces
 * the same exit; OnDisable calls Finish directly. At load and in the editor,
 * EnsureEquipmentPageConfigured lays out and fills the equipment page and registers it at index 3.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

// Терминал базы: камера подъезжает к экрану, после чего открывается интерфейс.
public sealed class BaseComputer : MonoBehaviour
{
    [InspectorName("Направление подхода камеры")]
    public Transform viewPoint;
    [InspectorName("Центр экрана компьютера")]
    public Transform screenPoint;
    [InspectorName("Интерфейс компьютера")]
    public GameObject computerCanvas;
    [InspectorName("Разделы интерфейса")]
    public GameObject[] pages;
    [InspectorName("Питание базы")]
    public Airlock airlock;
    [Header("Звуки интерфейса")]
    [InspectorName("Нажатие кнопки")]
    public AudioClip buttonSound;
    [InspectorName("Громкость кнопок"), Range(0f, 1f)]
    public float buttonVolume = .28f;
    [InspectorName("Время движения камеры (с)"), Min(.1f)]
    public float transitionTime = .8f;
    [InspectorName("Расстояние камеры до экрана (м)"), Min(.1f)]
    public float screenDistance = .4f;
    [InspectorName("При открытии интерфейса")]
    public UnityEvent onOpened = new UnityEvent();
    /// <summary>
    /// Blocks ShowPage and Close. Finish clears it, and ShutDown clears it when the terminal is
    /// idle.
    /// </summary>
    bool inputLocked;
    PlayerModeController.Session session;
    /// <summary>
    /// The handle is kept so that ShutDown can stop the approach midway.
    /// </summary>
    Coroutine entering;
    Camera playerCamera;
    /// <summary>
    /// The position is saved in local space and the rotation in world space, and Exit and Finish
    /// restore each in the same space.
    /// </summary>
    Vector3 originalLocalPosition;
    Quaternion originalRotation;
    /// <summary>
    /// active lasts from a successful Open until Finish, covering both camera moves. menuOpen is
    /// true only while the canvas is usable. transitioning is true while the camera moves.
    /// </summary>
    bool active, menuOpen, transitioning;
    // Питание компьютера можно отключить отдельно от шлюза.
    bool powered = true;
    public bool IsOpen => menuOpen;
    /// <summary>
    /// Also true while the camera is still moving in or out, not only while the menu is open.
    /// </summary>
    public bool IsBusy => active;
    public PlayerInteraction CurrentPlayer => session?.Interaction;

    void Awake()
    {
        EnsureEquipmentPageConfigured();
        // Hidden at load so that it appears only after the camera reaches the screen.
        if (computerCanvas != null) computerCanvas.SetActive(false);
    }

    /// <summary>
    /// Runs in the editor whenever values change, so the pages array can be rewritten there as
    /// well.
    /// </summary>
    void OnValidate()
    {
        // Раздел оборудования настраивается и в редакторе.
        EnsureEquipmentPageConfigured();
    }

    /// <summary>
    /// Finds parts by child path names and silently skips any that are missing. Each run writes the
    /// same values, so calling it repeatedly is harmless.
    /// </summary>
    void EnsureEquipmentPageConfigured()
    {
        if (computerCanvas == null) return;

        Transform navigation = computerCanvas.transform.Find("Фон/Навигация");
        if (navigation != null)
        {
            Transform equipmentButton = navigation.Find("Кнопка ОБОРУДОВАНИЕ");
            if (equipmentButton != null)
            {
                if (equipmentButton.TryGetComponent(out RectTransform buttonRect))
                {
                    // The anchors stretch the button over 84% of the navigation width and 10% of
                    // its height. Zeroing the offset and size makes the rect fill the anchors
                    // exactly.
                    buttonRect.anchorMin = new Vector2(0.08f, 0.36f);
                    buttonRect.anchorMax = new Vector2(0.92f, 0.46f);
                    buttonRect.anchoredPosition = Vector2.zero;
                    buttonRect.sizeDelta = Vector2.zero;
                }
                TMP_Text label = equipmentButton.GetComponentInChildren<TMP_Text>(true);
                if (label != null)
                {
                    label.text = "ОБОРУДОВАНИЕ";
                    label.fontSize = 19;
                }
            }
        }

        Transform content = computerCanvas.transform.Find("Фон/Содержимое");
        if (content == null) return;

        Transform equipmentPage = content.Find("Страница ОБОРУДОВАНИЕ");
        if (equipmentPage == null) return;

        // Example: with 3 pages, a 4-slot array is made, the 3 pages are copied and slot 3 gets
        // the equipment page. With 6 pages whose slot 3 differs, the length stays 6 and slot 3 is
        // overwritten. With null, only slot 3 is filled.
        if (pages == null || pages.Length < 4 || pages[3] != equipmentPage.gameObject)
        {
            GameObject[] expanded = new GameObject[Mathf.Max(4, pages?.Length ?? 0)];
            if (pages != null) System.Array.Copy(pages, expanded, pages.Length);
            expanded[3] = equipmentPage.gameObject;
            pages = expanded;
        }

        SetChildText(equipmentPage, "Заголовок", "ОБОРУДОВАНИЕ БАЗЫ");
        SetChildText(equipmentPage, "Статус питания", "СИСТЕМЫ ЖИЗНЕОБЕСПЕЧЕНИЯ И ОСНАЩЕНИЯ — АКТИВНЫ");

        Transform oxygen = equipmentPage.Find("Карточка · источник");
        if (oxygen != null)
        {
            // The two cards sit side by side, across 4–48% and 52–96% of the width, both spanning
            // 14–75% of the height.
            SetRect(oxygen, new Vector2(0.04f, 0.14f), new Vector2(0.48f, 0.75f));
            SetRect(oxygen.Find("Категория"), new Vector2(0.06f, 0.80f), new Vector2(0.94f, 0.94f));
            SetChildText(oxygen, "Категория", "КИСЛОРОДНЫЙ БАЛЛОН");
            Transform stats = oxygen.Find("Описание");
            if (stats != null)
            {
                SetRect(stats, new Vector2(0.06f, 0.08f), new Vector2(0.94f, 0.76f));
                if (stats.TryGetComponent(out TMP_Text text))
                {
                    text.alignment = TextAlignmentOptions.TopLeft;
                    text.fontSize = 20;
                    text.lineSpacing = 6;
                    text.text = "<color=#DDF7F2><b>Ёмкость:</b> достаточная</color>\n<color=#DDF7F2><b>Статус:</b> готов к заправке</color>\n\nПозволяет пополнять запас кислорода и заряд батареи скафандра перед выходом на поверхность.";
                }
            }
        }

        Transform system = equipmentPage.Find("Карточка · системы");
        if (system != null)
        {
            SetRect(system, new Vector2(0.52f, 0.14f), new Vector2(0.96f, 0.75f));
            SetRect(system.Find("Категория"), new Vector2(0.06f, 0.80f), new Vector2(0.94f, 0.94f));
            SetChildText(system, "Категория", "ШКАФ С РЕАКТИВНЫМ РАНЦЕМ");
            Transform stats = system.Find("Системы");
            if (stats != null)
            {
                SetRect(stats, new Vector2(0.06f, 0.08f), new Vector2(0.94f, 0.76f));
                if (stats.TryGetComponent(out TMP_Text text))
                {
                    text.alignment = TextAlignmentOptions.TopLeft;
                    text.fontSize = 20;
                    text.lineSpacing = 6;
                    text.text = "<color=#DDF7F2><b>Статус:</b> доступен</color>\n<color=#E5B869><b>Работоспособность:</b> в тестовом режиме</color>\n\nЭкспериментальный образец для прыжков в низкой гравитации. Перед входом в шлюз необходимо снимать [G].";
                }
            }
        }

        SetChildActive(equipmentPage, "Карточка · вызвать", false);
        SetChildActive(equipmentPage, "Экипаж", false);
        SetChildActive(equipmentPage, "Следующее действие", false);
        SetChildActive(equipmentPage, "Открыть связь", false);
    }

    static void SetRect(Transform target, Vector2 anchorMin, Vector2 anchorMax)
    {
        // Does nothing when Find returned null or the child has no RectTransform.
        if (target == null || !target.TryGetComponent(out RectTransform rect)) return;
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = Vector2.zero;
    }

    static void SetChildText(Transform parent, string childName, string value)
    {
        Transform child = parent != null ? parent.Find(childName) : null;
        if (child != null && child.TryGetComponent(out TMP_Text text)) text.text = value;
    }

    static void SetChildActive(Transform parent, string childName, bool activeState)
    {
        Transform child = parent != null ? parent.Find(childName) : null;
        if (child != null && child.gameObject.activeSelf != activeState) child.gameObject.SetActive(activeState);
    }

    public void Open(PlayerInteraction player)
    {
        // Missing references, or a terminal already in use, refuse the call without any message.
        if (active || player == null || screenPoint == null || computerCanvas == null || player.viewCamera == null) return;
        // Both the terminal's own flag and, when an airlock is assigned, the airlock's power must
        // be on.
        if (!powered || (airlock != null && !airlock.powerOn)) { player.ShowMessage("Компьютер обесточен"); return; }
        if (player.HeldItem != null) { player.ShowMessage("Положите предмет перед работой с компьютером"); return; }

        // If the session is refused, no state is touched.
        if (!PlayerModeController.TryEnter(player, this, PlayerMode.Cutscene, out session, true)) return;
        active = true;
        playerCamera = player.viewCamera;
        originalLocalPosition = playerCamera.transform.localPosition;
        originalRotation = playerCamera.transform.rotation;
        entering = StartCoroutine(Enter());
    }

    IEnumerator Enter()
    {
        transitioning = true;
        Transform camera = playerCamera.transform;
        Vector3 eye = viewPoint != null ? viewPoint.position : camera.position;
        // Берётся горизонтальное направление от точки подхода к экрану, и камера встаёт
        // на заданном расстоянии перед экраном, глядя прямо на него.
        Vector3 toScreen = Vector3.ProjectOnPlane(screenPoint.position - eye, Vector3.up).normalized;
        // When the screen point is almost straight above or below the approach point, the
        // horizontal projection collapses, so the camera's own horizontal forward is used.
        // Example: screen at (0,1.5,0) and eye at (0,1.7,−2) give toScreen (0,0,1); with 0.4 m the
        // target is (0,1.5,−0.4), at screen height and facing +z.
        if (toScreen.sqrMagnitude < 0.001f) toScreen = Vector3.ProjectOnPlane(camera.forward, Vector3.up).normalized;
        Vector3 targetWorld = screenPoint.position - toScreen * Mathf.Max(.1f, screenDistance);
        // Converted into the parent's local space, which is the same space as
        // originalLocalPosition that Exit moves back to.
        Vector3 target = camera.parent.InverseTransformPoint(targetWorld);
        Quaternion rotation = Quaternion.LookRotation(screenPoint.position - targetWorld, Vector3.up);
        yield return PlayerCutscene.MoveView(
            camera, rotation, target, transitionTime);

        // Shown only after MoveView has finished.
        computerCanvas.SetActive(true);
        ShowPage(0);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        menuOpen = true;
        transitioning = false;
        onOpened.Invoke();
    }

    void Update()
    {
        // Escape закрывает интерфейс, только когда окно игры в фокусе.
        if (menuOpen && !transitioning && Application.isFocused &&
            Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) Close();
    }

    public void ShowPage(int index)
    {
        // Only the page at index stays active. An out-of-range index hides every page, and null
        // entries are skipped.
        if (inputLocked || pages == null) return;
        for (int i = 0; i < pages.Length; i++)
            if (pages[i] != null) pages[i].SetActive(i == index);
    }

    public void PlayButtonSound() => SoundManager.Play2D(buttonSound, buttonVolume);

    public void SetInputLocked(bool locked) => inputLocked = locked;

    // Отключение питания: открытый терминал закрывается, ввод на время выхода заблокирован.
    public void SetPowered(bool value) => powered = value;
    public IEnumerator ShutDown()
    {
        powered = false;
        // Locking input stops the player from closing the terminal or switching pages during the
        // forced exit.
        inputLocked = true;
        if (active)
        {
            // Подъезд камеры к экрану прерывается, иначе он снова открыл бы интерфейс после выхода.
            StopCoroutine(entering);
            // Exit runs inside this coroutine, so a caller that yields ShutDown waits until the
            // camera is back and the session has ended. If the approach was still running, the
            // return starts from wherever the camera stopped.
            yield return Exit();
        }
        else inputLocked = false;
    }

    public void Close()
    {
        if (!menuOpen || transitioning || inputLocked) return;
        StartCoroutine(Exit());
    }

    IEnumerator Exit()
    {
        transitioning = true;
        // Clearing menuOpen first makes Update and Close ignore further input during the return.
        menuOpen = false;
        computerCanvas.SetActive(false);
        Cursor.visible = false;
        yield return PlayerCutscene.MoveView(playerCamera.transform, originalRotation, originalLocalPosition, transitionTime);
        Finish();
    }

    void Finish()
    {
        // Нужно и при обычном выходе, и при выключении объекта во время анимации.
        if (!active) return;
        // The canvas and camera are set directly so that the end state is exact even when the
        // animation was cut short.
        if (computerCanvas != null) computerCanvas.SetActive(false);
        if (playerCamera != null)
        {
            playerCamera.transform.localPosition = originalLocalPosition;
            playerCamera.transform.rotation = originalRotation;
        }
        session.End();
        active = false;
        menuOpen = false;
        transitioning = false;
        // Cleared so that the next session starts unlocked after a ShutDown.
        inputLocked = false;
    }

    void OnDisable()
    {
        if (!active) return;
        // Any camera move that is still running is stopped before Finish restores the camera and
        // ends the session.
        StopAllCoroutines();
        Finish();
    }
}
