/*
 * Adds a return-to-lobby entry to the game's pause menu and carries out the level change when it
 * is confirmed. ScanLobbyButton runs repeatedly: it finds the active MenuPageEsc through
 * reflection and clones its MAIN MENU button. It strips and silences the clone, wires it to
 * OnLobbyClick, sizes it and places it below MAIN MENU. It then keeps the clone's caption and tint
 * in step with the CTRL and SHIFT keys. OnLobbyClick needs two clicks within the confirm window,
 * then optionally resets the run, closes the menu and calls RunManager.ChangeLevel. Separately,
 * InstallSuicideHooks patches self-destruct-like game methods with Harmony prefixes that stamp or
 * log each call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        /// <summary>
        /// Builds the button on demand and keeps it in sync; the lb* fields hold its state between
        /// calls, so every early return leaves it ready for the next call.
        /// </summary>
        private void ScanLobbyButton()
        {
            try
            {
                float now = Time.unscaledTime;
                // Once the extra button is there, it is recoloured and its text kept up to date every frame.
                if (lbBtn != null && lbText != null)
                {
                    if (!lbColSaved)
                    {
                        // The label's colour is captured once, so that it can be restored whenever
                        // no modifier key is held.
                        lbBaseCol = lbText.color;
                        lbColSaved = true;
                    }
                    bool ctrl = CtrlHeld();
                    // CTRL takes precedence over SHIFT, so holding both gives the arena mode and
                    // never the reset mode.
                    bool shift = !ctrl && ShiftHeld();
                    bool tinted = ctrl || shift;
                    bool hover = tinted && LbHovered();
                    Color col = ctrl ? LbArenaCol : LbResetCol;
                    if (hover) col = Color.Lerp(col, Color.white, 0.25f);
                    // lbConfirmUntil is set by the first click in OnLobbyClick; while the current
                    // time is below it, the caption shows the confirmation text instead of the
                    // lobby text.
                    bool confirm = Time.unscaledTime < lbConfirmUntil;
                    string caption = confirm ? sureTxt[Loc.Idx()] : lobbyTxt[Loc.Idx()];
                    // The colour is wrapped in a rich-text tag as well as being set on
                    // lbText.color, which is why richText is forced on below.
                    string shown = tinted ? "<color=#" + ColorUtility.ToHtmlStringRGB(col) + ">" + caption + "</color>" : caption;
                    // The confirmation caption can differ in length from the normal one, so the
                    // width is refitted only when the confirm state flips, not every frame.
                    if (confirm != lbFitConfirm)
                    {
                        lbFitConfirm = confirm;
                        lbText.text = shown;
                        LbFitWidth();
                    }
                    // The mode is 2 for CTRL, 1 for SHIFT and 0 for neither; it is used only to
                    // log a colour change once per mode switch.
                    int mode = ctrl ? 2 : shift ? 1 : 0;
                    if (lbText.text != shown)
                    {
                        lbText.text = shown;
                        if (mode != lbModeLogged)
                        {
                            lbModeLogged = mode;
                            Plugin.Log.LogInfo("[Lobby] text colour: " + (ctrl ? "orange (CTRL, arena)" : shift ? "red (SHIFT, reset)" : "normal"));
                        }
                    }
                    lbText.richText = true;
                    lbText.color = tinted ? col : lbBaseCol;
                }
                // Everything below runs at most once per scan interval: every 0.05 s while the
                // button is still being built, and every 0.3 s once it exists.
                if (now < nextLbScan) return;
                nextLbScan = now + (lbBtn != null ? 0.3f : 0.05f);
                Type menuPageEsc = ReflectionUtil.GetTypeByName("MenuPageEsc");
                if (menuPageEsc == null)
                {
                    // If the MenuPageEsc type cannot be resolved, the scan backs off to once per
                    // second.
                    nextLbScan = now + 1f;
                    return;
                }
                Component pageEsc = FindObjectOfType(menuPageEsc) as Component;
                if (pageEsc == null || !pageEsc.gameObject.activeInHierarchy)
                {
                    // When the pause page is closed or missing, all button state is cleared, so
                    // the next time the page opens a fresh copy is searched for and built.
                    lbBtn = null;
                    lbText = null;
                    lbColSaved = false;
                    lbConfirmUntil = 0f;
                    lbFitConfirm = false;
                    lbPageSince = 0f;
                    nextLbScan = now + 0.15f;
                    return;
                }
                // Records when the page was first seen open; the MODS wait below measures from
                // this time.
                if (lbPageSince <= 0f) lbPageSince = now;
                if (lbBtn != null)
                {
                    // An existing button is only shown or hidden according to LobbyAllowed on each
                    // scan; it is never rebuilt here.
                    lbBtn.SetActive(LobbyAllowed());
                    return;
                }
                if (!LobbyAllowed()) return;

                Type menuButtonType = ReflectionUtil.GetTypeByName("MenuButton");
                List<Transform> buttons = new List<Transform>();
                if (menuButtonType != null)
                {
                    foreach (Component mb in pageEsc.GetComponentsInChildren(menuButtonType, false))
                    {
                        // The mod's own copies are excluded by object name, so that a clone is
                        // never mistaken for the real MAIN MENU button.
                        if (mb != null && mb.gameObject.name != "RepoHudPlusLobby" && mb.gameObject.name != "RepoHudPlusRefresh")
                            buttons.Add(mb.transform);
                    }
                }
                if (buttons.Count == 0) return;

                Transform mainMenu = null;
                Transform mods = null;
                List<string> names = new List<string>();
                foreach (Transform bt in buttons)
                {
                    TMP_Text label = bt.GetComponentInChildren<TMP_Text>(true);
                    // GetParsedText drops rich-text tags, and the upper-casing lets the MAIN MENU
                    // pattern and the "MODS" comparison ignore case and colour markup.
                    string txt = label != null ? label.GetParsedText().Trim().ToUpperInvariant() : "";
                    names.Add(bt.name + " '" + txt + "'");
                    // Only the first button that matches is kept for each role.
                    if (mainMenu == null && MainMenuTxt.IsMatch(txt)) mainMenu = bt;
                    if (mods == null && txt == "MODS") mods = bt;
                }
                if (!lbDiagLogged)
                {
                    // The button list is logged only the first time this point is reached, because
                    // the flag is not cleared anywhere in this method.
                    lbDiagLogged = true;
                    Plugin.Log.LogInfo("[Lobby] pause menu buttons: " + string.Join(" | ", names));
                }
                if (mainMenu == null)
                {
                    if (!lbWhyLogged)
                    {
                        lbWhyLogged = true;
                        Plugin.Log.LogWarning("[Lobby] the MAIN MENU button was not found");
                    }
                    return;
                }
                // Gives the MODS entry a moment to appear, so the copy can sit between the two.
                if (mods == null && now - lbPageSince < 1.2f) return;

                // The clone gets the same parent as MAIN MENU, so it takes on the same layout,
                // scale and canvas.
                GameObject copy = Instantiate(mainMenu.gameObject, mainMenu.parent);
                copy.name = "RepoHudPlusLobby";
                copy.transform.position = mainMenu.position;
                copy.transform.rotation = mainMenu.rotation;
                // Components whose type name contains "Localiz" are destroyed, so that nothing can
                // replace the caption that is set on the copy further down.
                foreach (Component comp in copy.GetComponentsInChildren<Component>(true))
                {
                    if (comp != null && comp.GetType().Name.IndexOf("Localiz", StringComparison.OrdinalIgnoreCase) >= 0)
                        Destroy(comp);
                }
                List<string> changes = new List<string>();
                // Second pass: popup components are removed, and every UnityEvent field and
                // Button.onClick is silenced, so that clicking the copy cannot trigger the
                // original MAIN MENU action.
                foreach (Component comp in copy.GetComponentsInChildren<Component>(true))
                {
                    if (comp == null || comp is Transform) continue;
                    string typeName = comp.GetType().Name;
                    if (typeName.IndexOf("PopUp", StringComparison.OrdinalIgnoreCase) >= 0 || typeName.IndexOf("Popup", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        changes.Add(typeName + " (removed)");
                        Destroy(comp);
                        continue;
                    }
                    foreach (FieldInfo fi in comp.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    {
                        if (!typeof(UnityEventBase).IsAssignableFrom(fi.FieldType)) continue;
                        // The count logged is of persistent listeners only, meaning those stored
                        // on the component, not those added at runtime.
                        UnityEvent ev = fi.GetValue(comp) as UnityEvent;
                        if (ev != null)
                        {
                            changes.Add(typeName + "." + fi.Name + " (" + ev.GetPersistentEventCount().ToString() + " listeners, silenced)");
                            Silence(ev);
                        }
                    }
                    Button btn = comp as Button;
                    if (btn != null)
                    {
                        changes.Add("Button.onClick (" + btn.onClick.GetPersistentEventCount().ToString() + " listeners, silenced)");
                        Silence(btn.onClick);
                    }
                }
                try
                {
                    // Diagnostic only: it lists the bool fields of MenuButton and
                    // MenuSelectableElement on the copy's root, and any error while doing so is
                    // swallowed.
                    List<string> bools = new List<string>();
                    foreach (Component comp in copy.GetComponents<Component>())
                    {
                        if (comp == null) continue;
                        string typeName = comp.GetType().Name;
                        if (typeName != "MenuButton" && typeName != "MenuSelectableElement") continue;
                        foreach (FieldInfo fi in comp.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                        {
                            if (fi.FieldType == typeof(bool)) bools.Add(typeName + "." + fi.Name);
                        }
                    }
                    Plugin.Log.LogInfo("[Lobby] bool fields: " + string.Join(", ", bools));
                }
                catch { }
                Plugin.Log.LogInfo("[Lobby] copied button: " + string.Join(" | ", changes));

                // Rewire returns how many click handlers were attached to OnLobbyClick; the count
                // is reported in the final log line.
                int wired = Rewire(copy, new UnityAction(OnLobbyClick));
                lbText = copy.GetComponentInChildren<TMP_Text>(true);
                if (lbText != null)
                {
                    lbBaseCol = lbText.color;
                    // Setting the saved flag here stops the per-frame block at the top from
                    // sampling the colour again.
                    lbColSaved = true;
                    lbText.text = lobbyTxt[Loc.Idx()];
                }

                // The copy is made as wide as its text plus the padding the MAIN MENU entry has around its own.
                try
                {
                    RectTransform copyRt = copy.transform as RectTransform;
                    RectTransform mainRt = mainMenu as RectTransform;
                    TMP_Text mainLabel = mainMenu.GetComponentInChildren<TMP_Text>(true);
                    if (copyRt != null && mainRt != null && mainLabel != null && lbText != null)
                    {
                        // The mesh is refreshed first so that preferredWidth reflects the new
                        // caption.
                        lbText.ForceMeshUpdate(false, false);
                        // The padding is MAIN MENU's width minus its label's width, clamped at 0.
                        // For example, a 300-wide button with a 220-wide label gives 80, and a
                        // 260-wide lobby caption then gives a width of 340.
                        float pad = Mathf.Max(0f, mainRt.rect.width - mainLabel.preferredWidth);
                        float width = lbText.preferredWidth + pad;
                        float oldWidth = copyRt.rect.width;
                        RectTransform textRt = lbText.rectTransform;
                        // The label is widened along with the button only if it is a separate
                        // rect, its width matched the old button width to within 1 unit, and its
                        // horizontal anchors coincide, so that its size is set directly rather
                        // than stretched by its parent.
                        bool follows = textRt != copyRt && Mathf.Abs(textRt.rect.width - oldWidth) < 1f && textRt.anchorMin.x == textRt.anchorMax.x;
                        // The padding and the follows flag are stored for LbFitWidth, which
                        // repeats this sizing when the caption changes.
                        lbPad = pad;
                        lbTextFollows = follows;
                        copyRt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                        if (follows) textRt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                        Plugin.Log.LogInfo("[Lobby] selector width " + oldWidth.ToString("F0") + " -> " + width.ToString("F0") +
                            " (text " + lbText.preferredWidth.ToString("F0") + ", padding " + pad.ToString("F0") + ")");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[Lobby] resize failed: " + ex.Message);
                }

                float mainMinX, mainMinY, mainMaxY, copyMinX, copyMinY, copyMaxY;
                if (WorldBounds(mainMenu, out mainMinX, out _, out mainMinY, out mainMaxY) && WorldBounds(copy.transform, out copyMinX, out _, out copyMinY, out copyMaxY))
                {
                    // All of these bounds are in world space, so the offset applied below moves
                    // the copy directly in world coordinates.
                    float height = copyMaxY - copyMinY;
                    float centre;
                    float modsMaxY;
                    if (mods != null && WorldBounds(mods, out _, out _, out _, out modsMaxY))
                        centre = (mainMinY + modsMaxY) / 2f;
                    else
                        centre = mainMinY - (mainMaxY - mainMinY) * 0.6f - height / 2f;
                    // The left edges are aligned with MAIN MENU, and the copy is shifted
                    // vertically so that its own centre lands on the computed centre.
                    copy.transform.position += new Vector3(mainMinX - copyMinX, centre - (copyMinY + copyMaxY) / 2f, 0f);
                    Plugin.Log.LogInfo("[Lobby] button placed, height " + height.ToString("F1") + ", centre at " + centre.ToString("F1") +
                        (mods != null ? " (between MAIN MENU and MODS)" : " (below MAIN MENU)"));
                }
                copy.AddComponent<LbHoverMark>();
                // lbBtn is assigned last, so the per-frame block at the top only ever works with a
                // fully built copy.
                lbBtn = copy;
                Plugin.Log.LogInfo("[Lobby] RETURN TO LOBBY button added after '" + mainMenu.name + "' (click handlers wired: " + wired.ToString() + ")");
            }
            catch (Exception ex)
            {
                // Build failures share the lbWhyLogged flag with the missing MAIN MENU warning, so
                // only the first such problem is logged.
                if (!lbWhyLogged)
                {
                    lbWhyLogged = true;
                    Plugin.Log.LogWarning("[Lobby] button failed: " + ex.Message);
                }
            }
        }

        // Refits the button's width to its current text, keeping its left edge where it was.
        private void LbFitWidth()
        {
            try
            {
                // This runs only after ScanLobbyButton has built the button and stored lbPad and
                // lbTextFollows.
                RectTransform rt = lbBtn != null ? lbBtn.transform as RectTransform : null;
                if (rt == null || lbText == null) return;
                lbText.ForceMeshUpdate(false, false);
                float leftBefore, leftAfter;
                // Resizing happens around the pivot, so the left edge is measured before and after
                // and the difference is added back. For example, if the left edge moves from 50 to
                // 40, the button is moved right by 10.
                bool hadBounds = WorldBounds(rt, out leftBefore, out _, out _, out _);
                float width = lbText.preferredWidth + lbPad;
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                if (lbTextFollows) lbText.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                if (hadBounds && WorldBounds(rt, out leftAfter, out _, out _, out _))
                    rt.position += new Vector3(leftBefore - leftAfter, 0f, 0f);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Lobby] fit failed: " + ex.Message);
            }
        }

        // The first click only arms the button for three seconds; the second one leaves. CTRL goes to the arena first, SHIFT resets the run.
        private void OnLobbyClick()
        {
            // A click outside the confirm window only opens the window. The modifier keys are read
            // on the confirming click, not on the first one.
            if (Time.unscaledTime >= lbConfirmUntil)
            {
                lbConfirmUntil = Time.unscaledTime + LbConfirmTime;
                Plugin.Log.LogInfo("[Lobby] waiting for the confirmation click");
                return;
            }
            // Clearing the window means that a third click starts the two-click sequence again.
            lbConfirmUntil = 0f;
            // lbBusy blocks re-entry while a level change is in progress; it is cleared on every
            // path out, including after an exception.
            if (lbBusy) return;
            lbBusy = true;
            bool ctrl = CtrlHeld();
            bool shift = !ctrl && ShiftHeld();
            Plugin.Log.LogInfo("[Lobby] click: " + (ctrl ? "CTRL held, to the arena first" : shift ? "SHIFT held, the run is reset" : "the progress is kept"));
            try
            {
                if (!LobbyAllowed())
                {
                    lbBusy = false;
                    return;
                }
                Type rmT = ReflectionUtil.GetTypeByName("RunManager");
                object rm = ReflectionUtil.Get(rmT, "instance");
                if (rm == null)
                {
                    Plugin.Log.LogWarning("[Lobby] RunManager.instance was not found");
                    lbBusy = false;
                    return;
                }
                LogLobbyApi(rmT);
                // The run is reset before the menu closes and the level changes, so that the level
                // change starts from the cleared state.
                if (shift) ResetRunProgress(rmT, rm);
                CloseEscMenu();
                // The arena route is tried only if the player is not already in the arena, and any
                // failure falls through to the lobby change.
                if (ctrl && !DetectArena())
                {
                    if (ChangeLevelToArena(rmT, rm))
                    {
                        lbBusy = false;
                        return;
                    }
                    Plugin.Log.LogWarning("[Lobby] could not go to the arena, going to the lobby instead");
                }
                if (!ChangeLevelToLobby(rmT, rm))
                    Plugin.Log.LogWarning("[Lobby] could not change the level: see the methods listed above");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Lobby] click failed: " + ex);
            }
            lbBusy = false;
        }

        // Writes once which reset, save, lobby and level methods and fields the game has, and the enums nested in RunManager.
        private void LogLobbyApi(Type rmT)
        {
            // Runs at most once per session; the output lists the names that the ChangeLevel and
            // reset lookups in this file depend on.
            if (lbApiLogged) return;
            lbApiLogged = true;
            try
            {
                foreach (string tn in new[] { "RunManager", "StatsManager" })
                {
                    Type t = ReflectionUtil.GetTypeByName(tn);
                    if (t == null) continue;
                    List<string> hits = new List<string>();
                    // DeclaredOnly leaves out inherited members, and IsSpecialName skips property
                    // accessors and operators.
                    foreach (MethodInfo md in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    {
                        string n = md.Name;
                        if (md.IsSpecialName || !Regex.IsMatch(n, "Reset|Save|Delete|Lobby|ChangeLevel|Restart|Game|Load", RegexOptions.IgnoreCase)) continue;
                        List<string> ps = new List<string>();
                        foreach (ParameterInfo p in md.GetParameters()) ps.Add(p.ParameterType.Name + " " + p.Name);
                        hits.Add(n + "(" + string.Join(", ", ps) + ")");
                    }
                    Plugin.Log.LogInfo("[Lobby] " + tn + " methods: " + string.Join(" | ", hits));
                    List<string> fld = new List<string>();
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    {
                        if (Regex.IsMatch(f.Name, "level|lobby|stats|save|gameOver|restart", RegexOptions.IgnoreCase))
                            fld.Add(f.FieldType.Name + " " + f.Name);
                    }
                    Plugin.Log.LogInfo("[Lobby] " + tn + " fields: " + string.Join(" | ", fld));
                }
                // Nested enums are logged because their value names are what ChangeLevelToArena
                // and ChangeLevelToLobby search through.
                foreach (Type t in rmT.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!t.IsEnum) continue;
                    Plugin.Log.LogInfo("[Lobby] RunManager." + t.Name + ": " + string.Join(", ", Enum.GetNames(t)));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Lobby] api log failed: " + ex.Message);
            }
        }

        // Calls the named method of the type or instance with the given arguments, trying each overload with the same count. True when one was called.
        private static bool InvokeBy(Type t, object inst, string name, params object[] args)
        {
            // Inherited public methods are included because there is no DeclaredOnly flag. The
            // first overload whose parameter count matches and whose call does not throw wins, and
            // later overloads are tried only after a failure.
            foreach (MethodInfo mi in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
            {
                if (mi.Name != name || mi.GetParameters().Length != args.Length) continue;
                try
                {
                    // Static methods are called with a null target; reflection wraps a thrown
                    // exception in a TargetInvocationException, which is why the inner message is
                    // logged.
                    mi.Invoke(mi.IsStatic ? null : inst, args);
                    Plugin.Log.LogInfo("[Lobby] called " + t.Name + "." + name);
                    return true;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[Lobby] " + t.Name + "." + name + " failed: " + (ex.InnerException != null ? ex.InnerException : ex).Message);
                }
            }
            return false;
        }

        // Clears the collected run before the way back: the run's progress, the stats, the save file and the completed level count.
        private void ResetRunProgress(Type rmT, object rm)
        {
            // did turns true if any single step worked; the warning at the end appears only when
            // none did.
            bool did = false;
            did |= InvokeBy(rmT, rm, "ResetProgress");
            Type smT = ReflectionUtil.GetTypeByName("StatsManager");
            object sm = ReflectionUtil.Get(smT, "instance");
            if (smT != null && sm != null)
            {
                // The names are tried in order, and the first call that succeeds ends each group,
                // so at most one stats reset and one save deletion run.
                foreach (string name in new[] { "ResetAllStats", "RunStartStats", "ResetRunStats" })
                {
                    if (InvokeBy(smT, sm, name))
                    {
                        did = true;
                        break;
                    }
                }
                foreach (string name in new[] { "SaveFileDelete", "DeleteSave" })
                {
                    if (InvokeBy(smT, sm, name))
                    {
                        did = true;
                        break;
                    }
                }
            }
            try
            {
                // The level counter is zeroed only when it is an int field; any reflection error
                // is swallowed.
                FieldInfo levels = rmT.GetField("levelsCompleted", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (levels != null && levels.FieldType == typeof(int))
                {
                    levels.SetValue(rm, 0);
                    did = true;
                }
            }
            catch { }
            if (!did) Plugin.Log.LogWarning("[Lobby] no way to reset the run was found: see the methods listed above");
        }

        /// <summary>
        /// Closes the pause menu through the page's own continue handler first and falls back to
        /// MenuManager.PageCloseAll when that cannot be called.
        /// </summary>
        private void CloseEscMenu()
        {
            try
            {
                Type t = ReflectionUtil.GetTypeByName("MenuPageEsc");
                UnityEngine.Object pg = t != null ? FindObjectOfType(t) : null;
                if (pg != null && InvokeBy(t, pg, "ButtonEventContinue")) return;
                object mmOb = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("MenuManager"), "instance");
                if (mmOb != null) InvokeBy(mmOb.GetType(), mmOb, "PageCloseAll");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Lobby] could not close the pause menu: " + ex.Message);
            }
        }

        // Calls RunManager.ChangeLevel into the arena. The first pass looks for an enum value named after the arena with every bool off; the second
        // takes the "Normal" value (else the enum's first) with every bool after the first one on, and needs at least one bool.
        private bool ChangeLevelToArena(Type rmT, object rm)
        {
            // An overload is skipped whenever any of its parameters is neither a bool nor an enum,
            // and a failed call moves on to the next overload and then to the next pass.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (MethodInfo mi in rmT.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (mi.Name != "ChangeLevel") continue;
                    ParameterInfo[] ps = mi.GetParameters();
                    object[] args = new object[ps.Length];
                    bool ok = true, hasEnum = false, hasBool = false;
                    for (int i = 0; i < ps.Length; i++)
                    {
                        Type pt = ps[i].ParameterType;
                        if (pt == typeof(bool))
                        {
                            // This gives false for the first bool and true for every later one on
                            // pass 1. For example, ChangeLevel(bool, bool, enum) on pass 1 gets
                            // (false, true, Normal).
                            args[i] = pass == 1 && hasBool;
                            hasBool = true;
                            continue;
                        }
                        if (pt.IsEnum)
                        {
                            object enumVal = null;
                            foreach (string pick in Enum.GetNames(pt))
                            {
                                // Enum.GetNames returns names in order of value, so the
                                // lowest-valued matching name is picked.
                                bool want = pass == 0 ? pick.IndexOf("Arena", StringComparison.OrdinalIgnoreCase) >= 0 : pick == "Normal";
                                if (want) { enumVal = Enum.Parse(pt, pick); break; }
                            }
                            if (enumVal == null && pass == 1) enumVal = Enum.GetValues(pt).GetValue(0);
                            if (enumVal == null)
                            {
                                ok = false;
                                break;
                            }
                            args[i] = enumVal;
                            hasEnum = true;
                            continue;
                        }
                        ok = false;
                        break;
                    }
                    if (!ok) continue;
                    // Pass 0 needs an enum parameter to carry the arena value, and pass 1 needs a
                    // bool to carry the on flag.
                    if (pass == 0 && !hasEnum) continue;
                    if (pass == 1 && !hasBool) continue;
                    try
                    {
                        mi.Invoke(rm, args);
                        Plugin.Log.LogInfo("[Lobby] arena: ChangeLevel(" + string.Join(", ", Array.ConvertAll(args, a => a == null ? "null" : a.ToString())) + ")");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("[Lobby] arena ChangeLevel failed: " + (ex.InnerException != null ? ex.InnerException : ex).Message);
                    }
                }
            }
            return false;
        }

        // Calls RunManager.ChangeLevel with the enum value named after the lobby and every bool off.
        private bool ChangeLevelToLobby(Type rmT, object rm)
        {
            // Only overloads with at least one enum parameter are called; every bool is passed as
            // false.
            foreach (MethodInfo mi in rmT.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (mi.Name != "ChangeLevel") continue;
                ParameterInfo[] ps = mi.GetParameters();
                object[] args = new object[ps.Length];
                bool ok = true, hasEnum = false;
                for (int i = 0; i < ps.Length; i++)
                {
                    Type pt = ps[i].ParameterType;
                    if (pt == typeof(bool)) { args[i] = false; continue; }
                    if (pt.IsEnum)
                    {
                        object enumVal = null;
                        foreach (string pick in Enum.GetNames(pt))
                        {
                            // The first name containing "Lobby" in any case, in value order, is
                            // used; an enum with no such name rules out the overload.
                            bool want = pick.IndexOf("Lobby", StringComparison.OrdinalIgnoreCase) >= 0;
                            if (want) { enumVal = Enum.Parse(pt, pick); break; }
                        }
                        if (enumVal == null)
                        {
                            ok = false;
                            break;
                        }
                        args[i] = enumVal;
                        hasEnum = true;
                        continue;
                    }
                    ok = false;
                    break;
                }
                if (ok && hasEnum)
                {
                    try
                    {
                        mi.Invoke(rm, args);
                        Plugin.Log.LogInfo("[Lobby] ChangeLevel(" + string.Join(", ", Array.ConvertAll(args, a => a == null ? "null" : a.ToString())) + ")");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("[Lobby] ChangeLevel failed: " + (ex.InnerException != null ? ex.InnerException : ex).Message);
                        // A call that throws does not end the search; the next ChangeLevel
                        // overload is tried.
                        continue;
                    }
                }
            }
            return false;
        }

        // Stamps a self-destruct called from a pause menu page.
        private static void SuicidePrefix()
        {
            // As a Harmony prefix that returns void, this never stops the game's method from
            // running; it only records the call time in suicideStamp.
            suicideStamp = Time.unscaledTime;
        }

        // Logs a self-destruct the game calls elsewhere, with its callers, a limited number of times.
        private static void SuicideLogPrefix(MethodBase __originalMethod)
        {
            // The cap stops logging after the twelfth call.
            if (suicideLogs >= 12) return;
            suicideLogs++;
            try
            {
                // The two innermost frames are skipped, and at most eight further callers are
                // listed, innermost first.
                StackFrame[] frames = new StackTrace(2, false).GetFrames();
                StringBuilder callers = new StringBuilder();
                for (int i = 0; frames != null && i < frames.Length && i < 8; i++)
                {
                    MethodBase m = frames[i].GetMethod();
                    if (m == null) continue;
                    if (callers.Length > 0) callers.Append(" <- ");
                    callers.Append((m.DeclaringType != null ? m.DeclaringType.Name : "?") + "." + m.Name);
                }
                // __originalMethod is filled in by Harmony with the method being patched; any
                // error while logging is swallowed.
                Plugin.Log.LogInfo("[Suicide] game method called (not counted as a self-destruct): " + __originalMethod.DeclaringType.Name + "." +
                    __originalMethod.Name + " <- " + callers.ToString());
            }
            catch { }
        }

        // Watches every self-destruct-like method of the game: those of the pause menu pages count as a self-destruct, the rest are only logged.
        private void InstallSuicideHooks()
        {
            // The game assembly is found through the PlayerAvatar type, and patching is attempted
            // at most once, because the flag is set before any patch is applied.
            if (suicideHooked) return;
            Assembly ga = ReflectionUtil.GetTypeByName("PlayerAvatar")?.Assembly;
            if (ga == null) return;
            suicideHooked = true;
            try
            {
                Harmony h = new Harmony("user.repo.hudplus.suicide");
                HarmonyMethod pre = new HarmonyMethod(typeof(HudPlus).GetMethod("SuicidePrefix", BindingFlags.NonPublic | BindingFlags.Static));
                HarmonyMethod log = new HarmonyMethod(typeof(HudPlus).GetMethod("SuicideLogPrefix", BindingFlags.NonPublic | BindingFlags.Static));
                List<string> latched = new List<string>();
                List<string> seen = new List<string>();
                Type[] types;
                // If some types fail to load, the partial array from the exception is used; it can
                // contain nulls, which the loop skips.
                try { types = ga.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                foreach (Type ty in types)
                {
                    // Generic type definitions and types whose names contain '<' are skipped.
                    if (ty == null || ty.ContainsGenericParameters || ty.Name.IndexOf('<') >= 0) continue;
                    // Methods declared on types whose names start with MenuPage get the stamping
                    // prefix, and all other matches get the logging prefix.
                    bool mark = ty.Name.StartsWith("MenuPage", StringComparison.OrdinalIgnoreCase);
                    foreach (MethodInfo m in ty.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    {
                        // At most 40 methods are patched in total; only successful patches count
                        // toward the limit.
                        if (latched.Count + seen.Count >= 40) break;
                        if (m.IsAbstract || m.IsSpecialName || m.ContainsGenericParameters) continue;
                        if (!Regex.IsMatch(m.Name, "self.?destruct|suicide|self.?kill|kill.?self", RegexOptions.IgnoreCase)) continue;
                        try
                        {
                            h.Patch(m, mark ? pre : log, null);
                            (mark ? latched : seen).Add(ty.Name + "." + m.Name);
                        }
                        catch (Exception ex)
                        {
                            Plugin.Log.LogWarning("[Suicide] could not watch " + ty.Name + "." + m.Name + ": " + ex.Message);
                        }
                    }
                }
                // suicideHookFound is true only if at least one pause-menu method was patched.
                suicideHookFound = latched.Count > 0;
                Plugin.Log.LogInfo("[Suicide] pause menu methods (count as a self-destruct): " + (latched.Count > 0 ? string.Join(", ", latched) : "(none: a death while the pause menu is open is taken as one)") +
                    " | game methods (only logged): " + (seen.Count > 0 ? string.Join(", ", seen) : "(none)"));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Suicide] hooks failed: " + ex.Message);
            }
        }
    }
}
