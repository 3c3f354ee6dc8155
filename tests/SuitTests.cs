/*
 * Tracks suit oxygen over time: a slow drain at rest, a faster drain while W is held and a lump
 * cost for a jump. Nothing drains inside the base, and RefillAll returns oxygen to 100.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class SuitTests : GameTest
{
    [Fact]
    public void OxygenDrainsAtRestMoreWhenWalkingNotInsideAndJumpCostsIt()
    {
        GameObject player = StandingPlayer();
        var suit = player.GetComponent<SuitResources>();
        var interaction = player.GetComponent<PlayerInteraction>();

        float before = suit.oxygen.Current;
        Host.Run(10f);
        float idle = before - suit.oxygen.Current;
        // 0.55–0.65 over 10 s is about 0.06 per second at rest.
        Assert.InRange(idle, 0.55f, 0.65f);

        before = suit.oxygen.Current;
        Host.Press(Key.W);
        Host.Run(10f);
        Host.Release(Key.W);
        Assert.InRange(before - suit.oxygen.Current, 3.5f, 3.9f);

        Host.Run(1f);
        before = suit.oxygen.Current;
        Tap(Key.Space);
        Host.Run(0.1f);
        Assert.InRange(before - suit.oxygen.Current, 2f, 2.1f);

        Host.Run(5f);
        interaction.SetInsideBase(true);
        before = suit.oxygen.Current;
        Host.Run(5f);
        Assert.Equal(before, suit.oxygen.Current);

        suit.RefillAll();
        Assert.Equal(100f, suit.oxygen.Current);
    }
}
