/*
 * Reads game objects through reflection to fill a three-slot item strip and to drive an animated
 * health readout, and finds cosmetic box components and reads their health and flag fields.
 * ScanSpectatedInventory collects equipped items that belong to invPlayerObj into the inv* arrays,
 * and UpdateSpecInventory draws those arrays each frame. BuildHealthWidget must run before
 * UpdateHealth because it creates the layered icon and text. ResetHpState sets hpPrev to NaN, so
 * the next UpdateHealth starts over without animating. FindCosmeticType caches its result, and the
 * box helpers use that type's assembly to limit which scripts they inspect.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        /// <summary>
        /// Walks from the most derived type up through its base types and reads only fields each
        /// type declares, so no field is read twice. It returns the first non-null Sprite field
        /// whose name contains "icon". Otherwise it returns the first non-null Sprite met, with
        /// derived types checked before base types.
        /// </summary>
        private static UnityEngine.Sprite FirstSprite(object o)
        {
            if (o == null) { return null; }
            UnityEngine.Sprite fallback = null;
            for (var t = o.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                // Stops at engine base types so that fields of Unity's own component classes are
                // never read.
                if (t.Namespace != null && t.Namespace.StartsWith("UnityEngine")) { break; }
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType != typeof(UnityEngine.Sprite)) { continue; }
                    var s = f.GetValue(o) as UnityEngine.Sprite;
                    // The Unity == operator also treats destroyed sprites as null, so those are
                    // skipped.
                    if (s == null) { continue; }
                    if (f.Name.IndexOf("icon", StringComparison.OrdinalIgnoreCase) >= 0) { return s; }
                    if (fallback == null) { fallback = s; }
                }
            }
            return fallback;
        }

        /// <summary>
        /// Gets a display sprite and name for an equipped item. It searches for an ItemAttributes
        /// component on the object, then its parents, then its children, and also reads that
        /// component's "item" member. Sprite and name lookups each try both objects.
        /// </summary>
        private void ItemLook(Component eq, out UnityEngine.Sprite sprite, out string name)
        {
            sprite = null; name = null;
            Type attrT = ReflectionUtil.GetTypeByName("ItemAttributes");
            Component attr = null;
            if (attrT != null)
            {
                attr = eq.GetComponent(attrT) ?? eq.GetComponentInParent(attrT)
                                 ?? eq.GetComponentInChildren(attrT);
            }
            object data = attr != null ? ReflectionUtil.Get(attr, "item") : null;
            // The attributes component's own sprites take priority over the item data's sprites.
            sprite = FirstSprite(attr) ?? FirstSprite(data);
            var nameO = ReflectionUtil.Get(data, "itemName") ?? ReflectionUtil.Get(attr, "itemName");
            name = nameO != null ? nameO.ToString() : null;
            if (string.IsNullOrEmpty(name))
            {
                // Falls back to the GameObject name with clone and prefix text removed, so "Item
                // Gun(Clone)" becomes "Gun".
                name = eq.gameObject.name.Replace("(Clone)", "").Replace("Item ", "").Trim();
            }
        }

        /// <summary>
        /// Rebuilds the three slot arrays from every equipped ItemEquippable, including inactive
        /// ones. An item counts as belonging to invPlayerObj if its ownerPlayerId is one of that
        /// player's ids. If the id belongs to no known avatar, its latestOwner's avatar must equal
        /// invPlayerObj instead.
        /// </summary>
        private void ScanSpectatedInventory()
        {
            if (!invScanWanted || !ReflectionUtil.Alive(invPlayerObj)) { return; }
            try
            {
                Type eqT = ReflectionUtil.GetTypeByName("ItemEquippable");
                if (eqT == null) { return; }

                var myIds = new List<int>();
                AddIds(myIds, invPlayerObj);
                // Ids of every PlayerAvatar, including invPlayerObj itself. An owner id found here
                // but not in myIds is another player's item, so the latestOwner fallback is
                // skipped for it.
                var taken = new HashSet<int>();
                Type avT = ReflectionUtil.GetTypeByName("PlayerAvatar");
                if (avT != null)
                {
                    foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(avT))
                    {
                        var ids = new List<int>(); AddIds(ids, o);
                        foreach (int v in ids) { taken.Add(v); }
                    }
                }

                // Results go into local buffers first, so a scan that throws partway leaves the
                // previous slot contents in place.
                var sp   = new UnityEngine.Sprite[3];
                var nm   = new string[3];
                var fill = new bool[3];
                // invLogs is shared with the failure log below, so at most 30 log lines are
                // written in total.
                bool logIt = invLogs < 30;
                var details = logIt ? new List<string>() : null;

                foreach (UnityEngine.Object o in
                    UnityEngine.Object.FindObjectsByType(eqT, FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    var c = o as Component;
                    if (c == null) { continue; }
                    var eqObj = ReflectionUtil.Get(c, "isEquipped");
                    bool eqd = eqObj is bool && (bool)eqObj;
                    if (!eqd) { continue; }

                    // The defaults are chosen to fail their checks: slot -1 is outside 0..2, and
                    // int.MinValue is not expected to match any player id.
                    int slot = ToInt(ReflectionUtil.Get(c, "inventorySpotIndex"), -1);
                    int owner = ToInt(ReflectionUtil.Get(c, "ownerPlayerId"), int.MinValue);

                    string why = null;
                    if (myIds.Contains(owner)) { why = "ownerPlayerId"; }
                    else if (!taken.Contains(owner))
                    {
                        var latest = ReflectionUtil.Get(c, "latestOwner");
                        object av  = ReflectionUtil.Alive(latest) ? ReflectionUtil.Get(latest, "playerAvatar") : null;
                        if (ReflectionUtil.Alive(av) && av.Equals(invPlayerObj)) { why = "latestOwner"; }
                    }
                    if (logIt)
                    {
                        details.Add(c.gameObject.name + " slot=" + slot + " owner=" + owner
                            + (why != null ? " -> MINE via " + why : " -> other"));
                    }
                    // Only slots 0..2 are kept. If two matching items claim the same slot, the one
                    // enumerated last wins.
                    if (why != null && slot >= 0 && slot < 3)
                    {
                        UnityEngine.Sprite s; string n;
                        ItemLook(c, out s, out n);
                        sp[slot] = s; nm[slot] = n; fill[slot] = true;
                    }
                }

                if (logIt)
                {
                    invLogs++;
                    Plugin.Log.LogInfo("[SpecInv] watching " + ReflectionUtil.Get(invPlayerObj, "playerName")
                        + " ids=[" + string.Join(",", myIds) + "] equipped items: "
                        + (details.Count > 0 ? string.Join(" | ", details) : "none"));
                }
                // Slots with no match are cleared here because fill stays false, so unequipped
                // items disappear on the next scan.
                for (int i = 0; i < 3; i++) { invSprites[i] = sp[i]; invNames[i] = nm[i]; invFilled[i] = fill[i]; }
            }
            catch (Exception e)
            {
                if (invLogs < 30) { invLogs++; Plugin.Log.LogWarning("[SpecInv] scan failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Slides the strip up from 220*s below its resting place while want is true, and back down
        /// when it is false. It then lays out the three slots and shows an icon, the item name, or
        /// the slot number in each.
        /// </summary>
        private void UpdateSpecInventory(float W, float H, float s, bool want, float dt)
        {
            invSl = Mathf.SmoothDamp(invSl, want ? 1f : 0f, ref invSlV, SlideTime, float.PositiveInfinity, dt);
            // SmoothDamp only approaches zero, so a small value is snapped to exactly zero to let
            // the wrapper be deactivated.
            if (!want && invSl < 0.002f) { invSl = 0f; invSlV = 0f; }
            bool vis = want || invSl > 0f;
            if (invWrap.gameObject.activeSelf != vis) { invWrap.gameObject.SetActive(vis); }
            if (!vis) { return; }

            invWrap.anchoredPosition = new Vector2(
                Plugin.InvOffsetX.Value * s,
                -(1f - invSl) * 220f * s - Plugin.InvOffsetY.Value * s);

            float sizeSPx = MmLowShift * s, panSPx = 92f * s, sepSPx = 108f * s, topSPx = H - 58f * s;
            // The sum W + H is used as the layout key. Slots are repositioned only when it
            // changes, and also on the first call if invLayoutW starts at a different value.
            bool geomChanged = !Mathf.Approximately(invLayoutW, W + H);
            if (geomChanged) { invLayoutW = W + H; }

            for (int i = 0; i < 3; i++)
            {
                var u = invUi[i];
                if (geomChanged)
                {
                    // Centers the slots at W/2 - 108s, W/2 and W/2 + 108s; with W=1920 and s=1
                    // they are at 852, 960 and 1068.
                    float cxS = W / 2f + (i - 1) * sepSPx;
                    Place(u.rt, cxS - sizeSPx / 2f, topSPx - panSPx / 2f, sizeSPx, panSPx);
                    Place(u.iconRt, 8f * s, 8f * s, sizeSPx - 16f * s, panSPx - 16f * s);
                    Place(u.numRt, 0f, 0f, sizeSPx, panSPx);
                    u.num.fontSize = 64f * s;
                    // Clearing the cached name forces a filled slot to rewrite its text and
                    // reapply its font size for the new scale.
                    u.lastName = null;
                    u.panel.color = new Color(0.10f, 0.10f, 0.12f, TokShatterTime);
                }
                bool fill2 = invFilled[i];
                bool hasSp = fill2 && invSprites[i] != null;
                Show(u.icon.gameObject, hasSp);
                if (hasSp && u.icon.sprite != invSprites[i]) { u.icon.sprite = invSprites[i]; }
                Show(u.num.gameObject, !hasSp);
                if (!hasSp)
                {
                    if (!fill2)
                    {
                        // lastNum and lastName each clear the other, so switching between number
                        // and name mode always rewrites the text and its font size.
                        if (u.lastNum != i + 1)
                        {
                            u.lastNum = i + 1; u.lastName = null;
                            u.num.text = (i + 1).ToString();
                            u.num.fontSize = 64f * s;
                        }
                        u.num.color = new Color(1f, 1f, 1f, 0.55f);
                    }
                    else
                    {
                        string nn = invNames[i] ?? "?";
                        if (u.lastName != nn)
                        {
                            u.lastName = nn; u.lastNum = -1;
                            u.num.text = nn;
                            u.num.fontSize = 22f * s;
                        }
                        u.num.color = new Color(1f, 1f, 1f, TokCheckTime);
                    }
                }
            }
        }


        /// <summary>
        /// Same slide logic as the inventory strip but horizontal. At p=0 the row sits at
        /// offscreenX, and at p=1 it sits at 0; p and v persist through the caller's ref fields.
        /// </summary>
        private static void SlideRow(RectTransform wrap, ref float p, ref float v, bool want, float offscreenX, float dt)
        {
            p = Mathf.SmoothDamp(p, want ? 1f : 0f, ref v, SlideTime, float.PositiveInfinity, dt);
            if (!want && p < 0.002f) { p = 0f; v = 0f; }
            bool vis = want || p > 0f;
            if (wrap.gameObject.activeSelf != vis) { wrap.gameObject.SetActive(vis); }
            if (vis) { wrap.anchoredPosition = new Vector2((1f - p) * offscreenX, 0f); }
        }

        /// <summary>
        /// Stretches the rect to fill its parent exactly, with zero margins.
        /// </summary>
        private static void Fit(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Creates a child image that fills its parent, used to stack several art layers of the
        /// same size.
        /// </summary>
        private Image AddLayer(Transform parent, string name, UnityEngine.Sprite sprite, out RectTransform rt)
        {
            rt = NewRt(name, parent);
            var im = AddImage(rt, sprite);
            im.type = Image.Type.Simple;
            Fit(rt);
            return im;
        }

        /// <summary>
        /// Builds the health group, a square icon with three stacked image layers, and the number
        /// text. Later siblings draw on top, so the flash layer covers the current art, which
        /// covers the previous art during a crossfade.
        /// </summary>
        private void BuildHealthWidget(RectTransform parent)
        {
            hpGroup = NewRt("HpGroup", parent);
            hpGroupCg = hpGroup.gameObject.AddComponent<CanvasGroup>();
            // The widget never takes clicks or blocks raycasts to UI beneath it.
            hpGroupCg.interactable = false;
            hpGroupCg.blocksRaycasts = false;
            hpIcon = NewRt("HpIcon", hpGroup);
            hpIcon.anchorMin = new Vector2(0f, 1f); hpIcon.anchorMax = new Vector2(0f, 1f);
            hpIcon.pivot = new Vector2(0.5f, 0.5f);
            RectTransform rtP;
            hpArtPrev = AddLayer(hpIcon, "ArtPrev", hpArtSprites[0], out rtP);
            hpArtCur = AddLayer(hpIcon, "Art", hpArtSprites[0], out rtP);
            hpArtOver = AddLayer(hpIcon, "Flash", hpArtSprites[3], out rtP);
            hpArtPrev.gameObject.SetActive(false);
            hpArtOver.gameObject.SetActive(false);
            // hpArtIdx -1 makes the first UpdateHealth set the art directly without a crossfade.
            hpArtIdx = -1; hpArtFade = 1f;
            hpText = NewText("HpText", hpGroup);
            hpTextRt = hpText.rectTransform;
            // A zero scale key forces layout on the first UpdateHealth call, as long as s is not
            // zero.
            hpLayoutS = 0f;
            ResetHpState();
        }

        private void ResetHpState()
        {
            // A NaN hpPrev makes the next UpdateHealth take its reset branch.
            hpPrev = float.NaN; hpPlayerId = 0;
            hpDead = false; deathT = -1f;
            shake = 0f; hitFlash = 0f;
            breakAmt = 0f; breakVel = 0f; wasBreak = false;
            hpShownInt = int.MinValue;
            hpArtIdx = -1;
        }

        /// <summary>
        /// Finds the first threshold index i from 1 whose value f reaches, and eases between
        /// stops[i] and stops[i-1]. InverseLerp maps f at HpStopF[i] to 0 and at HpStopF[i-1] to 1,
        /// so the thresholds run from high to low. For example, with thresholds 1 and 0.7, f=0.85
        /// gives tt=0.5. Values below every threshold return the last stop. stops must be at least
        /// as long as HpStopF.
        /// </summary>
        private static Color Gradient(float f, Color[] stops)
        {
            for (int i = 1; i < HpStopF.Length; i++)
            {
                if (f >= HpStopF[i])
                {
                    float tt = Mathf.InverseLerp(HpStopF[i], HpStopF[i - 1], f);
                    return Color.Lerp(stops[i], stops[i - 1], Mathf.SmoothStep(0f, 1f, tt));
                }
            }
            return stops[stops.Length - 1];
        }
        private static Color HpColor(float f) { return Gradient(f, HpStopC); }
        private static Color HpLineColor(float f) { return Gradient(f, HpStopL); }

        /// <summary>
        /// Updates the health widget from raw hp and maxHp once per frame. It detects player
        /// changes, damage, death, revival and healing against the hp stored from the previous
        /// call. It then drives shake, flash, the art stage, the death fade and the number text.
        /// </summary>
        private void UpdateHealth(float s, float x, float y, float hp, float maxHp, int playerId, float dt)
        {
            // An unknown or non-positive maximum is treated as full health, so frac stays 1.
            float frac = (!float.IsNaN(maxHp) && maxHp > 0f) ? Mathf.Clamp01(hp / maxHp) : 1f;
            // Near-death state: alive, but at 1 hp or less, or at 2% of max or less.
            bool isBreak = (hp > 0f) && (hp <= 1f || frac <= 0.02f);

            // A new player id, or the NaN hpPrev left by ResetHpState, snaps every value to the
            // current state with no hit or heal animation.
            bool resetAnim = float.IsNaN(hpPrev) || playerId != hpPlayerId;
            if (resetAnim)
            {
                hpPlayerId = playerId;
                hpFrac = frac; hpFracVel = 0f; hpNum = hp; hpNumVel = 0f;
                // deathT 99 is already past the 1.25 s hide point, so switching to a player who is
                // already dead hides the widget at once.
                hpDead = hp <= 0f; deathT = hpDead ? 99f : -1f;
                shake = 0f; hitFlash = 0f; breakAmt = (isBreak || hpDead) ? 1f : 0f;
                breakVel = 0f; wasBreak = breakAmt > 0.5f; hpShownInt = int.MinValue;
                hpHealLeft = 0f;
                hpArtIdx = -1;
            }
            else if (hp < hpPrev - 0.01f)
            {
                if (hp <= 0f)
                {
                    if (!hpDead) { hpDead = true; deathT = 0f; shakeAmp = 1.4f; }
                }
                else
                {
                    float denom = (maxHp > 0f) ? maxHp : MmLowShift;
                    hitFlash = 1f; shake = 1f;
                    // Shake strength grows with the share of max health lost. Losing 20 of 100
                    // gives 0.5 + 0.6 = 1.1, while losing 30 gives 1.4, which is clamped to 1.2.
                    shakeAmp = Mathf.Clamp(0.5f + 3f * (hpPrev - hp) / Mathf.Max(denom, 1f), 0.5f, 1.2f);
                }
            }
            else if (hpDead && hp > 0f)
            {
                hpDead = false; deathT = -1f;
                hpFrac = frac; hpNum = hp; breakAmt = 0f; breakVel = 0f; wasBreak = false; hpShownInt = int.MinValue;
            }

            // A heal starts a 0.6 s blink window. It is counted down by dt in the same frame, a
            // few lines below.
            if (!resetAnim && !hpDead && hp > hpPrev + 0.01f) { hpHealLeft = 0.6f; }
            hpPrev = hp;

            // Fraction and number follow the current hp directly each frame.
            hpFrac = frac; hpFracVel = 0f; hpNum = hp; hpNumVel = 0f;
            hpHealLeft = Mathf.MoveTowards(hpHealLeft, 0f, dt);

            bool breaking = hpDead || isBreak;
            // Entering near-death while alive kicks the shake once; wasBreak stops it repeating on
            // later frames.
            if (breaking && !wasBreak && !hpDead)
            {
                shake = Mathf.Max(shake, 0.9f);
                shakeAmp = Mathf.Max(shakeAmp, TokShatterTime);
            }
            wasBreak = breaking;
            breakAmt = Mathf.SmoothDamp(breakAmt, breaking ? 1f : 0f, ref breakVel, 0.14f, float.PositiveInfinity, dt);

            if (hpDead)
            {
                deathT += dt;
                hitFlash = 1f;
                // For the first 0.5 s of death the shake is held at full strength, and after that
                // it decays.
                if (deathT < 0.5f) { shake = 1f; shakeAmp = 1.4f; }
                else { shake = Mathf.MoveTowards(shake, 0f, dt / EnHitTime); }
            }
            else
            {
                hitFlash = Mathf.MoveTowards(hitFlash, 0f, dt / 0.55f);
                shake = Mathf.MoveTowards(shake, 0f, dt / 0.5f);
            }

            // The death fade runs from 0.5 s to 1.2 s after death. ez is a cubic ease-out of that
            // progress, and the group is hidden after 1.25 s.
            float fade = hpDead ? Mathf.Clamp01((deathT - 0.5f) / 0.7f) : 0f;
            float ez = 1f - (1f - fade) * (1f - fade) * (1f - fade);
            bool gone = hpDead && deathT > 1.25f;
            Show(hpGroup.gameObject, !gone);
            if (gone) { return; }

            float dim = 68f * s;
            if (!Mathf.Approximately(hpLayoutS, s))
            {
                hpLayoutS = s;
                hpIcon.sizeDelta = new Vector2(dim, dim);
                hpIcon.anchoredPosition = new Vector2(dim / 2f, -55f * s);
                hpText.alignment = TextAlignmentOptions.MidlineLeft;
                hpText.fontSize = 80f * s;
                Place(hpTextRt, 84f * s, 0f, 420f * s, 110f * s);
            }
            // Squaring shake makes the decay fall off faster at the end. The three sine
            // frequencies differ so x, y and rotation do not move in step; at shake 1, shakeAmp
            // 1.4 and s 1, x swings by up to 12.6 units.
            float shk = shake * shake * shakeAmp;
            float now = Time.time;
            float sx = Mathf.Sin(now * 61f) * 9f * s * shk;
            float sy = Mathf.Sin(now * 83f + 1.7f) * 7f * s * shk;
            float rot = Mathf.Sin(now * 47f + 0.6f) * 7f * shk;
            Place(hpGroup, x + sx, y + sy, 540f * s, 110f * s);
            hpIcon.localEulerAngles = new Vector3(0f, 0f, rot + 18f * ez);
            hpIcon.localScale = Vector3.one * ((1f + 0.1f * shk) * (1f - 0.35f * ez));

            Color fillN = Color.Lerp(HpColor(hpFrac), HpHit, hitFlash);
            // Splits the heal window into 0.1 s steps and shows the heal color on even steps. It
            // is on from 0–0.1 s, off from 0.1–0.2 s, and so on, giving three flashes.
            bool healNow = hpHealLeft > 0f && !hpDead && ((int)((0.6f - hpHealLeft) / 0.1f) % 2 == 0);
            if (healNow) { fillN = HpHealFill; }
            int stage;
            // Stage 4 covers death and near-death. Otherwise the stage goes from 0 down to 3 as
            // the fraction drops past 0.7, 0.5 and EnHitTime.
            if (hpDead || isBreak) { stage = 4; }
            else if (hpFrac > 0.7001f) { stage = 0; }
            else if (hpFrac >= 0.4999f) { stage = 1; }
            else if (hpFrac > EnHitTime) { stage = 2; }
            else { stage = 3; }
            // At a rounded hp of exactly 67, the text color cycles through hues and the art steps
            // through RainbowArt every ShopHitTime seconds.
            if (!hpDead && Mathf.RoundToInt(hpNum) == 67)
            {
                fillN = Color.HSVToRGB(Mathf.Repeat(Mathf.Repeat(Time.unscaledTime * 0.7f, 1f) + 0.12f, 1f), 0.7f, 1f);
                stage = RainbowArt[(int)(Time.unscaledTime / ShopHitTime) % RainbowArt.Length];
            }

            if (stage != hpArtIdx)
            {
                // The outgoing sprite moves to the back layer and the new one fades in over it.
                // With no earlier stage, the new art appears at full opacity.
                if (hpArtIdx >= 0) { hpArtPrev.sprite = hpArtSprites[hpArtIdx]; hpArtPrev.color = Color.white; hpArtFade = 0f; }
                else { hpArtFade = 1f; }
                hpArtCur.sprite = hpArtSprites[stage];
                hpArtIdx = stage;
            }
            hpArtFade = Mathf.MoveTowards(hpArtFade, 1f, dt / HpArtFadeTime);
            // During the death fade both art layers lose opacity as 1 - ez^1.5.
            float baseA = 1f - ez * Mathf.Sqrt(ez);
            hpArtCur.color = new Color(1f, 1f, 1f, hpArtFade * baseA);
            Show(hpArtPrev.gameObject, hpArtFade < 0.999f);
            if (hpArtFade < 0.999f) { hpArtPrev.color = new Color(1f, 1f, 1f, baseA); }
            UnityEngine.Sprite ov = null;
            float ovA = 0f;
            // A heal overlays the white version of the current art. A hit overlays art index 3 at
            // up to 85% opacity, unless that art is already showing.
            if (healNow) { ov = hpArtWhite[hpArtIdx >= 0 ? hpArtIdx : stage]; ovA = 1f; }
            else if (!hpDead && hitFlash > 0.01f && hpArtIdx != 3) { ov = hpArtSprites[3]; ovA = hitFlash * 0.85f; }
            Show(hpArtOver.gameObject, ov != null && ovA > 0.01f);
            if (ov != null && ovA > 0.01f) { hpArtOver.sprite = ov; hpArtOver.color = new Color(1f, 1f, 1f, ovA); }

            hpText.color = new Color(fillN.r, fillN.g, fillN.b, 1f - Mathf.Clamp01(fade * 1.6f));
            int netHp = Mathf.RoundToInt(hpNum);
            // A NaN maximum is stored as -1, which hides the "/max" part of the text.
            int netMx = float.IsNaN(maxHp) ? -1 : Mathf.RoundToInt(maxHp);
            // The string is rebuilt only when a rounded value changes; hp 42.6 with max 100
            // produces "43" followed by a 45%-size "/100".
            if (netHp != hpShownInt || netMx != hpShownMax)
            {
                hpShownInt = netHp; hpShownMax = netMx;
                hpText.text = netMx >= 0 ? (netHp + "<size=45%>/" + netMx + "</size>") : netHp.ToString();
            }
        }

        /// <summary>
        /// Sets up one stat line, with the value rounded and "/max" appended in smaller rich text
        /// only when max is not NaN.
        /// </summary>
        private static void StatText(TextMeshProUGUI t, RectTransform rt, float x, float y,
                              float val, float max, Color col, float s)
        {
            t.alignment = TextAlignmentOptions.MidlineLeft;
            t.fontSize = MmLowShift * s;
            t.color = col;
            Place(rt, x, y, 420f * s, 110f * s);
            string msg = Mathf.RoundToInt(val).ToString();
            if (!float.IsNaN(max)) { msg += "<size=45%>/" + Mathf.RoundToInt(max) + "</size>"; }
            t.text = msg;
        }

        /// <summary>
        /// Oscillates between floor and 1 at hz cycles per second; floor 0.4 gives values from 0.4
        /// to 1.
        /// </summary>
        private static float Blink(float now, float hz, float floor)
        {
            return floor + (1f - floor) * (0.5f + 0.5f * Mathf.Sin(now * hz * Mathf.PI * 2f));
        }

        /// <summary>
        /// Maps a rarity value to 0–3 by matching words in its lowercase text, then by numeric
        /// conversion clamped to 0..3. Text that is neither a known word nor a number gives 0.
        /// </summary>
        private static int ParseRarity(object v)
        {
            if (v == null) { return 0; }
            string n = v.ToString().ToLowerInvariant();
            if (n.Contains("ultra") || n.Contains("legend") || n.Contains("mythic")) { return 3; }
            // "uncommon" is tested before "common" because it contains "common".
            if (n.Contains("uncommon")) { return 1; }
            if (n.Contains("common")) { return 0; }
            if (n.Contains("rare") || n.Contains("epic")) { return 2; }
            try { return Mathf.Clamp(Convert.ToInt32(v), 0, 3); } catch { return 0; }
        }

        /// <summary>
        /// Searches the assembly that defines PlayerAvatar once for a non-abstract Component type.
        /// The candidate type's name must contain the configured CosWorldType text, or "cosmetic"
        /// when that setting is empty.
        /// </summary>
        private Type FindCosmeticType()
        {
            if (cosSearched) { return cosType; }
            // Setting the flag before the search means a failure is not retried. The exception is
            // a missing game assembly, which resets the flag so a later call searches again.
            cosSearched = true;
            try
            {
                string LogKeyReq = Plugin.CosWorldType.Value;
                Assembly gameAsm = ReflectionUtil.GetTypeByName("PlayerAvatar")?.Assembly;
                if (gameAsm == null) { cosSearched = false; return null; }
                var matches = new List<Type>();
                Type[] all;
                try { all = gameAsm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { all = e.Types; }
                foreach (Type t in all)
                {
                    if (t == null || t.IsAbstract || !typeof(UnityEngine.Component).IsAssignableFrom(t)) { continue; }
                    if (!string.IsNullOrEmpty(LogKeyReq))
                    {
                        if (t.Name.IndexOf(LogKeyReq, StringComparison.OrdinalIgnoreCase) >= 0) { matches.Add(t); }
                    }
                    else if (t.Name.IndexOf("cosmetic", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        matches.Add(t);
                    }
                }
                Plugin.Log.LogInfo("[Cosmetics] candidate types: "
                    + (matches.Count == 0 ? "(none)"
                        : string.Join(" | ", matches.ConvertAll(t => t.Name).ToArray())));

                string[] WantWords = { "world", "box", "crate", "chest", "drop", "pickup", "object" };
                Type pick = null;
                // The word order sets priority. The first word that any candidate contains wins,
                // so a "world" match beats a "box" match whatever the candidate order.
                foreach (string want in WantWords)
                {
                    foreach (Type t in matches)
                    {
                        if (t.Name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            pick = t;
                            break;
                        }
                    }
                    if (pick != null) { break; }
                }
                if (pick == null && matches.Count > 0) { pick = matches[0]; }
                // A previously found type is kept unless a new pick exists.
                if (pick != null) { cosType = pick; }
                if (cosType != null)
                {
                    Plugin.Log.LogInfo("[Cosmetics] using type " + cosType.Name
                                       + " (set Token Show/WorldType to change)");
                    ReflectionUtil.Dump(cosType.Name, "rarity", "health", "hp", "durab", "found", "open", "state", "tier", "max");
                }
                else
                {
                    Plugin.Log.LogWarning("[Cosmetics] no cosmetic box type found: "
                                          + "set Token Show/WorldType from the list above .");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Cosmetics] type search failed: " + e.Message);
            }
            return cosType;
        }

        /// <summary>
        /// Tries each member name in order and returns the first value that is not NaN, or NaN if
        /// none gives a number.
        /// </summary>
        private static float FirstNumber(object obj, string[] names)
        {
            foreach (string n in names)
            {
                float v = ReflectionUtil.Float(obj, n);
                if (!float.IsNaN(v)) { return v; }
            }
            return float.NaN;
        }

        /// <summary>
        /// Lists primitive and enum instance fields as "name=value " pairs for logging, skipping
        /// any field that throws when read.
        /// </summary>
        private static string DescribeValues(object obj)
        {
            if (obj == null) { return "(null)"; }
            var sb = new StringBuilder();
            foreach (FieldInfo f in obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                Type ft = f.FieldType;
                if (!(ft.IsPrimitive || ft.IsEnum)) { continue; }
                object v; try { v = f.GetValue(obj); } catch { continue; }
                sb.Append(f.Name).Append('=').Append(v).Append(' ');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads box health by one of three routes, and src records which one was used. A numeric
        /// "health" member is read directly. A "health" object is searched for current and max
        /// names. Otherwise healthAmountTarget is read.
        /// </summary>
        private void ReadBoxHealth(object o, out float hp, out float mx, out string src)
        {
            hp = float.NaN; mx = float.NaN; src = "none";
            object hov = ReflectionUtil.Get(o, "health");
            if (hov is float || hov is int || hov is double)
            {
                hp = ReflectionUtil.Float(o, "health"); src = "health";
            }
            else if (hov != null)
            {
                // The health object's fields are logged only once per session through
                // cosHealthDumped.
                if (!cosHealthDumped)
                {
                    cosHealthDumped = true;
                    Plugin.Log.LogInfo("[Cosmetics] health object type " + hov.GetType().Name
                                       + " | values: " + DescribeValues(hov));
                    ReflectionUtil.Dump(hov.GetType().Name, "health", "max", "hp", "current", "amount", "damage", "hit", "break", "dead", "value");
                }
                hp = FirstNumber(hov, HpCurNames);
                mx = FirstNumber(hov, HpMaxNames);
                if (!float.IsNaN(hp)) { src = hov.GetType().Name; }
            }
            if (float.IsNaN(hp))
            {
                float v = ReflectionUtil.Float(o, "healthAmountTarget");
                if (!float.IsNaN(v))
                {
                    hp = v;
                    // A target of 1 or less is taken as a fraction of 1. For example, 0.75 gives
                    // max 1, while 250 leaves the maximum unknown.
                    mx = (v <= 1.0001f) ? 1f : float.NaN;
                    src = "healthAmountTarget";
                }
            }
        }

        /// <summary>
        /// Caches, per type, the bool and enum instance fields whose names match ScanFlagRx, so
        /// reflection runs once per type.
        /// </summary>
        private FieldInfo[] ScanFieldsOf(Type t)
        {
            FieldInfo[] list;
            if (!scanFields.TryGetValue(t, out list))
            {
                var found = new List<FieldInfo>();
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.FieldType != typeof(bool) && !f.FieldType.IsEnum) { continue; }
                    if (ScanFlagRx.IsMatch(f.Name)) { found.Add(f); }
                }
                scanFields[t] = list = found.ToArray();
            }
            return list;
        }

        /// <summary>
        /// Collects MonoBehaviours on the box, its ancestors and its descendants, inactive ones
        /// included. The list is limited to cosType's assembly when that is known.
        /// </summary>
        private List<MonoBehaviour> BoxScripts(Component box)
        {
            var list = new List<MonoBehaviour>();
            Assembly gameAsm = cosType != null ? cosType.Assembly : null;
            foreach (MonoBehaviour mb in box.GetComponentsInParent<MonoBehaviour>(true))
            {
                if (mb == null) { continue; }
                if (gameAsm != null && mb.GetType().Assembly != gameAsm) { continue; }
                list.Add(mb);
            }
            foreach (MonoBehaviour mb in box.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Both searches include the box itself, so its own scripts would otherwise be
                // added twice.
                if (mb == null || list.Contains(mb)) { continue; }
                if (gameAsm != null && mb.GetType().Assembly != gameAsm) { continue; }
                list.Add(mb);
            }
            return list;
        }

        /// <summary>
        /// Reports the box as scanned when any matching flag is lit. via names the first lit field,
        /// sig holds every flag value read, and anyFlag shows whether any flag could be read.
        /// </summary>
        private bool IsBoxScanned(Component box, out bool anyFlag, out string via, out string sig)
        {
            anyFlag = false; via = ""; sig = "";
            var b = new StringBuilder();
            bool yes = false;
            foreach (MonoBehaviour mb in BoxScripts(box))
            {
                Type t = mb.GetType();
                foreach (FieldInfo f in ScanFieldsOf(t))
                {
                    object v; try { v = f.GetValue(mb); } catch { continue; }
                    anyFlag = true;
                    b.Append(t.Name).Append('.').Append(f.Name).Append('=').Append(v).Append(' ');
                    bool lit = false;
                    if (v is bool vb) { lit = vb; }
                    else if (v != null)
                    {
                        string sv = v.ToString().ToLowerInvariant();
                        // An enum counts as lit when its lowercase text says discovered, scanned,
                        // revealed or found, but not when it says undiscovered, contains "not" or
                        // starts with "un". "Discovered" passes, while "Undiscovered" and
                        // "NotFound" fail.
                        lit = (sv.Contains("discover") || sv.Contains("scanned") || sv.Contains("revealed") || sv.Contains("found"))
                              && !sv.Contains("undiscover") && !sv.Contains("not") && !sv.StartsWith("un");
                    }
                    if (lit && !yes) { yes = true; via = t.Name + "." + f.Name; }
                }
            }
            sig = b.ToString();
            return yes;
        }

        /// <summary>
        /// Builds a short diagnostic of up to 14 scripts with up to 10 bool or enum fields each.
        /// </summary>
        private string DescribeBoxProbe(Component box)
        {
            var sb = new StringBuilder();
            int n = 0;
            foreach (MonoBehaviour mb in BoxScripts(box))
            {
                if (n++ >= 14) { break; }
                Type t = mb.GetType();
                sb.Append(t.Name).Append('[');
                int k = 0;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.FieldType != typeof(bool) && !f.FieldType.IsEnum) { continue; }
                    // The field counter advances before the read, so a field that throws still
                    // counts toward the 10.
                    if (k++ >= 10) { break; }
                    object v; try { v = f.GetValue(mb); } catch { continue; }
                    sb.Append(f.Name).Append('=').Append(v).Append(' ');
                }
                sb.Append("] ");
            }
            return sb.ToString();
        }
    }
}
