using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        private readonly HashSet<int> mmCartIds = new HashSet<int>();
        private readonly HashSet<int> mmLive = new HashSet<int>();
        private readonly List<int> mmStale = new List<int>();
        private int mmLogs;
        private static readonly NumberFormatInfo DotGroups = new NumberFormatInfo { NumberGroupSeparator = ".", NumberGroupSizes = new[] { 3 } };

        /// <summary>Whole dollars with a dot every three digits: 1234567.4 gives "$1.234.567".</summary>
        static string MoneyDots(double v)
        {
            return "$" + Math.Round(v).ToString("#,0", DotGroups);
        }

        /// <summary>
        /// True while the local player holds the map tool up. Each MapProbes row is a type, its
        /// static instance and the bool read on it; the first row that answers decides.
        /// </summary>
        bool LocalMapToolActive()
        {
            bool anyType = false;
            foreach (string[] probe in MapProbes)
            {
                Type t = ReflectionUtil.GetTypeByName(probe[0]);
                if (t == null) continue;
                anyType = true;
                object tool = ReflectionUtil.Get(t, probe[1]);
                if (!ReflectionUtil.Alive(tool)) continue;
                if (ReflectionUtil.Get(tool, probe[2]) is bool active)
                {
                    if (!mapProbeLogged) { mapProbeLogged = true; Plugin.Log.LogInfo("[Map] map tool state from " + string.Join(".", probe)); }
                    return active;
                }
            }
            // A missing type is for good, so it is told once; a tool not spawned yet is not.
            if (!anyType && !mapProbeLogged)
            {
                mapProbeLogged = true;
                Plugin.Log.LogInfo("[Map] MapToolController not found: the map never counts as open through the tool");
            }
            return false;
        }

        /// <summary>The game's map is open: the local map tool is up, or the map itself says it is active.</summary>
        bool MapIsOpen()
        {
            if (LocalMapToolActive()) return true;
            Type mapType = ReflectionUtil.GetTypeByName("Map");
            object map = mapType != null ? ReflectionUtil.Get(mapType, "Instance", "instance") : null;
            return ReflectionUtil.Alive(map) && ReflectionUtil.Get(map, "Active") is bool active && active;
        }

        // The map-money row, bottom left while the map is open: the money still lying in the
        // level, then the cart value and the budget right of it. The row slides in from the
        // bottom left when the map opens and is hidden at once when it closes.
        void UpdateMapMoney(float W, float H, float s)
        {
            if (mmText == null) return;
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            if (!MapIsOpen())
            {
                // Closed: the next opening slides in again, and its first read sets off no flash.
                mmOpened = false;
                mmSl = mmSlV = 0f; mmLow = 1f; mmLowV = 0f;
                mmValue = -1d; mmHitUntil = 0f;
                Show(mmTitle.gameObject, false);
                Show(mmText.gameObject, false);
                HideCartValue();
                HideBudget();
                return;
            }
            float now = Time.unscaledTime;
            if (!mmOpened) { mmOpened = true; nextMmRead = 0f; }

            // The row's size factor; the older Scale setting is gone, so it is drawn at 1.
            const float k = 1f;
            // mmSl goes 0 -> 1 (in from the left), mmLow 1 -> 0 (up from MmLowShift lower).
            mmSl = Mathf.SmoothDamp(mmSl, 1f, ref mmSlV, SlideTime, Mathf.Infinity, dt);
            mmLow = Mathf.SmoothDamp(mmLow, 0f, ref mmLowV, SlideTime, Mathf.Infinity, dt);
            float slideX = (1f - mmSl) * -600f * s;
            float x = Plugin.MapMoneyOffsetX.Value * s + slideX;
            float bottom = H + Plugin.MapMoneyOffsetY.Value * s + mmLow * MmLowShift * s;
            float hBig = 84f * s * k, hSmall = 32f * s * k;

            if (!Plugin.MapMoneyEnabled.Value) mmValue = -1d;
            else if (now >= nextMmRead)
            {
                nextMmRead = now + 0.25f;
                try
                {
                    double v = ReadMapMoney();
                    // A drop of more than half a dollar against the previous read flashes red;
                    // the first read after opening has no previous one (mmValue -1).
                    if (v >= 0d && mmValue >= 0d && v < mmValue - 0.5)
                    {
                        mmLastDamage = mmValue - v;
                        mmHitUntil = now + MmHitTime;
                        if (mmLogs < 3) { mmLogs++; Plugin.Log.LogInfo("[MapMoney] -" + Math.Round(mmLastDamage) + " (now " + Math.Round(v) + ")"); }
                    }
                    mmValue = v;
                }
                catch (Exception e)
                {
                    mmValue = -1d;
                    if (mmLogs < 3) { mmLogs++; Plugin.Log.LogWarning("[MapMoney] failed: " + e.Message); }
                }
            }

            if (mmValue < 0d)
            {
                // Nothing to show: the cart value then starts the row (it adds mmText's width).
                Show(mmTitle.gameObject, false);
                Show(mmText.gameObject, false);
                if (!string.IsNullOrEmpty(mmText.text)) mmText.text = "";
                mmLast = null;
            }
            else
            {
                Show(mmTitle.gameObject, true);
                Show(mmText.gameObject, true);
                string title = Loc.MoneyOnMap();
                if (mmTitle.text != title) { mmTitle.text = title; mmTitle.ForceMeshUpdate(); }
                float fsDig = 74f * s * k, fsTxt = 26f * s * k;
                string digits = MoneyDots(mmValue);
                if (digits != mmLast) { mmLast = digits; mmText.text = digits; mmText.ForceMeshUpdate(); }
                if (Mathf.Abs(mmText.fontSize - fsDig) > 0.01f) mmText.fontSize = fsDig;
                if (Mathf.Abs(mmTitle.fontSize - fsTxt) > 0.01f) mmTitle.fontSize = fsTxt;
                float w = 560f * s * k;
                Place(mmText.rectTransform, x, bottom - hBig, w, hBig);
                Place(mmTitle.rectTransform, x + 4f * s, bottom - hBig - hSmall + 6f * s, w, hSmall);
                // Red right after a drop, easing back to green over MmHitTime.
                float hit = Mathf.Clamp01((mmHitUntil - now) / MmHitTime);
                Color c = Color.Lerp(MmGreen, MmRed, Mathf.Clamp01(hit * 1.6f));
                if (mmText.color != c) mmText.color = c;
            }

            UpdateCartValue(s, k, x, bottom, hBig, hSmall, slideX, dt);
            UpdateBudget(s, k, x, bottom, hBig, hSmall, slideX, dt);
        }

        /// <summary>
        /// The money lying in the level: the values of the valuables that are in no cart, kept
        /// per valuable in mmSeen. -1 when the game has no valuable type.
        /// </summary>
        double ReadMapMoney()
        {
            Type valuableType = ReflectionUtil.GetTypeByName("ValuableObject");
            if (valuableType == null)
            {
                if (!mmLogged) { mmLogged = true; Plugin.Log.LogInfo("[MapMoney] ValuableObject type not found"); }
                return -1d;
            }
            CartValuables(valuableType, mmCartIds);
            mmLive.Clear();
            double total = 0d;
            foreach (UnityEngine.Object found in FindObjectsByType(valuableType, FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                var valuable = found as Component;
                if (!ReflectionUtil.Alive(valuable)) continue;
                int id = valuable.GetInstanceID();
                if (mmCartIds.Contains(id)) continue;
                float value = ReflectionUtil.Float(valuable, "dollarValueCurrent", "dollarValueOverride", "dollarValueOriginal");
                // A value that cannot be read keeps the last one seen, so the valuable does not
                // count as lost for that read.
                if (!float.IsNaN(value)) mmSeen[id] = Math.Max(0d, value);
                if (mmSeen.TryGetValue(id, out double seen))
                {
                    total += seen;
                    mmLive.Add(id);
                }
            }
            // Valuables gone (destroyed, extracted or put in a cart) leave the record.
            mmStale.Clear();
            foreach (int id in mmSeen.Keys) if (!mmLive.Contains(id)) mmStale.Add(id);
            foreach (int id in mmStale) mmSeen.Remove(id);
            if (!mmLogged)
            {
                mmLogged = true;
                Plugin.Log.LogInfo("[MapMoney] " + mmLive.Count + " valuable(s) lying, " + Math.Round(total) + " (" + mmCartIds.Count + " in carts)");
            }
            return total;
        }

        /// <summary>
        /// The instance ids of the valuables inside the carts, from the carts' item lists (the
        /// same places SumCartItems reads).
        /// </summary>
        void CartValuables(Type valuableType, HashSet<int> ids)
        {
            ids.Clear();
            Type cartType = ReflectionUtil.GetTypeByName("PhysGrabCart");
            if (cartType == null) return;
            foreach (UnityEngine.Object found in FindObjectsByType(cartType, FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                var cart = found as Component;
                if (cart == null) continue;
                foreach (object holder in new[] { cart, ReflectionUtil.Get(cart, "physGrabInCart", "inCart", "cartInCart") })
                {
                    if (!ReflectionUtil.Alive(holder)) continue;
                    IEnumerable items = null;
                    foreach (string listName in new[] { "itemsInCart", "physGrabObjectsInCart", "inCartObjects", "items", "objectsInCart" })
                        if ((items = ReflectionUtil.Get(holder, listName) as IEnumerable) != null) break;
                    if (items == null) continue;
                    foreach (object entry in items)
                    {
                        var item = entry as Component;
                        if (item == null) item = ReflectionUtil.Get(entry, "physGrabObject", "item", "obj") as Component;
                        if (!ReflectionUtil.Alive(item)) continue;
                        Component valuable = item.GetComponent(valuableType) ?? item.GetComponentInParent(valuableType);
                        if (ReflectionUtil.Alive(valuable)) ids.Add(valuable.GetInstanceID());
                    }
                    break;
                }
            }
        }
    }
}
