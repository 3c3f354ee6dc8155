/*
 * Runs the rover battery mission: opening the rover trunk frees its battery, which the player
 * carries to the generator socket and installs to restore base power. Both steps go through
 * airlock.PerformAction with a sound and a callback, and the opened and powered flags make each
 * step happen only once. SetBasePowerVisuals switches screen and lamp materials on objects found
 * by name and toggles the base lights.
 */
using System;
using System.Collections;
using UnityEngine;

public sealed class RoverPowerMission : MonoBehaviour
{
    [InspectorName("Закрытый багажник")] public GameObject baggageClosed;
    [InspectorName("Открытый багажник")] public GameObject baggageOpened;
    [InspectorName("Аккумулятор ровера")] public Interactable roverBattery;
    [InspectorName("Разъём генератора")] public Interactable generatorSocket;
    [InspectorName("Повреждённый аккумулятор")] public GameObject brokenBattery;
    [InspectorName("Аккумулятор панели")] public GameObject installedBattery;
    [InspectorName("Шлюз базы")] public Airlock airlock;
    [InspectorName("Свет базы")] public Light[] baseLights;
    [InspectorName("Экран без питания")] public Material screenOff;
    [InspectorName("Экран с питанием")] public Material screenOn;
    [InspectorName("Лампа без питания")] public Material lampOff;
    [InspectorName("Лампа с питанием")] public Material lampOn;
    [InspectorName("Звук открытия багажника")] public AudioClip openSound;
    [InspectorName("Звук установки аккумулятора")] public AudioClip installSound;
    [InspectorName("Подсказка о следах")] public LookAtHint tracksHint;
    [InspectorName("Включение базы")] public BasePowerSequence powerSequence;
    bool opened, powered;

    void Start()
    {
        // Without an assigned broken battery, a direct child named Accum_Deform is used instead.
        if (brokenBattery == null)
        {
            var fallback = transform.Find("Accum_Deform");
            if (fallback != null) brokenBattery = fallback.gameObject;
        }
        if (generatorSocket != null)
            generatorSocket.ActionNameOverride = GetGeneratorAction;
        // The screens and lights start out matching the airlock's initial power state.
        SetBasePowerVisuals(airlock != null && airlock.powerOn);
    }

    public void SetBasePowerVisuals(bool active)
    {
        // Scans every Transform in the loaded scenes, inactive ones included, on each call.
        // Screens switch on all five named objects, while lamps switch only on Base and
        // Base_Inside.
        foreach (var t in FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (t.name == "Base" || t.name == "Base_Inside" || t.name == "Solar Farm" || t.name == "SolarGenerator" || t.name == "Generator")
                ScreenMaterials.Set(t.gameObject, screenOff, screenOn, active);
            if (t.name == "Base" || t.name == "Base_Inside")
                ScreenMaterials.Set(t.gameObject, lampOff, lampOn, active);
        }
        foreach (var light in baseLights)
            if (light != null) light.enabled = active;
    }

    public void OpenBaggage(PlayerInteraction actor)
    {
        if (opened || airlock == null) return;
        // The trunk state changes inside the callback handed to PerformAction, not immediately.
        airlock.PerformAction(actor, openSound, () =>
        {
            opened = true;
            baggageOpened.SetActive(true);
            baggageClosed.SetActive(false);
            // Making the battery's body non-kinematic lets physics act on it once the trunk is
            // open.
            roverBattery.Body.isKinematic = false;
            actor.ShowMessage("Багажник открыт");
        });
    }

    private bool HasRoverBattery(PlayerInteraction actor)
    {
        return actor != null && roverBattery != null && actor.HeldItem == roverBattery;
    }

    private string GetGeneratorAction(PlayerInteraction actor)
    {
        if (!HasRoverBattery(actor))
            return "Исследовать";
        return "Установить";
    }

    public void InstallBattery(PlayerInteraction actor)
    {
        if (powered || airlock == null || actor == null) return;
        if (!HasRoverBattery(actor))
        {
            // Without the rover battery, the tracks hint is shown if Show reports true; otherwise
            // a message explains what is needed.
            if (tracksHint != null && tracksHint.Show(actor)) return;
            actor.ShowMessage("Аккумулятор неработоспособен — нужен исправный из ровера");
            return;
        }
        airlock.PerformAction(actor, installSound, () =>
        {
            // Releases the held battery before it is hidden or repositioned below.
            actor.DropItem(false);
            if (brokenBattery != null) brokenBattery.SetActive(false);
            // Three outcomes: a dedicated installed model replaces the carried battery; otherwise
            // the carried battery freezes its physics and takes the broken battery's place and
            // scale under the same parent; with neither object, the battery is only hidden.
            if (installedBattery != null)
            {
                roverBattery.gameObject.SetActive(false);
                installedBattery.SetActive(true);
            }
            else if (brokenBattery != null)
            {
                roverBattery.enabled = false;
                if (roverBattery.Body != null) { roverBattery.Body.isKinematic = true; roverBattery.Body.linearVelocity = Vector3.zero; roverBattery.Body.angularVelocity = Vector3.zero; }
                roverBattery.transform.SetParent(brokenBattery.transform.parent, true);
                roverBattery.transform.localPosition = brokenBattery.transform.localPosition;
                roverBattery.transform.localRotation = brokenBattery.transform.localRotation;
                roverBattery.transform.localScale = brokenBattery.transform.localScale;
            }
            else
            {
                roverBattery.gameObject.SetActive(false);
            }
            powered = true;
            // The socket can no longer be activated once power is restored.
            if (generatorSocket != null) generatorSocket.allowActivate = false;
            // Without a power sequence, power and visuals switch on right here. Otherwise the
            // final argument gives PerformAction a factory that starts powerSequence.Play(actor),
            // and null is passed when there is no sequence.
            if (powerSequence == null)
            {
                airlock.SetPower(true); SetBasePowerVisuals(true); actor.ShowMessage("Питание базы восстановлено");
            }
        }, powerSequence != null ? () => powerSequence.Play(actor) : (Func<IEnumerator>)null);
    }
}
