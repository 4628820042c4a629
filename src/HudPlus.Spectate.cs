using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        private int specLogs;
        private int upgLogs;

        /// <summary>
        /// True while the local player is dead and the spectate camera runs: the camera is alive,
        /// enabled and active, and the local avatar's deadSet (or isDead) is true. The answer is
        /// kept in lastSpectating for the parts that only read it.
        /// </summary>
        bool IsSpectating(object cam)
        {
            bool spec = false;
            try
            {
                Behaviour cb = cam as Behaviour;
                object me = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PlayerAvatar"), "instance");
                spec = cb != null && cb.isActiveAndEnabled && ReflectionUtil.Alive(me)
                    && ReflectionUtil.Get(me, "deadSet", "isDead") is bool dead && dead;
            }
            catch (Exception e)
            {
                if (specLogs < 3) { specLogs++; Plugin.Log.LogWarning("[Spectate] check failed: " + e.Message); }
            }
            if (spec != lastSpectating)
            {
                lastSpectating = spec;
                Plugin.Log.LogInfo("Spectating: " + spec);
            }
            return spec;
        }

        /// <summary>
        /// The watched player's upgrades: Loc.Upgrades() as the title, then one line per upgrade
        /// they own ("Health 2x"), from the StatsManager's playerUpgrade* tables under the player's
        /// playerId. Null when they own none or the stats cannot be read. Read again every 0.5 s,
        /// and at once when the watched player changes.
        /// </summary>
        string ReadUpgrades(object player)
        {
            UnityEngine.Object po = player as UnityEngine.Object;
            int pid = po != null ? po.GetInstanceID() : 0;
            if (pid == upgPid && Time.unscaledTime < nextUpgRead) return upgCache;
            upgPid = pid;
            nextUpgRead = Time.unscaledTime + 0.5f;
            upgCache = null;
            try
            {
                // The upgrade tables are looked up once: every dictionary field whose name starts
                // with "playerUpgrade", in declaration order.
                if (!upgSearched)
                {
                    upgSearched = true;
                    statsType = ReflectionUtil.GetTypeByName("StatsManager");
                    List<FieldInfo> list = new List<FieldInfo>();
                    if (statsType != null)
                        foreach (FieldInfo fi in statsType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                            if (fi.Name.StartsWith("playerUpgrade", StringComparison.OrdinalIgnoreCase)
                                && typeof(IDictionary).IsAssignableFrom(fi.FieldType))
                                list.Add(fi);
                    upgFields = list.ToArray();
                    Plugin.Log.LogInfo("[Upgrades] " + upgFields.Length + " upgrade tables"
                        + (statsType != null ? " on " + statsType.Name : " (StatsManager not found)"));
                }
                object stats = ReflectionUtil.Get(statsType, "instance");
                string id = ReflectionUtil.Get(player, "playerId")?.ToString();
                if (ReflectionUtil.Alive(stats) && !string.IsNullOrEmpty(id) && upgFields.Length > 0)
                {
                    StringBuilder sb = new StringBuilder(Loc.Upgrades());
                    int lines = 0;
                    foreach (FieldInfo fi in upgFields)
                    {
                        IDictionary table = fi.GetValue(stats) as IDictionary;
                        if (table == null || !table.Contains(id)) continue;
                        int count = ToInt(table[id], 0);
                        if (count <= 0) continue;
                        sb.Append('\n').Append(UpgName(fi.Name)).Append(' ').Append(count).Append('x');
                        lines++;
                    }
                    if (lines > 0) upgCache = sb.ToString();
                }
            }
            catch (Exception e)
            {
                upgCache = null;
                if (upgLogs < 3) { upgLogs++; Plugin.Log.LogWarning("[Upgrades] read failed: " + e.Message); }
            }
            // Logged only when the list changes (another player, a purchase).
            if (upgCache != upgLast)
            {
                upgLast = upgCache;
                Plugin.Log.LogInfo("[Upgrades] " + (ReflectionUtil.Get(player, "playerName") ?? "?") + ": "
                    + (upgCache != null ? upgCache.Replace("\n", " | ") : "none"));
            }
            return upgCache;
        }
    }
}
