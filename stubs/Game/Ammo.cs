// Stand-in for the game's own types (not the game's code): guns and their batteries, what the
// local player holds or looks at, and the HUD's yellow battery bar, under the names HUD Plus looks
// up by reflection for the ammo counter.
using UnityEngine;
using UnityEngine.UI;

/// <summary>An item's battery, in percent.</summary>
public partial class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
}

/// <summary>A gun: each shot takes batteryDrain off the battery on the same object.</summary>
public partial class ItemGun : MonoBehaviour
{
    public float batteryDrain = 25f;

    /// <summary>Fires when the battery holds a whole shot; false when it is empty.</summary>
    public bool Shoot()
    {
        var bat = GetComponent<ItemBattery>();
        if (bat == null || bat.batteryLife < batteryDrain - 0.01f) return false;
        bat.batteryLife = Mathf.Max(0f, bat.batteryLife - batteryDrain);
        return true;
    }
}

/// <summary>
/// The HUD's yellow battery bar, a row of segments: shown while the local player holds an item
/// with a battery or, holding nothing, looks at one.
/// </summary>
public partial class BatteryUI : MonoBehaviour
{
    public Image[] bars = new Image[6];

    void Awake()
    {
        for (int i = 0; i < bars.Length; i++)
        {
            var rt = (RectTransform)new GameObject("Battery Bar " + i, typeof(RectTransform)).transform;
            rt.SetParent(transform, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(i * 14f, 0f);
            rt.sizeDelta = new Vector2(12f, 24f);
            bars[i] = rt.gameObject.AddComponent<Image>();
            rt.gameObject.SetActive(false);
        }
    }

    void Update()
    {
        var g = PhysGrabber.instance;
        PhysGrabObject o = g == null ? null : g.grabbed ? g.grabbedPhysGrabObject : g.lookedAtPhysGrabObject;
        var bat = o != null ? o.GetComponentInParent<ItemBattery>() : null;
        foreach (var bar in bars) bar.gameObject.SetActive(bat != null);
    }
}
