/*
 * Adds extras to the HUD from the partial HudPlus class: an enemy health and damage readout, the
 * name of a carried player head, a lookup of the teammate whose health grab is held, and a REFRESH
 * button on the game's server list page. Game state is read by reflection through ReflectionUtil
 * and polled on timestamps compared with unscaled time. Exceptions are caught, so a failed read
 * hides the element and logs only a capped number of warnings. Visible parts fade by moving an
 * alpha toward 1 or 0 and are built only when they first need to appear. The REFRESH button is a
 * clone of an existing button; Rewire and Silence cut its old actions, and its clicks go to
 * RefreshServerList, which tries several refresh routes in turn.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        // ============ ENEMY VIEW ============

        /// <summary>Builds a left-aligned, unwrapped label inside the enemy view, in the HUD font.</summary>
        private TextMeshProUGUI NewEnemyText(string name)
        {
            TextMeshProUGUI t = NewText(name, enRt);
            t.alignment = TextAlignmentOptions.MidlineLeft;
            t.enableWordWrapping = false;
            // Without a loaded font asset the label keeps whatever font NewText gave it.
            if (fontAsset != null) t.font = fontAsset;
            t.fontStyle = FontStyles.Normal;
            t.outlineWidth = 0f;
            return t;
        }

        /// <summary>
        /// Shows the current enemy's health (with an icon for the remaining quarter) and, when it has one,
        /// its damage value below. The view fades in and out, the health line shakes briefly after a hit
        /// and the damage line pops.
        /// </summary>
        private void UpdateEnemyView(float W, float H, float s)
        {
            // Clamping dt stops a long frame, such as a loading hitch, from jumping the fade by
            // more than 0.05 / HpArtFadeTime.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // With the feature off, outside a level or in the shop, the view just fades out;
            // otherwise the enemy is re-read at most every 0.1 s.
            if (!Plugin.EnemyViewEnabled.Value || !inLevel || inShop)
            { enHave = false; }
            else if (Time.unscaledTime >= nextEnScan)
            {
                nextEnScan = Time.unscaledTime + 0.1f;
                try { ReadEnemy(); }
                catch (Exception e)
                {
                    // A failed read counts as no enemy, and only the first six failures are
                    // logged.
                    enHave = false;
                    if (enLogs++ < 6) Plugin.Log.LogWarning("[EnemyView] failed: " + e.Message);
                }
            }

            // Alpha moves by dt / HpArtFadeTime per frame, so a full fade in or out lasts
            // HpArtFadeTime seconds of unscaled time.
            enAlpha = Mathf.MoveTowards(enAlpha, enHave ? 1f : 0f, dt / HpArtFadeTime);
            // The view objects are only built once something has to be shown, and nothing runs
            // while they don't exist and alpha is zero.
            if (enRt == null && enAlpha <= 0.01f) return;
            if (enRt == null) BuildEnemyView();
            bool show = enAlpha > 0.01f;
            Show(enRt.gameObject, show);
            if (!show) return;

            float remain = Mathf.Clamp01(enCur / enMax);
            // The thresholds lie halfway between quarters, so the icon shows the nearest quarter:
            // 80/100 gives 0.8, which is not above 0.875 but is above 0.625, so stage 1.
            int stage = remain > 0.875f ? 0 : remain > 0.625f ? 1 : remain > 0.375f ? 2 : 3;
            // The sprite is swapped only when the stage changes.
            if (stage != enStage) { enStage = stage; enHpIcon.sprite = enSprites[stage]; }

            string hpStr = Mathf.RoundToInt(enCur) + "/" + Mathf.RoundToInt(enMax);
            // Text is assigned only when the string differs, so TextMeshPro does not rebuild the
            // label every frame.
            if (hpStr != enHpLast) { enHpLast = hpStr; enHpText.text = hpStr; }
            // The damage line appears only for a positive value; its string is still kept current.
            bool showDmg = enAtk > 0f;
            string dmgStr = Mathf.RoundToInt(enAtk).ToString();
            if (dmgStr != enDmgLast) { enDmgLast = dmgStr; enDmgText.text = dmgStr; }

            float icon = 103f * s, font = 85f * s, gapTxt = 13f * s;
            enHpText.fontSize = font;
            enDmgText.fontSize = font;
            // Both lines share the wider text width so their icons and text start at the same x.
            float formW = Mathf.Max(enHpText.preferredWidth, showDmg ? enDmgText.preferredWidth : 0f);
            // Centres the block of icon, gap and text: with W = 1920, s = 1 and formW = 200 the
            // block is 316 wide, so leftX = 960 - 158 = 802.
            float leftX = W / 2f - (icon + gapTxt + formW) / 2f;

            ScanEnemyName(W, H);
            // enY counts downward from the top, since positions below use -enY; with no known name
            // top (NaN) the health line sits at 76% of H, otherwise its icon ends 10 * s before
            // enNameTop.
            float enY = float.IsNaN(enNameTop) ? H * 0.76f : enNameTop - 10f * s - icon / 2f;
            // The damage line sits 114 * s further down.
            float dmgY = enY - 114f * s;

            // hit is 1 at the moment of the hit (enHitAt) and falls linearly to 0 over EnHitTime;
            // halfway through it is 0.5.
            float hit = Mathf.Clamp01((enHitAt + EnHitTime - Time.unscaledTime) / EnHitTime);
            // Sampling Perlin noise along a fast-moving coordinate gives a jitter, and the two
            // fixed axes keep x and y from moving together.
            float hx = Time.unscaledTime * 55f;
            // Perlin output near 0..1 is mapped to about -1..1, so the shake is at most 5 * s in
            // each direction and shrinks with hit.
            float sx = (Mathf.PerlinNoise(hx, 0.4f) - 0.5f) * 2f * 5f * s * hit;
            float sy = (Mathf.PerlinNoise(0.6f, hx) - 0.5f) * 2f * 5f * s * hit;

            enHpIconRt.sizeDelta = new Vector2(icon, icon);
            enHpIconRt.anchoredPosition = new Vector2(leftX + icon / 2f + sx, -enY + sy);
            enHpText.rectTransform.sizeDelta = new Vector2(formW + 40f * s, icon);
            // A left pivot lets the text grow to the right from just after the icon and gap.
            enHpText.rectTransform.pivot = new Vector2(0f, 0.5f);
            enHpText.rectTransform.anchoredPosition = new Vector2(leftX + icon + gapTxt + sx, -enY + sy);

            // The text colour follows the health stage, with the fade alpha applied on top.
            Color textCol = EnTextCols[stage];
            textCol.a = enAlpha;
            enHpText.color = textCol;
            Color white = Color.white; white.a = enAlpha;
            enHpIcon.color = white;

            Show(enDmgIconRt.gameObject, showDmg);
            Show(enDmgText.gameObject, showDmg);
            if (showDmg)
            {
                // The damage line scales to 1.25 right after a hit and settles back to 1; it does
                // not shake.
                float pop = 1f + 0.25f * hit;
                enDmgIconRt.sizeDelta = new Vector2(icon, icon);
                enDmgIconRt.anchoredPosition = new Vector2(leftX + icon / 2f, -dmgY);
                enDmgIconRt.localScale = new Vector3(pop, pop, 1f);
                enDmgText.rectTransform.sizeDelta = new Vector2(formW + 40f * s, icon);
                enDmgText.rectTransform.pivot = new Vector2(0f, 0.5f);
                enDmgText.rectTransform.anchoredPosition = new Vector2(leftX + icon + gapTxt, -dmgY);
                enDmgText.rectTransform.localScale = new Vector3(pop, pop, 1f);
                Color dm = EnDmgCol; dm.a = enAlpha;
                enDmgText.color = dm;
                enDmgIcon.color = white;
            }
        }

        /// <summary>
        /// Returns the teammate whose health grab is currently held, or null.
        /// The lookup runs at most every 0.1 s; the result is cached in between.
        /// </summary>
        private object HealGrabPlayer()
        {
            // The cached target is reused between scans; a failed scan clears it and logs only the
            // first three failures.
            if (Time.unscaledTime >= nextHealScan)
            {
                nextHealScan = Time.unscaledTime + 0.1f;
                try { healTarget = FindHealGrab(); }
                catch (Exception e)
                {
                    healTarget = null;
                    if (healLogs++ < 3) Plugin.Log.LogWarning("[HealView] failed: " + e.Message);
                }
            }
            // Checking Alive on every call means a target destroyed since the last scan returns
            // null at once.
            return ReflectionUtil.Alive(healTarget) ? healTarget : null;
        }

        /// <summary>
        /// Finds another player whose health grab is the held object or related to it in the
        /// hierarchy, and logs each change of target or miss once.
        /// </summary>
        private object FindHealGrab()
        {
            object grabber = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PhysGrabber"), "instance");
            // Letting go resets healSig so the next grab is logged again even if it hits the same
            // target.
            if (!ReflectionUtil.Alive(grabber) || !(ReflectionUtil.Get(grabber, "grabbed") is bool held && held))
            { healSig = null; return null; }
            if (!healInfoDone)
            {
                healInfoDone = true;
                // Writes the matching members of PlayerHealthGrab to the log once per session.
                ReflectionUtil.Dump("PlayerHealthGrab", "grab", "heal", "player", "static", "phys");
            }
            Component staticGrab = ReflectionUtil.Get(grabber, "grabbedStaticGrabObject") as Component;
            Component physGrab = ReflectionUtil.Get(grabber, "grabbedPhysGrabObject") as Component;
            if (staticGrab == null && physGrab == null) return null;

            Type paType = ReflectionUtil.GetTypeByName("PlayerAvatar");
            if (paType == null) return null;
            // The local player's own avatar is skipped below so only teammates can match.
            object mine = ReflectionUtil.Get(paType, "instance");
            foreach (Object o in Object.FindObjectsOfType(paType))
            {
                if (o == null || (ReflectionUtil.Alive(mine) && o.Equals(mine))) continue;
                Component hg = ReflectionUtil.Get(o, "healthGrab") as Component;
                Component owner = o as Component;              // PlayerAvatar is a MonoBehaviour
                if (hg == null || owner == null) continue;
                // The held target is matched by hierarchy, not by exact transform equality.
                foreach (Component g in new[] { staticGrab, physGrab })
                {
                    if (g == null) continue;
                    // A held object matches when it is the health grab or lies under it, or when
                    // the health grab lies under it but the held object is neither the avatar
                    // itself nor one of its ancestors.
                    if (g.transform != hg.transform && !g.transform.IsChildOf(hg.transform)
                        && !(hg.transform.IsChildOf(g.transform) && g.transform != owner.transform && !owner.transform.IsChildOf(g.transform)))
                        continue;
                    // The signature by instance id means each new target is logged once, not every
                    // 0.1 s.
                    string sig = "hit|" + o.GetInstanceID();
                    if (sig != healSig)
                    {
                        healSig = sig;
                        Plugin.Log.LogInfo("[HealView] holding the back of " + (ReflectionUtil.Get(o, "playerName") ?? "?") + " (" + PathOf(g.transform) + ")");
                    }
                    return o;
                }
            }
            // A miss signature from both held instance ids logs each distinct non-matching hold
            // once, up to the shared healLogs cap of 8.
            string miss = "miss|" + (staticGrab != null ? staticGrab.GetInstanceID() : 0) + "|" + (physGrab != null ? physGrab.GetInstanceID() : 0);
            if (miss != healSig && healLogs < 8)
            {
                healSig = miss; healLogs++;
                Plugin.Log.LogInfo("[HealView] holding (not a teammate's back): static=" + (staticGrab != null ? PathOf(staticGrab.transform) : "-")
                    + " phys=" + (physGrab != null ? PathOf(physGrab.transform) : "-"));
            }
            return null;
        }

        // ============ HEAD NAME ============

        /// <summary>Keeps hue and saturation, raises the brightness to at least 0.8 and makes the colour opaque.</summary>
        private static Color Brighten(Color c)
        {
            // A dark colour with value 0.3 is raised to 0.8; one at 0.9 keeps its brightness.
            Color.RGBToHSV(c, out float h, out float s, out float v);
            Color o = Color.HSVToRGB(h, s, Mathf.Max(v, 0.8f));
            o.a = 1f;
            return o;
        }

        /// <summary>
        /// Reads the colour of the player a carried head belongs to. The avatar visuals' colour fields come
        /// first, then the avatar's own; if neither gives a visible colour, the most saturated material colour
        /// on the head is used, and white when there is none.
        /// </summary>
        private static Color ReadHeadColor(Component head, object av, out string src)
        {
            src = "none, white";
            object visuals = ReflectionUtil.Get(av, "playerAvatarVisuals");
            // The visuals object is tried first, with several candidate field names, before
            // falling back to fields on the avatar.
            object c = ReflectionUtil.Alive(visuals) ? ReflectionUtil.Get(visuals, "color", "playerColor", "avatarColor", "bodyColor") : null;
            if (c == null) c = ReflectionUtil.Get(av, "playerColor", "avatarColor", "color");
            // Near-transparent or near-black colours (r + g + b at most 0.05) are treated as no
            // colour.
            if (c is Color avatarColor && avatarColor.a > 0.01f && avatarColor.r + avatarColor.g + avatarColor.b > 0.05f)
            { src = "player colour"; return Brighten(avatarColor); }

            Color fallback = Color.white;
            float best = 0f;
            foreach (Renderer r in head.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped, so effect materials never supply the colour.
                if (r == null || r.GetType().Name == "ParticleSystemRenderer") continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    foreach (string prop in new[] { "_Color", "_BaseColor", "_AlbedoColor", "_MainColor" })
                    {
                        if (!m.HasProperty(prop)) continue;
                        Color tint = m.GetColor(prop);
                        Color.RGBToHSV(tint, out _, out float sat, out float val);
                        // Grey or black materials score 0 and never replace white, while an opaque
                        // pure red scores 1.
                        float score = sat * val * tint.a;
                        // Only a strictly higher score wins, so among equal scores the first one
                        // found is kept.
                        if (score > best) { best = score; fallback = tint; src = "head material " + m.name; }
                    }
                }
            }
            return Brighten(fallback);
        }

        /// <summary>
        /// Sets hnHave, hnName and hnColor when the local grabber holds a player death head whose
        /// avatar has a name.
        /// </summary>
        private void ReadHeldHead()
        {
            // Cleared first so every early return leaves no head shown.
            hnHave = false;
            object grabber = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PhysGrabber"), "instance");
            if (!ReflectionUtil.Alive(grabber) || !(ReflectionUtil.Get(grabber, "grabbed") is bool held && held)) return;
            Component grabbed = ReflectionUtil.Get(grabber, "grabbedPhysGrabObject") as Component;
            Type dh = ReflectionUtil.GetTypeByName("PlayerDeathHead");
            if (grabbed == null || dh == null) return;
            // The head component may be on the grabbed object or on one of its parents.
            Component head = grabbed.GetComponentInParent(dh, true) ?? grabbed.GetComponent(dh);
            if (head == null) return;
            if (!hnDumped) { hnDumped = true; ReflectionUtil.Dump("PlayerDeathHead", "avatar", "player", "color", "mesh", "render"); ReflectionUtil.Dump("PlayerAvatarVisuals", "color"); }
            object av = ReflectionUtil.Get(head, "playerAvatar", "avatar", "player");
            if (!ReflectionUtil.Alive(av)) return;
            string name = (ReflectionUtil.Get(av, "playerName") ?? "").ToString().Trim();
            if (name.Length == 0) return;
            int id = head.GetInstanceID();
            // The colour is read only when the held head or its name changes, not on every scan.
            if (id != hnId || name != hnName)
            {
                hnId = id; hnName = name;
                hnColor = ReadHeadColor(head, av, out string src);
                if (hnLogs++ < 8)
                    Plugin.Log.LogInfo("[HeadName] holding the head of " + name + ": colour " + ColorUtility.ToHtmlStringRGB(hnColor) + " (" + src + ")");
            }
            hnHave = true;
        }

        /// <summary>
        /// Shows the carried head's player name centred near the top of the screen in that player's
        /// colour, fading like the enemy view.
        /// </summary>
        private void UpdateHeadName(float W, float H, float s)
        {
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // Disabled, outside a level or in the shop, the name fades out; otherwise the held
            // head is read at most every 0.1 s.
            if (!Plugin.HeadNameEnabled.Value || !inLevel || inShop) hnHave = false;
            else if (Time.unscaledTime >= nextHnScan)
            {
                nextHnScan = Time.unscaledTime + 0.1f;
                try { ReadHeldHead(); }
                catch (Exception e) { hnHave = false; if (hnLogs++ < 8) Plugin.Log.LogWarning("[HeadName] failed: " + e.Message); }
            }

            hnAlpha = Mathf.MoveTowards(hnAlpha, hnHave ? 1f : 0f, dt / HpArtFadeTime);
            if (hnText == null && hnAlpha <= 0.01f) return;
            if (hnText == null)
            {
                hnText = NewText("HeadName", root);
                hnText.alignment = TextAlignmentOptions.Center;
                hnText.enableWordWrapping = false;
                if (fontAsset != null) hnText.font = fontAsset;
                hnText.fontStyle = FontStyles.Normal;
                hnText.outlineWidth = 0f;
            }
            // A label with no name known yet stays hidden even while alpha is above zero.
            bool show = hnAlpha > 0.01f && !string.IsNullOrEmpty(hnName);
            Show(hnText.gameObject, show);
            if (!show) return;

            string label = hnName.ToUpperInvariant();
            if (hnText.text != label) hnText.text = label;
            float fs = 54f * s;
            // Font size, outline and colour are only written when they change.
            if (Mathf.Abs(hnText.fontSize - fs) > 0.01f) hnText.fontSize = fs;
            if (hnText.outlineWidth != 0f) hnText.outlineWidth = 0f;
            Color tc = hnColor; tc.a = hnAlpha;
            if (hnText.color != tc) hnText.color = tc;
            float th = fs * 1.4f;
            // The box is 900 * s wide starting 450 * s left of centre, and its y is offset by half
            // the line height so the text is centred on 0.845 * H.
            Place(hnText.rectTransform, W / 2f - 450f * s, H * 0.845f - th / 2f, 900f * s, th);
        }

        private void ResetExtras()
        {
            // Clears the notices and cached references so they are looked up again, then resets
            // the heart state.
            notices.Clear();
            specListTr = null;
            blkHead = null;
            nextBlk = 0f;
            ResetHeart();
        }

        /// <summary>Picks the items on the lowest on-screen row and orders them from left to right.</summary>
        private static Transform[] SortedRow(List<Transform> items, out float rowH)
        {
            rowH = 0f;
            Vector3[] corners = new Vector3[4];
            // The first pass finds the lowest row centre in world y and the tallest item height.
            float rowY = float.MaxValue;
            foreach (Transform t in items)
            {
                RectTransform r = t as RectTransform;
                if (r == null) continue;
                r.GetWorldCorners(corners);
                float midY = (corners[0].y + corners[1].y) / 2f;
                if (midY < rowY) rowY = midY;
                rowH = Mathf.Max(rowH, Mathf.Abs(corners[1].y - corners[0].y));
            }
            List<Transform> sel = new List<Transform>();
            foreach (Transform t in items)
            {
                RectTransform r = t as RectTransform;
                if (r == null) continue;
                r.GetWorldCorners(corners);
                float midY = (corners[0].y + corners[1].y) / 2f;
                // Items whose centre lies within rowH * TokShatterTime of the lowest centre count
                // as the same row.
                if (midY - rowY < rowH * TokShatterTime) sel.Add(t);
            }
            // Sorting by world x puts the leftmost button first.
            sel.Sort((a, b) => a.position.x.CompareTo(b.position.x));
            return sel.ToArray();
        }

        /// <summary>
        /// Puts a REFRESH button on the server list page by cloning the rightmost button of the bottom row
        /// and centring the clone between the first and the last button of that row. The clone's localizers
        /// are removed so the new label is not overwritten, and its click handlers are replaced with a refresh.
        /// </summary>
        private void ScanServerList()
        {
            if (Time.unscaledTime < nextSrvScan) return;
            // Without a button the page is polled every 0.03 s so the button appears quickly; once
            // it exists, every 0.4 s.
            nextSrvScan = Time.unscaledTime + (srvBtn != null ? 0.4f : 0.03f);
            try
            {
                Type pageType = ReflectionUtil.GetTypeByName("MenuPageServerList");
                // Without the page type the next try waits one second.
                if (pageType == null) { nextSrvScan = Time.unscaledTime + 1f; return; }
                Component page = Object.FindObjectOfType(pageType) as Component;
                // When the page is gone or inactive the clone is destroyed and the references
                // cleared, so a fresh button is made the next time the page opens.
                if (page == null || !page.gameObject.activeInHierarchy)
                { if (srvBtn != null) Object.Destroy(srvBtn); srvBtn = null; srvBtnText = null; nextSrvScan = Time.unscaledTime + HpArtFadeTime; return; }
                if (!Plugin.RefreshButtonEnabled.Value) { if (srvBtn != null) Object.Destroy(srvBtn); srvBtn = null; return; }
                if (srvBtn != null)
                {
                    // Keeps the label in step with Localizer.Refresh() while the button exists.
                    if (srvBtnText != null && srvBtnText.text != Localizer.Refresh()) srvBtnText.text = Localizer.Refresh();
                    return;
                }

                List<Transform> items = new List<Transform>();
                Type btnType = ReflectionUtil.GetTypeByName("MenuButton");
                // MenuButton components are used first and plain UI Buttons only if none are
                // found; the clone is always left out by name.
                if (btnType != null)
                    foreach (Component c in page.GetComponentsInChildren(btnType, false))
                        if (c != null && c.gameObject.name != "RepoHudPlusRefresh") items.Add(c.transform);
                if (items.Count == 0)
                    foreach (Button b in page.GetComponentsInChildren<Button>(false))
                        if (b != null && b.gameObject.name != "RepoHudPlusRefresh") items.Add(b.transform);

                // Logs the page's buttons and declared methods once per session.
                if (!srvInfoLogged)
                {
                    srvInfoLogged = true;
                    List<string> btns = new List<string>();
                    foreach (Transform t in items)
                    {
                        List<string> kinds = new List<string>();
                        foreach (Component c in t.GetComponents<Component>()) if (c != null) kinds.Add(c.GetType().Name);
                        TMP_Text lbl = t.GetComponentInChildren<TMP_Text>(true);
                        btns.Add(t.name + " '" + (lbl != null ? lbl.GetParsedText() : "") + "' [" + string.Join(",", kinds) + "] at " + t.position.ToString("F2"));
                    }
                    Plugin.Log.LogInfo("[ServerList] page buttons: " + string.Join(" | ", btns));
                    List<string> methods = new List<string>();
                    foreach (MethodInfo m in pageType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!m.IsSpecialName) methods.Add(m.Name);
                    Plugin.Log.LogInfo("[ServerList] page methods: " + string.Join(", ", methods));
                }
                if (items.Count < 2) return;
                float rowH;
                Transform[] row = SortedRow(items, out rowH);
                if (row.Length < 2) return;
                // The leftmost and rightmost buttons of the bottom row are the anchors; the clone
                // is made from the rightmost.
                Transform refresh = row[0], update = row[row.Length - 1];

                // Cloning under the same parent keeps the original's look and layout context.
                GameObject go = Object.Instantiate(update.gameObject, update.parent);
                go.name = "RepoHudPlusRefresh";
                go.transform.position = (refresh.position + update.position) / 2f;
                go.transform.rotation = update.rotation;
                CenterBetween(go, refresh, update);

                // Localizers on the clone would write the old label back.
                foreach (Component c in go.GetComponentsInChildren<Component>(true))
                    if (c != null && c.GetType().Name.IndexOf("Localiz", StringComparison.OrdinalIgnoreCase) >= 0)
                        Object.Destroy(c);

                // Clicks on the clone call RefreshServerList instead of the action it was cloned
                // from.
                int wired = Rewire(go, () => RefreshServerList(page));

                srvBtnText = go.GetComponentInChildren<TMP_Text>(true);
                if (srvBtnText != null) srvBtnText.text = Localizer.Refresh();
                srvBtn = go;
                Plugin.Log.LogInfo("[ServerList] REFRESH button added between '" + refresh.name + "' and '" + update.name + "' (click handlers wired: " + wired + ")");
            }
            catch (Exception e)
            {
                // Marks the info as logged so the one-time dump is not tried again after a
                // failure.
                if (!srvInfoLogged) { srvInfoLogged = true; }
                Plugin.Log.LogWarning("[ServerList] button failed: " + e.Message);
            }
        }

        /// <summary>
        /// Refreshes the server list, at most once every 2.5 seconds: first by reopening the page, then
        /// through a known refresh method of the page, then through any parameterless page method whose
        /// name mentions refresh or reload, and otherwise by rejoining the lobby.
        /// </summary>
        private void RefreshServerList(Component page)
        {
            // The 2.5 s window starts before any attempt, so a failed refresh also blocks repeats.
            if (Time.unscaledTime < nextRefreshAllowed) return;
            nextRefreshAllowed = Time.unscaledTime + 2.5f;
            try
            {
                Type pageType = page.GetType();
                Plugin.Log.LogInfo("[ServerList] refresh clicked (" + PhotonState() + ")");
                if (TryReopenServerList()) return;

                // Known method names are tried in this order, and the first one found is invoked
                // with arguments from DefaultArgs.
                foreach (string name in new[] { "GetServerList", "RefreshList", "Refresh", "ButtonRefresh", "UpdateServerList", "ReloadList", "ServerListRefresh", "ButtonEventRefresh" })
                {
                    MethodInfo mi = FindPageMethod(pageType, name);
                    if (mi == null) continue;
                    mi.Invoke(page, DefaultArgs(mi));
                    Plugin.Log.LogInfo("[ServerList] refreshed with " + pageType.Name + "." + name + "(" + mi.GetParameters().Length + " parameter(s))");
                    StartCoroutine(LogServerListLater());
                    return;
                }

                foreach (MethodInfo mi in pageType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only parameterless void methods are invoked, so no guessed arguments are
                    // needed.
                    if (mi.IsSpecialName || mi.GetParameters().Length != 0 || mi.ReturnType != typeof(void)) continue;
                    string lower = mi.Name.ToLowerInvariant();
                    if (!lower.Contains("refresh") && !lower.Contains("reload")) continue;
                    mi.Invoke(page, null);
                    Plugin.Log.LogInfo("[ServerList] refreshed with " + pageType.Name + "." + mi.Name + "()");
                    StartCoroutine(LogServerListLater());
                    return;
                }

                // With no reopen and no refresh method, the lobby is rejoined instead.
                StartCoroutine(RejoinLobby());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[ServerList] refresh failed: " + (e.InnerException != null ? e.InnerException.Message : e.Message));
            }
        }

        /// <summary>
        /// Returns false with all bounds zero for a transform that is not a RectTransform.
        /// </summary>
        private static bool WorldBounds(Transform t, out float x0, out float x1, out float y0, out float y1)
        {
            x0 = x1 = y0 = y1 = 0;
            RectTransform r = t as RectTransform;
            if (r == null) return false;
            Vector3[] c = new Vector3[4];
            r.GetWorldCorners(c);
            // Corners 0 and 2 are opposite, and taking min and max keeps the bounds ordered even
            // when the rect is flipped.
            x0 = Mathf.Min(c[0].x, c[2].x); x1 = Mathf.Max(c[0].x, c[2].x);
            y0 = Mathf.Min(c[0].y, c[2].y); y1 = Mathf.Max(c[0].y, c[2].y);
            return true;
        }

        /// <summary>
        /// The game's onClick event is set in the prefab and replicated to an instantiated clone,
        /// so RemoveAllListeners alone lets the original action still run. The clone's event is
        /// also cleared and then the new action is listened to.
        /// Returns how many buttons and events were wired, so it can be checked in the log.
        /// </summary>
        private static int Rewire(GameObject go, UnityEngine.Events.UnityAction act)
        {
            int count = 0;
            foreach (Component c in go.GetComponents<Component>())
            {
                if (c == null) continue;
                // A Button is handled here and skipped in the field scan below, so it is counted
                // once.
                if (c is Button b) { Silence(b.onClick); b.onClick.AddListener(act); count++; }
                foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!typeof(UnityEngine.Events.UnityEventBase).IsAssignableFrom(f.FieldType) || c is Button) continue;
                    // Only parameterless UnityEvent fields whose names mention click, press or
                    // select are wired: "onSelect" matches, "onDeselect" does not.
                    if (f.GetValue(c) is UnityEngine.Events.UnityEvent ev && (f.Name.IndexOf("click", StringComparison.OrdinalIgnoreCase) >= 0 || f.Name.IndexOf("press", StringComparison.OrdinalIgnoreCase) >= 0 || (f.Name.IndexOf("select", StringComparison.OrdinalIgnoreCase) >= 0 && f.Name.IndexOf("deselect", StringComparison.OrdinalIgnoreCase) < 0)))
                    { Silence(ev); ev.AddListener(act); count++; }
                }
            }
            return count;
        }

        private static void Silence(UnityEngine.Events.UnityEvent ev)
        {
            // RemoveAllListeners clears only listeners added in code, so listeners set in the
            // editor are also turned off one by one.
            ev.RemoveAllListeners();
            for (int i = 0; i < ev.GetPersistentEventCount(); i++) ev.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
        }

    }
}
