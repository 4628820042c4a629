/*
 * Picks one of five language slots (0 English, 1 Portuguese, 2 Spanish, 3 Chinese, 4 Japanese) and
 * returns the mod's HUD text in that language, each getter indexing a parallel string array by
 * Idx(). Idx() uses the configured language first, then the game's selected locale, which is read
 * by reflection and cached for 2 s, then the computer's system language. EnsureFont prepares a
 * TextMeshPro font for these strings. It bakes the mod's characters into the font asset once per
 * font and language. For Chinese or Japanese it also attaches, as a fallback, the loaded game font
 * whose name best matches a list of hints.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace RepoHudPlus
{
    internal static class Loc
    {
        // The game's own language index; -1 while unknown.
        static int gameLangIdx = -1;
        /// <summary>
        /// Starting at -99 makes the first GameLanguage call always read the locale, because
        /// unscaledTime + 99 is never below 2.
        /// </summary>
        static float gameLangAt = -99f;
        public static int Idx()
        {
            // A fixed language in the config wins; any setting not listed here falls through to
            // the game's locale and then to the system language.
            switch (Plugin.Language.Value)
            {
                case ModLanguage.English: return 0;
                case ModLanguage.Portuguese: return 1;
                case ModLanguage.Spanish: return 2;
                case ModLanguage.Chinese: return 3;
                case ModLanguage.Japanese: return 4;
            }
            // -1 means the locale could not be read. A readable code that is none of pt, es, zh or
            // ja gives 0 (English) and stops here.
            int g = GameLanguage();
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
            // Within 2 s of the last attempt the cached index is returned even when it is -1, so a
            // failed read is retried only after the interval.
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
                    // Only the prefix is compared: "pt-BR" and "pt-PT" both give 1, and "fr-FR"
                    // gives 0.
                    idx = c.StartsWith("pt") ? 1 : c.StartsWith("es") ? 2 : c.StartsWith("zh") ? 3 : c.StartsWith("ja") ? 4 : 0;
                }
            }
            catch { }
            // Only a change of code is logged. gameLangCode starts null, so a locale that is
            // unreadable on the first call is not logged.
            if (code != gameLangCode)
            {
                gameLangCode = code;
                Plugin.Log.LogInfo("[Language] the game's language: " + (code ?? "(not readable, using the computer's language)"));
            }
            gameLangIdx = idx;
            return idx;
        }

        /// <summary>
        /// Each array holds five entries in slot order. A new language needs an entry in every
        /// array and in every upg row, or Idx() would index past the end.
        /// </summary>
        static readonly string[] players = { "Players: ", "Jogadores: ", "Jugadores: ", "玩家：", "プレイヤー：" };
        static readonly string[] money = { "MONEY ON THE MAP", "DINHEIRO NO MAPA", "DINERO EN EL MAPA", "地图上的金钱", "マップ上のお金" };
        static readonly string[] upgrades = { "UPGRADES", "UPGRADES", "MEJORAS", "升级", "アップグレード" };
        static readonly string[] host = { "HOST", "ANFITRIÃO", "ANFITRIÓN", "房主", "ホスト" };
        static readonly string[] deaths = { "DEATH COUNT: ", "CONTAGEM DE MORTES: ", "CONTADOR DE MUERTES: ", "死亡次数：", "死亡数：" };
        static readonly string[] refresh = { "REFRESH", "ATUALIZAR", "ACTUALIZAR", "刷新", "更新" };
        /// <summary>
        /// string.Format fills {0} with the player name passed to LeftRoom, JoinedRoom or Kicked.
        /// </summary>
        static readonly string[] leftRoom = { "{0} left the room", "{0} saiu da sala", "{0} salió de la sala", "{0} 离开了房间", "{0} が退出しました" };
        static readonly string[] joinedRoom = { "{0} joined the room", "{0} entrou na sala", "{0} entró en la sala", "{0} 加入了房间", "{0} が参加しました" };
        static readonly string[] kickedRoom = { "{0} was kicked from the room", "{0} foi expulso da sala", "{0} fue expulsado de la sala", "{0} 被踢出了房间", "{0} が追放されました" };
        static readonly string[] budget = { "BUDGET", "ORÇAMENTO", "PRESUPUESTO", "预算", "予算" };
        static readonly string[] cartValue = { "CART VALUE", "VALOR NO CARRINHO", "VALOR EN EL CARRITO", "推车价值", "カートの価値" };

        public static string Players() { return players[Idx()]; }
        public static string MoneyOnMap() { return money[Idx()]; }
        public static string Upgrades() { return upgrades[Idx()]; }
        public static string Host() { return host[Idx()]; }
        public static string Deaths() { return deaths[Idx()]; }
        public static string Refresh() { return refresh[Idx()]; }
        public static string Budget() { return budget[Idx()]; }
        public static string CartValue() { return cartValue[Idx()]; }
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
                    // In English, 11 to 13 take "th" whatever their last digit: 112 gives m = 12,
                    // so "112th", while 21 gives m = 21 and n % 10 = 1, so "21st".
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
            // The caller's key is normalised before lookup, so "Extra Jump" matches "extrajump".
            return upg.TryGetValue(key.Replace(" ", "").ToLowerInvariant(), out t) ? t[Idx()] : englishPretty;
        }

        // --- Extended Unicode + the game's font fallback ---
        // The font in use is complemented with (a) the characters the mod uses,
        // prefilled in one bake, and (b) a fallback taken from the game's own fonts for zh/jp.
        static readonly HashSet<int> prewarmed = new HashSet<int>();
        /// <summary>
        /// Holds "|lang+id|" tokens, one for each font and language that has already received a
        /// fallback.
        /// </summary>
        static string fontLangDone = "";

        static void Prewarm(TMP_FontAsset f)
        {
            // The key packs the font's instance id and the language slot as id * 8 + idx. Because
            // idx stays below 8, each pair gets its own key, and a font is baked again after the
            // language changes.
            if (f == null || !prewarmed.Add(f.GetInstanceID() * 8 + Idx())) return;
            try
            {
                // The baked text is these fixed characters followed by every translation in the
                // listed arrays and every upgrade name in all five languages.
                var sb = new System.Text.StringBuilder("0123456789$.,:%-+x/()[]ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyzºªÁÉÍÓÚáéíóúãõçñÇÑ");
                foreach (var arr in new[] { players, money, upgrades, refresh, leftRoom, kickedRoom, joinedRoom })
                    foreach (var s in arr) sb.Append(s);
                foreach (var kv in upg)
                    foreach (var s in kv.Value) sb.Append(s);
                // The out string of characters TryAddCharacters could not add is discarded.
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
            // Slots 0 to 2 use Latin script, so they need only the prewarm and no fallback font.
            if (lang < 3) return;
            // The bars around each token stop partial matches: "|312|" is not found inside
            // "|3123|", although "312" is.
            string done = lang.ToString() + f.GetInstanceID();
            if (fontLangDone.Contains("|" + done + "|")) return;
            fontLangDone += "|" + done + "|";
            try
            {
                // Earlier hints weigh more, since hint i adds its list length minus i. For
                // Japanese, "notosansjp" contains "jp" (7) and "noto" (3), so it scores 10.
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
                    for (int i = 0; i < hint.Length; i++) if (n.Contains(hint[i])) score += hint.Length - i;
                    // Because the comparison is strictly greater, a tie keeps the font found
                    // first. A font whose name has no hint scores 0 and is never chosen.
                    if (score > bestScore) { bestScore = score; best = cand; }
                }
                Plugin.Log.LogInfo("[Language] fonts in the game: " + string.Join(", ", names) +
                    " -> fallback for " + f.name + ": " + (best != null ? best.name : "none found"));
                if (best != null)
                {
                    // The fallback list is created if absent, and the chosen font is added to it
                    // only once.
                    if (f.fallbackFontAssetTable == null) f.fallbackFontAssetTable = new List<TMP_FontAsset>();
                    if (!f.fallbackFontAssetTable.Contains(best)) f.fallbackFontAssetTable.Add(best);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Language] font fallback failed: " + e.Message); }
        }
    }
}
