using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RepoHudPlus;

/// <summary>
/// Soft-dependency helpers. A missing type / renamed field degrades to "feature off" instead
/// of throwing. Resolutions are cached so repeated reads stay cheap.
/// </summary>
internal static class ReflectionUtil
{
    private const BindingFlags F = BindingFlags.Instance | BindingFlags.Public |
                                   BindingFlags.NonPublic | BindingFlags.Static;

    private static readonly Dictionary<string, Type> typeCache = new();
    private static readonly Dictionary<(Type, string), MemberInfo> memberCache = new();

    public static Type GetTypeByName(string name)
    {
        // Null results are cached too, so a missing type is looked up only once.
        if (!typeCache.TryGetValue(name, out var t))
            typeCache[name] = t = AccessTools.TypeByName(name);
        return t;
    }

    /// <summary>Return the value of the first of the given field/property names that exists,
    /// or null if none does. Also accepts a <see cref="Type"/> as the root, for static members.</summary>
    public static object Get(object o, params string[] names)
    {
        if (o == null) return null;
        Type type = o as Type ?? o.GetType();
        // With a Type as the root there is no instance, so only static members can be read and
        // instance members would fail.
        object cur = o is Type ? null : o;
        foreach (var n in names)
        {
            var key = (type, n);
            if (!memberCache.TryGetValue(key, out var mi))
            {
                // A null result is cached too, so a name missing on this type is not searched for
                // again on later calls.
                mi = type.GetField(n, F) ?? (MemberInfo)type.GetProperty(n, F);
                memberCache[key] = mi;
            }
            // The first name found on the type is returned even if its value is null; later names
            // are not tried.
            switch (mi)
            {
                case FieldInfo fi: return fi.GetValue(cur);
                case PropertyInfo pi: return pi.GetValue(cur, null);
            }
        }
        return null;
    }

    /// <summary>Reflect over a type and log fields/properties whose names match any keyword.</summary>
    public static void Dump(string typeName, params string[] keywords)
    {
        try
        {
            var t = GetTypeByName(typeName);
            if (t == null) { Plugin.Log.LogInfo($"[Dump] type not found: {typeName}"); return; }
            var hits = new List<string>();
            foreach (var f in t.GetFields(F))
                foreach (var k in keywords)
                    if (f.Name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hits.Add($"{f.FieldType.Name} {f.Name}");
                        // Stopping after the first matching keyword keeps a member from being
                        // listed once per keyword.
                        break;
                    }
            foreach (var p in t.GetProperties(F))
                foreach (var k in keywords)
                    if (p.Name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hits.Add($"{p.PropertyType.Name} {p.Name} (prop)");
                        break;
                    }
            Plugin.Log.LogInfo($"[Dump] {typeName}: {string.Join(" | ", hits)}");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[Dump] failed: {e.Message}"); }
    }

    /// <summary>
    /// Unity objects that have been destroyed still exist as C# references but compare equal to
    /// null through Unity's overloaded operator, so the cast is needed to catch them.
    /// </summary>
    public static bool Alive(object o) => o != null && (!(o is UnityEngine.Object uo) || uo != null);

    public static float Float(object o, params string[] names)
    {
        var v = Get(o, names);
        // Missing members and values that cannot be converted both give NaN, so callers can tell
        // them apart from a real zero.
        try { return v == null ? float.NaN : Convert.ToSingle(v); }
        catch { return float.NaN; }
    }
}
