/*
 * Draws and animates a stack of coin-like tokens on the HUD, and points an arrow at the game's
 * currently selected cosmetic token. UpdateTokens runs each frame over tokRows, building a token's
 * UI on first sight through BuildTokenUi and moving it through numbered phases: phase 1 leads into
 * the phase 2 shatter, and phase 3 shows a check mark. At the end of each pass it removes finished
 * tokens and empty rows. ScanTokenSelect finds the game's token elements through reflection, moves
 * a selection with the arrow keys read by ArrowPressed, and places a generated wedge sprite beside
 * the selected element. It first calls InstallTokenHooks, which patches the shop machine's
 * interaction methods once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        /// <summary>
        /// Warning triangle sprites, chosen by how low the token's lastFrac is: red at or below
        /// 0.25, yellow at or below 0.5.
        /// </summary>
        private Sprite triRedSprite, triYellowSprite;

        /// <summary>
        /// Builds one token's UI under tokRoot: a coin image, one hidden image per piece sprite of
        /// its rarity, and a hidden warning and mark. All images have raycastTarget off, so the
        /// overlay never catches pointer input. UpdateTokens calls this whenever tk.rt is null,
        /// including after tokRoot is rebuilt.
        /// </summary>
        private void BuildTokenUi(Token tk)
        {
            EnsureTokenSprites(tk.rarity);
            tk.rt = NewRt("Token" + tk.id, tokRoot);
            tk.rt.pivot = new Vector2(0.5f, 0.5f);
            tk.coinRt = NewRt("Coin", tk.rt); Fit(tk.coinRt);
            tk.coin = tk.coinRt.gameObject.AddComponent<Image>();
            tk.coin.sprite = coinSprites[tk.rarity];
            tk.coin.raycastTarget = false;
            // The piece count comes from the rarity's sprite array, so TokenData.PiecePivot and
            // PieceDir must hold at least that many entries per rarity.
            int n = pieceSprites[tk.rarity].Length;
            tk.pieceRt = new RectTransform[n];
            tk.piece = new Image[n];
            for (int i = 0; i < n; i++)
            {
                RectTransform rt = NewRt("Piece" + i, tk.rt);
                Fit(rt);
                // Each piece pivots on its own point, so the shatter rotation turns it about that
                // point rather than about the coin's centre.
                rt.pivot = TokenData.PiecePivot[tk.rarity][i];
                Image im = rt.gameObject.AddComponent<Image>();
                im.sprite = pieceSprites[tk.rarity][i];
                im.raycastTarget = false;
                rt.gameObject.SetActive(false);
                tk.pieceRt[i] = rt;
                tk.piece[i] = im;
            }
            tk.warnRt = NewRt("Warn", tk.rt);
            tk.warnRt.anchorMin = tk.warnRt.anchorMax = new Vector2(0.5f, 0.5f);
            tk.warnRt.pivot = new Vector2(0.5f, 0.5f);
            tk.tri = tk.warnRt.gameObject.AddComponent<Image>();
            tk.tri.raycastTarget = false;
            tk.warnRt.gameObject.SetActive(false);
            tk.markRt = NewRt("Mark", tk.rt);
            tk.markRt.anchorMin = tk.markRt.anchorMax = new Vector2(0.5f, 0.5f);
            tk.markRt.pivot = new Vector2(0.5f, 0.5f);
            tk.mark = tk.markRt.gameObject.AddComponent<Image>();
            tk.mark.raycastTarget = false;
            tk.mark.preserveAspect = true;
            tk.markRt.gameObject.SetActive(false);
            // Starting uncracked means the first update swaps to pieces at once if lastFrac is
            // already at or below 0.5.
            tk.cracked = false;
        }

        /// <summary>
        /// Destroying the root object takes the coin, pieces, warning and mark with it. The null
        /// lets a later update see that the UI is gone.
        /// </summary>
        private void DestroyToken(Token tk)
        {
            if (tk.rt != null) UnityEngine.Object.Destroy(tk.rt.gameObject);
            tk.rt = null;
        }

        /// <summary>
        /// Ease-out-back curve: 0 at t=0 and 1 at t=1, overshooting on the way. At t=0.8, t becomes
        /// -0.2, which gives 1 - 0.0216 + 0.0681 ≈ 1.047. This is why mark scales briefly exceed
        /// full size.
        /// </summary>
        private static float EaseOutBack(float t)
        {
            t = Mathf.Clamp01(t) - 1f;
            return 1f + 2.70158f * t * t * t + 1.70158f * t * t;
        }

        /// <summary>
        /// Quadratic ease-out that starts fast and slows down, e.g. t=0.5 gives 0.75.
        /// </summary>
        private static float EaseOut(float t)
        {
            t = Mathf.Clamp01(t);
            return 1f - (1f - t) * (1f - t);
        }

        /// <summary>
        /// Per-frame layout and animation of all tokens. W is not used for x0. s scales every pixel
        /// length. Rows stack downward from y0, and tokens within a row fill leftward from x0.
        /// </summary>
        private void UpdateTokens(float W, float H, float s)
        {
            // Frame time is capped at 0.05 s so a hitch does not make every smoothing step jump at
            // once.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            float t = Time.unscaledTime;
            if (tokRoot == null)
            {
                tokRoot = NewRt("Tokens", root);
                tokRoot.sizeDelta = Vector2.zero;
                // A fresh root means every old token hierarchy is gone. Dropping the references
                // makes the loop below rebuild each token under the new root.
                foreach (TokRow row in tokRows) foreach (Token tk in row.list) { tk.rt = null; tk.pieceRt = null; }
            }
            if (tokRows.Count == 0) return;
            bool show = Plugin.CosEnabled.Value && !inShop && !MapIsOpen();
            // pitch sizes each token's rect, while size drives spacing, slide distance, mark size
            // and warning size.
            float size = 54f * s, pitch = size / TokDiam;
            float gap = size + 14f * s, rowGap = size + 40f * s;
            // single stack, so it tucks under the hp column rather than sitting off centre
            float x0 = W - 40f * s - size / 2f + Plugin.CosOffsetX.Value * s;
            float y0 = 430f * s + size / 2f + 26f * s + Plugin.CosOffsetY.Value * s;
            int row2 = 0;                      // rows count only while something still shows
            for (int ri = 0; ri < tokRows.Count; ri++)
            {
                TokRow r = tokRows[ri];
                float yTarget = y0 + row2 * rowGap;
                // A new row snaps to its slot. After that it eases toward the slot at rate 12/s,
                // so with dt = 1/60 it covers about 18% of the remaining gap each frame.
                if (!r.yPlaced) { r.y = yTarget; r.yPlaced = true; }
                else r.y = Mathf.Lerp(r.y, yTarget, 1f - Mathf.Exp(-12f * dt));
                int col = 0;                   // filled columns, not slide order
                for (int k = 0; k < r.list.Count; k++)
                {
                    Token tk = r.list[k];
                    if (tk.rt == null) { BuildTokenUi(tk); tk.placed = false; }
                    // A token is visible while the overlay is shown and it is in phase 0 or 1.
                    // Phase 3 ignores the show flag and stays visible only for TokCheckTime.
                    bool vis = show && tk.phase != 2 && !(tk.phase == 3);
                    if (tk.phase == 3) vis = (t - tk.phaseStart) < TokCheckTime;
                    // reaching phase 2: pieces under the hidden coin
                    if (tk.phase == 1 && (t - tk.phaseStart) >= TokPreBreak)
                    {
                        // The pre-break phase ends after TokPreBreak. Pieces reset to the centre
                        // at full white, so the shatter starts from a whole-looking coin.
                        tk.phase = 2; tk.phaseStart = t;
                        tk.coin.gameObject.SetActive(false);
                        foreach (RectTransform prt in tk.pieceRt)
                        {
                            prt.gameObject.SetActive(true);
                            prt.anchoredPosition = Vector2.zero;
                            prt.localRotation = Quaternion.identity;
                        }
                        foreach (Image pim in tk.piece) pim.color = Color.white;
                    }
                    // A shattering token stays visible even if the shop or map hides the overlay,
                    // so its break animation always plays out.
                    if (tk.phase == 2) vis = true;
                    // slide eases toward 1 when visible and toward 0 when hidden over about
                    // SlideTime. Below 0.002 it snaps to exactly 0 so the object can be
                    // deactivated.
                    tk.slide = Mathf.SmoothDamp(tk.slide, vis ? 1f : 0f, ref tk.slideV, SlideTime, float.PositiveInfinity, dt);
                    if (!vis && tk.slide < 0.002f) { tk.slide = 0f; tk.slideV = 0f; }
                    float targetX = x0 - col * gap;
                    // A new token snaps to its slot. Later x eases at rate 14/s while y follows
                    // the row directly.
                    if (!tk.placed) { tk.curX = targetX; tk.curY = r.y; tk.placed = true; }
                    else { tk.curX = Mathf.Lerp(tk.curX, targetX, 1f - Mathf.Exp(-14f * dt)); tk.curY = r.y; }
                    // A token keeps its column while shattering or checking, until those timers
                    // run out. After that, tokens to its left can move right into the freed slot.
                    if (tk.phase == 2 ? (t - tk.phaseStart < TokShatterTime) : (tk.phase != 3 || t - tk.phaseStart < TokCheckTime))
                        col++;
                    bool active = tk.slide > 0f;
                    if (tk.rt.gameObject.activeSelf != active) tk.rt.gameObject.SetActive(active);
                    // Inactive tokens skip all drawing work for this frame.
                    if (!active) continue;
                    float hit = tk.hitUntil - t;
                    // hitF falls linearly over the last 0.6 s of hitUntil: 0.3 s left gives 0.5.
                    float hitF = hit > 0 ? Mathf.Clamp01(hit / 0.6f) : 0f;
                    // The cross shake runs only in phase 0. It starts at full strength and reaches
                    // zero at 85% of TokCrossTime.
                    float crossF = (tk.phase == 0 && (t - tk.crossStart) < TokCrossTime)
                        ? Mathf.Clamp01(1f - (t - tk.crossStart) / (TokCrossTime * 0.85f)) : 0f;
                    float shakeAmp = Mathf.Max(hitF, crossF);
                    float shX = Mathf.Sin(t * 75f) * 10f * s * shakeAmp;
                    float shY = Mathf.Sin(t * 97f + 1.3f) * 7f * s * shakeAmp;
                    // At slide 0 the token is pushed right by size + 120·s plus col·gap. The
                    // col·gap term roughly cancels the column offset, so every column slides in
                    // from about the same point past x0.
                    float slideX = (1f - tk.slide) * (size + 120f * s + col * gap); float frac = tk.lastFrac;
                    tk.rt.sizeDelta = new Vector2(pitch, pitch);
                    tk.rt.anchoredPosition = new Vector2(tk.curX + slideX + shX, -(tk.curY + shY));
                    tk.rt.localEulerAngles = new Vector3(0f, 0f, Mathf.Sin(t * 62f + NoticeSlide) * 7f * shakeAmp);
                    // The red tint saturates early: any hitF above about 0.77 gives pure red.
                    Color col2 = Color.Lerp(Color.white, new Color(1f, 0.2f, 0.2f), Mathf.Clamp01(hitF * 1.3f));
                    if (hitF > 0.01f) col2.a = Mathf.Lerp(1f, Blink(t, 8f, NoticeSlide), hitF);
                    else if (tk.phase == 0)
                    {
                        // A heal flash runs only when the token is not being hit. It tints green
                        // and blinks, both fading over the last 0.7 s before healUntil.
                        float healT = tk.healUntil - t;
                        if (healT > 0)
                        {
                            float hp = Mathf.Clamp01(healT / 0.7f);
                            col2 = Color.Lerp(Color.white, TokLightGreen, 0.85f * hp);
                            col2.a = Mathf.Lerp(1f, Blink(t, 4f, 0.35f), hp);
                        }
                        else if (tk.inExtraction)
                        {
                            col2 = Color.Lerp(Color.white, TokLightYellow, 0.7f);
                            col2.a = Blink(t, 1.8f, 0.3f);
                        }
                    }
                    float markF = 0f, markS = 1f;
                    Sprite markSpr = null;
                    if (tk.phase == 3)
                    {
                        float pt = t - tk.phaseStart;
                        // The check mark pops in with overshoot over TokPreBreak seconds and stays
                        // fully opaque.
                        markSpr = checkSprite; markF = 1f; markS = EaseOutBack(pt / TokPreBreak);
                    }
                    else if (tk.phase == 0 && (t - tk.crossStart) < TokCrossTime)
                    {
                        float pt = t - tk.crossStart;
                        markSpr = crossSprite; markS = EaseOutBack(pt / TokSelHitTime);  // snap overshoot
                        // The cross fades out between 0.75 s and 1.1 s after crossStart.
                        markF = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((pt - 0.75f) / 0.35f));
                    }
                    // Any mark greys the coin by up to 45%, keeping the alpha already chosen.
                    if (markSpr != null) col2 = Color.Lerp(col2, new Color(0.6f, 0.6f, 0.6f, col2.a), 0.45f * markF);
                    bool markOn = markSpr != null && tk.mark != null;
                    if (tk.markRt != null && tk.markRt.gameObject.activeSelf != markOn) tk.markRt.gameObject.SetActive(markOn);
                    if (markOn)
                    {
                        if (tk.mark.sprite != markSpr) tk.mark.sprite = markSpr;
                        tk.mark.color = new Color(1f, 1f, 1f, markF);
                        tk.markRt.sizeDelta = new Vector2(size * 0.82f, size * 0.82f);
                        // Max with 0 keeps the mark scale from going negative.
                        tk.markRt.localScale = Vector3.one * Mathf.Max(0f, markS);
                        tk.markRt.anchoredPosition = Vector2.zero;
                    }
                    if (tk.phase != 2)
                    {
                        // The coin shows as pieces while lastFrac is at or below 0.5. The swap
                        // happens only on change, so pieces are not reset every frame.
                        bool crackShow = frac <= 0.5f;
                        if (crackShow != tk.cracked)
                        {
                            tk.cracked = crackShow;
                            tk.coin.gameObject.SetActive(!crackShow);
                            foreach (RectTransform prt in tk.pieceRt)
                            {
                                prt.gameObject.SetActive(crackShow);
                                prt.anchoredPosition = Vector2.zero;
                                prt.localRotation = Quaternion.identity;
                            }
                        }
                        tk.coin.color = col2;
                        foreach (Image pim in tk.piece) pim.color = col2;
                        // warning sits above the crack, not around the coin
                        bool warnNow = frac <= 0.5f && tk.phase == 0;
                        tk.warn = Mathf.SmoothDamp(tk.warn, warnNow ? 1f : 0f, ref tk.warnV, 0.18f, float.PositiveInfinity, dt);
                        bool wOn = tk.warn > 0.01f;
                        if (tk.warnRt.gameObject.activeSelf != wOn) tk.warnRt.gameObject.SetActive(wOn);
                        if (wOn)
                        {
                            tk.tri.sprite = frac <= 0.25f ? triRedSprite : triYellowSprite;
                            float side = size * 0.52f;
                            float wy = Mathf.Sin(t * (frac <= 0.25f ? 9f : 5f)) * 2f * s;
                            tk.warnRt.sizeDelta = new Vector2(side, side);
                            tk.warnRt.localScale = Vector3.one * tk.warn;
                            // Centre anchors put the triangle above the coin's top edge, bobbing
                            // by up to 2·s, and faster when red.
                            tk.warnRt.anchoredPosition = new Vector2(0f, size / 2f + side * 0.62f + 4f * s + wy);
                        }
                    }
                    else
                    {
                        if (tk.warnRt.gameObject.activeSelf) tk.warnRt.gameObject.SetActive(false);
                        // Shatter progress pt runs 0 to 1 over TokShatterTime. Pieces fade out
                        // over the last 45% of it.
                        float pt = Mathf.Clamp01((t - tk.phaseStart) / TokShatterTime);
                        float e = EaseOut(pt);
                        float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((pt - 0.55f) / 0.45f));
                        for (int i = 0; i < tk.pieceRt.Length; i++)
                        {
                            Vector2 dir = TokenData.PieceDir[tk.rarity][i];
                            float rot = ShardRot[i % ShardRot.Length] * 220f * e;
                            // Each piece flies out along its own direction, eased to 62·s. It also
                            // falls by 170·s·pt², so at pt=0.5 it has dropped 42.5·s.
                            tk.pieceRt[i].anchoredPosition = new Vector2(dir.x * 62f * s * e, dir.y * 62f * s * e - 170f * s * pt * pt);
                            tk.pieceRt[i].localRotation = Quaternion.Euler(0f, 0f, rot);
                            tk.pieceRt[i].localScale = Vector3.one * (1f - ShopHitTime * pt);
                            tk.piece[i].color = new Color(1f, Mathf.Lerp(EnHitTime, 1f, pt), Mathf.Lerp(EnHitTime, 1f, pt), fade);
                        }
                    }
                }
                // Only rows that still hold tokens take a vertical slot, so rows below close up.
                if (r.list.Count > 0) row2++;
            }
            // Both loops walk backward so RemoveAt never shifts an entry that has not been checked
            // yet.
            for (int i = tokRows.Count - 1; i >= 0; i--)
            {
                TokRow rr = tokRows[i];
                for (int j = rr.list.Count - 1; j >= 0; j--)
                {
                    Token tk = rr.list[j];
                    bool gone = tk.phase == 2 && (Time.unscaledTime - tk.phaseStart) >= TokShatterTime;
                    // A checked token is removed only after its time is up and it has finished
                    // sliding out.
                    if (tk.phase == 3 && (Time.unscaledTime - tk.phaseStart) >= TokCheckTime && tk.slide <= 0.002f) gone = true;
                    if (gone)
                    {
                        DestroyToken(tk);
                        rr.list.RemoveAt(j);
                    }
                }
                if (rr.list.Count == 0) tokRows.RemoveAt(i);
            }
        }

        /// <summary>
        /// Case-insensitive tier lookup. Null or an unknown tier gives white.
        /// </summary>
        private static Color RarityColor(string r)
        {
            switch ((r ?? "").ToLowerInvariant())
            {
                case "common": return new Color(0.25f, 0.95f, 0.35f, 1f);
                case "uncommon": return new Color(0.25f, 0.60f, 1.00f, 1f);
                case "rare": return new Color(0.70f, EnHitTime, 1.00f, 1f);
                case "ultrarare": return new Color(1.00f, 0.90f, 0.10f, 1f);
                default: return Color.white;
            }
        }

        // right pointing wedge, drawn pale so it picks up a tint
        private Sprite MakeArrowSprite()
        {
            // The wedge is a 64×64 triangle with vertices a, b and c, and its tip points toward
            // +x.
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[64 * 64];
            Vector2 a = new Vector2(8f, 6f), b = new Vector2(8f, 58f), c = new Vector2(58f, 32f);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Sampling at pixel centres keeps the edge coverage symmetric.
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    // signed distance to the edges, flipped so it reads as coverage
                    float d = -1000f;
                    Vector2[] v = { a, b, c };
                    for (int i = 0; i < 3; i++)
                    {
                        Vector2 e = (v[(i + 1) % 3] - v[i]).normalized;
                        Vector2 nrm = new Vector2(-e.y, e.x);
                        // For this vertex order each normal faces outward, so the largest of the
                        // three dot products is the signed distance to the triangle: negative
                        // inside, positive outside.
                        d = Mathf.Max(d, Vector2.Dot(p - v[i], nrm));
                    }
                    px[y * 64 + x] = new Color32(0, 0, 0, 0);
                    // This gives about a one-pixel soft edge: d=0 on the edge gives alpha 128, and
                    // d ≤ -0.5 gives 255.
                    float cov = Mathf.Clamp01(0.5f - d);
                    byte al = (byte)Mathf.RoundToInt(cov * 255);
                    // Colour equals alpha, so the wedge is white inside and fades to transparent
                    // black at the edge.
                    px[y * 64 + x] = new Color32(al, al, al, al);
                }
            tex.SetPixels32(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
        }

        // keys through reflection too, same reason as the map shot
        private bool ArrowPressed(KeyCode kc, string newName)
        {
            // Once the legacy call throws, tokKeysBroken stops it from being tried again. Only the
            // Input System path is used after that.
            if (!tokKeysBroken)
            {
                try
                {
                    var m = ReflectionUtil.GetTypeByName("UnityEngine.Input")?.GetMethod("GetKeyDown", new Type[] { typeof(KeyCode) });
                    if (m != null && (bool)m.Invoke(null, new object[] { kc })) return true;
                }
                catch { tokKeysBroken = true; }
            }
            try
            {
                Type kbT = ReflectionUtil.GetTypeByName("UnityEngine.InputSystem.Keyboard");
                object kb = kbT?.GetProperty("current")?.GetValue(null, null);
                // newName must match a key property on Keyboard, such as upArrowKey.
                object key = (kb != null) ? kbT.GetProperty(newName)?.GetValue(kb, null) : null;
                object v = key?.GetType().GetProperty("wasPressedThisFrame")?.GetValue(key, null);
                if (v is bool && (bool)v) return true;
            }
            catch { }
            return false;
        }

        private void HideTokFrame()
        {
            if (tokArrow != null && tokArrow.gameObject.activeSelf) tokArrow.gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs the token selection overlay. It collects the visible token rows, moves tokSel with
        /// up and down presses, then sizes, positions and tints tokArrow beside the selected row's
        /// graphic.
        /// </summary>
        private void ScanTokenSelect()
        {
            try
            {
                InstallTokenHooks();
                Type t = ReflectionUtil.GetTypeByName("CosmeticTokenUIElement");
                // A missing type or an open menu hides the arrow and clears the selection, so the
                // next press starts fresh.
                if (t == null || IsMenuOpen()) { HideTokFrame(); tokSel = null; return; }
                UnityEngine.Object[] all = UnityEngine.Object.FindObjectsOfType(t);
                List<Component> rows = new List<Component>();
                foreach (var o in all)
                {
                    Component c = o as Component;
                    if (c != null && c.gameObject.activeInHierarchy) rows.Add(c);
                }
                if (rows.Count == 0) { HideTokFrame(); tokSel = null; return; }
                // straight down the stack regardless of x, work it out once for the sort
                Transform cam = (hudCanvas != null) ? hudCanvas.transform : null;
                // Rows are ordered by their height in hudCanvas space, using jumpTransform when
                // the row has one.
                Func<Component, float> yOf = (c) => {
                    Transform tr = ReflectionUtil.Get(c, "jumpTransform") as Transform ?? c.transform;
                    return (cam != null) ? cam.InverseTransformPoint(tr.position).y : tr.position.y;
                };
                // Descending y puts the top row at index 0.
                rows.Sort((a, b) => yOf(b).CompareTo(yOf(a)));
                // my own scan state, the tracked object itself lets go as it slides off
                bool up = ArrowPressed(KeyCode.UpArrow, "upArrowKey");
                bool down = ArrowPressed(KeyCode.DownArrow, "downArrowKey");
                int idx = -1;
                if (tokSel != null) for (int n = 0; n < rows.Count; n++) if ((object)rows[n] == tokSel) { idx = n; break; }
                // A selection that is no longer among the active rows is dropped, so the next
                // press chooses an end of the list again.
                if (idx < 0 && tokSel != null) tokSel = null;
                if (up || down)
                {
                    // first press lands on the top, down on the bottom
                    int ni = (idx < 0) ? (up ? 0 : rows.Count - 1) : Mathf.Clamp(idx + (up ? -1 : 1), 0, rows.Count - 1);
                    tokSel = rows[ni]; idx = ni;
                    // Resetting the pulse and hit timer restarts the arrow's pulse and flash for
                    // the new target.
                    tokPulse = 0f;
                    tokHitUntil = Time.unscaledTime + TokSelHitTime;
                    // make the game's own walk catch up
                    try
                    {
                        MethodInfo js = t.GetMethod("JumpSet", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                        js?.Invoke(tokSel, null);
                    }
                    catch { }
                }
                if (tokSel == null) { HideTokFrame(); return; }
                Transform tf = ReflectionUtil.Get(tokSel, "jumpTransform") as Transform ?? ((Component)tokSel).transform;
                // The arrow measures the child named Graphic when it exists, otherwise the
                // transform itself.
                RectTransform gr = tf.Find("Graphic") as RectTransform ?? tf as RectTransform;
                if (gr == null || root == null) { HideTokFrame(); return; }
                if (tokArrow == null)
                {
                    if (tokArrowSprite == null) tokArrowSprite = MakeArrowSprite();
                    GameObject go = new GameObject("RepoHudPlusTokenArrow", typeof(RectTransform));
                    go.layer = root.gameObject.layer;
                    tokArrow = (RectTransform)go.transform;
                    tokArrow.SetParent(root, false);
                    // The top-left anchor is why positions below are converted relative to
                    // root.rect.xMin and yMax.
                    tokArrow.anchorMin = tokArrow.anchorMax = new Vector2(0f, 1f);
                    tokArrowImg = go.AddComponent<Image>();
                    tokArrowImg.sprite = tokArrowSprite;
                    tokArrowImg.raycastTarget = false;
                }
                if (tokArrow.parent != root) tokArrow.SetParent(root, false);
                if (!tokArrow.gameObject.activeSelf) tokArrow.gameObject.SetActive(true);
                // Last sibling draws the arrow over everything else under root.
                tokArrow.SetAsLastSibling();
                // page local corners of the art, seen through the tween too
                Vector3 wL = gr.TransformPoint(new Vector3(gr.rect.xMin, gr.rect.center.y, 0f));
                Vector3 wR = gr.TransformPoint(new Vector3(gr.rect.xMax, gr.rect.center.y, 0f));
                Vector3 wT = gr.TransformPoint(new Vector3(gr.rect.center.x, gr.rect.yMax, 0f));
                Vector3 wB = gr.TransformPoint(new Vector3(gr.rect.center.x, gr.rect.yMin, 0f));
                Vector3 lL = root.InverseTransformPoint(wL), lR = root.InverseTransformPoint(wR);
                Vector3 lT = root.InverseTransformPoint(wT), lB = root.InverseTransformPoint(wB);
                float artH = Mathf.Abs(lT.y - lB.y);                 // the token's own height
                // The box is 1.3 times the token's height, with a floor of 14 units for very small
                // or collapsed art.
                float side = Mathf.Max(14f, artH * 1.3f);            // square box
                // nudge it in with the flip and a slow pulse
                float pulse = Mathf.Sin(tokPulse * 7f) * side * 0.08f;
                // A token in the left half of root gets the arrow on its right edge, mirrored by
                // the negative x scale. Otherwise the arrow sits past the left edge pointing
                // right.
                bool rightSide = (lL.x + lR.x) / 2f < root.rect.center.x;
                tokArrow.sizeDelta = new Vector2(side, side);
                tokArrow.pivot = new Vector2(rightSide ? 0f : 1f, 0.5f);
                tokArrow.localScale = new Vector3(rightSide ? -1f : 1f, 1f, 1f);
                // The pulse swings by up to 8% of side toward and away from the token, 7 radians
                // per second.
                float fxX = rightSide ? (lR.x + side * 0.15f - pulse) : (lL.x - side * 0.15f + pulse);
                // jolt it while it flips, animator noise is out of reach
                float hitF = Mathf.Clamp01((tokHitUntil - Time.unscaledTime) / TokSelHitTime);
                float nt = Time.unscaledTime * 60f;
                // Perlin jitter of up to ±7% of side is scaled by hitF, so it dies away over
                // TokSelHitTime after each move.
                float nx = (Mathf.PerlinNoise(nt, EnHitTime) - 0.5f) * 2f * side * 0.07f * hitF;
                float ny = (Mathf.PerlinNoise(0.7f, nt) - 0.5f) * 2f * side * 0.07f * hitF;
                tokArrow.anchoredPosition = new Vector2(fxX - root.rect.xMin + nx, (lT.y + lB.y) / 2f - root.rect.yMax + ny);
                tokPulse += Time.unscaledDeltaTime;
                // tinted by tier, splash on a flip
                tokArrowImg.color = Color.Lerp(RarityColor(ReflectionUtil.Get(tokSel, "rarity")?.ToString()), Color.white, 0.45f * hitF);
                // Only the first three placements and the first three errors are logged, which
                // keeps per-frame calls from flooding the log.
                if (tokRectLogs++ < 3)
                    Plugin.Log.LogInfo("[TokenSelect] arrow at " + tokArrow.anchoredPosition.ToString("F0") + " size " + side.ToString("F0") + " side " + (rightSide ? "right" : "left") + " token height " + artH.ToString("F1") + " root " + root.rect.size.ToString("F0"));
            }
            catch (Exception ex) { if (tokDiagErr++ < 3) Plugin.Log.LogWarning("[TokenSelect] " + ex.Message); }
        }

        /// <summary>
        /// Patches the shop machine once per HudPlus instance. Until the machine type can be found
        /// it returns early without setting tokHooked, so later scans try again.
        /// </summary>
        private void InstallTokenHooks()
        {
            if (tokHooked) return;
            Type m = ReflectionUtil.GetTypeByName("CosmeticShopMachine");
            if (m == null) return;
            // The flag is set before patching, so a failed patch is logged but not retried.
            // tokInst gives the static prefix an instance to report to.
            tokHooked = true;
            tokInst = this;
            try
            {
                Harmony h = new Harmony("user.repo.hudplus.token");
                HarmonyMethod pre = new HarmonyMethod(typeof(HudPlus).GetMethod("TokPrefix", BindingFlags.Static | BindingFlags.NonPublic));
                List<string> pats = new List<string>();
                foreach (MethodInfo mi in m.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    // Only declared instance methods with the four listed names are patched, and
                    // every overload of each name gets the same TokPrefix prefix.
                    if (mi.IsAbstract || mi.IsSpecialName || mi.ContainsGenericParameters) continue;
                    if (mi.Name != "Interact" && mi.Name != "InteractSet" && mi.Name != "InteractClientRPC" && mi.Name != "RewardFetchMasterRPC") continue;
                    // Each method is patched separately, so one failure does not stop the others.
                    // The successful ones are listed with their parameter counts.
                    try { h.Patch(mi, prefix: pre); pats.Add(mi.Name + "(" + mi.GetParameters().Length + ")"); }
                    catch (Exception ex) { Plugin.Log.LogWarning("[TokenSelect] could not watch " + mi.Name + ": " + ex.Message); }
                }
                Plugin.Log.LogInfo("[TokenSelect] watching the machine: " + string.Join(", ", pats));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[TokenSelect] hooks failed: " + ex.Message); }
        }
    }
}
