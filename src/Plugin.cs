/*
 * Reads every setting of the HUD mod from the BepInEx configuration file into static ConfigEntry
 * fields, so that other classes can read them without holding a Plugin instance. Awake binds
 * Language first and then the feature settings, each through B. B routes its description text
 * through Desc, which swaps in a translated line from CfgText.Texts when Loc.Idx gives a positive
 * index. Once every entry is bound, Awake creates one hidden GameObject that survives scene loads
 * and attaches HudPlus to it. Any setting a later component reads therefore already exists by the
 * time that component starts.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using TMPro;
using HarmonyLib;

namespace RepoHudPlus
{
    /// <summary>
    /// The first argument is the plugin GUID, which BepInEx also uses as the name of this plugin's
    /// configuration file. Changing it starts a fresh file, so every user setting falls back to the
    /// defaults set in Awake.
    /// </summary>
    [BepInPlugin("user.repo.hudplus", "HUD Plus", "1.28.3")]
    public class Plugin : BaseUnityPlugin
    {
        // ===== Extraction bar (functional) =====
        internal static ConfigEntry<float> ExtractionUiScale;
        /// <summary>
        /// Held as a hex string rather than a colour, so whatever reads it must parse it. The
        /// description allows the leading '#' to be omitted.
        /// </summary>
        internal static ConfigEntry<string> ExtractionColor;
        internal static ConfigEntry<float> ExtractionOffsetX;
        internal static ConfigEntry<float> ExtractionOffsetY;

        /// <summary>
        /// An empty value means automatic font choice. Otherwise it is matched as part of a
        /// TextMeshPro font asset name.
        /// </summary>
        internal static ConfigEntry<string> FontName;
        /// <summary>
        /// This is the only entry bound directly with Config.Bind instead of B, because it has to
        /// exist before any translated description is requested.
        /// </summary>
        internal static ConfigEntry<ModLanguage> Language;
        /// <summary>
        /// Matched as part of a canvas name. Leaving it empty asks for automatic detection.
        /// </summary>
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
        internal static ConfigEntry<float> MapMoneyOffsetX;
        internal static ConfigEntry<float> MapMoneyOffsetY;
        internal static ConfigEntry<bool> MapMoneyEnabled;
        internal static ConfigEntry<bool> RefreshButtonEnabled;
        internal static ConfigEntry<bool> NoticesEnabled;
        internal static ConfigEntry<bool> EnemyViewEnabled;
        internal static ConfigEntry<bool> HeadNameEnabled;
        internal static ConfigEntry<bool> MenuInfoEnabled;
        internal static ConfigEntry<bool> HealViewEnabled;
        internal static ConfigEntry<bool> BudgetEnabled;
        internal static ConfigEntry<bool> HealVignetteEnabled;
        internal static ConfigEntry<bool> CartValueEnabled;
        internal static ConfigEntry<bool> MoonNoticeEnabled;
        internal static ConfigEntry<bool> StunFlashEnabled;
        internal static ConfigEntry<bool> HurtVignetteEnabled;
        internal static ConfigEntry<bool> WingsVignetteEnabled;
        internal static ConfigEntry<float> BudgetOffsetX;
        internal static ConfigEntry<float> BudgetOffsetY;
        internal static ConfigEntry<float> HealVignetteDuration;
        internal static ConfigEntry<float> CartOffsetX;
        internal static ConfigEntry<float> CartOffsetY;
        internal static ConfigEntry<float> MoonScale;
        internal static ConfigEntry<float> MoonOffsetX;
        internal static ConfigEntry<float> MoonOffsetY;
        internal static ConfigEntry<float> StunFlashIntensity;
        internal static ConfigEntry<float> StunFlashDuration;
        internal static ConfigEntry<float> HurtVignetteDuration;
        /// <summary>
        /// Stored as a key name string such as "F1" rather than a KeyCode, so the reader has to
        /// turn it into a key. The description offers "None" as a way to disable it.
        /// </summary>
        internal static ConfigEntry<string> CinemaKey;
        internal static ConfigEntry<string> CinemaKeepLightKey;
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
        /// <summary>
        /// A class name typed by the user when automatic detection finds no cosmetic boxes.
        /// </summary>
        internal static ConfigEntry<string> CosWorldType;
        internal static ConfigEntry<float> CosOffsetX;
        internal static ConfigEntry<float> CosOffsetY;
        internal static ConfigEntry<float> CosScanInterval;

        /// <summary>
        /// Set in Awake from the plugin's own Logger, so static code elsewhere can log under this
        /// plugin's source name. It stays null until Awake runs.
        /// </summary>
        internal static ManualLogSource Log;

        // The descriptions in the configuration menu follow the chosen language (English fallback).
        private string Desc(string section, string key, string english)
        {
            int li = Loc.Idx();
            // The translation table is keyed by "section.key", and its arrays are indexed from the
            // language index minus one. For example, index 2 with key "Shop.ShowEstimate" and an
            // array of three strings returns the second string. Index 0 or below, a missing key,
            // or an array shorter than the index all return the English text unchanged.
            if (li > 0 && CfgText.Texts.TryGetValue(section + "." + key, out var t) && t.Length >= li) return t[li - 1];
            return english;
        }
        /// <summary>
        /// A shorthand for Config.Bind with a plain description, translated through Desc. The type
        /// T is inferred from the default value: 10f gives float, true gives bool and "F1" gives
        /// string.
        /// </summary>
        private ConfigEntry<T> B<T>(string section, string key, T def, string description)
        {
            return Config.Bind(section, key, def, Desc(section, key, description));
        }
        /// <summary>
        /// Rebuilds the ConfigDescription instead of passing it through, so that only the text is
        /// translated. The AcceptableValues range and Tags of the original description are carried
        /// over, so range limits still reach BepInEx.
        /// </summary>
        private ConfigEntry<T> B<T>(string section, string key, T def, ConfigDescription d)
        {
            return Config.Bind(section, key, def, new ConfigDescription(
                Desc(section, key, d.Description), d.AcceptableValues, d.Tags));
        }

        /// <summary>
        /// Unity calls this once when BepInEx loads the plugin. Every static setting above is null
        /// until it has run, and Language must be bound before any call to B.
        /// </summary>
        void Awake()
        {
            // Assigned before anything else so that any logging during the bindings below already
            // has a source.
            Log = Logger;

            // SEMPRE o PRIMEIRO a atribuir — as descrições dos campos abaixo já saem no idioma escolhido.
            // ALWAYS THE FIRST TO ASSIGN — the field descriptions below already come out in the chosen language.
            Language = Config.Bind("General", "Language", ModLanguage.Auto,
                "Language of the texts this mod writes (Players, Money on the map, Upgrades, places...) and of the descriptions in this menu (restart the game for the descriptions). Idioma dos textos do mod e das descrições deste menu (reinicie o jogo para as descrições). Auto = your computer's language / idioma do computador. Chinese and Japanese need a font with those characters: the mod borrows one from the game if it finds it.");

            // ================== 1. Barra de extração (funcional) ==================
            ExtractionEnabled = B("Extraction Bar", "Enabled", true,
                "Show the extraction progress bar.");
            // The range keeps stored values between -600 and 600. The default of 10 shifts the bar
            // 10 units to the right at 1080p.
            ExtractionOffsetX = B("Extraction Bar", "OffsetX", 10f,
                new ConfigDescription("Fine-tune the bar position: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            // In this mod's offsets, Y grows downward. The default of -25 therefore lifts the bar
            // 25 units up.
            ExtractionOffsetY = B("Extraction Bar", "OffsetY", -25f,
                new ConfigDescription("Fine-tune the bar position: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            // The description notes that the bar turns green when the goal is reached, so this
            // colour applies only before that point.
            ExtractionColor = B("Extraction Bar", "BarColor", "#FF6B00",
                "Color of the extraction bar in hex format, e.g. #FF6B00 (orange), #00BFFF (blue), #FF2D95 (pink). The '#' is optional. Turns green when the goal is reached.");
            // Scales only the extraction bar, from half size to double. The default of 1.5 already
            // makes it larger than its base size.
            ExtractionUiScale = B("Extraction Bar", "UiScale", 1.5f,
                new ConfigDescription("Size multiplier for the extraction bar only.", new AcceptableValueRange<float>(0.5f, 2f)));

            // ================== 2. Spectator HUD plus ==================
            ShowSpecHealth = B("Spectator", "ShowHealth", true,
                "While spectating: show the health icon and number of the player you are watching.");
            // Scales the spectated player's health display, from 0.5 to 2.
            HealthScale = B("Spectator", "HealthScale", 1.25f,
                new ConfigDescription("Size multiplier for the health icon and number of the player you are watching.", new AcceptableValueRange<float>(0.5f, 2f)));
            // This range reaches 3, higher than the other scale settings, and applies to both the
            // upgrade text and its box.
            UpgradesScale = B("Spectator", "UpgradesScale", 1.5f,
                new ConfigDescription("Size multiplier for the upgrades list of the player you are watching (text and box).", new AcceptableValueRange<float>(0.5f, 3f)));
            ShowUpgrades = B("Spectator", "ShowUpgrades", true,
                "While spectating: list the upgrades of the player you are watching (name and how many of each, e.g. \"Health 2x\").");

            // ================== 3. Other ==================
            RankEnabled = B("Other", "RankingEnabled", true,
                "In the Arena: show each eliminated player's final place (1st, 2nd, 3rd...) next to their name, coloured by place.");

            // Shop
            ShopEnabled = B("Shop", "ShowEstimate", true,
                "In the shop: next to the red cart total, show (in purple) how much money you will have left after the purchase.");
            // Unlike most offsets here, this one is measured in heights of the red cart text
            // rather than 1080p units. The default of -0.25 moves the estimate a quarter of that
            // height to the left.
            ShopCartX = B("Shop", "CartOffsetX", -0.25f,
                new ConfigDescription("Fine-tune the purple estimate under the CART TOTAL (the red price next to your money). In text heights: 1 = one height of the red text. Positive = right.", new AcceptableValueRange<float>(-12f, 12f)));
            // Uses the same text-height unit as the horizontal offset, with positive values moving
            // the estimate down.
            ShopCartY = B("Shop", "CartOffsetY", 0f,
                new ConfigDescription("Same, vertical. Positive = down, negative = up.", new AcceptableValueRange<float>(-12f, 12f)));

            // Lobby
            LobbyInfoEnabled = B("Lobby", "ShowRoomInfo", true,
                "In the lobby: show the number of players (\"Players: 5\") and the room name to the right of the player list.");
            // Multiplies the size of the room info text, from 0.5 to 2.
            LobbyInfoScale = B("Lobby", "RoomInfoScale", 1f,
                new ConfigDescription("Size multiplier for the room info text.", new AcceptableValueRange<float>(0.5f, 2f)));
            // The horizontal range is wider than the vertical one (900 against 600), which matches
            // a 1920 by 1080 reference layout.
            LobbyInfoOffsetX = B("Lobby", "RoomInfoOffsetX", 0f,
                new ConfigDescription("Fine-tune the room info: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-900f, 900f)));
            // The vertical offset for the room info uses the usual sign: positive moves it down.
            LobbyInfoOffsetY = B("Lobby", "RoomInfoOffsetY", 0f,
                new ConfigDescription("Fine-tune the room info: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));

            // Per its description, the [HOST] tag is only added in rooms with more than one
            // player.
            HostEnabled = B("Lobby", "ShowHost", true,
                "Add [HOST] (translated to the chosen language) after the name of the room's host (lobby list and name tags), in rooms with more than one player.");

            // Adds a button between BACK and CREATE NEW that reloads the room list.
            RefreshButtonEnabled = B("Other", "RefreshButton", true,
                "Add a REFRESH button to the server list (between BACK and CREATE NEW) that loads the list of rooms again.");

            // Reuses the spectator health style, shown while the local player heals a teammate.
            HealViewEnabled = B("Other", "FriendHealthView", true,
                "While you hold a teammate's back to heal them, show their health at the top centre of the screen (same icon and colours as when you spectate).");
            // Applies to the pause menu of a normal game, not the lobby.
            MenuInfoEnabled = B("Other", "MenuShowRoomInfo", true,
                "In the pause menu (ESC) of a normal game: show the number of players, the room name and YOUR number of deaths at the top right, in bright colours and without outline.");

            // The default is F1. Both cinematic keys hide all HUD, so they should be different
            // keys for both to stay usable.
            CinemaKey = B("Other", "CinematicToggle", "F1",
                "Cinematic mode: press this key to hide the whole HUD (the game's and this mod's) and press it again to bring it back. Key names like F9, P, Home, Insert. Write None to turn it off.");
            // The default is F2. It differs from CinematicToggle only in keeping the flashlight
            // lit.
            CinemaKeepLightKey = B("Other", "CinematicKeepFlashlightToggle", "F2",
                "Cinematic mode that keeps the flashlight on: the same as the other cinematic mode (the whole HUD hidden) but your flashlight stays lit. Press the key again to bring the HUD back. Key names like F9, P, Home, Insert. Write None to turn it off.");

            // Join lines appear only when the room name carries one of the two late-join tags.
            // Leave lines appear without that condition.
            NoticesEnabled = B("Other", "NoticesEnabled", true,
                "Tell who left the room (red line) and, when the room name has [LATE JOIN] or [LATEJOINPLUS], who joined (green line): the line slides in from the side, stays 5 seconds and slides out (above the list of the broken ones while you are dead).");

            // The clover image changes at the 100, 75, 50 and 25 percent health marks.
            EnemyViewEnabled = B("Other", "EnemyHealthView", true,
                "While you hold a monster: show its health at the bottom centre (a clover that gets darker and more cracked at 100 / 75 / 50 / 25 %, with the numbers) and, above it, the damage it does to a player with each hit.");

            // Shows the dead player's name in their head colour while the head is held.
            HeadNameEnabled = B("Other", "HeadName", true,
                "While you hold the head of a dead player: show their name above the inventory, in the colour of their head (no outline).");

            // The only feature switch here that defaults to off, so the heart appears only after
            // the user enables it.
            DeafEnabled = B("Deaf Mode", "Enabled", false,
                "Deaf Mode: a heart at the bottom left beats faster the closer a monster is (4 stages), shakes when one is very close and breaks when you die. Slides away while the game's map is open.");
            // The heart is sized in 1080p units, between 40 and 400.
            DeafSize = B("Deaf Mode", "Size", 120f,
                new ConfigDescription("Size of the heart (1080p units).", new AcceptableValueRange<float>(40f, 400f)));
            // The heart offsets allow ±1000, wider than the other offsets, because the heart is
            // anchored at the bottom left.
            DeafOffsetX = B("Deaf Mode", "OffsetX", 0f,
                new ConfigDescription("Fine-tune the heart: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-1000f, 1000f)));
            DeafOffsetY = B("Deaf Mode", "OffsetY", 0f,
                new ConfigDescription("Fine-tune the heart: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-1000f, 1000f)));
            // The three stage distances are bound separately, each clamped only to its own range.
            // The defaults descend from 30 to 16 to 7 metres, so a monster at 10 m is inside stage
            // 3 but not stage 4.
            DeafStage2 = B("Deaf Mode", "Stage2Distance", 30f,
                new ConfigDescription("Stage 2 (a monster is coming): a monster is closer than this many metres.", new AcceptableValueRange<float>(5f, 100f)));
            DeafStage3 = B("Deaf Mode", "Stage3Distance", 16f,
                new ConfigDescription("Stage 3 (the monster is near): a monster is closer than this many metres.", new AcceptableValueRange<float>(3f, 60f)));
            // Stage 4 is also where the optional shake applies.
            DeafStage4 = B("Deaf Mode", "Stage4Distance", 7f,
                new ConfigDescription("Stage 4 (the monster is VERY near): a monster is closer than this many metres.", new AcceptableValueRange<float>(1f, 30f)));
            DeafShake = B("Deaf Mode", "Shake", true,
                "Shake the heart a little in stage 4.");

            // The map money counter shows only while the game's map is open.
            MapMoneyEnabled = B("Map Value", "Enabled", true,
                "While the game's map is open: show how much money is still lying around the level (bottom left).");
            MapMoneyOffsetX = B("Map Value", "OffsetX", 25f,
                new ConfigDescription("Fine-tune the counter: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-900f, 900f)));
            // The default of -100 places the counter 100 units above its base position, which sits
            // at the bottom left.
            MapMoneyOffsetY = B("Map Value", "OffsetY", -100f,
                new ConfigDescription("Fine-tune the counter: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));

            // Shown beside the map money while the map is open. Its blink and shake react to the
            // cart value going down or up.
            CartValueEnabled = B("Cart Value", "Enabled", true,
                "While the game's map is open: show how much money is inside the C.A.R.T right now (bright blue, next to the money on the map). It blinks white and shakes red when money leaves the cart, and gets lighter and shakes lightly when money goes in.");
            CartOffsetX = B("Cart Value", "OffsetX", 0f,
                new ConfigDescription("Fine-tune the cart amount: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-900f, 900f)));
            CartOffsetY = B("Cart Value", "OffsetY", 0f,
                new ConfigDescription("Fine-tune the cart amount: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));

            // Shown to the right of the cart value, in the same short form the shop uses.
            BudgetEnabled = B("Money View", "Enabled", true,
                "While the game's map is open: show your budget (the money you have, the same \"$21K\" of the shop) to the right of the cart value.");
            BudgetOffsetX = B("Money View", "OffsetX", 0f,
                new ConfigDescription("Fine-tune the budget: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-900f, 900f)));
            BudgetOffsetY = B("Money View", "OffsetY", 0f,
                new ConfigDescription("Fine-tune the budget: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));

            // Tied to the Halloween moon judging event.
            MoonNoticeEnabled = B("Moon Alert", "Enabled", true,
                "Halloween event: show a moon at the top right while THE MOON IS JUDGING; a green check appears on it when she approves and a red cross when she does not approve or the judging is interrupted.");
            // Multiplies the moon's size, from 0.3 to 2.5.
            MoonScale = B("Moon Alert", "Scale", 1f,
                new ConfigDescription("Size multiplier for the moon.", new AcceptableValueRange<float>(0.3f, 2.5f)));
            // The default of -100 pulls the moon 100 units in from its top-right anchor.
            MoonOffsetX = B("Moon Alert", "OffsetX", -100f,
                new ConfigDescription("Fine-tune the moon: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-900f, 900f)));
            MoonOffsetY = B("Moon Alert", "OffsetY", 0f,
                new ConfigDescription("Fine-tune the moon: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));

            // Covers a stun grenade going off close to the player.
            StunFlashEnabled = B("Screen Effects", "StunFlash", true,
                "When a stun grenade goes off close to you the screen goes white and slowly comes back to normal. Turn it off if bright lights bother you.");
            // This is the peak opacity of the white screen. The range starts at 0.1, so the flash
            // cannot be turned fully transparent here; StunFlash is the switch for that.
            StunFlashIntensity = B("Screen Effects", "StunFlashIntensity", 1f,
                new ConfigDescription("How white the screen gets at most (1 = completely white, 0.3 = a light veil). Lower it if bright lights bother you.", new AcceptableValueRange<float>(0.1f, 1f)));
            // The fade lasts between 1 and 10 seconds.
            StunFlashDuration = B("Screen Effects", "StunFlashDuration", 5f,
                new ConfigDescription("Seconds the white takes to fade away.", new AcceptableValueRange<float>(1f, 10f)));
            HurtVignetteEnabled = B("Screen Effects", "HurtVignette", true,
                "When you take damage (from a monster, a player or a fall) a red vignette appears at the edges of the screen and fades out.");
            // The default of 1 second is also the shortest duration the range allows.
            HurtVignetteDuration = B("Screen Effects", "HurtVignetteDuration", 1f,
                new ConfigDescription("Seconds the red vignette takes to fade away.", new AcceptableValueRange<float>(1f, 15f)));
            // Has no duration setting: the blue vignette lasts as long as the tumble effect or
            // until the player stands up.
            WingsVignetteEnabled = B("Screen Effects", "TumbleWingsVignette", true,
                "While the tumble wings or the tumble launch upgrade are working a blue vignette stays at the edges of the screen, until the effect ends or you stand up.");
            HealVignetteEnabled = B("Screen Effects", "HealVignette", true,
                "Every time you heal someone, or you are healed (by a teammate, or with a Small, Medium or Large Health Pack), a green vignette appears at the edges of the screen and fades out.");
            // As with the hurt vignette, the default of 0.5 seconds is the lowest value the range
            // allows.
            HealVignetteDuration = B("Screen Effects", "HealVignetteDuration", 0.5f,
                new ConfigDescription("Seconds the green vignette takes to fade away.", new AcceptableValueRange<float>(0.5f, 6f)));

            // Belongs to the Spectator section even though it is bound here, after the screen
            // effects.
            ShowSpecInventory = B("Spectator", "ShowInventory", true,
                "While spectating: show the inventory slots of the player you are watching (item icon, or the slot number when empty).");
            // Moves the spectated inventory, with positive values to the right.
            InvOffsetX = B("Spectator", "InventoryOffsetX", 0f,
                new ConfigDescription("Fine-tune the spectated inventory: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            InvOffsetY = B("Spectator", "InventoryOffsetY", 0f,
                new ConfigDescription("Fine-tune the spectated inventory: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));

            // ================== A munição ==================
            AmmoEnabled = B("Ammo Counter", "Enabled", true,
                "Show the number of bullets next to the game's yellow battery bar while you look at (or hold) a gun.");
            // The default of -86 places the counter 86 units to the left of its anchor by the
            // yellow battery bar.
            AmmoOffsetX = B("Ammo Counter", "OffsetX", -86f,
                new ConfigDescription("Fine-tune the bullet counter: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            AmmoOffsetY = B("Ammo Counter", "OffsetY", 0f,
                new ConfigDescription("Fine-tune the bullet counter: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));

            // ================== Os tokens ==================
            CosEnabled = B("Token Show", "Enabled", true,
                "Show a token at the right edge of the screen when a cosmetic box is scanned (colour = rarity, warning triangle when it is about to break).");
            CosWorldType = B("Token Show", "WorldType", "",
                "Advanced. Leave empty (automatic). If no token appears, copy the right class name from the \"[Cosmetics] candidate types\" line in LogOutput.log.");
            // Both token offsets default to -50, moving the token column left and up from its
            // right-edge anchor.
            CosOffsetX = B("Token Show", "OffsetX", -50f,
                new ConfigDescription("Fine-tune the token column: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            CosOffsetY = B("Token Show", "OffsetY", -50f,
                new ConfigDescription("Fine-tune the token column: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            // A lower interval means more frequent searches. It is bounded between 0.05 and 5
            // seconds.
            CosScanInterval = B("Token Show", "ScanInterval", 0.25f,
                new ConfigDescription("Seconds between two searches for cosmetic boxes.", new AcceptableValueRange<float>(0.05f, 5f)));

            // ===== Aparência =====
            FontName = B("General", "FontName", "",
                "Leave empty to automatically use the game's own HUD font. Or type part of a TextMeshPro font asset name (see the list in LogOutput.log).");
            // Matched by part of a canvas name when automatic detection does not give the mod the
            // game's HUD post-effects.
            HudCanvasName = B("General", "HudCanvasName", "",
                "Leave empty for automatic detection of the game's HUD canvas (the mod then gets the same bloom / lens distortion / chromatic aberration as the game's own HUD). If the effects are still missing, type part of the right canvas name here (see the 'Canvases found' line in LogOutput.log).");

            // A loose GameObject of ours with the HudPlus component.
            var host = new GameObject("RepoHudPlus");
            // HideAndDontSave keeps the object out of the hierarchy view and stops Unity from
            // saving it with a scene.
            host.hideFlags = HideFlags.HideAndDontSave;
            // Without this, loading the next level would destroy the object and the HUD with it.
            DontDestroyOnLoad(host);
            // Added last because Unity runs a component's Awake inside AddComponent on an active
            // object. That way every static setting above is already bound when HudPlus first
            // reads it.
            host.AddComponent<HudPlus>();
        }
    }
}
