/*
 * Tracks cosmetic boxes in the level and mirrors each one as a HUD token kept in a row per rarity.
 * A timed scan finds box objects by reflection and stores them in cosBoxes by instance ID. A box
 * gets its token once it reports a scan flag, or, when it has no flag at all, once a player stands
 * within one unit of it. Each tick copies box health and extraction state into the token. When a
 * box disappears its token ends, either by breaking or, if it still had health and was recently in
 * extraction, by moving to phase 3. A scripted token test and a procedural coin sprite are also
 * here.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        private void TickCosmetics()
        {
            if (!Plugin.CosEnabled.Value) return;

            // Uses unscaled time, so a changed timeScale does not delay scans, and re-arms from
            // the configured interval before scanning.
            if (Time.unscaledTime >= nextCosScan) { nextCosScan = Time.unscaledTime + Plugin.CosScanInterval.Value; ScanCosmetics(); }

            if (cosBoxes.Count == 0) return;
            // Dead IDs are collected and removed after the loop, because removing from the
            // dictionary while enumerating it would throw.
            List<int> dead = null;
            foreach (var kv in cosBoxes)
            {
                var cb = kv.Value;
                if (!ReflectionUtil.Alive(cb.obj)) { if (cb.tok != null) EndToken(cb.tok); (dead ?? (dead = new List<int>())).Add(kv.Key); continue; }
                if (!cb.found || cb.tok == null) continue;
                ReadBoxHealth(cb.obj, out float hp, out float maxHp, out string src);
                if (!float.IsNaN(hp))
                {
                    // The highest health seen stands in for a missing maximum. For example,
                    // readings of 80 then 60 with no max field show as 60/80.
                    cb.maxSeen = Mathf.Max(cb.maxSeen, hp);
                    if (float.IsNaN(maxHp) || maxHp <= 0f) maxHp = cb.maxSeen;
                    // Logging stops after 60 lines and only fires on the first reading or on a
                    // change above 0.0005.
                    if (cosHpLogs < 60 && (float.IsNaN(cb.lastHp) || Mathf.Abs(hp - cb.lastHp) > 0.0005f)) { cosHpLogs++; Plugin.Log.LogInfo("[Cosmetics] box " + kv.Key + " health " + hp + "/" + maxHp + " (from " + src + ")"); }
                    cb.lastHp = hp;
                    // A floor of 1 keeps later fraction math from dividing by zero.
                    cb.tok.maxHp = Mathf.Max(1f, maxHp);
                    SetTokenHp(cb.tok, hp);
                    object ie = ReflectionUtil.Get(cb.obj, "inExtraction");
                    // A missing or non-bool inExtraction field counts as not in extraction.
                    bool inE = (ie is bool bb) && bb;
                    // inExtLast feeds the 1.2 second no-break window in EndToken. A live token
                    // that has just left extraction gets its crossing time stamped instead.
                    if (inE) cb.tok.inExtLast = Time.unscaledTime;
                    else if (cb.tok.inExtraction && cb.tok.phase == 0) cb.tok.crossStart = Time.unscaledTime;
                    cb.tok.inExtraction = inE;
                }
            }
            if (dead != null) foreach (var id in dead) cosBoxes.Remove(id);
        }

        private void ScanCosmetics()
        {
            Type cosType = FindCosmeticType();
            if (cosType == null) return;
            try
            {
                var all = UnityEngine.Object.FindObjectsByType(cosType, FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                // Logs only when the box count changes, not on every scan.
                if (all.Length != cosLastCount) { cosLastCount = all.Length; Plugin.Log.LogInfo("[Cosmetics] boxes in the level: " + all.Length); }
                Type paType = ReflectionUtil.GetTypeByName("PlayerAvatar");
                var pas = paType != null ? UnityEngine.Object.FindObjectsByType(paType, FindObjectsInactive.Exclude, FindObjectsSortMode.None) : new UnityEngine.Object[0];
                // This is one unit squared, compared against sqrMagnitude so no square root is
                // needed.
                float near2 = 1f * 1f;
                var present = new HashSet<int>();
                foreach (var o in all)
                {
                    if (o == null) continue;
                    int id = o.GetInstanceID();
                    present.Add(id);
                    Component comp = o as Component;
                    // New boxes are registered at once, even before they are found. The script
                    // probe is logged for only the first four.
                    if (!cosBoxes.TryGetValue(id, out CosBox cb)) { cb = new CosBox { obj = o, id = id }; cosBoxes[id] = cb; if (comp != null && cosProbeLogs < 4) { cosProbeLogs++; Plugin.Log.LogInfo("[Cosmetics] box " + id + " scripts: " + DescribeBoxProbe(comp)); } }
                    if (cb.found || comp == null) continue;
                    bool flagged = IsBoxScanned(comp, out bool hasFlag, out string flagField, out string flagDesc);
                    // The first flag description is stored without logging. Later changes are
                    // logged.
                    if (flagDesc != cb.lastSig) { if (cb.lastSig != null) Plugin.Log.LogInfo("[Cosmetics] box " + id + " scan flags: " + flagDesc); cb.lastSig = flagDesc; }
                    bool nearScan = false;
                    // Player proximity is checked only when the box exposes no scan flag field at
                    // all.
                    if (!flagged && !hasFlag)
                    {
                        foreach (var p in pas)
                        {
                            Component pc = p as Component;
                            if (pc == null) continue;
                            if ((pc.transform.position - comp.transform.position).sqrMagnitude <= near2) { nearScan = true; break; }
                        }
                    }
                    if (!flagged && !nearScan) continue;
                    ReadBoxHealth(o, out float bhp, out float bmax, out string bsrc);
                    if (!float.IsNaN(bhp)) cb.maxSeen = Mathf.Max(cb.maxSeen, bhp);
                    if (float.IsNaN(bmax) || bmax <= 0f) bmax = cb.maxSeen;
                    cb.found = true;
                    // Rarity comes from the first of these member names that the box has.
                    int rar = ParseRarity(ReflectionUtil.Get(o, "rarity", "cosmeticRarity", "tier", "rarityType"));
                    cb.tok = AddToken(rar, bhp, bmax);
                    Plugin.Log.LogInfo("[Cosmetics] box " + id + " found (" + (flagged ? "scanned via " + flagField : "near a player, the game exposes no scan flag") + "), rarity=" + rar + " hp=" + bhp + "/" + bmax);
                }
                List<int> gone = null;
                // Drops boxes that were absent from this scan or were destroyed, ending their
                // tokens first.
                foreach (var kv in cosBoxes)
                    if (!present.Contains(kv.Key) || !ReflectionUtil.Alive(kv.Value.obj))
                    {
                        if (kv.Value.tok != null) EndToken(kv.Value.tok);
                        (gone ?? (gone = new List<int>())).Add(kv.Key);
                    }
                if (gone != null) foreach (var g in gone) cosBoxes.Remove(g);
            }
            catch (Exception e) { if (Time.unscaledTime > cosNextLog) { cosNextLog = Time.unscaledTime + 10f; Plugin.Log.LogWarning("[Cosmetics] scan failed: " + e.Message); } }
        }

        /// <summary>
        /// Clamps rarity to 0..3 and fills in defaults. For example, hp NaN with max 0 becomes max
        /// 1 and hp 1, so the fraction is 1. A row is created the first time a rarity is used.
        /// </summary>
        private Token AddToken(int rarity, float hp, float maxHp)
        {
            rarity = Mathf.Clamp(rarity, 0, 3);
            var tk = new Token { id = tokNextId++, rarity = rarity };
            tk.maxHp = float.IsNaN(maxHp) || maxHp <= 0f ? 1f : maxHp;
            tk.hp = float.IsNaN(hp) ? tk.maxHp : hp;
            tk.lastFrac = Mathf.Clamp01(tk.hp / tk.maxHp);
            TokRow target = null;
            foreach (var tr in tokRows) if (tr.rarity == rarity) { target = tr; break; }
            if (target == null) { target = new TokRow { rarity = rarity }; tokRows.Add(target); }
            target.list.Add(tk);
            return tk;
        }

        /// <summary>
        /// Only live tokens (phase 0) change. For example, maxHp 100, lastFrac 0.8 and hp 60 give a
        /// fraction of 0.6, a drop of more than 0.0005, so a hit flash starts. A rise would start a
        /// heal flash instead. Health at or below zero breaks the token.
        /// </summary>
        private void SetTokenHp(Token tk, float hp)
        {
            if (tk.phase != 0) return;
            float frac = Mathf.Clamp01(hp / Mathf.Max(1f, tk.maxHp));
            if (frac < tk.lastFrac - 0.0005f) tk.hitUntil = Time.unscaledTime + TokHitTime;
            else if (frac > tk.lastFrac + 0.0005f) tk.healUntil = Time.unscaledTime + TokHealTime;
            tk.lastFrac = frac;
            tk.hp = hp;
            if (hp <= 0f) BreakToken(tk);
        }

        private void EndToken(Token tk)
        {
            if (tk.phase != 0) return;
            // A fraction above 0.001 counts as still having health, and extraction must have been
            // seen within the last 1.2 seconds.
            if (tk.lastFrac > 0.001f && (Time.unscaledTime - tk.inExtLast) < 1.2f)
            {
                // still had health and was recently in extraction: no break
                tk.phase = 3; tk.phaseStart = Time.unscaledTime;
                return;
            }
            BreakToken(tk);
        }

        private void BreakToken(Token tk)
        {
            if (tk.phase != 0) return;
            // The hit flash is extended by TokPreBreak when the break phase begins.
            tk.phase = 1; tk.phaseStart = Time.unscaledTime;
            tk.hitUntil = Time.unscaledTime + TokPreBreak;
        }

        /// <summary>
        /// Advances one step every TokCrossTime seconds and first discards tokens in phase 2 or 3.
        /// </summary>
        private void RunTokenTest()
        {
            float now = Time.unscaledTime;
            if (now < testNext) return;
            testNext = now + TokCrossTime;
            testTokens.RemoveAll(delegate (Token t) { return t.phase == 2 || t.phase == 3; });
            // Values of 0 to 3 add a token of that rarity at 100/100. -1 takes 20 health from a
            // random token, -4 stamps its crossing time, -3 moves it to phase 3, and -2 restarts
            // the sequence.
            int[] seq = { 0, 0, 1, 2, 3, -1, -1, -4, -1, -3,
                          -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -2 };
            int item = seq[testStep % seq.Length];
            if (item >= 0)
                testTokens.Add(AddToken(item, 100f, 100f));
            else if (item == -1 && testTokens.Count > 0)
            {
                var t = testTokens[UnityEngine.Random.Range(0, testTokens.Count)];
                // Five hits on the same token take it from 100 to 0, and SetTokenHp then breaks
                // it.
                SetTokenHp(t, t.hp - 20f);
            }
            else if (item == -3 && testTokens.Count > 0)
            {
                var t = testTokens[UnityEngine.Random.Range(0, testTokens.Count)];
                if (t.phase == 0) { t.phase = 3; t.phaseStart = now; }
            }
            else if (item == -4 && testTokens.Count > 0)
            {
                var t = testTokens[UnityEngine.Random.Range(0, testTokens.Count)];
                if (t.phase == 0) t.crossStart = now;
            }
            else if (item == -2) testStep = -1;
            testStep++;
            if (testStep > 40 && testTokens.Count == 0) testStep = 0;
        }

        /// <summary>
        /// Draws a 160-pixel coin: a circle of radius 50.4 centred at 79.5, with alpha set to
        /// coverage for a one-pixel soft edge. At distance 50.4, for instance, coverage is 0.5.
        /// </summary>
        private static Sprite MakeCoin(Color line, Color fill)
        {
            const int S = 160;
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, true);
            tex.filterMode = FilterMode.Trilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[S * S];
            float cc = (S - 1) * 0.5f; float rr = 50.4f;
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float dx = x - cc, dy = y - cc;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float cov = Mathf.Clamp01(rr - dist + 0.5f);
                    if (cov <= 0f) { px[y * S + x] = new Color32(0, 0, 0, 0); continue; }
                    float n = dist / rr;
                    Color col;
                    // The outer rim, beyond 86 percent of the radius (about 43.3 pixels), uses the
                    // line colour.
                    if (n > 0.86f) col = line;
                    else
                    {
                        float shade = y / (float)S;
                        // Unity texture rows start at the bottom, so the fill runs from a darkened
                        // shade at the bottom to a lightened one at the top.
                        col = Color.Lerp(fill * 0.82f, Color.Lerp(fill, Color.white, 0.25f), shade);
                        // A thin groove at 72 percent of the radius is tinted 35 percent toward
                        // the line colour.
                        if (Mathf.Abs(n - 0.72f) < 0.025f) col = Color.Lerp(col, line, 0.35f);
                        // An elliptical highlight centred left of and above the middle blends up
                        // to 45 percent white.
                        float hi = Mathf.Clamp01(1f - Mathf.Sqrt((dx + rr * 0.35f) * (dx + rr * 0.35f) / (rr * rr * 0.18f) + (dy - rr * 0.45f) * (dy - rr * 0.45f) / (rr * rr * 0.05f)));
                        col = Color.Lerp(col, Color.white, hi * 0.45f);
                    }
                    col.a = cov;
                    px[y * S + x] = col;
                }
            tex.SetPixels32(px);
            // Passing true rebuilds mipmaps, which trilinear filtering samples.
            tex.Apply(true);
            // The pivot is at the centre, at 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
        }

    }
}
