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
    /// <summary>The player is dead.</summary>
    public bool deadSet;
    public PlayerHealth playerHealth;

    // The first avatar made is the local one.
    void Awake() { if (instance == null) instance = this; }
}

public partial class PlayerHealth : MonoBehaviour
{
    public int health;
    public int maxHealth;
}

/// <summary>The camera the local player looks through while dead.</summary>
public partial class SpectateCamera : MonoBehaviour
{
    public enum State { Normal, Head }

    public static SpectateCamera instance;
    /// <summary>The player being watched.</summary>
    public PlayerAvatar player;
    public State currentState;

    void Awake() { instance = this; }
}

public partial class PhysGrabObject : MonoBehaviour
{
}

public partial class StaticGrabObject : MonoBehaviour
{
}

/// <summary>The local player's grabber: what it holds, and what is under the crosshair.</summary>
public partial class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public StaticGrabObject grabbedStaticGrabObject;
    public PhysGrabObject lookedAtPhysGrabObject;

    void Awake() { instance = this; }

    /// <summary>Picks the object up; null lets go.</summary>
    public void Grab(PhysGrabObject o)
    {
        grabbedPhysGrabObject = o;
        grabbed = o != null;
    }

    /// <summary>Takes hold of a fixed grab point (as a teammate's back); null lets go.</summary>
    public void GrabStatic(StaticGrabObject target)
    {
        grabbedStaticGrabObject = target;
        grabbed = target != null;
    }
}
