// Stand-in for the game's own types (not the game's code): the menus (pages, buttons, the menu
// manager), the run manager and Photon's room, players and connection, under the names HUD Plus
// looks up by reflection, with the members its lobby and menu parts read. Tests set them.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Events;

/// <summary>The menu pages the menu manager can open.</summary>
public enum MenuPageIndex { Esc, Lobby, ServerList }

public partial class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    /// <summary>The page shown now; null when no menu is open.</summary>
    public MonoBehaviour currentMenuPage;
    /// <summary>The page kept for each index (inactive); PageOpen shows a fresh copy of it.</summary>
    public readonly Dictionary<MenuPageIndex, MonoBehaviour> pages = new Dictionary<MenuPageIndex, MonoBehaviour>();

    void Awake() { instance = this; }

    /// <summary>Closes the page shown now and opens a fresh copy of the one kept for the index; null when none is kept.</summary>
    public MonoBehaviour PageOpen(MenuPageIndex menuPageIndex)
    {
        if (!pages.TryGetValue(menuPageIndex, out var kept) || kept == null) return null;
        PageCloseAll();
        var page = Instantiate(kept, kept.transform.parent);
        page.gameObject.SetActive(true);
        currentMenuPage = page;
        return page;
    }

    /// <summary>Closes (destroys) the page shown now.</summary>
    public void PageCloseAll()
    {
        if (currentMenuPage != null) Destroy(currentMenuPage.gameObject);
        currentMenuPage = null;
    }
}

/// <summary>A button of the game's menus: a click fires onClick.</summary>
public partial class MenuButton : MonoBehaviour
{
    public UnityEvent onClick = new UnityEvent();
}

/// <summary>The pause menu (ESC).</summary>
public partial class MenuPageEsc : MonoBehaviour
{
    /// <summary>CONTINUE: the pause menu closes.</summary>
    public void ButtonEventContinue()
    {
        var mm = MenuManager.instance;
        if (mm != null && mm.currentMenuPage == this) mm.PageCloseAll();
        else Destroy(gameObject);
    }
}

/// <summary>The lobby page, with the list of the room's players.</summary>
public partial class MenuPageLobby : MonoBehaviour
{
}

/// <summary>The list of rooms to join, found by this type; it has no method to ask for the rooms again.</summary>
public partial class MenuPageServerList : MonoBehaviour
{
}

/// <summary>A server list that asks for the rooms when it opens and on GetServerList.</summary>
public class RefreshingServerList : MenuPageServerList
{
    /// <summary>How many times this page asked for the list of rooms.</summary>
    public int listRequests;

    void Start() { GetServerList(); }

    public void GetServerList() { listRequests++; }
}

public partial class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;

    public enum ChangeLevelType { Normal, LobbyMenu, Arena }

    void Awake() { instance = this; }

    /// <summary>
    /// To the lobby menu or the arena when asked; a normal change goes to the next level, or to
    /// the arena when the level failed.
    /// </summary>
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (_changeLevelType == ChangeLevelType.LobbyMenu) { SemiFunc.Run = "LobbyMenu"; return; }
        if (_changeLevelType == ChangeLevelType.Arena || _levelFailed) { SemiFunc.Run = "Arena"; return; }
        if (_completedLevel) levelsCompleted++;
        SemiFunc.Run = "Level";
    }

    /// <summary>The run starts over: no level completed.</summary>
    public void ResetProgress() { levelsCompleted = 0; }
}

namespace Photon.Realtime
{
    public enum ClientState { Disconnected, ConnectedToMasterServer, JoinedLobby, Joined }

    public partial class Player
    {
        public int ActorNumber;
        public string NickName;

        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
    }

    public partial class Room
    {
        public string Name;
        public byte MaxPlayers = 6;
        public Hashtable CustomProperties = new Hashtable();
        public int MasterClientId;
        public readonly Dictionary<int, Player> Players = new Dictionary<int, Player>();

        public Room(string name) { Name = name; }

        public int PlayerCount => Players.Count;
    }
}

namespace Photon.Pun
{
    /// <summary>The connection and the room joined. Its state is static: tests set it and clear it.</summary>
    public static partial class PhotonNetwork
    {
        public static Room CurrentRoom;
        public static Player LocalPlayer;
        public static ClientState NetworkClientState;
        public static int CountOfRooms;

        /// <summary>The room's players by actor number.</summary>
        public static Player[] PlayerList => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();

        public static Player MasterClient => CurrentRoom != null && CurrentRoom.Players.TryGetValue(CurrentRoom.MasterClientId, out var p) ? p : null;

        /// <summary>A game without a room (single player) is its own host.</summary>
        public static bool IsMasterClient => CurrentRoom == null || (LocalPlayer != null && MasterClient == LocalPlayer);

        public static string NickName => LocalPlayer != null ? LocalPlayer.NickName : "";

        public static bool IsConnectedAndReady => NetworkClientState != ClientState.Disconnected;

        public static bool InLobby => NetworkClientState == ClientState.JoinedLobby;

        public static bool JoinLobby()
        {
            if (NetworkClientState != ClientState.ConnectedToMasterServer) return false;
            NetworkClientState = ClientState.JoinedLobby;
            return true;
        }

        public static bool LeaveLobby()
        {
            if (!InLobby) return false;
            NetworkClientState = ClientState.ConnectedToMasterServer;
            return true;
        }
    }
}
