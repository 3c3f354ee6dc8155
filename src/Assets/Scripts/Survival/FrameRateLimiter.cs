using UnityEngine;

/// <summary>
/// Ограничивает частоту кадров. Настройкой владеет один экземпляр; при отключении
/// он возвращает прежние лимит кадров и VSync.
/// </summary>
[DisallowMultipleComponent]
public sealed class FrameRateLimiter : MonoBehaviour
{
    [InspectorName("Лимит кадров в секунду")] [Range(15, 240)] public int targetFPS = 60;

    /// <summary>
    /// Shared across instances; only the owner changes the global settings.
    /// </summary>
    static FrameRateLimiter owner;
    int previousFPS, previousVSync, appliedFPS;

    void OnEnable() => TryAcquire();

    void TryAcquire()
    {
        if (owner != null) return;
        owner = this;
        previousFPS = Application.targetFrameRate;
        previousVSync = QualitySettings.vSyncCount;
        // A saved preference overrides the inspector value.
        targetFPS = PlayerPrefs.GetInt("Moon.FPS", targetFPS);
        Apply();
    }

    void Update()
    {
        // Если владелец был удалён, соседний лимитер становится владельцем
        // в ближайшем кадре, не дожидаясь повторного OnEnable.
        if (owner != this) { if (owner == null) TryAcquire(); return; }
        // Changes to targetFPS at runtime are applied on the next frame.
        if (targetFPS != appliedFPS) Apply();
    }

    void Apply()
    {
        // Out-of-range values are clamped, so 300 becomes 240.
        appliedFPS = Mathf.Clamp(targetFPS, 15, 240);
        targetFPS = appliedFPS;
        // VSync is turned off because targetFrameRate is ignored while VSync is on.
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = appliedFPS;
    }

    void OnDisable()
    {
        if (owner != this) return;
        // Restores the values captured when ownership was taken.
        Application.targetFrameRate = previousFPS;
        QualitySettings.vSyncCount = previousVSync;
        owner = null;
    }
}
