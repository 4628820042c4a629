/*
 * Checks the spectator panel: when the local player is dead and an enabled SpectateCamera follows
 * a teammate, the overlays HpText, EnText, BatteryText, UpgText and InvSlotN show that teammate's
 * health, energy, battery, owned upgrades and equipped items. Holding a teammate's Health Grab
 * while alive shows their health alone, centred at the top. Teammates are built with health,
 * energy, a PhotonView id and a child back object. Upgrade counts are written by reflection into
 * StatsManager dictionaries keyed by playerId. Settings come in as config text passed to Start.
 */
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RepoHudPlus.Tests
{
    public class SpectatorTests
    {
        /// <summary>
        /// A static counter gives each Mate a distinct ViewID from 100, which Pocket copies into
        /// ownerPlayerId. It is never reset, so ids keep rising across tests in one run.
        /// </summary>
        static int nextView = 100;

        /// <summary>Started plug-in, HUD canvas, stats, and the local player (dead or alive).</summary>
        static PlayerAvatar Start(bool dead, string cfg = null)
        {
            Host.Start(cfg);
            Host.Scene();
            var me = PlayerAvatar.instance;
            me.deadSet = dead;
            new GameObject("Stats").AddComponent<StatsManager>();
            return me;
        }

        static PlayerAvatar Mate(string name, int hp, int max)
        {
            var go = new GameObject(name);
            var p = go.AddComponent<PlayerAvatar>();
            p.playerName = name;
            // This id is the key Upg writes under. Tests set it to null to check that the upgrade
            // list hides.
            p.playerId = "id-" + name;
            p.playerHealth = go.AddComponent<PlayerHealth>();
            p.playerHealth.health = hp;
            p.playerHealth.maxHealth = max;
            // Energy 30 of 40 and battery 60 are what the panel is expected to print as "30/40"
            // and "60%".
            p.energyCurrent = 30f;
            p.energyStart = 40f;
            p.batteryPercent = 60f;
            p.photonView = go.AddComponent<PhotonView>();
            p.photonView.ViewID = nextView++;
            // The teammate's back is a "Health Grab" child holding a PlayerHealthGrab and a
            // StaticGrabObject. The heal-view tests grab this StaticGrabObject.
            var back = new GameObject("Health Grab");
            back.transform.SetParent(go.transform, false);
            p.healthGrab = back.AddComponent<PlayerHealthGrab>();
            back.AddComponent<StaticGrabObject>();
            return p;
        }

        static Sprite Pocket(PlayerAvatar owner, int slot)
        {
            var go = new GameObject("Item Grenade");
            var item = ScriptableObject.CreateInstance<Item>();
            item.itemName = "Grenade";
            item.icon = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            go.AddComponent<ItemAttributes>().item = item;
            var eq = go.AddComponent<ItemEquippable>();
            eq.isEquipped = true;
            // inventorySpotIndex counts from 0 while the overlays count from 1, so slot 1 shows in
            // InvSlot2.
            eq.inventorySpotIndex = slot;
            eq.ownerPlayerId = owner.photonView.ViewID;
            return item.icon;
        }

        static SpectateCamera Watch(PlayerAvatar p)
        {
            var cam = new GameObject("Spectate Camera").AddComponent<SpectateCamera>();
            cam.player = p;
            return cam;
        }

        static string Text(string name) => Host.Overlay<TextMeshProUGUI>(name).GetParsedText();
        /// <summary>
        /// activeInHierarchy is used, so an overlay whose parent group is hidden counts as not
        /// shown.
        /// </summary>
        static bool Shown(string name) => Host.Overlay(name).activeInHierarchy;
        /// <summary>
        /// Looks up the public StatsManager field by name as a playerId-to-count dictionary and
        /// sets the watched player's count. This fails if the field is missing or
        /// StatsManager.instance is gone.
        /// </summary>
        static void Upg(string field, PlayerAvatar p, int n) =>
            ((System.Collections.Generic.Dictionary<string, int>)typeof(StatsManager).GetField(field).GetValue(StatsManager.instance))[p.playerId] = n;

        /// <summary>
        /// The expected health colours: Green for 75 of 100 and Yellow for 40 of 100.
        /// </summary>
        static readonly Color Green = new Color(8 / 255f, 1f, 0f), Yellow = new Color(1f, 212 / 255f, 0f);

        /// <summary>
        /// Compares red, green and blue to two decimals and ignores alpha.
        /// </summary>
        static void AssertColor(Color want, Color got)
        {
            Assert.Equal(want.r, got.r, 2); Assert.Equal(want.g, got.g, 2); Assert.Equal(want.b, got.b, 2);
        }

        [Fact]
        public void WatchingShowsThePlayersVitalsUpgradesAndItems_SwitchingShowsTheOthers()
        {
            Start(dead: true);
            var bo = Mate("Bo", 75, 100);
            var cy = Mate("Cy", 90, 120);
            Upg("playerUpgradeHealth", bo, 2);
            Upg("playerUpgradeStrength", bo, 1);
            Upg("playerUpgradeSpeed", cy, 3);
            Sprite boIcon = Pocket(bo, 1);
            var cam = Watch(bo);
            Host.Frames(45);

            Assert.Equal("75/100", Text("HpText"));
            AssertColor(Green, Host.Overlay<TextMeshProUGUI>("HpText").color);
            Assert.Equal("30/40", Text("EnText"));
            Assert.Equal("60%", Text("BatteryText"));
            // Only upgrades with a nonzero count are listed, Health before Strength.
            Assert.Equal("UPGRADES\nHealth 2x\nStrength 1x", Text("UpgText"));
            var slot2 = Host.Overlay("InvSlot2");
            // The icon shown is the very sprite the item carries.
            Assert.Same(boIcon, slot2.transform.Find("Icon").GetComponent<Image>().sprite);
            Assert.True(slot2.transform.Find("Icon").gameObject.activeInHierarchy);
            Assert.Equal("1", Host.Overlay("InvSlot1").transform.Find("Num").GetComponent<TextMeshProUGUI>().GetParsedText());
            // Left side, under the game's own HUD.
            var group = Host.Overlay<RectTransform>("HpGroup");
            Assert.Equal(24f, group.anchoredPosition.x, 1);
            Assert.Equal(-130f, group.anchoredPosition.y, 1);

            cam.player = cy;
            Host.Frames(2); // the new player's list is read at once
            Assert.Equal("90/120", Text("HpText"));
            Assert.Equal("UPGRADES\nSpeed 3x", Text("UpgText"));
            Host.Frames(60);
            // Cy holds nothing, so slot 2 loses its icon but keeps its number label.
            Assert.False(Host.Overlay("InvSlot2").transform.Find("Icon").gameObject.activeInHierarchy);
            Assert.Equal("2", Host.Overlay("InvSlot2").transform.Find("Num").GetComponent<TextMeshProUGUI>().GetParsedText());
        }

        /// <summary>
        /// Spectating needs both a dead local player and an enabled camera. The camera's Head state
        /// then hides the health, energy and inventory groups.
        /// </summary>
        [Fact]
        public void SpectatingNeedsTheLocalPlayerDeadAndTheCameraRunning_AndHeadModeHidesTheVitals()
        {
            var me = Start(dead: false);
            var bo = Mate("Bo", 75, 100);
            var cam = Watch(bo);
            Host.Frames(30);
            Assert.False(Shown("HpWrap")); // alive: the camera alone is not spectating

            me.deadSet = true;
            cam.enabled = false;
            Host.Frames(30);
            Assert.False(Shown("HpWrap")); // dead but the camera is off

            cam.enabled = true;
            Host.Frames(30);
            Assert.True(Shown("HpWrap"));

            cam.currentState = SpectateCamera.State.Head;
            Host.Frames(90);
            Assert.False(Shown("HpWrap"));
            Assert.False(Shown("EnWrap"));
            Assert.False(Shown("InvWrap"));
        }

        [Fact]
        public void EachSettingTurnsItsPartOff()
        {
            var me = Start(dead: true, "[Spectator]\nShowHealth = false\nShowUpgrades = false\nShowInventory = false\n"
                + "[Other]\nFriendHealthView = false\n");
            var bo = Mate("Bo", 75, 100);
            Upg("playerUpgradeHealth", bo, 2);
            Pocket(bo, 0);
            var cam = Watch(bo);
            Host.Frames(60);
            Assert.Equal("30/40", Text("EnText")); // watching works
            Assert.False(Shown("HpWrap"));
            Assert.False(Shown("UpgWrap"));
            Assert.False(Shown("InvWrap"));

            // With the camera gone and the player alive, grabbing Bo's back would be the heal
            // view. FriendHealthView off keeps it hidden.
            Object.Destroy(cam.gameObject);
            me.deadSet = false;
            me.gameObject.AddComponent<PhysGrabber>().GrabStatic(bo.healthGrab.GetComponent<StaticGrabObject>());
            Host.Frames(90);
            Assert.False(Shown("HpWrap"));
        }

        [Fact]
        public void UpgradeListHoldsTheWatchedPlayersOwnedUpgradesInTheChosenLanguage_AndFollowsPurchases()
        {
            Start(dead: true, "[General]\nLanguage = Spanish\n");
            var bo = Mate("Bo", 75, 100);
            var cy = Mate("Cy", 75, 100);
            Upg("playerUpgradeHealth", bo, 2);
            // A zero count is not listed, so Stamina never appears.
            Upg("playerUpgradeStamina", bo, 0);
            Upg("playerUpgradeStrength", cy, 1);
            var cam = Watch(bo);
            Host.Frames(60);
            Assert.Equal("MEJORAS\nSalud 2x", Text("UpgText"));

            Upg("playerUpgradeExtraJump", bo, 1); // bought while watched
            Host.Frames(60);
            // An upgrade bought while watched is appended after the existing line, in Spanish.
            Assert.Equal("MEJORAS\nSalud 2x\nSalto Extra 1x", Text("UpgText"));

            // No list: one who owns nothing, one without an id, and no stats at all.
            Upg("playerUpgradeHealth", bo, 0);
            Upg("playerUpgradeExtraJump", bo, 0);
            Host.Frames(90);
            Assert.False(Shown("UpgWrap"));
            cam.player = cy;
            cy.playerId = null;
            Host.Frames(90);
            Assert.False(Shown("UpgWrap"));
            cy.playerId = "id-Cy";
            Host.Frames(60);
            Assert.Equal("MEJORAS\nFuerza 1x", Text("UpgText"));
            // Without stats the upgrade list hides, but health keeps showing.
            Object.Destroy(StatsManager.instance.gameObject);
            Host.Frames(90);
            Assert.False(Shown("UpgWrap"));
            Assert.Equal("75/100", Text("HpText"));
        }

        [Fact]
        public void WhileDeadTheUpgradesAndTheBrokenHeartStayAboveTheGamesListOfBrokenPlayers()
        {
            // Deaf mode is enabled so a DeafHeart overlay exists whose position can be checked.
            Start(dead: true, "[Deaf Mode]\nEnabled = true\n");
            var bo = Mate("Bo", 75, 100);
            // Every playerUpgrade field is set to 1 for Bo, making the list long enough that it
            // may fill UpgText2 and UpgText3 too.
            foreach (var f in typeof(StatsManager).GetFields())
                if (f.Name.StartsWith("playerUpgrade")) Upg(f.Name, bo, 1);
            Watch(bo);
            // The list's heading: its glyphs fill a box whose top is 700 down from the top.
            var canvas = Object.FindObjectOfType<HUDCanvas>().transform.parent;
            var list = new GameObject("Spectate List", typeof(RectTransform));
            list.transform.SetParent(canvas, false);
            list.AddComponent<SpectateList>();
            var head = new GameObject("Broken", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            head.transform.SetParent(canvas, false);
            var rt = head.rectTransform;
            // The heading is placed like GameText: top-left at (100, 700) with a box 43 high.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(100f, -700f);
            rt.sizeDelta = new Vector2(400f, 43f);
            head.fontSize = 36f;
            head.text = "BROKEN";
            head.transform.SetParent(list.transform, true);
            Host.Frames(45);

            // Returns the greatest bottom edge among the shown upgrade texts, as the distance
            // below the top plus the box height, or 0 if none is shown.
            float Lowest()
            {
                float low = 0f;
                foreach (var n in new[] { "UpgText", "UpgText2", "UpgText3" })
                    if (Shown(n))
                    {
                        var c = Host.Overlay<RectTransform>(n);
                        low = Mathf.Max(low, -c.anchoredPosition.y + c.sizeDelta.y);
                    }
                return low;
            }
            // The list must end above the heading's top at 700. The heart's top plus 60 must also
            // fall between 600 and 700.
            Assert.InRange(Lowest(), 400f, 700f);
            Assert.InRange(-Host.Overlay<RectTransform>("DeafHeart").anchoredPosition.y + 60f, 600f, 700f);

            Object.Destroy(list);
            Host.Frames(60);
            // With the list gone, the upgrades extend lower than 750.
            Assert.True(Lowest() > 750f);
        }

        [Fact]
        public void HealViewShowsOnlyATeammatesBackHeldByTheLocalHand()
        {
            var me = Start(dead: false);
            var bo = Mate("Bo", 40, 100);
            var hand = me.gameObject.AddComponent<PhysGrabber>();
            var crate = new GameObject("Crate").AddComponent<StaticGrabObject>();
            // Grabbing an object that is not a PlayerHealthGrab's shows nothing.
            hand.GrabStatic(crate); // not a back
            Host.Frames(60);
            Assert.False(Shown("HpWrap"));

            var myBack = new GameObject("Health Grab");
            myBack.transform.SetParent(me.transform, false);
            me.healthGrab = myBack.AddComponent<PlayerHealthGrab>();
            me.playerHealth = me.gameObject.AddComponent<PlayerHealth>();
            // The local player's own back is excluded even with health and a grab in place.
            hand.GrabStatic(myBack.AddComponent<StaticGrabObject>());
            Host.Frames(60);
            Assert.False(Shown("HpWrap")); // your own back

            hand.GrabStatic(bo.healthGrab.GetComponent<StaticGrabObject>());
            Host.Frames(60);
            Assert.True(Shown("HpWrap"));
            // Their health alone, yellow at 40%, centred at the top.
            var hpText = Host.Overlay<TextMeshProUGUI>("HpText");
            Assert.Equal("40/100", Text("HpText"));
            AssertColor(Yellow, hpText.color);
            var group = Host.Overlay<RectTransform>("HpGroup");
            float s = 1.25f; // HealthScale at 1080p
            // Centred on 960: with s = 1.25 the group is 105 + text width wide, so x = 960 − (105
            // + width) / 2.
            Assert.Equal(960f - (84f * s + hpText.preferredWidth) / 2f, group.anchoredPosition.x, 1);
            Assert.Equal(-18f, group.anchoredPosition.y, 1);
            Assert.False(Shown("EnText"));
            Assert.False(Shown("UpgText"));
            Assert.False(Shown("InvSlot1"));

            // Passing null releases the grab, and the view hides again.
            hand.GrabStatic(null); // let go
            Host.Frames(90);
            Assert.False(Shown("HpWrap"));
        }
    }
}
