// Stand-in for the game's own types (not the game's code): monsters and their health, what the
// local player holds, dead players' heads and the spectator camera, under the names HUD Plus
// looks up by reflection for the enemy health view, the head name and deaf mode.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The root of a monster; only a spawned monster is in the level.</summary>
public partial class EnemyParent : MonoBehaviour
{
    public bool Spawned = true;
    public string enemyName;
}

/// <summary>A monster, under its EnemyParent.</summary>
public partial class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    /// <summary>The middle of its body; null: the monster's own position.</summary>
    public Transform CenterTransform;

    void Awake() { EnemyParent = GetComponentInParent<EnemyParent>(); }
}

/// <summary>A monster's health. Only the host's health counts: it is not sent to the others.</summary>
public partial class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;
    public bool dead;

    void Awake() { healthCurrent = health; }

    /// <summary>The host's hit: takes the health off, then tells everyone (HurtRPC).</summary>
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead) return;
        healthCurrent = Mathf.Max(0, healthCurrent - _damage);
        if (healthCurrent == 0) dead = true;
        HurtRPC(_damage, _hurtDirection);
    }

    /// <summary>Every machine's part of a hit (its effects), not the health. Never inlined, as a
    /// real one is not: the plug-in hooks it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtRPC(int _damage, Vector3 _hurtDirection)
    {
    }
}

/// <summary>A monster's attack collider: the damage it does to a player per hit.</summary>
public partial class HurtCollider : MonoBehaviour
{
    public int playerDamage = 10;
}

/// <summary>A dead player's head, which can be carried.</summary>
public partial class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public partial class PlayerAvatarVisuals : MonoBehaviour
{
    public Color color;
}

public partial class PlayerAvatar : MonoBehaviour
{
    public PlayerAvatarVisuals playerAvatarVisuals;
}

