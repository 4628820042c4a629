/*
 * Drives the token overlay, which shows a coin for each scanned box in the level. A token appears
 * once a box is discovered, sits in a row kept for its rarity, and shows hits, heals, low health,
 * extraction marks and breaking. The tests also cover the Alt-and-wheel arrow that chooses the
 * token a shop machine takes, the column offsets, the switch that turns the tokens off, and the
 * WorldType setting that names the box type. Token objects are found by their names Token1, Token2
 * and so on, numbered in scan order from each fresh start.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RepoHudPlus.Tests
{
    public class TokensTests
    {
        // A box lying in the level, away from the player, not yet scanned.
        static CosmeticWorldObject Box(Rarity rarity, float x = 20f)
        {
            // Later boxes are placed at x 30 or 40, so each lies at its own spot apart from the
            // others.
            var go = new GameObject("Box " + rarity);
            go.transform.position = new Vector3(x, 0f, 5f);
            var box = go.AddComponent<CosmeticWorldObject>();
            box.rarity = rarity;
            return box;
        }

        /// <summary>
        /// Reads a private field from the one HudPlus in the scene; a wrong field name makes
        /// GetField return null and the call throw.
        /// </summary>
        static T Hud<T>(string field) =>
            (T)typeof(HudPlus).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Object.FindObjectOfType<HudPlus>());

        /// <summary>
        /// Samples one texel of the coin sprite, so the colour tested is the rarity drawn into the
        /// texture and not the Image tint.
        /// </summary>
        static Color CoinColour(RectTransform token) =>
            token.Find("Coin").GetComponent<Image>().sprite.texture.GetPixel(80, 80);

        /// <summary>
        /// Uses activeSelf, so the child's own flag is read even while its token is hidden.
        /// </summary>
        static bool Active(RectTransform token, string child) => token.Find(child).gameObject.activeSelf;

        [Fact]
        public void ScannedBoxesShowTokensInRarityRowsThatWarnAndShatter()
        {
            Host.Start();
            Host.Scene();
            var common = Box(Rarity.Common);
            var rare = Box(Rarity.Rare, 30f);
            Host.Frames(30);
            Assert.Null(Host.Overlay("Token1"));   // not scanned yet

            common.discovered = rare.discovered = true;
            Host.Frames(60);
            // Token1 is the common box's (scanned first), Token2 the rare one's
            var top = Host.Overlay<RectTransform>("Token1");
            var low = Host.Overlay<RectTransform>("Token2");
            Assert.True(top.gameObject.activeSelf && low.gameObject.activeSelf);
            // 1920x1080: x = W - 40 - 27 - 50, first row 430 + 27 + 26 - 50 down, next row 94 below
            Assert.Equal(1803f, top.anchoredPosition.x, 1f);
            Assert.Equal(1803f, low.anchoredPosition.x, 1f);
            Assert.Equal(-433f, top.anchoredPosition.y, 0.5f);
            // One row lower: -433 - 94 = -527.
            Assert.Equal(-527f, low.anchoredPosition.y, 0.5f);
            Color c0 = CoinColour(top), c1 = CoinColour(low);
            Assert.True(c0.g > c0.r && c0.g > c0.b, "common is green: " + c0);
            Assert.True(c1.b > c1.g && c1.r > c1.g, "rare is purple: " + c1);

            // below half the top token cracks and shows the triangle
            common.Hurt(60f);
            Host.Frames(30);
            // Hurt(60) leaves 40 of the 100 that Hurt(30) and "healed from 70" imply, which is
            // below half.
            Assert.True(Active(top, "Warn"));
            Assert.False(Active(top, "Coin"));
            // The rare token is unaffected by the other box's damage.
            Assert.False(Active(low, "Warn"));

            // the rare box breaks: its coin falls apart, then the token goes
            rare.Hurt(100f);
            Host.Frames(30);
            Assert.False(Active(low, "Coin"));
            Assert.True(Active(low, "Piece0"));
            // The pieces have moved off the token's centre, so the coin is seen to fall apart.
            Assert.NotEqual(Vector2.zero, low.Find("Piece0").GetComponent<RectTransform>().anchoredPosition);
            Host.Frames(60);
            // Only after 60 more frames is the broken token removed, while the damaged but
            // unbroken one stays.
            Assert.Null(Host.Overlay(low.name));
            Assert.NotNull(Host.Overlay(top.name));
        }

        [Fact]
        public void WithAltHeldTheWheelMovesTheArrowAndTheMachineTakesTheChosenToken()
        {
            Host.Start();
            var canvas = Host.Scene();
            var tower = new GameObject("Tower", typeof(RectTransform));
            tower.transform.SetParent(canvas.transform, false);
            var ui = tower.AddComponent<CosmeticTokenUI>();
            var rarities = new[] { Rarity.Common, Rarity.Rare, Rarity.Uncommon };
            for (int i = 0; i < 3; i++)
            {
                var el = new GameObject("Token " + i, typeof(RectTransform));
                el.transform.SetParent(tower.transform, false);
                ((RectTransform)el.transform).anchoredPosition = new Vector2(300f, 200f - 80f * i);
                var graphic = new GameObject("Graphic", typeof(RectTransform));
                graphic.transform.SetParent(el.transform, false);
                ((RectTransform)graphic.transform).sizeDelta = new Vector2(40f, 40f);
                var tok = el.AddComponent<CosmeticTokenUIElement>();
                tok.rarity = rarities[i]; tok.index = i; tok.jumpTransform = el.transform;
                ui.tokenObjects.Add(el);
            }
            var machine = new GameObject("Machine").AddComponent<CosmeticShopMachine>();

            // Alt is held for 2.6 seconds before the arrow is checked.
            FrameRunner.Hold(KeyCode.LeftAlt, true);
            FrameRunner.RunSeconds(2.6f);
            var arrow = Host.Overlay<RectTransform>("RepoHudPlusTokenArrow");
            Assert.True(arrow.gameObject.activeSelf);
            float y0 = arrow.anchoredPosition.y;

            // One wheel notch down.
            FrameRunner.Scroll(new Vector2(0f, -1f));
            Host.Frames(30);
            // The arrow moves exactly one token lower, to Token 1, the Rare one.
            Assert.Equal(y0 - 80f, arrow.anchoredPosition.y, 1f);

            machine.Interact();
            // The machine takes the rarity under the arrow, and that token moves to the end of the
            // tower's list.
            Assert.Equal(Rarity.Rare, machine.interactingRarity);
            Assert.Equal("Token 1", ui.tokenObjects[2].name);
        }

        [Fact]
        public void HitsFlashRedHealsGlowGreenHealthPicksTheTriangleAndExtractionEndsInACheck()
        {
            Host.Start();
            Host.Scene();
            var box = Box(Rarity.Uncommon);
            var other = Box(Rarity.Uncommon, 30f);
            box.discovered = other.discovered = true;
            Host.Frames(60);
            var tok = Host.Overlay<RectTransform>("Token1");
            var coin = tok.Find("Coin").GetComponent<Image>();
            // An untouched coin has no tint.
            Assert.Equal(Color.white, coin.color);

            // Health goes from 100 to 70.
            box.Hurt(30f);
            Host.Frames(2);
            // Within two frames the hit shows as a red tint, which has faded after the 60 frames
            // that follow.
            Assert.True(coin.color.r > 0.9f && coin.color.g < 0.5f, "hit: " + coin.color);
            Host.Frames(60);
            box.health = 90f;   // healed from 70
            Host.Frames(2);
            // A rise in health tints the coin green.
            Assert.True(coin.color.g > coin.color.r + 0.2f && coin.color.g > coin.color.b + 0.2f, "heal: " + coin.color);
            Host.Frames(60);
            // At 90 the health is above half, so no triangle.
            Assert.False(Active(tok, "Warn"));

            // the triangle is yellow at half, red at a quarter
            var tri = tok.Find("Warn").GetComponent<Image>();
            // 40 of 100 is below half, which gives the yellow triangle.
            box.health = 40f;
            Host.Frames(60);
            Assert.True(Active(tok, "Warn"));
            Assert.Same(Hud<Sprite>("triYellowSprite"), tri.sprite);
            // 20 is below a quarter (25), which gives the red one.
            box.health = 20f;
            Host.Frames(60);
            Assert.Same(Hud<Sprite>("triRedSprite"), tri.sprite);

            // leaving the extraction shows the cross; ending inside it shows the check, not a break
            var mark = tok.Find("Mark").GetComponent<Image>();
            box.inExtraction = true;
            Host.Frames(10);
            box.inExtraction = false;
            Host.Frames(10);
            Assert.True(Active(tok, "Mark"));
            // Leaving the extraction shows the cross.
            Assert.Same(Hud<Sprite>("crossSprite"), mark.sprite);
            Host.Frames(90);
            box.inExtraction = true;
            Host.Frames(10);
            // The box vanishes while inside the extraction, which counts as extracted.
            Object.Destroy(box.gameObject);
            Host.Frames(10);
            Assert.Same(Hud<Sprite>("checkSprite"), mark.sprite);
            Assert.True(Active(tok, "Mark"));
            Host.Frames(20);
            // Twenty frames on, Piece0 is still at the centre, so no shatter ran.
            Assert.Equal(Vector2.zero, tok.Find("Piece0").GetComponent<RectTransform>().anchoredPosition);
            Host.Frames(120);
            // The token is removed once the check has shown.
            Assert.Null(Host.Overlay("Token1"));

            // health at zero breaks the token even while the box is still there
            var tok2 = Host.Overlay<RectTransform>("Token2");
            // Health at zero breaks the token even though the box still exists.
            other.health = 0f;
            Host.Frames(30);
            Assert.True(Active(tok2, "Piece0"));
            Host.Frames(60);
            Assert.Null(Host.Overlay("Token2"));
        }

        [Fact]
        public void TokensOfOneRarityShareARowAndTheOffsetsMoveTheColumn()
        {
            Host.Start();
            Host.Scene();
            // Two uncommon boxes and one ultra-rare give two rows, the first holding two tokens.
            var boxes = new[] { Box(Rarity.Uncommon), Box(Rarity.UltraRare, 30f), Box(Rarity.Uncommon, 40f) };
            foreach (var b in boxes) b.discovered = true;
            Host.Frames(90);
            RectTransform t1 = Host.Overlay<RectTransform>("Token1"), t2 = Host.Overlay<RectTransform>("Token2"), t3 = Host.Overlay<RectTransform>("Token3");
            // Tokens of one rarity share the same coin sprite.
            Assert.Same(t1.Find("Coin").GetComponent<Image>().sprite, t3.Find("Coin").GetComponent<Image>().sprite);
            // the second uncommon steps left of the first (x 1803) in the first row
            Assert.Equal(new Vector2(1735f, -433f), t3.anchoredPosition, new Near(1f));

            // Zeroing both offsets moves every token 50 right and 50 down: 1803 becomes 1853 and
            // -433 becomes -483, matching the "- 50" terms above.
            Plugin.CosOffsetX.Value = 0f;
            Plugin.CosOffsetY.Value = 0f;
            Host.Frames(60);
            Assert.Equal(new Vector2(1853f, -483f), t1.anchoredPosition, new Near(1f));
            // The ultra-rare row stays 94 below the first: -483 - 94 = -577.
            Assert.Equal(new Vector2(1853f, -577f), t2.anchoredPosition, new Near(1f));

            // the first row emptied: the next row moves up into its place
            Object.Destroy(boxes[0].gameObject);
            Object.Destroy(boxes[2].gameObject);
            Host.Frames(90);
            // With both uncommons gone, the ultra-rare row takes the first row's place at -483.
            Assert.Equal(new Vector2(1853f, -483f), t2.anchoredPosition, new Near(1f));
        }

        [Fact]
        public void TurnedOffTheTokensSlideOutAndWorldTypeNamesTheBoxType()
        {
            Host.Start();
            Host.Scene();
            var box = Box(Rarity.Rare);
            box.discovered = true;
            Host.Frames(60);
            var tok = Host.Overlay("Token1");
            Assert.True(tok.activeSelf);
            // Turning tokens off hides the existing one once it has slid out.
            Plugin.CosEnabled.Value = false;
            // A box discovered after the switch gets no token at all.
            Box(Rarity.Common, 30f).discovered = true;
            Host.Frames(90);
            Assert.False(tok.activeSelf);
            Assert.Null(Host.Overlay("Token2"));

            // a type name that matches nothing leaves no box type, and so no token
            Host.Start("[Token Show]\nWorldType = NoSuchBox\n");
            Host.Scene();
            Box(Rarity.Rare).discovered = true;
            Host.Frames(30);
            Assert.Null(Host.Overlay("Token1"));

            // "worldobject" matches CosmeticWorldObject regardless of case and as part of its
            // name.
            Host.Start("[Token Show]\nWorldType = worldobject\n");
            Host.Scene();
            Box(Rarity.Rare).discovered = true;
            Host.Frames(30);
            Assert.NotNull(Host.Overlay("Token1"));
        }

        /// <summary>
        /// Compares vectors within a tolerance on each axis, for the asserts on anchored positions.
        /// </summary>
        sealed class Near : System.Collections.Generic.IEqualityComparer<Vector2>
        {
            readonly float tol;
            public Near(float tol) { this.tol = tol; }
            public bool Equals(Vector2 a, Vector2 b) => Mathf.Abs(a.x - b.x) <= tol && Mathf.Abs(a.y - b.y) <= tol;
            /// <summary>
            /// Every vector gets the same hash, so two near vectors are never told apart by a hash
            /// before Equals is asked.
            /// </summary>
            public int GetHashCode(Vector2 v) => 0;
        }
}
}
