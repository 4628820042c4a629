using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        // PLACEHOLDER: to be written
        bool IsSpectating(object cam) { return false; }
        // PLACEHOLDER: to be written
        string ReadUpgrades(object player) { return null; }
    }
}
