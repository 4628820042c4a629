/*
 * Tests the extraction rings: one ring per extraction point that has a goal, each showing the
 * point's haul as a percentage of its goal, with the fill in the BarColor setting until the goal
 * is met and green after it. Counter builds the GoalUI counter whose left edge the rings line up
 * against. Point creates points whose haulCurrent and haulGoal drive each ring, and the rings
 * appear as overlays Bar0, Bar1 and so on in the order the points were created. Pct and Fill read
 * a ring's Percent text and Fill image.
 */
using System.Linq;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RepoHudPlus.Tests
{
    public class ExtractionTests
    {
        /// <summary>
        /// Orange is the expected fill before a point reaches its goal, and Green the fill after.
        /// </summary>
        static readonly Color Orange = new Color(1f, 0.42f, 0f), Green = new Color(0.2f, 1f, 0.3f);

        static TextMeshProUGUI Counter(Canvas hud)
        {
            var rt = new GameObject("Goal", typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(hud.transform, false);
            // With anchors and pivot all at the top-left corner, anchoredPosition (400, −40) is
            // the counter's top-left corner, so its left edge is x 400.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(400f, -40f);
            rt.sizeDelta = new Vector2(300f, 50f);
            rt.gameObject.AddComponent<GoalUI>();
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            t.text = "$1K / $4K";
            t.fontSize = 40f;
            return t;
        }

        static ExtractionPoint Point(float haul, float goal)
        {
            var ep = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
            ep.haulCurrent = haul; ep.haulGoal = goal;
            return ep;
        }

        static string Pct(string bar) => Host.Overlay(bar).transform.Find("Percent").GetComponent<TextMeshProUGUI>().text;
        static Image Fill(string bar) => Host.Overlay(bar).transform.Find("Fill").GetComponent<Image>();

        /// <summary>
        /// Sums the absolute RGB differences and needs them under 0.01 in total; alpha is not
        /// compared.
        /// </summary>
        static void Near(Color want, Color got) => Assert.True(Mathf.Abs(want.r - got.r) + Mathf.Abs(want.g - got.g) + Mathf.Abs(want.b - got.b) < 0.01f, $"want {want}, got {got}");

        [Fact]
        public void EachPointGetsItsRingBesideTheCounterAndTurnsGreenAtTheGoal()
        {
            Host.Start();
            Counter(Host.Scene());
            Point(1000f, 4000f);
            var b = Point(1000f, 2000f);
            Host.Frames(90);

            // 1000 of 4000 gives 25% for the first point and 1000 of 2000 gives 50% for the
            // second, which also shows as a fill amount of 0.5.
            Assert.Equal("25%", Pct("Bar0"));
            Assert.Equal("50%", Pct("Bar1"));
            Assert.Equal(0.5f, Fill("Bar1").fillAmount, 3);
            Near(Orange, Fill("Bar0").color);
            // The ring ends at the counter's glyph left edge (x 400) less the gap (8 * UiScale 1.5)
            // plus OffsetX 10; the next ring sits one row (46 * 1.5 + 12) lower.
            var r0 = (RectTransform)Host.Overlay("Bar0").transform;
            var r1 = (RectTransform)Host.Overlay("Bar1").transform;
            // The ring's right edge, x plus width, is expected at 400 − 12 + 10 = 398.
            Assert.Equal(400f - 12f + 10f, r0.anchoredPosition.x + r0.sizeDelta.x, 1);
            Assert.Equal(r0.anchoredPosition.y - 81f, r1.anchoredPosition.y, 1);

            // 2500 over a goal of 2000 is expected to read "100%", not 125%.
            b.haulCurrent = 2500f;
            Host.Frames(90);
            Assert.Equal("100%", Pct("Bar1"));
            Near(Green, Fill("Bar1").color);
            Near(Orange, Fill("Bar0").color);
        }

        [Fact]
        public void BarColorTakesHexWithOrWithoutHashAndKeepsTheLastGoodOneOnABadValue()
        {
            Host.Start();
            Counter(Host.Scene());
            Point(1f, 2f);
            Plugin.ExtractionColor.Value = "00BFFF";
            Host.Frames(2);
            Near(new Color(0f, 0.749f, 1f), Fill("Bar0").color);

            // The log is emptied first, so Assert.Single finds exactly one warning for the bad
            // value even after 30 frames.
            ManualLogSource.Lines.Clear();
            Plugin.ExtractionColor.Value = "#blue";
            Host.Frames(30);
            Near(new Color(0f, 0.749f, 1f), Fill("Bar0").color);
            Assert.Single(ManualLogSource.Lines, l => l.Contains("BarColor '#blue'"));

            // Eight hex digits carry an alpha as well; Near compares only the RGB part.
            Plugin.ExtractionColor.Value = "#FF2D9580";
            Host.Frames(2);
            Near(new Color(1f, 0.176f, 0.584f), Fill("Bar0").color);
        }

        [Fact]
        public void AGoneOrGoallessPointFreesItsRingAndNoRingShowsOutsideALevelOrWhenOff()
        {
            Host.Start();
            Counter(Host.Scene());
            var a = Point(1f, 2f);
            Point(1f, 4f);
            // A point with a goal of 0 gets no ring, which is why Bar2 is never made.
            var idle = Point(0f, 0f);
            Host.Frames(40);
            Assert.True(Host.Overlay("Bar1").activeSelf);
            Assert.Null(Host.Overlay("Bar2"));

            Object.Destroy(a.gameObject);
            Host.Frames(40);
            // Once a point is destroyed, only one of the two rings is still active.
            Assert.Equal(1, Enumerable.Range(0, 2).Count(i => Host.Overlay("Bar" + i).activeSelf));

            Plugin.ExtractionEnabled.Value = false;
            Host.Frames(2);
            Assert.False(Host.Overlay("Bar0").activeSelf || Host.Overlay("Bar1").activeSelf);

            Plugin.ExtractionEnabled.Value = true;
            // With the setting back on, a run of "Shop" (not a level) still shows no ring.
            SemiFunc.Run = "Shop";
            Host.Frames(40);
            Assert.False(Host.Overlay("Bar0").activeSelf || Host.Overlay("Bar1").activeSelf);
        }
    }
}
