// Stand-in for the game's own types (not the game's code): the members that cinematic mode and
// the screen effects read by reflection (the flashlight, the local player's health and tumble,
// the tumble launch sound, stun grenades). The moon alert reads only the game's texts.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerAvatar : MonoBehaviour
{
    public PlayerTumble tumble;
    /// <summary>True while the tumble wings upgrade is working.</summary>
    public bool upgradeTumbleWingsVisualsActive;
}

public partial class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;
    /// <summary>Played when the player launches out of a tumble.</summary>
    public Sound tumbleLaunchSound = new Sound();
}

/// <summary>A game sound; the plug-in hooks Play to see the tumble launch.</summary>
public partial class Sound
{
    // Never inlined, as a real Play is not: a caller must reach the method itself.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play(Vector3 position)
    {
    }
}

/// <summary>A player's flashlight: its light is lit unless the hide flag is set.</summary>
public partial class FlashlightController : MonoBehaviour
{
    public PlayerAvatar PlayerAvatar;
    public bool hideFlashlight;
    public Light spotlight;

    void Update()
    {
        if (spotlight != null) spotlight.enabled = !hideFlashlight;
    }
}

/// <summary>A thrown grenade: once active its timer runs down and it goes off (is destroyed).</summary>
public partial class ItemGrenade : MonoBehaviour
{
    public bool isActive;
    public float grenadeTimer = 3f;

    void Update()
    {
        if (!isActive) return;
        grenadeTimer -= Time.deltaTime;
        if (grenadeTimer <= 0f) Destroy(gameObject);
    }
}
