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
            var go = new GameObject("Box " + rarity);
            go.transform.position = new Vector3(x, 0f, 5f);
            var box = go.AddComponent<CosmeticWorldObject>();
            box.rarity = rarity;
            return box;
        }

        static T Hud<T>(string field) =>
            (T)typeof(HudPlus).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Object.FindObjectOfType<HudPlus>());

        static Color CoinColour(RectTransform token) =>
            token.Find("Coin").GetComponent<Image>().sprite.texture.GetPixel(80, 80);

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
            var a = Host.Overlay<RectTransform>("Token1");
            var b = Host.Overlay<RectTransform>("Token2");
            var top = a.anchoredPosition.y > b.anchoredPosition.y ? a : b;
            var low = top == a ? b : a;
            Assert.True(top.gameObject.activeSelf && low.gameObject.activeSelf);
            // 1920x1080: x = W - 40 - 27 - 50, first row 430 + 27 + 26 - 50 down, next row 94 below
            Assert.Equal(1803f, top.anchoredPosition.x, 1f);
            Assert.Equal(1803f, low.anchoredPosition.x, 1f);
            Assert.Equal(-433f, top.anchoredPosition.y, 0.5f);
            Assert.Equal(-527f, low.anchoredPosition.y, 0.5f);
            Color c0 = CoinColour(top), c1 = CoinColour(low);
            Assert.True(c0.g > c0.r && c0.g > c0.b, "common is green: " + c0);
            Assert.True(c1.b > c1.g && c1.r > c1.g, "rare is purple: " + c1);

            // below half the top token cracks and shows the triangle
            common.Hurt(60f);
            Host.Frames(30);
            Assert.True(Active(top, "Warn"));
            Assert.False(Active(top, "Coin"));
            Assert.False(Active(low, "Warn"));

            // the rare box breaks: its coin falls apart, then the token goes
            rare.Hurt(100f);
            Host.Frames(30);
            Assert.False(Active(low, "Coin"));
            Assert.True(Active(low, "Piece0"));
            Assert.NotEqual(Vector2.zero, low.Find("Piece0").GetComponent<RectTransform>().anchoredPosition);
            Host.Frames(60);
            Assert.Null(Host.Overlay(low.name));
            Assert.NotNull(Host.Overlay(top.name));
        }
    }
}
