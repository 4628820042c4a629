using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        /// <summary>
        /// A free cursor only counts once the cursor has been seen Locked at least once.
        /// </summary>
        private bool IsMenuOpen()
        {
            // "Big screen" = MenuManager has an open page, OR the cursor has been freed (Esc and other screens
            // like the shop do this without setting MenuManager, and Esc can flip Locked<->None a few times first).
            object mgr = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("MenuManager"), "instance");
            bool page = ReflectionUtil.Alive(mgr) && ReflectionUtil.Alive(ReflectionUtil.Get(mgr, "currentMenuPage"));
            if (Cursor.lockState == CursorLockMode.Locked) seenLocked = true;
            bool free = seenLocked && Cursor.lockState != CursorLockMode.Locked;
            bool open = page || free;
            // Logged only on change, not every frame.
            if (open != lastMenuOpen)
            {
                lastMenuOpen = open;
                Plugin.Log.LogInfo("Menu open: " + open + " (page=" + page + ", cursorFree=" + free +
                                   ", lock=" + Cursor.lockState + ")");
            }
            return open;
        }

        // SemiFunc.* static gameplay checks; missing method returns false.
        private bool SemiBool(string method)
        {
            try
            {
                MethodInfo m;
                // Null results are cached too, so a missing method costs one lookup. After that
                // the m != null test returns false.
                if (!semiCache.TryGetValue(method, out m))
                    semiCache[method] = m = ReflectionUtil.GetTypeByName("SemiFunc")?.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                // A non-bool return, or an exception from the game method, also gives false.
                return m != null && m.Invoke(null, null) is bool b && b;
            }
            catch { return false; }
        }

        // Smooth alpha ring centered in its rect.
        private static Sprite MakeRing(float innerRatio = 0.8f)
        {
            int s = 128; float c = s / 2f;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[s * s];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // The +0.5 samples pixel centres, so the ring is symmetric about the middle.
                    float dx = x + 0.5f - c, dy = y + 0.5f - c;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // With c = 64 and innerRatio 0.8, alpha is 1 for r from about 51.7 to 63.5.
                    // Each edge fades over one pixel.
                    float a = Mathf.Clamp01(c - r + 0.5f) * Mathf.Clamp01(r - c * innerRatio + 0.5f);   // outer AND inner edge anti-aliased
                    px[y * s + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            tex.SetPixels32(px); tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f);
        }

        // Soft-edged white disc, smoothstep-feathered out to r = size/2. A 9-slice with borders worth half the
        // rect stretches into a uniform radial fade as the object grows, no rim, never fully vanishing.
        private static Sprite MakeGlow()
        {
            const int s = 64; const float c = s / 2f;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[s * s];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float r = Mathf.Sqrt((x + 0.5f - c) * (x + 0.5f - c) + (y + 0.5f - c) * (y + 0.5f - c));
                    float a = Mathf.Clamp01(1f - r / c);
                    // Examples with c = 32: r = 16 gives a = 0.5 and stays 0.5, while r = 24 gives
                    // 0.25 and then about 0.156.
                    a = a * a * (3f - 2f * a);                      // smoothstep falloff
                    px[y * s + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            tex.SetPixels32(px); tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(31, 31, 31, 31));
        }

        // Even-odd ray cast; polygon runs first vertex -> last -> ... -> first.
        private static bool InPoly(Vector2[] p, float x, float y)
        {
            bool inside = false;
            // j trails i, so the closing edge last->first is tested as well. The first clause
            // guarantees the two y values differ, so the division never hits zero. An empty array
            // returns false.
            for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
                if ((p[i].y > y) != (p[j].y > y) && x < (p[j].x - p[i].x) * (y - p[i].y) / (p[j].y - p[i].y) + p[i].x)
                    inside = !inside;
            return inside;
        }
        private static bool LocalGlyphBox(TMP_Text t, out float xl, out float xr, out float yMin, out float yMax)
        {
            xl = float.MaxValue; xr = float.MinValue; yMin = float.MaxValue; yMax = float.MinValue;
            var ti = t.textInfo;
            if (ti == null || ti.characterInfo == null) return false;
            // Both bounds are checked: entries past characterCount are skipped, and a short array
            // is never overrun.
            for (int i = 0; i < ti.characterCount && i < ti.characterInfo.Length; i++)
            {
                var c = ti.characterInfo[i];
                if (!c.isVisible) continue;
                xl = Mathf.Min(xl, c.bottomLeft.x); xr = Mathf.Max(xr, c.topRight.x);
                yMin = Mathf.Min(yMin, c.bottomLeft.y); yMax = Mathf.Max(yMax, c.topRight.y);
            }
            // xr only leaves MinValue when a visible glyph was seen, so text of only spaces, or
            // not yet laid out, gives false.
            return xr != float.MinValue;
        }

        // Our own TMP child on the same face, so its text can be set per cart without fighting the game's.
        private static TextMeshProUGUI NewChildLabel(TMP_Text parent, string name)
        {
            // worldPositionStays is false, so the child sits in the parent's local units, where
            // its position is later written.
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent.transform, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            // The label takes no raycasts, so it never blocks clicks on the game's UI.
            t.raycastTarget = false; t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Overflow;
            t.alignment = TextAlignmentOptions.TopLeft;
            t.richText = true;
            t.font = parent.font;
            return t;
        }

        // "150", "2.5K", "1.2M" (also accepts "150.5K"); $K = x1000, $M = x1000000.
        private static bool ParseMoney(string num, string suffix, out double dollars)
        {
            dollars = 0;
            // The game writes 10,000 as "10.000" (dot as thousands in EU format); "10.5" must stay 10.5.
            string p = num.Trim();
            // "10.000" -> 10000 and "1,234,567" -> 1234567. "10.5" doesn't match, and "2,5" ->
            // 2.5. "1.500" reads as 1500, not 1.5.
            if (Regex.IsMatch(p, @"^\d{1,3}([.,]\d{3})+$")) p = p.Replace(".", "").Replace(",", "");
            else if (p.IndexOf(',') >= 0 && p.IndexOf('.') < 0) p = p.Replace(',', '.');
            else p = p.Replace(",", "");
            if (!double.TryParse(p, System.Globalization.NumberStyles.Float,
                  System.Globalization.CultureInfo.InvariantCulture, out double v)) return false;
            // Only the suffix's first character counts, case-insensitively, and an empty suffix
            // means no scaling: "2.5" with "k" -> 2500.
            char s = suffix.Length > 0 ? char.ToUpperInvariant(suffix[0]) : ' ';
            dollars = s == 'M' ? v * 1_000_000 : s == 'K' ? v * 1000 : v;
            return true;
        }

        // 1234 -> "$1.2K" (grouped, not letter-spaced; K = x1000).
        private static string FormatMoney(double d)
        {
            bool neg = d < 0;
            d = Math.Abs(d);
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            string num;
            if (d >= 1000)
            {
                double k = d / 1000;
                // 1234 -> "1.2K". 2500000 -> k = 2500 -> "2.500K", dot-grouped like the game's own
                // thousands that ParseMoney reads back. -1500 -> "-$1.5K".
                num = k >= 1000 ? Math.Round(k).ToString("#,##0", inv).Replace(",", ".") + "K" : k.ToString("0.#", inv) + "K";
            }
            else
                num = Math.Round(d).ToString(inv);
            return (neg ? "-" : "") + "$" + num;
        }

        private void ClearShopLabels()
        {
            foreach (var kv in shopLabels)
                if (kv.Value != null) Destroy(kv.Value.gameObject);
            shopLabels.Clear(); shopBasePos.Clear(); shopBaseCol.Clear(); shopHitUntil.Clear();
        }

        // Per-frame shake and white flash while a counter's burst lasts; otherwise it sits at its saved home spot.
        private void AnimateShopLabels()
        {
            if (shopLabels.Count == 0) return;
            float t = Time.unscaledTime;
            foreach (var kv in shopLabels)
            {
                var lt = kv.Value;
                // Counters with no saved home spot (no glyph box yet) are left alone.
                if (lt == null || !lt.gameObject.activeSelf || !shopBasePos.TryGetValue(kv.Key, out Vector3 basePos)) continue;
                Color tint = shopBaseCol.TryGetValue(kv.Key, out Color c) ? c : lt.color;
                float until = shopHitUntil.TryGetValue(kv.Key, out float u) ? u : 0;
                // amt falls from 1 to 0 over the 0.25 s burst set when the text changes.
                float amt = Mathf.Clamp01((until - t) / ShopHitTime);

                RectTransform rt = lt.rectTransform;
                if (amt > 0)
                {
                    // Noise advances one unit per 1/60 s, so the jitter moves about every frame.
                    // Swapped noise coordinates keep x and y apart, and the offset spans
                    // +-fontSize*0.12*amt.
                    float sz = lt.fontSize, tick = t * 60f;
                    rt.localPosition = basePos + new Vector3((Mathf.PerlinNoise(tick, .3f) - .5f) * 2f * sz * 0.12f * amt,
                        (Mathf.PerlinNoise(.7f, tick) - .5f) * 2f * sz * 0.12f * amt, 0);
                    // The label stays fully white while amt >= 2/3, the first third of the burst.
                    lt.color = Color.Lerp(tint, Color.white, Mathf.Clamp01(amt * 1.5f));
                }
                else
                {
                    // Settled every frame too, so a parent's smoothing can't hold the counter half a pixel off.
                    if (rt.localPosition != basePos) rt.localPosition = basePos;
                    if (lt.color != tint) lt.color = tint;
                }
            }
        }
        private static string PathOf(Transform t)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; t != null && i < 5; i++, t = t.parent)
            {
                if (sb.Length > 0) sb.Insert(0, "/");
                sb.Insert(0, t.name);
            }
            return sb.ToString();
        }
        // Field values are IList objects (generic list, not concretely typed, since ItemAttributes is package data).
        private List<Component> ReadCartItems()
        {
            // The flag is set before the lookups, so missing types are searched for only once, not
            // every call.
            if (!shopTypesSearched)
            {
                shopTypesSearched = true;
                shopMgrType = ReflectionUtil.GetTypeByName("ShopManager");
                itemAttrType = ReflectionUtil.GetTypeByName("ItemAttributes");
                Plugin.Log.LogInfo("[Shop] ShopManager " + (shopMgrType != null ? "found" : "NOT found")
                    + ", ItemAttributes " + (itemAttrType != null ? "found" : "NOT found"));
                // Lists of ItemAttributes anywhere on the manager; their names tell which ones mean "cart".
                var found = new List<FieldInfo>();
                if (shopMgrType != null)
                    foreach (var f in shopMgrType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        if (f.FieldType.IsGenericType && typeof(System.Collections.IList).IsAssignableFrom(f.FieldType)
                            && f.FieldType.GetGenericArguments()[0].Name.IndexOf("ItemAttributes", StringComparison.OrdinalIgnoreCase) >= 0)
                            found.Add(f);
                shopListFields = found.ToArray();
                Plugin.Log.LogInfo("[Shop] ShopManager item lists: " + string.Join(", ", found.ConvertAll(f => f.Name)));
                ReflectionUtil.Dump("ShopManager", "cost", "total", "shopping", "cart", "list", "money", "currency");
            }
            var sm = shopMgrType != null ? ReflectionUtil.Get(shopMgrType, "instance", "Instance") : null;
            // Null means no cart list is known. An empty list means cart lists exist but hold
            // nothing.
            if (!ReflectionUtil.Alive(sm) || shopListFields == null) return null;
            var res = new List<Component>();
            bool anyMatch = false;
            var sig = new System.Text.StringBuilder();
            foreach (var fi in shopListFields)
            {
                var list = fi.GetValue(sm) as System.Collections.IList;
                if (list == null) continue;
                sig.Append(fi.Name).Append('=').Append(list.Count).Append(' ');
                string n = fi.Name.ToLowerInvariant();
                if (n.Contains("shopping") || n.Contains("cart") || n.Contains("extract") || n.Contains("bought") || n.Contains("purchase"))
                {
                    anyMatch = true;
                    foreach (var o in list)
                        if (o is Component c && c != null) res.Add(c);
                }
            }
            if (sig.ToString() != lastListSig)
            {
                lastListSig = sig.ToString();
                Plugin.Log.LogInfo("[Shop] lists now: " + lastListSig + (anyMatch ? "" : "(none of them looks like the cart)"));
            }
            if (!anyMatch) return null;
            return res;
        }
        // The game keeps the shopping total in a field of unknown unit, so candidates go out in both
        // units and get reconciled against the labels. Never throws.
        private List<double> ReadGameCartTotals(out string src)
        {
            // Each value found goes in twice, raw and x1000, because the field's unit is unknown:
            // a field holding 2.5 yields 2.5 and 2500.
            var outv = new List<double>();
            src = "none";
            try
            {
                if (!shopDumped)
                {
                    shopDumped = true;      // one dump, at the first shop visit this session
                    ReflectionUtil.Dump("ShopManager", "cost", "total", "cart", "money", "currency", "amount");
                    ReflectionUtil.Dump("PhysGrabCart", "total", "haul", "value", "cost", "item");
                }
                var sm = ReflectionUtil.Get(ReflectionUtil.GetTypeByName("ShopManager"), "instance", "Instance");
                if (ReflectionUtil.Alive(sm))
                    foreach (var f in new[] { "totalCost", "cartTotal", "totalCartCost", "cartCost", "totalPrice", "cost" })
                    {
                        float v = ReflectionUtil.Float(sm, f);
                        // A ShopManager value of zero still counts as found and stops the cart
                        // fallback, while cart fields must be positive.
                        if (!float.IsNaN(v)) { outv.Add(v); outv.Add(v * 1000.0); src = "ShopManager." + f; break; }
                    }
                if (outv.Count == 0)
                {
                    var cartType = ReflectionUtil.GetTypeByName("PhysGrabCart");
                    if (cartType != null)
                        foreach (var o in FindObjectsByType(cartType, FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                            foreach (var f in new[] { "itemsCost", "totalCost", "cartTotal", "haulCurrent", "currentHaul", "totalValue", "cost" })
                            {
                                float v = ReflectionUtil.Float(o, f);
                                if (!float.IsNaN(v) && v > 0f) { outv.Add(v); outv.Add(v * 1000.0); src = "PhysGrabCart." + f; break; }
                            }
                }
            }
            catch (Exception e) { src = "error: " + e.Message; }
            return outv;
        }
        // Normalized to canvas height, so thresholds carry across resolutions and panel scales.
        private static float NormDist(TMP_Text a, TMP_Text b)
        {
            var cv = a.canvas != null ? a.canvas.rootCanvas : null;
            // A pair that can't be measured returns 0, which always passes a distance threshold.
            // Example: 540 units apart on a 1080-high canvas gives 0.5.
            if (cv == null) return 0;
            var root = (RectTransform)cv.transform;
            if (root.rect.height < 1f) return 0;
            Vector2 pa = root.InverseTransformPoint(a.transform.position), pb = root.InverseTransformPoint(b.transform.position);
            return (pa - pb).magnitude / root.rect.height;
        }

        /// <summary>
        /// Larger means higher on screen. Without a canvas, world y is used.
        /// </summary>
        private static float CanvasY(TMP_Text t)
        {
            var cv = t.canvas != null ? t.canvas.rootCanvas : null;
            if (cv == null) return t.transform.position.y;
            return ((RectTransform)cv.transform).InverseTransformPoint(t.transform.position).y;
        }
        private void ScanShopEstimate()
        {
            // Throttled to four scans per second of unscaled time, so it keeps running while game
            // time is stopped.
            if (Time.unscaledTime < nextShopScan) return;
            nextShopScan = Time.unscaledTime + 0.25f;
            if (!Plugin.ShopEnabled.Value || !inShop)
            {
                if (shopLabels.Count > 0) ClearShopLabels();
                return;
            }
            try
            {
                var reds = new List<KeyValuePair<TMP_Text, double>>();       // "-$x" cost text (red)
                var purples = new List<KeyValuePair<TMP_Text, double>>();     // "$x" money text
                foreach (var t in FindObjectsOfType<TMP_Text>())
                {
                    if (t == null || !t.gameObject.activeInHierarchy) continue;
                    // Our own labels show dollar amounts and would otherwise be parsed as prices.
                    if (t.gameObject.name == "RepoHudPlusShop" || t.gameObject.name == "RepoHudPlusRank") continue;
                    if (root != null && t.transform.IsChildOf(root.transform)) continue;
                    string raw = t.GetParsedText();
                    if (string.IsNullOrEmpty(raw)) continue;
                    raw = raw.Trim();
                    var ce = CostRx.Match(raw);
                    if (ce.Success && ParseMoney(ce.Groups[1].Value, ce.Groups[2].Value, out double pv))
                        reds.Add(new KeyValuePair<TMP_Text, double>(t, pv));
                    else
                    {
                        var cc = MoneyRx.Match(raw);
                        if (cc.Success && ParseMoney(cc.Groups[1].Value, cc.Groups[2].Value, out double rv))
                            purples.Add(new KeyValuePair<TMP_Text, double>(t, rv));
                    }
                }
                // Without a money text no remainder can be computed, so every label goes.
                if (purples.Count == 0) { ClearShopLabels(); return; }

                // Money label = the largest money text on screen, judged by font size times its scale.
                TMP_Text money = null; double moneyVal = 0;
                float moneyBest = -1f;
                foreach (var p in purples)
                {
                    float score = p.Key.fontSize * Mathf.Abs(p.Key.transform.lossyScale.y);
                    // The best score starts below zero, so the first entry wins even at size 0.
                    // This means money is never null once purples has entries, which the path log
                    // below relies on.
                    if (score > moneyBest) { moneyBest = score; money = p.Key; moneyVal = p.Value; }
                }

                TMP_Text cartT = null; double cartTotal = 0;
                string src;
                // Candidate totals are raw values plus *1000: units unknown.
                var cands = ReadGameCartTotals(out src);
                foreach (var gv in cands)
                {
                    // Candidates at or below half a dollar are skipped, so a zero total never
                    // matches a "$0" text. Raw values come before their x1000 twins, and the first
                    // candidate that lands on a price text ends the search.
                    if (gv <= 0.5) continue;
                    var hits = new List<KeyValuePair<TMP_Text, double>>();
                    foreach (var p in reds) if (Math.Abs(p.Value - gv) < 1.0) hits.Add(p);
                    if (hits.Count == 0) continue;
                    if (hits.Count == 1)
                    {
                        // A lone hit counts only within 0.22 of the money text, in
                        // canvas-height units. Several hits skip that distance test. A lone hit
                        // that is too far leaves cartT null, so the next candidate is tried.
                        if ((money != null ? NormDist(hits[0].Key, money) : 0f) <= 0.22f) { cartT = hits[0].Key; cartTotal = hits[0].Value; }
                    }
                    else
                    {
                        // Same value twice: the text with nothing above it wins.
                        float topmost = float.MinValue;
                        foreach (var h in hits)
                        {
                            float cy = CanvasY(h.Key);
                            if (cy > topmost) { topmost = cy; cartT = h.Key; cartTotal = h.Value; }
                        }
                    }
                    if (cartT != null) break;
                }
                // For 0.8 s, the last cart text is kept only while it is still active and still
                // shows the same value within a dollar.
                if (cartT != null) { lastCartT = cartT; lastCartTotal = cartTotal; lastCartAt = Time.unscaledTime; }
                else if (lastCartT != null && lastCartT.gameObject.activeInHierarchy
                    && Time.unscaledTime - lastCartAt < 0.8f)
                {
                    // The cart's own total may briefly go unmatched, so keep its last value while it still shows it.
                    foreach (var p in reds) if (p.Key == lastCartT && Math.Abs(p.Value - lastCartTotal) < 1.0) { cartT = lastCartT; cartTotal = lastCartTotal; break; }
                }

                string sl = src + " | " + string.Join(",", cands) + " | "
                    + (cartT != null ? "matched" : "no red price matches");
                if (sl != lastTotalSig && shopLogs < 40)
                {
                    lastTotalSig = sl; shopLogs++;
                    Plugin.Log.LogInfo("[Shop] game cart total candidates: " + sl + " | red prices: "
                        + string.Join(", ", reds.ConvertAll(x => x.Value + (x.Key == cartT ? "*" : "") + "@y" + CanvasY(x.Key).ToString("0"))));
                }
                if (!shopPathsLogged && reds.Count > 0)
                {
                    shopPathsLogged = true;
                    var paths = new List<string>();
                    foreach (var p in reds) paths.Add(PathOf(p.Key.transform) + "=" + p.Value + (p.Key == cartT ? " (cart total)" : ""));
                    Plugin.Log.LogInfo("[Shop] money text: " + PathOf(money.transform) + "=" + moneyVal
                        + " | red prices: " + string.Join(" | ", paths));
                }

                // One label per red price; only the cart total's is shown, with money left after buying.
                var used = new HashSet<int>();
                foreach (var pr in reds)
                {
                    bool isCart = pr.Key == cartT;
                    int key = pr.Key.GetInstanceID(); used.Add(key);
                    // Labels of other prices are hidden but kept in used, so they come back
                    // without being rebuilt.
                    if (!isCart) { if (shopLabels.TryGetValue(key, out var off) && off != null) off.gameObject.SetActive(false); continue; }
                // Negative when short: money 2000 with cart 2500 gives -500, shown red.
                double diff = moneyVal - cartTotal;
                    if (!shopLabels.TryGetValue(key, out var lt) || lt == null)
                    {
                        lt = NewChildLabel(pr.Key, "RepoHudPlusShop");
                        lt.fontStyle = FontStyles.Bold;
                        lt.outlineWidth = 0f;
                        shopLabels[key] = lt;
                    }
                    if (lt.outlineWidth != 0f) lt.outlineWidth = 0;
                    // Text and colour can change in one scan, so the colour is saved per counter rather than
                    // sampled from it later; a change refreshes the burst.
                    shopBaseCol[key] = diff < 0 ? ShopRed : ShopPurple;
                    // The arrow is used only when the game's font has it, so no missing-glyph box
                    // appears.
                    string want = (pr.Key.font != null && pr.Key.font.HasCharacter('→') ? "→" : ">") + FormatMoney(diff);
                    // The first text assignment starts no burst; later changes do. shopLogs is
                    // shared with the signature log, so these lines stop at 25 while that one runs
                    // to 40.
                    if (lt.text != want) { bool firstShow = string.IsNullOrEmpty(lt.text); lt.text = want; if (!firstShow) shopHitUntil[key] = Time.unscaledTime + ShopHitTime; if (shopLogs < 25) { shopLogs++; Plugin.Log.LogInfo("[Shop] cart: money " + moneyVal + ", cart " + cartTotal + " -> " + diff); } }
                    lt.fontSize = pr.Key.fontSize * 0.9f;
                    if (LocalGlyphBox(pr.Key, out float gx, out float gr, out float gyMin, out float gyMax))
                    {
                        float fs = pr.Key.fontSize;
                        float shx = Plugin.ShopCartX.Value * fs, shy = Plugin.ShopCartY.Value * fs;
                        lt.gameObject.SetActive(true);
                        RectTransform rt = lt.rectTransform;
                        // A top-left pivot makes the saved position the label's top-left corner,
                        // in the parent's local space, which matches LocalGlyphBox.
                        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f); rt.pivot = new Vector2(0, 1);
                        rt.sizeDelta = new Vector2(fs * 8f, fs * 1.4f);
                        // The position is only saved here; AnimateShopLabels applies it every
                        // frame. The label goes 0.2 em right of the leftmost glyph and 0.08 em
                        // below the lowest one. ShopCartX/Y shift it in em, and positive Y moves
                        // it down: at fontSize 36, ShopCartY 1 lowers it by 36.
                        shopBasePos[key] = new Vector3(gx + fs * 0.2f + shx, gyMin - fs * 0.08f - shy, 0);
                    }
                    else lt.gameObject.SetActive(false);
                }
                List<int> dead = null;
                foreach (var kv in shopLabels) if (!used.Contains(kv.Key)) (dead ?? (dead = new List<int>())).Add(kv.Key);
                // Dead keys are collected first because a dictionary can't change while it is
                // enumerated.
                if (dead != null) foreach (int k in dead) { if (shopLabels[k] != null) Destroy(shopLabels[k].gameObject); shopLabels.Remove(k); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Shop] scan failed: " + e.Message); }
        }
        private static string HostWord => Loc.Host();
        private static string HostTag
        {
            get
            {
                string w = Loc.Host();
                // The tag string is rebuilt only when the word changes.
                if (w != hostWordCache) { hostWordCache = w; hostTagCache = " <color=#B8541A>[" + w + "]</color>"; }
                return hostTagCache;
            }
        }
        private string FindHostName()
        {
            try
            {
                var pn = ReflectionUtil.GetTypeByName("Photon.Pun.PhotonNetwork") ?? ReflectionUtil.GetTypeByName("PhotonNetwork");
                if (pn == null) return null;
                var master = ReflectionUtil.Get(pn, "MasterClient");
                string nick = master != null ? (ReflectionUtil.Get(master, "NickName") ?? "").ToString() : "";
                if (nick.Length == 0 && ReflectionUtil.Get(pn, "IsMasterClient") is bool b && b)
                    nick = (ReflectionUtil.Get(pn, "NickName") ?? "").ToString();
                // Empty when no name is found. Null means PhotonNetwork is missing or the read
                // threw.
                return nick.Trim();
            }
            catch { return null; }
        }

        // Roster nicknames in list order; the host is appended when missing from the list.
        private static string[] PlayerNames(string host)
        {
            var outlist = new List<string>();
            try
            {
                var pn = ReflectionUtil.GetTypeByName("Photon.Pun.PhotonNetwork") ?? ReflectionUtil.GetTypeByName("PhotonNetwork");
                if (pn != null && ReflectionUtil.Get(pn, "PlayerList") is Array arr)
                    foreach (var pl in arr)
                    {
                        string n = (ReflectionUtil.Get(pl, "NickName") ?? "").ToString().Trim();
                        if (n.Length > 0 && !outlist.Contains(n)) outlist.Add(n);
                    }
            }
            catch { }
            if (!string.IsNullOrEmpty(host) && !outlist.Contains(host)) outlist.Add(host);
            return outlist.ToArray();
        }

        // Longest roster name that appears inside the rank name's text ("YouGuyYou[RACE]" -> "YouGuyYou").
        private static string NameIn(string raw, string[] names)
        {
            string best = null;
            foreach (string n in names)
                if (raw.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0 && (best == null || n.Length > best.Length))
                    best = n;
            return best;
        }
        private static bool TextIsHost(string raw, string host, string tag)
        {
            if (raw.Length == 0 || raw.IndexOf(host, StringComparison.OrdinalIgnoreCase) < 0) return false;
            // Our own tag is removed first so it can't block the exact match.
            string visible = raw.Replace(tag, "");
            if (visible.Contains("<link=\"rk\">")) visible = RankRx.Replace(visible, "");   // about the host's rank, not them
            visible = MarkupRx.Replace(visible, "").Trim();
            if (string.Equals(visible, host, StringComparison.OrdinalIgnoreCase)) return true;
            // Rank tags like "[HOST]" around the name; accept when the stripped text is no longer than host+4.
            return host.Length >= 3 && visible.Length <= host.Length + 4 && visible.IndexOf(host, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
