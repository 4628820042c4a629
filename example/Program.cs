// The start: as BepInEx does, a GameObject gets the Plugin; frames of a small stand-in scene
// (the game's HUD canvas, a local player in a level) run, and the overlay's texts are printed.
using System;
using System.IO;
using BepInEx;
using TMPro;
using UnityEngine;

Paths.SetRoot(Path.Combine(AppContext.BaseDirectory, "BepInEx"));
SemiFunc.Run = "Level";

var hud = new GameObject("Game Hud", typeof(RectTransform));
hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceCamera;
var hudPart = new GameObject("HUD", typeof(RectTransform));
hudPart.transform.SetParent(hud.transform, false);
hudPart.AddComponent<HUDCanvas>();
new GameObject("Level Generator").AddComponent<LevelGenerator>().Generated = true;
new GameObject("Player").AddComponent<PlayerAvatar>().playerName = "Ana";

new GameObject("BepInEx_Manager").AddComponent<RepoHudPlus.Plugin>();
FrameRunner.RunSeconds(3f);

Console.WriteLine();
Console.WriteLine("Overlay texts:");
foreach (var t in UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>())
    if (t.transform.root == hud.transform && !string.IsNullOrEmpty(t.text))
        Console.WriteLine($"  {t.name}: \"{t.text}\"");
