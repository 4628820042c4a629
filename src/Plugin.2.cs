using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RepoHudPlus
{
    [BepInPlugin("user.repo.hudplus", "HUD Plus", "1.19.2")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ConfigEntry<float> ExtractionUiScale;
        internal static ConfigEntry<string> ExtractionColor;
        internal static ConfigEntry<float> ExtractionOffsetX;
        internal static ConfigEntry<float> ExtractionOffsetY;
        internal static ConfigEntry<string> FontName;
        internal static ConfigEntry<ModLanguage> Language;
        internal static ConfigEntry<string> HudCanvasName;
        internal static ConfigEntry<bool> ExtractionEnabled;
        internal static ConfigEntry<bool> ShowSpecHealth;
        internal static ConfigEntry<bool> ShowSpecInventory;
        internal static ConfigEntry<float> InvOffsetX;
        internal static ConfigEntry<float> InvOffsetY;
        internal static ConfigEntry<float> HealthScale;
        internal static ConfigEntry<float> UpgradesScale;
        internal static ConfigEntry<bool> ShowUpgrades;
        internal static ConfigEntry<bool> RankEnabled;
        internal static ConfigEntry<bool> ShopEnabled;
        internal static ConfigEntry<bool> HostEnabled;
        internal static ConfigEntry<bool> LobbyInfoEnabled;
        internal static ConfigEntry<float> LobbyInfoScale;
        internal static ConfigEntry<float> LobbyInfoOffsetX;
        internal static ConfigEntry<float> LobbyInfoOffsetY;
        internal static ConfigEntry<float> MapMoneyScale;
        internal static ConfigEntry<float> MapMoneyOffsetX;
        internal static ConfigEntry<float> MapMoneyOffsetY;
        internal static ConfigEntry<bool> MapMoneyEnabled;
        internal static ConfigEntry<bool> RefreshButtonEnabled;
        internal static ConfigEntry<bool> NoticesEnabled;
        internal static ConfigEntry<bool> EnemyViewEnabled;
        internal static ConfigEntry<bool> HeadNameEnabled;
        internal static ConfigEntry<bool> MenuInfoEnabled;
        internal static ConfigEntry<bool> HealViewEnabled;
        internal static ConfigEntry<string> CinemaKey;
        internal static ConfigEntry<float> DeafSize;
        internal static ConfigEntry<float> DeafOffsetX;
        internal static ConfigEntry<float> DeafOffsetY;
        internal static ConfigEntry<float> DeafStage2;
        internal static ConfigEntry<float> DeafStage3;
        internal static ConfigEntry<float> DeafStage4;
        internal static ConfigEntry<bool> DeafEnabled;
        internal static ConfigEntry<bool> DeafShake;
        internal static ConfigEntry<float> ShopCartX;
        internal static ConfigEntry<float> ShopCartY;
        internal static ConfigEntry<bool> AmmoEnabled;
        internal static ConfigEntry<float> AmmoOffsetX;
        internal static ConfigEntry<float> AmmoOffsetY;
        internal static ConfigEntry<bool> CosEnabled;
        internal static ConfigEntry<string> CosWorldType;
        internal static ConfigEntry<float> CosOffsetX;
        internal static ConfigEntry<float> CosOffsetY;
        internal static ManualLogSource Log;

        // translated description from the text table; English fallback when there is none
        private string Desc(string section, string key, string english)
        {
            int i = Localizer.Idx();
            string[] a;
            // Localizer indices are 0 = English, 1 = Portuguese, 2 = Spanish, 3 = Chinese, 4 =
            // Japanese. English never reads the table, so each table entry holds only the
            // non-English texts, shifted by one: Portuguese (1) reads a[0] and Japanese (4) reads
            // a[3]. An entry shorter than the index, or a missing entry, falls back to the English
            // text.
            return i > 0 && CfgText.Texts.TryGetValue(section + "." + key, out a) && a.Length >= i ? a[i - 1] : english;
        }
        private ConfigEntry<T> B<T>(string section, string key, T def, string description)
        {
            return Config.Bind(section, key, def, Desc(section, key, description));
        }
        private ConfigEntry<T> B<T>(string section, string key, T def, ConfigDescription d)
        {
            // Only the description is translated. The acceptable value range and the tags of the
            // given description are carried over unchanged, so the range limits still apply to the
            // setting.
            return Config.Bind(section, key, def, new ConfigDescription(Desc(section, key, d.Description), d.AcceptableValues, d.Tags));
        }

        private void Awake()
        {
            Log = Logger;
            // Language must be bound first and with the plain Config.Bind. Every B call goes
            // through Desc, which calls Localizer.Idx, which reads Language.Value. If any B call
            // ran before this line, Language would still be null.
            Language = Config.Bind("General", "Language", ModLanguage.Auto, "Language of the texts this mod writes (Players, Money on the map, Upgrades, places...) and of the descriptions in this menu (restart the game for the descriptions). Idioma dos textos do mod e das descrições deste menu (reinicie o jogo para as descrições). Auto = your computer's language / idioma do computador. Chinese and Japanese need a font with those characters: the mod borrows one from the game if it finds it.");
            ExtractionEnabled = B("Extraction Bar", "Enabled", true, "Show the extraction progress bar.");
            ExtractionOffsetX = B("Extraction Bar", "OffsetX", 10f, new ConfigDescription("Fine-tune the bar position: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            ExtractionOffsetY = B("Extraction Bar", "OffsetY", -25f, new ConfigDescription("Fine-tune the bar position: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            ExtractionColor = B("Extraction Bar", "BarColor", "#FF6B00", "Color of the extraction bar in hex format, e.g. #FF6B00 (orange), #00BFFF (blue), #FF2D95 (pink). The '#' is optional. Turns green when the goal is reached.");
            ExtractionUiScale = B("Extraction Bar", "UiScale", 1.5f, new ConfigDescription("Size multiplier for the extraction bar only.", new AcceptableValueRange<float>(0.5f, 2f)));
            ShowSpecHealth = B("Spectator", "ShowHealth", true, "While spectating: show the health icon and number of the player you are watching.");
            HealthScale = B("Spectator", "HealthScale", 1.25f, new ConfigDescription("Size multiplier for the health icon and number of the player you are watching.", new AcceptableValueRange<float>(0.5f, 2f)));
            UpgradesScale = B("Spectator", "UpgradesScale", 1.5f, new ConfigDescription("Size multiplier for the upgrades list of the player you are watching (text and box).", new AcceptableValueRange<float>(0.5f, 3f)));
            ShowUpgrades = B("Spectator", "ShowUpgrades", true, "While spectating: list the upgrades of the player you are watching (name and how many of each, e.g. \"Health 2x\").");
            RankEnabled = B("Other", "RankingEnabled", true, "In the Arena: show each eliminated player's final place (1st, 2nd, 3rd...) next to their name, coloured by place.");
            ShopEnabled = B("Shop", "ShowEstimate", true, "In the shop: next to the red cart total, show (in purple) how much money you will have left after the purchase.");
            ShopCartX = B("Shop", "CartOffsetX", -0.25f, new ConfigDescription("Fine-tune the purple estimate under the CART TOTAL (the red price next to your money). In text heights: 1 = one height of the red text. Positive = right.", new AcceptableValueRange<float>(-12f, 12f)));
            ShopCartY = B("Shop", "CartOffsetY", 0f, new ConfigDescription("Same, vertical. Positive = down, negative = up.", new AcceptableValueRange<float>(-12f, 12f)));
            LobbyInfoEnabled = B("Lobby", "ShowRoomInfo", true, "In the lobby: show the number of players (\"Players: 5\") and the room name to the right of the player list.");
            LobbyInfoScale = B("Lobby", "RoomInfoScale", 1f, new ConfigDescription("Size multiplier for the room info text.", new AcceptableValueRange<float>(0.5f, 2f)));
            LobbyInfoOffsetX = B("Lobby", "RoomInfoOffsetX", 0f, new ConfigDescription("Fine-tune the room info: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-900f, 900f)));
            LobbyInfoOffsetY = B("Lobby", "RoomInfoOffsetY", 0f, new ConfigDescription("Fine-tune the room info: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            HostEnabled = B("Lobby", "ShowHost", true, "Add [HOST] (translated to the chosen language) after the name of the room's host (lobby list and name tags), in rooms with more than one player.");
            RefreshButtonEnabled = B("Other", "RefreshButton", true, "Add a REFRESH button to the server list (between BACK and CREATE NEW) that loads the list of rooms again.");
            HealViewEnabled = B("Other", "FriendHealthView", true, "While you hold a teammate's back to heal them, show their health at the top centre of the screen (same icon and colours as when you spectate).");
            MenuInfoEnabled = B("Other", "MenuShowRoomInfo", true, "In the pause menu (ESC) of a normal game: show the number of players, the room name and YOUR number of deaths at the top right, in bright colours and without outline.");
            CinemaKey = B("Other", "CinematicToggle", "F1", "Cinematic mode: press this key to hide the whole HUD (the game's and this mod's) and press it again to bring it back. Key names like F9, P, Home, Insert. Write None to turn it off.");
            NoticesEnabled = B("Other", "NoticesEnabled", true, "Tell who left the room (red line) and, when the room name has [LATE JOIN] or [LATEJOINPLUS], who joined (green line): the line slides in from the side, stays 5 seconds and slides out (above the list of the broken ones while you are dead).");
            EnemyViewEnabled = B("Other", "EnemyHealthView", true, "While you hold a monster: show its health at the bottom centre (a clover that gets darker and more cracked at 100 / 75 / 50 / 25 %, with the numbers) and, above it, the damage it does to a player with each hit.");
            HeadNameEnabled = B("Other", "HeadName", true, "While you hold the head of a dead player: show their name above the inventory, in the colour of their head (no outline).");
            DeafEnabled = B("Deaf Mode", "Enabled", false, "Deaf Mode: a heart at the bottom left beats faster the closer a monster is (4 stages), shakes when one is very close and breaks when you die. Slides away while the game's map is open.");
            DeafSize = B("Deaf Mode", "Size", 120f, new ConfigDescription("Size of the heart (1080p units).", new AcceptableValueRange<float>(40f, 400f)));
            DeafOffsetX = B("Deaf Mode", "OffsetX", 0f, new ConfigDescription("Fine-tune the heart: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-1000f, 1000f)));
            DeafOffsetY = B("Deaf Mode", "OffsetY", 0f, new ConfigDescription("Fine-tune the heart: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-1000f, 1000f)));
            DeafStage2 = B("Deaf Mode", "Stage2Distance", 30f, new ConfigDescription("Stage 2 (a monster is coming): a monster is closer than this many metres.", new AcceptableValueRange<float>(5f, 100f)));
            DeafStage3 = B("Deaf Mode", "Stage3Distance", 16f, new ConfigDescription("Stage 3 (the monster is near): a monster is closer than this many metres.", new AcceptableValueRange<float>(3f, 60f)));
            DeafStage4 = B("Deaf Mode", "Stage4Distance", 7f, new ConfigDescription("Stage 4 (the monster is VERY near): a monster is closer than this many metres.", new AcceptableValueRange<float>(1f, 30f)));
            DeafShake = B("Deaf Mode", "Shake", true, "Shake the heart a little in stage 4.");
            MapMoneyEnabled = B("Map Value", "Enabled", true, "While the game's map is open: show how much money is still lying around the level (bottom left).");
            MapMoneyScale = B("Map Value", "Scale", 1f, new ConfigDescription("Size multiplier for the money counter on the map.", new AcceptableValueRange<float>(0.5f, 2.5f)));
            MapMoneyOffsetX = B("Map Value", "OffsetX", 25f, new ConfigDescription("Fine-tune the counter: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-900f, 900f)));
            MapMoneyOffsetY = B("Map Value", "OffsetY", -100f, new ConfigDescription("Fine-tune the counter: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            ShowSpecInventory = B("Spectator", "ShowInventory", true, "While spectating: show the inventory slots of the player you are watching (item icon, or the slot number when empty).");
            InvOffsetX = B("Spectator", "InventoryOffsetX", 0f, new ConfigDescription("Fine-tune the spectated inventory: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            InvOffsetY = B("Spectator", "InventoryOffsetY", 0f, new ConfigDescription("Fine-tune the spectated inventory: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            AmmoEnabled = B("Ammo Counter", "Enabled", true, "Show the number of bullets next to the game's yellow battery bar while you look at (or hold) a gun.");
            AmmoOffsetX = B("Ammo Counter", "OffsetX", -86f, new ConfigDescription("Fine-tune the bullet counter: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            AmmoOffsetY = B("Ammo Counter", "OffsetY", 0f, new ConfigDescription("Fine-tune the bullet counter: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            CosEnabled = B("Token Show", "Enabled", true, "Show a token at the right edge of the screen when a cosmetic box is scanned (colour = rarity, warning triangle when it is about to break).");
            CosWorldType = B("Token Show", "WorldType", "", "Advanced. Leave empty (automatic). If no token appears, copy the right class name from the \"[Cosmetics] candidate types\" line in LogOutput.log.");
            CosOffsetX = B("Token Show", "OffsetX", -50f, new ConfigDescription("Fine-tune the token column: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            CosOffsetY = B("Token Show", "OffsetY", -50f, new ConfigDescription("Fine-tune the token column: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            FontName = B("General", "FontName", "", "Leave empty to automatically use the game's own HUD font. Or type part of a TextMeshPro font asset name (see the list in LogOutput.log).");
            HudCanvasName = B("General", "HudCanvasName", "", "Leave empty for automatic detection of the game's HUD canvas (the mod then gets the same bloom / lens distortion / chromatic aberration as the game's own HUD). If the effects are still missing, type part of the right canvas name here (see the 'Canvases found' line in LogOutput.log).");

            // Hidden, not saved, and kept across scene loads, so the HudPlus component lives once
            // for the whole game session.
            var go = new GameObject("RepoHudPlus");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<HudPlus>();
        }
    }

    internal static class Localizer
    {
        // The game's own language index; -1 while unknown.
        static int gameLangIdx = -1;
        /// <summary>
        /// Starts far in the past so that the first GameLanguage call passes the 2 s check and
        /// reads the locale at once.
        /// </summary>
        static float gameLangAt = -99f;
        public static int Idx()
        {
            // An explicit language choice always wins. Only Auto falls through to the game's
            // language and then to the computer's language.
            switch (Plugin.Language.Value)
            {
                case ModLanguage.English: return 0;
                case ModLanguage.Portuguese: return 1;
                case ModLanguage.Spanish: return 2;
                case ModLanguage.Chinese: return 3;
                case ModLanguage.Japanese: return 4;
            }
            int g = GameLanguage();
            // GameLanguage returns -1 only when no locale code could be read. A readable but
            // unsupported code gives 0 (English), not the computer's language.
            if (g >= 0) return g;
            // the computer's language while the game's one is not known
            switch (Application.systemLanguage)
            {
                case SystemLanguage.Portuguese: return 1;
                case SystemLanguage.Spanish: return 2;
                case SystemLanguage.Chinese:
                case SystemLanguage.ChineseSimplified:
                case SystemLanguage.ChineseTraditional: return 3;
                case SystemLanguage.Japanese: return 4;
                default: return 0;
            }
        }

        // The selected locale code of the game (LocalizationSettings.SelectedLocale.Identifier.Code),
        // read by reflection at most once per 2 s and cached. "pt-BR" -> pt, "es-419" -> es, "zh-CN" -> zh, "ja-JP" -> ja.
        static string gameLangCode;
        static int GameLanguage()
        {
            // Throttle: within 2 s of the last read, the cached index is returned, even when that
            // cached index is -1.
            if (Time.unscaledTime - gameLangAt < 2f) return gameLangIdx;
            gameLangAt = Time.unscaledTime;
            int idx = -1;
            string code = null;
            try
            {
                Type ls = ReflectionUtil.GetTypeByName("UnityEngine.Localization.Settings.LocalizationSettings");
                object loc = ls != null ? ReflectionUtil.Get(ls, "SelectedLocale") : null;
                object id = loc != null ? ReflectionUtil.Get(loc, "Identifier") : null;
                code = id != null ? ReflectionUtil.Get(id, "Code") as string : null;
                if (!string.IsNullOrEmpty(code))
                {
                    string c = code.ToLowerInvariant();
                    // Only the language prefix counts, so every regional variant of a language
                    // maps to the same index. Any other code maps to 0.
                    idx = c.StartsWith("pt") ? 1 : c.StartsWith("es") ? 2 : c.StartsWith("zh") ? 3 : c.StartsWith("ja") ? 4 : 0;
                }
            }
            catch { }
            // The language is logged only when the code changes, including the first read and a
            // change to or from null, so the 2 s polling does not flood the log.
            if (code != gameLangCode)
            {
                gameLangCode = code;
                Plugin.Log.LogInfo("[Language] the game's language: " + (code ?? "(not readable, using the computer's language)"));
            }
            gameLangIdx = idx;
            return idx;
        }

        static readonly string[] players = { "Players: ", "Jogadores: ", "Jugadores: ", "玩家：", "プレイヤー：" };
        static readonly string[] money = { "MONEY ON THE MAP", "DINHEIRO NO MAPA", "DINERO EN EL MAPA", "地图上的金钱", "マップ上のお金" };
        static readonly string[] upgrades = { "UPGRADES", "UPGRADES", "MEJORAS", "升级", "アップグレード" };
        static readonly string[] host = { "HOST", "ANFITRIÃO", "ANFITRIÓN", "房主", "ホスト" };
        static readonly string[] deaths = { "DEATH COUNT: ", "CONTAGEM DE MORTES: ", "CONTADOR DE MUERTES: ", "死亡次数：", "死亡数：" };
        static readonly string[] refresh = { "REFRESH", "ATUALIZAR", "ACTUALIZAR", "刷新", "更新" };
        static readonly string[] leftRoom = { "{0} left the room", "{0} saiu da sala", "{0} salió de la sala", "{0} 离开了房间", "{0} が退出しました" };
        static readonly string[] joinedRoom = { "{0} joined the room", "{0} entrou na sala", "{0} entró en la sala", "{0} 加入了房间", "{0} が参加しました" };
        static readonly string[] kickedRoom = { "{0} was kicked from the room", "{0} foi expulso da sala", "{0} fue expulsado de la sala", "{0} 被踢出了房间", "{0} が追放されました" };

        /// <summary>
        /// Every text array is indexed directly by Idx (0..4). Each array must therefore keep
        /// exactly five entries in the order English, Portuguese, Spanish, Chinese, Japanese.
        /// </summary>
        public static string Players() { return players[Idx()]; }
        public static string MoneyOnMap() { return money[Idx()]; }
        public static string Upgrades() { return upgrades[Idx()]; }
        public static string Host() { return host[Idx()]; }
        public static string Deaths() { return deaths[Idx()]; }
        public static string Refresh() { return refresh[Idx()]; }
        /// <summary>
        /// The name is inserted at {0}. Braces inside the translated pattern itself would break
        /// string.Format.
        /// </summary>
        public static string LeftRoom(string name) { return string.Format(leftRoom[Idx()], name); }
        public static string JoinedRoom(string name) { return string.Format(joinedRoom[Idx()], name); }
        public static string Kicked(string name) { return string.Format(kickedRoom[Idx()], name); }

        // order (1st, 2nd, 3rd...) in the language's style
        public static string Ordinal(int n)
        {
            switch (Idx())
            {
                case 1: return n + "º"; // pt
                case 2: return n + ".º"; // es
                case 3: return "第" + n + "名"; // zh
                case 4: return n + "位"; // jp
                default:
                    // 11, 12 and 13 take "th" whatever their last digit, and so do 111 to 113. For
                    // example, 11 gives 11th, 21 gives 21st, 112 gives 112th, and 122 gives 122nd.
                    int m = n % 100;
                    if (m >= 11 && m <= 13) return n + "th";
                    switch (n % 10) { case 1: return n + "st"; case 2: return n + "nd"; case 3: return n + "rd"; default: return n + "th"; }
            }
        }

        // The upgrade names. The key is the internal id (lowercase, no spaces);
        // unknown upgrades keep the English name given by the caller.
        static readonly Dictionary<string, string[]> upg = new Dictionary<string, string[]>
        {
            {"health",            new[]{"Health", "Vida", "Salud", "生命", "体力"}},
            {"stamina",           new[]{"Stamina", "Stamina", "Resistencia", "耐力", "スタミナ"}},
            {"extrajump",         new[]{"Extra Jump", "Salto Extra", "Salto Extra", "额外跳跃", "追加ジャンプ"}},
            {"launch",            new[]{"Tumble Launch", "Lance em Tombo", "Lanzamiento", "翻滚发射", "タンブルランチ"}},
            {"mapplayercount",    new[]{"Map Player Count", "Número de Jogadores no Mapa", "Jugadores en el mapa", "地图玩家数", "マップ人数"}},
            {"speed",             new[]{"Speed", "Velocidade em Corrida", "Velocidad", "速度", "スピード"}},
            {"strength",          new[]{"Strength", "Força", "Fuerza", "力量", "筋力"}},
            {"range",             new[]{"Range", "Alcance", "Alcance", "范围", "射程"}},
            {"throw",             new[]{"Throw", "Arremesso", "Lanzar", "投掷", "投げ"}},
            {"tumbleclimb",       new[]{"Tumble Climb", "Escalada de Tombo", "Escalada en volteo", "翻滚攀爬", "タンブルクライム"}},
            {"tumblewings",       new[]{"Tumble Wings", "Asas de Tombo", "Alas de volteo", "翻滚之翼", "タンブルウィング"}},
            {"crouchrest",        new[]{"Crouch Rest", "Descanso Agachado", "Descanso agachado", "蹲伏休息", "しゃがみ休憩"}},
            {"deathheadbattery",  new[]{"Death Head Battery", "Bateria da Cabeça", "Batería de la cabeza", "死亡头颅电池", "デスヘッドバッテリー"}},
        };

        public static string UpgradeName(string key, string englishPretty)
        {
            string[] t;
            // The lookup key is stripped of spaces and lowercased, so "Extra Jump" and "extrajump"
            // both find the same entry. A null key throws here.
            return upg.TryGetValue(key.Replace(" ", "").ToLowerInvariant(), out t) ? t[Idx()] : englishPretty;
        }

        // --- Extended Unicode + the game's font fallback ---
        // The font in use is complemented with (a) the characters the mod uses,
        // prefilled in one bake, and (b) a fallback taken from the game's own fonts for zh/jp.
        static readonly HashSet<int> prewarmed = new HashSet<int>();
        static string fontLangDone = "";

        static void Prewarm(TMP_FontAsset f)
        {
            // One prewarm per font and language. The key is instanceID * 8 + language index, so
            // switching the language bakes the same font again with the new texts. When
            // HashSet.Add returns false, the pair is already done.
            if (f == null || !prewarmed.Add(f.GetInstanceID() * 8 + Idx())) return;
            try
            {
                // Digits, Latin letters, the punctuation the HUD writes, and the Portuguese and
                // Spanish accented letters. Every text of the tables below is appended after them,
                // so all glyphs go into the font in one TryAddCharacters call instead of one at a
                // time while drawing.
                var sb = new System.Text.StringBuilder("0123456789$.,:%-+x/()[]ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyzºªÁÉÍÓÚáéíóúãõçñÇÑ");
                foreach (var arr in new[] { players, money, upgrades, refresh, leftRoom, kickedRoom, joinedRoom })
                    foreach (var s in arr) sb.Append(s);
                foreach (var kv in upg)
                    foreach (var s in kv.Value) sb.Append(s);
                // The out parameter listing the characters that could not be added is discarded. A
                // font that cannot take new characters only leaves those glyphs missing.
                f.TryAddCharacters(sb.ToString(), out string _, false);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Language] glyph prewarm failed: " + e.Message); }
        }

        // once per font: the prefilled characters + a game font as fallback for zh/jp
        public static void EnsureFont(TMP_FontAsset f)
        {
            if (f == null) return;
            Prewarm(f);
            int lang = Idx();
            // Only Chinese (3) and Japanese (4) get a fallback font. The Latin-based languages are
            // covered by the prewarm alone.
            if (lang < 3) return;
            // The done-list is one string of entries framed by "|" characters. The pipes keep an
            // entry from matching inside a longer one, for example "|31|" against "|312|".
            string done = lang.ToString() + f.GetInstanceID();
            if (fontLangDone.Contains("|" + done + "|")) return;
            fontLangDone += "|" + done + "|";
            try
            {
                // Hints are ordered from most to least telling. Japanese looks for Japanese and
                // CJK names first, Chinese for simplified Chinese and CJK names first.
                string[] hint = lang == 4 ? new[] { "jp", "japan", "cjk", "gothic", "mincho", "noto", "han" }
                                          : new[] { "sc", "chinese", "cjk", "hei", "noto", "han", "zh" };
                TMP_FontAsset best = null;
                int bestScore = 0;
                var names = new List<string>();
                foreach (var cand in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (cand == null || cand == f) continue;
                    names.Add(cand.name);
                    string n = cand.name.ToLowerInvariant();
                    int score = 0;
                    // Each matching hint adds a weight by its position: the first hint adds 7 and
                    // the last adds 1. A name containing "cjk" (5) and "noto" (3) scores 8. Only a
                    // strictly higher score replaces the current best, so on a tie the first font
                    // found stays. A font with score 0 is never chosen.
                    for (int i = 0; i < hint.Length; i++) if (n.Contains(hint[i])) score += hint.Length - i;
                    if (score > bestScore) { bestScore = score; best = cand; }
                }
                // All font names are logged so that a user can see which fonts exist and which one
                // was picked as the fallback.
                Plugin.Log.LogInfo("[Language] fonts in the game: " + string.Join(", ", names) +
                    " -> fallback for " + f.name + ": " + (best != null ? best.name : "none found"));
                if (best != null)
                {
                    // The fallback table can be null on a font asset. The Contains check keeps the
                    // same fallback from being added twice when the method runs again for another
                    // language.
                    if (f.fallbackFontAssetTable == null) f.fallbackFontAssetTable = new List<TMP_FontAsset>();
                    if (!f.fallbackFontAssetTable.Contains(best)) f.fallbackFontAssetTable.Add(best);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Language] font fallback failed: " + e.Message); }
        }
    }
}
