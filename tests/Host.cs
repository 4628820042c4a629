// Test helpers: the host's part (what BepInEx and the game do), on a stand-in scene.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepoHudPlus.Tests
{
    internal static class Host
    {
        /// <summary>
        /// A fresh world and config folder; <paramref name="cfg"/> is written to the plug-in's .cfg
        /// before it loads (e.g. "[Deaf Mode]\nEnabled = true"). Then, as BepInEx does, a GameObject
        /// gets the Plugin.
        /// </summary>
        public static Plugin Start(string cfg = null, string run = "Level", Action setup = null)
        {
            FrameRunner.Reset();
            // The game's assembly is loaded before the plug-in resolves its types by name.
            SemiFunc.Run = run;
            Photon.Pun.PhotonNetwork.CurrentRoom = null;
            Photon.Pun.PhotonNetwork.LocalPlayer = null;
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale = null;
            // The game's language is read at most every 2 s of game time, which starts over here.
            typeof(Loc).GetField("gameLangAt", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -99f);
            setup?.Invoke();
            Paths.SetRoot(Path.Combine(Path.GetTempPath(), "hudplus-tests", Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(Paths.ConfigPath);
            if (cfg != null) File.WriteAllText(CfgPath, cfg);
            return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        public static string CfgPath => Path.Combine(Paths.ConfigPath, "user.repo.hudplus.cfg");

        /// <summary>The game's HUD canvas and, in a level, the local player and a generated map.</summary>
        public static Canvas Scene(string playerName = "Ana")
        {
            var hud = new GameObject("Game Hud", typeof(RectTransform));
            var canvas = hud.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            new GameObject("HUD", typeof(RectTransform)).transform.SetParent(hud.transform, false);
            hud.transform.GetChild(0).gameObject.AddComponent<HUDCanvas>();
            new GameObject("Level Generator").AddComponent<LevelGenerator>().Generated = true;
            new GameObject("Player").AddComponent<PlayerAvatar>().playerName = playerName;
            return canvas;
        }

        /// <summary>An object of the overlay by name (inactive ones too); null when there is none.</summary>
        public static GameObject Overlay(string name)
        {
            foreach (var t in Resources.FindObjectsOfTypeAll<Transform>())
                if (t != null && t.name == name && InOverlay(t)) return t.gameObject;
            return null;
        }

        public static T Overlay<T>(string name) where T : Component
        {
            var go = Overlay(name);
            return go != null ? go.GetComponent<T>() : null;
        }

        static bool InOverlay(Transform t)
        {
            for (; t != null; t = t.parent) if (t.name == "RepoHudPlusRoot") return true;
            return false;
        }

        public static void Frames(int n = 60) => FrameRunner.Run(n);
    }
}
