// The start: as BepInEx does, a GameObject gets the Plugin; frames of a small stand-in scene
// (the game's HUD canvas with its haul counter, a local player in a level with two extraction
// points, valuables, a cart and the map held up) run, and the overlay's texts are printed.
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
var goal = new GameObject("Goal", typeof(RectTransform));
goal.transform.SetParent(hud.transform, false);
goal.AddComponent<GoalUI>();
goal.AddComponent<TextMeshProUGUI>().text = "$1K / $4K";

new GameObject("Level Generator").AddComponent<LevelGenerator>().Generated = true;
new GameObject("Player").AddComponent<PlayerAvatar>().playerName = "Ana";
foreach (var (haul, target) in new[] { (1000f, 4000f), (3000f, 3000f) })
{
    var ep = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
    ep.haulCurrent = haul; ep.haulGoal = target;
}
new GameObject("Stats").AddComponent<StatsManager>().runStats["currency"] = 21;
new GameObject("Cart").AddComponent<PhysGrabCart>();
foreach (var (dollars, x) in new[] { (1500f, 0f), (2000f, 10f), (345f, 20f) })
{
    var v = new GameObject("Valuable", typeof(PhysGrabObject));
    v.transform.position = new Vector3(x, 0f, 0f);
    v.AddComponent<ValuableObject>().dollarValueCurrent = dollars;
}

new GameObject("BepInEx_Manager").AddComponent<RepoHudPlus.Plugin>();
FrameRunner.RunSeconds(1f);
new GameObject("Map Tool").AddComponent<MapToolController>().Active = true;
FrameRunner.RunSeconds(2f);

Console.WriteLine();
Console.WriteLine("Overlay texts:");
foreach (var t in UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>())
    if (t.transform.root == hud.transform && t.transform.parent != hud.transform && !string.IsNullOrEmpty(t.text))
        Console.WriteLine($"  {(t.transform.parent.name == "RepoHudPlusRoot" ? "" : t.transform.parent.name + "/")}{t.name}: \"{t.text}\"");
