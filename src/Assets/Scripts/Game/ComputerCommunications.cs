/*
 * Runs the communication page of the base computer: a timed call whose result depends on whether
 * the relay antenna has been repaired. CallCrew starts CheckConnection, which plays a looping tone
 * and fills a progress bar over checkDuration. When the check ends, it either marks the link
 * connected and queues the crew dialogue for after the computer closes, or shows the failure text
 * and reveals the button to the page that lists the missing modules. The diagnosed, checking and
 * connected flags decide which fixed screen OnEnable, ShowConnection and OnDisable redraw, so the
 * result persists when the page is closed and reopened.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Connection diagnostics for the base communication computer. The check visibly attempts to reach the
/// orbital ship; while the transmitter is not repaired the player is directed to the two missing modules.
/// </summary>
public sealed class ComputerCommunications : MonoBehaviour
{
    [Header("Страницы компьютера")]
    public BaseComputer computer;
    [InspectorName("Прогресс ремонта антенны")]
    public RelayRepairProgress repairProgress;
    [InspectorName("Разговор с экипажем")]
    public DialogueSequence crewDialogue;
    public GameObject connectionPanel, sourcesPanel;
    [Min(.1f)] public float checkDuration = 2.4f;

    [Header("Диагностика")]
    public TMP_Text resultText, detailText, callButtonText;
    public Button callButton;
    public GameObject searchButton;
    public Image checkProgress;

    [Header("Карта")]
    public GameObject mapReturnButton;

    [InspectorName("Громкость установки сигнала"), Range(0f, 1f)] public float connectionVolume = .16f;
    [InspectorName("Громкость ошибки"), Range(0f, 1f)] public float errorVolume = .24f;
    [Header("Звуки связи")]
    [InspectorName("Установка сигнала")] public AudioClip connectionSound;
    [InspectorName("Ошибка связи")] public AudioClip errorSound;
    [InspectorName("Связь установлена")] public AudioClip successSound;
    AudioSource connectionSource;

    /// <summary>
    /// diagnosed means at least one check has finished, and checking means the coroutine is
    /// running. connected becomes true once a check finds the transmitter ready, and nothing here
    /// clears it.
    /// </summary>
    bool diagnosed, checking;
    bool connected;
    /// <summary>
    /// crewDialoguePlayed is set only when the dialogue reports completion. crewDialogueStarting
    /// covers the wait between queueing and the callback, which stops a second queue.
    /// </summary>
    bool crewDialoguePlayed;
    bool crewDialogueStarting;

    /// <summary>
    /// Repair state is read live, so a repair finished while the page was closed shows as ready
    /// when it reopens.
    /// </summary>
    private bool TransmitterReady => repairProgress != null && repairProgress.IsAntennaRepaired;

    private void Awake()
    {
        // The call tone uses its own 2D looping source; its volume is re-read through SoundManager
        // every frame of the check.
        connectionSource = gameObject.AddComponent<AudioSource>();
        connectionSource.playOnAwake = false;
        connectionSource.spatialBlend = 0f;
        connectionSource.loop = true;
        if (repairProgress == null) repairProgress = Object.FindFirstObjectByType<RelayRepairProgress>();
    }

    private void OnEnable()
    {
        // The screen is chosen in priority order: connected, then ready, then unchecked. After a
        // failed diagnosis the last failure text is left as it was.
        if (connected)
        {
            ShowConnected();
        }
        else if (TransmitterReady)
        {
            ShowReady();
        }
        else if (!diagnosed)
        {
            ShowUnchecked();
        }
    }

    public void CallCrew()
    {
        // Presses are ignored during a check or while the component is inactive, because the
        // coroutine needs an active object.
        if (checking || !isActiveAndEnabled) return;
        StartCoroutine(CheckConnection());
    }

    IEnumerator CheckConnection()
    {
        checking = true;
        callButton.interactable = false;
        searchButton.SetActive(false);
        resultText.color = new Color(.48f, .80f, .74f);
        resultText.text = "ПОПЫТКА СОЕДИНЕНИЯ";
        detailText.text = "Вызов орбитального корабля…";
        connectionSource.clip = connectionSound;
        connectionSource.volume = SoundManager.Volume(connectionVolume);
        if (connectionSound != null) connectionSource.Play();

        float elapsed = 0f;
        while (elapsed < checkDuration)
        {
            // Unscaled time keeps the check moving even when Time.timeScale is 0.
            elapsed += Time.unscaledDeltaTime;
            connectionSource.volume = SoundManager.Volume(connectionVolume);
            // For example, with checkDuration 2.4 the bar is half full at 1.2 s, and the detail
            // text switches after 1.08 s (0.45 × 2.4).
            checkProgress.fillAmount = Mathf.Clamp01(elapsed / Mathf.Max(.1f, checkDuration));
            if (elapsed > checkDuration * .45f)
                detailText.text = TransmitterReady
                ? "Канал синхронизирован. Ожидание ответа экипажа…"
                : "Отклик отсутствует. Диагностика передающего узла…";
            yield return null;
        }

        connectionSource.Stop();
        diagnosed = true;
        checking = false;
        callButton.interactable = true;
        // The result depends on the repair state at the moment the check ends, not when it
        // started.
        if (TransmitterReady)
        {
            connected = true;
            ShowConnected();
            SoundManager.Play2D(successSound, errorVolume, 0f);
            StartCrewDialogue();
            yield break;
        }
        SoundManager.Play2D(errorSound, errorVolume, 0f);
        callButtonText.text = "ПОВТОРИТЬ ВЫЗОВ";
        resultText.color = new Color(.85f, .67f, .36f);
        resultText.text = "СОЕДИНЕНИЕ НЕ УСТАНОВЛЕНО";
        detailText.text = "Передающий узел неисправен. Для восстановления связи нужны два модуля:\n\n" +
            "Радиомодуль - замена\nПлата управления - замена";
        // The search button leads to ShowSources, which works only after this failed result.
        searchButton.SetActive(true);
        if (mapReturnButton != null) mapReturnButton.SetActive(true);
    }

    public void ShowSources()
    {
        // The sources page opens only after a failed diagnosis while the transmitter is still
        // broken.
        if (!diagnosed || TransmitterReady) return;
        connectionPanel.SetActive(false);
        sourcesPanel.SetActive(true);
        computer.ShowPage(1);
    }

    void StartCrewDialogue()
    {
        // At most one dialogue can be queued at a time, and once one completes it is never queued
        // again.
        if (crewDialoguePlayed || crewDialogueStarting || crewDialogue == null || computer == null) return;
        var actor = computer.CurrentPlayer;
        if (actor == null) return;
        crewDialogueStarting = true;
        bool queued = crewDialogue.TryPlayAfterComputer(computer, completed =>
        {
            // This uses Unity's destroyed-object check: the callback may run after this component
            // is gone.
            if (this == null) return;
            crewDialogueStarting = false;
            callButton.interactable = true;
            // An unfinished dialogue leaves crewDialoguePlayed false, so the next successful call
            // can queue it again.
            if (!completed) return;
            crewDialoguePlayed = true;
            if (repairProgress != null) repairProgress.RequestRescue();
            if (actor != null) actor.ShowMessage("Дождаться модуля снаружи", 4f);
        });
        // If the dialogue was not queued, the starting flag is reset and the button stays usable.
        if (!queued)
        {
            crewDialogueStarting = false;
            return;
        }
        // The button stays locked while the dialogue is queued; the callback unlocks it.
        callButton.interactable = false;
    }

    public void ShowConnection()
    {
        sourcesPanel.SetActive(false);
        connectionPanel.SetActive(true);
        // During a check, or while the transmitter is broken, the current text is left as it is.
        if (!checking && TransmitterReady)
        {
            if (connected) ShowConnected();
            else ShowReady();
        }
    }

    void ShowReady()
    {
        resultText.color = new Color(.48f, .80f, .74f);
        resultText.text = "ПЕРЕДАЮЩИЙ УЗЕЛ ВОССТАНОВЛЕН";
        detailText.text = "Блок радиосвязи установлен.\nВыполните вызов орбитального корабля.";
        callButton.interactable = true;
        callButtonText.text = "ВЫЗВАТЬ ЭКИПАЖ";
        checkProgress.fillAmount = 0f;
        searchButton.SetActive(false);
    }

    void ShowConnected()
    {
        resultText.color = new Color(.48f, .80f, .74f);
        resultText.text = "СОЕДИНЕНИЕ УСТАНОВЛЕНО";
        detailText.text = "Орбитальный корабль на связи.\n\n«База, мы вас слышим. Приём».";
        callButton.interactable = true;
        callButtonText.text = "ПОВТОРИТЬ ВЫЗОВ";
        checkProgress.fillAmount = 1f;
        searchButton.SetActive(false);
        if (mapReturnButton != null) mapReturnButton.SetActive(false);
    }

    void ShowUnchecked()
    {
        resultText.color = new Color(.48f, .80f, .74f);
        resultText.text = "КАНАЛ НЕ ПРОВЕРЕН";
        detailText.text = "Передающий узел запитан.\nВыполните вызов, чтобы проверить связь с экипажем.";
        callButton.interactable = true;
        callButtonText.text = "ВЫЗВАТЬ ЭКИПАЖ";
        checkProgress.fillAmount = 0f;
        searchButton.SetActive(false);
    }

    private void OnDisable()
    {
        if (connectionSource != null) connectionSource.Stop();
        // The tone always stops, but the rest runs only if a check was cut off. An interrupted
        // check does not set diagnosed, so the screen is redrawn from the state earlier checks
        // left.
        if (!checking) return;
        StopAllCoroutines();
        checking = false;
        callButton.interactable = true;
        checkProgress.fillAmount = 0f;
        if (connected) ShowConnected();
        else if (TransmitterReady) ShowReady();
        else if (!diagnosed) ShowUnchecked();
        else
        {
            // This shorter failure text is used when a check is interrupted after an earlier one
            // had already failed.
            resultText.color = new Color(.85f, .67f, .36f);
            resultText.text = "СОЕДИНЕНИЕ НЕ УСТАНОВЛЕНО";
            detailText.text = "Передающий узел неисправен. Требуется замена радиомодуля и платы управления.";
            searchButton.SetActive(true);
        }
    }
}
