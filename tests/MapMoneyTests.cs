using TMPro;
using UnityEngine;
using Xunit;

namespace RepoHudPlus.Tests
{
    public class MapMoneyTests
    {
        static readonly Color MmGreen = new Color(0.45f, 1f, 0.2f, 1f);
        static readonly Color Red = new Color(1f, 0.1f, 0.1f, 1f);
        static readonly Color CvBlue = new Color(0.12f, 0.62f, 1f, 1f);

        /// <summary>
        /// A level with the local map tool (closed), the run's money (thousands), a cart at the
        /// origin holding one valuable worth <paramref name="inCart"/>, and valuables lying apart.
        /// </summary>
        static MapToolController Level(int currency, float inCart, params float[] lying)
        {
            Host.Scene();
            new GameObject("Stats").AddComponent<StatsManager>().runStats["currency"] = currency;
            new GameObject("Cart").AddComponent<PhysGrabCart>();
            Valuable(inCart, Vector3.zero);
            for (int i = 0; i < lying.Length; i++) Valuable(lying[i], new Vector3(10f * (i + 1), 0f, 0f));
            return new GameObject("Map Tool").AddComponent<MapToolController>();
        }

        static ValuableObject Valuable(float dollars, Vector3 at)
        {
            var go = new GameObject("Valuable", typeof(PhysGrabObject));
            go.transform.position = at;
            var v = go.AddComponent<ValuableObject>();
            v.dollarValueCurrent = dollars;
            return v;
        }

        static TextMeshProUGUI T(string name) => Host.Overlay<TextMeshProUGUI>(name);
        static bool Shown(string name) { var go = Host.Overlay(name); return go != null && go.activeInHierarchy; }
        static float X(string name) => T(name).rectTransform.anchoredPosition.x;

        static void Near(Color want, Color got) =>
            Assert.True(Mathf.Abs(want.r - got.r) + Mathf.Abs(want.g - got.g) + Mathf.Abs(want.b - got.b) < 0.01f, "want " + want + ", got " + got);

        /// <summary>Frames until the text changes (at most two seconds); false if it never does.</summary>
        static bool UntilChanged(string name)
        {
            string was = T(name).text;
            for (int i = 0; i < 120; i++) { Host.Frames(1); if (T(name).text != was) return true; }
            return false;
        }

        [Fact]
        public void WithTheMapOpenTheRowReadsTheMoneyLyingInTheCartAndTheBudgetAndClosingHidesIt()
        {
            Host.Start();
            var tool = Level(21, 1500f, 2000f, 345f);
            var gone = Valuable(655f, new Vector3(40f, 0f, 0f));
            Host.Frames(10);
            Assert.False(Shown("MapMoney"));
            Assert.False(Shown("CartValue"));

            tool.Active = true;
            Host.Frames(90);
            Assert.Equal("MONEY ON THE MAP", T("MapMoneyTitle").text);
            Assert.Equal("$3.000", T("MapMoney").text);
            Near(MmGreen, T("MapMoney").color);
            Assert.Equal("CART VALUE", T("CartValueTitle").text);
            Assert.Equal("$1.500", T("CartValue").text);
            Near(CvBlue, T("CartValue").color);
            Assert.Equal("$21K", T("Budget").text);
            // Bottom left (OffsetX 25, OffsetY -100 at 1080p), one row left to right.
            var p = T("MapMoney").rectTransform.anchoredPosition;
            Assert.Equal(25f, p.x, 1);
            Assert.Equal(-(1080f - 100f - 84f), p.y, 1);
            Assert.True(X("MapMoney") + T("MapMoney").preferredWidth < X("CartValue"));
            Assert.True(X("CartValue") + T("CartValue").preferredWidth < X("Budget"));

            // Taking a valuable away lowers the sum and flashes it red, easing back to green.
            UnityEngine.Object.Destroy(gone.gameObject);
            Assert.True(UntilChanged("MapMoney"));
            Assert.Equal("$2.345", T("MapMoney").text);
            Near(Red, T("MapMoney").color);
            Host.Frames(60);
            Near(MmGreen, T("MapMoney").color);

            tool.Active = false;
            Host.Frames(1);
            foreach (var n in new[] { "MapMoney", "MapMoneyTitle", "CartValue", "CartValueTitle", "Budget", "BudgetTitle" })
                Assert.False(Shown(n), n);
        }

        [Fact]
        public void EachSettingHidesOnlyItsOwnPartAndTheBudgetStaysWithoutTheCart()
        {
            Host.Start("[Map Value]\nEnabled = false\n");
            Level(21, 1500f, 2000f).Active = true;
            Host.Frames(30);
            Assert.False(Shown("MapMoney"));
            Assert.False(Shown("MapMoneyTitle"));
            Assert.Equal("$1.500", T("CartValue").text);
            Assert.True(Shown("Budget"));

            Host.Start("[Cart Value]\nEnabled = false\n");
            Level(21, 1500f, 2000f).Active = true;
            Host.Frames(2);
            // The budget shows on every frame (not only when it is read), right of the map money.
            for (int i = 0; i < 40; i++)
            {
                Host.Frames(1);
                Assert.True(Shown("Budget"), "frame " + i);
            }
            Assert.False(Shown("CartValue"));
            Assert.Equal("$2.000", T("MapMoney").text);
            Assert.True(X("MapMoney") + T("MapMoney").preferredWidth < X("Budget"));

            Host.Start("[Money View]\nEnabled = false\n");
            Level(21, 1500f, 2000f).Active = true;
            Host.Frames(30);
            Assert.False(Shown("Budget"));
            Assert.True(Shown("MapMoney"));
            Assert.True(Shown("CartValue"));
        }

        [Fact]
        public void TheRowShowsWhileTheToolOrTheMapIsOpenAndSlidesInEachTimeItOpens()
        {
            // No map tool and no map in the scene: nothing shows, nothing throws.
            Host.Start();
            Level(21, 1500f, 2000f);
            UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<MapToolController>().gameObject);
            Host.Frames(10);
            Assert.False(Shown("MapMoney"));

            // The map alone (no tool of the local player) opens the row too.
            var map = new GameObject("Map").AddComponent<Map>();
            map.Active = true;
            Host.Frames(2);
            Assert.True(Shown("MapMoney"));
            float startX = X("MapMoney"), startY = T("MapMoney").rectTransform.anchoredPosition.y;
            Host.Frames(90);
            Assert.True(startX < X("MapMoney") - 100f);
            Assert.True(startY < T("MapMoney").rectTransform.anchoredPosition.y - 20f);
            Assert.Equal(25f, X("MapMoney"), 1);

            map.Active = false;
            Host.Frames(1);
            Assert.False(Shown("MapMoney"));
            var tool = new GameObject("Map Tool").AddComponent<MapToolController>();
            tool.Active = true;
            Host.Frames(2);
            Assert.True(Shown("MapMoney"));
            Assert.True(X("MapMoney") < 0f);
        }

        [Fact]
        public void TheMapMoneyFlashesRedOnlyWhenTheSumDrops()
        {
            Host.Start();
            var tool = Level(21, 1500f, 2000f);
            var carried = Valuable(800f, Vector3.zero);
            tool.Active = true;
            Host.Frames(60);
            Assert.Equal("$2.000", T("MapMoney").text);

            // A valuable taken out of the cart raises the sum: still green.
            carried.transform.position = new Vector3(0f, 0f, 20f);
            Assert.True(UntilChanged("MapMoney"));
            Assert.Equal("$2.800", T("MapMoney").text);
            Near(MmGreen, T("MapMoney").color);

            // A value that cannot be read keeps the last one seen: no change, no flash.
            carried.dollarValueCurrent = float.NaN;
            Assert.False(UntilChanged("MapMoney"));
            Near(MmGreen, T("MapMoney").color);

            // A drop while the map is closed sets off no flash when it opens again.
            tool.Active = false;
            Host.Frames(2);
            carried.dollarValueCurrent = 300f;
            tool.Active = true;
            Host.Frames(3);
            Assert.Equal("$2.300", T("MapMoney").text);
            Near(MmGreen, T("MapMoney").color);
        }

        [Fact]
        public void TheCartShakesWhiteThenRedWhenMoneyLeavesAndLightWhenItGoesInAndTheBudgetFlashesGreenOnARise()
        {
            Host.Start();
            var tool = Level(21, 1234567f);
            var moved = Valuable(500f, Vector3.zero);
            var stats = UnityEngine.Object.FindObjectOfType<StatsManager>();
            tool.Active = true;
            Host.Frames(60);
            Assert.Equal("$1.235.067", T("CartValue").text);

            // Out of the cart: white at once, then red, shaking (the number leaves the title's x).
            moved.transform.position = new Vector3(50f, 0f, 0f);
            Assert.True(UntilChanged("CartValue"));
            Assert.Equal("$1.234.567", T("CartValue").text);
            Near(Color.white, T("CartValue").color);
            Host.Frames(12);
            Near(Red, T("CartValue").color);
            Assert.NotEqual(X("CartValueTitle") - 4f, X("CartValue"), 1);
            Host.Frames(60);
            Near(CvBlue, T("CartValue").color);
            Assert.Equal(X("CartValueTitle") - 4f, X("CartValue"), 1);

            // Back in: lighter than the blue (not white, not red), and only a light shake.
            moved.transform.position = Vector3.zero;
            Assert.True(UntilChanged("CartValue"));
            Host.Frames(3);
            var c = T("CartValue").color;
            Assert.True(c.r > CvBlue.r && c.r < 0.62f && c.b == 1f, c.ToString());
            Assert.InRange(X("CartValue") - (X("CartValueTitle") - 4f), -3f, 3f);

            // The budget rises: the new sum, flashing green, back to white.
            stats.runStats["currency"] = 25;
            Assert.True(UntilChanged("Budget"));
            Assert.Equal("$25K", T("Budget").text);
            var g = T("Budget").color;
            Assert.True(g.g > 0.95f && g.r < 0.5f, g.ToString());
            Host.Frames(60);
            Near(new Color(0.96f, 0.98f, 1f, 1f), T("Budget").color);
        }
    }
}
