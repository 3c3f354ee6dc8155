/*
 * Plays the base power-up cutscene as a coroutine driven by the caller, given the player. It
 * optionally starts the voice clip and turns the player's camera to the target. It then saves each
 * base light's intensity and flickers those lights, together with the screen and lamp emission
 * found under a fixed set of named objects, twice: each flash fades from full to zero over
 * fadeTime and is followed by a pause. Afterwards everything stays lit, the mission's airlock gets
 * power, the look direction is held through one physics step, and a message is shown.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Restores base power: lamps and monitors flicker twice before settling,
// then the airlock gets power.
public sealed class BasePowerSequence : MonoBehaviour
{
    /// <summary>
    /// Supplies the base lights, the screenOn and lampOn materials to match, SetBasePowerVisuals
    /// and the airlock; Play does nothing without it.
    /// </summary>
    [InspectorName("Система питания")] public RoverPowerMission mission;

    [InspectorName("Точка взгляда на базу")] public Transform target;
    [InspectorName("Озвучка включения")] public AudioClip voice;

    /// <summary>
    /// Yields frame by frame, so the caller has to run it with StartCoroutine or yield it from
    /// another coroutine.
    /// </summary>
    public IEnumerator Play(PlayerInteraction player)
    {
        // Both are dereferenced below, so missing either ends the sequence before any sound or
        // camera move.
        if (mission == null || player == null) yield break;

        FirstPersonController controller = player.GetComponent<FirstPersonController>();
        Camera camera = player.viewCamera;
        if (voice != null) SoundManager.Play2D(voice, voiceVolume, 0f);

        // Without a target or camera the turn is skipped and the flicker starts at once.
        if (target != null && camera != null)
            yield return PlayerCutscene.TurnCamera(camera, controller, target, turnTime);

        // Remember every working lamp and backlight before the panel flicker.
        float[] brightness = new float[mission.baseLights.Length];
        // Index-aligned with mission.baseLights; a null light keeps 0 and SetGlow skips it.
        // SetGlow always scales these saved values, so repeated calls don't compound: a lamp saved
        // at 2 shows 1 at amount 0.5.
        for (int index = 0; index < brightness.Length; index++)
            if (mission.baseLights[index] != null) brightness[index] = mission.baseLights[index].intensity;
        // Monitors use a black material while off: switch all base
        // screens on before fading their own colored emission in.
        mission.SetBasePowerVisuals(true);
        // Runs after the screens are switched on, so the search sees the lit materials it matches
        // against.
        List<ScreenGlow> glowing = FindGlowingMaterials();
        // One block is reused for every renderer slot instead of allocating one per call.
        MaterialPropertyBlock properties = new MaterialPropertyBlock();

        // Two flashes: lamps and monitors fade out gradually
        // instead of snapping off.
        for (int flash = 0; flash < 2; flash++)
        {
            // Monitors use a black material while off, so switch the whole
            // base set on for each flash.
            mission.SetBasePowerVisuals(true);
            SetGlow(1f, brightness, glowing, properties);
            float elapsed = 0f;
            // Guards the division below: a fade time under 0.1 s, including zero, is raised to
            // 0.1.
            float safeFade = Mathf.Max(0.1f, fadeTime);
            while (elapsed < safeFade)
            {
                elapsed += Time.deltaTime;
                // The amount falls linearly; with a fade of 0.65 s it is 0.5 after 0.325 s. The
                // last frame can overshoot, hence Clamp01 and the explicit zero after the loop.
                SetGlow(1f - Mathf.Clamp01(elapsed / safeFade), brightness, glowing, properties);
                yield return null;
            }
            SetGlow(0f, brightness, glowing, properties);
            mission.SetBasePowerVisuals(false);
            // A negative pauseTime counts as no pause.
            yield return new WaitForSeconds(Mathf.Max(0f, pauseTime));
        }

        // Final state: visuals on, and every light and glow back at its saved value.
        mission.SetBasePowerVisuals(true);
        SetGlow(1f, brightness, glowing, properties);

        mission.airlock.SetPower(true);

        // Keep the view where the cutscene left it, also after the next physics step.
        if (camera != null && controller != null)
        {
            Quaternion finalRotation = camera.transform.rotation;
            controller.SetLookDirection(finalRotation, true);
            // Pushes the transform change to physics before waiting; after the fixed step the same
            // rotation is applied again, so that step cannot leave the view turned elsewhere.
            Physics.SyncTransforms();
            yield return new WaitForFixedUpdate();
            controller.SetLookDirection(finalRotation, true);
        }

        player.ShowMessage("Питание базы восстановлено");
    }

    /// <summary>
    /// One emissive material slot: the renderer, the slot index in its sharedMaterials, and the
    /// emission color to scale from.
    /// </summary>
    private struct ScreenGlow
    {
        public Renderer renderer;
        public int index;
        public Color color;
    }

    /// <summary>
    /// Scans every Transform, including inactive ones, keeps only objects with these exact names,
    /// and records each material slot under them that uses mission.screenOn or mission.lampOn. The
    /// visited set stops a renderer being recorded twice when one named object sits inside another.
    /// </summary>
    private List<ScreenGlow> FindGlowingMaterials()
    {
        List<ScreenGlow> result = new List<ScreenGlow>();
        HashSet<Renderer> visited = new HashSet<Renderer>();
        Transform[] objects = FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (Transform o in objects)
        {
            if (o.name != "Base" && o.name != "Base_Inside" && o.name != "Solar Farm" &&
                o.name != "SolarGenerator" && o.name != "Generator") continue;
            Renderer[] renderers = o.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                if (!visited.Add(renderer)) continue;
                Material[] materials = renderer.sharedMaterials;
                for (int index = 0; index < materials.Length; index++)
                {
                    Material material = materials[index];
                    // Compared by reference against the shared assets.
                    if (material != mission.screenOn && material != mission.lampOn) continue;
                    result.Add(new ScreenGlow { renderer = renderer, index = index, color = material.GetColor("_EmissionColor") });
                }
            }
        }
        return result;
    }

    private void SetGlow(float amount, float[] brightness, List<ScreenGlow> glowing, MaterialPropertyBlock properties)
    {
        for (int index = 0; index < brightness.Length; index++)
        {
            if (mission.baseLights[index] == null) continue;
            mission.baseLights[index].intensity = brightness[index] * amount;
        }
        foreach (ScreenGlow glow in glowing)
        {
            // Reads the slot's current block first so other per-slot overrides are kept; only the
            // emission color is replaced, and the shared materials stay unchanged.
            glow.renderer.GetPropertyBlock(properties, glow.index);
            properties.SetColor("_EmissionColor", glow.color * amount);
            glow.renderer.SetPropertyBlock(properties, glow.index);
        }
    }

    /// <summary>
    /// turnTime goes to TurnCamera, and voiceVolume goes to Play2D; Play also clamps fadeTime and
    /// pauseTime at run time.
    /// </summary>
    [InspectorName("Время поворота (с)"), Min(0.1f)] public float turnTime = 1.5f;
    [InspectorName("Время затухания вспышки (с)"), Min(0.1f)] public float fadeTime = 0.65f;
    [InspectorName("Пауза между вспышками (с)"), Min(0f)] public float pauseTime = 0.4f;
    [InspectorName("Громкость озвучки"), Range(0f, 1f)] public float voiceVolume = 1f;
}
