/*
 * Builds and caches the overlay's UI tree under the game's HUD canvas. When no HUD canvas is found
 * it falls back to a screen-space canvas of its own that survives scene loads. EnsureRoot is the
 * entry point: once root exists it returns at once, so the wrappers, texts and bar slots are built
 * only once per root. NewText records every text in allTexts so EnsureRoot can apply the font to
 * all of them at the end. SlotFor hands out pooled bar slots keyed by owner id, where owner 0
 * marks a free slot. The sprite makers fill pixel arrays or decode PNG data and wrap the result
 * with Sprite.Create.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        /// <summary>
        /// Every path returns true; the work happens only while root is null, and a later call
        /// after root was destroyed with its canvas rebuilds the whole tree.
        /// </summary>
        bool EnsureRoot()
        {
            // Already created: everything below stays cached.
            if (root != null)
            {
                return true;
            }

            // A negative layer from FindHudCanvas is treated as unknown: the layer assignment on
            // root is skipped.
            int hudLayer;
            hudCanvas = FindHudCanvas(out hudLayer);
            usingOwnCanvas = false;
            if (hudCanvas == null)
            {
                // Uses a cached own canvas when we made one earlier and no game HUD can be found at all.
                if (ownCanvasGo == null)
                {
                    // The fallback object is kept with DontDestroyOnLoad, so later calls reuse
                    // this same canvas instead of creating another; sorting order 100 draws it
                    // above overlay canvases with a lower order.
                    ownCanvasGo = new GameObject(OwnCanvasName);
                    UnityEngine.Object.DontDestroyOnLoad(ownCanvasGo);
                    Canvas own = ownCanvasGo.AddComponent<Canvas>();
                    own.renderMode = RenderMode.ScreenSpaceOverlay;
                    own.sortingOrder = 100;
                }
                // Read back from the cached object so the same line serves both a freshly created
                // canvas and a reused one.
                hudCanvas = ownCanvasGo.GetComponent<Canvas>();
                usingOwnCanvas = true;
                hudLayer = ownCanvasGo.layer;
                RefreshOwnCanvasCamera();
                Plugin.Log.LogWarning("Game HUD canvas not found yet: using the fallback canvas for now.");
            }

            // Procedural sprites, created once.
            if (pillSprite == null) pillSprite = MakePill();
            if (boltSprite == null) boltSprite = MakeBolt();
            if (glowSprite == null) glowSprite = MakeGlow();
            if (ringSprite == null) ringSprite = MakeRing(TokShatterTime);
            if (roundSprite == null) roundSprite = MakeRound();
            if (bodySprite == null) MakeHpSprites();

            // Stretched anchors with zero offsets make root cover the whole canvas even though
            // NewRt starts it with top-left anchors.
            root = NewRt("RepoHudPlusRoot", hudCanvas.transform);
            if (hudLayer >= 0) root.gameObject.layer = hudLayer;
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.pivot = new Vector2(0.5f, 0.5f);
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            // drawn above the other children of the canvas
            root.SetAsLastSibling();
            rootGroup = root.gameObject.AddComponent<CanvasGroup>();
            rootGroup.interactable = false;     // the overlay never eats clicks meant for the menus below
            rootGroup.blocksRaycasts = false;

            // Both lists are emptied so a rebuild holds only texts and slots created under the new
            // root, not objects from an earlier one.
            allTexts.Clear();
            slots.Clear();

            specGroup = NewRt("Spectator", root).gameObject;
            RectTransform specRt = (RectTransform)specGroup.transform;
            specRt.anchorMin = Vector2.zero;     // fill the canvas, children anchor against the full area
            specRt.anchorMax = Vector2.one;
            specRt.offsetMin = specRt.offsetMax = Vector2.zero;
            specRt.pivot = new Vector2(0.5f, 0.5f);

            // The wrappers keep NewRt's top-left anchor and pivot with zero size, so their
            // children are placed by offsets from that corner.
            hpWrap = NewRt("HpWrap", specRt);
            hpWrap.sizeDelta = Vector2.zero;

            enWrap = NewRt("EnWrap", specRt);
            enWrap.sizeDelta = Vector2.zero;
            batWrap = NewRt("BatWrap", specRt);
            batWrap.sizeDelta = Vector2.zero;

            // hidden until shown; the reveal factors start at zero
            hpWrap.gameObject.SetActive(false);
            enWrap.gameObject.SetActive(false);
            batWrap.gameObject.SetActive(false);
            // Both the reveal factors and their velocities start at zero, so every group begins
            // fully hidden with no motion left over.
            hpSl = enSl = batSl = 0f;
            hpSlV = enSlV = batSlV = 0f;

            invWrap = NewRt("InvWrap", specRt); // inventory widget
            invWrap.sizeDelta = Vector2.zero;
            invWrap.gameObject.SetActive(false);
            invSl = 0f;
            invSlV = 0f;
            invLayoutW = -1f;
            // Runs after invWrap exists and is hidden, so the inventory widget is built inside an
            // inactive parent.
            BuildInventoryWidget(invWrap);

            BuildHealthWidget(hpWrap);

            bolt = NewRt("Bolt", enWrap);
            boltImg = bolt.gameObject.AddComponent<Image>();
            boltImg.sprite = boltSprite;
            Plain(boltImg);

            enText = NewText("EnText", enWrap);
            enTextRt = enText.rectTransform;
            enObj = enText.gameObject;

            // upgrade overview: outside hpWrap, hidden until used
            upgWrap = NewRt("UpgWrap", specRt);
            upgWrap.sizeDelta = Vector2.zero;
            upgText = NewText("UpgText", upgWrap);
            upgText.alignment = TextAlignmentOptions.TopLeft;
            upgLineH = 0f;      // nothing cached yet
            upgKey = null;
            nextHeadInactive = 0f;
            // Column 1 aliases upgText, which is why the loop starts at index 1.
            upgCols[0] = upgText;   // column 1 reuses the upgrade text
            for (int k = 1; k < upgCols.Length; k++)
            {
                // The names count from 2, so k = 1 gives "UpgText2".
                upgCols[k] = NewText("UpgText" + (k + 1), upgWrap);
                upgCols[k].alignment = TextAlignmentOptions.TopLeft;
            }
            upgWrap.gameObject.SetActive(false);

            // battery bar percentage
            batText = NewText("BatteryText", batWrap);
            batTextRt = batText.rectTransform;
            batObj = batText.gameObject;
            // dead head battery text (spectator group)
            dhText = NewText("DeadHeadBattery", specRt);
            dhRt = dhText.rectTransform;
            dhText.alignment = TextAlignmentOptions.Capline;
            dhText.gameObject.SetActive(false);

            // ammo text
            ammoText = NewText("Ammo", root);
            ammoRt = ammoText.rectTransform;
            ammoText.alignment = TextAlignmentOptions.CaplineLeft;
            ammoText.gameObject.SetActive(false);

            // map money title and value
            mmTitle = NewText("MapMoneyTitle", root);
            mmTitle.alignment = TextAlignmentOptions.BaselineLeft;
            mmTitle.text = Localizer.MoneyOnMap();
            mmTitle.color = new Color(0.78f, 0.84f, 0.9f, 1f);
            mmTitle.gameObject.SetActive(false);
            mmText = NewText("MapMoney", root);
            mmText.alignment = TextAlignmentOptions.BaselineLeft;
            mmText.color = new Color(0.45f, 1f, 0.2f, 1f);
            mmText.gameObject.SetActive(false);

            // This must run after every NewText call above, since it only reaches texts already in
            // allTexts; bar slots made later set their font themselves in NewSlot.
            if (fontAsset != null)
            {
                foreach (TextMeshProUGUI txt in allTexts)
                {
                    txt.font = fontAsset;
                }
            }

            // The chained assignment gives both texts the same black outline color; only the
            // title's width makes it visible.
            mmTitle.outlineColor = mmText.outlineColor = new Color32(0, 0, 0, 255);
            mmTitle.outlineWidth = 0.2f;    // thin black border on the title
            mmText.outlineWidth = 0f;       // value has no edge, just the money color

            // The HUD canvas is logged only when it came from the game, not for the fallback
            // canvas.
            if (!usingOwnCanvas)
            {
                LogHudCanvas(hudCanvas);
            }
            return true;
        }

        /// <summary>
        /// Gives every new element a top-left anchor and pivot, which Place depends on to measure
        /// positions from the parent's top-left corner.
        /// </summary>
        static RectTransform NewRt(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // adopt the parent's layer up front
            go.layer = parent.gameObject.layer;
            var rt = go.transform as RectTransform;
            // Passing false keeps local values rather than world position, so the anchors set next
            // apply directly within the parent.
            rt.SetParent(parent, false);
            var anchor = new Vector2(0f, 1f);
            rt.anchorMax = anchor;
            rt.anchorMin = anchor;
            rt.pivot = new Vector2(0f, 1f);
            return rt;
        }

        /// <summary>
        /// Registers the text in allTexts and disables wrapping and raycasts, so long strings
        /// overflow their rect instead of breaking lines.
        /// </summary>
        TextMeshProUGUI NewText(string name, Transform parent)
        {
            var txt = NewRt(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            txt.raycastTarget = false;
            txt.enableWordWrapping = false;
            txt.overflowMode = TextOverflowModes.Overflow;
            txt.richText = true;
            allTexts.Add(txt);
            return txt;
        }

        static void Plain(Image i)
        {
            // only the raycast flag here (the caller owns color, material, picture type and fill state)
            i.raycastTarget = false;
        }

        /// <summary>
        /// Y is negated so callers give a downward distance: Place(rt, 10, 20, 100, 30) sets
        /// anchoredPosition (10, -20) and a 100 by 30 size, i.e. 20 units below the parent's top
        /// edge.
        /// </summary>
        static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// Null-tolerant and compares activeSelf first, so SetActive runs only when the state
        /// actually changes.
        /// </summary>
        static void Show(GameObject g, bool v)
        {
            if (g != null && g.activeSelf != v)
            {
                g.SetActive(v);      // only when it changes
            }
        }

        /// <summary>
        /// Sliced is only a default; NewSlot switches its glow and track to Simple and its fill to
        /// Filled.
        /// </summary>
        static Image AddImage(RectTransform rt, Sprite sprite)
        {
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.type = Image.Type.Sliced;
            img.raycastTarget = false;
            return img;
        }

        // ---- bars: a glow, a track ring and a radial fill ring, plus a percentage text ----

        BarSlot NewSlot()
        {
            // Named from the pool size before the slot is added, so the first slot is "Bar0"; it
            // starts inactive until SlotFor activates it.
            BarSlot s = new BarSlot();
            s.rt = NewRt("Bar" + slots.Count, root);
            s.go = s.rt.gameObject;
            s.group = s.go.AddComponent<CanvasGroup>();
            s.group.interactable = false;
            s.group.blocksRaycasts = false;
            // glow, track ring and fill ring
            s.glowRt = NewRt("Glow", s.rt); s.glow = AddImage(s.glowRt, glowSprite); s.glow.type = Image.Type.Simple;
            s.trackRt = NewRt("Track", s.rt); s.track = AddImage(s.trackRt, ringSprite); s.track.type = Image.Type.Simple;
            s.fillRt = NewRt("Fill", s.rt); s.fill = AddImage(s.fillRt, ringSprite);
            s.fill.type = Image.Type.Filled; s.fill.fillMethod = Image.FillMethod.Radial360;
            s.fill.fillOrigin = 2; s.fill.fillClockwise = true;   // start at the top, clockwise
            s.text = NewText("Percent", s.rt);
            s.textRt = s.text.rectTransform; s.text.alignment = TextAlignmentOptions.CaplineRight;
            if (fontAsset != null) s.text.font = fontAsset;
            s.go.SetActive(false);
            slots.Add(s);
            return s;
        }

        /// <summary>
        /// Returns the slot this id already owns. Otherwise it claims the first slot with owner 0,
        /// or grows the pool with NewSlot when none is free.
        /// </summary>
        BarSlot SlotFor(int id)
        {
            BarSlot free = null;
            foreach (var s in slots)
            {
                if (s.owner == id) return s;
                if (free == null && s.owner == 0) free = s;
            }
            if (free == null) free = NewSlot();
            // The claimed slot's motion, position and last percentage are reset, so nothing
            // carries over from its previous owner.
            free.owner = id; free.slide = 0f; free.slideVel = 0f; free.y = float.NaN; free.yVel = 0f;
            free.lastPct = -1; free.go.SetActive(true);
            return free;
        }

        // ---- procedural sprites ----

        // an anti aliased white circle (full corner radius, pill)
        static Sprite MakePill()
        {
            // Alpha is r minus the distance to the center plus 0.5, clamped to 0..1. The pixel at
            // (0,32) lies about 31.50 from the center and gets about 0.996, while the corner pixel
            // (0,0) lies about 44.5 away and gets 0.
            const int S = 64;
            const float r = S / 2f;
            Texture2D tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[S * S];
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    float dx = x + 0.5f - r, dy = y + 0.5f - r;
                    float a = Mathf.Clamp01(r - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                    px[y * S + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            // A 31-pixel border on each side of the 64-pixel texture leaves a 2-pixel middle, so
            // sliced images stretch only that middle and keep the round ends.
            return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), MmLowShift, 0, SpriteMeshType.FullRect, new Vector4(31, 31, 31, 31));
        }

        // Lightning bolt polygon (normalized vertices, 64x64) with 3x3 anti aliasing, white on transparent.
        static Sprite MakeBolt()
        {
            // The vertices are in 0..1 texture space with y upward, matching the u and v sample
            // coordinates computed below.
            Vector2[] pts =
            {
                new Vector2(0.60f, 1.00f), new Vector2(0.20f, 0.45f), new Vector2(0.46f, 0.45f),
                new Vector2(0.34f, 0.00f), new Vector2(0.82f, 0.58f), new Vector2(0.55f, 0.58f),
                new Vector2(0.74f, 1.00f)
            };
            const int N = 64;
            Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[N * N];
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    int hit = 0;
                    for (int sy = 0; sy < 3; sy++)
                    {
                        for (int sx = 0; sx < 3; sx++)
                        {
                            // Nine samples sit at the centers of a 3 by 3 grid inside each pixel,
                            // so the first one is offset by 1/6 of a pixel on each axis.
                            float u = (x + (sx + 0.5f) / 3f) / N;
                            float v = (y + (sy + 0.5f) / 3f) / N;
                            if (InPoly(pts, u, v)) hit++;
                        }
                    }
                    // Coverage becomes alpha by integer division: 9 hits give 255, and 4 hits give
                    // 1020 / 9 = 113.
                    byte a = (byte)(hit * 255 / 9);
                    px[y * N + x] = new Color32(255, 255, 255, a);
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), MmLowShift);
        }

        // Art layer from an embedded base64 png: trilinear sampling, full mip chain and clamped edges. Decode
        // failure returns a 1px transparent texture.
        Sprite LoadLayer(string base64)
        {
            // A throwaway decode target: LoadImage resizes it to the PNG's size, and the finally
            // block destroys it on both the success and the failure path.
            Texture2D src = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                if (!ImageConversion.LoadImage(src, Convert.FromBase64String(base64)))
                {
                    // Throwing sends a false result into the same catch as bad base64, so both
                    // cases end in the transparent fallback sprite.
                    throw new Exception("PNG decode failed");
                }
                // The pixels are copied into a second texture created with mipmaps, and
                // Apply(true) builds the mip chain that trilinear filtering needs.
                Texture2D t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true);
                t.filterMode = FilterMode.Trilinear;
                t.wrapMode = TextureWrapMode.Clamp;
                t.SetPixels32(src.GetPixels32());
                t.Apply(true);
                return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), MmLowShift);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Health icon: could not load an art layer (" + e.Message + ")");
                Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                t.SetPixel(0, 0, new Color(0f, 0f, 0f, 0f));
                t.Apply();
                return Sprite.Create(t, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), MmLowShift);
            }
            finally
            {
                UnityEngine.Object.Destroy(src);
            }
        }

        // Same texture with all pixels forced white, alpha kept.
        static Sprite WhiteCopy(Sprite src)
        {
            // GetPixels32 throws on a texture that cannot be read; the catch then hands back the
            // original sprite unchanged.
            Texture2D probe = src.texture;
            Color32[] px;
            try { px = probe.GetPixels32(); } catch { return src; }      // not readable: returns the source
            // Only red, green and blue are overwritten, so the shape's alpha and soft edges are
            // kept and the copy can be tinted to any color.
            for (int i = 0; i < px.Length; i++) { px[i].r = 255; px[i].g = 255; px[i].b = 255; }
            Texture2D w = new Texture2D(probe.width, probe.height, TextureFormat.RGBA32, true);
            w.filterMode = FilterMode.Trilinear;
            w.wrapMode = TextureWrapMode.Clamp;
            w.SetPixels32(px);
            w.Apply(true);
            return Sprite.Create(w, new Rect(0, 0, w.width, w.height), new Vector2(0.5f, 0.5f), MmLowShift);
        }
    }
}
