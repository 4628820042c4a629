using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        // Place colours: gold, silver, bronze, then grey for every later place.
        private static readonly Color[] RankCols = { new Color(1f, 0.8f, 0.15f), new Color(0.8f, 0.85f, 0.92f), new Color(0.87f, 0.52f, 0.24f), new Color(0.64f, 0.64f, 0.68f) };
        private static readonly Color NoticeRed = new Color(1f, 0.22f, 0.2f);
        private static readonly Color NoticeGreen = new Color(0.35f, 1f, 0.42f);
        private const int NoticeMax = 5;
        private int noticeLogs;

        // ---- arena ranking --------------------------------------------

        /// <summary>
        /// In the arena, every 0.25 s: who stands and who was just eliminated. An eliminated
        /// player's final place is the count of players standing when the arena started, minus
        /// those out before them; it is written after their name in the game's texts that show it.
        /// </summary>
        void ScanRanking()
        {
            if (Time.unscaledTime < nextRankScan) return;
            nextRankScan = Time.unscaledTime + 0.25f;
            if (!Plugin.RankEnabled.Value) { if (rankTargets.Count > 0) ClearRankLabels(); return; }
            bool arena = DetectArena();
            if (arena != inArena)
            {
                // A new arena starts with nobody out; leaving one takes its places away.
                inArena = arena;
                arenaNames.Clear(); arenaAliveSeen.Clear(); deathOrder.Clear(); rankByName.Clear(); arenaTotal = 0;
                ClearRankLabels();
                Plugin.Log.LogInfo("[Rank] in the arena: " + arena);
            }
            if (!arena) return;
            try
            {
                Type avT = ReflectionUtil.GetTypeByName("PlayerAvatar");
                UnityEngine.Object[] avs = avT != null ? FindObjectsOfType(avT) : new UnityEngine.Object[0];
                if (avs.Length == 0)
                {
                    if (Time.unscaledTime >= nextRankDiag) { nextRankDiag = Time.unscaledTime + 10f; Plugin.Log.LogInfo("[Rank] no players in the arena yet"); }
                    return;
                }
                foreach (UnityEngine.Object o in avs)
                {
                    string nm = (ReflectionUtil.Get(o, "playerName") as string ?? "").Trim();
                    if (nm.Length > 0) arenaNames[o.GetInstanceID()] = nm;
                    if (!PlayerDown(o)) arenaAliveSeen.Add(o.GetInstanceID());
                }
                // Until the first elimination, everyone seen standing counts toward the places.
                if (deathOrder.Count == 0) arenaTotal = arenaAliveSeen.Count;
                foreach (UnityEngine.Object o in avs)
                {
                    int id = o.GetInstanceID();
                    // Only a player once seen standing is eliminated, and only once.
                    if (!PlayerDown(o) || !arenaAliveSeen.Contains(id) || deathOrder.Contains(id)) continue;
                    deathOrder.Add(id);
                    int place = Mathf.Max(1, arenaTotal - deathOrder.Count + 1);
                    if (!arenaNames.TryGetValue(id, out string who)) continue;
                    rankByName[who] = place;
                    if (rankPlacedLogs < 12) { rankPlacedLogs++; Plugin.Log.LogInfo("[Rank] " + who + " is out: " + Loc.Ordinal(place) + " of " + arenaTotal); }
                }
                if (rankByName.Count == 0) return;
                PlaceRankLabels();
            }
            catch (Exception e)
            {
                if (rankMissLogs < 8) { rankMissLogs++; Plugin.Log.LogWarning("[Rank] scan failed: " + e.Message); }
            }
        }

        // Every game text that shows exactly a ranked name (apart from markup, the host tag and a
        // place already written) gets the place after it; a text that no longer shows one loses it.
        void PlaceRankLabels()
        {
            string tag = HostTag;
            var names = new List<string>(rankByName.Keys).ToArray();
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<int>();
            foreach (TMP_Text t in FindObjectsOfType<TMP_Text>())
            {
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                if (root != null && t.transform.IsChildOf(root)) continue;
                string s = t.text ?? "";
                if (s.Length == 0 || s.Length > 120) continue;
                string bare = MarkupRx.Replace(RankRx.Replace(s, "").Replace(tag, ""), "").Trim();
                if (!rankByName.TryGetValue(bare, out int place))
                {
                    if (!rankTagSkipLogged && bare.Length <= 40 && NameIn(bare, names) != null)
                    {
                        rankTagSkipLogged = true;
                        Plugin.Log.LogInfo("[Rank] a text holds a ranked name among other words, left as it is: '" + bare + "' (" + PathOf(t.transform) + ")");
                    }
                    continue;
                }
                found.Add(bare);
                seen.Add(t.GetInstanceID());
                rankTargets[t.GetInstanceID()] = new KeyValuePair<TMP_Text, int>(t, place);
                if (!rankPlacedLogged) { rankPlacedLogged = true; Plugin.Log.LogInfo("[Rank] place shown on " + PathOf(t.transform)); }
            }
            List<int> stale = null;
            foreach (var kv in rankTargets)
            {
                TMP_Text t = kv.Value.Key;
                if (!seen.Contains(kv.Key))
                {
                    (stale ??= new List<int>()).Add(kv.Key);
                    if (t != null && t.text != null && t.text.Contains("<link=\"rk\">")) t.text = RankRx.Replace(t.text, "");
                    continue;
                }
                int place = kv.Value.Value;
                string col = ColorUtility.ToHtmlStringRGB(RankCols[Mathf.Min(place, RankCols.Length) - 1]);
                string want = RankRx.Replace(t.text ?? "", "") + " <link=\"rk\"><color=#" + col + ">" + Loc.Ordinal(place) + "</color></link>";
                // Written only when it differs, so the game's own text is not touched every scan.
                if (t.text != want) t.text = want;
            }
            if (stale != null) foreach (int k in stale) rankTargets.Remove(k);
            if (rankMissLogs < 8 && Time.unscaledTime >= nextRankMissLog)
                foreach (string n in names)
                    if (!found.Contains(n))
                    {
                        rankMissLogs++;
                        nextRankMissLog = Time.unscaledTime + 5f;
                        Plugin.Log.LogInfo("[Rank] no text shows " + n + " (" + Loc.Ordinal(rankByName[n]) + ") yet");
                        break;
                    }
        }

        /// <summary>Takes the written places out of the texts that carry them.</summary>
        void ClearRankLabels()
        {
            foreach (var kv in rankTargets)
            {
                TMP_Text t = kv.Value.Key;
                if (t != null && t.text != null && t.text.Contains("<link=\"rk\">")) t.text = RankRx.Replace(t.text, "");
            }
            rankTargets.Clear();
        }

        /// <summary>The game's SemiFunc.RunIsArena; false when it is missing or fails.</summary>
        bool DetectArena()
        {
            try
            {
                if (!runIsArenaSearched)
                {
                    // Set before the lookup, so a missing method is searched for only once.
                    runIsArenaSearched = true;
                    runIsArena = ReflectionUtil.GetTypeByName("SemiFunc")?.GetMethod("RunIsArena",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                    Plugin.Log.LogInfo("[Rank] SemiFunc.RunIsArena " + (runIsArena != null ? "found" : "NOT found (no arena ranking)"));
                }
                if (runIsArena != null && runIsArena.Invoke(null, null) is bool b) return b;
            }
            catch { }
            return false;
        }

        // deadSet (or isDead) first; a health of 0 or less when neither exists. Null is not down.
        static bool PlayerDown(object av)
        {
            if (ReflectionUtil.Get(av, "deadSet", "isDead") is bool b) return b;
            float hp = ReflectionUtil.Float(ReflectionUtil.Get(av, "playerHealth"), "health");
            return !float.IsNaN(hp) && hp <= 0f;
        }

        // ---- notices: who left or joined the room ---------------------

        /// <summary>
        /// Every 0.25 s compares the room's players (by actor number) with the last look: who left
        /// gets a red line (kicked, when the kick was seen), who joined a late-join room a green
        /// one. Every frame lays the lines out.
        /// </summary>
        void ScanPlayerChanges()
        {
            if (!Plugin.NoticesEnabled.Value)
            {
                notices.Clear(); actorNames.Clear(); joinPending.Clear();
                foreach (var t in noticeTexts) if (t != null) Show(t.gameObject, false);
                return;
            }
            if (Time.unscaledTime >= nextPlayerScan)
            {
                nextPlayerScan = Time.unscaledTime + 0.25f;
                ReadRoomPlayers();
            }
            LayoutNotices();
        }

        void ReadRoomPlayers()
        {
            InstallKickHook();
            try
            {
                Type pn = ReflectionUtil.GetTypeByName("Photon.Pun.PhotonNetwork") ?? ReflectionUtil.GetTypeByName("PhotonNetwork");
                object room = pn != null ? ReflectionUtil.Get(pn, "CurrentRoom") : null;
                // Out of a room nobody is remembered: the next room's players are taken as found.
                if (room == null) { actorNames.Clear(); joinPending.Clear(); return; }
                var now = new Dictionary<int, string>();
                if (ReflectionUtil.Get(pn, "PlayerList") is Array list)
                    foreach (object p in list)
                    {
                        object an = ReflectionUtil.Get(p, "ActorNumber");
                        if (an != null) now[Convert.ToInt32(an)] = (ReflectionUtil.Get(p, "NickName") ?? "").ToString().Trim();
                    }
                if (now.Count == 0) return;

                // The first look at a room only learns who is there.
                bool first = actorNames.Count == 0;
                bool late = LateJoinRoom(room);
                foreach (var kv in now)
                {
                    bool had = actorNames.ContainsKey(kv.Key);
                    if (had && !joinPending.Contains(kv.Key))
                    {
                        if (kv.Value.Length > 0) actorNames[kv.Key] = kv.Value;
                        continue;
                    }
                    actorNames[kv.Key] = kv.Value;
                    if (first) continue;
                    // A joiner whose name has not arrived yet waits for it.
                    if (kv.Value.Length == 0) { joinPending.Add(kv.Key); continue; }
                    joinPending.Remove(kv.Key);
                    if (late) AddNotice(Loc.JoinedRoom(kv.Value), true);
                    else if (joinSkipLogs < 10) { joinSkipLogs++; Plugin.Log.LogInfo("[Notices] " + kv.Value + " joined; not a late-join room, so no line"); }
                }

                List<int> gone = null;
                foreach (int a in actorNames.Keys) if (!now.ContainsKey(a)) (gone ??= new List<int>()).Add(a);
                if (gone == null) return;
                foreach (int a in gone)
                {
                    string nm = actorNames[a];
                    actorNames.Remove(a);
                    joinPending.Remove(a);
                    // Who left before their name was known gets no line.
                    if (nm.Length == 0) continue;
                    // A leave within 10 s of a kick of that player is the kick.
                    bool kicked = Time.unscaledTime - lastKickAt < 10f
                        && (a == lastKickActor || string.Equals(nm, lastKickName, StringComparison.OrdinalIgnoreCase));
                    AddNotice(kicked ? Loc.Kicked(nm) : Loc.LeftRoom(nm), false);
                }
            }
            catch (Exception e)
            {
                if (noticeLogs < 8) { noticeLogs++; Plugin.Log.LogWarning("[Notices] player scan failed: " + e.Message); }
            }
        }

        // The room's own name, or a name kept in its properties (the one the server list shows).
        static bool LateJoinRoom(object room)
        {
            if (LateJoinRe.IsMatch((ReflectionUtil.Get(room, "Name") ?? "").ToString())) return true;
            if (ReflectionUtil.Get(room, "CustomProperties") is IDictionary props)
                foreach (object v in props.Values)
                    if (v is string sv && LateJoinRe.IsMatch(sv)) return true;
            return false;
        }

        void AddNotice(string text, bool join)
        {
            notices.Add(new Notice { text = text, born = Time.unscaledTime, join = join });
            // Only the newest lines stay.
            while (notices.Count > NoticeMax) notices.RemoveAt(0);
            Plugin.Log.LogInfo("[Notices] " + text);
        }

        /// <summary>
        /// The newest line lowest, older ones above it, at the left edge; while the local player
        /// is dead they stand above the game's list of broken players. Each line slides in from
        /// the left over NoticeSlide and out over the last NoticeSlide of its NoticeLife.
        /// </summary>
        void LayoutNotices()
        {
            float now = Time.unscaledTime;
            notices.RemoveAll(n => now - n.born > NoticeLife);
            if (root == null) return;
            float W = root.rect.width, H = root.rect.height;
            if (H < 1f) return;
            float s = H / 1080f;
            // The lines' texts are made when first needed; a rebuilt overlay makes them again.
            noticeTexts.RemoveAll(x => x == null);
            while (noticeTexts.Count < notices.Count)
            {
                var t = NewText("Notice" + (noticeTexts.Count + 1), root);
                t.alignment = TextAlignmentOptions.MidlineLeft;
                t.fontStyle = FontStyles.Bold;
                t.outlineColor = new Color32(0, 0, 0, 255);
                t.outlineWidth = 0.2f;
                if (fontAsset != null) t.font = fontAsset;
                noticeTexts.Add(t);
            }
            float lineH = 40f * s, w = 900f * s;
            float x0 = 24f * s, bottom = 0.62f * H;
            if (notices.Count > 0 && PlayerDown(ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PlayerAvatar"), "instance")) && FindBrokenList(W, H))
            {
                x0 = blkLeft;
                bottom = blkTop - 6f * s;
            }
            for (int i = 0; i < noticeTexts.Count; i++)
            {
                var t = noticeTexts[i];
                if (i >= notices.Count) { Show(t.gameObject, false); continue; }
                Notice n = notices[notices.Count - 1 - i];
                float age = now - n.born;
                float off = 1f - EaseOut(Mathf.Clamp01(age / NoticeSlide))
                    + EaseOut(Mathf.Clamp01((age - (NoticeLife - NoticeSlide)) / NoticeSlide));
                if (t.text != n.text) t.text = n.text;
                t.fontSize = 30f * s;
                t.color = n.join ? NoticeGreen : NoticeRed;
                // Off means fully past the left edge.
                Place(t.rectTransform, x0 - (x0 + w) * Mathf.Clamp01(off), bottom - (i + 1) * lineH, w, lineH);
                Show(t.gameObject, true);
            }
        }

        // The heading (topmost text) of the game's list of broken players: its left and top in
        // root units go to blkLeft and blkTop. A lost heading is looked for again every 0.5 s.
        bool FindBrokenList(float W, float H)
        {
            if ((blkHead == null || !blkHead.gameObject.activeInHierarchy) && Time.unscaledTime >= nextBlk)
            {
                nextBlk = Time.unscaledTime + 0.5f;
                blkHead = null;
                Type lt = ReflectionUtil.GetTypeByName("SpectateList");
                var list = lt != null ? FindObjectOfType(lt) as Component : null;
                if (list != null)
                {
                    float best = float.MaxValue;
                    foreach (TMP_Text t in list.GetComponentsInChildren<TMP_Text>())
                        if (GlyphBounds(t, W, H, out _, out _, out float top, out _) && top < best) { best = top; blkHead = t; }
                }
            }
            if (blkHead == null || !blkHead.gameObject.activeInHierarchy) return false;
            return GlyphBounds(blkHead, W, H, out blkLeft, out _, out blkTop, out _);
        }

        // Watches the game's kick methods, so that the leave of the player just kicked reads
        // "was kicked". Installed once per session, once the game's types are loaded.
        void InstallKickHook()
        {
            if (kickHooked) return;
            Assembly ga = ReflectionUtil.GetTypeByName("PlayerAvatar")?.Assembly;
            if (ga == null) return;
            kickHooked = true;
            try
            {
                Harmony h = new Harmony("user.repo.hudplus.kick");
                HarmonyMethod pre = new HarmonyMethod(typeof(HudPlus).GetMethod("KickPrefix", BindingFlags.NonPublic | BindingFlags.Static));
                var patched = new List<string>();
                Type[] types;
                try { types = ga.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                foreach (Type ty in types)
                {
                    if (ty == null || ty.ContainsGenericParameters || ty.Name.IndexOf('<') >= 0) continue;
                    foreach (MethodInfo m in ty.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    {
                        if (patched.Count >= 10) break;
                        // A kick names whom it kicks, so methods without parameters are skipped.
                        if (m.IsAbstract || m.IsSpecialName || m.ContainsGenericParameters || m.GetParameters().Length == 0) continue;
                        if (m.Name.IndexOf("kick", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        try { h.Patch(m, prefix: pre); patched.Add(ty.Name + "." + m.Name); }
                        catch (Exception ex) { Plugin.Log.LogWarning("[Notices] could not watch " + ty.Name + "." + m.Name + ": " + ex.Message); }
                    }
                }
                Plugin.Log.LogInfo("[Notices] kick methods watched: " + (patched.Count > 0 ? string.Join(", ", patched) : "(none: a kick reads as a leave)"));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Notices] kick hook failed: " + ex.Message); }
        }

        // The kicked player comes from the arguments: an actor number, a name, or an object with
        // ActorNumber and NickName (a Photon player) or playerName (an avatar).
        static void KickPrefix(object[] __args)
        {
            // Errors are swallowed so the game's own kick always runs.
            try
            {
                int actor = -1;
                string name = null;
                foreach (object a in __args)
                {
                    if (a == null) continue;
                    if (a is int n) { if (actor < 0) actor = n; continue; }
                    if (a is string str) { if (name == null) name = str.Trim(); continue; }
                    if (actor < 0 && ReflectionUtil.Get(a, "ActorNumber") is int an) actor = an;
                    if (name == null) name = (ReflectionUtil.Get(a, "NickName", "playerName") as string)?.Trim();
                }
                if (actor < 0 && string.IsNullOrEmpty(name)) return;
                lastKickActor = actor;
                lastKickName = name;
                lastKickAt = Time.unscaledTime;
            }
            catch { }
        }
    }
}
