/*
 * Checks three HUD additions: lines announcing room departures, joins and kicks, place tags added
 * to name texts in an arena, and a money-left estimate under the shop's cart total. Each test
 * starts the plug-in with Host.Start, optionally with a run name or config text, and builds a
 * canvas with Host.Scene. It then changes Photon room state or game objects and steps time with
 * Host.Frames or FrameRunner.RunSeconds. Results are read from overlay objects that Host.Overlay
 * finds by name, or from the game texts themselves. The helpers place texts by their top-left
 * corner, so expected positions can be traced from plain numbers.
 */
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Xunit;

namespace RepoHudPlus.Tests
{
    public class NoticesTests
    {
        // A game text on the HUD canvas, its box's top-left at (x, y) from the canvas' top-left.
        static TextMeshProUGUI GameText(Canvas canvas, string name, string text, float x, float y, float size = 36f)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(canvas.transform, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            var rt = t.rectTransform;
            // Anchors and pivot at the top-left make anchoredPosition the box's top-left offset
            // from the canvas' top-left. The y is negated because UI y grows upward, so y = 800
            // puts the box top 800 below the canvas top.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            // The box is 400 wide and 1.2 font sizes high, so the default size 36 gives a box 43.2
            // high.
            rt.sizeDelta = new Vector2(400f, size * 1.2f);
            t.fontSize = size;
            t.text = text;
            return t;
        }

        static Room OpenRoom(string name, params string[] players)
        {
            // Actor numbers follow the argument order from 1. In OpenRoom(name, "Ana", "Bob",
            // "Cid"), Bob is actor 2, which is why removing key 2 makes Bob leave.
            var room = PhotonNetwork.CurrentRoom = new Room(name);
            for (int i = 0; i < players.Length; i++) Enter(room, i + 1, players[i]);
            return room;
        }

        static Player Enter(Room room, int actorNumber, string nickName) => room.Players[actorNumber] = new Player(actorNumber, nickName);

        static PlayerAvatar Avatar(string name)
        {
            var a = new GameObject(name).AddComponent<PlayerAvatar>();
            a.playerName = name;
            return a;
        }

        /// <summary>
        /// Yields null rather than throwing when no overlay of that name exists, so a loop can
        /// probe line indexes beyond those shown.
        /// </summary>
        static string Notice(int i) => Host.Overlay<TextMeshProUGUI>("Notice" + i)?.text;

        // ---- notices ----

        [Fact]
        public void APlayerLeavingShowsARedLineThatSlidesInStaysAboutFiveSecondsAndSlidesOut()
        {
            Host.Start();
            Host.Scene();
            var room = OpenRoom("4f1c2a", "Ana", "Bob", "Cid");
            Host.Frames(30);
            Assert.Null(Host.Overlay("Notice1"));   // the first look only learns who is there

            room.Players.Remove(2);
            // At 0.3 s the line already exists and is active, but its x is still below the resting
            // 24.
            FrameRunner.RunSeconds(0.3f);
            var t = Host.Overlay<TextMeshProUGUI>("Notice1");
            Assert.Equal("Bob left the room", t.text);
            Assert.True(t.gameObject.activeSelf);
            Assert.True(t.color.r > 0.9f && t.color.g < 0.3f);
            Assert.True(t.rectTransform.anchoredPosition.x < 24f);   // still sliding in

            FrameRunner.RunSeconds(1f);
            // At 1.3 s the line rests at x 24 and y -(0.62 × 1080 − 40) = -629.6. Exact equality
            // means the slide has fully ended by then.
            Assert.Equal(new Vector2(24f, -(0.62f * 1080f - 40f)), t.rectTransform.anchoredPosition);
            FrameRunner.RunSeconds(3.2f);
            Assert.True(t.gameObject.activeSelf);
            // Still shown 4.5 s after the leave, hidden by 5.5 s.
            FrameRunner.RunSeconds(1f);
            Assert.False(t.gameObject.activeSelf);
        }

        /// <summary>
        /// Joins are announced here because the room name carries "[LATE JOIN]". The plain room at
        /// the end shows that a join there gives no line.
        /// </summary>
        [Fact]
        public void JoinsShowInLateJoinRoomsOnlyOnceTheNameIsKnownAndASeenKickReadsAsAKick()
        {
            Host.Start();
            Host.Scene();
            var room = OpenRoom("Fun run [LATE JOIN]", "Ana", "Bob");
            // Kim enters before the first look, so no join line is ever made for him; Notice1 is
            // still null after Eve enters.
            Enter(room, 9, "Kim");
            new GameObject("Network Manager").AddComponent<NetworkManager>();
            Host.Frames(30);

            // Actor 3 enters with an empty nickname. Its join line waits until NickName is set and
            // then uses that name.
            var eve = Enter(room, 3, "");
            Host.Frames(30);
            Assert.Null(Host.Overlay("Notice1"));   // the name has not arrived yet
            eve.NickName = "Eve";
            Host.Frames(30);
            Assert.Equal("Eve joined the room", Notice(1));
            var green = Host.Overlay<TextMeshProUGUI>("Notice1").color;
            Assert.True(green.g > 0.9f && green.r < 0.5f);

            // Kim was present at the first look and is kicked through the manager, so his line
            // says kicked rather than left.
            NetworkManager.instance.KickPlayer(room.Players[9]);
            Host.Frames(30);
            Assert.Equal("Kim was kicked from the room", Notice(1));   // the newest is the lowest line
            Assert.Equal("Eve joined the room", Notice(2));
            room.Players.Remove(2);
            Host.Frames(30);
            Assert.Equal("Bob left the room", Notice(1));

            // Another room: the first look learns its players; a joiner in a plain room gets no line.
            PhotonNetwork.CurrentRoom = null;
            Host.Frames(30);
            room = OpenRoom("Plain room", "Ana", "Bob");
            Host.Frames(30);
            Enter(room, 4, "Zed");
            Host.Frames(30);
            for (int i = 1; i <= 5; i++) Assert.NotEqual("Zed joined the room", Notice(i));
            Assert.Equal("Bob left the room", Notice(1));
        }

        [Fact]
        public void WhileDeadTheLinesStandAboveTheBrokenListAndTheSettingTurnsThemOff()
        {
            Host.Start();
            var canvas = Host.Scene();
            var list = new GameObject("Spectate List", typeof(RectTransform));
            list.transform.SetParent(canvas.transform, false);
            list.AddComponent<SpectateList>();
            // Because worldPositionStays is true, the heading keeps its place at (100, 800) on the
            // canvas while becoming a child of the list.
            GameText(canvas, "Broken", "BROKEN", 100f, 800f).transform.SetParent(list.transform, true);
            GameText(canvas, "Row", "Bob", 100f, 850f).transform.SetParent(list.transform, true);
            var room = OpenRoom("4f1c2a", "Ana", "Bob", "Cid", "Dan");
            Host.Frames(30);

            PlayerAvatar.instance.deadSet = true;
            room.Players.Remove(2);
            FrameRunner.RunSeconds(1f);
            var t = Host.Overlay<TextMeshProUGUI>("Notice1");
            Assert.Equal("Bob left the room", t.text);
            // The heading's glyphs fill its box from (100, 800): the lowest line's box ends 6 above.
            Assert.Equal(100f, t.rectTransform.anchoredPosition.x, 1);
            // Worked: 800 − 6 − 40 = 754 is the line's top, so a line box 40 high ends at 794.
            Assert.Equal(-(800f - 6f - 40f), t.rectTransform.anchoredPosition.y, 1);

            PlayerAvatar.instance.deadSet = false;
            Host.Frames(5);
            Assert.Equal(24f, t.rectTransform.anchoredPosition.x, 1);

            Plugin.NoticesEnabled.Value = false;
            Host.Frames(5);
            Assert.False(t.gameObject.activeSelf);
            room.Players.Remove(3);
            Host.Frames(30);
            Plugin.NoticesEnabled.Value = true;
            Host.Frames(30);
            Assert.False(t.gameObject.activeSelf);   // nothing was kept from while it was off
            // Dan is actor 4. A leave that happens after the setting is back on is announced
            // normally.
            room.Players.Remove(4);
            Host.Frames(30);
            Assert.Equal("Dan left the room", Notice(1));
        }

        // ---- arena ranking ----

        [Fact]
        public void InAnArenaOfFourTheFirstOutShowsFourthAndTheNextThirdByTheirNames()
        {
            Host.Start(run: "Arena");
            var canvas = Host.Scene("Ana");
            // Ana plus three avatars makes four standing players, so the first one down is 4th and
            // the second is 3rd.
            var bob = Avatar("Bob"); var cid = Avatar("Cid"); Avatar("Dan");
            var bobTag = GameText(canvas, "Name Bob", "Bob", 100f, 100f);
            // Cid's tag carries bold markup. GetParsedText strips markup, so the place is checked
            // as plain words after the name.
            var cidTag = GameText(canvas, "Name Cid", "<b>Cid</b>", 100f, 200f);
            var anaTag = GameText(canvas, "Name Ana", "Ana", 100f, 300f);
            Host.Frames(30);
            Assert.Equal("Bob", bobTag.GetParsedText());

            bob.deadSet = true;
            Host.Frames(30);
            Assert.Equal("Bob 4th", bobTag.GetParsedText());
            // The place is appended inside its own colour tag, with a different colour for 4th and
            // 3rd.
            Assert.Contains("<color=#A3A3AD>4th</color>", bobTag.text);
            cid.deadSet = true;
            Host.Frames(30);
            Assert.Equal("Cid 3rd", cidTag.GetParsedText());
            Assert.Contains("<color=#DE853D>3rd</color>", cidTag.text);
            Assert.Equal("Bob 4th", bobTag.GetParsedText());
            Assert.Equal("Ana", anaTag.GetParsedText());
        }

        [Fact]
        public void PlacesCountPlayersSeenStandingAndGoWithTheArenaOrTheSetting()
        {
            Host.Start(run: "Arena");
            var canvas = Host.Scene("Ana");
            var bob = Avatar("Bob"); Avatar("Cid");
            var dan = Avatar("Dan"); dan.deadSet = true;   // down before the arena started: not in it
            var bobTag = GameText(canvas, "Name Bob", "Bob", 100f, 100f);
            var danTag = GameText(canvas, "Name Dan", "Dan", 100f, 200f);
            Host.Frames(30);

            // Ana, Bob and Cid stood when the arena began, so Bob going down first is 3rd. Dan,
            // already down, gets no place.
            bob.deadSet = true;
            Host.Frames(30);
            Assert.Equal("Bob 3rd", bobTag.GetParsedText());
            Assert.Equal("Dan", danTag.GetParsedText());
            // The game writes the name again: the place comes back after it.
            bobTag.text = "Bob";
            Host.Frames(30);
            Assert.Equal("Bob 3rd", bobTag.GetParsedText());

            Plugin.RankEnabled.Value = false;
            Host.Frames(30);
            // With ranks off, the raw text returns to exactly the name, with no markup left
            // behind.
            Assert.Equal("Bob", bobTag.text);
            Plugin.RankEnabled.Value = true;
            Host.Frames(30);
            Assert.Equal("Bob 3rd", bobTag.GetParsedText());

            SemiFunc.Run = "Level";
            Host.Frames(30);
            Assert.Equal("Bob", bobTag.text);
        }

        // ---- shop estimate ----

        static TextMeshProUGUI Shop(float money, float cart, out TextMeshProUGUI moneyText, string cfg = null)
        {
            // Starts a Shop run with optional config text, sets the cart total on the ShopManager,
            // and writes a money text and a cart text. Float concatenation gives strings such as
            // "$21K" and "-$5K".
            Host.Start(cfg, run: "Shop");
            var canvas = Host.Scene();
            new GameObject("Shop Manager").AddComponent<ShopManager>().totalCost = cart;
            moneyText = GameText(canvas, "Currency", "$" + money + "K", 60f, 60f, 60f);
            var cartText = GameText(canvas, "Cart Total", "-$" + cart + "K", 60f, 140f);
            Host.Frames(30);
            return cartText;
        }

        /// <summary>
        /// The estimate is a child named RepoHudPlusShop of the cart text. The result is null when
        /// that child was never made.
        /// </summary>
        static TextMeshProUGUI Estimate(TMP_Text cart) => cart.transform.Find("RepoHudPlusShop")?.GetComponent<TextMeshProUGUI>();

        [Fact]
        public void InTheShopThePurpleEstimateUnderTheCartTotalReadsTheMoneyLeft()
        {
            var cart = Shop(21, 5, out _);
            var est = Estimate(cart);
            Assert.NotNull(est);
            Assert.True(est.gameObject.activeSelf);
            Assert.Equal(">$16K", est.text);
            Assert.Equal(new Color(0.74f, 0.36f, 1f), est.color);
            // Left edge 0.2 - 0.25 text heights from the total's first glyph, just under its glyphs.
            var g = cart.textInfo.characterInfo[0];
            Assert.Equal(g.bottomLeft.x - 0.05f * 36f, est.rectTransform.localPosition.x, 2);
            Assert.Equal(g.bottomLeft.y - 0.08f * 36f, est.rectTransform.localPosition.y, 2);
        }

        [Fact]
        public void TheEstimateTurnsRedWhenShortMovesByTextHeightsAndHonoursItsSetting()
        {
            var cart = Shop(3, 5, out var money);
            var est = Estimate(cart);
            // 3 − 5 is −2. Substring(1) skips the leading character, the one that reads ">" in the
            // 21 case.
            Assert.Equal("-$2K", est.text.Substring(1));
            Assert.Equal(new Color(1f, 0.12f, 0.12f), est.color);

            // With CartOffsetX 1 and CartOffsetY 2, the expected offsets become +1.2 and −2.08
            // text heights, that is +43.2 and −74.88 at size 36.
            var moved = Estimate(Shop(21, 5, out _, "[Shop]\nCartOffsetX = 1\nCartOffsetY = 2\n"));
            var g = moved.transform.parent.GetComponent<TextMeshProUGUI>().textInfo.characterInfo[0];
            Assert.Equal(g.bottomLeft.x + 1.2f * 36f, moved.rectTransform.localPosition.x, 2);
            Assert.Equal(g.bottomLeft.y - 2.08f * 36f, moved.rectTransform.localPosition.y, 2);

            // With ShowEstimate off, no estimate child is made at all; it is not merely hidden.
            Assert.Null(Estimate(Shop(21, 5, out _, "[Shop]\nShowEstimate = false\n")));
        }
    }
}
