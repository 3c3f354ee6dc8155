/*
 * Draws the suit's on-screen readouts each frame from the state of sibling components: energy and
 * oxygen bars with percentages, the carried and focused item names, a composed key hint,
 * flashlight and pack badges, and a message line. SuitResources supplies the fractions, and
 * PlayerInteraction supplies the held and focused items and the current message. The HUD only
 * reads from these components, except that it queues one low-oxygen warning through
 * PlayerInteraction.ShowMessage. Colors tinted red at critical levels are restored from values
 * cached in Awake, so those caches must be taken before Update first recolors anything.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
[DefaultExecutionOrder(100)]
[RequireComponent(typeof(SuitResources))]
public sealed class SuitHUD : MonoBehaviour
{
    [Header("Базовые элементы")]
    [InspectorName("Группа интерфейса")]
    public CanvasGroup hudGroup;
    [InspectorName("Полоса энергии")]
    public Image energyFill;
    [InspectorName("Полоса кислорода")]
    public Image oxygenFill;
    [InspectorName("Текст энергии")]
    public TMP_Text energyLabel;
    [InspectorName("Текст кислорода")]
    public TMP_Text oxygenLabel;
    /// <summary>
    /// FormerlySerializedAs lets scene data saved under the name controlsLabel load into this
    /// field, and the controlsLabel property below exposes the same reference under that name.
    /// </summary>
    [InspectorName("Текст груза (вверху)")]
    [UnityEngine.Serialization.FormerlySerializedAs("controlsLabel")]
    public TMP_Text carriedLabel;
    [InspectorName("Текст объекта (в центре)")]
    public TMP_Text focusLabel;
    [InspectorName("Текст действий")]
    public TMP_Text actionLabel;
    [InspectorName("Текст сообщения")]
    public TMP_Text messageLabel;
    [InspectorName("Прицел")]
    public GameObject crosshair;

    [Header("Аутентичный стиль")]
    [InspectorName("Стекло шлема")]
    public GameObject visorOverlay;
    [InspectorName("Иконка прицела")]
    public Image crosshairImage;
    [InspectorName("Плашка груза")]
    public GameObject carriedPanel;
    [InspectorName("Плашка взаимодействия")]
    public GameObject focusPanel;
    [InspectorName("Плашка управления")]
    public GameObject actionPanel;
    [InspectorName("Плашка сообщений")]
    public GameObject messagePanel;
    [InspectorName("Индикатор фонаря")]
    public Image flashlightBadge;
    [InspectorName("Текст фонаря")]
    public TMP_Text flashlightBadgeText;
    [InspectorName("Индикатор ранца")]
    public GameObject packBadge;

    SuitResources resources;
    PlayerInteraction interaction;
    SuitFlashlight flashlight;
    FirstPersonController controller;
    PauseMenu pauseMenu;
    /// <summary>
    /// These are the inspector colors of the bars and message text, cached in Awake so Update can
    /// switch back after showing CriticalColor.
    /// </summary>
    Color energyColor;
    Color oxygenColor;
    Color messageColor;
    /// <summary>
    /// The low-oxygen warning latch: armed means the warning may fire again, and pending means it
    /// has fired but is waiting for a moment when it can be shown.
    /// </summary>
    bool oxygenWarningArmed = true;
    bool oxygenWarningPending;
    static readonly Color CriticalColor = new Color(0.95f, 0.36f, 0.3f);

    public TMP_Text controlsLabel
    {
        get => carriedLabel;
        set => carriedLabel = value;
    }

    /// <summary>
    /// Wraps a key name in brackets and a rich-text color tag, so Key("E") gives
    /// &lt;color=#83C6BE&gt;[E]&lt;/color&gt;.
    /// </summary>
    static string Key(string key) => "<color=#83C6BE>[" + key + "]</color>";

    void Awake()
    {
        resources = GetComponent<SuitResources>();
        interaction = GetComponent<PlayerInteraction>();
        flashlight = GetComponentInChildren<SuitFlashlight>(true);
        controller = GetComponent<FirstPersonController>();
        pauseMenu = GetComponent<PauseMenu>();
        if (energyFill != null) energyColor = energyFill.color;
        if (oxygenFill != null) oxygenColor = oxygenFill.color;
        if (messageLabel != null) messageColor = messageLabel.color;
    }

    /// <summary>
    /// Clears the focus and action readouts so nothing stale shows before the next Update refills
    /// them.
    /// </summary>
    void OnEnable()
    {
        if (focusLabel != null) focusLabel.text = "";
        if (actionLabel != null) actionLabel.text = "";
        if (focusPanel != null) focusPanel.SetActive(false);
        if (actionPanel != null) actionPanel.SetActive(false);
    }

    void Update()
    {
        // Without the group nothing is drawn, while every other reference is optional and is
        // skipped when unassigned.
        if (hudGroup == null) return;
        bool paused = pauseMenu != null && pauseMenu.IsPaused;
        // The HUD is visible while the cursor is locked or while the game is paused, and is hidden
        // otherwise.
        hudGroup.alpha = paused || Cursor.lockState == CursorLockMode.Locked ? 1f : 0f;
        if (crosshair != null)
            crosshair.SetActive(!paused && controller != null && controller.showCrosshair);

        // Missing resources read as full, so the bars show 100% and no warning triggers.
        float energyFraction = resources != null ? resources.energy.Fraction : 1f;
        float oxygenFraction = resources != null ? resources.oxygen.Fraction : 1f;
        // This is hysteresis: the warning arms above 25% and fires once on reaching 20% or less,
        // so hovering between 20% and 25% neither rearms nor repeats it. For example, 0.30 arms
        // it, then 0.19 disarms it and sets pending, and it stays silent until oxygen climbs above
        // 0.25 again.
        if (oxygenFraction > 0.25f)
        {
            oxygenWarningArmed = true;
            oxygenWarningPending = false;
        }
        else if (oxygenFraction > 0f && oxygenFraction <= 0.2f && oxygenWarningArmed)
        {
            oxygenWarningArmed = false;
            oxygenWarningPending = true;
        }

        // At zero, the empty-oxygen critical notice below takes over, so a pending warning is
        // dropped.
        if (oxygenFraction <= 0f)
        {
            oxygenWarningPending = false;
        }

        // The warning waits until time is running, the cursor is locked and no other message is
        // shown, so it neither overwrites a message nor appears while paused.
        if (oxygenWarningPending &&
            interaction != null &&
            controller != null &&
            controller.isActiveAndEnabled &&
            Time.timeScale > 0f &&
            Cursor.lockState == CursorLockMode.Locked &&
            string.IsNullOrEmpty(interaction.Message))
        {
            interaction.ShowMessage("Внимание: кислород на исходе", 3f);
            oxygenWarningPending = false;
        }

        if (energyFill != null)
        {
            energyFill.fillAmount = energyFraction;
            // Below 15% the bar turns CriticalColor, and above it the cached color returns.
            energyFill.color = energyFraction > 0.15f ? energyColor : CriticalColor;
        }
        if (oxygenFill != null)
        {
            oxygenFill.fillAmount = oxygenFraction;
            oxygenFill.color = oxygenFraction > 0.15f ? oxygenColor : CriticalColor;
        }
        // CeilToInt rounds any remainder up, so 0.004 shows 1%.
        if (energyLabel != null) energyLabel.text = Mathf.CeilToInt(energyFraction * 100f) + "%";
        if (oxygenLabel != null) oxygenLabel.text = Mathf.CeilToInt(oxygenFraction * 100f) + "%";

        var held = interaction != null ? interaction.HeldItem : null;
        var focus = interaction != null ? interaction.FocusedItem : null;
        string message = interaction != null ? interaction.Message : "";

        // The crosshair tint switches while something is focused.
        if (crosshairImage != null)
            crosshairImage.color = focus != null
                ? new Color(0.98f, 0.72f, 0.22f, 0.95f)
                : new Color(0.8f, 0.95f, 1f, 0.65f);

        if (carriedLabel != null) carriedLabel.text = held != null ? held.displayName.ToUpper() : "";
        if (carriedPanel != null) carriedPanel.SetActive(held != null);
        if (focusLabel != null) focusLabel.text = focus != null ? focus.displayName.ToUpper() : "";
        if (focusPanel != null) focusPanel.SetActive(focus != null);

        // Activating the focused item takes precedence, and pickup is offered only when the
        // focused item allows it and the hands are empty.
        string action = "";
        if (focus != null && focus.allowActivate)
            action = Key("E") + " " + focus.GetActionName(interaction).ToUpper();
        else if (focus != null && held == null && focus.allowPickup)
            action = Key("F") + " ВЗЯТЬ";

        // Holding an item adds the drop and throw keys; a focused activatable item while holding
        // gives "[E] ACTION   |   " followed by those keys. The held item's own E action is
        // offered only when no focus action exists, so at most one E action is listed.
        if (held != null)
        {
            string heldHint = Key("F") + " ПОЛОЖИТЬ   " + Key("ЛКМ") + " БРОСИТЬ";
            if (action.Length > 0)
                action += "   |   " + heldHint;
            else
            {
                action = heldHint;
                if (held.allowActivate)
                    action += "   " + Key("E") + " " + held.GetActionName(interaction).ToUpper();
            }
        }

        // The badge is recolored only when both the flashlight and the badge exist, and its text
        // follows when assigned.
        if (flashlight != null && flashlightBadge != null)
        {
            bool on = flashlight.IsOn;
            flashlightBadge.color = on
                ? new Color(0.13f, 0.28f, 0.28f, 0.95f)
                : new Color(0.045f, 0.082f, 0.09f, 0.86f);
            if (flashlightBadgeText != null)
                flashlightBadgeText.color = on
                    ? new Color(0.80f, 0.96f, 0.93f)
                    : new Color(0.66f, 0.78f, 0.79f);
        }
        if (packBadge != null && interaction != null)
            packBadge.SetActive(interaction.EquippedPack != null);

        // A message from PlayerInteraction always wins, and only when none is set does an
        // empty-oxygen notice, or failing that a zero-energy notice, fill the line in
        // CriticalColor.
        string shownMessage = message;
        bool critical = false;
        if (string.IsNullOrEmpty(shownMessage) && resources != null && !resources.HasOxygen)
        {
            shownMessage = "КИСЛОРОД ИСЧЕРПАН — СРОЧНО НА БАЗУ";
            critical = true;
        }
        else if (string.IsNullOrEmpty(shownMessage) && resources != null && resources.energy.Current <= 0f)
        {
            shownMessage = "ЭНЕРГИЯ НА НУЛЕ — ФОНАРЬ И СИСТЕМЫ ОТКЛЮЧЕНЫ";
            critical = true;
        }

        if (messageLabel != null)
        {
            messageLabel.text = shownMessage;
            messageLabel.color = critical ? CriticalColor : messageColor;
        }
        bool showingMessage = !string.IsNullOrEmpty(shownMessage);
        if (messagePanel != null) messagePanel.SetActive(showingMessage);

        // Пока сообщение занимает основную панель — прицельную подсказку скрываем.
        string hint = showingMessage && messageLabel != null ? "" : action;
        // The panel shows only for a nonempty hint, and if messageLabel is unassigned the hint is
        // kept even while a message exists.
        if (actionLabel != null) actionLabel.text = hint;
        if (actionPanel != null) actionPanel.SetActive(hint.Length > 0);
    }
}
