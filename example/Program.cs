using System;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

/// <summary>
/// Loads the level and plays it from typed lines, as the Unity player would with a keyboard and mouse:
///   E, F, G, T, Space, Escape …  press that key for one frame
///   hold W 1.5                  hold a key for that many seconds
///   look 90 0                   move the mouse until the view has turned that many degrees (right, up)
///   click                       click the left mouse button
///   wait 2                      run two seconds of frames
/// After each line it prints the HUD texts that changed, a cutscene's line over the screen, the pause menu
/// showing or hiding, and the player's position.
/// </summary>
public static class Program
{
    static SuitHUD hud;
    static PauseMenu pauseMenu;
    static string shownLine = "";
    static bool shownPause;
    static readonly string[] shown = { "", "", "", "", "", "" };
    static readonly string[] labels = { "message", "action", "focus", "carried", "energy", "oxygen" };

    public static void Main()
    {
        Host.Reset();
        Host.AddScene(Level.ScenePath, Level.Build);
        SceneManager.LoadScene("Level");
        Host.Frame();
        hud = UnityEngine.Object.FindFirstObjectByType<SuitHUD>();
        var controller = hud.GetComponent<FirstPersonController>();
        pauseMenu = hud.GetComponent<PauseMenu>();
        Step(1f);
        Report();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith('#')) continue;
            Console.WriteLine("> " + line.Trim());
            switch (words[0].ToLowerInvariant())
            {
                case "wait":
                    Step(Number(words, 1, 1f));
                    break;
                case "look":
                    Look(Number(words, 1, 0f), Number(words, 2, 0f), controller);
                    break;
                case "click":
                    Host.PressMouse();
                    Step(0f);
                    Host.ReleaseMouse();
                    Step(0f);
                    break;
                case "hold" when words.Length > 1 && Enum.TryParse(words[1], true, out Key held):
                    Host.Press(held);
                    Step(Number(words, 2, 1f));
                    Host.Release(held);
                    Step(0f);
                    break;
                default:
                    if (!Enum.TryParse(words[0], true, out Key key))
                    {
                        Console.WriteLine("unknown: " + words[0]);
                        continue;
                    }
                    Host.Press(key);
                    Step(0f);
                    Host.Release(key);
                    Step(0f);
                    break;
            }
            Report();
        }
    }

    /// <summary>Moves the mouse a little each frame until the view has turned by the given degrees (a load slows it).</summary>
    static void Look(float right, float up, FirstPersonController controller)
    {
        Transform view = controller.playerCamera.transform;
        float yaw = view.eulerAngles.y + right, pitch = Mathf.DeltaAngle(0f, view.eulerAngles.x) - up;
        for (int frame = 0; frame < 600; frame++)
        {
            float turn = Mathf.DeltaAngle(view.eulerAngles.y, yaw), tilt = Mathf.DeltaAngle(0f, view.eulerAngles.x) - pitch;
            if (Mathf.Abs(turn) < 0.5f && Mathf.Abs(tilt) < 0.5f) break;
            Host.MoveMouse(new Vector2(Mathf.Clamp(turn, -2f, 2f), Mathf.Clamp(tilt, -2f, 2f)) / controller.mouseSensitivity);
            Step(0f);
        }
    }

    static float Number(string[] words, int index, float fallback) =>
        words.Length > index && float.TryParse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : fallback;

    /// <summary>Runs frames for the given seconds (at least one), printing each HUD text, the cutscene line and
    /// the pause menu when they change.</summary>
    static void Step(float seconds)
    {
        float elapsed = 0f;
        do
        {
            Host.Frame();
            elapsed += 1f / 60f;
            TMPro.TMP_Text[] texts = { hud.messageLabel, hud.actionLabel, hud.focusLabel, hud.carriedLabel, hud.energyLabel, hud.oxygenLabel };
            for (int i = 0; i < texts.Length; i++)
            {
                string text = Regex.Replace(texts[i].text, "<[^>]+>", "");
                if (text == shown[i]) continue;
                shown[i] = text;
                if (i < 4) Console.WriteLine("  " + labels[i] + ": " + text);
            }
            string line = CutsceneLine();
            if (line != shownLine)
            {
                shownLine = line;
                Console.WriteLine(("  line: " + line).TrimEnd());
            }
            if (pauseMenu.panel.activeSelf != shownPause)
            {
                shownPause = pauseMenu.panel.activeSelf;
                Console.WriteLine("  pause menu: " + (shownPause ? "shown" : "hidden"));
            }
        } while (elapsed < seconds - 1e-4f);
    }

    /// <summary>The line a cutscene shows over the screen through CutsceneMessageOverlay, or "" when none shows.</summary>
    static string CutsceneLine()
    {
        foreach (var text in UnityEngine.Object.FindObjectsByType<TMPro.TextMeshProUGUI>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            if (text.name == "Текст реплики") return Regex.Replace(text.text, "<[^>]+>", "");
        return "";
    }

    static void Report()
    {
        Vector3 position = hud.transform.position;
        Console.WriteLine("  energy " + shown[4] + ", oxygen " + shown[5] + ", position (" + Metres(position.x) + ", " + Metres(position.y) + ", " + Metres(position.z) + ")");
    }

    static string Metres(float value) => (Mathf.Abs(value) < 0.05f ? 0f : value).ToString("0.0", CultureInfo.InvariantCulture);
}
