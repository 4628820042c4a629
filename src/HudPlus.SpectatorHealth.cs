/*
 * Builds and drives the spectator HUD pieces: the spectated player's item slots, an animated
 * health readout, and reflection probes for cosmetic boxes. ScanSpectatedInventory finds equipped
 * items among scene objects by reflection and copies each slot's sprite, name and filled flag into
 * the shared invSprites, invNames and invFilled arrays. UpdateSpecInventory turns those arrays
 * into slot visuals each frame. BuildHealthWidget creates the layered icon and text once, and
 * UpdateHealth then runs a per-frame state machine over health changes that drives shake, flashes,
 * a heal blink, an art crossfade and a death collapse. The cosmetic helpers pick a box component
 * type once, then read its health and scan flags through cached field lists.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        /// <summary>
        /// Climbs from the object's runtime type through its base types, stopping at object or any
        /// UnityEngine type, and returns the first non-null Sprite field whose name contains "icon"
        /// in any case. Failing that, it returns the first non-null Sprite seen, with derived
        /// fields checked before base fields. It returns null for a null object or when no Sprite
        /// is found.
        /// </summary>
        static Sprite FirstSprite(object o)
        {
            if (o == null) return null;
            Sprite any = null;
            for (var t = o.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                // Stopping at UnityEngine types keeps the walk out of engine base classes such as
                // MonoBehaviour.
                if (t.Namespace != null && t.Namespace.StartsWith("UnityEngine")) break;
                // DeclaredOnly stops each level from listing inherited fields again, since the
                // loop climbs BaseType itself.
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType != typeof(Sprite)) continue;
                    var s = f.GetValue(o) as Sprite;
                    if (s == null) continue;
                    if (f.Name.IndexOf("icon", StringComparison.OrdinalIgnoreCase) >= 0) return s;
                    if (any == null) any = s;
                }
            }
            return any;
        }

        /// <summary>
        /// Both outputs are cleared first. The sprite comes from the ItemAttributes component on
        /// the item, its parents or its children, or else from that component's nested item object.
        /// The name comes from item.itemName, then attrs.itemName. If the name is still empty, the
        /// GameObject name is used with "(Clone)" and "Item " removed, so "Item Gun(Clone)" becomes
        /// "Gun".
        /// </summary>
        void ItemLook(Component eq, out Sprite sprite, out string name)
        {
            sprite = null; name = null;
            var attrType = ReflectionUtil.GetTypeByName("ItemAttributes");
            Component attrs = null;
            if (attrType != null)
                attrs = eq.GetComponent(attrType) ?? eq.GetComponentInParent(attrType)
                        ?? eq.GetComponentInChildren(attrType);
            var item = attrs != null ? ReflectionUtil.Get(attrs, "item") : null;
            sprite = FirstSprite(attrs) ?? FirstSprite(item);
            name = (ReflectionUtil.Get(item, "itemName") ?? ReflectionUtil.Get(attrs, "itemName"))?.ToString();
            if (string.IsNullOrEmpty(name))
                name = eq.gameObject.name.Replace("(Clone)", "").Replace("Item ", "").Trim();
        }

        /// <summary>
        /// Runs only while a scan is wanted and the spectated player object is alive. An item
        /// counts as the player's when its ownerPlayerId is among that player's ids. Failing that,
        /// if no avatar claims the owner id, its latestOwner's playerAvatar must be the spectated
        /// object. Results are gathered in locals and copied to the shared arrays only at the end.
        /// </summary>
        void ScanSpectatedInventory()
        {
            if (!invScanWanted || !ReflectionUtil.Alive(invPlayerObj)) return;
            try
            {
                var eqType = ReflectionUtil.GetTypeByName("ItemEquippable");
                if (eqType == null) return;
                var ids = new List<int>();
                AddIds(ids, invPlayerObj);
                // claimed gathers ids from every PlayerAvatar in the scene, so an owner id held by
                // another avatar skips the latestOwner fallback.
                var claimed = new HashSet<int>();
                var paType = ReflectionUtil.GetTypeByName("PlayerAvatar");
                if (paType != null)
                    foreach (var pa in FindObjectsOfType(paType))
                    {
                        var l = new List<int>();
                        AddIds(l, pa);
                        foreach (var x in l) claimed.Add(x);
                    }

                // Writing into locals means an exception partway through leaves the previous
                // scan's shared arrays untouched.
                var sprites = new Sprite[InvSlots];
                var names = new string[InvSlots];
                var filled = new bool[InvSlots];
                // Per-item logging is written only while fewer than 30 log entries have been made,
                // and failed scans draw on the same budget.
                bool verbose = invLogs < 30;
                var log = verbose ? new List<string>() : null;
                // Inactive equippables are included as well.
                var all = FindObjectsByType(eqType, FindObjectsInactive.Include, FindObjectsSortMode.None);
                foreach (var o in all)
                {
                    var eq = o as Component;
                    if (eq == null) continue;
                    bool equipped = false;
                    // A missing or non-bool isEquipped counts as not equipped.
                    if (ReflectionUtil.Get(eq, "isEquipped") is bool b) equipped = b;
                    if (!equipped) continue;
                    // The fallback values stand for missing data: slot -1 is rejected by the range
                    // check below, and owner int.MinValue stands for no owner.
                    int slot = ToInt(ReflectionUtil.Get(eq, "inventorySpotIndex"), -1);
                    int owner = ToInt(ReflectionUtil.Get(eq, "ownerPlayerId"), int.MinValue);
                    // Mine = owner id matches; as a fallback, the equip's own
                    // latestOwner avatar being the spectated player.
                    string how = null;
                    if (ids.Contains(owner)) how = "ownerPlayerId";
                    else if (!claimed.Contains(owner))
                    {
                        var lo = ReflectionUtil.Get(eq, "latestOwner");
                        var la = ReflectionUtil.Alive(lo) ? ReflectionUtil.Get(lo, "playerAvatar") : null;
                        if (ReflectionUtil.Alive(la) && la.Equals(invPlayerObj)) how = "latestOwner";
                    }
                    if (verbose)
                        log.Add(eq.gameObject.name + " slot=" + slot + " owner=" + owner
                                + (how != null ? " -> MINE via " + how : " -> other"));
                    // Only slots 0 to 2 are kept. If two items report the same slot, the later one
                    // in the search order overwrites the earlier one.
                    if (how == null || slot < 0 || slot > 2) continue;
                    ItemLook(eq, out sprites[slot], out names[slot]);
                    filled[slot] = true;
                }
                if (verbose)
                {
                    invLogs++;
                    Plugin.Log.LogInfo("[SpecInv] watching " + ReflectionUtil.Get(invPlayerObj, "playerName")
                        + " ids=[" + string.Join(",", ids) + "] equipped items: "
                        + (log.Count > 0 ? string.Join(" | ", log) : "none"));
                }
                // The copy happens only after a full pass succeeds, so UpdateSpecInventory never
                // reads a half-written scan.
                for (int i = 0; i < InvSlots; i++)
                {
                    invSprites[i] = sprites[i];
                    invNames[i] = names[i];
                    invFilled[i] = filled[i];
                }
            }
            catch (Exception e)
            {
                if (invLogs < 30)
                {
                    invLogs++;
                    Plugin.Log.LogWarning("[SpecInv] scan failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// invSl eases toward 1 when the row is wanted and toward 0 when it is not, and the row
        /// slides down out of view as it nears 0. The three slot frames are rebuilt only when W+H
        /// changes. Each frame, a slot shows its sprite when filled and it has one, the item name
        /// in small text when filled without a sprite, or a dimmed slot number when empty.
        /// </summary>
        void UpdateSpecInventory(float W, float H, float s, bool want, float dt)
        {
            invSl = Mathf.SmoothDamp(invSl, want ? 1f : 0f, ref invSlV, SlideTime, Mathf.Infinity, dt);
            // SmoothDamp only nears 0 and never reaches it, so below 0.002 the value snaps to zero
            // and the row can be deactivated.
            if (!want && invSl < 0.002f) { invSl = 0f; invSlV = 0f; }
            bool show = want || invSl > 0f;
            if (invWrap.gameObject.activeSelf != show) invWrap.gameObject.SetActive(show);
            if (!show) return;
            // For example, with s=1 and invSl=0.5 the row sits 110 units below its place, minus
            // the configured Y offset.
            invWrap.anchoredPosition = new Vector2(Plugin.InvOffsetX.Value * s,
                -(1f - invSl) * 220f * s - Plugin.InvOffsetY.Value * s);

            float sq = 100f * s;
            float sqH = 92f * s;
            float pitch = 108f * s;
            float slotY = H - 58f * s;
            // W+H serves as the layout key, so any change of screen size that changes the sum
            // triggers a relayout.
            bool relayout = !Mathf.Approximately(invLayoutW, W + H);
            if (relayout) invLayoutW = W + H;
            for (int i = 0; i < InvSlots; i++)
            {
                var u = invUi[i];
                if (relayout)
                {
                    // Slots are centred about the screen middle: with s=1, slot 0 sits 108 units
                    // left of centre, slot 1 at centre and slot 2 108 units right.
                    float cx2 = W / 2f + (i - 1) * pitch;
                    Place(u.rt, cx2 - sq / 2f, slotY - sqH / 2f, sq, sqH);
                    Place(u.iconRt, 8f * s, 8f * s, sq - 16f * s, sqH - 16f * s);
                    Place(u.numRt, 0f, 0f, sq, sqH);
                    u.num.fontSize = 64f * s;
                    // Clearing lastName forces a filled slot with no sprite to rewrite its name
                    // text after a relayout.
                    u.lastName = null;
                    u.panel.color = new Color(0.10f, 0.10f, 0.12f, 0.8f);
                }
                bool has = invFilled[i] && invSprites[i] != null;
                Show(u.icon.gameObject, has);
                if (has && u.icon.sprite != invSprites[i]) u.icon.sprite = invSprites[i];
                Show(u.num.gameObject, !has);
                if (has) continue;
                if (!invFilled[i])
                {
                    // lastNum and lastName cache what the text currently shows, so TMP text is
                    // assigned only on change. Setting one invalidates the other, so switching
                    // between number mode and name mode always rewrites the text and font size.
                    if (u.lastNum != i + 1)
                    {
                        u.lastNum = i + 1;
                        u.lastName = null;
                        u.num.text = (i + 1).ToString();
                        u.num.fontSize = 64f * s;
                    }
                    u.num.color = new Color(1f, 1f, 1f, 0.55f);
                }
                else
                {
                    string nm = invNames[i] ?? "?";
                    if (u.lastName != nm)
                    {
                        u.lastName = nm;
                        u.lastNum = -1;
                        u.num.text = nm;
                        u.num.fontSize = 22f * s;
                    }
                    u.num.color = new Color(1f, 1f, 1f, 0.95f);
                }
            }
        }

        /// Slide a row's frame between its own spot and offscreenX to the side.
        static void SlideRow(RectTransform wrap, ref float p, ref float v, bool want,
                             float offscreenX, float dt)
        {
            // p=1 places the row at its home spot and p=0 places it at offscreenX. For example,
            // with offscreenX=-300 and p=0.25 the row sits at x=-225. Below 0.002 the value snaps
            // to zero so the row can be deactivated.
            p = Mathf.SmoothDamp(p, want ? 1f : 0f, ref v, SlideTime, Mathf.Infinity, dt);
            if (!want && p < 0.002f) { p = 0f; v = 0f; }
            bool show = want || p > 0f;
            if (wrap.gameObject.activeSelf != show) wrap.gameObject.SetActive(show);
            if (!show) return;
            wrap.anchoredPosition = new Vector2((1f - p) * offscreenX, 0f);
        }

        // ================= builders =================

        static void Fit(RectTransform rt)
        {
            // Stretches the rect over its whole parent with no margins.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Creates a child image that fills its parent, so stacked layers overlap exactly. The new
        /// rect is handed back through rt.
        /// </summary>
        Image AddLayer(Transform parent, string name, Sprite sprite, out RectTransform rt)
        {
            rt = NewRt(name, parent);
            var img = AddImage(rt, sprite);
            img.type = Image.Type.Simple;
            Fit(rt);
            return img;
        }

        /// <summary>
        /// The CanvasGroup neither takes input nor blocks raycasts, so the HUD never catches
        /// clicks. The three icon layers are added in draw order: the previous art at the back, the
        /// current art over it, and the flash overlay on top.
        /// </summary>
        void BuildHealthWidget(RectTransform parent)
        {
            hpGroup = NewRt("HpGroup", parent);
            hpGroupCg = hpGroup.gameObject.AddComponent<CanvasGroup>();
            hpGroupCg.interactable = false;
            hpGroupCg.blocksRaycasts = false;

            hpIcon = NewRt("HpIcon", hpGroup);
            hpIcon.anchorMin = hpIcon.anchorMax = new Vector2(0f, 1f);
            hpIcon.pivot = new Vector2(0.5f, 0.5f);
            RectTransform c;
            hpArtPrev = AddLayer(hpIcon, "ArtPrev", hpArtSprites[0], out c);
            hpArtCur = AddLayer(hpIcon, "Art", hpArtSprites[0], out c);
            hpArtOver = AddLayer(hpIcon, "Flash", hpArtSprites[3], out c);
            hpArtPrev.gameObject.SetActive(false);
            hpArtOver.gameObject.SetActive(false);
            // An index of -1 means no art has been chosen yet, so the first UpdateHealth assigns
            // art without a crossfade.
            hpArtIdx = -1;
            hpArtFade = 1f;

            hpText = NewText("HpText", hpGroup);
            hpTextRt = hpText.rectTransform;
            hpLayoutS = 0f;              // force layout on first update
            ResetHpState();
        }

        void ResetHpState()
        {
            // A NaN hpPrev makes the next UpdateHealth take its fresh path, which snaps all state
            // to the current value.
            hpPrev = float.NaN;
            hpPlayerId = 0;
            hpDead = false;
            deathT = -1f;
            shake = 0f;
            hitFlash = 0f;
            breakAmt = 0f;
            breakVel = 0f;
            wasBreak = false;
            hpShownInt = int.MinValue;
            hpArtIdx = -1;
        }

        /// <summary>
        /// Scans the stop fractions from index 1 and, at the first stop f reaches, blends between
        /// that stop's colour and the previous one with SmoothStep easing. With stops {1, 0.5, 0},
        /// f=0.75 gives u=0.5, an even blend of colours 1 and 0. If f is below every stop, the last
        /// colour is returned.
        /// </summary>
        static Color Gradient(float f, Color[] stops)
        {
            for (int i = 1; i < HpStopF.Length; i++)
                if (f >= HpStopF[i])
                {
                    float u = Mathf.InverseLerp(HpStopF[i], HpStopF[i - 1], f);
                    return Color.Lerp(stops[i], stops[i - 1], Mathf.SmoothStep(0f, 1f, u));
                }
            return stops[stops.Length - 1];
        }

        static Color HpColor(float f) { return Gradient(f, HpStopC); }
        static Color HpLineColor(float f) { return Gradient(f, HpStopL); }

        void UpdateHealth(float s, float x, float y, float hp, float maxHp, int playerId, float dt)
        {
            // The fraction is 1 when the max is unknown or not positive. For example, 30 of 100
            // gives 0.3.
            float frac = (!float.IsNaN(maxHp) && maxHp > 0f) ? Mathf.Clamp01(hp / maxHp) : 1f;
            // This is the near-death band: alive but at 1 hp or less, or at 2% or less. For
            // example, 2 of 100 qualifies.
            bool thresh = hp > 0f && (hp <= 1f || frac <= 0.02f);

            // Animation state machine.
            bool fresh = float.IsNaN(hpPrev) || playerId != hpPlayerId;
            // A first reading, or a switch to another player, snaps every animated value to the
            // current state, so nothing animates from the last player's numbers.
            if (fresh)
            {
                hpPlayerId = playerId;
                hpFrac = frac;
                hpFracVel = 0f;
                hpNum = hp;
                hpNumVel = 0f;
                hpDead = hp <= 0f;
                deathT = hpDead ? 99f : -1f;      // fresh join while dead: no replay
                shake = 0f;
                hitFlash = 0f;
                breakAmt = (thresh || hpDead) ? 1f : 0f;
                breakVel = 0f;
                wasBreak = breakAmt > 0.5f;
                hpShownInt = int.MinValue;        // force a text refresh below
                hpHealLeft = 0f;
                // reset the art too, so a new player never inherits the old image
                hpArtIdx = -1;
            }
            else if (hp < hpPrev - 0.01f)
            {
                if (hp <= 0f)
                {
                    // Death is entered only once, and deathT=0 starts the shake and collapse
                    // timeline.
                    if (!hpDead) { hpDead = true; deathT = 0f; shakeAmp = 1.4f; }
                }
                else
                {
                    hitFlash = 1f;
                    shake = 1f;
                    float denom = maxHp > 0f ? maxHp : 100f;
                    // Shake strength scales with the hit's share of max. For example, with max
                    // 100, a 20 hp hit gives 0.5+0.6=1.1, a 30 hp hit clamps to 1.2, and tiny hits
                    // stay at 0.5.
                    shakeAmp = Mathf.Clamp(0.5f + 3f * (hpPrev - hp) / Mathf.Max(denom, 1f), 0.5f, 1.2f);
                }
            }
            else if (hpDead && hp > 0f)     // revive / heal past zero
            {
                // A revive jumps straight to the new value, clears the broken state and forces a
                // text refresh.
                hpDead = false;
                deathT = -1f;
                hpFrac = frac;              // jump straight up on revive
                hpNum = hp;
                breakAmt = 0f;
                breakVel = 0f;
                wasBreak = false;
                hpShownInt = int.MinValue;
            }
            // start (or restart) the heal blink on every genuine gain.
            if (!fresh && !hpDead && hp > hpPrev + 0.01f) hpHealLeft = HpHealTime;
            // hpPrev is stored only after every comparison against the old value has run.
            hpPrev = hp;

            // Both values settle the same frame they change (no springs).
            hpFrac = frac; hpFracVel = 0f;
            hpNum = hp; hpNumVel = 0f;
            // The heal blink timer counts down in real frame time.
            hpHealLeft = Mathf.MoveTowards(hpHealLeft, 0f, dt);

            // Icon impact: entering the broken state (short of death) adds a jolt.
            bool brk = hpDead || thresh;
            // The extra jolt fires only on the frame the icon first becomes broken while still
            // alive.
            if (brk && !wasBreak && !hpDead)
            {
                shake = Mathf.Max(shake, 0.9f);
                shakeAmp = Mathf.Max(shakeAmp, 0.8f);
            }
            wasBreak = brk;
            // breakAmt eases toward 1 while broken and toward 0 otherwise, over about 0.14 s.
            breakAmt = Mathf.SmoothDamp(breakAmt, brk ? 1f : 0f, ref breakVel, 0.14f, Mathf.Infinity, dt);

            // Death: half a second of shaking, then a collapse, then gone while dead.
            if (hpDead)
            {
                // Death timeline: full shake for 0 to 0.5 s, then the shake fades over 0.3 s. The
                // collapse runs from 0.5 to 1.2 s, and the widget hides once 1.25 s have passed.
                deathT += dt;
                hitFlash = 1f;
                if (deathT < 0.5f) { shake = 1f; shakeAmp = 1.4f; }
                else shake = Mathf.MoveTowards(shake, 0f, dt / 0.3f);
            }
            else
            {
                hitFlash = Mathf.MoveTowards(hitFlash, 0f, dt / 0.55f);
                shake = Mathf.MoveTowards(shake, 0f, dt / 0.5f);
            }
            float collapse = hpDead ? Mathf.Clamp01((deathT - 0.5f) / 0.7f) : 0f;
            // An ease-out cubic curve: collapse 0.5 gives squish 1-0.125=0.875.
            float squish = 1f - (1f - collapse) * (1f - collapse) * (1f - collapse);
            bool gone = hpDead && deathT > 1.25f;
            Show(hpGroup.gameObject, !gone);
            if (gone) return;

            float icon = 68f * s;
            // Layout is redone only when the scale changes. BuildHealthWidget sets hpLayoutS to 0
            // so that the first call always lays out.
            if (!Mathf.Approximately(hpLayoutS, s))
            {
                hpLayoutS = s;
                hpIcon.sizeDelta = new Vector2(icon, icon);
                hpIcon.anchoredPosition = new Vector2(icon / 2f, -55f * s);
                hpText.alignment = TextAlignmentOptions.Left;
                hpText.fontSize = 80f * s;
                Place(hpTextRt, 84f * s, 0f, 420f * s, 110f * s);   // right next to the icon
            }

            // Squaring the shake makes the jitter fall off quickly. The different sine frequencies
            // keep the x, y and rotation jitter out of step. At shake 1 and amp 1.4, x jitter
            // reaches 12.6*s units.
            float sv = shake * shake * shakeAmp;
            float now = Time.time;
            float jx = (Mathf.Sin(now * 61f)) * 9f * s * sv;
            float jy = (Mathf.Sin(now * 83f + 1.7f)) * 7f * s * sv;
            float rot = (Mathf.Sin(now * 47f + 0.6f)) * 7f * sv;
            Place(hpGroup, x + jx, y + jy, 540f * s, 110f * s);
            hpIcon.localEulerAngles = new Vector3(0f, 0f, rot + 18f * squish);
            hpIcon.localScale = Vector3.one * ((1f + 0.1f * sv) * (1f - 0.35f * squish));

            // Text colour follows the health fraction, flashing on hits.
            Color fill = Color.Lerp(HpColor(hpFrac), HpHit, hitFlash);
            // 'Healing fill': any gain blinks the text and icon for a moment.
            bool healBlink = hpHealLeft > 0f && !hpDead
                             && (int)((HpHealTime - hpHealLeft) / 0.1f) % 2 == 0;
            // The blink toggles every 0.1 s and starts in its on phase, so the first 0.1 s after a
            // gain uses the heal colour.
            if (healBlink) fill = HpHealFill;
            int art;
            // Art bands: 0.75 gives 0, exactly 0.7 gives 1 because 0.7001 must be exceeded, 0.5
            // gives 1 thanks to the 0.4999 tolerance, 0.35 gives 2, and 0.3 or below gives 3.
            if (hpDead || thresh) art = 4;
            else if (hpFrac > 0.7001f) art = 0;
            else if (hpFrac >= 0.4999f) art = 1;
            else if (hpFrac > 0.3f) art = 2;
            else art = 3;
            if (!hpDead && Mathf.RoundToInt(hpNum) == 67)                // 'sixty seven'
            {
                // The hue cycles with unscaled time, and the art steps through RainbowArt every
                // 0.25 s. This overrides both the heal blink colour and the health bands.
                fill = Color.HSVToRGB(Mathf.Repeat(Mathf.Repeat(Time.unscaledTime * 0.7f, 1f) + 0.12f, 1f), 0.7f, 1f);
                art = RainbowArt[((int)(Time.unscaledTime / 0.25f)) % RainbowArt.Length];
            }
            if (art != hpArtIdx)
            {
                // On a change of art, the old sprite stays fully opaque behind while the new one
                // fades in over HpArtFadeTime.
                if (hpArtIdx >= 0)      // began a transition: old image sits behind
                {
                    hpArtPrev.sprite = hpArtSprites[hpArtIdx];
                    hpArtPrev.color = Color.white;
                    hpArtFade = 0f;
                }
                else hpArtFade = 1f;
                hpArtCur.sprite = hpArtSprites[art];
                hpArtIdx = art;
            }
            hpArtFade = Mathf.MoveTowards(hpArtFade, 1f, dt / HpArtFadeTime);
            // Art opacity drops with the collapse. At squish 0.25 it is 1-0.125=0.875, and at
            // squish 1 the art is invisible.
            float artA = 1f - squish * Mathf.Sqrt(squish);
            hpArtCur.color = new Color(1f, 1f, 1f, hpArtFade * artA);
            Show(hpArtPrev.gameObject, hpArtFade < 0.999f);
            if (hpArtFade < 0.999f) hpArtPrev.color = new Color(1f, 1f, 1f, artA);

            // Overlay priority: the white art during a heal blink, otherwise a fading flash of art
            // 3 after damage unless art 3 is already shown. While dead, only the heal blink case
            // could apply, and it is also gated off then.
            Sprite overl = null;
            float overA = 0f;
            if (healBlink)
            {
                // white version of the current art
                overl = hpArtWhite[hpArtIdx >= 0 ? hpArtIdx : art];
                overA = 1f;
            }
            else if (!hpDead && hitFlash > 0.01f && hpArtIdx != 3)
            {
                // flash of the low-health art on damage
                overl = hpArtSprites[3];
                overA = hitFlash * 0.85f;
            }
            Show(hpArtOver.gameObject, overl != null && overA > 0.01f);
            if (overl != null && overA > 0.01f)
            {
                hpArtOver.sprite = overl;
                hpArtOver.color = new Color(1f, 1f, 1f, overA);
            }
            // The text fades out faster than the icon and is fully transparent once collapse
            // reaches 0.625.
            float alpha = 1f - Mathf.Clamp01(collapse * 1.6f);

            hpText.color = new Color(fill.r, fill.g, fill.b, alpha);
            int shown = Mathf.RoundToInt(hpNum);
            // A max of -1 marks it as unknown, and the text then shows only the current value.
            int mx = float.IsNaN(maxHp) ? -1 : Mathf.RoundToInt(maxHp);
            if (shown != hpShownInt || mx != hpShownMax)
            {
                hpShownInt = shown;
                hpShownMax = mx;
                // Text is rebuilt only when the rounded value or max changes. For example, 45 of
                // 100 becomes "45" followed by a 45%-size "/100".
                hpText.text = mx >= 0 ? shown + "<size=45%>/" + mx + "</size>" : shown.ToString();
            }
        }

        /// Left-aligned value with an optional small /max.
        static void StatText(TextMeshProUGUI t, RectTransform rt, float x, float y, float val,
                             float max, Color col, float s)
        {
            // Unlike the health text, this rewrites every property on each call.
            t.alignment = TextAlignmentOptions.Left;
            t.fontSize = 100f * s;
            t.color = col;
            Place(rt, x, y, 420f * s, 110f * s);
            string txt = Mathf.RoundToInt(val).ToString();
            if (!float.IsNaN(max)) txt += "<size=45%>/" + Mathf.RoundToInt(max) + "</size>";
            t.text = txt;
        }

        static float Blink(float now, float hz, float floor)
        {
            // Oscillates between floor and 1 at hz cycles per second. For example, floor 0.3 at 2
            // Hz swings from 0.3 to 1 every 0.5 s.
            return floor + (1f - floor) * (0.5f + 0.5f * Mathf.Sin(now * hz * (float)Math.PI * 2f));
        }

        // ==================== cosmetics ====================

        static int ParseRarity(object v)
        {
            // The checks run in order. "uncommon" must be tested before "common" because it
            // contains it. Text that matches no word falls back to a numeric conversion clamped to
            // 0 to 3, and anything that cannot convert gives 0. For example, "Epic" gives 2.
            if (v == null) return 0;
            string s = v.ToString().ToLowerInvariant();
            if (s.Contains("ultra") || s.Contains("legend") || s.Contains("mythic")) return 3;
            if (s.Contains("uncommon")) return 1;
            if (s.Contains("common")) return 0;
            if (s.Contains("rare") || s.Contains("epic")) return 2;
            try { return Mathf.Clamp(Convert.ToInt32(v), 0, 3); } catch { return 0; }
        }

        Type FindCosmeticType()
        {
            // The result is cached through cosSearched. Only a missing PlayerAvatar assembly
            // resets the flag so the search is retried. A search that finds nothing stays cached
            // as null.
            if (cosSearched) return cosType;
            cosSearched = true;
            try
            {
                string forced = Plugin.CosWorldType.Value;
                var asm = ReflectionUtil.GetTypeByName("PlayerAvatar")?.Assembly;
                if (asm == null) { cosSearched = false; return null; }   // retry later
                var cands = new List<Type>();
                Type[] types;
                // A partial type load still yields the types that did load, with null entries,
                // which the loop skips.
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (var t in types)
                {
                    // Candidates are non-abstract Component types whose name contains the
                    // configured text, or "cosmetic" when no text is configured.
                    if (t == null || t.IsAbstract || !typeof(Component).IsAssignableFrom(t)) continue;
                    if (!string.IsNullOrEmpty(forced))
                    {
                        if (t.Name.IndexOf(forced, StringComparison.OrdinalIgnoreCase) >= 0) cands.Add(t);
                    }
                    else if (t.Name.IndexOf("cosmetic", StringComparison.OrdinalIgnoreCase) >= 0)
                        cands.Add(t);
                }
                Plugin.Log.LogInfo("[Cosmetics] candidate types: "
                    + (cands.Count == 0 ? "(none)" : string.Join(" | ", cands.ConvertAll(t => t.Name).ToArray())));
                string[] prefer = { "world", "box", "crate", "chest", "drop", "pickup", "object" };
                Type pick = null;
                // The preference words form the outer loop, so any "world" match beats any "box"
                // match. Within one word, the first candidate in assembly order wins, and cands[0]
                // is the fallback.
                foreach (var pref in prefer)
                {
                    foreach (var t in cands)
                        if (t.Name.IndexOf(pref, StringComparison.OrdinalIgnoreCase) >= 0) { pick = t; break; }
                    if (pick != null) break;
                }
                if (pick != null) cosType = pick;
                else if (cands.Count > 0) cosType = cands[0];
                if (cosType != null)
                {
                    Plugin.Log.LogInfo("[Cosmetics] using type " + cosType.Name
                        + " (set Token Show/WorldType to change)");
                    ReflectionUtil.Dump(cosType.Name, "rarity", "health", "hp", "durab", "found", "open", "state", "tier", "max");
                }
                else Plugin.Log.LogWarning("[Cosmetics] no cosmetic box type found: set Token Show/WorldType from the list above .");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Cosmetics] type search failed: " + e.Message); }
            return cosType;
        }

        static float FirstNumber(object obj, string[] names)
        {
            // Returns the first of the named members that reads as a number, or NaN if none does.
            foreach (var n in names) { float v = ReflectionUtil.Float(obj, n); if (!float.IsNaN(v)) return v; }
            return float.NaN;
        }

        static string DescribeValues(object obj)
        {
            // Lists only primitive and enum fields, for logging, and skips any field whose read
            // throws.
            if (obj == null) return "(null)";
            var sb = new StringBuilder();
            foreach (var f in obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                var t = f.FieldType;
                if (!t.IsPrimitive && !t.IsEnum) continue;
                object v;
                try { v = f.GetValue(obj); } catch { continue; }
                sb.Append(f.Name).Append('=').Append(v).Append(' ');
            }
            return sb.ToString();
        }

        /// A box's remaining health: a plain `health` number, the fields of a
        /// health object, or else healthAmountTarget.
        void ReadBoxHealth(object o, out float hp, out float mx, out string src)
        {
            // Sources in order: a numeric health member, then the current and max members of a
            // health object, then healthAmountTarget. For a target of 0.6 the max is taken as 1,
            // treating it as a fraction. For a target of 250 the max stays NaN.
            hp = float.NaN; mx = float.NaN; src = "none";
            object ch = ReflectionUtil.Get(o, "health");
            if (ch is float || ch is int || ch is double)
            {
                hp = ReflectionUtil.Float(o, "health");
                src = "health";
            }
            else if (ch != null)
            {
                // The health object's layout is logged only for the first box that has one.
                if (!cosHealthDumped)
                {
                    cosHealthDumped = true;
                    Plugin.Log.LogInfo("[Cosmetics] health object type " + ch.GetType().Name
                        + " | values: " + DescribeValues(ch));
                    ReflectionUtil.Dump(ch.GetType().Name, "health", "max", "hp", "current", "amount",
                           "damage", "hit", "break", "dead", "value");
                }
                hp = FirstNumber(ch, HpCurNames);
                mx = FirstNumber(ch, HpMaxNames);
                if (!float.IsNaN(hp)) src = ch.GetType().Name;
            }
            if (float.IsNaN(hp))
            {
                // fall back to healthAmountTarget
                float tgt = ReflectionUtil.Float(o, "healthAmountTarget");
                if (!float.IsNaN(tgt)) { hp = tgt; mx = tgt <= 1.0001f ? 1f : float.NaN; src = "healthAmountTarget"; }
            }
        }

        FieldInfo[] ScanFieldsOf(Type t)
        {
            // Field lists are cached per type, and empty lists are cached too, so no type is
            // reflected twice. Only bool and enum fields whose names match ScanFlagRx are kept.
            if (!scanFields.TryGetValue(t, out var f))
            {
                var list = new List<FieldInfo>();
                foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    if (fi.FieldType != typeof(bool) && !fi.FieldType.IsEnum) continue;
                    if (ScanFlagRx.IsMatch(fi.Name)) list.Add(fi);     // candidates only: cheap later reads
                }
                scanFields[t] = f = list.ToArray();
            }
            return f;
        }

        List<MonoBehaviour> BoxScripts(Component box)
        {
            // Collects scripts on the box and its parents, then adds children not already listed.
            // Inactive objects are included. When cosType is known, scripts must come from its
            // assembly.
            var primary = new List<MonoBehaviour>();
            var asm = cosType != null ? cosType.Assembly : null;
            foreach (var s in box.GetComponentsInParent<MonoBehaviour>(true))
                if (s != null && (asm == null || s.GetType().Assembly == asm)) primary.Add(s);
            foreach (var s in box.GetComponentsInChildren<MonoBehaviour>(true))
                if (s != null && !primary.Contains(s) && (asm == null || s.GetType().Assembly == asm)) primary.Add(s);
            return primary;
        }

        /// Scan signature of the box: does the worldspace part OR the C#
        /// condition script expose an isDiscovered-style flag, possibly true?
        bool IsBoxScanned(Component box, out bool anyFlag, out string via, out string sig)
        {
            // A bool field counts as scanned when it is true. Any other value counts when its text
            // contains discover, scanned, revealed or found, and contains neither "undiscover" nor
            // "not" and does not start with "un". So "Discovered" counts and "NotFound" does not.
            // The loop keeps going after a hit so sig lists every flag, while via keeps the first
            // hit.
            anyFlag = false; via = ""; sig = "";
            var sb = new StringBuilder();
            bool scanned = false;
            foreach (var s in BoxScripts(box))
            {
                var t = s.GetType();
                foreach (var f in ScanFieldsOf(t))
                {
                    object v;
                    try { v = f.GetValue(s); } catch { continue; }
                    anyFlag = true;
                    sb.Append(t.Name).Append('.').Append(f.Name).Append('=').Append(v).Append(' ');
                    bool scn = v is bool b ? b
                        : (v != null && ((v.ToString().ToLowerInvariant().Contains("discover")
                            || v.ToString().ToLowerInvariant().Contains("scanned")
                            || v.ToString().ToLowerInvariant().Contains("revealed")
                            || v.ToString().ToLowerInvariant().Contains("found"))
                           && !v.ToString().ToLowerInvariant().Contains("undiscover")
                           && !v.ToString().ToLowerInvariant().Contains("not")
                           && !v.ToString().ToLowerInvariant().StartsWith("un")));
                    if (scn && !scanned) { scanned = true; via = t.Name + "." + f.Name; }
                }
            }
            sig = sb.ToString();
            return scanned;
        }

        string DescribeBoxProbe(Component box)
        {
            var sb = new StringBuilder();
            int n = 0;
            foreach (var s in BoxScripts(box))
            {
                // At most 14 scripts and 10 bool or enum fields per script are listed, to keep log
                // lines short. A field whose read throws still uses up one of the 10.
                if (n++ >= 14) break;
                var t = s.GetType();
                sb.Append(t.Name).Append('[');
                int k = 0;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    if (f.FieldType != typeof(bool) && !f.FieldType.IsEnum) continue;
                    if (k++ >= 10) break;
                    object v; try { v = f.GetValue(s); } catch { continue; }
                    sb.Append(f.Name).Append('=').Append(v).Append(' ');
                }
                sb.Append("] ");
            }
            return sb.ToString();
        }
    }
}
