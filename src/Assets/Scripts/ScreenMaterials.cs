/*
 * Swaps materials on every renderer under root, inactive ones included. Each slot that holds
 * either off or on is set to the material chosen by active, and all other slots are left alone.
 */
using UnityEngine;

/// <summary>Переключение материала вывода по материалам в дочерних мешах.</summary>
public static class ScreenMaterials
{
    public static void Set(GameObject root, Material off, Material on, bool active)
    {
        if (root == null || off == null || on == null) return;
        foreach (Renderer target in root.GetComponentsInChildren<Renderer>(true))
        {
            Material[] materials = target.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] == off || materials[i] == on)
                {
                    materials[i] = active ? on : off;
                    changed = true;
                }
            }
            // The array is assigned back only when a slot changed, because that assignment is what
            // applies the swap to the renderer.
            if (changed) target.sharedMaterials = materials;
        }
    }
}
