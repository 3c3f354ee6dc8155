using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Engine state is static: every test starts from a reset engine, one at a time.</summary>
public abstract class GameTest
{
    protected GameTest() => Host.Reset();

    /// <summary>Presses a key for one frame, then releases it.</summary>
    protected static void Tap(Key key)
    {
        Host.Press(key);
        Host.Frame();
        Host.Release(key);
        Host.Frame();
    }

    /// <summary>A ground and the active player standing on it at the origin.</summary>
    protected static GameObject StandingPlayer()
    {
        Level.CreateGround(Vector3.zero, new Vector3(200f, 1f, 200f));
        GameObject player = Level.CreatePlayer(Vector3.zero);
        player.SetActive(true);
        Host.Run(0.5f);
        return player;
    }
}
