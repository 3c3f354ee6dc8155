/*
 * Turns every part of this object's hierarchy that shows the unpowered screen into a switch for
 * the beacon. Start wires each such renderer's Interactable to Toggle, and Toggle flips the beacon
 * component's enabled flag and sets the hierarchy's screens to match.
 */
using UnityEngine;

// Toggles the base beacon lamp from the control panels on the same object.
public sealed class BeaconSwitch : MonoBehaviour
{
    [InspectorName("Маяк")] public BlinkLight beacon;
    [InspectorName("Экран без питания")] public Material screenOff;
    [InspectorName("Экран с питанием")] public Material screenOn;

    /// <summary>
    /// The scan must see the screenOff material, so it runs before the screens are set to the
    /// beacon's state.
    /// </summary>
    void Start()
    {
        GameObject root = transform.root.gameObject;
        // Parts showing the unpowered panel screen get a mesh collider if they
        // have none and become the beacon switch.
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>())
        {
            bool control = false;
            // Any material slot holding screenOff makes the part a control.
            foreach (Material material in renderer.sharedMaterials) if (material == screenOff) control = true;
            if (!control) continue;
            // A mesh collider is only possible with a MeshFilter, and an existing collider is
            // kept.
            if (renderer.GetComponent<Collider>() == null && renderer.GetComponent<MeshFilter>() != null)
                renderer.gameObject.AddComponent<MeshCollider>();
            Interactable interaction = renderer.GetComponent<Interactable>();
            if (interaction == null) interaction = renderer.gameObject.AddComponent<Interactable>();
            interaction.displayName = "Пульт маяка";
            interaction.actionName = "Включить / выключить";
            interaction.allowPickup = false;
            interaction.allowActivate = true;
            interaction.onActivate.AddListener(Toggle);
        }
        ScreenMaterials.Set(root, screenOff, screenOn, beacon != null && beacon.enabled);
    }

    public void Toggle(PlayerInteraction player)
    {
        if (beacon == null) return;
        // The beacon blinks only while its component is enabled; the same flag picks the screen
        // material and the message.
        beacon.enabled = !beacon.enabled;
        GameObject root = transform.root.gameObject;
        ScreenMaterials.Set(root, screenOff, screenOn, beacon.enabled);
        player.ShowMessage(beacon.enabled ? "Маяк включён" : "Маяк выключен");
    }
}
