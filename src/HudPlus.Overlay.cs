/*
 * Builds the HUD overlay in a partial MonoBehaviour and supplies the helpers and sprites it uses.
 * EnsureRoot creates, once, a full-screen root under the game's HUD canvas, or under a persistent
 * fallback overlay canvas if that canvas isn't found. It then fills the root with hidden wrappers
 * and texts for health, energy, battery, inventory, upgrades, ammo and map money. NewRt and
 * NewText make top-left-anchored children, and every text is recorded in allTexts so one font can
 * be applied to all of them. Ring bar slots are pooled by owner id, and sprites are drawn in code
 * or decoded from base64 PNGs.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        /// <summary>
        /// Returns at once while root exists, so repeated calls are cheap; otherwise it builds the
        /// whole tree, and every path ends by returning true.
        /// </summary>
        bool EnsureRoot()
        {
            if (root != null) return true;

            int gameLayer;
            // FindHudCanvas also reports a layer; a negative layer leaves root on the layer it
            // inherits from the canvas (see the check further down).
            hudCanvas = FindHudCanvas(out gameLayer);
            usingOwnCanvas = false;
            if (hudCanvas == null)
            {
                // The game HUD canvas isn't up yet. Create our own ScreenSpace-Overlay canvas
                // that lives across scenes.
                if (ownCanvasGo == null)
                {
                    // The fallback object is kept in ownCanvasGo and survives scene loads, so
                    // later calls reuse it instead of making a second canvas.
                    ownCanvasGo = new GameObject(OwnCanvasName);
                    UnityEngine.Object.DontDestroyOnLoad(ownCanvasGo);
                    var oc = ownCanvasGo.AddComponent<Canvas>();
                    oc.renderMode = RenderMode.ScreenSpaceOverlay;
                    // Sorting order 100 draws this overlay above overlay canvases with a lower
                    // order.
                    oc.sortingOrder = 100;
                }
                hudCanvas = ownCanvasGo.GetComponent<Canvas>();
                usingOwnCanvas = true;
                // Root takes the fallback canvas's layer so it renders the same way as its canvas.
                gameLayer = ownCanvasGo.layer;
                RefreshOwnCanvasCamera();
                Plugin.Log.LogWarning("Game HUD canvas not found yet: using the fallback canvas for now.");
            }

            // Sprites live in fields and are made only when null, so rebuilding the root reuses
            // textures already generated.
            if (pillSprite == null) pillSprite = MakePill();
            if (boltSprite == null) boltSprite = MakeBolt();
            if (glowSprite == null) glowSprite = MakeGlow();
            if (ringSprite == null) ringSprite = MakeRing(0.8f);
            if (roundSprite == null) roundSprite = MakeRound();
            if (bodySprite == null) MakeHpSprites();
            root = NewRt("RepoHudPlusRoot", hudCanvas.transform);
            if (gameLayer >= 0) root.gameObject.layer = gameLayer;
            // Stretches root over the whole canvas, overriding the top-left anchors NewRt sets.
            root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one;
            root.pivot = new Vector2(0.5f, 0.5f); root.offsetMin = root.offsetMax = Vector2.zero;
            // Being the canvas's last child, root draws over the game's own HUD elements.
            root.SetAsLastSibling();
            rootGroup = root.gameObject.AddComponent<CanvasGroup>();
            // The overlay never takes clicks or raycasts, so input still reaches the game UI under
            // it.
            rootGroup.interactable = false; rootGroup.blocksRaycasts = false;

            // A rebuild makes new texts and slots, so the old lists are emptied rather than left
            // holding the previous objects.
            allTexts.Clear(); slots.Clear();

            specGroup = NewRt("Spectator", root).gameObject;
            var sg = (RectTransform)specGroup.transform;
            sg.anchorMin = Vector2.zero; sg.anchorMax = Vector2.one;
            sg.offsetMin = sg.offsetMax = Vector2.zero; sg.pivot = new Vector2(0.5f, 0.5f);
            hpWrap = NewRt("HpWrap", sg); hpWrap.sizeDelta = Vector2.zero;
            enWrap = NewRt("EnWrap", sg); enWrap.sizeDelta = Vector2.zero;
            batWrap = NewRt("BatWrap", sg); batWrap.sizeDelta = Vector2.zero;

            // The three wrappers start hidden with their slide values and velocities at zero.
            hpWrap.gameObject.SetActive(false); enWrap.gameObject.SetActive(false); batWrap.gameObject.SetActive(false);
            hpSl = enSl = batSl = 0f; hpSlV = enSlV = batSlV = 0f;

            // Inventory grid widget
            invWrap = NewRt("InvWrap", sg); invWrap.sizeDelta = Vector2.zero;
            invWrap.gameObject.SetActive(false);
            invSl = invSlV = 0f;
            invLayoutW = -1f;
            BuildInventoryWidget(invWrap);

            BuildHealthWidget(hpWrap);

            bolt = NewRt("Bolt", enWrap);
            boltImg = bolt.gameObject.AddComponent<Image>(); boltImg.sprite = boltSprite; boltImg.raycastTarget = false;

            enText = NewText("EnText", enWrap); enTextRt = enText.rectTransform;
            enObj = enText.gameObject;

            upgWrap = NewRt("UpgWrap", sg); upgWrap.sizeDelta = Vector2.zero;
            upgText = NewText("UpgText", upgWrap); upgText.alignment = TextAlignmentOptions.TopLeft;
            // Column 0 reuses upgText; the loop below adds the remaining columns, each top-left
            // aligned under the same wrapper.
            upgLineH = 0f; upgKey = null; nextHeadInactive = 0f; upgCols[0] = upgText;
            for (int col = 1; col < upgCols.Length; col++)
            {
                upgCols[col] = NewText("UpgText" + (col + 1), upgWrap);
                upgCols[col].alignment = TextAlignmentOptions.TopLeft;
            }
            upgWrap.gameObject.SetActive(false);

            batText = NewText("BatteryText", batWrap); batTextRt = batText.rectTransform;
            batObj = batText.gameObject;

            // Battery reading of the dead head.
            dhText = NewText("DeadHeadBattery", sg); dhRt = dhText.rectTransform;
            dhText.alignment = TextAlignmentOptions.Midline;
            dhText.gameObject.SetActive(false);

            ammoText = NewText("Ammo", root); ammoRt = ammoText.rectTransform;
            ammoText.alignment = TextAlignmentOptions.MidlineLeft;
            ammoText.gameObject.SetActive(false);

            mmTitle = NewText("MapMoneyTitle", root);
            mmTitle.alignment = TextAlignmentOptions.BottomLeft;
            mmTitle.text = Loc.MoneyOnMap();
            mmTitle.color = new Color(0.78f, 0.84f, 0.9f, 1f);
            mmTitle.gameObject.SetActive(false);
            mmText = NewText("MapMoney", root);
            mmText.alignment = TextAlignmentOptions.BottomLeft;
            mmText.color = MmGreen;
            mmText.gameObject.SetActive(false);

            // The font reaches only texts registered so far; slots made later by NewSlot set it
            // themselves.
            if (fontAsset != null)
                foreach (var t in allTexts) t.font = fontAsset;

            // Both money texts get an opaque black outline colour, but only the title has a
            // visible width (0.2); the amount's width is 0.
            mmText.outlineColor = new UnityEngine.Color32(0, 0, 0, 255);
            mmTitle.outlineColor = new UnityEngine.Color32(0, 0, 0, 255);
            mmTitle.outlineWidth = 0.2f;
            mmText.outlineWidth = 0f;
            // Only the game's canvas is logged; the fallback case already logged a warning.
            if (!usingOwnCanvas) LogHudCanvas(hudCanvas);
            return true;
        }

        static RectTransform NewRt(string name, Transform parent)
        {
            // The child copies its parent's layer, and SetParent with false keeps local values, so
            // each new element is placed in its parent's space.
            var rt = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer }.transform as RectTransform;
            rt.SetParent(parent, false);
            // Top-left anchor and pivot make Place coordinates measure from the parent's top-left
            // corner.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            return rt;
        }
        TextMeshProUGUI NewText(string name, Transform parent)
        {
            var t = NewRt(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            // No wrapping and Overflow mode let text run past its rect instead of breaking or
            // clipping.
            t.raycastTarget = false; t.enableWordWrapping = false; t.overflowMode = TextOverflowModes.Overflow; t.richText = true;
            allTexts.Add(t);
            return t;
        }
        static void Plain(Image i) { i.raycastTarget = false; }

        static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            // y counts downward and is negated; Place(rt, 10, 20, 100, 30) sets the top-left at
            // (10, -20) with a size of 100 by 30.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }
        /// <summary>
        /// Ignores null and calls SetActive only when the state really changes.
        /// </summary>
        static void Show(GameObject g, bool v) { if (g != null && g.activeSelf != v) g.SetActive(v); }

        static Image AddImage(RectTransform rt, Sprite sprite)
        {
            var i = rt.gameObject.AddComponent<Image>();
            // Sliced uses the sprite's borders; callers switch to Simple or Filled where the
            // sprite has none.
            i.sprite = sprite; i.type = Image.Type.Sliced; i.raycastTarget = false;
            return i;
        }

        BarSlot NewSlot()
        {
            var s = new BarSlot();
            // The name takes the current slot count, e.g. Bar0, Bar1; children made later draw on
            // top, so the order is glow, track, fill, then text.
            s.rt = NewRt("Bar" + slots.Count, root);
            s.go = s.rt.gameObject;
            s.group = s.go.AddComponent<CanvasGroup>();
            s.group.interactable = false; s.group.blocksRaycasts = false;

            s.glowRt = NewRt("Glow", s.rt);
            s.glow = AddImage(s.glowRt, glowSprite);
            s.glow.type = Image.Type.Simple;
            s.trackRt = NewRt("Track", s.rt);
            s.track = AddImage(s.trackRt, ringSprite);
            s.track.type = Image.Type.Simple;
            s.fillRt = NewRt("Fill", s.rt);
            s.fill = AddImage(s.fillRt, ringSprite);
            // Radial360 with origin 2 starts the fill at the top and runs it clockwise as
            // fillAmount grows.
            s.fill.type = Image.Type.Filled; s.fill.fillMethod = Image.FillMethod.Radial360; s.fill.fillOrigin = 2; s.fill.fillClockwise = true;

            s.text = NewText("Percent", s.rt); s.textRt = s.text.rectTransform;
            s.text.alignment = TextAlignmentOptions.MidlineRight;
            if (fontAsset != null) s.text.font = fontAsset;
            s.go.SetActive(false);
            slots.Add(s);
            return s;
        }
        BarSlot SlotFor(int id)
        {
            // Returns the slot already owned by id; failing that, the first slot with owner 0;
            // failing that, a new slot.
            BarSlot free = null;
            foreach (var s in slots)
            {
                if (s.owner == id) return s;
                if (free == null && s.owner == 0) free = s;
            }
            if (free == null) free = NewSlot();
            // Clears motion and percent state so a reused slot carries nothing from its previous
            // owner.
            free.owner = id; free.slide = 0f; free.slideVel = 0f; free.y = float.NaN; free.yVel = 0f; free.lastPct = -1;
            free.go.SetActive(true);
            return free;
        }

        // Soft-edged circle, sliced into a pill
        static Sprite MakePill()
        {
            const int S = 64;
            float c = S / 2f;
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[S * S];
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    float d = Mathf.Sqrt((x + 0.5f - c) * (x + 0.5f - c) + (y + 0.5f - c) * (y + 0.5f - c));
                    // The alpha falls off over one pixel at radius 32; a pixel at distance 31.5
                    // from centre gets about 0.5, i.e. 126 or so, giving an anti-aliased edge.
                    float a = Mathf.Clamp01((c - d) + 0.5f);
                    px[y * S + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            tex.SetPixels32(px); tex.Apply();
            // A 31-pixel border on each side of a 64-pixel texture leaves only a 2-pixel centre to
            // stretch, so a sliced pill keeps round ends at any length.
            return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect,
                new Vector4(31f, 31f, 31f, 31f));
        }

        // charge bolt
        static Sprite MakeBolt()
        {
            // The outline is in unit coordinates with y up, matching texture row 0 at the bottom.
            var poly = new[]
            {
                new Vector2(0.60f,1.00f), new Vector2(0.20f,0.45f), new Vector2(0.46f,0.45f),
                new Vector2(0.34f,0.00f), new Vector2(0.82f,0.58f), new Vector2(0.55f,0.58f),
                new Vector2(0.74f,1.00f),
            };
            const int N = 64;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[N * N];
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    // 3x3 supersample for a smooth edge
                    int h = 0;
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++)
                            if (InPoly(poly, (x + (sx + 0.5f) / 3f) / N, (y + (sy + 0.5f) / 3f) / N)) h++;
                    px[y * N + x] = new Color32(255, 255, 255, (byte)(h * 255 / 9));
                }
            }
            tex.SetPixels32(px); tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
        }

        // Decode a base64 PNG into a mipmapped sprite; a clear pixel if it fails.
        Sprite LoadLayer(string base64)
        {
            Texture2D rgb;
            // The PNG is first decoded into this scratch texture, and its pixels are then copied
            // into a mipmapped, trilinear texture.
            var tmp = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                // A bad base64 string throws from FromBase64String, and a false LoadImage is
                // turned into an exception, so both reach the fallback.
                if (!tmp.LoadImage(Convert.FromBase64String(base64))) throw new Exception("PNG decode failed");
                rgb = new Texture2D(tmp.width, tmp.height, TextureFormat.RGBA32, true)
                    { filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp };
                rgb.SetPixels32(tmp.GetPixels32());
                // Apply(true) builds the mip chain for the copied pixels.
                rgb.Apply(true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Health icon: could not load an art layer (" + e.Message + ")");
                // On failure the layer becomes one transparent pixel, so callers still get a
                // usable sprite.
                rgb = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                rgb.SetPixel(0, 0, new Color(0, 0, 0, 0)); rgb.Apply();
            }
            finally { UnityEngine.Object.Destroy(tmp); }
            return Sprite.Create(rgb, new Rect(0, 0, rgb.width, rgb.height), new Vector2(0.5f, 0.5f), 100f);
        }
        // Copy of a sprite with every pixel forced white, alpha kept.
        static Sprite WhiteCopy(Sprite src)
        {
            var tex = src.texture; Color32[] px;
            // GetPixels32 throws on a texture that isn't readable; the original sprite is then
            // returned unchanged.
            try { px = tex.GetPixels32(); } catch { return src; }
            // With red, green and blue at 255 and alpha kept, an Image's colour tint alone sets
            // the shown colour.
            for (int i = 0; i < px.Length; i++) { px[i].r = 255; px[i].g = 255; px[i].b = 255; }
            var dst = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, true)
                { filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp };
            dst.SetPixels32(px);
            dst.Apply(true);
            return Sprite.Create(dst, new Rect(0, 0, dst.width, dst.height), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
