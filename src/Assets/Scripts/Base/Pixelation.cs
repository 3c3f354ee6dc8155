/*
 * Pixelates one camera's image in one of two ways. When usePostEffect is off, it lowers the shared
 * URP asset's render scale with point upscaling and turns off MSAA and antialiasing, but only for
 * that camera's render. When usePostEffect is on, BeginCamera changes nothing, and NeedsPostEffect
 * and the palette, tone and dither fields only hold settings. The change is made in the
 * beginCameraRendering callback and undone through RestoreSettings in endCameraRendering and
 * OnDisable. The pixel size is reloaded from PlayerPrefs on every enable.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

[DisallowMultipleComponent]
[RequireComponent(typeof(Camera))]
public sealed class Pixelation : MonoBehaviour
{
    [Tooltip("Включено: пикселизация готового изображения. Выключено: уменьшение разрешения рендера.")]
    [InspectorName("Пикселизация постэффектом")]
    public bool usePostEffect = true;

    [Tooltip("Размер пиксельного блока: от 2 до 4.")]
    [InspectorName("Размер пикселя")]
    [Range(2, 4)]
    public int pixelSize = 2;

    [Header("Архивный стиль")]
    [InspectorName("Включить стилизацию")]
    public bool archiveStyle = true;

    [InspectorName("Сила оттенков")]
    [Range(0f, 1f)] public float paletteStrength = 0.45f;
    [InspectorName("Оттенок теней")]
    public Color shadowTint = new Color(0.72f, 0.64f, 0.92f);
    [InspectorName("Оттенок света")]
    public Color highlightTint = new Color(0.88f, 0.93f, 1f);
    [InspectorName("Насыщенность")]
    [Range(0f, 1.5f)] public float saturation = 0.72f;
    [InspectorName("Различимость теней")]
    [Range(0f, 0.08f)] public float shadowLift = 0.025f;

    [Header("Ступени тона и дизеринг")]
    [InspectorName("Ступени яркости")]
    public bool posterize = true;
    [InspectorName("Число оттенков яркости")]
    [Range(4, 32)] public int toneLevels = 14;
    [InspectorName("Сила ступеней")]
    [Range(0f, 1f)] public float toneStrength = 0.65f;
    [InspectorName("Сила дизеринга")]
    [Range(0f, 1f)] public float ditherStrength = 0.75f;
    [InspectorName("Размер рисунка")]
    [Range(1, 4)] public int ditherScale = 1;

    Camera targetCamera;
    /// <summary>
    /// Non-null only between applying the low-resolution settings and restoring them; the previous*
    /// fields hold the values to put back.
    /// </summary>
    UniversalRenderPipelineAsset activeAsset;
    float previousScale;
    UpscalingFilterSelection previousFilter;
    bool previousMSAA;
    AntialiasingMode previousAA;
    UniversalAdditionalCameraData cameraData;

    public bool NeedsPostEffect
    {
        // Parsed as (usePostEffect && pixelSize > 1) || archiveStyle, so archive styling alone
        // requires the effect; e.g. usePostEffect false with archiveStyle true gives true.
        get { return usePostEffect && pixelSize > 1 || archiveStyle; }
    }

    public void CopySettingsTo(Camera camera)
    {
        // AddComponent runs the new component's OnEnable at once when its object is active, so the
        // size it loads from PlayerPrefs is then replaced by the copied pixelSize.
        Pixelation copy = camera.gameObject.AddComponent<Pixelation>();
        copy.usePostEffect = usePostEffect;
        copy.pixelSize = pixelSize;
        copy.archiveStyle = archiveStyle;
        copy.paletteStrength = paletteStrength;
        copy.shadowTint = shadowTint;
        copy.highlightTint = highlightTint;
        copy.saturation = saturation;
        copy.shadowLift = shadowLift;
        copy.posterize = posterize;
        copy.toneLevels = toneLevels;
        copy.toneStrength = toneStrength;
        copy.ditherStrength = ditherStrength;
        copy.ditherScale = ditherScale;
        copy.enabled = enabled;
    }

    void OnEnable()
    {
        // The stored size is clamped to 2–4, and it is 2 when nothing is stored.
        pixelSize = Mathf.Clamp(PlayerPrefs.GetInt("Moon.PixelSize", 2), 2, 4);
        targetCamera = GetComponent<Camera>();
        RenderPipelineManager.beginCameraRendering += BeginCamera;
        RenderPipelineManager.endCameraRendering += EndCamera;
    }

    void BeginCamera(ScriptableRenderContext context, Camera camera)
    {
        if (camera != targetCamera || camera.cameraType != CameraType.Game)
        {
            return;
        }
        // Undoes any change still applied, so the values saved below are the originals rather than
        // already scaled ones.
        RestoreSettings();

        // В режиме постэффекта кадр создается обычным видом и затем уменьшается/растягивается.
        if (usePostEffect)
        {
            return;
        }

        int size = Mathf.Clamp(pixelSize, 1, 10);
        if (size <= 1)
        {
            return;
        }

        UniversalRenderPipelineAsset pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        if (pipeline == null)
        {
            return;
        }
        cameraData = camera.GetComponent<UniversalAdditionalCameraData>();

        // Модель камеры-наложения в URP не может использовать отдельный resolution scale.
        if (cameraData != null && cameraData.renderType == CameraRenderType.Overlay)
        {
            // An overlay camera gets no resolution change and no saved state, so activeAsset stays
            // null and nothing is restored for it.
            return;
        }

        activeAsset = pipeline;
        previousScale = pipeline.renderScale;
        previousFilter = pipeline.upscalingFilter;
        previousMSAA = camera.allowMSAA;
        if (cameraData != null)
        {
            previousAA = cameraData.antialiasing;
            cameraData.antialiasing = AntialiasingMode.None;
        }
        // e.g. pixelSize 3 renders at renderScale 1/3 ≈ 0.333 and is stretched back with point
        // filtering, giving 3×3 blocks.
        pipeline.renderScale = 1f / size;
        pipeline.upscalingFilter = UpscalingFilterSelection.Point;
        camera.allowMSAA = false;
    }

    void EndCamera(ScriptableRenderContext context, Camera camera)
    {
        if (camera == targetCamera)
        {
            RestoreSettings();
        }
    }

    void RestoreSettings()
    {
        // Общие ассеты нельзя оставлять изменёнными после отключения компонента.
        if (activeAsset == null)
        {
            return;
        }
        activeAsset.renderScale = previousScale;
        activeAsset.upscalingFilter = previousFilter;
        if (targetCamera != null)
        {
            targetCamera.allowMSAA = previousMSAA;
        }
        if (cameraData != null)
        {
            cameraData.antialiasing = previousAA;
        }
        // Cleared so a second restore, such as from EndCamera and then OnDisable, does not reapply
        // stale values.
        activeAsset = null;
    }

    void OnDisable()
    {
        RenderPipelineManager.beginCameraRendering -= BeginCamera;
        RenderPipelineManager.endCameraRendering -= EndCamera;
        RestoreSettings();
    }
}
