/*
 * Drives several HUD overlays of the HudPlus behaviour: an enemy health and attack readout, the
 * name of a held death head in its owner's colour, the teammate being held for a heal, and a
 * REFRESH button cloned into the server-list menu page. Each overlay follows one pattern: a scan
 * throttled on unscaled time fills shared fields (enHave, hnName, healTarget, srvBtn), its
 * exceptions are caught and logged only a limited number of times, and a per-frame pass lays out
 * and fades the elements scaled by s against the screen size W by H. The head, heal and
 * server-list scans reach game types by name through ReflectionUtil. The server-list button is
 * built once per page visit: SortedRow picks the bottom button row, CenterBetween fits the clone
 * into it, and Rewire points its events at RefreshServerList.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        /// <summary>
        /// Builds one enemy-view label with enRt as its parent argument: left-aligned on its
        /// vertical middle, single line, the shared font when one is loaded, plain style and no
        /// outline.
        /// </summary>
        private TMPro.TextMeshProUGUI NewEnemyText(string name)
        {
            TMPro.TextMeshProUGUI t = NewText(name, enRt);
            t.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
            t.enableWordWrapping = false;
            if (fontAsset != null) t.font = fontAsset;
            t.fontStyle = TMPro.FontStyles.Normal;
            t.outlineWidth = 0f;
            return t;
        }

        private void UpdateEnemyView(float W, float H, float s)
        {
            // Capping dt at 0.05 means a long frame, such as a load hitch, advances the fade by at
            // most one 0.05 s step instead of jumping.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            if (Plugin.EnemyViewEnabled.Value)
            {
                InstallEnemyHooks();
                TickEnemyTracks(Time.unscaledTime);
            }

            // Turning the feature off, leaving the level or entering the shop clears enHave so the
            // view fades out; otherwise ReadEnemy runs at most once every 0.1 s.
            if (!Plugin.EnemyViewEnabled.Value || !inLevel || inShop) enHave = false;
            else if (Time.unscaledTime >= nextEnScan)
            {
                nextEnScan = Time.unscaledTime + 0.1f;
                try { ReadEnemy(); }
                catch (System.Exception ex)
                {
                    enHave = false;
                    // Post-increment: only the first six failures are logged, while enLogs keeps
                    // counting.
                    if (enLogs++ < 6) Plugin.Log.LogWarning("[EnemyView] failed: " + ex.Message);
                }
            }

            // A full fade in or out takes HpArtFadeTime seconds of unscaled time.
            enAlpha = Mathf.MoveTowards(enAlpha, enHave ? 1f : 0f, dt / HpArtFadeTime);
            // The view is built lazily on the first frame it has something to show, and after that
            // it is only hidden, never rebuilt.
            if (enRt == null && enAlpha <= 0.01f) return;
            if (enRt == null) BuildEnemyView();
            bool vis = enAlpha > 0.01f;
            Show(enRt.gameObject, vis);
            if (!vis) return;

            // Health fraction picks one of four sprites and colours: above 0.875 is stage 0, above
            // 0.625 stage 1, above 0.375 stage 2, else 3; for example 30/100 gives 0.3 and stage
            // 3. The sprite is swapped only when the stage changes.
            float frac = Mathf.Clamp01(enCur / enMax);
            int stage = frac > 0.875f ? 0 : frac > 0.625f ? 1 : frac > 0.375f ? 2 : 3;
            if (stage != enStage) { enStage = stage; enHpIcon.sprite = enSprites[stage]; }
            string hpStr = Mathf.RoundToInt(enCur) + "/" + Mathf.RoundToInt(enMax);
            if (hpStr != enHpLast)
            {
                enHpLast = hpStr;                           // the string is already built — compare it, not a rebuild
                enHpText.text = hpStr;
            }
            // With no attack value the ATK row is hidden and its text is left out of the width,
            // though atkStr is still refreshed.
            bool hasAtk = enAtk > 0f;
            string atkStr = Mathf.RoundToInt(enAtk).ToString();
            if (atkStr != enDmgLast) { enDmgLast = atkStr; enDmgText.text = atkStr; }

            // Reference sizes scaled by s; both rows start at startX, so the icons line up.
            // Example: s = 1, W = 1920, tw = 200 gives totalW = 316 and startX = 802.
            float size = 103f * s, fs = 85f * s, gap = 13f * s;
            enHpText.fontSize = fs;
            enDmgText.fontSize = fs;
            float tw = Mathf.Max(enHpText.preferredWidth, hasAtk ? enDmgText.preferredWidth : 0f);
            float totalW = size + gap + tw;
            float startX = W / 2f - totalW / 2f;

            // The name row needs enSpec and a non-empty enNameStr; until enSpec is set,
            // ScanEnemyName is called on every visible frame.
            if (!enSpec) ScanEnemyName(W, H);
            bool showName = enSpec && !string.IsNullOrEmpty(enNameStr);
            if (showName)
            {
                // Example with s = 1 and H = 1080: ny = 972 and nfs = 64, so enNameTop = 936.8,
                // which then places hpY at 936.8 - 10 - 51.5 = 875.3 and atkY at 761.3.
                float nfs = 64f * s;
                float ny = H * 0.9f;
                if (enNameStr != enNameLast) { enNameLast = enNameStr; enNameText.text = enNameStr; }
                enNameText.fontSize = nfs;
                enNameText.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                enNameText.rectTransform.sizeDelta = new Vector2(W * 0.7f, nfs * 1.4f);
                enNameText.rectTransform.anchoredPosition = new Vector2(W / 2f, -ny);
                Color nc = EnTextCols[0];
                nc.a = enAlpha;
                enNameText.color = nc;
                enNameTop = ny - nfs * 0.55f;
            }
            Show(enNameText.gameObject, showName);
            // HP sits under the name when there is one, ATK 114 px below HP.
            float hpY = (!float.IsNaN(enNameTop) ? enNameTop - 10f * s - size / 2f : H * 0.76f);
            float atkY = hpY - 114f * s;
            // Shake for 0.3 s after a hit.
            float hit = Mathf.Clamp01((enHitAt + EnHitTime - Time.unscaledTime) / EnHitTime);
            // Sampling the Perlin noise along different axes keeps the x and y jitter independent;
            // (noise - 0.5) * 2 maps it to about -1..1 before scaling by 5 s pixels.
            float t2 = Time.unscaledTime * 55f;
            float dx2 = (Mathf.PerlinNoise(t2, 0.4f) - 0.5f) * 2f * 5f * s * hit;
            // This offset is added to the vertical position.
            float dy2 = (Mathf.PerlinNoise(0.6f, t2) - 0.5f) * 2f * 5f * s * hit;

            enHpIconRt.sizeDelta = new Vector2(size, size);
            // Only the HP row shakes; the ATK row below gets the pop scale instead.
            enHpIconRt.anchoredPosition = new Vector2(startX + size / 2f + dx2, -hpY + dy2);
            enHpText.rectTransform.sizeDelta = new Vector2(tw + 40f * s, size);
            enHpText.rectTransform.pivot = new Vector2(0f, 0.5f);
            enHpText.rectTransform.anchoredPosition = new Vector2(startX + size + gap + dx2, -hpY + dy2);
            // The text takes the stage colour, while the icon stays white and shares only the fade
            // alpha.
            Color tc = EnTextCols[stage];
            tc.a = enAlpha;
            enHpText.color = tc;
            Color full = Color.white;
            full.a = enAlpha;
            enHpIcon.color = full;

            Show(enDmgIconRt.gameObject, hasAtk);
            Show(enDmgText.gameObject, hasAtk);
            if (hasAtk)
            {
                float pop = 1f + 0.25f * hit;      // 1.25x pop on each new hit
                enDmgIconRt.sizeDelta = new Vector2(size, size);
                enDmgIconRt.anchoredPosition = new Vector2(startX + size / 2f, -atkY);
                // The text pivot is at its left edge, so the pop scales it rightward and away from
                // the icon.
                enDmgIconRt.localScale = new Vector3(pop, pop, 1f);
                enDmgText.rectTransform.sizeDelta = new Vector2(tw + 40f * s, size);
                enDmgText.rectTransform.pivot = new Vector2(0f, 0.5f);
                enDmgText.rectTransform.anchoredPosition = new Vector2(startX + size + gap, -atkY);
                enDmgText.rectTransform.localScale = new Vector3(pop, pop, 1f);
                Color ec = EnDmgCol;
                ec.a = enAlpha;
                enDmgText.color = ec;
                enDmgIcon.color = full;
            }

        }

        /// <summary>
        /// Holding a head: reads the owner's name and colour (dumping the types once for
        /// the log) and sets hnHave.
        /// </summary>
        private void ReadHeldHead()
        {
            // Cleared first, so every early return below leaves hnHave false.
            hnHave = false;
            // The game's own grabber — yours and nobody else's.
            object grab = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PhysGrabber"), "instance");
            // Continues only when the local grabber exists and its grabbed field is a boolean
            // true.
            if (!ReflectionUtil.Alive(grab) || !(ReflectionUtil.Get(grab, "grabbed") is bool b && b)) return;
            Component held = ReflectionUtil.Get(grab, "grabbedPhysGrabObject") as Component;
            Type dh = ReflectionUtil.GetTypeByName("PlayerDeathHead");
            if (held == null || dh == null) return;
            // Looks upward from the grabbed object, including inactive parents, for the death-head
            // component, then on the object itself.
            Component h = held.GetComponentInParent(dh, true) ?? held.GetComponent(dh);
            if (h == null) return;
            // The type dump goes to the log once per session.
            if (!hnDumped)
            {
                hnDumped = true;
                ReflectionUtil.Dump("PlayerDeathHead", "avatar", "player", "color", "mesh", "render");
                ReflectionUtil.Dump("PlayerAvatarVisuals", "color");
            }
            // playerAvatar, avatar and player are passed as candidate member names for the head's
            // owner.
            object av = ReflectionUtil.Get(h, "playerAvatar", "avatar", "player");
            if (!ReflectionUtil.Alive(av)) return;
            // A null name becomes empty and ends the read with hnHave false.
            string name = (ReflectionUtil.Get(av, "playerName") ?? "").ToString().Trim();
            if (name.Length == 0) return;
            int id = h.GetInstanceID();
            // The colour is read again only when the head instance or the name changes, so the
            // renderer scan does not repeat every 0.1 s.
            if (id != hnId || name != hnName)
            {
                hnId = id; hnName = name;
                hnColor = ReadHeadColor(h, av, out string src);
                // hnLogs is shared with the failure warnings in UpdateHeadName, so together they
                // log at most eight lines.
                if (hnLogs++ < 8)
                    Plugin.Log.LogInfo("[HeadName] holding the head of " + name
                        + ": colour " + ColorUtility.ToHtmlStringRGB(hnColor) + " (" + src + ")");
            }
            hnHave = true;
        }

        /// <summary>The player's own colour (their avatar visuals), else the head's most
        /// saturated material, else white — always lifted to readable.</summary>
        private static Color ReadHeadColor(Component head, object av, out string src)
        {
            src = "none, white";
            object vis = ReflectionUtil.Get(av, "playerAvatarVisuals");
            object col = ReflectionUtil.Alive(vis) ? ReflectionUtil.Get(vis, "color", "playerColor", "avatarColor", "bodyColor") : null;
            if (col == null) col = ReflectionUtil.Get(av, "playerColor", "avatarColor", "color");
            // The player colour is accepted only when it is visible and not near black, meaning
            // alpha above 0.01 and r + g + b above 0.05.
            if (col is Color pc && pc.a > 0.01f && pc.r + pc.g + pc.b > 0.05f)
            { src = "player colour"; return Brighten(pc); }
            // Fallback: the material colour with the largest saturation × value × alpha wins.
            // Since bestS starts at 0, greys never win and white remains; for example, red
            // (1,0,0,1) scores 1 while a grey scores 0.
            Color best = Color.white; float bestS = 0f;
            foreach (Renderer r in head.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                if (r.GetType().Name == "ParticleSystemRenderer") continue;   // glitter is not the player
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    foreach (string p in new[] { "_Color", "_BaseColor", "_AlbedoColor", "_MainColor" })
                    {
                        if (!m.HasProperty(p)) continue;
                        Color c = m.GetColor(p);
                        Color.RGBToHSV(c, out _, out float sat, out float val);
                        float w = sat * val * c.a;
                        if (w > bestS) { bestS = w; best = c; src = "head material " + m.name; }
                    }
                }
            }
            return Brighten(best);
        }

        /// <summary>Keeps hue and saturation, raises the value to at least 0.8 and makes
        /// the colour opaque.</summary>
        private static Color Brighten(Color c)
        {
            // Example: dark blue (0, 0, 0.4) has value 0.4, which is raised to 0.8, giving (0, 0,
            // 0.8); colours already at 0.8 or brighter keep their value.
            Color.RGBToHSV(c, out float h, out float sat, out float v);
            Color o = Color.HSVToRGB(h, sat, Mathf.Max(v, 0.8f));
            o.a = 1f;
            return o;
        }

        /// <summary>The name of the head you hold, large and in the player's colour,
        /// placed above your health.</summary>
        private void UpdateHeadName(float W, float H, float s)
        {
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // Same throttled-scan and fade pattern as the enemy view, at most every 0.1 s.
            if (!Plugin.HeadNameEnabled.Value || !inLevel || inShop) hnHave = false;
            else if (Time.unscaledTime >= nextHnScan)
            {
                nextHnScan = Time.unscaledTime + 0.1f;
                try { ReadHeldHead(); }
                catch (Exception ex)
                {
                    hnHave = false;
                    if (hnLogs++ < 8) Plugin.Log.LogWarning("[HeadName] failed: " + ex.Message);
                }
            }
            hnAlpha = Mathf.MoveTowards(hnAlpha, hnHave ? 1f : 0f, dt / HpArtFadeTime);
            if (hnText == null && hnAlpha <= 0.01f) return;
            // Created lazily under root, the first time there is something to fade in.
            if (hnText == null)
            {
                hnText = NewText("HeadName", root);
                hnText.alignment = TextAlignmentOptions.Center;
                hnText.enableWordWrapping = false;
                if (fontAsset != null) hnText.font = fontAsset;
                // Never bold, never an outline.
                hnText.fontStyle = FontStyles.Normal;
                hnText.outlineWidth = 0f;
            }
            // The label stays hidden while fading with an empty name, so a blank box never
            // appears.
            bool show = hnAlpha > 0.01f && !string.IsNullOrEmpty(hnName);
            Show(hnText.gameObject, show);
            if (!show) return;
            string label = hnName.ToUpperInvariant();
            // Each property is written only when it differs, so TextMeshPro does not rebuild its
            // mesh every frame.
            if (hnText.text != label) hnText.text = label;
            float fs = 72f * s;
            if (Mathf.Abs(hnText.fontSize - fs) > 0.01f) hnText.fontSize = fs;
            if (hnText.outlineWidth != 0f) hnText.outlineWidth = 0f;
            Color hc = hnColor;
            hc.a = hnAlpha;
            if (hnText.color != hc) hnText.color = hc;
            // A box 1200 s wide and 1.4 font sizes tall, centred horizontally with its centre at
            // 0.845 H. Example: s = 1, W = 1920, H = 1080 gives x = 360 and nh = 100.8, so y =
            // 862.2.
            float nh = fs * 1.4f;
            Place(hnText.rectTransform, W / 2f - 600f * s,
                  H * 0.845f - nh / 2f, 1200f * s, nh);
        }

        /// <summary>The teammate whose back you are holding for a heal, rescanned every
        /// 0.1 s; null when there is none.</summary>
        private object HealGrabPlayer()
        {
            // Between scans the cached target is returned; the Alive check below still drops a
            // target destroyed in the meantime.
            if (Time.unscaledTime >= nextHealScan)
            {
                nextHealScan = Time.unscaledTime + 0.1f;
                try { healTarget = FindHealGrab(); }
                catch (Exception ex)
                {
                    healTarget = null;
                    // Failure warnings stop after three, but healLogs also gates the miss logging
                    // in FindHealGrab, so failures use up that allowance as well.
                    if (healLogs++ < 3) Plugin.Log.LogWarning("[HealView] failed: " + ex.Message);
                }
            }
            if (!ReflectionUtil.Alive(healTarget)) return null;
            return healTarget;
        }

        private object FindHealGrab()
        {
            object grab = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PhysGrabber"), "instance");
            if (!ReflectionUtil.Alive(grab) || !(ReflectionUtil.Get(grab, "grabbed") is bool b && b))
            {
                healSig = null;
                return null;
            }
            if (!healInfoDone)
            {
                healInfoDone = true;
                ReflectionUtil.Dump("PlayerHealthGrab", "grab", "heal", "player", "static", "phys");
            }
            // Both the static and the physics grab slots are checked, since a back can be either
            // kind.
            Component stat = ReflectionUtil.Get(grab, "grabbedStaticGrabObject") as Component;
            Component phys = ReflectionUtil.Get(grab, "grabbedPhysGrabObject") as Component;
            if (stat == null && phys == null) return null;
            Type pt = ReflectionUtil.GetTypeByName("PlayerAvatar");
            if (pt == null) return null;
            // The local avatar is read so it can be skipped, and FindObjectsOfType runs on every
            // scan while something is held.
            object me = ReflectionUtil.Get(pt, "instance");
            foreach (UnityEngine.Object o in FindObjectsOfType(pt))
            {
                if (o == null) continue;
                if (ReflectionUtil.Alive(me) && o.Equals(me)) continue;   // not your own back
                Component hg = ReflectionUtil.Get(o, "healthGrab") as Component;
                Component pc = o as Component;
                if (hg == null || pc == null) continue;
                foreach (Component c in new[] { stat, phys })
                {
                    if (c == null) continue;
                    // It counts as a hit when the grabbed object is the health grab or lies inside
                    // it, or when the health grab lies inside the grabbed object, provided that
                    // object is neither the player's root nor an ancestor of it, so holding a
                    // whole body does not count.
                    bool hit = c.transform == hg.transform || c.transform.IsChildOf(hg.transform)
                        || (hg.transform.IsChildOf(c.transform) && c.transform != pc.transform && !pc.transform.IsChildOf(c.transform));
                    if (!hit) continue;
                    // The signature makes each new target log once, not on every 0.1 s scan.
                    string sig = "hit|" + o.GetInstanceID();
                    if (sig != healSig)
                    {
                        healSig = sig;
                        Plugin.Log.LogInfo("[HealView] holding the back of " + (ReflectionUtil.Get(o, "playerName") ?? "?")
                            + " (" + PathOf(c.transform) + ")");
                    }
                    return o;
                }
            }
            // A miss logs once per distinct pair of held objects, and only while healLogs is below
            // 8.
            string miss = "miss|" + (stat != null ? stat.GetInstanceID() : 0) + "|" + (phys != null ? phys.GetInstanceID() : 0);
            if (miss != healSig && healLogs < 8)
            {
                healSig = miss;
                healLogs++;
                Plugin.Log.LogInfo("[HealView] holding (not a teammate's back): static="
                    + (stat != null ? PathOf(stat.transform) : "-")
                    + " phys=" + (phys != null ? PathOf(phys.transform) : "-"));
            }
            return null;
        }

        /// <summary>
        /// Drops cached references and queued notices, so they are found or built again from
        /// scratch.
        /// </summary>
        private void ResetExtras()
        {
            notices.Clear();
            specListTr = null;
            blkHead = null;
            nextBlk = 0f;
            ResetHeart();
        }

        /// <summary>The lowest row of the given rect transforms, left to right; rowH is
        /// the tallest item's height.</summary>
        private static Transform[] SortedRow(List<Transform> items, out float rowH)
        {
            // Two passes: the first finds the lowest vertical midpoint in world space and the
            // tallest item; the second keeps items whose midpoint lies within 0.8 row heights of
            // that lowest one. With an empty list, the result is empty and rowH is 0.
            rowH = 0f;
            Vector3[] corners = new Vector3[4];
            float lowest = float.MaxValue;
            foreach (Transform t in items)
            {
                RectTransform rt = t as RectTransform;
                if (rt == null) continue;
                rt.GetWorldCorners(corners);
                float mid = (corners[0].y + corners[1].y) / 2f;
                if (mid < lowest) lowest = mid;
                rowH = Mathf.Max(rowH, Mathf.Abs(corners[1].y - corners[0].y));
            }
            List<Transform> row = new List<Transform>();
            foreach (Transform t in items)
            {
                RectTransform rt = t as RectTransform;
                if (rt == null) continue;
                rt.GetWorldCorners(corners);
                // Example: midpoints at 100, 100 and 300 with rowH 60 keep the first two (0 < 48)
                // and drop the third (200 ≥ 48).
                if ((corners[0].y + corners[1].y) / 2f - lowest < rowH * 0.8f) row.Add(t);
            }
            // The row is sorted by world x, so the first and last entries are its outer buttons.
            row.Sort((a, b) => a.position.x.CompareTo(b.position.x));
            return row.ToArray();
        }

        /// <summary>
        /// Server list REFRESH button: a copy of one of the page's own buttons, placed
        /// between the outer two of its bottom row, so the artwork, sound and size are
        /// the game's own.
        /// </summary>
        private void ScanServerList()
        {
            if (Time.unscaledTime < nextSrvScan) return;
            // While the button is missing the page is polled every 0.03 s so it appears promptly;
            // once it is built, every 0.4 s.
            nextSrvScan = Time.unscaledTime + (srvBtn != null ? 0.4f : 0.03f);
            try
            {
                Type pt = ReflectionUtil.GetTypeByName("MenuPageServerList");
                // If the page type is not loaded, the next attempt waits a full second.
                if (pt == null) { nextSrvScan = Time.unscaledTime + 1f; return; }
                Component page = FindObjectOfType(pt) as Component;
                // The copy is destroyed while the page is not shown, so the next visit builds the
                // button again.
                if (page == null || !page.gameObject.activeInHierarchy) { if (srvBtn != null) Destroy(srvBtn); srvBtn = null; srvBtnText = null; nextSrvScan = Time.unscaledTime + 0.15f; return; }
                // A disabled option removes an existing copy on the next scan.
                if (!Plugin.RefreshButtonEnabled.Value)
                {
                    if (srvBtn != null) Destroy(srvBtn);
                    srvBtn = null;
                    return;
                }

                if (srvBtn != null)
                {
                    // Only the label is kept in line with Loc.Refresh; nothing else is checked
                    // once the button exists.
                    if (srvBtnText != null && srvBtnText.text != Loc.Refresh()) srvBtnText.text = Loc.Refresh();
                    return;   // built once per page visit
                }

                // The page's own buttons: the game's MenuButton components, found by
                // type. Fall back to any Button on the page.
                List<Transform> found = new List<Transform>();
                // Our own clone is excluded by name so it is never counted as one of the page's
                // buttons.
                Type mt = ReflectionUtil.GetTypeByName("MenuButton");
                if (mt != null)
                    foreach (Component c in page.GetComponentsInChildren(mt, false))
                        if (c != null && c.gameObject.name != "RepoHudPlusRefresh") found.Add(c.transform);
                if (found.Count == 0)
                    foreach (Button b in page.GetComponentsInChildren<Button>(false))
                        if (b != null && b.gameObject.name != "RepoHudPlusRefresh") found.Add(b.transform);
                // The button and method dump runs once per session, since srvInfoLogged is never
                // reset here.
                if (!srvInfoLogged)
                {
                    srvInfoLogged = true;
                    List<string> all = new List<string>();
                    foreach (Transform t in found)
                    {
                        List<string> parts = new List<string>();
                        foreach (Component c in t.GetComponents<Component>())
                            if (c != null) parts.Add(c.GetType().Name);
                        TMP_Text cap = t.GetComponentInChildren<TMP_Text>(true);
                        all.Add(t.name + " '" + (cap != null ? cap.GetParsedText() : "") + "' [" + string.Join(",", parts) + "] at " + t.position.ToString("F2"));
                    }
                    Plugin.Log.LogInfo("[ServerList] page buttons: " + string.Join(" | ", all));
                    List<string> meths = new List<string>();
                    foreach (MethodInfo m in pt.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!m.IsSpecialName) meths.Add(m.Name);
                    Plugin.Log.LogInfo("[ServerList] page methods: " + string.Join(", ", meths));
                }
                // At least two buttons are needed to have a gap between them.
                if (found.Count < 2) return;

                // The lowest row, left to right; the copy goes between its outer two.
                float rowH;
                Transform[] row = SortedRow(found, out rowH);
                if (row.Length < 2) return;
                Transform left = row[0], right = row[row.Length - 1];
                // The clone of the right-hand button goes under the same parent, keeping that
                // button's artwork and components; the midpoint placement is then refined by
                // CenterBetween.
                GameObject go = Instantiate(right.gameObject, right.parent);
                go.name = "RepoHudPlusRefresh";
                go.transform.position = (left.position + right.position) / 2f;
                go.transform.rotation = right.rotation;
                CenterBetween(go, left, right);

                // Strip the copy's localisation so the label stays ours.
                foreach (Component c in go.GetComponentsInChildren<Component>(true))
                    if (c != null && c.GetType().Name.IndexOf("Localiz", StringComparison.OrdinalIgnoreCase) >= 0)
                        Destroy(c);

                // Every click event of the copy runs our refresh and nothing else.
                int wired = Rewire(go, (UnityAction)(() => RefreshServerList(page)));

                // The first text in the clone, including inactive ones, becomes the label.
                srvBtnText = go.GetComponentInChildren<TMP_Text>(true);
                if (srvBtnText != null) srvBtnText.text = Loc.Refresh();
                srvBtn = go;

                Plugin.Log.LogInfo("[ServerList] REFRESH button added between '" + left.name
                    + "' and '" + right.name + "' (click handlers wired: " + wired + ")");
            }
            catch (Exception ex)
            {
                // The throttle was already advanced, so a failed build is retried on the next
                // interval and warns every time.
                if (!srvInfoLogged) { srvInfoLogged = true; }
                Plugin.Log.LogWarning("[ServerList] button failed: " + ex.Message);
            }
        }

        /// <summary>Points every click, press and select event of the copy (and
        /// Button.onClick) at our action, silencing what was there. Returns how many
        /// events were wired.</summary>
        private static int Rewire(GameObject go, UnityAction act)
        {
            // Only the components on the clone's root object are examined, not those on its
            // children.
            int wired = 0;
            foreach (Component c in go.GetComponents<Component>())
            {
                if (c == null) continue;
                // Button.onClick is handled here, and the field loop below skips Buttons so it is
                // not wired twice.
                if (c is Button b) { Silence(b.onClick); b.onClick.AddListener(act); wired++; }
                // GetFields on the runtime type with these flags does not return private fields
                // declared in base classes.
                FieldInfo[] fs = c.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (FieldInfo f in fs)
                {
                    // Only plain UnityEvent fields are taken: a generic UnityEvent<T> fails the
                    // "as UnityEvent" cast and is left alone. The field name must also contain
                    // click, press or select (but not deselect), in any case.
                    if (!typeof(UnityEventBase).IsAssignableFrom(f.FieldType)) continue;
                    if (c is Button) continue;
                    UnityEvent ev = f.GetValue(c) as UnityEvent;
                    // Example: onClick, onPressed and onSelect are wired, while onDeselect and
                    // onHover are not.
                    if (ev != null && (f.Name.IndexOf("click", StringComparison.OrdinalIgnoreCase) >= 0
                        || f.Name.IndexOf("press", StringComparison.OrdinalIgnoreCase) >= 0
                        || (f.Name.IndexOf("select", StringComparison.OrdinalIgnoreCase) >= 0
                            && f.Name.IndexOf("deselect", StringComparison.OrdinalIgnoreCase) < 0)))
                    { Silence(ev); ev.AddListener(act); wired++; }
                }
            }
            return wired;
        }

        /// <summary>Removes the runtime listeners and switches every persistent listener
        /// off, so the event fires nothing until new listeners are added.</summary>
        private static void Silence(UnityEvent ev)
        {
            // RemoveAllListeners removes only listeners added at runtime, so persistent ones set
            // in the inspector are switched off one by one.
            ev.RemoveAllListeners();
            for (int i = 0; i < ev.GetPersistentEventCount(); i++) ev.SetPersistentListenerState(i, UnityEventCallState.Off);
        }

        /// <summary>Refreshes the room list: reopens the page if possible, else calls a
        /// refresh method of the page, else rejoins the lobby.</summary>
        private void RefreshServerList(Component page)
        {
            // The 2.5 s cooldown is set before trying, so repeated clicks and failed attempts both
            // wait it out.
            if (Time.unscaledTime < nextRefreshAllowed) return;
            nextRefreshAllowed = Time.unscaledTime + 2.5f;
            try
            {
                Type pt = page.GetType();
                Plugin.Log.LogInfo("[ServerList] refresh clicked (" + PhotonState() + ")");
                // The fallbacks run in order: reopen the page, then a known method name, then any
                // refresh-like method, then a lobby rejoin.
                if (TryReopenServerList()) return;
                foreach (string name in new[] { "GetServerList", "RefreshList", "Refresh", "ButtonRefresh", "UpdateServerList", "ReloadList", "ServerListRefresh", "ButtonEventRefresh" })
                {
                    MethodInfo m = FindPageMethod(pt, name);
                    if (m == null) continue;
                    // DefaultArgs provides the arguments for whatever parameters the matched
                    // method has.
                    m.Invoke(page, DefaultArgs(m));
                    Plugin.Log.LogInfo("[ServerList] refreshed with " + pt.Name + "." + name + "(" + m.GetParameters().Length + " parameter(s))");
                    StartCoroutine(LogServerListLater());
                    return;
                }
                // Next, any parameterless void method declared on the page type whose name
                // contains refresh or reload, ignoring case.
                foreach (MethodInfo m in pt.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.IsSpecialName || m.GetParameters().Length != 0 || m.ReturnType != typeof(void)) continue;
                    string lower = m.Name.ToLowerInvariant();
                    if (lower.Contains("refresh") || lower.Contains("reload"))
                    {
                        m.Invoke(page, null);
                        Plugin.Log.LogInfo("[ServerList] refreshed with " + pt.Name + "." + m.Name + "()");
                        StartCoroutine(LogServerListLater());
                        return;
                    }
                }
                StartCoroutine(RejoinLobby());
            }
            catch (Exception ex)
            {
                // Reflection wraps the target's exception in a TargetInvocationException, so the
                // inner message is the useful one.
                Plugin.Log.LogWarning("[ServerList] refresh failed: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
            }
        }

        /// <summary>
        /// Centres the clone in the gap between two buttons, shrinking it first when it is wider than the gap.
        /// Both scale axes are kept equal, so the label is not deformed.
        /// </summary>
        private static void CenterBetween(GameObject go, Transform left, Transform right)
        {
            // If any of the three is not a RectTransform, the clone stays at its midpoint
            // placement.
            if (!WorldBounds(left, out _, out float lx1, out float lb, out float lt)) return;
            if (!WorldBounds(right, out float rx0, out _, out float rb2, out float rt2)) return;
            if (!WorldBounds(go.transform, out float x0, out float x1, out float bb, out float bt)) return;
            // gap is the space from the left button's right edge to the right button's left edge.
            // Example: gap 200 and clone width 250; since 250 > 192, scale = 0.768.
            float gap = rx0 - lx1, bw = x1 - x0;
            float scale = 1f;
            // 0.96 leaves a small margin for the button's visual padding.
            if (gap > 0 && bw > gap * 0.96f) { scale = gap * 0.96f / bw; go.transform.localScale *= scale; WorldBounds(go.transform, out x0, out x1, out bb, out bt); }
            float dx = (lx1 + rx0) / 2f - (x0 + x1) / 2f;
            // Vertically the clone is centred on the average of the two buttons' centres, which
            // evens out any small height mismatch.
            float dy = ((lb + lt) / 2f + (rb2 + rt2) / 2f) / 2f - (bb + bt) / 2f;
            go.transform.position += new Vector3(dx, dy, 0f);
            Plugin.Log.LogInfo("[ServerList] button centred: gap " + gap.ToString("F1") + ", button width " + bw.ToString("F1") + (scale < 1f ? " (shrunk to x" + scale.ToString("F2") + ")" : "") + ", moved " + dx.ToString("F1") + "," + dy.ToString("F1"));
        }

        /// <summary>World-space bounds of a rect transform; false for any other transform.</summary>
        private static bool WorldBounds(Transform t, out float x0, out float x1, out float y0, out float y1)
        {
            // When the transform is not a RectTransform, the outputs are still assigned as zeros.
            x0 = x1 = y0 = y1 = 0f;
            RectTransform rt = t as RectTransform;
            if (rt == null) return false;
            Vector3[] c = new Vector3[4];
            rt.GetWorldCorners(c);
            // Corners 0 and 2 are opposite corners, so the min and max give correct bounds even
            // under rotation or negative scale.
            x0 = Mathf.Min(c[0].x, c[2].x);
            x1 = Mathf.Max(c[0].x, c[2].x);
            y0 = Mathf.Min(c[0].y, c[2].y);
            y1 = Mathf.Max(c[0].y, c[2].y);
            return true;
        }
    }
}
