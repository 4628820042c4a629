using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        // PLACEHOLDER: to be written
        static string MoneyDots(double v) { return v.ToString(); }
        // PLACEHOLDER: to be written
        bool LocalMapToolActive() { return false; }
        // PLACEHOLDER: to be written
        bool MapIsOpen() { return false; }
        // PLACEHOLDER: to be written
        void UpdateMapMoney(float W, float H, float s) { }
    }
}
