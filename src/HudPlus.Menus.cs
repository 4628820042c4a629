using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        // PLACEHOLDER: to be written
        IEnumerator LogServerListLater() { yield break; }
        // PLACEHOLDER: to be written
        bool TryReopenServerList() { return false; }
        // PLACEHOLDER: to be written
        static string PhotonState() { return ""; }
        // PLACEHOLDER: to be written
        static MethodInfo FindPageMethod(Type t, string name) { return null; }
        // PLACEHOLDER: to be written
        static object[] DefaultArgs(MethodInfo m) { return null; }
        // PLACEHOLDER: to be written
        bool LobbyAllowed() { return false; }
        // PLACEHOLDER: to be written
        bool CtrlHeld() { return false; }
        // PLACEHOLDER: to be written
        bool ShiftHeld() { return false; }
        // PLACEHOLDER: to be written
        bool LbHovered() { return false; }
    }
}
