using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace RepoHudPlus.Tests
{
    public class StartTests
    {
        static readonly string[] Sections = { "General", "Extraction Bar", "Spectator", "Other", "Shop", "Lobby", "Deaf Mode",
            "Map Value", "Cart Value", "Money View", "Moon Alert", "Screen Effects", "Ammo Counter", "Token Show" };

        [Fact]
        public void PluginWritesItsSettingsInTheChosenLanguageAndHangsTheOverlayOnTheHudCanvas()
        {
            Host.Start("[General]\nLanguage = Portuguese\n");
            string cfg = File.ReadAllText(Host.CfgPath);
            foreach (var s in Sections) Assert.Contains("[" + s + "]", cfg);
            Assert.Equal(69, Regex.Matches(cfg, @"^\w+ =", RegexOptions.Multiline).Count);
            Assert.Contains("## Mostra a barra de progresso da extração.", cfg);

            var canvas = Host.Scene();
            Host.Frames(5);
            var root = Host.Overlay("RepoHudPlusRoot");
            Assert.NotNull(root);
            Assert.Same(canvas.transform, root.transform.parent);

            Host.Start("[General]\nLanguage = English\n");
            Assert.Contains("## Show the extraction progress bar.", File.ReadAllText(Host.CfgPath));
        }
    }
}
