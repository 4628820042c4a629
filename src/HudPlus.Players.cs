using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        // PLACEHOLDER: to be written
        void ScanRanking() { }
        // PLACEHOLDER: to be written
        void ClearRankLabels() { }
        // PLACEHOLDER: to be written
        bool DetectArena() { return false; }
        // PLACEHOLDER: to be written
        void ScanPlayerChanges() { }
    }
}
