/*
 * Reads the game's state by reflection to drive two HUD features: a deaf-mode heart icon that
 * beats faster the nearer a monster is, and a readout for the monster the player (or the spectated
 * player) is holding. ScanEnemies stores the distance to the nearest monster in heartDist, and
 * UpdateDeafHeart turns that into a stage, a pose and an animation each frame. For damage,
 * InstallEnemyHooks patches the game's Hurt and HurtRPC with a Harmony prefix. That prefix feeds
 * OnEnemyHurt, which sums damage per health component into enHurtSum and enRpcSum. TickEnemyTracks
 * prunes or resets those sums, and ReadEnemy uses them to lower the health it reads when this
 * machine is not the host. All of these methods share the class's fields, so ScanEnemies must run
 * before the stage is computed, and the hooks must be installed before any sums can exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        /// <summary>
        /// Runs at most every 0.25 s of unscaled time; between scans heartDist keeps its last
        /// value. When a scan runs, heartDist is reset to float.MaxValue first, so a missing
        /// player, a missing Enemy type, no spawned monster or an exception all leave it at
        /// MaxValue, which later maps to the calm stage.
        /// </summary>
        void ScanEnemies()
        {
            if (Time.unscaledTime < nextEnemyScan)
                return;
            nextEnemyScan = Time.unscaledTime + 0.25f;
            heartDist = float.MaxValue;
            try
            {
                // The static PlayerAvatar instance is read by reflection; without a player there
                // is nothing to measure from.
                Component player = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PlayerAvatar"), "instance") as Component;
                if (player == null) return;
                System.Type enemyType = ReflectionUtil.GetTypeByName("Enemy");
                if (enemyType == null)
                {
                    // The warning is written once per run, guarded by its own flag.
                    if (!enemyTypeMissingLogged) { enemyTypeMissingLogged = true; Plugin.Log.LogWarning("[Deaf Mode] the game's 'Enemy' type was not found: the heart stays calm"); }
                    return;
                }
                Vector3 me = player.transform.position;
                int n = 0;
                foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(enemyType))
                {
                    Component c = o as Component;
                    if (c == null || !c.gameObject.activeInHierarchy) continue;
                    object parent = ReflectionUtil.Get(o, "EnemyParent");
                    // A monster whose parent reports Spawned as false is skipped; if Spawned is
                    // not a bool, the monster still counts.
                    if (ReflectionUtil.Alive(parent)) { object sp = ReflectionUtil.Get(parent, "Spawned"); if (sp is bool && !(bool)sp) continue; }
                    Vector3 p = c.transform.position;
                    // Measures to CenterTransform when the monster has one, otherwise to its root
                    // position.
                    Transform tr = ReflectionUtil.Get(o, "CenterTransform") as Transform;
                    if (tr != null) p = tr.position;
                    n++;
                    float d = Vector3.Distance(me, p);
                    if (d < heartDist) heartDist = d;
                }
                // enemyLogged is shared with the catch block, so only the first successful scan or
                // the first failure is logged, whichever comes first.
                if (!enemyLogged && n > 0)
                {
                    enemyLogged = true;
                    Plugin.Log.LogInfo("[Deaf Mode] monsters in the level: " + n + ", nearest " + heartDist.ToString("F1") + " m");
                }
            }
            catch (Exception ex)
            {
                if (!enemyLogged)
                {
                    enemyLogged = true;
                    Plugin.Log.LogWarning("[Deaf Mode] monster scan failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// An exponential decay from 1 at x = 0: at x = 0.05 it gives exp(-0.7) ≈ 0.50, and at x =
        /// 0.22 about 0.046, so each beat is a sharp spike.
        /// </summary>
        static float Pulse(float x)
        {
            // Zero before the beat starts, so the second beat stays silent until the phase reaches
            // 0.22.
            if (x < 0f) return 0f;
            return Mathf.Exp(-x * 14f);
        }

        /// <summary>
        /// Called per frame; s multiplies every pixel amount and H is the height the icon is laid
        /// out against. It chooses a pose from the stage or from death, cross-fades pose changes,
        /// animates the beat or the break, then places the icon.
        /// </summary>
        void UpdateDeafHeart(float W, float H, float s)
        {
            if (!Plugin.DeafEnabled.Value || !inLevel || inShop)
            {
                // The null check covers the case where the icon UI has not been built yet.
                if (heartRt != null) Show(heartRt.gameObject, false);
                return;
            }
            EnsureHeartUi();
            // Clamping dt to 0.05 keeps a hitch from jumping the phase or the fades; a 0.2 s frame
            // advances them only as if 0.05 s had passed.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            object cam = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("SpectateCamera"), "instance");
            // Spectating is treated as the player's death. heartBreakT resets only on the
            // transition, so the break animation plays once per death.
            bool spec = cam != null && IsSpectating(cam);
            if (spec && !heartDead)
            {
                heartDead = true;
                heartBreakT = 0f;
                Plugin.Log.LogInfo("[Deaf Mode] the heart breaks");
            }
            if (!spec) heartDead = false;

            // ScanEnemies is throttled, so heartDist can be up to 0.25 s old. Thresholds are
            // tested nearest first; with Stage2 = 20, Stage3 = 10 and Stage4 = 5, a distance of 7
            // gives stage 2. A higher stage is taken at once, while a lower one waits 1.5 s and
            // then drops straight to the wanted stage; from 3 to 0 it does not step down.
            ScanEnemies();
            // Stage from the distance to the nearest monster (no monster at all: calm).
            int want = heartDist <= Plugin.DeafStage4.Value ? 3
                     : heartDist <= Plugin.DeafStage3.Value ? 2
                     : heartDist <= Plugin.DeafStage2.Value ? 1
                     : 0;
            // Stage: hold the higher one for a moment even if the monster moves away, but drop after 1.5 seconds.
            if (want >= heartStage) { heartStage = want; heartLastWarranted = Time.unscaledTime; }
            else if (Time.unscaledTime - heartLastWarranted > 1.5f) { heartStage = want; heartLastWarranted = Time.unscaledTime; }

            // Pose: dead pose while spectating, otherwise the current stage. The pose lying before it stays on top,
            // fading out, so the change does not cut. The first pose is applied at once, without a fade
            int pose = heartDead ? 4 : heartStage;
            // Sprites 0 to 3 are the stages and 4 is the dead pose. A negative heartSpriteIdx
            // means nothing has been shown yet, so there is no previous pose to fade.
            if (pose != heartSpriteIdx)
            {
                if (heartSpriteIdx >= 0)
                {
                    heartPrevImg.sprite = heartSprites[heartSpriteIdx];
                    heartPrevFade = 1f;
                }
                heartImg.sprite = heartSprites[pose];
                heartSpriteIdx = pose;
            }
            // Moving by dt/0.35 per frame takes the old pose from fully visible to gone in 0.35 s.
            heartPrevFade = Mathf.MoveTowards(heartPrevFade, 0f, dt / 0.35f);
            heartPrevImg.color = new Color(1, 1, 1, heartPrevFade);
            heartPrevImg.enabled = heartPrevFade > 0.01f;

            float scale = 1f, shx = 0f, shy = 0f, rot = 0f;
            if (heartDead)
            {
                // At heartBreakT = 0 the scale peaks at 1.28 and decays at rate 9. The shake, up
                // to 7·s pixels and 12 degrees, decays as exp(-4.5·t) and is near 1% after one
                // second.
                heartBreakT += dt;
                // Annihilation: a short spasm before the cut-off, then a decay of the shake.
                scale = 1f + 0.28f * Mathf.Exp(-heartBreakT * 9f);
                float a = Mathf.Exp(-heartBreakT * 4.5f);
                float t = Time.unscaledTime * 55f;
                // PerlinNoise returns values around 0..1, so subtracting 0.5 and doubling gives
                // roughly -1..1. The fixed second coordinates differ per channel, which keeps x, y
                // and rotation from moving together.
                shx = (Mathf.PerlinNoise(t, 0.3f) - 0.5f) * 2f * 7f * s * a;
                shy = (Mathf.PerlinNoise(0.7f, t) - 0.5f) * 2f * 7f * s * a;
                rot = (Mathf.PerlinNoise(t, 5.1f) - 0.5f) * 2f * 12f * a;
            }
            else
            {
                // HeartPeriod is in seconds per beat for each stage. Subtracting the floor wraps
                // the phase back into 0..1.
                heartPhase += dt / HeartPeriod[heartStage];
                heartPhase -= Mathf.Floor(heartPhase);
                // A main beat at phase 0 and a second beat of 0.6 height at phase 0.22. At phase
                // 0.22 the total is about 0.046 + 0.6 ≈ 0.65.
                float beat = Pulse(heartPhase) + 0.6f * Pulse(heartPhase - 0.22f);
                scale = 1f + HeartAmp[heartStage] * beat;
                // The tremor only appears at the top stage when the option is on; it is smaller
                // than the break shake and does not decay.
                if (heartStage == 3 && Plugin.DeafShake.Value)
                {
                    float t = Time.unscaledTime * 38f;
                    shx = (Mathf.PerlinNoise(t, 0.3f) - 0.5f) * 2f * 2.6f * s;
                    shy = (Mathf.PerlinNoise(0.7f, t) - 0.5f) * 2f * 2.6f * s;
                    rot = (Mathf.PerlinNoise(t, 5.1f) - 0.5f) * 2f * 4f;
                }
            }

            // Slide out of the way while the map tool is active.
            float target = LocalMapToolActive() ? 1f : 0f;
            // Each frame covers 1 − exp(−14·dt) of the remaining distance, which does not depend
            // on frame rate; at 60 fps that is about 21% per frame. The snap below ends the slide
            // exactly at its target.
            heartSlide += (target - heartSlide) * (1f - Mathf.Exp(-14f * dt));
            if (Mathf.Abs(target - heartSlide) < 0.002f) heartSlide = target;

            // Disappearing: the pose slowly fades out, and after that it is not drawn at all.
            float alpha = heartDead ? Mathf.Clamp01(1f - (heartBreakT - 1.8f) / 0.5f) : 1f;
            // While dead, alpha stays at 1 until heartBreakT reaches 1.8 s, then falls linearly to
            // 0 at 2.3 s. The previous pose is multiplied by the same alpha so both layers vanish
            // together.
            heartImg.color = new Color(1, 1, 1, alpha);
            heartPrevImg.color = new Color(1, 1, 1, heartPrevFade * alpha);
            // The icon is hidden once it has almost fully slid away or faded out.
            bool show = heartSlide < 0.995f && alpha > 0.01f;
            Show(heartRt.gameObject, show);
            if (!show) return;

            // y is measured downward, since it is negated when applied. Its base value leaves the
            // icon's lower edge 18·s short of H.
            float size = Plugin.DeafSize.Value * s;
            float x = 40f * s + Plugin.DeafOffsetX.Value * s;
            // While spectating, the Min keeps the icon's lower edge at least 6·s above
            // specBlockTop, with the same vertical offset applied.
            float y = H - 18f * s - size + Plugin.DeafOffsetY.Value * s;
            // While spectating, stay above the spectator info panel.
            if (heartDead && specBlockTop > 0f)
                y = Mathf.Min(y, specBlockTop - size - 6f * s + Plugin.DeafOffsetY.Value * s);
            // At heartSlide = 1 the icon moves down by size + 60·s, so its top edge lands at H +
            // 42·s, past H.
            y += heartSlide * (size + 60f * s);
            heartRt.sizeDelta = new Vector2(size, size);
            // x and y describe the icon's top-left corner; half the size is added to reach its
            // middle, and the shake is added in pixels.
            heartRt.anchoredPosition =
                new Vector2(x + size / 2f + shx, -(y + size / 2f) + shy);
            heartRt.localScale = new Vector3(scale, scale, 1f);
            heartRt.localRotation = Quaternion.Euler(0f, 0f, rot);
        }

        /// <summary>
        /// Runs every 0.4 s over the tracked health components. Destroyed ones are collected in
        /// enTickDel and removed after the loop, because the dictionary cannot change while it is
        /// being enumerated.
        /// </summary>
        void TickEnemyTracks(float now)
        {
            if (now < nextEnTick) return;
            nextEnTick = now + 0.4f;
            enTickDel.Clear();
            foreach (KeyValuePair<int, Component> kv in enTrackC)
            {
                Component c = kv.Value;
                int id = kv.Key;
                if (c == null) { enTickDel.Add(id); continue; }
                // dead is read by reflection; a value that is not a bool counts as alive.
                bool gone = !c.gameObject.activeInHierarchy
                    || (ReflectionUtil.Get(c, "dead") is bool dead && dead);
                // Inactive or dead components stay tracked but are marked in enGone, so a later
                // revival can be detected.
                if (gone) { enGone.Add(id); continue; }
                if (enGone.Remove(id))
                {
                    // The monster came back to life: count its damage from zero again, or the first hit would already look like death.
                    enHurtSum.Remove(id);
                    enRpcSum.Remove(id);
                    // enHookLogs is shared with OnEnemyHurt, which stops logging at 14; this path
                    // allows logging up to 30.
                    if (enHookLogs < 30) { enHookLogs++;
                        Plugin.Log.LogInfo("[EnemyView] a monster came back to life: " + PathOf(c.transform) + " (damage count cleared)"); }
                }
            }
            // A destroyed component loses its tracking, its gone mark and both damage sums.
            foreach (int id in enTickDel) { enTrackC.Remove(id); enGone.Remove(id); enHurtSum.Remove(id); enRpcSum.Remove(id); }
        }

        /// <summary>
        /// Reads Photon's IsMasterClient under either type name. Any result that is not a bool,
        /// such as a missing type, counts as being the host.
        /// </summary>
        static bool IsHostNow()
        {
            object a = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("Photon.Pun.PhotonNetwork") ?? ReflectionUtil.GetTypeByName("PhotonNetwork"), "IsMasterClient");
            return !(a is bool) || (bool)a;   // not connected: you are the host of your own game
        }

        /// <summary>
        /// enHooked is set only after EnemyHealth exists, so calls made before that simply retry.
        /// enHookInst lets the static prefix reach this instance. Every declared instance overload
        /// named Hurt or HurtRPC is patched, and a failure on one method is logged and skipped.
        /// Other methods whose names mention hurt, damage or health are only listed in the log.
        /// </summary>
        void InstallEnemyHooks()
        {
            if (enHooked) return;
            System.Type eh = ReflectionUtil.GetTypeByName("EnemyHealth");
            if (eh == null) return;   // retried later, once the type exists
            enHooked = true;
            enHookInst = this;
            try
            {
                Harmony h = new Harmony("user.repo.hudplus.enemy");
                // The prefix is looked up by name as a private static method of this class.
                HarmonyMethod pre = new HarmonyMethod(typeof(HudPlus).GetMethod("EnemyHurtPrefix", BindingFlags.NonPublic | BindingFlags.Static));
                List<string> patched = new List<string>();
                List<string> others = new List<string>();
                foreach (MethodInfo m in eh.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // Skips abstract methods, special-name members such as property accessors, and
                    // open generic methods.
                    if (m.IsAbstract || m.IsSpecialName || m.ContainsGenericParameters) continue;
                    if (m.Name == "Hurt" || m.Name == "HurtRPC")
                    {
                        try { h.Patch(m, prefix: pre); patched.Add(m.Name + "(" + m.GetParameters().Length + ")"); }
                        catch (Exception ex) { Plugin.Log.LogWarning("[EnemyView] could not watch " + m.Name + ": " + ex.Message); }
                    }
                    else if (m.Name.IndexOf("hurt", StringComparison.OrdinalIgnoreCase) >= 0
                          || m.Name.IndexOf("damage", StringComparison.OrdinalIgnoreCase) >= 0
                          || m.Name.IndexOf("health", StringComparison.OrdinalIgnoreCase) >= 0)
                        others.Add(m.Name + "(" + m.GetParameters().Length + ")");
                }
                Plugin.Log.LogInfo("[EnemyView] watching the damage: " + string.Join(", ", patched.ToArray())
                    + " | other health methods: " + string.Join(", ", others.ToArray()));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[EnemyView] hooks failed: " + ex.Message); }
        }

        // Runs on whatever machine the hit happens on: the host gets it from Hurt, everyone else from HurtRPC.
        static void EnemyHurtPrefix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            // Any exception is swallowed so the game's own Hurt is never interrupted. The prefix
            // returns void, so the patched method always runs afterwards.
            try { if (enHookInst != null) enHookInst.OnEnemyHurt(__instance, __args, __originalMethod.Name); } catch { }
        }

        /// <summary>
        /// The amount is the first int or float among the arguments, in order; arguments (5, a
        /// Vector3, …) give 5. Zero or negative amounts are ignored. HurtRPC hits go to enRpcSum
        /// and every other patched name goes to enHurtSum. Both are keyed by the instance id of the
        /// hit health component, which ReadEnemy looks up with the id of the health component it
        /// finds.
        /// </summary>
        void OnEnemyHurt(object inst, object[] args, string name)
        {
            Component c = inst as Component;
            if (c == null) return;
            float amt = 0f;
            if (args != null)
                foreach (object a in args)
                {
                    if (a is int) { amt = (int)a; break; }       // take the first argument that says how hurt it is
                    if (a is float) { amt = (float)a; break; }
                }
            if (amt <= 0f) return;
            Dictionary<int, float> sum = name == "HurtRPC" ? enRpcSum : enHurtSum;
            int id = c.GetInstanceID();
            // Registering the component lets TickEnemyTracks prune it or notice its death.
            enTrackC[id] = c;
            // A hit on a component marked gone means it came back, so both sums restart before
            // this hit is added.
            if (enGone.Remove(id)) { enHurtSum.Remove(id); enRpcSum.Remove(id); }   // the monster came back to life
            // On the first hit, TryGetValue leaves prev at 0.
            sum.TryGetValue(id, out float prev);
            sum[id] = prev + amt;
            if (enHookLogs < 14)
            {
                enHookLogs++;
                Plugin.Log.LogInfo("[EnemyView] " + name + " -" + amt + " on " + PathOf(c.transform)
                    + " (host here: " + IsHostNow() + ", total Hurt=" + (enHurtSum.TryGetValue(id, out float a) ? a : 0f)
                    + " RPC=" + (enRpcSum.TryGetValue(id, out float b) ? b : 0f) + ")");
            }
        }

        /// <summary>
        /// Looks for an EnemyParent above the monster, including inactive objects, and otherwise
        /// anywhere under its root. If enemyName is blank, the root object's name is used with
        /// "(Clone)" and "Enemy - " removed, so "Enemy - Foo(Clone)" becomes "FOO".
        /// </summary>
        string EnemyNameOf(Component en)
        {
            System.Type parentType = ReflectionUtil.GetTypeByName("EnemyParent");
            object parent = parentType == null ? null
                : (en.GetComponentInParent(parentType, true)
                   ?? en.transform.root.GetComponentInChildren(parentType, true));
            // The dump runs only on the first call.
            if (!enNameDumped) { enNameDumped = true; ReflectionUtil.Dump("EnemyParent", "name"); }
            string name = (ReflectionUtil.Get(parent, "enemyName") ?? "").ToString();
            if (string.IsNullOrWhiteSpace(name))
                name = en.transform.root.name.Replace("(Clone)", "").Replace("Enemy - ", "").Trim();
            return name.ToUpperInvariant();
        }

        /// <summary>
        /// Searches every HurtCollider, including inactive ones, under the EnemyParent, or else
        /// under the monster's parent or the monster itself. It keeps the largest damage read from
        /// the candidate field names. NaN readings are skipped, so the result is 0 when nothing is
        /// readable.
        /// </summary>
        float ReadEnemyAttack(Component en)
        {
            System.Type hcType = ReflectionUtil.GetTypeByName("HurtCollider");
            if (hcType == null) return 0f;
            if (!atkDumped) { atkDumped = true; ReflectionUtil.Dump("HurtCollider", "damage", "player"); }
            Component parent = ReflectionUtil.Get(en, "EnemyParent") as Component;
            Transform search = parent != null ? parent.transform
                : en.transform.parent != null ? en.transform.parent : en.transform;
            float best = 0f;
            int count = 0;
            string bestPath = null;
            foreach (Component hc in search.GetComponentsInChildren(hcType, true))
            {
                if (hc == null) continue;
                count++;
                float d = ReflectionUtil.Float(hc, "playerDamage", "damagePlayer", "playerHitDamage", "damage");
                if (!float.IsNaN(d) && d > best) { best = d; bestPath = PathOf(hc.transform); }
            }
            if (atkLogs < 8)
            {
                atkLogs++;
                Plugin.Log.LogInfo("[EnemyView] attack damage " + best + " (" + count + " attack collider(s) under "
                    + PathOf(search) + (bestPath != null ? ", from " + bestPath : "") + ")");
            }
            return best;
        }

        /// <summary>
        /// Finds the monster held by the local player, or by the spectated player while spectating,
        /// in which case enSpec is set. enSig is cleared whenever nothing is held, so the "not a
        /// monster" log can fire again for the same object after it is dropped and grabbed again.
        /// </summary>
        Component FindGrabbedEnemy()
        {
            enSpec = false;
            object physGrabber;
            object player = null;
            if (lastSpectating)
            {
                // Follow what the spectated player is holding.
                object cam = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("SpectateCamera"), "instance");
                player = ReflectionUtil.Alive(cam) ? ReflectionUtil.Get(cam, "player") : null;
                if (!ReflectionUtil.Alive(player)) { enSig = null; return null; }
                physGrabber = ReflectionUtil.Get(player, "physGrabber");
                enSpec = true;
            }
            else
            {
                physGrabber = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PhysGrabber"), "instance");
            }
            if (!ReflectionUtil.Alive(physGrabber)) { enSig = null; return null; }

            Component obj = ReflectionUtil.Get(physGrabber, "grabbedPhysGrabObject") as Component;
            bool grabbed = ReflectionUtil.Get(physGrabber, "grabbed") is bool && (bool)ReflectionUtil.Get(physGrabber, "grabbed");
            if (enSpec)
            {
                // "grabbed" belongs to the local player, which the spectator is not.
                if (obj == null) { enSig = null; return null; }
                // While spectating, grabbed is rebuilt from the object's playerGrabbing list. A
                // grabber matches if it, or its playerAvatar, is the spectated player, compared by
                // reference or by instance id.
                if (ReflectionUtil.Get(obj, "playerGrabbing") is System.Collections.IEnumerable grabbers)
                {
                    grabbed = false;
                    foreach (object grabber in grabbers)
                    {
                        Component gc = grabber as Component;
                        object ga = grabber != null ? ReflectionUtil.Get(grabber, "playerAvatar") : null;
                        if (grabber != player && ga != player
                            && !(gc != null && player is Component pc && gc.GetInstanceID() == pc.GetInstanceID())
                            && !(ga is Component ac && player is Component sc && ac.GetInstanceID() == sc.GetInstanceID()))
                            continue;   // another hand
                        grabbed = true;
                        break;
                    }
                }
            }
            if (!grabbed) { enSig = null; return null; }

            // The monster is resolved in order: an Enemy above the grabbed object, then the enemy
            // field of an EnemyRigidbody on it, then its own enemyRigidbody field.
            System.Type enemyType = ReflectionUtil.GetTypeByName("Enemy");
            if (obj == null || enemyType == null) return null;
            Component en = obj.GetComponentInParent(enemyType, true);
            if (en == null)
            {
                System.Type rbType = ReflectionUtil.GetTypeByName("EnemyRigidbody");
                Component rb = rbType != null ? obj.GetComponent(rbType) : null;
                if (rb != null) en = ReflectionUtil.Get(rb, "enemy") as Component;
            }
            if (en == null)
            {
                object rbField = ReflectionUtil.Get(obj, "enemyRigidbody");
                if (rbField != null) en = ReflectionUtil.Get(rbField, "enemy") as Component;
            }
            if (en == null)
            {
                // The signature is tied to the object's id, so each different non-monster object
                // is logged once, within the shared limit of six logs.
                string sig = "not|" + obj.GetInstanceID();
                if (sig != enSig && enLogs < 6)
                {
                    enSig = sig;
                    enLogs++;
                    Plugin.Log.LogInfo("[EnemyView] holding something that is not a monster: " + PathOf(obj.transform));
                }
                return null;
            }
            return en;
        }

        /// <summary>
        /// Tries the monster's Health member first, then an EnemyHealth in its children, in its
        /// parents, and finally anywhere under its root.
        /// </summary>
        object FindEnemyHealth(Component en)
        {
            object h = ReflectionUtil.Get(en, "Health");
            if (ReflectionUtil.Alive(h)) return h;
            System.Type ehType = ReflectionUtil.GetTypeByName("EnemyHealth");
            if (ehType == null) return null;
            return en.GetComponentInChildren(ehType, true)
                ?? en.GetComponentInParent(ehType, true)
                ?? en.transform.root.GetComponentInChildren(ehType, true);
        }

        /// <summary>
        /// enHave stays false unless every step succeeds; on success it publishes enCur, enMax,
        /// enDmg, enHitAt and enAtk. enNameStr is only filled while spectating.
        /// </summary>
        void ReadEnemy()
        {
            enHave = false;

            Component en = FindGrabbedEnemy();
            if (en == null) return;
            enNameStr = enSpec ? EnemyNameOf(en) : null;

            object hp = FindEnemyHealth(en);
            if (!ReflectionUtil.Alive(hp))
            {
                if (enLogs < 6) { enLogs++; Plugin.Log.LogInfo("[EnemyView] no health component on " + PathOf(en.transform)); }
                return;
            }

            if (!enInfoDone)
            {
                enInfoDone = true;
                ReflectionUtil.Dump("EnemyHealth", "health", "hp", "dead", "hurt", "max");
            }

            float cur = ReflectionUtil.Float(hp, "healthCurrent", "currentHealth", "healthCur", "hpCurrent", "current");
            float max = ReflectionUtil.Float(hp, "health", "maxHealth", "healthMax", "healthStart", "startHealth", "startingHealth");
            // When no current-health field can be read, the maximum-health value is used as the
            // current health and the maximum becomes unknown.
            if (float.IsNaN(cur)) { cur = max; max = float.NaN; }
            // Not the host: take the counted damage off the start health when that gives a lower value.
            if (!float.IsNaN(cur) && !IsHostNow() && hp is Component hpc)
            {
                int id = hpc.GetInstanceID();
                enHurtSum.TryGetValue(id, out var host);
                enRpcSum.TryGetValue(id, out var rpc);
                // Trust the larger count: the host's Hurt, or the RPC everyone receives.
                float counted = Mathf.Max(host, rpc);
                if (counted > 0f)
                {
                    float start = float.IsNaN(max) ? cur : max;
                    // With a start health of 100, a Hurt sum of 30 and an RPC sum of 40, counted
                    // is 40 and fromCount is 60; a read health of 100 becomes 60. The floor of 1
                    // keeps counted damage alone from showing 0: a count of 150 still gives 1.
                    float fromCount = Mathf.Max(1f, start - counted);
                    if (fromCount < cur) cur = fromCount;
                }
            }
            if (float.IsNaN(cur))
            {
                if (enLogs < 6) { enLogs++; Plugin.Log.LogInfo("[EnemyView] cannot read the health of " + PathOf(en.transform)); }
                return;
            }

            int mid = en.GetInstanceID();
            // A different monster resets the maximum, the damage burst, the stage and the cached
            // values, and forces an immediate attack scan.
            if (mid != enId)
            {
                enId = mid;
                enPrevCur = float.NaN; enMaxSeen = 0f; enDmg = 0f; enDmgDropAt = -99f; enStage = -1;
                enHpLast = null; enDmgLast = null;
                enAtk = 0f; nextAtkScan = 0f;   // the attack damage differs from monster to monster
                Plugin.Log.LogInfo("[EnemyView] holding " + PathOf(en.transform) + ": health " + cur + (float.IsNaN(max) ? "" : " / " + max));
            }

            // Own estimate of the maximum.
            if (cur > enMaxSeen) enMaxSeen = cur;
            // enMaxSeen only rises, so the maximum shown is the largest value seen for this
            // monster.
            if (!float.IsNaN(max) && max > enMaxSeen) enMaxSeen = max;

            // Damage taken: sum the drops that follow each other to form one burst.
            if (!float.IsNaN(enPrevCur) && cur < enPrevCur - 0.01f)
            {
                // Drops within 0.5 s of the previous drop add up into one burst. Drops of 10 at 0
                // s and 5 at 0.3 s give 15, while a drop of 8 at 1.0 s starts over at 8, because
                // the gap is measured from the last drop.
                float d = enPrevCur - cur;
                float now = Time.unscaledTime;
                enDmg = now - enDmgDropAt < 0.5f ? enDmg + d : d;
                enDmgDropAt = now;
                enHitAt = now;
            }

            // The attack is rescanned every 1.5 s. A zero result never replaces a known positive
            // value.
            if (Time.unscaledTime >= nextAtkScan)
            {
                nextAtkScan = Time.unscaledTime + 1.5f;
                float atk = ReadEnemyAttack(en);
                if (atk > 0f || enAtk <= 0f) enAtk = atk;
            }

            enPrevCur = cur;
            // The published health is never below 0, and the maximum is never below 1.
            enCur = Mathf.Max(0f, cur);
            enMax = Mathf.Max(1f, enMaxSeen);
            enHave = true;
        }

        /// <summary>
        /// Runs every 0.25 s to find the topmost on-screen text that could be a monster's name,
        /// storing NaN when none qualifies. With W = 1920, a text's centre must lie between 576 and
        /// 1344, and its top must fall between 62% and 92% of H.
        /// </summary>
        void ScanEnemyName(float W, float H)
        {
            if (Time.unscaledTime < nextNameScan) return;
            nextNameScan = Time.unscaledTime + 0.25f;
            float best = float.MaxValue;   // smallest top found so far
            foreach (TMP_Text t in UnityEngine.Object.FindObjectsOfType<TMP_Text>())
            {
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                // Skips text under this HUD's own root.
                if (t.transform.IsChildOf(root)) continue;                        // not our own text
                if (t.canvas == null || !t.canvas.enabled) continue;
                if (t.alpha < 0.05f) continue;
                if (specListTr != null && t.transform.IsChildOf(specListTr)) continue; // not the list of spectators
                string txt = t.GetParsedText().Trim();
                if (txt.Length < 3) continue;                                     // nothing, or a number
                if (!GlyphBounds(t, W, H, out float l, out float rt, out float tp, out float bt)) continue;
                float cx = (l + rt) / 2f;
                if (cx < 0.30f * W || cx > 0.70f * W) continue;                   // only around the middle
                if (tp < 0.62f * H || tp > 0.92f * H) continue;                   // not at the edges
                if (tp >= best) continue;
                best = tp;
                // The log fires only when the best top changes, compared by exact float equality.
                if (enNameLogged != best)
                {
                    enNameLogged = best;
                    if (enLogs < 12) { enLogs++; Plugin.Log.LogInfo("[EnemyView] name text '" + txt + "' top at " + tp.ToString("F0") + " of " + H.ToString("F0")); }
                }
            }
            enNameTop = best < float.MaxValue ? best : float.NaN;
        }
    }
}
