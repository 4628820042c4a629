using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace RepoHudPlus;

public partial class HudPlus : MonoBehaviour
{
    /// <summary>
    /// One entry per text found holding a player name. It records whether that text names the host,
    /// the last text written, and whether the tag sits beside the box.
    /// </summary>
    private sealed class NameLabel
    {
        public TMP_Text t;
        public bool isHost;
        public string seen;
        public bool separate;
        /// The lobby-row test walks the parent path — once per text,
        /// never per frame.
        public bool lobbyChecked;
        public bool lobbyRow;
    }

    private void ScanHost()
    {
        /// The spectating state changed: scan again right away.
        if (lastSpectating != hostScanSpectating)
        {
            hostScanSpectating = lastSpectating;
            // Zero lets the time check below pass on this same call.
            nextHostScan = 0f;
        }
        if (Time.unscaledTime < nextHostScan) return;
        // Scans run every 0.25 s while spectating, else every 0.5 s.
        nextHostScan = Time.unscaledTime + (lastSpectating ? 0.25f : 0.5f);
        if (!Plugin.HostEnabled.Value) { RemoveHostTags(); return; }

        var pn = ReflectionUtil.GetTypeByName("Photon.Pun.PhotonNetwork") ?? ReflectionUtil.GetTypeByName("PhotonNetwork");
        var room = pn != null ? ReflectionUtil.Get(pn, "CurrentRoom") : null;
        /// One player is not a room: with fewer than two players there is
        /// no host to tag.
        int online = 0;
        // A count that fails to convert stays 0 and is treated as no room.
        if (room != null) try { online = Convert.ToInt32(ReflectionUtil.Get(room, "PlayerCount")); } catch { }
        if (room == null || online < 2) { RemoveHostTags(); return; }
        var host = FindHostName();
        if (host != lastHostName)
        {
            lastHostName = host;
            Plugin.Log.LogInfo($"[Host] master client: {(string.IsNullOrEmpty(host) ? "(unknown)" : host)}");
        }
        /// No name, no tag.
        if (string.IsNullOrEmpty(host)) { RemoveHostTags(); return; }
        try
        {
            var tag = HostTag;
            var names = PlayerNames(host);
            foreach (var t in Object.FindObjectsOfType<TMP_Text>())
            {
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                // Texts under this HUD's own root are never tagged.
                if (root != null && t.transform.IsChildOf(root)) continue;
                string s = t.text ?? "";
                // Name labels are short. Texts over 120 characters are skipped to keep the scan
                // cheap.
                if (s.Length == 0 || s.Length > 120) continue;
                var nm = NameIn(s, names);
                if (nm == null)
                {
                    /// No player name in the text: strip any tag from a
                    /// past scan.
                    if (s.Contains(tag)) t.text = s.Replace(tag, "");
                    continue;
                }
                bool ranked = s.Contains("<link=\"rk\">");
                string bare = (ranked ? RankRx.Replace(s, "") : s).Replace(tag, "").Trim();
                string shown = (t.GetParsedText() ?? "").Replace("<color=#B8541A>", "").Replace("</color>", "").Trim();
                /// One of the two, the text without tags and rank pill or
                /// its shown form without the rank word and host tag, must
                /// be exactly this nickname.
                if (ranked && shown.LastIndexOf(' ') > 0) shown = shown.Substring(0, shown.LastIndexOf(' ')).Trim();
                // The trailing "[" + HostWord + "]" is removed. The extra 2 is the two brackets.
                if (shown.EndsWith("[" + HostWord + "]")) shown = shown.Substring(0, shown.Length - HostWord.Length - 2).Trim();
                if (bare.Length == 0 && shown.Length == 0) continue;
                bool ok = string.Equals(bare, nm, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(shown, nm, StringComparison.OrdinalIgnoreCase);
                /// A shown text only a little longer than the nickname that
                /// contains it matches too. Names of three or more letters
                /// only: shorter ones are too common to prove a match.
                if (!ok && nm.Length >= 3 && shown.Length <= nm.Length + 4 && shown.IndexOf(nm, StringComparison.OrdinalIgnoreCase) >= 0) ok = true;
                if (!ok)
                {
                    if (s.Contains(tag)) t.text = s.Replace(tag, "");
                    /// A few texts that contain the host name yet did not
                    /// match are logged, throttled.
                    else if (hostMissLogs < 12 && Time.unscaledTime >= nextHostMissLog
                        && shown.Length <= 80 && shown.IndexOf(host, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // At most 12 such lines per session, at least 4 s apart.
                        hostMissLogs++;
                        nextHostMissLog = Time.unscaledTime + 4f;
                        Plugin.Log.LogInfo($"[Host] a text contains the host name but was not tagged: '{shown}' at {PathOf(t.transform)}");
                    }
                    continue;
                }
                // Non-host names are tracked too, so a text can be untagged once the host changes.
                bool tagIt = string.Equals(nm, host, StringComparison.OrdinalIgnoreCase);
                int gid = t.GetInstanceID();
                // Keyed by instance id, so the same text keeps its entry across scans.
                if (!nameLabels.TryGetValue(gid, out var nl))
                    nameLabels[gid] = nl = new NameLabel { t = t };
                nl.isHost = tagIt;

                /// Read once per text: the walk up the hierarchy would
                /// otherwise rerun every scan.
                if (!nl.lobbyChecked)
                {
                    nl.lobbyChecked = true;
                    nl.lobbyRow = PathOf(t.transform).IndexOf("Player Listed Lobby", StringComparison.OrdinalIgnoreCase) >= 0;
                }

                bool sep = SideHostTag;
                if (sep != nl.separate)
                {
                    nl.separate = sep;
                    Plugin.Log.LogInfo($"[Host] {(sep ? "the name is too long for the tag inside the box: the tag goes beside the box" : "the tag fits inside the name again")}");
                    // With the tag beside the box, the inline copy is removed so it never shows
                    // twice.
                    if (sep && t.text != null && t.text.Contains(tag)) t.text = t.text.Replace(tag, "");
                }

                if (!tagIt)
                {
                    if (s.Contains(tag)) t.text = s.Replace(tag, "");
                }
                /// The final text is remembered, so the per-frame pass can
                /// tell when the game sets its text again.
                nl.seen = t.text;
            }

            /// Every text the host's name was found in.
            hostTargets.Clear();
            // Rebuilt from the entries each scan. Texts Unity has destroyed drop out through its
            // null check.
            foreach (var nl in nameLabels.Values)
                if (nl.isHost && nl.t != null) hostTargets.Add(nl.t);
            if (hostTargets.Count != lastHostCount)
            {
                lastHostCount = hostTargets.Count;
                Plugin.Log.LogInfo($"[Host] tagging {hostTargets.Count} text(s) for {host}{(hostTargets.Count > 0 ? ": " + PathOf(hostTargets[0].transform) : "")}");
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Host] scan failed: {ex.Message}"); }
    }

    /// Strip the tag wherever the scan tagged something — a mode switch
    /// or a pass that changed who the host is could otherwise leave a
    /// player holding it.
    private void RemoveHostTags()
    {
        var tag = HostTag;
        foreach (var nl in nameLabels.Values)
            if (nl.t != null && nl.t.text != null && nl.t.text.Contains(tag))
                nl.t.text = nl.t.text.Replace(tag, "");
        foreach (var t in hostTargets)
            if (t != null && t.text != null && t.text.Contains(tag)) t.text = t.text.Replace(tag, "");
        foreach (var side in hostSide.Values)
            if (side != null) Destroy(side.gameObject);
        hostSide.Clear();

        // Emptied so the next scan starts from nothing.
        hostTargets.Clear();
        nameLabels.Clear();
    }

    /// Per frame: a known text whose value changed is checked again — one
    /// that no longer carries the host's name loses the tag, one that does
    /// gets it back, and a host text that lost its tag has it re-applied.
    private void EnforceHostTags()
    {
        if (nameLabels.Count == 0) return;
        string host = lastHostName;
        if (string.IsNullOrEmpty(host)) return;
        string tag = HostTag;
        nameLabelStale.Clear();
        foreach (var kv in nameLabels)
        {
            var nl = kv.Value;
            var t = nl.t;
            if (t == null) { nameLabelStale.Add(kv.Key); continue; }
            string cur = t.text ?? "";
            /// A host text whose tag sits beside its box keeps no tag
            /// inside; it leaves that state once it no longer names the host.
            if (nl.isHost && nl.separate)
            {
                // A reference check, not a content compare: any new string the game assigns counts
                // as a change, even with equal content, and costs only one extra test. An
                // unchanged reference skips the work every frame.
                if (!ReferenceEquals(cur, nl.seen))
                {
                    if (TextIsHost(cur, host, tag))
                    {
                        // A separate host text keeps its tag outside, so any inline tag is
                        // removed.
                        if (cur.Contains(tag)) t.text = cur.Replace(tag, "");
                        nl.seen = t.text;
                    }
                    else nl.separate = false;
                }
                if (nl.separate) continue;
                // Re-read, since the line above may have written the text.
                cur = t.text ?? "";
            }
            // A host text that still carries its tag needs nothing more.
            if (nl.isHost && cur.Contains(tag)) { nl.seen = cur; continue; }
            // A non-host text whose value did not change is skipped.
            if (!nl.isHost && ReferenceEquals(cur, nl.seen)) continue;

            if (TextIsHost(cur, host, tag))
            {
                // Rich text is switched on first, so markup in the tag is parsed rather than drawn
                // as characters.
                if (!t.richText) t.richText = true;
                if (!cur.Contains(tag)) t.text = cur + tag;
                if (!nl.isHost) { nl.isHost = true; hostTargets.Add(t); }
            }
            else
            {
                if (cur.Contains(tag)) t.text = cur.Replace(tag, "");
                // Separate is reset too, so a later host text starts inline.
                if (nl.isHost) { nl.isHost = false; nl.separate = false; hostTargets.Remove(t); }
            }
            nl.seen = t.text;
        }
        // Stale keys are removed after the loop, because a Dictionary cannot be changed while it
        // is enumerated. The same holds for the hostSide sweep below.
        foreach (int k in nameLabelStale) nameLabels.Remove(k);
        PlaceHostSide();
    }

    /// Beside the host text's own rect when the tag does not go inside
    /// the name, on the lobby page only. State and text are written only
    /// on a change.
    private void PlaceHostSide()
    {
        if (hostSide.Count == 0 && nameLabels.Count == 0) return;
        /// The lobby check runs only when some text has its tag beside
        /// the box.
        bool lobbyNow = false;
        // IsLobbyNow runs only when some text is separate. Otherwise lobbyNow stays false and
        // every side label is hidden.
        foreach (var x in nameLabels.Values) if (x.separate) { lobbyNow = IsLobbyNow(); break; }
        foreach (var kv in nameLabels)
        {
            var nl = kv.Value;
            hostSide.TryGetValue(kv.Key, out var side);
            if (!(nl.isHost && nl.separate && nl.t != null && nl.t.gameObject.activeInHierarchy && lobbyNow))
            {
                if (side != null && side.gameObject.activeSelf) side.gameObject.SetActive(false);
                continue;
            }
            var parent = nl.t.transform.parent as RectTransform;
            if (parent == null) continue;
            if (side == null) { side = NewHostSideLabel(nl.t, parent); hostSide[kv.Key] = side; }
            if (!side.gameObject.activeSelf) side.gameObject.SetActive(true);
            var marker = "[" + HostWord + "]";
            if (side.text != marker) side.text = marker;
            // The marker is 1.3 times the row's font size, and its rect is 14 by 1.6 font sizes. A
            // 20-point row gives 26 points and a 364 by 41.6 rect. Both are written only when the
            // size moves by more than 0.01.
            float fs = nl.t.fontSize * 1.3f;
            if (Mathf.Abs(side.fontSize - fs) > 0.01f)
            {
                side.fontSize = fs;
                side.rectTransform.sizeDelta = new Vector2(fs * 14f, fs * 1.6f);
            }
            try
            {
                var b = nl.t.textBounds;
                var tr = nl.t.transform;
                // Left edge of the text's bounds at its vertical middle, in world space. The
                // label's pivot is its right edge, so it ends a gap of 0.35 of the text height
                // left of the name. A 20-unit-high text leaves a 7-unit gap.
                var w = tr.TransformPoint(new Vector3(b.min.x, b.center.y, 0f));
                float vh = tr.TransformVector(new Vector3(0f, b.size.y, 0f)).magnitude;
                side.rectTransform.position = new Vector3(w.x - vh * 0.35f, w.y, w.z);
            }
            catch { }
        }
        List<int> gone = null;
        foreach (var kv in hostSide)
            if (kv.Value == null || !nameLabels.ContainsKey(kv.Key))
                (gone ??= new List<int>()).Add(kv.Key);
        if (gone != null)
            foreach (int k in gone)
            {
                if (hostSide[k] != null) Destroy(hostSide[k].gameObject);
                hostSide.Remove(k);
            }
    }

    /// A plain text beside the box, in the row label's font.
    private TextMeshProUGUI NewHostSideLabel(TMP_Text src, RectTransform row)
    {
        var rt = NewRt("RepoHudPlusHostTag", row);
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
        // The pivot sits at the right edge, so the label grows leftward away from the name.
        rt.pivot = new Vector2(1f, 0.5f);
        var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
        t.raycastTarget = false;
        t.enableWordWrapping = false;
        t.overflowMode = TextOverflowModes.Overflow;
        // Rich text off: the brackets and word show literally.
        t.richText = false;
        t.alignment = TextAlignmentOptions.MidlineRight;
        t.font = src.font;
        if (src.fontSharedMaterial != null) t.fontSharedMaterial = src.fontSharedMaterial;
        Loc.EnsureFont(t.font);
        t.color = new Color(0.72f, 0.33f, 0.1f);
        return t;
    }

    /// True on the lobby menu: the game's own flag says so, or the scene
    /// name holds both "lobby" and "menu".
    private bool IsLobbyNow()
    {
        string sc = SceneManager.GetActiveScene().name ?? "";
        if (SemiBool("RunIsLobbyMenu")) return true;
        return sc.IndexOf("lobby", StringComparison.OrdinalIgnoreCase) >= 0
            && sc.IndexOf("menu", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// A room id rather than a name a player gave: empty, eight or more
    /// digits, or a long string of hex digits and dashes.
    private static bool LooksLikeId(string n)
    {
        if (string.IsNullOrEmpty(n)) return true;
        bool digits = n.Length >= 8;
        foreach (char c in n) if (!char.IsDigit(c)) { digits = false; break; }
        if (digits) return true;
        if (n.Length >= 24 && n.IndexOf(' ') < 0)
        {
            int hex = 0;
            foreach (char c in n) if (Uri.IsHexDigit(c) || c == '-') hex++;
            if (hex >= n.Length - 1) return true;
        }
        return false;
    }

    /// A player-given room name the game keeps in its own managers: any
    /// string field named for a server, room or lobby name on their live
    /// instances that is not the room id. Cached once found; the
    /// candidates are logged once.
    private string FindRoomName(string roomId)
    {
        // Only a found name is cached. While none is found, the managers are searched again on
        // every info pass.
        if (!string.IsNullOrEmpty(lobbyNameCache)) return lobbyNameCache;
        var candidates = new List<string>();
        string found = null;
        foreach (var typeName in new[] { "DataDirector", "SteamManager", "NetworkConnect", "GameManager", "NetworkManager", "MenuPageLobby", "MenuPageServerList" })
        {
            var type = ReflectionUtil.GetTypeByName(typeName);
            if (type == null) continue;
            var inst = ReflectionUtil.Get(type, "instance", "Instance");
            if (!ReflectionUtil.Alive(inst)) continue;
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (f.FieldType != typeof(string)) continue;
                string fn = f.Name.ToLowerInvariant();
                if (!fn.Contains("name")) continue;
                if (!fn.Contains("server") && !fn.Contains("room") && !fn.Contains("lobby")) continue;
                string v;
                try { v = f.GetValue(inst) as string; } catch { continue; }
                if (string.IsNullOrWhiteSpace(v)) continue;
                candidates.Add(typeName + "." + f.Name + "=" + v);
                // The first non-id value that differs from the room id wins, so the order of the
                // type list sets priority.
                if (found == null && !LooksLikeId(v.Trim()) && v.Trim() != roomId) found = v.Trim();
            }
        }
        if (!lobbyNameLogged)
        {
            lobbyNameLogged = true;
            Plugin.Log.LogInfo($"[Lobby] room name candidates: {(candidates.Count == 0 ? "(none)" : string.Join(" | ", candidates))} -> {found ?? "none"}");
            foreach (var dumpType in new[] { "DataDirector", "SteamManager", "NetworkConnect" })
                ReflectionUtil.Dump(dumpType, "name", "server", "room", "lobby");
        }
        if (found != null) lobbyNameCache = found;
        return found;
    }

    private void HideLobbyInfo()
    {
        if (lobbyWrap != null && lobbyWrap.gameObject.activeSelf) lobbyWrap.gameObject.SetActive(false);
    }

    private void DestroyLobbyInfo()
    {
        if (lobbyWrap != null) Destroy(lobbyWrap.gameObject);
        lobbyWrap = null;
        // Null references make the next info pass rebuild the block.
        lobbyPlayers = lobbyRoom = null;
        lobbyCanvas = null;
    }

    /// Where the lobby info block sits: the root canvas of the LOBBY
    /// title, or else of a host text, and inside the lobby page when the
    /// text sits under one.
    private UnityEngine.Canvas? FindLobbyCanvas(out TMP_Text? fontSource, out Transform? pageRoot)
    {
        fontSource = null;
        pageRoot = null;
        TMP_Text? title = null;
        foreach (var t in Object.FindObjectsOfType<TMP_Text>())
        {
            if (t == null || !t.gameObject.activeInHierarchy) continue;
            if (lobbyWrap != null && t.transform.IsChildOf(lobbyWrap)) continue;
            if (root != null && t.transform.IsChildOf(root)) continue;
            string p = (t.GetParsedText() ?? "").Trim();
            // The first text whose parsed form is exactly LOBBY is taken as the title.
            if (title == null && string.Equals(p, "LOBBY", StringComparison.OrdinalIgnoreCase)) title = t;
        }
        TMP_Text? hostText = null;
        foreach (var t in hostTargets)
            if (t != null) { hostText = t; break; }
        /// The font comes off a host text when there is one, else off
        /// the title.
        fontSource = hostText != null ? hostText : title;
        var anchor = title != null ? title : hostText;
        if (anchor == null || anchor.canvas == null) return null;
        var page = ReflectionUtil.GetTypeByName("MenuPageLobby");
        if (page != null)
        {
            // The lookup also checks the text's own object before its parents.
            var pg = anchor.GetComponentInParent(page);
            if (pg != null) pageRoot = pg.transform;
        }
        // The root canvas, so a nested canvas's rect does not set the block's size.
        return anchor.canvas.rootCanvas;
    }

    private void ScanLobbyInfo()
    {
        if (Time.unscaledTime < nextLobbyInfo) return;
        nextLobbyInfo = Time.unscaledTime + 0.4f;
        if (!Plugin.LobbyInfoEnabled.Value || !IsLobbyNow())
        {
            HideLobbyInfo();
            return;
        }
        try
        {
            string name = null; int players = -1; int max = 6;
            var pn = ReflectionUtil.GetTypeByName("Photon.Pun.PhotonNetwork") ?? ReflectionUtil.GetTypeByName("PhotonNetwork");
            var room = pn != null ? ReflectionUtil.Get(pn, "CurrentRoom") : null;
            if (room != null)
            {
                name = (ReflectionUtil.Get(room, "Name") ?? "").ToString().Trim();
                var n = ReflectionUtil.Get(room, "PlayerCount");
                if (n != null) { try { players = Convert.ToInt32(n); } catch { } }
                var m = ReflectionUtil.Get(room, "MaxPlayers");
                // Only 1 to 99 is accepted. Zero or anything else keeps the default of 6.
                if (m != null) { try { int mx = Convert.ToInt32(m); if (mx > 0 && mx < 100) max = mx; } catch { } }
                if (!lobbyPropsLogged)
                {
                    if (ReflectionUtil.Get(room, "CustomProperties") is IDictionary props)
                    {
                        lobbyPropsLogged = true;
                        var parts = new List<string>();
                        foreach (DictionaryEntry e in props) parts.Add($"{e.Key}={e.Value}");
                        Plugin.Log.LogInfo($"[Lobby] room '{name}' players {players} custom properties: {string.Join(" | ", parts)}");
                    }
                }
            }
            // Fallback when the room count is unreadable: the length of the player list.
            if (players < 0 && pn != null && ReflectionUtil.Get(pn, "PlayerList") is Array list) players = list.Length;
            // With no count at all, nothing is shown.
            if (players < 0) { HideLobbyInfo(); return; }
            /// The room's own name: the server-name room property, else a
            /// name the game's managers hold. A room id is not shown.
            string roomName = null;
            if (room != null && ReflectionUtil.Get(room, "CustomProperties") is IDictionary cp)
            {
                string key = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("DataDirector"), "SERVER_NAME_PROP_KEY") as string;
                // "server_name" is used when the game's key constant cannot be read.
                if (string.IsNullOrEmpty(key)) key = "server_name";
                if (cp.Contains(key) && cp[key] != null) roomName = cp[key].ToString().Trim();
            }
            if (string.IsNullOrEmpty(roomName))
                roomName = FindRoomName(name);
            if (!string.IsNullOrEmpty(roomName)) name = roomName;
            bool named = !LooksLikeId(name);
            /// The block is built once and built again only when its
            /// canvas or wrapper is gone.
            var canvas = lobbyCanvas != null ? lobbyCanvas : null;
            if (canvas == null || lobbyWrap == null)
            {
                var found = FindLobbyCanvas(out var fontSrc, out var pageRoot);
                if (found == null) { HideLobbyInfo(); return; }
                // Whatever was left of an earlier block is destroyed before rebuilding, so two
                // blocks never coexist.
                DestroyLobbyInfo();
                canvas = lobbyCanvas = found;
                lobbyWrap = NewRt("RepoHudPlusLobbyInfo", pageRoot != null ? pageRoot : canvas.transform);
                lobbyWrap.anchorMin = lobbyWrap.anchorMax = lobbyWrap.pivot = new Vector2(0.5f, 0.5f);
                // Last sibling draws above the page's other children.
                lobbyWrap.SetAsLastSibling();
                lobbyInPage = pageRoot != null;
                lobbyPlayers = NewLobbyLabel("Players", lobbyWrap, fontSrc);
                lobbyRoom = NewLobbyLabel("Room", lobbyWrap, fontSrc);
                if (!lobbyInfoLogged)
                {
                    lobbyInfoLogged = true;
                    Plugin.Log.LogInfo($"[Lobby] room info shown on canvas {canvas.name} ({canvas.renderMode}), font {(fontSrc != null && fontSrc.font != null ? fontSrc.font.name : "default")}");
                }
            }
            lobbyWrap.gameObject.SetActive(true);
            var cr = canvas.transform as RectTransform;
            float ch = cr.rect.height;
            // A canvas under one unit high has no layout yet. Placement waits for the next pass,
            // with the wrapper already active.
            if (ch < 1f) return;
            /// Inside the lobby page the block takes the root canvas's
            /// size, rotation, scale and center.
            if (lobbyInPage)
            {
                var holder = lobbyWrap.parent;
                lobbyWrap.sizeDelta = cr.rect.size;
                lobbyWrap.rotation = cr.rotation;
                var sp = holder.lossyScale;
                var sc = cr.lossyScale;
                // Local scale is the root canvas's world scale divided by the holder's, so the
                // block ends up at the root canvas's world scale. A zero holder axis falls back to
                // 1 rather than dividing by zero.
                lobbyWrap.localScale = new Vector3(sp.x != 0f ? sc.x / sp.x : 1f, sp.y != 0f ? sc.y / sp.y : 1f, 1f);
                lobbyWrap.position = cr.TransformPoint(cr.rect.center);
            }
            float scale = Plugin.LobbyInfoScale.Value;
            // Offsets are in pixels of a 1080-high canvas and scale with the real height: 100 on a
            // 540-high canvas moves 50. Y is negated, so a positive offset moves the block down.
            float ox = Plugin.LobbyInfoOffsetX.Value / 1080f * ch, oy = Plugin.LobbyInfoOffsetY.Value / 1080f * ch;
            /// Two lines stacked at one anchor point, counts above the
            /// room name. Offsets are given for a 1080-pixel-high canvas.
            PlaceLobbyLabel(lobbyPlayers, 0.506f, 0.712f, ox, -oy, ch * 0.046f * scale, LobbyGrey, Loc.Players() + players + "/" + max);
            lobbyRoom.gameObject.SetActive(named);
            // A name that looks like an id is hidden, not shown.
            if (named) PlaceLobbyLabel(lobbyRoom, 0.506f, 0.662f, ox, -oy, ch * 0.034f * scale, LobbyOrange, name.ToUpperInvariant());
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Lobby] room info failed: {ex.Message}"); }
    }

    /// A text for the info block in the source text's font and style.
    private TextMeshProUGUI NewLobbyLabel(string name, RectTransform parent, TMP_Text fontSrc)
    {
        var t = NewRt(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        t.raycastTarget = false;
        t.enableWordWrapping = false;
        t.overflowMode = TextOverflowModes.Overflow;
        t.richText = true;
        t.alignment = TextAlignmentOptions.MidlineLeft;
        if (fontSrc != null && fontSrc.font != null) t.font = fontSrc.font;
        else if (fontAsset != null) t.font = fontAsset;
        Loc.EnsureFont(t.font);
        if (fontSrc != null && fontSrc.fontSharedMaterial != null) t.fontSharedMaterial = fontSrc.fontSharedMaterial;
        if (fontSrc != null) { t.fontStyle = fontSrc.fontStyle; t.characterSpacing = fontSrc.characterSpacing; }
        return t;
    }

    /// One line of the block: pivot at the left, middle, so the two lines
    /// share their left edge. Font size, color and text are written only
    /// on a change — each setter call marks the canvas dirty.
    private static void PlaceLobbyLabel(TextMeshProUGUI t, float ax, float ay, float ox, float oy,
        float size, Color col, string text)
    {
        var anchor = new Vector2(ax, ay);
        var rt = t.rectTransform;
        rt.anchorMin = rt.anchorMax = anchor;
        rt.pivot = new Vector2(0f, 0.5f);
        rt.anchoredPosition = new Vector2(ox, oy);
        // The rect is 24 font sizes wide and 1.4 high. With overflow on, longer text still draws
        // past it.
        rt.sizeDelta = new Vector2(size * 24f, size * 1.4f);
        if (Mathf.Abs(t.fontSize - size) > 0.01f) t.fontSize = size;
        if (t.color != col) t.color = col;
        if (t.text != text) t.text = text;
    }

    private static string UpgName(string field)
    {
        // 13 is the length of "playerUpgrade". Any other field name passes through unchanged.
        var strip = field.StartsWith("playerUpgrade", StringComparison.OrdinalIgnoreCase) ? field.Substring(13) : field;
        return Loc.UpgradeName(strip, PrettyUpgrade(field));
    }

    private static string PrettyUpgrade(string field)
    {
        var s = field.StartsWith("playerUpgrade", StringComparison.OrdinalIgnoreCase) ? field.Substring(13) : field;
        // A space goes before each capital that follows a lowercase letter or digit.
        // "playerUpgradeMapPlayerCount" becomes "Map Player Count".
        return System.Text.RegularExpressions.Regex.Replace(s, "(?<=[a-z0-9])(?=[A-Z])", " ");
    }
}
