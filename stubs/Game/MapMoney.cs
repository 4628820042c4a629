// Stand-in for the game's own types (not the game's code): the map tool and the map, the
// valuables, the carts and the run's money, under the names HUD Plus looks up by reflection for
// the money on the map, the cart value and the money view. A test sets their state.
using System.Collections.Generic;
using UnityEngine;

/// <summary>The local player's map tool: Active while the map is held up.</summary>
public partial class MapToolController : MonoBehaviour
{
    public static MapToolController instance;
    public bool Active;

    void Awake() { instance = this; }
}

/// <summary>The game's map view: Active while it shows.</summary>
public partial class Map : MonoBehaviour
{
    public static Map Instance;
    public bool Active;

    void Awake() { Instance = this; }
}

public partial class ValuableObject : MonoBehaviour
{
    public float dollarValueCurrent;
}

/// <summary>A cart: the objects within its radius are in it, and its haul is their worth.</summary>
public partial class PhysGrabCart : MonoBehaviour
{
    public float radius = 1f;
    public List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    public float haulCurrent;

    void Update()
    {
        itemsInCart.Clear();
        haulCurrent = 0f;
        foreach (var o in FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
        {
            if (Vector3.Distance(o.transform.position, transform.position) > radius) continue;
            itemsInCart.Add(o);
            var v = o.GetComponent<ValuableObject>();
            if (v != null) haulCurrent += v.dollarValueCurrent;
        }
    }
}

/// <summary>The run's stats; runStats["currency"] is the team's money in thousands.</summary>
public partial class StatsManager : MonoBehaviour
{
    public Dictionary<string, int> runStats = new Dictionary<string, int> { { "currency", 0 } };
}
