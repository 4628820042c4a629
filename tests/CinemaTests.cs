using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RepoHudPlus.Tests
{
    /// <summary>Cinematic mode, the moon alert and the screen effects.</summary>
    public class CinemaTests
    {
        // ---- helpers: the stand-in scene ----

        static T Field<T>(string name) =>
            (T)typeof(HudPlus).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(Object.FindObjectOfType<HudPlus>());

        /// <summary>A flashlight with its light, owned by the given player.</summary>
        static Light Flashlight(PlayerAvatar owner)
        {
            // The controller sits under the owner's transform and also has its PlayerAvatar field
            // set, and the Light is a child of the controller; the F1 test finds the controller
            // back from the light with GetComponentInParent, which depends on this nesting.
            var fc = new GameObject("Flashlight").AddComponent<FlashlightController>();
            fc.transform.SetParent(owner.transform, false);
            fc.PlayerAvatar = owner;
            fc.spotlight = new GameObject("Spot").AddComponent<Light>();
            fc.spotlight.transform.SetParent(fc.transform, false);
            return fc.spotlight;
        }

        /// <summary>
        /// Puts a TextMeshProUGUI with a RectTransform under the given canvas; the moon tests
        /// afterwards only change its text or active state and expect HudPlus to react to that.
        /// </summary>
        static TextMeshProUGUI GameText(Canvas canvas, string text)
        {
            var t = new GameObject("Moon Message", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            t.transform.SetParent(canvas.transform, false);
            t.text = text;
            return t;
        }

        /// <summary>The local player's health and tumble, and the main camera at the origin looking along +z.</summary>
        static (PlayerHealth hp, PlayerTumble tumble) Body(int health = 100)
        {
            // Health and tumble are added to the existing local avatar rather than a new one, and
            // the camera exists only to be found by its MainCamera tag; the stun-flash test places
            // grenades along z relative to it, positive ahead and negative behind.
            var me = PlayerAvatar.instance;
            me.playerHealth = me.gameObject.AddComponent<PlayerHealth>();
            me.playerHealth.health = health;
            me.tumble = new GameObject("Tumble").AddComponent<PlayerTumble>();
            me.tumble.transform.SetParent(me.transform, false);
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            return (me.playerHealth, me.tumble);
        }

        static void Grenade(Vector3 at, string name = "Item Grenade Stun", bool armed = true)
        {
            // The name picks the grenade kind: the stun test expects only the default stun name to
            // flash, and "Item Grenade Explosive" not. Every grenade gets a 0.5 s timer, and armed
            // maps straight to isActive.
            var g = new GameObject(name).AddComponent<ItemGrenade>();
            g.transform.position = at;
            g.grenadeTimer = 0.5f;
            g.isActive = armed;
        }

        /// <summary>
        /// Every call is one press followed by two frames, so the tests can assert on its effect
        /// right after.
        /// </summary>
        static void Press(KeyCode k) { FrameRunner.Press(k); Host.Frames(2); }

        static float Alpha(string name)
        {
            // An image that is inactive anywhere up its hierarchy reads as 0 even if its colour
            // still has alpha left.
            var img = Host.Overlay<Image>(name);
            return img != null && img.gameObject.activeInHierarchy ? img.color.a : 0f;
        }

        // ---- cinematic mode ----

        [Fact]
        public void F1HidesTheHudCanvasesAndTheOwnFlashlightF2LeavesItLitAndF2AgainBringsAllBack()
        {
            Host.Start();
            var canvas = Host.Scene();
            // Besides the HUD canvas from Host.Scene there are two more canvases; F1 is expected
            // to disable "Menu HUD" but leave "World Labels" on, and to turn off only the local
            // player's flashlight, not the other player's.
            var other = new GameObject("Menu HUD", typeof(RectTransform)).AddComponent<Canvas>();
            var world = new GameObject("World Labels", typeof(RectTransform)).AddComponent<Canvas>();
            var theirs = Flashlight(new GameObject("Other").AddComponent<PlayerAvatar>());
            var mine = Flashlight(PlayerAvatar.instance);
            Host.Frames(5);

            Press(KeyCode.F1);
            Assert.False(canvas.enabled);
            // Hiding goes beyond disabling: a CanvasGroup with alpha 0 is expected on the HUD
            // canvas, and after leaving cinematic mode it must be removed again.
            Assert.Equal(0f, canvas.GetComponent<CanvasGroup>().alpha);
            Assert.False(other.enabled);
            Assert.True(world.enabled);
            Assert.False(mine.enabled);
            Assert.True(mine.GetComponentInParent<FlashlightController>().hideFlashlight);
            Assert.True(theirs.enabled);
            // Hidden it stays, whatever turns the canvas back on.
            canvas.enabled = true;
            Host.Frames(1);
            Assert.False(canvas.enabled);

            // F2 from F1 switches mode: the HUD stays hidden, the flashlight comes back.
            Press(KeyCode.F2);
            Assert.False(canvas.enabled);
            Assert.True(mine.enabled);
            // Thirty more frames check that nothing turns the flashlight off again once F2 has
            // taken over from F1.
            Host.Frames(30);
            Assert.True(mine.enabled);

            // A second F2 leaves cinematic mode: all canvases and both lights are back, and the
            // plugin's RepoHudPlusRoot overlay is active again.
            Press(KeyCode.F2);
            Assert.True(canvas.enabled && other.enabled && mine.enabled && theirs.enabled);
            Assert.Null(canvas.GetComponent<CanvasGroup>());
            Assert.True(Host.Overlay("RepoHudPlusRoot").activeInHierarchy);
        }

        [Fact]
        public void NoneAndUnknownKeyNamesAreInertAChangedNameIsReadAgainAndMenusBlockTheKey()
        {
            // The cinematic key is set to None and the keep-flashlight key to an unknown name;
            // both must be inert, so neither F1 nor F2 (the keys used when nothing is set, as the
            // first test shows) hides the HUD.
            Host.Start("[Other]\nCinematicToggle = None\nCinematicKeepFlashlightToggle = Banana\n");
            var canvas = Host.Scene();
            Host.Frames(3);
            Press(KeyCode.F1);
            Press(KeyCode.F2);
            Assert.True(canvas.enabled);

            // The setting is changed while running and is expected to be read again, trimmed and
            // case-insensitive: " f9 " acts as F9, and F1 no longer toggles, so the HUD stays
            // hidden after it.
            Plugin.CinemaKey.Value = " f9 ";
            Press(KeyCode.F9);
            Assert.False(canvas.enabled);
            Press(KeyCode.F1);
            Assert.False(canvas.enabled);
            Press(KeyCode.F9);
            Assert.True(canvas.enabled);

            // Once the cursor has been locked, a freed cursor is an open menu: the key does nothing.
            Cursor.lockState = CursorLockMode.Locked;
            Press(KeyCode.F9);
            Assert.False(canvas.enabled);
            // Once the cursor is freed again, the next F9 is ignored and the HUD stays hidden.
            Cursor.lockState = CursorLockMode.None;
            Press(KeyCode.F9);
            Assert.False(canvas.enabled);
        }

        // ---- moon alert ----

        [Fact]
        public void JudgingTextShowsTheMoonTopRightAndTheApprovingTextAddsTheCheck()
        {
            Host.Start();
            var canvas = Host.Scene();
            // After 60 frames with the judging text shown, the MoonAlert image is expected fully
            // opaque and MoonMark still inactive.
            var msg = GameText(canvas, "The Moon is judging...");
            Host.Frames(60);

            var moon = Host.Overlay<Image>("MoonAlert");
            Assert.True(moon.gameObject.activeInHierarchy);
            Assert.Equal(1f, moon.color.a, 3);
            var rt = moon.rectTransform;
            // On a 1920-wide layout the expected spot is x = 1920 − 348 = 1572, y = −237, at 200 ×
            // 200.
            Assert.Equal(new Vector2(1920f - 348f, -237f), rt.anchoredPosition);
            Assert.Equal(new Vector2(200f, 200f), rt.sizeDelta);
            Assert.False(Host.Overlay("MoonMark").activeSelf);

            msg.text = "THE MOON APPROVES!";
            Host.Frames(30);
            var mark = Host.Overlay<Image>("MoonMark");
            Assert.True(mark.gameObject.activeInHierarchy);
            // The sprite is compared by identity with the plugin's own private checkSprite, not
            // just checked for being set.
            Assert.Same(Field<Sprite>("checkSprite"), mark.sprite);
            Assert.Equal(new Vector2(100f, -100f), mark.rectTransform.anchoredPosition);
        }

        [Fact]
        public void RejectionOrAnInterruptedJudgingShowsTheCrossAndTheVerdictGoes()
        {
            Host.Start();
            var canvas = Host.Scene();
            var msg = GameText(canvas, "THE MOON IS JUDGING");
            Host.Frames(60);
            // A rejection also matches the approval words: the rejection wins.
            msg.text = "THE MOON DISAPPROVES";
            Host.Frames(30);
            // The cross is the plugin's private crossSprite, compared by identity.
            Assert.Same(Field<Sprite>("crossSprite"), Host.Overlay<Image>("MoonMark").sprite);
            Assert.True(Host.Overlay("MoonMark").activeInHierarchy);
            // The verdict fades once its time is up, and the moon hides.
            msg.gameObject.SetActive(false);
            // Four seconds after the text goes away the verdict has run out, and the moon itself
            // is expected inactive.
            FrameRunner.RunSeconds(4f);
            Assert.False(Host.Overlay("MoonAlert").activeSelf);

            // A short judging that stops with no verdict counts as interrupted after 10 s.
            msg = GameText(canvas, "THE MOON IS JUDGING");
            FrameRunner.RunSeconds(1f);
            msg.gameObject.SetActive(false);
            // After 9 s without the text there is still no mark; after 10.5 s the cross shows,
            // which brackets the 10 s wait for an interrupted judging.
            FrameRunner.RunSeconds(9f);
            Assert.False(Host.Overlay("MoonMark").activeSelf);
            FrameRunner.RunSeconds(1.5f);
            Assert.True(Host.Overlay("MoonMark").activeInHierarchy);
            Assert.Same(Field<Sprite>("crossSprite"), Host.Overlay<Image>("MoonMark").sprite);
        }

        [Fact]
        public void ScaleAndOffsetsMoveTheMoonAndTheSwitchOrTheShopHideIt()
        {
            Host.Start("[Moon Alert]\nScale = 1.5\nOffsetX = 20\nOffsetY = -30\n");
            var canvas = Host.Scene();
            // A Spanish judging line also triggers the moon, so the phrase match is not tied to
            // English.
            GameText(canvas, "LA LUNA ESTÁ JUZGANDO");
            Host.Frames(60);
            var rt = Host.Overlay<RectTransform>("MoonAlert");
            // Scale 1.5 gives 300 × 300, and x moves from 1920 − 348 to 1920 − 248 + 20 = 1692 as
            // the size grows by 100 and OffsetX adds 20; y is −(237 − 30) = −207, so OffsetY = −30
            // raises the moon by 30 while scale leaves y alone.
            Assert.Equal(new Vector2(1920f - 248f + 20f, -(237f - 30f)), rt.anchoredPosition);
            Assert.Equal(new Vector2(300f, 300f), rt.sizeDelta);

            // Switched off, the moon hides within two frames; switched on again while the text is
            // still shown, it comes back.
            Plugin.MoonNoticeEnabled.Value = false;
            Host.Frames(2);
            Assert.False(rt.gameObject.activeSelf);
            Plugin.MoonNoticeEnabled.Value = true;
            Host.Frames(60);
            Assert.True(rt.gameObject.activeSelf);

            // With SemiFunc.Run set to "Shop" the moon is expected hidden even though the judging
            // text is still there.
            SemiFunc.Run = "Shop";
            Host.Frames(40);
            Assert.False(rt.gameObject.activeSelf);
        }

        // ---- screen effects ----

        [Fact]
        public void ADropInHealthShowsTheRedVignetteWhichFades()
        {
            Host.Start();
            Host.Scene();
            var (hp, _) = Body(100);
            Host.Frames(10);
            // With health steady at 100 nothing is shown.
            Assert.Equal(0f, Alpha("HurtVignette"));

            // A 20-point drop from 100 to 80; six frames later the vignette is red (r 0.85, g
            // 0.04) with alpha between 0.5 and 0.8.
            hp.health = 80;
            Host.Frames(6);
            var hurt = Host.Overlay<Image>("HurtVignette");
            Assert.True(hurt.gameObject.activeInHierarchy);
            Assert.Equal(0.85f, hurt.color.r, 3);
            Assert.Equal(0.04f, hurt.color.g, 3);
            float a = hurt.color.a;
            Assert.InRange(a, 0.5f, 0.8f);
            Host.Frames(20);
            // Twenty frames later the alpha must have fallen by at least 0.1 yet still be above
            // 0.01, and one second more leaves the image inactive, not just transparent.
            Assert.InRange(Alpha("HurtVignette"), 0.01f, a - 0.1f);
            FrameRunner.RunSeconds(1f);
            Assert.False(hurt.gameObject.activeSelf);

            // The switch turns it off.
            Plugin.HurtVignetteEnabled.Value = false;
            // A drop to 50 that would otherwise show the vignette.
            hp.health = 50;
            Host.Frames(6);
            Assert.Equal(0f, Alpha("HurtVignette"));
        }

        [Fact]
        public void StunFlashStrengthFollowsDistanceFacingArmingTheIntensityAndTheLevelStart()
        {
            // Intensity 0.8 scales every expected alpha (10 m ahead: 0.5 × 0.8 = 0.4), and the 2 s
            // duration sets how long the flash fades.
            Host.Start("[Screen Effects]\nStunFlashIntensity = 0.8\nStunFlashDuration = 2\n");
            Host.Scene();
            Body();
            // In the first 4 s of a level nothing flashes.
            Grenade(new Vector3(0f, 0f, 2f));
            FrameRunner.RunSeconds(1f);
            Assert.Equal(0f, Alpha("StunFlash"));
            // This brings the run to 4.5 s, past the quiet first 4 s, before the next grenade is
            // placed.
            FrameRunner.RunSeconds(3.5f);

            // 50 m away: too far.
            Grenade(new Vector3(0f, 0f, 50f));
            FrameRunner.RunSeconds(1f);
            Assert.Equal(0f, Alpha("StunFlash"));

            // 10 m ahead: half strength times the intensity, white over the rest of the HUD,
            // then it fades over the duration.
            Grenade(new Vector3(0f, 0f, 10f));
            FrameRunner.RunSeconds(0.7f);
            var flash = Host.Overlay<Image>("StunFlash");
            Assert.Equal(new Color(1f, 1f, 1f, 0.4f), flash.color);
            // The flash image's parent is the last child of its own parent, so the flash layer
            // draws over every other HUD layer.
            Assert.Equal(flash.transform.parent.parent.childCount - 1, flash.transform.parent.GetSiblingIndex());
            // At 0.7 + 1.3 = 2 s after placing, the flash must be faint but not gone; 1.2 s later
            // it is gone.
            FrameRunner.RunSeconds(1.3f);
            Assert.InRange(Alpha("StunFlash"), 0.02f, 0.2f);
            FrameRunner.RunSeconds(1.2f);
            Assert.Equal(0f, Alpha("StunFlash"));

            // 2 m behind: full strength times 0.55.
            Grenade(new Vector3(0f, 0f, -2f));
            FrameRunner.RunSeconds(0.7f);
            // 0.55 × 0.8 = 0.44, checked to two decimals: being behind lowers the flash even at 2
            // m.
            Assert.Equal(0.55f * 0.8f, Alpha("StunFlash"), 2);
            // Three seconds let this flash fade out before the next case.
            FrameRunner.RunSeconds(3f);

            // Never armed but blown up close by: it counts; at 10 m it does not.
            Grenade(new Vector3(0f, 0f, 10f), armed: false);
            FrameRunner.RunSeconds(0.3f);
            // Destroying an unarmed grenade is expected to count as it going off: at 10 m that
            // gives no flash, at 3 m the full 0.8.
            Object.Destroy(Object.FindObjectOfType<ItemGrenade>().gameObject);
            FrameRunner.RunSeconds(0.3f);
            Assert.Equal(0f, Alpha("StunFlash"));
            Grenade(new Vector3(0f, 0f, 3f), armed: false);
            FrameRunner.RunSeconds(0.3f);
            Object.Destroy(Object.FindObjectOfType<ItemGrenade>().gameObject);
            FrameRunner.RunSeconds(0.3f);
            Assert.Equal(0.8f, Alpha("StunFlash"), 2);
            FrameRunner.RunSeconds(3f);

            // Other grenades and the switch turned off: no flash.
            Grenade(new Vector3(0f, 0f, 2f), name: "Item Grenade Explosive");
            FrameRunner.RunSeconds(0.7f);
            Assert.Equal(0f, Alpha("StunFlash"));
            Plugin.StunFlashEnabled.Value = false;
            Grenade(new Vector3(0f, 0f, 2f));
            FrameRunner.RunSeconds(0.7f);
            Assert.Equal(0f, Alpha("StunFlash"));
        }

        [Fact]
        public void TumbleWingsAndTheTumbleLaunchKeepTheBlueVignetteUntilTheyEnd()
        {
            Host.Start();
            Host.Scene();
            var (_, tumble) = Body();
            var me = PlayerAvatar.instance;
            Host.Frames(10);

            // With the upgrade flag and tumbling both set, the colour is a fixed blue (0.1, 0.5,
            // 1) at alpha 0.4 to 0.6, held for 3 s more while tumbling lasts.
            me.upgradeTumbleWingsVisualsActive = true;
            tumble.isTumbling = true;
            FrameRunner.RunSeconds(0.5f);
            var wing = Host.Overlay<Image>("WingsVignette");
            Assert.True(wing.gameObject.activeInHierarchy);
            Assert.Equal(new Color(0.1f, 0.5f, 1f, wing.color.a), wing.color);
            Assert.InRange(wing.color.a, 0.4f, 0.6f);
            FrameRunner.RunSeconds(3f);
            Assert.InRange(Alpha("WingsVignette"), 0.4f, 0.6f);
            // Standing up ends it even while the upgrade still says active.
            tumble.isTumbling = false;
            FrameRunner.RunSeconds(1f);
            Assert.Equal(0f, Alpha("WingsVignette"));

            // The local launch sound: blue while tumbling, until 4 s have passed.
            me.upgradeTumbleWingsVisualsActive = false;
            tumble.isTumbling = true;
            // Playing the tumble's own launch sound at the player's position starts the blue
            // vignette without the upgrade flag; it is still there after 1 s and gone after 5 s.
            tumble.tumbleLaunchSound.Play(me.transform.position);
            FrameRunner.RunSeconds(1f);
            Assert.InRange(Alpha("WingsVignette"), 0.4f, 0.6f);
            FrameRunner.RunSeconds(4f);
            Assert.Equal(0f, Alpha("WingsVignette"));
            // Another sound does not count.
            new Sound().Play(me.transform.position);
            FrameRunner.RunSeconds(1f);
            Assert.Equal(0f, Alpha("WingsVignette"));
            // The switch turns it off.
            Plugin.WingsVignetteEnabled.Value = false;
            // The switch is off, so the upgrade flag together with tumbling, which showed the
            // vignette before, now shows nothing.
            me.upgradeTumbleWingsVisualsActive = true;
            FrameRunner.RunSeconds(1f);
            Assert.Equal(0f, Alpha("WingsVignette"));
        }

        [Fact]
        public void BeingHealedShowsTheGreenVignetteButComingBackFromZeroDoesNot()
        {
            // A 1 s heal duration lets the test expect the vignette inactive one second after the
            // rise.
            Host.Start("[Screen Effects]\nHealVignetteDuration = 1\n");
            Host.Scene();
            var (hp, _) = Body(40);
            Host.Frames(10);
            // A rise from 40 to 60 counts as a heal; the expected green channel is 0.85.
            hp.health = 60;
            Host.Frames(10);
            var heal = Host.Overlay<Image>("HealVignette");
            Assert.True(heal.gameObject.activeInHierarchy);
            Assert.Equal(0.85f, heal.color.g, 3);
            FrameRunner.RunSeconds(1f);
            Assert.False(heal.gameObject.activeSelf);

            // Going to 0 and then to 30 is a return from zero, which must not show green.
            hp.health = 0;
            Host.Frames(10);
            hp.health = 30;
            Host.Frames(10);
            Assert.Equal(0f, Alpha("HealVignette"));

            // Healing a teammate next to you counts; one far away does not.
            var me = PlayerAvatar.instance;
            // Two teammates, 2 m and 30 m from the local player, both start at 50; half a second
            // passes before either is healed.
            var near = Teammate(new Vector3(2f, 0f, 0f));
            var far = Teammate(new Vector3(30f, 0f, 0f));
            FrameRunner.RunSeconds(0.5f);
            far.health = 80;
            FrameRunner.RunSeconds(0.5f);
            Assert.Equal(0f, Alpha("HealVignette"));
            near.health = 80;
            FrameRunner.RunSeconds(0.3f);
            Assert.True(Alpha("HealVignette") > 0.1f);
            // The switch turns it off.
            Plugin.HealVignetteEnabled.Value = false;
            // One second lets the earlier green fade before the switch-off case is checked.
            FrameRunner.RunSeconds(1f);
            near.health = 95;
            FrameRunner.RunSeconds(0.3f);
            Assert.Equal(0f, Alpha("HealVignette"));
        }

        /// <summary>
        /// A separate PlayerAvatar with its own PlayerHealth at 50, so raising it to 80 or 95 is a
        /// heal on a player other than the local one.
        /// </summary>
        static PlayerHealth Teammate(Vector3 at)
        {
            var p = new GameObject("Teammate").AddComponent<PlayerAvatar>();
            p.transform.position = at;
            p.playerHealth = p.gameObject.AddComponent<PlayerHealth>();
            p.playerHealth.health = 50;
            return p.playerHealth;
        }
    }
}
