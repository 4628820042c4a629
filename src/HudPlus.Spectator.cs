/*
 * Drives the spectator HUD each frame. It finds the spectate camera and its watched player by
 * reflection, then reads health, energy, battery and upgrades from that player, or health from a
 * heal-view player when nobody is being watched. Each row is shown, placed and slid in or out
 * according to what could be read and which options are on. Helper methods find a numeric
 * head-battery field by scoring reflected field names, locate the dead head's on-screen prompt and
 * icon by scanning scene UI, build a rounded sprite and inventory slots, and gather network ids
 * for an avatar. Slide positions, layout keys, discovered fields and prompt positions live in
 * class fields and carry over between frames.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        /// <summary>
        /// W and H are the canvas size and s multiplies every pixel constant. Each section first
        /// decides a show flag and fills and places its widgets only when that flag is set. It then
        /// always calls SlideRow, so a row that just became hidden keeps animating out instead of
        /// vanishing.
        /// </summary>
        private void UpdateSpectator(float W, float H, float s)
        {
            // Reads the static instance of the SpectateCamera type by reflection. A missing type
            // or instance gives null, which leaves spectating false and skips every watched-player
            // row.
            object camObj = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("SpectateCamera"), "instance");
            object target = null;

            bool spectating = camObj != null && IsSpectating(camObj);
            if (spectating)
            {
                target = ReflectionUtil.Get(camObj, "player");
                // A destroyed Unity object counts as no target, so tracking below means a live
                // player is being watched.
                if (!ReflectionUtil.Alive(target)) target = null;
            }

            bool tracking = target != null;

            // Clamps the frame step to 0.05 s, so a 0.3 s hitch advances the smoothing and slide
            // animations by only one 20 fps step instead of jumping.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

            // The heal view is only queried while no player is tracked, so the watched-player and
            // heal-view modes never apply in the same frame.
            object healSpec = (!tracking && Plugin.HealViewEnabled.Value) ? HealGrabPlayer() : null;
            bool healing = healSpec != null;

            // Head mode: the spectate camera's state name contains "Head".
            bool headMode = false;
            if (spectating && ReflectionUtil.Alive(camObj))
            {
                // A null state becomes an empty string, so ToString cannot throw and head mode
                // stays false.
                string st = (ReflectionUtil.Get(camObj, "currentState") ?? "").ToString();
                headMode = st.IndexOf("Head", StringComparison.OrdinalIgnoreCase) >= 0;
                // Logs only when the state name changes, not every frame.
                if (st != lastSpecState)
                {
                    lastSpecState = st;
                    Plugin.Log.LogInfo("Spectate state: " + st + " (head mode: " + headMode + ")");
                }
            }

            // NaN marks a value that was not read. The show checks below test IsNaN, so a missing
            // field hides its row instead of showing zero.
            float curHealth = float.NaN, maxHealth = float.NaN;
            float curEnergy = float.NaN, maxEnergy = float.NaN, battery = float.NaN;
            if (tracking)
            {
                object hp = ReflectionUtil.Get(target, "playerHealth");
                curHealth = ReflectionUtil.Float(hp, "health");
                maxHealth = ReflectionUtil.Float(hp, "maxHealth");
                // Several alternative field names are passed for energy and its maximum; which one
                // supplies the value is decided inside ReadUtil.Float.
                curEnergy = ReflectionUtil.Float(target, "energyCurrent", "EnergyCurrent", "energy", "stamina");
                maxEnergy = ReflectionUtil.Float(target, "energyStart", "EnergyStart", "maxEnergy", "maxStamina");
                battery = ReflectionUtil.Float(target, "batteryPercent", "flashlightBattery");
            }
            else if (healing)
            {
                object hp = ReflectionUtil.Get(healSpec, "playerHealth");
                curHealth = ReflectionUtil.Float(hp, "health");
                maxHealth = ReflectionUtil.Float(hp, "maxHealth");
            }
            else ResetHpState();

            // Top-left block: Health, Energy bar, upgrade list.
            float baseMargin = 24f * s;

            // Health: top-left while watching, centered while heal-viewing.
            bool showHealth = ((tracking && !headMode && Plugin.ShowSpecHealth.Value) || healing) && !float.IsNaN(curHealth);
            // Health appears only when a number was read, and either a player is watched outside
            // head mode with ShowSpecHealth on, or the heal view is active regardless of that
            // option.
            if (showHealth)
            {
                // The instance id is passed to UpdateHealth, or 0 when the source is not a Unity
                // object.
                UnityEngine.Object hobj = (healing ? healSpec : target) as UnityEngine.Object;
                float hs = s * Plugin.HealthScale.Value;
                float hx = baseMargin, hy = 130f * s;
                if (healing)
                {
                    hpHealStyle = true; // centered, moved up
                    // Centers the block: 84*hs is the icon part plus the text's current preferred
                    // width. For example, W=1920, hs=1 and a 200-wide text give hx = 960 - 142 =
                    // 818. The width comes from the text as last laid out.
                    hx = W / 2f - (84f * hs + hpText.preferredWidth) / 2f;
                    hy = 18f * s;
                }
                else hpHealStyle = false;
                UpdateHealth(hs, hx, hy, curHealth, maxHealth, hobj != null ? hobj.GetInstanceID() : 0, dt);
            }
            else if (tracking || healing)
            {
                // A source exists but health is hidden (head mode, option off or NaN), so the
                // group is hidden and hpPrev is cleared to NaN.
                Show(hpGroup.gameObject, false);
                hpPrev = float.NaN;
            }

            // The off-screen offset is -600*s for a sideways slide. Heal style passes 0 because
            // its vertical slide is applied on the next lines.
            SlideRow(hpWrap, ref hpSl, ref hpSlV, showHealth, hpHealStyle ? 0f : -600f * s, dt);
            if (hpHealStyle && hpWrap.gameObject.activeSelf) // centered: slide up instead of sideways
                hpWrap.anchoredPosition = new Vector2(0f, (1f - hpSl) * 170f * s);
            // Heal style is kept until the row has fully slid out, so an exiting centered block
            // keeps moving up instead of switching to a sideways slide midway.
            if (!showHealth && hpSl <= 0f) hpHealStyle = false;

            // Energy bar.
            bool showStamina = tracking && !headMode && !float.IsNaN(curEnergy);
            if (showStamina)
            {
                // The energy row sits under the health block, whose height grows with HealthScale.
                // With HealthScale 1 and s 1, enY = 230.
                float enY = (130f + 100f * Plugin.HealthScale.Value) * s;
                Place(bolt, baseMargin + 2f * s, enY + 14f * s, 50f * s, 82f * s);
                boltImg.color = EnCyan;
                StatText(enText, enTextRt, baseMargin + 70f * s, enY, curEnergy, maxEnergy, EnCyan, s);
            }
            SlideRow(enWrap, ref enSl, ref enSlV, showStamina, -600f * s, dt);

            // Upgrades: split into up to three columns in the stretch below the
            // health/energy bars, above the spectator block.
            string specUpg = tracking && !headMode && Plugin.ShowUpgrades.Value ? ReadUpgrades(target) : null;
            bool showUpg = !string.IsNullOrEmpty(specUpg);
            if (showUpg)
            {
                string[] ul = specUpg.Split('\n');
                float uEm = 30f * s * Plugin.UpgradesScale.Value;
                // The top edge clears the health block and, only when shown, the 100-unit energy
                // row, plus an 8-unit gap. With HealthScale 1, energy shown and s=1, uTop = 338.
                float uTop = (130f + 100f * Plugin.HealthScale.Value + (showStamina ? 100 : 0) + 8f) * s;
                // The bottom edge stops 12*s above the spectator block when its top is known
                // (positive), else 20*s above the canvas bottom. The available height never drops
                // below 80*s.
                float uBot = specBlockTop > 0f ? specBlockTop - 12f * s : H - 20f * s;
                float uH = Mathf.Max(80f * s, uBot - uTop);
                // Measures line height once. At font size 40, three lines minus one line leaves
                // two line gaps. Dividing by 2 and by 40 gives spacing as a multiple of font size,
                // and anything outside 0.5..3 falls back to 1.25. upgText keeps size 40
                // afterwards.
                if (upgLineH <= 0f)
                {
                    upgText.fontSize = 40f; // measure the font's real line height once
                    float h1 = upgText.GetPreferredValues("A").y;
                    float spacing = (upgText.GetPreferredValues("A\nA\nA").y - h1) / 2f / 40f;
                    upgLineH = spacing > 0.5f && spacing < 3f ? spacing : 1.25f;
                }
                // Items are the lines after the name row.
                int items = Mathf.Max(0, ul.Length - 1);
                int cols = 1;
                float fit = uEm;
                // Tries 1, 2 and 3 columns and stops at the first whose font fits at 70% or more
                // of the wanted size. For example, 20 items, uEm 30, uH 500 and line height 1.25:
                // one column needs 21 rows, giving 19.0 (too small); two columns need 11 rows,
                // giving 36.4, capped to 30, so two columns are used.
                for (cols = 1; cols <= 3; cols++)
                {
                    int rows = (items + cols - 1) / cols + 1; // +1 for the name row
                    fit = Mathf.Min(uEm, uH / (rows * upgLineH));
                    if (fit >= uEm * 0.7f) break;
                }
                // If no count passed, the loop exits with cols = 4. It is clamped to 3 and the fit
                // is recomputed, where (items + 2) / 3 is the rounded-up rows per column.
                if (cols > 3) { cols = 3; fit = Mathf.Min(uEm, uH / (((items + 2) / 3 + 1) * upgLineH)); }
                // The font never goes below 10*s, even if the text then overflows the available
                // height.
                fit = Mathf.Max(fit, 10f * s);
                // Rows per column, rounded up and at least 1.
                int perCol = Mathf.Max(1, (items + cols - 1) / cols);
                // The key combines the text and the column count, so column texts are rebuilt only
                // when either changes. Font size, color and placement are still applied every
                // frame.
                string key = specUpg + "|" + cols;
                bool layoutDirty = key != upgKey;
                upgKey = key;
                float ux = baseMargin;
                for (int c = 0; c < upgCols.Length; c++)
                {
                    TextMeshProUGUI col = upgCols[c];
                    // Column 0 stays on even with zero items so the name row shows. Later columns
                    // turn on only if they receive items. For example, 4 items in 3 columns gives
                    // perCol 2, and column 2 would start at item 4, which is not below 4, so it
                    // stays off.
                    bool on = c < cols && (c == 0 || c * perCol < items);
                    Show(col.gameObject, on);
                    if (!on) continue;
                    if (layoutDirty)
                        col.text = (c == 0 ? ul[0] : " ") + "\n" +
                            string.Join("\n", ul, 1 + c * perCol, Mathf.Max(0, Mathf.Min(perCol, items - c * perCol)));
                    if (Mathf.Abs(col.fontSize - fit) > 0.01f) col.fontSize = fit;
                    col.color = Color.white; // always bright while watching
                    // The height covers perCol rows plus the name row at fit*upgLineH each, plus
                    // 10*s padding.
                    Place(col.rectTransform, ux, uTop, 600f * s, (perCol + 1) * fit * upgLineH + 10f * s);
                    // The next column starts after this one's preferred width plus a 40*s gap.
                    ux += col.preferredWidth + 40f * s;
                }
            }
            SlideRow(upgWrap, ref upgSl, ref upgSlV, showUpg, -600f * s, dt);

            // Head battery: percentage block above the head's action prompt.
            headModeNow = false;

            float hLvlRaw = float.NaN, hMaxRaw = float.NaN;
            bool hInfo = !float.IsNaN(hLvlRaw);
            if (hInfo)
            {
                // Scale against the per-head max when known; otherwise fall back
                // to a rising high-water mark.
                float baseF;
                if (!float.IsNaN(hMaxRaw) && hMaxRaw > 0f) baseF = hMaxRaw;
                else
                {
                    if (hLvlRaw > headMax) headMax = hLvlRaw;
                    baseF = headMax > 0f && headMax <= 1.001f ? 1f // already a 0..1 fraction
                        : Mathf.Max(100f, headMax);
                }
                int hPct = Mathf.RoundToInt(Mathf.Clamp(hLvlRaw / baseF * 100f, 0f, 100f));
                if (hPct != dhLastPct) { dhLastPct = hPct; dhText.text = hPct + "%"; }
                dhText.color = BatteryColor(hPct);
                dhText.fontSize = 44f * s;
                float hBlockH = 60f * s;
                float hTarget = !float.IsNaN(headPromptTop) ? headPromptTop - 8f * s - hBlockH
                    : H - 330f * s;
                if (float.IsNaN(dhY)) { dhY = hTarget; dhYV = 0f; }
                else dhY = Mathf.SmoothDamp(dhY, hTarget, ref dhYV, 0.15f, Mathf.Infinity, dt);
                Place(dhRt, (float.IsNaN(headIconCx) ? W / 2f : headIconCx) - 150f * s, dhY, 300f * s, hBlockH);
            }
            dhAlpha = Mathf.MoveTowards(dhAlpha, hInfo ? 1f : 0f, dt / 0.25f);
            Show(dhText.gameObject, dhAlpha > 0.01f);
            if (dhAlpha > 0.01f)
            {
                Color hc = dhText.color;
                hc.a = dhAlpha;
                dhText.color = hc;
            }

            // Bottom-right: the watched player's battery.
            bool showBattery = tracking && !headMode && !float.IsNaN(battery);
            if (showBattery)
            {
                // Battery is read as a percentage and rounded. At 100 or more it turns green.
                int pct = Mathf.RoundToInt(battery);
                batText.alignment = TextAlignmentOptions.Midline;
                batText.fontSize = 26f * s;
                batText.color = pct >= 100 ? Green : Color.white;
                // Anchored near the bottom-right corner. The slide offset is +200*s, so the row
                // moves out to the right.
                Place(batTextRt, W - 140f * s, H - 130f * s, 100f * s, 30f * s);
                batText.text = pct + "%";
            }
            SlideRow(batWrap, ref batSl, ref batSlV, showBattery, 200f * s, dt);

            // Inventory: the three pocket slots.
            bool wantInv = tracking && !headMode && Plugin.ShowSpecInventory.Value;
            if (wantInv)
            {
                UnityEngine.Object tobj = target as UnityEngine.Object;
                int tid = tobj != null ? tobj.GetInstanceID() : 0;
                // When the watched player's instance id changes or the stored player was
                // destroyed, the cached slot data is cleared and marked dirty for a rescan.
                if (tid != invPlayerId || !ReflectionUtil.Alive(invPlayerObj)) // new player/run
                {
                    invPlayerId = tid;
                    invPlayerObj = target;
                    ClearInventory();
                    invDirty = true;
                }
            }
            // Both the scan flag and the inventory update run every frame, so the inventory can
            // also slide out when it is no longer wanted.
            invScanWanted = wantInv;
            UpdateSpecInventory(W, H, s, wantInv, dt);
        }

        /// <summary>
        /// Plain substring test against each key. Callers pass lowercased text and lowercase keys.
        /// With no keys it returns false.
        /// </summary>
        private static bool HasAny(string lc, params string[] keys)
        {
            foreach (string k in keys) if (lc.Contains(k)) return true;
            return false;
        }

        private static bool IsNumber(Type t)
        {
            // Only float, int and double fields count, so fields of types such as long or byte are
            // never candidates.
            return t == typeof(float) || t == typeof(int) || t == typeof(double);
        }

        /// <summary>
        /// Walks from the owner's runtime type up through its base types. DeclaredOnly lists each
        /// field once, at its own level, and the walk stops at the first UnityEngine type. With an
        /// empty name filter, fields whose lowercased name contains energy or battery match;
        /// otherwise only an exact, case-insensitive name match counts.
        /// </summary>
        private static void AddCands(List<HeadField> list, string label, object owner, string only)
        {
            if (!ReflectionUtil.Alive(owner)) return;
            for (Type t = owner.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (t.Namespace != null && t.Namespace.StartsWith("UnityEngine")) break;
                foreach (FieldInfo fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                     BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsNumber(fi.FieldType)) continue;
                    string lc = fi.Name.ToLowerInvariant();
                    bool hit = string.IsNullOrEmpty(only) ? HasAny(lc, "energy", "battery")
                                                          : lc == only.ToLowerInvariant();
                    if (!hit) continue;
                    list.Add(new HeadField { label = label, owner = owner, fi = fi });
                }
            }
        }

        /// <summary>
        /// Returns NaN for a null owner or a value that Convert.ToSingle cannot convert.
        /// </summary>
        private static float Num(HeadField h)
        {
            try { return h.owner == null ? float.NaN : Convert.ToSingle(h.fi.GetValue(h.owner)); }
            catch { return float.NaN; }
        }

        /// <summary>
        /// Rebuilds the candidate list from the death head, the spectate camera and the local
        /// avatar, in that order. It picks the best-scoring field as headSrc and a matching maximum
        /// field on the same owner as headMaxSrc, then logs every candidate.
        /// </summary>
        private void DiscoverHeadBattery(object cam)
        {
            headCands.Clear();
            headSrc = null;
            headMaxSrc = null;
            string only = "";

            object avatar = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PlayerAvatar"), "instance");
            object head = null;
            if (ReflectionUtil.Alive(avatar))
            {
                head = ReflectionUtil.Get(avatar, "playerDeathHead");
                // Falls back to scanning every PlayerDeathHead in the scene. The first one found
                // is taken, but any later head whose playerAvatar equals the local avatar replaces
                // it, so among several owned heads the last one wins.
                if (!ReflectionUtil.Alive(head))
                {
                    Type ht = ReflectionUtil.GetTypeByName("PlayerDeathHead");
                    if (ht != null)
                        foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(ht))
                        {
                            object pa = ReflectionUtil.Get(o, "playerAvatar");
                            if (head == null || (ReflectionUtil.Alive(pa) && pa.Equals(avatar))) head = o;
                        }
                }
            }

            AddCands(headCands, "PlayerDeathHead", head, only);
            AddCands(headCands, "SpectateCamera", cam, only);
            AddCands(headCands, "PlayerAvatar", avatar, only);

            // Score: head-specific names beat generic ones; max/drain/rate fields are skipped.
            // With an armed field name no scoring is done.
            int best = int.MinValue;
            foreach (HeadField c in headCands)
            {
                string lc = c.Name.ToLowerInvariant();
                int score = 0;
                if (string.IsNullOrEmpty(only))
                {
                    // Names that look like limits, rates or timers are dropped before scoring.
                    if (HasAny(lc,
                            "max", "start", "total", "drain", "rate", "speed", "cost", "regen",
                            "time", "timer", "cooldown", "multiplier", "upgrade"))
                        continue;
                    // For example, headEnergy on PlayerDeathHead scores 3 + 2 + 1 + 1 = 7, while
                    // energyCurrent on PlayerAvatar scores 1. Because only a strictly higher score
                    // replaces the pick, a tie keeps the earlier candidate, which favors head
                    // fields.
                    if (lc.Contains("head")) score += 3;
                    if (c.label == "PlayerDeathHead") score += 2;
                    else if (c.label == "SpectateCamera") score += 1;
                    if (lc.Contains("energy")) score += 1;
                    if (lc.Contains("battery")) score += 1;
                    if (lc == "headenergy") score += 1;
                }
                if (score > best) { best = score; headSrc = c; }
            }
            if (headSrc != null)
            {
                // The stem drops "current", so energyCurrent gives energy and energyStart on the
                // same owner is picked as the maximum. The search stops at the first match.
                string stem = headSrc.Name.ToLowerInvariant().Replace("current", "");
                foreach (HeadField c in headCands)
                {
                    if (c == headSrc || c.owner != headSrc.owner) continue;
                    string lc = c.Name.ToLowerInvariant();
                    if (HasAny(lc, "max", "start", "total") && lc.Contains(stem)) { headMaxSrc = c; break; }
                }
            }

            List<string> shown = new List<string>();
            foreach (HeadField c in headCands)
                shown.Add(c.label + "." + c.Name + "=" + Num(c)
                          + (c == headSrc ? " <- USED" : c == headMaxSrc ? " <- max" : ""));
            Plugin.Log.LogInfo("[HeadBattery] candidates: " +
                (shown.Count > 0 ? string.Join(" | ", shown)
                                 : "none found (set Spectator/DeadHeadBatteryField)"));
        }

        /// <summary>
        /// When no source exists or its owner was destroyed, rediscovery runs at most once per
        /// second and NaN is returned until a field is found. max stays NaN unless a maximum field
        /// was paired.
        /// </summary>
        private float ReadHeadBattery(object cam, out float max)
        {
            max = float.NaN;
            if (headSrc == null || !ReflectionUtil.Alive(headSrc.owner))
            {
                if (Time.unscaledTime < nextHeadDiscover) return float.NaN;
                nextHeadDiscover = Time.unscaledTime + 1f;
                DiscoverHeadBattery(cam);
                headDiscovered = true;
                if (headSrc == null) return float.NaN;
            }
            // Live values of all candidates are logged at most 8 times, at least 4 seconds apart.
            if (headLogs < 8 && Time.unscaledTime >= nextHeadLog)
            {
                nextHeadLog = Time.unscaledTime + 4f;
                headLogs++;
                List<string> live = new List<string>();
                foreach (HeadField c in headCands) live.Add(c.label + "." + c.Name + "=" + Num(c));
                Plugin.Log.LogInfo("[HeadBattery] live: " + string.Join(" | ", live));
            }
            float v = Num(headSrc);
            if (headMaxSrc != null) max = Num(headMaxSrc);
            return v;
        }

        private void ResetHeadBattery()
        {
            // Returns early when nothing was discovered or placed. Otherwise it clears the fields
            // and resets both timers to 0, so the next read rediscovers and logs immediately.
            if (headSrc == null && !headDiscovered && float.IsNaN(dhY)) return;
            headSrc = null;
            headMaxSrc = null;
            headCands.Clear();
            headDiscovered = false;
            headLogs = 0;
            headMax = 0f;
            dhLastPct = -1;
            dhY = float.NaN;
            dhYV = 0f;
            headPromptTop = float.NaN;
            nextHeadDiscover = 0f;
            nextHeadLog = 0f;
        }


        /// <summary>
        /// Converts a text's rect corners to canvas coordinates with y measured top-down.
        /// World-space canvases, and texts with no canvas, are measured with GlyphBounds instead.
        /// </summary>
        private bool PromptBox(TMP_Text t, float W, float H, out float x0, out float x1, out float yTop, out float yBot)
        {
            x0 = x1 = yTop = yBot = 0f;
            Canvas rc = t.canvas != null ? t.canvas.rootCanvas : null;
            if (rc == null || rc.renderMode == RenderMode.WorldSpace)
                return GlyphBounds(t, W, H, out x0, out x1, out yTop, out yBot);
            Vector3[] corners = new Vector3[4];
            t.rectTransform.GetWorldCorners(corners);
            // Overlay canvases pass a null camera to WorldToScreenPoint, as RectTransformUtility
            // expects.
            Camera cc = rc.renderMode == RenderMode.ScreenSpaceOverlay ? null : rc.worldCamera;
            // Clamped to at least 1 to avoid dividing by zero.
            float sw = Mathf.Max(1f, Screen.width), sh = Mathf.Max(1f, Screen.height);
            float l = float.MaxValue, r = float.MinValue, b = float.MaxValue, tp = float.MinValue;
            foreach (Vector3 cn in corners)
            {
                Vector2 sp = RectTransformUtility.WorldToScreenPoint(cc, cn);
                l = Mathf.Min(l, sp.x); r = Mathf.Max(r, sp.x);
                b = Mathf.Min(b, sp.y); tp = Mathf.Max(tp, sp.y);
            }
            // For example, on a 2560x1440 screen with a 1920x1080 canvas, a screen point at (1280,
            // 1440) maps to x 960 and yTop 0.
            x0 = l / sw * W; x1 = r / sw * W;
            yTop = (1f - tp / sh) * H; yBot = (1f - b / sh) * H; // our y is top-down
            return true;
        }

        /// <summary>
        /// Outside head mode, the prompt and icon positions are cleared so the placement code falls
        /// back to its defaults.
        /// </summary>
        private void ScanHeadPrompt()
        {
            if (!headModeNow || root == null)
            {
                headPromptTop = float.NaN;
                headIconTop = float.NaN;
                headIconCx = float.NaN;
                return;
            }
            try
            {
                float W = root.rect.width, H = root.rect.height;
                // A canvas without height returns early and keeps the previous values.
                if (H < 1f) return;
                float bestY = float.MaxValue;
                float promptCx = float.NaN;
                int iconHits = 0;
                float iconBestY = float.MaxValue;
                float iconBestCx = float.NaN;
                // Head icon: a small non-text graphic under a head object, outside
                // our own HUD and spectator list.
                foreach (Graphic g in FindObjectsOfType<Graphic>())
                {
                    if (g == null || g is TMP_Text) continue;
                    if (!g.gameObject.activeInHierarchy || g.transform.IsChildOf(root)) continue;
                    if (g.canvas == null || !g.canvas.enabled || g.color.a < 0.05f) continue;
                    if (specListTr != null && g.transform.IsChildOf(specListTr)) continue; // our list
                    string gp = PathOf(g.transform);
                    // only graphics under a head
                    if (gp.IndexOf("head", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (gp.IndexOf("Spectate", StringComparison.OrdinalIgnoreCase) >= 0) continue; // our list
                    if (gp.IndexOf("Menu Player Listed", StringComparison.OrdinalIgnoreCase) >= 0) continue; // live player list, not the head
                    if (gp.IndexOf("Player UI Head", StringComparison.OrdinalIgnoreCase) >= 0) continue; // spectate target switcher
                    float x0, x1, yTop, yBot;
                    if (!RectBounds(g.rectTransform, W, H, out x0, out x1, out yTop, out yBot)) continue;
                    // Keeps only graphics whose top is at or below 55% of the canvas height and
                    // whose bottom stays within 2% past the bottom edge, and whose width is
                    // between 8 units and a quarter of the canvas.
                    if (yTop < 0.55f * H || yBot > 1.02f * H) continue;
                    if (x1 - x0 < 8f || x1 - x0 > 0.25f * W) continue;
                    iconHits++;
                    if (headIconLogs < 6 && gp != headIconLast)
                    {
                        headIconLast = gp;
                        headIconLogs++;
                        Plugin.Log.LogInfo("[HeadIcon] candidate: " + gp + " x " + x0.ToString("F0") + ".." + x1.ToString("F0")
                            + " y " + yTop.ToString("F0") + ".." + yBot.ToString("F0")
                            + " (canvas " + W.ToString("F0") + "x" + H.ToString("F0") + ")");
                    }
                    // The topmost graphic, with the smallest yTop, becomes the icon.
                    if (yTop < iconBestY) { iconBestY = yTop; iconBestCx = (x0 + x1) / 2f; }
                }
                headIconTop = iconBestY < float.MaxValue ? iconBestY : float.NaN;
                headIconCx = iconBestCx;
                // Pass 1: visible texts - the world prompt near the head, and the
                // topmost action prompt ending in the key E or [E] in the lower half.
                float anchorTop = float.MaxValue;
                float anchorCx = float.NaN;
                foreach (TMP_Text t in FindObjectsOfType<TMP_Text>())
                {
                    if (t == null || !t.gameObject.activeInHierarchy) continue;
                    if (t.transform.IsChildOf(root)) continue;
                    if (t.canvas == null || !t.canvas.enabled || t.alpha < 0.05f) continue;
                    if (specListTr != null && t.transform.IsChildOf(specListTr)) continue; // our list
                    string s = t.GetParsedText();
                    if (string.IsNullOrWhiteSpace(s)) continue;
                    float x0, x1, yTop, yBot;
                    if (!PromptBox(t, W, H, out x0, out x1, out yTop, out yBot)) continue;
                    float tcx = (x0 + x1) / 2f;
                    // Diagnostic logging only. It covers short texts in the lower half outside
                    // some path names, is capped at 40 entries, and is deduplicated by text plus a
                    // horizontal bucket of 5% of the width.
                    if (yTop >= 0.5f * H && yBot <= 1.01f * H && s.Trim().Length > 0 && s.Trim().Length <= 30
                        && PathOf(t.transform).IndexOf("World Space", StringComparison.OrdinalIgnoreCase) < 0
                        && PathOf(t.transform).IndexOf("Screen", StringComparison.OrdinalIgnoreCase) < 0
                        && PathOf(t.transform).IndexOf("Spectate", StringComparison.OrdinalIgnoreCase) < 0
                        && headScanLogs < 40)
                    {
                        if (headScanSeen.Add(s.Trim() + "|" + (int)(tcx / (0.05f * W))))
                        {
                            headScanLogs++;
                            Plugin.Log.LogInfo("[HeadScan] text '" + s.Trim() + "' at " + PathOf(t.transform)
                                + " x " + x0.ToString("F0") + ".." + x1.ToString("F0")
                                + " y " + yTop.ToString("F0") + ".." + yBot.ToString("F0")
                                + " (canvas " + W.ToString("F0") + "x" + H.ToString("F0") + ")");
                        }
                    }
                    if (headEDiagLogs < 12
                        && System.Text.RegularExpressions.Regex.IsMatch(s.Trim(), @"(^|[\s\[])[eE]\]?$"))
                    {
                        if (headScanSeen.Add("E|" + s.Trim() + "|" + (int)(tcx / (0.05f * W))))
                        {
                            headEDiagLogs++;
                            Plugin.Log.LogInfo("[HeadScan] E-text '" + s.Trim() + "' at " + PathOf(t.transform)
                                + " canvas " + t.canvas.rootCanvas.name + "/" + t.canvas.rootCanvas.renderMode
                                + " x " + x0.ToString("F0") + ".." + x1.ToString("F0")
                                + " y " + yTop.ToString("F0") + ".." + yBot.ToString("F0"));
                        }
                    }
                    // The topmost matching E prompt in the lower half becomes the anchor.
                    if (yTop >= 0.5f * H && yBot <= 1.01f * H
                        && System.Text.RegularExpressions.Regex.IsMatch(s.Trim(), @"(^|[\s\[])[eE]\]?$")) // the head's own action prompt
                    {
                        if (yTop < anchorTop) { anchorTop = yTop; anchorCx = tcx; }
                    }
                    // World prompt near the head icon, else near the screen center
                    if ((float.IsNaN(headIconCx) ? tcx >= 0.3f * W && tcx <= 0.7f * W
                            : Mathf.Abs(tcx - headIconCx) < 0.12f * W)
                        && yTop >= 0.55f * H && yBot <= 1.01f * H && yTop < bestY)
                    {
                        bestY = yTop;
                        promptCx = tcx;
                    }
                }
                headPromptTop = bestY < float.MaxValue ? bestY : float.NaN;
                // A visible E prompt wins over everything else. It is cached in headAnchorTop and
                // headAnchorCx, and the icon top is cleared so the fallback pass cannot pull the
                // position.
                if (anchorTop < float.MaxValue)
                {
                    headAnchorTop = anchorTop;
                    headAnchorCx = anchorCx;
                    headPromptTop = anchorTop;
                    headIconCx = anchorCx;
                    headIconTop = float.NaN;
                    return;
                }
                // Pass 1b: the head's E prompt while it is hidden. Inactive texts are
                // scanned at most every two seconds and the topmost match is cached
                // in headAnchorTop.
                if (float.IsNaN(headAnchorTop) && Time.unscaledTime >= nextHeadInactive)
                {
                    nextHeadInactive = Time.unscaledTime + 2f; // results are cached; don't walk every frame
                    float ia = float.MaxValue, iax = float.NaN;
                    foreach (TMP_Text t in Resources.FindObjectsOfTypeAll<TMP_Text>())
                    {
                        if (t == null || t.gameObject.activeInHierarchy) continue;
                        if (!t.gameObject.scene.IsValid() || t.transform.IsChildOf(root)) continue;
                        if (specListTr != null && t.transform.IsChildOf(specListTr)) continue; // our list
                        string s = t.text;
                        if (string.IsNullOrWhiteSpace(s)) continue;
                        if (!System.Text.RegularExpressions.Regex.IsMatch(s.Trim(), @"(^|[\s\[])[eE]\]?$")) continue;
                        float x0, x1, yTop, yBot;
                        if (!PromptBox(t, W, H, out x0, out x1, out yTop, out yBot)) continue;
                        if (yTop < 0.5f * H || yBot > 1.01f * H) continue;
                        if (yTop < ia)
                        {
                            ia = yTop;
                            iax = (x0 + x1) / 2f;
                            Plugin.Log.LogInfo("[HeadScan] hidden prompt '" + s.Trim() + "' at " + PathOf(t.transform)
                                + " x " + x0.ToString("F0") + ".." + x1.ToString("F0")
                                + " y " + yTop.ToString("F0") + ".." + yBot.ToString("F0"));
                        }
                    }
                    if (ia < float.MaxValue)
                    {
                        headAnchorTop = ia;
                        headAnchorCx = iax;
                    }
                }
                // A cached anchor is reused even while its prompt is hidden.
                if (!float.IsNaN(headAnchorTop))
                {
                    headPromptTop = headAnchorTop;
                    headIconCx = headAnchorCx;
                    headIconTop = float.NaN;
                    return;
                }

                // Pass 2: fall back to the world prompt's center and the icon's top.
                if (float.IsNaN(headIconCx) && !float.IsNaN(promptCx))
                    headIconCx = promptCx;
                if (!float.IsNaN(headIconTop))
                {
                    if (float.IsNaN(headPromptTop) || headIconTop < headPromptTop)
                        headPromptTop = headIconTop;
                }
            }
            catch { headPromptTop = float.NaN; headIconTop = float.NaN; }
        }

        /// <summary>
        /// Builds a 64x64 white alpha mask of a rounded square with corner radius 14 from a signed
        /// distance d, where alpha = clamp(0.5 - d) gives about a one-pixel soft edge. At pixel
        /// (31, 31), dx = dy = -17.5 and d = -31.5, so alpha is 255. At corner pixel (0, 0), d ≈
        /// 5.1, so alpha is 0.
        /// </summary>
        private static Sprite MakeRound()
        {
            int n = 64;
            float r = 14f;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // distance to the nearest corner circle => alpha mask (AA edge)
                    float dx = Mathf.Abs(x + 0.5f - n / 2f) - (n / 2f - r);
                    float dy = Mathf.Abs(y + 0.5f - n / 2f) - (n / 2f - r);
                    float d = Mathf.Sqrt(Mathf.Max(dx, 0f) * Mathf.Max(dx, 0f) + Mathf.Max(dy, 0f) * Mathf.Max(dy, 0f))
                            + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
                    byte a = (byte)(Mathf.Clamp01(0.5f - d) * 255f);
                    px[y * n + x] = new Color32(255, 255, 255, a);
                }
            tex.SetPixels32(px);
            tex.Apply();
            // The 18-pixel nine-slice border on every side keeps the corners intact when the
            // sprite is stretched over a slot.
            return Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(18f, 18f, 18f, 18f));
        }

        /// <summary>
        /// Creates InvSlots slot boxes, each with a rounded panel, an initially hidden
        /// aspect-preserving icon and a centered number text, and stores them in invUi, which must
        /// hold at least InvSlots entries.
        /// </summary>
        private void BuildInventoryWidget(RectTransform parent)
        {
            for (int i = 0; i < InvSlots; i++)
            {
                InvSlot sl = new InvSlot();
                sl.rt = NewRt("InvSlot" + (i + 1), parent);     // slot box moves and sizes as one
                sl.panel = AddImage(sl.rt, roundSprite);
                sl.iconRt = NewRt("Icon", sl.rt);
                sl.icon = sl.iconRt.gameObject.AddComponent<Image>();
                sl.icon.raycastTarget = false;
                sl.icon.preserveAspect = true;
                sl.icon.gameObject.SetActive(false);
                sl.num = NewText("Num", sl.rt);
                sl.numRt = sl.num.rectTransform;
                sl.num.alignment = TextAlignmentOptions.Midline;
                if (fontAsset != null) sl.num.font = fontAsset; // regular HUD face
                invUi[i] = sl;
            }
        }

        /// <summary>
        /// Clears only the cached per-slot data; the slot widgets are left as they are.
        /// </summary>
        private void ClearInventory()
        {
            for (int i = 0; i < InvSlots; i++)
            {
                invSprites[i] = null;
                invNames[i] = null;
                invFilled[i] = false;
            }
        }

        private static int ToInt(object o, int def)
        {
            // Returns def for null or for a value that cannot be converted to int.
            try { return o == null ? def : Convert.ToInt32(o); }
            catch { return def; }
        }

        /// <summary>
        /// Appends the avatar's PhotonView ViewID, its owner actor number read two ways, and the
        /// grabber's ViewID. Unreadable values become int.MinValue and are removed at the end,
        /// together with any such entries already in the list. Duplicates are kept.
        /// </summary>
        private static void AddIds(List<int> ids, object avatar)
        {
            if (!ReflectionUtil.Alive(avatar)) return;
            object pv = ReflectionUtil.Get(avatar, "photonView");
            if (ReflectionUtil.Alive(pv))
            {
                ids.Add(ToInt(ReflectionUtil.Get(pv, "ViewID"), int.MinValue));
                ids.Add(ToInt(ReflectionUtil.Get(pv, "OwnerActorNr"), int.MinValue));
                ids.Add(ToInt(ReflectionUtil.Get(ReflectionUtil.Get(pv, "Owner"), "ActorNumber"), int.MinValue));
            }
            object pg = ReflectionUtil.Get(avatar, "physGrabber");
            object gv = ReflectionUtil.Alive(pg) ? ReflectionUtil.Get(pg, "photonView") : null;
            if (ReflectionUtil.Alive(gv)) ids.Add(ToInt(ReflectionUtil.Get(gv, "ViewID"), int.MinValue));
            ids.RemoveAll(v => v == int.MinValue);
        }
    }
}
