using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Engine state is static: every test starts from a reset engine, one at a time.</summary>
public abstract class GameTest
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts from a freshly reset Host.
    /// The assembly attribute above keeps tests from running side by side on the shared static
    /// engine.
    /// </summary>
    protected GameTest() => Host.Reset();

    /// <summary>Presses a key for one frame, then releases it.</summary>
    protected static void Tap(Key key)
    {
        Host.Press(key);
        Host.Frame();
        Host.Release(key);
        Host.Frame();
    }

    /// <summary>Holds a key for the given seconds, then releases it.</summary>
    protected static void Hold(Key key, float seconds)
    {
        Host.Press(key);
        Host.Run(seconds);
        Host.Release(key);
        Host.Frame();
    }

    /// <summary>Moves the mouse a little each frame until the view points at the point (a load slows it).</summary>
    protected static void Aim(Vector3 point)
    {
        var controller = UnityEngine.Object.FindFirstObjectByType<FirstPersonController>();
        Transform view = controller.playerCamera.transform;
        // Gives up after 600 frames without failing. Callers then assert on what the view is
        // focused on.
        for (int frame = 0; frame < 600; frame++)
        {
            Vector3 wanted = Quaternion.LookRotation(point - view.position).eulerAngles;
            float turn = Mathf.DeltaAngle(view.eulerAngles.y, wanted.y), tilt = Mathf.DeltaAngle(view.eulerAngles.x, wanted.x);
            if (Mathf.Abs(turn) < 0.3f && Mathf.Abs(tilt) < 0.3f) break;
            // Turns at most 2 degrees per frame on each axis. Dividing by mouseSensitivity turns
            // degrees into mouse units. Tilt is negated because positive mouse Y lowers the x
            // angle, which means looking up.
            Host.MoveMouse(new Vector2(Mathf.Clamp(turn, -2f, 2f), -Mathf.Clamp(tilt, -2f, 2f)) / controller.mouseSensitivity);
            Host.Frame();
        }
        // One more frame after the last move.
        Host.Frame();
    }

    /// <summary>Runs frames until the condition holds; fails the test when the seconds are up first.</summary>
    protected static void Until(Func<bool> condition, float seconds)
    {
        // Counts time at 1/60 s per frame, so 2 seconds allows 120 frames. When the condition
        // already holds, no frame runs at all.
        for (float time = 0f; !condition(); time += 1f / 60f)
        {
            Assert.True(time < seconds, "timed out");
            Host.Frame();
        }
    }

    /// <summary>The cutscene line shown over the screen through the overlay, or null while none shows.</summary>
    protected static string Line() => UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None)
        .FirstOrDefault(text => text.name == "Текст реплики")?.text;

    /// <summary>The darkest fade drawn with PlayerCutscene.DrawBlackout in the last frame.</summary>
    protected static float Blackout() => GUI.drawCalls.Select(call => call.color.a).DefaultIfEmpty(0f).Max();

    /// <summary>
    /// A null clip matches any clip. Returns null when no source matches.
    /// </summary>
    protected static AudioSource Source(string name, string clip = null) =>
        Array.Find(UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None),
            s => s.name == name && (clip == null || s.clip != null && s.clip.name == clip));

    /// <summary>A ground and the active player standing on it at the origin.</summary>
    protected static GameObject StandingPlayer()
    {
        Level.CreateGround(Vector3.zero, new Vector3(200f, 1f, 200f));
        GameObject player = Level.CreatePlayer(Vector3.zero);
        player.SetActive(true);
        // Half a second lets the player settle onto the ground before the test starts.
        Host.Run(0.5f);
        return player;
    }
}
