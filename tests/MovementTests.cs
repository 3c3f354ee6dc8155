/*
 * Covers walking, jumping, landing, looking, cursor locking, the respawn after a fall, head-bob
 * steps and the jump challenge. Every case starts a player on generated ground and drives it with
 * held keys and mouse deltas over frames. It then reads positions, controller events and Unity's
 * cursor state.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class MovementTests : GameTest
{
    [Fact]
    public void WalksJumpsLandsLooksAndEscapeFreesTheCursor()
    {
        GameObject player = StandingPlayer();
        var controller = player.GetComponent<FirstPersonController>();
        float landing = 0f;
        controller.Landed += speed => landing = speed;
        Assert.True(controller.IsGrounded);

        // One second of walking and half a second to stop must cover 0.8 to 1.1 times walkSpeed
        // along +Z.
        Host.Press(Key.W);
        Host.Run(1f);
        Host.Release(Key.W);
        Host.Run(0.5f);
        Assert.InRange(player.transform.position.z, 0.8f * controller.walkSpeed, 1.1f * controller.walkSpeed);

        float ground = player.transform.position.y, peak = ground;
        Tap(Key.Space);
        // 240 frames are four seconds at the 60 frames per second that Until assumes, long enough
        // to rise, fall and land. The peak must match jumpHeight within −10% and +5%.
        for (int i = 0; i < 240; i++)
        {
            Host.Frame();
            peak = Mathf.Max(peak, player.transform.position.y);
        }
        Assert.InRange(peak - ground, 0.9f * controller.jumpHeight, 1.05f * controller.jumpHeight);
        Assert.InRange(landing, 2f, 2.6f);
        Assert.True(controller.IsGrounded);

        // A huge upward delta must stop at the look limit. Looking up is a negative x angle, so
        // DeltaAngle gives −lookLimit.
        Host.MoveMouse(new Vector2(0f, 2000f));
        Host.Frame();
        Assert.Equal(-controller.lookLimit, Mathf.DeltaAngle(0f, controller.playerCamera.transform.eulerAngles.x), 2);

        // Escape unlocks and shows the cursor, and a click locks it again.
        Tap(Key.Escape);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
        Host.PressMouse();
        Host.Frame();
        Host.ReleaseMouse();
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void FallBelowFallDepthReturnsToSpawn()
    {
        // On the 2 m ground, two seconds of walking reach the edge. The loop ends once the player
        // has been below −30 and is back above −1, at the origin spawn; 600 frames is the limit.
        Level.CreateGround(Vector3.zero, new Vector3(2f, 1f, 2f));
        GameObject player = Level.CreatePlayer(Vector3.zero);
        player.SetActive(true);
        Host.Run(0.5f);
        Host.Press(Key.W);
        Host.Run(2f);
        Host.Release(Key.W);
        float lowest = 0f;
        for (int i = 0; i < 600; i++)
        {
            Host.Frame();
            lowest = Mathf.Min(lowest, player.transform.position.y);
            if (lowest < -30f && player.transform.position.y > -1f) break;
        }
        Assert.True(lowest < -30f);
        Assert.True(Vector3.Distance(Vector3.zero, player.transform.position) < 0.1f);
    }

    [Fact]
    public void WalkingRaisesStepsAndStandingDoesNot()
    {
        GameObject player = StandingPlayer();
        var bob = player.GetComponent<HeadBob>();
        int steps = 0;
        bob.Step += () => steps++;
        // Two seconds of standing give no steps, and three seconds of walking give 3 to 5.
        Host.Run(2f);
        Assert.Equal(0, steps);
        Host.Press(Key.W);
        Host.Run(3f);
        Assert.InRange(steps, 3, 5);
    }

    [Fact]
    public void JumpFromTheStartZonePastTheFlagBeatsTheRecordOnce()
    {
        Level.CreateGround(Vector3.zero, new Vector3(200f, 1f, 200f));
        // The BoxCollider comes with JumpChallenge. It is made a 2 m trigger cube around the spawn
        // while inactive. The flag 4 m ahead sets the record of 4.0 m reported on arrival.
        var zone = new GameObject("Start zone");
        zone.SetActive(false);
        zone.transform.position = new Vector3(0f, 1f, 0f);
        zone.transform.localScale = new Vector3(2f, 2f, 2f);
        var challenge = zone.AddComponent<JumpChallenge>();
        zone.GetComponent<BoxCollider>().isTrigger = true;
        challenge.recordFlag = new GameObject("Flag").transform;
        challenge.recordFlag.position = new Vector3(0f, 0f, 4f);
        int beaten = 0;
        challenge.onRecordBeaten = new UnityEngine.Events.UnityEvent();
        challenge.onRecordBeaten.AddListener(() => beaten++);
        zone.SetActive(true);
        GameObject player = Level.CreatePlayer(Vector3.zero);
        player.SetActive(true);
        var interaction = player.GetComponent<PlayerInteraction>();
        Host.Run(0.5f);
        Assert.Equal("Рекорд: 4.0 м. Прыгните со старта!", interaction.Message);

        // Both jumps pass 4 m and both report a new record, yet onRecordBeaten fires once. Holding
        // S for four seconds brings the player back into the zone.
        for (int jump = 0; jump < 2; jump++)
        {
            Host.Press(Key.W);
            Host.Run(0.2f);
            Tap(Key.Space);
            Host.Run(3.5f);
            Host.Release(Key.W);
            Host.Run(0.5f);
            Assert.True(challenge.LastDistance > 4f);
            Assert.StartsWith("Прыжок: ", interaction.Message);
            Assert.EndsWith(" м — новый рекорд!", interaction.Message);
            Host.Press(Key.S);
            Host.Run(4f);
            Host.Release(Key.S);
            Host.Run(1f);
        }
        Assert.Equal(1, beaten);
    }
}
