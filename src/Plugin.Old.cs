/*
 * Reads every HUD Plus setting from the BepInEx config into static entries, then starts the mod's
 * runtime object. Each setting except Language goes through one of the two B overloads, which bind
 * it under a section and key and replace its English description with a translated one from
 * CfgText.Texts when a translation exists. Other classes read these static fields directly, so
 * they are only usable after Awake has bound them. Awake binds every entry before creating the
 * hidden, persistent GameObject that carries the HudPlus component, so that component finds all
 * entries already set when it starts.
 */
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
    /// <summary>
    /// BepInEx identifies the plugin by the first argument, the GUID, and names its config file
    /// after it, so changing the GUID starts a fresh config file and drops the user's saved
    /// settings.
    /// </summary>
    [BepInPlugin("user.repo.hudplus", "HUD Plus", "1.19.2")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// All entries are static so any class can read them without a Plugin instance; each is
        /// assigned once in Awake and stays null until then.
        /// </summary>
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
        /// <summary>
        /// Set to this plugin's Logger at the start of Awake, so other classes can write to the
        /// BepInEx log through it.
        /// </summary>
        internal static ManualLogSource Log;

        // translated description from the text table; English fallback when there is none
        private string Desc(string section, string key, string english)
        {
            // i is 1-based: a value of 0 or less keeps the English text, and a value of i picks
            // column i - 1 of the table row. For example, with i = 2 and the key "Extraction
            // Bar.Enabled", the text comes from a[1]. The row must hold at least i entries,
            // otherwise English is returned.
            int i = Localizer.Idx();
            string[] a;
            return i > 0 && CfgText.Texts.TryGetValue(section + "." + key, out a) && a.Length >= i ? a[i - 1] : english;
        }
        /// <summary>
        /// Binds the entry with a plain text description. The type of the default value sets the
        /// entry's type, so 1.5f gives a float entry and true gives a bool entry.
        /// </summary>
        private ConfigEntry<T> B<T>(string section, string key, T def, string description)
        {
            return Config.Bind(section, key, def, Desc(section, key, description));
        }
        private ConfigEntry<T> B<T>(string section, string key, T def, ConfigDescription d)
        {
            // Only the description text is replaced. AcceptableValues and Tags are copied from the
            // original ConfigDescription, so the range limits on the numeric settings still apply.
            return Config.Bind(section, key, def, new ConfigDescription(Desc(section, key, d.Description), d.AcceptableValues, d.Tags));
        }

        /// <summary>
        /// BepInEx creates this plugin component once when it loads the plugin, and Unity then
        /// calls Awake. Every config entry is bound here before any other code can read one.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            // Language is bound straight through Config.Bind and not through B, so its description
            // is never replaced; its fixed text already carries English and Portuguese.
            Language = Config.Bind("General", "Language", ModLanguage.Auto, "Language of the texts this mod writes (Players, Money on the map, Upgrades, places...) and of the descriptions in this menu (restart the game for the descriptions). Idioma dos textos do mod e das descrições deste menu (reinicie o jogo para as descrições). Auto = your computer's language / idioma do computador. Chinese and Japanese need a font with those characters: the mod borrows one from the game if it finds it.");
            ExtractionEnabled = B("Extraction Bar", "Enabled", true, "Show the extraction progress bar.");
            // AcceptableValueRange makes BepInEx clamp the value, so an OffsetX of 900 typed into
            // the file is read back as 600. The 1080p-unit offsets below follow the same pattern,
            // each with its own limits.
            ExtractionOffsetX = B("Extraction Bar", "OffsetX", 10f, new ConfigDescription("Fine-tune the bar position: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            ExtractionOffsetY = B("Extraction Bar", "OffsetY", -25f, new ConfigDescription("Fine-tune the bar position: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            // The colour is kept as raw text here; this line does not check that the hex string is
            // valid.
            ExtractionColor = B("Extraction Bar", "BarColor", "#FF6B00", "Color of the extraction bar in hex format, e.g. #FF6B00 (orange), #00BFFF (blue), #FF2D95 (pink). The '#' is optional. Turns green when the goal is reached.");
            // With a range of 0.5 to 2, the default of 1.5 makes the bar one and a half times its
            // base size.
            ExtractionUiScale = B("Extraction Bar", "UiScale", 1.5f, new ConfigDescription("Size multiplier for the extraction bar only.", new AcceptableValueRange<float>(0.5f, 2f)));
            ShowSpecHealth = B("Spectator", "ShowHealth", true, "While spectating: show the health icon and number of the player you are watching.");
            HealthScale = B("Spectator", "HealthScale", 1.25f, new ConfigDescription("Size multiplier for the health icon and number of the player you are watching.", new AcceptableValueRange<float>(0.5f, 2f)));
            UpgradesScale = B("Spectator", "UpgradesScale", 1.5f, new ConfigDescription("Size multiplier for the upgrades list of the player you are watching (text and box).", new AcceptableValueRange<float>(0.5f, 3f)));
            ShowUpgrades = B("Spectator", "ShowUpgrades", true, "While spectating: list the upgrades of the player you are watching (name and how many of each, e.g. \"Health 2x\").");
            RankEnabled = B("Other", "RankingEnabled", true, "In the Arena: show each eliminated player's final place (1st, 2nd, 3rd...) next to their name, coloured by place.");
            ShopEnabled = B("Shop", "ShowEstimate", true, "In the shop: next to the red cart total, show (in purple) how much money you will have left after the purchase.");
            // These offsets are measured in heights of the red cart text, not in 1080p units, so a
            // value of 1 moves the estimate by one text height.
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
            // The key is stored as a name string, F1 by default, and is not turned into a key
            // here; the description says None turns the toggle off.
            CinemaKey = B("Other", "CinematicToggle", "F1", "Cinematic mode: press this key to hide the whole HUD (the game's and this mod's) and press it again to bring it back. Key names like F9, P, Home, Insert. Write None to turn it off.");
            NoticesEnabled = B("Other", "NoticesEnabled", true, "Tell who left the room (red line) and, when the room name has [LATE JOIN] or [LATEJOINPLUS], who joined (green line): the line slides in from the side, stays 5 seconds and slides out (above the list of the broken ones while you are dead).");
            EnemyViewEnabled = B("Other", "EnemyHealthView", true, "While you hold a monster: show its health at the bottom centre (a clover that gets darker and more cracked at 100 / 75 / 50 / 25 %, with the numbers) and, above it, the damage it does to a player with each hit.");
            HeadNameEnabled = B("Other", "HeadName", true, "While you hold the head of a dead player: show their name above the inventory, in the colour of their head (no outline).");
            DeafEnabled = B("Deaf Mode", "Enabled", false, "Deaf Mode: a heart at the bottom left beats faster the closer a monster is (4 stages), shakes when one is very close and breaks when you die. Slides away while the game's map is open.");
            DeafSize = B("Deaf Mode", "Size", 120f, new ConfigDescription("Size of the heart (1080p units).", new AcceptableValueRange<float>(40f, 400f)));
            DeafOffsetX = B("Deaf Mode", "OffsetX", 0f, new ConfigDescription("Fine-tune the heart: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-1000f, 1000f)));
            DeafOffsetY = B("Deaf Mode", "OffsetY", 0f, new ConfigDescription("Fine-tune the heart: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-1000f, 1000f)));
            // The three stage distances are clamped only to their own ranges, and nothing here
            // keeps them in order. The defaults of 30, 16 and 7 metres give nested stages, from
            // the farthest to the nearest.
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
            // An empty string means the type is found automatically. The description points the
            // user to the candidate list in the log when that fails.
            CosWorldType = B("Token Show", "WorldType", "", "Advanced. Leave empty (automatic). If no token appears, copy the right class name from the \"[Cosmetics] candidate types\" line in LogOutput.log.");
            CosOffsetX = B("Token Show", "OffsetX", -50f, new ConfigDescription("Fine-tune the token column: positive = right, negative = left (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            CosOffsetY = B("Token Show", "OffsetY", -50f, new ConfigDescription("Fine-tune the token column: positive = down, negative = up (1080p units).", new AcceptableValueRange<float>(-600f, 600f)));
            // An empty value selects the game's HUD font automatically. Any other value is matched
            // against part of a TextMeshPro font asset name.
            FontName = B("General", "FontName", "", "Leave empty to automatically use the game's own HUD font. Or type part of a TextMeshPro font asset name (see the list in LogOutput.log).");
            // An empty value leaves detection of the game's HUD canvas automatic. Any other value
            // is matched against part of a canvas name listed in the log.
            HudCanvasName = B("General", "HudCanvasName", "", "Leave empty for automatic detection of the game's HUD canvas (the mod then gets the same bloom / lens distortion / chromatic aberration as the game's own HUD). If the effects are still missing, type part of the right canvas name here (see the 'Canvases found' line in LogOutput.log).");

            // The runtime object is created only after every entry is bound. Unity runs a
            // component's Awake during AddComponent on an active object, so HudPlus already sees
            // non-null settings when it first runs.
            var go = new GameObject("RepoHudPlus");
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes. It
            // also stops Resources.UnloadUnusedAssets from destroying it.
            go.hideFlags = HideFlags.HideAndDontSave;
            // The object is a root object, so DontDestroyOnLoad keeps it, and the HudPlus added
            // next, alive across every scene load for the whole session.
            DontDestroyOnLoad(go);
            // Only one HudPlus is added, and it does all the per-frame HUD work, separate from
            // this plugin component.
            go.AddComponent<HudPlus>();
        }
    }
}
