using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        /// <summary>
        /// Flash strength is full up to FxFlashFalloffNear and falls linearly to zero at
        /// FxFlashFalloffFar; a grenade 10 away gives 1 - (10 - 4) / (16 - 4) = 0.5.
        /// </summary>
        const float FxFlashFalloffNear = 4f, FxFlashFalloffFar = 16f;
        /// <summary>
        /// A flash whose strength, after scaling by the intensity setting, is below this value is
        /// dropped entirely.
        /// </summary>
        const float FxFlashMinMag = 0.05f;
        /// <summary>
        /// Grenades that vanish within this many seconds after levelLoadedAt never flash, so
        /// objects that disappear right after a level load are ignored.
        /// </summary>
        const float FxArmedGraceTime = 4f;
        /// <summary>
        /// A grenade that was never seen armed still flashes if it is destroyed closer than this to
        /// the camera.
        /// </summary>
        const float FxNearDistance = 6f;

        /// <summary>
        /// Tracks stun grenades across scans by instance ID and, when one stops appearing, decides
        /// from its armed state, destruction and distance whether it went off. Flashes are then
        /// triggered from its last recorded position.
        /// </summary>
        private void ScanStunGrenades(float now, float s)
        {
            // The grenade type is looked up by name each scan; if it cannot be found there is
            // nothing to track.
            Type grenadeType = ReflectionUtil.GetTypeByName("ItemGrenade");
            if (grenadeType == null)
            {
                return;
            }
            // Holds the IDs found in this scan; afterwards any tracked ID missing from it is
            // treated as a grenade that is gone.
            var seen = new HashSet<int>();
            foreach (UnityEngine.Object obj in UnityEngine.Object.FindObjectsByType(grenadeType, FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                var comp = obj as Component;
                if (comp == null || !comp.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // Only objects whose GameObject name or component type name contains "stun" (any
                // case) are tracked, so "StunGrenade(Clone)" passes and a plain grenade is
                // skipped.
                if (comp.gameObject.name.IndexOf("stun", StringComparison.OrdinalIgnoreCase) < 0 && comp.GetType().Name.IndexOf("stun", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                int id = comp.GetInstanceID();
                seen.Add(id);
                // Logs only the first sighting of each ID, and all grenade log lines share the
                // fxGLogs cap of 40.
                if (!fxGren.ContainsKey(id) && fxGLogs < 40)
                {
                    fxGLogs++;
                    Plugin.Log.LogInfo("[ScreenFx] stun grenade seen: " + PathOf(comp.transform));
                }
                // Position and object are refreshed every scan so that the flash uses where the
                // grenade last was before it vanished.
                fxGren[id] = comp.transform.position;
                fxGrenObj[id] = comp.gameObject;
                // A grenade counts as armed if isActive reads true, or if its timer changed by
                // more than 0.001 since the previous scan, so a running fuse is detected even when
                // isActive is unreadable.
                float timer = ReflectionUtil.Float(comp, new[] { "grenadeTimer" });
                bool armed = ReflectionUtil.Get(comp, new[] { "isActive" }) is bool active && active;
                if (!float.IsNaN(timer) && fxGrenTimer.TryGetValue(id, out float lastTimer) && Mathf.Abs(timer - lastTimer) > 0.001f)
                {
                    armed = true;
                }
                // The timer is stored only when it was readable, so one NaN read does not erase
                // the last good value used for the change test.
                if (!float.IsNaN(timer))
                {
                    fxGrenTimer[id] = timer;
                }
                // HashSet.Add returns false for an ID already marked armed, so the armed message
                // is logged once per grenade.
                if (armed && fxGrenArmed.Add(id) && fxGLogs < 40)
                {
                    fxGLogs++;
                    Plugin.Log.LogInfo("[ScreenFx] stun grenade armed");
                }
            }

            // Gone IDs are collected into a reused list first and removed afterwards, because
            // removing from fxGren while enumerating its keys would throw.
            fxGone.Clear();
            foreach (int id in fxGren.Keys)
            {
                if (!seen.Contains(id))
                {
                    fxGone.Add(id);
                }
            }
            foreach (int id in fxGone)
            {
                // The position has to be read before the entry is removed.
                Vector3 pos = fxGren[id];
                fxGren.Remove(id);
                fxGrenTimer.Remove(id);
                bool wasArmed = fxGrenArmed.Remove(id);
                // Destroyed means the stored GameObject is missing or compares equal to null
                // (Unity's destroyed state). A grenade that was only deactivated is also dropped
                // from the scan, but with destroyed false.
                bool destroyed = !fxGrenObj.TryGetValue(id, out GameObject go) || go == null;
                fxGrenObj.Remove(id);
                Camera cam = Camera.main;
                // With no main camera the distance is -1, which fails the distance test below.
                float dist = cam != null ? Vector3.Distance(cam.transform.position, pos) : -1f;
                // The && terms bind tighter than ||, so after the grace time a grenade flashes if
                // it was armed, or if it was destroyed within FxNearDistance. For example, an
                // unarmed grenade destroyed 3 away flashes, the same at 8 away is ignored, and a
                // deactivated one at 3 away is ignored.
                bool flash = Time.unscaledTime - levelLoadedAt > FxArmedGraceTime && (wasArmed || destroyed && dist >= 0f && dist < FxNearDistance);
                if (fxGLogs < 40)
                {
                    fxGLogs++;
                    Plugin.Log.LogInfo("[ScreenFx] stun grenade gone: armed=" + wasArmed + " destroyed=" + destroyed + " dist=" + dist.ToString("0.0") + " -> " + (flash ? "flash" : "ignored"));
                }
                if (flash)
                {
                    StunFlashFrom(pos, now);
                }
            }
        }

        /// <summary>
        /// Turns a grenade position into a flash strength using distance from the main camera and
        /// whether the camera faces it. The result is then handed to TriggerStunFlash, which
        /// applies the settings.
        /// </summary>
        private void StunFlashFrom(Vector3 pos, float now)
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }
            Vector3 toGrenade = pos - cam.transform.position;
            float dist = toGrenade.magnitude;
            // Nothing happens beyond the far falloff distance, so there is no zero-strength call.
            if (dist > FxFlashFalloffFar)
            {
                return;
            }
            // Worked example: at 10 away the strength is 0.5, and at 2 away the clamp gives a
            // negative fraction of 0, so the strength is 1.
            float strength = 1f - Mathf.Clamp01((dist - FxFlashFalloffNear) / (FxFlashFalloffFar - FxFlashFalloffNear));
            // A negative dot product means the grenade is behind the view direction, which cuts
            // strength to 55%, so 0.5 becomes 0.275. The 0.1 guard avoids dividing by a near-zero
            // distance.
            if (dist > 0.1f && Vector3.Dot(cam.transform.forward, toGrenade / dist) < 0f)
            {
                strength *= 0.55f;
            }
            TriggerStunFlash(strength, now, "grenade at " + dist.ToString("0.0") + " m");
        }

        /// <summary>
        /// Starts a white flash by recording fxFlashAt and fxFlashPeak, which UpdateScreenFx reads
        /// every frame to draw the hold and fade. Grenades and the player's own stun state both
        /// come through here.
        /// </summary>
        private void TriggerStunFlash(float k, float now, string why)
        {
            if (!Plugin.StunFlashEnabled.Value)
            {
                return;
            }
            // The intensity setting can push the peak above 1; the alpha is clamped only later in
            // SetFx.
            k = Mathf.Clamp01(k) * Plugin.StunFlashIntensity.Value;
            if (k < FxFlashMinMag)
            {
                return;
            }
            // Within 1 s of a flash, a new one must exceed 80% of the current peak to restart it.
            // With a peak of 0.5, a new flash of 0.4 is ignored, while 0.45 restarts the flash at
            // the lower peak of 0.45.
            if (now - fxFlashAt < 1f && k <= fxFlashPeak * 0.8f)
            {
                return;
            }
            fxFlashAt = now;
            fxFlashPeak = k;
            if (fxLogs < 20)
            {
                fxLogs++;
                Plugin.Log.LogInfo("[ScreenFx] stun flash (" + why + ", strength " + k.ToString("0.00") + ")");
            }
        }

        /// <summary>
        /// Runs every frame. It samples player state every 0.05 s to set the hurt, heal, wings and
        /// stun timestamps, and scans grenades every 0.1 s. It then places and fades the four
        /// full-screen overlays and adjusts their draw order.
        /// </summary>
        private void UpdateScreenFx(float W, float H, float s)
        {
            float now = Time.unscaledTime;
            // Delta time is capped at 0.05 s so that a frame hitch cannot jump the wings fade.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // With every effect off, all tracking state is reset and the root is hidden. This
            // stops a later re-enable from comparing against a stale health value and firing a
            // false hurt or heal.
            if (!(Plugin.StunFlashEnabled.Value || Plugin.HurtVignetteEnabled.Value || Plugin.WingsVignetteEnabled.Value || Plugin.HealVignetteEnabled.Value))
            {
                fxPrevHp = float.NaN;
                // A timestamp this far in the past puts the flash beyond its hold and fade, so
                // nothing is drawn.
                fxFlashAt = -99f;
                fxWingOn = false;
                fxWingA = 0f;
                fxStunPrev = false;
                fxAvHp.Clear();
                fxGren.Clear();
                fxGrenObj.Clear();
                fxGrenTimer.Clear();
                fxGrenArmed.Clear();
                if (fxRt != null)
                {
                    Show(fxRt.gameObject, false);
                }
                return;
            }
            // The overlay tree is built lazily, and rebuilt if its GameObject has been destroyed.
            if (fxRt == null || fxRt.gameObject == null)
            {
                BuildScreenFx();
            }
            Show(fxRt.gameObject, true);

            if (now >= nextFxRead)
            {
                nextFxRead = now + 0.05f;
                object player = LocalPlayer();
                if (player != null)
                {
                    // The effect fields are resolved again whenever the local player object
                    // changes and is alive.
                    if (fxFieldsOwner != player && ReflectionUtil.Alive(player))
                    {
                        LogFxFieldsOnce(player);
                        FindPlayerFxFields(player);
                    }
                    // Health is read through playerHealth.health; NaN means it could not be read,
                    // and that sample is skipped without changing fxPrevHp.
                    float hp = ReflectionUtil.Float(ReflectionUtil.Get(player, new[] { "playerHealth" }), new[] { "health" });
                    if (!float.IsNaN(hp))
                    {
                        // A drop of more than 0.5 counts as damage: 100 to 99.4 triggers the red
                        // fade, while 100 to 99.6 does not. No comparison is made until one valid
                        // previous reading exists.
                        if (!float.IsNaN(fxPrevHp) && hp < fxPrevHp - 0.5f && Plugin.HurtVignetteEnabled.Value)
                        {
                            fxHurtAt = now;
                            if (fxLogs < 20)
                            {
                                fxLogs++;
                                Plugin.Log.LogInfo("[ScreenFx] damage: " + Math.Round((double)fxPrevHp).ToString() + " -> " + Math.Round((double)hp).ToString());
                            }
                        }
                        // A rise of more than 0.5 counts as a heal only when the previous value
                        // was above 0.5, so climbing back from zero health does not fire it.
                        if (!float.IsNaN(fxPrevHp) && fxPrevHp > 0.5f && hp > fxPrevHp + 0.5f)
                        {
                            TriggerHeal(now, "received +" + Math.Round((double)(hp - fxPrevHp)).ToString());
                        }
                        fxPrevHp = hp;
                    }
                    // The heal scan has its own 0.15 s throttle, and its exceptions are caught so
                    // a failure cannot abort the rest of this update.
                    if (Plugin.HealVignetteEnabled.Value && now >= nextFxAv)
                    {
                        nextFxAv = now + 0.15f;
                        try
                        {
                            ScanHealGiven(player, now);
                        }
                        catch (Exception ex)
                        {
                            if (fxLogs < 40)
                            {
                                fxLogs++;
                                Plugin.Log.LogWarning("[ScreenFx] heal scan failed: " + ex.Message);
                            }
                        }
                    }
                    if (Plugin.WingsVignetteEnabled.Value)
                    {
                        InstallLaunchHook();
                        RefreshLocalTumble(player, now);
                    }

                    // Wings turn on from the first source that matches, in order: the visuals
                    // flag, then the launch members, then the wing fields. wingsWhy records which
                    // one matched, for the log.
                    bool wingsOn = false;
                    string wingsWhy = null;
                    if (Plugin.WingsVignetteEnabled.Value)
                    {
                        if (ReflectionUtil.Get(player, new[] { "upgradeTumbleWingsVisualsActive" }) is bool visualsActive && visualsActive)
                        {
                            wingsOn = true;
                            wingsWhy = "upgradeTumbleWingsVisualsActive";
                        }
                        if (!wingsOn)
                        {
                            foreach (MemberInfo member in fxLaunchMembers)
                            {
                                if (ReadMemberBool(member, player))
                                {
                                    wingsOn = true;
                                    wingsWhy = member.Name;
                                    break;
                                }
                            }
                        }
                        if (!wingsOn)
                        {
                            foreach (FieldInfo field in fxWingFields)
                            {
                                if (FxFieldActive(field, player))
                                {
                                    wingsOn = true;
                                    wingsWhy = field.Name;
                                    break;
                                }
                            }
                        }
                        // A tumble component that reports false for isTumbling or tumbling
                        // overrides those sources. If no bool can be read, the sources stand.
                        if (wingsOn)
                        {
                            object tumble = ReflectionUtil.Get(player, new[] { "tumble", "playerTumble" });
                            if (tumble != null && ReflectionUtil.Get(tumble, new[] { "isTumbling", "tumbling" }) is bool tumbling && !tumbling)
                            {
                                wingsOn = false;
                            }
                        }
                        // After a launch, wings stay on for FxLaunchHold. If the local tumble
                        // reports it is not tumbling, only the first 0.6 s count, so 0.4 s after a
                        // launch gives on and 0.8 s gives off.
                        if (!wingsOn && now - fxLaunchAt < FxLaunchHold)
                        {
                            bool launchActive = true;
                            if (fxLocalTumble != null && ReflectionUtil.Get(fxLocalTumble, new[] { "isTumbling" }) is bool localTumbling && !localTumbling)
                            {
                                launchActive = !(now - fxLaunchAt > 0.6f);
                            }
                            if (launchActive)
                            {
                                wingsOn = true;
                                wingsWhy = "tumble launch";
                            }
                        }
                        // Only on-to-off and off-to-on transitions are logged.
                        if (wingsOn != fxWingOn && fxLogs < 40)
                        {
                            fxLogs++;
                            Plugin.Log.LogInfo("[ScreenFx] tumble wings " + (wingsOn ? "on (" + wingsWhy + ")" : "off")
                                + " | timer=" + ReflectionUtil.Float(player, new[] { "upgradeTumbleWingsVisualsTimer" }).ToString()
                                + " pink=" + ReflectionUtil.Get(player, new[] { "upgradeTumbleWingsVisualsPink" })?.ToString());
                        }
                    }
                    // This assignment sits outside the enabled check, so disabling wings sets
                    // fxWingOn to false and lets the overlay fade out.
                    fxWingOn = wingsOn;

                    // The player's own stun triggers a full-strength flash only on the rising
                    // edge: stunned now, but not at the previous read.
                    if (Plugin.StunFlashEnabled.Value && fxStunFields.Count > 0)
                    {
                        bool stunned = false;
                        foreach (FieldInfo field in fxStunFields)
                        {
                            if (FxFieldActive(field, player))
                            {
                                stunned = true;
                                break;
                            }
                        }
                        if (stunned && !fxStunPrev)
                        {
                            TriggerStunFlash(1f, now, "stunned");
                        }
                        fxStunPrev = stunned;
                    }
                }
                else
                {
                    // Without a local player, the stored health is cleared so the next player's
                    // first reading is not compared with the old one.
                    fxPrevHp = float.NaN;
                    fxWingOn = false;
                }
            }

            // The grenade scan runs on its own 0.1 s timer, whether or not a player was found.
            if (Plugin.StunFlashEnabled.Value && now >= nextFxScan)
            {
                nextFxScan = now + 0.1f;
                try
                {
                    ScanStunGrenades(now, s);
                }
                catch (Exception ex)
                {
                    if (fxLogs < 20)
                    {
                        fxLogs++;
                        Plugin.Log.LogWarning("[ScreenFx] grenade scan failed: " + ex.Message);
                    }
                }
            }

            // Each overlay overhangs every screen edge by 4% of W or H. With W = 1920, padX is
            // 76.8, so the overlay starts at -76.8 and is 2073.6 wide.
            float padX = W * 0.04f;
            float padY = H * 0.04f;
            Place(fxHurtRt, -padX, -padY, W + 2f * padX, H + 2f * padY);
            Place(fxWingRt, -padX, -padY, W + 2f * padX, H + 2f * padY);
            Place(fxHealRt, -padX, -padY, W + 2f * padX, H + 2f * padY);
            Place(fxFlashRt, -padX, -padY, W + 2f * padX, H + 2f * padY);

            // The duration is floored at 0.5 s. The alpha is 0.8 * (1 - t)^1.4, so halfway through
            // (t = 0.5) it is about 0.30, and it is zero from t = 1.
            float hurtDuration = Mathf.Max(0.5f, Plugin.HurtVignetteDuration.Value);
            float hurtT = (now - fxHurtAt) / hurtDuration;
            float hurtAlpha = Plugin.HurtVignetteEnabled.Value && hurtT < 1f ? Mathf.Pow(1f - Mathf.Clamp01(hurtT), 1.4f) * 0.8f : 0f;
            // A 0.06 s ramp from the damage moment makes the vignette fade in instead of popping.
            hurtAlpha *= Mathf.Clamp01((now - fxHurtAt) / 0.06f);
            SetFx(fxHurt, FxRed, hurtAlpha);

            // fxWingA moves toward 1 or 0 at 1 / FxWingIn or 1 / FxWingOut per second, so a full
            // fade takes FxWingIn or FxWingOut seconds.
            fxWingA = Mathf.MoveTowards(fxWingA, fxWingOn ? 1f : 0f, dt / (fxWingOn ? FxWingIn : FxWingOut));
            // The wing vignette pulses between 0.45 and 0.55 of fxWingA through a sine of 2.6
            // rad/s.
            SetFx(fxWing, FxBlue, fxWingA * (0.5f + 0.05f * Mathf.Sin(now * 2.6f)));

            // The heal vignette uses the same shape as hurt: 0.6 * (1 - t)^1.3, with a 0.08 s
            // fade-in, and the duration floored at 0.5 s.
            float healDuration = Mathf.Max(0.5f, Plugin.HealVignetteDuration.Value);
            float healT = (now - fxHealAt) / healDuration;
            float healAlpha = Plugin.HealVignetteEnabled.Value && healT < 1f ? Mathf.Pow(1f - Mathf.Clamp01(healT), 1.3f) * 0.6f * Mathf.Clamp01((now - fxHealAt) / 0.08f) : 0f;
            SetFx(fxHeal, FxGreen, healAlpha);

            // The flash holds at fxFlashPeak for FxFlashHold, then fades quadratically over at
            // least 1 s. With a 2 s fade, 1 s into the fade leaves left = 0.5, so the alpha is
            // 0.25 of the peak.
            float flashAlpha = 0f;
            if (Plugin.StunFlashEnabled.Value)
            {
                float fade = Mathf.Max(1f, Plugin.StunFlashDuration.Value);
                float since = now - fxFlashAt;
                if (since < FxFlashHold)
                {
                    flashAlpha = fxFlashPeak;
                }
                else if (since < FxFlashHold + fade)
                {
                    float left = 1f - (since - FxFlashHold) / fade;
                    flashAlpha = fxFlashPeak * left * left;
                }
            }
            SetFx(fxFlash, Color.white, flashAlpha);

            // Later siblings draw on top in uGUI, so while flashing the flash overlay goes last
            // among the overlays and the overlay root goes last under its parent. Otherwise the
            // root returns to first. The index checks avoid reordering on every frame.
            if (flashAlpha > 0.01f && fxFlashRt.GetSiblingIndex() != fxFlashRt.parent.childCount - 1)
            {
                fxFlashRt.SetAsLastSibling();
            }
            if (flashAlpha > 0.01f)
            {
                if (fxRt.GetSiblingIndex() != fxRt.parent.childCount - 1)
                {
                    fxRt.SetAsLastSibling();
                }
            }
            else if (fxRt.GetSiblingIndex() != 0)
            {
                fxRt.SetAsFirstSibling();
            }
        }

        /// <summary>
        /// An alpha at or below 0.004 hides the GameObject instead of drawing it transparent. The
        /// colour is written only when it differs from the current one.
        /// </summary>
        private static void SetFx(Image img, Color c, float a)
        {
            bool visible = a > 0.004f;
            Show(img.gameObject, visible);
            if (!visible)
            {
                return;
            }
            c.a = Mathf.Clamp01(a);
            if (img.color != c)
            {
                img.color = c;
            }
        }

        /// <summary>
        /// Matches rarity names in any case. Null, empty or unknown names give white.
        /// </summary>
        private static Color RarityColor(string r)
        {
            switch ((r ?? "").ToLowerInvariant())
            {
                case "common":
                    return new Color(0.25f, 0.95f, 0.35f, 1f);
                case "uncommon":
                    return new Color(0.25f, 0.6f, 1f, 1f);
                case "rare":
                    return new Color(0.7f, 0.3f, 1f, 1f);
                case "ultrarare":
                    return new Color(1f, 0.9f, 0.1f, 1f);
                default:
                    return Color.white;
            }
        }

        /// <summary>
        /// Draws a 64x64 anti-aliased triangle with corners (8,6), (8,58) and (58,32), so it points
        /// toward +x. On the right of a token it is mirrored by a negative x scale, so it always
        /// points at the token.
        /// </summary>
        private Sprite MakeArrowSprite()
        {
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[64 * 64];
            Vector2[] corners = { new Vector2(8f, 6f), new Vector2(8f, 58f), new Vector2(58f, 32f) };
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    float edgeDist = -1000f;
                    // The corners run clockwise, so each edge's left normal points outward. The
                    // largest signed distance over the three edges is negative inside the triangle
                    // and positive outside.
                    for (int k = 0; k < 3; k++)
                    {
                        Vector2 from = corners[k];
                        Vector2 dir = (corners[(k + 1) % 3] - from).normalized;
                        var normal = new Vector2(-dir.y, dir.x);
                        edgeDist = Mathf.Max(edgeDist, Vector2.Dot(p - from, normal));
                    }
                    // Coverage ramps across one pixel at each edge. A pixel centre 0.5 inside the
                    // left edge (x = 8.5) gets 1, one 0.5 outside (x = 7.5) gets 0, and a centre
                    // exactly on the edge gets 0.5.
                    float cover = Mathf.Clamp01(0.5f - edgeDist);
                    byte v = (byte)Mathf.RoundToInt(cover * 255f);
                    pixels[y * 64 + x] = new Color32(v, v, v, (byte)Mathf.RoundToInt(cover * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            // The sprite uses the whole texture, a centre pivot and 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Reports whether either Alt key is down. It tries the legacy Input.GetKey through
        /// reflection first, then the Input System's Keyboard.current.
        /// </summary>
        private bool AltHeld()
        {
            if (!tokKeysBroken)
            {
                try
                {
                    MethodInfo getKey = ReflectionUtil.GetTypeByName("UnityEngine.Input")?.GetMethod("GetKey", new[] { typeof(KeyCode) });
                    if (getKey != null)
                    {
                        if (getKey.Invoke(null, new object[] { KeyCode.LeftAlt }) is bool left && left)
                        {
                            return true;
                        }
                        if (getKey.Invoke(null, new object[] { KeyCode.RightAlt }) is bool right && right)
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                    // Once the legacy call throws, tokKeysBroken skips it from then on, both here
                    // and in WheelStep.
                    tokKeysBroken = true;
                }
            }
            // Reached when the legacy path is disabled, unavailable or reported no key. Any
            // failure here is swallowed and counts as not held.
            try
            {
                Type keyboardType = ReflectionUtil.GetTypeByName("UnityEngine.InputSystem.Keyboard");
                object keyboard = keyboardType?.GetProperty("current")?.GetValue(null, null);
                if (keyboard != null)
                {
                    foreach (string keyName in new[] { "leftAltKey", "rightAltKey" })
                    {
                        object key = keyboardType.GetProperty(keyName)?.GetValue(keyboard, null);
                        if (key?.GetType().GetProperty("isPressed")?.GetValue(key, null) is bool pressed && pressed)
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Turns the mouse wheel into +1 for up, -1 for down or 0, with the same legacy-first
        /// fallback and shared tokKeysBroken flag as AltHeld. Movement within ±0.01 is ignored.
        /// </summary>
        private int WheelStep()
        {
            if (!tokKeysBroken)
            {
                try
                {
                    PropertyInfo scrollProp = ReflectionUtil.GetTypeByName("UnityEngine.Input")?.GetProperty("mouseScrollDelta");
                    if (scrollProp != null && scrollProp.GetValue(null, null) is Vector2 scroll && Mathf.Abs(scroll.y) > 0.01f)
                    {
                        return scroll.y > 0f ? 1 : -1;
                    }
                }
                catch
                {
                    tokKeysBroken = true;
                }
            }
            try
            {
                Type mouseType = ReflectionUtil.GetTypeByName("UnityEngine.InputSystem.Mouse");
                object mouse = mouseType?.GetProperty("current")?.GetValue(null, null);
                // Reads Mouse.current.scroll.y through its parameterless ReadValue method, all by
                // reflection, so a missing mouse leaves every step null and the result is 0.
                object scrollCtl = mouse != null ? mouseType.GetProperty("scroll")?.GetValue(mouse, null) : null;
                object yCtl = scrollCtl?.GetType().GetProperty("y")?.GetValue(scrollCtl, null);
                MethodInfo readValue = yCtl?.GetType().GetMethod("ReadValue", Type.EmptyTypes);
                if (readValue != null && readValue.Invoke(yCtl, null) is float value && Mathf.Abs(value) > 0.01f)
                {
                    return value > 0f ? 1 : -1;
                }
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Deactivates the arrow and resets tokAnim, so the next activation grows the arrow from
        /// zero scale.
        /// </summary>
        private void HideTokFrame()
        {
            if (tokArrow != null && tokArrow.gameObject.activeSelf)
            {
                tokArrow.gameObject.SetActive(false);
            }
            tokAnim = 0f;
        }

        /// <summary>
        /// Lets the player hold Alt to toggle a selection mode, and move the selection through the
        /// visible tokens top to bottom with the wheel. A rarity-coloured arrow is drawn beside the
        /// selected token, with pop-in, bob and shake. All state lives in the tok* and alt* fields
        /// between frames.
        /// </summary>
        private void ScanTokenSelect()
        {
            try
            {
                InstallTokenHooks();
                Type tokenType = ReflectionUtil.GetTypeByName("CosmeticTokenUIElement");
                // If the token type is missing or a menu is open, the mode, the selection and the
                // Alt hold tracking are all reset.
                if (tokenType == null || IsMenuOpen())
                {
                    HideTokFrame();
                    tokSel = null;
                    tokActive = false;
                    altHeldSince = -1f;
                    altDone = false;
                    return;
                }
                var tokens = new List<Component>();
                foreach (UnityEngine.Object obj in UnityEngine.Object.FindObjectsOfType(tokenType))
                {
                    var comp = obj as Component;
                    if (comp != null && comp.gameObject.activeInHierarchy)
                    {
                        tokens.Add(comp);
                    }
                }
                // With no visible tokens the Alt timer is kept, so a hold already in progress
                // still counts.
                if (tokens.Count == 0)
                {
                    HideTokFrame();
                    tokSel = null;
                    tokActive = false;
                    return;
                }

                Transform canvasTf = hudCanvas != null ? hudCanvas.transform : null;
                // Measures height in the HUD canvas's local space, using jumpTransform when
                // present; it falls back to world y when there is no canvas.
                Func<Component, float> yOf = c =>
                {
                    Transform t = ReflectionUtil.Get(c, new[] { "jumpTransform" }) as Transform ?? c.transform;
                    if (canvasTf == null)
                    {
                        return t.position.y;
                    }
                    return canvasTf.InverseTransformPoint(t.position).y;
                };
                // Sorting in descending y makes index 0 the topmost token on screen.
                tokens.Sort((a, b) => yOf(b).CompareTo(yOf(a)));

                float now = Time.unscaledTime;
                // Alt must be held for TokAltHold seconds to toggle the mode. altDone limits each
                // press to one toggle, however long it is held, and releasing Alt re-arms it.
                if (AltHeld())
                {
                    if (altHeldSince < 0f)
                    {
                        altHeldSince = now;
                    }
                    if (!altDone && now - altHeldSince >= TokAltHold)
                    {
                        altDone = true;
                        tokActive = !tokActive;
                        // Turning the mode on clears the selection, so the topmost token is chosen
                        // below.
                        if (tokActive)
                        {
                            tokSel = null;
                            tokPulse = 0f;
                        }
                    }
                }
                else
                {
                    altHeldSince = -1f;
                    altDone = false;
                }

                // tokAnim reaches 1 in 0.28 s when turning on and falls to 0 in 0.16 s when
                // turning off. The arrow is still drawn during the fade-out.
                tokAnim = Mathf.MoveTowards(tokAnim, tokActive ? 1f : 0f, Time.unscaledDeltaTime / (tokActive ? 0.28f : 0.16f));
                if (!tokActive && tokAnim <= 0f)
                {
                    HideTokFrame();
                    return;
                }

                // The previous selection is found by reference in this scan's list. If it is no
                // longer visible, it is dropped.
                int selIndex = -1;
                if (tokSel != null)
                {
                    for (int i = 0; i < tokens.Count; i++)
                    {
                        if (ReferenceEquals(tokens[i], tokSel))
                        {
                            selIndex = i;
                            break;
                        }
                    }
                }
                if (selIndex < 0 && tokSel != null)
                {
                    tokSel = null;
                }

                // The wheel is read only while the mode is active; during a fade-out the arrow
                // stays on the last token.
                int step = tokActive ? WheelStep() : 0;
                // With nothing selected, the topmost token is picked and the hit shake starts. Any
                // wheel input in this frame is ignored.
                if (selIndex < 0 && tokActive && tokSel == null)
                {
                    tokSel = tokens[0];
                    selIndex = 0;
                    tokHitUntil = now + TokSelHitTime;
                }
                else if (step != 0)
                {
                    // Wheel up moves to a lower index, which is higher on screen. The clamp means
                    // there is no wrap: with 3 tokens, up on index 0 stays at 0 and nothing
                    // changes.
                    int next = Mathf.Clamp(selIndex + (step > 0 ? -1 : 1), 0, tokens.Count - 1);
                    if (next != selIndex)
                    {
                        tokSel = tokens[next];
                        selIndex = next;
                        tokPulse = 0f;
                        tokHitUntil = now + TokSelHitTime;
                        try
                        {
                            // JumpSet is invoked on the newly selected token when the method
                            // exists. Any exception is ignored, so the selection still moves.
                            tokenType.GetMethod("JumpSet", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null)?.Invoke(tokSel, null);
                        }
                        catch
                        {
                        }
                    }
                }
                if (tokSel == null)
                {
                    HideTokFrame();
                    return;
                }

                // The arrow targets the token's "Graphic" child when there is one, otherwise the
                // jump transform itself, if it is a RectTransform.
                Transform jump = ReflectionUtil.Get(tokSel, new[] { "jumpTransform" }) as Transform ?? ((Component)tokSel).transform;
                RectTransform graphic = jump.Find("Graphic") as RectTransform ?? jump as RectTransform;
                if (graphic == null || root == null)
                {
                    HideTokFrame();
                    return;
                }

                // The arrow is created once under root, anchored to the top-left corner, and
                // ignores raycasts so it cannot block clicks.
                if (tokArrow == null)
                {
                    if (tokArrowSprite == null)
                    {
                        tokArrowSprite = MakeArrowSprite();
                    }
                    var arrowGo = new GameObject("RepoHudPlusTokenArrow", typeof(RectTransform));
                    arrowGo.layer = root.gameObject.layer;
                    tokArrow = (RectTransform)arrowGo.transform;
                    tokArrow.SetParent(root, false);
                    tokArrow.anchorMin = tokArrow.anchorMax = new Vector2(0f, 1f);
                    tokArrowImg = arrowGo.AddComponent<Image>();
                    tokArrowImg.sprite = tokArrowSprite;
                    tokArrowImg.raycastTarget = false;
                }
                if (tokArrow.parent != root)
                {
                    tokArrow.SetParent(root, false);
                }
                if (!tokArrow.gameObject.activeSelf)
                {
                    tokArrow.gameObject.SetActive(true);
                }
                // It goes last under root so it draws above root's other children.
                tokArrow.SetAsLastSibling();

                // The midpoints of the four edges of the graphic are converted into root's local
                // space, so parent scale and offsets are accounted for.
                Rect rect = graphic.rect;
                Vector3 leftW = graphic.TransformPoint(new Vector3(rect.xMin, rect.center.y, 0f));
                Vector3 rightW = graphic.TransformPoint(new Vector3(rect.xMax, rect.center.y, 0f));
                Vector3 topW = graphic.TransformPoint(new Vector3(rect.center.x, rect.yMax, 0f));
                Vector3 bottomW = graphic.TransformPoint(new Vector3(rect.center.x, rect.yMin, 0f));
                Vector3 leftL = root.InverseTransformPoint(leftW);
                Vector3 rightL = root.InverseTransformPoint(rightW);
                Vector3 topL = root.InverseTransformPoint(topW);
                Vector3 bottomL = root.InverseTransformPoint(bottomW);

                // The arrow size is 1.3 times the token height, with a minimum of 14. A height of
                // 40 gives 52, and a bob amplitude of 52 * 0.08 = 4.16.
                float tokenHeight = Mathf.Abs(topL.y - bottomL.y);
                float size = Mathf.Max(14f, tokenHeight * 1.3f);
                float bob = Mathf.Sin(tokPulse * 7f) * size * 0.08f;
                // The arrow is placed on the side facing root's centre: a token in the left half
                // gets the arrow on its right.
                bool arrowRight = (leftL.x + rightL.x) / 2f < root.rect.center.x;
                tokArrow.sizeDelta = new Vector2(size, size);
                // The pivot sits on the edge facing the token, and on the right the negative x
                // scale mirrors the arrow so its tip points left.
                tokArrow.pivot = new Vector2(arrowRight ? 0f : 1f, 0.5f);
                // On the way in the scale eases out with overshoot; on the way out it shrinks
                // quadratically. Negative values are clamped to zero.
                float scale = tokActive ? EaseOutBack(tokAnim) : tokAnim * tokAnim;
                tokArrow.localScale = new Vector3((arrowRight ? -1f : 1f) * Mathf.Max(0f, scale), Mathf.Max(0f, scale), 1f);
                // The arrow sits 15% of its size away from the token's edge, and the bob moves it
                // toward and away from the token.
                float arrowX = arrowRight ? rightL.x + size * 0.15f - bob : leftL.x - size * 0.15f + bob;
                // hit starts at 1 when the selection changes and falls to 0 over TokSelHitTime. It
                // drives a Perlin shake of up to 7% of the size and a 45% blend toward white.
                float hit = Mathf.Clamp01((tokHitUntil - Time.unscaledTime) / TokSelHitTime);
                float noiseT = Time.unscaledTime * 60f;
                float shakeX = (Mathf.PerlinNoise(noiseT, 0.3f) - 0.5f) * 2f * size * 0.07f * hit;
                float shakeY = (Mathf.PerlinNoise(0.7f, noiseT) - 0.5f) * 2f * size * 0.07f * hit;
                // The local coordinates are centred, but the anchor is root's top-left, so xMin
                // and yMax are subtracted to convert them.
                tokArrow.anchoredPosition = new Vector2(arrowX - root.rect.xMin + shakeX, (topL.y + bottomL.y) / 2f - root.rect.yMax + shakeY);
                tokPulse += Time.unscaledDeltaTime;
                tokArrowImg.color = Color.Lerp(RarityColor(ReflectionUtil.Get(tokSel, new[] { "rarity" })?.ToString()), Color.white, 0.45f * hit);

                // The post-increment limits this log to the first three placements.
                if (tokRectLogs++ < 3)
                {
                    Plugin.Log.LogInfo("[TokenSelect] arrow at " + tokArrow.anchoredPosition.ToString("F0")
                        + " size " + size.ToString("F0")
                        + " side " + (arrowRight ? "right" : "left")
                        + " token height " + tokenHeight.ToString("F1")
                        + " root " + root.rect.size.ToString("F0"));
                }
            }
            catch (Exception ex)
            {
                // Errors are logged at most three times; later ones are silent.
                if (tokDiagErr++ < 3)
                {
                    Plugin.Log.LogWarning("[TokenSelect] " + ex.Message);
                }
            }
        }
    }
}
