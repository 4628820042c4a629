/*
 * Tracks the game's cosmetic boxes through reflection and mirrors each one as an on-screen token.
 * A scan every quarter second finds boxes of the cosmetic type and marks a box as found once its
 * scan flag is set, or, without one, once a player stands within a metre of it. Only then does it
 * get a token in the row for its rarity. Each tick then feeds the box's health and extraction
 * state into that token. A token leaves phase 0 when health reaches zero or its box disappears: it
 * breaks (phase 1), or fades quietly (phase 3) if it still had health and was recently in
 * extraction. A scripted test driver and a procedural coin sprite support the same display.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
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
            // Unscaled time keeps the scan cadence independent of Time.timeScale.
            if (Time.unscaledTime >= nextCosScan)
            {
                nextCosScan = Time.unscaledTime + 0.25f;
                ScanCosmetics();
            }
            if (cosBoxes.Count == 0) return;

            // Removals are collected and applied after the loop because a Dictionary cannot be
            // modified while it is being enumerated.
            List<int> dead = null;
            foreach (KeyValuePair<int, CosBox> p in cosBoxes)
            {
                CosBox b = p.Value;
                if (!ReflectionUtil.Alive(b.obj))
                {
                    if (b.tok != null) EndToken(b.tok);
                    (dead ?? (dead = new List<int>())).Add(p.Key);
                    continue;
                }
                // Boxes that are not yet found are only checked for liveness here; ScanCosmetics
                // decides when they become found and get a token.
                if (!b.found || b.tok == null) continue;

                string src;
                ReadBoxHealth(b.obj, out float hp, out float max, out src);
                // NaN means the health could not be read, so the token is left untouched this
                // tick.
                if (float.IsNaN(hp)) continue;
                b.maxSeen = Mathf.Max(b.maxSeen, hp);   // trust the best we ever saw
                // Example: max unreadable, health seen at 80 then 60; maxSeen stays 80, so the
                // token shows 60/80.
                if (float.IsNaN(max) || max <= 0f) max = b.maxSeen;

                // Logging is capped at 60 lines in total and only fires when health moved by more
                // than 0.0005.
                if (cosHpLogs < 60 && (float.IsNaN(b.lastHp) || Mathf.Abs(hp - b.lastHp) > 0.0005f))
                {
                    cosHpLogs++;
                    Plugin.Log.LogInfo("[Cosmetics] box " + p.Key + " health " + hp + "/" + max + " (from " + src + ")");
                }
                b.lastHp = hp;

                // The floor of 1 keeps a zero or tiny max from producing huge fractions.
                b.tok.maxHp = Mathf.Max(1f, max);
                SetTokenHp(b.tok, hp);
                // Anything other than a boxed true, including a missing member, counts as not in
                // extraction.
                bool ext = ReflectionUtil.Get(b.obj, "inExtraction") is bool v && v;
                if (ext) b.tok.inExtLast = Time.unscaledTime;
                else if (b.tok.inExtraction && b.tok.phase == 0) b.tok.crossStart = Time.unscaledTime;
                b.tok.inExtraction = ext;
            }
            if (dead != null) foreach (int id in dead) cosBoxes.Remove(id);
        }

        /// <summary>
        /// Returns without doing anything when the cosmetic type cannot be found.
        /// </summary>
        private void ScanCosmetics()
        {
            Type bt = FindCosmeticType();
            if (bt == null) return;
            try
            {
                // Inactive boxes are excluded, so they drop out of present and get pruned below.
                UnityEngine.Object[] boxes = UnityEngine.Object.FindObjectsByType(bt, FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                if (boxes.Length != cosLastCount)
                {
                    cosLastCount = boxes.Length;
                    Plugin.Log.LogInfo("[Cosmetics] boxes in the level: " + boxes.Length);
                }

                Type pt = ReflectionUtil.GetTypeByName("PlayerAvatar");
                UnityEngine.Object[] players = pt != null
                    ? UnityEngine.Object.FindObjectsByType(pt, FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                    : new UnityEngine.Object[0];
                // Compared with sqrMagnitude, which avoids a square root per player.
                const float playerNearSq = 1f * 1f; // 1m, squared

                // Ids seen in this scan, used afterwards to prune boxes that are no longer in the
                // level.
                HashSet<int> present = new HashSet<int>();
                foreach (UnityEngine.Object o in boxes)
                {
                    if (o == null) continue;
                    int id = o.GetInstanceID();
                    present.Add(id);
                    Component c = o as Component;
                    CosBox b;
                    if (!cosBoxes.TryGetValue(id, out b))
                    {
                        b = new CosBox { obj = o, id = id };
                        cosBoxes[id] = b;
                        if (c != null && cosProbeLogs < 4) // list the first boxes' scripts, so a new game shows what's available
                        {
                            cosProbeLogs++;
                            Plugin.Log.LogInfo("[Cosmetics] box " + id + " scripts: " + DescribeBoxProbe(c));
                        }
                    }
                    // Detection runs only until a box is found; after that TickCosmetics takes
                    // over.
                    if (b.found || c == null) continue;
                    bool scanned = IsBoxScanned(c, out bool sus, out string src, out string sig);
                    // The first signature is stored silently because lastSig starts null; only
                    // later changes are logged.
                    if (sig != b.lastSig) // changed flags get logged, so they're easy to spot
                    {
                        if (b.lastSig != null)
                            Plugin.Log.LogInfo("[Cosmetics] box " + id + " scan flags: " + sig);
                        b.lastSig = sig;
                    }

                    // fallback: without a scan flag, a box counts as found once a player is within a meter of it
                    bool near = false;
                    // A sus result blocks the proximity fallback, so such a box waits for a real
                    // scan flag.
                    if (!scanned && !sus)
                        for (int i = 0; i < players.Length; i++)
                        {
                            Component pl = players[i] as Component;
                            if (pl == null) continue;
                            if ((pl.transform.position - c.transform.position).sqrMagnitude <= playerNearSq)
                            {
                                near = true;
                                break;
                            }
                        }

                    if (!scanned && !near) continue;

                    ReadBoxHealth(o, out float hp, out float max, out string ssrc);
                    if (!float.IsNaN(hp)) b.maxSeen = Mathf.Max(b.maxSeen, hp);
                    if (float.IsNaN(max) || max <= 0f) max = b.maxSeen;
                    b.found = true;
                    // The first member found among these names is parsed; AddToken clamps the
                    // result to 0–3.
                    int rarity = ParseRarity(ReflectionUtil.Get(o, "rarity", "cosmeticRarity", "tier", "rarityType"));
                    b.tok = AddToken(rarity, hp, max);
                    Plugin.Log.LogInfo("[Cosmetics] box " + id + " found (" + (scanned ? "scanned via " + src : "near a player, the game exposes no scan flag")
                        + "), rarity=" + rarity + " hp=" + hp + "/" + max);
                }

                // Boxes missing from this scan or destroyed get their token ended before removal.
                List<int> gone = null;
                foreach (KeyValuePair<int, CosBox> p in cosBoxes)
                    if (!present.Contains(p.Key) || !ReflectionUtil.Alive(p.Value.obj))
                    {
                        if (p.Value.tok != null) EndToken(p.Value.tok);
                        (gone ?? (gone = new List<int>())).Add(p.Key);
                    }
                if (gone != null) foreach (int id in gone) cosBoxes.Remove(id);
            }
            catch (Exception e)
            {
                // Scan failures are logged at most once every 10 seconds.
                if (Time.unscaledTime > cosNextLog)
                {
                    cosNextLog = Time.unscaledTime + 10f;
                    Plugin.Log.LogWarning("[Cosmetics] scan failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Tokens are grouped into one row per rarity, and rows appear in the order their rarity is
        /// first seen. Example: hp NaN and max 0 give max 1, hp 1, lastFrac 1, which is a full
        /// token.
        /// </summary>
        private Token AddToken(int rarity, float hp, float maxHp)
        {
            rarity = Mathf.Clamp(rarity, 0, 3);
            Token t = new Token { id = tokNextId++, rarity = rarity };
            t.maxHp = float.IsNaN(maxHp) || maxHp <= 0f ? 1f : maxHp;
            t.hp = float.IsNaN(hp) ? t.maxHp : hp;
            t.lastFrac = Mathf.Clamp01(t.hp / t.maxHp);
            TokRow row = null;
            for (int i = 0; i < tokRows.Count; i++)
                if (tokRows[i].rarity == rarity) { row = tokRows[i]; break; }
            if (row == null)
            {
                row = new TokRow { rarity = rarity };
                tokRows.Add(row);
            }
            row.list.Add(t);
            return t;
        }

        // rising health is a heal, falling health is a hit
        private void SetTokenHp(Token tk, float hp)
        {
            // Only live tokens (phase 0) react to health changes.
            if (tk.phase != 0) return;
            float frac = Mathf.Clamp01(hp / Mathf.Max(1f, tk.maxHp));
            // Example: max 100, lastFrac 0.8, hp 60 gives frac 0.6, below 0.7995, so the hit flash
            // lasts 0.6 s.
            if (frac < tk.lastFrac - 0.0005f) tk.hitUntil = Time.unscaledTime + 0.6f;
            else if (frac > tk.lastFrac + 0.0005f) tk.healUntil = Time.unscaledTime + 0.7f;
            tk.lastFrac = frac;
            tk.hp = hp;
            // Zero or negative health breaks the token, which freezes further updates through the
            // phase check.
            if (hp <= 0f) BreakToken(tk);
        }

        // the box is gone: vanish quietly if it had health left and was just in extraction, otherwise break it
        private void EndToken(Token tk)
        {
            if (tk.phase != 0) return;
            // Example: lastFrac 0.4 and the last extraction stamp 0.5 s ago gives phase 3. Empty
            // health or a stamp older than 1.2 s breaks it instead.
            if (tk.lastFrac > 0.001f && Time.unscaledTime - tk.inExtLast < 1.2f) { tk.phase = 3; tk.phaseStart = Time.unscaledTime; } // extracted, vanish quietly
            else BreakToken(tk);
        }

        private void BreakToken(Token tk)
        {
            if (tk.phase != 0) return;
            tk.phase = 1;
            tk.phaseStart = Time.unscaledTime;
            // Extends the hit flash for TokPreBreak so the break is preceded by a hit.
            tk.hitUntil = Time.unscaledTime + TokPreBreak;
        }

        /// <summary>
        /// Performs one scripted action every TokCrossTime seconds. Non-negative codes add a
        /// 100/100 token of that rarity, -1 deals 20 damage to a random token (five hits break
        /// one), -3 makes a token vanish, -4 restarts its crossing, and -2 loops the script.
        /// </summary>
        private void RunTokenTest()
        {
            float now = Time.unscaledTime;
            if (now < testNext) return;
            testNext = now + TokCrossTime;
            // Tokens in phase 1 stay in the list so they can still be picked, but they ignore
            // damage because of the phase checks.
            testTokens.RemoveAll(t => t.phase == 2 || t.phase == 3);
            int[] script = { 0, 0, 1, 2, 3, -1,-1,-4,-1,-3, -1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1, -2 };
            int act = script[testStep % script.Length];
            if (act >= 0)
            {
                testTokens.Add(AddToken(act, 100f, 100f));
            }
            else if (act == -1 && testTokens.Count > 0)
            {
                Token t = testTokens[UnityEngine.Random.Range(0, testTokens.Count)];
                SetTokenHp(t, t.hp - 20f);
            }
            else if (act == -3 && testTokens.Count > 0)
            {
                Token t = testTokens[UnityEngine.Random.Range(0, testTokens.Count)];
                if (t.phase == 0) { t.phase = 3; t.phaseStart = now; } // left extraction
            }
            else if (act == -4 && testTokens.Count > 0)
            {
                Token t = testTokens[UnityEngine.Random.Range(0, testTokens.Count)];
                if (t.phase == 0) t.crossStart = now;
            }
            else if (act == -2)
            {
                // Set to -1 so the increment below brings the script back to step 0.
                testStep = -1;
            }
            testStep++;
            if (testStep > 40 && testTokens.Count == 0) testStep = 0;
        }

        // soft-shaded coin: ring outline in the line colour, body filled gradient with a white highlight top-left
        private static Sprite MakeCoin(Color line, Color fill)
        {
            // 160×160 with mipmaps; Apply(true) rebuilds them after the pixels are written.
            Texture2D t = new Texture2D(160, 160, TextureFormat.RGBA32, true);
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] p = new Color32[160 * 160];
            float cx = 79.5f, cy = 79.5f, R = 50.4f;
            for (int y = 0; y < 160; y++)
                for (int x = 0; x < 160; x++)
                {
                    float dx = x - cx, dy = y - cy;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // A one-pixel alpha ramp antialiases the rim: fully opaque inside R-0.5,
                    // transparent beyond R+0.5.
                    float a = Mathf.Clamp01(R - d + 0.5f);
                    if (a <= 0f) { p[y * 160 + x] = new Color32(0, 0, 0, 0); continue; }
                    float rf = d / R;
                    Color c;
                    // The outer 14% of the radius, from about 43.3 px out, is the solid outline.
                    if (rf > 0.86f)
                    {
                        c = line;
                    }
                    else
                    {
                        // Texture rows start at the bottom, so the body shades from a darker fill
                        // at the bottom to a whitened fill at the top.
                        float g = (float)y / 160f;
                        c = Color.Lerp(fill * 0.82f, Color.Lerp(fill, Color.white, 0.25f), g);
                        // Blends the line colour into a band at 0.72 of the radius, about 35 to
                        // 37.5 px from the centre.
                        if (Mathf.Abs(rf - 0.72f) < 0.025f) c = Color.Lerp(c, line, 0.35f); // engraved inner ring
                        // An ellipse centred left of and above the middle, wider than tall, fades
                        // from full strength at its centre to zero at its edge, giving up to 45%
                        // white.
                        float hd = Mathf.Clamp01(1f - Mathf.Sqrt((dx + R * 0.35f) * (dx + R * 0.35f) / (R * R * 0.18f)
                                     + (dy - R * 0.45f) * (dy - R * 0.45f) / (R * R * 0.05f)));
                        c = Color.Lerp(c, Color.white, hd * 0.45f);
                    }
                    c.a = a;
                    p[y * 160 + x] = c;
                }
            t.SetPixels32(p);
            t.Apply(true);
            // The pivot is centred, and MmLowShift sets pixels per unit.
            return Sprite.Create(t, new Rect(0, 0, 160, 160), new Vector2(0.5f, 0.5f), MmLowShift);
        }
    }
}
