using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        // PLACEHOLDER: to be written
        void ScanCounterTexts() { nextCounterScan = Time.unscaledTime + 1f; }
        // PLACEHOLDER: to be written
        void UpdateBars(float W, float H, float s) { }
    }
}
