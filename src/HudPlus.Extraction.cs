/*
 * Draws the extraction-point rings beside the game's haul counter. ScanCounterTexts collects the
 * counter's texts into counterTexts; each frame UpdateBars has PlaceBars measure those texts
 * through MeasureCounter into the counter* anchor, then read each point's haul and goal and hand
 * one slot per counting point to LayoutBar. Per-point easing and flash state lives in extract,
 * keyed by instance id. Slots are marked wanted each frame, and those left unmarked are freed.
 * BarColor caches the parsed colour setting between frames.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        // The game's extraction counter: the texts of its GoalUI are preferred; without one, a
        // HUD text whose path names the goal or the haul stands in. Rescanned every second.
        void ScanCounterTexts()
        {
            nextCounterScan = Time.unscaledTime + 1f;
            counterTexts.Clear();
            // Set only when GoalUI texts were found, so the log can tell the two sources apart.
            counterPreferred = false;
            try
            {
                var goalType = ReflectionUtil.GetTypeByName("GoalUI");
                if (goalType != null)
                {
                    foreach (var o in FindObjectsOfType(goalType))
                    {
                        var c = o as Component;
                        if (c == null) continue;
                        // Inactive children count too, while texts under our own root are skipped
                        // so the rings never measure themselves.
                        foreach (var t in c.GetComponentsInChildren<TMP_Text>(true))
                            if (root == null || !t.transform.IsChildOf(root)) counterTexts.Add(t);
                    }
                    counterPreferred = counterTexts.Count > 0;
                }
                if (counterTexts.Count == 0)
                {
                    // Only active texts come back from this search. A path is matched in lower
                    // case, so a parent named "Goal" matches "goal".
                    foreach (var t in FindObjectsOfType<TMP_Text>())
                    {
                        if (root != null && t.transform.IsChildOf(root)) continue;
                        string p = PathOf(t.transform).ToLowerInvariant();
                        if (p.Contains("goal") || p.Contains("haul")) counterTexts.Add(t);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Extraction] counter scan failed: " + e.Message); }
            bool found = counterTexts.Count > 0;
            // Logged only when the counter turns from found to lost or back, not on every scan.
            if (found != counterFound)
                Plugin.Log.LogInfo("[Extraction] counter text " + (found ? "found (" + (counterPreferred ? "GoalUI" : "by name") + ")" : "lost"));
            counterFound = found;
        }

        // One ring per extraction point with a goal, beside the counter text: Fill is the share of
        // the goal already hauled, Percent reads it. A point that goes away frees its ring.
        void UpdateBars(float W, float H, float s)
        {
            // Mark and sweep: PlaceBars sets wanted on the slots it uses. When extraction is off
            // or outside a level, every owned slot is freed and hidden.
            foreach (var sl in slots) sl.wanted = false;
            if (Plugin.ExtractionEnabled.Value && inLevel) PlaceBars(W, H, s);
            foreach (var sl in slots)
            {
                if (sl.wanted || sl.owner == 0) continue;
                sl.owner = 0;
                sl.go.SetActive(false);
            }
        }

        void PlaceBars(float W, float H, float s)
        {
            // The step is capped at 0.05s so a long frame does not make the easing jump.
            float now = Time.unscaledTime, dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            MeasureCounter(W, H, s, now, dt);
            Color col = BarColor();
            // A square ring, 46 units at 1080p: at H 1080 and scale 1 it is 46 wide with a gap of
            // 8.
            trackH = trackW = 46f * s * Plugin.ExtractionUiScale.Value;
            float gap = 8f * s * Plugin.ExtractionUiScale.Value;
            float right = counterLeft - gap + Plugin.ExtractionOffsetX.Value * s;
            // The first ring is centred on the counter text and later rows go down by trackH +
            // gap. With counterTop 40 and counterBottom 80 at s 1, y is 60 - 23 = 37, then 91.
            float y = (counterTop + counterBottom) / 2f - trackH / 2f + Plugin.ExtractionOffsetY.Value * s;
            int row = 0;
            foreach (var ep in extractionPoints)
            {
                if (ep == null) continue;
                int id = ep.GetInstanceID();
                // The state is created on first sight and kept across frames for the easing and
                // the flash.
                if (!extract.TryGetValue(id, out var st)) extract[id] = st = new ExtractState();
                float haul, goal;
                try
                {
                    haul = ReflectionUtil.Float(ep, "haulCurrent", "haul", "currentHaul");
                    goal = ReflectionUtil.Float(ep, "haulGoal", "goal", "extractionHaulGoal");
                    ReadExtractState(ep, st);
                }
                catch (Exception e)
                {
                    if (moveLogs < 5) { moveLogs++; Plugin.Log.LogWarning("[Extraction] reading a point failed: " + e.Message); }
                    // A point that fails to read gets no ring this frame, so its slot stays
                    // unwanted and is freed.
                    continue;
                }
                // No goal yet: the point is not counting, so it gets no ring.
                st.hidden = float.IsNaN(goal) || goal <= 0f;
                if (st.hidden) continue;
                // An unreadable haul counts as 0. A haul of 1000 against 4000 gives 0.25; 3000
                // against 3000 gives 1, reached, drawn in Green.
                float share = Mathf.Clamp01((float.IsNaN(haul) ? 0f : haul) / goal);
                bool reached = share >= 1f;
                // Starts once as the eased value heads for 1. By the time the 0.6s flash ends, the
                // value has snapped to 1, so it does not restart.
                if (reached && st.shown < 1f && st.flashUntil < now) st.flashUntil = now + 0.6f;
                st.shown = Mathf.SmoothDamp(st.shown, share, ref st.vel, 0.2f, Mathf.Infinity, dt);
                // Snapping ends the slow creep near the target, so the percent text stops
                // changing.
                if (Mathf.Abs(st.shown - share) < 0.001f) { st.shown = share; st.vel = 0f; }

                var sl = SlotFor(id);
                sl.wanted = true;
                LayoutBar(sl, st, right, y + row * (trackH + gap), reached ? Green : col, now, s, dt);
                // Only rings that are shown take a row, so hidden points leave no gap.
                row++;
            }
        }

        void LayoutBar(BarSlot sl, ExtractState st, float right, float targetY, Color col, float now, float s, float dt)
        {
            sl.targetY = targetY;
            // A y of NaN marks a slot with no place yet. It starts at its row instead of easing in
            // from elsewhere.
            if (float.IsNaN(sl.y)) sl.y = targetY;
            sl.y = Mathf.SmoothDamp(sl.y, sl.targetY, ref sl.yVel, 0.15f, Mathf.Infinity, dt);
            // While slide rises to 1 the row fades in, and its (1 - slide) * 40 offset moves it in
            // from the left.
            sl.slide = Mathf.SmoothDamp(sl.slide, 1f, ref sl.slideVel, SlideTime, Mathf.Infinity, dt);
            sl.group.alpha = sl.slide;

            // A shown 0.254 becomes "25%". The text is rebuilt only on a change, and
            // ForceMeshUpdate keeps preferredWidth current for the width below.
            int pct = Mathf.RoundToInt(st.shown * 100f);
            if (pct != sl.lastPct) { sl.lastPct = pct; sl.text.text = pct + "%"; sl.text.ForceMeshUpdate(); }
            sl.text.fontSize = trackH * 0.45f;
            sl.layoutW = sl.text.preferredWidth + 4f * s;

            // The row is the text plus the ring, with its right edge at right. The text sits
            // first, and track and fill overlap at layoutW.
            float w = sl.layoutW + trackW;
            Place(sl.rt, right - w - (1f - sl.slide) * 40f * s, sl.y, w, trackH);
            Place(sl.textRt, 0f, 0f, sl.layoutW - 4f * s, trackH);
            Place(sl.trackRt, sl.layoutW, 0f, trackW, trackH);
            Place(sl.fillRt, sl.layoutW, 0f, trackW, trackH);
            // The glow is 1.6 times the ring and centred on it: for a 46 ring it is 73.6, shifted
            // back by 13.8 each way.
            float g = trackW * 1.6f;
            Place(sl.glowRt, sl.layoutW - (g - trackW) / 2f, -(g - trackH) / 2f, g, g);

            sl.fill.fillAmount = st.shown;
            sl.fill.color = col;
            sl.track.color = new Color(0f, 0f, 0f, 0.45f);
            sl.text.color = col;
            // The glow flashes for a moment when the goal is reached.
            float flash = st.flashUntil > now ? (st.flashUntil - now) / 0.6f : 0f;
            // The glow alpha falls from 0.85 to 0.25 as the flash runs out.
            sl.glow.color = new Color(col.r, col.g, col.b, 0.25f + 0.6f * flash);
        }

        // The counter text's glyph box (live*), and the anchor the rings follow (counter*): it
        // snaps to the first sighting in a level, then eases after the text; while the text is
        // not seen the last anchor stays; with no sighting yet the rings sit at the top left.
        void MeasureCounter(float W, float H, float s, float now, float dt)
        {
            float l = float.MaxValue, r = float.MinValue, tp = float.MaxValue, bt = float.MinValue;
            foreach (var t in counterTexts)
            {
                if (t == null || !t.gameObject.activeInHierarchy || t.alpha < 0.05f || string.IsNullOrEmpty(t.text)) continue;
                if (!GlyphBounds(t, W, H, out float x0, out float x1, out float yTop, out float yBot)) continue;
                l = Mathf.Min(l, x0); r = Mathf.Max(r, x1); tp = Mathf.Min(tp, yTop); bt = Mathf.Max(bt, yBot);
            }
            // Fresh: no sighting since the level loaded, so the anchor snaps instead of easing.
            bool fresh = liveSeenAt < levelLoadedAt;
            if (l <= r)
            {
                liveLeft = l; liveTop = tp; liveBottom = bt; liveSeenAt = now;
                // The ease does not depend on frame rate: at a dt of 1/60 it moves about 22% of
                // the way each frame.
                float k = fresh ? 1f : 1f - Mathf.Exp(-15f * dt);
                counterLeft = Mathf.Lerp(counterLeft, liveLeft, k);
                counterTop = Mathf.Lerp(counterTop, liveTop, k);
                counterBottom = Mathf.Lerp(counterBottom, liveBottom, k);
                counterCx = Mathf.Lerp(counterCx, (l + r) / 2f, k);
            }
            else if (fresh)
            {
                // Default anchor in 1080p units, scaled by s.
                counterLeft = 300f * s; counterTop = 40f * s; counterBottom = 80f * s; counterCx = 360f * s;
            }
            // Logs a move of over 20 units, at most five times in all; the count is shared with
            // point read failures.
            if (moveLogs < 5 && (Mathf.Abs(counterCx - lastLogX) > 20f * s || Mathf.Abs(counterTop - lastLogY) > 20f * s))
            {
                moveLogs++; lastLogX = counterCx; lastLogY = counterTop;
                Plugin.Log.LogInfo("[Extraction] counter at x " + counterCx.ToString("F0") + ", y " + counterTop.ToString("F0") + (l <= r ? "" : " (not seen)"));
            }
        }

        // The point's state, logged when it changes.
        static void ReadExtractState(UnityEngine.Object ep, ExtractState st)
        {
            st.stateObj = ReflectionUtil.Get(ep, "currentState", "state");
            // A missing state reads as "", so such a point is logged once with an empty state.
            st.lastState = st.stateObj != null ? st.stateObj.ToString() : "";
            if (st.lastState == st.loggedState) return;
            st.loggedState = st.lastState;
            Plugin.Log.LogInfo("[Extraction] point " + ep.GetInstanceID() + ": " + st.lastState);
        }

        // BarColor as RRGGBB or RRGGBBAA, '#' optional. A value that is not hex is logged once and
        // the last good colour stays.
        Color BarColor()
        {
            string hex = Plugin.ExtractionColor.Value ?? "";
            // Caches by the raw setting, so parsing and the bad-value warning happen only when the
            // setting changes.
            if (hex == parsedHex) return parsedColor;
            parsedHex = hex;
            string h = hex.Trim().TrimStart('#');
            if ((h.Length == 6 || h.Length == 8) && uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
            {
                // Six digits get full alpha: "FF6B00" becomes 0xFF6B00FF.
                if (h.Length == 6) v = (v << 8) | 0xFF;
                // Bytes are taken from the top down as r, g, b, a: 0xFF6B00FF gives 1, 107/255 ≈
                // 0.42, 0 and 1.
                parsedColor = new Color((v >> 24) / 255f, ((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f);
                badHexLogged = false;
            }
            else if (!badHexLogged)
            {
                badHexLogged = true;
                Plugin.Log.LogWarning("[Extraction] BarColor '" + hex + "' is not a hex colour (e.g. #FF6B00): keeping the last good one");
            }
            return parsedColor;
        }
    }
}
