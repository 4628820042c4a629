using TMPro;
using UnityEngine;
using Xunit;

namespace RepoHudPlus.Tests
{
    public class AmmoTests
    {
        static readonly Color Yellow = new Color(1f, 0.82f, 0.1f);

        /// <summary>
        /// The plug-in started on a scene with the game's battery bar (its left edge at x 1500,
        /// middle at y 900, top-down) and the local player's grabber.
        /// </summary>
        static PhysGrabber Start(string cfg = null, string run = "Level", bool bar = true)
        {
            Host.Start(cfg, run);
            var canvas = Host.Scene();
            if (bar)
            {
                var ui = (RectTransform)new GameObject("Battery UI", typeof(RectTransform)).transform;
                ui.SetParent(canvas.transform, false);
                ui.anchorMin = ui.anchorMax = new Vector2(0f, 1f);
                ui.pivot = new Vector2(0f, 0.5f);
                ui.anchoredPosition = new Vector2(1500f, -900f);
                ui.gameObject.AddComponent<BatteryUI>();
            }
            return new GameObject("Grabber").AddComponent<PhysGrabber>();
        }

        static ItemGun Gun(float life = 100f, float drain = 25f)
        {
            var go = new GameObject("Item Gun");
            go.AddComponent<PhysGrabObject>();
            go.AddComponent<ItemBattery>().batteryLife = life;
            var gun = go.AddComponent<ItemGun>();
            gun.batteryDrain = drain;
            return gun;
        }

        static bool Near(Color a, Color b) => Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) + Mathf.Abs(a.a - b.a) < 0.01f;
        static PhysGrabObject Grip(Component c) => c.GetComponent<PhysGrabObject>();
        static TextMeshProUGUI Text => Host.Overlay<TextMeshProUGUI>("Ammo");
        static bool Shown => Host.Overlay("Ammo").activeSelf;

        [Fact]
        public void HoldingAGunShowsItsBulletsBesideTheBatteryBarFlashesOnAShotAndHidesOnLettingGo()
        {
            var grab = Start();
            var gun = Gun();
            grab.Grab(Grip(gun));
            Host.Frames(30);
            Assert.True(Shown);
            Assert.Equal("4", Text.text);
            Assert.Equal(Yellow, Text.color);
            // Left of the bar by the default OffsetX (-86), on its middle line.
            Assert.Equal(new Vector2(1500f - 86f, -900f), Text.rectTransform.anchoredPosition);

            gun.Shoot();
            Host.Frames(1);
            Assert.Equal("3", Text.text);
            Assert.True(Text.color.b > 0.4f, "flashes to the light colour");
            Assert.True(Text.rectTransform.localScale.x > 1.2f, "pops");
            Host.Frames(30);
            Assert.Equal(Yellow, Text.color);
            Assert.Equal(1f, Text.rectTransform.localScale.x);

            grab.Grab(null);
            Host.Frames(60);
            Assert.False(Shown);
        }

        [Fact]
        public void OnlyTheGunHeldOrLookedAtCountsInWholeShotsAndBesideAShownBar()
        {
            var grab = Start();
            var gun = Gun(99f);
            var light = new GameObject("Flashlight");
            light.AddComponent<PhysGrabObject>();
            light.AddComponent<ItemBattery>();

            // Looked at while holding nothing; a part of a shot does not count.
            grab.lookedAtPhysGrabObject = Grip(gun);
            Host.Frames(30);
            Assert.True(Shown);
            Assert.Equal("3", Text.text);

            // Holding another battery item, the gun looked at is not the bar's.
            grab.Grab(light.GetComponent<PhysGrabObject>());
            Host.Frames(60);
            Assert.False(Shown);

            // Float drift: two shots of a ninth still leave seven.
            grab.Grab(null);
            var ninth = Gun(100f, 100f / 9f);
            ninth.Shoot(); ninth.Shoot();
            grab.lookedAtPhysGrabObject = Grip(ninth);
            Host.Frames(90);
            Assert.True(Shown);
            Assert.Equal("7", Text.text);

            // A gun without a reading (no drain per shot) shows nothing, and breaks nothing.
            ninth.batteryDrain = 0f;
            Host.Frames(60);
            Assert.False(Shown);

            // No battery bar on the HUD: no counter, even holding a gun.
            grab = Start(bar: false);
            grab.Grab(Grip(Gun()));
            Host.Frames(60);
            Assert.False(Shown);
        }

        [Fact]
        public void AnotherGunDoesNotFlashAndChargingLightsTheCountWithoutAPop()
        {
            var grab = Start();
            grab.Grab(Grip(Gun()));
            Host.Frames(30);
            Assert.Equal("4", Text.text);

            // A gun that turns up later is found by the next scan; switching to it is no shot.
            var other = Gun(50f);
            Host.Frames(70);
            grab.Grab(Grip(other));
            Host.Frames(1);
            Assert.Equal("2", Text.text);
            Assert.Equal(Yellow, Text.color);
            Assert.Equal(1f, Text.rectTransform.localScale.x);

            other.GetComponent<ItemBattery>().batteryLife = 75f;
            Host.Frames(1);
            Assert.Equal("3", Text.text);
            Assert.True(Near(new Color(1f, 0.96f, 0.58f), Text.color), "lit while charging");
            Assert.Equal(1f, Text.rectTransform.localScale.x);
            Host.Frames(60);
            Assert.Equal(Yellow, Text.color);
        }

        [Fact]
        public void ShowsInALevelOrTheArenaNotInTheShopNorWhenOffAndMovesByTheOffsets()
        {
            var grab = Start("[Ammo Counter]\nOffsetX = 10\nOffsetY = -20\n", "Arena");
            grab.Grab(Grip(Gun()));
            Host.Frames(30);
            Assert.True(Shown);
            Assert.Equal(new Vector2(1510f, -880f), Text.rectTransform.anchoredPosition);

            grab = Start(run: "Shop");
            grab.Grab(Grip(Gun()));
            Host.Frames(60);
            Assert.False(Shown);

            grab = Start();
            grab.Grab(Grip(Gun()));
            Host.Frames(30);
            Assert.True(Shown);
            Plugin.AmmoEnabled.Value = false;
            Host.Frames(1);
            Assert.False(Shown);
            Plugin.AmmoEnabled.Value = true;
        }
    }
}
