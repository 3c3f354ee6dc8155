/// <summary>
/// Names four player states: normal gameplay, cutscene, minigame and paused.
/// </summary>
public enum PlayerMode { Gameplay, Cutscene, Minigame, Paused }
