/*
 * Puts the player into a temporary non-gameplay mode owned by another behaviour and undoes it
 * later. TryEnter creates a Session, registers it as the only active one and calls Apply, which
 * records and then disables controller, head bob, physics and optionally the HUD. End restores
 * what was recorded and clears the registration. A Paused session only disables controller and
 * head bob and zeroes the time scale. The session ends by itself when its owner is destroyed or
 * inactive, or when this component is disabled.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class PlayerModeController : MonoBehaviour
{
    /// <summary>
    /// Handle kept by the owner; only the registered active session can end, and only once.
    /// </summary>
    public sealed class Session
    {
        private readonly PlayerModeController modes;
        private readonly HeadBob headBob;
        private readonly SuitHUD hud;
        private bool ended;
        private bool controllerWasEnabled;
        private float previousTimeScale;
        private bool wasKinematic;
        private RigidbodyInterpolation previousInterpolation;
        private bool bobWasEnabled;
        private bool hudHidden;
        private bool hudWasEnabled;
        private float hudAlpha;
        private bool crosshairWasActive;
        private Interactable heldItem;
        private Rigidbody heldBody;
        private bool heldWasKinematic;

        internal MonoBehaviour Owner { get; }
        public PlayerMode Mode { get; }
        public FirstPersonController Controller { get; }
        public Rigidbody Body { get; }
        public PlayerInteraction Interaction { get; }
        public Camera Camera { get; }

        internal Session(PlayerModeController modes, MonoBehaviour owner, PlayerMode mode)
        {
            this.modes = modes;
            Owner = owner;
            Mode = mode;
            Controller = modes.GetComponent<FirstPersonController>();
            Body = modes.GetComponent<Rigidbody>();
            Interaction = modes.GetComponent<PlayerInteraction>();
            // Prefers the interaction component's camera, then the controller's.
            Camera = Interaction != null && Interaction.viewCamera != null
                ? Interaction.viewCamera : (Controller != null ? Controller.playerCamera : null);
            headBob = modes.GetComponent<HeadBob>();
            hud = modes.GetComponent<SuitHUD>();
        }

        internal void Apply(bool hideHud)
        {
            // Only components that were enabled are recorded, so End re-enables just those.
            controllerWasEnabled = Controller != null && Controller.enabled;
            bobWasEnabled = headBob != null && headBob.enabled;
            if (controllerWasEnabled) Controller.enabled = false;
            if (bobWasEnabled) headBob.enabled = false;

            // Paused mode freezes time instead of bodies and leaves the HUD alone.
            if (Mode == PlayerMode.Paused)
            {
                previousTimeScale = Time.timeScale;
                Time.timeScale = 0f;
                return;
            }
            Cursor.visible = false;
            if (Body != null)
            {
                wasKinematic = Body.isKinematic;
                previousInterpolation = Body.interpolation;
                // Velocities are cleared only while the body is still dynamic; interpolation is
                // then turned off and the body made kinematic.
                if (!wasKinematic)
                {
                    Body.linearVelocity = Vector3.zero;
                    Body.angularVelocity = Vector3.zero;
                }
                Body.interpolation = RigidbodyInterpolation.None;
                Body.isKinematic = true;
            }
            // The held item is frozen too. Because the controller was disabled first,
            // PlayerInteraction.FixedUpdate returns early and does not drop the now-kinematic
            // item.
            heldItem = Interaction != null ? Interaction.HeldItem : null;
            heldBody = heldItem != null ? heldItem.Body : null;
            if (heldBody != null)
            {
                heldWasKinematic = heldBody.isKinematic;
                if (!heldWasKinematic)
                {
                    heldBody.linearVelocity = Vector3.zero;
                    heldBody.angularVelocity = Vector3.zero;
                }
                heldBody.isKinematic = true;
            }
            hudHidden = hideHud && hud != null;
            if (hudHidden)
            {
                hudWasEnabled = hud.enabled;
                // Alpha and crosshair state are stored for End to put back.
                hudAlpha = hud.hudGroup != null ? hud.hudGroup.alpha : 0f;
                crosshairWasActive = hud.crosshair != null && hud.crosshair.activeSelf;
                hud.enabled = false;
                if (hud.hudGroup != null) hud.hudGroup.alpha = 0f;
                if (hud.crosshair != null) hud.crosshair.SetActive(false);
            }
        }

        /// <summary>
        /// Ignored once ended or when another session is registered, so an old handle cannot undo a
        /// newer session.
        /// </summary>
        public void End()
        {
            if (ended || modes == null || modes.activeSession != this) return;
            ended = true;
            if (Mode == PlayerMode.Paused) Time.timeScale = previousTimeScale;
            else
            {
                // The held body's flag is restored only if the player still holds the same item.
                if (heldBody != null && Interaction != null && Interaction.HeldItem == heldItem)
                    heldBody.isKinematic = heldWasKinematic;
                if (Body != null)
                {
                    Body.isKinematic = wasKinematic;
                    Body.interpolation = previousInterpolation;
                }
                if (hudHidden && hud != null)
                {
                    if (hud.hudGroup != null) hud.hudGroup.alpha = hudAlpha;
                    if (hud.crosshair != null) hud.crosshair.SetActive(crosshairWasActive);
                    hud.enabled = hudWasEnabled;
                }
            }
            // Head bob and controller come back last, after physics and HUD.
            if (bobWasEnabled && headBob != null) headBob.enabled = true;
            if (controllerWasEnabled && Controller != null) Controller.enabled = true;
            modes.activeSession = null;
        }
    }

    private Session activeSession;
    /// <summary>
    /// Gameplay whenever no session is active.
    /// </summary>
    public PlayerMode Mode => activeSession?.Mode ?? PlayerMode.Gameplay;

    /// <summary>
    /// Fails without side effects on a missing or inactive owner, a request for Gameplay, a player
    /// without an enabled PlayerModeController, or an already active session.
    /// </summary>
    public static bool TryEnter(Component player, MonoBehaviour owner, PlayerMode mode, out Session session, bool hideHud = true)
    {
        session = null;
        if (player == null || owner == null || !owner.isActiveAndEnabled || mode == PlayerMode.Gameplay) return false;
        var modes = player.GetComponent<PlayerModeController>();
        if (modes == null || !modes.isActiveAndEnabled || modes.activeSession != null) return false;
        session = new Session(modes, owner, mode);
        modes.activeSession = session;
        session.Apply(hideHud);
        return true;
    }

    /// <summary>
    /// Ends the session once its owner is destroyed or inactive in the hierarchy.
    /// </summary>
    private void LateUpdate()
    {
        if (activeSession != null && (activeSession.Owner == null || !activeSession.Owner.gameObject.activeInHierarchy))
            activeSession.End();
    }

    /// <summary>
    /// Disabling this component restores everything the active session changed.
    /// </summary>
    private void OnDisable()
    {
        activeSession?.End();
    }
}
