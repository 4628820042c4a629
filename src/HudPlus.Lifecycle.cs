/*
 * Drives the HUD's per-frame lifecycle: Update runs a set of scans every frame, then twice a
 * second re-detects shop and level state through reflection on game types, prunes state for
 * extraction points that are gone, logs one-time reflection dumps, and moves the HUD root from the
 * fallback canvas onto a game HUD canvas once one appears. The moon notice works in two layers:
 * ScanMoonTexts reads visible game texts every 0.25s and changes state only through SetMoonState,
 * while UpdateMoon animates from that state each frame. Awake hooks scene loads to clear per-scene
 * caches. ResolveFont picks a TMP font and applies it to every tracked label.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        /// <summary>
        /// Classifies visible game texts into moon states: 1 judging, 2 approved, 3 rejected or
        /// interrupted, with 0 as idle.
        /// </summary>
        void ScanMoonTexts(float now)
        {
            // Scheduled before the try, so a scan that throws still waits 0.25s rather than
            // retrying every frame.
            nextMoonScan = now + 0.25f;
            bool sawJudge = false, sawGood = false, sawBad = false;
            try
            {
                foreach (TMP_Text t in FindObjectsOfType<TMP_Text>())
                {
                    if (t == null || !t.gameObject.activeInHierarchy) continue;
                    // Skips the mod's own labels under root so they can't trigger a match.
                    if (root != null && t.transform.IsChildOf(root)) continue;
                    string txt = t.GetParsedText();
                    // Only short texts, up to 80 characters, are considered.
                    if (string.IsNullOrEmpty(txt) || txt.Length > 80) continue;
                    string norm = txt.Trim().ToUpperInvariant();
                    if (!MoonKey.IsMatch(norm)) continue;
                    // Add returns false for a repeated text, so each distinct normalized text is
                    // logged once, within a cap of 25 log lines that the failure warning below
                    // also uses.
                    if (moonLogs < 25 && moonTextsLogged.Add(norm))
                    {
                        moonLogs++;
                        Plugin.Log.LogInfo("[Moon] game text: \"" + txt.Trim() + "\" (" + PathOf(t.transform) + ")");
                    }
                    // Checked in this order, so a text matching both the bad and judge patterns
                    // counts as bad.
                    if (MoonBad.IsMatch(norm)) sawBad = true;
                    else if (MoonJudge.IsMatch(norm)) sawJudge = true;
                    else if (MoonGood.IsMatch(norm)) sawGood = true;
                }
            }
            catch (Exception e)
            {
                if (moonLogs < 25) { moonLogs++; Plugin.Log.LogWarning("[Moon] text scan failed: " + e.Message); }
                // A failed scan leaves the moon state unchanged for this pass.
                return;
            }

            // If one pass sees both verdicts, approval wins.
            if (sawGood) { SetMoonState(2, now); return; }
            if (sawBad) { SetMoonState(3, now); return; }

            if (sawJudge)
            {
                // Judging starts only from idle; during a verdict, judging text is ignored. After
                // the switch moonState is 1, so the next line also stamps the seen time in the
                // same pass.
                if (moonState == 0) { SetMoonState(1, now); moonJudgeSince = now; }
                if (moonState == 1) moonJudgeSeenAt = now;
            }
            else if (moonState == 1)
            {
                // The text stopped while the moon was judging, with neither verdict: treat
                // it as interrupted. After a long judging phase the wait is shorter.
                float wait = moonJudgeSeenAt - moonJudgeSince > 5f ? 1.2f : 10f;
                // Example: judging seen from 10s to 17s lasted over 5s, so wait is 1.2s and state
                // 3 is set once now passes 18.2s; judging from 10s to 12s waits 10s instead.
                if (now - moonJudgeSeenAt > wait) SetMoonState(3, now);
            }
        }

        /// <summary>
        /// Single entry point for state changes; repeating the current state does nothing, so the
        /// state timestamp is not reset.
        /// </summary>
        void SetMoonState(int st, float now)
        {

            if (moonState == st) return;
            // A verdict isn't switched to another verdict within 1.5s.
            if (moonState >= 2 && st >= 2 && now - moonStateAt < 1.5f) return;
            Plugin.Log.LogInfo("[Moon] " + (st == 2 ? "approved" : st == 1 ? "judging" : "not approved / interrupted"));
            // Coming from idle or a verdict, alpha drops to zero so the new state fades in from
            // scratch; going from judging to a verdict keeps the current alpha.
            if (moonState == 0 || moonState >= 2) moonAlpha = Mathf.Min(moonAlpha, 0f);
            moonState = st;
            // moonStateAt drives the verdict guard above, verdict expiry, and the appear, shake
            // and fade timing in UpdateMoon.
            moonStateAt = now;
        }

        /// <summary>
        /// Per-frame animation of the moon widget; W is the screen width and s the UI scale used
        /// for positions and sizes.
        /// </summary>
        void UpdateMoon(float W, float H, float s)
        {
            float now = Time.unscaledTime;
            // When disabled, outside a level, or in the shop, the state resets to idle and the
            // widget hides.
            if (!Plugin.MoonNoticeEnabled.Value || !inLevel || inShop)
            {
                if (moonState != 0) { moonState = 0; moonAlpha = 0f; }
                if (moonRt != null) Show(moonRt.gameObject, false);
                return;
            }
            if (now >= nextMoonScan) ScanMoonTexts(now);
            // Rebuilt lazily if the widget was never built or was destroyed.
            if (moonRt == null || moonRt.gameObject == null) BuildMoon();
            // The verdict is gone once its mark time and fade-out have passed.
            if (moonState >= 2 && now - moonStateAt > 3.65f) moonState = 0;

            // Delta capped at 0.05s so a frame hitch can't jump the fade.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // Target alpha is 1 while judging, or while a verdict is younger than MoonMarkTime;
            // otherwise 0.
            float target = moonState == 0 ? 0f
                : (moonState >= 2 && now - moonStateAt > MoonMarkTime) ? 0f : 1f;
            // Fast fade in (~0.22s) / slow fade out (~0.45s).
            moonAlpha = Mathf.MoveTowards(moonAlpha, target, dt / (target > moonAlpha ? 0.22f : MoonFadeTime));

            // Near-transparent counts as hidden, so the widget is switched off instead of drawn
            // invisibly.
            bool vis = moonAlpha > 0.003f;
            Show(moonRt.gameObject, vis);
            if (!vis) return;

            // Example: with s = 1, scale 1 and zero offsets, the moon is 200 px square, 248 px in
            // from the right edge (1672 on a 1920-wide screen) and 237 px on the y axis.
            float size = 200f * s * Plugin.MoonScale.Value;
            float px = W - 248f * s + Plugin.MoonOffsetX.Value * s;
            float py = 237f * s + Plugin.MoonOffsetY.Value * s;
            float age = now - moonStateAt;

            // appear runs its easing from 0 to 1 over the first 0.3s of the current state.
            float appear = EaseOutBack(Mathf.Clamp01(age / 0.3f));
            // Gentle pulse while judging; a short shake when interrupted or rejected.
            float judgeLift = moonState == 1 ? 1f + 0.025f * Mathf.Sin(now * 3.2f) : 1f;
            // Shake applies only to state 3: a 9*s px sine wobble decaying linearly to zero over
            // 0.45s, so at 0.225s its amplitude is 4.5*s.
            float shake = moonState == 3 && age < 0.45f ? Mathf.Sin(age * 70f) * 9f * s * (1f - age / 0.45f) : 0f;

            Place(moonRt, px + shake, py, size, size);
            // Only judging animates scale, growing from 0.6 to 1 as appear rises, times the 2.5%
            // pulse; other states stay at 1.
            moonRt.localScale = Vector3.one * (moonState == 1 ? Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(appear)) * judgeLift : 1f);

            // Dim the moon while a verdict mark is shown.
            bool approved = moonState >= 2;
            moonImg.color = new Color(1f, 1f, 1f, moonAlpha * (approved ? 0.55f : 1f));
            // The mark child shows for both verdicts, states 2 and 3.
            Show(moonMarkRt.gameObject, approved);
            if (approved)
            {
                // The sprite is assigned only when it differs: a check for state 2, a cross for
                // state 3.
                if (moonMarkImg.sprite != (moonState == 2 ? checkSprite : crossSprite))
                    moonMarkImg.sprite = moonState == 2 ? checkSprite : crossSprite;
                // The mark sits at half the moon's size on each axis and is 0.9 of its size,
                // scaled in by appear.
                Place(moonMarkRt, size * 0.5f, size * 0.5f, size * 0.9f, size * 0.9f);
                moonMarkRt.localScale = Vector3.one * Mathf.Max(0f, appear);
                moonMarkImg.color = new Color(1f, 1f, 1f, moonAlpha);
            }
        }

        static Color ColorFromRgb255(int r, int g, int b)
        {
            // Maps 0–255 channels to 0–1. For example, ColorFromRgb255(255, 51, 0) gives (1, 0.2, 0).
            return new Color(r / 255f, g / 255f, b / 255f);
        }

        /// <summary>
        /// Thresholds are exclusive lower bounds: 51 and up is full, 36–50 mid, 11–35 critical,
        /// 2–10 dark, and 1 or less (including 0 and negatives) darkest.
        /// </summary>
        static Color BatteryColor(int pct)
        {
            if (pct > 50) return HpFillFull;
            if (pct > 35) return HpFillMid;
            if (pct > 10) return HpFillCrit;
            if (pct > 1) return BatDark;
            return BatDarker;
        }

        /// <summary>
        /// Case-insensitive substring test; null or empty names are not shops.
        /// </summary>
        static bool IsShopName(string n)
        {
            return !string.IsNullOrEmpty(n) && n.IndexOf("shop", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A level requires a live PlayerAvatar.instance first; then the game's RunIsLevel answers,
        /// or the extraction-counter flag if that method is missing, throws or returns a non-bool.
        /// </summary>
        bool DetectLevel()
        {
            if (!ReflectionUtil.Alive(ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PlayerAvatar"), new[] { "instance" }))) return false;
            try
            {
                if (!runIsLevelSearched)
                {
                    // The flag is set before the lookup, so a failed lookup is not repeated; the
                    // result is logged once.
                    runIsLevelSearched = true;
                    var sf = ReflectionUtil.GetTypeByName("SemiFunc");
                    runIsLevel = sf?.GetMethod("RunIsLevel",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                    Plugin.Log.LogInfo("[Level] SemiFunc.RunIsLevel " + (runIsLevel != null ? "found" : "NOT found (falling back to the extraction counter)"));
                }
                if (runIsLevel != null && runIsLevel.Invoke(null, null) is bool b) return b;
            }
            catch { }
            // Fallback: the extraction counter being found means a level is up.
            return counterFound;
        }

        // RunIsLevel says a run level is going; LevelGenerator.Instance.Generated says the
        // map is actually up.
        bool LevelReady()
        {
            try
            {
                var lgType = ReflectionUtil.GetTypeByName("LevelGenerator");
                var lg = lgType != null ? ReflectionUtil.Get(lgType, "Instance", "instance") : null;
                // If the generator or its Generated field can't be read as a bool, control reaches
                // the final return and readiness defaults to true.
                if (ReflectionUtil.Alive(lg) && ReflectionUtil.Get(lg, "Generated") is bool gen)
                {
                    // Logged once per component, on the first successful read.
                    if (!levelGenLogged) { levelGenLogged = true; Plugin.Log.LogInfo("[Level] LevelGenerator.Generated found (now " + gen + ")"); }
                    return gen;
                }
            }
            catch { }
            return true; // unknown: trust RunIsLevel alone
        }

        /// <summary>
        /// Shop if the game's RunIsShop says so or the scene name contains "shop"; a change from
        /// the current inShop is logged.
        /// </summary>
        bool DetectShop()
        {
            bool gameSays = false;
            try
            {
                if (!runIsShopSearched)
                {
                    runIsShopSearched = true;
                    var sf = ReflectionUtil.GetTypeByName("SemiFunc");
                    runIsShop = sf?.GetMethod("RunIsShop",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                }
                if (runIsShop != null && runIsShop.Invoke(null, null) is bool b) gameSays = b;
            }
            catch { }
            // Either source is enough; a throwing reflection call leaves gameSays false, so only
            // the scene name decides.
            bool shop = gameSays || IsShopName(SceneManager.GetActiveScene().name);
            if (shop != inShop)
                Plugin.Log.LogInfo("In shop: " + shop + " (scene=" + SceneManager.GetActiveScene().name + ", game=" + gameSays + ")");
            return shop;
        }

        /// <summary>
        /// Registers a scene-load handler that clears per-scene caches and labels so nothing from
        /// the previous scene carries over.
        /// </summary>
        void Awake()
        {
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                // Seeded from the scene name at once; DetectShop refines it on the next
                // half-second pass.
                inShop = IsShopName(scene.name);
                lastSpectating = false;
                headMax = 0f; gunItems.Clear(); inArena = false; lobbyNameCache = null; DestroyLobbyInfo(); hostTargets.Clear(); nameLabels.Clear();
                ClearShopLabels(); deathOrder.Clear(); rankByName.Clear(); ClearRankLabels(); ResetExtras();
                // Clearing counterFound and nextCounterScan forces a counter rescan on the next
                // Update, and makes DetectLevel's fallback report no level until the counter is
                // found again.
                canvasesLogged = false; counterFound = false; counterTexts.Clear(); nextCounterScan = 0f;
                liveSeenAt = -99f; levelLoadedAt = Time.unscaledTime;
                // Token objects are destroyed before the rows are cleared so none remain in the
                // scene.
                extract.Clear(); cosBoxes.Clear(); cosLastCount = -1; foreach (var row in tokRows) foreach (var tk in row.list) DestroyToken(tk); tokRows.Clear(); testTokens.Clear(); testStep = 0;
            };
        }

        /// <summary>
        /// Per-frame scans run first; level, shop and canvas checks below are throttled to every
        /// 0.5s.
        /// </summary>
        void Update()
        {
            Loc.EnsureFont(fontAsset);
            if (invDirty) { invDirty = false; ScanSpectatedInventory(); }
            ScanGuns();
            ScanRanking();
            ScanShopEstimate();
            AnimateShopLabels();
            ScanTokenSelect();
            ScanHost();
            ScanLobbyInfo();
            ScanServerList();
            ScanLobbyButton();
            ScanPlayerChanges();
            ResolveFont();
            bool needTextScan = false;
            // A destroyed cached counter text compares equal to null in Unity, which forces an
            // immediate rescan instead of waiting for the timer.
            for (int m = 0; m < counterTexts.Count; m++) if (counterTexts[m] == null) { needTextScan = true; break; }
            if (needTextScan || Time.unscaledTime >= nextCounterScan) ScanCounterTexts();

            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 0.5f;

            inShop = DetectShop();
            // In a level only when a run level is reported and the map has finished generating.
            bool lvl = DetectLevel() && LevelReady();
            if (lvl != inLevel)
            {
                inLevel = lvl;
                Plugin.Log.LogInfo("In level: " + lvl);
            }

            ScanSpectatedInventory();

            var epType = ReflectionUtil.GetTypeByName("ExtractionPoint");
            if (epType != null)
            {
                // Refreshes the extraction points, then drops extract entries whose instance id is
                // no longer present.
                extractionPoints = FindObjectsOfType(epType);
                // FindObjectsOfType makes no ordering promise: sort by instance id.
                Array.Sort(extractionPoints, (a, b) =>
                    (a == null ? 0 : a.GetInstanceID()).CompareTo(b == null ? 0 : b.GetInstanceID()));
                aliveIds.Clear();
                for (int i = 0; i < extractionPoints.Length; i++)
                    if (extractionPoints[i] != null) aliveIds.Add(extractionPoints[i].GetInstanceID());
                // Stale ids are gathered first because removing from a dictionary while
                // enumerating its keys throws.
                staleIds.Clear();
                foreach (var id in extract.Keys) if (!aliveIds.Contains(id)) staleIds.Add(id);
                foreach (var id in staleIds) extract.Remove(id);
            }

            // One-time diagnostic dump, done once the game's PlayerAvatar type can be resolved.
            if (!dumped && ReflectionUtil.GetTypeByName("PlayerAvatar") != null)
            {
                dumped = true;
                ReflectionUtil.Dump("PlayerAvatar", "energy", "stamina", "sprint", "battery", "dead", "disabled", "health", "state", "spectat");
                ReflectionUtil.Dump("PlayerHealth", "energy", "stamina", "sprint", "battery", "dead", "disabled", "health", "state", "spectat");
                ReflectionUtil.Dump("SpectateCamera", "energy", "stamina", "sprint", "battery", "dead", "disabled", "health", "state", "spectat");
                ReflectionUtil.Dump("MenuManager", "menu", "page", "current");
                try
                {
                    var asm = ReflectionUtil.GetTypeByName("PlayerAvatar")?.Assembly;
                    if (asm != null)
                    {
                        var hits = new List<string>();
                        // The break adds each type at most once even if several words match; a
                        // failing GetTypes is caught by the warning below.
                        foreach (var t in asm.GetTypes())
                            foreach (var w in new[] { "Gun", "Bullet", "Ammo", "Weapon", "Shotgun", "Pistol" })
                                if (t.Name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) { hits.Add(t.Name); break; }
                        Plugin.Log.LogInfo("[Dump] Gun-related types: " + string.Join(" | ", hits));
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Dump] gun types failed: " + e.Message); }
                ReflectionUtil.Dump("ItemGun", "bullet", "ammo", "battery", "shoot", "fire", "number", "cooldown", "reload", "charge");
                ReflectionUtil.Dump("ItemBattery", "bullet", "ammo", "battery", "shoot", "fire", "number", "cooldown", "reload", "charge");
                ReflectionUtil.Dump("ItemEquippable", "equip", "owner", "slot", "spot", "player");
                ReflectionUtil.Dump("PhysGrabber", "grab", "instance", "local", "avatar");
                ReflectionUtil.Dump("ItemAttributes", "icon", "item", "name");
                ReflectionUtil.Dump("Item", "icon", "name", "sprite");
                ReflectionUtil.Dump("PlayerAvatar", "photon", "grabber", "view");
                ReflectionUtil.Dump("PhysGrabObject", "grab", "player");
                ReflectionUtil.Dump("Map", "active", "instance");
                ReflectionUtil.Dump("MapToolController", "active", "instance");
                ReflectionUtil.Dump("ItemGun", "state", "reload");
            }

            // Fallback own-canvas is live; if a real HUD canvas turned up since, attach to it.
            if (usingOwnCanvas && root != null)
            {
                int layer;
                var hud = FindHudCanvas(out layer);
                // With no game HUD canvas yet, the fallback canvas is kept pointed at the current
                // main camera.
                if (hud != null) AttachRootTo(hud, layer); else RefreshOwnCanvasCamera();
            }
        }

        /// <summary>
        /// Retries every 3s of scaled game time until a font is set. A configured name wins by
        /// substring; otherwise a font from a text on the HUD canvas's root, else the first font
        /// seen outside the mod's root.
        /// </summary>
        void ResolveFont()
        {
            if (fontAsset != null || Time.time < nextFontTry) return;
            nextFontTry = Time.time + 3f;
            try
            {
                if (!fontsLogged)
                {
                    fontsLogged = true;
                    var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                    var names = new List<string>();
                    foreach (var f in fonts) names.Add(f.name);
                    Plugin.Log.LogInfo("TMP fonts found: " + string.Join(" | ", names));
                }
                string want = Plugin.FontName.Value;
                if (!string.IsNullOrEmpty(want))
                {
                    var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                    for (int i = 0; i < fonts.Length; i++)
                    {
                        if (fonts[i].name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            SetFont(fonts[i]);
                            return;
                        }
                    }
                    // A configured name with no match skips the fallback entirely; the search
                    // repeats on the next retry.
                    return;
                }
                TMP_FontAsset fallback = null;
                var texts = FindObjectsOfType<TMP_Text>();
                for (int i = 0; i < texts.Length; i++)
                {
                    var t = texts[i];
                    if (t == null || t.font == null) continue;
                    if (root != null && t.transform.IsChildOf(root)) continue;
                    if (fallback == null) fallback = t.font;
                    if (hudCanvas != null && t.canvas != null && t.canvas.rootCanvas == hudCanvas.rootCanvas)
                    {
                        SetFont(t.font);
                        return;
                    }
                }
                if (fallback != null) SetFont(fallback);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not resolve font: " + e.Message);
            }
        }

        /// <summary>
        /// Applies the font to every tracked label, skipping destroyed ones; labels made later must
        /// read fontAsset themselves.
        /// </summary>
        void SetFont(TMP_FontAsset f)
        {
            fontAsset = f;
            Plugin.Log.LogInfo("Using TMP font: " + f.name);
            foreach (var t in allTexts)
            {
                if (t != null) t.font = f;
            }
        }

        static string Describe(Canvas c)
        {
            var cam = c.worldCamera;
            return c.name + " [" + c.renderMode + ", order " + c.sortingOrder
                + ", layer " + LayerMask.LayerToName(c.gameObject.layer)
                + (cam != null ? ", camera " + cam.name : "") + "]";
        }

        /// <summary>
        /// Includes inactive children and the root itself, since GetComponentsInChildren returns
        /// the caller's own Transform.
        /// </summary>
        static void SetLayerDeep(Transform t, int layer)
        {
            foreach (var child in t.GetComponentsInChildren<Transform>(true))
                child.gameObject.layer = layer;
        }

        /// <summary>
        /// Picks a HUD canvas by priority: a root canvas matching the configured name, then the
        /// root canvas above a game HUD component, then a non-world-space root canvas whose name
        /// contains "HUD". layer is -1 when nothing is found.
        /// </summary>
        Canvas FindHudCanvas(out int layer)
        {
            layer = -1;
            string want = Plugin.HudCanvasName.Value;
            Canvas named = null;   // config HudCanvasName match
            Canvas nameHit = null; // a root canvas whose GameObject name says HUD
            // After the canvas list has been logged once, seen is null and the listing is skipped.
            List<string> seen = canvasesLogged ? null : new List<string>();
            var canvases = FindObjectsOfType<Canvas>();
            for (int i = 0; i < canvases.Length; i++)
            {
                var c = canvases[i];
                if (c == null || !c.isRootCanvas) continue;
                if (c.gameObject.name == OwnCanvasName) continue;
                if (seen != null) seen.Add(Describe(c));
                if (named == null && !string.IsNullOrEmpty(want)
                    && c.gameObject.name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
                    named = c;
                if (nameHit == null && c.renderMode != RenderMode.WorldSpace
                    && c.gameObject.name.IndexOf("HUD", StringComparison.OrdinalIgnoreCase) >= 0)
                    nameHit = c;
            }
            if (seen != null && seen.Count > 0)
            {
                canvasesLogged = true;
                Plugin.Log.LogInfo("Canvases found: " + string.Join(" | ", seen));
            }

            if (named != null) { hudSource = "config HudCanvasName"; layer = named.gameObject.layer; return named; }

            // Game's own HUD classes: the HUD canvas is the root canvas they live under,
            // never our own canvas.
            string[] seekNames = HudTypeNames;
            for (int i = 0; i < seekNames.Length; i++)
            {
                var type = ReflectionUtil.GetTypeByName(seekNames[i]);
                // Skips names that don't resolve or aren't Component types, since the result is
                // used as a Component.
                if (type == null || !typeof(Component).IsAssignableFrom(type)) continue; // not a component type
                var obj = FindObjectOfType(type) as Component;
                if (obj == null) continue;
                var cc = obj.GetComponentInParent<Canvas>();
                if (cc == null) continue;
                cc = cc.rootCanvas;
                if (cc == null || cc.gameObject.name == OwnCanvasName) continue;
                hudSource = "game type " + seekNames[i];
                // The layer is taken from the game HUD object itself, not from its canvas.
                layer = obj.gameObject.layer;
                return cc;
            }

            if (nameHit != null) { hudSource = "canvas name"; layer = nameHit.gameObject.layer; return nameHit; }
            return null;
        }

        /// <summary>
        /// Puts the fallback canvas in screen-space-camera mode on Camera.main so camera
        /// post-processing reaches it, unlike overlay mode.
        /// </summary>
        void RefreshOwnCanvasCamera()
        {
            if (!usingOwnCanvas || hudCanvas == null) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            // Returns early when already set up, so the switch and log happen only when the camera
            // changes.
            if (hudCanvas.renderMode == RenderMode.ScreenSpaceCamera && hudCanvas.worldCamera == cam) return;
            hudCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            hudCanvas.worldCamera = cam;
            // Example: a near plane of 0.3 gives max(0.4, 1) = 1, keeping the plane past the near
            // clip.
            hudCanvas.planeDistance = Mathf.Max(cam.nearClipPlane + 0.1f, 1f);
            hudCanvas.sortingOrder = 100;
            Plugin.Log.LogInfo("Fallback canvas now renders through camera: " + cam.name);
        }

        /// <summary>
        /// Reparents the HUD root to stretch over the whole game canvas, adopts its layer, draws
        /// after its siblings, and destroys the fallback canvas.
        /// </summary>
        void AttachRootTo(Canvas c, int layer)
        {
            root.SetParent(c.transform, false);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            root.localScale = Vector3.one;
            // A negative layer means the finder had none, so the canvas's own layer is used.
            SetLayerDeep(root, layer >= 0 ? layer : c.gameObject.layer);
            root.SetAsLastSibling();
            hudCanvas = c;
            usingOwnCanvas = false;
            if (ownCanvasGo != null)
            {
                Destroy(ownCanvasGo);
                ownCanvasGo = null;
            }
            LogHudCanvas(c);
        }

        /// <summary>
        /// Logs the chosen canvas and up to 10 distinct material/shader pairs from the game's
        /// graphics, excluding the mod's own, and warns when the canvas is overlay mode.
        /// </summary>
        void LogHudCanvas(Canvas c)
        {
            try
            {
                var mats = new HashSet<string>();
                var graphics = c.GetComponentsInChildren<Graphic>(true);
                for (int i = 0; i < graphics.Length; i++)
                {
                    var g = graphics[i];
                    if (g == null) continue;
                    if (root != null && g.transform.IsChildOf(root)) continue;
                    var m = g.material;
                    if (m != null) mats.Add(m.name + "/" + (m.shader != null ? m.shader.name : "?"));
                    if (mats.Count >= 10) break;
                }
                Plugin.Log.LogInfo("Attached to game HUD canvas via " + hudSource + ": "
                    + Describe(c) + " | game HUD materials: " + string.Join(", ", mats));
                if (c.renderMode == RenderMode.ScreenSpaceOverlay)
                    Plugin.Log.LogWarning("This canvas is ScreenSpaceOverlay, which the post-processing can never affect. "
                        + "If the game's HUD does get the effects, set General/HudCanvasName to the canvas that really draws it.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not describe HUD canvas: " + e.Message);
            }
        }
    }
}
