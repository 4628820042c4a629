/*
 * Reads monster state from the game by reflection to drive two HUD features: a heart icon whose
 * sprite and beat follow the distance to the nearest active monster, and readouts about the
 * monster the player is holding. UpdateDeafHeart runs each frame. It calls the throttled
 * ScanEnemies, which leaves the nearest distance in heartDist, then picks a stage, animates the
 * heart and places it. ReadEnemy chains FindGrabbedEnemy, FindEnemyHealth and ReadEnemyAttack, and
 * leaves its results in the en* fields, with enHave marking a complete read. ScanEnemyName
 * separately finds an on-screen text line by its position and stores its top in enNameTop.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        /// <summary>
        /// Runs at most once per ShopHitTime seconds of unscaled time. heartDist is reset to
        /// float.MaxValue before the try block, so a missing player, no enemies or an exception all
        /// leave MaxValue, which UpdateDeafHeart maps to stage 0.
        /// </summary>
        private void ScanEnemies()
        {
            if (Time.unscaledTime < nextEnemyScan) return;
            nextEnemyScan = Time.unscaledTime + ShopHitTime;
            heartDist = float.MaxValue;
            try
            {
                // The local player is read from the static instance on the game's PlayerAvatar
                // type; without it there is no reference point, so the scan ends.
                Component local = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PlayerAvatar"), "instance") as Component;
                if (local == null) return;
                Type enemyType = ReflectionUtil.GetTypeByName("Enemy");
                if (enemyType == null)
                {
                    // The flag is never cleared here, so the warning appears once per component.
                    if (!enemyTypeMissingLogged)
                    {
                        enemyTypeMissingLogged = true;
                        Plugin.Log.LogWarning("[Deaf Mode] the game's 'Enemy' type was not found: the heart stays calm");
                    }
                    return;
                }
                Vector3 p = local.transform.position;
                int n = 0;
                foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(enemyType))
                {
                    Component c = o as Component;
                    if (c == null || !c.gameObject.activeInHierarchy) continue;
                    object parent = ReflectionUtil.Get(o, "EnemyParent");
                    // An enemy is skipped only when its parent reports Spawned as false; if
                    // Spawned cannot be read as a bool, the enemy still counts.
                    if (ReflectionUtil.Alive(parent) && ReflectionUtil.Get(parent, "Spawned") is bool sp && !sp) continue; // not in play yet
                    Vector3 cp = c.transform.position;
                    // Distance is measured to CenterTransform when the enemy has one, otherwise to
                    // the component's own transform.
                    Transform body = ReflectionUtil.Get(o, "CenterTransform") as Transform;
                    if (body != null) cp = body.position;
                    n++;
                    float d = Vector3.Distance(p, cp);
                    if (d < heartDist) heartDist = d;
                }
                // enemyLogged is shared with the catch block, so only the first non-empty scan or
                // the first failure is logged.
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

        // Two taps per beat: the main beat, then a weaker echo.
        private static float Pulse(float x) { return x < 0f ? 0f : Mathf.Exp(-x * 14f); }

        /// <summary>
        /// H is the screen height used for vertical placement and s scales every pixel length. The
        /// heart is hidden outside a level, in the shop, or when the feature is off.
        /// </summary>
        private void UpdateDeafHeart(float W, float H, float s)
        {
            if (!Plugin.DeafEnabled.Value || !inLevel || inShop)
            {
                if (heartRt != null) Show(heartRt.gameObject, false);
                return;
            }
            EnsureHeartUi();
            // dt is capped at 0.05 s so that a frame hitch cannot jump the beat phase, fades or
            // slide far in one step.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            object specCam0 = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("SpectateCamera"), "instance");
            // Spectating counts as the local player being dead; the break timer starts only on the
            // transition into that state.
            bool dead = specCam0 != null && IsSpectating(specCam0);
            if (dead && !heartDead)
            {
                heartDead = true;
                heartBreakT = 0f;
                Plugin.Log.LogInfo("[Deaf Mode] the heart breaks");
            }
            if (!dead) heartDead = false;
            ScanEnemies();
            // Thresholds are tested from Stage4 down, so the first radius that contains the
            // distance wins; an empty scan (MaxValue) gives 0.
            int want = heartDist <= Plugin.DeafStage4.Value ? 3
                     : heartDist <= Plugin.DeafStage3.Value ? 2
                     : heartDist <= Plugin.DeafStage2.Value ? 1 : 0;
            // Steps up at once with a monster; steps down only after 1.5 s of none.
            if (want >= heartStage) { heartStage = want; heartLastWarranted = Time.unscaledTime; }
            else if (Time.unscaledTime - heartLastWarranted > 1.5f) { heartStage = want; heartLastWarranted = Time.unscaledTime; }

            // Index 4 is the broken heart and 0 to 3 follow the stage, so heartSprites needs at
            // least five entries.
            int look = heartDead ? 4 : heartStage;
            if (look != heartSpriteIdx)
            {
                // The outgoing sprite moves to heartPrevImg at full alpha for a cross-fade; this
                // is skipped on the first assignment, while the index is still -1.
                if (heartSpriteIdx >= 0) { heartPrevImg.sprite = heartSprites[heartSpriteIdx]; heartPrevFade = 1f; }
                heartImg.sprite = heartSprites[look];
                heartSpriteIdx = look;
            }
            // The old sprite fades out over 0.35 s, since it loses dt/0.35 of alpha each frame.
            heartPrevFade = Mathf.MoveTowards(heartPrevFade, 0f, dt / 0.35f);
            ((Graphic)heartPrevImg).color = new Color(1f, 1f, 1f, heartPrevFade);
            ((Behaviour)heartPrevImg).enabled = heartPrevFade > 0.01f;
            // --- beat ---
            float punch = 1f, ox = 0f, oy = 0f, rz = 0f;
            if (heartDead)
            {
                heartBreakT += dt;
                // On the break, the scale starts at 1 + TokPreBreak and decays at rate 9 per
                // second, while a shake of up to 7*s pixels and 12 degrees decays at rate 4.5.
                punch = 1f + TokPreBreak * Mathf.Exp(-heartBreakT * 9f);
                float g = Mathf.Exp(-heartBreakT * 4.5f);
                float gt = Time.unscaledTime * 55f;
                ox = (Mathf.PerlinNoise(gt, 0.3f) - 0.5f) * 2f * 7f * s * g;
                oy = (Mathf.PerlinNoise(0.7f, gt) - 0.5f) * 2f * 7f * s * g;
                rz = (Mathf.PerlinNoise(gt, 5.1f) - 0.5f) * 2f * 12f * g;
            }
            else
            {
                // The phase stays in [0,1) and completes one cycle per HeartPeriod[heartStage]
                // seconds; for example, a period of 0.8 s with dt 0.05 adds 0.0625.
                heartPhase += dt / HeartPeriod[heartStage];
                heartPhase -= Mathf.Floor(heartPhase);
                // Pulse returns 0 for negative input, so the echo starts only once the phase
                // passes TokSelHitTime, at 0.6 strength. Each tap peaks at 1 and falls to about
                // 0.25 after 0.1 of a cycle.
                float lub = Pulse(heartPhase) + 0.6f * Pulse(heartPhase - TokSelHitTime);
                punch = 1f + HeartAmp[heartStage] * lub;
                // A steady, non-decaying tremble of 2.6*s pixels and 4 degrees is added at the top
                // stage only.
                if (heartStage == 3 && Plugin.DeafShake.Value)
                {
                    float st = Time.unscaledTime * 38f;
                    ox = (Mathf.PerlinNoise(st, 0.3f) - 0.5f) * 2f * 2.6f * s;
                    oy = (Mathf.PerlinNoise(0.7f, st) - 0.5f) * 2f * 2.6f * s;
                    rz = (Mathf.PerlinNoise(st, 5.1f) - 0.5f) * 2f * 4f;
                }
            }
            // The heart slides down out of the top-left corner while the map tool is active.
            float k = LocalMapToolActive() ? 1f : 0f;
            // This smoothing is independent of frame rate: each frame closes 1 - e^(-14*dt) of the
            // gap, about 50% at dt 0.05. The snap below lets heartSlide reach exactly 0 or 1.
            heartSlide += (k - heartSlide) * (1f - Mathf.Exp(-14f * dt));
            if (Mathf.Abs(k - heartSlide) < 0.002f) heartSlide = k;
            // --- fade: after the break the heart holds its dead form for a beat, then fades ---
            float fade = heartDead ? Mathf.Clamp01(1f - (heartBreakT - 1.8f) / 0.5f) : 1f;
            ((Graphic)heartImg).color = new Color(1f, 1f, 1f, fade);
            ((Graphic)heartPrevImg).color = new Color(1f, 1f, 1f, heartPrevFade * fade);
            // --- placement: top-left, above the spectate panel once dead, sliding down with the map tool ---
            bool show = heartSlide < 0.995f && fade > 0.01f;
            // The heart is hidden once it has almost fully slid away or faded; for example,
            // heartBreakT 2.05 gives fade 0.5 and 2.3 gives 0.
            Show(heartRt.gameObject, show);
            if (!show) return;
            float size = Plugin.DeafSize.Value * s;
            float x = 40f * s + Plugin.DeafOffsetX.Value * s;
            // x and y mark the box's corner; the anchored position adds size/2 to reach its centre
            // and negates the vertical axis.
            float y = H - 18f * s - size + Plugin.DeafOffsetY.Value * s;
            // Once dead, the heart is kept at least 6*s above specBlockTop, with the user's Y
            // offset applied again.
            if (heartDead && specBlockTop > 0f)
                y = Mathf.Min(y, specBlockTop - size - 6f * s + Plugin.DeafOffsetY.Value * s);
            // A full slide moves the heart by its own size plus 60*s.
            y += heartSlide * (size + 60f * s);
            heartRt.sizeDelta = new Vector2(size, size);
            heartRt.anchoredPosition = new Vector2(x + size / 2f + ox, -(y + size / 2f) + oy);
            heartRt.localScale = new Vector3(punch, punch, 1f);
            heartRt.localRotation = Quaternion.Euler(0f, 0f, rz);
        }

        /// <summary>
        /// Returns the largest positive damage found under any of several field names on
        /// HurtCollider components in the enemy's hierarchy, inactive ones included; NaN reads are
        /// ignored. It returns 0 if the type is missing or no value is positive, and it logs only
        /// the first eight calls.
        /// </summary>
        private float ReadEnemyAttack(Component en)
        {
            Type atkType = ReflectionUtil.GetTypeByName("HurtCollider");
            if (atkType == null) return 0f;
            if (!atkDumped) { atkDumped = true; ReflectionUtil.Dump("HurtCollider", "damage", "player"); }
            Component parent = ReflectionUtil.Get(en, "EnemyParent") as Component;
            // The search starts from EnemyParent when it is a Component, else from the transform's
            // parent, else from the enemy itself.
            Transform body = parent != null ? parent.transform
                           : en.transform.parent != null ? en.transform.parent : en.transform;
            float worst = 0f;
            int n = 0;
            string worstPath = null;
            foreach (Component hc in body.GetComponentsInChildren(atkType, true))
            {
                if (hc == null) continue;
                n++;
                float d = ReflectionUtil.Float(hc, "playerDamage", "damagePlayer", "playerHitDamage", "damage");
                if (!float.IsNaN(d) && d > worst) { worst = d; worstPath = PathOf(hc.transform); }
            }
            if (atkLogs < 8)
            {
                atkLogs++;
                Plugin.Log.LogInfo("[EnemyView] attack damage " + worst + " (" + n + " attack collider(s) under " + PathOf(body)
                    + (worstPath != null ? ", from " + worstPath : "") + ")");
            }
            return worst;
        }

        /// <summary>
        /// When nothing is grabbed, enSig is cleared so that a later non-monster grab can log
        /// again. A held object becomes an Enemy through three lookups in order: an Enemy in its
        /// parents, the enemy of an EnemyRigidbody component, then the enemy of its enemyRigidbody
        /// field.
        /// </summary>
        private Component FindGrabbedEnemy()
        {
            object pg = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PhysGrabber"), "instance");
            if (!ReflectionUtil.Alive(pg) || !(ReflectionUtil.Get(pg, "grabbed") is bool g) || !g) { enSig = null; return null; }
            Component obj = ReflectionUtil.Get(pg, "grabbedPhysGrabObject") as Component;
            Type enType = ReflectionUtil.GetTypeByName("Enemy");
            if (obj == null || enType == null) return null;
            Component en = obj.GetComponentInParent(enType, true);
            if (en == null)
            {
                Type rbType = ReflectionUtil.GetTypeByName("EnemyRigidbody");
                Component rb = rbType != null ? obj.GetComponent(rbType) : null;
                if (rb != null) en = ReflectionUtil.Get(rb, "enemy") as Component;
            }
            if (en == null)
            {
                object rbObj = ReflectionUtil.Get(obj, "enemyRigidbody");
                if (rbObj != null) en = ReflectionUtil.Get(rbObj, "enemy") as Component;
            }
            if (en == null)
            {
                // The per-object signature keeps the same held item from logging every frame;
                // enLogs caps these messages at six.
                string s = "not|" + obj.GetInstanceID();
                if (s != enSig && enLogs < 6) { enSig = s; enLogs++; Plugin.Log.LogInfo("[EnemyView] holding something that is not a monster: " + PathOf(obj.transform)); }
                return null;
            }
            return en;
        }

        /// <summary>
        /// Tries the Enemy's Health member first, then searches for EnemyHealth in children, then
        /// in parents, then anywhere under the root.
        /// </summary>
        private object FindEnemyHealth(Component en)
        {
            object h = ReflectionUtil.Get(en, "Health");                     // Enemy.Health
            if (ReflectionUtil.Alive(h)) return h;
            Type ht = ReflectionUtil.GetTypeByName("EnemyHealth");
            if (ht == null) return null;
            return en.GetComponentInChildren(ht, true)
                ?? en.GetComponentInParent(ht, true)
                ?? ((Component)en.transform.root).GetComponentInChildren(ht, true);
        }

        /// <summary>
        /// enHave stays false unless every read succeeds, so the en* display values are current
        /// only when it is true.
        /// </summary>
        private void ReadEnemy()
        {
            enHave = false;
            Component en = FindGrabbedEnemy();
            if (en == null) return;

            object h = FindEnemyHealth(en);
            if (!ReflectionUtil.Alive(h)) { if (enLogs < 6) { enLogs++; Plugin.Log.LogInfo("[EnemyView] no health component on " + PathOf(en.transform)); } return; }
            if (!enInfoDone) { enInfoDone = true; ReflectionUtil.Dump("EnemyHealth", "health", "hp", "dead", "hurt", "max"); }
            float cur = ReflectionUtil.Float(h, "healthCurrent", "currentHealth", "healthCur", "hpCurrent", "current");
            float max = ReflectionUtil.Float(h, "health", "maxHealth", "healthMax", "healthStart", "startHealth", "startingHealth");
            // If no current-health name is readable, the max-like value is used as the current
            // value and max is dropped; for example, only "health" = 100 gives cur 100 and max
            // NaN.
            if (float.IsNaN(cur)) { cur = max; max = float.NaN; }
            if (float.IsNaN(cur)) { if (enLogs < 6) { enLogs++; Plugin.Log.LogInfo("[EnemyView] cannot read the health of " + PathOf(en.transform)); } return; }

            int id = en.GetInstanceID();
            // A different instance id resets all tracking, so damage from the previous enemy does
            // not carry over; nextAtkScan 0 forces an attack scan on this call.
            if (id != enId)
            {
                enId = id;
                enPrevCur = float.NaN;
                enMaxSeen = 0f;
                enDmg = 0f;
                enDmgDropAt = -99f;
                enStage = -1;
                enHpLast = null;
                enDmgLast = null;
                enAtk = 0f;
                nextAtkScan = 0f;
                Plugin.Log.LogInfo("[EnemyView] holding " + PathOf(en.transform) + ": health " + cur + (float.IsNaN(max) ? "" : " / " + max));
            }
            // enMaxSeen keeps the highest current or max value ever seen, so enMax is never below
            // enCur and is floored at 1.
            if (cur > enMaxSeen) enMaxSeen = cur;
            if (!float.IsNaN(max) && max > enMaxSeen) enMaxSeen = max;
            // Hits that land within half a second of each other add up into one burst.
            if (!float.IsNaN(enPrevCur) && cur < enPrevCur - 0.01f)
            {
                float hit = enPrevCur - cur;
                float now = Time.unscaledTime;
                // Drops of 10 at t=3.0 and 5 at t=3.4 give enDmg 15, and a drop at 4.0 starts a
                // new burst. The initial -99 makes the first hit start fresh, and drops under 0.01
                // are ignored.
                enDmg = now - enDmgDropAt < 0.5f ? enDmg + hit : hit;
                enDmgDropAt = now;
                enHitAt = now;
            }
            if (Time.unscaledTime >= nextAtkScan)
            {
                nextAtkScan = Time.unscaledTime + 1.5f;
                float atk = ReadEnemyAttack(en);
                // A later scan returning 0 does not erase a positive attack value already known.
                if (atk > 0f || enAtk <= 0f) enAtk = atk;
            }
            // enPrevCur keeps the raw value, which may be negative, while enCur is clamped at 0.
            enPrevCur = cur;
            enCur = Mathf.Max(0f, cur);
            enMax = Mathf.Max(1f, enMaxSeen);
            enHave = true;
        }

        /// <summary>
        /// Throttled like ScanEnemies. The scan considers visible TMP texts of at least three
        /// characters outside this HUD and the spectate list, keeping those whose measured box is
        /// centred in the middle 40% of the width with a top between 62% and 92% of H. The smallest
        /// top wins, and NaN means none was found.
        /// </summary>
        private void ScanEnemyName(float W, float H)
        {
            if (Time.unscaledTime < nextNameScan) return;
            nextNameScan = Time.unscaledTime + ShopHitTime;
            // The monster's name line, found by its place on screen.
            float best = float.MaxValue;
            foreach (TMP_Text t in UnityEngine.Object.FindObjectsOfType<TMP_Text>())
            {
                if (t == null || !t.gameObject.activeInHierarchy || t.transform.IsChildOf(root)) continue;
                if (t.canvas == null || !t.canvas.enabled || t.alpha < 0.05f) continue;
                if (specListTr != null && t.transform.IsChildOf(specListTr)) continue;   // the spec panel itself
                string s = t.GetParsedText().Trim();
                if (s.Length < 3) continue;
                if (!GlyphBounds(t, W, H, out float l, out float r, out float tp, out float bt)) continue;
                float cx = (l + r) / 2f;
                if (cx < 0.3f * W || cx > 0.7f * W) continue;     // centred by its own measured box
                if (tp < 0.62f * H || tp > 0.92f * H) continue;      // name row
                // A log is written only when the best top changes, up to enLogs 12; this counter
                // is shared with the enemy logs capped at six.
                if (tp < best) { best = tp; if (enNameLogged != best) { enNameLogged = best; if (enLogs < 12) { enLogs++; Plugin.Log.LogInfo("[EnemyView] name text '" + s + "' top at " + tp.ToString("F0") + " of " + H.ToString("F0")); } } }
            }
            enNameTop = best < float.MaxValue ? best : float.NaN;
        }
    }
}
