using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        // ---- in-game pause menu info ---------------------------------
        // Three lines the game has no room for: player count, room name,
        // deaths this run. They hang off the current pause page and are
        // sized from the height of the canvas it is drawn on.

        // A self-destruct only counts as one while the pause menu page was
        // seen this recently.
        const float MenuRecentSeconds = 2.5f;

        /// <summary>
        /// This counts local deaths, skipping self-destructs and arena deaths, and resets on lobby
        /// menu entry or arena game over.
        /// </summary>
        void ScanDeaths()
        {
            // unscaledTime keeps the 0.25 s scan going while timeScale is 0.
            if (Time.unscaledTime < nextDeathScan) return;
            nextDeathScan = Time.unscaledTime + .25f;

            InstallSuicideHooks();
            try
            {
                Type pt = ReflectionUtil.GetTypeByName("Photon.Pun.PhotonNetwork") ?? ReflectionUtil.GetTypeByName("PhotonNetwork");
                object room = pt != null ? ReflectionUtil.Get(pt, "CurrentRoom") : null;
                // Leaving the room drops the count and all recorded states. The lobby flag is
                // cleared, so the next lobby menu resets again.
                if (room == null) { runDeaths = 0; deadSeen.Clear(); deathsLobbyMenuLast = false; return; }

                bool lobbyMenu = SemiBool("RunIsLobbyMenu");
                bool arena = DetectArena();
                // Going back to the lobby menu, or a game over in the arena, begins a
                // fresh count.
                if ((lobbyMenu && !deathsLobbyMenuLast) || (arena && !deathsArenaLast))
                {
                    if (runDeaths != 0)
                        Plugin.Log.LogInfo("[MenuInfo] " + (arena && !deathsArenaLast
                            ? "game over (arena)" : "back in the lobby menu")
                            + ": the death count starts again from 0 (was " + runDeaths + ")");
                    runDeaths = 0; deadSeen.Clear();
                }
                // These are stored after the check, so the reset fires once when the menu or arena
                // begins, not on every scan while it lasts.
                deathsLobbyMenuLast = lobbyMenu;
                deathsArenaLast = arena;

                Type avatarType = ReflectionUtil.GetTypeByName("PlayerAvatar");
                if (avatarType == null) return;

                HashSet<int> seen = new HashSet<int>();
                object myAvatar = ReflectionUtil.Get(avatarType, "instance");
                // FindObjectsOfType lists every avatar in the scene, not just this client's
                // (instance is the local one): left it, a remote player dying would cost
                // this player a point.
                foreach (UnityEngine.Object o in FindObjectsOfType(avatarType))
                {
                    // Without a live local avatar nothing is recorded, so the pruning below
                    // empties deadSeen.
                    if (o == null || !ReflectionUtil.Alive(myAvatar)) continue;
                    if (!ReferenceEquals(o, myAvatar) && !o.Equals(myAvatar)) continue;
                    int id = o.GetInstanceID();
                    seen.Add(id);

                    bool dead;
                    // deadSet (or isDead) first; playerHealth is the fallback.
                    object ds = ReflectionUtil.Get(o, "deadSet", "isDead");
                    if (ds is bool b) dead = b;
                    else
                    {
                        float cur = ReflectionUtil.Float(ReflectionUtil.Get(o, "playerHealth"), "health");
                        // A NaN health means unknown and is read as alive.
                        dead = !float.IsNaN(cur) && cur <= 0f;
                    }

                    bool prev;
                    // A death counts only on a change from a recorded alive state. An avatar's
                    // first scan only records its state, so one already dead when first seen is
                    // never counted.
                    if (deadSeen.TryGetValue(id, out prev) && !prev && dead)
                    {
                        // Just died. A death shortly after the menu's self-destruct method
                        // ran, or while the pause menu page was recent, is a self-destruct.
                        float now = Time.unscaledTime;
                        float menuAge = now - menuAnyPageAt, suicideAge = now - suicideStamp;
                        // There are two windows: 6 s after the self-destruct method ran, or 2.5 s
                        // after a pause page was seen. Either one makes the death a self-destruct.
                        bool self = suicideAge < 6f || menuAge < MenuRecentSeconds;
                        // Ages over 90 s are only worded differently in the log and don't affect
                        // counting.
                        string why = " (pause menu " + (menuAge > 90f ? "not open" : menuAge.ToString("F1") + " s ago")
                            + ", menu self-destruct method " + (suicideAge > 90f ? "not called" : suicideAge.ToString("F1") + " s ago") + ")";
                        // Arena is tested first, so an arena death is never counted, self-destruct
                        // or not.
                        if (arena) Plugin.Log.LogInfo("[MenuInfo] death in the arena: not counted" + why);
                        else if (self) Plugin.Log.LogInfo("[MenuInfo] self-destruct: not counted, still " + runDeaths + why);
                        else
                        {
                            runDeaths++;
                            Plugin.Log.LogInfo("[MenuInfo] death " + runDeaths + ": "
                                + (ReflectionUtil.Get(o, "playerName") ?? "?") + why);
                        }
                    }
                    deadSeen[id] = dead;
                }
                List<int> gone = null;
                // The stale ids are collected first because removing from the dictionary while
                // enumerating its Keys throws.
                foreach (int k in deadSeen.Keys) if (!seen.Contains(k)) (gone ??= new List<int>()).Add(k);
                if (gone != null) foreach (int k in gone) deadSeen.Remove(k);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MenuInfo] death scan failed: " + e.Message); }
        }

        // Logs why the block is hidden, once per new reason.
        void MenuWhy(string why)
        {
            if (why != menuWhyLogged) { menuWhyLogged = why; Plugin.Log.LogInfo("[MenuInfo] not shown: " + why); }
        }

        void HideMenuInfo()
        {
            if (menuWrap != null && menuWrap.gameObject.activeSelf) menuWrap.gameObject.SetActive(false);
        }

        /// <summary>
        /// This runs every call. The lines refresh at most every 0.25 s unless the page changes.
        /// </summary>
        void UpdateMenuInfo()
        {
            // Deaths are scanned even when the block is disabled or hidden, so the count stays
            // current.
            ScanDeaths();
            try
            {
                Component page = null;
                if (Plugin.MenuInfoEnabled.Value)
                {
                    object menuManager = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("MenuManager"), "instance");
                    if (ReflectionUtil.Alive(menuManager)) page = ReflectionUtil.Get(menuManager, "currentMenuPage") as Component;
                }
                if (page == null)
                {
                    // Clearing this makes the next page count as fresh.
                    menuLastPage = null;
                    HideMenuInfo();
                    return;
                }
                // Remember when a pause page was last seen; ScanDeaths uses it to tell a
                // self-destruct from a death.
                string gname = page.gameObject.name;
                // This is stamped before the refresh throttle, so it updates on every call while a
                // pause page is up.
                if (gname.IndexOf("Esc", StringComparison.OrdinalIgnoreCase) >= 0
                    || gname.IndexOf("Pause", StringComparison.OrdinalIgnoreCase) >= 0)
                    menuAnyPageAt = Time.unscaledTime;
                // A new page is handled at once; otherwise only refit, and refresh the
                // lines every 0.25 s.
                bool fresh = page.transform != menuLastPage;
                menuLastPage = page.transform;
                // Between refreshes only the fit runs, so the block keeps following the canvas.
                if (!fresh && Time.unscaledTime < nextMenuInfo) { FitMenuWrap(); return; }
                nextMenuInfo = Time.unscaledTime + .25f;

                // Nothing is shown in the lobby.
                if (IsLobbyNow()) { HideMenuInfo(); return; }

                string t = page.GetType().Name;
                bool pauseish = t.IndexOf("Esc", StringComparison.OrdinalIgnoreCase) >= 0
                    || t.IndexOf("Pause", StringComparison.OrdinalIgnoreCase) >= 0
                    || page.gameObject.name.IndexOf("Esc", StringComparison.OrdinalIgnoreCase) >= 0
                    || page.gameObject.name.IndexOf("Pause", StringComparison.OrdinalIgnoreCase) >= 0;
                string sig = t + "|" + page.gameObject.name;
                // The page is logged only when its type or object name changes.
                if (sig != menuTypeSig)
                {
                    menuTypeSig = sig;
                    // One line whenever the page changes.
                    Plugin.Log.LogInfo("[MenuInfo] menu page: type " + t + ", object '"
                        + page.gameObject.name + "' -> " + (pauseish ? "shown" : "ignored (not the pause menu)"));
                }
                if (!pauseish) { HideMenuInfo(); return; }

                Type pt = ReflectionUtil.GetTypeByName("Photon.Pun.PhotonNetwork") ?? ReflectionUtil.GetTypeByName("PhotonNetwork");
                object room = pt != null ? ReflectionUtil.Get(pt, "CurrentRoom") : null;
                if (room == null) { MenuWhy("no Photon room (single player?)"); HideMenuInfo(); return; }

                string rname = (ReflectionUtil.Get(room, "Name") ?? "").ToString().Trim();
                // players = -1 means not yet known. max stays 6 unless MaxPlayers is 1..99.
                int players = -1, max = 6;
                object pc = ReflectionUtil.Get(room, "PlayerCount");
                if (pc != null) { try { players = Convert.ToInt32(pc); } catch { } }
                object mp = ReflectionUtil.Get(room, "MaxPlayers");
                if (mp != null)
                {
                    try { int m = Convert.ToInt32(mp); if (m > 0 && m < 100) max = m; } catch { }
                }
                // PlayerList length is the fallback when PlayerCount is missing or won't convert.
                if (players < 0)
                {
                    Array pl = ReflectionUtil.Get(pt, "PlayerList") as Array;
                    if (pl != null) players = pl.Length;
                }
                // Nothing is shown without a player count.
                if (players < 0) { HideMenuInfo(); return; }

                // The server name stored with the room, else one found for the room.
                string custom = null;
                System.Collections.IDictionary cprops = ReflectionUtil.Get(room, "CustomProperties") as System.Collections.IDictionary;
                if (cprops != null)
                {
                    string key = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("DataDirector"), "SERVER_NAME_PROP_KEY") as string;
                    if (string.IsNullOrEmpty(key)) key = "server_name";
                    if (cprops.Contains(key) && cprops[key] != null)
                        custom = cprops[key].ToString().Trim();
                }
                if (string.IsNullOrEmpty(custom)) custom = FindRoomName(rname);
                if (!string.IsNullOrEmpty(custom)) rname = custom;
                // A name that is only the room id is not worth printing, so the Room line
                // is left out then.
                bool named = !LooksLikeId(rname);

                // The root canvas above the page.
                Canvas canvas = page.GetComponentInParent<Canvas>();
                if (canvas != null) canvas = canvas.rootCanvas;
                // Retry sooner, after 0.05 s instead of 0.25 s.
                if (canvas == null) { MenuWhy("no canvas above the page"); HideMenuInfo(); nextMenuInfo = Time.unscaledTime + .05f; return; }

                // The three lines go under the page itself; the block is rebuilt whenever
                // the page changes.
                if (menuWrap == null || menuPage != page.transform)
                {
                    // The old block hangs under the previous page and is removed before a new one
                    // is built.
                    if (menuWrap != null) UnityEngine.Object.Destroy(menuWrap.gameObject);
                    menuPage = page.transform;
                    menuWrap = NewRt("RepoHudPlusMenuInfo", menuPage);
                    menuWrap.anchorMin = menuWrap.anchorMax = menuWrap.pivot = new Vector2(0.5f, 0.5f);
                    // Last sibling draws over the page's other children.
                    menuWrap.SetAsLastSibling();
                    // Borrow the font of the first text on the page.
                    TMP_Text sample = null;
                    foreach (TMP_Text tt in page.GetComponentsInChildren<TMP_Text>(true))
                        if (tt != null && tt.font != null) { sample = tt; break; }
                    menuPlayers = NewMenuLabel("Players", menuWrap, sample);
                    menuRoom = NewMenuLabel("Room", menuWrap, sample);
                    menuDeaths = NewMenuLabel("Deaths", menuWrap, sample);
                    Plugin.Log.LogInfo("[MenuInfo] shown on canvas " + canvas.name + " (" + canvas.renderMode + ") inside " + t);
                }
                menuWrap.gameObject.SetActive(true);
                menuCanvas = canvas;
                float rh = FitMenuWrap();
                // A canvas under 1 unit high isn't laid out yet, so retry in 0.05 s.
                if (rh < 1f) { nextMenuInfo = Time.unscaledTime + .05f; return; }

                // The text size is a fixed share of the canvas height.
                float size = rh * 0.036f;
                PlaceMenuLabel(menuPlayers, 0.725f, 0.97f, size, MenuPlayersCol, Loc.Players().ToUpperInvariant() + players + "/" + max);
                menuRoom.gameObject.SetActive(named);
                if (named)
                    PlaceMenuLabel(menuRoom, 0.725f, 0.926f, size, MenuRoomCol, rname.ToUpperInvariant());
                // Deaths moves up into the Room slot when Room is hidden, so no gap is left.
                PlaceMenuLabel(menuDeaths, 0.725f, named ? 0.882f : 0.926f, size, MenuDeathsCol, Loc.Deaths() + runDeaths);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MenuInfo] failed: " + e.Message); }
        }

        // Sizes the wrap to the canvas it paints on. Returns that canvas' height, which the
        // lines are measured against, or 0 while there is nothing to fit.
        float FitMenuWrap()
        {
            if (menuWrap == null || menuCanvas == null || !menuWrap.gameObject.activeSelf) return 0f;
            // menuCanvas is the root canvas, so its transform is a RectTransform.
            RectTransform cr = (RectTransform)menuCanvas.transform;
            float H = cr.rect.height;
            if (H < 1f) return 0f;
            // The canvas' rect size, rotation and centre are copied, and the scale is set so
            // the wrap ends up with the canvas' own scale under its parent.
            Transform pp = menuWrap.parent;
            menuWrap.sizeDelta = cr.rect.size;
            menuWrap.rotation = cr.rotation;
            Vector3 ps = pp.lossyScale, cs = cr.lossyScale;
            // For example, parent lossy scale 2 and canvas 1 give local 0.5. A parent scale near
            // zero falls back to 1 so there is no division by zero.
            menuWrap.localScale = new Vector3(
                Mathf.Abs(ps.x) > 1e-6f ? cs.x / ps.x : 1f,
                Mathf.Abs(ps.y) > 1e-6f ? cs.y / ps.y : 1f, 1f);
            // The rect centre is used, not the pivot, so a canvas with an off-centre pivot still
            // lines up.
            menuWrap.position = cr.TransformPoint(cr.rect.center);
            return H;
        }

        TextMeshProUGUI NewMenuLabel(string name, RectTransform parent, TMP_Text fontSrc)
        {
            TextMeshProUGUI t = NewRt(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            // The labels must not catch clicks meant for the menu buttons.
            t.raycastTarget = false;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Overflow;
            t.richText = true;
            t.alignment = TextAlignmentOptions.Midline;
            // A configured font asset wins over the one borrowed from the page.
            if (fontAsset != null) t.font = fontAsset;
            else if (fontSrc != null) t.font = fontSrc.font;
            Loc.EnsureFont(t.font);
            // Plain weight and no outline.
            t.fontStyle = FontStyles.Normal;
            t.outlineWidth = 0f;
            return t;
        }

        static void PlaceMenuLabel(TextMeshProUGUI t, float ax, float ay, float size,
                                   Color col, string text)
        {
            RectTransform rt = t.rectTransform;
            Vector2 a = new Vector2(ax, ay);
            rt.anchorMin = rt.anchorMax = a;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            // For example, size 38.88 gives a 933 × 54 box.
            rt.sizeDelta = new Vector2(size * 24f, size * 1.4f); // never clipped
            // Sizes, outline, colours and text are only WRITTEN when they change, so the
            // label is not re-measured on every refresh.
            if (Mathf.Abs(t.fontSize - size) > 0.01f) t.fontSize = size;
            if (t.outlineWidth != 0f) t.outlineWidth = 0f;
            if (t.color != col) t.color = col;
            if (t.text != text) t.text = text;
        }
    }
}
