/*
 * Lays out and animates the damage tokens each frame: coins in one row per player at the right of
 * the screen, sliding in and out, shaking on hits and tinting for heals or extraction. Tokens can
 * crack, shatter into falling shards, or show a check mark. UpdateTokens builds each token's
 * images on demand through BuildTokenUi, moves tokens between phases by time, and at the end
 * destroys finished tokens and drops empty rows. Layout values scale with s, and all timing uses
 * unscaled time so pausing does not freeze the HUD.
 */
using System;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoHudPlus {
    public partial class HudPlus : MonoBehaviour {
        // ---- damage tokens ----
        // phase 0 = normal, 1 = about to break, 2 = shattered and falling away,
        // 3 = check token that shows briefly and then slides out.
        private void UpdateTokens(float W, float H, float s) {
            // Capping dt at 0.05 keeps one long frame from snapping every eased value to its
            // target.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f), now = Time.unscaledTime;
            if (tokRoot == null) {
                tokRoot = NewRt("Tokens", root);
                // the old token objects went with the previous root, so rebuild them all
                tokRoot.sizeDelta = Vector2.zero;
                // Clearing rt makes the token loop call BuildTokenUi again for each token under
                // the new root.
                foreach (var tr in tokRows) foreach (var tk in tr.list) { tk.rt = null; tk.pieceRt = null; }
            }
            if (tokRows.Count == 0) return;
            // While the option is off, in the shop or with the map open, phase 0 and 1 tokens
            // slide out. Shattering and check tokens are still shown.
            bool cos = Plugin.CosEnabled.Value && !inShop && !MapIsOpen();
            float dia = 54 * s;
            // MakeCoin fills TokDiam of its sprite, so a rect of dia / TokDiam shows a coin dia
            // across.
            float rectSize = dia / TokDiam;
            // gap is the spacing between tokens in a row and rowGap the spacing between rows. At
            // s = 1: dia 54, gap 68, rowGap 94.
            float gap = dia + 14 * s, rowGap = dia + 40 * s;
            // This is the x of slot 0; later slots step left by gap.
            float tx = W - 40 * s - dia / 2 + Plugin.CosOffsetX.Value * s;
            // one row per player, stacked downwards
            float ty = 430 * s + dia / 2 + 26 * s + Plugin.CosOffsetY.Value * s;
            // ri counts only rows that hold tokens, so an empty row leaves no vertical gap.
            int ri = 0;
            for (int r = 0; r < tokRows.Count; r++) {
                var tr = tokRows[r];
                float ry = ty + ri * rowGap;
                if (!tr.yPlaced) { tr.y = ry; tr.yPlaced = true; }
                else tr.y = Mathf.Lerp(tr.y, ry, 1 - Mathf.Exp(-12 * dt));
                int ti = 0;
                for (int i = 0; i < tr.list.Count; i++) {
                    Token tk = tr.list[i];
                    if (tk.rt == null) { BuildTokenUi(tk); tk.placed = false; }
                    // Phase 0 and 1 tokens follow cos. The next lines override phases 3 and 2.
                    bool on = cos && tk.phase != 2 && !(tk.phase == 3);
                    if (tk.phase == 3) on = now - tk.phaseStart < TokCheckTime;
                    // The phase 1 to 2 switch is made here, before visibility is worked out, so a
                    // token enters phase 2 and starts shattering in the same frame.
                    if (tk.phase == 1 && now - tk.phaseStart >= TokPreBreak) {
                        tk.phase = 2; tk.phaseStart = now;   // pre-split over: the coin falls away
                        tk.coin.gameObject.SetActive(false);
                        foreach (var pr in tk.pieceRt) { pr.gameObject.SetActive(true); pr.anchoredPosition = Vector2.zero; pr.localRotation = Quaternion.identity; }
                        foreach (var pi in tk.piece) pi.color = Color.white;
                    }
                    if (tk.phase == 2) on = true;   // shattered coins fall off but keep their place
                    // slide eases from 0 (hidden off to the right) to 1 (in its slot) over about
                    // SlideTime.
                    tk.slide = Mathf.SmoothDamp(tk.slide, on ? 1 : 0, ref tk.slideV, SlideTime, float.PositiveInfinity, dt);
                    // SmoothDamp only nears zero, so the small tail is snapped to exactly 0 for
                    // the hide and removal checks.
                    if (!on && tk.slide < 0.002f) { tk.slide = 0; tk.slideV = 0; }
                    float x = tx - ti * gap;
                    // A new or rebuilt token appears at its slot without easing across the screen.
                    if (!tk.placed) { tk.curX = x; tk.curY = tr.y; tk.placed = true; }
                    else { tk.curX = Mathf.Lerp(tk.curX, x, 1 - Mathf.Exp(-14 * dt)); tk.curY = tr.y; }
                    // A token keeps its slot while shattering or while its check is showing; phase
                    // 0 and 1 always do. Once a token stops counting, tokens further left move
                    // right to close the gap.
                    if (tk.phase == 2 ? now - tk.phaseStart < TokShatterTime
                        : tk.phase != 3 || now - tk.phaseStart < TokCheckTime) ti++;

                    bool vis = tk.slide > 0f;
                    if (tk.rt.gameObject.activeSelf != vis) tk.rt.gameObject.SetActive(vis);
                    if (vis) {
                        float h = tk.hitUntil - now;
                        // flash runs from 1 at the hit down to 0 at hitUntil.
                        float flash = h > 0 ? Mathf.Clamp01(h / TokHitTime) : 0;
                        // The cross emphasis only applies to phase 0 tokens and reaches 0 at 85%
                        // of TokCrossTime.
                        float cross = tk.phase == 0 && now - tk.crossStart < TokCrossTime
                            ? Mathf.Clamp01(1f - (now - tk.crossStart) / (TokCrossTime * 0.85f)) : 0;
                        float emph = Mathf.Max(flash, cross);   // one shared shake for flash + cross
                        float sx = Mathf.Sin(now * 75f) * 10f * s * emph;
                        float sy = Mathf.Sin(now * 97f + 1.3f) * 7f * s * emph;
                        // Adding ti*gap cancels the slot offset, so every hidden token waits at tx
                        // + dia + 120s. At W 1920 and s 1 that is x 2027, past the screen edge.
                        float spill = (1 - tk.slide) * (dia + 120 * s + ti * gap);
                        tk.rt.sizeDelta = new Vector2(rectSize, rectSize);
                        // y is negated so larger row offsets sit lower on screen.
                        tk.rt.anchoredPosition = new Vector2(tk.curX + spill + sx, -(tk.curY + sy));
                        tk.rt.localEulerAngles = new Vector3(0, 0, Mathf.Sin(now * 62f + 0.4f) * 7f * emph);

                        float frac = tk.lastFrac;
                        // Scaling flash by 1.3 keeps the coin fully red until flash falls below
                        // about 0.77.
                        Color coin = Color.Lerp(Color.white, new Color(1, 0.2f, 0.2f), Mathf.Clamp01(flash * 1.3f));
                        if (flash > 0.01f) coin.a = Mathf.Lerp(1f, Blink(now, 8f, 0.4f), flash);
                        else if (tk.phase == 0) {
                            float hl = tk.healUntil - now;
                            if (hl > 0) {
                                float f = Mathf.Clamp01(hl / TokHealTime);
                                coin = Color.Lerp(Color.white, TokLightGreen, 0.85f * f);
                                coin.a = Mathf.Lerp(1f, Blink(now, 4f, 0.35f), f);
                            } else if (tk.inExtraction) {
                                coin = Color.Lerp(Color.white, TokLightYellow, 0.7f); coin.a = Blink(now, 1.8f, 0.3f);
                            }
                        }
                        // ---- centre marker: a cross on a fresh hit, a check on a check token ----
                        float markF = 0, cscale = 1;
                        Sprite markSprite = null;
                        if (tk.phase == 3) {   // check token: the check IS the centre marker
                            float ce = now - tk.phaseStart;
                            // The check pops in with an overshoot over 0.28 s and stays at full
                            // strength for the rest of phase 3.
                            markSprite = checkSprite; markF = 1f; cscale = EaseOutBack(ce / 0.28f);
                        } else if (tk.phase == 0 && now - tk.crossStart < TokCrossTime) {
                            float ce = now - tk.crossStart;
                            markSprite = crossSprite;
                            cscale = EaseOutBack(ce / 0.22f);
                            // The cross holds full strength for 0.75 s, then fades out over the
                            // next 0.35 s.
                            markF = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((ce - 0.75f) / 0.35f));
                        }
                        // The coin is greyed by up to 45% behind a marker, keeping the alpha
                        // already worked out.
                        if (markSprite != null) coin = Color.Lerp(coin, new Color(0.6f, 0.6f, 0.6f, coin.a), 0.45f * markF);
                        bool showMark = markSprite != null && tk.mark != null;
                        if (tk.markRt != null && tk.markRt.gameObject.activeSelf != showMark) tk.markRt.gameObject.SetActive(showMark);
                        if (showMark) {
                            if (tk.mark.sprite != markSprite) tk.mark.sprite = markSprite;
                            tk.mark.color = new Color(1, 1, 1, markF);
                            tk.markRt.sizeDelta = new Vector2(dia * 0.82f, dia * 0.82f);
                            tk.markRt.localScale = Vector3.one * Mathf.Max(0, cscale);
                            tk.markRt.anchoredPosition = Vector2.zero;
                        }
                        // at half or less the coin is shown split into its pieces
                        if (tk.phase != 2) {
                            bool cracked = frac <= 0.5f;
                            // The coin and pieces are swapped only when the cracked state changes,
                            // so pieces reset to the centre once and are not snapped back every
                            // frame.
                            if (cracked != tk.cracked) {
                                tk.cracked = cracked;
                                tk.coin.gameObject.SetActive(!cracked);
                                foreach (var pr in tk.pieceRt) { pr.gameObject.SetActive(cracked); pr.anchoredPosition = Vector2.zero; pr.localRotation = Quaternion.identity; }
                            }
                            tk.coin.color = coin;
                            foreach (var pi in tk.piece) pi.color = coin;
                            // The warning shows only on normal tokens. It grows and shrinks
                            // through warn instead of popping.
                            bool warnT = frac <= 0.5f && tk.phase == 0;
                            tk.warn = Mathf.SmoothDamp(tk.warn, warnT ? 1f : 0f, ref tk.warnV, 0.18f, float.PositiveInfinity, dt);
                            bool warnVis = tk.warn > 0.01f;
                            if (tk.warnRt.gameObject.activeSelf != warnVis) tk.warnRt.gameObject.SetActive(warnVis);
                            if (warnVis) {
                                // At a quarter or less the triangle turns red and sways faster (9
                                // vs 5).
                                tk.tri.sprite = frac <= 0.25f ? triRedSprite : triYellowSprite;
                                float wh = dia * 0.52f, wsway = Mathf.Sin(now * (frac <= 0.25f ? 9f : 5f)) * 2f * s;
                                tk.warnRt.sizeDelta = new Vector2(wh, wh);
                                tk.warnRt.localScale = Vector3.one * tk.warn;
                                // The triangle sits just above the coin. At s 1 the triangle is
                                // about 28 across and its centre about 48 above the coin's centre,
                                // plus a 2 px sway.
                                tk.warnRt.anchoredPosition = new Vector2(0, dia / 2 + wh * 0.62f + 4 * s + wsway);
                            }
                        } else {
                            if (tk.warnRt.gameObject.activeSelf) tk.warnRt.gameObject.SetActive(false);
                            // p is shatter progress from 0 to 1 and e its eased form for the
                            // outward burst.
                            float p = Mathf.Clamp01((now - tk.phaseStart) / TokShatterTime);
                            float e = EaseOut(p), fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((p - 0.55f) / 0.45f));
                            for (int k = 0; k < tk.pieceRt.Length; k++) {
                                Vector2 d = TokenData.PieceDir[tk.rarity][k];
                                // ShardRot is indexed modulo its length, so rarities with more
                                // pieces than entries reuse the spin values.
                                float rot = ShardRot[k % ShardRot.Length] * 220f * e;
                                // Pieces burst outward along their direction by up to 62s while
                                // falling 170s·p², so the drop speeds up like gravity.
                                tk.pieceRt[k].anchoredPosition = new Vector2(d.x * 62 * s * e, d.y * 62 * s * e - 170 * s * p * p);
                                tk.pieceRt[k].localRotation = Quaternion.Euler(0, 0, rot);
                                tk.pieceRt[k].localScale = Vector3.one * (1f - 0.25f * p);
                                // Shards start reddish and whiten as they fall. Alpha only fades
                                // once p passes 0.55.
                                tk.piece[k].color = new Color(1, Mathf.Lerp(0.3f, 1, p), Mathf.Lerp(0.3f, 1, p), fade);
                            }
                        }
                    }
                }
                // Rows without tokens do not advance ri.
                if (tr.list.Count > 0) ri++;
            }
            // remove tokens that finished falling off
            for (int r = tokRows.Count - 1; r >= 0; r--) {
                var tr = tokRows[r];
                // Iterating backwards keeps RemoveAt from skipping the entry after a removed
                // token.
                for (int i = tr.list.Count - 1; i >= 0; i--) {
                    var tk = tr.list[i];
                    if (tk.phase == 2 && Time.unscaledTime - tk.phaseStart >= TokShatterTime) {
                        DestroyToken(tk); tr.list.RemoveAt(i);
                    } else if (tk.phase == 3 && Time.unscaledTime - tk.phaseStart >= TokCheckTime && tk.slide <= 0.002f) {
                        DestroyToken(tk); tr.list.RemoveAt(i);
                    }
                }
                // Rows emptied here are dropped, and later rows move up through the row easing.
                if (tr.list.Count == 0) tokRows.RemoveAt(r);
            }
        }

        // ================= damage tokens: building the images =================
        // A whole coin image, plus one image per piece that replaces it once the coin cracks.
        private void BuildTokenUi(Token tk) {
            // The rarity's coin and piece sprites must exist before they are assigned below.
            EnsureTokenSprites(tk.rarity);
            tk.rt = NewRt("Token" + tk.id, tokRoot);
            tk.rt.pivot = new Vector2(0.5f, 0.5f);

            tk.coinRt = NewRt("Coin", tk.rt);
            Fit(tk.coinRt);
            tk.coin = tk.coinRt.gameObject.AddComponent<Image>();
            tk.coin.sprite = coinSprites[tk.rarity];
            tk.coin.raycastTarget = false;

            // each piece fills the whole token and stays hidden until the coin cracks
            int n = pieceSprites[tk.rarity].Length;
            // The piece count comes from the rarity's sprite set, and the same index is used into
            // PiecePivot and PieceDir.
            tk.pieceRt = new RectTransform[n];
            tk.piece = new Image[n];
            for (int i = 0; i < n; i++) {
                var rt = NewRt("Piece" + i, tk.rt);
                Fit(rt);
                // Each piece gets its own pivot, and the shatter rotation turns it about that
                // pivot.
                rt.pivot = TokenData.PiecePivot[tk.rarity][i];
                var im = rt.gameObject.AddComponent<Image>();
                im.sprite = pieceSprites[tk.rarity][i];
                im.raycastTarget = false;
                rt.gameObject.SetActive(false);
                tk.pieceRt[i] = rt;
                tk.piece[i] = im;
            }

            // red/yellow warning triangle, shown only once the coin is half gone
            tk.warnRt = NewRt("Warn", tk.rt);
            // Centre anchors let UpdateTokens place the triangle relative to the coin's centre.
            tk.warnRt.anchorMin = tk.warnRt.anchorMax = new Vector2(0.5f, 0.5f);
            tk.warnRt.pivot = new Vector2(0.5f, 0.5f);
            tk.tri = tk.warnRt.gameObject.AddComponent<Image>();
            tk.tri.raycastTarget = false;
            tk.warnRt.gameObject.SetActive(false);

            // ---- centre marker: cross or check ----
            tk.markRt = NewRt("Mark", tk.rt);
            tk.markRt.anchorMin = tk.markRt.anchorMax = new Vector2(0.5f, 0.5f);
            tk.markRt.pivot = new Vector2(0.5f, 0.5f);
            tk.mark = tk.markRt.gameObject.AddComponent<Image>();
            tk.mark.raycastTarget = false;
            // preserveAspect keeps the cross and check sprites from stretching to the square rect.
            tk.mark.preserveAspect = true;
            tk.markRt.gameObject.SetActive(false);
            // cracked = false matches the starting state of coin shown and pieces hidden, so the
            // first crack swaps them.
            tk.cracked = false;
        }
        private void DestroyToken(Token tk) {
            // Destroying the root GameObject also removes the coin, pieces, warning and marker
            // children.
            if (tk.rt != null) UnityEngine.Object.Destroy(tk.rt.gameObject);
            tk.rt = null;
        }
        private static float EaseOutBack(float t) {
            t = Mathf.Clamp01(t) - 1f;
            // This is the back ease with overshoot constant 1.70158. It goes 0 to 1, peaks near
            // 1.1 partway through (0.6 gives about 1.099), and settles back to 1.
            return 1f + 2.70158f * t * t * t + 1.70158f * t * t;
        }
        private static float EaseOut(float t) {
            t = Mathf.Clamp01(t);
            // This is a quadratic ease-out: 0.5 maps to 0.75, fast at the start and slow at the
            // end.
            return 1f - (1f - t) * (1f - t);
        }
    }
}
