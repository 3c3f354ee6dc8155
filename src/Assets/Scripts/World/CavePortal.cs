/*
 * Sends the activating player into or out of the cave through the CaveTransition given by
 * Configure; before Configure, Activate does nothing.
 */
using UnityEngine;

/// <summary>
/// Плита-переход: переносит игрока в пещеру или обратно
/// через общий контроллер перехода.
/// </summary>
public sealed class CavePortal : MonoBehaviour
{
    [InspectorName("Переход в пещеру")]
    public bool entering = true;

    CaveTransition transition;

    public void Configure(CaveTransition controller, bool goesInside)
    {
        transition = controller;
        entering = goesInside;
        Interactable interaction;
        if (TryGetComponent(out interaction))
            interaction.showActivationMessage = false;
    }

    public void Activate(PlayerInteraction player)
    {
        if (transition != null)
            transition.Travel(player, entering);
    }
}
