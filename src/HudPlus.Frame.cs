using TMPro;
using UnityEngine;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        // The per-frame layout: builds the overlay once, then lays out every part after the
        // game's own Update has moved things. W and H are the root's size, y measured down from
        // the top (see Place); s turns the settings' 1080p units into the root's units.
        void LateUpdate()
        {
            if (!EnsureRoot()) return;
            float W = root.rect.width, H = root.rect.height;
            if (H < 1f) return;
            float s = H / 1080f;
            UpdateBars(W, H, s);
            UpdateMapMoney(W, H, s);
            UpdateAmmo(W, H, s);
            // While the local player is dead, the top of the game's list of broken players.
            specBlockTop = PlayerDown(ReflectionUtil.Get(ReflectionUtil.GetTypeByName("PlayerAvatar"), "instance")) && FindBrokenList(W, H) ? blkTop : -1f;
            UpdateSpectator(W, H, s);
            UpdateDeafHeart(W, H, s);
            UpdateEnemyView(W, H, s);
            UpdateHeadName(W, H, s);
            UpdateMenuInfo();
            UpdateMoon(W, H, s);
            UpdateScreenFx(W, H, s);
            UpdateTokens(W, H, s);
            TickCosmetics();
            UpdateCinematic();
            EnforceHostTags();
        }

        /// <summary>
        /// Screen box of a text's visible glyphs in root units (x from the left, y down from the
        /// top); false when no glyph is visible.
        /// </summary>
        bool GlyphBounds(TMP_Text t, float W, float H, out float x0, out float x1, out float yTop, out float yBot)
        {
            x0 = x1 = yTop = yBot = 0f;
            t.ForceMeshUpdate();
            var info = t.textInfo;
            if (info == null) return false;
            float l = float.MaxValue, r = float.MinValue, b = float.MaxValue, tp = float.MinValue;
            for (int i = 0; i < info.characterCount; i++)
            {
                var ch = info.characterInfo[i];
                if (!ch.isVisible) continue;
                foreach (Vector3 p in new[] { ch.bottomLeft, ch.topRight })
                {
                    Vector2 sp = ToScreen(t, t.transform.TransformPoint(p));
                    l = Mathf.Min(l, sp.x); r = Mathf.Max(r, sp.x);
                    b = Mathf.Min(b, sp.y); tp = Mathf.Max(tp, sp.y);
                }
            }
            if (l > r) return false;
            ScreenToRoot(l, r, b, tp, W, H, out x0, out x1, out yTop, out yBot);
            return true;
        }

        /// <summary>Screen box of a rect in root units, as GlyphBounds; false for a rect of no size.</summary>
        bool RectBounds(RectTransform rt, float W, float H, out float x0, out float x1, out float yTop, out float yBot)
        {
            x0 = x1 = yTop = yBot = 0f;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            float l = float.MaxValue, r = float.MinValue, b = float.MaxValue, tp = float.MinValue;
            foreach (Vector3 c in corners)
            {
                Vector2 sp = ToScreen(rt, c);
                l = Mathf.Min(l, sp.x); r = Mathf.Max(r, sp.x);
                b = Mathf.Min(b, sp.y); tp = Mathf.Max(tp, sp.y);
            }
            if (r - l < 0.01f || tp - b < 0.01f) return false;
            ScreenToRoot(l, r, b, tp, W, H, out x0, out x1, out yTop, out yBot);
            return true;
        }

        // A world point of a UI object to screen pixels: overlay canvases are already in pixels,
        // the other modes go through the canvas camera (or the main camera for world space).
        static Vector2 ToScreen(Component c, Vector3 world)
        {
            var canvas = c.GetComponentInParent<Canvas>();
            Canvas rc = canvas != null ? canvas.rootCanvas : null;
            Camera cam = rc == null || rc.renderMode == RenderMode.ScreenSpaceOverlay ? null
                : rc.worldCamera != null ? rc.worldCamera : Camera.main;
            return RectTransformUtility.WorldToScreenPoint(cam, world);
        }

        static void ScreenToRoot(float l, float r, float b, float tp, float W, float H, out float x0, out float x1, out float yTop, out float yBot)
        {
            float sw = Mathf.Max(1f, Screen.width), sh = Mathf.Max(1f, Screen.height);
            x0 = l / sw * W; x1 = r / sw * W;
            yTop = (1f - tp / sh) * H; yBot = (1f - b / sh) * H;
        }

        // No art ships with the code: the body and the five health stages are blank placeholder
        // sprites, each with its white copy for the heal flash.
        void MakeHpSprites()
        {
            bodySprite = BlankSprite();
            for (int i = 0; i < hpArtSprites.Length; i++)
            {
                hpArtSprites[i] = BlankSprite();
                hpArtWhite[i] = WhiteCopy(hpArtSprites[i]);
            }
        }

        /// <summary>A plain white square: the placeholder for art the code does not hold.</summary>
        static Sprite BlankSprite()
        {
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[16];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
            tex.SetPixels32(px); tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
