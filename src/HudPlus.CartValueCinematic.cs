using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RepoHudPlus;

public partial class HudPlus : MonoBehaviour
{
    // the cart value display (the same number the cart shows): big dollars + small "CART VALUE" label.
    // When the number goes DOWN (a purchase or refund) it flashes white, then turns red and
    // shakes, easing back to blue; when it goes UP, it glows a light blue and lightly shakes.
    void UpdateCartValue(float s, float k, float x, float bottom, float hBig, float hSmall, float slideX, float dt)
    {
        if (!Plugin.CartValueEnabled.Value) { HideCartValue(); return; }
        if (cvText == null || cvText.gameObject == null) BuildCartValue();

        float now = Time.unscaledTime;
        if (now >= nextCvRead)
        {
            // The value is read at most ten times a second; in between, the last reading is
            // reused.
            nextCvRead = now + 0.1f;
            try
            {
                double v = ReadCartValue();
                // compare to the previous reading (not to the tweened display): going down =
                // white flash, going up = light blue glow, same = blue
                if (v >= 0 && !double.IsNaN(cvPrev))
                {
                    // Changes of half a unit or less are ignored, so 1000 to 999.7 sets off no
                    // effect, while 1000 to 999 counts as a drop.
                    if (v < cvPrev - 0.5) cvDownAt = now;
                    else if (v > cvPrev + 0.5) cvUpAt = now;
                }
                // A failed or negative reading leaves NaN, so the first valid value after it sets
                // off no flash or glow.
                cvPrev = v >= 0 ? v : double.NaN;
                cvValue = v;
            }
            catch (Exception e)
            {
                // A negative value hides the display below until a read succeeds again.
                cvValue = -1;
                if (cvLogs < 3) { cvLogs++; Plugin.Log.LogWarning($"[CartValue] failed: {e.Message}"); }
            }
        }

        if (cvValue < 0)
        {
            Show(cvTitle.gameObject, false);
            Show(cvText.gameObject, false);
            // Cleared so the next time the value shows, it snaps to its target position instead of
            // sliding in from a stale one.
            cvXInit = false;
            cvRight = float.NaN;    // the minimap stays above the power control
            return;
        }
        Show(cvTitle.gameObject, true);
        Show(cvText.gameObject, true);

        string title = Loc.CartValue();
        if (cvTitle.text != title) { cvTitle.text = title; cvTitle.ForceMeshUpdate(); }

        // sizes from the current text
        float fsDig = 74f * s * k, fsTxt = 26f * s * k;
        string digits = MoneyDots(Math.Max(0, cvValue));
        if (digits != cvLast) { cvLast = digits; cvText.text = digits; cvText.ForceMeshUpdate(); }
        // The tolerance avoids reassigning the size over tiny float differences.
        if (Mathf.Abs(cvText.fontSize - fsDig) > 0.01f) cvText.fontSize = fsDig;
        if (Mathf.Abs(cvTitle.fontSize - fsTxt) > 0.01f) cvTitle.fontSize = fsTxt;

        float xTarget = x - slideX + mmText.preferredWidth + 52f * s * k + Plugin.CartOffsetX.Value * s;
        if (!cvXInit) { cvX = xTarget; cvXv = 0; cvXInit = true; }
        else cvX = Mathf.SmoothDamp(cvX, xTarget, ref cvXv, 0.12f, float.PositiveInfinity, dt);
        // The right edge follows whichever of the number and the label is wider.
        cvRight = cvX + Mathf.Max(cvText.preferredWidth, cvTitle.preferredWidth);

        float rx = cvX + slideX, ry = bottom + Plugin.CartOffsetY.Value * s;
        float w = 560f * s * k;
        Place(cvText.rectTransform, rx, ry - hBig, w, hBig);
        Place(cvTitle.rectTransform, rx + 4f * s, ry - hBig - hSmall + 6f * s, w, hSmall);

        // the effects state from the times of the last up/down move:
        // up = light blue glow + light shake; down = white flash, then red + shake easing
        // back to blue. A down move wins unless an up move came after it.
        float dAge = now - cvDownAt, uAge = now - cvUpAt;
        Color c = CvBlue; float dx = 0, dy = 0;
        float decayD = CvDownTime;    // how long the down effect takes to fade back to normal
        if (dAge < decayD && dAge <= uAge)
        {
            float strength = 1f - dAge / decayD;
            c = dAge < CvWhiteTime ? Color.white
                : Color.Lerp(CvBlue, MmRed, Mathf.Clamp01(strength * 1.6f));  // stays fully red for a while, then fades
            // The different x and y frequencies keep the two axes out of step; the peak offset is
            // 12 * s * k at the start, falling to 0.
            dx = Mathf.Sin(now * 80f) * 12f * s * k * strength;   // strong shake at the start,
            dy = Mathf.Sin(now * 97f + 1.3f) * 8f * s * k * strength;   // easing off while it fades
        }
        else if (uAge < CvUpTime)
        {
            float strength = 1f - uAge / CvUpTime;
            c = Color.Lerp(CvBlue, CvLight, strength);             // light blue fading back to blue
            dx = Mathf.Sin(now * 70f) * 3f * s * k * strength;    // very light shake
            dy = Mathf.Sin(now * 83f + 0.7f) * 2f * s * k * strength;
        }
        if (cvText.color != c) cvText.color = c;
        // The shake is added after Place, on top of this frame's placement.
        if (dx != 0 || dy != 0)
        {
            Vector2 ap = cvText.rectTransform.anchoredPosition;
            ap.x += dx; ap.y += dy;
            cvText.rectTransform.anchoredPosition = ap;
        }
    }

    // --- cinematic mode: hides the game's HUD canvases (client-side, no host needed).
    // Two keys: the first also turns the player's own flashlight off, the second keeps it on. ---

    /// <summary>Finds the local player's FlashlightController(s) in the scene and records their
    /// hide flag and lights; dumps the class's members once.</summary>
    void FindCinemaFlashlights()
    {
        Type FC = ReflectionUtil.GetTypeByName("FlashlightController");
        if (FC == null)
        {
            if (!flashMissingLogged) { flashMissingLogged = true; Plugin.Log.LogInfo("[Cinematic] the game's FlashlightController type was not found: the flashlight is left alone"); }
            return;
        }
        if (!flashDumped)
        {
            flashDumped = true;
            ReflectionUtil.Dump("FlashlightController", "hide", "light", "active", "state", "toggle", "player");
        }

        // The local player, to skip other players' flashlights.
        object lp = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PlayerAvatar"), "instance");

        foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(FC))
        {
            Component c = o as Component;
            if (c == null) continue;
            int id = c.GetInstanceID();
            // Already recorded flashlights are skipped, so their original state is never
            // overwritten with the hidden state set later.
            if (cinemaFlash.ContainsKey(id)) continue;

            object owner = ReflectionUtil.Get(o, "PlayerAvatar", "playerAvatar");
            // If either the owner or the local player can't be resolved, the flashlight is still
            // taken as the player's own.
            if (ReflectionUtil.Alive(owner) && ReflectionUtil.Alive(lp) && !owner.Equals(lp)) continue;   // someone else's flashlight

            FlashEntry fe = new FlashEntry { comp = c };

            // The first bool field with "hide" in its name is used as the hide flag.
            foreach (FieldInfo fi in FC.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (fi.FieldType != typeof(bool)) continue;
                if (fi.Name.IndexOf("hide", StringComparison.OrdinalIgnoreCase) < 0) continue;
                fe.hideField = fi;
                // The original flag value is kept for RestoreCinemaFlash.
                fe.hideWas = (bool)fi.GetValue(o);
                break;
            }

            // Inactive lights are included too, with their enabled state saved for restoring.
            foreach (Light l in c.GetComponentsInChildren<Light>(true))
            {
                fe.lights.Add(l);
                fe.lightsWas.Add(l.enabled);
            }

            cinemaFlash[id] = fe;
            Plugin.Log.LogInfo($"[Cinematic] flashlight off: {c.name} (hide flag: {(fe.hideField != null ? fe.hideField.Name : "none")}, {fe.lights.Count} light(s))");
        }
    }

    /// <summary>Keeps the flashlight hidden: sets its hide flag and switches its lights off every frame.</summary>
    void ApplyCinemaFlash()
    {
        cinemaFlashStale.Clear();
        foreach (KeyValuePair<int, FlashEntry> kv in cinemaFlash)
        {
            FlashEntry fe = kv.Value;
            // Destroyed components are only collected here and removed after the loop, since the
            // dictionary can't change while it is being enumerated.
            if (fe.comp == null) { cinemaFlashStale.Add(kv.Key); continue; }

            if (fe.hideField != null)
            {
                // If the flag can't be read or set, it is dropped for good, and only the lights
                // are switched off from then on.
                try { if (!(bool)fe.hideField.GetValue(fe.comp)) fe.hideField.SetValue(fe.comp, true); }
                catch { fe.hideField = null; }
            }
            for (int i = 0; i < fe.lights.Count; i++)
                if (fe.lights[i] != null && fe.lights[i].enabled) fe.lights[i].enabled = false;
        }
        foreach (int k in cinemaFlashStale) cinemaFlash.Remove(k);
    }

    void RestoreCinemaFlash()
    {
        foreach (FlashEntry fe in cinemaFlash.Values)
        {
            if (fe.comp == null) continue;
            if (fe.hideField != null) { try { fe.hideField.SetValue(fe.comp, fe.hideWas); } catch { } }
            for (int i = 0; i < fe.lights.Count; i++)
                if (fe.lights[i] != null) fe.lights[i].enabled = fe.lightsWas[i];
        }
        if (cinemaFlash.Count > 0) Plugin.Log.LogInfo("[Cinematic] flashlight back");
        // Cleared so the next activation records fresh original states.
        cinemaFlash.Clear();
    }

    // Resolves a key name from the config, once per change, both as a legacy KeyCode
    // (Input.GetKeyDown) and as a new Input System key (Keyboard.current[key]); either may fail.
    void PrepareCinemaKey(CinemaKeyState ks, string cfg)
    {
        string key = (cfg ?? "").Trim();
        // Called every frame, so the key is only parsed again when the config text changes.
        if (ks.ready && key == ks.name) return;    // already resolved for this key name

        ks.ready = true;
        ks.name = key;
        ks.newKey = null;
        ks.legacy = KeyCode.None;
        // The cached Input System properties belong to the previous key and are looked up again.
        cinemaCurrentProp = cinemaItemProp = null;
        cinemaPressedProp = null;

        // An empty name or "None" leaves both key kinds unset, so the key never fires.
        if (key.Length == 0 || key.Equals("None", StringComparison.OrdinalIgnoreCase)) return;

        // Enum.Parse throws on an unknown name, and the legacy key then stays None.
        try { ks.legacy = (KeyCode)Enum.Parse(typeof(KeyCode), key, true); }
        catch { Plugin.Log.LogWarning($"[Cinematic] unknown key '{key}' (use names like F9, P, Home)"); }

        try
        {
            // Re-resolved here rather than reused from the previous key, so a changed config value
            // really re-resolves, instead of silently reusing whatever the previous key resolved to.
            cinemaKbType = ReflectionUtil.GetTypeByName("UnityEngine.InputSystem.Keyboard");
            Type keyType = ReflectionUtil.GetTypeByName("UnityEngine.InputSystem.Key");
            if (cinemaKbType != null && keyType != null && keyType.IsEnum)
                ks.newKey = Enum.Parse(keyType, key, true);   // e.g. "F9"
        }
        catch { }
        Plugin.Log.LogInfo($"[Cinematic] key '{key}' (legacy input: {ks.legacy != KeyCode.None}, Input System: {ks.newKey != null})");
    }

    /// <summary>Polled every frame for a key going down, works under the old and the new Input System.</summary>
    bool CinemaKeyPressed(CinemaKeyState ks, string cfg)
    {
        PrepareCinemaKey(ks, cfg);
        if (ks.legacy == KeyCode.None && ks.newKey == null) return false;

        // Once marked broken, legacy input is never tried again, but the Input System path still
        // is.
        if (!ks.legacyBroken && ks.legacy != KeyCode.None)
        {
            try
            {
                Type input = ReflectionUtil.GetTypeByName("UnityEngine.Input");
                MethodInfo gd = input != null ? input.GetMethod("GetKeyDown", new[] { typeof(KeyCode) }) : null;
                if (gd == null) ks.legacyBroken = true;
                else
                {
                    object r0 = gd.Invoke(null, new object[] { ks.legacy });
                    if (r0 is bool && (bool)r0) return true;
                }
            }
            catch { ks.legacyBroken = true; }
        }

        if (!ks.newBroken && ks.newKey != null)
        {
            try
            {
                cinemaCurrentProp = cinemaKbType.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                // The keyboard's indexer, looked up for this key's enum type.
                cinemaItemProp = cinemaKbType.GetProperty("Item", new[] { ks.newKey.GetType() });
                object kb = cinemaCurrentProp != null ? cinemaCurrentProp.GetValue(null, null) : null;
                if (kb != null && cinemaItemProp != null)
                {
                    object keyCtl = cinemaItemProp.GetValue(kb, new object[] { ks.newKey });
                    if (keyCtl != null)
                    {
                        cinemaPressedProp = keyCtl.GetType().GetProperty("wasPressedThisFrame");
                        if (cinemaPressedProp != null)
                        {
                            object r1 = cinemaPressedProp.GetValue(keyCtl, null);
                            if (r1 is bool && (bool)r1) return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ks.newBroken = true;
                Plugin.Log.LogWarning($"[Cinematic] reading the key through the Input System failed: {e.Message}");
            }
        }
        return false;
    }

    /// <summary>Finds the canvases to hide: the one this HUD sits on and every root canvas with "HUD" in its name.</summary>
    void FindCinemaCanvases()
    {
        // The HUD's own canvas is hidden even if its name has no "HUD".
        if (root != null) AddCinemaCanvas(root.GetComponentInParent<Canvas>(true));
        foreach (Canvas c in FindObjectsOfType<Canvas>())
        {
            if (c == null || !c.isRootCanvas) continue;
            if (c.gameObject.name.IndexOf("HUD", StringComparison.OrdinalIgnoreCase) < 0) continue;
            AddCinemaCanvas(c);
        }
    }

    void AddCinemaCanvas(Canvas c)
    {
        if (c == null) return;
        // Entries are always keyed by the root canvas, so a nested canvas and its root never give
        // two entries.
        c = c.rootCanvas;
        int id = c.GetInstanceID();
        if (cinemaEntries.ContainsKey(id)) return;
        CanvasGroup g = c.GetComponent<CanvasGroup>();
        bool added = false;
        // A CanvasGroup is only added when missing, and RestoreCinema destroys only one added
        // here.
        if (g == null) { g = c.gameObject.AddComponent<CanvasGroup>(); added = true; }
        // The enabled state and alpha are recorded once, on first sight, and put back by
        // RestoreCinema.
        cinemaEntries[id] = new CinemaEntry { canvas = c, group = g, wasEnabled = c.enabled, addedGroup = added, wasAlpha = g.alpha };
        Plugin.Log.LogInfo($"[Cinematic] hiding canvas {c.gameObject.name} ({c.renderMode})");
    }

    void RestoreCinema()
    {
        foreach (CinemaEntry e in cinemaEntries.Values)
        {
            if (e.canvas != null) e.canvas.enabled = e.wasEnabled;
            if (e.group != null)
            {
                e.group.alpha = e.wasAlpha;
                if (e.addedGroup) Destroy(e.group);
            }
        }
        cinemaEntries.Clear();
    }

    // --- cinematic mode toggle: the first key = HUD hidden and flashlight off, the second
    // key = HUD hidden but the player's own flashlight stays on. Pressing the active mode's
    // key again goes back to normal.
    void UpdateCinematic()
    {
        // The second key is only polled when the first wasn't pressed, so if both go down in the
        // same frame, the first wins.
        int press = CinemaKeyPressed(cinemaKey1, Plugin.CinemaKey.Value) ? 1
                  : (CinemaKeyPressed(cinemaKey2, Plugin.CinemaKeepLightKey.Value) ? 2 : 0);
        // Presses while a menu is open are ignored.
        if (press != 0 && !IsMenuOpen())
        {
            cinemaMode = (cinemaMode == press) ? 0 : press;     // pressing the same key turns it off
            cinema = cinemaMode != 0;
            // Forces a canvas search on this frame.
            nextCinemaFind = 0;
            Plugin.Log.LogInfo($"[Cinematic] {(cinemaMode == 0 ? "off: HUD back" : (cinemaMode == 1 ? "on: HUD hidden, flashlight off" : "on: HUD hidden, flashlight stays on"))}");
            if (cinemaMode == 0) { RestoreCinema(); RestoreCinemaFlash(); }
            else if (cinemaMode == 1) nextFlashFind = 0;        // start hiding the flashlight right away
            else RestoreCinemaFlash();                          // keep on: put back one from a previous mode
        }
        if (!cinema) return;

        // Canvases are searched again every 0.25 s, so ones created later are hidden as well.
        if (Time.unscaledTime >= nextCinemaFind)
        {
            nextCinemaFind = Time.unscaledTime + 0.25f;
            FindCinemaCanvases();
        }
        if (cinemaMode == 1 && Time.unscaledTime >= nextFlashFind)
        {
            nextFlashFind = Time.unscaledTime + 0.5f;
            try { FindCinemaFlashlights(); }
            catch (Exception e) { Plugin.Log.LogWarning($"[Cinematic] flashlight search failed: {e.Message}"); }
        }
        // Applied every frame, so a light switched back on goes off again on the next frame.
        if (cinemaMode == 1) ApplyCinemaFlash();

        cinemaStale.Clear();
        foreach (KeyValuePair<int, CinemaEntry> kv in cinemaEntries)
        {
            CinemaEntry e = kv.Value;
            if (e.canvas == null) { cinemaStale.Add(kv.Key); continue; }
            // Alpha and enabled are both forced each frame, so a change made to either elsewhere
            // is undone.
            if (e.group != null && e.group.alpha != 0f) e.group.alpha = 0f;
            if (e.canvas.enabled) e.canvas.enabled = false;
        }
        // Canvases that were destroyed are dropped after the loop.
        foreach (int k in cinemaStale) cinemaEntries.Remove(k);
    }

    void ResetHeart()
    {
        heartStage = 0; heartSpriteIdx = -1;
        heartDead = false; heartBreakT = 99f; heartDist = float.MaxValue;
        heartPrevFade = 0f; nextEnemyScan = 0f;
    }
}
