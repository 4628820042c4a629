/*
 * Adds extra HUD behaviour to the game from a MonoBehaviour, reading game state through reflection
 * by type and member name. Update runs a set of scans every frame, then every half second detects
 * shop and level state, prunes extraction-point records and, while the HUD root sits on its own
 * fallback canvas, tries to move it onto a game HUD canvas. UpdateMenuInfo overlays player count,
 * room name and run deaths on the pause menu page; it builds the labels once per page and re-fits
 * them to the root canvas on every call. The sceneLoaded handler set up in Awake clears per-scene
 * caches, so the scans start from an empty state in each scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        /// <summary>
        /// Calls ScanDeaths before any check, so the death count stays current even when the
        /// overlay is hidden. Everything after it is inside a try, so a reflection failure only
        /// logs a warning and leaves the labels as they were.
        /// </summary>
        private void UpdateMenuInfo()
        {
            ScanDeaths();
            try
            {
                // The page stays null when the option is off, which takes the hide path below.
                Component page = null;
                if (Plugin.MenuInfoEnabled.Value)
                {
                    object menuManager = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("MenuManager"), new[] { "instance" });
                    if (ReflectionUtil.Alive(menuManager))
                        page = ReflectionUtil.Get(menuManager, new[] { "currentMenuPage" }) as Component;
                }
                if (page == null)
                {
                    // Clearing menuLastPage makes the next opened page count as a page change, so
                    // it skips the throttle.
                    menuLastPage = null;
                    HideMenuInfo();
                    return;
                }

                // This timestamp is set before the throttle check, so it updates on every call
                // while a page with "Esc" or "Pause" in its name is open.
                string objectName = page.gameObject.name;
                if (objectName.IndexOf("Esc", StringComparison.OrdinalIgnoreCase) >= 0 || objectName.IndexOf("Pause", StringComparison.OrdinalIgnoreCase) >= 0)
                    menuAnyPageAt = Time.unscaledTime;

                bool pageChanged = page.transform != menuLastPage;
                menuLastPage = page.transform;
                // On the same page before the refresh time, only the wrapper is re-fitted, so it
                // follows canvas resizes between full refreshes.
                if (!pageChanged && Time.unscaledTime < nextMenuInfo)
                {
                    FitMenuWrap();
                    return;
                }
                nextMenuInfo = Time.unscaledTime + ShopHitTime;

                if (IsLobbyNow())
                {
                    HideMenuInfo();
                    return;
                }

                string typeName = page.GetType().Name;
                // Either the component type name or the GameObject name may mark the pause page,
                // compared case-insensitively; a type named "MenuPageEsc" would match.
                bool isPause = typeName.IndexOf("Esc", StringComparison.OrdinalIgnoreCase) >= 0
                    || typeName.IndexOf("Pause", StringComparison.OrdinalIgnoreCase) >= 0
                    || objectName.IndexOf("Esc", StringComparison.OrdinalIgnoreCase) >= 0
                    || objectName.IndexOf("Pause", StringComparison.OrdinalIgnoreCase) >= 0;

                // Logs only when the type and object name pair changes, so repeated refreshes of
                // one page log once.
                string sig = typeName + "|" + objectName;
                if (sig != menuTypeSig)
                {
                    menuTypeSig = sig;
                    Plugin.Log.LogInfo("[MenuInfo] menu page: type " + typeName + ", object '" + objectName + "' -> " + (isPause ? "shown" : "ignored (not the pause menu)"));
                }
                if (!isPause)
                {
                    HideMenuInfo();
                    return;
                }

                // Looks up Photon by its full name first, then by the bare class name.
                Type photon = ReflectionUtil.GetTypeByName("Photon.Pun.PhotonNetwork") ?? ReflectionUtil.GetTypeByName("PhotonNetwork");
                object room = photon != null ? ReflectionUtil.Get(photon, new[] { "CurrentRoom" }) : null;
                if (room == null)
                {
                    MenuWhy("no Photon room (single player?)");
                    HideMenuInfo();
                    return;
                }

                string roomName = (ReflectionUtil.Get(room, new[] { "Name" }) ?? "").ToString().Trim();
                // -1 marks an unknown player count. maxPlayers keeps 6 unless the room reports a
                // value from 1 to 99, so a reported 0 or 255 still shows "/6".
                int players = -1;
                int maxPlayers = 6;

                object playerCount = ReflectionUtil.Get(room, new[] { "PlayerCount" });
                if (playerCount != null)
                {
                    // A value that cannot be converted is ignored, which leaves the count at -1.
                    try { players = Convert.ToInt32(playerCount); } catch { }
                }
                object maxObj = ReflectionUtil.Get(room, new[] { "MaxPlayers" });
                if (maxObj != null)
                {
                    try
                    {
                        int max = Convert.ToInt32(maxObj);
                        if (max > 0 && max < 100) maxPlayers = max;
                    }
                    catch { }
                }
                // When the room gave no usable count, the length of PlayerList is used instead.
                if (players < 0)
                {
                    Array list = ReflectionUtil.Get(photon, new[] { "PlayerList" }) as Array;
                    if (list != null) players = list.Length;
                }
                if (players < 0)
                {
                    HideMenuInfo();
                    return;
                }

                // The shown name comes from the first source that has one: the room custom
                // property (keyed by DataDirector.SERVER_NAME_PROP_KEY, or "server_name" when that
                // is empty), then FindRoomName, then the raw Photon room name.
                string serverName = null;
                IDictionary props = ReflectionUtil.Get(room, new[] { "CustomProperties" }) as IDictionary;
                if (props != null)
                {
                    string key = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("DataDirector"), new[] { "SERVER_NAME_PROP_KEY" }) as string;
                    if (string.IsNullOrEmpty(key)) key = "server_name";
                    if (props.Contains(key) && props[key] != null)
                        serverName = props[key].ToString().Trim();
                }
                if (string.IsNullOrEmpty(serverName)) serverName = FindRoomName(roomName);
                if (!string.IsNullOrEmpty(serverName)) roomName = serverName;

                // When the name looks like an ID, the room row is hidden and the deaths row moves
                // up into its place.
                bool showRoom = !LooksLikeId(roomName);

                Canvas canvas = page.GetComponentInParent<Canvas>();
                if (canvas != null) canvas = canvas.rootCanvas;
                if (canvas == null)
                {
                    MenuWhy("no canvas above the page");
                    HideMenuInfo();
                    // A page that is not under a canvas yet is retried after 0.05 s rather than
                    // after the full interval.
                    nextMenuInfo = Time.unscaledTime + 0.05f;
                    return;
                }

                // The wrapper is rebuilt when the page changes. The old one is destroyed first, so
                // only one exists at a time. It is parented to the page, so it is hidden together
                // with the page.
                if (menuWrap == null || menuPage != page.transform)
                {
                    if (menuWrap != null) Object.Destroy(menuWrap.gameObject);
                    menuPage = page.transform;
                    menuWrap = NewRt("RepoHudPlusMenuInfo", menuPage);
                    menuWrap.anchorMin = menuWrap.anchorMax = menuWrap.pivot = new Vector2(0.5f, 0.5f);
                    // Making the wrapper the last sibling draws it over the page's own children.
                    menuWrap.SetAsLastSibling();

                    // Searches inactive children as well and takes the first text that has a font,
                    // for use when no HUD font has been resolved.
                    TMP_Text fontSource = null;
                    foreach (TMP_Text text in page.GetComponentsInChildren<TMP_Text>(true))
                    {
                        if (text != null && text.font != null) { fontSource = text; break; }
                    }
                    menuPlayers = NewMenuLabel("Players", menuWrap, fontSource);
                    menuRoom = NewMenuLabel("Room", menuWrap, fontSource);
                    menuDeaths = NewMenuLabel("Deaths", menuWrap, fontSource);
                    Plugin.Log.LogInfo("[MenuInfo] shown on canvas " + canvas.name + " (" + canvas.renderMode + ") inside " + typeName);
                }

                menuWrap.gameObject.SetActive(true);
                menuCanvas = canvas;
                float height = FitMenuWrap();
                // A height below 1 means the canvas has no layout yet, so the refresh is retried
                // after 0.05 s.
                if (height < 1f)
                {
                    nextMenuInfo = Time.unscaledTime + 0.05f;
                    return;
                }

                // The font size is 3.6% of the canvas height; a 1080-high canvas gives 38.88.
                float size = height * 0.036f;
                // The rows are centred at 72.5% of the canvas width, at heights of 0.97, 0.926 and
                // 0.882, which is a step of 0.044.
                PlaceMenuLabel(menuPlayers, 0.725f, 0.97f, size, MenuPlayersCol, Localizer.Players().ToUpperInvariant() + players + "/" + maxPlayers);
                menuRoom.gameObject.SetActive(showRoom);
                if (showRoom)
                    PlaceMenuLabel(menuRoom, 0.725f, 0.926f, size, MenuRoomCol, roomName.ToUpperInvariant());
                // With the room row hidden, the deaths row uses the room row's slot at 0.926.
                PlaceMenuLabel(menuDeaths, 0.725f, showRoom ? 0.882f : 0.926f, size, MenuDeathsCol, Localizer.Deaths() + runDeaths);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[MenuInfo] failed: " + e.Message);
            }
        }

        /// <summary>
        /// Returns 0 when the wrapper or canvas is missing, the wrapper is inactive, or the canvas
        /// height is below 1; callers read 0 as "not ready". Otherwise the wrapper is made to cover
        /// the root canvas exactly even though its parent is the page, and the canvas height is
        /// returned.
        /// </summary>
        private float FitMenuWrap()
        {
            if (menuWrap == null || menuCanvas == null || !menuWrap.gameObject.activeSelf) return 0f;

            RectTransform canvasRt = (RectTransform)menuCanvas.transform;
            float height = canvasRt.rect.height;
            if (height < 1f) return 0f;

            Transform parent = menuWrap.parent;
            menuWrap.sizeDelta = canvasRt.rect.size;
            menuWrap.rotation = canvasRt.rotation;
            Vector3 parentScale = parent.lossyScale;
            Vector3 canvasScale = canvasRt.lossyScale;
            // The local scale is the canvas world scale divided by the parent world scale, so the
            // wrapper's world scale matches the canvas. With a parent lossy scale of 0.5 and a
            // canvas scale of 1, the local scale becomes 2. An axis with a near-zero parent scale
            // falls back to 1 to avoid dividing by zero.
            menuWrap.localScale = new Vector3(
                Mathf.Abs(parentScale.x) > 1e-06f ? canvasScale.x / parentScale.x : 1f,
                Mathf.Abs(parentScale.y) > 1e-06f ? canvasScale.y / parentScale.y : 1f,
                1f);
            // Places the wrapper at the world position of the canvas rect centre, which holds even
            // when the canvas pivot is not centred.
            menuWrap.position = canvasRt.TransformPoint(canvasRt.rect.center);
            return height;
        }

        /// <summary>
        /// Creates one overlay label under the wrapper. The font is the resolved HUD font when
        /// there is one, otherwise the font of the page text passed in.
        /// </summary>
        private TextMeshProUGUI NewMenuLabel(string name, RectTransform parent, TMP_Text fontSrc)
        {
            TextMeshProUGUI label = NewRt(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            // With raycastTarget off, the label does not catch pointer events meant for the menu
            // buttons beneath it.
            label.raycastTarget = false;
            // With wrapping off and overflow allowed, long text runs past the box instead of
            // breaking onto a second line or being cut.
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;
            label.richText = true;
            label.alignment = TextAlignmentOptions.Midline;
            if (fontAsset != null) label.font = fontAsset;
            else if (fontSrc != null) label.font = fontSrc.font;
            Localizer.EnsureFont(label.font);
            label.fontStyle = FontStyles.Normal;
            label.outlineWidth = 0f;
            return label;
        }

        /// <summary>
        /// Pins the label's centre to one normalized point of the wrapper, sized from the font
        /// size. The assignments are guarded, so calling this on every refresh only changes what
        /// differs.
        /// </summary>
        private static void PlaceMenuLabel(TextMeshProUGUI t, float ax, float ay, float size, Color col, string text)
        {
            RectTransform rt = t.rectTransform;
            Vector2 anchor = new Vector2(ax, ay);
            rt.anchorMax = anchor;
            rt.anchorMin = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            // The box is 24 font sizes wide and 1.4 tall; a size of 38.88 gives about 933 by 54.4.
            rt.sizeDelta = new Vector2(size * 24f, size * 1.4f);
            if (Mathf.Abs(t.fontSize - size) > 0.01f) t.fontSize = size;
            if (t.outlineWidth != 0f) t.outlineWidth = 0f;
            if (t.color != col) t.color = col;
            if (t.text != text) t.text = text;
        }

        private static Color ColorFromRgb255(int r, int g, int b)
        {
            // Converts 0–255 channels to the 0–1 range, with alpha left at 1; (255, 128, 0)
            // becomes (1, 0.502, 0).
            return new Color(r / 255f, g / 255f, b / 255f);
        }

        /// <summary>
        /// Bands by percentage: 51 and above is full, 36–50 is mid, 11–35 is critical, 2–10 is
        /// dark, and 1 or below, including negatives, is darker.
        /// </summary>
        private static Color BatteryColor(int pct)
        {
            if (pct > 50) return HpFillFull;
            if (pct > 35) return HpFillMid;
            if (pct > 10) return HpFillCrit;
            if (pct > 1) return BatDark;
            return BatDarker;
        }

        private static bool IsShopName(string n)
        {
            // A case-insensitive substring test; null or empty names are never shops.
            return !string.IsNullOrEmpty(n) && n.IndexOf("shop", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns false until a live PlayerAvatar.instance exists. After that, the game's
        /// SemiFunc.RunIsLevel is used when it can be found and returns a bool. Otherwise the
        /// result falls back to counterFound.
        /// </summary>
        private bool DetectLevel()
        {
            if (!ReflectionUtil.Alive(ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PlayerAvatar"), new[] { "instance" }))) return false;
            try
            {
                if (!runIsLevelSearched)
                {
                    // The flag is set before the lookup, so the method is searched for, and the
                    // result logged, only once even if it is not found.
                    runIsLevelSearched = true;
                    Type semiFunc = ReflectionUtil.GetTypeByName("SemiFunc");
                    runIsLevel = semiFunc?.GetMethod("RunIsLevel", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                    Plugin.Log.LogInfo("[Level] SemiFunc.RunIsLevel " + (runIsLevel != null ? "found" : "NOT found (falling back to the extraction counter)"));
                }
                if (runIsLevel != null && runIsLevel.Invoke(null, null) is bool isLevel) return isLevel;
            }
            catch { }
            return counterFound;
        }

        /// <summary>
        /// Returns the LevelGenerator's Generated flag when a live generator exposes it, trying the
        /// "Instance" member name and then "instance". In every other case it returns true, so a
        /// missing generator never holds back level detection.
        /// </summary>
        private bool LevelReady()
        {
            try
            {
                Type generatorType = ReflectionUtil.GetTypeByName("LevelGenerator");
                object generator = generatorType != null ? ReflectionUtil.Get(generatorType, new[] { "Instance", "instance" }) : null;
                if (ReflectionUtil.Alive(generator) && ReflectionUtil.Get(generator, new[] { "Generated" }) is bool generated)
                {
                    if (!levelGenLogged)
                    {
                        levelGenLogged = true;
                        Plugin.Log.LogInfo("[Level] LevelGenerator.Generated found (now " + generated + ")");
                    }
                    return generated;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// The shop is detected when either the game's RunIsShop returns true or the active scene
        /// name contains "shop". The RunIsShop lookup is cached after the first attempt, whether or
        /// not it succeeded.
        /// </summary>
        private bool DetectShop()
        {
            bool gameSays = false;
            try
            {
                if (!runIsShopSearched)
                {
                    runIsShopSearched = true;
                    Type semiFunc = ReflectionUtil.GetTypeByName("SemiFunc");
                    runIsShop = semiFunc?.GetMethod("RunIsShop", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                }
                if (runIsShop != null && runIsShop.Invoke(null, null) is bool isShop) gameSays = isShop;
            }
            catch { }

            bool shop = gameSays || IsShopName(SceneManager.GetActiveScene().name);
            // Logs only when the result differs from the stored inShop; Update stores the result
            // right after, so only transitions are logged. The sceneLoaded handler also sets
            // inShop from the scene name, so a shop scene recognised by name does not log on load.
            if (shop != inShop)
                Plugin.Log.LogInfo("In shop: " + shop + " (scene=" + SceneManager.GetActiveScene().name + ", game=" + gameSays + ")");
            return shop;
        }

        void Awake()
        {
            // Resets per-scene caches on each scene load and stamps levelLoadedAt. Token objects
            // are destroyed before their rows are cleared, and the counter-scan timer is zeroed so
            // counter texts are searched again right away.
            SceneManager.sceneLoaded += (scene, mode) => { inShop = IsShopName(scene.name); lastSpectating = false; headMax = 0f; gunItems.Clear(); inArena = false; lobbyNameCache = null; DestroyLobbyInfo(); hostTargets.Clear(); nameLabels.Clear(); ClearShopLabels(); deathOrder.Clear(); rankByName.Clear(); ClearRankLabels(); ResetExtras(); canvasesLogged = false; counterFound = false; counterTexts.Clear(); nextCounterScan = 0f; liveSeenAt = -99f; levelLoadedAt = Time.unscaledTime; extract.Clear(); cosBoxes.Clear(); cosLastCount = -1; foreach (var row in tokRows) foreach (var t in row.list) DestroyToken(t); tokRows.Clear(); testTokens.Clear(); testStep = 0; };
        }

        void Update()
        {
            Localizer.EnsureFont(fontAsset);

            // A dirty inventory is rescanned in the same frame instead of waiting for the
            // half-second tick.
            if (invDirty)
            {
                invDirty = false;
                ScanSpectatedInventory();
            }
            ScanGuns();

            ScanRanking();
            ScanShopEstimate();
            AnimateShopLabels();
            ScanTokenSelect();
            ScanHost();
            ScanLobbyInfo();
            ScanServerList();
            ScanPlayerChanges();

            ResolveFont();
            bool dead = false;
            // A destroyed counter text compares equal to null in Unity, which forces a rescan
            // before the timer expires.
            foreach (var t in counterTexts) { if (t == null) { dead = true; break; } }
            if (dead || Time.unscaledTime >= nextCounterScan) ScanCounterTexts();
            // Everything below this runs at most every 0.5 s of unscaled time, so it keeps running
            // while the game is paused.
            if (Time.unscaledTime < nextScan) return;

            nextScan = Time.unscaledTime + 0.5f;

            inShop = DetectShop();

            // In-level requires both the level flag and a generated level, and is logged only when
            // it changes.
            bool lvl = DetectLevel() && LevelReady();
            if (lvl != inLevel) { inLevel = lvl; Plugin.Log.LogInfo("In level: " + lvl); }

            ScanSpectatedInventory();

            Type extractType = ReflectionUtil.GetTypeByName("ExtractionPoint");
            if (extractType != null)
            {
                extractionPoints = Object.FindObjectsOfType(extractType);
                // Sorting by instance ID keeps the array in a stable order between scans; null
                // entries sort as 0.
                Array.Sort(extractionPoints, (a, b) => ((a == null) ? 0 : a.GetInstanceID()).CompareTo((b == null) ? 0 : b.GetInstanceID()));

                aliveIds.Clear();
                foreach (Object point in extractionPoints)
                    if (point != null) aliveIds.Add(point.GetInstanceID());

                // Stale IDs are gathered first and removed afterwards, because the collection
                // cannot be changed while its keys are being enumerated. This drops the records of
                // extraction points that no longer exist.
                staleIds.Clear();
                foreach (int id in extract.Keys)
                    if (!aliveIds.Contains(id)) staleIds.Add(id);
                foreach (int id in staleIds)
                    extract.Remove(id);
            }

            // Runs only once, after the PlayerAvatar type is found, and logs members of the game
            // types that match the filter words.
            if (!dumped && ReflectionUtil.GetTypeByName("PlayerAvatar") != null)
            {
                dumped = true;
                string[] keep = { "energy", "stamina", "sprint", "battery", "dead", "disabled", "health", "state", "spectat" };
                ReflectionUtil.Dump("PlayerAvatar", keep);
                ReflectionUtil.Dump("PlayerHealth", keep);
                ReflectionUtil.Dump("SpectateCamera", keep);
                ReflectionUtil.Dump("MenuManager", new[] { "menu", "page", "current" });

                try
                {
                    Assembly asm = ReflectionUtil.GetTypeByName("PlayerAvatar")?.Assembly;
                    if (asm != null)
                    {
                        List<string> names = new List<string>();
                        foreach (Type t in asm.GetTypes())
                        {
                            foreach (string k in new[] { "Gun", "Bullet", "Ammo", "Weapon", "Shotgun", "Pistol" })
                            {
                                // The break stops a type that matches several keywords from being
                                // added more than once.
                                if (t.Name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) { names.Add(t.Name); break; }
                            }
                        }
                        Plugin.Log.LogInfo("[Dump] Gun-related types: " + string.Join(" | ", names));
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Dump] gun types failed: " + e.Message); }

                string[] gunKeep = { "bullet", "ammo", "battery", "shoot", "fire", "number", "cooldown", "reload", "charge" };
                ReflectionUtil.Dump("ItemGun", gunKeep);
                ReflectionUtil.Dump("ItemBattery", gunKeep);
                ReflectionUtil.Dump("ItemEquippable", new[] { "equip", "owner", "slot", "spot", "player" });
                ReflectionUtil.Dump("PhysGrabber", new[] { "grab", "instance", "local", "avatar" });
                ReflectionUtil.Dump("ItemAttributes", new[] { "icon", "item", "name" });
                ReflectionUtil.Dump("Item", new[] { "icon", "name", "sprite" });
                ReflectionUtil.Dump("PlayerAvatar", new[] { "photon", "grabber", "view" });
                ReflectionUtil.Dump("PhysGrabObject", new[] { "grab", "player" });
                ReflectionUtil.Dump("Map", new[] { "active", "instance" });
                ReflectionUtil.Dump("MapToolController", new[] { "active", "instance" });
                ReflectionUtil.Dump("ItemGun", new[] { "state", "reload" });
            }

            // While the root is on the fallback canvas, each tick tries to find a game HUD canvas.
            // AttachRootTo always returns true, so finding one ends the update there; otherwise
            // the fallback canvas camera is refreshed.
            if (usingOwnCanvas && root != null)
            {
                Canvas gameCanvas = FindHudCanvas(out int layer);
                if (gameCanvas != null && AttachRootTo(gameCanvas, layer)) return;

                RefreshOwnCanvasCamera();
            }
        }

        /// <summary>
        /// Stops once a font is set and otherwise retries every 3 s. It uses scaled Time.time, so
        /// retries stall while the time scale is zero.
        /// </summary>
        void ResolveFont()
        {
            if (fontAsset != null || Time.time < nextFontTry) return;
            nextFontTry = Time.time + 3f;
            try
            {
                if (!fontsLogged)
                {
                    fontsLogged = true;
                    List<string> names = new List<string>();
                    foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                        names.Add(f.name);
                    Plugin.Log.LogInfo("TMP fonts found: " + string.Join(" | ", names));
                }

                string want = Plugin.FontName.Value;
                // A configured name uses the first font whose name contains it. If no font
                // matches, the method returns without any fallback and tries again later.
                if (!string.IsNullOrEmpty(want))
                {
                    foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                        if (f.name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0) { SetFont(f); return; }
                    return;
                }

                TMP_FontAsset fallback = null;
                foreach (TMP_Text t in Object.FindObjectsOfType<TMP_Text>())
                {
                    if (t == null || t.font == null) continue;
                    // The mod's own texts are skipped, so it never picks up a font it set itself.
                    if (root != null && t.transform.IsChildOf(root.transform)) continue;
                    if (fallback == null) fallback = t.font;
                    // A font used on the game HUD canvas tree is preferred. Otherwise the first
                    // font found on any other text is used.
                    if (hudCanvas != null && t.canvas != null && t.canvas.rootCanvas == hudCanvas.rootCanvas)
                    {
                        SetFont(t.font);
                        return;
                    }
                }
                if (fallback != null) SetFont(fallback);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not resolve font: " + e.Message);
            }
        }

        /// <summary>
        /// Also applies the font to every label already created, so labels made before the font was
        /// resolved are updated.
        /// </summary>
        private void SetFont(TMP_FontAsset f)
        {
            fontAsset = f;
            Plugin.Log.LogInfo("Using TMP font: " + f.name);
            foreach (TextMeshProUGUI t in allTexts)
                if (t != null) t.font = f;
        }

        /// <summary>
        /// Choice order: a root canvas whose name contains the configured name; then the canvas
        /// above the first instance of a HudTypeNames type, in list order; then the first
        /// non-world-space root canvas with "HUD" in its name. The mod's own canvas is excluded at
        /// every step. The layer comes from the matched component, or else from the canvas.
        /// </summary>
        private Canvas FindHudCanvas(out int layer)
        {
            layer = -1;

            string wantedName = Plugin.HudCanvasName.Value;
            Canvas named = null, hud = null;
            // The canvas list is built only until it has been logged once. The sceneLoaded handler
            // resets the flag, so it is logged again in each scene that has canvases.
            List<string> all = canvasesLogged ? null : new List<string>();
            foreach (Canvas c in Object.FindObjectsOfType<Canvas>())
            {
                if (c == null || !c.isRootCanvas) continue;
                if (c.gameObject.name == OwnCanvasName) continue;
                if (all != null) all.Add(Describe(c));
                if (named == null && !string.IsNullOrEmpty(wantedName) && c.gameObject.name.IndexOf(wantedName, StringComparison.OrdinalIgnoreCase) >= 0)
                    named = c;
                if (hud == null && c.renderMode != RenderMode.WorldSpace && c.gameObject.name.IndexOf("HUD", StringComparison.OrdinalIgnoreCase) >= 0)
                    hud = c;
            }
            if (all != null && all.Count > 0)
            {
                canvasesLogged = true;
                Plugin.Log.LogInfo("Canvases found: " + string.Join(" | ", all));
            }
            if (named != null) { hudSource = "config HudCanvasName"; layer = named.gameObject.layer; return named; }

            foreach (string typeName in HudTypeNames)
            {
                Type type = ReflectionUtil.GetTypeByName(typeName);
                if (type == null || !typeof(Component).IsAssignableFrom(type)) continue;
                Component comp = Object.FindObjectOfType(type) as Component;
                if (comp == null) continue;
                Canvas c = comp.GetComponentInParent<Canvas>();
                if (c == null) continue;
                c = c.rootCanvas;
                if (c == null) continue;
                if (c.gameObject.name == OwnCanvasName) continue;
                hudSource = "game type " + typeName;
                layer = comp.gameObject.layer;
                return c;
            }
            if (hud != null) { hudSource = "canvas name"; layer = hud.gameObject.layer; return hud; }

            return null;
        }

        /// <summary>
        /// Switches the fallback canvas to render through Camera.main. It returns early when it
        /// already uses that camera, so it only does work when the main camera changes.
        /// </summary>
        private void RefreshOwnCanvasCamera()
        {
            if (!usingOwnCanvas || hudCanvas == null) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            if (hudCanvas.renderMode == RenderMode.ScreenSpaceCamera && hudCanvas.worldCamera == cam) return;
            hudCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            hudCanvas.worldCamera = cam;
            // The plane sits at least 0.1 past the near clip plane and never closer than 1; a near
            // plane of 0.3 gives 1.
            hudCanvas.planeDistance = Mathf.Max(cam.nearClipPlane + 0.1f, 1f);
            hudCanvas.sortingOrder = 100;
            Plugin.Log.LogInfo("Fallback canvas now renders through camera: " + cam.name);
        }

        /// <summary>
        /// Reparents the root without keeping its world position and stretches it over the whole
        /// canvas. The layer is applied to every child so the canvas's camera draws them, and the
        /// fallback canvas is destroyed.
        /// </summary>
        private bool AttachRootTo(Canvas c, int layer)
        {
            root.SetParent(c.transform, false);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            root.localScale = Vector3.one;
            SetLayerDeep(root, layer >= 0 ? layer : c.gameObject.layer);
            root.SetAsLastSibling();
            hudCanvas = c;
            usingOwnCanvas = false;
            if (ownCanvasGo != null) { Object.Destroy(ownCanvasGo); ownCanvasGo = null; }
            LogHudCanvas(c);
            return true;
        }

        private static string Describe(Canvas c)
        {
            Camera cam = c.worldCamera;
            return c.gameObject.name + " [" + c.renderMode + ", order " + c.sortingOrder + ", layer " + LayerMask.LayerToName(c.gameObject.layer) + (cam != null ? ", camera " + cam.name : "") + "]";
        }

        private static void SetLayerDeep(Transform t, int layer)
        {
            // The search includes inactive children and t itself.
            foreach (Transform x in t.GetComponentsInChildren<Transform>(true))
                x.gameObject.layer = layer;
        }

        /// <summary>
        /// Logs up to 10 distinct material and shader pairs from the game's own graphics, skipping
        /// the mod's root. It warns when the canvas is ScreenSpaceOverlay.
        /// </summary>
        private void LogHudCanvas(Canvas c)
        {
            try
            {
                HashSet<string> mats = new HashSet<string>();
                foreach (Graphic g in c.GetComponentsInChildren<Graphic>(true))
                {
                    if (g == null) continue;
                    if (root != null && g.transform.IsChildOf(root.transform)) continue;
                    Material m = g.material;
                    if (m != null) mats.Add(m.name + "/" + (m.shader != null ? m.shader.name : "?"));
                    if (mats.Count >= 10) break;
                }
                Plugin.Log.LogInfo("Attached to game HUD canvas via " + hudSource + ": " + Describe(c) + " | game HUD materials: " + string.Join(", ", mats));
                if (c.renderMode == RenderMode.ScreenSpaceOverlay)
                    Plugin.Log.LogWarning("This canvas is ScreenSpaceOverlay, which the post-processing can never affect. If the game's HUD does get the effects, set General/HudCanvasName to the canvas that really draws it.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not describe HUD canvas: " + e.Message);
            }
        }
    }
}
