using System.Collections;
using UnityEngine;

// Pulses a light and the emission of its bulb material under the same root.
public class BlinkLight : MonoBehaviour
{
    [InspectorName("Лампа")] public Light beaconLight;
    [InspectorName("Материал лампы маяка")] public Material beaconMaterial;
    [InspectorName("Длительность вспышки (с)"), Min(0.01f)] public float onTime = 1.2f;
    [InspectorName("Пауза между вспышками (с)"), Min(0f)] public float offTime = 1.2f;

    private Coroutine blinking;
    private float brightness;

    void Awake()
    {
        if (beaconLight == null) beaconLight = GetComponent<Light>();
        // The Inspector intensity becomes the peak. It is read once, and the pulse then overwrites
        // intensity every frame.
        if (beaconLight != null) brightness = beaconLight.intensity;
    }

    void OnEnable()
    {
        blinking = StartCoroutine(Blink());
    }

    private IEnumerator Blink()
    {
        if (beaconLight == null) yield break;

        // Fade the bulb emission on every renderer under the same root
        // together with the light.
        Color emission = beaconMaterial != null
            ? beaconMaterial.GetColor("_EmissionColor")
            : Color.black;
        // Renderers are collected once per enable, so ones added later are not pulsed.
        Renderer[] renderers = transform.root.GetComponentsInChildren<Renderer>();
        MaterialPropertyBlock properties = new MaterialPropertyBlock();
        beaconLight.enabled = true;
        while (true)
        {
            float elapsed = 0f;
            while (elapsed < onTime)
            {
                // Scaled time, so both the pulse and the WaitForSeconds pause freeze when the time
                // scale is zero.
                elapsed += Time.deltaTime;
                // Half a sine wave goes 0 → 1 → 0 over onTime. With 1.2 s, the light is at full
                // brightness at 0.6 s.
                float amount = Mathf.Sin(Mathf.Clamp01(elapsed / onTime) * Mathf.PI);
                beaconLight.intensity = brightness * amount;
                UpdateEmission(renderers, properties, emission * amount);
                yield return null;
            }
            beaconLight.intensity = 0f;
            UpdateEmission(renderers, properties, Color.black);
            yield return new WaitForSeconds(Mathf.Max(0f, offTime));
        }
    }

    void OnDisable()
    {
        if (blinking != null) StopCoroutine(blinking);
        if (beaconLight != null) beaconLight.intensity = 0f;
        UpdateEmission(transform.root.GetComponentsInChildren<Renderer>(), new MaterialPropertyBlock(), Color.black);
    }

    private void UpdateEmission(Renderer[] renderers, MaterialPropertyBlock properties, Color color)
    {
        if (beaconMaterial == null) return;
        foreach (Renderer renderer in renderers)
        {
            Material[] materials = renderer.sharedMaterials;
            for (int index = 0; index < materials.Length; index++)
            {
                if (materials[index] != beaconMaterial) continue;
                // Reading the slot's block first keeps any other overrides it already carries.
                renderer.GetPropertyBlock(properties, index);
                properties.SetColor("_EmissionColor", color);
                renderer.SetPropertyBlock(properties, index);
            }
        }
    }
}
