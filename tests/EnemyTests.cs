// The enemy health view, the head name and deaf mode, from the start on a stand-in scene.
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RepoHudPlus.Tests
{
    public class EnemyTests
    {
        /// <summary>
        /// Settings text passed to Host.Start to turn deaf mode on; it ends in a newline because
        /// the second deaf test appends further keys straight after it.
        /// </summary>
        const string Deaf = "[Deaf Mode]\nEnabled = true\n";

        /// <summary>
        /// Handles a test changes after building a monster: the parent's Spawned flag, the health
        /// values and the object handed to Grab.
        /// </summary>
        sealed class Mon
        {
            public EnemyParent parent;
            /// <summary>
            /// Left null when Monster is called with withHealth false, which the view test uses for
            /// an enemy that has no EnemyHealth.
            /// </summary>
            public EnemyHealth health;
            public PhysGrabObject body;
        }

        // A monster as the game builds it: the parent, the enemy with its health, a body to
        // grab and an attack collider.
        static Mon Monster(Vector3 at, int cur = 100, int max = 100, int atk = 25, bool withHealth = true)
        {
            var p = new GameObject("Enemy - Beast").AddComponent<EnemyParent>();
            // The Enemy, its EnemyHealth and its position all live on this Enable child, so
            // m.health.transform is the transform the deaf tests move to change the distance.
            var en = new GameObject("Enable");
            en.transform.SetParent(p.transform, false);
            en.transform.position = at;
            en.AddComponent<Enemy>();
            var m = new Mon { parent = p };
            if (withHealth)
            {
                m.health = en.AddComponent<EnemyHealth>();
                // health holds the maximum and healthCurrent the current value; the defaults give
                // "100/100", and cur 60 with max 100 is expected to read "60/100".
                m.health.health = max; m.health.healthCurrent = cur;
            }
            // Tests grab this Rigidbody child, not the Enemy object, so the health under test sits
            // on the parent of what is held.
            var body = new GameObject("Rigidbody");
            body.transform.SetParent(en.transform, false);
            m.body = body.AddComponent<PhysGrabObject>();
            var hc = new GameObject("Hurt Collider");
            hc.transform.SetParent(en.transform, false);
            // playerDamage is the number expected in the attack row; the default atk of 25 is read
            // back as "25".
            hc.AddComponent<HurtCollider>().playerDamage = atk;
            return m;
        }

        /// <summary>
        /// Each call adds another PhysGrabber to the local avatar, so tests that switch targets
        /// keep one grabber in a local and call Grab on it again.
        /// </summary>
        static PhysGrabber Grabber() => PlayerAvatar.instance.gameObject.AddComponent<PhysGrabber>();

        /// <summary>
        /// Builds a named avatar and a death head linked to it; a colour with alpha 0 skips
        /// PlayerAvatarVisuals entirely, which gives an avatar with no player colour for the
        /// fallback test.
        /// </summary>
        static PlayerDeathHead Head(string name, Color col)
        {
            var av = new GameObject("Player " + name).AddComponent<PlayerAvatar>();
            av.playerName = name;
            if (col.a > 0f)
            {
                av.playerAvatarVisuals = av.gameObject.AddComponent<PlayerAvatarVisuals>();
                av.playerAvatarVisuals.color = col;
            }
            var head = new GameObject("Head " + name).AddComponent<PlayerDeathHead>();
            head.playerAvatar = av;
            // The head's PhysGrabObject is what the tests pass to Grab.
            head.gameObject.AddComponent<PhysGrabObject>();
            return head;
        }

        static TextMeshProUGUI Shown(string name)
        {
            var t = Host.Overlay<TextMeshProUGUI>(name);
            // Null stands for both a missing overlay and one that is inactive in the hierarchy, so
            // Assert.Null covers hidden as well as absent text.
            return t != null && t.gameObject.activeInHierarchy ? t : null;
        }

        static bool ViewShown() { var v = Host.Overlay("EnemyView"); return v != null && v.activeInHierarchy; }

        /// <summary>
        /// Reads the Heart image's sprite name only while DeafHeart is active and returns null
        /// otherwise; it expects the DeafHeart overlay to exist.
        /// </summary>
        static string HeartPose() => Host.Overlay("DeafHeart").activeInHierarchy ? Host.Overlay<Image>("Heart").sprite.name : null;

        // ---- enemy health view ----

        [Fact]
        public void HoldingAMonsterShowsItsHealthAndAttackAtTheBottomCentreAndAHurtLowersIt()
        {
            Host.Start();
            Host.Scene();
            // Two units along x, 60 of 100 health and an attack of 25; these numbers come back as
            // the texts asserted below.
            var m = Monster(new Vector3(2f, 0f, 0f), cur: 60, max: 100, atk: 25);
            Grabber().Grab(m.body);
            Host.Frames(30);

            var hp = Shown("EnemyHp");
            Assert.NotNull(hp);
            Assert.Equal("60/100", hp.text);
            Assert.Equal("25", Shown("EnemyAtk").text);
            // Bottom centre: the clover's centre at 76 % of the height, the block around the
            // middle; the attack row above it.
            var icon = Host.Overlay<RectTransform>("EnemyHpIcon");
            // 0.76 × 1080 = 820.8, negative because the icon is placed downward from the top of
            // the 1080-high screen.
            Assert.Equal(-0.76f * 1080f, icon.anchoredPosition.y, 1);
            // The block's right edge is where the health text ends: its x plus the width it needs
            // for "60/100".
            float right = hp.rectTransform.anchoredPosition.x + hp.preferredWidth;
            // The midpoint of the block's left edge (icon x less half of 103) and the text's right
            // edge must land on 960, half of 1920.
            Assert.Equal(960f, (icon.anchoredPosition.x - 103f / 2f + right) / 2f, 0);
            Assert.True(Host.Overlay<RectTransform>("EnemyAtkIcon").anchoredPosition.y > icon.anchoredPosition.y);

            // 60 less a hurt of 20 is expected to read "40/100" a few frames later.
            m.health.Hurt(20, Vector3.zero);
            Host.Frames(10);
            Assert.Equal("40/100", hp.text);
        }

        [Fact]
        public void CloverAndNumbersDarkenByQuarterBands()
        {
            Host.Start();
            Host.Scene();
            var m = Monster(Vector3.zero);
            Grabber().Grab(m.body);
            // Starting from white makes even the full-health colour prove it is darker, because
            // each step needs strictly less red than the one before.
            Color last = Color.white;
            foreach (var (cur, clover) in new[] { (100, "Clover100"), (70, "Clover75"), (60, "Clover50"), (20, "Clover25") })
            {
                // Health is set directly, with no Hurt call, so the view has to follow
                // healthCurrent alone; 70 maps to Clover75 while 60 already maps to Clover50.
                m.health.healthCurrent = cur;
                Host.Frames(10);
                Assert.Equal(clover, Host.Overlay<Image>("EnemyHpIcon").sprite.name);
                Color c = Shown("EnemyHp").color;
                Assert.True(c.r < last.r, clover + " is darker");
                last = c;
            }
        }

        [Fact]
        public void OnAClientTheHitsCountedByTheHooksLowerTheHealthOnceAndClearWhenTheMonsterRevives()
        {
            // Each HudPlus instance installs its hurt hooks once, so tests that start the plug-in
            // many times stack them (the game makes one instance): drop earlier tests' hooks.
            new Harmony("user.repo.hudplus.enemy").UnpatchAll("user.repo.hudplus.enemy");
            Host.Start();
            Host.Scene();
            // Local actor 1 and master actor 2, so this test runs as a client rather than as the
            // host.
            var room = new Photon.Realtime.Room("Run");
            room.Players[1] = new Photon.Realtime.Player(1, "Me");
            room.Players[2] = new Photon.Realtime.Player(2, "Host");
            room.MasterClientId = 2;
            PhotonNetwork.CurrentRoom = room;
            PhotonNetwork.LocalPlayer = room.Players[1];
            try
            {
                // The host's health is not sent: the client's copy stays at the start value.
                var m = Monster(Vector3.zero, cur: 100, max: 100);
                Grabber().Grab(m.body);
                Host.Frames(10);
                var hp = Shown("EnemyHp");
                Assert.Equal("100/100", hp.text);

                // A hit counted by HurtRPC takes 30 off the unchanged 100, giving "70/100".
                m.health.HurtRPC(30, Vector3.zero);
                Host.Frames(10);
                Assert.Equal("70/100", hp.text);
                // One hit through both Hurt and HurtRPC: the larger count wins, not the sum.
                m.health.Hurt(10, Vector3.zero);
                Host.Frames(10);
                Assert.Equal("60/100", hp.text);
                // More than it has left: never below 1.
                m.health.HurtRPC(200, Vector3.zero);
                Host.Frames(10);
                // 200 is far beyond the 60 left, yet the expected text is "1/100".
                Assert.Equal("1/100", hp.text);

                // Dead, then alive again: the count starts over.
                m.health.dead = true;
                Host.Frames(40);
                m.health.dead = false;
                // healthCurrent goes back to 100 along with dead going false, so the expected
                // "100/100" shows that the earlier hits no longer count.
                m.health.healthCurrent = 100;
                Host.Frames(40);
                Assert.Equal("100/100", hp.text);
            }
            finally { PhotonNetwork.CurrentRoom = null; PhotonNetwork.LocalPlayer = null; }
        }

        [Fact]
        public void NothingShowsForANonMonsterOrAMonsterWithoutHealthAndTheViewGoesWhenLetGoOrTurnedOff()
        {
            Host.Start();
            Host.Scene();
            var grab = Grabber();
            // A PhysGrabObject with no Enemy above it, so nothing should show.
            grab.Grab(new GameObject("Crate").AddComponent<PhysGrabObject>());
            Host.Frames(20);
            Assert.False(ViewShown());
            grab.Grab(Monster(Vector3.zero, withHealth: false).body);
            Host.Frames(20);
            Assert.False(ViewShown());

            var m = Monster(Vector3.zero);
            grab.Grab(m.body);
            Host.Frames(20);
            Assert.NotNull(Shown("EnemyHp"));
            grab.Grab(null);
            Host.Frames(20);
            // activeSelf rather than activeInHierarchy: the view object itself has to be turned
            // off, not just hidden by a parent.
            Assert.False(Host.Overlay("EnemyView").activeSelf);

            grab.Grab(m.body);
            // The monster is held again before the setting is turned off, so only the setting can
            // hide the view.
            Plugin.EnemyViewEnabled.Value = false;
            Host.Frames(20);
            Assert.False(Host.Overlay("EnemyView").activeSelf);
        }

        // ---- head name ----

        [Fact]
        public void HoldingAnasHeadShowsHerNameAboveTheInventoryInHerColour()
        {
            Host.Start();
            Host.Scene("Me");
            var ana = new Color(0.2f, 0.5f, 1f);
            Grabber().Grab(Head("Ana", ana).GetComponent<PhysGrabObject>());
            Host.Frames(30);

            var t = Shown("HeadName");
            Assert.NotNull(t);
            // The name is upper-cased.
            Assert.Equal("ANA", t.text);
            // ColorNear compares only RGB, so the alpha is checked on its own and must be full.
            Assert.Equal(ana, new Color(t.color.r, t.color.g, t.color.b), new ColorNear());
            Assert.Equal(1f, t.color.a, 3);
            // Traced: 1080 × 0.845 = 912.6, less 72 × 1.4 / 2 = 50.4, gives 862.2, negative
            // because it is measured down from the top.
            Assert.Equal(-(1080f * 0.845f - 72f * 1.4f / 2f), t.rectTransform.anchoredPosition.y, 1);
        }

        [Fact]
        public void WithoutAPlayerColourTheHeadsMostColouredMaterialIsUsedAndDarkColoursAreLifted()
        {
            Host.Start();
            Host.Scene("Me");
            var grab = Grabber();
            // No player colour: the grey material loses to the dark red one, lifted to value 0.8.
            var head = Head("Bo", new Color(0, 0, 0, 0));
            var grey = new Material(Shader.Find("Standard")); grey.SetColor("_Color", new Color(0.5f, 0.5f, 0.5f));
            // The two materials set their colour under different properties ("_Color" for grey,
            // "_BaseColor" for red), so both property names have to be read for the red to win.
            var red = new Material(Shader.Find("Standard")); red.SetColor("_BaseColor", new Color(0.4f, 0f, 0f));
            head.gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { grey, red };
            grab.Grab(head.GetComponent<PhysGrabObject>());
            Host.Frames(30);
            Assert.Equal(new Color(0.8f, 0f, 0f), Shown("HeadName").color, new ColorNear());

            // A dark player colour keeps its hue and is lifted too.
            grab.Grab(Head("Cy", new Color(0f, 0f, 0.4f)).GetComponent<PhysGrabObject>());
            Host.Frames(30);
            Assert.Equal("CY", Shown("HeadName").text);
            // Dark blue 0.4 is expected as 0.8 with red and green still 0, so the hue is kept.
            Assert.Equal(new Color(0f, 0f, 0.8f), Shown("HeadName").color, new ColorNear());
        }

        [Fact]
        public void ABlankNameLettingGoOrTheSettingOffShowsNoHeadName()
        {
            Host.Start();
            Host.Scene("Me");
            var grab = Grabber();
            // A name of only spaces counts as blank.
            grab.Grab(Head("  ", Color.red).GetComponent<PhysGrabObject>());
            Host.Frames(30);
            Assert.Null(Shown("HeadName"));

            var ana = Head("Ana", Color.red).GetComponent<PhysGrabObject>();
            grab.Grab(ana);
            Host.Frames(30);
            Assert.NotNull(Shown("HeadName"));
            // Grab(null) lets go of the head.
            grab.Grab(null);
            Host.Frames(30);
            Assert.Null(Shown("HeadName"));

            grab.Grab(ana);
            Plugin.HeadNameEnabled.Value = false;
            Host.Frames(30);
            Assert.Null(Shown("HeadName"));
        }

        // ---- deaf mode ----

        [Fact]
        public void DeafHeartFollowsTheNearestMonsterAndBreaksOnDeath()
        {
            Host.Start(Deaf);
            Host.Scene();
            // 20 units away along x, with the deaf heart expected at HeartStage2.
            var m = Monster(new Vector3(20f, 0f, 0f));
            Host.Frames(30);
            Assert.Equal("HeartStage2", HeartPose());
            // Bottom left: 40 in, 18 up from the bottom, 120 wide (the beat scales, not moves).
            var rt = Host.Overlay<RectTransform>("DeafHeart");
            // 40 from the left edge plus half of the 120 width: the anchored x is the heart's
            // centre.
            Assert.Equal(40f + 60f, rt.anchoredPosition.x, 1);
            // Traced: 1080 − 18 − 60 = 1002, so the centre sits at −1002.
            Assert.Equal(-(1080f - 18f - 60f), rt.anchoredPosition.y, 1);
            Assert.Equal(new Vector2(120f, 120f), rt.sizeDelta);

            // Moving the Enable transform (the one EnemyHealth sits on) to five units along z is
            // expected to raise the heart to HeartStage4.
            m.health.transform.position = new Vector3(0f, 0f, 5f);
            Host.Frames(30);
            Assert.Equal("HeartStage4", HeartPose());

            // Dead: the local player watches through the spectate camera.
            PlayerAvatar.instance.deadSet = true;
            new GameObject("Spectate Camera").AddComponent<SpectateCamera>();
            Host.Frames(30);
            Assert.Equal("HeartBroken", HeartPose());
            // It fades out after about two seconds.
            Host.Frames(150);
            Assert.False(Host.Overlay("DeafHeart").activeSelf);
        }

        [Fact]
        public void HeartStageHoldsBeforeDroppingIgnoresUnspawnedMonstersShakesOnlyWhenAskedAndSlidesAwayForTheMap()
        {
            // Extra keys appended to the deaf settings: shaking off, a size of 200 and both
            // offsets.
            Host.Start(Deaf + "Shake = false\nSize = 200\nOffsetX = 10\nOffsetY = -20\n");
            Host.Scene();
            // Three units away is close enough for HeartStage4.
            var m = Monster(new Vector3(3f, 0f, 0f));
            Host.Frames(20);
            Assert.Equal("HeartStage4", HeartPose());
            // Size and offsets place it; no shake in stage 4 with Shake off.
            var rt = Host.Overlay<RectTransform>("DeafHeart");
            // 40 + 10 + 100 = 150: the left margin, OffsetX, then half of the 200 size to reach
            // the centre.
            Assert.Equal(40f + 10f + 100f, rt.anchoredPosition.x, 1);
            // Traced: 1080 − 18 − 200 − 20 + 100 = 942, so the expected centre y is −942.
            Assert.Equal(-(1080f - 18f - 200f - 20f + 100f), rt.anchoredPosition.y, 1);
            Assert.Equal(0f, rt.localRotation.eulerAngles.z, 3);
            Plugin.DeafShake.Value = true;
            Host.Frames(5);
            // With Shake on, x leaves 150 within five frames, while the earlier rotation check
            // shows Shake off left the heart still.
            Assert.NotEqual(40f + 10f + 100f, rt.anchoredPosition.x);

            // Gone away (12 m: stage 3) it holds stage 4 for 1.5 s, then drops.
            m.health.transform.position = new Vector3(12f, 0f, 0f);
            // After 60 frames the stage still holds at 4, and only after 60 more does it drop to
            // 3.
            Host.Frames(60);
            Assert.Equal("HeartStage4", HeartPose());
            Host.Frames(60);
            Assert.Equal("HeartStage3", HeartPose());
            // A monster that is not spawned does not count.
            m.parent.Spawned = false;
            Host.Frames(120);
            Assert.Equal("HeartStage1", HeartPose());

            var map = new GameObject("Map Tool").AddComponent<MapToolController>();
            // An active map tool hides the heart, and it returns at the same stage once the map
            // tool is inactive.
            map.Active = true;
            Host.Frames(60);
            Assert.False(Host.Overlay("DeafHeart").activeSelf);
            map.Active = false;
            Host.Frames(60);
            Assert.Equal("HeartStage1", HeartPose());

            Plugin.DeafEnabled.Value = false;
            Host.Frames(5);
            Assert.False(Host.Overlay("DeafHeart").activeSelf);
        }

        /// <summary>
        /// Matches colours within 0.01 per RGB channel and ignores alpha; GetHashCode is 0 for
        /// every colour, so colours that match within the tolerance never differ by hash.
        /// </summary>
        sealed class ColorNear : System.Collections.Generic.IEqualityComparer<Color>
        {
            public bool Equals(Color a, Color b) =>
                Math.Abs(a.r - b.r) < 0.01f && Math.Abs(a.g - b.g) < 0.01f && Math.Abs(a.b - b.b) < 0.01f;
            public int GetHashCode(Color c) => 0;
        }
    }
}
