/*
 * Briefly flickers the cave lights and swaps lit lamp materials for an off material when the
 * player enters this trigger, unless the cave is already dark. OnTriggerEnter starts
 * FlickerRoutine, which gathers the enabled lights and the renderer material slots that show a lit
 * lamp material. It then switches them off and on with short random pauses, holds a longer drop
 * into darkness and restores them. Before each step the routine checks CaveMusic.IsDark, and it
 * stops without restoring anything once the lasting blackout has begun. The off material comes
 * from the inspector or from CaveMusic.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Зона, при входе в которую на долю секунды гаснет свет пещеры:
/// меняются местами обычный и погашенный материалы ламп и экранов.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Collider))]
public sealed class CaveLightFlickerTrigger : MonoBehaviour
{
    [Header("Что мигает")]
    [InspectorName("Гасить весь свет пещеры")]
    [Tooltip("Если включено, на время перебоя мигают все лампы пещеры, " +
             "создавая мгновение полной темноты.")]
    public bool affectAllCaveLights = true;

    [InspectorName("Или только выбранные лампы")]
    [Tooltip("Используется, если галочка «Гасить весь свет пещеры» снята.")]
    public Light[] targetLights;

    [Header("Поведение триггера")]
    [InspectorName("Срабатывать один раз")]
    public bool triggerOnce = true;

    [InspectorName("Скрывать куб в игре")]
    public bool hideMeshInGame = true;

    [Header("Настройки перебоя")]
    [InspectorName("Количество быстрых миганий")]
    [Range(1, 6)] public int flickerCount = 2;

    [InspectorName("Провал в полную темноту (с)")]
    [Range(0f, 2f)] public float blackoutHold = 0.45f;

    [InspectorName("Материал выключенной лампы (Base_LampAmberOff)")]
    [Tooltip("Если не указан, берётся автоматически из CaveMusic (Base_LampAmberOff).")]
    public Material lampOffMaterial;

    [InspectorName("Громкость звука")]
    [Range(0f, 1f)] public float soundVolume = 0.5f;

    [InspectorName("Звук перебоя (необязательно)")]
    public AudioClip flickerSound;

    /// <summary>
    /// triggered records that a run happened, for triggerOnce; running blocks a new run while one
    /// is in progress, even when triggerOnce is off.
    /// </summary>
    bool triggered;
    bool running;
    CaveMusic caveMusic;

    /// <summary>
    /// Reset runs when the component is added or reset in the editor, so the collider becomes a
    /// trigger and the off material is filled in right away.
    /// </summary>
    void Reset()
    {
        if (TryGetComponent<Collider>(out Collider col))
            col.isTrigger = true;
        AutoAssignOffMaterial();
    }

    void OnValidate()
    {
        AutoAssignOffMaterial();
    }

    void Awake()
    {
        if (TryGetComponent<Collider>(out Collider col))
            col.isTrigger = true;

        // Only the cube's visuals are hidden; the trigger collider stays active.
        if (hideMeshInGame && TryGetComponent<MeshRenderer>(out MeshRenderer mr))
            mr.enabled = false;

        AutoAssignOffMaterial();
    }

    /// <summary>
    /// Called from Reset, OnValidate, Awake and before each run. It only fills empty fields, so an
    /// off material set in the inspector is kept.
    /// </summary>
    void AutoAssignOffMaterial()
    {
        if (caveMusic == null)
            caveMusic = FindFirstObjectByType<CaveMusic>();

        if (lampOffMaterial == null && caveMusic != null)
            lampOffMaterial = caveMusic.lampOffMaterial;
    }

    void OnTriggerEnter(Collider other)
    {
        if (running || (triggered && triggerOnce)) return;
        if (other.GetComponentInParent<PlayerInteraction>() == null) return;

        AutoAssignOffMaterial();
        // After the blackout the zone does nothing, and triggered is not set in that case.
        if (caveMusic != null && caveMusic.IsDark) return;

        triggered = true;
        StartCoroutine(FlickerRoutine());
    }

    IEnumerator FlickerRoutine()
    {
        running = true;

        List<Light> lights = CollectLights();
        var lampSlots = CollectLampMaterialSlots(lights);

        // With nothing to toggle, no sound plays and the routine ends at once; running is cleared
        // first.
        if (lights.Count == 0 && lampSlots.Count == 0)
        {
            running = false;
            yield break;
        }

        if (flickerSound != null)
            SoundManager.Play2D(flickerSound, soundVolume);

        // Max keeps at least one flicker even if flickerCount is set below 1 outside the
        // inspector's range.
        int flickers = Mathf.Max(1, flickerCount);

        for (int i = 0; i < flickers; i++)
        {
            if (IsBlackoutActive()) { running = false; yield break; }

            SetLightsAndMaterials(lights, lampSlots, false);
            // Off for 0.05–0.11 s, then on for 0.05–0.14 s; with two flickers this phase lasts
            // about 0.2–0.5 s.
            yield return new WaitForSeconds(Random.Range(0.05f, 0.11f));

            if (IsBlackoutActive()) { running = false; yield break; }

            SetLightsAndMaterials(lights, lampSlots, true);
            yield return new WaitForSeconds(Random.Range(0.05f, 0.14f));
        }

        // With blackoutHold 0.45 the tail goes off for 0.45 s, on for 0.07 s and off for 0.06 s
        // before the final restore below. With 0 the tail is skipped.
        if (blackoutHold > 0f)
        {
            if (IsBlackoutActive()) { running = false; yield break; }
            SetLightsAndMaterials(lights, lampSlots, false);
            yield return new WaitForSeconds(blackoutHold);

            if (IsBlackoutActive()) { running = false; yield break; }
            SetLightsAndMaterials(lights, lampSlots, true);
            yield return new WaitForSeconds(0.07f);

            if (IsBlackoutActive()) { running = false; yield break; }
            SetLightsAndMaterials(lights, lampSlots, false);
            yield return new WaitForSeconds(0.06f);
        }

        // This restore brings the light back after the tail leaves it off. It is skipped if the
        // blackout began meanwhile, so CaveMusic's dark state is kept.
        if (!IsBlackoutActive())
        {
            SetLightsAndMaterials(lights, lampSlots, true);
        }
        running = false;
    }

    bool IsBlackoutActive() =>
        caveMusic != null && caveMusic.IsDark;

    /// <summary>
    /// Only lights enabled at the start of the run are collected, so lights that were already off
    /// stay off after the restore. The scene-wide search skips lights on inactive objects.
    /// </summary>
    List<Light> CollectLights()
    {
        var result = new List<Light>();

        if (!affectAllCaveLights && targetLights != null && targetLights.Length > 0)
        {
            foreach (Light light in targetLights)
            {
                if (light != null && light.enabled) result.Add(light);
            }
            return result;
        }

        var roots = gameObject.scene.GetRootGameObjects();
        foreach (GameObject root in roots)
        {
            var lights = root.GetComponentsInChildren<Light>(false);
            foreach (Light light in lights)
            {
                if (light != null && light.enabled) result.Add(light);
            }
        }

        return result;
    }

    /// <summary>
    /// Records each renderer material slot that holds a lit lamp material, together with that
    /// material, so the exact original can be put back.
    /// </summary>
    List<LampMaterialSlot> CollectLampMaterialSlots(List<Light> lights)
    {
        var result = new List<LampMaterialSlot>();

        // Without an off material there is nothing to swap, so only the lights flicker.
        if (lampOffMaterial == null)
            return result;

        var rendererSet = new HashSet<Renderer>();

        if (!affectAllCaveLights && targetLights != null && targetLights.Length > 0)
        {
            foreach (Light light in lights)
            {
                if (light == null) continue;
                // For chosen lights, renderers are searched under the light's parent, which also
                // takes in meshes beside the light. A light at the root searches only itself and
                // its children.
                Transform scope = light.transform.parent != null
                    ? light.transform.parent
                    : light.transform;

                foreach (Renderer renderer in scope.GetComponentsInChildren<Renderer>(true))
                    rendererSet.Add(renderer);
            }
        }
        else
        {
            var roots = gameObject.scene.GetRootGameObjects();
            foreach (GameObject root in roots)
            {
                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                    rendererSet.Add(renderer);
            }
        }

        Material lampOnMaterial = caveMusic != null ? caveMusic.lampOnMaterial : null;
        Material glowMaterial = caveMusic != null ? caveMusic.lampGlowMaterial : null;

        foreach (Renderer renderer in rendererSet)
        {
            if (renderer == null) continue;

            Material[] materials = renderer.sharedMaterials;
            for (int slot = 0; slot < materials.Length; slot++)
            {
                Material mat = materials[slot];
                if (mat == null || mat == lampOffMaterial) continue;

                // A slot counts as lit if it matches CaveMusic's on or glow material, or if its
                // name contains LampAmberOn or LampGlow, so similarly named materials that are not
                // assigned in CaveMusic are caught too.
                bool isLampOn = lampOnMaterial != null && mat == lampOnMaterial
                    || glowMaterial != null && mat == glowMaterial
                    || mat.name.Contains("LampAmberOn")
                    || mat.name.Contains("LampGlow");

                if (!isLampOn) continue;

                result.Add(new LampMaterialSlot
                {
                    renderer = renderer,
                    slotIndex = slot,
                    onMaterial = mat
                });
            }
        }

        return result;
    }

    void SetLightsAndMaterials(List<Light> lights, List<LampMaterialSlot> lampSlots, bool active)
    {
        foreach (Light light in lights)
        {
            if (light != null)
                light.enabled = active;
        }

        if (lampOffMaterial == null)
            return;

        foreach (LampMaterialSlot slot in lampSlots)
        {
            if (slot.renderer == null) continue;

            // sharedMaterials returns a copy of the array, so the slot is changed in the copy and
            // the whole array is written back. The bounds check covers a renderer whose material
            // count changed since collection.
            Material[] materials = slot.renderer.sharedMaterials;
            if (slot.slotIndex < 0 || slot.slotIndex >= materials.Length) continue;

            materials[slot.slotIndex] = active ? slot.onMaterial : lampOffMaterial;
            slot.renderer.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// One renderer material slot and the lit material it held when the run began.
    /// </summary>
    struct LampMaterialSlot
    {
        public Renderer renderer;
        public int slotIndex;
        public Material onMaterial;
    }
}
