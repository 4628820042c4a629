using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        // Set once the legacy Input call for CTRL or SHIFT throws; from then on only the Input
        // System is asked, as AltHeld does with tokKeysBroken.
        private bool lbKeysBroken;

        /// <summary>
        /// A moment after a refresh, logs what the server list then shows: the Photon state and the
        /// page's texts outside its buttons (the rooms), at most 12.
        /// </summary>
        private IEnumerator LogServerListLater()
        {
            // Realtime, as in RejoinLobby: the server's answer takes its time whatever the time scale.
            yield return new WaitForSecondsRealtime(1.5f);
            try
            {
                Type pt = ReflectionUtil.GetTypeByName("MenuPageServerList");
                Component page = pt != null ? FindObjectOfType(pt) as Component : null;
                if (page == null)
                {
                    Plugin.Log.LogInfo("[ServerList] after the refresh (" + PhotonState() + "): the page is closed");
                    yield break;
                }
                Type mt = ReflectionUtil.GetTypeByName("MenuButton");
                List<string> rows = new List<string>();
                foreach (TMP_Text t in page.GetComponentsInChildren<TMP_Text>(false))
                {
                    // Button captions (the REFRESH copy included) are not rooms.
                    if (t == null || (mt != null && t.GetComponentInParent(mt) != null)) continue;
                    string s = (t.GetParsedText() ?? "").Trim();
                    if (s.Length == 0) continue;
                    if (rows.Count == 12) { rows.Add("..."); break; }
                    rows.Add(s.Length > 40 ? s.Substring(0, 40) : s);
                }
                Plugin.Log.LogInfo("[ServerList] after the refresh (" + PhotonState() + "): " + (rows.Count == 0 ? "no rooms shown" : string.Join(" | ", rows)));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[ServerList] list log failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the server list again through the menu manager's PageOpen with the ServerList page:
        /// a fresh page loads its rooms as when it is entered. True when the page was opened again.
        /// The manager's page methods are logged once.
        /// </summary>
        private bool TryReopenServerList()
        {
            try
            {
                object mm = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("MenuManager"), "instance");
                if (!ReflectionUtil.Alive(mm)) return false;
                Type mmT = mm.GetType();
                if (!menuMethodsLogged)
                {
                    menuMethodsLogged = true;
                    List<string> names = new List<string>();
                    foreach (MethodInfo m in mmT.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!m.IsSpecialName && m.Name.IndexOf("Page", StringComparison.OrdinalIgnoreCase) >= 0)
                            names.Add(m.Name + "(" + m.GetParameters().Length + ")");
                    Plugin.Log.LogInfo("[ServerList] menu manager page methods: " + (names.Count > 0 ? string.Join(", ", names) : "(none)"));
                }
                MethodInfo open = FindPageMethod(mmT, "PageOpen");
                ParameterInfo[] ps = open != null ? open.GetParameters() : null;
                // The first parameter names the page: an enum with a ServerList value.
                if (ps == null || ps.Length == 0 || !ps[0].ParameterType.IsEnum || !Enum.IsDefined(ps[0].ParameterType, "ServerList")) return false;
                object[] args = DefaultArgs(open);
                args[0] = Enum.Parse(ps[0].ParameterType, "ServerList");
                object opened = open.Invoke(mm, args);
                // A method that returns the page returns null when it opened none.
                if (open.ReturnType != typeof(void) && !ReflectionUtil.Alive(opened)) return false;
                Plugin.Log.LogInfo("[ServerList] page reopened with " + mmT.Name + ".PageOpen(ServerList)");
                StartCoroutine(LogServerListLater());
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[ServerList] reopen failed: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                return false;
            }
        }

        /// <summary>The Photon connection in one line for the server-list log; "?" for what cannot be read.</summary>
        private static string PhotonState()
        {
            try
            {
                Type t = ReflectionUtil.GetTypeByName("Photon.Pun.PhotonNetwork") ?? ReflectionUtil.GetTypeByName("PhotonNetwork");
                if (t == null) return "no Photon";
                return "state " + (ReflectionUtil.Get(t, "NetworkClientState") ?? "?") + ", ready " + (ReflectionUtil.Get(t, "IsConnectedAndReady") ?? "?")
                    + ", in lobby " + (ReflectionUtil.Get(t, "InLobby") ?? "?") + ", rooms " + (ReflectionUtil.Get(t, "CountOfRooms") ?? "?");
            }
            catch (Exception ex)
            {
                return "Photon unreadable: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// The instance method of that name on the type or its bases that DefaultArgs can call: the
        /// overload with the fewest parameters, none by reference. Null when there is none.
        /// </summary>
        private static MethodInfo FindPageMethod(Type t, string name)
        {
            MethodInfo best = null;
            for (Type ty = t; ty != null && ty != typeof(MonoBehaviour); ty = ty.BaseType)
            {
                foreach (MethodInfo m in ty.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.ContainsGenericParameters) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (Array.Exists(ps, p => p.ParameterType.IsByRef)) continue;
                    // A derived type's overload wins a tie, as it is found first.
                    if (best == null || ps.Length < best.GetParameters().Length) best = m;
                }
            }
            return best;
        }

        /// <summary>
        /// Arguments for a call that brings no values of its own: each parameter's declared default,
        /// else its type's zero (false, 0, the first enum value) or null.
        /// </summary>
        private static object[] DefaultArgs(MethodInfo m)
        {
            ParameterInfo[] ps = m.GetParameters();
            object[] args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                object v = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
                // An enum default comes as its number.
                if (v != null && pt.IsEnum && v.GetType() != pt) v = Enum.ToObject(pt, v);
                if (v == null && pt.IsValueType) v = Activator.CreateInstance(pt);
                args[i] = v;
            }
            return args;
        }

        /// <summary>
        /// The LOBBY button shows and acts only for the host (a game without a room is its own
        /// host), who alone changes the level, and not in the lobby menu, which it would lead back
        /// to. A change of the answer is logged.
        /// </summary>
        private bool LobbyAllowed()
        {
            string why = !IsHostNow() ? "not the host" : IsLobbyNow() ? "in the lobby menu" : null;
            bool ok = why == null;
            if (!lbOkKnown || ok != lbLastOk)
            {
                lbOkKnown = true;
                lbLastOk = ok;
                Plugin.Log.LogInfo("[Lobby] button " + (ok ? "allowed" : "not allowed: " + why));
            }
            return ok;
        }

        private bool CtrlHeld()
        {
            return ModifierHeld(KeyCode.LeftControl, KeyCode.RightControl, "leftCtrlKey", "rightCtrlKey");
        }

        private bool ShiftHeld()
        {
            return ModifierHeld(KeyCode.LeftShift, KeyCode.RightShift, "leftShiftKey", "rightShiftKey");
        }

        /// <summary>
        /// Either key held, as AltHeld asks: the legacy Input first (skipped for good once it
        /// throws), then the Input System's keyboard.
        /// </summary>
        private bool ModifierHeld(KeyCode left, KeyCode right, string leftKey, string rightKey)
        {
            if (!lbKeysBroken)
            {
                try
                {
                    MethodInfo getKey = ReflectionUtil.GetTypeByName("UnityEngine.Input")?.GetMethod("GetKey", new[] { typeof(KeyCode) });
                    if (getKey != null)
                    {
                        if (getKey.Invoke(null, new object[] { left }) is bool l && l) return true;
                        if (getKey.Invoke(null, new object[] { right }) is bool r && r) return true;
                    }
                }
                catch
                {
                    lbKeysBroken = true;
                }
            }
            try
            {
                Type keyboardType = ReflectionUtil.GetTypeByName("UnityEngine.InputSystem.Keyboard");
                object keyboard = keyboardType?.GetProperty("current")?.GetValue(null, null);
                if (keyboard != null)
                {
                    foreach (string keyName in new[] { leftKey, rightKey })
                    {
                        object key = keyboardType.GetProperty(keyName)?.GetValue(keyboard, null);
                        if (key?.GetType().GetProperty("isPressed")?.GetValue(key, null) is bool pressed && pressed) return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// The pointer is over the LOBBY button, as its hover mark reports. A button without the
        /// mark never shows the hover shade; that is logged once.
        /// </summary>
        private bool LbHovered()
        {
            LbHoverMark mark = lbBtn != null ? lbBtn.GetComponent<LbHoverMark>() : null;
            if (mark == null && lbBtn != null && !lbHovDiag)
            {
                lbHovDiag = true;
                Plugin.Log.LogWarning("[Lobby] the button has no hover mark: no hover shade");
            }
            return mark != null && mark.over;
        }
    }
}
