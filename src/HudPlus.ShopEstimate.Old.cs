/*
 * Builds the HUD's procedural sprites and reads game state through ReflectionUtil. The main job is
 * a shop estimate: on a throttled scan, visible TMP texts are sorted by CostRx and MoneyRx into
 * red prices and purple money values. The red price that matches a cart total read from
 * ShopManager or the carts gets a child label showing money minus cart. ScanShopEstimate fills
 * four dictionaries keyed by the source text's instance ID (shopLabels, shopBasePos, shopBaseCol,
 * shopHitUntil); AnimateShopLabels reads them to place, shake and tint those labels, and
 * ClearShopLabels empties all four. Other helpers read Photon room and host nicknames and decide
 * whether a text is the host's name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        /// <summary>
        /// Draws a white anti-aliased ring into a 128×128 texture whose alpha is the product of two
        /// one-pixel ramps, one at the outer radius c and one at c*innerRatio. With the default 0.8
        /// the ring spans radii 51.2 to 64: a pixel at distance 58 gets outer = inner = 1 (alpha
        /// 255), and one at distance 64 gets outer 0.5 (alpha about 127). MmLowShift is passed as
        /// the sprite's pixels-per-unit.
        /// </summary>
        static Sprite MakeRing(float innerRatio = 0.8f)
        {
            int res = 128;
            float c = res / 2f;
            var tex = new Texture2D(res, res, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            var px = new Color32[res * res];
            for (int y = 0; y < res; y++)
                for (int x = 0; x < res; x++)
                {
                    // Sampling at pixel centres (+0.5) keeps the ring symmetric about the texture
                    // centre.
                    float dx = x + 0.5f - c, dy = y + 0.5f - c;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Clamp01 turns the signed distance to each edge into a one-pixel fade, so
                    // both edges come out anti-aliased rather than stair-stepped.
                    float outer = Mathf.Clamp01(c - dist + 0.5f);
                    float inner = Mathf.Clamp01(dist - c * innerRatio + 0.5f);
                    byte a = (byte)(outer * inner * 255);
                    px[y * res + x] = new Color32(255, 255, 255, a);
                }
            tex.SetPixels32(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, res, res), new Vector2(0.5f, 0.5f), MmLowShift);
        }

        /// <summary>
        /// Radial glow: alpha falls from 1 at the centre to 0 at radius 32, shaped by a smoothstep
        /// curve.
        /// </summary>
        static Sprite MakeGlow()
        {
            int res = 64;
            float center = res / 2f;
            var tex = new Texture2D(res, res, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            var px = new Color32[res * res];
            for (int y = 0; y < res; y++)
                for (int x = 0; x < res; x++)
                {
                    float dx = x + 0.5f - center, dy = y + 0.5f - center;
                    // d is 1 at the centre and 0 at or beyond the edge. At half radius d = 0.5,
                    // and the curve on the next line keeps a = 0.5.
                    float d = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy) / center);
                    float a = d * d * (3f - 2f * d); // мягкий свет
                    px[y * res + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            tex.SetPixels32(px);
            tex.Apply();
            // A border of 31 px on every side leaves a 2 px centre, so a sliced Image can stretch
            // the glow without distorting its falloff.
            var border = new Vector4(center - 1, center - 1, center - 1, center - 1);
            return Sprite.Create(tex, new Rect(0, 0, res, res), new Vector2(0.5f, 0.5f), MmLowShift, 0, SpriteMeshType.Tight, border);
        }

        /// <summary>
        /// Even-odd ray cast: each polygon edge that straddles the horizontal line through y and
        /// lies to the right of x flips the result. An empty array returns false because the loop
        /// never runs.
        /// </summary>
        static bool InPoly(Vector2[] p, float x, float y)
        {
            bool inside = false;
            int j = p.Length - 1;
            // j trails i by one, starting at the last vertex, so the closing edge from the last
            // point back to the first is tested too.
            for (int i = 0; i < p.Length; j = i++)
            {
                // The half-open straddle test also guarantees p[j].y != p[i].y, so the division
                // below never divides by zero.
                if ((p[i].y > y) != (p[j].y > y) &&
                    x < (p[j].x - p[i].x) * (y - p[i].y) / (p[j].y - p[i].y) + p[i].x)
                    inside = !inside;
            }
            return inside;
        }

        // "menu open" = there's a MenuManager with a current page, or the
        // cursor is unlocked (seenLocked ignores the free cursor before the
        // first time it was locked)
        bool IsMenuOpen()
        {
            var inst = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("MenuManager"), "instance");
            bool page = ReflectionUtil.Alive(inst) && ReflectionUtil.Alive(ReflectionUtil.Get(inst, "currentMenuPage"));
            if (Cursor.lockState == CursorLockMode.Locked) seenLocked = true;
            bool cursor = seenLocked && Cursor.lockState != CursorLockMode.Locked;
            bool open = page || cursor;
            // Logs only on a change of state, so calling this every frame does not flood the log.
            if (open != lastMenuOpen)
            {
                lastMenuOpen = open;
                Plugin.Log.LogInfo("Menu open: " + open + " (page=" + page + ", cursorFree=" + cursor
                    + ", lock=" + Cursor.lockState + ")");
            }
            return open;
        }

        /// <summary>
        /// Calls a parameterless static bool method on SemiFunc by name. Any missing type, missing
        /// method, non-bool result or exception yields false.
        /// </summary>
        bool SemiBool(string method)
        {
            // Failed lookups are cached as null too, so a missing method is searched for only
            // once.
            if (!semiCache.TryGetValue(method, out var m))
            {
                m = ReflectionUtil.GetTypeByName("SemiFunc")?.GetMethod(method,
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null);
                semiCache[method] = m;
            }
            try { return m != null && m.Invoke(null, null) is bool b && b; }
            catch { return false; }
        }

        // bounds of the visible glyphs in the text object's local space
        static bool LocalGlyphBox(TMP_Text t, out float xl, out float xr, out float yMin, out float yMax)
        {
            // The sentinels stay in place when no visible glyph is found, which is what the return
            // test checks.
            xl = float.MaxValue; xr = float.MinValue; yMin = float.MaxValue; yMax = float.MinValue;
            var ti = t.textInfo;
            if (ti == null || ti.characterInfo == null) return false;
            // Bounded by both characterCount and the array length, so neither a stale count nor a
            // short array can index past the data.
            for (int i = 0; i < ti.characterCount && i < ti.characterInfo.Length; i++)
            {
                var c = ti.characterInfo[i];
                if (!c.isVisible) continue;
                xl = Mathf.Min(xl, c.bottomLeft.x);
                xr = Mathf.Max(xr, c.topRight.x);
                yMin = Mathf.Min(yMin, c.bottomLeft.y);
                yMax = Mathf.Max(yMax, c.topRight.y);
            }
            // False when the text has no visible character (only spaces, or not yet laid out),
            // leaving the out values as sentinels.
            return xr != float.MinValue;
        }

        /// <summary>
        /// Creates a non-interactive, non-wrapping rich-text label as a child of the given text, on
        /// the same layer and with the same font, so it renders alongside it.
        /// </summary>
        static TextMeshProUGUI NewChildLabel(TMP_Text parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            // worldPositionStays is false, so the new label's local transform starts at the
            // parent's origin instead of keeping a world position.
            go.transform.SetParent(parent.transform, false);
            var tm = go.AddComponent<TextMeshProUGUI>();
            tm.raycastTarget = false;
            tm.enableWordWrapping = false;
            tm.overflowMode = TextOverflowModes.Overflow;
            tm.alignment = TextAlignmentOptions.TopLeft;
            tm.richText = true;
            tm.font = parent.font;
            return tm;
        }

        // money text to dollars ("10.55" + "K" → 10 550).
        // Suffix: K = thousand, M = million.
        static bool ParseMoney(string num, string suffix, out double dollars)
        {
            dollars = 0;
            var s = num.Trim();
            // Thousands separators are detected first: "1,234" and "1.234" both become 1234.
            // Otherwise a lone comma is a decimal point ("10,55" → 10.55), and in mixed text
            // commas are dropped ("1,234.5" → 1234.5).
            if (Regex.IsMatch(s, @"^\d{1,3}([.,]\d{3})+$")) s = s.Replace(".", "").Replace(",", "");
            else if (s.IndexOf(',') >= 0 && s.IndexOf('.') < 0) s = s.Replace(',', '.');
            else s = s.Replace(",", "");
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return false;
            // Only the suffix's first character counts, in either case: "m" or "M" multiplies by a
            // million, "k" or "K" by a thousand, and an empty or other suffix leaves the value as
            // is.
            dollars = char.ToUpperInvariant(suffix.Length > 0 ? suffix[0] : ' ') == 'M' ? v * 1e6
                : char.ToUpperInvariant(suffix.Length > 0 ? suffix[0] : ' ') == 'K' ? v * 1e3
                : v;
            return true;
        }

        /// <summary>
        /// Amounts under 1000 are rounded whole dollars. Larger ones are shown in thousands: 12340
        /// → "$12.3K". From a million up the thousands are rounded and grouped with dots: 2 500 000
        /// → "$2.500K". The sign goes before the dollar sign: -1500 → "-$1.5K".
        /// </summary>
        static string FormatMoney(double d)
        {
            bool neg = d < 0;
            d = Math.Abs(d);
            var inv = CultureInfo.InvariantCulture;
            string s;
            // The threshold is checked before rounding, so 999.6 becomes "$1000" instead of "$1K".
            if (d >= 1000)
            {
                double k = d / 1000;
                s = k >= 1000
                    ? Math.Round(k).ToString("#,##0", inv).Replace(",", ".") + "K"
                    : k.ToString("0.#", inv) + "K";
            }
            else
                s = Math.Round(d).ToString(inv);
            return (neg ? "-" : "") + "$" + s;
        }

        /// <summary>
        /// Destroys every estimate label and empties all four dictionaries together, so no
        /// position, colour or shake entry outlives its label.
        /// </summary>
        void ClearShopLabels()
        {
            foreach (var kv in shopLabels)
                if (kv.Value != null) Destroy(kv.Value.gameObject);
            shopLabels.Clear();
            shopBasePos.Clear();
            shopBaseCol.Clear();
            shopHitUntil.Clear();
        }

        /// <summary>
        /// Each call recomputes every active label's position and colour from its stored base
        /// values.
        /// </summary>
        void AnimateShopLabels()
        {
            if (shopLabels.Count == 0) return;
            float now = Time.unscaledTime;
            foreach (var kv in shopLabels)
            {
                var tm = kv.Value;
                // Inactive or destroyed labels are skipped so hidden labels keep their state
                // untouched.
                if (tm == null || !tm.gameObject.activeSelf) continue;
                // A label has a base position only after a scan found a glyph box for its price,
                // so it is not moved before it has been placed.
                if (!shopBasePos.TryGetValue(kv.Key, out var basePos)) continue;
                var baseCol = shopBaseCol.TryGetValue(kv.Key, out var bc) ? bc : tm.color;
                // shake is the fraction of the ShopHitTime window still left. Halfway through it
                // is 0.5, giving offsets of up to 0.06 × font size and a 0.75 blend toward white.
                float shake = shopHitUntil.TryGetValue(kv.Key, out var hu)
                    ? Mathf.Clamp01((hu - now) / ShopHitTime) : 0f;
                var rt = tm.rectTransform;
                if (shake > 0)
                {
                    // The jitter scales with font size, so it looks the same at any label size.
                    // Perlin samples are mapped from about [0,1] to [-1,1], and the ×60 time
                    // factor makes them change quickly.
                    float amp = tm.fontSize;
                    float t = now * 60f;
                    float ox = (Mathf.PerlinNoise(t, EnHitTime) - 0.5f) * 2f * amp * 0.12f * shake;
                    float oy = (Mathf.PerlinNoise(0.7f, t) - 0.5f) * 2f * amp * 0.12f * shake;
                    rt.localPosition = basePos + new Vector3(ox, oy, 0f);
                    tm.color = Color.Lerp(baseCol, Color.white, Mathf.Clamp01(shake * 1.5f));
                }
                else
                {
                    // Once the shake ends the base values are restored, and written only when they
                    // differ so an unchanged label is not dirtied each frame.
                    if (rt.localPosition != basePos) rt.localPosition = basePos;
                    if (tm.color != baseCol) tm.color = baseCol;
                }
            }
        }

        /// <summary>
        /// Builds a slash-joined path of at most five names from this transform upward, ending with
        /// the transform itself, for log messages.
        /// </summary>
        static string PathOf(Transform t)
        {
            var sb = new StringBuilder();
            for (int i = 0; t != null && i < 5; i++, t = t.parent)
            {
                if (sb.Length > 0) sb.Insert(0, "/");
                sb.Insert(0, t.name);
            }
            return sb.ToString();
        }

        // ShopManager keeps its item lists as List<ItemAttributes>; the items
        // of the lists named like the cart are returned, or null when none is.
        List<Component> ReadCartItems()
        {
            // The first call looks up the types and the list fields once and caches the result,
            // even when nothing is found, so reflection searching is not repeated.
            if (!shopTypesSearched)
            {
                shopTypesSearched = true;
                shopMgrType = ReflectionUtil.GetTypeByName("ShopManager");
                itemAttrType = ReflectionUtil.GetTypeByName("ItemAttributes");
                Plugin.Log.LogInfo("[Shop] ShopManager " + (shopMgrType != null ? "found" : "NOT found")
                    + ", ItemAttributes " + (itemAttrType != null ? "found" : "NOT found"));
                var flds = new List<FieldInfo>();
                if (shopMgrType != null)
                    foreach (var f in shopMgrType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        // Only generic IList fields whose first type argument has "ItemAttributes"
                        // in its name are kept.
                        if (!f.FieldType.IsGenericType) continue;
                        if (!typeof(System.Collections.IList).IsAssignableFrom(f.FieldType)) continue;
                        if (f.FieldType.GetGenericArguments()[0].Name.IndexOf("ItemAttributes", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        flds.Add(f);
                    }
                shopListFields = flds.ToArray();
                Plugin.Log.LogInfo("[Shop] ShopManager item lists: " + string.Join(", ", flds.ConvertAll(f => f.Name)));
                ReflectionUtil.Dump("ShopManager", "cost", "total", "shopping", "cart", "list", "money", "currency");
            }
            var mgr = shopMgrType != null ? ReflectionUtil.Get(shopMgrType, "instance", "Instance") : null;
            if (!ReflectionUtil.Alive(mgr) || shopListFields == null) return null;

            var items = new List<Component>();
            bool cartList = false;
            var sb = new StringBuilder();
            foreach (var f in shopListFields)
            {
                // Fields that are null or not lists at this moment are skipped. The others are
                // named with their counts in the log signature.
                if (!(f.GetValue(mgr) is System.Collections.IList list)) continue;
                sb.Append(f.Name).Append('=').Append(list.Count).Append(' ');
                string fn = f.Name.ToLowerInvariant();
                // A list counts as the cart when its field name has one of these words. Items of
                // every such list are merged, and destroyed components are dropped.
                if (fn.Contains("shopping") || fn.Contains("cart") || fn.Contains("extract") || fn.Contains("bought") || fn.Contains("purchase"))
                {
                    cartList = true;
                    foreach (var it in list)
                        if (it is Component c && c != null) items.Add(c);
                }
            }
            if (sb.ToString() != lastListSig)
            {
                lastListSig = sb.ToString();
                Plugin.Log.LogInfo("[Shop] lists now: " + lastListSig + (cartList ? "" : "(none of them looks like the cart)"));
            }
            // Null means no live manager or no cart-like field. An empty list means a cart-like
            // list exists but is empty.
            return cartList ? items : null;
        }

        // the game's own cart total, from ShopManager or else from the carts
        List<double> ReadGameCartTotals(out string src)
        {
            // Returns candidate totals, each found value followed by the same value × 1000. src
            // names the field used, "none", or the exception message. Values added before an
            // exception are still returned.
            var vals = new List<double>();
            src = "none";
            try
            {
                if (!shopDumped)
                {
                    shopDumped = true;
                    ReflectionUtil.Dump("ShopManager", "cost", "total", "cart", "money", "currency", "amount");
                    ReflectionUtil.Dump("PhysGrabCart", "total", "haul", "value", "cost", "item");
                }
                var mgr = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("ShopManager"), "instance", "Instance");
                // On the manager the first field that reads as non-NaN wins, zero included. Only
                // when the manager gives nothing are the carts read.
                if (ReflectionUtil.Alive(mgr))
                    foreach (var name in new[] { "totalCost", "cartTotal", "totalCartCost", "cartCost", "totalPrice", "cost" })
                    {
                        float v = ReflectionUtil.Float(mgr, name);
                        if (float.IsNaN(v)) continue;
                        vals.Add(v); vals.Add(v * 1000d); // dollars, and x1000 as a fallback
                        src = "ShopManager." + name;
                        break;
                    }
                if (vals.Count == 0)
                {
                    var cartT = ReflectionUtil.GetTypeByName("PhysGrabCart");
                    if (cartT != null)
                        foreach (var c in Object.FindObjectsByType(cartT, FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                            foreach (var name in new[] { "itemsCost", "totalCost", "cartTotal", "haulCurrent", "currentHaul", "totalValue", "cost" })
                            {
                                float v = ReflectionUtil.Float(c, name);
                                if (float.IsNaN(v) || v <= 0) continue;
                                vals.Add(v); vals.Add(v * 1000d); // dollars, and x1000 as a fallback
                                src = "PhysGrabCart." + name;
                                break;
                            }
                }
            }
            catch (Exception e) { src = "error: " + e.Message; }
            return vals;
        }

        // distance between two labels as a fraction of the canvas height —
        // lets us check that the cart total sits near the money label
        static float NormDist(TMP_Text a, TMP_Text b)
        {
            // Returns 0 when the text has no canvas or the canvas height is under one unit, and
            // the caller then treats the pair as close. Example: labels 270 units apart on a
            // 1080-high canvas give 0.25.
            var canvas = ((Graphic)a).canvas != null ? ((Graphic)a).canvas.rootCanvas : null;
            if (canvas == null) return 0;
            var rect = (RectTransform)canvas.transform;
            if (rect.rect.height < 1) return 0;
            Vector2 pa = rect.InverseTransformPoint(a.transform.position), pb = rect.InverseTransformPoint(b.transform.position);
            return (pa - pb).magnitude / rect.rect.height;
        }

        /// <summary>
        /// Falls back to world y when the text has no canvas, so results are only comparable
        /// between texts under the same canvas.
        /// </summary>
        static float CanvasY(TMP_Text t)
        {
            var canvas = ((Graphic)t).canvas != null ? ((Graphic)t).canvas.rootCanvas : null;
            return canvas != null ? ((RectTransform)canvas.transform).InverseTransformPoint(t.transform.position).y
                                  : t.transform.position.y;
        }

        // The shop estimate: red prices and purple money labels are collected;
        // the red label matching the game's cart total gets a child label
        // showing money minus cart.
        void ScanShopEstimate()
        {
            // The scan runs at most once per ShopHitTime. The next slot is booked before any work,
            // so a failing scan is also retried only after that interval.
            if (Time.unscaledTime < nextShopScan) return;
            nextShopScan = Time.unscaledTime + ShopHitTime;
            // Leaving the shop or turning the feature off removes every estimate label.
            if (!Plugin.ShopEnabled.Value || !inShop)
            {
                if (shopLabels.Count > 0) ClearShopLabels();
                return;
            }
            try
            {
                var reds = new List<KeyValuePair<TMP_Text, double>>();
                var purples = new List<KeyValuePair<TMP_Text, double>>();
                // The plugin's own labels and everything under root are skipped, so the estimate
                // never reads its own output as a price.
                foreach (var t in Object.FindObjectsOfType<TMP_Text>())
                {
                    if (t == null || !t.gameObject.activeInHierarchy) continue;
                    var goName = t.gameObject.name;
                    if (goName == "RepoHudPlusShop" || goName == "RepoHudPlusRank") continue;
                    if (root != null && t.transform.IsChildOf(root.transform)) continue;
                    string raw = t.GetParsedText();
                    if (string.IsNullOrEmpty(raw)) continue;
                    string trimmed = raw.Trim();
                    // Only a text that is not a red price is tried against MoneyRx, so one text
                    // never lands in both lists.
                    var m = CostRx.Match(trimmed);
                    if (m.Success && ParseMoney(m.Groups[1].Value, m.Groups[2].Value, out var v)) reds.Add(new KeyValuePair<TMP_Text, double>(t, v));
                    else
                    {
                        var mm = MoneyRx.Match(trimmed);
                        if (mm.Success && ParseMoney(mm.Groups[1].Value, mm.Groups[2].Value, out var pv)) purples.Add(new KeyValuePair<TMP_Text, double>(t, pv));
                    }
                }
                // Without a money value there is nothing to subtract from, so all labels go.
                if (purples.Count == 0) { ClearShopLabels(); return; }
                TMP_Text? purpleT = null;
                double money = 0;
                float best = -1;
                // The money label is the purple text drawn largest (font size × vertical world
                // scale). The first one always beats the initial -1, so purpleT is set whenever
                // this loop runs.
                foreach (var p in purples)
                {
                    float sz = p.Key.fontSize * Mathf.Abs(p.Key.transform.lossyScale.y);
                    if (sz > best) { best = sz; purpleT = p.Key; money = p.Value; }
                }
                // the red number equal to one of the game's cart totals is the
                // cart label; a single match must also sit near the money label
                TMP_Text? cartT = null;
                double cartTotal = 0;
                var gameTotals = ReadGameCartTotals(out string totalSrc);
                // Candidates are tried in the order ReadGameCartTotals returns them. Example: a
                // game total of 12.5 does not match a red "$12.5K" parsed as 12500, but its ×1000
                // partner 12500 does.
                foreach (var cv in gameTotals)
                {
                    // Totals of 0.5 or less are ignored, and a red price matches when it is within
                    // one dollar of the candidate.
                    if (cv <= 0.5) continue;
                    var matches = new List<KeyValuePair<TMP_Text, double>>();
                    foreach (var r in reds)
                        if (Math.Abs(r.Value - cv) < 1.0) matches.Add(r);
                    if (matches.Count == 0) continue;
                    if (matches.Count == 1)
                    {
                        // single match: still check it is close to the money label
                        if ((purpleT != null ? NormDist(matches[0].Key, purpleT) : 0) > TokSelHitTime)
                            continue;
                        // The single match is also accepted when NormDist returns 0 because no
                        // canvas was found.
                        cartT = matches[0].Key; cartTotal = matches[0].Value;
                    }
                    else
                    {
                        // several equal values on the list: the topmost one is taken
                        float maxY = float.MinValue;
                        foreach (var mm in matches)
                        {
                            float ly = CanvasY(mm.Key);
                            if (ly > maxY) { maxY = ly; cartT = mm.Key; cartTotal = mm.Value; }
                        }
                    }
                    if (cartT != null) break; // first game total with a match wins
                }
                // A confirmed match is remembered so that brief gaps in the game totals do not
                // make the label flicker.
                if (cartT != null)
                {
                    // The remembered label is reused only while it is still active, less than
                    // TokShatterTime has passed, and it still shows the same total within one
                    // dollar.
                    lastCartT = cartT; lastCartTotal = cartTotal; lastCartAt = Time.unscaledTime;
                }
                else if (lastCartT != null && lastCartT.gameObject.activeInHierarchy
                    && Time.unscaledTime - lastCartAt < TokShatterTime)
                {
                    // for a moment keep the last confirmed cart label
                    foreach (var r in reds)
                        if (r.Key == lastCartT && Math.Abs(r.Value - lastCartTotal) < 1.0)
                        { cartT = lastCartT; cartTotal = lastCartTotal; break; }
                }
                // The candidates are logged only when their summary changes, and only while the
                // shared shopLogs budget is under 40.
                string sig = totalSrc + " | " + string.Join(",", gameTotals) + " | " + (cartT != null ? "matched" : "no red price matches");
                if (sig != lastTotalSig && shopLogs < 40)
                {
                    lastTotalSig = sig;
                    shopLogs++;
                    Plugin.Log.LogInfo("[Shop] game cart total candidates: " + sig + " | red prices: " + string.Join(", ",
                        reds.ConvertAll(x => x.Value + (x.Key == cartT ? "*" : "") + "@y" + CanvasY(x.Key).ToString("0"))));
                }
                // Paths are logged once per plugin lifetime, on the first scan that finds any red
                // price.
                if (!shopPathsLogged && reds.Count > 0)
                {
                    shopPathsLogged = true;
                    var rs = new List<string>();
                    foreach (var r in reds) rs.Add(PathOf(r.Key.transform) + "=" + r.Value + (r.Key == cartT ? " (cart total)" : ""));
                    Plugin.Log.LogInfo("[Shop] money text: " + PathOf(purpleT!.transform) + "=" + money + " | red prices: " + string.Join(" | ", rs));
                }
                // used collects every red price seen in this scan. Labels keyed by anything else
                // are destroyed after the loop.
                var used = new HashSet<int>();
                foreach (var r in reds)
                {
                    bool isCart = r.Key == cartT;
                    int key = r.Key.GetInstanceID();
                    used.Add(key);
                    // Labels on non-cart prices are hidden but kept, so they can be shown again
                    // without being rebuilt.
                    if (!isCart)
                    {
                        if (shopLabels.TryGetValue(key, out var existing) && existing != null)
                            existing.gameObject.SetActive(false);
                        continue;
                    }
                    // Example: money 20000 and cart 12500 leave 7500, shown purple as "→$7.5K". A
                    // cart of 25000 leaves -5000, shown red as "→-$5K".
                    double left = money - cartTotal;
                    if (!shopLabels.TryGetValue(key, out var tm) || tm == null)
                    {
                        tm = NewChildLabel(r.Key, "RepoHudPlusShop");
                        tm.fontStyle = FontStyles.Bold;
                        tm.outlineWidth = 0;
                        shopLabels[key] = tm;
                    }
                    if (tm.outlineWidth != 0) tm.outlineWidth = 0;
                    shopBaseCol[key] = left < 0 ? ShopRed : ShopPurple;
                    // Falls back to ">" when the price's font has no arrow glyph, so the label
                    // never shows a missing-glyph box.
                    string glyph = r.Key.font != null && r.Key.font.HasCharacter('→', false) ? "→" : ">";
                    string want = glyph + FormatMoney(left);
                    if (tm.text != want)
                    {
                        // A label that already had text shakes when its value changes. A label's
                        // first text does not shake.
                        bool had = !string.IsNullOrEmpty(tm.text);
                        tm.text = want;
                        if (had) shopHitUntil[key] = Time.unscaledTime + ShopHitTime;
                        if (shopLogs < 25)
                        {
                            shopLogs++;
                            Plugin.Log.LogInfo("[Shop] cart: money " + money + ", cart " + cartTotal + " -> " + left);
                        }
                    }
                    // The label is sized from the price text on every scan, so it follows
                    // font-size changes.
                    tm.fontSize = r.Key.fontSize * 0.9f;
                    if (LocalGlyphBox(r.Key, out float xl, out float xr, out float yMin, out float yMax))
                    {
                        float fs = r.Key.fontSize;
                        float tx = Plugin.ShopCartX.Value * fs, ty = Plugin.ShopCartY.Value * fs;
                        tm.gameObject.SetActive(true);
                        var rt = tm.rectTransform;
                        // The anchor is centred and the pivot is top-left, so the base position
                        // places the label's top-left corner in the price's local glyph space.
                        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                        rt.pivot = new Vector2(0, 1);
                        rt.sizeDelta = new Vector2(fs * 8, fs * 1.4f);
                        // The base position is just under the left edge of the price's visible
                        // glyphs, moved by the ShopCartX and ShopCartY settings in multiples of
                        // font size. AnimateShopLabels applies it.
                        shopBasePos[key] = new Vector3(xl + fs * 0.2f + tx, yMin - fs * 0.08f - ty, 0);
                    }
                    else tm.gameObject.SetActive(false);
                }
                // Keys are collected first because the dictionary cannot be changed while it is
                // being enumerated.
                List<int>? gone = null;
                foreach (var kv in shopLabels)
                    if (!used.Contains(kv.Key)) (gone ??= new List<int>()).Add(kv.Key);
                if (gone != null)
                    foreach (var key in gone)
                    {
                        if (shopLabels[key] != null) Destroy(shopLabels[key].gameObject);
                        shopLabels.Remove(key);
                    }
            }
            catch (Exception e)
            {
                // Any exception is logged with its message and the scan is skipped. Labels keep
                // their last state until the next scan.
                Plugin.Log.LogWarning("[Shop] scan failed: " + e.Message);
            }
        }

        static string HostWord => Localizer.Host();
        /// <summary>
        /// The tag string is rebuilt only when Localizer.Host() returns a different word, so
        /// repeated reads reuse the cached string.
        /// </summary>
        static string HostTag
        {
            get
            {
                var h = Localizer.Host();
                if (h != hostWordCache) { hostWordCache = h; hostTagCache = " <color=#B8541A>[" + h + "]</color>"; }
                return hostTagCache;
            }
        }

        // the host's nickname from Photon's MasterClient; null when the
        // Photon types are missing or reading them fails
        string FindHostName()
        {
            try
            {
                // Both the namespaced and the bare type name are tried.
                var net = ReflectionUtil.GetTypeByName("Photon.Pun.PhotonNetwork") ?? ReflectionUtil.GetTypeByName("PhotonNetwork");
                if (net == null) return null;
                var mc = ReflectionUtil.Get(net, "MasterClient");
                string nick = mc != null ? (ReflectionUtil.Get(mc, "NickName") ?? "").ToString() : "";
                // When the master client gives no nickname and this client is the master, the
                // local nickname is used. If neither gives one, an empty string is returned, not
                // null.
                if (nick.Length == 0 && ReflectionUtil.Get(net, "IsMasterClient") is bool im && im)
                    nick = (ReflectionUtil.Get(net, "NickName") ?? "").ToString();
                return nick.Trim();
            }
            catch { return null; }
        }

        // everyone currently in the room, host included
        static string[] PlayerNames(string host)
        {
            // Nicknames are trimmed, empty ones skipped, and exact duplicates dropped. A failure
            // keeps the names read so far.
            var l = new List<string>();
            try
            {
                var net = ReflectionUtil.GetTypeByName("Photon.Pun.PhotonNetwork") ?? ReflectionUtil.GetTypeByName("PhotonNetwork");
                if (net != null && ReflectionUtil.Get(net, "PlayerList") is Array arr)
                    foreach (var pl in arr)
                    {
                        string n = (ReflectionUtil.Get(pl, "NickName") ?? "").ToString().Trim();
                        if (n.Length > 0 && !l.Contains(n)) l.Add(n);
                    }
            }
            catch { }
            // The host is appended when missing, so a host found by other means is still matched.
            if (!string.IsNullOrEmpty(host) && !l.Contains(host)) l.Add(host);
            return l.ToArray();
        }

        // longest room nickname contained in the text
        static string? NameIn(string raw, string[] names)
        {
            // Matching is case-insensitive substring search. With "ab" and "abc" both in the list,
            // "abc joined" gives "abc". Of equally long matches the first one wins.
            string? best = null;
            foreach (var n in names)
                if (raw.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)
                    if (best == null || n.Length > best.Length) best = n;
            return best;
        }

        // A text counts as the host's name only when, without the host tag,
        // our rank link and markup, it IS that name — or at most a few
        // characters longer and still containing it.
        static bool TextIsHost(string raw, string host, string tag)
        {
            // Texts that do not contain the host name at all are rejected before any stripping.
            if (raw.Length == 0 || raw.IndexOf(host, StringComparison.OrdinalIgnoreCase) < 0) return false;
            // The host tag is removed first, then the rank link (only when one is present), then
            // remaining markup, then whitespace.
            string s = raw.Replace(tag, "");
            if (s.Contains("<link=\"rk\">")) s = RankRx.Replace(s, "");
            s = MarkupRx.Replace(s, "").Trim();
            if (string.Equals(s, host, StringComparison.OrdinalIgnoreCase)) return true;
            // Near matches are allowed only for names of three or more characters. For the host
            // "abcd", "abcd!!" (6 chars) passes, while "abcd's team" (11 chars, over the limit of
            // 8) fails.
            return host.Length >= 3 && s.Length <= host.Length + 4
                && s.IndexOf(host, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
