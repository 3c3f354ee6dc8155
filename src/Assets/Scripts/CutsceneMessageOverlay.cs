/*
 * Builds a screen-space overlay canvas with one centred text across the lower part of the screen,
 * borrowing the HUD message label's font and colour when the actor has one. Show sets the text and
 * reveals the canvas, Hide hides it, and Dispose destroys it. DialogueSequence makes a new overlay
 * for each play and disposes it in Finish.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// Реплика катсцены поверх экрана. Катсцена скрывает HUD вместе с его строкой сообщений,
/// поэтому текст выводится на отдельном холсте в стиле сообщений скафандра.
/// </summary>
public sealed class CutsceneMessageOverlay
{
    readonly GameObject root;
    readonly TextMeshProUGUI label;

    public CutsceneMessageOverlay(PlayerInteraction actor)
    {
        root = new GameObject("Реплика катсцены", typeof(Canvas));
        Canvas canvas = root.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sort order 100 draws it above canvases with a lower order.
        canvas.sortingOrder = 100;

        var text = new GameObject("Текст реплики", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        text.transform.SetParent(root.transform, false);
        var rect = text.GetComponent<RectTransform>();
        // Anchors span 10 to 90 percent of the width and 8 to 20 percent of the height; zero
        // position and size make the text fill that box.
        rect.anchorMin = new Vector2(0.1f, 0.08f);
        rect.anchorMax = new Vector2(0.9f, 0.2f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = Vector2.zero;

        label = text.GetComponent<TextMeshProUGUI>();
        SuitHUD hud = actor != null ? actor.GetComponent<SuitHUD>() : null;
        if (hud != null && hud.messageLabel != null)
        {
            label.font = hud.messageLabel.font;
            label.color = hud.messageLabel.color;
        }
        label.alignment = TextAlignmentOptions.Center;
        label.raycastTarget = false;
        root.SetActive(false);
    }

    public void Show(string text)
    {
        label.text = text;
        root.SetActive(true);
    }

    public void Hide() => root.SetActive(false);

    public void Dispose()
    {
        if (root != null) Object.Destroy(root);
    }
}
