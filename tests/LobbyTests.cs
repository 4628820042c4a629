/*
 * Tests the lobby and menu additions by setting Photon's static room state and building menu pages
 * in code, then finding the objects named RepoHudPlus… beneath those pages. JoinRoom fills the
 * room, the local player and the client state; Page, Box, Label and Button build 1920 × 1080 menu
 * canvases with captioned buttons that can be found by caption. World turns any RectTransform into
 * a world-space Rect, so placement checks can compare edges and centres of objects under different
 * parents. Dispose runs after every test and resets the static Photon values, so no room carries
 * over into the next test.
 */
using System;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Xunit;

namespace RepoHudPlus.Tests
{
    /// <summary>The lobby and the menus: room info, [HOST], REFRESH, pause-menu info, the LOBBY button.</summary>
    public class LobbyTests : IDisposable
    {
        /// <summary>
        /// The rich-text suffix expected on the host's row; GetParsedText drops the colour tags and
        /// leaves " [HOST]".
        /// </summary>
        const string Tag = " <color=#B8541A>[HOST]</color>";

        // Photon's state is static: each test leaves none behind.
        public void Dispose()
        {
            PhotonNetwork.CurrentRoom = null;
            PhotonNetwork.LocalPlayer = null;
            PhotonNetwork.NetworkClientState = ClientState.Disconnected;
            PhotonNetwork.CountOfRooms = 0;
        }

        /// <summary>A room of these players (the first is the local one; actor numbers from 1) led by host.</summary>
        static Room JoinRoom(string name, string host, params string[] names)
        {
            var room = new Room(name);
            for (int i = 0; i < names.Length; i++) room.Players[i + 1] = new Player(i + 1, names[i]);
            // IndexOf gives −1 for a host not in names, which makes MasterClientId 0, an actor
            // number no player has.
            room.MasterClientId = Array.IndexOf(names, host) + 1;
            PhotonNetwork.CurrentRoom = room;
            // The first name is always the local player.
            PhotonNetwork.LocalPlayer = room.Players[1];
            PhotonNetwork.NetworkClientState = ClientState.Joined;
            return room;
        }

        /// <summary>A menu page filling an overlay canvas of its own (1920 x 1080).</summary>
        static T Page<T>(string name, bool active = true) where T : Component
        {
            // Every page gets a canvas of its own, so pages built in one test never share a
            // parent.
            var canvas = new GameObject("Menu Canvas", typeof(RectTransform));
            canvas.AddComponent<Canvas>();
            var go = new GameObject(name, typeof(RectTransform));
            // The active flag is set before the component is added, so an inactive page gets its
            // component while inactive.
            go.SetActive(active);
            var rt = (RectTransform)go.transform;
            rt.SetParent(canvas.transform, false);
            // Anchors stretched from 0 to 1 with zero offsets make the page fill its canvas.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            return go.AddComponent<T>();
        }

        static RectTransform Box(Transform parent, string name, Vector2 pos)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            rt.anchoredPosition = pos;
            // Every box is 300 × 50 wherever it sits.
            rt.sizeDelta = new Vector2(300f, 50f);
            return rt;
        }

        static TextMeshProUGUI Label(Transform parent, string name, string text, Vector2 pos)
        {
            var t = Box(parent, name, pos).gameObject.AddComponent<TextMeshProUGUI>();
            t.fontSize = 30f;
            t.text = text;
            return t;
        }

        static MenuButton Button(Component page, string caption, Vector2 pos)
        {
            var b = Box(page.transform, caption, pos);
            // The caption is both the button's object name and its child label, so tests find
            // buttons with transform.Find(caption).
            Label(b, "Text", caption, Vector2.zero);
            return b.gameObject.AddComponent<MenuButton>();
        }

        static Rect World(Component c)
        {
            var k = new Vector3[4];
            ((RectTransform)c.transform).GetWorldCorners(k);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so k[0] and
            // k[2] are opposite corners, giving the origin and size.
            return new Rect(k[0].x, k[0].y, k[2].x - k[0].x, k[2].y - k[0].y);
        }

        static TMP_Text Text(Component under, string path) => under.transform.Find(path).GetComponent<TMP_Text>();

        /// <summary>The lobby page: its title and one row per player on the left half.</summary>
        static TextMeshProUGUI[] Lobby(params string[] names)
        {
            var page = Page<MenuPageLobby>("Menu Page Lobby");
            Label(page.transform, "Title", "LOBBY", new Vector2(-500f, 400f));
            // One "Player Listed Lobby" box per name, each 60 lower than the last, starting at y
            // 250; the returned labels are the Name texts inside those boxes.
            return names.Select((n, i) => Label(Box(page.transform, "Player Listed Lobby", new Vector2(-500f, 250f - 60f * i)), "Name", n, Vector2.zero)).ToArray();
        }

        [Fact]
        public void LobbyShowsPlayerCountAndRoomNameRightOfTheListAndTagsTheHost()
        {
            Host.Start(run: "LobbyMenu");
            Host.Scene("Ana");
            JoinRoom("Friday Heist", "Bruno", "Ana", "Bruno", "Carla");
            var rows = Lobby("Ana", "Bruno", "Carla");
            Host.Frames(60);

            var page = UnityEngine.Object.FindObjectOfType<MenuPageLobby>();
            var players = Text(page, "RepoHudPlusLobbyInfo/Players");
            var room = Text(page, "RepoHudPlusLobbyInfo/Room");
            // No MaxPlayers is set here, and the test expects 6 as the limit.
            Assert.Equal("Players: 3/6", players.text);
            Assert.Equal("FRIDAY HEIST", room.text);
            Assert.True(room.gameObject.activeInHierarchy);
            // rows[0].transform.parent is the first row's box, so the info has to start to the
            // right of the whole row, not just its text.
            Assert.True(World(players).xMin > World(rows[0].transform.parent).xMax);
            Assert.True(World(players).center.y > World(room).center.y);

            Assert.Equal("Bruno" + Tag, rows[1].text);
            Assert.Equal("Bruno [HOST]", rows[1].GetParsedText());
            Assert.Equal("Ana", rows[0].text);
            Assert.Equal("Carla", rows[2].text);
        }

        [Fact]
        public void RoomInfoHidesIdNamesTakesTheServerNameScaleAndOffsetsAndOnlyShowsInTheLobbyWhenOn()
        {
            Host.Start("[Lobby]\nRoomInfoScale = 2\nRoomInfoOffsetX = 100\nRoomInfoOffsetY = 50\n", run: "LobbyMenu");
            Host.Scene("Ana");
            // A room named only with digits, whose name line is expected to be hidden.
            var r = JoinRoom("83920174", "Ana", "Ana", "Bruno");
            Lobby("Ana", "Bruno");
            Host.Frames(40);
            var page = UnityEngine.Object.FindObjectOfType<MenuPageLobby>();
            var players = Text(page, "RepoHudPlusLobbyInfo/Players");
            Assert.Equal("Players: 2/6", players.text);
            Assert.False(Text(page, "RepoHudPlusLobbyInfo/Room").gameObject.activeSelf);
            // 1080 × 0.046 × 2 = 99.36: the font size scales with screen height and RoomInfoScale.
            Assert.Equal(1080f * 0.046f * 2f, players.fontSize, 2);
            // OffsetY 50 moves the block up, which shows as −50 in anchored y.
            Assert.Equal(new Vector2(100f, -50f), players.rectTransform.anchoredPosition);

            // The name the host gave the server, stored with the room, wins over the id.
            r.CustomProperties["server_name"] = "Night Shift";
            r.MaxPlayers = 10;
            Host.Frames(40);
            Assert.Equal("NIGHT SHIFT", Text(page, "RepoHudPlusLobbyInfo/Room").text);
            Assert.Equal("Players: 2/10", players.text);

            var wrap = page.transform.Find("RepoHudPlusLobbyInfo").gameObject;
            // Leaving the lobby menu hides the info, and returning brings it back.
            SemiFunc.Run = "Level";
            Host.Frames(40);
            Assert.False(wrap.activeSelf);
            SemiFunc.Run = "LobbyMenu";
            Host.Frames(40);
            Assert.True(wrap.activeSelf);
            Plugin.LobbyInfoEnabled.Value = false;
            Host.Frames(40);
            Assert.False(wrap.activeSelf);
        }

        [Fact]
        public void HostTagFollowsTheHostComesBackWhenTheGameRewritesTheNameAndGoesWithOnePlayerOrTheSettingOff()
        {
            Host.Start(run: "LobbyMenu");
            Host.Scene("Ana");
            var room = JoinRoom("Friday Heist", "Bruno", "Ana", "Bruno", "Carla");
            var rows = Lobby("Ana", "Bruno", "Carla");
            Host.Frames(40);
            Assert.Equal("Bruno" + Tag, rows[1].text);

            // Making actor 3 the master moves the tag from the second row to the third.
            room.MasterClientId = 3;
            Host.Frames(40);
            Assert.Equal("Bruno", rows[1].text);
            Assert.Equal("Carla" + Tag, rows[2].text);

            // The game writes the name again: the tag is back on the next frame, not the next scan.
            rows[2].text = "Carla";
            Host.Frames(1);
            Assert.Equal("Carla" + Tag, rows[2].text);

            Plugin.HostEnabled.Value = false;
            Host.Frames(40);
            Assert.Equal("Carla", rows[2].text);
            Plugin.HostEnabled.Value = true;
            Host.Frames(40);
            Assert.Equal("Carla" + Tag, rows[2].text);

            // Only actor 3 is left, and with one player the tag is dropped.
            room.Players.Remove(1);
            room.Players.Remove(2);
            Host.Frames(40);
            Assert.Equal("Carla", rows[2].text);
        }

        /// <summary>The server list: BACK and CREATE NEW on its bottom row.</summary>
        static T ServerList<T>(bool active = true) where T : MenuPageServerList
        {
            var page = Page<T>("Menu Page Server List", active);
            // BACK and CREATE NEW sit at opposite ends of the same row, y −450, leaving the gap
            // the refresh button goes into.
            Button(page, "BACK", new Vector2(-600f, -450f));
            Button(page, "CREATE NEW", new Vector2(600f, -450f));
            return page;
        }

        /// <summary>
        /// ?. returns null when no refresh button exists, so tests can check that the button is
        /// gone.
        /// </summary>
        static MenuButton Refresh(Component page) => page.transform.Find("RepoHudPlusRefresh")?.GetComponent<MenuButton>();

        [Fact]
        public void ServerListGetsARefreshButtonBetweenBackAndCreateNewThatAsksThePageForTheRooms()
        {
            Host.Start(run: "MainMenu");
            Host.Scene();
            var page = ServerList<RefreshingServerList>();
            int created = 0;
            // Counts CREATE NEW clicks so the test can show a refresh click never reaches it.
            page.transform.Find("CREATE NEW").GetComponent<MenuButton>().onClick.AddPersistentListener(() => created++);
            Host.Frames(10);

            var refresh = Refresh(page);
            Assert.NotNull(refresh);
            Assert.Equal("REFRESH", refresh.GetComponentInChildren<TMP_Text>().text);
            Rect box = World(refresh), back = World(page.transform.Find("BACK")), create = World(page.transform.Find("CREATE NEW"));
            // The button's centre must be midway between BACK's right edge and CREATE NEW's left
            // edge, on the same height.
            Assert.Equal((back.xMax + create.xMin) / 2f, box.center.x, 1);
            Assert.Equal(back.center.y, box.center.y, 1);
            Assert.True(box.xMin > back.xMax && box.xMax < create.xMin);

            // Zeroed first, so only the click is counted.
            page.listRequests = 0;
            refresh.onClick.Invoke();
            Assert.Equal(1, page.listRequests);
            Assert.Equal(0, created);
        }

        [Fact]
        public void RefreshKeepsItsCooldownReopensThePageThroughTheMenuManagerAndGoesWhenTurnedOff()
        {
            Host.Start(run: "MainMenu");
            Host.Scene();
            var page = ServerList<RefreshingServerList>();
            Host.Frames(10);
            Refresh(page).onClick.Invoke();
            Refresh(page).onClick.Invoke();
            // Two clicks in a row each make a request, and a third after 160 frames makes the
            // count 3.
            Assert.Equal(2, page.listRequests);
            Host.Frames(160);
            Refresh(page).onClick.Invoke();
            Assert.Equal(3, page.listRequests);

            Plugin.RefreshButtonEnabled.Value = false;
            Host.Frames(10);
            Assert.Null(Refresh(page));

            // With a menu manager, a click opens a fresh server list, which asks for the rooms itself.
            Host.Start(run: "MainMenu");
            Host.Scene();
            var mm = new GameObject("Menu Manager").AddComponent<MenuManager>();
            // The server list is registered inactive as the menu manager's page and opened through
            // PageOpen.
            mm.pages[MenuPageIndex.ServerList] = ServerList<RefreshingServerList>(active: false);
            var first = (RefreshingServerList)mm.PageOpen(MenuPageIndex.ServerList);
            Host.Frames(10);
            Refresh(first).onClick.Invoke();
            Host.Frames(40);
            var second = (RefreshingServerList)mm.currentMenuPage;
            // == null because a destroyed Unity object compares equal to null; the refresh click
            // replaced the first page.
            Assert.True(first == null);
            Assert.Equal(1, second.listRequests);
            // The new page has exactly one refresh button.
            Assert.Single(second.GetComponentsInChildren<MenuButton>(), b => b.name == "RepoHudPlusRefresh");
        }

        [Fact]
        public void WithoutARefreshMethodOrAMenuManagerRefreshLeavesAndRejoinsTheLobby()
        {
            Host.Start(run: "MainMenu");
            Host.Scene();
            var page = ServerList<MenuPageServerList>();
            // The client starts in the lobby, so leaving and rejoining can be seen through
            // PhotonNetwork.InLobby.
            PhotonNetwork.NetworkClientState = ClientState.JoinedLobby;
            Host.Frames(10);
            Refresh(page).onClick.Invoke();
            Host.Frames(1);
            Assert.False(PhotonNetwork.InLobby);
            // After one frame the client has left the lobby, and after a second it is back in and
            // the JoinLobby call is logged.
            FrameRunner.RunSeconds(1f);
            Assert.True(PhotonNetwork.InLobby);
            Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, l => l.Contains("[ServerList] JoinLobby called"));
        }

        static MenuPageEsc OpenPause(MenuManager mm)
        {
            var esc = Page<MenuPageEsc>("Menu Page Esc");
            // MAIN MENU at 0 and MODS at −120 leave the gap between them where the LOBBY button is
            // expected.
            foreach (var (caption, y) in new[] { ("CONTINUE", 100f), ("MAIN MENU", 0f), ("MODS", -120f) })
                Button(esc, caption, new Vector2(-600f, y));
            // Setting currentMenuPage marks the pause menu as the one open.
            mm.currentMenuPage = esc;
            return esc;
        }

        static void Die(PlayerAvatar me, bool dead)
        {
            // Each change of deadSet gets 30 frames to be noticed before the next one.
            me.deadSet = dead;
            Host.Frames(30);
        }

        [Fact]
        public void PauseMenuShowsPlayersRoomAndTheDeathsOfTheRunAtTheTopRight()
        {
            Host.Start();
            Host.Scene("Ana");
            JoinRoom("Friday Heist", "Bruno", "Ana", "Bruno");
            var mm = new GameObject("Menu Manager").AddComponent<MenuManager>();
            var me = PlayerAvatar.instance;
            Host.Frames(30);
            // Two deaths and two revivals, so the pause menu expects a count of 2.
            Die(me, true); Die(me, false); Die(me, true); Die(me, false);

            var esc = OpenPause(mm);
            Host.Frames(30);
            var deaths = Text(esc, "RepoHudPlusMenuInfo/Deaths");
            Assert.Equal("DEATH COUNT: 2", deaths.text);
            Assert.Equal("PLAYERS: 2/6", Text(esc, "RepoHudPlusMenuInfo/Players").text);
            Assert.Equal("FRIDAY HEIST", Text(esc, "RepoHudPlusMenuInfo/Room").text);
            Rect box = World(deaths);
            // Top right: the centre lies beyond 70 % of 1920 (1344) and above 85 % of 1080 (918).
            Assert.True(box.center.x > 1920f * 0.7f && box.center.y > 1080f * 0.85f);
        }

        [Fact]
        public void PauseMenuInfoSkipsSelfDestructsAndIsHiddenInTheLobbyOrWhenOff()
        {
            Host.Start();
            Host.Scene("Ana");
            JoinRoom("Friday Heist", "Ana", "Ana", "Bruno");
            var mm = new GameObject("Menu Manager").AddComponent<MenuManager>();
            var me = PlayerAvatar.instance;
            var esc = OpenPause(mm);
            Host.Frames(30);
            // A death while the pause menu is open is the menu's self-destruct.
            Die(me, true);
            Assert.Equal("DEATH COUNT: 0", Text(esc, "RepoHudPlusMenuInfo/Deaths").text);

            // The menu is closed before the revival and the next death, so that death happens
            // outside the menu and counts.
            mm.currentMenuPage = null;
            Die(me, false);
            Host.Frames(180);
            Die(me, true);
            mm.currentMenuPage = esc;
            Host.Frames(30);
            var wrap = esc.transform.Find("RepoHudPlusMenuInfo").gameObject;
            Assert.Equal("DEATH COUNT: 1", Text(esc, "RepoHudPlusMenuInfo/Deaths").text);

            Plugin.MenuInfoEnabled.Value = false;
            Host.Frames(30);
            Assert.False(wrap.activeSelf);
            Plugin.MenuInfoEnabled.Value = true;
            SemiFunc.Run = "LobbyMenu";
            Host.Frames(30);
            Assert.False(wrap.activeSelf);
        }

        /// <summary>A level with the pause menu open, the local player hosting.</summary>
        static (RunManager rm, MenuButton lobby) PauseInLevel(string host = "Ana")
        {
            Host.Start();
            Host.Scene("Ana");
            JoinRoom("Friday Heist", host, "Ana", "Bruno");
            var mm = new GameObject("Menu Manager").AddComponent<MenuManager>();
            var rm = new GameObject("Run Manager").AddComponent<RunManager>();
            // levelsCompleted starts at 4 so the tests can tell whether a return to the lobby
            // keeps it or resets it.
            rm.levelsCompleted = 4;
            var esc = OpenPause(mm);
            Host.Frames(20);
            // ?. yields null when the pause menu has no lobby button, as for a player who is not
            // the host.
            return (rm, esc.transform.Find("RepoHudPlusLobby")?.GetComponent<MenuButton>());
        }

        /// <summary>
        /// The parsed text drops any rich-text tags from the caption.
        /// </summary>
        static string Caption(MenuButton b) => b.GetComponentInChildren<TMP_Text>().GetParsedText();

        [Fact]
        public void LobbyButtonSitsBetweenMainMenuAndModsAsksFirstThenGoesToTheLobbyOrArenaWithCtrlOrResetsWithShift()
        {
            var (rm, lobby) = PauseInLevel();
            Assert.NotNull(lobby);
            Assert.Equal("RETURN TO LOBBY", Caption(lobby));
            var page = lobby.transform.parent;
            Rect box = World(lobby), main = World(page.Find("MAIN MENU")), mods = World(page.Find("MODS"));
            // Below MAIN MENU's bottom edge and above MODS's top edge.
            Assert.True(box.yMax < main.yMin && box.yMin > mods.yMax);

            // The first click only asks and the run stays "Level"; the second goes to the lobby
            // with levelsCompleted still 4.
            lobby.onClick.Invoke();
            Host.Frames(1);
            Assert.Equal("ARE YOU SURE?", Caption(lobby));
            Assert.Equal("Level", SemiFunc.Run);
            lobby.onClick.Invoke();
            Assert.Equal("LobbyMenu", SemiFunc.Run);
            Assert.Equal(4, rm.levelsCompleted);
            Host.Frames(1);
            // The button is destroyed one frame after leaving.
            Assert.True(lobby == null);

            (rm, lobby) = PauseInLevel();
            // Holding Ctrl tints the caption orange, and the two clicks go to the arena instead.
            FrameRunner.Hold(KeyCode.LeftControl, true);
            Host.Frames(2);
            Assert.Equal(new Color(1f, 0.55f, 0.05f), lobby.GetComponentInChildren<TMP_Text>().color);
            lobby.onClick.Invoke();
            lobby.onClick.Invoke();
            Assert.Equal("Arena", SemiFunc.Run);

            (rm, lobby) = PauseInLevel();
            // Holding Shift tints it red, and the two clicks return to the lobby with
            // levelsCompleted set back to 0.
            FrameRunner.Hold(KeyCode.RightShift, true);
            Host.Frames(2);
            Assert.Equal(new Color(1f, 0.22f, 0.18f), lobby.GetComponentInChildren<TMP_Text>().color);
            lobby.onClick.Invoke();
            lobby.onClick.Invoke();
            Assert.Equal("LobbyMenu", SemiFunc.Run);
            Assert.Equal(0, rm.levelsCompleted);
        }

        [Fact]
        public void LobbyButtonQuestionLastsThreeSecondsHoverLightensTheTintAndOnlyTheHostGetsTheButton()
        {
            var (rm, lobby) = PauseInLevel();
            lobby.onClick.Invoke();
            // 190 frames after the question the caption is back, so the next click asks again and
            // the run stays a level.
            Host.Frames(190);
            Assert.Equal("RETURN TO LOBBY", Caption(lobby));
            lobby.onClick.Invoke();
            Assert.Equal("Level", SemiFunc.Run);

            // Hover only shows while a modifier tints the caption.
            var mark = lobby.GetComponents<Component>().First(c => c.GetType().Name == "LbHoverMark");
            ((UnityEngine.EventSystems.IPointerEnterHandler)mark).OnPointerEnter(null);
            var text = lobby.GetComponentInChildren<TMP_Text>();
            Color plain = text.color;
            Host.Frames(2);
            Assert.Equal(plain, text.color);
            FrameRunner.Hold(KeyCode.LeftShift, true);
            Host.Frames(2);
            // While a modifier tints the caption, hovering lightens the tint a quarter of the way
            // toward white.
            Assert.Equal(Color.Lerp(new Color(1f, 0.22f, 0.18f), Color.white, 0.25f), text.color);
            ((UnityEngine.EventSystems.IPointerExitHandler)mark).OnPointerExit(null);
            Host.Frames(2);
            Assert.Equal(new Color(1f, 0.22f, 0.18f), text.color);

            (rm, lobby) = PauseInLevel(host: "Bruno");
            Assert.Null(lobby);
            // Becoming host adds the button, and losing host turns it off rather than removing it.
            PhotonNetwork.CurrentRoom.MasterClientId = 1;
            Host.Frames(30);
            lobby = UnityEngine.Object.FindObjectOfType<MenuPageEsc>().transform.Find("RepoHudPlusLobby").GetComponent<MenuButton>();
            PhotonNetwork.CurrentRoom.MasterClientId = 2;
            Host.Frames(30);
            Assert.False(lobby.gameObject.activeSelf);
        }
    }
}
