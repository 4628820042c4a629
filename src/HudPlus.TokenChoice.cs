/*
 * Lets the player's highlighted cosmetic token decide what the cosmetic shop machine acts on.
 * InstallTokenHooks uses Harmony to put TokPrefix in front of every machine method named Interact,
 * InteractSet, InteractClientRPC or RewardFetchMasterRPC. Each call reaches PrepareTokenChoice
 * through the static tokInst before the original runs. PrepareTokenChoice moves the selected token
 * to the end of the UI's tokenObjects list and of each Rarity list found on a fixed set of named
 * systems, then writes the selected rarity into the machine's interactingRarity field. The rest is
 * the partial class's state, colour and pattern tables, and small holder classes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        // Install a watch on the machine's own methods, so its first look at the tokens can be changed.
        private void InstallTokenHooks()
        {
            // Runs at most once per successful install; tokHooked is set only after the machine
            // type is found, so a call made before that type can be resolved returns early and a
            // later call tries again.
            if (tokHooked) return;
            Type machineType = ReflectionUtil.GetTypeByName("CosmeticShopMachine");
            if (machineType == null) return;
            // Set before any patching, so a Harmony failure caught below is logged once and never
            // retried.
            tokHooked = true;
            // TokPrefix is static and cannot see this object, so it reaches PrepareTokenChoice
            // through this static reference.
            tokInst = this;
            try
            {
                HarmonyLib.Harmony harmony = new HarmonyLib.Harmony("user.repo.hudplus.token");
                HarmonyLib.HarmonyMethod prefix = new HarmonyLib.HarmonyMethod(typeof(HudPlus).GetMethod("TokPrefix", BindingFlags.Static | BindingFlags.NonPublic));
                List<string> watched = new List<string>();
                // DeclaredOnly keeps inherited methods out; every overload that carries one of the
                // four names is patched on its own.
                foreach (MethodInfo method in machineType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Abstract methods have no body, special names are accessors and operators,
                    // and open generic methods cannot be patched directly, so all three are
                    // skipped.
                    if (method.IsAbstract || method.IsSpecialName || method.ContainsGenericParameters) continue;
                    if (method.Name != "Interact" && method.Name != "InteractSet" && method.Name != "InteractClientRPC" && method.Name != "RewardFetchMasterRPC") continue;
                    try
                    {
                        // Each method is patched in its own try block, so one failure is logged
                        // and the remaining methods are still watched.
                        harmony.Patch(method, prefix: prefix);
                        // The name is logged with its parameter count, as in "Interact(2)", so
                        // overloads can be told apart in the log.
                        watched.Add(method.Name + "(" + method.GetParameters().Length + ")");
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("[TokenSelect] could not watch " + method.Name + ": " + ex.Message);
                    }
                }
                Plugin.Log.LogInfo("[TokenSelect] watching the machine: " + string.Join(", ", watched.ToArray()));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[TokenSelect] hooks failed: " + ex.Message);
            }
        }

        // Runs before whatever the machine was about to do.
        private static void TokPrefix(object __instance, MethodBase __originalMethod)
        {
            // Harmony fills __instance and __originalMethod by parameter name. The prefix returns
            // void, so the original method always runs after it; catching here keeps a failure in
            // PrepareTokenChoice from reaching the machine's own call.
            try { if (tokInst != null) tokInst.PrepareTokenChoice(__instance, __originalMethod.Name); }
            catch (Exception ex) { Plugin.Log.LogWarning("[TokenSelect] prepare failed: " + ex.Message); }
        }

        // Send the entry at this place to the end, the others stay in their order.
        private static void MoveToEnd(System.Collections.IList l, int i)
        {
            // Does nothing for a negative index, an index past the end, or an entry already last
            // (i == Count - 1). For [A, B, C] and i = 0 the list becomes [B, C, A].
            if (i < 0 || i >= l.Count - 1) return;
            object entry = l[i];
            l.RemoveAt(i);
            l.Add(entry);
        }

        // Make the whole machine work for the chosen highlighted entry.
        private void PrepareTokenChoice(object machine, string from)
        {
            // Only the first ten calls write a log line; the counter keeps rising after that.
            bool log = tokPrepLogs < 10;
            tokPrepLogs++;
            // With no active, live selection nothing is touched, and the machine keeps its own
            // choice.
            if (!tokActive || tokSel == null || !ReflectionUtil.Alive(tokSel)) { if (log) Plugin.Log.LogInfo("[TokenSelect] " + from + ": nothing selected, the game decides"); return; }
            object rarityValue = ReflectionUtil.Get(tokSel, "rarity");
            // Rarities are compared below by their ToString names, so this stays null when the
            // selection has no rarity value.
            string rarity = rarityValue == null ? null : rarityValue.ToString();
            GameObject selected = ((Component)tokSel).gameObject;
            System.Text.StringBuilder sb = new System.Text.StringBuilder("[TokenSelect] " + from + ": selected " + rarity);

            // The list the machine shows. Right before that, so it stays after all the game's own changes.
            System.Type uiType = ReflectionUtil.GetTypeByName("CosmeticTokenUI");
            // FindObjectOfType returns one loaded active object of that type, or null when none
            // exists.
            UnityEngine.Object ui = uiType != null ? UnityEngine.Object.FindObjectOfType(uiType) : null;
            if (ui != null)
            {
                System.Collections.IList towerList = ReflectionUtil.Get(ui, "tokenObjects") as System.Collections.IList;
                if (towerList != null)
                {
                    int count = towerList.Count;
                    int at = -1;
                    // Entries may be GameObjects or Components; either kind matches when it is, or
                    // sits on, the selected token's GameObject.
                    for (int i = 0; i < towerList.Count; i++)
                    {
                        object entry = towerList[i];
                        GameObject entryObject = entry as GameObject;
                        if (entryObject != null && entryObject == selected) { at = i; break; }
                        Component entryComp = entry as Component;
                        if (entryComp != null && entryComp.gameObject == selected) { at = i; break; }
                    }
                    sb.Append(" | tower list " + count + ", at " + at);
                    // Moved only when found and not already last; the logged count and index are
                    // those from before the move.
                    if (at >= 0 && at != count - 1) { MoveToEnd(towerList, at); sb.Append(" -> moved to the end"); }
                }
            }

            // And the systems behind the numbers, by name: find one, send over one of its lists that holds this rarity.
            try
            {
                int selIndex = -1;
                object indexValue = ReflectionUtil.Get(tokSel, "index");
                // The selection's index is only a hint for where its rarity sits in the lists
                // below; anything that is not an int leaves it at -1.
                if (indexValue is int) selIndex = (int)indexValue;
                string[] systems = { "StatsManager", "MetaManager", "DataDirector", "CosmeticManager", "PlayerCosmetics", "CosmeticShopMachine", "CosmeticTokenUI" };
                foreach (string systemName in systems)
                {
                    System.Type systemType = ReflectionUtil.GetTypeByName(systemName);
                    if (systemType == null) continue;
                    // The machine passed to this call stands for CosmeticShopMachine. Every other
                    // system is looked up through a member named "instance" on its type.
                    object target = systemName == "CosmeticShopMachine" ? machine : ReflectionUtil.Get(systemType, "instance");
                    // CosmeticTokenUI falls back to the UI object found above when it has no
                    // instance member.
                    if (target == null && systemName == "CosmeticTokenUI") target = ui;
                    if (target == null) continue;
                    foreach (FieldInfo field in systemType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        // Fields that do not hold a list come out null here; arrays pass, since
                        // they implement IList.
                        System.Collections.IList list = field.GetValue(target) as System.Collections.IList;
                        if (list == null || list.Count == 0) continue;
                        // tokenObjects was already reordered above by GameObject, so it is not
                        // moved a second time.
                        if (field.Name == "tokenObjects") continue;
                        // The element type comes from the first generic argument or the array
                        // element type. Any other list type yields null and is skipped.
                        Type itemType = field.FieldType.IsGenericType ? field.FieldType.GetGenericArguments()[0] : (field.FieldType.IsArray ? field.FieldType.GetElementType() : null);
                        // Only lists of an enum type named exactly Rarity are reordered.
                        if (itemType == null || !itemType.IsEnum || itemType.Name != "Rarity") continue;
                        // The hinted index wins when the value stored there matches the rarity.
                        // Otherwise the last match, found by searching backwards, is used. For
                        // [Common, Rare, Common] with rarity Common and a hint of 0, spot is 0 and
                        // the list becomes [Rare, Common, Common]. With a hint of 5, spot is 2,
                        // which is already last, so nothing moves.
                        int spot = (selIndex >= 0 && selIndex < list.Count && list[selIndex].ToString() == rarity) ? selIndex : -1;
                        if (spot < 0) { for (int u = list.Count - 1; u >= 0; u--) if (list[u].ToString() == rarity) { spot = u; break; } }
                        sb.Append(" | " + systemName + "." + field.Name + " (" + list.Count + " rarities), selected at " + spot);
                        // Arrays are fixed-size, and RemoveAt would throw on them, so they are
                        // only logged, not reordered.
                        if (spot >= 0 && spot != list.Count - 1 && !list.IsFixedSize) { MoveToEnd(list, spot); sb.Append(" -> moved to the end"); }
                    }
                }
            }
            catch (Exception ex) { sb.Append(" | data search failed: " + ex.Message); }

            // And the field the machine uses as what the current one is.
            try
            {
                // The machine's own interactingRarity field is overwritten so that it agrees with
                // the selection.
                FieldInfo rarityField = machine.GetType().GetField("interactingRarity", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (rarityField != null && rarityField.FieldType.IsEnum && rarity != null)
                {
                    sb.Append(" | machine rarity was " + rarityField.GetValue(machine));
                    // Enum.Parse works by name, so the selection's rarity name must exist in this
                    // field's enum. A failure is swallowed by the empty catch, and the field keeps
                    // its old value.
                    rarityField.SetValue(machine, Enum.Parse(rarityField.FieldType, rarity));
                }
            }
            catch { }
            // One line sums up every step of this call: the list positions, the moves and the
            // machine's previous rarity.
            if (log) Plugin.Log.LogInfo(sb.ToString());
        }

        private double cvValue = -1d;
        private double cvPrev = double.NaN;
        private float cvUpAt = -99f;
        private float cvDownAt = -99f;
        /// <summary>
        /// Readonly only fixes the list reference; its contents can still change.
        /// </summary>
        private readonly List<Component> cvCarts = new List<Component>();
        private float cvRight = float.NaN;
        private double bgValue = -1d;
        private double bgPrev = double.NaN;
        private float bgUpAt = -99f;
        /// <summary>
        /// The key and value types below are declared by the holder classes at the end of the file.
        /// </summary>
        private readonly Dictionary<int, CinemaEntry> cinemaEntries = new Dictionary<int, CinemaEntry>();
        private readonly List<int> cinemaStale = new List<int>();
        private readonly CinemaKeyState cinemaKey1 = new CinemaKeyState();
        private readonly CinemaKeyState cinemaKey2 = new CinemaKeyState();
        private readonly Dictionary<int, FlashEntry> cinemaFlash = new Dictionary<int, FlashEntry>();
        private readonly List<int> cinemaFlashStale = new List<int>();
        private int heartSpriteIdx = -1;
        private float heartBreakT = 99f;
        private float heartDist = float.MaxValue;
        private float enPrevCur = float.NaN;
        private float enDmgDropAt = -99f;
        private float enHitAt = -99f;
        private int enStage = -1;
        private readonly Dictionary<int, Component> enTrackC = new Dictionary<int, Component>();
        private readonly HashSet<int> enGone = new HashSet<int>();
        private readonly List<int> enTickDel = new List<int>();
        private readonly Dictionary<int, float> enHurtSum = new Dictionary<int, float>();
        private readonly Dictionary<int, float> enRpcSum = new Dictionary<int, float>();
        private float enNameTop = float.NaN;
        private Color hnColor = Color.white;
        private readonly Dictionary<int, string> actorNames = new Dictionary<int, string>();
        private readonly List<Notice> notices = new List<Notice>();
        private readonly List<TextMeshProUGUI> noticeTexts = new List<TextMeshProUGUI>();
        private float specBlockTop = -1f;
        private readonly HashSet<int> joinPending = new HashSet<int>();
        private Color lbBaseCol = Color.white;
        private readonly Dictionary<int, bool> deadSeen = new Dictionary<int, bool>();
        private float menuAnyPageAt = -99f;
        private readonly HashSet<string> moonTextsLogged = new HashSet<string>();
        private readonly Dictionary<int, ExtractState> extract = new Dictionary<int, ExtractState>();
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        private UnityEngine.Object[] extractionPoints = new UnityEngine.Object[0];
        /// <summary>
        /// Starts at a quarter rather than zero.
        /// </summary>
        private float nextCounterScan = 0.25f;
        private readonly HashSet<int> aliveIds = new HashSet<int>();
        private readonly List<int> staleIds = new List<int>();
        private string hudSource = "";
        private readonly List<TextMeshProUGUI> allTexts = new List<TextMeshProUGUI>();
        private readonly List<BarSlot> slots = new List<BarSlot>();
        private int dhLastPct = -1;
        /// <summary>
        /// The two sprite arrays have five slots each and start with every slot null.
        /// </summary>
        private readonly Sprite[] hpArtSprites = new Sprite[5];
        private readonly Sprite[] hpArtWhite = new Sprite[5];
        private int hpArtIdx = -1;
        private float hpArtFade = 1f;
        private float hpPrev = float.NaN;
        private float hpFrac = 1f;
        private float shakeAmp = 1f;
        private float deathT = -1f;
        /// <summary>
        /// int.MinValue serves as the starting value for both shown numbers.
        /// </summary>
        private int hpShownInt = int.MinValue;
        private int hpShownMax = int.MinValue;
        private readonly Dictionary<string, MethodInfo> semiCache = new Dictionary<string, MethodInfo>();
        private readonly Dictionary<int, TextMeshProUGUI> shopLabels = new Dictionary<int, TextMeshProUGUI>();
        private readonly Dictionary<int, Vector3> shopBasePos = new Dictionary<int, Vector3>();
        private readonly Dictionary<int, Color> shopBaseCol = new Dictionary<int, Color>();
        private readonly Dictionary<int, float> shopHitUntil = new Dictionary<int, float>();
        private readonly List<TMP_Text> hostTargets = new List<TMP_Text>();
        private readonly Dictionary<int, NameLabel> nameLabels = new Dictionary<int, NameLabel>();
        private readonly List<int> nameLabelStale = new List<int>();
        private int lastHostCount = -1;
        private readonly Dictionary<int, TextMeshProUGUI> hostSide = new Dictionary<int, TextMeshProUGUI>();
        private readonly TextMeshProUGUI[] upgCols = new TextMeshProUGUI[3];
        private readonly List<int> deathOrder = new List<int>();
        /// <summary>
        /// OrdinalIgnoreCase makes names that differ only in letter case share one entry.
        /// </summary>
        private readonly Dictionary<string, int> rankByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, string> arenaNames = new Dictionary<int, string>();
        private readonly HashSet<int> arenaAliveSeen = new HashSet<int>();
        /// <summary>
        /// Each int key maps to a text object paired with an int.
        /// </summary>
        private readonly Dictionary<int, KeyValuePair<TMP_Text, int>> rankTargets = new Dictionary<int, KeyValuePair<TMP_Text, int>>();
        private readonly List<string> listSeen = new List<string>();
        private readonly List<Component> gunItems = new List<Component>();
        private int ammoLast = -999;
        private readonly List<Image> ammoBarImgs = new List<Image>();
        private int ammoBarCountLogged = -1;
        private double mmValue = -1d;
        /// <summary>
        /// Unlike most collections here, this field is not readonly, so the dictionary itself can
        /// be replaced.
        /// </summary>
        private Dictionary<int, double> mmSeen = new Dictionary<int, double>();
        private float mmLow = 1f;
        private float liveSeenAt = -99f;
        private readonly List<TMP_Text> counterTexts = new List<TMP_Text>();
        private float lastLogX = -9999f;
        private float lastLogY = -9999f;
        /// <summary>
        /// Starts as the Orange colour declared below; static fields are set before any instance
        /// field initializer runs.
        /// </summary>
        private Color parsedColor = Orange;
        private readonly List<HeadField> headCands = new List<HeadField>();
        private float dhY = float.NaN;
        private float headPromptTop = float.NaN;
        private float headAnchorTop = float.NaN;
        private float headAnchorCx = float.NaN;
        private readonly HashSet<string> headScanSeen = new HashSet<string>();
        private float headIconTop = float.NaN;
        private float headIconCx = float.NaN;
        /// <summary>
        /// The inventory arrays all have three slots.
        /// </summary>
        private readonly InvSlot[] invUi = new InvSlot[3];
        private float invLayoutW = -1f;
        private readonly Sprite[] invSprites = new Sprite[3];
        private readonly string[] invNames = new string[3];
        private readonly bool[] invFilled = new bool[3];
        private readonly List<TokRow> tokRows = new List<TokRow>();
        private Sprite[] coinSprites = new Sprite[4];
        /// <summary>
        /// Four outer slots, each inner array null until it is assigned.
        /// </summary>
        private Sprite[][] pieceSprites = new Sprite[4][];
        private readonly Dictionary<int, CosBox> cosBoxes = new Dictionary<int, CosBox>();
        private int cosLastCount = -1;
        private int tokNextId = 1;
        /// <summary>
        /// Reflected field lists are kept per type.
        /// </summary>
        private readonly Dictionary<Type, FieldInfo[]> scanFields = new Dictionary<Type, FieldInfo[]>();
        private readonly List<Token> testTokens = new List<Token>();
        private float fxHealAt = -99f;
        private readonly Dictionary<int, float> fxAvHp = new Dictionary<int, float>();
        private readonly List<MemberInfo> fxLaunchMembers = new List<MemberInfo>();
        private float fxFlashAt = -99f;
        private float fxHurtAt = -99f;
        private float fxPrevHp = float.NaN;
        private readonly Dictionary<int, Vector3> fxGren = new Dictionary<int, Vector3>();
        private readonly Dictionary<int, GameObject> fxGrenObj = new Dictionary<int, GameObject>();
        private readonly List<int> fxGone = new List<int>();
        private readonly Dictionary<int, float> fxGrenTimer = new Dictionary<int, float>();
        private readonly HashSet<int> fxGrenArmed = new HashSet<int>();
        private readonly List<FieldInfo> fxWingFields = new List<FieldInfo>();
        private readonly List<FieldInfo> fxStunFields = new List<FieldInfo>();
        private float fxLaunchAt = -99f;
        private float altHeldSince = -1f;

        private static readonly Color CvBlue = new Color(0.12f, 0.62f, 1f, 1f);
        private static readonly Color CvLight = new Color(0.62f, 0.88f, 1f, 1f);
        /// <summary>
        /// HeartPeriod and HeartAmp have four entries each. The periods fall from 1.15 to 0.34
        /// while the amplitudes rise from 0.05 to 0.17.
        /// </summary>
        private static readonly float[] HeartPeriod = { 1.15f, 0.8f, 0.55f, 0.34f };
        private static readonly float[] HeartAmp = { 0.05f, 0.08f, 0.12f, 0.17f };
        /// <summary>
        /// Four shades of red, each darker than the last.
        /// </summary>
        private static readonly Color[] EnTextCols = { new Color(0.84f, 0.18f, 0.22f), new Color(0.7f, 0.14f, 0.17f), new Color(0.58f, 0.11f, 0.12f), new Color(0.55f, 0.1f, 0.1f) };
        private static readonly Color EnDmgCol = new Color(1f, 0.83f, 0f);
        private static int lastKickActor = -1;
        private static float lastKickAt = -99f;
        /// <summary>
        /// Case-insensitive, with any run of spaces, underscores or hyphens between the words, so
        /// "late join", "LATE_JOIN", "late-join" and "latejoin" all match.
        /// </summary>
        private static readonly Regex LateJoinRe = new Regex("late[\\s_\\-]*join", RegexOptions.IgnoreCase);
        /// <summary>
        /// The same phrase in English, Portuguese, Spanish, Simplified Chinese and Japanese;
        /// lobbyTxt holds its phrase in the same language order.
        /// </summary>
        private static readonly string[] sureTxt = { "ARE YOU SURE?", "VOCÊ TEM CERTEZA?", "¿ESTÁS SEGURO?", "你确定吗？", "本当によろしいですか？" };
        private static readonly string[] lobbyTxt = { "RETURN TO LOBBY", "VOLTAR AO LOBBY", "VOLVER AL LOBBY", "返回大厅", "ロビーに戻る" };
        private static readonly Regex MainMenuTxt = new Regex("MAIN MENU|MENU PRINCIPAL|MENÚ PRINCIPAL|主菜单|主菜單|メインメニュー", RegexOptions.Compiled);
        private static readonly Color LbResetCol = new Color(1f, 0.22f, 0.18f, 1f);
        private static readonly Color LbArenaCol = new Color(1f, 0.55f, 0.05f, 1f);
        private static readonly Color MenuPlayersCol = new Color(0.25f, 0.85f, 1f);
        private static readonly Color MenuRoomCol = new Color(1f, 0.55f, 0f);
        private static readonly Color MenuDeathsCol = new Color(1f, 0.15f, 0.2f);
        private static float suicideStamp = -99f;
        /// <summary>
        /// There is no IgnoreCase, so only capitals count. The lookarounds reject a word glued to
        /// other capitals: "MOON" matches, but "MOONS" and "HONEYMOON" do not, while 月 matches
        /// anywhere.
        /// </summary>
        private static readonly Regex MoonKey = new Regex("(?<![A-Z])(MOON|LUA|LUNA)(?![A-Z])|月", RegexOptions.Compiled);
        private static readonly Regex MoonJudge = new Regex("JUDG|JULG|JUZG|审判|審判|审查", RegexOptions.Compiled);
        /// <summary>
        /// Text matched here, such as "DISAPPROVED", also contains "APPROV" and so matches MoonGood
        /// as well; the two patterns are not exclusive.
        /// </summary>
        private static readonly Regex MoonBad = new Regex("DISAPPROV|DESAPROV|DESAPROB|DESAGRAD|DISPLEAS|NOT PLEAS|UNPLEAS|NOT APPROV|DISAPPOINT|UNIMPRESS|REJECT|REJEIT|RECHAZ|FAIL|FALH|FALL[OÓ]|INTERRUPT|INTERROMP|CANCEL|ANGRY|UNHAPPY|N[AÃ]O (APROV|GOST|AGRAD)|NO (APROB|LE GUST)|不满|拒绝|不批准", RegexOptions.Compiled);
        private static readonly Regex MoonGood = new Regex("APPROV|APROV|APROB|PLEASED|MANAGED TO PLEASE|AGRAD|SATISF|批准|认可|承認|满意", RegexOptions.Compiled);
        private static readonly Color Orange = new Color(1f, 0.42f, 0f);
        private static readonly Color Green = new Color(0.2f, 1f, 0.3f);
        private static readonly Color Track = new Color(0.1f, 0.06f, 0.03f, 0.55f);
        private static readonly Color Rim = new Color(1f, 1f, 1f, 0.1f);
        private static readonly Color HpGreen = new Color(0.25f, 1f, 0.3f);
        private static readonly Color EnCyan = new Color(0.1f, 0.8f, 1f);
        private static readonly Color HpFillFull = ColorFromRgb255(8, 255, 0);
        private static readonly Color HpFillOrange = ColorFromRgb255(255, 123, 0);
        private static readonly Color HpFillMid = ColorFromRgb255(255, 212, 0);
        private static readonly Color HpFillCrit = ColorFromRgb255(255, 51, 62);
        private static readonly Color HpLineFull = ColorFromRgb255(0, 89, 61);
        private static readonly Color HpLineOrange = ColorFromRgb255(133, 28, 0);
        private static readonly Color HpLineMid = ColorFromRgb255(165, 37, 1);
        private static readonly Color HpLineCrit = ColorFromRgb255(142, 30, 75);
        private static readonly Color ShatterFill = ColorFromRgb255(115, 126, 138);
        private static readonly Color ShatterLine = ColorFromRgb255(71, 74, 87);
        private static readonly Color ShatterShadow = ColorFromRgb255(255, 190, 194);
        private static readonly Color HpHit = new Color(1f, 0.1f, 0.1f);
        private static readonly Color HpHitLine = new Color(0.45f, 0.04f, 0.1f);
        private static readonly Color HpHealFill = Color.white;
        private static readonly Color HpHealLine = new Color(0.4f, 0.85f, 0.5f);
        /// <summary>
        /// HpStopF, HpStopC and HpStopL line up index by index, eight entries each. Every colour
        /// sits on two neighbouring stops, e.g. full at 1 and 0.72, orange at 0.68 and 0.52, mid at
        /// 0.48 and 0.32, critical at 0.28 and 0.
        /// </summary>
        private static readonly float[] HpStopF = { 1f, 0.72f, 0.68f, 0.52f, 0.48f, 0.32f, 0.28f, 0f };
        private static readonly Color[] HpStopC = { HpFillFull, HpFillFull, HpFillOrange, HpFillOrange, HpFillMid, HpFillMid, HpFillCrit, HpFillCrit };
        private static readonly Color[] HpStopL = { HpLineFull, HpLineFull, HpLineOrange, HpLineOrange, HpLineMid, HpLineMid, HpLineCrit, HpLineCrit };
        private static readonly Color BatDark = ColorFromRgb255(150, 20, 26);
        private static readonly Color BatDarker = ColorFromRgb255(96, 10, 14);
        private static readonly float[] ShardRot = { 1f, -0.8f, -1.2f, 0.9f, -1f, 1.1f };
        /// <summary>
        /// Four entries that hold the indices 0 to 3 in a different order.
        /// </summary>
        private static readonly int[] RainbowArt = { 0, 2, 1, 3 };
        /// <summary>
        /// Type names kept as strings rather than type references.
        /// </summary>
        private static readonly string[] HudTypeNames = { "HUDCanvas", "HealthUI", "EnergyUI", "CurrencyUI", "GoalUI", "InventoryUI", "SemiUI" };
        /// <summary>
        /// Takes a leading hyphen, Unicode minus or en dash, then "$", a number with dots or commas
        /// and an optional K or M. "-$1.5K" captures "1.5" and "K"; the whole text must match from
        /// start to end.
        /// </summary>
        private static readonly Regex CostRx = new Regex("^[-\\u2212\\u2013]\\s*\\$\\s*([\\d.,]+)\\s*([KkMm]?)$");
        /// <summary>
        /// The same shape without the sign: "$300" captures "300" and an empty suffix.
        /// </summary>
        private static readonly Regex MoneyRx = new Regex("^\\$\\s*([\\d.,]+)\\s*([KkMm]?)$");
        private static readonly Color ShopPurple = new Color(0.74f, 0.36f, 1f);
        private static readonly Color ShopRed = new Color(1f, 0.12f, 0.12f);
        /// <summary>
        /// Matches any single angle-bracket tag, such as "&lt;b&gt;" or "&lt;/color&gt;".
        /// </summary>
        private static readonly Regex MarkupRx = new Regex("<[^>]*>");
        private static readonly Color LobbyGrey = new Color(0.55f, 0.65f, 0.74f);
        private static readonly Color LobbyOrange = new Color(1f, 0.42f, 0f);
        /// <summary>
        /// Matches an optional leading space and one link span tagged "rk". The lazy .*? stops at
        /// the first closing tag, and Singleline lets the span cross line breaks.
        /// </summary>
        private static readonly Regex RankRx = new Regex("\\s?<link=\"rk\">.*?</link>", RegexOptions.Singleline);
        /// <summary>
        /// A single four-element buffer shared by every instance of the class.
        /// </summary>
        private static readonly Vector3[] wcorners = new Vector3[4];
        private static readonly Color AmmoLight = new Color(1f, 0.96f, 0.58f);
        /// <summary>
        /// Two probe paths that differ only in the letter case of the instance member.
        /// </summary>
        private static readonly string[][] MapProbes = { new string[] { "MapToolController", "instance", "Active" }, new string[] { "MapToolController", "Instance", "Active" } };
        private static readonly Color MmGreen = new Color(0.45f, 1f, 0.2f, 1f);
        private static readonly Color MmRed = new Color(1f, 0.1f, 0.1f, 1f);
        /// <summary>
        /// CoinLine and CoinFill have four entries each and line up by index.
        /// </summary>
        private static readonly Color[] CoinLine = { ColorFromRgb255(0, 101, 79), ColorFromRgb255(51, 130, 182), ColorFromRgb255(91, 27, 148), ColorFromRgb255(165, 37, 1) };
        private static readonly Color[] CoinFill = { ColorFromRgb255(140, 225, 35), ColorFromRgb255(70, 215, 200), ColorFromRgb255(205, 75, 175), ColorFromRgb255(255, 190, 20) };
        private static readonly Color TokLightGreen = new Color(0.55f, 1f, 0.6f);
        private static readonly Color TokLightYellow = new Color(1f, 0.96f, 0.58f);
        /// <summary>
        /// Candidate member names tried for current and maximum health.
        /// </summary>
        private static readonly string[] HpCurNames = { "health", "currentHealth", "healthCurrent", "hp", "currentHp", "current", "amount", "value", "healthAmount" };
        private static readonly string[] HpMaxNames = { "maxHealth", "healthMax", "maxHp", "max", "startHealth", "healthStart", "initialHealth", "totalHealth", "baseHealth" };
        /// <summary>
        /// Matches only a whole name, case-insensitive: "discovered", "isScanned" and "hasRevealed"
        /// match, but "scannedAt" does not.
        /// </summary>
        private static readonly Regex ScanFlagRx = new Regex("^(is|has)?(discovered|scanned|revealed)$", RegexOptions.IgnoreCase);
        private static readonly Color FxRed = new Color(0.85f, 0.04f, 0.04f, 1f);
        private static readonly Color FxBlue = new Color(0.1f, 0.5f, 1f, 1f);
        private static readonly Color FxGreen = new Color(0.12f, 0.85f, 0.3f, 1f);

        /// <summary>
        /// Holds a canvas and its group together with the saved enabled flag, alpha and whether a
        /// group was added.
        /// </summary>
        private class CinemaEntry
        {
            public Canvas canvas;
            public CanvasGroup group;
            public bool wasEnabled;
            public bool addedGroup;
            public float wasAlpha;
        }

        /// <summary>
        /// Holds a key under both a legacy KeyCode and an object for a second key representation,
        /// with separate broken flags for each.
        /// </summary>
        private class CinemaKeyState
        {
            public string name;
            public KeyCode legacy;
            public object newKey;
            public bool ready;
            public bool legacyBroken;
            public bool newBroken;
        }

        /// <summary>
        /// Holds a component with a reflected field and its saved value, plus lights and saved
        /// flags kept in two lists of matching position.
        /// </summary>
        private class FlashEntry
        {
            public Component comp;
            public FieldInfo hideField;
            public bool hideWas;
            public List<Light> lights = new List<Light>();
            public List<bool> lightsWas = new List<bool>();
        }

        private class Notice
        {
            public string text;
            public float born;
            public bool join;
        }

        /// <summary>
        /// Records whether the pointer is over its object; Unity's event system calls these
        /// handlers only when the object can receive pointer events.
        /// </summary>
        private class LbHoverMark : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public bool over;

            public void OnPointerEnter(PointerEventData e)
            {
                over = true;
            }

            public void OnPointerExit(PointerEventData e)
            {
                over = false;
            }

            /// <summary>
            /// Cleared on disable, so a disabled object never keeps reporting the pointer as over
            /// it.
            /// </summary>
            private void OnDisable()
            {
                over = false;
            }
        }

        /// <summary>
        /// Per-entry display values and state names, with the raw state object kept next to its
        /// text.
        /// </summary>
        private class ExtractState
        {
            public float shown;
            public float vel;
            public float flashUntil;
            public bool hidden;
            public string lastState;
            public string loggedState;
            public object stateObj;
        }
    }
}
