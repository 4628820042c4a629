// Stand-in for the game's own types (not the game's code): the spectate camera, the players'
// health, energy, battery, upgrades and pocket items, and the local hand that holds a teammate's
// back, under the names HUD Plus looks up for the spectator HUD and the friend health view. The
// start or a test sets them.
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>A networked object's view; the plug-in matches items to players by its id.</summary>
    public partial class PhotonView : MonoBehaviour
    {
        public int ViewID;
    }
}

public partial class PlayerAvatar : MonoBehaviour
{
    /// <summary>The key of this player's rows in the stats tables.</summary>
    public string playerId;
    public float energyCurrent;
    public float energyStart;
    /// <summary>Flashlight battery, 0..100.</summary>
    public float batteryPercent;
    public Photon.Pun.PhotonView photonView;
    /// <summary>The grab point on the player's back that a teammate holds to heal them.</summary>
    public PlayerHealthGrab healthGrab;
}

public partial class PlayerHealthGrab : MonoBehaviour
{
}

/// <summary>The run's stats: per upgrade, how many each player (by playerId) has bought.</summary>
public partial class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> playerUpgradeHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStamina = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeExtraJump = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeLaunch = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeMapPlayerCount = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeSpeed = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStrength = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeRange = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeThrow = new Dictionary<string, int>();

    void Awake() { instance = this; }
}

/// <summary>A pocketable item: equipped in slot inventorySpotIndex of the player whose view id is
/// ownerPlayerId.</summary>
public partial class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;
    public int inventorySpotIndex = -1;
    public int ownerPlayerId;
}

public partial class ItemAttributes : MonoBehaviour
{
    public Item item;
}

/// <summary>An item's description: its name and its inventory icon.</summary>
public partial class Item : ScriptableObject
{
    public string itemName;
    public Sprite icon;
}
