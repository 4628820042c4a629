using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        /// <summary>
        /// The enemy view under the root: the clover with the health numbers, the attack icon with
        /// the damage per hit, and the monster's name for spectators. UpdateEnemyView places them.
        /// </summary>
        void BuildEnemyView()
        {
            // No art ships with the code: the four clover stages (100, 75, 50 and 25 %) are blank
            // placeholder sprites, named by stage. They outlive a rebuild of the view.
            if (enSprites == null)
            {
                enSprites = new Sprite[4];
                for (int i = 0; i < enSprites.Length; i++)
                {
                    enSprites[i] = BlankSprite();
                    enSprites[i].name = "Clover" + (100 - 25 * i);
                }
            }
            enRt = NewRt("EnemyView", root);
            enRt.sizeDelta = Vector2.zero;

            // The icons are placed by their centre, the texts by their left edge.
            enHpIconRt = NewRt("EnemyHpIcon", enRt);
            enHpIconRt.pivot = new Vector2(0.5f, 0.5f);
            enHpIcon = AddImage(enHpIconRt, enSprites[0]);
            enHpIcon.type = Image.Type.Simple; enHpIcon.preserveAspect = true;
            enHpText = NewEnemyText("EnemyHp");

            enDmgIconRt = NewRt("EnemyAtkIcon", enRt);
            enDmgIconRt.pivot = new Vector2(0.5f, 0.5f);
            enDmgIcon = AddImage(enDmgIconRt, BlankSprite());
            enDmgIcon.sprite.name = "Attack";
            enDmgIcon.type = Image.Type.Simple; enDmgIcon.preserveAspect = true;
            enDmgText = NewEnemyText("EnemyAtk");

            enNameText = NewEnemyText("EnemyName");
            enNameText.alignment = TextAlignmentOptions.Center;
            enNameText.gameObject.SetActive(false);

            // A new view shows nothing yet: the stage, the texts and the name are set afresh.
            enStage = -1; enHpLast = null; enDmgLast = null; enNameLast = null;
        }

        /// <summary>
        /// Builds the deaf-mode heart once, and again after the overlay is rebuilt: the current
        /// pose and, over it, the pose before it fading out. UpdateDeafHeart places and beats it.
        /// </summary>
        void EnsureHeartUi()
        {
            if (heartRt != null) return;
            // No art ships with the code: the four beating stages and the broken heart (index 4)
            // are blank placeholder sprites, named by pose.
            if (heartSprites == null)
            {
                heartSprites = new Sprite[5];
                for (int i = 0; i < heartSprites.Length; i++)
                {
                    heartSprites[i] = BlankSprite();
                    heartSprites[i].name = i < 4 ? "HeartStage" + (i + 1) : "HeartBroken";
                }
            }
            // Centre pivot, so the beat scales and the shake turns it about its middle.
            heartRt = NewRt("DeafHeart", root);
            heartRt.pivot = new Vector2(0.5f, 0.5f);
            heartImgRt = NewHeartLayer("Heart", out heartImg);
            heartPrevRt = NewHeartLayer("HeartPrev", out heartPrevImg);
            heartPrevImg.enabled = false;
            // The new image has no pose yet, so the next one is set at once, without a fade.
            heartSpriteIdx = -1; heartPrevFade = 0f;
        }

        // One image filling the heart; a later one draws over the earlier.
        RectTransform NewHeartLayer(string name, out Image img)
        {
            RectTransform rt = NewRt(name, heartRt);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f); rt.offsetMin = rt.offsetMax = Vector2.zero;
            img = AddImage(rt, null);
            img.type = Image.Type.Simple; img.preserveAspect = true;
            return rt;
        }
    }
}
