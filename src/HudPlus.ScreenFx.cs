/*
 * Hooks the game's Sound playback through Harmony to note when the local player's tumble launch
 * sound plays, and builds hidden full-screen vignette and flash images under the HUD root.
 * Reflection finds the player's tumble object, that launch sound, and bool or numeric fields whose
 * names suggest wing, stun or launch state. It also detects healing by tracking other avatars'
 * health per instance id. RefreshLocalTumble must store fxLaunchSound before LaunchSoundPrefix can
 * match anything, and fxInst links the static prefix back to this HudPlus.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace RepoHudPlus {
    public partial class HudPlus {
        // --- launch sound: every Sound.Play* is watched for the local player's launch sound ---
        private void InstallLaunchHook() {
            // fxSoundHooked is set before any patching, so a failed or partial patch run is not
            // retried; only a missing Sound type returns early and tries again on a later call.
            if (fxSoundHooked) return;
            Type soundType = ReflectionUtil.GetTypeByName("Sound");
            if (soundType == null) return;   // not loaded yet; retry next pass
            fxSoundHooked = true;
            fxInst = this;
            try {
                var h = new HarmonyLib.Harmony("user.repo.hudplus.screenfx");
                // Harmony prefixes are static, so the prefix reaches this component through the
                // static fxInst set just above.
                var pre = new HarmonyLib.HarmonyMethod(typeof(HudPlus).GetMethod(
                    nameof(LaunchSoundPrefix), BindingFlags.Static | BindingFlags.NonPublic));
                var watched = new List<string>();
                foreach (MethodInfo m in soundType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                                                              BindingFlags.Instance | BindingFlags.DeclaredOnly)) {
                    // Only methods declared on Sound itself are patched; abstract ones,
                    // special-name members such as property accessors, and generic ones are
                    // skipped because they cannot be patched directly.
                    if (m.IsAbstract || m.IsSpecialName || m.ContainsGenericParameters) continue;
                    // The match is case-sensitive, so "PlayLoop" is watched but "playLoop" is not.
                    if (!m.Name.StartsWith("Play", StringComparison.Ordinal)) continue;
                    // Each method is patched on its own so one failure only logs a warning. The
                    // log entry records the name and parameter count to tell overloads apart.
                    try { h.Patch(m, prefix: pre); watched.Add(m.Name + "(" + m.GetParameters().Length + ")"); }
                    catch (Exception pe) { Plugin.Log.LogWarning("[ScreenFx] could not watch Sound." + m.Name + ": " + pe.Message); }
                }
                Plugin.Log.LogInfo("[ScreenFx] watching the launch sound: " + string.Join(", ", watched.ToArray()));
            } catch (Exception e) { Plugin.Log.LogWarning("[ScreenFx] launch hook failed: " + e.Message); }
        }
        /// <summary>
        /// Harmony fills __instance with the Sound object being played; the check keeps only the
        /// exact object stored as this player's launch sound.
        /// </summary>
        private static void LaunchSoundPrefix(object __instance) {
            HudPlus inst = fxInst;
            if (inst == null || inst.fxLaunchSound == null || __instance != inst.fxLaunchSound) return;
            inst.fxLaunchAt = Time.unscaledTime;
            // Only the first 15 launches are logged, so a long session cannot flood the log.
            if (inst.fxLaunchLogs < 15) { inst.fxLaunchLogs++; Plugin.Log.LogInfo("[ScreenFx] tumble launch (your launch sound played)"); }
        }
        private void RefreshLocalTumble(object pa, float now) {
            // Re-resolves the tumble at most once per second, but at once while no tumble is
            // cached.
            if (now < nextFxTumble && fxLocalTumble != null) return;
            nextFxTumble = now + 1f;
            Type tumbleType = ReflectionUtil.GetTypeByName("PlayerTumble");
            var comp = pa as Component;
            object tumble = null;
            // The true argument includes inactive children, so a disabled tumble object is still
            // found.
            if (tumbleType != null && comp != null) tumble = comp.GetComponentInChildren(tumbleType, true);
            // Falls back to a member named "tumble" or "playerTumble" on the avatar when the
            // component search finds nothing.
            if (tumble == null) tumble = ReflectionUtil.Get(pa, "tumble", "playerTumble");
            fxLocalTumble = tumble;
            // Losing the tumble also clears the launch sound, so LaunchSoundPrefix stops matching
            // until one is found again.
            fxLaunchSound = tumble != null ? ReflectionUtil.Get(tumble, "tumbleLaunchSound") : null;
        }

        // --- screen effects: edge vignettes, healing + stun flashes ---
        // A smooth falloff bitmap (white, alpha rising towards the edges): corners full,
        // mid-edges soft.
        private static Sprite MakeVignetteSprite() {
            const int SZ = 128;
            var tex = new Texture2D(SZ, SZ, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[SZ * SZ];
            for (int y = 0; y < SZ; y++)
                for (int x = 0; x < SZ; x++) {
                    // u and v map pixel centres to the range -1..1, so the texture centre is
                    // (0,0).
                    float u = (x + 0.5f) / SZ * 2 - 1, v = (y + 0.5f) / SZ * 2 - 1;
                    // Weighting u by 0.85 makes the falloff slower sideways. Alpha reaches about
                    // 196 at the middle of the top and bottom edges, about 155 at the left and
                    // right middles, and 255 in the corners.
                    float d = Mathf.Sqrt(u * u * 0.85f + v * v) / 1.2f;   // 0 at the centre
                    float raw = Mathf.Clamp01((d - 0.38f) / 0.62f);
                    float a = raw * raw * (3 - 2 * raw);                  // smoothstep feather
                    // Raising to 1.25 thins the soft inner part of the feather a little more than
                    // the smoothstep alone.
                    a = Mathf.Pow(a, 1.25f);
                    px[y * SZ + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255));
                }
            tex.SetPixels32(px); tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, SZ, SZ), new Vector2(0.5f, 0.5f), 100f);
        }
        private void BuildScreenFx() {
            // Both sprites are made once and reused when the overlay is rebuilt under a new root.
            if (fxVigSprite == null) fxVigSprite = MakeVignetteSprite();
            if (fxWhiteSprite == null) {
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                t.SetPixels32(new Color32[]{ new Color32(255,255,255,255), new Color32(255,255,255,255), new Color32(255,255,255,255), new Color32(255,255,255,255) });
                t.Apply();
                fxWhiteSprite = Sprite.Create(t, new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f), 100f);
            }
            // Each Image child is a separate full overlay; later siblings draw on top, so the stun
            // flash covers the heal, wings and hurt vignettes.
            fxRt = NewRt("ScreenFx", root);
            fxRt.sizeDelta = Vector2.zero;
            fxHurtRt = NewRt("HurtVignette", fxRt);
            fxHurt = fxHurtRt.gameObject.AddComponent<Image>();
            fxHurt.sprite = fxVigSprite; fxHurt.raycastTarget = false; fxHurt.color = Color.clear;
            fxWingRt = NewRt("WingsVignette", fxRt);
            fxWing = fxWingRt.gameObject.AddComponent<Image>();
            fxWing.sprite = fxVigSprite; fxWing.raycastTarget = false; fxWing.color = Color.clear;
            fxHealRt = NewRt("HealVignette", fxRt);
            fxHeal = fxHealRt.gameObject.AddComponent<Image>();
            fxHeal.sprite = fxVigSprite; fxHeal.raycastTarget = false; fxHeal.color = Color.clear;
            fxFlashRt = NewRt("StunFlash", fxRt);
            fxFlash = fxFlashRt.gameObject.AddComponent<Image>();
            // The stun flash uses the plain 2x2 white sprite for an even tint; the vignettes use
            // the edge falloff sprite.
            fxFlash.sprite = fxWhiteSprite; fxFlash.raycastTarget = false; fxFlash.color = Color.clear;
            fxRt.SetAsFirstSibling();   // drawn behind the rest of the HUD
            // Everything starts clear and inactive and is drawn only once something turns an
            // effect on.
            fxHurt.gameObject.SetActive(false); fxWing.gameObject.SetActive(false); fxFlash.gameObject.SetActive(false); fxHeal.gameObject.SetActive(false);
        }

        // --- the local player's wing/stun state, found by field name ---
        private static object LocalPlayer() {
            // Returns null, not a dead reference, when ReflectionUtil.Alive rejects the value read
            // as "instance" from the PlayerAvatar type.
            object pa = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PlayerAvatar"), "instance");
            return ReflectionUtil.Alive(pa) ? pa : null;
        }
        /// <summary>
        /// True if n contains any of the fragments, ignoring case. For example, "isFlying" matches
        /// "fly".
        /// </summary>
        private static bool NameHas(string n, params string[] k) {
            foreach (var t in k) if (n.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
        private void FindPlayerFxFields(object pa) {
            fxWingFields.Clear(); fxStunFields.Clear();
            // fxFieldsOwner records which avatar these cached field lists were built for.
            fxFieldsOwner = pa;
            foreach (object obj in PlayerFxObjects(pa)) {
                if (obj == null) continue;
                foreach (FieldInfo f in obj.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
                    string nm = f.Name; Type t = f.FieldType;
                    // Only bool, float and int fields are candidates, as those are the types
                    // FxFieldActive can read.
                    bool flag = t == typeof(bool), num = t == typeof(float) || t == typeof(int);
                    if (!flag && !num) continue;
                    // A wing field must say "wing" and none of the excluded words. Bools need an
                    // activity word, numbers a timer word, so a field like "wingUpgradeLevel" is
                    // dropped.
                    if (NameHas(nm, "wing") && !NameHas(nm, "upgrade", "level", "count", "owned", "have", "unlock", "max", "cost", "sound", "audio", "particle", "effect", "prefab")) {
                        if (flag && NameHas(nm, "active", "fly", "flying", "using")) fxWingFields.Add(f);
                        else if (num && NameHas(nm, "timer", "time", "left", "duration", "remain")) fxWingFields.Add(f);
                    }
                    // Any bool named with "stun" counts, but a number needs a timer word.
                    // "grenade" is excluded so item fields are not taken as the player's own stun.
                    if (NameHas(nm, "stun") && !NameHas(nm, "immune", "resist", "upgrade", "cooldown", "max", "sound", "audio", "particle", "effect", "prefab", "grenade"))
                        if (flag || (num && NameHas(nm, "timer", "time", "left", "remain"))) fxStunFields.Add(f);
                }
            }
            // "is this player's tumble launch ACTIVE" flags on the avatar
            fxLaunchMembers.Clear();
            // Launch flags are searched only on the avatar and must contain both "launch" and
            // "active" in the name.
            foreach (FieldInfo f in pa.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (f.FieldType == typeof(bool) && NameHas(f.Name, "launch") && NameHas(f.Name, "active")) fxLaunchMembers.Add(f);
            foreach (PropertyInfo p in pa.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (p.PropertyType == typeof(bool) && p.CanRead && p.GetIndexParameters().Length == 0 && NameHas(p.Name, "launch") && NameHas(p.Name, "active")) fxLaunchMembers.Add(p);
            Plugin.Log.LogInfo("[ScreenFx] launch flags: " + string.Join(", ", fxLaunchMembers.ConvertAll(m => m.Name).ToArray()));
            Plugin.Log.LogInfo("[ScreenFx] fields found: wings=[" + string.Join(", ", fxWingFields.ConvertAll(f => f.DeclaringType.Name + "." + f.Name).ToArray()) +
                "] stun=[" + string.Join(", ", fxStunFields.ConvertAll(f => f.DeclaringType.Name + "." + f.Name).ToArray()) + "]");
        }
        /// <summary>
        /// The order here decides which object FxFieldOwnerFor picks. Entries may be null when a
        /// type or member is missing, so callers must skip nulls.
        /// </summary>
        private static IEnumerable<object> PlayerFxObjects(object pa) {
            yield return pa;
            yield return ReflectionUtil.Get(pa, "tumble", "playerTumble");
            yield return ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PlayerController"), "instance");
            yield return ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PlayerTumble"), "instance");
        }
        /// <summary>
        /// Returns the first candidate whose type is or derives from the field's declaring type. A
        /// field declared on PlayerTumble skips the avatar and resolves to the tumble.
        /// </summary>
        private object FxFieldOwnerFor(FieldInfo f, object pa) {
            foreach (object obj in PlayerFxObjects(pa))
                if (obj != null && f.DeclaringType.IsAssignableFrom(obj.GetType())) return obj;
            return null;
        }
        private bool FxFieldActive(FieldInfo f, object pa) {
            object obj = FxFieldOwnerFor(f, pa);
            if (obj == null) return false;
            // A bool is used as is, a float counts above 0.01, and an int above 0. Any other
            // value, or a read that throws, reads as inactive.
            try { object v = f.GetValue(obj); if (v is bool) return (bool)v; if (v is float) return (float)v > 0.01f; if (v is int) return (int)v > 0; } catch { }
            return false;
        }
        // a bool flag on an opaque object, through field or property
        private static bool ReadMemberBool(MemberInfo m, object o) {
            try {
                // A non-bool value or a failed read gives false, never an exception.
                if (m is FieldInfo f) { object v = f.GetValue(o); return v is bool && (bool)v; }
                if (m is PropertyInfo p) { object v = p.GetValue(o,null); return v is bool && (bool)v; }
            } catch { }
            return false;
        }
        private void TriggerHeal(float now, string why) {
            // When the option is off no heal time is stored, so nothing starts the heal vignette
            // from here.
            if (!Plugin.HealVignetteEnabled.Value) return;
            fxHealAt = now;
            if (fxLogs < 40) { fxLogs++; Plugin.Log.LogInfo("[ScreenFx] heal (" + why + ")"); }
        }
        // heal detector: another player's HP went UP while you held them or stood next to them
        private void ScanHealGiven(object pa, float now) {
            Type paT = ReflectionUtil.GetTypeByName("PlayerAvatar");
            if (paT == null) return;
            var me = pa as Component;
            // HealGrabPlayer's result is compared by instance id to tell whether this avatar is
            // the one being held.
            var target = HealGrabPlayer() as Component;
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsByType(paT,
                     FindObjectsInactive.Exclude, FindObjectsSortMode.None)) {
                var av = o as Component;
                if (av == null || av == me) continue;
                object hp = ReflectionUtil.Get(av, "playerHealth");
                float cur = ReflectionUtil.Float(hp, "health");
                // Unreadable health is skipped without touching the cache, so the next good
                // reading is compared to the last good one.
                if (float.IsNaN(cur)) continue;
                int id = av.GetInstanceID();
                float prev;
                // It fires only on a rise of more than 0.5 from a known value above 0.5. Going
                // from 40 to 65 logs "gave +25", while a first sighting or a revive from 0 only
                // records the value.
                if (fxAvHp.TryGetValue(id, out prev) && prev > 0.5f && cur > prev + 0.5f) {
                    bool holding = target != null && target.GetInstanceID() == id;
                    // Being within 4 world units of the other player counts as healing them even
                    // without holding them.
                    bool near = me != null && Vector3.Distance(me.transform.position, av.transform.position) < 4f;
                    if (holding || near) TriggerHeal(now, "gave +" + Math.Round(cur - prev) + (holding ? ", holding them" : ", next to you"));
                }
                // Every readable value is stored, including drops, so the next frame compares
                // against the latest health.
                fxAvHp[id] = cur;
            }
        }

        // one-time dump of the tumble/wing/stun fields, so the state can be read off exactly
        private void LogFxFieldsOnce(object pa) {
            // fxDumped keeps the dump to one run for this HudPlus, however often this is called.
            if (fxDumped) return;
            fxDumped = true;
            ReflectionUtil.Dump("PlayerTumble", "wing", "tumbl", "stun", "launch");
            ReflectionUtil.Dump("PlayerAvatar", "launch");
            ReflectionUtil.Dump("PlayerAvatar", "wing", "stun");
            ReflectionUtil.Dump("PlayerController", "wing", "stun");
            ReflectionUtil.Dump("ItemGrenade", "stun", "active", "explo", "timer");
        }
    }
}
