/*
 * Runs the cave post's computer screen for removing the control board. AskExtraction shows a
 * warning. ConfirmExtraction locks input and starts Extract, which fills a progress bar over
 * extractionTime and gives the board to the player's RelayRepairProgress. Extract then powers the
 * post off, fades the UI, shuts the computer down and shows the hero's reply. PowerOff hides the
 * installed module, swaps the signs and the screen material, and triggers CaveMusic's blackout.
 * Start calls PowerOff at once if the board is already taken.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Компьютер поста в пещере. Извлечение платы отдельно подтверждается
/// в интерфейсе, а установленный модуль исчезает только по завершении
/// извлечения.
/// </summary>
public sealed class CaveResearchTerminal : MonoBehaviour
{
    [Header("Терминал")]
    public BaseComputer computer;
    public Interactable interaction;
    public CaveMusic caveMusic;
    [InspectorName("Модель компьютера")]
    public GameObject screenRoot;
    [InspectorName("Материал включённого экрана")] public Material screenOn;
    public Material screenOff;
    public GameObject installedModule;

    [Header("Извлечение")]
    [InspectorName("Длительность (с)")] [Min(0.1f)]
    public float extractionTime = 2.2f;
    [InspectorName("Реплика героя")] [TextArea]
    public string reply = "Плата у меня. Теперь бы выбраться отсюда.";
    [InspectorName("Громкость голоса")]
    [Range(0f, 1f)] public float replyVolume = 1f;

    [Header("Указатели в пещере")]
    [InspectorName("Указатель ко входу")] public GameObject entrySign;
    [InspectorName("Указатель к выходу")] public GameObject leaveSign;

    [Header("Интерфейс")]
    public CanvasGroup canvasGroup;
    public GameObject warningPanel;
    public GameObject loadingPanel;
    public Image loadingFill;
    public TMP_Text loadingText;
    [InspectorName("Озвучка героя")]
    public AudioClip replyVoice;

    /// <summary>
    /// busy covers the whole extraction coroutine; removed stays set once the board is gone.
    /// </summary>
    bool busy;
    bool removed;

    void Start()
    {
        var progress = FindFirstObjectByType<RelayRepairProgress>();
        // If a RelayRepairProgress in the scene already holds the board, the post starts powered
        // off.
        if (progress != null && progress.HasControlBoard)
        {
            PowerOff();
            return;
        }

        SetSigns(false);
    }

    public void ResetView()
    {
        if (busy || removed) return;
        warningPanel.SetActive(false);
        loadingPanel.SetActive(false);
        loadingFill.fillAmount = 0f;
        canvasGroup.alpha = 1f;
        canvasGroup.interactable = true;
    }

    public void AskExtraction()
    {
        if (busy || removed || !computer.IsOpen) return;
        warningPanel.SetActive(true);
    }

    public void CancelExtraction()
    {
        if (!busy) warningPanel.SetActive(false);
    }

    public void ConfirmExtraction()
    {
        // Confirming only works while the warning is shown, so AskExtraction must come first.
        if (busy || removed || !computer.IsOpen || !warningPanel.activeSelf)
            return;

        PlayerInteraction player = computer.CurrentPlayer;
        if (player == null) return;

        busy = true;
        computer.SetInputLocked(true);
        canvasGroup.interactable = false;
        warningPanel.SetActive(false);
        loadingPanel.SetActive(true);
        StartCoroutine(Extract(player));
    }

    IEnumerator Extract(PlayerInteraction player)
    {
        float elapsed = 0f;
        while (elapsed < extractionTime)
        {
            // Unscaled time keeps the bar moving even when Time.timeScale is 0.
            elapsed += Time.unscaledDeltaTime;
            // For example, with extractionTime 2.2 and 1.1 s elapsed the value is 0.5, shown as
            // 50%.
            float value = Mathf.Clamp01(elapsed / Mathf.Max(0.1f, extractionTime));
            loadingFill.fillAmount = value;
            loadingText.text = string.Format(
                "ОТКЛЮЧЕНИЕ КОНТРОЛЛЕРА / {0:00}%",
                Mathf.FloorToInt(value * 100f));
            yield return null;
        }

        RelayRepairProgress progress = player.GetComponent<RelayRepairProgress>();
        // The component is added to the player if it is missing, so the board is always recorded.
        if (progress == null)
            progress = player.gameObject.AddComponent<RelayRepairProgress>();
        progress.TakeControlBoard();
        PowerOff();

        // Fades the canvas out over about 0.25 s of unscaled time.
        for (float t = 0f; t < 1f;
             t += Time.unscaledDeltaTime / 0.25f)
        {
            canvasGroup.alpha = 1f - t;
            yield return null;
        }

        canvasGroup.alpha = 0f;
        yield return computer.ShutDown();
        // busy is cleared only after ShutDown finishes, so the UI entry points stay blocked until
        // then; removed keeps them blocked afterwards.
        busy = false;
        player.ShowMessage(reply, replyVoice != null
            ? Mathf.Max(4f, replyVoice.length) : 4f);
        if (replyVoice != null)
            SoundManager.Play2D(replyVoice, replyVolume);
    }

    void PowerOff()
    {
        removed = true;
        computer.SetPowered(false);
        if (interaction != null)
        {
            interaction.allowActivate = false;
            interaction.enabled = false;
        }
        if (installedModule != null)
            installedModule.SetActive(false);
        SetSigns(true);
        ScreenMaterials.Set(screenRoot, screenOff, screenOn, false);
        if (caveMusic != null) caveMusic.Blackout();
    }

    void SetSigns(bool moduleRemoved)
    {
        if (entrySign != null) entrySign.SetActive(!moduleRemoved);
        if (leaveSign != null) leaveSign.SetActive(moduleRemoved);
    }

    void OnDisable()
    {
        // If the extraction is cut off during the progress bar, input is unlocked and the screen
        // is reset, so the board stays in place and the post can be used again.
        StopAllCoroutines();
        if (computer != null) computer.SetInputLocked(false);
        busy = false;
        if (!removed && warningPanel != null) ResetView();
    }
}
