using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        // The counter's own colour; AmmoLight is its flash.
        static readonly Color AmmoYellow = new Color(1f, 0.82f, 0.1f);

        /// <summary>
        /// Every second: the guns in the scene (gunItems). The gun and battery types are looked
        /// up once.
        /// </summary>
        void ScanGuns()
        {
            if (!Plugin.AmmoEnabled.Value || Time.unscaledTime < nextGunScan) return;
            nextGunScan = Time.unscaledTime + 1f;
            if (!gunTypesSearched)
            {
                // The flag is set first, so missing types are looked up only once.
                gunTypesSearched = true;
                gunType = ReflectionUtil.GetTypeByName("ItemGun");
                batteryType = ReflectionUtil.GetTypeByName("ItemBattery");
                Plugin.Log.LogInfo("[Ammo] ItemGun " + (gunType != null ? "found" : "NOT found")
                    + ", ItemBattery " + (batteryType != null ? "found" : "NOT found"));
            }
            if (gunType == null) return;
            int before = gunItems.Count;
            gunItems.Clear();
            try
            {
                foreach (UnityEngine.Object o in FindObjectsOfType(gunType))
                    if (o is Component c && c != null) gunItems.Add(c);
            }
            catch (Exception e)
            {
                if (ammoLogs < 10) { ammoLogs++; Plugin.Log.LogWarning("[Ammo] gun scan failed: " + e.Message); }
            }
            if (gunItems.Count != before && ammoLogs < 10)
            {
                ammoLogs++;
                Plugin.Log.LogInfo("[Ammo] guns in the scene: " + gunItems.Count);
            }
        }

        void UpdateAmmo(float W, float H, float s)
        {
            if (ammoRt == null) return;
            float now = Time.unscaledTime;
            if (!Plugin.AmmoEnabled.Value)
            {
                ammoAlpha = 0f; ammoTarget = null; ammoLast = -999;
                Show(ammoRt.gameObject, false);
                return;
            }
            // The arena is no level, yet its guns count too.
            if (now >= nextAmmoArena)
            {
                nextAmmoArena = now + 1f;
                ammoArena = DetectArena();
            }

            // The counter sits beside the game's battery bar, so it only counts while that bar is up.
            float x0, x1, yTop, yBot;
            bool bar = AmmoBarBox(W, H, out x0, out x1, out yTop, out yBot);
            Component gun = bar && (inLevel || ammoArena) && !inShop ? AimedGun() : null;
            int count = gun != null ? ReadBullets(gun) : -1;
            if (count >= 0)
            {
                // Another gun starts from its own count without a flash. On the same gun a shot
                // flashes and pops; a rise is the battery charging, which lights the count up.
                if (gun != ammoTarget) { ammoTarget = gun; ammoHit = 0f; ammoChargeUntil = 0f; }
                else if (count < ammoLast) ammoHit = 1f;
                else if (count > ammoLast) ammoChargeUntil = now + 0.8f;
                ammoLast = count;
                // A short grace keeps the count up while the aim slips off the gun for a moment.
                ammoShowUntil = now + 0.25f;
                ammoText.text = count.ToString();
                ammoText.fontSize = 30f * s;
                // Measured from the bar's left edge and middle; the pivot at the left middle makes
                // the pop grow from there. The spot is kept while the counter fades out.
                ammoRt.pivot = new Vector2(0f, 0.5f);
                Place(ammoRt, x0 + Plugin.AmmoOffsetX.Value * s, (yTop + yBot) * 0.5f + Plugin.AmmoOffsetY.Value * s,
                    80f * s, Mathf.Max(yBot - yTop, 30f * s));
            }

            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            bool want = now < ammoShowUntil;
            // Fast fade in (0.12s), slower fade out (0.3s).
            ammoAlpha = Mathf.MoveTowards(ammoAlpha, want ? 1f : 0f, dt / (want ? 0.12f : 0.3f));
            ammoHit = Mathf.MoveTowards(ammoHit, 0f, dt / 0.35f);
            bool vis = ammoAlpha > 0.003f;
            Show(ammoRt.gameObject, vis);
            if (!vis)
            {
                // Faded out: the next gun shown starts afresh.
                ammoTarget = null; ammoLast = -999;
                return;
            }
            Color c = Color.Lerp(AmmoYellow, AmmoLight, now < ammoChargeUntil ? 1f : ammoHit);
            c.a = ammoAlpha;
            ammoText.color = c;
            ammoRt.localScale = Vector3.one * (1f + 0.3f * ammoHit);
        }

        /// <summary>
        /// The gun the local player holds or, holding nothing, looks at: one of gunItems at or
        /// above the grabbed (or looked-at) object. Null for anything else.
        /// </summary>
        Component AimedGun()
        {
            object grab = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PhysGrabber"), "instance");
            if (!heldApiLogged)
            {
                heldApiLogged = true;
                Plugin.Log.LogInfo("[Ammo] PhysGrabber.instance " + (ReflectionUtil.Alive(grab) ? "found" : "NOT found (yet)"));
            }
            if (!ReflectionUtil.Alive(grab)) return null;
            bool held = ReflectionUtil.Get(grab, "grabbed") is bool b && b;
            Component obj = ReflectionUtil.Get(grab, held ? "grabbedPhysGrabObject" : "lookedAtPhysGrabObject") as Component;
            if (obj == null) return null;
            foreach (var g in gunItems)
                if (g != null && obj.transform.IsChildOf(g.transform)) return g;
            return null;
        }

        /// <summary>
        /// Whole shots left in the gun's battery (batteryLife over the gun's batteryDrain per
        /// shot); -1 when either cannot be read.
        /// </summary>
        int ReadBullets(Component gun)
        {
            Component bat = batteryType != null ? gun.GetComponent(batteryType) : null;
            float life = ReflectionUtil.Float(bat, "batteryLife");
            float drain = ReflectionUtil.Float(gun, "batteryDrain");
            if (float.IsNaN(life) || float.IsNaN(drain) || drain <= 0f)
            {
                if (ammoLogs < 10) { ammoLogs++; Plugin.Log.LogWarning("[Ammo] no battery reading on " + gun.name); }
                return -1;
            }
            // A part of a shot does not count: 99% at 25% a shot is 3. The small margin absorbs
            // float drift: two shots of 100/9 leave 77.77777, which is 6.9999995 shots, still 7.
            return Mathf.FloorToInt(life / drain + 0.001f);
        }

        /// <summary>
        /// The box of the game's battery bar in root units (as RectBounds): every shown image of
        /// ammoBarImgs. False while none is shown.
        /// </summary>
        bool AmmoBarBox(float W, float H, out float x0, out float x1, out float yTop, out float yBot)
        {
            x0 = x1 = yTop = yBot = 0f;
            bool stale = false;
            foreach (var img in ammoBarImgs) if (img == null) { stale = true; break; }
            if (stale || Time.unscaledTime >= nextAmmoBarScan) ScanAmmoBar();
            bool any = false;
            foreach (var img in ammoBarImgs)
            {
                if (img == null || !img.isActiveAndEnabled || img.color.a < 0.05f) continue;
                float l, r, t, b;
                if (!RectBounds(img.rectTransform, W, H, out l, out r, out t, out b)) continue;
                if (!any) { x0 = l; x1 = r; yTop = t; yBot = b; any = true; continue; }
                x0 = Mathf.Min(x0, l); x1 = Mathf.Max(x1, r);
                yTop = Mathf.Min(yTop, t); yBot = Mathf.Max(yBot, b);
            }
            return any;
        }

        /// <summary>
        /// Every 2s (or when one was destroyed): the images of the game's battery bar, hidden ones
        /// too, i.e. those on the HUD canvas with "battery" in their path.
        /// </summary>
        void ScanAmmoBar()
        {
            nextAmmoBarScan = Time.unscaledTime + 2f;
            ammoBarImgs.Clear();
            // Our own fallback canvas holds no game HUD.
            if (hudCanvas == null || usingOwnCanvas) return;
            try
            {
                foreach (var img in hudCanvas.rootCanvas.GetComponentsInChildren<Image>(true))
                {
                    if (img == null || (root != null && img.transform.IsChildOf(root))) continue;
                    if (PathOf(img.transform).IndexOf("battery", StringComparison.OrdinalIgnoreCase) >= 0) ammoBarImgs.Add(img);
                }
            }
            catch (Exception e)
            {
                if (ammoLogs < 10) { ammoLogs++; Plugin.Log.LogWarning("[Ammo] battery bar scan failed: " + e.Message); }
            }
            if (ammoBarImgs.Count != ammoBarCountLogged)
            {
                ammoBarCountLogged = ammoBarImgs.Count;
                if (ammoLogs < 10)
                {
                    ammoLogs++;
                    Plugin.Log.LogInfo("[Ammo] battery bar images: " + ammoBarImgs.Count
                        + (ammoBarImgs.Count > 0 ? " (" + PathOf(ammoBarImgs[0].transform) + ")" : ""));
                }
            }
        }
    }
}
