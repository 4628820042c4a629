// Stand-in for the Unity engine (UnityEngine.UI: Graphic, Image, Selectable, Button), written
// for HUD Plus's build and tests; not Unity's code. Nothing is drawn.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        private static Material defaultUi;
        private Color m_Color = Color.white;
        private Material m_Material;
        private bool m_RaycastTarget = true;

        public static Material defaultGraphicMaterial
        {
            get
            {
                if (defaultUi == null) defaultUi = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
                return defaultUi;
            }
        }

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set => m_Material = value; }
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The nearest active and enabled Canvas at or above this object.</summary>
        public Canvas canvas
        {
            get
            {
                for (var t = transform; !(t is null); t = t.parent)
                {
                    var c = t.gameObject.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        private Sprite m_Sprite;
        private Type m_Type = Type.Simple;
        private FillMethod m_FillMethod = FillMethod.Radial360;
        private float m_FillAmount = 1f;
        private int m_FillOrigin;
        private bool m_FillClockwise = true;
        private bool m_PreserveAspect;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Type type { get => m_Type; set => m_Type = value; }
        public FillMethod fillMethod { get => m_FillMethod; set => m_FillMethod = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public int fillOrigin { get => m_FillOrigin; set => m_FillOrigin = value; }
        public bool fillClockwise { get => m_FillClockwise; set => m_FillClockwise = value; }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
    }

    public class Selectable : UIBehaviour
    {
        private bool m_Interactable = true;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        /// <summary>
        /// Unity's IsInteractable does not check IsActive and also honours parent CanvasGroups;
        /// this stub checks IsActive and consults no CanvasGroup.
        /// </summary>
        public virtual bool IsInteractable() => m_Interactable && IsActive();
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        /// <summary>A left click on an active, interactable button fires onClick.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // A null eventData fires onClick in this stub, unlike Unity's Button, which reads
            // eventData.button unguarded and so throws on null.
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            if (!IsInteractable()) return;
            m_OnClick.Invoke();
        }
    }
}
