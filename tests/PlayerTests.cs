/*
 * Checks PlayerModeController sessions. A cutscene freezes the body, disables the controller and
 * hides the HUD until End. A pause stops time. A session also ends when its owner is deactivated.
 * TryEnter hands out the session, and its End returns the player to gameplay.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class PlayerTests : GameTest
{
    [Fact]
    public void CutsceneSessionFreezesAndHidesUntilEndAndPauseStopsTime()
    {
        GameObject player = StandingPlayer();
        var owner = new GameObject("Owner").AddComponent<Airlock>();
        var hud = player.GetComponent<SuitHUD>();
        var body = player.GetComponent<Rigidbody>();

        Assert.True(PlayerModeController.TryEnter(player.transform, owner, PlayerMode.Cutscene, out var session));
        // While the cutscene runs, a second request is refused, even from the same owner.
        Assert.False(PlayerModeController.TryEnter(player.transform, owner, PlayerMode.Paused, out _));
        Vector3 start = player.transform.position;
        // W is held throughout. It moves nothing during the cutscene, but after End the same held
        // key carries the player over 1 m in a second.
        Host.Press(Key.W);
        Host.Run(1f);
        Assert.Equal(PlayerMode.Cutscene, player.GetComponent<PlayerModeController>().Mode);
        Assert.True(body.isKinematic);
        Assert.False(player.GetComponent<FirstPersonController>().enabled);
        Assert.Equal(0f, hud.hudGroup.alpha);
        Assert.False(hud.crosshair.activeSelf);
        Assert.True(Vector3.Distance(start, player.transform.position) < 0.01f);

        session.End();
        Host.Run(1f);
        Assert.False(body.isKinematic);
        Assert.Equal(1f, hud.hudGroup.alpha);
        Assert.True(hud.crosshair.activeSelf);
        Assert.True(Vector3.Distance(start, player.transform.position) > 1f);
        Host.Release(Key.W);

        Assert.True(PlayerModeController.TryEnter(player.transform, owner, PlayerMode.Paused, out var pause));
        // Pausing sets the time scale to 0, and End puts it back to 1 and to gameplay.
        Assert.Equal(0f, Time.timeScale);
        pause.End();
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(PlayerMode.Gameplay, player.GetComponent<PlayerModeController>().Mode);
    }

    [Fact]
    public void SessionEndsWhenItsOwnerIsDeactivated()
    {
        GameObject player = StandingPlayer();
        var owner = new GameObject("Owner").AddComponent<Airlock>();
        Assert.True(PlayerModeController.TryEnter(player.transform, owner, PlayerMode.Cutscene, out _));
        // Deactivating the owner ends its session within one frame and enables the controller
        // again.
        owner.gameObject.SetActive(false);
        Host.Frame();
        Assert.Equal(PlayerMode.Gameplay, player.GetComponent<PlayerModeController>().Mode);
        Assert.True(player.GetComponent<FirstPersonController>().enabled);
    }
}
