// Stand-in for the game's types (not the game's code): the cosmetic boxes lying in a level and
// the cosmetic machine with its tower of tokens, under the names HUD Plus looks up by reflection.
// The start or a test builds them and sets their state.
using System.Collections.Generic;
using UnityEngine;

public enum Rarity { Common, Uncommon, Rare, UltraRare }

/// <summary>A cosmetic box in the level: found once scanned, hurt by knocks, gone when broken or extracted.</summary>
public partial class CosmeticWorldObject : MonoBehaviour
{
    public Rarity rarity;
    public float health = 100f;
    public bool discovered;
    public bool inExtraction;

    /// <summary>A knock: the box loses health and breaks (is destroyed) at zero.</summary>
    public void Hurt(float amount)
    {
        health = Mathf.Max(0f, health - amount);
        if (health <= 0f) Destroy(gameObject);
    }
}

/// <summary>One token of the machine's tower; its Graphic child is what the player sees.</summary>
public partial class CosmeticTokenUIElement : MonoBehaviour
{
    public Rarity rarity;
    public int index;
    public Transform jumpTransform;
}

/// <summary>The tower of tokens shown at the machine; the machine takes the last one.</summary>
public partial class CosmeticTokenUI : MonoBehaviour
{
    public static CosmeticTokenUI instance;
    public List<GameObject> tokenObjects = new List<GameObject>();

    void Awake() { instance = this; }
}

public partial class CosmeticShopMachine : MonoBehaviour
{
    public Rarity interactingRarity;

    /// <summary>The player uses the machine: it takes the token at the end of the tower.</summary>
    public void Interact()
    {
        var ui = CosmeticTokenUI.instance;
        if (ui == null || ui.tokenObjects.Count == 0) return;
        var last = ui.tokenObjects[ui.tokenObjects.Count - 1].GetComponent<CosmeticTokenUIElement>();
        if (last != null) interactingRarity = last.rarity;
    }
}
