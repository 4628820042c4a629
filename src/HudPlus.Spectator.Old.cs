/*
 * Builds the spectator HUD once per frame. It reads the spectated player, or the player held in a
 * heal grab, through reflection. Those values feed stacked rows for health, energy, upgrades,
 * flashlight battery and inventory, and each row slides in or out through SlideRow. Rows share
 * layout state across frames: the upgrades block reads specBlockTop, which the inventory update
 * wrote on the previous frame, and the inventory cache is keyed by the spectated player's instance
 * id. The remaining helpers do four jobs: pick a death-head battery field by scoring reflected
 * field names, find on-screen key prompts and head icons, build the inventory slot widgets and
 * their rounded sprite, and collect network ids for an avatar.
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
        /// W and H are the canvas size and s is the UI scale. The order matters: vitals are read
        /// first, then the rows are laid out top to bottom. Upgrades depend on enActive from the
        /// energy row, and on specBlockTop from the previous frame's inventory pass.
        /// </summary>
        private void UpdateSpectator(float W, float H, float s)
        {
            // The camera comes from a static "instance" member of a type looked up by name. If
            // either is absent, cam is null and every spectator row stays off.
            object cam = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("SpectateCamera"), "instance");
            object spec = null;
            bool specOn = cam != null && IsSpectating(cam);
            if (specOn)
            {
                spec = ReflectionUtil.Get(cam, "player");
                // A spectated player that Alive rejects becomes null here, so every later branch
                // treats it as nobody being spectated.
                if (!ReflectionUtil.Alive(spec)) spec = null;
            }
            bool haveSpec = spec != null;
            // dt is unscaled time, so a changed time scale does not freeze the slides. It is
            // capped at 0.05 s, so a 0.3 s hitch moves the slides and fades only as far as a 0.05
            // s frame would.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // The heal-grab target is only looked up when nobody is spectated, so spectating wins
            // over a heal grab.
            object heal = (!haveSpec && Plugin.HealViewEnabled.Value) ? HealGrabPlayer() : null;
            bool grabbing = heal != null;

            // Which screen the spectate camera is showing; logged on each change so a
            // misread shows up in the log.
            bool headModeNow = false;
            if (specOn && ReflectionUtil.Alive(cam))
            {
                string st = (ReflectionUtil.Get(cam, "currentState") ?? "").ToString();
                // A state whose text contains "head" in any case counts as head mode. Head mode
                // hides the health, energy, upgrades, battery and inventory rows below; it does
                // not hide the heal-grab health row.
                headModeNow = st.IndexOf("Head", StringComparison.OrdinalIgnoreCase) >= 0;
                if (st != lastSpecState)
                {
                    lastSpecState = st;
                    Plugin.Log.LogInfo("Spectate state: " + st + " (head mode: " + headModeNow + ")");
                }
            }

            // ---------------- spectated player's vitals ----------------
            float sHp = float.NaN, sHpMax = float.NaN, sEn = float.NaN, sEnMax = float.NaN, sBat = float.NaN;
            if (haveSpec)
            {
                object hp = ReflectionUtil.Get(spec, "playerHealth");
                sHp = ReflectionUtil.Float(hp, "health");
                sHpMax = ReflectionUtil.Float(hp, "maxHealth");
                // Several field names are offered for each value, so one call can read whichever
                // of them the player object carries.
                sEn = ReflectionUtil.Float(spec, "energyCurrent", "EnergyCurrent", "energy", "stamina");
                sEnMax = ReflectionUtil.Float(spec, "energyStart", "EnergyStart", "maxEnergy", "maxStamina");
                sBat = ReflectionUtil.Float(spec, "batteryPercent", "flashlightBattery");
            }
            else if (grabbing)
            {
                // During a heal grab only health is read; energy and battery stay NaN.
                object hp = ReflectionUtil.Get(heal, "playerHealth");
                sHp = ReflectionUtil.Float(hp, "health");
                sHpMax = ReflectionUtil.Float(hp, "maxHealth");
            }
            else ResetHpState();

            float basePx = 24f * s;

            // HEALTH sits at the top-left while spectating, or centred at the top of the
            // screen while a heal grab is held.
            bool hpActive = ((haveSpec && !headModeNow && Plugin.ShowSpecHealth.Value) || grabbing) && !float.IsNaN(sHp);
            if (hpActive)
            {
                UnityEngine.Object src = (grabbing ? heal : spec) as UnityEngine.Object;
                float hpScale = s * Plugin.HealthScale.Value;
                float hpPx = basePx;
                float hpPy = 130f * s;
                // Heal style centres the row. Its width is taken as 84 * hpScale plus the text's
                // preferred width, which is last frame's text. Example: W=1920, hpScale=1 and a
                // 120-wide text give x = 960 - (84+120)/2 = 858.
                if (grabbing) { hpHealStyle = true; hpPx = W / 2f - (84f * hpScale + hpText.preferredWidth) / 2f; hpPy = 18f * s; }
                else hpHealStyle = false;
                // The instance id lets UpdateHealth tell one target from another. It is 0 when the
                // source is not a Unity object.
                UpdateHealth(hpScale, hpPx, hpPy, sHp, sHpMax, src != null ? src.GetInstanceID() : 0, dt);
            }
            else if (haveSpec || grabbing) { Show(hpGroup.gameObject, false); hpPrev = float.NaN; }
            // In heal style the row slides vertically instead of sideways.
            SlideRow(hpWrap, ref hpSl, ref hpSlV, hpActive, hpHealStyle ? 0f : -600f * s, dt);
            if (hpHealStyle && hpWrap.gameObject.activeSelf)
                hpWrap.anchoredPosition = new Vector2(0f, (1f - hpSl) * 170f * s);
            // Heal style is kept until the row has fully slid out, so the exit uses the same
            // direction as the entry.
            if (!hpActive && hpSl <= 0f) hpHealStyle = false;

            bool enActive = haveSpec && !headModeNow && !float.IsNaN(sEn);
            if (enActive)
            {
                // The energy row sits under health. MmLowShift is scaled by the health scale, so a
                // larger health row pushes energy down with it.
                float rowY = (130f + MmLowShift * Plugin.HealthScale.Value) * s;
                Place(bolt, basePx + 2f * s, rowY + 14f * s, 50f * s, 82f * s);
                boltImg.color = EnCyan;
                StatText(enText, enTextRt, basePx + 70f * s, rowY, sEn, sEnMax, EnCyan, s);
            }
            SlideRow(enWrap, ref enSl, ref enSlV, enActive, -600f * s, dt);

            // Upgrades. Only ever read for the SPECTATED player, never the local one.
            // `ReadUpgrades` is never called with no target, so there is no path that
            // silently falls back to a fixed player. No spectated player = hidden.
            string upTxt = (haveSpec && !headModeNow && Plugin.ShowUpgrades.Value) ? ReadUpgrades(spec) : null;
            bool upOn = !string.IsNullOrEmpty(upTxt);
            if (upOn)
            {
                string[] lines = upTxt.Split('\n');
                float baseSize = 30f * s * Plugin.UpgradesScale.Value;
                // `specBlockTop` is written by the inventory below, so it is a frame old.
                // Use it while it is valid so UPGRADES stops above the item panel; otherwise
                // stop near the bottom of the screen.
                float ceil = specBlockTop > 0f ? specBlockTop - 12f * s : H - 20f * s;
                // The top of the upgrades block is the health base, plus the MmLowShift shift,
                // plus 100 when the energy row is shown, plus 8, all times s.
                float upY = (130f + MmLowShift * Plugin.HealthScale.Value + (enActive ? 100 : 0) + 8f) * s;
                // maxH is at least 80 * s even when the ceiling lies above upY, so the fit below
                // always divides by a positive height.
                float maxH = Mathf.Max(80f * s, ceil - upY);

                // Title + lines, in as FEW columns as fit at no less than 70% of baseSize.
                // Columns after the first start with a blank line, so their rows line up
                // with the first column's under the title.
                if (upgLineH <= 0f)
                {
                    upgText.fontSize = 40f;
                    float h1 = upgText.GetPreferredValues("A").y;
                    float h3 = upgText.GetPreferredValues("A\nA\nA").y;
                    float measured = (h3 - h1) / 2f / 40f;  // line height per point of font size
                    upgLineH = measured > 0.5f && measured < 3f ? measured : 1.25f;
                }
                // n counts the lines after the title line, so an upgrades text with only a title
                // gives n=0.
                int n = Mathf.Max(0, lines.Length - 1);
                int cols = 1;
                float fitSize = baseSize;
                // Each column holds ceil(n/cols) lines plus the title or blank row. Example: n=10,
                // baseSize=30, upgLineH=1.25, maxH=250. One column gives 11 rows and 250/13.75 ≈
                // 18.2, below the 21 limit. Two columns give 6 rows and 250/7.5 ≈ 33, capped at
                // 30, so the loop stops at cols=2.
                for (cols = 1; cols <= 3; cols++)
                {
                    int rows = (n + cols - 1) / cols + 1;
                    fitSize = Mathf.Min(baseSize, maxH / (rows * upgLineH));
                    if (fitSize >= baseSize * 0.7f) break;
                }
                // If no count up to 3 reaches 70%, the loop leaves cols at 4. It is set back to 3
                // and the size is recomputed with ceil(n/3)+1 rows.
                if (cols > 3) { cols = 3; fitSize = Mathf.Min(baseSize, maxH / (((n + 2) / 3 + 1) * upgLineH)); }
                fitSize = Mathf.Max(fitSize, 10f * s);
                // perCol is the number of lines per column, never below 1.
                int perCol = Mathf.Max(1, (n + cols - 1) / cols);

                // The key includes the column count, so texts are only rebuilt when the content or
                // the column count changes. Size and position are still set every frame.
                string key = upTxt + "|" + cols;
                bool reflow = key != upgKey;
                upgKey = key;
                float ex = basePx;
                for (int c = 0; c < upgCols.Length; c++)
                {
                    TextMeshProUGUI t = upgCols[c];
                    // Column 0 always shows because it carries the title. A later column shows
                    // only if it starts before line n. Example: n=4 and cols=3 give perCol=2, and
                    // column 2 starts at 4, which is not below 4, so it is hidden.
                    bool use = c < cols && (c == 0 || c * perCol < n);
                    Show(t.gameObject, use);
                    if (!use) continue;
                    if (reflow)
                    {
                        t.text = (c == 0 ? lines[0] : " ") + "\n" + string.Join("\n", lines, 1 + c * perCol,
                            Mathf.Max(0, Mathf.Min(perCol, n - c * perCol)));
                    }
                    // Assigning the size only on a real change avoids re-setting an unchanged font
                    // size every frame.
                    if (Mathf.Abs(t.fontSize - fitSize) > 0.01f) t.fontSize = fitSize;
                    t.color = Color.white;
                    // The height allows perCol + 1 rows at the fitted size, plus 10 * s of
                    // padding.
                    Place(t.rectTransform, ex, upY, 600f * s, (perCol + 1) * fitSize * upgLineH + 10f * s);
                    // Columns run left to right, each starting 40 * s past the previous column's
                    // preferred width.
                    ex += t.preferredWidth + 40f * s;
                }
            }
            SlideRow(upgWrap, ref upgSl, ref upgSlV, upOn, -600f * s, dt);

            // ---------------- DEAD HEAD : BATTERY readout ----------------
            // Switched off: the head prompt scan stays idle and the readout only fades out.
            this.headModeNow = false;
            // Alpha falls by dt / ShopHitTime per frame, so from full it reaches 0 after
            // ShopHitTime seconds of unscaled time.
            dhAlpha = Mathf.MoveTowards(dhAlpha, 0f, dt / ShopHitTime);
            // Below an alpha of 0.01 the text object is hidden instead of drawn almost
            // transparent.
            Show(dhText.gameObject, dhAlpha > 0.01f);
            if (dhAlpha > 0.01f)
            {
                // Only the alpha channel is written, so the text keeps its colour.
                Color dc = dhText.color;
                dc.a = dhAlpha;
                dhText.color = dc;
            }

            // ---------------- spectated player's flashlight battery ----------------
            bool batOn = haveSpec && !headModeNow && !float.IsNaN(sBat);
            if (batOn)
            {
                // The percentage is rounded first, so 99.6 becomes 100 and already shows in green.
                int pct = Mathf.RoundToInt(sBat);
                batText.alignment = TextAlignmentOptions.Midline;
                batText.fontSize = 26f * s;
                batText.color = pct >= 100 ? Green : Color.white;
                Place(batTextRt, W - 140f * s, H - 130f * s, MmLowShift * s, 30f * s);
                batText.text = pct + "%";
            }
            // The offset is positive, unlike the -600 * s used by the left-hand rows.
            SlideRow(batWrap, ref batSl, ref batSlV, batOn, 200f * s, dt);

            // ---------------- spectated player's inventory ----------------
            // A different (or destroyed) player drops the cached slots and forces a rescan.
            bool invOn = haveSpec && !headModeNow && Plugin.ShowSpecInventory.Value;
            if (invOn)
            {
                UnityEngine.Object specObj = spec as UnityEngine.Object;
                int id = specObj != null ? specObj.GetInstanceID() : 0;
                // The rescan also triggers when the cached object is no longer Alive, even if the
                // id is unchanged.
                if (id != invPlayerId || !ReflectionUtil.Alive(invPlayerObj))
                {
                    invPlayerId = id;
                    invPlayerObj = spec;
                    ClearInventory();
                    invDirty = true;
                }
            }
            // The scan flag is published every frame, including false, before the inventory update
            // runs. That update also supplies the specBlockTop read by the upgrades block.
            invScanWanted = invOn;
            UpdateSpecInventory(W, H, s, invOn, dt);
        }

        /// <summary>
        /// This is a plain substring test and is case-sensitive, so callers pass a lowercased name.
        /// An empty key list returns false.
        /// </summary>
        private static bool HasAny(string lc, params string[] keys)
        {
            foreach (string k in keys)
                if (lc.Contains(k)) return true;
            return false;
        }

        /// <summary>
        /// Only float, int and double count as numeric. Fields of other numeric types such as long
        /// or byte are skipped.
        /// </summary>
        private static bool IsNumber(Type t)
        {
            return t == typeof(float) || t == typeof(int) || t == typeof(double);
        }

        // Numeric fields of `owner` (and its base types, stopping at Unity's own) that look
        // like an energy / battery value, or exactly `only` when that is given.
        private static void AddCands(List<HeadField> list, string label, object owner, string only)
        {
            if (!ReflectionUtil.Alive(owner)) return;
            // The walk goes from the runtime type up through its base types, stopping before
            // object or at the first UnityEngine type. DeclaredOnly makes each field appear once,
            // under the type that declares it.
            for (Type t = owner.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (t.Namespace != null && t.Namespace.StartsWith("UnityEngine")) break;
                foreach (FieldInfo fi in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    if (!IsNumber(fi.FieldType)) continue;
                    string lc = fi.Name.ToLowerInvariant();
                    // When only is non-empty it must equal the field name, ignoring case.
                    // Otherwise the name must contain "energy" or "battery".
                    bool match = !string.IsNullOrEmpty(only) ? lc == only.ToLowerInvariant() : HasAny(lc, "energy", "battery");
                    if (match) list.Add(new HeadField { label = label, owner = owner, fi = fi });
                }
            }
        }

        private static float Num(HeadField h)
        {
            // A missing owner and any conversion or read exception both give NaN. Callers treat
            // that as no value.
            try { return h.owner == null ? float.NaN : Convert.ToSingle(h.fi.GetValue(h.owner)); }
            catch { return float.NaN; }
        }

        // Collects candidate fields on the local player's death head, the spectate camera and
        // the local avatar, picks the most head-battery-like one and a matching max field.
        private void DiscoverHeadBattery(object cam)
        {
            // Earlier results are cleared first. only is empty here, so candidate gathering and
            // scoring both use the keyword path.
            headCands.Clear();
            headSrc = null;
            headMaxSrc = null;
            string only = "";

            object local = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PlayerAvatar"), "instance");
            object head = null;
            if (ReflectionUtil.Alive(local))
            {
                // The avatar's own death-head field is preferred. If that is not alive, every
                // PlayerDeathHead object is scanned: the first one found is a fallback, and the
                // last one whose playerAvatar equals the local avatar replaces it.
                head = ReflectionUtil.Get(local, "playerDeathHead");
                if (!ReflectionUtil.Alive(head))
                {
                    Type headType = ReflectionUtil.GetTypeByName("PlayerDeathHead");
                    if (headType != null)
                    {
                        foreach (UnityEngine.Object h in UnityEngine.Object.FindObjectsOfType(headType))
                        {
                            object owner = ReflectionUtil.Get(h, "playerAvatar");
                            if (head == null || (ReflectionUtil.Alive(owner) && owner.Equals(local))) head = h;
                        }
                    }
                }
            }
            // Candidates are added in the order head, camera, avatar. The strict > in the scoring
            // keeps the earliest of equal scores, so this order breaks ties.
            AddCands(headCands, "PlayerDeathHead", head, only);
            AddCands(headCands, "SpectateCamera", cam, only);
            AddCands(headCands, "PlayerAvatar", local, only);

            int best = int.MinValue;
            foreach (HeadField hf in headCands)
            {
                string lc = hf.Name.ToLowerInvariant();
                int score = 0;
                if (string.IsNullOrEmpty(only))
                {
                    // Names that look like limits, rates or timers are never chosen as the current
                    // value. Example: "headEnergy" on PlayerDeathHead scores 3 + 2 + 1 + 1 = 7,
                    // while "batteryLife" on PlayerAvatar scores 1.
                    if (HasAny(lc, "max", "start", "total", "drain", "rate", "speed", "cost", "regen", "time", "timer", "cooldown", "multiplier", "upgrade")) continue;
                    if (lc.Contains("head")) score += 3;
                    if (hf.label == "PlayerDeathHead") score += 2;
                    else if (hf.label == "SpectateCamera") score++;
                    if (lc.Contains("energy")) score++;
                    if (lc.Contains("battery")) score++;
                    if (lc == "headenergy") score++;
                }
                // best starts at int.MinValue, so the first candidate that is not skipped always
                // becomes the source.
                if (score > best) { best = score; headSrc = hf; }
            }

            if (headSrc != null)
            {
                // The stem is the chosen name with "current" removed. The max field must be on the
                // same owner, contain max, start or total, and contain the stem. Example:
                // "energycurrent" gives stem "energy", which matches "energystart".
                string stem = headSrc.Name.ToLowerInvariant().Replace("current", "");
                foreach (HeadField hf in headCands)
                {
                    if (ReferenceEquals(hf, headSrc) || hf.owner != headSrc.owner) continue;
                    string lc = hf.Name.ToLowerInvariant();
                    if (HasAny(lc, "max", "start", "total") && lc.Contains(stem)) { headMaxSrc = hf; break; }
                }
            }

            List<string> rows = new List<string>();
            foreach (HeadField hf in headCands)
            {
                string tag = ReferenceEquals(hf, headSrc) ? " <- USED" : ReferenceEquals(hf, headMaxSrc) ? " <- max" : "";
                rows.Add(hf.label + "." + hf.Name + "=" + Num(hf) + tag);
            }
            // An empty candidate list logs the config key to set by hand.
            Plugin.Log.LogInfo("[HeadBattery] candidates: " + (rows.Count > 0 ? string.Join(" | ", rows) : "none found (set Spectator/DeadHeadBatteryField)"));
        }

        // Rediscovers at most once a second while no live source is known; logs the live
        // candidate values a few times.
        private float ReadHeadBattery(object cam, out float max)
        {
            max = float.NaN;
            // Discovery runs only while there is no source or its owner is gone. nextHeadDiscover
            // throttles it to at most once a second.
            if (headSrc == null || !ReflectionUtil.Alive(headSrc.owner))
            {
                if (Time.unscaledTime < nextHeadDiscover) return float.NaN;
                nextHeadDiscover = Time.unscaledTime + 1f;
                DiscoverHeadBattery(cam);
                // headDiscovered records that discovery ran, so ResetHeadBattery knows there is
                // state to clear.
                headDiscovered = true;
                if (headSrc == null) return float.NaN;
            }
            // Live values are logged at most 8 times, at least 4 seconds apart.
            if (headLogs < 8 && Time.unscaledTime >= nextHeadLog)
            {
                nextHeadLog = Time.unscaledTime + 4f;
                headLogs++;
                List<string> rows = new List<string>();
                foreach (HeadField hf in headCands)
                    rows.Add(hf.label + "." + hf.Name + "=" + Num(hf));
                Plugin.Log.LogInfo("[HeadBattery] live: " + string.Join(" | ", rows));
            }
            float v = Num(headSrc);
            // max stays NaN when no matching max field was found.
            if (headMaxSrc != null) max = Num(headMaxSrc);
            return v;
        }

        private void ResetHeadBattery()
        {
            // The reset returns early when there is no source, no discovery has run and dhY is
            // already NaN.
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

        // Screen box of a text in canvas units. World-space canvases fall back to the glyph
        // bounds; screen-space ones project the rect's corners.
        private bool PromptBox(TMP_Text t, float W, float H, out float x0, out float x1, out float yTop, out float yBot)
        {
            // The outputs are zeroed first, so every return path leaves defined values.
            x0 = x1 = yTop = yBot = 0f;
            Canvas rc = t.canvas != null ? t.canvas.rootCanvas : null;
            if (rc == null || rc.renderMode == RenderMode.WorldSpace)
                return GlyphBounds(t, W, H, out x0, out x1, out yTop, out yBot);

            Vector3[] wc = new Vector3[4];
            t.rectTransform.GetWorldCorners(wc);
            // Overlay canvases project with a null camera; the other screen-space canvases use
            // their world camera.
            Camera uiCam = rc.renderMode == RenderMode.ScreenSpaceOverlay ? null : rc.worldCamera;
            // The screen size is clamped to 1 so the divisions below cannot be by zero.
            float sw = Mathf.Max(1f, Screen.width);
            float sh = Mathf.Max(1f, Screen.height);
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (Vector3 c in wc)
            {
                Vector2 p = RectTransformUtility.WorldToScreenPoint(uiCam, c);
                minX = Mathf.Min(minX, p.x);
                maxX = Mathf.Max(maxX, p.x);
                minY = Mathf.Min(minY, p.y);
                maxY = Mathf.Max(maxY, p.y);
            }
            x0 = minX / sw * W;
            x1 = maxX / sw * W;
            // Screen y runs upward while these values run down from the top, so y is flipped.
            // Example: sh=H=1080 and maxY=300 give yTop = (1 - 300/1080) * 1080 = 780.
            yTop = (1f - maxY / sh) * H;
            yBot = (1f - minY / sh) * H;
            return true;
        }

        // Finds the head icon and the "[E]" style key prompt in the lower half of the screen,
        // so the head readout can sit above them.
        private void ScanHeadPrompt()
        {
            // Outside head mode, or without a root, all three results are cleared and nothing is
            // scanned.
            if (!headModeNow || root == null)
            {
                headPromptTop = float.NaN;
                headIconTop = float.NaN;
                headIconCx = float.NaN;
                return;
            }
            try
            {
                // The pattern matches text ending in e or E, optionally followed by "]", where
                // that letter starts the text or follows whitespace or "[". "E", "[E]" and "Press
                // E" match; "Fee" does not.
                const string keyHint = @"(^|[\s\[])[eE]\]?$";
                float cw = root.rect.width;
                float ch = root.rect.height;
                // A canvas with no height returns early and leaves the previous results untouched.
                if (ch < 1f) return;

                // Non-text graphics whose path names a head: the highest one is the icon.
                float iconTop = float.MaxValue, iconCx = float.NaN;
                foreach (Graphic g in UnityEngine.Object.FindObjectsOfType<Graphic>())
                {
                    // Texts, inactive objects, this HUD's own graphics, near-transparent graphics
                    // and the spectator list are all skipped.
                    if (g == null || g is TMP_Text || !g.gameObject.activeInHierarchy || g.transform.IsChildOf(root)) continue;
                    if (g.canvas == null || !g.canvas.enabled || g.color.a < 0.05f) continue;
                    if (specListTr != null && g.transform.IsChildOf(specListTr)) continue;
                    string path = PathOf(g.transform);
                    if (path.IndexOf("head", StringComparison.OrdinalIgnoreCase) < 0
                        || path.IndexOf("Spectate", StringComparison.OrdinalIgnoreCase) >= 0
                        || path.IndexOf("Menu Player Listed", StringComparison.OrdinalIgnoreCase) >= 0
                        || path.IndexOf("Player UI Head", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    float x0, x1, yTop, yBot;
                    if (!RectBounds(g.rectTransform, cw, ch, out x0, out x1, out yTop, out yBot)) continue;
                    // An icon must have its top in the lowest 45% of the canvas and its bottom
                    // within 102% of the height. Its width must be between 8 and ShopHitTime * cw.
                    if (yTop < 0.55f * ch || yBot > 1.02f * ch || x1 - x0 < 8f || x1 - x0 > ShopHitTime * cw) continue;
                    // Icon paths are logged only when they differ from the last one logged, at
                    // most 6 times.
                    if (headIconLogs < 6 && path != headIconLast)
                    {
                        headIconLast = path;
                        headIconLogs++;
                        Plugin.Log.LogInfo("[HeadIcon] candidate: " + path + " x " + x0.ToString("F0") + ".." + x1.ToString("F0")
                            + " y " + yTop.ToString("F0") + ".." + yBot.ToString("F0") + " (canvas " + cw.ToString("F0") + "x" + ch.ToString("F0") + ")");
                    }
                    // y grows downward, so a smaller yTop means higher on screen.
                    if (yTop < iconTop) { iconTop = yTop; iconCx = (x0 + x1) / 2f; }
                }
                headIconTop = iconTop < float.MaxValue ? iconTop : float.NaN;
                headIconCx = iconCx;

                // Visible texts: the highest prompt near the icon, and the highest key hint.
                float promptTop = float.MaxValue, promptCx = float.NaN;
                float keyTop = float.MaxValue, keyCx = float.NaN;
                foreach (TMP_Text t in UnityEngine.Object.FindObjectsOfType<TMP_Text>())
                {
                    if (t == null || !t.gameObject.activeInHierarchy || t.transform.IsChildOf(root)) continue;
                    if (t.canvas == null || !t.canvas.enabled || t.alpha < 0.05f) continue;
                    if (specListTr != null && t.transform.IsChildOf(specListTr)) continue;
                    string txt = t.GetParsedText();
                    float x0, x1, yTop, yBot;
                    if (string.IsNullOrWhiteSpace(txt) || !PromptBox(t, cw, ch, out x0, out x1, out yTop, out yBot)) continue;
                    string trimmed = txt.Trim();
                    float cx = (x0 + x1) / 2f;
                    // lowHalf requires the top in the lower half and the bottom within 101% of the
                    // canvas height.
                    bool lowHalf = yTop >= 0.5f * ch && yBot <= 1.01f * ch;
                    bool isKey = System.Text.RegularExpressions.Regex.IsMatch(trimmed, keyHint);

                    // Short lower-half texts are logged up to 40 times. The dedup key is the text
                    // plus an x bucket 5% of the canvas wide. Example: cw=1920 and cx=900 give
                    // bucket 9.
                    if (lowHalf && trimmed.Length <= 30 && headScanLogs < 40)
                    {
                        string path = PathOf(t.transform);
                        if (path.IndexOf("World Space", StringComparison.OrdinalIgnoreCase) < 0
                            && path.IndexOf("Screen", StringComparison.OrdinalIgnoreCase) < 0
                            && path.IndexOf("Spectate", StringComparison.OrdinalIgnoreCase) < 0
                            && headScanSeen.Add(trimmed + "|" + (int)(cx / (0.05f * cw))))
                        {
                            headScanLogs++;
                            Plugin.Log.LogInfo("[HeadScan] text '" + trimmed + "' at " + path + " x " + x0.ToString("F0") + ".." + x1.ToString("F0")
                                + " y " + yTop.ToString("F0") + ".." + yBot.ToString("F0") + " (canvas " + cw.ToString("F0") + "x" + ch.ToString("F0") + ")");
                        }
                    }
                    // Key hints get their own log budget of 12. An "E|" prefix keeps their entries
                    // apart from the other texts in the same seen set.
                    if (headEDiagLogs < 12 && isKey && headScanSeen.Add("E|" + trimmed + "|" + (int)(cx / (0.05f * cw))))
                    {
                        headEDiagLogs++;
                        Canvas rc = t.canvas.rootCanvas;
                        Plugin.Log.LogInfo("[HeadScan] E-text '" + trimmed + "' at " + PathOf(t.transform) + " canvas " + rc.name + "/" + rc.renderMode
                            + " x " + x0.ToString("F0") + ".." + x1.ToString("F0") + " y " + yTop.ToString("F0") + ".." + yBot.ToString("F0"));
                    }
                    if (lowHalf && isKey && yTop < keyTop) { keyTop = yTop; keyCx = cx; }

                    // With an icon found, a text must be within 12% of the canvas width from the
                    // icon's centre. Without one, its centre must lie between EnHitTime * cw and
                    // 70% of the width.
                    bool nearIcon = !float.IsNaN(headIconCx)
                        ? Mathf.Abs(cx - headIconCx) < 0.12f * cw
                        : cx >= EnHitTime * cw && cx <= 0.7f * cw;
                    if (nearIcon && !(yTop < 0.55f * ch) && !(yBot > 1.01f * ch) && yTop < promptTop) { promptTop = yTop; promptCx = cx; }
                }
                headPromptTop = promptTop < float.MaxValue ? promptTop : float.NaN;

                // A visible key hint overrides the icon and prompt results. It is also stored as
                // the anchor for later scans.
                if (keyTop < float.MaxValue)
                {
                    headAnchorTop = keyTop;
                    headAnchorCx = keyCx;
                    headPromptTop = keyTop;
                    headIconCx = keyCx;
                    headIconTop = float.NaN;
                    return;
                }

                // No visible key hint: look for an inactive one in the scene, every 2 seconds
                // until one is found.
                if (float.IsNaN(headAnchorTop) && Time.unscaledTime >= nextHeadInactive)
                {
                    nextHeadInactive = Time.unscaledTime + 2f;
                    float hidTop = float.MaxValue, hidCx = float.NaN;
                    foreach (TMP_Text t in Resources.FindObjectsOfTypeAll<TMP_Text>())
                    {
                        // Only inactive objects in a valid scene count. This excludes objects
                        // belonging to no scene, such as prefab assets, which FindObjectsOfTypeAll
                        // also returns.
                        if (t == null || t.gameObject.activeInHierarchy) continue;
                        if (!t.gameObject.scene.IsValid() || t.transform.IsChildOf(root)) continue;
                        if (specListTr != null && t.transform.IsChildOf(specListTr)) continue;
                        string txt = t.text;
                        if (string.IsNullOrWhiteSpace(txt) || !System.Text.RegularExpressions.Regex.IsMatch(txt.Trim(), keyHint)) continue;
                        float x0, x1, yTop, yBot;
                        if (!PromptBox(t, cw, ch, out x0, out x1, out yTop, out yBot)) continue;
                        if (yTop < 0.5f * ch || yBot > 1.01f * ch || !(yTop < hidTop)) continue;
                        hidTop = yTop;
                        hidCx = (x0 + x1) / 2f;
                        Plugin.Log.LogInfo("[HeadScan] hidden prompt '" + txt.Trim() + "' at " + PathOf(t.transform)
                            + " x " + x0.ToString("F0") + ".." + x1.ToString("F0") + " y " + yTop.ToString("F0") + ".." + yBot.ToString("F0"));
                    }
                    if (hidTop < float.MaxValue)
                    {
                        headAnchorTop = hidTop;
                        headAnchorCx = hidCx;
                    }
                }
                // Once set, the anchor is reused on every later scan while it holds a value, even
                // when no key hint is visible.
                if (!float.IsNaN(headAnchorTop))
                {
                    headPromptTop = headAnchorTop;
                    headIconCx = headAnchorCx;
                    headIconTop = float.NaN;
                    return;
                }

                // As a fallback, the prompt's centre stands in for the icon's. The icon top
                // replaces the prompt top when the icon sits higher.
                if (float.IsNaN(headIconCx) && !float.IsNaN(promptCx)) headIconCx = promptCx;
                if (!float.IsNaN(headIconTop) && (float.IsNaN(headPromptTop) || headIconTop < headPromptTop))
                    headPromptTop = headIconTop;
            }
            catch
            {
                // Any exception clears both tops. headIconCx keeps whatever value it had.
                headPromptTop = float.NaN;
                headIconTop = float.NaN;
            }
        }

        // White rounded-rectangle sprite, 9-sliced, used as the inventory slot backing.
        private static Sprite MakeRound()
        {
            // The texture is 64 px with 14 px corners. Each pixel's alpha comes from its signed
            // distance to the rounded rectangle, clamped from 0.5 - dist, giving a one-pixel soft
            // edge. A distance of 0 gives alpha 127, and the centre pixel, at distance -31.5, is
            // fully opaque.
            const int size = 64;
            const float radius = 14f;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = Mathf.Abs(x + 0.5f - size / 2f) - (size / 2f - radius);
                    float dy = Mathf.Abs(y + 0.5f - size / 2f) - (size / 2f - radius);
                    float dist = Mathf.Sqrt(Mathf.Max(dx, 0f) * Mathf.Max(dx, 0f) + Mathf.Max(dy, 0f) * Mathf.Max(dy, 0f))
                        + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(0.5f - dist) * 255f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            // The 18 px border on each side covers the 14 px corners, so 9-slicing stretches only
            // the straight middle. MmLowShift is used as pixels per unit.
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), MmLowShift, 0u,
                SpriteMeshType.FullRect, new Vector4(18f, 18f, 18f, 18f));
        }

        private void BuildInventoryWidget(RectTransform parent)
        {
            // Three slots are built. Their indices 0-2 match invSprites, invNames and invFilled.
            for (int i = 0; i < 3; i++)
            {
                InvSlot slot = new InvSlot();
                slot.rt = NewRt("InvSlot" + (i + 1), parent);
                slot.panel = AddImage(slot.rt, roundSprite);
                slot.iconRt = NewRt("Icon", slot.rt);
                slot.icon = slot.iconRt.gameObject.AddComponent<Image>();
                slot.icon.raycastTarget = false;
                slot.icon.preserveAspect = true;
                // The icon starts hidden.
                slot.icon.gameObject.SetActive(false);
                slot.num = NewText("Num", slot.rt);
                slot.numRt = slot.num.rectTransform;
                slot.num.alignment = TextAlignmentOptions.Midline;
                if (fontAsset != null) slot.num.font = fontAsset;
                invUi[i] = slot;
            }
        }

        /// <summary>
        /// Only the cached slot data is cleared; the slot widgets are left as they are.
        /// </summary>
        private void ClearInventory()
        {
            for (int i = 0; i < 3; i++)
            {
                invSprites[i] = null;
                invNames[i] = null;
                invFilled[i] = false;
            }
        }

        /// <summary>
        /// A null or unconvertible value returns def.
        /// </summary>
        private static int ToInt(object o, int def)
        {
            try { return o == null ? def : Convert.ToInt32(o); }
            catch { return def; }
        }

        // Every network id that can stand for this avatar: its view, its owner and its grabber's view.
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
            object grabber = ReflectionUtil.Get(avatar, "physGrabber");
            object grabberPv = ReflectionUtil.Alive(grabber) ? ReflectionUtil.Get(grabber, "photonView") : null;
            if (ReflectionUtil.Alive(grabberPv))
                ids.Add(ToInt(ReflectionUtil.Get(grabberPv, "ViewID"), int.MinValue));
            ids.RemoveAll(v => v == int.MinValue);
        }
    }
}
