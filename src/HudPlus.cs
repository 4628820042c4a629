/*
 * Adds two money readouts to the HUD behaviour: the run's budget and the value currently sitting
 * in carts. It also declares the state fields the class keeps from frame to frame. UpdateBudget
 * builds its labels on demand and reads the budget through reflection at most every half second.
 * It hides the labels when there is no value, places them right of the cart readout's edge, and
 * flashes the number green after a rise. The cart value comes from cached cart components,
 * rescanned every two seconds or sooner when one is destroyed, using each cart's haul field or
 * else the dollar values of the objects listed inside it.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoHudPlus
{
  public partial class HudPlus : MonoBehaviour
  {
    private TextMeshProUGUI cvTitle;
    private TextMeshProUGUI cvText;
    private float nextCvRead;
    /// <summary>
    /// Unscaled time before which ScanCarts is not called again; ReadCartValue sets it to 0 to
    /// force an early rescan.
    /// </summary>
    private float nextCvScan;
    private float cvX;
    private float cvXv;
    private bool cvXInit;
    private bool cvLogged;
    /// <summary>
    /// Caps the cart-value change log at three messages.
    /// </summary>
    private int cvLogs;
    /// <summary>
    /// Last cart text written, so the label is only rewritten on change.
    /// </summary>
    private string cvLast;
    /// <summary>
    /// Budget labels made by BuildBudget; they stay null until the first enabled update.
    /// </summary>
    private TextMeshProUGUI bgTitle;
    private TextMeshProUGUI bgText;
    /// <summary>
    /// Unscaled time of the next budget read; reads are spaced 0.5 s apart.
    /// </summary>
    private float nextBgRead;
    /// <summary>
    /// Smoothed budget x position, its SmoothDamp velocity and whether it has been seeded. Clearing
    /// the flag makes the next frame snap instead of slide.
    /// </summary>
    private float bgX;
    private float bgXv;
    private bool bgXInit;
    /// <summary>
    /// Ensures the StatsManager member dump is written only once.
    /// </summary>
    private bool bgDumped;
    /// <summary>
    /// Last formatted budget string. BuildBudget resets it to null so the first update always
    /// writes the text.
    /// </summary>
    private string bgLast;
    /// <summary>
    /// Shared cap of three log lines for the budget's found, missing and failed messages.
    /// </summary>
    private int bgLogs;
    private const float CvDownTime = 0.8f;
    private const float CvWhiteTime = 0.12f;
    private const float CvUpTime = 0.55f;
    private bool cinema;
    private int cinemaMode;
    private float nextCinemaFind;
    private Type cinemaKbType;
    private PropertyInfo cinemaCurrentProp;
    private PropertyInfo cinemaItemProp;
    private PropertyInfo cinemaPressedProp;
    private bool flashDumped;
    private bool flashMissingLogged;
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
    private static HudPlus enHookInst;
    private bool enHooked;
    private int enHookLogs;
    private float nextEnTick;
    private bool enSpec;
    private string enNameStr;
    private string enNameLast;
    private TextMeshProUGUI enNameText;
    private bool enNameDumped;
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
    private float lbConfirmUntil;
    private float lbPad;
    private bool lbTextFollows;
    private bool lbFitConfirm;
    private const float LbConfirmTime = 3f;
    private GameObject lbBtn;
    private TMP_Text lbText;
    private bool lbColSaved;
    private float nextLbScan;
    private float lbPageSince;
    private bool lbDiagLogged;
    private bool lbWhyLogged;
    private bool lbBusy;
    private bool lbLastOk;
    private bool lbOkKnown;
    private bool lbApiLogged;
    private bool lbHovDiag;
    private int lbModeLogged;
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
    private RectTransform moonRt;
    private RectTransform moonMarkRt;
    private Image moonImg;
    private Image moonMarkImg;
    private Sprite moonSprite;
    private int moonState;
    private float moonStateAt;
    private float moonAlpha;
    private float nextMoonScan;
    private float moonJudgeSeenAt;
    private float moonJudgeSince;
    private int moonLogs;
    private const float MoonMarkTime = 3.2f;
    private const float MoonFadeTime = 0.45f;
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
    private RectTransform fxRt;
    private RectTransform fxFlashRt;
    private RectTransform fxHurtRt;
    private RectTransform fxWingRt;
    private Image fxFlash;
    private Image fxHurt;
    private Image fxWing;
    private Sprite fxVigSprite;
    private Sprite fxWhiteSprite;
    private RectTransform fxHealRt;
    private Image fxHeal;
    private float nextFxAv;
    private float fxFlashPeak;
    private float fxWingA;
    private float nextFxRead;
    private float nextFxScan;
    private bool fxWingOn;
    private bool fxWingLogged;
    private bool fxDumped;
    private int fxLogs;
    private int fxGLogs;
    private object fxFieldsOwner;
    private bool fxStunPrev;
    private static HudPlus fxInst;
    private bool fxSoundHooked;
    private object fxLaunchSound;
    private object fxLocalTumble;
    private float nextFxTumble;
    private int fxLaunchLogs;
    private const float FxLaunchHold = 4f;
    private const float FxFlashHold = 0.3f;
    private const float FxWingIn = 0.25f;
    private const float FxWingOut = 0.45f;
    private Sprite tokArrowSprite;
    private RectTransform tokArrow;
    private Image tokArrowImg;
    private UnityEngine.Object tokSel;
    private float tokPulse;
    private float tokHitUntil;
    private const float TokSelHitTime = 0.22f;
    private bool tokKeysBroken;
    private bool tokActive;
    private float tokAnim;
    private bool altDone;
    private const float TokAltHold = 2f;
    private static HudPlus tokInst;
    private bool tokHooked;
    private int tokPrepLogs;
    private int tokDiagErr;
    private int tokRectLogs;

    /// <summary>
    /// Creates the title and value labels under root, both bottom-left aligned, and applies the
    /// loaded font when there is one. Both start inactive until UpdateBudget has a value to show.
    /// Resetting bgLast and bgXInit makes the first update write the text and snap the position.
    /// </summary>
    private void BuildBudget()
    {
      bgTitle = NewText("BudgetTitle", root);
      bgTitle.alignment = TextAlignmentOptions.BottomLeft;
      bgTitle.color = new Color(0.78f, 0.84f, 0.9f, 1f);
      bgText = NewText("Budget", root);
      bgText.alignment = TextAlignmentOptions.BottomLeft;
      bgText.color = new Color(0.96f, 0.98f, 1f, 1f);
      if (fontAsset != null)
      {
        bgTitle.font = fontAsset;
        bgText.font = fontAsset;
      }
      // Both labels get a black outline colour, but the value label's zero outline width means
      // only the title draws one.
      var black = new Color32(0, 0, 0, 255);
      bgText.outlineColor = black;
      bgTitle.outlineColor = black;
      bgTitle.outlineWidth = 0.2f;
      bgText.outlineWidth = 0f;
      bgTitle.gameObject.SetActive(false);
      bgText.gameObject.SetActive(false);
      bgLast = null;
      bgXInit = false;
    }

    /// <summary>
    /// Returns early when the labels were never built. A bgValue of -1 is the "no value" marker
    /// that UpdateBudget checks. A NaN bgPrev stops the next successful read from counting as a
    /// rise and flashing green.
    /// </summary>
    private void HideBudget()
    {
      if (bgText == null) return;
      Show(bgTitle.gameObject, false);
      Show(bgText.gameObject, false);
      bgXInit = false;
      bgValue = -1d;
      bgPrev = double.NaN;
    }

    /// <summary>
    /// Returns the run money in dollars, or -1 when StatsManager, its instance under either listed
    /// name, runStats or its "currency" entry is missing.
    /// </summary>
    private double ReadBudget()
    {
      Type statsManagerType = ReflectionUtil.GetTypeByName("StatsManager");
      object stats = statsManagerType != null ? ReflectionUtil.Get(statsManagerType, new[] { "instance", "Instance" }) : null;
      if (!ReflectionUtil.Alive(stats)) return -1d;
      // Dumps StatsManager members matching these words once, for diagnosis when the lookup fails.
      if (!bgDumped)
      {
        bgDumped = true;
        ReflectionUtil.Dump("StatsManager", new[] { "run", "currency", "money" });
      }
      // runStats is used as a non-generic IDictionary; the "as" cast yields null for any other
      // type, which leads to the not-found path.
      var runStats = ReflectionUtil.Get(stats, new[] { "runStats" }) as IDictionary;
      if (runStats != null && runStats.Contains("currency"))
      {
        try
        {
          double currency = Convert.ToDouble(runStats["currency"]);
          if (bgLogs < 3)
          {
            bgLogs++;
            Plugin.Log.LogInfo("[Budget] runStats[currency] = " + currency.ToString() + " (shown as $" + currency.ToString() + "K)");
          }
          // The stored currency counts thousands. A stored 12 returns 12000, which BudgetText
          // shows as $12K.
          return currency * 1000d;
        }
        catch
        {
        }
      }
      if (bgLogs < 3)
      {
        bgLogs++;
        Plugin.Log.LogInfo("[Budget] StatsManager.runStats[\"currency\"] was not found");
      }
      return -1d;
    }

    /// <summary>
    /// Below 1000 it prints rounded whole dollars, and the rounding comes after the comparison, so
    /// 999.6 gives "$1000". Otherwise it rounds to one decimal of thousands in invariant culture.
    /// For example, 12340 gives "$12.3K", while 12000 and 1049 give "$12K" and "$1K" because "0.#"
    /// drops a zero decimal.
    /// </summary>
    private static string BudgetText(double dollars)
    {
      if (dollars < 1000d) return "$" + Math.Round(dollars).ToString();
      double thousands = Math.Round(dollars / 1000d, 1);
      return "$" + thousands.ToString("0.#", CultureInfo.InvariantCulture) + "K";
    }

    /// <summary>
    /// Per-frame driver for the budget readout. The arguments come from the caller's layout. Sizes
    /// scale by s*k and positions mostly by s. slideX is added after smoothing, so a slide offset
    /// moves the labels at once instead of through the damping.
    /// </summary>
    private void UpdateBudget(float s, float k, float x, float bottom, float hBig, float hSmall, float slideX, float dt)
    {
      if (!Plugin.BudgetEnabled.Value)
      {
        HideBudget();
        return;
      }
      // Rebuilds when the labels were never made or their objects were destroyed, since Unity's
      // null check covers destroyed objects.
      if (bgText == null || bgText.gameObject == null) BuildBudget();

      // Unscaled time keeps the read interval and the flash timing running when the game's time
      // scale changes.
      float now = Time.unscaledTime;
      if (now >= nextBgRead)
      {
        nextBgRead = now + 0.5f;
        try
        {
          bgValue = ReadBudget();
          // A rise needs a previous valid reading and an increase of more than 0.5. Going from
          // 12000 to 13000 stamps bgUpAt, while a drop or the first reading after a gap does not.
          if (bgValue >= 0d && !double.IsNaN(bgPrev) && bgValue > bgPrev + 0.5) bgUpAt = now;
          // A failed read stores NaN, so the next good read becomes a fresh baseline rather than a
          // rise.
          bgPrev = bgValue >= 0d ? bgValue : double.NaN;
        }
        catch (Exception ex)
        {
          // An exception is treated like a missing value: the labels hide below and the failure is
          // logged within the shared cap.
          bgValue = -1d;
          if (bgLogs < 3)
          {
            bgLogs++;
            Plugin.Log.LogWarning("[Budget] failed: " + ex.Message);
          }
        }
      }
      if (bgValue < 0d)
      {
        Show(bgTitle.gameObject, false);
        Show(bgText.gameObject, false);
        bgXInit = false;
        return;
      }
      Show(bgTitle.gameObject, true);
      Show(bgText.gameObject, true);

      string title = Loc.Budget();
      // Text is only assigned on change, and ForceMeshUpdate regenerates the mesh immediately so
      // the new text takes effect this frame.
      if (bgTitle.text != title)
      {
        bgTitle.text = title;
        bgTitle.ForceMeshUpdate(false, false);
      }
      // Value and title sizes are 74 and 26 times s*k. The 0.01 tolerance below avoids reassigning
      // fontSize every frame.
      float valueSize = 74f * s * k;
      float titleSize = 26f * s * k;
      string text = BudgetText(bgValue);
      if (text != bgLast)
      {
        bgLast = text;
        bgText.text = text;
        bgText.ForceMeshUpdate(false, false);
      }
      if (Mathf.Abs(bgText.fontSize - valueSize) > 0.01f) bgText.fontSize = valueSize;
      if (Mathf.Abs(bgTitle.fontSize - titleSize) > 0.01f) bgTitle.fontSize = titleSize;

      // Uses cvRight while the cart readout is showing. Once HideCartValue sets it to NaN, it
      // falls back to x plus the map money text's preferred width. slideX is subtracted here
      // because drawX adds it back after smoothing.
      float leftEdge = float.IsNaN(cvRight) ? x - slideX + mmText.preferredWidth : cvRight;
      // The gap is 52*s*k plus the configured offset scaled by s. With s = k = 1 and offset 0, the
      // labels start 52 units past the left edge.
      float targetX = leftEdge + 52f * s * k + Plugin.BudgetOffsetX.Value * s;
      // The first visible frame snaps to the target; later frames glide with a 0.12 s SmoothDamp
      // and no speed limit.
      if (!bgXInit)
      {
        bgX = targetX;
        bgXv = 0f;
        bgXInit = true;
      }
      else
      {
        bgX = Mathf.SmoothDamp(bgX, targetX, ref bgXv, 0.12f, float.PositiveInfinity, dt);
      }
      float drawX = bgX + slideX;
      float baseY = bottom + Plugin.BudgetOffsetY.Value * s;
      float width = 560f * s * k;
      // Both rects are 560*s*k wide. The title row sits hSmall past the value row, pulled back by
      // 6*s and shifted by 4*s horizontally.
      Place(bgText.rectTransform, drawX, baseY - hBig, width, hBig);
      Place(bgTitle.rectTransform, drawX + 4f * s, baseY - hBig - hSmall + 6f * s, width, hSmall);

      var white = new Color(0.96f, 0.98f, 1f, 1f);
      // The flash fades from green to white over 0.8 s with weight (1 - t)^1.5. At 0.4 s after a
      // rise, t = 0.5 and the green weight is about 0.35.
      float flashT = (now - bgUpAt) / 0.8f;
      Color col = flashT < 1f
        ? Color.Lerp(white, new Color(0.2f, 1f, 0.35f, 1f), Mathf.Pow(1f - flashT, 1.5f))
        : white;
      // Colour is only assigned when it differs, which avoids touching the text every frame.
      if (bgText.color != col) bgText.color = col;
    }

    /// <summary>
    /// Builds the cart labels like BuildBudget, but sets the title text once here, while the budget
    /// title is re-read through Loc.Budget each frame. The value colour starts as CvBlue.
    /// </summary>
    private void BuildCartValue()
    {
      cvTitle = NewText("CartValueTitle", root);
      cvTitle.alignment = TextAlignmentOptions.BottomLeft;
      cvTitle.text = Loc.CartValue();
      cvTitle.color = new Color(0.78f, 0.84f, 0.9f, 1f);
      cvText = NewText("CartValue", root);
      cvText.alignment = TextAlignmentOptions.BottomLeft;
      cvText.color = CvBlue;
      if (fontAsset != null)
      {
        cvTitle.font = fontAsset;
        cvText.font = fontAsset;
      }
      var black = new Color32(0, 0, 0, 255);
      cvText.outlineColor = black;
      cvTitle.outlineColor = black;
      cvTitle.outlineWidth = 0.2f;
      cvText.outlineWidth = 0f;
      cvTitle.gameObject.SetActive(false);
      cvText.gameObject.SetActive(false);
      cvLast = null;
      cvXInit = false;
    }

    /// <summary>
    /// Hides both cart labels and resets the cached value, previous value and position seed, so the
    /// next showing snaps in and is not compared with a stale total.
    /// </summary>
    private void HideCartValue()
    {
      // cvRight is cleared before the null check, so the budget falls back to the map money's
      // edge even when the cart readout was never built.
      cvRight = float.NaN;
      if (cvText == null) return;
      Show(cvTitle.gameObject, false);
      Show(cvText.gameObject, false);
      cvPrev = double.NaN;
      cvValue = -1d;
      cvXInit = false;
    }

    /// <summary>
    /// Rebuilds cvCarts from the active PhysGrabCart objects in the scene and schedules the next
    /// rescan two seconds later. Clearing first drops destroyed carts, and inactive carts are
    /// excluded. If the type is not found, the list stays empty and ReadCartValue returns -1.
    /// </summary>
    private void ScanCarts()
    {
      nextCvScan = Time.unscaledTime + 2f;
      cvCarts.Clear();
      Type cartType = ReflectionUtil.GetTypeByName("PhysGrabCart");
      if (cartType == null) return;
      foreach (UnityEngine.Object found in FindObjectsByType(cartType, FindObjectsInactive.Exclude, FindObjectsSortMode.None))
      {
        var cart = found as Component;
        if (cart != null) cvCarts.Add(cart);
      }
      // On the first scan, logs the cart count and dumps cart-related members of both types for
      // diagnosis.
      if (!cvLogged)
      {
        cvLogged = true;
        Plugin.Log.LogInfo("[CartValue] carts in the level: " + cvCarts.Count.ToString());
        ReflectionUtil.Dump("PhysGrabCart", new[] { "haul", "item", "object", "value", "inCart" });
        ReflectionUtil.Dump("PhysGrabInCart", new[] { "item", "object", "value", "inCart" });
      }
    }

    /// <summary>
    /// Sums the value over the cached carts and rescans first when the interval has passed. Each
    /// cart contributes its haul field when one of the listed names reads as a number, otherwise
    /// the sum of its items. Returns -1 only when no cart contributed.
    /// </summary>
    private double ReadCartValue()
    {
      if (Time.unscaledTime >= nextCvScan) ScanCarts();
      double total = 0d;
      int counted = 0;
      string source = null;
      for (int i = 0; i < cvCarts.Count; i++)
      {
        Component cart = cvCarts[i];
        // A destroyed cart is skipped, and zeroing nextCvScan makes the next call rescan.
        if (cart == null)
        {
          nextCvScan = 0f;
          continue;
        }
        float haul = ReflectionUtil.Float(cart, new[] { "haulCurrent", "haul", "cartValue", "currentHaul" });
        if (!float.IsNaN(haul))
        {
          total += haul;
          counted++;
          // source holds only the last contributing cart's path and is used in the log line.
          source = "haulCurrent";
        }
        else
        {
          double sum = SumCartItems(cart);
          if (sum >= 0d)
          {
            total += sum;
            counted++;
            source = "items";
          }
        }
      }
      if (counted == 0) return -1d;
      // Logs when the total moves more than 0.5 from cvPrev, with NaN counting as 0, up to three
      // times. A first total of 0 therefore does not log.
      if (cvLogs < 3 && Math.Abs(total - (double.IsNaN(cvPrev) ? 0d : cvPrev)) > 0.5)
      {
        cvLogs++;
        Plugin.Log.LogInfo("[CartValue] " + Math.Round(total).ToString() + " in " + counted.ToString() + " cart(s) (from " + source + ")");
      }
      return total;
    }

    /// <summary>
    /// Looks for an item list first on the cart, then on an inner object found under one of three
    /// names. The first list found ends the search and its total is returned, even if it is 0. When
    /// neither holder exposes any of the list names, it returns -1, so ReadCartValue skips that
    /// cart.
    /// </summary>
    private double SumCartItems(Component cart)
    {
      double total = 0d;
      bool foundList = false;
      var holders = new object[] { cart, ReflectionUtil.Get(cart, new[] { "physGrabInCart", "inCart", "cartInCart" }) };
      foreach (object holder in holders)
      {
        if (!ReflectionUtil.Alive(holder)) continue;
        foreach (string listName in new[] { "itemsInCart", "physGrabObjectsInCart", "inCartObjects", "items", "objectsInCart" })
        {
          var items = ReflectionUtil.Get(holder, new[] { listName }) as IEnumerable;
          if (items == null) continue;
          foundList = true;
          foreach (object entry in items)
          {
            // Entries may be components themselves or wrappers holding one under a listed name;
            // entries without a component are skipped.
            var item = entry as Component;
            if (item == null) item = ReflectionUtil.Get(entry, new[] { "physGrabObject", "item", "obj" }) as Component;
            if (item == null) continue;
            Type valuableType = ReflectionUtil.GetTypeByName("ValuableObject");
            // The valuable may sit on the item or one of its parents; items without a live
            // valuable add nothing.
            Component valuable = valuableType != null
              ? (item.GetComponent(valuableType) ?? item.GetComponentInParent(valuableType))
              : null;
            if (!ReflectionUtil.Alive(valuable)) continue;
            // The first readable of current, override or original value is used, and NaN or
            // non-positive values are ignored.
            float value = ReflectionUtil.Float(valuable, new[] { "dollarValueCurrent", "dollarValueOverride", "dollarValueOriginal" });
            if (!float.IsNaN(value) && value > 0f) total += value;
          }
          return total;
        }
      }
      if (!foundList) return -1d;
      return total;
    }
  }
}
