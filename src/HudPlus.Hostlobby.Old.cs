/*
 * Handles two host-and-lobby decorations for the HUD: tagging the room host's name wherever it
 * appears as text, and showing a player count and room name on the lobby menu. ScanHost runs on a
 * timer, finds text elements that show player names, and records them in nameLabels with a host
 * flag. EnforceHostTags uses those records and the cached host name to add or strip the host tag
 * and then calls PlaceHostSide to position any side labels. RemoveHostTags strips every tag and
 * clears nameLabels, hostTargets and hostSide together. ScanLobbyInfo reads the Photon room
 * through reflection, builds its labels under the lobby page or canvas on first use, and places
 * them each pass.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;


namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        /// <summary>
        /// Throttled scan that rebuilds nameLabels and hostTargets from all live text. It requires
        /// a Photon room with at least two players and a known host; if any of these is missing,
        /// every tag and record is dropped through RemoveHostTags.
        /// </summary>
        private void ScanHost()
        {
            // A change in spectating state resets the timer, so the first pass after the switch
            // runs at once instead of waiting out the old interval.
            if (lastSpectating != hostScanSpectating)
            {
                hostScanSpectating = lastSpectating;
                nextHostScan = 0f;
            }
            if (Time.unscaledTime < nextHostScan) return;
            // While spectating, scans are spaced by ShopHitTime; otherwise they run every half
            // second.
            nextHostScan = Time.unscaledTime + (lastSpectating ? ShopHitTime : 0.5f);

            if (!Plugin.HostEnabled.Value) { RemoveHostTags(); return; }
            // Photon is reached by reflection, first by its namespaced type name and then by the
            // bare one. If neither resolves, room stays null and the scan ends.
            Type pnType = ReflectionUtil.GetTypeByName("Photon.Pun.PhotonNetwork") ?? ReflectionUtil.GetTypeByName("PhotonNetwork");
            object room = pnType != null ? ReflectionUtil.Get(pnType, "CurrentRoom") : null;
            int playerCount = 0;
            // A PlayerCount that cannot be converted leaves playerCount at 0, which counts as no
            // room below.
            if (room != null) { try { playerCount = Convert.ToInt32(ReflectionUtil.Get(room, "PlayerCount")); } catch { } }
            if (room == null || playerCount < 2) { RemoveHostTags(); return; }
            string host = FindHostName();
            if (host != lastHostName)
            {
                lastHostName = host;
                Plugin.Log.LogInfo("[Host] master client: " + (string.IsNullOrEmpty(host) ? "(unknown)" : host));
            }
            if (string.IsNullOrEmpty(host)) { RemoveHostTags(); return; }
            try
            {
                string tag = HostTag;
                string[] candidates = PlayerNames(host);
                // Every TMP_Text in the scene is checked. This includes text inside the game's own
                // menus, but not text under root.
                foreach (TMP_Text el in UnityEngine.Object.FindObjectsOfType<TMP_Text>())
                {
                    if (el == null || !el.gameObject.activeInHierarchy) continue;
                    if (root != null && el.transform.IsChildOf(root)) continue;
                    string t = el.text ?? "";
                    // Empty text and text over 120 characters are skipped; a name label is short.
                    if (t.Length == 0 || t.Length > 120) continue;
                    string hit = NameIn(t, candidates);
                    if (hit == null)
                    {
                        // Text that names no candidate loses any stale tag, for example a name row
                        // reused for another player.
                        if (t.Contains(tag)) el.text = t.Replace(tag, "");
                        continue;
                    }
                    // Rows carrying the rk link have a rank part; RankRx strips it from the raw
                    // text and, in parsed, the last space-separated word is dropped, so only the
                    // name is compared.
                    bool listed = t.Contains("<link=\"rk\">");
                    string plainName = (listed ? RankRx.Replace(t, "") : t).Replace(tag, "").Trim();
                    string parsed = (el.GetParsedText() ?? "").Replace("<color=#B8541A>", "").Replace("</color>", "").Trim();
                    if (listed && parsed.LastIndexOf(' ') > 0) parsed = parsed.Substring(0, parsed.LastIndexOf(' ')).Trim();
                    // A trailing "[HostWord]" is cut off. For example, with HostWord "HOST",
                    // "Alice [HOST]" becomes "Alice": the cut is 4 characters plus the two
                    // brackets.
                    if (parsed.EndsWith("[" + HostWord + "]")) parsed = parsed.Substring(0, parsed.Length - HostWord.Length - 2).Trim();
                    if (plainName.Length == 0 && parsed.Length == 0) continue;
                    bool match = string.Equals(plainName, hit, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(parsed, hit, StringComparison.OrdinalIgnoreCase);
                    // Loose match for decorated names: with hit "Bob", parsed "Bob 12" matches
                    // because it contains the name and is at most 4 characters longer (6 ≤ 3 + 4).
                    // "Bobby the great" does not match.
                    if (!match && hit.Length >= 3 && parsed.Length <= hit.Length + 4
                        && parsed.IndexOf(hit, StringComparison.OrdinalIgnoreCase) >= 0) match = true;
                    if (!match)
                    {
                        // A rejected text loses any tag. Otherwise, if it still contains the host
                        // name, it is logged at most 12 times and no more than once every 4
                        // seconds, so the log stays short.
                        if (t.Contains(tag)) el.text = t.Replace(tag, "");
                        else if (hostMissLogs < 12 && Time.unscaledTime >= nextHostMissLog && parsed.Length <= 80
                            && parsed.IndexOf(host, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            hostMissLogs++;
                            nextHostMissLog = Time.unscaledTime + 4f;
                            Plugin.Log.LogInfo("[Host] a text contains the host name but was not tagged: '" + parsed + "' at " + PathOf(el.transform));
                        }
                        continue;
                    }
                    // A candidate matched here may be another player; only a match with the host
                    // name sets isHost.
                    bool isHost = string.Equals(hit, host, StringComparison.OrdinalIgnoreCase);
                    int key = el.GetInstanceID();
                    // Records are keyed by Unity instance id, so the same element keeps one record
                    // across scans.
                    if (!nameLabels.TryGetValue(key, out NameLabel nl)) nameLabels[key] = nl = new NameLabel { t = el };
                    nl.isHost = isHost;
                    if (!nl.lobbyChecked)
                    {
                        nl.lobbyChecked = true;
                        // Whether the element sits under a "Player Listed Lobby" object is read
                        // from its path once and then kept.
                        nl.lobbyRow = PathOf(el.transform).IndexOf("Player Listed Lobby", StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                    // separate is set to false here. Any record that was marked separate goes back
                    // to inline tagging, and the change is logged once.
                    bool separate = false;
                    if (separate != nl.separate)
                    {
                        nl.separate = separate;
                        Plugin.Log.LogInfo("[Host] " + (separate
                            ? "the name is too long for the tag inside the box: the tag goes beside the box"
                            : "the tag fits inside the name again"));
                        if (separate && el.text != null && el.text.Contains(tag)) el.text = el.text.Replace(tag, "");
                    }
                    if (!isHost && t.Contains(tag)) el.text = t.Replace(tag, "");
                    // seen keeps the exact string instance, which EnforceHostTags compares by
                    // reference to skip unchanged text.
                    nl.seen = el.text;
                }
                // hostTargets is rebuilt from the records, not kept across scans, so it always
                // matches the current host flags.
                hostTargets.Clear();
                foreach (NameLabel h in nameLabels.Values) if (h.isHost && h.t != null) hostTargets.Add(h.t);
                if (hostTargets.Count != lastHostCount)
                {
                    lastHostCount = hostTargets.Count;
                    Plugin.Log.LogInfo("[Host] tagging " + hostTargets.Count + " text(s) for " + host
                        + (hostTargets.Count > 0 ? ": " + PathOf(hostTargets[0].transform) : ""));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Host] scan failed: " + e.Message); }
        }

        /// <summary>
        /// Strips the tag from every known label and host target, destroys the side labels, and
        /// empties all three collections so the next scan starts fresh.
        /// </summary>
        private void RemoveHostTags()
        {
            string tag = HostTag;
            foreach (NameLabel nl in nameLabels.Values)
                if (nl.t != null && nl.t.text != null && nl.t.text.Contains(tag)) nl.t.text = nl.t.text.Replace(tag, "");
            foreach (TMP_Text t in hostTargets)
                if (t != null && t.text != null && t.text.Contains(tag)) t.text = t.text.Replace(tag, "");
            foreach (TextMeshProUGUI side in hostSide.Values)
                if (side != null) UnityEngine.Object.Destroy(side.gameObject);
            hostSide.Clear();
            hostTargets.Clear();
            nameLabels.Clear();
        }

        /// <summary>
        /// Runs between scans and keeps tags in place when the game rewrites label text. It uses
        /// lastHostName, so it does nothing until ScanHost has found a host.
        /// </summary>
        private void EnforceHostTags()
        {
            if (nameLabels.Count == 0) return;
            string host = lastHostName;
            if (string.IsNullOrEmpty(host)) return;
            string tag = HostTag;
            // Dead entries are gathered into nameLabelStale and removed after the loop, because a
            // dictionary cannot be changed while it is being enumerated.
            nameLabelStale.Clear();
            foreach (KeyValuePair<int, NameLabel> entry in nameLabels)
            {
                NameLabel nl = entry.Value;
                TMP_Text el = nl.t;
                // A destroyed Unity object compares equal to null, so labels whose element was
                // destroyed are dropped here.
                if (el == null) { nameLabelStale.Add(entry.Key); continue; }
                string t = el.text ?? "";
                // For a host shown with a side label, new text that still reads as the host only
                // has its inline tag stripped. Text that no longer reads as the host clears
                // separate and falls through to the normal check.
                if (nl.isHost && nl.separate)
                {
                    if (!ReferenceEquals(t, nl.seen))
                    {
                        if (TextIsHost(t, host, tag))
                        {
                            if (t.Contains(tag)) el.text = t.Replace(tag, "");
                            nl.seen = el.text;
                        }
                        else nl.separate = false;
                    }
                    if (nl.separate) continue;
                    t = el.text ?? "";
                }
                if (nl.isHost)
                {
                    // A host label that still carries its tag needs no work; only seen is updated.
                    if (t.Contains(tag)) { nl.seen = t; continue; }
                }
                else if (ReferenceEquals(t, nl.seen)) continue;
                if (TextIsHost(t, host, tag))
                {
                    // richText is switched on before the tag is appended, so markup in the tag is
                    // rendered rather than shown as characters.
                    if (!el.richText) el.richText = true;
                    if (!t.Contains(tag)) el.text = t + tag;
                    // A label promoted here is also added to hostTargets, so it stays in step with
                    // ScanHost's list until the next rebuild.
                    if (!nl.isHost) { nl.isHost = true; hostTargets.Add(el); }
                }
                else
                {
                    if (t.Contains(tag)) el.text = t.Replace(tag, "");
                    // A demoted label also loses separate and leaves hostTargets.
                    if (nl.isHost) { nl.isHost = false; nl.separate = false; hostTargets.Remove(el); }
                }
                nl.seen = el.text;
            }
            foreach (int k in nameLabelStale) nameLabels.Remove(k);
            PlaceHostSide();
        }

        /// <summary>
        /// Lays out the separate host tags: each one sits left of its tagged name's text block,
        /// only while its name is shown apart from the tag in the lobby. Unused labels are hidden,
        /// labels whose name is gone are destroyed.
        /// </summary>
        private void PlaceHostSide()
        {
            if (hostSide.Count == 0 && nameLabels.Count == 0) return;
            bool anySeparate = false;
            // The lobby check runs only when at least one record is separate; otherwise
            // anySeparate stays false and every side label is hidden.
            foreach (NameLabel h in nameLabels.Values) if (h.separate) { anySeparate = IsLobbyNow(); break; }
            foreach (KeyValuePair<int, NameLabel> e in nameLabels)
            {
                NameLabel h = e.Value;
                hostSide.TryGetValue(e.Key, out TextMeshProUGUI side);
                if (!(h.isHost && h.separate && anySeparate && h.t != null && h.t.gameObject.activeInHierarchy))
                {
                    if (side != null && side.gameObject.activeSelf) side.gameObject.SetActive(false);
                    continue;
                }
                // The side label is made a child of the name's parent, so it moves with that row.
                // Names without a RectTransform parent are skipped.
                RectTransform panel = h.t.transform.parent as RectTransform;
                if (panel == null) continue;
                if (side == null) hostSide[e.Key] = side = NewHostSideLabel(h.t, panel);
                if (!side.gameObject.activeSelf && h.t.gameObject.activeInHierarchy) side.gameObject.SetActive(true);
                string w = "[" + HostWord + "]";
                if (side.text != w) side.text = w;
                float renderedName = h.t.fontSize;
                // The tag is drawn 1.3 times the name's font size, with a box 14 sizes wide and
                // 1.6 tall. For example, a name at 20 gives a tag at 26 in a 364 × 41.6 box.
                float tagSize = renderedName * 1.3f;
                // Size and box are only rewritten when the size changes by more than 0.01.
                if (Mathf.Abs(side.fontSize - tagSize) > 0.01f)
                {
                    side.fontSize = tagSize;
                    side.rectTransform.sizeDelta = new Vector2(tagSize * 14f, tagSize * 1.6f);
                }
                try
                {
                    Bounds tb = h.t.textBounds;
                    Transform nt = h.t.transform;
                    // The anchor point is the left edge of the rendered text at its vertical
                    // middle, in world space. The label's right-middle pivot is placed there,
                    // moved left by 35% of the text height in world units, so the tag ends just
                    // before the name.
                    Vector3 onLeft = nt.TransformPoint(new Vector3(tb.min.x, tb.center.y, 0f));
                    float char2d = nt.TransformVector(new Vector3(0f, tb.size.y, 0f)).magnitude;
                    side.rectTransform.position = new Vector3(onLeft.x - char2d * 0.35f, onLeft.y, onLeft.z);
                }
                catch { }
            }
            // labels whose key left nameLabels are put away
            List<int> stale = null;
            // Keys are collected first and removed afterwards, because hostSide cannot be changed
            // while it is being iterated.
            foreach (KeyValuePair<int, TextMeshProUGUI> e in hostSide)
                if (e.Value == null || !nameLabels.ContainsKey(e.Key))
                    (stale ?? (stale = new List<int>())).Add(e.Key);
            if (stale != null) foreach (int k in stale)
            {
                if (hostSide[k] != null) UnityEngine.Object.Destroy(hostSide[k].gameObject);
                hostSide.Remove(k);
            }
        }

        /// <summary>
        /// Builds one side tag under the given row. It is anchored at the row's left middle with a
        /// right-middle pivot, so its position marks its right edge.
        /// </summary>
        private TextMeshProUGUI NewHostSideLabel(TMP_Text src, RectTransform row)
        {
            RectTransform rt = NewRt("RepoHudPlusHostTag", row);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            TextMeshProUGUI t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            t.raycastTarget = false;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Overflow;
            // Rich text is off, so the bracketed word is shown as it stands.
            t.richText = false;
            t.alignment = TextAlignmentOptions.MidlineRight;
            // The font and shared material are taken from the name text, so the tag matches its
            // look; the colour is fixed orange.
            t.font = src.font;
            if (src.fontSharedMaterial != null) t.fontSharedMaterial = src.fontSharedMaterial;
            Localizer.EnsureFont(t.font);
            t.color = new Color(0.72f, 0.33f, 0.1f);
            return t;
        }

        /// <summary>
        /// True when SemiBool reports RunIsLobbyMenu. Otherwise true only when the active scene
        /// name contains both "lobby" and "menu", ignoring case.
        /// </summary>
        private bool IsLobbyNow()
        {
            string scene = SceneManager.GetActiveScene().name ?? "";
            if (SemiBool("RunIsLobbyMenu")) return true;
            return scene.IndexOf("lobby", StringComparison.OrdinalIgnoreCase) >= 0
                && scene.IndexOf("menu", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Photon room names default to a numeric session id, a bare-hex id, or blank, none of these read as a lobby's name.</summary>
        private static bool LooksLikeId(string n)
        {
            if (string.IsNullOrEmpty(n)) return true;
            // Only strings of eight or more characters can count as all digits. "12345678" is
            // treated as an id, but "1234567" falls through to the later checks.
            bool allDigits = n.Length >= 8;
            foreach (char c in n) if (!char.IsDigit(c)) { allDigits = false; break; }
            if (allDigits) return true;
            // Long strings without spaces count as ids when at most one character is neither a hex
            // digit nor a dash. A 36-character GUID with four dashes scores 36 of 36.
            if (n.Length >= 24 && n.IndexOf(' ') < 0)
            {
                int hex = 0;
                foreach (char c in n) if (Uri.IsHexDigit(c) || c == '-') hex++;
                if (hex >= n.Length - 1) return true; // a guid id
            }
            return false;
        }

        /// <summary>
        /// Looks for a lobby's typed name in the name fields of the game's network and menu managers.
        /// The candidates are logged on the first lookup; a found name is cached.
        /// </summary>
        private string FindRoomName(string roomId)
        {
            // Only a found name is cached. A miss returns null and the search is run again on the
            // next call.
            if (!string.IsNullOrEmpty(lobbyNameCache)) return lobbyNameCache;
            var found = new List<string>();
            string pick = null;
            // Each listed type is looked up by name and its singleton is read through an instance
            // or Instance member. Types that are missing, and singletons that are not alive, are
            // skipped.
            foreach (string ownerName in new[] { "DataDirector", "SteamManager", "NetworkConnect", "GameManager", "NetworkManager", "MenuPageLobby", "MenuPageServerList" })
            {
                Type t = ReflectionUtil.GetTypeByName(ownerName);
                if (t == null) continue;
                object owner = ReflectionUtil.Get(t, "instance", "Instance");
                if (!ReflectionUtil.Alive(owner)) continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (f.FieldType != typeof(string)) continue;
                    string fn = f.Name.ToLowerInvariant();
                    // A field qualifies only if it is a string and its lowercased name contains
                    // "name" together with "server", "room" or "lobby".
                    if (!fn.Contains("name") || (!fn.Contains("server") && !fn.Contains("room") && !fn.Contains("lobby"))) continue;
                    string v;
                    try { v = f.GetValue(owner) as string; } catch { continue; }
                    if (string.IsNullOrWhiteSpace(v)) continue;
                    found.Add(ownerName + "." + f.Name + "=" + v);
                    // The first value that neither looks like an id nor equals the Photon room id
                    // is picked. All non-blank values are still collected for the log.
                    if (pick == null && !LooksLikeId(v.Trim()) && v.Trim() != roomId) pick = v.Trim();
                }
            }
            // Candidates and reflection dumps of three managers are logged once per session, even
            // when nothing is found.
            if (!lobbyNameLogged)
            {
                lobbyNameLogged = true;
                Plugin.Log.LogInfo("[Lobby] room name candidates: " + (found.Count == 0 ? "(none)" : string.Join(" | ", found)) + " -> " + (pick ?? "none"));
                foreach (string ownerName in new[] { "DataDirector", "SteamManager", "NetworkConnect" })
                    ReflectionUtil.Dump(ownerName, "name", "server", "room", "lobby");
            }
            if (pick != null) lobbyNameCache = pick;
            return pick;
        }

        private void HideLobbyInfo()
        {
            if (lobbyWrap != null && lobbyWrap.gameObject.activeSelf) lobbyWrap.gameObject.SetActive(false);
        }

        /// <summary>
        /// Destroys the info root. The label references are cleared with it, so ScanLobbyInfo
        /// rebuilds everything on its next pass.
        /// </summary>
        private void DestroyLobbyInfo()
        {
            if (lobbyWrap != null) UnityEngine.Object.Destroy(lobbyWrap.gameObject);
            lobbyWrap = null;
            lobbyPlayers = lobbyRoom = null;
            lobbyCanvas = null;
        }

        /// <summary>
        /// Finds the canvas to draw lobby info on. A text reading "LOBBY" is preferred as the
        /// anchor, with the first live host name as fallback; the host name is preferred as the
        /// font source. pageRoot is set only when the anchor sits under a MenuPageLobby component.
        /// </summary>
        private Canvas FindLobbyCanvas(out TMP_Text fontSource, out Transform pageRoot)
        {
            fontSource = null;
            pageRoot = null;
            TMP_Text title = null;
            foreach (TMP_Text t in UnityEngine.Object.FindObjectsOfType<TMP_Text>())
            {
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                // The mod's own lobby wrap and root are excluded, so its labels are never taken
                // for the game's title.
                if (lobbyWrap != null && t.transform.IsChildOf(lobbyWrap)) continue;
                if (root != null && t.transform.IsChildOf(root)) continue;
                string p = (t.GetParsedText() ?? "").Trim();
                if (title == null && string.Equals(p, "LOBBY", StringComparison.OrdinalIgnoreCase)) title = t;
            }
            TMP_Text hostBox = null;
            foreach (TMP_Text h in hostTargets) { if (h != null) { hostBox = h; break; } }
            fontSource = hostBox != null ? hostBox : title;
            TMP_Text anchor = title != null ? title : hostBox;
            if (anchor == null || anchor.canvas == null) return null;
            Type pageLobby = ReflectionUtil.GetTypeByName("MenuPageLobby");
            if (pageLobby != null)
            {
                var page = anchor.GetComponentInParent(pageLobby);
                if (page != null) pageRoot = page.transform;
            }
            // The root canvas is returned, so sizes and positions below are measured on the whole
            // screen canvas.
            return anchor.canvas.rootCanvas;
        }

        private void ScanLobbyInfo()
        {
            // Runs once every NoticeSlide seconds, and only in the lobby with the option on;
            // otherwise the info is hidden, not destroyed.
            if (Time.unscaledTime < nextLobbyInfo) return;
            nextLobbyInfo = Time.unscaledTime + NoticeSlide;
            if (!Plugin.LobbyInfoEnabled.Value || !IsLobbyNow()) { HideLobbyInfo(); return; }
            try
            {
                string name = null;
                int players = -1;
                // Max players defaults to 6. A room value is used only when it is between 1 and
                // 99.
                int max = 6;
                Type pnType = ReflectionUtil.GetTypeByName("Photon.Pun.PhotonNetwork") ?? ReflectionUtil.GetTypeByName("PhotonNetwork");
                object room = pnType != null ? ReflectionUtil.Get(pnType, "CurrentRoom") : null;
                if (room != null)
                {
                    name = (ReflectionUtil.Get(room, "Name") ?? "").ToString().Trim();
                    object pc = ReflectionUtil.Get(room, "PlayerCount");
                    if (pc != null) { try { players = Convert.ToInt32(pc); } catch { } }
                    object mp = ReflectionUtil.Get(room, "MaxPlayers");
                    if (mp != null)
                    {
                        try { int m = Convert.ToInt32(mp); if (m > 0 && m < 100) max = m; } catch { }
                    }
                    // Custom properties are logged once, the first time the room has a property
                    // dictionary.
                    if (!lobbyPropsLogged)
                    {
                        var dump = ReflectionUtil.Get(room, "CustomProperties") as IDictionary;
                        if (dump != null)
                        {
                            lobbyPropsLogged = true;
                            var seen = new List<string>();
                            foreach (DictionaryEntry de in dump) seen.Add(de.Key + "=" + de.Value);
                            Plugin.Log.LogInfo("[Lobby] room '" + name + "' players " + players + " custom properties: " + string.Join(" | ", seen));
                        }
                    }
                }
                // Without a room count, the length of PhotonNetwork.PlayerList is used. If that is
                // also unavailable, players stays −1 and the info is hidden.
                if (players < 0 && pnType != null)
                {
                    var list = ReflectionUtil.Get(pnType, "PlayerList") as Array;
                    if (list != null) players = list.Length;
                }
                if (players < 0) { HideLobbyInfo(); return; }
                string serverName = null;
                if (room != null)
                {
                    var props = ReflectionUtil.Get(room, "CustomProperties") as IDictionary;
                    if (props != null)
                    {
                        // The property key comes from DataDirector.SERVER_NAME_PROP_KEY when
                        // readable, else "server_name". A name found there beats the manager-field
                        // search.
                        string sk = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("DataDirector"), "SERVER_NAME_PROP_KEY") as string;
                        if (string.IsNullOrEmpty(sk)) sk = "server_name";
                        if (props.Contains(sk) && props[sk] != null) serverName = props[sk].ToString().Trim();
                    }
                }
                if (string.IsNullOrEmpty(serverName)) serverName = FindRoomName(name);
                if (!string.IsNullOrEmpty(serverName)) name = serverName;
                // The name is shown only when it does not look like a numeric or hex id.
                bool showName = !LooksLikeId(name);
                if (lobbyCanvas == null || lobbyWrap == null)
                {
                    TMP_Text font;
                    Transform page;
                    Canvas found = FindLobbyCanvas(out font, out page);
                    if (found == null) { HideLobbyInfo(); return; }
                    // Leftovers from an earlier build are destroyed before the new wrap is made,
                    // so at most one info root exists.
                    DestroyLobbyInfo();
                    lobbyCanvas = found;
                    lobbyWrap = NewRt("RepoHudPlusLobbyInfo", page != null ? page : found.transform);
                    lobbyWrap.anchorMin = lobbyWrap.anchorMax = lobbyWrap.pivot = new Vector2(0.5f, 0.5f);
                    // The wrap is moved to the end of its parent so it draws over the page's own
                    // elements.
                    lobbyWrap.SetAsLastSibling();
                    lobbyInPage = page != null;
                    lobbyPlayers = NewLobbyLabel("Players", lobbyWrap, font);
                    lobbyRoom = NewLobbyLabel("Room", lobbyWrap, font);
                    if (!lobbyInfoLogged)
                    {
                        lobbyInfoLogged = true;
                        Plugin.Log.LogInfo("[Lobby] room info shown on canvas " + found.name + " (" + found.renderMode + "), font " + (font != null && font.font != null ? font.font.name : "default"));
                    }
                }
                lobbyWrap.gameObject.SetActive(true);
                RectTransform cr = (RectTransform)lobbyCanvas.transform;
                float ch = cr.rect.height;
                // A canvas under one unit tall is not laid out yet. The pass stops after showing
                // the wrap, and the labels are placed on a later pass.
                if (ch < 1f) return;
                if (lobbyInPage)
                {
                    // Under a page, the wrap is given the canvas's size, rotation, world centre
                    // and an effective scale matching the canvas. The fractional anchors below
                    // then refer to the whole canvas, not the page.
                    Transform pc = lobbyWrap.parent;
                    lobbyWrap.sizeDelta = cr.rect.size;
                    lobbyWrap.rotation = cr.rotation;
                    Vector3 ps = pc.lossyScale, cs = cr.lossyScale;
                    lobbyWrap.localScale = new Vector3(ps.x != 0 ? cs.x / ps.x : 1f, ps.y != 0 ? cs.y / ps.y : 1f, 1f);
                    lobbyWrap.position = cr.TransformPoint(cr.rect.center);
                }
                float scale = Plugin.LobbyInfoScale.Value;
                // Offsets are in pixels of a 1080-tall reference and scaled to the real canvas
                // height: an offset of 54 on a 720-tall canvas moves the label 36.
                float dx = Plugin.LobbyInfoOffsetX.Value / 1080f * ch;
                float dy = Plugin.LobbyInfoOffsetY.Value / 1080f * ch;
                // The players line sits at 50.6% across and 71.2% up. Its font is 4.6% of canvas
                // height times the scale option, so a 1080 canvas at scale 1 gives 49.68. Y is
                // negated so a positive offset moves the label down.
                PlaceLobbyLabel(lobbyPlayers, 0.506f, 0.712f, dx, -dy, ch * 0.046f * scale, LobbyGrey,
                    Localizer.Players() + players + "/" + max);
                lobbyRoom.gameObject.SetActive(showName);
                if (showName)
                    PlaceLobbyLabel(lobbyRoom, 0.506f, 0.662f, dx, -dy, ch * 0.034f * scale, LobbyOrange, name.ToUpperInvariant());
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Lobby] room info failed: " + e.Message); }
        }

        /// <summary>
        /// Builds one info label. The font comes from the source text, or from fontAsset when there
        /// is no source, and the source's material, style and character spacing are copied when
        /// present.
        /// </summary>
        private TextMeshProUGUI NewLobbyLabel(string name, RectTransform parent, TMP_Text fontSrc)
        {
            TextMeshProUGUI t = NewRt(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            t.raycastTarget = false;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Overflow;
            t.richText = true;
            t.alignment = TextAlignmentOptions.MidlineLeft;
            if (fontSrc != null && fontSrc.font != null) t.font = fontSrc.font;
            else if (fontAsset != null) t.font = fontAsset;
            Localizer.EnsureFont(t.font);
            if (fontSrc != null && fontSrc.fontSharedMaterial != null) t.fontSharedMaterial = fontSrc.fontSharedMaterial;
            if (fontSrc != null) { t.fontStyle = fontSrc.fontStyle; t.characterSpacing = fontSrc.characterSpacing; }
            return t;
        }

        /// <summary>
        /// Places a label with its left-middle pivot on a fractional anchor, so text grows to the
        /// right from that point. The box is 24 font sizes wide and 1.4 tall.
        /// </summary>
        private static void PlaceLobbyLabel(TextMeshProUGUI t, float ax, float ay, float ox, float oy, float size, Color col, string text)
        {
            RectTransform rt = t.rectTransform;
            Vector2 a = new Vector2(ax, ay);
            rt.anchorMin = rt.anchorMax = a;
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(ox, oy);
            rt.sizeDelta = new Vector2(size * 24f, size * 1.4f);
            // Size, colour and text are assigned only when they differ, so repeated passes with
            // the same values leave the label untouched.
            if (Mathf.Abs(t.fontSize - size) > 0.01f) t.fontSize = size;
            if (t.color != col) t.color = col;
            if (t.text != text) t.text = text;
        }

        /// <summary>
        /// Passes Localizer the field name without its playerUpgrade prefix, plus the spaced form
        /// from PrettyUpgrade as the second argument.
        /// </summary>
        private static string UpgName(string field)
        {
            return Localizer.UpgradeName(field.StartsWith("playerUpgrade", StringComparison.OrdinalIgnoreCase) ? field.Substring("playerUpgrade".Length) : field,
                                   PrettyUpgrade(field));
        }

        private static string PrettyUpgrade(string field)
        {
            string n = field.StartsWith("playerUpgrade", StringComparison.OrdinalIgnoreCase) ? field.Substring("playerUpgrade".Length) : field;
            // Drops the prefix case-insensitively, then inserts a space before each capital that
            // follows a lowercase letter or digit: "playerUpgradeSprintSpeed" becomes "Sprint
            // Speed".
            return Regex.Replace(n, "(?<=[a-z0-9])(?=[A-Z])", " ");
        }
    }
}
