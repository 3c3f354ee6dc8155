/*
 * Holds the player's repair flags as serialized booleans, and the take and request methods only
 * set them to true. InstallMainBlock is the one step that clears a flag: it consumes the main
 * block and marks the antenna repaired.
 */
using UnityEngine;
[DisallowMultipleComponent]
public sealed class RelayRepairProgress : MonoBehaviour
{
    [SerializeField, InspectorName("Плата управления получена")] private bool controlBoard;
    [SerializeField, InspectorName("Радиомодуль получен")] private bool radioModule;
    [SerializeField, InspectorName("Главный блок получен")] private bool mainBlock;
    [SerializeField, InspectorName("Антенна восстановлена")] private bool antennaRepaired;
    [SerializeField, InspectorName("Спасательный модуль вызван")] private bool rescueRequested;
    public bool HasControlBoard => controlBoard;
    public bool HasRadioModule => radioModule;
    public bool HasMainBlock => mainBlock;
    public bool IsAntennaRepaired => antennaRepaired;
    public bool RescueRequested => rescueRequested;
    public void RequestRescue() { rescueRequested = true; }
    public void TakeControlBoard() { controlBoard = true; }
    public void TakeRadioModule() { radioModule = true; }
    public void TakeMainBlock() { mainBlock = true; }
    public bool InstallMainBlock()
    {
        // Returns false with no change when no block is held or the antenna is already repaired,
        // so a second call does nothing.
        if (!mainBlock || antennaRepaired) return false;
        mainBlock = false;
        antennaRepaired = true;
        return true;
    }
}
