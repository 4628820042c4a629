using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        // PLACEHOLDER: to be written
        void ScanGuns() { }
        // PLACEHOLDER: to be written
        void UpdateAmmo(float W, float H, float s) { }
    }
}
