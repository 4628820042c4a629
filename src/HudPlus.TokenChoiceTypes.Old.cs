/*
 * Before the game builds a cosmetic token offer, the static hook forwards to PrepareTokenChoice on
 * the shared tokInst. PrepareTokenChoice uses reflection to move the selected token card to the
 * end of CosmeticTokenUI.tokenObjects. It also moves that token's rarity to the end of every
 * Rarity list it can reach on a fixed set of game types, then writes the rarity into the machine's
 * interactingRarity. Each step adds to one StringBuilder, which is logged at the end. The rest of
 * the file declares the instance state, colour tables and regexes shared with the other parts of
 * the partial class, small nested record classes, and an enumerator that leaves and rejoins the
 * Photon lobby before starting LogServerListLater.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace RepoHudPlus;

public partial class HudPlus : MonoBehaviour
{
    /// <summary>
    /// The hook does nothing while tokInst is null. It passes the patched method's name as the log
    /// label, and catches any exception and logs it as a warning, so a failure here never reaches
    /// the game method it runs before.
    /// </summary>
    static void TokPrefix(object __instance, System.Reflection.MethodBase __originalMethod)
    {
        try { if (tokInst != null) tokInst.PrepareTokenChoice(__instance, __originalMethod.Name); }
        catch (Exception ex) { Plugin.Log.LogWarning("[TokenSelect] prepare failed: " + ex.Message); }
    }

    /// <summary>Put the item at position i at the end of the list without reordering the rest.</summary>
    static void MoveToEnd(System.Collections.IList l, int i)
    {
        // Returns early for a negative index, an index past the end, or an item that is already
        // last, since i == Count - 1 fails the test. On an empty list Count - 1 is -1, so every
        // index returns. With [A,B,C] and i = 0 the list becomes [B,C,A].
        if (i < 0 || i >= l.Count - 1) return;
        // Removing and then appending shifts the later items down by one and keeps their relative
        // order.
        object v = l[i]; l.RemoveAt(i); l.Add(v);
    }

    /// <summary>Before the game builds the offer: if a token is selected, put it last in the
    /// CosmeticTokenUI's tokenObjects and its rarity last in every Rarity list found on the known
    /// managers and the machine, then set the machine's interactingRarity to that rarity.</summary>
    void PrepareTokenChoice(object machine, string from)
    {
        // The flag is taken before the counter is raised, so only the first ten calls write the
        // summary log line, while every call still does the reordering.
        bool v = tokPrepLogs < 10;
        tokPrepLogs++;
        // Without a live selection the method changes nothing, and the offer stays as the game
        // would build it.
        if (selectedTokenObject == null || !ReflectionUtil.Alive(selectedTokenObject))
        {
            if (v) Plugin.Log.LogInfo("[TokenSelect] " + from + ": nothing selected, the game decides");
            return;
        }
        object rv = ReflectionUtil.Get(selectedTokenObject, "rarity");
        // The rarity is kept as the enum value's name. If it is null, no list entry can match it
        // below and interactingRarity is left as it is.
        string rarity = rv == null ? null : rv.ToString();
        // The selection is cast to Component, so selectedTokenObject must be a Component for the
        // card lookup to work.
        GameObject card = ((Component)selectedTokenObject).gameObject;
        System.Text.StringBuilder sb = new System.Text.StringBuilder("[TokenSelect] " + from + ": selected " + rarity);
        Type ctuT = ReflectionUtil.GetTypeByName("CosmeticTokenUI");
        // CosmeticTokenUI is found once here and reused below as the fallback owner for that type.
        UnityEngine.Object ctu = ctuT != null ? FindObjectOfType(ctuT) : null;
        if (ctu != null)
        {
            System.Collections.IList tp = ReflectionUtil.Get(ctu, "tokenObjects") as System.Collections.IList;
            if (tp != null)
            {
                int at = -1;
                // An entry matches when it is the card's GameObject itself or a Component attached
                // to that GameObject, so lists of either element kind work.
                for (int i = 0; i < tp.Count; i++)
                {
                    var go = tp[i] as GameObject;
                    if (!(go == card || (go != null && go == card))
                        && !(tp[i] is Component c && c.gameObject == card)) continue;
                    at = i; break;
                }
                sb.Append(" | tower list " + tp.Count + ", at " + at);
                // The card is moved only when it was found and is not already in the last slot.
                // The log still records the list size and the found index, or -1.
                if (at >= 0 && at != tp.Count - 1)
                {
                    MoveToEnd(tp, at);
                    sb.Append(" -> moved to the end");
                }
            }
        }
        try
        {
            int selIdx = -1;
            // The token's own index is used only if the field holds an int. Otherwise selIdx stays
            // -1 and the rarity is located by searching instead.
            var idxv = ReflectionUtil.Get(selectedTokenObject, "index"); if (idxv is int pi) selIdx = pi;
            // Types by the game's internal names; the classes that do not exist here are simply skipped.
            // The machine instance is the one already in hand.
            string[] shops = new[] { "StatsManager", "MetaManager", "DataDirector", "CosmeticManager", "PlayerCosmetics", "CosmeticShopMachine", "CosmeticTokenUI" };
            // Each name is resolved by reflection, and types that do not resolve are skipped. The
            // whole search sits in one try, so an exception stops the remaining types and is only
            // appended to the log.
            foreach (string tn in shops)
            {
                Type tt = ReflectionUtil.GetTypeByName(tn);
                if (tt == null) continue;
                // The owner is the machine passed in for CosmeticShopMachine. For every other type
                // it is the value of an "instance" member on the type, and for CosmeticTokenUI
                // only, it falls back to the object found above. Types with no owner are skipped.
                object owner = tn == "CosmeticShopMachine" ? machine : (ReflectionUtil.Get(tt, "instance") ?? ((tn == "CosmeticTokenUI") ? (object)ctu : null));
                if (owner == null) continue;
                foreach (FieldInfo f in tt.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    // The "as" cast turns fields that are not lists into null. Arrays and List<T>
                    // both implement IList and pass, and null or empty lists are skipped.
                    var lst = f.GetValue(owner) as System.Collections.IList;
                    if (lst == null || lst.Count == 0) continue;
                    // tokenObjects is left out because it holds cards, not rarities, and was
                    // already handled above.
                    if (f.Name == "tokenObjects") continue;
                    // The element type is the first generic argument for generic fields or the
                    // element type for arrays. Anything else gives null and is skipped.
                    Type et = f.FieldType.IsGenericType ? f.FieldType.GetGenericArguments()[0] : (f.FieldType.IsArray ? f.FieldType.GetElementType() : null);
                    // Only lists whose element type is an enum named exactly Rarity are touched.
                    if (et == null || !et.IsEnum || et.Name != "Rarity") continue;
                    // Find the selected rarity in this list: the token's own index first,
                    // else the last entry with the same rarity.
                    int at = -1;
                    // Worked case: lst [Common, Rare, Rare, Epic], rarity "Rare", selIdx 2. Index
                    // 2 holds Rare, so at = 2.
                    if (selIdx >= 0 && selIdx < lst.Count && lst[selIdx].ToString() == rarity) at = selIdx;
                    // If selIdx was -1, out of range, or held another rarity, the scan runs
                    // backwards and takes the last matching entry. With selIdx 5 in the example
                    // above it finds index 2.
                    if (at < 0) for (int i = lst.Count - 1; i >= 0; i--) if (lst[i].ToString() == rarity) { at = i; break; }
                    sb.Append(" | " + tn + "." + f.Name + " (" + lst.Count + " rarities), selected at " + at);
                    // Fixed-size lists such as arrays are only logged, never reordered, since
                    // RemoveAt and Add are not allowed on them. In the example, [Common, Rare,
                    // Rare, Epic] becomes [Common, Rare, Epic, Rare].
                    if (at >= 0 && at != lst.Count - 1 && !lst.IsFixedSize) { MoveToEnd(lst, at); sb.Append(" -> moved to the end"); }
                }
            }
        }
        catch (Exception ex) { sb.Append(" | data search failed: " + ex.Message); }
        try
        {
            // The field is looked up on the runtime type of the machine object, so it can be
            // public or private.
            FieldInfo ir = machine.GetType().GetField("interactingRarity", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (ir != null && ir.FieldType.IsEnum && rarity != null)
            {
                sb.Append(" | machine rarity was " + ir.GetValue(machine));
                // Enum.Parse converts the name back into the field's own enum type. If the name is
                // not in that enum, it throws, the empty catch swallows it, and the field keeps
                // its old value.
                ir.SetValue(machine, Enum.Parse(ir.FieldType, rarity));
            }
        }
        catch { }
        // The summary is logged after all three steps, so one line shows the list position, every
        // rarity list touched and the old machine rarity.
        if (v) Plugin.Log.LogInfo(sb.ToString());
    }

    /// <summary>
    /// HeartPeriod and HeartAmp are parallel four-entry tables. Both rise in effect by index: the
    /// period falls from 1.15 to 0.34 while the amplitude grows from 0.05 to 0.17.
    /// </summary>
    static readonly float[] HeartPeriod = { 1.15f, 0.8f, 0.55f, 0.34f };
    static readonly float[] HeartAmp = { 0.05f, 0.080f, 0.12f, 0.17f };
    static readonly Color[] EnTextCols = {
        new Color(0.84f, 0.18f, 0.22f), new Color(0.70f, 0.14f, 0.17f),
        new Color(0.58f, 0.11f, 0.12f), new Color(0.55f, 0.10f, 0.10f)
    };
    static readonly Color EnDmgCol = new Color(1f, 0.83f, 0f);
    /// <summary>
    /// Each cinema dictionary keyed by int is paired with a list of stale keys that follows it.
    /// </summary>
    readonly Dictionary<int, CinemaEntry> cinemaEntries = new Dictionary<int, CinemaEntry>();
    readonly List<int> cinemaStale = new List<int>();
    readonly Dictionary<int, FlashEntry> cinemaFlash = new Dictionary<int, FlashEntry>();
    readonly List<int> cinemaFlashStale = new List<int>();
    int heartSpriteIdx = -1;
    float heartBreakT = 99f;
    float heartDist = float.MaxValue;
    /// <summary>
    /// Floats that start as NaN compare false against every number until they are first assigned,
    /// and the -99 and 99 starts sit far outside normal time values.
    /// </summary>
    float enPrevCur = float.NaN;
    float enDmgDropAt = -99f, enHitAt = -99f;
    int enStage = -1;
    float enNameTop = float.NaN;
    Color hnColor = Color.white;
    readonly Dictionary<int, string> actorNames = new Dictionary<int, string>();
    static int lastKickActor = -1;
    static float lastKickAt = -99f;
    /// <summary>
    /// Matches "late" and "join" joined by any run of spaces, underscores or hyphens, or by
    /// nothing, in any case. For example "LateJoin", "late_join" and "late - join" all match.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex LateJoinRe =
        new System.Text.RegularExpressions.Regex("late[\\s_\\-]*join", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    readonly List<Notice> notices = new List<Notice>();
    readonly List<TextMeshProUGUI> noticeTexts = new List<TextMeshProUGUI>();
    float specBlockTop = -1f;
    static readonly Color MenuPlayersCol = new Color(0.25f, 0.85f, 1f);
    static readonly Color MenuRoomCol = new Color(1f, 0.55f, 0f);
    static readonly Color MenuDeathsCol = new Color(1f, 0.15f, 0.20f);
    readonly HashSet<int> joinPending = new HashSet<int>();
    readonly Dictionary<int, bool> deadSeen = new Dictionary<int, bool>();
    float menuAnyPageAt = -99f;
    readonly Dictionary<int, ExtractState> extract = new Dictionary<int, ExtractState>();
    UnityEngine.Object[] extractionPoints = new UnityEngine.Object[0];
    float nextCounterScan = 0.25f;
    static float suicideStamp = -99f;
    readonly HashSet<int> aliveIds = new HashSet<int>();
    readonly List<int> staleIds = new List<int>();
    string hudSource = "";

    readonly List<TextMeshProUGUI> allTexts = new List<TextMeshProUGUI>();
    static readonly Color Orange = new Color(1f, 0.42f, 0f);
    static readonly Color Green = new Color(0.20f, 1f, 0.30f);
    static readonly Color Track = new Color(0.10f, 0.06f, 0.03f, 0.55f);
    static readonly Color Rim = new Color(1f, 1f, 1f, 0.10f);
    static readonly Color HpGreen = new Color(0.25f, 1f, 0.30f);
    static readonly Color EnCyan = new Color(0.1f, 0.8f, 1f);
    readonly List<BarSlot> slots = new List<BarSlot>();
    int dhLastPct = -1;

    static readonly Color HpFillFull = ColorFromRgb255(8, 255, 0);
    static readonly Color HpFillOrange = ColorFromRgb255(255, 123, 0);
    static readonly Color HpFillMid = ColorFromRgb255(255, 212, 0);
    static readonly Color HpFillCrit = ColorFromRgb255(255, 51, 62);
    static readonly Color HpLineFull = ColorFromRgb255(0, 89, 61);
    static readonly Color HpLineOrange = ColorFromRgb255(133, 28, 0);
    static readonly Color HpLineMid = ColorFromRgb255(165, 37, 1);
    static readonly Color HpLineCrit = ColorFromRgb255(142, 30, 75);

    static readonly Color ShatterFill = ColorFromRgb255(115, 126, 138);
    static readonly Color ShatterLine = ColorFromRgb255(71, 74, 87);
    static readonly Color ShatterShadow = ColorFromRgb255(255, 190, 194);
    static readonly Color HpHit = new Color(1f, 0.1f, 0.1f);
    static readonly Color HpHitLine = new Color(0.45f, 0.04f, 0.10f);
    static readonly Color HpHealFill = Color.white;
    static readonly Color HpHealLine = new Color(0.4f, 0.85f, 0.5f);

    /// <summary>
    /// The eight fractions run from 1 down to 0 and pair by index with HpStopC and HpStopL. Each
    /// colour sits on two adjacent stops: full at 1 and .72, orange at .68 and .52, mid at .48 and
    /// .32, and critical at .28 and 0.
    /// </summary>
    static readonly float[] HpStopF = { 1f, .72f, .68f, .52f, .48f, .32f, .28f, 0f };
    static readonly Color[] HpStopC = { HpFillFull, HpFillFull, HpFillOrange, HpFillOrange,
                                        HpFillMid, HpFillMid, HpFillCrit, HpFillCrit };
    static readonly Color[] HpStopL = { HpLineFull, HpLineFull, HpLineOrange, HpLineOrange,
                                        HpLineMid, HpLineMid, HpLineCrit, HpLineCrit };

    static readonly Color BatDark = ColorFromRgb255(150, 20, 26);
    static readonly Color BatDarker = ColorFromRgb255(96, 10, 14);
    static readonly float[] ShardRot = { 1f, -0.8f, -1.2f, 0.9f, -1f, 1.1f };
    /// <summary>
    /// A reordering of the four indices 0 to 3, with the middle two swapped.
    /// </summary>
    static readonly int[] RainbowArt = { 0, 2, 1, 3 };
    /// <summary>
    /// Both HP art sprite arrays have five slots, and hpArtIdx starts at -1, so no slot is selected
    /// at first.
    /// </summary>
    readonly Sprite[] hpArtSprites = new Sprite[5];
    readonly Sprite[] hpArtWhite = new Sprite[5];
    int hpArtIdx = -1;
    float hpArtFade = 1f;
    float hpPrev = float.NaN;
    float hpFrac = 1f;
    float shakeAmp = 1f;

    float deathT = -1f;
    /// <summary>
    /// int.MinValue works as a start value that no real health number will equal.
    /// </summary>
    int hpShownInt = int.MinValue, hpShownMax = int.MinValue;
    readonly Dictionary<string, MethodInfo> semiCache = new Dictionary<string, MethodInfo>();

    readonly Dictionary<int, TextMeshProUGUI> shopLabels = new Dictionary<int, TextMeshProUGUI>();
    readonly Dictionary<int, Vector3> shopBasePos = new Dictionary<int, Vector3>();
    readonly Dictionary<int, Color> shopBaseCol = new Dictionary<int, Color>();
    readonly Dictionary<int, float> shopHitUntil = new Dictionary<int, float>();
    static readonly Color ShopPurple = new Color(0.74f, 0.36f, 1f);
    static readonly Color ShopRed = new Color(1f, 0.12f, 0.12f);
    /// <summary>
    /// Matches a cost such as "-$1.5K" or "– $ 250". The leading sign may be a hyphen, a Unicode
    /// minus or an en dash. Group 1 holds the number with any dots or commas, and group 2 holds an
    /// optional K or M suffix.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex CostRx =
        new System.Text.RegularExpressions.Regex(@"^[-\u2212\u2013]\s*\$\s*([\d.,]+)\s*([KkMm]?)$");
    /// <summary>
    /// Same shape as CostRx but with no sign, so "$ 1,200" gives "1,200" and an empty suffix, and
    /// "$3M" gives "3" and "M".
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex MoneyRx =
        new System.Text.RegularExpressions.Regex(@"^\$\s*([\d.,]+)\s*([KkMm]?)$");

    readonly List<TMP_Text> hostTargets = new List<TMP_Text>();
    readonly Dictionary<int, NameLabel> nameLabels = new Dictionary<int, NameLabel>();
    readonly List<int> nameLabelStale = new List<int>();
    readonly Dictionary<int, TextMeshProUGUI> hostSide = new Dictionary<int, TextMeshProUGUI>();
    /// <summary>
    /// Matches any angle-bracket tag, such as rich-text colour or size tags, so replacing its
    /// matches with nothing leaves the visible text.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex MarkupRx =
        new System.Text.RegularExpressions.Regex("<[^>]*>");
    int lastHostCount = -1;
    static readonly Color LobbyGrey = new Color(0.55f, 0.65f, 0.74f);
    static readonly Color LobbyOrange = new Color(1f, 0.42f, 0f);
    /// <summary>
    /// Matches a link span tagged "rk" together with at most one whitespace before it. The lazy .*?
    /// stops at the first closing tag, and Singleline lets the span cross line breaks.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex RankRx =
        new System.Text.RegularExpressions.Regex(@"\s?<link=""rk"">.*?</link>", System.Text.RegularExpressions.RegexOptions.Singleline);
    readonly TextMeshProUGUI[] upgCols = new TextMeshProUGUI[3];
    readonly List<int> deathOrder = new List<int>();
    /// <summary>
    /// Names are compared ordinal and case-insensitively, so "Bob" and "BOB" share one rank entry.
    /// </summary>
    readonly Dictionary<string, int> rankByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<int, string> arenaNames = new Dictionary<int, string>();
    readonly HashSet<int> arenaAliveSeen = new HashSet<int>();
    readonly Dictionary<int, KeyValuePair<TMP_Text, int>> rankTargets = new Dictionary<int, KeyValuePair<TMP_Text, int>>();

    readonly List<string> listSeen = new List<string>();
    readonly List<Component> gunItems = new List<Component>();
    int ammoLast = -999;
    readonly List<Image> ammoBarImgs = new List<Image>();
    int ammoBarCountLogged = -1;
    double mmValue = -1;
    Dictionary<int, double> mmSeen = new Dictionary<int, double>();
    float mmLow = 1f;
    float liveSeenAt = -99f;
    readonly List<TMP_Text> counterTexts = new List<TMP_Text>();

    static readonly Color AmmoLight = new Color(1f, 0.96f, 0.58f);
    static readonly Vector3[] wcorners = new Vector3[4];
    /// <summary>
    /// Each row names a type, a member on it and a member to read from that. The two rows differ
    /// only in the case of "instance".
    /// </summary>
    static readonly string[][] MapProbes = {
        new[] { "MapToolController", "instance", "Active" },
        new[] { "MapToolController", "Instance", "Active" },
    };
    static readonly Color MmGreen = new Color(0.45f, 1f, 0.2f, 1f);
    static readonly Color MmRed = new Color(1f, 0.1f, 0.1f, 1f);
    float lastLogX = -9999f, lastLogY = -9999f;
    Color parsedColor = Orange;

    readonly List<HeadField> headCands = new List<HeadField>();
    float dhY = float.NaN;
    float headPromptTop = float.NaN;
    float headAnchorTop = float.NaN;
    float headAnchorCx = float.NaN;
    readonly HashSet<string> headScanSeen = new HashSet<string>();
    float headIconTop = float.NaN;
    float headIconCx = float.NaN;
    readonly InvSlot[] invUi = new InvSlot[3];
    float invLayoutW = -1f;
    readonly Sprite[] invSprites = new Sprite[3];
    readonly string[] invNames = new string[3];
    readonly bool[] invFilled = new bool[3];
    /// <summary>
    /// CoinLine and CoinFill are index-paired four-entry tables, matching the four coinSprites and
    /// pieceSprites slots.
    /// </summary>
    static readonly Color[] CoinLine = {
        ColorFromRgb255(0, 101, 79), ColorFromRgb255(51, 130, 182), ColorFromRgb255(91, 27, 148), ColorFromRgb255(165, 37, 1)
    };
    static readonly Color[] CoinFill = {
        ColorFromRgb255(140, 225, 35), ColorFromRgb255(70, 215, 200), ColorFromRgb255(205, 75, 175), ColorFromRgb255(255, 190, 20)
    };
    Sprite[] coinSprites = new Sprite[4];
    Sprite[][] pieceSprites = new Sprite[4][];
    readonly List<TokRow> tokRows = new List<TokRow>();
    readonly Dictionary<int, CosBox> cosBoxes = new Dictionary<int, CosBox>();
    int cosLastCount = -1;
    static readonly Color TokLightGreen = new Color(0.55f, 1f, 0.60f);
    static readonly Color TokLightYellow = new Color(1f, 0.96f, 0.58f);
    int tokNextId = 1;
    readonly Dictionary<Type, FieldInfo[]> scanFields = new Dictionary<Type, FieldInfo[]>();
    /// <summary>
    /// Candidate field names for current health, in the order they are listed. HpMaxNames holds the
    /// matching candidates for the maximum.
    /// </summary>
    static readonly string[] HpCurNames = { "health", "currentHealth", "healthCurrent", "hp", "currentHp", "current", "amount", "value", "healthAmount" };
    static readonly string[] HpMaxNames = { "maxHealth", "healthMax", "maxHp", "max", "startHealth", "healthStart", "initialHealth", "totalHealth", "baseHealth" };
    /// <summary>
    /// Matches whole names only: an optional "is" or "has" followed by discovered, scanned or
    /// revealed, in any case. For example "isScanned" and "Revealed" match, but "wasScanned" does
    /// not.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex ScanFlagRx =
        new System.Text.RegularExpressions.Regex(@"^(is|has)?(discovered|scanned|revealed)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    static readonly string[] HudTypeNames = { "HUDCanvas", "HealthUI", "EnergyUI", "CurrencyUI", "GoalUI", "InventoryUI", "SemiUI" };
    readonly List<Token> testTokens = new List<Token>();

    class CinemaEntry
    {
        public Canvas canvas;
        public CanvasGroup group;
        public bool wasEnabled;
        public bool addedGroup;
        public float wasAlpha;
    }

    class FlashEntry
    {
        public Component comp;
        public FieldInfo hideField;
        public bool hideWas;
        public List<Light> lights = new List<Light>();
        public List<bool> lightsWas = new List<bool>();
    }

    class Notice
    {
        public string text;
        public float born;
        public bool join;
    }

    class ExtractState
    {
        public float shown;
        public float vel;
        public float flashUntil;
        public bool hidden;
        public string lastState;
        public string loggedState;
        public object stateObj;
    }

    class BarSlot
    {
        public GameObject go;
        public RectTransform rt;
        public RectTransform glowRt;
        public RectTransform trackRt;
        public RectTransform fillRt;
        public RectTransform textRt;
        public CanvasGroup group;
        public Image glow;
        public Image track;
        public Image fill;
        public TextMeshProUGUI text;
        public int owner;
        public bool wanted;
        public float slide;
        public float slideVel;
        public float y;
        public float yVel;
        public float targetY;
        public float layoutW;
        public int lastPct = -1;
    }

    class NameLabel
    {
        public TMP_Text t;
        public string seen;
        public bool isHost;
        public bool separate;
        public bool lobbyChecked;
        public bool lobbyRow;
    }

    class HeadField
    {
        public string label;
        public object owner;
        public FieldInfo fieldInfo;
        public string Name => fieldInfo.Name;
    }

    class InvSlot
    {
        public RectTransform rt;
        public RectTransform iconRt;
        public RectTransform numRt;
        public Image panel;
        public Image icon;
        public TextMeshProUGUI num;
        public string lastName;
        public int lastNum = -1;
    }

    class Token
    {
        public int id;
        public int rarity;
        public float healUntil;
        public bool inExtraction;
        public float slide;
        public float slideV;
        public float curX;
        public float curY;
        public float warn;
        public float warnV;
        public bool placed;
        public int phase;
        public RectTransform markRt;
        public Image mark;
        public float phaseStart;
        public float hitUntil;
        public RectTransform rt;
        public RectTransform coinRt;
        public RectTransform warnRt;
        public Image coin;
        public Image tri;
        public RectTransform[] pieceRt;
        public Image[] piece;
        public bool cracked;
        public float hp = 1f;
        public float maxHp = 1f;
        public float lastFrac = 1f;
        public bool wantShow = true;
        public float crossStart = -99f;
        public float inExtLast = -99f;
    }

    class TokRow
    {
        public int rarity;
        public float y;
        public bool yPlaced;
        public readonly List<Token> list = new List<Token>();
    }

    class CosBox
    {
        public object obj;
        public int id;
        public Token tok;
        public bool found;
        public float maxSeen;
        public string lastSig;
        public float lastHp = float.NaN;
    }

    /// <summary>
    /// Holds static delegate slots and one shared instance, so a delegate can be stored once and
    /// reused instead of being created again on each call.
    /// </summary>
    sealed class LambdaCache
    {
        public static Comparison<Transform> TransformComparer;
        public static Comparison<UnityEngine.Object> ObjectComparer;
        public static Converter<FieldInfo, string> FieldNameConverter;
        public static Converter<FieldInfo, string> FieldLabelConverter;
        public static Predicate<int> IntPredicate;
        public static Converter<Type, string> TypeNameConverter;
        public static Predicate<Token> TokenPredicate;
        public static readonly LambdaCache Instance = new LambdaCache();
    }

    sealed class SeenFilter
    {
        public Dictionary<int, string> now;

        /// <summary>
        /// Returns true for keys absent from now. now must be assigned before this is called,
        /// because ContainsKey is called on it directly.
        /// </summary>
        internal bool IsNotSeen(int k)
        {
            return !now.ContainsKey(k);
        }
    }

    /// <summary>Asks Photon for the lobby again: leaves it first when already in it, waits a moment,
    /// joins it again and then logs the server list.</summary>
    sealed class RejoinLobbyState : IEnumerator<object>, IEnumerator, IDisposable
    {
        /// <summary>
        /// State 0 means not started, 1 means the lobby was left and the join is pending, -1 means
        /// finished and -2 means disposed.
        /// </summary>
        int state;
        object current;
        public HudPlus owner2;
        MethodInfo joinLobbyMethod;

        public RejoinLobbyState(int state)
        {
            this.state = state;
        }

        /// <summary>
        /// Disposing drops the cached method and moves to -2, so any later MoveNext returns false.
        /// </summary>
        void IDisposable.Dispose()
        {
            joinLobbyMethod = null;
            state = -2;
        }

        /// <summary>
        /// On the second call after a leave, state 1 joins the lobby, starts the server list log
        /// and ends.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            if (state == 1)
            {
                state = -1;
                JoinAndLog();
                return false;
            }
            if (state != 0) return false;
            state = -1;
            // PhotonNetwork is looked up by its namespaced name first and then by its bare name.
            // If neither resolves, the enumerator ends without doing anything.
            Type net = ReflectionUtil.GetTypeByName("Photon.Pun.PhotonNetwork") ?? ReflectionUtil.GetTypeByName("PhotonNetwork");
            if (net == null) return false;
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            MethodInfo leave = net.GetMethod("LeaveLobby", flags, null, Type.EmptyTypes, null);
            joinLobbyMethod = net.GetMethod("JoinLobby", flags, null, Type.EmptyTypes, null);
            // A missing or non-bool value reads as false, so an unreadable connection state counts
            // as not connected.
            bool connected = ReflectionUtil.Get(net, "IsConnectedAndReady") is bool cr && cr;
            bool inLobby = ReflectionUtil.Get(net, "InLobby") is bool il && il;
            Plugin.Log.LogInfo("[ServerList] no method to refresh on the page: asking the lobby again (" + owner2.PhotonState() + ")");
            if (!connected)
            {
                Plugin.Log.LogInfo("[ServerList] not connected to the master server yet: nothing to ask");
                return false;
            }
            // Leaving is only attempted when already in a lobby and LeaveLobby exists. A failed
            // leave is logged, but the wait and the rejoin still follow.
            if (inLobby && leave != null)
            {
                try { leave.Invoke(null, null); }
                catch (Exception ex) { Plugin.Log.LogWarning("[ServerList] LeaveLobby failed: " + ex.Message); }
                // The wait uses real time, so Time.timeScale does not stretch it, and it lasts
                // NoticeSlide seconds before the next MoveNext runs the join.
                current = new WaitForSecondsRealtime(NoticeSlide);
                state = 1;
                return true;
            }
            // When not in a lobby, or when LeaveLobby is missing, the join runs at once in the
            // same step.
            JoinAndLog();
            return false;
        }

        void JoinAndLog()
        {
            // A missing JoinLobby method is skipped quietly, and an exception from the call is
            // only logged.
            if (joinLobbyMethod != null)
            {
                try
                {
                    joinLobbyMethod.Invoke(null, null);
                    Plugin.Log.LogInfo("[ServerList] JoinLobby called");
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[ServerList] JoinLobby failed: " + ex.Message); }
            }
            // The server list log is started even if the join failed or was skipped. owner2 must
            // be set before enumeration, since it is used without a check.
            owner2.StartCoroutine(owner2.LogServerListLater());
        }

        object IEnumerator<object>.Current => current;

        object IEnumerator.Current => current;

        /// <summary>
        /// The enumerator is one-shot and cannot be restarted.
        /// </summary>
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }
    }
}
