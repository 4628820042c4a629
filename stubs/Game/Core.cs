// Stand-in for the game's own types (not the game's code): the run state, the local player and
// the HUD canvas, under the names HUD Plus looks up by reflection. The start or a test sets them.
// Every type is partial so that each job's file can add the members it reads.
using UnityEngine;

/// <summary>What the run is now: "Level", "Shop", "Lobby", "LobbyMenu", "Arena" or "MainMenu".</summary>
public static partial class SemiFunc
{
    public static string Run = "Level";

    public static bool RunIsLevel() => Run == "Level";
    public static bool RunIsShop() => Run == "Shop";
    public static bool RunIsLobbyMenu() => Run == "LobbyMenu";
    public static bool RunIsArena() => Run == "Arena";
}

/// <summary>The game's HUD canvas marker; the plug-in hangs its overlay on its root canvas.</summary>
public partial class HUDCanvas : MonoBehaviour
{
}

public partial class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    void Awake() { Instance = this; }
}

public partial class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player.</summary>
    public static PlayerAvatar instance;
    public string playerName;

    void Awake() { instance = this; }
}
