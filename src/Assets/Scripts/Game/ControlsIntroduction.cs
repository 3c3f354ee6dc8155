/*
 * Shows an instruction panel that pauses play in three cases: once after the wake-up sequence with
 * its default controls text, once when the jump pack is first equipped, and on request for the
 * minigame. The default flow waits in Start for the wake-up to finish, counts delay seconds of
 * real gameplay, then takes a Paused mode session. The pack and minigame flows replace the panel's
 * five labels with custom text and freeze Time.timeScale, remembering the previous scale. Continue
 * closes every case: it hides the panel, restores the labels and time scale, ends any session and
 * relocks the cursor.
 */
using System.Collections;
using TMPro;
using UnityEngine;

/// <summary>Pauses once after control transfer, explains controls and manual use, then resumes play.</summary>
public sealed class ControlsIntroduction : MonoBehaviour
{
    [InspectorName("Пауза после пробуждения (с)"), Min(0f)]
    public float delay = 3f;
    [InspectorName("Панель управления")]
    public GameObject panel;
    /// <summary>
    /// This session is held while this component keeps the player in Paused mode; while it is set,
    /// the minigame screen refuses to open.
    /// </summary>
    PlayerModeController.Session session;
    PlayerWakeUp wakeUp;
    PlayerModeController modes;
    PlayerInteraction interaction;
    TMP_Text title, leftTitle, leftText, rightTitle, rightText;
    /// <summary>
    /// If any of the five labels is missing this stays null, and the custom screens refuse to open
    /// because Continue needs all five texts to restore them.
    /// </summary>
    string[] originalText;
    bool packInstructionsShown;
    float previousTimeScale;

    public bool CustomOpen { get; private set; }

    private void Awake()
    {
        wakeUp = GetComponent<PlayerWakeUp>();
        modes = GetComponent<PlayerModeController>();
        interaction = GetComponent<PlayerInteraction>();
        if (panel != null)
        {
            var box = panel.transform.Find("Панель терминала");
            if (box != null)
            {
                title = FindLabel(box, "Заголовок");
                leftTitle = FindLabel(box, "Клавиши заголовок");
                leftText = FindLabel(box, "Клавиши");
                rightTitle = FindLabel(box, "Ресурсы заголовок");
                rightText = FindLabel(box, "Ресурсы");
                if (title != null && leftTitle != null && leftText != null && rightTitle != null && rightText != null)
                    originalText = new[] { title.text, leftTitle.text, leftText.text, rightTitle.text, rightText.text };
            }
        }
        // The panel starts hidden whether or not the labels were found.
        if (panel != null) panel.SetActive(false);
    }

    private static TMP_Text FindLabel(Transform parent, string name)
    {
        var child = parent.Find(name);
        return child != null ? child.GetComponent<TMP_Text>() : null;
    }

    private void OnEnable()
    {
        // Pairs with the unsubscribe in OnDisable.
        if (interaction != null) interaction.PackEquipped += OnPackEquipped;
    }

    void OnPackEquipped()
    {
        if (!packInstructionsShown) StartCoroutine(ShowPackInstructions());
    }

    IEnumerator ShowPackInstructions()
    {
        if (originalText == null) yield break;
        // Retries every frame until TryEnter succeeds while the window is focused and time is
        // running.
        while (session == null)
        {
            if (Application.isFocused && Time.timeScale > 0f &&
                PlayerModeController.TryEnter(this, this, PlayerMode.Paused, out session, hideHud: true))
                break;
            yield return null;
        }
        packInstructionsShown = true;
        ShowCustom("ПРЫЖКОВЫЙ РАНЕЦ", "УПРАВЛЕНИЕ",
            "ПРОБЕЛ  -  прыжок\n\nПРОБЕЛ В ВОЗДУХЕ  -  дополнительный импульс\n\n" +
            "SHIFT В ВОЗДУХЕ  -  рывок\n\nG  -  снять ранец снаружи базы",
            "КИСЛОРОД", "Импульс и рывок расходуют кислород.\n\nСледите за запасом: ранец сохраняет резерв для дыхания.");
    }

    /// <summary>Shows the Moon-shooting goal and controls.</summary>
    public bool ShowMinigameInstructions()
    {
        // Unlike the pack flow, this takes no mode session; it only freezes time through
        // ShowCustom.
        if (originalText == null || CustomOpen || session != null) return false;
        ShowCustom("ЛУННЫЙ ТИР", "ЗАДАЧА",
            "Попадайте камнями в спутник, чтобы сдвинуть его с края.\n\n" +
            "Потребуется несколько попаданий.",
            "КАК БРОСАТЬ", "Удерживайте ЛКМ, чтобы запустить шкалу силы.\n\n" +
            "Отпустите кнопку, когда указатель окажется в выделенной зоне.\n\nESC  -  выйти");
        return true;
    }

    void ShowCustom(string heading, string leftHeading, string left, string rightHeading, string right)
    {
        title.text = heading;
        leftTitle.text = leftHeading;
        leftText.text = left;
        rightTitle.text = rightHeading;
        rightText.text = right;
        // Continue restores this saved scale when a custom screen closes.
        previousTimeScale = Time.timeScale;
        Time.timeScale = 0f;
        CustomOpen = true;
        panel.SetActive(true);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    private IEnumerator Start()
    {
        if (wakeUp == null || panel == null) yield break;
        yield return new WaitUntil(() => wakeUp.HasFinished);
        // After a restart skip the introduction is not shown at all.
        if (wakeUp.SkippedForRestart) yield break;
        if (modes == null) modes = GetComponent<PlayerModeController>();
        if (modes == null) yield break;
        float elapsed = 0f;
        // Only focused gameplay frames with time running count, so with a delay of 3 any cutscene
        // or pause time is not part of the 3 s.
        while (elapsed < delay)
        {
            if (modes.Mode == PlayerMode.Gameplay && Application.isFocused && Time.timeScale > 0f)
                elapsed += Time.deltaTime;
            yield return null;
        }
        while (session == null)
        {
            if (Application.isFocused && Time.timeScale > 0f &&
                PlayerModeController.TryEnter(this, this, PlayerMode.Paused, out session, hideHud: true))
                break;
            yield return null;
        }
        // The default screen leaves Time.timeScale alone and relies only on the Paused session.
        panel.SetActive(true);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    public void Continue()
    {
        // With nothing open this does nothing, so OnDisable can always call it.
        if (session == null && !CustomOpen) return;
        if (panel != null) panel.SetActive(false);
        if (CustomOpen)
        {
            CustomOpen = false;
            Time.timeScale = previousTimeScale;
            // Restoring the default texts captured in Awake keeps the panel correct for its next
            // use.
            title.text = originalText[0];
            leftTitle.text = originalText[1];
            leftText.text = originalText[2];
            rightTitle.text = originalText[3];
            rightText.text = originalText[4];
        }
        session?.End();
        session = null;
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
    }

    private void OnDisable()
    {
        // Stopping the coroutines first keeps any pending wait from opening the panel after this
        // component is disabled.
        StopAllCoroutines();
        Continue();
        if (interaction != null) interaction.PackEquipped -= OnPackEquipped;
    }
}
