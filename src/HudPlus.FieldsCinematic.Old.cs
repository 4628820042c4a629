/*
 * Implements a cinematic mode that hides the HUD canvases and the local player's flashlight when a
 * configured key is pressed, and declares the state fields of the partial class. UpdateCinematic
 * checks the key through CinemaKeyPressed. That method resolves the key lazily in PrepareCinemaKey
 * and reads it both through the legacy Input class and through the Input System, by reflection.
 * While the mode is on, it rescans root canvases every 0.25 s and flashlight controllers every 0.5
 * s, recording each one's original state in the cinemaEntries and cinemaFlash dictionaries the
 * first time it is seen, and then forces every tracked item hidden on each call. Turning the mode
 * off writes the recorded states back and clears both dictionaries, so the next toggle records
 * fresh originals.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        /// <summary>
        /// True while cinematic mode is on; only UpdateCinematic flips it, on a key press outside a
        /// game menu.
        /// </summary>
        private bool cinema;
        /// <summary>
        /// Unscaled time of the next canvas search; set to zero on every toggle so the search runs
        /// on the same call that turns the mode on.
        /// </summary>
        private float nextCinemaFind;
        /// <summary>
        /// Trimmed key name last resolved by PrepareCinemaKey; comparing it with the current
        /// setting shows whether the key must be resolved again.
        /// </summary>
        private string cinemaKeyName;
        /// <summary>
        /// Legacy KeyCode for the setting, left as KeyCode.None when the name does not parse or is
        /// empty or "None".
        /// </summary>
        private KeyCode cinemaLegacy;
        /// <summary>
        /// Boxed value of the Input System Key enum for the setting, or null when that enum is not
        /// found or the name does not parse.
        /// </summary>
        private object cinemaNewKey;
        private Type cinemaKbType;
        private bool cinemaKeyReady;
        /// <summary>
        /// Once set, CinemaKeyPressed stops trying the legacy path; PrepareCinemaKey does not clear
        /// it, so a new key name does not bring that path back.
        /// </summary>
        private bool cinemaLegacyBroken;
        /// <summary>
        /// Once set, CinemaKeyPressed stops trying the Input System path, which also keeps its
        /// warning to a single log line.
        /// </summary>
        private bool cinemaNewBroken;
        /// <summary>
        /// Cached reflection handles for Keyboard.current, the Keyboard indexer and
        /// wasPressedThisFrame; PrepareCinemaKey nulls all three when the key changes so they are
        /// looked up again.
        /// </summary>
        private PropertyInfo cinemaCurrentProp;
        private PropertyInfo cinemaItemProp;
        private PropertyInfo cinemaPressedProp;
        private bool flashDumped;
        private bool flashMissingLogged;
        /// <summary>
        /// Unscaled time of the next flashlight search; zeroed when the mode turns on so the first
        /// search runs at once.
        /// </summary>
        private float nextFlashFind;
        private Sprite[] heartSprites;
        private RectTransform heartRt;
        private RectTransform heartImgRt;
        private RectTransform heartPrevRt;
        private Image heartImg;
        private Image heartPrevImg;
        private int heartStage;
        private float heartLastWarranted;
        private float heartPrevFade;
        private float heartSlide;
        private float heartPhase;
        private float nextEnemyScan;
        private bool heartDead;
        private bool enemyLogged;
        private bool enemyTypeMissingLogged;
        private Sprite[] enSprites;
        private RectTransform enRt;
        private RectTransform enHpIconRt;
        private RectTransform enDmgIconRt;
        private Image enHpIcon;
        private Image enDmgIcon;
        private TextMeshProUGUI enHpText;
        private TextMeshProUGUI enDmgText;
        private bool enHave;
        private float enCur;
        private float enMax;
        private float enMaxSeen;
        private float enDmg;
        private float enAlpha;
        private float nextEnScan;
        private int enId;
        private int enLogs;
        private bool enInfoDone;
        private string enSig;
        private string enHpLast;
        private string enDmgLast;
        private const float EnHitTime = 0.3f;
        private float nextNameScan;
        private float enNameLogged;
        private float enAtk;
        private float nextAtkScan;
        private bool atkDumped;
        private int atkLogs;
        private TextMeshProUGUI hnText;
        private float hnAlpha;
        private float nextHnScan;
        private bool hnHave;
        private bool hnDumped;
        private string hnName;
        private int hnId;
        private int hnLogs;
        private object healTarget;
        private float nextHealScan;
        private bool healInfoDone;
        private int healLogs;
        private string healSig;
        private GameObject srvBtn;
        private TMP_Text srvBtnText;
        private float nextSrvScan;
        private bool srvInfoLogged;
        private float nextRefreshAllowed;
        private bool menuMethodsLogged;
        private const float NoticeLife = 5f;
        private const float NoticeSlide = 0.4f;
        private float nextPlayerScan;
        private static bool kickHooked;
        private static string lastKickName;
        private Transform specListTr;
        private float nextSpecListFind;
        private TMP_Text blkHead;
        private float blkTop;
        private float blkLeft;
        private float nextBlk;
        private int joinSkipLogs;
        private RectTransform menuWrap;
        private TextMeshProUGUI menuPlayers;
        private TextMeshProUGUI menuRoom;
        private TextMeshProUGUI menuDeaths;
        private Transform menuPage;
        private float nextMenuInfo;
        private float nextDeathScan;
        private string menuTypeSig;
        private string menuWhyLogged;
        private int runDeaths;
        private static int suicideLogs;
        private bool suicideHooked;
        private bool suicideHookFound;
        private bool deathsLobbyMenuLast;
        private bool deathsArenaLast;
        private Transform menuLastPage;
        private Canvas menuCanvas;
        private const float HpHealTime = 0.6f;
        private float nextScan;
        private bool dumped;
        private bool inShop;
        private MethodInfo runIsShop;
        private bool runIsShopSearched;
        private bool inLevel;
        private MethodInfo runIsLevel;
        private bool runIsLevelSearched;
        private bool levelGenLogged;
        private TMP_FontAsset fontAsset;
        private float nextFontTry;
        private bool fontsLogged;
        private const string OwnCanvasName = "RepoHudPlusCanvas";
        private Canvas hudCanvas;
        private RectTransform root;
        private CanvasGroup rootGroup;
        private GameObject ownCanvasGo;
        private bool usingOwnCanvas;
        private bool canvasesLogged;
        private Sprite pillSprite;
        private Sprite boltSprite;
        private Sprite glowSprite;
        private Sprite ringSprite;
        private GameObject specGroup;
        private TextMeshProUGUI dhText;
        private RectTransform dhRt;
        private float dhAlpha;
        private float headMax;
        private RectTransform bolt;
        private RectTransform hpTextRt;
        private RectTransform enTextRt;
        private RectTransform batTextRt;
        private Image boltImg;
        private GameObject enObj;
        private GameObject batObj;
        private TextMeshProUGUI hpText;
        private TextMeshProUGUI enText;
        private TextMeshProUGUI batText;
        private RectTransform hpGroup;
        private RectTransform hpIcon;
        private CanvasGroup hpGroupCg;
        private Sprite bodySprite;
        private Image hpArtPrev;
        private Image hpArtCur;
        private Image hpArtOver;
        private const float HpArtFadeTime = 0.15f;
        private float hpFracVel;
        private float hpNum;
        private float hpNumVel;
        private float hpHealLeft;
        private const float SlideTime = 0.24f;
        private RectTransform hpWrap;
        private RectTransform enWrap;
        private RectTransform batWrap;
        private bool hpHealStyle;
        private float hpSl;
        private float hpSlV;
        private float enSl;
        private float enSlV;
        private float batSl;
        private float batSlV;
        private float breakAmt;
        private float breakVel;
        private float shake;
        private float hitFlash;
        private float hpLayoutS;
        private int hpPlayerId;
        private bool hpDead;
        private bool wasBreak;
        private bool seenLocked;
        private bool lastMenuOpen;
        private float nextShopScan;
        private int shopLogs;
        private bool shopPathsLogged;
        /// <summary>
        /// UpdateCinematic also uses this value as the interval between canvas rescans, so changing
        /// it changes how quickly new HUD canvases get hidden.
        /// </summary>
        private const float ShopHitTime = 0.25f;
        private Type shopMgrType;
        private Type itemAttrType;
        private bool shopTypesSearched;
        private FieldInfo[] shopListFields;
        private string lastListSig;
        private string lastTotalSig;
        private bool shopDumped;
        private TMP_Text lastCartT;
        private double lastCartTotal;
        private float lastCartAt;
        private static string hostWordCache;
        private static string hostTagCache;
        private bool hostScanSpectating;
        private float nextHostScan;
        private string lastHostName;
        private bool hostLogged;
        private int hostMissLogs;
        private float nextHostMissLog;
        private int hostSepLogs;
        private const bool SideHostTag = false;
        private RectTransform lobbyWrap;
        private TextMeshProUGUI lobbyPlayers;
        private TextMeshProUGUI lobbyRoom;
        private Canvas lobbyCanvas;
        private bool lobbyInPage;
        private float nextLobbyInfo;
        private bool lobbyInfoLogged;
        private bool lobbyPropsLogged;
        private string lobbyNameCache;
        private bool lobbyNameLogged;
        private RectTransform upgWrap;
        private TextMeshProUGUI upgText;
        private float upgLineH;
        private string upgKey;
        private float upgSl;
        private float upgSlV;
        private float nextUpgRead;
        private int upgPid;
        private string upgCache;
        private string upgLast;
        private FieldInfo[] upgFields;
        private Type statsType;
        private bool upgSearched;
        private bool inArena;
        private MethodInfo runIsArena;
        private bool runIsArenaSearched;
        private float nextRankScan;
        private int arenaTotal;
        private float nextRankMissLog;
        private int rankMissLogs;
        private bool rankPlacedLogged;
        private bool rankTagSkipLogged;
        private int rankPlacedLogs;
        private float nextRankDiag;
        private float nextGunScan;
        private Type batteryType;
        private Type gunType;
        private bool gunTypesSearched;
        private TextMeshProUGUI ammoText;
        private RectTransform ammoRt;
        private float ammoAlpha;
        private int ammoLogs;
        private Component ammoTarget;
        private float ammoHit;
        private float nextAmmoBarScan;
        private float nextAmmoArena;
        private bool ammoArena;
        private float ammoChargeUntil;
        private bool mapProbeLogged;
        private float ammoShowUntil;
        private bool heldApiLogged;
        private TextMeshProUGUI mmTitle;
        private TextMeshProUGUI mmText;
        private float mmSl;
        private float mmSlV;
        private float nextMmRead;
        private bool mmLogged;
        private string mmLast;
        private double mmLastDamage;
        private float mmHitUntil;
        private const float MmHitTime = 0.7f;
        private float mmLowV;
        private bool mmOpened;
        private const float MmLowShift = 100f;
        private bool counterFound;
        private bool counterPreferred;
        private float liveLeft;
        private float liveTop;
        private float liveBottom;
        private float levelLoadedAt;
        private float counterCx;
        private float counterBottom;
        private float counterLeft;
        private float counterTop;
        private float trackW;
        private float trackH;
        private int moveLogs;
        private string parsedHex;
        private bool badHexLogged;
        private bool lastSpectating;
        private string lastSpecState;
        private HeadField headSrc;
        private HeadField headMaxSrc;
        private bool headDiscovered;
        private float nextHeadDiscover;
        private float nextHeadLog;
        private int headLogs;
        private float dhYV;
        private bool headModeNow;
        private float nextHeadInactive;
        private int headScanLogs;
        private int headEDiagLogs;
        private int headIconLogs;
        private string headIconLast;
        private const int InvSlots = 3;
        private RectTransform invWrap;
        private float invSl;
        private float invSlV;
        private Sprite roundSprite;
        private object invPlayerObj;
        private int invPlayerId;
        private bool invDirty;
        private bool invScanWanted;
        private float nextInvScan;
        private int invLogs;
        private RectTransform tokRoot;
        private Sprite triRedSprite;
        private Sprite triYellowSprite;
        private const float TokDiam = 0.63f;
        private const float TokHitTime = 0.6f;
        private const float TokPreBreak = 0.28f;
        private const float TokShatterTime = 0.8f;
        private const float TokHealTime = 0.7f;
        private const float TokCheckTime = 0.95f;
        private const float TokCrossTime = 1.1f;
        private Sprite checkSprite;
        private Sprite crossSprite;
        private Type cosType;
        private bool cosSearched;
        private float cosNextLog;
        private bool cosHealthDumped;
        private int cosHpLogs;
        private int cosProbeLogs;
        private float nextCosScan;
        private float testNext;
        private int testStep;
        private Sprite tokArrowSprite;
        private RectTransform tokArrow;
        private Image tokArrowImg;
        private UnityEngine.Object tokSel;
        private float tokPulse;
        private float tokHitUntil;
        private const float TokSelHitTime = 0.22f;
        private bool tokKeysBroken;
        private static HudPlus tokInst;
        private bool tokHooked;
        private int tokPrepLogs;
        private int tokDiagErr;
        private int tokRectLogs;

        /// <summary>
        /// Registers each FlashlightController not yet in cinemaFlash, recording its original hide
        /// flag and light states so RestoreCinemaFlash can put them back. Entries are keyed by
        /// instance ID, so a controller found on a later search keeps the state recorded when it
        /// was first seen, not the hidden state this mode has since forced.
        /// </summary>
        private void FindCinemaFlashlights()
        {
            Type fc = ReflectionUtil.GetTypeByName("FlashlightController");
            // Without the type nothing can be hidden; the message is logged only once, but the
            // lookup is retried on every search.
            if (fc == null)
            {
                if (!flashMissingLogged)
                {
                    flashMissingLogged = true;
                    Plugin.Log.LogInfo("[Cinematic] the game's FlashlightController type was not found: the flashlight is left alone");
                }
                return;
            }
            // The diagnostic dump runs only on the first search that finds the type.
            if (!flashDumped)
            {
                flashDumped = true;
                ReflectionUtil.Dump("FlashlightController", new[] { "hide", "light", "active", "state", "toggle", "player" });
            }
            // Read from PlayerAvatar's "instance" member and compared with each controller's
            // owner, so that other players' flashlights stay visible.
            object localPlayer = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PlayerAvatar"), new[] { "instance" });
            UnityEngine.Object[] found = UnityEngine.Object.FindObjectsOfType(fc);
            for (int i = 0; i < found.Length; i++)
            {
                Component comp = found[i] as Component;
                if (comp == null)
                    continue;
                int iid = comp.GetInstanceID();
                if (cinemaFlash.ContainsKey(iid))
                    continue;
                object owner = ReflectionUtil.Get(found[i], new[] { "PlayerAvatar", "playerAvatar" });
                // A controller is skipped only when both its owner and the local player pass the
                // Alive check and are different objects; if either check fails, the controller is
                // treated as the local player's and hidden.
                if (ReflectionUtil.Alive(owner) && ReflectionUtil.Alive(localPlayer) && !owner.Equals(localPlayer))
                    continue;
                FlashEntry fe = new FlashEntry();
                fe.comp = comp;
                // Takes the first bool field, public or not, whose name contains "hide" in any
                // letter case, and stores its current value in hideWas; a controller without such
                // a field is handled through its lights alone.
                FieldInfo[] fs = fc.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                for (int k = 0; k < fs.Length; k++)
                {
                    if (fs[k].FieldType != typeof(bool))
                        continue;
                    if (fs[k].Name.IndexOf("hide", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    fe.hideField = fs[k];
                    fe.hideWas = (bool)fs[k].GetValue(found[i]);
                    break;
                }
                // Passing true includes lights on inactive children. The enabled states are added
                // in the same order as the lights, so index i in lightsWas belongs to index i in
                // lights.
                Light[] lights = comp.GetComponentsInChildren<Light>(true);
                for (int k = 0; k < lights.Length; k++)
                {
                    fe.lights.Add(lights[k]);
                    fe.lightsWas.Add(lights[k].enabled);
                }
                cinemaFlash[iid] = fe;
                Plugin.Log.LogInfo("[Cinematic] flashlight off: " + ((UnityEngine.Object)comp).name
                                   + " (hide flag: " + (fe.hideField != null ? fe.hideField.Name : "none")
                                   + ", " + fe.lights.Count + " light(s))");
            }
        }
        /// <summary>
        /// Runs on every update while the mode is on, with no throttle, so anything that turns the
        /// flashlight back on between calls is switched off again on the next call.
        /// </summary>
        private void ApplyCinemaFlash()
        {
            // Keys of destroyed controllers are gathered first and removed after the loop, because
            // removing entries from a Dictionary while enumerating it with foreach throws
            // InvalidOperationException.
            cinemaFlashStale.Clear();
            foreach (KeyValuePair<int, FlashEntry> kv in cinemaFlash)
            {
                FlashEntry fe = kv.Value;
                // Unity's overloaded equality makes a destroyed component compare equal to null,
                // so destroyed controllers are dropped here.
                if (fe.comp == null)
                {
                    cinemaFlashStale.Add(kv.Key);
                    continue;
                }
                if (fe.hideField != null)
                {
                    try
                    {
                        // The flag is written only when it is false. If reading or writing it
                        // throws, the field is dropped, so it is not tried again and
                        // RestoreCinemaFlash will not write it back either.
                        if (!(bool)fe.hideField.GetValue(fe.comp))
                            fe.hideField.SetValue(fe.comp, true);
                    }
                    catch { fe.hideField = null; }
                }
                for (int i = 0; i < fe.lights.Count; i++)
                {
                    // Destroyed lights are skipped one by one while their controller still exists.
                    if (fe.lights[i] != null && fe.lights[i].enabled)
                        fe.lights[i].enabled = false;
                }
            }
            for (int i = 0; i < cinemaFlashStale.Count; i++)
                cinemaFlash.Remove(cinemaFlashStale[i]);
        }
        /// <summary>
        /// Writes back each live controller's recorded hide value and light states, then clears the
        /// dictionary so the next cinematic session records current states again.
        /// </summary>
        private void RestoreCinemaFlash()
        {
            foreach (FlashEntry fe in cinemaFlash.Values)
            {
                if (fe.comp == null)
                    continue;
                if (fe.hideField != null)
                {
                    // An error while restoring the hide flag is ignored so that the lights of the
                    // same controller are still restored.
                    try { fe.hideField.SetValue(fe.comp, fe.hideWas); } catch { }
                }
                for (int i = 0; i < fe.lights.Count; i++)
                {
                    if (fe.lights[i] != null)
                        fe.lights[i].enabled = fe.lightsWas[i];
                }
            }
            // The message is logged only when something was actually being tracked.
            if (cinemaFlash.Count > 0)
                Plugin.Log.LogInfo("[Cinematic] flashlight back");
            cinemaFlash.Clear();
        }
        // Resolves the configured key once, and again only when the setting changes.
        private void PrepareCinemaKey()
        {
            // A null setting is treated as empty.
            string name = (Plugin.CinemaKey.Value ?? "").Trim();
            // Because cinemaKeyReady stays true even for an empty or unknown name, an unchanged
            // setting returns here on every call and is not parsed again each frame.
            if (cinemaKeyReady && name == cinemaKeyName)
                return;
            cinemaKeyReady = true;
            cinemaKeyName = name;
            cinemaNewKey = null;
            cinemaLegacy = KeyCode.None;
            cinemaCurrentProp = cinemaItemProp = cinemaPressedProp = null;
            // An empty name or "None" in any letter case leaves both paths unresolved, and
            // CinemaKeyPressed then returns false at once.
            if (name.Length == 0 || name.Equals("None", StringComparison.OrdinalIgnoreCase))
                return;
            // The parse ignores letter case, so a setting of "f9" gives KeyCode.F9; on failure the
            // warning is logged and cinemaLegacy stays KeyCode.None.
            try { cinemaLegacy = (KeyCode)Enum.Parse(typeof(KeyCode), name, true); }
            catch { Plugin.Log.LogWarning("[Cinematic] unknown key '" + name + "' (use names like F9, P, Home)"); }
            try
            {
                // Both Input System types are found by name, so this code runs even when that
                // package is not loaded; any failure here leaves cinemaNewKey null and disables
                // only that path.
                cinemaKbType = ReflectionUtil.GetTypeByName("UnityEngine.InputSystem.Keyboard");
                Type key = ReflectionUtil.GetTypeByName("UnityEngine.InputSystem.Key");
                if (cinemaKbType != null && key != null && key.IsEnum)
                    cinemaNewKey = Enum.Parse(key, name, true);
            }
            catch { }
            // Logs which of the two paths could resolve the name, which shows why a key may never
            // fire.
            Plugin.Log.LogInfo("[Cinematic] key '" + name + "' (legacy input: "
                               + (cinemaLegacy != KeyCode.None) + ", Input System: " + (cinemaNewKey != null) + ")");
        }
        // The key is read two ways: through the legacy Input manager and through the Input System.
        private bool CinemaKeyPressed()
        {
            // Runs on every call; the early return inside PrepareCinemaKey keeps this cheap while
            // the setting stays the same.
            PrepareCinemaKey();
            if (cinemaLegacy == KeyCode.None && cinemaNewKey == null)
                return false;
            // Calls UnityEngine.Input.GetKeyDown(KeyCode) through reflection. When the project
            // allows only the Input System, Unity throws InvalidOperationException here, which
            // marks this path broken for good.
            if (!cinemaLegacyBroken && cinemaLegacy != KeyCode.None)
            {
                try
                {
                    Type inputType = ReflectionUtil.GetTypeByName("UnityEngine.Input");
                    MethodInfo down = inputType != null
                        ? inputType.GetMethod("GetKeyDown", new[] { typeof(KeyCode) }) : null;
                    if (down == null)
                        cinemaLegacyBroken = true;
                    else
                    {
                        object o = down.Invoke(null, new object[] { cinemaLegacy });
                        if (o is bool && (bool)o)
                            return true;
                    }
                }
                catch { cinemaLegacyBroken = true; }
            }
            // Reached only when the legacy path did not report a press. Reads Keyboard.current,
            // indexes it with the Key value to get the key control, and reads its
            // wasPressedThisFrame.
            if (!cinemaNewBroken && cinemaNewKey != null)
            {
                try
                {
                    if (cinemaCurrentProp == null)
                        cinemaCurrentProp = cinemaKbType.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                    if (cinemaItemProp == null)
                        cinemaItemProp = cinemaKbType.GetProperty("Item", new[] { cinemaNewKey.GetType() });
                    // With no keyboard present the read gives no press, and the path is not marked
                    // broken, so a keyboard connected later is picked up.
                    object kb = cinemaCurrentProp != null ? cinemaCurrentProp.GetValue(null, null) : null;
                    if (kb != null && cinemaItemProp != null)
                    {
                        object key = cinemaItemProp.GetValue(kb, new object[] { cinemaNewKey });
                        if (key != null)
                        {
                            if (cinemaPressedProp == null)
                                cinemaPressedProp = key.GetType().GetProperty("wasPressedThisFrame");
                            if (cinemaPressedProp != null)
                            {
                                object o = cinemaPressedProp.GetValue(key, null);
                                if (o is bool && (bool)o)
                                    return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // After the first failure the path is disabled, so this warning appears once
                    // per session.
                    cinemaNewBroken = true;
                    Plugin.Log.LogWarning("[Cinematic] reading the key through the Input System failed: " + ex.Message);
                }
            }
            return false;
        }
        private void FindCinemaCanvases()
        {
            // The known shared canvas, plus any root canvas whose object name says HUD.
            if (root != null)
                AddCinemaCanvas(root.GetComponentInParent<Canvas>(true));
            // Unity's FindObjectsOfType without includeInactive skips inactive objects, so a HUD
            // canvas on an inactive object is added only on a rescan after it becomes active.
            Canvas[] all = UnityEngine.Object.FindObjectsOfType<Canvas>();
            for (int i = 0; i < all.Length; i++)
            {
                Canvas c = all[i];
                // Nested canvases are skipped here; AddCinemaCanvas normalises to the root canvas
                // anyway.
                if (c == null || !c.isRootCanvas)
                    continue;
                if (c.gameObject.name.IndexOf("HUD", StringComparison.OrdinalIgnoreCase) >= 0)
                    AddCinemaCanvas(c);
            }
        }
        /// <summary>
        /// Registers a root canvas once by instance ID, recording its enabled flag and group alpha
        /// before UpdateCinematic hides it, so that RestoreCinema can bring back the exact earlier
        /// look.
        /// </summary>
        private void AddCinemaCanvas(Canvas c)
        {
            if (c == null)
                return;
            // Normalising to the root canvas gives a nested canvas and its root one shared entry.
            c = c.rootCanvas;
            int iid = c.GetInstanceID();
            if (cinemaEntries.ContainsKey(iid))
                return;
            CanvasGroup g = c.GetComponent<CanvasGroup>();
            bool added = false;
            // When the canvas has no CanvasGroup one is added, and the entry is flagged so
            // RestoreCinema removes it again rather than leaving an extra component behind.
            if (g == null)
            {
                g = c.gameObject.AddComponent<CanvasGroup>();
                added = true;
            }
            cinemaEntries[iid] = new CinemaEntry { canvas = c, group = g, wasEnabled = c.enabled,
                                                   addedGroup = added, wasAlpha = g.alpha };
            Plugin.Log.LogInfo("[Cinematic] hiding canvas " + c.name + " (" + c.renderMode + ")");
        }
        /// <summary>
        /// Restores every canvas that still exists and removes any CanvasGroup this mode added;
        /// Unity's Destroy takes effect at the end of the frame.
        /// </summary>
        private void RestoreCinema()
        {
            foreach (CinemaEntry e in cinemaEntries.Values)
            {
                if (e.canvas != null)
                    e.canvas.enabled = e.wasEnabled;
                if (e.group != null)
                {
                    e.group.alpha = e.wasAlpha;
                    if (e.addedGroup)
                        UnityEngine.Object.Destroy(e.group);
                }
            }
            cinemaEntries.Clear();
        }
        private void UpdateCinematic()
        {
            // The key toggles the mode; while a game menu is open the key is ignored.
            if (CinemaKeyPressed() && !IsMenuOpen())
            {
                // Turning off restores canvases and flashlights at once. Turning on zeroes both
                // search timers, so both searches run later in this same call.
                cinema = !cinema;
                nextCinemaFind = 0f;
                Plugin.Log.LogInfo("[Cinematic] " + (cinema ? "on: HUD hidden" : "off: HUD back"));
                if (!cinema)
                {
                    RestoreCinema();
                    RestoreCinemaFlash();
                }
                else
                    nextFlashFind = 0f;
            }
            // With the mode off nothing else runs, so hidden items are touched only through the
            // restore calls above.
            if (!cinema)
                return;
            if (Time.unscaledTime >= nextCinemaFind)
            {
                // Unscaled time keeps the rescans running while the game is paused with timeScale
                // at 0; a search at 10.0 s, for example, sets the next one to 10.25 s.
                nextCinemaFind = Time.unscaledTime + ShopHitTime;
                FindCinemaCanvases();
            }
            // The flashlight is not on the HUD canvases: it is searched separately, the local player's only.
            if (Time.unscaledTime >= nextFlashFind)
            {
                nextFlashFind = Time.unscaledTime + 0.5f;
                // A failing search is logged and swallowed so that canvas hiding still runs; while
                // it keeps failing, the warning repeats every 0.5 s.
                try { FindCinemaFlashlights(); }
                catch (Exception ex) { Plugin.Log.LogWarning("[Cinematic] flashlight search failed: " + ex.Message); }
            }
            ApplyCinemaFlash();
            cinemaStale.Clear();
            foreach (KeyValuePair<int, CinemaEntry> kv in cinemaEntries)
            {
                CinemaEntry e = kv.Value;
                if (e.canvas == null)
                {
                    cinemaStale.Add(kv.Key);
                    continue;
                }
                // The alpha is set to zero and the canvas is disabled as well, each written only
                // when it differs, so anything that re-enables a canvas is undone on the next
                // call.
                if (e.group != null && e.group.alpha != 0f)
                    e.group.alpha = 0f;
                if (e.canvas.enabled)
                    e.canvas.enabled = false;
            }
            // Destroyed canvases are removed after the loop for the same enumeration reason as in
            // ApplyCinemaFlash.
            for (int i = 0; i < cinemaStale.Count; i++)
                cinemaEntries.Remove(cinemaStale[i]);
        }

        /// <summary>
        /// Returns the heart display state to its starting values, and zeroes nextEnemyScan so that
        /// the next time check for an enemy scan passes at once instead of waiting out an earlier
        /// interval.
        /// </summary>
        private void ResetHeart()
        {
            heartStage = 0; heartSpriteIdx = -1; heartDead = false;
            heartBreakT = 99f; heartDist = float.MaxValue;
            heartPrevFade = 0f; nextEnemyScan = 0f;
        }
    }
}
