/*
 * Checks the plug-in's start-up: the config file it writes, the language of its setting
 * descriptions, the font its overlay texts use, and the canvas its overlay root hangs on. Each
 * Host.Start call begins a fresh run with the given config text, and Host.Scene supplies the
 * game's HUD canvas. Host.Frames then advances frames so the overlay can find that canvas before
 * the asserts run.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

namespace RepoHudPlus.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Every section the written config must contain, each checked as its bracketed header.
        /// </summary>
        static readonly string[] Sections = { "General", "Extraction Bar", "Spectator", "Other", "Shop", "Lobby", "Deaf Mode",
            "Map Value", "Cart Value", "Money View", "Moon Alert", "Screen Effects", "Ammo Counter", "Token Show" };

        [Fact]
        public void PluginWritesItsSettingsInTheChosenLanguageAndHangsTheOverlayOnTheHudCanvas()
        {
            Host.Start("[General]\nLanguage = Portuguese\n");
            string cfg = File.ReadAllText(Host.CfgPath);
            foreach (var s in Sections) Assert.Contains("[" + s + "]", cfg);
            // The pattern counts lines that begin with a word followed by " =", so one per setting
            // key across all sections; adding or removing a setting changes this count.
            Assert.Equal(69, Regex.Matches(cfg, @"^\w+ =", RegexOptions.Multiline).Count);
            Assert.Contains("## Mostra a barra de progresso da extração.", cfg);

            var canvas = Host.Scene();
            Host.Frames(5);
            var root = Host.Overlay("RepoHudPlusRoot");
            Assert.NotNull(root);
            Assert.Same(canvas.transform, root.transform.parent);

            // A second start with English rewrites the same file, so the descriptions follow the
            // current Language value.
            Host.Start("[General]\nLanguage = English\n");
            Assert.Contains("## Show the extraction progress bar.", File.ReadAllText(Host.CfgPath));
        }

        /// <summary>
        /// Takes the text before the first line that starts with the setting's key and keeps its
        /// last blank-line-separated block, which is the description written just above it;
        /// "Enabled" therefore gives the first such key in the file.
        /// </summary>
        static string Described(string setting) => File.ReadAllText(Host.CfgPath).Split("\n" + setting + " =")[0].Split("\n\n").Last();

        [Fact]
        public void AutoLanguageFollowsTheGamesLocaleElseTheComputersLanguage()
        {
            // A regional Spanish locale such as es-419 still selects the Spanish texts.
            Host.Start(setup: () => LocalizationSettings.SelectedLocale = new Locale { Identifier = new LocaleIdentifier("es-419") });
            Assert.Contains("Muestra la barra de progreso", Described("Enabled"));

            // With no game locale chosen, the computer's language decides.
            Host.Start(setup: () => FrameRunner.SetSystemLanguage(SystemLanguage.Japanese));
            Assert.Contains("抽出", Described("Enabled"));

            // A locale the plug-in does not speak gives English, not the computer's language.
            Host.Start(setup: () =>
            {
                FrameRunner.SetSystemLanguage(SystemLanguage.Japanese);
                LocalizationSettings.SelectedLocale = new Locale { Identifier = new LocaleIdentifier("fr-FR") };
            });
            Assert.Contains("Show the extraction progress bar.", Described("Enabled"));
        }

        static TMP_FontAsset Font(string name)
        {
            // Only a name is set, because the overlay is checked by the font name it ends up
            // using.
            var f = ScriptableObject.CreateInstance<TMP_FontAsset>();
            f.name = name;
            return f;
        }

        [Fact]
        public void OverlayTextsTakeTheNamedFontElseTheGameHudFont()
        {
            Host.Start();
            var hud = Host.Scene();
            var gameText = new GameObject("Money", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            gameText.transform.SetParent(hud.transform, false);
            gameText.font = Font("Game Hud SDF");
            // Without FontName this font is ignored, and the overlay copies the font of the text
            // already under the HUD canvas.
            Font("Fancy SDF");
            Host.Frames(5);
            Assert.Equal("Game Hud SDF", Host.Overlay<TextMeshProUGUI>("MapMoney").font.name);

            // The lower-case "fancy" still selects "Fancy SDF", so the match ignores case and
            // needs only part of the name.
            Host.Start("[General]\nFontName = fancy\n");
            hud = Host.Scene();
            Font("Fancy SDF");
            Host.Frames(5);
            Assert.Equal("Fancy SDF", Host.Overlay<TextMeshProUGUI>("MapMoney").font.name);
        }

        [Fact]
        public void TheOverlayWaitsOnItsOwnCanvasUntilTheGamesHudCanvasAppears()
        {
            Host.Start();
            Host.Frames(5);
            // No HUD canvas exists yet, so the root sits on the plug-in's own canvas.
            Assert.Equal("RepoHudPlusCanvas", Host.Overlay("RepoHudPlusRoot").transform.parent.name);

            var hud = Host.Scene();
            // The move is checked after 40 frames, not 5.
            Host.Frames(40);
            Assert.Same(hud.transform, Host.Overlay("RepoHudPlusRoot").transform.parent);
            // Once the root has moved, the plug-in's own canvas is gone.
            Assert.DoesNotContain(Object.FindObjectsOfType<Canvas>(), c => c.name == "RepoHudPlusCanvas");

            // A canvas named in HudCanvasName wins over the game's HUD types.
            Host.Start("[General]\nHudCanvasName = overlay b\n");
            Host.Scene();
            // Made after the game's HUD canvas and named with other casing than the setting, yet
            // it is still chosen.
            var named = new GameObject("Overlay B", typeof(RectTransform)).AddComponent<Canvas>();
            Host.Frames(5);
            Assert.Same(named.transform, Host.Overlay("RepoHudPlusRoot").transform.parent);
        }
    }
}
