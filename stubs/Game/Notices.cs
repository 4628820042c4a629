// Stand-in for the game's types, not the game's code: the kick, the game's list of broken
// players and the shop's cart total, under the names HUD Plus looks up for its notices, arena
// ranking and shop estimate. The start or a test sets them.
using System.Runtime.CompilerServices;
using Photon.Realtime;
using UnityEngine;

/// <summary>The host's kick: the player is closed out of the room.</summary>
public partial class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;

    void Awake() { instance = this; }

    // Kept out of line so that a patch on it is seen by every caller.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KickPlayer(Player player)
    {
        Photon.Pun.PhotonNetwork.CurrentRoom?.Players.Remove(player.ActorNumber);
    }
}

/// <summary>The game's list of broken players, shown while the local player is dead; its texts
/// (a heading, then one line per player) are its children.</summary>
public partial class SpectateList : MonoBehaviour
{
}

public partial class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    /// <summary>The cart's total, in thousands (5 is $5K).</summary>
    public float totalCost;

    void Awake() { instance = this; }
}
