using UnityEngine;
using UnityEngine.UI;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        /// <summary>
        /// The moon alert's images: the moon itself, and the verdict mark (check or cross) on it.
        /// Both start hidden; UpdateMoon places, scales and shows them.
        /// </summary>
        void BuildMoon()
        {
            // No moon art ships with the code: the round disc helper stands in for it. The check
            // and cross are shared with the token show; until that has made them they are blank
            // placeholders. All are kept across overlay rebuilds.
            if (moonSprite == null) moonSprite = MakeRound();
            if (checkSprite == null) checkSprite = BlankSprite();
            if (crossSprite == null) crossSprite = BlankSprite();

            moonRt = NewRt("MoonAlert", root);
            // UpdateMoon scales the moon (the judging pulse) about its centre.
            moonRt.pivot = new Vector2(0.5f, 0.5f);
            moonImg = moonRt.gameObject.AddComponent<Image>();
            moonImg.sprite = moonSprite; moonImg.raycastTarget = false; moonImg.preserveAspect = true;
            moonImg.color = new Color(1f, 1f, 1f, 0f);

            // The mark is placed at the moon's middle (from its top-left corner), so its own
            // pivot is its centre.
            moonMarkRt = NewRt("MoonMark", moonRt);
            moonMarkRt.pivot = new Vector2(0.5f, 0.5f);
            moonMarkImg = moonMarkRt.gameObject.AddComponent<Image>();
            moonMarkImg.raycastTarget = false; moonMarkImg.preserveAspect = true;
            moonMarkImg.color = new Color(1f, 1f, 1f, 0f);

            moonMarkRt.gameObject.SetActive(false);
            moonRt.gameObject.SetActive(false);
        }
    }
}
