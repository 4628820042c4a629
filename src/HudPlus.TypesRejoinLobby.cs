/*
 * Declares plain holder classes for HUD bars, inventory slots, health tokens in rows and tracked
 * boxes, plus a coroutine that asks Photon for the lobby again through reflection. The coroutine
 * finds the PhotonNetwork type, reads its connection flags, leaves the lobby if inside one, waits,
 * joins again and then starts LogServerListLater.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        private class BarSlot
        {
            public GameObject go;
            public RectTransform rt, glowRt, trackRt, fillRt, textRt;
            public CanvasGroup group;
            public Image glow, track, fill;
            public TextMeshProUGUI text;
            public int owner;
            public bool wanted;
            public float slide, slideVel;
            public float y, yVel, targetY;
            /// <summary>
            /// Starts at -1, a value no percentage from 0 up takes.
            /// </summary>
            public int lastPct = -1;
            public float layoutW;
        }

        private class HeadField
        {
            public string label;
            public object owner;
            public FieldInfo fi;
            /// <summary>
            /// Reads through fi, so a HeadField whose fi is null throws NullReferenceException
            /// here.
            /// </summary>
            public string Name { get { return fi.Name; } }
        }

        private class InvSlot
        {
            public RectTransform rt, iconRt, numRt;
            public Image panel, icon;
            public TextMeshProUGUI num;
            public string lastName;
            public int lastNum = -1;
        }

        private class Token
        {
            public int id;
            public int rarity;
            /// <summary>
            /// Health values default to 1, so a token not yet updated reads as full.
            /// </summary>
            public float hp = 1f, maxHp = 1f, lastFrac = 1f;
            public float healUntil;
            public bool inExtraction;
            public float slide, slideV;
            public bool wantShow = true;
            public float curX, curY;
            public float warn, warnV;
            public bool placed;
            public int phase;
            public float crossStart = -99f;
            public float phaseStart;
            public float hitUntil;
            public RectTransform rt, coinRt, warnRt, markRt;
            public Image coin, tri, mark;
            public Image[] piece;
            public RectTransform[] pieceRt;
            public bool cracked;
            public float inExtLast = -99f;
        }

        private class TokRow
        {
            public int rarity;
            public float y;
            public bool yPlaced;
            /// <summary>
            /// Readonly fixes the list reference only; entries can still be added and removed.
            /// </summary>
            public readonly List<Token> list = new List<Token>();
        }

        private class CosBox
        {
            public object obj;
            public int id;
            public Token tok;
            public bool found;
            public float maxSeen;
            public string lastSig;
            /// <summary>
            /// NaN is unequal to every float, itself included, so lastHp matches no value until one
            /// is stored.
            /// </summary>
            public float lastHp = float.NaN;
        }

        private IEnumerator RejoinLobby()
        {
            // Tries the namespaced name first, then the bare one; without either the coroutine
            // ends and logs nothing.
            Type t = ReflectionUtil.GetTypeByName("Photon.Pun.PhotonNetwork") ?? ReflectionUtil.GetTypeByName("PhotonNetwork");
            if (t == null) yield break;

            // Both lookups want the static parameterless overload; a missing one gives null and
            // its step is skipped below.
            MethodInfo leave = t.GetMethod("LeaveLobby",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null, Type.EmptyTypes, null);
            MethodInfo join = t.GetMethod("JoinLobby",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null, Type.EmptyTypes, null);

            // The as bool? cast turns a missing or non-bool value into null, and null == true is
            // false, so both flags default to false.
            bool connected = ReflectionUtil.Get(t, "IsConnectedAndReady") as bool? == true;
            bool inLobby = ReflectionUtil.Get(t, "InLobby") as bool? == true;
            Plugin.Log.LogInfo("[ServerList] no method to refresh on the page: asking the lobby again (" + PhotonState() + ")");
            if (!connected)
            {
                Plugin.Log.LogInfo("[ServerList] not connected to the master server yet: nothing to ask");
                yield break;
            }

            if (inLobby && leave != null)
            {
                // A failed LeaveLobby is only logged and the wait still runs, in unscaled time so
                // a zero timeScale does not stall it.
                try { leave.Invoke(null, null); } catch (Exception e)
                { Plugin.Log.LogWarning("[ServerList] LeaveLobby failed: " + e.Message); }
                yield return new WaitForSecondsRealtime(0.4f);
            }

            if (join != null)
            {
                try { join.Invoke(null, null); Plugin.Log.LogInfo("[ServerList] JoinLobby called"); }
                catch (Exception e) { Plugin.Log.LogWarning("[ServerList] JoinLobby failed: " + e.Message); }
            }
            // Runs even when JoinLobby is missing or threw, but not after the connection check
            // ended the coroutine.
            StartCoroutine(LogServerListLater());
        }
    }
}
